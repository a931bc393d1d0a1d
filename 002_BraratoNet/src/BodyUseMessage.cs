using System.Diagnostics.CodeAnalysis;
using System.IO;
using Brarato.Core.World;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// Using one of a cart's own parts: a winch, a brake wheel, the lever. Offsets out of reach are
/// refused on reading.
/// </summary>
/// <param name="Body">The cart's id.</param>
/// <param name="Offset">The part, in block offsets from the cart's base point.</param>
/// <param name="Item">The item being used on it.</param>
public readonly record struct BodyUseMessage(int Body, BlockPos Offset, string Item)
{
    public void Write(NetDataWriter w)
    {
        // The type byte is consumed before Read is called, so Read begins with the cart id.
        w.Put((byte)NetMessageType.BodyUse);
        w.Put(Body);
        w.PutBlockPos(Offset);
        w.Put(Item);
    }

    public static BodyUseMessage Read(NetDataReader r)
    {
        var body = r.GetInt();
        var offset = r.GetBlockPos();
        var item = r.GetString();
        // Only positive cart ids are accepted, so 0 or a negative id is refused, as is any offset
        // out of reach.
        if (body <= 0 || !BodyMessage.InReach(offset))
        {
            throw new InvalidDataException("That isn't a part of a cart.");
        }
        return new BodyUseMessage(body, offset, item);
    }
}
