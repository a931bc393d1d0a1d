// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>
/// Builds one mesh surface vertex by vertex: each AddVertex takes the normal, colour and UVs set
/// before it. Vertices are kept unindexed, as the triangles (or lines) they make.
/// </summary>
public partial class SurfaceTool : RefCounted
{
    private struct Vertex
    {
        public Vector3 Position;
        public Vector3? Normal;
        public Color? Color;
        public Vector2? UV;
        public Vector2? UV2;
        public float[]? Tangent;
    }

    private readonly List<Vertex> _vertices = new();
    private Mesh.PrimitiveType _primitive = Mesh.PrimitiveType.Triangles;
    private bool _begun;
    private Vector3? _normal;
    private Color? _color;
    private Vector2? _uv;
    private Vector2? _uv2;

    public SurfaceTool() { }

    public void Begin(Mesh.PrimitiveType primitive)
    {
        _vertices.Clear();
        _primitive = primitive;
        _begun = true;
        _normal = null;
        _color = null;
        _uv = null;
        _uv2 = null;
    }

    public void SetNormal(Vector3 normal) => _normal = normal;
    public void SetColor(Color color) => _color = color;
    public void SetUV(Vector2 uV) => _uv = uV;
    public void SetUV2(Vector2 uV2) => _uv2 = uV2;

    public void AddVertex(Vector3 vertex)
    {
        if (!_begun) { GD.PushError("SurfaceTool.AddVertex before Begin."); return; }
        _vertices.Add(new Vertex { Position = vertex, Normal = _normal, Color = _color, UV = _uv, UV2 = _uv2 });
    }

    /// <summary>Replaces the contents with the vertices of surface arrays (taken in index order).</summary>
    public void CreateFromArrays(Collections.Array arrays, Mesh.PrimitiveType primitiveType = Mesh.PrimitiveType.Triangles)
    {
        Begin(primitiveType);
        Append(arrays, Transform3D.Identity);
    }

    /// <summary>Adds a surface of another mesh, moved by <paramref name="transform"/>.</summary>
    public void AppendFrom(Mesh existing, int surface, Transform3D transform)
    {
        // When nothing has begun, this stub starts a triangle surface whatever the appended
        // surface's primitive is. Godot instead takes the primitive type of the appended surface
        // while its tool is still empty, so appended lines or points are read as triangles here.
        if (!_begun) Begin(Mesh.PrimitiveType.Triangles);
        if (existing == null || surface < 0 || surface >= existing.GetSurfaceCount())
        {
            GD.PushError($"SurfaceTool.AppendFrom: the mesh has no surface {surface}.");
            return;
        }
        Append(existing.SurfaceGetArrays(surface), transform);
    }

    private void Append(Collections.Array arrays, Transform3D transform)
    {
        var positions = Mesh.Vertices(arrays);
        T[]? Of<T>(Mesh.ArrayType type) => arrays.Count > (int)type && arrays[(int)type].Obj is T[] a && a.Length == positions.Length ? a : null;
        var normals = Of<Vector3>(Mesh.ArrayType.Normal);
        var colors = Of<Color>(Mesh.ArrayType.Color);
        var uvs = Of<Vector2>(Mesh.ArrayType.TexUV);
        var uv2s = Of<Vector2>(Mesh.ArrayType.TexUV2);
        var tangents = arrays.Count > (int)Mesh.ArrayType.Tangent && arrays[(int)Mesh.ArrayType.Tangent].Obj is float[] t && t.Length == positions.Length * 4 ? t : null;
        var order = arrays.Count > (int)Mesh.ArrayType.Index && arrays[(int)Mesh.ArrayType.Index].Obj is int[] idx ? idx : Enumerable.Range(0, positions.Length).ToArray();
        var normalBasis = transform.Basis.Inverse().Transposed();
        foreach (int i in order)
        {
            float[]? tangent = null;
            if (tangents != null)
            {
                var dir = (transform.Basis * new Vector3(tangents[i * 4], tangents[i * 4 + 1], tangents[i * 4 + 2])).Normalized();
                tangent = new[] { dir.X, dir.Y, dir.Z, tangents[i * 4 + 3] };
            }
            _vertices.Add(new Vertex
            {
                Position = transform * positions[i],
                Normal = normals != null ? (normalBasis * normals[i]).Normalized() : null,
                Color = colors?[i],
                UV = uvs?[i],
                UV2 = uv2s?[i],
                Tangent = tangent,
            });
        }
    }

