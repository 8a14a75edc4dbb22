/*
 * Tests for the Echo perk, run against the game stubs with the perk's Harmony patches in place.
 * Host loads the plugin once and wakes the managers once, so every test works on the same
 * TemporaryUpgradeManager Upgrades, the same config entries and the static Vanilla flag. Take
 * resets the run's taken choices at the start of each scenario. With and try/finally blocks put
 * settings, Vanilla.Active and the UI culture back afterwards, because a leftover value would
 * change the next test's results. Host turns off parallel runs because of this shared state, and
 * Capture reads what a call writes to the console.
 */
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Vanilla = SCTCommon.Vanilla;
using SCTPerks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Tests.Host;

namespace Tests;

public class EchoTests
{
    private static readonly TemporaryUpgradeRarity Common = TemporaryUpgradeRarity.Common,
        Rare = TemporaryUpgradeRarity.Rare, Epic = TemporaryUpgradeRarity.Epic, Legendary = TemporaryUpgradeRarity.Legendary;

    [Fact]
    public void Load_binds_the_defaults_loads_the_icon_and_patches()
    {
        Assert.Contains("Perk Écho chargée", LoadLog);
        Assert.True(PerkPlugin.Enabled.Value);
        Assert.Equal(4f, PerkPlugin.MaxValue.Value);
        Assert.True(PerkPlugin.ShowInHud.Value);
        // Deltas has no Common key, yet the next test gets 1 for Common, the same as Rare.
        Assert.Equal(new[] { (Rare, 1f), (Epic, 1f), (Legendary, 2f) }, PerkPlugin.Deltas.Select(d => (d.Key, d.Value.Value)).OrderBy(d => d.Key));
        // 32 is the width read from the embedded PNG's header by the stub LoadImage; no pixels are
        // checked.
        Assert.Equal(32, PerkIcons.Get(Rare)!.texture!.width);
        var patched = AccessTools.Method(typeof(BlockManager), nameof(BlockManager.ModifyTileDurability));
        // The owner id is the plugin's BepInPlugin GUID.
        Assert.Contains("sct.perk.echo", Harmony.GetPatchInfo(patched).Owners);
    }

    [Fact]
    public void Awake_registers_the_scaling_once()
    {
        // Awake runs a second time after Host's static constructor, and Single proves the scaling
        // is not added twice.
        Upgrades.Awake();
        var scaling = Assert.Single(Upgrades._temporaryScalings, s => s.upgradeType == Echo);
        Assert.Equal(new[] { 1f, 1f, 1f, 2f, 4f },
            new[] { scaling.commonDelta, scaling.rareDelta, scaling.epicDelta, scaling.legendaryDelta, scaling.maxValue });
    }

    [Fact]
    public void Delta_follows_the_config_and_leaves_other_types_to_the_game()
    {
        // A fresh manager has no Echo scaling, yet Echo still gets the configured deltas. The
        // other type still gets its own scaling's 0.5, so the patch only answers for Echo.
        var game = new TemporaryUpgradeManager { _temporaryScalings = { new() { upgradeType = (UpgradeType)9, rareDelta = 0.5f } } };
        Assert.Equal(1f, game.CalculateTemporaryDelta(Echo, Common));
        Assert.Equal(2f, game.CalculateTemporaryDelta(Echo, Legendary));
        With(PerkPlugin.Deltas[Epic], 3f, () => Assert.Equal(3f, game.CalculateTemporaryDelta(Echo, Epic)));
        Assert.Equal(0.5f, game.CalculateTemporaryDelta((UpgradeType)9, Rare));
    }

    [Fact]
    public void Offered_only_when_enabled_below_the_cap_and_not_vanilla()
    {
        // An empty taken list gives value 0, which is below the cap of 4.
        Take();
        Assert.True(Upgrades.IsTemporaryUpgradeTypeUnlocked(Echo));
        Assert.False(Upgrades.IsTemporaryUpgradeTypeUnlocked((UpgradeType)9));
        With(PerkPlugin.Enabled, false, () => Assert.False(Upgrades.IsTemporaryUpgradeTypeUnlocked(Echo)));
        Vanilla.Active = true;
        try
        {
            Assert.False(Upgrades.IsTemporaryUpgradeTypeUnlocked(Echo));
        }
        finally
        {
            Vanilla.Active = false;
        }

        // Two Legendary choices give 2 + 2 = 4, which reaches the cap, so Echo is no longer
        // offered.
        Take(Legendary, Legendary);
        Assert.False(Upgrades.IsTemporaryUpgradeTypeUnlocked(Echo));
    }

