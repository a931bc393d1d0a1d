/*
 * Holds the per-instance state of a ship's visuals: slot and damage nodes keyed by int, open
 * faces, breach decals, turret rigs, emissive materials with their rest values, nozzles, thrust
 * values and shield gates. Nested types give nozzles, shield gates and turret rigs named fields,
 * and SurfaceData reads a mesh surface's arrays once and then serves later requests for it from
 * Cache. CollectMeshBounds walks a node tree, composing transforms on the way down, and folds each
 * eligible mesh's box into one nullable Aabb through CollectBounds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Godot;
using CoreVec = System.Numerics.Vector3;
using Dir = Brarato.Core.Ships.Direction;
using GDVec = Godot.Vector3;
using GDVec2 = Godot.Vector2;
using SysQuat = System.Numerics.Quaternion;

namespace Brarato.Game.Client;

public partial class ShipVisual : Node3D
{
    private readonly Dictionary<int, Node3D> _slots = new();

    private readonly Dictionary<int, Node3D> _damage = new();

    /// <summary>
    /// Defaults to true, and to false when Args.Has finds the --raw-blocks flag.
    /// </summary>
    public bool SkinEnabled { get; set; } = !Args.Has("--raw-blocks");

    public Dictionary<int, HashSet<Dir>> OpenFaces { get; } = new();

    private readonly Dictionary<int, Decal> _breachBySlot = new();

    private readonly List<TurretRig> _turrets = new();

    private readonly List<(BaseMaterial3D Mat, float RestEnergy, Color RestCol)> _emissive = new();

    private readonly List<(GDVec P, GDVec D, MeshInstance3D Node)> _rcs = new();

    private Quaternion _prevRot = Quaternion.Identity;

    private float _lastFxQ = -1f;

    private Nozzle[] _noz = System.Array.Empty<Nozzle>();

    private float[] _thr = System.Array.Empty<float>();

    private readonly List<ShieldGate> _gates = new();

    private readonly Dictionary<(int Panel, int F), float> _gateSide = new();

    private string _filterKey = "all";

    public sealed record TurretRig(int Slot, Node3D Holder, Node3D Yaw, Node3D Pitch, float Arc);

    private sealed class Nozzle
    {
        public required Node3D Pivot;

        public GeometryInstance3D Plume;

        public GeometryInstance3D Throat;

        public MeshInstance3D Puff;

        public OmniLight3D Light;

        public GDVec Dir;

        public bool Rcs;

        public float S;

        public float Flare;

        public float LastTarget;

        public int[] Thr = System.Array.Empty<int>();

        public float[] W = System.Array.Empty<float>();

        public float LastQ = -1f;

        public float LastPuff = -1f;

        public float Size = 1f;

        public string Name = "";
    }

    private sealed class ShieldGate
    {
        public required MeshInstance3D Quad;

        public required ShaderMaterial Mat;

        public GDVec2 Half;

        public AudioStreamPlayer3D Hum;

        public float RippleT = 99f;
    }

    private sealed partial record SurfaceData(GDVec[] V, GDVec[] N, float[] T, GDVec2[] UV, GDVec2[] UV2, Color[] C, int[] I)
    {
        public static SurfaceData Get(Mesh mesh, int s)
        {
            // The key pairs the mesh's RID id with the surface index, so each surface of one mesh
            // gets its own cache entry.
            var key = (mesh.GetRid().Id, s);
            if (Cache.TryGetValue(key, out var hit))
            {
                return hit;
            }

            // The positions 0 to 5 follow Godot's Mesh.ArrayType order: vertex, normal, tangent,
            // color, UV, UV2.
            var a = mesh.SurfaceGetArrays(s);
            var v = a[0].AsVector3Array();
            var n = a[1];
            var t = a[2];
            var uv = a[4];
            var uv2 = a[5];
            var c = a[3];
            var i = a[(int)Mesh.ArrayType.Index];
            // Any array the surface lacks is stored as null. A surface without an index array gets
            // 0..n-1, so a 3-vertex surface yields indices {0,1,2} and callers can always read I.
            return Cache[key] = new SurfaceData(v, n.VariantType == Variant.Type.Nil ? null : n.AsVector3Array(), t.VariantType == Variant.Type.Nil ? null : t.AsFloat32Array(), uv.VariantType == Variant.Type.Nil ? null : uv.AsVector2Array(), uv2.VariantType == Variant.Type.Nil ? null : uv2.AsVector2Array(), c.VariantType == Variant.Type.Nil ? null : c.AsColorArray(), i.VariantType == Variant.Type.Nil ? Enumerable.Range(0, v.Length).ToArray() : i.AsInt32Array());
        }
    }

    private readonly record struct MergeJob(Mesh Mesh, int Surface, Transform3D Xform, Material Mat, int Group);

    /// <summary>
    /// The first call sets box to add, and later calls merge into it. Starting from null, adding A
    /// and then B gives A merged with B.
    /// </summary>
    private static void CollectBounds(Aabb add, ref Aabb? box) => box = box.HasValue ? box.Value.Merge(add) : add;

    private static void CollectMeshBounds(Node n, Transform3D t, ref Aabb? box)
    {
        // Non-3D nodes pass the parent transform through unchanged. This keeps every box in the
        // frame of the top-level t.
        var tt = n is Node3D spatial ? t * spatial.Transform : t;
        // Nodes named Exhaust, or whose override material IsEngineFx accepts, add nothing to the
        // box.
        if (n is MeshInstance3D mi
        && mi.Mesh is { } m
        && n.Name != "Exhaust"
        && !IsEngineFx(mi.MaterialOverride))
        {
            CollectBounds(tt * m.GetAabb(), ref box);
        }

        // The walk still descends into skipped nodes, so their children are measured.
        foreach (var child in n.GetChildren())
        {
            CollectMeshBounds(child, tt, ref box);
        }
    }
}
