using Brarato.Core.World;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// <para>A block torn and only half-given-away, as every player sees it.</para>
/// <para>
/// A fraction of a block the way <see cref="BlockDamageMessage"/> is a fraction of the amount
/// being pulled out of one. It goes to everyone, the way a break does: a crater none of the
/// others could see would not be a crater shared.
/// </para>
/// </summary>
/// <param name="Position">The block.</param>
/// <param name="Block">What remains of it.</param>
/// <param name="Fraction">How much of it is still there, 0 gone to 1 whole (a read clamps it
/// on the way in).</param>
public readonly record struct PartialFillMessage(BlockPos Position, ushort Block, float Fraction)
{
    /// <summary>Writes the message.</summary>
    /// <param name="w">The writer.</param>
    public void Write(NetDataWriter w)
    {
        // Tag 20. Position, block and fraction must stay in this order, which is the order Read
        // evaluates its arguments in.
        w.Put((byte)20);
        w.PutBlockPos(Position);
        w.Put(Block);
        // The fraction is sent unclamped; the reader clamps it, so 1.5 arrives as 1 and -0.5 as 0.
        w.Put(Fraction);
    }

    /// <summary>Reads a message the way <see cref="Write"/> wrote it.</summary>
    /// <param name="r">The reader, positioned past the tag.</param>
    /// <returns>The message it decodes to.</returns>
    public static PartialFillMessage Read(NetDataReader r) =>
        new(r.GetBlockPos(), r.GetUShort(), Math.Clamp(r.GetFloat(), 0f, 1f));
}
