/*
 * Runs three hidden-base scenarios against a live RaidSim. Each scenario reports one pass/fail
 * result and a detail string to the TestRunner. Each builds its own one-player raid through Make,
 * moves ships with Place and advances time with Run at 60 steps per simulated second. LootReach
 * checks the server's TakeLoot outcome against the client's reach rule, which it decodes from the
 * bases packet. Sections wears a base down in stages, and Rivals spawns rival and owner NPCs to
 * see when nests and rivals trade fire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Contracts;
using Brarato.Core.Ships;
using Brarato.Core.World;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Brarato.Game.Client.Raid;
using Brarato.Game.Server;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>Hidden-base scenarios: loot reach as the server and the client see it, destructible sections and
/// conduits around an invulnerable core, and rival factions fighting over the base.</summary>
public static class BaseRivalScenarios
{
    /// <summary>
    /// Fixed id of the only manifest player; Make joins it and Sections and Rivals look up its
    /// party objective with it.
    /// </summary>
    static readonly Guid _pilot = Guid.Parse("baba0000-0000-0000-0000-000000000002");
    /// <summary>
    /// Fixed id of the player's ship, so Make can fetch the SimShip back with ShipByShipId.
    /// </summary>
    static readonly Guid _shipGuid = Guid.Parse("baba0000-0000-0000-0000-00000000000b");

    /// <summary>
    /// Each scenario builds its own RaidSim with a distinct seed, so none depends on the state
    /// another leaves behind.
    /// </summary>
    public static void Run(TestRunner t)
    {
        LootReach(t);
        Sections(t);
        Rivals(t);
    }

    // Build a one-player raid and park every AI-driven ship far away, so the scenarios are about the base alone.
    static (RaidSim sim, SimPlayer p, SimShip ship, SimBase lair) Make(string raid, int seed, string baseId)
    {
        // The manifest has one player crewing one ship as gunner, carrying two jump fuel cells and
        // nothing else.
        var sim = new RaidSim(new RaidManifest(Guid.NewGuid(), raid, seed, "local",
            new List<ManifestPlayer> { new(_pilot, "Raider") },
            new List<ManifestShip> { new(_shipGuid, _pilot, "Scrapper", GameData.Content.Blueprints["starter_prospector"].Blueprint.Clone(),
                new Dictionary<int, float>(),
                new List<ItemStack> { new("jump_fuel_cell", 2, 1f) }, new List<ItemStack>(),
                new List<CrewAssignment> { new(_pilot, CrewStation.Gunner) }) }, DateTimeOffset.UtcNow, 25),
            System.Text.Encoding.UTF8.GetBytes("bases2"));
        // Parked ships are offset by 400 m on every axis per ship, so they don't overlap; the
        // third lands at (60800, 800, 60800).
        int at = 0;
        foreach (var s in sim.Ships.Values.Where(s => s.Brain != null))
            Place(s, new Vector3(60000, 0, 60000) + Vector3.One * at++ * 400);
        // The player joins only after the AI ships are parked, so they start the raid already out
        // of the way.
        var p = sim.JoinLocal(_pilot);
        var ship = sim.ShipByShipId(_shipGuid);
        // The lair is null when the raid spawned no base with this id, and every caller checks for
        // that before going on.
        return (sim, p, ship, sim.BaseList.FirstOrDefault(x => x.Def.Id == baseId));
    }

    // Teleport a ship at rest and drop its cached transform.
    static void Place(SimShip s, Vector3 pos) { s.State.Position = ShipGeometry.N(pos); s.State.LinearVelocity = default; s.State.AngularVelocity = default; s.InvalidateXform(); }
    /// <summary>
    /// The step count is seconds divided by the 1/60 s tick, rounded up, so 1 s gives about 60
    /// steps; the loop stops early once the raid has ended.
    /// </summary>
    static void Run(RaidSim sim, float seconds) { for (int i = 0, n = Mathf.CeilToInt(seconds / (1f / 60f)); i < n && !sim.Ended; i++) sim.Step(); }

    // ---- Loot: the client maps crates to their base, and only a walker within reach takes from them.

    static void LootReach(TestRunner t)
    {
        // A failed lookup of the base or its hull still reports the check as failed, with a
        // reason.
        var (sim, p, ship, lair) = Make("convoy_ambush", 777, "pirate_hideout");
        if (lair == null || !sim.Ships.TryGetValue(lair.Hull, out var hull)) { t.Report("scenario.base_loot_reach", false, "no pirate_hideout"); return; }
        // The client's map comes off the bytes it reads, not off the lair directly.
        var cl = new BaseClient(); var bp = sim.BasesPacket(); var br = new Brarato.Game.Common.Net.ByteReader(bp.AsSpan(1)); cl.Read(ref br);
        // Every container must map on the client to the hull of the base whose loot holds it, or
        // to 0 when no base owns it; a base with no crates fails outright.
        bool idsMapped = lair.Loot.Count > 0 && sim.Containers.Keys.All(id => cl.ContainerBase(id) == (sim.BaseList.FirstOrDefault(x => x.Loot.Any(l => l.Id == id))?.Hull ?? 0));
        // The ship is parked on the dock point, and a short run lets the sim settle before loot is
        // tried.
        Place(ship, lair.Site.DockWorld);
        Run(sim, 0.3f);
        // The crate is taken from outside the vault.
        var (cid, cpos, _) = lair.Loot.First(l => !l.InVault);
        var cont = sim.Containers[cid]; int before = cont.Items.Sum(i => i.Count);
        sim.PlayerAction(p, ActionKind.TakeLoot, cid, 0, new Vector3(1, 0, 0));
        // Taking from the seated ship must leave the crate's item count unchanged, and the client
        // rule must also return a negative reach for ship id 0.
        bool refusedFromShip = cont.Items.Sum(i => i.Count) == before && BaseRules.LootReachFor(0, cl.ContainerBase(cid), 95f) < 0f;
        InteriorGrid.FloorPos(InteriorGrid.CellOf(cpos + new Vector3(0, 0.3f, 0)));
        // A slot of -1 with the base hull as the player's entity makes the player a walker inside
        // the base rather than a crew member on a seat.
        p.SeatSlot = -1; p.ShipEntity = hull.Id;
        bool walkerRefused = false, walkerTook = false;
        float dWalker = 0, dCrew = 0;
        // The 3.9 m attempt must be refused and the 3.0 m attempt must succeed.
        foreach (var (want, refused) in new[] { (3.9f, true), (3.0f, false) })
        {
            // Candidates are each walkable floor point plus 24 points on a 0.9 m ring around it,
            // 0.26 rad apart; only points whose cell, raised 0.3 m, is walkable survive, and the
            // one whose world distance to the crate is closest to the target wins.
            var found = hull.Interior.Walkable.Select(InteriorGrid.FloorPos)
                .SelectMany(fp => Enumerable.Range(0, 24).Select(a => fp + new Vector3(Mathf.Cos(a * 0.26f), 0, Mathf.Sin(a * 0.26f)) * 0.9f).Prepend(fp))
                .Where(q => hull.Interior.IsWalkable(InteriorGrid.CellOf(q + new Vector3(0, 0.3f, 0))))
                .OrderBy(q => Mathf.Abs((hull.Xform * q).DistanceTo(cont.Pos) - want)).Cast<Vector3?>().FirstOrDefault();
            // With no candidate point the pass is skipped, and its flag stays false.
            if (found is not Vector3 pt) continue;
            p.Crew = new CrewState { LocalPos = pt, Grounded = true };
            float dist = (hull.Xform * pt).DistanceTo(cont.Pos);
            float reaches = BaseRules.LootReachFor(hull.Id, cl.ContainerBase(cid), 95f);
            int got = cont.Items.Sum(i => i.Count);
            sim.PlayerAction(p, ActionKind.TakeLoot, cid, 0, new Vector3(1, 0, 0));
            bool took = cont.Items.Sum(i => i.Count) < got;
            bool clientReaches = dist <= reaches;
            // A refusal counts only if the chosen point really lies beyond 3.5 m and the client's
            // reach agrees.
            if (refused) { dWalker = dist; walkerRefused = !took && !clientReaches && dist > 3.5f; }
            else { dCrew = dist; walkerTook = took && clientReaches; }
        }
        t.Report("scenario.base_loot_reach", idsMapped && refusedFromShip && walkerRefused && walkerTook,
            $"ids mapped={idsMapped} ({lair.Loot.Count} crates), from the ship refused={refusedFromShip}, walker {dWalker:0.00} m refused (client agrees)={walkerRefused}, {dCrew:0.00} m taken (client agrees)={walkerTook}");
    }

    static void Sections(TestRunner t)
    {
        var (sim, _, playerShip, lair) = Make("convoy_ambush", 778, "pirate_hideout");
        if (lair == null || !sim.Ships.TryGetValue(lair.Hull, out var hull)) { t.Report("scenario.base_sections", false, "no pirate_hideout"); return; }
        var steps = new List<string>(); bool ok = true;
        void Do(string what, bool pass, string detail) { ok &= pass; steps.Add($"{what}={(pass ? "ok" : "FAIL")} ({detail})"); }

        // Bring the player's ship in just outside the rock.
        var basis = new Basis(lair.Site.Rot);
        // The player's ship is set 700 m outside the rock, along a direction fixed in the base's
        // own rotated frame.
        Place(playerShip, lair.Site.Pos + basis * (new Vector3(0f, 0.3f, -1f).Normalized() * (lair.Site.RockRadius + 700)));
        // Clearing the ship's protection timestamp leaves it fully in play for the base during the
        // run.
        playerShip.ProtectedUntil = 0;
        Run(sim, 1);

        // Dish holds the layout's destructible section slots; every other module of the hull forms
        // the core.
        var dish = BaseSections.Slots(lair.Layout, null).ToList();
        var fixture = hull.Runtime.Modules.Keys.Except(dish).ToList();
        float coreHp = fixture.Sum(s => hull.Runtime.Modules[s].Hp);
        var corePos = hull.Xform.Origin; int walkCells = hull.Interior.Walkable.Count();
        // This is the baseline for checking that cutting the conduits adds exactly one objective
        // event.
        int events0 = sim.ObjectiveFor(sim.PartyKey(_pilot)).Progress.ObjectiveEvents;

        // 1. The core is invulnerable: heavy hits on its modules leave its hp unchanged.
        foreach (var s in fixture.Take(6))
            sim.ApplyHit(hull, s, 5000, DamageType.Thermal, playerShip, hull.Xform * ShipGeometry.V(hull.Runtime.Grid.Modules[s].CenterMeters(2.5f)));
        Do("core_invulnerable", Mathf.IsEqualApprox(coreHp, fixture.Sum(s => hull.Runtime.Modules[s].Hp)),
            $"core hp {coreHp:0}");

        // 2. The sections other than the conduits go, and the base stays powered.
        int lostBefore = sim.ModulesDestroyed;
        // Each non-conduit section takes up to 40 hits of 400, stopping as soon as the module is
        // removed.
        foreach (var s in dish.OrderBy(m => lair.Layout.Modules[m].Section == "conduit" ? 1 : 0).Where(m => lair.Layout.Modules[m].Section != "conduit"))
            for (int i = 0; i < 40 && hull.Runtime.Modules.ContainsKey(s); i++)
                sim.ApplyHit(hull, s, 400, DamageType.Thermal, playerShip, hull.Xform * ShipGeometry.V(hull.Runtime.Grid.Modules[s].CenterMeters(2.5f)));
        Run(sim, 0.6f);
        // Conduits are left out of the count, since they must survive this stage.
        int dishGone = dish.Count(s => lair.Layout.Modules[s].Section != "conduit" && !hull.Runtime.Modules.ContainsKey(s));
        // All non-conduit sections must be gone, the kill counter must have grown and the base
        // must still be powered.
        Do("sections_off", dishGone == dish.Count(s => lair.Layout.Modules[s].Section != "conduit") && sim.ModulesDestroyed > lostBefore && lair.Powered,
            $"{dishGone} antennas/radiators/tanks destroyed, {sim.ModulesDestroyed - lostBefore} module kills, powered={lair.Powered}");

        // 3. Conduits cut: unpowered, nests silent, the struggle objective closes exactly once and nothing else
        //    about the base changes.
        foreach (var s in dish.Where(m => lair.Layout.Modules[m].Section == "conduit"))
            for (int i = 0; i < 40 && hull.Runtime.Modules.ContainsKey(s); i++)
                sim.ApplyHit(hull, s, 400, DamageType.Thermal, playerShip, hull.Xform * ShipGeometry.V(hull.Runtime.Grid.Modules[s].CenterMeters(2.5f)));
        Run(sim, 0.6f);
        // Turret shots are sampled after the cut has settled, so the next 3 s must add none.
        int shotsBefore = sim.BaseTurretShots;
        Run(sim, 3f);
        int events1 = sim.ObjectiveFor(sim.PartyKey(_pilot)).Progress.ObjectiveEvents;
        // The objective event count must rise by exactly one from the first baseline.
        Do("conduits_cut", lair.ConduitsCut && !lair.Powered && sim.BaseTurretShots == shotsBefore && events1 == events0 + 1,
            $"cut={lair.ConduitsCut}, powered={lair.Powered}, trigger ticks after {sim.BaseTurretShots - shotsBefore}, objective events {events0}→{events1}");
        // A core module that no longer exists counts as 0 hp, so losing one fails the check; the
        // base must also stay within 1 cm and keep all its walkable cells.
        Do("core_stays", hull.Xform.Origin.DistanceTo(corePos) < 0.01f && hull.Interior.Walkable.Count() == walkCells && Mathf.IsEqualApprox(coreHp, fixture.Sum(s => hull.Runtime.Modules.TryGetValue(s, out var m) ? m.Hp : 0f)) && sim.Ships.ContainsKey(hull.Id),
            $"base moved {hull.Xform.Origin.DistanceTo(corePos):0.000} m, walkable cells {walkCells}→{hull.Interior.Walkable.Count()}, sections lost {lair.SectionsLost}/{dish.Count}");
        t.Report("scenario.base_sections", ok, $"{lair.Site.Name}: " + string.Join("; ", steps));
    }

    // ---- Rivals: rival factions fight the base's nests, quietly while the player is far away.

    static void Rivals(TestRunner t)
    {
        var (sim, _, playerShip, lair) = Make("signal_anomaly", 779, "pirate_hideout");
        if (lair == null || !sim.Ships.TryGetValue(lair.Hull, out var lairHull)) { t.Report("scenario.base_rivals", false, "no pirate_hideout (bases " + string.Join(",", sim.BaseList.Select(x => x.Def.Id)) + ")"); return; }
        var steps = new List<string>(); bool ok = true;
        void Do(string what, bool pass, string detail) { ok &= pass; steps.Add($"{what}={(pass ? "ok" : "FAIL")} ({detail})"); }

        // The rival is the alphabetically first of the lair's rivals that is also among the raid
        // layout's factions; First throws if there is none.
        string rivalId = lair.Rivals.Where(f => Brarato.Game.Server.RaidSim.LayoutParams(GameData.Content.Raids["signal_anomaly"]).Factions.Contains(f)).Order().First();
        // 1. The assault time is rolled within the planned window.
        float at = sim.BaseAssaultAt;
        // The window is 25% to 45% of MaxSeconds with 1 s of slack, so a 600 s raid allows 149 s
        // to 271 s.
        Do("assault_planned", at >= sim.MaxSeconds * 0.25f - 1 && at <= sim.MaxSeconds * 0.45f + 1, $"owner {lair.Owner}, rivals {string.Join("/", lair.Rivals)}, assault at {at:0} s of {sim.MaxSeconds:0}");

        // 2. With the player far away, two rival ships next to the base stay quiet and the nests stay protected.
        var basis = new Basis(lair.Site.Rot);
        // 12 km back in the base frame puts the player far from the base.
        Place(playerShip, lair.Site.Pos + basis * Vector3.Back * 12000);
        // NPCs spawn 500 m beyond the rock radius, the second 80 m to the right of the first.
        var near = lair.Site.Pos + basis * new Vector3(0.3f, 0.6f, -1f).Normalized() * (lair.Site.RockRadius + 500);
        var riv = sim.SpawnNpc(new NpcSpawn(-777001, rivalId, "patrol", near, 0));
        var def = sim.SpawnNpc(new NpcSpawn(-777002, rivalId, "patrol", near + basis * Vector3.Right * 80, 0));
        // Six seconds lets the rivals sit near the base while the player is away.
        Run(sim, 6);
        int nestRoundsBefore = sim.BaseTurretShotsAtNpc;
        int nestHitsBefore = sim.BaseNestHitsByNpc;
        // Every nest ship must still be protected past the current sim time, and neither side may
        // have fired at the other.
        Do("quiet_offscreen", riv != null && def != null && !lair.Contested && nestRoundsBefore == 0 && nestHitsBefore == 0 && lair.Turrets.All(s => sim.Ships[s].ProtectedUntil > sim.Time), $"contested={lair.Contested}, nest rounds at NPCs {nestRoundsBefore}, NPC hits on nests {nestHitsBefore}");

        // 3. With the player close, the rivals and the nests trade fire and the owner never hits its own nests.
        Place(playerShip, lair.Site.Pos + basis * Vector3.Back * 4200);
        // An owner ship joins 120 m to the left so the fight can show that the owner never hits
        // its own nests.
        var owner2 = sim.SpawnNpc(new NpcSpawn(-777003, lair.Owner, "patrol", near + basis * Vector3.Left * 120, 0));
        // The base tick counter and a wall-clock stopwatch are both sampled here so their costs
        // can be compared.
        long t0 = sim.BaseTicks; long ns0 = System.Diagnostics.Stopwatch.GetTimestamp(); float t1 = sim.Time;
        while (sim.Time - t1 < 25 && (sim.BaseTurretShotsAtNpc == 0 || sim.BaseNestHitsByNpc == 0)) Run(sim, 1);
        // BaseTicks is read as stopwatch ticks and turned into microseconds per simulated frame;
        // 10 s of sim time divides by 600 frames.
        double baseTickUs = (sim.BaseTicks - t0) * 1e6 / System.Diagnostics.Stopwatch.Frequency / ((sim.Time - t1) / (1f / 60f));
        // The wall time covers the whole step, so this is the full per-tick cost the base logic is
        // compared against.
        double wholeTickUs = (System.Diagnostics.Stopwatch.GetTimestamp() - ns0) * 1e6 / System.Diagnostics.Stopwatch.Frequency / ((sim.Time - t1) / (1f / 60f));
        // The owner's faction must be absent from the per-faction hit tally.
        Do("contested_fight", lair.Contested && sim.BaseTurretShotsAtNpc > 0 && sim.BaseNestHitsByNpc > 0 && owner2 != null && !sim.BaseNestHitsByFaction.ContainsKey(lair.Owner),
           $"after {sim.Time - t1:0} s: nest rounds at NPCs {sim.BaseTurretShotsAtNpc}, NPC hits on nests {string.Join(",", sim.BaseNestHitsByFaction.Select(kv => $"{kv.Key}×{kv.Value}"))}; base logic {baseTickUs:0.0} µs of {wholeTickUs:0} µs per tick");

        // 4. With that traffic cleared, a scripted assault of 2+ rival ships trades fire with the nests.
        foreach (var id in new[] { riv?.Id ?? 0, def?.Id ?? 0, owner2?.Id ?? 0 })
            if (sim.Ships.TryGetValue(id, out var s)) Place(s, new Vector3(-60000, 0, -60000) + Vector3.One * (id % 997));
        // The player moves back out so the assault runs with no player nearby.
        Place(playerShip, lair.Site.Pos + basis * Vector3.Back * 12000);
        Run(sim, 1);
        int nestHit0 = sim.BaseNestHitsByNpc, shot0 = sim.BaseTurretShotsAtNpc;
        // The assault spawns its ships against this lair under the chosen rival faction and
        // returns how many spawned.
        int n = sim.SpawnBaseAssault(lair, rivalId);
        float t2 = sim.Time;
        while (sim.Time - t2 < 60 && (sim.BaseNestHitsByNpc == nestHit0 || sim.BaseTurretShotsAtNpc == shot0) && lair.AssaultActive) Run(sim, 1);
        // At least two ships must have spawned, exactly one assault must be counted, and both hit
        // counters must have grown since the baseline.
        Do("assault", n >= 2 && sim.BaseAssaults == 1 && lair.AssaultFaction == rivalId && sim.BaseNestHitsByNpc > nestHit0 && sim.BaseTurretShotsAtNpc > shot0,
            $"{n} {rivalId} ships, after {sim.Time - t2:0} s: nest hits +{sim.BaseNestHitsByNpc - nestHit0}, nest rounds at them +{sim.BaseTurretShotsAtNpc - shot0}, active={lair.AssaultActive}");
        t.Report("scenario.base_rivals", ok, $"{lair.Site.Name}: " + string.Join("; ", steps));
    }
}
