// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>Geometry in surfaces, each with its arrays (indexed by ArrayType) and a material. A bare mesh has none.</summary>
public partial class Mesh : Resource
{
    public enum ArrayType
    {
        Vertex = 0, Normal = 1, Tangent = 2, Color = 3, TexUV = 4, TexUV2 = 5,
        Custom0 = 6, Custom1 = 7, Custom2 = 8, Custom3 = 9, Bones = 10, Weights = 11, Index = 12, Max = 13,
    }

    public enum PrimitiveType { Points = 0, Lines = 1, LineStrip = 2, Triangles = 3, TriangleStrip = 4 }

    [Flags]
    public enum ArrayFormat : long
    {
        FormatVertex = 1, FormatNormal = 2, FormatTangent = 4, FormatColor = 8, FormatTexUV = 16, FormatTexUV2 = 32,
        FormatCustom0 = 64, FormatCustom1 = 128, FormatCustom2 = 256, FormatCustom3 = 512,
        FormatBones = 1024, FormatWeights = 2048, FormatIndex = 4096,
        FormatCustomBase = 13, FormatCustom0Shift = 13, FormatCustom1Shift = 16, FormatCustom2Shift = 19, FormatCustom3Shift = 22,
        FlagUse2DVertices = 33554432, FlagUseDynamicUpdate = 67108864, FlagUse8BoneWeights = 134217728,
    }

    public enum ArrayCustomFormat { Rgba8Unorm = 0, Rgba8Snorm = 1, RgHalf = 2, RgbaHalf = 3, RFloat = 4, RgFloat = 5, RgbFloat = 6, RgbaFloat = 7 }

    public virtual int GetSurfaceCount() => 0;
    public virtual Collections.Array SurfaceGetArrays(int surfIdx) => new();
    public virtual Material SurfaceGetMaterial(int surfIdx) => null;
    public virtual void SurfaceSetMaterial(int surfIdx, Material material) { }
    public virtual Aabb GetAabb() => new();

    /// <summary>The triangles of all triangle surfaces, three vertices each.</summary>
    public Vector3[] GetFaces()
    {
        var faces = new List<Vector3>();
        for (int s = 0; s < GetSurfaceCount(); s++)
            if (SurfacePrimitive(s) == PrimitiveType.Triangles) faces.AddRange(Triangles(SurfaceGetArrays(s)));
        return faces.ToArray();
    }

    internal virtual PrimitiveType SurfacePrimitive(int surfIdx) => PrimitiveType.Triangles;

    /// <summary>The vertices of surface arrays taken in index order (or as they come without indices).</summary>
    internal static IEnumerable<Vector3> Triangles(Collections.Array arrays)
    {
        var verts = Vertices(arrays);
        var index = arrays.Count > (int)ArrayType.Index && arrays[(int)ArrayType.Index].Obj is int[] idx ? idx : null;
        if (index == null) return verts;
        return index.Select(i => verts[i]);
    }

    internal static Vector3[] Vertices(Collections.Array arrays) =>
        arrays.Count > 0 && arrays[(int)ArrayType.Vertex].Obj is Vector3[] v ? v : System.Array.Empty<Vector3>();

    internal static Aabb Bounds(IEnumerable<Vector3> points)
    {
        bool any = false;
        var box = new Aabb();
        foreach (var p in points)
        {
            box = any ? box.Expand(p) : new Aabb(p, Vector3.Zero);
            any = true;
        }
        return box;
    }
}

/// <summary>A mesh built from arrays, keeping each surface's arrays, primitive, material and name.</summary>
public partial class ArrayMesh : Mesh
{
    private sealed class Surface
    {
        public PrimitiveType Primitive;
        public Collections.Array Arrays = new();
        public Material? Material;
        public string Name = string.Empty;
        public ArrayFormat Format;
    }

    private readonly List<Surface> _surfaces = new();

    public ArrayMesh() { }

    public Aabb CustomAabb { get; set; }

