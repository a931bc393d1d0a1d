using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brarato.Core.Display;

namespace Brarato.Core.World.Meshing;

public static partial class ChunkMesher
{
    static ChunkMesher()
    {
        // The twelve corners of an icosahedron on the unit sphere, and its twenty faces.
        Ico = new[]
        {
            new Vector3(-1, Phi, 0), new Vector3(1, Phi, 0), new Vector3(-1, -Phi, 0), new Vector3(1, -Phi, 0),
            new Vector3(0, -1, Phi), new Vector3(0, 1, Phi), new Vector3(0, -1, -Phi), new Vector3(0, 1, -Phi),
            new Vector3(Phi, 0, -1), new Vector3(Phi, 0, 1), new Vector3(-Phi, 0, -1), new Vector3(-Phi, 0, 1),
        }.Select(Vector3.Normalize).ToArray();
        IcoFaces =
        [
            0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11,
            1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
            3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9,
            4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1,
        ];

        // Leaf pictures are cells of the leaf atlas: centre, angle, and the size they cover.
        TreeLeaves =
        [
            new LeafPicture(0.125f, 0.125f, 0f, 0.2f, 0.09f), new LeafPicture(0.375f, 0.125f, 0f, 0.2f, 0.07f),
            new LeafPicture(0.625f, 0.125f, 0f, 0.2f, 0.11f), new LeafPicture(0.875f, 0.125f, 0f, 0.2f, 0.08f),
        ];
        TreeTwigs =
        [
            new LeafPicture(0.125f, 0.375f, MathF.PI / 2f, 0.22f, 0.05f), new LeafPicture(0.375f, 0.375f, MathF.PI / 2f, 0.22f, 0.06f),
        ];
        BushLeaves =
        [
            new LeafPicture(0.625f, 0.375f, 0f, 0.2f, 0.12f), new LeafPicture(0.875f, 0.375f, 0f, 0.2f, 0.1f),
        ];
        FirSprays =
        [
            new LeafPicture(0.125f, 0.625f, 0f, 0.22f, 0.1f), new LeafPicture(0.375f, 0.625f, 0f, 0.22f, 0.08f),
        ];
        PineTwigs =
        [
            new LeafPicture(0.625f, 0.625f, 0f, 0.22f, 0.06f), new LeafPicture(0.875f, 0.625f, 0f, 0.22f, 0.05f),
        ];
        Fronds =
        [
            new LeafPicture(0.125f, 0.875f, 0f, 0.24f, 0.07f), new LeafPicture(0.375f, 0.875f, 0f, 0.24f, 0.09f),
        ];
        BanyanClusters =
        [
            new LeafPicture(0.625f, 0.875f, 0f, 0.22f, 0.16f), new LeafPicture(0.875f, 0.875f, 0f, 0.22f, 0.14f),
        ];
        RainforestHues =
        [
            new Vector4(0.24f, 0.45f, 0.16f, 0f), new Vector4(0.62f, 0.22f, 0.3f, 0f),
            new Vector4(0.85f, 0.6f, 0.2f, 0f), new Vector4(0.3f, 0.52f, 0.42f, 0f),
        ];

        Directions = [(-1, 0, 0), (1, 0, 0), (0, -1, 0), (0, 1, 0), (0, 0, -1), (0, 0, 1)];
        // The twelve edges of a unit cube, as pairs of corner numbers (bit 0 x, bit 1 y, bit 2 z).
        CellEdges = [(0, 1), (2, 3), (4, 5), (6, 7), (0, 2), (1, 3), (4, 6), (5, 7), (0, 4), (1, 5), (2, 6), (3, 7)];
        Sides = [(1, 0), (-1, 0), (0, 1), (0, -1)];
    }

    /// <summary>A hash of a cell and a salt, spread evenly over [0, 1).</summary>
    private static float Mix(int x, int y, int z, int salt)
    {
        unchecked
        {
            uint h = (uint)x * 0x8DA6B343u ^ (uint)y * 0xD8163841u ^ (uint)z * 0xCB1AB31Fu ^ (uint)salt * 0x9E3779B9u;
            h ^= h >> 16;
            h *= 0x7FEB352Du;
            h ^= h >> 15;
            h *= 0x846CA68Bu;
            h ^= h >> 16;
            return (h >> 8) * (1f / 16777216f);
        }
    }

    /// <summary>The same hash as <see cref="Mix"/>.</summary>
    private static float Hash32(int x, int y, int z, int salt) => Mix(x, y, z, salt);

