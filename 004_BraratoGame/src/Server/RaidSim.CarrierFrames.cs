using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Brarato.Core;
using Brarato.Core.Flight;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;
using Quaternion = Godot.Quaternion;

namespace Brarato.Game.Server;

/// <summary>
///     Owner-framed hull-local truth for carried ships: a carried ship's state is kept in
///     its carrier's body frame and its world pose is derived from the carrier's pose.
/// </summary>
public sealed partial class RaidSim
{
    /// <summary>The bay whose volume (with a 2 m margin) contains the world point, if any.</summary>
    public HangarBayInfo? BayContaining(SimShip carrier, Vector3 world)
    {
        // The bay test runs in carrier-local coordinates, so the carrier's rotation and motion do
        // not matter. Every bay uses the same margin of 2.
        Vector3 local = carrier.Xform.AffineInverse() * world;
        foreach (HangarBayInfo bay in carrier.Runtime.Stats.HangarBays)
        {
            // Cells are scaled by 2.5 and halved to give half extents. For example, a bay 4 cells
            // wide has a half width of 4 * 2.5 * 0.5 = 5, which becomes 7 with the margin.
            Vector3 half = ShipGeometry.V(bay.SizeCells) * 2.5f * 0.5f + Vector3.One * 2f;
            Vector3 d = (local - ShipGeometry.V(bay.Center)).Abs();
            // The faces count as inside. Where bays overlap, the first bay in the list wins.
            if (d.X <= half.X && d.Y <= half.Y && d.Z <= half.Z) return bay;
        }

        // A carrier with no bays always gets null.
        return null;
    }

    /// <summary>Whether the world point lies inside any of the carrier's bays.</summary>
    public bool InBay(SimShip carrier, Vector3 world) => InBay(carrier, world, 0f);

    /// <summary>Whether the world point lies inside any of the carrier's bays, grown by the margin.</summary>
    public bool InBay(SimShip carrier, Vector3 world, float margin)
    {
        Vector3 local = carrier.Xform.AffineInverse() * world;
        foreach (HangarBayInfo bay in carrier.Runtime.Stats.HangarBays)
        {
            Vector3 half = ShipGeometry.V(bay.SizeCells) * 2.5f * 0.5f + Vector3.One * margin;
            Vector3 d = (local - ShipGeometry.V(bay.Center)).Abs();
            if (d.X <= half.X && d.Y <= half.Y && d.Z <= half.Z) return true;
        }

        return false;
    }

    /// <summary>
    ///     Link a ship to its carrier's frame, capturing its current world pose as
    ///     carrier-local truth.
    /// </summary>
    private void Frame(SimShip s, SimShip carrier)
    {
        // Pending input is cleared so that input from before the link cannot hold the new local
        // truth on its first tick.
        s.InputDebt = 0;
        Frames[s.Id] = new FrameLink
        {
            Carrier = carrier.Id,
            Local = CarrierFrame.ToLocal(in s.State, CarrierFrame.Pose.Of(in carrier.State)),
            LastWorldPos = s.Pos,
            LastWorldVel = s.Vel
        };
    }

    /// <summary>
    ///     Start-of-tick carried pass: derive pending world poses from the carriers' current
    ///     truth, drop dead or departed links, and link ships that entered a carrier's bay.
    /// </summary>
    private void StepCarrierFrames()
    {
        // Pending world poses are derived before any link is pruned, so a link dropped below still
        // leaves its ship at its last carrier-derived pose.
        foreach (var (id, f) in Frames)
            if (f.Pending && Ships.TryGetValue(id, out var s) &&
                Ships.TryGetValue(f.Carrier, out var carrier))
                ApplyWorld(s, f, carrier);

        // This iterates over a copy, because links are removed while walking.
        foreach (var (id, f) in Frames.ToList())
        {
            if (!Ships.TryGetValue(id, out var s) ||
                !Ships.TryGetValue(f.Carrier, out var carrier) || carrier.IsDebris)
            {
                Frames.Remove(id); // scrap: torn apart, or its carrier wrecked
                continue;
            }

            // A ship not held by a berth is released once it leaves the bay volume (2 m margin).
            if (!Carried.ContainsKey(id) && !InBay(carrier, s.Pos, 2f)) Frames.Remove(id);
        }

        // Discovery: every unlinked player ship whose centre lies in a carrier's bay becomes
        // owner-framed.
        foreach (SimShip c in Ships.Values)
        {
            if (!c.IsNpc && !c.IsDebris && c.Runtime.Stats.HangarBays.Count > 0)
                foreach (SimShip s in Ships.Values)
                {
                    // A carrier never links to itself.
                    if (s.Id == c.Id) continue;
                    if (s.IsNpc || s.IsDebris) continue;

                    // A ship already linked keeps its existing link and local truth.
                    if (Frames.ContainsKey(s.Id)) continue;
                    // Cheap interest gate before any hull-local transform.
                    if (s.Pos.DistanceSquaredTo(c.Pos) > (c.Radius + 50f) * (c.Radius + 50f)) continue;
                    // A ship docked to this carrier is linked even outside the bay volume.
                    if (!InBay(c, s.Pos, 0f) && (!Carried.TryGetValue(s.Id, out CarriedLink? native) ||
                                                native.Carrier != c.Id || !native.Docked))
                        continue;

                    Frame(s, c);
                }
        }
    }

