using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Content;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Server;

// Gates, extraction (fuel/towing checks, objectives), emergency jump, the extraction wire view,
// and gunnery: aiming, locks, noise and the gunnery packet.
public sealed partial class RaidSim
{
    /// <summary>Checks extraction BEFORE gate radio start. Does not reserve state.</summary>
    private bool ExtractionPrecheck(SimPlayer p, SimShip s, Gate g)
    {
        // Docked ships cannot gate on their own; they only leave with their carrier.
        if (Carried.ContainsKey(s.Id)) { Notice(p, "Cannot jump: docked ships jump with their carrier."); return false; }
        var check = CheckExtraction(s, g.Pos, g.Radius, false);
        if (!check.Allowed) { Notice(p, "Cannot jump: " + ExtractionReasonText(check) + "."); return false; }
        // More than one id means a towed ship is included in the jump and its fuel.
        if (check.ShipIds.Count > 1)
            NotifyCrew(s, $"Towed ship will jump with you ({check.FuelRequired} fuel cells).");
        return true;
    }

    /// <summary>Re-validates extraction when the charge completes. false aborts the jump.</summary>
    private bool BeforeExtract(SimShip s)
    {
        // Ships jumping along with a carrier or tower skip their own re-check and fuel burn. The
        // leader's check covered the whole chain and burned the fuel for it.
        if (_extractingTowed) return true;
        var x = Sys(s);
        bool emergency = x.EmergencyJump;
        Vector3 pos;
        float r;
        // An emergency jump is checked at the ship's own position. Outside a gate, the radius of 0
        // leaves the check no gate area to use.
        if (emergency) { pos = s.Pos; r = 1f; }
        else if (InGate(s, out var g)) { pos = g.Pos; r = g.Radius; }
        else { pos = s.Pos; r = 0f; }
        var check = CheckExtraction(s, pos, r, emergency);
        // Emergency state is cleared whether or not the check passes, so a failed jump never
        // leaves an emergency charge running.
        x.EmergencyJump = false;
        x.EmergencyT = 0f;
        if (!check.Allowed)
        {
            s.Extracting = false;
            s.ExtractT = 0f;
            NotifyCrew(s, "Jump aborted: " + ExtractionReasonText(check) + ".");
            BroadcastExtraction(s);
            return false;
        }
        BurnFuel(s, check.FuelRequired);
        s.CargoDirty = true; // fuel left the cargo — push the snapshot
        x.FuelBurned += check.FuelRequired;
        return true;
    }

    private void AfterExtract(SimShip s)
    {
        ObjectiveOnExtract(s);
        // Drones launched by this ship are removed.
        foreach (var d in Drones.Values.Where(d => d.MotherId == s.Id).ToList()) Drones.Remove(d.Id);
        // Docked ships jump with their carrier; the first entry is the carrier itself.
        var rid = (ulong)s.Id;
        // The list is copied before the loop because Extract changes the ship collections. Skip(1)
        // drops the carrier, which is already extracting.
        foreach (var id in Carriers.ExtractWithCarrier(rid, DockedIn(s).Select(ToDockedShip))
                     .Skip(1).Select(d => (int)d).ToList())
            if (Ships.TryGetValue(id, out var c))
            {
                Carried.Remove(id);
                _extractingTowed = true;
                // The try/finally resets the flag even if Extract throws; otherwise every later
                // extraction would skip its checks.
                try { Extract(c); }
                finally { _extractingTowed = false; }
            }
        // The towed ship jumps along; the tow link is released first.
        if (_sys.TryGetValue(s.Id, out var tX) && tX.Tow is { } T && Ships.TryGetValue((int)T.TowedId, out var tw))
        {
            // The link is cleared before the towed ship jumps, so the tower no longer points at a
            // ship that has left.
            tX.Tow = null;
            _extractingTowed = true;
            try { Extract(tw); }
            finally { _extractingTowed = false; }
        }
    }

    // ------------------------------------------------------ emergency jump

