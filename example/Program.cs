// Fait la part de l'hote : BepInEx charge la perk, Unity reveille le jeu, puis une courte partie.
using System;
using System.Linq;
using SCTPerks.Echo;
using UnityEngine;
using UnityEngine.UI;

// UpgradeType declares no members; 109 is the same value the tests name Echo.
var echo = (UpgradeType)109;
new EchoPerk().Load();
// These Awake calls set the static Instance fields that CreateChoice, the choice line's icon
// lookup and PerkDefinition.GetValue read.
new UpgradeManager().Awake();
new SpriteManager().Awake();
var upgrades = new TemporaryUpgradeManager();
upgrades.Awake();
var stats = new Transform();
var hud = new PlayerStatsHUD { playerStatPrefab = new StatLineUI(), statsContainer = stats };
hud.Awake();

// Each pass adds its choice to the run. Common comes out as Rare, so the value goes 0 to 1, then
// Legendary takes it from 1 to 3, then Epic from 3 to 4. 4 is the default cap, so the last line
// reports Echo as no longer offered.
foreach (var rarity in new[] { TemporaryUpgradeRarity.Common, TemporaryUpgradeRarity.Legendary, TemporaryUpgradeRarity.Epic })
{
    var line = new TemporaryUpgradeChoiceLine { titleText = new Text(), valueText = new Text(), upgradeIcon = new Image() };
    line.Init(upgrades.CreateChoice(echo, rarity));
    var icon = line.upgradeIcon.sprite!;
    Console.WriteLine($"Choix {rarity} -> {line.choice.rarity} : {line.titleText.text} | {line.valueText.text} | icône "
                      + (icon.texture != null ? $"embarquée {icon.texture.width}x{icon.texture.height}" : icon.name));
    upgrades.takenUpgrades.Add(line.choice);
    hud.Refresh();
    // Single expects exactly one child: the stub Refresh builds no lines of the game, and the perk
    // reuses its line on each refresh.
    var stat = (StatLineUI)stats.children.Single();
    Console.WriteLine($"  HUD {stat.name} : {stat.text} (visible : {stat.visible}) ; encore proposée : {upgrades.IsTemporaryUpgradeTypeUnlocked(echo)}");
}

var blocks = new BlockManager();
var driller = new Driller();
void Put(int x, int y, TileData.TileType type, float durability = 1) => blocks.tiles[new(x, y, 0)] = new() { type = type, durability = durability };
// Durability 2 makes the first hit leave this ore in place and the second break it.
Put(0, 0, TileData.TileType.Ore, 2);
Put(3, 4, TileData.TileType.Ore);
Put(-5, 5, TileData.TileType.Ore);
Put(6, 0, TileData.TileType.Ore);
Put(20, 0, TileData.TileType.Rock);
Put(21, 0, TileData.TileType.Ore);
// This ore is on layer 1, so it stays hidden.
blocks.tiles[new(1, 1, 1)] = new() { type = TileData.TileType.Ore, durability = 1 };

void Hit(string what, int x)
{
    blocks.ModifyTileDurability(new(x, 0, 0), driller, 1);
    var revealed = blocks.tiles.Where(t => t.Value.revealed).Select(t => $"({t.Key.x}, {t.Key.y}, {t.Key.z})");
    Console.WriteLine($"{what} : minerais révélés {string.Join(" ", revealed)}");
}

Hit("Minerai touché", 0);
// The value is now 4, shown as radius 5, so (3, 4) and (-5, 5) are revealed, while (6, 0) is
// outside the square.
Hit("Minerai cassé", 0);
// A broken rock reveals nothing, not even the ore at (21, 0).
Hit("Roche cassée", 20);
