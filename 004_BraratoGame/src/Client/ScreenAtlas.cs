/*
 * Paints every cockpit screen onto one shared canvas: first the background, then for each index 0
 * to 9 a framed tile with a header naming its kind, followed by that kind's readouts from Feed.
 * The local helpers Text and Bar draw relative to the current tile. Time animates only the vitals
 * trace and the alarm blink.
 */
using System;
using Brarato.Game.Client.UI;
using Godot;

namespace Brarato.Game.Client;

/// <summary>
/// The cockpit screens' atlas: one 960×664 canvas with a 3×3 grid of 320×200 tiles (one per
/// InteriorScreens.Kind, row-major) above a 960×64 strip, drawn from the screen feed.
/// </summary>
public partial class ScreenAtlas : Control
{
    public ScreenFeed Feed;
    /// <summary>Seconds, set by the host before each redraw; drives sweeps and blinking.</summary>
    public double Time;

    static readonly Color Ink = new(0.55f, 0.85f, 1f);
    static readonly Color Dim = new(0.3f, 0.48f, 0.6f);
    static readonly Color Warn = new(1f, 0.62f, 0.2f);
    static readonly Color Bad = new(1f, 0.3f, 0.24f);
    static readonly Color Bg = new(0.02f, 0.04f, 0.06f);

    /// <summary>
    /// Indices 0 to 8 fill the grid row by row, so k 5 gives column 2, row 1, at (640, 200). Index
    /// 9 or more gets the strip below the three 200-pixel rows.
    /// </summary>
    static Rect2 Tile(int k) => k >= 9 ? new Rect2(0, 600, 960, 64) : new Rect2(k % 3 * 320, k / 3 * 200, 320, 200);

