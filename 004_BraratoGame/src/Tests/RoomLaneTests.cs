/*
 * Checks each walkable room model that has a .glb asset: a walker of radius 0.32 must reach every
 * doorway slot, and no sizeable floor pocket may be shut off by props. Run goes through the module
 * definitions, calls Check for each room, gathers the failures into one report, and adds a
 * detailed report for crew_quarters. Check samples each deck on a 0.05 m grid. It marks samples
 * clear of the walls, the diagonal plane and the prop boxes (through Touches), then flood-fills
 * the connected regions. Door markers from DoorMarkers are matched to regions, and checks run on
 * connectivity and on stray pockets. Check returns the first error it finds.
 */
using System.Linq;
using Godot;
using Brarato.Core.Ships;
using Brarato.Game.Sim;
using Brarato.Game.Common;

namespace Brarato.Game.Tests;

/// <summary>
/// Walkability contract for every walkable room: the deploy walker (r=0.32) must be able
/// to reach every doorway slot, and every floor pocket the walker reaches is a cell —
/// no walking through props. Catches props floating into lanes.
/// </summary>
public static class RoomLaneTests
{
    /// <summary>
    /// Step is the sampling pitch. C is both the spacing between decks and the edge length of a
    /// floor cell.
    /// </summary>
    const float Step = 0.05f, C = 2.5f;
    const float WalkerRadius = 0.32f;
    // doorway flush tubes and stair/ladder tops are height transitions, not cell occupants
    static bool Skip(string id) => id == "corridor_ramp" || id.Contains("ladder") || id.Contains("stairs");

    public static void Run(TestRunner t)
    {
        int count = 0; var bad = new System.Collections.Generic.List<string>();
        // Sorting by Id keeps the failure list in a stable order from run to run.
        foreach (var def in GameData.Modules.All.Where(d => d.Walkable && !Skip(d.Id)).OrderBy(d => d.Id))
        {
            // A room with no model asset is skipped and is not counted.
            if (!Godot.ResourceLoader.Exists($"res://assets/modules/{def.Id}.glb")) continue;
            count++;
            var err = Check(def, out var info);
            if (err != null) bad.Add($"{def.Id}: {err}");
            if (def.Id == "crew_quarters")
                t.Report("interior.lanes.crew_quarters", err == null, err == null ? info : err);
        }
        // The test fails if any room failed or if five or fewer rooms were checked, so a mostly
        // missing asset set also fails.
        t.Report("interior.lanes", bad.Count == 0 && count > 5,
            $"{count} walkable room models; walker r={WalkerRadius} reaches every door slot and " +
            $"every cell between the prop colliders" +
            (bad.Count > 0 ? " | BLOCKED: " + string.Join(" | ", bad) : ""));
    }

    /// <summary>
    /// A box only counts if it reaches above feet + 0.3 and starts below feet + 1.7. It then
    /// touches if the nearest point of its XZ footprint is closer than the radius. Example: feet at
    /// x = 1.0 and a box spanning x 1.2 to 2.0 within the z range give dx = -0.2, and 0.04 &lt;
    /// 0.1024, so it touches.
    /// </summary>
    static bool Touches(Godot.Aabb b, Vector3 feet)
    {
        // feet 0.3 above deck, head 0.1 under the 1.8 m walker height
        if (feet.Y + 0.3f > b.End.Y || feet.Y + 1.8f - 0.1f < b.Position.Y) return false;
        float dx = feet.X - Mathf.Clamp(feet.X, b.Position.X, b.End.X);
        float dz = feet.Z - Mathf.Clamp(feet.Z, b.Position.Z, b.End.Z);
        return dx * dx + dz * dz < WalkerRadius * WalkerRadius;
    }

