using Brarato.Core.Items;
using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

// One lot of cargo riding a belt.
public sealed class BeltLot(string item, double kg, double mineralKg, double s)
{
    public string Item { get; } = item;
    public double Kg { get; set; } = kg;
    public double MineralKg { get; set; } = mineralKg;
    public double S { get; set; } = s;
}

// A belt loop laid through a run of blocks, carrying its lots along the loop; it can
// slip, stall, strain or run back under its load.
public sealed class Belt
{
    public Belt(int id, ItemType item, string owner)
    {
        Id = id;
        Item = item.Key;
        // Only items carrying belt info can become a belt.
        Info = item.Belt ?? throw new ArgumentException($"The item '{item.Key}' isn't a length of belt.", nameof(item));
        UnitKg = item.UnitKg;
        Owner = owner;
    }

    public int Id { get; }
    public string Item { get; }
    public BeltInfo Info { get; }
    public double UnitKg { get; }
    public bool Cleated { get => Info.Cleated; }
    public string Owner { get; }
    public int Lengths { get; set; }

    public int Axis { get; set; }
    // The loop's geometry as laid; null until Lay succeeds.
    public BeltPath Path { get; private set; }

    public CollectFilter Collect { get; set; }
    public double SpeedMps { get; set; }
    public double Travelled { get; set; }
    public double DriveRimMps { get; set; }
    public bool Slipping { get; set; }
    public bool Stalled { get; set; }
    public bool Buried { get; set; }
    public bool Straining { get; set; }
    public bool RunningBack { get; set; }
    /// <summary>
    /// One length's mass spread over its length.
    /// </summary>
    public double KgPerMetre { get => UnitKg / Info.LengthM; }
    /// <summary>
    /// Counts only the belt itself, not its cargo.
    /// </summary>
    public double MassKg { get => Lengths * UnitKg; }
    /// <summary>
    /// Zero until Lay succeeds.
    /// </summary>
    public double LoopM { get => Path?.LengthM ?? 0; }
    public List<BeltLot> Lots { get; } = new();
    /// <summary>
    /// Recomputed from every lot on each read.
    /// </summary>
    public double CarriedKg { get => Lots.Sum(l => l.Kg); }

    /// <summary>
    /// Whole lengths needed to cover the loop, rounded up. The 1e-9 keeps an exact fit, such as 6 m
    /// of 2 m lengths, at 3 rather than 4 despite rounding error. A non-finite or non-positive loop
    /// gives 0.
    /// </summary>
    public int LengthsFor(double loopM) =>
        double.IsFinite(loopM) && loopM > 0
            ? (int)Math.Ceiling(loopM / Info.LengthM - 1e-9)
            : 0;
    public IReadOnlyList<BlockPos> Loop { get; private set; } = Array.Empty<BlockPos>();

    // Lays the belt along a run of passages, each a block and the hole after it.
    // Returns false and changes nothing if no path can be built from them.
    public bool Lay(int axis, IReadOnlyList<(BlockPos Block, double HoleM)> passages)
    {
        var path = BeltPath.Build(axis, passages);
        if (path == null)
            return false;

        // Axis, Loop and Path change only once a path has been built.
        Axis = axis;
        // Loop holds only the blocks, in passage order; the hole lengths go into Path.
        var positions = new List<BlockPos>();
        positions.AddRange(passages.Select(p => p.Block));
        Loop = positions;
        Path = path;
        return true;
    }
}
