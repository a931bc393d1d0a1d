using System.Collections.Concurrent;
using Brarato.Core.World.Generation;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.World;

/// <summary>
/// Unlimited voxel space.
///
/// A server generates chunks the first time anything asks for them. A client holds only the
/// chunks it has been sent.
///
/// Unloading goes through TryUnload, which keeps a chunk whose block edits exist nowhere else.
/// A generated chunk joins _chunks the moment it is asked for, so how many are loaded says
/// nothing about how much anyone has changed: Modified does
/// </summary>
public sealed class VoxelWorld : IBlockReader
{
    readonly IChunkGenerator? _generator; // null: a client, holding the chunks the server sends

    /// <summary>
    /// Each chunk sits behind a Lazy. GetOrAdd may run its value factory more than once when
    /// threads race, but only one Lazy is stored, and its Value runs Generate once. So two callers
    /// never get different chunks for one position.
    /// </summary>
    readonly ConcurrentDictionary<ChunkPos, Lazy<Chunk>> _chunks = [];

    // The highest loaded chunk in each (x,z) column, keyed by column on its own, which the
    // _chunks keys are not
    readonly ConcurrentDictionary<(int, int), int> _topChunks = [];


/// <summary>
/// Bumped on every change to a column: a chunk noted, a block or pieces set, a chunk unloaded. A
/// column never changed reads as version 0.
/// </summary>
readonly ConcurrentDictionary<(int, int), int> _columnVersions = [];

    /// <summary>
    /// The tops as ColumnTops last worked them out, with the version they belong to. A stale
    /// version means they are worked out again.
    /// </summary>
    readonly ConcurrentDictionary<(int, int), (int Version, int[] Tops)> _columnTops = [];


    /// <summary>
    /// The chunk plus one layer on each face, as CopyPadded fills it.
    /// </summary>
    const int Padded = Chunk.Size + 2;
    public const int SurroundMargin = 2;
    /// <summary>
    /// The chunk plus SurroundMargin layers on each side. With the margin at 2 that is Chunk.Size +
    /// 4 per axis.
    /// </summary>
    const int Surround = Chunk.Size + 2 * SurroundMargin;
    public const int SurroundLength = Surround * Surround * Surround;
    public const int PaddedLength = Padded * Padded * Padded;

    /// <summary>
    /// A server. UnknownBlock is left at default, and no read returns it while a generator is set,
    /// because every missing chunk is generated instead.
    /// </summary>
    public VoxelWorld(IChunkGenerator generator, BlockRegistry blocks)
        : this(blocks, generator, default) { }

    // A server answers for the world it made; a client holds what it has been sent.
    // A space in a chunk a client holds nothing for reads as unknownBlock
    VoxelWorld(BlockRegistry blocks, IChunkGenerator? generator, ushort unknownBlock)
    {
        _generator = generator;
        Blocks = blocks;
        UnknownBlock = unknownBlock;
    }

    public static VoxelWorld ForClient(BlockRegistry blocks, ushort unknownBlock) =>
        new(blocks, null, unknownBlock);

    public BlockRegistry Blocks { get; }

    // What a space the client holds no chunk for reads as. A server never asks.
    public ushort UnknownBlock { get; }

    public bool Generates => _generator != null;
    public int LoadedChunkCount => _chunks.Count;

    public IEnumerable<ChunkPos> LoadedChunks => _chunks.Keys;

    /// <summary>
    /// On a client an unreceived chunk throws here, while GetBlock and the copy methods read it as
    /// unknown instead.
    /// </summary>
    public Chunk GetChunk(ChunkPos position)
    {
        if (_generator is null)
            return TryGetChunk(position)
                ?? throw new InvalidOperationException($"Chunk {position} hasn't been received.");

        // Checked before GetOrAdd so that a loaded chunk costs no new Lazy or closure.
        if (_chunks.TryGetValue(position, out var existing))
            return existing.Value;

        return _chunks.GetOrAdd(position,
            _ => new Lazy<Chunk>(() =>
            {
                var chunk = _generator.Generate(position);
                // Noted inside the factory, so the column's top moves only once the chunk exists.
                NoteTop(position);
                return chunk;
            })).Value;
    }

    /// <summary>
    /// Never generates. On a server, a chunk whose generation is under way makes this wait for it.
    /// </summary>
    public Chunk? TryGetChunk(ChunkPos position) =>
        _chunks.TryGetValue(position, out var existing) ? existing.Value : null;

