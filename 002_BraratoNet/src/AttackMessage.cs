using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// An attack: the target's id (<see cref="Nobody"/> for none), the tick he saw when he swung,
/// and the direction he was looking.
/// </summary>
public readonly record struct AttackMessage(int TargetId, double ViewTick, float Yaw, float Pitch)
{
    /// <summary>No target at all - a swing into the air.</summary>
    public const int Nobody = -1;

    public void Write(NetDataWriter w)
    {
        w.Put((byte)PacketType.Attack);
        w.Put(TargetId);
        w.Put(ViewTick);
        w.Put(Yaw);
        w.Put(Pitch);
    }

    public static AttackMessage Read(NetDataReader r)
    {
        // Arguments are read left to right, matching Write: target, tick, yaw, pitch.
        var m = new AttackMessage(r.GetInt(), r.GetDouble(), r.GetFloat(), r.GetFloat());
        // A NaN or infinite tick or angle is refused here, before anything else sees the message.
        if (!double.IsFinite(m.ViewTick) || !float.IsFinite(m.Yaw) || !float.IsFinite(m.Pitch))
            throw new InvalidDataException("An attack contains an invalid number.");
        return m;
    }
}
