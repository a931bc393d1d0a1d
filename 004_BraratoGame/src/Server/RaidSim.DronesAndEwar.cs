using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using System.Security.Cryptography;
using System.Text.Json;
using Brarato.Core.Contracts;
using Brarato.Core.Content;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Core.World;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Vec = System.Numerics.Vector3;

namespace Brarato.Game.Server;

public sealed partial class RaidSim : IServerTransportHandler
{
    /// <summary>Launch up to <paramref name="max"/> drones from the ship's first drone bay. <paramref name="typeIndex"/> picks which type (negative = any);
    /// <paramref name="devForce"/> skips the launch checks, needing only drones loaded in the bays.</summary>
    public int LaunchDrones(SimShip s, int typeIndex, int max, out string why, bool devForce = false)
    {
        int made = 0; why = null;
        var hold = DroneBays(s).FirstOrDefault();  // the bay the drones launch from
        for (; made < max; made++)
        {
            why = devForce ? (DronesInBays(s) > 0 ? null : "no_drones_loaded") : DroneLaunchBlock(s);
            if (why != null || hold == null) break;
            string item = DroneItems(s).Select(kv => kv.Key).FirstOrDefault(i => typeIndex < 0 || DroneTypeIndex(DroneCat.ForItem(i)) == typeIndex);
            if (item == null) { why = "no_drones_loaded"; break; }   // no drones of that type aboard
            var def = DroneCat.ForItem(item);
            // The condition is taken while the stack is still in cargo.
            float condition = TakeDroneCondition(s, item);
            s.Cargo[item]--; if (s.Cargo[item] <= 0) s.Cargo.Remove(item); s.CargoDirty = true;
            // Even launches go to starboard and odd ones to port. Two drones leave on opposite
            // sides.
            var right = s.Basis * Vector3.Right * (made % 2 == 0 ? 1 : -1);
            var up = s.Basis * Vector3.Up;
            int id = NewId();
            // launched from the drone bay, alternating to starboard (+1) and port (-1)
            Drones[id] = new SimDrone
            {
                Id = id, Mothership = s.Id, Core = Brarato.Core.Gameplay.DroneRules.Launch((ulong)id, def, condition),
                TypeIndex = DroneTypeIndex(def), Pos = ModuleWorld(s, hold) + up * 4 + right * 2, Vel = s.Vel + up * 12 + right * 6, Facing = s.Basis * Vector3.Forward,
                LaunchT = def.LaunchSeconds + made * 0.25f, // stagger so they do not pile on one track
                Weapon = def.WeaponId != null ? GameData.Content.Weapons.GetValueOrDefault(def.WeaponId) : null,
            };
        }
        return made;
    }

    /// <summary>Slot of the type in the drone catalogue.</summary>
    public static int DroneTypeIndex(Brarato.Core.Gameplay.DroneDefinition def)
    {
        var drones = DroneCat.Drones;
        for (int i = 0; i < drones.Count; i++) if (drones[i].Id == def.Id) return i;
        // An unknown type falls back to slot 0. The index is sent as a byte.
        return 0;
    }

