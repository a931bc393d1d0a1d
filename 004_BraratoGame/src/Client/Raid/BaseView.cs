/*
 * Builds the client-side scenery for each raid base in the session layout, recolours it every
 * frame from the client's base state, and drives the on-foot prompt for hacking a vault or
 * sabotaging a power core. _Ready builds one node tree per base whose definition is found and
 * keeps that base's emissive materials and pad light in a SiteNodes entry. _Process reads power
 * and docking state from the client each frame, then runs ShowInterior, Interact and Shots in that
 * order. Interact repeats a BaseAccess action while the interact key is held, and Shots runs a
 * screenshot and draw-call measurement sequence only when the --base-shots argument was given.
 * DrawMarkers is a static helper that reports map markers through a caller-supplied callback.
 */
using System;
using System.Linq;
using Brarato.Core.World;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Godot;
namespace Brarato.Game.Client.Raid;

/// The outposts: the landing pad and its strut rig below, the lit doorway,
/// blinking warning LEDs at the corners. Power state recolours them in place after the
/// server's snapshot lands — there is no "power went out" event to miss.
public partial class BaseView : Node3D
{
    /// <summary>
    /// Must be set at construction; _Ready reads its Layout, and the per-frame code reads its
    /// client, ship nodes, view mode and camera through it.
    /// </summary>
    public required RaidSession Session;

    private RaidClient C => Session.C;

    /// <summary>
    /// Holds one entry for each base whose definition was found in _Ready; a base with an unknown
    /// BaseId gets no scenery and is never recoloured or prompted.
    /// </summary>
    private readonly System.Collections.Generic.List<SiteNodes> _sites = new();
    /// <summary>
    /// Keeps the materials and light that Build gave one base's meshes, so _Process can change
    /// their emission and colour in place instead of rebuilding nodes.
    /// </summary>
    private sealed class SiteNodes
    {
        public required BaseSite Site;
        public required BaseDefinition Def;
        public required StandardMaterial3D Rim, Blink, Frame;
        public required OmniLight3D PadLight;
        /// <summary>
        /// Stays null until the crew first stands near a terminal at this base; Interact creates it
        /// on demand.
        /// </summary>
        public Label3D Prompt;
    }

