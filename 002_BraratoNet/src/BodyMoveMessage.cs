using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Numerics;
using Brarato.Core.Mechanisms;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// Where the server has a moving body now, and how it is heading.
/// </summary>
/// <param name="Id">The body's id.</param>
/// <param name="Tick">The tick this state belongs to.</param>
/// <param name="Position">The point the body sits at.</param>
/// <param name="Velocity">Which way, and how fast, it moves.</param>
/// <param name="Flags">The body's state flags.</param>
public readonly record struct BodyMoveMessage(int Id, uint Tick, Vector3 Position, Vector3 Velocity,
    byte Flags, float Heading = 0f, float Spin = 0f, float FeltKg = 0f)
{
    /// <summary>The heaviest felt load a message may carry.</summary>
    public const float MaxFeltKg = 200_000f;

    public void Write(NetDataWriter w)
    {
        // The type byte goes first so the receiver can choose a reader; Read starts after it, at
        // the id.
        w.Put((byte)NetMessageType.BodyMove);
        w.Put(Id);
        w.Put(Tick);
        w.PutVector3(Position);
        w.PutVector3(Velocity);
        w.Put(Flags);
        w.Put(Heading);
        w.Put(Spin);
        w.Put(FeltKg);
    }

    /// <summary>
    /// Fields are read in exactly the order Write puts them, so changing one side alone misreads
    /// every later field.
    /// </summary>
    public static BodyMoveMessage Read(NetDataReader r)
    {
        var id = r.GetInt();
        var tick = r.GetUInt();
        var position = r.GetVector3();
        var velocity = r.GetVector3();
        var flags = r.GetByte();
        var heading = r.GetFloat();
        var spin = r.GetFloat();
        var feltKg = r.GetFloat();
        // The felt-load test uses negated comparisons so that NaN, which fails both, is refused
        // too; anything from 0 to 200,000 kg passes.
        if (!BodyMessage.Speed(velocity) || !BodyMessage.Place(position)
            || !BodyMessage.Turning(heading, spin) || !(feltKg >= 0f) || !(feltKg <= MaxFeltKg))
        {
            throw new InvalidDataException("Something lifted moves impossibly fast, or is nowhere.");
        }
        return new BodyMoveMessage(id, tick, position, velocity, flags, heading, spin, feltKg);
    }

    /// <summary>Tells where a body now runs, and at what weight.</summary>
    public static BodyMoveMessage Of(MovingBody body, uint tick, double feltKg = 0)
        => new(body.Id, tick, body.Position, BodyMessage.Told(body.Velocity),
            BodyMessage.FlagsOf(body), body.Heading, BodyMessage.ToldSpin(body.Spin),
            RopeMessage.Told(feltKg, 0f, MaxFeltKg));
}
