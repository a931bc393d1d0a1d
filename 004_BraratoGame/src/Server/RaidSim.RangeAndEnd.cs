/*
 * Runs the practice test range and the end of a raid on the server sim. In practice mode,
 * StepRange is called each tick. It tops up ammo, respawns a lost target 8 s after it goes
 * missing, drives circling targets along a fixed orbit, pins static ones to their marks and lets
 * turret targets aim and fire. RangeReset tears the range down and rebuilds it, and RangeGuard
 * scales down and repairs damage to player ships. CheckEnd decides when the raid is over, and
 * Finish builds the RaidResult once, guarded by Ended. StepSystems runs the per-tick ship
 * subsystems in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Content;
using Brarato.Core.Contracts;
using Brarato.Core.Ships;
using Brarato.Core.World;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Server;

public sealed partial class RaidSim : IServerTransportHandler
{
    /// <summary>Pose of a mover target at sim time t (deterministic).</summary>
    private (Vector3 Pos, Quaternion Rot) MoverPose(RangeTarget t, float time, out Vector3 vel)
    {
        // The angle advances at Speed/Radius radians per second, so the tangential speed equals
        // Speed; for example, Speed 60 on Radius 300 gives 0.2 rad/s. The radius is floored at 1
        // so a zero radius cannot divide by zero.
        float a = t.Phase + time * t.Speed / Mathf.Max(t.Radius, 1f);
        Vector3 o = RangeOut, rg = RangeRight;
        // Circle around Center in the plane of RangeOut and RangeRight; at angle 0 the target sits
        // Radius along RangeOut.
        Vector3 p = t.Center + (o * Mathf.Cos(a) + rg * Mathf.Sin(a)) * t.Radius;
        // Derivative of the circle direction, i.e. the unit tangent in the direction of travel;
        // the ship faces along it.
        Vector3 d = -o * Mathf.Sin(a) + rg * Mathf.Cos(a);
        // Velocity is reported even though position is set directly, so intercept math and clients
        // see the motion.
        vel = d.Normalized() * t.Speed;
        return (p, Basis.LookingAt(d.Normalized(), Vector3.Up).GetRotationQuaternion());
    }

    /// <summary>
    /// A "turret:" prefix selects a turret type by the rest of the id, falling back to the first
    /// turret type; anything else is looked up in the blueprint table. Returns null when nothing
    /// matches.
    /// </summary>
    private static Blueprint RangeBlueprint(string id)
    {
        if (id.StartsWith("turret:", StringComparison.Ordinal))
        {
            // id[7..] drops the seven-character "turret:" prefix.
            var tt = Game.Common.GameData.Content.Bases.Turret(id[7..])
                ?? Game.Common.GameData.Content.Bases.TurretTypes.FirstOrDefault();
            return tt is null ? null : BaseRules.BuildTurret(tt);
        }
        return Game.Common.GameData.Content.Blueprints.TryGetValue(id, out var bp) ? bp.Blueprint.Clone() : null;
    }

    /// <summary>
    /// If the blueprint is missing, it only logs and returns, so t.Id stays as it was and StepRange
    /// tries again on later ticks.
    /// </summary>
    private void SpawnRangeTarget(RangeTarget t)
    {
        Blueprint bp = RangeBlueprint(t.BlueprintId);
        if (bp is null) { Log.Warn("range", "no blueprint " + t.BlueprintId + " for " + t.Label); return; }
        var s = CreateShip(bp, null, t.Pos, t.Rot);
        s.IsNpc = true;
        s.Faction = "range";
        s.Name = t.Label;
        // No arrival window, and ProtectedUntil at float.MaxValue keeps the target protected for
        // the whole raid.
        s.ArrivalUntil = 0f;
        s.ProtectedUntil = float.MaxValue;
        // Every ammo-using weapon gets 100000 rounds so range targets never run dry.
        foreach (var w in s.Weapons.Where(w => w.Def.AmmoItemId is not null))
            s.Ammo[w.Def.AmmoItemId] = 100000;
        // StepRange finds the live ship through t.Id; clearing RespawnAt lets the next loss start
        // a fresh 8 s countdown.
        t.Id = s.Id;
        t.RespawnAt = 0f;
    }

    /// <summary>
    /// Ships are ordered by entity id so the line is stable. Ship i sits 90·i along RangeRight and
    /// 30·i back from RangeOut; for example, i = 2 gives origin + right·180 − out·60.
    /// </summary>
    private void PlacePlayersOnLine()
    {
        int i = 0;
        // ShipId != Guid.Empty marks player ships throughout this file; ToList snapshots before
        // the states are changed.
        foreach (var s in Ships.Values.Where(s => s.ShipId != Guid.Empty && !s.IsDebris).OrderBy(s => s.Id).ToList())
        {
            Vector3 p = RangeOrigin + RangeRight * (i * 90f) - RangeOut * (i * 30f);
            i++;
            s.State.Position = ShipGeometry.N(p);
            s.State.Orientation = ShipGeometry.N(Basis.LookingAt(RangeOut, Vector3.Up).GetRotationQuaternion());
            s.State.LinearVelocity = default;
            s.State.AngularVelocity = default;
            s.InvalidateXform();
            // Player ships lose protection so they can be hit on the range.
            s.ProtectedUntil = 0f;
            RangeTopUp(s);
        }
    }

    /// <summary>Practice only: reset every station target + stray projectile + at-range loot, respawn hulks/turrets on their marks, line the player up — so the rig can be re-run without re-entering.</summary>
    public void RangeReset()
    {
        // Does nothing outside practice raids.
        if (!Practice) return;
        foreach (var t in RangeTargets)
        {
            // Broadcasts the removal only if the ship was still present, then clears the id so
            // SpawnRangeTarget sets it again.
            if (t.Id != 0 && Ships.Remove(t.Id))
                BroadcastRemove(t.Id, false);
            t.Id = 0;
        }
        // ToList is needed because debris is removed from Ships inside the loop.
        foreach (var dbr in Ships.Values.Where(s => s.IsDebris).ToList())
        {
            Ships.Remove(dbr.Id); BroadcastRemove(dbr.Id, false);
        }
        Projectiles.Clear();
        _missiles.Clear();
        Containers.Clear();
        foreach (var t in RangeTargets)
        {
            // Movers are re-placed at their orbit pose for the current Time, which matches where
            // StepRange will drive them next.
            if (t.Radius > 0f) { var m = MoverPose(t, Time, out _); t.Pos = m.Pos; t.Rot = m.Rot; }
            SpawnRangeTarget(t);
        }
        foreach (var s in Ships.Values.Where(s => s.ShipId != Guid.Empty && !s.IsDebris).ToList())
            RangeRepairAll(s);
        PlacePlayersOnLine();
        // Clearing the turret target forces a new acquisition with its 1.5 s hold before firing.
        _rangeTurretTarget = 0;
        RangeResets++;
    }

    /// <summary>Practice only: incoming damage is heavily discounted and repairs ride along, so the rig can be re-run without re-entering.</summary>
    private void RangeGuard(SimShip s, int slot, ref float amount)
    {
        // Applies only to damaged player ships in practice; NPCs, debris and non-positive amounts
        // pass through unchanged.
        if (!Practice || s.ShipId == Guid.Empty || s.IsNpc || s.IsDebris || amount <= 0f) return;
        if (!s.Runtime.Modules.TryGetValue(slot, out var m)) return;
        amount *= RangeIncomingScale;
        // If this hit would leave the module below 45% of max HP, or any module is already below
        // 45%, the whole ship is repaired first.
        if (m.Hp - amount < m.MaxHp * 0.45f
            || s.Runtime.Modules.Values.Any(x => x.Hp < x.MaxHp * 0.45f))
        {
            RangeRepairAll(s);
            RangeRestores++;
            // The crew notice is throttled to once per 6 s, and that timer is shared by all ships.
            if (Time - _rangeNoticeAt > 6f) { _rangeNoticeAt = Time; NotifyCrew(s, "TEST RANGE: hull restored (practice: no ship loss)."); }
        }
        // Caps the hit at half of the module's current (possibly just repaired) HP; a module at
        // 200 HP takes at most 100.
        amount = Mathf.Min(amount, m.Hp * 0.5f);
    }

    private void RangeRepairAll(SimShip s)
    {
        // ToList snapshots the modules before Repair changes them.
        foreach (var m in s.Runtime.Modules.Values.ToList()) s.Runtime.Repair(m.Slot, m.MaxHp);
        RefreshShip(s, true);
        BroadcastModuleStates(s);
    }

    private static void RangeTopUp(SimShip s)
    {
        // Below 900 rounds the ammo is refilled to 999, so CargoDirty is set only now and then
        // rather than every tick.
        foreach (var w in s.Weapons)
            if (w.Def.AmmoItemId is { } a && s.Ammo.GetValueOrDefault(a) < 900) { s.Ammo[a] = 999; s.CargoDirty = true; }
    }

    private void StepRange()
    {
        if (!Practice) return;
        foreach (var s in Ships.Values.Where(s => s.ShipId != Guid.Empty && !s.IsDebris))
            RangeTopUp(s);
        foreach (var t in RangeTargets)
        {
            // A target counts as gone when it has no id, its ship was removed or it has turned
            // into debris.
            if (t.Id == 0 || !Ships.TryGetValue(t.Id, out var s) || s.IsDebris)
            {
                // The first tick it is seen gone starts an 8 s timer and clears the id; once the
                // timer passes, it is re-placed and respawned.
                if (t.RespawnAt <= 0f) { t.RespawnAt = Time + 8f; t.Id = 0; }
                else if (Time >= t.RespawnAt)
                {
                    if (t.Radius > 0f) { var m = MoverPose(t, Time, out _); t.Pos = m.Pos; t.Rot = m.Rot; }
                    SpawnRangeTarget(t);
                }
                continue;
            }
            // Movers are driven kinematically each tick from MoverPose rather than by physics.
            if (t.Radius > 0f)
            {
                var (p, r) = MoverPose(t, Time, out var v);
                s.State.Position = ShipGeometry.N(p);
                s.State.Orientation = ShipGeometry.N(r);
                s.State.LinearVelocity = ShipGeometry.N(v);
                s.State.AngularVelocity = default;
                s.InvalidateXform();
            }
            else
            {
                s.State.LinearVelocity = default;
                s.State.AngularVelocity = default;
                // Static targets are snapped back only for drift between 0.05 and 50 units; larger
                // displacements are left alone.
                if (s.Pos.DistanceTo(t.Pos) is var dd && dd > 0.05f && dd < 50f)
                {
                    s.State.Position = ShipGeometry.N(t.Pos);
                    s.InvalidateXform();
                }
                if (t.Kind == "turret") RangeTurretThink(s);
            }
        }
        // Command-line demo switches that script player fire and missile launches.
        if (Args.Has("--range-demo-fire")) RangeDemoFire();
        if (Args.Has("--range-demo-missiles")) RangeDemoMissiles();
    }

    /// <summary>
    /// All turret targets share one set of target, readiness and wander fields.
    /// </summary>
    private void RangeTurretThink(SimShip t)
    {
        t.GunnerFire = false;
        // Picks the nearest non-NPC player ship within 2200 units.
        var foe = Ships.Values.Where(o => o.ShipId != Guid.Empty && !o.IsDebris && !o.IsNpc && o.Pos.DistanceTo(t.Pos) < 2200f)
            .OrderBy(o => o.Pos.DistanceSquaredTo(t.Pos)).FirstOrDefault();
        if (foe is null) { _rangeTurretTarget = 0; return; }
        // On a new target, or while turret fire is off, it holds fire for 1.5 s; the target is
        // recorded only when firing is enabled.
        if (foe.Id != _rangeTurretTarget || !RangeTurretFire) { _rangeTurretTarget = RangeTurretFire ? foe.Id : 0; _rangeTurretReady = Time + 1.5f; }
        if (Time >= _rangeWanderAt)
        {
            // Every 0.4 s a new wander goal is drawn, each axis uniform in [-1, 1).
            _rangeWanderAt = Time + 0.4f;
            _rangeWanderGoal = new Vector3((float)_rangeRng.NextDouble() - 0.5f, (float)_rangeRng.NextDouble() - 0.5f, (float)_rangeRng.NextDouble() - 0.5f) * 2f;
        }
        // Exponential easing toward the goal, assuming a 60 Hz tick: about 4.1% of the gap per
        // tick.
        _rangeWander = _rangeWander.Lerp(_rangeWanderGoal, 1f - Mathf.Exp(-2.5f * (1f / 60f)));
        // Uses the fastest non-utility projectile for the lead, or 1500 if there is none.
        float sp = t.Weapons.Where(w => !w.Utility && w.Def.ProjectileSpeed > 0f).Select(w => w.Def.ProjectileSpeed).DefaultIfEmpty(1500f).Max();
        float dist = t.Pos.DistanceTo(foe.Pos);
        // Lead is computed from the foe's velocity relative to the turret.
        var fire = Intercept(t.Pos, foe.Pos, foe.Vel - t.Vel, sp);
        // Adds the wander vector scaled by the tangent of an angle that grows with distance, so
        // aim error widens at range.
        fire = (fire + _rangeWander * Mathf.Tan(Mathf.DegToRad(BaseLockSeconds) * (GuideSlew + 0.4f * dist / 500f))).Normalized();
        var g = Gun(t);
        g.HasAim = true;
        // Places the aim point along the fire direction at the foe's current distance.
        g.AimPoint = t.Pos + fire * dist;
        t.Input.Aim = fire;
        t.GunnerFire = RangeTurretFire && Time >= _rangeTurretReady;
    }

    /// <summary>
    /// After 3 s of sim time, the first player ship aims and fires at the first live hulk target.
    /// </summary>
    private void RangeDemoFire()
    {
        var player = Ships.Values.FirstOrDefault(s => s.ShipId != Guid.Empty && !s.IsDebris);
        var foe = RangeTargets.FirstOrDefault(t => t.Kind == "hulk" && t.Id != 0 && Ships.ContainsKey(t.Id));
        if (player is null || foe is null || Time < 3f) return;
        var hulk = Ships[foe.Id];
        var g = Gun(player);
        g.HasAim = true;
        g.AimPoint = hulk.Pos;
        player.GunnerAim = (hulk.Pos - player.Pos).Normalized();
        player.GunnerFire = true;
    }

    /// <summary>
    /// Locks the first live "lock" target every tick, and every 6 s logs missile counters and
    /// launches from up to two seeker weapons.
    /// </summary>
    private void RangeDemoMissiles()
    {
        var player = Ships.Values.FirstOrDefault(s => s.ShipId != Guid.Empty && !s.IsDebris);
        var foe = RangeTargets.FirstOrDefault(t => t.Kind == "lock" && t.Id != 0 && Ships.ContainsKey(t.Id));
        if (player is null || foe is null) return;
        player.LockTarget = foe.Id;
        if (Time < _rangeMslAt) return;
        _rangeMslAt = Time + 6f;
        Log.Info("range", $"demo missiles: launched {MissilesLaunched}, ignited {MissilesIgnited}, hits {HitsApplied}, proximity {MissileProximityHits}, lost tracks {MissilesLostTrack}, self-destructs {MissilesSelfDestructed}, shot down {MissilesIntercepted}");
        var target = Ships[foe.Id];
        foreach (var w in player.Weapons.Where(w => w.Def.Guidance == WeaponGuidance.Seeker).Take(2))
        {
            // The muzzle is converted to world space through the ship transform.
            Vector3 org = player.Xform * w.LocalMuzzle;
            LaunchMissile(player, w.Def, org, (target.Pos - org).Normalized(), target.Id);
        }
    }

    /// <summary>
    /// Keeps only positive counts, sorted by ordinal key so results list items in a stable order.
    /// </summary>
    private static List<ItemStack> Stacks(Dictionary<string, int> d)
        => d.Where(kv => kv.Value > 0).OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new ItemStack(kv.Key, kv.Value, 1f)).ToList();

    /// <summary>
    /// Extracted ships report their kept state; destroyed or missing ships are Lost with empty
    /// lists. Otherwise the ship is Abandoned if it still has a pilot station and thrust, and
    /// Disabled if not.
    /// </summary>
    private ShipRaidResult ShipResult(ManifestShip ms, bool final)
    {
        if (ExtractedShips.TryGetValue(ms.ShipId, out var kept))
            return new(ms.ShipId, ShipOutcome.Extracted, kept.Runtime.SnapshotHp(), CargoStacks(kept), Stacks(kept.Ammo));
        if (DestroyedShips.ContainsKey(ms.ShipId))
            return new(ms.ShipId, ShipOutcome.Lost, new(), new(), new());
        var s = ShipByShipId(ms.ShipId);
        if (s is null) return new(ms.ShipId, ShipOutcome.Lost, new(), new(), new());
        var outcome = s.Runtime.HasPilotStation && s.Runtime.Stats.TotalThrust > 0
            ? ShipOutcome.Abandoned : ShipOutcome.Disabled;
        return new(ms.ShipId, outcome, s.Runtime.SnapshotHp(), CargoStacks(s), Stacks(s.Ammo));
    }

    /// <summary>
    /// An explicit outcome wins; otherwise a connected player counts as Died and a disconnected one
    /// as Absent.
    /// </summary>
    private PlayerRaidResult PlayerResult(SimPlayer p) => p.Outcome is { } o
        ? new(p.PlayerId, o, p.ExtractedOn)
        : new(p.PlayerId, p.Connected ? PlayerOutcome.Died : PlayerOutcome.Absent, null);

    /// <summary>
    /// Snapshot of the current outcomes, with Time truncated to whole seconds.
    /// </summary>
    public RaidCheckpoint BuildCheckpoint() => new(
        Manifest.RaidId, (int)Time,
        Manifest.Ships.Select(ms => ShipResult(ms, false)).ToList(),
        Players.Values.Select(PlayerResult).ToList()
    );

    private void CheckEnd()
    {
        // If nobody has joined by the deadline, the raid ends through Aborted with no Result and
        // no ResultReady.
        if (!Players.Values.Any(p => p.Joined))
        {
            if (Time > _firstJoinDeadline)
            {
                Log.Warn("raid", $"no player joined within {_firstJoinDeadline:0}s — aborting raid {Manifest.RaidId} without result");
                Ended = true;
                Aborted?.Invoke("no_players_connected");
            }
            return;
        }
        bool timeout = Time >= MaxSeconds;
        // A player is resolved by an outcome, or by having been disconnected for more than 180 s.
        bool allResolved = Players.Values.All(p => p.Outcome is not null
            || (!p.Connected && Time - p.DisconnectedAt > 180));
        if (timeout || allResolved) Finish(timeout ? "raid timer expired" : "all players resolved");
    }

    public void Finish(string why)
    {
        // Ended makes Finish run at most once.
        if (Ended) return;
        // Connected players without an outcome are told they are lost; PlayerResult then records
        // them as Died.
        foreach (var p in Players.Values.Where(p => p.Outcome is null && p.Connected))
            SendRaidEnd(p, EndReason.RaidOver,
                "The raid window closed before you extracted. Ship and crew are lost.");
        var result = new RaidResult(
            Manifest.RaidId, Guid.NewGuid(),
            Manifest.Ships.Select(ms => ShipResult(ms, true)).ToList(),
            Players.Values.Select(PlayerResult).ToList(), War.ToList(),
            new((int)Time, NpcKills, PlayerKills, ShipsDestroyed, LootValue),
            ObjectiveOutcomes(), Manifest.Practice
        );
        Result = result;
        // Ended is set before ResultReady fires, so a re-entrant Finish returns at once.
        Ended = true;
        // Ids are shortened to the first 8 characters of their GUID string for the log.
        Log.Info("raid", $"raid {Manifest.RaidId} finished ({why}) after {Time:0}s: " +
            string.Join(", ", result.Ships.Select(s => $"{s.ShipId.ToString()[..8]}={s.Outcome}")) + " | " +
            string.Join(", ", result.Players.Select(p => $"{p.PlayerId.ToString()[..8]}={p.Outcome}")));
        ResultReady?.Invoke(result);
    }

    /// <summary>Dev: --dev-destroy-own SECONDS — destroy each joined player's own ship that long after they join, through the normal destruction path.</summary>
    private void DevDestroyOwn()
    {
        foreach (var p in Players.Values.Where(p => p.Joined && p.Outcome is null && p.ShipEntity != 0).ToList())
        {
            // The first sighting records the join time; destruction comes on a later tick once
            // _devDestroyOwn seconds have passed.
            if (!_devJoinedAt.TryGetValue(p.ShipEntity, out var joinedAt)) { _devJoinedAt[p.ShipEntity] = Time; continue; }
            if (Time - joinedAt < _devDestroyOwn) continue;
            if (Ships.TryGetValue(p.ShipEntity, out var s))
            {
                Log.Info("dev", "--dev-destroy-own: destroying " + s.Name);
                DestroyShip(s, null);
            }
        }
    }

    /// <summary>Dev: knock the modules of every player-flown ship down to a fixed pattern of HP fractions
    /// (one module that is no pilot station, drive or reactor is destroyed outright), so damaged-ship
    /// effects can be checked in flight.</summary>
    private void DevDamageOwn()
    {
        // Brain being null is used here to select player-flown ships.
        foreach (var s in Ships.Values.Where(s => s.Brain is null && !s.IsDebris).ToList())
        {
            var mods = s.Runtime.Modules.Values.OrderBy(m => m.Slot).ToList();
            bool tailKept = false;
            for (int i = 0; i < mods.Count; i++)
            {
                var m0 = mods[i];
                // Index 4, 9, 14… target 15% HP; otherwise index 2, 5, 8… target 45%; the rest
                // stay full.
                float target = i % 5 == 4 ? .15f : i % 3 == 2 ? .45f : 1f;
                bool truthGuard = m0.Definition.IsPilotStation || m0.Definition.Thrust > 0f ||
                    m0.Definition.Id.Contains("reactor", StringComparison.Ordinal);
                // The first unguarded module at an index above 2 with i % 7 == 6 (index 6, 13, …)
                // is driven to zero.
                if (!tailKept && !truthGuard && i > 2 && i % 7 == 6) { target = 0f; tailKept = true; }
                // At most 40 hits per module; stops when the module is gone or within 0.5 HP of
                // its target.
                for (int safety = 0; safety < 40; safety++)
                {
                    if (!s.Runtime.Modules.TryGetValue(m0.Slot, out var m)) break;
                    if (m.Hp <= m0.MaxHp * target + .5f) break;
                    // Each hit covers the remaining gap, doubled when aiming for zero and at least
                    // 1 HP.
                    ApplyHit(s, m0.Slot, Mathf.Max((m.Hp - m0.MaxHp * target) *
                        (target <= 0f ? 2f : 1f), 1f), DamageType.Thermal, null, s.Pos);
                }
            }
        }
    }

    /// <summary>
    /// Creates the per-ship systems state on first access, keyed by entity id.
    /// </summary>
    public ShipSys Sys(SimShip s) => _sys.TryGetValue(s.Id, out var sys) ? sys : _sys[s.Id] = new();

    private void StepSystems()
    {
        ReadManifestDroneConditions();
        // Docking from the manifest happens once, on the first tick.
        if (TickCount == 1)
        {
            DockFromManifest();
            if (Args.Has("--dev-carried")) DevCarriedAtStart();
        }
        StepDrones();
        StepMining();
        StepConditions();
        StepTowing();
        StepEmergencyJumps();
        StepEwar();
        StepObjectives();
        StepCarriers();
        StepCarrierFrames();
        StepMedbays();
        StepSystemsDemo();
        // Systems state is sent every 6th tick.
        if (TickCount % 6 == 0) SendSystems();
        StepEvaFrames();
        // Frames keep being sent for 30 ticks after the last one, so clients receive the final
        // state.
        if (Frames.Count > 0 || EvaFrames.Count > 0) { _framesTail = 30; SendFrames(); }
        else if (_framesTail > 0) { _framesTail--; SendFrames(); }
        // Every 600 ticks, systems state for ships that no longer exist is dropped.
        if (TickCount % 600 == 0)
            foreach (var id in _sys.Keys.Where(id => !Ships.ContainsKey(id)).ToList()) _sys.Remove(id);
    }
}
