using System;
using System.IO;
using static Brarato.Core.World.LandSquares;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>How thick the air around the player is, and which band it lies in.</summary>
/// <param name="Haze">Thickness, from 0 to 1.</param>
/// <param name="Band">The band index, at most the number of bands.</param>
public readonly record struct AirMessage(float Haze, byte Band)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)69);
        w.Put(Haze);
        w.Put(Band);
    }

    public static AirMessage Read(NetDataReader r)
    {
        var haze = r.GetFloat();
        var band = r.GetByte();
        // NaN or infinity is rejected rather than clamped, since clamping leaves NaN unchanged. A
        // band equal to Bands.Count still passes.
        if (!float.IsFinite(haze) || band > Bands.Count) throw new InvalidDataException("The air's haze or band is invalid.");
        return new AirMessage(Math.Clamp(haze, 0, 1), band);
    }
}
