using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core.World;

namespace Brarato.Client;

/// <summary>Builds a mesh out of simple shapes, with one surface per material.</summary>
internal sealed class ModelKit
{
    /// <summary>The transform applied to every shape added through here.</summary>
    public Transform3D Frame { get; set; } = Transform3D.Identity;
    /// <summary>One surface per material.</summary>
    private readonly List<(Material Material, Surface Surface)> _surfaces = [];

    /// <summary>
    /// The turn is in degrees, applied in YXZ order by Place.
    /// </summary>
    public void Box(Material material, Vector3 size, Vector3 centre, Vector3 turn = default)
        => Add(material, new BoxMesh { Size = size }, Place(centre, turn));

    /// <summary>A rectangular column of the bottom size tapering to the top size over the
    /// heights between <paramref name="from"/> and <paramref name="to"/>, at the given
    /// plan offset, optionally closed at both ends.</summary>
    public void Taper(Material material, Vector2 bottom, Vector2 top,
                      float from, float to, float x = 0f, float z = 0f, bool ends = true)
    {
        // Eight corners: bottom ring then top ring.
        var b = bottom / 2f;
        var tp = top / 2f;
        Vector3[] corner =
        [
            new(x - b.X, from, z - b.Y), new(x + b.X, from, z - b.Y),
            new(x + b.X, from, z + b.Y), new(x - b.X, from, z + b.Y),
            new(x - tp.X, to, z - tp.Y), new(x + tp.X, to, z - tp.Y),
            new(x + tp.X, to, z + tp.Y), new(x - tp.X, to, z + tp.Y),
        ];
        // Winding per face is settled against the column's centre below, so each
        // entry only names the corners of one quad.
        var faces = new List<(int, int, int, int)>
        {   // the four walls
            (3, 2, 6, 7), (1, 0, 4, 5), (2, 1, 5, 6), (0, 3, 7, 4),
        };
        // The top cap and then the bottom cap, added only when ends are wanted.
        if (ends) { faces.Add((7, 6, 5, 4)); faces.Add((0, 1, 2, 3)); }
        // The column's centre after framing. Each face is turned to point away from it, and this
        // works because the column is convex.
        var outward = Frame * new Vector3(x, (from + to) / 2f, z);
        var surface = SurfaceFor(material);
        foreach (var (p, q, r, s) in faces)
        {
            var a = Frame * corner[p]; var b2 = Frame * corner[q];
            var c = Frame * corner[r]; var d = Frame * corner[s];
            var centre = (a + b2 + c + d) / 4f - outward;
            var winding = b2 - a;
            winding = winding.Cross(c - a);
            // If the corner winding's cross product points away from the centre, swapping b and d
            // reverses it. Afterwards the cross product always points inward, and its negation,
            // passed as the normal, points outward.
            if (winding.Dot(centre) > 0f) (b2, d) = (d, b2);
            // Recomputed because b2 may just have been swapped.
            winding = b2 - a;
            winding = winding.Cross(c - a);
            surface.Quad(a, b2, c, d, -winding.Normalized());
        }
    }

    public void Cylinder(Material material, float radius, float height, Vector3 centre,
                         Vector3 turn = default, float? topRadius = default, int sides = 12,
                         Vector3? scale = default)
        => Add(material, new CylinderMesh
        {
            BottomRadius = radius, TopRadius = topRadius ?? radius,
            Height = height, RadialSegments = sides, Rings = 1
        }, Place(centre, turn, scale));

    /// <summary>A cylinder along the straight line from one point to another: for shafts,
    /// props and bars whose ends are below or above their block, which a position and a
    /// turn cannot say without doing the angle arithmetic by hand.</summary>
    public void Rod(Material material, Vector3 from, Vector3 to, float radius, int sides = 8,
                    float? toRadius = default)
    {
        var along = to - from;
        var length = along.Length();
        // A rod with no length adds nothing, and this also avoids dividing by zero just below.
        if (length < 1e-5f) return;
        var axis = along / length;
        // Any axis perpendicular to the rod, for the other two of the basis.
        var across = (Mathf.Abs(axis.Y) > 0.9f ? Vector3.Right : Vector3.Up).Cross(axis);
        var side = across.Normalized();
        // The cylinder's own Y is mapped onto the rod. For a rod from (0,0,0) to (0,2,0), side is
        // (0,0,1), the third axis is (-1,0,0), the length is 2 and the centre is (0,1,0). The
        // bottom radius sits at from and toRadius at to.
        var basis = new Basis(side, axis, side.Cross(axis));
        var shape = new CylinderMesh
        {
            BottomRadius = radius, TopRadius = toRadius ?? radius,
            Height = length, RadialSegments = sides, Rings = 1
        };
        Add(material, shape, new Transform3D(basis, (from + to) / 2f));
    }

    public void Sphere(Material material, float radius, Vector3 centre,
                       Vector3? scale = default, Vector3 turn = default, int segments = 10)
        => Add(material, new SphereMesh
        {
            Radius = radius, Height = radius * 2f,
            RadialSegments = segments, Rings = System.Math.Max(3, segments / 2)
        }, Place(centre, turn, scale));

    /// <summary>A ring standing sideways, e.g. a lamp-guard.</summary>
    public void Ring(Material material, float radius, float thickness, Vector3 centre,
                     Vector3 turn = default, int segments = 16)
        => Add(material, new TorusMesh
        {
            InnerRadius = radius - thickness / 2f, OuterRadius = radius + thickness / 2f,
            Rings = segments, RingSegments = 6
        }, Place(centre, turn));

    /// <summary>A tube following a path.</summary>
    public void Pipe(Material material, IReadOnlyList<Vector3> path, float radius,
                     int sides = 8, bool roundEnds = false)
        => Add(material, CreatureMesh.Tube(
            [.. path.Select(p => new CreatureMesh.Ring(p, radius, radius))], sides, 3, roundEnds, roundEnds),
            Transform3D.Identity);

