using System;
using System.Linq;
using Godot;
using Brarato.Core.Display;
using Brarato.Core.World.Meshing;
using Color = Godot.Color;
using GColor = Godot.Color;
using Vector3 = Godot.Vector3;
using Vector2 = Godot.Vector2;

namespace Brarato.Client;

// ── Engine contract adapters ─────────────────────────────────────────────────

/// Adapts engine-free vertex data (Core) into engine meshes. Every conversion
/// to or from Godot types happens at the edges of this file.
public sealed record SurfaceArrays(
    Vector3[]? Vertices,
    Vector3[]? Normals,
    Color[]? Colors,
    Vector2[]? Uvs,
    Vector2[]? Extras,
    int[]? Indices)
{
    /// One float per vertex for custom channel 0; used only when Custom4 is not set.
    public float[]? Custom { get; init; }

    /// Four floats per vertex (RGBA) for custom channel 0.
    public float[]? Custom4 { get; init; }

    /// <summary>
    /// Vertex i's four custom floats sit at i*4 to i*4+3, so vertex 3 fills slots 12 to 15. Custom
    /// must hold at least one entry per position.
    /// </summary>
    public static SurfaceArrays From(WaterSurface surface, Godot.Color colour, ushort block)
    {
        var n = surface.Positions.Length;
        // The custom data is laid out in 4-float strides; the colour's alpha carries
        // the surface's white value where it has one.
        var custom4 = new float[n * 4];
        var wTable = new GColor[n];
        for (var i = 0; i < n; i++)
        {
            var custom = surface.Custom[i];
            custom4[i*4] = custom.X;
            custom4[i*4+1] = custom.Y;
            custom4[i*4+2] = custom.Z;
            custom4[i*4+3] = custom.W;
            // Vertices past the end of White get alpha 0.
            wTable[i]       = colour with { A = surface.White.Length > i? surface.White[i] : 0f};
        }

        // Every vertex carries (block, 1) in the second UV channel. Any ushort block is exactly
        // representable as a float.
        return new SurfaceArrays(
            surface.Positions.Select(p => new Vector3(p.X, p.Y, p.Z)).ToArray(),
            surface.Normals  .Select(n => new Vector3(n.X, n.Y, n.Z)).ToArray(),
            wTable,
            surface.Uvs      .Select(u => new Vector2(u.X, u.Y)).ToArray(),
            Enumerable.Repeat(new Vector2((float)block, 1f), n).ToArray(),
            surface.Indices) { Custom4 = custom4};
    }

    /// Core mesh data in, SurfaceArrays out, converted field by field; null when
    /// the mesh is empty.
    public static SurfaceArrays? From(MeshData data)
    {
        // Callers get null rather than a mesh with no vertices.
        if (data.IsEmpty) return null;
        var count = data.Positions.Count;
        var lv = new Vector3[count];
        var tv = new Vector3[count];
        var cv = new Color  [count];
        var uv = new Vector2[count];
        var ev = new Vector2[count];
        // Normals, Colors, Uvs and Extras must each have at least as many entries as Positions, or
        // the indexing throws.
        for (var j = 0; j < count; j++)
        {
            var p = data.Positions[j];
            var tn = data.Normals[j];
            var c  = data.Colors[j];
            lv[j] = new Vector3(p.X, p.Y, p.Z);
            tv[j] = new Vector3(tn.X, tn.Y, tn.Z);
            cv[j] = new Color(c.X, c.Y, c.Z, c.W);
            uv[j] = new Vector2(data.Uvs[j].X, data.Uvs[j].Y);
            ev[j] = new Vector2(data.Extras[j].X, data.Extras[j].Y);
        }
        return new SurfaceArrays(lv, tv, cv, uv, ev, data.Indices.ToArray());
    }

    /// The Core→engine adapter: game code meshes, the scene draws.
    public ArrayMesh ToArrayMesh()
    {
        var arrays = new Godot.Collections.Array();
        // The engine expects one slot per array type. Slots left null here mark channels the
        // surface does not have.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = Vertices;
        arrays[(int)Mesh.ArrayType.Normal] = Normals;
        arrays[(int)Mesh.ArrayType.Color] = Colors;
        arrays[(int)Mesh.ArrayType.TexUV] = Uvs;
        arrays[(int)Mesh.ArrayType.TexUV2] = Extras;
        arrays[(int)Mesh.ArrayType.Index] = Indices;
        // Custom channel 0 is only read correctly when its format is declared in these flags. With
        // no custom data the flags stay 0.
        Mesh.ArrayFormat flags = 0;
        // Custom4 takes precedence, so Custom is ignored whenever both are set.
        if (Custom4 is not null){ arrays[(int)Mesh.ArrayType.Custom0] = Custom4;
            // RGBA float in custom channel 0
        flags = (Mesh.ArrayFormat)((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift);}
        else if (Custom is not null) {arrays[(int)Mesh.ArrayType.Custom0] = Custom;
            // single float in custom channel 0
            flags = (Mesh.ArrayFormat)((long)Mesh.ArrayCustomFormat.RFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift);}
            
        var m = new ArrayMesh();
        EngineMeshes.AddSurface(
            m,
            Mesh.PrimitiveType.Triangles,
            arrays,
            flags);
        return m;
    }
}
