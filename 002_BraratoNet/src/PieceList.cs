using Brarato.Core.Blueprints;
using Brarato.Core.World.Pieces;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// A blueprint's pieces, as the network carries them - a whole block, or a lighter piece with its
/// slot, style, place along, length, fit, swing, light and part.
/// </summary>
internal static class PieceList
{
    /// <summary>Tells a whole block from a lighter piece on the wire.</summary>
    private const byte WholeSpace = 0, LighterPiece = 1;

    /// <summary>Puts a drawing's pieces.</summary>
    public static void Put(NetDataWriter w, IReadOnlyList<BlueprintPiece> pieces)
    {
        // The count goes as a ushort, and Get checks it against its max before sizing the list.
        w.Put((ushort)pieces.Count);
        foreach (var piece in pieces)
        {
            // The kind goes first, since Get reads it to know whether the lighter piece's fields
            // follow.
            w.Put((byte)(piece.Slot is null ? WholeSpace : LighterPiece));
            w.Put(piece.Piece);
            w.Put((short)piece.X); w.Put((short)piece.Y); w.Put((short)piece.Z);
            if (piece.Slot is { } slot)
            {
                w.Put((byte)slot);
                w.Put((byte)piece.Style);
                w.Put(piece.Along);
                w.Put(piece.Length);
                w.Put((byte)piece.Fit);
                w.Put(piece.Swing);
                w.Put(piece.Light);
                // A null part goes as an empty string.
                w.Put(piece.Part ?? "");
            }
        }
    }

    /// <summary>
    /// Reads a drawing's pieces, refusing more than <paramref name="max"/> of them or a piece out of range.
    /// </summary>
    public static List<BlueprintPiece> Get(NetDataReader r, int max)
    {
        var count = r.GetUShort();
        // This is checked before the list is sized, so a count above max never reserves space.
        if (count > max) throw new InvalidDataException("The blueprint has too many pieces.");
        var pieces = new List<BlueprintPiece>(count);
        while (count-- > 0)
        {
            var kind = r.GetByte();
            // Arguments are read left to right, matching Put: name, then X, Y, Z.
            var cube = new BlueprintPiece(r.GetString(), r.GetShort(), r.GetShort(), r.GetShort());
            if (kind == LighterPiece)
            {
                // The declarators run in order, so these reads keep the wire order of Put.
                byte slot = r.GetByte(), style = r.GetByte(), along = r.GetByte(), length = r.GetByte(), @fit = r.GetByte(), swing = r.GetByte(), light = r.GetByte();
                string part = r.GetString(), fill = cube.Piece;
                // An empty part borrows the block's name here, so the range check has a name to
                // test.
                var mod = new Piece((PieceSlot)slot, part.Length > 0 ? part : fill, (PieceStyle)style, along, length, (PieceFit)@fit, swing, light);
                if (!mod.IsWellFormed) throw new InvalidDataException("A blueprint's piece is out of range.");
                // Part keeps the wire string, so an empty part stays empty and does not take the
                // block's name.
                cube = cube with { Slot = mod.Slot, Part = part, Style = mod.Style, Along = along, Length = length, Fit = mod.Fit, Swing = swing, Light = light };
            }
            else if (kind != WholeSpace)
                throw new InvalidDataException("A blueprint's piece is of no kind there is.");
            pieces.Add(cube);
        }
        return pieces;
    }
}
