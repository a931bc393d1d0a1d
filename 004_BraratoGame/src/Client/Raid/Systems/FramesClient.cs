using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Flight;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;

namespace Brarato.Game.Client.Raid.Systems;

/// <summary>
/// A framed ship as the server last saw it: its carrier, dock flags, carrier-local flight state
/// and the bay it belongs to, stamped with the server time.
/// </summary>
public readonly record struct FrameSample(
    float T, int Carrier, byte Flags, FlightState Local, Vector3 BayCenter, Quaternion BayRot, Vector3 Door);

/// <summary>Pilot-seat side of the ship-frame state.</summary>
public sealed class FramesClient
{
    public readonly Dictionary<int, List<FrameSample>> History = new();
    /// <summary>
    /// Seconds of history kept per ship; trimming never drops below two samples, so interpolation
    /// always has a pair once two have arrived.
    /// </summary>
    private const float Keep = 1.5f;
    public float LastTime;

    public uint OwnAck;
    public int OwnCarrier;
    public byte OwnFlags;
    public Quaternion OwnBayRot = Quaternion.Identity;
    public Vector3 OwnDoor = Vector3.Forward;
    public FlightState PredLocal, PredPrev;
    public bool OwnFramed => OwnCarrier != 0;
    public Vector3 OwnBayCenter = Vector3.Zero;
    /// <summary>Shown minus predicted. Decays; reconciliation injects it on every correction.</summary>
    public Vector3 RenderOffset = Vector3.Zero;
    public float CorrectionMax, CorrectionSum;
    public int CorrectionCount;
    public int OwnEvaCarrier;
    public bool EvaSwitched;
    float[] _throttles = [];
    uint _dockSeq, _launchSeq;

    public void Read(ref ByteReader r, RaidClient c)
    {
        float t = r.F32(); LastTime = t;
        OwnAck = r.U32();
        int n = r.U16();
        bool ownSeen = false;
        for (int i = 0; i < n; i++)
        {
            int id = r.I32(), car = r.I32(); byte fl = r.U8();
            Vector3 bc = Vector3.Zero, door = Vector3.Forward; Quaternion bq = Quaternion.Identity;
            // The bay block is optional; without it the bay is at the origin, unrotated, with the
            // door facing forward.
            if (r.Bool()) { bc = r.Vec3(); bq = r.Quat(); door = r.Vec3(); }
            var loc = new FlightState
            {
                Position = ShipGeometry.N(r.Vec3()),
                Orientation = ShipGeometry.N(r.Quat()),
                LinearVelocity = ShipGeometry.N(r.Vec3()),
                AngularVelocity = ShipGeometry.N(r.Vec3()),
            };
            if (!History.TryGetValue(id, out var h)) History[id] = h = new();
            // Drop the whole history on a carrier switch so interpolation never reaches across frames.
            if (h.Count > 0 && h[^1].Carrier != car) { h.Clear(); }
            else if (h.Count > 0 && h[^1].T >= t)
            {
                // A stale repeat of our own ship still counts as seen, so it does not unframe us
                // below.
                ownSeen |= id == c.MyShip;
                continue;                           // sample from an earlier packet we already had
            }
            h.Add(new(t, car, fl, loc, bc, bq, door));
            while (h.Count > 2 && h[0].T < t - Keep) h.RemoveAt(0);
            if (id == c.MyShip)
            {
                ownSeen = true;
                ReconcileOwn(c, car, fl, loc, bc, bq, door);
            }
        }
        ReadEva(ref r, c, t);
        // Culled ships stop showing up in these packets; drop their histories right away.
        foreach (int id in History.Keys.Where(k => History[k].Count > 0 && History[k][^1].T < t - 0.001f).ToList()) History.Remove(id);
        // Our ship missing from the packet means it is no longer framed.
        if (!ownSeen) OwnCarrier = 0;
    }

    /// <summary>Every EVA'd pilot's carrier + last hull-local position.</summary>
    public readonly Dictionary<ushort, List<(float T, int Carrier, Vector3 Hull)>> EvaHistory = new();

