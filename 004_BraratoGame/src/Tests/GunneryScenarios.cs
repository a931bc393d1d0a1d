/*
 * Scenario tests for weapon handling in the raid sim. Each scenario builds a fresh solo sim with
 * BalanceScenarios.SoloSim. It spawns ships through the Ship helper, which clones a bundled
 * blueprint, can add one module, and stocks ammo. It then steps the sim one tick at a time at 60
 * Hz, calling Hold before every Step to pin the ship in place, clear heat, refill the battery and
 * set the pilot flags. Readings from gun state, projectiles and sim counters are checked against
 * rules from Gunnery or MissileFlight, and the result goes to TestRunner.Report as a pass flag
 * plus a summary string. The tone scenario drives LockToneLogic directly with LockToneInput
 * records instead of a sim.
 */
using Brarato.Core.Content;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarato.Game.Tests;

/// <summary>
/// Weapon handling: turret traverse timing, dispersion bloom, per-mount boresight, fire grouping, and the
/// missile interlocks and cues.
/// </summary>
public static class GunneryScenarios
{
    /// <summary>
    /// Pilot id given to every ship spawned with pilot left true.
    /// </summary>
    private static readonly Guid Ace = Guid.Parse("eeeeeeee-0000-0000-0000-000000000001");

    private const int Hz = 60;
    /// <summary>
    /// Length of one tick in seconds. Elapsed times below are tick counts times Dt, so 30 ticks
    /// read as 0.50 s.
    /// </summary>
    private const float Dt = 1f / Hz;

    /// <summary>
    /// Calls each scenario once. Each one reports under its own key, and every sim-based scenario
    /// makes its own sims.
    /// </summary>
    public static void Run(TestRunner t)
    {
        Traverse(t);
        PilotBoresight(t);
        Bloom(t);
        SalvoSequential(t);
        MissileLock(t);
        NpcMissiles(t);
        MissileFlightScenario(t);
        LockWarningClears(t);
        LockTonesScenario(t);
    }

    // ------------------------------------------------------- turret traverse

    /// <summary>
    /// The gunner's aim point is reached at the rated traverse and elevation rates, and the first shot
    /// waits for its mount.
    /// </summary>
    private static void Traverse(TestRunner t)
    {
        // With natural NPCs off, only the ships spawned here are present to fire or be hit.
        var sim = BalanceScenarios.SoloSim("derelict_salvage", 0.2f, solar: 25, naturalNpcs: false);
        var g = Ship(sim, "starter_gunship_bastion", new Vector3(0, 8000, 0));
        var gun = sim.Gun(g);
        // The turrets follow the gunner's aim, so the scenario sets a gunner id and gunner aim and
        // later fires with GunnerFire instead of pilot flags.
        g.Gunner = Guid.Parse("eeeeeeee-0000-0000-0000-000000000002");
        gun.GunnerHasAim = true;
        // The aim direction is built in ship-local axes and then turned to world space, so it sits
        // off the nose in both bearing and height. Each turret must both traverse and elevate to
        // reach it.
        gun.GunnerAimPoint = g.Pos + g.Basis * new Vector3(1, -0.2f, 0.4f).Normalized() * 1200;
        var turrets = g.Weapons.Where(w => w.Turret && RaidSim.IsGun(w)).ToList();

        // Predict the first shot: the time the FASTEST turret needs to come onto the aim point, since the
        // first shot waits for the fastest gun's mount.
        var local = g.Xform;
        // For each turret, the aim point is taken relative to the muzzle and rotated into
        // ship-local space by the inverse basis. TimeToAlign can then compare it with the mount's
        // forward inside its arc. DefaultIfEmpty(0) stops Min from throwing when no turret is
        // fitted, and a prediction of 0 then fails the check predicted > 0.3.
        float predicted = turrets.Select(w => Gunnery.TimeToAlign(ShipGeometry.N(w.LocalForward),
                ShipGeometry.N((local.Basis.Inverse() * (gun.GunnerAimPoint - local * w.LocalMuzzle)).Normalized()),
                ShipGeometry.N(w.LocalForward), Mathf.DegToRad(w.Def.ArcDegrees), true,
                Gunnery.TraverseRate(w.Def), Gunnery.ElevationRate(w.Def)))
            .DefaultIfEmpty(0).Min();

        // Shots are counted as a difference from the count at the start, not from zero.
        long shots0 = g.ShotsFired;
        float firstShot = -1f;
        // Five seconds at 60 Hz is 300 ticks.
        int steps = Mathf.CeilToInt(5.0f * Hz);
        for (int i = 0; i < steps; i++)
        {
            // Holding the ship still every tick keeps the geometry the prediction used, so the aim
            // point stays where it was measured from.
            Hold(g, PilotFlags.None);
            g.GunnerFire = true;
            sim.Step();
            // A shot seen after the Step of tick i is timed at the end of that tick. A first shot
            // on tick 29 reads as 30 × Dt = 0.50 s.
            if (firstShot < 0 && g.ShotsFired > shots0) firstShot = (i + 1) * Dt;
        }
        long shots = g.ShotsFired - shots0;

        // The first shot may come up to 0.1 s before the prediction and must come less than 1 s
        // after it. More than 5 shots shows the guns keep firing after alignment. The rates in the
        // text are read from the turret_cannon definition, whichever turrets the ship carries.
        t.Report("gun.traverse",
            turrets.Count > 0 && predicted > 0.3f
            && firstShot >= predicted - 0.1f && firstShot < predicted + 1f
            && shots > 5,
            $"{turrets.Count} turrets (traverse {Gunnery.TraverseRate(GameData.Content.Weapons["turret_cannon"]):0}°/s, " +
            $"elevation {Gunnery.ElevationRate(GameData.Content.Weapons["turret_cannon"]):0}°/s): fastest turret needs {predicted:0.00} s, " +
            $"first shot after {firstShot:0.00} s, {shots} shots in 5 s");
    }

