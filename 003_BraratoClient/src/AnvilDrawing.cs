using System;
using System.Linq;
using Godot;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Brarato.Net;

namespace Brarato.Client;

/// <summary>The smithy's anvil and the piece on it (10.25).  Work is drag-and-drop: you drag the anvil's piece back to the forge to heat it again, or to You carry to take it - and you drop a hot piece from the forge here.  Every place on the surface is inside a 374 x 120 design, so it lines up at any width.  The server resolves the heat, the strikes and the quality; this only draws what it reports.</summary>
public partial class AnvilDrawing : Control
{
    // Design-space geometry, same rectangles as the pocket centres in SmithyBench.
    private const float DesignWidth = 374f, DesignHeight = 120f;
    /// <summary>
    /// Face is the anvil's top surface in design units; Middle = 68 + 119 = 187, which is half of
    /// DesignWidth.
    /// </summary>
    private const float Face = 68f, Middle = Face + 119f;
    // Stone and iron, one for each kind of anvil.
    private static readonly Color Stone = new("#6b665c"), StoneLine = new("#4a463f");
    private static readonly Color Iron = new("#6e7277"), IronLine = new("#8a8f96");

    private readonly GameClient _client;
    private readonly Label _label = BenchStyle.Label("", 13, BenchStyle.Gold, bold: true);
    private double _time;
    private OutlinePattern? _outline;
    private double _outlineAsked;
    /// <summary>
    /// Starting ten seconds back makes the strike's age far past 0.6, so nothing animates before
    /// the first Struck.
    /// </summary>
    private double _struckAt = -10;
    private string _outlineOf = "";

    public AnvilDrawing(GameClient client)
    {
        _client = client;
        MouseFilter = MouseFilterEnum.Stop;
        TooltipText = "The anvil: drop a hot piece from the forge here; drag the piece back to the forge, or to You carry to take it";
        _label.HorizontalAlignment = HorizontalAlignment.Center;
        _label.SetAnchorsPreset(Control.LayoutPreset.TopWide);
        AddChild(_label);
    }

    /// <summary>The smithy's last word to us: the piece on the anvil and what was said about it.</summary>
    public SmithyState? Smithy { get; set; }
    public string Caption { get => _label.Text; set => _label.Text = value; }
    /// <summary>Whether a drag may be dropped on the anvil (the bench knows the rule).</summary>
    public Func<string, bool>? Accepts { get; set; }
    /// <summary>The drop, handed on to the bench.</summary>
    public Action<string>? Dropped { get; set; }

    /// <summary>The strike just landed: starts the spark and the rising gauge.</summary>
    public void Struck() => _struckAt = _time;

    public override void _Process(double delta) => _time += delta;

    // A press drags the piece that is there, named by the anvil's place on the server.
    public override Variant _GetDragData(Vector2 atPosition)
    {
        var smithy = Smithy;
        // Returning no data means no drag starts.
        if (smithy == null || smithy.Anvil.Empty) return default;
        var preview = new ItemIcon { Size = new Vector2(40, 40) };
        preview.Show(_client, smithy.Anvil.Item);
        SetDragPreview(preview);
        return "bench|" + Brarato.Core.Stations.Smithy.PlaceName(4);
    }

    // Only a string drag that the bench accepts can be dropped here.
    public override bool _CanDropData(Vector2 atPosition, Variant data)
        => data.VariantType == Variant.Type.String && (Accepts?.Invoke(data.AsString()) ?? false);

    public override void _DropData(Vector2 atPosition, Variant data) => Dropped?.Invoke(data.AsString());

    public override void _Draw()
    {
        // Uniform scale that fits the 374 x 120 design inside the control, centred on the spare
        // axis; a 748 x 120 control gives s = 1 and origin.X = 187.
        var s = Math.Min(Size.X / DesignWidth, Size.Y / DesignHeight);
        var origin = (Size - new Vector2(DesignWidth, DesignHeight) * s) / 2;
        Vector2 P(float x, float y) => origin + new Vector2(x, y) * s;
        Rect2 R(float x, float y, float w, float h) => new(P(x, y), new Vector2(w, h) * s);

        var smithy = Smithy;
        // The anvil stands on the floor line; its shape depends on its kind.
        var kind = smithy?.AnvilKind ?? "";
        var piece = smithy?.Anvil ?? SmithyPieceView.None;
        DrawLine(P(10, 117), P(364, 117), new Color("#2f2d27"), 2f);
        // Any other kind, including none, draws no anvil body, only the floor line.
        switch (kind)
        {
            case "hald":
                DrawColoredPolygon([P(87, Face), P(287, Face), P(273, 84), P(221, 84), P(221, 108),
                    P(245, 108), P(245, 117), P(129, 117), P(129, 108), P(153, 108), P(153, 84), P(101, 84)], Iron);
                var neck = new[] { P(87, Face), P(287, Face), P(273, 84), P(221, 84), P(221, 108),
                    P(245, 108), P(245, 117), P(129, 117), P(129, 108), P(153, 108), P(153, 84), P(101, 84) };
                // Repeating the first point closes the outline.
                DrawPolyline([.. neck, neck[0]], IronLine, 1.5f, true);
                break;
            case "stone":
                DrawRect(R(129, Face, 116, 49), Stone);
                DrawLine(P(129, 92), P(245, 92), StoneLine, 2f);
                DrawLine(P(177, Face), P(177, 92), StoneLine, 2f);
                DrawLine(P(209, 92), P(209, 117), StoneLine, 2f);
                DrawRect(R(129, Face, 116, 49), StoneLine, false, 1.5f);
                break;
        }

        if (!piece.Empty) DrawPiece(piece, smithy!, s, P, R);

        // Where the piece dropped here lands - only mid-drag (the bench's question).
        var viewport = GetViewport();
        // The drop highlight is drawn last, over the anvil and piece, and only while a drag is
        // over this control.
        if (!viewport.GuiIsDragging() || !GetGlobalRect().HasPoint(GetGlobalMousePosition())) return;
        var data = viewport.GuiGetDragData();
        if (data.VariantType != Variant.Type.String || !(Accepts?.Invoke(data.AsString()) ?? false)) return;
        DrawRect(new Rect2(Vector2.Zero, Size), BenchStyle.Accent with { A = 0.12f });
        DrawRect(new Rect2(Vector2.One, Size - 2 * Vector2.One), BenchStyle.Accent, false, 2f);
    }