    // What a client does with a chunk the server sends
    public void PutChunk(Chunk chunk)
    {
        // Replaces any chunk already held here. A Lazy built around a value counts as created, so
        // ModifiedChunks and TryUnload see it at once.
        _chunks[chunk.Position] = new Lazy<Chunk>(chunk);
        NoteTop(chunk.Position);
    }

    // HighestSolid reads downward from the highest chunk known in a column
    void NoteTop(ChunkPos position)
    {
        // The highest chunk only ever rises here. Unloading a chunk doesn't lower it; only
        // UnloadColumn removes the entry.
        _topChunks.AddOrUpdate((position.X, position.Z), position.Y,
            (_, top) => Math.Max(top, position.Y));
        ColumnChanged(position.X, position.Z);
    }

    // Column tops are computed once, then reused until something in the column changes
    void ColumnChanged(int chunkX, int chunkZ) =>
        _columnVersions.AddOrUpdate((chunkX, chunkZ), 1, (_, version) => version + 1);

    public int[] ColumnTops(int chunkX, int chunkZ)
    {
        var key = (chunkX, chunkZ);
        // Read before the tops are worked out, and compared again before caching.
        var version = _columnVersions.GetValueOrDefault(key);
        if (_columnTops.TryGetValue(key, out var cached) && cached.Version == version)
            return cached.Tops;

        // One entry per (x,z) of the chunk, at x + z × Chunk.Size. Where no solid block was found
        // the entry is int.MinValue.
        var tops = new int[Chunk.Size * Chunk.Size];
        for (var z = 0; z < Chunk.Size; z++)
            for (var x = 0; x < Chunk.Size; x++)
                tops[x + z * Chunk.Size] =
                    HighestSolid(chunkX * Chunk.Size + x, chunkZ * Chunk.Size + z) ?? int.MinValue;

        // Stored against the version the answer was asked under: a block changed while the
        // columns were being read would otherwise leave a torn snapshot cached as current
        if (_columnVersions.GetValueOrDefault(key) == version)
            _columnTops[key] = (version, tops);

        // This same array is cached and shared by every caller, so writing into it changes what
        // later callers get.
        return tops;
    }

    /// <summary>The height of the highest solid block — pieces count as solid — at an (x,z).</summary>
    public int? HighestSolid(int x, int z) => HighestSolid(x, z, false);

    // The highest solid block at an (x,z) that is not built
    public int? HighestNaturalSolid(int x, int z) => HighestSolid(x, z, true);

    int? HighestSolid(int x, int z, bool natural)
    {
        // localX below is used as an index, so chunkX must be the floor of x / Chunk.Size. For
        // example, x = −1 belongs to chunk −1 at local Chunk.Size − 1, not to chunk 0.
        var chunkX = WorldMath.FloorDiv(x, Chunk.Size);
        var chunkZ = WorldMath.FloorDiv(z, Chunk.Size);
        if (!_topChunks.TryGetValue((chunkX, chunkZ), out var topChunk))
            return null; // no chunk of this column is loaded
        var localX = x - chunkX * Chunk.Size;
        var localZ = z - chunkZ * Chunk.Size;

        // Look down as far as sixty-four chunks below the highest one known
        for (var chunkY = topChunk; chunkY > topChunk - 64; chunkY--)
        {
            // Chunks missing below the top are skipped, and the search carries on beneath them.
            var chunk = TryGetChunk(new ChunkPos(chunkX, chunkY, chunkZ));
            if (chunk is null) continue;
            for (var y = Chunk.Size - 1; y >= 0; y--)
            {
                var t = Blocks[chunk.Get(localX, y, localZ)];

                // && binds tighter than ||. A block counts when it is solid with no Shape, or when
                // it Covers; natural then rules out Built ones.
                if ((t.IsSolid && t.Shape is null || t.Covers) && (!natural || !t.Built))
                    return chunkY * Chunk.Size + y;
            }
        }
        return null;
    }

    // The chunks with edits in them
    public IEnumerable<Chunk> ModifiedChunks =>
        _chunks.Values.Where(lazy => lazy.IsValueCreated && lazy.Value.IsModified)
            .Select(lazy => lazy.Value).ToList();

