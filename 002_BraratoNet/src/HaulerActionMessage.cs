using System;
using System.IO;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// What a player asks of a hauler's winch. Nothing on the wire is trusted: the server
/// works out what the hauler is, who may hold it, what beam it stands on and what
/// truly is in front of it before it moves a block or a kilogram, and answers with
/// whatever it could do.
/// </summary>
/// <param name="Kg">How much material to take. Zero takes whatever is in
/// front, up to what the hauler can carry.</param>
public readonly record struct HaulerActionMessage(
    int Hauler, HaulerCommand Command, string Item, float Kg)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)NetMessage.HaulerAction);
        w.Put(Hauler);
        w.Put((byte)Command);
        w.Put(Item);
        w.Put(Kg);
    }

    public static HaulerActionMessage Read(NetDataReader r)
    {
        int hauler = r.GetInt();
        // The byte can hold any value from 0 to 255, so values that are not defined commands are
        // rejected below.
        var command = (HaulerCommand)r.GetByte();
        string item = r.GetString();
        float kg = r.GetFloat();
        // Only NaN and infinity are refused here. Any finite Kg passes through unchanged.
        if (!Enum.IsDefined(command) || !float.IsFinite(kg))
            throw new InvalidDataException("The hauler action is invalid.");
        return new HaulerActionMessage(hauler, command, item, kg);
    }
}
