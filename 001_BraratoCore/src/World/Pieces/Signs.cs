using Brarato.Core.Items;

namespace Brarato.Core.World.Pieces;

/// <summary>Writing on a panel.</summary>
/// <remarks>
/// Only a panel made of plain wooden boards takes writing.
/// </remarks>
public static class Signs
{
    /// <summary>The message given when a piece cannot take writing.</summary>
    public const string CantBeWrittenOn = "Only a plain wooden board can be written on.";

    /// <summary>Whether there is room for writing on this piece.</summary>
    public static bool CanBeWrittenOn(ItemRegistry items, Piece piece)
    {
        // A part for which PieceParts.Panel gives null fails the pattern, so it cannot take
        // writing.
        return PieceSlots.KindOf(piece.Slot) == SlotKind.Panel
            && !Leaves.IsHung(piece)
            && (piece.Fit & PieceFit.Founders) == 0
            && PieceParts.Panel(items, piece.Part) is { Look: PieceLook.Boards };
    }

    /// <summary>The words with carriage returns removed, each line trimmed and trailing blank lines dropped.</summary>
    public static string Clean(string words)
    {
        // "  hi \r\n\r\n" gives "hi"; leading and inner blank lines stay, and empty input gives
        // "".
        List<string> lines = words.Replace("\r", "", StringComparison.Ordinal)
            .Split('\n').Select(l => l.Trim()).ToList();
        while (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return string.Join('\n', lines);
    }
}
