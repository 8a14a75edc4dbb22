using UnityEngine;

namespace SCTCommon;

/// <summary>Etat d'une tuile avant un coup, pour savoir apres coup ce qu'il a casse.</summary>
public sealed class HitState
{
    /// <summary>Type de la tuile avant le coup ; null s'il n'y en avait pas.</summary>
    public TileData.TileType? TileType { get; private init; }

    public static HitState Capture(BlockManager blockManager, Vector3Int position, Driller driller) =>
        new() { TileType = blockManager.tiles.TryGetValue(position, out var tile) ? tile.type : null };

    public bool BrokeTile(BlockManager blockManager, Vector3Int position) =>
        TileType != null && !blockManager.tiles.ContainsKey(position);
}

public static class Mining
{
    /// <summary>Revele la tuile si c'est un minerai ; toute autre tuile, ou aucune, reste telle quelle.</summary>
    public static void RevealOre(BlockManager blockManager, Vector3Int position)
    {
        if (blockManager.tiles.TryGetValue(position, out var tile) && tile.type == TileData.TileType.Ore) tile.revealed = true;
    }
}