    /// <summary>
    /// Drone AI + flight: the drone rules decide each drone's mode; recovered drones go back
    /// to the mothership, lost ones explode, the rest fly and fight.
    /// </summary>
    private void StepDrones()
    {
        if (Drones.Count == 0) return;
        // Take a snapshot, because RemoveDrone edits Drones inside the loop.
        foreach (var d in Drones.Values.ToList())
        {
            Ships.TryGetValue(d.Mothership, out var mom);
            bool momAlive = mom != null && !mom.IsDebris;
            // With no live mother, the range counts as infinite.
            float momRange = momAlive ? d.Pos.DistanceTo(mom!.Pos) : float.MaxValue;
            var context = new Brarato.Core.Gameplay.DroneContext(momAlive && DroneOperators(mom!) > 0, momRange, momAlive, momAlive && DroneBays(mom!).Any());
            // While a drone is launching from a live mothership, the drone rules are not stepped.
            // Its mode reads as Launching.
            var result = d.LaunchT > 0f && momAlive ? Brarato.Core.Gameplay.DroneMode.Commanded : Brarato.Core.Gameplay.DroneRules.Update(d.Core, ref context, DroneCat, Dt);
            if (result == Brarato.Core.Gameplay.DroneMode.Recovered)
            {
                // recovered into the mothership
                if (momAlive) { StoreRecoveredDrone(mom!, d); mom.CargoDirty = true; }
                RemoveDrone(d, explode: false); continue;   // recovered
            }
            if (result == Brarato.Core.Gameplay.DroneMode.Destroyed) { if (momAlive) NotifyCrew(mom!, $"{d.Core.Definition.Name} lost."); RemoveDrone(d, explode: true); continue; }
            if (d.LaunchT <= 0f && !momAlive) { RemoveDrone(d, explode: true); continue; }  // mother wrecked/lost — it does not linger
            // A drone still in its launch hop whose mother is gone keeps its last velocity.
            if (!momAlive) { d.Pos += d.Vel * Dt; continue; }
            StepDroneBody(d, mom!);
        }
        DroneProjectileHits();
    }

    /// <summary>Navigation and fire for a drone whose mothership is alive.</summary>
    private void StepDroneBody(SimDrone d, SimShip mom)
    {
        d.Firing = false;
        d.Cooldown -= Dt;
        var def = d.Core.Definition;
        var goalVel = mom.Vel;          // by default, match the mothership's motion
        d.Target = 0;
        Vector3 goal;
        // The launch hop keeps carrying the launch push, measured relative to the mother.
        if (d.LaunchT > 0f) { d.LaunchT -= Dt; goal = d.Pos + (d.Vel - mom.Vel) * 0.5f; }  // launch hop
        else switch (d.Core.ActiveBehaviour)
        {
            case Brarato.Core.Gameplay.DroneCommandKind.Return:
            {
                var bay = DroneBays(mom).FirstOrDefault();
                goal = bay == null ? mom.Pos + mom.Basis * new Vector3(0, mom.Radius + 15, 0) : ModuleWorld(mom, bay);
                break;
            }
            case Brarato.Core.Gameplay.DroneCommandKind.Attack:
                if (Ships.TryGetValue((int)d.Core.Command.TargetId, out var atk) && atk.IsDebris) atk = null;
                if (atk != null) { goal = Engage(d, mom, atk, ref goalVel); break; }
                goto default;
            case Brarato.Core.Gameplay.DroneCommandKind.RecoverWreckMaterial:
                if (Ships.TryGetValue((int)d.Core.Command.TargetId, out var salv) && salv.IsDebris)
                    goal = Work(d, salv, ref goalVel, () => DroneSalvageOne(mom, salv), def.SalvageRate / 8f);
                else goto default;
                break;
            case Brarato.Core.Gameplay.DroneCommandKind.RepairTarget:
                if (Ships.TryGetValue((int)d.Core.Command.TargetId, out var frep) && !frep.IsDebris)
                {
                    goal = Work(d, frep, ref goalVel, null, 0f);
                    // Repair runs only while Work found the target in reach and set Firing.
                    if (d.Firing) DroneRepairTick(frep, def.RepairRate * Dt);   // beam repair
                }
                else goto default;
                break;
            case Brarato.Core.Gameplay.DroneCommandKind.Scout:
                // A default point means no point was given, so the drone holds where it is.
                goal = d.Core.Command.Point == default ? d.Pos : ShipGeometry.V(d.Core.Command.Point);
                goalVel = Vector3.Zero;                       // hold still at the commanded point
                break;
            default:
                int defId = d.Weapon != null ? DefendTarget(mom) : 0;                              // armed drone: auto-defend
                if (defId != 0 && Ships.TryGetValue(defId, out var threat)) goal = Engage(d, mom, threat, ref goalVel);
                else
                {
                    float side = d.Id % 2 == 0 ? 1f : -1f;
                    // Parking spot beside the mothership. For example, radius 50 and id 4 give
                    // (80, 23, 10) in the mothership's frame.
                    goal = mom.Pos + mom.Basis * new Vector3(side * (mom.Radius + 30), 15 + (d.Id % 3) * 8, 10);
                    d.Facing = mom.Basis * Vector3.Forward;
                }
                break;
        }

        // Arrival: approach no faster than a drone can brake at 80% of its acceleration,
        // with the velocity change per step capped by that acceleration.
        var to = goal - d.Pos;
        float dist = to.Length();
        // Top speed from which the drone can still stop in the remaining distance, v =
        // sqrt(2·a·0.8·d). For example, a = 20 and d = 100 m give about 56.6 m/s, capped at the
        // drone's Speed.
        float arriveSpeed = Mathf.Min(def.Speed, Mathf.Sqrt(2 * def.Acceleration * 0.8f * dist));
        // Within 0.5 m the drone just matches goalVel. This also avoids dividing by a near-zero
        // distance.
        var want = goalVel + (dist > 0.5f ? to / dist * arriveSpeed : Vector3.Zero);
        var dv = want - d.Vel;
        float maxAccel = def.Acceleration * Dt;
        if (dv.LengthSquared() > maxAccel * maxAccel) dv = dv.Normalized() * maxAccel;
        d.Vel += dv;
        d.Pos += d.Vel * Dt;
        // Facing turns toward the motion only when the speed relative to the goal is above 5 m/s
        // (25 = 5²), and never while the drone has a target or is firing.
        if (d.Target == 0 && !d.Firing && (d.Vel - goalVel).LengthSquared() > 25f) d.Facing = (d.Vel - goalVel).Normalized();
    }

