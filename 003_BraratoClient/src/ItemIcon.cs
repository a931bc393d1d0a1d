/*
 * Draws placeholder inventory icons on a Godot control and decides which colour every item is
 * shown in. ColorOf works through an ordered list of rules. Earlier rules win: mould, paper, belt
 * and rope come first, then metal swatches and alloy blends, then the item's base material or
 * source, then liquids, vessels and blocks, and finally a default for each kind. Show stores the
 * client and the normalised item key, and only asks for a redraw when the key changes. The shape
 * helpers draw in a 10-unit box scaled by a factor u. DrawMould and the static part and fastening
 * helpers take any CanvasItem, so other nodes can draw with them too.
 */
using System;
using System.Linq;
using Godot;
using Brarato.Core.Chemistry;
using Brarato.Core.Elements;
using Brarato.Core.Items;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;
using Brarato.Net;

namespace Brarato.Client;

/// <summary>Drawn stand-ins for inventory icons -- a coloured square you can
/// actually tell metals apart by, until there's art.  One place decides what an
/// item looks like.</summary>
public partial class ItemIcon : Control
{
    /// <summary>
    /// Set by Show. DrawTool and DrawWeapon read it to resolve a handle's colour through ColorOf,
    /// and fall back to the wood swatch while it is null.
    /// </summary>
    private GameClient? _client;

    /// <summary>The client this icon was last shown with.</summary>
    public GameClient? Client => _client;
    // Paper and its ink are the same in every colony.
    private static readonly Color Paper = new("#E4DCC6"), Writing = new("#4A4236");

    /// <summary>
    /// Returned for any item with a Belt, before its MadeOf is looked at, so a belt reads as hide
    /// whatever it is made of.
    /// </summary>
    private static readonly Color StitchedHide = new("#5E4A36");
    private static readonly Color Slat = new("#9A7448");

    /// <summary>Fibre's tan.</summary>
    public static readonly Color Fibre = new("#A38C5A");

    /// <summary>What an empty casting well or open mould looks like.</summary>
    public static readonly Color EmptyCavity = new("#1A1715");

    /// <summary>Freshly poured metal in a well -- a warm glowing orange.</summary>
    public static readonly Color PouredCavity = new("#F08A3A");

    /// <summary>Cooled but still too hot to use -- a dull red.</summary>
    public static readonly Color CooledCavity = new("#A8634A");

    /// <summary>One swatch per material.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, Color> Metals = new()
    {
        ["hald"] = new("#9A9AA0"),
        ["rudane"] = new("#C0703F"),
        ["wood"] = new("#9A7448"),
        ["block13"] = new("#4A4566"),
        ["lisk"] = new("#C9C8BC"),
        ["ostrel"] = new("#B8C4D0"),
        ["kael"] = new("#6E7078"),
        ["imber"] = new("#D9B848"),
        ["seralt"] = new("#D2D6DA"),
        ["glassy_stone"] = new("#2C2B33"),
    };

    /// <summary>
    /// The last key passed to Show, after ItemRegistry.TypeKey. Show compares against it to skip
    /// redundant redraws.
    /// </summary>
    private string _item = "";

    /// <summary>
    /// The key is normalised before the comparison, so two raw keys that TypeKey maps to the same
    /// type do not trigger a second redraw. The client is stored even when the item is unchanged,
    /// so later drawing uses the newest client.
    /// </summary>
    public void Show(GameClient client, string item)
    {
        _client = client;
        item = ItemRegistry.TypeKey(item);
        if (_item == item) return;
        _item = item;
        QueueRedraw();
    }

    /// <summary>
    /// Follows MadeOf to the base material, or to the item itself when MadeOf is null. Both the
    /// item and that base must be in the registry. The base counts as metal if its kind is Metal,
    /// it has an Alloy, or its material class is "metal", so a hammered piece made of an alloy
    /// counts as metal through the Alloy check.
    /// </summary>
    public static bool IsMetal(GameClient client, string item)
    {
        if (!client.Items.Contains(item)) return false;
        var metal = client.Items[item].MadeOf ?? item;
        if (!client.Items.Contains(metal)) return false;
        var t = client.Items[metal];
        if (t is null) return false;
        return t.Kind == ItemKind.Metal || t.Alloy is not null || t.Material?.Class == "metal";
    }

