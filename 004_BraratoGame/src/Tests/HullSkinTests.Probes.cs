using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests;

public static partial class HullSkinTests
{
    /// <summary>The shell's front: the least Z any envelope vertex reaches.</summary>
    internal static float FrontNoseTop(HullSkin.Result r) => EnvelopeMinZ(r);

    /// <summary>The shell's top over the Z band [za, zb].</summary>
    internal static float FrontCellTop(HullSkin.Result r, float za, float zb) => EnvelopeMaxY(r, za, zb);

    /// <summary>The envelope vertices in the cell layer <paramref name="z"/>, in ship space.</summary>
    internal static List<Vector3> SideRings(HullSkin.Result r, int z, float cell)
    {
        return r.Pieces.Where(p => p.Kind is "env_shell" or "env_prow")
            .SelectMany(p => HullSkin.ProcMeshes[p.Name].V.Select(v => v + p.Xform.Origin))
            .Where(v => v.Z >= z * cell && v.Z <= (z + 1) * cell)
            .ToList();
    }

    /// <summary>
    /// The highest ring vertex among those nearest to <paramref name="x"/>; -99 for no vertices.
    /// </summary>
    internal static float RingTop(List<Vector3> ring, float x)
    {
        if (ring.Count == 0) return -99f;
        float near = ring.Min(v => Mathf.Abs(v.X - x));
        return ring.Where(v => Mathf.Abs(v.X - x) <= near + 0.001f).Max(v => v.Y);
    }

    /// <summary>Prints the full-shaped shell of <paramref name="bp"/> layer by layer: X and Y reach per cell Z.</summary>
    internal static void DumpRings(Blueprint bp)
    {
        var full = bp.Clone(); full.HullShaping = HullShaping.Full;
        var kit = HullKit.Default;
        if (kit == null) return;
        var r = HullSkin.Build(full, GameData.Modules, null, kit);
        var pts = r.Pieces.Where(p => p.Kind is "env_shell" or "env_prow")
            .SelectMany(p => HullSkin.ProcMeshes[p.Name].V.Select(v => v + p.Xform.Origin)).ToList();
        foreach (var layer in pts.GroupBy(v => Mathf.FloorToInt(v.Z / kit.Cell)).OrderBy(g => g.Key))
            GD.Print($"  z {layer.Key,3}: x {layer.Min(v => v.X):0.00}..{layer.Max(v => v.X):0.00} y {layer.Min(v => v.Y):0.00}..{layer.Max(v => v.Y):0.00} ({layer.Count()} vertices)");
    }

    /// <summary>
    /// The module's corner on one axis of the 3x3x3 block (cells -1..1), for a module
    /// <paramref name="size"/> cells long on that axis: just past the block where the yaw axis
    /// <paramref name="yaw"/> points out of it, centred on the block across it.
    /// </summary>
    internal static int AxisOffset(int yaw, int size) => yaw > 0 ? 2 : yaw < 0 ? -1 - size : -(size / 2);

    /// <summary>
    /// Builds <paramref name="bp"/> live and looks at its skin from the ship's centre: every skin
    /// chunk must switch to the inside view there and back to the outside view after.
    /// </summary>
    internal static void LiveXrayRenderProbe(TestRunner t, Blueprint bp)
    {
        var visual = new ShipVisual { SkinSync = true };
        t.AddChild(visual);
        visual.Build(bp, GameData.Modules);
        var skin = visual.Skin;
        var chunks = skin?.FindChildren("skin*", "MeshInstance3D", true, false).OfType<MeshInstance3D>()
            .Where(mi => mi.Name != (StringName)"skin_proxy").ToList() ?? new List<MeshInstance3D>();
        skin?.HideAround(ShipGeometry.Bounds(bp, GameData.Modules).GetCenter());
        bool on = chunks.Count > 0 && chunks.All(InsideView);
        skin?.ShowAllChunks();
        bool off = chunks.All(mi => !InsideView(mi));
        visual.QueueFree();
        t.Report("hull_skin.xray_live", on && off, $"{chunks.Count} skin chunks: inside view from the ship's centre {on}, outside view after {off}");
    }

    /// <summary>The modules' import orientation: each slot's root stands where and as the grid places it.</summary>
    internal static class posecheck
    {
        public static async Task Check(TestRunner t)
        {
            int slots = 0, off = 0; string first = "";
            foreach (var s in HullPlanHolds.StarterShapes)
            {
                var bp = HullSources.SourceBp(s);
                var visual = new ShipVisual { SkinSync = true };
                t.AddChild(visual);
                visual.Build(bp, GameData.Modules);
                await t.Frame();
                foreach (var pm in bp.Modules)
                {
                    if (!visual.Slots.TryGetValue(pm.Slot, out var node) || !GameData.Modules.TryGet(pm.ModuleId, out var def)) continue;
                    slots++;
                    var want = ShipGeometry.ModuleTransform(def, pm.Position, pm.Rotation);
                    if (node.Transform.IsEqualApprox(want)) continue;
                    off++;
                    if (first.Length == 0) first = $" first: {s.Id} slot {pm.Slot} {pm.ModuleId} at {node.Transform.Origin}, grid {want.Origin}";
                }
                visual.QueueFree();
            }
            await t.Frame();
            t.Report("hull_skin.import_orientation", slots > 0 && off == 0, $"{slots} module roots, {off} off their grid pose{first}");
        }
    }
}
