using System;
using SCTCommon;

namespace SCTPerks;

/// <summary>Description d'une perk : type, nom, gains par rarete, plafond et affichage.</summary>
internal sealed class PerkDefinition
{
    public UpgradeType Type { get; init; }
    public Text Name { get; init; } = null!;
    /// <summary>Upgrade du jeu dont l'icone sert de repli.</summary>
    public UpgradeType IconSource { get; init; }
    public float BaseValue { get; init; }
    public TemporaryUpgradeRarity MinRarity { get; init; }
    public float CommonDelta { get; init; }
    public float RareDelta { get; init; }
    public float EpicDelta { get; init; }
    public float LegendaryDelta { get; init; }
    public float DefaultMaxValue { get; init; }
    /// <summary>Texte de la ligne de stats ; null : pas de ligne.</summary>
    public Func<float, string>? FormatHud { get; init; }
    public Func<TemporaryUpgradeChoice, string> FormatChoice { get; init; } = null!;

    /// <summary>Valeur courante telle que le jeu la donne (reecrite par PerkValuePatch), sinon la base.</summary>
    public float GetValue() => UpgradeManager.Instance != null ? UpgradeManager.Instance.GetValue(Type) : BaseValue;
}
