using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Ships;
using Brarato.Core.World;
using Brarato.Game.Common;
using Godot;
using Godot.Collections;

namespace Brarato.Game.Client.Hangar;

/// <summary>
/// The hangar bay: a 3D deck where the shown ship is displayed, lit and built on.
/// </summary>
public partial class HangarStage : Node3D
{
    /// <summary>True while the active bay is the large build.</summary>
    public bool LargeBay => _layoutFile == LargeLayout;
    /// <summary>
    /// The large layout is only ever chosen when its file is present, so a build without it always
    /// stays in the small bay, however big the ship.
    /// </summary>
    public static bool LargeBayAvailable =>
        FileAccess.FileExists("res://assets/environment/hangar/" + LargeLayout);
    /// <summary>Long carriers and station modules want the large build.</summary>
    public static bool NeedsLargeBay(Aabb box) =>
        box.Size.X > 26 || box.Size.Z > 38 || box.Size.Y > 13;

    /// <summary>Pick the bay build for a ship's volume, rebuilding the deck when the need
    /// changes. Keeps the ship shown: same object, same position.</summary>
    public void EnsureBay(Aabb box)
    {
        // This is stored before the early return so the builder-mode reframe in RebuildBay uses
        // the newest box, even one that arrived mid-switch.
        _lastBayBox = box;
        var want = LargeBayAvailable && NeedsLargeBay(box) ? LargeLayout : SmallLayout;
        // Requests that arrive while a fade is running are dropped. The box above is still
        // recorded.
        if (want == _layoutFile || _bayBusy) return;
        _bayBusy = true;
        // This is set before the fade so that RebuildBay, which runs only when the screen is
        // black, builds the new layout, and LargeBay reports the target straight away.
        _layoutFile = want;
        // fade through black so the swap reads as deliberate, not a glitch
        var fade = new CanvasLayer { Layer = 80, Name = "BayFade" };
        // The overlay starts fully transparent and ignores the mouse, so it never swallows clicks
        // during the fade.
        var shade = new ColorRect { Color = new Color(0, 0, 0, 0), AnchorRight = 1, AnchorBottom = 1,
                                    MouseFilter = Control.MouseFilterEnum.Ignore };
        fade.AddChild(shade);
        AddChild(fade);
        var tw = CreateTween();
        // Sequence: 0.22 s to black, rebuild while hidden, 0.35 s back, then clean up. A whole
        // switch takes about 0.57 s.
        tw.TweenProperty(shade, "color:a", 1.0f, 0.22);
        tw.TweenCallback(Callable.From(RebuildBay));
        tw.TweenProperty(shade, "color:a", 0.0f, 0.35);
        // The busy flag clears only after the fade-out, so no second swap can start while the
        // overlay is still up.
        tw.TweenCallback(Callable.From(() => { fade.QueueFree(); _bayBusy = false; }));
    }

    /// <summary>Tear the deck down and rebuild from the active layout, keeping the shown ship.</summary>
    private void RebuildBay()
    {
        // Focus is lifted before teardown and reapplied after the build, so it attaches to the new
        // deck's nodes rather than freed ones.
        bool focused = BuilderMode && BuildRoot.Visible;
        if (focused) SetBuildFocus(false);
        var old = GetNodeOrNull<Node3D>("Bay");
        // QueueFree only deletes at the end of the frame. Detaching first keeps the lookups for
        // "Bay" from hitting the old deck, and keeps the new deck from clashing with its name.
        if (old != null) { RemoveChild(old); old.QueueFree(); }
        _bayDims = new Vector3(60, 30, 80);          // readout defaults until the new build reports
        _proceduralBay = false;
        // The beacon lights belonged to the old deck. BuildGate refills this list.
        _beacons.Clear();
        _crane = null;
        _hoist = null;
        BuildDeck();
        if (_shown != null && !BuilderMode)
        {
            ShowShip(_shown);                         // re-place it at the new stations
        }
        else if (BuilderMode)                          // dock return: idle deck, fit-everything frame
        {
            ShowPreview(false);
            FrameBuilder(_lastBayBox, false, false, 8f);
        }
        if (focused) SetBuildFocus(true);
        // The camera volume and obstacles are recomputed lazily on the next use, from the new
        // deck.
        _camDirty = true;
        Log.Info("hangar", $"bay switched to {_layoutFile} ({_bayDims})");
    }

