namespace Brarato.Core.World.Pieces;

/// <summary>What a piece is made of: mass, the span one of it carries, look and fastening.</summary>
public abstract record PiecePart(string Key, double MassKg, double StrengthMpa, PieceLook Look, string Fastening)
{
    /// <summary>The greatest span this part carries across.</summary>
    public abstract double SpanM { get; }
}
