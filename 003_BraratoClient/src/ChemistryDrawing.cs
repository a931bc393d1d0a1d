using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The chemistry bench, drawn: the vessels in their places with what is in them, the brazier, the filter and
/// the balance. It handles dragging between bench and inventory, the tooltips on what is on the bench, and
/// clicks and right clicks on the places. What the bench does is in <see cref="ChemistryBench"/>.
/// </summary>
public partial class ChemistryDrawing : Control
{
    public const string DragPrefix = "chem:";

    private const float BenchTop = 330f;
    private const float OnBrazier = 296f;
    private const float LabelY = 372f;
    private const float SecondLabelY = 388f;

    public static readonly Vector2 Design = new(760, 420);

    /// <summary>
    /// Where each place on the bench stands, as a middle x in design units.
    /// </summary>
    private static readonly Dictionary<string, float> Middles = new(StringComparer.Ordinal)
    {
        ["a"] = 60, ["b"] = 170, ["c"] = 280, ["d"] = 390, ["heat"] = 500, ["under"] = 610,
    };

    /// <summary>
    /// The filter's area on the bench.
    /// </summary>
    private static readonly Rect2 FilterBox = new(565, 95, 90, 95);

    /// <summary>Where the balance stands, over to the right.</summary>
    private static readonly Rect2 BalanceBox = new(668, 280, 80, 115);

    private static readonly Color BenchWood = new("#5a4636");
    private static readonly Color BenchEdge = new("#3e3127");
    private static readonly Color Iron = new("#2b2826");
    private static readonly Color IronLine = new("#56524a");
    private static readonly Color Stand = new("#6b665c");
    private static readonly Color Cloth = new("#2a2724");
    private static readonly Color Bubble = new("#dfe8e4");
    private static readonly Color Rod = new("#9A7448");
    private static readonly Color HoodMetal = new("#4a4d52");
    private static readonly Color HoodLine = new("#6F7378");

    private readonly GameClient _client;

    /// <summary>Seconds, for what moves: the fire, the bubbles, the steam and the stirring rod.</summary>
    private double _time;

    /// <summary>
    /// Whether the current press became a drag, so that its release is not taken for a click.
    /// </summary>
    private bool _dragged;

    public ChemistryDrawing(GameClient client)
    {
        _client = client;
        // Mouse events stop here, and anything drawn past the edges is clipped to the control.
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = true;
    }

    /// <summary>A line of help along the foot of the bench; empty for none.</summary>
    public string Hint { get; set; } = "";

    /// <summary>Which vessel is in which place — the state of the whole bench.</summary>
    public ChemistryState? Chemistry { get; set; }

    /// <summary>The brazier's temperature, whether it is lit, and how much fuel is on it.</summary>
    public float BrazierC { get; set; }

    public bool Lit { get; set; }
    public float FuelKg { get; set; }

    /// <summary>What the last click selected, so that a choice of it can go in. Empty when nothing is.</summary>
    public string? Selected { get; set; }

    /// <summary>What the player is at the bench with, if they are — the place they are looking at.</summary>
    public string? Looking { get; set; }

    /// <summary>Whether an item, dragged, would be welcome at a place — what shows when one is.</summary>
    public Func<string, bool>? Inviting { get; set; }

    /// <summary>Whether an item, carried, would be accepted at a place by a drop.</summary>
    public Func<string, bool>? Accepts { get; set; }

    /// <summary>
    /// Something dropped on the bench: the drag data, the place it landed on (empty for none), and where on
    /// screen it was dropped.
    /// </summary>
    public Action<string, string, Vector2>? Dropped { get; set; }

    /// <summary>A click on one of the places — to choose what is there, or to set what is selected going.</summary>
    public Action<string>? Clicked { get; set; }

    /// <summary>
    /// A right click on one of the places — the things to be done with what is there.
    /// </summary>
    public Action<string>? RightClicked { get; set; }

    public override void _Process(double delta)
    {
        _time += delta;
    }

