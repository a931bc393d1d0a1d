using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core;

namespace Brarato.Game.Client.UI;

// Holographic widget kit.
// Custom drawing for anything that would be ugly as a stack of Labels and bars:
// ring gauges, sparklines, warning banners, the material BOM.
// Everything draws with the theme's mono font and the look's palette so a single
// Run can be reskinned without touching layout code.
public static partial class Widgets
{
    public static Font Mono => UiTheme.Mono;

    // Full-screen grunge/scanline overlay. ColorRect + canvas_item shader so one
    // node covers every resolution. Strength comes from the look: 0 = clean, >0
    // adds dust, scratches and scanlines. Add order means it draws on top
    // of everything that exists by the time the screen builds.
    const string GrungeShader = """
        shader_type canvas_item;
        uniform float strength = 0.6;
        float h(vec2 p) { return fract(sin(dot(p, vec2(12.9898, 78.233))) * 43758.5453); }
        void fragment() {
            vec2 uv = UV;
            float n = h(floor(uv * 420.0)) * 0.08;
            // long diagonal scratches
            float s = 0.0;
            for (int i = 0; i < 6; i++) {
                float fi = float(i);
                vec2 d = normalize(vec2(1.0, 0.25 + 0.3 * h(vec2(fi, 3.1))));
                float off = h(vec2(fi, 7.7));
                float dist = abs(dot(uv - vec2(off, h(vec2(fi, 1.3))), vec2(-d.y, d.x)));
                s += smoothstep(0.0012, 0.0, dist) * 0.35 * step(abs(dot(uv - vec2(off, 0.5), d)), 0.25);
            }
            float smudge = smoothstep(0.2, 0.9, h(floor(uv * 6.0) + 0.5)) * 0.05;
            float vig = smoothstep(0.35, 0.85, length(uv - 0.5));
            COLOR = vec4(vec3(0.85, 0.9, 1.0) * (n + s + smudge), (n + s + smudge) * strength) + vec4(0.0, 0.0, 0.0, vig * 0.55 * strength);
        }
        """;

    public static ColorRect GrungeOverlay(UiLook look)
    {
        var mat = new ShaderMaterial { Shader = new Shader { Code = GrungeShader } };
        mat.SetShaderParameter("strength", look.GrungeStrength);
        // Ignore lets clicks pass through to the controls beneath the overlay.
        var rect = new ColorRect { Material = mat, MouseFilter = Control.MouseFilterEnum.Ignore };
        // Full-rect anchors keep the overlay covering its parent through resizes.
        rect.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        return rect;
    }

    // Framed panel with tick-marked corners and an optional header tag.
    // Draws its own border so it reads as a HUD element, not a card.
    public partial class FramePanel : PanelContainer
    {
        public string Header = "";
        public string Tag = "";
        public UiLook Look = UiLook.Holo;

        public override void _Ready()
        {
            // The default box is installed only when no panel override exists, so a caller's box
            // takes precedence.
            if (!HasThemeStyleboxOverride("panel"))
            {
                var border = Look.Line;
                // The border alpha is 60% of the line colour's own alpha.
                AddThemeStyleboxOverride("panel", UiTheme.Box(Look.Panel, border with { A = Look.Line.A * 0.6f }, 1, 0, 12));
            }

            if (Header.Length > 0 || Tag.Length > 0)
                if (GetThemeStylebox("panel") is StyleBoxFlat box)
                {
                    // Copied before editing so a stylebox shared with other panels or the theme is
                    // not changed for them.
                    var dup = (StyleBoxFlat)box.Duplicate();
                    // Max keeps any larger top margin already present: 24px with a header, 20px
                    // for a tag alone.
                    dup.ContentMarginTop = Mathf.Max(dup.ContentMarginTop, Header.Length > 0 ? 24 : 20);
                    AddThemeStyleboxOverride("panel", dup);
                }
        }