    private void DrawPiece(SmithyPieceView piece, SmithyState smithy, float s, Func<float, float, Vector2> p, Func<float, float, float, float, Rect2> r)
    {
        var items = _client.Items;
        // An item the client does not know leaves stock null, so the piece is drawn as a plain bar
        // with no finish marks.
        var stock = items.Contains(piece.Item) ? items[piece.Item] : null;
        // The heat is the server's word - this colour is the metal at the reported temperature.
        var glow = MetalGlow.Colour(piece.TemperatureC, MetalGlow.Surface(_client, piece.Item, piece.PeakC));
        Rect2 outline;
        if (stock?.Kind == ItemKind.Pipe && OutlineOf(piece.Item) is { } pipe)
        {
            // A PIPE: its walled outline, lying on the anvil.
            outline = r(102, 32, 170, 34);
            PartDrawing.DrawOutline(this, pipe, outline, glow);
        }
        else
        {
            // The work is a bar on the anvil: it lengthens and flattens with the strikes
            // it has taken.
            var progress = smithy.StrikesNeeded > 0 ? Math.Clamp((float)smithy.Strikes / smithy.StrikesNeeded, 0f, 1f) : 0f;
            // Weight sets the base length, clamped to 40..150 before the strikes stretch it; 5 kg
            // at half progress gives 90 * 1.175 = 105.75, and the longest is 150 * 1.35 = 202.5.
            var width = Math.Clamp(40 + piece.Kg * 10, 40, 150) * (1 + 0.35f * progress);
            // Thickness goes from 12 down to 7.2 at full progress.
            var height = 12 * (1 - 0.4f * progress);
            outline = r(Middle - width / 2, Face - height, width, height);
            DrawRect(outline, glow);
            DrawRect(outline, glow.Lightened(0.25f) with { A = 0.6f }, false, 1f);
        }

        // The finish shows on the piece: a bad one has a crack across it, a rough one a row
        // of pits.
        var centre = outline.GetCenter();
        if (stock?.Finish?.Soundness is { } finish)
        {
            if (finish == Soundness.Bad)
                DrawPolyline([centre + new Vector2(-4, -9) * s, centre + new Vector2(3, -2) * s,
                        centre + new Vector2(-2, 3) * s, centre + new Vector2(4, 9) * s],
                    new Color("#111111"), 2f, true);
            else if (finish == Soundness.Rough)
                for (var i = 0; i < 6; i++)
                    DrawCircle(centre + new Vector2(i * 13 - 32, (i % 3 - 1) * 4) * s, 1.6f * s, new Color("#1a1210"));
        }

        // The strike, once: the hammer rising off the piece and, while it is hot, the sparks.
        var age = (float)(_time - _struckAt);
        if (age >= 0.6f) return;
        var anchor = new Vector2(centre.X + 14 * s, outline.Position.Y);
        // The hammer rests on the piece for 0.08 s, then climbs 30 units over 0.3 s and stays up
        // until 0.6 s.
        var rise = age < 0.08f ? 0f : Math.Min(1, (age - 0.08f) / 0.3f) * 30 * s;
        var card = new Rect2(anchor + new Vector2(-13, -14) * s - new Vector2(0, rise), new Vector2(26, 13) * s);
        DrawLine(card.GetCenter() + new Vector2(10 * s, 0), card.GetCenter() + new Vector2(70, -26) * s, new Color("#6e5232"), 3 * s);
        DrawRect(card, new Color("#4a4740"));
        DrawRect(card, new Color("#77736a"), false, 1);
        // Sparks only in the first 0.3 s and only from 600 degrees up; their alpha falls from 1 to
        // 0 over that time.
        if (age < 0.3f && piece.TemperatureC >= 600)
        {
            var fade = 1 - age / 0.3f;
            for (var i = 0; i < 7; i++)
            {
                // Seven rays fan from -0.08 pi to -0.92 pi; negative y is up in Godot, so they
                // spray above the piece.
                var angle = -Mathf.Pi * (0.08f + 0.84f * i / 6);
                var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                var short_ = (8 + 26 * (age / 0.3f)) * s;
                DrawLine(anchor + direction * short_ * 0.45f, anchor + direction * short_, new Color("#f7c766") with { A = fade }, 1.5f);
            }
        }
    }

    private OutlinePattern? OutlineOf(string item)
    {
        // Asks again when the item changes, or when the last ask found no outline and half a
        // second has passed, so a missing outline is retried at most twice a second.
        if (item != _outlineOf || (_outline == null && _time - _outlineAsked > 0.5))
        {
            _outlineOf = item;
            _outlineAsked = _time;
            OutlineCache.For(_client.Items);
            _outline = _client.Items.OutlineOf(item);
        }
        return _outline;
    }
}
