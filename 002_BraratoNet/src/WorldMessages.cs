/*
 * Packs and unpacks two requests. Each holds a held thing's name, a one-byte target kind, a block
 * position and a second name. Write puts the Msg tag first and then every field, whatever the
 * target is, so Read can take the fields in one fixed order once the tag has been consumed. Read
 * rejects an undefined target byte with InvalidDataException before it reads the block or the
 * second name.
 */
using System;
using System.IO;
using System.Numerics;
using System.Text;
using Brarato.Core.World;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// A spectrometer pointed at a block or at an item.
public readonly record struct AnalyseMessage(string Spectrometer, AnalyseTarget Target, BlockPos Block,
    string Item)
{
    public void Write(NetDataWriter w)
    {
        w.Put(Msg.Analyse);
        w.Put(Spectrometer);
        w.Put((byte)Target);
        w.PutBlockPos(Block);
        w.Put(Item);
    }

    public static AnalyseMessage Read(NetDataReader r)
    {
        string spectrometer = r.GetString();
        var target = (AnalyseTarget)r.GetByte();
        // Casting any byte to the enum succeeds, so this check is what rejects values that match
        // no named member.
        if (!Enum.IsDefined(target))
        {
            throw new InvalidDataException("Unknown thing to analyse.");
        }
        return new AnalyseMessage(spectrometer, target, r.GetBlockPos(), r.GetString());
    }
}

/// The held thing tried on a block or on another thing.
public readonly record struct TryOnMessage(string Held, TryTarget Target, BlockPos Block, string Other)
{
    public void Write(NetDataWriter w)
    {
        w.Put(Msg.TryOn);
        w.Put(Held);
        w.Put((byte)Target);
        w.PutBlockPos(Block);
        w.Put(Other);
    }

    public static TryOnMessage Read(NetDataReader r)
    {
        string held = r.GetString();
        var target = (TryTarget)r.GetByte();
        // Same rule as in AnalyseMessage.Read: a target byte with no named TryTarget member throws
        // before the rest of the message is read.
        if (!Enum.IsDefined(target))
        {
            throw new InvalidDataException("Unknown thing to try it on.");
        }
        return new TryOnMessage(held, target, r.GetBlockPos(), r.GetString());
    }
}