    /// <summary>
    /// Rules are tested top to bottom and the first match returns, so order decides precedence. A
    /// belt made of metal is hide-coloured, and an item with a known metal swatch never reaches the
    /// block lookup. An item missing from the registry is gray.
    /// </summary>
    public static Color ColorOf(GameClient client, string item)
    {
        if (!client.Items.Contains(item)) return Colors.Gray;
        var type = client.Items[item];
        if (type.Kind == ItemKind.Mould)
            return MouldColour(type.Mould ?? "");

        // Paper and its ink are the same in every colony; the words are the crafter's.
        if (type.Kind is ItemKind.Paper or ItemKind.Letter || item == "blank_page") return Paper;
        // A belt reads as stitched hide, a rope as fibre.
        if (type.Belt is not null) return StitchedHide;
        if (type.Rope is not null) return Fibre;
        // The base material, or the item itself, is looked up in the fixed swatch table first.
        var metal = type.MadeOf ?? item;
        if (Metals.TryGetValue(metal, out var known)) return known;
        // An alloy mixes its parts' colours by their share, so the mix shows its
        // metals in proportion.
        var mix = client.Items.Contains(metal) ? client.Items[metal].Alloy : null;
        // Blends the alloy's parts in proportion. Each part's fraction is a percentage, and each
        // part is mapped to the item for a single-element mix so its swatch can be found. With
        // parts at 60 and 40 using swatches A and B, the result is 0.6·A + 0.4·B. Fractions
        // summing below 100 leave the blend darker, because it starts from black.
        if (mix is not null)
        {
            var colour = new Color(0, 0, 0, 1);
            foreach (var (element, fraction) in mix.Parts)
            {
                var named = client.Items.ItemFor(MetalMix.FromMasses(
                    new[] { (element, 1.0) }, 3));
                // A part with no swatch contributes a dark grey instead.
                var part = Metals.TryGetValue(named, out var c) ? c : new Color("#3A3A3A");
                colour += part * (float)(fraction / 100.0);
            }
            // Alpha starts at 1 and gains each part's scaled alpha, reaching 2 when the fractions
            // total 100, so it is reset to opaque here.
            colour.A = 1;
            return colour;
        }
        // The base material has no swatch and no alloy, so the item takes that material's full
        // colour resolution, recursively.
        if (metal != item) return ColorOf(client, metal);    // hammered or cast: the same stuff
        // Crushed stuff reads lighter than what it came from, washed stuff darker.
        if (type.CrushedFrom is { } crushedFrom && client.Items.Contains(crushedFrom))
            return ColorOf(client, crushedFrom).Lightened(0.12f);
        // Washed items take their source's resolved colour darkened by 40%. The crushed rule above
        // lightens it by 12% instead.
        if (type.WashedFrom is { } washedFrom && client.Items.Contains(washedFrom))
            return ColorOf(client, washedFrom).Darkened(0.4f);
        // Liquids and items with SolidShares use SaltColours when they name a Colour, passing the
        // liquid flag. Otherwise liquids get a pale blue and solids a grey.
        if (type.Liquid || type.SolidShares is not null)
            return type.Colour is not null
                ? new Color(SaltColours.Rgb(type.Colour, type.Liquid))
                : (type.Liquid ? new Color("#8DB3CF") : new Color("#8C8A84"));
        // An unfired pot and an empty vessel each have their own colour.
        if (item == "clay_pot_unfired" || (type.Vessel is not null && type.Formula is null))
            return new Color(item == "clay_pot_unfired" ? "#8E877B" : "#B5653A");
        // A filled vessel takes the colour of what it holds.
        if (type.Vessel is not null)
        {
            // Takes the first fuel or metal item in registry order whose Formula matches the
            // vessel's. When nothing matches, the item falls through to the block and kind rules
            // below.
            var filling = client.Items.All.FirstOrDefault(i =>
                i.Kind is ItemKind.Fuel or ItemKind.Metal && i.Formula == type.Formula);
            if (filling is not null) return ColorOf(client, filling.Key);
        }
        // A water wheel takes its block's colour.
        if (type.WaterWheel is not null && client.Blocks.Contains(MechanismParts.BlockKey(PartKind.WaterWheel)))
            return new Color(client.Blocks.ByKey(MechanismParts.BlockKey(PartKind.WaterWheel)).Color);
        // A seed takes the colour of the block it grows into, when that block exists.
        if (type.SeedOf is { } seedOf && client.Blocks.Contains(seedOf))
            return new Color(client.Blocks.ByKey(seedOf).Color);
        // PlaceAs picks a block by exact key. Tools skip the block lookup entirely. Any other item
        // takes the first block whose MinedAs is this item.
        var blocks = client.Blocks.All;
        var block = type.PlaceAs is { } placeAs
            ? blocks.FirstOrDefault(b => b.Key == placeAs)
            : type.Kind == ItemKind.Tool
                ? null    // keys itself -- a wood axe not taken for the wood log
                : blocks.FirstOrDefault(b => b.MinedAs == item);
        if (block is not null) return new Color(block.Color);
        // The last resort: a fixed colour per kind, with lime and plaster singled out among
        // materials.
        return type.Kind switch
        {
            ItemKind.Tool => new("#9C2A3A"),
            ItemKind.Fuel => new("#26231F"),     // soot-black
            ItemKind.Material => item switch     // lime is bone white
            {
                "lime" => new("#ECEAE2"),
                "plaster" => new("#E6E1D3"),
                _ => new("#3A3B40"),
            },
            ItemKind.Field => new("#4A5560"),
            ItemKind.Chemical => new("#2F5C9C"),
            _ => new("#8A8A8A"),
        };
    }

