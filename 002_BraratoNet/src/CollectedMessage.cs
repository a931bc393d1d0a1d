using Brarato.Core.World;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// A loose item a hauler picked up from a block position and put into his own gear.
/// </summary>
public readonly record struct CollectedMessage(int Hauler, BlockPos From)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)PacketType.Collected);
        w.Put(Hauler);
        w.PutBlockPos(From);
    }

    /// <summary>
    /// The caller has already read the type byte; the fields follow in the order Write puts them.
    /// </summary>
    public static CollectedMessage Read(NetDataReader r) => new(r.GetInt(), r.GetBlockPos());
}
