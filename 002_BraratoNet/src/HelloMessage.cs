/*
 * Carries the greeting after tag 1: protocol version, name, token and key.
 */
using LiteNetLib.Utils;

namespace Brarato.Net;

public readonly record struct HelloMessage(int Version, string Name, string Token, string Key = "")
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)1);
        w.Put(Version);
        w.Put(Name);
        w.Put(Token);
        w.Put(Key);
    }

    /// <summary>
    /// Token and key fall back to empty when the payload ends early.
    /// </summary>
    public static HelloMessage Read(NetDataReader r) => new(r.GetInt(), r.GetString(), r.AvailableBytes > 0 ? r.GetString() : "", r.AvailableBytes > 0 ? r.GetString() : "");
}
