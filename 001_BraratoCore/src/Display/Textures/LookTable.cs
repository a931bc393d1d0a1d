using System;
using System.Collections.Generic;
using Brarato.Core.World;

namespace Brarato.Core.Display.Textures;

/// <summary>
/// What the table bytes are laid down in — <see cref="Bytes"/> is the only thing that packs them.
/// </summary>
/// <remarks>
/// Rows: slots and family (0), cut and tone (1), variety (2), finish (3), more finish (4),
/// top and side colours (5 and 6), photo recipes (7).
/// </remarks>
public static class LookTable
{
    /// <summary>
    /// One column per texture layer.
    /// </summary>
    public const int Width = 256;
    public const int Rows = 8;

    public const int SlotsRow = 0;
    public const int CutRow = 1;
    public const int PhotoRow = 7;
    public const int VarietyRow = 2;
    public const int TopColourRow = 5;
    public const int SideColourRow = 6;

    /// <summary>
    /// A piece's own finish.
    /// </summary>
    public const int ShineRow = 3;
    public const int MoreShineRow = 4;

    /// <summary>
    /// Row 4's flag byte: whether a piece carries marks.
    /// </summary>
    public const byte MarksBit = 1;

    /// <summary>
    /// Row 4's flag byte: whether a piece carries glints.
    /// </summary>
    public const byte GlintsBit = 2;

    /// <summary>
    /// Row 2's flag byte: whether a piece slides.
    /// </summary>
    public const byte Slides = 1;

    public const byte Turned = 2;

    public static byte[] Bytes(BlockRegistry blocks, CodeLayout layout)
    {
        // 256 columns × 8 rows × 4 bytes = 8192 bytes, row by row.
        var bytes = new byte[LookTable.Width * LookTable.Rows * 4];

        // What the pixels hold where no layer writes them.
        for (var x = 0; x < LookTable.Width; x++)
        {
            // Unwritten columns read 255 (none) for slots, photos and family. Row 3 defaults to
            // full roughness, no metal and sheen Unit(0.5) = 128.
            Set(0, x, 255, 255, 255, 255);
            Set(1, x, 255, 255, 0, 0);
            Set(3, x, 255, 0, LookTable.Unit(0.5f), 0);
        }

        IReadOnlyList<MaterialLook> table = MaterialLooks.Table(blocks);
        // The bound takes the shorter of the two lists, so both indexes stay in range.
        for (var layer = 0; layer < Math.Min(table.Count, layout.ColourSlots.Length); layer++)
        {
            MaterialLook? look = table[layer];
            if (look == null)
            {
                continue;
            }

            // 255 marks a missing photo, the same as the defaults above.
            var top = look.TopPhoto != null ? (byte)PhotoSets.SlotOf(look.TopPhoto) : byte.MaxValue;
            var side = look.SidePhoto != null ? (byte)PhotoSets.SlotOf(look.SidePhoto) : byte.MaxValue;
            byte family = look.Family is { } f ? (byte)f : byte.MaxValue;

            Set(0, layer, layout.ColourSlots[layer], top, side, family);
            // Tone is halved, so 0..2 maps to 0..255. With a cut, green repeats the side photo and
            // blue is 255; without one, green is 255 and blue is 0.
            Set(1, layer, layout.CutSlots[layer], look.Cut != null ? side : byte.MaxValue, look.Cut != null ? byte.MaxValue : (byte)0, LookTable.Unit(look.Tone / 2f));
            Set(2, layer, LookTable.Unit(look.Variation), (byte)look.Tiling, LookTable.Unit(look.FarBlend), (byte)((look.PieceSlide ? MarksBit : 0)
                                                                                           | (look.Turned ? Turned : 0)));
            Set(3, layer, LookTable.Unit(look.Roughness), LookTable.Unit(look.Metal), LookTable.Unit(look.Sheen), look.Damp ? byte.MaxValue : (byte)0);
            Set(4, layer, LookTable.Unit(look.Translucency), LookTable.Unit(look.GlossMetal), LookTable.Unit(look.PhotoRoughness), (byte)((look.Marks ? MarksBit : 0)
                            | (look.Glints ? GlintsBit : 0)));

            // Piece layers past the block list keep rows 5 and 6 at zero.
            if (layer < blocks.All.Count)
            {
                BlockType type = blocks.All[layer];
                Set(LookTable.TopColourRow, layer, LookTable.Unit(type.ColorRgba.X), LookTable.Unit(type.ColorRgba.Y), LookTable.Unit(type.ColorRgba.Z), byte.MaxValue);
                Set(LookTable.SideColourRow, layer, LookTable.Unit(type.SideColorRgba.X), LookTable.Unit(type.SideColorRgba.Y), LookTable.Unit(type.SideColorRgba.Z), byte.MaxValue);
            }
        }

        // Row 7: each photo set's recipe, scaled to 0..1.
        for (var index = 0; index < PhotoSets.All.Count; index++)
        {
            PhotoSet photos = PhotoSets.All[index];
            Set(
                LookTable.PhotoRow,
                index,
                LookTable.Unit(photos.Metres / 8f),
                LookTable.Unit(photos.Contrast / 2f),
                LookTable.Unit(photos.Chroma),
                LookTable.Unit(photos.Relief / 2f));
        }

        return bytes;

        void Set(int row, int x, byte r, byte g, byte b, byte a)
        {
            // Row 1, column 3 sits at ((1 × 256) + 3) × 4 = 1036.
            var offset = ((row * LookTable.Width) + x) * 4;
            bytes[offset] = r;
            bytes[offset + 1] = g;
            bytes[offset + 2] = b;
            bytes[offset + 3] = a;
        }
    }

    /// <summary>
    /// Reads back one pixel using the same offset rule as Bytes.
    /// </summary>
    public static (byte R, byte G, byte B, byte A) At(byte[] bytes, int row, int x)
    {
        var offset = ((row * LookTable.Width) + x) * 4;
        return (bytes[offset], bytes[offset + 1], bytes[offset + 2], bytes[offset + 3]);
    }

    /// <summary>
    /// Out-of-range values saturate: 1.2 gives 255 and -0.1 gives 0.
    /// </summary>
    private static byte Unit(float value) => (byte)Math.Clamp(MathF.Round(value * 255f), 0f, 255f);
}
