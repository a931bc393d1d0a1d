using System;

namespace Brarato.Core.Display.Textures;

/// <summary>
/// Close-up fineness — the last texture tier.
/// </summary>
/// <remarks>
/// Photographs are scanned from shapes, so everything a photograph was too big, too even, or too
/// clearly a placed mark to show falls to maps that lay over whatever surface is beneath — which is
/// the whole of what is handed down through the surface families and their finishers. What family
/// would have to teach goes undone instead. It costs nothing that a surface metres across keeps that.
///
/// The fields are a size-agnostic value noise (below), standing on the continent's ocean-floor maps,
/// which is what ties them to the continent they lie on and draws them against family upon family.
/// Each step in it is chosen: octave counts scaling with the map size, so the same features hold at
/// any size, are kept only while their projected period clears a pixel (the alias the photographs
/// taught), are edge-free wherever they tile, and are averaged over an inch so the smallest marks
/// land on a pixel. SizedNoise says why.
///
/// Each family keeps what it is for (moss laying along a joint, crystal along a vein end-on, metal
/// over a coating) rather than everything in one map: paint from one wears a veneer, pale rock wears
/// tin metal, and two family coatings would layer. Coverage thresholds lean far to bare, and a square
/// signs a family twice over, so every belt wears more than its community size sets down.
/// </remarks>
public static class CloseUpTextures
{
    /// <summary>The close-up is a fine thing, so only this far across it.</summary>
    public const float CloseUpMetres = 0.5f;

    /// <summary>Same size as the surface layers — one tier, one size.</summary>
    public const int CloseUpSize = 256;

    /// <summary>Nothing here varies with a look's twist, so it has no variants.</summary>
    public static int Count => Enum.GetValues<CloseUpFamily>().Length;

    public static byte[] Layer(CloseUpFamily family, int size)
    {
        var height = new float[size * size];
        var worn = new float[size * size];
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
        {
            // Each pixel returns a height and a wear value. Height is clamped to 0..1 before the
            // normals are taken, so slopes match the stored alpha. Wear is clamped only when it is
            // packed.
            var (h, w) = At(family, x, y, new SizedNoise(size));
            height[y * size + x] = Math.Clamp(h, 0f, 1f);
            worn[y * size + x] = w;
        }

        // Scanned at a fixed 0.5 m over whatever lies beneath, so a coating grows wherever the close-up
        // is finer rather than keeping only the scale it happened to be drawn at.
        var normals = SurfaceMaps.Normals(height, size, 0.5f / size, 0.004f);

        // Four bytes per pixel: the two normal bytes, then wear, then height. The normals array
        // holds two bytes per pixel.
        var bytes = new byte[size * size * 4];
        for (var i = 0; i < size * size; i++)
        {
            bytes[i * 4] = normals[i * 2];
            bytes[i * 4 + 1] = normals[i * 2 + 1];
            // Wear 0.46 packs as 0.46 × 255 = 117.3, rounded to 117.
            bytes[i * 4 + 2] = (byte)Math.Clamp(MathF.Round(worn[i] * 255f), 0f, 255f);
            bytes[i * 4 + 3] = (byte)Math.Clamp(MathF.Round(height[i] * 255f), 0f, 255f);
        }

        return bytes;
    }

