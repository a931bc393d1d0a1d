using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// Something that happens in the world and is told to everyone whole: an arrival or a departure,
/// a claim staked or yielded. Chat that the server composes, so the wording — a player named,
/// the action — lives in one place instead of being guessed at by each game on its own.
/// </summary>
/// <param name="Text">The sentence, already worded.</param>
public readonly record struct NoticeMessage(string Text)
{
    /// <summary>Writes the message.</summary>
    /// <param name="w">The writer.</param>
    public void Write(NetDataWriter w)
    {
        // Tag 21. The text is read back exactly as written, with no check on its contents.
        w.Put((byte)21);
        w.Put(Text);
    }

    /// <summary>Reads a message the way <see cref="Write"/> wrote it.</summary>
    /// <param name="r">The reader, positioned past the tag.</param>
    /// <returns>The message it decodes to.</returns>
    public static NoticeMessage Read(NetDataReader r) => new(r.GetString());
}
