using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Brarato.Core.Items;
using Brarato.Core.Research;
using Brarato.Core.World;
using Brarato.Net;
using Godot;
using GVector3 = Godot.Vector3;
using GVector2 = Godot.Vector2;
using CVector3 = System.Numerics.Vector3;

namespace Brarato.Client;

public partial class Main : Node3D
{
    /// <summary>
    /// TryShot is called on the second reading card, at 12 s, and at the snap time when one is set.
    /// </summary>
    void DemoSpectrometer()
    {
        string spectrometer = _client.SpectrometerCarried; // Every new character carries their spectrometer from the start.
        if (spectrometer == null) { GD.PrintErr("No spectrometer is carried: every new character has one."); return; }
        _awaitingReading = true;
        int cards = 0;
        bool shot = false;
        _player.Hotbar.Hold(spectrometer); // Hold the spectrometer, rather than whatever you already had.
        var aimed = _player.Target;
        if (aimed != null)
        {
            var hit = aimed.Value;
            // hit is copied out now, so the harvest goes to the block aimed at when the demo
            // began, even if the view moves in the half second.
            GetTree().CreateTimer(0.5, processAlways: true).Timeout += () => _client.SendHarvest(hit.Block, hit.Face); // Harvesting the target you're looking at measures it.
            GD.Print($"Demo: reading {hit.Block} with the spectrometer.");
        }
        _client.ReadingArrived += _ => { cards++; if (cards >= 2) TryShot(); };           // One card for it, one for the ore.
        // Like every timer here, this one runs even while the scene tree is paused.
        GetTree().CreateTimer(12.0, processAlways: true).Timeout += TryShot;       // Give up after 12 s.
        // Counted from the harvest sent at 0.5 s. With SnapSeconds 3 the still is taken at 3.5 s.
        if (_settings.SnapSeconds > 0)
            // Also take a still after a fixed moment, whatever the cards have done.
            GetTree().CreateTimer(0.5 + _settings.SnapSeconds, processAlways: true).Timeout += TryShot;
    }

    void DemoTester()
    {
        _awaitingBend = true;
        bool shot = false;
        GetTree().CreateTimer(1.0, processAlways: true).Timeout += () => _client.SendComponentUse("clay_ruler", "bend");
        GetTree().CreateTimer(2.0, processAlways: true).Timeout += () => _client.SendComponentUse("clay_ruler", "use");
        GetTree().CreateTimer(3.0, processAlways: true).Timeout += () => _client.SendComponentUse("clay_ruler", "use");
        GetTree().CreateTimer(ChemistryFizzSeconds, processAlways: true).Timeout += TryShot;
        GD.Print("Demo: the material tester, bending a rod.");
    }

    /// <summary>
    /// A missing cast part only warns. The check at 3 s stops the work when no forge reached the
    /// host.
    /// </summary>
    void DemoSmithy(bool quench)
    {
        // `--demo=quenching` hammers the piece under water.
        if (!_client.Inventory.Any(e => e.ItemId == PartKey("pick_head_alloy_Hd99.2_Dv0.8", "sand")))
            GD.PrintErr("No cast part is carried: give NAME pick_head_alloy_Hd99.2_Dv0.8:sand 1 first, and give NAME twigs 1 and give NAME charcoal 20.");
        _awaitingSmithy = true;
        bool shot = false;
        GetTree().CreateTimer(1.0, processAlways: true).Timeout += () => _client.SendSelfCommand("give twigs 1");     // Fuel...
        GetTree().CreateTimer(2.0, processAlways: true).Timeout += () => _client.SendSelfCommand("give charcoal 20"); // ...and heat for the plate.
        double started = _elapsed;
        GetTree().CreateTimer(3.0, processAlways: true).Timeout += () =>
        {
            // Forges stays empty unless the host took the work, so this guards the Forges[0] and
            // index use below.
            if (_client.Forges.Count == 0) { GD.PrintErr("The work never reached the host: hammering at a forge needs a cast part carried, with fuel and charcoal beside it."); return; }
            // Falls back to any cast part when no matching species is carried.
            _player.Hotbar.Hold(CastTheSmithy.FindSpecies(_client) ?? CastTheSmithy.AnyCastPart(_client)); // The cast part in hand.
            // When no piece is hottest, the first forge stands in. The same index goes to the hit
            // and to the quench.
            int index = _client.Forges.IndexOf(CastTheSmithy.Hottest(_client) ?? _client.Forges[0]); // The hottest piece.
            _client.SendForgeHit(index, 90);
            _client.SendWorkbenchBlank("pick_693");
            if (quench) _client.SendQuench(index);  // Under water now; left on the anvil it would only cool back in the air.
            GetTree().CreateTimer(2.0, processAlways: true).Timeout += () => _client.SendComponentUse("workbench", "cast");
        };
        GD.Print(quench ? "Demo: the smithy, quenching a piece and warming it on the plate." : "Demo: the smithy, hammering a cast part sound.");
    }

