// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

public static partial class Geometry3D
{
    public static Variant SegmentIntersectsTriangle(Vector3 from, Vector3 to, Vector3 a, Vector3 b, Vector3 c) =>
        SegmentHit(from, to, a, b, c) is { } point ? (Variant)point : new Variant();

    // Where the segment from → to meets the triangle abc (either face), or null when it misses.
    static Vector3? SegmentHit(Vector3 from, Vector3 to, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 way = to - from;
        Vector3 edge1 = b - a, edge2 = c - a;
        Vector3 p = way.Cross(edge2);
        float det = edge1.Dot(p);
        if (Math.Abs(det) < 1e-10f) return null;
        float inv = 1f / det;
        Vector3 s = from - a;
        float u = s.Dot(p) * inv;
        if (u < 0 || u > 1) return null;
        Vector3 q = s.Cross(edge1);
        float v = way.Dot(q) * inv;
        if (v < 0 || u + v > 1) return null;
        float t = edge2.Dot(q) * inv;
        if (t < 0 || t > 1) return null;
        return from + way * t;
    }
}
