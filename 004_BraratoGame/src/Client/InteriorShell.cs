/*
 * Merges the shell quads and window-frame quads from InteriorShellGeometry into one unshadowed
 * mesh. Quads whose Dir points straight down go to a floor surface and all others to a wall
 * surface. The two surfaces share static materials.
 */
using System.Linq;
using Godot;
using Brarato.Game.Sim;

namespace Brarato.Game.Client;

public partial class InteriorShell : MeshInstance3D
{
    /// <summary>
    /// Created on the first Build and reused by every later mesh.
    /// </summary>
    static StandardMaterial3D _wall, _floor;

    public static InteriorShell Build(InteriorGrid g)
    {
        _wall ??= new() { AlbedoColor = new(.46f, .48f, .50f), Roughness = .75f, Metallic = .2f };
        _floor ??= new() { AlbedoColor = new(.22f, .23f, .25f), Roughness = .9f, Metallic = .3f };
        var walls = new SurfaceTool();
        var floors = new SurfaceTool();
        walls.Begin(Mesh.PrimitiveType.Triangles);
        floors.Begin(Mesh.PrimitiveType.Triangles);
        int nw = 0, nf = 0;
        foreach (var q in InteriorShellGeometry.Build(g).Concat(InteriorShellGeometry.WindowFrames(g)))
        {
            var down = q.Dir.Y == -1;
            var b = down ? floors : walls;
            nw += down ? 0 : 1; nf += down ? 1 : 0;
            var n = new Vector3(-q.Dir.X, -q.Dir.Y, -q.Dir.Z);
            var (u, v) = InteriorShellGeometry.Axes(-n);
            // Quad A,B,C,D becomes triangles ABC and ACD.
            foreach (var p in new[] { q.A, q.B, q.C, q.A, q.C, q.D })
            {
                b.SetNormal(n);
                // Planar projection onto the face axes, so the texture repeats every 2.5 units:
                // p·u = 5 gives U = 2.
                b.SetUV(new Vector2(p.Dot(u), p.Dot(v)) / 2.5f);
                b.AddVertex(p);
            }
        }
        var m = new ArrayMesh();
        // An empty builder is skipped, so floors can be surface 0; GetSurfaceCount() - 1 targets
        // the surface just committed.
        if (nw > 0) { walls.Commit(m); m.SurfaceSetMaterial(m.GetSurfaceCount() - 1, _wall); }
        if (nf > 0) { floors.Commit(m); m.SurfaceSetMaterial(m.GetSurfaceCount() - 1, _floor); }
        return new() { Name = "InteriorShell", Mesh = m, CastShadow = ShadowCastingSetting.Off };
    }
}
