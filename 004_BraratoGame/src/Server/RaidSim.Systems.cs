using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Content;
using Brarato.Core.Flight;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Server;

/// <summary>
/// Ship systems over the wire and in the sim: drones, asteroid mining,
/// towing, ship condition and emergency repair.
///
/// Methods live in <see cref="RaidSim"/>'s partial class and read/write its
/// state directly. New sections of the systems packet go at the end.
/// </summary>
public sealed partial class RaidSim : IServerTransportHandler
{
    /// <summary>World position of a module's centre.</summary>
    public static Vector3 ModuleWorld(SimShip s, ModuleState m)
        => s.Xform * ShipGeometry.V(m.Info.CenterMeters(2.5f));

    /// <summary>Dispatches a player's ship-systems action; most of them need the
    /// acting player to be the ship's pilot.</summary>
    void HandleSystemsAction(SimPlayer? p, SimShip? s, ActionKind kind, int a, int b, Vector3 v)
    {
        switch (kind)
        {
            case ActionKind.DroneCommand when s is not null:
                // Drone commands do not require the pilot; only the low 8 bits of a become the
                // command.
                DroneCommand(p, s, (DroneCmd)(byte)a, b, v);
                break;
            case ActionKind.Mine when s is not null && s.Pilot == p.PlayerId:
                SetMining(s, a);
                break;
            case ActionKind.TowLink when s is not null && s.Pilot == p.PlayerId:
                if (SetTow(s, a) is { } fail) Notice(p, "Cannot tow: " + TowReasonText(fail) + ".");
                break;
            // This case and CrossBay also run with no ship, so the callee handles a null ship.
            case ActionKind.EmergencyRepair:
                EmergencyRepair(p, s, a);
                break;
            case ActionKind.EmergencyJump when s is not null && s.Pilot == p.PlayerId:
                StartEmergencyJump(p, s);
                break;
            case ActionKind.Jammer when s is not null && s.Pilot == p.PlayerId:
                SetJammer(p, s, a != 0);
                break;
            case ActionKind.HangarDoor when s is not null && s.Pilot == p.PlayerId:
                SetDoor(p, s, a, b != 0);
                break;
            case ActionKind.Dock when s is not null && s.Pilot == p.PlayerId:
                // A negative b is clamped to 0 before the unsigned cast.
                RequestDock(p, s, a, (uint)Math.Max(0, b));
                break;
            case ActionKind.Launch when s is not null && s.Pilot == p.PlayerId:
                LaunchFromBay(p, s, (uint)Math.Max(0, b));
                break;
            case ActionKind.CrossBay:
                CrossBay(p, s);
                break;
        }
    }

    // =====================================================================
    // Sending
    // =====================================================================

    void SendSystems()
    {
        // One packet per connected player.
        foreach (var p in Players.Values)
            if (p.Connected && p.Peer is not null)
                Transport?.Send(p.Peer, 1, SystemsMessageFor(p));
    }

    public byte[] SystemsMessageFor(SimPlayer p)
    {
        // _sw is one shared writer, so calls must not overlap; each call starts from an empty
        // buffer.
        _sw.Reset();
        _sw.U8(40);
        _sw.F32(Time);
        WriteSection(1, () => WriteDrones(p));
        WriteSection(2, () => WriteRocks(p));
        WriteSection(3, () => WriteBeams(p));
        WriteSection(4, () => WriteOwn(p));
        WriteSection(5, () => WriteShipConditions(p));
        WriteSection(6, () => WriteJammers(p));
        WriteSection(7, () => WriteObjective(p));
        WriteSection(8, () => WriteCarriers(p));
        WriteSection(9, () => WriteOwnCarrier(p));
        return _sw.ToArray();
    }

    /// <summary>
    /// The length field counts only the body's bytes, not the tag or the field itself, so a reader
    /// can skip a section by its tag. The placeholder is written first and patched once the body is
    /// done.
    /// </summary>
    void WriteSection(byte tag, Action body)
    {
        _sw.U8(tag);
        int len = _sw.Length;
        _sw.U16(0);
        int start = _sw.Length;
        body();
        _sw.PatchU16(len, (ushort)(_sw.Length - start));
    }

