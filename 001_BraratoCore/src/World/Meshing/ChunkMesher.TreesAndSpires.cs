/*
 * Turns runs of trunk and crystal stone into baked tree and spire geometry, and also builds lone
 * reference trees and ground-cover cards. BuildTrees scans a chunk's surround, cells -2 to 33 on
 * each axis, and hands reads outside it to the world lookup. It finds the foot of each trunk run
 * and picks the species whose leaf pattern best matches the blocks around the run's top. It marks
 * the trunk, leaf and buried cells in a hidden buffer that it returns. Every chunk that sees a run
 * hides its cells, but a tree or spire is built only where Owns holds at the base. ReferenceTree
 * lays out a hand-made crown per form, and Natural places jittered cards for one ground-cover
 * cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Brarato.Core.Display;

namespace Brarato.Core.World.Meshing;

/// <summary>
/// Bakes chunk meshes: trees, crystal spires and ground cover.
/// </summary>
public static partial class ChunkMesher
{
    /// <summary>
    /// Grow every tree whose trunk base this chunk holds — full at the near ring,
    /// mid-detail at the outer, a picture beyond — and return the cells they buried.
    /// </summary>
    static bool[] BuildTrees(ushort[] surround, BlockRegistry blocks, Func<int, int, int, ushort> far, (int, int, int) origin,
        bool full, bool mid, ChunkMeshes meshes)
    {
        // Cells outside the surround are read from the world around it.
        ushort BlockAt(int x, int y, int z) => x >= -2 && x < 34 && y >= -2 && y < 34 && z >= -2 && z < 34
            ? surround[VoxelWorld.SurroundIndex(x, y, z)]
            : far(origin.Item1 + x, origin.Item2 + y, origin.Item3 + z);
        // One buffer per thread, cleared per bake.
        var hidden = _hidden ??= new bool[VoxelWorld.SurroundLength];
        // The buffer is reused from bake to bake, so flags left from the previous chunk must be
        // wiped before any Hide, or stale cells would stay hidden.
        Array.Clear(hidden);
        // This bake's species by stone id.
        var grown = GrownById.GetValue(blocks, Grown);
        // A tall tree's cells past the surround have no place in this bake's buffer.
        void Hide(int x, int y, int z)
        {
            // Out-of-range cells are dropped, since the index is only valid for -2 to 33 on each
            // axis.
            if (x >= -2 && x < 34 && y >= -2 && y < 34 && z >= -2 && z < 34) hidden[VoxelWorld.SurroundIndex(x, y, z)] = true;
        }
        // Fills the open cells under a cell down to the ground.
        void Bury(int x, int y, int z)
        {
            // Starts one cell below and marks each empty cell, stopping at the first non-empty
            // cell or below -2.
            for (int cy = y - 1; cy >= -2 && BlockAt(x, cy, z) == 0; cy--)
            {
                Hide(x, cy, z);
            }
        }
        int WorldY(int y) => origin.Item2 + y;
        // The ground's top in a column near the tree: the first solid, non-trunk cell found going
        // down from a little above the foot.
        float GroundUnder(int cx, int from, int cz)
        {
            // Without the world around, columns past the surround read as level with the foot.
            if (far == null && (cx < -2 || cx >= 34 || cz < -2 || cz >= 34))
            {
                return from;
            }

            // Scans from two above the foot to fifteen below it and tests the cell under each
            // candidate. With the foot at 10 and solid ground at 8, cy 9 sees 8 below and returns
            // 9. Trunk cells are skipped so a neighbouring trunk is not taken for ground.
            for (int cy = from + 2; cy > from - 16; cy--)
            {
                var below = blocks[BlockAt(cx, cy - 1, cz)];
                if (below.IsSolid && !below.Trunk)
                {
                    return cy;
                }
            }

            // No ground in the window, so the foot height stands in.
            return from;
        }

        // Each trunk is walked at most 40 cells either way, and taken once.
        var restumped = new HashSet<(int, int, int)>();
        for (int y = -2; y < 34; y++)
        for (int z = -2; z < 34; z++)
        for (int x = -2; x < 34; x++)
        {
            ushort current = surround[VoxelWorld.SurroundIndex(x, y, z)];
            // Only stone that carries a species, or crystal, grows anything,
            // and only from the foot of its run.
            if (current >= grown.SpeciesOf.Length
                || grown.SpeciesOf[current].Length == 0 && !grown.Crystal[current]
                || y > -2 && BlockAt(x, y - 1, z) == current)
            {
                continue;
            }

            // For y above -2 the skip has already shown that the cell below differs, so this walk
            // only moves at y -2. There it follows a run down past the surround's floor through
            // the world lookup, for at most 40 cells.
            int trunkBase = y;
            for (int cap = 0; cap < 40 && BlockAt(x, trunkBase - 1, z) == current; cap++)
            {
                trunkBase--;
            }

            // A base already taken in this bake is not grown twice.
            if (!restumped.Add((x, trunkBase, z)))
            {
                continue;
            }

            int baseTop = trunkBase;
            // The run's top, again capped at 40 steps: for a run of height h, baseTop is trunkBase
            // + h - 1.
            for (int cap = 0; cap < 40 && BlockAt(x, baseTop + 1, z) == current; cap++)
            {
                baseTop++;
            }

            // A crystal's run is hidden, and the chunk that owns its base grows
            // the shards for every foot of the cluster nearby.
            if (grown.Crystal[current])
            {
                // Every chunk that sees a crystal run hides it, but only the owner of the base
                // builds shards.
                for (int cy = trunkBase; cy <= baseTop; cy++)
                {
                    Hide(x, cy, z);
                }

                if (Owns(x, trunkBase, z))
                {
                    var clusterMounts = new List<(int, int, int, int)>();
                    // Gathers each run foot of the same stone within 3 cells of this base in x, z
                    // and height.
                    for (int dz = -3; dz <= 3; dz++)
                    for (int dx = -3; dx <= 3; dx++)
                    for (int t = -3; t <= 3; t++)
                    {
                        if (BlockAt(x + dx, trunkBase + t, z + dz) != current || BlockAt(x + dx, trunkBase + t - 1, z + dz) == current)
                        {
                            continue;
                        }

                        // The foot's height up its run, capped at PineSprays.
                        int stem = 1;
                        // A foot whose run is two cells tall gets stem 2, and any taller run is
                        // cut at PineSprays.
                        while (stem < PineSprays && BlockAt(x + dx, trunkBase + t + stem, z + dz) == current)
                        {
                            stem++;
                        }

                        clusterMounts.Add((x + dx, trunkBase + t, z + dz, stem));
                    }

                    // The spire's height counts the whole run inclusively, so a run from 4 to 6
                    // gives 3.
                    Spire(blocks[current], x, trunkBase, z, baseTop - trunkBase + 1, clusterMounts, origin, meshes, full);
                }

                continue;
            }

            var branches = new List<(int, int, int)>();
            // -1 marks no match, and bareKind keeps the last bare species listed for this stone.
            int foundKind = -1, bareKind = -1;
            // The species whose crown matches the most leaf blocks wins; a bare
            // species stands in when none matches.
            foreach (int attempt in grown.SpeciesOf[current])
            {
                TreeSpecies species = Trees.Species[attempt];
                if (species.Bare)
                {
                    bareKind = attempt;
                    continue;
                }

                // A banyan needs its leaves right over the trunk.
                if (species.Form == TreeForm.Banyan
                    && BlockAt(x, baseTop + 1, z) != grown.LeavesOf[attempt]
                    && BlockAt(x, baseTop + 2, z) != grown.LeavesOf[attempt])
                {
                    continue;
                }

                // The species' own crown reach.
                var proposed = new List<(int, int, int)>();
                // The box radius is the floor of the crown reach, so a Reach2 of 10 gives 3;
                // Claims then trims the box to the species' own shape.
                int radius = (int)MathF.Sqrt(species.Reach2);
                for (int dy = species.LowestLeaf; dy <= species.HighestLeaf; dy++)
                for (int dz = -radius; dz <= radius; dz++)
                for (int dx = -radius; dx <= radius; dx++)
                {
                    // Offsets are measured from the run's top, so dy counts from baseTop.
                    if (Claims(species, dx, dy, dz) && BlockAt(x + dx, baseTop + dy, z + dz) == grown.LeavesOf[attempt])
                    {
                        proposed.Add((dx, dy, dz));
                    }
                }

                // Strictly greater, so on a tie the species listed first keeps the crown, and a
                // species matching nothing never replaces the empty start.
                if (proposed.Count > branches.Count)
                {
                    (foundKind, branches) = (attempt, proposed);
                }
            }

            // The assignment runs only when no crown matched, so a matched species is never
            // overwritten by the bare one. With neither, the run grows nothing and none of its
            // cells are hidden.
            if (branches.Count == 0 && (foundKind = bareKind) < 0)
            {
                continue;
            }

            // Trunk and matched leaf cells are hidden in every chunk that sees them, whether or
            // not it owns the base.
            for (int cy = trunkBase; cy <= baseTop; cy++)
            {
                Hide(x, cy, z);
            }

            foreach ((int dx, int dy, int dz) in branches)
            {
                Hide(x + dx, baseTop + dy, z + dz);
            }

            // For a banyan the owner fills the air under each branch cell, while other chunks fill
            // only under the trunk base. Hide drops whatever lies outside each chunk's own
            // surround.
            if (Trees.Species[foundKind].Form == TreeForm.Banyan)
            {
                if (Owns(x, trunkBase, z))
                {
                    foreach ((int dx, int dy, int dz) in branches)
                    {
                        Bury(x + dx, baseTop + dy, z + dz);
                    }
                }
                else
                {
                    Bury(x, trunkBase, z);
                }
            }

            // Only the chunk that owns the trunk base builds the tree.
            if (Owns(x, trunkBase, z))
            {
                if (Trees.Species[foundKind].Form == TreeForm.Banyan)
                {
                    // A banyan keeps only the branches nearer its own trunk than
                    // any other trunk of its stone close by.
                    var others = new List<(int, int)>();
                    // Looks for other trunks of the same stone within a horizontal radius of 72
                    // cells (5184 is 72 squared), checked 3 and 6 cells under this run's top.
                    for (int oz = -72; oz <= 72; oz++)
                    for (int ox = -72; ox <= 72; ox++)
                    {
                        if ((ox != 0 || oz != 0) && ox * ox + oz * oz <= 5184
                            && (BlockAt(x + ox, baseTop - 3, z + oz) == current || BlockAt(x + ox, baseTop - 6, z + oz) == current))
                        {
                            others.Add((ox, oz));
                        }
                    }
                    // A branch is kept when it is at least as far from each other trunk as from
                    // its own, by squared horizontal distance. A branch at dx 10 with another
                    // trunk at dx 15 is 25 from it against 100 from its own, so it is dropped. If
                    // no branch would survive, the filter is skipped and all are kept.
                    if (others.Count > 0 && branches.Any(h => others.All(other => (h.Item1 - other.Item1) * (h.Item1 - other.Item1) + (h.Item3 - other.Item2) * (h.Item3 - other.Item2) >= h.Item1 * h.Item1 + h.Item3 * h.Item3)))
                    {
                        branches = branches.Where(h => others.All(other => (h.Item1 - other.Item1) * (h.Item1 - other.Item1) + (h.Item3 - other.Item2) * (h.Item3 - other.Item2) >= h.Item1 * h.Item1 + h.Item3 * h.Item3)).ToList();
                    }
                }
                // Set once any banyan is built in this bake and not cleared here.
                meshes.WideCrowns |= Trees.Species[foundKind].Form == TreeForm.Banyan;
                // GroundAt measures ground from this tree's own foot height through GroundUnder.
                var tree = new Tree(new GrownTree(x, trunkBase, z, baseTop - trunkBase + 1, branches,
                    blocks[current], blocks[grown.LeavesOf[foundKind]], foundKind),
                    origin, meshes) { GroundAt = (cx, cz) => GroundUnder(cx, trunkBase, cz) };
                // Full detail grows the tree and passes mid through; otherwise a leafy tree only
                // gets Picture.
                if (full)
                {
                    tree.Grow(mid: mid);
                }
                else if (Trees.Species[foundKind].Bare)
                {
                    // A bare tree has no crown to picture, so it is grown in full.
                    tree.Grow(mid: true, far: true);
                }
                else
                {
                    tree.Picture();
                }
                // Counts every tree this chunk builds, leafy or bare.
                meshes.Trees++;
            }
        }

        // The flags cover trunks, leaves, crystal runs and buried air within the surround, whether
        // owned or not.
        return hidden;
    }

    /// <summary>
    /// Builds the reference tree of one variant on its own, with no world columns.
    /// </summary>
    public static void ReferenceTree(int variant, BlockRegistry blocks, ChunkMeshes into, bool mid = false)
    {
        // Clears the target first so that only this tree ends up in it.
        into.Clear();
        // Four variants per species.
        int forSpecies = variant / 4;
        // Variant 9, for example, belongs to species 2.
        TreeSpecies species = Trees.Species[forSpecies];
        int reference = Trees.ReferenceLength(variant);
        var mounts = new List<(int, int, int)>();
        if (species.Form == TreeForm.Banyan)
        {
            // The canopy, seeded from the reference's own origin.
            for (int z = -37; z <= 37; z++)
            for (int x = -37; x <= 37; x++)
            for (int y = -2; y <= 9; y++)
            {
                // The seed is the low byte of a sum built from the same multiples as the origin
                // passed below. Variant 0 gives 245489 + 1780393 = 2025882, whose low byte is 154.
                if (BanyanCanopy(x, y, z, (7919 * (variant + 1) * 31 + 104729 * (variant + 1) * 17) & 255))
                {
                    mounts.Add((x, y, z));
                }
            }
        }
        // Every form but the banyan lays its crown inside a 9 by 9 square, with offsets meant as
        // in BuildTrees, from the trunk's top.
        for (int dz = -4; dz <= 4; dz++)
        for (int dx = -4; dx <= 4; dx++)
        {
            int r2 = dx * dx + dz * dz;
            // The centre column up to y 0 is the trunk itself, so most forms leave it out there.
            bool isCenter = r2 == 0;
            switch (species.Form)
            {
            case TreeForm.Pine:
                for (int y = -5; y <= 1; y++)
                {
                    // Crown tapering toward the apex.
                    double reach = (1 - y) * 0.5;
                    // At y -5 the reach is 3, so cells with r2 up to 9.5 qualify, while odd layers
                    // keep only r2 up to 4.5. At y 1 the reach is 0, leaving just the centre.
                    if (r2 <= reach * reach + 0.5 && !(isCenter && y <= 0) && (y % 2 == 0 || r2 <= reach * reach * 0.5))
                    {
                        mounts.Add((dx, y, dz));
                    }
                }

                break;
            case TreeForm.Puffball:
                for (int y = 0; y <= 2; y++)
                {
                    // A ball of squared radius 3 around the cell one above the top, without the
                    // trunk cell at y 0.
                    if (r2 + (y - 1) * (y - 1) <= 3 && !(isCenter && y == 0))
                    {
                        mounts.Add((dx, y, dz));
                    }
                }

                break;
            case TreeForm.FanGiant:
                // A ring at the stump and a smaller one above it.
                if (!isCenter && r2 <= LodgepoleVariants)
                {
                    // LodgepoleVariants serves here as the squared radius of the ring.
                    mounts.Add((dx, 0, dz));
                }

                if (r2 <= 4)
                {
                    mounts.Add((dx, 1, dz));
                }

                break;
            case TreeForm.Palm:
                // A single leaf cap sits straight over the trunk.
                if (isCenter)
                {
                    mounts.Add((0, 1, 0));
                }
                // The fronds along the axes and diagonals, falling at their ends.
                else if ((dx == 0 || dz == 0 || Math.Abs(dx) == Math.Abs(dz)) && r2 <= 8)
                {
                    // (1, 1) at r2 2 stays level, while (2, 0) at r2 4 and (2, 2) at r2 8 droop to
                    // -1.
                    mounts.Add((dx, r2 >= 4 ? -1 : 0, dz));
                }
                break;
            case TreeForm.Banyan:
                // The canopy was built above.
                break;
            case TreeForm.Lodgepole:
                for (int y = -5; y <= 2; y++)
                {
                    // Layer 2 holds only the centre. Layers 1 and -5 and every odd layer get a
                    // plus shape with r2 at most 1. The other even layers get a 3 by 3 square with
                    // r2 at most 2.
                    int cap = y == 2 ? 0 : y == 1 || y == -5 || y % 2 != 0 ? 1 : 2;
                    if (r2 <= cap && !(isCenter && y <= 0))
                    {
                        mounts.Add((dx, y, dz));
                    }
                }

                break;
            case TreeForm.Weeper:
                // A ring at the stump with strands hanging from its outer part,
                // a smaller ring above it and a narrow crown.
                if (!isCenter && r2 <= 20)
                {
                    mounts.Add((dx, 0, dz));
                    // Only the outer band, r2 from 12 to 20, drops strands: two cells plus a share
                    // that Mix sets for this variant and column.
                    if (r2 >= 12)
                    {
                        for (int y = 1; y <= 2 + (int)(Mix(variant, dx, dz, 41) * 5); y++)
                        {
                            mounts.Add((dx, -y, dz));
                        }
                    }
                }

                if (r2 <= 12)
                {
                    mounts.Add((dx, 1, dz));
                }

                if (r2 <= 4)
                {
                    mounts.Add((dx, 2, dz));
                }
                break;
            default:
                // The fallback crown is a ring of r2 1 to 5 beside the top, without its centre,
                // and a cap of r2 up to 2 one layer up.
                if (r2 > 0 && r2 <= 5)
                {
                    mounts.Add((dx, 0, dz));
                }

                if (r2 <= 2)
                {
                    mounts.Add((dx, 1, dz));
                }

                break;
            }
        }
        // The tree is built at 0, 0, 0 locally, while the origin gives each variant of a species
        // its own world position.
        new Tree(new GrownTree(0, 0,0, reference, mounts, blocks.ByKey(species.Trunk), blocks.ByKey(species.Leaves), forSpecies),
            (7919 * (variant + 1), 0, 104729 * (variant + 1)), into).Grow(mid: mid);
    }

    /// <summary>
    /// Packs a bark index and a clamped shade into one alpha value.
    /// </summary>
    public static float BarkAlpha(int bark, float shade)
        => (bark + 0.05f + 0.9f * Math.Clamp(shade, 0, 1)) / 8f;

    /// <summary>
    /// A quadratic Bézier: t 0 gives a, t 1 gives c, and t 0.5 gives a quarter of a plus half of b
    /// plus a quarter of c.
    /// </summary>
    static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, float t)
        => (1 - t) * (1 - t) * a + 2 * (1 - t) * t * b + t * t * c;

    /// <summary>
    /// Every random choice below is a hash of the foot's world position and a salt, and the root
    /// shards and rock skirt follow only at full detail.
    /// </summary>
    static void Spire(BlockType block, int x, int y, int z,
        int height, List<(int X, int Y, int Z, int Stem)> outcrop,
        (int, int, int) origin, ChunkMeshes meshes, bool full)
    {
        var wy = origin.Item2 + y;
        var wz = origin.Item3 + z;
        var wx = origin.Item1 + x;
        var shape = new Shape(meshes.Crystals, 0.5f);
        var rgba = block.ColorRgba;
        // The alpha channel carries the glow, clamped to 0 to 1, and it is put back after every
        // tint below.
        rgba.W = Math.Clamp(block.Glow, 0f, 1f);
        var color = rgba;
        var mound = new Vector3(x + 0.5f, y, z + 0.5f);
        // The cluster's own centre, averaged over its cells.
        var middle = outcrop.Count == 0 ? mound : new Vector3(
            (float)outcrop.Average(o => o.X) + 0.5f,
            (float)outcrop.Average(o => o.Y),
            (float)outcrop.Average(o => o.Z) + 0.5f);
        // Shards lean away from the cluster's centre. A foot within 0.2 of it horizontally (0.04
        // squared) takes a hashed direction instead.
        Vector3 lean = mound - middle;
        lean.Y = 0;
        lean = lean.LengthSquared() > 0.04f
            ? Vector3.Normalize(lean)
            : new Vector3(MathF.Cos(Hash32(wx, wy, wz, 9) * 6.28f), 0, MathF.Sin(Hash32(wx, wy, wz, 9) * 6.28f));
        // One hash picks the style: below 0.15 isDown, from 0.15 to 0.45 isCurved, otherwise
        // straight.
        float craft = Hash32(wx, wy, wz, 5);
        bool isDown = craft < 0.15f;
        bool isCurved = craft < 0.45f && !isDown;
        // With a hash of 0.5, an isDown foot gets 3 shards, a curved one 3 and a straight one 2.
        int shards = isDown
            ? 2 + (int)(Hash32(wx, wy, wz, 1) * 3)
            : isCurved
            ? 2 + (int)(Hash32(wx, wy, wz, 1) * 2)
            : 1 + (int)(Hash32(wx, wy, wz, 1) * 3);
        for (int i = 0; i < shards; i++)
        {
            // For hashes from 0 to 1, the shards spread up to 0.8 radians either side of the lean.
            float ang = (Hash32(wx, wy, wz, 10 + i) - 0.5f) * 1.6f;
            Vector3 axis = Vector3.Transform(lean, Quaternion.CreateFromAxisAngle(Vector3.UnitY, ang));
            float reach = isDown
                ? (i == 0
                    ? 0.05f + 0.15f * Hash32(wx, wy, wz, 20)
                    : 0.2f + 0.4f * Hash32(wx, wy, wz, 20 + i))
                : isCurved
                    ? 0.2f + 0.5f * Hash32(wx, wy, wz, 20 + i)
                    : 0.35f + 0.9f * Hash32(wx, wy, wz, 20 + i);
            // The prism's direction is straight up, tipped toward the axis by reach.
            Vector3 offset = Vector3.UnitY + axis * reach;
            // For isDown the first shard stands nearly the run's full height and the rest lower.
            // Curved shards scale with height but never drop under 0.5, and straight shards ignore
            // height.
            float stand = isDown
                ? height * (i == 0
                    ? 0.88f + 0.12f * Hash32(wx, wy, wz, 30)
                    : 0.4f + 0.4f * Hash32(wx, wy, wz, 30 + i))
                : isCurved
                ? MathF.Max(0.5f, height * (0.35f + 0.35f * Hash32(wx, wy, wz, 30 + i)))
                : 0.25f + 0.5f * Hash32(wx, wy, wz, 30 + i);
            // isDown thickness grows with the run up to a factor of 1.4, reached at height 4;
            // height 2 gives 1.1.
            float thickness = isDown
                ? (i == 0
                    ? 0.17f + 0.07f * Hash32(wx, wy, wz, 40)
                    : 0.1f + 0.09f * Hash32(wx, wy, wz, 40 + i))
                    * MathF.Min(1.4f, 0.8f + 0.15f * height)
                : 0.1f + 0.12f * Hash32(wx, wy, wz, 40 + i);
            // drop sinks the pivot below the mound and is added to the prism's length, so the sunk
            // base does not shorten the shard.
            float drop = isDown ? 0.15f : isCurved ? 0.2f + 0.15f * Hash32(wx, wy, wz, 45 + i) : stand * (0.3f + 0.3f * Hash32(wx, wy, wz, 45 + i));
            // The first shard sits on the mound, and the rest are set out along their own axis.
            Vector3 pivot = mound + axis * (i == 0 ? 0 : 0.08f + 0.14f * Hash32(wx, wy, wz, 50 + i)) - new Vector3(0, drop, 0);
            // Each shard is tinted part way toward lower red and higher blue, then its glow alpha
            // is restored.
            rgba = Vector4.Lerp(color, color * new Vector4(0.9f, 0.95f,1.08f,1f), Hash32(wx, wy, wz, 60 + i));
            rgba.W = color.W;
            shape.Prism(pivot, offset, thickness, stand + drop, Hash32(wx, wy, wz, 70 + i) * MathF.Tau, rgba, blocky: true, seed: (int)(Hash32(wx, wy, wz, 80 + i) * 99999));
        }

        // Root shards and the rock skirt only at full detail.
        if (!full)
        {
            return;
        }
        // There are 2 root shards plus a hashed share of up to 7 for isDown or 4 otherwise, each
        // set out in a hashed horizontal direction near the mound.
        int radials = 2 + (int)(Hash32(wx, wy, wz, 2) * (isDown ? 7 : 4));
        for (int i = 0; i < radials; i++)
        {
            float ang = Hash32(wx, wy, wz, 100 + i) * MathF.Tau;
            Vector3 axis = new(MathF.Cos(ang), 0, MathF.Sin(ang));
            rgba = color * (0.95f + 0.1f * Hash32(wx, wy, wz, 160 + i));
            rgba.W = color.W;
            shape.Prism(mound + axis * (0.12f + 0.38f * Hash32(wx, wy, wz, 110 + i)) - new Vector3(0, 0.08f, 0), axis * (SlopeWideTopFrom + 0.9f * Hash32(wx, wy, wz, 120 + i)) + Vector3.UnitY,
                0.03f + 0.06f*Hash32(wx, wy, wz, 140 + i), 0.1f + 0.5f*Hash32(wx, wy, wz, 130 + i) * Hash32(wx, wy, wz, 135 + i),
                Hash32(wx, wy, wz, 150 + i) * MathF.Tau, rgba, blocky: true, seed: (int)(Hash32(wx, wy, wz, 170 + i) * 99999));
        }

        // The rock skirt is laid only by the foot that is smallest by Key among its gathered feet,
        // or by this foot when the list is empty.
        var low = outcrop.Count == 0 ? (x, y, z) : outcrop.Select(o => (o.X, o.Y, o.Z)).MinBy(Key);
        var span = new Vector4(SlopeWideTopTo, 0.53f, SlopeWideTopTo, 0f);
        if (low == (x, y, z))
        {
            // The skirt radius reaches the farthest foot's centre from the cluster middle plus
            // 0.4, and the rock count grows by two per foot.
            var reach = outcrop.Count == 0 ? SlopeWideTopFrom : outcrop.Max(o => Vector2.Distance(new(o.X + 0.5f, o.Z + 0.5f), new(middle.X, middle.Z))) + 0.4f;
            int blocks = 3 + (int)(Hash32(wx, wy, wz, 3) * 3) + outcrop.Count * 2;
            for (int i = 0; i < blocks; i++)
            {
                float ang = Hash32(wx, wy, wz, 200 + i) * MathF.Tau;
                // For an evenly spread hash, the square root spreads rocks evenly over the disc's
                // area rather than bunching them at the centre. Rocks sit at the lower of the
                // middle's height and this foot's height, sunk 0.08.
                Vector3 at = new Vector3(middle.X, MathF.Min(middle.Y, y), middle.Z) + new Vector3(MathF.Cos(ang), 0, MathF.Sin(ang)) * reach * MathF.Sqrt(Hash32(wx, wy, wz, 210 + i)) - new Vector3(0, 0.08f, 0);
                float extent = 0.18f + SlopeWideTopFrom * Hash32(wx, wy, wz, 220 + i);
                shape.Rock(at, new Vector3(extent, extent * (0.4f + SlopeWideTopFrom * Hash32(wx, wy, wz, 230 + i)), extent * (0.8f + 0.4f * Hash32(wx, wy, wz, 240 + i))), 0.5f, span * (0.85f + SlopeWideTopFrom * Hash32(wx, wy, wz, 250 + i)), (int)(Hash32(wx, wy, wz, 260 + i) * 99999));
            }
        }
    }

    /// <summary>
    /// A ground cover's cards at one cell, set off its centre, with a shadow
    /// pass at full detail.
    /// </summary>
    static void Natural(string shape, BlockType block,
        int x, int y, int z, (int, int, int) origin, ChunkMeshes meshes, int detail)
    {
        // World coordinates feed the hashes, so the offset and spin follow the cell, not the
        // chunk.
        int wx = origin.Item1 + x;
        int wy = origin.Item2 + y;
        int wz = origin.Item3 + z;
        // For hashes from 0 to 1, the card's foot moves off the cell centre by up to half of
        // SlopeWideTopFrom each way in x and z.
        var floor = new Vector3(x + 0.5f, y, z + 0.5f) + new Vector3(Hash32(wx, wy, wz, 7001) - 0.5f, 0, Hash32(wx, wy, wz, 7002) - 0.5f) * SlopeWideTopFrom;
        void decal(Shape top, Shape under, int detail)
        {
            // Detail 0 makes one card and any other detail two. The first stands upright with lean
            // 0, and the second tilts by up to 0.7 radians.
            for (int stem = 0; stem < (detail == 0 ? 1 : 2); stem++)
            {
                float lean = stem == 0 ? 0 : (Hash32(wx, wy, wz, 12 + stem) - 0.5f) * 1.4f;
                float spin = Hash32(wx, wy, wz, 16 + stem) * MathF.Tau;
                // The under shape gets a prism along the same direction, before the card.
                if (under != null)
                {
                    under.Prism(floor + new Vector3(0, 1, 0), new Vector3(MathF.Cos(lean) * MathF.Cos(spin), MathF.Sin(lean), MathF.Cos(lean) * MathF.Sin(spin)), 0.4f / 2, rotate: spin);
                }
                // For the upright card, lean 0 makes the first direction horizontal at angle spin
                // and axisB straight up.
                var axisB = new Vector3(-MathF.Sin(lean) * MathF.Sin(spin), MathF.Cos(lean), MathF.Sin(lean) * MathF.Cos(spin));
                top.Gabled(floor + new Vector3(0, 1, 0), new Vector3(MathF.Cos(lean) * MathF.Cos(spin), MathF.Sin(lean), MathF.Cos(lean) * MathF.Sin(spin)), 0.4f / 2, axisB / 2, F3(19568));
            }
        }
        // Detail 3 and above draws nothing; the main pass puts cards in Natural and prisms in
        // Foliage.
        if (detail < 3)
        {
            decal(new Shape(meshes.Natural), new Shape(meshes.Foliage), detail);
        }
        if (detail == 0)
        {
            // The shadow pass passes detail 2, so it always gets two cards and no prism.
            decal(new(meshes.ShadowNatural), null, 2);
        }
    }
}