    public override void _Draw()
    {
        // The background is drawn before the null check, so with no feed the canvas is cleared
        // rather than left showing old content.
        DrawRect(new Rect2(0, 0, 960, 664), Bg);
        if (Feed == null) return;
        var f = Feed;
        var font = UiTheme.Mono;
        float t = (float)Time;
        void Text(Rect2 r, float x, float y, string s, int size, Color c) => DrawString(font, r.Position + new Vector2(x, y), s, HorizontalAlignment.Left, r.Size.X - x - 6, size, c);
        // The track runs from x 110 to 20 pixels short of the right edge, with its top 10 above
        // the label's baseline. The fill is clamped to 0..1 and turns Bad below 0.25: in a 320
        // tile, 0.2 fills 38 of 190 pixels in red.
        void Bar(Rect2 r, float y, string label, float v, Color c)
        {
            Text(r, 10, y, label, 13, Dim);
            var bar = new Rect2(r.Position + new Vector2(110, y - 10), new Vector2(r.Size.X - 130, 10));
            DrawRect(bar, c with { A = 0.18f });
            DrawRect(new Rect2(bar.Position, new Vector2(bar.Size.X * Mathf.Clamp(v, 0f, 1f), bar.Size.Y)), v < 0.25f ? Bad : c);
        }
        // The index is cast to InteriorScreens.Kind, so the kind order must follow the tile order.
        // Index 9 lands in the strip rect.
        for (int k = 0; k < 10; k++)
        {
            var r = Tile(k);
            DrawRect(r.Grow(-2), Ink with { A = 0.25f }, false, 1);
            var kind = (InteriorScreens.Kind)k;
            Text(r, 10, 18, kind.ToString().ToUpperInvariant() + (f.Live ? "" : " · DEMO"), 12, Dim);
            switch (kind)
            {
                case InteriorScreens.Kind.Helm:
                    Text(r, 10, 44, f.ShipName, 16, Ink);
                    Text(r, 10, 80, $"{f.Speed,6:0} m/s", 24, Ink);
                    Text(r, 10, 110, $"HDG {f.Heading:000}°", 16, Ink);
                    Bar(r, 150, "THROTTLE", f.Throttle, Ink);
                    break;
                case InteriorScreens.Kind.Radar:
                {
                    var c = r.Position + new Vector2(100, 100);
                    DrawArc(c, 88, 0, Mathf.Tau, 48, Dim, 1);
                    DrawArc(c, 44, 0, Mathf.Tau, 32, Dim with { A = 0.5f }, 1);
                    // At this scale 8000 units reach the 88-pixel outer ring and the inner ring
                    // marks 4000. A contact at (4000, 0) draws 44 pixels right of centre, and one
                    // beyond 8000 is skipped.
                    float range = 8000f;
                    foreach (var (xz, kindOf, salient) in f.Contacts)
                    {
                        var p = xz / range * 88f;
                        if (p.Length() > 88f) continue;
                        var col = kindOf == 1 ? Bad : kindOf == 2 ? Warn : Ink;
                        DrawCircle(c + p, salient ? 4 : 2.5f, col);
                    }
                    Text(r, 200, 60, $"{f.Contacts.Count} CONT", 13, Ink);
                    Text(r, 200, 84, $"{f.Threats} THR", 13, f.Threats > 0 ? Bad : Dim);
                    Text(r, 200, 108, $"{f.Missiles} MSL", 13, f.Missiles > 0 ? Bad : Dim);
                    break;
                }
                case InteriorScreens.Kind.Status:
                    Bar(r, 50, "HULL", f.Hull, Ink);
                    Bar(r, 80, "SHIELD", f.Shield, Ink);
                    Bar(r, 110, "POWER", f.Power, Ink);
                    Bar(r, 140, "HEAT", f.Heat, f.Heat > 0.75f ? Bad : Warn);
                    break;
                case InteriorScreens.Kind.Target:
                    Text(r, 10, 50, string.IsNullOrEmpty(f.TargetName) ? "NO TARGET" : f.TargetName, 16, Ink);
                    // A negative TargetDist hides the distance line; otherwise 2350 metres reads
                    // "2.4 km".
                    if (f.TargetDist >= 0) Text(r, 10, 80, $"{f.TargetDist / 1000f:0.0} km", 20, Ink);
                    Bar(r, 120, "HULL", f.TargetHull, Warn);
                    break;
                case InteriorScreens.Kind.Map:
                    Text(r, 10, 50, f.SystemName, 14, Ink);
                    // TimeLeft is truncated to whole seconds, then split into minutes and seconds,
                    // so 125.7 reads "T-02:05". A negative value shows "--:--".
                    Text(r, 10, 80, f.TimeLeft >= 0 ? $"T-{(int)f.TimeLeft / 60:00}:{(int)f.TimeLeft % 60:00}" : "--:--", 22, Ink);
                    break;
                case InteriorScreens.Kind.Engineering:
                    Bar(r, 50, "LOAD", f.Load, Ink);
                    Bar(r, 80, "POWER", f.Power, Ink);
                    Bar(r, 110, "HEAT", f.Heat, f.Heat > 0.75f ? Bad : Warn);
                    break;
                case InteriorScreens.Kind.Vitals:
                {
                    var pts = new Vector2[40];
                    for (int i = 0; i < pts.Length; i++)
                    {
                        float x = i / (pts.Length - 1f);
                        // Three sine cycles span the width and slide by one cycle per second of
                        // Time. Clamping to zero and raising to the 12th power leave only narrow
                        // spikes, and a full spike lifts the point 50 pixels above y 110.
                        float beat = Mathf.Pow(Mathf.Max(0f, Mathf.Sin((x * 3f - t) * Mathf.Tau)), 12f);
                        pts[i] = r.Position + new Vector2(10 + x * (r.Size.X - 20), 110 - beat * 50);
                    }
                    DrawPolyline(pts, Ink, 1.5f);
                    Bar(r, 170, "LIFE SUP", f.Power, Ink);
                    break;
                }
                case InteriorScreens.Kind.Terminal:
                    for (int i = 0; i < f.Log.Count && i < 7; i++)
                        Text(r, 10, 44 + i * 20, "> " + f.Log[i], 13, Ink);
                    break;
                case InteriorScreens.Kind.Systems:
                    Bar(r, 50, "HULL", f.Hull, Ink);
                    Bar(r, 80, "SHIELD", f.Shield, Ink);
                    Bar(r, 110, "LOAD", f.Load, Ink);
                    break;
                case InteriorScreens.Kind.Strip:
                {
                    // The parity of (int)(t * 2) flips every half second, so an alarm alternates
                    // between full Bad and 40% alpha.
                    bool blink = (int)(t * 2) % 2 == 0;
                    string msg = f.Alarm ? (string.IsNullOrEmpty(f.AlarmText) ? "ALERT" : f.AlarmText) : f.ShipName + " · " + f.SystemName;
                    Text(r, 10, 40, msg.ToUpperInvariant(), 20, f.Alarm ? (blink ? Bad : Bad with { A = 0.4f }) : Ink);
                    break;
                }
            }
        }
    }
}