    void WriteOwn(SimPlayer p)
    {
        // With no ship, the section holds just this 0 byte.
        if (!Ships.TryGetValue(p.ShipEntity, out var s)) { _sw.U8(0); return; }
        _sw.U8(1);
        var sys = Sys(s);
        // These counts are clamped to fit one byte each.
        _sw.U8((byte)Math.Min(255, s.Runtime.Stats.DroneCapacity));
        _sw.U8((byte)Math.Min(255, DronesInBays(s)));
        _sw.U8((byte)Math.Min(255, DronesOut(s)));
        _sw.U8((byte)Math.Min(255, DroneOperators(s)));
        _sw.Bool(CanCommandDrones(p, s));
        _sw.Str(DroneLaunchBlock(s) ?? "");
        // Drone inventory: each drone item aboard with its count.
        var invTypes = DroneItems(s).ToList();
        _sw.U8((byte)invTypes.Count);
        foreach (var (item, count) in invTypes)
        {
            _sw.U8((byte)DroneTypeIndex(DroneCat.ForItem(item)));
            _sw.U16((ushort)Math.Min(count, 65535));
        }

        WriteOwnMining(s, sys);
        WriteOwnExtraction(s, sys);
        WriteOwnEwar(s, sys);
    }

    // =====================================================================
    // Dev demo: about 2 s after the first player joins, every player ship with
    // drone bays launches its drones, a mining ship is parked at a rock and
    // mines it, and a second ship is taken in tow. Optionally player carriers
    // sway on a slow sinusoid, and one ship runs the hangar bay demo.
    // =====================================================================

    void StepSystemsDemo()
    {
        if (!_devSystemsDemo && !_devBayDemo) return;
        // This is seconds since the demo start, or -1 before it is scheduled. StepBayDemo only
        // runs once it is non-negative.
        float t = _demoAt > 0 ? (TickCount - _demoAt) * RaidSim.Dt : -1f;
        if (_devBayDemo && t >= 0f) StepBayDemo(t);
        if (_devCarrierManeuver && _demoAt > 0 && TickCount > _demoAt)
        {
            // With the bay demo running, only sway between 7 s and 14 s.
            if (!_devBayDemo || (t > 7f && t < 14f))
                foreach (var s in Ships.Values.Where(s => !s.IsNpc && s.Runtime.Stats.HangarBays.Count > 0))
                {
                    // Slow sinusoidal turn so the bays visibly sweep.
                    float u = (TickCount - _demoAt) * RaidSim.Dt;
                    s.State.AngularVelocity = ShipGeometry.N(new Vector3(
                        0.12f * Mathf.Sin(u * 0.7f),
                        0.35f,
                        0.15f * Mathf.Cos(u * 0.5f)));
                    // Keep the ship cruising forward while it turns.
                    s.State.LinearVelocity += ShipGeometry.N(s.Basis * Vector3.Forward * 25f * RaidSim.Dt);
                    s.InvalidateXform();
                }
        }
        // Zero means not yet scheduled. Nothing here resets it, so the setup happens once per run.
        if (_demoAt == 0)
        {
            if (Players.Values.Any(p => p.Joined))
                _demoAt = TickCount + 120;   // ~2 s so the client is in the world
        }
        // The one-shot setup runs only on the exact scheduled tick, and only with the systems demo
        // on and the bay demo off.
        if (TickCount != _demoAt || !_devSystemsDemo || _devBayDemo) return;
        var mine = Ships.Values.Where(s => !s.IsNpc && !s.IsDebris).OrderBy(s => s.Id).ToList();

        // Every player ship with a hangar or drone bay launches its drones.
        foreach (var s in mine.Where(s => s.Runtime.Stats.HangarBays.Count > 0 || DroneBays(s).Any()))
            LaunchDrones(s, -1, 8, out _, devForce: true);
        // Ships held in a bay are not chosen as the miner.
        var miner = mine.FirstOrDefault(s => s.Weapons.Any(w => w.Def.Id == "mining_beam")
            && !Carried.ContainsKey(s.Id));
        // The radius window is exclusive at both ends. With no rock in it, the tow demo is skipped
        // too.
        if (miner == null || !World.Asteroids.Any(a => a.Radius > 15 && a.Radius < 60)) return;
        var rock = World.Asteroids.Where(a => a.Radius > 15 && a.Radius < 60).OrderBy(a => a.Pos.DistanceTo(miner.Pos)).First();
        // Miner sits just off the rock, facing it, and mines it.
        var dir = (miner.Pos - rock.Pos).Normalized();
        // The miner is placed 220 m beyond the rock's surface, on the line from the rock toward
        // the miner's old position.
        miner.State.Position = ShipGeometry.N(rock.Pos + dir * (rock.Radius + 220f));
        miner.State.Orientation = ShipGeometry.N(Basis.LookingAt(-dir, Vector3.Up).GetRotationQuaternion());
        miner.State.LinearVelocity = default; miner.State.AngularVelocity = default;
        miner.InvalidateXform();
        SetMining(miner, rock.Id);
        // A second player ship nearby for the tractor demo.
        var target = mine.FirstOrDefault(s => s.Id != miner.Id && !Carried.ContainsKey(s.Id) && s.Runtime.Stats.HangarBays.Count == 0);
        if (target != null)
        {
            // The target is put 90 m past the miner on that same line, away from the rock, and 25
            // m up.
            target.State.Position = ShipGeometry.N(miner.Pos + dir * 90 + new Vector3(0, 25, 0));
            target.State.LinearVelocity = default; target.InvalidateXform();
            var res = SetTow(miner, target.Id);
            Log.Info("raid", "demo: " + miner.Name + " mines rock " + rock.Id + ", tow " + target.Name + ": " + (res ?? "ok"));
        }
    }

