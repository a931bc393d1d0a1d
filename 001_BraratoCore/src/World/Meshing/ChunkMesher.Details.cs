/*
 * Builds procedural surface detail and plant geometry for chunk meshes. AddDetails scatters
 * one-triangle grass blades and small faceted pebbles over a block's quad, taking each random
 * choice from Amount with the world cell and a per-property salt number. Bulbs, Reeds and Pods
 * assemble larger plants into a Shape from Ribbon strips, Tube rings laid along quadratic Bezier
 * curves, and Turned profiles, drawing random values from the supplied roll function keyed by
 * small integers. A detail argument of 0, 1 or 2 selects progressively fewer stalks, rings and
 * segments.
 */
using System.Numerics;

namespace Brarato.Core.World.Meshing;

public static partial class ChunkMesher
{
    /// <summary>
    /// Appends to details, reading Positions.Count before each blade or pebble so that its indices
    /// are offset past the vertices already present.
    /// </summary>
    private static void AddDetails(MeshData details, BlockType block,
        (Vector3 A, Vector3 B, Vector3 C, Vector3 D) quad, (int X, int Y, int Z) world, Vector2 extra)
    {
        const float size = 0.5f;
        var up = Vector3.UnitY;

        if (block.Grass > 0)
        {
            // Dividing by 0.5 doubles Grass, so Grass 0.25 gives height 0.5.
            float height = (float)(block.Grass / size);
            // With height 0.5 this is round(14 + 4) = 18 stalks; Grass 1 gives a raw 30, which is
            // clamped to 24, and any positive Grass yields at least 14.
            var stalks = Math.Clamp((int)MathF.Round(14f + height * 8f), 14, 24);
            for (var s = 0; s < stalks; s++)
            {
                // 0.04 + 0.92 * Amount maps 0..1 onto 0.04..0.96 of the quad, keeping feet off its
                // edges; the foot is also sunk 0.02 below the surface point.
                var foot = Point(quad, 0.04f + 0.92f * Amount(world, 300 + s),
                    0.04f + 0.92f * Amount(world, 400 + s)) - up * 0.02f;
                float arch = height * (0.4f + 0.6f * Amount(world, 500 + s));
                float yaw = Amount(world, 600 + s) * MathF.Tau;
                // A horizontal vector at a random yaw, scaled 0.7 to 1.3 times BladeHalfWidth; the
                // two base vertices sit at foot minus and plus this vector.
                var across = new Vector3(MathF.Cos(yaw), 0f, MathF.Sin(yaw)) * BladeHalfWidth *
                             (0.7f + 0.6f * Amount(world, 650 + s));
                float lean = Amount(world, 700 + s) * MathF.Tau;
                // The tip rises by arch and leans sideways by 35% of arch in a second random
                // direction, so an arch of 0.8 shifts it 0.28.
                var tip = foot + up * arch + new Vector3(MathF.Cos(lean), 0f, MathF.Sin(lean)) * arch * 0.35f;
                float shade = 0.95f + 0.3f * Amount(world, 800 + s);
                var colour = new Vector4(block.ColorRgba.X * shade, block.ColorRgba.Y * shade,
                    block.ColorRgba.Z * shade, 1f);
                // Red and green are brightened by 1.35 and blue by 1.25, each capped at 1, so the
                // blade lightens from base to tip.
                var tipColour = new Vector4(Math.Min(1f, colour.X * 1.35f), Math.Min(1f, colour.Y * 1.35f),
                    Math.Min(1f, colour.Z * 1.25f), 1f);
                // The base vertices pass 0 and the tip passes 1 as the final Vertex argument.
                var first = details.Positions.Count;
                Vertex(details, quad, world, foot - across, up, colour, extra, 0f);
                Vertex(details, quad, world, foot + across, up, colour, extra, 0f);
                Vertex(details, quad, world, tip, up, tipColour, extra, 1f);
                details.Indices.AddRange([first, first + 1, first + 2]);
            }
        }

        if (block.Pebbles > 0)
        {
            // The integer part gives a fixed number of pebbles and the fraction acts as a
            // threshold: Pebbles 2.3 gives 2, plus a third when Amount(world, 900) is below 0.3.
            var count = (int)block.Pebbles + (Amount(world, 900) < block.Pebbles % 1 ? 1 : 0);
            for (var i = 0; i < count; i++)
            {
                var center = Point(quad, 0.1f + 0.8f * Amount(world, 910 + i),
                    0.1f + 0.8f * Amount(world, 920 + i));
                float radius = 0.1f + 0.12f * Amount(world, 930 + i);
                float twist = Amount(world, 940 + i) * MathF.Tau;
                var sine = MathF.Sin(twist);
                var cosine = MathF.Cos(twist);
                Vector3 Turn(Vector3 p) =>
                    new(p.X * cosine - p.Z * sine, p.Y, p.X * sine + p.Z * cosine);
                // Six points form a lopsided double pyramid: unequal extents on ±X and ±Z, a top
                // raised 0.4 to 0.7 of the radius, and a shallow bottom at 0.15 of the radius.
                var vertices = new[]
                {
                    new Vector3(radius, 0f, 0f), new Vector3(-radius * 0.9f, 0f, 0f),
                    new Vector3(0f, 0f, radius * 0.75f), new Vector3(0f, 0f, -radius * 0.8f),
                    new Vector3(0f, radius * (0.4f + 0.3f * Amount(world, 950 + i)), 0f), new Vector3(0f, -radius * 0.15f, 0f)
                };
                float shade = 0.75f + 0.4f * Amount(world, 960 + i);
                var colour = new Vector4(block.SideColorRgba.X * shade, block.SideColorRgba.Y * shade,
                    block.SideColorRgba.Z * shade, 1f);
                var first = details.Positions.Count;
                foreach (var point in vertices)
                {
                    // Each normal points from the centre through the rotated vertex, tilted up by
                    // half the radius before normalising, which biases shading upward.
                    var local = Turn(point);
                    Vertex(details, quad, world, center + local,
                        Vector3.Normalize(local + up * radius * 0.5f), colour,
                        extra, 0f);
                }

                // The first four triangles fan around top vertex 4 and the last four around bottom
                // vertex 5, with each lower triangle's order reversed so that both halves share
                // one winding.
                int[] faces = [0, 2, 4,  2, 1, 4,  1, 3, 4,  3, 0, 4,  2, 0, 5,  1, 2, 5,  3, 1, 5,  0, 3, 5];
                for (var f = 0; f < faces.Length; f += 3)
                {
                    details.Indices.AddRange([
                        first + faces[f], first + faces[f + 1], first + faces[f + 2]
                    ]);
                }
            }
        }
    }

