/*
 * Verifies that the asynchronous static-mesh merge of the starter hull gives the same result as
 * the synchronous one. Each mode builds a fresh ShipVisual under the test runner, waits for its
 * merged mesh, and reduces it to surface, vertex and index counts plus an AABB, which are then
 * compared.
 */
using System.Threading.Tasks;
using Brarato.Game.Client;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>L-D3: async mesh merge — the asynchronous merge must match the synchronous build on
/// the starter hull: surface, vertex and index counts and the AABB are compared.</summary>
public static class MergeTests
{
    public static async Task Run(TestRunner t)
    {
        var bp = GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint.Clone();
        var sync = await BuildMerged(t, bp, false);
        var async = await BuildMerged(t, bp, true);
        // A missing mesh from either build fails the test; the AABB position and size may each
        // differ by less than 0.01.
        bool pass = sync.HasValue && async.HasValue && sync.Value.surfaces == async.Value.surfaces &&
                    sync.Value.verts == async.Value.verts && sync.Value.indices == async.Value.indices &&
                    sync.Value.aabb.Position.DistanceTo(async.Value.aabb.Position) < 0.01f &&
                    sync.Value.aabb.Size.DistanceTo(async.Value.aabb.Size) < 0.01f;
        t.Report("visual.async_merge", pass, $"sync {sync}; async {async}");
    }

    private static async Task<(int surfaces, int verts, int indices, Aabb aabb)?> BuildMerged(
        TestRunner t, Core.Ships.Blueprint bp, bool async)
    {
        // Clearing the cache makes each build merge from scratch, so the async run cannot reuse
        // the sync run's mesh.
        ShipVisual.ClearMergeCache();
        var v = new ShipVisual { MergeStatic = true, MergeSkipInterior = true, MergeAsync = async };
        v.SkinSync = true;
        t.AddChild(v);
        v.Build(bp, GameData.Modules);
        // Waits at most 300 frames; if the mesh is still null, the visual is freed and null is
        // returned.
        for (int i = 0; i < 300 && v.MergedMesh == null; i++) await t.Frame();
        var m = v.MergedMesh;
        if (m == null) { v.QueueFree(); return null; }
        int verts = 0, indices = 0;
        for (int i = 0; i < m.GetSurfaceCount(); i++)
        {
            verts += m.SurfaceGetArrayLen(i);
            indices += m.SurfaceGetArrayIndexLen(i);
        }
        var aabb = m.GetAabb();
        v.QueueFree();
        return (m.GetSurfaceCount(), verts, indices, aabb);
    }
}