    public override void _Ready()
    {
        // With no layout nothing is built, _sites stays empty and _shotDir stays unset, so
        // _Process does no per-base work and Shots returns at once.
        if (Session.Layout == null) return;
        foreach (var site in Session.Layout.Bases)
        {
            var def = GameData.Content.Bases.Base(site.BaseId);
            if (def != null) _sites.Add(Build(site, def));
        }
        // Shots returns immediately while this is null.
        _shotDir = Args.Get("--base-shots");
    }
    private SiteNodes Build(BaseSite site, BaseDefinition def)
    {
        var root = new Node3D { Name = $"Base{site.Id}" };
        AddChild(root);
        // Every mesh and light below is positioned in the base's structure space; this root
        // transform carries them all into the world.
        root.Transform = site.StructureXform;
        var conc = GameAssets.Material(new Color("2a2e33"), 0.7f, 0.55f, 0);
        var rim = GameAssets.Material(new Color("f0a92e"), 0.2f, 0.4f, 2.2f);
        var blink = GameAssets.Material(new Color("ff3b2e"), 0, 0.5f, 4);
        var frame = GameAssets.Material(new Color("6cb6ff"), 0, 0.4f, 2.5f);
        const float scale = 0.7f;
        var pos = ShipGeometry.V(BaseRules.PadCenter);
        // Six radial segments give a hexagonal deck, and the bottom radius of 12 × 0.92 = 11.04
        // makes it taper slightly.
        root.AddChild(new MeshInstance3D { Name = "PadDeck", Position = pos + new Vector3(0, -0.4f, 0),
            Mesh = new CylinderMesh { TopRadius = 12, BottomRadius = 12 * 0.92f, Height = 0.7f,
                RadialSegments = 6, Rings = 1 }, MaterialOverride = conc });
        // The torus is squashed to 0.15 of its height so it reads as a flat ring lying on the
        // deck.
        root.AddChild(new MeshInstance3D { Name = "PadRim", Position = pos + new Vector3(0, 0.02f, 0),
            Mesh = new TorusMesh { InnerRadius = 10.9f, OuterRadius = 12 * 0.95f,
                Rings = 6, RingSegments = 4 }, MaterialOverride = rim, Scale = new Vector3(1, 0.15f, 1),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off }); // flat decal ring
        var strutMesh = new BoxMesh { Size = new Vector3(0.8f, 0.8f, 1) };
        // Four angles in radians around the pad, one strut each.
        foreach (var a in new float[] { 0.6f, 2.5f, 3.8f, 5.7f })
        {
            // Struts attach at 0.7 of the deck radius, 12 × 0.7 = 8.4 units from the pad centre
            // and 0.6 below it.
            var rimAt = pos + new Vector3(MathF.Cos(a) * 12 * scale, -0.6f, MathF.Sin(a) * 12 * scale);
            // site.Pos is a world position; the inverse structure transform brings it into the
            // root's local space, so the strut direction matches the local rimAt.
            var hull = site.StructureXform.AffineInverse() * site.Pos;
            var dir = (hull - rimAt).Normalized();
            // Struts reach 35% of the way toward the hull, capped at 30: a distance of 40 gives
            // 14, a distance of 200 gives 30.
            float len = MathF.Min(rimAt.DistanceTo(hull) * 0.35f, 30);
            var strut = new MeshInstance3D { Name = "PadStrut", Mesh = strutMesh, MaterialOverride = conc };
            root.AddChild(strut);
            // The box is 1 unit long on Z, scaled to len and turned to face dir, then centred half
            // a length along dir so it starts at rimAt. The up hint swaps to Forward when dir is
            // nearly vertical, since LookingAt cannot use an up vector parallel to the view
            // direction.
            strut.Transform = new Transform3D(
                Basis.LookingAt(dir, MathF.Abs(dir.Y) > 0.95f ? Vector3.Forward : Vector3.Up) * Basis.FromScale(new Vector3(1, 1, len)),
                rimAt + dir * len * 0.5f);
        }
        // the entry doorway frame
        var door = new Vector3(1.25f, 1.25f, -0.08f);
        // Four thin bars form the frame: top, bottom and two sides, giving an opening about 2.8
        // wide by 2.6 tall around the door point.
        foreach (var (o, sz) in new (Vector3, Vector3)[]
            { (new Vector3(0, 1.3f, 0), new Vector3(2.8f, 0.12f, 0.12f)), (new Vector3(0, -1.2f, 0), new Vector3(2.8f, 0.12f, 0.12f)),
              (new Vector3(1.35f, 0, 0), new Vector3(0.12f, 2.6f, 0.12f)), (new Vector3(-1.35f, 0, 0), new Vector3(0.12f, 2.6f, 0.12f)) })
            root.AddChild(new MeshInstance3D { Name = "DoorFrame", Position = door + o, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Mesh = new BoxMesh { Size = sz }, MaterialOverride = frame });
        // warning LEDs at the four corners
        var ledMesh = new SphereMesh { Radius = 0.35f, Height = 0.7f, RadialSegments = 8, Rings = 4 };
        // All four LEDs share one mesh and the one blink material, so a single emission change in
        // _Process switches them together.
        foreach (var corner in new Vector3[] { new(-5.2f, 5.4f, 0.2f), new(7.7f, 5.4f, 0.2f), new(-2.7f, 5.4f, 19.8f), new(5.2f, 5.4f, 19.8f) })
            root.AddChild(new MeshInstance3D { Name = "Blinker", Position = corner, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Mesh = ledMesh, MaterialOverride = blink });
        // Colour and energy here are the powered, not-docked values that _Process writes back each
        // frame.
        var padLight = new OmniLight3D { Name = "PadLight", OmniRange = 26, LightEnergy = 2.2f, LightColor = new Color(1f, 0.72f, 0.35f), Position = pos + new Vector3(0, 5, 0), ShadowEnabled = false };
        root.AddChild(padLight);
        // Flood lights are not kept in SiteNodes, so power loss never dims them.
        foreach (var fl in new Vector3[] { new(1.25f, 9, 10), new(-9, 3, 4), new(11, 3, 16) })
            root.AddChild(new OmniLight3D { Name = "Flood", OmniRange = 34, LightEnergy = 1.4f, LightColor = new Color(1, 0.86f, 0.66f), Position = fl, ShadowEnabled = false });
        root.AddChild(new OmniLight3D { Name = "DoorLight", OmniRange = 10, LightEnergy = 1.6f, LightColor = new Color(0.55f, 0.75f, 1f),
            Position = door + new Vector3(0, 0.5f, -2), ShadowEnabled = false });
        return new SiteNodes { Site = site, Def = def, Rim = rim, Blink = blink, Frame = frame, PadLight = padLight };
    }