        public override void _Draw()
        {
            var size = Size;
            var c = Look.Accent;
            var corners = new[]
            {
                (Origin: new Vector2(0, 0), X: Vector2.Right, Y: Vector2.Down),
                (Origin: new Vector2(size.X, 0), X: Vector2.Left, Y: Vector2.Down),
                (Origin: new Vector2(0, size.Y), X: Vector2.Right, Y: Vector2.Up),
                (Origin: new Vector2(size.X, size.Y), X: Vector2.Left, Y: Vector2.Up),
            };
            foreach (var k in corners)
            {
                DrawLine(k.Origin, k.Origin + k.X * 10f, c, 2f, true);
                DrawLine(k.Origin, k.Origin + k.Y * 10f, c, 2f, true);
            }

            // Small ticks just outside the top corners so the frame reads as
            // an instrument panel rather than a container border.
            var tickA = new Vector2(-6, -3); var tickAEnd = new Vector2(-1, -3);
            // Drawn at negative coordinates, outside the control's own rect.
            DrawLine(tickA, tickAEnd, c with { A = 0.5f }, 1f, true);
            var tickB = new Vector2(size.X + 1, -3); var tickBEnd = new Vector2(size.X + 6, -3);
            DrawLine(tickB, tickBEnd, c with { A = 0.5f }, 1f, true);

            if (Header.Length > 0)
                DrawString(Mono, new Vector2(10, 15), Loc.T(Header).ToUpper(), HorizontalAlignment.Left, -1, 12, Look.Text);
            if (Tag.Length > 0)
                DrawString(Mono, new Vector2(size.X - 10 - Tag.Length * 7, 15), Tag, HorizontalAlignment.Left, -1, 12, Look.TextDim.Lightened(0.15f));
        }

        public override void _Notification(int what)
        {
            // Corner brackets and the tag position depend on Size, so a resize must redraw them.
            if (what == NotificationResized) QueueRedraw();
        }
    }

    // Circular gauge with value readout. Smooths toward its target so numbers
    // never jump; the arc is the at-a-glance signal, the digits the precise one.
    public partial class RingGauge : Control
    {
        public string Label = "";
        public string Unit = "";
        public float Min, Max = 1f, Target;
        public string Format = "0";
        public UiLook Look = UiLook.Holo;
        public float WarnAbove = float.MaxValue;
        public bool Segmented, Ticks;

        float _shown;

        public RingGauge() => CustomMinimumSize = new Vector2(96, 96);
        public void Set(float v) => Target = v;

        public override void _Process(double delta)
        {
            // Frame-rate-independent easing: each frame closes 1 - e^(-8·delta) of the remaining
            // gap. At 60 fps (delta ≈ 0.0167) that is about 12.5% per frame, so the readout
            // settles in roughly half a second whatever the frame rate.
            float next = Mathf.Lerp(_shown, Target, 1f - Mathf.Exp(-8f * (float)delta));
            // Redraw stops once a step falls below 0.0001 of the range (never less than 0.0001
            // absolute). With Min 0 and Max 1000 that is 0.1, so an idle gauge costs no draws.
            // _shown starts at 0, so the first Set animates up from zero.
            if (Mathf.Abs(next - _shown) > 0.0001f * Mathf.Max(1f, Mathf.Abs(Max - Min))) { _shown = next; QueueRedraw(); }
            else if (_shown != Target) { _shown = Target; QueueRedraw(); }
        }

