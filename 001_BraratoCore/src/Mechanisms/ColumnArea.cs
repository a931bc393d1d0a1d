using System.Diagnostics.CodeAnalysis;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// A rectangle of world columns, corners included. Inclusive on both ends: a rectangle ten
/// columns wide has <c>MaxX - MinX = 9</c>.
/// </summary>
public readonly record struct ColumnArea(int MinX, int MinZ, int MaxX, int MaxZ)
{
    /// <summary>
    /// Whether the column lies in the rectangle, widened by <paramref name="margin"/> columns on
    /// every side.
    /// </summary>
    public bool Holds(int x, int z, int margin = 0) => x >= MinX - margin && x <= MaxX + margin && z >= MinZ - margin &&
                                                       z <= MaxZ + margin;

    /// <summary>Every column of the rectangle, the two corners included.</summary>
    [SuppressMessage("ReSharper", "LoopCanBeConvertedToQuery")]
    public IEnumerable<(int X, int Z)> Columns()
    {
        // Both loops are inclusive, so a one-column-wide rectangle still yields its column. X is
        // the outer loop, so columns come grouped by X. If a Min is greater than its Max, nothing
        // is yielded.
        for (var x = MinX; x <= MaxX; x++)
        for (var z = MinZ; z <= MaxZ; z++)
            yield return (x, z);
    }

    /// <summary>
    /// The smallest rectangle holding every member of <paramref name="areas"/>.
    /// </summary>
    public static ColumnArea Round(IEnumerable<ColumnArea> areas)
    {
        // The sequence is read once here, so the four Min and Max passes below see the same
        // members.
        var a = areas.ToList();
        // An empty areas makes Min throw. Each bound is taken on its own, so the result can be
        // larger than any single member.
        return new ColumnArea(a.Min(b => b.MinX), a.Min(b => b.MinZ), a.Max(b => b.MaxX), a.Max(b => b.MaxZ));
    }

    /// <summary>
    /// The columns from this rectangle to <paramref name="other"/>, zero where they overlap or
    /// touch.
    /// </summary>
    public int Gap(ColumnArea other) => Math.Max(0,
        Math.Max(Math.Max(other.MinX - MaxX - 1, MinX - other.MaxX - 1), Math.Max(other.MinZ - MaxZ - 1, MinZ - other.MaxZ - 1)));
}
