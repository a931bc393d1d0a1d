using System.Collections.Generic;
using Brarato.Core.Blueprints;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// One of the server's blueprints, sent whole. Pieces are carried as plain numbers so the wire
/// format does not lock in the in-memory enum values.
/// </summary>
public sealed record BlueprintMessage(string Key, string Name, string Author,
    IReadOnlyList<BlueprintPiece> Pieces, string Category = "")
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)MessageType.BlueprintDefinition);
        w.Put(Key);
        w.Put(Name);
        w.Put(Author);
        // Uses the same piece encoding as SaveDesignMessage.
        PieceList.Put(w, Pieces);
        // Category must stay last, because Read takes trailing bytes as it and reads none as
        // uncategorised. Any field added after it would be misread.
        w.Put(Category);
    }

    // The category is the newest part of the format: a server before it had one sends nothing, and
    // the blueprint is simply uncategorised rather than refused.
    public static BlueprintMessage Read(NetDataReader r) =>
        new(r.GetString(), r.GetString(), r.GetString(), PieceList.Get(r, 512), r.AvailableBytes > 0 ? r.GetString() : "");

    public Blueprint ToBlueprint() => new()
    {
        Key = Key, Name = Name, Author = Author, Category = Category, Pieces = Pieces,
    };
}
