/*
 * Builds the hangar bay from a JSON layout of kit pieces loaded as glb scenes, and draws wireframe
 * boxes around ship modules while inspecting. BuildKitBay parses the layout and groups placements
 * by piece type. It then instantiates each type or repeats its meshes under a deck node rotated
 * 180° about Y, and turns named socket nodes into lights and beacons. If enough placements loaded,
 * it adds a rim light and runs BuildStations, BuildLife and BuildDressing; if it returns false,
 * the bay gets a procedural room instead. ProcessInspect rebuilds the highlight line mesh only
 * when _hlDirty is set, and BuildStations and BuildDressing size their layouts from the _bayDims
 * that BuildKitBay reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using GD = Godot.GD;

namespace Brarato.Game.Client.Hangar;

public partial class HangarStage : Godot.Node3D
{
    // ── inspect ──

    private void ProcessInspect()
    {
        // The highlight node copies the preview's transform on every call, even when nothing is
        // rebuilt, so boxes built from module positions stay on the ship as the preview moves.
        _hl.GlobalTransform = _preview.GlobalTransform;
        // Leaving inspect mode drops hover and selection once and forces a rebuild, which then
        // clears the lines.
        if (!Inspect && (HoveredSlot >= 0 || SelectedSlot >= 0))
        {
            HoveredSlot = SelectedSlot = -1;
            _hlDirty = true;
        }
        // The flag is cleared before rebuilding, so the mesh is rebuilt once per change rather
        // than every frame.
        if (!_hlDirty) return;
        _hlDirty = false;
        // Old lines are always removed first, so with no ship shown or inspect off the mesh ends
        // up empty.
        _hlMesh.ClearSurfaces();
        if (_shown == null || !Inspect) return;
        var lines = new List<(Godot.Vector3, Godot.Vector3, Godot.Color)>();
        foreach (var pm in _shown.Modules)
        {
            // Modules whose id is not in GameData are skipped and get no box.
            if (!GameData.Modules.TryGet(pm.ModuleId, out ModuleDefinition def)) continue;
            // Growing by 0.08 puts the outline just outside the module's faces.
            var box = ShipGeometry.ModuleBox(def, pm.Position, pm.Rotation).Grow(0.08f);
            // Selection wins over hover, and hover over a filter match; only filter matches are
            // drawn as corner stubs (frac 0.3).
            if (pm.Slot == SelectedSlot) Edges(lines, box, new Godot.Color(0.55f, 0.9f, 1f), 1f);
            else if (pm.Slot == HoveredSlot) Edges(lines, box, new Godot.Color(1f, 1f, 1f, 0.85f), 1f);
            else if (_filter != InspectFilter.None && Matches(_filter, pm, def))
                Edges(lines, box, FilterColor(_filter) with { A = 0.9f }, 0.3f);
        }
        // With no lines, no surface is begun, leaving the cleared mesh empty.
        if (lines.Count == 0) return;
        _hlMesh.SurfaceBegin(Godot.Mesh.PrimitiveType.Lines);
        // Lines take consecutive vertex pairs, and SurfaceSetColor applies to the next vertex, so
        // the colour is set before each of the two ends.
        foreach (var (a, b, c) in lines) { _hlMesh.SurfaceSetColor(c); _hlMesh.SurfaceAddVertex(a);
                                           _hlMesh.SurfaceSetColor(c); _hlMesh.SurfaceAddVertex(b); }
        _hlMesh.SurfaceEnd();
    }

    /// <summary>
    /// Appends the box's 12 edges; with frac below 1, each edge becomes two stubs, one from each
    /// end, of length frac times the edge, capped at WallDressing.
    /// </summary>
    static void Edges(List<(Godot.Vector3, Godot.Vector3, Godot.Color)> into, Godot.Aabb b, Godot.Color c, float frac)
    {
        var o = b.Position; var s = b.Size;
        var v = new Godot.Vector3[8];
        // Corner index bits pick the extent: bit 0 for X, bit 1 for Y, bit 2 for Z; for example i
        // = 5 (binary 101) gives o + (s.X, 0, s.Z).
        for (int i = 0; i < 8; i++) v[i] = o + new Godot.Vector3((i & 1) != 0 ? s.X : 0, (i & 2) != 0 ? s.Y : 0, (i & 4) != 0 ? s.Z : 0);
        // Each pair differs in one bit: the first four run along X, the next four along Y, the
        // last four along Z.
        int[,] e = { {0,1},{2,3},{4,5},{6,7}, {0,2},{1,3},{4,6},{5,7}, {0,4},{1,5},{2,6},{3,7} };
        for (int i = 0; i < 12; i++)
        {
            var a = v[e[i, 0]]; var d = v[e[i, 1]];
            if (frac >= 1f) { into.Add((a, d, c)); continue; }
            // Example: a 4-unit edge with frac 0.3 gives 1.2-unit stubs at both ends and a 1.6
            // gap, unless WallDressing is smaller.
            var len = Godot.Mathf.Min(a.DistanceTo(d) * frac, WallDressing);
            var dir = (d - a).Normalized();
            into.Add((a, a + dir * len, c)); into.Add((d, d - dir * len, c));
        }
    }

    /// <summary>
    /// Returns false with nothing added when the flag, layout file or gate glb rules it out, or the
    /// JSON can't be used; it returns false after removing the partial kit when under 70% of
    /// placements load.
    /// </summary>
    private bool BuildKitBay(Godot.Node3D bay)
    {
        // The --procedural-hangar argument forces the procedural room.
        if (Args.Has("--procedural-hangar") ||
            !Godot.FileAccess.FileExists($"res://assets/environment/hangar/{_layoutFile}") ||
            !Godot.ResourceLoader.Exists("res://assets/environment/hangar/hangar_bay_gate.glb"))
            return false;
        JsonNode root;
        try { root = JsonNode.Parse(Godot.FileAccess.GetFileAsString($"res://assets/environment/hangar/{_layoutFile}")); }
        catch (Exception e) { Log.Warn("hangar", $"{_layoutFile} unreadable: {e.Message}"); return false; }
        // A layout that parses to null or lacks a "pieces" array is rejected.
        if (root?["pieces"] is not JsonArray pieces) return false;
        // Each missing bay key falls back to 60, 30 or 80; without a "bay" object, _bayDims keeps
        // its value.
        if (root["bay"] is JsonObject jb)
            _bayDims = new Godot.Vector3(
                (float?)jb["width"]?.GetValue<double>() ?? 60f,
                (float?)jb["height"]?.GetValue<double>() ?? 30f,
                (float?)jb["depth"]?.GetValue<double>() ?? 80f);
        // Layout coordinates are in kit space; the 180° turn matches KitToBay, which negates X and
        // Z.
        var kit = new Godot.Node3D { Name = "Kit", RotationDegrees = new Godot.Vector3(0, 180, 0) };
        bay.AddChild(kit);
        // Kit y = 0 lands on FloorY.
        var deck = new Godot.Node3D { Name = "KitDeck", Position = new Godot.Vector3(0, FloorY, 0) };
        kit.AddChild(deck);
        var byType = new Dictionary<string, List<Godot.Transform3D>>();
        _kitPlacements.Clear();
        foreach (var p in pieces)
        {
            var type = p?["piece"]?.GetValue<string>();
            // Pieces without a type name or with fewer than three position values are skipped.
            if (type == null || p!["position"] is not JsonArray pos || pos.Count < 3) continue;
            var yaw = (float?)p["yawDeg"]?.GetValue<double>() ?? 0f;
            var t = new Godot.Transform3D(new Godot.Basis(Godot.Vector3.Up, Godot.Mathf.DegToRad(yaw)),
                new Godot.Vector3((float)pos[0]!.GetValue<double>(), (float)pos[1]!.GetValue<double>(), (float)pos[2]!.GetValue<double>()));
            if (!byType.TryGetValue(type, out var list)) byType[type] = list = new List<Godot.Transform3D>();
            list.Add(t);
        }
        // _kitPlacements is cleared first, so a rebuild keeps no types from the previous layout;
        // it shares the same lists as byType.
        foreach (var (w, l) in byType) _kitPlacements[w] = l;
        int floods = 0, placed = 0, expected = 0;
        foreach (var (type, placements) in byType)
        {
            // Every placement counts as expected, including those of types whose glb is missing,
            // so missing files lower the loaded ratio.
            expected += placements.Count;
            var path = $"res://assets/environment/hangar/{type}.glb";
            // A missing glb, or a scene whose root is not a Node3D, skips the whole type: no
            // nodes, sockets or lights.
            if (!Godot.ResourceLoader.Exists(path)) continue;
            if (Godot.ResourceLoader.Load<Godot.PackedScene>(path)?.Instantiate() is not Godot.Node3D root1) continue;
            // Counted before the OffStyleProps and Props checks, so those types still count as
            // loaded.
            placed += placements.Count;
            if (OffStyleProps.Contains(type)) continue;
            var sockets = new List<(string name, Godot.Transform3D at)>();
            // Sockets are gathered in scene-root space, to be composed with each placement below.
            CollectSockets(root1, Godot.Transform3D.Identity, sockets, true);
            if (Props.Contains(type)) { root1.QueueFree(); continue; }
            // Types with four or more placements are drawn by repeating each mesh, except crane
            // bridges, which always stay separate nodes.
            if (placements.Count >= 4 && !type.Contains("crane_bridge", StringComparison.Ordinal))
            {
                var meshes = new List<(Godot.Mesh m, Godot.Transform3D local, Godot.Material o)>();
                CollectMeshes(root1, Godot.Transform3D.Identity, meshes, true);
                for (int mi = 0; mi < meshes.Count; mi++)
                {
                    var (mesh, local, ov) = meshes[mi];
                    // World transform = placement × mesh-local, the same composition CollectMeshes
                    // uses; names are type_meshIndex.
                    var mm = Repeat(deck, $"{type}_{mi}", mesh, ov, placements.Select(x => x * local).ToList());
                    // Without an instance override, whatever override Repeat set is cleared, so
                    // the mesh's own surface materials show.
                    if (ov == null) mm.MaterialOverride = null;
                }
                // The template scene is freed once its meshes and transforms are copied out.
                root1.QueueFree();
            }
            else for (int i = 0; i < placements.Count; i++)
                {
                    // The first placement reuses the loaded instance and the rest duplicate it, so
                    // no spare copy is left over.
                    var inst = i == 0 ? root1 : (Godot.Node3D)root1.Duplicate();
                    inst.Name = $"{type}_{i}";
                    inst.Transform = placements[i];
                    deck.AddChild(inst);
                    // When there are several crane bridges, the last one placed is kept in _crane.
                    if (type == "hangar_bay_gate") ShieldUp(inst);
                    else if (type == "hangar_crane_bridge") _crane = inst;
                }
            // Sockets work from layout transforms, not scene nodes, so repeated types still get
            // their lights.
            foreach (var pl in placements) foreach (var (name, at) in sockets)
                    {
                        var w = pl * at;
                        // Only socket names ending in _0 light flood rigs and lightboxes, giving
                        // at most one such light per socket set.
                        if (type == "hangar_flood_rig" && name.EndsWith("_0", StringComparison.Ordinal))
                        {
                            var spot = new Godot.SpotLight3D { LightColor = new Godot.Color(1f, 0.76f, 0.52f), LightEnergy = 8f,
                                SpotRange = 60f, SpotAngle = 28f, SpotAngleAttenuation = 0.8f,
                                ShadowEnabled = floods < 2, LightVolumetricFogEnergy = 1.4f };
                            deck.AddChild(spot);
                            // A spot shines along its local −Z; turning −90° about X points it
                            // along the socket's −Y.
                            spot.Transform = new Godot.Transform3D(w.Basis * new Godot.Basis(Godot.Vector3.Right, -Godot.Mathf.Pi / 2), w.Origin);
                            floods++;
                        }
                        else if (type == "hangar_wall_lightbox" && name.EndsWith("_0", StringComparison.Ordinal))
                            deck.AddChild(new Godot.OmniLight3D { Position = w.Origin + w.Basis * new Godot.Vector3(0f, 0f, 0.8f), OmniRange = 9f,
                                LightEnergy = 0.9f, LightColor = new Godot.Color(1f, 0.85f, 0.65f) });
                        else if (type.StartsWith("hangar_bay_gate", StringComparison.Ordinal) && name.StartsWith("HAZARD_BEACON", StringComparison.Ordinal))
                        {
                            var mat = Emissive(new Godot.Color(1f, 0.55f, 0.15f), 5f);
                            deck.AddChild(new Godot.MeshInstance3D { Mesh = new Godot.SphereMesh { Radius = 0.35f, Height = 0.7f },
                                MaterialOverride = mat, Position = w.Origin, CastShadow = Godot.GeometryInstance3D.ShadowCastingSetting.Off });
                            var bulb = new Godot.OmniLight3D { Position = w.Origin,
                                OmniRange = 14f, LightEnergy = 2.5f, LightColor = new Godot.Color(1f, 0.55f, 0.15f) };
                            deck.AddChild(bulb);
                            // The third value is 0.5 times the beacons already listed; for
                            // example, the fourth beacon gets 1.5.
                            _beacons.Add((bulb, mat, _beacons.Count * 0.5f));
                        }
                        else if (type.StartsWith("hangar_bay_gate", StringComparison.Ordinal) && name.StartsWith("LIGHT", StringComparison.Ordinal))
                        {
                            var spot = new Godot.SpotLight3D { LightColor = new Godot.Color(0.8f, 0.88f, 1f), LightEnergy = 5f,
                                SpotRange = 30f, SpotAngle = 40f, LightVolumetricFogEnergy = 1.2f, ShadowEnabled = false };
                            deck.AddChild(spot);
                            spot.Transform = new Godot.Transform3D(w.Basis * new Godot.Basis(Godot.Vector3.Right, -Godot.Mathf.Pi / 2), w.Origin);
                        }
                        else if (type == "hangar_beacon" && name.StartsWith("LIGHT", StringComparison.Ordinal))
                        {
                            var bulb = new Godot.OmniLight3D { Position = w.Origin,
                                OmniRange = 10f, LightEnergy = 2f, LightColor = new Godot.Color(1f, 0.55f, 0.15f) };
                            deck.AddChild(bulb);
                            // These beacons get a new material attached to no mesh, and their
                            // values step by 0.37.
                            _beacons.Add((bulb, new Godot.StandardMaterial3D(), _beacons.Count * 0.37f));
                        }
                    }
        }
        // Example: 20 expected and 13 placed gives 13 < 14, a fallback; 14 would pass. Freeing kit
        // removes every light and mesh placed on the deck; _kitPlacements and _bayDims keep what
        // was read.
        if (placed < expected * 0.7f)
        {
            Log.Warn("hangar", $"kit bay incomplete ({placed}/{expected} placements loaded): procedural room");
            kit.QueueFree();
            _beacons.Clear();
            _crane = null;
            return false;
        }
        // The rim light goes on the bay rather than the kit, so it is not turned 180°; it aims
        // from (6, 5, GateW) toward (0, −9, 0).
        var rim = new Godot.SpotLight3D { Name = "GateRim", LightColor = new Godot.Color(0.55f, 0.75f, 1f), LightEnergy = 5,
            SpotRange = 90f, SpotAngle = RoomH, LightVolumetricFogEnergy = 1f };
        bay.AddChild(rim); rim.LookAtFromPosition(new Godot.Vector3(6, 5, GateW), new Godot.Vector3(0, -9, 0), Godot.Vector3.Up);
        Log.Info("hangar", $"kit bay: {byType.Count} piece types, {byType.Values.Sum(v => v.Count)} placements, {floods} flood spots, {_beacons.Count} beacons");
        // Stations, life and dressing are only built once the kit is accepted.
        BuildStations(bay);
        BuildLife(bay);
        BuildDressing(bay, deck);
        return true;
    }

    /// <summary>Walk the kit hierarchy tracking composed transforms; collect interaction
    /// sockets by node name.</summary>
    private static void CollectSockets(Godot.Node n, Godot.Transform3D parent,
        List<(string name, Godot.Transform3D at)> into, bool isRoot)
    {
        // The root's own transform is left out, so sockets are relative to the scene root; the
        // placement is applied in its place. Non-Node3D nodes pass the parent transform through.
        var at = isRoot ? parent : (n is Godot.Node3D n3 ? parent * n3.Transform : parent);
        // Kept names: anything starting LIGHT or HAZARD_BEACON, and exactly SHIELD_PLANE or HOOK;
        // children of matches are still searched.
        if (!isRoot && n is Godot.Node3D)
            if (n.Name.ToString().StartsWith("LIGHT", StringComparison.Ordinal) || n.Name.ToString() is "SHIELD_PLANE" or "HOOK"
                || n.Name.ToString().StartsWith("HAZARD_BEACON", StringComparison.Ordinal))
                into.Add((n.Name, at));
        foreach (var c in n.GetChildren()) CollectSockets(c, at, into, false);
    }

    /// <summary>
    /// Composes transforms as CollectSockets does; hidden instances and empty meshes are skipped
    /// but their children are still visited, and only the instance-level MaterialOverride is
    /// carried.
    /// </summary>
    private static void CollectMeshes(Godot.Node n, Godot.Transform3D parent,
        List<(Godot.Mesh, Godot.Transform3D, Godot.Material)> into, bool isRoot)
    {
        var at = isRoot ? parent : (n is Godot.Node3D n3 ? parent * n3.Transform : parent);
        if (n is Godot.MeshInstance3D mi && mi.Mesh != null && mi.Visible)
            into.Add((mi.Mesh, at, mi.MaterialOverride));
        foreach (var c in n.GetChildren()) CollectMeshes(c, at, into, false);
    }

    /// <summary>Shield plane → painted plate; a gate with its own lights just hides its
    /// shield meshes. Meshes are found by name ANYWHERE in the tree.</summary>
    private static void ShieldUp(Godot.Node gate)
    {
        // Culling is disabled so the plate shows from both sides.
        var plate = new Godot.StandardMaterial3D
        {
            AlbedoColor = new Godot.Color("23272c"), Metallic = 0.6f, Roughness = 0.55f,
            CullMode = Godot.BaseMaterial3D.CullModeEnum.Disabled
        };
        // A LIGHT_0 node anywhere in the gate means it keeps its own window and only hides its
        // shield meshes.
        bool hasWindow = gate.FindChild("LIGHT_0", true, false) != null;
        if (hasWindow)
        {
            foreach (var n in gate.FindChildren("*shield*", "MeshInstance3D", true, false))
                ((Godot.MeshInstance3D)n).Visible = false;
            return;
        }
        foreach (var n in gate.FindChildren("*", "MeshInstance3D", true, false))
            if (n is Godot.MeshInstance3D mi && mi.Name.ToString().Contains("shield", StringComparison.OrdinalIgnoreCase) && mi.Mesh != null)
            {
                mi.MaterialOverride = plate;
                mi.CastShadow = Godot.GeometryInstance3D.ShadowCastingSetting.On;
                // The slit runs along the longer horizontal side: 70% of it, 0.45 high, 0.12
                // thicker than the thin side. For example, a 10×6×0.2 plate gives a 7×0.45×0.32
                // slit.
                var box = mi.Mesh.GetAabb();
                var wide = box.Size.Z <= box.Size.X;
                // Viewing slit: emissive sliver across the plate.
                mi.AddChild(new Godot.MeshInstance3D
                {
                    Name = "ViewingSlit",
                    Mesh = new Godot.BoxMesh { Size = wide ? new Godot.Vector3(box.Size.X * 0.7f, 0.45f, box.Size.Z + 0.12f)
                                                  : new Godot.Vector3(box.Size.X + 0.12f, 0.45f, box.Size.Z * 0.7f) },
                    Position = box.GetCenter() + new Godot.Vector3(0, box.Size.Y * 0.18f, 0),
                    MaterialOverride = Emissive(new Godot.Color(0.55f, 0.8f, 1f), 2.2f),
                    CastShadow = Godot.GeometryInstance3D.ShadowCastingSetting.Off
                });
                // Floor-edge hazard dots at both ends.
                foreach (var s in new[] { -1f, 1f })
                {
                    // Dots sit 0.15 above the plate's bottom and 35% of the long side either side
                    // of its centre.
                    var p = box.GetCenter() + new Godot.Vector3(0, -box.Size.Y * 0.5f + 0.15f, 0)
                          + (wide ? new Godot.Vector3(s * box.Size.X * 0.35f, 0, 0) : new Godot.Vector3(0, 0, s * box.Size.Z * 0.35f));
                    mi.AddChild(new Godot.MeshInstance3D
                    {
                        Mesh = new Godot.BoxMesh { Size = new Godot.Vector3(1.2f, 0.12f, 1.2f) },
                        Position = p, MaterialOverride = Emissive(new Godot.Color("ff9933"), 2f)
                    });
                }
            }
    }

    /// <summary>Kit-space staging props around the bay, scaled to the bay size; a missing
    /// glb is skipped.</summary>
    private void BuildStations(Godot.Node3D bay)
    {
        // P scales layout coordinates authored for a 60×80 bay; with a bay 90 wide, x = −26.5
        // becomes −39.75.
        var st = new Godot.Node3D { Name = "Stations" };
        void P(string name, float x, float z, float yaw)
        {
            x *= _bayDims.X / 60f; z *= _bayDims.Z / 80f;
            // A prop whose scene KitScene can't provide is skipped.
            var root = KitScene(name); if (root == null) return;
            // Props with feet get seated on the floor, measured rather than guessed.
            var meshes = new List<(Godot.Mesh m, Godot.Transform3D local, Godot.Material o)>();
            CollectMeshes(root, Godot.Transform3D.Identity, meshes, true);
            // Lowest mesh bottom in the scene's own space; with under = −0.4 the root goes to
            // FloorY + 0.4, putting the feet on the floor. Yaw does not change this.
            var under = meshes.Count == 0 ? 0f : meshes.Min(m => (m.local * m.m.GetAabb()).Position.Y);
            st.AddChild(root);
            root.Name = name;
            root.Position = new Godot.Vector3(x, FloorY - under, z);
            root.RotationDegrees = new Godot.Vector3(0, yaw, 0);
        }
        void Lamp(float x, float z)  // floor-working pool + warm source
        {
            // The unscaled values go to P, which scales them itself.
            var rx = x; var rz = z;
            x *= _bayDims.X / 60f; z *= _bayDims.Z / 80f;
            // KitScene is only checked for availability here, and P loads the lamp again; the
            // fallback box uses a fixed y of −10.8.
            if (KitScene("hangar_work_lamp") == null)
                Box(st, new Godot.Vector3(0.9f, 0.25f, 0.5f), new Godot.Vector3(x, -10.8f, z),
                    Emissive(new Godot.Color(1f, 0.82f, 0.6f), 4f));
            else P("hangar_work_lamp", rx, rz, x < 0 ? 90f : -90f);
            // The lamp's light uses a fixed y of −11.2 and the scaled x and z.
            st.AddChild(new Godot.OmniLight3D { Position = new Godot.Vector3(x, -11.2f, z), OmniRange = 10f,
                LightEnergy = 1.8f, LightColor = new Godot.Color(1f, 0.78f, 0.52f), ShadowEnabled = false });
        }
        // The props below are placed in 60×80 layout units; Lamp turns the lamp 90° on the
        // negative-x side and −90° on the positive side.
        bay.AddChild(st);
        // West: bench alcove.
        P("hangar_tool_cart", -26.5f, 9f, 90);
        P("hangar_tool_cart", -26.5f, 12.5f, 90);
        P("hangar_prop_bench_vice_01", -27.5f, 16f, 90);
        P("hangar_prop_ammo_box", -27.2f, 19f, 90);
        Lamp(-26f, 14f);
        // East: staging along the service wall.
        P("hangar_parts_rack", 27.5f, 8f, -90);
        P("hangar_parts_rack", 27.5f, 13f, -90);
        P("hangar_container", 26.5f, 18f, -90);
        P("hangar_prop_ammo_box", 24.5f, 10f, -80f);
        P("hangar_prop_ammo_box", 24.6f, 11.4f, -95f);
        P("hangar_prop_ammo_box", 24.4f, 15f, -90f);
        Lamp(26f, 11f);
        // NE fuel/coolant storage.
        P("hangar_fuel_tank", 24f, 26f, -90f);
        P("hangar_coolant_tank", 24f, 31f, -90f);
        P("hangar_cable_bundle", 20f, 28f, 0f);
        P("hangar_prop_ammo_box", 21.5f, 33.5f, 0f);
        P("hangar_prop_ammo_box", 22.9f, 33.6f, 90f);
        Lamp(23f, 28.5f);
        // Robotic assembly arms, plus storage on the west side.
        P("hangar_robot_arm", -11, 9, 180);
        P("hangar_robot_arm", 11, 9, 180);
        P("hangar_parts_rack", -27.5f, 30f, 90);
        P("hangar_service_drone", -22f, 27f, 45);
        P("hangar_prop_ammo_box", -24f, 34f, 0f);
        Lamp(-24.5f, 30f);
    }

    /// <summary>
    /// The fallback is only called when the named material resource is absent.
    /// </summary>
    private static Godot.Material Mat(string name, Func<Godot.Material> fallback) =>
        Godot.ResourceLoader.Exists($"res://assets/materials/{name}.tres")
            ? GD.Load<Godot.Material>($"res://assets/materials/{name}.tres") : fallback();

    /// <summary>Kit → bay-local: rotate 180°Y then lift to the deck plane.</summary>
    private static Godot.Vector3 KitToBay(Godot.Vector3 k) => new(-k.X, FloorY + k.Y, -k.Z);

    /// <summary>
    /// Dressing lives under the bay, not the rotated kit, so its positions use bay axes directly; s
    /// is the bay depth over 80.
    /// </summary>
    private void BuildDressing(Godot.Node3D bay, Godot.Node3D kitDeck)
    {
        var dress = new Godot.Node3D { Name = "Dressing" };
        bay.AddChild(dress);
        var hw = _bayDims.X / 2f; var hd = _bayDims.Z / 2f;
        var s = _bayDims.Z / 80f;
        // Example: a bay 60 wide gives hw = 30, so beams stand at 30 − WallFace.
        var innerX = hw - WallFace;      // beams stand INSIDE the shell's lined inner face
        var floor = FloorY + DeckTop;   // top of the deck tiles
        RestyleWalls(kitDeck);
        FloorLights(dress, hw, hd, floor);
        // The two calls differ only in the last argument, −1 and +1; each result is the z used for
        // a door.
        var z1 = FreeWallZ(21 * s, 1.8f, -1f);
        var z2 = FreeWallZ(21 * s, 1.8f, +1f);
        // The west door at −innerX faces +1 and the east door at +innerX faces −1, toward the
        // room.
        PersonnelDoor(dress, new Godot.Vector3(-innerX, floor, z1), +1f, "CREW DECK  A-1", "A");
        PersonnelDoor(dress, new Godot.Vector3(innerX, floor, z2), -1f, "ENGINEERING  B-2", "B");
        // Service ladder, kept clear of the east door.
        var z3 = FreeWallZ(6 * s, 0.9f, +1f, (z2, 2.6f));
        Ladder(dress, new Godot.Vector3(innerX, floor, z3), -1f, -5f);

        var red = Emissive(new Godot.Color(1f, 0.16f, 0.12f), 3.2f);
        // A thin red strip, 70% of the bay depth long and 6 above the floor, sits 0.03 inside the
        // east beam line; it casts no shadow.
        Box(dress, new Godot.Vector3(DeckTop, 0.14f, _bayDims.Z * 0.7f), new Godot.Vector3(innerX - 0.03f,
            floor + 6f, hd * 0.05f), red).CastShadow = Godot.GeometryInstance3D.ShadowCastingSetting.Off;
        Sign(dress, new Godot.Vector3(innerX - 0.05f, floor + 7.6f, hd * 0.2f), -1f, "BAY 01  ·  RESTRICTED",
            new Godot.Color(1f, 0.25f, 0.2f), 4.2f);
        dress.AddChild(new Godot.OmniLight3D { Name = "RedAccent", Position = new Godot.Vector3(innerX - 1.5f,
            floor + 5.5f, hd * 0.08f), OmniRange = 10f, LightEnergy = 1.6f,
            LightColor = new Godot.Color(1f, 0.2f, 0.15f), ShadowEnabled = false });
        // Four blue lights at x = ±(hw − 6) and z = −0.45·hd or 0.3·hd; range grows only once s
        // passes 4/3. For example, depth 120 gives s = 1.5 and a range of 24.75.
        foreach (var xn in new[] { -1f, 1f }) foreach (var zn in new[] { -0.45f, 0.3f })
            dress.AddChild(new Godot.OmniLight3D { Name = "CatwalkBlue", Position = new Godot.Vector3(xn * (hw - 6),
                -4f, zn * hd), OmniRange = 22f * Godot.Mathf.Max(1f, s * 0.75f), LightEnergy = 3f,
                LightColor = new Godot.Color(0.42f, 0.62f, 1f), ShadowEnabled = false,
                OmniAttenuation = 1.4f });
        // Logs the restyle count and the chosen z positions of the doors and the ladder.
        Log.Info("hangar", $"dressing: {Swaps} wall surfaces restyled, doors at z {z1:0.0} / {z2:0.0}, ladder at z {z3:0.0}");
    }
}
