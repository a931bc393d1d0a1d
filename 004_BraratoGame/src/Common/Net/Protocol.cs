using Godot;

namespace Brarato.Game.Common.Net;

/// <summary>Desired-value crew command: the client writes where it thinks it is
/// and the server decides what to accept.</summary>
public struct CrewCmd
{
    public uint Seq;
    public int ShipEntity;      // -1 idle, 0 EVA
    public Vector3 LocalPos;
    public Vector3 LocalVel;
    public float Yaw, Pitch;

    public readonly void Write(ByteWriter w)
    {
        // 40 bytes.
        w.U32(Seq); w.I32(ShipEntity); w.Vec3(LocalPos); w.Vec3(LocalVel); w.F32(Yaw); w.F32(Pitch);
    }
    public static CrewCmd Read(ref ByteReader r) => new()
    {
        Seq = r.U32(), ShipEntity = r.I32(), LocalPos = r.Vec3(), LocalVel = r.Vec3(), Yaw = r.F32(), Pitch = r.F32(),
    };
}

/// <summary>23 bytes on the wire. Pure axes — the server owns mass and thrust.
/// Every axis is quantized to int16 over [-1,1]; translate and rotate are
/// clamped to that range on read.</summary>
public struct PilotCmd
{
    public uint Seq;            // 4, u32
    public Vector3 Translate;   // 6, in [-1,1] each
    public Vector3 Rotate;      // 6
    public PilotFlags Flags;    // 1
    public Vector3 Aim;         // 6, the client's aim direction; zero = fixed mount, coaxial line

    public readonly void Write(ByteWriter w)
    {
        // 4 + 6 + 6 + 1 + 6 = 23 bytes.
        w.U32(Seq); w.Vec3Packed(Translate, 1f); w.Vec3Packed(Rotate, 1f); w.U8((byte)Flags); w.Vec3Packed(Aim, 1f);
    }
    public static PilotCmd Read(ref ByteReader r) => new()
    {
        Seq = r.U32(), Translate = Clamp(r.Vec3Packed(1f)), Rotate = Clamp(r.Vec3Packed(1f)), Flags = (PilotFlags)r.U8(), Aim = r.Vec3Packed(1f),
    };
    static Vector3 Clamp(Vector3 v) => v.Clamp(-Vector3.One, Vector3.One);
}

/// <summary>Opened with <c>using static</c> by RaidSim's interior code.</summary>
public static class Protocol
{
}
