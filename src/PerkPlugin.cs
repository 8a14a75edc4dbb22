/*
 * Gives each perk a shared base: a BepInEx plugin subclass supplies a PerkDefinition, and Load
 * binds its config, loads embedded icons and applies Harmony patches to the game's
 * temporary-upgrade system. The patches add a scaling entry for the perk and replace its delta
 * calculation. They also gate when the perk is offered, raise choices below the minimum rarity,
 * rebuild its value from picked upgrades and draw its text, icons and HUD line. All of them read
 * the static state on PerkPlugin, so Load must finish filling it before any patched game method
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using SCTCommon;
using UnityEngine;

namespace SCTPerks;

/// <summary>
/// Socle commun des perks : plugin, Harmony, fondation "plafond d'upgrades" et contrat d'affichage.
/// Une perk concrete n'a plus qu'a decrire sa <see cref="PerkDefinition"/> dans CreateDefinition.
/// </summary>
public abstract class PerkPlugin : BasePlugin
{
    /// <summary>
    /// Holds one config entry per rarity at or above MinRarity; lower rarities get no key, and
    /// GetDelta maps them upward instead.
    /// </summary>
    internal static readonly Dictionary<TemporaryUpgradeRarity, ConfigEntry<float>> Deltas = new();

    /// <summary>
    /// Assigned once in Load before patching; every patch below dereferences it, so a patched call
    /// before Load would fail.
    /// </summary>
    internal static PerkDefinition Definition = null!;

    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<float> MaxValue = null!;
    /// <summary>
    /// Bound only when Definition.FormatHud is non-null; PerkHudPatch checks FormatHud before it
    /// reads this entry.
    /// </summary>
    internal static ConfigEntry<bool> ShowInHud = null!;

    internal static ConfigFile PerkConfig = null!;
    internal static ManualLogSource PerkLog = null!;

    internal abstract PerkDefinition CreateDefinition();

    public UpgradeType PerkType => Definition.Type;
    public string PerkName => Definition.Name.ToString();

    /// <summary>Options propres a la perk (apres les communes).</summary>
    protected virtual void BindConfig()
    {
    }

    /// <summary>
    /// Order matters: the definition and config entries are set before PatchAll, because patched
    /// game methods can read them as soon as patching is done.
    /// </summary>
    public override void Load()
    {
        Definition = CreateDefinition();
        PerkConfig = Config;
        PerkLog = Log;

        var name = Definition.Name.Fr;
        Enabled = Config.Bind("Perk", "Enabled", true, $"Ajoute la perk {name} aux choix de level up.");
        MaxValue = Config.Bind("Perk", "MaxValue", Definition.DefaultMaxValue,
            "Plafond de la valeur cumulée (0 = pas de plafond). Plafond atteint : la perk n'est plus proposée.");
        if (Definition.FormatHud != null)
        {
            ShowInHud = Config.Bind("Perk", "ShowInHud", true,
                "Affiche le bonus cumulé dans la liste des stats (à gauche de l'écran) dès que la perk est prise.");
        }

        // Gain par rarete : valeurs par defaut de la definition, modifiables en config.
        var defaults = new[]
        {
            Definition.CommonDelta, Definition.RareDelta, Definition.EpicDelta, Definition.LegendaryDelta,
        };
        // Defaults are indexed by the enum's integer value, so the defaults array must follow the
        // enum's order.
        foreach (TemporaryUpgradeRarity rarity in Enum.GetValues(typeof(TemporaryUpgradeRarity)))
        {
            // Echo has MinRarity Rare, so no Common key is written to its config.
            if (rarity < Definition.MinRarity) continue;
            Deltas[rarity] = Config.Bind("Rarete", rarity.ToString(), defaults[(int)rarity],
                $"Gain par perk {rarity}.");
        }

        // Runs after the common entries, so perk-specific options follow them.
        BindConfig();

        PerkIcons.Load(GetType().Assembly, Log);
        new Harmony(Il2CppUtil.Guid(this)).PatchAll(GetType().Assembly);
        Log.LogInfo($"Perk {name} chargée");
    }

    /// <summary>
    /// Clamps the rarity up to MinRarity first; for Echo, Common becomes Rare and returns the Rare
    /// entry (1 by default). A rarity with no entry yields 0.
    /// </summary>
    internal static float GetDelta(TemporaryUpgradeRarity rarity)
    {
        if (rarity < Definition.MinRarity) rarity = Definition.MinRarity;
        return Deltas.TryGetValue(rarity, out var entry) ? entry.Value : 0f;
    }

    /// <summary>
    /// A MaxValue of 0 or less disables the cap; with a max of 4, a value of 5 becomes 4.
    /// </summary>
    internal static float Cap(float value) =>
        MaxValue.Value > 0 ? Mathf.Min(value, MaxValue.Value) : value;

    /// <summary>
    /// The 0.0001 tolerance lets float drift such as 3.99995 count as reaching a cap of 4.
    /// </summary>
    internal static bool IsCapped =>
        MaxValue.Value > 0 && Definition.GetValue() >= MaxValue.Value - 0.0001f;
}

/// <summary>Icones partagees propres a une perk : l'icone commune et une par rarete.</summary>
internal static class PerkIcons
{
    private static readonly Dictionary<TemporaryUpgradeRarity, Sprite> Sprites = new();
    private static Sprite? _default;

    /// <summary>
    /// Looks for the resources icons/icon.png and icons/icon_&lt;rarity in lowercase&gt;.png; a
    /// missing resource is skipped, while an exception ends the loop, keeps the sprites already
    /// loaded and logs a warning.
    /// </summary>
    public static void Load(Assembly assembly, ManualLogSource log)
    {
        try
        {
            _default = LoadSprite(assembly, "icons/icon.png");
            foreach (TemporaryUpgradeRarity rarity in Enum.GetValues(typeof(TemporaryUpgradeRarity)))
            {
                var sprite = LoadSprite(assembly, "icons/icon_" + rarity.ToString().ToLowerInvariant() + ".png");
                if (sprite != null) Sprites[rarity] = sprite;
            }
        }
        catch (Exception ex)
        {
            log.LogWarning($"Icônes de perk non chargées ({ex.Message}) : icône empruntée utilisée");
        }
    }

    /// <summary>
    /// Lookup order: the sprite for this rarity, then the shared icon, then the game's icon for
    /// Definition.IconSource; returns null when SpriteManager has no instance.
    /// </summary>
    public static Sprite? Get(TemporaryUpgradeRarity rarity)
    {
        if (Sprites.TryGetValue(rarity, out var sprite)) return sprite;
        if (_default != null) return _default;
        // Pas d'icone embarquee : repli sur celle de l'upgrade dont la perk emprunte son rendu.
        return SpriteManager.Instance != null
            ? SpriteManager.Instance.GetTemporaryUpgradeIcon(PerkPlugin.Definition.IconSource, rarity)
            : null;
    }

    private static Sprite? LoadSprite(Assembly assembly, string resource)
    {
        using var stream = assembly.GetManifestResourceStream(resource);
        if (stream == null) return null;
        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);
        var texture = PngLoader.LoadTexture(bytes);
        // HideAndDontSave on the texture and the sprite keeps Unity from saving them with a scene
        // or unloading them as unused assets.
        texture.hideFlags = HideFlags.HideAndDontSave;
        var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }
}

/// <summary>
/// Affichage de la perk dans la liste des stats a gauche de l'ecran : une ligne copiee du
/// prefab de stat, mise en cache et recreee quand l'instance du HUD change.
/// </summary>
[HarmonyPatch(typeof(PlayerStatsHUD), nameof(PlayerStatsHUD.Refresh))]
internal static class PerkHudPatch
{
    /// <summary>
    /// The cached stat line and the instance id of the HUD it was created under; a different id
    /// means the HUD was replaced and the line must be created again.
    /// </summary>
    private static StatLineUI? _line;
    private static int _hudId;

    /// <summary>
    /// Runs after every game Refresh and goes through Safe.Run with a label naming the perk.
    /// </summary>
    private static void Postfix(PlayerStatsHUD __instance) => Safe.Run($"Perk {PerkPlugin.Definition.Name.Fr} stats", () => Refresh(__instance));

    /// <summary>
    /// Refreshes the line outside the game's own Refresh; does nothing while no HUD instance
    /// exists.
    /// </summary>
    internal static void Refresh()
    {
        if (PlayerStatsHUD.Instance != null) Safe.Run($"Perk {PerkPlugin.Definition.Name.Fr} stats", () => Refresh(PlayerStatsHUD.Instance));
    }

    private static void Refresh(PlayerStatsHUD hud)
    {
        var definition = PerkPlugin.Definition;
        if (definition.FormatHud == null || hud.playerStatPrefab == null) return;

        var value = definition.GetValue();
        // Shown only when the perk is enabled, ShowInHud is on and the value exceeds BaseValue;
        // for Echo, a value of 0 stays hidden.
        var show = PerkPlugin.Enabled.Value && PerkPlugin.ShowInHud.Value && value > definition.BaseValue + 0.0001f;
        var instanceId = hud.GetInstanceID();
        if (_line == null || _hudId != instanceId)
        {
            // No line is created while there is nothing to show; creation waits until the perk has
            // a value.
            if (!show) return;

            var parent = hud.statsContainer != null ? hud.statsContainer : hud.transform;
            _line = UnityEngine.Object.Instantiate(hud.playerStatPrefab, parent);
            _line.name = $"PlayerStat_SCT_{(int)definition.Type}";
            _hudId = instanceId;
        }

        // The HUD icon always uses MinRarity's sprite; when the line is not shown it is hidden,
        // not destroyed, so it can be reused.
        if (show) _line.Set(PerkIcons.Get(definition.MinRarity), definition.FormatHud(value));
        _line.SetVisible(show);
    }
}

/// <summary>Ajoute le multiplicateur propre a la perk a la table du gestionnaire du jeu.</summary>
[HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.Awake))]
internal static class PerkRegisterPatch
{
    private static void Postfix(TemporaryUpgradeManager __instance) => Safe.Run($"Perk {PerkPlugin.Definition.Name.Fr} ajout", () => Register(__instance));

    private static void Register(TemporaryUpgradeManager manager)
    {
        // Returns early if the type is already listed, so a repeated Awake adds no duplicate
        // entry.
        var list = manager._temporaryScalings;
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i].upgradeType == PerkPlugin.Definition.Type) return;
        }

        // The deltas come from GetDelta, so the Common slot carries the MinRarity value; maxValue
        // is read from config at this moment.
        list.Add(new TemporaryUpgradeScaling
        {
            upgradeType = PerkPlugin.Definition.Type,
            commonDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Common),
            rareDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Rare),
            epicDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Epic),
            legendaryDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Legendary),
            maxValue = PerkPlugin.MaxValue.Value,
        });
    }
}

[HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.CalculateTemporaryDelta))]
internal static class PerkDeltaPatch
{
    /// <summary>
    /// Other upgrade types run the original method. For the perk, __result is set to the configured
    /// delta and the original is skipped only when Safe.Prefix returns false.
    /// </summary>
    private static bool Prefix(UpgradeType upgradeType, TemporaryUpgradeRarity rarity, ref float __result)
    {
        if (upgradeType != PerkPlugin.Definition.Type) return true;
        var delta = 0f;
        var runOriginal = Safe.Prefix($"Perk {PerkPlugin.Definition.Name.Fr} valeur", () =>
        {
            delta = PerkPlugin.GetDelta(rarity);
            return false;
        });
        if (!runOriginal) __result = delta;
        return runOriginal;
    }
}

/// <summary>Pas de perk proposee au-dela du plafond ni pendant une run vanilla.</summary>
[HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.IsTemporaryUpgradeTypeUnlocked))]
internal static class PerkUnlockPatch
{
    private static void Postfix(UpgradeType upgradeType, ref bool __result)
    {
        if (upgradeType != PerkPlugin.Definition.Type) return;
        // Replaces the game's answer: the perk is offered only while enabled, below its cap and
        // outside a vanilla run.
        __result = PerkPlugin.Enabled.Value && !PerkPlugin.IsCapped && !Vanilla.Active;
    }
}

/// <summary>Rarete minimale de la perk : un choix en dessous est remonte a cette rarete.</summary>
[HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.CreateChoice))]
internal static class PerkMinRarityPatch
{
    private static void Postfix(ref TemporaryUpgradeChoice __result)
    {
        // Choices of other types, or already at or above MinRarity, pass through unchanged.
        if (__result.upgradeType != PerkPlugin.Definition.Type
            || __result.rarity >= PerkPlugin.Definition.MinRarity) return;

        // Example for Echo: a Common choice becomes Rare with delta 1, so a base of 2 gives Cap(3)
        // = 3.
        __result.rarity = PerkPlugin.Definition.MinRarity;
        __result.delta = PerkPlugin.GetDelta(__result.rarity);
        __result.resultValue = PerkPlugin.Cap(__result.baseValue + __result.delta);
    }
}

/// <summary>
/// Valeur courante de la perk : reconstruite depuis le gestionnaire d'upgrades pour que tous
/// les readers voient la valeur cumulable et plafonnee.
/// </summary>
[HarmonyPatch(typeof(UpgradeManager), nameof(UpgradeManager.GetValue))]
internal static class PerkValuePatch
{
    private static void Postfix(UpgradeType type, ref float __result)
    {
        if (type != PerkPlugin.Definition.Type) return;
        // During a vanilla run the perk stays at its base value, whatever has been picked.
        if (Vanilla.Active) { __result = PerkPlugin.Definition.BaseValue; return; }
        var extra = 0f;
        if (TemporaryUpgradeManager.Instance != null)
        {
            // Applying the temporary upgrades to 0 leaves only the accumulated bonus; negative
            // results are clamped to 0.
            extra = Mathf.Max(0f, TemporaryUpgradeManager.Instance.ApplyToValue(type, 0f));
            // Residu numerique negligeable : traite comme aucune perk prise.
            if (extra <= 0.01f) extra = 0f;
        }

        // Example for Echo: two Rare picks give extra 2, so Cap(0 + 2) = 2, and the HUD shows a
        // radius of 3.
        __result = PerkPlugin.Cap(PerkPlugin.Definition.BaseValue + extra);
    }
}

/// <summary>Libelle et icone de la perk a l'ecran de choix du level up.</summary>
[HarmonyPatch(typeof(TemporaryUpgradeChoiceLine), "RefreshLocalizedTexts")]
internal static class PerkTitlePatch
{
    private static void Postfix(TemporaryUpgradeChoiceLine __instance)
    {
        var choice = __instance.choice;
        if (choice.upgradeType != PerkPlugin.Definition.Type) return;

        if (__instance.titleText != null) __instance.titleText.text = PerkPlugin.Definition.Name.ToString();
        if (__instance.valueText != null) __instance.valueText.text = FormatCapped(choice);
    }

    /// <summary>
    /// Caps resultValue before formatting; with a max of 4, a base of 3 plus a Legendary 2 previews
    /// as 4, not 5.
    /// </summary>
    internal static string FormatCapped(TemporaryUpgradeChoice choice)
    {
        choice.resultValue = PerkPlugin.Cap(choice.resultValue);
        return PerkPlugin.Definition.FormatChoice(choice);
    }
}

/// <summary>
/// The icon follows the choice's own rarity, while the HUD line uses MinRarity.
/// </summary>
[HarmonyPatch(typeof(TemporaryUpgradeChoiceLine), nameof(TemporaryUpgradeChoiceLine.Init))]
internal static class PerkLinePatch
{
    private static void Postfix(TemporaryUpgradeChoiceLine __instance)
    {
        var choice = __instance.choice;
        if (choice.upgradeType != PerkPlugin.Definition.Type) return;

        if (__instance.upgradeIcon != null) __instance.upgradeIcon.sprite = PerkIcons.Get(choice.rarity);
        if (__instance.valueText != null) __instance.valueText.text = PerkTitlePatch.FormatCapped(choice);
    }
}
