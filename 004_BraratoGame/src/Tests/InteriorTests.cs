using System;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;

namespace Brarato.Game.Tests;

/// <summary>The walkable interior of the starter and of a two-deck fixture built from the
/// shipped modules: the pilot seat is where a crewman spawns, and the ladder joins the two
/// decks.</summary>
public static class InteriorTests
{
    public static void Run(TestRunner t)
    {
        var skiff = new InteriorGrid(new ShipGrid(GameData.Content.Blueprints["starter_skiff"].Blueprint, GameData.Modules));
        var spawn = skiff.SpawnPoint(CrewStation.Pilot);
        bool seat = skiff.Seats.Any(s => s.Station == CrewStation.Pilot);
        bool spawnOk = spawn is { } p && skiff.IsWalkable(InteriorGrid.CellOf(p + new Godot.Vector3(0, 0.3f, 0)));
        t.Report("interior.starter", seat && spawnOk && skiff.Entries.Count > 0,
            $"starter_skiff: {skiff.Walkable.Count} walkable cells, {skiff.Entries.Count} entries, pilot seat={seat}, spawn {spawn} on a floor cell={spawnOk}");

        var two = new InteriorGrid(new ShipGrid(Deck(), GameData.Modules));
        bool decks = two.Walkable.Any(c => c.Y == 0) && two.Walkable.Any(c => c.Y == 1);
        bool ladder = two.Links.Any(l => l.Lower.Y != l.Upper.Y);
        t.Report("interior.deck_fixture", decks && ladder,
            $"deck fixture: {two.Walkable.Count} walkable cells on both decks={decks}, {two.Links.Count} links, deck-to-deck link={ladder}");
    }

    /// <summary>Cockpit, two hull cells and a ladder shaft on deck 0, the shaft and a hull cell on
    /// deck 1, a reactor beside them.</summary>
    public static Blueprint Deck()
    {
        var bp = new Blueprint { Id = Guid.Parse("3c6e0b1a-7d42-4f0e-9b1c-5a2d8e4f6a01"), Name = "deck_fixture" };
        foreach (var (id, x, y, z) in new[]
        {
            ("cockpit", 0, 0, -1), ("hull_block", 0, 0, 0), ("hull_block", 0, 0, 1),
            ("ladder_shaft", 0, 0, 2), ("ladder_shaft", 0, 1, 2), ("hull_block", 0, 1, 1),
            ("reactor", 1, 0, 1),
        })
            bp.Add(id, new Int3(x, y, z));
        return bp;
    }
}
