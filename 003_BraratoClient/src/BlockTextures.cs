using System;
using Brarato.Core.World;
using Godot;
using Godot.Collections;

namespace Brarato.Client;

/// <summary>
/// Procedural block art, baked once at startup into a <c>Texture2DArray</c> the
/// world material samples. One 16x16 layer per block, generated in code rather
/// than shipped as image files. Most tiles are a grey tone the material tints,
/// with a few fixed colours where a block carries its own.
/// </summary>
public static class BlockTextures
{
    /// <summary>Edge length of every layer, in pixels.</summary>
    public const int Size = 16;

    public static Texture2DArray Build(BlockRegistry blocks)
    {
        // Layer index follows the order of blocks.All, and the piece textures take the indices
        // after the last block.
        var layers = new Array<Image>();
        foreach (BlockType type in blocks.All)
        {
            Image image = Image.CreateEmpty(Size, Size, false, Image.Format.Rgba8);
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                    image.SetPixel(x, y, Pixel(type, x, y));
            // Each layer carries its own mip chain, from 16x16 down to 1x1.
            image.GenerateMipmaps(false);
            layers.Add(image);
        }

        // The piece textures follow the block art as extra layers.
        foreach (Image image in PieceTextures.Pixel())
            layers.Add(image);

        var array = new Texture2DArray();
        // Godot builds the array only from images of equal size, format and mipmap state. The
        // piece textures must also be 16x16 Rgba8 with mipmaps.
        array.CreateFromImages(layers);
        return array;
    }

