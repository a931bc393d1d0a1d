using Godot;
using Brarato.Core.Display;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace Brarato.Client;
/// <summary> The meshes a chunk builds on a worker thread: one per surface, held as pooled
///     arrays, uploaded later on the main thread. </summary>
public sealed class GodotMeshes(
    PooledSurface solid, PooledSurface liquid, PooledSurface shaped, PooledSurface details, bool withDetails,
    ModelledBlock[] models, PooledSurface glass = null, CoverBuffers cover = null, TreeSurfaces trees = null)
{
    private PooledSurface _solid = solid, _liquid = liquid, _shaped = shaped, _details = details, _glass = glass;
    public bool WithDetails { get; } = withDetails;
    /// <summary> The loose bodies this chunk draws instances of. </summary>
    public ModelledBlock[] Models { get; } = models;
    /// <summary> This chunk's ground cover buffers, if any. </summary>
    public CoverBuffers Cover { get; } = cover;
    /// <summary> The trees in this chunk, if any. </summary>
    public TreeSurfaces Trees { get; } = trees;

    /// <summary> How many neighbouring chunks were still unloaded or empty when this mesh was
    ///     built. </summary>
    public int MissingNeighbours { get; set; }

    /// <summary> Carried over from the mesh build. See <see cref="ChunkMeshes.WideCrowns"/>. </summary>
    public bool WideCrowns { get; init; }

    /// <summary> Neighbouring chunks that may hold a crown reaching this one. </summary>
    public ChunkPos[] CrownLinks { get; init; } = [];

    /// <summary>
    /// After Upload the five surfaces are null, so a mesh still counts as non-empty only through
    /// Cover or Trees.
    /// </summary>
    public bool IsEmpty
        => _solid == null && _liquid == null && _shaped == null && _details == null && _glass == null && Cover == null && Trees == null;

    /// <summary> Package what a mesh build produced, moving each surface into pooled arrays. </summary>
    public static GodotMeshes From(
        ChunkMeshes meshes, bool withDetails, bool fullTrees = true, int treeDetail = 0)
        => new(
            PooledSurface.From(meshes.Solid), PooledSurface.From(meshes.Liquid),
            PooledSurface.From(meshes.Shaped), PooledSurface.From(meshes.Details), withDetails,
            meshes.Models.Count == 0 ? [] : [.. meshes.Models], PooledSurface.From(meshes.Glass),
            CoverBuffers.From(meshes.Cover), TreeSurfaces.From(meshes, fullTrees, treeDetail))
        {
            WideCrowns = meshes.WideCrowns,
            CrownLinks = meshes.CrownLinks.Count == 0 ? [] : [.. meshes.CrownLinks],
            Falls = meshes.Falls.Count == 0 ? [] : [.. meshes.Falls],
        };

    /// <summary> The water faces carried over from the mesh build. </summary>
    public FallFace[] Falls { get; init; } = [];

    /// <summary> Turn the buffers into GPU meshes and release the pooled backing. Returns
    ///     the five engine meshes, any of which may be null. </summary>
    public (ArrayMesh, ArrayMesh, ArrayMesh, ArrayMesh, ArrayMesh) Upload()
    {
        var solidMesh = _solid?.ToArrayMesh();
        var liquidMesh = _liquid?.ToArrayMesh();
        var shapedMesh = _shaped?.ToArrayMesh();
        var detailMesh = _details?.ToArrayMesh();
        var glassMesh = _glass?.ToArrayMesh();
        // Release only after all five meshes are built. Tree surfaces are not released here; they
        // are uploaded part by part through Trees.
        ReleaseSurfaces();
        return (solidMesh, liquidMesh, shapedMesh, detailMesh, glassMesh);
    }

    /// <summary> Return the pooled backing without building meshes, including the tree
    ///     surfaces. </summary>
    public void Release()
    {
        ReleaseSurfaces();
        // Unlike Upload, a discarded build also gives back its tree surfaces.
        Trees?.Release();
    }

    private void ReleaseSurfaces()
    {
        foreach (var surface in new[] { _solid, _liquid, _shaped, _details, _glass })
        {
            surface?.Release();
        }
        // Clearing the fields makes a later Release or Upload a no-op for these surfaces, instead
        // of handing the same arrays back twice.
        _solid = _liquid = _shaped = _details = _glass = null;
    }
}

