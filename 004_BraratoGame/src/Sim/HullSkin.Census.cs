using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Godot;

namespace Brarato.Game.Sim;

/// <summary>
/// The skin's measures read back after a build: the lofted shell's stations, the nose, the door
/// proxies, and the columns (XZ boxes) pieces and doors stand in.
/// </summary>
public static partial class HullSkin
{
    /// <summary>The shell's standoff from the cells it wraps.</summary>
    internal const float ShellStandoff = ShellGap;

    /// <summary>One station of the lofted shell: its Z, its X reach and its top.</summary>
    public readonly record struct EnvStation(float Z, float MinX, float MaxX, float Top);

    /// <summary>The frame standing in for the skin at a door, by its position; NaN when the door has none.</summary>
    public readonly record struct DoorProxy(ProxyPos Pos, string? Piece);

    /// <summary>A door proxy's position: equal to a piece origin as a whole, to a Z by its own Z.</summary>
    public readonly record struct ProxyPos(Vector3 At)
    {
        public static bool operator ==(Vector3 a, ProxyPos b) => a == b.At;
        public static bool operator !=(Vector3 a, ProxyPos b) => a != b.At;
        public static bool operator ==(ProxyPos a, float z) => a.At.Z == z;
        public static bool operator !=(ProxyPos a, float z) => a.At.Z != z;
    }

    /// <summary>One section of a lofted hull, between two stations.</summary>
    public readonly record struct LoftRecord(EnvStation Front, EnvStation Back);

    /// <summary>A hull lofted through the shell's stations from the spine back.</summary>
    public sealed record LoftedHull(float SpineZ, IReadOnlyList<LoftRecord> Records);

    /// <summary>The stations with Z measured from the rearmost one, and each station's half width.</summary>
    public static IEnumerable<(float RZ, float Half, float Top)> EnvProfile(IReadOnlyList<EnvStation> profile) =>
        profile.Select(s => (s.Z - profile[^1].Z, (s.MaxX - s.MinX) * 0.5f, s.Top));

    /// <summary>Where the door skin anchors (the spine's front) and the shell's half width nearest it.</summary>
    public static (float Anchor, float Half) DoorSkin(IReadOnlyList<EnvStation> profile, float spineZ)
    {
        if (profile.Count == 0) return (spineZ, 0f);
        var s = profile.MinBy(st => MathF.Abs(st.Z - spineZ));
        return (spineZ, (s.MaxX - s.MinX) * 0.5f);
    }

    /// <summary>The shell lofted through its stations from <paramref name="spineZ"/> back.</summary>
    public static LoftedHull EnvHullLofted(IReadOnlyList<EnvStation> profile, float spineZ)
    {
        var st = profile.Where(s => s.Z >= spineZ).ToList();
        return new LoftedHull(spineZ, st.Zip(st.Skip(1), (a, b) => new LoftRecord(a, b)).ToList());
    }

    /// <summary>The (X, Z) points a piece stands on: a proc piece's vertices, else the corners of the cells it hangs on.</summary>
    public static IEnumerable<(float X, float Z)> PieceXzPairs(HullPiece p)
    {
        if (IsProcPiece(p.Name) && ProcMeshes.TryGetValue(p.Name, out var m))
            return m.V.Select(v => p.Xform * v).Select(v => (v.X, v.Z));
        float c = ShipGeometry.Cell;
        return p.Deps.SelectMany(d => new[] { (d.X * c, d.Z * c), ((d.X + 1) * c, (d.Z + 1) * c) })
            .Append((p.Xform.Origin.X, p.Xform.Origin.Z));
    }

    /// <summary>The four corners of a lofted section.</summary>
    public static IEnumerable<(float X, float Z)> PieceXzPairs(LoftedHull h, LoftRecord rec) => new[]
    {
        (rec.Front.MinX, rec.Front.Z), (rec.Front.MaxX, rec.Front.Z), (rec.Back.MinX, rec.Back.Z), (rec.Back.MaxX, rec.Back.Z),
    };

    /// <summary>The columns of the open cells a piece claims: the cells it fills outside the modules.</summary>
    public static IEnumerable<Aabb2> CutPieceColumns(HullPiece p)
    {
        float c = ShipGeometry.Cell;
        return p.Occupies.Select(o => new Aabb2(o.X * c, o.Z * c, (o.X + 1) * c, (o.Z + 1) * c));
    }

    /// <summary>The area two columns share; 0 when they are apart or only touch.</summary>
    public static float ColumnOverlap(Aabb2 a, Aabb2 b) =>
        MathF.Max(0f, MathF.Min(a.MaxX, b.MaxX) - MathF.Max(a.MinX, b.MinX))
        * MathF.Max(0f, MathF.Min(a.MaxZ, b.MaxZ) - MathF.Max(a.MinZ, b.MinZ));

