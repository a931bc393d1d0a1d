/*
 * Holds the mesh output of one chunk on the CPU side. Each MeshData keeps per-vertex attribute
 * lists and an index list for a triangle list. ChunkMeshes groups one MeshData per material
 * together with instance lists and a few tree-related values. Both types have Clear methods that
 * empty their contents so they can be filled again.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Brarato.Core.Display;
using Brarato.Core.World;

namespace Brarato.Core.World.Meshing;

public static partial class ChunkMesher
{
    public delegate float CalmAt(float x, float z);

    public delegate bool RibbonCovers(int x, int z, int top);

    public delegate Brarato.Core.Display.RiverRibbons.RiverHere? RiverBy(float x, float z, float beyond);
}

/// <summary>CPU-side mesh data for one vertex-colored triangle list.</summary>
public sealed class MeshData
{
    /// <summary>
    /// Vertex attributes are kept in separate lists, and the entries in Indices point into them to
    /// form triangles.
    /// </summary>
    public List<Vector3> Positions { get; } = new();
    public List<Vector3> Normals { get; } = new();
    public List<Vector4> Colors { get; } = new();
    public List<Vector2> Uvs { get; } = new();
    public List<Vector2> Extras { get; } = new();
    public List<int> Indices { get; } = new();
    public List<Vector2> Blends { get; } = new();

    /// <summary>
    /// Only Indices decides emptiness, so vertices that no index refers to still count as empty.
    /// </summary>
    public bool IsEmpty => Indices.Count == 0;
    /// <summary>
    /// Counts six indices per quad (two triangles), so 18 indices give 3; integer division drops
    /// any remainder, so 20 indices also give 3.
    /// </summary>
    public int QuadCount => Indices.Count / 6;

    public void Clear()
    {
        // Clearing keeps the list objects themselves, so a caller holding a reference to one of
        // these lists still sees the same list after the reset.
        Positions.Clear(); Normals.Clear(); Colors.Clear(); Uvs.Clear(); Extras.Clear();
        Indices.Clear(); Blends.Clear();
    }
}

/// <summary>
/// What came out of a chunk: one mesh per material.
/// </summary>
public sealed record ChunkMeshes(MeshData Solid, MeshData Liquid, MeshData Shaped, MeshData Details)
{
    /// <summary>
    /// Gives each of the four constructor meshes its own new MeshData instead of shared or null
    /// ones.
    /// </summary>
    public ChunkMeshes() : this(new MeshData(), new MeshData(), new MeshData(), new MeshData())
    {
    }

    /// <summary>Opaque and alpha-tested terrain.</summary>
    public MeshData Solid { get; init; } = Solid;
    /// <summary>Water.</summary>
    public MeshData Liquid { get; init; } = Liquid;
    public MeshData Shaped { get; init; } = Shaped;
    public MeshData Details { get; init; } = Details;
    /// <summary>Instanced blocks.</summary>
    public System.Collections.Generic.List<ModelledBlock> Models { get; } = new System.Collections.Generic.List<ModelledBlock>();
    /// <summary>
    /// The members from here on are not constructor parameters and are created for each instance; a
    /// record `with` copy copies their references, so the copy shares these lists and meshes with
    /// the source.
    /// </summary>
    public MeshData Glass { get; } = new MeshData();
    public System.Collections.Generic.List<Brarato.Core.Display.CoverInstance> Cover { get; } = new System.Collections.Generic.List<Brarato.Core.Display.CoverInstance>();
    /// <summary>Tree bark.</summary>
    public MeshData Bark { get; } = new MeshData();
    /// <summary>Canopy leaves.</summary>
    public MeshData Foliage { get; } = new MeshData();
    public MeshData Natural { get; } = new MeshData();
    public MeshData Crystals { get; } = new MeshData();
    public System.Collections.Generic.List<ChunkMesher.SprayInstance> Sprays { get; } = new System.Collections.Generic.List<ChunkMesher.SprayInstance>();
    public System.Collections.Generic.List<ChunkMesher.TreePicture> Pictures { get; } = new System.Collections.Generic.List<ChunkMesher.TreePicture>();
    public System.Collections.Generic.List<ChunkMesher.SprayInstance> ShadowSprays { get; } = new System.Collections.Generic.List<ChunkMesher.SprayInstance>();
    public MeshData ShadowNatural { get; } = new MeshData();
    public MeshData ShadowFoliage { get; } = new MeshData();
    public int Trees { get; set; }

    public bool WideCrowns { get; set; }
    /// <summary>
    /// As a set, a ChunkPos added twice is stored only once.
    /// </summary>
    public System.Collections.Generic.HashSet<Brarato.Core.World.ChunkPos> CrownLinks { get; } = new System.Collections.Generic.HashSet<Brarato.Core.World.ChunkPos>();
    public List<FallFace> Falls { get; } = new List<FallFace>();

    /// <summary>
    /// Clears every mesh and list of the chunk.
    /// </summary>
    public void Clear()
    {
        // Resets every mesh, list, counter and flag, including the init-only meshes, so the object
        // can be filled again from empty.
        Falls.Clear();
        Solid.Clear(); Liquid.Clear(); Shaped.Clear(); Details.Clear();
        Models.Clear(); Glass.Clear(); Cover.Clear(); Bark.Clear(); Foliage.Clear();
        Natural.Clear(); Crystals.Clear(); Sprays.Clear(); Pictures.Clear(); ShadowSprays.Clear();
        ShadowNatural.Clear(); ShadowFoliage.Clear();
        Trees = 0;
        WideCrowns = false;
        CrownLinks.Clear();
    }
}
