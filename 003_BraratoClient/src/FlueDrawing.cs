using System;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The condensation flue, drawn and dropped on: the settling box, the
/// condenser's tank and the cold trap.  One node both draws and handles
/// drops and drags.
/// </summary>
public partial class FlueDrawing : Control
{
    public FlueDrawing(GameClient client)
    {
        _client = client;
        // Stop keeps drag, drop and tooltip events on this control instead of passing them
        // through. Clipping keeps drawing inside its rectangle.
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = true;
    }

    /// <summary>The design box every rectangle below is laid out in.</summary>
    public static readonly Rect2 Design = new(10f, 20f, 500f, 480f);
    private static readonly Rect2 FurnaceBox = new(30f, 300f, 110f, 160f);
    private static readonly Rect2 SettlingBox = new(190f, 210f, 90f, 90f);
    private static readonly Rect2 Tank = new(320f, 190f, 110f, 150f);
    private static readonly Rect2 Trap = new(452f, 300f, 36f, 50f);
    private static readonly Color Stone = new("#3a3833");
    private static readonly Color StoneLine = new("#56524a");
    private static readonly Color Hollow = new("#24221e");
    private static readonly Color Pipe = new("#6b665c");
    private static readonly Color Dust = new("#d9d4c7");
    private static readonly Color Silvery = new("#c9ccd1");
    private static readonly Color PlainWater = new(0.27450982f, 0.43137255f, 0.50980395f);
    private static readonly Color SourWater = new(0.627451f, 0.5882353f, 0.27450982f);
    private const float DustRise = 80f;
    private const float WaterRise = 140f;
    private const float TrapRise = 44f;
    private const float SourestShare = 0.33f;
    private readonly GameClient _client;

    /// <summary>The smelter's flue, as last reported.</summary>
    public FlueState? Flue { get; set; }

    public float? FurnaceC { get; set; }

    /// <summary>Whether a drop of the dragged item id is taken.</summary>
    public Func<string, bool>? Accepts { get; set; }

    /// <summary>What a drop did: the dragged item id, and where.</summary>
    public Action<string, Vector2>? Dropped { get; set; }

    private double _time;

    public override void _Process(double delta)
    {
        // Seconds since the node began processing, kept as a double so it stays precise over long
        // sessions.
        _time += delta;
    }

    // ---- drops: fresh water poured into the tank ----------------------------

    public override bool _CanDropData(Vector2 atPosition, Variant data) =>
        data.VariantType == Variant.Type.String
        && Accepts?.Invoke(data.AsString()) == true;

    /// <summary>
    /// Hands on the global mouse position rather than atPosition, which is local to this control.
    /// </summary>
    public override void _DropData(Vector2 atPosition, Variant data) =>
        Dropped?.Invoke(data.AsString(), GetGlobalMousePosition());

    // ---- drags: what's in the box you can carry off -------------------------

    public override Variant _GetDragData(Vector2 atPosition)
    {
        // With no flue reported, or the pointer over no part, a default Variant starts no drag.
        if (Flue is not { } f || PartAt(atPosition) is not { } part)
        {
            return default;
        }

        // The part picks the icon and whether there is anything to carry. Dust and the trap need
        // any amount above zero, but water needs at least 1 kg. Every part other than dust or trap
        // is treated as the tank.
        var (part_, icon, has) = part switch
        {
            "dust" => (part, "morv_dust", f.DustKg > 0),
            "trap" => (part, "lethe", f.TrapKg > 0),
            _ => (part, "water", f.LiquidKg >= 1),
        };
        if (!has)
        {
            return default;
        }

        var preview = new ItemIcon { Size = new Vector2(40f, 40f) };
        preview.Show(_client, icon);
        SetDragPreview(preview);
        // Drag data is "bench|" plus DragPrefix plus the part, for example "bench|flue:trap".
        return "bench|flue:" + part_;
    }

    public override string _GetTooltip(Vector2 atPosition) => PartAt(atPosition) switch
    {
        "dust" => "The settling box: drag its dust to You carry to take it",
        "trap" => "The cold trap: drag what's in it to You carry to take it",
        "water" => "The condenser's tank: drop fresh water on it to top it up, or drag its water to You carry to draw some off",
        _ => "",
    };

    /// <summary>The part under a point of this control, with the design fitted and centred in it:
    /// "dust" for the settling box, "trap" for the cold trap, "water" for the condenser's tank.</summary>
    private string? PartAt(Vector2 at)
    {
        float s = Mathf.Min(Size.X / Design.Size.X, Size.Y / Design.Size.Y);
        if (s <= 0f) return null;
        Vector2 origin = (Size - Design.Size * s) / 2f;
        Vector2 d = Design.Position + (at - origin) / s;
        if (SettlingBox.HasPoint(d)) return "dust";
        if (Trap.HasPoint(d)) return "trap";
        if (Tank.HasPoint(d)) return "water";
        return null;
    }

    /// <summary>Item id prefix for flue drags: "flue:" plus part.</summary>
    public const string DragPrefix = "flue:";

    // The chimney smoke reading, in words.
    public static string SmokeWords(SmokeKind smoke) => smoke switch
    {
        SmokeKind.Pale => "chimney smoke: thin and pale",
        SmokeKind.Yellow => "chimney smoke: thick and yellow",
        SmokeKind.Dark => "chimney smoke: dark",
        _ => "no smoke",
    };

    // A puff's tone and size for the smoke reading.
    public static (Color Colour, float r) Puff(SmokeKind smoke) => smoke switch
    {
        SmokeKind.Yellow => (new("#bba65a"), 0.6f),
        SmokeKind.Dark => (new("#3a3631"), 0.6f),
        _ => (new("#8d8a84"), 0.3f),
    };

    private void Dashed(Rect2 box, Color colour, float s)
    {
        Vector2 tl = box.Position;
        Vector2 tr = box.Position + new Vector2(box.Size.X, 0);
        Vector2 bl = box.Position + new Vector2(0, box.Size.Y);
        Vector2 br = box.End;

        // Each side runs corner to corner.
        foreach ((Vector2 a, Vector2 b) in new[] { (tl, tr), (tr, br), (br, bl), (bl, tl) })
        {
            // The dash length scales with s, so s = 1 gives 6-unit dashes on a 1-wide antialiased
            // line.
            DrawDashedLine(a, b, colour, 1, 6 * s, true, false);
        }
    }

    /// <summary>
    /// Floor keeps this in [0,1) for negatives too: -0.25 gives 0.75.
    /// </summary>
    private static float Fraction(double x) => (float)(x - Math.Floor(x));

    // A cheap, stable [0,1) hash.
    private static float Seeded(int n)
    {
        // The same n always gives the same value. For example, n = 0 gives 0.
        double v = Math.Sin(n * 91.7) * 43758.5453;
        return (float)(v - Math.Floor(v));
    }
}
