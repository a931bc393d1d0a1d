using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarato.Core.World;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// One bake of a far tile: its encoded height grid and colour array.
/// </summary>
/// <param name="Key">Which tile this is.</param>
/// <param name="Data">The encoded grid.</param>
public sealed record FarTileMessage(FarTileKey Key, byte[] Data)
{
    /// <summary>
    /// Writes the wire form: the tile's identity and then the bytes behind
    /// their length.
    /// </summary>
    public void Write(NetDataWriter w)
    {
        // Read does not consume this type byte either, so the caller must read it first.
        w.Put((byte)MessageType.FarTile);
        w.PutFarTileKey(Key);
        w.PutBytesWithLength(Data);
    }

    /// <summary>Reads one. The data is handed over still encoded.</summary>
    public static FarTileMessage Read(NetDataReader r) =>
        new(r.GetFarTileKey(), r.GetBytesWithLength());
}

/// <summary>
/// Which far tiles a client wants.
/// </summary>
public sealed record FarTileRequestMessage(IReadOnlyList<FarTileKey> Keys)
{
    /// <summary>
    /// At most this many in one request; a reader refuses more.
    /// </summary>
    public const int MaxKeys = 64;

    /// <summary>Writes the wire form.</summary>
    public void Write(NetDataWriter w)
    {
        w.Put((byte)MessageType.FarTileRequest);
        // The count goes as one byte, and a reader accepts at most MaxKeys, so a larger set of
        // keys has to be sent as several requests.
        w.Put((byte)Keys.Count);
        foreach (var k in Keys) w.PutFarTileKey(k);
    }

    /// <summary>Reads one, refusing an implausible count.</summary>
    /// <exception cref="InvalidDataException">The count is too high.</exception>
    public static FarTileRequestMessage Read(NetDataReader r)
    {
        int count = r.GetByte();
        // This is checked before the array is allocated. A full request is then 2 + 64 × 9 = 578
        // bytes, type byte included.
        if (count > MaxKeys)
            throw new InvalidDataException("Too many far tiles asked for at once.");
        var keys = new FarTileKey[count];
        for (int i = 0; i < count; i++) keys[i] = r.GetFarTileKey();
        return new FarTileRequestMessage(keys);
    }

    /// <summary>Two requests are equal when they ask for the same keys in the same order.</summary>
    public bool Equals(FarTileRequestMessage? other) =>
        other is not null && Keys.SequenceEqual(other.Keys);

    /// <summary>Hashes on the number of keys asked for.</summary>
    public override int GetHashCode() => Keys.Count;
}

/// <summary>The wire form of a far tile's identity: a byte and two integers.</summary>
internal static class FarTileKeyExtensions
{
    /// <summary>Writes a key's level and tile coordinates.</summary>
    public static void PutFarTileKey(this NetDataWriter w, FarTileKey key)
    {
        // The level goes as one byte, so it must lie in 0 to 255. The coordinates are four-byte
        // integers.
        w.Put((byte)key.Level);
        w.Put(key.X);
        w.Put(key.Z);
    }

    /// <summary>Reads a key's level and tile coordinates.</summary>
    public static FarTileKey GetFarTileKey(this NetDataReader r) =>
        new(r.GetByte(), r.GetInt(), r.GetInt());
}
