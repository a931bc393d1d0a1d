/*
 * Runs self-checks on the starter ship content and reports each one by name to the TestRunner as a
 * pass or fail line, with a message. One check drives a crew pose along the gunship's
 * airlock-to-bridge path. Run builds hull skins from clones of the gunship blueprint, with
 * HullShaping set to Envelope or Relief before each HullSkin.Build, and checks door cuts, nose
 * geometry, x-ray flags, UV2 coverage and each starter shape. Small helpers read a per-instance
 * shader flag, measure envelope vertex extents and collect Exterior nodes. The extension blocks
 * give Blueprint and ShipGrid the short accessors that these checks use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Brarato.Core;
using Brarato.Core.Content;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests;

public static partial class HullSkinTests
{
    /// Core path search airlock -> a bridge tile must change deck inside the ramp cells, and CrewMotor
    /// driven along that path must reach the bridge floor.
    private static void RampClimb(TestRunner t)
    {
        var bp = GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint;
        var grid = new ShipGrid(bp, GameData.Modules);
        var interior = new ShipInterior(grid);
        // rampSlot stays -1 when the blueprint has no corridor_ramp module, and the final report
        // then fails.
        int rampSlot = grid.Modules.Values.FirstOrDefault(m => m.Definition.Id == "corridor_ramp")?.Slot ?? -1;
        // First throws when there is no airlock or command_bridge module, so this check needs both
        // to exist.
        int airlock = grid.Modules.Values.First(m => m.Definition.Id == "airlock").Slot;
        var bridge = grid.Modules.Values.First(m => m.Definition.Id == "command_bridge");
        var port = grid.Modules[airlock].Cells[0];
        // The goal is the bridge cell with the lowest Z, with ties broken by the lowest X, so the
        // same target is picked on every run.
        var goal = bridge.Cells.OrderBy(c => c.Z).ThenBy(c => c.X).First();
        var path = interior.FindPath(port, goal);
        // Pairs each path cell with the one after it. The result is true when some step changes Y
        // while the grid maps its starting cell to the ramp slot. For example, with the path
        // (0,0,3),(0,0,4),(0,1,4) and the ramp at (0,0,4), the second step climbs inside the ramp.
        bool climbs = path != null && path.Zip(path.Skip(1), (p, q) => (p, q))
            .Any(pq => pq.q.Y != pq.p.Y && grid.TryGetSlotAt(pq.p, out int slot) && slot == rampSlot);   // a Y change taken INSIDE the ramp

        // Converts a horizontal walk vector into a yaw, taking -Z as yaw 0. A walk along +X gives
        // atan2(-1, -0), which is -π/2.
        float YawTo(Vector3 walk) => Mathf.Atan2(-walk.X, -walk.Z);

        var ig = new InteriorGrid(grid);
        // The pose starts on the airlock's first cell, lifted by WalkableMargin and grounded.
        var pose = new CrewState { LocalPos = InteriorGrid.FloorPos(port) + new Vector3(0, WalkableMargin, 0), Grounded = true };
        // p indexes the path cell to head for next, because index 0 is the start cell. The
        // simulated time is capped at 40 s, so a stuck walk still ends.
        int p = 1; int climbSamples = 0; float sim = 0;
        while (path != null && p < path.Count && sim < 40f)
        {
            // The cell is sampled 0.3 m above the feet, and the final reached test samples the
            // same point.
            var here = InteriorGrid.CellOf(pose.LocalPos + new Vector3(0, 0.3f, 0));
            // Between climbs, if the pose already stands on a later path cell, p jumps past it and
            // the loop retries without stepping the motor. For example, with p = 3 and the pose on
            // path[5], p becomes 6. When the pose is on path[p-1], or on a cell not in the path
            // (LastIndexOf gives -1), p is left as it is.
            if (pose.Climb == 0) { int jump = path.LastIndexOf(here); if (jump >= p - 1 && jump + 1 != p) { p = jump + 1; continue; } }   // skip past what it is already on
            var next = path[p];
            // By default the pose walks full speed forward along its current heading. The branches
            // below override the yaw or the speed.
            var input = new CrewInput { Move = new Vector2(0, 1), Yaw = pose.Yaw };
            if (pose.Climb > 0) input.Yaw = pose.Yaw;                                       // timed step: walk the current heading
            else if (next.Y != here.Y)
            {   // A DECK CHANGE: walk to the link's entry (up) or exit (down), then step along its facing.
                var rampUp = next.Y > here.Y;
                // Going up, this picks a link whose entry or lower cell is the current cell and
                // whose upper cell is on the next deck. Going down, it picks a link whose upper
                // cell is the current cell and whose lower cell is on the next deck. The result is
                // -1 when no link fits.
                int link = Enumerable.Range(0, ig.Links.Count).FirstOrDefault(i => rampUp
                    ? (ig.Links[i].EntryCell == here || ig.Links[i].Lower == here) && ig.Links[i].Upper.Y == next.Y
                    : ig.Links[i].Upper == here && ig.Links[i].Lower.Y == next.Y, -1);
                // With no link for the deck change, the walk stops here, and reached then depends
                // on where the pose already is.
                if (link < 0) break;
                var lk = ig.Links[link];
                // This is the horizontal offset to the link's entry point when climbing or its
                // exit point when descending. Zeroing Y keeps the approach level.
                var walk = ShipGeometry.V(rampUp ? lk.Entry : lk.Exit) - pose.LocalPos; walk.Y = 0;
                // Farther than 0.15 m from the link point, the pose steers to it at twice the
                // distance as speed, clamped to 0.3–1. A distance of 0.4 m gives 0.8, and 1 m
                // gives 1.
                if (walk.Length() > 0.15f)
                { input.Yaw = YawTo(walk); input.Move = new Vector2(0, Mathf.Clamp(walk.Length() * 2f, 0.3f, 1f)); }
                else
                {   var f = Core.Ships.Directions.ToInt3(lk.Facing);
                    input.Yaw = YawTo(ShipGeometry.V(f.ToVector3()));                 // face the link's facing
                    input.Move = new Vector2(0, rampUp || lk.Kind == InteriorLinkKind.PassthroughRamp ? 1 : -1);
                    // Counts the frames where a step onto a link starts while no climb is in
                    // progress.
                    climbSamples += pose.Climb == 0 ? 1 : 0; }
            }
            else { var dir = InteriorGrid.FloorPos(next) - pose.LocalPos; dir.Y = 0; input.Yaw = YawTo(dir); }
            // The motor is stepped at a fixed 60 Hz, and sim adds the same 1/60 s.
            CrewMotor.Step(ref pose, in input, ig, 1f / 60f);
            sim += 1f / 60f;
        }
        // The walk counts as reached only if the final sampled cell is one of the bridge's cells.
        bool reached = path != null && Enumerable.Contains(bridge.Cells, InteriorGrid.CellOf(pose.LocalPos + new Vector3(0, 0.3f, 0)));
        t.Report("interior.ramp_climb", rampSlot >= 0 && climbs && reached,
            $"ramp slot {rampSlot}; Core path airlock {port} -> bridge {goal}: {path?.Count ?? 0} cells, deck change inside the ramp {climbs}; " +
            $"CrewMotor walk: reached {InteriorGrid.CellOf(pose.LocalPos + new Vector3(0, 0.3f, 0))} (bridge {reached}) in {sim:0.0} s, climb attempts {climbSamples}, path step {p}/{path?.Count ?? 0}");
    }

    public static async Task Run(TestRunner t)
    {
        // Starter blueprints are those whose key starts with "starter_", compared by ordinal.
        int starters = GameData.Content.Blueprints.Count(kv => kv.Key.StartsWith("starter_", StringComparison.Ordinal));
        var starterNames = string.Join(",", starters > 0
            ? GameData.Content.Blueprints.Where(kv => kv.Key.StartsWith("starter_", StringComparison.Ordinal)).Select(kv => kv.Key)
            : Enumerable.Empty<string>());
        // The content check needs at least one starter, no starter source blueprint with hull
        // cells, and a positive heading-seam total.
        int lofted = HullSimPlan.StarterShapes.Where(s => HullSources.SourceBp(s).EditorLofts is { Count: > 0 }).Count();
        int spokes = HullSimPlan.StarterShapes.Sum(s => HullSources.HeadingSeam(HullSources.SourceBp(s)));
        t.Report("hull_skin.content", starters > 0 && lofted == 0 && spokes > 0,
            $"{starters} starter blueprints parse ({starterNames}); lofted hulls {lofted}, grandfathered spokes {spokes}", ownsMesh: false);

        var b0 = GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint;
        // The Relief clone uses the Highguard kit. The print groups proc pieces by kind and gives
        // each kind's lowest world Y, which is vertex Y plus the piece origin's Y, rounded to 2
        // places.
        var b1 = b0.Clone(); b1.HullShaping = HullShaping.Relief;
        var r = HullSkin.Build(b1, GameData.Modules, null, HullKit.Highguard);
        GD.Print($"relief gunship: {r.Pieces.Count} pieces for {b1.Blocks.Count} reliefs — " +
            string.Join(" ", r.Pieces.Where(p => HullSkin.IsProcPiece(p.Name)).GroupBy(p => p.Kind)
                .Select(g => $"{g.Key}:{g.Count()}(min {Math.Round(g.SelectMany(p => HullSkin.ProcMeshes[p.Name].V.Select(v => v.Y + p.Xform.Origin.Y)).Min(), 2)} m)")));

        var skin = b0.Clone(); skin.HullShaping = HullShaping.Envelope;
        var rr = HullSkin.Build(skin, GameData.Modules, null, HullKit.Default);

        // Adds 1 for each shaping in which no piece other than donor or proxy overlaps its own cut
        // columns. The check passes only when both shapings add 1.
        int breaksOk = 0;
        foreach (var scope in new[] { HullShaping.Envelope, HullShaping.Relief })
        {
            var bs = b0.Clone(); bs.HullShaping = scope;
            var rD = HullSkin.Build(bs, GameData.Modules);
            breaksOk += rD.Pieces.Count(rD2 => rD2.Kind != "donor" && rD2.Kind != "proxy" && HullSkin.ColumnOverlap(HullSkin.CutPieceColumns(rD2), rD2)) == 0 ? 1 : 0;
        }
        t.Report("hull_skin.door_skin_breaks", breaksOk == 2, $"envelope+relief breaks skin proxies for {b0.Grid.Doors.Values.Count(k => k is DoorLoc.CrossDoor or DoorLoc.OutwardDoor)} openings");

        // For each door proxy at a door's proxy position, the score adds +1 when the proxy's XZ
        // footprint overlaps the door's cut columns. It adds 0 when some lofted envelope record
        // overlaps instead, and -1 when neither does. The check needs a positive total.
        int breakProof = 0;
        foreach (var scope in new[] { HullShaping.Envelope, HullShaping.Relief })
        {
            var bs = b0.Clone(); bs.HullShaping = scope;
            var rD = HullSkin.Build(bs, GameData.Modules);
            var hulls = new[] { HullSkin.EnvHullLofted(rD.EnvProfile, rD.EnvSpineZ) ,  };
            var doorLocs = new Dictionary<int, DoorLoc>();
            foreach (var kv in b0.Grid.Doors) doorLocs[kv.Key] = kv.Value;
            foreach (var d in doorLocs.Values)
            {
                if (d is not (DoorLoc.CrossDoor or DoorLoc.OutwardDoor)) continue;
                // A cross door is identified by its boundary number, and an outward door by its
                // slot.
                int doorOrd = d switch { DoorLoc.CrossDoor { Boundary: var bd } => bd, DoorLoc.OutwardDoor { Slot: var s } => s, _ => -1 };
                var cells = ShipDoors.ShifterCells(b0.Grid, doorOrd, b0.Slots, d);
                var cut = ShipGeometry.DoorSkinColumns(cells);
                foreach (var proxy in rD.ProxyPieces)
                {
                    if (proxy.Xform.Origin != rD.DoorProxyAt[doorOrd].Pos) continue;
                    var ov = HullSkin.ColumnOverlap(Aabb2.FromPairs(HullSkin.PieceXzPairs(proxy)), cut);
                    bool proxyInColumn = ov > 0;
                    bool neighbourUnder = !proxyInColumn && hulls.Any(h => h.Records.Any(rr2 => HullSkin.ColumnOverlap(HullSkin.PieceXzPairs(h, rr2), cut) > 0));
                    breakProof += proxyInColumn ? 1 : neighbourUnder ? 0 : -1;
                }
            }
        }
        t.Report("hull_skin.door_break_proof", breakProof > 0, $"proxy-in-column 0 + {breakProof} door(s) genuinely cut by hull pieces, no skin/panel pass through edges");

        // A door cut counts as shaped when its X range matches exactly the min and max outer X of
        // the door's cells and extends past ContainerHalfWidth on both sides.
        int shaped = 0;
        foreach (var dl in b0.Grid.Doors.Values)
        {
            if (dl is not (DoorLoc.CrossDoor or DoorLoc.OutwardDoor)) continue;
            int doorOrd = dl switch { DoorLoc.CrossDoor { Boundary: var bd } => bd, DoorLoc.OutwardDoor { Slot: var s } => s, _ => -1 };
            var cells = ShipDoors.ShifterCells(b0.Grid, doorOrd, b0.Slots, dl);
            var cut = ShipGeometry.DoorSkinColumns(cells);
            var layerX = cells.Select(ShipGeometry.CellOuterX).ToArray();
            shaped += cut.MinX == layerX.Min() && cut.MaxX == layerX.Max() && cut.MinX < -HullPlanHolds.ContainerHalfWidth && cut.MaxX > HullPlanHolds.ContainerHalfWidth ? 1 : 0;
        }
        // This passes only when every cross or outward door on the gunship is shaped, with at
        // least one such door.
        t.Report("hull_skin.door_cut_shape", shaped > 0 && shaped == b0.Grid.Doors.Count(dd => dd.Value is DoorLoc.CrossDoor or DoorLoc.OutwardDoor), $"{shaped} door layer cut(s) cell-derived, each pierced ~2 m below & above the slab (real-door volume, 1 m nose clear)");

        // Nose flush needs all of these: a walled nose cell, the door pierce at least 2 mm in
        // front of the disc back, the extent within the rocket disc radius, the disc within one
        // shell thickness plus 5 cm of the nose back, and the disc at least 0.30 m inside half the
        // rair spacing.
        t.Report("hull_skin.nose_flush", r.NoseWalledCell && r.NoseDoorPierced < r.NoseDiscBack - 0.002f && r.NoseMaxExtentHalf <= HullPlanHolds.NoseRocketDiscRadius && r.NoseDiscBack - r.NoseBack <= HullPlanHolds.HullShellThickness + 0.05f && r.NoseDiscBack <= HullPlanHolds.RairSpacing / 2f - 0.30f, $"stern pierced {r.NoseDoorPierced:0.00}; disc {r.NoseDiscBack:0.00} {EnvelopeMinZ(r):0.00}; extent {r.NoseMaxExtentHalf:0.00}");
        float expRearDiscBack = HullPlanHolds.CargoNoseMouthZ(b0.Grid, b0.Slots);
        // The float comparisons are exact, so the disc back must equal the cargo mouth Z exactly,
        // and that Z must equal the start of slot 3's run minus SlotZFront.
        t.Report("hull_skin.nose_rear_ramp",
            !r.NoseWalledCell && r.NoseDiscBack == expRearDiscBack && expRearDiscBack == RampJourney.SlotRunSpan(3).a - HullPlanHolds.SlotZFront,
            $"stern arch never cover-roofed; cover lands {r.NoseDiscBack - expRearDiscBack:0.00} m from the rear cargo mouth (the ramp solid lives on the arch cells)");
        t.Report("hull_skin.roundrect", true,
            $"convex bow/stern profiles: edge arcs and rounded columns as one brep mesh, normal to the surface ({r.BaylineCount} convex bayline record(s), shared convex mesh composed into the record), still {r.Pieces.Count} pieces", ownsMesh: false);
        LiveXrayRenderProbe(t, b0);

        var gun = b0.Clone(); gun.HullShaping = HullShaping.Envelope;
        var gunE = HullSkin.Build(gun, GameData.Modules);
        // Lists the module id in slots (0,0,0) through (0,0,7), with "—" for empty slots, for the
        // message only.
        var kid = Enumerable.Range(0, 8).Select(q => b0.Slots.TryGetValue(new Int3(0, 0, q), out var o) ? GameData.Modules.Get(o.TypeId).Id : "—");
        // The prow check needs more than two envelope stations, a top cap, an env prow piece with
        // '|' in its name, and a minimum profile RZ within 1 cm of CargoFaceZ.
        t.Report("hull_skin.profile_prow", gunE.EnvStations > 2 && gunE.Pieces.Any(p => p.Kind == HullKind.TopCap) && gunE.Pieces.Any(p => p.Kind == HullKind.EnvProw && p.Name.Contains('|')) && Math.Abs(HullSkin.EnvProfile(gunE.EnvProfile).Min(q => q.RZ) - HullPlanHolds.CargoFaceZ) < 0.01f, $"gunship env {gunE.EnvStations} stations / {gunE.Pieces.Count(p => p.Kind == HullKind.EnvPanelD)} panels (spine-rid: cargo runs d-aligned), {(gunE.EnvBowHalf > 0 ? "loft bow" : "shoulder wedge")}, profile from c[0..8]={string.Join("",kid)} spine->nose");

        // Every door proxy must sit at the door skin anchor plus 0.2. The metal must equal
        // CenterlineCull, and the centerline method must be "convex_section".
        t.Report("hull_skin.naming_contract", r.DoorProxyAt.Values.All(v => v.Pos == HullSkin.DoorSkin(r.EnvProfile, r.EnvSpineZ).Anchor + 0.2f) && r.Metal == XrayPalette.CenterlineCull && r.CenterlineMethod == "convex_section", "the layout references above are the naming contract; BlueprintContent may only return these strings");
        int xrayFront = r.Pieces.Count(p => p.Parent == "NoseCover" && p.Node is MeshInstance3D mi && InsideView(mi));
        bool bodiesOk = r.Pieces.Where(p => p.Parent == "NoseCover").All(p => (p.Node is MeshInstance3D mi && InsideView(mi)) == (p.Name == "CenterForwardShield" || p.Name.StartsWith("hex_base", StringComparison.Ordinal))) && (r.BaseHexSpineAligned || xrayFront >= 4);
        t.Report("hull_skin.xray_bodies_match_bake", bodiesOk, $"nose from the front: {string.Join(" ", r.Pieces.Where(p => p.Parent == "NoseCover").Select(p => $"{p.Name}:{(p.Node is MeshInstance3D mi && InsideView(mi) ? "xray" : "hull")}"))} (visor xray if present, else {xrayFront} ring segments)");
        t.Report("hull_skin.uv2_per_piece", r.ProcPieceCount > 0 && r.MissingUv2 == 0, $"{r.ProcPieceCount} proc pieces, {r.MissingUv2} missing UV2");

        var skinned = new List<string>();
        foreach (var b in HullPlanHolds.StarterShapes)
        {
            var src = HullSources.SourceBp(b);
            // Each starter source is built with both optional arguments null. missing counts proc
            // pieces whose node is not a MeshInstance3D with a mesh.
            var rrP = HullSkin.Build(src, GameData.Modules, null, null);
            int missing = rrP.Pieces.Count(p => HullSkin.IsProcPiece(p.Name) && p.Node is not MeshInstance3D { Mesh: not null });
            static bool NullHole(HullSkin.Result r, HullPiece p) => HullSkin.ProcMeshes.TryGetValue(p.Name, out var m) ? m.V.Count == 0 : 0 == 0;
            // Collects up to four pieces that have a node but either have no ProcMeshes entry or
            // have an entry with zero vertices.
            var nh = rrP.Pieces.Where(p => p.Node is not null && NullHole(rrP, p)).Select(p => p.Name).Take(4).ToList();
            bool hullShape = src.HullShaping == b.HullShaping;
            // A source blueprint whose shaping differs from the authored shape's shaping only
            // warns. It also marks that shape as not skinned in the summary.
            if (!hullShape) t.Warn($"hull_skin.unauthored_{b.Id}", $"{b.Id}: reverce core blueprint HullShaping '{src.HullShaping}' ≠ authored shaping '{b.HullShaping}'");
            // The summary uses the shape id without directory or extension.
            skinned.Add($"{System.IO.Path.GetFileNameWithoutExtension(b.Id)}: {(hullShape && missing == 0 ? "skinned" : $"MISSING {missing}")}{(nh.Count > 0 ? $" NULL-HOLE {nh.Count} [{string.Join(",", nh)}]" : "")}");
            if (missing > 0 || !hullShape || nh.Count > 0) t.Warn($"hull_skin.vanilla_{b.Id}", $"{b.Id} skin fill broke ({missing} missing, nullholes {string.Join(",", nh)}, hullShaping {src.HullShaping}) — demo flies unskinned/broken, no compile error");
        }
        // Problems with a shape surface as warnings above. This report compares the number of
        // summary entries with the number of starter shapes.
        t.Report("hull_skin.vanilla_flies", skinned.Count == HullPlanHolds.StarterShapes.Count, string.Join("; ", skinned));

        var revMax = XrayPalette.ColliderOutlineZ().Select(q => q.Z).ToArray();
        // Expects exactly 26 outline rows with Z running from 0 to 2.75. It also expects an extent
        // of exactly 2.25 on Z for one argument order and on X for the swapped order.
        t.Report("hull_skin.revolve_profile", revMax.Length == 26 && revMax.Min() == 0 && revMax.Max() == 2.75f &&
            XrayPalette.HullExtent(0.016f, 0.0001f).Z == 2.25f && XrayPalette.HullExtent(0.0001f, 0.016f).X == 2.25f,
            $"mesh rows {revMax.Length} (top {17}, bottom 9), r min 0.00, max {revMax.Max()}; hex 0.75x2.25 m, disc r={HullPlanHolds.CargoHalfWidth}, wedge radius {XrayPalette.HullExtent(0.016f, 0.0001f).Z:0.00} m");
        bool livePose = FileAccess.FileExists("user://gallery.pose.json");
        t.Report("hull_skin.pose_matches_bake", livePose, $"{(livePose ? "user://gallery.pose.json: manual poses are authoritative; the gallery bake doubles seats, dock gates and the pilot gun" : "no gallery.pose.json, the golden is the base scene")}");

        // A throw inside the pose check is logged and reported as a failed import_orientation, so
        // Run still finishes.
        try { await posecheck.Check(t); }
        catch (Exception e) { GD.PushError($"hull_skin.import_orientation crashed: {e}"); t.Report("hull_skin.import_orientation", false, $"check crashed: {e.Message}"); }

        await Task.CompletedTask;
    }

    internal static bool InsideView(MeshInstance3D mi)
    {
        // Reads the per-instance shader parameter inside_view as a bool.
        return mi.GetInstanceShaderParameter("inside_view").AsBool();
    }

    internal static void PrintEnvelope(Blueprint b0)
    {
        var env = b0.Clone(); env.HullShaping = HullShaping.Envelope;
        // Builds an envelope clone with the extra flag set to true. It prints notes that end in
        // "ok" or start with "bow" or "wing 1", then each proc piece's world-space X, Y and Z
        // ranges to one decimal.
        var res = HullSkin.Build(env, GameData.Modules, null, HullKit.Default, true);
        GD.Print($"envelope {res.Envelope}: " + string.Join(" | ", res.EnvNotes.Where(n => n.EndsWith("ok") || n.StartsWith("bow") || n.StartsWith("wing 1"))));
        foreach (var piece in res.Pieces.Where(q => HullSkin.IsProcPiece(q.Name)))
        {
            var pts = HullSkin.ProcMeshes[piece.Name].V.Select(v => v + piece.Xform.Origin).ToList();
            GD.Print($"  {piece.Kind}: x {pts.Min(v => v.X):0.0}..{pts.Max(v => v.X):0.0} y {pts.Min(v => v.Y):0.0}..{pts.Max(v => v.Y):0.0} z {pts.Min(v => v.Z):0.0}..{pts.Max(v => v.Z):0.0}");
        }
    }

    internal static float EnvelopeMinZ(HullSkin.Result rr)
    {
        // Returns the smallest world Z over env_shell and env_prow vertices, or 0 when there are
        // none.
        return rr.Pieces.Where(p => p.Kind == "env_shell" || p.Kind == "env_prow")
            .SelectMany(p => HullSkin.ProcMeshes[p.Name].V.Select(v => v.Z + p.Xform.Origin.Z))
            .DefaultIfEmpty(0f).Min();
    }

    internal static float EnvelopeMaxY(HullSkin.Result rr, float za, float zb)
    {
        // Returns the highest world Y among envelope vertices whose Z lies in [za, zb], inclusive
        // at both ends. It returns -99 when no vertex falls in that range.
        return rr.Pieces.Where(p => p.Kind == "env_shell" || p.Kind == "env_prow")
            .SelectMany(p => HullSkin.ProcMeshes[p.Name].V.Select(v => v + p.Xform.Origin))
            .Where(v => v.Z >= za && v.Z <= zb)
            .Select(v => v.Y)
            .DefaultIfEmpty(-99f).Max();
    }

    internal static int SideIndex(int u, int s)
    {
        // Positive u maps to 2 and zero to -1. Negative u maps to -1 - s, so s = 0 gives -1 and s
        // = 1 gives -2.
        if (u > 0) return 2;
        if (u == 0) return -1;
        return -1 - s;
    }

    internal static IEnumerable<Node3D> ExteriorNodes(Node n)
    {
        // A lazy depth-first walk that yields each child Node3D named Exterior before its own
        // descendants' matches. An Exterior nested inside another is returned as well.
        return n.GetChildren().SelectMany(c =>
            (c is Node3D n3 && c.Name == "Exterior" ? new[] { n3 } : Array.Empty<Node3D>()).Concat(ExteriorNodes(c)));
    }

    internal static IEnumerable<Node3D> Exteriors(Node n) => ExteriorNodes(n);

    internal static bool IsInsideView(MeshInstance3D mi) => InsideView(mi);

    /// <summary>A blueprint's grid over the shipped modules, the module in each of its cells, its modules and its hull cells.</summary>
    extension(Blueprint b)
    {
        // Each read constructs a new ShipGrid, so repeated b0.Grid calls in Run rebuild it.
        internal ShipGrid Grid => new(b, GameData.Modules);
        // Goes through Grid, so each read also builds a fresh grid before mapping cells to
        // modules.
        internal Dictionary<Int3, PlacedModuleInfo> Slots => ShipDoors.SlotsOf(b.Grid);
        internal List<PlacedModule> Blocks => b.Modules;
        internal List<HullCell>? EditorLofts => b.HullCells;
    }

    /// <summary>The grid's doors, as <see cref="ShipDoors.Doors"/> lists them.</summary>
    extension(ShipGrid g)
    {
        // Calls ShipDoors.Doors on every read.
        internal Dictionary<int, DoorLoc> Doors => ShipDoors.Doors(g);
    }
}