    // =====================================================================
    // Dev-only: one player ship is placed in front of the first hangar bay
    // of a player carrier, flown into the bay for 15 s, then pushed back out
    // through the door. Progress is logged once a second.
    // =====================================================================

    void StepBayDemo(float t)
    {
        var carrier = Ships.Values.FirstOrDefault(s => !s.IsNpc && s.Runtime.Stats.HangarBays.Count > 0);
        if (carrier == null) return;
        var bay = carrier.Runtime.Stats.HangarBays[0];
        var localDir = ShipGeometry.V(Directions.ToVector3(bay.Door));
        var worldDir = (carrier.Basis * localDir).Normalized();   // outward

        var probe = Ships.Values.FirstOrDefault(s => s.Id != carrier.Id && !s.IsNpc && !s.IsDebris
            && (Carried.TryGetValue(s.Id, out var c) ? c.Carrier == carrier.Id : _bayDemoShip == s.Id));
        if (probe == null) return;
        if (_bayDemoShip == 0)
        {
            _bayDemoShip = probe.Id;
            // The probe is taken out of the bay and its frame link cleared. The dock version
            // changes because Carried changed.
            Carried.Remove(probe.Id);
            Frames.Remove(probe.Id);
            _dockVersion++;
            // 35 m in front of the bay, facing it, moving with the carrier.
            Vector3 spawn = BayWorld(carrier, bay) + worldDir * 35f;
            probe.State.Position = ShipGeometry.N(spawn);
            probe.State.Orientation = ShipGeometry.N(Basis.LookingAt(-worldDir, carrier.Basis * Vector3.Up).GetRotationQuaternion());
            probe.State.LinearVelocity = ShipGeometry.N(carrier.Vel);
            probe.State.AngularVelocity = default;
            probe.InvalidateXform();
            // The new pose takes effect now; flying starts on the next call.
            return;
        }

        bool havePose = Frames.TryGetValue(probe.Id, out var link);
        // This is the bay centre relative to the carrier's centre of mass, the same space as the
        // frame-local position.
        Vector3 bayLocal = ShipGeometry.V(bay.Center) - carrier.Com;
        if (TickCount % 60 == 0)
            Log.Info("demo", $"bay demo t={t:0.0}: {probe.Name} {probe.Pos.DistanceTo(BayWorld(carrier, bay)):0.0} m from the bay centre, framed={havePose}, carried={Carried.ContainsKey(probe.Id)}, rel speed {(probe.Vel - carrier.Vel).Length():0.0} m/s");
        if (t < 15f)
        {
            // Docking approach: drift toward the bay until framed, then close
            // on the bay centre at up to 4 m/s.
            if (!havePose)
            {
                // The probe matches the carrier's velocity plus 4 m/s inward, opposite the outward
                // door direction.
                probe.State.LinearVelocity = ShipGeometry.N(carrier.Vel - worldDir * 4f);
                probe.State.AngularVelocity = default;
                return;
            }
            var want = bayLocal - ShipGeometry.V(link.Local.Position);
            // Speed is min(4, distance) toward the bay centre, and zero within 0.3 m. For example,
            // 10 m out gives 4 m/s, and 2 m out gives 2 m/s.
            link.Local.LinearVelocity = ShipGeometry.N(want.Length() > 0.3f
                ? want.Normalized() * Mathf.Min(4f, want.Length()) : Vector3.Zero);
            link.Local.AngularVelocity = default;
            ApplyWorld(probe, link, carrier);
            return;
        }
        // After 15 s: back out through the door at 8 m/s.
        if (havePose)
        {
            // localDir points out of the door in carrier space, so this backs the probe out.
            link.Local.LinearVelocity = ShipGeometry.N(localDir * 8f);
            ApplyWorld(probe, link, carrier);
        }
    }