    /// <summary>EVA side of the frames packet. Own EVA state is authoritative and drives the HUD directly.</summary>
    private void ReadEva(ref ByteReader r, RaidClient c, float t)
    {
        var seen = new HashSet<ushort>();
        // A packet with no EVA block reads as zero pilots.
        int en = r.Remaining >= 2 ? r.U16() : 0;
        int ownCarrier = 0; Vector3 ownHull = default, ownVel = default;
        for (int i = 0; i < en; i++)
        {
            ushort id = r.U16(); int carrier = r.I32(); Vector3 hull = r.Vec3(), vel = r.Vec3();
            seen.Add(id);
            // A carrier change starts a fresh history so hull-local positions from two frames are
            // never blended.
            if (!EvaHistory.TryGetValue(id, out var h) || (h.Count > 0 && h[^1].Carrier != carrier))
                EvaHistory[id] = h = new();
            // Only strictly newer times are added; a repeat of the same time is ignored.
            if (h.Count == 0 || h[^1].T < t) h.Add((t, carrier, hull));
            while (h.Count > 2 && h[0].T < t - Keep) h.RemoveAt(0);
            if (id == c.MyIndex) { ownCarrier = carrier; ownHull = hull; ownVel = vel; }
        }
        // Pilots absent from this packet are no longer on EVA.
        foreach (ushort id in EvaHistory.Keys.Where(k => !seen.Contains(k)).ToList()) EvaHistory.Remove(id);

        // Piloting a ship means this client is not spacewalking.
        if (c.MyShip != 0) { OwnEvaCarrier = 0; return; }

        // Server wins only where it speaks for this client.
        if (ownCarrier != 0 && OwnEvaCarrier == ownCarrier && c.EvaPos.DistanceTo(ownHull) > 3f)
        { c.EvaPos = ownHull; c.EvaVel = ownVel; }

        // Carrier switch: take the server's hull-local state as it stands.
        if (ownCarrier != 0 && OwnEvaCarrier != ownCarrier)
        {
            OwnEvaCarrier = ownCarrier; c.EvaPos = ownHull; c.EvaVel = ownVel; EvaSwitched = true;
        }
        // Server says we left the carrier: reexpress the hull-local state into world space.
        else if (ownCarrier == 0 && OwnEvaCarrier != 0)
        {
            // If the carrier is unknown, the local state is kept as it stands and only the frame
            // is cleared.
            if (c.Ships.TryGetValue(OwnEvaCarrier, out var carrier))
            {
                // Hold the frame until the carrier's pose is fresh enough to reexpress against.
                if (carrier.Poses.Count == 0 || c.ServerTime - carrier.Poses[^1].Item1 > 0.25f || !carrier.Latest.Pos.IsFinite()) return;
                // Velocity becomes carrier velocity plus the rotated local velocity; position goes
                // through the full transform.
                var xf = carrier.Xform(carrier.Latest.Pos, carrier.Latest.Rot);
                c.EvaVel = carrier.Latest.Vel + xf.Basis * c.EvaVel;
                c.EvaPos = xf * c.EvaPos;
            }
            OwnEvaCarrier = 0; EvaSwitched = true;
        }
    }

    /// <summary>One pilot's hull-local position, interpolated by the same T-history Renderer uses.</summary>
    public bool EvaLocalAt(ushort idx, float t, out int carrier, out Vector3 hull)
    {
        carrier = 0; hull = default;
        if (!EvaHistory.TryGetValue(idx, out var h) || h.Count == 0 || t < h[0].T) return false;
        // Histories reset on a carrier change, so every sample shares this carrier.
        carrier = h[^1].Carrier;
        for (int i = h.Count - 1; i > 0; i--)
            if (t >= h[i - 1].T)
            {
                // The floor on the divisor keeps equal timestamps from dividing by zero; samples
                // at 1.0 and 1.1 with t = 1.05 give k = 0.5.
                float k = Mathf.Clamp((t - h[i - 1].T) / Mathf.Max(h[i].T - h[i - 1].T, 1e-5f), 0f, 1f);
                hull = h[i - 1].Hull.Lerp(h[i].Hull, k);
                return true;
            }
        // Reached only with a single sample.
        hull = h[^1].Hull;
        return true;
    }

    /// <summary>
    /// The carrier this ship is framed to right now, or 0, as named by its newest sample.
    /// </summary>
    public bool Framed(int ship, out int carrier)
    {
        carrier = History.TryGetValue(ship, out var h) && h.Count > 0 ? h[^1].Carrier : 0;
        return carrier != 0;
    }

