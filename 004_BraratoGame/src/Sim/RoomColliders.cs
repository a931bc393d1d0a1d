using Brarato.Game.Common;
using Godot;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Brarato.Game.Sim;

/// <summary>A ship module's collision-boxes in its own frame, straight off the glb —
/// the bulkheads, doorway slabs and stairs-substitute steps that stop a crew walking
/// under doors, through walls and into each other. One decode per module id: room
/// editor, interior view and boarding battle share the set.</summary>
public static class RoomColliders
{
    /// <summary>
    /// True only while WarmUp runs, so its deliberate decode pass does not raise the slow
    /// main-thread load warning.
    /// </summary>
    static bool _warming;

    /// <summary>
    /// Keyed by module id and guarded by its own lock. Two threads that miss together both decode,
    /// and the later write replaces the earlier.
    /// </summary>
    static readonly Dictionary<string, Aabb[]> Cache = [];

    /// <summary>Normal of the diagonal-wall plane — 45° across the module's X/Z
    /// footprint. Shared by the collider, visual-prop and paint-strip passes so they
    /// agree on which wall is which.</summary>
    public static readonly Vector3 DiagNormal = new Vector3(1, 0, 1)
        .Normalized();

    /// <summary>
    /// A null value means the module was decoded and has no diagonal; a missing key means it has
    /// not been decoded yet.
    /// </summary>
    static readonly Dictionary<string, float?> Diags = [];

    /// <summary>One decode pass over every row's module: the first collider query runs on
    /// the main thread (ship view's walk-to-room scan), a frame-sync stall even after the
    /// per-module cost dropped — first wave off the chain at battle join. A one-time
    /// sub-resource decode per module.</summary>
    public static void WarmUp(IEnumerable<string> moduleIds)
    {
        _warming = true;
        foreach (var id in moduleIds) Of(id);
        _warming = false;
    }

    /// <summary>Plane depth of a module's DIAG_WALL_* diagonal — <see cref="DiagNormal"/>
    /// dotted with its extreme corner, as RoomLayout's paint pass prefers it over a
    /// hardcoded corner so a coupler whose seam sits off the u+v corner's plane still
    /// finds its diagonal; null for a module without one.</summary>
    public static float? DiagPlane(string moduleId) { Of(moduleId); lock (Diags) return Diags.GetValueOrDefault(moduleId); }

