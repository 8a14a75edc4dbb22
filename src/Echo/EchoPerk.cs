using BepInEx;
using HarmonyLib;
using SCTCommon;
using UnityEngine;

namespace SCTPerks.Echo;

/// <summary>
/// Echo : revele les minerais dans un rayon cumulable autour de chaque minerai casse.
/// </summary>
[BepInPlugin("sct.perk.echo", "SCT Perk - Écho", "2.0.1")]
public class EchoPerk : PerkPlugin
{
    internal override PerkDefinition CreateDefinition() => new()
    {
        Type = (UpgradeType)109,
        Name = Text.Of("Écho", "Echo"),
        IconSource = (UpgradeType)9,
        BaseValue = 0,
        MinRarity = TemporaryUpgradeRarity.Rare, // une perk utilitaire ne tombe jamais en Common
        RareDelta = 1,
        EpicDelta = 1,
        LegendaryDelta = 2,
        DefaultMaxValue = 4, // +0 a +4 cumulables
        FormatHud = value => $"{1 + Mathf.RoundToInt(value)}",
        FormatChoice = c => Text.Pick("rayon ", "radius ")
                            + $"{1 + Mathf.RoundToInt(c.baseValue)} -> {1 + Mathf.RoundToInt(c.resultValue)} "
                            + Text.Pick("autour d'un minerai cassé", "around a broken ore"),
    };
}

/// <summary>
/// Quand un minerai est casse, revele les minerais du carre de rayon cumule autour de lui,
/// diagonales comprises.
/// </summary>
[HarmonyPatch(typeof(BlockManager), nameof(BlockManager.ModifyTileDurability))]
internal static class EchoPatch
{
    /// <summary>
    /// The tile type is captured before the hit, because once the block is broken it is gone.
    /// </summary>
    private static void Prefix(BlockManager __instance, Vector3Int position, Driller driller, out HitState __state) =>
        __state = HitState.Capture(__instance, position, driller);

    private static void Postfix(BlockManager __instance, Vector3Int position, HitState __state)
    {
        // Only an ore that this hit actually broke triggers the reveal.
        if (__state.TileType != TileData.TileType.Ore || !__state.BrokeTile(__instance, position)) return;

        // The displayed radius is 1 plus the value, so value 0 gives radius 1, which reveals
        // nothing extra.
        var radius = 1 + Mathf.RoundToInt(PerkPlugin.Definition.GetValue());
        // No perk taken means no reveal, which also skips the loop for the base radius.
        if (radius <= 1) return;

        // The square is (2r+1) per side, e.g. radius 3 covers 7x7 = 49 tiles, including the broken
        // tile itself.
        for (var dx = -radius; dx <= radius; dx++)
        {
            // Only the x and y axes are scanned; the reveal stays on the broken tile's layer.
            for (var dy = -radius; dy <= radius; dy++) Mining.RevealOre(__instance, position + new Vector3Int(dx, dy, 0));
        }
    }
}