    /// <summary>A thin upright sheet with its top-right corner folded over, so
    /// indexes and folded letters read as paper rather than as another lump.</summary>
    private void DrawSheet(Color colour, float u)
    {
        // The fill, a closed outline and a darker triangle for the folded corner are drawn in that
        // order, so the fold sits over the fill. The coordinates are in 10-unit space, so at u = 4
        // the sheet spans x 8–32 and y 4.8–35.2.
        var edge = colour.Darkened(0.35f);
        DrawColoredPolygon(new[]
        {
            new Vector2(2, 1.2f) * u, new Vector2(6.8f, 1.2f) * u,
            new Vector2(8, 2.4f) * u, new Vector2(8, 8.8f) * u, new Vector2(2, 8.8f) * u,
        }, colour);
        DrawPolyline(new[]
        {
            new Vector2(2, 1.2f) * u, new Vector2(6.8f, 1.2f) * u, new Vector2(8, 2.4f) * u,
            new Vector2(8, 8.8f) * u, new Vector2(2, 8.8f) * u, new Vector2(2, 1.2f) * u,
        }, edge, 1);
        DrawColoredPolygon(new[]
        {
            new Vector2(6.8f, 1.2f) * u, new Vector2(6.8f, 2.4f) * u, new Vector2(8, 2.4f) * u,
        }, colour.Darkened(0.15f));
    }

    /// <summary>A mould's own colour: sandstone for sand, buff for plaster,
    /// iron-grey for anything else.</summary>
    public static Color MouldColour(string kind) => kind switch
    {
        "sand" => new Color("#6D5B3F"),
        "plaster" => new Color("#BDB6A6"),
        _ => new Color("#4C4F55"),
    };

    /// <summary>Draws a mould with its cavity.  The cavity is drawn as the piece it
    /// casts, so a hook mould is no longer a featureless slab and a fastening
    /// mould shows its fastening.  <paramref name="canvas"/> is either a control
    /// or a drawing node.</summary>
    public static void DrawMould(CanvasItem canvas, Rect2 box, string kind, string? casts,
        ItemRegistry items, Color cavity)
    {
        // Draws the body, the texture or rim, the outline and then the cavity in that order, so
        // each layer overlays the last.
        var stone = MouldColour(kind);
        canvas.DrawRect(box, stone);
        if (kind == "sand")
        {
            // Fourteen speckles at positions from Seeded. Seeds i and i + 31 give different x and
            // y values for each dot. The radius is at least 0.6 or 3.5% of the box height, and the
            // speckles alternate lighter and darker.
            for (int i = 0; i < 14; i++)
                canvas.DrawCircle(box.Position + new Vector2(Seeded(i) * box.Size.X, Seeded(i + 31) * box.Size.Y),
                    MathF.Max(0.6f, box.Size.Y * 0.035f), i % 2 == 0 ? stone.Lightened(0.18f) : stone.Darkened(0.2f));
        }
        else
        {
            // A rim: a light one along the top for plaster, a dark one along the
            // bottom for the rest.
            float rim = MathF.Max(1, box.Size.Y * 0.08f);
            // The rim is 8% of the height but never thinner than one unit.
            canvas.DrawRect(kind == "plaster"
                    ? new Rect2(box.Position, new Vector2(box.Size.X, rim))
                    : new Rect2(box.Position + new Vector2(0, box.Size.Y - rim), new Vector2(box.Size.X, rim)),
                kind == "plaster" ? stone.Lightened(0.25f) : stone.Darkened(0.25f));
        }
        // A one-pixel dark outline, unfilled, drawn after the fill and rim so it stays visible.
        canvas.DrawRect(box, stone.Darkened(0.45f), false, 1);
        // Shrinks each side by 10% of the height. A 40×30 box becomes 34×24 at an offset of (3,
        // 3).
        var inner = box.Grow(-box.Size.Y * 0.1f);
        // An empty mould shows a plain well; otherwise the piece it casts is drawn.
        if (casts is null)
        {
            // A plain well 80% wide and 44% high, inset 10% and 28%, so it is centred vertically
            // in the inner box.
            canvas.DrawRect(new Rect2(inner.Position + inner.Size * new Vector2(0.1f, 0.28f),
                inner.Size * new Vector2(0.8f, 0.44f)), cavity);
            return;
        }
        // The casting box is square, sized to the smaller of the inner width and 1.25 times the
        // inner height. For a 34×24 inner box that is min(34, 30) = 30, giving u = 3.
        float casting = MathF.Min(inner.Size.X, inner.Size.Y * 1.25f);
        float u = casting / 10f;
        // Moves the origin so the square casting box is centred in the inner box, letting the
        // helpers draw in their own 0–10u coordinates.
        canvas.DrawSetTransform(inner.GetCenter() - new Vector2(casting / 2, casting / 2), 0, null);
        // A fastening matches when the cast key starts with its key plus an underscore, compared
        // ordinally, so a key beginning "rivet_" matches "rivet". The first match in registry
        // order wins.
        var fastening = items.Fastenings.FirstOrDefault(f => casts.StartsWith(f.Key + "_", StringComparison.Ordinal));
        // The cavity colour is passed for every shade, so the casting reads as a single-tone
        // hollow.
        if (fastening is not null) DrawFastening(canvas, fastening.Key, cavity, cavity, u);
        else DrawPart(canvas, OutlineCache.ShapeKeyOf(casts), cavity, cavity, cavity, u, new Vector2(casting / 2, casting / 2));
        // Resets the transform so later drawing on the same canvas is not offset.
        canvas.DrawSetTransform(Vector2.Zero);
    }