    [Fact]
    public void Choice_below_the_minimum_is_raised_to_rare_and_capped()
    {
        Take(Legendary, Legendary);
        var choice = Upgrades.CreateChoice(Echo, Common);
        // The value is already 4, so the Common request comes out as Rare with delta 1, and 4 + 1
        // is capped back to 4.
        Assert.Equal((Rare, 4f, 1f, 4f), (choice.rarity, choice.baseValue, choice.delta, choice.resultValue));
        // A rarity at or above the minimum stays as asked.
        Assert.Equal(Epic, Upgrades.CreateChoice(Echo, Epic).rarity);
    }

    [Fact]
    public void Value_stacks_up_to_the_cap_and_stays_at_the_base_in_vanilla()
    {
        var upgrades = UpgradeManager.Instance!;
        Take(Rare);
        Assert.Equal(1f, upgrades.GetValue(Echo));
        // 2 + 2 + 1 = 5 is capped at 4. With MaxValue 0 the sum of 5 comes back, so 0 turns the
        // cap off.
        Take(Legendary, Legendary, Epic);
        Assert.Equal(4f, upgrades.GetValue(Echo));
        With(PerkPlugin.MaxValue, 0f, () => Assert.Equal(5f, upgrades.GetValue(Echo)));
        Vanilla.Active = true;
        try
        {
            Assert.Equal(0f, upgrades.GetValue(Echo));
        }
        finally
        {
            Vanilla.Active = false;
        }

        Take();
        // A hand-made choice with delta 0.01 still reads back as 0, so the value is not the plain
        // sum of the deltas.
        Upgrades.takenUpgrades.Add(new TemporaryUpgradeChoice { upgradeType = Echo, delta = 0.01f });
        Assert.Equal(0f, upgrades.GetValue(Echo));
    }

    [Theory]
    [InlineData("fr-FR", "Écho", "rayon 1 -> 3 autour d'un minerai cassé", "rayon 4 -> 5 autour d'un minerai cassé")]
    [InlineData("en-US", "Echo", "radius 1 -> 3 around a broken ore", "radius 4 -> 5 around a broken ore")]
    public void Choice_line_shows_the_title_the_capped_value_and_the_icon(string culture, string title, string value, string capped)
    {
        // Text.Pick reads CurrentUICulture, so the culture is swapped here and restored in
        // finally.
        var ui = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo(culture);
        try
        {
            var line = new TemporaryUpgradeChoiceLine { titleText = new Text(), valueText = new Text(), upgradeIcon = new Image() };
            Take();
            // A Legendary choice from 0 takes the value to 2, and the line shows it as radius 1 ->
            // 3, each value plus one.
            line.Init(Upgrades.CreateChoice(Echo, Legendary));
            Assert.Equal((title, value), (line.titleText.text, line.valueText.text));
            Assert.NotNull(line.upgradeIcon.sprite!.texture);
            // Legendary + Rare gives 3, and another Legendary would give 5, which is capped at 4,
            // shown as 4 -> 5.
            Take(Legendary, Rare);
            line.Init(Upgrades.CreateChoice(Echo, Legendary));
            Assert.Equal(capped, line.valueText.text);
        }
        finally
        {
            CultureInfo.CurrentUICulture = ui;
        }
    }

    [Fact]
    public void Stats_line_appears_once_taken_and_follows_the_settings()
    {
        // Each call builds a HUD with an empty container and makes it PlayerStatsHUD.Instance.
        static PlayerStatsHUD Wake()
        {
            var hud = new PlayerStatsHUD { playerStatPrefab = new StatLineUI(), statsContainer = new Transform() };
            hud.Awake();
            return hud;
        }

        var hud = Wake();
        Take();
        hud.Refresh();
        // No stat line is added while Echo has not been taken.
        Assert.Empty(hud.statsContainer!.children);
        Take(Rare);
        hud.Refresh();
        var line = (StatLineUI)Assert.Single(hud.statsContainer.children);
        // One Rare choice gives value 1, shown as 2.
        Assert.Equal(("PlayerStat_SCT_109", "2", true), (line.name, line.text, line.visible));
        Assert.NotNull(line.icon!.texture);
        // Turning off ShowInHud or Enabled hides the same line object rather than removing it.
        With(PerkPlugin.ShowInHud, false, () => hud.Refresh());
        Assert.False(line.visible);
        With(PerkPlugin.Enabled, false, () => hud.Refresh());
        Assert.False(line.visible);
        var next = Wake();
        next.Refresh();
        // A new HUD gets its own line; the old one is not carried over.
        Assert.NotSame(line, Assert.Single(next.statsContainer!.children));
    }

