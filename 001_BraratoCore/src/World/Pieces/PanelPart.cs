/*
 * Describes a flat plate part whose span is given outright or derived from thickness and strength.
 */
using System;

namespace Brarato.Core.World.Pieces;

/// <summary>A flat plate.</summary>
public sealed record PanelPart(
    string Key,
    double MassKg,
    double StrengthMpa,
    PieceLook Look,
    string Fastening,
    double ThicknessM,
    double? GivenSpanM,
    bool SeeThrough,
    int Fastenings) : PiecePart(Key, MassKg, StrengthMpa, Look, Fastening)
{
    /// <summary>
    /// Any given span wins, even zero.
    /// </summary>
    public override double SpanM => GivenSpanM ?? PieceParts.Span(ThicknessM, StrengthMpa);
}