    public static Aabb[] Of(string moduleId)
    {
        // A hit hands back the same shared array to every caller, so mutating it changes every
        // view's colliders.
        lock (Cache) if (Cache.TryGetValue(moduleId, out var hit)) return hit;
        var sw = Stopwatch.GetTimestamp();
        float? diag = null;
        var list = new List<Aabb>();
        string path = $"res://assets/modules/{moduleId}.glb";
        if (ResourceLoader.Exists(path) && ResourceLoader.Load<PackedScene>(path, null,
            ResourceLoader.CacheMode.Reuse)?.GetState() is { } st)
        {
            // Per-node parse of the packed scene state, not off an instantiated tree:
            // this class exists to be the one shared decode, and it reads every
            // collision shape the module carries.
            var transforms = new Dictionary<string, Transform3D>();
            var shapes = new List<(string Path, Shape3D Shape)>();
            // Node 0 is the scene root; skipping it keeps the boxes in the module's own frame.
            for (int i = 1; i < st.GetNodeCount(); i++)
            {
                // Trimmed so the keys match the '/'-joined chain prefixes rebuilt below.
                string node = st.GetNodePath(i).ToString().TrimStart('.', '/');
                Transform3D local = Transform3D.Identity;
                Shape3D shape = null;
                for (int p = 0; p < st.GetNodePropertyCount(i); p++)
                {
                    string prop = (string)st.GetNodePropertyName(i, p);
                    if (prop == "transform") local = st.GetNodePropertyValue(i, p).AsTransform3D();
                    else if (prop == "shape") shape = st.GetNodePropertyValue(i, p).As<Shape3D>();
                }
                // Every node's transform is recorded, not only the shape nodes, because parents
                // contribute to the composed transform.
                transforms[node] = local;
                if (shape != null && st.GetNodeType(i) == "CollisionShape3D")
                    shapes.Add((node, shape));
            }
            foreach (var (node, shape) in shapes)
            {
                string[] chain = node.Split('/');
                if (chain.Any(q => q.StartsWith("WALLFACE_Diag", System.StringComparison.Ordinal) ||
                                   q.StartsWith("DIAG_WALL", System.StringComparison.Ordinal)))
                {
                    // A WALLFACE_Diag extruded alias (Weapon_Pad_Large's cubic-sized coupler
                    // sockets) carries the same +45° diagonal wall as a DIAG_WALL prop — same
                    // plane-depth read below, kept out of the room's own bulkhead list.
                    if (shape is ConvexPolygonShape3D diagHull && diagHull.Points.Length > 0)
                    {
                        Transform3D global = Transform3D.Identity;
                        // Composed root-down: for a chain A/B/C this multiplies A, then A/B, then
                        // A/B/C. A prefix with no recorded transform counts as identity.
                        for (int i = 1; i <= chain.Length; i++)
                            global *= transforms.GetValueOrDefault(string.Join('/', chain[..i]), Transform3D.Identity);
                        // The depth is the farthest hull point along DiagNormal. With several
                        // diagonal hulls, the largest depth wins.
                        float plane = diagHull.Points.Max(q => (global * q).Dot(DiagNormal));
                        diag = diag is { } d ? Mathf.Max(d, plane) : plane;
                    }
                    // Diagonal nodes never become boxes, even when their shape is not a convex
                    // hull.
                    continue;
                }
                // Shell faces and corners are visual-only props, not collision boxes.
                if (chain.Any(q => q.StartsWith("FLOOR_", System.StringComparison.Ordinal) ||
                                   q.StartsWith("CEIL_", System.StringComparison.Ordinal) ||
                                   q.StartsWith("WALL", System.StringComparison.Ordinal) ||
                                   q.StartsWith("EXTFACE_", System.StringComparison.Ordinal) ||
                                   q.StartsWith("CORNER_", System.StringComparison.Ordinal)))
                    continue;

                Aabb local2;
                if (shape is BoxShape3D box)
                    local2 = new Aabb(-box.Size / 2, box.Size);
                else if (shape is ConvexPolygonShape3D hull && hull.Points.Length > 0)
                {
                    // The pod's slanted front: the hull is a convex pod, not a box, so its
                    // bounds come from the hull points themselves.
                    local2 = new Aabb(hull.Points[0], Vector3.Zero);
                    // The box starts zero-sized at the first point and grows to enclose every
                    // point.
                    foreach (var p in hull.Points) local2 = local2.Expand(p);
                }
                else continue;
                Transform3D accumulated = Transform3D.Identity;
                for (int i = 1; i <= chain.Length; i++)
                    accumulated *= transforms.GetValueOrDefault(string.Join('/', chain[..i]), Transform3D.Identity);
                // Transforming an Aabb yields the axis-aligned bounds of the rotated box, so
                // rotated parts come out larger than their shape.
                list.Add(accumulated * local2);
            }
        }
        // Hairline shards (20 cm thin or less) lying along the outer edge of the module's
        // XZ footprint are authoring artefacts, not walls: left in, they stand across
        // doorway openings and strand the player mid-doorway, so they are dropped.
        if (list.Count > 0)
        {
            // The union of every box stands in for the module's footprint.
            var all = list[0];
            foreach (var b in list) all = all.Merge(b);
            // Example: with a footprint spanning X 0..5, a box 0.1 wide at X 4.9..5.0 has End.X ≥
            // 4.98 and is dropped. The same box at X 2..2.1 stays.
            list.RemoveAll(b => (b.Size.X <= 0.2f && (b.Position.X <= all.Position.X + 0.02f || b.End.X >= all.End.X - 0.02f)) ||
                                (b.Size.Z <= 0.2f && (b.Position.Z <= all.Position.Z + 0.02f || b.End.Z >= all.End.Z - 0.02f)));
        }
        // Runtime-derived replacements for the few rooms whose bulkheads do not match
        // any single authored glb shape — see ComponentRoomColliders for the mapping
        // and why each one exists.
        list = ComponentRoomColliders.Override(moduleId, list);

        // Converts timestamp ticks to milliseconds.
        double ms = (Stopwatch.GetTimestamp() - sw) * 1000.0 / Stopwatch.Frequency;
        // Warns only for a decode over 20 ms that runs on the main thread outside WarmUp.
        if (ms > 20 && !_warming && OS.GetThreadCallerId() == OS.GetMainThreadId())
            Log.Warn("perf", $"room colliders of {moduleId} loaded on the main thread in {ms:0} ms (missing WarmUp)");

        var result = list.ToArray();
        // Written before Cache, so a DiagPlane call that finds a cache hit always finds the
        // diagonal entry too.
        lock (Diags) Diags[moduleId] = diag;
        lock (Cache) Cache[moduleId] = result;
        return result;
    }
}
