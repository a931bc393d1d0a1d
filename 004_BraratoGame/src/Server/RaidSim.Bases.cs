/*
 * Builds the raid's fixed bases and runs them each tick. BuildBases turns every world base site
 * with a known definition and layout into a static hull, turret ships and seeded loot containers.
 * It records them in BaseList and in lookup tables keyed by hull, turret and container id. On each
 * physics step, BaseSkipStep holds these ships at their pinned origin and drives turret targeting
 * through TurretThink. StepBases handles docking, the vault-hack and power-sabotage channels,
 * turret wrecking, container re-snapping and periodic broadcasts. Hit filtering, vault sealing and
 * the airlock read the same base records, so they only affect ships that BuildBases registered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Brarato.Core.Content;
using Brarato.Core.Contracts;
using Brarato.Core.Loot;
using Brarato.Core.Ships;
using Brarato.Core.World;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Server;

public sealed partial class RaidSim : IServerTransportHandler
{
    /// <summary>
    /// Per-turret aiming state, created on first use in _turretAi: Target is a ship id (0 for
    /// none), NextPick and WanderAt are the next retarget and wander times, ReadyAt is the earliest
    /// fire time after acquiring a target, and Wander eases toward WanderGoal.
    /// </summary>
    private sealed class TurretAi
    {
        public float NextPick, ReadyAt, WanderAt;
        public int Target;
        public Vector3 WanderGoal, Wander;
    }

    private void BuildBases()
    {
        var catalog = GameData.Content.Bases;
        foreach (var site in World.Bases)
        {
            // A site whose base or layout id is missing from the catalog gets no base at all: no
            // hull, turrets or loot.
            if (catalog.Base(site.BaseId) is not { } def || catalog.Layout(def.LayoutId) is not { } layout) continue;
            var st = new SimBase { Site = site, Def = def, Layout = layout };
            var xf = site.StructureXform;
            var hull = CreateStatic(BaseRules.BuildBase(layout), xf);
            hull.IsNpc = true; hull.Faction = BaseFaction;
            // Every other known faction becomes a rival; turrets engage rival NPC hulls only while
            // the base is contested.
            st.Owner = BaseRules.OwnerFaction(def, LayoutParams(Def).Factions);
            foreach (var s in GameData.Content.Factions.Keys.Where(f => f != st.Owner)) st.Rivals.Add(s);
            hull.Name = site.Name; st.Hull = hull.Id; _baseByHull[hull.Id] = st;
            var grid = hull.Runtime.Grid;

            // Vault + power rooms.
            if (def.VaultRoom.Length > 0
                && BaseRules.RoomSlots(layout, def.VaultRoom).FirstOrDefault(-1) is int vr and >= 0)
            {
                // The hack terminal sits at the floor centre of the vault_door room when the
                // layout has one, otherwise at the vault module's own floor.
                st.VaultSlot = vr; st.HasVault = true;
                var door = BaseRules.RoomSlots(layout, "vault_door").FirstOrDefault(-1);
                st.HackLocal = BaseFloor(grid.Modules[door >= 0 ? door : vr]);
            }
            else st.VaultLocked = false;
            if (def.PowerRoom.Length > 0
                && BaseRules.RoomSlots(layout, def.PowerRoom).FirstOrDefault(-1) is int pw and >= 0)
            {
                st.PowerSlot = pw; st.HasPower = true;
                st.PowerLocal = BaseFloor(grid.Modules[pw]);
            }

            var fd = GameData.Content.Factions.GetValueOrDefault(st.Owner);
            // Fallback profile for an owner faction with no faction data.
            var np = fd is null ? new NpcProfile(st.Owner, ["player"], 2000f, TractorRange, 0f, 0.7f, 1.4f, false) : NpcProfile.For(fd, NpcProfileD);
            st.AimErrorRad = Mathf.DegToRad(np.AimError) * 0.33f;   // far subsystem batteries keep the bands' edge, not the roam panic
            st.Range = BaseRules.TurretEngageRange(NpcProfileD.EngageRangeMultiplier);

            foreach (var spot in def.Turrets)
            {
                if (catalog.Turret(spot.Type) is not { } tdef) continue;
                // Each turret is its own static, pinned ship placed by the site's transform for
                // that spot, owned by the base's owner faction.
                var t = CreateStatic(BaseRules.BuildTurret(tdef), site.TurretXform(spot));
                t.IsNpc = true; t.Faction = st.Owner; t.Name = site.Name + " " + tdef.Name;
                // Only weapons with an ammo item get stocked, each with the turret definition's
                // Ammo count.
                foreach (var w in t.Weapons.Where(w => w.Def.AmmoItemId is not null)) t.Ammo[w.Def.AmmoItemId!] = tdef.Ammo;
                st.Turrets.Add(t.Id); _baseByTurret[t.Id] = st;
            }
            st.TurretsTotal = st.Turrets.Count;

            // The cell counter runs across all loot rooms of this base, so every container gets a
            // distinct seed.
            int cell = 0;
            foreach (var lr in def.LootRooms)
            {
                var sites = BaseRules.RoomSlots(layout, lr.Room)
                    .SelectMany(slot => grid.Modules[slot].Cells).ToList();
                if (sites.Count == 0 || !GameData.Content.LootTables.ContainsKey(lr.TableId)) continue;
                for (int i = 0; i < lr.Containers; i++)
                {
                    // Containers cycle through the room's cells by index, lifted 0.45 above the
                    // floor point, shifted 0.55 along z, and offset ±0.6 along x by even or odd
                    // index.
                    var pos = InteriorGrid.FloorPos(sites[i % sites.Count])
                        + new Vector3(0.6f * (i % 2 == 0 ? 1 : -1), 0.45f, 0.55f);
                    // The world position comes from the hull transform; the hull-local pos is kept
                    // in st.Loot so StepBases can snap the container back later.
                    var c = new SimContainer { Id = NewId(), Pos = hull.Xform * pos, Label = lr.Label };
                    // The seed mixes the manifest seed with PoiId*101 plus the cell counter, so
                    // the same manifest yields the same contents.
                    var rng = DeterministicRng.Mix((ulong)Manifest.Seed, (ulong)(site.PoiId * 101 + cell++));
                    // The roll count is the whole part of LootMultiplier, plus one more when
                    // rng%100 falls under the fractional part times 100, and it is never below 1.
                    // For example, 2.3 gives 2 rolls plus a third on about 30 of 100 residues; 0.5
                    // always gives 1.
                    int rolls = Math.Max(1, (int)def.LootMultiplier + ((rng % 100) < (ulong)((def.LootMultiplier % 1f) * 100) ? 1 : 0));
                    for (int roll = 0; roll < rolls; roll++)
                        c.Items.AddRange(RollLoot(lr.TableId, DeterministicRng.Mix(rng, (ulong)roll)));
                    if (i == 0)   // every listed room promises its one named prize; the lottery alone could whiff
                        c.Items.AddRange(lr.Guaranteed.Select(g => new ItemAmount(g.ItemId, g.Count)));
                    Containers[c.Id] = c;
                    // The third tuple item marks containers in the vault room.
                    st.Loot.Add((c.Id, pos, lr.Room == def.VaultRoom));
                    _baseByContainer[c.Id] = st;
                }
            }
            BaseList.Add(st);
        }
        if (BaseList.Count > 0) Log.Info("raid", "bases: " + string.Join(", ",
            BaseList.Select(x => $"{x.Site.Name} ({x.Def.Id}: {x.TurretsTotal} turrets, {x.Loot.Count} containers, owner {x.Owner})")));
        // Runs once, after every base is registered.
        PlanBaseAssault();
    }

    /// <summary>Geometric centre of a module's walkable floor cells (local to the module).</summary>
    public static Vector3 BaseFloor(PlacedModuleInfo m)
    {
        // Floor cells are those on the module's lowest Y layer. Max(1) avoids a divide by zero, so
        // a module with no cells yields Vector3.Zero.
        var floor = m.Cells.Where(c => c.Y == m.Min.Y).ToList();
        return floor.Select(InteriorGrid.FloorPos).Aggregate(Vector3.Zero, (a, v) => a + v) / Math.Max(1, floor.Count);
    }

    /// <summary>
    /// Moves the new ship so that its centre of mass sits at frame*Com, which lands the blueprint
    /// origin on the frame origin. The ship is then pinned there for BaseSkipStep.
    /// </summary>
    private SimShip CreateStatic(Blueprint bp, Transform3D frame)
    {
        var s = CreateShip(bp, null, frame.Origin, frame.Basis.GetRotationQuaternion());
        s.State.Position = ShipGeometry.N(frame * s.Com);
        s.ArrivalUntil = 0;
        s.ProtectedUntil = float.MaxValue;   // the base owns it; the rolling-window rule must not archive it
        s.InvalidateXform();
        // Records the origin BaseSkipStep holds the ship to.
        _pinned[s.Id] = (PinOrigin(s), 0);
        return s;
    }

    /// <summary>
    /// World position of the blueprint origin: the ship position minus the rotated centre-of-mass
    /// offset.
    /// </summary>
    private static Vector3 PinOrigin(SimShip s) => s.Pos - s.Basis * s.Com;

    private static IReadOnlyList<string>? HostileListOf(string faction)
        => GameData.Content.Factions.GetValueOrDefault(faction)?.HostileTo;

    // Bases never move, even if physics finds a gap between the kit's modules (a join that is
    // off by a fraction closes into wall cells and hands the whole hull a random drift).
    private bool BaseSkipStep(SimShip s)
    {
        // Ships that are not pinned step normally.
        if (!_pinned.TryGetValue(s.Id, out var pin)) return false;
        var o = PinOrigin(s);
        // A jump of more than 50 m is accepted as the new pin origin. Drift larger than 1 mm (1e-6
        // squared) but within 50 m is pulled back onto the pin.
        if (o.DistanceTo(pin.Origin) > 50f) _pinned[s.Id] = (o, 0);
        else if (o.DistanceSquaredTo(pin.Origin) > 1e-6f)
        {
            s.State.Position = ShipGeometry.N(pin.Origin + s.Basis * s.Com);
            s.InvalidateXform();
        }
        // Velocities are cleared on every step, so nothing accumulates between ticks.
        s.State.LinearVelocity = default;
        s.State.AngularVelocity = default;
        // Only base hulls return true; turrets and other pinned ships return false.
        if (_baseByHull.ContainsKey(s.Id)) { s.ProtectedUntil = float.MaxValue; return true; }
        if (_baseByTurret.TryGetValue(s.Id, out var b))
        {
            // While the base is contested its turrets lose protection (0); otherwise they keep it
            // indefinitely.
            s.ProtectedUntil = b.Contested ? 0f : float.MaxValue;   // turret decay rule in a raid
            TurretThink(s, b);
        }
        else s.ProtectedUntil = float.MaxValue;
        return false;
    }

    /// <summary>A visible gun nest: range-band tracking on its target, a wander so it doesn't stare down the bore, a ready-delay after choosing a target.</summary>
    private void TurretThink(SimShip t, SimBase b)
    {
        // The elapsed ticks are added to the BaseTicks profiling total.
        long t0 = Stopwatch.GetTimestamp();
        TurretThinkInner(t, b);
        BaseTicks += Stopwatch.GetTimestamp() - t0;
    }

    private void TurretThinkInner(SimShip t, SimBase b)
    {
        // Clearing the fire flag first means every early return leaves the turret silent.
        t.GunnerFire = false;
        if (t.IsDebris || !b.Powered || _devPeaceful) return;
        // Creates the AI state the first time this turret thinks.
        var ai = _turretAi.TryGetValue(t.Id, out var a) ? a : _turretAi[t.Id] = new TurretAi();
        if (Time >= ai.NextPick)
        {
            // Retargets at most every 0.5 s of sim time; between picks the turret keeps its
            // target.
            ai.NextPick = Time + 0.5f;
            // Starting bestScore at Range drops any candidate whose weighted score reaches the
            // engage range.
            SimShip? best = null; float bestScore = b.Range;
            var lastHit = _turretLastHitBy.GetValueOrDefault(t.Id);
            foreach (var c in Ships.Values)
            {
                // Rival NPC hulls count only while contested, and pinned ships are excluded, so
                // other bases' hulls and turrets are never picked.
                bool rivalHull = c.IsNpc && b.Contested && !c.IsDebris
                    && b.Rivals.Contains(c.Faction) && !_pinned.ContainsKey(c.Id);
                // Players count only with a ship id and once their protection has expired.
                bool player = !c.IsNpc && !c.IsDebris && c.ShipId != Guid.Empty && c.ProtectedUntil <= Time;
                if (!rivalHull && !player) continue;
                // Defences cover the approach, not the void past the asteroid.
                bool los = RaidWorldLayout.SegDist(b.Site.Pos, t.Pos + (t.Pos - b.Site.Pos).Normalized() * 3f, c.Pos)
                    > b.Site.RockRadius * 0.9f;
                // Lower scores win. The last attacker is weighted ×0.7, a target without clear
                // line ×3 and a rival hull ×1.25. For example, a player at 1000 m who hit last
                // scores 700, which beats a rival hull with clear line at 600 m scoring 750.
                float score = c.Pos.DistanceTo(t.Pos) * (c == lastHit ? 0.7f : 1f) * (los ? 1f : 3f)
                    * (rivalHull ? 1.25f : 1f);
                if (score < bestScore) { bestScore = score; best = c; }
            }
            int prev = ai.Target;
            ai.Target = best?.Id ?? 0;
            if (ai.Target != 0 && ai.Target != prev)
            {
                // A newly acquired target gets 1.5 s before firing. The tracking warning goes to
                // each ship at most once per base, and only while the base has no alarm.
                ai.ReadyAt = Time + 1.5f;
                if (best is not null && !b.Alarm && b.Warned.Add(best.Id))
                    NotifyCrew(best, b.Site.Name + " defences are tracking you.");
            }
        }
        if (Time >= ai.WanderAt)
        {
            // A fresh wander goal with each axis in [-1, 1] every 0.4 s.
            ai.WanderAt = Time + 0.4f;
            ai.WanderGoal = new Vector3(
                (float)_baseRng.NextDouble() - 0.5f,
                (float)_baseRng.NextDouble() - 0.5f,
                (float)_baseRng.NextDouble() - 0.5f) * 2f;
        }
        // Exponential easing that assumes a 1/60 s step and a 0.4 s time constant: each call moves
        // about 4.1% of the remaining gap.
        ai.Wander = ai.Wander.Lerp(ai.WanderGoal, 1f - Mathf.Exp(-(1f / 60f) / 0.4f));
        if (ai.Target == 0 || !Ships.TryGetValue(ai.Target, out var tgt)) return;
        // Uses the fastest gun's projectile speed, or 1500 if the turret has no gun.
        float spd = t.Weapons.Where(IsGun).Select(w => w.Def.ProjectileSpeed).DefaultIfEmpty(1500f).Max();
        float d = t.Pos.DistanceTo(tgt.Pos);
        var dir = Intercept(t.Pos, tgt.Pos, tgt.Vel - t.Vel, spd);
        // Same two-arc guidance NPCs use: the cannon chases "right now" at a rate, and the
        // round actually fired is the guidance point plus its share of dispersion.
        float err = b.AimErrorRad * (GuideSlew + 0.4f * d / 500f);
        // Scaling the wander vector by tan(err) tilts the unit direction by up to roughly err per
        // axis.
        dir = (dir + ai.Wander * Mathf.Tan(err)).Normalized();
        var gun = Gun(t);
        gun.HasAim = true;
        gun.AimPoint = t.Pos + dir * d;
        t.Input.Aim = dir;
        bool los2 = RaidWorldLayout.SegDist(b.Site.Pos, t.Pos + (t.Pos - b.Site.Pos).Normalized() * 3f, tgt.Pos)
            > b.Site.RockRadius * 0.9f;
        // Line of sight is rechecked against the current target, since it may have moved since the
        // last pick. Firing also waits for ReadyAt and needs the target inside Range.
        t.GunnerFire = Time >= ai.ReadyAt && d < b.Range && los2;
        if (t.GunnerFire) { BaseTurretShots++; if (tgt.IsNpc) BaseTurretShotsAtNpc++; }
    }

    private void StepBases()
    {
        // The whole base update is skipped when there are no bases; otherwise it is timed into
        // BaseTicks.
        if (BaseList.Count == 0) return;
        long t0 = Stopwatch.GetTimestamp();
        StepBasesInner();
        BaseTicks += Stopwatch.GetTimestamp() - t0;
    }

    private void StepBasesInner()
    {
        foreach (var b in BaseList)
        {
            // A base whose hull is gone is skipped entirely, including its turret wreck checks.
            if (!Ships.TryGetValue(b.Hull, out var hull)) continue;
            var x = hull.Xform;
            StepDocking(b, hull, x);
            StepTerminals(b, hull, x);
            if (TickCount % 15 == 0) StepContest(b, hull);
            // Destroyed turret (no gun left operational): it is wrecked, while the rest of
            // the hull keeps standing and its loot can still be broken into.
            foreach (var tid in b.Turrets)
            {
                // A turret is wrecked once no gun has an operational module. A turret with no guns
                // at all fails Any and wrecks on its first check.
                if (!Ships.TryGetValue(tid, out var turret) || turret.IsDebris
                    || turret.Weapons.Any(w => IsGun(w) && turret.Runtime.Modules.TryGetValue(w.Slot, out var ms) && ms.IsOperational)) continue;
                WreckTurret(turret, b);
            }
            // Every 30 ticks each container is held at its hull-local slot. It is moved and marked
            // dirty only when more than 0.5 m away (0.25 squared).
            if (TickCount % 30 == 0)
                foreach (var (id, local, _) in b.Loot)
                {
                    if (!Containers.TryGetValue(id, out var c)) continue;
                    var pos = x * local;
                    c.Vel = Vector3.Zero;
                    if (c.Pos.DistanceSquaredTo(pos) > 0.25f) { c.Pos = pos; c.Dirty = true; }
                }
        }
        // Assault planning and the base broadcast run every 30 ticks, after all bases have
        // stepped.
        if (TickCount % 30 == 0) StepAssault();
        if (_devBaseTour) StepBaseTour();
        if (TickCount % 30 == 0) SendBases();
    }

    /// <summary>A turret whose every gun is destroyed wrecks: stops firing, changes colour, stays.</summary>
    private void WreckTurret(SimShip t, SimBase b)
    {
        // The faction is switched to debris so turret targeting and protection rules treat it as
        // wreckage, while the ship itself stays in the world.
        t.IsDebris = true;
        t.GunnerFire = false;
        t.Faction = "debris";
        t.Name = "Wrecked " + t.Name;
        var foe = _turretLastHitBy.GetValueOrDefault(t.Id);
        // Credit goes to the pilot, or else the owner, of the last ship that hit the turret, and
        // only when that id is a current player. The war contribution is booked against the base
        // owner's faction.
        if ((foe?.Pilot ?? foe?.OwnerId) is { } credited && credited != Guid.Empty
            && Players.TryGetValue(credited, out var who))
        {
            who.Kills++;
            War.Add(new WarContribution(b.Owner, credited, "npc_kill", 1));
        }
        NpcKills++;
        SendSpawnToAll(t);
        // This turret is already marked debris, so left counts only the remaining live nests.
        int left = b.Turrets.Count(id => Ships.TryGetValue(id, out var u) && !u.IsDebris);
        foreach (var p in Ships.Values.Where(s => !s.IsNpc && !s.IsDebris && s.Pos.DistanceTo(t.Pos) < 4000).ToList())
            NotifyCrew(p, left == 0
                ? b.Site.Name + ": last gun nest destroyed."
                : $"{b.Site.Name}: gun nest destroyed ({left} left).");
        Log.Info("raid", $"base {b.Site.Name}: turret {t.Id} wrecked by {foe?.Name ?? "?"}, {left} left");
    }

    /// <summary>Player ships slowing below 4 m/s near the landing pad dock; the clamps hold while they stay under 12 m/s.
    /// A docked ship with no pilot is held still.</summary>
    private void StepDocking(SimBase b, SimShip hull, Transform3D x)
    {
        // Runs every 6th tick, or every tick while any ship is docked, so clamps react at once.
        if (TickCount % 6 != 0 && b.Docked.Count == 0) return;
        // The bay point is 7 m above the pad centre in hull space, then transformed to world.
        var bay = x * (ShipGeometry.V(BaseRules.PadCenter) + new Vector3(0, 7f, 0));
        foreach (var s in Ships.Values)
        {
            if (s.IsNpc || s.IsDebris || s.ShipId == Guid.Empty) continue;
            bool near = s.Pos.DistanceTo(bay) < 20f;
            bool was = b.Docked.Contains(s.Id);
            // Hysteresis: a ship docks below 4 m/s within 20 m and stays docked below 12 m/s. A
            // ship at 8 m/s therefore stays docked if already clamped but cannot dock. Leaving the
            // 20 m radius always releases it.
            bool parked = near && (was ? s.Vel.Length() < 12f : s.Vel.Length() < 4f);
            if (parked && !was) { b.Docked.Add(s.Id); NotifyCrew(s, "Docking clamps engaged at " + b.Site.Name + ". Crew: airlock (hold [F]) crosses to the base."); }
            else if (!parked && was) { b.Docked.Remove(s.Id); NotifyCrew(s, "Clamps released — undocked from " + b.Site.Name + "."); }
            if (parked && s.Pilot is null)
            { s.State.LinearVelocity = default; s.State.AngularVelocity = default; }
        }
        // Drops ids of ships that no longer exist.
        b.Docked.RemoveWhere(id => !Ships.ContainsKey(id));
    }

    /// <summary>Terminal hacks (vault) and sabotage (power): hold [F] at the room's terminal while on foot.
    /// A channel drops when the holder lets go, moves off or leaves the base.</summary>
    private void StepTerminals(SimBase b, SimShip hull, Transform3D x)
    {
        // The channel only continues if the holder refreshed HackHeldAt within the last 0.4 s and
        // is still at the terminal; otherwise it drops, leaving HackT as it stands.
        if (b.VaultLocked && b.HackBy is { } hb)
        {
            if (Time - b.HackHeldAt <= 0.4f && Players.TryGetValue(hb, out var p) && AtTerminal(p, hull, b.HackLocal))
            {
                b.HackT += RaidSim.Dt;
                // The required time comes from BaseRules and depends on whether the base is still
                // powered.
                if (b.HackT >= BaseRules.HackTime(b.Def, b.Powered)) OpenVault(b, hull, p, "hack complete");
            }
            else b.HackBy = null;
        }
        // Sabotage only progresses while the base has power; once it completes, Powered stays
        // false here and TurretThinkInner returns early.
        if (b.Powered && b.SabotageBy is { } sb)
        {
            if (Time - b.SabotageHeldAt <= 0.4f && Players.TryGetValue(sb, out var p) && AtTerminal(p, hull, b.PowerLocal))
            {
                b.SabotageT += RaidSim.Dt;
                if (b.SabotageT >= b.Def.SabotageSeconds)
                {
                    b.Powered = false; b.SabotageBy = null; BaseSabotages++;
                    BaseObjectiveEvent(p, "Power core sabotaged — " + b.Site.Name + " turrets are offline.");
                    foreach (var tid in b.Turrets)
                        if (Ships.TryGetValue(tid, out var t)) t.GunnerFire = false;
                    Log.Info("raid", "base " + b.Site.Name + ": power core sabotaged by " + p.Name);
                }
            }
            else b.SabotageBy = null;
        }
    }

    /// <summary>On foot aboard the base hull, still in the raid, within reach of the terminal.</summary>
    private bool AtTerminal(SimPlayer p, SimShip hull, Vector3 local)
        => p.Outcome is null && p.ShipEntity == hull.Id && p.SeatSlot < 0
        && p.Crew.LocalPos.DistanceTo(local) <= 2.7f;

    private void OpenVault(SimBase b, SimShip hull, SimPlayer p, string how)
    {
        // Unlocking also ends any hack channel, and BaseRoomLocked stops sealing the vault slot.
        b.VaultLocked = false; b.HackBy = null; BaseVaultsOpened++;
        BaseObjectiveEvent(p, $"Vault open ({how}) — {b.Site.Name}.");
        Log.Info("raid", $"base {b.Site.Name}: vault opened by {p.Name} ({how})");
    }

    private void BaseObjectiveEvent(SimPlayer p, string text)
    {
        // Tells everyone aboard the same entity who is still in the raid, and counts one objective
        // event for the acting player's party.
        foreach (var o in Players.Values.Where(o => o.ShipEntity == p.ShipEntity && o.Outcome is null)) Notice(o, text);
        ObjectiveFor(PartyKey(p.PlayerId)).Progress.ObjectiveEvents++;
    }

    /// <summary>True when a hit is ignored: only destructible sections of a base hull take damage.
    /// Hits on a turret record the attacker.</summary>
    private bool BaseHitFilter(SimShip s, int slot, SimShip? attacker)
    {
        // On a base hull, hits on non-destructible slots are ignored. Hits on destructible ones
        // record the attacker in SectionHitBy.
        if (_baseByHull.TryGetValue(s.Id, out var b))
        {
            if (!BaseSections.Destructible(b.Layout, slot)) return true;
            if (attacker is not null) b.SectionHitBy = attacker;
            return false;
        }
        if (attacker is not null && _baseByTurret.ContainsKey(s.Id))
        {
            // The last hitter feeds turret target preference and kill credit in WreckTurret; NPC
            // hits also update the per-faction counters.
            _turretLastHitBy[s.Id] = attacker;
            if (attacker.IsNpc)
            {
                BaseNestHitsByNpc++;
                BaseNestHitsByFaction[attacker.Faction] = BaseNestHitsByFaction.GetValueOrDefault(attacker.Faction) + 1;
            }
        }
        return false;
    }

    /// <summary>The vault room stays sealed until the vault is opened.</summary>
    private bool BaseRoomLocked(SimShip s, int slot)
        => _baseByHull.TryGetValue(s.Id, out var b) && b.VaultLocked && slot == b.VaultSlot;

    /// <summary>Airlock between a base and the ships docked at it: from the base back to a friendly docked ship
    /// (your own first), or from a docked ship into the base.</summary>
    private bool BaseAirlock(SimPlayer p, SimShip? s)
    {
        // Needs an unseated player standing near an entry of the current ship, and at least one
        // base.
        if (s is null || p.SeatSlot >= 0 || !s.Interior.NearEntry(p.Crew.LocalPos) || BaseList.Count == 0) return false;
        if (_baseByHull.TryGetValue(s.Id, out var b))
        {
            // From a base, only friendly docked ships qualify, and the player's assigned ship
            // sorts first.
            var back = b.Docked.Select(id => Ships.GetValueOrDefault(id)).Where(o => o is not null && FriendlyTo(p, o!))
                .OrderBy(o => o!.ShipId == p.AssignedShip ? 0 : 1).FirstOrDefault(); // the dock tube home to your own
            if (back is null) return false;
            Board(p, back, "Docking tube — back aboard " + back.Name + ".");
            return true;
        }
        // From a ship, boards the first base that lists that ship as docked.
        var upo = BaseList.FirstOrDefault(x => x.Docked.Contains(s.Id));
        if (upo is null || !Ships.TryGetValue(upo.Hull, out var bs)) return false;
        Board(p, bs, "Docking tube — entering " + bs.Name + ".");
        return true;
    }

    /// <summary>Trusted ship: your assigned ship, one you own, or one whose owner or any crew member is in your party.</summary>
    private bool FriendlyTo(SimPlayer p, SimShip? s)
    {
        if (s is null) return false;
        // The assigned ship or one the player owns is friendly; otherwise the owner or any crew
        // member must share the player's non-null party.
        if (s.ShipId == p.AssignedShip || s.OwnerId == p.PlayerId) return true;
        if (Players.TryGetValue(s.OwnerId, out var owner) && owner.PartyId is not null && owner.PartyId == p.PartyId) return true;
        return CrewOf(s).Any(c => c.PartyId is not null && c.PartyId == p.PartyId);
    }

    private void Board(SimPlayer p, SimShip ship, string text)
    {
        // Lands on the entry cell nearest the interior's local origin in the XZ plane. Crew state
        // is reset apart from yaw, the player is lifted 0.02 above the floor and unseated.
        var cell = ship.Interior.Entries.OrderBy(c => c.X * c.X + c.Z * c.Z).FirstOrDefault();
        p.ShipEntity = ship.Id;
        p.Crew = new CrewState { LocalPos = InteriorGrid.FloorPos(cell) + new Vector3(0, 0.02f, 0), Grounded = true, Yaw = p.Crew.Yaw };
        p.SeatSlot = -1;
        Notice(p, text);
    }
}