    public ushort GetBlock(BlockPos position)
    {
        var (x, y, z) = position.Local;
        // A server generates the chunk to answer. A client with no chunk here answers
        // UnknownBlock.
        var chunk = _generator != null ? GetChunk(position.Chunk) : TryGetChunk(position.Chunk);
        return chunk?.Get(x, y, z) ?? UnknownBlock;
    }

    public bool IsSolid(BlockPos position) => Blocks.IsSolid(GetBlock(position));

    // Returns the chunks touched — its own, and up to seven at a corner or edge it
    // reaches past
    public IReadOnlyList<ChunkPos> SetBlock(BlockPos position, ushort id)
    {
        if (BlockRegistry.IsPieces(id))
            throw new ArgumentException(
                "Pieces are set with SetPieces, which marks their space.", nameof(id));

        var chunkPosition = position.Chunk;
        var chunk = _generator != null ? GetChunk(chunkPosition) : TryGetChunk(chunkPosition);
        // A client that doesn't hold the chunk changes nothing and reports no chunks touched.
        if (chunk is null) return [];

        var (x, y, z) = position.Local;
        chunk.Set(x, y, z, id);
        // Any block change may move the column's tops, so the cached tops must be redone.
        ColumnChanged(chunkPosition.X, chunkPosition.Z);
        return Affected(position);
    }

    /// <summary>
    /// What is built into a space — null when nothing is. Does not generate the chunk
    /// </summary>
    public SpacePieces? PiecesAt(BlockPos position)
    {
        var (x, y, z) = position.Local;
        var chunk = TryGetChunk(position.Chunk);
        return chunk?.PiecesAt(x, y, z);
    }

    /// <summary>Whether any chunk the box touches has pieces in it — chunks, not spaces, and chunks not loaded are skipped</summary>
    public bool MayHavePieces(BlockPos min, BlockPos max)
    {
        // Expects min ≤ max on each axis. Otherwise the loops never run and the answer is false.
        var from = min.Chunk;
        var to = max.Chunk;
        for (var cz = from.Z; cz <= to.Z; cz++)
            for (var cy = from.Y; cy <= to.Y; cy++)
                for (var cx = from.X; cx <= to.X; cx++)
                    if (TryGetChunk(new(cx, cy, cz)) is { HasPieces: true })
                        return true;
        return false;
    }

    /// <summary>
    /// Sets the pieces of a space, replacing whatever is there. Returns the chunks touched,
    /// as SetBlock does
    /// </summary>
    public IReadOnlyList<ChunkPos> SetPieces(BlockPos position, SpacePieces? pieces)
    {
        var chunkPosition = position.Chunk;
        var chunk = _generator != null ? GetChunk(chunkPosition) : TryGetChunk(chunkPosition);
        if (chunk is null) return [];

        // An emptied space is filled with what its neighbourhood gives it
        var gap = pieces is { Count: > 0 } ? ushort.MinValue : LooseBlockPhysics.GapFiller(this, position);

        var (x, y, z) = position.Local;
        // gap was worked out before the chunk changes, so GapFiller read the neighbourhood as it
        // stood.
        chunk.SetPieces(x, y, z, pieces, gap);
        ColumnChanged(chunkPosition.X, chunkPosition.Z);
        return Affected(position);
    }

    static List<ChunkPos> Affected(BlockPos position)
    {
        var origin = position.Chunk;
        var (x, y, z) = position.Local;

        // A change within SurroundMargin spaces of a chunk's edge is also held in the
        // neighbouring chunk's surround buffer, so that chunk is touched too
        var touched = new List<ChunkPos>(8);
        // With the margin at 2, local 0 or 1 gives [0, −1], Chunk.Size − 2 or − 1 gives [0, 1],
        // and anything between gives [0]. A space at local (0,0,0) therefore touches eight chunks,
        // its own and every mix of −1 steps.
        foreach (var dx in StepsAt(x))
            foreach (var dy in StepsAt(y))
                foreach (var dz in StepsAt(z))
                    touched.Add(origin.Offset(dx, dy, dz));
        return touched;
    }

