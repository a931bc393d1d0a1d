using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Godot.Collections;
using Brarato.Core;
using Brarato.Core.Content;
using Brarato.Core.Ships;
using Brarato.Game.Client;
using Brarato.Game.Common;
using Brarato.Game.Sim;

namespace Brarato.Game.Tests;

// hull.window_sightline: sight lines from inside a room out through each
// window's glazing must not hit the back face of the shell wall right behind
// it. Anything farther away is dropped by the skin's inside-view discard,
// which must be on only while the eye is inside.
public static partial class HullSkinTests
{
    public static Task WindowSightLines(TestRunner t, HullKit kit) => WindowSightline(kit, t);

    public static async Task WindowSightline(HullKit kit, TestRunner t)
    {
        List<(string, Blueprint)> ships = new() { ("window_ship", WindowShip()) };
        // every starter ship as well as the flat window ship
        foreach ((string name, BlueprintFile f) in GameData.Content.Blueprints
            .Where(kv => kv.Key.StartsWith("starter_", StringComparison.Ordinal))
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)) ships.Add((name, f.Blueprint));
        // the bastion with a rec room added
        if (GameData.Content.Blueprints.TryGetValue("starter_gunship_bastion", out BlueprintFile open)) {
            // Clone first so adding the rec room does not change the shared content blueprint used
            // by other tests.
            Blueprint ringed = open.Blueprint.Clone();
            ringed.Add("rec_room", new Int3(2, 1, 3));
            ships.Add(("bastion+rec_room", ringed));
        }
        int windows = 0, rays = 0, behind = 0;
        SortedDictionary<string, int> onPieces = new(StringComparer.Ordinal);
        int[] buckets = new int[3]; string first = string.Empty;
        foreach ((string ship, Blueprint bp) in ships) {
            HullSkin.Result r = HullSkin.Build(bp, GameData.Modules, null, kit, true);
            // triangles of the skin's positioned proc pieces, each through its
            // own transform
            List<Vector3> tris = new();
            // Flat list, three vertices per triangle, moved into ship space by each piece's
            // transform so they share a frame with the eye and glazing points.
            foreach (HullPiece p in r.Pieces.Where(p => HullSkin.IsProcPiece(p.Name))) tris.AddRange(HullSkin.ProcMeshes[p.Name].V.Select(v => p.Xform * v));
            foreach ((Int3 cell, Int3 dir) in r.Windows) {
                windows++;
                // eye for the window along `dir` out of `cell`: behind the
                // window's centre and raised a little, inside the room
                Vector3 d = new Vector3(dir.X, dir.Y, dir.Z), c = (new Vector3(cell.X, cell.Y, cell.Z) + Vector3.One * 0.5f + d * 0.5f) * kit.Cell;
                Vector3 side = d.Cross(Vector3.Up).Normalized(), eye = c - d * 1.2f + new Vector3(0f, 0.5f, 0f);
                for (int u = 0; u < 5; u++) for (int v = 0; v < 5; v++) {
                    rays++;
                    // 5×5 grid over the glazing: sideways from -0.55 to 0.55 in 0.275 steps,
                    // upward from -0.2 to 0.7 in 0.225 steps.
                    Vector3 p = c + side * Mathf.Lerp(-0.55f, 0.55f, u / 4f) + new Vector3(0f, Mathf.Lerp(-0.2f, 0.7f, v / 4f), 0f);
                    // The segment starts WalkableMargin past the glazing point and ends 8 units
                    // out.
                    Vector3 s = (p - eye).Normalized(), near = p + s * WalkableMargin, far = p + s * 8f;
                    float best = float.MaxValue; bool back = false;
                    for (int i = 0; i + 2 < tris.Count; i += 3) {
                        Variant x = Geometry3D.SegmentIntersectsTriangle(near, far, tris[i], tris[i + 1], tris[i + 2]);
                        // Obj is null when the segment misses, so only real hits update the
                        // nearest one.
                        if (x.Obj is Vector3 wp && wp.DistanceTo(near) < best) {
                            best = wp.DistanceTo(near);
                            // Only the nearest hit's facing counts; back is true when the sight
                            // line travels along this winding's normal.
                            Vector3 n = (tris[i + 2] - tris[i]).Cross(tris[i + 1] - tris[i]);
                            back = n.Dot(s) > 0f;
                        }
                    }
                    if (!back) continue;
                    behind++;
                    onPieces[ship] = onPieces.GetValueOrDefault(ship) + 1;
                    // Only hits under 0.9 m, the wall just behind the glass, fail the check;
                    // farther ones are only reported.
                    buckets[best < 0.9f ? 0 : best < 2.5f ? 1 : 2]++;
                    if (first.Length == 0 && best < 0.9f) first = $" first through the wall: {ship} window {cell} {dir} glazing point {u},{v} at {best:0.00} m";
                }
            }
        }
        // the skin chunks' shader must be double-sided with the inside-view
        // discard, off while the eye is outside and on while it is inside
        ShipVisual visual = new() { SkinSync = true }; t.AddChild(visual);
        visual.Build(WindowShip(), GameData.Modules, null);
        // Wait a frame so the skin chunks exist before they are searched.
        await t.Frame();
        HullSkinView skin = visual.Skin;
        List<MeshInstance3D> chunks = skin?.FindChildren("skin*", "MeshInstance3D", true, false).OfType<MeshInstance3D>()
            .Where(mi => mi.Name != (StringName)"skin_proxy").ToList() ?? new List<MeshInstance3D>();
        bool chunksDouble = chunks.Any(mi => Enumerable.Range(0, mi.Mesh?.GetSurfaceCount() ?? 0).Any(s => mi.Mesh.SurfaceGetMaterial(s) is ShaderMaterial m
            && m.Shader is Shader sh && sh.Code.Contains("instance uniform bool inside_view", StringComparison.Ordinal) && sh.Code.Contains("discard", StringComparison.Ordinal) && sh.Code.Contains("cull_disabled", StringComparison.Ordinal)));
        // Requiring chunks keeps All from passing on an empty list.
        bool chunksOff = chunks.Count > 0 && chunks.All(mi => !IsInsideView(mi));
        skin?.HideAround(new Vector3(1.25f, 1.25f, 1.25f) * GameData.Modules.CellSize); // eye inside the room around the emitter
        bool chunksOn = chunks.Count > 0 && chunks.All(IsInsideView);
        skin?.ShowAllChunks(); // eye back outside
        bool chunksReset = chunks.Count > 0 && chunks.All(mi => !IsInsideView(mi));
        visual.QueueFree();
        // Let the freed visual leave the tree before the report.
        await t.Frame();
        t.Report("hull.window_sightline", windows > 0 && buckets[0] == 0 && chunksDouble && chunksOff && chunksOn && chunksReset,
            $"{ships.Count} ships, {windows} room windows, {rays} sight lines through the glazing: back faces through the shell wall {buckets[0]}, " +
            $"farther (dropped by the inside view) {buckets[1] + buckets[2]} ({string.Join(", ", onPieces.Select(kv => $"{kv.Key} {kv.Value}"))}); {chunks.Count} skin chunks: env shader double-sided with inside_view discard={chunksDouble}, inside_view off before={chunksOff} / on inside={chunksOn} / off after leaving={chunksReset}{first}");
    }
}
