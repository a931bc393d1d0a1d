using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// The world's clock, as the server holds it - the age of the world and the length of its day.
/// </summary>
public readonly record struct TimeMessage(double WorldSeconds, double DaySeconds)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)PacketType.Time);
        w.Put(WorldSeconds);
        w.Put(DaySeconds);
    }

    public static TimeMessage Read(NetDataReader r)
    {
        var time = new TimeMessage(r.GetDouble(), r.GetDouble());
        // A day length of zero or less, e.g. 0 or -60, is refused along with any NaN or infinite
        // value.
        if (!double.IsFinite(time.WorldSeconds) || !double.IsFinite(time.DaySeconds) || time.DaySeconds <= 0)
            throw new InvalidDataException("The time is invalid.");
        return time;
    }
}