    private Vector3 Engage(SimDrone d, SimShip mom, SimShip t, ref Vector3 goalVel)
    {
        d.Target = t.Id;
        goalVel = t.Vel;                                              // lead the lock
        var w = d.Weapon;
        // An unarmed drone still takes the tractor range as its standoff distance.
        float range = w?.Range ?? TractorRange;
        var toT = t.Pos - d.Pos;
        float dist = toT.Length();
        d.Facing = toT / Mathf.Max(dist, 1f);
        if (w != null && dist < range + t.Radius && d.Cooldown <= 0f)
        {
            // The fire rate is floored at 0.1 per second, so the cooldown is never longer than 10
            // s.
            d.Cooldown = 1f / Mathf.Max(w.FireRate, 0.1f);
            var dir = d.Facing;
            if (w.SpreadDegrees > 0f)
            {
                float spread = Mathf.DegToRad(w.SpreadDegrees);
                // Each axis is shifted by up to ±spread radians, then the direction is
                // renormalized.
                dir = (dir + new Vector3((float)_rng.NextDouble() - 0.5f, (float)_rng.NextDouble() - 0.5f, (float)_rng.NextDouble() - 0.5f) * 2f * spread).Normalized();
            }
            var end = d.Pos + dir * (range + t.Radius);
            d.Firing = true;
            d.BeamEnd = end;
            // The ray ignores the mothership, and it may hit a ship other than the target.
            if (Raycast(d.Pos, end, mom.Id, out var hitShip, out int hitSlot, out var hitPos, out _) && hitShip != null)
            {
                d.BeamEnd = hitPos;
                if (DamageAllowed(hitShip, mom)) ApplyHit(hitShip, hitSlot, w.Damage, w.DamageType, mom, hitPos);
            }
        }
        // do not ram: station at weapons distance, offset from the line so the runs differ
        var out_ = (d.Pos - t.Pos).Normalized();
        var perp = out_.Cross(Vector3.Up).Normalized() * (d.Id % 2 == 0 ? 1f : -1f);
        // Stand off at the larger of the target's radius plus loot reach, or half the weapon
        // range, then move 60 m sideways. With range 800 that is at least 400 m out.
        return t.Pos + out_ * Mathf.Max(t.Radius + LootReachShip, range * 0.5f) + perp * 60f;
    }

