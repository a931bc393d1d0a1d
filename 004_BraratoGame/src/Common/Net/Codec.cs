using System.Buffers.Binary;
using System.Text;
using Godot;

namespace Brarato.Game.Common.Net;

/// <summary>The only place bytes become gameplay values. Explicit Read/Write,
/// no serializer: a reader that walks off the end throws, a float that came
/// off the wire is checked for NaN/Inf, and string length is bounded by the
/// packet.</summary>
public sealed class ByteWriter
{
    /// <summary>
    /// Grows on demand and is never shrunk; Reset only rewinds Length, so a reused writer keeps its
    /// largest buffer.
    /// </summary>
    byte[] _buf;
    public ByteWriter(int capacity = 1024) { _buf = new byte[capacity]; }
    public int Length { get; private set; }
    public void Reset() => Length = 0;
    Span<byte> Take(int n)
    {
        if (Length + n > _buf.Length)
            System.Array.Resize(ref _buf, System.Math.Max(_buf.Length * 2, Length + n));
        // The returned span is valid only until the next Take, since Resize may swap _buf for a
        // new array.
        var s = _buf.AsSpan(Length, n); Length += n; return s;
    }
    public void U8(byte v) => Take(1)[0] = v;
    public void Bool(bool v) => U8(v ? (byte)1 : (byte)0);
    public void U16(ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), v);
    public void I16(short v) => BinaryPrimitives.WriteInt16LittleEndian(Take(2), v);
    public void I32(int v) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), v);
    public void U32(uint v) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), v);
    public void I64(long v) => BinaryPrimitives.WriteInt64LittleEndian(Take(8), v);
    public void F32(float v) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), v);
    public void F64(double v) => BinaryPrimitives.WriteDoubleLittleEndian(Take(8), v);
    public void Vec3(Vector3 v) { F32(v.X); F32(v.Y); F32(v.Z); }
    public void Quat(Quaternion q) { F32(q.X); F32(q.Y); F32(q.Z); F32(q.W); }
    /// <summary>Fixed-point int16 × range/32767, clamped to ±32767.</summary>
    public void Vec3Packed(Vector3 v, float range = 1f) { I16(Pack(v.X, range)); I16(Pack(v.Y, range)); I16(Pack(v.Z, range)); }
    /// <summary>
    /// Scales v to ±32767 and clamps, so -32768 is never written. With range 1, v = 0.5 gives
    /// 16384, and v = 3 saturates at 32767.
    /// </summary>
    static short Pack(float v, float range) =>
        (short)System.Math.Clamp(Mathf.RoundToInt(v / range * 32767f), -32767, 32767);
    public void Str(string s)
    {
        // The prefix counts UTF-8 bytes, not chars, and is written before the body.
        int n = Encoding.UTF8.GetByteCount(s);
        if (n > ushort.MaxValue) throw new ProtocolException("string too long");
        U16((ushort)n);
        Encoding.UTF8.GetBytes(s.AsSpan(), Take(n));
    }
    /// <summary>
    /// Take(16) always supplies 16 bytes, so TryWriteBytes cannot run short here.
    /// </summary>
    public void Guid(System.Guid g) => g.TryWriteBytes(Take(16));
    /// <summary>
    /// Back-fills two bytes at an earlier offset without moving Length. pos + 2 must lie inside the
    /// buffer.
    /// </summary>
    public void PatchU16(int pos, ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(_buf.AsSpan(pos, 2), v);
    /// <summary>
    /// Copies, so the writer can be Reset and refilled while the array is in flight.
    /// </summary>
    public byte[] ToArray() => _buf.AsSpan(0, Length).ToArray();
}

/// <summary>
/// A ref struct cannot live on the heap, so every Read takes it by ref to let the cursor advance
/// for the caller.
/// </summary>
public ref struct ByteReader
{
    readonly ReadOnlySpan<byte> _d;
    int _p;
    public ByteReader(ReadOnlySpan<byte> data) { _d = data; }
    public readonly int Remaining => _d.Length - _p;
    ReadOnlySpan<byte> Take(int n)
    {
        // Every typed read goes through here, so truncated or short input throws instead of
        // yielding partial values.
        if (n < 0 || _p + n > _d.Length) throw new ProtocolException("read past end");
        var s = _d.Slice(_p, n); _p += n; return s;
    }
    public byte U8() => Take(1)[0];
    public bool Bool() => U8() != 0;
    public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public short I16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
    public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public long I64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
    public float F32()
    {
        float v = BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        // NaN poisons every comparison downstream and would ride the snapshot
        // buffer into interpolation.
        if (!float.IsFinite(v)) throw new ProtocolException("non-finite float");
        return v;
    }
    public double F64() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
    /// <summary>
    /// C# evaluates arguments left to right, so X, Y, Z come off the wire in the order Vec3 wrote
    /// them.
    /// </summary>
    public Vector3 Vec3() => new(F32(), F32(), F32());
    public Quaternion Quat() => new(F32(), F32(), F32(), F32());
    /// <summary>
    /// Inverse of Pack. A raw -32768, which Pack never writes, decodes slightly past -range: about
    /// -1.00003 when range is 1.
    /// </summary>
    public Vector3 Vec3Packed(float range = 1f) => new(I16() * range / 32767f, I16() * range / 32767f, I16() * range / 32767f);
    /// <summary>
    /// The length is read before the body. Invalid UTF-8 is replaced by U+FFFD rather than
    /// rejected.
    /// </summary>
    public string Str() => Encoding.UTF8.GetString(Take(U16()));
    public System.Guid Guid() => new(Take(16));
}

