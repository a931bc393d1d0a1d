/*
 * Encodes a core survey as its top block, what stopped it, and a byte-counted list of layers, each
 * an id with a thickness and an energy. Read expects the tag byte to be consumed already.
 */
using System.Collections.Generic;
using System.IO;
using Brarato.Core.World;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>A surveyed core, sent as its layers.</summary>
public sealed record SurveyCoreMessage(
    BlockPos Top, string StoppedBy,
    IReadOnlyList<(ushort Id, float Thickness, float Energy)> Layers)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)42);
        w.PutBlockPos(Top);
        w.Put(StoppedBy);
        w.Put((byte)Layers.Count);
        foreach (var (id, thickness, energy) in Layers) { w.Put(id); w.Put(thickness); w.Put(energy); }
    }

    public static SurveyCoreMessage Read(NetDataReader r)
    {
        var top = r.GetBlockPos();
        string stopped = r.GetString();
        var layers = new List<(ushort, float, float)>();
        // The count byte is read once, and each layer then takes 10 bytes, so 3 layers need 30.
        for (int n = r.GetByte(), i = 0; i < n; i++)
        {
            var id = r.GetUShort();
            var thickness = r.GetFloat();
            var energy = r.GetFloat();
            // Only the two floats are checked, not the ids.
            if (!float.IsFinite(thickness) || !float.IsFinite(energy)) throw new InvalidDataException("A core layer is invalid.");
            layers.Add((id, thickness, energy));
        }
        return new SurveyCoreMessage(top, stopped, layers);
    }
}