    /// <summary>
    ///     Before the flight step of a carried ship: rebase local truth if the world pose moved,
    ///     decide whether pending pilot input holds the local truth this tick, and otherwise
    ///     apply bay custody.
    /// </summary>
    private void FrameBeforeFlight(SimShip s, ref FlightInput fi, ref FlightAssist assist,
        bool pilotHold = false)
    {
        if (!Frames.TryGetValue(s.Id, out FrameLink? f) ||
            !Ships.TryGetValue(f.Carrier, out SimShip? carrier)) return;
        // The world pose moved since it was last derived: rebase local truth from it.
        if (s.Pos.DistanceSquaredTo(f.LastWorldPos) > 1e-6f ||
            s.Vel.DistanceSquaredTo(f.LastWorldVel) > 1e-4f)
            f.Local = CarrierFrame.ToLocal(in s.State, CarrierFrame.Pose.Of(in carrier.State));
        // Pending pilot input holds the local truth for at most 60 consecutive ticks.
        bool pilotInput = !pilotHold && s.Pilot is { } p && s.InputDebt > 0 &&
                          Players.TryGetValue(p, out SimPlayer? pl) && pl.LastInputSeq != 0;
        // DebtRun counts consecutive ticks with pending input. A pilot hold leaves the count
        // unchanged, and any other tick resets it to 0.
        f.DebtRun = pilotInput ? f.DebtRun + 1 : pilotHold ? f.DebtRun : 0;
        // With DebtRun at 61, pending input no longer holds the local truth and bay custody
        // applies again. HoldTick is consumed in FrameAfterFlight.
        f.HoldTick = pilotInput && f.DebtRun <= 60;
        s.InputDebt = 0;
        if (!pilotHold && !f.HoldTick) FrameInputStep(s, f, carrier, ref fi, ref assist);
        // The flight step that follows integrates the ship in carrier-local terms.
        s.State = f.Local;
    }

    private void FrameCatchUp(SimShip s, ref FlightInput fi, ref FlightAssist assist)
    {
        // This is the common case: no carried ships at all.
        if (Frames.Count == 0) return;
        if (!Frames.TryGetValue(s.Id, out FrameLink? f) || !Ships.TryGetValue(f.Carrier, out SimShip? carrier)) return;
        // Take local truth from what the drive loop just produced, then apply bay custody.
        f.Local = s.State;
        FrameInputStep(s, f, carrier, ref fi, ref assist);
        s.State = f.Local;
    }

    // A non-null replay sequence marks a replayed command; only live steps are recorded.

