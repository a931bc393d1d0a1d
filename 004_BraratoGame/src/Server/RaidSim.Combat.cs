/*
 * Runs the combat part of each raid tick. StepWeapons decides, weapon by weapon, whether a ship
 * fires, from pilot input, a seated gunner or an NPC brain. Each shot spends cooldown, ammo, and
 * energy and heat that are added to the caller's totals. The shot then becomes a projectile, a
 * missile launch or an instant beam resolved by Raycast. StepProjectiles moves live shots and
 * sweeps each move with Raycast, sending hits to Explode or ProjectileImpact; those and beams
 * reach ApplyHit, which can spawn debris, eject crew and end in DestroyShip, which leaves a loot
 * wreck and credits kills.
 */
using Brarato.Core.Content;
using Brarato.Core.Contracts;
using Brarato.Core.Flight;
using Brarato.Core.Loot;
using Brarato.Core.Ships;
using Brarato.Game.Common.Net;
using Brarato.Core.Stations;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using GCol = System.Collections.Generic;
using Godot;

namespace Brarato.Game.Server;

public sealed partial class RaidSim : IServerTransportHandler
{
    // ── weapons / shooting ──────────────────────────────────────────────

    void StepWeapons(SimShip s, ref float energy, ref float heat)
    {
        // Debris and ships with no weapons never fire.
        if (s.IsDebris || s.Weapons.Count == 0) return;
        // With a brain present, its single FirePrimary flag stands in for the primary, secondary
        // and gunner triggers; otherwise the pilot's input flags count only while a pilot is
        // seated.
        var fire = s.Brain?.FirePrimary ?? ((s.Input.Flags & PilotFlags.FirePrimary) != 0 && s.Pilot != null);
        var fire2 = s.Brain?.FirePrimary ?? ((s.Input.Flags & PilotFlags.FireSecondary) != 0 && s.Pilot != null);
        var gunner = s.Brain?.FirePrimary ?? s.GunnerFire;
        var aim = s.Brain?.Aim ?? (s.Gunner != null ? s.GunnerAim : s.Input.Aim);
        // An aim vector shorter than about 0.707 counts as unset and falls back to the ship's
        // forward axis.
        if (aim.LengthSquared() < 0.5f) aim = s.Basis * Vector3.Forward;
        aim = aim.Normalized();
        var xform = s.Xform; // step entirely off the tick-start snapshot
        StepGunnery(s, aim);
        // The gun state holds the lock, the turret mounts, the bloom, the salvo flag and the
        // sequencing timer, and all weapons in the loop below share it.
        var gun = Gun(s);
        var grp = EffectiveGroup(s, gun);
        var gap = SequentialGap(s, grp);

        foreach (var w in s.Weapons)
        {
            // Cooldown runs down for every weapon each tick before any skip, so idle and utility
            // weapons are ready at once, and the value may go below zero.
            w.Cooldown -= Dt;
            var locked = w.Def.Guidance == WeaponGuidance.GuidedMissile;
            if (w.Utility) continue;

            // flares launch on request
            if (w.Def.FireGroup == FireGroup.Flares)
            {
                // Flares need a pending request, a finished cooldown and an operational launcher
                // module; unlike point defense there is no overheat check.
                if (s.FlareRequest && w.Cooldown <= 0f && s.Runtime.Modules.TryGetValue(w.Slot, out var mLaunch) && mLaunch.IsOperational)
                    LaunchFlares(s, w);
                continue;
            }
            // point defense — automatic, no fire input
            if (w.Def.FireGroup == FireGroup.PointDefense)
            {
                // Point defense ignores every trigger but stops while the power system is
                // overheated.
                if (w.Cooldown <= 0f && s.Runtime.Modules.TryGetValue(w.Slot, out var m) && m.IsOperational && !s.Power.Overheated)
                    PointDefense(s, w, ref energy, ref heat);
                continue;
            }

            bool fires;
            // Guided missiles and Missile-group weapons take the secondary trigger. NPC turrets
            // follow the gunner trigger and other NPC weapons the primary one. A player turret
            // fires on the gunner trigger, or on the pilot's primary when it is in the selected
            // group and no gunner is seated; fixed player weapons need the primary trigger and the
            // group.
            if (locked) fires = fire2;
            else if (w.Def.FireGroup == FireGroup.Missile) fires = fire2; // guns carry Missile for classification only
            else if (s.Brain != null) fires = w.Turret ? gunner : fire;
            else fires = w.Turret ? (gunner || (fire && InGroup(w, grp) && s.Gunner == null)) : fire && InGroup(w, grp);
            if (!fires) continue;
            if (w.Cooldown > 0f) continue;
            if (!s.Runtime.Modules.TryGetValue(w.Slot, out var mod) || !mod.IsOperational || s.Power.Overheated) continue;
            // A shot passes if the battery covers its cost or if power satisfaction is at least
            // 0.999. With a battery of 5 and a cost of 8, satisfaction 1.0 fires and 0.9 skips.
            if (s.Power.BatteryCharge < w.Def.EnergyPerShot && s.Power.PowerSatisfaction < 0.999f) continue;

            // A player firing a guided weapon with no LockTarget dumb-fires along the ship's
            // forward axis. Every other guided launch needs a held lock on a ship that still
            // exists.
            var locknow = locked && s.Brain == null && s.LockTarget == 0;
            if (locked && !locknow && (!gun.Locked || gun.LockOn == 0 || !Ships.ContainsKey(gun.LockOn))) continue;
            // Player direct-fire weapons outside a salvo fire one after another: SeqNextAt is
            // shared by the gun, so only one weapon fires per gap.
            var seq = s.Brain == null && !locked && !gun.Salvo && w.Def.FireGroup == FireGroup.DirectFire;
            if (seq && Time < gun.SeqNextAt) continue;

            var dir = (xform.Basis * w.LocalForward).Normalized();
            gun.Mounts.TryGetValue(w.Slot, out var mount);
            // Turrets shoot along their mount's direction, and fixed weapons along their local
            // forward axis.
            var muzzleDir = mount != null ? (xform.Basis * mount.Dir).Normalized() : dir;
            if (locked)
            {
                // a player launch angles onto the forward pick; missiles stay guided in flight.
                var target = locknow
                    ? (xform.Basis * Vector3.Forward).Normalized()
                    : (Ships[gun.LockOn].Pos - (xform * w.LocalMuzzle)).Normalized();
                // A target inside the arc is aimed at exactly; otherwise the slerp stops on the
                // arc's edge. With a 30° arc and a target 60° off, the fraction is 0.5, giving
                // 30°. The arc is never below 1°.
                var maxAng = Mathf.DegToRad(Mathf.Max(w.Def.ArcDegrees, 1f));
                var off = dir.AngleTo(target);
                dir = off <= maxAng ? target : dir.Slerp(target, maxAng / Mathf.Max(off, 1e-4f)).Normalized();
            }
            else if (s.Brain != null && s.Brain.AttackTarget != 0 && Ships.TryGetValue(s.Brain.AttackTarget, out var tgt))
            {
                // NPCs lead their target and hold fire until the mount is close enough.
                var from = xform * w.LocalMuzzle;
                // The lead uses velocity relative to the shooter because projectiles inherit the
                // ship's velocity.
                var lead = Intercept(from, tgt.Pos, tgt.Vel - s.Vel, w.Def.ProjectileSpeed);
                // The NPC holds fire unless the mount is within the larger of 1.5° and the angle
                // that half the target's radius subtends. A radius of 20 at distance 200 gives
                // atan2(10, 200), about 2.86°.
                if (muzzleDir.AngleTo(lead) > Mathf.Max(Mathf.DegToRad(1.5f), Mathf.Atan2(tgt.Radius * 0.5f, Mathf.Max(from.DistanceTo(tgt.Pos), 1f)))) continue;
                // Beams, those with a projectile speed of zero or less, get 1.5 times the brain's
                // jitter.
                dir = Jitter(lead, s.Brain.JitterRad * (w.Def.ProjectileSpeed <= 0f ? 1.5f : 1f));
            }
            else
            {
                // Player turrets hold fire while the mount is out of arc or still slewing; NPC
                // turrets skip this check.
                if (s.Brain == null && w.Turret && mount != null && (mount.OutOfArc || !mount.Aligned)) continue;
                dir = muzzleDir;
            }
            if (w.Def.AmmoItemId != null)
            {
                // Ammo is taken only after every other gate has passed, so a blocked shot costs
                // nothing.
                if (s.Ammo.GetValueOrDefault(w.Def.AmmoItemId) <= 0) continue;
                s.Ammo[w.Def.AmmoItemId]--;
                s.CargoDirty = true;
            }
            if (!locked)
                if (w.Def.SpreadDegrees > 0f || s.Brain == null)
                {
                    // Unguided player shots always get dispersion, NPC shots only when the weapon
                    // has spread, and then at 1.5 times. The sample is an ellipse scaled by the
                    // weapon's dispersion and the current bloom, oriented around the ship's up
                    // axis.
                    var d = Gunnery.EllipseSample((float)_rng.NextDouble(), (float)_rng.NextDouble())
                          * Gunnery.DispersionRad(w.Def, gun.Bloom)
                          * (s.Brain != null ? 1.5f : 1f);
                    dir = ShipGeometry.V(Gunnery.Disperse(ShipGeometry.N(dir), ShipGeometry.N(xform.Basis * Vector3.Up), d));
                }
            if (seq) gun.SeqNextAt = Time + gap;
            s.ShotsFired++;
            if (s.Brain == null) s.ProtectedUntil = 0f; // firing ends respawn protection
            // The fire rate is floored at 0.05, so a cooldown never exceeds 20 s. A FireRate of 4
            // on a player turret with no gunner gives 4 × 0.5 = 2, a cooldown of 0.5 s.
            w.Cooldown = 1f / Mathf.Max(w.Def.FireRate * (s.Brain?.Profile.FireRateScale ?? 1f) * TurretRateScale(s, w), 0.05f);
            // Energy and heat go into the caller's totals and are not applied here.
            energy += w.Def.EnergyPerShot;
            heat += w.Def.HeatPerShot;
            var muzzle = xform * w.LocalMuzzle;
            // A dumb-fire launch passes target 0. A guided weapon whose projectile speed is not
            // above zero falls through to the beam branch.
            if (locked && w.Def.ProjectileSpeed > 0f) LaunchMissile(s, w.Def, muzzle, dir, locknow ? 0 : gun.LockOn);
            else if (w.Def.ProjectileSpeed > 0f)
            {
                // Life is range over muzzle speed, so a range of 1200 at speed 600 lasts 2 s. Kind
                // 0 marks a plain shot; point defense only hunts kind 1.
                var p = new SimProjectile { Id = NewId(), Owner = s.Id, Pos = muzzle,
                    Vel = s.Vel + dir * w.Def.ProjectileSpeed, Damage = w.Def.Damage, Type = w.Def.DamageType,
                    Life = w.Def.Range / w.Def.ProjectileSpeed, Kind = 0, Seeker = w.Def.SeekerQuality,
                    Blast = w.Def.BlastRadius, Pen = w.Def.Penetration };
                Projectiles.Add(p);
                BroadcastFire(s.Id, p.Kind, muzzle, p.Vel, p.Life, p.Id);
            }
            else // beam: instant raycast
            {
                // The beam is cut short at the first hit, and its visual is broadcast either way
                // for 0.08 s.
                var to = muzzle + dir * w.Def.Range;
                if (Raycast(muzzle, to, s.Id, out var hitShip, out var hitSlot, out var hitPoint, out var hitRock))
                {
                    to = hitPoint;
                    if (hitShip != null) BeamImpact(hitShip, hitSlot, w.Def, s, dir, hitPoint);
                    else if (hitRock) { BroadcastHit(0, -1, 0, hitPoint, 3); RockHit(hitPoint, w.Def.Damage, s); }
                }
                BroadcastFire(s.Id, 2, muzzle, to, 0.08f, 0);
            }
        }
    }

