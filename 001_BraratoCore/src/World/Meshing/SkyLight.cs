using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Brarato.Core.World.Meshing;

/// <summary>
/// Sky light: every spare space that looks straight up, into the sky, is
/// lit to the noon level, and light then walks on from those spaces
/// space to space, losing one level for each.
///
/// It is computed for a chunk out of that chunk and the shell around it,
/// reading the blocks and the height of every column around it, and is
/// handed to the mesher as one level for every space of the chunk and of
/// the <see cref="Shell"/> spaces around it.
/// </summary>
public static class SkyLight
{
    /// <summary>
    /// Noon light: the level of a space open to the sky, and the most a
    /// space can have.
    /// </summary>
    public const int Full = 12;

    /// <summary>
    /// The side of a chunk.
    /// </summary>
    const int N = 32;

    /// <summary>
    /// How far beside a chunk the reading reaches: the reach of the light,
    /// <see cref="Full"/>, with one space to spare.
    /// </summary>
    const int Margin = Full + 1;

    /// <summary>
    /// How far beside a chunk the levels handed to the mesher reach.
    /// </summary>
    const int Shell = 2;

    /// <summary>The number of levels handed to the mesher.</summary>
    const int ShellVolume = (N + 2 * Shell) * (N + 2 * Shell) * (N + 2 * Shell);

    /// <summary>
    /// How far below a change a column without ground is taken to reach.
    /// </summary>
    const int Deep = 512;

    /// <summary>
    /// <see cref="Margin"/> either side of the chunk.
    /// </summary>
    const int Size = N + 2 * Margin;

    /// <summary><see cref="Size"/> squared.</summary>
    const int Area = Size * Size;

    /// <summary><see cref="Size"/> cubed.</summary>
    const int Volume = Size * Area;

    /// <summary>The block at every space, per thread.</summary>
    [ThreadStatic] static ushort[] _blocks;

    /// <summary>The light of every space, per thread.</summary>
    [ThreadStatic] static byte[] _levels;

    /// <summary>The queue of the flood, per thread.</summary>
    [ThreadStatic] static int[] _queue;

    /// <summary>How high each column reaches, per thread.</summary>
    [ThreadStatic] static int[] _tops;