    private void StartEmergencyJump(SimPlayer p, SimShip s)
    {
        var check = CheckExtraction(s, s.Pos, 1f, true);
        if (!check.Allowed) { Notice(p, "Cannot emergency jump: " + ExtractionReasonText(check) + "."); return; }
        var x = Sys(s);
        x.EmergencyJump = true;
        x.EmergencyT = 0f;
        x.EmergencyHullAt = s.LastHullDamageAt;
        // An emergency charge takes 1.5 times the gate charge, so a 10 s gate charge becomes 15 s.
        // The same factor is used in StepEmergencyJumps and WriteOwnExtraction and must stay in
        // step.
        NotifyCrew(s, $"EMERGENCY JUMP charging ({GateCharge(s) * 1.5f:0} s, {check.FuelRequired} fuel cells) — avoid damage.");
    }

    private void StepEmergencyJumps()
    {
        // Iterates a copy, since Extract may remove ships.
        foreach (var s in Ships.Values.ToList())
        {
            if (!_sys.TryGetValue(s.Id, out var x) || !x.EmergencyJump) continue;
            // Any hull damage taken after the jump started cancels it, judged against the damage
            // time captured at start.
            if (s.LastHullDamageAt > x.EmergencyHullAt) { x.EmergencyJump = false; NotifyCrew(s, "Emergency jump interrupted by damage!"); continue; }
            x.EmergencyT += Dt;
            if (x.EmergencyT >= GateCharge(s) * 1.5f) Extract(s);
        }
    }

    /// <summary>Our own extraction view: what the ship would need and what it has.</summary>
    private void WriteOwnExtraction(SimShip s, ShipSys x)
    {
        var tow = TowedBy(s);
        // Fuel is computed for the tower plus the ship it tows.
        float mass = JumpMass(s) + (tow != null ? JumpMass(tow) : 0f); // the whole chain must clear
        _sw.U8((byte)Math.Min(255, Brarato.Core.Gameplay.Extraction.FuelRequired(mass, HasJumpDrive(s), false)));
        _sw.U8((byte)Math.Min(255, FuelCells(s)));
        _sw.Bool(HasJumpDrive(s));
        _sw.U8((byte)ConditionOf(s));
        _sw.I32(tow != null ? tow.Id : 0);
        _sw.F32(x.TowForce);
        _sw.Bool(IsTowed(s));
        _sw.Bool(x.EmergencyJump);
        _sw.F32(x.EmergencyJump ? Mathf.Max(0f, GateCharge(s) * 1.5f - x.EmergencyT) : 0f);
        _sw.U8((byte)Math.Min(255, s.Cargo.GetValueOrDefault(EmergencyKitItem)));
    }

    // ------------------------------------------------------ gunnery

    public ShipGunnery Gun(SimShip s)
    {
        if (!_gun.TryGetValue(s.Id, out var g)) _gun[s.Id] = g = new ShipGunnery();
        return g;
    }

    public static bool IsGun(SimWeapon w)
        => !w.Utility && w.Def.Guidance != WeaponGuidance.Homing
        && w.Def.FireGroup is FireGroup.Forward or FireGroup.Aft;
    public static bool InGroup(SimWeapon w, int group)
        => group switch { 2 => !w.Turret, 3 => w.Turret, _ => true }; // 2 fixed, 3 turrets, else all
    /// <summary>The dumb-fire group shown and fired: a group with no guns in it falls back to all guns.</summary>
    private static int EffectiveGroup(SimShip s, ShipGunnery g)
        => s.Weapons.Any(w => IsGun(w) && w.Def.FireGroup == FireGroup.Forward && InGroup(w, g.Group)) ? g.Group : 1;
    /// <summary>Seconds between successive launches in a firing sequence: the shortest firing
    /// interval of the group, shared between its weapons.</summary>
    private static float SequentialGap(SimShip s, int group)
    {
        int n = 0;
        float total = float.MaxValue;
        foreach (var w in s.Weapons)
            if (IsGun(w) && w.Def.FireGroup == FireGroup.Forward && InGroup(w, group)) { n++; total = Mathf.Min(total, 1f / Mathf.Max(w.Def.FireRate * TurretRateScale(s, w), 0.05f)); }
        // Example: two guns firing 5/s and 2/s have intervals of 0.2 s and 0.5 s. The shortest,
        // 0.2 s, split over 2 guns gives 0.1 s, and the gap is never below one tick. The 0.05 rate
        // floor caps any single interval at 20 s.
        return n == 0 ? 0f : Mathf.Max(total / n, Dt);
    }
    /// <summary>GUN_CONTROL: the pilot sets volley mode, group and aim point; the gunner only its
    /// own aim point. Ignored past the input limit of the window.</summary>
    private void HandleGunControl(SimPlayer p, ref ByteReader r)
    {
        // The input counts against the window before parsing, so malformed packets use up the
        // budget too.
        if (++p.InputsInWindow > 150) return;
        byte flags = r.U8(), group = r.U8();
        Vector3 aim = r.Vec3();
        // Aim points that are non-finite or more than 20 km from the ship are dropped.
        if (!Ships.TryGetValue(p.ShipEntity, out var s) || !aim.IsFinite() || aim.DistanceTo(s.Pos) > 20000f) return;
        var g = Gun(s);
        bool aimOk = (flags & 4) != 0;
        if (s.Pilot == p.PlayerId)
        {
            g.Salvo = (flags & 1) != 0;
            g.MissileMode = (flags & 2) != 0;
            // A group outside 1..3 falls back to 1, meaning all guns.
            g.Group = group is >= 1 and <= 3 ? group : (byte)1;
            g.HasAim = aimOk;
            g.AimPoint = aim;
        }
        else if (s.Gunner == p.PlayerId)
        {
            g.GunnerHasAim = aimOk;
            g.GunnerAimPoint = aim;
        }
    }

