/*
 * Builds a demo raid and writes it to a directory for a person to inspect. A manifest with four
 * players and four ships is built, serialized, and reparsed as JSON so that a docking entry can be
 * added. The result is written as manifest.json, followed by one token file per player. The fixed
 * ids below tie players, ships and the docking entry together.
 */
using System.IO;
using System.Text.Json.Nodes;
using Brarato.Core;
using Brarato.Core.Contracts;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid;
using Brarato.Game.Client.Raid.Systems;
using Brarato.Game.Common;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests.Systems;

public static partial class SystemsTests
{
    // ---------------------------------------------------------------- constants

    public static readonly Guid P1 = Guid.Parse("eeeeeeee-0000-0000-0000-000000000001");
    public static readonly Guid P2 = Guid.Parse("eeeeeeee-0000-0000-0000-000000000002");
    public static readonly Guid P3 = Guid.Parse("eeeeeeee-0000-0000-0000-000000000003");
    /// <summary>
    /// In WriteDemo, ShipA is the carrier flown by P1 and ShipB is the dart flown by P2 that gets
    /// docked to it.
    /// </summary>
    public static readonly Guid ShipA = Guid.Parse("ffffffff-0000-0000-0000-00000000000a");
    public static readonly Guid ShipB = Guid.Parse("ffffffff-0000-0000-0000-00000000000b");

    /// <summary>Write a human preview raid to inspect.</summary>
    private static void WriteDemo(string dir)
    {
        // The directory is created first so the later file writes have a target; an existing
        // directory is accepted as is.
        Directory.CreateDirectory(dir);
        // A fresh raid id on every call means the tokens written below match only this run's
        // manifest.
        var raidId = Guid.NewGuid();
        var towed = Guid.Parse("eeeeeeee-0000-0000-0000-000000000004");
        var p4 = Guid.Parse("ffffffff-0000-0000-0000-00000000000c");
        var dart = Guid.Parse("ffffffff-0000-0000-0000-00000000000d");
        var towedId = Guid.Parse("aaaaaaaa-0000-0000-0000-0000000000de");

        // The carrier blueprint gets a drone_bay placed next to it, and ShipA's first item list
        // holds the combat, salvage and repair drones.
        var bp = CarrierBp();
        AddAdjacent(bp, "drone_bay");
        // Sorting the raid keys makes the choice the same on every run with the same content;
        // First throws if no raids are loaded.
        var demoRaid = GameData.Content.Raids.Keys.Order().First();
        var demoTs = 777L;
        var demoSource = "local";
        var manifest = new RaidManifest(
            raidId,
            demoRaid,
            demoTs,
            demoSource,
            new List<ManifestPlayer>
            {
                new(P1, "Carrier", towedId),
                new(P2, "Dart", towedId),
                new(P3, "Miner", towedId),
                new(towed, "Towed", towedId),
            },
            new List<ManifestShip>
            {
                new(
                    ShipA,
                    P1,
                    "Atlas Carrier",
                    bp,
                    new Dictionary<int, float>(),
                    new List<ItemStack>
                    {
                        new("drone_combat", 2),
                        new("drone_salvage", 1),
                        new("drone_repair", 1),
                    },
                    new List<ItemStack> { new("jump_fuel_cell", 4) },
                    new List<CrewAssignment> { new(P1, CrewStation.Pilot) }
                ),
                new(
                    ShipB,
                    P2,
                    "Docked Dart",
                    Starter("starter_fighter_dart"),
                    new Dictionary<int, float>(),
                    new List<ItemStack>(),
                    new List<ItemStack> { new("jump_fuel_cell", 2) },
                    new List<CrewAssignment> { new(P2, CrewStation.Pilot) }
                ),
                new(
                    p4,
                    P3,
                    "Prospector",
                    Starter("starter_prospector"),
                    new Dictionary<int, float>(),
                    new List<ItemStack>(),
                    new List<ItemStack> { new("jump_fuel_cell", 2) },
                    new List<CrewAssignment> { new(P3, CrewStation.Pilot) }
                ),
                new(
                    dart,
                    towed,
                    "Towed Dart",
                    Starter("starter_fighter_dart"),
                    new Dictionary<int, float>(),
                    new List<ItemStack>(),
                    new List<ItemStack> { new("jump_fuel_cell", 2) },
                    new List<CrewAssignment> { new(towed, CrewStation.Pilot) }
                ),
            },
            DateTimeOffset.UtcNow,
            25,
            0.10f,
            "cooperative_operation",
            false
        );
        // The docking pair is added to the reparsed JSON rather than passed to the RaidManifest
        // constructor. Assigning the key replaces any "docked" value the serializer may already
        // have written.
        var obj = JsonNode.Parse(BraratoJson.Serialize(manifest, true))!.AsObject();
        obj["docked"] = new JsonArray(
            new JsonObject { ["shipId"] = ShipB.ToString(), ["carrierShipId"] = ShipA.ToString() }
        );
        // Indented output keeps the file easy to read by hand.
        File.WriteAllText(Path.Combine(dir, "manifest.json"), obj.ToJsonString(new() { WriteIndented = true }));
        // Each of the four players, including the towed one, gets a token for this raidId, named
        // by role so the files are easy to tell apart.
        foreach (var (name, pid) in new[] { ("carrier", P1), ("dart", P2), ("miner", P3), ("towed", towed) })
            File.WriteAllText(
                Path.Combine(dir, $"token_{name}.txt"),
                TestFixture.Token(pid, raidId, 3600)
            );
        GD.Print($"DEMO written to {dir} (secret test-raid-ticket-secret)");
    }
}
