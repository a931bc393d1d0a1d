using System.Numerics;
namespace Brarato.Core.Items;

/// <summary>One working end (tip) of a tool: a point, a facing direction, and forging geometry.</summary>
/// <remarks>All angles are degrees.</remarks>
public sealed record WorkingEnd
{
    // Fixed working-end geometry shared by every tool. Spatial values are centimetres.

    /// <summary>Depth in cm of the rounded back of the tip.</summary>
    public const double BackCm = 0.1;

    /// <summary>The tip's fixed angle length in cm.</summary>
    public const double AngleCm = 1.0;

    /// <summary>The cosmetic bevel below the sharp tip for curved forging tools, in cm.</summary>
    public const double EdgeUnderCm = 0.2;

    /// <summary>The cosmetic bevel below the sharp tip for jabber points, in cm.</summary>
    public const double PointUnderCm = 1.5;

    /// <summary>The minimum edge allowance in cm.</summary>
    public const double MinEdgeCm = 1.0;

    /// <summary>What is at this end.</summary>
    public required EndKind Kind { get; init; }

    /// <summary>The tip centre point, in centimetres, in the item's own coordinates.</summary>
    public required Vector3 At { get; init; }

    /// <summary>The outward facing direction.</summary>
    public required Vector3 Facing { get; init; }

    /// <summary>The tip size, in millimetres.</summary>
    public required double TipMm { get; init; }

    /// <summary>The angle of this end from the tool's own centreline, in degrees.</summary>
    public required double AngleDegrees { get; init; }

    /// <summary>The angle of this end from the tool axis, in the tool's side plane, in degrees; <see langword="null"/> when not set.</summary>
    public double? SideAngleDegrees { get; init; }

    /// <summary>The angle of this end from the tool axis, in the tool's top plane, in degrees; <see langword="null"/> when not set.</summary>
    public double? TopAngleDegrees { get; init; }

    /// <summary>The angle of the end's own plane, in degrees; <see langword="null"/> when not set.</summary>
    public double? EndAngleDegrees { get; init; }

    /// <summary>The under-edge bevel applied to this end, in cm.</summary>
    public double EdgeCm { get; init; }

    /// <summary>The end's own width, in centimetres.</summary>
    public double WidthCm { get; init; }

    /// <summary>The end's length along its own axis, in centimetres.</summary>
    public double LengthCm { get; init; }

    /// <summary>The end's dish, in centimetres.</summary>
    public double Dish { get; init; }

    /// <summary>The end's thickness, in centimetres.</summary>
    public double ThicknessCm { get; init; }
}