    private void RequestNoise(SimShip s) => Gun(s).NoiseRequest = true;

    private void StepGunnery(SimShip s, Vector3 aimDir)
    {
        var g = Gun(s);
        var xform = s.Xform;
        var invBasis = xform.Basis.Inverse();
        bool aimed = FreeAim(s, g, out var freeDir);
        Vector3 wantedWorld = aimed ? freeDir : aimDir;

        // Bloom grows with spin, change of velocity (capped at BroadCell) and aim drift (capped at
        // 6 rad/s); NPCs bloom at half the rate.
        if (!g.PrevInit) { g.PrevVel = s.Vel; g.PrevAimDir = wantedWorld; g.PrevInit = true; }
        float closing = (s.Vel - g.PrevVel).Length() / Dt;
        // Drift counts only when free aim held in both this step and the last; switching aim
        // source would otherwise read as a huge angular jump.
        float drift = aimed && g.PrevGunnerAim ? g.PrevAimDir.AngleTo(wantedWorld) / Dt : 0f;
        g.PrevGunnerAim = aimed;
        float target = Gunnery.BloomTarget(ShipGeometry.V(s.State.AngularVelocity).Length(), Mathf.Min(closing, BroadCell), Mathf.Min(drift, 6f));
        g.Bloom = Gunnery.StepBloom(g.Bloom, target * (s.Brain != null ? 0.5f : 1f), Dt);
        g.PrevVel = s.Vel;
        g.PrevAimDir = wantedWorld;

        // An NPC with an attack target leads it with an intercept solution instead of using aim
        // points.
        var attacker = s.Brain is { AttackTarget: not 0 } b && Ships.TryGetValue(b.AttackTarget, out var t) ? t : null;
        bool outOfArc = false, clamped = false;
        foreach (var w in s.Weapons)
        {
            if (!IsGun(w)) continue;
            if (!g.Mounts.TryGetValue(w.Slot, out var mount)) g.Mounts[w.Slot] = mount = new GunMount { Dir = w.LocalForward };
            var muzzleW = xform * w.LocalMuzzle;
            var wanted = attacker != null
                ? Intercept(muzzleW, attacker.Pos, attacker.Vel - s.Vel, w.Def.ProjectileSpeed)
                : WantedWorldDir(s, g, w, muzzleW, aimDir);
            var wantLocal = (invBasis * wanted).Normalized();
            // Arcs are never narrower than 1° for turrets or 2° for fixed guns, so a zero-arc
            // definition still has room to aim.
            float arc = Mathf.DegToRad(Mathf.Max(w.Def.ArcDegrees, w.Turret ? 1f : 2f));
            mount.Dir = ShipGeometry.V(Gunnery.StepMount(ShipGeometry.N(mount.Dir), ShipGeometry.N(wantLocal), ShipGeometry.N(w.LocalForward), arc, w.Turret,
                Gunnery.TraverseRate(w.Def), Gunnery.ElevationRate(w.Def), Dt, ref outOfArc));
            mount.OutOfArc = outOfArc;
            var wantedOnMount = ShipGeometry.V(Gunnery.ClampToArc(ShipGeometry.N(wantLocal), ShipGeometry.N(w.LocalForward), arc, ref clamped));
            // A gun counts as aligned within 1.5° plus half its current dispersion. With 2° of
            // dispersion, that is 2.5°.
            mount.Aligned = mount.Dir.AngleTo(wantedOnMount) <= Mathf.DegToRad(1.5f) + 0.5f * Gunnery.DispersionRad(w.Def, g.Bloom);
        }
        StepMissileLock(s, g);
        StepNoise(s, g);
    }