    private static BlockManager Field(params (int x, int y, int z, TileData.TileType type)[] tiles)
    {
        var blocks = new BlockManager();
        // Every tile starts at durability 2, so one hit of 1 leaves it in place and a second hit
        // removes it.
        foreach (var (x, y, z, type) in tiles) blocks.tiles[new(x, y, z)] = new() { type = type, durability = 2 };
        return blocks;
    }

    private static void Break(BlockManager blocks, Vector3Int position)
    {
        blocks.ModifyTileDurability(position, new Driller(), 1);
        blocks.ModifyTileDurability(position, new Driller(), 1);
    }

    [Fact]
    public void Broken_ore_reveals_the_ores_of_the_square_on_its_layer()
    {
        var ore = TileData.TileType.Ore;
        var blocks = Field((0, 0, 0, ore), (2, -2, 0, ore), (-2, 2, 0, ore), (3, 0, 0, ore), (1, 1, 1, ore), (1, 0, 0, TileData.TileType.Rock));
        Take(Rare);
        // default is (0, 0, 0). The first hit only brings the ore there down to durability 1, so
        // nothing is revealed yet.
        blocks.ModifyTileDurability(default, new Driller(), 1);
        Assert.DoesNotContain(blocks.tiles.Values, t => t.revealed);
        blocks.ModifyTileDurability(default, new Driller(), 1);
        var revealed = blocks.tiles.Where(t => t.Value.revealed).Select(t => t.Key).OrderBy(p => p.x);
        // At value 1 the square reaches 2 tiles each way on z = 0. (2, -2) and (-2, 2) are inside,
        // (3, 0) is outside, (1, 1, 1) is on another layer, and the rock at (1, 0, 0) is not an
        // ore.
        Assert.Equal(new Vector3Int[] { new(-2, 2, 0), new(2, -2, 0) }, revealed);
    }

    [Fact]
    public void Nothing_is_revealed_by_a_rock_or_without_the_perk()
    {
        var blocks = Field((0, 0, 0, TileData.TileType.Rock), (1, 0, 0, TileData.TileType.Ore), (5, 0, 0, TileData.TileType.Ore), (6, 0, 0, TileData.TileType.Ore));
        Take(Rare);
        // Breaking a rock reveals nothing, not even the ore right next to it.
        Break(blocks, default);
        Take();
        // Without the perk, breaking the ore at (5, 0, 0) leaves (6, 0, 0) hidden.
        Break(blocks, new(5, 0, 0));
        Assert.DoesNotContain(blocks.tiles.Values, t => t.revealed);
    }

    [Fact]
    public void Faulty_patch_body_is_logged_and_never_reaches_the_game()
    {
        var game = new TemporaryUpgradeManager { _temporaryScalings = { new() { upgradeType = Echo, rareDelta = 7f } } };
        var delta = 0f;
        var entry = PerkPlugin.Deltas[Rare];
        // A null entry makes the patch body throw. Safe logs the error and lets the game's own
        // code run, which returns the scaling's 7.
        PerkPlugin.Deltas[Rare] = null!;
        var log = Capture(() => delta = game.CalculateTemporaryDelta(Echo, Rare));
        PerkPlugin.Deltas[Rare] = entry;
        Assert.Equal(7f, delta);
        Assert.Contains("Perk Écho valeur", log);

        // The null list makes the perk's part of Awake fail and log an error. This Awake still
        // sets Instance, so Upgrades.Awake then points Instance back at the shared manager.
        log = Capture(new TemporaryUpgradeManager { _temporaryScalings = null! }.Awake);
        Upgrades.Awake();
        Assert.Contains("Perk Écho ajout", log);
    }
}
