// Stand-in du jeu (assemblage d'interop IL2CPP) : seulement ce que la plug-in et l'hote appellent.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public enum UpgradeType
{
}

public enum TemporaryUpgradeRarity
{
    Common,
    Rare,
    Epic,
    Legendary,
}

public class TemporaryUpgradeScaling
{
    public UpgradeType upgradeType;
    public float commonDelta, rareDelta, epicDelta, legendaryDelta, maxValue;
}

public struct TemporaryUpgradeChoice
{
    public UpgradeType upgradeType;
    public TemporaryUpgradeRarity rarity;
    public float baseValue, delta, resultValue;
}

public class TemporaryUpgradeManager : MonoBehaviour
{
    public static TemporaryUpgradeManager? Instance;
    public List<TemporaryUpgradeScaling> _temporaryScalings = new();
    /// <summary>Upgrades pris pendant la run ; l'hote y ajoute le choix du joueur.</summary>
    public readonly List<TemporaryUpgradeChoice> takenUpgrades = new();

    public void Awake() => Instance = this;

    public float CalculateTemporaryDelta(UpgradeType upgradeType, TemporaryUpgradeRarity rarity)
    {
        var scaling = _temporaryScalings.Find(x => x.upgradeType == upgradeType);
        if (scaling == null) return 0f;
        return rarity switch
        {
            TemporaryUpgradeRarity.Common => scaling.commonDelta,
            TemporaryUpgradeRarity.Rare => scaling.rareDelta,
            TemporaryUpgradeRarity.Epic => scaling.epicDelta,
            _ => scaling.legendaryDelta,
        };
    }

    public bool IsTemporaryUpgradeTypeUnlocked(UpgradeType upgradeType) => _temporaryScalings.Exists(x => x.upgradeType == upgradeType);

    public TemporaryUpgradeChoice CreateChoice(UpgradeType upgradeType, TemporaryUpgradeRarity rarity)
    {
        var value = UpgradeManager.Instance!.GetValue(upgradeType);
        var delta = CalculateTemporaryDelta(upgradeType, rarity);
        return new() { upgradeType = upgradeType, rarity = rarity, baseValue = value, delta = delta, resultValue = value + delta };
    }

    public float ApplyToValue(UpgradeType type, float value)
    {
        foreach (var upgrade in takenUpgrades)
        {
            if (upgrade.upgradeType == type) value += upgrade.delta;
        }

        return value;
    }
}

public class UpgradeManager : MonoBehaviour
{
    public static UpgradeManager? Instance;
    public readonly Dictionary<UpgradeType, float> stats = new();

    public void Awake() => Instance = this;

    public float GetValue(UpgradeType type) => stats.TryGetValue(type, out var value) ? value : 0f;
}

public class SpriteManager : MonoBehaviour
{
    public static SpriteManager? Instance;

    public void Awake() => Instance = this;

    public Sprite GetTemporaryUpgradeIcon(UpgradeType type, TemporaryUpgradeRarity rarity) => new() { name = $"upgrade_{(int)type}_{rarity}" };
}

public class TemporaryUpgradeChoiceLine : MonoBehaviour
{
    public TemporaryUpgradeChoice choice;
    public Text? titleText, valueText;
    public Image? upgradeIcon;

    public void Init(TemporaryUpgradeChoice choice)
    {
        this.choice = choice;
        if (upgradeIcon != null) upgradeIcon.sprite = SpriteManager.Instance?.GetTemporaryUpgradeIcon(choice.upgradeType, choice.rarity);
        RefreshLocalizedTexts();
    }

    private void RefreshLocalizedTexts()
    {
        if (titleText != null) titleText.text = choice.upgradeType.ToString();
        if (valueText != null) valueText.text = $"{choice.baseValue} -> {choice.resultValue}";
    }
}

public class PlayerStatsHUD : MonoBehaviour
{
    public static PlayerStatsHUD? Instance;
    public StatLineUI? playerStatPrefab;
    public Transform? statsContainer;

    public void Awake() => Instance = this;

    /// <summary>Les lignes propres au jeu ne sont pas reconstruites par ce stand-in.</summary>
    public void Refresh()
    {
    }
}

public class StatLineUI : MonoBehaviour
{
    public Sprite? icon;
    public string text = "";
    public bool visible = true;

    public void Set(Sprite? icon, string text) => (this.icon, this.text) = (icon, text);

    public void SetVisible(bool visible) => this.visible = visible;
}

public class Driller : MonoBehaviour
{
}

public class TileData
{
    public enum TileType
    {
        Rock,
        Ore,
    }

    public TileType type;
    public float durability;
    public bool revealed;
}

public class BlockManager : MonoBehaviour
{
    public readonly Dictionary<Vector3Int, TileData> tiles = new();

    /// <summary>Use la tuile ; a zero elle est cassee et retiree.</summary>
    public void ModifyTileDurability(Vector3Int position, Driller driller, float damage)
    {
        if (!tiles.TryGetValue(position, out var tile)) return;
        tile.durability -= damage;
        if (tile.durability <= 0) tiles.Remove(position);
    }
}