        public override void _Draw()
        {
            var c = Size / 2f;
            // 8px are left outside the arc for the stroke and tick marks.
            float rad = Mathf.Min(Size.X, Size.Y) * 0.5f - 8f;
            // The range is floored at 1e-6, so Min == Max divides safely, and t is clamped to
            // 0..1.
            float t = Mathf.Clamp((_shown - Min) / Mathf.Max(Max - Min, 1e-6f), 0f, 1f);
            // The warning colour follows the displayed value, not Target, so it flips when the
            // animation crosses WarnAbove. The default float.MaxValue never triggers it.
            var tone = _shown > WarnAbove ? Look.Danger : Look.Primary;

            // gauge: dim track plus a bright value arc; 270° sweep opening at the bottom
            const float a0 = Mathf.Pi * 0.75f, sweep = Mathf.Pi * 1.5f;
            DrawArc(c, rad, a0, a0 + sweep, 48, Look.Line with { A = 0.25f }, Look.LineWidth * 2, true);
            if (Segmented)
            {
                // i < segs·t lights a partial segment. t = 0.5 lights 12 of 24, while t = 0.51
                // (12.24) lights 13.
                int segs = 24; for (int i = 0; i < segs * t; i++)
                {
                    float s0 = a0 + sweep * i / segs;
                    // Each segment covers 70% of its slot; the rest is the gap between segments.
                    DrawArc(c, rad, s0, s0 + sweep / segs * 0.7f, 4, tone, Look.LineWidth * 3, true);
                }
            }
            else DrawArc(c, rad, a0, a0 + sweep * t, 48, tone, Look.LineWidth * 2, true);
            // scanning reticle tick over the value arc
            DrawArc(c, rad - 7, a0, a0 + sweep * t, 32, Look.Secondary with { A = 0.6f }, 1, true);

            if (Ticks)
                for (int i = 0; i <= 4; i++)
                {
                    float a = a0 + sweep * i / 4;
                    var dirp = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    DrawLine(c + dirp * (rad + 2), c + dirp * (rad + 6), Look.TextDim, 1, true);
                    // Labels sit at quarter points of the range: Min 0 and Max 100 gives 0, 25,
                    // 50, 75, 100.
                    var tk = (Min + (Max - Min) * i / 4).ToString("0.#");
                    DrawString(Mono, c + dirp * (rad + 9) - new Vector2(tk.Length * 3, -3), tk, HorizontalAlignment.Left, -1, 12, Look.TextDim);
                }

            string roll = _shown.ToString(Format);
            // Readout size follows the radius, clamped to 10..26; a radius of 40 gives 20.
            DrawString(Mono, c + new Vector2(-rad, 6), roll, HorizontalAlignment.Center, rad * 2, UiTheme.Fs((int)Mathf.Clamp(rad * 0.5f, 10f, 26f)), Look.Text);
            DrawString(Mono, new Vector2(0, Mathf.Min(c.Y + rad + 3, Size.Y - 2)), Loc.T((Label + " " + Unit).Trim()), HorizontalAlignment.Center, Size.X, 12, Look.TextDim);
        }
    }

    // Rolling time series. Keeps its own history so callers just push samples.
    public partial class Sparkline : Control
    {
        readonly List<float> _v = [];
        public string Label = "";
        public int Capacity = 60;
        public UiLook Look = UiLook.Holo;

        public Sparkline() => CustomMinimumSize = new Vector2(160, 46);

        public void Push(float v)
        {
            _v.Add(v);
            // Drops only the oldest sample, so lowering Capacity trims just one sample per Push.
            if (_v.Count > Capacity) _v.RemoveAt(0);
            QueueRedraw();
        }

        public override void _Draw()
        {
            DrawRect(new Rect2(Vector2.Zero, Size), Look.Line with { A = 0.25f }, false, 1);
            // background scale lines — instrument readouts always have a grid
            for (int gi = 1; gi < 4; gi++)
                DrawLine(new Vector2(0, Size.Y * gi / 4), new Vector2(4, Size.Y * gi / 4), Look.TextDim, 1);
            DrawString(Mono, new Vector2(4, 11), Loc.T(Label), HorizontalAlignment.Left, -1, 12, Look.TextDim);
            // A polyline needs two points; until then only the frame and label show.
            if (_v.Count < 2) return;
            float hi = Mathf.Max(_v.Max(), 0.001f), lo = Mathf.Min(_v.Min(), 0f);
            var pts = new Vector2[_v.Count];
            for (int i = 0; i < _v.Count; i++)
                pts[i] = new Vector2(Size.X * i / (Capacity - 1), Size.Y - 3 - (Size.Y - 14) * (_v[i] - lo) / (hi - lo));
            DrawPolyline(pts, Look.Primary, Look.LineWidth * 0.8f, true);
            if (Look.GrungeStrength > 0)
                for (int i = 0; i < pts.Length; i += 8) DrawCircle(pts[i], 2.5f, Look.Primary);
            DrawString(Mono, new Vector2(Size.X - 46, 11), _v[^1].ToString("0.0"), HorizontalAlignment.Right, 42, 12, Look.Text);
        }
    }

