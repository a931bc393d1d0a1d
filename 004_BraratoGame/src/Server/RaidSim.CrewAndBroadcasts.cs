/*
 * Checks crew movement and action requests for one raid, moves players between ship interiors,
 * seats and EVA, and writes every outgoing message for them. All message methods share the single
 * writer _w: each one resets it, fills it and sends it, so one message must be sent before the
 * next is started. Per-player sets of known ships and containers record what each client has been
 * told about, and the spawn, remove and snapshot paths keep those sets in step. StepCrew advances
 * oxygen, seat positions and view positions each tick, and SendSnapshots then streams poses, crew
 * and own-ship telemetry from those view positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Content;
using Brarato.Core.Contracts;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Server;

/// <summary>
/// Authoritative simulation for one running raid.
/// </summary>
public sealed partial class RaidSim : IServerTransportHandler
{
    private void HandleCrewInput(SimPlayer p, CrewCmd c)
    {
        // Commands with a sequence number at or below the last one accepted are stale or
        // duplicates and are dropped whole.
        if (c.Seq <= p.LastCrewSeq) return;
        // The time window grows with the sequence gap. For example, a gap of 3 gives 3*Dt. It is
        // clamped to at least one tick and at most 0.5, so a long gap cannot widen the movement
        // allowances below without limit.
        float dt = Mathf.Clamp((c.Seq - p.LastCrewSeq) * Dt, Dt, 0.5f); p.LastCrewSeq = c.Seq;
        // A seated player's position is pinned to the seat by StepCrew, so only the look angles
        // are taken from the client.
        if (p.SeatSlot >= 0) { p.Crew.Yaw = c.Yaw; p.Crew.Pitch = c.Pitch; return; }
        // When EvaFrameInput returns true for a player in EVA, it has handled the command and
        // nothing further is applied here.
        if (p.ShipEntity == 0 && EvaFrameInput(p, c, dt)) return;
        if (p.ShipEntity == 0)
        {
            // EVA plausibility circle: predicted pos + human accel margin over the elapsed window.
            Vector3 predicted = p.EvaPos + p.EvaVel * dt;
            // Both position and velocity must fit the allowance, and the client must also report
            // being in EVA. With dt = 0.5 the position tolerance is 1.5 + 1 + 1 = 3.5 and the
            // velocity tolerance is 2.5. A rejected move still updates yaw and pitch.
            if (c.ShipEntity == 0 && c.LocalPos.DistanceTo(predicted) <= 1.5f + 4f * dt * dt + dt * 2f
                && (c.LocalVel - p.EvaVel).Length() <= 4f * dt + 0.5f)
            { p.EvaPos = c.LocalPos; p.EvaVel = c.LocalVel; }
            p.Crew.Yaw = c.Yaw; p.Crew.Pitch = c.Pitch;
            return;
        }
        // A command that names a different ship than the server has, or a ship that no longer
        // exists, is ignored entirely, look angles included.
        if (c.ShipEntity != p.ShipEntity || !Ships.TryGetValue(p.ShipEntity, out var ship)) return;
        // Speed cap: human walk speed with margin; local-space displacement must be walkable.
        float speed = 8.8f * dt * 1.4f + 0.25f;
        // Both the walkability check and the drift check must pass. Otherwise the previous local
        // position and velocity are kept.
        if (ValidateCrewMove(ship.Interior, p.Crew.LocalPos, c.LocalPos, speed)
            && InteriorDriftOk(ship, p.Crew.LocalPos, c.LocalPos, dt))
        {
            p.Crew.LocalPos = c.LocalPos; p.Crew.LocalVel = c.LocalVel;
        }
        p.Crew.Yaw = c.Yaw; p.Crew.Pitch = c.Pitch;
    }

    /// <summary>
    /// ship is null when the player is in EVA or the ship is gone. A case whose when guard fails
    /// does not end matching, so such actions fall to the default branch and reach
    /// HandleSystemsAction.
    /// </summary>
    private void HandleAction(SimPlayer p, ActionKind kind, int a, int b, Vector3 v)
    {
        Ships.TryGetValue(p.ShipEntity, out var ship);
        switch (kind)
        {
            case ActionKind.Seat:
                // Seat acts as a toggle by calling this method again with the concrete enter or
                // leave action.
                HandleAction(p, p.SeatSlot >= 0 ? ActionKind.LeaveSeat : ActionKind.EnterSeat, a, b, v);
                break;
            case ActionKind.EnterSeat when ship is not null && p.SeatSlot < 0:
                // Casting to a nullable struct makes FirstOrDefault return null when no seat has
                // slot a, rather than a default seat.
                var seat = ship.Interior.Seats.Where(x => x.Slot == a).Select(x => (InteriorSeat?)x).FirstOrDefault();
                // Sitting needs the seat within BreachReach, free, and, for the pilot station, no
                // current pilot.
                if (seat is not null && seat.Value.LocalPos.DistanceTo(p.Crew.LocalPos) <= BreachReach
                    && !SeatTaken(ship, a)
                    && (seat.Value.Station != CrewStation.Pilot || ship.Pilot is null)) SitDown(p, ship, a);
                else Notice(p, "Seat unavailable.");
                break;
            case ActionKind.LeaveSeat when ship is not null && p.SeatSlot >= 0:
            // SetRepairRole from a seat shares the same handling as leaving the seat.
            case ActionKind.SetRepairRole when ship is not null && p.SeatSlot >= 0:
                LeaveSeat(p, ship, "request");
                break;
            case ActionKind.SetFlightMode when ship is not null && ship.Pilot == p.PlayerId:
                ship.Assist = GameFlight.Unpack(a);
                break;
            case ActionKind.StartExtract when ship is not null && ship.Pilot == p.PlayerId:
                StartExtract(p, ship);
                break;
            case ActionKind.CancelExtract when ship is not null && ship.Pilot == p.PlayerId:
                ship.Extracting = false; ship.ExtractT = 0; BroadcastExtraction(ship);
                break;
            case ActionKind.TakeLoot:
                // The item count travels in v.X and is raised to at least 1.
                TakeLoot(p, a, b, Math.Max(1, (int)v.X)); break;
            case ActionKind.Tractor when ship is not null && ship.Pilot == p.PlayerId:
                ship.TractorTarget = a;
                break;
            case ActionKind.Salvage when ship is not null && ship.Pilot == p.PlayerId:
                ship.SalvageTarget = a; ship.SalvageProgress = 0f;
                break;
            case ActionKind.Airlock: Airlock(p, ship, a); break;
            case ActionKind.Climb when ship is not null && p.SeatSlot < 0:
                CrewMotor.TryClimb(ref p.Crew, ship.Interior, a == 1);
                break;
            case ActionKind.RepairModule when ship is not null && p.SeatStation == CrewStation.Engineer:
                RepairModule(p, ship, a);
                break;
            case ActionKind.SensorPing when ship is not null
                && (p.SeatStation == CrewStation.Pilot || p.SeatStation == CrewStation.Sensors):
                SensorPing(p, ship);
                break;
            case ActionKind.LockTarget when ship is not null && (p.SeatStation == CrewStation.Pilot
                || p.SeatStation == CrewStation.Gunner || p.SeatStation == CrewStation.Sensors):
                bool ok = a == 0 || (Ships.TryGetValue(a, out var t) && t.Pos.DistanceTo(ship.Pos) < 5000f);
                if (ok) ship.LockTarget = a;
                break;
            case ActionKind.Flares when ship is not null && ship.Pilot == p.PlayerId:
                ship.FlareRequest = true;
                break;
            case ActionKind.Noise when ship is not null && ship.Pilot == p.PlayerId:
                RequestNoise(ship);
                break;
            case ActionKind.LeaveRaid: LeaveRaid(p); break;
            // Giving up only works in EVA and ends the player's raid through KillPlayer.
            case ActionKind.GiveUp when p.ShipEntity == 0:
                KillPlayer(p, "gave up in EVA");
                break;
            case ActionKind.SetPowerLoad when ship is not null && p.SeatStation == CrewStation.Engineer:
                // The engineer's requested load is kept within 0.3 to 1.
                ship.PowerLoad = Mathf.Clamp(v.X, 0.3f, 1f);
                break;
            case ActionKind.BaseInteract: BaseInteract(p, ship, b); break;
            case ActionKind.InteriorTool: HandleInteriorTool(p, ship, a, b, v); break;
            default: HandleSystemsAction(p, ship, kind, a, b, v); break;
        }
    }

    /// <summary>
    /// BaseAirlock gets the first chance. Aboard a ship, the player can only exit unseated and near
    /// an entry. In EVA, target 0 accepts any ship, and the first entry found within 6 units
    /// boards.
    /// </summary>
    private void Airlock(SimPlayer p, SimShip? s, int target)
    {
        if (BaseAirlock(p, s)) return;
        if (s is not null)
        {
            // Exit if near an entry cell (local space).
            if (p.SeatSlot < 0 && s.Interior.NearEntry(p.Crew.LocalPos))
            { ToEva(p, s, null); return; }
            Notice(p, "Go to an airlock or entry hatch first."); return;
        }
        // EVA boarding at the exterior airlock ring of a near ship.
        foreach (var o in Ships.Values)
        {
            if (target != 0 && o.Id != target) continue;
            var xf = o.Xform;
            foreach (var e in o.Interior.Entries)
                if ((xf * InteriorGrid.CellCenter(e)).DistanceTo(p.EvaPos) <= 6f)
                {
                    p.ShipEntity = o.Id;
                    // Boarding replaces the whole crew state and places the player just above the
                    // entry floor, grounded.
                    p.Crew = new CrewState { LocalPos = InteriorGrid.FloorPos(e) + new Vector3(0, 0.02f, 0), Grounded = true };
                    p.SeatSlot = -1; Notice(p, $"Boarded {o.Name}."); return;
                }
        }
        Notice(p, "No airlock within reach.");
    }

    public void KillPlayer(SimPlayer p, string cause)
    {
        // Once an outcome is set, later calls do nothing, so a player is killed and notified only
        // once.
        if (p.Outcome is not null) return;
        p.Outcome = PlayerOutcome.Killed; p.ShipEntity = 0;
        // Survival time is shown as minutes:seconds. For example, Time 125.7 truncates to 125 and
        // prints 2:05.
        var surv = (int)Time;
        string shipNote = p.ShipLostTo is null ? "" : $" Ship lost to {p.ShipLostTo}.";
        SendRaidEnd(p, EndReason.Killed, $"KILLED — {cause}.{shipNote} Survived {surv / 60}:{surv % 60:00}.");
        Log.Info("raid", $"player {p.Name} killed ({cause})");
    }

    public void ToEva(SimPlayer p, SimShip s, string? why)
    {
        // The seat is cleared first so the player is not left holding a seat on the ship being
        // left.
        LeaveSeat(p, s, "ejected");
        var xf = s.Xform;
        // The EVA start point is one unit above the crew's local position, transformed into world
        // space by the ship's pose.
        p.EvaPos = xf * (p.Crew.LocalPos + new Vector3(0, 1, 0));
        // The starting EVA velocity combines the ship's linear and angular motion with the crew's
        // own local velocity.
        p.EvaVel = CrewMotor.InheritedVelocity(in xf, s.Vel, s.AngVelWorld, p.Crew.LocalPos, p.Crew.LocalVel, s.Com);
        p.ShipEntity = 0;
        Notice(p, why ?? "EVA — suit thrusters active.");
    }

    private void StepCrew()
    {
        foreach (var p in Players.Values)
        {
            // Players with an outcome are no longer simulated.
            if (p.Outcome is not null) continue;
            if (p.ShipEntity == 0)
            {
                // Connected EVA players get positions from their input. Only disconnected ones are
                // advanced here, so they keep drifting.
                if (!p.Connected) p.EvaPos += p.EvaVel * Dt; // drifting EVA players
                p.ViewPos = p.EvaPos;
                // Oxygen falls by Dt per tick, so it counts seconds of air left. It is refilled to
                // 90 while aboard a ship.
                p.Oxygen -= Dt;
                if (p.Oxygen <= 0f || p.SuitHp <= 0f) KillPlayer(p, p.Oxygen <= 0f ? "oxygen depleted" : "suit destroyed");
                continue;
            }
            // If the ship no longer exists, the player is switched to EVA state without the ToEva
            // setup.
            if (!Ships.TryGetValue(p.ShipEntity, out var s)) { p.ShipEntity = 0; continue; }
            p.Oxygen = 90f;
            if (p.SeatSlot >= 0)
            {
                var seat = s.Interior.Seats.Where(x => x.Slot == p.SeatSlot).Select(x => (InteriorSeat?)x).FirstOrDefault();
                // A seated player is pinned just above the seat. If the slot is not found and its
                // module is gone too, the player is unseated.
                if (seat is not null) p.Crew.LocalPos = seat.Value.LocalPos + new Vector3(0, 0.02f, 0);
                else if (!s.Runtime.Modules.ContainsKey(p.SeatSlot)) LeaveSeat(p, s, "seat module destroyed");
            }
            p.ViewPos = s.Pos;
        }
    }

    private void Send(SimPlayer p, int channel, long flags)
    { if (p.Peer is not null && p.Connected) Transport?.Send(p.Peer, channel, _w.ToArray(), flags); }

    private void SendAll(int channel, long flags, Func<SimPlayer, bool>? filter = null)
    {
        // The packet bytes are copied once, lazily, and shared by all recipients. Nothing is
        // copied if no one qualifies.
        byte[]? data = null;
        foreach (var p in Players.Values)
        {
            if (!p.Connected || p.Peer is null) continue;
            if (filter is not null && !filter(p)) continue;
            data ??= _w.ToArray();
            Transport?.Send(p.Peer, channel, data, flags);
        }
    }

    private void SendWelcome(SimPlayer p)
    {
        _w.Reset(); _w.U8((byte)MsgType.Welcome); _w.U16(19); _w.U16(p.Index);
        _w.Guid(p.PlayerId); _w.Guid(Manifest.RaidId); _w.Str(Manifest.RaidType);
        _w.I64(Manifest.Seed); _w.F32(Time); _w.F32(MaxSeconds);
        _w.I32(p.ShipEntity); _w.I16((short)p.SeatSlot);
        _w.Vec3(p.ShipEntity == 0 ? p.EvaPos : p.Crew.LocalPos);
        _w.U16((ushort)Players.Count);
        foreach (var pl in Players.Values) { _w.U16(pl.Index); _w.Str(pl.Name); }
        _w.F32(Difficulty);
        // Sent before the spawn and cargo messages because those reset _w.
        Send(p, 0, ENetPacketPeer.FlagReliable);
        // The player's own ship is spawned straight away, which also adds it to their known set.
        if (Ships.TryGetValue(p.ShipEntity, out var own)) { SendSpawn(p, own); SendCargo(p, own); }
    }

    private void WriteSpawn(SimShip s)
    {
        _w.Reset(); _w.U8((byte)MsgType.Spawn);
        _w.I32(s.Id); _w.Guid(s.ShipId); _w.Str(s.Name); _w.Str(s.Faction);
        // Bit 1 marks an NPC ship and bit 2 marks debris.
        _w.U8((byte)((s.IsNpc ? 1 : 0) | (s.IsDebris ? 2 : 0)));
        _w.Str(BlueprintSerializer.Serialize(s.Blueprint));
        _w.U16((ushort)s.Runtime.Modules.Count);
        // Module health and status come from the runtime modules, which may be fewer than the
        // blueprint lists.
        foreach (var m in s.Runtime.Modules.Values) { _w.I16((short)m.Slot); _w.F32(m.Hp); _w.U8((byte)m.Status); }
        WritePose(s);
    }

    private void SendSpawn(SimPlayer p, SimShip s)
    {
        // The known set is updated only if one exists for this player. The spawn is sent either
        // way.
        if (_knownShips.TryGetValue(p.PlayerId, out var known)) known.Add(s.Id);
        WriteSpawn(s);
        Send(p, 0, ENetPacketPeer.FlagReliable);
    }

    private void SendSpawnToAll(SimShip s)
    {
        // Connected players whose view is within 7000 of the ship get the spawn.
        foreach (var p in Players.Values.Where(p => p.Connected && p.ViewPos.DistanceTo(s.Pos) < 7000f))
            SendSpawn(p, s);
    }

    private void WritePose(SimShip s)
    {
        var np = new ShipPoseNet
        {
            Id = s.Id, Pos = s.Pos, Rot = ShipGeometry.Q(s.State.Orientation),
            Vel = s.Vel, AngVel = ShipGeometry.V(s.State.AngularVelocity),
            Throttle = (byte)(s.Throttle * 255),
            Aim = TurretAim(s), Thrust = ThrusterActivity.FromThrottles(s.Throttles, s.Runtime.Stats, s.Telemetry).Packed,
            Flags = (byte)((Time < s.ArrivalUntil ? 16 : 0) | (s.Extracting ? 1 : 0)
                | (s.Runtime.ShieldHp > 0 ? 2 : 0) | GameFlight.PoseFlags(s.Assist)),
        };
        np.Write(_w);
    }

    private void BroadcastRemove(int id, bool explode)
    {
        _w.Reset(); _w.U8((byte)MsgType.Remove); _w.I32(id); _w.Bool(explode);
        SendAll(0, ENetPacketPeer.FlagReliable,
                p => _knownShips.TryGetValue(p.PlayerId, out var k) && k.Remove(id));
    }

    private void BroadcastModuleStates(SimShip s)
    {
        _w.Reset(); _w.U8((byte)MsgType.ModuleStates); _w.I32(s.Id);
        // Iterating the blueprint rather than the runtime modules means a module missing from the
        // runtime is reported as 0 hp and Destroyed.
        _w.U16((ushort)s.Blueprint.Modules.Count);
        foreach (var pm in s.Blueprint.Modules)
        {
            bool has = s.Runtime.Modules.TryGetValue(pm.Slot, out var m);
            _w.I16((short)pm.Slot); _w.F32(has ? m!.Hp : 0f); _w.U8((byte)(has ? m!.Status : ModuleStatus.Destroyed));
        }
        SendAll(0, ENetPacketPeer.FlagReliable,
                p => _knownShips.TryGetValue(p.PlayerId, out var k) && k.Contains(s.Id));
    }

    private void BroadcastFire(int ship, byte kind, Vector3 from, Vector3 velOrTo, float life, int projId)
    {
        _w.Reset(); _w.U8((byte)MsgType.Fire); _w.I32(ship); _w.U8(kind);
        _w.Vec3(from); _w.Vec3(velOrTo); _w.F32(life); _w.I32(projId);
        // Fire and hit events go unreliably on channel 1, only to views within 3500. The squared
        // distance check avoids a square root.
        SendAll(1, 0, p => p.ViewPos.DistanceSquaredTo(from) < 3500f * 3500f);
    }

    private void BroadcastHit(int ship, int slot, float hp, Vector3 point, byte kind)
    {
        _w.Reset(); _w.U8((byte)MsgType.Hit); _w.I32(ship); _w.I16((short)slot);
        _w.F32(hp); _w.Vec3(point); _w.U8(kind);
        SendAll(1, 0, p => p.ViewPos.DistanceSquaredTo(point) < 3500f * 3500f);
    }

    public void BroadcastExtraction(SimShip s)
    {
        _w.Reset(); _w.U8((byte)MsgType.Extraction); _w.I32(s.Id);
        _w.Bool(s.Extracting); _w.F32(s.ExtractT); _w.F32(GateCharge(s));
        SendAll(0, ENetPacketPeer.FlagReliable,
                p => p.ShipEntity == s.Id || (_knownShips.TryGetValue(p.PlayerId, out var k) && k.Contains(s.Id)));
    }

    public void Notice(SimPlayer p, string text)
    { _w.Reset(); _w.U8((byte)MsgType.Notice); _w.Str(text); Send(p, 0, ENetPacketPeer.FlagReliable); }

    public void NotifyCrew(SimShip s, string text)
    { foreach (var c in CrewOf(s)) Notice(c, text); }

    private void BroadcastNotice(string text)
    { _w.Reset(); _w.U8((byte)MsgType.Notice); _w.Str(text); SendAll(0, ENetPacketPeer.FlagReliable); }

    public void SendCargo(SimPlayer p, SimShip s)
    {
        _w.Reset(); _w.U8((byte)MsgType.CargoMsg); _w.I32(s.Id);
        // Cargo used and capacity are sent alongside item counts so the client can show fill
        // level.
        _w.F32(s.CargoUsed()); _w.F32(s.Runtime.Stats.CargoCapacity);
        _w.U16((ushort)s.Cargo.Count);
        foreach (var (item, n) in s.Cargo) { _w.Str(item); _w.I32(n); }
        _w.U16((ushort)s.Ammo.Count);
        foreach (var (item, n) in s.Ammo) { _w.Str(item); _w.I32(n); }
        Send(p, 0, ENetPacketPeer.FlagReliable);
    }

    public void SendRaidEnd(SimPlayer p, EndReason reason, string text)
    {
        _w.Reset(); _w.U8((byte)MsgType.RaidEnd); _w.U8((byte)reason); _w.Str(text); _w.F32(Time);
        _w.I32(p.Kills);
        // Extracted cargo is listed only when the player extracted on a ship recorded in
        // ExtractedShips. Otherwise the count is 0.
        SimShip? extracted = p.ExtractedOn.HasValue ? ExtractedShips.GetValueOrDefault(p.ExtractedOn.Value) : null;
        _w.U16((ushort)(extracted?.Cargo.Count ?? 0));
        if (extracted is not null) foreach (var (item, n) in extracted.Cargo) { _w.Str(item); _w.I32(n); }
        _w.U8((byte)Math.Min(255, LivingSquad(p).Count));
        Send(p, 0, ENetPacketPeer.FlagReliable);
        // Flush is called right after so the end message is pushed out at once.
        Transport?.Flush();
    }

    private void SendSnapshots()
    {
        foreach (var p in Players.Values)
        {
            if (!p.Connected || p.Peer is null) continue;
            // Players with an outcome get snapshots only while UpdateSpectator returns true.
            if (p.Outcome is not null && !UpdateSpectator(p)) continue;
            var known = _knownShips[p.PlayerId];
            float interest = SensorInterest(p); float interest2 = interest * interest;
            // Forgetting uses 1.2 times the interest radius. For example, with interest 3000,
            // ships spawn inside 3000 and are dropped beyond 3600, so a ship near the edge does
            // not flicker.
            float forget2 = (interest * 1.2f) * (interest * 1.2f);
            foreach (var s in Ships.Values)
            {
                float d2 = s.Pos.DistanceSquaredTo(p.ViewPos);
                bool force = s.Id == p.ShipEntity;
                // The player's own ship is always spawned and never forgotten, whatever its
                // distance.
                if (!known.Contains(s.Id) && (force || d2 < interest2)) SendSpawn(p, s);
                // Only this player forgot the ship, so the remove is sent to them alone instead of
                // through BroadcastRemove.
                if (known.Contains(s.Id) && !force && d2 > forget2) { known.Remove(s.Id); _w.Reset(); _w.U8((byte)MsgType.Remove); _w.I32(s.Id); _w.Bool(false); Send(p, 0, ENetPacketPeer.FlagReliable); }
            }
            // Container messages reuse _w, so they go out before the snapshot starts being
            // written.
            SyncContainers(p);
            _w.Reset(); _w.U8((byte)MsgType.Snapshot); _w.U32((uint)TickCount); _w.F32(Time);
            Ships.TryGetValue(p.ShipEntity, out var own);
            // Only the pilot gets the acknowledged input sequence. Everyone else gets 0.
            _w.U32(own?.Pilot == p.PlayerId ? own.AckSeq : 0u);
            // A zero count is written as a placeholder and patched once the poses are written.
            int posCountPos = _w.Length; _w.U16(0);
            ushort sentShips = 0;
            foreach (int id in known) if (Ships.TryGetValue(id, out var s)) { WritePose(s); sentShips++; }
            PatchU16(posCountPos, sentShips);
            int crewCountPos = _w.Length; _w.U16(0); ushort crew = 0;
            // Crew are included when aboard a ship this client knows, or in EVA within the
            // interest radius.
            foreach (var o in Players.Values) if (o.Outcome is null && (o.ShipEntity != 0 ? known.Contains(o.ShipEntity)
                : o.EvaPos.DistanceSquaredTo(p.ViewPos) <= interest2))
                { new CrewNet { Player = o.Index, ShipEntity = o.ShipEntity,
                    Pos = o.ShipEntity == 0 ? o.EvaPos : o.Crew.LocalPos,
                    Yaw = o.Crew.Yaw, Pitch = o.Crew.Pitch, SeatSlot = (short)o.SeatSlot }.Write(_w); crew++; }
            PatchU16(crewCountPos, crew);
            _w.Bool(own is not null);
            if (own is not null)
            {
                var st = own.Runtime.Stats;
                _w.F32(own.Power.BatteryCharge); _w.F32(st.BatteryCapacity);
                _w.F32(own.Power.Heat); _w.F32(st.HeatCapacity); _w.Bool(own.Power.Overheated);
                _w.F32(own.Power.PowerSatisfaction * InteriorEnginePower(own));
                _w.F32(own.Runtime.ShieldHp); _w.F32(st.ShieldCapacity);
                _w.I32(own.LockTarget); _w.F32(own.PowerLoad); _w.I32(own.TractorTarget);
                _w.I32(own.SalvageTarget); _w.F32(own.SalvageProgress);
                // Counts NPCs attacking this ship and projectiles of kind 1 homing on it, each
                // capped at 255 for its byte field.
                _w.U8((byte)Math.Min(255, Ships.Values.Count(o => o.Brain?.AttackTarget == own.Id)));
                _w.U8((byte)Math.Min(255, Projectiles.Count(pr => pr.Kind == 1 && pr.Homing == own.Id)));
                _w.U16((ushort)Math.Min(65535, own.Ammo.GetValueOrDefault("flare_cartridge")));
                // Only a flare weapon whose module is present and operational counts as a usable
                // rack.
                var flareRack = own.Weapons.FirstOrDefault(wp => wp.Def.FireGroup == FireGroup.Flares
                    && own.Runtime.Modules.TryGetValue(wp.Slot, out var m) && m.IsOperational);
                _w.Bool(flareRack is not null); _w.F32(flareRack?.Cooldown ?? 0f);
            }
            _w.F32(p.Oxygen); _w.F32(p.SuitHp);
            SimPlayer? watched = p.Watching != 0 ? Players.Values.FirstOrDefault(o => o.Index == p.Watching) : null;
            _w.U16(watched?.Index ?? (ushort)0);
            _w.I32(watched?.ShipEntity ?? 0);
            Transport?.Send(p.Peer, 1, _w.ToArray(), 0);
            // Dirty cargo is resent only on every 30th tick. The flag is cleared below on the same
            // ticks.
            if (own is not null && own.CargoDirty && TickCount % 30 == 0) SendCargo(p, own);
        }
        // Dirty flags are consumed only after every connected client received them.
        foreach (var s in Ships.Values) if (TickCount % 30 == 0) s.CargoDirty = false;
        // Container dirty flags are cleared only after every player's SyncContainers has run this
        // tick.
        ClearContainerDirty();
    }

    private void PatchU16(int pos, ushort v) => _w.PatchU16(pos, v);

    private void SyncContainers(SimPlayer p)
    {
        // A container is sent when it is new to this player or has changed since the last tick.
        var known = _knownContainers[p.PlayerId];
        foreach (var c in Containers.Values)
        {
            // Containers at 4000 or beyond are skipped. A changed one leaves the known set so it
            // is sent again when the player comes back in range.
            if (c.Pos.DistanceSquaredTo(p.ViewPos) >= 4000f * 4000f) { if (c.Dirty) known.Remove(c.Id); continue; }
            if (!known.Contains(c.Id) || c.Dirty)
            {
                known.Add(c.Id);
                _w.Reset(); _w.U8((byte)MsgType.Container); _w.I32(c.Id); _w.Str(c.Label);
                _w.Vec3(c.Pos); _w.Vec3(c.Vel);
                _w.U16((ushort)c.Items.Count);
                foreach (var ia in c.Items) { _w.Str(ia.ItemId); _w.I32(ia.Count); }
                Send(p, 0, ENetPacketPeer.FlagReliable);
            }
        }
        // ToList takes a copy, so known can be changed while looping over removed containers.
        foreach (int gone in known.Where(id => !Containers.ContainsKey(id)).ToList())
        {
            known.Remove(gone);
            _w.Reset(); _w.U8((byte)MsgType.ContainerRemove); _w.I32(gone);
            Send(p, 0, ENetPacketPeer.FlagReliable);
        }
    }

    internal void ClearContainerDirty() { foreach (var c in Containers.Values) c.Dirty = false; }
}
