/*
 * Works out which block sits at a given height in one generated terrain column. Column stores the
 * ground layers (top, optional sub-top, filler, rock) and the things above the surface: a
 * building, a trunk, a plant, three 64-row masks for leaf, other and crown blocks, and water.
 * BlockAt checks these in a fixed order, so an earlier match wins.
 */
using System.Runtime.CompilerServices;
using Brarato.Core.Items;

namespace Brarato.Core.World.Generation;

public sealed partial class TerrainGenerator : IChunkGenerator
{
    private readonly partial record struct Climate;

    private readonly record struct Nudges(double X, double Z, double Band, double BroadX, double BroadZ);

    private readonly record struct Chasm(int X, int Z, ulong Shape);

    public sealed record TreeKind(ushort Trunk, ushort Leaves, CanopyShape Shape, int MinTrunk, int MaxTrunk, double Chance);

    private partial record struct Column(int Height, ushort Top, ushort? SubTop, ushort Filler, int FillerDepth, ushort Rock, ushort? Plant = default)
    {
        public ushort[] Building { get; set; }
        public int TrunkTop { get; set; } = int.MinValue;
        public ushort TrunkBlock { get; set; }
        public int LeafBase { get; set; } = int.MaxValue;
        public ulong LeafMask { get; set; }
        public ushort LeafBlock { get; set; }
        public int OtherBase { get; set; } = int.MaxValue;
        public ulong OtherMask { get; set; }
        public ushort OtherBlock { get; set; }
        public int CrownBase { get; set; } = int.MaxValue;
        public ulong CrownMask { get; set; }
        public ushort CrownBlock { get; set; }
        public int WaterTop { get; set; } = 0;
        public ushort WaterBlock { get; set; }
        public double CaveStrength { get; set; }
        public int BasinFloor { get; set; } = int.MinValue;
        public int Fold { get; set; }

        public ushort BlockAt(int y, ushort air)
        {
            var building = Building;
            // Index 0 of Building is the block at Height+1. A zero entry falls through to the
            // later checks.
            if (building != null && y > Height && y - Height - 1 < building.Length && building[y - Height - 1] != 0) return building[y - Height - 1];
            // The default TrunkTop of int.MinValue never exceeds Height, so it means no trunk.
            if (TrunkTop > Height && y > Height && y <= TrunkTop) return TrunkBlock;
            if (y == Height + 1 && Plant is { } plant) return plant;
            // Bit (y - LeafBase) selects the row: with LeafBase 70, y 73 tests bit 3. Mask blocks
            // at or below WaterTop give way to water.
            if (y > Height && y >= LeafBase && y - LeafBase < 64 && (LeafMask & (1UL << (y - LeafBase))) != 0 && y > WaterTop) return LeafBlock;
            if (y > Height && y >= OtherBase && y - OtherBase < 64 && (OtherMask & (1UL << (y - OtherBase))) != 0 && y > WaterTop) return OtherBlock;
            if (y > Height && y >= CrownBase && y - CrownBase < 64 && (CrownMask & (1UL << (y - CrownBase))) != 0 && y > WaterTop) return CrownBlock;
            if (y > Height) return y <= WaterTop ? WaterBlock : air;
            if (y == Height) return Top;
            if (y == Height - 1 && SubTop is { } subTop) return subTop;
            // With Height 60 and FillerDepth 4, rows 57 to 58 are filler (60 is Top, and 59 is
            // SubTop when set), and rows 56 and below are rock.
            return y > Height - FillerDepth ? Filler : Rock;
        }
    }
}