    private Vector3 WantedWorldDir(SimShip s, ShipGunnery g, SimWeapon w, Vector3 muzzle, Vector3 aimDir)
    {
        Vector3 marked = w.Turret && s.Gunner != null
            ? (g.GunnerHasAim ? g.GunnerAimPoint : s.Pos + s.GunnerAim.Normalized() * 1000f)
            : s.Brain == null && s.Pilot != null ? PilotAimPoint(s, g)
            : s.Brain == null && g.HasAim ? g.AimPoint : s.Pos + aimDir * MarkedRange(s);
        var d = marked - muzzle;
        // When the aim point sits on the muzzle, the given direction is used rather than
        // normalising a near-zero vector.
        return d.LengthSquared() <= 1f ? aimDir : d.Normalized();
    }

    /// <summary>Free aim direction: the gunner's aim point, or the aim point of a ship without a
    /// pilot. NPCs and piloted ships aim along the given direction.</summary>
    private static bool FreeAim(SimShip s, ShipGunnery g, out Vector3 dir)
    {
        dir = default;
        if (s.Brain != null) return false;
        if (s.Gunner != null && g.GunnerHasAim) { dir = (g.GunnerAimPoint - s.Pos).Normalized(); return true; }
        if (s.Pilot == null && g.HasAim) { dir = (g.AimPoint - s.Pos).Normalized(); return true; }
        return false;
    }
    /// <summary>Range to the locked target, clamped into 50..3000 m; without one, TractorRange.</summary>
    private float MarkedRange(SimShip s) => s.LockTarget != 0 && Ships.TryGetValue(s.LockTarget, out var t)
        ? Math.Clamp(s.Pos.DistanceTo(t.Pos), 50f, 3000f) : TractorRange;

    /// <summary>Pilot aim: guns converge ahead of the nose, at the aim point's forward distance or
    /// the marked range.</summary>
    public Vector3 PilotAimPoint(SimShip s, ShipGunnery g)
    {
        var fwd = (s.Basis * Vector3.Forward).Normalized();
        // This is the aim point's distance along the nose; it can be negative behind the ship,
        // which the clamp lifts to 50 m.
        float range = g.HasAim ? (g.AimPoint - s.Pos).Dot(fwd) : MarkedRange(s);
        return s.Pos + fwd * Mathf.Clamp(range, 50f, 20000f);
    }