    /// <summary>
    /// Picks the nearest missile, of kind 1 and not the ship's own, strictly inside Range; bestD
    /// starts at Range² and so acts as the cutoff.
    /// </summary>
    void PointDefense(SimShip s, SimWeapon w, ref float energy, ref float heat)
    {
        var muzzle = s.Xform * w.LocalMuzzle;
        SimProjectile? best = null;
        float bestD = w.Def.Range * w.Def.Range;
        foreach (var p in Projectiles)
        {
            if (p.Kind != 1 || p.Owner == s.Id) continue;
            var d = p.Pos.DistanceSquaredTo(muzzle);
            if (d >= bestD) continue;
            bestD = d; best = p;
        }
        if (best == null) return;
        // The cooldown, energy and heat are spent only when a target exists, and a missed roll
        // still pays them.
        w.Cooldown = 1f / Mathf.Max(w.Def.FireRate, 0.05f);
        energy += w.Def.EnergyPerShot;
        heat += w.Def.HeatPerShot;
        BroadcastFire(s.Id, 2, muzzle, best.Pos, 0.05f, 0);
        // each shot at the nearest hostile missile has a fixed kill chance
        if (_rng.NextDouble() < 0.35)
        {
            best.Life = 0f; // expended as modelled interception, not as time-out.
            // The missile record is marked as intercepted so that its end is reported as an
            // interception.
            if (_missiles.TryGetValue(best.Id, out var pdm)) pdm.EndHow = 2; // intercepted
            BroadcastHit(0, -1, 0f, best.Pos, 4); // the interception flash, at the kill only
            MissilesIntercepted++;
        }
    }