    /// <summary>
    /// Produces a strip of rows + 1 cross-sections of three vertices (left, centre, right) along
    /// the quadratic Bezier from foot through pull to tip.
    /// </summary>
    private static void Ribbon(Shape shape, Vector3 foot, Vector3 pull, Vector3 tip, float width, int rows,
        Vector4 colour, NaturalPart part, float ripple = 0f, float taper = 0.85f, int salt = 0)
    {
        // Holds the index returned for the first vertex; the triangle loop assumes shape.Vertex
        // hands out consecutive indices, three per row.
        int baseVertex = -1;
        for (var row = 0; row <= rows; row++)
        {
            float along = (float)row / rows;
            var center = Bezier(foot, pull, tip, along);
            // The tangent is a central difference 0.02 either side of along, clamped to 0..1 at
            // the ends.
            var direction = Vector3.Normalize(Bezier(foot, pull, tip,
                                MathF.Min(1, along + 0.02f)) - Bezier(foot, pull, tip, MathF.Max(0, along - 0.02f)));
            var side = Vector3.Cross(direction, Vector3.UnitY);
            // A vertical tangent makes the cross product with UnitY near zero, so UnitX is used
            // instead of normalising a zero vector.
            side = side.LengthSquared() < 0.0001f ? Vector3.UnitX : Vector3.Normalize(side);
            var bladeNormal = Vector3.Normalize(Vector3.Cross(side, direction));
            if (bladeNormal.Y < 0) bladeNormal = -bladeNormal;
            // Half-width shrinks with along squared; with the default taper of 0.85 the tip is 15%
            // of the base width.
            float half = width * 0.5f * (1 - taper * along * along);
            for (var out_ = -1; out_ <= 1; out_++)
            {
                // Multiplying by Abs(out_) means the ripple and the 0.15 * half dip move only the
                // two edges, so the centre stays on the curve while the edges fold along the
                // normal.
                float bend = ripple * MathF.Sin(along * 23 + out_ * 1.7f + salt) * MathF.Abs(out_) * half;
                var position = center + side * out_ * half + bladeNormal * (bend - MathF.Abs(out_) * half * 0.15f);
                int vertex = shape.Vertex(position, bladeNormal, colour, new Vector2((out_ + 1) * 0.5f, along),
                    new Vector2((int)part, along));
                baseVertex = baseVertex < 0 ? vertex : baseVertex;
            }
        }

        for (var row = 0; row < rows; row++)
        {
            for (var a = 0; a < 2; a++)
            {
                // Vertices first and first + 1 in this row pair with first + 3 and first + 4 in
                // the next, giving two quads per row; rows = 4 yields 15 vertices and 16
                // triangles, each quad taking its normal from its first vertex.
                var first = baseVertex + row * 3 + a;
                var normal = shape.NormalOf(first);
                shape.Triangle(first, first + 1, first + 4, normal);
                shape.Triangle(first, first + 4, first + 3, normal);
            }
        }
    }

