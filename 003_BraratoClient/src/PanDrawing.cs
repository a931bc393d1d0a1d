using System;
using System.Linq;
using Brarato.Core.Items;
using Brarato.Net;
using Godot;
using PanState = Brarato.Net.PanStateMessage;

namespace Brarato.Client;

/// <summary>A pan, drawn held: standing in water with its grains swirling, or
/// left to dry.</summary>
public partial class PanDrawing : Control
{
    // === the pan ================================================================================

    public PanState Pan { get; set; } = PanState.Empty;

    /// <summary>The item the pan carries; empty where there is nothing.</summary>
    public string PanItem { get; set; } = "";

    /// <summary>
    /// The picture is laid out in a 236 by 110 design space and scaled evenly to fit the control.
    /// </summary>
    private const float DesignWidth = 236f;

    private const float DesignHeight = 110f;

    // The water the pan sits in, the dry ground it drains into, the wood of the
    // frame, the dark held between the boards, and the picture's glint of gold.
    private static readonly Color Stream = new("#26333a");
    private static readonly Color Ripple = new("#33444c");
    private static readonly Color DryGround = new("#2a2924");
    private static readonly Color Wood = new("#9A7448");
    private static readonly Color Dark = new("#1b1a19");
    private static readonly Color Glint = new("#e8c04e");

    private readonly GameClient _client;

    /// <summary>
    /// Seconds since the view started, which drive the ripples' motion.
    /// </summary>
    private double _time;

    /// <summary>
    /// Advances only during a swirl, at 2.4 radians a second, so one swirl of 0.45 seconds turns
    /// the grains about 1.08 radians.
    /// </summary>
    private double _spin;

    /// <summary>
    /// Seconds of swirl still to show. It counts down below zero and stops there until the next
    /// swirl.
    /// </summary>
    private double _swirling;

    // The glint of what the pan carries, worked once and kept with its item so
    // the picture is not brightened every frame.
    private string _glintOf = "";

    private Color _glint = Glint;

