using System;
using BepInEx.Logging;

namespace SCTCommon;

/// <summary>Corps de patch proteges : une exception est journalisee et n'atteint jamais le jeu.</summary>
public static class Safe
{
    private static readonly ManualLogSource Log = new("SCTCommon");

    public static void Run(string context, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Log.LogError($"{context} : {ex}");
        }
    }

    /// <summary>Rend la reponse du corps, ou true (l'original du jeu s'execute) s'il leve.</summary>
    public static bool Prefix(string context, Func<bool> body)
    {
        var runOriginal = true;
        Run(context, () => runOriginal = body());
        return runOriginal;
    }
}