    /// <summary>Station at a target and work on it while in reach; <paramref name="unit"/> runs once per finished work unit.</summary>
    private Vector3 Work(SimDrone d, SimShip t, ref Vector3 goalVel, Action unit, float unitsPerSecond)
    {
        d.Target = t.Id;
        goalVel = t.Vel;
        var away = (d.Pos - t.Pos).Normalized();
        d.Facing = -away;
        if (d.Pos.DistanceTo(t.Pos) < t.Radius + DroneWorkReach)
        {
            d.Firing = true;
            d.BeamEnd = t.Pos;
            if (unit != null)
            {
                d.WorkProgress += unitsPerSecond * Dt;
                // One work unit per threshold crossing. Progress resets to zero, so any overshoot
                // is dropped.
                if (d.WorkProgress >= 1f) { d.WorkProgress = 0f; unit(); }
            }
        }
        return t.Pos + away * (t.Radius + 15f);
    }

    private void DroneRepairTick(SimShip f, float hp)
    {
        // The most damaged module first.
        var worst = f.Runtime.Modules.Values.Where(m => m.Hp < m.MaxHp).OrderBy(m => m.Hp / m.MaxHp).FirstOrDefault();
        if (worst == null) return;
        var before = worst.Status;
        f.Runtime.Repair(worst.Slot, hp);
        // Rebuild and broadcast only when the module's status changes, not on every gain of
        // health.
        if (f.Runtime.Modules.TryGetValue(worst.Slot, out var r) && r.Status != before)
        {
            RefreshShip(f, true);
            BroadcastModuleStates(f);
        }
    }

    /// <summary>The nearest hostile ship within 1.5 km of the mothership; one attacking the mothership ranks first.</summary>
    private int DefendTarget(SimShip mom)
    {
        SimShip best = null; float bestScore = float.MaxValue;
        foreach (var s in Ships.Values)
        {
            if (s.Id == mom.Id || s.IsDebris) continue;
            bool hostile = s.IsNpc || PvpHostile(mom, s);
            if (!hostile) continue;
            float dist = s.Pos.DistanceTo(mom.Pos);
            if (dist > 1500f) continue;
            // The 10000 bonus is larger than the 1500 m search radius, so any ship attacking the
            // mothership beats every other ship.
            float score = dist - (s.Brain?.AttackTarget == mom.Id ? 10000f : 0);  // an attacker outranks a closer innocent
            if (score < bestScore) { bestScore = score; best = s; }
        }
        return best == null ? 0 : best.Id;
    }

    /// <summary>Strip one module off a wreck (salvage drone) — the lightest first; a badly damaged one yields a hull fragment.</summary>
    private void DroneSalvageOne(SimShip mom, SimShip wreck)
    {
        if (wreck.Runtime.Modules.Count == 0) return;
        var m = wreck.Runtime.Modules.Values.OrderBy(x => x.Definition.Mass).First();
        // A module above half health comes back as itself. Anything at half health or below
        // becomes a hull fragment.
        string item = m.Hp > m.MaxHp * 0.5f ? m.Definition.ItemId : "salvage_hull_fragment";
        // If no fragment item is defined, the module's own item is used.
        if (!GameData.Content.Items.ContainsKey(item)) item = m.Definition.ItemId;
        float vol = GameData.Content.Items.TryGetValue(item, out var def) ? def.Volume : 1f;
        // With a full hold, nothing is stripped and the wreck keeps the module.
        if (mom.CargoUsed() + vol > mom.Runtime.Stats.CargoCapacity) { NotifyCrew(mom, "Drone salvage: cargo hold full."); return; }
        mom.Cargo[item] = mom.Cargo.GetValueOrDefault(item) + 1; mom.CargoDirty = true;
        LootValue += def?.BaseValue ?? 0;
        // The cargo is credited first. This overwhelming hit then removes the module, so the next
        // pass picks another one.
        ApplyHit(wreck, m.Slot, 1e9f, DamageType.Explosive, mom, wreck.Pos);
        NotifyCrew(mom, $"Drone salvaged {def?.Name ?? item}.");
    }