    /// <summary>The area the points' column shares with <paramref name="cut"/>.</summary>
    public static float ColumnOverlap(IEnumerable<(float X, float Z)> pairs, Aabb2 cut) => ColumnOverlap(Aabb2.FromPairs(pairs), cut);

    /// <summary>Whether the piece reaches into any of the columns.</summary>
    public static bool ColumnOverlap(IEnumerable<Aabb2> columns, HullPiece p)
    {
        var box = Aabb2.FromPairs(PieceXzPairs(p));
        return columns.Any(col => ColumnOverlap(box, col) > 0f);
    }

    /// <summary>Fills the result's shell, nose, door-proxy and proc-piece measures.</summary>
    private static void Census(Result r, Blueprint bp, ModuleCatalog cat, Dictionary<Int3, Mod> occ, float C)
    {
        var ahead = new Int3(0, 0, -1);
        int minX = occ.Keys.Min(c => c.X), maxX = occ.Keys.Max(c => c.X), minZ = occ.Keys.Min(c => c.Z);
        float cx = (minX + maxX + 1) * C * 0.5f;
        List<Vector3> Verts(Func<HullPiece, bool> which) => r.Pieces.Where(which)
            .SelectMany(p => ProcMeshes[p.Name].V.Select(v => p.Xform * v)).ToList();

        var shell = Verts(p => p.Kind is "env_shell" or "env_prow");
        foreach (var g in shell.GroupBy(v => MathF.Round(v.Z, 2)).OrderBy(g => g.Key))
            r.EnvProfile.Add(new EnvStation(g.Key, g.Min(v => v.X), g.Max(v => v.X), g.Max(v => v.Y)));
        r.EnvSpineZ = minZ * C;
        r.EnvStations = r.EnvProfile.Count;
        // A bow lofted ahead of the front cells, else none.
        r.EnvBowHalf = r.EnvProfile.Count > 0 && r.EnvProfile[0].Z < r.EnvSpineZ ? (r.EnvProfile[0].MaxX - r.EnvProfile[0].MinX) * 0.5f : 0f;
        r.BaseHexSpineAligned = r.EnvProfile.Count > 0 && r.EnvProfile.All(s => MathF.Abs((s.MinX + s.MaxX) * 0.5f - cx) < 0.01f);

        var prow = Verts(p => p.Kind == "env_prow");
        r.NoseBack = minZ * C;
        r.NoseWalledCell = occ.Keys.Where(c => c.Z == minZ).All(c => r.Exposed.Contains((c, ahead)));
        var pierced = r.OpenFaces.Where(f => f.Item2 == ahead).Select(f => f.Item1.Z * C).ToList();
        r.NoseDoorPierced = pierced.Count > 0 ? pierced.Min() : r.NoseBack;
        r.NoseDiscBack = prow.Count > 0 ? prow.Max(v => v.Z) : r.NoseBack;
        r.NoseMaxExtentHalf = prow.Count > 0 ? prow.Max(v => MathF.Abs(v.X - cx)) : 0f;
        r.BaylineCount = r.Count("env_strake");

        r.ProxyPieces.AddRange(r.Pieces.Where(p => p.Kind == "frame"));
        // The doors come from the blueprint's own rooms, joins and face edits included.
        var grid = new ShipGrid(bp, cat);
        var slots = ShipDoors.SlotsOf(grid);
        foreach (var (key, door) in ShipDoors.Doors(grid))
        {
            var cells = ShipDoors.ShifterCells(grid, key, slots, door);
            var proxy = r.ProxyPieces.FirstOrDefault(p => p.Deps.Any(cells.Contains));
            r.DoorProxyAt[key] = new DoorProxy(new ProxyPos(proxy?.Xform.Origin ?? new Vector3(float.NaN, float.NaN, float.NaN)), proxy?.Name);
        }

        r.Metal = r.Envelope > 0 ? XrayPalette.CenterlineCull : XrayPalette.Plain;
        r.CenterlineMethod = r.Envelope > 0 ? "convex_section" : "cells";
        var proc = r.Pieces.Where(p => IsProcPiece(p.Name)).ToList();
        r.ProcPieceCount = proc.Count;
        // A second UV set is unwrapped per triangle from its normal, so a proc mesh needs whole
        // triangles and one normal for each.
        r.MissingUv2 = proc.Count(p => !ProcMeshes.TryGetValue(p.Name, out var m) || m.V.Count == 0 || m.V.Count != m.N.Count * 3);
    }
}
