/*
 * Draws a square item icon for the hangar views, either as a Godot control or through the static
 * Paint entry point onto any CanvasItem. Paint centres a square box in the given rect and
 * optionally fills a dark plate. It then asks Thumb for a texture: module thumbnail art first,
 * then category art at the item's IconKey path. Thumb caches each lookup, misses included, in
 * static tables shared by every instance, and records in IconFiles which items resolved to
 * category art so Paint can brighten only module art. With no texture, the Pen struct draws a
 * vector glyph chosen by item id or category, and a rarity triangle caps the plate's top-right
 * corner.
 */
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Content;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>Item icon: per-module thumbnail art, else the category art found as
/// res://assets/&lt;IconKey&gt;.png, else a pixel glyph keyed by item id.
/// One item one look, across assembly/cargo/shop/locker.</summary>
public partial class ItemIcon : Control
{
    /// <summary>
    /// Per-item texture cache, shared by all icons; a null value is stored for items with no art so
    /// later calls skip the ResourceLoader probes.
    /// </summary>
    static readonly Dictionary<string, Texture2D> Thumbs = new();
    /// <summary>
    /// Item ids whose cached texture came from category IconKey art rather than a module thumbnail;
    /// filled only by Thumb and read by Paint to pick the tint.
    /// </summary>
    static readonly HashSet<string> IconFiles = new();

    string _id = string.Empty;
    /// <summary>
    /// Changing the id queues a redraw because _Draw reads the field directly.
    /// </summary>
    public string ItemId { get => _id; set { _id = value; QueueRedraw(); } }
    /// <summary>
    /// When false, Paint skips both the dark backing rectangle and the rarity corner.
    /// </summary>
    public bool Plate = true;

    public ItemIcon()
    {
        // Ignore lets mouse events fall through to whatever control hosts the icon.
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = new Vector2(48, 48);
    }

    /// <summary>
    /// Paints over the control's whole rect; Paint itself squares and centres the drawing.
    /// </summary>
    public override void _Draw() => Paint(this, new Rect2(Vector2.Zero, Size), _id, Plate);

    public override void _Notification(int what)
    {
        // The drawn box depends on Size, so a resize must trigger a repaint.
        if (what == NotificationResized) QueueRedraw();
    }

    /// Per-module art first (thumbs named by the module's visual id), then the
    /// category IconKey art, THEN the glyph. Results are cached per item.
    public static Texture2D Thumb(string itemId)
    {
        // A cached entry, even null, ends the lookup, so art added to the project after the first
        // call for an id is not picked up.
        if (Thumbs.TryGetValue(itemId, out var t)) return t;
        var modId = EconItems.ModuleOf(itemId);
        // Items that map to no module skip the thumbnail step and go straight to category art.
        var modArt = modId != null
            ? $"res://assets/modules/thumbs/{GameAssets.VisualIdOf(modId)}.png"
            : null;
        // Exists is checked first so a missing thumbnail falls through to category art instead of
        // failing the load.
        t = modArt != null && ResourceLoader.Exists(modArt)
            ? ResourceLoader.Load<Texture2D>(modArt, cacheMode: ResourceLoader.CacheMode.Reuse)
            : null;
        if (t == null)
        {
            var key = EconItems.Def(itemId)?.IconKey;
            if (!string.IsNullOrEmpty(key) && ResourceLoader.Exists($"res://assets/{key}.png"))
            {
                t = ResourceLoader.Load<Texture2D>($"res://assets/{key}.png",
                    cacheMode: ResourceLoader.CacheMode.Reuse);
                // Only this branch marks the id as category art; module thumbnails are left out so
                // Paint brightens them.
                IconFiles.Add(itemId);
            }
        }
        // Stores the result, null included, so the glyph fallback is decided once per id.
        Thumbs[itemId] = t;
        return t;
    }

