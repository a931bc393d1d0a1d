using System.Numerics;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;

namespace Brarato.Core.Display;

/// <summary>One grouped water cascade wall. <paramref name="Middle"/> is the
/// middle of its foot on the face plane, <paramref name="Facing"/> the face's
/// horizontal direction, <paramref name="HalfWidth"/> half its span along the
/// wall and <paramref name="Height"/> how tall it stands.</summary>
public readonly record struct Waterfall(
    Vector3 Middle, Vector2 Facing, float HalfWidth, float Height)
{
    /// <summary>
    /// Middle.Y is the foot, so this is the wall's top.
    /// </summary>
    public float Top => Middle.Y + Height;
}

/// <summary>Groups fall faces into cascade walls: contiguous faces of one
/// column merge into columns, and neighbouring columns facing the same way
/// whose heights overlap merge into one <see cref="Waterfall"/>.</summary>
public static class WaterFalls
{
    /// <summary>A wall shorter than this is not kept.</summary>
    public const int LeastHeight = 6;

    public const int Drawn = 8;

    public const float LipSpeed = 3f;
    public const float FootSpeed = 9f;

    public const float FoamReach = 2.5f;

    public const float FoamPerHeight = 0.3f;

    /// <summary>Every cascade wall in the given fall faces (block coords plus
    /// chunk origin). Columns are visited in a fixed order, so the result is
    /// deterministic.</summary>
    public static List<Waterfall> Group(
        IEnumerable<(ChunkPos At, FallFace Face)> faces)
    {
        // one list of vertical spans per face column, keyed by the column
        // and the face's outward direction
        var strips = new Dictionary<
            (int X, int Z, int Dx, int Dz), List<(int Bottom, int Top)>>();
        foreach (var (at, face) in faces)
        {
            var o = at.Origin;
            // The key adds the chunk origin, so faces from different chunks in one world column
            // share a strip.
            var key = (o.X + face.X, o.Z + face.Z, face.Dx, face.Dz);
            if (!strips.TryGetValue(key, out var strip))
            { strips[key] = strip = new List<(int, int)>(); }
            // Spans include both ends, as the +1 in the merge and height tests shows.
            strip.Add((o.Y + face.Bottom, o.Y + face.Top));
        }

        // Per column: spans that touch or overlap merge, a gap starts a new
        // column.
        var columns = new List<(int X, int Z, int Dx, int Dz, int Bottom, int Top)>();
        // Dictionary order is unspecified; sorting the keys fixes which column seeds each wall and
        // the order of the result.
        foreach (var (key, h) in strips.OrderBy(e => e.Key))
        {
            var (x, z, dx, dz) = key;
            // Sorting by bottom lets one pass merge the spans.
            h.Sort();
            var (bottom, top) = h[0];
            foreach (var (b, t) in h.Skip(1))
            {
                // (0,3) and (4,6) merge into (0,6); (0,3) and (5,6) stay apart.
                if (b <= top + 1)
                { top = Math.Max(top, t); }
                else
                {
                    columns.Add((x, z, dx, dz, bottom, top));
                    (bottom, top) = (b, t);
                }
            }
            // Adds the last open span.
            columns.Add((x, z, dx, dz, bottom, top));
        }

        // Columns by cell and facing, for finding a wall's neighbours.
        var result = new List<Waterfall>();
        // Each column joins at most one wall.
        var used = new bool[columns.Count];
        // A cell can hold several columns when a gap split its spans.
        var byAxis = new Dictionary<(int X, int Z, int Dx, int Dz), List<int>>();
        for (int i = 0; i < columns.Count; i++)
        {
            var col = columns[i];
            if (!byAxis.TryGetValue((col.X, col.Z, col.Dx, col.Dz), out var list))
            { byAxis[(col.X, col.Z, col.Dx, col.Dz)] = list = new List<int>(); }
            list.Add(i);
        }

        // Grow each wall from an unused column along its line both ways: a
        // neighbour one cell further with the same facing, whose height
        // overlaps the starting column's, joins the wall.
        for (int start = 0; start < columns.Count; start++)
        {
            // Columns under 3 blocks never start a wall but can still join one.
            if (used[start] || columns[start].Top - columns[start].Bottom + 1 < 3)
            { continue; }
            var col = columns[start];
            // faces pointing along x make walls running along z, and back
            var along = col.Dx != 0 ? col.Z : col.X;
            // Neighbours are tested against the starting column's span, not the grown low/high.
            var (first, last, low, high) = (along, along, col.Bottom, col.Top);
            used[start] = true;
            foreach (var sign in new[] { -1, 1 })
            {
                int a = along + sign;
                while (true)
                {
                    int wallX = col.Dx == 0 ? a : col.X;
                    int wallZ = col.Dx == 0 ? col.Z : a;
                    if (!byAxis.TryGetValue((wallX, wallZ, col.Dx, col.Dz), out var at))
                    { break; }
                    // Takes the first unused overlapping column in index order; -1 when there is
                    // none.
                    int nextIndex = at.FirstOrDefault(j => !used[j]
                        && columns[j].Bottom <= col.Top && columns[j].Top >= col.Bottom, -1);
                    if (nextIndex < 0)
                    { break; }
                    used[nextIndex] = true;
                    var next = columns[nextIndex];
                    first = Math.Min(first, a);
                    last = Math.Max(last, a);
                    low = Math.Min(low, next.Bottom);
                    high = Math.Max(high, next.Top);
                    a += sign;
                }
            }

            int h = high - low + 1;
            // A wall one cell wide is dropped however tall it is.
            if (h < LeastHeight || last == first)
            { continue; }
            // Each block counts as 0.5 in the output units.
            float u = 0.5f;
            // With first 3 and last 6 the cells span 3 to 7, so the centre is 5 * 0.5 = 2.5.
            float centre = (first + last + 1) * 0.5f * u;
            // This assumes one of Dx or Dz is ±1 and the other 0: Dx = 1 puts the plane at X + 1,
            // Dx = -1 at X.
            float across = (col.Dx != 0 ? col.X : col.Z) + 0.5f
                + 0.5f * (col.Dx + col.Dz);
            Vector3 middle;
            if (col.Dx == 0)
            {
                middle = new Vector3(
                    centre,
                    low * u,
                    across * u);
            }
            else
            {
                middle = new Vector3(
                    across * u,
                    low * u,
                    centre);
            }
            // Four cells give 4 * 0.5 * 0.5 = 1, half the wall's span of 2.
            float width = (last - first + 1) * 0.5f * u;
            float midH = h * u;
            result.Add(new Waterfall(
                middle, new Vector2(col.Dx, col.Dz), width, midH));
        }
        return result;
    }
}
