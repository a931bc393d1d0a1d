using System.IO;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>Pick-up or put-down. It carries the item's name, not the item, so a player can't lift what no one can make.</summary>
public readonly record struct SetPieceMessage(string Item, BlockPos Space, byte Slot, byte Way = 0)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)88);
        w.Put(Item);
        w.PutBlockPos(Space);
        w.Put(Slot);
        w.Put(Way);
    }

    /// <summary>
    /// Fields are read in the order Write puts them, after tag 88 has been taken off.
    /// </summary>
    public static SetPieceMessage Read(NetDataReader r)
    {
        var item = r.GetString();
        var space = r.GetBlockPos();
        var slot = r.GetByte();
        var way = r.GetByte();
        // Way must be 0 to 3; that, or a slot no space has, rejects the message.
        if (!PieceSlots.IsSlot(slot) || way > 3)
            throw new InvalidDataException("That isn't a place in a space.");
        return new SetPieceMessage(item, space, slot, way);
    }
}