    private void FrameInputStep(SimShip s, FrameLink f, SimShip c, ref FlightInput fi, ref FlightAssist assist,
        uint? replaySeq = null)
    {
        if (replaySeq is null && s.Pilot is { } p)
        {
            // Each piloted ship keeps at most 60 live steps. The oldest entry is dropped first, so
            // a replay can reach back only that far.
            if (!_frameHist.TryGetValue(s.Id, out List<(uint seq, PilotCmd cmd, FlightState postLocal)>? hh))
                _frameHist[s.Id] = hh = new List<(uint, PilotCmd, FlightState)>();
            hh.Add((s.Input.Seq, s.Input, f.Local)); // pre-step local truth
            if (hh.Count > 60) hh.RemoveAt(0);
        }

        // Bay custody applies only to ships held by a berth.
        if (!Carried.TryGetValue(s.Id, out CarriedLink? l)) return;
        if (Bay(c, l.BaySlot) is not { } b) return; // bay no longer exists: ordinary flight
        (Vector3 localPos, Quaternion localOrient) = BayLocal(c, b, l.Yawed);
            // A replay uses the recorded sequence, so launch and arming decisions come out the
            // same as they did live.
            uint seq = replaySeq ?? s.Input.Seq;
            // Launch happens only on a command strictly after LaunchSeq. A LaunchSeq of 0 means no
            // launch is pending.
            if (l.Docked && l.LaunchSeq != 0 && seq > l.LaunchSeq)
            {
                // Past the launch command: release the clamps and slide out through the bay door.
                f.Local = new FlightState
                {
                    Position = ShipGeometry.N(localPos),
                    Orientation = ShipGeometry.N(localOrient),
                    LinearVelocity =
                        ShipGeometry.N(ShipGeometry.V(Directions.ToVector3(b.Door)) * 8f)
                };
                // Dropping the berth link ends custody. The frame link itself stays until the ship
                // leaves the bay volume.
                Carried.Remove(s.Id);
                _dockVersion++;
                NotifyCrew(s, "Clamps released — launched.");
            }
            else if (l.Docked)
            {
                // Held in the berth: no relative motion and no pilot input.
                f.Local = new FlightState { Position = ShipGeometry.N(localPos), Orientation = ShipGeometry.N(localOrient) };
                fi = default;
                assist = FlightAssist.None;
            }
            else if (l.ArmSeq == 0 || seq > l.ArmSeq)
            {
                // Guide the ship toward its berth; the pilot's input is ignored.
                CarrierFrame.Guide(ref f.Local, localPos, localOrient, 8f,
                    15f, GuideSlew, Dt);
                fi = default;
                assist = FlightAssist.None;
            }
    }

    /// <summary>
    ///     Re-simulate the recorded commands following an acknowledged sequence, starting
    ///     from the local truth recorded for the first of them, then derive the world pose.
    /// </summary>
    private void ReplayFrame(SimShip s, uint afterSeq)
    {
        if (!Frames.TryGetValue(s.Id, out FrameLink? f) ||
            !Ships.TryGetValue(f.Carrier, out SimShip? c) ||
            !_frameHist.TryGetValue(s.Id, out List<(uint seq, PilotCmd cmd, FlightState postLocal)>? h))
            return;
        // Resume at the command right after the acknowledged one.
        int i = h.FindIndex(e => e.seq == afterSeq + 1);
        if (i < 0) return;
        ShipStats stats = FlightStatsOf(s); // resolve once, not per replayed tick
        // Drop the tail and re-record it as it is replayed.
        var tail = h.Skip(i).ToList();
        h.RemoveRange(i, h.Count - i);
        // The replay starts from the local truth that was recorded before the first replayed
        // command.
        f.Local = tail[0].postLocal;
        foreach ((uint seq, PilotCmd cmd, _) in tail)
        {
            // Each replayed step records its own pre-step local truth again, which keeps the
            // history consistent for the next acknowledgement.
            h.Add((seq, cmd, f.Local));
            // Rebuild the flight input from the recorded command.
            var rfi = new FlightInput
            {
                Translate = ShipGeometry.N(cmd.Translate),
                Rotate = ShipGeometry.N(cmd.Rotate),
                Brake = (cmd.Flags & PilotFlags.Brake) != 0
            };
            // The ship's current assist setting is used, since the history does not record assist.
            FlightAssist rassist = s.Assist;
            FrameInputStep(s, f, c, ref rfi, ref rassist, seq);
            FlightState rl = f.Local;
            bool rBoost = s.Power.CanBoost && (cmd.Flags & PilotFlags.Boost) != 0;
            GameFlight.Step(ref rl, rfi, stats, rassist, Dt, rBoost,
                s.Power.PowerSatisfaction * InteriorEnginePower(s), s.Throttles);
            // A docked ship keeps the pose its berth gave it.
            if (!Carried.TryGetValue(s.Id, out CarriedLink? rl2) || !rl2.Docked)
                f.Local = rl;
        }
        s.State = f.Local;
        ApplyWorld(s, f, c);
    }

