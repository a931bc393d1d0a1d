namespace Brarato.Game.Tests;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client;
using Brarato.Game.Common;
using Brarato.Game.Sim;

/// <summary>
/// The hull skin audited against the ship it was built from:
///
///   · no exposed face without a cover, no cover on an open face, nothing double-covered.
///   · no piece inside a module or a keep-out cell, and none blocking an opening.
///   · no two pieces occupying one cell, and no missing pieces.
/// </summary>
public static partial class HullSkinTests
{
    static Blueprint Layout(params (string Id, int X, int Y, int Z)[] mods)
    {
        var bp = new Blueprint { Id = Guid.NewGuid(), Name = "hulltest" };
        foreach (var (id, x, y, z) in mods) bp.Add(id, new Int3(x, y, z), 0);
        return bp;
    }

    /// <summary>An asymmetric pile: bridge forward and high, two engines aft, a cannon pair
    /// topside, a pressure cabin off one flank. No symmetry for faces to hide in.</summary>
    public static Blueprint Irregular()
    {
        var bp = Layout(
            ("corridor", 0, 0, 0), ("corridor", 0, 0, 1), ("corridor", 0, 0, 2),
            ("corridor", 1, 0, 2), ("corridor", 2, 0, 2), ("corridor", -1, 0, 1),
            ("cockpit", 0, 0, -2), ("command_bridge", 1, 0, -2), ("cargo_bay", 1, 0, 0),
            ("structure_block_s", 3, 1, 2),
            ("engine_main_s", 2, 0, 3), ("engine_main_s", 0, 0, 3),
            ("cannon_s", 0, 1, 1), ("structure_block_s", -1, 0, 2),
            ("airlock", -2, 0, 1), ("structure_block_m", -2, -2, 0));
        return bp;
    }

    /// <summary>A ship grown from the starter: pick a random occupied cell, a random direction,
    /// a random small module, add it if its cells are free.</summary>
    public static Blueprint Grown(int n, int seed)
    {
        // Cloned so the shared content blueprint is never changed by the growth.
        var bp = GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint.Clone();
        var rng = new Random(seed);
        string[] kinds = { "structure_block_s", "corridor", "cargo_container", "armor_plate_light",
                           "reactor_s", "battery", "structure_block_m" };
        // The occupied-cell set is maintained as we add rather than rescanned per candidate.
        var occupied = new System.Collections.Generic.HashSet<Int3>(
            new ShipGrid(bp.Modules, GameData.Modules).Modules.Values.SelectMany(m => m.Cells));
        // n counts the starter's own modules as well. The cap of 20000 attempts ends the loop when
        // a crowded ship can no longer reach n.
        for (int k = 0; bp.Modules.Count < n && k < 20000; k++)
        {
            // Draws an index into the set's enumeration order. The seed fixes the draws, so growth
            // is repeatable for as long as that order is stable.
            var c = occupied.ElementAt(rng.Next(occupied.Count));
            var d = Directions.ToInt3(Directions.All[rng.Next(6)]);
            var id = kinds[rng.Next(kinds.Length)];
            var at = c + d;
            var def = GameData.Modules.Get(id);
            var cells = ShipGrid.Resolve(new PlacedModule { ModuleId = id, Position = at }, def).Cells;
            // The cell next to c may be free while a multi-cell module still reaches into taken
            // cells, so every resolved cell is checked.
            if (cells.Any(occupied.Contains)) continue;
            bp.Add(id, at, 0);
            // The set is updated at once so later candidates see this module.
            foreach (var cl in cells) occupied.Add(cl);
        }
        return bp;
    }

