using System;

namespace Brarato.Core.Display;

/// <summary>
/// The render resolution fraction, kept in one place so the arithmetic of
/// the setting can be reached by a test.
/// </summary>
public static class RenderScale
{
    /// <summary>
    /// Saved fractions below this are raised to it; NaN or nothing saved gives 1.
    /// </summary>
    public const float Least = 0.5f;

    /// <summary>The fraction to render at, from what's saved — default 1, kept between <c>Least</c> and 1.</summary>
    public static float FromSaved(double? scale) => scale is double saved && !double.IsNaN(saved)
        ? (float)Math.Clamp(saved, Least, 1)
        : 1f;
}
