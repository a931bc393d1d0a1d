/*
 * Runs three objective scenarios, each on a fresh RaidSim, and reports one pass/fail result per
 * scenario through the TestRunner. The cooperative case splits four NPC kills across two ships and
 * checks that progress is full but not complete before extraction. After extraction it checks for
 * completion, a credit reward and the client HUD state read from the server's systems message. The
 * war case parks a ship beside securable POIs, extracts, finishes the raid and looks for an
 * objective war contribution. The solo case loads cargo worth at least 300 and extracts it.
 */
using System;
using Brarato.Game.Sim;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Core.Contracts;
using Godot;
using System.Linq;
using Brarato.Core.Content;
using Brarato.Core.Crafting;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Brarato.Game.Tests;
using System.Text.Json;
using PContracts = Brarato.Core.Contracts;
using Vector2I = Godot.Vector2I;

namespace Brarato.Game.Tests.Systems;

/// <summary>Outcome-first coverage for deterministic gameplay systems and objective scoring.</summary>
public static partial class SystemsTests
{
    private static void ObjectivesTest(TestRunner t)
    {
        // Two fixed owner ids give the two ships distinct owners; the war scenario later reads its
        // progress under ownerA.
        var ownerA = Guid.Parse("aaaaaaaa-0000-0000-0000-0000000000f1");
        var ownerB = Guid.Parse("aaaaaaaa-0000-0000-0000-0000000000f2");

        // Cooperative contract operation: two pilots, one objective, no duplicate reward.
        var sim = NewSim(Starter(), [new(P1, CrewStation.Pilot)], Starter(), [new(P3, CrewStation.Pilot)], ownerA, ownerB);
        var mode = GameData.Content.RaidModes["cooperative_operation"];
        // The target is forced to 4 so that two kills by ship A and two by ship B add up to
        // exactly the target.
        sim.SetMode(mode with { Objective = mode.Objective with { Target = 4 } });
        var alpha = sim.JoinLocal(P1); sim.JoinLocal(P3);
        var shipA = sim.ShipByShipId(ShipA); var shipB = sim.ShipByShipId(ShipB);
        // This takes the first four live, non-debris NPC ships, so the spawned world needs at
        // least four of them.
        var hostiles = sim.Ships.Values.Where(s => s.IsNpc && !s.IsDebris).Take(4).ToList();
        sim.DestroyShip(hostiles[0], shipA); sim.DestroyShip(hostiles[1], shipA);
        sim.DestroyShip(hostiles[2], shipB); sim.DestroyShip(hostiles[3], shipB);
        // Progress is sampled after a 0.2 s tick but before extraction. This lets the report
        // require Progress >= 1 while Completed is still false, which shows that completion waits
        // for extraction.
        Run(sim, 0.2f); var before = sim.ObjectiveState(sim.PartyKey(P1)); alpha.ViewPos = shipA.Pos;
        var systems = new Brarato.Game.Client.Raid.Systems.SystemsClient();
        systems.ReadMessage(sim.SystemsMessageFor(alpha));
        Extract(sim, alpha, shipA);
        var done = sim.ObjectiveState(sim.PartyKey(P1)).Completed; var rows = sim.ObjectiveFor(sim.PartyKey(P1));
        t.Report("systems.objective.coop", !before.Completed && before.Progress >= 1f && done && rows.Rewarded && rows.Reward!.Credits > 0
            && systems.Objective.Valid && systems.Objective.Current == 4 && systems.Objective.NeedsExtraction,
            $"shared kills {rows.Progress.NpcKills}/4 (A 2 + B 2): before extraction complete={before.Completed} ({before.Progress:P0}); after {done}, reward {rows.Reward?.Credits} cr; HUD '{systems.Objective.Mode}' {systems.Objective.Current}/{systems.Objective.Target} needsExtraction={systems.Objective.NeedsExtraction}");

        // War operation: securable POIs also feed campaign score.
        sim = NewSim(Starter(), [new(P1, CrewStation.Pilot)], Starter(), [new(P3, CrewStation.Pilot)], ownerA, ownerB);
        var war = GameData.Content.RaidModes["war_operation"];
        var secure = sim.World.Pois.Where(p => RaidSim.SecurablePois.Contains(p.Kind)).ToList();
        // The target is the securable POI count clamped to 1..2. Five POIs give 2 and one POI
        // gives 1. Zero POIs still give 1, and the report then fails on secure.Count > 0.
        sim.SetMode(war with { Objective = war.Objective with { Target = Math.Min(2, Math.Max(1, secure.Count)) } });
        var player = sim.JoinLocal(P1); var ship = sim.ShipByShipId(ShipA);
        foreach (var poi in secure.Take(sim.Mode.Objective.Target))
        {
            // The ship is placed 120 units beyond each POI's radius and 11 simulated seconds pass
            // there. The report then expects the secured count to equal the target.
            Place(ship, poi.Pos + new Vector3(0, poi.Radius + 120f, 0)); Run(sim, 11f);
        }
        var secured = sim.ObjectiveFor(ownerA).Progress.ObjectiveEvents;
        Extract(sim, player, ship);
        // Finish produces sim.Result, and its war contributions are searched next.
        sim.Finish("systems");
        var contribution = sim.Result?.WarContributions.FirstOrDefault(w => w.Kind == "objective");
        t.Report("systems.objective.war", secure.Count > 0 && secured == sim.Mode.Objective.Target && contribution is not null
            && contribution.Amount == war.Objective.WarContribution && contribution.FactionId == sim.TargetFaction,
            $"securable POIs {secure.Count}; secured {secured}/{sim.Mode.Objective.Target}; result war [{string.Join(",", sim.Result?.WarContributions.Select(w => $"{w.Kind}:{w.FactionId}:{w.Amount}@{w.SectorId}") ?? Array.Empty<string>())}]");

        // Solo expedition loot is extracted/sold once through the same class.
        sim = NewSim(Starter("starter_prospector"), [new(P1, CrewStation.Pilot)], Starter(), [new(P3, CrewStation.Pilot)]);
        sim.SetMode(GameData.Content.RaidModes["solo_expedition"]);
        var p = sim.JoinLocal(P1); var own = sim.ShipByShipId(ShipA);
        // Sorting by id makes the choice stable: the first item worth at least 100 with volume
        // under 1, excluding jump fuel cells.
        var cargo = GameData.Content.Items.Values.Where(i => i.BaseValue >= 100 && i.Volume < 1 && i.Id != "jump_fuel_cell")
            .OrderBy(i => i.Id).First().Id;
        // This gives enough units to reach a value of 300. For example, a base value of 120 gives
        // ceil(2.5) = 3 units, worth 360.
        var units = (int)Math.Ceiling(300d / GameData.Content.Items[cargo].BaseValue);
        own.Cargo[cargo] = units; Extract(sim, p, own);
        var key = sim.PartyKey(P1); var complete = sim.ObjectiveState(key).Completed;
        t.Report("systems.objective.solo_loot", complete && sim.ObjectiveFor(key).Progress.ExtractedLootValue >= 300, $"extracted loot value {sim.ObjectiveFor(key).Progress.ExtractedLootValue} ({units}× {cargo}); complete={complete}");
    }

    /// <summary>
    /// Spawns an NPC whose id is 90000 plus the sim's next id, at the given position, role and POI
    /// index.
    /// </summary>
    private static SimShip NpcOf(RaidSim sim, string faction, Vector3 pos, string role = "patrol", int poi = 0) =>
        sim.SpawnNpc(new(90000 + sim.NewId(), faction, role, pos, poi));
}