    /// <summary>
    /// Drops a chunk — unless, on a server, it has been built or dug into: its edits exist
    /// nowhere else, and dropping it would mean generating it afresh.
    /// </summary>
    public bool TryUnload(ChunkPos position)
    {
        // TryGetValue, not GetChunk — asking whether a chunk is worth keeping must not
        // create one
        if (_generator != null && _chunks.TryGetValue(position, out var existing) && existing.IsValueCreated
            && existing.Value.IsModified)
            return false;
        // Also false when nothing is loaded here. The column's noted top chunk stays, and
        // HighestSolid skips the hole.
        if (!_chunks.TryRemove(position, out _))
            return false;

        ColumnChanged(position.X, position.Z);
        return true;
    }

    public void UnloadColumn(int chunkX, int chunkZ)
    {
        // Every chunk of the column that may go goes; a column that keeps a modified chunk
        // keeps its highest chunk noted too
        var unloaded = false;
        var remove = new List<ChunkPos>();
        foreach (var (position, _) in _chunks)
            if (position.X == chunkX && position.Z == chunkZ)
                remove.Add(position);
        // unloaded turns true when any TryUnload returns false.
        foreach (var position in remove)
            unloaded |= !TryUnload(position);

        if (!unloaded)
            _topChunks.TryRemove((chunkX, chunkZ), out _);

        // Whatever stays, the cached tops go and the version moves, so the next ColumnTops works
        // the column out again.
        _columnTops.TryRemove((chunkX, chunkZ), out _);
        ColumnChanged(chunkX, chunkZ);
    }

    // Offsets along one axis of the chunks a change at [v] touches:
    // its own, plus whichever neighbour it stands within SurroundMargin of
    internal static int[] StepsAt(int v) =>
        v >= SurroundMargin ? v <= Chunk.Size - 1 - SurroundMargin ? [0] : [0, 1]
        : [0, -1];

    /// <summary>
    /// Fills the chunk and one block out on each face — what meshing reads: the edge
    /// faces look at the neighbour
    /// </summary>
    public bool CopyPadded(ChunkPos position, ushort[] buffer)
    {
        // Only the first PaddedLength entries are written, so a larger buffer is allowed.
        if (buffer.Length < PaddedLength)
            throw new ArgumentException(
                $"The buffer must hold {Padded} × {Padded} × {Padded} block ids.", nameof(buffer));
        // On a server, this chunk and its six face neighbours are generated if need be.
        var chunk = _generator != null ? GetChunk(position) : TryGetChunk(position);
        if (chunk is null) return false;

        // ReadBox bounds are half-open: min included, max not. PaddedIndex(−1,−1,−1) is 0, and x
        // runs fastest, then z, then y.
        chunk.ReadBox(0, 0, 0, Chunk.Size, Chunk.Size, Chunk.Size,
            (x, y, z, id) => buffer[PaddedIndex(x, y, z)] = id);

        // Each neighbour gives its one-thick slab facing this chunk. Only the six faces are
        // filled, so the edge and corner cells of the padded buffer keep whatever the buffer held.
        CopyBorder(position.Offset(-1, 0, 0), buffer, (31, 0, 0, 32, 32, 32),
            (_, y, z) => PaddedIndex(-1, y, z));
        CopyBorder(position.Offset(1, 0, 0), buffer, (0, 0, 0, 1, 32, 32),
            (_, y, z) => PaddedIndex(32, y, z));
        CopyBorder(position.Offset(0, -1, 0), buffer, (0, 31, 0, 32, 32, 32),
            (x, _, z) => PaddedIndex(x, -1, z));
        CopyBorder(position.Offset(0, 1, 0), buffer, (0, 0, 0, 32, 1, 32),
            (x, _, z) => PaddedIndex(x, 32, z));
        CopyBorder(position.Offset(0, 0, -1), buffer, (0, 0, 31, 32, 32, 32),
            (x, y, _) => PaddedIndex(x, y, -1));
        CopyBorder(position.Offset(0, 0, 1), buffer, (0, 0, 0, 32, 32, 1),
            (x, y, _) => PaddedIndex(x, y, 32));
        return true;
    }