    private static Color Pixel(BlockType block, int x, int y)
    {
        static Color Grey(float value) => new(value, value, value, 1f);
        // Multiplying by this odd constant spreads consecutive ids across the uint range. Salts
        // added later give further independent streams for the same pixel.
        var p = new Params(x, y, block.Id * 2654435761u);

        switch (block.Key)
        {
            case "timber":
                // Longitudinal grain: each eight-row band is shaded like a
                // round log, with a light seam above and a dark one below.
                int band = p.Y % 8;
                if (band == 0) return Grey(0.66f + (p.Float() - 0.5f) * 0.06f);
                if (band == 7) return Grey(0.16f);
                // Band rows 1 to 6 map to along values of 1/12 to 11/12, so the sine never reaches
                // zero. The (1.05 - 0.3 * along) factor brightens the upper side. Band 3 gives
                // along ≈ 0.417, barrel ≈ 0.906 and a base tone of ≈ 0.58.
                float along = (band - 0.5f) / 6f;
                float barrel = MathF.Pow(MathF.Sin(along * MathF.PI), 0.6f) * (1.05f - 0.3f * along);
                // Hashing x / 4 holds one tone over four-pixel runs along each row, which is what
                // reads as grain.
                return Grey(0.2f + barrel * 0.42f + (Hash(p.X / 4, p.Y, p.Seed) - 0.5f) * 0.14f
                    + (p.Float() - 0.5f) * 0.06f);

            case "founders_timber":
            case "founders_gate":
            case "founders_gate_open":
                // The same banding as common timber, but flatter, crossed by a
                // dark bolt-strip with a rivet to each side of it.
                int square = p.Y / 8 == 0 ? 15 : 7;
                if (p.Y % 8 == 7 || p.X == square) return Grey(0.16f);
                // Rivets sit on row 3 of each band, two pixels either side of the strip. In the
                // top band they land at x = 13 and x = 1, the right one wrapping through % Size.
                // In the bottom band they land at 5 and 9.
                if (p.Y % 8 == 3 && (p.X == square - 2 || p.X == (square + 2) % Size)) return Grey(0.12f);
                return Grey(0.5f + (p.Y % 8 == 0 ? 0.06f : p.Y % 8 == 6 ? -0.07f : 0f)
                    + (Hash(p.X / 4, p.Y, p.Seed) - 0.5f) * 0.14f + (p.Float() - 0.5f) * 0.05f);

            case "hoist_plaque":
            case "conveyor_plaque":
            {
                // A plate with a rib along top and bottom, a few etched lines
                // on the right and the operation's mark on the left -- a ring
                // and shaft for the hoist, stepped teeth for the conveyor --
                // so the two read apart at a glance.
                bool frame = p.Y is 4 or 7 or 10 && p.X >= 7 && p.X <= 14 && Hash(p.X / 2, p.Y, p.Seed + 3) < 0.75f
                    && (p.Y != 10 || p.X <= 11);
                // The mark stays in columns 1 to 5, clear of the etched lines in 7 to 14. The hash
                // drops about a quarter of the two-pixel dashes in those lines, and row 10 stops
                // at x = 11.
                bool inField = p.X >= 1 && p.X <= 5;
                // The hoist mark is a ring of radius 1.6 and about 0.6 thick, centred on (3, 9),
                // with a shaft at x = 5 from row 3 to row 8. The conveyor's steps come from the
                // integer division by 2.
                bool drivenMark = block.Key == "hoist_plaque"
                    ? MathF.Abs(MathF.Sqrt((p.X - 3f) * (p.X - 3f) + (p.Y - 9f) * (p.Y - 9f)) - 1.6f) < 0.6f
                      || (p.X == 5 && p.Y is >= 3 and <= 8)
                    : p.Y == 13 - 2 * ((p.X - 1) / 2)
                      || (p.X is 3 or 5 && p.Y == 15 - p.X)
                      || MathF.Abs(p.Y - (10.5f - 1.5f * (p.X - 1))) < 0.75f;
                bool mark = inField && drivenMark;
                bool rib = p.Y is 1 or 14;
                return Grey(rib || frame || mark ? 0.32f : 0.54f + (p.Float() - 0.5f) * 0.03f);
            }
        }

        // These checks run before the second switch, so a trunk, cactus or foliage block is drawn
        // here even if its key is listed there. Keys in the first switch take precedence over all
        // of them.
        if (block.Trunk)
        {
            // Vertical bark planks, each with its own grain; roughly one
            // plank in four runs darker than its neighbours.
            float straight = Hash(p.X, 0, p.Seed) < 0.25f ? -0.18f : 0f;
            return Grey(0.5f + straight + (p.Float() - 0.5f) * 0.12f + (Hash(p.X, p.Y / 4, p.Seed + 7) - 0.5f) * 0.1f);
        }

        if (block.Key == "glass_cactus")
        {
            // Banded stalk: darker rings where the spines grow out.
            float band = p.X % 4 == 0 ? -0.15f : p.X % 4 == 2 ? 0.1f : 0f;
            return Grey(0.5f + band + (p.Float() - 0.5f) * 0.06f);
        }

        if (block.IsFoliage)
        {
            // Soft blobs of tone with an occasional coloured glint.
            float leaf = Smooth(p.X, p.Y, 4, p.Seed);
            float tone = 0.32f + leaf * 0.42f + (p.Float() - 0.5f) * 0.12f;
            // About 4% of leaf pixels glint. The tint comes from a separate salt, so it doesn't
            // depend on which pixel glints.
            if (p.Float(salt: 99) < 0.04f)
                return Glint(tone, p.Float(salt: 5));
            return Grey(tone);
        }

        switch (block.Key)
        {
            case "crystal_spire":
            case "kolm_crystals":
            case "imber_vein":
            case "quartz_vein":
            case "boron_crust":
            case "bitter_salt":
            case "quessa_crystals":
            case "bressim_gems":
            case "rock_salt":
            {
                // Faceted: diagonal bands of light with a bright edge on each
                // facet (imber's gold vein keeps its own colour).
                int facet = (p.X + p.Y) % 6;
                if (block.Key == "imber_vein" && p.Float(salt: 3) < 0.12f)
                    return new Color(0.95f, 0.8f, 0.3f);
                // Facet 0 is the bright edge at 0.45 + 0.25 = 0.70; the other facets step from
                // 0.48 to 0.60.
                return Grey(0.45f + facet * 0.03f + (facet == 0 ? 0.25f : 0f));
            }

            // A key ending in _ore lands here unless the first switch or the trunk, cactus or
            // foliage checks took it earlier.
            case not null when block.Key.EndsWith("_ore", StringComparison.Ordinal):
            case "coal":
            case "block13":
            case "olivine":
            case "fools_gold":
            case "velk_cubes":
            case "cave_crust":
            case "green_crust":
            case "rudane_nuggets":
            case "ostrel_needles":
            case "phosphate_rock":
            case "cinnabar":
            case "pipe_rock":
            case "drusk_nodules":
                // Rock with a sparse speckle, so a deposit reads as a thing
                // embedded in the rock rather than the rock itself.
                float fleck = p.Float(salt: 11);
                float grey = 0.5f + (p.Float() - 0.5f) * 0.18f;
                // Ten percent of pixels go bright and the next ten percent dark. They come from a
                // separate salt, so the specks don't follow the base noise.
                return Grey(fleck < 0.10f ? 0.85f : fleck < 0.20f ? 0.25f : grey);

            case "limestone":
            case "sandstone":
            case "limestone_rubble":
            case "sandstone_rubble":
            case "shale":
            case "shale_rubble":
            case "oily_sandstone":
            case "plaster_stone":
            case "graphite":
                // Stratified: every two rows share a tone.
                float bed = Hash(0, p.Y / 2, p.Seed) - 0.5f;
                // Hash(0, y / 2) ignores x, giving eight beds per tile, each within ±0.08 of mid
                // grey.
                return Grey(0.5f + bed * 0.16f + (p.Float() - 0.5f) * 0.06f);

            case "granite_like":
            case "granite_rubble":
                // Mottled: per-pixel tone jitter rather than bands, with dark
                // and light specks.
                float pick = p.Float();
                // Below 0.15 is a dark speck and above 0.88 a light one. In between, pick itself
                // sets a tone from about 0.465 to 0.54.
                return Grey(pick < 0.15f ? 0.25f : pick > 0.88f ? 0.8f : 0.5f + (pick - 0.5f) * 0.1f);

            case "basalt_like":
            case "basalt_rubble":
            case "vent_rock":
            case "molten_rock":
                // Cracked: rock with a few dark fractures. The vents also
                // carry bright streaks, molten rock more of them.
                float crackle = p.Float(salt: 21) < 0.06f ? -0.25f : 0f;
                bool heat = block.Key == "vent_rock" || block.Key == "molten_rock";
                float bright = block.Key == "molten_rock" ? 0.3f : 0.18f;
                // Hashing x / 2 makes two-pixel horizontal streaks, and y / 2 makes vertical ones.
                // Molten rock passes 30% of the first test, against 18% for the vents.
                float fracture = heat && (Hash(p.X / 2, p.Y, p.Seed) < bright || Hash(p.X, p.Y / 2, p.Seed + 1) < 0.12f)
                    ? 0.4f : 0f;
                return Grey(0.48f + crackle + fracture + (p.Float() - 0.5f) * 0.08f);

            // Cases that declare course and offset sit in their own braces. Without them the names
            // would clash with the paving, wall_stone and roof_tiles cases in the same switch
            // block.
            case "dry_stone":
            case "laid_basalt":
            case "deposit_box":
            case "laid_limestone":
            case "laid_sandstone":
            case "furnace":
            case "still":
            case "forge":
            case "mortar":
            case "flue":
            {
                // Dry-laid courses: four-pixel rows of stones eight pixels
                // wide, each course offset half a stone from the one below,
                // every seam dark.
                int course = p.Y / 4;
                int offset = course % 2 == 0 ? 0 : 4;
                // Vertical seams fall where (x + offset) % 8 == 7: at x = 7 and 15 on even courses
                // and at x = 3 and 11 on odd ones.
                bool mortar = p.Y % 4 == 3 || (p.X + offset) % 8 == 7;
                return Grey(mortar ? 0.30f : 0.52f + (Hash((p.X + offset) / 8, course, p.Seed) - 0.5f) * 0.14f);
            }

            // Rows where y % 5 == 4 (4, 9 and 14) are seams. Three-pixel hash runs vary the tone
            // along each board.
            case "bench":
            case "tool_bench":
            case "market_stall":
            case "tester":
            case "sluice":
            case "washing_table":
            case "chemistry_bench":
                // Planked: horizontal boards, each a little lighter or darker
                // than the last, with a dark seam between them.
                return Grey(p.Y % 5 == 4
                    ? 0.3f
                    : 0.5f + (Hash(p.X / 3, p.Y / 5, p.Seed) - 0.5f) * 0.1f + (p.Float() - 0.5f) * 0.06f);

            case "founders_stone":
            case "founders_dark_stone":
            case "deposit_box_casing":
                // Dressed ashlar: eight-pixel courses of tile-wide stones,
                // offset half a stone on alternate courses.
                int ashlar = p.Y / 8;
                int half = ashlar % 2 == 0 ? 0 : 8;
                // The bottom course's seam lands at x = 7, since (7 + 8) % 16 == 15. The stones on
                // either side take hash indices 0 and 1, so their tones differ.
                bool ashlarSeam = p.Y % 8 == 7 || (p.X + half) % 16 == 15;
                return Grey(ashlarSeam
                    ? 0.38f
                    : 0.53f + (Hash((p.X + half) / 16, ashlar, p.Seed) - 0.5f) * 0.10f + (p.Float() - 0.5f) * 0.03f);

            case "paving":
            {
                // Mortared flags: square stones offset by half a stone on
                // alternate rows, with dark seams.
                int course = p.Y / 8;
                int offset = course % 2 == 0 ? 0 : 4;
                bool seam = p.Y % 8 == 7 || (p.X + offset) % 8 == 7;
                return Grey(seam ? 0.3f : 0.52f + (Hash((p.X + offset) / 8, course, p.Seed) - 0.5f) * 0.12f
                    + (p.Float() - 0.5f) * 0.06f);
            }

            case "avenue_paving":
            {
                // One stone to the tile, bordered by a dark mortar line with
                // a lighter rim just inside it.
                int edge = Math.Min(Math.Min(p.X, 14 - p.X), Math.Min(p.Y, 14 - p.Y));
                // edge goes negative only on column or row 15, so each tile has a single mortar
                // line that meets its neighbour's rim at column 0. edge 0 marks the rim, and the
                // centre reaches 7.
                return Grey(edge < 0 ? 0.24f
                    : 0.50f + (edge == 0 ? 0.07f : 0f) + (Smooth(p.X, p.Y, 4, p.Seed) - 0.5f) * 0.12f
                    + (p.Float() - 0.5f) * 0.05f);
            }

            case "wall_stone":
            {
                // Quarried stone: rows of staggered blocks with dark mortar
                // joints.
                int course = p.Y / 8;
                int offset = course % 2 == 0 ? 0 : 8;
                int joint = (p.X + offset) % 16;
                int inner = p.Y % 8;
                // Joints sit on row 0 of each course, at x = 0 on the top course and at x = 8 on
                // the bottom one.
                if (joint == 0 || inner == 0) return Grey(0.2f);
                float band = 0.52f;
                if (inner == 7) band += -0.10f;       // lower bed: in shadow
                else if (inner == 1) band += 0.07f;   // upper bed: the highlight
                else band += -inner * 0.01f;          // faces catch light differently
                return Grey(band + (Hash((p.X + offset) / 16, course, p.Seed) - 0.5f) * 0.1f + (p.Float() - 0.5f) * 0.08f);
            }

            case "marker_inlay":
            {
                // Concentric rings around a bright centre, the far row and
                // column darkened.
                float dx = p.X - 7.5f, dy = p.Y - 7.5f;
                // Squared distance is measured from a point between pixels, so the rings are
                // symmetric. Under 3 is a radius of about 1.7 pixels, and under 7 about 2.6.
                float ring = dx * dx + dy * dy;
                return Grey(p.X == 15 || p.Y == 15 ? 0.40f
                    : ring < 3f ? 0.80f
                    : ring < 7f ? 0.36f
                    : 0.54f + (p.Float() - 0.5f) * 0.03f);
            }

            case "roof_tiles":
            {
                // Overlapping courses, each offset by half a tile.
                int course = p.Y / 4;
                int offset = course % 2 == 0 ? 0 : 2;
                // Row 2 darkens only at each tile's two outer columns, which rounds the lower
                // corners above the shadow row.
                bool shadow = p.Y % 4 == 3 || (p.Y % 4 == 2 && ((p.X + offset) % 4 == 0 || (p.X + offset) % 4 == 3));
                return Grey(shadow ? 0.28f : 0.5f + (Hash((p.X + offset) / 4, course, p.Seed) - 0.5f) * 0.10f);
            }

            case "green_metal_roof":
            {
                // Light standing seams, each column of the panel its own tone.
                return Grey(p.X % 8 == 0 ? 0.66f : 0.47f + (Hash(p.X, 0, p.Seed) - 0.5f) * 0.14f
                    + (p.Float() - 0.5f) * 0.04f);
            }

            // With y in 0..15, y % 16 == 15 matches only the bottom row.
            case "dark_beams":
            {
                // Grain along the beam with a dark scribed line at the seam.
                return Grey(p.Y % 16 == 15 ? 0.30f
                    : 0.5f + (Hash(p.X / 4, p.Y, p.Seed) - 0.5f) * 0.16f);
            }

            case not null when block.Key.StartsWith("cloth_", StringComparison.Ordinal):
            case "banner_blue" or "banner_trim":
            {
                // Woven weft, with a trim stitch on the banner.
                float weft = (p.X + p.Y) % 2 == 0 ? 0.03f : -0.03f;
                float stitch = block.Key == "banner_trim" && p.Float(salt: 61) < 0.08f ? 0.18f : 0f;
                // Hash(x / 4, 0) varies only across columns, which gives faint vertical stripes
                // four pixels wide.
                return Grey(0.52f + weft + stitch + (Hash(p.X / 4, 0, p.Seed) - 0.5f) * 0.08f);
            }

            case "lantern":
            {
                // A wire cage: a dark frame, with the flame glowing through
                // the middle.
                bool frame = p.X <= 1 || p.X >= 14 || p.Y <= 1 || p.Y >= 14 || p.Y is 7 or 8;
                // The frame is a two-pixel border plus a crossbar on rows 7 and 8.
                return Grey(frame ? 0.12f : 0.56f + (p.Float() - 0.5f) * 0.06f);
            }

            // A plain plate with a one-pixel rim at 0.38. About 6% of inner pixels are 0.08 darker
            // and read as rivets.
            case "hald_anvil" or "hood":
            {
                bool edge = p.X is 0 or 15 || p.Y is 0 or 15;
                float rivet = p.Float(salt: 51) < 0.06f ? -0.08f : 0f;
                return Grey(edge ? 0.38f : 0.56f + rivet + (p.Float() - 0.5f) * 0.03f);
            }

            case "salt_crust":
            {
                // Darker streaks across a pale crust.
                return Grey(Hash(p.X / 4, p.Y, p.Seed) < 0.2f || Hash(p.X, p.Y / 4, p.Seed + 3) < 0.2f
                    ? 0.38f : 0.52f + (p.Float() - 0.5f) * 0.05f);
            }

            case "ward_stone":
            {
                // Flat dark slate with a darker border and pale angular runes.
                if (p.X is 0 or 15 || p.Y is 0 or 15)
                    return Grey(0.18f);
                // The border is tested first, so runes never reach the rim. Dividing x and y by 16
                // puts them in the 0..1 space the rune grid is laid out in.
                if (!Rune(u: p.X / 16f, v: p.Y / 16f, seed: p.Seed))
                    return Grey(0.26f + (p.Float() - 0.5f) * 0.06f);
                return Grey(0.80f);
            }

            case "ward_crystal":
            {
                // Faceted like the crystals, with a few warm-coloured pixels.
                int facet = (p.X + p.Y) % 6;
                if (p.Float(salt: 7) < 0.10f)
                    return new Color(0.62f, 0.52f, 0.36f);
                return Grey(0.48f + facet * 0.025f + (facet == 0 ? 0.22f : 0f));
            }

            case "inscribed_stone":
            {
                // Flat stone with a faint etched tally scratched across it:
                // short vertical strokes and underscored marks in a pale
                // blue-grey.
                bool stroke = p.X % 5 == 1 && Hash(p.X / 5, p.Y / 3, p.Seed) < 0.6f;
                bool score = p.Y % 6 == 2 && Hash(p.X / 3, p.Y / 6, p.Seed + 9) < 0.5f;
                return stroke || score ? new Color(0.66f, 0.72f, 0.74f) : Grey(0.42f + (p.Float() - 0.5f) * 0.08f);
            }

            case "hoard_cache":
            {
                // Clay with buried brass -- the deposit shows only as flecks.
                return p.Float(salt: 13) < 0.3f ? new Color(0.85f, 0.75f, 0.45f) : Grey(0.4f + (p.Float() - 0.5f) * 0.1f);
            }

            case "snow":
            {
                // About 5% of pixels sparkle at 0.75 over a nearly flat 0.48 to 0.52.
                return Grey(p.Float(salt: 17) < 0.05f ? 0.75f : 0.5f + (p.Float() - 0.5f) * 0.04f);
            }

            case "grassy_soil" or "moss_turf" or "frost_moss" or "crimson_turf" or "mire" or "fen_mud"
                    or "tar_seep":
            {
                // Soft value noise reads as growth or mire, with an
                // occasional coloured glint.
                float noise = Smooth(p.X, p.Y, 2, p.Seed);
                // Cell 2 gives eight noise cells per edge, finer blobs than foliage's cell 4.
                float value = 0.4f + noise * 0.25f + (p.Float() - 0.5f) * 0.10f;
                if (p.Float(salt: 31) < 0.05f)
                    return Glint(value, p.Float(salt: 32));
                return Grey(value);
            }

            default:
            {
                // Loose ground speckles like rubble; anything else is plain
                // low noise.
                if (block.Loose)
                    return Grey(0.5f + (p.Float(salt: 41) < 0.07f ? -0.15f : 0f) + (p.Float() - 0.5f) * 0.16f);
                return Grey(0.5f + (p.Float() - 0.5f) * 0.08f);
            }
        }
    }