    // Radar plot: center = self heading up, rim = range. Blips are points in the
    // given frame; caller decides whether to rotate them first.
    public partial class RadarScope : Control
    {
        public readonly List<(Vector2 Offset, Color Tint, bool Hostile)> Blips = [];
        public float Range = 5000f; // metres at rim
        public UiLook Look = UiLook.Holo;
        float _sweep;

        public RadarScope() => CustomMinimumSize = new Vector2(180, 180);

        /// <summary>
        /// Wraps at Tau; 1.6 rad/s is about one turn every 3.9 s. It redraws every frame because
        /// the sweep always moves.
        /// </summary>
        public override void _Process(double delta) { _sweep = (_sweep + (float)delta * 1.6f) % Mathf.Tau; QueueRedraw(); }

        public override void _Draw()
        {
            var c = Size / 2f;
            float rad = Mathf.Min(Size.X, Size.Y) / 2f - 4f;
            // faint filled disc — the whole scope is recessed into the bezel
            DrawCircle(c, rad, Look.Bg with { A = 0.55f });
            for (int i = 1; i <= 3; i++)
                DrawArc(c, rad * i / 3f, 0, Mathf.Tau, 48, Look.Line with { A = 0.35f }, 1, true);
            DrawLine(c - new Vector2(rad, 0), c + new Vector2(rad, 0), Look.Line with { A = 0.2f }, 1);
            DrawLine(c - new Vector2(0, rad), c + new Vector2(0, rad), Look.Line with { A = 0.2f }, 1);
            for (int i = 0; i < 12; i++)
            {
                // Twelve trailing beams 0.05 rad apart, fading linearly, form the afterglow behind
                // the sweep.
                float a = _sweep - i * 0.05f;
                DrawLine(c, c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rad, Look.Primary with { A = 0.35f * (1 - i / 12f) }, 2, true);
            }
            foreach (var (pos, tint, hostile) in Blips)
            {
                // Offsets are scaled so Range lands on the rim. Anything beyond is pinned to the
                // rim in its own direction.
                var p = pos / Range;
                if (p.Length() > 1) p = p.Normalized();
                // Y is negated because screen Y grows downward, so a positive offset Y plots
                // upward (ahead).
                var pt = c + new Vector2(p.X, -p.Y) * rad;
                DrawCircle(pt, hostile ? 4 : 2.5f, tint);
            }
            DrawString(Mono, c + new Vector2(-rad, rad - 2), $"{Range / 1000f:0.#} km", HorizontalAlignment.Left, -1, 12, Look.TextDim);
        }
    }

    // N discrete cells filling left→right with colour and a numeric readout.
    // Unlike ProgressBar this makes low/critical-but-not-empty states obvious.
    public partial class SegmentedMeter : Control
    {
        public string Label = "";
        public int Segments = 12;
        public float Value;          // 0..1
        public Color? Fill;
        public UiLook Look = UiLook.Holo;

        public SegmentedMeter() => CustomMinimumSize = new Vector2(150, 18);

        public override void _Draw()
        {
            // The first 60px are the label column (label clipped to 56), and the cells share the
            // rest.
            float cell = (Size.X - 60) / Segments;
            DrawString(Mono, new Vector2(0, 12), Loc.T(Label), HorizontalAlignment.Left, 56, 12, Look.TextDim);
            // Rounded, not floored: with 12 segments, Value 0.04 (0.48) lights none, while 0.05
            // (0.6) lights one.
            int lit = Mathf.RoundToInt(Mathf.Clamp(Value, 0f, 1f) * Segments);
            for (int i = 0; i < Segments; i++)
            {
                var r = new Rect2(60 + i * cell, 3, cell - 2, Size.Y - 6);
                DrawRect(r, i < lit ? Fill ?? Look.Primary : Look.Line with { A = 0.15f });
            }
        }
    }

    // Stacked horizontal bar with a named segment per part. Segment widths are
    // fractions of the total, so callers pass raw values.
    public partial class StackedBar : Control
    {
        public readonly List<(string Part, float Value, Color Tint)> Parts = [];
        public UiLook Look = UiLook.Holo;