    /// <summary>The same hash as <see cref="Mix"/>.</summary>
    private static float Ecc(int x, int y, int z, int salt) => Mix(x, y, z, salt);

    /// <summary>The hash of a world cell, for the details laid on a ground quad.</summary>
    private static float Amount((int X, int Y, int Z) world, int salt) => Mix(world.X, world.Y, world.Z, salt);

    private static float VineNoise(int variant, int salt) => Mix(variant, salt, VineSprays, 17);

    private static float BanyanNoise(int variant, int salt) => Mix(variant, salt, BanyanSprays, 29);

    /// <summary>The point at (u, v) across a quad, blended from its corners A, B, C, D in order.</summary>
    private static Vector3 Point((Vector3 A, Vector3 B, Vector3 C, Vector3 D) quad, float u, float v) =>
        Vector3.Lerp(Vector3.Lerp(quad.A, quad.B, u), Vector3.Lerp(quad.D, quad.C, u), v);

    /// <summary>
    /// One detail vertex. The uv holds the place across the quad and how far up the detail the
    /// vertex stands, which the shader bends by.
    /// </summary>
    private static void Vertex(MeshData details, (Vector3 A, Vector3 B, Vector3 C, Vector3 D) quad, (int X, int Y, int Z) world,
        Vector3 at, Vector3 normal, Vector4 colour, Vector2 extra, float bend)
    {
        var span = quad.C - quad.A;
        details.Positions.Add(at);
        details.Normals.Add(normal.LengthSquared() > 1e-10f ? Vector3.Normalize(normal) : Vector3.UnitY);
        details.Colors.Add(colour);
        details.Uvs.Add(new Vector2(span.X != 0f ? (at.X - quad.A.X) / span.X : 0f, bend));
        details.Extras.Add(extra);
    }

    /// <summary>0 below the chunk, 1 inside it and 2 above it, along one axis.</summary>
    private static int NeighbourSide(int c) => c < 0 ? 0 : c >= N ? 2 : 1;

    /// <summary>1 when a coordinate lies outside the chunk, else 0.</summary>
    private static int Outside(int c) => c < 0 || c >= N ? 1 : 0;

    /// <summary>Whether a cell lies in this chunk, and so whether this chunk builds what stands on it.</summary>
    private static bool Owns(int x, int y, int z) => Outside(x) + Outside(y) + Outside(z) == 0;

    /// <summary>Whether a species' crown reaches an offset from the top of its trunk.</summary>
    private static bool Claims(TreeSpecies species, int dx, int dy, int dz) =>
        dy >= species.LowestLeaf && dy <= species.HighestLeaf && dx * dx + dz * dz <= species.Reach2;

    /// <summary>
    /// Per block: the species whose trunk it is, the leaf block of each species, and whether it
    /// grows crystal spires.
    /// </summary>
    private static GrownIds Grown(BlockRegistry blocks)
    {
        var speciesOf = new int[blocks.All.Count][];
        for (int id = 0; id < speciesOf.Length; id++)
        {
            var key = blocks.All[id].Key;
            speciesOf[id] = Enumerable.Range(0, Trees.Species.Count).Where(s => Trees.Species[s].Trunk == key).ToArray();
        }

        var leavesOf = Trees.Species.Select(s => s.Bare || !blocks.Contains(s.Leaves) ? (ushort)0 : blocks.Id(s.Leaves)).ToArray();
        var crystal = blocks.All.Select(b => b.Shape == "spire").ToArray();
        return new GrownIds(speciesOf, leavesOf, crystal);
    }

    /// <summary>The order the feet of a crystal cluster are ranked in: lowest, then by z, then by x.</summary>
    private static (int, int, int) Key((int X, int Y, int Z) cell) => (cell.Y, cell.Z, cell.X);

    /// <summary>A colour packed as 0xRRGGBB.</summary>
    private static Vector4 F3(int rgb) =>
        new(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);

    /// <summary>Index into the per-column surface storage, which runs from -1 to 33 on each axis.</summary>
    private static int CellIndex(int x, int y, int z) => (x + 1) + (z + 1) * Cells + (y + 1) * Cells * Cells;

    /// <summary>How far a bush stands out from the middle of its group, across the ground.</summary>
    private static float FarthestReach((int X, int Y, int Z) bush, Vector3 floor) =>
        new Vector2(bush.X + 0.5f - floor.X, bush.Z + 0.5f - floor.Z).Length();

