// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>
/// A mesh of one shape with one surface, built from its properties when asked for: vertices,
/// normals, UVs and indices, front faces wound clockwise.
/// </summary>
public abstract partial class PrimitiveMesh : Mesh
{
    public Material Material { get; set; }

    public override int GetSurfaceCount() => 1;

    /// <summary>
    /// surfIdx is ignored, so any index builds the single surface. Godot reports an error for any
    /// index other than 0.
    /// </summary>
    public override Collections.Array SurfaceGetArrays(int surfIdx)
    {
        var shape = new Shape();
        Build(shape);
        return shape.Arrays();
    }

    public override Material SurfaceGetMaterial(int surfIdx) => Material;
    public override void SurfaceSetMaterial(int surfIdx, Material material) => Material = material;

    public override Aabb GetAabb()
    {
        var shape = new Shape();
        Build(shape);
        return Bounds(shape.Vertices);
    }

    private protected abstract void Build(Shape shape);

    /// <summary>The parts of a shape: each part's triangles are turned to face away from its inside point, and its normals are smoothed where its vertices meet.</summary>
    private protected sealed class Shape
    {
        public readonly List<Vector3> Vertices = new();
        private readonly List<Vector3> _normals = new();
        private readonly List<Vector2> _uvs = new();
        private readonly List<int> _indices = new();

        public void Part(IReadOnlyList<Vector3> points, IReadOnlyList<Vector2> uvs, IEnumerable<(int A, int B, int C)> triangles, Func<Vector3, Vector3> inside)
        {
            int start = Vertices.Count;
            var sums = new Vector3[points.Count];
            foreach (var (a, b, c) in triangles)
            {
                var n = (points[c] - points[a]).Cross(points[b] - points[a]);
                if (n.LengthSquared() < 1e-14f) continue;
                var centre = (points[a] + points[b] + points[c]) / 3f;
                var (second, third) = n.Dot(centre - inside(centre)) >= 0 ? (b, c) : (c, b);
                if (second != b) n = -n;
                _indices.AddRange(new[] { start + a, start + second, start + third });
                sums[a] += n;
                sums[b] += n;
                sums[c] += n;
            }
            var byPosition = new System.Collections.Generic.Dictionary<Vector3, Vector3>();
            for (int i = 0; i < points.Count; i++) byPosition[points[i]] = byPosition.GetValueOrDefault(points[i]) + sums[i];
            for (int i = 0; i < points.Count; i++)
            {
                Vertices.Add(points[i]);
                var n = byPosition[points[i]];
                _normals.Add(n.LengthSquared() > 0 ? n.Normalized() : Vector3.Up);
                _uvs.Add(uvs[i]);
            }
        }

        /// <summary>A flat quad from corner <paramref name="o"/> along <paramref name="u"/> and <paramref name="v"/>.</summary>
        public void Quad(Vector3 o, Vector3 u, Vector3 v, Vector3 inside) =>
            Part(new[] { o, o + u, o + u + v, o + v }, new[] { new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0), new Vector2(0, 0) },
                new[] { (0, 1, 2), (0, 2, 3) }, _ => inside);

        /// <summary>A surface turned about the Y axis: <paramref name="profile"/> gives (radius, y) rows from top to bottom.</summary>
        public void Lathe(IReadOnlyList<Vector2> profile, int segments, Func<Vector3, Vector3> inside)
        {
            segments = Math.Max(3, segments);
            var points = new List<Vector3>();
            var uvs = new List<Vector2>();
            for (int r = 0; r < profile.Count; r++)
            for (int s = 0; s <= segments; s++)
            {
                float angle = s * MathF.Tau / segments;
                points.Add(new Vector3(profile[r].X * MathF.Sin(angle), profile[r].Y, profile[r].X * MathF.Cos(angle)));
                uvs.Add(new Vector2(s / (float)segments, r / (float)Math.Max(1, profile.Count - 1)));
            }
            var triangles = new List<(int, int, int)>();
            int row = segments + 1;
            for (int r = 0; r + 1 < profile.Count; r++)
            for (int s = 0; s < segments; s++)
            {
                int a = r * row + s, b = a + 1, c = a + row, d = c + 1;
                triangles.Add((a, b, d));
                triangles.Add((a, d, c));
            }
            Part(points, uvs, triangles, inside);
        }

