using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SCTCommon;

/// <summary>Vrai pendant une run vanilla : les perks s'y effacent.</summary>
public static class Vanilla
{
    public static bool Active;
}

public static class Il2CppUtil
{
    /// <summary>GUID de l'attribut BepInPlugin de la plug-in.</summary>
    public static string Guid(BasePlugin plugin) => plugin.GetType().GetCustomAttribute<BepInPlugin>()!.GUID;
}

public static class PngLoader
{
    public static Texture2D LoadTexture(byte[] bytes)
    {
        var texture = new Texture2D(2, 2);
        if (!ImageConversion.LoadImage(texture, bytes)) throw new InvalidDataException("PNG illisible");
        return texture;
    }
}
