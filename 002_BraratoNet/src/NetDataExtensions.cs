/*
 * Writes and reads Vector3 and BlockPos as three consecutive components in X, Y, Z order, and
 * writes MessageType as one byte.
 */
using System.IO;
using System.Numerics;
using Brarato.Core.World;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>Extra reads and writes for the shared types the messages carry.</summary>
internal static class NetDataExtensions
{
    public static void PutVector3(this NetDataWriter w, Vector3 v) { w.Put(v.X); w.Put(v.Y); w.Put(v.Z); }

    public static Vector3 GetVector3(this NetDataReader r)
    {
        // C# evaluates arguments left to right, so the floats come back in the order PutVector3
        // wrote them.
        var v = new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat());
        // NaN and infinities are refused, so every vector read is finite.
        if (!float.IsFinite(v.X) || !float.IsFinite(v.Y) || !float.IsFinite(v.Z))
            throw new InvalidDataException("A position contains an invalid number.");
        return v;
    }

    public static void Put(this NetDataWriter w, MessageType type) => w.Put((byte)type);

    public static void PutBlockPos(this NetDataWriter w, BlockPos p) { w.Put(p.X); w.Put(p.Y); w.Put(p.Z); }

    /// <summary>
    /// Any three ints are accepted; no range is checked.
    /// </summary>
    public static BlockPos GetBlockPos(this NetDataReader r) => new(r.GetInt(), r.GetInt(), r.GetInt());
}
