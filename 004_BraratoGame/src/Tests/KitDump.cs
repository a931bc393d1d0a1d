/*
 * Dumps approximate collision volumes for three hull-kit formation scenes as pasteable C#
 * constructor literals. Each formation's glb is instanced, its node tree printed, and every
 * non-empty convex collision shape reduced to a centre and mean radius in the scene root's space.
 * Only when no convex shape yields a line does it fall back to mesh AABBs. Each formation gets one
 * runner report, and its instanced root is freed before the next scene is loaded.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarato.Game.Client;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>Dev harness (L-H1): dump the three hull-kit formations' per-shape cluster centres and
/// rough radii as C# literals. Prefers ConvexPolygonShape3D; falls back to mesh AABBs.</summary>
public static class KitDump
{
    public static void Run(TestRunner t)
    {
        foreach (string f in new[] { "formation_a", "formation_b", "formation_c" })
        {
            var ps = GD.Load<PackedScene>($"res://assets/environment/kit/formations/{f}.glb");
            var root = ps.Instantiate();
            var lines = new List<string>();
            GD.Print($"KITTREE {f}: {string.Join(" ", Tree(root, 0))}");
            foreach (var cs in AllOf<CollisionShape3D>(root))
            {
                // Non-convex or empty shapes are skipped, so the centroid division below never
                // divides by zero.
                if (cs.Shape is not ConvexPolygonShape3D c || c.Points.Length == 0) continue;
                var x = Rel(cs, root);
                var centre = Vector3.Zero;
                // Points are mapped into root space before averaging; for example, points (0,0,0)
                // and (2,0,0) under an identity transform give a centre of (1,0,0).
                foreach (var v in c.Points) centre += x * v;
                centre /= c.Points.Length;
                // The radius is the mean, not the maximum, distance of the points from the centre,
                // so the two-point example gives 1.
                float hx = c.Points.Average(v => (x * v).DistanceTo(centre));
                // InvariantCulture keeps '.' as the decimal separator, so the printed literal
                // compiles under any locale.
                lines.Add(string.Create(CultureInfo.InvariantCulture, $"new({centre.X:0.0}f, {centre.Y:0.0}f, {centre.Z:0.0}f, {hx:0.0}f)"));
            }
            // A convex result short-circuits the formation, so the mesh fallback runs only when no
            // hull member was found.
            if (lines.Count > 0)
            {
                GD.Print($"KIT [\"{f}\"] = [{string.Join(", ", lines)}],");
                t.Report($"kit.{f}", true, $"{lines.Count} hull members");
                root.Free();
                continue;
            }
            foreach (var mi in All(root))
            {
                // Transforming a box yields the axis-aligned box enclosing it, which can be larger
                // than the mesh when the mesh is rotated.
                var aabb = Rel(mi, root) * mi.GetAabb();
                var c = aabb.GetCenter();
                var r = aabb.Size / 2;
                // The mean of the three half-extents; a size of (2,4,6) gives 2.
                float hx = (r.X + r.Y + r.Z) / 3f;
                lines.Add($"new({c.X:0.0}f, {c.Y:0.0}f, {c.Z:0.0}f, {hx:0.0}f)");
            }
            GD.Print($"KIT [\"{f}\"] = [{string.Join(", ", lines)}],");
            t.Report($"kit.{f}", lines.Count > 0, $"{lines.Count} members");
            root.Free();
        }
    }

    private static IEnumerable<string> Tree(Node n, int d)
    {
        foreach (Node c in n.GetChildren())
        {
            // Leading dots encode depth, so a grandchild of the root prints as "..Name:Class".
            yield return $"{new string('.', d)}{c.Name}:{c.GetClass()}";
            foreach (string s in Tree(c, d + 1)) yield return s;
        }
    }

    private static IEnumerable<T> AllOf<T>(Node n) where T : Node
    {
        foreach (Node c in n.GetChildren())
        {
            if (c is T x) yield return x;
            foreach (T m in AllOf<T>(c)) yield return m;
        }
    }

    private static Transform3D Rel(Node3D n, Node root)
    {
        var x = n.Transform;
        // Parent transforms are left-multiplied up to, but excluding, the root, so the root's own
        // transform never enters the result; non-3D ancestors are passed over.
        for (var p = n.GetParent(); p != null && p != root; p = p.GetParent())
            if (p is Node3D p3) x = p3.Transform * x;
        return x;
    }

    private static IEnumerable<MeshInstance3D> All(Node n)
    {
        foreach (Node c in n.GetChildren())
        {
            if (c is MeshInstance3D m) yield return m;
            foreach (MeshInstance3D x in All(c)) yield return x;
        }
    }
}
