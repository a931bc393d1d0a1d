/*
 * Draws the player's own ship as a small translucent 3D module diagram in a corner panel, with
 * each module tinted by its HP, a brief white flash on hits, and a shield sphere. _Ready builds
 * the SubViewport scene once: a pivot holding a multimesh of module boxes and the bubble, plus a
 * camera. _Process runs each frame. It sets visibility and size, and rebuilds the geometry when
 * the ship or its module count changes. It recolours only when a quantised HP signature changes or
 * a flash is still fading. It also collects warning labels for critical modules, which _Draw
 * prints under the panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Godot;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Client.UI;
using Brarato.Game.Sim;

namespace Brarato.Game.Client.Raid;

/// <summary>Ship diagram: per-module colour coded by damage, plus the shield bubble.
/// Its own <see cref="SubViewport"/> so the holo can show a
/// DEPARTING ship's modules during take-off while the forward view already shows the system — one
/// viewport can't do both. Collapsible.</summary>
public partial class ShipHologram : Control
{
    /// <summary>
    /// Must be assigned before the first _Process, which reads Session.C without a null check.
    /// </summary>
    public RaidSession Session;
    SubViewport _vp; Camera3D _cam; Node3D _pivot;
    MultiMeshInstance3D _boxes; MeshInstance3D _bubble;
    /// <summary>
    /// _hpSig holds the comma-joined quantised HP of every module from the last colour pass. An
    /// empty value forces the next pass.
    /// </summary>
    int _shipId; string _hpSig = "";
    /// <summary>
    /// Maps a slot to its remaining flash seconds. OnHit starts each flash at 0.35 and _Process
    /// counts it down.
    /// </summary>
    readonly Dictionary<int, float> _flash = new();
    readonly List<string> _labels = new();
    float _radius = 10f;                                 // hologram radius after rebuild (bubble scale, camera distance)
    /// <summary>
    /// Only modules whose definition resolved are kept here. Index i is multimesh instance i.
    /// </summary>
    readonly List<(int slot, ModuleDefinition def)> _mods = new();

    public bool Collapsed { get; set; }
    public bool Spin      { get; set; }

    // Filled holographic boxes: each module is a filled translucent BoxMesh with a bright edge
    // outline and scanlines (a spatial shader), in a 3D viewport, coloured by damage.
    private const string HoloShader = @"
shader_type spatial;
render_mode unshaded, blend_mix, cull_back, depth_draw_always;
uniform float alpha = 0.85;
uniform float rim_power = 2.2;
varying vec3 box_pos;
void vertex() { box_pos = VERTEX; }
void fragment() {
    // filled translucent faces + a bright edge outline per module box (readable silhouette), soft scanlines
    vec3 a = abs(box_pos) * 2.0;
    float e1 = max(max(min(a.x, a.y), min(a.y, a.z)), min(a.x, a.z));
    float edge = smoothstep(0.86, 0.97, e1);
    float fres = pow(1.0 - clamp(dot(NORMAL, VIEW), 0.0, 1.0), rim_power);
    float scan = 0.85 + 0.15 * sin((VERTEX.y + TIME * 0.6) * 90.0);
    float flicker = 0.95 + 0.05 * sin(TIME * 23.0) * sin(TIME * 7.0);
    ALBEDO = COLOR.rgb * (0.55 + 0.9 * edge + 0.4 * fres) * scan * flicker;
    ALPHA = clamp(COLOR.a * alpha * (0.32 + 0.68 * edge + 0.2 * fres), 0.0, 1.0);
}";

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        var svc = new SubViewportContainer { Stretch = true, MouseFilter = MouseFilterEnum.Ignore, Name = "HoloView" };
        svc.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(svc);
        // OwnWorld3D keeps the boxes out of the main scene's world. WhenVisible stops rendering
        // while the panel is hidden.
        _vp = new SubViewport { TransparentBg = true, OwnWorld3D = true, Msaa3D = Viewport.Msaa.Msaa2X, RenderTargetUpdateMode = SubViewport.UpdateMode.WhenVisible };
        svc.AddChild(_vp);
        _pivot = new Node3D { Name = "Pivot" }; _vp.AddChild(_pivot);

        var boxMat = new ShaderMaterial { Shader = new Shader { Code = HoloShader } };
        _boxes = new MultiMeshInstance3D
        {
            Multimesh = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseColors = true, Mesh = new BoxMesh() },
            MaterialOverride = boxMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        _pivot.AddChild(_boxes);
        // The bubble gets its own material instance, so its lower alpha and sharper rim leave the
        // boxes unchanged.
        var bubMat = new ShaderMaterial { Shader = new Shader { Code = HoloShader } };
        bubMat.SetShaderParameter("alpha", 0.18f); bubMat.SetShaderParameter("rim_power", 3.5f);
        _bubble = new MeshInstance3D { Mesh = new SphereMesh { RadialSegments = 32, Rings = 16 }, MaterialOverride = bubMat, Visible = false };
        _pivot.AddChild(_bubble);

        _cam = new Camera3D { Fov = 30f, Current = true };
        _vp.AddChild(_cam);
    }

    void Rebuild(ClientShip s)
    {
        _shipId = s.Id;
        _mods.Clear();
        foreach (var m in s.Bp.Modules)
            if (GameData.Modules.TryGet(m.ModuleId, out var d)) _mods.Add((m.Slot, d));
        var flat = _boxes.Multimesh;
        flat.InstanceCount = _mods.Count;
        var bounds = ShipGeometry.Bounds(s.Bp, GameData.Modules);
        var centre = bounds.GetCenter();
        for (int i = 0; i < _mods.Count; i++)
        {
            var (slot, d) = _mods[i];
            // The slot came from this same list, so a match exists. If two modules share a slot,
            // both take the first one's placement.
            var m = s.Bp.Modules.First(x => x.Slot == slot);           // best-effort placement
            var xf = ShipGeometry.ModuleTransform(d, m.Position, m.Rotation);
            var size = ShipGeometry.Extents(d) * 0.92f;                // cube centred on the module, slightly smaller
            // Scaling the basis by the extents stretches the unit BoxMesh to the module's size.
            // Subtracting the bounds centre puts the ship's middle on the pivot, so it rotates in
            // place.
            flat.SetInstanceTransform(i, new Transform3D(xf.Basis.Scaled(size), xf.Origin - centre));
        }
        // Half the bounds diagonal, at least 3. For example, bounds of 8×4×6 give a diagonal of
        // about 10.77 and a radius of 5.39. That makes a bubble scale of 6.19 and a camera
        // distance of 18.3.
        _radius = Mathf.Max(bounds.Size.Length() * 0.5f, 3f);
        _bubble.Scale = Vector3.One * _radius * 1.15f;
        _cam.Position = new Vector3(0, 0, _radius * 3.4f);
        _hpSig = string.Empty;                                          // force colour refresh
    }

    /// <summary>
    /// Hits on other ships are ignored. The 0.35 start value is also the divisor for the fade in
    /// _Process.
    /// </summary>
    public void OnHit(int ship, int slot) { if (ship == _shipId) _flash[slot] = 0.35f; }

    /// <summary>Module HP colour: cyan = healthy, amber = damaged, red = critical, faint = destroyed.</summary>
    static Color HpColor(float frac, bool alive)
    {
        // Example: frac 0.7 gives cyan, 0.5 amber and 0.2 red. Zero or a dead module gives the
        // faint low-alpha colour.
        if (!alive || frac <= 0f) return new Color(0.35f, 0.45f, 0.55f, 0.18f);  // destroyed — faint
        if (frac > 0.66f) return new Color(0.45f, 0.95f, 1f, 1f);                  // cyan
        if (frac > 0.33f) return new Color(1f, 0.7f, 0.2f, 1f);                    // amber
        return new Color(1f, 0.22f, 0.15f, 1f);                                     // red
    }

    public override void _Process(double delta)
    {
        var c = Session.C;
        // Shown only with the setting on, the own ship known, and the view in shipFlight or
        // embarked mode.
        bool show = GameSettings.ShowHologram && c.Ships.TryGetValue(c.MyShip, out _) && Session.Mode is ViewMode.shipFlight or ViewMode.embarked;
        bool vis = show;
        Visible = vis;
        if (!vis || !c.Ships.TryGetValue(c.MyShip, out var s)) return;
        // Scales the layout against a 1080-pixel height, with 0.5 as the floor. A 720-high window
        // gives 0.667, so the expanded panel is about 173×133.
        float ui = Mathf.Max(GetViewportRect().Size.Y / 1080f, 0.5f);
        Position = new Vector2(24, 180) * ui;
        Size = Collapsed ? new Vector2(110, 22) * ui : new Vector2(260, 200) * ui;
        // Rebuilds when the ship changes or the blueprint's module count differs from the built
        // instance count.
        if (s.Id != _shipId || _boxes.Multimesh.InstanceCount != s.Bp.Modules.Count) Rebuild(s);
        _boxes.Visible = !Collapsed;
        float dt = (float)delta;
        // Spin turns the model 0.4 rad/s. Otherwise a fixed three-quarter pose is reapplied every
        // frame.
        if (Spin) _pivot.RotateY(dt * 0.4f); else _pivot.Basis = Basis.FromEuler(new Vector3(0.45f, -0.75f, 0f), EulerOrder.Yxz);
        // The shield bubble is hidden below 2% of capacity, and always hidden when capacity is 0.
        _bubble.Visible = !Collapsed && c.Own.ShieldCap > 0 && c.Own.Shield > c.Own.ShieldCap * 0.02f;

        // Iterates over a copied key list so expired entries can be removed during the loop.
        foreach (int k in _flash.Keys.ToList()) { _flash[k] -= dt; if (_flash[k] <= 0) _flash.Remove(k); }
        // HP is quantised to twentieths, so 37 of 100 gives 7. A module missing from the state
        // gives -1, and a colour pass happens only when a module crosses a 5% step.
        string sig = string.Join(",", _mods.Select(m => s.Modules.TryGetValue(m.slot, out var st) ? (int)(st.hp / Mathf.Max(m.def.MaxHp, 1) * 20f) : -1));
        // Flashes keep the pass running every frame so the white fade animates smoothly.
        if (sig == _hpSig && _flash.Count == 0) return;
        _hpSig = sig; _labels.Clear();
        var flat = _boxes.Multimesh;
        for (int i = 0; i < _mods.Count; i++)
        {
            // A module absent from the ship's state counts as destroyed.
            var (slot, d) = _mods[i]; bool alive = s.Modules.TryGetValue(slot, out var st) && st.Item2 != ModuleStatus.Destroyed; float frac = alive ? st.hp / Mathf.Max(d.MaxHp, 1f) : 0f;
            Color col = HpColor(frac, alive);
            // Blends toward white by the remaining flash share. At 0.35 s the colour is fully
            // white, and at 0.175 s it is halfway.
            if (_flash.TryGetValue(slot, out float f)) col = col.Lerp(Colors.White, Mathf.Clamp(f / 0.35f, 0f, 1f));
            flat.SetInstanceColor(i, col);
            // Labels appear only for critical modules below half HP.
            if (IsCritical(d) && frac < 0.5f) _labels.Add(alive ? $"{ShortName(d)} {frac * 100f:0}%" : RaidText.T("holo.destroyed", ShortName(d)));
        }
        QueueRedraw();
    }

    /// <summary>
    /// A module counts as critical if it holds the helm station, has thrust, is in the Power or
    /// Reactor category, or has an id containing "reactor".
    /// </summary>
    static bool IsCritical(ModuleDefinition d) => d.CrewStation == CrewStation.Helm || d.Thrust > 0
        || d.Category.ToString() is "Power" or "Reactor" || d.Id.Contains("reactor", StringComparison.Ordinal);
    /// <summary>
    /// The upper-cased first word of the module name.
    /// </summary>
    static string ShortName(ModuleDefinition d) => d.Name.ToUpperInvariant().Split(' ')[0];

    public override void _Draw()
    {
        var ac = new Color(UiTheme.Cyan, 0.35f);
        float L = 10f;
        // Draws 10-pixel bracket arms at each corner of the panel.
        foreach (var (o, h, v) in new[] { (new Vector2(0, 0), Vector2.Right, Vector2.Down),
                               (new Vector2(Size.X, 0), Vector2.Left, Vector2.Down),
                               (new Vector2(0, Size.Y), Vector2.Right, Vector2.Up),
                               (new Vector2(Size.X, Size.Y), Vector2.Left, Vector2.Up) })
        { DrawLine(o, o + h * L, ac, 1.2f); DrawLine(o, o + v * L, ac, 1.2f); }
        var font = Widgets.Mono;
        DrawString(font, new Vector2(6, 14), Collapsed ? RaidText.T("holo.collapsed", GameSettings.EventText("toggle_hologram")) : RaidText.T("holo.title"), HorizontalAlignment.Left, -1, 12, new Color(UiTheme.Cyan, 0.6f));
        // Labels start below the panel's bottom edge, 13 pixels apart, with at most five shown.
        // Ones containing '%' are amber and the rest red.
        float y = Size.Y + 14;
        foreach (var l in _labels.Take(5)) { DrawString(font, new Vector2(4, y), l, HorizontalAlignment.Left, -1, 12, l.Contains('%') ? UiTheme.Amber : UiTheme.Red); y += 13; }
    }
}
