/*
 * Draws a still station's state as vector shapes in a fixed 790×404 design space and lays two drop
 * targets over its fire and boiler regions. Fit turns the control's current size into one uniform
 * scale and a centering offset, and both _Draw and Place use it, so the drawn zones and the
 * invisible targets stay aligned. State, set from outside, supplies the fire, temperature,
 * contents and rate that shape the picture. _Process advances a clock that the flame, vapor and
 * drip animations read. Inventory drops are passed out through Zone with the station place and an
 * item id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Stations;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>An oil still drawn in code: firebox, boiler, the column, its
/// water-cooled condenser, and the receiver, with a thermometer. Drops land
/// on the boiler's liquid or on the fire.</summary>
public partial class StillDrawing : Control
{
    const float DesignWidth = 790f, DesignHeight = 404f;

    // The drop zones, in design pixels.
    static readonly Rect2 FireZone = new(80, 300, 170, 80);
    static readonly Rect2 BoilerZone = new(95, 185, 140, 115);

    /// <summary>
    /// Item ids mapped to liquid colors; ids beginning "ooze_mixed_" are folded onto the
    /// "ooze_mixed" entry when drawing.
    /// </summary>
    static readonly Dictionary<string, Color> Fractions = new()
    {
        ["ooze_light"] = new Color("#ced6d2"), ["ooze_lamp"] = new Color("#d9c47a"),
        ["ooze_heavy"] = new Color("#7a4f2a"), ["ooze_tar"] = new Color("#1c1916"),
        ["ooze_mixed"] = new Color("#564a3a"),
    };

    readonly BenchScreen _screen;
    readonly DropTarget _fire, _boiler;
    double _time;

    public StillDrawing(BenchScreen screen)
    {
        _screen = screen;
        MouseFilter = MouseFilterEnum.Pass;
        _fire = Target(StationPlace.Burner, "The fire: charcoal, logs or twigs");
        _boiler = Target(StationPlace.Liquid, "The boiler: the black liquid, or an oil to boil again");
        AddChild(_fire);
        AddChild(_boiler);
        // The targets are sized only in Place, which runs on Resized, so they keep their default
        // geometry until the first resize.
        Resized += Place;
    }

    public StationStateMessage? State { get; set; }
    /// <summary>
    /// Called on a drop with the target's place, the item id taken from the drag data, and the drop
    /// position.
    /// </summary>
    public System.Action<StationPlace, string, Vector2>? Zone { get; set; }

    public override void _Process(double delta) => _time += delta;

    public override void _Draw()
    {
        // With a 1580×1000 control, scale is min(2, 2.475) = 2 and origin is (0, 96), so P(80,
        // 300) lands at (160, 696).
        var (origin, s) = Fit();
        Vector2 P(float x, float y) => origin + new Vector2(x, y) * s;
        Rect2 R(float x, float y, float w, float h) => new(P(x, y), new Vector2(w, h) * s);
        var font = Look.Engraved;
        bool lit = State?.Lit ?? false;
        float temperature = State?.TemperatureC ?? 20f;
        // The boiler shows the sum of every Liquid entry, while the receiver below shows only the
        // first Vapor entry.
        float ooze = State?.Contents.Where(c => c.Place == StationPlace.Liquid).Sum(c => c.Kg) ?? 0f;
        var vapor = State?.Contents.FirstOrDefault(c => c.Place == StationPlace.Vapor) ?? default;
        float rate = State?.RateKgPerSecond ?? 0f;
        int small = Look.Px(11 * s);

        // the bench
        DrawLine(P(20, 380), P(770, 380), new Color("#2f2d27"), 2);

        // the furnace, and the fire below it
        DrawRect(R(80, 300, 170, 80), new Color("#3a3732"));
        DrawRect(R(80, 300, 170, 80), new Color("#57524a"), false, 1.5f);
        if (lit)
        {
            // Flicker swings between 0.6 and 1.0, lifting each flame peak by up to 10 design
            // pixels.
            float flicker = 0.8f + 0.2f * (float)Math.Sin(_time * 8.7);
            var flame = new[] { P(100, 375), P(115, 340 - 8 * flicker), P(135, 360),
                P(160, 330 - 10 * flicker), P(185, 358), P(210, 338 - 6 * flicker), P(230, 375) };
            DrawColoredPolygon(flame, new Color("#e2873b") with { A = 0.9f });
            var heart = new[] { P(125, 375), P(140, 352 - 4 * flicker), P(160, 362),
                P(180, 350 - 5 * flicker), P(205, 375) };
            DrawColoredPolygon(heart, new Color("#f3c766") with { A = 0.9f });
        }
        DrawString(font, P(80, 397), "fire · drop fuel here", HorizontalAlignment.Center, 170 * s, small, BenchStyle.Faint);

        // the boiler: falling shoulders, the liquid, and its surface
        var still = new[] { P(95, 300), P(95, 205), P(105, 188), P(115, 185), P(215, 185), P(225, 188), P(235, 205), P(235, 300) };
        DrawColoredPolygon(still, new Color("#2e2a26"));
        DrawPolyline(new[] { P(95, 300), P(95, 205), P(105, 188), P(115, 185), P(215, 185), P(225, 188), P(235, 205), P(235, 300), P(95, 300) }, new Color("#8d6b4e"), 2);
        // The boiler is drawn full at 100 kg; 25 kg gives fill 0.25, a dark band 27 pixels tall
        // with its bottom at y 298.
        float fill = Math.Min(1f, ooze / 100f);
        if (fill > 0.001f)
            DrawRect(R(97, 298 - 108 * fill, 136, 108 * fill), new Color("#151210"));
        DrawString(font, P(95, 245), "boiler", HorizontalAlignment.Center, 140 * s, small, BenchStyle.Muted);
        DrawString(font, P(95, 262), BenchStyle.Kg(ooze), HorizontalAlignment.Center, 140 * s, small, BenchStyle.Gold);

        // the column, with vapor rising in it while the still runs
        DrawRect(R(155, 70, 20, 116), new Color("#24211e"));
        DrawRect(R(155, 70, 20, 116), new Color("#8d6b4e"), false, 2);
        if (rate > 0.0001f)
        {
            for (int i = 0; i < 4; i++)
            {
                // Four bubbles rise 40 design pixels per second from y 182, wrapping every 110
                // pixels, spaced 28 apart and swaying ±3 sideways.
                float y = 182 - (float)((_time * 40 + i * 28) % 110);
                DrawCircle(P(165 + (float)Math.Sin(_time * 3 + i) * 3, y), 3 * s, new Color(0.85f, 0.83f, 0.78f, 0.35f));
            }
        }
        DrawString(font, P(60, 132), "column", HorizontalAlignment.Right, 80 * s, small, BenchStyle.Muted);

        // the thermometer, its mercury scaled to 550 °C, and the reading beside it
        DrawRect(R(178, 40, 8, 40), new Color("#d8d2c4"));
        // The tube spans 36 pixels for 0 to 550 °C; 275 °C gives 18 pixels, and the 0.03 floor
        // keeps a sliver visible when cold.
        float mercury = Math.Clamp(temperature / 550f, 0.03f, 1f) * 36;
        DrawRect(R(180, 78 - mercury, 4, mercury), new Color("#c84a3a"));
        DrawString(font, P(194, 56), FormattableString.Invariant($"{temperature:0} °C"), HorizontalAlignment.Left, -1,
            Look.Px(12 * s), BenchStyle.Gold);

        // the tube, and its jacket of running water
        var tube = new[] { P(165, 70), P(165, 60), P(170, 53), P(178, 52), P(560, 200) };
        DrawPolyline(tube, new Color("#8d6b4e"), 7f * s, true);
        var water = new Color("#3f5f72") with { A = 0.75f };
        DrawLine(P(300, 102), P(470, 165), water, 22f * s, true);
        DrawString(font, P(315, 108), "cooled by running water", HorizontalAlignment.Center, 180 * s, small, new Color("#8fb3c7"));

        // the tube's mouth, and the distillate dripping from it
        DrawCircle(P(560, 203), 2.5f * s, new Color("#8d6b4e"));
        // A null item maps to the empty key, which has no entry, so it gets the same pale fallback
        // as any unlisted id.
        var frac = Fractions.GetValueOrDefault(vapor.Item switch
        {
            not null when vapor.Item.StartsWith("ooze_mixed_", StringComparison.Ordinal) => "ooze_mixed",
            { } item => item,
            null => "",
        }, new Color("#c8c0a8"));
        if (rate > 0.0001f)
        {
            // One drop falls 40 pixels below the mouth and restarts 1.6 times a second.
            float drip = (float)((_time * 1.6) % 1);
            DrawCircle(P(560, 208 + drip * 40), 3 * s, frac);
        }

        // the receiver, its belly filling as the vapor condenses into it
        var flask = Flask(P);
        // The receiver is full at 20 kg; the waterline rectangle is clipped to the flask outline
        // so the liquid follows the round belly, and the clip can return more than one polygon.
        float filled = Math.Min(1f, vapor.Kg / 20f);
        if (filled > 0.001f)
        {
            float waterline = 374 - 118 * filled;
            var liquid = Geometry2D.IntersectPolygons(flask, new[] { P(480, waterline), P(640, waterline), P(640, 380), P(480, 380) });
            foreach (var piece in liquid) DrawColoredPolygon(piece, frac);
        }
        // The outline is closed by repeating the first neck point.
        DrawPolyline(flask.Concat(new[] { flask[0] }).ToArray(), new Color("#9fb2b8"), 2);
        DrawString(font, P(650, 300), "receiver", HorizontalAlignment.Left, -1, small, BenchStyle.Muted);
        DrawString(font, P(650, 315), vapor.Kg > 0.001f ? BenchStyle.Kg(vapor.Kg) : "empty",
            HorizontalAlignment.Left, -1, small, BenchStyle.Gold);

        // Highlights a zone only while a drag is in progress, the cursor is over that target, and
        // the target reports Lit.
        foreach (var (target, box) in new[] { (_fire, FireZone), (_boiler, BoilerZone) })
            if (target.Lit && GetViewport().GuiIsDragging() && target.GetGlobalRect().HasPoint(GetGlobalMousePosition()))
            {
                var zone = R(box.Position.X, box.Position.Y, box.Size.X, box.Size.Y);
                DrawRect(zone, BenchStyle.Accent with { A = 0.15f });
                DrawRect(R(box.Position.X, box.Position.Y, box.Size.X, box.Size.Y), BenchStyle.Accent, false, 2);
            }
    }

    /// <summary>
    /// Only payloads starting with "inv|" are accepted, and the text after the last '|' becomes the
    /// item id; "inv|3|ooze_tar" yields "ooze_tar".
    /// </summary>
    DropTarget Target(StationPlace place, string tip) => new()
    {
        Accepts = data => data.StartsWith("inv|", StringComparison.Ordinal),
        Dropped = (data, at) => Zone?.Invoke(place, data[(data.LastIndexOf('|') + 1)..], at),
        MouseFilter = MouseFilterEnum.Stop,
        TooltipText = tip,
    };

    /// <summary>
    /// Uses the same Fit as _Draw, so each target covers exactly the zone drawn for it.
    /// </summary>
    void Place()
    {
        var (origin, s) = Fit();
        foreach (var (target, box) in new[] { (_fire, FireZone), (_boiler, BoilerZone) })
        {
            target.Position = origin + box.Position * s;
            target.Size = box.Size * s;
        }
    }

    (Vector2 Origin, float S) Fit()
    {
        // The smaller ratio wins so the whole design fits; the leftover space on the other axis is
        // split evenly on both sides.
        float scale = Math.Min(Size.X / DesignWidth, Size.Y / DesignHeight);
        return ((Size - new Vector2(DesignWidth, DesignHeight) * scale) / 2f, scale);
    }

    /// <summary>
    /// Builds the flask as two neck points plus 33 points on a circle of radius 60 around (560,
    /// 318), skipping asin(0.2) on each side of the top; the gap left is 2 × 60 × 0.2 = 24 pixels
    /// wide, matching the neck at x 548 to 572.
    /// </summary>
    static Vector2[] Flask(Func<float, float, Vector2> p)
    {
        // a short neck and a round belly
        double shoulder = Math.Asin(0.2f), start = -Math.PI / 2 + shoulder, end = 3 * Math.PI / 2 - shoulder;
        var points = new List<Vector2> { p(548, 236), p(572, 236) };
        for (int i = 0; i <= 32; i++)
        {
            double a = start + (end - start) * i / 32;
            points.Add(p(560 + (float)(60 * Math.Cos(a)), 318 + (float)(60 * Math.Sin(a))));
        }
        return points.ToArray();
    }
}
