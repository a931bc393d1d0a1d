/*
 * Tests the interior screens on the starter gunship. It builds a per-module ShipVisual, records
 * every visible FR_Screen surface with its baked override, attaches an InteriorLightRig with a
 * bridge camera, and checks its InteriorScreens child: dark materials, shared quad meshes under
 * one render target, room-themed kinds, room light state, and the restore on Detach. It then
 * rebuilds from the merged static mesh and compares the screen count. Frames are awaited between
 * steps because the swap, render target and state changes settle over several frames.
 */
namespace Brarato.Game.Tests;

using Brarato.Core.Interior;
using Brarato.Core.Ships;
using Brarato.Game.Client;
using Brarato.Game.Client.InteriorLighting;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

public static class InteriorScreensTests {
  public static async Task Run(TestRunner t) {
    if (!GameData.Content.Blueprints.TryGetValue("starter_gunship_bastion", out var bf)) {
      t.Report("interior.screens", false, "starter_gunship_bastion missing");
      return;
    }
    var bp = bf.Blueprint;
    var grid = new ShipGrid(bp, GameData.Modules);
    var interior = new InteriorGrid(grid);
    // stand-alone, like the light tests — recent tests munge the live app tree
    var frame = new Node3D { Name = "IScreenTest" };
    t.AddChild(frame);
    var visual = new ShipVisual { Name = "Visual" };
    frame.AddChild(visual);
    visual.Build(bp, GameData.Modules, doors: true);
    // One frame passes between the build and the scan that records each screen surface's override.
    await t.Frame();
    // the materials baked into the loaded model, before the rig does anything
    var before = new List<(MeshInstance3D mi, int surface, Material? baked)>(ScreenSurfaces(visual));
    // a camera on the bridge
    var bridge = grid.Modules.Values.First(m => m.Definition.Id == "command_bridge");
    var cam = new Camera3D {
      Name = "Cam", Current = true,
      Position = InteriorGrid.FloorPos(bridge.Cells[0]) + new Vector3(0, 1.6f, 0),
    };
    frame.AddChild(cam);
    // Unlike the light test, no extra lights are passed for the rig to hide; the visual is the
    // node it searches for screen surfaces.
    var rig = InteriorLightRig.Attach(frame, grid, interior, visual, cam);
    // The screens are expected as a rig child named "InteriorScreens"; without it the test reports
    // a failure, frees the frame and stops.
    var s = rig.GetNodeOrNull<InteriorScreens>("InteriorScreens");
    if (s == null) {
      t.Report("interior.screens", false, "no InteriorScreens under the rig");
      frame.QueueFree();
      return;
    }
    // the swap and the render target settle a few frames in
    for (int i = 0; i < 30; i++) {
      await t.Frame();
    }
    // every FR_Screen surface carries the dark material, and every walkable
    // module with screen surfaces has screens of its own
    var walk = grid.Modules.Values.Where(m => m.Definition.Walkable)
        .Select(m => m.Slot).ToHashSet();
    // Only surfaces whose mesh centre maps to a walkable slot count here; a null SlotOf drops the
    // surface, while allDark below still checks every recorded surface.
    var swapped = before.Where(b => SlotOf(grid, frame, b.mi) is { } sl && walk.Contains(sl)).ToList();
    bool allDark = before.All(b => ReferenceEquals(b.mi.GetSurfaceOverrideMaterial(b.surface), s.DarkMaterial));
    var withScreens = s.Screens.Select(x => x.Slot).ToHashSet();
    // The null-forgiving Value holds because swapped only keeps entries that resolved to a slot.
    var missing = swapped.Select(b => SlotOf(grid, frame, b.mi)!.Value).Distinct()
        .Where(sl => !withScreens.Contains(sl)).ToList();
    // Direct children only: quads named "Screens*" must all carry the one shared screen material.
    var quads = s.FindChildren("Screens*", "MeshInstance3D", false, false)
        .OfType<MeshInstance3D>().ToList();
    bool quadsOk = quads.Count > 0 && quads.All(q => ReferenceEquals(q.MaterialOverride, s.Material) && s.Material != null);
    t.Report("interior.screens_covered",
        swapped.Count > 0 && allDark && missing.Count == 0 && quadsOk
        && s.Screens.Count >= swapped.Count,
        $"{before.Count} FR_Screen surfaces ({swapped.Count} in walkable modules), {s.Screens.Count} screens in {quads.Count} meshes, all dark {allDark}, walkable modules without screens [{string.Join(',', missing)}], shared material {quadsOk}");
    var modSlots = s.Screens.Select(x => x.Slot).Distinct().Count();
    int redrawBudget = 15;
    // One render target, no more quad meshes than modules with screens, and 1 to Math.Max(15, 7) =
    // 15 redraws over the 30 frames.
    t.Report("interior.screens_budget",
        s.RenderTargets == 1 && quads.Count <= modSlots
        && s.Redraws > 0 && s.Redraws <= Math.Max(redrawBudget, 7),
        $"render targets {s.RenderTargets}/1, quad meshes {quads.Count} for {modSlots} modules, redraws {s.Redraws} in 30 frames");
    // room types name their screen kinds
    var bridgeKinds = s.Screens.Where(x => x.Slot == bridge.Slot)
        .Select(x => x.Kind).ToHashSet();
    bool themed = bridgeKinds.Contains(InteriorScreens.Kind.Helm)
        && bridgeKinds.Contains(InteriorScreens.Kind.Radar);
    // Cockpit is asked at width 5f and expects Strip; the other rooms use 1.6f.
    bool kindsOk = InteriorScreens.KindFor("crew_quarters", 1.6f, true) == InteriorScreens.Kind.Terminal
        && InteriorScreens.KindFor("medbay", 1.6f, true) == InteriorScreens.Kind.Vitals
        && InteriorScreens.KindFor("sensor_console", 1.6f, true) == InteriorScreens.Kind.Radar
        && InteriorScreens.KindFor("briefing_room", 1.6f, true) == InteriorScreens.Kind.Map
        && InteriorScreens.KindFor("cockpit", 5f, true) == InteriorScreens.Kind.Strip;
    t.Report("interior.screens_kinds", themed && kindsOk,
        $"bridge kinds [{string.Join(",", bridgeKinds)}], themed rooms {kindsOk}");
    // drive the bridge dark the way the rig's own test drives its room lights
    rig.StateOf = room => new RoomLightState(
        room == bridge.Slot ? RoomLight.Dark : RoomLight.Off, false, 0f);
    for (int i = 0; i < 20; i++) {
      await t.Frame();
    }
    var dark = s.StateOf(bridge.Slot);
    // The first screen slot other than the bridge that is not negative, or -1 when there is none,
    // in which case only the bridge is checked.
    int other = s.Screens.Select(x => x.Slot).FirstOrDefault(x => x != bridge.Slot && x >= 0, -1);
    // Dark on the bridge reads back as X = 3 and Off elsewhere as X = 0.
    bool stateOk = Mathf.IsEqualApprox(dark.X, 3f) && (other < 0 || s.StateOf(other).X == 0f);
    // the restore gets two frames
    rig.Detach();
    await t.Frame();
    await t.Frame();
    // Each surface must hold exactly the override it had before the rig, which is null where the
    // mesh's own material was used.
    bool restored = before.All(b => ReferenceEquals(
        b.mi.GetSurfaceOverrideMaterial(b.surface), b.baked));
    t.Report("interior.screens_state", stateOk && restored,
        $"bridge state {dark}, other room {other}: {(other < 0 ? default : s.StateOf(other))}, restored {restored}");

    // the merged build path: the same screens out of the merged mesh
    int perModule = s.Screens.Count;
    frame.QueueFree();
    await t.Frame();
    var frame2 = new Node3D { Name = "IScreenMerged" };
    t.AddChild(frame2);
    // Cleared before and after, so the merged build starts without a cached mesh and leaves none
    // behind.
    ShipVisual.ClearMergeCache();
    var merged = new ShipVisual { Name = "Visual", MergeStatic = true, SkinSync = true };
    frame2.AddChild(merged);
    merged.Build(bp, GameData.Modules, doors: true);
    // Waits at most 300 frames; if MergedMesh never appears the report below fails.
    for (int i = 0; i < 300 && merged.MergedMesh == null; i++) {
      await t.Frame();
    }
    var rig2 = InteriorLightRig.Attach(frame2, grid, interior, merged, null);
    var s2 = rig2.GetNodeOrNull<InteriorScreens>("InteriorScreens");
    int mergedCount = s2?.Screens.Count ?? 0;
    // Tolerance is Math.Max(2, perModule / 10): with 40 per-module screens, 36 to 44 pass; with
    // 12, 10 to 14.
    t.Report("interior.screens_merged",
        merged.MergedMesh != null && mergedCount > 0
        && Math.Abs(mergedCount - perModule) <= Math.Max(2, perModule / 10)
        && s2!.RenderTargets == 1,
        $"merged mesh {merged.MergedMesh != null}, {mergedCount} screens (per-module build {perModule}), render targets {s2?.RenderTargets}");
    rig2.Detach();
    frame2.QueueFree();
    ShipVisual.ClearMergeCache();
    await t.Frame();
  }