    /// <summary>
    /// Builds the procedural room: walls, panels, pillars, strips, catwalks and booth, then the
    /// gate, ceiling and dust.
    /// </summary>
    private void BuildRoom(Node3D bay)
    {
        var cube = new BoxMesh { Size = Vector3.One };
        var vcol = new StandardMaterial3D { VertexColorUseAsAlbedo = true, Roughness = 0.62f,
                                            Metallic = 0.45f };
        var darkMetal = Metal("1b1e22", 0.85f, 0.25f);
        var rib       = Metal("4a5058", 0.5f, 0.6f);
        var subDeck   = Metal("383d43", 0.55f, 0.55f);
        var kick      = new StandardMaterial3D { AlbedoColor = new Color("b98a2c"), Roughness = 0.65f,
                                                 Metallic = 0.15f };
        float vy = FloorY, ceilY = 21;

        // A closed box: side walls, back wall and ceiling. It is a room entered through the gate,
        // which is what gives the interior its depth.
        Box(bay, new Vector3(1.5f, 38, 102), new Vector3(-49.2f, vy + 18, 3), darkMetal);
        Box(bay, new Vector3(1.5f, 38, 102), new Vector3(49.2f, vy + 18, 3), darkMetal);
        Box(bay, new Vector3(100, 38, 1.5f), new Vector3(0, vy + 18, -47.2f), darkMetal);
        Box(bay, new Vector3(100, 1.5f, 102), new Vector3(0, ceilY + 1, 3), darkMetal);

        // Panel shades come from this generator, so the seed fixes the exact colour of every
        // panel.
        var rng = new Random(7);                       // fixed seed: the same layout every run
        var panelXforms = new List<Transform3D>();
        var panelColors = new List<Color>();
        void Panel(Vector3 pos, Vector3 size)
        {
            panelXforms.Add(At(pos, size));
            // Brightness falls in 0.20–0.26, with a slight blue lift. For example, bi = 0.23 gives
            // (0.23, 0.242, 0.26).
            float bi = 0.20f + (float)rng.NextDouble() * 0.06f;
            panelColors.Add(new Color(bi, bi + 0.012f, bi + 0.030f));
        }
        // Wall panels around the room: west/east/north walls at full height, plus the ceiling.
        // Gaps between panels read as shutter seams.
        for (float pz = RoomBack + 2.5f; pz < RoomGate - 2; pz += 5f)        // west/east walls
            for (float py = 2.6f; py < 35; py += 5.6f)
                foreach (int side in new[] { -1, 1 })
                    Panel(new Vector3(side * 47.8f, vy + py, pz), new Vector3(0.4f, 5.4f, 4.8f));
        // A 5-unit stride with 4.8-unit panels leaves 0.2-unit seams. Vertically, a 5.6 stride
        // with 5.4-high panels does the same.
        for (float px = -RoomW + 2.5f; px < RoomW - 2; px += 5f)            // north wall
            for (float py = 2.6f; py < 35; py += 5.6f)
                Panel(new Vector3(px, vy + py, -45.8f), new Vector3(4.8f, 5.4f, 0.4f));
        // Ceiling panels use a 10 stride and are 9.4 wide, leaving 0.6-unit seams.
        for (float px = -RoomW + 5; px < RoomW - 4; px += 10f)              // ceiling panels
            for (float pz = RoomBack + 5; pz < RoomGate - 4; pz += 10f)
                Panel(new Vector3(px, ceilY - 0.3f, pz), new Vector3(9.4f, 0.4f, 9.4f));
        // The vertex-colour material is what lets each panel's entry in panelColors show. All
        // panels are drawn as one multimesh.
        Repeat(bay, "WallPanels", cube, vcol, panelXforms, panelColors);

        var colXforms = new List<Transform3D>();
        // "<=" puts a pillar at both the back and the gate end.
        for (float pz = RoomBack; pz <= RoomGate; pz += 10f)                // side-wall pillars
            foreach (int side in new[] { -1, 1 })
                colXforms.Add(At(new Vector3(side * 47.1f, vy + 18, pz), new Vector3(1.8f, RoomH, 1.6f)));
        for (float px = -RoomW + 10; px < RoomGate - 5; px += 10f)          // north-wall pillars
            colXforms.Add(At(new Vector3(px, vy + 18, -45.1f), new Vector3(1.6f, RoomH, 1.8f)));
        foreach (float wy in new[] { 12.4f, GateH })                         // two rail bands on side and north walls
        {
            foreach (int side in new[] { -1, 1 })
                colXforms.Add(At(new Vector3(side * 47.3f, vy + wy, 3), new Vector3(1.2f, 1.1f, 98)));
            colXforms.Add(At(new Vector3(0, vy + wy, -45.3f), new Vector3(96, 1.1f, 1.2f)));
        }
        Repeat(bay, "Pillars", cube, rib, colXforms);

        var kickXforms = new List<Transform3D>();                            // yellow floor kick plates
        foreach (int side in new[] { -1, 1 })
            kickXforms.Add(At(new Vector3(side * 47.55f, vy + 0.6f, 3), new Vector3(0.3f, 1.2f, 98)));
        kickXforms.Add(At(new Vector3(0, vy + 0.6f, -45.55f), new Vector3(96, 1.2f, 0.3f)));
        Repeat(bay, "KickPlates", cube, kick, kickXforms);

        var stripXforms = new List<Transform3D>();                           // warm fill strips along the walls above the catwalks
        foreach (int side in new[] { -1, 1 })
            for (float sz = RoomBack + 5; sz < RoomW; sz += 10f)
                stripXforms.Add(At(new Vector3(side * 46.65f, vy + 11.6f, sz), new Vector3(0.15f, 0.18f, 7)));
        for (float sx = -RoomW + 5; sx < RoomGate - 5; sx += 10f)
            stripXforms.Add(At(new Vector3(sx, vy + 11.6f, -44.65f), new Vector3(7, 0.18f, 0.15f)));
        Repeat(bay, "LightStrips", cube, Emissive(new Color(1.0f, 0.86f, 0.66f, 1f), 3.2f), stripXforms);

        var catwalkXforms = new List<Transform3D>();                         // side catwalks with light beams
        foreach (int side in new[] { -1, 1 })
        {
            float inner = side * (RoomW - 3.2f);
            catwalkXforms.Add(At(new Vector3(inner, vy + 10, 3), new Vector3(3.6f, 0.3f, 96)));     // deck
            catwalkXforms.Add(At(new Vector3(inner - side * 1.75f, vy + 11.1f, 3), new Vector3(0.12f, 0.12f, 96)));
            for (float rz = RoomBack + 2; rz < RoomGate - 1; rz += 3f)        // rails
                catwalkXforms.Add(At(new Vector3(inner - side * 1.75f, vy + 10.6f, rz), new Vector3(0.1f, 1.1f, 0.1f)));
            for (float dz = RoomBack + 8; dz < RoomGate - 5; dz += 16f)       // down-light beams + fittings
            {
                catwalkXforms.Add(At(new Vector3(inner, vy + 9.3f, dz), new Vector3(0.25f, 1.2f, 0.25f)));
                // These lights go straight into the bay and compete for the budget in
                // BudgetLights.
                bay.AddChild(new OmniLight3D { Position = new Vector3(inner - side * 0.6f, vy + 12.5f, dz),
                                               OmniRange = 14, LightEnergy = 1.4f,
                                               LightColor = new Color(1.0f, 0.72f, 0.4f, 1f) });
            }
        }
        Repeat(bay, "Catwalks", cube, subDeck, catwalkXforms);

        // a control booth with an operator's window, recessed up on the north wall
        var booth = new Node3D { Name = "Booth", Position = new Vector3(-36, vy + 15, -42.8f) };
        bay.AddChild(booth);
        Box(booth, new Vector3(14, 6, 5),  new Vector3(0, 0, 0), subDeck);
        Box(booth, new Vector3(13, 2.6f, 0.1f),  new Vector3(0, 0.6f, 2.55f),
            new StandardMaterial3D { AlbedoColor = new Color(0.9f, 0.62f, 0.3f, 1f), EmissionEnabled = true,
                Emission = new Color(1.0f, 0.65f, 0.30f, 1f), EmissionEnergyMultiplier = 1.6f,
                Roughness = 0.1f });                                                     // glass
        for (int k = 0; k < 4; k++)                                        // little status panels inside
            Box(booth, new Vector3(1.6f, 0.9f, 0.08f), new Vector3(-4.5f + k * 3f, 0.3f, 2.62f),
                Emissive(k % 2 == 0 ? new Color(0.3f, 0.85f, 1f, 1f) : new Color(1.0f, 0.70f, 0.25f, 1f), 2.5f));
        Box(booth, new Vector3(14.4f, 0.4f, 6), new Vector3(0, -3.2f, 0.4f), rib);     // sill — wall-mounted
        booth.AddChild(new OmniLight3D { Position = new Vector3(0, 0.5f, 4.5f), OmniRange = 16,
                                         LightEnergy = 2.2f, LightColor = new Color(1f, 0.7f, 0.4f, 1f) });

        BuildGate(bay, darkMetal, rib, kick);
        BuildCeiling(bay, rib);
        BuildLife(bay);
    }

