/*
 * Draws a station's emblem into a fixed 28-pixel square. Setting Kind stores the station kind and
 * queues a redraw, and Godot then calls _Draw. _Draw paints the same sunk mount with a brass ring
 * every time, then adds one line drawing chosen by that kind. Kinds without their own case share
 * one fallback drawing, so the mount is never left empty.
 */
using Brarato.Core.Stations;
using Godot;

namespace Brarato.Client;

/// <summary>
/// A station's mark, drawn at working size.
/// </summary>
public partial class BenchGlyph : Control
{
    /// <summary>
    /// Only _Draw reads this, and it changes only through Kind, so each change is followed by a
    /// redraw.
    /// </summary>
    private StationKind _kind;

    public StationKind Kind
    {
        get => _kind;
        // QueueRedraw is what makes the change show. Without it the old mark would stay until
        // something else redrew the control.
        set { _kind = value; QueueRedraw(); }
    }

    /// <summary>
    /// Side of the square the glyph paints, in pixels; _Draw takes its centre and radius from it.
    /// </summary>
    public const int Diameter = 28;

    public override void _Draw()
    {
        // For 28 this gives a centre of (14, 14) and r = 13.5, which keeps the outer disc half a
        // pixel inside the square.
        Vector2 c = new Vector2(Diameter, Diameter) / 2;
        float r = Diameter / 2f - 0.5f;

        // A slot with a brass ring — the way every emblem here is mounted.
        DrawCircle(c, r, Look.Groove);
        // This disc is one pixel smaller than the groove disc, so the groove shows as a one-pixel
        // edge around the sunk face.
        DrawCircle(c, r - 1f, Look.Sunk);
        DrawArc(c, 11.8f, 0, Mathf.Tau, 40, Look.BrassDeep, 1.6f, antialiased: true);
        // This brighter arc lies over the full deep ring but covers only the span from 0.45 to 0.8
        // of a turn.
        DrawArc(c, 11.8f, Mathf.Tau * 0.45f, Mathf.Tau * 0.8f, 16, Look.Brass, 1.6f, antialiased: true);

        // The marks below are laid out on a 20-unit grid. Shifting them by 4 on each axis centres
        // that grid in the 28-pixel square (4 + 20 + 4).
        Vector2 o = new Vector2(4, 4);
        Color l = Look.BrassBright;
        // Each case draws mainly in the bright brass colour l, with strokes of about 1.6 pixels
        // and a few thicker or thinner ones for emphasis.
        switch (_kind)
        {
            case StationKind.Well:
                // The outline closes only because its last point repeats the first; DrawPolyline
                // does not join the ends by itself.
                DrawPolyline(
                [
                    o + new Vector2(5, 18), o + new Vector2(5, 8), o + new Vector2(10, 3),
                    o + new Vector2(15, 8), o + new Vector2(15, 18), o + new Vector2(5, 18),
                ],
                    l, 1.6f);
                DrawArc(o + new Vector2(10, 18), 2.5f, Mathf.Pi, Mathf.Tau, 8,
                    new Color("e07a2e"), 1.6f);
                break;
            case StationKind.Seat:
                DrawCircle(o + new Vector2(7, 13), 5, new Color(l, 0.2f));
                DrawArc(o + new Vector2(7, 13), 5, 0, Mathf.Tau, 16, l, 1.6f);
                DrawPolyline(
                [
                    o + new Vector2(7, 8), o + new Vector2(7, 4), o + new Vector2(17, 10), o + new Vector2(17, 16),
                ],
                    l, 1.6f);
                break;
            case StationKind.Foundry:
                DrawLine(o + new Vector2(3, 6), o + new Vector2(17, 6), l, 1.6f);
                DrawLine(o + new Vector2(5, 6), o + new Vector2(5, 16), l, 1.6f);
                DrawLine(o + new Vector2(15, 6), o + new Vector2(15, 16), l, 1.6f);
                DrawLine(o + new Vector2(10, 6), o + new Vector2(10, 12), l, 1.6f);
                DrawRect(new Rect2(o + new Vector2(7, 12), new Vector2(6, 4)), l, false, 1.6f);
                break;
            case StationKind.Press:
                DrawPolyline(
                [
                    o + new Vector2(3, 9), o + new Vector2(17, 9), o + new Vector2(14, 12),
                    o + new Vector2(6, 12), o + new Vector2(3, 9),
                ],
                    l, 1.6f);
                DrawPolyline(
                [
                    o + new Vector2(8, 12), o + new Vector2(8, 17), o + new Vector2(12, 17),
                    o + new Vector2(12, 12),
                ],
                    l, 1.6f);
                break;
            case StationKind.Hammer:
                DrawLine(o + new Vector2(3, 9), o + new Vector2(17, 9), l, 1.6f);
                DrawArc(o + new Vector2(10, 9), 7, 0, Mathf.Pi, 10, l, 1.6f);
                DrawLine(o + new Vector2(11, 11), o + new Vector2(16, 2), l, 2.2f);
                break;
            case StationKind.Loom:
                DrawPolyline(
                [
                    o + new Vector2(2, 6), o + new Vector2(18, 11), o + new Vector2(18, 15), o + new Vector2(2, 10),
                    o + new Vector2(2, 6),
                ],
                    l, 1.6f);
                DrawLine(o + new Vector2(7, 8), o + new Vector2(7, 12), l, 1.4f);
                DrawLine(o + new Vector2(12, 9), o + new Vector2(12, 13), l, 1.4f);
                DrawArc(o + new Vector2(10, 22), 5, Mathf.Pi * 1.2f, Mathf.Pi * 1.8f, 6,
                    new Color(l, 0.6f), 1.4f);
                break;
            case StationKind.Humming:
                DrawLine(o + new Vector2(2, 6), o + new Vector2(18, 10), l, 2.4f);
                DrawLine(o + new Vector2(5, 7), o + new Vector2(5, 17), l, 1.6f);
                DrawLine(o + new Vector2(15, 10), o + new Vector2(15, 17), l, 1.6f);
                break;
            case StationKind.Assembler:
                DrawRect(new Rect2(o + new Vector2(2, 9), new Vector2(10, 9)), l, false, 1.6f);
                DrawLine(o + new Vector2(3, 14), o + new Vector2(11, 14), new Color(l, 0.6f), 1.4f);
                DrawPolyline(
                [
                    o + new Vector2(12, 11), o + new Vector2(16, 11), o + new Vector2(16, 2),
                ],
                    l, 1.8f);
                break;
            case StationKind.Furnace:
                DrawLine(o + new Vector2(8, 2), o + new Vector2(12, 2), l, 1.6f);
                DrawPolyline(
                [
                    o + new Vector2(9, 2), o + new Vector2(9, 8), o + new Vector2(4, 17), o + new Vector2(16, 17),
                    o + new Vector2(11, 8), o + new Vector2(11, 2),
                ],
                    l, 1.6f);
                break;
            // Any kind without a case of its own gets this shape.
            default:
                DrawRect(new Rect2(o + new Vector2(2, 9), new Vector2(16, 4)), l, false, 1.6f);
                DrawLine(o + new Vector2(4, 13), o + new Vector2(4, 17), l, 1.6f);
                DrawLine(o + new Vector2(16, 13), o + new Vector2(16, 17), l, 1.6f);
                break;
        }
    }
}
