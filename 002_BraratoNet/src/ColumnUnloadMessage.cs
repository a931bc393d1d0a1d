/*
 * Writes a leading byte and then the column's X and Z; Read expects that byte already consumed and
 * reads the two ints back in the same order.
 */
using LiteNetLib.Utils;

namespace Brarato.Net;

public readonly record struct ColumnUnloadMessage(int X, int Z)
{
  public void Write(NetDataWriter w)
  {
    w.Put((byte)13);
    w.Put(X);
    w.Put(Z);
  }

  public static ColumnUnloadMessage Read(NetDataReader r) => new(r.GetInt(), r.GetInt());
}
