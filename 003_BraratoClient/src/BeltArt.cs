using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Godot;

namespace Brarato.Client;

/// A conveyor belt's mesh, cut into slices along its travel.
///
/// No mesh is duplicated. The slices are read off one instance of the belt record, copied
/// into each of 24 MultiMeshes, and every piece of the belt is placed into its slice's
/// MultiMesh whenever the belt has moved.
public sealed class BeltArt
{
    private const int Slices = 24;

    /// What the distance to the camera has to exceed for the next copy down to be used.
    private static readonly float[] Ranges = { 3.2f, 9.5f };

    private readonly MultiMeshInstance3D[] _slices;

    /// A belt's meshes per copy per slice (copy 0 is it as built), cut once and
    /// shared between every belt in the world.
    private static readonly Dictionary<string, Mesh[][]> Cut = new();

    private readonly int _pieces;
    private readonly float _pieceM;
    private readonly Mesh[][] _meshes;
    private readonly Vector3 _side;
    private readonly float _wide;
    /// <summary>
    /// -1 matches no copy, so the first eye always assigns meshes.
    /// </summary>
    private int _copy = -1;
    /// NaN rather than -1: an arc's travel can genuinely be negative (its authored frame
    /// path runs the other way), and -1 would skip its first placement.
    private double _placedAt = double.NaN;

