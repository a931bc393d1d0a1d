using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.World;

namespace Brarato.Core.Display.Textures;

/// <summary>
/// Which numbers the code-made layers answer to, and the land the pieces stand on.
/// </summary>
/// <remarks>
/// The layer array is one array, so the code-made layers sit after the photographed ones and their
/// numbers differ from both. An unused slot gets <see cref="CodeLayers.None"/>.
/// </remarks>
public sealed record CodeLayout(
    byte[] ColourSlots,
    byte[] CutSlots,
    IReadOnlyList<int> ColourLayers,
    IReadOnlyList<int> CutLayers)
{
    public int ColourCount => ColourLayers.Count;

    /// <summary>The hand-made overlays come first in the overlay row, then the code-made ones.</summary>
    public int CutCount => SurfacePatterns.OverlayCount + CutLayers.Count;
}

/// <summary>
/// What the code-made layers number and paint.
/// </summary>
public static class CodeLayers
{
    /// <summary>
    /// 255 marks an empty slot, so real slot numbers must stay below it, and For checks this.
    /// </summary>
    public const byte None = 255;

    /// <summary>An overlay's slot: the family's kind and the time of day.</summary>
    public static int OverlaySlot(CutKind kind, int variant) => (int)kind * 2 + variant;

    /// <summary>
    /// Layer parity picks the variant, so neighbouring layers differ. With OverlaySlot, kind 3 on
    /// layer 7 gives slot 7.
    /// </summary>
    public static int VariantOf(int layer) => layer % 2;

    /// <summary>
    /// Every code-made layer, in a pattern listing's run order — the surface layers, then any piece's,
    /// each set ascending.
    /// </summary>
    public static CodeLayout For(BlockRegistry blocks, int pieceLayers)
    {
        IReadOnlyList<MaterialLook> table = MaterialLooks.Table(blocks);
        var layers = blocks.All.Count + pieceLayers;
        // Each layer needs its own column in the look table.
        if (layers > LookTable.Width)
        {
            throw new InvalidOperationException($"{layers} texture layers won't fit the look table's {LookTable.Width}.");
        }

        var colour = Enumerable.Repeat(None, layers).ToArray();
        var cuts = Enumerable.Repeat(None, layers).ToArray();

        List<int> colourLayers = [];
        List<int> cutLayers = [];
        var colourSlots = colourLayers;
        for (var layer = 0; layer < layers; layer++)
        {
            // Layers past the look table keep None in both arrays.
            MaterialLook? look = layer < table.Count ? table[layer] : null;
            if (look == null)
            {
                continue;
            }

            // Colour slots are given before the solid test, so non-solid blocks and piece layers
            // get one too.
            if (look.CodeLayer)
            {
                colour[layer] = (byte)colourSlots.Count;
                colourSlots.Add(layer);
            }

            // Only solid blocks get an overlay, and piece layers never do.
            if (layer >= blocks.All.Count || !blocks.All[layer].IsSolid)
            {
                continue;
            }

            // A look with a Cut and no Marks reuses a hand-made overlay. Otherwise a code-made
            // layer gets its own overlay numbered after the hand-made ones, which matches
            // CutCount.
            if (look.Cut is { } cut && !look.Marks)
            {
                cuts[layer] = (byte)OverlaySlot(cut, VariantOf(layer));
            }
            else if (look.CodeLayer)
            {
                cuts[layer] = (byte)(SurfacePatterns.OverlayCount + cutLayers.Count);
                cutLayers.Add(layer);
            }
        }

        // This check runs after the byte casts above, and it rejects any count that reaches the
        // 255 marker.
        if (colourSlots.Count >= None || SurfacePatterns.OverlayCount + cutLayers.Count >= None)
        {
            throw new InvalidOperationException("More code-made layers than a byte can number.");
        }

        return new CodeLayout(colour, cuts, colourSlots, cutLayers);
    }
}
