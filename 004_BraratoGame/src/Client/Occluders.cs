using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Brarato.Game.Client;

/// <summary>
/// Ray-vs-hull queries against the player's own ship mesh, for the cockpit
/// occlusion test. Built once per ship from its collider mesh and cached.
///
/// A spatial grid over the triangles suits the shape: a ship's surface is a
/// thin shell in an otherwise-empty AABB, so a ray through the interior
/// costs nothing and a ray at the hull tests only nearby triangles rather
/// than all of them.
/// </summary>
internal sealed class Occluders
{
    private Mesh _mesh;
    private Transform3D _xform;
    private Dictionary<(int, int, int), List<int>> _cells;
    private Vector3[] _v;
    /// <summary>
    /// Static timing totals, summed over every instance and never reset here.
    /// </summary>
    public static double FacesMs, IndexMs;
    private const float Cell = 0.5f, Reach = 0.1f;  // m, m: grid cell / how far toward the eye to look

    public Occluders(Mesh mesh, Transform3D x)
    {
        _mesh = mesh;
        _xform = x;
        _v = Array.Empty<Vector3>();
    }

    /// <summary>
    /// FloorToInt keeps negative coordinates in their own cell: -0.2 / 0.5 = -0.4 maps to cell -1,
    /// not 0.
    /// </summary>
    private static (int, int, int) Key(Vector3 p) => (
        Mathf.FloorToInt(p.X / Cell), Mathf.FloorToInt(p.Y / Cell), Mathf.FloorToInt(p.Z / Cell));

    private void Index()
    {
        _cells = new Dictionary<(int, int, int), List<int>>();
        ulong t0 = Time.GetTicksUsec();
        _v = _mesh.GetFaces();
        FacesMs += (Time.GetTicksUsec() - t0) / 1000.0;
        t0 = Time.GetTicksUsec();
        // Vertices are moved into query space once, so each ray test needs no transform.
        for (var i = 0; i < _v.Length; i++) _v[i] = _xform * _v[i];
        // GetFaces yields three vertices per triangle; a bucket stores the first index, and
        // Blocked reads t, t+1 and t+2.
        for (int i = 0; i + 2 < _v.Length; i += 3)
        {
            var lo = _v[i].Min(_v[i + 1]).Min(_v[i + 2]);
            var hi = _v[i].Max(_v[i + 1]).Max(_v[i + 2]);
            // A triangle spanning x 0.2 to 1.3 covers x cells 0 to 2.
            var (x0, y0, z0) = Key(lo);
            var (x1, y1, z1) = Key(hi);
            // A triangle spanning many cells would land in every one of them;
            // such triangles are left out of the grid.
            if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) * (z1 - z0 + 1) > 216) continue;
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                    {
                        if (!_cells.TryGetValue((x, y, z), out var bucket)) _cells[(x, y, z)] = bucket = new();
                        bucket.Add(i);
                    }
        }
        IndexMs += (Time.GetTicksUsec() - t0) / 1000.0;
    }

    /// <summary>Does anything solid lie between <paramref name="p"/> and the
    /// eye along the unit vector <paramref name="n"/>?</summary>
    public bool Blocked(Vector3 p, Vector3 n)
    {
        // The grid is built lazily on the first query.
        if (_cells == null) Index();
        // The origin is nudged off the surface p lies on, so that surface's own triangle does not
        // register a hit at distance zero.
        var o = p + n * .004f;
        var a = Key(o);
        var b = Key(o + n * Reach);
        // When both ends share a cell, that bucket is tested once, not twice.
        var cells = a == b ? new[] { a } : new[] { a, b };
        foreach (var c in cells)
        {
            if (!_cells.TryGetValue(c, out var bucket)) continue;
            if (bucket.Any(t =>
            {
                var T = Hit(o, n, _v[t], _v[t + 1], _v[t + 2]);
                // Only hits strictly between the origin and Reach toward the eye count.
                return T > 0 && T < Reach;
            })) return true;
        }
        return false;
    }

    /// <summary>Möller–Trumbore; the hit distance along <paramref name="d"/>,
    /// or -1 for a miss. No normalisation of the triangle's own normal — the
    /// determinant already scales with it.</summary>
    private static float Hit(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c)
    {
        var e1 = b - a;
        var e2 = c - a;
        var h = d.Cross(e2);
        var det = e1.Dot(h);
        // A near-zero determinant means the ray runs parallel to the triangle's plane.
        if (Mathf.Abs(det) < 1e-9f) return -1;
        var inv = 1 / det;
        var s = o - a;
        var u = s.Dot(h) * inv;
        if (u < 0 || u > 1) return -1;
        var q = s.Cross(e1);
        var v = d.Dot(q) * inv;
        if (v < 0 || u + v > 1) return -1;
        return e2.Dot(q) * inv;
    }
}
