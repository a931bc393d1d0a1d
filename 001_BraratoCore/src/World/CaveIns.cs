namespace Brarato.Core.World;

/// <summary>
/// Cave-ins: finds mined roof that nothing keeps up. Every solid roof cell over the open region around an opening is weighed by how far it stands from supporting rock, and those farther out than their block's span fall.</summary>
public static class CaveIns
{
    /// <summary>
    /// A hole opened below this depth can bring down any roof, not only weak roof.
    /// </summary>
    public const int DepthY = -1600;

    private const int RoofSearch = 8;
    private const int Reach = 24;

    /// <summary>How many cells from support a roof of this block stretches over open ground.</summary>
    public static double Span(BlockType roof) => Math.Max(1.0, (1.0 + roof.Hardness) / 2.0);

    /// <summary>
    /// The solid mined roof cells that nothing holds up after <paramref name="opened"/> was opened, or null when none fall.
    /// <para>
    /// The open region under the roof is flood-filled from the opening, and each roof cell over it falls when it stands farther than <see cref="Span"/> from support. Loose roof never falls; roof that isn't weak only falls below <see cref="DepthY"/>. When an opening was dug under rock while the roof around it lies higher, that column of rock goes with the roof.
    /// </para>
    /// </summary>
    /// <param name="within">The columns the region may cover; null lets it cover any within reach.</param>
    public static IReadOnlyList<BlockPos>? Unsupported(IBlockReader world, BlockPos opened,
        IReadOnlySet<(int X, int Z)>? within = null)
    {
        // Below DepthY any solid roof can fall, not only weak roof; this is judged from the
        // opening as dug, before any undercut moves it.
        var deep = opened.Y < DepthY;
        (int X, int Z)? standing = null;
        var depths = new List<BlockPos>();
        // The undercut check runs only when the caller doesn't bound the region with `within`.
        var undercut = within is null ? UndercutTop(world, opened) : null;
        if (undercut is BlockPos top)
        {
            // The undercut column is let into the region even though its floor cell is solid rock,
            // and it counts as support.
            standing = (top.X, top.Z);
            for (var y = opened.Y + 1; y <= top.Y; y++)
            {
                depths.Add(new BlockPos(top.X, y, top.Z));
            }

            // From here on the roof and floor are found from the top of the undercut rock, not
            // from the dug cell.
            opened = top;
        }
        else if (world.Blocks.IsSolid(world.GetBlock(opened)))
        {
            // A cell that is still solid opened nothing, so nothing can fall.
            return null;
        }

        // The nearest solid roof above the opening.
        var roofY = int.MinValue;
        for (var yR = opened.Y + 1; yR <= opened.Y + RoofSearch; yR++)
        {
            if (world.Blocks.IsSolid(world.GetBlock(new BlockPos(opened.X, yR, opened.Z))))
            {
                roofY = yR;
                break;
            }
        }

        var floor = roofY - 1;
        // Give up when there is no roof within RoofSearch cells, when an unbounded opening doesn't
        // sit right under its roof, or when the roof is neither weak nor deep.
        if (roofY == int.MinValue ||
            within is null && opened.Y != floor ||
            !(deep || world.Blocks[world.GetBlock(new BlockPos(opened.X, roofY, opened.Z))].Weak))
        {
            return null;
        }

        // The open region under this roof, among the cells `within` names.
        var region = new HashSet<(int, int)>();
        var queue = new Queue<(int, int)>([(opened.X, opened.Z)]);
        // The fill stops at 900 cells. The Reach box allows up to 49 × 49 = 2401 columns, so on
        // wide open ground the cap can end the fill first.
        while (queue.TryDequeue(out var cell) && region.Count < 900)
        {
            if (region.Contains(cell) ||
                Math.Abs(cell.Item1 - opened.X) > Reach || Math.Abs(cell.Item2 - opened.Z) > Reach ||
                within is not null && !within.Contains(cell) ||
                cell != standing && world.Blocks.IsSolid(world.GetBlock(new BlockPos(cell.Item1, floor, cell.Item2))))
            {
                continue;
            }

            region.Add(cell);
            // Only the four straight neighbours spread the region, so it never leaks through a
            // diagonal gap between solid cells.
            foreach (var next in Around(cell))
            {
                queue.Enqueue(next);
            }
        }

        // All cells are weighed against the span of the roof block straight over the opening.
        // Hardness 4 gives (1 + 4) / 2 = 2.5, so distance 3 falls and 2 holds. Hardness 0 or lower
        // still gives 1.
        var span = Span(world.Blocks[world.GetBlock(new BlockPos(opened.X, roofY, opened.Z))]);
        var now = SupportDistances(world, region, floor, null);
        // What each cell stood at before this opening (the opened cell counted solid), so roof that was already too far out is left be.
        var before = within is null ? SupportDistances(world, region, floor, (opened.X, opened.Z)) : null;
        // A cell that no path joins to support has no distance and is read as int.MaxValue, so it
        // always counts as too far.
        var questioned = region
            .Where(cell => now.GetValueOrDefault(cell, int.MaxValue) > span &&
                           // A cell already too far before is left be.
                           (before is null || !before.TryGetValue(cell, out var was) || was <= span))
            .Select(cell => new BlockPos(cell.Item1, roofY, cell.Item2))
            .Where(roof => world.Blocks.IsSolid(world.GetBlock(roof)) &&
                !world.Blocks[world.GetBlock(roof)].Loose &&
                (deep || world.Blocks[world.GetBlock(roof)].Weak))
            .ToList();
        if (questioned.Count == 0)
        {
            return null;
        }

        // The undercut column goes with the roof.
        questioned.AddRange(depths);
        return questioned;
    }