    private void BuildGate(Node3D bay, Material dark, Material rib, Material hazard)
    {
        float vy = FloorY, flankW = 25f;
        // flanking walls increasing the sense of depth
        foreach (int side in new[] { -1, 1 })
        {
            // With flankW = 25, each flank is 27 wide and centred at x = ±36.5, so it spans 23 to
            // 50 on each side.
            Box(bay, new Vector3(flankW + 2, 38, 2), new Vector3(side * (50 - flankW / 2 - 1), vy + 18, 53), dark);
            Box(bay, new Vector3(2.4f, 28, 2.8f), new Vector3(side * 24.2f, vy + 14, 52.4f), hazard);
            Box(bay, new Vector3(12, GateH, 1.2f), new Vector3(side * 30, vy + 13, 51.1f), rib);
        }
        // The centre sits at GateH + 5.5 and the half-height is 5.5, so the lintel's underside
        // lies exactly at the top of the opening.
        Box(bay, new Vector3(RoomGate, 11, 2.4f), new Vector3(0, vy + GateH + 5 + 0.5f, 52.6f), rib);   // lintel
        Box(bay, new Vector3(RoomW, 0.5f, 0.3f), new Vector3(0, vy + GateH + 0.6f, 51.3f),
            Emissive(new Color(0.35f, 0.85f, 1.0f, 1f), 3f));                          // header strip

        // The gate shield: a flat, double-sided metal plane across the opening.
        var shield = new MeshInstance3D {
            Name = "GateShield", Mesh = new QuadMesh { Size = new Vector2(GateW, GateH) },
            Position = new Vector3(0, vy + 13, 52.2f), RotationDegrees = new Vector3(0, 180, 0),
            MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color("23272c"),
                Metallic = 0.6f, Roughness = 0.55f, CullMode = BaseMaterial3D.CullModeEnum.Disabled } };
        // With culling disabled, the single quad shows from inside and outside the bay.
        bay.AddChild(shield);
        Box(bay, new Vector3(32.2f, 0.45f, 0.3f), new Vector3(0, vy + 17.68f, 51.9f),
            Emissive(new Color(0.55f, 0.8f, 1.0f, 1f), 2.2f));                         // top trim