/// <summary> A chunk's tree geometry: pooled surfaces for bark, leaves, loose geometry,
///     crystals and their shadow variants, plus per-instance buffers for sprays and
///     flat tree pictures. </summary>
public sealed class TreeSurfaces
{
    private PooledSurface _bark, _leaves, _natural, _crystals, _shadowNatural, _shadowFoliage;

    /// <summary> Floats per instance: three rows of the 3x4 transform, then a colour and a
    ///     custom vector. </summary>
    public const int Stride = 20;

    public TreeSurfaces(
        PooledSurface bark, PooledSurface leaves, PooledSurface natural, PooledSurface crystals,
        List<(int Variant, float[], int)> sprays, float[] pictures, int pictureCount,
        bool full, int count, int triangles, int detail = 0,
        List<(int Variant, float[], int)> shadowSprays = null,
        PooledSurface shadowNatural = null, PooledSurface shadowFoliage = null)
    {
        Detail = detail;
        _bark = bark; _leaves = leaves; _natural = natural; _crystals = crystals;
        _shadowNatural = shadowNatural; _shadowFoliage = shadowFoliage;
        // The shadow sprays default to an empty list, so callers can loop over them without a null
        // check.
        ShadowSprays = shadowSprays ?? [];
        Full = full; Count = count; Triangles = triangles;
        Sprays = sprays; Pictures = pictures; PictureCount = pictureCount;
    }

    /// <summary> How many tree pictures this chunk has (their buffer's length / Stride). </summary>
    public int PictureCount { get; }
    /// <summary> The tree-picture buffer: one instance per picture (Stride floats each). </summary>
    public float[] Pictures { get; }

    /// <summary> Which detail level these surfaces hold. </summary>
    public int Detail { get; }

    /// <summary> The shadow spray buffers, per variant. </summary>
    public List<(int Variant, float[] Buffer, int Count)> ShadowSprays { get; }

    public bool Full { get; }
    public int Count { get; }
    public int Triangles { get; }
    public List<(int, float[], int)> Sprays { get; }

    /// <summary> The chunk's trees as pooled surfaces and instance buffers; null when the
    ///     chunk has no tree geometry. </summary>
    public static TreeSurfaces From(ChunkMeshes meshes, bool full, int detail = 0)
    {
        // Null is returned only when these six sources are all empty. The shadow sources are not
        // checked here.
        if (meshes.Bark.IsEmpty && meshes.Foliage.IsEmpty && meshes.Natural.IsEmpty && meshes.Crystals.IsEmpty
            && meshes.Sprays.Count == 0 && meshes.Pictures.Count == 0)
        {
            return null;
        }
        var sprays = SprayBuffers(meshes.Sprays);
        float[] picturesBuffer = null;
        if (meshes.Pictures.Count > 0)
        {
            picturesBuffer = new float[meshes.Pictures.Count * Stride];
            for (int i = 0; i < meshes.Pictures.Count; i++)
            {
                var picture = meshes.Pictures[i];
                // The quad's size in metres, scaled by the tree's height over the
                // species' reference height.
                float vertical = Trees.PictureMetresOf(picture.Variant) * picture.Height
                    / Trees.ReferenceHeight(picture.Variant);
                float yaw = picture.Yaw;
                float c = MathF.Cos(yaw), s = MathF.Sin(yaw);
                // This is a uniform basis turned by yaw about the vertical axis. At yaw 0, x is
                // (vertical, 0, 0) and z is (0, 0, vertical).
                var x = new Vector3(c, 0f, -s) * vertical;
                var y = Vector3.UnitY * vertical;
                var z = new Vector3(s, 0f, c) * vertical;
                float topShare = Trees.PictureTopShare(picture.Variant);
                Put(picturesBuffer, i, x, y, z, picture.Foot, picture.Tint,
                    new Vector4(Trees.PictureCell(picture.Variant), topShare, 0f,
                        Trees.PictureFlatFromAbove(picture.Variant)));
            }
        }
        // This count of triangles goes to Triangles, while meshes.Trees goes to Count. Example:
        // 300 surface indices, two sprays whose models have 40 triangles each, and one picture
        // give 100 + 80 + 6 = 186.
        int count = (meshes.Bark.Indices.Count + meshes.Foliage.Indices.Count
            + meshes.Natural.Indices.Count + meshes.Crystals.Indices.Count) / 3
            + meshes.Sprays.Sum(s => ChunkMesher.SprayModels[s.Variant].Triangles) + meshes.Pictures.Count * 6;
        return new TreeSurfaces(
            PooledSurface.From(meshes.Bark),
            PooledSurface.From(meshes.Foliage),
            PooledSurface.From(meshes.Natural),
            PooledSurface.From(meshes.Crystals),
            sprays,
            picturesBuffer, meshes.Pictures.Count,
            full, meshes.Trees, count, detail,
            SprayBuffers(meshes.ShadowSprays),
            PooledSurface.From(meshes.ShadowNatural),
            PooledSurface.From(meshes.ShadowFoliage));
    }

