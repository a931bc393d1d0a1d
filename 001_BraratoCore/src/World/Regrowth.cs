/*
 * Tracks trees that were felled, planted, killed or left barren, and regrows them on a day clock.
 * Regrowth keeps records by column in one map and indexes them by land square for per-square sums.
 * It also keeps a set of records whose shown state trails their growth. Keep, Forget and Changed
 * keep these three in step, so any change to a record's state must be followed by Changed. Step
 * advances Days, sprouting stumps after SproutDays and growing them to full over GrowDays, while
 * Showing, Sprout and Barren record what the world displays.
 */
namespace Brarato.Core.World;

public sealed class TreeRecord
{
    public required int X { get; init; }
    public required int GroundY { get; init; }
    public required int Z { get; init; }
    public required ushort Trunk { get; init; }
    public required ushort Leaves { get; init; }
    public required int TrunkHeight { get; init; }
    public required bool Planted { get; init; }
    public required double Counted { get; init; }

    public double SproutsAt { get; set; }
    public bool Sprouted { get; set; }
    public double Growth { get; set; }
    public TreeShown Shown { get; set; }
    public bool Dead { get; set; }

    public (int x, int z) Square => LandSquares.SquareOf(X, Z);
    /// <summary>
    /// The tolerance lets growth summed over many steps still count as full.
    /// </summary>
    public bool Grown => Sprouted && Growth >= 1 - 1e-9;

    /// <summary>
    /// How much of the tree is in place: 0 while dead, unsprouted or without leaves, otherwise
    /// growth capped at 1.
    /// </summary>
    public double Cleans => Dead || !Sprouted || Leaves == 0 ? 0 : Math.Min(1, Growth);

    /// <summary>
    /// True when a live record's growth is ahead of what is shown: sprouted but still a stump, or
    /// fully grown but not yet shown as a tree.
    /// </summary>
    public bool Behind
        => !Dead && (Sprouted && Shown == TreeShown.Stump
                     || Grown && Shown != TreeShown.Tree);
}

public sealed class Regrowth
{
    public const double SproutDays = 5;
    public const double GrowDays = 60;
    public const double SourAbove = 10;
    public const double DieADay = 0.01;
    public const int SeedsAFelledTree = 3;
    public const string SeedPrefix = "seeds_";
    public const int MaxRecords = 100000;

    private readonly Dictionary<(int x, int z), TreeRecord> _records = new();
    private readonly Dictionary<(int x, int z), HashSet<(int x, int z)>> _bySquare = new();
    /// <summary>
    /// Columns whose record is Behind, kept up to date by Changed.
    /// </summary>
    private readonly HashSet<(int x, int z)> _behind = new();

    public double Days { get; private set; }
    public IReadOnlyDictionary<(int x, int z), TreeRecord> Records => _records;
    public IEnumerable<TreeRecord> Behind => _behind.Select(c => _records[c]);
    public bool HasRoom => _records.Count < MaxRecords;

    public TreeRecord? At(int x, int z) => _records.GetValueOrDefault((x, z));

    public IEnumerable<TreeRecord> In((int x, int z) square)
        => _bySquare.TryGetValue(square, out var columns)
            ? columns.Select(c => _records[c])
            : [];

    /// <summary>
    /// For each record in the square, what it provides now minus its Counted amount, summed over
    /// the square.
    /// </summary>
    public double ChangeIn((int x, int z) square) => In(square).Sum(r => r.Cleans - r.Counted);

    public static string SeedsOf(string leavesKey) => SeedPrefix + leavesKey;

    public static bool TakesRoot(BlockType? ground)
        => ground is { IsSolid: true } && ground.MinedAs is "soil" or "peat" or "sand";

    public TreeRecord? Fell(int x, int z, TreeRecord? world)
    {
        if (_records.TryGetValue((x, z), out var one))
        {
            // A dead record with nothing counted has no reason to be kept.
            if (one.Dead && one.Counted == 0)
            {
                Forget(one);
                return null;
            }

            one.Shown = TreeShown.Stump;
            one.Sprouted = false;
            one.Growth = 0;
            one.SproutsAt = Days + SproutDays;
            Changed(one);
            return one;
        }

        // An untracked tree is adopted from the world's description when there is room, as a stump
        // that sprouts after SproutDays.
        if (world is null || !HasRoom) return null;
        world.Shown = TreeShown.Stump;
        world.SproutsAt = Days + SproutDays;
        Keep(world);
        return world;
    }

