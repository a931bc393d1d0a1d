using System.Numerics;
using System.Text.Json.Serialization;

namespace Brarato.Core.Ships;

/// <summary>
/// Ship design data. Clone gives an independent copy for derived variants.
/// </summary>
public sealed class Blueprint
{
    /// <summary>
    /// Default FormatVersion for newly created instances.
    /// </summary>
    public const int CurrentFormatVersion = 1;

    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public int FormatVersion { get; set; } = CurrentFormatVersion;
    /// <summary>
    /// Revision starts at 1 for a new design. Clone keeps it, as it keeps Id.
    /// </summary>
    public int Revision { get; set; } = 1;
    public List<PlacedModule> Modules { get; set; } = [];
    /// <summary>Hull shell detail level. Full is the default.</summary>
    public HullShaping HullShaping { get; set; } = HullShaping.Full;
    public List<RoomJoin> Joins { get; set; } = [];
    public List<FaceOverride> FaceOverrides { get; set; } = [];
    /// <summary>Hull color + caliber, editor-sourced.</summary>
    public HullPaintSpec? HullPaint { get; set; }
    /// <summary>Per-cell hull mode overrides. Null/empty = no overrides.</summary>
    public List<HullCell>? HullCells { get; set; }
    /// <summary>Sparse per-cell hull relief detail. Null/empty = none.</summary>
    public List<HullDetail>? HullDetails { get; set; }
    /// <summary>Hull-authored scalar tuning.</summary>
    public HullTuningSpec? HullTuning { get; set; }
    /// <summary>Per-pane hull window overrides. Null/empty = none.</summary>
    public List<WindowOverride>? Windows { get; set; }
    /// <summary>Hull-authored ornamental room props. Null/empty = none.</summary>
    public List<RoomProp>? Props { get; set; }
    /// <summary>Hull-authored per-room lamp geometry. Null/empty = none.</summary>
    public List<RoomLightSpec>? RoomLighting { get; set; }

    /// <summary>Deep, aliasing-free copy for derived blueprints (faction
    /// variants): PlacedModule and the various lists must not be shared.</summary>
    public Blueprint Clone() => new()
    {
        Id = Id, Name = Name, FormatVersion = FormatVersion, Revision = Revision,
        HullShaping = HullShaping,
        Modules = Modules.Select(m => m with { }).ToList(),
        Joins = Joins.ToList(),
        FaceOverrides = FaceOverrides.ToList(),
        HullPaint = HullPaint is null ? null : HullPaint with { },
        HullCells = HullCells?.ToList(),
        HullDetails = HullDetails?.ToList(),
        HullTuning = HullTuning,
        Windows = Windows?.ToList(),
        Props = Props?.ToList(),
        RoomLighting = RoomLighting?.ToList(),
    };

    /// Per-cell hull mode from the explicit entries.
    public Dictionary<Int3, HullCellMode> HullCellMap()
    {
        // Null HullCells gives an empty map. A cell listed twice keeps the mode of its last entry.
        var map = new Dictionary<Int3, HullCellMode>();
        foreach (var e in HullCells ?? new List<HullCell>())
        {
            map[new Int3(e.X, e.Y, e.Z)] = e.Mode;
        }
        return map;
    }

    /// Cell -> full entry.
    public Dictionary<Int3, HullCell> HullCellEntries()
    {
        // Same last-wins rule, but keyed by the entry's own Cell.
        var map = new Dictionary<Int3, HullCell>();
        foreach (var e in HullCells ?? new List<HullCell>())
        {
            map[e.Cell] = e;
        }
        return map;
    }

    /// <summary>
    /// Max plus one rather than Count, so slots stay unique after removals and gaps are never
    /// reused. Slots {0,1,5} give 6, and an empty list gives 0.
    /// </summary>
    public int NextSlot() => Modules.Count == 0 ? 0 : Modules.Max(m => m.Slot) + 1;

    public PlacedModule Add(string moduleId, Int3 position, byte rotation = 0)
    {
        // Each Add takes the next slot immediately, so repeated calls never share one.
        var m = new PlacedModule { Slot = NextSlot(), ModuleId = moduleId, Position = position, Rotation = rotation };
        Modules.Add(m);
        return m;
    }
}