    /// <summary>Missile lock: builds while the target stays inside the seeker cone and range, and
    /// breaks after RangeIncomingScale seconds outside it. A target's noise blinds the lock.</summary>
    private void StepMissileLock(SimShip s, ShipGunnery g)
    {
        // The best seeker among operational, loaded homing launchers.
        var weapon = s.Weapons.Where(w => w.Def.Guidance == WeaponGuidance.Homing && !w.Utility
            && s.Runtime.Modules.TryGetValue(w.Slot, out var mm) && mm.IsOperational
            && (w.Def.AmmoItemId == null || s.Ammo.GetValueOrDefault(w.Def.AmmoItemId) > 0))
            .OrderByDescending(w => w.Def.SeekerQuality).FirstOrDefault();
        // An NPC locks its brain's chosen target.
        int wanted = s.Brain != null ? s.Brain.AttackTarget : s.LockTarget;
        if (weapon == null || wanted == 0 || !Ships.TryGetValue(wanted, out var t) || t.IsDebris)
        { g.LockOn = 0; g.LockT = 0; g.Locked = g.InCone = false; return; }
        // Switching target restarts lock progress.
        if (wanted != g.LockOn) { g.LockOn = wanted; g.LockT = 0; g.Locked = false; g.OutOfCone = 0; }
        // NPC lock time scales with their fire rate.
        g.LockNeed = Gunnery.LockTime(t.Radius, weapon.Def.SeekerQuality) / (s.Brain != null ? Mathf.Clamp(s.Brain.Profile.FireRateScale, RangeIncomingScale, 1f) : 1f);
        var toward = s.Brain == null && s.Pilot == null && g.HasAim ? (g.AimPoint - s.Pos).Normalized() : (s.Basis * Vector3.Forward).Normalized();
        float half = Mathf.DegToRad(s.Brain == null ? 9f : 20f);
        float dist = s.Pos.DistanceTo(t.Pos);
        bool noised = _gun.TryGetValue(t.Id, out var lockGunner) && lockGunner.NoiseUntil > Time;
        // The cone widens by the target's angular half-size, atan2(radius/2, distance), with
        // distance floored at 1 m to keep the angle bounded.
        g.InCone = toward.AngleTo(t.Pos - s.Pos) <= half + Mathf.Atan2(t.Radius * 0.5f, Mathf.Max(dist, 1f)) && dist <= weapon.Def.Range;
        // Noise resets progress but keeps LockOn and InCone, so the client still shows the blinded
        // lock.
        if (noised) { g.LockT = 0; g.Locked = false; return; } // the target's noise blinds the seeker
        if (g.InCone)
        {
            g.OutOfCone = 0;
            g.LockT = Mathf.Min(g.LockT + Dt, g.LockNeed);
            // LocksCompleted counts each lock once, on the step it completes.
            if (!g.Locked && g.LockT >= g.LockNeed) { g.Locked = true; LocksCompleted++; }
        }
        else
        {
            g.OutOfCone += Dt;
            if (g.OutOfCone > RangeIncomingScale) { g.LockT = 0; g.Locked = false; }
        }
    }

    /// <summary>Noise: two charges plus two per noise launcher. NPCs release it when a lock on them
    /// is well advanced or a homing missile is within 900 m. Noise blinds locks for 3.5 s and may
    /// shake off homing missiles.</summary>
    private void StepNoise(SimShip s, ShipGunnery g)
    {
        // A negative charge count means not yet set up; charges are granted once, on first use.
        if (g.NoiseCharges < 0) g.NoiseCharges = 2 + 2 * s.Weapons.Count(w => w.Def.FireGroup == FireGroup.LimitedNoise);
        // NPCs consider noise only from difficulty 0.30 upward and only in one of four half-second
        // slots, offset by ship id so ships don't all check on the same tick.
        if (s.Brain != null && !g.NoiseRequest && Difficulty >= .30f && g.NoiseCharges > 0 && Time >= g.NoiseReadyAt && ((int)(Time * 2f) + s.Id) % 4 == 0)
        {
            bool onUs = _gun.Any(kv => kv.Value.LockOn == s.Id && kv.Value.LockT > kv.Value.LockNeed * GuideSlew);
            bool burning = Projectiles.Any(p => p.Kind == 1 && p.Homing == s.Id && p.Pos.DistanceTo(s.Pos) < 900f);
            g.NoiseRequest = onUs || burning;
        }
        if (!g.NoiseRequest) return;
        g.NoiseRequest = false;
        // Only player ships get the refusal message.
        if (g.NoiseCharges <= 0 || Time < g.NoiseReadyAt) { if (s.Brain == null) NotifyCrew(s, g.NoiseCharges <= 0 ? "No noise charges left." : "Noise not ready."); return; }
        g.NoiseCharges--;
        g.NoiseReadyAt = Time + 15f;
        g.NoiseUntil = Time + 3.5f;
        BroadcastFire(s.Id, 5, s.Pos, s.Vel, 3.5f, 0);
        foreach (var p in Projectiles)
            if (p.Kind == 1 && p.Homing == s.Id && _rng.NextDouble() < (1 - p.Seeker) * 0.8f)
            { p.Homing = 0; MissilesLostToNoise++; }
    }
    private void NoteHit(SimShip attacker, SimShip target, int slot, Brarato.Core.Ships.DamageResult res, Vector3 point)
    {
        // Only hits by player ships on other ships are recorded.
        if (attacker == null || attacker.Brain != null || attacker.Id == target.Id) return;
        var g = Gun(attacker);
        // At most 24 hits are kept per send interval; the wire sends the count as one byte.
        if (g.Hits.Count >= 24) return;
        byte kind = res.Events.Any(e => e.Kind == DamageEventKind.ModuleDestroyed) ? (byte)4
            : res.ShieldDamage > 0 && res.HullDamage <= 0 ? (byte)3 : (byte)0;
        g.Hits.Add(new HitNote(target.Id, kind, res.ShieldDamage + res.HullDamage, point, (short)slot));
    }