    // ------------------------------------------------------ pilot boresight

    /// <summary>
    /// Fixed guns fire along the nose wherever the client aims, each mount points at the boresight point,
    /// and a lock needs the target ahead.
    /// </summary>
    private static void PilotBoresight(TestRunner t)
    {
        var sim = BalanceScenarios.SoloSim("derelict_salvage", 0.2f, solar: 25, naturalNpcs: false);
        // The launcher module gives this ship a lock to try later in the same sim.
        var g = Ship(sim, "starter_gunship_bastion", new Vector3(0, 8000, 0), extraModule: "missile_launcher");
        var gun = sim.Gun(g);
        gun.HasAim = true;
        gun.Group = 1;
        // Nose direction in world space. It stays valid for the whole run because Hold zeroes
        // angular velocity every tick.
        var ahead = g.Basis * Vector3.Forward;

        // Client aim 60° off the nose: the shots still leave along the nose.
        float off = 0, mount = 0;
        int shots = 0;
        int steps = Mathf.CeilToInt(3.0f * Hz);
        for (int i = 0; i < steps; i++)
        {
            // The client aim is swung 60° about the vertical from the nose and placed 900 m out.
            gun.AimPoint = g.Pos + ahead.Rotated(Vector3.Up, Mathf.DegToRad(60)) * 900;
            Hold(g, PilotFlags.FirePrimary);
            // The highest projectile id before the Step. The filter after the Step treats any id
            // above it as a shot made on this tick.
            int lastId = sim.Projectiles.Select(p => p.Id).DefaultIfEmpty(0).Max();
            sim.Step();
            foreach (var p in sim.Projectiles.Where(p => p.Id > lastId && p.Owner == g.Id && p.Kind == ProjectileKind.Gun))
            {
                // Subtracting the ship's velocity leaves the launch direction relative to the
                // ship. Off keeps the worst angle from the nose across all shots.
                off = Mathf.Max(off, Mathf.RadToDeg((p.Vel - g.Vel).Normalized().AngleTo(ahead)));
                shots++;
            }
        }
        // For every gun that has a mount entry, the mount direction is turned to world space. It
        // is compared with the line from that gun's muzzle to the boresight point. The is-var
        // pattern always matches, so it only names the muzzle position.
        var aim = sim.PilotAimPoint(g, gun);
        foreach (var w in g.Weapons.Where(RaidSim.IsGun))
            if (gun.Mounts.TryGetValue(w.Slot, out var m))
                mount = Mathf.Max(mount, Mathf.RadToDeg(g.Xform * w.LocalMuzzle is var mu
                    ? ((g.Basis * m.Dir).AngleTo((aim - mu).Normalized())) : 0));

        // A dart abeam at 1200 m: no lock.
        var dart = Ship(sim, "starter_fighter_dart", g.Pos + ahead.Rotated(Vector3.Up, Mathf.DegToRad(60)) * 1200, pilot: false);
        // The dart sits 60° off the nose at 1200 m, and the client aim is put right on it for 5 s.
        // The lock must still not start.
        g.LockTarget = dart.Id;
        for (int i = 0; i < Hz * 5; i++) { gun.AimPoint = dart.Pos; Hold(g, PilotFlags.None); sim.Step(); }
        // Any lock progress at all counts as a lock here, so even a partial start fails the check.
        bool locked = gun.Locked || gun.LockT > 0;

        // Dead ahead: locks.
        dart.State.Position = ShipGeometry.N(g.Pos + ahead * 1200);
        // The dart is moved dead ahead while the client aim stays 60° off. A lock now shows the
        // lock follows the nose, not the client aim.
        for (int i = 0; i < Hz * 5; i++)
        {
            gun.AimPoint = g.Pos + ahead.Rotated(Vector3.Up, Mathf.DegToRad(60)) * 1200;
            Hold(g, PilotFlags.None);
            // The dart's velocity is zeroed after Hold each tick so it cannot drift off the nose.
            dart.State.LinearVelocity = System.Numerics.Vector3.Zero;
            sim.Step();
        }

        // Passing needs more than 5 shots, none more than 3° off the nose, and every mount within
        // 2° of the boresight point. It also needs that point more than 400 m out, no lock on the
        // abeam dart and a full lock on the dart ahead.
        t.Report("gun.pilot_boresight",
            shots > 5 && off < 3.0f && mount < 2.0f && aim.DistanceTo(g.Pos) > 400 && !locked && gun.Locked,
            $"client aim 60° off the nose: {shots} shots, max {off:0.00}° off the nose (dispersion), " +
            $"mounts ≤ {mount:0.00}° from the boresight point at {aim.DistanceTo(g.Pos):0} m; " +
            $"target abeam locked={locked}, dead ahead locked={gun.Locked}");
    }

    // ----------------------------------------------------- dispersion bloom

