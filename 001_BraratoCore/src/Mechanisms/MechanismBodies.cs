using System.Numerics;
using Brarato.Core.Items;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.Mechanisms;

public sealed record PiecesShape(
    IReadOnlyList<(Vector3 Min, Vector3 Max)> Boxes,
    double Kg, bool Stone, double BearsN)
{
    public (Vector3 Min, Vector3 Max) Bounds
    {
        get
        {
            var lo = new Vector3(float.MaxValue);
            var hi = new Vector3(float.MinValue);
            foreach (var (min, max) in Boxes) { lo = Vector3.Min(lo, min); hi = Vector3.Max(hi, max); }
            // With no boxes, lo stays above hi, so an empty body reports a zero box at the origin.
            return lo.X <= hi.X ? (lo, hi) : (Vector3.Zero, Vector3.Zero);
        }
    }

    /// <summary>The piece-tagged body's shape: its boxes, mass, stone
    ///  flag and bearing capacity. Without a registry (registry-less
    ///  saves) parts are unknown, so mass and bearing capacity are zero.</summary>
    public static PiecesShape Of(SpacePieces pieces, ItemRegistry? items)
    {
        const float cell = 0.5f;
        var boxes = new List<(Vector3 Min, Vector3 Max)>();
        double kg = 0, area = 0, strengthMpa = 0;
        bool stone = false;
        foreach (var piece in pieces)
        {
            var part = items is null ? null : PieceParts.Of(items, piece.Part);
            boxes.AddRange(PieceGeometry.Boxes(default, piece, part));
            kg += items is null ? 0 : PieceParts.MassKg(items, piece);
            // Only the strongest part counts; strengths are not summed.
            strengthMpa = Math.Max(strengthMpa, part?.StrengthMpa ?? 0);
            // One riveted or glass piece makes the whole body stone.
            stone |= part?.Fastening == "rivet" || part?.Look == PieceLook.Glass;
            area += part switch
            {
                // panel thickness, or clamped member cross-section, in cell units
                PanelPart p => p.ThicknessM / cell,
                MemberPart m => Math.Min(m.DepthM, 0.25) * Math.Min(m.WidthM, 0.25) / (cell * cell),
                _ => 0,
            };
        }
        // Area is capped at one cell, so a 0.25 by 0.25 m member gives 0.0625 / 0.25 = 0.25, a
        // quarter of full capacity.
        var bearsN = MechanismRules.PieceBearsN(strengthMpa) * Math.Min(1, area);
        // Non-finite mass or capacity is reported as zero.
        return new(boxes,
            double.IsFinite(kg) ? kg : 0,
            stone,
            double.IsFinite(bearsN) ? bearsN : 0);
    }
}

/// <summary>
/// A body's ore heap as data. Offset is body-local whole blocks.
/// </summary>
public sealed record BodyHeap(BlockPos Offset, ushort Block, double Kg, double MineralKg);
