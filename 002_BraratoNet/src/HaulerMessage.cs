/*
 * Puts a hauler's visible state onto a LiteNetLib writer and rebuilds it from a reader. Write
 * starts with the message tag byte and then writes the fields in a fixed order. Read begins after
 * that tag and reads the same order, so both methods must change together. Read rejects non-finite
 * scalars, clamps the push share and floors each content mass at zero.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>A hauler as a player sees it, where it is and what the winch is doing.</summary>
public sealed record HaulerMessage(int Id, string Device, string Owner,
    Vector3 Position, float Yaw, string Holder, float CapacityKg, float OwnKg,
    bool Collect, bool Tipping,
    IReadOnlyList<(string Kind, float Kg)> Contents, bool Removed = false,
    float PushShare = 0.3f, string Wheel = "")
{
    /// <summary>The load in the bucket, in kilograms, summed from its contents.</summary>
    public float LoadKg => Contents.Sum(c => c.Kg);

    public void Write(NetDataWriter w)
    {
        w.Put((byte)NetMessage.Hauler);
        w.Put(Id);
        w.Put(Device);
        w.Put(Owner);
        w.PutVector3(Position);
        w.Put(Yaw);
        w.Put(Holder);
        w.Put(CapacityKg);
        w.Put(OwnKg);
        w.Put(PushShare);
        // Bit 1 is Collect, 2 is Tipping and 4 is Removed, so a hauler that is collecting and
        // removed sends 5; Read unpacks the same masks.
        w.Put((byte)((Collect ? 1 : 0) | (Tipping ? 2 : 0) | (Removed ? 4 : 0)));
        // The count comes before the entries so Read knows how many kind and mass pairs follow.
        w.Put((ushort)Contents.Count);
        foreach (var (kind, kg) in Contents)
        {
            w.Put(kind);
            w.Put(kg);
        }

        w.Put(Wheel);
    }

    public static HaulerMessage Read(NetDataReader r)
    {
        int id = r.GetInt();
        string device = r.GetString();
        string owner = r.GetString();
        Vector3 position = r.GetVector3();
        float yaw = r.GetFloat();
        string holder = r.GetString();
        float capacity = r.GetFloat();
        float own = r.GetFloat();
        float push = r.GetFloat();
        byte flags = r.GetByte();
        var contents = new List<(string, float)>();
        for (int c = 0, count = r.GetUShort(); c < count; c++)
        {
            string kind = r.GetString();
            float kg = r.GetFloat();
            contents.Add((kind, Sane(kg)));
        }

        string wheel = r.GetString();
        // These checks run only after every field has been read, and any non-finite value rejects
        // the whole message.
        if (!float.IsFinite(yaw) || !float.IsFinite(capacity) || !float.IsFinite(own)
            || !float.IsFinite(push))
        {
            throw new InvalidDataException("The hauler is invalid.");
        }

        return new HaulerMessage(id, device, owner, position, yaw, holder,
            capacity, own, (flags & 1) != 0, (flags & 2) != 0, contents,
            (flags & 4) != 0, System.Math.Clamp(push, 0f, 1f), wheel);
    }

    /// <summary>A load is a mass, so it cannot be negative nor infinite; a corrupt
    /// packet must not be able to make one.</summary>
    private static float Sane(float kg)
    {
        if (!float.IsFinite(kg))
            throw new InvalidDataException("A hauler's load is invalid.");
        // A negative mass such as -2.5 is read as 0, so LoadKg on a received hauler never sums a
        // negative entry.
        return System.Math.Max(0f, kg);
    }
}
