using System.Collections.Generic;
using Brarato.Core.Blueprints;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// What a player has laid out to save as a blueprint. The server keys it, so a saved shape is as
/// much a part of the world as the one it was copied from.
/// </summary>
public sealed record SaveDesignMessage(string Name, IReadOnlyList<BlueprintPiece> Pieces,
    string Category = "")
{
    /// <summary>
    /// Upper bound handed to PieceList.Get when reading pieces.
    /// </summary>
    private const int MaxPieces = 512;

    public void Write(NetDataWriter w)
    {
        w.Put((byte)MessageType.SaveDesign);
        w.Put(Name);
        PieceList.Put(w, Pieces);
        // Category must stay last, because Read takes any remaining bytes as it and reads none as
        // empty.
        w.Put(Category);
    }

    // The category is the newest part of the format: a client built before it was saved shapes
    // without one, and says nothing rather than being refused.
    public static SaveDesignMessage Read(NetDataReader r) =>
        new(r.GetString(), PieceList.Get(r, MaxPieces), r.AvailableBytes > 0 ? r.GetString() : "");
}