    /// <summary>
    /// True where (u, v) lies on one of the rune's strokes. The strokes are a
    /// seed-picked subset of an eleven-stroke grid, one of them always kept.
    /// </summary>
    public static bool Rune(float u, float v, uint seed, float width = 0.075f)
    {
        // Two columns by three rows of points give four vertical strokes, three horizontals and
        // four diagonals.
        ReadOnlySpan<(float x0, float y0, float x1, float y1)> glyph =
        [
            (0f, 0f, 0f, 1f), (0f, 1f, 0f, 2f), (1f, 0f, 1f, 1f), (1f, 1f, 1f, 2f),
            (0f, 0f, 1f, 0f), (0f, 1f, 1f, 1f), (0f, 2f, 1f, 2f),
            (0f, 0f, 1f, 1f), (1f, 0f, 0f, 1f), (0f, 1f, 1f, 2f), (1f, 1f, 0f, 2f),
        ];
        // Grid steps scale to 0.4 across and 0.3 down, and this offset moves them, so the strokes
        // span u 0.3 to 0.7 and v 0.2 to 0.8.
        float sx = u - 0.3f, sy = v - 0.2f;
        for (int g = 0; g < glyph.Length; g++)
        {
            // A stroke is dropped when its hash falls under 0.45, so about 55% are kept. Stroke
            // seed % 11 is always kept, so no rune comes out blank.
            if (Hash(g, 0, seed + 77) < 0.45f && g != (int)(seed % 11))
                continue; // which strokes this rune uses
            var (gx0, gy0, gx1, gy1) = glyph[g];
            float x0 = gx0 * 0.4f, y0 = gy0 * 0.3f, dx = (gx1 - gx0) * 0.4f, dy = (gy1 - gy0) * 0.3f;
            // Projects the point onto the stroke and clamps to its ends to find the nearest point
            // on the segment. Every stroke has distinct ends, so the squared length it divides by
            // is never zero.
            float t = Math.Clamp(((sx - x0) * dx + (sy - y0) * dy) / (dx * dx + dy * dy), 0f, 1f);
            float ex = sx - x0 - dx * t, ey = sy - y0 - dy * t;
            // Squared distances avoid a square root. The default width of 0.075 is about 1.2
            // pixels on a 16-pixel face.
            if (ex * ex + ey * ey < width * width)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Each tint scales the grey. Foliage tone is at most 0.8, so even the 1.18 channel stays under
    /// 1 (about 0.94).
    /// </summary>
    private static Color Glint(float value, float pick) => pick switch
    {
        < 0.33f => new Color(value * 1.18f, value * 1.02f, value * 0.72f),
        < 0.66f => new Color(value * 1.16f, value * 0.84f, value * 0.72f),
        _ => new Color(value * 1.08f, value * 1.08f, value * 1.02f),
    };

    // Bilinear-smoothed value noise, 0..1, over a lattice of cells that
    // wraps at the tile edge: soft blobs of tone rather than per-pixel static.
    private static float Smooth(int x, int y, int cell, uint seed)
    {
        int cells = Size / cell;
        // Indices wrap modulo the cell count, so the last cell blends back into the first and the
        // noise meets itself at the tile edge. This needs cell to divide Size: with cell 4 there
        // are 4 cells, and x = 13 gives cx = 3, u = 0.25, with cell 0 as its right neighbour.
        float At(int k, int j) => Hash(k % cells, j % cells, seed + 50);
        int cx = x / cell, cy = y / cell;
        float u = (float)(x % cell) / cell, v = (float)(y % cell) / cell;
        float top = Mathf.Lerp(At(cx, cy), At(cx + 1, cy), u);
        float bottom = Mathf.Lerp(At(cx, cy + 1), At(cx + 1, cy + 1), u);
        return Mathf.Lerp(top, bottom, v);
    }

    // 0..1, stable for the same (x, y, salt); only the low four bits of x
    // and y count, so the pattern tiles.
    private static float Hash(int x, int y, uint salt)
    {
        // Only the low four bits of x and y enter, so a coordinate and that coordinate plus 16
        // hash alike and every pattern repeats seamlessly from tile to tile. The products depend
        // on unchecked int arithmetic wrapping; in a checked context they would throw.
        int n = (x & 0x0F) * 374761393 + (y & 0x0F) * 668265263 + (int)salt * unchecked((int)0x85EBCA77);
        // The unsigned shift brings in zeros rather than copies of the sign bit, so the high bits
        // mix down evenly.
        uint h = (uint)((n ^ (n >>> 13)) * 1274126177);
        // Keeps 24 bits and divides by 2^24, so the result runs from 0 to 16777215/16777216. A
        // float holds every 24-bit integer exactly, so the result never rounds up to 1.
        return ((h ^ (h >>> 16)) & 0x00FFFFFF) / 16777216f;
    }

    // One pixel's inputs. The seed comes from the block id, so each block's
    // noise differs from every other's.
    private readonly struct Params(int x, int y, uint seed)
    {
        public readonly int X = x;
        public readonly int Y = y;
        public readonly uint Seed = seed;
    }

    private static float Float(this Params p, int dx = 0, int dy = 0, uint salt = 0)
        => Hash(p.X + dx, p.Y + dy, p.Seed + salt);
}