    /// <summary>
    /// Returns the fractional part of a scaled sine, which always lies in [0, 1). It is
    /// deterministic, so the speckles land in the same places on every redraw.
    /// </summary>
    private static float Seeded(int n) { var s = Math.Sin(n * 91.7) * 43758.5453; return (float)(s - Math.Floor(s)); }

    /// <summary>One part's silhouette, in the same 10-unit box tools are
    /// drawn in.</summary>
    private static void DrawPart(CanvasItem canvas, string shape, Color colour, Color dark, Color light, float u, Vector2 c)
    {
        // The parameter c is the box centre, used by the round shapes. Any shape key not listed
        // falls to a plain 6×6 square.
        switch (shape)
        {
            case "plank":
                canvas.DrawRect(new Rect2(u, 4 * u, 8 * u, 2 * u), colour);
                canvas.DrawLine(new Vector2(1.5f, 4.8f) * u, new Vector2(8.5f, 4.8f) * u, dark, 1);
                break;
            case "beam":
                canvas.DrawRect(new Rect2(u, 3.5f * u, 8 * u, 3 * u), colour);
                canvas.DrawRect(new Rect2(u, 3.5f * u, 8 * u, 0.8f * u), light);
                break;
            case "rod":
                canvas.DrawLine(new Vector2(2, 8) * u, new Vector2(8, 2) * u, colour, 1.1f * u);
                break;
            case "sheet":
                canvas.DrawRect(new Rect2(2 * u, 2 * u, 6 * u, 6 * u), colour);
                canvas.DrawRect(new Rect2(2 * u, 2 * u, 6 * u, 6 * u), light, false, 1.5f);
                break;
            case "wheel":
                canvas.DrawCircle(c, 3.8f * u, dark);
                canvas.DrawCircle(c, 3f * u, colour);
                // Four lines through the centre at 45° steps give eight spoke ends.
                for (int i = 0; i < 4; i++)
                {
                    var a = i * MathF.PI / 4;
                    var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 3 * u;
                    canvas.DrawLine(c - d, c + d, dark, 0.5f * u);
                }
                canvas.DrawCircle(c, 0.9f * u, light);
                break;
            case "handle":
                canvas.DrawLine(new Vector2(2, 8) * u, new Vector2(7, 3) * u, colour, 1.2f * u);
                canvas.DrawLine(new Vector2(7, 3) * u, new Vector2(8.5f, 3) * u, dark, 1.4f * u);
                break;
            case "peg":
                canvas.DrawRect(new Rect2(4 * u, 2.5f * u, 2 * u, 5 * u), colour);
                canvas.DrawRect(new Rect2(3.5f * u, 2 * u, 3 * u, u), light);
                break;

            // Tool and weapon heads.
            case "pick_head":
            // The head arc is centred 3.6u below the given point and spans −150° to −30°. In
            // Godot's y-down space that is the upper part of the circle.
            case "stone_pick_head":
                DrawPickHead(canvas, new Vector2(5, 7) * u, colour, light, u); break;
            case "shovel_blade": DrawShovelBlade(canvas, new Vector2(5, 2.5f) * u, colour, light, u); break;
            case "blade":
                canvas.DrawLine(new Vector2(2, 8) * u, new Vector2(8.5f, 1.5f) * u, colour, 0.9f * u);
                canvas.DrawLine(new Vector2(2, 8) * u, new Vector2(8.5f, 1.5f) * u, light, 0.25f * u);
                break;
            case "axe_head":
                canvas.DrawColoredPolygon(new[]
                {
                    new Vector2(2, 4) * u, new Vector2(6, 4.3f) * u, new Vector2(8.5f, 2.2f) * u,
                    new Vector2(8.5f, 7.8f) * u, new Vector2(6, 5.7f) * u, new Vector2(2, 6) * u,
                }, colour);
                canvas.DrawLine(new Vector2(8.5f, 2.2f) * u, new Vector2(8.5f, 7.8f) * u, light, 0.4f * u);
                break;
            case "mace_head":
                canvas.DrawCircle(c, 2.6f * u, colour);
                // Six spikes at 60° steps, drawn over the ball and under the highlight.
                for (int i = 0; i < 6; i++)
                {
                    var a = i * MathF.PI / 3;
                    canvas.DrawLine(c, c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 3.6f * u, dark, 0.7f * u);
                }
                canvas.DrawCircle(c, 1.2f * u, light);
                break;
            case "spear_point":
                canvas.DrawColoredPolygon(new[]
                {
                    new Vector2(5, 1) * u, new Vector2(6.6f, 5.5f) * u, new Vector2(5, 9) * u,
                    new Vector2(3.4f, 5.5f) * u,
                }, colour);
                canvas.DrawLine(new Vector2(5, 1.5f) * u, new Vector2(5, 8.5f) * u, light, 0.3f * u);
                break;
            case "shaft":
                canvas.DrawLine(new Vector2(1, 9) * u, new Vector2(9, 1) * u, colour, 0.9f * u);
                break;

            // Stone-work and armour parts.
            case "chopper":
                canvas.DrawColoredPolygon(new[]
                {
                    new Vector2(1.5f, 4.5f) * u, new Vector2(3, 2.2f) * u, new Vector2(6.5f, 2) * u,
                    new Vector2(8.8f, 3.8f) * u, new Vector2(8.8f, 6.6f) * u, new Vector2(6.5f, 8.2f) * u,
                    new Vector2(3, 8) * u, new Vector2(1.5f, 6) * u,
                }, colour);
                canvas.DrawCircle(new Vector2(6.9f, 4.1f) * u, 0.9f * u, dark);
                canvas.DrawCircle(new Vector2(6.9f, 6.3f) * u, 0.8f * u, dark);
                canvas.DrawLine(new Vector2(8.8f, 3.8f) * u, new Vector2(8.8f, 6.6f) * u, light, 0.4f * u);
                break;
            case "flake":
                canvas.DrawColoredPolygon(new[]
                {
                    new Vector2(2, 6.5f) * u, new Vector2(4, 3) * u, new Vector2(8.5f, 2.5f) * u, new Vector2(7.5f, 7) * u,
                }, colour);
                canvas.DrawLine(new Vector2(8.5f, 2.5f) * u, new Vector2(7.5f, 7) * u, light, 0.35f * u);
                break;
            case "point":
                canvas.DrawColoredPolygon(new[]
                {
                    new Vector2(5, 1) * u, new Vector2(6.4f, 5.5f) * u, new Vector2(5.6f, 8.8f) * u,
                    new Vector2(4.4f, 8.8f) * u, new Vector2(3.6f, 5.5f) * u,
                }, colour);
                canvas.DrawLine(new Vector2(5, 1.5f) * u, new Vector2(5, 8.3f) * u, light, 0.25f * u);
                break;
            case "haft":
                canvas.DrawLine(new Vector2(1.2f, 8.8f) * u, new Vector2(8.8f, 1.2f) * u, colour, 1.1f * u);
                canvas.DrawLine(new Vector2(7.6f, 2.4f) * u, new Vector2(8.8f, 1.2f) * u, dark, 1.1f * u);
                break;
            case "helmet":
                canvas.DrawColoredPolygon(new[]
                {
                    new Vector2(2, 7) * u, new Vector2(2.4f, 4) * u, new Vector2(5, 2) * u,
                    new Vector2(7.6f, 4) * u, new Vector2(8, 7) * u,
                }, colour);
                canvas.DrawRect(new Rect2(2 * u, 6.6f * u, 6 * u, 0.9f * u), dark);
                break;
            case "breastplate":
                canvas.DrawColoredPolygon(new[]
                {
                    new Vector2(2, 2) * u, new Vector2(4, 2.6f) * u, new Vector2(6, 2.6f) * u,
                    new Vector2(8, 2) * u, new Vector2(7.4f, 8.5f) * u, new Vector2(2.6f, 8.5f) * u,
                }, colour);
                canvas.DrawLine(new Vector2(5, 3) * u, new Vector2(5, 8) * u, light, 0.3f * u);
                break;
            case "leg_plates":
                canvas.DrawRect(new Rect2(2.6f * u, 1.5f * u, 2 * u, 7 * u), colour);
                canvas.DrawRect(new Rect2(5.4f * u, 1.5f * u, 2 * u, 7 * u), colour);
                canvas.DrawLine(new Vector2(2.6f, 5) * u, new Vector2(7.4f, 5) * u, dark, 0.4f * u);
                break;
            case "boots":
                canvas.DrawColoredPolygon(new[]
                {
                    new Vector2(2, 2) * u, new Vector2(4.5f, 2) * u, new Vector2(4.5f, 6) * u,
                    new Vector2(8.5f, 6.5f) * u, new Vector2(8.5f, 8.5f) * u, new Vector2(2, 8.5f) * u,
                }, colour);
                canvas.DrawLine(new Vector2(2, 8.3f) * u, new Vector2(8.5f, 8.3f) * u, dark, 0.4f * u);
                break;
            case "gauntlets":
                canvas.DrawRect(new Rect2(3 * u, 4.5f * u, 4 * u, 4 * u), colour);
                // Four fingers, each 8% lighter than the one before, so they read as separate.
                for (int i = 0; i < 4; i++)
                    canvas.DrawRect(new Rect2((3 + i) * u, 1.8f * u, 0.8f * u, 2.9f * u), colour.Lightened(0.08f * i));
                break;

            default:
                canvas.DrawRect(new Rect2(2 * u, 2 * u, 6 * u, 6 * u), colour);
                break;
        }
    }