    private static void Bulbs(Vector3 floor, BlockType block, Func<int, float> roll, Shape shape,
        int detail)
    {
        var lead = block.SideColorRgba with { W = 0 };
        var tipColour = block.ColorRgba with { W = 0 };

        // Detail 0 gives 5 plus the truncated roll(1) * 3, detail 1 gives 3, and detail 2 gives no
        // side stalks.
        int stalks = detail == 0 ? 5 + (int)(roll(1) * 3) : detail == 1 ? 3 : 0;
        for (var s = 0; s < stalks; s++)
        {
            // Stepping yaw by 2.4 radians (about 137.5 degrees) spreads consecutive stalks around
            // the base instead of bunching them.
            float yaw = s * 2.4f + roll(10 + s);
            var outward = new Vector3(MathF.Cos(yaw), 0, MathF.Sin(yaw));
            float lean = SlopeTopTo + 0.5f * roll(20 + s);
            var root = floor + outward * 0.04f;
            var bend = root + outward * lean * SlopeWideTopFrom + new Vector3(0, lean * 0.75f, 0);
            // The tip rises between 0.2 and 0.55 of lean, which is below the bend point's 0.75, so
            // the ribbon arches up and then down.
            var tip = root + outward * lean * 0.85f + new Vector3(0, lean * (0.2f + 0.35f * roll(30 + s)), 0);
            var colour = lead * (0.85f + SlopeWideTopFrom * roll(50 + s));
            colour.W = 0;
            Ribbon(shape, root, bend, tip, 0.09f + 0.04f * roll(40 + s), detail == 0 ? 5 : 3, colour,
                NaturalPart.Blade);
        }

        // For rolls below 1 this gives one to three whorls.
        int whorls = 1 + (int)(roll(2) * 2.6f);
        for (var whorl = 0; whorl < whorls; whorl++)
        {
            int bank = 100 + whorl * 20;
            float yaw = roll(bank) * MathF.Tau;
            var dir = new Vector3(MathF.Cos(yaw), 0, MathF.Sin(yaw));
            // Every whorl after the first is 80% as tall and its root is offset 0.06 per index.
            float height = (1.5f + 1.1f * roll(bank + 1)) * (whorl == 0 ? 1 : 0.8f);
            var root = floor + dir * 0.06f * whorl;
            float baseR = 0.15f + SlopeWideTopFrom * roll(bank + 2);

            Vector3 tipB = root + new Vector3(0, height, 0) + dir * baseR;
            Vector3 coil = root + new Vector3(0, height * SlopeTopTo, 0) + dir * baseR * 0.15f;
            var rings = new List<Ring>();
            // Rings number 7, 4 or 3 by detail, and their radius tapers from 0.03 to 0.018 along
            // the stem.
            for (var i = 0; i <= (detail == 0 ? 6 : detail == 1 ? 3 : 2); i++)
            {
                float share = (float)i / (detail == 0 ? 6 : detail == 1 ? 3 : 2);
                rings.Add(new Ring(Bezier(root, coil, tipB, share), 0.03f - 0.012f * share, 0, 0, 1, 0));
            }

            shape.Tube(rings, detail == 0 ? 5 : 3, lead, 1, null, false, new Vector2(7, 0));

            float height2 = 0.5f + 0.5f * baseR;
            float crown = 0.85f + SlopeWideTopFrom * roll(bank + 3);
            int ribs = 5 + (int)(roll(bank + 4) * 3);
            // The first component widens to 0.21 * crown and closes at 0 while the second climbs
            // to 0.53 * crown; detail 2 uses four points instead of seven.
            List<Vector2> stages = detail != 2
                ? [new Vector2(0.025f, -0.02f), new(0.12f * crown, 0.06f * crown), new(0.2f * crown, 0.17f * crown),
                    new(0.21f * crown, 0.27f * crown), new(0.16f * crown, 0.38f * crown), new(0.08f * crown, 0.46f * crown),
                    new(0f, 0.53f * crown)]
                : [new Vector2(0.02f, 0), new(0.2f * crown, 0.17f * crown), new(0.13f * crown, 0.38f * crown),
                    new(0f, 0.5f * crown)];
            var headColour = tipColour * (0.92f + 0.16f * roll(bank + 5));
            headColour.W = 0;
            // The lambda scales by 1 + 0.07 * cos(around * Tau * ribs) * sin(share * PI), giving
            // ribs ridges that fade out at share 0 and 1; at share 0.5 the factor swings between
            // 0.93 and 1.07.
            shape.Turned(tipB - new Vector3(0, 0.03f, 0), stages, detail == 0 ? 14 : detail == 1 ? 8 : 5,
                headColour, NaturalPart.Bulb, -height2, yaw + MathF.PI / 2,
                (around, share) => 1f + 0.07f * MathF.Cos(around * MathF.Tau * ribs) * MathF.Sin(share * MathF.PI));
        }
    }

