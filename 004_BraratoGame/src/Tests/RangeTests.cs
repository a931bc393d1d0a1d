/*
 * Checks the gunnery range in RaidSim, first headlessly and then over a real transport. Run calls
 * five synchronous checks, and each one builds its own sim through NewRange. Each check drives
 * that sim with fixed 1/60 s Step calls, or writes ship state directly, then reports one pass/fail
 * line with a summary through TestRunner.Report. The last check, Join, binds a ServerTransport,
 * connects a RaidClient and passes the live connection and a sim-stepping wait callback to
 * TargetHologramTests. The checks share nothing but the fixed pilot and ship ids.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brarato.Core.Contracts;
using Brarato.Core.Security;
using Brarato.Core.Ships;
using Brarato.Game.Client.Range;
using Brarato.Game.Client.Raid;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Brarato.Game.Sim;

namespace Brarato.Game.Tests;

/// <summary>
/// The gunnery range: layout, gunnery through the ordinary hit path, no-loss after repeated
/// massive hits and module restores, a turreted dummy actually using its turret, and the
/// respawn/reset. Headless, against RaidSim directly; the join test then connects a client
/// over the transport.
/// </summary>
public static class RangeTests
{
    /// <summary>
    /// Fixed ids let ShipByShipId find the player's ship in every fresh sim, and Join puts Pilot
    /// into its token claims.
    /// </summary>
    static readonly Guid Pilot = Guid.Parse("cccccccc-0000-0000-0000-000000000001");
    static readonly Guid ShipId = Guid.Parse("cccccccc-0000-0000-0000-00000000000a");

    static RaidSim NewRange(string bpId = "starter_gunship_bastion",
        ServerTransport tr = null, string secret = "range-test")
    {
        // The blueprint is cloned so renaming it leaves the shared content entry untouched.
        var bp = Brarato.Game.Common.GameData.Content.Blueprints[bpId].Blueprint.Clone();
        bp.Name = "Range test design (unbuilt)";
        var m = TestRange.PracticeManifest(bp, Pilot, "Ranger", ShipId);
        // The secret string becomes the raid's key bytes; Join signs its token with the same
        // string it passes here.
        return new RaidSim(m, System.Text.Encoding.UTF8.GetBytes(secret), tr);
    }

    /// <summary>Run the sim for a few seconds, optionally doing something before each tick.</summary>
    static void Run(RaidSim sim, float seconds, Action perTick = null)
    {
        // Seconds become fixed 60 Hz steps: 12 s gives 720 steps and 2 s gives 120; the loop also
        // stops early once the sim has ended.
        int steps = Mathf.CeilToInt(seconds / (1f / 60f));
        for (int i = 0; i < steps && !sim.Ended; i++)
        {
            // The callback runs before each Step so its overrides apply to that tick.
            perTick?.Invoke();
            sim.Step();
        }
    }

    /// <summary>
    /// Join runs last because it is the only async check and the only one that binds a network
    /// port.
    /// </summary>
    public static async Task Run(TestRunner t)
    {
        Layout(t);
        Shooting(t);
        NoLoss(t);
        Turret(t);
        RespawnReset(t);
        await Join(t);
    }

    // ---------------------------------------------------------------------

    static void Layout(TestRunner t)
    {
        var sim = NewRange();
        var me = sim.ShipByShipId(ShipId);

        // adv projects each hulk's offset from our ship onto RangeOut, so the check expects hulks
        // about 500, 1000 and 2000 m down the lane, each within 30 m.
        var hulks = sim.RangeTargets.Where(x => x.Kind == "hulk").Select(x => sim.Ships[x.Id]).ToList();
        var adv = hulks.Select(h => (h.Pos - me.Pos).Dot(sim.RangeOut)).ToArray();
        bool hulksOk = adv.Length == 3
            && MathF.Abs(adv[0] - 500f) < 30f && MathF.Abs(adv[1] - 1000f) < 30f && MathF.Abs(adv[2] - 2000f) < 30f;
        bool noBrains = sim.Ships.Values.All(s => s.Brain == null);
        bool noLoot = sim.Containers.Count == 0 && sim.Mines.Count == 0;

        // The rocks sit off the lane: nearest surface distance from the lane segment stays well
        // outside any shot path.
        var o = sim.RangeOrigin; var outer = sim.RangeOrigin + sim.RangeOut * 2400f;
        // The segment runs 2400 m from the origin, past the 2000 m hulk; with no asteroids,
        // DefaultIfEmpty gives 1e9, which passes the 500 m test.
        float minSurf = sim.World.Asteroids.Select(r => RaidWorldLayout.SegDist(r.Pos, o, outer) - r.Radius).DefaultIfEmpty(1e9f).Min();

        // Our nose must point down range to within 0.01 radians.
        bool facing = (me.Basis * Vector3.Forward).AngleTo(sim.RangeOut) < 0.01f;
        int kinds = sim.RangeTargets.Select(x => x.Kind).Distinct().Count();

        // Four distinct target kinds are required, and every target id must be non-zero, since
        // RespawnReset shows a zero id means a dummy is waiting to respawn.
        t.Report("range.layout", hulksOk && noBrains && noLoot && minSurf > 500f && facing
            && kinds == 4 && sim.RangeTargets.All(x => x.Id != 0) && sim.Practice,
            $"hulks at {string.Join(" / ", adv.Select(x => x.ToString("0")))} m down range; "
            + $"{sim.RangeTargets.Count} dummies ({kinds} kinds); NPC brains {sim.Ships.Values.Count(s => s.Brain != null)}, "
            + $"containers {sim.Containers.Count}, mines {sim.Mines.Count}; nearest rock {minSurf:0} m from the lane; facing down range={facing}");
    }

    static void Shooting(TestRunner t)
    {
        var sim = NewRange();
        var me = sim.ShipByShipId(ShipId);
        var hulk = sim.Ships[sim.RangeTargets.First(x => x.Kind == "hulk").Id];
        // The first non-utility gun that uses an ammo item sets the ammo type; the report expects
        // at least 900 rounds left after 12 s of fire.
        string ammo = me.Weapons.First(w => w.Def.AmmoItemId != null && !w.Utility).Def.AmmoItemId;
        var stats = new RangeStats();
        int hitsSeen = 0;
        // The baseline means only shots fired in this run are counted.
        long shots0 = me.ShotsFired;

        Run(sim, 12f, () =>
        {
            // Aim straight at the target and fire every tick, with heat cleared so the guns
            // never lock out.
            var gun = sim.Gun(me);
            gun.HasAim = true;
            gun.AimPoint = hulk.Pos;
            me.GunnerAim = (hulk.Pos - me.Pos).Normalized();
            me.GunnerFire = true;
            // Heat and the overheat flag are reset every tick, so the guns keep firing for the
            // whole 12 s.
            me.Power.Heat = 0f;
            me.Power.Overheated = false;
        });

        // Only entries still held in RecentHitResults are counted, which is why the report calls
        // them the last hit results.
        foreach (var h in sim.RecentHitResults.Where(h => h.Shooter == me.Id))
        {
            stats.Add(h, sim.RangeTargets.FirstOrDefault(x => x.Id == h.Target)?.Label);
            hitsSeen++;
        }
        stats.Shots = me.ShotsFired - shots0;
        int ammoLeft = me.Ammo.GetValueOrDefault(ammo);

        t.Report("range.shooting",
            stats.Shots > 20 && hitsSeen > 3
            && sim.ArmorPenetrations + sim.ArmorRicochets + sim.ArmorShatters + sim.ArmorShieldHits > 3
            && ammoLeft >= 900,
            $"{stats.Shots} shots, last {hitsSeen} hit results on the 500 m hulk: pen {stats.Penetrations} rico {stats.Ricochets} shatter {stats.Shatters} shield {stats.ShieldHits}, dmg {stats.Damage:0}; "
            + $"sim totals pen {sim.ArmorPenetrations} rico {sim.ArmorRicochets} shatter {sim.ArmorShatters}; "
            + $"{ammo} left {ammoLeft} (infinite)");
    }

    static void NoLoss(TestRunner t)
    {
        // The dart is used here, and every one of its modules takes a 50000 AntiShield hit in each
        // of six rounds.
        var sim = NewRange("starter_fighter_dart");
        var me = sim.ShipByShipId(ShipId);
        int modCount = me.Runtime.Modules.Count;
        // Hit hard and repeatedly: every module shattered several times over.
        for (int round = 0; round < 6; round++)
            foreach (int m in me.Runtime.Modules.Keys.ToList())
                sim.ApplyHit(me, m, damage: 50000f, DamageType.AntiShield, null, me.Pos);

        // The ship must still exist with the same module count, its core intact and its pilot
        // station present.
        bool alive = sim.Ships.ContainsKey(me.Id)
            && me.Runtime.Modules.Count == modCount            // nothing lost, ever
            && !me.Runtime.CoreLost && me.Runtime.HasPilotStation;
        // Every module must end at 45% of its max HP or more, and RangeRestores must be above
        // zero.
        float minRatio = me.Runtime.Modules.Values.Min(m => m.Hp / m.MaxHp);

        // Finishing a range run must produce a practice result.
        sim.Finish("range test");

        // Finish must leave a practice result, and no ship may count as destroyed.
        t.Report("range.no_loss",
            alive && sim.RangeRestores > 0 && minRatio >= 0.45f
            && sim.Result?.Practice == true && sim.ShipsDestroyed == 0,
            $"{6 * modCount} hits of 50000 on a dart ({modCount} modules): alive={alive}, modules {me.Runtime.Modules.Count}/{modCount}, "
            + $"lowest module {minRatio:P0}, restores {sim.RangeRestores}; result Practice={sim.Result?.Practice} (API refuses it)");
    }

    static void Turret(TestRunner t)
    {
        var sim = NewRange();
        var me = sim.ShipByShipId(ShipId);
        var turret = sim.RangeTargets.First(x => x.Kind == "turret");
        // Hold us 700 m from the turret, on the side facing the range origin, and keep us there.
        var spot = sim.Ships[turret.Id].Pos + (sim.RangeOrigin - sim.Ships[turret.Id].Pos).Normalized() * 700f;
        // Hold pins the ship 700 m from the turret on the origin side and zeroes its velocities
        // each tick, then marks the transform for refresh after State is written directly.
        void Hold()
        {
            me.State.Position = ShipGeometry.N(spot);
            me.State.LinearVelocity = System.Numerics.Vector3.Zero;
            me.State.AngularVelocity = System.Numerics.Vector3.Zero;
            me.InvalidateXform();
        }
        // With turret fire off for 6 s, no hit on us may appear, which gives a baseline for the 20
        // s active phase.
        sim.RangeTurretFire = false;
        Run(sim, 6f, Hold);
        int hitsPassive = sim.RecentHitResults.Count(h => h.Target == me.Id);
        sim.RangeTurretFire = true;
        long shots0 = sim.Ships[turret.Id].ShotsFired;
        Run(sim, 20f, Hold);
        long turretShots = sim.Ships[turret.Id].ShotsFired - shots0;
        int hitsActive = sim.RecentHitResults.Count(h => h.Target == me.Id);
        bool stillAlive = sim.Ships.ContainsKey(me.Id);

        t.Report("range.turret",
            hitsPassive == 0 && turretShots > 5 && hitsActive > 0 && stillAlive,
            $"turret off: {hitsPassive} hits on us in 6 s; on: {turretShots} shots, "
            + $"{hitsActive} of the last hit results on us, ship alive={stillAlive}, restores {sim.RangeRestores}");
    }

    static void RespawnReset(TestRunner t)
    {
        var sim = NewRange();
        var me = sim.ShipByShipId(ShipId);

        // The mover walks its track; measure how far and how fast over 2 s.
        var mover = sim.RangeTargets.First(x => x.Kind == "mover");
        var pos0 = sim.Ships[mover.Id].Pos;
        // Kill the hulk: it should come back on its own after the respawn timer.
        var hulk = sim.RangeTargets.First(x => x.Kind == "hulk");
        int hulkId = hulk.Id;
        var h = sim.Ships[hulkId];
        // The hulk takes up to 400 hits of 5000 on its first module, with our ship as shooter, and
        // the loop stops once the hulk is removed.
        for (int i = 0; i < 400 && sim.Ships.ContainsKey(hulkId); i++)
            sim.ApplyHit(h, h.Runtime.Modules.Keys.First(), damage: 5000f, DamageType.AntiShield, me, h.Pos);
        bool hulkGone = !sim.Ships.ContainsKey(hulkId);
        // After 2 s, which is 120 steps, the mover must have walked 60 to 120 m at 40 to 50 m/s;
        // at 45 m/s that is 90 m.
        Run(sim, 2.0f);                              // mover walks; hulk not back yet
        float walked = sim.Ships.TryGetValue(mover.Id, out var ms) ? ms.Pos.DistanceTo(pos0) : -1f;
        float speed = ms?.Vel.Length() ?? -1f;
        // hulk is the range-target entry, not the ship, so its Id reads 0 while the respawn timer
        // runs.
        bool hulkWaiting = hulk.Id == 0;             // id cleared while the respawn timer runs
        Run(sim, 8f);
        // A respawned hulk gets a new ship id, different from the destroyed one.
        bool hulkBack = hulk.Id != 0 && hulk.Id != hulkId && sim.Ships.ContainsKey(hulk.Id);

        // Put the ship somewhere else entirely and reset: back on the line.
        me.State.Position = ShipGeometry.N(me.Pos + new Vector3(800f, 0f, 0f));
        me.InvalidateXform();
        // The ship is moved 800 m off the line first, so the reset must bring it within 1 m of
        // RangeOrigin, and no loot containers may remain.
        sim.RangeReset();
        bool atStart = me.Pos.DistanceTo(sim.RangeOrigin) < 1.0f;

        t.Report("range.respawn_reset",
            hulkGone && hulkWaiting && hulkBack && walked > 60f && walked < 120f && speed > 40f && speed < 50f
            && atStart && sim.Containers.Count == 0,
            $"hulk destroyed={hulkGone}, waiting={hulkWaiting}, back after {8f:0} s={hulkBack}; "
            + $"mover moved {walked:0} m in 2 s at {speed:0} m/s; reset → on the line={atStart}; loot containers {sim.Containers.Count}");
    }

    static async Task Join(TestRunner t)
    {
        const double tick = 1f / 60f;
        // The port comes from the command line, 8300 by default; a bind failure reports a failed
        // check and returns.
        int port = Args.GetInt("--range-test-port", 8300);
        var tr = new ServerTransport();
        if (tr.Start(port, 4) != Error.Ok)
        {
            t.Report("range.join", false, $"cannot bind {port}");
            return;
        }
        var sim = NewRange(tr: tr, secret: "range-join-secret");
        var c = new RaidClient();
        // The token expires 600 s ahead and carries a fresh nonce.
        c.Connect("127.0.0.1", port, JoinToken.Create(new JoinClaims(
            sim.Manifest.RaidId, Pilot, Exp: DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600,
            Nonce: JoinToken.NewNonce()), "range-join-secret"));

        double acc = 0; ulong last = Time.GetTicksUsec(); double elapsed = 0;
        // The wait ends after 6 s, or once the client is welcomed, has its own ship id and sees at
        // least as many ships as there are dummies.
        while (elapsed < 6.0 && (!c.Welcomed || c.MyShip == 0 || c.Ships.Count < sim.RangeTargets.Count))
        {
            await t.Frame(); ulong now = Time.GetTicksUsec();
            // Real frame time is added to an accumulator that is spent in fixed 1/60 s steps; a 40
            // ms frame gives two steps and carries about 6.7 ms.
            double dt = (now - last) / 1e6; last = now; elapsed += dt; acc += dt;
            while (acc >= tick) { acc -= tick; sim.Step(); }
            c.Poll(dt);
        }
        // The client's ship id must equal the server-side id for our ship.
        bool ok = c.Welcomed && c.MyShip == sim.ShipByShipId(ShipId)?.Id && c.Ships.Count >= sim.RangeTargets.Count;
        t.Report("range.join", ok,
            $"welcomed={c.Welcomed} in {elapsed:0.0} s, my ship {c.MyShip}, ships seen {c.Ships.Count} (dummies {sim.RangeTargets.Count}), raid type {c.RaidType}");

        // Target hologram checks over the same connection, stepping the sim while they wait.
        if (ok)
            await TargetHologramTests.Run(t, c, sim, async (seconds, until) =>
            {
                // The callback reuses the outer last and acc, so timing carries on from the join
                // loop without a jump.
                double el = 0;
                while (el < seconds && !(until?.Invoke() ?? false))
                {
                    await t.Frame(); ulong now = Time.GetTicksUsec();
                    double dt = (now - last) / 1e6; last = now; el += dt; acc += dt;
                    while (acc >= tick) { acc -= tick; sim.Step(); }
                    c.Poll(dt);
                }
            });

        c.Close();
        // A few more frames of transport polling after the client closes let the disconnect go
        // through before the transport is closed.
        for (int i = 0; i < 5; i++) { await t.Frame(); tr.Poll(sim); }
        tr.Close();
    }
}
