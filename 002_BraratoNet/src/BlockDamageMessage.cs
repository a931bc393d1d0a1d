using Brarato.Core.World;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// <para>The extraction strokes so far against one block, as every player sees them.</para>
/// <para>
/// Its own message rather than an extension of <see cref="InventoryMessage"/>, which is a
/// player's pack rather than what a place is going through. <see cref="Fraction"/> is 0 under
/// undisturbed ground and reaches 1 under the stroke that gives a block away. A read clamps it
/// on the way in.
/// </para>
/// </summary>
/// <param name="Position">The block.</param>
/// <param name="Fraction">How far it has got, 0 standing to 1 given away.</param>
public readonly record struct BlockDamageMessage(BlockPos Position, float Fraction)
{
    /// <summary>Writes the message.</summary>
    /// <param name="w">The writer.</param>
    public void Write(NetDataWriter w)
    {
        // Tag 19. The fields follow in the order Read takes them: position, then fraction.
        w.Put((byte)19);
        w.PutBlockPos(Position);
        // The fraction is sent as given, and only the reader clamps it, so 1.3 arrives as 1 and
        // -0.2 as 0.
        w.Put(Fraction);
    }

    /// <summary>Reads a message the way <see cref="Write"/> wrote it.</summary>
    /// <param name="r">The reader, positioned past the tag.</param>
    /// <returns>The message it decodes to.</returns>
    public static BlockDamageMessage Read(NetDataReader r) =>
        new(r.GetBlockPos(), Math.Clamp(r.GetFloat(), 0f, 1f));
}
