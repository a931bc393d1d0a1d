using System;
using System.Collections.Generic;
using System.Numerics;
using Godot;
using Brarato.Core.Ships;

namespace Brarato.Game.Sim;

/// Positions of service markers authored into module scenes, in that
/// module's local space. Parsed from the `SERVICE_*` node names in the
/// module's `.glb`.
public static class ServiceMarkers
{
    static readonly Dictionary<string, IReadOnlyDictionary<Direction, System.Numerics.Vector3>> Cache = new();

    public static IReadOnlyDictionary<Direction, System.Numerics.Vector3> Of(string moduleId)
    {
        // A file that is missing or has no markers is cached as well, so each module is only
        // looked up once.
        lock (Cache)
            if (Cache.TryGetValue(moduleId, out var c)) return c;
        Dictionary<Direction, System.Numerics.Vector3>? result = null;
        var scnPath = $"res://assets/modules/{moduleId}.glb";
        if (ResourceLoader.Exists(scnPath))
        {
            var scene = ResourceLoader.Load<PackedScene>(scnPath,
                cacheMode: ResourceLoader.CacheMode.Reuse)?.GetState();
            if (scene is not null)
            {
                // Accumulate ancestor transforms: nested parts carry their own
                // offset on a parent node, and a marker is placed in that
                // node's child space.
                var transforms = new Dictionary<string, Transform3D>();
                // Godot's packed-scene node ordering is not parent-first,
                // so collect first and resolve ancestors after the pass.
                var markers = new List<(string path, Direction d)>();
                // Node 0 is the scene root. It is skipped, so its own transform is never applied
                // and paths are relative to it.
                for (int i = 1; i < scene.GetNodeCount(); i++)
                {
                    var relPath = scene.GetNodePath(i).ToString().TrimStart('.', '/');
                    var local = Transform3D.Identity;
                    // A node with no stored transform counts as identity.
                    for (int p = 0; p < scene.GetNodePropertyCount(i); p++)
                        if (scene.GetNodePropertyName(i, p) == "transform")
                            local = scene.GetNodePropertyValue(i, p).AsTransform3D();
                    transforms[relPath] = local;
                    var name = scene.GetNodeName(i).ToString();
                    // The suffix must match a Direction name exactly. When two markers share a
                    // direction, the last one wins.
                    if (name.StartsWith("SERVICE_", StringComparison.Ordinal)
                        && Enum.TryParse<Direction>(name["SERVICE_".Length..], out var dir))
                        markers.Add((relPath, dir));
                }
                foreach (var (relPath, dir) in markers)
                {
                    var t = Transform3D.Identity;
                    var segs = relPath.Split('/');
                    // The ancestor chain is composed outermost first, so each child transform is
                    // applied inside its parent's space.
                    for (int len = 1; len <= segs.Length; len++)
                        t *= transforms.GetValueOrDefault(
                            string.Join('/', segs[..len]), Transform3D.Identity);
                    (result ??= new())[dir] = ShipGeometry.N(t.Origin);
                }
            }
        }
        lock (Cache) Cache[moduleId] = result!;
        return result!;
    }
}
