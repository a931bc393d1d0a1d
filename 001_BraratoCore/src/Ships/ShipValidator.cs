/*
 * Runs static checks on a ship blueprint against a module catalog and gathers errors and warnings
 * into a ValidationReport. Validate builds one ShipGrid and reports the problems found while
 * building it. It hands face, room and decor checks to private helpers and computes ShipStats once
 * for the size, power, thrust, heat and torque checks. Reachability warnings use Pods and
 * UnreachableDecks, which are also public. The report counts as valid only when no Error-severity
 * issue was added; warnings never change that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Brarato.Core.Ships;
using CrewStationRole = Brarato.Core.Ships.CrewStation;

namespace Brarato.Core.Ships;

// Static checks for a blueprint. Errors make the blueprint invalid; warnings
// are reported but do not.
public static class ShipValidator
{
    /// <summary>
    /// How many cells past each front-facing weapon cell IsArcBlocked scans along the weapon's
    /// forward axis.
    /// </summary>
    public const int ArcCheckCells = 12;
    /// <summary>
    /// Share of per-axis torque authority that forward-thrust residual torque may reach before
    /// ExceedsAuthority trips the thrust_torque warning.
    /// </summary>
    public const float TorqueWarningRatio = 0.5f;

    // Build-time findings and stats share one grid build.
    public static ValidationReport Validate(Blueprint blueprint, ModuleCatalog catalog)
    {
        // Issues keep the order in which the checks below run. Warn never attaches cells, only
        // slots.
        var issues = new List<ValidationIssue>();
        void Error(string code, string msg, IReadOnlyList<int>? slots = null, IReadOnlyList<Int3>? cells = null) =>
            issues.Add(new ValidationIssue(IssueSeverity.Error, code, msg, slots, cells));
        void Warn(string code, string msg, IReadOnlyList<int>? slots = null) =>
            issues.Add(new ValidationIssue(IssueSeverity.Warning, code, msg, slots, null));

        // With no modules the method returns at once with one "empty" error and ShipStats.Empty,
        // and no grid is built.
        if (blueprint.Modules.Count == 0)
        {
            Error("empty", "Blueprint has no modules.");
            return new ValidationReport(false, issues, ShipStats.Empty);
        }

        // Building the grid records unknown modules, bad rotations, duplicate slots and overlaps
        // instead of throwing, and these are reported first. An overlap names both slots involved.
        ShipGrid? grid = new ShipGrid(blueprint, catalog);
        foreach (var pm in grid.UnknownModules)
            Error("unknown_module", $"Unknown module '{pm.ModuleId}'.", slots: new[] { pm.Slot });
        foreach (var pm in grid.InvalidRotations)
            Error("invalid_rotation", $"Rotation {pm.Rotation} is not 0..23.", slots: new[] { pm.Slot });
        foreach (int slot in grid.DuplicateSlots)
            Error("duplicate_slot", $"Slot {slot} is used twice.", slots: new[] { slot });
        foreach ((int a, int b, Int3 cell) in grid.Overlaps)
            Error("overlap", $"Modules overlap at {cell}.", slots: new[] { a, b });
        // This compares the raw blueprint count, so unknown or duplicate entries count toward the
        // limit.
        if (blueprint.Modules.Count > catalog.MaxModules)
            Error("too_many_modules", $"{blueprint.Modules.Count} modules exceed the limit of {catalog.MaxModules}.");

        RoomIssues(grid, Error);
        // DecorIssues takes three-argument delegates, so these lambdas adapt Error (dropping
        // cells) and Warn.
        DecorIssues(blueprint, grid, (c, m, s) => Error(c, m, slots: s), (c, m, s) => Warn(c, m, s));

        // Rooms extended through joins: report the extra cells once per room.
        foreach (RoomInfo room in grid.Rooms.Rooms)
        {
            // These are the room's slots that are joined extensions. The warning needs the room
            // type to be in the catalog. With two joined slots the text reads "<name> +2 cells"
            // and then either the per-cell bonus or "more space, no stat bonus" when the bonus
            // text is empty.
            List<int> joined = room.Slots.Where(grid.Rooms.JoinedExtensions.Contains).ToList();
            if (joined.Count > 0 && grid.Catalog.TryGet(room.Type, out ModuleDefinition def))
                Warn("room_extension_bonus",
                    def.Name + " +" + joined.Count + " cell" + (joined.Count == 1 ? "" : "s") +
                    (def.RoomCellBonus?.ToString().Any() == true
                        ? $": {def.RoomCellBonus} per cell."
                        : ": more space, no stat bonus."), joined);
        }

        // Only modules placed in the grid are checked, sorted by slot so the issue order stays
        // stable.
        foreach (PlacedModuleInfo pm in grid.Modules.Values.OrderBy(m => m.Slot))
            if (!pm.Definition.IsRotationAllowed(pm.Rotation))
                Error("rotation_not_allowed",
                    $"{pm.Definition.Name} (slot {pm.Slot}) cannot use rotation {pm.Rotation} ({pm.Definition.AllowedRotations}).",
                    slots: new[] { pm.Slot });

        var stats = ShipStatsCalculator.Compute(grid);
        if (grid.Modules.Count > 0)
        {
            // Bounds are inclusive, hence the +1. BoundsMin (0,0,0) and BoundsMax (4,2,9) give
            // 5x3x10, and any one axis over its limit is an error.
            Int3 size = stats.BoundsMax - stats.BoundsMin + Int3.One;
            Int3 max = catalog.MaxBounds;
            if (size.X > max.X || size.Y > max.Y || size.Z > max.Z)
                Error("too_large", $"Ship is {size.X}x{size.Y}x{size.Z} cells; the limit is {max.X}x{max.Y}x{max.Z}.");
        }

        var modules = grid.Modules.Values.OrderBy(m => m.Slot).ToList();
        // The largest connected part counts as the main structure. Every slot in the other parts
        // is attached to the single error. On a size tie, the first largest part in Components
        // order wins.
        List<List<int>> components = grid.Components(grid.Modules.Keys);
        if (components.Count > 1)
        {
            List<int> main = components.OrderByDescending(c => c.Count).First();
            Error("disconnected", $"Structure has {components.Count} disconnected parts.",
                components.Where(c => c != main).SelectMany(c => c).ToList());
        }
        if (!modules.Any(m => m.Definition.IsPilotStation))
            Error("no_pilot_station", "No pilot station (cockpit or bridge).");
        // The deficit is checked only when something generates power, so a ship with no source
        // gets one error, not two.
        if (stats.PowerGen <= 0f)
            Error("no_power_source", "No reactor or generator.");
        else if (stats.PowerUse > stats.PowerGen)
            Error("power_deficit", $"Power use {stats.PowerUse:0.#} exceeds generation {stats.PowerGen:0.#}.");
        if (stats.TotalThrust <= 0f)
            Error("zero_thrust", "Ship has no engines or thrusters.");

        // A crew station is reachable when its walkable region holds any module marked Entry. An
        // unreachable pilot station is an error. Other unreachable stations become warnings: pods
        // first with a short message, then the rest with their slot number.
        var unreachable = new List<PlacedModuleInfo>();
        foreach (PlacedModuleInfo pm in modules.Where(m => m.Definition.CrewStation != CrewStationRole.None))
        {
            HashSet<int> region = grid.WalkableRegion(pm.Slot);
            bool reachable = region.Any(s => grid.Modules[s].Definition.Entry);
            if (reachable) continue;
            if (pm.Definition.IsPilotStation)
                Error("unreachable_crew_station", $"{pm.Definition.Name} (slot {pm.Slot}) cannot be reached from an airlock or entry hatch.", slots: new[] { pm.Slot });
            else
                unreachable.Add(pm);
        }
        HashSet<int> pods = Pods(grid);
        foreach (PlacedModuleInfo pm in unreachable.Where(s => pods.Contains(s.Slot)))
            Warn("unreachable_crew_station", pm.Definition.Name + " not reachable: add a ladder corridor or ramp.", new[] { pm.Slot });
        foreach (PlacedModuleInfo pm in unreachable.Where(s => !pods.Contains(s.Slot)))
            Warn("unreachable_crew_station", $"{pm.Definition.Name} (slot {pm.Slot}) cannot be reached from an airlock or entry hatch (add a ladder corridor or ramp).", new[] { pm.Slot });

        // Deck numbers come from UnreachableDecks as 1-based ranks.
        foreach ((int deck, List<int> slots) in UnreachableDecks(grid))
            Warn("deck_unreachable", $"Deck {deck} not reachable: add a ladder corridor or ramp.", slots);

        if (stats.HeatGen > stats.HeatDissipation)
            Warn("heat_deficit", $"Heat generation {stats.HeatGen:0.#} exceeds dissipation {stats.HeatDissipation:0.#}.");
        // Checked only when some thrust exists, so a ship with no engines is not also reported
        // here.
        if (stats.TotalThrust > 0f && stats.Thrust(Direction.NegZ) <= 0f)
            Warn("no_forward_thrust", "No thrust toward the ship's forward (-Z) axis.");

        List<PlacedModuleInfo> forwardEngines = modules
            .Where(m => m.Definition.IsDirectionalThruster && m.Forward == Direction.NegZ).ToList();
        // Exactly one forward-facing directional thruster triggers this; none or several do not.
        // The power-source check below follows the same rule.
        if (forwardEngines.Count == 1)
            Warn("no_redundancy", "Only one forward engine: losing it strands the ship.", new[] { forwardEngines[0].Slot });
        List<PlacedModuleInfo> powerSources = modules.Where(m => m.Definition.PowerGen > 0f).ToList();
        if (powerSources.Count == 1)
            Warn("no_redundancy", "Only one power source: losing it blacks out the ship.", new[] { powerSources[0].Slot });

        foreach (PlacedModuleInfo w in modules.Where(m => m.Definition.WeaponId != null))
            if (IsArcBlocked(grid, w, out int blocker))
                Warn("weapon_arc_blocked", $"{w.Definition.Name} (slot {w.Slot}) fires into slot {blocker}.", new[] { w.Slot, blocker });

        // Residual torque from forward thrust, indexed by the Direction value. It is checked only
        // when forward thrust is positive.
        Vector3 residual = stats.ThrustTorque[(int)Direction.NegZ];
        if (stats.Thrust(Direction.NegZ) > 0f && ExceedsAuthority(residual, stats.TorqueAuthority))
            Warn("thrust_torque", $"Center of mass is off the thrust line: {residual.Length():0} N·m residual torque vs authority {stats.TorqueAuthority}.");

        return new ValidationReport(!issues.Any(i => i.Severity == IssueSeverity.Error), issues, stats);
    }

    // Decks of walkable modules not reachable from an entry point.
    public static List<(int Deck, List<int> Slots)> UnreachableDecks(ShipGrid grid)
    {
        // Crew stations count as walkable even when their definition is not Walkable.
        var walkable = grid.Modules.Values
            .Where(m => m.Definition.Walkable || m.Definition.CrewStation != CrewStationRole.None)
            .ToList();
        // Pods are left out unless they are themselves an entry point.
        HashSet<int> pods = Pods(grid);
        walkable = walkable.Where(m => !pods.Contains(m.Slot) || m.Definition.Entry).ToList();
        List<PlacedModuleInfo> entries = walkable.Where(m => m.Definition.Entry).ToList();
        // Without any entry point no deck is reported at all.
        if (entries.Count == 0) return new List<(int, List<int>)>();

        // The union of the walkable regions reached from every entry.
        var reachable = new HashSet<int>(entries.SelectMany(e => grid.WalkableRegion(e.Slot)));
        // A module's deck is the lowest Y among its cells. Groups are sorted by Y, so the reported
        // number is the rank among occupied levels, not Y itself: modules at Y -1, 0 and 3 form
        // decks 1, 2 and 3.
        var components = walkable
            .Select(m => (Deck: m.Cells.Min(c => c.Y), m.Slot))
            .GroupBy(x => x.Deck).OrderBy(g => g.Key).ToList();

        var result = new List<(int, List<int>)>();
        for (int i = 0; i < components.Count; i++)
        {
            List<int> slots = components[i].Select(x => x.Slot).Distinct().OrderBy(s => s).ToList();
            // A deck is reported only when none of its slots is reachable; a deck that is partly
            // reachable is not.
            if (!slots.Any(reachable.Contains))
                result.Add((i + 1, slots));
        }
        return result;
    }

    // Crew stations (other than pilot stations) whose same-level interior
    // neighbours all belong to the station itself.
    public static HashSet<int> Pods(ShipGrid grid)
    {
        // A station is a pod when every same-level interior neighbour of each of its cells lies in
        // its own slot. A neighbour with no module fails the test. A station whose cells have no
        // such neighbours counts as a pod.
        var interior = new ShipInterior(grid);
        var pods = new HashSet<int>();
        foreach (PlacedModuleInfo m in grid.Modules.Values.Where(m =>
            m.Definition.CrewStation != CrewStationRole.None && !m.Definition.IsPilotStation))
            if (m.Cells.All(c => interior.Neighbors(c)
                .Where(n => n.Y == c.Y)
                .All(n => grid.TryGetSlotAt(n, out int s) && s == m.Slot)))
                pods.Add(m.Slot);
        return pods;
    }

    // True when the residual torque on any axis exceeds TorqueWarningRatio of
    // the authority on that axis, with 1 N·m of slack.
    private static bool ExceedsAuthority(Vector3 tau, Vector3 authority) =>
        Math.Abs(tau.X) > TorqueWarningRatio * authority.X + 1f ||
        Math.Abs(tau.Y) > TorqueWarningRatio * authority.Y + 1f ||
        Math.Abs(tau.Z) > TorqueWarningRatio * authority.Z + 1f;

    // Along the forward axis from each weapon cell whose front is not its own
    // module: another module within ArcCheckCells cells blocks the arc.
    public static bool IsArcBlocked(ShipGrid grid, PlacedModuleInfo weapon, out int blockerSlot)
    {
        // Unit step along the weapon's forward direction.
        Int3 step = Directions.ToInt3(weapon.Forward);
        foreach (Int3 cell in weapon.Cells)
        {
            // Cells whose next forward cell belongs to the weapon itself are skipped, so only
            // front cells scan. For a two-cell weapon facing -Z, only the frontmost cell is
            // checked.
            if (grid.TryGetSlotAt(cell + step, out int imm) && imm == weapon.Slot)
                continue;
            // Distances 1 to ArcCheckCells. The first cell that holds a different module is the
            // blocker, and cells of the weapon itself are passed over.
            for (int d = 1; d <= ArcCheckCells; d++)
                if (grid.TryGetSlotAt(cell + step * d, out int slot) && slot != weapon.Slot)
                {
                    blockerSlot = slot;
                    return true;
                }
        }
        // -1 means no blocker was found.
        blockerSlot = -1;
        return false;
    }

    // Joins and face overrides that no longer fit the layout, and rooms over
    // their size limit.
    private static void RoomIssues(ShipGrid grid, Action<string, string, IReadOnlyList<int>?, IReadOnlyList<Int3>?> error)
    {
        // Joins are checked as Open faces; face overrides are checked in their own mode.
        foreach (RoomJoin r in grid.Joins) ReportFace("invalid_join", r.Cell, r.Face, FaceMode.Open);
        foreach (FaceOverride f in grid.FaceOverrides) ReportFace("invalid_face_override", f.Cell, f.Face, f.Mode);
        // The room size limit applies only when the definition's RoomMaxCells is positive.
        foreach (RoomInfo room in grid.Rooms.Rooms)
            if (grid.Catalog.TryGet(room.Type, out ModuleDefinition d) &&
                d.RoomMaxCells > 0 && room.Cells.Count > d.RoomMaxCells)
                error("room_too_large", $"{d.Name} has {room.Cells.Count} cells; the limit is {d.RoomMaxCells}.", room.Slots, null);

        void ReportFace(string code, Int3 cell, Direction d, FaceMode mode)
        {
            // A null result means the face is fine. Otherwise a and b are the modules on each side
            // of the face, either of which may be null.
            if (FaceEdits.Problem(grid, cell, d, mode, out PlacedModuleInfo? a, out PlacedModuleInfo? b) is not { } problem)
                return;
            // Null and repeated slots are dropped, so a face inside one module lists that slot
            // once.
            var slots = new[] { a?.Slot, b?.Slot }.OfType<int>().Distinct().ToList();
            string what = mode switch
            {
                FaceMode.Door => "Door setting",
                FaceMode.Wall => "Wall setting",
                _ => "Connection",
            };
            string msg;
            // The first matching case picks the message: a missing door frame, a face between two
            // different modules, a face inside one module, one side empty, or both sides empty.
            if (problem == "no door slot" && a != null && b != null)
                msg = $"Door between {a.Definition.Name} and {b.Definition.Name}: no door frame on this side.";
            else if (a != null && b != null && a.Slot != b.Slot)
                msg = $"{what} between {a.Definition.Name} and {b.Definition.Name} no longer connects two rooms.";
            else if (a != null && b != null)
                msg = what + " inside " + a.Definition.Name + " has no effect.";
            else if ((a ?? b) is { } side)
                msg = what + " next to " + side.Definition.Name + " no longer connects two rooms (the other side was moved or removed).";
            else
                msg = what + " on an empty spot (both rooms were moved or removed).";
            // The marked cells are the edited cell and its neighbour across the face.
            error(code, msg, slots.Count > 0 ? slots : null, new Int3[] { cell, cell + Directions.ToInt3(d) });
        }
    }

    // Decor over the count limits is an error; decor out of place is a warning.
    private static void DecorIssues(Blueprint bp, ShipGrid grid, Action<string, string, IReadOnlyList<int>?> error, Action<string, string, IReadOnlyList<int>?> warn)
    {
        // A null list counts as zero. Any one count over its limit gives a single error and skips
        // the placement checks.
        if ((bp.Props?.Count ?? 0) > 192 ||
            (bp.Windows?.Count ?? 0) > 256 ||
            (bp.RoomLighting?.Count ?? 0) > 64)
        {
            error("too_much_decor", "Room decor over the limit (192 props, 256 windows, 64 room lights).", null);
            return;
        }
        List<PropIssue> problems = RoomDecor.CheckAll(bp, grid);
        // The count covers every misplaced prop, but only the first problem's reason is quoted.
        int whyCount = problems.Count(i => i != PropIssue.Ok);
        if (whyCount > 0)
            warn("decor_blocked", $"{whyCount} decor prop{(whyCount == 1 ? "" : "s")} out of place: {RoomDecor.Reason(problems.First(i => i != PropIssue.Ok))}", null);
    }
}
