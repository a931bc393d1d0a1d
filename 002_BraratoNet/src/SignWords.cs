/*
 * Packs and unpacks the two sign messages: one carrying the space, slot, writer and words, the
 * other only the space, slot and words. Each Write puts its Msg tag first, but each Read starts at
 * the space, so the caller must consume the tag before calling Read. Read takes fields in the
 * exact order Write puts them, and throws InvalidDataException when the slot or the words fail the
 * piece rules.
 */
using System.IO;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// The words raised on a sign, for the whole world to read.
public sealed record SignMessage(BlockPos Space, byte Slot, string Writer, string Words)
{
    public void Write(NetDataWriter w)
    {
        w.Put(Msg.Sign);
        w.PutBlockPos(Space);
        w.Put(Slot);
        w.Put(Writer);
        w.Put(Words);
    }

    public static SignMessage Read(NetDataReader r)
    {
        var space = r.GetBlockPos();
        var slot = r.GetByte();
        var writer = r.GetString();
        var words = r.GetString();
        // Every field is read before these checks run. The writer name may be at most
        // Protocol.MaxNameLength characters long.
        if (!PieceSlots.IsSlot(slot)
            || writer.Length > Protocol.MaxNameLength || !PieceRules.IsSignWords(words))
        {
            throw new InvalidDataException("The sign is invalid.");
        }
        return new SignMessage(space, slot, writer, words);
    }
}

/// The words someone uses to write on a sign.
public readonly record struct WriteSignMessage(BlockPos Space, byte Slot, string Words)
{
    public void Write(NetDataWriter w)
    {
        w.Put(Msg.WriteSign);
        w.PutBlockPos(Space);
        w.Put(Slot);
        w.Put(Words);
    }

    public static WriteSignMessage Read(NetDataReader r)
    {
        var space = r.GetBlockPos();
        var slot = r.GetByte();
        var words = r.GetString();
        // This message has no writer field, so only the slot and the words are checked.
        return PieceSlots.IsSlot(slot) && PieceRules.IsSignWords(words)
            ? new WriteSignMessage(space, slot, words)
            : throw new InvalidDataException("Those words don't fit on a sign.");
    }
}
