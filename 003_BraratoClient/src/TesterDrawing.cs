using System;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// Side view of the flexure tester: beam, posts, supports, the rod and the weights hung on it.
/// The sag is drawn exaggerated and labelled so.
/// </summary>
public partial class TesterDrawing : Control
{
    /// <summary>How many screen pixels one millimetre of rod sag gets.</summary>
    private const float SagPixelsPerMm = 11f;

    private const float MostSagPixels = 140f;
    public Godot.Color Rod { get; set; } = new Godot.Color("#7d8186");

    private static readonly Godot.Color Beam = new("#5a4636"), Post = new("#6b665c"), Support = new("#77736a"), Weight = new("#4a4740");

    public TesterState? State { get; set; }

    /// <summary>
    /// Ignoring the mouse lets clicks reach the controls underneath.
    /// </summary>
    public TesterDrawing() => MouseFilter = MouseFilterEnum.Ignore;

    /// <summary>Design space is 790 by 330, scaled to whatever room the panel has.</summary>
    private const float DesignWidth = 790, DesignHeight = 330;

    public override void _Draw()
    {
        // Uniform scale keeps the 790 by 330 design undistorted, and the origin centres it.
        // Example: a 1580 by 330 panel gives s = 1 and origin x = 395.
        float s = Math.Min(Size.X / DesignWidth, Size.Y / DesignHeight);
        Vector2 origin = (Size - new Vector2(DesignWidth, DesignHeight) * s) / 2f;
        Vector2 P(float x, float y) => origin + new Vector2(x, y) * s;
        var mono = BenchStyle.Mono;
        var serif = Look.Engraved;

        float load = State?.LoadKg ?? 0;
        // Null, zero or negative BrokeAtKg all count as unbroken.
        bool broke = State?.BrokeAtKg is > 0;
        bool bent = broke && State!.BentAtKg < 0;
        // A null Clamped makes the comparison false, so this is false as well as for an empty one.
        bool gapped = State?.Clamped?.Length > 0;

        DrawRect(new Rect2(P(120, 60), new Vector2(550, 18) * s), Beam);
        DrawLine(P(150, 78), P(150, 150), Post, 10f * s);
        DrawLine(P(640, 78), P(640, 150), Post, 10f * s);
        DrawColoredPolygon([P(150, 150), P(170, 170), P(130, 170)], Support);
        DrawColoredPolygon([P(640, 150), P(660, 170), P(620, 170)], Support);

        // Example: 5 mm of sag gives 55 px. The cap of 140 px is reached at about 12.7 mm.
        float sagPixels = gapped ? Math.Min(MostSagPixels, (float)((State?.SagMm ?? 0) * SagPixelsPerMm)) : 0;
        if (broke)
        {
            // Two pieces, hanging at either side of the gap where it broke.
            float droop = bent ? 10f : 50f, endY = bent ? 200f : 230f;
            DrawPolyline(Curve(P(MostSagPixels, MostSagPixels), P(260, 150 + droop), P(380, endY)), Rod, 12f * s);
            DrawPolyline(Curve(P(410, endY + 5), P(530, 150 + droop), P(650, MostSagPixels)), Rod, 12f * s);
        }
        else if (gapped)
        {
            // The control point sits at twice the sag because a quadratic Bezier passes only
            // halfway to it. The rod's middle then lands at 140 + sagPixels, where the hanger
            // starts.
            DrawPolyline(Curve(P(MostSagPixels, MostSagPixels), P(395, MostSagPixels + sagPixels * 2), P(650, MostSagPixels)), Rod, 12f * s);
        }

        if (gapped || broke)
        {
            // Hanger and the weights on it: one 25 kg plate each.
            float plateTop = broke ? 290f : MostSagPixels + sagPixels;
            DrawLine(P(395, broke ? 260f : MostSagPixels + sagPixels), P(395, plateTop + 30), BenchStyle.Faint, 2f * s);
            // Math.Round rounds halves to even, so 62.5 kg gives 2 plates and 180 kg gives 7.
            // Never more than 14 plates are drawn.
            int plates = Math.Min(14, (int)Math.Round(load / 25f));
            for (int i = 0; i < plates; i++)
            {
                // Once the stack would pass y 300, plates pack 2 px apart ending at 298. This
                // keeps them above the bottom caption.
                float y = plateTop + 30 + i * 9 > 300 ? 300 - (plates - i) * 2 : plateTop + 30 + i * 9;
                var plate = new Rect2(P(365, y), new Vector2(60, 8) * s);
                DrawRect(plate, Weight);
                DrawRect(plate, Post, false, 1f);
            }
        }

        // Invariant formatting keeps the number the same in every culture.
        string caption = gapped || broke ? FormattableString.Invariant($"{load:0} kg hung") : "No rod clamped";
        DrawString(mono, P(0, 40), caption, HorizontalAlignment.Center, DesignWidth * s, Look.Px(13f * s), BenchStyle.Gold);
        DrawString(serif, P(0, 318), "rod 2 cm across, 40 cm between the supports · sag drawn 20 times larger", HorizontalAlignment.Center, DesignWidth * s, Look.Px(11.5f * s), BenchStyle.Muted);
    }

    /// <summary>A quadratic Bezier through three points, as a 17-point polyline.</summary>
    private static Vector2[] Curve(Vector2 a, Vector2 b, Vector2 c)
    {
        var pts = new Vector2[17];
        for (int i = 0; i < pts.Length; i++)
        {
            // t runs from 0 to 1 inclusive, so the first and last points are exactly a and c.
            float t = i / (float)(pts.Length - 1);
            // (a − 2b + c) t² + 2(b − a) t + a
            pts[i] = (1 - t) * (1 - t) * a + 2 * (1 - t) * t * b + t * t * c;
        }
        return pts;
    }
}