    /// <summary>
    /// Bloom opens while the ship turns and settles at rest; a wider bloom spreads the shots further from
    /// the aim point.
    /// </summary>
    private static void Bloom(TestRunner t)
    {
        var sim = BalanceScenarios.SoloSim("derelict_salvage", 0.2f, solar: 25, naturalNpcs: false);
        var dart = Ship(sim, "starter_fighter_dart", new Vector3(0, 8000, 0));
        var g = sim.Gun(dart);
        g.HasAim = true;

        // Spin while aiming: the bloom opens.
        float peak = 0;
        for (int i = 0; i < Hz * 1; i++)
        {
            g.AimPoint = dart.Pos + dart.Basis * Vector3.Forward * 800;
            Hold(dart, PilotFlags.None);
            // Hold zeroes angular velocity first, so the 1 rad/s yaw is set again after it on
            // every tick of the spin.
            dart.State.AngularVelocity = ShipGeometry.N(new Vector3(0, 1, 0));
            sim.Step();
            peak = Mathf.Max(peak, g.Bloom);
        }
        // Hold still: the bloom settles.
        for (int i = 0; i < Hz * 3; i++)
        {
            g.AimPoint = dart.Pos + dart.Basis * Vector3.Forward * 800;
            Hold(dart, PilotFlags.None);
            sim.Step();
        }
        // Bloom after 3 s at rest. The check needs it below 0.1, against a peak above 0.8 while
        // spinning.
        float settled = g.Bloom;

        // Mean angle between each new shot and the aim point, with the bloom forced to a value.
        float Measure(float bloom)
        {
            // Measure runs 4 s of fire in the same sim and returns the mean angle in radians, or 0
            // if no shot appeared. A 0 result fails the check fwb > 0.
            double sum = 0;
            int n = 0;
            for (int i = 0; i < Hz * 4; i++)
            {
                g.AimPoint = dart.Pos + dart.Basis * Vector3.Forward * 800;
                Hold(dart, PilotFlags.FirePrimary);
                // The bloom is forced after Hold and before each Step, so every shot of the tick
                // is made at the chosen value whatever the sim's own settling would give.
                g.Bloom = bloom;
                int lastId = sim.Projectiles.Select(p => p.Id).DefaultIfEmpty(0).Max();
                sim.Step();
                foreach (var p in sim.Projectiles.Where(p => p.Id > lastId && p.Owner == dart.Id && p.Kind == ProjectileKind.Gun))
                {
                    var shot = (p.Vel - dart.Vel).Normalized();
                    // Error is measured from each shot's own position, so it compares the
                    // direction of flight with the line to the aim point rather than with the
                    // nose.
                    var toAim = (g.AimPoint - p.Pos).Normalized();
                    sum += shot.AngleTo(toAim);
                    n++;
                }
            }
            return n > 0 ? (float)(sum / n) : 0;
        }
        // The zero-bloom run comes first and both run in the same sim. Passing needs the 2.5 run's
        // mean error above twice the zero-bloom error.
        float fwb = Measure(0f), hip = Measure(2.5f);

        t.Report("gun.dispersion",
            peak > 0.8f && settled < 0.1f && hip > fwb * 2 && fwb > 0,
            $"bloom spinning 1 rad/s {peak:0.00}, after 3 s steady {settled:0.000}; " +
            $"mean shot error at bloom 0 {Mathf.RadToDeg(fwb):0.000}°, at 2.5 {Mathf.RadToDeg(hip):0.000}°");
    }

    // --------------------------------------------------------- salvo/sequential

    private static void SalvoSequential(TestRunner t)
    {
        // Each mode runs in its own fresh sim. The first value is how many shots were fired on the
        // first tick any shot appeared, not a time.
        var (salvoFirst, salvoTotal) = Fire(true);
        var (seqFirst, seqTotal) = Fire(false);

        // Salvo must fire at least 2 guns on its first tick and sequential exactly 1. The 3 s
        // total for sequential must fall between 75 % and 110 % of the salvo total.
        t.Report("gun.salvo_sequential",
            salvoFirst >= 2 && seqFirst == 1 && seqTotal >= salvoTotal * 0.75f && seqTotal <= salvoTotal * 1.1f,
            $"fixed group: salvo first tick {salvoFirst} guns, 3 s total {salvoTotal}; sequential first tick {seqFirst}, total {seqTotal}");

        // A static local function, so each call builds everything it uses and shares nothing with
        // the other call.
        static (long first, long three) Fire(bool salvo)
        {
            var sim = BalanceScenarios.SoloSim("derelict_salvage", 0.2f, solar: 25, naturalNpcs: false);
            var g = Ship(sim, "starter_gunship_bastion", new Vector3(0, 8000, 0));
            var gun = sim.Gun(g);
            gun.HasAim = true;
            // Fire group 2 is selected and the salvo flag is toggled for this call.
            gun.Group = 2;
            gun.Salvo = salvo;
            long shots0 = g.ShotsFired;
            long first = -1;
            int steps = Mathf.CeilToInt(3.0f * Hz);
            for (int i = 0; i < steps; i++)
            {
                gun.AimPoint = g.Pos + g.Basis * Vector3.Forward * 900;
                Hold(g, PilotFlags.FirePrimary);
                sim.Step();
                // Recorded only once, on the first tick whose shot count rises above the start.
                if (first < 0 && g.ShotsFired > shots0) first = g.ShotsFired - shots0;
            }
            return (first, g.ShotsFired - shots0);
        }
    }

    // -------------------------------------------------------------- missiles