    public PanDrawing(GameClient client)
    {
        _client = client;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>Whether the water here is carrying anything to settle as a pan
    /// waits in it.</summary>
    public bool InWater { get; set; }

    /// <summary>What the world's view fires from the held pan. The swirl is
    /// here, its 0.45 seconds of a spin.</summary>
    public void Swirled()
    {
        // A new swirl restarts the count rather than adding to it, so swirls fired close together
        // do not stack.
        _swirling = SwirlShows;
    }

    private const double SwirlShows = 0.45;

    public override void _Process(double delta)
    {
        _time += delta;
        if (_swirling > 0)
        {
            _swirling -= delta;
            _spin += delta * 2.4;
        }

        // The view redraws every frame because the ripples move with time even when nothing else
        // changes.
        QueueRedraw();
    }

    private const int LightGrains = 110;

    private const int HeavyGrains = 16;

    /// <summary>The hue of what the pan carries: the colour of the mineral's
    /// stone, lightened. The work is kept till the pan carries something else,
    /// so it is not done again each frame.</summary>
    private Color GlintColour(string item)
    {
        // The empty item matches the starting key, so it returns the default glint without a
        // lookup.
        if (item == _glintOf)
        {
            return _glint;
        }

        _glintOf = item;
        // An unknown item, or one with no mineral, falls back to the default glint.
        var mineral = _client.Items.Contains(item) ? _client.Items[item].Mineral : null;
        var stone = mineral is null ? null
            : _client.Items.All.FirstOrDefault(i => i.Kind == ItemKind.Mineral && i.Formula == mineral);
        _glint = stone is null ? Glint : ItemIcon.ColorOf(_client, stone.Key).Lightened(0.35f);
        return _glint;
    }

    /// <summary>
    /// Gives a fixed value in [0, 1) for each integer, so every grain keeps its place from frame to
    /// frame.
    /// </summary>
    private static float Seeded(int n)
    {
        var x = Math.Sin(n * 127.1) * 43758.5453;
        return (float)(x - Math.Floor(x));
    }


    public override void _Draw()
    {
        // The smaller ratio keeps the whole design inside the control, and the origin centres it.
        // For example, a 472 by 110 control gives scale 1 and an origin x of 118.
        var scale = Mathf.Min(Size.X / DesignWidth, Size.Y / DesignHeight);
        var origin = (Size - new Vector2(DesignWidth, DesignHeight) * scale) / 2;

        Vector2 At(float x, float y)
        {
            return origin + new Vector2(x, y) * scale;
        }

        // The frame, the same whether it is standing in water or left to dry:
        // the boards, the shine, the glint of what it carries, the dark
        // between the boards held as a standing water does. It is laid first,
        // under the water and the pan.
        CornerPolygon(
        [
            At(2, 22), At(234, 22), At(234, 90), At(2, 90),
        ], Wood);
        DrawRect(new Rect2(At(8, 98), new Vector2(16, 12) * scale), Wood);
        DrawLine(At(138, 30), At(212, 30), new Color(1, 1, 1, 0.18f), 3f * scale);

        var frameGold = GlintColour(PanItem);
        // This gives five marks, at x 22, 68, 114, 160 and 206.
        for (var x = 22; x <= 214; x += 46)
        {
            DrawLine(At(x - 3, 28), At(x + 4, 38), new Color(frameGold, 0.75f), 2.5f * scale);
            DrawLine(At(x + 2, 70), At(x - 3, 80), new Color(frameGold, 0.75f), 2.5f * scale);
        }

        DrawRect(new Rect2(At(18, 36), new Vector2(200, 50) * scale), Dark);

        // The standing or drying pan, a metal disc in its own frilled water
        // hung out from the hand, the held item's platform hid by the stream
        // the way the sluice's frame is.
        for (var band = 0; band < 3; band++)
        {
            // There are three bands, at y 50, 58 and 66. The y value also shifts each band's
            // phase.
            var y = 50f + band * 8f;
            var ripple = new Color(Stream);
            ripple.A = 0.55f;
            DrawPolyline(
                [
                    .. Enumerable.Range(0, 12).Select(k =>
                        At(k * 20, y + 3f * Mathf.Sin(k / 2f + (float)(_time * 1.2) + y))),
                ],
                ripple,
                5f * scale);
        }

        // Any other state draws only the water and the frame.
        switch (Pan.InWater)
        {
            case true:
                var rims = 14;
                CornerPolygon(
                [
                    At(16, 49),
                    .. Enumerable.Range(0, rims).Select(k =>
                    {
                        // Angles run from pi to 2 pi, so the points trace the upper half of an
                        // ellipse centred at (118, 51), from x 36 to x 200.
                        var angle = (1 + (k / (rims - 1f))) * float.Pi;
                        return At(118 + (82 * Mathf.Cos(angle)), 51 + (16 * Mathf.Sin(angle)));
                    }),
                    At(220, 49),
                    At(220, 79),
                    At(16, 79),
                ], DryGround);
                foreach (var (wall, near) in new (Color wall, Color near)[]
                {
                    (new Color("#61553e"), new Color("#342e22")),
                    (new Color("#8a8b83"), new Color("#55575e")),
                })
                {
                    // The first, earth-toned pass sits at 45 and the grey pass at 47.
                    var ty = wall == new Color("#61553e") ? 45f : 47f;
                    var points = Enumerable.Range(0, rims).Select(k =>
                    {
                        var angle = (1 + (k / (rims - 1f))) * float.Pi;
                        return At(118 + (76 * Mathf.Cos(angle)), ty + (15f * Mathf.Sin(angle)));
                    })
                    .Concat(Enumerable.Range(0, rims).Select(k =>
                    {
                        // The inner arc runs back from 2 pi to pi, so the outer and inner arcs
                        // join into one band outline that does not cross itself.
                        var angle = float.Pi * (2 - (k / (rims - 1f)));
                        return At(118 + (62 * Mathf.Cos(angle)), ty + (15f * Mathf.Sin(angle)));
                    }))
                    .ToArray();
                    DrawPolygon(points, Enumerable.Repeat(wall, points.Length).ToArray());
                    // Ten spokes are drawn across the band. DrawMultiline takes the points in
                    // pairs, one segment per pair.
                    var bars = Enumerable.Range(0, 10).SelectMany(k =>
                    {
                        var angle = (1 + (k / 9f)) * float.Pi;
                        var angle2 = float.Pi * (2 - (k / 9f));
                        return new[]
                        {
                            At(118 + (76 * Mathf.Cos(angle)), ty + (15f * Mathf.Sin(angle))),
                            At(118 + (62 * Mathf.Cos(angle2)), ty + (15f * Mathf.Sin(angle2))),
                        };
                    }).ToArray();
                    DrawMultiline(bars, near, 2f * scale);
                }

                var grain = GlintColour(PanItem);
                for (var i = 0; i < LightGrains; i++)
                {
                    // Only the first four grains turn with the spin. Taking the spin modulo 2 pi
                    // keeps the angle small.
                    var a = Seeded(i * 31) * float.Pi * 2 + (i < 4 ? (float)(_spin % (float.Pi * 2)) : 0);
                    // The square root spreads the grains evenly over the disc's area instead of
                    // bunching them at the centre.
                    var r = 59 * Math.Sqrt(Seeded((i * 7) + 3));
                    DrawCircle(
                        At(
                            118 + ((float)(r * Math.Cos(a)) * 0.93f),
                            47 + ((float)(r * Math.Sin(a)) * 0.93f)),
                        Math.Max(scale, 1f), grain);
                }

                // Heavy grains always use the darkened default glint, whatever the pan carries.
                var dark = new Color(Glint).Darkened(0.5f);
                for (var i = 0; i < HeavyGrains; i++)
                {
                    var a = Seeded(i * 53 + 11) * float.Pi * 2;
                    var r = 52 * Math.Sqrt(Seeded(i * 19 + 5));
                    DrawCircle(
                        At(
                            118 + ((float)(r * Math.Cos(a)) * 0.93f),
                            47 + ((float)(r * Math.Sin(a)) * 0.93f)),
                        Math.Max(scale / 2, 0.7f), dark);
                }

                // Between the boards the water sits deeper, though: what is
                // in it is what is fallen to the floor, and the water is
                // shallow and troubled over the pile.
                var between = new Color(dark);
                between.A = 0.55f;
                for (var k = 0; k < 30; k++)
                {
                    var a = Seeded(k * 19 + 41) * float.Pi * 2;
                    var r = 62 * Math.Sqrt(Seeded(k * 43 + 3));
                    DrawCircle(
                        At(
                            118 + ((float)(r * Math.Cos(a)) * 0.93f),
                            47 + ((float)(r * Math.Sin(a)) * 0.93f)),
                        scale, between);
                }

                foreach (var i in Enumerable.Range(0, rims))
                {
                    var angle = (1 + (i / (rims - 1f))) * float.Pi;
                    var angle2 = float.Pi * (2 - (i / (rims - 1f)));
                    DrawLine(
                        At(118 + (76 * Mathf.Cos(angle)), 60 + (15f * Mathf.Sin(angle))),
                        At(118 + (62 * Mathf.Cos(angle2)), 60 + (15f * Mathf.Sin(angle2))),
                        new Color(Stream) { A = 0.5f }, 22f * scale);
                }

                for (var i = 0; i < 2; i++)
                {
                    // Since i / 1 is 0 or 1, the two lines start at the rim's two ends, x 42 and x
                    // 194.
                    var angle = (1 + (i / 1f)) * float.Pi;
                    DrawLine(
                        At(118 + (76 * Mathf.Cos(angle)), 60 + (15f * Mathf.Sin(angle))),
                        At(118 + (60 * Mathf.Cos(angle)), 90f),
                        new Color(Stream) { A = 0.08f }, 2.2f * scale);
                }
                break;
            case false:
                DrawRect(new Rect2(At(16, 34), new Vector2(204, 50) * scale), DryGround);
                var sediment = GlintColour(PanItem);
                for (var i = 0; i < 22; i++)
                {
                    // Sediment x runs from 16 to 220, across the dry ground's full width.
                    var x = 16 + (Seeded(i * 41 + 7) * 204);
                    DrawRect(new Rect2(At(x, 82), new Vector2(5, 3) * scale), new Color(sediment, 0.45f));
                }
                break;
        }
    }

    /// <summary>A filled shape through its corners, in order.</summary>
    private void CornerPolygon(Vector2[] corners, Color colour) => DrawColoredPolygon(corners, colour);
}