    void StepProjectiles()
    {
        // The loop runs backwards because removal swaps the last element into slot i, and that
        // element has already been stepped this tick.
        for (int i = Projectiles.Count - 1; i >= 0; i--)
        {
            var p = Projectiles[i];
            p.Life -= Dt;
            // Missiles are looked up by id; StepMissile guides them and can ask for expiry.
            var missile = p.Kind == 1 ? _missiles.GetValueOrDefault(p.Id) : null;
            bool expire = false;
            if (missile != null) expire = StepMissile(p, missile);
            else if (p.Decoy != 0) // a decoyed shot drifts toward its flare
            {
                var f = Flares.Find(x => x.Id == p.Decoy);
                // The shot blends about 4% per tick toward a velocity at its current speed
                // pointing at the flare; it drifts straight once the flare is gone.
                if (f != null) p.Vel = p.Vel.Lerp((f.Pos - p.Pos).Normalized() * p.Vel.Length(), 0.041666668f);
            }
            else if (p.Homing != 0 && Ships.TryGetValue(p.Homing, out var tgt)) // npc seeker load
            {
                var want = (tgt.Pos - p.Pos).Normalized() * p.Vel.Length();
                p.Vel = p.Vel.Lerp(want, 0.041666668f);
            }
            var from = p.Pos;
            p.Pos += p.Vel * Dt;
            // An expired shot skips the sweep. The sweep runs from the old position to the new one
            // and ignores the owner's ship.
            bool hit = p.Life <= 0 || expire;
            if (!hit && Raycast(from, p.Pos, p.Owner, out var hs, out var hsl, out var hp, out var ha))
            {
                hit = true;
                if (hs != null)
                {
                    Ships.TryGetValue(p.Owner, out var attacker);
                    // Blast damage always uses up the projectile. A true result from
                    // ProjectileImpact keeps the shot alive into the next tick.
                    if (p.Type == DamageType.Explosive && p.Blast > 0f) Explode(hp, p.Damage, p.Blast, attacker);
                    else hit = !ProjectileImpact(p, hs, hsl, hp, attacker);
                }
                else if (ha) { BroadcastHit(0, -1, 0, hp, 3); RockHit(hp, p.Damage, Ships.GetValueOrDefault(p.Owner)); }
            }
            else if (!hit && missile != null && ProximityFuse(p, missile)) hit = true;
            // Swap-remove takes constant time but does not keep the list's order; missiles also
            // drop their tracking record.
            if (hit) { if (p.Kind == 1) ForgetMissile(p); Projectiles[i] = Projectiles[^1]; Projectiles.RemoveAt(Projectiles.Count - 1); }
        }
    }