    /// <summary>
    /// Fills <paramref name="levels"/> with the sky light of
    /// <paramref name="position"/>'s chunk and of a shell
    /// <c><see cref="Shell"/></c> spaces around it, in the order of
    /// <see cref="VoxelWorld.SurroundIndex"/>, from the blocks of
    /// <paramref name="world"/> and the light reaching them from
    /// <c><see cref="Margin"/></c> spaces around the chunk.
    /// <para>
    /// <paramref name="levels"/> must have room for
    /// <c>36 * 36 * 36</c> spaces: the chunk in the middle, and
    /// <c><see cref="Shell"/></c> spaces around it.
    /// </para>
    /// </summary>
    public static void Fill(VoxelWorld world, ChunkPos position, byte[] levels)
    {
        // A longer array is accepted; only the first ShellVolume entries are written.
        if (levels.Length < ShellVolume)
            throw new System.ArgumentException(
                "The levels must have room for 36 × 36 × 36 spaces.", nameof(levels));

        BlockPos from = position.Origin;

        // How high each column reaches, which settles whether the sky
        // reaches it, and whether any column's ground is below the top
        // of the reading.
        var tops = _tops ??= new int[Area];
        bool covered = false;
        // The highest y of the reading. With from.Y = 64 it is 64 + 31 + 13 = 108.
        int floor = from.Y + N - 1 + Margin;
        for (int d = -1; d <= 1; d++)
            for (int e = -1; e <= 1; e++)
            {
                int[] terrain = world.ColumnTops(position.X + e, position.Z + d);
                // Only the part of this neighbour chunk that lies within Margin of the middle
                // chunk. For d = -1 that is local z 19 to 31.
                for (int z = System.Math.Max(-Margin, d * N); z < System.Math.Min(N + Margin, (d + 1) * N); z++)
                    for (int x = System.Math.Max(-Margin, e * N); x < System.Math.Min(N + Margin, (e + 1) * N); x++)
                    {
                        // Column tops are laid out x first, N per row, in each chunk's own
                        // coordinates.
                        int top = terrain[x - e * N + (z - d * N) * N];

                        tops[x + Margin + (z + Margin) * Size] = top;
                        // One column whose top is below the top of the reading is enough for some
                        // space to see the sky.
                        covered |= top < floor;
                    }
            }

        if (!covered)
        {
            // Every column's ground reaches above the whole reading: no
            // sky reaches any of it.
            System.Array.Clear(levels, 0, ShellVolume);
            return;
        }

        // The table is built once per registry and indexed by block id, so All must list the
        // blocks in id order.
        var stops = StopsById.GetValue(world.Blocks, static blocks => blocks.All.Select(Stops).ToArray());
        var ids = _blocks ??= new ushort[Volume];

        // The chunk and the shell it is drawn with: if no space of it
        // that light goes through is under its column's ground, all of
        // it is at the noon level.
        Read(world, position, ids, Shell);

        // Only the shell part of the block buffer is fresh here. AnyCovered reads nothing beyond
        // it; the rest still holds the previous call's blocks until the wider Read below
        // overwrites the whole reading.
        if (!AnyCovered(ids, tops, stops, from.Y, Shell))
        {
            // Every space of the shell gets Full here, including those that stop light.
            System.Array.Fill(levels, (byte)Full, 0, ShellVolume);

            return;
        }

        Read(world, position, ids, Margin);

        // Every space above its column's ground that light goes through
        // starts at the noon level; the rest start dark.
        var level = _levels ??= new byte[Volume];
        var queue = _queue ??= new int[Volume];

        // Every space of the reading is assigned, so nothing from the previous call on this thread
        // carries over.
        for (int y = -Margin; y < N + Margin; y++)
            for (int z = -Margin; z < N + Margin; z++)
                for (int x = -Margin; x < N + Margin; x++)
                {
                    int i = Index(x, y, z);

                    // A space at its column's top height counts as covered: only spaces strictly
                    // above the top see the sky.
                    level[i] = stops[ids[i]] || from.Y + y <= tops[x + Margin + (z + Margin) * Size]
                        ? (byte)0
                        : (byte)Full;
                }

        // Light is walked on from the spaces at the noon level that have
        // a dark neighbour it goes through, losing one level for each
        // space, and each walk stops at a space as bright as it would
        // make it or that light does not go through.
        int head = 0, tail = 0;

        // Only noon spaces with a dark neighbour that passes light are seeded. The rest are never
        // queued, because Gain needs a level below 11.
        for (int i = 0; i < Volume; i++)
            if (level[i] == Full && Borders(i, level, ids, stops))
                queue[tail++] = i;

        // The flood runs breadth first from all seeds at once, so a space is first reached at its
        // brightest and is queued at most once. That keeps tail within Volume.
        while (head < tail)
        {
            int i = queue[head++];
            byte next = (byte)(level[i] - 1);

            // A space at level 1 has nothing to pass on.
            if (next == 0)
                continue;

            // The inverse of Index, in offsets from 0 to Size - 1. The edge checks below stop i ±
            // 1 from wrapping onto the next row or layer.
            int x = i % Size, z = i / Size % Size, y = i / Area;

            // The six neighbours, as far as they are inside the reading.
            if (x > 0) Gain(i - 1, next);
            if (x < Size - 1) Gain(i + 1, next);
            if (z > 0) Gain(i - Size, next);
            if (z < Size - 1) Gain(i + Size, next);
            if (y > 0) Gain(i - Area, next);
            if (y < Size - 1) Gain(i + Area, next);

            void Gain(int j, byte next)
            {
                // Levels only ever rise, and a space that stops light is never lit by the flood.
                if (level[j] < next && !stops[ids[j]])
                {
                    level[j] = next;
                    queue[tail++] = j;
                }
            }
        }

        // The chunk and its shell, drawn the way the mesh reads them. A
        // space light does not go through is lit by the brightest of its
        // neighbours, and one that it goes through is read as itself.
        for (int y = -Shell; y < N + Shell; y++)
            for (int z = -Shell; z < N + Shell; z++)
                for (int x = -Shell; x < N + Shell; x++)
                {
                    int i = Index(x, y, z);

                    // Neighbours are read without bounds checks because Margin exceeds Shell, so
                    // even x = -Shell - 1 falls inside the reading. A space that stops light takes
                    // its brightest neighbour, so a block face next to lit air shows that air's
                    // light.
                    levels[VoxelWorld.SurroundIndex(x, y, z)] = stops[ids[i]]
                        ? System.Math.Max(
                            System.Math.Max(System.Math.Max(level[i - 1], level[i + 1]), System.Math.Max(level[i - Size], level[i + Size])),
                            System.Math.Max(level[i - Area], level[i + Area]))
                        : level[i];
                }
    }