    /// <summary>
    /// The blendShapes and lods arguments are never stored or used here. Godot keeps blend shape
    /// arrays and LOD index arrays with the surface.
    /// </summary>
    public void AddSurfaceFromArrays(PrimitiveType primitive, Collections.Array arrays, Collections.Array<Collections.Array> blendShapes = default,
        Collections.Dictionary lods = default, ArrayFormat flags = 0)
    {
        if (arrays.Count != (int)ArrayType.Max || Vertices(arrays).Length == 0)
        {
            GD.PushError($"AddSurfaceFromArrays needs {(int)ArrayType.Max} arrays with the vertex array set.");
            return;
        }
        var format = flags;
        for (int i = 0; i < (int)ArrayType.Max; i++)
            if (arrays[i].VariantType != Variant.Type.Nil) format |= (ArrayFormat)(1L << i);
        _surfaces.Add(new Surface { Primitive = primitive, Arrays = arrays.Duplicate(), Format = format });
    }

    public void ClearSurfaces() => _surfaces.Clear();

    public override int GetSurfaceCount() => _surfaces.Count;
    public override Collections.Array SurfaceGetArrays(int surfIdx) => Get(surfIdx)?.Arrays.Duplicate() ?? new Collections.Array();
    public override Material SurfaceGetMaterial(int surfIdx) => Get(surfIdx)?.Material;

    public override void SurfaceSetMaterial(int surfIdx, Material material)
    {
        if (Get(surfIdx) is { } s) s.Material = material;
    }

    public int SurfaceGetArrayLen(int surfIdx) => Get(surfIdx) is { } s ? Vertices(s.Arrays).Length : 0;

    public int SurfaceGetArrayIndexLen(int surfIdx) =>
        Get(surfIdx) is { } s && s.Arrays[(int)ArrayType.Index].Obj is int[] idx ? idx.Length : 0;

    /// <summary>
    /// An out-of-range index returns Triangles here, after the error from Get. Godot returns
    /// PRIMITIVE_MAX instead.
    /// </summary>
    public PrimitiveType SurfaceGetPrimitiveType(int surfIdx) => Get(surfIdx)?.Primitive ?? PrimitiveType.Triangles;
    public ArrayFormat SurfaceGetFormat(int surfIdx) => Get(surfIdx)?.Format ?? 0;
    public string SurfaceGetName(int surfIdx) => Get(surfIdx)?.Name ?? string.Empty;

    public void SurfaceSetName(int surfIdx, string name)
    {
        if (Get(surfIdx) is { } s) s.Name = name;
    }

    internal override PrimitiveType SurfacePrimitive(int surfIdx) => SurfaceGetPrimitiveType(surfIdx);

    public override Aabb GetAabb() => CustomAabb != default ? CustomAabb : Bounds(_surfaces.SelectMany(s => Vertices(s.Arrays)));

    public override Resource Duplicate(bool subresources = false)
    {
        var copy = new ArrayMesh { CustomAabb = CustomAabb, ResourceName = ResourceName };
        foreach (var s in _surfaces)
            copy._surfaces.Add(new Surface { Primitive = s.Primitive, Arrays = s.Arrays.Duplicate(), Material = subresources ? s.Material?.Duplicate(true) as Material : s.Material, Name = s.Name, Format = s.Format });
        return copy;
    }

    private Surface? Get(int surfIdx)
    {
        if (surfIdx >= 0 && surfIdx < _surfaces.Count) return _surfaces[surfIdx];
        GD.PushError($"Surface {surfIdx} is out of range ({_surfaces.Count} surfaces).");
        return null;
    }
}

/// <summary>A mesh built vertex by vertex between SurfaceBegin and SurfaceEnd.</summary>
public partial class ImmediateMesh : Mesh
{
    private readonly ArrayMesh _built = new();
    private PrimitiveType _primitive;
    private Material? _material;
    private List<Vector3>? _vertices;
    private List<Vector3> _normals = new();
    private List<Color> _colors = new();
    private List<Vector2> _uvs = new();
    private List<float> _tangents = new();
    private Vector3? _normal;
    private Color? _color;
    private Vector2? _uv;
    private Plane? _tangent;

    public ImmediateMesh() { }

    public void SurfaceBegin(PrimitiveType primitive, Material material = default)
    {
        _primitive = primitive;
        _material = material;
        _vertices = new();
        _normals = new();
        _colors = new();
        _uvs = new();
        _tangents = new();
        _normal = null;
        _color = null;
        _uv = null;
        _tangent = null;
    }

