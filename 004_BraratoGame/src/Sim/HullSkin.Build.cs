/*
 * Builds a ship's hull skin from a blueprint. Modules are resolved onto a cell grid, and the
 * resulting occupancy, walkable cells, keep-out cells, open faces and exposed faces are filled
 * into a Result. Kit pieces are then placed in passes: frames, panels, windows, single face
 * pieces, collars, face plates, edge trims and corner trims. The `exposed` map and the `used` set
 * are shared between passes, so panel tiling must run before the single-face pass, and
 * `structuralCover` must be filled before face plating. Every placement goes through the local
 * Place helper. Optional shaping, section, shell or envelope passes follow, then a census and an
 * optional strict coverage check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brarato.Core;
using Brarato.Core.Ships;
using Godot;

namespace Brarato.Game.Sim;

public static partial class HullSkin
{
    /// <summary>
    /// A null aliveSlots keeps every module, and a null kit falls back to the default kit. With
    /// strict set, the build throws if any placed piece covers a face the ship does not expose.
    /// </summary>
    public static Result Build(Blueprint bp, ModuleCatalog cat, IEnumerable<int> aliveSlots = null, HullKit kit = null, bool shaping = true,
        bool includeWindows = true, bool strict = false)
    {
        // Start timestamp for Result.Milliseconds, which covers the whole build including the
        // shaping and shell passes.
        long t0 = Stopwatch.GetTimestamp();
        // Every tuned step of this build (shaping, sections, shell) reads this ship's hull tuning.
        _tune = bp.HullTuning?.Clamped();
        // No kit given means the game's own kit file.
        kit ??= HullKit.Default;
        // A null set means every module counts as alive, and `lost` then stays empty.
        var alive = aliveSlots == null ? null : new HashSet<int>(aliveSlots);
        var grid = new ShipGrid(bp.Modules, cat, null, null);
        // C is the world size of one cell and h is half of it; h pushes a piece from a cell centre
        // out to the face it sits on.
        float C = kit.Cell;
        float h = C / 2;
        var mods = new List<Mod>();
        var occ = new Dictionary<Int3, Mod>();
        // Modules are taken in slot order, so when two modules list the same cell the later slot
        // overwrites it in occ.
        foreach (var info in grid.Modules.Values.OrderBy(m => m.Slot))
        {
            if (alive != null && !alive.Contains(info.Slot)) continue;
            // Lo and Hi are in cell units, while Center is in world units. Example: Min (2,0,0),
            // size (2,1,1), C 4 gives Lo (2,0,0), Hi (4,1,1) and Center (12,2,2).
            Vector3 min = V(info.Min), max = min + V(info.RotatedSize);
            var mod = new Mod
            {
                Info = info, Rule = ShapeRule(kit, info.Definition), Lo = min, Hi = max,
                Center = (min + max) * 0.5f * C,
                R = new Basis(ShipGeometry.Q(GridRotation.ToQuaternion((int)info.Rotation))),
            };
            mods.Add(mod);
            foreach (var c in info.Cells) occ[c] = mod;
        }

        // The cells of modules left out of aliveSlots: the holes lost modules leave, which no piece is keyed to.
        var lost = new HashSet<Int3>(grid.Modules.Values.Where(m => alive != null && !alive.Contains(m.Slot)).SelectMany(m => m.Cells));
        var r = new Result();
        foreach (var (c, mod) in occ)
        {
            r.Occupied.Add(c);
            // Walkable cells come from each owning module's definition, counted after the
            // overwrites above.
            if (mod.Info.Definition.Walkable) r.Walkable.Add(c);
        }
        // With no alive modules the Result holds only empty sets and no pieces.
        if (mods.Count == 0) return r;

        foreach (var mod in mods)
        {
            foreach (JsonNode k in mod.Rule.KeepOut)
            {
                // A "cells" entry lists module-local cells that are rotated and offset from Lo;
                // any other type is treated as a directional region swept over nearby cells.
                string type = k["type"].GetValue<string>();
                if (type == "cells")
                    foreach (JsonNode c in k["cells"].AsArray()) r.KeepOut.Add(I(mod.Lo + mod.R * Arr(c)));
                else
                {
                    // The origin is given relative to the module centre and is rotated with the
                    // module.
                    Vector3 origin = mod.Center + mod.R * Arr(k["origin"]);
                    // Cones use "dir"; every other type uses "up" with its "radius" as reach and a
                    // fixed 89° half-angle.
                    Vector3 a = mod.R * Arr(k[type == "cone" ? "dir" : "up"]);
                    Vector3 dir = a.Normalized();
                    float length = type == "cone" ? (float)k["length"].GetValue<double>() : (float)k["radius"].GetValue<double>();
                    float angle = Mathf.DegToRad(type == "cone" ? (float)k["angleDeg"].GetValue<double>() : 89f);
                    // Half-width of the search cube in cells. Example: length 10 and C 4 give 2+2
                    // = 4, so a 9×9×9 block of cells is tested.
                    int radius = (int)(length / C) + 2;
                    Int3 cell = new(Mathf.FloorToInt(origin.X / C), Mathf.FloorToInt(origin.Y / C), Mathf.FloorToInt(origin.Z / C));
                    var own = new HashSet<Int3>(mod.Info.Cells);
                    for (int x = -radius; x <= radius; x++)
                        for (int y = -radius; y <= radius; y++)
                            for (int z = -radius; z <= radius; z++)
                            {
                                var candidate = new Int3(cell.X + x, cell.Y + y, cell.Z + z);
                                // A module's own cells are never keep-out for it.
                                if (own.Contains(candidate)) continue;
                                var point = (V(candidate) + Vector3.One * 0.5f) * C - origin;
                                float dist = point.Length();
                                // A cell centre lying on the origin has no direction and is
                                // skipped, as is any cell farther than length + 1.8.
                                if (dist < 0.000001f || dist > length + 1.8f) continue;
                                // The angle is widened by atan2(1.8, dist), which shrinks with
                                // distance. At dist 10 it is about 0.178 rad, roughly 10°.
                                float halfCell = Mathf.Atan2(1.8f, dist);
                                if (point.AngleTo(dir) <= angle + halfCell) r.KeepOut.Add(candidate);
                            }
                }
            }
            // The count here only switches the rule on. For walkable entry modules, each
            // unoccupied horizontal neighbour of their cells becomes keep-out.
            if (kit.DoorApproachKeepOutCells > 0 && mod.Info.Definition.Walkable &&
                mod.Info.Definition.Entry)
                foreach (Int3 c in mod.Info.Cells)
                    foreach (Int3 n in new[]{new Int3(1,0,0),new Int3(-1,0,0),new Int3(0,0,1),new Int3(0,0,-1)})
                        if (!occ.ContainsKey(c + n)) r.KeepOut.Add(c + n);
        }
        var pieces = r.Pieces;
        // An empty neighbour of a walkable module is shape-open when the module opens toward it
        // (Circuit is false).
        foreach (var mod in mods.Where(IsWalkableModule))
            foreach (Int3 c in mod.Info.Cells)
                foreach (var d in Dirs)
                    if (!occ.ContainsKey(c + d.Item2) && !Circuit(mod, d.Item2))
                        r.ShapeOpen.Add(c + d.Item2);

        // Maps each exposed (cell, normal) face to its owning module. A face counts when its
        // neighbour is empty, or when a full-skin cell faces a shape module. Docking faces go to
        // OpenFaces instead, and only full-skin modules enter the map.
        var exposed = new Dictionary<(Int3, Int3), Mod>();
        // The coordinate sort makes the insertion order into OpenFaces and Exposed repeatable.
        foreach (var (c, mod) in occ.OrderBy(p => p.Key.X).ThenBy(p => p.Key.Y).ThenBy(p => p.Key.Z))
            foreach (var d in Dirs)
                if (!occ.ContainsKey(c + d.Item2) || mod.Rule.Skin == "full" && MilitarySurface(c, d.Item2))
                {
                    if (DockingAccess(mod, d.Item2)) r.OpenFaces.Add((c, d.Item2));
                    else if (mod.Rule.Skin == "full")
                    {
                        exposed[(c, d.Item2)] = mod;
                        r.Exposed.Add((c, d.Item2));
                    }
                }

        // Authored windows/gantry portholes (RoomDecor.cs). Only full-skin walkable
        // rooms get the openings, only on side faces no module covers.
        var windows = RoomDecor.WindowMap(bp);
        // includeWindows = false leaves every window face a plain skin face.
        if (includeWindows)
        foreach (var kv in exposed.OrderBy(p => p.Key.Item1.X).ThenBy(p => p.Key.Item1.Y)
                                  .ThenBy(p => p.Key.Item1.Z).ThenBy(p => p.Key.Item2.X)
                                  .ThenBy(p => p.Key.Item2.Z))
        {
            // Faces are walked in a fixed coordinate order, so the windows are added to the Result
            // in a repeatable order.
            var (c, d) = kv.Key;
            Mod mod = kv.Value;
            // Top and bottom faces are excluded, as are faces that are exposed only because a
            // shape module covers them; the occ check removes those.
            if (d.Y != 0 || !mod.Info.Definition.Walkable ||
                !RoomDecor.HasWindow(windows, mod.Id, c, Directions.FromInt3(d)) ||
                occ.ContainsKey(c + d)) continue;
            // A window face also marks the outside cell as shape-open.
            r.Windows.Add((c, d)); r.ShapeOpen.Add(c + d);
        }

        // Structural framing around each module's open faces.
        foreach (Mod mod in mods)
        {
            foreach (var od in mod.Rule.OpenFaces)
            {
                Direction dir = od.Key; string kind = od.Value;
                // Open faces marked "none" and modules without skin get no frame, and adapters are
                // framed only on exhaust faces.
                if (kind == "none" || mod.Rule.Skin == "none") continue;
                if (mod.Rule.Skin == "adapter" && kind != "exhaust") continue;
                Vector3 local = V(LocalAxis(mod, dir));
                // Moves from the module centre along the face axis by half the module's extent on
                // that axis. Example: axis (1,0,0), size (2,1,1) and C 4 give a dot product of 8,
                // so the point lies 4 units out.
                Vector3 outside = mod.Center + local * (Mathf.Abs(local.Dot((mod.Hi - mod.Lo) * C)) * 0.5f);
                Vector3 axis = V(Directions.ToInt3(dir)); var basis = FaceBasis(axis);
                Vector3 fixedAxis = basis.Item1, otherAxis = basis.Item2;
                Place($"hull_frame_{mod.Id}_{dir}", Frame(mod.R * fixedAxis, mod.R * axis, mod.R * otherAxis, outside), null, null, new[] { mod.Info.Cells[0] });
            }
        }

        // Faces already covered by a panel or window panel; later passes skip them so no face is
        // covered twice.
        var used = new HashSet<(Int3, Int3)>();

        // Large generic exterior plates on surviving hull faces.
        int nexp = exposed.Count;
        var counts = new Dictionary<string, int>();
        // Exposed faces are grouped by normal, and the normals are visited in a fixed order.
        foreach (var loop in exposed.Keys.GroupBy(p => p.Item2)
                                    .OrderBy(g => g.Key.X).ThenBy(g => g.Key.Y).ThenBy(g => g.Key.Z))
        {
            // axis is the index of the normal's non-zero component, and tan holds the other two
            // indices.
            Int3 n = loop.Key; int axis = n.X != 0 ? 0 : n.Y != 0 ? 1 : 2;
            int[] tan = new[] { 0, 1, 2 }.Where(i => i != axis).ToArray();
            HashSet<Int3> cs = new(loop.Where(p => IsHull(p.Item1)).Select(p => p.Item1));
            Vector3 normal = V(n); bool flat = n.Y == 0;
            var cand = cs.OrderBy(c => c.X).ThenBy(c => c.Y).ThenBy(c => c.Z).ToList();
            // Each panel size is tried in turn at every start cell, in the list order of Panels.
            // The break leaves only the orientation loop, so a start cell can receive at most one
            // panel of each size.
            foreach (var (pw, ph) in Panels)
            {
                // On side faces the panel height always runs along world Y; on top and bottom
                // faces both tangent orders are tried.
                var orients = flat ? new[] { (tan.First(i => i != 1), 1) }
                                   : new[] { (tan[0], tan[1]), (tan[1], tan[0]) };
                foreach (Int3 start in cand)
                    foreach (var (ta, tb) in orients)
                    {
                        var list = new List<Int3>();
                        for (int i = 0; i < pw; i++)
                            for (int j = 0; j < ph; j++)
                            {
                                int[] p = { start.X, start.Y, start.Z }; p[ta] += i; p[tb] += j;
                                list.Add(new(p[0], p[1], p[2]));
                            }
                        // Every cell of the rectangle must be exposed along this normal and not
                        // yet covered.
                        if (!list.All(c => cs.Contains(c) && !used.Contains((c, n)))) continue;
                        // Small panels are left out on a deterministic hash so the tiling varies.
                        if (pw * ph <= 2 && H32(new[] { start.X, start.Y, start.Z, pw, ph }) % 3 == 0)
                            continue;
                        foreach (var c in list) used.Add((c, n));
                        // Centre of the covered cells, pushed out half a cell along the normal.
                        // Example: cells (0,0,0) and (1,0,0), n (0,0,1) and C 4 give (4,2,4).
                        Vector3 at = list.Aggregate(Vector3.Zero, (s, c) => s + (V(c) + Vector3.One * 0.5f) * C) / list.Count + normal * h;
                        var t1 = new Vector3(ta == 0 ? 1 : 0, ta == 1 ? 1 : 0, ta == 2 ? 1 : 0);
                        var basis = flat ? Frame(normal.Cross(Vector3.Up), normal, Vector3.Up, at)
                                         : Frame(t1, normal, t1.Cross(normal), at);
                        uint part = H32(new[] { start.X, start.Y, start.Z, n.X, n.Y, n.Z, pw * 10 + ph });
                        // The low hash bit negates the X and Z basis columns, which turns the
                        // panel half a turn about its Y column.
                        if ((part & 1) == 1) basis.Basis = new(-basis.Basis.X, basis.Basis.Y, -basis.Basis.Z);
                        Place($"hull_panel_{pw}x{ph}", basis, list.Select(c => (c, n)).ToArray(),
                              null, list.ToArray());
                        break;
                    }
            }
        }

        foreach (var kv in exposed)
        {
            var (c, d) = kv.Key; Mod mod = kv.Value;
            // A window face that no panel has covered gets a window panel instead of a picked face
            // piece.
            if (r.Windows.Contains((c, d)) && !used.Contains((c, d)))
            {
                used.Add((c, d));
                Place("hull_window_panel", FaceFrame(V(d), (V(c) + Vector3.One * 0.5f) * C + V(d) * h, 0u),
                      new[] { (c, d) }, null, new[] { c });
                continue;
            }
            if (used.Contains((c, d))) continue;
            string kind = d.Y > 0 ? "top" : d.Y < 0 ? "bottom" : "side";
            // Exact grid hash (never float) and explicit room tags, not display names.
            uint h32 = H32(new[] { c.X, c.Y, c.Z, d.X, d.Y, d.Z });
            // Tags are the kit's per-module tags followed by the definition's tags. When no face
            // piece accepts the side and tags, the face is left bare.
            var tags = kit.ModuleTags.GetValueOrDefault(mod.Id, Array.Empty<string>())
                       .Concat(mod.Info.Definition.Tags).ToArray();
            var pool = kit.Faces.Where(f => f.Accepts(kind, tags)).ToList();
            if (pool.Count == 0) continue;
            double total = pool.Sum(f => f.Weight);
            // Weighted pick: roll is the hash modulo the rounded total weight (at least 1), and
            // the weights are subtracted in order until the remainder goes negative. Example:
            // weights 3 and 1 with h32 = 7 give roll 3, then 0 and then -1, so the second piece is
            // picked.
            double roll = h32 % (uint)Math.Max(1d, Math.Round(total)), acc = roll;
            // If no weight drives the remainder negative, the last piece in the pool is kept.
            HullPieceDef pick = pool[^1];
            foreach (var f in pool) { acc -= f.Weight; if (acc < 0) { pick = f; break; } }
            counts[pick.Name] = counts.GetValueOrDefault(pick.Name) + 1;
            Place(pick.Name, FaceFrame(V(d), (V(c) + Vector3.One * 0.5f) * C + V(d) * h, h32 >> 8), new[] { (c, d) }, null, new[] { c });
        }

        // RCS thrusters and radiators get a bespoke collar/fairing across their footprint
        // instead of square skin pieces.
        var structuralCover = new HashSet<(Int3, Int3)>();
        // Only skin-less modules with these two ids are considered, and only when the kit has the
        // piece; others are skipped without counting as missing.
        foreach (Mod mod in mods.Where(m => m.Rule.Skin == "none").OrderBy(m => m.Info.Slot))
        {
            string piece = mod.Id switch { "thruster_rcs" => "hull_rcs_collar",
                                           "radiator" => "hull_radiator_fairing", _ => null };
            if (piece == null || !kit.ByName.ContainsKey(piece)) continue;
            // down is the module's local -Y mapped onto the grid, so `cells` are the cells
            // directly beneath its footprint.
            Int3 down = I(mod.R * V(0, -1, 0)), up = new(-down.X, -down.Y, -down.Z);
            var cells = mod.Info.Cells.Select(c => c + down).ToArray();
            // Every cell beneath must be full hull, and the cell above each one must not be full
            // hull.
            if (!cells.All(c => IsHull(c) && !IsHull(c + up))) continue;
            Vector3 axis = V(up), sum = cells.Aggregate(Vector3.Zero, (s, c) => s + (V(c) + Vector3.One * 0.5f) * C);
            Vector3 p = sum / cells.Length + axis * h;
            Vector3 thrust = mod.R * V(0, 0, 1);
            // The radiator fairing is aligned to the module's local +Z; the collar uses the plain
            // face frame.
            Transform3D basis = piece == "hull_rcs_collar"
                ? FaceFrame(axis, p, 0u)
                : Frame(axis.Cross(thrust), axis, thrust, p);
            Place(piece, basis, null, null, cells.Concat(mod.Info.Cells).ToArray());
            // Recording these faces keeps the face-plate pass below from plating them again.
            foreach (Int3 c in cells) structuralCover.Add((c, up));
            r.Mounts++;
        }

        foreach (var (c, mod) in occ.OrderBy(p => p.Key.X).ThenBy(p => p.Key.Y).ThenBy(p => p.Key.Z))
        {
            if (mod.Rule.Skin != "full") continue;
            foreach (var dd in Dirs)
            {
                Int3 d = dd.Item2;
                // Only faces of full-skin cells toward an occupied, skin-less neighbour get
                // plated, except docking faces and faces already under a collar or fairing.
                if (!occ.TryGetValue(c + d, out Mod adjacent) || adjacent.Rule.Skin != "none" ||
                    DockingAccess(mod, d) || structuralCover.Contains((c, d)))
                    continue;
                uint h32 = H32(new[] { c.X, c.Y, c.Z, d.X, d.Y, d.Z, 7 });
                // Hash parity alternates between the bolted and plain plates; both cells are
                // listed as dependencies.
                Place(h32 % 2 == 0 ? "hull_face_plate_bolted" : "hull_face_plate",
                      FaceFrame(V(d), (V(c) + Vector3.One * 0.5f) * C + V(d) * h, h32 >> 8), null, null, new[] { c, c + d });
                r.Mounts++;
            }
        }

        // Edge pass: each lattice edge along axis a touching a hull cell is visited once,
        // deduplicated by cv, and the four cells around it are classified.
        var axes = new[] { V(1, 0, 0), V(0, 1, 0), V(0, 0, 1) };
        var cv = new HashSet<(int, Int3)>();
        foreach (Int3 o in occ.Keys.Where(IsHull).OrderBy(c => c.X).ThenBy(c => c.Y).ThenBy(c => c.Z))
            for (int a = 0; a < 3; a++)
            {
                int[] tan = new[] { 0, 1, 2 }.Where(i => i != a).ToArray();
                for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++)
                {
                    int[] p = { o.X, o.Y, o.Z }; p[tan[0]] += i; p[tan[1]] += j; Int3 pt = new(p[0], p[1], p[2]);
                    if (!cv.Add((a, pt))) continue;
                    var off = new[] { -1, 0 }; Dictionary<(int, int), Int3> cell = new();
                    foreach (int ci in off) foreach (int cj in off)
                    {
                        int[] v = { pt.X, pt.Y, pt.Z }; v[tan[0]] += ci; v[tan[1]] += cj; cell[(ci, cj)] = new(v[0], v[1], v[2]);
                    }
                    Dictionary<(int, int), bool> occd = cell.ToDictionary(x => x.Key, x => occ.ContainsKey(x.Value));
                    // corner is the midpoint of the edge: the lattice point in world units plus
                    // half a cell along a.
                    Vector3 corner = V(pt) * C; corner[a] += h;
                    int solids = occd.Values.Count(v => v);
                    var cut = cell.Where(x => !occd[x.Key]).Select(x => x.Value).ToArray();
                    // One solid cell, or two diagonal ones (the equality holds only for diagonal
                    // pairs), makes a convex edge.
                    if (solids == 1 || (solids == 2 && occd[(-1, -1)] == occd[(0, 0)]))
                    {
                        foreach (var kvC in occd)
                        {
                            var (ci, cj) = kvC.Key; if (!kvC.Value || !IsHull(cell[kvC.Key])) continue;
                            // t1 and t2 point away from the edge for that cell. Example: the cell
                            // at (-1,0) gets +tan0 and -tan1.
                            Vector3 t1 = axes[tan[0]] * (ci == -1 ? 1 : -1), t2 = axes[tan[1]] * (cj == -1 ? 1 : -1);
                            Int3 at = cell[kvC.Key];
                            // The trim is placed only when both outward faces of the cell are
                            // exposed; a hash remainder of 0 modulo 4 picks the rib over the
                            // chamfer.
                            if (!exposed.ContainsKey((at, I(t1))) || !exposed.ContainsKey((at, I(t2)))) continue;
                            Place(H32(new[] { pt.X, pt.Y, pt.Z, a }) % 4 == 0 ? "hull_edge_convex_rib" : "hull_edge_convex_chamfer",
                                  Frame(t1.Cross(t2), t1, t2, corner), null, null, new[] { at });
                        }
                    }
                    else if (solids == 3)
                    {
                        // Three solids make a concave edge around the single empty cell, which
                        // becomes the dependency.
                        var mid = occd.First(v => !v.Value).Key; int m1 = mid.Item1, m2 = mid.Item2;
                        bool single = occd.Where(v => v.Value).Any(v => IsHull(cell[v.Key]));
                        if (single)
                        {
                            // Each direction points toward the empty cell's side of the edge on
                            // its tangent.
                            Vector3 t1 = axes[tan[0]] * (m1 == 0 ? 1 : -1), t2 = axes[tan[1]] * (m2 == 0 ? 1 : -1);
                            Place("hull_edge_concave", Frame(t1.Cross(t2), t1, t2, corner), null, null, cut);
                        }
                    }
                    else if (solids == 2)
                    {
                        // Two solids sharing a face: a step is placed only when exactly one is
                        // hull and the other module is not walkable.
                        var solid = occd.Where(v => v.Value).Select(v => v.Key).ToList();
                        var hull = solid.Where(v => IsHull(cell[v])).ToList();
                        if (hull.Count != 1) continue;
                        var other = solid.First(v => v != hull[0]);
                        if (IsWalkableModule(occ[cell[other]])) continue;
                        int[] q = { hull[0].Item1, hull[0].Item2 }, oc = { other.Item1, other.Item2 };
                        for (int s = 0; s < 2; s++)
                        {
                            // Equal offsets on tangent s mean both cells sit on the same side
                            // along s; norm points out toward the empty side, and `along` runs
                            // from the hull cell toward the other cell.
                            if (q[s] != oc[s]) continue;
                            Vector3 norm = axes[tan[s]] * (q[s] == -1 ? 1 : -1);
                            int t = 1 - s; Vector3 along = axes[tan[t]] * (oc[t] > q[t] ? 1 : -1);
                            // The step is placed only when the hull cell's face along norm is
                            // exposed.
                            if (exposed.ContainsKey((cell[hull[0]], I(norm))))
                                Place("hull_trans_step", Frame(norm.Cross(along), norm, along, corner), null, null, cut);
                        }
                    }
                }
            }

        // Corner pass: each of the eight lattice corners of every hull cell is visited once,
        // looking at the 2×2×2 block of cells around it.
        var corners = new HashSet<Int3>();
        foreach (Int3 o in occ.Keys.Where(IsHull).OrderBy(c => c.X).ThenBy(c => c.Y).ThenBy(c => c.Z))
            for (int k = 0; k < 8; k++)
            {
                // Bits 0, 1 and 2 of k add 0 or 1 to x, y and z respectively.
                Int3 pt = new(o.X + (k & 1), o.Y + (k >> 1 & 1), o.Z + (k >> 2 & 1));
                if (!corners.Add(pt)) continue;
                var around = new Dictionary<Int3, bool>();
                foreach (int x in new[] { -1, 0 })
                    foreach (int y in new[] { -1, 0 })
                        foreach (int z in new[] { -1, 0 })
                            around[new Int3(x, y, z)] = occ.ContainsKey(new Int3(pt.X + x, pt.Y + y, pt.Z + z));
                int solids = around.Values.Count(v => v);
                // A lone solid cell gets a convex corner only if it is hull and its three outward
                // faces are all exposed.
                if (solids == 1)
                {
                    Int3 off = around.First(v => v.Value).Key;
                    Int3 at = new(pt.X + off.X, pt.Y + off.Y, pt.Z + off.Z);
                    if (!IsHull(at)) continue;
                    int[] sign = { off.X == -1 ? 1 : -1, off.Y == -1 ? 1 : -1, off.Z == -1 ? 1 : -1 };
                    if (exposed.ContainsKey((at, new Int3(sign[0], 0, 0))) &&
                        exposed.ContainsKey((at, new Int3(0, sign[1], 0))) &&
                        exposed.ContainsKey((at, new Int3(0, 0, sign[2]))))
                        Place("hull_corner_convex", Frame(axes[0] * sign[0], axes[1] * sign[1], axes[2] * sign[2], V(pt) * C),
                              null, null, new[] { at });
                }
                else if (solids == 7)
                {
                    // Seven solids give a concave corner whose axes point toward the single gap
                    // cell. No hull check is made, and the gap cell is the dependency.
                    Int3 gap = around.First(v => !v.Value).Key;
                    int[] sign = { gap.X == 0 ? 1 : -1, gap.Y == 0 ? 1 : -1, gap.Z == 0 ? 1 : -1 };
                    Place("hull_corner_concave", Frame(axes[0] * sign[0], axes[1] * sign[1], axes[2] * sign[2], V(pt) * C),
                          null, null, around.Where(v => !v.Value)
                                            .Select(v => new Int3(pt.X + v.Key.X, pt.Y + v.Key.Y, pt.Z + v.Key.Z)).ToArray());
                }
            }

        HullShaping hullShaping = bp.HullShaping;
        // A blueprint with HullShaping.None turns shaping off whatever the caller passed.
        shaping &= hullShaping != HullShaping.None;
        if (shaping)
            Shape(r, mods, occ, exposed, C, h, (n, t, f, o, c) => Place(n, t, f, o, c), IsHull, hullShaping);

        // Sections always runs, and its pieces never cover faces.
        Sections(r, occ, exposed, C, h, (n, t, o, c) => Place(n, t, null, o, c), IsHull, shaping);

        // The shell path drops the 1×1 body and panel pieces before building the shell; otherwise
        // the envelope runs when SilhouetteV2 and shaping are on. Both paths record EnvelopeMs.
        bool silhouette = SilhouetteV2 && ShellEnabled && shaping;
        if (silhouette)
        {
            long e0 = Stopwatch.GetTimestamp();
            r.Pieces.RemoveAll(p => p.Name == "hull_body_1x1" || p.Name == "hull_panel_1x1");
            Shell(r, bp, cat, kit, alive, C, hullShaping);
            r.EnvelopeMs = Stopwatch.GetElapsedTime(e0).TotalMilliseconds;
        }
        else if (SilhouetteV2 && shaping)
        {
            long e0 = Stopwatch.GetTimestamp();
            Envelope(r, mods, occ, C, hullShaping);
            r.EnvelopeMs = Stopwatch.GetElapsedTime(e0).TotalMilliseconds;
        }
        // Silhouette runs when the shell path was not taken, which includes the case where the
        // caller passed shaping = false.
        if (SilhouetteV2 && hullShaping != HullShaping.None && !silhouette) Silhouette(r, C);
        // The census runs after every placing pass.
        Census(r, bp, cat, occ, C);
        // strict: every covered face must be a face the drawing exposes.
        if (strict)
            foreach (var p in r.Pieces)
                foreach (var f in p.Covers)
                    if (!r.Exposed.Contains(f))
                        throw new InvalidOperationException($"{p.Name} covers {f.Cell}->{f.Normal}, which the ship does not expose");
        r.Milliseconds = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        return r;

        // A kit piece at the given frame; a name the kit lacks is counted missing and left pending.
        void Place(string name, Transform3D xform, (Int3, Int3)[] covers, Int3[] occupies, Int3[] deps)
        {
            // A piece that depends on a cell of a lost module is dropped without being counted as
            // missing.
            if (deps != null && deps.Any(lost.Contains)) return;
            if (!kit.ByName.TryGetValue(name, out HullPieceDef def))
            {
                // Missing is bumped on every failed placement, so a name that is placed many times
                // is counted many times.
                r.Missing++;
                r.Pending.Add(name);
                return;
            }
            // Null covers, occupies and deps become empty arrays, so HullPiece never holds nulls.
            r.Pieces.Add(new HullPiece(name, def.Kind, xform, covers ?? Array.Empty<(Int3, Int3)>(),
                occupies ?? Array.Empty<Int3>(), deps ?? Array.Empty<Int3>()));
        }

        // A cell is hull only when it is occupied by a full-skin module.
        bool IsHull(Int3 c) => occ.TryGetValue(c, out Mod m) && m.Rule.Skin == "full";

        bool IsWalkableModule(Mod m) => m.Info.Definition.Walkable;

        // A face with no opening closes the room's walls.
        bool Circuit(Mod m, Int3 d) => !OpensToward(m, d);

        // A face under a shape module (armour slope or corner) still shows as hull surface.
        bool MilitarySurface(Int3 c, Int3 d) => occ.TryGetValue(c + d, out Mod o) && IsShape(o);

        // True when the module has an airlock, port or dock open face whose direction equals d;
        // the `is` pattern binds tighter than &&.
        bool DockingAccess(Mod m, Int3 d) =>
            m.Rule.OpenFaces.Any(f => f.Value is "airlock" or "port" or "dock" && FaceDir(m, f.Key) == d);

        Int3 LocalAxis(Mod m, Direction f) => FaceDir(m, f);
    }
}