    /// <summary>
    /// The index in the reading of <paramref name="x"/>,
    /// <paramref name="y"/> and <paramref name="z"/> (each from
    /// <c>-<see cref="Margin"/></c> to <c>N + <see cref="Margin"/></c>).
    /// </summary>
    static int Index(int x, int y, int z) => x + Margin + (z + Margin) * Size + (y + Margin) * Area;

    /// <summary>The six spaces beside <paramref name="p"/>.</summary>
    static IEnumerable<BlockPos> Beside(BlockPos p) =>
    [
        p.Offset(-1, 0, 0),
        p.Offset(1, 0, 0),
        p.Offset(0, 0, -1),
        p.Offset(0, 0, 1),
        p.Offset(0, -1, 0),
        p.Offset(0, 1, 0),
    ];

    /// <summary>Whether the space has a dark neighbour that light goes through.</summary>
    static bool Borders(int i, byte[] level, ushort[] ids, bool[] stops)
    {
        int x = i % Size, z = i / Size % Size, y = i / Area;

        return x > 0 && Neighbour(i - 1)
            || x < Size - 1 && Neighbour(i + 1)
            || z > 0 && Neighbour(i - Size)
            || z < Size - 1 && Neighbour(i + Size)
            || y > 0 && Neighbour(i - Area)
            || y < Size - 1 && Neighbour(i + Area);

        bool Neighbour(int j) => level[j] == 0 && !stops[ids[j]];
    }

    /// <summary>
    /// Whether any space light goes through, within
    /// <paramref name="margin"/> spaces of the chunk, is at or below the
    /// ground of its column.
    /// </summary>
    static bool AnyCovered(ushort[] ids, int[] tops, bool[] stops, int originY, int margin)
    {
        for (int z = -margin; z < N + margin; z++)
            for (int x = -margin; x < N + margin; x++)
            {
                int top = tops[x + Margin + (z + Margin) * Size];

                for (int y = -margin; y < N + margin; y++)
                    if (originY + y <= top)
                    {
                        if (!stops[ids[Index(x, y, z)]])
                            return true;
                    }
                    else continue;
            }

        return false;
    }

    /// <summary>
    /// Reads the chunk's spaces and the shell <paramref name="margin"/>
    /// spaces around them, the blocks, from <paramref name="world"/> —
    /// generating the chunks not yet known when the world generates.
    /// </summary>
    static void Read(VoxelWorld world, ChunkPos position, ushort[] ids, int margin)
    {
        // The chunks that hold them.
        for (int cy = -1; cy <= 1; cy++)
            for (int cz = -1; cz <= 1; cz++)
                for (int cx = -1; cx <= 1; cx++)
                {
                    var around = position.Offset(cx, cy, cz);

                    // The part of the range that is in this chunk.
                    var (x1, x2) = Near(cx, margin);
                    var (y1, y2) = Near(cy, margin);
                    var (z1, z2) = Near(cz, margin);

                    int ox = cx * N, oy = cy * N, oz = cz * N;
                    // TryGetChunk can give null, which is handled below.
                    var chunk = world.Generates ? world.GetChunk(around) : world.TryGetChunk(around);

                    if (chunk is null)
                    {
                        // Nothing is known of it: it is read as the
                        // world's unknown block.
                        for (int y = y1; y < y2; y++)
                            for (int z = z1; z < z2; z++)
                                System.Array.Fill(ids, world.UnknownBlock, Index(x1 + ox, y + oy, z + oz), x2 - x1);

                        continue;
                    }

                    // ReadBox hands back coordinates local to that chunk; the offsets move them
                    // into the middle chunk's frame.
                    chunk.ReadBox(x1, y1, z1, x2, y2, z2, (x, y, z, id) => ids[Index(x + ox, y + oy, z + oz)] = id);
                }
    }

    /// <summary>Which blocks of a registry light does not go through.</summary>
    static readonly ConditionalWeakTable<BlockRegistry, bool[]> StopsById = new();

    /// <summary>
    /// Whether light stops at a block: a solid block of full shape, or
    /// one that covers.
    /// </summary>
    public static bool Stops(BlockType block) => block.IsSolid && block.Shape is null || block.Covers;

