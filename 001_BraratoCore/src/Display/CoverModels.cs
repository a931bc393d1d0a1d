/*
 * Builds ground-cover meshes procedurally. For maps a variety name to a builder and its fixed
 * arguments, and each builder places its parts from seeded Hash rolls, so the same name always
 * gives the same geometry. Builders grow three lists (positions, uvs, indices) through helpers
 * such as Strip, PhotoLeaf, Card, Cylinder and Twig's local Tube. Each helper records
 * positions.Count before appending, so its indices address only its own vertices. Every builder
 * except Clump ends in Finish, which reverses each triangle's winding and derives smooth normals.
 * Texture placement comes from the atlas rect tables, which the leaf, frond and grass builders
 * index with rolls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Brarato.Core.Display;

// Procedural geometry for the ground cover (GroundCover): each variety yields a
// mesh in ONE pose, built from a fixed seed — the world is cheap copies of a
// few variants, never randomness.
public static class CoverModels
{
    /// <summary>
    /// Resolves a variety name to a mesh, building it again on every call; an unrecognised name
    /// gives null, so callers must check. Each stone and stone_far pair shares its seed and
    /// flattening, but the far one is built from a once-split icosphere (80 triangles) instead of
    /// the default twice-split one (320). Every far-stone vertex therefore coincides with a vertex
    /// of its near twin.
    /// </summary>
    public static CoverModel? For(string name) => name switch
    {
        "grass_cards" => Clump((0f, 0f, 1f, 1f)),
        "grass_card_a" => Clump(ClumpRects[0]),
        "grass_card_b" => Clump(ClumpRects[1]),
        "grass_card_c" => Clump(ClumpRects[2]),
        "stone_a" => Stone(11, 0.70f),
        "stone_b" => Stone(23, 0.55f),
        "stone_c" => Stone(37, 0.85f),
        "stone_far_a" => Stone(11, 0.70f, 1),
        "stone_far_b" => Stone(23, 0.55f, 1),
        "stone_far_c" => Stone(37, 0.85f, 1),
        "fern_far_a" => Fronds(5, 5, 0.32f),
        "fern_far_b" => Fronds(17, 7, 0.45f),
        "reed_a" => Reeds(3, 7),
        "reed_b" => Reeds(29, 10),
        "succulent_a" => Rosette(4, 12),
        "succulent_b" => Rosette(13, 16),
        "sprout_a" => Sprouts(6, 2),
        "sprout_b" => Sprouts(21, 3),
        "crystal_a" => Crystals(7, 4),
        "crystal_b" => Crystals(31, 6),
        "crust_a" => Plates(8, 4),
        "crust_b" => Plates(19, 6),
        "salt_a" => SaltCubes(9, 6),
        "salt_b" => SaltCubes(27, 10),
        "shell_a" => Shell(14, 14),
        "shell_b" => Shell(33, 0),
        "moss_a" => Cushion(5, 1.0f, 1.0f, 0.10f, 0.6f),
        "moss_b" => Cushion(9, 1.3f, 0.75f, 0.10f, 0.6f),
        "hummock_a" => Cushion(12, 1.0f, 1.0f, 0.30f, 1.1f),
        "hummock_b" => Cushion(27, 1.25f, 0.8f, 0.26f, 1.2f),
        "twig_a" => Twig(3, 1),
        "twig_b" => Twig(8, 2),
        "litter_a" => Leaves(4, 9),
        "litter_b" => Leaves(15, 12),
        "bromeliad_a" => Bromeliad(23, 16),
        "orchid_a" => Orchid(19, 3),
        "heliconia_a" => Heliconia(29, 3),
        "bigleaf_a" => BigLeaves(11, 6, true),
        "bigleaf_b" => BigLeaves(31, 7, false),
        "bigflower_a" => BigFlower(5, false),
        "bigflower_b" => BigFlower(17, true),
        "youngpalm_a" => Fronds(53, 9, 0.95f),
        "lilypad_a" => LilyPads(7, 6, true),
        "lilypad_b" => LilyPads(19, 4, false),
        _ => null,
    };

    /// <summary>
    /// These equal the literal u values that the builders below pass to Strip, 2 for stalks and 3
    /// for petals, bracts and flares, and Strip writes them straight into uv.x. Those calls use the
    /// literals, so changing a constant here does not change them.
    /// </summary>
    public const float StalkU = 2f;
    public const float FlowerU = 3f;

    // the three grass-card atlas rects
    public static readonly (float u0, float v0, float u1, float v1)[] ClumpRects =
    {
        (0.2388f, 0.8833f, 0.501f, 0.986f),
        (0.5762f, 0.8618f, 0.79f, 0.993f),
        (0.0249f, 0.8706f, 0.2017f, 0.978f),
    };

    // photo_leaf: a species = one region of BigLeafRects; the GEOMETRY is
    // shared: one spine, one recipe. Round leaves take the first four regions,
    // long ones the next seven.
    private static (float u0, float v0, float u1, float v1) BigLeaf(bool round, float roll) =>
        round ? BigLeafRects[(int)(roll * 4) % 4] : BigLeafRects[4 + (int)(roll * 7) % 7];

    // one leaf blade: from the foot along dir, length out, split into five
    // stations; droop bends the tip down, cup stands the edges up.
    private static void PhotoLeaf(List<Vector3> positions, List<Vector2> uvs, List<int> indices,
        Vector3 foot, Vector3 dir, float length, (float u0, float v0, float u1, float v1) rect,
        float droop, float cup)
    {
        // PhotoLeaf flattens dir onto the ground plane to build a horizontal binormal, so the
        // blade's width stays level even when dir climbs steeply. The small X nudge keeps
        // Normalize from receiving a zero vector when dir points straight up.
        var flat = dir; flat.Y = 0; var p = Vector3.Normalize(flat + new Vector3(0.0001f, 0, 0));
        var binormal = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, p));
        // Width follows the atlas rect's aspect, with the rect's V span taken as the leaf's
        // length. For a 0.2×0.3 rect and length 0.6, the half-width is 0.6×0.2/0.3×0.5 = 0.2.
        float halfWidth = length * (rect.u1 - rect.u0) / (rect.v1 - rect.v0) * 0.5f;
        // Five spine points come from a quadratic Bézier whose control sits halfway out along dir.
        // Its end lies at 92% of length, lowered by length×droop, so droop 0 gives a straight
        // blade 0.92×length long.
        var spine = Curve(foot, foot + dir * length * 0.5f, foot + dir * length * 0.92f
            - new Vector3(0, length * droop, 0), 5);
        // This leaf's vertices start here; it adds 15 vertices (three across each of five
        // stations) and 16 triangles.
        int vbase = positions.Count;
        for (int j = 0; j < 5; j++)
        {
            float s = j / 4f;   // 0 base .. 1 tip
            // Cup lifts both edge vertices but never the mid-rib. The lift is 30% of cup×halfWidth
            // at base and tip and reaches the full amount at mid-blade, where sin(πs) is 1.
            var up = new Vector3(0, cup * halfWidth * (0.3f + 0.7f * MathF.Sin(s * MathF.PI)), 0);
            // The blade runs along the rect's V axis, so this value moves from v1 at the base to
            // v0 at the tip. Across the blade, U runs from u1 on the minus-binormal edge to u0 on
            // the plus edge.
            float u = rect.v1 - (rect.v1 - rect.v0) * s;
            // Each station stores minus edge, spine, plus edge in that order; the index step of 3
            // below depends on this order.
            positions.AddRange(new[] { spine[j] - binormal * halfWidth + up,
                spine[j], spine[j] + binormal * halfWidth + up });
            uvs.AddRange(new[] { new Vector2(rect.u1, u), new Vector2((rect.u0 + rect.u1) * 0.5f, u),
                new Vector2(rect.u0, u) });
        }
        for (int j = 0; j + 1 < 5; j++)
        {
            for (int c = 0; c < 2; c++)
            {
                int a = vbase + j * 3 + c;
                // With three vertices per station, a+3 is the same column one station further out
                // and a+4 is the next column there. Each pass therefore covers one half-strip
                // between spine and edge with two triangles.
                indices.AddRange(new[] { a, a + 4, a + 1, a, a + 3, a + 4 });
            }
        }
    }

    /// <summary>
    /// LilyPads lays pads flat as PhotoLeafs with no droop and a slight cup, drawing from the round
    /// BigLeafRects regions. The first pad sits at the origin and the rest at seeded radii around
    /// it; an optional flower sits on the first pad.
    /// </summary>
    public static CoverModel LilyPads(int seed, int pads, bool flower)
    {
        var positions = new List<Vector3>();
        var uvs = new List<Vector2>();
        var indices = new List<int>();
        var centre = Vector3.Zero;
        for (int i = 0; i < pads; i++)
        {
            // Pads are spread evenly round the circle, each turned by its own roll. The per-pad
            // salt bands are 10 apart, so every roll stays distinct only while pads is at most 10.
            float a = 2 * MathF.PI * i / pads + Hash(seed, i);
            float rad = i == 0 ? 0 : 0.18f + 0.26f * Hash(seed, 10 + i);
            // Each later pad is raised 0.004 above the one before it, so overlapping pads never
            // share a plane.
            var foot = new Vector3(MathF.Cos(a) * rad, 0.004f * i, MathF.Sin(a) * rad);
            float len = 0.24f + 0.16f * Hash(seed, 20 + i);
            float ang = Hash(seed, 30 + i) * 6.2831853f;
            var dir = new Vector3(MathF.Cos(ang), 0, MathF.Sin(ang));
            // The foot is pulled back half a length along dir so the pad straddles its sample
            // point. BigLeaf(true, roll) picks one of the first four BigLeafRects entries; for
            // example, a roll of 0.6 gives (int)2.4 = index 2.
            PhotoLeaf(positions, uvs, indices, foot - dir * len * 0.5f, dir, len,
                BigLeaf(true, Hash(seed, 40 + i)), 0, 0.05f);
            // Only pad 0's foot is kept. Its radius is 0 and its lift is 0×0.004, so that foot is
            // the origin, and the flower is anchored there.
            centre = i == 0 ? foot : centre;
        }
        if (flower)
        {
            // a flower sitting just proud of the first pad: outer ring + inner ring
            var flowerCentre = centre + new Vector3(0.02f, 0.03f, -0.01f);
            for (int ring = 0; ring < 2; ring++)
            {
                int count = ring == 0 ? 10 : 8;
                for (int i = 0; i < count; i++)
                {
                    // The outer ring has 10 petals and the inner ring 8. The inner ring is turned
                    // a further 0.3 rad, and each petal is offset by 0.2 times its own roll.
                    float a = 2 * MathF.PI * i / count + ring * 0.3f + 0.2f * Hash(seed, 60 + i + ring * 20);
                    var side = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
                    float width = ring == 0 ? 0.07f : 0.055f;
                    float lift = ring == 0 ? 0.35f : 0.9f;   // inner petals stand steeper
                    // The tip sits width out along a direction raised by lift radians, plus 0.012
                    // up. For an outer petal that is 0.07×cos 0.35 ≈ 0.066 out and 0.07×sin 0.35 +
                    // 0.012 ≈ 0.036 up.
                    var tip = flowerCentre + side * width * MathF.Cos(lift)
                        + new Vector3(0, width * MathF.Sin(lift) + 0.012f, 0);
                    var mid = flowerCentre + side * width * 0.5f * MathF.Cos(lift * 0.6f)
                        + new Vector3(0, width * 0.3f * MathF.Sin(lift), 0);
                    // Each petal is a three-point ribbon, narrow at the heart, widest mid-petal
                    // and pinched at the tip. Its width runs perpendicular to the petal's heading.
                    Strip(positions, uvs, indices, new[] { flowerCentre, mid, tip },
                        Vector3.Cross(Vector3.UnitY, side), new[] { 0.006f, 0.017f, 0.003f }, 3);
                }
            }
        }
        return Finish(positions, indices, uvs.ToArray());
    }

    // a ribbon along a spine: two vertices per spine point, half-width half[j]
    // to either side; uv = (u, fraction along the spine).
    private static void Strip(List<Vector3> positions, List<Vector2> uvs, List<int> indices,
        Vector3[] spine, Vector3 side, float[] half, float u)
    {
        // Strip needs a matching entry in half for every spine point. A one-point spine would make
        // v a zero-by-zero division, so a spine needs at least two points.
        int vbase = positions.Count;
        for (int j = 0; j < spine.Length; j++)
        {
            // Width is applied along the one side vector for every point, so a strip twists only
            // if its spine does. Side is not normalised here, so its length scales every
            // half-width.
            positions.AddRange(new[] { spine[j] - side * half[j], spine[j] + side * half[j] });
            float v = j / (float)(spine.Length - 1);
            // Both vertices of a row share one UV, so a strip samples a single texture column u
            // along its length rather than spanning the texture across its width.
            uvs.AddRange(new[] { new Vector2(u, v), new Vector2(u, v) });
        }
        for (int j = 0; j + 1 < spine.Length; j++)
        {
            int a = vbase + j * 2;
            // Row j's pair is a (minus side) and a+1 (plus side), and a+2 and a+3 are the next
            // row, giving two triangles per segment.
            indices.AddRange(new[] { a, a + 1, a + 3, a, a + 3, a + 2 });
        }
    }

    // quadratic Bézier a -> b -> c sampled at `points` evenly spaced parameters
    private static Vector3[] Curve(Vector3 a, Vector3 b, Vector3 c, int points) =>
        Enumerable.Range(0, points).Select(i => i / (float)(points - 1))
            .Select(t => (1 - t) * (1 - t) * a + 2 * (1 - t) * t * b + t * t * c).ToArray();

    /// <summary>
    /// Bromeliad builds a rosette of ribbon leaves rising from just above the ground, with six
    /// upright bracts at its heart. The bracts use u = 1 and the leaves 0.25.
    /// </summary>
    public static CoverModel Bromeliad(int seed, int leaves)
    {
        var positions = new List<Vector3>();
        var uvs = new List<Vector2>();
        var indices = new List<int>();
        for (int i = 0; i < leaves; i++)
        {
            // Every third leaf (i = 0, 3, 6, …) is an inner leaf, shorter and steeper than the
            // rest. With 16 leaves that makes six inner and ten outer.
            bool inner = i % 3 == 0;
            // The angle advances by 2.618/leaves of a full turn per leaf rather than 1/leaves, so
            // consecutive leaves land far apart instead of side by side. The roll adds half a
            // radian times its value.
            float a = 2 * MathF.PI * i / leaves * 2.618f + Hash(seed, i) * 0.5f;
            var dir = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
            float reach = (inner ? 0.3f : 0.42f) * (0.85f + 0.3f * Hash(seed, 30 + i));
            float rise = inner ? 1.1f : 0.65f;
            // The spine has four points. Its control point rises to reach×rise, and the tip comes
            // back down to 55% of that height at full reach, so the leaf arches.
            var spine = Curve(new Vector3(0, 0.02f, 0), dir * reach * 0.25f + new Vector3(0, reach * rise, 0),
                dir * reach + new Vector3(0, reach * rise * 0.55f, 0), 4);
            float width = 0.035f * (0.9f + 0.2f * Hash(seed, 60 + i));
            // Half-widths go from 80% at the base to full width at the second point, then down to
            // a near-point 0.004 at the tip.
            Strip(positions, uvs, indices, spine, Vector3.Cross(Vector3.UnitY, dir),
                new[] { width * 0.8f, width, width * 0.8f, 0.004f }, 0.25f);
        }
        for (int i = 0; i < 6; i++)     // the bracts at the heart of the rosette
        {
            float a = 2 * MathF.PI * i / 6 + Hash(seed, 90 + i);
            var dir = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
            float height = 0.22f + 0.12f * Hash(seed, 100 + i);
            // The bracts start 0.05 up and lean out only 0.02, then 0.06, while reaching 0.22 plus
            // 0.12 of a roll in height, so they stand nearly upright.
            var spine = Curve(new Vector3(0, 0.05f, 0), dir * 0.02f + new Vector3(0, height * 0.6f, 0),
                dir * 0.06f + new Vector3(0, height, 0), 3);
            Strip(positions, uvs, indices, spine, Vector3.Cross(Vector3.UnitY, dir),
                new[] { 0.03f, 0.022f, 0.003f }, 1f);
        }
        return Finish(positions, indices, uvs.ToArray());
    }

    /// <summary>
    /// Orchid builds three low strap leaves, then sprays arching from the centre. Each spray adds a
    /// five-point stem ribbon (10 vertices) and five star flowers (55 vertices).
    /// </summary>
    public static CoverModel Orchid(int seed, int sprays)
    {
        var positions = new List<Vector3>();
        var uvs = new List<Vector2>();
        var indices = new List<int>();
        for (int i = 0; i < 3; i++)     // three low leaves
        {
            float a = 2 * MathF.PI * i / 3 + Hash(seed, i);
            var dir = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
            // Each low leaf's control point rises to 0.1, and its tip drops back to 0.05 at 0.22
            // reach, so the leaf lies in a low arch.
            var spine = Curve(new Vector3(0, 0.01f, 0), dir * 0.08f + new Vector3(0, 0.1f, 0),
                dir * 0.22f + new Vector3(0, 0.05f, 0), 4);
            Strip(positions, uvs, indices, spine, Vector3.Cross(Vector3.UnitY, dir),
                new[] { 0.02f, 0.03f, 0.025f, 0.004f }, 0.25f);
        }
        for (int s = 0; s < sprays; s++)
        {
            float a = Hash(seed, 20 + s) * 6.2831853f;
            var dir = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
            var side = Vector3.Cross(Vector3.UnitY, dir);
            float height = 0.3f + 0.15f * Hash(seed, 30 + s);
            var p0 = new Vector3(0, 0.02f, 0);
            var p1 = dir * 0.05f + new Vector3(0, height * 1.1f, 0);
            var p2 = dir * 0.22f + new Vector3(0, height * 0.75f, 0);
            // The spray follows a five-point Bézier whose control point p1 stands higher than both
            // ends. The stem therefore rises, then bends over towards p2 at 0.22 out from the
            // centre.
            Strip(positions, uvs, indices, Curve(p0, p1, p2, 5), side,
                new[] { 0.006f, 0.005f, 0.005f, 0.004f, 0.003f }, 0.25f);
            for (int f = 0; f < 5; f++)     // five star flowers hung along the arching spray
            {
                // Flowers sit at Bézier parameters 0.5, 0.61, 0.72, 0.83 and 0.94. They are
                // evaluated with the same formula Curve uses, so they land on the stem, then
                // dropped 0.01 to hang below it.
                float t = 0.5f + 0.11f * f;
                var at = (1 - t) * (1 - t) * p0 + 2 * (1 - t) * t * p1 + t * t * p2 - new Vector3(0, 0.01f, 0);
                // Facing points out along dir, swung sideways by the roll and tilted up by 0.3
                // before normalising. Because dir is a horizontal unit vector and side is
                // perpendicular to it, facing always keeps a horizontal part, so the cross with
                // UnitY below never degenerates.
                var facing = Vector3.Normalize(dir + side * (Hash(seed, 40 + s * 8 + f) - 0.5f) + new Vector3(0, 0.3f, 0));
                var u = Vector3.Normalize(Vector3.Cross(facing, Vector3.UnitY));
                var v = Vector3.Cross(u, facing);
                float radius = 0.028f * (0.85f + 0.3f * Hash(seed, 60 + s * 8 + f));
                // centre records the hub vertex's index; the ten rim vertices follow it, so rim
                // vertex k is centre + 1 + k.
                int centre = positions.Count;
                positions.Add(at);
                // The hub uses uv (1, 0) and the rim (1, 1), giving each flower a V gradient from
                // its centre to its points.
                uvs.Add(new Vector2(1f, 0f));
                for (int j = 0; j < 10; j++)
                {
                    float ang = 2 * MathF.PI * j / 10;
                    // Even rim vertices sit at full radius and odd ones at 45%, which gives five
                    // points. All rim vertices are pushed forward 15% of the radius along facing,
                    // so the star forms a shallow cone.
                    float r = radius * (j % 2 == 0 ? 1 : 0.45f);
                    positions.Add(at + (u * MathF.Cos(ang) + v * MathF.Sin(ang)) * r + facing * radius * 0.15f);
                    uvs.Add(new Vector2(1f, 1f));
                }
                for (int j = 0; j < 10; j++)
                {
                    // A ten-triangle fan round the hub; the modulo closes the last triangle back
                    // onto rim vertex 0.
                    indices.AddRange(new[] { centre, centre + 1 + j, centre + 1 + (j + 1) % 10 });
                }
            }
        }
        return Finish(positions, indices, uvs.ToArray());
    }

    /// <summary>
    /// BigLeaves gives each leaf a short stalk strip from the origin up to a foot, then a PhotoLeaf
    /// from that foot. With round set, leaves draw from the first four BigLeafRects and get a
    /// higher stalk and a shorter, steeper, less drooping blade than the long variety.
    /// </summary>
    public static CoverModel BigLeaves(int seed, int leaves, bool round)
    {
        var positions = new List<Vector3>();
        var uvs = new List<Vector2>();
        var indices = new List<int>();
        for (int i = 0; i < leaves; i++)
        {
            float a = 2 * MathF.PI * i / leaves + Hash(seed, i) * 0.9f;
            var dir = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
            var side = Vector3.Cross(Vector3.UnitY, dir);
            float reach = (round ? 0.28f : 0.18f) + 0.3f * Hash(seed, 20 + i);
            // The foot sits 0.06 plus 0.06 of a roll out from the centre at height reach. The
            // stalk's three-point curve leaves the ground nearly vertically, then bends towards
            // the foot.
            var foot = dir * (0.06f + 0.06f * Hash(seed, 25 + i)) + new Vector3(0, reach, 0);
            Strip(positions, uvs, indices,
                Curve(Vector3.Zero, dir * 0.02f + new Vector3(0, reach * 0.6f, 0), foot, 3),
                side, new[] { 0.011f, 0.009f, 0.007f }, 2);
            float rise = (round ? 0.55f : 0.35f) + 0.45f * Hash(seed, 30 + i);
            // rise is an elevation in radians; 0.55 makes a blade about 31.5° above horizontal.
            // Building the blade as dir×cos + up×sin keeps it unit length before Normalize.
            var blade = Vector3.Normalize(dir * MathF.Cos(rise) + new Vector3(0, MathF.Sin(rise), 0));
            float length = (round ? 0.4f : 0.45f) + (round ? 0.15f : 0.2f) * Hash(seed, 40 + i);
            PhotoLeaf(positions, uvs, indices, foot, blade, length, BigLeaf(round, Hash(seed, 50 + i)),
                (round ? 0.2f : 0.35f) + 0.15f * Hash(seed, 60 + i), 0.25f);
        }
        return Finish(positions, indices, uvs.ToArray());
    }

    /// <summary>
    /// Heliconia gives each stalk a stem and two leaves on short petioles at 45% and 70% of its
    /// height. Stalk 0 is drawn taller, 1.35 against 0.8 before the roll, and alone carries a
    /// hanging column of bracts.
    /// </summary>
    public static CoverModel Heliconia(int seed, int stalks)
    {
        var positions = new List<Vector3>();
        var uvs = new List<Vector2>();
        var indices = new List<int>();
        for (int s = 0; s < stalks; s++)
        {
            float a = Hash(seed, s) * 6.2831853f;
            var dir = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
            var side = Vector3.Cross(Vector3.UnitY, dir);
            // Each root lies 0.1 times a roll from the centre along the stalk's own heading, and
            // its crown leans a further 0.08 that way.
            var root = dir * 0.1f * Hash(seed, 10 + s);
            float height = (s == 0 ? 1.35f : 0.8f) + 0.3f * Hash(seed, 20 + s);
            var crown = root + dir * 0.08f + new Vector3(0, height, 0);
            Strip(positions, uvs, indices,
                Curve(root, root + new Vector3(0, height * 0.5f, 0), crown, 4),
                side, new[] { 0.018f, 0.015f, 0.012f, 0.01f }, 2);
            for (int l = 0; l < 2; l++)
            {
                // The two leaves turn +0.9 and −1.4 rad from the stalk heading, plus a roll, so
                // they fan out to opposite sides.
                float ang = a + (l == 0 ? 0.9f : -1.4f) + Hash(seed, 30 + s * 4 + l);
                var lean = new Vector3(MathF.Cos(ang), 0, MathF.Sin(ang));
                var attach = Vector3.Lerp(root, crown, 0.45f + 0.25f * l);
                // The wrist is 0.08 out along lean and 0.12 up from the attachment point. A
                // two-point strip between them forms the petiole, and the blade starts at the
                // wrist.
                var wrist = attach + lean * 0.08f + new Vector3(0, 0.12f, 0);
                Strip(positions, uvs, indices, new[] { attach, wrist },
                    Vector3.Cross(Vector3.UnitY, lean), new[] { 0.01f, 0.008f }, 2);
                float rise = 0.75f + 0.35f * Hash(seed, 50 + s * 4 + l);
                var blade = Vector3.Normalize(lean * MathF.Cos(rise) + new Vector3(0, MathF.Sin(rise), 0));
                // Leaves are 0.7 plus 0.25 of a roll long, with fixed droop 0.3 and cup 0.2, drawn
                // from the long BigLeafRects regions. For example, BigLeaf(false, 0.6) gives 4 +
                // (int)4.2 = index 8.
                PhotoLeaf(positions, uvs, indices, wrist, blade,
                    0.7f + 0.25f * Hash(seed, 40 + s * 4 + l),
                    BigLeaf(false, Hash(seed, 60 + s * 4 + l)), 0.3f, 0.2f);
            }
            if (s == 0)
            {
                // the hanging bracts ride the first, tallest stalk: eight
                // alternating flaps stepping down from the crown
                for (int r = 0; r < 8; r++)
                {
                    // Bract r hangs 0.07 + 0.085r below the crown, so the last one (r = 7) sits
                    // 0.665 down.
                    var hang = crown - new Vector3(0, 0.07f + 0.085f * r, 0);
                    var shed = side * (r % 2 == 0 ? 1 : -1);    // alternating sides
                    // Width shrinks by 6% of the first bract's width per step, from 0.17 at r = 0
                    // to 0.17×0.58 ≈ 0.099 at r = 7.
                    float w = 0.17f * (1 - 0.06f * r);
                    // Each bract runs outward along shed, dips at 60% of its reach, then rises 35%
                    // of w at the tip. It takes its width along dir, the stalk's heading, because
                    // side already carries the outward reach.
                    Strip(positions, uvs, indices, new[] { hang, hang + shed * w * 0.6f
                        - new Vector3(0, w * 0.15f, 0), hang + shed * w + new Vector3(0, w * 0.35f, 0) },
                        dir, new[] { 0.055f, 0.07f, 0.008f }, 3);
                }
            }
        }
        return Finish(positions, indices, uvs.ToArray());
    }

    /// <summary>
    /// Plain flowers get two or three leafy stalks, each crowned with a ten-petal bloom. The torch
    /// form has three stalks: the first is shorter, leafless and bears layered flares, while the
    /// other two are taller and carry five leaves each but no bloom.
    /// </summary>
    public static CoverModel BigFlower(int seed, bool torch)
    {
        var positions = new List<Vector3>();
        var uvs = new List<Vector2>();
        var indices = new List<int>();
        // (int)(roll×2) adds 0 or 1, so a plain flower has 2 or 3 stalks as long as the roll stays
        // below 1.
        int stalks = torch ? 3 : 2 + (int)(Hash(seed, 1) * 2);
        for (int s = 0; s < stalks; s++)
        {
            float a = 2 * MathF.PI * s / stalks + Hash(seed, 2 + s);
            var dir = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
            var side = Vector3.Cross(Vector3.UnitY, dir);
            var root = dir * (0.06f + 0.08f * Hash(seed, 10 + s));
            bool water = !torch || s == 0;      // torch: only the first stalk flowers
            float height = torch ? (s == 0 ? 0.95f : 1.35f) + 0.25f * Hash(seed, 20 + s)
                : 0.85f + 0.3f * Hash(seed, 20 + s);
            var crown = root + dir * 0.06f + new Vector3(0, height, 0);
            Strip(positions, uvs, indices,
                Curve(root, root + new Vector3(0, height * 0.5f, 0), crown, 4),
                side, new[] { 0.016f, 0.014f, 0.012f, 0.01f }, 2);
            // l is this stalk's leaf count: 0 on the torch's flowering stalk and 5 everywhere
            // else. i is the loop counter declared alongside it.
            for (int l = torch ? (s == 0 ? 0 : 5) : 5, i = 0; i < l; i++)
            {
                // On torch plants leaves climb evenly from 30% to 90% of the stalk (0.3, 0.45,
                // 0.6, 0.75, 0.9); on plain ones, from 6% to 61%. Math.Max keeps the divisor at
                // least 1 when l is 1.
                float fraction = (torch ? 0.3f : 0.06f)
                    + (torch ? 0.6f : 0.55f) * i / Math.Max(1, l - 1);
                // Consecutive leaves alternate ±1.4 rad off the stalk heading, with (roll −
                // 0.5)×0.8 rad of jitter.
                float ang = a + (i % 2 == 0 ? 1.4f : -1.4f) + (Hash(seed, 30 + s * 8 + i) - 0.5f) * 0.8f;
                var lean = new Vector3(MathF.Cos(ang), 0, MathF.Sin(ang));
                float rise = (torch ? 0.5f : 0.7f) + 0.4f * Hash(seed, 40 + s * 8 + i);
                var blade = Vector3.Normalize(lean * MathF.Cos(rise) + new Vector3(0, MathF.Sin(rise), 0));
                PhotoLeaf(positions, uvs, indices, Vector3.Lerp(root, crown, fraction), blade,
                    (torch ? 0.42f : 0.5f) + 0.16f * Hash(seed, 50 + s * 8 + i),
                    BigLeaf(false, Hash(seed, 60 + s * 8 + i)), 0.25f, 0.2f);
            }
            // Stalks that do not flower stop after their leaves; on a plain flower water is true
            // for every stalk.
            if (!water) continue;
            if (torch)
            {
                // the torch bloom rising upright from the crown: three nested
                // rings of flares opening wider outward, and a steep inner ring
                for (int w = 0; w < 4; w++)
                {
                    // The four rings hold 10, 8, 6 and 7 flares. Rings 0–2 narrow (0.13, 0.105,
                    // 0.08) and climb more steeply (rise 0.15, 0.6, 1.05) as w grows. Ring 3 is
                    // the steep inner ring, its outward ray cut to 35% under a rise of 1.6.
                    int petals = w == 3 ? 7 : 10 - w * 2;
                    for (int i = 0; i < petals; i++)
                    {
                        float ang = 2 * MathF.PI * i / petals + w * 0.4f + Hash(seed, 70 + w * 12 + i);
                        var ray = new Vector3(MathF.Cos(ang), 0, MathF.Sin(ang));
                        float width = w == 3 ? 0.09f : 0.13f - 0.025f * w;
                        float rise = w == 3 ? 1.6f : 0.15f + 0.45f * w;
                        var blade = Vector3.Normalize(ray * (w == 3 ? 0.35f : 1) + new Vector3(0, rise, 0));
                        // Each ring sits 0.012 above the last on the crown, so the layers stack
                        // instead of sharing one height.
                        var at = crown + new Vector3(0, w * 0.012f, 0);
                        Strip(positions, uvs, indices, new[] { at, at + blade * width * 0.55f,
                            at + blade * width + new Vector3(0, width * (w == 3 ? 0.1f : 0.35f), 0) },
                            Vector3.Cross(Vector3.UnitY, ray), w == 3 ? new[] { 0.012f, 0.01f, 0.002f }
                            : new[] { 0.018f, 0.032f - 0.004f * w, 0.006f }, 3);
                    }
                }
                // The torch bloom replaces the plain one; continue skips the two-ring flower
                // below.
                continue;
            }
            for (int i = 0; i < 10; i++)    // two rings of five petals at the crown,
            {                               // the second turned off the first
                // The angle uses i/5, so petals i and i + 5 share a base direction, and the second
                // ring is then turned 0.6 rad off the first.
                float ang = 2 * MathF.PI * i / 5 + (i >= 5 ? 0.6f : 0) + Hash(seed, 80 + s * 8 + i);
                var ray = new Vector3(MathF.Cos(ang), 0, MathF.Sin(ang));
                // Petals 0, 3, 6 and 9 droop at a fixed −0.5; the rest take −0.1 plus half a roll.
                float rise = i % 3 == 0 ? -0.5f : -0.1f + 0.5f * Hash(seed, 90 + s * 8 + i);
                var blade = Vector3.Normalize(ray + new Vector3(0, rise, 0));
                float width = (i >= 5 ? 0.11f : 0.15f) + 0.05f * Hash(seed, 100 + s * 8 + i);
                // Each petal's base is lifted 0.01 per index, so the ten overlapping petals stack.
                var at = crown + new Vector3(0, 0.01f * i, 0);
                // flutter moves the two inner spine points up and down by opposite amounts, giving
                // the petal a slight wave.
                var flutter = new Vector3(0, 0.012f * (Hash(seed, 110 + s * 8 + i) - 0.5f), 0);
                Strip(positions, uvs, indices, new[] { at, at + blade * width * 0.35f + flutter,
                    at + blade * width * 0.7f - flutter, at + blade * width - new Vector3(0, width * 0.15f, 0) },
                    Vector3.Cross(Vector3.UnitY, ray), new[] { 0.014f, 0.055f, 0.062f, 0.03f }, 3);
            }
        }
        return Finish(positions, indices, uvs.ToArray());
    }

    /// <summary>
    /// Fronds makes each frond one two-quad blade (six vertices) textured with a rolled FrondRects
    /// region. The fronds are fanned evenly round the centre with (roll − 0.5)×0.6 rad of jitter
    /// and arch up from the origin.
    /// </summary>
    public static CoverModel Fronds(int seed, int count, float length)
    {
        var positions = new List<Vector3>();
        var uvs = new List<Vector2>();
        var indices = new List<int>();
        for (int f = 0; f < count; f++)
        {
            // The modulo keeps the index in range even if roll×length reaches the table length.
            var rect = FrondRects[(int)(Hash(seed, f) * FrondRects.Length) % FrondRects.Length];
            float a = 2 * MathF.PI * f / count + (Hash(seed, 40 + f) - 0.5f) * 0.6f;
            var dir = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
            var side = Vector3.Cross(Vector3.UnitY, dir);
            float fl = length * (0.8f + 0.4f * Hash(seed, 80 + f));
            // The full width comes from the rect's aspect, with its V span taken as the length, so
            // the texture keeps its proportions.
            float width = fl * (rect.u1 - rect.u0) / (rect.v1 - rect.v0);
            float droop = 0.75f + 0.35f * Hash(seed, 120 + f);
            int vbase = positions.Count;
            for (int j = 0; j <= 2; j++)    // stem base at the cell's foot; the
            {                               // blade arcs up and out
                float fraction = j / 2f;
                // Height along the blade is fl×(droop×f − 0.55f²). With droop 0.75, the midpoint
                // (f = 0.5) stands at 0.2375×fl and the tip at 0.2×fl, so the blade rises and then
                // dips.
                var centre = dir * fl * fraction + Vector3.UnitY * fl * (droop * fraction - 0.55f * fraction * fraction);
                // The blade narrows to 65% of its base width at the tip.
                var cup = side * width * 0.5f * (1 - 0.35f * fraction);
                positions.AddRange(new[] { centre - cup, centre + cup });
                float v = rect.v1 - (rect.v1 - rect.v0) * fraction;   // tip = v0
                uvs.AddRange(new[] { new Vector2(rect.u0, v), new Vector2(rect.u1, v) });
            }
            for (int k = 0; k < 2; k++)
            {
                int a0 = vbase + k * 2;
                // Vertices come in (left, right) pairs per station, so the next station starts at
                // a0 + 2.
                indices.AddRange(new[] { a0, a0 + 1, a0 + 3, a0, a0 + 3, a0 + 2 });
            }
        }
        return Finish(positions, indices, uvs.ToArray());
    }

    /// <summary>
    /// Reeds scatters stems in a small disc, each made of two crossed, tapering cards. Some stems
    /// also get an open six-sided cylinder near the top, and three two-part leaves arch from the
    /// centre.
    /// </summary>
    public static CoverModel Reeds(int seed, int stems)
    {
        var positions = new List<Vector3>();
        var uvs = new List<Vector2>();
        var indices = new List<int>();
        for (int s = 0; s < stems; s++)
        {
            float a = Hash(seed, s) * 6.2831853f;
            // Taking the square root of the roll spreads roots evenly over the area of a disc of
            // radius 0.09 instead of bunching them near the centre.
            var root = new Vector3(MathF.Cos(a), 0, MathF.Sin(a)) * 0.09f * MathF.Sqrt(Hash(seed, 50 + s));
            float height = 0.9f + 0.55f * Hash(seed, 100 + s);
            // lean is the root's own horizontal offset times 1.3, so stems splay away from the
            // centre, and a stem rooted at the centre stands straight.
            var lean = new Vector3(root.X, 0, root.Z) * 1.3f;
            var tip = root + new Vector3(lean.X, height, lean.Z);
            // culm: two cards, 90 deg apart, leaning out — read as a cylinder
            for (int card = 0; card < 2; card++)
            {
                var egg = (card == 0 ? Vector3.UnitX : Vector3.UnitZ) * 0.007f;
                // Card half-width is 0.007 along X for one card and along Z for the other,
                // narrowing to 35% at the tip over three rows. Part 0 gives the culm u = 0.
                Card(root, tip, egg, egg * 0.35f, 0f, 3, ref positions, ref uvs, ref indices);
            }
            // plume: present on 45% of stems, high on the culm
            if (Hash(seed, 150 + s) < 0.45f)
            {
                // The plume spans 72%–86% of the culm's length, and its lower ring is drawn at 85%
                // of the 0.017 radius.
                var humpBase = Vector3.Lerp(root, tip, 0.72f);
                var humpTip = Vector3.Lerp(root, tip, 0.86f);
                Cylinder(humpBase, humpTip, 0.017f, 6, ref positions, ref uvs, ref indices);
            }
        }
        for (int s = 0; s < 3; s++)     // three arching leaves from the centre
        {
            float a = Hash(seed, 300 + s) * 6.2831853f;
            var dir = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
            float reach = 0.6f + 0.4f * Hash(seed, 320 + s);
            // Each leaf is two cards end to end, first up to bowTip, then outward to tip. The
            // width tapers 1 → 0.8 → 0.2 of 0.012, and crossing with UnitY keeps it horizontal.
            var bowTip = dir * reach * 0.25f + Vector3.UnitY * reach * 0.6f;
            var tip = dir * reach * 0.55f + Vector3.UnitY * reach * 0.75f;
            var egg = Vector3.Cross(Vector3.UnitY, dir) * 0.012f;
            Card(Vector3.Zero, bowTip, egg, egg * 0.8f, 0f, 2, ref positions, ref uvs, ref indices);
            Card(bowTip, tip, egg * 0.8f, egg * 0.2f, 0f, 2, ref positions, ref uvs, ref indices);
        }
        return Finish(positions, indices, uvs.ToArray());
    }

    /// <summary>
    /// Rosette makes each leaf a closed solid of six vertices (centre, two mid edges, tip, a raised
    /// rib point and a keel point) and eight triangles. Odd-indexed leaves are the outer ones,
    /// shorter and steeper. The result carries all-zero UVs.
    /// </summary>
    public static CoverModel Rosette(int seed, int leaves)
    {
        var positions = new List<Vector3>();
        var indices = new List<int>();
        for (int i = 0; i < leaves; i++)
        {
            bool outer = i % 2 == 1;
            float a = 2 * MathF.PI * i / leaves + Hash(seed, i) * 0.4f;
            var dir = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
            var side = Vector3.Cross(Vector3.UnitY, dir);
            float reach = (outer ? 0.32f : 0.5f) * (0.85f + 0.3f * Hash(seed, 60 + i));
            float rise = outer ? 0.55f : 0.25f;
            var centre = new Vector3(0, 0.03f, 0);
            var mid = dir * reach * 0.5f + Vector3.UnitY * (reach * rise * 0.6f + 0.04f);
            var tip = dir * reach + Vector3.UnitY * (reach * rise + 0.02f);
            // Leaf width is 32% of reach. The rib point rises 28% of the width above the mid line,
            // and the keel drops 10% below it.
            float width = reach * 0.32f;
            int o = positions.Count;
            positions.AddRange(new[] { centre, mid - side * width * 0.5f, mid + side * width * 0.5f,
                tip, mid + Vector3.UnitY * width * 0.28f, mid - Vector3.UnitY * width * 0.1f });
            // a closed leaf: a raised mid-rib on top, a keel underneath
            indices.AddRange(new[] {
                o, o+4, o+1,  o, o+2, o+4,  o+1, o+4, o+3,  o+4, o+2, o+3,
                o, o+1, o+5,  o, o+5, o+2,  o+1, o+3, o+5,  o+5, o+3, o+2,
            });
        }
        // The UVs are generated from positions, so their count always matches the vertex count
        // Finish receives.
        return Finish(positions, indices, positions.Select(_ => Vector2.Zero).ToArray());
    }

    /// <summary>
    /// Sprouts makes each sprout an open six-sided stem of radius 0.05, running from 0.05 below its
    /// root up to a crown, topped by an eight-point cone cap that shows from both sides.
    /// </summary>
    public static CoverModel Sprouts(int seed, int count)
    {
        var positions = new List<Vector3>();
        var uvs = new List<Vector2>();
        var indices = new List<int>();
        for (int i = 0; i < count; i++)
        {
            float a = Hash(seed, i) * 6.2831853f;
            // Roots lie up to 0.35 times a roll from the centre. Unlike the square-root spread in
            // Reeds, this linear radius bunches them towards the centre.
            var root = new Vector3(MathF.Cos(a), 0, MathF.Sin(a)) * 0.35f * Hash(seed, 20 + i);
            float height = 0.45f + 0.45f * Hash(seed, 40 + i);
            // lean is an independent X and Z offset of (roll − 0.5)×0.25 each.
            var lean = new Vector3(Hash(seed, 60 + i) - 0.5f, 0, Hash(seed, 80 + i) - 0.5f) * 0.25f;
            var crown = root + lean + new Vector3(0, height, 0);
            // a six-sided stem from below the root up to the crown
            int o = positions.Count;
            // Ring 0 (uv y = 0) is the base ring and ring 1 (y = 1) the crown, six vertices each,
            // so vertex j + 6 sits directly above vertex j.
            for (int ring = 0; ring < 2; ring++)
                for (int j = 0; j < 6; j++)
                {
                    var (s, c) = MathF.SinCos(2 * MathF.PI * j / 6);
                    positions.Add((ring == 0 ? root - new Vector3(0, 0.05f, 0) : crown)
                        + new Vector3(c, 0, s) * 0.05f);
                    uvs.Add(new Vector2(0, ring));
                }
            for (int j = 0; j < 6; j++)
            {
                int a0 = o + j, b0 = o + (j + 1) % 6;
                indices.AddRange(new[] { a0, b0 + 6, a0 + 6, a0, b0, b0 + 6 });
            }
            float radius = 0.18f + 0.12f * Hash(seed, 100 + i);
            int apex = positions.Count;
            // The apex rises 60% of the cap radius above the crown, while the rim hangs 10% of it
            // below.
            positions.Add(crown + new Vector3(0, radius * 0.6f, 0));
            uvs.Add(new Vector2(1f, 1f));   // the cap is all-one
            for (int j = 0; j < 8; j++)
            {
                var (s, c) = MathF.SinCos(2 * MathF.PI * j / 8);
                positions.Add(crown + new Vector3(c * radius, -radius * 0.1f, s * radius));
                uvs.Add(new Vector2(1f, 1f));
            }
            for (int j = 0; j < 8; j++)
            {
                // Each cap triangle is emitted twice with opposite winding, so the cap shows from
                // above and below.
                indices.AddRange(new[] { apex, apex + 1 + (j + 1) % 8, apex + 1 + j });
                indices.AddRange(new[] { apex + 1 + j, apex + 1 + (j + 1) % 8, apex });
            }
        }
        return Finish(positions, indices, uvs.ToArray());
    }

    /// <summary>
    /// Crystals builds hexagonal prisms with pyramid points, clustered near the centre. The first
    /// crystal is the tallest and stands almost upright; the rest tilt further out, each along its
    /// own heading.
    /// </summary>
    public static CoverModel Crystals(int seed, int count)
    {
        var positions = new List<Vector3>();
        var indices = new List<int>();
        for (int i = 0; i < count; i++)
        {
            float a = Hash(seed, i) * 6.2831853f;
            // tilt is a fraction of a right angle: 0.1 gives crystal 0 about 9°, and the others
            // get 0.25 plus 0.4 of a roll.
            float tilt = (i == 0 ? 0.1f : 0.25f + 0.4f * Hash(seed, 20 + i)) * MathF.PI / 2;
            var spire = Vector3.Normalize(new Vector3(MathF.Cos(a) * MathF.Sin(tilt), MathF.Cos(tilt), MathF.Sin(a) * MathF.Sin(tilt)));
            float height = (i == 0 ? 1.0f : 0.4f + 0.5f * Hash(seed, 40 + i)) * 0.9f;
            float radius = height * (0.09f + 0.05f * Hash(seed, 60 + i));
            // The reference vector switches to UnitX when spire is within about 26° of vertical,
            // so the cross product never collapses to zero. axis and tangent then span the
            // hexagon's plane.
            var axis = Vector3.Normalize(Vector3.Cross(spire, MathF.Abs(spire.Y) > 0.9f ? Vector3.UnitX : Vector3.UnitY));
            var tangent = Vector3.Cross(spire, axis);
            // The foot is moved 0.1 back along spire, which sinks the prism's base below the
            // floor.
            var foot = new Vector3(MathF.Cos(a), 0, MathF.Sin(a)) * 0.08f - spire * 0.1f;
            var shoulder = foot + spire * height * 0.82f;   // where the point begins
            var point = foot + spire * height;
            // Vertices interleave foot and shoulder per side, with o + 2j at the foot and o + 2j +
            // 1 at the shoulder; the apex comes last, 13 vertices in all.
            int o = positions.Count;
            for (int j = 0; j < 6; j++)
            {
                var (s, c) = MathF.SinCos(2 * MathF.PI * j / 6);
                var offset = (axis * c + tangent * s) * radius;   // hexagon prism
                positions.Add(foot + offset);
                positions.Add(shoulder + offset);
            }
            positions.Add(point);
            int apex = positions.Count - 1;
            for (int j = 0; j < 6; j++)
            {
                int a0 = o + j * 2, a1 = o + j * 2 + 1, b0 = o + (j + 1) % 6 * 2, b1 = o + (j + 1) % 6 * 2 + 1;
                // Each side gets two triangles for the prism wall and one from its shoulder edge
                // to the apex. The foot end is left open.
                indices.AddRange(new[] { a0, b0, b1, a0, b1, a1, a1, b1, apex });
            }
        }
        return Finish(positions, indices, positions.Select(_ => Vector2.Zero).ToArray());
    }

    /// <summary>
    /// Plates builds flat, irregular polygon slabs with jittered corners, each tilted slightly. A
    /// slab stands from just below the floor to its thickness, with a top fan and side walls but no
    /// underside.
    /// </summary>
    public static CoverModel Plates(int seed, int count)
    {
        var positions = new List<Vector3>();
        var indices = new List<int>();
        for (int i = 0; i < count; i++)
        {
            float a = Hash(seed, i) * 6.2831853f;
            var center = new Vector3(MathF.Cos(a), 0, MathF.Sin(a)) * 0.3f * MathF.Sqrt(Hash(seed, 20 + i));
            float radius = 0.16f + 0.14f * Hash(seed, 40 + i);
            float thickness = 0.025f + 0.02f * Hash(seed, 60 + i);
            float tiltX = (Hash(seed, 80 + i) - 0.5f) * 0.12f, tiltZ = (Hash(seed, 100 + i) - 0.5f) * 0.12f;
            // 6 + (int)(roll×3) gives 6, 7 or 8 sides for rolls below 1.
            int sides = 6 + (int)(Hash(seed, 120 + i) * 3);
            int o = positions.Count;
            positions.Add(center + new Vector3(0, thickness, 0));   // top centre
            for (int j = 0; j < sides; j++)
            {
                // Corner angles are shifted by (roll − 0.5)×0.4 of one angular step, and each
                // corner's radius is 0.7 plus 0.4 of a roll times radius.
                float ang = 2 * MathF.PI * (j + 0.4f * (Hash(seed, 140 + i * 16 + j) - 0.5f)) / sides;
                float r = radius * (0.7f + 0.4f * Hash(seed, 300 + i * 16 + j));
                var (s, c) = MathF.SinCos(ang);
                var P = new Vector3(c * r, 0, s * r);
                // lift tilts the slab as a plane: it is the dot product of the corner offset with
                // (tiltX, tiltZ). It is added to top and base alike, so the walls keep their
                // thickness.
                float lift = P.X * tiltX + P.Z * tiltZ;
                positions.Add(center + P + new Vector3(0, thickness + lift, 0));
                positions.Add(center + P + new Vector3(0, -0.01f + lift, 0));   // base corner just below the floor
            }
            for (int j = 0; j < sides; j++)
            {
                // Corner j has its top at o + 1 + 2j and its base at o + 2 + 2j, and the modulo
                // wraps the last wall back to corner 0. The per-corner salts step by 16 per slab,
                // more than the 8 corners a slab can have.
                int o0 = o + 1 + j * 2, o1 = o + 2 + j * 2, n0 = o + 1 + (j + 1) % sides * 2, n1 = o + 2 + (j + 1) % sides * 2;
                indices.AddRange(new[] { o, n0, o0, o0, n0, n1, o0, n1, o1 });
            }
        }
        return Finish(positions, indices, positions.Select(_ => Vector2.Zero).ToArray());
    }

    /// <summary>
    /// SaltCubes gives each cube face its own four vertices. Finish then sums only that face's two
    /// coplanar triangles per vertex, so each face gets a flat normal and the edges stay hard.
    /// </summary>
    public static CoverModel SaltCubes(int seed, int count)
    {
        var positions = new List<Vector3>();
        var indices = new List<int>();
        // Corner indices encode position in bits: bit 0 is X, bit 1 is Y and bit 2 is Z. Corner 5
        // (binary 101), for example, sits at (+½, −½, +½)×size before rotation.
        int[][] faces = { new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 }, new[] { 0, 4, 5, 1 },
            new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 } };
        for (int i = 0; i < count; i++)
        {
            float a = Hash(seed, i) * 6.2831853f;
            var center = new Vector3(MathF.Cos(a), 0, MathF.Sin(a)) * 0.35f * MathF.Sqrt(Hash(seed, 20 + i));
            float size = 0.12f + 0.2f * Hash(seed, 40 + i);
            var rotation = Quaternion.CreateFromYawPitchRoll(Hash(seed, 60 + i) * 6.2831853f,
                (Hash(seed, 80 + i) - 0.5f) * 0.8f, (Hash(seed, 100 + i) - 0.5f) * 0.8f);
            // The height is set after the XZ placement. A centre at (0.1 + 0.3×roll)×size stays
            // under the 0.5×size half-extent for any roll below 1, so every cube pokes below the
            // floor.
            center.Y = size * (0.1f + 0.3f * Hash(seed, 120 + i));   // partly sunk into the floor
            for (int f = 0; f < 6; f++)
            {
                int o = positions.Count;
                for (int c = 0; c < 4; c++)
                {
                    int v = faces[f][c];
                    var local = new Vector3((v & 1) - 0.5f, ((v >> 1) & 1) - 0.5f, ((v >> 2) & 1) - 0.5f) * size;
                    positions.Add(center + Vector3.Transform(local, rotation));
                }
                indices.AddRange(new[] { o, o + 2, o + 1, o, o + 3, o + 2 });
            }
        }
        return Finish(positions, indices, positions.Select(_ => Vector2.Zero).ToArray());
    }

    // fan shell: rows of points fanning out from the hinge; `ribs` > 0 crimps
    // the surface into radial folds, ribs = 0 leaves it plain
    public static CoverModel Shell(int seed, int ribs)
    {
        // In Shell, the hinge vertex is index 0, and rows 1 to 5 each hold columns + 1 = 17 points
        // swept across ±fan radians, 86 vertices in all.
        const int rows = 5, columns = 16;
        var positions = new List<Vector3> { new Vector3(-0.35f, 0.02f, 0) };
        // A plain shell sweeps ±π, a full turn, so the first and last points of each row fall at
        // the same position.
        float fan = ribs > 0 ? 1.45f : MathF.PI;   // plain: a full half-disc each way
        for (int r = 1; r <= rows; r++)
        {
            float rowFraction = r / (float)rows;
            for (int j = 0; j <= columns; j++)
            {
                float t = -fan + 2 * fan * j / columns;
                // Ribbed shells scale height by 1 ± 12% with cos(t×ribs); ribs 14 over ±1.45 rad
                // gives about 6.5 folds across the fan.
                float fold = ribs > 0 ? (1 + 0.12f * MathF.Cos(t * ribs)) : 1;
                // The dome falls off as 1 − rowFraction², so the outer row lies at height 0. A
                // single roll, Hash(seed, 1), scales the whole shell's height by 0.9 plus 0.2 of
                // its value.
                float height = 0.28f * (1 - rowFraction * rowFraction) * fold * (0.9f + 0.2f * Hash(seed, 1));
                // At full row fraction, rows reach 0.75 along X and 0.5 along Z from the hinge at
                // x = −0.35, giving an oval fan.
                positions.Add(new Vector3(-0.35f + MathF.Cos(t) * rowFraction * 0.75f, height,
                    MathF.Sin(t) * rowFraction * 0.5f));
            }
        }
        var indices = new List<int>();
        for (int j = 0; j < columns; j++)
        {
            // The first band of triangles fans from the hinge at index 0 to row 1.
            indices.AddRange(new[] { 0, 1 + j + 1, 1 + j });
        }
        for (int r = 1; r < rows; r++)
        {
            for (int j = 0; j < columns; j++)
            {
                // a is column j of row r, and dw is the same column one row further out, since
                // each row is columns + 1 vertices wide.
                int a = 1 + (r - 1) * (columns + 1) + j;
                int dw = a + columns + 1;
                indices.AddRange(new[] { a, a + 1, dw + 1, a, dw + 1, dw });
            }
        }
        return Finish(positions, indices, positions.Select(_ => Vector2.Zero).ToArray());
    }

    // grass clump: three upright cards crossing at the centre, each showing
    // the full atlas rect; normals point straight up.
    public static CoverModel Clump((float u0, float v0, float u1, float v1) rect)
    {
        // card width keeps the rect's aspect; 0.13 tall
        float side = 0.13f * (rect.u1 - rect.u0) / (rect.v1 - rect.v0);
        // For grass_cards' full rect the card is 0.13 wide; for ClumpRects[0] it is
        // 0.13×0.2622/0.1027 ≈ 0.33.
        var positions = new List<Vector3>();
        var uvs = new List<Vector2>();
        var indices = new List<int>();
        for (int fan = 0; fan < 3; fan++)   // three cards: 0/60/120 — a clump
        {                                   // reads at any heading
            var (s, c) = MathF.SinCos(fan * MathF.PI / 3);
            var d = new Vector3(c, 0, s) * side / 2;
            int o = positions.Count;
            // Cards run from 0.01 below the floor to 0.13 up, with half-width d. V is v1 at the
            // bottom and v0 at the top.
            positions.AddRange(new[] { -d + new Vector3(0,-0.01f,0), d + new Vector3(0,-0.01f,0), d + new Vector3(0,0.13f,0), -d + new Vector3(0,0.13f,0) });
            uvs.AddRange(new[] { new Vector2(rect.u0, rect.v1), new Vector2(rect.u1, rect.v1), new Vector2(rect.u1, rect.v0), new Vector2(rect.u0, rect.v0) });
            indices.AddRange(new[] { o, o + 2, o + 1, o, o + 3, o + 2 });
        }
        // Clump skips Finish, so its winding is not reversed and its normals are not derived from
        // faces; it passes no uv2.
        return new CoverModel(positions.ToArray(),
            positions.Select(_ => Vector3.UnitY).ToArray(), uvs.ToArray(), indices.ToArray(), null);
    }

    // stone: a seeded icosphere, flattened, noise-displaced; the base is
    // sunk below the floor.
    public static CoverModel Stone(int seed, float flat, int splits = 2)
    {
        // In Stone, the icosphere starts on the unit sphere. Each vertex is scaled by field, which
        // stays near a radius of 0.5 and varies with two noise octaves at frequencies 1.6 and 4.3
        // (weights 0.22 and 0.08).
        var (positions, indices) = Icosphere(splits);
        for (int i = 0; i < positions.Count; i++)
        {
            var unit = positions[i];
            float field = 0.5f * (1 + 0.22f * (Noise3(unit * 1.6f, seed) - 0.5f)
                + 0.08f * (Noise3(unit * 4.3f, seed + 1) - 0.5f));
            var v = unit * field;
            // The X squash uses a fixed salt, so one factor stretches the whole stone. Y is scaled
            // by flat, then lowered by 0.1×flat: with flat 0.7 and field 0.5, the top lands at
            // 0.28 and the bottom at −0.42.
            positions[i] = new Vector3(v.X * (1 + 0.25f * (Hash(seed, 3) - 0.5f)),    // the one squash
                v.Y * flat - 0.1f * flat, v.Z);                                        // bury the base
        }
        return Finish(positions, indices, positions.Select(_ => Vector2.Zero).ToArray());
    }

    // cushion: a dome on the cell floor, noise-lumped by seed (moss_a/_b,
    // hummock_a/_b); the outer ring sits just below the floor.
    public static CoverModel Cushion(int seed, float @long, float wide, float height = 0.10f, float lumps = 0.6f)
    {
        // In Cushion, vertex 0 is the apex, and ring r holds 18 vertices starting at index 1 +
        // 18(r − 1), 109 vertices in all.
        const int ringCount = 6, sides = 18;
        var positions = new List<Vector3> { new(0, height, 0) };   // apex
        for (int r = 1; r <= ringCount; r++)
        {
            float u = r / (float)ringCount;
            for (int i = 0; i < sides; i++)
            {
                float a = 2 * MathF.PI * i / sides;
                var (sn, c) = MathF.SinCos(a);
                // stretch depends only on the angle, so all rings share one wavy outline, while
                // lump samples the ring position and differs from ring to ring.
                float stretch = 1 + 0.5f * (Noise3(new Vector3(c, 0, sn) * 1.9f, seed) - 0.5f);
                float lump = 1 + lumps * (Noise3(new Vector3(c * u, 0, sn * u) * 3.7f, seed + 1) - 0.5f)
                    + lumps * 0.5f * (Noise3(new Vector3(c * u, 0, sn * u) * 8.3f, seed + 2) - 0.5f);
                // The outermost ring is pinned at −0.015, under the floor. Inner rings follow
                // height×(1 − u²)^0.6 times the lump factor; u = 0.5, for example, gives about
                // 0.84×height before lumping.
                float y = r == ringCount ? -0.015f : height * MathF.Pow(1 - u * u, 0.6f) * lump;
                // At the outer ring the footprint's radius is 0.5×@long by 0.5×wide before
                // stretch, so moss_b's 1.3 and 0.75 give 0.65 by 0.375.
                positions.Add(new Vector3(c * u * stretch * 0.5f * @long, y, sn * u * stretch * 0.5f * wide));
            }
        }
        var indices = new List<int>();
        for (int i = 0; i < sides; i++)
            indices.AddRange(new[] { 0, 1 + (i + 1) % sides, 1 + i });
        for (int r = 1; r < ringCount; r++)
            for (int i = 0; i < sides; i++)
            {
                int a = 1 + (r - 1) * sides + i, b = 1 + (r - 1) * sides + (i + 1) % sides;
                int a1 = a + sides, b1 = b + sides;
                indices.AddRange(new[] { a, b, b1, a, b1, a1 });
            }
        // UVs are the X and Z positions, a planar projection seen from above.
        return Finish(positions, indices, positions.Select(p => new Vector2(p.X, p.Z)).ToArray());
    }

    // twig: a bent woody stem with `forks` shorter shoots (twig_a/_b) —
    // tapered six-sided tubes, 9 segments for the stem and 5 per shoot.
    public static CoverModel Twig(int seed, int forks)
    {
        var positions = new List<Vector3>();
        var uvs = new List<Vector2>();
        var indices = new List<int>();
        // bend is one sideways amount, applied along Stem as a sine bulge that is zero at both
        // ends and largest at the middle.
        float bend = (Hash(seed, 1) - 0.5f) * 0.25f;
        // Stem runs along X from −0.5 to 0.5 on the floor plane.
        Vector3 Stem(float t) => new(t - 0.5f, 0, bend * MathF.Sin(t * MathF.PI) * 0.8f);
        // The main stem tapers from radius 0.034 at its root to 0.012 over nine segments.
        Tube(Stem, 0.034f, 0.012f, 9);
        for (int f = 0; f < forks; f++)
        {
            // Each fork leaves the stem at 0.25 plus 0.45 of a roll along it, on a side chosen by
            // a half-and-half roll.
            float t = 0.25f + 0.45f * Hash(seed, 10 + f);
            int side = Hash(seed, 20 + f) < 0.5f ? -1 : 1;
            var at = Stem(t);
            float length = 0.25f + 0.2f * Hash(seed, 30 + f);
            float turn = side * (0.45f + 0.35f * Hash(seed, 40 + f));
            var way = Vector3.Normalize(new Vector3(MathF.Cos(turn), 0, MathF.Sin(turn)));
            // A shoot heads out along way, turn radians from +X, and curls a further 0.04 towards
            // its side by its tip.
            Tube(u => at + way * length * u + new Vector3(0, 0, side * 0.04f * u * u), 0.02f, 0.008f, 5);
        }
        // The return comes before Tube's declaration, which C# local functions allow; Tube
        // captures the three lists and appends to them directly.
        return Finish(positions, indices, uvs.ToArray());

        void Tube(Func<float, Vector3> along, float rootRadius, float tipRadius, int segments)
        {
            // Tube adds rings of six vertices, one ring per segment end, so a tube adds
            // 6×(segments + 1) vertices.
            int baseIndex = positions.Count;
            for (int s = 0; s <= segments; s++)
            {
                float u = s / (float)segments;
                var centre = along(u);
                // The tangent is a central difference clamped to [0, 1], so it is one-sided at the
                // ends. The normal is horizontal, from crossing UnitY, which requires that the
                // path never run straight up.
                var tangent = Vector3.Normalize(along(MathF.Min(1, u + 0.01f)) - along(MathF.Max(0, u - 0.01f)));
                var normal = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, tangent));
                var binormal = Vector3.Cross(tangent, normal);
                float radius = rootRadius + (tipRadius - rootRadius) * u;
                for (int j = 0; j < 6; j++)
                {
                    var (sn, c) = MathF.SinCos(2 * MathF.PI * j / 6);
                    positions.Add(centre + (normal * c + binormal * sn) * radius
                        + new Vector3(0, rootRadius * 0.8f, 0));   // raised so the tube rests on the floor
                    // V grows with u times the chord length from start to end, so longer tubes
                    // repeat the texture more. U goes round the six sides as j/6 and never reaches
                    // 1, because no seam vertex is repeated.
                    uvs.Add(new Vector2(j / 6f, u * (along(1) - along(0)).Length()));
                }
            }
            for (int s = 0; s < segments; s++)
                for (int j = 0; j < 6; j++)
                {
                    int a = baseIndex + s * 6 + j, a1 = baseIndex + s * 6 + (j + 1) % 6;
                    // Ring s + 1 starts six vertices after ring s, and the modulo wraps the last
                    // side back to j = 0.
                    indices.AddRange(new[] { a, a1 + 6, a + 6, a, a1, a1 + 6 });
                }
        }
    }

    // leaf litter: `count` leaves, each a bent 4x5 grid textured with one of
    // the LeafRects chosen by seed; uv2 carries a per-leaf value pair.
    public static CoverModel Leaves(int seed, int count)
    {
        // In Leaves, the grid of four rows by five columns gives each leaf 20 vertices and 12
        // quads. corners holds the leaf's uv2 pair, repeated on every one of those vertices.
        var positions = new List<Vector3>();
        var uvs = new List<Vector2>();
        var corners = new List<Vector2>();
        var indices = new List<int>();
        for (int quad = 0; quad < count; quad++)
        {
            var rect = LeafRects[(int)(Hash(seed, quad) * LeafRects.Length) % LeafRects.Length];
            // per-leaf pair: a seeded value and a flag set about a third of the time
            var ownership = new Vector2(Hash(seed, 900 + quad), Hash(seed, 950 + quad) < 0.33f ? 1 : 0);
            float fan = Hash(seed, 100 + quad) * 6.2831853f;
            float radius = 0.13f * MathF.Sqrt(Hash(seed, 200 + quad));
            // a quarter of the leaves lie with a steeper pitch
            bool flatLeaf = Hash(seed, 800 + quad) < 0.25f;
            // The root height climbs by 0.035×quad/count across the leaves, so later leaves lie on
            // top of earlier ones; flatLeaf leaves are raised a further 0.02.
            var root = new Vector3(MathF.Cos(fan) * radius, 0.004f + 0.035f * quad / count
                + (flatLeaf ? 0.02f : 0), MathF.Sin(fan) * radius);
            float lean = Hash(seed, 300 + quad) * 6.2831853f;
            float width = 0.095f + 0.045f * Hash(seed, 400 + quad);
            // Upright rects use 1.2×(V span/U span) as the length ratio and the others U span over
            // V span. For LeafRects[0], width 0.1 gives a length of 0.1×0.1074/0.248 ≈ 0.043.
            float length = rect.Upright ? 1.2f * width * (rect.v1 - rect.v0) / (rect.u1 - rect.u0)
                : width * (rect.u1 - rect.u0) / (rect.v1 - rect.v0);
            float bendFraction = 0.25f + 0.55f * Hash(seed, 500 + quad);
            float droop = 0.15f + 0.35f * Hash(seed, 550 + quad);
            float twist = (Hash(seed, 650 + quad) - 0.5f) * 0.8f;
            float foldY = flatLeaf ? 0.45f + 0.35f * Hash(seed, 600 + quad)
                : (Hash(seed, 600 + quad) - 0.5f) * 0.4f;
            // posture combines a random heading (lean), a pitch (foldY) and a roll. flatLeaf
            // leaves get the larger pitch of 0.45 plus 0.35 of a roll.
            var posture = Quaternion.CreateFromYawPitchRoll(lean, foldY, (Hash(seed, 700 + quad) - 0.5f) * 0.6f);
            int vertexBase = positions.Count;
            for (int i = 0; i <= 3; i++)
            {
                float along = i / 3f;
                float cross = (along - 0.5f) * width;
                // arc lifts the leaf by droop×along^2.2 towards the tip and adds a small rise of
                // 0.08×(1 − along)^3 at the base; both scale with width.
                float arc = droop * MathF.Pow(along, 2.2f) * width
                    + 0.08f * MathF.Pow(1 - along, 3) * width;   // short standing stem at the base
                float localZ = cross;
                for (int j = 0; j <= 4; j++)
                {
                    float edge = j / 4f - 0.5f;
                    float colour = bendFraction * (0.6f + 0.6f * along);
                    // Each column's edge, from −0.5 to 0.5, is bent onto a circular arc with k =
                    // 2×colour: (sin(edge·k)/k, (1 − cos(edge·k))/k)×length keeps the arc length
                    // at edge×length. colour grows from 0.6 to 1.2 times bendFraction from base to
                    // tip, so the curl tightens outward; with colour 0.6 and edge 0.5 the point
                    // lands 0.47×length out and 0.146×length up.
                    float buckle = MathF.Sin(edge * colour * 2) / (colour * 2) * length;
                    float localY = (1 - MathF.Cos(edge * colour * 2)) / (colour * 2) * length + arc
                        + edge * twist * along * length;
                    var position = root + Vector3.Transform(new Vector3(buckle, localY, localZ), posture);
                    // Vertices are clamped to 0.002, so no part of a leaf sinks below the floor.
                    position.Y = Math.Max(position.Y, 0.002f);
                    positions.Add(position);
                    // Upright rects map the along direction onto U, from u1 to u0, with the
                    // columns along V. Other rects map the columns onto U and the along direction
                    // onto V, from v1 to v0.
                    uvs.Add(rect.Upright
                        ? new Vector2(rect.u1 - (rect.u1 - rect.u0) * along, rect.v0 + (rect.v1 - rect.v0) * (j / 4f))
                        : new Vector2(rect.u0 + (rect.u1 - rect.u0) * (j / 4f), rect.v1 - (rect.v1 - rect.v0) * along));
                    corners.Add(ownership);
                }
            }
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 4; col++)
                {
                    // The row stride is 5, so next is the same column one row further on, and each
                    // cell gives two triangles.
                    int v = vertexBase + row * 5 + col, next = v + 5;
                    indices.AddRange(new[] { v, next, next + 1, v, next + 1, v + 1 });
                }
        }
        // Leaves is the only builder that passes uv2 to Finish.
        return Finish(positions, indices, uvs.ToArray(), corners.ToArray());
    }

    // Flips every triangle's winding, then builds smooth vertex normals from
    // the summed face normals.
    private static CoverModel Finish(List<Vector3> positions, List<int> indices, Vector2[] uvs, Vector2[]? uv2 = null)
    {
        // Finish swaps the second and third index of each triangle, reversing every triangle's
        // winding in the caller's own list. The index orders written in the builders therefore end
        // up reversed in the model.
        for (int i = 0; i < indices.Count; i += 3)
        {
            (indices[i + 1], indices[i + 2]) = (indices[i + 2], indices[i + 1]);
        }

        var normals = new Vector3[positions.Count];
        for (int i = 0; i < indices.Count; i += 3)
        {
            int a = indices[i], b = indices[i + 1], c = indices[i + 2];
            // The face normal follows the flipped order. Its length is twice the triangle's area,
            // so larger triangles weigh more in each vertex's sum.
            var face = Vector3.Cross(positions[c] - positions[a], positions[b] - positions[a]);
            normals[a] += face;
            normals[b] += face;
            normals[c] += face;
        }
        for (int i = 0; i < normals.Length; i++)
        {
            // Vertices whose summed normal is near zero, such as those used by no triangle, fall
            // back to UnitY.
            normals[i] = normals[i].LengthSquared() > 1e-12f ? Vector3.Normalize(normals[i]) : Vector3.UnitY;
        }
        return new CoverModel(positions.ToArray(), normals, uvs, indices.ToArray(), uv2);
    }

    // Subdivided icosahedron on the unit sphere.
    private static (List<Vector3> positions, List<int> indices) Icosphere(int splits)
    {
        // t is the golden ratio; the points (±1, ±t, 0) and their cyclic permutations are the
        // icosahedron's twelve corners, normalised onto the unit sphere below.
        const float t = 1.618033988749895f;
        var verts = new List<Vector3>
        {
            new(-1, t, 0), new(1, t, 0), new(-1, -t, 0), new(1, -t, 0),
            new(0, -1, t), new(0, 1, t), new(0, -1, -t), new(0, 1, -t),
            new(t, 0, -1), new(t, 0, 1), new(-t, 0, -1), new(-t, 0, 1),
        };
        for (int i = 0; i < verts.Count; i++)
            verts[i] = Vector3.Normalize(verts[i]);

        var tris = new List<int>
        {
            0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11,
            1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
            3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9,
            4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1,
        };
        // Each split replaces every triangle with four. Splits 2 gives 20×16 = 320 triangles and
        // 162 vertices; splits 1 gives 80 triangles and 42 vertices.
        for (int s = 0; s < splits; s++)
        {
            // middles is rebuilt on every split. Its keys are edges ordered (low, high), so the
            // two triangles sharing an edge reuse one midpoint instead of each adding their own.
            var middles = new Dictionary<(int, int), int>();
            var next = new List<int>();
            for (int i = 0; i < tris.Count; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                int m(int x, int y) => Middle(x < y ? (x, y) : (y, x), verts, middles);
                int ab = m(a, b), bc = m(b, c), ca = m(c, a);
                // Each triangle becomes three corner triangles plus the central one, each keeping
                // the parent's winding.
                next.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
            }
            tris = next;
        }
        return (verts, tris);
    }

    /// <summary>
    /// All randomness in the builders passes through GroundCover.Roll with the fixed key (seed, 7,
    /// 13) and the salt, so a given seed and salt always give the same value. Builders keep their
    /// parameters apart by using salt bands such as i, 20 + i and 40 + i.
    /// </summary>
    private static float Hash(int seed, int salt) => GroundCover.Roll((seed, 7, 13), salt);

    /// <summary>
    /// Noise3 is value noise: each of the eight integer-lattice corners around position gets a Roll
    /// keyed by its coordinates and the seed, and the eight values are blended trilinearly.
    /// </summary>
    private static float Noise3(Vector3 position, int seed)   // trilinear value
    {
        // Floor keeps the cell correct for negative coordinates, where truncation would round
        // towards zero and pick the neighbouring cell.
        var cell = new Vector3(MathF.Floor(position.X), MathF.Floor(position.Y), MathF.Floor(position.Z));
        var w = position - cell;
        // The weights pass through the smoothstep 3w² − 2w³, so the blend has zero slope at each
        // lattice plane and shows no creases there; w = 0.25, for example, becomes 0.15625.
        w = w * w * (new Vector3(3) - 2 * w);
        int x = (int)cell.X, y = (int)cell.Y, z = (int)cell.Z;
        float Corner(int dx, int dy, int dz) => GroundCover.Roll((x + dx, y + dy, z + dz), seed);
        static float Lerp(float a, float b, float s) => a + (b - a) * s;
        return Lerp(Lerp(Lerp(Corner(0, 0, 0), Corner(1, 0, 0), w.X), Lerp(Corner(0, 1, 0), Corner(1, 1, 0), w.X), w.Y),
                    Lerp(Lerp(Corner(0, 0, 1), Corner(1, 0, 1), w.X), Lerp(Corner(0, 1, 1), Corner(1, 1, 1), w.X), w.Y), w.Z);
    }

    // leaf atlas rects; Upright = the stalk sits at the rect's u1 edge and the
    // mesh runs along V.
    public static readonly (float u0, float v0, float u1, float v1, bool Upright)[] LeafRects =
    {
        (0.3545f, 0.0098f, 0.4619f, 0.2578f, false), (0.1992f, 0.0117f, 0.3008f, 0.2607f, false),
        (0.0342f, 0.0137f, 0.1377f, 0.2539f, false), (0.5547f, 0.0303f, 0.7061f, 0.0957f, true),
        (0.8018f, 0.0303f, 0.9531f, 0.0957f, true), (0.5479f, 0.1465f, 0.7012f, 0.2256f, true),
        (0.7920f, 0.1484f, 0.9473f, 0.2266f, true), (0.7812f, 0.2734f, 0.9736f, 0.3594f, true),
        (0.5312f, 0.2744f, 0.7217f, 0.3604f, true), (0.3652f, 0.2910f, 0.4512f, 0.4863f, false),
        (0.2051f, 0.2930f, 0.2969f, 0.4805f, false), (0.0352f, 0.2969f, 0.1348f, 0.4766f, false),
        (0.5459f, 0.3955f, 0.6982f, 0.4717f, true), (0.7998f, 0.4023f, 0.9541f, 0.4814f, true),
        (0.0078f, 0.5234f, 0.1094f, 0.5918f, true), (0.3799f, 0.5293f, 0.4873f, 0.5996f, true),
        (0.2588f, 0.5303f, 0.3496f, 0.6025f, true), (0.1299f, 0.5312f, 0.2373f, 0.5986f, true),
        (0.0088f, 0.6494f, 0.1240f, 0.7178f, true), (0.1309f, 0.6504f, 0.2480f, 0.7178f, true),
        (0.2520f, 0.6602f, 0.3535f, 0.7197f, true), (0.3770f, 0.6631f, 0.4805f, 0.7217f, true),
        (0.2549f, 0.7793f, 0.3643f, 0.8408f, true), (0.1279f, 0.7822f, 0.2354f, 0.8428f, true),
        (0.0137f, 0.7852f, 0.0908f, 0.8418f, true), (0.3848f, 0.7881f, 0.4727f, 0.8408f, true),
        (0.1416f, 0.9072f, 0.2168f, 0.9639f, true), (0.2578f, 0.9102f, 0.3506f, 0.9639f, true),
        (0.3789f, 0.9102f, 0.4834f, 0.9678f, true), (0.0107f, 0.9131f, 0.0977f, 0.9639f, true),
    };

    // photo_leaf regions in UV space: four round leaves, then seven long ones.
    public static readonly (float u0, float v0, float u1, float v1)[] BigLeafRects =
    {
        (0.0039f, 0.0264f, 0.2461f, 0.3086f), (0.2539f, 0.0620f, 0.4961f, 0.3086f),
        (0.5039f, 0.0337f, 0.7461f, 0.3086f), (0.7539f, 0.0659f, 0.9961f, 0.3086f),
        (0.0342f, 0.3164f, 0.1650f, 0.6523f), (0.2305f, 0.3164f, 0.3682f, 0.6523f),
        (0.4331f, 0.3164f, 0.5649f, 0.6523f), (0.6333f, 0.3164f, 0.7642f, 0.6523f),
        (0.8379f, 0.3164f, 0.9590f, 0.6523f), (0.0396f, 0.6602f, 0.1602f, 0.9961f),
        (0.2363f, 0.6602f, 0.3623f, 0.9961f),
    };

    // frond regions
    public static readonly (float u0, float v0, float u1, float v1)[] FrondRects =
    {
        (0.3130f, 0.0244f, 0.4556f, 0.7637f),
        (0.0879f, 0.1113f, 0.2354f, 0.9492f),
        (0.7139f, 0.1084f, 0.8369f, 0.8960f),
        (0.5078f, 0.0264f, 0.6587f, 0.5005f),
        (0.5122f, 0.5103f, 0.6289f, 0.9653f),
    };

    // One upright blade [from, to] with its half-extents at each end — two
    // vertices per row, `rows` rows of quads.
    private static void Card(Vector3 from, Vector3 to, Vector3 halfFrom, Vector3 halfTo, float part,
        int rows, ref List<Vector3> positions, ref List<Vector2> uvs, ref List<int> indices)
    {
        // Card emits rows + 1 vertex pairs, interpolating both the centre and the half-extent, so
        // a card tapers linearly; both vertices of a row get uv (part, t).
        int baseIndex = positions.Count;
        for (int s = 0; s <= rows; s++)
        {
            float t = s / (float)rows;
            var centre = Vector3.Lerp(from, to, t);
            var half = Vector3.Lerp(halfFrom, halfTo, t);
            positions.AddRange(new[] { centre - half, centre + half });
            uvs.AddRange(new[] { new Vector2(part, t), new Vector2(part, t) });
        }
        for (int s = 0; s < rows; s++)
        {
            int ai = baseIndex + s * 2;
            indices.AddRange(new[] { ai, ai + 1, ai + 3, ai, ai + 3, ai + 2 });
        }
    }

    /// <summary>
    /// Cylinder builds an open two-ring tube whose start ring is 85% of radius, so it narrows
    /// slightly towards from. Its frame comes from crossing the axis with UnitZ, so the axis must
    /// not lie along Z.
    /// </summary>
    private static void Cylinder(Vector3 from, Vector3 to, float radius, int sides,
        ref List<Vector3> positions, ref List<Vector2> uvs, ref List<int> indices)
    {
        int baseIndex = positions.Count;
        var axis = Vector3.Normalize(to - from);
        var eX = Vector3.Normalize(Vector3.Cross(axis, Vector3.UnitZ));
        var eY = Vector3.Cross(eX, axis);
        for (int ring = 0; ring < 2; ring++)
        {
            for (int j = 0; j < sides; j++)
            {
                var (s, c) = MathF.SinCos(2 * MathF.PI * j / sides);
                positions.Add((ring == 0 ? from : to) + (eX * c + eY * s) * radius * (ring == 0 ? 0.85f : 1f));
                uvs.Add(new Vector2(1f, ring));
            }
        }
        for (int j = 0; j < sides; j++)
        {
            int a = baseIndex + j, b = baseIndex + (j + 1) % sides;
            // Side quads join sides j and j + 1 between the two rings; there are no end caps.
            indices.AddRange(new[] { a, b + sides, a + sides, a, b, b + sides });
        }
    }

    /// <summary>
    /// Middle returns the cached midpoint of an edge, or appends a new one pushed out onto the unit
    /// sphere. Callers must pass the edge with the smaller index first so both directions hit the
    /// same key.
    /// </summary>
    private static int Middle((int a, int b) edge, List<Vector3> verts, Dictionary<(int, int), int> middles)
    {
        if (!middles.TryGetValue(edge, out int m))
        {
            m = verts.Count;
            verts.Add(Vector3.Normalize(verts[edge.a] + verts[edge.b]));
            middles[edge] = m;
        }
        return m;
    }
}
