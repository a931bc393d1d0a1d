/*
 * Lets loose blocks fall and slide after nearby changes. Settle seeds a work queue with each given
 * position and the cells around it, then takes positions one at a time. For each loose block it
 * asks RestingPlace where the block would end up and moves it there, leaving liquid from GapFiller
 * or 0 behind. Each move queues both ends again, so collapses spread until the queue empties or
 * MaxMoves moves are made. The changed cells are returned, and a from/to log is also filled when
 * the caller supplies one.
 */
namespace Brarato.Core.World;

public static class LooseBlockPhysics
{
    /// <summary>
    /// Caps the moves in one Settle call; once the cap is reached, positions still queued are left
    /// unprocessed.
    /// </summary>
    public const int MaxMoves = 4000;

    private static readonly (int dx, int dz)[] Directions
        = new[] { (1, 0), (0, 1), (-1, 0), (0, -1) };

    public static List<(BlockPos position, ushort block)> Settle(
        VoxelWorld world,
        IEnumerable<BlockPos> around,
        Func<BlockPos, bool>? occupied = null,
        Func<BlockPos, ushort, bool>? holds = null,
        List<(BlockPos from, BlockPos to, ushort block)>? falls = null)
    {
        // Without callbacks nothing counts as occupied and no block is held, so every loose block
        // may fall and slide.
        occupied ??= static _ => false;
        holds ??= static (_, _) => false;

        var queue = new Queue<BlockPos>();
        var queued = new HashSet<BlockPos>();
        var placed = new Dictionary<BlockPos, ushort>();
        // Holds positions that were open at the start or were vacated by a move; a held block only
        // moves when the cell under it is in this set.
        var solid = new HashSet<BlockPos>();

        foreach (var position in around)
        {
            if (world.Blocks.IsOpen(world.GetBlock(position)))
                solid.Add(position);
            Enter(position);
        }

        // Queues the position, the cell above it, and the four side cells at its level and one
        // level up, since those are the blocks whose support may have changed.
        void Enter(BlockPos position)
        {
            Queue(position);
            Queue(position.Offset(0, 1, 0));
            foreach (var d in Directions)
            {
                Queue(position.Offset(d.dx, 0, d.dz));
                Queue(position.Offset(d.dx, 1, d.dz));
            }
        }

        void Queue(BlockPos position)
        {
            if (queued.Add(position))
                queue.Enqueue(position);
        }

        var moves = 0;
        while (moves < MaxMoves && queue.TryDequeue(out var position))
        {
            // Removed here so the position can be queued again when a later move disturbs it.
            queued.Remove(position);
            var block = world.GetBlock(position);
            if (!world.Blocks[block].Loose) continue;

            var held = holds(position, block);
            if (held && !solid.Contains(position.Offset(0, -1, 0))) continue;

            // Held blocks start with sliding off, so they can only slide after dropping at least
            // one cell; other blocks may slide from rest.
            var landed = RestingPlace(world, position, occupied, slides: !held);
            if (landed == position) continue;

            var gap = GapFiller(world, position);
            world.SetBlock(position, gap);
            world.SetBlock(landed, block);
            solid.Add(position);
            // Later writes overwrite earlier ones, so each cell is reported once, with its final
            // id.
            placed[position] = gap;
            placed[landed] = block;
            moves++;

            if (falls is not null)
            {
                // A block moving again from where an earlier fall left it extends that entry, so
                // the log keeps one start-to-end record for each chain of moves.
                var index = falls.FindIndex(f => f.to == position && f.block == block);
                if (index >= 0)
                    falls[index] = (falls[index].from, landed, block);
                else
                    falls.Add((position, landed, block));
            }

            Enter(position);
            Enter(landed);
        }

        return placed.Select(c => (c.Key, c.Value)).ToList();
    }

    private static BlockPos RestingPlace(
        VoxelWorld world,
        BlockPos start,
        Func<BlockPos, bool> occupied,
        bool slides)
    {
        // A cell blocks movement when its block isn't open or when the caller marks it occupied.
        bool Blocked(BlockPos position) => !world.Blocks.IsOpen(world.GetBlock(position)) || occupied(position);

        var current = start;
        for (var step = 0; step < 256; step++)
        {
            var below = current.Offset(0, -1, 0);
            if (!Blocked(below))
            {
                current = below;
                // Once the block has dropped a cell it may slide, even if it started out held.
                slides = true;
                continue;
            }

            if (!slides) break;

            BlockPos? slide = null;
            // The double modulo maps a possibly negative hash into 0..3, so the first side tried
            // depends on the column; e.g. a hash of -5 gives ((-5 % 4) + 4) % 4 = 3.
            var first = (((HashCode.Combine(current.X, current.Z) % 4) + 4) % 4);
            for (var i = 0; i < 4 && slide is null; i++)
            {
                var offset = Directions[(first + i) % 4];
                var around = current.Offset(offset.dx, 0, offset.dz);
                var dropping = around.Offset(0, -1, 0);
                // A slide needs both the side cell and the cell below it to be free, so one step
                // moves the block one across and one down.
                if (!Blocked(around) && !Blocked(dropping))
                    slide = dropping;
            }

            if (slide is null) break;
            current = slide.Value;
        }

        return current;
    }

    public static ushort GapFiller(VoxelWorld world, BlockPos position)
    {
        // The cell above is checked first, then the four sides; the first liquid found refills the
        // vacated cell, and 0 is returned if there is none.
        foreach (var neighbour in Directions.Select(d => position.Offset(d.dx, 0, d.dz))
                     .Prepend(position.Offset(0, 1, 0)))
        {
            var block = world.GetBlock(neighbour);
            if (world.Blocks.IsLiquid(block))
                return block;
        }

        return 0;
    }
}
