using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab : HangarTab
{

    // ---- Hull brush meshes + overlay (cyan advanced tool) ------------------

    // All shape coords fit one unit cell (SHAPE_H=1): 0 or 1 per axis. Meshes get
    // rotated at build time onto the cell's rot (smooth-step mode only).
    private static ArrayMesh ShapeMesh(HullCellShape shape, byte rot)
    {
        // The mesh is cached per (shape, rot) and the same instance is returned to every caller,
        // so callers must not modify it.
        if (ShapeMeshes.TryGetValue((shape, rot), out var cached)) return cached;
        // (c[0],c[1],c[2]) = grid = (depth, height, side): cross sections form in the
        // depth/height plane (mapped to Vector3 z/y), extrusion runs along side (x).
        Vector3 YZ(float c0, float c1, float e) => new(e, c0, c1);
        Vector3 XZ(float c0, float c1, float e) => new(c0, e, c1);
        var st = new SurfaceTool();
        void P(Vector3 v)
        {
            // Shapes coord in cell-corner units; un-center, rotate, re-center.
            var r = GridRotation.Rotate((int)rot, new System.Numerics.Vector3(v.X - .5f, v.Y - .5f, v.Z - .5f));
            st.AddVertex(new Vector3(r.X + .5f, r.Y + .5f, r.Z + .5f));
        }
        // Prism: fan-triangulate 2D cross-section polygon, extrude along the given axis.
        void Prism(Vector2[] poly, Func<float, float, float, Vector3> map)
        {
            // Fan triangulation from poly[0] needs every vertex to be visible from poly[0]. This
            // holds for the convex polygons below and for the QuadRound fan, whose poly[0] is the
            // arc center. Both end caps (e = 0 and e = 1) are emitted.
            for (int k = 1; k + 1 < poly.Length; k++)
                foreach (float e in new float[] { 0, 1 })
                {
                    P(map(poly[0].X, poly[0].Y, e));
                    P(map(poly[k].X, poly[k].Y, e));
                    P(map(poly[k + 1].X, poly[k + 1].Y, e));
                }
            // The (e + 1) % Length wrap adds the closing edge from the last vertex back to
            // poly[0]. Each edge becomes a side wall of two triangles.
            for (int e = 0; e < poly.Length; e++)
            {
                var a = poly[e]; var b = poly[(e + 1) % poly.Length];
                P(map(a.X, a.Y, 0)); P(map(b.X, b.Y, 0)); P(map(b.X, b.Y, 1));
                P(map(a.X, a.Y, 0)); P(map(b.X, b.Y, 1)); P(map(a.X, a.Y, 1));
            }
        }
        st.Begin(Mesh.PrimitiveType.Triangles);
        var quad = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
        switch (shape)
        {
            case HullCellShape.Slope: Prism(new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1) }, YZ); break;
            case HullCellShape.TriH: Prism(new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(.5f, 1) }, YZ); break;
            case HullCellShape.PlaneV: Prism(new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1) }, XZ); break;
            case HullCellShape.InnerCorner:
                Prism(new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1) }, YZ);
                // This second prism puts the cross section in x/y and extrudes along z, crossing
                // the first one.
                Prism(new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1) }, (a, b, e) => new Vector3(b, a, e)); // swap c0/c1
                break;
            case HullCellShape.HalfBlock: Prism(new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(.5f, 1), new Vector2(.5f, 0) }, YZ); break;
            // With seg = 8 the loop adds 9 arc points, from i = 0 at (0, 0) to i = 8 at (1, 1),
            // giving a 10-vertex polygon with the center first.
            case HullCellShape.QuadRound: // center(0,1) then quarter circle arc from (0,0) to (1,1)
            {
                var poly = new List<Vector2> { new Vector2(0, 1) };
                const int seg = 8;
                for (int i = 0; i <= seg; i++)
                {
                    float t = Mathf.Pi * .5f * i / seg; // 0 -> 90 deg
                    poly.Add(new Vector2(Mathf.Sin(t), 1 - Mathf.Cos(t)));
                }
                Prism(poly.ToArray(), YZ); break;
            }
            default: Prism(quad, YZ); break;
        }
        st.GenerateNormals();
        var mesh = st.Commit();
        ShapeMeshes[(shape, rot)] = mesh;
        return mesh;
    }

    // Build: box per brush cell (fill cyan / carve red), shaped cells get a real mesh
    // preview (shape + this-session rot), hover adds an outlined box at the cursor cell.
    private void RebuildHullBrushOverlay()
    {
        // The root is recreated if it was freed. It is only created while the brush is on, so a
        // closed brush never adds an empty node.
        if (_brushRoot == null || !GodotObject.IsInstanceValid(_brushRoot))
        {
            if (!_hullBrush || Screen?.Stage?.BuildRoot == null) return;
            _brushRoot = new Node3D { Name = "HullBrushOverlay" };
            Screen.Stage.BuildRoot.AddChild(_brushRoot);
        }
        // QueueFree defers deletion to the end of the frame, so the old children still exist while
        // the new ones are added.
        foreach (var child in _brushRoot.GetChildren()) child.QueueFree();
        // Visibility is updated before the early return so that switching the brush off hides the
        // overlay.
        _brushRoot.Visible = _hullBrush;
        if (!_hullBrush) return;
        float C = 2.5f; // cell-corner units
        var fills = new List<Int3>();
        var carves = new List<Int3>();
        var shaped = new List<HullCell>();
        foreach (var h in _bp.HullCellEntries().Values)
        {
            if (h.Shaped) { shaped.Add(h); continue; }
            (h.Mode == HullCellMode.Smooth ? fills : carves).Add(h.Cell);
        }
        // Unshaped cells: all fills merging into one box, all carves into another.
        static ArrayMesh SelectionBox(IEnumerable<Int3> cells, Color col, float inset, float C)
        {
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var indices = new List<int>();
            var faceNorms = new (Vector3 n, (int, int, int) corner)[]
                {
                    (-Vector3.Right, (0, 0, 0)), (Vector3.Right, (1, 0, 0)),
                    (-Vector3.Up, (0, 0, 0)), (Vector3.Up, (0, 1, 0)),
                    (-Vector3.Back, (0, 0, 0)), (Vector3.Back, (0, 0, 1))
                };
            foreach (var cell in cells)
            {
                var o = ShipGeometry.V(cell) * C;
                foreach (var (n, (u, v, d)) in faceNorms)
                {
                    // A negative inset pushes faces outward and a positive one pulls them in.
                    // Fills (-0.1) draw slightly larger than the cell and carves (0.08) slightly
                    // smaller.
                    var p0 = o + new Vector3(u * C, v * C, d * C) - n * inset;
                    var p1 = p0 + (n.X != 0 ? Vector3.Up : Vector3.Right) * C;
                    var w = (n.Z != 0 ? Vector3.Up : Vector3.Back) * C;
                    var p2 = p0 + w;
                    // Each face adds 4 vertices and 6 indices, all relative to this base index.
                    int i = verts.Count;
                    verts.Add(p0); verts.Add(p1); verts.Add(p1 + w); verts.Add(p2);
                    normals.Add(n); normals.Add(n); normals.Add(n); normals.Add(n);
                    indices.Add(i); indices.Add(i + 1); indices.Add(i + 2);
                    indices.Add(i); indices.Add(i + 2); indices.Add(i + 3);
                }
            }
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
            arrays[(int)Mesh.ArrayType.Normal] = normals.ToArray();
            arrays[(int)Mesh.ArrayType.Index] = indices.ToArray();
            var mesh = new ArrayMesh();
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            // NoDepthTest and Unshaded let the overlay show through the hull at a flat colour.
            // With culling off, both sides of every face draw.
            var mat = new StandardMaterial3D
            {
                AlbedoColor = col,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Always,
                NoDepthTest = true,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            };
            mesh.SurfaceSetMaterial(0, mat);
            return mesh;
        }
        if (fills.Count > 0)
            _brushRoot.AddChild(new MeshInstance3D
            {
                Mesh = SelectionBox(fills, UiTheme.Cyan with { A = 0.16f }, -0.1f, C),
            });
        if (carves.Count > 0)
            _brushRoot.AddChild(new MeshInstance3D
            {
                Mesh = SelectionBox(carves, new Color(1.0f, 0.25f, 0.20f, 0.20f), 0.08f, C),
            });
        foreach (var h in shaped)
            _brushRoot.AddChild(StampMesh(h.Cell, h.Shape, h.Rot,
                UiTheme.Cyan with { A = 0.22f }, 0.97f));
        if (_brushHover is { } hc)
        {
            var col = _brushHoverMode switch
            {
                HullCellMode.Carve => new Color(1.0f, 0.3f, 0.25f, 0.85f),
                HullCellMode.Smooth => UiTheme.Cyan with { A = 0.85f },
                _ => new Color(0.85f, 0.85f, 0.85f, 0.7f),
            };
            var t = new Transform3D(
                Basis.Identity,
                (ShipGeometry.V(hc) + Vector3.One * .5f) * C);
            // slightly bigger than C to avoid z-fighting
            _brushRoot.AddChild(OutlineBox(Vector3.One * (C + .12f), t, col));
            // Shaped preview: translucent ghost of the shape it WOULD paint here.
            bool plane = _brushHoverMode == HullCellMode.Smooth && _brushShape != HullCellShape.Full;
            if (plane)
                _brushRoot.AddChild(StampMesh(hc, _brushShape, _brushRot,
                    UiTheme.Cyan with { A = 0.45f }, 1f, ghost: true));
            // Mirror ghost: the twin outline, plus its shape ghost if any.
            if (MirrorTwin(hc, _brushShape, _brushRot) is { } twin)
            {
                _brushRoot.AddChild(OutlineBox(Vector3.One * (C + .12f), new Transform3D(
                    Basis.Identity, (ShipGeometry.V(twin.cell) + Vector3.One * .5f)
                    * C), col with { A = 0.45f }));
                if (plane)
                    _brushRoot.AddChild(ShapeCell(twin.cell, _brushShape, twin.rot,
                        UiTheme.Cyan with { A = 0.28f }, C, 1f, onTop: true));
            }
        }
    }

    // --- Hull sliders (all-directions squash/stretch; values:= persisted ×multipliers) ---

    /// <summary>Hull shaper scalings on the blueprint; unset = stock ×1.</summary>
    private HullTuningSpec Tuning => _bp.HullTuning ?? HullTuningSpec.Default;
    /// <summary>
    /// Any key not listed, including a misspelt one, reads and writes Step.
    /// </summary>
    private static float Get(HullTuningSpec t, string key) => key switch
    {
        "chamfer" => t.Chamfer, "prow" => t.Prow, "taper" => t.Taper, "panels" => t.Panels, _ => t.Step,
    };
    private static HullTuningSpec With(HullTuningSpec t, string key, float v) => key switch
    {
        "chamfer" => t with { Chamfer = v }, "prow" => t with { Prow = v }, "taper" => t with { Taper = v },
        "panels" => t with { Panels = v }, _ => t with { Step = v },
    };

    private void BuildHullSliders(VBoxContainer side)
    {
        _sliderBox = UiTheme.VBox(2);
        _sliderBox.Name = "HullSliders";
        var head = UiTheme.HBox(6);
        var lab = UiTheme.Data("SHAPE", 11, UiTheme.TextDim);
        lab.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(lab);
        var reset = UiTheme.SmallButton("Reset", () => SetTuning(null, "Shape: reset"), "Default hull shape (all sliders ×1)");
        reset.Name = "HullSlidersReset";
        head.AddChild(reset);
        _sliderBox.AddChild(head);
        foreach (var (key, l, tip, (lo, hi)) in SliderInfo)
        {
            var row = UiTheme.HBox(6);
            row.TooltipText = tip;
            var name = UiTheme.Data(l, 11, UiTheme.TextDim);
            name.CustomMinimumSize = new Vector2(64, 0);
            name.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; // hug content height
            row.AddChild(name);
            var slider = new HSlider { MinValue = lo, MaxValue = hi, Step = .05, Value = 1, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                                       SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                                       TooltipText = tip, Name = "Slider_" + key, FocusMode = Control.FocusModeEnum.None };
            var val = UiTheme.Data("×1.00", 11, UiTheme.Cyan);
            val.CustomMinimumSize = new Vector2(44, 0);
            val.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            // A drag pushes one undo snapshot at its start, and SliderChanged skips pushing while
            // _sliderDrag is set, so a whole drag is one undo step. The step is labelled only if
            // the value changed.
            slider.DragStarted += () => { _sliderDrag = true; Push(); };
            slider.DragEnded += (bool changed) => { _sliderDrag = false; if (changed) { TagStep("Shape: " + key); ToolsChanged(); } };
            slider.ValueChanged += val2 => SliderChanged(key, (float)val2);
            row.AddChild(slider);
            row.AddChild(val);
            _sliders[key] = (slider, val);
            _sliderBox.AddChild(row);
        }
        side.AddChild(_sliderBox);
        RegisterAdvanced(_sliderBox);
        SyncHullSliders();
    }

    /// <summary>Slider moved: re-apply the shell live (no mesh rebuild). Drag = one undo step.
    /// Values are snapped and clamped.</summary>
    private void SliderChanged(string key, float v)
    {
        // This guard drops changes made while SyncHullSliders writes values back.
        if (_sliderSync) return;
        if (!_sliderDrag) Push();
        // The value is snapped to 0.05 and then clamped. A tuning equal to the default is stored
        // as null, so stock hulls carry no tuning.
        var t = With(Tuning, key, Mathf.Snapped(v, .05f)).Clamped();
        _bp.HullTuning = t.IsDefault ? null : t;
        // The label shows the clamped value, which can differ from where the slider sits.
        _sliders[key].Val.Text = $"×{Get(t, key):0.00}";
        RequestShell();
        if (!_sliderDrag) { TagStep("Shape: " + key); ToolsChanged(); }
    }

    /// <summary>Set the whole hull-shape tuning at once (null = default ×1) as ONE undo step.</summary>
    public void SetTuning(HullTuningSpec t, string label = "Shape")
    {
        // Normalizing first (clamp, and default becomes null) lets Equals, a record value
        // comparison, see a no-op. A no-op then adds no undo step.
        t = t?.Clamped();
        if (t != null && t.IsDefault) t = null;
        if (Equals(t, _bp.HullTuning)) return;
        Push();
        _bp.HullTuning = t;
        TagStep(label);
        Changed(false);
    }

    private void SyncHullSliders()
    {
        _sliderSync = true;
        var t = Tuning;
        foreach (var (key, (sl, val)) in _sliders)
        {
            float f = Get(t, key);
            // During a drag the slider position is left alone so it does not fight the user's
            // handle. Labels and colours still update.
            if (!_sliderDrag) sl.SetValueNoSignal(f);
            val.Text = $"×{f:0.00}";
            val.AddThemeColorOverride("font_color", Mathf.IsEqualApprox(f, 1) ? UiTheme.TextDim : UiTheme.Cyan);
        }
        _sliderSync = false;
    }

    // --- Advanced mode: the expert block tools. Preference persisted in GameSettings. ---

    public bool BuilderAdvanced => _advanced;

    private ToolButton ModeButton()
    {
        // The click action is empty because Toggled carries the mode switch.
        _modeB = Tool("Simple", "◐", "", ModeTip, () => { }, toggle: true);
        _modeB.Name = "BuilderMode";
        _modeB.CustomMinimumSize = new Vector2(70, 50);
        _modeB.Accent = UiTheme.Amber;
        _modeB.Toggled += on => SetBuilderMode(on);
        SyncModeButton();
        return _modeB;
    }

    private void SyncModeButton()
    {
        if (_modeB == null) return;
        // The NoSignal setter keeps syncing from firing Toggled and re-entering SetBuilderMode.
        _modeB.SetPressedNoSignal(_advanced);
        _modeB.Text = _advanced ? "Advanced" : "Simple";
        _modeB.Glyph = _advanced ? "◉" : "◐";
        _modeB.TooltipText = _modeB.Text +
            "\nBuilder mode — click to switch." +
            "\nSIMPLE: place modules, Rot Y / Z, symmetry, ⚡ FIX, paint, templates," +
            " cutaway, test walk; the hull is shaped automatically." +
            "\nADVANCED: adds the expert tools — Hull brush + Shape brush (H; slopes," +
            " wedges, diagonals), Raw blocks, Rot X and the Flip tools." +
            "\nYour ship looks the same in both modes; only the tools change";
        _modeB.QueueRedraw();
    }

    /// <summary>Declare controls as Advanced-only: their visibility follows the mode now
    /// and on every SetBuilderMode.</summary>
    private void RegisterAdvanced(params Control[] controls)
    {
        _advancedOnly.AddRange(controls);
        foreach (var c in controls) c.Visible = _advanced;
    }

    public void SetBuilderMode(bool advanced, bool persist = true)
    {
        _advanced = advanced;
        // Settings are written and saved only when the stored value actually changes. persist:
        // false skips this entirely.
        if (persist && GameSettings.BuilderAdvanced != advanced) { GameSettings.BuilderAdvanced = advanced; GameSettings.Save(); }
        foreach (var c in _advancedOnly)
            if (GodotObject.IsInstanceValid(c)) c.Visible = advanced;
        if (!advanced)
        {
            // Shedding expert tools. Do NOT mutate the blueprint: mode-flipping must
            // never change the ship.
            SetRoomsMode(false);
            SetDetailTool(false);
            if (_hullBrush) SetHullBrush(false);
            if (_rawB != null && _rawB.ButtonPressed) _rawB.ButtonPressed = false;
        }
        SyncShapeBar();
        SyncModeButton();
        Callable.From(FitBars).CallDeferred(); // hidden buttons give width back to the strip
    }

    /// <summary>True when every Advanced-only control is hidden.</summary>
    private bool AdvancedControlsHidden() => _advancedOnly.Count > 0 && _advancedOnly.All(c => !c.Visible);
    private static void AdvancedOnlyHint(string tool) =>
        UiToast.Show($"{tool} is an Advanced tool — switch the builder to Advanced (left end of the toolbar).", UiTheme.TextDim, 2.5f);

    /// <summary>Keys that start Advanced-only actions keep working in Simple: consume
    /// the keypress and toast instead (returns true = handled, skip the normal path).</summary>
    private bool ModeKeyGate(InputEventKey k)
    {
        // Ctrl/Meta combos always fall through to their normal handlers. Only T without Alt (Rot
        // X) and Alt+X/Y/Z (Flip) are gated.
        if (_advanced || k.CtrlPressed || k.MetaPressed) return false;
        string tool = k.Keycode switch
        {
            Key.T when !k.AltPressed => "Rot X",
            Key.X or Key.Y or Key.Z when k.AltPressed => "Flip",
            _ => null,
        };
        if (tool == null) return false;
        AdvancedOnlyHint(tool);
        return true;
    }

    /// <summary>Dev/automation: `--builder-brush=shape:rot` switches to Advanced (not persisted),
    /// opens the hull brush and sets shape+rot after a short delay, once the tab is visible.
    /// `--builder-brush-hover=x,y` additionally turns on mirror, hovers the brush at a fraction
    /// of the viewport and logs the hovered cell + brush state.</summary>
    private void ModeDevHooks()
    {
        var brush = Args.Get("--builder-brush");
        if (brush == null) return;
        // The callback runs after 1.7 s. The tab may have been freed or hidden by then, hence the
        // check.
        GetTree().CreateTimer(1.7).Timeout += () =>
        {
            if (!GodotObject.IsInstanceValid(this) || !IsVisibleInTree()) return;
            SetBuilderMode(advanced: true, persist: false);
            var part = brush.Split(':');
            // A missing or unparsable rot gives 0, and an unknown shape name gives Full.
            byte rot = part.Length > 1 && byte.TryParse(part[1], out var r) ? r : (byte)0;
            SetHullBrush(true);
            SetBrushShape(Enum.TryParse<HullCellShape>(part[0], true, out var s) ? s : HullCellShape.Full, rot);
            var hover = Args.Get("--builder-brush-hover");
            if (hover != null)
            {
                var xy = hover.Split(',');
                var size = GetViewport().GetVisibleRect().Size;
                // Fractions are parsed culture-invariant: "0.5,0.25" on a 1920×1080 viewport gives
                // (960, 270).
                var pos = new Vector2(size.X * float.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture),
                                      size.Y * float.Parse(xy[1], System.Globalization.CultureInfo.InvariantCulture));
                _mirror = true;
                BrushHover(pos, HullCellMode.Smooth);
                Log.Info("builder", $"sim brush hover {pos} cell={_brushHover} shape={_brushShape}:{_brushRot}");
            }
        };
    }

    // --- Placement orientation: mounted modules come out oriented to the host face; the
    //     manual Rot keys then COMPOSE on top of the auto orientation. ---

    private static MountKind MountOf(ModuleDefinition d)
    {
        if (d.AllowedRotations == RotationRule.None) return MountKind.None; // corridors keep their world orientation
        if (d.Walkable)
            return d.CrewStation == CrewStation.Gunner && (d.AttachFaces & BlockFace.TurretMount) == 0
                ? MountKind.Muzzle : MountKind.None;
        // A base clip exposes a decorative surface but no turret mount.
        bool baseClip = (d.AttachFaces & BlockFace.TurretMount) == 0 && (d.AttachFaces & BlockFace.DecorativeSurface) != 0;
        return d.Category switch
        {
            ModuleCategory.HangarBay => MountKind.Base,
            ModuleCategory.Weapon or ModuleCategory.Utility or ModuleCategory.HullShape when baseClip || BaseMountIds.Contains(d.Id)
                => MountKind.Base,
            _ => MountKind.None,   // hull panel, control block, ...
        };
    }

    /// <summary>Orientation a module "wants" for this host normal. Base mounts put their up
    /// axis on the host normal; muzzles on a floor or ceiling keep rot 0, elsewhere they
    /// point along the host normal with the spin axis kept vertical.</summary>
    private static byte AutoBase(ModuleDefinition d, Int3 n)
    {
        // Any nonzero n is handed to Directions.FromInt3 unchanged.
        var f = n == Int3.Zero ? Direction.Up : Directions.FromInt3(n); // no host face: stand on the +Y floor
        byte rot = MountOf(d) switch
        {
            MountKind.Base when f == Direction.PosZ && (d.AttachFaces & BlockFace.Port) != 0
                => (byte)0,
            MountKind.Base
                => GridRotation.FromForwardUp(f is Direction.NegZ or Direction.PosZ ? Direction.PosY : Direction.NegZ, f), // up along the host normal
            MountKind.Muzzle when f is Direction.PosY or Direction.NegY
                => (byte)0,
            MountKind.Muzzle => GridRotation.FromForwardUp(f, Direction.Up), // on a bulkhead: muzzle points off the host, spin axis stays vertical
            _ => (byte)0,
        };
        // The auto result is dropped to 0 when the module does not allow it.
        return d.IsRotationAllowed(rot) ? rot : (byte)0;
    }

    private void ApplyAutoOrient(Int3 n)
    {
        if (_tool == null || _pasting || !GameData.Modules.TryGet(_tool, out var def)) return;
        // Only RAW Rot-key changes can drift off the auto path; a plain normal
        // change (surface/pitch switching) re-derives the user offset below.
        if (_rot != _rotApplied)
            _rotUser = _autoTool == _tool
                ? GridRotation.Compose(_rot, GridRotation.Inverse(_autoBase))
                : _rot;
        var sn = n == Int3.Zero ? new Int3(0, 1, 0) : n;
        bool mount = MountOf(def) is not MountKind.None;
        // A FRESH surface clears the accumulated manual offset (a stale pitch offset would
        // twist a new floor piece off-axis).
        if (mount && (_autoN is { } last && last != sn || _autoTool != _tool)) _rotUser = 0;
        _autoN = sn;
        _autoTool = _tool;
        byte auto = mount ? AutoBase(def, sn) : (byte)0;
        var effective = GridRotation.Compose(_rotUser, auto);
        // Fallback order: the pure auto orientation, then the current rot, then the first allowed
        // index. FirstOrDefault yields 0 when the module lists none. The offset is re-derived
        // afterwards so that Compose(_rotUser, auto) == effective still holds.
        if (!def.IsRotationAllowed(effective))
        {
            // The offset landed somewhere the module forbids: fall back to a legal
            // orientation and re-derive the offset from whatever we landed on.
            effective = def.IsRotationAllowed(auto) ? auto
                : def.IsRotationAllowed(_rot) ? _rot
                : def.AllowedRotationIndices().FirstOrDefault();
            _rotUser = GridRotation.Compose(effective, GridRotation.Inverse(auto));
        }
        bool changedOrient = effective != _rot;
        _autoBase = auto;
        // Setting _rotApplied to the derived value lets the next pass tell an auto change from a
        // manual one.
        _rot = _rotApplied = effective;
        if (changedOrient && _toolInfo != null)
        {
            // ROT is padded to two digits (05). LAYER is signed, as +2, -1 or 0.
            _toolInfo.Text = $"PLACE {def.Name.ToUpperInvariant()} · ROT {_rot:00} · {OrientTag()} · LAYER {_layer:+0;-0;0}";
            if (_pvModel != null && GodotObject.IsInstanceValid(_pvModel) && _pvId == _tool) _pvModel.Basis = ShipGeometry.RotationBasis(_rot);
        }
    }

    /// <summary>Manual placement rotation (X/Y/Z keys): composes on the current effective
    /// rot, EXCEPT a vertical spin (Y) of a mounted module -- that one rotates ABOUT THE
    /// HOST NORMAL.</summary>
    private byte ManualRotate(Int3 axis, byte step)
    {
        if (_tool != null && GameData.Modules.TryGet(_tool, out var def))
        {
            // Bring the offset in line with the CURRENT normal first (picking touches may
            // have changed it since the last preview pass).
            ApplyAutoOrient(_autoN ?? Int3.Zero);
            if (axis.Y != 0 && MountOf(def) != MountKind.None)
            {
                // Conjugate the step by the auto orientation so it spins about the host normal.
                byte aboutNormal = GridRotation.Compose(GridRotation.Compose(GridRotation.Inverse(_autoBase), step), _autoBase);
                return GridRotation.Compose(_rot, aboutNormal);
            }
        }
        return GridRotation.Compose(_rot, step);
    }

    /// <summary>A directly chosen orientation: derive the user offset back off the auto so
    /// later surface changes keep re-basing the override correctly.</summary>
    private void SetManualRot(byte rot)
    {
        _rot = _rotApplied = rot;
        // The offset is taken against the current auto orientation, so a later surface change
        // re-bases this choice instead of discarding it.
        _rotUser = GridRotation.Compose(rot, GridRotation.Inverse(_autoBase));
    }
}
