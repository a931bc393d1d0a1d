using System;
using System.Collections.Generic;

namespace Brarato.Core.Items;

/// <summary>What a made part is made out of, about what it fits.</summary>
public sealed record PartFit(
    double? EyeCm,
    double? CrossHoleCm,
    double HeadEndCm,
    double? HeadEndHoleCm,
    bool Knapped = false)
{
    /// <summary>The resolution the fit curve keeps.</summary>
    public const double StepCm = 0.1;

    /// <summary>How far the eye runs round the handle.</summary>
    public double EyeDepthCm { get; init; }

    /// <summary>How far down the eye the butt's tang runs, or <c>null</c> where there
    /// is none.</summary>
    public double? TangCm { get; init; }

    /// <summary>The across-flat of each cross section, in <see cref="StepCm"/> steps,
    /// the far end first: entry <c>i</c> holds the across-flat of the cross section
    /// <c>i</c> steps in. Empty for a part the fit is not measured on.</summary>
    public IReadOnlyList<double> AcrossFromEndCm { get; init; } = Array.Empty<double>();

    /// <summary>The across-flat of the cross section <paramref name="cm"/> in from the
    /// far end, never less than the head end.</summary>
    public double AcrossWithin(double cm)
    {
        if (AcrossFromEndCm.Count == 0)
        {
            return HeadEndCm;
        }
        // A reading between steps rounds up, so 0.25 cm reads step 3. The small epsilon stops a
        // quotient a hair above a whole step from moving one step further. The clamp makes
        // negative distances read entry 0 and distances past the curve read its last entry.
        var step = (int)Math.Clamp(Math.Ceiling(cm / StepCm - 1e-9), 0, AcrossFromEndCm.Count - 1);
        return Math.Max(HeadEndCm, AcrossFromEndCm[step]);
    }
}
