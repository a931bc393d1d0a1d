/*
 * Describes a long, thin piece part sized by length, depth and width.
 */
using System;

namespace Brarato.Core.World.Pieces;

/// <summary>Something long and thin.</summary>
public sealed record MemberPart(string Key, double MassKg, double StrengthMpa, PieceLook Look, string Fastening,
    double LengthM, double DepthM, double WidthM) : PiecePart(Key, MassKg, StrengthMpa, Look, Fastening)
{
    public int Segments => PieceParts.SegmentsFor(LengthM);

    /// <summary>
    /// The narrower side limits the span: depth 0.2 and width 0.1 pass 0.1.
    /// </summary>
    public override double SpanM => PieceParts.Span(Math.Min(DepthM, WidthM), StrengthMpa);
}