    private float _blinkT;
    public override void _Process(double delta)
    {
        float dt = (float)delta;
        // Grows without bound; only its remainder modulo 1.6 is used.
        _blinkT += dt;
        // LEDs are lit for the first 0.25 s of each 1.6 s cycle.
        bool lit = (_blinkT % 1.6f) < 0.25f; // shared strobe phase for every base
        foreach (var s in _sites)
        {
            var b = C.Bases.BySite.GetValueOrDefault(s.Site.Id);
            // A base the client has no state for is drawn as powered.
            bool on = b?.Powered ?? true;
            // The lit values 4, 2.5 and 2.2 match the emission energies the materials were created
            // with in Build.
            s.Blink.EmissionEnergyMultiplier = on && lit ? 4f : 0f;
            s.Frame.EmissionEnergyMultiplier = on ? 2.5f : 0.3f;
            s.Rim.EmissionEnergyMultiplier = on ? 2.2f : 0.4f;
            bool docked = b != null && b.Docked.Contains(C.MyShip);
            // The pad light turns green only for the base the local player's ship is docked at.
            s.PadLight.LightColor = docked ? new Color(0.4f, 1f, 0.55f) : new Color(1f, 0.72f, 0.35f);
            s.PadLight.LightEnergy = on ? 2.2f : 0.6f;
        }
        ShowInterior();
        Interact(dt);
        Shots();
    }

    // Inside a base the ship's exterior merge would draw over the walls the crew is standing in,
    // so it is switched off once the ship is at a base.
    private void ShowInterior()
    {
        // Returns unless the ship is at a base, its node exists and the skip flag is still set, so
        // Rebuild runs once rather than every frame.
        var home = C.Bases.ByHull(C.MyShip);
        if (home == null || !Session.ShipNodes.TryGetValue(C.MyShip, out var node) || !node.Visual.MergeSkipInterior)
            return;
        node.Visual.MergeSkipInterior = false;
        node.Rebuild();
    }

    private int _holdKind;
    private string? _shotDir;
    private float _holdT, _resend;