    /// <summary>
    /// Several families can push height outside 0..1 (Crystals adds Light × 2), so the caller's
    /// clamp is what keeps it in range.
    /// </summary>
    private static (float Height, float Wear) At(CloseUpFamily family, int x, int y, SizedNoise noise)
    {
        switch (family)
        {
            case CloseUpFamily.Blades:
                // Where it covers only reads as blades when the blades are their own upright kind — so it
                // carries its own, and every surface under it reads through the ragged thresholds of a
                // wet coating. Coverage leans far bare.
                var bare = 0f;
                // Three stroke sets at different spacings and salts. Taking the maximum keeps
                // overlaps from adding up. A stroke with Mask 1 and Taper 0 gives bare 0.6 and
                // height 0.66.
                foreach (var (spacing, salt) in new[] { (40, 11u), (56, 13u), (72, 17u) })
                {
                    var b = noise.Strokes(x, y, spacing, salt, 1.5f, 0.1f);
                    bare = Math.Max(bare, b.Mask * (0.6f + 0.4f * b.Taper));
                }

                return (0.3f + bare * 0.6f, 0.44f + bare * 0.14f + (noise.Value(x, y, 256, 256, 19) - 0.5f) * 0.04f);

            case CloseUpFamily.Grains:
                // The gaps in the grain, which is what keeps where one piece meets another legible.
                var grains = noise.Cells(x, y, 90, 21);
                // Squaring flattens the middle of a cell: Cell 0.5 gives grain 0.75.
                var grain = 1f - grains.Cell * grains.Cell;
                // Pixels within 0.08 of a cell edge lose 0.05 of wear.
                return (grain * 0.8f, 0.46f + (grain * 0.06f) + ((grains.Jitter - 0.5f) * 0.1f)
                           - (grains.Edge < 0.08f ? 0.05f : 0f));

            case CloseUpFamily.RockGrit:
                // Pale and small: grit for a granite or a basalt to wear. It carries the granite's own
                // warm tone, because that is a tone a sedimentary or a basalt finish does not carry.
                var g = noise.Cells(x, y, 70, 31);
                // A pixel reads as wet only where both the Cell and the Jitter conditions hold.
                var wet = g.Cell < 0.16f && g.Jitter < 0.30f;
                var warm = noise.Value(x, y, 256, 256, 33);
                return (0.5f + ((noise.Fbm(x, y, 12, 12, 35, 3) - 0.5f) * 0.6f) + ((warm - 0.5f) * 0.3f)
                           - (wet ? 0.3f : 0f), 0.5f + ((warm - 0.5f) * 0.12f)
                           + ((g.Jitter - 0.5f) * 0.06f) - (wet ? 0.08f : 0f));

            case CloseUpFamily.Crystals:
                // Jittered into cells and faceted, so the facets are flat, meet at creases, and differ
                // cell to cell — which is what makes a crystal read as faceted at all (a value's creases
                // would be no steeper than the whole). Every facet brightens, with its neighbours less,
                // and the edge of a cell darkens, so a small area shows all of those rather than the dome
                // of one cell.
                var start = noise.Cells(x, y, 28, 41);
                var street = noise.Facets(x, y, 28, 41);
                // Height 0.5 + Light × 2 can exceed 1, and Layer clamps it. The edge test is 0.04
                // for the height dip but 0.035 for the wear rise.
                return (0.5f + (street.Light * 2.0f) - (start.Edge < 0.04f ? 0.2f : 0f),
                           0.48f + (street.Light * 0.5f) + (start.Edge < 0.035f ? 0.08f : 0f)
                               + ((noise.Value(x, y, 256, 256, 43) - 0.5f) * 0.03f));

            case CloseUpFamily.Crust:
                // Where cells meet there is no crust: a join is what gets stood at, and crust between two
                // pieces would read as joined. Pieces up through rubble mid-cell.
                var k = noise.Cells(x, y, 18, 51);
                // Within 0.035 of an edge, height drops by 0.4 and wear by 0.1.
                var keep = k.Edge >= 0.035f;
                var crack = noise.Value(x, y, 256, 256, 53);
                return (0.55f + ((crack - 0.5f) * 0.3f) + ((1f - k.Cell) * 0.15f) - (keep ? 0f : 0.4f),
                           0.5f + ((crack - 0.5f) * 0.1f) - (keep ? 0f : 0.1f));

            case CloseUpFamily.Smooth:
                // A rounded slope is the lowest part of a surface. No marks: only a broad, gentle rise.
                var far = noise.Fbm(x, y, 4, 4, 61, 3);
                return (far, 0.5f + ((far - 0.5f) * 0.04f) + ((noise.Value(x, y, 256, 256, 63) - 0.5f) * 0.01f));

            case CloseUpFamily.Veins:
                // Veins of two sizes: fine grain (a continental veining for basalt and sandstone, both FBM
                // lineage) and broad veins (a feldspar's seams, whose lineage is granite's value waves) —
                // both renderings a heightfield patch makes of a vein at a scale a shader's output resolves.
                var fine = noise.Strokes(x, y, 20, 71, 2.6f, 0.05f);
                var broad = noise.Strokes(x, y, 52, 73, 1.8f, 0.04f);
                var bite = Math.Max(fine.Mask, broad.Mask * 0.6f);
                return (0.4f + bite * 0.5f + ((noise.Value(x, y, 256, 256, 75) - 0.5f) * 0.1f),
                           0.5f + bite * 0.07f + ((noise.Value(x, y, 256, 256, 77) - 0.5f) * 0.03f));

            case CloseUpFamily.Fibre:
                // A whorl is a year of growth, far out of reach (for fidelity and a shader alike), so what
                // is left of a wood is its grain across and its low figure: the same grain in one direction,
                // which is what makes fibre toward one edge and belongs to nothing that lies still.
                var whorl = noise.Fbm(x, y, 3, 120, 81, 3);
                // Knots are hashed on blocks size/128 wide and size/32 tall, which is 2 by 8
                // pixels at 256. Math.Max keeps the divisor at least 1 on maps smaller than 128 or
                // 32.
                var knot = noise.Hash(x / Math.Max(1, noise.Size / 128), y / Math.Max(1, noise.Size / 32), 83) < 0.03f;
                return (0.5f + ((whorl - 0.5f) * 0.9f) - (knot ? 0.25f : 0f), 0.5f + ((whorl - 0.5f) * 0.12f) - (knot ? 0.06f : 0f));

            case CloseUpFamily.Metal:
                // Forged, not made: pieces of a few inches under scale and cover both, since a forged
                // surface with neither reads as a cut of leather or slate.
                var forged = noise.Cells(x, y, 16, 91);
                var brushed = noise.Fbm(x, y, 200, 2, 93, 2);
                // Only cells with Cell below 0.5 are raised, by up to 0.3 at Cell 0, and this
                // lowers height.
                var raised = forged.Cell < 0.5f ? (0.5f - forged.Cell) * 0.6f : 0f;
                return (0.6f - raised + ((brushed - 0.5f) * 0.1f), 0.5f - (raised * 0.08f) + ((brushed - 0.5f) * 0.05f));

            case CloseUpFamily.Weave:
                // A 64-thread weave at this map's size.
                var wires = (x + 0.5f) * 64f / noise.Size;
                var across = (y + 0.5f) * 64f / noise.Size;
                // The parity of the summed thread indices picks which direction's ripple shows.
                // sin of the fractional part is 0 at a thread's edges and 1 at its middle.
                var s = MathF.Sin(((((int)wires + (int)across & 1) == 0 ? wires : across) % 1f) * MathF.PI);
                return (0.3f + (s * 0.5f), 0.47f + (s * 0.08f) + ((noise.Value(x, y, 256, 256, 101) - 0.5f) * 0.03f));

            case CloseUpFamily.Tooled:
                var strokes = noise.Strokes(x, y, 24, 111, 1.9f, 0.12f);
                var chip = noise.Value(x, y, 256, 256, 113);
                return (0.55f - (strokes.Mask * 0.3f) + ((chip - 0.5f) * 0.25f),
                           0.5f - (strokes.Mask * 0.05f) + ((chip - 0.5f) * 0.08f));

            default:
                // Unspecified, and what keeps an unrecognised family drawable.
                var t = noise.Fbm(x, y, 3, 3, 121, 2);
                // Cracks need both a low Cell and a low Jitter.
                var (cell, _, jitter) = noise.Cells(x, y, 30, 123);
                var crackMask = cell < 0.06f && jitter < 0.2f;
                // Besides t, the diagonal term (x + y) × 3 / size runs six full cycles corner to
                // corner.
                return (0.5f + (MathF.Sin(((t * 6f) + ((x + y) * 3f / noise.Size)) * MathF.Tau) * 0.15f) - (crackMask ? 0.3f : 0f),
                           0.5f + (MathF.Sin(((t * 6f) + ((x + y) * 3f / noise.Size)) * MathF.Tau) * 0.015f) + (crackMask ? 0.06f : 0f));
        }
    }
}
