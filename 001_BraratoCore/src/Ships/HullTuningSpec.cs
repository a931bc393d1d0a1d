using System.Numerics;

namespace Brarato.Core.Ships;

/// <summary>
/// Five normalized authoring knobs the shape grammar reads when assembling a hull's
/// component geometry. <b>Neutral defaults change nothing.</b>
/// </summary>
/// <remarks>
/// Out-of-range authored input is clamped by <see cref="Clamped"/>, so a hand-edited file can
/// never build a degenerate hull.
/// </remarks>
public sealed record HullTuningSpec
{
    /// <summary>Chamfer knob; neutral is 1.</summary>
    public float Chamfer { get; init; } = 1f;

    /// <summary>Prow knob; neutral is 1.</summary>
    public float Prow { get; init; } = 1f;

    /// <summary>Taper knob; neutral is 1.</summary>
    public float Taper { get; init; } = 1f;

    /// <summary>Panels knob; neutral is 1.</summary>
    public float Panels { get; init; } = 1f;

    /// <summary>Step knob; neutral is 1.</summary>
    public float Step { get; init; } = 1f;

    /// <summary>Neutral on every axis.</summary>
    public static readonly HullTuningSpec Default = new();

    /// <summary>Chamfer range 0.2–1.6.</summary>
    public static readonly (float Min, float Max) ChamferRange = (0.2f, 1.6f);

    /// <summary>Prow range 0.3–2.5.</summary>
    public static readonly (float Min, float Max) ProwRange = (0.3f, 2.5f);

    /// <summary>Taper range 0–2.5.</summary>
    public static readonly (float Min, float Max) TaperRange = (0f, 2.5f);

    /// <summary>Panels range 0–2.</summary>
    public static readonly (float Min, float Max) PanelsRange = (0f, 2f);

    /// <summary>Step range 0–2.</summary>
    public static readonly (float Min, float Max) StepRange = (0f, 2f);

    /// <summary>A copy with every knob clamped into its range (NaN reads as neutral 1).</summary>
    public HullTuningSpec Clamped() => new()
    {
        Chamfer = C(Chamfer, ChamferRange),
        Prow = C(Prow, ProwRange),
        Taper = C(Taper, TaperRange),
        Panels = C(Panels, PanelsRange),
        Step = C(Step, StepRange),
    };

    /// <summary>
    /// <c>true</c> when every knob equals its neutral default.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsDefault => Equals(Default);

    /// <summary>
    /// NaN is checked first because Math.Clamp passes NaN through. The neutral 1 lies inside every
    /// range, so NaN always lands on a valid, no-change value. For example, Taper 3 becomes 2.5,
    /// Chamfer 0.1 becomes 0.2, and infinities pin to the range ends.
    /// </summary>
    private static float C(float v, (float Min, float Max) r)
        => float.IsNaN(v) ? 1f : Math.Clamp(v, r.Min, r.Max);
}
