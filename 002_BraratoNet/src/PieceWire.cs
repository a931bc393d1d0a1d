/*
 * Puts a Piece on the wire as its slot byte, its part string, then six fields, and Get reads them
 * back in the same order. Get checks the slot first, then IsWellFormed on the built piece.
 * PutSpace writes a count byte capped at 25, followed by that many pieces. GetSpace refuses counts
 * above 25, reads each piece and passes the array to SpacePieces.Of. A null result from Of becomes
 * an InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>The wire form of one <see cref="Piece"/> and of a space's pieces.</summary>
public static class PieceWire
{
    public static void Put(NetDataWriter w, Piece piece)
    {
        w.Put((byte)piece.Slot);
        w.Put(piece.Part);
        w.Put((byte)piece.Style);
        w.Put(piece.Along);
        w.Put(piece.Length);
        w.Put((byte)piece.Fit);
        w.Put(piece.Swing);
        w.Put(piece.Light);
    }

    public static Piece Get(NetDataReader r)
    {
        var slot = r.GetByte();
        // The slot is checked before anything else is read, so a bad slot stops the read early.
        if (!PieceSlots.IsSlot(slot))
            throw new InvalidDataException("A piece is in a slot no space has.");
        var part = r.GetString();
        // Left-to-right argument evaluation matches Put's order: style, along, length, fit, swing,
        // light.
        var piece = new Piece((PieceSlot)slot, part, (PieceStyle)r.GetByte(),
            r.GetByte(), r.GetByte(), (PieceFit)r.GetByte(), r.GetByte(), r.GetByte());
        if (!piece.IsWellFormed)
            throw new InvalidDataException("A piece is out of range.");
        return piece;
    }

    /// <summary>A space full of pieces, capped at what a space can hold.</summary>
    public static void PutSpace(NetDataWriter w, IReadOnlyList<Piece> pieces)
    {
        // With 30 pieces, count is 25 and only the first 25 are written.
        var count = Math.Min(pieces.Count, MaxInSpace);
        w.Put((byte)count);
        for (var i = 0; i < count; i++)
            Put(w, pieces[i]);
    }

    public static SpacePieces GetSpace(NetDataReader r)
    {
        var count = r.GetByte();
        if (count > MaxInSpace)
            throw new InvalidDataException("A space holds too many pieces.");
        var pieces = new Piece[count];
        for (var i = 0; i < count; i++)
            pieces[i] = Get(r);
        // Null from SpacePieces.Of is turned into an exception.
        return SpacePieces.Of(pieces) ?? throw new InvalidDataException("Two pieces in a space can't share it.");
    }

    private const int MaxInSpace = 25;
}
