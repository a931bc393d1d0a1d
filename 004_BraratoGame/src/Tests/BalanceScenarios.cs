/*
 * Builds headless raid simulations around one starter Dart and runs five balance scenarios on
 * them, each sending a single pass/fail line with its measured numbers to a TestRunner. SoloSim is
 * the shared factory: it builds a manifest, constructs RaidSim, and by default moves every NPC far
 * from the test area. Scenarios advance time by calling Step ceil(seconds / ShipGeometry.StepDt)
 * times, or call ApplyHit directly, then compare the results against tolerances. After any direct
 * edit to a ship's state, InvalidateXform is called. TierRank ranks a ship within its faction's
 * NPC blueprints by validated mass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core.Contracts;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Server;
using Brarato.Game.Sim;

namespace Brarato.Game.Tests;

/// <summary>
/// Headless feature scenario checks for the encounter-tuning pass.
/// </summary>
public static class BalanceScenarios
{
    /// <summary>
    /// Fixed ids let the Dart's owner, its crew and ShipByShipId lookups line up across every sim
    /// this class builds.
    /// </summary>
    static readonly Guid Pilot = Guid.Parse("bbbbbbbb-0000-0000-0000-000000000001");
    static readonly Guid DartId = Guid.Parse("bbbbbbbb-0000-0000-0000-00000000000d");

    /// <summary>SoloSim for <paramref name="solar"/> minutes, keeping the raid's own NPCs where they spawn when <paramref name="naturalNpcs"/>.</summary>
    public static RaidSim SoloSim(string raidType, float difficulty, int solar, bool naturalNpcs) => SoloSim(raidType, difficulty, minutes: solar, keepNpcs: naturalNpcs);

    /// <summary>A solo (or duo) sim in the derelict test system with the starter fight-up Dart plus (keepNpcs=false) the NPC ships
    /// parked far from the test geometry; <paramref name="players"/>-1 extra pilots join the manifest.</summary>
    public static RaidSim SoloSim(string raidType, float difficulty, int minutes = 25, bool keepNpcs = false, int players = 1)
    {
        var members = new List<ManifestPlayer> { new(Pilot, "Solo", null) };
        // Extra members get fresh Guids and no ship, so players=2 adds only a "Wing1" entry to the
        // manifest; SoloScaling relies on this to change the NPC budget.
        for (int i = 1; i < players; i++) members.Add(new(Guid.NewGuid(), $"Wing{i}", null));
        // The blueprint is cloned before use; the ship carries 4 jump fuel cells and 500
        // autocannon rounds, with Pilot at the pilot station.
        var dart = new ManifestShip(DartId, Pilot, "Dart",
            GameData.Content.Blueprints["starter_fighter_dart"].Blueprint.Clone(), new(),
            new() { new("jump_fuel_cell", 4, 1f) }, new() { new("ammo_autocannon", 500, 1f) }, new() { new CrewAssignment(Pilot, CrewStation.Pilot) });
        // The manifest uses seed 777, the given difficulty and the given minutes as raid length.
        var m = new RaidManifest(Guid.NewGuid(), raidType, 777, "local", members, new() { dart }, DateTimeOffset.UtcNow, minutes, difficulty, null, false);
        var sim = new RaidSim(m, System.Text.Encoding.UTF8.GetBytes("balance"), null);
        // Each NPC is parked at (60000, 0, 60000) plus 9000 per unit of its Id on every axis, e.g.
        // Id 3 lands at (87000, 27000, 87000), so parked ships stay apart from each other.
        if (!keepNpcs)
            foreach (var s in sim.Ships.Values.Where(s => s.IsNpc))
            { s.State.Position = ShipGeometry.N(new Vector3(60000, 0, 60000) + Vector3.One * s.Id * 9000); s.InvalidateXform(); }
        return sim;
    }

    /// <summary>
    /// Teleports a ship and zeroes both velocities so it does not drift off the test spot;
    /// InvalidateXform must follow the position write.
    /// </summary>
    static void Place(SimShip s, Vector3 pos)
    {
        s.State.Position = ShipGeometry.N(pos);
        s.State.LinearVelocity = default;
        s.State.AngularVelocity = default;
        s.InvalidateXform();
    }

    /// <summary>
    /// Total hull is the sum of every module's MaxHp; the extract reset budget is 3 % of it.
    /// </summary>
    static float MaxHp(SimShip s) => s.Runtime.Modules.Values.Sum(m => m.MaxHp);

    /// <summary>
    /// Each scenario builds its own sims, so a failing scenario does not change the state the
    /// others start from.
    /// </summary>
    public static void Run(TestRunner t)
    {
        ExtractChip(t);
        MissileBlast(t);
        LateWave(t);
        SoloScaling(t);
        UnmannedTurrets(t);
    }

    // ───────────────────────────────────────────────────────────────────── unmanned turrets

    internal static (long shots, int turrets, float rate) NpcBaseline(bool manned)
    {
        // Spawns a Bastion gunship 8000 units up with 5000 autocannon rounds. Only whether Gunner
        // is set differs between the manned and unmanned runs. The rate is read from the first
        // non-utility turret alone, and is 0 when there is none.
        var sim = SoloSim("derelict_salvage", 0.2f, keepNpcs: false);
        var ship = sim.CreateShip(GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint.Clone(),
            null, new Vector3(0, 8000, 0), Quaternion.Identity);
        ship.Ammo["ammo_autocannon"] = 5000;
        ship.Gunner = manned ? Pilot : null;
        ship.GunnerAim = ship.Basis * Vector3.Right;       // pin the manned gunner's aim for the whole run
        int turrets = ship.Weapons.Count(w => w.Turret && !w.Utility);
        float rate = ship.Weapons.Where(w => w.Turret && !w.Utility).Select(w => w.Def.FireRate).DefaultIfEmpty(0).First();
        // The shot counter is read only after this settling period, so shots fired while the sim
        // starts up are left out.
        for (int i = 0; i < Mathf.CeilToInt(2f / ShipGeometry.StepDt); i++) sim.Step();   // settle for 2 s
        long start = ship.ShotsFired;
        for (int i = 0; i < Mathf.CeilToInt(4f / ShipGeometry.StepDt); i++)              // the actual window — 4 s, heat kept at 0
        {
            ship.GunnerFire = true;
            // Fire is requested again and heat is cleared on every step, so overheating never
            // throttles the count.
            ship.Power.Heat = 0; ship.Power.Overheated = false;
            sim.Step();
        }
        return (ship.ShotsFired - start, turrets, rate);
    }

    static void UnmannedTurrets(TestRunner t)
    {
        var (unmanned, turrets, rate) = NpcBaseline(false);
        var (manned, _, _) = NpcBaseline(true);
        // Example: 4 turrets at 5/s give 80 expected manned and 40 unmanned, each allowed to miss
        // by 2 shots per turret (±8).
        float expected = turrets * rate * 4f;              // every turret firing at full rate for the whole window
        t.Report("scenario.unmanned_turret",
            turrets > 0 && Mathf.Abs(manned - expected) <= turrets * 2 && Mathf.Abs(unmanned - expected * 0.5f) <= turrets * 2,
            $"{turrets} turrets × {rate:0}/s for 4 s: manned {manned} shots (expected {expected:0}), unmanned {unmanned} (expected {expected * 0.5f:0})");
    }

    // ───────────────────────────────────────────────────────── extract-chip resistance (spec table)

    static void ExtractChip(TestRunner t)
    {
        var sim = SoloSim("derelict_salvage", difficulty: 0.2f, minutes: 25, keepNpcs: false);
        var dart = sim.ShipByShipId(DartId);
        var gate = sim.World.Gates[0];
        // Puts the Dart on the first gate with spawn protection off and the extract timer at 10 s,
        // so ApplyHit sees a ship already in the departure phase.
        Place(dart, gate.Pos);
        dart.ProtectedUntil = 0f;
        dart.GateId = gate.Id;
        dart.Extracting = true; dart.ExtractT = 10f;       // in the departure chip phase
        // Example: 1000 total max HP gives a budget of 30.
        float budget = 0.03f * MaxHp(dart);
        // Picks the module whose centre has the largest Z, breaking ties by the lowest slot; all
        // three chip hits go to this slot.
        int coreSlot = dart.Runtime.Modules.Values.OrderByDescending(m => m.Info.CenterMeters(2.5f).Z).ThenBy(m => m.Slot).First().Slot;

        // the 10 s phase: a chip hit knocks 10 → 8 s …
        sim.ApplyHit(dart, coreSlot, damage: 20f, type: DamageType.Thermal, from: null, hitPos: dart.Pos);
        bool chargingAfterFirst = dart.Extracting && Mathf.IsEqualApprox(dart.ExtractT, 8f, 0.01f);
        // …and a second same-second source is ignored (hits the same core-slot module so it's the same world position — 0.5 s gap)
        sim.ApplyHit(dart, coreSlot, damage: 20f, type: DamageType.Thermal, from: null, hitPos: dart.Pos);
        bool firstWins = dart.Extracting && Mathf.IsEqualApprox(dart.ExtractT, 8f, 0.01f);

        // the 8 s phase: another chip hit only knocks another 2 s off (after the 0.5 s gap)
        for (int i = 0; i < Mathf.CeilToInt(3 * 60 / 5f); i++) sim.Step();   // ~0.6 s of sim time
        float tBefore = dart.ExtractT;
        sim.ApplyHit(dart, coreSlot, damage: 20f, type: DamageType.Thermal, from: null, hitPos: dart.Pos);
        bool twoSec = dart.Extracting && Mathf.IsEqualApprox(dart.ExtractT, tBefore - 2f, 0.01f);

        // a hit on a non-core module damaging more than the 3 % budget resets the phase
        float dmgBefore = dart.ExtractDamage;
        // The module with the most current HP outside Runtime.CoreSlot is chosen, and it takes 1.2
        // times the budget as explosive damage.
        int mod = dart.Runtime.Modules.Values.Where(m => m.Slot != dart.Runtime.CoreSlot).OrderByDescending(m => m.Hp).First().Slot;
        sim.ApplyHit(dart, mod, damage: budget * 1.2f, type: DamageType.Explosive, from: null, hitPos: dart.Pos);
        // A reset must both stop extracting and zero the timer exactly.
        bool big = !dart.Extracting && dart.ExtractT == 0f;

        // The non-short-circuit & only combines booleans that have already been computed.
        t.Report("scenario.extract_chip",
            chargingAfterFirst & firstWins & twoSec & big,
            $"chip hit 10→8 s, charging={chargingAfterFirst}; second hit within 0.5 s ignored={firstWins}; after 0.6 s another −2 s={twoSec}; " +
            $"{dmgBefore:0} hull taken < reset budget {budget:0} (3 % of {MaxHp(dart):0}); big hit resets={big}");
    }

    // ──────────────────────────────────────────────────────── missile-blast split & fuse (spec table)

    static void MissileBlast(TestRunner t)
    {
        var content = GameData.Content;
        var rack = content.Weapons["missile_rack"];
        // worstSame is the most modules destroyed by one impact; worstSpread is the most modules
        // that lost HP in one impact.
        int worstSame = 0, worstSpread = 0, impactsRun = 0;
        bool killed = false;

        // a missile dropped from 400 m above every second module of the dart in turn —
        // impact damage splits per module, the blast falls off over 6 m
        int blueprintModuleCount = content.Blueprints["starter_fighter_dart"].Blueprint.Modules.Count;
        // Shots go to slots 0, 2, 4, … in sorted slot order, each in a fresh sim, so damage never
        // carries over from one impact to the next.
        for (int shot = 0; shot < blueprintModuleCount; shot += 2)
        {
            var sim = SoloSim("derelict_salvage", difficulty: 0.2f, minutes: 25, keepNpcs: false);
            var dart = sim.ShipByShipId(DartId);
            Place(dart, new Vector3(0, 6000, 0));
            dart.ProtectedUntil = 0f;
            // The modulo keeps the index in range if the runtime ship has fewer modules than the
            // blueprint lists.
            int slot = dart.Runtime.Modules.Keys.OrderBy(s => s).ElementAt(shot % dart.Runtime.Modules.Count);
            var where = dart.Xform * ShipGeometry.V(dart.Runtime.Modules[slot].Info.CenterMeters(2.5f));
            var hpBefore = dart.Runtime.SnapshotHp();
            int destroyedBefore = sim.ModulesDestroyed;
            // Falling 400 m at 450 m/s reaches the module in about 0.89 s, inside the 1.2 s
            // stepping budget. The missile has no owning ship.
            sim.Projectiles.Add(new SimProjectile
            {
                Id = sim.NewId(), Owner = -1, Pos = where + new Vector3(0, 400, 0), Vel = new Vector3(0, -450, 0),
                Damage = rack.Damage, Type = rack.DamageType, Life = 5f, Kind = 1, Blast = rack.BlastRadius,
            });
            // Stepping stops early once the projectile list is empty, meaning the missile has hit
            // something or expired.
            for (int i = 0; i < Mathf.CeilToInt(1.2f / ShipGeometry.StepDt) && sim.Projectiles.Count > 0; i++) sim.Step();
            impactsRun++;
            killed |= !sim.Ships.ContainsKey(dart.Id);
            worstSame = Math.Max(worstSame, sim.ModulesDestroyed - destroyedBefore);
            // If the Dart was removed, hpAfter is empty and GetValueOrDefault yields 0, so every
            // module counts as damaged.
            var hpAfter = sim.Ships.ContainsKey(dart.Id) ? dart.Runtime.SnapshotHp() : new();
            worstSpread = Math.Max(worstSpread, hpBefore.Count(kv => hpAfter.GetValueOrDefault(kv.Key) < kv.Value - 0.01f));
        }
        // Passes when no impact kills the Dart, no single blast destroys more than 3 modules, at
        // least one blast damages 2 or more modules, and the rack radius is exactly 6.
        t.Report("scenario.missile_blast",
            !killed && worstSame <= 3 && worstSpread >= 2 && rack.BlastRadius == 6f,
            $"{impactsRun} impacts of {rack.Damage:0} dmg / {rack.BlastRadius:0} m blast on the dart: killed={killed}, " +
            $"worst {worstSame} modules destroyed, up to {worstSpread} modules damaged by one blast");
    }

    // ────────────────────────────────────────────────────────────────────── late wave

    static void LateWave(TestRunner t)
    {
        var sim = SoloSim("convoy_ambush", difficulty: 0.5f, minutes: 1, keepNpcs: false);        // late wave at 0.6*60 = 36 s
        float at = sim.LateWaveAt;
        int npcsBefore = sim.Ships.Values.Count(s => s.IsNpc);
        bool noPreWave = true;
        // Runs until 1 s past the scheduled wave, or until the sim ends.
        for (int i = 0; i < Mathf.CeilToInt((at + 1f) / ShipGeometry.StepDt) && !sim.Ended; i++)
        {
            // Any spawn seen more than 0.5 s before the scheduled time fails the check.
            if (sim.Time < at - 0.5f && sim.LateWaveSpawned) noPreWave = false;
            sim.Step();
        }
        var hunters = sim.LateWaveIds.Where(sim.Ships.ContainsKey).Select(id => sim.Ships[id]).ToList();
        // Average distance from each surviving hunter to its nearest gate, or -1 when none
        // survive.
        float avgDist = hunters.Count == 0 ? -1 : hunters.Average(h => sim.World.Gates.Min(g => g.Pos.DistanceTo(h.Pos)));
        // All is true for an empty list; the hunters.Count >= 2 check in the report covers that
        // case.
        bool hunting = hunters.All(h => h.Brain.State != ShipBrain.StIdle);
        // At difficulty 0.2 no wave should be scheduled, which shows as LateWaveAt being +∞.
        bool noneOnSmallDifficulty = float.IsPositiveInfinity(SoloSim("convoy_ambush", 0.2f, 1, keepNpcs: false).LateWaveAt);
        t.Report("scenario.late_wave",
            noPreWave && sim.LateWaveSpawned && hunters.Count >= 2 && avgDist > 2000 && avgDist < 3000 && hunting && noneOnSmallDifficulty &&
            Mathf.IsEqualApprox(at, 0.6f * sim.MaxSeconds, 0.01f),
            $"wave at {at:0} s of {sim.MaxSeconds:0} s: {hunters.Count} hunters (NPCs before {npcsBefore}), avg {avgDist:0} m from the nearest gate, hunting={hunting}; difficulty 0.2 → no wave={noneOnSmallDifficulty}");
    }

    // ──────────────────────────────────────────────────────────── solo NPC scaling

    static void SoloScaling(TestRunner t)
    {
        // Same raid and difficulty with one versus two manifest members; the solo budget must be
        // strictly smaller in both NPC count and group size.
        var solo = SoloSim("swarm_nest", difficulty: 0.8f, minutes: 25, keepNpcs: false, players: 1);
        var duo = SoloSim("swarm_nest", difficulty: 0.8f, minutes: 25, keepNpcs: false, players: 2);
        t.Report("scenario.solo_scaling",
            solo.NpcProfileD.NpcCount < duo.NpcProfileD.NpcCount && solo.NpcProfileD.GroupSize < duo.NpcProfileD.GroupSize,
            $"swarm_nest 0.8: solo budget {solo.NpcProfileD.NpcCount} NPCs in groups of {solo.NpcProfileD.GroupSize}, duo {duo.NpcProfileD.NpcCount} in groups of {duo.NpcProfileD.GroupSize}");
    }

    /// <summary>Position of a ship in its faction's NPC blueprint order (0 = lightest, rising with mass); -1 if unknown.</summary>
    public static int TierRank(SimShip s)
    {
        var content = GameData.Content;
        // Returns -1 for a faction missing from content.
        if (!content.Factions.TryGetValue(s.Faction, out var f)) return -1;
        // Ids without a loaded blueprint are skipped, and the rest are sorted by the mass
        // ShipValidator computes for each.
        var order = f.NpcBlueprintIds.Where(content.Blueprints.ContainsKey).OrderBy(id => ShipValidator.Validate(content.Blueprints[id].Blueprint, content.Modules).Stats.Mass).ToList();
        // Matches by blueprint Name and takes the first match; returns -1 when no name matches.
        return order.FindIndex(id => content.Blueprints[id].Blueprint.Name == s.Blueprint.Name);
    }
}