    private static void MissileLock(TestRunner t)
    {
        // --- launch and lock ---
        var sim = BalanceScenarios.SoloSim("derelict_salvage", 0.2f, solar: 25, naturalNpcs: false);
        var g = Ship(sim, "starter_gunship_bastion", new Vector3(0, 8000, 0), extraModule: "missile_launcher");
        // The target spawns 1500 m straight ahead, unpiloted, flagged as an NPC and given the
        // free_corsairs faction.
        var target = Ship(sim, "starter_fighter_dart", g.Pos + g.Basis * Vector3.Forward * 1500, pilot: false);
        target.IsNpc = true;
        target.Faction = "free_corsairs";
        // Confirms the added module produced a radar-guided weapon. Without it, the rest of the
        // missile checks cannot pass.
        bool hasRack = g.Weapons.Any(w => w.Def.Guidance == WeaponGuidance.RadarMissile);
        var gun = sim.Gun(g);
        gun.HasAim = true;
        gun.MissileMode = true;
        g.LockTarget = target.Id;
        // Rule time for the lock, taken from the target's radius and the seeker quality of the
        // missile_rack definition.
        float expectLock = Gunnery.LockTime(target.Radius, GameData.Content.Weapons["missile_rack"].SeekerQuality);

        float lockedAt = -1;
        int launchedAtLock = 0;
        // Target health is the sum of module hit points, read before and after the run.
        float hp0 = target.Runtime.Modules.Values.Sum(m => m.Hp);
        int steps = Mathf.CeilToInt(12.0f * Hz);
        for (int i = 0; i < steps; i++)
        {
            float tNow = i * Dt;
            gun.AimPoint = target.Pos;
            // Secondary fire is held from the first tick, so any missile that flies before the
            // lock shows in launchedAtLock.
            Hold(g, PilotFlags.FireSecondary);
            // The target weaves across the nose.
            target.State.LinearVelocity = ShipGeometry.N(new Vector3(Mathf.Sin(tNow * 0.8f) * 60, 0, 0));
            target.State.AngularVelocity = System.Numerics.Vector3.Zero;
            // Taken before the Step. On the tick the lock completes, launchedAtLock holds the
            // count of missiles launched on earlier ticks only.
            int m0 = sim.MissilesLaunched;
            sim.Step();
            if (lockedAt < 0 && gun.Locked)
            {
                lockedAt = tNow;
                launchedAtLock = m0;         // nothing flies until the lock holds
            }
            // The run stops once the target has been removed, and its health then counts as 0.
            if (!sim.Ships.ContainsKey(target.Id)) break;
        }
        float hp1 = sim.Ships.ContainsKey(target.Id) ? target.Runtime.Modules.Values.Sum(m => m.Hp) : 0;
        int missilesAfter = sim.MissilesLaunched;

        // --- turning away breaks the lock ---
        var sim2 = BalanceScenarios.SoloSim("derelict_salvage", 0.2f, solar: 25, naturalNpcs: false);
        var g2 = Ship(sim2, "starter_gunship_bastion", new Vector3(0, 8000, 0), extraModule: "missile_launcher");
        var dart = Ship(sim2, "starter_fighter_dart", g2.Pos + g2.Basis * Vector3.Forward * 1200, pilot: false);
        var gun2 = sim2.Gun(g2);
        gun2.HasAim = true;
        gun2.MissileMode = true;
        g2.LockTarget = dart.Id;
        // One second of lock build-up with the nose on the dart. Passing needs more than 0.5 s of
        // progress.
        for (int i = 0; i < Hz; i++) { gun2.AimPoint = dart.Pos; Hold(g2, PilotFlags.None); sim2.Step(); }
        float lockHeld = gun2.LockT;
        for (int i = 0; i < Hz; i++)   // turn 30° off: the lock breaks
        {
            gun2.AimPoint = dart.Pos;
            // The orientation is forced to 30° of yaw every tick. Since Hold zeroes angular
            // velocity, the ship stays turned away.
            g2.State.Orientation = System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitY, Mathf.DegToRad(30));
            Hold(g2, PilotFlags.None);
            sim2.Step();
        }
        // A broken lock means progress back at 0 as well as not locked, not just paused progress.
        bool broke = gun2.LockT == 0 && !gun2.Locked;

        // --- noise from the dart keeps our lock at zero ---
        g2.State.Orientation = System.Numerics.Quaternion.Identity;
        // The nose is back on the dart, so only the dart's noise can keep the lock from building.
        // The check needs progress still at 0 after 2 s while the dart's noise end time is later
        // than the sim time.
        sim2.Gun(dart).NoiseRequest = true;
        for (int i = 0; i < Hz * 2; i++) { gun2.AimPoint = dart.Pos; Hold(g2, PilotFlags.None); sim2.Step(); }
        bool noiseKeptLock = gun2.LockT == 0 && sim2.Gun(dart).NoiseUntil > sim2.Time;

