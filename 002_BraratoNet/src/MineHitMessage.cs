/*
 * Encodes a mining hit at a block position, after tag 3, with an optional tool name and piece
 * slot.
 */
using System.IO;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using LiteNetLib.Utils;

namespace Brarato.Net;

public readonly record struct MineHitMessage(BlockPos Position, string Tool = "", byte Slot = MineHitMessage.NoSlot)
{
    /// <summary>
    /// This sentinel slot means the hit targets no piece, and it also fills in when the slot byte
    /// is absent.
    /// </summary>
    public const byte NoSlot = 255;

    public void Write(NetDataWriter w)
    {
        w.Put((byte)3);
        w.PutBlockPos(Position);
        w.Put(Tool);
        w.Put(Slot);
    }

    public static MineHitMessage Read(NetDataReader r)
    {
        var at = r.GetBlockPos();
        var tool = r.AvailableBytes > 0 ? r.GetString() : "";
        var slot = r.AvailableBytes > 0 ? r.GetByte() : NoSlot;
        if (!PieceSlots.IsSlot(slot) && slot != NoSlot) throw new InvalidDataException("That isn't a piece's slot.");
        return new MineHitMessage(at, tool, slot);
    }
}