    /// <summary>A tool: its handle in the handle material's colour, its head in
    /// the metal's.</summary>
    private void DrawTool(ItemType type, Color head, float u)
    {
        // The handle colour comes from HandleOf through ColorOf when a client is known. The head
        // shade is a neutral grey when the tool has no MadeOf, and only the hammer and knife use
        // it; the pick and shovel draw with the given head colour.
        var handle = type.HandleOf is { } hk && _client is not null ? ColorOf(_client, hk) : Metals["wood"];
        var headBright = type.MadeOf is null ? new Color("#8C8C94") : head;
        // Any Tool value not listed is drawn as a knife.
        switch (type.Tool)
        {
            case "pick":
                DrawLine(new Vector2(2.5f, 8.8f) * u, new Vector2(6.2f, 2.6f) * u, handle, 0.9f * u);
                DrawPickHead(this, new Vector2(6.2f, 6.2f) * u, head, head.Lightened(0.3f), u);
                break;
            case "shovel":
                DrawLine(new Vector2(5, 0.8f) * u, new Vector2(5, 5.4f) * u, handle, 0.8f * u);
                DrawLine(new Vector2(4, 0.9f) * u, new Vector2(6, 0.9f) * u, handle, 0.7f * u);
                DrawShovelBlade(this, new Vector2(5, 5) * u, head, head.Lightened(0.3f), u);
                break;
            case "spectrometer":
                // A hand instrument: metal body, dark optics, four coloured lines
                // of different heights.
                var body = new Rect2(2.4f * u, 1.8f * u, 5.2f * u, 6.6f * u);
                DrawRect(body, new Color("#3a3833"));
                DrawRect(body, new Color("#56524a"), false, 1);
                DrawRect(new Rect2(3 * u, 2.5f * u, 4 * u, 2.6f * u), new Color("#0b0d0e"));
                // Each entry is an x position, a height in units and a colour. The lines rise from
                // the baseline at 4.9u, and their width never drops below one pixel.
                var peaks = new (float x, float h, string colour)[]
                {
                    (3.7f, 1.4f, "#8f7dd6"), (4.6f, 2f, "#7fd06a"), (5.3f, 1.1f, "#e0d257"), (6.2f, 1.6f, "#e0644e"),
                };
                foreach (var (x, h, colour) in peaks)
                    DrawLine(new Vector2(x * u, 4.9f * u), new Vector2(x * u, (4.9f - h) * u), new Color(colour), Math.Max(1, 0.25f * u));
                DrawCircle(new Vector2(4, 6.6f) * u, 0.5f * u, new Color("#56524a"));
                DrawCircle(new Vector2(6, 6.6f) * u, 0.5f * u, new Color("#3a3f48"));
                break;
            case "hammer":
                DrawLine(new Vector2(2.5f, 8.5f) * u, new Vector2(6.3f, 3.6f) * u, handle, 0.9f * u);
                DrawColoredPolygon(new[]
                {
                    new Vector2(4.3f, 1.6f) * u, new Vector2(6.1f, 0.9f) * u, new Vector2(8.6f, 4.1f) * u, new Vector2(6.8f, 4.9f) * u,
                }, headBright);
                DrawLine(new Vector2(6.8f, 4.9f) * u, new Vector2(8.6f, 4.1f) * u, headBright.Lightened(0.3f), 0.4f * u);
                break;
            default:    // knife
                DrawLine(new Vector2(2.5f, 1.3f) * u, new Vector2(7.5f, 1.3f) * u, handle, 0.9f * u);
                DrawLine(new Vector2(5, 1.3f) * u, new Vector2(5, 9) * u, headBright, 0.5f * u);
                // Four hatch strokes along the blade, 0.9u apart, each rising 0.6u to the right.
                for (int i = 0; i < 4; i++)
                    DrawLine(new Vector2(3.8f, (5.2f + 0.9f * i)) * u, new Vector2(6.2f, (5.2f + 0.9f * i) - 0.6f) * u,
                        headBright.Lightened(0.25f), 0.35f * u);
                break;
        }
    }