    void DemoPan()
    {
        // A pan in hand, swirled in water.
        string mortar = _client.Inventory.Select(e => e.ItemId).FirstOrDefault(id => id.StartsWith("pan_wood:"));
        // Pan keys carry a suffix after the colon, so the pan is matched by prefix. null means no
        // pan is carried.
        if (mortar == null) { GD.PrintErr("No pan is carried: give NAME pan_wood 1.5 first, and give NAME imber_gravel 10 0.0005 and wade NAME."); return; }
        _awaitingPan = true;
        bool shot = false;
        _player.Hotbar.Hold(mortar);
        GetTree().CreateTimer(1.0, processAlways: true).Timeout += () => _client.SendPanSwirl();
        double started = _elapsed;
        GetTree().CreateTimer(SmokeDemoBackSeconds, processAlways: true).Timeout += () =>
        {
            // PannedOre is null when the swirl turned nothing up, and a null PanWashing prints as
            // "(never)".
            if (_client.PannedOre is { } picked)
                GD.Print($"Demo: panned {picked.Ore} - {picked.PPM:F0} ppm, the {(picked.WithinBlock ? "block" : "heavy minerals on the bottom")}, to swirl.");
            else
                GD.PrintErr($"The pan found nothing, even with the work reported {(_client.PanWashing is {} v ? v.ToString("F1") : "(never)")} worker-minutes.");
        };
        GetTree().CreateTimer(ChemistryFizzSeconds, processAlways: true).Timeout += TryShot;
        if (_settings.SnapSeconds > 0)
            GetTree().CreateTimer(_settings.SnapSeconds, processAlways: true).Timeout += TryShot;
        GD.Print("Demo: the pan, swirled in water.");
    }

    void DemoWashing(string block, string step)
    {
        _awaitingWash = true;
        bool shot = false;
        GetTree().CreateTimer(1.0, processAlways: true).Timeout += () => _client.SendComponentUse("shovel", "use");
        GetTree().CreateTimer(2.0, processAlways: true).Timeout += () => _client.SendComponentUse(block + ":cobble", "use");
        double started = _elapsed;
        GetTree().CreateTimer(3.0, processAlways: true).Timeout += () => GD.Print(_client.NoticeFor(started, 0) is { } n ? $"Demo: {n}" : $"The {block} sent no notice {_elapsed - started:F1} seconds in.");
        if (_settings.SnapSeconds > 0)
            GetTree().CreateTimer(_settings.SnapSeconds, processAlways: true).Timeout += TryShot;
        GD.Print($"Demo: the {block.Replace('_', ' ')}, washing or grinding what's carried.");
    }

    /// <summary>
    /// Only the exact key brassy_ore:0.2 counts as carried ore, and its absence only warns.
    /// </summary>
    void DemoFlue(string which)
    {
        _awaitingFlue = true;
        bool shot = false;

        if (!_client.Inventory.Any(e => e.ItemId == "brassy_ore:0.2"))
            GD.PrintErr("No ore is carried: give NAME brassy_ore 20 0.2 first, and give NAME twigs 1 and give NAME charcoal 30.");
        GetTree().CreateTimer(1.0, processAlways: true).Timeout += () => _client.SendComponentUse("twigs", "use");    // Kindling...
        GetTree().CreateTimer(2.0, processAlways: true).Timeout += () => _client.SendComponentUse("charcoal", "use"); // ...and heat.
        double started = _elapsed;
        GetTree().CreateTimer(3.0, processAlways: true).Timeout += () =>
        {
            // With neither a flue nor a flue presence the demo stops before holding the ore.
            if (_client.Flues.Count == 0 && _client.FluePresences.Count == 0) { GD.PrintErr("Nothing carries a Flue: stand an es-style furnace (manage_clouds ore) into a clear face somewhere, next to a bundled flue."); return; }
            _player.Hotbar.Hold("brassy_ore:0.2"); // And hold the ore.
        };
        if (_settings.SnapSeconds > 0)
            GetTree().CreateTimer(_settings.SnapSeconds, processAlways: true).Timeout += TryShot;

        GD.Print(which switch
        {
            "smoke" => "Demo: a furnace's chimney smoke, its ore roasting.",
            "condenser" => "Demo: a flue and condenser's own screen, after its furnace roasts ore.",
            _ => "Demo: the furnace's Flue and condenser view, roasting ore.",
        });
    }