    /// <summary>The brightness of a level: a tenth at none, whole at <see cref="Full"/>.</summary>
    public static float Daylight(int level) => 0.1f + 0.9f * System.Math.Clamp(level, 0, Full) / (float)Full;

    /// <summary>
    /// The sky light at <paramref name="position"/>, from what
    /// <paramref name="world"/> holds: <see cref="Full"/> for a space
    /// under the sky, and one level less for every space walked from
    /// there, through spaces light goes through. A space light does not
    /// go through is lit from the spaces beside it.
    /// </summary>
    public static int At(VoxelWorld world, BlockPos position)
    {
        var stops = StopsById.GetValue(world.Blocks, static blocks => blocks.All.Select(Stops).ToArray());
        var tops = new Dictionary<(int, int), int>();
        var last = new HashSet<BlockPos> { position };
        var first = new Queue<(BlockPos position, int level)>();

        // A space light does not go through is lit from the spaces
        // beside it that light goes through.
        if (Blocked(position, stops))
        {
            foreach (var beside in Beside(position))
                if (last.Add(beside) && !Blocked(beside, stops))
                {
                    if (SkiesAt(beside))
                        return Full;

                    first.Enqueue((beside, 0));
                }
        }
        else
        {
            if (SkiesAt(position))
                return Full;

            first.Enqueue((position, 0));
        }

        // Levels here count the steps from the start, and the walk is breadth first. The first sky
        // space found is therefore the nearest, and the brightest.
        while (first.TryDequeue(out var out_))
        {
            // A neighbour 12 steps away would give Full - 12 = 0.
            if (out_.level + 1 >= Full)
                // Light from the sky runs out before reaching this far.
                continue;

            foreach (var edge in Beside(out_.position))
            {
                if (!last.Add(edge) || Blocked(edge, stops))
                    continue;

                if (SkiesAt(edge))
                    return Full - (out_.level + 1);

                first.Enqueue((edge, out_.level + 1));
            }
        }

        return 0;

        bool SkiesAt(BlockPos p)
        {
            if (!tops.TryGetValue((p.X, p.Z), out int top))
                tops[(p.X, p.Z)] = top = world.HighestSolid(p.X, p.Z) ?? int.MinValue;

            return p.Y > top;
        }

        bool Blocked(BlockPos p, bool[] stops) => stops[world.GetBlock(p)];
    }

    /// <summary>
    /// The chunks whose light a change at <paramref name="at"/> can
    /// change: those within the reach of the light of the column, from
    /// the lower of the change and the column's tops before and after
    /// (<paramref name="topBefore"/>, <paramref name="topAfter"/>) to the
    /// higher of them. A column without ground is taken to reach
    /// <see cref="Deep"/> spaces below the change.
    /// </summary>
    public static IEnumerable<ChunkPos> Reach(BlockPos at, int? topBefore, int? topAfter)
    {
        int high = at.Y, low = at.Y;

        // When the tops are equal, or both null, only the change's own height is relit.
        if (topBefore != topAfter)
        {
            int before = topBefore ?? at.Y - Deep;
            int after = topAfter ?? at.Y - Deep;

            // Spaces above the lower top, up to the higher one, are the ones whose view of the sky
            // changes. If the top goes from 40 to 45, that is 41 to 45.
            low = System.Math.Min(System.Math.Min(before, after) + 1, low);
            high = System.Math.Max(System.Math.Max(before, after), high);
        }

        // For a change at x = 100, chunks from FloorDiv(86, 32) = 2 to FloorDiv(114, 32) = 3 are
        // relit along x.
        for (int y = Reached(low); y <= Reaches(high); y++)
            for (int z = Reached(at.Z); z <= Reaches(at.Z); z++)
                for (int x = Reached(at.X); x <= Reaches(at.X); x++)
                    yield return new ChunkPos(x, y, z);
    }

    /// <summary>The first chunk the light of a space at <paramref name="from"/> reaches.</summary>
    internal static int Reached(int from) => WorldMath.FloorDiv(from - Full - 2, N);

    /// <summary>The last chunk the light of a space at <paramref name="to"/> reaches.</summary>
    internal static int Reaches(int to) => WorldMath.FloorDiv(to + Full + 2, N);

    /// <summary>The part of a chunk's margin a chunk can reach.</summary>
    internal static (int from, int to) Near(int d, int margin) => d < 0
        ? (N - margin, N)
        : d > 0
            ? (0, margin)
            : (0, N);
}
