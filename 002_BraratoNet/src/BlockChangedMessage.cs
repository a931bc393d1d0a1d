/*
 * Carries a new block id for one block position. Write puts a leading byte first; Read doesn't
 * consume it, so the caller must take it off the reader before calling Read.
 */
using Brarato.Core.World;
using LiteNetLib.Utils;

namespace Brarato.Net;

public readonly record struct BlockChangedMessage(BlockPos Position, ushort BlockId)
{
  public void Write(NetDataWriter w)
  {
    w.Put((byte)14);
    w.PutBlockPos(Position);
    w.Put(BlockId);
  }

  public static BlockChangedMessage Read(NetDataReader r)
  {
    var position = r.GetBlockPos();
    var blockId = r.GetUShort();
    return new(position, blockId);
  }
}