    /// <summary> A list of spray meshes to their per-species Stride-float buffers (colour
    ///     and life go with each mesh). </summary>
    public static List<(int Variant, float[] Buffer, int Count)> SprayBuffers(
        List<ChunkMesher.SprayInstance> sprays)
    {
        var buffers = new List<(int, float[], int)>();
        // There is one buffer per variant, in ascending variant order, so a chunk's buffer order
        // is the same on every build.
        foreach (var part in sprays.GroupBy(s => s.Variant).OrderBy(g => g.Key))
        {
            var instances = part.ToList();
            var buffer = new float[instances.Count * Stride];
            for (int i = 0; i < instances.Count; i++)
            {
                var instance = instances[i];
                // The quaternion as a basis: three columns (its rows, as MultiMesh
                // transforms store them) times the uniform scale.
                var m = Matrix4x4.CreateFromQuaternion(instance.Rotation);
                var x = new Vector3(m.M11, m.M12, m.M13) * instance.Scale;
                var y = new Vector3(m.M21, m.M22, m.M23) * instance.Scale;
                var z = new Vector3(m.M31, m.M32, m.M33) * instance.Scale;
                Put(buffer, i, x, y, z, instance.Position, instance.Tint,
                    new Vector4(instance.Outward, instance.Sway));
            }
            // The instance count is stored next to the buffer. The buffer length is always Count *
            // Stride.
            buffers.Add((part.Key, buffer, instances.Count));
        }
        return buffers;
    }

    private static void Put(
        float[] buffer, int i, Vector3 x, Vector3 y, Vector3 z, Vector3 origin,
        Vector4 colour, Vector4 custom)
    {
        // Floats 0 to 11 form a row-major 3x4 transform, with basis columns x, y, z and the origin
        // as the fourth column. Floats 12 to 15 are the colour and 16 to 19 the custom vector. For
        // example, instance i = 2 fills floats 40 to 59.
        int at = i * Stride;
        (buffer[at + 0], buffer[at + 1], buffer[at + 2], buffer[at + 3]) = (x.X, y.X, z.X, origin.X);
        (buffer[at + 4], buffer[at + 5], buffer[at + 6], buffer[at + 7]) = (x.Y, y.Y, z.Y, origin.Y);
        (buffer[at + 8], buffer[at + 9], buffer[at + 10], buffer[at + 11]) = (x.Z, y.Z, z.Z, origin.Z);
        (buffer[at + 12], buffer[at + 13], buffer[at + 14], buffer[at + 15]) = (colour.X, colour.Y, colour.Z, colour.W);
        (buffer[at + 16], buffer[at + 17], buffer[at + 18], buffer[at + 19]) = (custom.X, custom.Y, custom.Z, custom.W);
    }

