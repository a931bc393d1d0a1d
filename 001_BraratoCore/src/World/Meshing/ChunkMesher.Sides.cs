/*
 * Builds procedural per-block geometry for the chunk mesher. WaterSides carries water-face
 * settings and answers ribbon-cover queries in world coordinates. Sky reads a surrounding light
 * array, or a constant when there is none. Model fixes a block's position, colours and world
 * offsets at construction; each public shape method then lays out lists of (center, radius) points
 * for Column or places Blob shapes in the shared mesh. Variation comes from Hash and ColumnHash,
 * which depend only on world position and a salt, so local chunk coordinates never change a
 * block's look.
 */
using System.Numerics;

namespace Brarato.Core.World.Meshing;

public static partial class ChunkMesher
{
    private readonly record struct WaterSides(bool Foam, int Missing, bool Smooth = false,
        bool[]? Falls = null, RibbonCovers? Ribbon = null, (int x, int y, int z) Origin = default,
        Func<int, int, int, ushort>? World = null)
    {
        /// <summary>
        /// Shifts chunk-local x, z and top by Origin into world coordinates, then queries Ribbon in
        /// (x, z, y) order; with no Ribbon the cell is never covered.
        /// </summary>
        public bool Covered(int x, int top, int z)
        {
            return Ribbon != null && Ribbon(Origin.x + x, Origin.z + z, Origin.y + top);
        }
    }

    private readonly record struct Sky(byte[]? Light)
    {
        public int Level(int x, int y, int z)
        {
            // With no light array every position reports PineVariants as its level.
            return Light?[VoxelWorld.SurroundIndex(x, y, z)] ?? PineVariants;
        }
    }

    /// <summary>
    ///     Builds one block's procedural model geometry from trunk, cactus, crystal, leaf and strand shapes, all
    ///     placed in this block's cell and varied by per-block hashes of its world position.
    /// </summary>
    private sealed partial class Model
    {
        private readonly Vector2 _extra;
        private readonly float _size;
        private readonly Vector4 _main;

        private readonly Vector4 _other;
        private readonly Vector2 _owner;
        private MeshData mesh;
        private (int x, int y, int z) origin;
        private int wx;
        private int wy;
        private int wz;
        private int x;

        private int y;

        private int z;

        public Model(MeshData mesh, BlockType block, int x, int y, int z, (int x, int y, int z) origin, int light)
        {
            this.mesh = mesh;
            this.x = x;
            this.y = y;
            this.z = z;
            this.origin = origin;
            wx = origin.x + this.x;
            wy = origin.y + this.y;
            wz = origin.z + this.z;
            Vector4 main = block.ColorRgba;
            // Glow is clamped to 0..1 and inverted into alpha, so glow 0.3 gives W 0.7 and glow 2
            // gives W 0.
            main.W = 1f - Math.Clamp(block.Glow, 0f, 1f);
            _main = main;
            Vector4 other = block.SideColorRgba;
            other.W = 1f - Math.Clamp(block.Glow, 0f, 1f);
            _other = other;
            // Packs local x and z into one component through N and keeps y as the second.
            _owner = new Vector2(x + this.z * N, y);
            _extra = new Vector2(block.Id, SkyLight.Daylight(light));
            _size = 0.5f;
        }

        /// <summary>Floor centre of this block's column.</summary>
        private Vector3 Floor => new(x + 0.5f, y, z + 0.5f);

        /// <summary>
        /// Mixes all three world coordinates, so different salts give independent values for the
        /// same block.
        /// </summary>
        private float Hash(int salt)
        {
            return Mix(wx, wy, wz, salt);
        }

        /// <summary>
        /// Leaves out y, so every block in a vertical column gets the same value, which keeps
        /// stacked segments matching.
        /// </summary>
        private float ColumnHash(int salt)
        {
            return Mix(wx, 0, wz, salt);
        }

        /// <summary>
        ///     One trunk segment. <paramref name="trunkBelow" /> controls whether a broader flare with four root
        ///     knobs reaches down from this block's floor or whether the trunk continues plainly from the block
        ///     below; <paramref name="trunkAbove" /> whether it continues into the block above or tapers to a tip.
        ///     Snags are thinner and their tip leans a little.
        /// </summary>
        public void Trunk(bool trunkBelow, bool trunkAbove, bool snag)
        {
            // Girth is column-wide, so segment joins line up. If ColumnHash(1) returns 0.75, a
            // non-snag girth is 0.24 + 0.04 * 0.25 = 0.25.
            float girth = (snag ? 0.19f : 0.24f) + 0.04f * (ColumnHash(1) - .5f);
            var points = new List<(Vector3 center, float radius)>();
            if (!trunkBelow)
            {
                // The flare starts 0.15 below the floor at 1.9 times the girth and narrows to 1.15
                // times the girth at height SlopeWideTopFrom.
                points.Add((Floor with { Y = y } - new Vector3(0f, .15f, 0f), girth * 1.9f));
                points.Add((Floor with { Y = y + SlopeWideTopFrom }, girth * 1.15f));
                for (var i = 0; i < 4; i++)
                {
                    // Four root knobs sit at quarter turns, each turned further by up to 0.9 times
                    // its column hash.
                    var angle = i * (float)Math.PI / 2f + ColumnHash(LodgepoleVariants + i) * .9f;
                    var direction = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
                    Blob(Floor + direction * .42f + new Vector3(0f, .02f, 0f), new Vector3(.24f, .1f, .13f), _other,
                        SlopeWideTopFrom, 20 + i, angle);
                }
            }
            else
            {
                points.Add((Floor with { Y = y }, girth));
            }

            if (trunkAbove)
            {
                // The top radius stays equal to the girth so the segment above starts at the same
                // width; the early return skips the tip.
                points.Add((Floor with { Y = y + 1 }, girth));
                Column(points, 8, _other);
                return;
            }

            points.Add((Floor with { Y = y + 1 }, girth * (snag ? SlopeWideTopTo : .75f)));
            // The lean uses the per-block Hash, so only the top segment's tip moves.
            var lean = snag
                ? new Vector3((Hash(5) - .5f) * SlopeWideTopFrom, 0f, (Hash(6) - .5f) * SlopeWideTopFrom)
                : Vector3.Zero;
            Column(points, 8, _other, Floor with { Y = y + 1 } + new Vector3(0f, snag ? SlopeWideTopTo : .35f, 0f) + lean);
        }

