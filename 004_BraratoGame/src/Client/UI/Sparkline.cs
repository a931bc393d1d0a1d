/*
 * Draws a small chart from three parallel bucket arrays: Set copies them from a history record and
 * queues a redraw, and _Draw scales every present value into one shared range before drawing a
 * translucent min-to-max bar per bucket, the average polyline, and a dot on the last average.
 */
using System;
using System.Linq;
using Godot;

namespace Brarato.Game.Client.UI;

/// <summary>
/// A tiny block-free 24 h trend line for the market tables: the hourly AVERAGE
/// line over a faint MIN→MAX range band. Fed from PriceHistory; a lane with no
/// sells renders a dash.
/// </summary>
public partial class Sparkline : Control
{
    public float?[] Avg = System.Array.Empty<float?>();
    public float?[] Min = System.Array.Empty<float?>();
    public float?[] Max = System.Array.Empty<float?>();
    public Color Line = UiTheme.Cyan;

    /// <summary>
    /// Ignore keeps the chart from taking mouse events meant for whatever lies behind it.
    /// </summary>
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public void Set(PriceHistory.Data h)
    {
        Avg = h.Avg;
        Min = h.Min;
        Max = h.Max;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var sz = Size;
        DrawLine(new Vector2(0, sz.Y - .5f), new Vector2(sz.X, sz.Y - .5f),
            new Color(UiTheme.Border, .35f), 1);

        var all = Min.Concat(Max).Concat(Avg).Where(v => v.HasValue)
            .Select(v => v!.Value).ToArray();
        // Needs two averages, since X divides by n - 1.
        if (all.Length == 0 || Avg.Length < 2)
        {
            DrawString(UiTheme.Mono, new Vector2(2, sz.Y / 2 + 4), "—", HorizontalAlignment.Left,
                -1, 12, UiTheme.TextDim);
            return;
        }
        float lo = all.Min(), hi = all.Max();
        // A flat series would divide by zero in Y; all values 50 become range 49..51, drawn
        // mid-height.
        if (hi - lo < .001f) { lo -= 1; hi += 1; }
        int n = Avg.Length;
        float X(int i) => sz.X * i / (n - 1);
        // Maps lo to two pixels above the bottom and hi to two below the top.
        float Y(float v) => sz.Y - 2 - (v - lo) / (hi - lo) * (sz.Y - 4);

        for (int i = 0; i < n; i++)
        {
            // Beyond the end of a shorter Min or Max array, this reads null and the bar is
            // skipped.
            float? lv = Min.ElementAtOrDefault(i), hv = Max.ElementAtOrDefault(i);
            if (lv is null || hv is null) continue;
            DrawLine(new Vector2(X(i), Y(lv.Value)), new Vector2(X(i), Y(hv.Value)),
                new Color(Line, .28f), 2);
        }
        Vector2? prev = null, last = null;
        for (int i = 0; i < n; i++)
        {
            // A missing average clears prev, so the line breaks instead of bridging the gap.
            if (Avg[i] is not float v) { prev = null; continue; }
            var p = new Vector2(X(i), Y(v));
            if (prev is Vector2 a) DrawLine(a, p, Line, 1.5f, true);
            last = prev = p;
        }
        if (last is Vector2 e) DrawCircle(e, 2.2f, Line.Lightened(0.3f));
    }
}