    public enum TreePart { Bark, Leaves, Natural, Crystals, ShadowNatural, ShadowFoliage }

    /// <summary> Whether this chunk holds a surface for the given tree part. </summary>
    public bool Has(TreePart part) => Surface(part) != null;

    /// <summary> One of this chunk's tree surfaces as the engine's mesh; the pooled
    ///     backing is released afterwards. </summary>
    public Godot.ArrayMesh Upload(TreePart part)
    {
        var surface = Surface(part);
        var mesh = surface?.ToArrayMesh();
        // Release right after the engine mesh is built. The field is cleared below, so Has turns
        // false and a later Release skips this part.
        surface?.Release();
        switch (part)
        {
            case TreePart.Bark: _bark = null; break;
            case TreePart.Leaves: _leaves = null; break;
            case TreePart.Natural: _natural = null; break;
            case TreePart.Crystals: _crystals = null; break;
            case TreePart.ShadowNatural: _shadowNatural = null; break;
            // Every value not listed, ShadowFoliage included, maps to _shadowFoliage, the same as
            // in Surface.
            default: _shadowFoliage = null; break;
        }
        return mesh;
    }

    /// <summary> Vertices in a part (to decide whether to upload it at all). </summary>
    public int Vertices(TreePart part) => Surface(part)?.Count ?? 0;

    private PooledSurface Surface(TreePart part) => part switch
    {
        TreePart.Bark => _bark,
        TreePart.Leaves => _leaves,
        TreePart.Natural => _natural,
        TreePart.Crystals => _crystals,
        TreePart.ShadowNatural => _shadowNatural,
        _ => _shadowFoliage,
    };

    /// <summary> Return the pooled arrays without building anything — for meshes built but
    ///     discarded. </summary>
    public void Release()
    {
        // Only the pooled surfaces go back. The spray and picture buffers are plain arrays and are
        // left as they are.
        _bark?.Release(); _leaves?.Release(); _natural?.Release(); _crystals?.Release();
        _shadowNatural?.Release(); _shadowFoliage?.Release();
        _bark = _leaves = _natural = _crystals = _shadowNatural = _shadowFoliage = null;
    }
}

/// <summary> Adds a surface to an ArrayMesh from prepared arrays, keeping the arrays alive
///     until the engine has copied them. </summary>
public static class EngineMeshes
{
    public static void AddSurface(ArrayMesh mesh, Mesh.PrimitiveType primitive, Godot.Collections.Array arrays, Mesh.ArrayFormat flags = 0)
    {
        // No blend shapes and no LODs.
        var blendShapes = new Godot.Collections.Array<Godot.Collections.Array>();
        var lods = new Godot.Collections.Dictionary();
        mesh.AddSurfaceFromArrays(primitive, arrays, blendShapes, lods, flags);
        GC.KeepAlive(blendShapes); GC.KeepAlive(arrays);
    }
}

/// <summary> A mesh surface assembled in pooled arrays (vertex attributes as System.Numerics
///     vectors): renting instead of allocating keeps the GC quiet. Whoever finishes with
///     a surface returns its backing exactly once. </summary>
public sealed class PooledSurface
{
    /// <summary>
    /// Fields start as empty arrays, and Release resets them the same way, so they are never null.
    /// _blends is the only exception.
    /// </summary>
    private Vector3[] _positions = [], _normals = [];
    private Vector4[] _colors = [];
    private Vector2[] _uvs = [], _extras = [];
    /// <summary> Per-vertex blend pair, sent as the Custom0 stream; null when the mesher
    ///     did not give one for every vertex. </summary>
    private Vector2[] _blends;
    private int[] _indices = [];
    private int _count, _indexCount;
    public int Count => _count;