    /// <summary>Ray vs ships (per-module boxes) and asteroids; reports the nearest hit along
    /// [from,to].</summary>
    public bool Raycast(Vector3 from, Vector3 to, int ignoreShip, out SimShip? hitShip, out int hitSlot, out Vector3 point, out bool asteroid)
    {
        // The outputs start as a miss, and best starts at 1, so only hits inside the segment
        // count.
        hitShip = null; hitSlot = -1; point = to; asteroid = false;
        float best = 1f; // fraction of [from,to]
        var seg = to - from;
        float segLen = seg.Length();
        if (segLen < 1e-5f) return false;
        // Short segments use cached ships near the end point. For long ones, cands and _allShips
        // are the same list, filled on the next line.
        var cands = segLen < 300f ? ShipsNearCached(to) : _allShips; // long sightlines test everyone
        if (segLen >= 300f) { _allShips.Clear(); _allShips.AddRange(Ships.Values); }
        for (int ci = 0; ci < cands.Count; ci++)
        {
            var s = cands[ci];
            // Skips the ignored ship and any cached ship already removed from the sim.
            if (s.Id == ignoreShip || !Ships.ContainsKey(s.Id)) continue;
            // broad: closest approach of segment to centre
            var pos = s.Pos;
            // Broad phase: the segment's closest point to the ship's centre must lie within the
            // ship's radius.
            float t = Mathf.Clamp((pos - from).Dot(seg) / (segLen * segLen), 0f, 1f);
            if ((from + seg * t).DistanceSquaredTo(pos) > s.Radius * s.Radius) continue;
            // narrow: each module's box in ship-local space
            var inv = s.InvXform(TickCount);
            var lf = inv * from;
            var ld = inv * to - lf;
            foreach (var m in s.Runtime.Modules.Values)
            {
                var box = new Aabb(ShipGeometry.V(m.Info.Min) * 2.5f,
                                       ShipGeometry.V(m.Info.RotatedSize) * 2.5f);
                // Only a module nearer than the best hit so far replaces it.
                if (!SegBox(lf, ld, box, out float tb) || tb >= best) continue;
                best = tb; hitShip = s; hitSlot = m.Slot;
            }
        }
        // asteroids
        bool rockWon = false;
        void TestRocks(Asteroid[] rocks)
        {
            foreach (var a in rocks)
            {
                // closest-approach analytic ray-sphere test
                var oc = from - a.Pos;
                // b is oc projected on the unit direction and tn is the entry distance as a
                // segment fraction. Start at the origin, a rock 10 ahead with radius 2, segLen 20:
                // b = -10, c = 96, disc = 4, tn = 0.4. A start inside the rock gives tn < 0, which
                // is ignored.
                float b = oc.Dot(seg) / segLen;
                float c = oc.LengthSquared() - a.Radius * a.Radius;
                float disc = b * b - c;
                if (disc < 0f) continue;
                float tn = (-b - Mathf.Sqrt(disc)) / segLen;
                if (tn < 0f || tn >= best) continue;
                best = tn; rockWon = true;
            }
        }
        // short shots use the fine asteroid buckets, longer ones the wide query
        TestRocks(segLen < 60f ? _asteroids.NearFine(from) : _asteroids.Near(from));
        // a long sweep also tests the rocks around its end
        if (segLen > BroadCell) TestRocks(_asteroids.Near(to));
        // Ships are tested first, so a rock only sets rockWon when it is nearer than any ship hit,
        // and then it replaces that hit.
        if (rockWon) { hitShip = null; asteroid = true; }
        if (hitShip == null && !asteroid) return false;
        point = from + seg * best;
        return true;
    }

