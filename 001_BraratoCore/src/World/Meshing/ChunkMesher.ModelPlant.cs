/*
 * Builds small plant meshes from a shape name by combining two primitives: lumpy, stretched
 * icospheres (Blob) and tapered ring columns with optional cone tips (Column). Both append
 * vertices and triangles to the shared mesh through Vertex and Triangle. Vertex keeps the
 * position, normal, colour, UV and extra lists the same length, and Triangle fixes each face's
 * winding from a direction hint. Per-part variation comes from Hash, called with a distinct salt
 * per part so parts vary independently. Bank answers river-level queries relative to a chunk
 * origin, and LeafPicture places points along a rotated leaf rectangle in 2D.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Brarato.Core.Display;

namespace Brarato.Core.World.Meshing;

public static partial class ChunkMesher
{
    private sealed partial class Model
    {
        /// <summary>
        /// Any shape string not matched below falls through to the default case, which builds low
        /// tufts. Every part is positioned relative to Floor.
        /// </summary>
        public void Plant(string shape)
        {
            Vector3 at = Floor;

            switch (shape)
            {
                case "bush":
                    for (int frond = 0; frond < 3; frond++)
                    {
                        // Fronds start about 2.1 radians apart, and each is rotated further by a
                        // Hash-scaled jitter of up to 1.2 times the hash value.
                        float azimuth = (frond * 2.1f) + (Hash(70 + frond) * 1.2f);
                        Vector3 lean = new Vector3(
                            MathF.Cos(azimuth), 0f, MathF.Sin(azimuth)) * 0.14f;

                        // The centre is raised by radius*0.8, which equals the vertical radius, so
                        // the unwobbled blob rests on the floor. For example, radius 0.24 gives a
                        // centre at y 0.192 and a bottom at 0.
                        float radius = 0.24f + (0.08f * Hash(80 + frond));
                        Blob(
                            at + lean + new Vector3(0f, radius * 0.8f, 0f),
                            new Vector3(radius, radius * 0.8f, radius),
                            _main,
                            lumps: SlopeWideTopFrom,
                            FrondSprays + frond,
                            azimuth);
                    }

                    for (int scale = 0; scale < 7; scale++)
                    {
                        // Buds sit on a ring of radius SlopeWideTopFrom at heights from 0.2
                        // upward. Because lumps is 0, wobble is exactly 1, so each bud is a
                        // regular sphere of radius 0.055.
                        float around = (scale * 0.9f) + (Hash(100 + scale) * 0.8f);
                        Vector3 bud = at + new Vector3(
                            MathF.Cos(around) * SlopeWideTopFrom,
                            0.2f + (0.28f * Hash(110 + scale)),
                            MathF.Sin(around) * SlopeWideTopFrom);
                        Blob(bud, new Vector3(0.055f), _other, lumps: 0f, 120 + scale, yaw: 0f);
                    }
                    break;

                case "bulb":
                    // Subtracting 0.5 centres the Hash values, so the horizontal lean can go
                    // either way. The cap takes the full lean and the middle ring takes 0.4 of it,
                    // which bends the stem gradually.
                    Vector3 hand = (new Vector3(Hash(1) - 0.5f, 0f, Hash(2) - 0.5f)) * SlopeWideTopFrom;
                    Vector3 cap = at + new Vector3(0f, 0.85f, 0f) + hand;
                    // The first ring is sunk 0.05 below the floor, so the stem's base has no
                    // visible gap.
                    Column(new List<(Vector3, float)> {
                        (at - new Vector3(0f, 0.05f, 0f), 0.045f),
                        (at + new Vector3(0f, 0.45f, 0f) + (hand * 0.4f), 0.04f),
                        (cap, 0.03f),
                    }, 5, _other, null);

                    Blob(
                        cap + new Vector3(0f, 0.12f, 0f),
                        new Vector3(0.16f, 0.2f, 0.16f),
                        _main,
                        lumps: 0.15f,
                        3,
                        yaw: 0f);

                    for (int shelf = 0; shelf < 2; shelf++)
                    {
                        // Adding shelf*PI puts the two leaves on opposite sides, and both share
                        // one random rotation from Hash(4). Using that angle as the yaw points
                        // each leaf's long 0.2 X radius along its arm.
                        float around = (shelf * MathF.PI) + (Hash(4) * 2f);
                        Vector3 arm = new Vector3(MathF.Cos(around), 0f, MathF.Sin(around)) * 0.17f;
                        Blob(
                            at + arm + new Vector3(0f, 0.05f, 0f),
                            new Vector3(0.2f, 0.035f, 0.07f),
                            _other,
                            lumps: 0.2f,
                            5 + shelf, around);
                    }
                    break;

                case "reeds":
                    for (int reed = 0; reed < 6; reed++)
                    {
                        // Each reed is a column with a single ring plus an apex, so only the cone
                        // fan is built. The apex is pushed 0.18 outward, which makes the reed
                        // lean.
                        float heading = (reed * 1.05f) + (Hash(LodgepoleVariants + reed) * 0.8f);
                        Vector3 along = new Vector3(MathF.Cos(heading), 0f, MathF.Sin(heading));

                        Vector3 runner = at + (along * 0.12f * Hash(20 + reed))
                            - new Vector3(0f, 0.05f, 0f);

                        Column(new List<(Vector3, float)> { (runner, 0.05f) }, 3, _main,
                            apex: runner + (along * 0.18f) + new Vector3(
                                0f,
                                0.6f + (0.5f * Hash(30 + reed)),
                                0f));
                    }
                    break;

                case "pods":
                    // Both components use the same Hash(1) angle, scaled to about a full turn, so
                    // the head drifts a fixed 0.28 sideways in one random direction.
                    Vector3 drift = new Vector3(
                        MathF.Cos(Hash(1) * 6.28f), 0f, MathF.Sin(Hash(1) * 6.28f));
                    Vector3 head = at + (drift * 0.28f) + new Vector3(0f, 0.62f, 0f);
                    Column(new List<(Vector3, float)> {
                        (at - new Vector3(0f, 0.05f, 0f), 0.05f),
                        (at + new Vector3(0f, SlopeTopTo, 0f), 0.04f),
                        (head, 0.03f),
                    }, 5, _other, null);

                    for (int pod = 0; pod < 3; pod++)
                    {
                        // Each pod hangs 0.08 lower than the one before: pod 0 at 0.16 below the
                        // head, pod 1 at 0.24 and pod 2 at 0.32.
                        Vector3 hang = head + new Vector3(
                            (Hash(LodgepoleVariants + pod) - 0.5f) * 0.14f,
                            -0.16f - (0.08f * pod),
                            (Hash(20 + pod) - 0.5f) * 0.14f);

                        Blob(
                            hang,
                            new Vector3(0.07f, 0.13f, 0.07f),
                            _main,
                            lumps: 0.1f,
                            30 + pod,
                            yaw: 0f);
                    }
                    break;

                case "shoot":
                    Vector3 tilt = (new Vector3(Hash(1) - 0.5f, 0f, Hash(2) - 0.5f)) * 0.16f;
                    Vector3 tip = at + new Vector3(0f, 0.8f, 0f) + tilt;
                    Column(new List<(Vector3, float)> {
                        (at - new Vector3(0f, 0.05f, 0f), 0.035f),
                        (at + new Vector3(0f, 0.4f, 0f) + (tilt * 0.4f), 0.028f),
                        (tip, 0.018f),
                    }, 5, _other, null);

                    for (int leaf = 0; leaf < 4; leaf++)
                    {
                        float around = (leaf * 2.4f) + (Hash(LodgepoleVariants + leaf) * 0.8f);
                        // Leaves climb 0.14 apart. Each node shifts sideways by the tilt in
                        // proportion to its height and reaches the full tilt at 0.8, where the tip
                        // sits.
                        float up = SlopeWideTopFrom + (0.14f * leaf);
                        Vector3 node = at + new Vector3(0f, up, 0f) + (tilt * up / 0.8f);

                        Blob(
                            node + (new Vector3(
                                MathF.Cos(around),
                                0f,
                                MathF.Sin(around)) * 0.09f),
                            new Vector3(0.11f, 0.025f, 0.05f),
                            _main,
                            lumps: 0.2f,
                            20 + leaf,
                            around);
                    }

                    // A small bud caps the shoot just above the stem tip.
                    Blob(
                        tip + new Vector3(0f, 0.03f, 0f),
                        new Vector3(0.07f, 0.09f, 0.07f),
                        _main,
                        lumps: 0.15f,
                        30,
                        yaw: 0f);
                    break;

                case "weed":
                    for (int tassel = 0; tassel < 5; tassel++)
                    {
                        // Five flat blades radiate outward. The yaw turns each blade's long 0.24 X
                        // radius along its own heading.
                        float falling = tassel * 1.25f + Hash(LodgepoleVariants + tassel) * 0.6f;
                        Vector3 out_ = new Vector3(
                            MathF.Cos(falling), 0f, MathF.Sin(falling));

                        Blob(
                            at + (out_ * 0.2f) + new Vector3(0f, 0.04f, 0f),
                            new Vector3(0.24f, 0.05f, 0.09f),
                            _main,
                            lumps: SlopeWideTopFrom,
                            20 + tassel,
                            falling);
                    }
                    break;

                case "caps":
                    for (int blade = 0; blade < 3; blade++)
                    {
                        // Each of the three stalks stands at a random distance of 0.08 to 0.22
                        // from the centre. Its flattened cap, 0.45 of its width in height, sits
                        // 0.02 above the stalk top.
                        float seed = (blade * 2.1f) + (Hash(LodgepoleVariants + blade) * 1.4f);
                        Vector3 across = at + (new Vector3(MathF.Cos(seed), 0f, MathF.Sin(seed))
                            * ((0.08f) + (0.14f * Hash(20 + blade))));

                        float stand = 0.18f + (SlopeWideTopFrom * Hash(30 + blade));
                        float width = 0.13f + (0.09f * Hash(40 + blade));

                        Column(new List<(Vector3, float)> {
                            (across - new Vector3(0f, 0.05f, 0f), 0.05f),
                            (across + new Vector3(0f, stand, 0f), 0.04f),
                        }, 5, _other, null);

                        Blob(
                            across + new Vector3(0f, stand + 0.02f, 0f),
                            new Vector3(width, width * 0.45f, width),
                            _main,
                            lumps: 0.15f,
                            50 + blade,
                            yaw: 0f);
                    }
                    break;

                default:
                    // Tufts are flat blobs 0.06 high, scattered up to 0.2 from the centre with
                    // random widths.
                    for (int tuft = 0; tuft < 4; tuft++)
                    {
                        float spread = (tuft * 1.6f) + (Hash(LodgepoleVariants + tuft) * 1.2f);
                        Vector3 spot = at
                            + (new Vector3(MathF.Cos(spread), 0f, MathF.Sin(spread)) * 0.2f * Hash(20 + tuft))
                            + new Vector3(0f, 0.03f, 0f);
                        float size = 0.18f + (0.12f * Hash(30 + tuft));

                        Blob(
                            spot,
                            new Vector3(size, 0.06f, size),
                            _main,
                            lumps: SlopeWideTopFrom,
                            40 + tuft,
                            yaw: 0f);
                    }
                    break;
            }
        }

        // The same blob, unturned.
        void Blob(Vector3 centre, Vector3 radii, Vector4 colour, float lumps, int salt) =>
            Blob(centre, radii, colour, lumps, salt, 0f);

        /// <summary>
        /// The unit icosphere Ico is scaled per axis by radii, then each vertex is pushed in or out
        /// by wobble = 1 + lumps*(Hash - 0.5). For example, lumps 0.2 with a hash of 0.9 gives
        /// 1.08. The normal Ico/radii is the surface direction of the stretched ellipsoid, and yaw
        /// rotates both offsets and normals about the vertical axis through the centre.
        /// </summary>
        void Blob(Vector3 centre, Vector3 radii, Vector4 colour, float lumps, int salt,
                  float yaw)
        {
            float sin = MathF.Sin(yaw), cos = MathF.Cos(yaw);
            Vector3 turned(Vector3 v) => new(v.X * cos - v.Z * sin, v.Y, v.X * sin + v.Z * cos);

            // IcoFaces holds indices local to one sphere, so they are offset by the index of this
            // blob's first vertex.
            int first = mesh.Positions.Count;
            for (int i = 0; i < Ico.Length; i++)
            {
                // The salt*31+i input makes the lumps depend on both the blob's salt and the
                // vertex.
                float wobble = 1f + (lumps * (Hash((salt * 31) + i) - 0.5f));
                Vertex(centre + turned(Ico[i] * radii * wobble),
                       turned(Ico[i] / radii), colour);
            }

            // Faces come in index triples. The sum of a face's three unit-sphere corners points
            // roughly out of that face, and Triangle uses it only to choose the winding.
            for (int face = 0; face < IcoFaces.Length; face += 3)
            {
                Triangle(first + IcoFaces[face], first + IcoFaces[face + 1],
                         first + IcoFaces[face + 2],
                         turned(Ico[IcoFaces[face]] + Ico[IcoFaces[face + 1]]
                              + Ico[IcoFaces[face + 2]]));
            }
        }

        // The same cone with no apex.
        void Column(List<(Vector3 at, float girth)> rings, int sides, Vector4 colour) =>
            Column(rings, sides, colour, null);

        // A truncated cone: ring i is radius rings[i].girth at height rings[i].at.
        void Column(List<(Vector3 at, float girth)> rings, int sides, Vector4 colour,
                    Vector3? apex, bool ribbed = false, bool closedBottom = false)
        {
            // Each entry stores the index of the first vertex of a ring, so ring r's side s is
            // ring[r]+s.
            var ring = new List<int>();
            for (int r = 0; r < rings.Count; r++)
            {
                // The pinch is how much the girth shrinks per unit of height toward the next ring,
                // or from the previous ring for the last one. The height step is clamped to at
                // least 0.05 to avoid division by zero. For example, 0.045 to 0.04 over 0.5 gives
                // 0.01. A single ring gives 0.
                float pinch = r + 1 < rings.Count
                    ? (rings[r].girth - rings[r + 1].girth)
                        / System.Math.Max(0.05f, rings[r + 1].at.Y - rings[r].at.Y)
                    : r > 0
                        ? (rings[r - 1].girth - rings[r].girth)
                            / System.Math.Max(0.05f, rings[r].at.Y - rings[r - 1].at.Y)
                        : 0f;

                ring.Add(mesh.Positions.Count);
                for (int side = 0; side < sides; side++)
                {
                    float angle = 2 * MathF.PI * side / sides;
                    Vector3 out_ = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
                    // With ribbed set, every odd side is pulled in to 75% of the girth.
                    float girth = ribbed && side % 2 == 1
                        ? rings[r].girth * 0.75f : rings[r].girth;

                    // Adding the pinch as an upward component tilts the normals of narrowing
                    // columns toward the sky. Vertex normalizes the result.
                    Vertex(rings[r].at + (out_ * girth), out_ + new Vector3(0f, pinch, 0f), colour);
                }
            }

            for (int r = 0; r + 1 < rings.Count; r++)
            {
                for (int side = 0; side < sides; side++)
                {
                    // The modulo wraps the last side back to side 0, which closes the tube.
                    int next = (side + 1) % sides;
                    // The winding hint points out through the middle of this side's quad, and the
                    // quad is split into two triangles.
                    Vector3 outward = new Vector3(
                        MathF.Cos(2 * MathF.PI * (side + 0.5f) / sides),
                        0f,
                        MathF.Sin(2 * MathF.PI * (side + 0.5f) / sides));

                    Triangle(ring[r] + side, ring[r] + next, ring[r + 1] + next, outward);
                    Triangle(ring[r] + side, ring[r + 1] + next, ring[r + 1] + side, outward);
                }
            }

            if (apex is Vector3 tip)
            {
                int peak = mesh.Positions.Count;
                Vertex(tip, Vector3.UnitY, colour);

                // An apex needs at least one ring, because ring[^1] on an empty list throws. The
                // fan joins the last ring to the single peak vertex.
                int last = ring[^1];
                for (int side = 0; side < sides; side++)
                {
                    int next = (side + 1) % sides;
                    Vector3 outward = new Vector3(
                        MathF.Cos(2 * MathF.PI * (side + 0.5f) / sides),
                        0.5f,
                        MathF.Sin(2 * MathF.PI * (side + 0.5f) / sides));

                    Triangle(last + side, last + next, peak, outward);
                }
            }

            if (closedBottom)
            {
                // The bottom cap fans the first ring into a centre vertex whose normal points
                // straight down.
                int floor = mesh.Positions.Count;
                Vertex(rings[0].at, -Vector3.UnitY, colour);

                for (int side = 0; side < sides; side++)
                    Triangle(ring[0] + side, ring[0] + ((side + 1) % sides), floor, -Vector3.UnitY);
            }
        }

        /// <summary>
        /// The new vertex's index is Positions.Count before the call. Positions are scaled by
        /// _size, and near-zero normals fall back to straight up. Every vertex receives the model's
        /// _owner and _extra, so all five lists stay in step.
        /// </summary>
        void Vertex(Vector3 position, Vector3 normal, Vector4 colour)
        {
            mesh.Positions.Add(position * _size);
            mesh.Normals.Add(normal.LengthSquared() > 1e-8f
                ? Vector3.Normalize(normal) : Vector3.UnitY);
            mesh.Colors.Add(colour);
            mesh.Uvs.Add(_owner);
            mesh.Extras.Add(_extra);
        }

        /// <summary>
        /// If the face normal (b-a)×(c-a) points along the hint, b and c are swapped, so emitted
        /// faces never face along the hint. A dot product of exactly 0 leaves the order as given.
        /// </summary>
        void Triangle(int a, int b, int c, Vector3 outward)
        {
            if (Vector3.Dot(
                    Vector3.Cross(
                        mesh.Positions[b] - mesh.Positions[a],
                        mesh.Positions[c] - mesh.Positions[a]),
                    outward) > 0f)
            {
                (b, c) = (c, b);
            }

            mesh.Indices.AddRange(new[] { a, b, c });
        }
    }

    private readonly record struct SoftGround(bool[] Soft, ushort[] Surround);

    private sealed class Bank
    {
        /// <summary>
        /// The river query function and the chunk's world origin are kept for later LevelBy calls.
        /// </summary>
        public Bank(RiverBy river, (int x, int y, int z) origin)
        {
            this.river = river;
            this.origin = origin;
        }

        // The river's level over the ground of a column here, if a reach is near enough for its
        // bed to matter.
        public float? LevelBy(int cx, int cz)
        {
            // The column's world position is origin plus the local coordinates plus 1. A RiverHere
            // result gives its level made relative to origin.y, and any other result gives null.
            return river(origin.x + cx + 1, origin.z + cz + 1, 8f)
                is RiverRibbons.RiverHere here ? here.Level - origin.y : null;
        }

        public static bool Near(RiverBy river, (int x, int y, int z) origin)
        {
            // Each value in the list is used as both an x and a z offset, making up to 16 probes
            // with 40 as the query's third argument. The first non-null answer returns true.
            ReadOnlySpan<int> from = [-1, 8, PineSprays, 33];

            foreach (int beyond in from)
                foreach (int within in from)
                    if (river(origin.x + within, origin.z + beyond, 40f) is not null)
                        return true;

            return false;
        }

        RiverBy river;
        (int x, int y, int z) origin;
    }

    public readonly record struct LeafPicture(float U, float V, float Angle, float Length, float Width)
    {
        /// <summary>
        /// t runs along the leaf and s across it. t=0.5, s=0 is (U,V), and t=0 and t=1 lie Length/2
        /// either way along Angle. For example, Angle 0, Length 0.2, t=1 and s=0 give (U+0.1, V).
        /// </summary>
        public Vector2 At(float t, float s)
        {
            Vector2 along = new Vector2(MathF.Cos(Angle), MathF.Sin(Angle));
            // The across direction is the along direction turned a quarter turn counterclockwise.
            Vector2 across = new Vector2(-along.Y, along.X);
            return new Vector2(U, V) + (along * ((t - 0.5f) * Length)) + (across * (s * Width));
        }
    }

    public readonly partial record struct SprayInstance;
}