    /// <summary> From the parallel lists a mesher fills — rented, owned by the caller until it
    ///     moves to whoever uploads; null when there is nothing to draw. </summary>
    public static PooledSurface From(MeshData data)
        => data.IsEmpty ? null : new()
        {
            _count = data.Positions.Count, _indexCount = data.Indices.Count,
            _positions = RentCopy(data.Positions), _normals = RentCopy(data.Normals),
            _colors = RentCopy(data.Colors), _uvs = RentCopy(data.Uvs), _extras = RentCopy(data.Extras),
            _blends = data.Blends.Count == data.Positions.Count ? RentCopy(data.Blends) : null,
            _indices = RentCopy(data.Indices),
        };

    public ArrayMesh ToArrayMesh()
    {
        // The engine copies the arrays while the surface is added, so the Godot array is not
        // needed once the mesh is built.
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        // Rented arrays can be longer than the data, and their tail may hold leftovers from
        // earlier users. Each stream is sliced to _count vertices so every stream has the same
        // length.
        arrays[(int)Mesh.ArrayType.Vertex] = Variant.CreateFrom(
            MemoryMarshal.Cast<Vector3, Godot.Vector3>(_positions.AsSpan(0, _count)));
        arrays[(int)Mesh.ArrayType.Normal] = Variant.CreateFrom(
            MemoryMarshal.Cast<Vector3, Godot.Vector3>(_normals.AsSpan(0, _count)));
        arrays[(int)Mesh.ArrayType.Color] = Variant.CreateFrom(
            MemoryMarshal.Cast<Vector4, Color>(_colors.AsSpan(0, _count)));
        arrays[(int)Mesh.ArrayType.TexUV] = Variant.CreateFrom(
            MemoryMarshal.Cast<Vector2, Godot.Vector2>(_uvs.AsSpan(0, _count)));
        arrays[(int)Mesh.ArrayType.TexUV2] = Variant.CreateFrom(
            MemoryMarshal.Cast<Vector2, Godot.Vector2>(_extras.AsSpan(0, _count)));
        arrays[(int)Mesh.ArrayType.Index] = Variant.CreateFrom(_indices.AsSpan(0, _indexCount));
        Mesh.ArrayFormat flags = 0;
        if (_blends != null)
        {
            arrays[(int)Mesh.ArrayType.Custom0] = Variant.CreateFrom(
                MemoryMarshal.Cast<Vector2, float>(_blends.AsSpan(0, _count)));
            // Custom0 carries two floats per vertex.
            flags = (Mesh.ArrayFormat)((long)Mesh.ArrayCustomFormat.RgFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift);
        }
        var mesh = new ArrayMesh();
        EngineMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, arrays, flags);
        return mesh;
    }

    internal static T[] RentCopy<T>(List<T> list)
    {
        // Rent at least one element, so every array handed back in Release came from the pool. The
        // pool may return a longer array than asked for, so every read below slices to _count or
        // _indexCount.
        var array = ArrayPool<T>.Shared.Rent(Math.Max(1, list.Count));
        CollectionsMarshal.AsSpan(list).CopyTo(array);
        return array;
    }

    /// <summary> Return the backing to the pool: every upload path does this once the
    ///     engine has copied the data. Idempotent. </summary>
    public void Release()
    {
        // Release sets _count to 0, so a second call returns here and no array goes back to the
        // pool twice. From never builds an empty surface, so a live surface always has _count
        // above 0.
        if (_count == 0)
        {
            return; // empty, or already released
        }
        ArrayPool<Vector3>.Shared.Return(_positions);
        ArrayPool<Vector3>.Shared.Return(_normals);
        ArrayPool<Vector4>.Shared.Return(_colors);
        ArrayPool<Vector2>.Shared.Return(_uvs);
        ArrayPool<Vector2>.Shared.Return(_extras);
        if (_blends != null)
        {
            ArrayPool<Vector2>.Shared.Return(_blends);
        }
        ArrayPool<int>.Shared.Return(_indices);
        // Drop the references to the returned arrays, so later reads through this object never
        // touch arrays the pool has handed out again.
        _positions = _normals = [];
        _colors = [];
        _uvs = _extras = [];
        _blends = null;
        _indices = [];
        _count = _indexCount = 0;
    }
}
