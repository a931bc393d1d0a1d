using System.Numerics;

namespace Brarato.Core.Ships;

/// <summary>
/// Fine greebling placed on the hull <b>surface</b> — emissive nav beacons, tiny engineering
/// prisms — in object space. Hull-sized <b>detail</b> no longer has to be a module slot or a
/// whole hull variant.
/// </summary>
/// <remarks>
/// <para>
/// <b>Coordinate space</b> is the hull's own cell space, measured from the hull center.
/// </para>
/// <para>
/// <b>Unit direction.</b> <see cref="NX"/>/<see cref="NY"/>/<see cref="NZ"/> is the <b>surface
/// normal</b>: the direction the marker stands proud of the hull. The <i>vertical</i> axis is
/// <b>Y</b>, so the default normal points straight up.
/// </para>
/// </remarks>
public sealed record HullDetail
{
    /// <summary>Semantic kind — decides the shape, the <see cref="HullDetailColor">color table</see>, and the builder's look.</summary>
    public HullDetailKind Kind { get; init; }

    /// <summary>Cell-space center relative to the hull center, in cell widths.</summary>
    public float X { get; init; }

    /// <summary>Vertical position or offset.</summary>
    public float Y { get; init; }

    /// <summary>Along-hull position relative to the hull center, in cell widths.</summary>
    public float Z { get; init; }

    /// <summary>Surface normal X — the direction the marker stands proud of the hull.</summary>
    public float NX { get; init; }

    /// <summary>Surface normal Y (vertical); defaults to straight up.</summary>
    public float NY { get; init; } = 1f;

    /// <summary>Surface normal Z (along the hull).</summary>
    public float NZ { get; init; }

    /// <summary>Degrees of slow spin about the normal axis, so a pair never pulses in lockstep. Zero leaves the shape symmetric.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public float Spin { get; init; }

    /// <summary>Whole-marker size multiplier.</summary>
    public float Scale { get; init; } = 1f;

    /// <summary>Authored tint; the default value is omitted when serializing.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public HullDetailColor Color { get; init; }

    /// <summary>The lower <see cref="Scale"/> clamp — a detail that hides the hull, or drowns it, is an authoring bug.</summary>
    public const float MinScale = 0.5f;

    /// <summary>The upper <see cref="Scale"/> clamp; see <see cref="MinScale"/>.</summary>
    public const float MaxScale = 2f;

    /// <summary>
    /// The same detail reflected across the hull's <b>YZ plane</b> about <c>twoC · cell / 2</c>.
    /// Y and Z positions and the normal's Y/Z are unchanged, so only X and the normal's X flip.
    /// The spin reverses, so an authored lockstep pair stays exactly mirrored.
    /// </summary>
    public HullDetail MirrorX(int twoC, float cell)
        => this with
        {
            X = twoC * cell - X,
            NX = -NX,
            Spin = Spin == 0f ? 0f : -Spin,
        };

    /// <summary>
    /// A copy with the normal <b>normalised</b> (a near-zero normal becomes vertical — a marker
    /// needs a direction; NaN likewise — a model file is hostile input) and <see cref="Scale"/>
    /// clamped into [<see cref="MinScale"/>, <see cref="MaxScale"/>] (NaN → 1). A NaN spin becomes 0.
    /// </summary>
    public HullDetail Sanitized()
    {
        // Length of the authored normal; for example (3, 4, 0) has length 5 and normalises to
        // (0.6, 0.8, 0).
        var len = MathF.Sqrt(NX * NX + NY * NY + NZ * NZ);
        // The NaN test is needed because a NaN length fails the <= comparison and would otherwise
        // pass through; a zero normal gives length 0 and also falls back to straight up.
        var broken = len <= 1e-4f || float.IsNaN(len);
        // Kind, position and Color carry over through the with-copy. Scale checks NaN before
        // clamping because Math.Clamp returns NaN unchanged; ±infinity clamps to 0.5 or 2.
        return this with
        {
            NX = broken ? 0f : NX / len,
            NY = broken ? 1f : NY / len,
            NZ = broken ? 0f : NZ / len,
            Scale = float.IsNaN(Scale) ? 1f : Math.Clamp(Scale, MinScale, MaxScale),
            Spin = float.IsNaN(Spin) ? 0f : Spin,
        };
    }
}