    private static void Reeds(Vector3 floor, BlockType block, Func<int, float> roll, Shape shape,
        int detail)
    {
        var lead = block.ColorRgba with { W = 0 };
        var dull = block.SideColorRgba with { W = 0 };
        var blade = new Vector4(0.36f, 0.42f, 0.24f, 0);

        // Detail 0 gives 11 plus the truncated roll(1) * 6; detail 1 gives 7 and detail 2 gives 4.
        int stalks = detail == 0 ? 11 + (int)(roll(1) * 6) : detail == 1 ? 7 : 4;
        for (var q = 0; q < stalks; q++)
        {
            int bank = 10 + q * 12;
            float yaw = q * 2.4f + roll(bank);
            var outward = new Vector3(MathF.Cos(yaw), 0, MathF.Sin(yaw));
            // Taking the square root of the roll pushes offsets outward so roots spread over the
            // disc rather than crowding its centre; roots sit 0.05 below the floor.
            var root = floor + outward * SlopeWideTopFrom * MathF.Sqrt(roll(bank + 1)) - new Vector3(0, 0.05f, 0);
            float height = 1.3f + 1.6f * roll(bank + 2);
            var crook = 0.15f + 0.5f * roll(bank + 3);
            var top = root + new Vector3(0, height, 0) + outward * crook * height * 0.45f +
                      Vector3.Cross(Vector3.UnitY, outward) * (roll(bank + 7) - 0.5f) * SlopeWideTopFrom;
            var branch = root + new Vector3(0, height * SlopeWideTopTo, 0) + outward * crook * 0.08f;
            var radius = 0.022f + 0.016f * roll(bank + 4);
            var rings = new List<Ring>();
            int segments = detail == 0 ? 12 : detail == 1 ? 4 : 2;
            var pulse = 0.35f + 0.15f * roll(bank + 8);
            for (var i = 0; i <= segments; i++)
            {
                float share = (float)i / segments;
                float along = share * height;
                // Only detail 0 adds nodes: the twelfth power of the cosine makes narrow bulges of
                // up to 18% where along is a multiple of pulse, falling to 0 halfway between them.
                float node = detail == 0
                    ? MathF.Pow(MathF.Abs(MathF.Cos(along / pulse * MathF.PI)), 12f) * 0.18f
                    : 0;
                // The flare is 1.7 at the base and fades to 1 by share 0.2.
                float flare = 1f + 0.7f * MathF.Pow(MathF.Max(0, 1f - share * 5f), 2f);
                // The (1 - 0.6 * share²) factor narrows the top ring to 0.4 of its radius.
                rings.Add(new Ring(Bezier(root, branch, top, share),
                    radius * flare * (1f + node) * (1f - 0.6f * share * share), 0, 0, 1, 0));
            }

            var stemColour = lead * (0.85f + 0.3f * roll(bank + 5));
            stemColour.W = 0;
            shape.Tube(rings, detail == 0 ? 6 : 4, stemColour, 1, null, true, new Vector2(14, 0));

            // On a quarter of stalks, at detail below 2, a spindle from 78% to 94% of the stem
            // swells to 1.6 times the stem radius at its middle.
            if (detail < 2 && roll(bank + 6) < 0.25f)
            {
                var tipAt = Bezier(root, branch, top, 0.78f);
                var flag = Bezier(root, branch, top, 0.94f);
                shape.Tube([
                        new Ring(tipAt, radius * 1f, 0, 0, 1, 0),
                        new Ring(Vector3.Lerp(tipAt, flag, 0.5f), radius * 1.6f, 0, 0, 1, 0),
                        new Ring(flag, radius * 0.8f, 0, 0, 1, 0)
                    ], detail == 0 ? 6 : 4, dull, 1, null, true,
                    new Vector2(2, 0));
            }

            // At detail 0, stalks whose roll falls below 0.7 also get a ribbon leaf, nudged
            // sideways by up to half the perpendicular.
            if (detail == 0 && roll(bank + 9) < 0.7f)
            {
                float leafLength = 0.8f + 0.8f * roll(bank + 10);
                var leafDir = Vector3.Normalize(outward +
                                                Vector3.Cross(Vector3.UnitY, outward) * (roll(bank + 11) - 0.5f));
                var leafRoot = root + new Vector3(0, 0.05f, 0);
                var leafColour = blade * (0.85f + 0.3f * roll(bank + 12));
                leafColour.W = 0;
                Ribbon(shape, leafRoot,
                    leafRoot + leafDir * leafLength * 0.25f + new Vector3(0, leafLength * 0.7f, 0),
                    leafRoot + leafDir * leafLength * 0.8f + new Vector3(0, leafLength * 0.35f, 0),
                    0.07f, 4, leafColour, NaturalPart.Blade);
            }
        }
    }