        public StackedBar() => CustomMinimumSize = new Vector2(200, 22);

        public override void _Draw()
        {
            // The total is floored at 0.001, so an empty list or all-zero values draws nothing
            // instead of dividing by zero. With values 3 and 1 in 200px, segments are 150 and 50
            // wide.
            float total = Mathf.Max(Parts.Sum(p => p.Value), 0.001f), x = 0;
            foreach (var (name, value, tint) in Parts)
            {
                float w = Size.X * value / total;
                // w - 1 leaves a 1px seam between adjacent parts.
                DrawRect(new Rect2(x, 0, w - 1, 10), tint);
                // Names are drawn only when the segment is wider than 40px, to avoid unreadable
                // clipped labels.
                if (w > 40) DrawString(Mono, new Vector2(x, 21), name, HorizontalAlignment.Left, w, 12, Look.TextDim);
                x += w;
            }
        }
    }

    // Radar-style axis chart. More than 4 axes and the silhouette is what you
    // compare; the axis labels catch you out when values cross (see spider-web).
    public partial class PolygonChart : Control
    {
        public readonly List<(string Axis, float Value01)> Axes = [];
        public UiLook Look = UiLook.Holo;

        public PolygonChart() => CustomMinimumSize = new Vector2(150, 150);

        public override void _Draw()
        {
            // Fewer than three axes cannot enclose an area, so nothing is drawn.
            int n = Axes.Count; if (n < 3) return;
            var c = Size / 2f;
            float rad = Mathf.Min(Size.X, Size.Y) / 2f - 18f;
            var pts = new Vector2[n + 1];
            for (int i = 0; i < n; i++)
            {
                // Subtracting Pi/2 puts the first axis straight up. Because screen Y points down,
                // increasing angles run clockwise.
                float a = Mathf.Tau * i / n - Mathf.Pi / 2;
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                DrawLine(c, c + dir * rad, Look.Line with { A = 0.25f }, 1, true);
                // The floor of 0.02 keeps a zero axis off the centre, so the polygon never folds
                // onto a single point.
                pts[i] = c + dir * rad * Mathf.Clamp(Axes[i].Value01, 0.02f, 1f);
                DrawString(Mono, c + dir * (rad + 10) - new Vector2(18, -3), Axes[i].Axis, HorizontalAlignment.Center, 36, 12, Look.TextDim);
            }
            // The duplicated first point closes the outline polyline; the fill takes only the
            // first n points.
            pts[n] = pts[0];
            DrawColoredPolygon(pts[..n], Look.Secondary with { A = 0.25f });
            DrawPolyline(pts, Look.Secondary, 1.5f, true);
        }
    }

    // Honeycomb readout: one hex cell per value, colour grading
    // empty→critical→full. Hot cells pulse.
    public partial class HexGrid : Control
    {
        public readonly List<(Vector2 Cell, float V01, bool Hot, string Hint)> Cells = [];
        public UiLook Look = UiLook.Grunge;
        public float HexSize = 9f;
        float _t;

        public HexGrid() => CustomMinimumSize = new Vector2(260, 200);

        public override void _Process(double delta) { _t += (float)delta; QueueRedraw(); }