    void DemoChemistry(bool assay)
    {
        if (!_client.Inventory.Any(e => e.ItemId.StartsWith("clay_pot:")))
            GD.PrintErr("No vessel is carried: give NAME clay_pot 5 first, with the rest Main.cs's header lists for --demo=chemistry.");
        _awaitingChemistry = true;
        bool shot = false;
        GetTree().CreateTimer(1.0, processAlways: true).Timeout += () => _client.SendSelfCommand("give twigs 1"); // Brazier fuel, ...
        GetTree().CreateTimer(2.0, processAlways: true).Timeout += () => _client.SendSelfCommand("give charcoal 20"); // ...and heat.
        double started = _elapsed;
        double? fizzing = null;
        bool assaying = false;
        GetTree().CreateTimer(3.0, processAlways: true).Timeout += () =>
        {
            // Guards Tables[0] below. The bench and the brazier must both be there.
            if (_client.Tables.Count == 0 || _client.Brazier == null) { GD.PrintErr("No chemistry bench carried in the bundle."); return; }
            var bench = _client.Tables[0];
            _client.SendHarvest(bench.Position);
            var basin = _client.Inventory.First(e => e.ItemId.StartsWith("clay_pot:"));
            _client.SendComponentUse(basin.ItemId, "use");
        };
        if (_settings.SnapSeconds > 0)
            GetTree().CreateTimer(_settings.SnapSeconds, processAlways: true).Timeout += TryShot;
        GD.Print(assay ? "Demo: the chemistry bench, assaying crushed green crust." : "Demo: the chemistry bench, crushed green crust in sour water on the brazier.");
    }

    void DemoHaze()
    {
        _awaitingHaze = true;
        bool shot = false;
        // Prints every notice received from now on, not only those from the souring test.
        _client.NoticeReceived += n => GD.Print($"Demo: told \"{n}\"");
        double started = _elapsed;
        GetTree().CreateTimer(1.0, processAlways: true).Timeout += () => _client.SendSelfCommand("test-souring");
        if (_settings.SnapSeconds > 0)
            GetTree().CreateTimer(_settings.SnapSeconds, processAlways: true).Timeout += TryShot;
        GD.Print("Demo: the sour haze over land fumes have soured.");
    }

