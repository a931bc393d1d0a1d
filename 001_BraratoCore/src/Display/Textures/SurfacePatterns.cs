using System;
using Brarato.Core.World;

namespace Brarato.Core.Display.Textures;

/// <summary>
/// The procedural patterns block faces are textured with: the tiling cut patterns of each
/// <see cref="CutKind"/>, the marks layers of mark-bearing blocks and the hoard's layer.
/// Everything is derived from the block data and these constants, so the same inputs give
/// the same texels everywhere.
/// </summary>
public static class SurfacePatterns
{
    /// <summary>The texels one overlay tile is made of.</summary>
    public const int BaseSize = 256;

    /// <summary>The higher detail a layer can be built at.</summary>
    public const int HighSize = 512;

    /// <summary>World metres one overlay tile covers.</summary>
    public const float TileMetres = 2f;

    /// <summary>The variants of each cut pattern, and the version of the patterns.</summary>
    public const int Variants = 2;
    public const int Version = 3;

    /// <summary>One overlay per cut kind and variant.</summary>
    public static int OverlayCount => Enum.GetValues<CutKind>().Length * Variants;

    /// <summary>The overlay texel at a point of a face, given in metres.</summary>
    public static Texel Overlay(CutKind kind, int variant, float u, float v)
    {
        // Metres become texels at 256 per 2 m: u = -0.5 gives x = -64.
        int x = (int)MathF.Floor(u / TileMetres * BaseSize), y = (int)MathF.Floor(v / TileMetres * BaseSize);
        // The double modulo wraps negatives into the tile, because C# % keeps the sign of the
        // dividend: -64 becomes 192, so faces tile across zero.
        return OverlayAt(kind, variant, (x % BaseSize + BaseSize) % BaseSize, (y % BaseSize + BaseSize) % BaseSize, new SizedNoise(BaseSize));
    }

