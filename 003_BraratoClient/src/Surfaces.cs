using System;
using System.Collections.Generic;
using Godot;

using Image = Godot.Image;

namespace Brarato.Client;

/// <summary>
/// The surfaces the interface is made of, drawn pixel by pixel.
///
/// The walnut and its headers, the framed cards, the parchment, the leather,
/// the brass plates and nameplates, the knobs, toggles, round buttons, close
/// crosses and the rack. Every texture here is composed from fractal grain,
/// cellular noise and smooth falloffs, and every edge is settled by coverage
/// rather than by a hard threshold.
/// </summary>
public static partial class Surfaces
{
    /// The rim: brass halo, walnut, parchment centre. One asset serves every card
    /// and button.
    public const int FrameMargin = 30;

    /// Fixed width for frames — card or button.
    public const int FrameWidth = 13;

    public const int FrameShadow = 8;

    /// The space between a card's edge and its grain.
    public const int CardMargin = 10;

    public const int CardSize = 96;

    public const int ParchmentMargin = 24;

    /// Corner radius for the stitched inner layer of leather.
    public const int LeatherMargin = 12;

    /// Corner radius for bevelled brass inner surfaces.
    public const int PlateMargin = 6;

    public const int NameplateMarginX = 18;

    public const int NameplateMarginY = 8;

    /// Rack margins.
    public const int RackMarginX = 14;

    public const int RackMarginY = 6;

    /// The walnut band's repeat.
    const int WalnutWidth = 256;

    const int WalnutHeight = 64;

    const int PlateLength = 21;

    const int PlateWidth = 9;

    /// Every boundary line, and the hairline around framed parchment: deep ink.
    static readonly Color Outline = new("#3a2a16");

    /// The bevel catching the light on raised walnut.
    static readonly Color LitWalnut = new("#7a5434");

    /// Sampled once: every vignette shares the walnut repeat.
    static Color[]? _walnut;

    /// Sampled once, for the leather.
    static Color[]? _leatherGrain;

    /// The walnut itself, computed straight.
    public static ImageTexture WoodGrain => _woodGrain ??= Make(WalnutWidth, WalnutHeight, WalnutAt);
    static ImageTexture? _woodGrain;

    /// The header: walnut with the rule that makes it trim rather than background.
    public static ImageTexture Header => _header ??= Make(WalnutWidth, 48, HeaderAt);
    static ImageTexture? _header;

    /// The rim a card and a button share.
    public static ImageTexture Frame => _frame ??= Make(CardSize, CardSize, FrameAt);
    static ImageTexture? _frame;

    /// A card, as a frame shared by every bearer of a kind.
    public static ImageTexture Card => _card ??= Make(CardSize, CardSize, CardAt(false));
    static ImageTexture? _card;

    /// A chosen card.
    public static ImageTexture CardChosen => _cardChosen ??= Make(CardSize, CardSize, CardAt(true));
    static ImageTexture? _cardChosen;

    /// Parchment, built from its own noise fields.
    public static ImageTexture Parchment =>
        _parchment ??= Make(WalnutWidth, WalnutWidth, ParchmentAt());
    static ImageTexture? _parchment;

    /// Leather, plain and with a stitched border.
    public static ImageTexture Leather => _leather ??= Make(128, 128, static (x, y) => LeatherAt(x, y, false));
    static ImageTexture? _leather;

    public static ImageTexture LeatherStitched => _leatherStitched ??= Make(128, 128, static (x, y) => LeatherAt(x, y, true));
    static ImageTexture? _leatherStitched;

    /// The button: a brass plate, lighter above and darker below for taking the
    /// light from the north, with an ink rim and bright ridges along its edges.
    public static ImageTexture Plate => _plate ??= Make(WalnutHeight, ParchmentMargin, PlateAt(WalnutHeight, ParchmentMargin, 0, false));
    static ImageTexture? _plate;

    /// Lit, and pressed: the same plate with the cursor over it, or pressed.
    public static ImageTexture PlateHover => _plateHover ??= Make(WalnutHeight, ParchmentMargin, PlateAt(WalnutHeight, ParchmentMargin, 0.08f, false));
    static ImageTexture? _plateHover;