    /// <summary>
    /// Returns a unit aim direction, with t as the flight time. A target 100 ahead, at rest, with
    /// speed 50 gives a = -2500, b = 0, c = 10000 and roots 2 and -2, so t = 2. If a is near zero
    /// it solves the linear case; with no positive root, a negative discriminant or speed ≤ 0 it
    /// aims straight at the target.
    /// </summary>
    public static Vector3 Intercept(Vector3 from, Vector3 target, Vector3 relVel, float speed)
    {
        var rel = target - from;
        if (speed <= 0f) return rel.Normalized();
        // solve |rel + relVel*t| = speed*t
        float a = relVel.Dot(relVel) - speed * speed;
        float b = 2f * rel.Dot(relVel);
        float c = rel.Dot(rel);
        float t;
        if (Mathf.Abs(a) < 1e-4f)
            t = b < 0f ? -c / b : -1f;
        else
        {
            float disc = b * b - 4f * a * c;
            if (disc < 0f) return rel.Normalized();
            float sq = Mathf.Sqrt(disc);
            float t1 = (-b - sq) / (2f * a), t2 = (-b + sq) / (2f * a);
            t = t1 > 0f && (t1 < t2 || t2 <= 0f) ? t1 : t2;
        }
        if (t <= 0f) return rel.Normalized();
        return (rel + relVel * t).Normalized();
    }

