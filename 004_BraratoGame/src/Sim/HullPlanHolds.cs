using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;

namespace Brarato.Game.Sim;

/// <summary>
/// The measures the hull plan holds the skin to: the starter ships' shapes, the cargo hold's
/// widths and mouth, and the nose cover's reach, all taken from the module catalogue and the
/// skin's own constants.
/// </summary>
public static class HullPlanHolds
{
    /// <summary>A starter ship as authored: its content id and hull shaping.</summary>
    public sealed record StarterShape(string Id, HullShaping HullShaping);

    /// <summary>Every starter blueprint in the content, by id.</summary>
    public static IReadOnlyList<StarterShape> StarterShapes =>
        GameData.Content.Blueprints.Where(kv => kv.Key.StartsWith("starter_", StringComparison.Ordinal))
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new StarterShape(kv.Key, kv.Value.Blueprint.HullShaping)).ToList();

    /// <summary>Z of the front face of slot row 0.</summary>
    public const float SlotZFront = 0f;

    /// <summary>Half the width of a cargo container.</summary>
    public static float ContainerHalfWidth => HalfWidth("cargo_container");

    /// <summary>Half the width of the cargo bay.</summary>
    public static float CargoHalfWidth => HalfWidth("cargo_bay");

    /// <summary>Distance of the cargo bay's front face ahead of its back face (negative).</summary>
    public static float CargoFaceZ =>
        GameData.Modules.TryGet("cargo_bay", out var def) ? -def.Size.Z * GameData.Modules.CellSize : -ShipGeometry.Cell;

    /// <summary>The shell's standoff from the cells it wraps.</summary>
    public static float HullShellThickness => HullSkin.ShellStandoff;

    /// <summary>The nose cover's disc spans the cargo bay.</summary>
    public static float NoseRocketDiscRadius => CargoHalfWidth;

    /// <summary>The cargo rails run along both sides of a container.</summary>
    public static float RairSpacing => 2f * ContainerHalfWidth;

    /// <summary>
    /// Z of the rear face of the ship's rearmost cargo module (its mouth) from the front of slot
    /// row 0; <see cref="SlotZFront"/> for a ship without cargo.
    /// </summary>
    public static float CargoNoseMouthZ(ShipGrid grid, IReadOnlyDictionary<Int3, PlacedModuleInfo> slots)
    {
        var cargo = slots.Where(kv => kv.Value.Definition.Id.StartsWith("cargo", StringComparison.Ordinal)).Select(kv => kv.Key).ToList();
        if (cargo.Count == 0) return SlotZFront;
        return (cargo.Max(c => c.Z) + 1) * grid.Catalog.CellSize - SlotZFront;
    }

    static float HalfWidth(string id) =>
        GameData.Modules.TryGet(id, out var def) ? def.Size.X * GameData.Modules.CellSize / 2f : ShipGeometry.Cell / 2f;
}

/// <summary>The starter ships' shapes, as <see cref="HullPlanHolds.StarterShapes"/> lists them.</summary>
public static class HullSimPlan
{
    public static IReadOnlyList<HullPlanHolds.StarterShape> StarterShapes => HullPlanHolds.StarterShapes;
}