    private void Interact(float dt)
    {
        var home = C.Bases.ByHull(C.MyShip);
        // Can be null even when docked, if that base's definition was missing at _Ready.
        var homeSite = home == null ? null : _sites.FirstOrDefault(s => s.Site.Id == home.SiteId);
        // Hides prompts at every base except the one the ship is docked at.
        foreach (var s in _sites)
            if (s != homeSite && s.Prompt != null) s.Prompt.Visible = false;
        if (home == null || homeSite == null || Session.Mode != ViewMode.Walking || !C.Ships.TryGetValue(C.MyShip, out var ship)
            || !Session.ShipNodes.TryGetValue(C.MyShip, out var hostNode))
        {
            // Clearing the hold kind makes the next valid press send an action at once.
            _holdKind = 0;
            return;
        }
        // Crew position in the host ship's local space, the same space Terminal returns, so the
        // 2.4 reach test compares like with like.
        var eye = C.MyCrew.LocalPos;
        int kind = 0;
        Vector3 at = default;
        string text = "";
        string key = GameSettings.EventText("interact");
        // The vault is checked first; if its terminal is in reach, the power core prompt is not
        // offered.
        if (home.VaultLocked && home.VaultSlot >= 0)
        {
            if (Terminal(ship, "vault_door", homeSite.Def) is { } door && door.DistanceTo(eye) <= 2.4f)
            {
                kind = 1; at = door;
                float hack = BaseRules.HackTime(homeSite.Def, home.Powered);
                // Remaining time is (1 − Hack) × hack time: with Hack 0.25 and a 40 s hack it
                // shows 30 s and a bar of 3 filled cells.
                text = home.Hacking || home.Hack > 0
                    ? $"HACKING VAULT  {Bar(home.Hack)}  {(1 - home.Hack) * hack:0} s"
                    : $"[{key}] HOLD — OPEN VAULT\nkeycard or hack {hack:0} s";
            }
        }
        // Only reached when no vault prompt applies, and only while the base still has power.
        if (kind == 0 && home.Powered && home.PowerSlot >= 0)
        {
            if (Terminal(ship, homeSite.Def.PowerRoom, homeSite.Def) is { } core && core.DistanceTo(eye) <= 2.4f)
            {
                kind = 2; at = core;
                text = home.Sabotaging || home.Sabotage > 0
                    ? "SABOTAGE  " + Bar(home.Sabotage)
                    : $"[{key}] HOLD — SABOTAGE POWER CORE\nturrets go offline";
            }
        }
        homeSite.Prompt ??= MakePrompt();
        homeSite.Prompt.Visible = kind != 0;
        // With nothing in reach the prompt stays hidden and any hold is dropped.
        if (kind == 0) { _holdKind = 0; return; }
        homeSite.Prompt.Text = text;
        // The label is placed through the host ship's transform.
        homeSite.Prompt.GlobalPosition = hostNode.GlobalTransform * (at + new Vector3(0, 1.55f, 0));
        // Holding only counts while the mouse is captured and the loot panel is closed.
        bool held = Session.MouseCaptured && !Session.LootOpen && Input.IsActionPressed("interact");
        // Releasing resets both the hold kind and the hold timer.
        if (!held) { _holdKind = 0; _holdT = 0; return; }
        _holdT += dt;
        Session.FpArms?.HoldReach("button");
        _resend -= dt;
        // Sends at once when the target changes, then every 0.2 s while held, so holding for one
        // second sends about five actions.
        if (_holdKind != kind || _resend <= 0)
        {
            _holdKind = kind;
            _resend = 0.2f;
            C.SendAction(ActionKind.BaseAccess, home.Hull, kind);
        }
    }

    private static string Bar(float f)
    {
        // Twelve cells, clamped at both ends: 0.5 gives six full and six empty, and values above 1
        // fill all twelve.
        int n = Mathf.Clamp(Mathf.RoundToInt(f * 12), 0, 12);
        return new string('█', n) + new string('░', 12 - n);
    }
    // Where to send a hacker: the terminal crate in the named room, as the server sees it.
    private static Vector3? Terminal(ClientShip ship, string room, BaseDefinition def)
    {
        var layout = GameData.Content.Bases.Layout(def.LayoutId);
        if (layout == null) return null;
        int slot = BaseRules.RoomSlots(layout, room).FirstOrDefault(-1);
        return slot >= 0 && ship.Grid.Modules.TryGetValue(slot, out var m) ? RaidSim.BaseFloor(m) : null;
    }
    private Label3D MakePrompt()
    {
        // No depth test and a high render priority let the label show through walls; fixed size
        // keeps it the same size on screen at any distance.
        var l = new Label3D { Name = "BasePrompt", Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true,
            FixedSize = true, PixelSize = 0.0009f, FontSize = 26, OutlineSize = 6, Modulate = UiTheme.Amber,
            OutlineModulate = new Color(0, 0, 0, 0.8f), RenderPriority = 10, HorizontalAlignment = HorizontalAlignment.Center };
        AddChild(l);
        return l;
    }