    public TreeRecord? Plant(TreeRecord planted)
    {
        var here = At(planted.X, planted.Z);
        // Planting is refused on a column showing a sapling or tree, on any live sprouted record,
        // and on a new column when the store is full.
        if (here is not (null or { Shown: TreeShown.Stump })
            || here is { Dead: false, Sprouted: true }
            || here is null && !HasRoom)
            return null;

        // Counted carries over from a replaced record, and SproutsAt = Days lets the next Step
        // sprout it at once.
        var record = new TreeRecord
        {
            X = planted.X,
            GroundY = planted.GroundY,
            Z = planted.Z,
            Trunk = planted.Trunk,
            Leaves = planted.Leaves,
            TrunkHeight = planted.TrunkHeight,
            Planted = true,
            Counted = here?.Counted ?? planted.Counted,
            SproutsAt = Days,
        };

        if (here is not null) Forget(here);
        Keep(record);
        return record;
    }

    public void Sprout(TreeRecord record)
    {
        record.Sprouted = true;
        record.Growth = 0;
        Changed(record);
    }

    public void Showing(TreeRecord record, TreeShown shown)
    {
        record.Shown = shown;
        // A natural tree that looks whole again needs no record; planted and dead trees stay
        // tracked.
        if (shown == TreeShown.Tree && !record.Planted && !record.Dead)
            Forget(record);
        else
            Changed(record);
    }

    public void Barren(TreeRecord record)
    {
        // With nothing counted there is nothing to keep, so the record is dropped; otherwise it
        // stays as a dead stump.
        if (record.Counted == 0)
        {
            Forget(record);
            return;
        }

        record.Dead = true;
        record.Sprouted = false;
        record.Growth = 0;
        if (record.Shown == TreeShown.Sapling) record.Shown = TreeShown.Stump;
        Changed(record);
    }

    /// <summary>
    /// Marks a column's tree as dead but still standing, adopting the world's record when none
    /// exists; it returns false only when there is nothing to record.
    /// </summary>
    public bool Killed(int x, int z, TreeRecord? world)
    {
        var record = At(x, z);
        if (record is null)
        {
            if (world is null || !HasRoom) return false;
            record = world;
            Keep(record);
        }

        record.Dead = true;
        record.Shown = TreeShown.Tree;
        Changed(record);
        return true;
    }

    public void Step(double gameDays, Func<(int x, int z), bool> growsNothing)
    {
        // Zero, negative or non-finite steps would corrupt Days, so they are ignored.
        if (gameDays <= 0 || !double.IsFinite(gameDays)) return;

        var start = Days;
        Days += gameDays;

        foreach (var record in _records.Values)
        {
            if (record.Dead || record.Grown || growsNothing(record.Square)) continue;

            if (!record.Sprouted)
            {
                if (Days < record.SproutsAt) continue;
                record.Sprouted = true;
                // Growth is credited only from the later of sprout time and step start; e.g. start
                // 10, step 4 and SproutsAt 12 give (14 − 12) / 60 ≈ 0.033.
                record.Growth = (Days - Math.Max(start, record.SproutsAt)) / GrowDays;
            }
            else
            {
                record.Growth += gameDays / GrowDays;
            }

            record.Growth = Math.Min(1, record.Growth);
            Changed(record);
        }
    }

    public void Restore(TreeRecord record)
    {
        // Saved records with non-finite times or counts are dropped, and a full store rejects even
        // a replacement.
        if (!HasRoom || !double.IsFinite(record.SproutsAt) || !double.IsFinite(record.Growth)
            || !double.IsFinite(record.Counted)) return;

        // Clamping keeps loaded growth inside 0 to 1.
        record.Growth = Math.Clamp(record.Growth, 0, 1);
        var here = At(record.X, record.Z);
        if (here is not null) Forget(here);
        Keep(record);
    }

    public void Forget(TreeRecord record)
    {
        // An untracked record returns early, leaving the other indexes untouched.
        if (!_records.Remove((record.X, record.Z))) return;
        _behind.Remove((record.X, record.Z));
        if (!_bySquare.TryGetValue(record.Square, out var columns)) return;
        columns.Remove((record.X, record.Z));
        // Empty square sets are removed, so _bySquare only holds squares that have records.
        if (columns.Count == 0) _bySquare.Remove(record.Square);
    }

    public void Clear()
    {
        _records.Clear();
        _bySquare.Clear();
        _behind.Clear();
        Days = 0;
    }

    private void Keep(TreeRecord record)
    {
        // Overwrites any record already at the same column in the main map.
        _records[(record.X, record.Z)] = record;
        if (!_bySquare.TryGetValue(record.Square, out var columns))
            _bySquare[record.Square] = columns = new HashSet<(int x, int z)>();
        columns.Add((record.X, record.Z));
        Changed(record);
    }

    private void Changed(TreeRecord record)
    {
        if (record.Behind) _behind.Add((record.X, record.Z));
        else _behind.Remove((record.X, record.Z));
    }
}