    public void DamageDrone(SimDrone d, float amount, DamageType type) => DroneRules.ApplyDamage(d.Core, amount, type);

    private void RemoveDrone(SimDrone d, bool explode)
    {
        Drones.Remove(d.Id);
        if (explode) BroadcastHit(0, -1, 0, d.Pos, 4); // ShipExploding
    }

    /// <summary>Projectiles test drones as well as ships.</summary>
    private void DroneProjectileHits()
    {
        for (int i = Projectiles.Count - 1; i >= 0; i--)
        {
            var p = Projectiles[i];
            // The segment this projectile covered in the last step, so fast shots cannot skip past
            // a drone.
            var prev = p.Pos - p.Vel * Dt;
            foreach (var d in Drones.Values)
            {
                // A mothership's own projectiles never hit its drones.
                if (p.Owner == d.Mothership) continue;
                if (!DistSegLess(prev, p.Pos, d.Pos, 4f)) continue;
                DamageDrone(d, p.Damage, p.Type);
                // Remove by swapping in the last element. Walking the list backwards keeps the
                // swapped-in projectile out of this pass. Each projectile hits at most one drone.
                Projectiles[i] = Projectiles[^1]; Projectiles.RemoveAt(Projectiles.Count - 1);
                break;
            }
        }
    }

    private static bool DistSegLess(Vector3 a, Vector3 b, Vector3 p, float r)
    {
        var ab = b - a;
        // A zero-length segment falls back to testing its start point.
        float t = ab.LengthSquared() > 1e-6f ? Mathf.Clamp((p - a).Dot(ab) / ab.LengthSquared(), 0f, 1f) : 0f;
        return (a + ab * t).DistanceSquaredTo(p) < r * r;
    }

    private void WriteDrones(SimPlayer p)
    {
        // The count is written as 0 first and patched afterwards, once the number of visible
        // drones is known.
        int mark = _sw.Length;
        _sw.U16(0);
        ushort n = 0;
        var pv = p.ViewPos;
        foreach (var d in Drones.Values)
        {
            if (d.Pos.DistanceSquaredTo(pv) > SensorInterest(p) * SensorInterest(p)) continue;
            _sw.I32(d.Id);
            _sw.I32(d.Mothership);
            _sw.U8((byte)d.TypeIndex);
            _sw.U8((byte)d.Core.Mode);
            _sw.U8((byte)d.Core.ActiveBehaviour);
            _sw.Vec3(d.Pos);
            _sw.Vec3Packed(d.Vel, 1000f);
            _sw.Vec3Packed(d.Facing, 1f);
            // Health is sent as a 0–255 fraction, with MaxHp floored at 1.
            _sw.U8((byte)Mathf.Clamp(d.Core.Hp / Mathf.Max(d.Core.Definition.MaxHp, 1) * 255f, 0, 255));
            _sw.U16((ushort)Mathf.Clamp(d.Core.EnduranceLeft, 0, 65535));
            _sw.I32(d.Target);
            _sw.Bool(d.Firing);
            // BeamEnd is written only while firing. The reader must branch on the same flag.
            if (d.Firing) _sw.Vec3(d.BeamEnd);
            n++;
        }
        _sw.PatchU16(mark, n);
    }

    // === EWAR — jammers pulse once per second; each pulse sets the jamming on every hostile ship in reach ====

    /// <summary>The first operational jammer fitted to a ship, or null.</summary>
    private SimWeapon JammerOf(SimShip s) => s.Weapons.FirstOrDefault(w => s.Runtime.Modules.TryGetValue(w.Slot, out var m) && m.IsOperational && m.Definition.HasTag("ewar"));

    /// <summary>True while the jammer is on — switched on by the crew, or by the AI while it has a target — the power grid is not overheated, and an operational jammer is fitted.</summary>
    public bool JammerActive(SimShip s)
    {
        // An AI ship counts as switched on whenever it has an attack target.
        if (!_sys.TryGetValue(s.Id, out var x) || !(x.JammerOn || (s.Brain?.AttackTarget ?? 0) != 0)) return false;
        if (s.Power.Overheated) return false;
        return JammerOf(s) != null;
    }