    public void SurfaceSetNormal(Vector3 normal) => _normal = normal;
    public void SurfaceSetColor(Color color) => _color = color;
    public void SurfaceSetUV(Vector2 uV) => _uv = uV;
    public void SurfaceSetTangent(Plane tangent) => _tangent = tangent;

    /// <summary>Adds a vertex carrying the normal, colour, UV and tangent set last.</summary>
    public void SurfaceAddVertex(Vector3 vertex)
    {
        if (_vertices == null) { GD.PushError("SurfaceAddVertex outside SurfaceBegin/SurfaceEnd."); return; }
        _vertices.Add(vertex);
        if (_normal is { } n) _normals.Add(n);
        if (_color is { } c) _colors.Add(c);
        if (_uv is { } uv) _uvs.Add(uv);
        if (_tangent is { } t) _tangents.AddRange(new[] { t.Normal.X, t.Normal.Y, t.Normal.Z, t.D });
    }

    public void SurfaceEnd()
    {
        if (_vertices == null) { GD.PushError("SurfaceEnd without SurfaceBegin."); return; }
        // An empty surface is dropped without a message here. Godot's SurfaceEnd reports an error
        // when no vertex was added.
        if (_vertices.Count > 0)
        {
            var arrays = new Collections.Array();
            arrays.Resize((int)ArrayType.Max);
            arrays[(int)ArrayType.Vertex] = _vertices.ToArray();
            if (_normals.Count == _vertices.Count) arrays[(int)ArrayType.Normal] = _normals.ToArray();
            if (_colors.Count == _vertices.Count) arrays[(int)ArrayType.Color] = _colors.ToArray();
            if (_uvs.Count == _vertices.Count) arrays[(int)ArrayType.TexUV] = _uvs.ToArray();
            if (_tangents.Count == _vertices.Count * 4) arrays[(int)ArrayType.Tangent] = _tangents.ToArray();
            _built.AddSurfaceFromArrays(_primitive, arrays);
            _built.SurfaceSetMaterial(_built.GetSurfaceCount() - 1, _material);
        }
        _vertices = null;
    }

    public void ClearSurfaces()
    {
        _built.ClearSurfaces();
        _vertices = null;
    }

    public override int GetSurfaceCount() => _built.GetSurfaceCount();
    public override Collections.Array SurfaceGetArrays(int surfIdx) => _built.SurfaceGetArrays(surfIdx);
    public override Material SurfaceGetMaterial(int surfIdx) => _built.SurfaceGetMaterial(surfIdx);
    public override void SurfaceSetMaterial(int surfIdx, Material material) => _built.SurfaceSetMaterial(surfIdx, material);
    public override Aabb GetAabb() => _built.GetAabb();
    internal override PrimitiveType SurfacePrimitive(int surfIdx) => _built.SurfaceGetPrimitiveType(surfIdx);
}

/// <summary>A mesh as imported from a scene file, surface by surface.</summary>
public partial class ImporterMesh : Resource
{
    private readonly ArrayMesh _mesh = new();

    public int GetSurfaceCount() => _mesh.GetSurfaceCount();
    public Collections.Array GetSurfaceArrays(int surfaceIdx) => _mesh.SurfaceGetArrays(surfaceIdx);
    public Material GetSurfaceMaterial(int surfaceIdx) => _mesh.SurfaceGetMaterial(surfaceIdx);
}

/// <summary>Many copies of one mesh, each with its transform, colour and custom data.</summary>
public partial class MultiMesh : Resource
{
    public enum TransformFormatEnum { Transform2D = 0, Transform3D = 1 }

    private Transform3D[] _transforms = System.Array.Empty<Transform3D>();
    private Color[] _colors = System.Array.Empty<Color>();
    private Color[] _custom = System.Array.Empty<Color>();
    private int _visible = -1;

    public MultiMesh() { }

    public Mesh Mesh { get; set; }
    public TransformFormatEnum TransformFormat { get; set; } = TransformFormatEnum.Transform2D;
    public bool UseColors { get; set; }
    public bool UseCustomData { get; set; }

