using System.Numerics;
using Brarato.Core.World;

namespace Brarato.Core.Items;

/// <summary>
/// How a pile of goods in a store looks — as the blocks they'd fill it with. Each item
/// shows by its own block or its <c>LooksLike</c> block; the whole blocks are counted off
/// and stacked, and a remainder shows as one part-full block. Items with no look are set
/// loose on the footing as things of their own.
///
/// A block's "unit" is the block itself (<see cref="ItemType.PlaceAs"/>) or the agreed
/// bundle (<see cref="BundleKg"/>).
/// </summary>
public static class PileLooks
{
    /// <summary>
    /// Blocks per pile — a cap for the draw: three full layers on the nine footing spots.
    /// </summary>
    public const int MaxBlocks = 27;

    /// <summary>The agreed standard unit — kg per block of loose goods.</summary>
    public const double BundleKg = 25.0;

    /// <summary>How many different loose things show — counted, not to scale.</summary>
    public const int MaxThings = 4;

    /// <summary>The loose thin thing and the log-ends block, by their data keys.</summary>
    public const string Twigs = "twigs";
    public const string LogsBlock = "timber";

    /// <summary>How far a twigs block rises per twigs block under it, and how thick it is,
    /// in metres.</summary>
    public const float TwigsRiseMetres = 0.08f;
    public const float TwigsDepthMetres = 0.25f;

    /// <summary>The block an item shows as, and its mass in kg per block: a placeable or laid
    /// item's own block; else its stated look (a standard bundle's unit); else null, a thing
    /// set loose, shown separately. Every pile looks to these.</summary>
    public static (BlockType Block, double Kg)? LookOf(ItemType item, BlockRegistry blocks)
    {
        // PlaceAs wins over LaysAs when both are set.
        if ((item.PlaceAs ?? item.LaysAs) is { } place)
        {
            var block = blocks.ByKey(place);
            return (block, block.MassKg);
        }
        return item.LooksLike is { } like ? (blocks.ByKey(like), BundleKg) : null;
    }

    /// <summary>The blocks a pile is shown with: by mass (each block its own mass at full),
    /// the fullest goods first, part-full remainders after all whole blocks, and capped at
    /// <see cref="MaxBlocks"/>.</summary>
    public static List<PileBlock> BlocksOf(IEnumerable<(string Item, double Quantity)> contents, ItemRegistry items, BlockRegistry blocks) =>
        Looks(contents, items, blocks).Select(l => new PileBlock(l.Block, l.Fullness)).ToList();

    private static List<(string Item, ushort Block, double Fullness)> Looks(
        IEnumerable<(string Item, double Quantity)> contents, ItemRegistry items, BlockRegistry blocks)
    {
        var look = new List<(string Item, ushort Block, double Fullness)>();
        var extra = new List<(string Item, ushort Block, double Fullness)>();
        // The largest quantity goes first, so it takes the centre spot and the bottom layer.
        foreach (var (item, qty) in contents.OrderByDescending(c => c.Quantity))
        {
            // Unknown items and items with no look add no blocks here; Layout sets the latter
            // loose.
            if (!items.Contains(item) || LookOf(items[item], blocks) is not { } l) continue;
            var units = qty / l.Kg;
            // The 1e-6 lets a quantity a hair under a whole count as whole, so 50 kg at 25 kg a
            // unit gives two whole blocks even if the division yields 1.9999999.
            var whole = (int)Math.Floor(units + 1e-6);
            look.AddRange(Enumerable.Repeat((item, l.Block.Id, 1.0), Math.Min(whole, MaxBlocks)));
            // Remainders of 0.02 of a unit or less are dropped. For example, 60 kg at 25 kg a unit
            // gives two whole blocks and one at 0.4. When the nudge above rounds up, the remainder
            // is negative and is skipped.
            if (units - whole > 0.02) extra.Add((item, l.Block.Id, units - whole));
        }
        // Part-full blocks come after every whole block, so the cap of 27 cuts them first.
        return look.Concat(extra).Take(MaxBlocks).ToList();
    }