    /// <summary>The jamming a ship is under right now (None when it has no record).</summary>
    public EwarEffect EwarOn(SimShip s) => _sys.TryGetValue(s.Id, out var x) ? x.Ewar : EwarEffect.None;

    /// <summary>Throttle on/off — refused when there is no jammer fitted.</summary>
    private void SetJammer(SimPlayer p, SimShip s, bool on)
    {
        if (on && JammerOf(s) == null) { Notice(p, "No operational EWAR jammer."); return; }
        Sys(s).JammerOn = on;
        NotifyCrew(s, on ? "Jammer active." : "Jammer off.");
    }

    private void StepEwar()
    {
        // A seeker's jamming is decided once, when it is first seen: the stronger of the
        // launcher's and the homing target's jamming.
        foreach (var pr in Projectiles)
        {
            // Only projectiles of kind 1 are treated as seekers. Each id is jammed once, so later
            // changes in jamming do not touch a seeker already in flight.
            if (pr.Kind != 1 || _seekerJammed.Contains(pr.Id)) continue;
            _seekerJammed.Add(pr.Id);
            var eff = EwarEffect.None;
            if (Ships.TryGetValue(pr.Owner, out var launcher)) eff = EwarOn(launcher);
            // Keep whichever side's jamming has the higher pressure.
            if (pr.Homing != 0 && Ships.TryGetValue(pr.Homing, out var tgt)) { var te = EwarOn(tgt); if (te.Pressure > eff.Pressure) eff = EwarOn(tgt); }
            pr.Seeker = Ewar.JammedSeeker(pr.Seeker, ref eff);
        }
        // Trim the seen-set to the ids still in flight, but only when it grows past 4096. This
        // keeps it from growing for the whole raid.
        if (_seekerJammed.Count > 4096) _seekerJammed.IntersectWith(Projectiles.Select(p => p.Id));

        // Locks under jamming: a lock beyond the jammed lock range drops, and a new lock
        // waits out the jammed lock time.
        foreach (var s in Ships.Values)
        {
            if (!_sys.TryGetValue(s.Id, out var x)) continue;
            if (x.Ewar.Pressure > 0f && s.LockTarget != 0 && Ships.TryGetValue(s.LockTarget, out var held) && held.Pos.DistanceTo(s.Pos) > LockRange(s))
            {
                s.LockTarget = 0; x.LockedOk = 0; x.LockPending = 0;     // out of (jammed) lock range: the lock falls clean
                NotifyCrew(s, $"JAMMED — target beyond lock range ({LockRange(s) / 1000f:0.0} km).");
            }
            // Any new lock taken under jamming is withdrawn at once and becomes pending. It only
            // comes back when the jammed lock time runs out, and the target must still be inside
            // lock range then.
            if (s.LockTarget != 0 && s.LockTarget != x.LockedOk && x.Ewar.Pressure > 0f)
            {
                x.LockPending = s.LockTarget;
                x.LockPendingT = BaseLockSeconds * x.Ewar.LockTimeMultiplier;
                s.LockTarget = 0;
                NotifyCrew(s, $"JAMMED — lock takes {x.LockPendingT:0.0} s");
            }
            if (x.LockPending != 0)
            {
                x.LockPendingT -= Dt;
                if (!Ships.TryGetValue(x.LockPending, out var pending) || pending.Pos.DistanceTo(s.Pos) > LockRange(s)) x.LockPending = 0;
                else if (x.LockPendingT <= 0f) { s.LockTarget = x.LockPending; x.LockPending = 0; }
            }
            // Record the lock that was accepted, so the check above does not delay the same lock
            // again on the next tick.
            x.LockedOk = s.LockTarget;
        }

        // Locks and seekers are checked every tick, but the jamming itself changes only on a
        // pulse. An effect therefore holds for up to one second after the jammer stops.
        if (Time < _nextPulse) return;
        _nextPulse = Time + 1f;
        _pulseId++;

        // One pulse per jammer per second.
        var pulses = new List<(SimShip ship, SimWeapon w, Vector3 muzzle, Vector3 aim)>();
        foreach (var s in Ships.Values)
        {
            if (!JammerActive(s)) continue;
            var w = JammerOf(s);
            (float bq, float bh) = Ewar.PulseCost(w.Def);
            // A pulse is refused only when the battery cannot pay for it and the reactor is also
            // short of full supply. With satisfaction at 0.999 or above, it fires on a low battery
            // and the charge is clamped at zero.
            if (s.Power.BatteryCharge < bq && s.Power.PowerSatisfaction < 0.999f)
            {
                // out of battery, and the reactor cannot feed it
                if (_sys[s.Id].JammerOn) { _sys[s.Id].JammerOn = false; NotifyCrew(s, "Jammer off: no power."); }
                continue;
            }
            s.Power.BatteryCharge = Mathf.Max(0f, s.Power.BatteryCharge - bq);
            s.Power.Heat += bh;
            var xf = s.Xform;
            pulses.Add((s, w, xf * w.LocalMuzzle, (xf.Basis * w.LocalForward).Normalized()));
        }

        foreach (var victim in Ships.Values)
        {
            if (victim.IsDebris) continue;
            var exposures = new List<JammerExposure>();
            foreach (var (jammer, w, muzzle, aim) in pulses)
            {
                if (jammer.Id == victim.Id || jammer.IsDebris) continue;
                var at = CombatantOf(jammer);
                var vt = CombatantOf(victim);
                if (!Engagement.IsHostile(ref at, ref vt, Mode, GameData.Content.Factions)) continue;
                exposures.Add(JammerExposure.From(w.Def, ShipGeometry.N(muzzle), ShipGeometry.N(aim), victim.State.Position));
            }
            var effect = exposures.Count == 0 ? EwarEffect.None : Ewar.Evaluate(victim.Runtime.Stats.SensorStrength, exposures);
            // Once a ship has a record, every later pulse overwrites its effect. When no hostile
            // jammer reaches it, the effect goes back to None.
            if (effect.Pressure <= 0f && !_sys.ContainsKey(victim.Id)) continue;   // nothing jams it, and it never was: no record is made

            var vs = Sys(victim);
            bool was = vs.Ewar.Pressure > 0f;
            vs.Ewar = effect;
            if (effect.Pressure > 0f && !was) NotifyCrew(victim, "JAMMED — sensors and locks degraded.");

            // A pulse may break this ship's lock.
            if (victim.LockTarget != 0 && Ewar.BreaksLock(ref effect, (ulong)Manifest.Seed, _pulseId, (ulong)victim.Id))
            {
                victim.LockTarget = 0;
                vs.LockedOk = 0;
                NotifyCrew(victim, "LOCK BROKEN — jammed.");
            }
        }
    }