    /// <summary>
    /// Fills the chunk and SurroundMargin blocks out on every side, edges and corners
    /// included; where a neighbour is missing its part reads as unknown and untouched
    /// </summary>
    public bool CopySurround(ChunkPos position, ushort[] buffer, bool[]? touched = null)
    {
        if (buffer.Length < SurroundLength)
            throw new ArgumentException(
                $"The buffer must hold {Surround} × {Surround} × {Surround} block ids.", nameof(buffer));
        var chunk = _generator != null ? GetChunk(position) : TryGetChunk(position);
        if (chunk is null) return false;

        // All 27 chunks of the 3×3×3 block around this one. Each gives only the part ReadRange
        // picks along each axis.
        for (var dz = -1; dz <= 1; dz++)
            for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    // With the margin at 2, −1 gives (Chunk.Size − 2, Chunk.Size), +1 gives (0,
                    // 2), and 0 gives the whole chunk.
                    var (minX, maxX) = ReadRange(dx);
                    var (minY, maxY) = ReadRange(dy);
                    var (minZ, maxZ) = ReadRange(dz);
                    // A server generates all 26 neighbours to fill the surround.
                    var neighbour = dx == 0 && dy == 0 && dz == 0
                        ? chunk
                        : _generator != null
                            ? GetChunk(position.Offset(dx, dy, dz))
                            : TryGetChunk(position.Offset(dx, dy, dz));
                    if (neighbour is null)
                    {
                        for (var y = minY; y < maxY; y++)
                            for (var z = minZ; z < maxZ; z++)
                                for (var x = minX; x < maxX; x++)
                                {
                                    buffer[SurroundIndex(x + dx * 32, y + dy * 32, z + dz * 32)] = UnknownBlock;
                                    // touched, when given, is indexed like buffer and must hold
                                    // SurroundLength entries too.
                                    if (touched != null)
                                        touched[SurroundIndex(x + dx * 32, y + dy * 32, z + dz * 32)] = false;
                                }
                        continue;
                    }

                    // Shifts the neighbour's own coordinates into this chunk's frame. For dx = −1,
                    // local x from Chunk.Size − 2 to Chunk.Size − 1 becomes −2 to −1.
                    // SurroundIndex(−2,−2,−2) is 0, with x fastest, then z, then y.
                    var originX = dx * Chunk.Size;
                    var originY = dy * Chunk.Size;
                    var originZ = dz * Chunk.Size;
                    neighbour.ReadBox(minX, minY, minZ, maxX, maxY, maxZ,
                        (x, y, z, id) => buffer[SurroundIndex(x + originX, y + originY, z + originZ)] = id);
                    if (touched != null)
                        for (var y = minY; y < maxY; y++)
                            for (var z = minZ; z < maxZ; z++)
                                for (var x = minX; x < maxX; x++)
                                    touched[SurroundIndex(x + originX, y + originY, z + originZ)]
                                        = neighbour.IsTouched(x, y, z);
                }
        return true;
    }

    // One axis of one chunk of the surround: the range of that chunk's blocks that
    // falls inside the surround
    internal static (int Min, int Max) ReadRange(int d) =>
        d < 0 ? (Chunk.Size - SurroundMargin, Chunk.Size)
        : d > 0 ? (0, SurroundMargin)
        : (0, Chunk.Size);

    /// <summary>The index of x/y/z, each from −SurroundMargin to Chunk.Size + SurroundMargin − 1, in a surround buffer</summary>
    public static int SurroundIndex(int x, int y, int z) =>
        (x + SurroundMargin) + (z + SurroundMargin) * Surround
        + (y + SurroundMargin) * Surround * Surround;

    /// <summary>
    /// The index of x/y/z, each from -1 to Chunk.Size, in a padded buffer
    /// </summary>
    public static int PaddedIndex(int x, int y, int z) =>
        (x + 1) + (z + 1) * Padded + (y + 1) * Padded * Padded;

    // A neighbouring chunk that isn't there reads as unknown, not air
    void CopyBorder(ChunkPos neighbour, ushort[] buffer,
        (int minX, int minY, int minZ, int maxX, int maxY, int maxZ) box, Func<int, int, int, int> target)
    {
        var chunk = _generator != null ? GetChunk(neighbour) : TryGetChunk(neighbour);
        // On a server chunk is never null here, since GetChunk generates.
        if (chunk is null)
        {
            for (var y = box.minY; y < box.maxY; y++)
                for (var z = box.minZ; z < box.maxZ; z++)
                    for (var x = box.minX; x < box.maxX; x++)
                        buffer[target(x, y, z)] = UnknownBlock;
            return;
        }
        chunk.ReadBox(box.minX, box.minY, box.minZ, box.maxX, box.maxY, box.maxZ,
            (x, y, z, id) => buffer[target(x, y, z)] = id);
    }
}
