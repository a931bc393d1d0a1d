using System.IO;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib.Utils;
using Brarato.Core.World;

namespace Brarato.Net;

/// <summary>
/// A construction site, as a player sees it. Filled carries what each material has
/// been given into that one piece of it, so a site mid-build shows how close
/// each component is instead of a count for the whole. Turns is the part's quarter
/// turn at the site, carried so a piece waiting for a pipe's or a worm's
/// reach can be set where it will go when that finally comes.
/// </summary>
public sealed record BuildSiteMessage(int Id, string Blueprint, BlockPos Origin, byte Turns,
    string Owner, IReadOnlyList<IReadOnlyList<float>> Filled,
    bool Removed = false)
{
    /// <summary>A placement nothing has reached to finish: the part is
    /// exactly as it goes, and rests floating until a pipe or a
    /// worm comes to weld it in place.</summary>
    public bool Waiting { get; init; }

    /// <summary>
    /// Field order here must match Read exactly, because nothing on the wire marks where one field
    /// ends and the next begins.
    /// </summary>
    public void Write(NetDataWriter w)
    {
        // Read does not consume this tag and starts at Id.
        w.Put((byte)NetMessage.BuildSite);
        w.Put(Id);
        w.Put(Blueprint);
        w.PutBlockPos(Origin);
        w.Put(Turns);
        w.Put(Owner);
        w.Put(Removed);
        w.Put((ushort)Filled.Count);
        foreach (var component in Filled)
        {
            // Each component carries its own byte-sized material count, so components may differ
            // in length.
            w.Put((byte)component.Count);
            foreach (var amount in component)
                w.Put(amount);
        }

        // Waiting goes last so that Read can treat a message that ends before it as not waiting.
        w.Put(Waiting);
    }

    public static BuildSiteMessage Read(NetDataReader r)
    {
        int id = r.GetInt();
        string blueprint = r.GetString();
        BlockPos origin = r.GetBlockPos();
        // Only the quarter turn survives, so a received 6 becomes 2 and Turns always stays within
        // 0 to 3.
        byte turns = (byte)(r.GetByte() % 4);
        string owner = r.GetString();
        bool removed = r.GetBool();
        var filled = new List<IReadOnlyList<float>>();
        for (int c = 0, components = r.GetUShort(); c < components; c++)
        {
            var component = new List<float>();
            for (int m = 0, materials = r.GetByte(); m < materials; m++)
                component.Add(Sane(r.GetFloat()));
            filled.Add(component);
        }

        // Waiting is false when no bytes remain.
        return new BuildSiteMessage(id, blueprint, origin, turns, owner, filled, removed)
        {
            Waiting = r.AvailableBytes > 0 && r.GetBool()
        };
    }

    /// <summary>Builds carry decimal amounts. A corrupt packet cannot make one
    /// negative or infinite.</summary>
    private static float Sane(float value)
    {
        if (!float.IsFinite(value))
            throw new InvalidDataException("A build amount is invalid.");
        // A finite negative amount becomes 0, so -2.5 reads as 0. NaN and infinity throw instead.
        return System.Math.Max(0f, value);
    }
}