    /// <summary>A weapon: hilt in the handle material's colour, the head in its
    /// metal's colour.</summary>
    private void DrawWeapon(ItemType type, Color head, float u)
    {
        // Resolves the hilt colour the same way DrawTool resolves handles, falling back to the
        // wood swatch without a client.
        var hilt = type.HandleOf is { } hk && _client is not null ? ColorOf(_client, hk) : Metals["wood"];
        var bright = head.Lightened(0.3f);
        // Any Weapon value not listed is drawn as a dagger.
        switch (type.Weapon)
        {
            case "sword":
                // The blade is drawn wide and then narrow in the lighter shade for an edge
                // highlight. The darker crossguard runs across it, and the hilt follows.
                DrawLine(new Vector2(4.2f, 5.8f) * u, new Vector2(8.8f, 1.2f) * u, head, 0.9f * u);
                DrawLine(new Vector2(4.2f, 5.8f) * u, new Vector2(8.8f, 1.2f) * u, bright, 0.25f * u);
                DrawLine(new Vector2(2.8f, 4.6f) * u, new Vector2(5.4f, 7.2f) * u, head.Darkened(0.3f), 0.6f * u);
                DrawLine(new Vector2(1.5f, 8.5f) * u, new Vector2(4.1f, 5.9f) * u, hilt, 0.8f * u);
                break;
            case "axe":
                DrawLine(new Vector2(2.5f, 9) * u, new Vector2(6, 1.5f) * u, hilt, 0.8f * u);
                DrawColoredPolygon(new[]
                {
                    new Vector2(5, 2.2f) * u, new Vector2(8.8f, 1) * u, new Vector2(8.8f, 5.4f) * u, new Vector2(5.6f, 4) * u,
                }, head);
                DrawLine(new Vector2(8.8f, 1) * u, new Vector2(8.8f, 5.4f) * u, bright, 0.35f * u);
                break;
            case "mace":
                DrawLine(new Vector2(2.5f, 9) * u, new Vector2(6, 3.5f) * u, hilt, 0.8f * u);
                DrawCircle(new Vector2(6.6f, 2.6f) * u, 1.9f * u, head);
                DrawCircle(new Vector2(6.2f, 2.2f) * u, 0.6f * u, bright);
                break;
            default:    // dagger
                DrawLine(new Vector2(1, 9) * u, new Vector2(7, 3) * u, hilt, 0.6f * u);
                DrawColoredPolygon(new[]
                {
                    new Vector2(9, 1) * u, new Vector2(7.8f, 3.6f) * u, new Vector2(6.4f, 3.6f) * u, new Vector2(6.4f, 2.2f) * u,
                }, head);
                break;
        }
    }

