/*
 * Checks the hull cosmetics on a Delta-shaped clone of the starter bastion blueprint, in two
 * stages. Shell builds the hull skin for a blueprint and returns its world bounds, shell panel
 * count, hash, the number of shell triangles whose centroid sits inside a walkable cell, and the
 * build time; the tuning cases are compared against the untuned build. The second stage casts 24
 * rays at the shell to place details plus their mirror copies, rebuilds the details view with one
 * module's slot left out, compares skin draw calls with and without zone paint, and counts decal
 * labels on a live ShipVisual. Each stage ends in a t.Report call.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;
using Environment = System.Environment;

namespace Brarato.Game.Tests;

/// <summary>
/// The hull's cosmetic layer: the shape tuning moves the shell and stays deterministic,
/// the decals show on a live ship, zone paint costs no extra draw calls, and the details
/// are cast onto the shell, mirrored, drawn as one merged mesh, and hidden with their module.
/// </summary>
public static class HullCosmeticsTests
{
    public static async Task Run(TestRunner t, HullKit kit)
    {
        float C = kit.Cell;
        Blueprint bastion = GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint.Clone();
        // Pinning the shaping and clearing any tuning gives every case below the same baseline.
        bastion.HullShaping = HullShaping.Delta;
        bastion.HullTuning = null;

        // --- 1. Shape: applied, deterministic, and reflected in the shell -----------
        (Aabb box, int shellPanels, ulong hash, int triInRooms, double buildMs) Shell(Blueprint bp)
        {
            var sw = Stopwatch.GetTimestamp();
            var r = HullSkin.Build(bp, GameData.Modules, null, kit);
            double ms = Stopwatch.GetElapsedTime(sw).TotalMilliseconds;
            Aabb boundsI = default;
            bool boundsSet = false;
            int triHits = 0;
            // Only these piece kinds count as shell for bounds and room intrusion.
            foreach (var p in r.Pieces.Where(p => p.Kind is "env_shell" or "env_prow" or "env_super"))
            {
                var verts = HullSkin.ProcMeshes[p.Name].V;
                for (int i = 0; i < verts.Count; i++)
                {
                    var w = p.Xform * verts[i];
                    // The first vertex seeds a zero-size box; each later vertex grows it.
                    boundsI = boundsSet ? boundsI.Expand(w) : new Aabb(w, Vector3.Zero);
                    boundsSet = true;
                    // The vertices are read as consecutive triangles, so each triangle is handled
                    // once, at its third vertex, using the two before it.
                    if (i % 3 != 2) continue;
                    // A triangle reaching into a walkable cell would clip the interior.
                    Vector3 cm = (p.Xform * verts[i - 2] + p.Xform * verts[i - 1] + p.Xform * verts[i]) / 3f / C;
                    // Dividing by C gives cell coordinates; f is the centroid's position inside
                    // its cell, and the smallest of f and 1 - f times C is the world distance to
                    // the nearest cell face. A hit counts only when that exceeds 0.05, so faces
                    // lying on a cell boundary do not count: with C = 2 and f.Y = 0.02 the
                    // distance is 0.04 and nothing is counted.
                    var cell = new Int3(Mathf.FloorToInt(cm.X), Mathf.FloorToInt(cm.Y), Mathf.FloorToInt(cm.Z));
                    var f = cm - new Vector3(cell.X, cell.Y, cell.Z);
                    if (r.Walkable.Contains(cell) && Mathf.Min(Mathf.Min(Mathf.Min(f.X, 1 - f.X), Mathf.Min(f.Y, 1 - f.Y)), Mathf.Min(f.Z, 1 - f.Z)) * C > 0.05f) triHits++;
                }
            }
            return (boundsI, r.ShellPanels, r.Hash(), triHits, ms);
        }

        Blueprint Tuned(HullTuningSpec s)
        {
            Blueprint tuned = bastion.Clone();
            tuned.HullTuning = s;
            return tuned;
        }

        var b0 = Shell(bastion);
        // cold JIT skews the single sample: measure the build three times, keep the average
        double t0Avg = Enumerable.Range(0, 3).Average(_ => Shell(bastion).buildMs);

        // The default spec must hash the same as no tuning at all.
        var d0 = Shell(Tuned(HullTuningSpec.Default));
        var prow = Shell(Tuned(new HullTuningSpec { Prow = 2.5f }));
        var shortProw = Shell(Tuned(new HullTuningSpec { Prow = 0.3f }));
        var flat = Shell(Tuned(new HullTuningSpec { Panels = 0f }));
        var panels = Shell(Tuned(new HullTuningSpec { Panels = 2f }));
        var taller = Shell(Tuned(new HullTuningSpec { Step = 2f }));
        var blunt = Shell(Tuned(new HullTuningSpec { Taper = 0f }));
        var chamfer = Shell(Tuned(new HullTuningSpec { Chamfer = .2f }));
        var spec = new HullTuningSpec { Chamfer = 1.6f, Prow = 2.5f, Taper = 2.5f, Panels = 2f, Step = 2f };
        Blueprint extreme = Tuned(spec);
        var ext = Shell(extreme);
        double tcAvg = Enumerable.Range(0, 3).Average(_ => Shell(extreme).buildMs);
        // reversed module order: same shell, same hash
        Blueprint reversed = extreme.Clone(); reversed.Modules.Reverse();
        bool sameOrder = Shell(reversed).hash == ext.hash;
        // This is a total across the tuned cases, so one intruding triangle anywhere fails the
        // report.
        int maxTriInRooms = new[] { prow, shortProw, panels, taller, blunt, chamfer, ext }.Sum(s => s.triInRooms);

        // A longer prow must push the front (minimum Z) out by more than 1, a short prow pull it
        // in by more than 0.3; zero panels must remove every shell panel; chamfer and taper must
        // change the hash.
        t.Report("hull.tuning",
            d0.hash == b0.hash && prow.box.Position.Z < b0.box.Position.Z - 1 && shortProw.box.Position.Z > b0.box.Position.Z + 0.3f &&
            flat.shellPanels == 0 && panels.shellPanels > b0.shellPanels && taller.box.End.Y >= b0.box.End.Y && chamfer.hash != b0.hash &&
            blunt.hash != b0.hash && maxTriInRooms == 0 && sameOrder && b0.triInRooms == 0,
            $"default spec identical {d0.hash == b0.hash}; prow front z {b0.box.Position.Z:0.0} -> " +
            $"{prow.box.Position.Z:0.0} (x2.5) / {shortProw.box.Position.Z:0.0} (x0.3); panels {b0.shellPanels} -> {flat.shellPanels} (0) / {panels.shellPanels} (2); " +
            $"top {b0.box.End.Y:0.00} -> {taller.box.End.Y:0.00} (step 2); blunt width {b0.box.Size.X:0.0} -> {blunt.box.Size.X:0.0}; " +
            $"triangles in rooms {maxTriInRooms}; deterministic {sameOrder}; bastion shell rebuild {t0Avg:0.0} ms default / {tcAvg:0.0} ms extreme");

        // --- 2. Details: cast onto the shell, mirrored, drawn, and hidden with their module ---
        var bp = HullSkin.Build(bastion, GameData.Modules, null, kit);
        var aabb = ShipGeometry.Bounds(bastion, GameData.Modules);
        // DetectTwoC times C is halved to give the X of the mirror plane; with DetectTwoC = 7 and
        // C = 1 the plane sits at 3.5.
        float mid = (BlueprintSymmetry.DetectTwoC(bastion, GameData.Modules) * C) / 2f;

        var details = new List<HullDetail>();
        int hits = 0, rays = 0;
        var sw = Stopwatch.GetTimestamp();
        var kinds = System.Enum.GetValues<HullDetailKind>();
        for (int i = 0; i < 24; i++)
        {
            // every third ray comes in from the side, the rest come down from above
            float f = (i + 0.5f) / 24f;
            // Rays 0, 3, ..., 21 come from the side, 8 of the 24.
            bool wall = i % 3 == 0;
            // Side rays start 20 past the ship's width to the right of the plane and aim left; top
            // rays start 0.9 right of the plane, 20 above the top, and aim down. f spreads both
            // kinds over the centres of 24 equal slices along Z.
            Vector3 origin = wall
                ? new Vector3(mid + aabb.Size.X + 20f, aabb.Position.Y + 0.4f * aabb.Size.Y, aabb.Position.Z + f * aabb.Size.Z)
                : new Vector3(mid + 0.9f, aabb.End.Y + 20f, aabb.Position.Z + f * aabb.Size.Z);
            rays++;
            if (!HullSkinView.Raycast(bp, origin, wall ? Vector3.Left : Vector3.Down, 400f, out Vector3 pos, out Vector3 n)) continue;
            hits++;
            var d = new HullDetail { Kind = kinds[i % kinds.Length], X = pos.X, Y = pos.Y, Z = pos.Z,
                NX = n.X, NY = n.Y, NZ = n.Z, Spin = 15f * i, Scale = 0.5f + 0.0625f * i };
            details.Add(d);
            details.Add(d.MirrorX(BlueprintSymmetry.DetectTwoC(bastion, GameData.Modules), C));   // mirrored to the other side
        }
        // Average time per ray, misses included.
        double rayMs = Stopwatch.GetElapsedTime(sw).TotalMilliseconds / rays;

        var painted = bastion.Clone();
        painted.HullDetails = details;
        painted.HullPaint = HullPaintSpec.Default with { Zones = HullPaintZones.Trim | HullPaintZones.Windows, Secondary = "#3A3D42", DecalName = "TEST", HullNumber = "07" };

        var view = new HullDetailsView();
        t.AddChild(view);
        view.Build(painted, GameData.Modules, null, ShipVisual.PaintOf(painted.HullPaint, painted, GameData.Modules));
        int drawn = view.Counts.Values.Sum();
        int kindsUsed = view.Counts.Count;
        int surfaces = view.DrawSurfaces;
        bool perKind = Enumerable.OfType<MeshInstance3D>(view.GetChildren()).Count() == 1 &&   // one merged mesh
                       surfaces <= 2 + view.Counts.GetValueOrDefault(HullDetailKind.HullNumber);  // + the number labels
        var slots = HullDetailsView.CellSlots(painted, GameData.Modules);
        // The slot that the first detail anchors to; a negative result fails the vanish check.
        int slot = HullDetailsView.AnchorSlot(details[0], slots);
        // Counts every detail, mirror copies included, that anchors to that same slot.
        int onSlot = details.Count(d => HullDetailsView.AnchorSlot(d.Sanitized(), slots) == slot);
        // Rebuilds with a slot set that leaves out that slot; the vanish check expects exactly
        // those details hidden and all the others still drawn.
        view.Build(painted, GameData.Modules, painted.Modules.Select(m => m.Slot).Where(s => s != slot).ToHashSet(), HullPaint.Default);
        bool vanish = view.Hidden == onSlot && view.Counts.Values.Sum() == drawn - onSlot && slot >= 0;

        var sv = new HullSkinView();
        t.AddChild(sv);
        sv.Apply(bp, bp.Exposed);
        // The same skin is applied with and without zone paint so the two draw-call counts can be
        // compared; they must be equal.
        int callsPlain = sv.DrawCalls;
        sv.Paint = ShipVisual.PaintOf(painted.HullPaint, painted, GameData.Modules);
        sv.Apply(bp, bp.Exposed);
        int callsZoned = sv.DrawCalls;

        // The decals on a live ship's shell.
        var ship = new ShipVisual { SkinSync = true };
        t.AddChild(ship);
        ship.Build(painted, GameData.Modules, null, false);
        await t.Frame();
        await t.Frame();
        int decals = ship.DecalCount;
        string decalInfo = string.Join(", ", ship.FindChildren("decal_*", "Label3D", true, false).Cast<Label3D>().Select(l => $"{l.Text}@{l.Position.X:0.0}/{l.Position.Y:0.0}/{l.Position.Z:0.0}"));
        ship.QueueFree();
        await t.Frame();
        // The painted blueprint must yield exactly four decal labels.
        t.Report("hull.decals", decals == 4,
            $"{decals} decal labels: {decalInfo}");

        t.Report("hull.details",
            hits >= rays * 2 / 3 && drawn == details.Count && perKind && vanish && callsZoned == callsPlain && rayMs < 5.0,
            $"{hits}/{rays} rays hit the shell ({rayMs:0.00} ms per ray), {drawn} details of {kindsUsed} kinds " +
            $"drawn with {surfaces} draw surfaces (merged mesh + number labels), " +
            $"module {slot} lost -> {view.Hidden} hidden (expected {onSlot}); skin draw calls {callsPlain} plain / {callsZoned} zone-painted");

        view.QueueFree();
        sv.QueueFree();
    }
}