    /// <summary>Own-ship sensor interest (m), shortened by the jamming the ship is under.</summary>
    public float SensorInterest(SimPlayer p)
    {
        float m = 7000f;                                            // base
        // For example, a multiplier of 0.5 cuts the range to 3500 m.
        if (_sys.TryGetValue(p.ShipEntity, out var x)) m *= x.Ewar.SensorRangeMultiplier;
        return m;
    }

    /// <summary>Effective lock range (m) for a ship — the jammer shortens it.</summary>
    public float LockRange(SimShip s) => 5000f * EwarOn(s).SensorRangeMultiplier;

    private void WriteOwnEwar(SimShip s, ShipSys x)
    {
        _sw.Bool(JammerOf(s) != null);
        _sw.Bool(x.JammerOn);
        _sw.F32(x.Ewar.Pressure);
        _sw.F32(x.Ewar.SensorRangeMultiplier);
        _sw.F32(x.Ewar.LockTimeMultiplier);
        _sw.F32(x.LockPending != 0 ? Mathf.Max(0f, x.LockPendingT) : 0f);
        _sw.F32(LockRange(s));       // the effective lock range, so the panel never has to guess
    }

    /// <summary>Ships with an active jammer near the player's view.</summary>
    private void WriteJammers(SimPlayer p)
    {
        int mark = _sw.Length;
        _sw.U16(0);
        ushort n = 0;
        foreach (var s in Ships.Values)
        {
            // This uses the fixed 7000 m, not the jammed sensor interest.
            if (s.Pos.DistanceSquaredTo(p.ViewPos) >= 7000f * 7000f) continue;
            if (!JammerActive(s)) continue;
            _sw.I32(s.Id);
            n++;
        }
        _sw.PatchU16(mark, n);
    }

