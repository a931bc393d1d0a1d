namespace Brarato.Core.World;

/// <summary>
/// A 32³ chunk of blocks.
/// <para>
/// Thread safety: reads and writes take the chunk's lock.
/// </para>
/// </summary>
public sealed class Chunk
{
    public const int Size = 32;

    /// <summary>
    /// Guards the storage, the pieces, the piece count and the touched marks together.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly PaletteStorage _storage;

    /// <summary>
    /// Made at the first edit, with one bit per storage index (32³ = 32768).
    /// </summary>
    private System.Collections.BitArray? _touched;

    // Pieces by storage index, for the spaces that hold them.
    private Dictionary<int, Pieces.SpacePieces>? _pieces;
    /// <summary>
    /// Always the sum of Count over _pieces; SetPieces, Set and LoadPieces each keep it in step.
    /// </summary>
    private int _pieceCount;

    public Chunk(ChunkPos position, PaletteStorage storage)
    {
        Position = position;
        _storage = storage;
    }

    public ChunkPos Position { get; }
    public bool IsModified { get; private set; }
    public void MarkModified() => IsModified = true;

    /// <summary>
    /// Incremented on every block edit.
    /// </summary>
    public int Version { get; private set; }

    /// <summary>
    /// True when the whole chunk is air.
    /// </summary>
    public bool IsAllAir
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _storage.IsUniform(0);
        }
    }

    /// <summary>Reads the storage under the chunk's lock.</summary>
    internal T ReadStorage<T>(Func<PaletteStorage, T> read)
    {
        using var _ = _gate.EnterScope();
        return read(_storage);
    }

    /// <summary>Reads the storage and the stored pieces (null when there are none) under the chunk's lock.</summary>
    internal T ReadStorage<T>(Func<PaletteStorage, IReadOnlyDictionary<int, Pieces.SpacePieces>?, T> read)
    {
        using var _ = _gate.EnterScope();
        // An empty dictionary is passed as null, so readers test only for null.
        return read(_storage, _pieces is { Count: > 0 } ? _pieces : null);
    }

    /// <summary>
    /// True when any space in the chunk holds pieces.
    /// </summary>
    public bool HasPieces
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _pieces is { Count: > 0 };
        }
    }

    /// <summary>How many pieces the chunk holds across all its spaces.</summary>
    public int PieceCount
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _pieceCount;
        }
    }

    /// <summary>The distinct parts of all pieces in the chunk.</summary>
    public IReadOnlySet<string> PartKinds
    {
        get
        {
            using var _ = _gate.EnterScope();
            // A new set is built under the lock, so the caller can hold it after the lock is let
            // go.
            return _pieces is null
                ? new HashSet<string>()
                : _pieces.Values.SelectMany(s => s).Select(p => p.Part).ToHashSet(StringComparer.Ordinal);
        }
    }

    /// <summary>The pieces in the space at a local position, or null.</summary>
    public Pieces.SpacePieces? PiecesAt(int x, int y, int z)
    {
        using var _ = _gate.EnterScope();
        return _pieces != null && _pieces.TryGetValue(Index(x, y, z), out var held) ? held : null;
    }

    /// <summary>Stores the pieces of the space at a local position and marks it with a pieces block.</summary>
    /// <param name="pieces">The space's new pieces, replacing the old ones whole: null or empty clears the space to the filler.</param>
    /// <param name="gapFiller">What the space reads as once its pieces are cleared (a filler that is itself a marker throws).</param>
    public void SetPieces(int x, int y, int z, Pieces.SpacePieces? pieces, ushort gapFiller)
    {
        if (BlockRegistry.IsPieces(gapFiller))
        {
            throw new ArgumentException("An emptied space can't be left holding a marker.", nameof(gapFiller));
        }

        using var _ = _gate.EnterScope();
        // Index(1, 2, 3) is 1 + 3·32 + 2·1024 = 2145.
        var index = Index(x, y, z);
        var was = _pieces != null && _pieces.TryGetValue(index, out var held) ? held : null;
        var block = _storage.Get(index);
        if (pieces is null || pieces.Count <= 0)
        {
            var none = gapFiller;
            // With nothing stored and no marker, clearing is no edit, so Version stays as it is.
            if (was is null && !BlockRegistry.IsPieces(block))
            {
                return;
            }

            _pieces?.Remove(index);
            _pieceCount -= was?.Count ?? 0;
            // A block that isn't a marker is kept, so only a marker gives way to the filler.
            if (BlockRegistry.IsPieces(block))
            {
                _storage.Set(index, none);
            }
        }
        else
        {
            // The marker block is picked by whether the pieces cover their space.
            var partId = pieces.Covers ? (ushort)209 : (ushort)208;
            // Equal pieces with the right marker in place make no edit and no version bump.
            if (pieces.Equals(was) && block == partId)
            {
                return;
            }

            (_pieces ??= new())[index] = pieces;
            // Counting the difference keeps the total right when one set of pieces replaces
            // another.
            _pieceCount += pieces.Count - (was?.Count ?? 0);
            if (block != partId)
            {
                _storage.Set(index, partId);
            }
        }

        (_touched ??= new System.Collections.BitArray(32768))[index] = true;
        IsModified = true;
        Version++;
    }

    /// <summary>Every stored space's pieces with its storage index, in index order.</summary>
    public IReadOnlyList<(int Index, Pieces.SpacePieces Pieces)> ReadPieces()
    {
        using var _ = _gate.EnterScope();
        return _pieces is { } stored
            ? stored.OrderBy(p => p.Key).Select(p => (p.Key, p.Value)).ToList()
            : [];
    }

    /// <summary>
    /// Sets the space at a local position straight to air, leaving its stored pieces and edit marks as they are.
    /// </summary>
    internal void ClearMarker(int x, int y, int z)
    {
        using var _ = _gate.EnterScope();
        _storage.Set(Index(x, y, z), 0);
    }

    /// <summary>
    /// Installs the pieces loaded with the chunk, without marking it modified.
    /// </summary>
    internal void LoadPieces(Dictionary<int, Pieces.SpacePieces> pieces)
    {
        using var _ = _gate.EnterScope();
        // An empty load is stored as null so HasPieces and ReadStorage treat it as no pieces.
        // Neither IsModified nor the touched marks change.
        _pieces = pieces.Count > 0 ? pieces : null;
        _pieceCount = pieces.Values.Sum(p => p.Count);
    }

    public bool IsTouched(int x, int y, int z)
    {
        var t = _touched;
        return t != null && t[Index(x, y, z)];
    }

    /// <summary>
    /// Marks a storage index as edited. <see cref="Set"/> marks its own edits.
    /// </summary>
    public void MarkTouched(int index)
    {
        using var _ = _gate.EnterScope();
        (_touched ??= new System.Collections.BitArray(32768))[index] = true;
    }

    /// <summary>
    /// Flattens an in-bounds local position to a storage index (`x + z * 32 + y * 32²`).
    /// </summary>
    public static int Index(int x, int y, int z) => x + z * 32 + y * 32 * 32;

    /// <summary>
    /// The block at a local position.
    /// </summary>
    public ushort Get(int x, int y, int z)
    {
        using var _ = _gate.EnterScope();
        return _storage.Get(Index(x, y, z));
    }

    /// <summary>
    /// Sets a block at a local position; no-op if it's already `id`.
    /// </summary>
    public void Set(int x, int y, int z, ushort id)
    {
        // Markers go only through SetPieces, so every marker block has its pieces entry alongside
        // it.
        if (BlockRegistry.IsPieces(id))
        {
            throw new ArgumentException("Pieces are set with SetPieces, which marks their space.", nameof(id));
        }

        using var _ = _gate.EnterScope();
        var index = Index(x, y, z);
        // Setting the same block keeps its pieces and leaves Version and the touched marks alone.
        if (_storage.Get(index) == id)
        {
            return;
        }

        // Whatever stood here isn't their place any more.
        if (_pieces != null && _pieces.TryGetValue(index, out var stored))
        {
            _pieces.Remove(index);
            _pieceCount -= stored.Count;
        }

        _storage.Set(index, id);
        (_touched ??= new System.Collections.BitArray(32768))[index] = true;
        IsModified = true;
        Version++;
    }

    /// <summary>
    /// Walks every position inside a local axis-aligned box (half-open), reading under one lock.
    /// </summary>
    public void ReadBox(int minX, int minY, int minZ, int maxX, int maxY, int maxZ, Action<int, int, int, ushort> visit)
    {
        using var _ = _gate.EnterScope();
        // y outermost and x innermost walks storage in index order, since x is the fastest-moving
        // part of the index. The max bounds are never visited.
        for (var y = minY; y < maxY; y++)
        {
            for (var z = minZ; z < maxZ; z++)
            {
                for (var x = minX; x < maxX; x++)
                {
                    visit(x, y, z, _storage.Get(Index(x, y, z)));
                }
            }
        }
    }
}