    /// <summary>A cap's edge ripple: a few waves round it, growing toward the rim.</summary>
    private static float CapRipple(float wave, float around, float along) =>
        1f + 0.05f * along * MathF.Sin(around * MathF.Tau * 5f + wave);

    /// <summary>
    /// How many cells a run of visible water side faces goes on beyond the chunk, up (way 1) or
    /// down (way -1) from y, read from the world around; at most six.
    /// </summary>
    private static int FallReach(int y, int way, int x, int z, int dx, int dz, BlockRegistry blocks, bool builtOnly,
        Func<int, int, int, ushort> world, (int X, int Y, int Z) origin)
    {
        int reach = 0;
        for (int k = 1; k <= 6; k++)
        {
            int wy = origin.Y + y + way * k;
            if (!ShowsFace(world(origin.X + x, wy, origin.Z + z), world(origin.X + x + dx, wy, origin.Z + z + dz), blocks, true, builtOnly))
            {
                break;
            }

            reach++;
        }

        return reach;
    }

    /// <summary>
    /// The mid-detail spray variant that stands for a near one: each family's near variants map
    /// onto its mid variants, and mid variants stay as they are.
    /// </summary>
    private static int MidOf(int variant)
    {
        (int Near, int Count, int Mid, int MidCount)[] families =
        [
            (0, SprayVariants, SprayVariants, MidSprayVariants),
            (PineSprays, PineVariants, PineSprays + PineVariants, MidPineVariants),
            (WeeperSprays, WeeperCrownVariants, WeeperSprays + WeeperCrownVariants, MidWeeperCrownVariants),
            (StrandSprays, StrandVariants, StrandSprays + StrandVariants, MidStrandVariants),
            (LodgepoleSprays, LodgepoleVariants, LodgepoleSprays + LodgepoleVariants, MidLodgepoleVariants),
            (FrondSprays, FrondVariants, FrondSprays + FrondVariants, MidFrondVariants),
            (VineSprays, VineVariants, VineSprays + VineVariants, MidVineVariants),
            (BanyanSprays, BanyanVariants, BanyanSprays + BanyanVariants, MidBanyanVariants),
        ];
        foreach (var family in families)
        {
            if (variant >= family.Near && variant < family.Near + family.Count)
            {
                return family.Mid + (variant - family.Near) % family.MidCount;
            }
        }

        return variant;
    }

    /// <summary>
    /// The turn that stands a spray up along outward, with its width along across.
    /// </summary>
    private static Quaternion Facing(Vector3 across, Vector3 outward)
    {
        var up = Vector3.Normalize(outward);
        var right = across - up * Vector3.Dot(across, up);
        right = right.LengthSquared() > 1e-8f ? Vector3.Normalize(right) : Vector3.Normalize(Vector3.Cross(up, MathF.Abs(up.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX));
        var forward = Vector3.Cross(right, up);
        var turn = new Matrix4x4(
            right.X, right.Y, right.Z, 0f,
            up.X, up.Y, up.Z, 0f,
            forward.X, forward.Y, forward.Z, 0f,
            0f, 0f, 0f, 1f);
        return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(turn));
    }

    private sealed partial class Shape
    {
        /// <summary>
        /// A gabled card: two panes meeting at a ridge along <paramref name="along"/> through
        /// <paramref name="at"/>, each falling away by <paramref name="rise"/> to its eave on either
        /// side.
        /// </summary>
        public void Gabled(Vector3 at, Vector3 along, float half, Vector3 rise, Vector4 colour)
        {
            along = Vector3.Normalize(along);
            var side = Vector3.Cross(along, rise);
            side = side.LengthSquared() > 1e-10f ? Vector3.Normalize(side) * rise.Length() : Vector3.Zero;
            var a = at - along * half;
            var b = at + along * half;
            var extra = new Vector2((int)NaturalPart.Blade, 0f);
            foreach (float way in new[] { -1f, 1f })
            {
                // The eave lies out to the side and down; the pane faces out and up.
                var eave = side * way - rise;
                var outward = side * way + rise;
                int r0 = Vertex(a, outward, colour, new Vector2(0f, 1f), extra);
                int r1 = Vertex(b, outward, colour, new Vector2(1f, 1f), extra);
                int e1 = Vertex(b + eave, outward, colour, new Vector2(1f, 0f), extra);
                int e0 = Vertex(a + eave, outward, colour, new Vector2(0f, 0f), extra);
                Triangle(r0, r1, e1, outward);
                Triangle(r0, e1, e0, outward);
            }
        }
    }
}