    public static ImageTexture PlatePressed => _platePressed ??= Make(WalnutHeight, ParchmentMargin, PlateAt(WalnutHeight, ParchmentMargin, -0.10f, true));
    static ImageTexture? _platePressed;

    /// The title plate: a plate with screws at its corners.
    public static ImageTexture Nameplate => _nameplate ??= Make(128, 32, NameplateAt());
    static ImageTexture? _nameplate;

    /// The close cross, plain and lit.
    public static ImageTexture Close => _close ??= Make(16, 16, static (x, y) => CrossAt(x, y, Look.Brass));
    static ImageTexture? _close;

    public static ImageTexture CloseLit => _closeLit ??= Make(16, 16, static (x, y) => CrossAt(x, y, Look.BrassShine));
    static ImageTexture? _closeLit;

    public static ImageTexture Rack =>
        _rack ??= Make(WalnutHeight, ParchmentMargin, static (x, y) => RackAt(x, y));
    static ImageTexture? _rack;

    /// A radial gradient from the centre colour to the edge colour, built once per pair.
    public static GradientTexture2D Vignette(Color centre, Color edge)
    {
        // Cached per exact colour pair; each distinct pair adds one entry that is never evicted.
        if (Vignettes.TryGetValue((centre, edge), out var gradient))
            return gradient;

        var colours = new Gradient { Offsets = new float[] { 0, 1 }, Colors = new Color[] { centre, edge } };
        // Radial fill runs from the centre to the corner (1, 1), so the edge colour is reached
        // only at the corners.
        gradient = new GradientTexture2D { Gradient = colours, Width = WalnutWidth, Height = WalnutWidth, Fill = GradientTexture2D.FillEnum.Radial, FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1, 1) };
        Vignettes[(centre, edge)] = gradient;
        return gradient;
    }

    static readonly Dictionary<(Color, Color), GradientTexture2D> Vignettes = new();

    /// Builds every texture up front.
    public static void Prepare()
    {
        // Reading each property forces its lazy build; the array itself is discarded.
        _ = new Texture2D[] { WoodGrain, Header, Frame, Card, CardChosen, Parchment, Leather, LeatherStitched, Plate, PlateHover, PlatePressed, Nameplate, Knob, KnobLit, KnobDisabled, CheckOff, CheckOn, CheckOffDisabled, CheckOnDisabled, Round, RoundLit, RoundPressed, Close, CloseLit, Rack };
    }

    static ImageTexture Make(int width, int height, Func<int, int, Color> pixel)
    {
        var rgba = new byte[width * height * 4];

        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var colour = pixel(x, y);
                int index = (y * width + x) * 4;

                // Adding 0.5 rounds to nearest, and the clamp stops out-of-range channels such as
                // 1.2 from wrapping in the byte cast (1.2 gives 255).
                rgba[index + 0] = (byte)Math.Clamp(colour.R * 255f + 0.5f, 0, 255);
                rgba[index + 1] = (byte)Math.Clamp(colour.G * 255f + 0.5f, 0, 255);
                rgba[index + 2] = (byte)Math.Clamp(colour.B * 255f + 0.5f, 0, 255);
                rgba[index + 3] = (byte)Math.Clamp(colour.A * 255f + 0.5f, 0, 255);
            }

        return ImageTexture.CreateFromImage(Image.CreateFromData(width, height, false, Image.Format.Rgba8, rgba));
    }

    static Color WalnutAt(int x, int y)
    {
        _walnut ??= Walnut();
        // The double modulo also wraps negative coordinates into the repeat: x = -1 reads column
        // 255 and y = -1 reads row 63.
        return _walnut[((y % WalnutHeight + WalnutHeight) % WalnutHeight) * WalnutWidth + ((x % WalnutWidth + WalnutWidth) % WalnutWidth)];
    }

    static Color HeaderAt(int x, int y)
    {
        // The last of the 48 rows is the groove rule under the header.
        if (y == 47) return Look.Groove;

        var walnut = WalnutAt(x, y + 8);
        // The top row gets +0.12 and rows 1–2 get +0.05. Rows 43–46 darken in steps of 0.012, down
        // to -0.048 at row 46.
        float light = y == 0 ? 0.12f : y < 3 ? 0.05f : y > 42 ? -0.06f * (y - 42) / 5 : 0;

        return light >= 0 ? walnut.Lightened(light) : walnut.Darkened(-light);
    }

    /// A framed card: its grain and pebble noise, laid inside the card's margin.
    static Func<int, int, Color> CardAt(bool chosen)
    {
        // Noise is sized to the inside of the card margin (96 - 2·10 = 76) and read with the
        // margin subtracted; margin pixels wrap to the field's far side.
        var grains = new Field(CardSize - 2 * CardMargin, CardSize - 2 * CardMargin, 8, 8, 41, 2);
        var pebbles = new Cells(CardSize - 2 * CardMargin, CardSize - 2 * CardMargin, 19, 43);

        // Subtracting 0.5 centres the grain on zero so it can lighten or darken.
        return (x, y) => CardAt(x, y, chosen, grains[x - CardMargin, y - CardMargin] - 0.5f, pebbles.Near(x - CardMargin, y - CardMargin));
    }


    /// Parchment: blotches, grain, fibres and unevenness, each its own noise field.
    static Func<int, int, Color> ParchmentAt()
    {
        var blotches = new Field(208, 208, 3, 3, 51, 3);
        var grain = new Field(208, 208, 26, 26, 53);
        var fibres = new Field(208, 208, 52, 3, 55);
        var unevenness = new Field(208, 208, 9, 9, 57, 2);

        return (x, y) => ParchmentAt(x, y, blotches, grain, fibres, unevenness);
    }

    static Color LeatherAt(int x, int y, bool stitched)
    {
        _leatherGrain ??= LeatherGrain();

        // Indexes a 128-wide grain, so x and y must lie in 0..127, which matches the 128 by 128
        // leather textures.
        var grain = _leatherGrain[y * 128 + x];
        if (!stitched) return grain;

        int horizontal = Math.Min(x, 127 - x), vertical = Math.Min(y, 127 - y);
        int edge = Math.Min(horizontal, vertical);
        if (edge == 0) return Look.Groove;
        if (edge < 3) return grain.Lerp(Look.LeatherDark, 0.6f);

        // Counts along the nearest edge, so the dashes follow that edge's direction.
        int along = edge == vertical ? x : y;

        // The stitch ring sits CardMargin - 4 pixels in, with the hole ring one further in. The
        // dashes run 4 pixels on and 4 off, so changing CardMargin moves both rings.
        if (edge == CardMargin - 4 && along / 4 % 2 == 0 && horizontal >= 6 && vertical >= 6)
            return new Color("#8a6a3e");                                        // the stitch itself, in waxed thread rotted grey-gold

        if (edge == CardMargin - 3 && along / 4 % 2 == 0 && horizontal >= 6 && vertical >= 6)
            return grain.Darkened(0.25f);                                       // the hole it went in through

        return grain;
    }

    /// The plate, with a brushed grain running its length.
    static Func<int, int, Color> PlateAt(int width, int height, float light, bool pressed)
    {
        /// The grind, along the full width so it runs the plate's length.
        var brushing = new Field(width, height, 2, height / 2, 71, 2);

        // The brushing is centred on zero and scaled, so it shifts lightness by at most 0.06
        // either way.
        return (x, y) => PlateAt(x, y, width, height, light, pressed, (brushing[x, y] - 0.5f) * 0.12f);
    }

    static Color PlateAt(int x, int y, int width, int height, float light, bool pressed, float brushed)
    {
        int horizontal = Math.Min(x, width - 1 - x), vertical = Math.Min(y, height - 1 - y);
        float outside = RoundedOutside(horizontal, vertical, 3);

        // Pixels wholly outside a rounded corner skip the colouring and stay clear.
        if (outside > 0.99f) return Colors.Transparent;

        /// The rim catches the north light: bright run across the top, gone south.
        float glint = (float)y / (height - 1);
        Color county = new Color("#e2bf73"), urn = new Color("#b08a45");
        /// Pressed turns the light the other way, so it sits at the bottom.
        var colour = pressed ? urn.Lerp(county, glint * 0.7f) : county.Lerp(urn, glint);
        colour = colour.Lightened(brushed);
        colour = light >= 0 ? colour.Lightened(light) : colour.Darkened(-light);

        /// The rim in ink, a ridge under the top edge and one over the bottom
        /// edge — swapped when pressed.
        if (Math.Min(horizontal, vertical) == 0) colour = Outline;
        else if (y == 1) colour = pressed ? new("#6e5126") : Look.BrassShine;
        else if (y == height - 2) colour = pressed ? colour.Lightened(0.10f) : new("#6e5126");

        // Only corner pixels get partial alpha; every other pixel has outside 0 and stays opaque.
        colour.A = 1 - outside;
        return colour;
    }

    /// The title plate: a plate with the screws at its corners.
    static Func<int, int, Color> NameplateAt()
    {
        // The nameplate reuses the unpressed plate drawing at 128 by 32.
        var plate = PlateAt(128, 32, 0, false);
        return (x, y) => Screws(plate(x, y), x, y);
    }

    /// The close cross: two diagonal strokes across the square, their edges
    /// settled by coverage of the distance to each stroke.
    static Color CrossAt(int x, int y, Color colour)
    {
        float x0 = x + 0.5f, y0 = y + 0.5f;   //centre (8, 8), strokes from (4, 4) to (12, 12) and from (12, 4) to (4, 12)
        float width = Math.Min(Segment(x0, y0, 4, 4, 12, 12), Segment(x0, y0, 12, 4, 4, 12));

        // Strokes are one pixel in half-width with a one-pixel ramp: alpha is 1 within 0.5 of the
        // stroke and 0 beyond 1.5.
        colour.A = Cover(width - 1);
        return colour;
    }

    /// How far outside a rounded corner of the given radius a pixel lies, as a
    /// coverage from 0 (inside) to 1 (outside).
    static float RoundedOutside(int cx, int cy, float radius)
    {
        // Only the radius-by-radius square at the corner can be cut; every other pixel counts as
        // inside.
        if (cx >= radius || cy >= radius) return 0;

        // Distance is taken from the pixel centre to the corner circle's centre at (radius,
        // radius). With radius 3, pixel (0, 0) lies about 0.54 outside and comes out fully
        // outside, while (1, 0) lies 0.085 inside and comes out 0.415 outside.
        float dx = radius - (cx + 0.5f), dy = radius - (cy + 0.5f);

        return 1 - Cover(MathF.Sqrt(dx * dx + dy * dy) - radius);
    }

    /// How much of a pixel an edge covers, from how far the pixel lies outside it.
    static float Cover(float outside) => Math.Clamp(0.5f - outside, 0, 1);

    /// The distance from a point to a segment.
    static float Segment(float px, float py, float ax, float ay, float bx, float by)
    {
        float dx = bx - ax, dy = by - ay;
        // Clamping t to [0, 1] measures to the segment rather than the whole line. The segment
        // must have length, or the division is by zero.
        float t = Math.Clamp(((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy), 0, 1);

        float x = px - (ax + dx * t), y = py - (ay + dy * t);
        return MathF.Sqrt(x * x + y * y);
    }

    static int Wrap(int value, int period) => (value % period + period) % period;

    /// The one hash the noise is built from: an integer in, a value in [0,1] out,
    /// deterministic and with no global state of its own.
    static float Hash(int x, int y, uint salt)
    {
        // Integer products overflow and wrap here, which the mixing relies on; the constant needs
        // the unchecked cast because it exceeds int.MaxValue.
        int h = x * 374761393 + y * 668265263 + (int)salt * unchecked((int)0x85ebca77);
        // The logical shift (>>>) brings in zeros, so the sign bit does not smear across the mixed
        // bits.
        h = (h ^ (h >>> 13)) * 1274126177;

        // Keeps the low 24 bits and divides by 2^24, so the largest result is 16777215/16777216,
        // just below 1.
        return (uint)((h ^ (h >>> 16)) & 0xffffff) / (float)0x1000000;
    }
}
