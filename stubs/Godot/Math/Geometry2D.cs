// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

public static partial class Geometry2D
{
    static float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    static float SignedArea(IReadOnlyList<Vector2> polygon)
    {
        float sum = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            Vector2 a = polygon[i], b = polygon[(i + 1) % polygon.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum * 0.5f;
    }

    static bool IsConvex(IReadOnlyList<Vector2> polygon)
    {
        int sign = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            float turn = Cross(polygon[i], polygon[(i + 1) % polygon.Count], polygon[(i + 2) % polygon.Count]);
            int s = Math.Sign(turn);
            if (s == 0) continue;
            if (sign != 0 && s != sign) return false;
            sign = s;
        }
        return true;
    }

    // Ear clipping: three indices per triangle, or none when the outline cannot be cut into triangles
    // (fewer than three points, no area, or edges that cross).
    public static int[] TriangulatePolygon(Vector2[] polygon)
    {
        int n = polygon.Length;
        if (n < 3) return [];
        float area = SignedArea(polygon);
        if (Math.Abs(area) < 1e-9f) return [];
        float orientation = Math.Sign(area);
        var left = Enumerable.Range(0, n).ToList();
        var triangles = new List<int>((n - 2) * 3);
        while (left.Count > 3)
        {
            bool cut = false;
            for (int i = 0; i < left.Count; i++)
            {
                int prev = left[(i + left.Count - 1) % left.Count], cur = left[i], next = left[(i + 1) % left.Count];
                Vector2 a = polygon[prev], b = polygon[cur], c = polygon[next];
                if (Cross(a, b, c) * orientation <= 0) continue;
                bool blocked = false;
                foreach (int other in left)
                {
                    if (other == prev || other == cur || other == next) continue;
                    Vector2 p = polygon[other];
                    if (p == a || p == b || p == c) continue;
                    if (Cross(a, b, p) * orientation >= 0 && Cross(b, c, p) * orientation >= 0 && Cross(c, a, p) * orientation >= 0)
                    {
                        blocked = true;
                        break;
                    }
                }
                if (blocked) continue;
                triangles.Add(prev);
                triangles.Add(cur);
                triangles.Add(next);
                left.RemoveAt(i);
                cut = true;
                break;
            }
            if (!cut) return [];
        }
        triangles.Add(left[0]);
        triangles.Add(left[1]);
        triangles.Add(left[2]);
        return [.. triangles];
    }

    // The parts of polygonA that lie inside polygonB, each a polygon of its own.
    public static Godot.Collections.Array<Vector2[]> IntersectPolygons(Vector2[] polygonA, Vector2[] polygonB) =>
        new(Intersect(polygonA, polygonB));

    static List<Vector2[]> Intersect(Vector2[] polygonA, Vector2[] polygonB)
    {
        var pieces = new List<Vector2[]>();
        if (polygonA.Length < 3 || polygonB.Length < 3) return pieces;
        if (IsConvex(polygonB)) AddPiece(pieces, Clip(polygonA, polygonB));
        else if (IsConvex(polygonA)) AddPiece(pieces, Clip(polygonB, polygonA));
        else
        {
            // When neither outline is convex, B is cut into triangles and each triangle is clipped
            // on its own, so one overlap region can come back as several adjacent pieces. Godot
            // returns each overlap region as a single polygon.
            int[] triangles = TriangulatePolygon(polygonB);
            for (int i = 0; i < triangles.Length; i += 3)
                AddPiece(pieces, Clip(polygonA, [polygonB[triangles[i]], polygonB[triangles[i + 1]], polygonB[triangles[i + 2]]]));
        }
        return pieces;
    }

    static void AddPiece(List<Vector2[]> pieces, Vector2[] piece)
    {
        if (piece.Length >= 3 && Math.Abs(SignedArea(piece)) > 1e-6f) pieces.Add(piece);
    }

    // Sutherland–Hodgman: cuts the subject by each edge of the convex clip polygon in turn.
    static Vector2[] Clip(Vector2[] subject, Vector2[] convex)
    {
        float orientation = Math.Sign(SignedArea(convex));
        if (orientation == 0) return [];
        var output = new List<Vector2>(subject);
        for (int e = 0; e < convex.Length && output.Count > 0; e++)
        {
            Vector2 edgeFrom = convex[e], edgeTo = convex[(e + 1) % convex.Length];
            var input = output;
            output = new List<Vector2>(input.Count + 2);
            for (int i = 0; i < input.Count; i++)
            {
                Vector2 current = input[i], previous = input[(i + input.Count - 1) % input.Count];
                float currentSide = Cross(edgeFrom, edgeTo, current) * orientation;
                float previousSide = Cross(edgeFrom, edgeTo, previous) * orientation;
                if (currentSide >= 0)
                {
                    if (previousSide < 0) output.Add(Crossing(previous, current, previousSide, currentSide));
                    output.Add(current);
                }
                else if (previousSide >= 0)
                    output.Add(Crossing(previous, current, previousSide, currentSide));
            }
        }
        return [.. output];
    }

    static Vector2 Crossing(Vector2 from, Vector2 to, float fromSide, float toSide) => from.Lerp(to, fromSide / (fromSide - toSide));
}