    // ------------------------------------------------------------------ dev range

    /// <summary>BRARATO_DEV_GUNRANGE: a hostile corsair is spawned 1.3 km ahead of the first
    /// player-piloted ship, drifts sideways across its view and fires a missile at it every 8 s.
    /// The player's missiles are topped up to 6. With BRARATO_DEV_PEACEFUL the corsair's drift
    /// is integrated here.</summary>
    private void DevGunRange()
    {
        var who = Ships.Values.FirstOrDefault(s => s.Pilot != null && !s.IsNpc && !s.IsDebris);
        // The first 2 s of the raid are skipped.
        if (who == null || Time < 2f) return;
        who.Ammo["missile_standard"] = Math.Max(who.Ammo.GetValueOrDefault("missile_standard"), 6);
        if (_devRangeNpc == 0 || !Ships.ContainsKey(_devRangeNpc))
        {
            // Ahead and slightly off-axis, 1.3 km out.
            var npc = SpawnNpc(new NpcSpawn(9901, "free_corsairs", "patrol", who.Pos + who.Basis * new Vector3(0.2f, 0.05f, -1f).Normalized() * 1300f, 0));
            if (npc == null) return;
            _devRangeNpc = npc.Id;
        }
        var t = Ships[_devRangeNpc];
        // Drift sideways at 60 m/s relative to the player's orientation, without spin.
        t.State.LinearVelocity = ShipGeometry.N(who.Basis * Vector3.Left * 60f);
        t.State.AngularVelocity = default;
        if (_devPeaceful) { t.State.Position += t.State.LinearVelocity * Dt; t.InvalidateXform(); }
        // A missile at the player every 8 s.
        if (Time >= _devNextMissile)
        {
            _devNextMissile = Time + 8f;
            var dir = (who.Pos - t.Pos).Normalized();
            var muzzle = t.Pos + dir * t.Radius;
            LaunchMissile(t, GameData.Content.Weapons["missile_rack"], muzzle, dir, who.Id);
        }
    }

    // ------------------------------------------------------------------ wire send

    /// <summary>Locks aimed at this ship: count of them and whether any completed.</summary>
    public byte LockingByte(SimShip s)
    {
        int n = 0; bool locked = false;
        foreach (var (id, g) in _gun)
            if (id != s.Id && g.LockOn == s.Id && g.LockT > 0 && (g.InCone || g.Locked) && Ships.TryGetValue(id, out var o) && !o.IsDebris)
                { n++; locked |= g.Locked; }
        // The low 7 bits carry the count, capped at 127; bit 128 is set if any lock has completed.
        return (byte)(Math.Min(n, 127) | (locked ? 128 : 0));
    }

