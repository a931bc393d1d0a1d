using System;
using System.Collections.Generic;
using System.Numerics;
using Brarato.Core.Display;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.World.Meshing;

public static partial class ChunkMesher
{
    /// <summary>
    /// The shaped ground: natural ground (whole, not built, not a plant, not modelled) is meshed
    /// as one surface. Each cell of the grid between block centres that has ground on some of its
    /// eight corners and open space on others gets one point, where its corner changes cross, and
    /// every block face between ground and open space becomes a quad joining the four points round
    /// it. Smooth ground then eases each point toward its neighbours; cells next to a touched block
    /// keep their points where they are. Ground in this chunk draws its own faces. The points
    /// found are kept per thread for the shore pass.
    /// </summary>
    private static void BuildSurface(ushort[] surround, bool[] touched, float[] heaps, BlockRegistry blocks, MeshData shaped,
        MeshData details, Sky sky, bool smooth, (int X, int Y, int Z) origin, bool[] softEdges, CoverGrowth[][] cover,
        List<CoverInstance> coverOut, IReadOnlyList<(int Layer, SpacePieces Pieces)> pieces, IReadOnlySet<int> piecesAbove,
        RiverBy river, bool browns, CalmAt calm)
    {
        const int Count = Cells * Cells * Cells;
        var points = _points ??= new Vector3[Count];
        var normals = _pointNormals ??= new Vector3[Count];
        var smoothed = _smoothed ??= new Vector3[Count];
        var onSurface = _onSurface ??= new bool[Count];
        var drawn = _drawnPoints ??= new Vector3[Count];
        var pinned = _pinned ??= new bool[Count];
        Array.Clear(onSurface);
        Array.Clear(pinned);
        var natural = NaturalGroundById.GetValue(blocks, NaturalGround);

        // Trunks and leaves are grown as trees, not shaped as ground.
        bool Ground(int x, int y, int z)
        {
            var id = surround[VoxelWorld.SurroundIndex(x, y, z)];
            return id < natural.Length && natural[id] && !blocks[id].Trunk && !blocks[id].IsFoliage;
        }

        // One point per grid cell whose corners are mixed. Cell (x, y, z) joins the block centres
        // x..x+1, y..y+1 and z..z+1.
        for (int y = -1; y <= N; y++)
        for (int z = -1; z <= N; z++)
        for (int x = -1; x <= N; x++)
        {
            int solid = 0;
            for (int c = 0; c < 8; c++)
            {
                solid += Ground(x + (c & 1), y + (c >> 1 & 1), z + (c >> 2 & 1)) ? 1 : 0;
            }

            if (solid == 0 || solid == 8)
            {
                continue;
            }

            var sum = Vector3.Zero;
            var slope = Vector3.Zero;
            int crossings = 0;
            foreach (var (a, b) in CellEdges)
            {
                var pa = new Vector3(a & 1, a >> 1 & 1, a >> 2 & 1);
                var pb = new Vector3(b & 1, b >> 1 & 1, b >> 2 & 1);
                bool ga = Ground(x + (int)pa.X, y + (int)pa.Y, z + (int)pa.Z);
                bool gb = Ground(x + (int)pb.X, y + (int)pb.Y, z + (int)pb.Z);
                if (ga != gb)
                {
                    sum += (pa + pb) * 0.5f;
                    crossings++;
                    // Points from ground toward the open side.
                    slope += ga ? pb - pa : pa - pb;
                }
            }

            int index = CellIndex(x, y, z);
            var corner = new Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
            onSurface[index] = true;
            // Unshaped ground keeps its points at the cells' middles, which bevels the blocks.
            points[index] = corner + (smooth ? sum / crossings : new Vector3(0.5f));
            normals[index] = slope.LengthSquared() > 1e-8f ? Vector3.Normalize(slope) : Vector3.UnitY;
            // A heap only part of a block deep lowers the top over it to its depth.
            for (int c = 0; c < 8 && heaps != null; c += c % 2 == 0 ? 1 : 3)
            {
                int hx = x + (c & 1), hz = z + (c >> 2 & 1);
                float depth = heaps[VoxelWorld.SurroundIndex(hx, y, hz)];
                if (depth > 0f && !Ground(hx, y + 1, hz))
                {
                    points[index].Y = MathF.Min(points[index].Y, y + 0.5f + depth);
                }
            }
            for (int c = 0; c < 8 && touched != null; c++)
            {
                pinned[index] |= Touched(touched, x + (c & 1), y + (c >> 1 & 1), z + (c >> 2 & 1));
            }
        }

        // Smooth ground eases each free point halfway toward the mean of its neighbours on the
        // surface.
        for (int y = -1; y <= N; y++)
        for (int z = -1; z <= N; z++)
        for (int x = -1; x <= N; x++)
        {
            int index = CellIndex(x, y, z);
            if (!onSurface[index])
            {
                continue;
            }

            var point = points[index];
            if (smooth && !pinned[index])
            {
                var sum = Vector3.Zero;
                int count = 0;
                foreach (var (dx, dy, dz) in Directions)
                {
                    int nx = x + dx, ny = y + dy, nz = z + dz;
                    if (nx < -1 || ny < -1 || nz < -1 || nx > N || ny > N || nz > N)
                    {
                        continue;
                    }

                    int near = CellIndex(nx, ny, nz);
                    if (onSurface[near])
                    {
                        sum += points[near];
                        count++;
                    }
                }

                point = count > 0 ? Vector3.Lerp(point, sum / count, 0.5f) : point;
            }

            smoothed[index] = point;
            drawn[index] = point;
        }

        // A face between a ground block of this chunk and open space next to it joins the four
        // points round the edge between their centres.
        for (int y = 0; y < N; y++)
        for (int z = 0; z < N; z++)
        for (int x = 0; x < N; x++)
        {
            if (!Ground(x, y, z))
            {
                continue;
            }

            var block = blocks[surround[VoxelWorld.SurroundIndex(x, y, z)]];
            for (int face = 0; face < 6; face++)
            {
                var (dx, dy, dz) = Directions[face];
                int ox = x + dx, oy = y + dy, oz = z + dz;
                if (Ground(ox, oy, oz))
                {
                    continue;
                }

                // The four grid cells round the edge between the two block centres, in turn
                // round the face.
                int axis = face / 2;
                // Cells sharing the edge from the lower of the two blocks along the axis.
                int lx = Math.Min(x, ox), ly = Math.Min(y, oy), lz = Math.Min(z, oz);
                Span<int> around = stackalloc int[4];
                for (int k = 0; k < 4; k++)
                {
                    int a = k == 1 || k == 2 ? 0 : -1;
                    int b = k >= 2 ? 0 : -1;
                    around[k] = axis switch
                    {
                        0 => CellIndex(lx, y + a, z + b),
                        1 => CellIndex(x + a, ly, z + b),
                        _ => CellIndex(x + a, y + b, lz),
                    };
                }

                var outward = new Vector3(dx, dy, dz);
                var colour = dy > 0 ? block.ColorRgba : block.SideColorRgba;
                colour.W = 1f - Math.Clamp(block.Glow, 0f, 1f);
                var extra = new Vector2(block.Id, SkyLight.Daylight(sky.Level(ox, oy, oz)));
                int first = shaped.Positions.Count;
                Span<Vector3> corners = stackalloc Vector3[4];
                for (int k = 0; k < 4; k++)
                {
                    var at = smoothed[around[k]];
                    corners[k] = at * Size;
                    shaped.Positions.Add(at * Size);
                    var normal = normals[around[k]];
                    shaped.Normals.Add(Vector3.Dot(normal, outward) > 0f ? normal : outward);
                    shaped.Colors.Add(colour);
                    shaped.Uvs.Add(axis switch
                    {
                        1 => new Vector2(at.X, at.Z),
                        0 => new Vector2(at.Z, -at.Y),
                        _ => new Vector2(at.X, -at.Y),
                    });
                    shaped.Extras.Add(extra);
                    if (softEdges != null)
                    {
                        shaped.Blends.Add(new Vector2(block.Id < softEdges.Length && softEdges[block.Id] ? 1f : 0f, 0f));
                    }
                }

                // Wound so the quad faces out of the ground.
                bool flip = Vector3.Dot(Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]), outward) > 0f;
                if (flip)
                {
                    shaped.Indices.AddRange([first, first + 2, first + 1, first, first + 3, first + 2]);
                }
                else
                {
                    shaped.Indices.AddRange([first, first + 1, first + 2, first, first + 2, first + 3]);
                }

                // Grass and pebbles on the tops of ground that carries them.
                if (details != null && dy > 0 && (block.Grass > 0 || block.Pebbles > 0))
                {
                    AddDetails(details, block, (corners[0], corners[1], corners[2], corners[3]),
                        (origin.X + x, origin.Y + y, origin.Z + z), extra);
                }

                // The ground cover its block grows, thicker by trunks where it likes them.
                if (cover != null && coverOut != null && dy > 0 && block.Id < cover.Length && cover[block.Id] is { } growth)
                {
                    int cx = x, cy = y, cz = z;
                    float trunk = GroundCover.TrunkNearness((tx, tz) =>
                        blocks[surround[VoxelWorld.SurroundIndex(cx + tx, cy + 1, cz + tz)]].Trunk);
                    GroundCover.Place(coverOut, growth,
                        (smoothed[around[0]], smoothed[around[1]], smoothed[around[2]], smoothed[around[3]]),
                        (origin.X + x, origin.Y + y, origin.Z + z), trunk);
                }
            }
        }
    }

    /// <summary>
    /// Whether a water face gives way to the shaped ground under smooth water: a side face whose
    /// open neighbour stands on natural ground is left to the shore skirt, unless it belongs to a
    /// fall or a river ribbon covers it. Top faces always stay.
    /// </summary>
    private static bool UnderSmoothWater(ushort[] padded, BlockRegistry blocks, WaterSides water, int axis, int x, int y, int z, int way)
    {
        if (axis == 1)
        {
            return false;
        }

        int dx = axis == 0 ? way : 0, dz = axis == 2 ? way : 0;
        int side = axis == 0 ? (way > 0 ? 0 : 1) : (way > 0 ? 2 : 3);
        if (water.Falls != null && Owns(x, y, z) && water.Falls[FallIndex(x, y, z, side)])
        {
            return false;
        }

        if (water.Covered(x + dx, y, z + dz))
        {
            return true;
        }

        int below = Math.Max(-1, y - 1);
        var under = blocks[padded[VoxelWorld.PaddedIndex(Math.Clamp(x + dx, -1, N), below, Math.Clamp(z + dz, -1, N))]];
        return under.IsDrawnWhole && !under.Built && under.Shape == null && !under.Modelled;
    }

    /// <summary>
    /// The skirts smooth water lays over the shore where its side faces gave way: from the water's
    /// top edge, each slopes out and down half a block onto the ground beside it.
    /// </summary>
    private static void ShoreUnder(ushort[] padded, BlockRegistry blocks, bool[] shore, bool[] touched, Sky sky, MeshData liquid,
        int missing, WaterSides water)
    {
        for (int y = 0; y < N; y++)
        for (int z = 0; z < N; z++)
        for (int x = 0; x < N; x++)
        {
            var block = blocks[padded[VoxelWorld.PaddedIndex(x, y, z)]];
            if (!block.IsLiquid)
            {
                continue;
            }

            for (int s = 0; s < 4; s++)
            {
                var (dx, dz) = Sides[s];
                int axis = dx != 0 ? 0 : 2;
                int way = dx != 0 ? dx : dz;
                var next = padded[VoxelWorld.PaddedIndex(x + dx, y, z + dz)];
                if (!ShowsFace(padded[VoxelWorld.PaddedIndex(x, y, z)], next, blocks, true)
                    || !UnderSmoothWater(padded, blocks, water, axis, x, y, z, way)
                    || Touched(touched, x + dx, y, z + dz)
                    || missing != 0 && (missing & 1 << NeighbourOf(x + dx, y, z + dz)) != 0)
                {
                    continue;
                }

                // The edge of the water's top on this side, and the same edge moved half a block
                // out and down to the ground.
                var outward = new Vector3(dx, 0f, dz);
                var across = new Vector3(dz, 0f, dx);
                var edge = new Vector3(x + 0.5f, y + 1f, z + 0.5f) + outward * 0.5f;
                var a = edge - across * 0.5f;
                var b = edge + across * 0.5f;
                var drop = outward * 0.5f - Vector3.UnitY;
                var normal = Vector3.Normalize(outward + Vector3.UnitY * 0.5f);
                var colour = block.ColorRgba;
                var extra = new Vector2(block.Id, SkyLight.Daylight(sky.Level(x + dx, y, z + dz)));
                int first = liquid.Positions.Count;
                foreach (var corner in new[] { a, b, b + drop, a + drop })
                {
                    liquid.Positions.Add(corner * Size);
                    liquid.Normals.Add(normal);
                    liquid.Colors.Add(colour);
                    liquid.Uvs.Add(new Vector2(corner.X, corner.Z));
                    liquid.Extras.Add(extra);
                }

                bool flip = Vector3.Dot(Vector3.Cross(b - a, b + drop - a), normal) > 0f;
                liquid.Indices.AddRange(flip
                    ? [first, first + 2, first + 1, first, first + 3, first + 2]
                    : [first, first + 1, first + 2, first, first + 2, first + 3]);
            }
        }
    }

    /// <summary>
    /// The plants standing in the chunk's cells: blocks with a plant shape that are not modelled,
    /// each grown by its shape where no tree buried it. Bushes next to each other of one block
    /// grow as one thicket. Detail 3 grows only the thickets' and plants' far forms, which is to
    /// say nothing but the spires' and trees' own work.
    /// </summary>
    private static void BuildPlants(ushort[] surround, BlockRegistry blocks, MeshData shaped, Sky sky,
        (int X, int Y, int Z) origin, bool[] onGrowth, ChunkMeshes meshes, int detail)
    {
        if (meshes == null || detail >= 3)
        {
            return;
        }

        var bushes = new Dictionary<(int, int, int), ushort>();
        for (int y = 0; y < N; y++)
        for (int z = 0; z < N; z++)
        for (int x = 0; x < N; x++)
        {
            int index = VoxelWorld.SurroundIndex(x, y, z);
            var id = surround[index];
            var block = blocks[id];
            if (block.Shape == null || block.Modelled || block.Shape == "spire" || onGrowth != null && onGrowth[index])
            {
                continue;
            }

            int wx = origin.X + x, wy = origin.Y + y, wz = origin.Z + z;
            float Roll(int salt) => Mix(wx, wy, wz, salt);
            var floor = new Vector3(x + 0.5f, y, z + 0.5f);
            var natural = new Shape(meshes.Natural);
            switch (block.Shape)
            {
                case "weed":
                    Weed(floor, block, Roll, natural, detail);
                    break;
                case "moss":
                    Moss(floor, block, Roll, natural, detail);
                    break;
                case "shoot":
                    Shoot(floor, block, Roll, natural, detail < 2 ? new Shape(meshes.Foliage) : null, detail);
                    break;
                case "bulb":
                    Bulbs(floor, block, Roll, natural, detail);
                    break;
                case "reeds":
                    Reeds(floor, block, Roll, natural, detail);
                    break;
                case "pods":
                    Pods(floor, block, Roll, natural, detail < 2 ? new Shape(meshes.Foliage) : null, detail);
                    break;
                case "caps":
                    Caps(floor, block, Roll, natural, detail == 0);
                    break;
                case "bush":
                case "frost":
                    bushes[(x, y, z)] = id;
                    break;
                default:
                    Natural(block.Shape, block, x, y, z, origin, meshes, detail);
                    break;
            }
        }

        // Bushes touching side by side, or a step up or down, grow as one thicket.
        var seen = new HashSet<(int, int, int)>();
        foreach (var (start, id) in bushes)
        {
            if (!seen.Add(start))
            {
                continue;
            }

            var group = new List<(int X, int Y, int Z)> { start };
            for (int i = 0; i < group.Count; i++)
            {
                var (gx, gy, gz) = group[i];
                foreach (var (dx, dz) in Sides)
                for (int dy = -1; dy <= 1; dy++)
                {
                    var next = (gx + dx, gy + dy, gz + dz);
                    if (bushes.TryGetValue(next, out var other) && other == id && seen.Add(next))
                    {
                        group.Add(next);
                    }
                }
            }

            var block = blocks[id];
            if (block.Shape == "frost")
            {
                FrostThicket(group, block, origin, meshes, detail);
                if (detail == 0)
                {
                    FrostThicket(group, block, origin, meshes, 2, shadow: true);
                }
            }
            else
            {
                Thicket(group, block, origin, meshes, detail);
                if (detail == 0)
                {
                    Thicket(group, block, origin, meshes, 2, shadow: true);
                }
            }
        }
    }
}
