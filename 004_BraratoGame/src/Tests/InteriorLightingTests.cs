namespace Brarato.Game.Tests;

using Brarato.Core.Interior;
using Brarato.Core.Ships;
using Brarato.Game.Client.InteriorLighting;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

/// <summary>
/// Attaches the lighting rig once per quality tier, 0 to 3, on a fresh frame. The room state, tint
/// and detach checks run on tier 2 only.
/// </summary>
public static class InteriorLightingTests {
  public static async Task Run(TestRunner t) {
    if (!GameData.Content.Blueprints.TryGetValue("starter_gunship_bastion", out var bf)) {
      t.Report("interior_lighting.rig", false, "starter_gunship_bastion missing");
      return;
    }
    var grid = new ShipGrid(bf.Blueprint, GameData.Modules);
    var interior = new InteriorGrid(grid);
    int walkRooms = grid.Modules.Values.Count(m => m.Definition.Walkable);
    // rig stands alone, like the geometry and docking tests — recent tests munge
    // the live app tree enough that AttachHome can't be trusted here
    // every quality tier attaches
    foreach (int tier in new[] { 0, 1, 2, 3 }) {
      InteriorLook.QualityOverride = tier;
      var frame = new Node3D { Name = $"ILightTest{tier}" };
      t.AddChild(frame);
      var cam = new Camera3D { Name = "Cam" };
      frame.AddChild(cam);
      // a stand-in for a planet or nebula sun: something for the rig to hide
      var spaceFill = new DirectionalLight3D { Name = "SpaceFill" };
      frame.AddChild(spaceFill);
      // an emissive strip in the corridor, like ShipVisual's FR_Emit children
      var corridor = grid.Modules.Values.First(m => m.Definition.Id == "corridor");
      var floor0 = corridor.Cells.First();
      var emit = new StandardMaterial3D {
        ResourceName = "FR_Emit_Cove",
        EmissionEnabled = true, Emission = new Color("dce8ff"), EmissionEnergyMultiplier = 3f,
      };
      var strip = new MeshInstance3D {
        Name = "Strip", Mesh = new BoxMesh { Size = new Vector3(0.5f, 0.04f, 0.04f), Material = emit },
        Position = InteriorGrid.CellCenter(floor0) + new Vector3(0, 0.9f, 0),
      };
      frame.AddChild(strip);
      cam.Position = InteriorGrid.FloorPos(floor0) + new Vector3(0, 1.6f, 0);
      // The space fill goes in as a light for the rig to hide. envOn expects it to be invisible
      // while the rig is attached, and detach expects it to be visible again.
      var rig = InteriorLightRig.Attach(frame, grid, interior, frame, cam, [spaceFill]);
      // the deferred seeding (key states, then the shader sync the next frame)
      // needs a few frames to settle before the checks below look
      for (int i = 0; i < 20; i++) {
        await t.Frame();
      }
      bool envOn = ReferenceEquals(cam.Environment, rig.Environment) && rig.Environment != null
        && !spaceFill.Visible;
      int probesLive = rig.GetChildren().OfType<ReflectionProbe>().Count(p => p.Visible);
      // Tier 0 builds no probes at all. Higher tiers build one probe per room, and the live probes
      // and shadowed lights must stay within the tier budgets.
      bool probesOk = rig.ShadowedCount <= InteriorLook.MaxShadowed(tier)
        && probesLive <= InteriorLook.MaxProbes(tier)
        && (tier == 0 ? rig.ProbeCount == 0 : rig.ProbeCount == rig.Rooms);
      // SSR only from tier 2 up
      bool ssrOk = rig.Environment.SsrEnabled == (tier >= 2);
      t.Report($"interior_lighting.rig_tier{tier}",
          rig.Rooms == walkRooms && rig.LightCount >= rig.Rooms && envOn && probesOk && ssrOk,
          $"{rig.Rooms}/{walkRooms} rooms, {rig.LightCount} lights, shadowed "
          + $"{rig.ShadowedCount}/{InteriorLook.MaxShadowed(tier)}, probes live {probesLive}"
          + $"/{InteriorLook.MaxProbes(tier)} of {rig.ProbeCount}, ssr {rig.Environment.SsrEnabled}, "
          + $"env on {envOn}");
      // room state on the strip: an emergency room's strip and key light read
      // red, the other rooms keep a white strip; checked on tier 2
      if (tier == 2) {
        var mode = RoomLight.Emergency;
        // The lambda captures mode, so reassigning mode below moves the corridor to Dark without
        // replacing StateOf. Every other room stays Off.
        rig.StateOf = room => new RoomLightState(
            room == corridor.Slot ? mode : RoomLight.Off, false, 0f);
        for (int i = 0; i < 3; i++) {
          await t.Frame();
        }
        var swapped = strip.GetSurfaceOverrideMaterial(0);
        var tint = rig.StripTintOf(corridor.Slot);
        var keyLight = rig.GetChildren().OfType<SpotLight3D>()
            .FirstOrDefault(l => l.Name.ToString().StartsWith($"Key{corridor.Slot}_", StringComparison.Ordinal));
        bool red = tint.R > 0.9f && tint.G < 0.2f
            && keyLight is { LightColor: var keyColor } && keyColor.R > 0.9f && keyColor.G < 0.3f;
        var keyEmergency = keyLight?.LightColor ?? Godot.Colors.Black;
        var other = rig.StripTintOf(grid.Modules.Values.First(m => m.Definition.Walkable && m.Slot != corridor.Slot).Slot);
        // Dark fades the strip tint's alpha, reported as its intensity, and keeps
        // the same override material on the strip
        mode = RoomLight.Dark;
        for (int i = 0; i < 3; i++) {
          await t.Frame();
        }
        float darkA = rig.StripTintOf(corridor.Slot).A;
        var reverted = strip.GetSurfaceOverrideMaterial(0);
        // The strip must hold a ShaderMaterial and keep that same instance from Emergency through
        // Dark.
        t.Report("interior_lighting.state_tint", swapped is ShaderMaterial && ReferenceEquals(swapped, reverted)
            && red && other.IsEqualApprox(Godot.Colors.White) && darkA < 0.05f,
            $"strip {swapped?.GetType().Name} (same instance {ReferenceEquals(swapped, reverted)}), "
            + $"emergency tint {tint} key {keyEmergency}, other room {other}, dark intensity {darkA:0.00}");
        rig.Detach();
        await t.Frame();
        // One frame after Detach, the strip override, the space light and the camera environment
        // must all be back.
        t.Report("interior_lighting.detach",
            strip.GetSurfaceOverrideMaterial(0) == null && spaceFill.Visible
            && cam.Environment == null,
            $"strip override {strip.GetSurfaceOverrideMaterial(0)?.ResourceName ?? "none"}, space light {spaceFill.Visible}, cam env {(cam.Environment == null ? "restored" : "still set")}");
      }
      // Frees this tier's frame and waits a frame, so the next tier starts without the old rig in
      // the tree.
      frame.QueueFree();
      await t.Frame();
    }
    // Puts the override back to -1 so the last forced tier doesn't carry into later tests.
    InteriorLook.QualityOverride = -1;
  }
}