    public override bool _CanDropData(Vector2 atPosition, Variant data)
    {
        // Only string drag data can land here, and nothing can while Accepts is unset.
        return data.VariantType == Variant.Type.String &&
               Accepts != null && Accepts(data.AsString());
    }

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        // The drop is reported at the global mouse position rather than the local atPosition, with
        // "" when it is off every place.
        Dropped?.Invoke(data.AsString(), PartAt(atPosition) ?? "", GetGlobalMousePosition());
    }

    public override Variant _GetDragData(Vector2 atPosition)
    {
        var bench = Chemistry;
        var part = bench == null ? null : PartAt(atPosition);
        if (part == null) return default;
        // The filter has no vessel of its own, so when it holds anything its icon is "grit".
        var item = part == "filter" ? bench!.Filter == null ? null : "grit" : bench!.At(part)?.Item;
        if (item == null) return default;
        // Set here so that the release ending this drag is not also taken as a click.
        _dragged = true;
        var icon = new ItemIcon { Size = new Vector2(40, 40) };
        icon.Show(_client, item);
        SetDragPreview(icon);
        // The place follows "bench|" in the same "chem:" form as DragPrefix.
        return "bench|chem:" + part;
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: var pressed })
        {
            // A press only resets the drag flag. The click is decided on release, after it is
            // known whether a drag began.
            if (pressed) { _dragged = false; AcceptEvent(); return; }
            // A release away from every place still reports a click, with an empty place.
            if (!_dragged) Clicked?.Invoke(PartAt(((InputEventMouse)@event).Position) ?? "");
            _dragged = false;
            AcceptEvent();
            return;
        }
        if (@event is not InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true } right) return;
        // Only right clicks on a place are consumed. Anywhere else they pass on.
        if (PartAt(right.Position) is string part) { RightClicked?.Invoke(part); AcceptEvent(); }
    }

    public override string _GetTooltip(Vector2 atPosition)
    {
        var part = PartAt(atPosition);
        var bench = Chemistry;
        if (part == null || bench == null) return "";
        if (part == "filter")
            return bench.Filter == null
                ? "The filter: choose a vessel, then click here, to pour it through"
                : "The filter: drag what's in it to You carry, or onto a vessel to scrape it in";
        if (part == "balance") return "The balance: choose a vessel, then click here, to weigh it (up to 5 kg)";
        if (bench.At(part) is { } v)
            return $"{NameOf(v.Item)} {ChemistryBench.PlaceWords(part)}\n" +
                   "Click to choose it; right-click for what can be done with it; drag it to You carry to take it out";
        return part == "heat"
            ? "On the brazier: drop fuel here to put it on the fire, or set a vessel here to warm it"
            : $"{Capital(ChemistryBench.PlaceWords(part))}: set a fired clay pot, a pan or a kettle here";
    }

    public override void _Draw()
    {
        var scale = MathF.Min(Size.X / Design.X, Size.Y / Design.Y);
        if (scale <= 0) return;
        // The design area is scaled to fit whole, centred across and anchored to the bottom, so
        // spare height is left above. For example, a 1520×1000 control gives scale min(2, 2.38) =
        // 2 and o = (0, 160).
        var o = new Vector2((Size.X - Design.X * scale) / 2, Size.Y - Design.Y * scale);
        var bench = Chemistry;

        // The hood's trunking rising off the top of the control, drawn first so that everything on the bench
        // is in front of it.
        if (bench?.Hood == true)
        {
            // From the top of the control down to the hood.
            var top = -o.Y / scale;
            DrawRect(R(o, scale, new Rect2(362, top, 36, 30 - top)), HoodMetal);
            DrawRect(R(o, scale, new Rect2(362, top, 36, 30 - top)), HoodLine, false, 1);
            // The hood itself, spread over the bench.
            Vector2[] table = { P(o, scale, 40, 80), P(o, scale, 290, 30), P(o, scale, 470, 30), P(o, scale, 720, 80) };
            DrawColoredPolygon(table, HoodMetal);
            // The first point is repeated, so the polyline closes.
            DrawPolyline([.. table, table[0]], HoodLine, 1.5f);
            Text(o, scale, "hood", 380, 64, 120, BenchStyle.Faint, size: 11);
        }

        // The bench: wood along the bottom, the apparatus standing on it.
        DrawRect(R(o, scale, new Rect2(10, BenchTop, 740, 22)), BenchWood);

        // The bench's front edge.
        DrawRect(R(o, scale, new Rect2(10, 352, 740, 10)), BenchEdge);

        // The brazier: iron base, and on it the coal bed, glowing in its own temperature.
        DrawBrazier(o, scale);

        // The stand for the filter, and over it the cloth and anything in it.
        DrawFilter(o, scale, bench);

        // The balance, its readout, and whatever is being weighed.
        DrawBalance(o, scale, bench);

        foreach (var (part, middle) in Middles)
        {
            var belowBench = part is "heat";
            var baseY = belowBench ? OnBrazier : BenchTop;
            var v = bench?.At(part);
            if (Inviting?.Invoke(part) == true || DraggedOver(part)) Highlight(o, scale, PlaceBox(part), DraggedOver(part));

            if (v == null)
            {
                // An empty place is a dashed line, marking where it is.
                DrawDashedLine(P(o, scale, middle - 40, baseY - 2), P(o, scale, middle + 40, baseY - 2),
                    BenchStyle.ControlBorder, 1.5f, 5 * scale);
            }
            else
            {
                DrawVessel(o, scale, part, middle, baseY, v);
            }

            // The temperature stays on the label after the fire goes out, for as long as the
            // brazier is above 60 °C.
            var label = part == "heat" ? (Lit || BrazierC > 60 ? FormattableString.Invariant($"brazier · {BrazierC:0} °C") : "brazier")
                : part == "under" ? "under the filter" : part.ToUpperInvariant();
            Text(o, scale, label, middle, LabelY, 108,
                part == Looking ? BenchStyle.Bright : BenchStyle.Muted, size: 11);
            if (v != null) Text(o, scale, ShortName(v.Item), middle, SecondLabelY, 108, BenchStyle.Faint, size: 11);
        }

        foreach (var part in new[] { "filter", "balance" })
        {
            if (Inviting?.Invoke(part) == true || DraggedOver(part)) Highlight(o, scale, part == "filter" ? FilterBox : BalanceBox, DraggedOver(part));
        }

        if (Hint.Length > 0) Text(o, scale, Hint, 380, 412, 740, BenchStyle.Faint, size: 10.5f);
    }

    /// <summary>
    /// An item not in the registry is shown by its id.
    /// </summary>
    public string NameOf(string item) => _client.Items.Contains(item) ? _client.Items[item].Name : item;

    /// <summary>The last word of an item's name, in lower case, for the label under a place.</summary>
    public string ShortName(string item)
    {
        // The last space-separated word, so "Fired clay pot" shows as "pot".
        var name = NameOf(item).Split(' ');
        return name[^1].ToLowerInvariant();
    }

    private static Vector2 P(Vector2 origin, float s, float x, float y) => origin + new Vector2(x, y) * s;

    /// <summary>The design area a place on the bench takes: its width either side of its middle,
    /// from well above the bench (or the brazier, for heat) down to it.</summary>
    private static Rect2 PlaceBox(string part)
    {
        var baseY = part is "heat" ? OnBrazier : BenchTop;
        return new Rect2(Middles[part] - 50, baseY - 140, 100, 150);
    }

    /// <summary>The place under a point of this control: a bench place, the filter or the
    /// balance, or none.</summary>
    private string? PartAt(Vector2 at)
    {
        var scale = MathF.Min(Size.X / Design.X, Size.Y / Design.Y);
        if (scale <= 0) return null;
        var o = new Vector2((Size.X - Design.X * scale) / 2, Size.Y - Design.Y * scale);
        var d = (at - o) / scale;
        if (FilterBox.HasPoint(d)) return "filter";
        if (BalanceBox.HasPoint(d)) return "balance";
        foreach (var part in Middles.Keys)
            if (PlaceBox(part).HasPoint(d)) return part;
        return null;
    }
    private static Rect2 R(Vector2 origin, float s, Rect2 r) => new(P(origin, s, r.Position.X, r.Position.Y), r.Size * s);

    /// <summary>True while something is being dragged and it would land over this place.</summary>
    private bool DraggedOver(string part)
    {
        var viewport = GetViewport();
        // True only while a drag is over this control at this very place, with string data that
        // Accepts takes.
        if (!viewport.GuiIsDragging() || !GetGlobalRect().HasPoint(GetGlobalMousePosition())) return false;
        if (PartAt(GetLocalMousePosition()) != part) return false;
        var drag = viewport.GuiGetDragData();
        return drag.VariantType == Variant.Type.String && Accepts?.Invoke(drag.AsString()) == true;
    }

    private void Highlight(Vector2 origin, float s, Rect2 box, bool bright)
    {
        // The box is shrunk by 3 units on every side, so neighbouring highlights do not touch.
        var r = R(origin, s, box.Grow(-3));
        Color colour = BenchStyle.Accent;
        colour.A = bright ? 0.12f : 0.05f;
        DrawRect(r, colour);
        colour = BenchStyle.Accent;
        colour.A = bright ? 1.0f : 0.35f;
        DrawRect(r, colour, false, bright ? 2 : 1);
    }

    private void Text(Vector2 origin, float s, string text, float x, float y, float width, Color colour,
        Font? font = null, float size = 11)
    {
        var at = P(origin, s, x - width / 2, y);
        DrawString(font ?? Look.Engraved, at, text, HorizontalAlignment.Center, width * s,
            Look.Px(size * s), colour);
    }

    /// <summary>
    /// The brazier: an iron base, its coal bed glowing in the colour of its temperature, and the holes under it
    /// lit while it burns, in the colours of <c>FurnaceArea.FireColour</c>.
    /// </summary>
    private void DrawBrazier(Vector2 origin, float s)
    {
        // The base the coal bed sits on.
        var tripod = new Rect2(452, 300, 96, 30);
        DrawRect(R(origin, s, tripod), Iron);
        DrawRect(R(origin, s, tripod), IronLine, false, 1);

        var (fire, _, intensity) = FurnaceArea.FireColour(BrazierC);
        // The product of two sines stays within -1 to 1, so the flicker runs between 0.7 and 1.0.
        var flicker = 0.85f + 0.15f * (float)Math.Sin(_time * 9.3) * (float)Math.Sin(_time * 5.1);
        // A bed above 400 °C still glows after the fire goes out.
        var glowing = Lit || BrazierC > 400;
        // The glow never falls below half opacity.
        var qttyFill = glowing ? (Color)fire with { A = Math.Max(0.5f, intensity * flicker) }
            : FuelKg > 0 ? new Color("#3a332d")
            : new Color("#24221f");
        var qtty = new Vector2[20];
        for (var i = 0; i < qtty.Length; i++)
        {
            var a = Math.PI * 2 * i / qtty.Length;
            qtty[i] = P(origin, s, 500 + 44 * MathF.Cos((float)a), 300 + 6 * MathF.Sin((float)a));
        }
        DrawColoredPolygon(qtty, qttyFill);

        // The coal in it, shown whenever there is fuel, lit or not.
        if (FuelKg > 0)
            for (var i = 0; i < 7; i++)
            {
                var coal = P(origin, s, 466 + (i * 11), 299 + ((i % 2) * 2));
                DrawCircle(coal, 2.6f * s, glowing ? ((Color)fire).Lightened(0.2f) with { A = 0.8f } : new Color("#1c1a17"));
            }

        // The holes in the base, lit while the fire burns.
        for (var i = 0; i < 3; i++)
        {
            var hole = R(origin, s, new Rect2(468 + (i * 24), 312, 16, 6));
            var flame = Lit ? (Color)fire with { A = 0.6f * flicker } : new Color("#1a1816");
            DrawRect(hole, flame);
        }
    }

    /// <summary>The filter on its stand, and what it holds.</summary>
    private void DrawFilter(Vector2 origin, float s, ChemistryState? bench)
    {
        DrawLine(P(origin, s, 558, 118), P(origin, s, 558, BenchTop), Stand, 3 * s);
        DrawLine(P(origin, s, 558, 124), P(origin, s, 577, 124), Stand, 2 * s);
        Vector2[] funnel = { P(origin, s, 575, 120), P(origin, s, 645, 120), P(origin, s, 618, 165), P(origin, s, 618, 185),
                             P(origin, s, 602, 185), P(origin, s, 602, 165) };
        DrawColoredPolygon(funnel, Cloth);
        if (bench?.Filter is { } f)
        {
            // Anything above half a gram of solid gives the filter the solid's colour instead of
            // the liquid's.
            var solid = f.SolidKg > 0.0005f;
            Color colour = Rgb(solid ? f.SolidRgb : f.LiquidRgb);
            colour.A = solid ? 0.95f : 0.6f;
            DrawColoredPolygon([P(origin, s, 584, 128), P(origin, s, 636, 128), P(origin, s, 614, 160),
                P(origin, s, 606, 160)], colour);
        }
        DrawPolyline([.. funnel, funnel[0]], BenchStyle.Faint, 1.5f);
        // The weight shown is the liquid and the solid together.
        var label = bench?.Filter == null ? "filter" : $"filter · {BenchStyle.Kg((bench.Filter?.LiquidKg ?? 0) + (bench.Filter?.SolidKg ?? 0))}";
        Text(origin, s, label, 610, 110, 120, Looking == "filter" ? BenchStyle.Bright : BenchStyle.Muted, size: 11);
        if (Selected == "filter") DrawPolyline([.. funnel, funnel[0]], BenchStyle.Accent, 2.5f * s);
    }

    /// <summary>The balance: its body, its readout, and what is being weighed on it.</summary>
    private void DrawBalance(Vector2 origin, float s, ChemistryState? bench)
    {
        // The body of the balance and its pan.
        DrawRect(R(origin, s, new Rect2(672, 300, 70, 30)), new Color("#4a4740"));
        DrawRect(R(origin, s, new Rect2(672, 300, 70, 30)), Stand, false, 1);
        DrawRect(R(origin, s, new Rect2(680, 292, 54, 8)), Stand);
        // The readout: the weight of what is being weighed, or a dash when nothing is.
        var text = string.IsNullOrEmpty(bench?.WeighedPlace) ? "—" : FormattableString.Invariant($"{bench!.WeighedKg:0.000} kg");
        Text(origin, s, text, 707, 320, 70, BenchStyle.Bright, font: BenchStyle.Mono, size: 11);
        Text(origin, s, "balance", 707, LabelY, 90, BenchStyle.Muted, size: 11);
        // What is weighed is named only while a vessel is still at the weighed place.
        if (bench?.WeighedPlace is { Length: > 0 } place && bench.At(bench.WeighedPlace) is { } on)
        {
            var where = place switch { "heat" => "on the brazier", "under" => "under the filter", _ => "at " + place.ToUpperInvariant() };
            Text(origin, s, ShortName(on.Item) + " " + where, 707, SecondLabelY, 100, BenchStyle.Faint, size: 11);
        }
    }

    /// <summary>
    /// One vessel, drawn with what it holds: the settled solids at the bottom, the lumps on top of them, the
    /// liquid over that, bubbles while it fizzes or boils, steam while it boils, and the rod while it is stirred.
    /// </summary>
    private void DrawVessel(Vector2 origin, float s, string place, float x, float baseY, ChemistryVessel vessel)
    {
        var items = _client.Items;
        var shape = ShapeOf(vessel.Item);
        float height = shape == Shape.Kettle ? 96 : shape == Shape.Pan ? 34 : 100;
        var mouth = height - 6;
        // A vessel's capacity is its registered HoldsKg when that is above zero. Otherwise, or for
        // an unknown item, it counts as 2 kg.
        var holds = items.Contains(vessel.Item) ? items[vessel.Item].Vessel?.HoldsKg is > 0 and var h ? (float)h : 2f : 2;
        var inLumps = (float)vessel.Lumps.Sum(l => l.Kg);
        // Lumps are part of SolidKg, so only the rest lies settled. The result is clamped at zero
        // in case the lumps add up to more.
        var settled = Math.Max(0, vessel.SolidKg - inLumps);
        // Settled solids are never drawn above 60% of the mouth, and any trace shows at least 2
        // units. For example, 0.5 kg in a 2 kg pot fills 94 × 0.25 = 23.5.
        var steepH = settled > 0.0005f ? Math.Max(2, mouth * Math.Min(0.6f, settled / holds)) : 0;
        // Liquid is measured from the base, not from the top of the solids, and is capped at the
        // mouth. 1 kg in a 2 kg pot reaches 47 units, drawn translucent over the solids.
        var liquidH = vessel.LiquidKg > 0.0005f ? Math.Max(2, mouth * Math.Clamp(vessel.LiquidKg / holds, 0, 1)) : 0;

        // The settled solids, filling the bottom of the vessel.
        if (steepH > 0) DrawColoredPolygon(Fill(origin, s, shape, x, baseY, height, steepH), Rgb(vessel.SolidRgb));

        // The lumps: each drawn in its item's colour, laid on top of the settled solids, a few for each.
        var pieces = vessel.Lumps.SelectMany(l => Enumerable.Repeat(l.Item, Math.Clamp((int)Math.Ceiling(l.Kg / 0.15f), 1, 4))).Take(9).ToList();
        for (var i = 0; i < pieces.Count; i++)
        {
            var half = HalfWidth(shape, steepH + 6, height) * 0.7f;
            // The pieces are spread evenly across 70% of the width. A single piece is centred,
            // which also keeps Count - 1 from being zero.
            var a = x - half + (pieces.Count == 1 ? half : 2 * half * i / (pieces.Count - 1));
            var lump = ItemIcon.ColorOf(_client, pieces[i]);
            var at = P(origin, s, a, baseY - steepH - 5 - ((i % 2) * 2));
            DrawCircle(at, 5.5f * s, lump);
            DrawCircle(at + new Vector2(-1.5f, -1.5f) * s, 1.6f * s, lump.Lightened(0.35f));
        }

        // The liquid, and the bubbles rising in it while it fizzes or boils.
        if (liquidH > 0)
        {
            DrawColoredPolygon(Fill(origin, s, shape, x, baseY, height, liquidH), (Color)Rgb(vessel.LiquidRgb) with { A = 0.6f });
        }

        if (vessel.Fizzing || vessel.Boiling)
        {
            // Bubbles need more than 4 units of liquid to show.
            if (liquidH > 4)
                for (var i = 0; i < 7; i++)
                {
                    // Each bubble starts at a seeded phase and cycles 0.9 times a second when
                    // boiling, 0.6 times when fizzing.
                    var life = Fraction(Seeded(i + (place.Length * 13)) + _time * (vessel.Boiling ? 0.9 : 0.6));
                    // A bubble rises from just above the settled solids to near the top of the
                    // liquid over its cycle.
                    var reach = steepH + 2 + ((liquidH - steepH - 3) * life);
                    var half = HalfWidth(shape, reach, height) * 0.7f;
                    var a = x - half + (2 * half * Seeded(i + 30)) + 2 * (float)Math.Sin(_time * 3 + i);
                    var pos = P(origin, s, a, baseY - reach);
                    var size = (1.5f + Seeded(i + 50)) * s;
                    DrawCircle(pos, size, (Color)Bubble with { A = 0.8f * (1 - life * 0.6f) });
                }
        }

        // Steam off a liquid at its boil.
        if (vessel.Boiling)
        {
            for (var i = 0; i < 4; i++)
            {
                // Four puffs, a quarter cycle apart, repeat every 2.5 s. Each rises 34 units while
                // growing from 4 to 12 and fading out.
                var life = Fraction(_time * 0.4 + i / 4.0);
                var pos = P(origin, s, x - 12 + i * 8 + 6 * (float)Math.Sin(_time * 1.3 + i), baseY - height - 4 - life * 34);
                var size = (4 + life * 8) * s;
                DrawCircle(pos, size, (Color)Colors.White with { A = 0.6f * (1 - life) });
            }
        }

        // The vessel's outline, in its own colour.
        Color colour = ItemIcon.ColorOf(_client, vessel.Item);
        var body = Outline(origin, s, shape, x, baseY, height, 0);
        if (place == Selected)
            DrawPolyline(Outline(origin, s, shape, x, baseY, height, 4), BenchStyle.Accent, 2.5f * s);
        // Drawn after the selection mark, so the vessel's own outline stays on top of it.
        DrawPolyline(body, colour, 3 * s);
        if (shape == Shape.Kettle)
        {
            // A spout at the shoulder, and a handle arching over the top.
            DrawLine(P(origin, s, x + HalfWidth(shape, height * 0.45f, height), baseY - height * 0.45f),
                P(origin, s, x + 54, baseY - height + 6), colour, 4 * s);
            DrawArc(P(origin, s, x, baseY - height), 26 * s, (float)Math.PI, (float)Math.PI * 2, 14,
                colour.Darkened(0.2f), 2.5f * s);
        }
        else if (shape == Shape.Pan)
        {
            // A pan's handles, one on each side of the rim.
            DrawLine(P(origin, s, x - HalfWidth(shape, height, height) - 5, baseY - height), P(origin, s, x - HalfWidth(shape, height, height), baseY - height), colour, 3 * s);
            DrawLine(P(origin, s, x + HalfWidth(shape, height, height), baseY - height), P(origin, s, x + HalfWidth(shape, height, height) + 5, baseY - height), colour, 3 * s);
        }
        // A stirring rod in a vessel that is being stirred.
        if (vessel.Stirred)
        {
            var sway = 10 * (float)Math.Sin(_time * 5);
            // The rod's foot sways fully and its top by 30%. The foot always stays at least 6
            // units up and clear of the settled solids.
            DrawLine(P(origin, s, x + 18 + sway * 0.3f, baseY - height - 24), P(origin, s, x - 4 + sway, baseY - Math.Max(6, steepH + 3)),
                Rod, 3 * s);
        }
        Text(origin, s, FormattableString.Invariant($"{vessel.TemperatureC:0} °C"), x, baseY - height - 30, 100, BenchStyle.Gold, font: BenchStyle.Mono, size: 11);
    }

    /// <summary>The silhouette a vessel item is drawn as: a pot, a pan, or a kettle.</summary>
    private Shape ShapeOf(string item)
    {
        var registry = _client.Items;
        // Kettle, pan or pot is read from the registry. A vessel that pans is a pan, one with no
        // Formula a pot, and one with a Formula a kettle. Unknown items and non-vessels are pots.
        if (registry.Contains(item) && registry[item].Vessel is { } v) return v.Pans ? Shape.Pan : registry[item].Formula == null ? Shape.Pot : Shape.Kettle;
        return Shape.Pot;
    }

    /// <summary>Half of the silhouette's width at <paramref name="h"/> up from its base.</summary>
    private static float HalfWidth(Shape shape, float h, float height)
    {
        // Clamped so that a height past the rim or below the base keeps the silhouette's edge
        // width.
        h = Math.Clamp(h, 0, height);
        return shape switch
        {
            Shape.Kettle => 42 - 6 * (h / height) * (h / height),
            Shape.Pan => 40 + 12 * (h / height),
            _ => h < 40 ? 46 * MathF.Sqrt(1 - ((40 - h) / 40) * ((40 - h) / 40)) : 46 - 4 * ((h - 40) / (height - 40)),
        };
    }

    /// <summary>The filled part of the silhouette, from its base up to <paramref name="to"/>.</summary>
    private static Vector2[] Fill(Vector2 origin, float s, Shape shape, float x, float baseY, float height, float to)
    {
        // The sides of a pan are straight and need one step, and a kettle's gentle curve needs
        // three. A pot follows its rounded bottom with ten steps, but a fill under 8 units only
        // needs two.
        var rungs = shape == Shape.Pan ? 1 : shape == Shape.Kettle ? 3 : to < 8 ? 2 : 10;
        // The left side is laid from top to bottom and the right from bottom to top. The points
        // then go once round the filled shape, giving a polygon that does not cross itself.
        var right = new Vector2[(rungs + 1) * 2];
        for (var i = 0; i <= rungs; i++)
        {
            var h = to * i / rungs;
            // Inset 2 units inside the outline and never narrower than 2, so even a fill at a
            // pot's rounded base shows.
            var w = Math.Max(2, HalfWidth(shape, h, height) - 2);
            right[rungs - i] = P(origin, s, x - w, baseY - h);
            right[rungs + 1 + i] = P(origin, s, x + w, baseY - h);
        }
        return right;
    }

    /// <summary>
    /// The silhouette's outline, pushed outward by <paramref name="outward"/>: none for the vessel itself, a
    /// little for the mark around a chosen one.
    /// </summary>
    private static Vector2[] Outline(Vector2 origin, float s, Shape shape, float x, float baseY, float height, float outward)
    {
        const int n = 12;
        var points = new Vector2[(n + 1) * 2];
        for (var i = 0; i <= n; i++)
        {
            var h = height * i / n;
            var w = HalfWidth(shape, h, height) + outward;
            // The bottom row is pushed down as well, so the mark around a chosen vessel also
            // clears its base.
            points[n - i] = P(origin, s, x - w, baseY - h + (i == 0 ? outward : 0));
            points[n + 1 + i] = P(origin, s, x + w, baseY - h + (i == 0 ? outward : 0));
        }
        return points;
    }

    /// <summary>
    /// A "#rrggbb" colour; anything that is not a valid one is drawn in a neutral grey.
    /// </summary>
    private static Color Rgb(string rgb) => Color.HtmlIsValid(rgb) ? new Color(rgb) : new Color("#8C877C");

    /// <summary>
    /// An empty text comes back unchanged.
    /// </summary>
    private static string Capital(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// The fractional part, in [0, 1) for negative values as well.
    /// </summary>
    private static float Fraction(double x) => (float)(x - Math.Floor(x));

    private static float Seeded(int n)
    {
        // The same integer always gives the same value in [0, 1), so each bubble keeps its own
        // place and size from frame to frame.
        var v = Math.Sin(n * 91.7) * 43758.5453;
        return (float)(v - Math.Floor(v));
    }

    private enum Shape
    {
        Pot = 0,
        Kettle = 1,
        Pan = 2,
    }
}
