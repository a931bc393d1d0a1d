using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Godot;
using Brarato.Core.Ships;
using Int3 = Brarato.Core.Int3;

namespace Brarato.Game.Sim;

/// One plottable face quad: the cell, the face direction, and the four
/// corners of the quad.
public readonly record struct ShellQuad(
    Int3 Cell, Int3 Dir, Godot.Vector3 A, Godot.Vector3 B, Godot.Vector3 C, Godot.Vector3 D);

public static class InteriorShellGeometry
{
    /// <summary>
    /// Plates sit 0.05 inside the cell face, so the plates of two cells never share a plane.
    /// </summary>
    public const float Inset = 0.05f;
    /// <summary>
    /// Each plate extends 0.02 past the cell edge, so neighbouring plates overlap instead of
    /// leaving seams.
    /// </summary>
    public const float Overlap = 0.02f;
    public const float GlazeHalfWidth = 0.62f;
    public const float GlazeLo = -0.27f;
    public const float GlazeHi = 0.77f;

    public static readonly Int3[] Dirs = {
        new( 1,0,0), new(-1,0,0), new(0,1,0), new(0,-1,0), new(0,0,1), new(0,0,-1) };

    /// Every closed face of a walkable cell that is not a window, as one
    /// plate quad each.
    public static List<ShellQuad> Build(InteriorGrid g)
    {
        var quads = new List<ShellQuad>();
        float hp = InteriorGrid.CellSize / 2f;
        // A fixed visiting order keeps the quad list the same from run to run.
        foreach (var c in g.Walkable.OrderBy(c => c.Y).ThenBy(c => c.X).ThenBy(c => c.Z))
        {
            var center = InteriorGrid.CellCenter(c);
            foreach (var d in Dirs)
            {
                // An open face gets no plate, and a window face gets a frame instead.
                if (g.Connected(c, c + d)) continue;
                if (g.IsWindow(c, d)) continue;
                var n = new Godot.Vector3(d.X, d.Y, d.Z);
                var face = center + n * (hp - Inset);
                var (u, v) = Axes(n);
                float e = hp + Overlap;
                quads.Add(new ShellQuad(c, d,
                    face + (-u - v) * e, face + (u - v) * e, face + (u + v) * e, face + (-u + v) * e));
            }
        }
        return quads;
    }

    /// The plate framing each room window's pane, as geometry.
    public static List<ShellQuad> WindowFrames(InteriorGrid g)
    {
        var quads = new List<ShellQuad>();
        float hp = InteriorGrid.CellSize / 2f;
        float frameEdge = hp + Overlap;
        foreach (var c in g.Walkable.OrderBy(c => c.Y).ThenBy(c => c.X).ThenBy(c => c.Z))
        foreach (var d in Dirs)
        {
            // For side faces Axes gives u pointing straight up. The pane therefore spans 0.27
            // below to 0.77 above the face centre, and 0.62 to either side.
            if (d.Y != 0) continue; // horizontal faces only
            if (g.Connected(c, c + d)) continue;
            if (!g.IsRoomWindow(c, d)) continue;
            var n = new Godot.Vector3(d.X, d.Y, d.Z);
            var center = InteriorGrid.CellCenter(c);
            var face = center + n * (hp - Inset);
            var (u, v) = Axes(n);

            // Four bars of plate around the pane, which spans GlazeLo..GlazeHi
            // along u and +-GlazeHalfWidth along v.
            static void Add(List<ShellQuad> quads, Int3 c, Int3 d, Godot.Vector3 center, Godot.Vector3 u, Godot.Vector3 v,
                float frameEdge, float u0, float u1, float v0, float v1)
                => quads.Add(new ShellQuad(c, d,
                    center + u * u0 + v * v0, center + u * u1 + v * v0,
                    center + u * u1 + v * v1, center + u * u0 + v * v1));
            // The bottom and top bars span the full width. The two side bars fill only the pane's
            // height between them, so no bars overlap.
            Add(quads, c, d, face, u, v, frameEdge, -frameEdge, GlazeLo, -frameEdge, frameEdge);
            Add(quads, c, d, face, u, v, frameEdge, GlazeHi, frameEdge, -frameEdge, frameEdge);
            Add(quads, c, d, face, u, v, frameEdge, GlazeLo, GlazeHi, -frameEdge, -GlazeHalfWidth);
            Add(quads, c, d, face, u, v, frameEdge, GlazeLo, GlazeHi, GlazeHalfWidth, frameEdge);
        }
        return quads;
    }

    /// Orthonormal pair spanning the plane perpendicular to `n`. The
    /// reference axis is projected off `n` first, and switched when `n` is
    /// nearly vertical, so the cross product never goes degenerate.
    public static (Godot.Vector3 U, Godot.Vector3 V) Axes(Godot.Vector3 n)
    {
        // For n = (1,0,0), u is (0,1,0) and v = n × u = (0,0,1).
        var ref1 = Mathf.Abs(n.Y) > 0.5f ? Godot.Vector3.Right : Godot.Vector3.Up;
        var u = (ref1 - n * ref1.Dot(n)).Normalized();
        var v = n.Cross(u).Normalized();
        return (u, v);
    }
}
