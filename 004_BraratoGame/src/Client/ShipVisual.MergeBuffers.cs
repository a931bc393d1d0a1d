#pragma warning disable
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client;

public partial class ShipVisual
{
    // ============================================================ CACHED MERGED SKIN

    /// <summary>One hull surface awaiting merge. Owns ONLY plain arrays: ArrayMesh.SurfaceGetArrays
    /// returns fresh Godot Arrays, so a source mesh freed by a hull reload cannot dangle under a
    /// background worker (no engine objects cross the thread boundary).</summary>
    private sealed partial record SurfaceData
    {
        private static readonly Dictionary<(ulong id, int mc), SurfaceData?> Cache = new();
    }

    /// <summary>Accumulates the merged vertex streams of one material group.</summary>
    private sealed class GroupBuf
    {
        /// <summary>
        /// When a flag is set, its stream must line up with V. T holds four floats per vertex, so
        /// it needs 4 × V.Count entries.
        /// </summary>
        public bool HasT;
        public bool HasUV;
        public bool HasUV2;
        public bool HasC;
        public readonly List<Godot.Vector3> V = new();
        public readonly List<Godot.Vector3> N = new();
        public readonly List<float> T = new();
        public readonly List<Godot.Vector2> UV = new();
        public readonly List<Godot.Vector2> UV2 = new();
        public readonly List<Godot.Color> C = new();
        /// <summary>
        /// Triangle-list indices into this buffer's V, three per triangle.
        /// </summary>
        public readonly List<int> I = new();
    }

    /// <summary>Result of a CPU merge: one buffer per material group plus the proxy buffer.
    /// Turned into meshes on the main thread.</summary>
    private sealed class CpuMergeResult
    {
        private GroupBuf[] _groups;
        private GroupBuf _proxy;

        public CpuMergeResult(GroupBuf[] groups, GroupBuf proxy)
        {
            _groups = groups;
            _proxy = proxy;
        }

        /// <summary>
        /// mats is indexed by group position, so it needs an entry for every non-empty group.
        /// </summary>
        public Godot.ArrayMesh ToMesh(List<Godot.Material> mats)
        {
            var mesh = new Godot.ArrayMesh();
            for (int g = 0; g < _groups.Length; g++)
            {
                GroupBuf buf = _groups[g];
                // Empty or null groups add no surface, so surface indices stop matching group
                // indices once one is skipped. The material is therefore taken from mats[g] and
                // applied to the last surface added.
                if (buf is null || buf.I.Count == 0) continue;
                var arrays = new Godot.Collections.Array();
                // Sizing to Max creates every slot. Slots left null are treated as absent streams,
                // which is how the Has flags drop a stream.
                arrays.Resize((int)Godot.Mesh.ArrayType.Max);
                arrays[(int)Godot.Mesh.ArrayType.Vertex] = buf.V.ToArray();
                arrays[(int)Godot.Mesh.ArrayType.Normal] = buf.N.ToArray();
                if (buf.HasT) arrays[(int)Godot.Mesh.ArrayType.Tangent] = buf.T.ToArray();
                if (buf.HasUV) arrays[(int)Godot.Mesh.ArrayType.TexUV] = buf.UV.ToArray();
                if (buf.HasUV2) arrays[(int)Godot.Mesh.ArrayType.TexUV2] = buf.UV2.ToArray();
                if (buf.HasC) arrays[(int)Godot.Mesh.ArrayType.Color] = buf.C.ToArray();
                arrays[(int)Godot.Mesh.ArrayType.Index] = buf.I.ToArray();
                mesh.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, arrays);
                ((Godot.Mesh)mesh).SurfaceSetMaterial(((Godot.Mesh)mesh).GetSurfaceCount() - 1, mats[g]);
            }
            return mesh;
        }

        public Godot.ArrayMesh ToProxy(Godot.Material mat)
        {
            // An empty proxy yields null rather than a mesh, so callers must check.
            if (_proxy.I.Count == 0) return null!;
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Godot.Mesh.ArrayType.Max);
            arrays[(int)Godot.Mesh.ArrayType.Vertex] = _proxy.V.ToArray();
            arrays[(int)Godot.Mesh.ArrayType.Normal] = _proxy.N.ToArray();
            arrays[(int)Godot.Mesh.ArrayType.Color] = _proxy.C.ToArray();
            arrays[(int)Godot.Mesh.ArrayType.Index] = _proxy.I.ToArray();
            var mesh = new Godot.ArrayMesh();
            mesh.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, arrays);
            ((Godot.Mesh)mesh).SurfaceSetMaterial(0, mat);
            return mesh;
        }
    }
}
