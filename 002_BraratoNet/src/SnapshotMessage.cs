/*
 * Encodes one tick's movement state: a position, a velocity, packed flags and a counted list of
 * other players. Write starts with a leading byte that Read doesn't consume, so the caller must
 * read it first. Write and Read must keep the same field order.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Brarato.Core.Players;
using LiteNetLib.Utils;

namespace Brarato.Net;

public readonly record struct PlayerState(
    int Id,
    Vector3 Position,
    float Yaw,
    float Pitch,
    LifeState State = LifeState.Alive,
    bool Crouching = false);

public sealed record SnapshotMessage(
    uint ServerTick,
    uint LastInputSequence,
    Vector3 Position,
    Vector3 Velocity,
    bool OnGround,
    bool InWater,
    IReadOnlyList<PlayerState> Others,
    bool Crouching = false,
    bool Jumping = false)
{
  /// <summary>
  /// These are the byte sizes of the fields Write emits, in order. The header is 36 bytes and each
  /// other player adds 26, so three others come to 36 + 3 × 26 = 114 bytes.
  /// </summary>
  public const int HeaderBytes = 1 + 4 + 4 + 12 + 12 + 1 + 2;
  public const int OtherBytes = 4 + 12 + 4 + 4 + 1 + 1;

  public void Write(NetDataWriter w)
  {
    w.Put((byte)15);

    w.Put(ServerTick);
    w.Put(LastInputSequence);

    w.PutVector3(Position);
    w.PutVector3(Velocity);

    // The four bools are packed into one byte from bit 0 upward. On ground plus crouching gives 1
    // + 4 = 5, and Read unpacks it with the same masks.
    byte flags = 0;
    if (OnGround) flags |= 1 << 0;
    if (InWater) flags |= 1 << 1;
    if (Crouching) flags |= 1 << 2;
    if (Jumping) flags |= 1 << 3;
    w.Put(flags);

    w.Put((ushort)Others.Count);
    foreach (var other in Others)
    {
      w.Put(other.Id);
      w.PutVector3(other.Position);
      w.Put(other.Yaw);
      w.Put(other.Pitch);
      w.Put((byte)other.State);
      w.Put(other.Crouching);
    }
  }

  public static SnapshotMessage Read(NetDataReader r)
  {
    var tick = r.GetUInt();
    var sequence = r.GetUInt();

    var position = r.GetVector3();
    var velocity = r.GetVector3();

    var flags = r.GetByte();
    var count = r.GetUShort();
    var others = new List<PlayerState>(count);

    for (int i = 0; i < count; i++)
    {
      var state = new PlayerState(
          Id: r.GetInt(),
          Position: r.GetVector3(),
          Yaw: r.GetFloat(),
          Pitch: r.GetFloat(),
          State: (LifeState)r.GetByte(),
          Crouching: r.GetBool());

      // A life-state byte outside the enum throws only after the whole entry has been read, so the
      // reader has already moved past that entry.
      if (!Enum.IsDefined(state.State))
        throw new System.IO.InvalidDataException("Unknown player state.");

      others.Add(state);
    }

    return new SnapshotMessage(tick, sequence, position, velocity,
        OnGround: (flags & (1 << 0)) != 0,
        InWater: (flags & (1 << 1)) != 0,
        Others: others,
        Crouching: (flags & (1 << 2)) != 0,
        Jumping: (flags & (1 << 3)) != 0);
  }
}