  /// <summary>every surface of every visible MeshInstance3D under n whose material
  /// is an FR_Screen, with the override it had.</summary>
  static IEnumerable<(MeshInstance3D mi, int surface, Material? baked)> ScreenSurfaces(Node n) {
    foreach (var ch in n.GetChildren()) {
      // Skipping here also skips the whole subtree, since the recursion comes after this continue.
      if (ch is Node3D c && !c.Visible) {
        continue;
      }
      if (ch is MeshInstance3D mi && mi.Mesh is { } mesh) {
        for (int i = 0; i < mesh.GetSurfaceCount(); i++) {
          // The name test uses the override if set, else the mesh's surface material, yet only the
          // override itself is yielded as baked.
          var baked = mi.GetSurfaceOverrideMaterial(i) ?? mesh.SurfaceGetMaterial(i);
          if (baked != null && baked.ResourceName.StartsWith("FR_Screen", StringComparison.Ordinal)) {
            yield return (mi, i, mi.GetSurfaceOverrideMaterial(i));
          }
        }
      }
      foreach (var x in ScreenSurfaces(ch)) {
        yield return x;
      }
    }
  }

  static int? SlotOf(ShipGrid grid, Node3D frame, MeshInstance3D mi) {
    var ab = mi.GetAabb();
    // The local AABB centre goes to world space and then into the frame's space, so CellOf works
    // in ship-grid coordinates whatever the frame's placement.
    var p = frame.GlobalTransform.AffineInverse() * mi.GlobalTransform * ab.GetCenter();
    return grid.TryGetSlotAt(InteriorGrid.CellOf(p), out int sl) ? sl : null;
  }
}