        public override void _Draw()
        {
            if (Cells.Count == 0) return;
            var min = new Vector2(Cells.Min(c => c.Cell.X), Cells.Min(c => c.Cell.Y));
            // Converts the max corner into a span in cells. X from 2 to 5 gives 4 columns.
            var max = new Vector2(Cells.Max(c => c.Cell.X), Cells.Max(c => c.Cell.Y)) - min + Vector2.One;
            // Each cell needs 1.75·hex horizontally and 1.55·hex vertically, with a 20px margin.
            // The smaller fit wins, then it is clamped to 3..2·HexSize, so large grids may
            // overflow rather than shrink below 3px.
            float hex = Mathf.Min((Size.X - 20) / (max.X * 1.75f), (Size.Y - 20) / (max.Y * 1.55f));
            hex = Mathf.Clamp(hex, 3, HexSize * 2);
            var origin = Size / 2f - max * new Vector2(1.75f, 1.55f) * hex / 2f;
            foreach (var (cell, v, hot, _) in Cells)
            {
                // offset every other row for the honeycomb look
                var p = cell - min;
                // Odd rows shift right by 0.87·hex. Parity is counted from the minimum row,
                // because p = cell - min is never negative, so adding a cell in a lower row can
                // flip which rows are staggered.
                var c = origin + new Vector2(p.X * 1.75f * hex + ((int)p.Y % 2) * 0.87f * hex, p.Y * 1.55f * hex) + new Vector2(hex, hex);
                var pts = new Vector2[7];
                for (int i = 0; i < 6; i++)
                {
                    // The Pi/6 offset puts a vertex at top and bottom (pointy-top hexagons).
                    float a = Mathf.Pi / 3 * i + Mathf.Pi / 6;
                    pts[i] = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * hex * 0.95f;
                }
                pts[6] = pts[0];
                // cold cells in red climbing to primary tint, hot ones in danger with a pulse
                Color tone = v <= 0 ? Look.Danger
                    : v < 0.35f ? Look.Danger.Lerp(Look.Warn, v / 0.35f)
                    : v < 0.75f ? Look.Warn.Lerp(Look.Primary, (v - 0.35f) / 0.4f)
                    : Look.Primary;
                // Hot cells blink on a 0.8 s period, showing danger for the first half.
                if (hot && Mathf.PosMod(_t, 0.8f) < 0.4f) tone = Look.Danger;
                // Empty cells are drawn at 0.85 alpha. Others run from 0.35 toward 0.75, so v =
                // 0.5 gives 0.55.
                DrawColoredPolygon(pts[..6], tone with { A = v <= 0 ? 0.85f : 0.35f + 0.4f * v });
                DrawPolyline(pts, Look.Line, 1, true);
            }
        }
    }

    // Pulsing orange caution strip. Not for secondary info — a warning is earned.
    public partial class WarningBanner : Control
    {
        public string Text = "CAUTION";
        public bool Active;
        public UiLook Look = UiLook.Grunge;
        float _t;

        public WarningBanner() { CustomMinimumSize = new Vector2(360, 34); MouseFilter = MouseFilterEnum.Ignore; }

        /// <summary>
        /// Visibility follows Active every frame. _t keeps running while hidden, so the blink phase
        /// is not reset on reactivation.
        /// </summary>
        public override void _Process(double delta) { _t += (float)delta; Visible = Active; if (Active) QueueRedraw(); }

        public override void _Draw()
        {
            // The band is bright for 65% of each one-second cycle.
            bool on = Mathf.PosMod(_t, 1f) < 0.65f;
            var band = new Rect2(Vector2.Zero, Size);
            DrawRect(band, Look.Danger with { A = on ? 0.9f : 0.55f});
            // diagonal hazard stripes in the band
            for (float x = -Size.Y; x < Size.X; x += 14)
                DrawLine(new Vector2(x, Size.Y), new Vector2(x + Size.Y, 0), new Color(0, 0, 0, 0.25f), 5);
            // caution triangle
            var c = new Vector2(18, Size.Y / 2f);
            DrawPolyline([c + new Vector2(0, -11), c + new Vector2(11, 9), c + new Vector2(-11, 9), c + new Vector2(0, -11)], Look.Warn, 2.5f, true);
            DrawString(Mono, c + new Vector2(-2, 6), "!", HorizontalAlignment.Left, -1, 13, Look.Warn);
            DrawString(UiTheme.Title, new Vector2(40, Size.Y / 2f + 7), Text.ToUpperInvariant(), HorizontalAlignment.Left, Size.X - 44, 18, Colors.White);
        }
    }

    // Row of small status chips: divider + highlight when selected/active.
    public partial class StatusStrip : Control
    {
        public readonly List<(string Name, bool On, bool Warn)> Items = [];
        public UiLook Look = UiLook.Holo;

        public StatusStrip() { CustomMinimumSize = new Vector2(260, 22); MouseFilter = MouseFilterEnum.Ignore; }

