/*
 * Announces a joined player's id and name after tag byte 16; Read expects the tag consumed and
 * checks nothing.
 */
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>Another welcomed player is now playing.</summary>
public readonly record struct PlayerJoinedMessage(int Id, string Name)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)16);
        w.Put(Id);
        w.Put(Name);
    }

    public static PlayerJoinedMessage Read(NetDataReader r) => new(r.GetInt(), r.GetString());
}
