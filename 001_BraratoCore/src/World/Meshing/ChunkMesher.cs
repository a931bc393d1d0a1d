/*
 * Builds the drawable meshes for one chunk from a padded block array. Build reuses or creates a
 * ChunkMeshes and clears it. For each of the three axes it runs BuildAxis twice, once for solid
 * faces and once for liquid faces. BuildAxis packs each visible face into a per-thread mask plane,
 * and EmitRectangles merges equal mask entries into rectangles that AddQuad writes out. Later
 * passes add water blends, waterfalls, shaped ground, trees, plants, modelled blocks and pieces,
 * in that order. Lookup tables built from the registry are cached per BlockRegistry, and scratch
 * arrays are thread-static, so each thread reuses its own buffers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Brarato.Core.Display;
using Brarato.Core.Items;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.World.Meshing;

/// <summary>
/// Turns a chunk's 32-cube of blocks into drawable meshes with greedy meshing: each face of a
/// block touching air or a see-through block becomes part of a flat rectangle, and adjacent
/// faces of the same block and light are combined, so a flat floor is a few large quads instead
/// of thousands of squares. Water goes into a mesh of its own.
/// </summary>
public static partial class ChunkMesher
{
    public const int VineSprays = 102;
    public const int VineVariants = 6;
    public const int MidVineVariants = 6;
    public const int BanyanSprays = 114;
    public const int BanyanVariants = 4;
    public const int MidBanyanVariants = 2;
    public const int BanyanLowest = -2;
    public const int BanyanHighest = 9;

    public static readonly LeafPicture[] BanyanClusters;

    /// <summary>
    /// Edge length of a chunk in cells. Padded arrays are read from -1 to N on each axis, which is
    /// the range IsLiquidAt accepts.
    /// </summary>
    private const int N = 32;

    /// <summary>
    /// One int per cell of a plane. Thread-static fields get no per-thread initialiser, so Build
    /// allocates it lazily with ??=.
    /// </summary>
    [ThreadStatic] private static int[] _mask;

    /// <summary>
    /// A table indexed by block id is built once per registry, and the weak table lets it go when
    /// that registry is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<BlockRegistry, bool[]> ModelledById = new();
    private static readonly ConditionalWeakTable<BlockRegistry, bool[]> NaturalGroundById = new();

    public const int LipBack = 4;

    /// <summary>
    /// Bit 26 marks an upward liquid face as shore, and bits 24–25 hold the cell's x/z parity.
    /// AddQuad reads only the low 24 bits, so these bits only stop neighbouring shore cells from
    /// merging into one rectangle.
    /// </summary>
    private const int ShoreCell = 0x400_0000;
    private const float BladeHalfWidth = 0.024f; // ~2.4 cm - a tuft's grass blade of width

    private static readonly float Phi = (1f + MathF.Sqrt(5f)) / 2f;
    private static readonly Vector3[] Ico;
    private static readonly int[] IcoFaces;

    private static readonly Vector4[] RainforestHues;

    public static readonly LeafPicture[] FirSprays;

    public const float WillowTwigMetres = 3f;
    public const int WillowTwigs = 4;

    public static readonly LeafPicture[] PineTwigs;

    public static readonly LeafPicture[] Fronds;

    public const int FrondSprays = 90;
    public const int FrondVariants = 8;
    public const int MidFrondVariants = 4;

    private const int Cells = 35;

    private static readonly (int, int, int)[] Directions;
    private static readonly (int, int)[] CellEdges;

    [ThreadStatic] private static bool[] _filled;

    // Per-column working storage, reused across columns instead of allocated on every call.
    [ThreadStatic] private static Vector3[] _points;
    [ThreadStatic] private static Vector3[] _pointNormals;
    [ThreadStatic] private static Vector3[] _smoothed;
    [ThreadStatic] private static bool[] _onSurface;
    [ThreadStatic] private static Vector3[] _drawnPoints;
    [ThreadStatic] private static bool[] _pinned;
    [ThreadStatic] private static Vector3[] _slopeNormals;
    [ThreadStatic] private static bool[] _wetPoints;
    [ThreadStatic] private static bool[] _square;
    [ThreadStatic] private static float[] _full;
    [ThreadStatic] private static float[] _lying;
    [ThreadStatic] private static bool[] _soft;
    [ThreadStatic] private static Vector2[] _quadBlends;

    public const float Hacked = 2f;
    public const float SlopePhotos = 4f;
    public const float SlopeTopFrom = 0.5f;
    public const float SlopeTopTo = 0.7f;
    public const float SlopeWideTopFrom = 0.3f;
    public const float SlopeWideTopTo = 0.55f;

    private const float BankReach = 8f;
    private const float BankHeight = 2.5f;

    /// <summary>Points a rectangle cut away from the corner of another is re-marched with.</summary>
    private const int CutPoints = 5;

    /// <summary>One grid square: a cube is two on a side.</summary>
    private const float Size = 0.5f;

    public static readonly LeafPicture[] TreeLeaves;

    public static readonly LeafPicture[] TreeTwigs;

    public static readonly LeafPicture[] BushLeaves;

    public const int SprayVariants = 16;

    public const int MidSprayVariants = 8;
    public const int PictureVariants = 4;

    public const int PineSprays = 24;
    public const int PineVariants = 12;
    public const int MidPineVariants = 6;
    public const int WeeperSprays = 42;
    public const int WeeperCrownVariants = 8;
    public const int MidWeeperCrownVariants = 4;
    public const int StrandSprays = 54;
    public const int StrandVariants = 14;
    public const int MidStrandVariants = 7;
    public const int LodgepoleSprays = 75;
    public const int LodgepoleVariants = 10;
    public const int MidLodgepoleVariants = 5;

    private static readonly ConditionalWeakTable<BlockRegistry, GrownIds> GrownById = new();

    [ThreadStatic] private static bool[] _hidden;

    private const int ThicketCell = 16;
    private const float ShoreEdge = 0.5f;
    private const float RiverCoverRise = 5f;

    [ThreadStatic] private static bool[] _fallFaces;

    private static readonly (int, int)[] Sides;

    private const int ShoreReach = 2;

    /// <summary>
    /// Upper shell of the canopy as a function of relative distance f, which is clamped to 0..1. At
    /// f = 0 it gives -1 + 8 = 7, and at f = 1 it gives -1.
    /// </summary>
    private static float BanyanTop(float f)
    {
        var along = Math.Clamp(f, 0f, 1f);
        return -1f + 8f * MathF.Pow(1f - MathF.Min(along * along, 1f), 0.7f);
    }

    /// <summary>
    /// The first term's envelope, along·(1−along)·3, is zero at the centre and at r = 36, and peaks
    /// at 0.75 when r = 18. The second term adds a ±0.5 ripple along r.
    /// </summary>
    public static float BanyanLumps(float angle, float r, int seed)
    {
        var along = Math.Clamp(r / 36f, 0f, 1f);
        return (0.8f * MathF.Sin(3f * angle + seed) + 0.5f * MathF.Sin(5f * angle + seed * 2.3f)) * along * (1f - along) * 3f
            + 0.5f * MathF.Sin(r * 0.3f + seed * 0.7f);
    }

    /// <summary>
    /// Lower shell: 0.4 at the centre (f = 0), falling to 0.4 − 2.2 = −1.8 at the rim (f = 1).
    /// </summary>
    private static float BanyanBottom(float f) => 0.4f - 2.2f * MathF.Pow(Math.Clamp(f, 0f, 1f), 4f);

    /// <summary>
    /// Tests whether a cell offset (dx, y, dz) from the trunk lies inside the canopy. The base
    /// radius of 36 is scaled by 0.84 plus wobbles that sum to at most ±0.14, so the rim sits
    /// between about 25.2 and 35.3 cells. The height test uses the cell centre, y + 0.5, and gives
    /// each shell 0.3 of slack.
    /// </summary>
    public static bool BanyanCanopy(int dx, int y, int dz, int seed)
    {
        var angle = MathF.Atan2(dz, dx);
        var radius = 36f * (0.84f + 0.07f * MathF.Cos(3f * angle + seed) + 0.04f * MathF.Cos(5f * angle + seed * 1.7f) + 0.03f * MathF.Cos(8f * angle + seed * 2.9f));
        var distance = MathF.Sqrt(dx * dx + dz * dz);
        var along = distance / radius;
        return along <= 1f
            && y + 0.5f >= BanyanBottom(along) - 0.3f
            && y + 0.5f <= BanyanTop(along) + BanyanLumps(angle, distance, seed) + 0.3f;
    }

    /// <summary>
    /// t wraps to its fractional part, so negative and large t also work. The result then blends
    /// linearly between neighbouring reds, and the last red blends back into the first. For
    /// example, t = 1.6 gives position 2.4, which is 40% of the way from reds[2] to reds[3].
    /// </summary>
    private static Vector4 BanyanRed(float t)
    {
        Vector3[] reds =
        [
            new(0.5f, 0.2f, 0.15f), new(0.56f, 0.27f, 0.14f),
            new(0.4f, 0.13f, 0.15f), new(0.46f, 0.17f, 0.17f),
        ];
        var position = (t - MathF.Floor(t)) * reds.Length;
        var index = (int)position % reds.Length;
        return new Vector4(Vector3.Lerp(reds[index], reds[(index + 1) % reds.Length], position - MathF.Floor(position)), 1f);
    }

    /// <summary>
    /// Builds a hanging vine model with a stem made of narrowed twig pieces and leaves spiralling
    /// down it. Each leaf turns 2.4 rad from the one before. The vine is 2 to 7 long, set by
    /// variant % 6. Mid detail uses a wider step and 1.8× leaves, so it has fewer but larger
    /// leaves. Each leaf trait reads VineNoise under its own key offset (100, 200, …), so the
    /// traits vary independently.
    /// </summary>
    private static CoverModel VineSpray(int variant, bool mid)
    {
        var mesh = new MeshData();
        var shape = new Shape(mesh, 1f, 0);
        float length = 2f + variant % 6;
        var step = mid ? 0.32f : 0.13f;
        var twig = TreeTwigs[variant % TreeTwigs.Length];

        // Stem pieces are at most 1.5 long. For length 5 the pieces start at 0, 1.5 and 3 with
        // length 1.5, and at 4.5 with length 0.5.
        for (var down = 0f; down < length; down += 1.5f)
        {
            var piece = MathF.Min(1.5f, length - down);
            var narrow = twig with { Width = twig.Width * 0.5f };
            shape.Leaf(new Vector3(0f, -down, 0f), -Vector3.UnitY, Vector3.UnitX, piece, narrow, Vector4.One, null, 0f, 0.05f + down, 0f, 2);
        }

        var count = 0;
        // The spacing factor falls from 1.15 at the top to 0.85 at the tip, so leaves crowd
        // towards the bottom.
        for (var along = 0.15f; along < length; along += step * (1.15f - 0.3f * along / length), count++)
        {
            var turn = count * 2.4f + VineNoise(variant, count);
            var outward = Vector3.Normalize(new Vector3(MathF.Cos(turn), -0.6f - 0.5f * VineNoise(variant, 100 + count), MathF.Sin(turn)));
            // The modulo keeps the index in range if the noise reaches 1.
            var leaf = TreeLeaves[(int)(VineNoise(variant, 200 + count) * TreeLeaves.Length) % TreeLeaves.Length];
            var at = new Vector3((VineNoise(variant, 300 + count) - 0.5f) * 0.03f, -along, (VineNoise(variant, 400 + count) - 0.5f) * 0.03f);
            shape.Leaf(at, outward, Vector3.Cross(Vector3.UnitY, outward),
                (0.08f + 0.04f * VineNoise(variant, 500 + count)) * (mid ? 1.8f : 1f), leaf, Vector4.One, null,
                0.85f + 0.3f * VineNoise(variant, 600 + count), 0.05f + along, 0.2f, 2);
        }

        return new CoverModel(mesh.Positions.ToArray(), mesh.Normals.ToArray(), mesh.Uvs.ToArray(), mesh.Indices.ToArray(), mesh.Extras.ToArray());
    }

    /// <summary>
    /// Builds a banyan leaf model from 2 clusters when plain (each 1.25× larger) or 3 otherwise.
    /// Each cluster faces forward with a random yaw of up to ±0.4 rad and tilts upward. The first
    /// has only a slight roll, and the second and third roll 0.9–1.3 rad to opposite sides. Each
    /// cluster is pushed 0.04 further along z by its index.
    /// </summary>
    private static CoverModel BanyanSpray(int variant, bool plain)
    {
        var mesh = new MeshData();
        var shape = new Shape(mesh, 1f, 0);
        var count = plain ? 2 : 3;

        for (var i = 0; i < count; i++)
        {
            var yaw = (BanyanNoise(variant, 10 + i) - 0.5f) * 0.8f;
            var forward = Vector3.Normalize(new Vector3(MathF.Sin(yaw), 0.3f + 0.3f * BanyanNoise(variant, 20 + i), MathF.Cos(yaw)));
            // side and up complete a frame around forward, and the roll then turns the leaf's
            // across direction within that frame.
            var side = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, forward));
            var up = Vector3.Cross(forward, side);
            var roll = i == 0
                ? (BanyanNoise(variant, 30) - 0.5f) * 0.3f
                : (i == 1 ? 1 : -1) * (0.9f + 0.4f * BanyanNoise(variant, 30 + i));
            var across = side * MathF.Cos(roll) + up * MathF.Sin(roll);
            var cluster = BanyanClusters[(int)(BanyanNoise(variant, 40 + i) * BanyanClusters.Length) % BanyanClusters.Length];
            shape.Leaf(new Vector3(0f, 0f, 0.04f * i), forward, across,
                (0.5f + 0.12f * BanyanNoise(variant, 50 + i)) * (plain ? 1.25f : 1f), cluster, Vector4.One, null,
                0.88f + 0.24f * BanyanNoise(variant, 60 + i), 0.1f, 0.15f, 2);
        }

        return new CoverModel(mesh.Positions.ToArray(), mesh.Normals.ToArray(), mesh.Uvs.ToArray(), mesh.Indices.ToArray(), mesh.Extras.ToArray());
    }

    /// <summary>
    /// Every optional argument switches a later pass on or changes it. With only padded and blocks
    /// given, Build emits plain cube faces and modelled-block entries. A ChunkMeshes passed as into
    /// is cleared and refilled, and the same instance is returned.
    /// </summary>
    public static ChunkMeshes Build(
        ushort[] padded,
        BlockRegistry blocks,
        byte[] skyLight = null,
        int originY = 0,
        TerrainShape shape = TerrainShape.Cubes,
        ushort[] surround = null,
        bool[] touched = null,
        float[] heaps = null,
        int originX = 0,
        int originZ = 0,
        ChunkMeshes into = null,
        bool withDetails = true,
        IReadOnlyList<(int Layer, SpacePieces Pieces)> pieces = null,
        ItemRegistry items = null,
        int pieceLayers = 0,
        Func<BlockPos, PieceSlot, bool> hiddenPieces = null,
        bool[] softEdges = null,
        bool[] swampGround = null,
        CoverGrowth[][] cover = null,
        IReadOnlySet<int> piecesAbove = null,
        TreeSettings trees = null,
        bool fullTrees = true,
        Func<int, int, int, ushort> farBlock = null,
        bool midTrees = false,
        bool farNature = false,
        int missingNeighbours = 0,
        RibbonCovers ribbon = null,
        RiverBy river = null,
        CalmAt calm = null)
    {
        var result = into ?? new ChunkMeshes();
        result.Clear();
        var solid = result.Solid;
        var liquid = result.Liquid;
        var shaped = result.Shaped;

        // Solid and liquid passes share this mask safely: BuildAxis rewrites every entry of a
        // plane before emitting it.
        var faces = _mask ??= new int[N * N];
        var sky = new Sky(skyLight);

        // With shaped terrain, BuildAxis draws cubes only for Built blocks, and natural ground is
        // left to BuildSurface.
        var terrained = shape != TerrainShape.Cubes;

        // Shore lookups exist only when swamp ground is given and the terrain is shaped.
        var shore = swampGround != null && terrained
            ? NaturalGroundById.GetValue(blocks, NaturalGround)
            : null;
        // browns holds only when a shore table exists and SmoothWater is set. FallRuns and ribbon
        // reach WaterSides only in that case.
        var browns = shore != null && SmoothWater;

        var sides = new WaterSides(swampGround != null, missingNeighbours, browns,
            browns ? FallRuns(padded, blocks, terrained, farBlock, (originX, originY, originZ)) : null,
            browns ? ribbon : null, (originX, originY, originZ), farBlock);
        // Solid faces then liquid faces for each axis. The two are written to separate meshes.
        for (var axis = 0; axis < 3; axis++)
        {
            BuildAxis(padded, blocks, axis, faces, solid, liquid: false, sky, terrained);

            BuildAxis(padded, blocks, axis, faces, liquid, liquid: true, sky, terrained, shore, touched, sides);
        }

        if (browns)
        {
            ShoreUnder(padded, blocks, shore, touched, sky, liquid, missingNeighbours, sides);
        }

        // WaterBlends runs after every liquid quad, including ShoreUnder's, and appends one blend
        // for each liquid vertex in order.
        if (swampGround != null)
        {
            WaterBlends(padded, blocks, swampGround, shore, touched, liquid, missingNeighbours, browns);
            FindFalls(padded, blocks, result.Falls);
        }

        if (terrained)
        {
            // Shaped ground needs the surrounding blocks, so a null surround throws
            // ArgumentNullException. When withDetails is false, details and cover are skipped.
            BuildSurface(surround ?? throw new ArgumentNullException(nameof(surround), "Shaped ground needs the blocks round the chunk."), touched, heaps, blocks, shaped, withDetails ? result.Details : null, sky, shape == TerrainShape.Smooth, (originX, originY, originZ), softEdges, withDetails ? cover : null, result.Cover, pieces, piecesAbove, river, browns, calm);

            if (browns && shape == TerrainShape.Smooth)
            {
                // Needs the liquid mesh and the shaped surface to exist already.
                ShoreDepths(liquid, touched);
            }

            var onGrowth = trees != null
                ? BuildTrees(surround, blocks, farBlock, (originX, originY, originZ), fullTrees,
                    midTrees, result)
                : null;

            BuildPlants(surround,
                blocks,
                shaped,
                sky,
                (originX, originY, originZ),
                onGrowth,
                trees != null ? result : null,
                farNature ? 3 : !fullTrees ? 2 : midTrees ? 1 : 0);

            // Every vertex of the shaped mesh carries a blend; the ones drawn without one get zeros.
            while (softEdges != null && shaped.Blends.Count < shaped.Positions.Count)
            {
                shaped.Blends.Add(Vector2.Zero);
            }
        }

        // Runs for every build, whatever the terrain shape.
        FindModels(padded, blocks, result.Models);

        if (pieces != null && pieces.Count > 0)
        {
            // Pieces are added last, into the solid mesh and the glass mesh.
            PieceMesher.Build(pieces, padded, blocks, skyLight, items, pieceLayers, hiddenPieces, new BlockPos(originX, originY, originZ), solid, result.Glass);
        }

        return result;
    }

    /// <summary>Every modelled block in the chunk, with its cell within the chunk and its id.</summary>
    private static void FindModels(ushort[] padded, BlockRegistry blocks, List<ModelledBlock> models)
    {
        // The cached table is indexed by block id, and the whole scan is skipped when no
        // registered block is modelled.
        var modelled = ModelledById.GetValue(blocks, registry => registry.All.Select(b => b.Modelled).ToArray());

        if (!modelled.Contains(true))
        {
            return;
        }

        // layer is y and column is z. Only cells 0..N−1 are scanned, never the padding.
        for (var layer = 0; layer < N; layer++)
        {
            for (var column = 0; column < N; column++)
            {
                for (var x = 0; x < N; x++)
                {
                    var id = padded[VoxelWorld.PaddedIndex(x, layer, column)];

                    // Ids past the table's end count as not modelled.
                    if (id < modelled.Length && modelled[id])
                    {
                        models.Add(new ModelledBlock(x, layer, column, id));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Natural ground is whole, not built, has no shape and is not modelled.
    /// </summary>
    private static bool[] NaturalGround(BlockRegistry blocks) => blocks.All.Select(
        b => b.IsDrawnWhole && !b.Built && b.Shape == null && !b.Modelled).ToArray();

    /// <summary>
    /// True when the cell is untouched and any of its eight horizontal neighbours on the same layer
    /// is shore.
    /// </summary>
    private static bool OnShore(ushort[] padded, bool[] shore, bool[] touched, int x, int y, int z, int missing = 0)
    {
        if (Touched(touched, x, y, z))
        {
            return false;
        }

        for (var dz = -1; dz <= 1; dz++)
        {
            for (var dx = -1; dx <= 1; dx++)
            {
                if ((dx != 0 || dz != 0) && IsShore(padded, shore, touched, x + dx, y, z + dz, missing))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool IsShore(ushort[] padded, bool[] shore, bool[] touched, int x, int y, int z, int missing = 0)
    {
        // missing is a bit set over neighbour chunks. A cell in a missing neighbour never counts
        // as shore.
        if (missing != 0 && (missing & 1 << NeighbourOf(x, y, z)) != 0)
        {
            return false;
        }

        var id = padded[VoxelWorld.PaddedIndex(x, y, z)];
        return id < shore.Length && shore[id] && !Touched(touched, x, y, z);
    }

    /// <summary>
    /// Combines the three per-axis NeighbourSide values with weights 1, 3 and 9 into one bit
    /// position.
    /// </summary>
    private static int NeighbourOf(int x, int y, int z) =>
        NeighbourSide(x) + 3 * NeighbourSide(y) + 9 * NeighbourSide(z);

    /// <summary>
    /// True when any of the eight horizontal neighbours one layer up holds liquid.
    /// </summary>
    private static bool AtStepFoot(ushort[] padded, BlockRegistry blocks, int x, int y, int z)
    {
        for (var dz = -1; dz <= 1; dz++)
        {
            for (var dx = -1; dx <= 1; dx++)
            {
                if ((dx != 0 || dz != 0) && IsLiquidAt(padded, blocks, x + dx, y + 1, z + dz))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool IsLiquidAt(ushort[] padded, BlockRegistry blocks, int x, int y, int z)
    {
        // Cells past the padding range -1..N, or whose Outside total is above one, read as not
        // liquid.
        if (Outside(x) + Outside(y) + Outside(z) > 1
            || Math.Min(x, Math.Min(y, z)) < -1
            || Math.Max(x, Math.Max(y, z)) > N)
        {
            return false;
        }

        var id = padded[VoxelWorld.PaddedIndex(x, y, z)];
        return id < blocks.All.Count && blocks[id].IsLiquid;
    }

    /// <summary>
    /// Finds vertical runs of exposed liquid on each side of columns that hold at least three
    /// liquid cells. Counting stops at three. The y loop runs to N inclusive so that a run reaching
    /// the top is still closed. For example, faces open at y = 4..8 close at y = 9 and record
    /// FallFace(x, z, 4, 8, dx, dz). Runs shorter than three are dropped.
    /// </summary>
    private static void FindFalls(ushort[] padded, BlockRegistry blocks, List<FallFace> falls)
    {
        ReadOnlySpan<(int, int)> sides = [(1, 0), (-1, 0), (0, 1), (0, -1)];

        for (var z = 0; z < N; z++)
        {
            for (var x = 0; x < N; x++)
            {
                var wet = 0;
                for (var y = 0; y < N && wet < 3; y++)
                {
                    wet += blocks[padded[VoxelWorld.PaddedIndex(x, y, z)]].IsLiquid ? 1 : 0;
                }

                if (wet < 3)
                {
                    continue;
                }

                foreach (var (dx, dz) in sides)
                {
                    var start = -1;
                    for (var y = 0; y <= N; y++)
                    {
                        var open = y < N && ShowsFace(padded[VoxelWorld.PaddedIndex(x, y, z)], padded[VoxelWorld.PaddedIndex(x + dx, y, z + dz)], blocks, true, false);
                        if (open && start < 0)
                        {
                            start = y;
                        }
                        else if (!open && start >= 0)
                        {
                            if (y - start >= 3)
                            {
                                falls.Add(new FallFace(x, z, start, y - 1, dx, dz));
                            }

                            start = -1;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A null array means no cell is touched.
    /// </summary>
    private static bool Touched(bool[] touched, int x, int y, int z) =>
        touched != null && touched[VoxelWorld.SurroundIndex(x, y, z)];

    /// <summary>
    /// Positions are in metres with 0.5 per cell, so dividing by 0.5 and rounding gives the grid
    /// corner of each vertex. A corner at x touches cells x−1 and x, which is why dx and dz run
    /// over −1..0. For upward faces, shoreCount counts shore cells among the four below the corner,
    /// and any touched cell sets it to zero. In smooth mode it becomes 0 when water lies below and
    /// 2 otherwise. liquidNear goes into colour alpha. The swamp value counts the four columns
    /// holding swamp ground between y−4 and y+1. For example, three swampy columns give a blend of
    /// 0.75.
    /// </summary>
    private static void WaterBlends(ushort[] padded, BlockRegistry blocks, bool[] swampGround, bool[] shore, bool[] touched, MeshData liquid, int missing = 0, bool smooth = false)
    {
        for (var index = 0; index < liquid.Positions.Count; index++)
        {
            var cell = liquid.Positions[index] / 0.5f;
            var x = (int)MathF.Round(cell.X);
            var y = (int)MathF.Round(cell.Y);
            var z = (int)MathF.Round(cell.Z);
            var shoreCount = 0;
            var liquidNear = 0f;

            if (liquid.Normals[index].Y > 0.5f)
            {
                var touchedNear = false;
                for (var dz = -1; dz <= 0; dz++)
                {
                    for (var dx = -1; dx <= 0; dx++)
                    {
                        // Clamping keeps corner lookups inside the padded range.
                        var nx = Math.Clamp(x + dx, -1, N);
                        var ny = Math.Clamp(y - 1, -1, N);
                        var nz = Math.Clamp(z + dz, -1, N);
                        shoreCount += shore != null && IsShore(padded, shore, touched, nx, ny, nz, missing) ? 1 : 0;
                        touchedNear |= Touched(touched, nx, ny, nz);
                        liquidNear = IsLiquidAt(padded, blocks, nx, Math.Clamp(y, -1, N), nz) ? 1f : liquidNear;
                    }
                }

                shoreCount = touchedNear ? 0 : shoreCount;

                if (smooth)
                {
                    var water = false;
                    for (var dz = -1; dz <= 0 && !water; dz++)
                    {
                        for (var dx = -1; dx <= 0 && !water; dx++)
                        {
                            water = IsLiquidAt(padded, blocks, Math.Clamp(x + dx, -1, N), Math.Clamp(y - 1, -1, N), Math.Clamp(z + dz, -1, N));
                        }
                    }

                    shoreCount = water ? 0 : 2;
                }
            }

            var color = liquid.Colors[index];
            color.W = liquidNear;
            liquid.Colors[index] = color;

            var swamp = 0;
            for (var dz = -1; dz <= 0; dz++)
            {
                for (var dx = -1; dx <= 0; dx++)
                {
                    for (var dy = -4; dy <= 1; dy++)
                    {
                        var id = padded[VoxelWorld.PaddedIndex(Math.Clamp(x + dx, -1, N), Math.Clamp(y + dy, -1, N), Math.Clamp(z + dz, -1, N))];
                        if (id < swampGround.Length && swampGround[id])
                        {
                            swamp++;
                            break;
                        }
                    }
                }
            }

            liquid.Blends.Add(new Vector2(swamp / 4f, shoreCount / 4f));
        }
    }

    /// <summary>
    /// u and v are the other two axes taken cyclically: axis 0 gives (1, 2), axis 1 gives (2, 0)
    /// and axis 2 gives (0, 1). Plane p compares cell p with cell p+1, and the face lies at
    /// coordinate p+1. At plane −1 only the negative branch can fire, and at plane N−1 only the
    /// positive one, so padding cells never emit faces of their own.
    /// </summary>
    private static void BuildAxis(ushort[] padded, BlockRegistry blocks, int axis, int[] mask, MeshData mesh, bool liquid, Sky sky, bool builtOnly, bool[] shore = null, bool[] touched = null, WaterSides water = default)
    {
        var u = (axis + 1) % 3;
        var v = (axis + 2) % 3;
        Span<int> at = stackalloc int[3];
        Span<int> step = stackalloc int[3];
        step[axis] = 1;

        for (var plane = -1; plane < N; plane++)
        {
            var any = false;
            for (var across = 0; across < N; across++)
            {
                for (var along = 0; along < N; along++)
                {
                    at[axis] = plane;
                    at[u] = along;
                    at[v] = across;
                    var here = padded[VoxelWorld.PaddedIndex(at[0], at[1], at[2])];
                    var next = padded[VoxelWorld.PaddedIndex(at[0] + step[0], at[1] + step[1], at[2] + step[2])];
                    var value = 0;

                    if (plane >= 0 && ShowsFace(here, next, blocks, liquid, builtOnly)
                        && !(liquid && water.Smooth && UnderSmoothWater(padded, blocks, water, axis, at[0], at[1], at[2], 1)))
                    {
                        // The low 16 bits hold the block id and the bits above hold the sky level
                        // of the cell the face looks into. A positive value faces +axis and a
                        // negative one faces −axis. Only entries with equal values merge.
                        value = here | sky.Level(at[0] + step[0], at[1] + step[1], at[2] + step[2]) << 16;
                        if (axis == 1 && (shore != null && !water.Smooth && OnShore(padded, shore, touched, at[0], at[1], at[2], water.Missing)
                            || water.Foam && AtStepFoot(padded, blocks, at[0], at[1], at[2])))
                        {
                            // Neighbouring cells differ in parity, so shore faces never merge and
                            // each stays one cell.
                            value |= ShoreCell | (along & 1 | (across & 1) << 1) << 24;
                        }
                    }
                    else if (plane < N - 1 && ShowsFace(next, here, blocks, liquid, builtOnly)
                        && !(liquid && water.Smooth && UnderSmoothWater(padded, blocks, water, axis, at[0] + step[0], at[1] + step[1], at[2] + step[2], -1)))
                    {
                        value = -(next | sky.Level(at[0], at[1], at[2]) << 16);
                    }

                    mask[along + across * N] = value;
                    any |= value != 0;
                }
            }

            // Planes with no visible face skip the merge pass.
            if (any)
            {
                EmitRectangles(mask, axis, u, v, plane + 1, blocks, mesh);
            }
        }
    }

    /// <summary>
    /// A liquid face shows against air, foliage or a see-through neighbour, so two liquid cells
    /// share no face. A solid face needs a whole, unmodelled block that is Built when builtOnly is
    /// set, facing a neighbour that is not whole or is see-through.
    /// </summary>
    private static bool ShowsFace(ushort block, ushort neighbour, BlockRegistry blocks, bool liquid, bool builtOnly = false)
    {
        var own = blocks[block];
        var other = blocks[neighbour];
        var seeThrough = other.Modelled || builtOnly && other.Shape != null;

        if (liquid)
        {
            return own.IsLiquid && (other.Kind is BlockKind.Air or BlockKind.Foliage || seeThrough);
        }

        return own.IsDrawnWhole && !own.Modelled && (!builtOnly || own.Built) && (!other.IsDrawnWhole || seeThrough);
    }

    /// <summary>
    /// Scans rows and grows each run of equal non-zero values first along the row, then down while
    /// whole rows match. It emits one quad and zeroes the covered cells so later scans skip them. A
    /// 3×2 patch of equal values becomes one quad and six cleared cells. Every cell ends up in
    /// exactly one quad, and the mask is all zero afterwards.
    /// </summary>
    private static void EmitRectangles(int[] mask, int axis, int u, int v, int planeCoordinate, BlockRegistry blocks, MeshData mesh)
    {
        for (var j = 0; j < N; j++)
        {
            var i = 0;
            while (i < N)
            {
                var value = mask[i + j * N];
                if (value == 0)
                {
                    i++;
                    continue;
                }

                var width = 1;
                while (i + width < N && mask[i + width + j * N] == value)
                {
                    width++;
                }

                var height = 1;
                while (j + height < N && RowMatches(mask, i, j + height, width, value))
                {
                    height++;
                }

                AddQuad(mesh, axis, u, v, planeCoordinate, i, j, width, height, value, blocks);

                for (var row = 0; row < height; row++)
                {
                    Array.Clear(mask, i + (j + row) * N, width);
                }

                i += width;
            }
        }
    }

    /// <summary>
    /// True only when all width entries of row j, starting at i, equal value.
    /// </summary>
    private static bool RowMatches(int[] mask, int i, int j, int width, int value)
    {
        for (var k = 0; k < width; k++)
        {
            if (mask[i + k + j * N] != value)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Lays out the rectangle in the plane at planeCoordinate and spans it width × height cells
    /// along u and v.
    /// </summary>
    private static void AddQuad(MeshData mesh, int axis, int u, int v, int planeCoordinate, int i, int j, int width, int height, int value, BlockRegistry blocks)
    {
        var normal = Vector3.Zero;
        SetComponent(ref normal, axis, value > 0 ? 1 : -1);
        var origin = Vector3.Zero;
        SetComponent(ref origin, axis, planeCoordinate * Size);
        SetComponent(ref origin, u, i * Size);
        SetComponent(ref origin, v, j * Size);
        var du = Vector3.Zero;
        SetComponent(ref du, u, width * Size);
        var dv = Vector3.Zero;
        SetComponent(ref dv, v, height * Size);

        Vector3[] corners = [origin, origin + du, origin + du + dv, origin + dv];
        // Swapping corners 1 and 3 when (c1−c0)×(c2−c0) points along the normal gives every quad
        // the same winding relative to the way it faces.
        if (Vector3.Dot(Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]), normal) > 0f)
        {
            (corners[1], corners[3]) = (corners[3], corners[1]);
        }

        // Math.Abs decodes both face directions alike.
        var block = blocks[(ushort)(Math.Abs(value) & 0xFFFF)];
        var daylight = SkyLight.Daylight(Math.Abs(value) >> 16 & 0xFF);
        // Only upward faces use the top colour, and downward and side faces use SideColorRgba.
        var color = axis == 1 && value > 0 ? block.ColorRgba : block.SideColorRgba;
        if (!block.IsLiquid)
        {
            // Alpha carries 1 − glow for solid blocks, so a glow of 0.3 gives 0.7. Liquid keeps
            // its colour's own alpha.
            color.W = 1f - Math.Clamp(block.Glow, 0f, 1f);
        }

        var first = mesh.Positions.Count;
        foreach (var corner in corners)
        {
            mesh.Positions.Add(corner);
            mesh.Normals.Add(normal);
            mesh.Colors.Add(color);
            // UVs are in cell units, so the texture repeats once per cell. Side faces negate y.
            var cell = corner / Size;
            mesh.Uvs.Add(axis switch
            {
                1 => new Vector2(cell.X, cell.Z),
                0 => new Vector2(cell.Z, -cell.Y),
                _ => new Vector2(cell.X, -cell.Y),
            });
            // Each vertex carries its block id and the daylight level.
            mesh.Extras.Add(new Vector2(block.Id, daylight));
        }

        // Two triangles: 0-1-2 and 0-2-3.
        mesh.Indices.AddRange([first, first + 1, first + 2, first, first + 2, first + 3]);
    }

    /// <summary>
    /// Any axis other than 0 or 1 writes Z.
    /// </summary>
    private static void SetComponent(ref Vector3 vector, int axis, float value)
    {
        switch (axis)
        {
            case 0:
                vector.X = value;
                break;
            case 1:
                vector.Y = value;
                break;
            default:
                vector.Z = value;
                break;
        }
    }
}
