using System.Collections.Generic;
using System.IO;
using System.Numerics;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// The state of every creature near you.
/// </summary>
/// <param name="Tick">When, by the sender's clock.</param>
/// <param name="Creatures">Every creature in range, avatars included.</param>
public sealed record CreaturesMessage(uint Tick, IReadOnlyList<CreatureState> Creatures)
{
    public const int FirstId = 3_000_000;

    /// <summary>
    /// Writes the wire form. Each creature is an id, a kind, a position, a yaw
    /// and a byte of flags: twenty-two bytes each, behind two bytes of count.
    /// </summary>
    public void Write(NetDataWriter w)
    {
        // Read never consumes this type byte, so whoever dispatches on it must read it first.
        w.Put((byte)MessageType.Creatures);
        w.Put(Tick);
        // The count travels as two bytes, so ten creatures come to 1 + 4 + 2 + 10 × 22 = 227
        // bytes.
        w.Put((ushort)Creatures.Count);
        foreach (var c in Creatures)
        {
            w.Put(c.Id);
            w.Put(c.Kind);
            w.Put(c.Position.X);
            w.Put(c.Position.Y);
            w.Put(c.Position.Z);
            w.Put(c.Yaw);
            w.Put((byte)c.Flags);
        }
    }

    /// <summary>
    /// Reads as many creatures as the count says. Rejects a message holding a
    /// creature whose position or yaw is not a finite number.
    /// </summary>
    /// <exception cref="InvalidDataException">A creature's position is invalid.</exception>
    public static CreaturesMessage Read(NetDataReader r)
    {
        var tick = r.GetUInt();
        var list = new List<CreatureState>();
        int n = r.GetUShort();
        for (int i = 0; i < n; i++)
        {
            // Arguments are evaluated left to right, so these reads follow the order in which
            // Write puts the fields.
            var c = new CreatureState(
                r.GetInt(),
                r.GetByte(),
                new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat()),
                r.GetFloat(),
                (CreatureFlags)r.GetByte());
            // A single NaN or infinity throws away the whole message, not just that creature.
            if (!float.IsFinite(c.Position.X)
                || !float.IsFinite(c.Position.Y)
                || !float.IsFinite(c.Position.Z)
                || !float.IsFinite(c.Yaw))
                throw new InvalidDataException("A creature's position is invalid.");
            list.Add(c);
        }
        return new CreaturesMessage(tick, list);
    }
}