    /// <summary>A fastening: wedge, pin, rivet, or wire wound in rings.</summary>
    private static void DrawFastening(CanvasItem canvas, string fastening, Color colour, Color light, float u)
    {
        // Any fastening key other than wedge, pin and rivet is drawn as wire.
        switch (fastening)
        {
            case "wedge":
                canvas.DrawColoredPolygon(new[]
                {
                    new Vector2(3, 2) * u, new Vector2(7, 2) * u, new Vector2(5.4f, 8.5f) * u, new Vector2(4.6f, 8.5f) * u,
                }, colour);
                canvas.DrawLine(new Vector2(3, 2) * u, new Vector2(7, 2) * u, light, 0.5f * u);
                break;
            case "pin":
                canvas.DrawRect(new Rect2(4.4f * u, 2.5f * u, 1.2f * u, 6 * u), colour);
                canvas.DrawRect(new Rect2(3.6f * u, 1.8f * u, 2.8f * u, 0.9f * u), light);
                break;
            case "rivet":
                canvas.DrawRect(new Rect2(4.3f * u, 3.5f * u, 1.4f * u, 5 * u), colour);
                canvas.DrawCircle(new Vector2(5, 3.4f) * u, 1.6f * u, light);
                // Drawn over the lower half of the round head, leaving a domed cap above the
                // shaft.
                canvas.DrawRect(new Rect2(3.2f * u, 3.4f * u, 3.6f * u, 1.7f * u), colour);
                break;
            default:    // wire: rings tightening round it
                // The wire uses its own fixed tan rather than the colours passed in.
                var wire = new Color("#B59A6A");
                // Three full-circle arcs at radii 1.6, 2.7 and 3.8u, alternating shades.
                for (int i = 0; i < 3; i++)
                    canvas.DrawArc(new Vector2(5, 5) * u, (1.6f + 1.1f * i) * u, 0, 6.2831855f, 18,
                        i % 2 == 0 ? wire : wire.Darkened(0.25f), 0.7f * u);
                canvas.DrawLine(new Vector2(7.6f, 6.4f) * u, new Vector2(9, 8.6f) * u, wire, 0.6f * u);
                break;
        }
    }

