/*
 * Turns ship motion or thruster levels into positional RCS bursts and tails plus engine loops.
 * UpdateRaid runs each frame: it advances Clock, picks up to seven non-debris ships within 2000
 * units (own ship first), and builds a ThrustSample from prediction or the latest snapshot. It
 * then feeds authoritative cluster levels, through FromThrottles for the own ship (using a cached
 * thruster-to-cluster map) or FromActivity for others, before calling StepShip. StepShip uses
 * those levels while they are under half a second old, otherwise derives them from smoothed
 * acceleration, and applies hysteresis and debounce before Fire claims a voice. Ships not stepped
 * for over half a second have their players freed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Flight;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Audio;

/// <summary>
/// RCS thruster directionality. Each ship's hull is split into body-space clusters whose activity
/// comes from authoritative throttles/activity or from measured acceleration and angular
/// acceleration. Silence-threshold hysteresis plus per-cluster retrigger debounce keep threshold
/// settling from retriggering bursts. Up to three simultaneous voices per ship, one per active
/// cluster, plus main, boost and reverse engine loops.
/// </summary>
public sealed partial class ThrusterAudio : Node
{
    /// <summary>
    /// Burst/tail voices per ship; when all are busy, Fire steals the one that started earliest.
    /// </summary>
    public const int VoicesPerShip = 3;

    public const int MaxShips = 6;

    /// <summary>
    /// Must match the length of Dirs; every per-cluster array in Ship is sized by it.
    /// </summary>
    public const int Clusters = 14;

    /// <summary>
    /// Also caps the smoothed acceleration magnitude in StepShip, not only the players'
    /// MaxDistance.
    /// </summary>
    public const float Range = 2000f;

    /// <summary>
    /// Hysteresis: an idle cluster starts firing above On and a firing one stops only below Off, so
    /// act 0.2 keeps whichever state it had. A new burst also needs Retrigger seconds since that
    /// cluster's last onset.
    /// </summary>
    public const float On = 0.3f, Off = 0.15f, Retrigger = 0.12f;

    private readonly Dictionary<int, Ship> _ships = [];

    /// <summary>
    /// Latches true once any other ship reports nonzero Thrust; until then other ships get no
    /// FromActivity levels and run on measured motion.
    /// </summary>
    private bool _activitySeen;

    /// <summary>
    /// Fixed seed; picks sample variants and pitch jitter.
    /// </summary>
    private readonly Random _rng = new(9);

    /// <summary>
    /// Seconds summed by Tick; Seen, ExternalUntil, LastFire and the voice times are all on this
    /// clock.
    /// </summary>
    public float Clock { get; private set; }

    public bool Interior { get; set; }

    public IReadOnlyDictionary<int, Ship> Ships => _ships;

    /// <summary>Cluster geometry in BODY space.</summary>
    private static readonly Vector3[] Dirs =
    [
        new(1, 0, -0.8f), new(-1, 0, -0.8f), new(1, 0, 0.8f), new(-1, 0, 0.8f),
        new(0, 1, -0.8f), new(0, -1, -0.8f), new(0, 1, 0.8f), new(0, -1, 0.8f),
        new(0, 0, -1), new(0, 0, 1), new(1, 0, 0), new(-1, 0, 0), new(0, 1, 0), new(0, -1, 0),
    ];

    /// <summary>Body-space center and outward direction for cluster i of ship s.</summary>
    public static (Vector3 pos, Vector3 dir) Cluster(Ship s, int i)
    {
        // Position is Dirs scaled by the half extents, e.g. Dirs[0] gives Center + (Half.X, 0,
        // -0.8·Half.Z).
        var d = Dirs[i];
        // Entries with any X or Y drop their Z, so Dirs[0] points along (1,0,0); only the pure ±Z
        // entries keep Z.
        var flat = new Vector3(d.X, d.Y, Mathf.Abs(d.X) + Mathf.Abs(d.Y) > 0 ? 0 : d.Z).Normalized();
        return (s.Center + (d * s.Half), flat);
    }

    public Ship Ensure(int id, Aabb bounds)
    {
        // Geometry is fixed by the first call; later bounds for the same id are ignored.
        if (_ships.TryGetValue(id, out var s)) return s;
        s = new Ship { Id = id, Center = bounds.GetCenter(), Half = bounds.Size / 2 };
        for (var v = 0; v < VoicesPerShip; v++) s.Voices[v] = Player($"S{id}V{v}", 20);
        s.Main = Player($"S{id}Main", 40);
        s.Boost = Player($"S{id}Boost", 40);
        s.Reverse = Player($"S{id}Rev", 30);
        _ships[id] = s;
        return s;
    }

    private AudioStreamPlayer3D Player(string name, float unit)
    {
        var p = new AudioStreamPlayer3D
        {
            Name = name,
            Bus = "SFX",
            UnitSize = unit,
            MaxDistance = Range,
            PanningStrength = 0.8f,
            AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseSquareDistance,
            DopplerTracking = AudioStreamPlayer3D.DopplerTrackingEnum.Disabled,
        };
        // Players must be in the tree: Fire and Loop only call Play when IsInsideTree holds.
        AddChild(p);
        return p;
    }

    public void Remove(int id)
    {
        if (!_ships.Remove(id, out var s)) return;
        // Frees all voices and the three loop players.
        foreach (var p in s.Voices.Append(s.Main).Append(s.Boost).Append(s.Reverse)) p.QueueFree();
    }

    /// <summary>Authoritative cluster, reverse and main levels for a ship, valid for half a second.</summary>
    public void External(int id, float[]? clusters, float reverse, float? main = null)
    {
        if (!_ships.TryGetValue(id, out var s)) return;
        s.ExternalAct = clusters;
        s.ExternalReverse = reverse;
        s.ExternalMain = main;
        // StepShip treats these levels as current only until this time, then falls back to
        // measured motion.
        s.ExternalUntil = Clock + 0.5f;
    }

    /// <summary>Nearest-ray mapping: each thruster → the body cluster whose outward direction
    /// maximizes alignment plus a position-proximity bonus. -1 = main engine, -2 = reverse.</summary>
    public static int[] MapThrusters(Ship s, IReadOnlyList<(Vector3 pos, Vector3 dir)> thrusters)
    {
        var map = new int[thrusters.Count];
        for (var i = 0; i < thrusters.Count; i++)
        {
            var (p, dir) = thrusters[i]; dir = dir.Normalized(); // defensive
            // Engine/reverse require a strong alignment along the long axis (>0.9).
            if (dir.Z < -0.9f) map[i] = -1;
            else if (dir.Z > 0.9f) map[i] = -2;
            else
            {
                // Divides per axis by the half extents, floored at 0.1 so flat hulls don't divide
                // by zero, giving the thruster's place in a unit box.
                var q = (p - s.Center) / new Vector3(Mathf.Max(s.Half.X, 0.1f), Mathf.Max(s.Half.Y, 0.1f), Mathf.Max(s.Half.Z, 0.1f));
                // A thruster at the center gets no proximity term and is placed by direction
                // alone.
                var qn = q.LengthSquared() > 1e-6f ? q.Normalized() : Vector3.Zero;
                var best = float.NegativeInfinity;
                for (var d = 0; d < Clusters; d++)
                {
                    var out_ = Cluster(s, d).dir;
                    // Alignment counts double the position term; ties keep the lower cluster index
                    // because the comparison is strict.
                    var v = (2f * out_.Dot(-dir)) + qn.Dot(Dirs[d].Normalized());
                    if (v > best) { best = v; map[i] = d; }
                }
            }
        }
        return map;
    }

    /// <summary>Own-predicted mode: push the throttles through the thruster map, reverse and
    /// main engine kept separate.</summary>
    public void FromThrottles(Ship s, ReadOnlySpan<float> throttles)
    {
        // Each cluster takes the highest throttle among thrusters mapped to it.
        var clusters = new float[Clusters];
        var main = 0f; var aft = 0f;
        // Stops at the shorter of throttles and map, so an empty map yields all-zero levels.
        for (var i = 0; i < throttles.Length && i < s.ThrusterCluster.Length; i++)
        {
            var t = Mathf.Clamp(throttles[i], 0, 1);
            switch (s.ThrusterCluster[i])
            {
                case -2: aft = Mathf.Max(aft, t); break;
                case -1: main = Mathf.Max(main, t); break;
                default: clusters[s.ThrusterCluster[i]] = Mathf.Max(clusters[s.ThrusterCluster[i]], t); break;
            }
        }
        // Goes through External, which also refreshes the half-second validity window.
        External(s.Id, clusters, aft, main);
    }

    /// <summary>Measured fallback for other ships: per-direction and rotation activity spread
    /// onto the clusters.</summary>
    public void FromActivity(Ship s, ThrusterActivity a)
    {
        var act = new float[Clusters];
        // Each group is the Dirs entries sharing one sign on one axis, e.g. 1, 3 and 11 all have
        // negative X; Rotation lights the diagonal set 0, 3, 4, 7.
        void Side(int[] idx, float v) { foreach (var i in idx) act[i] = Mathf.Max(act[i], v); }
        Side([1, 3, 11], a.Toward(Direction.A));
        Side([0, 2, 10], a.Toward(Direction.B));
        Side([5, 7, 13], a.Toward(Direction.C));
        Side([4, 6, 12], a.Toward(Direction.D));
        Side([0, 3, 4, 7], a.Rotation);
        External(s.Id, act, a.Toward(Direction.E), a.Main);
    }

    public void Tick(float dt) => Clock += dt;

    /// <summary>Advance one ship's firing-onset engine from a fresh predicted/interpolated sample.</summary>
    public void StepShip(Ship s, in ThrustSample x, float dt, bool own)
    {
        // Refreshing Seen keeps the ship out of UpdateRaid's stale sweep.
        s.Seen = Clock;
        s.Xform = x.Xform;
        // Inverse rotation brings world acceleration into body space to match the cluster
        // geometry.
        var inv = x.Xform.Basis.Orthonormalized().Inverse();
        // The first sample, or a zero dt, only records velocities, since no derivative can be
        // taken.
        if (!s.Init || dt <= 0)
        {
            s.Init = true;
            (s.PrevVel, s.PrevW) = (x.Vel, x.AngVel);
        }
        else
        {
            var accel = inv * ((x.Vel - s.PrevVel) / dt);
            var alpha = (x.AngVel - s.PrevW) / dt;
            // At 60 fps f ≈ 0.17, so each frame moves a sixth of the way to the new value; dt ≥
            // 0.1 replaces it outright.
            var f = Mathf.Clamp(dt * 10f, 0, 1);
            s.Accel = s.Accel.Lerp(accel.IsFinite() ? accel : Vector3.Zero, f);
            s.Alpha = s.Alpha.Lerp(alpha.IsFinite() ? alpha : Vector3.Zero, f);
            // Either smoothed value past its cap resets both to zero rather than firing every
            // cluster.
            if (s.Accel.Length() > Range || s.Alpha.Length() > 200f) s.Accel = s.Alpha = Vector3.Zero;
            (s.PrevVel, s.PrevW) = (x.Vel, x.AngVel);
        }
        var authoritative = s.ExternalAct is not null && Clock < s.ExternalUntil;
        var bus = Interior ? "SFX_Muffled" : "SFX";
        for (var c = 0; c < Clusters; c++)
        {
            var (p, dir) = Cluster(s, c);
            float act;
            // ExternalAct must hold at least Clusters entries.
            if (authoritative) act = s.ExternalAct![c];
            else
            {
                // Torque across this cluster's lever plus forward accel, negated.
                var t = -((s.Alpha.Cross(p - s.Center) * 0.25f) + (new Vector3(s.Accel.X, s.Accel.Y, Mathf.Max(0, s.Accel.Z)) * 0.08f));
                // Projection 0.4 gives 0 and 2.9 gives 1; e.g. 1.65 gives 0.5.
                act = Mathf.Clamp((t.Dot(dir) - 0.4f) / 2.5f, 0, 1);
            }
            s.Act[c] = act;
            var was = s.Firing[c];
            var firing = was ? act > Off : act > On;
            s.Firing[c] = firing;
            if (firing && !was && Clock - s.LastFire[c] >= Retrigger) { s.LastFire[c] = Clock; s.Onsets++;
                // Gain runs from about -6 dB at act 0 to 0 dB at act 1, with the own ship a
                // further 6 dB quieter.
                Fire(s, c, $"rcs_burst_{1 + _rng.Next(6)}", (own ? -6f : 0) + Mathf.LinearToDb(0.5f + (0.5f * act)), bus); }
            else if (was && !firing) { s.Tails++; Fire(s, c, $"rcs_tail_{1 + _rng.Next(2)}", own ? -12f : -6f, bus); }
        }
        for (var v = 0; v < VoicesPerShip; v++)
        {
            // Sounding voices track their cluster as the ship moves.
            if (s.VoiceEnd[v] > Clock) s.Voices[v].Position = x.Xform * Cluster(s, s.VoiceCluster[v]).pos;
            s.Voices[v].Bus = bus; // interior re-bus takes effect on voices still sounding
        }
        // Measured reverse level starts at body Z acceleration 1 and is full at 13.
        var rv = authoritative ? s.ExternalReverse : Mathf.Clamp((s.Accel.Z - 1f) / 12f, 0, 1);
        // Slews at 4 per second, so 0 to 1 takes a quarter second.
        s.ReverseLevel = Mathf.MoveToward(s.ReverseLevel, rv, dt * 4f);
        Loop(s.Reverse, "eng_reverse_loop", s.ReverseLevel, own ? -8f : -2f, 0.95f + (0.1f * s.ReverseLevel), x.Xform * Cluster(s, 8).pos, bus);
        if (!own)
        {
            // Other ships: engine loops follow the authoritative main level or the measured throttle, plus boost.
            s.MainLevel = Mathf.MoveToward(s.MainLevel, authoritative && s.ExternalMain is { } m ? m : x.Throttle, dt * 3f);
            // Cluster 9 is the pure +Z entry; main and boost loops sit there, reverse at cluster
            // 8.
            var engPos = x.Xform * Cluster(s, 9).pos;
            Loop(s.Main, "eng_thrust_loop", s.MainLevel, -4f, 0.85f + (0.3f * s.MainLevel), engPos, bus);
            Loop(s.Boost, "eng_boost_loop", x.Boost ? 1f : 0f, -6f, 1f, engPos, bus);
        }
    }

    private void Fire(Ship s, int cluster, string name, float db, string bus)
    {
        var stream = AudioCatalog.Sfx(name);
        // A missing sound claims no voice and records no cluster.
        if (stream is null) return;
        // First voice whose end time has passed.
        var v = Array.FindIndex(s.VoiceEnd, e => e <= Clock);
        // No free voice: take the earliest-started one and count the steal.
        if (v < 0) { v = Array.IndexOf(s.VoiceStart, s.VoiceStart.Min()); s.Steals++; }
        var p = s.Voices[v];
        p.Stop();
        p.Stream = stream;
        p.Bus = bus; // stamp at onset: the interior flag can flip between fires
        (p.VolumeDb, p.PitchScale) = (db, 0.95f + ((float)_rng.NextDouble() * 0.1f));
        // Uses the transform stored by the latest StepShip.
        p.Position = s.Xform * Cluster(s, cluster).pos;
        s.VoiceCluster[v] = cluster;
        s.VoiceStart[v] = Clock;
        // The end time from stream length is how a later Fire learns the voice is free; it is set
        // even if Play is skipped below.
        s.VoiceEnd[v] = Clock + (float)stream.GetLength();
        if (p.IsInsideTree()) p.Play();
    }

    /// <summary>Start/stop and live edits for an engine loop; restarts a loop that was
    /// stopped while its level is still nonzero.</summary>
    private static void Loop(AudioStreamPlayer3D p, string name, float level, float db, float pitch, Vector3 pos, string bus)
    {
        p.Bus = bus;
        p.Position = pos;
        // At or below 0.02 the loop stops and keeps its old volume and pitch.
        if (level <= 0.02f) { if (p.Playing) p.Stop(); return; }
        // Stream is fetched once and kept.
        p.Stream ??= AudioCatalog.Sfx(name);
        p.VolumeDb = Mathf.LinearToDb(level) + db;
        p.PitchScale = pitch;
        if (!p.Playing && p.IsInsideTree()) p.Play();
    }

    /// <summary>Drive in-range ships each render frame: own ship plus the nearest others,
    /// seven at most, within 2 km.</summary>
    public void UpdateRaid(RaidSession raid, AudioContext c, float dt)
    {
        Tick(dt);
        Interior = c.Mode is ViewMode.Walking or ViewMode.Station;
        // Session ended, no view, or own ship unknown: drop all ship audio.
        if (c.End is not null || c.Mode == ViewMode.None || !raid.C.Ships.TryGetValue(raid.C.MyShip, out var me))
        {
            // Copies the keys because Remove edits the dictionary.
            foreach (var id in _ships.Keys.ToList()) Remove(id);
            return;
        }
        var here = me.Latest.Pos;
        // The own ship sorts first with key -1; the rest by squared distance.
        foreach (var s in raid.C.Ships.Values.Where(s => !s.Debris && s.Latest.Pos.DistanceSquaredTo(here) < 2000f * 2000f).OrderBy(s => s.Id == raid.C.MyShip ? -1f : s.Latest.Pos.DistanceSquaredTo(here)).Take(7))
        {
            var st = Ensure(s.Id, ShipGeometry.Bounds(s.Bp, GameData.Modules));
            var own = s.Id == raid.C.MyShip;
            // Only the predicted own-ship sample carries Boost; snapshot samples leave it false.
            var sample = own && raid.C.Predicting
                ? new ThrustSample
                {
                    Xform = s.Xform(new Vector3(raid.C.Predicted.Position.X, raid.C.Predicted.Position.Y, raid.C.Predicted.Position.Z),
                        new Quaternion(raid.C.Predicted.Orientation.X, raid.C.Predicted.Orientation.Y, raid.C.Predicted.Orientation.Z, raid.C.Predicted.Orientation.W)),
                    Vel = new Vector3(raid.C.Predicted.LinearVelocity.X, raid.C.Predicted.LinearVelocity.Y, raid.C.Predicted.LinearVelocity.Z),
                    AngVel = new Vector3(raid.C.Predicted.AngularVelocity.X, raid.C.Predicted.AngularVelocity.Y, raid.C.Predicted.AngularVelocity.Z),
                    Throttle = s.Latest.Throttle / 255f,
                    Boost = raid.Boosting,
                }
                : new ThrustSample
                {
                    Xform = s.Xform(s.Latest.Pos, s.Latest.Rot),
                    Vel = s.Latest.Vel,
                    AngVel = s.Latest.AngVel,
                    Throttle = s.Latest.Throttle / 255f,
                };
            if (own)
            {
                // With no throttles the own ship gets no external levels and runs on measured
                // motion.
                if (raid.C.OwnThrusterThrottles.Length > 0)
                {
                    // recompute the map whenever the ship's stats object changes
                    if (!ReferenceEquals(st.MapKey, s.Stats))
                    {
                        st.MapKey = s.Stats;
                        st.ThrusterCluster = MapThrusters(st, [.. s.Stats.Thrusters.Select(t =>
                            (new Vector3(t.Position.X, t.Position.Y, t.Position.Z), new Vector3(t.Direction.X, t.Direction.Y, t.Direction.Z)))]);
                    }
                    FromThrottles(st, raid.C.OwnThrusterThrottles);
                }
            }
            else
            {
                _activitySeen |= s.Latest.Thrust != 0;
                if (_activitySeen) FromActivity(st, s.Thrusters);
            }
            StepShip(st, sample, dt, own);
        }
        // Copied to a list because Remove edits the dictionary during the sweep.
        foreach (var st in _ships.Values.Where(s => Clock - s.Seen > 0.5f).ToList()) Remove(st.Id);
    }

    /// <summary>
    /// Per-ship audio state owned by this node.
    /// </summary>
    public sealed class Ship
    {
        public int Id;
        /// <summary>
        /// Accel and Alpha are the smoothed values from StepShip; PrevVel and PrevW are the last
        /// sample.
        /// </summary>
        public Vector3 Center, Half, Accel, Alpha, PrevVel, PrevW;
        public bool Init;
        public AudioStreamPlayer3D Main = null!, Boost = null!, Reverse = null!;
        public float ReverseLevel, MainLevel, Seen, ExternalUntil;
        public float[]? ExternalAct;
        public float? ExternalMain;
        /// <summary>Thruster map cache key.</summary>
        public object? MapKey;
        public float ExternalReverse;
        /// <summary>
        /// Indexed by thruster: -1 main engine, -2 reverse, otherwise a cluster index.
        /// </summary>
        public int[] ThrusterCluster = [];
        /// <summary>
        /// Counters, only incremented.
        /// </summary>
        public int Onsets, Tails, Steals;

        public Transform3D Xform;
        public readonly float[] Act = new float[Clusters];
        public readonly float[] LastFire = new float[Clusters];
        public readonly bool[] Firing = new bool[Clusters];
        public readonly AudioStreamPlayer3D[] Voices = new AudioStreamPlayer3D[VoicesPerShip];
        public readonly int[] VoiceCluster = new int[VoicesPerShip];
        public readonly float[] VoiceStart = new float[VoicesPerShip];
        public readonly float[] VoiceEnd = new float[VoicesPerShip];
        public readonly float[] Scratch = new float[Clusters];

        public int ActiveVoices(float clock) => VoiceEnd.Count(e => e > clock);
    }
}