    // ----- map markers ------------------------------------------------------------------
    /// One marker per base with its defence state, plus the pad when close.
    public static void DrawMarkers(RaidSession session, Vector3 me, Action<Vector3, Color, string, float, bool> marker)
    {
        var layout = session.Layout;
        if (layout == null) return;
        foreach (var site in layout.Bases)
        {
            var b = session.C.Bases.BySite.GetValueOrDefault(site.Id);
            bool owned = b == null || (b.Powered && b.TurretsAlive > 0);
            float dist = site.Pos.DistanceTo(me);
            // Powered bases show their gun count, unpowered ones show whether conduits were cut;
            // an assault note is appended in either case.
            string extra = b == null ? "" : (b.Powered ? $" · GUNS {b.TurretsAlive}/{b.TurretsTotal}"
                : b.ConduitsCut ? " · CONDUITS CUT" : " · POWER DOWN")
                + (b.Assault ? " · UNDER ASSAULT" : "");
            marker(site.Pos + site.Up * site.RockRadius * 1.25f, owned ? UiTheme.Red : UiTheme.Amber,
                dist > 900 ? $"{site.Name}{extra} · {dist / 1000:0.0} km" : string.Empty, 7f, true);
            if (dist < 1500) // the pad, only useful close in
            {
                bool docked = b != null && b.Docked.Contains(session.C.MyShip);
                marker(site.DockWorld, docked ? UiTheme.Green : UiTheme.Cyan,
                    docked ? "DOCKED" : $"PAD {site.DockWorld.DistanceTo(me):0} m", 5f, true);
            }
        }
    }

    private int _shot;
    private bool _wasWalkingBase;
    private Vector3 _lastShipPos;
    private int _teleports;

