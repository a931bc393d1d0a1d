using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>What the smelter standing at the bench looks like, and where you set ore and fuel down.
///
/// Drawn rather than read out. The body glows with the heat's colour as it rises, so a charge that is coming up to
/// temperature is <i>visible</i> coming up. There are two targets on the drawing, the charge and the fuel, two rings held
/// against the bowl, so a person putting ore in does not put the fuel in with it.</summary>
public partial class FurnaceDrawing : Control
{
    public FurnaceDrawing(BenchScreen screen)
    {
        _screen = screen;
        MouseFilter = MouseFilterEnum.Pass;  // the rings over it catch drops
        ClipContents = true;
        _charge = Zone_(StationPlace.Charge);
        _fuel = Zone_(StationPlace.Fuel);
        AddChild(_charge);
        AddChild(_fuel);
        // Rings are real child controls sized in pixels, so they must be re-laid whenever the
        // control's size changes.
        Resized += Place;
    }
    private readonly BenchScreen _screen;
    private readonly DropTarget _charge;
    private readonly DropTarget _fuel;

    public StationStateMessage? State { get; set; }
    public Action<StationPlace, Vector2>? Zone { get; set; }

    /// <summary>The item id of the last drop a ring accepted, taken from the drop's payload.
    /// Cleared when a ring is clicked, so a click never reads as holding something.</summary>
    public string? Dragged { get; set; }

    public override void _Process(double delta)
    {
        _time += delta;
    }

    /// <summary>Dragging molten metal OUT of the crucible. Nothing is dragged unless there is melted metal in the pool.
    ///
    /// Hands back the bare payload `pool|crucible`.</summary>
    public static Variant DragPool(Control from, StationStateMessage? state)
    {
        var molten = state?.Contents.Where(c => c.Place == StationPlace.Pool).Sum(c => c.Kg) ?? 0f;
        // Same threshold the drawing uses, so metal that is not drawn cannot be dragged out.
        if (molten <= 0.01f) return default;

        var preview = BenchStyle.Panel(new Color("#f08a3a"), new Color("#f7b13a"), 9);
        preview.CustomMinimumSize = new(36, 18);
        from.SetDragPreview(preview);
        return "pool|crucible";
    }

