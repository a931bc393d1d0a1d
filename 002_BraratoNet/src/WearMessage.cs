using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// One of his own gear put on or taken off.
/// </summary>
public readonly record struct WearMessage(string Item, bool On)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)PacketType.Wear);
        w.Put(Item);
        w.Put(On);
    }

    /// <summary>
    /// Read the item and then the flag, as Write puts them, after the type byte.
    /// </summary>
    public static WearMessage Read(NetDataReader r) => new(r.GetString(), r.GetBool());
}
