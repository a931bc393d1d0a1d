/*
 * Resolves weapon hits on ships and runs the interior damage-control simulation for player hulls.
 * Projectile and beam hits go through Shot, which puts the shot's direction and penetration into
 * the shared _shot context around ApplyHit; ResolveImpact reads that context, records its result
 * there for Shot to return, updates armor tallies and sends a hit message. Over-penetration
 * results start a short chain of further hits deeper along the same line through the hull.
 * Interior models are cached per ship in _idc, and StepInteriorDamage advances them every 15
 * ticks. Tool requests from players are stored in _tools with an expiry, and StepInteriorTools
 * consumes them on those same ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core;
using Brarato.Core.Content;
using Brarato.Core.Interior;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;

namespace Brarato.Game.Server;

public sealed partial class RaidSim : IServerTransportHandler
{
    // ---- projectile physics ----

    /// <summary>Projectile impact; true = the round continues through the hull as a projectile.</summary>
    private bool ProjectileImpact(SimProjectile p, SimShip hit, int slot, Vector3 point, SimShip attacker)
    {
        // The velocity relative to the struck hull serves as the shot direction; ResolveImpact
        // normalizes it, so its magnitude only matters below for the continuing speed.
        var relVel = p.Vel - hit.Vel;
        var result = Shot(hit, slot, p.Damage, p.Type, attacker, point, relVel, p.Pen);
        // Stops the round when there is no result, when armor stopped it, or when the hit removed
        // the ship from Ships.
        if (result == null || !result.Continues || !Ships.ContainsKey(hit.Id)) return false;
        if (result.Kind == ImpactKind.Overpen)
        {
            // The chain fires its own follow-up hits, so the projectile itself is removed rather
            // than moved.
            Overpen(hit, slot, point, result, p.Type, attacker);
            return false; // chain consumed the round
        }
        // The continuing damage is divided by this scale below; a non-positive scale ends the
        // round, which also keeps that division away from zero.
        var scale = DamageScale(hit, attacker);
        if (scale <= 0f) return false;
        var basis = hit.Basis;
        // ContinueDir and Normal are in ship-local space, so they are rotated into world space by
        // the hull's basis.
        var continueDir = (basis * ShipGeometry.V(result.ContinueDir)).Normalized();
        var normalWorld = (basis * ShipGeometry.V(result.Normal)).Normalized();
        // Keeps a fraction of the relative speed, then adds the hull's velocity back so the round
        // moves with the ship. With a relative speed of 200 and a GuideSlew of 0.5, it would
        // continue at 100 relative to the hull.
        var keepSpeed = relVel.Length() * GuideSlew;
        p.Vel = hit.Vel + continueDir * keepSpeed;
        // Starts the continuing round 0.08 m off the surface along the impact normal, not exactly
        // on the point it just struck.
        p.Pos = point + normalWorld * 0.08f;
        p.Damage = result.ContinueDamage / scale;
        p.Pen = result.ContinuePenetration;
        // Caps the remaining lifetime at 1.5 s, so a round that passes through a hull does not
        // travel far afterwards.
        p.Life = Mathf.Min(p.Life, 1.5f);
        // Rebroadcasts under the same projectile Id, so clients pick up the new position and
        // velocity.
        BroadcastFire(p.Owner, 0, p.Pos, p.Vel, p.Life, p.Id);
        return true;
    }

    /// <summary>Beam hit: one impact, followed by the over-penetration chain when it applies.</summary>
    private void BeamImpact(SimShip hit, int slot, WeaponDefinition w, SimShip attacker, Vector3 dir, Vector3 point)
    {
        // The beam's direction and penetration come from the weapon definition; a beam never
        // continues as a projectile, only through the chain.
        var result = Shot(hit, slot, w.Damage, w.DamageType, attacker, point, dir, w.Penetration);
        if (result is { Kind: ImpactKind.Overpenetration } && Ships.ContainsKey(hit.Id))
            Overpen(hit, slot, point, result, w.DamageType, attacker);
    }

    /// <summary>Applies one hit with the shot's direction and penetration in effect and returns its impact result.</summary>
    private ImpactResult? Shot(SimShip hit, int slot, float damage, DamageType type, SimShip? attacker,
        Vector3 point, Vector3 dir, float pen)
    {
        // Sets the tuple (active, direction, penetration, result) that ResolveImpact reads while
        // ApplyHit runs.
        _shot = (true, dir, pen, null);
        try
        {
            ApplyHit(hit, slot, damage, type, attacker, point);
            return _shot.Result;
        }
        finally
        {
            // Cleared even if ApplyHit throws, so later hits made outside Shot, such as the demo
            // hits, see an inactive context: no direction and zero penetration.
            _shot = default;
        }
    }

    /// <summary>Over-penetration chain: continue a penetration round deeper through the hull.</summary>
    private void Overpen(SimShip s, int slot, Vector3 point, ImpactResult r, DamageType type, SimShip? attacker)
    {
        var scale = DamageScale(s, attacker);
        // Keeps the entry point in ship-local space, the space in which ArmorDuel.Trace walks the
        // module grid.
        var entryLocal = ShipGeometry.N(s.Xform.AffineInverse() * point);
        // Allows at most three further hits. It ends early once a result is no longer Overpen, the
        // damage scale drops to zero or the ship is gone.
        for (int i = 0; i < 3 && r.Kind == ImpactKind.Overpen && scale > 0f && Ships.ContainsKey(s.Id); i++)
        {
            var dir = r.ContinueDir;
            // Starts the trace 0.02 units past the last entry along the same direction, so it
            // finds the next module rather than the current one; with no further module the chain
            // ends.
            if (!ArmorDuel.Trace(s.Runtime, entryLocal + dir * 0.02f, dir, slot, out var nSlot, out var nEntry, out _))
                break;
            var worldEntry = s.Xform * ShipGeometry.V(nEntry);
            var worldDir = s.Basis * ShipGeometry.V(dir);
            // Each link takes its damage and penetration from the previous result, so the round
            // weakens as it goes deeper.
            var next = Shot(s, nSlot, r.ContinueDamage / scale, type, attacker, worldEntry,
                worldDir, r.ContinuePenetration);
            if (next == null) break;
            // Moves the chain forward, so the next trace starts from the module just hit.
            slot = nSlot; entryLocal = nEntry; r = next;
        }
    }

    /// <summary>
    /// Applies one impact to a module, tallies the armor outcome and sends the hit result with its flags:
    /// module destroyed, hull breach, volatile detonation, shield hit and overmatch.
    /// </summary>
    private DamageResult ResolveImpact(SimShip s, int slot, float amount, DamageType type,
        SimShip? attacker, Vector3 point)
    {
        // Uses the ship's inverse transform for the current tick to express the hit point and
        // direction in ship-local space.
        var inv = s.InvXform(TickCount);
        // Sends an incoming direction only when a shot context is active and its direction is
        // non-zero; otherwise the impact has no direction.
        var inDir = _shot.Active && _shot.Dir.LengthSquared() > 1e-6f
            ? ShipGeometry.N((inv.Basis * _shot.Dir).Normalized()) : (System.Numerics.Vector3?)null;
        var pen = _shot.Active ? _shot.Pen : 0f;
        var module = s.Runtime.Modules.GetValueOrDefault(slot);
        // The HP fraction before the impact, with MaxHp floored at 1 to avoid dividing by zero; it
        // is used for the detonation test.
        var preFrac = module == null ? 0f : module.Hp / Mathf.Max(module.MaxHp, 1f);
        var result = s.Runtime.ApplyImpact(new ImpactRequest(slot, amount, type, pen,
            ShipGeometry.N(inv * point), inDir, _rng.NextDouble()));
        if (_shot.Active) _shot.Result = result;
        // Kinds not listed here, such as ShieldsAbsorbed, are not counted.
        switch (result.Kind)
        {
            case ImpactKind.Penetration: ArmorPenetrations++; break;
            case ImpactKind.Overpenetration: ArmorOverpens++; break;
            case ImpactKind.Shatter: ArmorShatters++; break;
            case ImpactKind.Ricochet: ArmorRicochets++; break;
            case ImpactKind.Shield: ArmorShieldHits++; break;
        }
        byte flags = 0;
        if (result.ModuleDestroyed) flags |= (byte)HitFlags.ModuleDestroyed;
        // The Breach flag is raised whenever the damage events contain any ModuleDestroyed event.
        if (result.Damage.Events.Any(e => e.Kind == DamageEventKind.ModuleDestroyed)) flags |= (byte)HitFlags.Breach;
        // Detonation is flagged only when a volatile module crosses from at least half HP to below
        // half in this impact. For example, 60/100 falling to 40/100 sets it, while 45/100 falling
        // to 30/100 does not.
        if (module != null &&
            DamageControl.Volatile(module.Definition) && preFrac >= 0.5f &&
            module.Hp / Mathf.Max(module.MaxHp, 1f) < 0.5f)
            flags |= (byte)HitFlags.Detonation;
        // A shield hit is flagged when shields took damage but did not absorb the whole impact.
        if (result.Damage.ShieldDamage > 0f && result.Kind != ImpactKind.ShieldsAbsorbed)
            flags |= (byte)HitFlags.ShieldHit;
        // With no armor data the default holds, so Overmatch is false and the angle is 0.
        var armor = result.Armor.GetValueOrDefault();
        if (armor.Overmatch) flags |= (byte)HitFlags.Overmatch;
        var h = new HitResultNet
        {
            Shooter = attacker?.Id ?? 0,
            Target = s.Id,
            Kind = (byte)result.Kind,
            Flags = flags,
            Damage = result.Damage.HullDamage,
            ShieldDamage = result.Damage.ShieldDamage,
            Slot = (short)slot,
            Point = point,
            Facing = (byte)result.Facing,
            Angle = (byte)Mathf.Clamp(Mathf.RoundToInt(armor.AngleDeg), 0, 90),
            Shields = ShieldBytes(s.Runtime),
        };
        SendHitResult(s, attacker, h);
        return result.Damage;
    }

    /// <summary>
    /// Packs the four shield facings into one uint as fill fractions scaled to 0 to 255, with
    /// facing f in bits 8f to 8f+7. For example, 50 of 100 HP gives 127.5, which rounds to 128. A
    /// facing with no capacity reads 0.
    /// </summary>
    private static uint ShieldBytes(ShipRuntime rt)
    {
        uint shields = 0;
        for (byte f = 0; f < 4; f++)
        {
            var cap = rt.ShieldFacingCapacity((ShieldFacing)f);
            uint pct = cap <= 0f ? 0 : (uint)Mathf.Clamp(Mathf.RoundToInt(rt.ShieldFacingHp((ShieldFacing)f) / cap * 255f), 0, 255);
            shields |= pct << (8 * f);
        }
        return shields;
    }

    private void SendHitResult(SimShip target, SimShip? attacker, HitResultNet h)
    {
        // Keeps only the latest 64 results, recorded even when there is no transport.
        RecentHitResults.Add(h);
        if (RecentHitResults.Count > 64) RecentHitResults.RemoveAt(0);
        if (Transport == null) return;
        _w.Reset();
        _w.U8((byte)NetMsg.ArmorHit);
        h.Write(_w);
        var shooter = attacker?.Id ?? -1;
        // Only players without an outcome who are aboard the target or the shooter receive the
        // hit; with no attacker the shooter id is -1, so only the target's players match.
        SendAll(1, 0, p => p.Outcome == null && (p.ShipEntity == target.Id || p.ShipEntity == shooter));
    }

    /// <summary>Every 12 ticks, sends each connected player the per-facing shield state of their shielded hull.</summary>
    private void StepArmor()
    {
        StepArmorDemo();
        // The demo runs every tick, but the shield broadcast happens only on ticks where TickCount
        // mod 12 is 5.
        if (Transport == null || TickCount % 12 != 5) return;
        foreach (var p in Players.Values)
        {
            if (!p.Connected || p.Peer == null || p.Outcome != null) continue;
            if (!Ships.TryGetValue(p.ShipEntity, out var s)) continue;
            if (s.Runtime.Stats.ShieldCapacity <= 0f) continue;
            _w.Reset();
            _w.U8((byte)NetMsg.ShieldState);
            _w.I32(s.Id);
            // Writes four pairs of current HP and capacity, one pair per facing, in facing order.
            for (int f = 0; f < 4; f++)
            {
                _w.F32(s.Runtime.ShieldFacingHp((ShieldFacing)f));
                _w.F32(s.Runtime.ShieldFacingCapacity((ShieldFacing)f));
            }
            Send(p, 1, 0);
        }
    }

    /// <summary><c>--dev-armor-demo</c>: a gunship hull parked ahead of the first player-owned
    /// ship, hit every 2.5 s on the module facing that ship. No player-owned ship → inert.</summary>
    private void StepArmorDemo()
    {
        // Reads the command-line flag once and caches it.
        _armorDemo ??= Args.Has("--dev-armor-demo");
        if (!_armorDemo.Value) return;
        // The anchor is the first ship with an owner id that is neither an NPC nor debris.
        var immortal = Ships.Values.FirstOrDefault(s => s.ShipId != Guid.Empty && !s.IsNpc && !s.IsDebris);
        if (immortal == null) return;
        if (_demoTarget == null)
        {
            // once the first player has settled in
            if (Time < 2f) return;
            var fwd = immortal.Basis * Vector3.Forward;
            // Places the hull 42 m ahead, 13 m up and 6 m to the right in the anchor ship's own
            // frame, turned 90° about its up axis.
            var pos = immortal.Pos + fwd * 42f + immortal.Basis * Vector3.Up * 13f +
                      immortal.Basis * Vector3.Right * 6f;
            var rot = (immortal.Basis * new Basis(Vector3.Up, Mathf.Pi / 2f)).GetRotationQuaternion();
            _demoTarget = CreateShip(GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint.Clone(),
                hp: null, pos, rot);
            _demoTarget.Name = "Armor demo hull";
            _demoNext = Time + 2f;
            return;
        }
        if (!Ships.ContainsKey(_demoTarget.Id)) return; // killed: the demo is over
        // Clears the velocities on every call so the demo hull stays parked despite the hits.
        _demoTarget.State.LinearVelocity = default;
        _demoTarget.State.AngularVelocity = default;
        if (Time < _demoNext) return;
        _demoNext = Time + 2.5f;
        var toTarget = (immortal.Pos - _demoTarget.Pos).Normalized();
        ModuleState? pick = null;
        float best = float.MinValue;
        foreach (var m in _demoTarget.Runtime.Modules.Values)
        {
            if (m.Slot == _demoTarget.Runtime.CoreSlot) continue;
            // Scores each non-core module by how far its centre lies toward the anchor ship, minus
            // a small MaxHp penalty. Of two modules equally far forward, the one with 1000 more
            // MaxHp loses by 0.5.
            var score = (_demoTarget.Xform * ShipGeometry.V(m.Info.CenterMeters(2.5f))
                         - _demoTarget.Pos).Dot(toTarget) - m.MaxHp * 0.0005f;
            if (score > best) { best = score; pick = m; }
        }
        if (pick != null)
            ApplyHit(_demoTarget, pick.Slot, pick.Hp * 4f + 500f, DamageType.Explosive, attacker: null,
                _demoTarget.Xform * ShipGeometry.V(pick.Info.CenterMeters(2.5f)) + toTarget * 1.2f);
    }

    /// <summary>A ship's interior damage model, built on demand: null for debris, NPCs,
    /// brain-driven hulls and ships without an owner.</summary>
    public ShipInteriorDc? InteriorDc(SimShip s)
    {
        // Excluded ships get no model at all, so every interior step skips them.
        if (s.IsDebris || s.IsNpc || s.Brain != null || s.ShipId == Guid.Empty) return null;
        if (!_idc.TryGetValue(s.Id, out var dc))
        {
            dc = new ShipInteriorDc
            {
                Dc = new DamageControl(s.Runtime.Grid, Manifest.Seed ^ s.Id,
                    s.Runtime.Modules.Keys, ServiceMarkers.Of),
                ModuleCount = s.Runtime.Modules.Count,
            };
            _idc[s.Id] = dc;
        }
        return dc;
    }

    /// <summary>Every 15 ticks (0.25 s) for each hull with an interior model: module HP sync,
    /// tool progress, power, the damage-control tick with its burn damage, crew, and the
    /// interior broadcast to the hull's players.</summary>
    private void StepInteriorDamage()
    {
        // Breach drift runs on every tick; the rest of this step runs only when TickCount is a
        // multiple of 15.
        StepBreachDrift();
        if (TickCount % 15 != 0) return;
        DevInteriorDemo();
        DevInteriorDemo2();
        // Iterates a snapshot, so changes to Ships during the step do not break the enumeration.
        foreach (var s in Ships.Values.ToList())
        {
            var x = InteriorDc(s);
            if (x == null) continue;
            // A change in module count rebuilds the model and clears its sync caches, so that
            // state is sent again in full.
            if (x.ModuleCount != s.Runtime.Modules.Count)
            {
                x.ModuleCount = s.Runtime.Modules.Count;
                x.Dc.Rebuild(s.Runtime.Modules.Keys);
                x.Synced.Clear();
                x.SentRooms.Clear();
                x.SentComponents.Clear();
            }
            var rt = s.Runtime;
            // Reports a slot's current HP fraction, or null when the slot has no module.
            Func<int, float?> epm = slot => rt.Modules.GetValueOrDefault(slot) is { } m ? m.Hp / m.MaxHp : null;
            // Pushes the HP fraction of every component and room slot. Slots without a module are
            // skipped.
            foreach (var slot in x.Dc.Components.Keys.Concat(x.Dc.Rooms.Keys).Distinct().ToList())
                if (epm(slot) is { } hp) x.Dc.OnHp(slot, hp);
            StepInteriorTools(s, x, 0.25f);
            var runningFrac = StepInteriorPower(s, x, 0.25f);
            // A hull counts as exposed to space for 20 s after its last hull damage.
            var spaceExposed = Time - s.LastHullDamageAt < 20f;
            var burn = false;
            foreach (var b in x.Dc.Tick(0.25f, epm, rt.Stats.PowerGen > 0f, spaceExposed, runningFrac))
            {
                // Burn amounts are added up per slot across ticks; any burn that changes the ship
                // triggers a refresh and a module-state broadcast.
                x.BurnBySlot[b.Slot] = x.BurnBySlot.GetValueOrDefault(b.Slot) + b.Amount;
                burn |= DamageControl.Burn(rt, b.Slot, b.Amount);
            }
            if (burn)
            {
                RefreshShip(s);
                BroadcastModuleStates(s);
            }
            StepInteriorCrew(s, x, 0.25f);
            SendInterior(s, x);
        }
        // Every 600 ticks, drops cached models whose ships are gone.
        if (TickCount % 600 == 0)
            foreach (var id in _idc.Keys.Where(id => !Ships.ContainsKey(id)).ToList())
                _idc.Remove(id);
    }

    // ---------------- damage-control tools ----------------

    /// <summary>Validate and (re)aim a player's tool request: own hull, on foot (not seated),
    /// room/point near the player's hands.</summary>
    private void HandleInteriorTool(SimPlayer p, SimShip? s, int a, int b, Vector3 v)
    {
        // Ignores the request unless the player is aboard this ship, not seated, and the ship has
        // an interior model.
        if (s == null || p.ShipEntity != s.Id || p.SeatSlot >= 0 || InteriorDc(s) is not { } x) return;
        var tool = (InteriorToolKind)(byte)a;
        var hands = p.Crew.LocalPos + new Vector3(0f, 1.2f, 0f);   // tool held at hand height
        switch (tool)
        {
            case InteriorToolKind.Extinguish when x.Dc.Rooms.ContainsKey(b):
                if (!NearRoom(s, b, hands, 3.5f)) return;
                break;
            // For repairs, b is a slot that must map to a repair point within ToolReach of the
            // hands.
            case InteriorToolKind.Repair when x.Dc.Layout.PointOf.TryGetValue(b, out var pi):
                if (ShipGeometry.V(x.Dc.Layout.Points[pi].Position).DistanceTo(hands) > ToolReach) return;
                break;
            case InteriorToolKind.Suppress when x.Dc.Rooms.ContainsKey(b):
            {
                // Engineering consoles only, and no progress bar: a single actuation.
                if (!x.Dc.Layout.EngineeringPoints.Any(e =>
                        ShipGeometry.V(e.Position).DistanceTo(hands) <= ToolReach))
                {
                    Notice(p, "Fire suppression is run from an engineering panel.");
                    return;
                }
                var err = x.Dc.Suppress(b);
                var room = RoomName(s, b);
                if (err == null)
                    NotifyCrew(s, $"{p.Name} fired the suppression system in {room}: room vented " +
                                  $"({x.Dc.SuppressionCharges} charges left).");
                else
                    Notice(p, err == "no_charges"
                        ? "No fire suppression charges left."
                        : "No such room.");
                return;
            }
            default:
                if (!HandleInteriorToolSealSwapPower(p, s, x, tool, b, v, hands)) return;
                break;
        }
        // A repeated request for the same ship, tool and target keeps the existing entry and its
        // progress; any change starts a fresh entry.
        if (!_tools.TryGetValue(p.PlayerId, out var use) || use.Ship != s.Id ||
            use.Tool != tool || use.Target != b)
            _tools[p.PlayerId] = use = new InteriorToolUse { Ship = s.Id, Tool = tool, Target = b };
        // Each request keeps the tool active for 0.45 s; StepInteriorTools drops the entry once
        // that passes without a new request.
        use.Until = Time + 0.45f;   // ~host tick + RTT slack before abandonment
    }

    /// <summary>True when any cell box of the room lies within `reach` of the local point.</summary>
    private bool NearRoom(SimShip s, int room, Vector3 local, float reach)
    {
        if (!s.Runtime.Grid.Modules.TryGetValue(room, out var info)) return false;
        foreach (var c in info.Cells)
        {
            // A cell's box starts at its cell coordinates times 2.5 and is 2.5 units on each side.
            var box = new Aabb(ShipGeometry.V(c.ToVector3()) * 2.5f,
                Vector3.One * 2.5f);
            // Clamping the point into the box gives the nearest point of the box, so this measures
            // the distance to the box itself.
            if (local.Clamp(box.Position, box.End).DistanceTo(local) <= reach) return true;
        }
        return false;
    }

    public string RoomName(SimShip s, int slot) =>
        s.Runtime.Grid.Modules.TryGetValue(slot, out var info) ? info.Definition.Name : $"room {slot}";

    /// <summary>Extinguish pressure and repair progress for this hull's active tools,
    /// applied once per 0.25 s tick.</summary>
    private void StepInteriorTools(SimShip s, ShipInteriorDc x, float dt)
    {
        // Counts the players extinguishing each room, and passes that count to Extinguish as its
        // strength.
        var pressure = new Dictionary<int, int>();   // room slot -> extinguisher count
        foreach (var (pid, use) in _tools.ToList())
        {
            if (use.Ship != s.Id) continue;
            if (use.Until < Time || !Players.TryGetValue(pid, out var p) ||
                p.ShipEntity != s.Id || p.Outcome != null) { _tools.Remove(pid); continue; }
            switch (use.Tool)
            {
                case InteriorToolKind.Extinguish:
                    pressure[use.Target] = pressure.GetValueOrDefault(use.Target) + 1;
                    break;
                case InteriorToolKind.Repair:
                    use.Progress += dt;
                    // A repair cycle fires after 3 s of accumulated use, which is 12 steps of 0.25
                    // s; the 0.001 margin absorbs float rounding in the sum.
                    if (use.Progress + 0.001f >= 3f)
                    {
                        use.Progress = 0f;
                        RepairCycle(p, s, x, use.Target);
                    }
                    break;
                default: StepInteriorToolSealSwap(p, s, x, use, dt); break;
            }
        }
        foreach (var (slot, n) in pressure)
            if (x.Dc.Rooms.TryGetValue(slot, out var rm) && rm.Fire > 0f &&
                x.Dc.Extinguish(slot, dt, n) <= 0f)
                NotifyCrew(s, "Fire in " + RoomName(s, slot) + " is out.");
    }

    private void RepairCycle(SimPlayer p, SimShip s, ShipInteriorDc x, int slot)
    {
        if (!x.Dc.Layout.PointOf.TryGetValue(slot, out var pid)) return;
        var outcome = x.Dc.Repair(pid, s.Runtime, s.Cargo);
        // Marks the cargo dirty whenever materials were used, even if no HP was restored.
        if (outcome.Consumed.Count > 0) s.CargoDirty = true;
        if (outcome.HpRestored > 0f)
        {
            _idcRepairsDone++;
            RefreshShip(s);
            BroadcastModuleStates(s);
        }
        var name = RoomName(s, slot);
        if (outcome.Ok)
        {
            var mat = outcome.Consumed.Count > 0
                ? " (used " + string.Join(", ", outcome.Consumed.Select(c => $"{c.Count}× {c.ItemId}")) + ")"
                : "";
            Notice(p, outcome.HpRestored > 0f
                ? $"Repaired {name} +{outcome.HpRestored:0} HP{mat}."
                : name + ": faults cleared.");
        }
        else
        {
            var msg = outcome.Reason switch
            {
                "fire" => "Put out the fire in " + RoomName(s, x.Dc.Layout.Points[pid].RoomSlot) + " first.",
                "no_materials" => "No repair kits or materials (steel plate, hull fragments, " +
                                  "electronics, copper wire) aboard.",
                "field_cap" => $"{name} is at the field repair limit ({0.9f:P0}); " +
                               "a station repair does the rest.",
                "destroyed" => name + " is destroyed: swap in a spare from the cargo hold.",
                _ => "Nothing to repair there.",
            };
            // Sends a failure message only when it differs from the last one shown to this player,
            // then ends the tool use so it must be requested again.
            if (x.LastNotice.GetValueOrDefault((int)p.Index) != msg) { Notice(p, msg); x.LastNotice[(int)p.Index] = msg; }
            _tools.Remove(p.PlayerId);
        }
    }
}