        var shieldLight = new SpotLight3D { Name = "GateRim", LightColor = new Color(0.55f, 0.75f, 1.0f, 1f),
            LightEnergy = 7f, SpotRange = 110, SpotAngle = 38, LightVolumetricFogEnergy = 2.2f,
            ShadowEnabled = false };
        bay.AddChild(shieldLight);
        // LookAtFromPosition works on the global transform, so the light must be in the tree
        // first. The same applies to the flood rigs.
        shieldLight.LookAtFromPosition(new Vector3(8, vy + GateH - 4, 58), new Vector3(0, vy + 6, 0));

        foreach (int side in new[] { -1, 1 })                              // port warning beacons
        {
            var bm = Emissive(new Color(1.0f, 0.55f, 0.15f, 1f), 4f);
            Box(bay, new Vector3(0.8f, 0.8f, 0.8f), new Vector3(side * 24.2f, vy + GateH + 2.2f, 51.4f), bm);
            var bl = new OmniLight3D { Position = new Vector3(side * 24.2f, vy + GateH + 2.2f, 50),
                                       OmniRange = 12, LightEnergy = 2, LightColor = new Color(1, 0.55f, 0.15f, 1f) };
            bay.AddChild(bl);
            // Phases 0 and 0.5 make the two port beacons blink alternately.
            _beacons.Add((bl, bm, side > 0 ? 0f : 0.5f));
        }
    }

    /// <summary>
    /// Builds the overhead structure: trusses, flood rigs, the moving crane and the wall conduits.
    /// </summary>
    private void BuildCeiling(Node3D bay, Material rib)
    {
        float ceilY = 21;
        // exposed overhead structure: imported truss segments span the bay, with
        // procedural girders when no truss asset is present.
        for (float pz = -36; pz < RoomW; pz += 14f)
        {
            Node3D g = Env("env_station_truss") ?? new MeshInstance3D {
                Mesh = new BoxMesh { Size = new Vector3(1.6f, 1.6f, 96) }, MaterialOverride = rib };
            bay.AddChild(g);
            // This scales the segment so its longest extent is 96 units. The 0.1 floor avoids a
            // divide by zero on an empty mesh.
            g.Scale = Vector3.One * (96f / Mathf.Max(MaxExtent(g), 0.1f));
            g.Position = new Vector3(0, ceilY - 2.5f, pz);
            // Turned 90° so the 96-unit length runs across the bay along X.
            g.RotationDegrees = new Vector3(0, 90, 0);
        }

        // overhead flood rigs (housing + lens + spot) mounted under the frames, not floating
        var floods = new[] { new Vector3(-20, ceilY - 4, -16), new Vector3(20, ceilY - 4, -16),
                             new Vector3(-20, ceilY - 4, 22), new Vector3(20, ceilY - 4, 22) };
        var rigMetal = Metal("2b2f34", 0.5f, 0.7f);
        var lensMat = Emissive(new Color(1f, 0.9f, 0.75f, 1f), 6f);
        for (int k = 0; k < floods.Length; k++)
        {
            var rig = new Node3D { Name = $"FloodRig{k}" };
            bay.AddChild(rig);
            // A look-at points local -Z at the target, which is why the lens and the spot below
            // sit on -Z.
            rig.LookAtFromPosition(floods[k], new Vector3(0, -9, 0));       // beam rains down on the deck
            Box(rig, new Vector3(2.2f, 2.2f, 1.6f), Vector3.Zero, rigMetal);
            Box(rig, new Vector3(1.8f, 1.8f, 0.1f), new Vector3(0, 0, -0.85f), lensMat);
            Box(bay, new Vector3(0.25f, 3.5f, 0.25f), floods[k] + new Vector3(0, 2.2f, 0), rigMetal);  // stalk
            // Only rigs 0 and 1, the pair at z = -16, keep shadows.
            var sp = new SpotLight3D
            {
                LightColor = new Color(1.0f, 0.84f, 0.66f, 1f), LightEnergy = 11, SpotRange = 80,
                SpotAngle = 26, SpotAngleAttenuation = 0.8f, ShadowEnabled = k < 2,
                LightVolumetricFogEnergy = 1.6f, Position = new Vector3(0, 0, -1)
            };
            rig.AddChild(sp);
        }

        // overhead maintenance crane: gantry along X sliding on the bay axis, hoist trolley along X
        _crane = new Node3D { Name = "Crane", Position = new Vector3(0, ceilY - 7, 0) };
        bay.AddChild(_crane);
        var crane = _crane;
        var craneBrass = new StandardMaterial3D { AlbedoColor = new Color("c79a2e"), Roughness = 0.5f, Metallic = 0.4f };
        Box(crane, new Vector3(92, 1.6f, 1.4f), Vector3.Zero, craneBrass);                 // gantry beam (X = travel)
        Box(crane, new Vector3(92, 0.4f, 0.4f), new Vector3(0, -1.0f, 0.9f), rib);         // guide rail
        // Its X is overwritten every frame by AnimateBay, so -12 only shows before the first tick.
        _hoist = new Node3D { Position = new Vector3(-12, -1.6f, 0) };
        crane.AddChild(_hoist);
        var hoist = _hoist;
        Box(hoist, new Vector3(2.4f, 1.6f, 2.4f), new Vector3(0, -0.4f, 0), rigMetal);     // little house
        Box(hoist, new Vector3(0.12f, 5, 0.12f), new Vector3(0, -3.6f, 0), rib);           // cable
        Box(hoist, new Vector3(1.4f, 0.6f, 0.9f), new Vector3(0, -6.2f, 0), craneBrass);   // hook block

        // service conduits along both walls at beam height
        foreach (int side in new[] { -1, 1 })
            Box(bay, new Vector3(1.2f, 1.2f, 98), new Vector3(side * 46.5f, ceilY - 6.5f, 3), rib);
    }

    /// <summary>
    /// The dust is parented to the bay, so it is freed with the deck on a switch.
    /// </summary>
    private void BuildLife(Node3D bay)
    {
        // dust motes drifting through the bay; they live and die with the deck.
        // The GPU particle system holds hundreds of motes at almost no CPU cost.
        var pRoot = bay;
        var mat = new ParticleProcessMaterial {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(30, 14, 30), Gravity = new Vector3(0, -0.02f, 0),
            Direction = new Vector3(1, 0.2f, 0.4f), Spread = 180, InitialVelocityMin = 0.05f, InitialVelocityMax = 0.25f,
            ScaleMin = 0.5f, ScaleMax = 0.9f };
        var pm = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha, BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            AlbedoColor = new Color(1f, 0.92f, 0.80f, 0.22f),
            DistanceFadeMode = BaseMaterial3D.DistanceFadeModeEnum.PixelAlpha, DistanceFadeMinDistance = 1.5f,
            DistanceFadeMaxDistance = 6 };
        // Preprocess equal to Lifetime fills the field on the first frame. The visibility box must
        // enclose the 60×28×60 emitter plus drift, because the particles are culled by that box,
        // not by their real positions.
        var dust = new GpuParticles3D {
            Name = "Dust", Amount = 500, Lifetime = 14, Preprocess = 14, Position = new Vector3(0, 0, 0),
            ProcessMaterial = mat,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.035f, 0.035f), Material = pm },
            VisibilityAabb = new Aabb(new Vector3(-40, -20, -40), new Vector3(80, 40, 80)),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        pRoot.AddChild(dust);
    }

    /// <summary>
    /// Drives beacon blinking and crane travel from the accumulated time _life.
    /// </summary>
    private void AnimateBay(double delta)
    {
        _life += delta;
        foreach (var (nl, nm, ph) in _beacons)
        {
            // A beacon light can already be freed, by the budget or a deck teardown.
            if (!GodotObject.IsInstanceValid(nl)) continue;
            // The period is 1/0.8 = 1.25 s, and the light is on for the first 18% of it, about
            // 0.225 s. A phase of 0.5 offsets the other beacon by 0.625 s.
            bool on = (_life * 0.8 + ph) % 1.0 < 0.18;
            nl.LightEnergy = on ? 3 : 0;
            nm.EmissionEnergyMultiplier = on ? 6 : 0.3f;
        }
        if (_crane != null && GodotObject.IsInstanceValid(_crane))                     // gantry creeps along the bay
        {
            // The gantry travels between z = 10 and 35 over about 126 s. On the kit deck it runs
            // from -35 to -10.
            float z = (float)(22.5 + Math.Sin(_life * 0.05) * 12.5)
                      * (_crane.GetParent()?.Name == "KitDeck" ? -1 : 1);   // mirrored on the kit deck
            _crane.Position = new Vector3(_crane.Position.X, _crane.Position.Y, z);
            // The hoist swings ±18 on X over about 79 s, out of step with the gantry.
            if (_hoist != null) _hoist.Position = new Vector3((float)(Math.Sin(_life * 0.08 + 1) * 18), _hoist.Position.Y, 0);
        }
    }

    // diagnostics (--perf-log): fps, draw calls, primitives, objects while the bay is up
    private void PerfLog(double delta)
    {
        if (!Args.Has("--perf-log")) return;
        _perfT += delta;
        // The first 6 s are skipped. After that, each log line averages fps over a window of at
        // least 4 s.
        if (_perfT < 6) return;             // let the bay finish streaming in
        _perfAcc += delta; _perfFrames++;
        if (_perfAcc >= 4.0)
        {
            const string c = "perf";
            Log.Info(c, $"hangar {GetViewport().GetVisibleRect().Size} window {GetWindow().Size}: {_perfFrames / _perfAcc:0.0} fps, " +
                        $"draw calls {Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame)}, " +
                        $"objects {Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame)}, " +
                        $"primitives {Performance.GetMonitor(Performance.Monitor.RenderTotalPrimitivesInFrame)}");
            _perfAcc = 0; _perfFrames = 0;
        }
    }
    // ---------- world-fit lighting ---------------------------------------------------
    // The hero key, fill and rim follow the shown ship: their throw, range, cone and energy scale
    // with its radius so a small craft and a carrier both read.
    private void UpdateShowcase(float r, float lift)
    {
        var ship = new Vector3(0, lift, 0);
        // The throw distance d = r·2.4 is held to 16–30. For example, r = 5 gives 16, r = 10 gives
        // 24, and r = 20 gives 30.
        float d = Mathf.Clamp(r * 2.4f, 16, 30);
        void Aim(string name, Vector3 dir, float energy)
        {
            // The recursive search with owned = false also finds lights created at runtime. A
            // missing light is skipped silently.
            if (FindChild(name, true, false) is not SpotLight3D light) return;
            light.LookAtFromPosition(ship + dir.Normalized() * d, ship);
            light.SpotRange = d * 1.9f;
            // The cone half-angle covers 1.25·r at distance d. For r = 10 and d = 24 that is
            // atan(0.52), about 27.5°.
            light.SpotAngle = Mathf.Clamp(Mathf.RadToDeg(Mathf.Atan(r * 1.25f / d)), 12, 70);
            // For the key at r = 10 and d = 24: 26 × 0.8^1.2 × 0.833 ≈ 16.6.
            light.LightEnergy = energy * Mathf.Pow(d / 30f, 1.2f) * Mathf.Clamp(r / 12f, 0.8f, 1.6f);
        }
        Aim("HeroKey", new Vector3(-0.55f, 0.85f, -0.9f), 26);
        Aim("HeroFill", new Vector3(1, 0.3f, -0.45f), 9);
        Aim("HeroRim", new Vector3(-0.15f, 0.6f, 1), 18);
    }

    /// <summary>Keep the bay's lights within the renderer budget: the ones nearest the deck centre
    /// stay, the rest are dropped; only the first spots keep their shadows.</summary>
    private void BudgetLights(Node3D bay)
    {
        var center = new Vector3(0, -7, 0);
        // Hero lights are left out because UpdateShowcase drives them.
        var lights = bay.FindChildren("*", "Light3D", true, false).OfType<Light3D>()
            .Where(l => !l.Name.ToString().StartsWith("Hero", StringComparison.Ordinal))
            .ToList();
        int omni = 0, spot = 0, dropped = 0;
        // Lights are ranked nearest to (0,-7,0) first. Because the counters post-increment,
        // exactly the first MaxOmni omni and MaxSpot spot lights survive.
        foreach (var light in lights.OrderBy(l => l.GlobalPosition.DistanceSquaredTo(center)))
        {
            bool keep = light switch
            {
                OmniLight3D => omni++ < MaxOmni,
                SpotLight3D => spot++ < MaxSpot,
                _ => true
            };
            if (!keep)
            {
                light.QueueFree();
                dropped++;
            }
            else
            {
                // The spot counter has already counted this light, so only the first two kept
                // spots can keep a shadow. Spots that had none never gain one.
                if (light is SpotLight3D s) s.ShadowEnabled = s.ShadowEnabled && spot <= 2;
                light.DistanceFadeEnabled = true;
                // Fading starts at 90 for an 80-deep bay and scales with depth. For example, Z =
                // 120 gives 135.
                light.DistanceFadeBegin = 90f * _bayDims.Z / 80f;
                light.DistanceFadeLength = 30;
            }
        }
        if (dropped > 0)
            Log.Info("hangar", $"light budget: kept {Math.Min(omni, MaxOmni)} omni + {Math.Min(spot, MaxSpot)} spot, dropped {dropped}");
    }

    // ---------- camera collision ---------------------------------------------------
    public Aabb BayVolume => _bayBox;
    /// <summary>The deck's camera obstacles in world space: every instance of an obstacle-named
    /// multimesh, plus the boxes of station and cradle pieces and of obstacle-named kit-deck pieces.
    /// Rebuilt lazily after a bay switch, like <see cref="BayVolume"/>.</summary>
    public IReadOnlyList<Aabb> CameraObstacles => _camObstacles;
    /// <summary>The shown ship's overall box in the stage's world space (preview position plus
    /// build bounds), or null in builder mode / idle.</summary>
    private Aabb? ShipBox => _shown != null && _preview.Visible && !BuilderMode
        ? new Aabb(_shownBox.Position + _preview.Position, _shownBox.Size) : null;

    /// <summary>Recompute the bay volume and the camera obstacle set from the current deck.</summary>
    private void RebuildCamCollision()
    {
        // The obstacle list is cleared below even when there is no bay, so stale boxes never
        // outlive the deck.
        _camDirty = false;
        float inset = 1.7f;
        // With the default dims (60, 30, 80), the camera box spans x from -28.3 (width 56.6), 26
        // units up from -14.5, and z from -38.3 (depth 76.6).
        _bayBox = _proceduralBay
            ? new Aabb(new Vector3(-RoomW + inset, -14.5f, RoomBack + inset),
                       new Vector3((RoomW - inset) * 2, 31.5f, 98 - 2 * inset))
            : new Aabb(new Vector3(-_bayDims.X / 2 + inset, -14.5f, -_bayDims.Z / 2 + inset),
                       new Vector3(_bayDims.X - 2 * inset, _bayDims.Y - 3.5f - 0.5f, _bayDims.Z - 2 * inset));
        _camObstacles.Clear();
        var bay = GetNodeOrNull<Node3D>("Bay");
        if (bay == null) return;
        // The search uses owned = false, because deck nodes built at runtime have no owner.
        foreach (Node child in bay.FindChildren("*", string.Empty, true, false))
        {
            if (child is MultiMeshInstance3D mmi && mmi.Multimesh is { } mm && mm.Mesh is { } mesh
                && IsObstacle(mmi.Name))
            {
                var box = mesh.GetAabb();
                for (int i = 0; i < mm.InstanceCount; i++)
                    _camObstacles.Add(mmi.GlobalTransform * mm.GetInstanceTransform(i) * box);
                continue;
            }
            // Multimeshes without an obstacle name are skipped entirely.
            if (child is not Node3D node || child is MultiMeshInstance3D) continue;
            var parent = child.GetParent()?.Name;
            // Only direct children of these groups count, each taken as its whole subtree's box.
            // Deeper descendants are not added a second time.
            bool piece = parent == "Stations" || parent == "Cradle"
                         || (parent == "KitDeck" && IsObstacle(child.Name));
            if (!piece) continue;
            if (SubtreeBox(node) is Aabb sub) _camObstacles.Add(sub);
        }
    }

    static bool IsObstacle(string name)
    {
        // Prefix matching is ordinal, so it is case-sensitive.
        foreach (string p in ObstaclePrefixes) if (name.StartsWith(p, StringComparison.Ordinal)) return true;
        return false;
    }
}