    /// <summary>
    /// A framed ship's transform. Between samples we interpolate. Past the last one we extrapolate on
    /// the linear velocity, capped at a quarter second, then hold.
    /// </summary>
    public bool LocalAt(int ship, float t, out Vector3 pos, out Quaternion rot)
    {
        pos = Vector3.Zero; rot = Quaternion.Identity;
        if (!History.TryGetValue(ship, out var h) || h.Count == 0) return false;
        var a = h[0];
        var b = h[^1];
        if (t < a.T) return false;
        if (t >= b.T)
        {
            // A sample 1 s old at 20 units/s moves 5 units, not 20. Orientation is held, not
            // extrapolated.
            float ex = Mathf.Min(t - b.T, 0.25f);
            pos = ShipGeometry.V(b.Local.Position) + ShipGeometry.V(b.Local.LinearVelocity) * ex;
            rot = ShipGeometry.Q(b.Local.Orientation).Normalized();
            return true;
        }
        for (int i = h.Count - 1; i > 0; i--)
            if (t >= h[i - 1].T) { a = h[i - 1]; b = h[i]; break; }
        // Equal timestamps fall back to the older sample.
        float u = b.T > a.T ? Mathf.Clamp((t - a.T) / (b.T - a.T), 0f, 1f) : 0f;
        pos = ShipGeometry.V(a.Local.Position).Lerp(ShipGeometry.V(b.Local.Position), u);
        rot = ShipGeometry.Q(a.Local.Orientation).Normalized().Slerp(ShipGeometry.Q(b.Local.Orientation).Normalized(), u);
        return true;
    }

    /// <summary>
    /// Rebase onto the newest framed server state and replay whatever hasn't been acked yet through
    /// the same step the server runs. While framed the whole prediction lives in the carrier frame.
    /// </summary>
    void ReconcileOwn(RaidClient c, int carrier, byte flags, FlightState server, Vector3 bc, Quaternion bq, Vector3 door)
    {
        // Only a repeat of the same carrier counts; a new or changed carrier resets the smoothing
        // below.
        bool wasFramed = OwnCarrier == carrier;
        Vector3 old = ShipGeometry.V(PredLocal.Position);
        OwnCarrier = carrier; OwnBayCenter = bc; OwnBayRot = bq; OwnDoor = door;
        // The server transitioned; the local prediction no longer needs the forced state
        if (flags != 0 && _dockSeq != 0 && OwnAck > _dockSeq) _dockSeq = 0;
        // The forced launch ends once the server reports normal flight and has acked past the
        // launch command.
        if (flags == 0 && _launchSeq != 0 && OwnAck > _launchSeq) _launchSeq = 0;

        // Rebase and replay everything past the server's ack.
        var st = server;
        byte fl = flags;
        // Only commands past the ack are replayed, in order, from the server state.
        if (c.Predicting && c.Ships.TryGetValue(c.MyShip, out var s))
            foreach (var cm in c.PendingInputs)
                if (cm.Seq > OwnAck) StepLocal(ref st, ref fl, cm, s, c);

        if (wasFramed)
        {
            float err = old.DistanceTo(ShipGeometry.V(st.Position));
            CorrectionSum += err; CorrectionCount++; CorrectionMax = Mathf.Max(CorrectionMax, err);
            // Injected, never assigned, so the correction is smoothed out on screen.
            RenderOffset += old - ShipGeometry.V(st.Position);
        }
        else { RenderOffset = Vector3.Zero; PredPrev = st; }
        PredLocal = st; OwnFlags = fl;
    }

    public void OnPilotCmd(PilotCmd cmd, RaidClient c)
    {
        if (!OwnFramed || !c.Predicting || !c.Ships.TryGetValue(c.MyShip, out var s)) return;
        // Saved before stepping so rendering can interpolate between the two ticks.
        PredPrev = PredLocal;
        StepLocal(ref PredLocal, ref OwnFlags, cmd, s, c);
        // Each command keeps about 81% of the offset, halving it roughly every 3.3 commands.
        RenderOffset *= Mathf.Exp(-0.20833334f);
    }