    /// <summary>
    ///     End-of-tick carried pass: record this ship's flight tick, keep held or docked local
    ///     truth, then derive world poses for this ship and for its own cargo once the
    ///     respective carrier has stepped this tick.
    /// </summary>
    private void FrameAfterFlight(SimShip s)
    {
        // The tick stamp orders carrier and cargo derivation and feeds PoseValid.
        _flightTick[s.Id] = TickCount;
        if (Frames.TryGetValue(s.Id, out FrameLink? f))
        {
            // A held or docked ship discards what its flight step produced this tick.
            if (f.HoldTick || (Carried.TryGetValue(s.Id, out CarriedLink? dk) && dk.Docked)) s.State = f.Local;
            f.HoldTick = false;
            f.Local = s.State;
            // The world pose stays pending until some pass derives it from the carrier.
            f.Pending = true;
            // Derive the world pose now only if the carrier already stepped this tick;
            // otherwise the carrier's own pass does it.
            if (Ships.TryGetValue(f.Carrier, out SimShip? root) && _flightTick.GetValueOrDefault(root.Id) == TickCount)
                ApplyWorld(s, f, root);
        }

        // A carrier that steps after its cargo derives the cargo's world poses here, so every
        // carried ship is derived after its carrier has moved.
        if (s.Runtime.Stats.HangarBays.Count > 0 && Frames.Count > 0)
            foreach (var (cid, fr) in Frames)
                if (fr.Carrier == s.Id && fr.Pending && Ships.TryGetValue(cid, out SimShip? sub))
                    ApplyWorld(sub, fr, s);
    }

    private void ApplyWorld(SimShip s, FrameLink f, SimShip c)
    {
        // The derived world pose is cached so FrameBeforeFlight can detect when something else
        // moves the ship.
        s.State = CarrierFrame.ToWorld(in f.Local, CarrierFrame.Pose.Of(in c.State));
        s.InvalidateXform();
        f.Pending = false;
        f.LastWorldPos = s.Pos;
        f.LastWorldVel = s.Vel;
    }

    /// <summary>
    /// Local positions are held relative to the carrier's centre of mass. For example, if the
    /// centre of mass shifts by +1 on X, a ship at local X = 10 becomes X = 9 and keeps its world
    /// position.
    /// </summary>
    private void ShiftFramesForCom(SimShip carrier, Vector3 comDeltaLocal)
    {
        foreach (FrameLink f in Frames.Values.Where(f => f.Carrier == carrier.Id))
            f.Local.Position =
                ShipGeometry.N(ShipGeometry.V(f.Local.Position) - comDeltaLocal);
    }