/// <summary>Server-authoritative ship pose. Quaternion is re-normalised on read
/// — drift off the wire would compound through slerp.</summary>
public struct ShipPoseNet
{
    public int Id;
    public Vector3 Pos;
    public Quaternion Rot;
    public Vector3 Vel;
    public Vector3 AngVel;
    public byte Throttle;
    public byte Flags;
    public Vector3 Aim;     // unit vector toward the shot; zero = coaxial
    public uint Thrust;

    public readonly void Write(ByteWriter w)
    {
        // 68 bytes. The order must match Read field for field.
        w.I32(Id); w.Vec3(Pos); w.Quat(Rot); w.Vec3(Vel); w.Vec3(AngVel); w.U8(Throttle); w.U8(Flags); w.Vec3Packed(Aim, 1f); w.U32(Thrust);
    }
    public static ShipPoseNet Read(ref ByteReader r) => new()
    {
        Id = r.I32(), Pos = r.Vec3(), Rot = r.Quat().Normalized(),
        Vel = r.Vec3(), AngVel = r.Vec3(), Throttle = r.U8(), Flags = r.U8(), Aim = r.Vec3Packed(1f), Thrust = r.U32(),
    };
}

/// <summary>Humanoid pose, parented to a ship.</summary>
public struct CrewNet
{
    public ushort Player;
    public int ShipEntity;
    public Vector3 Pos;
    public float Yaw, Pitch;
    public short SeatSlot;

    public readonly void Write(ByteWriter w)
    {
        w.U16(Player); w.I32(ShipEntity); w.Vec3(Pos); w.F32(Yaw); w.F32(Pitch); w.I16(SeatSlot);
    }
    public static CrewNet Read(ref ByteReader r) => new()
    {
        Player = r.U16(), ShipEntity = r.I32(), Pos = r.Vec3(),
        Yaw = r.F32(), Pitch = r.F32(), SeatSlot = r.I16(),
    };
}

/// <summary>One trace, one outcome. The client applies it to its predicted
/// target and to the shooter's own echo — no local guess at damage state.</summary>
//
// The headline outcome: Destroyed > Fire > Kind.
public struct HitResultNet
{
    public int Shooter;
    public int Target;      // entity id
    public byte Kind;       // the same CombatOutcome the local model produced
    public byte Flags;      // see HitResultNet.Flag*
    public float Damage;    // hull, after armor
    public float ShieldDamage;
    public short Slot;      // -1 when no system was hit
    public Vector3 Point;
    public byte Facing;     // 0..5, for the viz
    public byte Angle;      // incidence
    public uint Shields;    // per-facing charge after the hit: 8 bits a facing, bit 0 the low facing, 255 = full

    public const byte FlagDestroyed = 1 << 0;
    public const byte FlagDisabled = 1 << 1;
    public const byte FlagFire = 1 << 2;
    public const byte FlagShieldPartial = 1 << 3;
    public const byte FlagOvermatch = 1 << 4;
    public readonly bool Destroyed => (Flags & FlagDestroyed) != 0;
    public readonly bool Fire => (Flags & FlagFire) != 0;
    /// <summary>The facing's remaining charge 0..1 — one byte of the Shields u32.</summary>
    public readonly float ShieldFraction(int facing) => (float)((Shields >> (8 * facing)) & 0xFF) / 255f;
    /// <summary>
    /// Destroyed outranks Fire even when both flags are set. Kind is returned only when neither is
    /// set.
    /// </summary>
    public readonly byte Headline => Destroyed ? (byte)7 : Fire ? (byte)8 : Kind;

    public readonly void Write(ByteWriter w)
    {
        // 38 bytes. The order must match Read.
        w.I32(Shooter); w.I32(Target); w.U8(Kind); w.U8(Flags);
        w.F32(Damage); w.F32(ShieldDamage); w.I16(Slot);
        w.Vec3(Point); w.U8(Facing); w.U8(Angle); w.U32(Shields);
    }
    public static HitResultNet Read(ref ByteReader r) => new()
    {
        Shooter = r.I32(), Target = r.I32(), Kind = r.U8(), Flags = r.U8(),
        Damage = r.F32(), ShieldDamage = r.F32(), Slot = r.I16(),
        Point = r.Vec3(), Facing = r.U8(), Angle = r.U8(), Shields = r.U32(),
    };
}
