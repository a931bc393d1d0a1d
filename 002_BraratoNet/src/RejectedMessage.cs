using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>The server's one word when a Hello is refused: the reason, in words.</summary>
/// <param name="Reason">Why the connection was refused.</param>
public readonly record struct RejectedMessage(string Reason)
{
    /// <summary>Writes the message.</summary>
    /// <param name="w">The writer.</param>
    public void Write(NetDataWriter w)
    {
        // Tag 11, the refusal that a client gets in place of the Welcome's 10.
        w.Put((byte)11);
        // The reason is free text and is read back unchecked.
        w.Put(Reason);
    }

    /// <summary>Reads a message the way <see cref="Write"/> wrote it.</summary>
    /// <param name="r">The reader, positioned past the tag.</param>
    /// <returns>The message it decodes to.</returns>
    public static RejectedMessage Read(NetDataReader r) => new(r.GetString());
}
