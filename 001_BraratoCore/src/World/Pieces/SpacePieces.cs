namespace Brarato.Core.World.Pieces;

/// <summary>
/// All the pieces built in one place, held in slot order.
/// </summary>
public sealed class SpacePieces : IReadOnlyList<Piece>, IEquatable<SpacePieces>
{
    /// <summary>How many pieces one place can hold.</summary>
    public const int MostPieces = 25;

    public static SpacePieces Empty { get; } = new([]);

    private readonly Piece[] _pieces;

    private SpacePieces(Piece[] pieces) => _pieces = pieces;

    public int Count => _pieces.Length;
    public Piece this[int index] => _pieces[index];

    /// <summary>
    /// Whether what is built here covers the place: a piece in a covering slot or on a slope that
    /// cannot be seen through.
    /// </summary>
    public bool Covers => _pieces.Any(p => (p.Slot is PieceSlot.Carpet or PieceSlot.Lid
        || PieceSlots.KindOf(p.Slot) == SlotKind.Slope) && !PieceParts.IsSeeThrough(p.Part));

    /// <summary>The pieces given, or null if they cannot go together in one place.</summary>
    public static SpacePieces? Of(IEnumerable<Piece> pieces)
    {
        // Sorting first fixes the stored order by slot alone, which the insertion in With and the
        // element-wise Equals rely on.
        Piece[] ordered = [.. pieces.OrderBy(p => p.Slot)];
        // The count is checked before the pairwise loop, so that loop makes at most 25 × 24 / 2 =
        // 300 conflict checks.
        if (ordered.Length > MostPieces) return null;
        for (int i = 0; i < ordered.Length; i++)
        {
            if (!PieceSlots.IsSlot((byte)ordered[i].Slot)) return null;
            for (int j = 0; j < i; j++)
                if (PieceSlots.Conflicts(ordered[i].Slot, ordered[j].Slot)) return null;
        }
        return ordered.Length == 0 ? Empty : new SpacePieces(ordered);
    }

    /// <summary>What is built in the given slot, if there is anything.</summary>
    public Piece? At(PieceSlot slot)
    {
        foreach (Piece p in _pieces) if (p.Slot == slot) return p;
        return null;
    }

    /// <summary>
    /// The piece that has to be taken away before one can be built in the given slot, if any of them
    /// takes the room of it.
    /// </summary>
    public Piece? InTheWayOf(PieceSlot slot)
    {
        foreach (Piece p in _pieces) if (PieceSlots.Conflicts(p.Slot, slot)) return p;
        return null;
    }

    /// <summary>What is here with this piece added.</summary>
    public SpacePieces With(Piece piece)
    {
        // The same rules as Of, but a clash throws here instead of giving null.
        if (!PieceSlots.IsSlot((byte)piece.Slot)
            || InTheWayOf(piece.Slot) is not null
            || _pieces.Length >= MostPieces)
            throw new InvalidOperationException($"A piece in slot {piece.Slot} can't go in this space.");
        var next = new Piece[_pieces.Length + 1];
        int at = 0;
        while (at < _pieces.Length && (byte)_pieces[at].Slot < (byte)piece.Slot) at++;
        Array.Copy(_pieces, next, at);
        next[at] = piece;
        Array.Copy(_pieces, at, next, at + 1, _pieces.Length - at);
        return new SpacePieces(next);
    }

    /// <summary>What is here with what is built in the given slot taken off and the new one laid.</summary>
    public SpacePieces Replacing(PieceSlot slot, Piece piece) => Without(slot).With(piece);

    /// <summary>What is here without the given slot.</summary>
    public SpacePieces Without(PieceSlot slot)
    {
        int at = Array.FindIndex(_pieces, p => p.Slot == slot);
        // A slot with nothing in it gives back this same instance.
        if (at < 0) return this;
        if (_pieces.Length == 1) return Empty;
        var next = new Piece[_pieces.Length - 1];
        Array.Copy(_pieces, next, at);
        Array.Copy(_pieces, at + 1, next, at, _pieces.Length - at - 1);
        return new SpacePieces(next);
    }

    /// <summary>What is here turned about the vertical by the given number of quarter turns.</summary>
    public SpacePieces Turned(int quarterTurns)
    {
        // -4 and 8 both come to 0, so any whole number of full turns returns this unchanged.
        if (((quarterTurns % 4) + 4) % 4 == 0) return this;
        // Goes through Of so the turned pieces are sorted and checked again like any new set.
        return Of(_pieces.Select(p => p.Turned(quarterTurns)));
    }

    public IEnumerator<Piece> GetEnumerator() => ((IEnumerable<Piece>)_pieces).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Order counts here, which works because every instance is kept in slot order.
    /// </summary>
    public bool Equals(SpacePieces? other) => other is not null && _pieces.AsSpan().SequenceEqual(other._pieces);
    public override bool Equals(object? obj) => obj is SpacePieces other && Equals(other);

    public override int GetHashCode()
    {
        HashCode hash = new();
        foreach (Piece p in _pieces) hash.Add(p);
        return hash.ToHashCode();
    }

    public override string ToString() => string.Join(", ", _pieces.Select(p => $"{p.Slot} {p.Part}"));
}
