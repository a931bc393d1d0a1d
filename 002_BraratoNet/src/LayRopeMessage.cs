using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarato.Core.World;
using LiteNetLib.Utils;
namespace Brarato.Net;

/// <summary>The player lays the rope off the drum over the pulleys, tying it at the block
/// or cart piece that will hold what it holds.</summary>
public sealed record LayRopeMessage(string Item, BlockPos Drum, IReadOnlyList<BlockPos> Pulleys,
    BlockPos Tie, int TieBody = 0, byte TieSlot = 255)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)83); w.Put(Item);
        w.PutBlockPos(Drum);
        // Only the first 16 pulleys are sent, since Read rejects any count above 16.
        w.Put((byte)Math.Min(Pulleys.Count, 16));
        foreach (var p in Pulleys.Take(16)) w.PutBlockPos(p);
        w.PutBlockPos(Tie); w.Put(TieBody); w.Put(TieSlot);
    }

    /// <summary>
    /// Read starts at the item, so the leading 83 that Write puts must already be consumed.
    /// </summary>
    public static LayRopeMessage Read(NetDataReader r)
    {
        string item = r.GetString();
        var drum = r.GetBlockPos();
        byte n = r.GetByte();
        // The count is checked before anything is allocated or read.
        if (n > 16) throw new InvalidDataException("A rope runs over at most 16 pulleys.");
        var pulleys = new List<BlockPos>(n);
        for (int i = 0; i < n; i++) pulleys.Add(r.GetBlockPos());
        var tie = r.GetBlockPos();
        int tieBody = r.GetInt();
        // An older client ends the message here, and means the block.
        byte tieSlot = r.AvailableBytes > 0 ? r.GetByte() : (byte)255;
        // A body of 0 ties to the block. A nonzero body needs BodyMessage.InReach(tie). A slot of
        // 255 means no slot.
        if ((tieBody < 0 || (tieBody != 0 && !BodyMessage.InReach(tie)))
            || (!Brarato.Core.World.Pieces.PieceSlots.IsSlot(tieSlot) && tieSlot != 255))
            throw new InvalidDataException("A rope is tied to a block, or to a piece of a cart near its first.");
        return new LayRopeMessage(item, drum, pulleys, tie, tieBody, tieSlot);
    }
}
