/*
 * Serializes one numbered input frame plus pitch. The three buttons are packed into a single flag
 * byte, which Read unpacks back into a PlayerInput.
 */
using System;
using System.IO;
using Brarato.Core.Players;
using LiteNetLib.Utils;

namespace Brarato.Net;

public readonly record struct InputMessage(uint Sequence, PlayerInput Input, float Pitch)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)2);
        w.Put(Sequence);
        w.Put(Input.Forward);
        w.Put(Input.Strafe);
        // The bits are run 1, jump 2 and crouch 4, so running while crouching sends 5.
        w.Put((byte)((Input.Run ? 1 : 0) | (Input.Jump ? 2 : 0) | (Input.Crouch ? 4 : 0)));
        w.Put(Input.Yaw);
        w.Put(Pitch);
    }

    public static InputMessage Read(NetDataReader r)
    {
        var sequence = r.GetUInt();
        var forward = Math.Clamp(r.GetFloat(), -1f, 1f);
        var strafe = Math.Clamp(r.GetFloat(), -1f, 1f);
        var flags = r.GetByte();
        var yaw = r.GetFloat();
        var pitch = r.GetFloat();
        // Clamping leaves NaN as NaN, so it is caught here, while infinite movement axes have
        // already been clamped to 1 or -1.
        if (!float.IsFinite(yaw) || !float.IsFinite(pitch) || !float.IsFinite(forward) || !float.IsFinite(strafe))
            throw new InvalidDataException("Input contains an invalid number.");
        return new InputMessage(sequence, new PlayerInput(forward, strafe,
            (flags & 1) != 0, (flags & 2) != 0, yaw, (flags & 4) != 0), pitch);
    }
}
