/*
 * Serializes and parses the game's network messages, each as a record struct that pairs a Write
 * with a static Read over LiteNetLib's NetDataWriter and NetDataReader. Every Write puts a
 * MessageKind byte first, but no Read consumes it, so the caller must read that byte and choose
 * which Read to call. Fields must be read in exactly the order they were written. Read methods
 * check enums and floats, throwing InvalidDataException on bad input, and some clamp values into
 * range.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using Brarato.Core.Players;
using Brarato.Core.World;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// Using an item, pointed at a block.
/// </summary>
public readonly record struct UseItemMessage(string Item, BlockPos Target)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)MessageKind.UseItem);
        w.Put(Item);
        w.PutBlockPos(Target);
    }

    /// <summary>
    /// The kind byte has already been consumed by the caller, so reading starts at the item name.
    /// </summary>
    public static UseItemMessage Read(NetDataReader r) => new UseItemMessage(r.GetString(), r.GetBlockPos());
}

/// <summary>
/// Swinging the cursor at a block: using, breaking or placing.
/// </summary>
public readonly record struct InteractMessage(InteractTarget Target, int Id, BlockPos Block)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)MessageKind.Interact);
        w.Put((byte)Target);
        w.Put(Id);
        w.PutBlockPos(Block);
    }

    public static InteractMessage Read(NetDataReader r)
    {
        var target = (InteractTarget)r.GetByte();
        // The target is checked before the id and block are read, so an unknown byte stops parsing
        // at that point.
        if (!Enum.IsDefined(target))
        {
            throw new InvalidDataException("Unknown interaction.");
        }

        return new InteractMessage(target, r.GetInt(), r.GetBlockPos());
    }
}

/// <summary>
/// Coming back after a death.
/// </summary>
public readonly record struct RespawnMessage(bool AtRespawnPoint)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)MessageKind.Respawn);
        w.Put(AtRespawnPoint);
    }

    public static RespawnMessage Read(NetDataReader r) => new RespawnMessage(r.GetBool());
}

/// <summary>
/// A player's state and vital signs, as the server sends them. A message replaces the previous one wholesale.
/// </summary>
public readonly record struct VitalsMessage(
    LifeState State,
    float Health,
    float Food,
    float Water,
    float Breath,
    bool CanRun,
    DeathCause Cause,
    bool HasRespawnPoint)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)MessageKind.Vitals);
        w.Put((byte)State);
        w.Put(Health);
        w.Put(Food);
        w.Put(Water);
        w.Put(Breath);
        // Both booleans are packed into one byte, with bit 0 for CanRun and bit 1 for
        // HasRespawnPoint; both true gives 3, and only HasRespawnPoint gives 2.
        w.Put((byte)((CanRun ? 1 : 0) | (HasRespawnPoint ? 2 : 0)));
        w.Put((byte)Cause);
    }

    public static VitalsMessage Read(NetDataReader r)
    {
        var state = (LifeState)r.GetByte();
        var health = Fraction(r);
        var food = Fraction(r);
        var water = Fraction(r);
        var breath = Fraction(r);
        var flags = r.GetByte();
        var cause = (DeathCause)r.GetByte();

        // All fields are read before validation, so the check covers both enum bytes at once.
        if (!Enum.IsDefined(state) || !Enum.IsDefined(cause))
        {
            throw new InvalidDataException("The vitals are invalid.");
        }

        return new VitalsMessage(state, health, food, water, breath,
            (flags & 1) != 0, cause, (flags & 2) != 0);
    }

    private static float Fraction(NetDataReader r)
    {
        var value = r.GetFloat();
        // NaN and infinities are rejected here because Math.Clamp would not turn NaN into a usable
        // value.
        if (!float.IsFinite(value))
        {
            throw new InvalidDataException("A vital sign is invalid.");
        }

        // Write does not clamp, so a health of 1.3 that is sent is read back as 1, and -0.2 is
        // read back as 0.
        return Math.Clamp(value, 0f, 1f);
    }
}

/// <summary>
/// A dead player's remains: where they lie, whose they are, their weight and what they hold.
/// </summary>
public readonly record struct RemainsMessage(
    int Id,
    Vector3 Position,
    string Owner,
    float Kg,
    bool Dropped = false,
    (string Item, float Kg)[] Contents = null)
{
    /// The most of a remains' contents that are sent in one message.
    public const int MaxContents = 16;

    public void Write(NetDataWriter w)
    {
        w.Put((byte)MessageKind.Remains);
        w.Put(Id);
        w.PutVector3(Position);
        w.Put(Owner);
        w.Put(Kg);
        w.Put(Dropped);
        // A null Contents is written as an empty list.
        var contents = Contents ?? [];
        // The count and the loop share the same cap, so 20 entries send a count of 16 followed by
        // only the first 16 pairs.
        w.Put((byte)Math.Min(contents.Length, MaxContents));
        foreach (var (item, amount) in contents.Take(MaxContents))
        {
            w.Put(item);
            w.Put(amount);
        }
    }

    public static RemainsMessage Read(NetDataReader r)
    {
        var id = r.GetInt();
        var position = r.GetVector3();
        var owner = r.GetString();
        // Negative weights from the wire are read as 0, and each item's weight below is handled
        // the same way.
        var kg = Math.Max(0f, r.GetFloat());
        var dropped = r.GetBool();
        // The count byte can be as high as 255 but is capped at MaxContents, so no more than 16
        // entries are ever allocated.
        var contents = new (string Item, float Kg)[Math.Min((int)r.GetByte(), MaxContents)];
        for (var i = 0; i < contents.Length; i++)
        {
            contents[i] = (r.GetString(), Math.Max(0f, r.GetFloat()));
        }
        return new RemainsMessage(id, position, owner, kg, dropped, contents);
    }
}

/// <summary>
/// Putting an amount of something back down where the player stands.
/// </summary>
public readonly record struct DropMessage(string Item, float Kg)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)MessageKind.Drop);
        w.Put(Item);
        w.Put(Kg);
    }

    public static DropMessage Read(NetDataReader r)
    {
        var item = r.GetString();
        var kg = r.GetFloat();
        // Only non-finite amounts are rejected, and the value is passed on unclamped.
        if (!float.IsFinite(kg))
        {
            throw new InvalidDataException("The amount to drop is invalid.");
        }

        return new DropMessage(item, kg);
    }
}