    /// <summary>
    /// Reads the packed scene state without creating an instance. It stores each node's local
    /// transform by path, then composes those transforms from the top of the path down for every
    /// node whose name starts with DOOR_.
    /// </summary>
    static System.Collections.Generic.List<(string id, Vector3 pos)> DoorMarkers(string moduleId)
    {
        var res = new System.Collections.Generic.List<(string, Vector3)>();
        var s = ResourceLoader.Load<PackedScene>($"res://assets/modules/{moduleId}.glb")?.GetState();
        if (s == null) return res;
        var xforms = new System.Collections.Generic.Dictionary<string, Transform3D>();
        // Index 0 is the scene root, so its own transform is never applied.
        for (int n = 1; n < s.GetNodeCount(); n++)
        {
            // Removes the leading "./" so that paths join as "A/B".
            var np = s.GetNodePath(n).ToString().TrimStart('.', '/');
            var st = Transform3D.Identity;
            for (int p = 0; p < s.GetNodePropertyCount(n); p++)
                if (s.GetNodePropertyName(n, p) == "transform") st = s.GetNodePropertyValue(n, p).AsTransform3D();
            xforms[np] = st;
        }
        foreach (var name in xforms.Keys)
        {
            var parts = name.Split('/');
            if (!parts[^1].StartsWith("DOOR_", System.StringComparison.Ordinal)) continue;
            var world = Transform3D.Identity;
            // Parents are applied first: "A", then "A/B", and so on. A missing ancestor counts as
            // identity.
            for (int k = 1; k <= parts.Length; k++)
                world *= xforms.GetValueOrDefault(string.Join('/', parts[..k]), Transform3D.Identity);
            res.Add((parts[^1], world.Origin));
        }
        return res;
    }