        public override void _Draw()
        {
            float x = 0;
            foreach (var (name, on, warn) in Items)
            {
                // Width is estimated at 7px per character of the 12px mono font plus 12px padding,
                // so "NAV" gets 33px. The same 7px estimate right-aligns the FramePanel tag and
                // the ToolButton hotkey.
                float cellW = 12 + name.Length * 7;
                var tone = warn ? Look.Warn : on ? Look.Primary : Look.TextDim;
                var rect = new Rect2(x, 0, cellW, 18);
                if (on || warn) DrawRect(rect, tone with { A = 0.18f });
                DrawRect(rect, tone, false, 1);
                DrawString(Mono, new Vector2(x + 6, 13), name, HorizontalAlignment.Left, -1, 12, tone);
                x += cellW + 4;
            }
        }
    }

    // Background coordinate grid: faint lines at regular intervals with tick marks
    // at intersections and a vertical scale strip on the right. Makes the holo UI
    // feel like a measurement instrument rather than a flat colour panel.
    public partial class GridBackdrop : Control
    {
        public UiLook Look = UiLook.Holo;
        const float MinorStep = 40f, MajorStep = 160f;

        public GridBackdrop() => MouseFilter = MouseFilterEnum.Ignore;

        public override void _Draw()
        {
            Color minor = Look.Line with { A = 0.05f }, major = Look.Line with { A = 0.18f }, tick = major;
            for (float x = 0; x < Size.X; x += MinorStep) DrawLine(new(x, 0), new(x, Size.Y), minor);
            for (float y = 0; y < Size.Y; y += MinorStep) DrawLine(new(0, y), new(Size.X, y), minor);
            // cross ticks at major intersections
            for (float x = MajorStep / 2f; x < Size.X; x += MajorStep)
                for (float y = MajorStep / 2f; y < Size.Y; y += MajorStep)
                {
                    DrawLine(new(x - 4, y), new(x + 4, y), tick);
                    DrawLine(new(x, y - 4), new(x, y + 4), tick);
                }
            // vertical scale strip from top, ticking every 20 units up to the screen height
            for (int i = 0; i * 20 < Size.Y; i++)
            {
                float y = i * 20f;
                // Every fifth tick (each 100 units) is longer and gets a number.
                DrawLine(new(Size.X - (i % 5 == 0 ? 12 : 6), y), new(Size.X, y), tick);
                if (i % 5 == 0)
                    DrawString(Mono, new(Size.X - 34, y + 4), (i * 20).ToString(), HorizontalAlignment.Right, 20, 12, Look.TextDim with { A = 0.5f });
            }
        }

        public override void _Notification(int what)
        {
            if (what == NotificationResized) QueueRedraw();
        }
    }

    // Bill-of-materials row: item name, have/need, coloured bar beneath.
    // The bar turns red when short, giving the player a glanceable stock check.
    public partial class BomRow : Control
    {
        public string Item = "";
        public int Have;
        public int Need;
        public UiLook Look = UiLook.Holo;

        public BomRow() => CustomMinimumSize = new Vector2(200, 34);

        public override void _Draw()
        {
            // Have ≥ Need, so Need 0 always counts as satisfied.
            bool ok = Have >= Need;
            var tone = ok ? Look.Primary : Look.Danger;
            DrawRect(new Rect2(0, 3, 3, Size.Y - 6), ok ? Look.Secondary : Look.Danger);
            DrawString(Mono, new Vector2(8, 13), Item.ToLowerInvariant(), HorizontalAlignment.Left, Size.X - 10, 12, Look.Text);
            string rhs = Loc.F("have {0:N0} · need {1:N0}", Have, Need);
            DrawString(Mono, new Vector2(8, 29), rhs, HorizontalAlignment.Left, Size.X * 0.58f, 12, tone);
            // progress bar along the bottom, clipped to the lit portion
            float barX = Size.X * 0.62f, barW = Size.X * 0.36f;
            DrawRect(new Rect2(barX, 21, barW, 6), Look.Line with { A = 0.18f });
            // Need 0 shows a full bar. Otherwise the fill is Have/Need clamped to 0..1, so 3 of 4
            // fills 75%.
            DrawRect(new Rect2(barX, 21, barW * Mathf.Clamp(Need > 0 ? (float)Have / Need : 1f, 0, 1), 6), tone with { A = 0.85f});
        }
    }