    // === Extraction + emergency jump — the rules live in Extraction, this is the plumbing ===

    /// <summary>Jump fuel cells carried by a ship, in cargo and ammo.</summary>
    public int FuelCells(SimShip s)
        => s.Cargo.GetValueOrDefault("jump_fuel_cell")
         + s.Ammo.GetValueOrDefault("jump_fuel_cell");

    /// <summary>
    /// Mass a jump must move: the ship's flight mass plus the item mass of every cargo stack.
    /// </summary>
    public float JumpMass(SimShip s)
        => FlightStatsOf(s).Mass
         + s.Cargo.Sum(kv => (GameData.Content.Items.TryGetValue(kv.Key, out var i) ? i.Mass : 0f) * kv.Value);

    /// <summary>Consume fuel cells — ammo first, then cargo.</summary>
    private void BurnFuel(SimShip s, int cells)
    {
        // Ammo is used before cargo, and an emptied entry is removed.
        foreach (var pool in new[] { s.Ammo, s.Cargo })
        {
            int take = Math.Min(cells, pool.GetValueOrDefault("jump_fuel_cell"));
            if (take <= 0) continue;
            pool["jump_fuel_cell"] -= take;
            if (pool["jump_fuel_cell"] <= 0) pool.Remove("jump_fuel_cell");
            cells -= take;
        }
    }

    public bool HasJumpDrive(SimShip s)
        => s.Runtime.Modules.Values.Any(m => m.IsOperational && m.Definition.HasTag("jump_drive"));

    private ExtractionCandidate Candidate(SimShip s) => new(
        (ulong)s.Id, s.State.Position, JumpMass(s),
        // NPCs always count as intact
        s.IsNpc ? ShipCondition.Intact : ConditionOf(s), FuelCells(s), HasJumpDrive(s));

    /// <summary>
    /// Evaluate the extraction rules for a ship at a gate. Re-evaluates the ship's own
    /// condition first; a towed ship is checked together with the ship towing it.
    /// </summary>
    public ExtractionCheck CheckExtraction(SimShip s, Vector3 gatePos, float gateRadius, bool emergency)
    {
        // The condition is evaluated with the count of connected crew, starting from the stored
        // previous condition.
        Sys(s).Condition = ShipConditions.Evaluate(s.Runtime, CrewOf(s).Count(p => p.Connected),
            Sys(s).Condition);
        var tower = TowedBy(s);
        return Extraction.Check(Candidate(s),
            tower == null ? null : Candidate(tower),
            ShipGeometry.N(gatePos), gateRadius, emergency);
    }

    /// <summary>Shown when extraction is refused.</summary>
    public static string ExtractionReasonText(ExtractionCheck c) => c.Reason switch
    {
        "no_fuel"              => $"NO JUMP FUEL — need {c.FuelRequired} fuel cell{(c.FuelRequired > 1 ? "s" : "")}, have {c.FuelAvailable}",
        "ship_disabled"        => "ship disabled — repair it before jumping",
        "not_in_gate"          => "not inside an extraction gate",
        "towed_not_in_gate"    => "the towed ship must be inside the gate too",
        "no_jump_drive"        => "emergency jump needs an operational jump drive",
        "destroyed"            => "ship destroyed",
        _                      => c.Reason ?? "",
    };
}
