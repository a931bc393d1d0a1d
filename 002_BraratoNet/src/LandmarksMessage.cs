/*
 * Sends the market's position and facing after tag 95, and Read rebuilds the MarketSite from the
 * same four fields in the same order.
 */
using System.IO;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>Where the landmarks stand; for now, the market.</summary>
public readonly record struct LandmarksMessage(Brarato.Core.World.Generation.MarketSite Market)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)95);
        w.Put(Market.X);
        w.Put(Market.Y);
        w.Put(Market.Z);
        w.Put((byte)Market.Facing);
    }

    public static LandmarksMessage Read(NetDataReader r)
    {
        var x = r.GetInt();
        var floor = r.GetInt();
        var z = r.GetInt();
        var facing = r.GetByte();
        // Facing travels as one byte and only 0 to 3 are accepted, and the Y value is read back as
        // the floor.
        if (facing > 3) throw new InvalidDataException("The market's facing is invalid.");
        return new LandmarksMessage(new Brarato.Core.World.Generation.MarketSite(x, floor, z, facing));
    }
}