    /// <summary>A row of rivets evenly spaced from one point to another.</summary>
    public void Rivets(Material material, Vector3 from, Vector3 to, int count, float radius = 0.007f)
    {
        for (int i = 0; i < count; i++)
        {
            // A single rivet goes at the midpoint, which avoids dividing by count - 1 = 0. A count
            // of zero or less adds nothing.
            var along = count == 1 ? 0.5f : (float)i / (count - 1);
            Sphere(material, radius, from.Lerp(to, along), segments: 6);
        }
    }

    /// <summary>A flat ring of rivets around a centre.</summary>
    public void RivetRing(Material material, Vector3 centre, float radius, int count, float size = 0.007f)
    {
        for (int i = 0; i < count; i++)
        {
            // Four rivets fall at 0°, 90°, 180° and 270° in the XZ plane.
            var angle = (float)(Mathf.Tau * i / count);
            Sphere(material, size, centre + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius),
                   segments: 6);
        }
    }

    /// <summary>A flat round-topped arch standing on its foot.</summary>
    public void Arch(Material material, float width, float height, Vector3 foot, float thickness = 0.004f)
    {
        var half = width / 2f;
        // The legs are never less than 0.001 tall, even when the arch is no taller than half its
        // width. Width 0.2 and height 0.3 give legs of 0.2, with the half-disc reaching 0.3.
        var legs = System.Math.Max(0.001f, height - half);
        Box(material, new Vector3(width, legs, thickness), foot + new Vector3(0f, legs / 2f, 0f));
        Add(material, new CylinderMesh
        {
            BottomRadius = half, TopRadius = half,
            Height = thickness, RadialSegments = 16, Rings = 1
        }, Place(foot + new Vector3(0f, legs, 0f), new Vector3(90f, 0f, 0f)));
    }

    /// <summary>The finished mesh, or null when nothing was added.</summary>
    public ArrayMesh? Build()
    {
        if (_surfaces.Count == 0) return null;
        var mesh = new ArrayMesh();
        foreach (var (material, surface) in _surfaces)
        {
            var arrays = new Godot.Collections.Array();
            // Every slot must exist, and the ones not filled stay empty.
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = surface.Vertices.ToArray();
            arrays[(int)Mesh.ArrayType.Normal] = surface.Normals.ToArray();
            arrays[(int)Mesh.ArrayType.TexUV] = surface.Uvs.ToArray();
            arrays[(int)Mesh.ArrayType.Index] = surface.Indices.ToArray();
            EngineMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, arrays, 0);
            // Surfaces are added in the order of the list, so the newest index is the one that
            // needs this material.
            mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, material);
        }
        return mesh;
    }

    private Transform3D Place(Vector3 centre, Vector3 turn, Vector3? scale = default)
    {
        var basis = Basis.FromEuler(turn * Mathf.DegToRad(1f), EulerOrder.Yxz);
        // The scale is applied before the rotation.
        return new Transform3D(basis * Basis.FromScale(scale ?? Vector3.One), centre);
    }

    private void Add(Material material, Mesh shape, Transform3D place)
    {
        var transform = Frame * place;
        // Normals go through the inverse-transpose so they stay perpendicular under non-uniform
        // scale.
        var normalBasis = transform.Basis.Inverse().Transposed();
        var surface = SurfaceFor(material);
        for (int s = 0; s < shape.GetSurfaceCount(); s++)
        {
            var arrays = shape.SurfaceGetArrays(s);
            var vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            var normals = arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
            // A shape without UVs gets zeros, keeping the four arrays the same length.
            Vector2[] uvs = arrays[(int)Mesh.ArrayType.TexUV].VariantType == Variant.Type.Nil
                ? []
                : arrays[(int)Mesh.ArrayType.TexUV].AsVector2Array();
            // An unindexed shape is treated as consecutive triangles over its own vertices.
            int[] indices = arrays[(int)Mesh.ArrayType.Index].VariantType == Variant.Type.Nil
                ? Enumerable.Range(0, vertices.Length).ToArray()
                : arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
            // Many shapes share one surface, so their indices are offset past the vertices already
            // there.
            var start = surface.Vertices.Count;
            for (int v = 0; v < vertices.Length; v++)
            {
                surface.Vertices.Add(transform * vertices[v]);
                surface.Normals.Add((normalBasis * normals[v]).Normalized());
                surface.Uvs.Add(v < uvs.Length ? uvs[v] : Vector2.Zero);
            }
            foreach (var index in indices) surface.Indices.Add(start + index);
        }
    }

    private Surface SurfaceFor(Material material)
    {
        foreach (var (known, surface) in _surfaces)
        {
            // Materials match by reference, so two separate instances with equal settings get
            // separate surfaces.
            if (ReferenceEquals(known, material)) return surface;
        }
        var added = new Surface();
        _surfaces.Add((material, added));
        return added;
    }

    private sealed class Surface
    {
        public List<Vector3> Vertices { get; } = [];
        public List<Vector3> Normals { get; } = [];
        public List<Vector2> Uvs { get; } = [];
        public List<int> Indices { get; } = [];

        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
        {
            var start = Vertices.Count;
            foreach (var corner in new[] { a, b, c, d })
            {
                Vertices.Add(corner);
                Normals.Add(normal);
                Uvs.Add(Vector2.Zero);
            }
            // Two triangles, a-b-c and a-c-d. Each quad has its own four vertices, so its flat
            // normal is not blended with its neighbours'.
            Indices.AddRange([start, start + 1, start + 2, start, start + 2, start + 3]);
        }
    }
}