    /// <summary>Same three transitions the server applies, from the same input.</summary>
    public void StepLocal(ref FlightState st, ref byte flags, PilotCmd cmd, ClientShip s, RaidClient c)
    {
        // Launch first, so the assist below reads the fresh off-deck velocity for this dt rather than
        // braking it. Dock is checked after integration like the server.
        if (flags == (byte)ShipFlags.DockedUpright && _launchSeq != 0 && cmd.Seq > _launchSeq)
        { st = new() { Position = ShipGeometry.N(OwnBayCenter), Orientation = ShipGeometry.N(OwnBayRot), LinearVelocity = ShipGeometry.N(OwnDoor * 8f) }; flags = (byte)ShipFlags.Normal; }
        else if (flags == (byte)ShipFlags.Normal && _dockSeq != 0 && cmd.Seq > _dockSeq) flags = (byte)ShipFlags.DockApproach;
        var input = new FlightInput
        {
            Translate = ShipGeometry.N(cmd.Translate),
            Rotate = ShipGeometry.N(cmd.Rotate),
            Brake = (cmd.Flags & PilotFlags.Brake) != 0,
        };
        FlightAssist assist = c.Assist;
        // Docked: pinned at the bay centre, with no input or assist.
        if (flags == (byte)ShipFlags.DockedUpright)
        { st = new() { Position = ShipGeometry.N(OwnBayCenter), Orientation = ShipGeometry.N(OwnBayRot) }; input = default; assist = FlightAssist.None; }
        else if (flags == (byte)ShipFlags.DockApproach && (_dockSeq == 0 || cmd.Seq > _dockSeq))
        { CarrierFrame.Guide(ref st, OwnBayCenter, OwnBayRot, 8f, 15f, 0.6f, 1f / 60f); input = default; assist = FlightAssist.None; }

        var stats = s.Stats;
        // Resizing clears the throttle state whenever the thruster count changes.
        if (_throttles.Length != stats.Thrusters.Count) _throttles = new float[stats.Thrusters.Count];
        // Boost needs charge in the battery and no overheat.
        bool boost = (cmd.Flags & PilotFlags.Boost) != 0 && c.Own.Battery > 0f && !c.Own.Overheated;
        // A power saturation of zero or below counts as full power.
        GameFlight.Step(ref st, input, stats, assist, 1f / 60f, boost, c.Own.PowerSat <= 0 ? 1f : c.Own.PowerSat, _throttles);

        // Re-pin after the step so integration cannot move a docked ship.
        if (flags == (byte)ShipFlags.DockedUpright)
            st = new() { Position = ShipGeometry.N(OwnBayCenter), Orientation = ShipGeometry.N(OwnBayRot) };
        else if (flags == (byte)ShipFlags.DockApproach)
        {
            float d = ShipGeometry.V(st.Position).DistanceTo(OwnBayCenter);
            float pitch = ShipGeometry.Q(st.Orientation).Normalized().AngleTo(OwnBayRot);
            // The clamp also requires a speed of 10 or less.
            if (CarrierFrame.ClampReady(d, pitch) && ShipGeometry.V(st.LinearVelocity).Length() <= 10f)
            { st = new() { Position = ShipGeometry.N(OwnBayCenter), Orientation = ShipGeometry.N(OwnBayRot) }; flags = (byte)ShipFlags.DockedUpright; }
        }
    }

    /// <summary>
    /// A dock request applies only from normal flight; commands after afterSeq will start the
    /// approach.
    /// </summary>
    public void PredictDock(uint afterSeq) { if (OwnFramed && OwnFlags == (byte)ShipFlags.Normal) _dockSeq = afterSeq; }
    /// <summary>
    /// A launch request applies only while docked; commands after afterSeq will leave through the
    /// door at speed 8.
    /// </summary>
    public void PredictLaunch(uint afterSeq) { if (OwnFramed && OwnFlags == (byte)ShipFlags.DockedUpright) _launchSeq = afterSeq; }

    /// <summary>Own local pose for this render frame, in the carrier's render frame.</summary>
    public (Vector3 p, Quaternion q) OwnLocalRender(float fraction)
    {
        var prev = ShipGeometry.V(PredPrev.Position);
        // The correction offset moves the position only; orientation is not corrected.
        var p = prev.Lerp(ShipGeometry.V(PredLocal.Position), fraction) + RenderOffset;
        var q = ShipGeometry.Q(PredPrev.Orientation).Normalized()
            .Slerp(ShipGeometry.Q(PredLocal.Orientation).Normalized(), fraction);
        return (p, q);
    }
}