    /// <summary>
    /// Offsets the direction uniformly over a disc of radius rad in the plane perpendicular to it;
    /// the square root keeps the spread even across the area. The helper axis switches to Right
    /// when the direction is close to vertical.
    /// </summary>
    Vector3 Jitter(Vector3 dir, float rad)
    {
        if (rad <= 0f) return dir;
        var perp = dir.Cross(Mathf.Abs(dir.Y) < 0.9f ? Vector3.Up : Vector3.Right).Normalized();
        var perp2 = dir.Cross(perp);
        float a = (float)_rng.NextDouble() * Mathf.Tau;
        float mag = rad * Mathf.Sqrt((float)_rng.NextDouble());
        return (dir + perp * Mathf.Cos(a) * mag + perp2 * Mathf.Sin(a) * mag).Normalized();
    }

    /// <summary>Ray origin+dir×t vs AABB (slab method), t in [0,1].</summary>
    public static bool SegBox(Vector3 o, Vector3 d, Aabb b, out float t)
    {
        // t is the entry fraction along the segment, or 0 when o starts inside the box. On an axis
        // the segment runs parallel to, o must lie between the slabs.
        float tmin = 0f, tmax = 1f;
        t = 0f;
        for (int i = 0; i < 3; i++)
        {
            if (Mathf.Abs(d[i]) < 1e-9f)
            {
                if (o[i] < b.Position[i] || o[i] > b.End[i]) return false;
                continue;
            }
            float inv = 1f / d[i];
            float t1 = (b.Position[i] - o[i]) * inv;
            float t2 = (b.End[i] - o[i]) * inv;
            if (t1 > t2) (t1, t2) = (t2, t1);
            tmin = Mathf.Max(tmin, t1);
            tmax = Mathf.Min(tmax, t2);
            if (tmin > tmax) return false;
        }
        t = tmin;
        return true;
    }

    /// <summary>
    /// Player turrets with no gunner fire at half rate; NPC and fixed weapons are unaffected.
    /// </summary>
    public static float TurretRateScale(SimShip s, SimWeapon w) => w.Turret && s.Brain == null ? (s.Gunner != null ? 1f : 0.5f) : 1f;

    /// <summary>
    /// ToList guards the loop because ApplyHit can remove ships or add debris. Each blast share is
    /// checked again, since an earlier share may have destroyed the ship or the module.
    /// </summary>
    public void Explode(Vector3 point, float damage, float radius, SimShip? attacker)
    {
        BroadcastHit(0, -1, 0, point, 4);
        foreach (var s in Ships.Values.ToList())
        {
            if (s.Pos.DistanceTo(point) > s.Radius + radius) continue;
            var lp = (s.Xform.AffineInverse() * point);
            foreach (var (slot, dmg, local) in s.Runtime.BlastShares(ShipGeometry.N(lp), damage, radius))
            {
                if (!Ships.ContainsKey(s.Id) || !s.Runtime.Modules.ContainsKey(slot)) continue;
                ApplyHit(s, slot, dmg, DamageType.Explosive, attacker, s.Xform * ShipGeometry.V(local));
            }
        }
    }

    // ── damage resolution ───────────────────────────────────────────────

