/*
 * Encodes a fill request at a block position with an item name, a piece flag and a piece slot.
 * Read expects the leading tag byte to be consumed already and accepts shorter payloads.
 */
using System.IO;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using LiteNetLib.Utils;

namespace Brarato.Net;

public readonly record struct FillMessage(BlockPos Position, string Item, bool Piece = false, byte Slot = MineHitMessage.NoSlot)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)4);
        w.PutBlockPos(Position);
        w.Put(Item);
        w.Put(Piece);
        w.Put(Slot);
    }

    public static FillMessage Read(NetDataReader r)
    {
        var at = r.GetBlockPos();
        var item = r.GetString();
        // The trailing fields are optional: missing bytes give false and NoSlot.
        var piece = r.AvailableBytes > 0 && r.GetBool();
        var slot = r.AvailableBytes > 0 ? r.GetByte() : MineHitMessage.NoSlot;
        if (!PieceSlots.IsSlot(slot) && slot != MineHitMessage.NoSlot) throw new InvalidDataException("That isn't a piece's slot.");
        return new FillMessage(at, item, piece, slot);
    }
}
