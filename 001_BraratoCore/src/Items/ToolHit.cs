using System.Diagnostics.CodeAnalysis;
using static Brarato.Core.Items.ToolRules;

namespace Brarato.Core.Items;

/// <summary>
///     The hit is all a tool does at its base. This is the base record every tool derives from.
/// </summary>
public abstract record ToolHit
{
    /// <summary>
    ///     Mass of the tool.
    /// </summary>
    public required double Kg { get; init; }

    /// <summary>
    ///     Mass of rock chopped off per hit.
    /// </summary>
    public required double BlockKg { get; init; }

    /// <summary>
    ///     Mass of rock chopped off per hit, per kg of tool.
    /// </summary>
    public double HitsPerBlock => BlockKg / Kg;

    /// <summary>
    ///     The swing behind each hit.
    /// </summary>
    public required Swing Swing { get; init; }

    /// <summary>
    ///     Strain on the handle.
    /// </summary>
    public required HandleStrain Handle { get; init; }

    /// <summary>
    ///     Wear of the tool.
    /// </summary>
    public required double Wear { get; init; }

    /// <summary>
    ///     Length of tip, in mm.
    /// </summary>
    public required double TipMm { get; init; }

    /// <summary>
    ///     How much of a block is lost to chipping.
    /// </summary>
    public abstract double ChipShare { get; }

    /// <summary>
    /// A `with` expression copies through here; the attribute spares callers from setting required
    /// members, as every one is set below.
    /// </summary>
    [SetsRequiredMembers]
    protected ToolHit(ToolHit original)
    {
        // HitsPerBlock and ChipShare are derived, so only stored members are copied. A new stored
        // member must be added here, or copies get its default.
        Kg = original.Kg;
        BlockKg = original.BlockKg;
        Swing = original.Swing;
        Handle = original.Handle;
        Wear = original.Wear;
        TipMm = original.TipMm;
    }

    protected ToolHit()
    {
    }
}
