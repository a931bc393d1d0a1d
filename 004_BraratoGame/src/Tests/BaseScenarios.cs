/*
 * Checks raid bases through scenarios reported to a TestRunner. Placement builds each raid
 * definition's layout twice from the same seed and checks the base count, repeatability,
 * decoration, corridors and distance from spawns. BaseRaid builds a manifest with one player and
 * one ship. It then drives a RaidSim through turret fire, a turret kill, docking, boarding, power
 * sabotage, the keycard vault, looting and gate extraction, and each stage records into a shared
 * flag and step list through the local Check. Later stages rely on what earlier ones leave behind:
 * the docked hull, where the player stands, the running seq counter and the keycard in cargo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Content;
using Brarato.Core.Contracts;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>Raid bases: deterministic placement, base-turret fire applying real damage, a shot-out turret wrecking in place, docking, walking aboard, sabotaging power, a keycard-sealed vault, vault loot and extraction.</summary>
public static class BaseScenarios
{
    /// <summary>
    /// Fixed ids, so the manifest entries, JoinLocal, ShipByShipId and the result lookup all refer
    /// to the same pilot and ship.
    /// </summary>
    static readonly Guid Pilot = Guid.Parse("baba0000-0000-0000-0000-000000000001");
    static readonly Guid ShipGuid = Guid.Parse("baba0000-0000-0000-0000-00000000000a");

    /// <summary>
    /// Each sub-scenario reports under its own name, so a failure in one does not hide the others.
    /// </summary>
    public static void Run(TestRunner t)
    {
        Placement(t);
        BaseRaid(t);
        BaseRivalScenarios.Run(t);
    }

    /// <summary>Placement: every raid def plants its bases seeded, far from every player spawn, AsteroidBase-decorated, with a corridor, and identical on a re-run.</summary>
    static void Placement(TestRunner t)
    {
        var log = new List<string>();
        bool ok = true;
        foreach (RaidDefinition def in GameData.Content.Raids.Values)
        {
            // Seed 4242 and the def id are passed twice in a row; the SequenceEqual below then
            // shows that generation depends only on these inputs.
            var layout = RaidWorldLayout.Generate(4242, def.Id, RaidSim.LayoutParams(def));
            RaidWorldLayout again = RaidWorldLayout.Generate(4242, def.Id, RaidSim.LayoutParams(def));
            // The smallest distance from any base to any spawn. With no bases it is 0, which fails
            // the 3500 m test, so a definition must place at least one base to pass.
            float near = layout.Bases.Count == 0 ? 0f : layout.Bases.Min(b => layout.PlayerSpawns.Min(s => s.DistanceTo(b.Pos)));
            bool same = layout.Bases.SequenceEqual(again.Bases);
            bool decorated = layout.Bases.All(b => layout.Pois.Any(o => o.Id == b.PoiId && o.Kind == PoiKind.AsteroidBase));
            // A base counts as served when some corridor's Purpose ends with that base's name,
            // compared ordinally.
            bool giving = layout.Bases.All(b => layout.Corridors.Any(k => k.Purpose.EndsWith(b.Name, StringComparison.Ordinal)));
            ok &= layout.Bases.Count == def.BaseIds.Count && same && decorated && giving && near > 3500f;
            log.Add(def.Id + ": " + layout.Bases.Count + " (" + string.Join("/", layout.Bases.Select(b => b.BaseId)) + ") ≥" + near.ToString("0") + " m from insertion");
        }
        t.Report("scenario.base_placement", ok, string.Join("; ", log));
    }

    // ---- drive a bare hull in space ----

    /// <summary>Hull placed at rest (pos + optional rot), transform invalidated.</summary>
    static void Place(SimShip s, Vector3 pos, Quaternion? rot = null)
    {
        s.State.Position = ShipGeometry.N(pos);
        s.State.LinearVelocity = default;
        s.State.AngularVelocity = default;
        if (rot != null) s.State.Orientation = ShipGeometry.N(rot.Value);
        s.InvalidateXform();
    }

    static void Run(RaidSim sim, float seconds)
    {
        // Fixed 60 Hz ticks, rounded up: 8 s gives 480 steps and 0.5 s gives 30. The loop stops
        // early once the sim has ended.
        int ticks = Mathf.CeilToInt(seconds / (1f / 60f));
        for (int i = 0; i < ticks && !sim.Ended; i++) sim.Step();
    }

    /// <summary>Walk a player to a target point along real interior cells.</summary>
    static bool Walk(RaidSim sim, SimPlayer p, SimShip ship, Vector3 target, ref uint seq)
    {
        InteriorGrid g = ship.Interior;
        // The point is lifted 0.3 m before CellOf, so a position standing on a floor maps to that
        // floor's cell.
        Int3 start = InteriorGrid.CellOf(p.Crew.LocalPos + new Vector3(0, 0.3f, 0));
        Int3 goal = InteriorGrid.CellOf(target + new Vector3(0, 0.3f, 0));
        // Maps each cell to the cell it was reached from. The start maps to itself, which marks it
        // visited and ends the backtrack below.
        var came = new Dictionary<Int3, Int3> { [start] = start };
        var q = new Queue<Int3>(new[] { start });
        while (q.Count > 0 && !came.ContainsKey(goal))
        {
            Int3 c = q.Dequeue();
            // Only the four horizontal neighbours are searched, so the route stays on one level
            // and needs Connected between each pair of cells.
            foreach (Int3 d in new[] { new Int3(1, 0, 0), new Int3(-1, 0, 0), new Int3(0, 0, 1), new Int3(0, 0, -1) })
            {
                Int3 n = c + d;
                if (!came.ContainsKey(n) && g.IsWalkable(n) && g.Connected(c, n)) { came[n] = c; q.Enqueue(n); }
            }
        }
        if (!came.ContainsKey(goal)) return false;
        var path = new List<Vector3> { target };
        // Backtracks from goal to start without the start cell. The exact target was added first,
        // so after Reverse it is the final waypoint.
        for (Int3 c = goal; c != start; c = came[c]) path.Add(InteriorGrid.FloorPos(c) + new Vector3(0, 0.02f, 0));
        path.Reverse();
        foreach (Vector3 wp in path)
        {
            Vector3 from = p.Crew.LocalPos;
            // Each waypoint is split into moves of at most 0.6 m: a 1.5 m leg becomes 3 moves of
            // 0.5 m, each sent as a CrewCmd and followed by one Step.
            int steps = Math.Max(1, Mathf.CeilToInt(from.DistanceTo(wp) / 0.6f));
            for (int i = 1; i <= steps; i++)
            {
                // seq is shared by reference across every Walk call, so each command carries a
                // higher sequence than any earlier one.
                seq += 9;
                sim.PlayerCrew(p, new CrewCmd { Seq = seq, ShipEntity = ship.Id, LocalPos = from.Lerp(wp, (float)i / steps) });
                sim.Step();
            }
        }
        // Success is judged by where the crew actually ends up, so moves the sim rejects show up
        // as false.
        return p.Crew.LocalPos.DistanceTo(target) < 0.3f;
    }

    /// <summary>Base takedown: the base turrets damage an approaching hull, a shot-out turret wrecks in place, docking leaves the structure unharmed, walking aboard through the airlock, sabotage silencing the guns, the keycard opening the sealed vault, the vault loot taken, and extraction at a gate with that loot in the result.</summary>
    static void BaseRaid(TestRunner t)
    {
        var payload = new ManifestPlayer(Pilot, "Raider");
        var hull = new ManifestShip(ShipGuid, Pilot, "Scrapper",
            GameData.Content.Blueprints["starter_prospector"].Blueprint.Clone(),
            new Dictionary<int, float>(),
            new List<ItemStack> { new("jump_fuel_cell", 2) },
            new List<ItemStack>(),
            new List<CrewAssignment> { new(Pilot, CrewStation.Helm) });
        var man = new RaidManifest(Guid.NewGuid(), "convoy_ambush", 777, "local", new List<ManifestPlayer> { payload },
            new List<ManifestShip> { hull }, DateTimeOffset.UtcNow, 25, 0.5f, null);
        var sim = new RaidSim(man, System.Text.Encoding.UTF8.GetBytes("bases")) { FastExtraction = true };
        // Park the brain-driven NPC ships far away.
        foreach (SimShip npc in sim.Ships.Values.Where(s => s.Brain != null))
            Place(npc, new Vector3(60000, 0, 60000) + Vector3.One * npc.Id * 400);
        SimBase b = sim.BaseList.FirstOrDefault(x => x.Def.Id == "pirate_hideout")!;
        SimPlayer p = sim.JoinLocal(Pilot);
        SimShip s = sim.ShipByShipId(ShipGuid);
        // Without the pirate_hideout base or its hull ship the scenario cannot run, so it reports
        // a failure listing the bases present.
        if (b == null || !sim.Ships.TryGetValue(b.Hull, out SimShip structure))
        {
            t.Report("scenario.base_raid", false, "no pirate_hideout base (bases: " + string.Join(",", sim.BaseList.Select(x => x.Def.Id)) + ")");
            return;
        }
        var steps = new List<string>();
        bool ok = true;
        void Check(string what, bool pass, string detail) { ok &= pass; steps.Add(what + "=" + (pass ? "ok" : "FAIL") + " (" + detail + ")"); }

        // ---- 1. Approach in range: the base turrets fire and do real damage. ----
        var basis = new Basis(b.Site.Rot);
        // A point 700 m beyond the rock's radius along the site's local (0, 0.3, -1) direction;
        // the hull is then turned to face the base.
        Vector3 approach = b.Site.Pos + basis * new Vector3(0, 0.3f, -1).Normalized() * (b.Site.RockRadius + 700f);
        Place(s, approach, Basis.LookingAt((b.Site.Pos - approach).Normalized(), Vector3.Up).GetRotationQuaternion());
        // Clearing ProtectedUntil lets incoming hits count against the hull straight away.
        s.ProtectedUntil = 0f;
        // Health is measured as all module hp plus shield hp, so damage to either lowers the
        // total.
        float hp0 = s.Runtime.Modules.Values.Sum(m => m.Hp) + s.Runtime.ShieldHp;
        int hits0 = sim.HitsApplied;
        long ticks0 = sim.BaseTicks;
        long w0 = System.Diagnostics.Stopwatch.GetTimestamp();
        Run(sim, 8f);
        // Both figures are stopwatch ticks turned into microseconds and divided by a nominal 480
        // ticks, even if the run stopped early.
        double baseUs = (sim.BaseTicks - ticks0) * 1e6 / System.Diagnostics.Stopwatch.Frequency / (8f / (1f / 60f)), wallUs = (System.Diagnostics.Stopwatch.GetTimestamp() - w0) * 1e6 / System.Diagnostics.Stopwatch.Frequency / (8f / (1f / 60f));
        float hp1 = s.Runtime.Modules.Values.Sum(m => m.Hp) + s.Runtime.ShieldHp;
        Check("turrets_fire", sim.BaseTurretShots > 0 && sim.HitsApplied > hits0 && hp1 < hp0,
            b.Turrets.Sum(id => sim.Ships[id].ShotsFired) + " rounds, " + (sim.HitsApplied - hits0) + " hits, hull+shield " + hp0.ToString("0") + "→" + hp1.ToString("0") + "; base logic " + baseUs.ToString("0.0") + " µs of " + wallUs.ToString("0") + " µs per tick");

        // ---- 2. Shoot out a turret: it wrecks in place and counts as a kill. ----
        SimShip gun = sim.Ships[b.Turrets[0]];
        Vector3 placed = gun.Xform.Origin;
        int kills0 = sim.NpcKills;
        // Up to 60 hits of 400 kinetic per weapon slot, stopping once that slot's module is gone.
        // The weapon list is copied first so the loop never walks the live collection.
        foreach (SimWeapon w in gun.Weapons.ToList())
            for (int i = 0; i < 60 && gun.Runtime.Modules.ContainsKey(w.Slot); i++) sim.ApplyHit(gun, w.Slot, 400, DamageType.Kinetic, s, gun.Pos);
        Run(sim, 0.5f);
        // The wreck must stay in Ships as debris, drift under 5 cm in 0.5 s, and add exactly one
        // NPC kill that also counts for the player.
        Check("nest_wrecked", sim.Ships.ContainsKey(gun.Id) && gun.IsDebris && gun.Xform.Origin.DistanceTo(placed) < 0.05f && sim.NpcKills == kills0 + 1 && p.Kills >= 1,
            "wreck=" + gun.IsDebris + ", moved " + (gun.Xform.Origin.DistanceTo(placed)).ToString("0.00") + " m, kills " + kills0 + "→" + sim.NpcKills);
        // Hp is taken before a 5000-damage hit on slot 0. The docked check later needs the sum
        // unchanged, so the structure must absorb that hit.
        float hullHp = structure.Runtime.Modules.Values.Sum(m => m.Hp);
        sim.ApplyHit(structure, 0, 5000, DamageType.Kinetic, s, structure.Pos);
        // Dock at the base's dock point, facing along the site.
        Place(s, b.Site.DockWorld, Basis.LookingAt(basis * Vector3.Back, basis * Vector3.Up).GetRotationQuaternion());
        Run(sim, 0.5f);
        Check("docked", b.Docked.Contains(s.Id) && Mathf.IsEqualApprox(hullHp, structure.Runtime.Modules.Values.Sum(m => m.Hp)), "docked=" + b.Docked.Contains(s.Id) + ", structure hp unchanged");

        // ---- 3. Walk aboard like everyone else. ----
        sim.PlayerAction(p, ActionKind.SetView, 0, 0);
        uint seq = 100;
        // The ship's first interior entry sits at the airlock. Exit while docked there should move
        // the player onto the structure.
        Vector3 door = InteriorGrid.FloorPos(s.Interior.Entries.First()) + new Vector3(0, 0.02f, 0);
        bool walk0 = Walk(sim, p, s, door, ref seq);
        sim.PlayerAction(p, ActionKind.Exit, 0, 0);
        Check("tube_in", walk0 && p.ShipEntity == structure.Id,
            "walked to airlock=" + walk0 + ", aboard " + (sim.Ships.TryGetValue(p.ShipEntity, out SimShip sa) ? sa.Name : "EVA"));
        // The baseline is taken after boarding, so walk_valid counts only moves made inside the
        // structure.
        int rejects0 = sim.CrewMovesRejected;
        // ---- 4. Sabotage power → the guns go dark. ----
        bool walk1 = Walk(sim, p, structure, b.PowerLocal + new Vector3(0, 0.02f, 0), ref seq);
        // One iteration per 0.2 s across SabotageSeconds plus a second of margin (5 s gives 30),
        // stopping as soon as power drops.
        for (int i = 0; i < (int)((b.Def.SabotageSeconds + 1) / 0.2f) && b.Powered; i++)
        {
            sim.PlayerAction(p, ActionKind.SabotageModule, b.Hull, 2); Run(sim, 0.2f);
        }
        int shots0 = sim.BaseTurretShots;
        Run(sim, 3f);
        Check("sabotage", walk1 && !b.Powered && sim.BaseTurretShots == shots0,
            "walked=" + walk1 + ", powered=" + b.Powered + ", turret trigger ticks after: " + (sim.BaseTurretShots - shots0));

        // ---- 5. The vault is sealed: walking in is blocked; the keycard from a loot crate opens it at the hack point. ----
        bool blocked = !Walk(sim, p, structure, InteriorGrid.FloorPos(structure.Runtime.Grid.Modules[b.VaultSlot].Cells[0]) + new Vector3(0, 0.02f, 0), ref seq);
        (int cardCrate, Vector3 cardPos, _) = b.Loot.First(l => sim.Containers.TryGetValue(l.Item1, out SimContainer held) && held.Items.Any(i => i.ItemId == b.Def.KeycardItemId));
        bool atCard = Walk(sim, p, structure, InteriorGrid.FloorPos(InteriorGrid.CellOf(cardPos)) + new Vector3(0, 0.02f, 0), ref seq);
        SimContainer crate = sim.Containers[cardCrate];
        // The quantity goes in the vector's x component, as the vault loop below does with the
        // stack count.
        sim.PlayerAction(p, ActionKind.TakeLoot, cardCrate, crate.Items.FindIndex(i => i.ItemId == b.Def.KeycardItemId), new Vector3(1, 0, 0));
        // The card is taken into the ship's cargo, not the structure's.
        bool taken = s.Cargo.GetValueOrDefault(b.Def.KeycardItemId, 0) == 1;
        bool card = Walk(sim, p, structure, b.HackLocal + new Vector3(0, 0.02f, 0), ref seq);
        sim.PlayerAction(p, ActionKind.SabotageModule, b.Hull, 1);
        // Opening the vault must also use up the card, leaving none in cargo.
        Check("vault", blocked && atCard && taken && card && !b.VaultLocked && (s.Cargo.GetValueOrDefault(b.Def.KeycardItemId, 0) == 0), "sealed blocked=" + blocked + ", keycard taken=" + taken + ", opened=" + !b.VaultLocked + ", keycard used=" + (s.Cargo.GetValueOrDefault(b.Def.KeycardItemId, 0) == 0));

        // ---- 6. Empty the vault crates; the loot value rises. ----
        int value0 = sim.LootValue;
        var contents = new Dictionary<string, int>();
        foreach ((int id, Vector3 lp, bool vault) in b.Loot.Where(l => l.InVault).ToList())
        {
            // The crate position is raised before CellOf so the walk targets the floor cell
            // beneath it.
            Walk(sim, p, structure, InteriorGrid.FloorPos(InteriorGrid.CellOf(lp + new Vector3(0, 0.3f, 0))) + new Vector3(0, 0.02f, 0), ref seq);
            while (sim.Containers.TryGetValue(id, out SimContainer csim) && csim.Items.Count > 0)
            {
                ItemAmount lead = csim.Items[0];
                int before = csim.Items.Count;
                sim.PlayerAction(p, ActionKind.TakeLoot, id, 0, new Vector3(lead.Count, 0, 0));
                // If neither the item count nor the first stack changed, the take failed, and
                // breaking here stops an endless loop.
                if (csim.Items.Count == before && csim.Items[0] == lead) break;
                // Records the amount asked for, not the amount actually moved.
                contents[lead.ItemId] = contents.GetValueOrDefault(lead.ItemId, 0) + lead.Count;
            }
        }
        Check("vault_loot", contents.Count > 0 && sim.LootValue > value0, string.Join(",", contents.Select(kv => kv.Key + "×" + kv.Value)) + ", value +" + (sim.LootValue - value0));
        // Only the sealed-vault probe may be rejected.
        Check("walk_valid", sim.CrewMovesRejected - rejects0 <= 2, "crew moves rejected " + (sim.CrewMovesRejected - rejects0) + " (the sealed vault probe only)");

        // ---- 7. Back through the airlock, take the helm and extract at a gate; the vault loot is in the result. ----
        bool back = Walk(sim, p, structure, InteriorGrid.FloorPos(structure.Interior.Entries.First()) + new Vector3(0, 0.02f, 0), ref seq);
        // Exit from the structure's airlock should put the player back on the docked ship.
        sim.PlayerAction(p, ActionKind.Exit, 0, 0);
        bool seated = p.ShipEntity == s.Id;
        InteriorSeat seat = s.Interior.Seats.First(x => x.Station == CrewStation.Helm);
        Walk(sim, p, s, seat.LocalPos, ref seq);
        sim.PlayerAction(p, ActionKind.Seat, seat.Slot, 0);
        Gate gate = sim.World.Gates[0];
        // The hull is moved straight onto the first gate; FastExtraction and 5 s of ticks then let
        // the extraction complete.
        Place(s, gate.Pos);
        sim.PlayerAction(p, ActionKind.GateExtract, 0, 0);
        Run(sim, 5f);
        // Finish builds sim.Result, which is read back for this ship's outcome.
        sim.Finish("scenario");
        ShipRaidResult? result = sim.Result?.Ships.FirstOrDefault(x2 => x2.ShipId == ShipGuid);
        // Each looted item id must appear in the result cargo; amounts are not compared.
        bool extracted = result is { Outcome: ShipOutcome.Extracted }
            && contents.All(kv => result.Cargo.Any(c2 => c2.ItemId == kv.Key));
        Check("extract", back && seated && p.SeatSlot >= 0 && extracted, "back aboard=" + seated + ", seated=" + (p.SeatSlot >= 0) + ", result " + result?.Outcome + " with vault loot=" + extracted);
        t.Report("scenario.base_raid", ok, b.Site.Name + ": " + string.Join("; ", steps));
    }
}