    /// <summary>A whole overlay layer as <c>[r, g, b, shine]</c> bytes per texel.</summary>
    public static byte[] Layer(CutKind kind, int variant, int size)
    {
        // Four bytes per texel: a 512 layer takes 512 * 512 * 4 = 1,048,576 bytes.
        byte[] r = new byte[size * size * 4];
        // One noise sized to the layer, so the pattern repeats exactly at the layer's edge.
        SizedNoise noise = new(size);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                Texel t = OverlayAt(kind, variant, x, y, noise);
                // Row-major: x = 3, y = 2 at size 256 gives (2 * 256 + 3) * 4 = 2060.
                int i = (y * size + x) * 4;
                r[i] = ToByte(t.R); r[i + 1] = ToByte(t.G); r[i + 2] = ToByte(t.B); r[i + 3] = ToByte(t.Shine);
            }
        return r;
    }

    /// <summary>The heights of an overlay layer, clamped to 0..1.</summary>
    public static float[] Heights(CutKind kind, int variant, int size)
    {
        float[] heights = new float[size * size];
        SizedNoise noise = new(size);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                heights[y * size + x] = Math.Clamp(OverlayAt(kind, variant, x, y, noise).Height, 0, 1);
        return heights;
    }

    /// <summary>A 0..1 channel as a byte.</summary>
    public static byte ToByte(float value) => (byte)Math.Clamp(MathF.Round(value * 255), 0, 255);

    /// <summary>Whether the block carries a marks layer.</summary>
    public static bool HasMarks(BlockType block) => OreMarks.Of(block.Key) is not null;

    /// <summary>The marks texel of a block at a point of a face, given in metres; <paramref name="cut"/> lays it over the cut pattern.</summary>
    public static Texel Marks(BlockType block, float u, float v, bool cut)
    {
        int x = (int)MathF.Floor(u / TileMetres * BaseSize), y = (int)MathF.Floor(v / TileMetres * BaseSize);
        return MarksAt(block, (x % BaseSize + BaseSize) % BaseSize, (y % BaseSize + BaseSize) % BaseSize, cut, new SizedNoise(BaseSize));
    }

    /// <summary>A whole marks layer as <c>[r, g, b, shine]</c> bytes per texel.</summary>
    public static byte[] MarksLayer(BlockType block, int size, bool cut)
    {
        byte[] r = new byte[size * size * 4];
        SizedNoise noise = new(size);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                Texel t = MarksAt(block, x, y, cut, noise);
                int i = (y * size + x) * 4;
                r[i] = ToByte(t.R); r[i + 1] = ToByte(t.G); r[i + 2] = ToByte(t.B); r[i + 3] = ToByte(t.Shine);
            }
        return r;
    }

    /// <summary>The heights of a marks layer, clamped to 0..1.</summary>
    public static float[] MarksHeights(BlockType block, int size, bool cut)
    {
        float[] heights = new float[size * size];
        SizedNoise noise = new(size);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                heights[y * size + x] = Math.Clamp(MarksAt(block, x, y, cut, noise).Height, 0, 1);
        return heights;
    }

    /// <summary>Whether a block is the hoard, which gets its own layer.</summary>
    public static bool IsHoard(BlockType block) => block.Key == "hoard_cache";

    /// <summary>The hoard's layer as <c>[r, g, b, shine]</c> bytes per texel.</summary>
    public static byte[] HoardLayer(BlockType block, int size, bool cut)
    {
        byte[] r = new byte[size * size * 4];
        SizedNoise noise = new(size);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                Texel t = HoardAt(block, x, y, cut, noise);
                int i = (y * size + x) * 4;
                r[i] = ToByte(t.R); r[i + 1] = ToByte(t.G); r[i + 2] = ToByte(t.B); r[i + 3] = ToByte(t.Shine);
            }
        return r;
    }

    /// <summary>The heights of the hoard's layer, clamped to 0..1.</summary>
    public static float[] HoardHeights(BlockType block, int size, bool cut)
    {
        float[] heights = new float[size * size];
        SizedNoise noise = new(size);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                heights[y * size + x] = Math.Clamp(HoardAt(block, x, y, cut, noise).Height, 0, 1);
        return heights;
    }

    /// <summary>One texel of the hoard's layer, shaded by the tilt of its height field and, when cut, laid over the earth pattern.</summary>
    private static Texel HoardAt(BlockType block, int x, int y, bool cut, SizedNoise noise)
    {
        const float metres = 0.008f;
        // Keeps the slope probe about 8 mm apart at any size: 0.008 / (2 / 256) rounds to 1 texel,
        // and at 512 it rounds to 2.
        int step = Math.Max(1, (int)MathF.Round(metres / (TileMetres / noise.Size)));
        Texel top = HoardHere(block, x, y, noise);
        // Half the height drop along the diagonal, added to every channel, so slopes falling
        // towards +x, +y read lighter.
        float tilt = (HoardHere(block, x - step, y - step, noise).Height - HoardHere(block, x + step, y + step, noise).Height) * 0.5f;
        float red = top.R + tilt, green = top.G + tilt, blue = top.B + tilt;
        if (!cut) return new(red, green, blue, top.Height, top.Shine);
        Texel overlay = OverlayAt(CutKind.Earth, CodeLayers.VariantOf(block.Id), x, y, noise);
        // Multiplying by twice the overlay leaves a colour unchanged where the overlay is 0.5, and
        // the -0.5 keeps the height at the block's own where the overlay height is 0.5.
        return new(2 * red * overlay.R, 2 * green * overlay.G, 2 * blue * overlay.B, overlay.Height + top.Height - 0.5f, top.Shine);
    }

    /// <summary>One spot of the hoard's layer: gold grains with flakes, and coins scattered over them.</summary>
    private static Texel HoardHere(BlockType block, int x, int y, SizedNoise noise)
    {
        int size = noise.Size;
        float texel = TileMetres / size;
        // Wrapped here because the slope probes pass x ± step, which can leave the tile.
        x = (x % size + size) % size;
        y = (y % size + size) % size;
        const int cells = 16;
        const float cell = TileMetres / cells;
        // Each block id gets its own salt, so two blocks never share a grain layout through this
        // salt.
        uint salt = 7907u + block.Id * 0x9E3779B1;
        // grains
        (float nearest, float second, float mark) = noise.Cells(x, y, cells, salt);
        // Feeding the cell's mark to the hash gives each grain its own radius, 0.45 to 0.65 of a
        // 0.125 m cell.
        float grains = cell * (0.45f + 0.2f * noise.Hash((int)(mark * 9973f), 1, salt + 5));
        float nearness = grains - nearest * cell;
        // Grains fade out where second falls below about 24 texels' worth, never below 0.06: 0.094
        // at 256, 0.06 at 512.
        float farness = Math.Clamp(1 - second / Math.Max(0.06f, 24f / size), 0, 1);
        // A one-texel ramp across the grain edge: half-covered right on the edge.
        float grain = Math.Clamp(0.5f + nearness / texel, 0, 1) * (1 - farness);
        // A dome over the grain: with t the share of the way in, sqrt(t(2 - t)) is 0 at the rim,
        // 0.87 halfway and 1 at the centre.
        float flake = MathF.Sqrt(Math.Clamp(nearness / grains * (2 - nearness / grains), 0, 1));
        float valueHere = (0.5f + (mark - 0.5f) * 0.14f) * grain + 0.30f * (1 - grain) + (noise.Hash(x, y, salt + 3) - 0.5f) * 0.03f;
        float shine = 0.2f + flake * 0.45f * grain;
        // coins
        int coins = Math.Max(1, (int)MathF.Round(TileMetres / 0.095f));
        (float near, _, float coin) = noise.Cells(x, y, coins, salt + 11);
        // Cells whose mark is 0.95 or more hold no coin.
        if (coin >= 0.95f) return Texel.Grey(valueHere, shine, 0f);
        // The radius is about 25 mm, and range converts the cell distance to metres.
        float radius = 0.025f * (0.9f + 0.2f * noise.Hash((int)(coin * 9973f), 0, salt + 13)), range = near * 2 / coins;
        float reach = Math.Clamp(0.5f + (radius - range) / texel, 0, 1);
        // keep marks the outer rim beyond 78% of the radius; through is a ring at half the radius,
        // at least 0.6 texel wide.
        bool keep = range > radius * 0.78f, through = MathF.Abs(range - radius * 0.5f) < Math.Max(radius * 0.06f, 0.6f * texel);
        float shade = (keep ? 0.50f : 0.38f) + (through ? 0.05f : 0f) + (coin / 0.95f - 0.5f) * 0.06f;
        float value = valueHere * (1 - reach) + shade * 0.92f * reach;
        float red = valueHere * (1 - reach) + shade * 0.92f * reach;
        float blue = valueHere * (1 - reach) + shade * 1.14f * reach, plate = shine * (1 - reach) + (keep ? 0.86f : 0.80f) * reach;
        return new(red, value, blue, plate, reach < 0.5f ? 0 : 1);
    }

    /// <summary>One texel of a block's marks layer, tinted with the mark's colour and, when cut, laid over the block's cut pattern.</summary>
    private static Texel MarksAt(BlockType block, int x, int y, bool cut, SizedNoise noise)
    {
        // Throws for blocks without marks, so callers check HasMarks first.
        OreMark mark = OreMarks.Of(block.Key) ?? throw new ArgumentException($"{block.Key} has no marks.", nameof(block));
        uint salt = 6007u + block.Id * 0x9E3779B1;
        var (covered, value, height) = MarkAt(mark, x, y, salt, noise);
        // Shine only where the mark covers at least half the texel.
        float compact = covered >= 0.5f ? OreMarks.ShineOf(mark.Shine) : 0;
        // on a cut face the marks get a little more contrast
        if (cut) value = 0.5f + (value - 0.5f) * 1.15f + 0.03f * covered;
        // The tint blends from grey at no cover to the mark colour at full cover. The channels go
        // R, G, B in order: valuemaker takes mark.Red and red takes mark.Blue.
        float valuemaker = value * (1 + (mark.Red - 1) * covered), green = value * (1 + (mark.Green - 1) * covered), red = value * (1 + (mark.Blue - 1) * covered);
        if (!cut) return new(valuemaker, green, red, height, compact);
        // Loose blocks are cut like earth, all others like rock.
        CutKind earth = block.Loose ? CutKind.Earth : CutKind.Rock;
        Texel overlay = OverlayAt(earth, CodeLayers.VariantOf(block.Id), x, y, noise);
        return new(2 * valuemaker * overlay.R, 2 * green * overlay.G, 2 * red * overlay.B, overlay.Height + height - 0.5f, compact);
    }

    /// <summary>One texel of a mark's shape.</summary>
    /// <returns>How much the mark covers the texel, its value and its height.</returns>
    private static (float covered, float value, float height) MarkAt(OreMark mark, int x, int y, uint salt, SizedNoise noise)
    {
        // The metres one texel spans: 2 / 256 ≈ 0.0078.
        float texel = 2f / noise.Size;
        float lift = mark.Lift, slot = mark.Metres, raw = mark.Share;
        switch (mark.Kind)
        {
            case MarkKind.Flecks:
            case MarkKind.Grains:
            {
                // pits in cells, grains finer and without a wobbled edge
                bool dust = mark.Kind == MarkKind.Grains;
                // The cell is 2.5 slots wide, 1.9 for grains: a 0.04 m slot gives a 0.1 m cell, so
                // 20 cells.
                int per = cellsPer(slot * (dust ? 1.9f : 2.5f));
                float metres = 2f / per;
                var (nearest, _, mark2) = noise.Cells(x, y, per, salt);
                // An empty cell returns cover 0, value 0.5 and height 0.5, which leave the cut
                // overlay unchanged after the doubling and the -0.5.
                if (mark2 >= raw) return (0, 0.5f, 0.5f);
                float wobble = dust ? 0 : (noise.Fbm(x, y, per * 4, per * 4, salt + 5, 2) - 0.5f) * 0.6f * slot;
                // Positive inside a disc of diameter slot, shifted by the wobble.
                float distance = slot / 2 - nearest * metres + wobble;
                float covered = edgeOf(distance, ref texel);
                float value = lift + (mark2 / raw - 0.5f) * 0.08f - (dust && distance < 1.5f * texel ? 0.06f : 0);
                return (covered, 0.5f + (value - 0.5f) * covered, 0.5f + (dust ? 0.12f : 0.05f) * covered);
            }
            case MarkKind.Cubes:
            {
                // a square per cell, each with its own size, offset and turn; one side lighter, the other darker
                int per = cellsPer(slot * 2.4f);
                float metres = 2f / per;
                float u = (float)(x * per) / noise.Size, v = (float)(y * per) / noise.Size;
                int column = (int)u, row = (int)v;
                int imp = column % per, steep = row % per;
                if (noise.Hash(imp, steep, salt) >= raw) return (0, 0.5f, 0.5f);
                float height = slot / 2 * (0.7f + 0.6f * noise.Hash(imp, steep, salt + 1));
                float size = (noise.Hash(imp, steep, salt + 2) - 0.5f) * 0.8f, slant = (noise.Hash(imp, steep, salt + 3) - 0.5f) * 0.3f, tilt = (noise.Hash(imp, steep, salt + 4) - 0.5f) * 0.3f;
                float hangup = (u - column - 0.5f - slant) * metres, tight = (v - row - 0.5f - tilt) * metres;
                // Turns the cell offset by size (±0.4 rad); the larger axis distance then measures
                // a turned square of half-side height.
                float corner = MathF.Cos(size), hitch = MathF.Sin(size), far = hangup * corner + tight * hitch;
                float wide = tight * corner - hangup * hitch;
                float distance = height - Math.Max(MathF.Abs(far), MathF.Abs(wide));
                float covered = edgeOf(distance, ref texel);
                // The side below the square is lighter by 0.08, the side above darker by 0.07.
                float leaning = wide < -height * 0.45f ? 0.08f : wide > height * 0.55f ? -0.07f : 0;
                float value = lift + leaning + (distance < 1.5f * texel ? 0.06f : 0) + (noise.Hash(x, y, salt + 5) - 0.5f) * 0.02f;
                return (covered, 0.5f + (value - 0.5f) * covered, 0.5f + 0.35f * covered);
            }
            case MarkKind.Needles:
            case MarkKind.Blades:
            {
                // strokes: two crossing sets for needles, one for blades
                bool needles = mark.Kind == MarkKind.Needles;
                int per = cellsPer(slot * (needles ? 0.7f : 0.8f));
                float metres = 2f / per;
                // The stroke width in cell units: at least 0.8 texel or 3 mm for needles, and a
                // fixed 0.18 for blades.
                float dark = needles ? Math.Max(0.8f * texel, 0.003f) / metres : 0.18f;
                float strongest = 0, shadeof = 0, jiggle = 0; // the strongest stroke's strength, seed and offset
                // Needles draw a second set with salt + 31, so it crosses the first.
                foreach (uint moss in needles ? new uint[] { 0, 31 } : (ReadOnlySpan<uint>)new uint[] { 0 })
                {
                    var (tighten, bright, shift) = noise.Strokes(x, y, per, salt + moss, slot / metres, dark);
                    // A stroke counts only if its seed is under the share, and the strongest one
                    // wins.
                    if (bright < raw && tighten > strongest) { strongest = tighten; shadeof = bright; jiggle = shift; }
                    if (!needles) break;
                }
                // Cover ramps from stroke strength 0.25 to 0.45.
                float covered = Math.Clamp((strongest - 0.25f) / 0.2f, 0, 1);
                float value = lift + (shadeof / Math.Max(raw, 0.001f) - 0.5f) * 0.10f + jiggle * 0.06f;
                return (covered, 0.5f + (value - 0.5f) * covered, 0.5f + (needles ? 0.10f : 0.2f) * strongest);
            }
            case MarkKind.Crystals:
            {
                // wobbled cells, faceted by a finer cell pattern
                int per = cellsPer(slot * 3f);
                float metres = 2f / per;
                var (nearest, _, mark2) = noise.Cells(x, y, per, salt);
                if (mark2 >= raw) return (0, 0.5f, 0.5f);
                float wobble = (noise.Fbm(x, y, per * 3, per * 3, salt + 5, 2) - 0.5f) * 0.5f * slot;
                float distance = slot * 0.9f - nearest * metres + wobble;
                float covered = edgeOf(distance, ref texel);
                var (_, facetSecond, facetMark) = noise.Cells(x, y, cellsPer(slot * 0.45f), salt + 7);
                float bright = lift + (facetMark - 0.5f) * 0.16f + (facetSecond < 0.06f ? 0.08f : 0);
                return (covered, 0.5f + (bright - 0.5f) * covered, 0.5f + (0.3f + facetMark * 0.1f) * covered);
            }
            case MarkKind.Nodules:
            case MarkKind.Nuggets:
            {
                // rounded lumps, highest at their cell's middle; nuggets wobbled and brighter
                bool nuggets = mark.Kind == MarkKind.Nuggets;
                int per = cellsPer(slot * 2.4f);
                float metres = 2f / per;
                var (nearest, _, mark2) = noise.Cells(x, y, per, salt);
                if (mark2 >= raw) return (0, 0.5f, 0.5f);
                float height = slot / 2 * (0.8f + 0.4f * noise.Hash((int)(mark2 * 9973f), 0, salt + 3));
                float wobble = nuggets ? (noise.Fbm(x, y, per * 4, per * 4, salt + 5, 2) - 0.5f) * 0.5f * slot : 0;
                float stretch = nearest * metres - wobble;
                float distance = height - stretch;
                float covered = edgeOf(distance, ref texel);
                float inset = MathF.Sqrt(MathF.Max(0, 1 - stretch / height * (stretch / height)));
                float value = lift + (inset - 0.5f) * (nuggets ? 0.16f : 0.10f) - (distance < 1.5f * texel ? 0.05f : 0);
                return (covered, 0.5f + (value - 0.5f) * covered, 0.5f + 0.40f * inset * covered);
            }
            case MarkKind.Veins:
            {
                // wavy lines across the block
                float wander = noise.Fbm(x,y, 6, 6, salt, 3) * 1.8f;
                // The whole multipliers 2 and 3 make the phase repeat at the tile edge: 2 veins
                // across x, 3 along y.
                float sway=    MathF.Abs(MathF.Sin(((float)x / noise.Size * 2 + (float)y / noise.Size * 3 + wander) * MathF.PI));
                // Veins lie where the sine nears zero; 0.177 m scales the swing.
                float distance = slot / 2 - sway * 0.177f;
                float covered=    edgeOf(distance,
                                 ref texel);
                float value = lift + (noise.Hash(x, y, salt + 5) - 0.5f) * 0.05f - (distance < 1.5f * texel ? 0.05f : 0);
                return (covered, 0.5f + (value - 0.5f) * covered,                0.5f + 0.1f * covered);
            }
            case MarkKind.Bands:
            {
                // wavering courses, some layered, with broken darker seams across them
                int per = cellsPer(slot);
                float band = (float)y * per / noise.Size + noise.Fbm(x, y, 3, 6, salt, 3) * 5;
                // Wrapped into 0..per-1, so course ids stay in range when the noise pushes band
                // past the tile.
                int course = ((int)MathF.Floor(band) % per + per) % per;
                bool layered = noise.Hash(course, 0, salt + 3) < raw;
                float walked = (noise.Hash(course, 1, salt + 5) - 0.5f) * 0.06f;
                // cellsPer(0.16) = round(12.5) = 12 seam columns, since MathF.Round rounds halves
                // to even.
                float drift = (float)x * cellsPer(0.16f) / noise.Size + noise.Fbm(x, y, 4, 10, salt + 7, 3) * 1.4f;
                // The seam half-width is 0.6 texel in column units, plus 0.004.
                bool seam = MathF.Abs(drift - MathF.Floor(drift) - 0.5f) < 0.6f * texel / 0.16f + 0.004f && noise.Fbm(x, y, 2, 16, salt + 11, 2) > 0.45f;
                float value = (layered ? lift : 0.46f) + walked + (noise.Hash(x, y, salt + 9) - 0.5f) * 0.03f - (seam ? 0.09f : 0);
                // Bands are fully on or off; they get no soft edge.
                return (layered && !seam ? 1 : 0, value, (layered ? 0.55f : 0.48f) - (seam ? 0.1f : 0));
            }
            case MarkKind.Shells:
            {
                // rippled rings around cell centres, with holes where cells meet
                var (nearest, second, seed) = noise.Cells(x, y, cellsPer(slot), salt);
                // Ripples every 2π / 22 ≈ 0.29 of a cell from its centre.
                float height = MathF.Sin(nearest * 22);
                bool empty = second < 0.02f;
                float value = 0.5f + height * 0.05f + (seed - 0.5f) * 0.08f + (empty ? 0.08f : 0);
                return (height > 0.9f || empty ? 1 : 0, value, 0.6f - nearest * 0.4f + height * 0.08f);
            }
            case MarkKind.Stain:
            {
                // mottled patches and streaks
                float patch = noise.Fbm(x, y, 10, 10, salt, 4);
                float arc = noise.Fbm(x, y, 4, 28, salt + 2, 3);
                // Cover comes from whichever of the patch or the streak field rises further past
                // its threshold.
                float cover = Math.Clamp(Math.Max((patch - 0.47f) / 0.14f, (arc - 0.58f) / 0.1f), 0, 1);
                float value = lift + (noise.Fbm(x, y, 24, 24, salt + 4, 2) - 0.5f) * 0.08f;
                return (cover, 0.5f + (value - 0.5f) * cover - 0.015f * (1 - cover), 0.5f + 0.04f * cover);
            }
            case MarkKind.Chips:
            {
                // chips in cells, brighter near their centre
                int per = cellsPer(slot * 2.2f);
                float metres = 2f / per;
                var (nearest, _, hit) = noise.Cells(x, y, per, salt);
                if (hit >= raw) return (0, 0.5f, 0.5f);
                float distance = slot / 2 - nearest * metres;
                float covered = edgeOf(distance, ref texel);
                float cut = (distance < slot * 0.15f ? lift + 0.25f : lift) + (hit - 0.2f) * 0.1f;
                return (covered, 0.5f + (cut - 0.5f) * covered, 0.5f + (0.2f) * covered);
            }
            case MarkKind.Tufts:
            {
                // tufts: clumps where a noise field rises, with fine strokes shining in them
                float tussock = noise.Fbm(x, y, 14, 14, salt, 3);
                float cover = Math.Clamp((tussock - 0.54f) / 0.1f, 0, 1);
                var (crossing, centering, _) = noise.Strokes(x, y, cellsPer(slot * 0.5f), salt + 3, 1.6f, Math.Max(0.8f * texel, 0.002f) / (slot * 0.5f));
                float shine = cover * Math.Clamp((crossing - 0.3f) / 0.2f, 0, 1);
                float value = lift + centering * 0.06f;
                return (shine, 0.5f + (lift - 0.5f) * 0.6f * cover + (value - lift) * shine, 0.5f + 0.15f * cover + 0.05f * shine);
            }
            default:
            {
                // dust: whole grid cells, each on or off
                int kept = cellsPer(slot);
                int there = x * kept / noise.Size, before = y * kept / noise.Size;
                bool stuck = noise.Hash(there % kept, before % kept, salt) < raw;
                return (stuck ? 1 : 0, stuck ? lift : 0.5f, 0.5f);
            }
        }
    }

    /// <summary>One texel of a cut pattern.</summary>
    private static Texel OverlayAt(CutKind kind, int variant, int x, int y, SizedNoise noise)
    {
        // A salt per kind and variant, so every overlay draws its own noise.
        uint salt = 5101u + (uint)kind * 97u + (uint)(variant * 31);
        switch (kind)
        {
            case CutKind.Rock:
            {
                // facets at two scales, with darker rims along their edges
                var (nearest, distance) = noise.Facets(x, y, 40, salt);
                var (finer, andther) = noise.Facets(x, y, 13, salt + 7);
                var (centre, _, _) = noise.Cells(x, y, 40, salt);
                // Rims sized in texels with floors: 48 / 256 = 0.19 at 256, 0.094 at 512.
                float rim = Math.Max(Math.Clamp(1 - distance / Math.Max(0.025f, 48f / noise.Size), 0, 1),Math.Clamp(1 - andther / Math.Max(0.015f, 15.6f / noise.Size), 0, 1));
                float squem = (Hash(11) - 0.5f) * 0.05f, squother = 0.5f + nearest * 3.0f + finer * 1.8f - centre * 0.15f - rim * 0.25f, squame = 0.51f + nearest * 1.1f + finer * 0.6f + squem - rim * 0.17f + (centre > 0.55f ? 0.03f : 0);
                return Texel.Grey(squame, squother, 0f);
            }
            case CutKind.Earth:
            {
                // fine flecks, a streaky noise and scattered clods
                var (fleck, fleckSecond, _) = noise.Cells(x, y, 9, salt);
                float adhere = noise.Fbm(x, y, 40, 4, salt + 3, 3);
                var (depth, _, depthMark) = noise.Cells(x, y, 64, salt + 5);
                // Clods sit close to cell points, and only in cells whose mark is under 0.45.
                bool pile = depth < 0.22f && depthMark < 0.45f;
                float inward = 0.40f + fleck * 0.45f + (adhere - 0.5f) * 0.15f + (pile ? 0.25f * (1 - depth / 0.22f) : 0);
                float squeeze = 0.5f + (0.5f - fleck) * 0.08f + (fleckSecond < 0.05f ? 0.05f : 0) + (adhere - 0.5f) * 0.06f + (pile ? (depthMark - 0.2f) * 0.18f : 0) + (Hash(7) - 0.5f) * 0.04f;
                return Texel.Grey(squeeze, inward, 0f);
            }
            case CutKind.Wood:
            {
                // wavering rings across the block, with a grain along them
                float climb = (x * 9f + y * 5f) / noise.Size, hagh = noise.Fbm(x, y, 4, 4, salt, 2) * 1.6f, trough = climb + hagh, inasmuch = trough - MathF.Floor(trough), motion = noise.Fbm(x, y, 64, 3, salt + 3, 2);
                // The first 6% of each ring is a dark line.
                float sumatra = 0.30f + inasmuch * 0.60f + (motion - 0.5f) * 0.20f, blah = 0.50f + (inasmuch - 0.5f) * 0.20f - (inasmuch < 0.06f ? 0.14f : 0) + (motion - 0.5f) * 0.16f;
                return Texel.Grey(blah, sumatra, 0f);
            }
            default:
            {
                // rippled cells, shiny where cells meet
                var (nearest, second, hit) = noise.Cells(x, y, 9, salt);
                float ruffle = MathF.Sin(nearest * 22) * 0.5f;
                float squeamish = 0.6f - nearest * 0.40f + ruffle * 0.08f;
                float grain = 0.5f + ruffle * 0.06f + (hit - 0.5f) * 0.1f + (second < 0.03f ? 0.1f : 0);
                return Texel.Grey(grain, squeamish, second < 0.03f ? 1 : 0.6f);
            }
        }

        // Captures this call's x, y and salt.
        float Hash(uint more) => noise.Value(x, y, BaseSize, BaseSize, salt + more);
    }

    /// <summary>How much of a texel lies inside a shape, given the distance into it in metres.</summary>
    private static float edgeOf(float insideMetres, ref readonly float texel) => Math.Clamp(0.5f + insideMetres / texel, 0, 1);

    /// <summary>How many cells of the given size fit across a tile.</summary>
    internal static int cellsPer(float cellMetres) => Math.Max(1, (int)MathF.Round(2 / cellMetres));
}
