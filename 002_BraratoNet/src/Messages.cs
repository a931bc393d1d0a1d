using System.Numerics;
using LiteNetLib.Utils;
using Brarato.Core.Items;
using Brarato.Core.World;

namespace Brarato.Net;

// ---------------------------------------------------------------------------
// Dynamic-world messages. Hand-rolled serialization: every payload begins
// with its message-type byte.
// ---------------------------------------------------------------------------

/// <summary>A harvested tree: the felled base, the direction it falls in and
/// every block that comes down with it, in one shot.</summary>
public sealed record TreeFellMessage(BlockPos Base, int DirectionX, int DirectionZ,
    IReadOnlyList<(BlockPos Pos, ushort BlockId)> Blocks)
{
    public void Write(NetDataWriter w)
    {
        // The type byte is written here, but Read never consumes it: the dispatcher must read it
        // first, and every Read must take the remaining fields in exactly this order.
        w.Put((byte)PacketType.TreeFell);
        w.PutBlockPos(Base);
        // Directions travel as sbytes, so each must lie within -128..127.
        w.Put((sbyte)DirectionX);
        w.Put((sbyte)DirectionZ);
        w.Put((ushort)Blocks.Count);
        foreach (var (pos, id) in Blocks) { w.PutBlockPos(pos); w.Put(id); }
    }

    public static TreeFellMessage Read(NetDataReader r)
    {
        var b = r.GetBlockPos();
        int dx = r.GetSByte(), dz = r.GetSByte();
        int n = r.GetUShort();
        var blocks = new List<(BlockPos, ushort)>();
        for (int i = 0; i < n; i++) blocks.Add((r.GetBlockPos(), r.GetUShort()));
        return new TreeFellMessage(b, dx, dz, blocks);
    }
}

/// <summary>Blocks that have come loose and started falling from <c>Pos</c>
/// to <c>To</c>. At most <see cref="Most"/> are written; reading more is
/// rejected.</summary>
public sealed record BlocksFellMessage(IReadOnlyList<(BlockPos Pos, BlockPos To, ushort BlockId)> Falls)
{
    private const int Most = 4096;

    public void Write(NetDataWriter w)
    {
        w.Put((byte)PacketType.BlocksFell);
        // This cap and Take(Most) must match, so the count never disagrees with the entries
        // written. It also keeps Write from emitting what Read would reject.
        w.Put((ushort)Math.Min(Falls.Count, Most));
        foreach (var (pos, to, id) in Falls.Take(Most))
        {
            w.PutBlockPos(pos); w.PutBlockPos(to); w.Put(id);
        }
    }

    public static BlocksFellMessage Read(NetDataReader r)
    {
        int n = r.GetUShort();
        // This check runs before the list is sized from n, so a hostile count cannot force a large
        // allocation.
        if (n > Most) throw new System.IO.InvalidDataException("Too many falling blocks.");
        var falls = new List<(BlockPos, BlockPos, ushort)>(n);
        for (int i = 0; i < n; i++)
            falls.Add((r.GetBlockPos(), r.GetBlockPos(), r.GetUShort()));
        return new BlocksFellMessage(falls);
    }
}

/// <summary>A one-shot world sound at a position. Carries a point and a kind
/// rather than a sample id. Full-precision position; a non-finite position or
/// an unknown cue is rejected on read.</summary>
public readonly record struct SoundMessage(Vector3 Position, SoundCue Cue)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)PacketType.Sound);
        w.Put(Position.X); w.Put(Position.Y); w.Put(Position.Z);
        // Every SoundCue value must fit in a byte, or the cue read back will differ.
        w.Put((byte)Cue);
    }

    public static SoundMessage Read(NetDataReader r)
    {
        var p = new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat());
        var cue = (SoundCue)r.GetByte();
        // NaN or infinite coordinates, and any byte that is not a defined cue, end the read with
        // an exception instead of yielding a sound.
        if (!float.IsFinite(p.X) || !float.IsFinite(p.Y) || !float.IsFinite(p.Z)
            || !Enum.IsDefined(cue))
            throw new System.IO.InvalidDataException("A sound is invalid.");
        return new SoundMessage(p, cue);
    }
}

/// <summary>The player took a hit.</summary>
public readonly record struct HurtMessage(int PlayerId)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)PacketType.Hurt);
        w.Put(PlayerId);
    }

    public static HurtMessage Read(NetDataReader r) => new(r.GetInt());
}

/// <summary>The tool being held just worked a block, at the given tick.</summary>
public readonly record struct WorkedMessage(int PlayerId, BlockPos Block, uint Tick)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)PacketType.Worked);
        w.Put(PlayerId);
        w.PutBlockPos(Block);
        w.Put(Tick);
    }

    public static WorkedMessage Read(NetDataReader r)
        => new(r.GetInt(), r.GetBlockPos(), r.GetUInt());
}

/// <summary>The player's arm swings; <c>Landed</c> says whether the swing
/// connected.</summary>
public readonly record struct SwingMessage(int PlayerId, bool Landed)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)PacketType.Swing);
        w.Put(PlayerId);
        w.Put(Landed);
    }

    public static SwingMessage Read(NetDataReader r)
        => new(r.GetInt(), r.GetBool());
}

/// <summary>One mob's shared state: full-precision position and yaw, with its
/// flags.</summary>
public readonly record struct CreatureState(int Id, byte Kind,
    Vector3 Position, float Yaw, CreatureFlags Flags);
