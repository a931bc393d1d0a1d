using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Brarato.Core.World;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// Working a washing pan: a command, the block it targets, an item and a duration in seconds.
/// </summary>
public readonly record struct PanMessage(PanCommand Command, BlockPos Target,
    string Item, float Seconds)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)NetMessageType.Pan);
        w.Put((byte)Command);
        w.PutBlockPos(Target);
        w.Put(Item);
        w.Put(Seconds);
    }

    public static PanMessage Read(NetDataReader r)
    {
        // Any byte casts to the enum, so the value is checked with Enum.IsDefined below before it
        // is used.
        var command = (PanCommand)r.GetByte();
        var target = r.GetBlockPos();
        var item = r.GetString();
        var seconds = r.GetFloat();
        if (!Enum.IsDefined(command) || !float.IsFinite(seconds))
        {
            throw new InvalidDataException("The pan's command is invalid.");
        }
        return new PanMessage(command, target, item, seconds);
    }
}

/// <summary>
/// A pan's load, told to clients: what is in it, how much, how far it is washed, what was washed
/// away, whether it glints and whether it is in water.
/// </summary>
public sealed record PanStateMessage(string Item, float Kg, float Washed, float WashedAwayKg,
    bool Glints, bool InWater)
{
    /// <summary>
    /// Emptiness is judged by Item alone, so this shared empty load has an empty item name.
    /// </summary>
    public static readonly PanStateMessage Empty = new("", 0f, 0f, 0f, false, false);

    /// <summary>Whether there is anything in the load at all.</summary>
    public bool IsEmpty => Item.Length == 0;

    public void Write(NetDataWriter w)
    {
        w.Put((byte)NetMessageType.PanState);
        w.Put(Item);
        w.Put(Kg);
        w.Put(Washed);
        w.Put(WashedAwayKg);
        // Bit 0 holds Glints and bit 1 InWater, so both set gives 3; Read ignores the other six
        // bits.
        w.Put((byte)((Glints ? 1 : 0) | (InWater ? 2 : 0)));
    }

    public static PanStateMessage Read(NetDataReader r)
    {
        var item = r.GetString();
        var kg = r.GetFloat();
        var washed = r.GetFloat();
        var away = r.GetFloat();
        var flags = r.GetByte();
        if (!float.IsFinite(kg) || !float.IsFinite(washed) || !float.IsFinite(away))
        {
            throw new InvalidDataException("The pan's state is invalid.");
        }
        // Only non-finite numbers are refused and the rest are clamped, so a weight of -2 becomes
        // 0 and washed 1.5 becomes 1.
        return new PanStateMessage(item, Math.Max(0, kg), Math.Clamp(washed, 0f, 1f), Math.Max(0, away),
            (flags & 1) != 0, (flags & 2) != 0);
    }
}
