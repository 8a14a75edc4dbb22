using System;
using System.IO;
using BepInEx.Configuration;
using SCTPerks.Echo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>La part de l'hote, une fois pour la run : BepInEx charge la perk, Unity reveille le jeu.</summary>
internal static class Host
{
    public static readonly UpgradeType Echo = (UpgradeType)109;
    public static readonly EchoPerk Plugin = new();
    public static readonly TemporaryUpgradeManager Upgrades = new();
    public static readonly string LoadLog = Capture(Plugin.Load);

    static Host()
    {
        new UpgradeManager().Awake();
        new SpriteManager().Awake();
        Upgrades.Awake();
    }

    /// <summary>Le joueur n'a pris que ces raretes d'Echo pendant la run.</summary>
    public static void Take(params TemporaryUpgradeRarity[] rarities)
    {
        Upgrades.takenUpgrades.Clear();
        foreach (var rarity in rarities) Upgrades.takenUpgrades.Add(Upgrades.CreateChoice(Echo, rarity));
    }

    public static string Capture(Action action)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }

        return output.ToString();
    }

    /// <summary>Change un reglage comme dans le .cfg, le temps du corps.</summary>
    public static void With<T>(ConfigEntry<T> entry, T value, Action body)
    {
        var old = entry.Value;
        entry.Value = value;
        try
        {
            body();
        }
        finally
        {
            entry.Value = old;
        }
    }
}
