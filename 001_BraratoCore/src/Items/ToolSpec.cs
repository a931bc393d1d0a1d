/*
 * Describes a tool as an immutable record: its head material and mass, the kind and tip of its
 * working end, scoop shape, handle, joint and machine. Members marked required must be set in
 * every initializer. Two shared presets describe bare hands used as a striking face and as a
 * scoop.
 */
namespace Brarato.Core.Items;

public sealed record ToolSpec
{
    public required MaterialInfo HeadMaterial { get; init; }
    public required double HeadKg { get; init; }
    public required EndKind End { get; init; }
    public required double TipMm { get; init; }
    public double AngleDeg { get; init; }
    public double EdgeCm { get; init; } = 10;
    public double ScoopWidthCm { get; init; } = 25;
    public double ScoopLengthCm { get; init; } = 30;
    public double Dish { get; init; }
    public double ThicknessCm { get; init; } = 1;
    public ToolHandle Handle { get; init; }
    public required ToolJoint Joint { get; init; }
    public bool OneHanded { get; init; }
    public bool Thrusts { get; init; }
    public ToolMachine Machine { get; init; }

    /// <summary>
    /// A tool counts as a hand only by its head material's class string, so any flesh-headed tool
    /// qualifies.
    /// </summary>
    public bool IsHand => HeadMaterial.Class == "flesh";

    public static readonly ToolSpec BareHands = new()
    {
        HeadMaterial = ToolRules.Hand, HeadKg = 0.4,
        End = EndKind.Face, TipMm = 20, AngleDeg = 180,
        Joint = ToolJoint.Flesh, OneHanded = true
    };

    public static readonly ToolSpec BareHandsScooping = new()
    {
        HeadMaterial = ToolRules.Hand, HeadKg = 0.4,
        End = EndKind.Scoop, TipMm = 5,
        ScoopWidthCm = 12, ScoopLengthCm = 15, Dish = 40, ThicknessCm = 2,
        Joint = ToolJoint.Flesh, OneHanded = true
    };
}