    void DemoSapling()
    {
        _awaitingSapling = true;
        bool shot = false;
        int sapling = _client.Blocks.ByKey("sapling").Id;
        _client.NoticeReceived += n => GD.Print($"Demo: told \"{n}\"");

        // Plant each carried kind of seed in a row ahead, on the first solid ground below.
        var feet = _player.FeetPosition;
        // At yaw 0 forward is (0, 0, -1), Godot's facing direction, and side is (1, 0, 0), to the
        // right. The two stay perpendicular at any yaw.
        var forward = new CVector3(-MathF.Sin(_player.Yaw), 0, -MathF.Cos(_player.Yaw)); // The yaw's own forward.
        var side = new CVector3(MathF.Cos(_player.Yaw), 0, -MathF.Sin(_player.Yaw));
        // Distinct, so each kind is planted once however many stacks carry it.
        var seeds = _client.Inventory.Where(e => e.ItemId.IsSeedStated()).Select(e => e.ItemId).Distinct().ToList();
        var planted = new List<BlockPos>();
        for (int i = 0; i < seeds.Count; i++)
        {
            // Seeds are centred on the line of sight, one metre apart. With three seeds the side
            // offsets are -1, 0 and +1 m; with four they run from -1.5 to +1.5 m.
            var ground_at = feet + forward * 2.5f + side * (i - (seeds.Count - 1) / 2f);
            var space = BlockPos.FromMeters(ground_at.X, feet.Y + 1.5f, ground_at.Z); // A metre and a half above the feet, scanning down from there.
            while (space.Y > BlockPos.FromMeters(0, feet.Y, 0).Y - 6 && !_client.World.IsSolid(space)) space = space.Offset(0, -1, 0);
            // The for variable i is shared by every pass, so the seed is copied here for the timer
            // below to use.
            var seed = seeds[i];
            // The scan stops at the first solid block, or six blocks below the feet if there is
            // none. The cell one above it is where the seed is dropped.
            space = space.Offset(0, 1, 0);
            planted.Add(space);
            // Drops are staggered half a second apart, at 0.4, 0.9, 1.4 s and so on.
            GetTree().CreateTimer(0.4 + 0.5 * i, processAlways: true).Timeout += () =>
            {
                // The seed is given before it is dropped, and both run in one timer so that order
                // holds.
                _client.SendSelfCommand($"give {seed} 0.005");
                _client.SendDrop(seed, space, Quaternion.Identity, 0f, false);
            };
        }
        // With no seeds the loop ran zero times, and only the dig at 1 s follows.
        if (seeds.Count == 0) GD.PrintErr("Demo: no seeds carried (type give NAME seeds_leaves 0.005 first); only a stump's shoot can be shown.");

        double started = _elapsed;
        GetTree().CreateTimer(1.0, processAlways: true).Timeout += () => _client.SendDig(sapling);
        GetTree().CreateTimer(20.0, processAlways: true).Timeout += () => TryShot();
        if (_settings.SnapSeconds > 0)
            GetTree().CreateTimer(_settings.SnapSeconds, processAlways: true).Timeout += () => TryShot();
        // Invariant keeps 2.5 printed with a dot under any culture.
        GD.Print(FormattableString.Invariant($"Demo: planting {seeds.Count} kinds of seed in a row 2.5 m ahead: {string.Join(", ", seeds)}."));
    }

    void DemoCopy(bool sheet)
    {
        // Editions need a blank page first: the copying machine prints on paper, not on nothing.
        if (!_client.CarriesPaper) { GD.PrintErr("No thin pale sheet is carried to copy onto: give NAME blank_page 2 first."); return; }
        // Patterns[0] is read below, so an empty list stops a sheet copy here.
        if (sheet && _client.Patterns.Count == 0) { GD.PrintErr("No template to copy onto a sheet: save one at a tool bench's Shape tab first."); return; }
        _awaitingCopy = true;
        bool shot = false;
        // Copy keys carried before copying, so the hold below can tell the fresh page from older
        // ones.
        var before = _client.Inventory.Select(e => e.ItemId).Where(CopiedPage.IsCopyKey).ToHashSet();
        if (sheet)
        {
            // Read now, while Patterns is known to be non-empty.
            var template = _client.Patterns[0].Item1;
            GetTree().CreateTimer(1.0, processAlways: true).Timeout += () => _client.SendWorkbenchCopyFill(template);
            GD.Print($"Demo: copying the template \"{template}\" onto a pattern sheet.");
        }
        else
        {
            GetTree().CreateTimer(SmokeDemoBackSeconds, processAlways: true).Timeout += () => _client.SendWorkbenchCopy();
            GetTree().CreateTimer(3.0, processAlways: true).Timeout += () => _player.PlayUseAnimationReplay();
        }
        _client.PageRead += _ => TryShot();     // Shoot once the page arrives...
        // Only keys absent from the snapshot count as new, and the one with the best OutputQuality
        // is held. If none has arrived by 1.2 s, the hand stays as it was.
        GetTree().CreateTimer(1.2, processAlways: true).Timeout += () => { var fresh = _client.Inventory.Select(e => e.ItemId).Where(CopiedPage.IsCopyKey).Where(k => !before.Contains(k)).OrderByDescending(k => k.OutputQuality()).FirstOrDefault(); if (fresh != null) _player.Hotbar.Hold(fresh); };
        GetTree().CreateTimer(15.0, processAlways: true).Timeout += TryShot;      // ...or give up after 15.
    }
}