    /// <summary>Builds the skin and audits it against the ship it was built from.</summary>
    static (bool Ok, string Line) Check(Blueprint bp, HullKit kit, IEnumerable<int>? alive = null)
    {
        // strict=true: these ships are sound enclosures, so every cut is an
        // assertion that our faces match the drawing's faces.
        var r = HullSkin.Build(bp, GameData.Modules, alive, kit, strict: true);

        // Cover multiplicity per (air cell, side): >1 is two pieces stacked on
        // one face. Uncovered exposed faces mean the skin is not sealed.
        var cover = new Dictionary<(Int3, Int3), int>();
        foreach (var p in r.Pieces) foreach (var f in p.Covers)
            cover[f] = cover.GetValueOrDefault(f) + 1;
        int exposedUncovered = r.Exposed.Count(e => !cover.ContainsKey(e));
        int doubled = cover.Count(kv => kv.Value > 1);
        // One cover on an open face is already a failure, even without a second one stacked on it.
        int onOpen = cover.Keys.Count(r.OpenFaces.Contains);

        // Occupancy multiplicity: two pieces in one cell, a piece inside a module,
        // in a keep-out cell, or in front of an opening.
        var occupied = new Dictionary<Int3, int>();
        foreach (var p in r.Pieces) foreach (var c in p.Occupies)
            occupied[c] = occupied.GetValueOrDefault(c) + 1;
        int inModule = occupied.Keys.Count(r.Occupied.Contains);
        // An opening is (cell, side), and the cell across it is their sum. For example,
        // ((0,0,5),(0,0,1)) needs (0,0,6) free of pieces.
        int blockingOpen = r.OpenFaces.Count(o => occupied.ContainsKey(o.Item1 + o.Item2));
        int inKeepOut = occupied.Keys.Count(r.KeepOut.Contains);
        int pairs = occupied.Count(kv => kv.Value > 1);
        string pairedWith = string.Join(",",
            occupied.Where(kv => kv.Value > 1)
                .SelectMany(kv => r.Pieces.Where(p => p.Occupies.Contains(kv.Key))
                    .Select(p => p.Name))
                .Distinct());
        // A pass needs every count at zero, including pieces the build reported missing.
        bool ok = exposedUncovered == 0 && doubled == 0 && onOpen == 0
               && inModule == 0 && inKeepOut == 0 && pairs == 0 && blockingOpen == 0
               && r.Missing == 0;
        // Kinds are sorted so the summary line reads the same from run to run.
        string mix = string.Join(" ", r.Pieces.GroupBy(p => p.Kind).OrderBy(g => g.Key)
                                      .Select(g => $"{g.Key}:{g.Count()}"));
        return (ok,
            $"{r.Pieces.Count} pieces in {r.Milliseconds:0.0} ms; " +
            $"exposed {r.Exposed.Count} uncovered {exposedUncovered} double {doubled} on-open {onOpen}; " +
            $"shaping in module {inModule} in keep-out {inKeepOut} (keep-out cells {r.KeepOut.Count}) " +
            $"overlap {pairs} ({pairedWith}) blocking an opening {blockingOpen}; " +
            $"missing pieces {r.Missing}; [{mix}]");
    }

    /// <summary>A corridor spine at z=0..5 with command_bridge at z=-2, crew_quarters at x=1 z=1,
    /// galley at x=1 z=2, briefing_room at x=-2 z=3 and storage_room at x=1 z=4; the corridor
    /// is the only internal path between them.</summary>
    public static Blueprint WindowShip()
    {
        var bp = new Blueprint { Id = Guid.Parse("e0b4c7a2-3f1d-4a6e-8c25-7d9f1b3e5a60"), Name = "window_ship" };
        for (int z = 0; z <= 5; z++) bp.Add("corridor", new Int3(0, 0, z), 0);
        bp.Add("command_bridge",  new Int3(0, 0, -2), 0);
        bp.Add("crew_quarters",   new Int3(1, 0, 1), 0);
        bp.Add("galley",          new Int3(1, 0, 2), 0);
        bp.Add("briefing_room",   new Int3(-2, 0, 3), 0);
        bp.Add("storage_room",    new Int3(1, 0, 4), 0);
        return bp;
    }