    /// <summary>
    /// Where the opening was dug under rock that still stands above it while a neighbouring open column's roof lies higher: the top cell of that rock, just under the highest neighbouring roof. Null otherwise.
    /// </summary>
    private static BlockPos? UndercutTop(IBlockReader world, BlockPos opened)
    {
        bool solidAt(int x, int y, int z) => world.Blocks.IsSolid(world.GetBlock(new BlockPos(x, y, z)));

        if (solidAt(opened.X, opened.Y, opened.Z))
        {
            return null;
        }

        var top = int.MinValue;
        // Only neighbours open at the opening's own level are looked at; with none, top stays
        // int.MinValue and the check below returns null.
        foreach (var cell in Around((opened.X, opened.Z)).Where(c => !solidAt(c.Item1, opened.Y, c.Item2)))
        {
            for (var y = opened.Y + 1; y <= opened.Y + RoofSearch; y++)
            {
                if (solidAt(cell.Item1, y, cell.Item2))
                {
                    top = Math.Max(top, y);
                    break;
                }
            }
        }

        // A neighbouring roof right above the opening's level leaves no rock to undercut.
        if (top <= opened.Y + 1)
        {
            return null;
        }

        // Every cell between the opening and the highest neighbouring roof must be solid for this
        // to count as undercut rock.
        for (var y = opened.Y + 1; y < top; y++)
        {
            if (!solidAt(opened.X, y, opened.Z))
            {
                return null;
            }
        }

        return new BlockPos(opened.X, top - 1, opened.Z);
    }

    /// <summary>
    /// How many steps each cell of the region stands from support: distance 1 beside solid ground outside the region (or beside <paramref name="standing"/>, counted solid), each next cell one step farther, diagonals included. Breadth-first from the supported cells.
    /// </summary>
    private static Dictionary<(int X, int Z), int> SupportDistances(
        IBlockReader world, HashSet<(int, int)> region, int layer,
        (int X, int Z)? standing)
    {
        var distance = new Dictionary<(int X, int Z), int>();
        var queue = new Queue<(int X, int Z)>();
        // Seeds are region cells touching, diagonals included, either the standing column or a
        // solid floor-level cell outside the region. The standing cell itself never gets a
        // distance.
        foreach (var cell in region.Where(cell => cell != standing &&
                     AroundWithDiagonals(cell).Any(n => n == standing || !region.Contains(n) &&
                         world.Blocks.IsSolid(world.GetBlock(new BlockPos(n.Item1, layer, n.Item2))))))
        {
            distance[cell] = 1;
            queue.Enqueue(cell);
        }

        while (queue.TryDequeue(out var cell))
        {
            foreach (var next in AroundWithDiagonals(cell).Where(n => region.Contains(n) && n != standing && !distance.ContainsKey(n)))
            {
                // Breadth-first order means each cell gets its fewest steps to a seed.
                distance[next] = distance[cell] + 1;
                queue.Enqueue(next);
            }
        }

        return distance;
    }

    private static IEnumerable<(int X, int Z)> Around((int X, int Z) cell) =>
    [
        (cell.X + 1, cell.Z), (cell.X - 1, cell.Z), (cell.X, cell.Z + 1), (cell.X, cell.Z - 1),
    ];

    private static IEnumerable<(int X, int Z)> AroundWithDiagonals((int X, int Z) cell)
    {
        var around = new List<(int X, int Z)>(Around(cell));
        around.Add((cell.X + 1, cell.Z + 1));
        around.Add((cell.X - 1, cell.Z + 1));
        around.Add((cell.X + 1, cell.Z - 1));
        around.Add((cell.X - 1, cell.Z - 1));
        return around;
    }
}