    private BeltArt(Mesh[][] meshes, int pieces, float pieceM, Vector3 side, float wide, Node3D root)
    {
        _meshes = meshes; _pieces = pieces; _pieceM = pieceM; _side = side; _wide = wide;
        _slices = new MultiMeshInstance3D[Slices];
        for (var j = 0; j < Slices; j++)
        {
            // Godot rejects format changes once InstanceCount is above zero. The initializer sets
            // members in order, so UseCustomData must come before InstanceCount.
            _slices[j] = new MultiMeshInstance3D
            {
                Multimesh = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                    UseCustomData = true,
                    Mesh = meshes[0][j],
                    InstanceCount = pieces,
                },
            };
            root.AddChild(_slices[j]);
        }
    }

    /// axle is in world space; its sign is chosen so that it points to the belt's side
    /// relative to the path's start.
    public static BeltArt Build(bool cleated, Brarato.Core.Mechanisms.BeltPath path, Vector3 axle, float width, Node3D root)
    {
        var meshes = Meshes(cleated ? "belt_cleated" : "belt_plain");
        if (meshes is null) return null;
        var travel = (float)path.LengthM;
        // Rounding keeps the pieces near one metre, with at least one. Dividing the travel by the
        // count tiles the path exactly: 7.4 m gives 7 pieces of about 1.057 m.
        var pieces = Math.Max(1, (int)MathF.Round(travel));
        var side = axle;
        if (axle.Cross(ToGodot(path.NormalAt(0))).Dot(-ToGodot(path.DirectionAt(0))) < 0) side = -side;
        return new BeltArt(meshes, pieces, travel / pieces, side, width / 0.5f, root);
    }

    public void Place(Brarato.Core.Mechanisms.BeltPath path, double travelled, Vector3? eye)
    {
        if (eye is { } actual)
        {
            var box = _slices[0].GetAabb();
            foreach (var slice in _slices.Skip(1)) box = box.Merge(slice.GetAabb());
            var d = actual.Clamp(box.Position, box.End).DistanceTo(actual);
            // Copy 0 is used under 3.2, copy 1 under 9.5, and copy 2 beyond that. Math.Min falls
            // back to the last copy a belt has.
            var copy = d < Ranges[0] ? 0 : d < Ranges[1] ? 1 : 2;
            if (copy != _copy)
            {
                _copy = copy;
                for (var j = 0; j < Slices; j++)
                    _slices[j].Multimesh.Mesh = _meshes[Math.Min(copy, _meshes.Length - 1)][j];
            }
        }
        // The copy switch above still runs when the belt hasn't moved. NaN never compares equal,
        // so the first call always places.
        if (travelled == _placedAt) return;
        _placedAt = travelled;

        var len = path.LengthM;
        for (var j = 0; j < Slices; j++)
        {
            var mm = _slices[j].Multimesh;
            for (var k = 0; k < _pieces; k++)
            {
                // The second "+ len" and "% len" wrap negative arc positions, because C#'s % keeps
                // the dividend's sign. For example, with len 10, -3 % 10 is -3, and (-3 + 10) % 10
                // gives 7. Piece k's slice j starts j/24 of a piece past the piece's own start.
                var s0 = (((k + j / (double)Slices) * _pieceM + travelled) % len + len) % len;
                var s1 = (s0 + _pieceM / Slices) % len;
                var q0 = ToGodot(path.PointAt(s0));
                var q1 = ToGodot(path.PointAt(s1));
                // The normal is read midway along the slice, not at its start.
                var half = (s0 + _pieceM / Slices / 2) % len;
                var normal = ToGodot(path.NormalAt(half));
                // Each slice mesh spans z from -1/24 to 0. Scaling z by -(q1 - q0) * 24 lands z =
                // 0 on q0 and z = -1/24 on q1. A width of 1.0 doubles the mesh's x.
                var basis = new Basis(_side * _wide, normal, -(q1 - q0) * Slices);
                mm.SetInstanceTransform(k, new Transform3D(basis, q0));
                // The custom data carries the turn across the piece, its length and the slice count.
                var direction = ToGodot(path.DirectionAt(s0));
                var turn = ToGodot(path.DirectionAt(s1));
                // The clamp keeps a dot product that rounding pushed past ±1 from turning Acos
                // into NaN.
                var angle = Mathf.Acos(Mathf.Clamp(direction.Dot(turn), -1, 1))
                            * ((turn - direction).Dot(normal) < 0 ? 1 : -1);
                mm.SetInstanceCustomData(k, new Color(angle, (q1 - q0).Length(), Slices, 0));
            }
        }
    }

    public static IEnumerable<string> Check() => new[] { "belt_plain", "belt_cleated" }
        .Select(name => Meshes(name) is not { } cut
            ? name + " slices: DIDN'T CUT"
            : $"{name} slices: " + string.Join(" | ", cut.Select(copy => string.Join(" ", copy.Select(
                slice => Enumerable.Range(0, slice.GetSurfaceCount()).Sum(
                    s => ((ArrayMesh)slice).SurfaceGetArrayLen(s) / 3))))));

    private static Mesh[][] Meshes(string name)
    {
        // A failed cut is stored as null too, so it is not retried and Build keeps returning null.
        if (Cut.TryGetValue(name, out var meshes)) return meshes;
        meshes = null;
        var scene = ItemArt.Instantiate(name, true);
        if (scene is not null)
        {
            var belt = ItemArt.Part(scene, "Belt");
            if (belt is not null) meshes = ItemArt.Copies(belt).Select(SliceUp).ToArray();
            scene.Free();
        }
        Cut[name] = meshes;
        return meshes;
    }

    /// <summary>Cut every copy at the segment boundaries, so a slice only draws its own.</summary>
    private static Mesh[] SliceUp(MeshInstance3D copy)
    {
        var slices = Enumerable.Range(0, Slices).Select(_ => new ArrayMesh()).ToArray();
        var mesh = copy.Mesh;
        for (var s = 0; s < mesh.GetSurfaceCount(); s++)
        {
            var arrays = mesh.SurfaceGetArrays(s);
            var vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            var normals = arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
            var tangents = arrays[(int)Mesh.ArrayType.Tangent].AsFloat32Array();
            var uvs = arrays[(int)Mesh.ArrayType.TexUV].AsVector2Array();
            var colours = arrays[(int)Mesh.ArrayType.Color].AsColorArray();
            Corner At(int at) => new(vertices[at],
                normals.Length == vertices.Length ? normals[at] : Vector3.Up,
                tangents.Length == vertices.Length * 4
                    ? new Vector4(tangents[at * 4], tangents[at * 4 + 1], tangents[at * 4 + 2], tangents[at * 4 + 3])
                    : new Vector4(1, 0, 0, 1),
                uvs.Length == vertices.Length ? uvs[at] : Vector2.Zero,
                colours.Length == vertices.Length ? colours[at] : Colors.White);

            var indices = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
            // With no index array, the vertices are read as consecutive triangles.
            if (indices.Length == 0) indices = Enumerable.Range(0, vertices.Length).ToArray();
            var cut = Enumerable.Range(0, Slices).Select(_ => new List<Corner>()).ToArray();
            for (var i = 0; i + 2 < indices.Length; i += 3)
            {
                var triangle = new List<Corner> { At(indices[i]), At(indices[i + 1]), At(indices[i + 2]) };
                // The path runs in -z: slice j holds what lies between z = -(j+1)/24 and -j/24.
                var hi = Math.Clamp((int)MathF.Floor(-triangle.Max(c => c.At.Z) * Slices), 0, Slices - 1);
                var lo = Math.Clamp((int)MathF.Floor(-triangle.Min(c => c.At.Z) * Slices), 0, Slices - 1);
                for (var j = hi; j <= lo; j++)
                {
                    // The end slices take unbounded planes, so geometry past either end of the
                    // belt is kept rather than dropped.
                    var low = j == Slices - 1 ? float.NegativeInfinity : -(j + 1) / (float)Slices;
                    var high = j == 0 ? float.PositiveInfinity : -j / (float)Slices;
                    var clipped = Clip(Clip(triangle, low, keepAbove: true), high, keepAbove: false);
                    // A clipped triangle stays convex, so fanning from its first corner covers it.
                    for (var n = 1; n + 1 < clipped.Count; n++)
                        cut[j].AddRange(new[] { clipped[0], clipped[n], clipped[n + 1] });
                }
            }
            var material = ItemArt.Bent(copy.GetSurfaceOverrideMaterial(s) ?? mesh.SurfaceGetMaterial(s));
            for (var j = 0; j < Slices; j++)
            {
                // Empty slices get no surface, so the material goes on the surface just added.
                if (cut[j].Count == 0) continue;
                // Shift slice j back so that every slice starts at the same place.
                var shift = new Vector3(0, 0, j / (float)Slices);
                var surface = new Godot.Collections.Array();
                surface.Resize((int)Mesh.ArrayType.Max);
                surface[(int)Mesh.ArrayType.Vertex] = cut[j].Select(c => c.At + shift).ToArray();
                surface[(int)Mesh.ArrayType.Normal] = cut[j].Select(c => c.Normal).ToArray();
                surface[(int)Mesh.ArrayType.Tangent] = cut[j].SelectMany(
                    c => new[] { c.Tangent.X, c.Tangent.Y, c.Tangent.Z, c.Tangent.W }).ToArray();
                surface[(int)Mesh.ArrayType.TexUV] = cut[j].Select(c => c.Uv).ToArray();
                // Colours are written only if the source had them. Absent normals, tangents and
                // UVs get the defaults from At.
                if (colours.Length == vertices.Length) surface[(int)Mesh.ArrayType.Color] = cut[j].Select(c => c.Colour).ToArray();
                EngineMeshes.AddSurface(slices[j], Mesh.PrimitiveType.Triangles, surface, 0);
                slices[j].SurfaceSetMaterial(slices[j].GetSurfaceCount() - 1, material);
            }
        }
        return slices;
    }

    /// <summary>Sutherland-Hodgman clip of a polygon against a plane of constant z; an
    /// infinite bound keeps the polygon as it is.</summary>
    private static List<Corner> Clip(List<Corner> polygon, float bound, bool keepAbove)
    {
        if (float.IsInfinity(bound)) return polygon;
        var kept = new List<Corner>();
        for (var i = 0; i < polygon.Count; i++)
        {
            var here = polygon[i];
            var next = polygon[(i + 1) % polygon.Count];
            // A corner lying on the plane counts as inside for both slices on either side.
            var (a, b) = keepAbove ? (here.At.Z >= bound, next.At.Z >= bound) : (here.At.Z <= bound, next.At.Z <= bound);
            if (a) kept.Add(here);
            if (a == b) continue;
            // This runs only when a and b differ, so the two z values differ and the divisor is
            // never zero.
            var f = (bound - here.At.Z) / (next.At.Z - here.At.Z);
            kept.Add(new Corner(here.At.Lerp(next.At, f), here.Normal.Lerp(next.Normal, f).Normalized(),
                here.Tangent.Lerp(next.Tangent, f), here.Uv.Lerp(next.Uv, f), here.Colour.Lerp(next.Colour, f)));
        }
        return kept;
    }

    private static Vector3 ToGodot(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

    private readonly record struct Corner(Vector3 At, Vector3 Normal, Vector4 Tangent, Vector2 Uv, Color Colour);
}
