/*
 * Converts three network messages to and from LiteNetLib buffers. Each Write puts a MessageType
 * tag byte first and then the fields in a fixed order. Each Read starts after that tag, so the
 * caller must consume it, and reads the fields in the same order. Reads reject or clamp bad values
 * and throw InvalidDataException when rejecting.
 */
using Brarato.Core.Circuits;
using Brarato.Core.World;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>A respawn point placed or removed, with the hours left until it may be moved again.</summary>
public readonly record struct RespawnPointMessage(string Owner, BlockPos Position, bool Placed, float HoursUntilMovable)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)MessageType.RespawnPoint);
        w.Put(Owner);
        w.PutBlockPos(Position);
        w.Put(Placed);
        w.Put(HoursUntilMovable);
    }
    /// <summary>
    /// C# evaluates arguments left to right, which keeps the reads in write order. A negative hour
    /// count becomes 0.
    /// </summary>
    public static RespawnPointMessage Read(NetDataReader r) => new(r.GetString(), r.GetBlockPos(), r.GetBool(), MathF.Max(0, r.GetFloat()));
}

/// <summary>One fixture's whole state.</summary>
public readonly record struct FixtureMessage(
    BlockPos Position,
    FixtureKind Kind,
    string Item,
    byte Axis,
    bool On,
    bool Closed,
    float Brightness,
    float Volts,
    float Amps)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)MessageType.Fixture);
        w.PutBlockPos(Position);
        w.Put((byte)Kind);
        w.Put(Item);
        w.Put(Axis);
        // On and Closed share one byte: On sets bit 1 and Closed sets bit 2, so a fixture that is
        // on and closed writes 3.
        w.Put((byte)((On ? 1 : 0) | (Closed ? 2 : 0)));
        w.Put(Brightness);
        w.Put(Volts);
        w.Put(Amps);
    }
    public static FixtureMessage Read(NetDataReader r)
    {
        BlockPos position = r.GetBlockPos();
        var kind = (FixtureKind)r.GetByte();
        string item = r.GetString();
        byte axis = r.GetByte();
        byte bits = r.GetByte();
        float brightness = r.GetFloat();
        float volts = r.GetFloat();
        float amps = r.GetFloat();
        // Every field is read before this check. Axis must be 0 to 2, and all three floats must be
        // finite.
        if (!Enum.IsDefined(kind) || axis > 2 || !float.IsFinite(brightness) || !float.IsFinite(volts) || !float.IsFinite(amps))
            throw new InvalidDataException("The fixture is invalid.");
        // Brightness is clamped to 0..1, so 1.4 arrives as 1.
        return new FixtureMessage(position, kind, item, axis, (bits & 1) != 0, (bits & 2) != 0, Math.Clamp(brightness, 0, 1), volts, amps);
    }
    /// <summary>
    /// The fixture's axis is cast to a byte and its numeric values are narrowed to float for the
    /// wire.
    /// </summary>
    public static FixtureMessage Of(Fixture fixture) => new(fixture.Position, fixture.Kind, fixture.Item, (byte)fixture.Axis, fixture.On, fixture.Closed, (float)fixture.Brightness, (float)fixture.Volts, (float)fixture.Amps);
}

public readonly record struct EconomyActionMessage(BlockPos Place, EconomyCommand Command, string Text, long Amount, long Price)
{
    public void Write(NetDataWriter w) { w.Put((byte)MessageType.EconomyAction); w.PutBlockPos(Place); w.Put((byte)Command); w.Put(Text); w.Put(Amount); w.Put(Price); }
    /// <summary>
    /// An undefined command byte throws before the text, amount and price are read.
    /// </summary>
    public static EconomyActionMessage Read(NetDataReader r) { BlockPos p=r.GetBlockPos(); var c=(EconomyCommand)r.GetByte(); if(!Enum.IsDefined(c)) throw new InvalidDataException("Unknown economy action."); return new(p,c,r.GetString(),r.GetLong(),r.GetLong()); }
}

/// <summary>One order's public row: its id, owner, side, amount in grams and price.</summary>
public readonly record struct OrderLine(string Id, string Owner, bool Bid, long Grams, long Price);