    private static void Pods(Vector3 floor, BlockType block, Func<int, float> roll, Shape shape,
        Shape? leaves, int detail)
    {
        var lead = block.ColorRgba with { W = 0 };
        var side = block.SideColorRgba with { W = 0 };

        // Leaf cards are added only when a leaves shape is supplied and detail is 0 or 1.
        if (leaves != null && detail < 2)
        {
            for (var f = 0; f < (detail == 0 ? 5 : 3); f++)
            {
                float yaw = f * 2.4f + roll(5 + f);
                var direction = Vector3.Normalize(new Vector3(MathF.Cos(yaw), 0.35f + 0.3f * roll(15 + f),
                    MathF.Sin(yaw)));
                // The modulo keeps the index in range even when roll returns exactly 1.
                var picture = BushLeaves[(int)(roll(25 + f) * BushLeaves.Length) % BushLeaves.Length];
                leaves.Leaf(floor + new Vector3(0, 0.05f, 0), direction, Vector3.Cross(Vector3.UnitY, direction),
                    0.55f + 0.25f * roll(35 + f), picture,
                    new Vector4(0.24f, 0.32f, 0.18f, 0.75f + 0.2f * roll(45 + f)), null, 0.15f, 0.08f, 0.35f,
                    detail == 0 ? 3 : 2);
            }
        }

        int stems = detail == 0 ? 4 + (int)(roll(1) * 4) : detail == 1 ? 3 : 2;
        for (var m = 0; m < stems; m++)
        {
            int bank = 100 + m * 30;
            // Stems are spaced evenly by Tau / stems, plus up to one radian of jitter.
            float yaw = m * MathF.Tau / stems + roll(bank) * 1f;
            var outward = new Vector3(MathF.Cos(yaw), 0, MathF.Sin(yaw));
            var base_ = floor + outward * 0.08f;
            float reach = 1.4f + 0.9f * roll(bank + 1);
            float span = 0.6f + 0.6f * roll(bank + 2);
            // The rear control point sits higher than the tip, so each stem arches up and then
            // droops outward.
            var rear = base_ + new Vector3(0, reach * 1.25f, 0) + outward * span * 0.35f;
            var tip = base_ + new Vector3(0, reach * (0.65f + 0.2f * roll(bank + 3)), 0) + outward * span;
            var rings = new List<Ring>();
            int branchRows = detail == 0 ? 7 : detail == 1 ? 4 : 2;
            for (var i = 0; i <= branchRows; i++)
            {
                float share = (float)i / branchRows;
                rings.Add(new Ring(Bezier(base_, rear, tip, share), 0.035f - 0.018f * share, 0, 0, 1, 0));
            }

            shape.Tube(rings, detail == 0 ? 5 : 3, side, 1, null, true, new Vector2(9, 0));

            int podCount = detail == 2 ? 1 : 1 + (int)(roll(bank + 4) * 3);
            for (var i = 0; i < podCount; i++)
            {
                // With three pods, hang points fall at 0.8, 0.9 and 1.0 along the stem; with a
                // single pod, Math.Max avoids a division by zero and places it at 0.8.
                var hang = Bezier(base_, rear, tip, 0.8f + 0.2f * i / Math.Max(1, podCount - 1));
                var tipAt = hang - new Vector3(0, 0.08f + 0.12f * roll(bank + 10 + i), 0) + outward * 0.03f * i;
                if (detail == 0)
                {
                    shape.Tube([
                            new Ring(hang, 0.012f, 0, 0, 1, 0),
                            new Ring(tipAt, 0.01f, 0, 0, 1, 0)
                        ], 3, side, 1, null, false,
                        new Vector2(9, 0));
                }

                float crown = 0.85f + 0.35f * roll(bank + 20 + i);
                int ribs = 5;
                // The second components are negative, so the profile extends downward from tipAt
                // to -0.64 * crown, or -0.62 * crown at detail 2.
                List<Vector2> stages = detail != 2
                    ? [new Vector2(0.02f, 0.01f), new(0.08f * crown, -0.06f * crown), new(0.15f * crown, -0.2f * crown),
                        new(0.17f * crown, -0.34f * crown), new(0.13f * crown, -0.48f * crown),
                        new(0.06f * crown, -0.58f * crown), new(0f, -0.64f * crown)]
                    : [new Vector2(0.02f, 0), new(0.15f * crown, -0.22f * crown), new(0.1f * crown, -0.5f * crown),
                        new(0f, -0.62f * crown)];
                var podColour = lead * (0.9f + 0.2f * roll(bank + 30 + i));
                podColour.W = 0;
                shape.Turned(tipAt, stages, detail == 0 ? 12 : detail == 1 ? 7 : 5,
                    podColour, NaturalPart.Flesh, 0.1f * (roll(bank + 40 + i) - 0.5f), yaw,
                    (around, share) => 1f + 0.08f * MathF.Cos(around * MathF.Tau * ribs) * MathF.Sin(share * MathF.PI));
                if (detail == 0)
                {
                    // At detail 0 a small ball sits at -0.66 * crown, just beyond the end of the
                    // pod profile.
                    shape.Ball(tipAt - new Vector3(0, 0.66f * crown, 0), 0.035f,
                        new Vector4(0.85f, 0.55f, 0.25f, 0), new Vector2(0, 0));
                }
            }
        }
    }
}