    private void SendGunnery()
    {
        if (_devGunRange) DevGunRange();
        // Gunnery goes out every third tick, and the rest of this method runs only on those ticks.
        if (TickCount % 3 != 1) return;
        SendMissiles();
        // Every 600 ticks, gunnery state for ships that no longer exist is dropped.
        if (TickCount % 600 == 1)
            foreach (int id in _gun.Keys.Where(id => !Ships.ContainsKey(id)).ToList()) _gun.Remove(id);
        foreach (var p in Players.Values)
        {
            if (!p.Connected || p.Peer == null) continue;
            // Only players still in play and seated as pilot or gunner get the gunnery view.
            if (p.Outcome == null && Ships.TryGetValue(p.ShipEntity, out var s) && (s.Pilot == p.PlayerId || s.Gunner == p.PlayerId))
            {
                var g = Gun(s);
                _w.Reset();
                _w.U8(47);
                _w.U8((byte)EffectiveGroup(s, g));
                _w.U8((byte)((g.Salvo ? 1 : 0) | (g.MissileMode ? 2 : 0)));
                _w.F32(g.Bloom);
                // Per gun: slot, state flags and cooldown fraction.
                int off = _w.Length; _w.U16(0);
                ushort n = 0; int shown = EffectiveGroup(s, g);
                foreach (var w in s.Weapons)
                    if (IsGun(w) && w.Def.FireGroup == FireGroup.Forward && n < 40)
                    {
                        g.Mounts.TryGetValue(w.Slot, out var mt);
                        bool alive = s.Runtime.Modules.TryGetValue(w.Slot, out var mm) && mm.IsOperational;
                        // Cooldown as a fraction of the gun's firing interval, turret scale included.
                        float minInterval = 1f / Mathf.Max(w.Def.FireRate * TurretRateScale(s, w), 0.05f);
                        int flags = (InGroup(w, shown) ? 1 : 0) | (w.Cooldown <= 0 ? 2 : 0) | (mt != null && mt.Aligned ? 4 : 0) | (mt != null && mt.OutOfArc ? 8 : 0)
                            | (w.Turret ? 16 : 0) | (alive ? 32 : 0);
                        _w.I16((short)w.Slot); _w.U8((byte)flags);
                        // Example: 0.05 s of cooldown on a 0.2 s interval sends 64 of 255.
                        _w.U8((byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(w.Cooldown, 0f) / minInterval * 255f), 0, 255)); n++;
                    }
                _w.PatchU16(off, n);
                _w.I32(g.LockOn);
                // LockNeed is floored at 0.01 so a zero lock time cannot divide by zero.
                _w.U8((byte)Mathf.Clamp(Mathf.RoundToInt(g.LockT / Mathf.Max(g.LockNeed, .01f) * 255f), 0, 255));
                // 0 no lock, 1 in cone, 2 locked, 3 out of cone.
                _w.U8((byte)(g.LockOn == 0 ? 0 : g.Locked ? 2 : g.InCone ? 1 : 3));
                _w.F32(g.LockNeed);
                var m0 = s.Weapons.FirstOrDefault(w => w.Def.Guidance == WeaponGuidance.Homing);
                // Ammo is reported for the first homing weapon only.
                _w.U16((ushort)Math.Min(65535, m0?.Def.AmmoItemId != null ? s.Ammo.GetValueOrDefault(m0.Def.AmmoItemId) : 0));
                _w.U8(LockingByte(s));
                // Noise: charges left, seconds until ready, seconds of noise left.
                _w.U8((byte)Math.Max(g.NoiseCharges, 0));
                _w.F32(Mathf.Max(g.NoiseReadyAt - Time, 0f));
                _w.F32(Mathf.Max(g.NoiseUntil - Time, 0f));
                off = _w.Length; _w.U16(0); n = 0;
                foreach (var msl in Projectiles)
                    if (msl.Kind == 1 && msl.Homing == s.Id && n < 16) { _w.Vec3(msl.Pos); _w.I32(msl.Id); n++; }
                _w.PatchU16(off, n);
                // Hits since the last send (at most 24).
                _w.U8((byte)g.Hits.Count);
                foreach (var h in g.Hits) { _w.I32(h.Target); _w.U8(h.Kind); _w.F32(h.Damage); _w.Vec3(h.Point); _w.I16(h.Slot); }
                Transport?.Send(p.Peer, 1, _w.ToArray(), 0);
            }
        }
        // Hits are cleared for every ship after a send, including ships with nobody receiving, so
        // a hit lives at most one send interval.
        foreach (var g in _gun.Values) g.Hits.Clear();
    }
}

/// <summary>A drone's mothership's entity id under its other name.</summary>
public static class SimDroneMother
{
    extension(SimDrone d)
    {
        public int MotherId => d.Mothership;
    }
}