        /// <summary>A flat disc of <paramref name="radius"/> at height <paramref name="y"/>, facing up or down.</summary>
        public void Disc(float radius, float y, int segments, bool up)
        {
            if (radius <= 0) return;
            segments = Math.Max(3, segments);
            var points = new List<Vector3> { new(0, y, 0) };
            var uvs = new List<Vector2> { new(0.5f, 0.5f) };
            for (int s = 0; s <= segments; s++)
            {
                float angle = s * MathF.Tau / segments;
                points.Add(new Vector3(radius * MathF.Sin(angle), y, radius * MathF.Cos(angle)));
                uvs.Add(new Vector2(0.5f + 0.5f * MathF.Sin(angle), 0.5f + 0.5f * MathF.Cos(angle)));
            }
            var inside = new Vector3(0, up ? y - 1 : y + 1, 0);
            Part(points, uvs, Enumerable.Range(1, segments).Select(s => (0, s, s + 1)), _ => inside);
        }

        public Collections.Array Arrays()
        {
            var arrays = new Collections.Array();
            arrays.Resize((int)ArrayType.Max);
            if (Vertices.Count == 0) return arrays;
            arrays[(int)ArrayType.Vertex] = Vertices.ToArray();
            // Only the vertex, normal, UV and index arrays are filled here. Godot's primitive
            // meshes also fill the tangent array.
            arrays[(int)ArrayType.Normal] = _normals.ToArray();
            arrays[(int)ArrayType.TexUV] = _uvs.ToArray();
            arrays[(int)ArrayType.Index] = _indices.ToArray();
            return arrays;
        }
    }

    /// <summary>Rows of (radius, y) for an arc of a circle around (0, <paramref name="centreY"/>), from angle <paramref name="from"/> to <paramref name="to"/> (0 at the top).</summary>
    private protected static IEnumerable<Vector2> Arc(float radius, float centreY, float from, float to, int steps)
    {
        steps = Math.Max(1, steps);
        for (int i = 0; i <= steps; i++)
        {
            float a = from + (to - from) * i / steps;
            yield return new Vector2(radius * MathF.Sin(a), centreY + radius * MathF.Cos(a));
        }
    }

    private protected static Vector3 Axis(Vector3 p) => new(0, p.Y, 0);
}

public partial class BoxMesh : PrimitiveMesh
{
    public BoxMesh() { }
    public Vector3 Size { get; set; } = Vector3.One;

    private protected override void Build(Shape shape)
    {
        var h = Size / 2;
        var (x, y, z) = (new Vector3(Size.X, 0, 0), new Vector3(0, Size.Y, 0), new Vector3(0, 0, Size.Z));
        // Each face gets its own full 0..1 UV square here. Godot's BoxMesh lays the six faces out
        // in a 3 by 2 grid of the texture.
        shape.Quad(-h, x, y, Vector3.Zero);
        shape.Quad(-h + z, x, y, Vector3.Zero);
        shape.Quad(-h, z, y, Vector3.Zero);
        shape.Quad(-h + x, z, y, Vector3.Zero);
        shape.Quad(-h, x, z, Vector3.Zero);
        shape.Quad(-h + y, x, z, Vector3.Zero);
    }
}

public partial class SphereMesh : PrimitiveMesh
{
    public SphereMesh() { }
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 1f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 32;
    public bool IsHemisphere { get; set; }

    private protected override void Build(Shape shape)
    {
        float stretch = Radius <= 0 ? 1 : Height / 2 / Radius;
        var rows = Arc(Radius, 0, 0, IsHemisphere ? MathF.PI / 2 : MathF.PI, Rings + 1).Select(p => new Vector2(p.X, p.Y * stretch)).ToList();
        shape.Lathe(rows, RadialSegments, _ => new Vector3(0, IsHemisphere ? Height / 4 : 0, 0));
        if (IsHemisphere) shape.Disc(Radius, 0, RadialSegments, false);
    }

    public override Aabb GetAabb() => IsHemisphere
        ? new Aabb(new Vector3(-Radius, 0, -Radius), new Vector3(Radius * 2, Height / 2, Radius * 2))
        : new Aabb(new Vector3(-Radius, -Height / 2, -Radius), new Vector3(Radius * 2, Height, Radius * 2));
}

public partial class CylinderMesh : PrimitiveMesh
{
    public CylinderMesh() { }
    public float TopRadius { get; set; } = 0.5f;
    public float BottomRadius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 4;
    public bool CapTop { get; set; } = true;
    public bool CapBottom { get; set; } = true;