    /// <summary>
    ///     Per-viewer frames message: carried ships within sensor interest in carrier-local
    ///     terms (carrier, hold state, bay, local pose and velocities), followed by linked
    ///     crew bodies. Returns the payload without sending it.
    /// </summary>
    public byte[] FramesMessageFor(SimPlayer p)
    {
        _sw.Reset();
        _sw.U8((byte)MsgType.WorldFrames);
        _sw.F32(Time);
        // The acknowledged sequence is sent only when the viewer pilots its own ship; otherwise 0
        // is sent.
        _sw.U32(Ships.TryGetValue(p.ShipEntity, out SimShip? own) && own.Pilot == p.PlayerId ? own.AckSeq : 0);
        // This placeholder count is patched once the entries are known. It is 16-bit.
        int countAt = _sw.Length;
        _sw.U16(0);
        ushort n = 0;
        float interest = SensorInterest(p);
        foreach (var (id, f) in Frames)
            if (Ships.TryGetValue(id, out SimShip? s) &&
                s.Pos.DistanceSquaredTo(p.ViewPos) <= interest * interest &&
                Ships.TryGetValue(f.Carrier, out SimShip? c))
            {
                Carried.TryGetValue(id, out CarriedLink? l);
                // Hold state: 0 means not berthed, 1 means docked, and 2 means berthed but not
                // docked.
                byte state = l is null ? (byte)0 : l.Docked ? (byte)1 : (byte)2;
                // The berth of a held ship, else the bay that contains it.
                HangarBayInfo? b = l is not null ? Bay(c, l.BaySlot) : BayContaining(c, s.Pos);
                bool yawed = l?.Yawed ?? false;
                if (l is null && b is { } rb)
                {
                    // An unberthed ship rides yawed when it does not fit the bay unrotated.
                    yawed = Carriers.BoundsCells(s.Runtime.Stats) is var cb && (cb.X > rb.SizeCells.X || cb.Y > rb.SizeCells.Y || cb.Z > rb.SizeCells.Z);
                }
                _sw.I32(id);
                _sw.I32(f.Carrier);
                _sw.U8(state);
                // The bay block follows only when this flag is set.
                _sw.Bool(b.HasValue);
                if (b is { } room)
                {
                    _sw.Vec3(ShipGeometry.V(room.Center));
                    _sw.Quat(BayLocal(c, room, yawed).Item2);
                    _sw.Vec3(ShipGeometry.V(Directions.ToVector3(room.Door)));
                }

                // Adding the centre of mass turns CoM-relative local truth into the bay's hull
                // coordinates.
                _sw.Vec3(ShipGeometry.V(f.Local.Position) +
                              c.Com); // bay geometry carries no CoM
                _sw.Quat(ShipGeometry.Q(f.Local.Orientation));
                _sw.Vec3(ShipGeometry.V(f.Local.LinearVelocity));
                _sw.Vec3(ShipGeometry.V(f.Local.AngularVelocity));
                n++;
            }

        _sw.PatchU16(countAt, n);
        WriteEvaFrames(p);
        return _sw.ToArray();
    }

    private void SendFrames()
    {
        foreach (SimPlayer? viewer in Players.Values)
        {
            if (!viewer.Connected || viewer.Peer is null) continue;
            Transport?.Send(viewer.Peer, 1, FramesMessageFor(viewer), 0);
        }
    }

    /// <summary>
    /// This is rigid-body point velocity, v + ω × r. For example, ω = (0,1,0) with r = (0,0,10)
    /// adds (10,0,0).
    /// </summary>
    private static Vector3 PointVel(SimShip c, Vector3 world) => c.Vel + c.AngVelWorld.Cross(world - c.Pos);

    /// <summary>
    ///     A carrier's pose may carry a crew body only if the carrier stepped within the last
    ///     tick and its pose is finite with a sane orientation.
    /// </summary>
    private bool PoseValid(SimShip c) =>
        _flightTick.TryGetValue(c.Id, out long ft) && TickCount - ft <= 1 &&
        c.Pos.IsFinite() && float.IsFinite(c.State.Orientation.W) &&
        c.State.Orientation.LengthSquared() > 0.5f;

    /// <summary>
    ///     Crew bodies on EVA inside a carrier's bay ride in its hull frame: a linked body
    ///     follows its carrier and is released once it leaves the bay (2 m margin); an
    ///     unlinked body inside a bay becomes linked.
    /// </summary>
    private void StepEvaFrames()
    {
        foreach (SimPlayer p in Players.Values)
        {
            // A body that is inside a ship or has an outcome never keeps an EVA link.
            if (p.Outcome is not null || p.ShipEntity != 0) { EvaFrames.Remove(p.PlayerId); continue; }
            if (EvaFrames.TryGetValue(p.PlayerId, out EvaFrameLink? f))
            {
                if (!Ships.TryGetValue(f.Carrier, out SimShip? carrier) || carrier.IsDebris)
                {
                    EvaFrames.Remove(p.PlayerId);   // its ship wrecked or despawned: nothing to hold against
                    continue;
                }
                if (!p.Connected)
                {
                    // A disconnected body keeps drifting in hull-local terms.
                    f.HullPos += f.LocalVel * Dt;
                }

                // With an invalid carrier pose, the world pose is left as it is and release is not
                // checked.
                if (PoseValid(carrier))
                {
                    p.EvaPos = carrier.Xform * f.HullPos;
                    // World velocity is the carrier's velocity at the body's position plus the
                    // hull-local velocity rotated into the world.
                    p.EvaVel = PointVel(carrier, p.EvaPos) + carrier.Basis * f.LocalVel;
                    p.ViewPos = p.EvaPos;

                    // Release once the body is outside every bay by more than 2 m.
                    if (!InBay(carrier, p.EvaPos, 2f)) EvaFrames.Remove(p.PlayerId);
                }
            }
            else
                foreach (SimShip c in Ships.Values)
                {
                    if (c.IsNpc || c.IsDebris || c.Runtime.Stats.HangarBays.Count == 0 ||
                        !PoseValid(c)) continue;

                    // Cheap interest gate before any hull-local transform.
                    if (c.Pos.DistanceSquaredTo(p.EvaPos) > (c.Radius + 50f) * (c.Radius + 50f)) continue;

                    // Linking needs the body inside the bay proper; release allows a 2 m margin.
                    if (!InBay(c, p.EvaPos, 0f)) continue;

                    EvaFrames[p.PlayerId] = new EvaFrameLink
                    {
                        Carrier = c.Id, HullPos = c.Xform.AffineInverse() * p.EvaPos,
                        LocalVel = c.Basis.Transposed() * (p.EvaVel - PointVel(c, p.EvaPos))
                    };
                    // Only the first qualifying carrier links the body.
                    break;
                }
        }
    }