    // =====================================================================
    // Ship condition: re-evaluated every 30 ticks from the module states and
    // the connected crew; the crew is told when the ship becomes disabled or
    // flyable again.
    // =====================================================================

    public ShipCondition ConditionOf(SimShip s) => Sys(s).Condition;

    void StepConditions()
    {
        if (TickCount % 30 != 0) return;
        foreach (var s in Ships.Values)
        {
            if (s.IsNpc || s.IsDebris) continue;
            var sys = Sys(s);
            var prev = sys.Condition;
            var cond = ShipConditions.Evaluate(s.Runtime, CrewOf(s).Count(p => p.Connected), prev);
            if (cond == prev) continue;
            sys.Condition = cond;
            if (cond == ShipCondition.Disabled)
                NotifyCrew(s, "SHIP DISABLED — no pilot station, thrust or power. Use an emergency repair kit or call for a tow.");
            else if (prev == ShipCondition.Disabled && cond >= ShipCondition.Functional && cond < ShipCondition.Disabled)
                NotifyCrew(s, "Ship is flyable again.");
        }
    }

    // =====================================================================
    // Towing: an operational tractor beam links two ships; StepTowing applies
    // the link every tick and drops it when the tractors fail or it snaps.
    // =====================================================================

    int OperationalTractors(SimShip s) => s.Runtime.Modules.Values.Count(m => m.IsOperational && m.Definition.HasTag("tractor"));

    WeaponDefinition? TractorWeapon(SimShip s) => s.Runtime.Modules.Values
        .Where(m => m.Definition.HasTag("tractor") && m.Definition.WeaponId != null)
        .Select(m => GameData.Content.Weapons.GetValueOrDefault(m.Definition.WeaponId!))
        .FirstOrDefault(w => w != null);

    public SimShip? TowedBy(SimShip tower) =>
        _sys.TryGetValue(tower.Id, out var st) && st.Tow is { } t && Ships.TryGetValue((int)t.TowedId, out var s) ? s : null;

    public bool IsTowed(SimShip s) => _sys.Values.Any(x => x.Tow is { } t && (int)t.TowedId == s.Id);

    /// <summary>Set or clear the tower's tow target. Returns a failure code or null on success.</summary>
    public string? SetTow(SimShip tower, int target)
    {
        var st = Sys(tower);
        // Zero clears the tow and reports success even when there was no tow.
        if (target == 0)
        {
            if (st.Tow is not null) { st.Tow = null; NotifyCrew(tower, "Tow released."); }
            return null;
        }
        // A ship already being towed, or already towing, is refused. This keeps each ship in at
        // most one link and rules out chains.
        if (!Ships.TryGetValue(target, out var towed) || towed.Id == tower.Id || towed.IsDebris
            || IsTowed(towed) || TowedBy(towed) is not null)
            return "invalid_target";
        var weapon = TractorWeapon(tower);
        int count = OperationalTractors(tower);
        float dist = tower.Pos.DistanceTo(towed.Pos);
        // NPC ships carry no tracked condition and are treated as Functional.
        var cond = towed.IsNpc ? ShipCondition.Functional : ConditionOf(towed);
        string? fail = weapon is null ? "no_tractor"
            : Towing.CanAttach(weapon, count, towed.Runtime.Stats.Mass, dist, cond);
        if (fail is not null) return fail;
        st.Tow = Towing.Attach((ulong)tower.Id, (ulong)towed.Id, weapon!, count, dist);
        NotifyCrew(tower, $"Tow link to {towed.Name} ({towed.Runtime.Stats.Mass / 1000f:0} t).");
        NotifyCrew(towed, $"{tower.Name} has you in tow.");
        return null;
    }