    /// <summary>A 3x3 structure box two cells high under a beveled top layer: a plain block at
    /// the top centre, a hull_slope_corner at each top corner and a structure_slope on each top
    /// edge, every slope facing outward. Keeps the hull skin's bevel derivation witnessed.
    /// </summary>
    public static Blueprint BeveledBox()
    {
        // First throws if none of the 24 rotations fits, which fails the box build.
        byte RotWhere(Func<byte, bool> ok) =>
            Enumerable.Range(0, 24).Select(r => (byte)r).First(ok);
        var bp = new Blueprint { Id = Guid.Parse("8a0f3c52-1d2e-4b7a-9c61-5e0b2f4d7a91"), Name = "beveled_box" };
        // The base is 3 by 2 by 3, 18 blocks, and the beveled layer of 9 sits at y=2.
        for (int x = -1; x <= 1; x++) for (int y = 0; y <= 1; y++) for (int z = -1; z <= 1; z++)
            bp.Add("structure_block_s", new Int3(x, y, z), 0);
        for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++)
        {
            var at = new Int3(x, 2, z);
            // The centre has x and z both zero, corners have both nonzero, and edges have exactly
            // one nonzero. A corner accepts either pairing of its sloped sides to the outer x and
            // z.
            if (x == 0 && z == 0) bp.Add("structure_block_s", at, 0);
            else if (x != 0 && z != 0)
                // upright, its two sloped sides facing the corner's outer x and z
                bp.Add("hull_slope_corner", at, RotWhere(r =>
                    (GridRotation.Rotate(r, new Int3(0, 1, 0)) == new Int3(0, 1, 0)
                     && GridRotation.Rotate(r, new Int3(-1, 0, 0)).X == x
                     && GridRotation.Rotate(r, new Int3(0, 0, -1)).Z == z)
                    || (GridRotation.Rotate(r, new Int3(0, 1, 0)) == new Int3(0, 1, 0)
                        && GridRotation.Rotate(r, new Int3(-1, 0, 0)).Z == z
                        && GridRotation.Rotate(r, new Int3(0, 0, -1)).X == x)));
            else
            {
                var outward = new Int3(x, 0, z);    // toward the outside, at its own y
                // Keeps local up as up and turns local -z to face outward. For example, x=1, z=0
                // gives (1,0,0).
                bp.Add("structure_slope", at, RotWhere(r =>
                    GridRotation.Rotate(r, new Int3(0, 1, 0)) == new Int3(0, 1, 0)
                    && GridRotation.Rotate(r, new Int3(0, 0, -1)) == outward));
            }
        }
        return bp;
    }

    /// <summary>
    /// Each walkable cell is shrunk by this much on every side. A piece flush against a room, or
    /// over it by less than this through float error, is not an intrusion.
    /// </summary>
    public const float WalkableMargin = 0.02f;

    public static (int Intruding, int Bodies,
                   Dictionary<string, int> ByKind, string First)
        WalkableIntrusions(Blueprint bp, HullKit kit)
    {
        var grid = new ShipGrid(bp.Modules, GameData.Modules);
        float cell = kit.Cell;
        var cells = new HashSet<Int3>(grid.Modules.Values.Where(m => m.Definition.Walkable)
                                                   .SelectMany(m => m.Cells));
        var r = HullSkin.Build(bp, GameData.Modules, null, kit, strict: true);
        // The intrusion test is measured against this set. A mismatch is reported as one intrusion
        // so the check fails rather than measuring against the wrong cells.
        if (!cells.SetEquals(r.Walkable))
            return (1, 0, new Dictionary<string, int> { ["walkable-set-mismatch"] = 1 },
                    "Result.Walkable differs from the grid");
        int intruding = 0, plated = 0;
        var byKind = new Dictionary<string, int>();
        string first = "";
        foreach (var p in r.Pieces)
        {
            if (HullSkinView.LocalBounds(p.Name) is not { } local) continue;
            // A piece clipped away entirely is counted as dropped and not tested. A clipped piece
            // is counted as squashed and tested with its clipped transform.
            if (HullSkinView.ClipToRooms(p.Xform, local, r.Walkable, cell) is not { } xf)
                { byKind["dropped"] = byKind.GetValueOrDefault("dropped") + 1; continue; }
            if (xf != p.Xform) byKind["squashed"] = byKind.GetValueOrDefault("squashed") + 1;
            var w = xf * local;
            // Both corners are floored. For example, with cell 2 an End.X of 4 gives hi.X 2, so
            // the next cell is scanned too. Its inset box starts past 4 and cannot be hit.
            var lo = new Int3(Mathf.FloorToInt(w.Position.X / cell),
                              Mathf.FloorToInt(w.Position.Y / cell),
                              Mathf.FloorToInt(w.Position.Z / cell));
            var hi = new Int3(Mathf.FloorToInt(w.End.X / cell),
                              Mathf.FloorToInt(w.End.Y / cell),
                              Mathf.FloorToInt(w.End.Z / cell));
            bool touches = false, hit = false;
            // The scan stops at the first hit. A piece that touches a walkable cell but misses
            // every inset box is counted as plated and not as intruding.
            for (int x = lo.X; x <= hi.X && !hit; x++)
                for (int y = lo.Y; y <= hi.Y && !hit; y++)
                    for (int z = lo.Z; z <= hi.Z && !hit; z++)
                        if (cells.Contains(new Int3(x, y, z)))
                        {
                            touches = true;
                            // the walkable cell, inset by WalkableMargin on every side
                            var cellBox = new Aabb(new Vector3(x, y, z) * cell
                                                   + Vector3.One * WalkableMargin,
                                                   Vector3.One * (cell - 2 * WalkableMargin));
                            hit = cellBox.Intersects(w);
                        }
            plated += touches ? 1 : 0;
            if (hit)
            {
                intruding++;
                byKind[p.Kind] = byKind.GetValueOrDefault(p.Kind) + 1;
                // Only the first intruding piece is described. Its origin is the unclipped one,
                // while the box is the clipped one.
                if (first.Length == 0)
                    first = $"{p.Name} at {p.Xform.Origin} aabb {w.Position}..{w.End}";
            }
        }
        return (intruding, plated, byKind, first);
    }

    /// <summary>The ship as text: one slice per y, one row per z, one character per x, then a
    /// legend of the module ids behind each character.</summary>
    public static string Layout(Blueprint bp)
    {
        var grid = new ShipGrid(bp.Modules, GameData.Modules);
        var at = new Dictionary<Int3, string>();
        foreach (var m in grid.Modules.Values)
            foreach (var c in m.Cells) at[c] = m.Definition.Id;
        var sb = new StringBuilder();
        var legend = new SortedDictionary<char, HashSet<string>>();
        // An empty ship has no cells, so Min throws.
        for (int y = at.Keys.Min(c => c.Y); y <= at.Keys.Max(c => c.Y); y++)
        {
            sb.AppendLine($"y={y}");
            for (int z = at.Keys.Min(c => c.Z); z <= at.Keys.Max(c => c.Z); z++)
            {
                sb.Append($"{z,4} ");
                for (int x = at.Keys.Min(c => c.X); x <= at.Keys.Max(c => c.X); x++)
                {
                    char ch = at.TryGetValue(new Int3(x, y, z), out var id) ? Abbrev(id) : '.';
                    if (ch != '.')
                    {
                        // One character can stand for several ids, such as corridor and
                        // corridor_ladder, or ids sharing a first letter. The legend lists all of
                        // them.
                        if (!legend.TryGetValue(ch, out var ids)) legend[ch] = ids = new HashSet<string>();
                        // ch is only other than '.' when the lookup found an id.
                        ids.Add(id!);
                    }
                    sb.Append(ch);
                }
                sb.AppendLine();
            }
        }
        sb.AppendLine(string.Join("  ", legend.Select(kv => $"{kv.Key}={string.Join("/", kv.Value)}")));
        return sb.ToString();
    }

    /// <summary>Single-character abbreviation of a module id, used by <see cref="Layout(Blueprint)"/>.</summary>
    static char Abbrev(string id)
    {
        switch (id)
        {
            case "corridor":
            case "corridor_ladder":
                return 'c';
            case "command_bridge":
                return 'B';
            case "cockpit":
                return 'K';
            case "turret_station":
                return 'T';
            case "airlock":
                return 'A';
            default:
                // Exact ids are matched before any prefix, and engine is tested before the other
                // prefixes.
                if (id.StartsWith("engine", StringComparison.Ordinal))
                    return 'E';
                break;
        }
        switch (id)
        {
            case "cooler":
                return 'o';
            case "radiator":
                return 'd';
        }
        if (id.StartsWith("thruster", StringComparison.Ordinal))
            return 'r';
        if (id.StartsWith("cannon", StringComparison.Ordinal)
            || id.StartsWith("missile", StringComparison.Ordinal)
            || id.StartsWith("laser", StringComparison.Ordinal))
            return 'W';
        if (id.StartsWith("structure", StringComparison.Ordinal))
            return 's';
        if (id.StartsWith("cargo", StringComparison.Ordinal))
            return 'g';
        if (id.StartsWith("reactor", StringComparison.Ordinal))
            return 'R';
        // The fallback is the first letter, which can coincide with a letter used above.
        return id[0];
    }
}