    /// <summary>Lay the blocks onto the nine footing spots — the centre first, then the ring,
    /// a layer up once all nine are taken — and set any loose things (up to
    /// <see cref="MaxThings"/>) on the next free spots, on top of what's under them.</summary>
    public static (List<PlacedBlock> Blocks, List<PlacedThing> Things) Layout(
        IReadOnlyList<(string Item, double Quantity)> contents, ItemRegistry items, BlockRegistry blocks)
    {
        var look = Looks(contents, items, blocks);
        // Block i goes on spot i % 9 at layer i / 9, so the eleventh block (i = 10) sits on spot
        // (1, 0) at layer 1.
        var placed = look.Select((block, i) => new PlacedBlock(
            Footing[i % 9].X, i / 9, Footing[i % 9].Z, block.Block, (float)block.Fullness, block.Item)).ToList();
        var loose = contents.Where(c => items.Contains(c.Item) && LookOf(items[c.Item], blocks) is null)
            .Select(c => c.Item).Take(MaxThings).ToList();

        var things = new List<PlacedThing>();
        for (var i = 0; i < loose.Count; i++)
        {
            var index = placed.Count + i;
            // Past the first nine indices, things wrap back round the footing from the centre.
            var (x, z) = Footing[index < 9 ? index : (index - 9) % 9];
            // Below index nine the spot is still empty, so height is 0; otherwise a thing sits one
            // above the highest block on its spot.
            var height = index < 9 ? 0 : placed.Where(b => b.X == x && b.Z == z).Select(b => b.Layer + 1).DefaultIfEmpty(0).Max();
            things.Add(new PlacedThing(x, height, z, loose[i]));
        }
        return (placed, things);
    }

    /// <summary>The space a pile occupies, in metres — its centre at the origin.</summary>
    public static (Vector3 Min, Vector3 Max) Bounds(
        IReadOnlyList<(string Item, double Quantity)> contents, ItemRegistry items, BlockRegistry blocks)
    {
        var (placed, things) = Layout(contents, items, blocks);
        // Each footing spot and each layer is half a metre.
        var size = 0.5f;
        // A wooden pile's loose things rest on its wood and stay within its bounds; only seeds count on top.
        if (placed.Any(b => DrawnAsWood(b, blocks))) things = things.Where(t => items[t.Item].SeedOf is not null).ToList();
        // This also keeps Min and Max below from running on an empty list, which would throw.
        if (placed.Count == 0 && things.Count == 0) return (new(-0.275f, 0, -0.275f), new(0.275f, 0.3f, 0.275f)); // an empty store's outline
        // Twigs tops are worked in metres and turned into cells. A part-full block's top is the
        // cube root of its fullness, at least 0.35, so 0.125 full gives layer + 0.5.
        var cells = placed.Select(b => (b.X, Top: b.Item == Twigs ? (TwigsFloor(placed, b) + TwigsDepthMetres) / size : b.Layer + (b.Fullness >= 0.999f ? 1f : Math.Max(0.35f, MathF.Cbrt(b.Fullness))), b.Z))
            .Concat(things.Select(t => (t.X, Top: t.Layer + 0.4f, t.Z))).ToList();
        // Spot coordinates are cell centres, so half a cell is added each side; spots -1 to 1 span
        // -0.75 to 0.75 m.
        var min = new Vector3(cells.Min(s => s.X) - 0.5f, 0, cells.Min(s => s.Z) - 0.5f) * size;
        var max = new Vector3(cells.Max(s => s.X) + 0.5f, cells.Max(s => s.Top), cells.Max(s => s.Z) + 0.5f) * size;
        return (min, max);
    }

    /// <summary>A pile's block, drawn as wood? Then its loose things rest on it.</summary>
    public static bool DrawnAsWood(PlacedBlock block, BlockRegistry blocks) => block.Item == Twigs || blocks[block.Block].Key == LogsBlock;

    /// <summary>Where a pile's twigs block rests, in metres — on the full blocks beneath it,
    /// raised by each twigs block below it.</summary>
    public static float TwigsFloor(IReadOnlyList<PlacedBlock> placed, PlacedBlock twigs)
    {
        var floor = placed.Where(b => b.X == twigs.X && b.Z == twigs.Z && b.Layer < twigs.Layer && b.Item != Twigs && b.Fullness >= 0.999f).Select(b => b.Layer + 1).DefaultIfEmpty(0).Max();
        // Two full blocks under it and one twigs block below it put the floor at 2 × 0.5 + 0.08 =
        // 1.08 m.
        return floor * 0.5f + placed.Count(b => b.X == twigs.X && b.Z == twigs.Z && b.Item == Twigs && b.Layer < twigs.Layer) * TwigsRiseMetres;
    }

    /// <summary>The nine footing spots — the centre, then the ring.</summary>
    private static readonly (int X, int Z)[] Footing =
    [
        (0, 0), (1, 0), (0, 1), (-1, 0), (0, -1),
        (1, 1), (-1, 1), (-1, -1), (1, -1),
    ];

    /// <summary>One block of a pile: <see cref="Block"/> is its numeric block id, from
    /// BlockRegistry.</summary>
    /// <param name="Block">Block id (BlockRegistry).</param>
    /// <param name="Fullness">How full the block is, 0..1.</param>
    public readonly record struct PileBlock(ushort Block, double Fullness);

    /// <summary>One block, on Footing spot columns (X,Z) at height Layer, Item is its source item.</summary>
    public readonly record struct PlacedBlock(int X, int Layer, int Z, ushort Block, float Fullness, string Item);

    /// <summary>One loose thing — Item is its source item's name in data.</summary>
    public readonly record struct PlacedThing(int X, int Layer, int Z, string Item);
}