    public static string TowReasonText(string code) => code switch
    {
        "no_tractor" => "no operational tractor beam",
        "invalid_target" => "not a towable ship",
        "out_of_range" => "out of tractor range",
        "too_heavy" => "too heavy for your tractor beams",
        _ => code
    };

    void StepTowing()
    {
        foreach (var (id, st) in _sys)
        {
            if (st.Tow is not { } link) continue;
            // The link is dropped when either ship no longer exists or the tower has no working
            // tractor.
            if (!Ships.TryGetValue(id, out var a) || !Ships.TryGetValue((int)link.TowedId, out var b)
                || OperationalTractors(a) == 0)
            {
                st.Tow = null;
                // Only the tower is told; the towed ship gets no notice on this path.
                if (a is not null) NotifyCrew(a, "Tow link lost.");
                continue;
            }
            // Step changes both ship states through ref, so both cached transforms are invalidated
            // below.
            var (force, snapped) = Towing.Step(ref a.State, a.Runtime.Stats.Mass,
                                               ref b.State, b.Runtime.Stats.Mass, link, Dt);
            st.TowForce = force;
            a.InvalidateXform();
            b.InvalidateXform();
            if (snapped)
            {
                st.Tow = null;
                NotifyCrew(a, "Tow link snapped (too far).");
                NotifyCrew(b, "Tow link snapped.");
            }
        }
    }

    /// <summary>Flight override: frame-tracked ships hand over to their frame;
    /// ships carried in a bay, and towed player ships without a pilot at a
    /// pilot station, get no input and no flight assist.</summary>
    void TowOverride(SimShip s, ref FlightInput fi, ref FlightAssist assist, bool pilotHold = false)
    {
        // The Frames.Count check avoids a lookup when no ship is frame-tracked.
        if (Frames.Count > 0 && Frames.ContainsKey(s.Id)) { FrameBeforeFlight(s, ref fi, ref assist, pilotHold); return; }
        if (Carried.ContainsKey(s.Id)
            || (!(s.Pilot is { } && s.Runtime.HasPilotStation) && !s.IsNpc && _sys.Count > 0 && IsTowed(s)))
        {
            fi = default;
            assist = FlightAssist.Off;
        }
    }

    // =====================================================================
    // Rescue: an emergency repair kit carried by the target or by the
    // helper's own ship restores the target's critical modules.
    // =====================================================================

