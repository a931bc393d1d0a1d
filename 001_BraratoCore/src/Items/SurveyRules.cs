using Brarato.Core.World;

namespace Brarato.Core.Items;

/// <summary>The core-sample rule: an auger over a node's surface reads
/// the strata straight down as far as it can bore, stopping at a hollow,
/// at still water or at rock too hard to bore.</summary>
public static class SurveyRules
{
    /// <summary>One layer of a core, top down: the block kind by registry
    /// id and the depths it runs from and to, in metres.</summary>
    public readonly record struct Layer(ushort Block, float FromM, float ToM);

    /// <summary>The strata straight down from the top of a node's surface
    /// column: each consecutive run of same-kind blocks is one layer, and
    /// the reading stops where the auger can't get on — a hollow, still
    /// water, or rock too hard to bore.
    /// <paramref name="stoppedBy"/> says what stopped it and at what
    /// depth, or is empty when the depth ran out first.</summary>
    public static IReadOnlyList<Layer> Core(IBlockReader world, BlockPos top, out string stoppedBy)
    {
        var layers = new List<Layer>();
        // Each block reads as 0.05 m of core: half a metre spread over the ten blocks bored. The
        // block at depth 3 runs from 0.15 to 0.20 m.
        var sample = 0.5f / AugerDepthBlocks;
        stoppedBy = "";
        for (var depth = 0; depth < AugerDepthBlocks; depth++)
        {
            // Depth 0 is the top block itself, so the first layer starts at 0 m.
            var pos = top.Offset(0, -depth, 0);
            var block = world.Blocks[world.GetBlock(pos)];
            if (!block.IsSolid)
            {
                // A hollow or still water stops the auger.
                stoppedBy = block.IsLiquid
                    ? FormattableString.Invariant($"water at {depth * sample:0.0} m")
                    : FormattableString.Invariant($"a hollow at {depth * sample:0.0} m");
                break;
            }

            // Strictly above the limit, so rock of hardness exactly 4.0 still bores.
            if (block.Hardness > AugerHardnessLimit)
            {
                // The hard layer is still read before the auger stops.
                stoppedBy = FormattableString.Invariant($"rock too hard to bore at {depth * sample:0.0} m");
                // The hard layer gets a fixed 0.05 m thickness, one block's depth at ten blocks.
                layers.Add(new Layer(block.Id, depth * sample, depth * sample + 0.05f));
                break;
            }

            // A block of the same kind as the layer above lengthens that layer rather than
            // starting a new one.
            if (layers.Count > 0 && layers[^1].Block == block.Id)
                layers[^1] = layers[^1] with { ToM = (depth + 1) * sample };
            else
                layers.Add(new Layer(block.Id, depth * sample, (depth + 1) * sample));
        }

        // Empty when the top block itself isn't solid.
        return layers;
    }

    public const double SampleKg = 0.2;

    public const int AugerDepthBlocks = 10;

    public const double AugerHardnessLimit = 4.0;
}
