using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Brarato.Client;

/// <summary>A creature drawn as one rounded surface along the length of its body. Each ring gives the centre of a section and how
/// wide and how tall the body is there.</summary>
static class CreatureMesh
{
    public readonly record struct Ring(Vector3 Centre, float HalfWidth, float HalfHeight)
    {
        public Ring(float x, float y, float z, float halfWidth, float halfHeight) : this(new Vector3(x, y, z), halfWidth, halfHeight) { }
    }

    /// <summary>One smooth surface through the rings, in the order they are given, with ends rounded off where asked rather than cut
    /// squarely across. Each ring is an ellipse laid across the direction the spine runs at it, so the same rings give a back, a belly,
    /// a head or a limb by being different sizes.</summary>
    public static ArrayMesh Tube(IReadOnlyList<Ring> rings, int sides = 14, int between = 4, bool roundStart = true, bool roundEnd = true)
    {
        // Needs at least two rings, because each cap reads the ring next to its end. Smoothing
        // comes first, so the caps grow from the smoothed ends.
        var rs = Smooth(rings, between);
        // Cap yields rings going outward from the end. Reversed, they run from the tip inward,
        // which keeps every ring in spine order.
        if (roundStart) rs.InsertRange(0, Cap(rs[0], rs[1]).Reverse());
        if (roundEnd) rs.AddRange(Cap(rs[^1], rs[^2]));

        var tangents = new Vector3[rs.Count];
        // Each tangent comes from the ring before and the ring after. The first and last rings use
        // themselves as the missing neighbour.
        for (var i = 0; i < rs.Count; i++) tangents[i] = (rs[Math.Min(rs.Count - 1, i + 1)].Centre - rs[Math.Max(0, i - 1)].Centre).Normalized();

        // the frame starts from up, or from forward where the spine starts out nearly straight up
        var up = Math.Abs(tangents[0].Y) > 0.9f ? new Vector3(0, 0, -1) : Vector3.Up;
        var across = up.Cross(tangents[0]).Normalized();

        var positions = new List<Vector3>();
        var normals = new List<Vector3>();
        var uv = new List<Vector2>();
        var v = 0f;
        for (var i = 0; i < rs.Count; i++)
        {
            var ring = rs[i];
            var t = tangents[i];

            // the frame is turned as little as it needs to be from ring to ring, so the seam of the tube runs lengthways
            // rather than wandering
            across = (across - t * across.Dot(t)).Normalized();
            var down = t.Cross(across);
            // v is the distance along the spine, so the texture stretches with length rather than
            // with the number of rings.
            if (i > 0) v += ring.Centre.DistanceTo(rs[i - 1].Centre);

            // The floor keeps the normal below from dividing by zero.
            var halfWidth = Math.Max(ring.HalfWidth, 1e-4f);
            var halfHeight = Math.Max(ring.HalfHeight, 1e-4f);

            // the circumference of the ellipse, so the texture keeps its size around it
            var circumference =
                Mathf.Pi * (3 * (halfWidth + halfHeight) - Mathf.Sqrt((3 * halfWidth + halfHeight) * (halfWidth + 3 * halfHeight)));

            // sides + 1 vertices per ring: the last sits on the first, so the seam gets u =
            // circumference instead of wrapping back to 0.
            for (var s = 0; s <= sides; s++)
            {
                var angle = Mathf.Tau * s / sides;
                var offsetWide = Mathf.Cos(angle);
                var offsetTall = Mathf.Sin(angle);
                positions.Add(ring.Centre + across * offsetWide * halfWidth + down * offsetTall * halfHeight);
                // Dividing by the half-sizes gives the true ellipse normal. On a ring twice as
                // wide as tall, the normal leans toward the flatter top and bottom.
                normals.Add((across * offsetWide / halfWidth + down * offsetTall / halfHeight).Normalized());
                // u runs from 0 to the circumference. For a circle of half-size 1, that is π(6 −
                // √16) = 2π ≈ 6.28.
                uv.Add(new Vector2(circumference * s / sides, v));
            }
        }

        var indices = new List<int>();
        // The extra column is the duplicated seam vertex.
        var columns = sides + 1;

        // which way round is outward is the first quad's face normal against the vertex normal there, read rather than assumed
        var faceOut = false;
        for (var r = 0; r + 1 < rs.Count; r++)
        {
            var start = positions[r * columns];
            var toNext = positions[(r + 1) * columns] - start;
            var toSide = positions[r * columns + 1] - start;
            var faceNormal = toNext.Cross(toSide);
            // Quads that have collapsed to nothing are skipped. If every quad has collapsed,
            // faceOut stays false.
            if (faceNormal.LengthSquared() > 1e-12f) { faceOut = faceNormal.Dot(normals[r * columns]) > 0f; break; }
        }

        for (var r = 0; r + 1 < rs.Count; r++)
        {
            for (var s = 0; s < sides; s++)
            {
                var here = r * columns + s;
                var below = (r + 1) * columns + s;
                var belowSide = (r + 1) * columns + s + 1;
                var side = r * columns + s + 1;
                // Both orders give the same two triangles per quad; only the winding differs, so
                // the front faces point outward.
                if (faceOut) indices.AddRange([here, side, below, below, side, belowSide]);
                else indices.AddRange([here, below, side, below, belowSide, side]);
            }
        }

        var table = new Godot.Collections.Array();
        // Resized to Max so every slot exists; the slots not set below stay empty.
        table.Resize((int)Mesh.ArrayType.Max);
        table[(int)Mesh.ArrayType.Vertex] = positions.ToArray();
        table[(int)Mesh.ArrayType.Normal] = normals.ToArray();
        table[(int)Mesh.ArrayType.TexUV] = uv.ToArray();
        table[(int)Mesh.ArrayType.Index] = indices.ToArray();
        var mesh = new ArrayMesh();
        EngineMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, table);
        return mesh;
    }

    /// <summary>A Catmull-Rom curve through the rings given, so a bent or tapering part does not show an edge at each ring, with the
    /// number of rings between consecutive given ones set by what the caller asked.</summary>
    static List<Ring> Smooth(IReadOnlyList<Ring> rings, int between)
    {
        var result = new List<Ring>();
        // Each span gives between + 1 rings, from t = 0 up to but not including 1, so no ring is
        // repeated. Three rings with between 4 give 2 × 5 + 1 = 11.
        for (var i = 0; i + 1 < rings.Count; i++)
        {
            var a = rings[Math.Max(0, i - 1)];
            var b = rings[i];
            var c = rings[i + 1];
            // At the ends, the first and last rings stand in for the neighbours they lack.
            var d = rings[Math.Min(rings.Count - 1, i + 2)];
            for (var k = 0; k <= between; k++)
            {
                var t = (float)k / (between + 1);
                result.Add(new Ring(
                    CatmullRom(a.Centre, b.Centre, c.Centre, d.Centre, t),
                    Math.Max(1e-3f, CatmullRom(a.HalfWidth, b.HalfWidth, c.HalfWidth, d.HalfWidth, t)),
                    Math.Max(1e-3f, CatmullRom(a.HalfHeight, b.HalfHeight, c.HalfHeight, d.HalfHeight, t))));
            }
        }

        // The last given ring is added as it is.
        result.Add(rings[^1]);
        return result;
    }

    /// <summary>Rings shrinking past the last one, so the end of a body or a limb rounds off instead of being cut off
    /// squarely across.</summary>
    static IEnumerable<Ring> Cap(Ring end, Ring before)
    {
        var outward = (end.Centre - before.Centre).Normalized();
        // The cap reaches 0.9 of the smaller half-size. An end 0.2 wide and 0.1 tall gives depth
        // 0.09, with rings at 0.036, 0.0675, 0.0855 and 0.09 along, down to 2% of the size.
        var depth = Math.Min(end.HalfWidth, end.HalfHeight) * 0.9f;
        foreach (var (along, shrink) in new[] { (0.4f, 0.92f), (0.75f, 0.66f), (0.95f, 0.3f), (1f, 0.02f) })
        {
            yield return new Ring(end.Centre + outward * depth * along, end.HalfWidth * shrink, end.HalfHeight * shrink);
        }
    }

    static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t) => new(
        CatmullRom(p0.X, p1.X, p2.X, p3.X, t),
        CatmullRom(p0.Y, p1.Y, p2.Y, p3.Y, t),
        CatmullRom(p0.Z, p1.Z, p2.Z, p3.Z, t));

    /// <summary>
    /// Uniform Catmull-Rom. It gives p1 at t = 0 and p2 at t = 1, so the curve passes through every
    /// given ring.
    /// </summary>
    static float CatmullRom(float p0, float p1, float p2, float p3, float t) => 0.5f * (2 * p1
        + (p2 - p0) * t
        + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t * t
        + (3 * p1 - p0 - 3 * p2 + p3) * t * t * t);
}