    /// <summary>Gives each triangle's vertices the normal of their triangle, averaged where triangles share a position.</summary>
    public void GenerateNormals(bool flip = false)
    {
        if (_primitive != Mesh.PrimitiveType.Triangles) { GD.PushError("GenerateNormals needs triangles."); return; }
        var sums = new System.Collections.Generic.Dictionary<Vector3, Vector3>();
        for (int i = 0; i + 2 < _vertices.Count; i += 3)
        {
            var a = _vertices[i].Position;
            var n = (_vertices[i + 2].Position - a).Cross(_vertices[i + 1].Position - a);
            if (flip) n = -n;
            for (int k = 0; k < 3; k++)
                sums[_vertices[i + k].Position] = sums.GetValueOrDefault(_vertices[i + k].Position) + n;
        }
        for (int i = 0; i < _vertices.Count; i++)
        {
            var v = _vertices[i];
            v.Normal = sums.TryGetValue(v.Position, out var n) ? n.Normalized() : Vector3.Up;
            _vertices[i] = v;
        }
    }

    /// <summary>Works out each vertex's tangent from its triangle's UVs; needs normals and UVs.</summary>
    public void GenerateTangents()
    {
        if (_primitive != Mesh.PrimitiveType.Triangles || _vertices.Any(v => v.Normal == null || v.UV == null))
        {
            GD.PushError("GenerateTangents needs triangles with normals and UVs.");
            return;
        }
        // Each triangle's three vertices get a tangent from that triangle alone, not averaged with
        // triangles that share a position. Godot generates tangents with MikkTSpace instead. A
        // degenerate UV mapping (det near zero) gives a zero direction, which is replaced by an
        // axis crossed with the normal.
        for (int i = 0; i + 2 < _vertices.Count; i += 3)
        {
            Vector3 p0 = _vertices[i].Position, e1 = _vertices[i + 1].Position - p0, e2 = _vertices[i + 2].Position - p0;
            Vector2 w0 = _vertices[i].UV!.Value, d1 = _vertices[i + 1].UV!.Value - w0, d2 = _vertices[i + 2].UV!.Value - w0;
            float det = d1.X * d2.Y - d2.X * d1.Y;
            float r = Math.Abs(det) < 1e-12f ? 0 : 1f / det;
            var sdir = (e1 * d2.Y - e2 * d1.Y) * r;
            var tdir = (e2 * d1.X - e1 * d2.X) * r;
            for (int k = 0; k < 3; k++)
            {
                var v = _vertices[i + k];
                var n = v.Normal!.Value;
                var t = sdir - n * n.Dot(sdir);
                t = t.LengthSquared() < 1e-12f ? (Math.Abs(n.Y) < 0.99f ? Vector3.Up.Cross(n) : Vector3.Right.Cross(n)).Normalized() : t.Normalized();
                float w = n.Cross(t).Dot(tdir) < 0 ? -1f : 1f;
                v.Tangent = new[] { t.X, t.Y, t.Z, w };
                _vertices[i + k] = v;
            }
        }
    }

    /// <summary>The surface as mesh arrays: vertices, and each attribute every vertex has.</summary>
    public Collections.Array CommitToArrays()
    {
        var arrays = new Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        if (_vertices.Count == 0) return arrays;
        arrays[(int)Mesh.ArrayType.Vertex] = _vertices.Select(v => v.Position).ToArray();
        if (_vertices.All(v => v.Normal != null)) arrays[(int)Mesh.ArrayType.Normal] = _vertices.Select(v => v.Normal!.Value).ToArray();
        if (_vertices.All(v => v.Tangent != null)) arrays[(int)Mesh.ArrayType.Tangent] = _vertices.SelectMany(v => v.Tangent!).ToArray();
        if (_vertices.All(v => v.Color != null)) arrays[(int)Mesh.ArrayType.Color] = _vertices.Select(v => v.Color!.Value).ToArray();
        if (_vertices.All(v => v.UV != null)) arrays[(int)Mesh.ArrayType.TexUV] = _vertices.Select(v => v.UV!.Value).ToArray();
        if (_vertices.All(v => v.UV2 != null)) arrays[(int)Mesh.ArrayType.TexUV2] = _vertices.Select(v => v.UV2!.Value).ToArray();
        return arrays;
    }

    /// <summary>Adds the surface to <paramref name="existing"/> (or a new mesh) and returns that mesh; an empty surface adds nothing.</summary>
    public ArrayMesh Commit(ArrayMesh existing = default, ulong flags = 0)
    {
        var mesh = existing ?? new ArrayMesh();
        if (_vertices.Count > 0) mesh.AddSurfaceFromArrays(_primitive, CommitToArrays(), flags: (Mesh.ArrayFormat)(long)flags);
        return mesh;
    }
}