    /// <summary>Restore critical modules with an emergency repair kit.</summary>
    void EmergencyRepair(SimPlayer p, SimShip? own, int targetId)
    {
        // A target id of 0 means the acting player's own ship.
        var tgt = targetId == 0 ? own : Ships.GetValueOrDefault(targetId);
        if (tgt == null || tgt.IsNpc || tgt.IsDebris) { Notice(p, "Emergency repair: no valid ship."); return; }
        bool self = p.ShipEntity == tgt.Id;
        if (!self)
        {
            // On foot, this is the distance from the EVA position to the target's hull, and it can
            // be negative inside the radius. From a ship, it is the gap between the two hulls,
            // clamped at 0.
            float d = own is null ? p.EvaPos.DistanceTo(tgt.Pos) - tgt.Radius
                                  : Mathf.Max(0f, own.Pos.DistanceTo(tgt.Pos) - own.Radius - tgt.Radius);
            bool during = own is null
                ? ShipParty(tgt) == (p.PartyId ?? p.PlayerId)
                : Friendly(own, tgt);
            var denial = Brarato.Core.Gameplay.Rescue.CanBoard(ConditionOf(tgt), during, d);
            if (denial != null) { Notice(p, "Emergency repair not possible: " + denial.Replace('_', ' ') + "."); return; }
        }
        // The target's own kit is used first. The helper's ship supplies one only if the target
        // has none.
        SimShip? kitShip = tgt.Cargo.GetValueOrDefault(EmergencyKitItem) > 0 ? tgt
            : (own is not null && own.Cargo.GetValueOrDefault(EmergencyKitItem) > 0 ? own : null);
        if (kitShip is null) { Notice(p, "No emergency repair kit aboard."); return; }
        var restored = Brarato.Core.Gameplay.Rescue.EmergencyRepair(tgt.Runtime);
        // The kit is consumed only when something was actually restored.
        if (restored.Count == 0) { Notice(p, "Emergency repair: nothing critical to restore."); return; }
        kitShip.Cargo[EmergencyKitItem]--;
        // The key is removed at zero, so cargo never holds a zero-count kit entry.
        if (kitShip.Cargo[EmergencyKitItem] <= 0) kitShip.Cargo.Remove(EmergencyKitItem);
        kitShip.CargoDirty = true;
        RefreshShip(tgt, true);
        BroadcastModuleStates(tgt);
        // Condition is set here at once rather than waiting for the 30-tick pass. StepConditions
        // then sees no change and sends no "flyable again" notice; the message below covers it.
        Sys(tgt).Condition = ShipConditions.Evaluate(tgt.Runtime, CrewOf(tgt).Count(c => c.Connected), Sys(tgt).Condition);
        NotifyCrew(tgt, $"Emergency repair: {restored.Count} critical module{(restored.Count > 1 ? "s" : "")} restored — "
                       + (ShipConditions.IsFunctional(tgt.Runtime) ? "ship can fly" : "still disabled") + ".");
        if (!self)
            Notice(p, $"Emergency repair on {tgt.Name}: {restored.Count} module(s) restored.");
    }

    void WriteShipConditions(SimPlayer p)
    {
        // The count is unknown until the filtered loop ends, so a zero is written here and patched
        // afterwards.
        int lenPos = _sw.Length; _sw.U16(0);
        ushort count = 0;
        var ownShip = Ships.GetValueOrDefault(p.ShipEntity);
        foreach (var s in Ships.Values)
        {
            if (s.IsNpc || s.IsDebris) continue;
            // Squared distances are compared against the squared interest radius to skip a square
            // root.
            if (s.Pos.DistanceSquaredTo(p.ViewPos) > SensorInterest(p) * SensorInterest(p)) continue;
            _sw.I32(s.Id);
            _sw.U8((byte)ConditionOf(s));
            // `friendly` on the wire: own ship's friends, or the viewer's party.
            _sw.Bool(ownShip is not null ? Friendly(ownShip, s) : ShipParty(s) == (p.PartyId ?? p.PlayerId));
            _sw.Bool(IsTowed(s));
            count++;
        }
        _sw.PatchU16(lenPos, count);
    }

    static readonly List<SimShip> _noShips = [];

    public static readonly Brarato.Game.Sim.PoiKind[] SecurablePois =
    [PoiKind.Relay, PoiKind.Cache, PoiKind.BeaconTower, PoiKind.Station];

    bool IsShipGone(int c) => !Ships.ContainsKey(c);
    bool IsDockedAndPresent(KeyValuePair<int, CarriedLink> kv) => kv.Value.Docked && Ships.ContainsKey(kv.Key);
    /// <summary>
    /// This indexes Ships directly, so use it only on entries that passed IsDockedAndPresent.
    /// </summary>
    DockedShip ToDockedShip(KeyValuePair<int, CarriedLink> kv) =>
        new((ulong)kv.Key, kv.Value.BaySlot, Ships[kv.Key].Runtime.Stats);
    /// <summary>
    /// An entry expires once its time is earlier than the current sim time.
    /// </summary>
    bool IsExpired(KeyValuePair<(int Carrier, int BaySlot), float> kv) => kv.Value < Time;

}