    private protected override void Build(Shape shape)
    {
        int steps = Math.Max(0, Rings) + 1;
        var rows = Enumerable.Range(0, steps + 1)
            .Select(i => new Vector2(Mathf.Lerp(TopRadius, BottomRadius, i / (float)steps), Height / 2 - Height * i / steps)).ToList();
        shape.Lathe(rows, RadialSegments, Axis);
        if (CapTop) shape.Disc(TopRadius, Height / 2, RadialSegments, true);
        if (CapBottom) shape.Disc(BottomRadius, -Height / 2, RadialSegments, false);
    }
}

public partial class CapsuleMesh : PrimitiveMesh
{
    public CapsuleMesh() { }
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 8;

    private protected override void Build(Shape shape)
    {
        float straight = Math.Max(0, Height / 2 - Radius);
        int steps = Math.Max(1, Rings / 2 + 1);
        var rows = Arc(Radius, straight, 0, MathF.PI / 2, steps).Concat(Arc(Radius, -straight, MathF.PI / 2, MathF.PI, steps)).ToList();
        shape.Lathe(rows, RadialSegments, p => new Vector3(0, Math.Clamp(p.Y, -straight, straight), 0));
    }
}

/// <summary>A flat rectangle in the XZ plane, facing up.</summary>
public partial class PlaneMesh : PrimitiveMesh
{
    public PlaneMesh() { }
    public Vector2 Size { get; set; } = new(2, 2);
    public Vector3 CenterOffset { get; set; }

    private protected override void Build(Shape shape)
    {
        var o = CenterOffset - new Vector3(Size.X / 2, 0, Size.Y / 2);
        shape.Quad(o, new Vector3(Size.X, 0, 0), new Vector3(0, 0, Size.Y), o + new Vector3(Size.X / 2, -1, Size.Y / 2));
    }
}

/// <summary>A flat rectangle in the XY plane, facing +Z.</summary>
public partial class QuadMesh : PlaneMesh
{
    public QuadMesh() => Size = Vector2.One;

    private protected override void Build(Shape shape)
    {
        var o = CenterOffset - new Vector3(Size.X / 2, Size.Y / 2, 0);
        shape.Quad(o, new Vector3(Size.X, 0, 0), new Vector3(0, Size.Y, 0), CenterOffset - Vector3.Back);
    }
}

/// <summary>A wedge: a triangle in XY with its apex at the top middle, drawn out along Z.</summary>
public partial class PrismMesh : PrimitiveMesh
{
    public PrismMesh() { }
    public Vector3 Size { get; set; } = Vector3.One;

    private protected override void Build(Shape shape)
    {
        var h = Size / 2;
        var points = new[]
        {
            new Vector3(-h.X, -h.Y, -h.Z), new Vector3(h.X, -h.Y, -h.Z), new Vector3(0, h.Y, -h.Z),
            new Vector3(-h.X, -h.Y, h.Z), new Vector3(h.X, -h.Y, h.Z), new Vector3(0, h.Y, h.Z),
        };
        var centre = new Vector3(0, -h.Y / 3, 0);
        void Face(params int[] corners) =>
            shape.Part(corners.Select(i => points[i]).ToList(), corners.Select((_, k) => new Vector2(k % 2, k / 2)).ToList(),
                Enumerable.Range(1, corners.Length - 2).Select(k => (0, k, k + 1)), _ => centre);
        Face(0, 1, 2);
        Face(3, 4, 5);
        Face(0, 1, 4, 3);
        Face(1, 2, 5, 4);
        Face(2, 0, 3, 5);
    }
}

/// <summary>A ring lying in the XZ plane.</summary>
public partial class TorusMesh : PrimitiveMesh
{
    public TorusMesh() { }
    public float InnerRadius { get; set; } = 0.5f;
    public float OuterRadius { get; set; } = 1f;
    public int Rings { get; set; } = 64;
    public int RingSegments { get; set; } = 32;

    private protected override void Build(Shape shape)
    {
        float tube = (OuterRadius - InnerRadius) / 2, middle = (OuterRadius + InnerRadius) / 2;
        var rows = Arc(tube, 0, 0, MathF.Tau, Math.Max(3, RingSegments)).Select(p => new Vector2(middle + p.X, p.Y)).ToList();
        shape.Lathe(rows, Rings, p =>
        {
            var flat = new Vector3(p.X, 0, p.Z);
            return flat.LengthSquared() > 0 ? flat.Normalized() * middle : Vector3.Zero;
        });
    }
}