    /// <summary>Draws the item's art (or glyph) into r, with an optional plate and rarity corner.</summary>
    public static void Paint(CanvasItem ci, Rect2 r, string itemId, bool plate = true)
    {
        float s = Mathf.Min(r.Size.X, r.Size.Y);
        // Worked example: r at (0,0) sized 100x60 gives s = 60 and a box at (20,0) sized 60x60,
        // centred horizontally.
        var box = new Rect2(r.Position + (r.Size - new Vector2(s, s)) * 0.5f, new Vector2(s, s));
        // Computed up front even when no plate is drawn; only the rarity corner uses it.
        var rar = HangarData.RarityColor(EconItems.Rarity(itemId));
        if (plate) ci.DrawRect(box, new Color(0.03f, 0.07f, 0.12f, 0.55f));
        // Thumb must run before the IconFiles check below, since Thumb is what fills that set.
        var thumb = Thumb(itemId);
        // Textures are inset by 4% of s per side (2.4 px for s = 60) and glyphs by 10% (6 px); an
        // empty id with no texture draws nothing here.
        if (thumb != null)
        {
            // Category art (IconFiles) keeps its colours; module thumbs are brightened.
            ci.DrawTextureRect(thumb, box.Grow(-s * 0.04f), false,
                IconFiles.Contains(itemId) ? Colors.White : new Color(1.7f, 1.7f, 1.75f, 1f));
        }
        else if (itemId.Length > 0)
            new Pen(ci, box.Grow(-s * 0.1f)).Glyph(itemId);
        // The corner appears only with a plate and a rarity rank above zero.
        if (plate && EconItems.RarityRank(itemId) > 0)
        {
            // d is the leg length of the right-angled triangle in the box's top-right corner, 13.2
            // px when s = 60; it is filled with the rarity colour at 0.9 alpha.
            float d = s * 0.22f;
            ci.DrawColoredPolygon(new[]
            {
                box.Position + new Vector2(box.Size.X - d, 0), box.Position + new Vector2(box.Size.X, 0),
                box.Position + new Vector2(box.Size.X, d),
            }, rar with { A = 0.9f });
        }
    }