    /// <summary>The number of instances; changing it resets every instance.</summary>
    public int InstanceCount
    {
        get => _transforms.Length;
        set
        {
            int n = Math.Max(0, value);
            _transforms = Enumerable.Repeat(Transform3D.Identity, n).ToArray();
            _colors = Enumerable.Repeat(new Color(1, 1, 1), n).ToArray();
            _custom = new Color[n];
        }
    }

    /// <summary>How many instances are drawn; -1 draws them all.</summary>
    public int VisibleInstanceCount
    {
        get => _visible;
        // Out-of-range values are clamped to -1..InstanceCount here. Godot reports an error and
        // leaves the count unchanged.
        set => _visible = Math.Clamp(value, -1, _transforms.Length);
    }

    public void SetInstanceTransform(int instance, Transform3D transform)
    {
        if (Check(instance)) _transforms[instance] = transform;
    }

    public Transform3D GetInstanceTransform(int instance) => Check(instance) ? _transforms[instance] : Transform3D.Identity;

    public void SetInstanceColor(int instance, Color color)
    {
        if (Check(instance)) _colors[instance] = color;
    }

    public void SetInstanceCustomData(int instance, Color customData)
    {
        if (Check(instance)) _custom[instance] = customData;
    }

    /// <summary>
    /// The transform always takes 12 floats here, whatever TransformFormat is. Godot packs a
    /// Transform2D instance into 8 floats, so 2D buffers have a different length and layout in
    /// Godot.
    /// </summary>
    private int Stride => 12 + (UseColors ? 4 : 0) + (UseCustomData ? 4 : 0);

    /// <summary>
    /// All instances as floats: per instance the transform's three rows (basis row and origin
    /// component each), then the colour and the custom data when used.
    /// </summary>
    public float[] Buffer
    {
        get
        {
            var buffer = new float[_transforms.Length * Stride];
            for (int i = 0; i < _transforms.Length; i++)
            {
                int at = i * Stride;
                var t = _transforms[i];
                for (int row = 0; row < 3; row++)
                {
                    var r = new Vector3(t.Basis.X[row], t.Basis.Y[row], t.Basis.Z[row]);
                    buffer[at++] = r.X;
                    buffer[at++] = r.Y;
                    buffer[at++] = r.Z;
                    buffer[at++] = t.Origin[row];
                }
                if (UseColors) Put(buffer, ref at, _colors[i]);
                if (UseCustomData) Put(buffer, ref at, _custom[i]);
            }
            return buffer;
        }
        set
        {
            if (value.Length != _transforms.Length * Stride)
            {
                GD.PushError($"MultiMesh buffer has {value.Length} floats, {_transforms.Length} instances need {_transforms.Length * Stride}.");
                return;
            }
            for (int i = 0; i < _transforms.Length; i++)
            {
                int at = i * Stride;
                var rows = new Vector3[3];
                var origin = new Vector3();
                for (int row = 0; row < 3; row++)
                {
                    rows[row] = new Vector3(value[at], value[at + 1], value[at + 2]);
                    origin[row] = value[at + 3];
                    at += 4;
                }
                _transforms[i] = new Transform3D(new Basis(
                    new Vector3(rows[0].X, rows[1].X, rows[2].X),
                    new Vector3(rows[0].Y, rows[1].Y, rows[2].Y),
                    new Vector3(rows[0].Z, rows[1].Z, rows[2].Z)), origin);
                if (UseColors) _colors[i] = Take(value, ref at);
                if (UseCustomData) _custom[i] = Take(value, ref at);
            }
        }
    }

    private static void Put(float[] b, ref int at, Color c)
    {
        b[at++] = c.R;
        b[at++] = c.G;
        b[at++] = c.B;
        b[at++] = c.A;
    }

    private static Color Take(float[] b, ref int at)
    {
        var c = new Color(b[at], b[at + 1], b[at + 2], b[at + 3]);
        at += 4;
        return c;
    }

    private bool Check(int instance)
    {
        if (instance >= 0 && instance < _transforms.Length) return true;
        GD.PushError($"Instance {instance} is out of range ({_transforms.Length} instances).");
        return false;
    }
}
