/*
 * Serializes a chunk position, a length-prefixed byte payload and a counted list of ushort values.
 * Write starts with a leading byte that Read doesn't consume, so the caller must read that byte
 * first.
 */
using System.Collections.Generic;
using Brarato.Core.World;
using LiteNetLib.Utils;

namespace Brarato.Net;

public sealed record ChunkDataMessage(ChunkPos Position, byte[] Data, IReadOnlyList<ushort> Touched)
{
  public void Write(NetDataWriter w)
  {
    w.Put((byte)12);
    w.Put(Position.X);
    w.Put(Position.Y);
    w.Put(Position.Z);

    w.PutBytesWithLength(Data);

    w.Put(Touched.Count);
    foreach (var c in Touched)
      w.Put(c);
  }

  public static ChunkDataMessage Read(NetDataReader r)
  {
    var p = new ChunkPos(r.GetInt(), r.GetInt(), r.GetInt());

    var data = r.GetBytesWithLength();

    var count = r.GetInt();
    // The count is checked before the array is allocated, so a corrupt count can't force a huge
    // allocation; 32768 passes and 32769 throws.
    if (count < 0 || count > 32768)
      throw new System.IO.InvalidDataException("A chunk can't have that many changed blocks.");

    var touched = new ushort[count];
    for (int i = 0; i < count; i++)
      touched[i] = r.GetUShort();

    return new ChunkDataMessage(p, data, touched);
  }
}