    public override void _Draw()
    {
        var origin = Fit().Item1;
        var s = Fit().Item2;
        var state = State;
        var items = _screen.Client.Items;

        var temperature = state?.TemperatureC ?? 20f;
        var lit = state?.Lit == true;
        var (fire, label, heat) = FurnaceArea.FireColour(temperature);
        // The product of two sines stays within [-1, 1], so the flicker ranges from 0.7 to 1.0. An
        // unlit furnace uses a steady 1.
        var flick = lit ? 0.85f + 0.15f * (float)Math.Sin(_time * 9.3) * (float)Math.Sin(_time * 5.1) : 1f;

        Vector2 P(float x, float y) => origin + new Vector2(x, y) * s;
        Rect2 Q(float x, float y, float w, float h) => new(P(x, y), new Vector2(w, h) * s);

        // The chimney, and its smoke — only while burning.
        DrawRect(Q(165, 30, 100, 70), new Color("#3a3833"));
        DrawRect(Q(165, 30, 100, 70), new Color("#56524a"), false, 1f);
        if (lit)
        {
            // When this furnace's position has no smoke entry, the default kind falls through to
            // the pale grey puff.
            var kind = _screen.Client.Smoke.FirstOrDefault(p => p.Item1 == state!.Position).Item2;
            var (smoke, opacity) = kind == SmokeKind.Dark || kind == SmokeKind.Pale
                ? FlueDrawing.Puff(kind) : (new Color(0.55f, 0.54f, 0.52f), 0.30f);
            for (var i = 0; i < 5; i++)
            {
                // Each puff loops over 30 units of rise; the offsets of 6 spread the five puffs
                // evenly over that cycle.
                var age = (float)(_time * 12 + i * 6) % 30f;
                var drift = (float)Math.Sin(_time * 0.8 + i) * 6f;
                var at = P(215 + drift, 28 - age);
                var x = (5f + age * .20f) * s;
                var puff = smoke;
                // The fade is divided by 33 rather than 30, so a puff still has about a tenth of
                // its opacity when it wraps back to the bottom.
                puff.A = Math.Max(0, opacity * (1 - age / (30 + 3)));
                DrawCircle(at, x, puff);
            }
        }

        // The simple body: a narrowing vessel with a bowl inside it.
        DrawColoredPolygon(new[] { P(60, 100), P(370, 100), P(395, 470), P(35, 470) }, new Color("#3a3833"));
        DrawPolyline(new[] { P(60, 100), P(370, 100), P(395, 470), P(35, 470), P(60, 100) }, new Color("#56524a"), 2f);

        // What's in it and how hot it is. Ore in the charge reads as lumps in the bowl, more lumps for more ore
        // (up to 40), so a bowl filling up reads as filling up.
        DrawColoredPolygon(new[] { P(95, 120), P(335, 120), P(350, 450), P(80, 450) }, new Color("#141210"));
        // A cooling furnace above 450 °C keeps glowing after the fire goes out.
        if (lit || temperature > 450f)
        {
            var glow = fire; glow.A = heat * 0.35f * flick;
            DrawRect(Q(95, 122, 240, 150), glow);
        }
        var charged = 0;
        foreach (var c in state?.Contents ?? new List<StationEntry>())
        {
            if (c.Place != StationPlace.Charge) continue;
            var colour = ItemIcon.ColorOf(_screen.Client, c.Item);
            var shown = Heaped(c.Kg, 50_000, 40);
            for (var i = 0; i < shown; i++)
            {
                // The counter runs across all entries, so lumps of a second ore take fresh
                // positions instead of stacking on the first ore's.
                charged++;
                DrawCircle(P(110 + Seeded(charged) * 210, 250 - Seeded(charged + 7) * 110), (6 + Seeded(charged + 3) * 7) * s, colour);
            }
        }

        // The flames, while it burns.
        if (lit) DrawColoredPolygon(new[] { P(92, 300), P(150, 260), P(215, 300), P(280, 260), P(340, 300), P(347, 372), P(86, 372) }, fire with { A = heat * flick });

        // The fuel bed: a lump per piece of fuel, glowing once the fire is hot.
        var fuel = (state?.Contents ?? []).Where(c => c.Place == StationPlace.Fuel).Sum(c => c.Kg);
        // Fuel seeds start at 100, 130 and 160, so fuel lumps are scattered independently of the
        // charge lumps.
        var embers = Heaped(fuel, 1000, 60);
        for (var i = 0; i < embers; i++)
            DrawCircle(P(100 + Seeded(i + 100) * 235, 365 - Seeded(i + 130) * 60), (5 + Seeded(i + 160) * 6) * s,
                lit && temperature > 450f ? fire.Darkened(0.2f) : new Color("#2b2a28"));

        // The crucible on the hearth, and its rim.
        DrawColoredPolygon(Bowl(P, 140, 392, 290, 422), new Color("#2a2724"));
        // Repeating the first point closes the rim outline.
        DrawPolyline([.. Bowl(P, 140, 392, 290, 422), P(140, 392)], new Color("#6b665c"), 2f);

        // Molten metal in the crucible; bright once it is fully melted.
        var pool = (state?.Contents ?? new List<StationEntry>()).Where(c => c.Place == StationPlace.Pool).Sum(c => c.Kg);
        if (pool > 0.01f)
        {
            // Surface depth grows 3 units per kg and is capped at 28, so it reaches full depth at
            // about 9.3 kg.
            var molten = Math.Min(28f, pool * 3f);
            DrawColoredPolygon(Bowl(P, 155, 420 - molten * 0.2f, 275, 420 + molten * 0.25f),
                temperature > 1000f ? new Color("#f7b13a") : new Color("#e07a2e"));
        }
        // The hearth: a bloom of metal the melt made, drawn flat.
        var production = (state?.Contents ?? []).Where(c => c.Place == StationPlace.Primer && items.Contains(c.Item) && items.MixOf(c.Item) is not null).Sum(c => c.Kg);
        if (production > 0.01f)
        {
            var width = Math.Min(26f, 6f + production * 4f);
            // Squashes the circle into a flat ellipse. Example: a 1 kg bloom gives a width of 10
            // and a height of 6, so the y scale is 0.6.
            DrawSetTransform(P(255f, 412f), 0f, new Vector2(1f, Math.Min(14f, 4f + production * 2f) / width));
            DrawCircle(Vector2.Zero, width * s, new Color("#77797c"));
            // The transform must be reset here, or everything drawn after it would be squashed
            // too.
            DrawSetTransform(Vector2.Zero, 0f, null);
        }

        // The bellows, and how much air is left.
        DrawRect(Q(40, 380, 34, 24), new Color("#1c1a17"));
        DrawRect(Q(40, 380, 34, 24), new Color("#56524a"), false, 1f);
        // An Air of 1 fills the 30-unit inner width of the bellows; an Air of 0.5 fills half of
        // it.
        var gauge = Q(42, 382, 30 * (state?.Air ?? 0), 20);
        DrawRect(gauge, new Color("#d98a3a") with { A = 0.65f });
        if (state?.Pumping == true)
        {
            // A pulsing ring while the bellows are worked.
            var breathing = P(57, 392);
            var ring = 20 * s;
            var start = 0f;
            var end = 2 * MathF.PI;
            var segments = 24;
            DrawArc(breathing, ring, start, end, segments, BenchStyle.Accent with { A = 0.5f + 0.3f * (float)Math.Sin(_time * 12) }, 2f, false);
        }
        var font = Look.Engraved;
        DrawString(font, P(40, 420), "air", HorizontalAlignment.Center, 34 * s, Look.Px(11 * s), BenchStyle.Muted);

        var note =
            pool > 0.01f ? $"crucible: {BenchStyle.Kg(pool)} molten"
            : production > 0.01f ? "hearth: a spongy bloom of metal"
            : "crucible and hearth";
        DrawString(font, P(0, 500), note, HorizontalAlignment.Center, DesignWidth * s, Look.Px(11 * s), BenchStyle.Faint);

        // The targets, drawn as the rings they are.
        var zones = new[]
        {
            (Zone: _charge, Rect: ChargeZone, Label: "Charge"),
            (Zone: _fuel, Rect: FuelZone, Label: "Fuel")
        };
        for (var i = 0; i < zones.Length; i++)
        {
            var e = zones[i];
            var r = Q(e.Rect.Position.X, e.Rect.Position.Y, e.Rect.Size.X, e.Rect.Size.Y);
            // A ring is highlighted only while a drag is in progress and the cursor is over that
            // ring.
            var held = e.Zone.Lit && GetViewport().GuiIsDragging() && e.Zone.GetGlobalRect().HasPoint(GetGlobalMousePosition());
            if (held) DrawRect(r, BenchStyle.Accent with { A = 0.12f });
            DrawRect(r, held ? BenchStyle.Accent : BenchStyle.ControlBorder, false, held ? 2 : 1);
            DrawString(font, r.Position + new Vector2(8, 16 * s), e.Label, HorizontalAlignment.Left, -1, Look.Px(12 * s), held ? BenchStyle.AccentText : BenchStyle.Muted);
        }
    }
    private DropTarget Zone_(StationPlace place)
    {
        var zone = new DropTarget
        {
            Accepts = static data => data.StartsWith("inv|", StringComparison.Ordinal),
            Dropped = (data, at) =>
            {
                // The payload ends in the item's id, after the last '|'.
                Dragged = data[(data.LastIndexOf('|') + 1)..];
                Zone?.Invoke(place, at);
            },
            MouseFilter = MouseFilterEnum.Stop,
            TooltipText = place == StationPlace.Charge
                ? "The charge: ore and minerals the heat will change"
                : "The fuel bed: what burns",
        };
        // A click on a ring.
        zone.GuiInput += @event =>
        {
            if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
            {
                // Cleared before the callback, so the handler sees a click with no item.
                Dragged = null;  // a click is not a drop
                Zone?.Invoke(place, GetGlobalMousePosition());
            }
        };
        return zone;
    }
    private void Place()
    {
        var origin = Fit().Item1;
        var s = Fit().Item2;
        foreach (var e in new[] { (_charge, ChargeZone), (_fuel, FuelZone) })
        {
            // Uses the same Fit as _Draw, so each ring lands exactly on the rectangle drawn for
            // it.
            e.Item1.Position = origin + e.Item2.Position * s;
            e.Item1.Size = e.Item2.Size * s;
        }
    }