    public void ApplyHit(SimShip s, int slot, float amount, DamageType type, SimShip? attacker, Vector3 point)
    {
        // A development flag spares player-side ships: no brain, not NPC, not debris.
        if (_devInvulnerableOwn && s.Brain == null && !s.IsDebris && !s.IsNpc) return;
        if (BaseHitFilter(s, slot, attacker)) return;
        // Filtering, scaling and the range guard all run before the shield gate, and anything at
        // or below zero is dropped.
        amount *= DamageScale(s, attacker);
        RangeGuard(s, slot, ref amount);
        if (amount <= 0f) return;
        // shield gate
        if (ShieldGateAbsorbs(s, slot, point, attacker)) return;
        // The ship or the module may be gone after the gate.
        if (!Ships.ContainsKey(s.Id) || !s.Runtime.Modules.ContainsKey(slot)) return;
        if (s.Brain != null && attacker != null) s.Brain.OnAttacked(attacker);
        HitsApplied++;
        // HP is captured before the impact so that detached debris keeps its pre-hit module HP.
        var hpBefore = s.Runtime.SnapshotHp();
        var result = ResolveImpact(s, slot, amount, type, attacker, point);
        NoteHit(attacker, s, slot, result, point);
        if (result.HullDamage > 0f) // combat grace
        {
            s.LastHullDamageAt = Time;
            if (s.Extracting) ExtractionDamage(s, result.HullDamage);
        }

        var hitModuleHp = s.Runtime.Modules.TryGetValue(slot, out var hitMod) ? hitMod.Hp : 0f;
        // Effect kind 1 marks a hit that struck shield only.
        BroadcastHit(s.Id, slot, hitModuleHp, point, (byte)(result.ShieldDamage > 0 && result.HullDamage <= 0 ? 1 : 0));

        bool rebuilt = false;
        foreach (var e in result.Events)
        {
            // Disabling or destroying a module changes ship stats, so the ship must be rebuilt.
            if (e.Kind is DamageEventKind.ModuleDisabled or DamageEventKind.ModuleDestroyed)
                rebuilt = true; // thrust/power/cap/shield stats moved
            if (e.Kind == DamageEventKind.ModuleDestroyed)
                ModulesDestroyed++;
        }
        foreach (var d in result.Detached) SpawnDebris(s, d, hpBefore);
        // Rebuild, broadcast, then eject crew from cells that have gone.
        if (result.StatsChanged || rebuilt || result.Detached.Count > 0)
        {
            RefreshShip(s);
            BroadcastModuleStates(s);
            EjectCrewFromLostCells(s);
        }
        // Core loss destroys a ship but not debris.
        if (s.Runtime.IsDestroyed || (s.Runtime.CoreLost && !s.IsDebris)) DestroyShip(s, attacker);
    }

    void SpawnDebris(SimShip parent, DetachedAssembly d, GCol.Dictionary<int, float> hpBefore)
    {
        // The debris runtime reuses the parent's grid limited to the detached slots; if it is
        // already destroyed nothing spawns.
        var slotHp = d.Slots.ToDictionary(sl => sl, sl => hpBefore.GetValueOrDefault(sl));
        var rt = new ShipRuntime(parent.Runtime.Grid, slotHp, d.Slots);
        if (rt.IsDestroyed) return;

        var xform = parent.Xform;
        var newComLocal = ShipGeometry.V(rt.Stats.CenterOfMass);
        var comWorld = xform * newComLocal;
        var debris = new SimShip
        {
            Id = NewId(),
            Blueprint = parent.Blueprint,
            Runtime = rt,
            IsDebris = true,
            Faction = "debris",
            Name = "Wreckage of " + parent.Name,
            Com = newComLocal,
        };
        var offRadius = comWorld - parent.Pos;
        var kickDir = offRadius.Normalized();
        // Starts at the parent's velocity plus spin at the offset (ω × r) plus a 3-unit push
        // outward from the parent's centre; a fixed extra spin is added.
        var vel = parent.Vel + parent.AngVelWorld.Cross(offRadius) + kickDir * 3f;
        debris.State = new FlightState
        {
            Position = ShipGeometry.N(comWorld),
            Orientation = parent.State.Orientation,
            LinearVelocity = ShipGeometry.N(vel),
            AngularVelocity = parent.State.AngularVelocity + new System.Numerics.Vector3(0.2f, 0.1f, 0.15f),
        };
        RefreshShip(debris, false);
        Ships[debris.Id] = debris;
        Detachments++;

        // crew in the lost section go with it, out of their seats
        foreach (var p in CrewOf(parent).ToList())
        {
            // Crew standing in the detached slots go with the wreck on EVA.
            if (!d.Slots.Contains(SlotAt(parent, p.Crew.LocalPos))) continue;
            LeaveSeat(p, parent, "the section you were in broke off");
            p.ShipEntity = debris.Id;
            p.SeatSlot = -1; // EVA
        }

        SendSpawnToAll(debris);
        Log.Debug("raid", $"{parent.Name}: assembly of {d.Slots.Count} modules detached → {debris.Id}");

    }

