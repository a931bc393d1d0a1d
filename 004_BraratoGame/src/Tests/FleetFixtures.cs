/*
 * Builds a fixed set of test ship blueprints in code, writes them as JSON files into a fixtures
 * folder under the project root, and reads them back into a name-keyed set. The nested builder B
 * records every grid cell its accepted modules occupy and quietly drops any placement that would
 * overlap, so the authored layouts never collide. Build feeds Write, while Load only reads
 * whatever JSON sits in the folder. FixtureSet lookups that miss the loaded entries fall back to
 * reading a file from an "owner" subfolder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Tests;

public sealed class FixtureSet : Dictionary<string, Blueprint>
{
    /// <summary>
    /// Because this hides the base method with new, the fallback runs only when called through a
    /// FixtureSet-typed reference. A miss reads Dir/owner/name.json on every call without storing
    /// it, and gives false with a null blueprint when that file is absent.
    /// </summary>
    public new bool TryGetValue(string name, [MaybeNullWhen(false)] out Blueprint bp)
    {
        if (base.TryGetValue(name, out bp)) return true;
        var p = Path.Combine(FleetFixtures.Dir, "owner", name + ".json");
        bp = File.Exists(p) ? BlueprintSerializer.Deserialize(File.ReadAllText(p)) : null;
        return bp is not null;
    }
}

public static class FleetFixtures
{
    public static string Dir => Path.Combine(ProjectSettings.GlobalizePath("res://"), "tests", "fixtures");

    private static byte Rot(Direction forward, Direction up = Direction.PosY) => GridRotation.FromForwardUp(forward, up);

    /// <summary>
    /// Every call creates fresh Guid ids, so two builds of the same layout differ in Id.
    /// </summary>
    public static Dictionary<string, Blueprint> Build()
    {
        var d = new Dictionary<string, Blueprint>();

        // tiny: 12 modules.
        var b1 = new B("tiny_fighter")
            .Add("cockpit", 0, 0, -2)
            .Add("reactor_s", 0, 0, 0)
            .Add("structure_block_s", -1, 0, 0).Add("structure_block_s", 1, 0, 0)
            .Add("engine_main_s", -1, 0, 1).Add("engine_main_s", 1, 0, 1)
            .Add("cannon_s", -1, 1, -1).Add("cannon_s", 1, 1, -1)
            .Add("structure_block_s", -1, 0, -1).Add("structure_block_s", 1, 0, -1)
            .Add("thruster_rcs", 0, 1, 0).Add("cooler", 0, -1, 0);
        d["tiny_fighter"] = b1.Bp;

        // long thin Z.
        var b2 = new B("long_hauler_neck")
            .Add("command_bridge", 0, 0, -3)
            .Line("corridor", 0, 0, -1, -1).Line("corridor", 1, 0, -1, -1)
            .Add("reactor_m", -2, -2, -2)
            .Line("corridor", 0, 0, 0, 5);
        // Five columns (x from -2 to 2) times four rows (z from 6 to 9) give up to 20 cargo
        // containers at y=0 and 20 structure blocks beneath them at y=-1.
        for (int x = -2; x <= 2; x++) b2.Line("cargo_container", x, 0, 6, 9).Line("structure_block_s", x, -1, 6, 9);
        b2.Add("engine_main_m", -2, -1, 10).Add("engine_main_m", 1, -1, 10)
          .Add("airlock", 1, 0, 2).Add("sensor_array", 0, 1, -1);
        d["long_hauler_neck"] = b2.Bp;

        // wide flat: corridor walkway at |x| <= 1, light armour outboard.
        var b3 = new B("wide_flat_gunship").Add("cockpit", 0, 0, -4);
        // For example, x of -1, 0 and 1 gets corridor and |x| of 2 or 3 gets armour, each over z
        // from -2 to 2, filling 7×5 = 35 cells.
        for (int x = -3; x <= 3; x++) b3.Line(Math.Abs(x) <= 1 ? "corridor" : "armor_plate_light", x, 0, -2, 2);
        b3.Add("turret_station", -2, 1, -1).Add("turret_station", 2, 1, -1).Add("cannon_heavy", -1, 1, 0)
          .Add("reactor_m", -1, -2, -1)
          .Add("engine_main_m", -3, 0, 3).Add("engine_main_m", 2, 0, 3).Add("engine_main_s", 0, 0, 3);
        d["wide_flat_gunship"] = b3.Bp;

        // tall + asymmetric.
        var b4 = new B("tall_asym_miner").Add("cockpit", 0, 0, -2).Line("corridor", 0, 0, 0, 2);
        for (int y = 1; y <= 5; y++) b4.Add("structure_block_s", 1, y, 1).Add("structure_block_s", 1, y, 2);
        b4.Add("mining_laser", 1, 6, 0, Rot(Direction.NegZ))
          .Add("cargo_container", -1, 0, 0).Add("cargo_container", -1, 0, 1)
          .Add("reactor_s", 1, 0, 1).Add("engine_main_s", 0, 0, 3).Add("engine_main_s", -1, 0, 3)
          .Add("sensor_array", 1, 6, 1).Add("tractor_beam", -1, 0, -1);
        d["tall_asym_miner"] = b4.Bp;

        // U-shaped ring of corridors plus engines
        var ring = new B("ring_u").Add("cockpit", 0, 0, -3);
        for (int x = -3; x <= 3; x++) ring.Add("corridor", x, 0, -1);
        ring.Line("corridor", -3, 0, 0, 4).Line("corridor", 3, 0, 0, 4)
            .Add("reactor_s", 0, 0, -2)
            .Add("engine_main_s", -3, 0, 5).Add("engine_main_s", 3, 0, 5)
            .Add("cannon_s", -3, 1, 0).Add("cannon_s", 3, 1, 0).Add("airlock", 0, 0, 0);
        d["ring_u"] = ring.Bp;

        // sideways engines: directional modules facing ±X
        var b6 = new B("sideways_engines").Add("cockpit", 0, 0, -2).Line("corridor", 0, 0, 0, 3)
          .Add("reactor_s", 0, -1, 1)
          .Add("engine_main_s", 1, 0, 1, Rot(Direction.PosX, Direction.PosY))
          .Add("engine_main_s", -2, 0, 1, Rot(Direction.NegX, Direction.PosY))
          .Add("engine_main_s", 0, 0, 4)
          .Add("structure_block_s", 1, 0, 3).Add("structure_block_s", -1, 0, 3);
        d["sideways_engines"] = b6.Bp;

        // deliberately irregular, grown at random from a fixed seed.
        var b7 = new B("sprawling_irregular")
            .Add("cockpit", 0, 0, -2).Add("corridor", 0, 0, 0).Add("corridor", 0, 0, 1);
        // With the fixed seed the growth repeats from run to run, as long as the module footprints
        // stay the same.
        var r7 = new Random(77);
        var kinds = new[] { "corridor", "structure_block_s", "cargo_container", "reactor_s", "armor_plate_light", "battery", "cooler", "structure_block_m" };
        var brarato = new List<Int3> { new(0,0,0), new(0,0,1) };
        // Growth stops at 45 modules or after 4000 tries, whichever comes first, so the ship can
        // end up with fewer than 45. The count includes the three modules placed first.
        for (int g = 0; b7.Bp.Modules.Count < 45 && g < 4000; g++)
        {
            // Each try picks an already placed anchor and steps one unit in one of six directions.
            var at = brarato[r7.Next(brarato.Count)] + Directions.ToInt3(Directions.All[r7.Next(6)]);
            // Comparing the count before and after is the only way to tell whether B.Add skipped
            // an overlapping placement.
            int before = b7.Bp.Modules.Count;
            b7.Add(kinds[r7.Next(kinds.Length)], at.X, at.Y, at.Z);
            // Only successful placements join the brarato, so every new module touches one that
            // was actually placed.
            if (b7.Bp.Modules.Count > before) brarato.Add(at);
        }
        // These engines are added after growth, so either one is dropped if growth already took
        // its cell.
        b7.Add("engine_main_s", 0, 0, 2).Add("engine_main_s", 1, 0, 2);
        d["sprawling_irregular"] = b7.Bp;

        d["max256"] = HullSkinTests.Grown(256, 256);
        return d;
    }

    public static void Write()
    {
        // Existing files with the same names are overwritten, and other files in the folder are
        // left alone.
        Directory.CreateDirectory(Dir);
        foreach (var (name, bp) in Build())
            File.WriteAllText(Path.Combine(Dir, name + ".json"), BlueprintSerializer.Serialize(bp, true));
    }

    public static FixtureSet Load()
    {
        var set = new FixtureSet();
        // A missing folder gives an empty set. Only top-level files are read, so the owner
        // subfolder is reached only through TryGetValue. Sorting the paths fixes the load order.
        if (Directory.Exists(Dir))
            foreach (var f in Directory.GetFiles(Dir, "*.json").Order())
                set[Path.GetFileNameWithoutExtension(f)] = BlueprintSerializer.Deserialize(File.ReadAllText(f));
        return set;
    }

    private sealed class B
    {
        public readonly Blueprint Bp;
        /// <summary>
        /// Holds every cell claimed by accepted modules, including each cell of multi-cell
        /// footprints.
        /// </summary>
        private readonly HashSet<Int3> _occ = new();

        public B(string name) => Bp = new Blueprint { Id = Guid.NewGuid(), Name = name };

        /// <summary>
        /// Resolves the rotated footprint of the module definition. If any cell is already taken,
        /// nothing changes and the builder is returned so chained calls carry on.
        /// </summary>
        public B Add(string id, int x, int y, int z, byte rot = 0)
        {
            var def = GameData.Modules.Get(id);
            var cells = ShipGrid.Resolve(new PlacedModule { ModuleId = id, Position = new Int3(x, y, z), Rotation = rot }, def).Cells;
            if (cells.Any(_occ.Contains)) return this;
            Bp.Add(id, new Int3(x, y, z), rot);
            foreach (var c in cells) _occ.Add(c);
            return this;
        }

        /// <summary>
        /// Both ends are inclusive, so z0 of 6 and z1 of 9 place four modules, and z0 &gt; z1
        /// places none.
        /// </summary>
        public B Line(string id, int x, int y, int z0, int z1)
        {
            for (int z = z0; z <= z1; z++) Add(id, x, y, z);
            return this;
        }
    }
}