    private (Vector2, float) Fit()
    {
        // Uniform scale that keeps the 430×560 design whole, centred with equal margins on the
        // loose axis. Example: an 860×560 control gives s = min(2, 1) = 1 and origin (215, 0).
        var s = Math.Min(Size.X / DesignWidth, Size.Y / DesignHeight);
        return ((Size - new Vector2(DesignWidth, DesignHeight) * s) / 2, s);
    }

    /// <summary>The bowl's rim and floor are drawn as a curve, so the metal's surface can lie along it.</summary>
    private static Vector2[] Bowl(Func<float, float, Vector2> p, float left, float top, float right, float bottom)
    {
        var points = new List<Vector2>();
        const int steps = 16;
        for (var i = 0; i <= steps; i++)
        {
            var t = i / (float)steps;
            var x = left + (right - left) * t;
            // A sine curve from the rim at both ends down to the floor at the middle. At t = 0.5,
            // y equals bottom.
            var y = top + (bottom - top) * (float)Math.Sin(t * Math.PI);
            points.Add(p(x, y));
        }
        return points.ToArray();
    }

    /// <summary>How many of something to draw for a given amount of it.
    /// Logarithmic, because a quantity in kg spans several orders of magnitude and drawing kilograms would not work.
    /// Scaled against <c>fullKg</c> so a full bowl shows its cap.</summary>
    private static int Heaped(float kg, double fullKg, int most)
    {
        if (kg <= 0.01f) return 0;
        // Log scale with a floor of one, so any amount above 0.01 kg shows at least one piece.
        // Example: 9 kg of charge gives 40 × log10(10) / log10(50001) ≈ 8.5, drawn as 9 lumps.
        return Math.Clamp((int)Math.Round(most * Math.Log10(1 + kg) / Math.Log10(1 + fullKg)), 1, most);
    }

    /// <summary>A value in [0,1) placed from an index. Deterministic — the drawing must not jump frame to frame.</summary>
    private static float Seeded(int n)
    {
        // Fractional part of a large multiple of a sine, so the same n always gives the same
        // position.
        var x = Math.Sin(n * 91.7) * 43758.5453;
        return (float)(x - Math.Floor(x));
    }

    /// <summary>Where the rings sit on the drawing, in its own units.</summary>
    private static readonly Rect2 ChargeZone = new Rect2(96, 124, 238, 140);
    private static readonly Rect2 FuelZone = new Rect2(90, 300, 255, 72);
    private static readonly Rect2 CrucibleZone = new Rect2(130, 380, 170, 55);
    private const float DesignWidth = 430f;
    private const float DesignHeight = 560f;
    private double _time;
}