    static string Check(ModuleDefinition def, out string info)
    {
        var boxes  = RoomColliders.Of(def.Id);
        var diag   = RoomColliders.DiagPlane(def.Id);
        var ext    = ShipGeometry.Extents(def);
        // Example: an extent of 5.0 m gives 100 samples along that axis.
        int cx = (int)Mathf.Round(ext.X / Step), cz = (int)Mathf.Round(ext.Z / Step);
        info = $"{boxes.Length} prop boxes: " + string.Join(" ", boxes.Select(b =>
            $"[{b.Position.X:0.00},{b.Position.Y:0.00},{b.Position.Z:0.00} +{b.Size.X:0.00}x{b.Size.Y:0.00}x{b.Size.Z:0.00}]"));
        var passage = def.EffectivePassageFaces & ~def.NoHatchFaces;
        var doors = DoorMarkers(def.Id);

        for (int deck = 0; deck < def.Size.Y; deck++)
        {
            // A deck's floor height is the bottom of the extents plus deck × 2.5 m.
            float y = -ext.Y / 2f + deck * C;
            // grid of occupants: margin-inset bbox + diag side inset
            var occ = new bool[cx, cz];
            // Samples are cell centres, so i = 0 lies at -ext.X/2 + 0.025.
            Vector3 At(int i, int k) => new(-ext.X / 2 + (i + 0.5f) * Step, y, -ext.Z / 2 + (k + 0.5f) * Step);
            for (int i = 0; i < cx; i++)
            for (int k = 0; k < cz; k++)
            {
                var p = At(i, k);
                // The walker circle must fit inside the walls inset by its radius, and must sit at
                // least one radius on the positive side of the diagonal plane.
                bool free = Mathf.Abs(p.X) <= ext.X / 2 - WalkerRadius
                         && Mathf.Abs(p.Z) <= ext.Z / 2 - WalkerRadius
                         && (diag == null || p.Dot(RoomColliders.DiagNormal) - diag.Value >= WalkerRadius);
                occ[i, k] = free && !boxes.Any(b => Touches(b, p));
            }
            // flood-fill walker-reachable floor cells on this deck
            var region = new int[cx, cz];
            // Region IDs start at 1, so 0 marks an occupied or unvisited sample.
            int n = 0, main = 0;
            for (int i = 0; i < cx; i++)
            for (int k = 0; k < cz; k++)
            {
                if (!occ[i, k] || region[i, k] != 0) continue;
                n++;
                var q = new System.Collections.Generic.Queue<(int, int)>();
                q.Enqueue((i, k)); region[i, k] = n;
                while (q.Count > 0)
                {
                    var (a, b) = q.Dequeue();
                    // Only the four orthogonal neighbours are joined, so samples that touch only
                    // at a corner stay in separate regions.
                    foreach (var (da, db) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                    {
                        int ai = a + da, bi = b + db;
                        if (ai < 0 || ai >= cx || bi < 0 || bi >= cz || !occ[ai, bi] || region[ai, bi] != 0) continue;
                        region[ai, bi] = n; q.Enqueue((ai, bi));
                    }
                }
            }
            // hatch markers on this deck → nearest floor cell; its pocket is "reachable"
            var hubCells = doors
                .Where(d => Mathf.Abs(d.pos.Y - y) < 0.6f && System.Enum.TryParse<Direction>(d.id.Split('_')[1], out var dir)
                            && (passage & Directions.ToMask(dir)) != 0)
                .Select(d =>
                {
                    // The direction comes from the second segment of the marker name, and the
                    // filter above has already made sure it parses. Any value that is not Left,
                    // Right or Forward maps to Back.
                    var dir = System.Enum.Parse<Direction>(d.id.Split('_')[1])
                              switch { Direction.Left => Vector3.Left, Direction.Right => Vector3.Right,
                                       Direction.Forward => Vector3.Forward, _ => Vector3.Back };
                    // The probe is moved 0.37 m along the direction vector, a little more than the
                    // walker radius, and dropped onto the deck height.
                    var p = d.pos + dir * 0.37f; p.Y = y;
                    // A slot on the cut-off side of the diagonal is dropped rather than reported
                    // as blocked.
                    if (diag != null && p.Dot(RoomColliders.DiagNormal) - diag.Value < WalkerRadius) return (id: (string)null, cell: 0);
                    // The cast truncates, and the clamp sends points outside the grid to the edge
                    // samples.
                    int i = System.Math.Clamp((int)((p.X + ext.X / 2) / Step), 0, cx - 1);
                    int k = System.Math.Clamp((int)((p.Z + ext.Z / 2) / Step), 0, cz - 1);
                    return (id: $"{d.id}@deck{deck}", cell: occ[i, k] ? region[i, k] : 0);
                }).Where(x => x.id != null).ToList();
            // Find returns a default tuple with a null id when every slot has a region.
            var stuck = hubCells.Find(x => x.cell == 0);
            if (stuck.id != null) return $"door slot {stuck.id} blocked by a prop; {info}";
            // the first door slot's pocket is the main region; every other slot must share it
            main = hubCells.Count > 0 ? hubCells[0].cell : 0;
            // Every slot must share the region of the first slot.
            if (hubCells.Any(x => x.cell != main))
                return $"door slots not connected ({string.Join(", ", hubCells.Select(x => $"{x.id}=c{x.cell}"))}); {info}";
            // every cell between props must be walker-reachable: each 2.5 m floor cell with free floor
            // needs at least 0.25 m² of it inside the main region
            if (main == 0) continue; // deck has no doors (fully enclosed room)
            // Each 2.5 m cell covers 50 × 50 samples. 0.25 m² equals 100 samples.
            for (int i = 0; i < def.Size.X; i++)
            for (int k = 0; k < def.Size.Z; k++)
            {
                int free = 0, inMain = 0;
                // Bounds are also capped at cx and cz in case the extents round down.
                for (int ci = (int)(i * C / Step); ci < (int)((i + 1) * C / Step) && ci < cx; ci++)
                for (int ck = (int)(k * C / Step); ck < (int)((k + 1) * C / Step) && ck < cz; ck++)
                {
                    free += occ[ci, ck] ? 1 : 0;
                    inMain += occ[ci, ck] && region[ci, ck] == main ? 1 : 0;
                }
                // A cell with any free floor fails unless at least 100 of its samples lie in the
                // main region. This is true even when all of its free floor is reachable.
                if (free > 0 && inMain * Step * Step < 0.25f)
                    return $"cell ({i},{deck},{k}) unreachable (reachable {inMain * Step * Step:0.00} m² of {free * Step * Step:0.00} m² free); {info}";
            }
            // every other free floor patch larger than 0.35 m² is sealed off behind props or walls
            for (int r = 1; r <= n; r++)
            {
                if (r == main) continue;
                // Counts the samples of region r by scanning the whole grid. Pockets of 0.35 m²
                // (140 samples) or less are tolerated.
                int m = 0; foreach (var rv in region) m += rv == r ? 1 : 0;
                if (m * Step * Step > 0.35f) return $"sealed-off floor pocket {m * Step * Step:0.00} m² on deck {deck}; {info}";
            }
        }
        // Null means every deck passed.
        return null;
    }
}
