using System;
using System.Collections.Generic;
using System.Numerics;
using Brarato.Core.Display;

namespace Brarato.Core.World.Meshing;

public static partial class ChunkMesher
{
    private static CoverModel[]? _sprayModels;

    /// <summary>
    /// The model of every spray variant, by variant: leaf sprays, pine, weeper crown, strand,
    /// lodgepole, frond, vine and banyan families in turn, each with its near variants first and
    /// then its mid ones. Built on first use.
    /// </summary>
    public static IReadOnlyList<CoverModel> SprayModels => _sprayModels ??= BuildSprayModels();

    /// <summary>
    /// The material a spray variant is drawn with: 0 broad leaves (and fronds), 1 conifer needles,
    /// 2 willow (weeper crowns, strands and vines), 3 lodgepole needles, 4 banyan.
    /// </summary>
    public static int SprayKind(int variant) => variant switch
    {
        < PineSprays => 0,
        < WeeperSprays => 1,
        < LodgepoleSprays => 2,
        < FrondSprays => 3,
        < VineSprays => 0,
        < BanyanSprays => 2,
        _ => 4,
    };

    /// <summary>
    /// Lays each heap of loose stuff that falls within a chunk's surround into it: the heap's own
    /// block goes into its open cell and its depth, from 0 to 1, into the matching cell of
    /// <paramref name="into"/>. False when no heap lies there.
    /// </summary>
    public static bool PutHeaps(ChunkPos position, IReadOnlyDictionary<BlockPos, (ushort Hue, float Depth)> heaps,
        BlockRegistry blocks, ushort[] surround, float[] into)
    {
        Array.Clear(into, 0, VoxelWorld.SurroundLength);
        var origin = position.Origin;
        var any = false;
        foreach (var (at, (hue, depth)) in heaps)
        {
            int x = at.X - origin.X, y = at.Y - origin.Y, z = at.Z - origin.Z;
            if (x < -VoxelWorld.SurroundMargin || y < -VoxelWorld.SurroundMargin || z < -VoxelWorld.SurroundMargin
                || x >= N + VoxelWorld.SurroundMargin || y >= N + VoxelWorld.SurroundMargin || z >= N + VoxelWorld.SurroundMargin
                || depth <= 0f)
            {
                continue;
            }

            int index = VoxelWorld.SurroundIndex(x, y, z);
            if (!blocks[surround[index]].IsOpen || hue >= blocks.All.Count)
            {
                continue;
            }

            surround[index] = hue;
            into[index] = Math.Clamp(depth, 0f, 1f);
            any = true;
        }

        return any;
    }

    private static CoverModel[] BuildSprayModels()
    {
        var models = new CoverModel[BanyanSprays + BanyanVariants + MidBanyanVariants];
        for (int variant = 0; variant < models.Length; variant++)
        {
            models[variant] = variant switch
            {
                < PineSprays => Spray(variant, TreeLeaves, variant >= SprayVariants, 9, 0.7f, 0.9f, 0.15f),
                < WeeperSprays => Spray(variant, FirSprays, variant >= PineSprays + PineVariants, 12, 0.9f, 0.6f, 0.1f),
                < StrandSprays => Spray(variant, TreeLeaves, variant >= WeeperSprays + WeeperCrownVariants, 8, 0.8f, 0.8f, 0.35f),
                < LodgepoleSprays => Spray(variant, TreeLeaves, variant >= StrandSprays + StrandVariants, 10, 1.4f, 0.35f, 1f),
                < FrondSprays => Spray(variant, PineTwigs, variant >= LodgepoleSprays + LodgepoleVariants, 10, 0.6f, 0.5f, 0.05f),
                < VineSprays => Spray(variant, Fronds, variant >= FrondSprays + FrondVariants, 16, 1.8f, 0.7f, 0.25f),
                < BanyanSprays => VineSpray(variant - VineSprays, variant >= VineSprays + VineVariants),
                _ => BanyanSpray(variant - BanyanSprays, variant >= BanyanSprays + BanyanVariants),
            };
        }

        return models;
    }

    /// <summary>
    /// One spray: a twig along +Z with leaves paired along it, spreading to either side and
    /// drooping by <paramref name="droop"/>; a mid variant has fewer, larger leaves.
    /// </summary>
    private static CoverModel Spray(int variant, LeafPicture[] pictures, bool mid, int leaves, float length, float spread, float droop)
    {
        var mesh = new MeshData();
        var shape = new Shape(mesh, 1f, 0);
        var twig = TreeTwigs[variant % TreeTwigs.Length];
        var forward = Vector3.Normalize(new Vector3((Mix(variant, 1, 0, 43) - 0.5f) * 0.3f, -droop * 0.3f, 1f));
        shape.Leaf(Vector3.Zero, forward, Vector3.UnitX, length, twig with { Width = twig.Width * 0.5f }, Vector4.One, null, 0f, 0.05f, droop * 0.3f, 2);

        int count = mid ? Math.Max(3, leaves / 2) : leaves;
        for (int k = 0; k < count; k++)
        {
            float along = (k + 0.5f) / count * length;
            float side = k % 2 == 0 ? 1f : -1f;
            var at = forward * along;
            var dir = Vector3.Normalize(forward * 0.6f + Vector3.UnitX * side * spread
                - Vector3.UnitY * droop * (0.3f + 0.4f * Mix(variant, k, 2, 43)));
            var picture = pictures[(int)(Mix(variant, k, 3, 43) * pictures.Length) % pictures.Length];
            shape.Leaf(at, dir, Vector3.Cross(Vector3.UnitY, dir), (0.18f + 0.08f * Mix(variant, k, 4, 43)) * (mid ? 1.6f : 1f),
                picture, Vector4.One, null, 0.85f + 0.3f * Mix(variant, k, 5, 43), 0.05f + along, 0.15f, 2);
        }

        return new CoverModel(mesh.Positions.ToArray(), mesh.Normals.ToArray(), mesh.Uvs.ToArray(), mesh.Indices.ToArray(), mesh.Extras.ToArray());
    }
}