    // Keyboard-selectable option row: slanted silhouette, respects selection state.
    public partial class CutRow : Control
    {
        public string Text = "";
        public string Value = "";
        public bool Selected;
        public UiLook Look = UiLook.Grunge;

        public CutRow() => CustomMinimumSize = new Vector2(240, 22);

        public override void _Draw()
        {
            var sz = Size;
            // cut corner top-right gives the row its shape without any texture
            var poly = new[] { new Vector2(0, 0), new Vector2(sz.X - 10, 0), new Vector2(sz.X, 10), new Vector2(sz.X, sz.Y), new Vector2(0, sz.Y) };
            var bg = Selected ? Look.Accent : Look.Line;
            DrawColoredPolygon(poly, bg with { A = Selected ? 0.22f : 0.07f });
            DrawRect(new Rect2(0, 0, 3, sz.Y), Look.Accent);
            DrawString(Mono, new Vector2(10, 15), Text, HorizontalAlignment.Left, sz.X - 90, 12, Look.Text);
            DrawString(Mono, new Vector2(sz.X - 84, 15), Value, HorizontalAlignment.Right, 76, 12, Selected ? Look.Accent : Look.TextDim);
        }
    }

    // Flat glyph action button: 22px symbol with optional hotkey badge top-right.
    public partial class ToolButton : Button
    {
        public string Glyph = "", Hotkey = "";
        public Color Accent = new("5fd0ff");

        public ToolButton()
        {
            // Clicking never takes keyboard focus away from the current control.
            FocusMode = FocusModeEnum.None;
            CustomMinimumSize = new Vector2(52, 50);
            AddThemeFontOverride("font", Widgets.Mono);
            AddThemeFontSizeOverride("font_size", 12);
            // The glyph is drawn in _Draw above the label; ContentMarginTop reserves
            // that band so the button text sits below it.
            const float GlyphSlot = 30, Pad = 3;
            var clear = new Color(0, 0, 0, 0);
            var normal = UiTheme.Box(clear, clear, 0, 0, 4); normal.ContentMarginTop = GlyphSlot; normal.ContentMarginBottom = Pad;
            var hover = UiTheme.Box(UiTheme.Text with { A = 0.05f }, UiTheme.LineBright, 1, 0, 4); hover.ContentMarginTop = GlyphSlot; hover.ContentMarginBottom = Pad;
            var pressed = UiTheme.Box(UiTheme.Accent with { A = 0.22f }, UiTheme.Accent, 1, 0, 4); pressed.ContentMarginTop = GlyphSlot; pressed.ContentMarginBottom = Pad; pressed.BorderWidthBottom = 2;
            AddThemeStyleboxOverride("normal", normal);
            AddThemeStyleboxOverride("hover", hover);
            AddThemeStyleboxOverride("pressed", pressed);
            // Holding the button while hovered keeps the pressed look.
            AddThemeStyleboxOverride("hover_pressed", pressed);
            // Disabled keeps the normal box; only the text dims.
            AddThemeStyleboxOverride("disabled", normal);
            AddThemeColorOverride("font_color", UiTheme.Text);
            AddThemeColorOverride("font_hover_color", Colors.White);
            AddThemeColorOverride("font_pressed_color", Colors.White);
            AddThemeColorOverride("font_disabled_color", UiTheme.TextDim with { A = 0.35f });
        }

        public override void _Draw()
        {
            // Priority is disabled, then pressed, then hovered, then idle.
            var col = Disabled ? UiTheme.TextDim with { A = 0.35f } : ButtonPressed ? Colors.White : IsHovered() ? Accent.Lightened(0.45f) : Accent.Lightened(0.15f);
            var sf = UiTheme.Theme.DefaultFont;

            DrawString(sf, new Vector2(0, 26), Glyph, HorizontalAlignment.Center, Size.X, 21, col);
            if (Hotkey.Length > 0)
                DrawString(Mono, new Vector2(Size.X - 3 - Hotkey.Length * 7, 11), Hotkey, HorizontalAlignment.Left, -1, 12, UiTheme.TextDim);
        }
    }
}