    /// <summary>Per-item pixel art — extruded polygons with edge lining,
    /// top-lit gradients and readable silhouettes.</summary>
    readonly partial struct Pen(CanvasItem ci, Rect2 box)
    {
        /// <summary>
        /// Feeds each consecutive x,y pair through P; a trailing odd value is dropped by the
        /// integer division.
        /// </summary>
        Vector2[] Pts(params float[] xy)
        {
            var pts = new Vector2[xy.Length / 2];
            for (int i = 0; i < pts.Length; i++) pts[i] = P(xy[2 * i], xy[2 * i + 1]);
            return pts;
        }

        /// Top-lit fill + darker face edges.
        void Poly(Color c, params float[] xy)
        {
            var pts = Pts(xy);
            float y0 = pts.Min(v => v.Y), y1 = pts.Max(v => v.Y);
            // Each vertex is coloured by its height: t = (y - y0) / span runs from 0 at the top
            // vertex (lightened 28%) to 1 at the bottom (darkened 35%), and DrawPolygon blends
            // between vertices. The span is clamped to at least 1, so a flat polygon gets t = 0
            // rather than a division by zero.
            var cols = pts.Select(v => c.Lightened(0.28f).Lerp(c.Darkened(0.35f), (v.Y - y0) / Mathf.Max(1f, y1 - y0))).ToArray();
            ci.DrawPolygon(pts, cols);
            // The outline repeats the first point to close the loop and is drawn lighter than the
            // fill.
            ci.DrawPolyline([.. pts, pts[0]], c.Lightened(0.55f), W, true);
        }

        /// <summary>
        /// Stroke width is the per-call factor w times W, so 1.6 draws twice as thick as 0.8.
        /// </summary>
        void Line(Color c, float w, params float[] xy) =>
            ci.DrawPolyline(Pts(xy), c, W * w, true);

        void Ellipse(Color fill, Color line, float cx, float cy, float rx, float ry)
        {
            // A 28-point polygon approximates the ellipse.
            var pts = new Vector2[28];
            for (int i = 0; i < pts.Length; i++)
            {
                float a = Mathf.Tau * i / pts.Length;
                pts[i] = P(cx + rx * Mathf.Cos(a), cy + ry * Mathf.Sin(a));
            }
            // A fill with zero alpha, such as the default Color passed in Atom, draws only the
            // outline.
            if (fill.A > 0) ci.DrawColoredPolygon(pts, fill);
            ci.DrawPolyline([.. pts, pts[0]], line, W, true);
        }

        public void Glyph(string id)
        {
            // Looked up before the switch but used only by the default branch.
            var cat = EconItems.Def(id)?.Category;
            // Named ids get hand-picked shapes and colours; any other id falls back by category,
            // and an id with no definition or an unlisted category draws a plain square.
            switch (id)
            {
                case "ore_iron": Rock(new("8c7f74"), new("b0603c")); return;
                case "ore_copper": Rock(new("9a6a48"), new("e08a4a")); return;
                case "ore_titanium": Rock(new("74849a"), new("bcd0e8")); return;
                case "ice_chunk": Rock(new("cfeeff"), new("ffffff")); return;
                case "void_crystal": Crystal(new("9a7bff"), 3); return;
                case "exotic_isotope": Atom(new("6dffb0")); return;
                case "steel_plate": Plates(new("9aa8b8")); return;
                case "titanium_alloy": Plates(new("8fb7e0")); return;
                case "copper_wire": Spool(new("e0905a")); return;
                case "polymer": Roll(new("d8e0e8")); return;
                case "electronics": Chip(new("4fb08a"), false); return;
                case "salvage_damaged_electronics": Chip(new("6f8a74"), true); return;
                case "power_cell": Cell(new("5fd0ff")); return;
                case "jump_fuel_cell": Cell(new("b48cff")); return;
                case "coolant": Canister(new("58b8ff")); return;
                case "superconductor": Ring(new("e0b050")); return;
                case "salvage_drive_coil": Ring(new("a08060")); return;
                case "fusion_core": Core(new("ffb347")); return;
                case "quantum_lattice": Lattice(new("c08cff")); return;
                case "bio_resin": Blob(new("8ad06a")); return;
                case "axiom_logic_core": Hex(new("6ad0ff")); return;
                case "ammo_autocannon": Bullets(new("e0b050"), 3); return;
                case "ammo_pd_flak": Flak(new("c8a060")); return;
                case "ammo_heavy_shell": Bullets(new("d08a40"), 1); return;
                case "missile_standard": Missile(new("d0d8e0")); return;
                case "repair_kit": Kit(new("57d18a")); return;
                case "salvage_hull_fragment": Fragment(new("7d8a96")); return;
                case "salvage_axiom_chassis": Fragment(new("7ab0d8")); return;
                case "salvage_vesper_carapace": Carapace(new("8aa860")); return;
                case "salvage_corsair_data": Shard(new("ff7a5a")); return;
                case "salvage_blackbox": BlackBox(); return;
                default:
                    if (cat == ItemCategory.Ore) Rock(new("8c8c8c"), new("c0c0c0"));
                    else if (cat == ItemCategory.Material) Plates(new("9aa8b8"));
                    else if (cat == ItemCategory.Ammo) Bullets(new("e0b050"), 2);
                    else if (cat == ItemCategory.Consumable) Kit(new("57d18a"));
                    else if (cat == ItemCategory.Salvage) Fragment(new("7d8a96"));
                    else Poly(new("6f9bff"), .2f,.2f, .8f,.2f, .8f,.8f, .2f,.8f);
                    return;
            }
        }

        /// <summary>
        /// Irregular seven-sided outline, lighter facet edges meeting at (0.45, 0.45), and two
        /// thicker vein strokes in the second colour.
        /// </summary>
        void Rock(Color c, Color vein)
        {
            Poly(c, .12f,.55f, .25f,.22f, .55f,.1f, .85f,.3f, .92f,.62f, .68f,.9f, .3f,.88f);
            Line(c.Lightened(.45f), .8f, .25f,.22f, .45f,.45f, .85f,.3f);
            Line(c.Lightened(.45f), .8f, .45f,.45f, .68f,.9f);
            Line(c.Lightened(.3f), .8f, .45f,.45f, .12f,.55f);
            Line(vein, 1.6f, .55f,.2f, .62f,.32f, .58f,.42f);
            Line(vein, 1.6f, .3f,.62f, .4f,.7f, .38f,.8f);
        }

        void Crystal(Color c, int n)
        {
            // Each tuple is a prism's left x, right x and peak y; n = 3 draws three prisms, any
            // other n two.
            var xs = n == 3 ? new[] { (.18f, .38f, .32f), (.38f, .62f, .12f), (.62f, .82f, .28f) }
                            : new[] { (.22f, .48f, .25f), (.46f, .78f, .14f) };
            foreach (var (l, r, t) in xs)
            {
                float c2 = (l + r) / 2;
                // Pentagon with a pointed top: the sides rise to t + 0.12 and meet at the centre
                // c2 at height t.
                Poly(c, l,.88f, l,t+.12f, c2,t, r,t+.12f, r,.88f);
                Line(c.Lightened(.6f), .8f, c2,t, c2,.88f); // facet edge
            }
        }

        void Atom(Color c)
        {
            Circle(c, .5f, .5f, .12f);
            Ellipse(default, c.Lightened(.3f), .5f, .5f, .4f, .14f);
            Line(c.Lightened(.3f), 1f, .22f,.2f, .78f,.8f);
            Line(c.Lightened(.3f), 1f, .22f,.8f, .78f,.2f);
            Circle(c, .86f, .5f, .05f);
        }

        void Plates(Color c)
        {
            // Drawn from the bottom plate (i = 2, b = 0.62) up to the top one (b = 0.30), so each
            // higher plate overlaps the one below; lower plates are darkened more.
            for (int i = 2; i >= 0; i--)
            {
                float b = .3f + i * .16f;
                // Top face, front face and right side face of one plate, each darker than the last
                // to suggest top lighting.
                Poly(c.Darkened(i * .08f), .1f,b+.12f, .38f,b, .9f,b, .62f,b+.12f);
                Poly(c.Darkened(.35f + i * .05f), .1f,b+.12f, .62f,b+.12f, .62f,b+.2f, .1f,b+.2f);
                Poly(c.Darkened(.5f), .62f,b+.12f, .9f,b, .9f,b+.08f, .62f,b+.2f);
            }
        }

        void Spool(Color c)
        {
            Poly(new("4a5868"), .18f,.2f, .82f,.2f, .82f,.3f, .18f,.3f);
            Poly(new("4a5868"), .18f,.7f, .82f,.7f, .82f,.8f, .18f,.8f);
            Poly(c, .26f,.3f, .74f,.3f, .74f,.7f, .26f,.7f);
            // Six winding lines from y ≈ 0.357 to 0.642, inside the 0.3–0.7 body between the two
            // flanges.
            for (int i = 1; i < 7; i++)
            {
                float y = .30f + i * .057f;
                Line(c.Darkened(.35f), .8f, .26f,y, .74f,y);
            }
            Line(c.Lightened(.3f), 1.4f, .74f,.5f, .88f,.56f, .9f,.7f); // free end
        }

        void Roll(Color c)
        {
            Poly(c.Darkened(.15f), .12f,.62f, .8f,.62f, .88f,.86f, .2f,.86f);
            Poly(c, .12f,.3f, .7f,.3f, .7f,.62f, .12f,.62f);
            Ellipse(c.Lightened(.2f), c.Lightened(.6f), .7f, .46f, .08f, .16f);
            // A smaller dark ellipse inside the lighter end cap forms the roll's hollow core.
            Ellipse(c.Darkened(.4f), c.Lightened(.4f), .7f, .46f, .03f, .06f);
        }

        void Chip(Color c, bool cracked)
        {
            // Four pins per side at 0.30, 0.43, 0.56 and 0.69, drawn before the body so it covers
            // their inner ends.
            for (int i = 0; i < 4; i++)
            {
                float p = .3f + i * .13f;
                Line(new("b8c4d0"), 1.2f, p,.08f, p,.2f); Line(new("b8c4d0"), 1.2f, p,.8f, p,.92f);
                Line(new("b8c4d0"), 1.2f, .08f,p, .2f,p); Line(new("b8c4d0"), 1.2f, .8f,p, .92f,p);
            }
            Poly(c.Darkened(.4f), .2f,.2f, .8f,.2f, .8f,.8f, .2f,.8f);
            Poly(c, .34f,.34f, .66f,.34f, .66f,.66f, .34f,.66f);
            if (cracked)
                Line(new("ffb347"), 1.4f, .24f,.3f, .44f,.48f, .38f,.58f, .6f,.78f);
        }

        void Cell(Color c)
        {
            Poly(new("8a96a4"), .4f,.1f, .6f,.1f, .6f,.18f, .4f,.18f);
            Poly(new("2a3a4c"), .28f,.18f, .72f,.18f, .72f,.9f, .28f,.9f);
            for (int i = 0; i < 4; i++)
            {
                // Four charge bars stacked upward from y = 0.74 to 0.32, each 10% darker than the
                // one below it.
                float y = .74f - i * .14f;
                Poly(c.Darkened(i * .1f), .34f,y, .66f,y, .66f,y+.1f, .34f,y+.1f);
            }
        }

        void Canister(Color c)
        {
            Poly(new("8a96a4"), .38f,.1f, .62f,.1f, .62f,.2f, .38f,.2f);
            // Body with chamfered top corners, darkened so the light window drawn next stands out.
            Poly(c.Darkened(.2f), .24f,.24f, .32f,.2f, .68f,.2f, .76f,.24f, .76f,.88f, .24f,.88f);
            Poly(new("e8f6ff"), .5f,.38f, .62f,.58f, .58f,.68f, .42f,.68f, .38f,.58f); // window
        }

        void Ring(Color c)
        {
            Ellipse(c.Darkened(.35f), c.Lightened(.4f), .5f, .56f, .4f, .28f);
            // The inner ellipse is filled with the plate colour at full alpha so it reads as the
            // ring's hole.
            Ellipse(new(0.03f, 0.07f, 0.12f), c.Lightened(.4f), .5f, .52f, .2f, .12f);
            // Gold windings on the outer edge (torus read).
            for (int i = 0; i < 9; i++)
            {
                // Nine angles spread evenly from 0.1π to 0.9π; with positive sine and Godot's
                // downward y, the windings sit along the ring's lower front edge.
                float a = Mathf.Pi * (0.1f + 0.8f * i / 8f);
                float wx = .5f + .3f * Mathf.Cos(a), wy = .6f + .2f * Mathf.Sin(a);
                Line(c.Lightened(.2f), 1.2f, wx, wy - .06f, wx, wy + .06f);
            }
        }

        void Lattice(Color c)
        {
            Poly(c.Darkened(.5f), .5f,.1f, .88f,.3f, .88f,.72f, .5f,.92f, .12f,.72f, .12f,.3f);
            Line(c.Lightened(.4f), 1f, .12f,.3f, .5f,.5f, .88f,.3f); // crystal facet
            Line(c.Lightened(.4f), 1f, .5f,.5f, .5f,.92f);
            Line(c, .8f, .31f,.2f, .69f,.4f); Line(c, .8f, .69f,.2f, .31f,.4f);
            Line(c, .8f, .31f,.4f, .31f,.82f); Line(c, .8f, .69f,.4f, .69f,.82f);
        }

        void Bullets(Color c, int n)
        {
            float w = n == 1 ? .30f : .20f, gap = .06f;
            // Example n = 3: w = 0.20 and total width 3 × 0.20 + 2 × 0.06 = 0.72, so x0 = 0.14 and
            // the bullets span 0.14–0.34, 0.40–0.60 and 0.66–0.86. For n = 1, w = 0.30 and x0 =
            // 0.35.
            float x0 = .5f - (n * w + (n - 1) * gap) / 2;
            for (int i = 0; i < n; i++)
            {
                float l = x0 + i * (w + gap), r = l + w, cx = (l + r) / 2;
                // Tip triangle first, then the casing below it, then a darker band near the base.
                Poly(new("c0c8d0"), l,.36f, cx,.1f, r,.36f);
                Poly(c, l,.36f, r,.36f, r,.86f, l,.86f);
                Line(c.Darkened(.5f), 1f, l,.78f, r,.78f);
            }
        }

        void Flak(Color c)
        {
            Poly(c, .28f,.3f, .72f,.3f, .72f,.88f, .28f,.88f);
            Line(c.Darkened(.5f), 1f, .28f,.44f, .72f,.44f);
            for (int i = 0; i < 7; i++) // burst rays
            {
                // Seven angles from 1.1π to 1.9π have negative sine, so the rays fan upward around
                // (0.5, 0.24), each running from radius 0.1 to 0.2.
                float a = Mathf.Pi * (1.1f + 0.8f * i / 6f);
                Line(new("ffd27a"), 1.2f, .5f + .1f * Mathf.Cos(a), .24f + .1f * Mathf.Sin(a),
                    .5f + .2f * Mathf.Cos(a), .24f + .2f * Mathf.Sin(a));
            }
        }

        void Missile(Color c)
        {
            Poly(c, .38f,.26f, .5f,.06f, .62f,.26f, .62f,.78f, .38f,.78f);
            Poly(new("e5484d"), .38f,.26f, .62f,.26f, .62f,.32f, .38f,.32f);
            Poly(c.Darkened(.3f), .38f,.62f, .22f,.9f, .38f,.84f);
            Poly(c.Darkened(.3f), .62f,.62f, .78f,.9f, .62f,.84f);
            // Exhaust flame below the body's base at y = 0.78.
            Poly(new("ffb347"), .44f, .8f, .56f, .8f, .5f, .95f);
        }

        void Kit(Color c)
        {
            Line(new("b8c4d0"), 1.6f, .38f,.24f, .38f,.14f, .62f,.14f, .62f,.24f);
            Poly(new("3a4a5c"), .12f,.24f, .88f,.24f, .88f,.86f, .12f,.86f);
            // Twelve-point cross drawn over the case.
            Poly(c, .44f,.36f, .56f,.36f, .56f,.5f, .7f,.5f, .7f,.62f, .56f,.62f,
                .56f,.76f, .44f,.76f, .44f,.62f, .3f,.62f, .3f,.5f, .44f,.5f);
        }

        void Carapace(Color c)
        {
            Poly(c, .1f,.74f, .2f,.36f, .5f,.14f, .8f,.36f, .9f,.74f, .5f,.86f);
            Line(c.Darkened(.4f), 1f, .2f,.56f, .5f,.42f, .8f,.56f);
            Line(c.Darkened(.4f), 1f, .24f,.7f, .5f,.62f, .76f,.7f);
            Line(c.Darkened(.4f), 1f, .5f,.14f, .5f,.86f);
        }

        void Shard(Color c)
        {
            Poly(c, .5f,.08f, .8f,.42f, .5f,.92f, .2f,.42f);
            Line(c.Lightened(.5f), .8f, .2f,.42f, .8f,.42f);
            Line(c.Lightened(.5f), .8f, .5f,.08f, .42f,.42f, .5f,.92f);
        }

        void BlackBox()
        {
            var shell = new Color("3a3f48");
            Poly(shell, .14f,.22f, .86f,.22f, .86f,.84f, .14f,.84f);
            // Band across the middle of the shell; the handle is a stroked line above the top
            // edge.
            Poly(new("f0a92e"), .14f,.44f, .86f,.44f, .86f,.56f, .14f,.56f);
            Line(new("c0c8d0"), 1.4f, .36f,.22f, .36f,.12f, .64f,.12f, .64f,.22f);
        }
    }
}
