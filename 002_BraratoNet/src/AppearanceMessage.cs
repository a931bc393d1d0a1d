/*
 * Writes a player's appearance as a type byte, id, held item and count-prefixed worn items, and
 * reads it back; Read starts after the type byte, which the caller has already consumed.
 */
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// What a player is seen to hold and wear.
/// </summary>
public sealed record AppearanceMessage(int PlayerId, string Held, IReadOnlyList<string> Worn)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)PacketType.Appearance);
        w.Put(PlayerId);
        w.Put(Held);
        // The single-byte count tells Read how many worn strings follow.
        w.Put((byte)Worn.Count);
        foreach (var item in Worn)
            w.Put(item);
    }

    public static AppearanceMessage Read(NetDataReader r)
    {
        var id = r.GetInt();
        var held = r.GetString();
        var worn = new List<string>();
        // A count of zero leaves the worn list empty.
        for (var count = r.GetByte(); count > 0; count--)
            worn.Add(r.GetString());
        return new AppearanceMessage(id, held, worn);
    }
}