    // Logs how many draw calls the nearest base costs by hiding it for a few frames.
    private int _perfStep;
    private readonly System.Collections.Generic.List<Node3D> _perfHidden = new();
    private double _drawsWith;
    /// <summary>
    /// Counts frames: at step 4 it records draw calls and hides the nearest base's ships, nearby
    /// world nodes and this view's own children; steps 5 to 7 let rendering settle; at step 8 it
    /// reads draw calls again, restores visibility and logs the difference.
    /// </summary>
    private void PerfDelta()
    {
        _perfStep++;
        if (_perfStep == 4)
        {
            _drawsWith = Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame);
            var site = Session.Layout!.Bases.MinBy(b => b.Pos.DistanceTo(Session.EyeWorld()))!;
            float around = site.RockRadius + 160;
            foreach (var sn in Session.ShipNodes.Values.Where(n => n.Ship.Name.StartsWith(site.Name, StringComparison.Ordinal) || n.Ship.Name.Contains(site.Name, StringComparison.Ordinal)))
                _perfHidden.Add(sn);
            if (Session.World is { } wv) // nearby world nodes, but not the gates
                _perfHidden.AddRange(wv.GetChildren(false).OfType<Node3D>().Where(c => c.Visible && c.GlobalPosition.DistanceTo(site.Pos) < around && !wv.GateNodes.ContainsValue(c)));
            // These are the base root nodes and any prompts this view added.
            _perfHidden.AddRange(GetChildren(false).OfType<Node3D>());
            foreach (var n in _perfHidden) n.Visible = false;
        }
        if (_perfStep == 8)
        {
            double without = Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame);
            foreach (var n in _perfHidden) n.Visible = true;
            Log.Info("raid", $"BASE PERF draws with base {_drawsWith:0}, without {without:0} => base {_drawsWith - without:0} draw calls ({_perfHidden.Count} nodes)");
            _perfStep = 0;
            // Restarts the shot timer so the next screenshot waits its full delay after the
            // measurement.
            _shotWait = 0;
        }
    }

    // One-shot screenshots for --base-shots, in order: the exterior approach, a turret fight,
    // docked at the pad, the interior vault, then the loot panel. Each fires once and the
    // next waits for its moment.
    private float _shotWait;
    /// <summary>
    /// Advances one screenshot per readiness check; _shot counts taken shots from 0 to 5 and picks
    /// both the trigger condition and the file name.
    /// </summary>
    private void Shots()
    {
        if (_shotDir == null || _shot >= 5 || C.MyShip == 0 || !C.Ships.TryGetValue(C.MyShip, out var ship)) return;
        _shotWait += (float)GetProcessDeltaTime();
        // While a measurement is in progress no camera steering or screenshot happens.
        if (_perfStep > 0) { PerfDelta(); return; }
        bool walking = C.Bases.ByHull(C.MyShip) != null && Session.Mode == ViewMode.Walking;
        // Entering or leaving a base on foot restarts the wait.
        if (walking != _wasWalkingBase) { _wasWalkingBase = walking; _shotWait = 0; }
        var pos = ship.Latest.Pos;
        // A teleport from space lands us in the pilot seat; re-aim so the shot is of the base.
        if (!walking && pos.DistanceTo(_lastShipPos) > 60)
        {
            _lastShipPos = pos;
            _teleports++;
            _shotWait = 0;
            // Calling the toggle twice leaves the view mode where it started.
            if (Session.Mode == ViewMode.Pilot) { Session.ToggleCameraView(); Session.ToggleCameraView(); }
        }
        // For the interior shot, face the container so the loot panel shows something to loot.
        if (walking && Session.ShipNodes.TryGetValue(C.MyShip, out var node) && C.Containers.Count > 0 && _shot == 3)
        {
            var eye = node.GlobalTransform * C.MyCrew.LocalPos;
            var target = C.Containers.Values.MinBy(c => c.Pos.DistanceTo(eye))!;
            var dir = node.GlobalTransform.Basis.Inverse() * (target.Pos - eye);
            // Yaw comes from the ship-local direction with −Z as forward, hence the negated
            // components.
            Session.LookYaw = Mathf.Atan2(-dir.X, -dir.Z);
            Session.LookPitch = -0.3f;
        }
        // The exterior shots: nose the ship at the base (the camera frames the ship from behind).
        if (_shot < 2 && Session.Mode == ViewMode.Pilot && Session.Layout != null && Session.Layout.Bases.Count > 0)
        {
            var s = Session.Layout.Bases.MinBy(b => b.Pos.DistanceTo(pos))!;
            // The first shot aims at 0.6 rock radii above the base centre, the second at 0.2.
            var from = _shot == 0 ? s.Pos + s.Up * s.RockRadius * 0.6f : s.Pos + s.Up * s.RockRadius * 0.2f;
            var cam = Session.Cam;
            var vp = GetViewport().GetVisibleRect();
            var toScreen = vp.Size * 0.5f;
            // The target screen point lies up and left of centre: on a 1920×1080 view it is
            // (556.8, 334.8).
            var current = toScreen + new Vector2(-toScreen.X * 0.42f, -toScreen.Y * 0.38f);
            // behind the camera the projection mirrors — push the same way without re-deciding
            var shown = cam.IsPositionBehind(from) ? new Vector2(toScreen.X, 0) : cam.UnprojectPosition(from) - current;
            // Feed a quarter of the (clamped) screen-space gap as synthetic mouse motion.
            Session.CameraMouse(shown.LimitLength(60) * 0.25f);
        }
        // The first three shots each require a further teleport (2, 3, then 4) and a settle time;
        // the interior shots need the crew walking in a base, and the last also needs the loot
        // panel open.
        bool ready = _shot switch
        {
            0 => _teleports >= 2 && _shotWait > 4 && Session.Mode == ViewMode.Pilot,
            1 => _teleports >= 3 && _shotWait > 4.5f && Session.Mode == ViewMode.Pilot,
            2 => _teleports >= 4 && _shotWait > 3 && C.Bases.BySite.Values.Any(b => b.Docked.Contains(C.MyShip)),
            3 => walking && _shotWait > 3,
            _ => walking && Session.LootOpen && _shotWait > 1,
        };
        if (!ready) return;
        var shots = new[] { "01_exterior_approach", "02_turret_fight", "03_docked", "04_interior_vault", "05_interior_loot_panel" };
        var path = System.IO.Path.Combine(_shotDir, shots[_shot] + ".png");
        System.IO.Directory.CreateDirectory(_shotDir);
        GetViewport().GetTexture().GetImage().SavePng(path);
        Log.Info("raid", $"BASE SHOT {shots[_shot]} mode={Session.Mode} draws={Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame)} prims={Performance.GetMonitor(Performance.Monitor.RenderTotalPrimitivesInFrame)} fps={Engine.GetFramesPerSecond()} -> {path}");
        _shot++;
        _shotWait = 0;
        // After the docked shot, the draw-call measurement starts and runs on the following frames
        // before the interior shot.
        if (_shot == 3) _perfStep = 1;
        // Opening loot here is what lets the last shot's readiness condition become true.
        if (_shot == 4) { Session.ToggleLoot(); } // the loot panel for the last shot
        // Quits half a second after the fifth shot.
        if (_shot >= 5) { Log.Info("raid", "BASE SHOTS DONE"); GetTree().CreateTimer(0.5).Timeout += () => GetTree().Quit(); }
    }
}
