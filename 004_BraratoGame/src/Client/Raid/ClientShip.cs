/*
 * Keeps the client-side view of raid ships and cargo containers. A ship buffers timestamped
 * network poses and turns them into a smooth pose for any render time: Hermite position, rotation
 * blended from both ends, and brief extrapolation past the newest pose. RecomputeStats rebuilds
 * stats, centre of mass and interior from Modules, so it has to run again after Modules changes,
 * because Xform relies on Com.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Ships;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;

namespace Brarato.Game.Client.Raid;

public sealed class ClientShip
{
    public int Id;
    public Guid ShipId;
    public string Name = "";
    public string Faction = "";
    public bool Npc;
    public bool Debris;
    public required Blueprint Bp;
    public required ShipGrid Grid;
    public Vector3 Com;

    public readonly Dictionary<int, (float Hp, ModuleStatus Status)> Modules = [];
    public ShipStats Stats = ShipStats.Empty;
    public InteriorGrid Interior = new();
    public Func<int, bool> SealedSource;

    public readonly List<(float T, ShipPoseNet P)> Poses = [];
    public ShipPoseNet Latest;
    public int Extrapolated;
    public bool ArrivalSeen;
    public bool Extracting;
    public float ExtractT, ExtractTotal;

    public ThrusterActivity Thrusters => new(Latest.Thrust);

    public void RecomputeStats()
    {
        // Keys of all modules not Destroyed; both the stats calculation and the interior grid use
        // this list.
        var brk = Modules.Where(kv => kv.Value.St != ModuleStatus.Destroyed).Select(kv => kv.Key).ToList();
        Stats = ShipStatsCalculator.Compute(Grid, brk, s => Modules.TryGetValue(s, out var m) && m.St == ModuleStatus.Operational);
        Com = ShipGeometry.V(Stats.CenterOfMass);
        Interior = new InteriorGrid(Grid, brk) { SlotSealed = SealedSource };
    }

    /// <summary>
    /// The origin is shifted by the rotated Com so that the centre of mass, not the grid origin,
    /// lands at pos.
    /// </summary>
    public Transform3D Xform(Vector3 pos, Quaternion rot) => new(new Basis(rot), pos - new Basis(rot) * Com);

    public (Vector3 Pos, Quaternion Rot, Vector3 Vel) Sample(float t)
    {
        if (Poses.Count == 0) return (Latest.Pos, Latest.Rot, Latest.Vel);
        for (int i = Poses.Count - 1; i > 0; i--)
        {
            var (t0, a) = Poses[i - 1];
            var (t1, b) = Poses[i];
            // Pairs are scanned newest first, and the first interval that contains t is used.
            if (!(t >= t0 && t <= t1)) continue;
            // Max avoids dividing by zero when two poses share a timestamp; t0=1, t1=1.1, t=1.05
            // gives u=0.5.
            float u = (t - t0) / Mathf.Max(t1 - t0, 1e-4f);
            float h = t1 - t0;
            // Scaling the velocities by h turns them into tangents for the unit parameter u.
            var pos = HermitePos(a.Pos, a.Vel * h, b.Pos, b.Vel * h, u);
            // Each end rotation is advanced toward t by its own angular velocity, then the two are
            // blended with a smoothstep weight.
            var rot = Advance(a.Rot, a.AngVel, u * h)
                .Slerp(Advance(b.Rot, b.AngVel, (u - 1f) * h), u * u * (3f - 2f * u)).Normalized();
            return (pos, rot, a.Vel.Lerp(b.Vel, u));
        }
        var (te, last) = Poses[^1];
        if (t > te)
        {
            Extrapolated++;
            // Extrapolation is capped at 0.25 s. Extrapolated counts each such sample.
            float dt = Mathf.Min(t - te, 0.25f);
            var om = new Basis(last.Rot) * last.AngVel;
            var q = om.LengthSquared() > 1e-8f ? new Quaternion(om.Normalized(), om.Length() * dt) * last.Rot : last.Rot;
            return (last.Pos + last.Vel * dt, q.Normalized(), last.Vel);
        }
        // A t earlier than the oldest pose clamps to that pose.
        return (Poses[0].P.Pos, Poses[0].P.Rot, Poses[0].P.Vel);
    }

    private static Quaternion Advance(Quaternion q, Vector3 bodyOmega, float dt)
    {
        var w = new Basis(q) * bodyOmega;
        float a = w.Length() * dt;
        // Tiny or NaN angles return q unchanged, so a zero axis is never normalized.
        return !(Mathf.Abs(a) > 1e-7f) ? q : (new Quaternion(w.Normalized(), a) * q).Normalized();
    }

    private static Vector3 HermitePos(Vector3 p0, Vector3 m0, Vector3 p1, Vector3 m1, float t)
    {
        float t2 = t * t, t3 = t2 * t;
        return (2 * t3 - 3 * t2 + 1) * p0 + (t3 - 2 * t2 + t) * m0 + (-2 * t3 + 3 * t2) * p1 + (t3 - t2) * m1;
    }
}

public sealed class ClientContainer
{
    public int Id;
    public Vector3 Pos, Vel;
    public string Label = "";
    public readonly List<(string Kind, int Qty)> Items = [];
}

public sealed record RaidEndInfo(EndReason Reason, string Text, float Time, int Kills, List<(string Kind, int Qty)> Cargo);

/// <summary>Other names for a module entry's hp and status.</summary>
public static class ModuleEntryNames
{
    /// <summary>
    /// These aliases let code such as RecomputeStats read an entry's status as St.
    /// </summary>
    extension((float Hp, ModuleStatus Status) m)
    {
        public float hp => m.Hp;
        public ModuleStatus status => m.Status;
        public ModuleStatus St => m.Status;
        public ModuleStatus Health => m.Status;
    }
}