        // Lock time must fall from 0.1 s before to 0.3 s after the rule. No missile may launch
        // before the lock, and at least one missile launch and some damage are needed.
        t.Report("gun.missile_lock",
            hasRack
            && lockedAt > expectLock - 0.1f && lockedAt < expectLock + 0.3f
            && launchedAtLock == 0
            && missilesAfter >= 1 && hp1 < hp0
            && lockHeld > 0.5f && broke
            && noiseKeptLock,
            $"lock on a {target.Radius:0} m target after {lockedAt:0.00} s (rule {expectLock:0.00} s), " +
            $"launched before lock {launchedAtLock}, missiles {missilesAfter}, hits {sim.HitsApplied}, " +
            $"target hp {hp0:0} → {hp1:0}; dart lock {lockHeld:0.00} s then 30° off → broken={broke}; " +
            $"noise on the target keeps the lock at 0={noiseKeptLock}");
    }

    // ------------------------------------------------- NPC missiles

    private static void NpcMissiles(TestRunner t)
    {
        // An NPC with a missile rack locks the player and launches, and uses noise against the player's
        // own lock.
        var sim = BalanceScenarios.SoloSim("derelict_salvage", 1.0f, solar: 25, naturalNpcs: false);
        var player = Ship(sim, "starter_gunship_bastion", new Vector3(0, 9000, 0), extraModule: "missile_launcher");
        // SpawnNpc can return null, so each later use of npc is guarded. The NPC spawns 1100 m
        // along −Z from the player.
        var npc = sim.SpawnNpc(new NpcSpawn(9301, "free_corsairs", "patrol", player.Pos + new Vector3(0, 0, -1100)));
        bool hasRack = npc != null && npc.Weapons.Any(w => w.Def.Guidance == WeaponGuidance.RadarMissile);

        int seconds = 40, lockedTicks = 0;
        var gun = sim.Gun(player);
        gun.HasAim = true;
        gun.MissileMode = true;
        for (int i = 0; i < Hz * seconds; i++)
        {
            // The loop ends as soon as either ship has been removed.
            if (npc == null || !sim.Ships.ContainsKey(npc.Id) || !sim.Ships.ContainsKey(player.Id)) break;
            // the player keeps its nose and its lock on the NPC
            player.LockTarget = npc.Id;
            gun.AimPoint = npc.Pos;
            var dir = npc.Pos - player.Pos; dir = dir.Normalized();
            // The nose is pointed straight at the NPC every tick. The up vector switches to Back
            // when the direction is nearly vertical, so LookingAt never gets a direction parallel
            // to its up vector.
            player.State.Orientation = Sim.ShipGeometry.N(Godot.Basis.LookingAt(dir, Mathf.Abs(dir.Y) > 0.95f ? Vector3.Back : Vector3.Up).GetRotationQuaternion());
            Hold(player, PilotFlags.None);
            sim.Step();
            // Counts ticks on which the NPC's gun reports a full lock on the player.
            if (sim.Gun(npc).Locked) lockedTicks++;
        }
        // Compares the NPC's noise charges with 2 plus 2 for each Decoy-group weapon. Any lower
        // count means at least one charge was spent.
        bool mountUsedNoise = npc != null && sim.Gun(npc).NoiseCharges < 2 + 2 * npc.Weapons.Count(w => w.Def.FireGroup == FireGroup.Decoy);

        t.Report("scenario.npc_missiles",
            hasRack && lockedTicks > 0 && sim.MissilesLaunched > 0 && mountUsedNoise,
            $"npc {npc?.Name} missile rack={hasRack}; locked on us for {lockedTicks * Dt:0.0} s, " +
            $"missiles launched {sim.MissilesLaunched}, tracks lost to noise {sim.MissilesLostToNoise}; npc used noise against our lock={mountUsedNoise}");
    }

    // ---------------------------------------------------------- missile flight

    private static void MissileFlightScenario(TestRunner t)
    {
        // --- the missile drops, ignites and guides onto a crossing target ---
        var sim = BalanceScenarios.SoloSim("derelict_salvage", 0.2f, solar: 25, naturalNpcs: false);
        var g = Ship(sim, "starter_gunship_bastion", new Vector3(0, 8000, 0), extraModule: "missile_launcher");
        // The target starts slightly off the nose at 1400 m and crosses it at 55 m/s.
        var cross = new Vector3(0.15f, 0, -1);
        var target = Ship(sim, "starter_fighter_dart", g.Pos + g.Basis * cross.Normalized() * 1400, pilot: false);
        target.IsNpc = true;
        target.Faction = "free_corsairs";
        var gun = sim.Gun(g);
        gun.HasAim = true;
        g.LockTarget = target.Id;
        int mid = 0;
        float launchT = -1, ignitionT = -1, dropRelSpeed = -1, maxSpeed = 0;
        float hpStart = target.Runtime.Modules.Values.Sum(m => m.Hp);
        for (int i = 0; i < Mathf.CeilToInt(14.0f * Hz); i++)
        {
            float tNow = i * Dt;
            gun.AimPoint = target.Pos;
            // Secondary fire is held only until a missile of this ship shows up, so exactly one
            // missile is tracked.
            Hold(g, mid == 0 ? PilotFlags.FireSecondary : PilotFlags.None);
            target.State.LinearVelocity = ShipGeometry.N(new Vector3(-55, 0, 0));                  // crossing the nose at ~55 m/s
            target.State.AngularVelocity = System.Numerics.Vector3.Zero;
            sim.Step();
            if (mid == 0)
            {
                // Mid becomes nonzero only once a missile owned by this ship appears, which ends
                // the launch phase.
                var p0 = sim.Projectiles.FirstOrDefault(p => p.Kind == ProjectileKind.Missile && p.Owner == g.Id);
                if (p0 != null) { mid = p0.Id; launchT = tNow; }
            }
            if (mid != 0)
            {
                var p = sim.Projectiles.FirstOrDefault(q => q.Id == mid);
                var fs = sim.MissileState(mid);
                // Tracking stops when the missile or its flight state is gone, as after a hit or
                // expiry.
                if (p == null || fs == null) break;
                float age = tNow - launchT;
                // Reads the velocity relative to the ship a few ticks after launch, inside a
                // 0.15–0.22 s age window. The last reading in the window is kept.
                if (age > 0.15f && age < 0.22f) { cross = p.Vel - g.Vel; dropRelSpeed = cross.Length(); }  // velocity right after the drop
                // Ignition time is the age at the first tick whose phase is no longer Dropped.
                if (ignitionT < 0 && fs.Value.Phase != MissilePhase.Dropped) ignitionT = age;
                maxSpeed = Mathf.Max(maxSpeed, p.Vel.Length());
            }
        }
        float hpEnd = sim.Ships.ContainsKey(target.Id) ? target.Runtime.Modules.Values.Sum(m => m.Hp) : 0;
        // A hit means the target lost health or was removed, in which case its health counts as 0.
        bool hit = mid != 0 && hpEnd < hpStart;

        // --- dumb fire: flies straight and self-destructs at the end of its life ---
        var sim2 = BalanceScenarios.SoloSim("derelict_salvage", 0.2f, solar: 25, naturalNpcs: false);
        var g2 = Ship(sim2, "starter_gunship_bastion", new Vector3(0, 8000, 0), extraModule: "missile_launcher");
        sim2.Gun(g2).HasAim = true;
        // No lock target and missile mode not set, so the launch is dumb fire.
        g2.LockTarget = 0;                                       // dumb fire: nothing held
        int did = 0;
        float maxOff = 0, flightSpan = -1, cap = 0;
        // Fixed nose direction. Hold keeps the ship from turning, so it stays the reference for
        // the whole flight.
        var flightDir = g2.Basis * Vector3.Forward;
        for (int i = 0; i < Mathf.CeilToInt(12.0f * Hz); i++)
        {
            Hold(g2, did == 0 ? PilotFlags.FireSecondary : PilotFlags.None);
            sim2.Step();
            // Before a missile is known, any missile is taken. Only this ship is in the sim.
            var p = did == 0 ? sim2.Projectiles.FirstOrDefault(q => q.Kind == ProjectileKind.Missile)
                             : sim2.Projectiles.FirstOrDefault(q => q.Id == did);
            // Life is the time from the launch tick to the first tick on which the missile is
            // gone. LaunchT is reused from the guided run and overwritten here.
            if (did == 0 && p != null)
            {
                did = p.Id;
                launchT = i * Dt;
                // the rack that fired, matched by the projectile's damage
                var rack = g2.Weapons.Where(w => w.Def.Guidance == WeaponGuidance.RadarMissile)
                              .OrderBy(w => Mathf.Abs(w.Def.Damage - p.Damage)).FirstOrDefault();
                cap = rack == null ? 0 : MissileFlight.Life(rack.Def);
            }
            else if (did != 0 && p == null && flightSpan < 0) flightSpan = i * Dt - launchT;
            if (p != null)
            {
                var fs = sim2.MissileState(p.Id);
                // Only the cruise phase is checked, so the drop does not count as drift off the
                // nose.
                if (fs?.Phase == MissilePhase.Cruise)
                    maxOff = Mathf.Max(maxOff, Mathf.RadToDeg(p.Vel.AngleTo(flightDir)));
            }
        }
        // The missile must stay within 3° of the nose in cruise and end within 0.2 s of the rule
        // life. At least one self-destruct must also be counted.
        bool dumbOk = did != 0 && maxOff < 3.0f && Mathf.Abs(flightSpan - cap) < 0.2f && sim2.MissilesSelfDestructed >= 1;

        // The drop must leave the missile under 20 m/s relative to the ship. Ignition must come
        // 0.25–0.4 s after launch and the missile must pass 380 m/s.
        t.Report("gun.missile_flight",
            mid != 0 && dropRelSpeed >= 0 && dropRelSpeed < 20
            && ignitionT > 0.25f && ignitionT < 0.4f && maxSpeed > 380
            && hit
            && dumbOk,
            $"launch: drop rel. speed {dropRelSpeed:0.0} m/s, ignition after {ignitionT:0.00} s, cruise {maxSpeed:0} m/s; " +
            $"guided on a crossing dart: hit={hit} (hp {hpStart:0} → {hpEnd:0}, proximity {sim.MissileProximityHits}, " +
            $"lost tracks {sim.MissilesLostTrack}); " +
            $"dumb fire: {maxOff:0.0}° off the nose, life {flightSpan:0.00} s (rule {cap:0.00}), self-destructs {sim2.MissilesSelfDestructed}");
    }

    /// <summary>
    /// Checks that the player's locking byte clears as soon as the NPC holding the lock is
    /// destroyed. It must read 0 on the same tick and on the next one. The loop runs until the
    /// NPC's gun reports a full lock, for up to 30 s, ORing the locking byte of every tick into
    /// cueBits.
    /// </summary>
    private static void LockWarningClears(TestRunner t)
    {
        var sim = BalanceScenarios.SoloSim("derelict_salvage", 1.0f, solar: 25, naturalNpcs: false);
        var player = Ship(sim, "starter_gunship_bastion", new Vector3(0, 9000, 0));
        var npc = sim.SpawnNpc(new NpcSpawn(9302, "free_corsairs", "patrol", player.Pos + new Vector3(0, 0, -1100)));
        // Run until the NPC holds a full lock on the player, collecting the locking byte on the way.
        int cueBits = 0;
        for (int i = 0; i < Mathf.CeilToInt(30.0f * Hz) && npc != null && sim.Ships.ContainsKey(npc.Id); i++)
        {
            Hold(player, PilotFlags.None);
            sim.Step();
            cueBits |= sim.LockingByte(player);
            if (sim.Gun(npc).Locked) break;
        }
        // The accumulated bits must have shown the top bit (0x80) and a value of at least 1 in the
        // low seven bits.
        bool locked = npc != null && (cueBits & 0x80) != 0 && (cueBits & 0x7F) >= 1;

        if (npc != null && sim.Ships.ContainsKey(npc.Id)) sim.DestroyShip(npc, null);
        byte after = sim.LockingByte(player);                           // same tick: cleared with the locker
        Hold(player, PilotFlags.None);
        // One more tick confirms the byte stays cleared after a normal Step.
        sim.Step();
        byte later = sim.LockingByte(player);

        t.Report("gun.lock_warning",
            npc != null && locked && after == 0 && later == 0,
            $"npc {npc?.Name}: locking byte while locking 0x{cueBits:X2} (full lock bit {locked}); " +
            $"right after its destruction {after}, next tick {later}");
    }

    // ------------------------------------------------------- client-side cue

    /// <summary>
    /// The HUD client's tone rule: a seek tone while our seeker works with missiles aboard, a solid tone
    /// once locked, a warning that speeds up with the threat, one all-clear when it ends, and silence when
    /// not seated or on a stale feed.
    /// </summary>
    private static void LockTonesScenario(TestRunner t)
    {
        // One logic instance is shared by every phase below. Its state carries from phase to
        // phase, so the phases must run in this order.
        var tones = new LockToneLogic();
        var reasons = new List<string>();
        // Drives the cue rule for a number of seconds at the tick, counting cues of a kind.
        static int Run(float seconds, LockToneInput i, string cue, ref LockToneLogic tones)
        {
            // Steps the logic every Dt until the seconds have passed; 4 s is about 240 steps. It
            // adds up the cues of the given name after each step, or all cues when the name is
            // null. It takes the logic by ref so its state carries into the caller.
            int n = 0;
            for (float tNow = 0f; tNow < seconds; tNow += Dt)
            {
                tones.Step(in i, Dt);
                n += tones.Cues.Count(c => cue == null || c.Item1 == cue);
            }
            return n;
        }
        // Baseline input with no lock, no threats and no incoming missiles; nearest incoming is at
        // infinity. Each case below changes only a few fields from it.
        var lockInput = new LockToneInput(true, true, 2, 0, 0, 0, 0f, 0, false, 0, float.PositiveInfinity);
        // Every cue source is active at once, so silence in the next two checks can only come from
        // the Seated or Fresh flag.
        var busy = lockInput with { Marked = 5, LockTarget = 5, LockState = 1, LockProgress = 0.5f,
            LockingMe = 1, LockedOnMe = true, Incoming = 2, NearestIncoming = 400f };

        // 0) everything active, but not seated or on a stale feed: silence.
        if (Run(4.0f, busy with { Seated = false }, null, ref tones) != 0
            || tones.SeekLoop || tones.LockedLoop || tones.WarningActive)
            reasons.Add("tone while not seated");
        // On a stale feed, only the seek loop and the warning are checked for silence.
        if (Run(4.0f, busy with { Fresh = false }, null, ref tones) != 0
            || tones.SeekLoop || tones.WarningActive)
            reasons.Add("tone with a stale feed");

        // 1) our own lock: a seek tone while locking with missiles aboard, then the solid tone while the
        //    lock holds, with no seek tone while locked.
        var seeking = lockInput with { Marked = 5, LockTarget = 5, LockState = 1, LockProgress = 0.3f };
        // Half a second at 0.3 lock progress with missiles aboard should start the seek loop
        // alone.
        Run(0.5f, seeking, null, ref tones);                        // seeking
        bool seek1 = tones.SeekLoop && !tones.LockedLoop;
        // With missiles at 0, the seek loop must drop.
        Run(0.5f, seeking with { Missiles = 0 }, null, ref tones);  // out of missiles
        bool unarmed = !tones.SeekLoop;
        // With the mark dropped, the seek loop must also stop.
        Run(0.2f, seeking with { Marked = 0 }, null, ref tones);    // mark dropped
        bool noTarget = !tones.SeekLoop;
        // Seeking resumes before the lock completes in the next step.
        Run(1.6f, seeking, null, ref tones);                        // back to seeking
        var locked = seeking with { LockState = 2, LockProgress = 1 };
        Run(0.3f, locked, null, ref tones);                         // solid tone
        // The locked tone starts above −10 dB and must fall below −12 dB after 2 more seconds on
        // target.
        bool locked1 = tones.LockedLoop && !tones.SeekLoop && tones.LockedDb > -10f;
        Run(2.0f, locked, null, ref tones);
        bool locked3 = tones.LockedLoop && tones.LockedDb < -12f;   // quiets with time on target
        // A launch while held pauses the tone until the seeker reacquires.
        Run(0.1f, locked with { Missiles = 1 }, null, ref tones);
        // The missile count falls from 2 to 1 while locked, and the logic treats that as a launch.
        // The locked loop must be off within 0.1 s and back within a further 1.6 s.
        bool paused = !tones.LockedLoop;
        Run(1.6f, locked with { Missiles = 1 }, null, ref tones);
        bool resumed = tones.LockedLoop;
        // LockState 3 must give exactly one ui_deny cue within 0.1 s, with both loops off.
        int lost = Run(0.1f, locked with { Missiles = 1, LockState = 3 }, "ui_deny", ref tones);
        bool onThisAttempt = !tones.LockedLoop && !tones.SeekLoop && lost == 1;
        if (!(seek1 && unarmed && noTarget && locked1 && locked3 && paused && resumed && onThisAttempt))
            reasons.Add($"own lock seek={seek1} noMsl={unarmed} noTgt={noTarget} locked={locked1} " +
                        $"quieter={locked3} paused={paused} resumed={resumed} lost={onThisAttempt}");

        // 2) threats: beeps while an NPC locks, faster once it has locked, faster still as an incoming
        //    missile closes; one all-clear when it ends, then silence.
        int slow = Run(4.0f, lockInput with { LockingMe = 1 }, "missile_lock_acquired", ref tones);
        // Beep rates are compared from phase to phase. Slow must be 3–5 per 4 s, and fast above
        // slow. Far must be at least half of fast (integer division), and near must be more than
        // three times far.
        int fast = Run(4.0f, lockInput with { LockingMe = 1, LockedOnMe = true }, "missile_lock_acquired", ref tones);
        int far = Run(2.0f, lockInput with { LockingMe = 1, LockedOnMe = true, Incoming = 1, NearestIncoming = 3000f }, "missile_lock_acquired", ref tones);
        int near = Run(2.0f, lockInput with { LockingMe = 1, LockedOnMe = true, Incoming = 1, NearestIncoming = 200f }, "missile_lock_acquired", ref tones);
        // Going back to the baseline input must give exactly one alarm_end, then no cue of any
        // kind in the next 10 s.
        int clear = Run(0.1f, lockInput, "alarm_end", ref tones);                  // the lock ends
        int after = Run(10.0f, lockInput, null, ref tones);                        // quiet after that
        if (slow is < 3 or > 5 || fast <= slow || far < fast / 2 || near <= far * 3
            || clear != 1 || after != 0 || tones.WarningActive)
            reasons.Add($"warning slow={slow} fast={fast} far={far} near={near} clear={clear} after={after}");

        // Passes only when every phase's check held. Otherwise the text joins each failed phase's
        // readings.
        t.Report("gun.lock_tones", reasons.Count == 0,
            reasons.Count == 0
                ? $"seeking only while locking with missiles, solid locked tone (pauses after a launch), " +
                  $"threat beeps {slow}/4 s locking → {fast}/4 s locked → {near}/2 s missile close, " +
                  $"one all-clear, then {after} cues in 10 s; silent when not seated / stale"
                : string.Join("; ", reasons));
    }

    // ------------------------------------------------------------ harness ---

    /// <summary>Spawn a solo ship from a bundled blueprint, optionally adding one adjacent module.</summary>
    private static SimShip Ship(RaidSim sim, string bpId, Vector3 pos, bool pilot = true, string? extraModule = null)
    {
        // The bundled blueprint is cloned, so adding a module changes only this ship's copy.
        var bp = GameData.Content.Blueprints[bpId].Blueprint.Clone();
        if (extraModule != null) AddAdjacent(bp, extraModule);
        // Every ship starts with the identity orientation, so its nose matches the world forward
        // until a scenario turns it.
        var s = sim.CreateShip(bp, null, pos, Quaternion.Identity);
        s.Pilot = pilot ? Ace : null;
        s.ProtectedUntil = 0;                                               // out of the start protection
        // Ammo stock for the guns and missiles in these scenarios. The six missiles are more than
        // any launch sequence here fires.
        s.Ammo["ammo_autocannon"] = 5000;
        s.Ammo["ammo_heavy_shell"] = 500;
        s.Ammo["missile_standard"] = 6;
        return s;
    }

    /// <summary>
    /// Places the module two units from an existing module along each direction in turn. It tries
    /// each trial on a clone that is checked by ShipValidator, and keeps the first placement that
    /// neither overlaps nor disconnects. Modules are listed with ToList first because bp gains a
    /// module. If no placement passes, bp is left unchanged and nothing reports it.
    /// </summary>
    private static void AddAdjacent(Blueprint bp, string moduleId)
    {
        foreach (var m in bp.Modules.ToList())
            foreach (var dir in Directions.All)
            {
                var trial = bp.Clone();
                trial.Add(moduleId, m.Position + Directions.ToInt3(dir) * 2, 0);
                var report = ShipValidator.Validate(trial, GameData.Modules);
                if (!report.Has("overlap") && !report.Has("disconnected"))
                {
                    bp.Add(moduleId, m.Position + Directions.ToInt3(dir) * 2, 0);
                    return;
                }
            }
    }

    /// <summary>
    /// Called before every Step so each tick starts with the ship at rest, cool and on a full
    /// battery. Heat or power can then never stop a weapon, and positions and aim geometry stay as
    /// set up.
    /// </summary>
    private static void Hold(SimShip s, PilotFlags flags)
    {
        s.State.LinearVelocity = System.Numerics.Vector3.Zero;
        s.State.AngularVelocity = System.Numerics.Vector3.Zero;
        s.Power.Heat = 0; s.Power.Overheated = false;
        s.Power.BatteryCharge = s.Runtime.Stats.BatteryCapacity;
        s.Input.Flags = flags;
        s.InputPrimed = false;
    }
}