    private static void DrawPickHead(CanvasItem canvas, Vector2 top, Color colour, Color light, float u)
    {
        canvas.DrawArc(top + new Vector2(0, 3.6f) * u, 4.4f * u,
            Mathf.DegToRad(-150), Mathf.DegToRad(-30), 12, colour, 1.1f * u);
        // A thin highlight just outside the main arc, over its middle 60°.
        canvas.DrawArc(top + new Vector2(0, 3.6f) * u, 4.6f * u,
            Mathf.DegToRad(-120), Mathf.DegToRad(-60), 8, light, 0.3f * u);
    }

    private static void DrawShovelBlade(CanvasItem canvas, Vector2 neck, Color colour, Color light, float u)
    {
        // The blade hangs below the neck point, with its widest corners 3.4u down and its tip 4.6u
        // down.
        canvas.DrawColoredPolygon(new[]
        {
            neck + new Vector2(-2.2f, 0.4f) * u, neck + new Vector2(2.2f, 0.4f) * u,
            neck + new Vector2(2.4f, 3.4f) * u, neck + new Vector2(0, 4.6f) * u, neck + new Vector2(-2.4f, 3.4f) * u,
        }, colour);
        canvas.DrawLine(neck + new Vector2(-2.2f, 0.4f) * u, neck + new Vector2(2.2f, 0.4f) * u, light, 0.4f * u);
    }

    /// <summary>
    /// Without a Chains range the colour is black. Otherwise the range's midpoint picks a point
    /// between a light warm tone and near black.
    /// </summary>
    private static Color ColorFor(ItemType type)
    {
        // Light and warm for a low range, near black for a high one.
        if (type.Chains is not { } c) return Colors.Black;
        var low = new Color(0.05f, 0.04f, 0.03f, 1);
        var high = new Color(0.95f, 0.9f, 0.6f, 1);
        // The blend fraction is (midpoint − 5) / 30, clamped to 0–1. A range of 10–20 has midpoint
        // 15 and lands a third of the way toward dark. A midpoint of 5 or less is fully light, and
        // 35 or more is fully dark.
        return high.Lerp(low, Math.Clamp(((c.Min + c.Max) / 2f - 5f) / 30f, 0, 1));
    }
}
