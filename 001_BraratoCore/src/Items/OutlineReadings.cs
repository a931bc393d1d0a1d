/*
 * Turns an outline pattern into a list of name/value rows a person reads: size, volume, an
 * optional weight, balance point, one row per working end and one per hole. All numbers are
 * formatted with the invariant culture. EndName and EndText build each working-end row and Kg the
 * weight text; each is public and can be called on its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Brarato.Core.Items;

/// <summary>One outline measurement a person reads, spoken as a finished thing
/// rather than as the geometry it measures.</summary>
public sealed record OutlineReading(string Name, string Value);

public static class OutlineReadings
{
    public static IReadOnlyList<OutlineReading> Of(OutlinePattern pattern, string? material = null, double densityKgM3 = 0)
    {
        var solid = pattern.Solid;
        // Size prints X, then Z, then Y. A volume under 10 cm³ keeps one decimal; a larger one is
        // rounded with thousands separators, so 1234.6 prints "1,235 cm³".
        var rows = new List<OutlineReading>
        {
            new("Size", string.Create(CultureInfo.InvariantCulture, $"{solid.Size.X:0.0} × {solid.Size.Z:0.0} × {solid.Size.Y:0.0} cm")),
            new("Volume", pattern.VolumeCm3 < 10 ? string.Create(CultureInfo.InvariantCulture, $"{pattern.VolumeCm3:0.0} cm³") : string.Create(CultureInfo.InvariantCulture, $"{pattern.VolumeCm3:#,0} cm³")),
        };
        // The weight row appears only when a material name is given; densityKgM3 goes to MassKg as
        // passed, and defaults to 0.
        if (material is not null)
        {
            rows.Add(new("Weight in " + material, Kg(pattern.MassKg(densityKgM3))));
        }
        rows.Add(new("Balance point", string.Create(CultureInfo.InvariantCulture, $"{pattern.BalanceCm:0.0} cm from the left end")));
        var ends = pattern.WorkingEnds;
        for (var i = 0; i < ends.Count; i++)
        {
            rows.Add(new(EndName(ends[i]), EndText(ends[i])));
        }
        foreach (var hole in pattern.Holes)
        {
            // Any view other than Side or Top reads as through from the end.
            var through = hole.View == OutlineView.Side ? "through from the side"
                : hole.View == OutlineView.Top ? "down through from above"
                : "through from the end";
            rows.Add(new(hole.Shape == HoleShape.Round ? "Round hole" : "Square hole", string.Create(CultureInfo.InvariantCulture, $"{hole.SizeCm:0.0#} cm across, {through}")));
        }
        return rows;
    }

    /// <summary>What a working end is called, from which way it faces.</summary>
    public static string EndName(WorkingEnd end)
    {
        var what = end.Kind switch { EndKind.Point => "point", EndKind.Edge => "edge", EndKind.Scoop => "scoop", _ => "face" };
        var facing = end.Facing;
        // A facing with an X part above 0.999 in size gets a left or right name. Otherwise the
        // larger of Y and Z picks top/bottom or side, and a tie goes to Y: facing (0, 0.5, -0.5)
        // gives "Edge along the top".
        if (MathF.Abs(facing.X) > 0.999f)
        {
            return (facing.X < 0 ? "Left " : "Right ") + what;
        }
        if (MathF.Abs(facing.Y) >= MathF.Abs(facing.Z))
        {
            return facing.Y >= 0 ? "Edge along the top" : "Edge along the bottom";
        }
        return facing.Z >= 0 ? "Edge along one side" : "Edge along the other side";
    }

    public static string EndText(WorkingEnd end)
    {
        // A tip under 10 mm keeps up to two decimals, so 2.5 gives "2.5 mm", while 12.4 gives "12
        // mm".
        var tip = end.TipMm < 10 ? string.Create(CultureInfo.InvariantCulture, $"{end.TipMm:0.0#} mm") : string.Create(CultureInfo.InvariantCulture, $"{end.TipMm:0} mm");
        // The side/top pair shows only when both angles are set; otherwise EndAngleDegrees is
        // used, falling back to AngleDegrees.
        var angle = end.SideAngleDegrees is { } side && end.TopAngleDegrees is { } top
            ? string.Create(CultureInfo.InvariantCulture, $"{side:0}° / {top:0}°")
            : string.Create(CultureInfo.InvariantCulture, $"{end.EndAngleDegrees ?? end.AngleDegrees:0}°");
        return end.Kind switch
        {
            EndKind.Scoop => string.Create(CultureInfo.InvariantCulture, $"{end.WidthCm:0.#} × {end.LengthCm:0.#} cm, dish {end.Dish:0}%, edge {tip}"),
            EndKind.Edge => string.Create(CultureInfo.InvariantCulture, $"{tip} · {angle} · {end.EdgeCm:0.#} cm long"),
            _ => tip + " · " + angle,
        };
    }

    /// <summary>
    /// Under 0.1 kg the weight shows in grams (0.045 gives "45 g"). Under 10 kg it is rounded to
    /// two decimals (2.346 gives "2.35 kg"); above that it keeps one decimal.
    /// </summary>
    public static string Kg(double kg) => kg < 0.1
        ? string.Create(CultureInfo.InvariantCulture, $"{kg * 1000:0} g")
        : kg < 10 ? string.Create(CultureInfo.InvariantCulture, $"{Math.Round(kg, 2):0.##} kg") : string.Create(CultureInfo.InvariantCulture, $"{kg:0.#} kg");
}