    /// <summary>
    ///     A linked crew body takes its command in the carrier's hull frame: a world-framed
    ///     command (entity 0) is converted, and a pose within the plausible-motion window is
    ///     accepted. An unlinked body reports whether its command was hull-framed.
    /// </summary>
    private bool EvaFrameInput(SimPlayer p, CrewCmd c, float dt)
    {
        if (!EvaFrames.TryGetValue(p.PlayerId, out EvaFrameLink? f) || !Ships.TryGetValue(f.Carrier, out SimShip? carrier))
            return c.ShipEntity < 0;
        // While the carrier pose is invalid, the command is consumed but neither the pose nor the
        // look angles change.
        if (!PoseValid(carrier)) return true;
        if (c.ShipEntity == 0)
        {
            // Velocity is converted first, because PointVel needs the world position that the next
            // line overwrites.
            c.LocalVel = carrier.Basis.Transposed() * (c.LocalVel - PointVel(carrier, c.LocalPos));
            c.LocalPos = carrier.Xform.AffineInverse() * c.LocalPos;
        }

        // Accept only a command framed in this carrier (or the world) whose pose and velocity
        // stay within the motion the body could plausibly have made in dt.
        if (c.ShipEntity == -f.Carrier || c.ShipEntity == 0)
        {
            Vector3 expected = f.HullPos + f.LocalVel * dt;
            // The tolerance grows with dt. For example, at dt = 0.05 the position may be off by
            // 1.5 + 0.01 + 0.1 = 1.61 m and the velocity by 0.2 + 0.5 = 0.7.
            if (c.LocalPos.DistanceTo(expected) <= 1.5f + 4f * dt * dt + dt * 2f &&
                (c.LocalVel - f.LocalVel).Length() <= 4f * dt + 0.5f)
            {
                // Record the accepted hull pose and derive world truth through the carrier's
                // live transform.
                f.HullPos = c.LocalPos;
                f.LocalVel = c.LocalVel;
                p.EvaPos = carrier.Xform * f.HullPos;
                p.EvaVel = PointVel(carrier, p.EvaPos) + carrier.Basis * f.LocalVel;
            }
            // otherwise keep the current hull pose
        }

        // Look angles are applied even when the pose is rejected.
        p.Crew.Yaw = c.Yaw; // look angles apply in any frame
        p.Crew.Pitch = c.Pitch;
        return true;
    }

    /// <summary>Frames tail: linked crew bodies within the viewer's interest, in their carrier's hull frame.</summary>
    private void WriteEvaFrames(SimPlayer viewer)
    {
        // This is a separate 16-bit count, patched after the loop, that follows the ship entries.
        int countAt = _sw.Length;
        _sw.U16(0);
        ushort n = 0;
        float interest = SensorInterest(viewer);
        foreach (var (pid, f) in EvaFrames)
        {
            if (!Players.TryGetValue(pid, out SimPlayer? body) ||
                body.EvaPos.DistanceSquaredTo(viewer.ViewPos) > interest * interest) continue;
            _sw.U16(body.Index);
            _sw.I32(f.Carrier);
            _sw.Vec3(f.HullPos);
            _sw.Vec3(f.LocalVel);
            n++;
        }
        _sw.PatchU16(countAt, n);
    }
}
