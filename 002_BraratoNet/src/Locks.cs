/*
 * Carries the two halves of a lock exchange: an action that locks, unlocks or lets in a name at
 * one slot of a space, and the state a lock ends up in, as its owner plus the names it admits.
 * Each Write puts a tag byte (90 or 91) before its fields. Read begins after that byte, so the tag
 * must already have been consumed. Read checks the slot, command and string lengths, and throws
 * InvalidDataException on bad input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>Locking, unlocking, and letting someone in — and what a lock has decided.</summary>
public readonly record struct LockActionMessage(BlockPos Space, byte Slot, LockCommand Command, string Name = "")
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)90);
        w.PutBlockPos(Space);
        w.Put(Slot);
        w.Put((byte)Command);
        w.Put(Name);
    }

    public static LockActionMessage Read(NetDataReader r)
    {
        var space = r.GetBlockPos();
        var slot = r.GetByte();
        // The byte is cast before it is checked, so an undefined command like 200 becomes a
        // LockCommand value that Enum.IsDefined then rejects.
        var command = (LockCommand)r.GetByte();
        var name = r.GetString();
        // An empty name passes; only names over 96 characters are refused.
        if (!PieceSlots.IsSlot(slot) || !Enum.IsDefined(command) || name.Length > 96)
            throw new InvalidDataException("The lock action is invalid.");
        return new LockActionMessage(space, slot, command, name);
    }
}

public sealed record LockStateMessage(BlockPos Space, byte Slot, string Owner, IReadOnlyList<string> Names)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)91);
        w.PutBlockPos(Space);
        w.Put(Slot);
        w.Put(Owner);
        // Capping at 16 keeps the count within what Read accepts: 20 names send the first 16, and
        // the last four are dropped.
        var names = Names.Take(16).ToList();
        w.Put((byte)names.Count);
        foreach (var name in names) w.Put(name);
    }

    public static LockStateMessage Read(NetDataReader r)
    {
        var space = r.GetBlockPos();
        var slot = r.GetByte();
        var owner = r.GetString();
        var count = r.GetByte();
        // The count is checked before the list is allocated, so a stray byte of 255 fails here.
        if (!PieceSlots.IsSlot(slot) || count > 16 || owner.Length > 24)
            throw new InvalidDataException("A lock lets in too many.");
        var names = new List<string>(count);
        for (var i = 0; i < count; i++)
        {
            var name = r.GetString();
            if (name.Length > 24) throw new InvalidDataException("A name a lock lets in is too long.");
            names.Add(name);
        }
        return new LockStateMessage(space, slot, owner, names);
    }
}
