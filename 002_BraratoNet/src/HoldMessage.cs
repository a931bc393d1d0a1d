using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// The one of his own gear he has taken in hand.
/// </summary>
public readonly record struct HoldMessage(string Item)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)PacketType.Hold);
        w.Put(Item);
    }

    /// <summary>
    /// The caller has already read the type byte; only the item name follows.
    /// </summary>
    public static HoldMessage Read(NetDataReader r) => new(r.GetString());
}