        /// <summary>
        ///     Ribbed column segment, closed by a rounded cap where no cactus stacks above.
        /// </summary>
        public void Cactus(bool cactusBelow, bool cactusAbove)
        {
            var points = new List<(Vector3 center, float radius)>
            {
                (Floor - new Vector3(0f, cactusBelow ? 0f : .1f, 0f), SlopeWideTopFrom),
                (Floor + new Vector3(0f, 1f, 0f), SlopeWideTopFrom)
            };
            // An extra ring at 1.15 narrows the column toward the rounded cap at 1.25.
            if (!cactusAbove) points.Add((Floor + new Vector3(0f, 1.15f, 0f), .21f));
            Column(points, PineVariants, _other, cactusAbove ? null : Floor + new Vector3(0f, 1.25f, 0f), true);
        }

        public void Crystal(bool crystalBelow, bool crystalAbove)
        {
            var points = new List<(Vector3 center, float radius)>
            {
                (Floor - new Vector3(0f, crystalBelow ? 0f : .05f, 0f), .2f),
                (Floor + new Vector3(0f, 1f, 0f), .2f)
            };
            // The apex at 1.6 is added only when no crystal stacks above.
            Column(points, 6, _main, crystalAbove ? null : Floor + new Vector3(0f, 1.6f, 0f), false, false);
            // Side crystals grow only from the bottom segment.
            if (crystalBelow) return;
            for (var i = 0; i < 3; i++)
            {
                // Three offshoots are spaced about 2.1 radians apart, with up to 1.5 radians of
                // extra jitter from the hash.
                float orbit = i * 2.1f + Hash(30 + i) * 1.5f;
                var direction = new Vector3(MathF.Cos(orbit), 0f, MathF.Sin(orbit));
                var root = Floor + direction * .24f - new Vector3(0f, .05f, 0f);
                // If Hash returns 0 to 1, each offshoot rises 0.4 to 0.75 above its root.
                float leaning = .4f + .35f * Hash(40 + i);
                var tip = root + direction * .18f + new Vector3(0f, leaning, 0f);
                Column([(root, .08f), (tip, .07f)], 6, _main,
                    tip + direction * .05f + new Vector3(0f, .2f, 0f), false, false);
            }
        }

        /// <summary>
        ///     Foliage in one of several shapes: a flat clump, a round puff, a cone, or otherwise a low flat layer.
        /// </summary>
        public void Leaves(string shape)
        {
            var inward = new Vector3(Hash(1) - .5f, Hash(2) - .5f, Hash(3) - .5f) * .2f;
            float stretch = .9f + .2f * Hash(4);
            Vector3 center = new Vector3(x, y, z) + new Vector3(.5f, .5f, .5f) + inward;
            // Any unrecognised shape, including null, falls through to the low flat layer.
            switch (shape)
            {
                case "clump":
                    Blob(center, new Vector3(.64f, .36f, .64f) * stretch, _main, .35f, 1, Hash(5) * 6.28f);
                    break;
                case "puff":
                    Blob(center, new Vector3(.62f, .6f, .62f) * stretch, _main, .28f, 1, Hash(5) * 6.28f);
                    break;
                case "cone":
                    var floor = new Vector3(x + .5f, y - .05f, z + .5f);
                    // The cone drops the vertical part of the jitter and sways its base by half
                    // the horizontal part.
                    Vector3 sway = inward with { Y = 0f };
                    var pivot = floor + sway * .5f;
                    Column([(pivot, .68f * stretch), (pivot + new Vector3(0f, .12f, 0f), .62f * stretch)], 7, _main,
                        pivot + new Vector3(0f, 1.25f, 0f), false, true);
                    break;
                default:
                    Blob(center - new Vector3(0f, .2f, 0f), new Vector3(.78f, .16f, .5f) * stretch, _main, .5f, 1,
                        Hash(5) * 6.28f);
                    break;
            }
        }

        public void Strands(bool top, bool end)
        {
            for (var i = 0; i < 3; i++)
            {
                // Strand angles use ColumnHash, so strands in stacked blocks line up.
                float angle = i * 2.1f + ColumnHash(50 + i) * 2f;
                var origin = new Vector3(x + .5f + MathF.Cos(angle) * .25f, 0f, z + .5f + MathF.Sin(angle) * .25f);
                // An end segment stops between y + 0.15 and y + 0.5 and thins from 0.05 to 0.02.
                float low = end ? y + .15f + .35f * Hash(60 + i) : y;
                Column([(origin with { Y = y + 1 }, .05f), (origin with { Y = low }, end ? .02f : .05f)], 4, _main,
                    apex: null);
            }

            // A top segment also gets a small flattened blob near its upper face.
            if (top) Blob(new Vector3(x + .5f, y + .85f, z + .5f), new Vector3(.36f, .22f, .36f), _main, SlopeWideTopFrom, 2);
        }
    }
}