    /// <summary>
    /// The point is raised 0.3 on Y before the cell lookup; -1 means no slot.
    /// </summary>
    static int SlotAt(SimShip s, Vector3 local) =>
        s.Runtime.Grid.TryGetSlotAt(ShipGeometry.CellAt(local + new Vector3(0, 0.3f, 0)), out var sl) ? sl : -1;

    void EjectCrewFromLostCells(SimShip s)
    {
        foreach (var p in CrewOf(s).ToList())
        {
            var sl = SlotAt(s, p.Crew.LocalPos);
            // Crew whose cell lost its module go to EVA; seated crew also leave a seat whose
            // module is gone, and both can happen.
            if (sl < 0 || !s.Runtime.Modules.ContainsKey(sl))
                ToEva(p, s, "Hull breach — you were blown into space!");
            if (p.SeatSlot >= 0 && !s.Runtime.Modules.ContainsKey(p.SeatSlot)) LeaveSeat(p, s, "seat module destroyed");
        }
    }

    /// <summary>Destroys the ship with no attacker, as the environment does.</summary>
    public void DestroyShip(SimShip s) => DestroyShip(s, null);

    public void DestroyShip(SimShip s, SimShip? attacker)
    {
        // A failed Remove means the ship was already destroyed, so repeated calls do nothing.
        if (!Ships.Remove(s.Id)) return;
        ShipsDestroyed++;
        // a lost player ship is recorded as destroyed, once
        if (s.ShipId != Guid.Empty && s.Outcome == null) { s.Outcome = ShipOutcome.Destroyed; DestroyedShips[s.ShipId] = s; }
        var wreck = new SimContainer
        {
            Id = NewId(), Pos = s.Pos, Vel = s.Vel * 0.5f,
            Label = "Wreck: " + s.Name, Despawn = Time + 600f,
        };
        // The wreck keeps half of each cargo stack, rounded down, so 5 leaves 2 and 1 leaves none.
        foreach (var (item, qty) in s.Cargo) if (qty / 2 > 0) wreck.Items.Add(new ItemAmount(item, qty / 2));
        // NPCs add a roll from their faction's first loot table, seeded from the manifest seed and
        // the ship id so it repeats for the same raid.
        if (s.IsNpc && GameData.Content!.Factions.TryGetValue(s.Faction, out var fd)
            && fd.LootTableIds.Count > 0 && GameData.Content!.LootTables.ContainsKey(fd.LootTableIds[0]))
            wreck.Items.AddRange(RollLoot(fd.LootTableIds[0],
                DeterministicRng.Mix((ulong)Manifest.Seed, (ulong)s.Id)));
        // An empty wreck is not added.
        if (wreck.Items.Count > 0) Containers[wreck.Id] = wreck;

        // The kill goes to the attacker's pilot, or failing that its owner.
        Guid? killer = attacker?.Pilot ?? attacker?.OwnerId;
        if (s.IsNpc && !s.IsDebris)
        {
            NpcKills++;
            if (killer is { } kid && kid != Guid.Empty && Players.TryGetValue(kid, out var kp))
            {
                kp.Kills++;
                War.Add(new WarContribution(s.Faction, kid, "npc_kill", 1, null));
            }
        }
        else if (!s.IsDebris && s.ShipId != Guid.Empty && attacker != null && !attacker.IsNpc)
            PlayerKills++;
        foreach (var p in CrewOf(s).ToList())
        {
            p.ShipLostTo = attacker?.Name ?? "the environment";
            ToEva(p, s, $"SHIP DESTROYED — you ejected. {s.Name} was destroyed by {p.ShipLostTo}.");
        }
        // The flag is true for every ship except debris.
        BroadcastRemove(s.Id, !s.IsDebris);
        Log.Info("raid", $"ship destroyed: {s.Name} ({s.Id}) by {attacker?.Name ?? "environment"}");
    }
}

/// <summary>The hit call under its other argument names: damage, the ship it came from, where it struck.</summary>
public static class RaidSimHitNames
{
    /// <summary>
    /// Forwards unchanged to the instance method.
    /// </summary>
    public static void ApplyHit(this RaidSim sim, SimShip s, int slot, float damage, DamageType type, SimShip? from, Vector3 hitPos)
        => sim.ApplyHit(s, slot, damage, type, from, hitPos);
}
