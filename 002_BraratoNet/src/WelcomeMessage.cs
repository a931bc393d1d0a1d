using System.Numerics;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// The server's one word when a client's Hello lands: the protocol it speaks, the player
/// it now embodies, where that player was placed and which way it faces. Where to stand is
/// carried here rather than assumed on the client, which cannot know where the ground is
/// without being told where it spawned.
/// </summary>
/// <param name="Version">The protocol version the server speaks.</param>
/// <param name="PlayerId">The player's id in the world's kernel state.</param>
/// <param name="Spawn">Where the player was placed.</param>
/// <param name="Yaw">The angle about the local vertical the player was put to face.</param>
public readonly record struct WelcomeMessage(int Version, int PlayerId, Vector3 Spawn, float Yaw)
{
    /// <summary>Writes the message.</summary>
    /// <param name="w">The writer.</param>
    public void Write(NetDataWriter w)
    {
        // Tag 10, the reply to an accepted Hello. Tag 11 is the refusal.
        w.Put((byte)10);
        // Read builds the message from its arguments left to right, so these four writes must keep
        // this order: version, id, spawn, yaw.
        w.Put(Version);
        w.Put(PlayerId);
        w.PutVector3(Spawn);
        w.Put(Yaw);
    }

    /// <summary>Reads a message the way <see cref="Write"/> wrote it.</summary>
    /// <param name="r">The reader, positioned past the tag.</param>
    /// <returns>The message it decodes to.</returns>
    public static WelcomeMessage Read(NetDataReader r) => new(r.GetInt(), r.GetInt(), r.GetVector3(), r.GetFloat());
}
