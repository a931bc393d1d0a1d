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
        void TryShot() { if (!shot) { shot = true; SaveScreenshotAndQuit(); } }
        _player.Hotbar.Hold(spectrometer); // Hold the spectrometer, rather than whatever you already had.
        var aimed = _player.Target;
        if (aimed != null)
        {
            var hit = aimed.Value;
            // hit is copied out now, so the harvest goes to the block aimed at when the demo
            // began, even if the view moves in the half second.
            GetTree().CreateTimer(0.5, processAlways: true).Timeout += () => _client.Analyse(spectrometer, hit.Block); // Reading the target you're looking at measures it.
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
        void TryShot() { if (!shot) { shot = true; SaveScreenshotAndQuit(); } }
        GetTree().CreateTimer(1.0, processAlways: true).Timeout += () => OpenStationNearby("tester");
        GetTree().CreateTimer(2.0, processAlways: true).Timeout += () => _benchScreen.Demo("clamp");
        GetTree().CreateTimer(3.0, processAlways: true).Timeout += () => _benchScreen.Demo("hang");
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
        if (!_client.Inventory.Any(e => e.Item == ItemRegistry.CastKey("pick_head_alloy_Hd99.2_Dv0.8", "sand")))
            GD.PrintErr("No cast part is carried: give NAME pick_head_alloy_Hd99.2_Dv0.8:sand 1 first, and give NAME twigs 1 and give NAME charcoal 20.");
        _awaitingSmithy = true;
        bool shot = false;
        void TryShot() { if (!shot) { shot = true; SaveScreenshotAndQuit(); } }
        GetTree().CreateTimer(1.0, processAlways: true).Timeout += () => OpenStationNearby("smithy"); // The smithy...
        GetTree().CreateTimer(2.0, processAlways: true).Timeout += () => _benchScreen.Demo("light");   // ...and heat for the plate.
        double started = _elapsed;
        GetTree().CreateTimer(3.0, processAlways: true).Timeout += () =>
        {
            // The smithy's state stays empty unless the host took the work, so this guards the
            // steps below.
            if (_client.Station?.Smithy is null) { GD.PrintErr("The work never reached the host: hammering at a forge needs a cast part carried, with fuel and charcoal beside it."); return; }
            // The first piece the smithy works, when one is carried.
            if (_client.Inventory.Select(e => e.Item).FirstOrDefault(i => Brarato.Core.Stations.Smithy.IsPiece(_client.Items, i)) is { } piece) _player.Hotbar.Hold(piece); // The cast part in hand.
            // The smithy's own demo heats the piece and works it, and quenches it when asked.
            _benchScreen.Demo(quench ? "quench" : "smithy");
            _benchScreen.Demo("work=pick_693");
            if (quench) _benchScreen.Demo("water");  // Under water now; left on the anvil it would only cool back in the air.
            GetTree().CreateTimer(2.0, processAlways: true).Timeout += () => _benchScreen.Demo("anvil");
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
        void TryShot() { if (!shot) { shot = true; SaveScreenshotAndQuit(); } }
        _player.Hotbar.Hold(mortar);
        GetTree().CreateTimer(1.0, processAlways: true).Timeout += () => _client.Pan(PanCommand.Swirl);
        double started = _elapsed;
        GetTree().CreateTimer(SmokeDemoBackSeconds, processAlways: true).Timeout += () =>
        {
            // The pan's state is empty when the swirl turned nothing up, and no washing done prints
            // as "(never)".
            if (_client.PanState is { IsEmpty: false } picked)
                GD.Print($"Demo: panned {picked.Item} - {picked.Kg:F3} kg, the {(picked.Glints ? "glints" : "heavy minerals on the bottom")}, to swirl.");
            else
                GD.PrintErr($"The pan found nothing, even with the work reported {(_client.PanState.Washed is > 0 and var v ? v.ToString("F1") : "(never)")} worker-minutes.");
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
        void TryShot() { if (!shot) { shot = true; SaveScreenshotAndQuit(); } }
        GetTree().CreateTimer(1.0, processAlways: true).Timeout += () => OpenStationNearby(block);
        GetTree().CreateTimer(2.0, processAlways: true).Timeout += () => _benchScreen.Demo(step);
        double started = _elapsed;
        GetTree().CreateTimer(3.0, processAlways: true).Timeout += () => GD.Print(_client.StationLog.LastOrDefault().Text is { } n ? $"Demo: {n}" : $"The {block} sent no notice {_elapsed - started:F1} seconds in.");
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
        void TryShot() { if (!shot) { shot = true; SaveScreenshotAndQuit(); } }

        if (!_client.Inventory.Any(e => e.ItemId == "brassy_ore:0.2"))
            GD.PrintErr("No ore is carried: give NAME brassy_ore 20 0.2 first, and give NAME twigs 1 and give NAME charcoal 30.");
        GetTree().CreateTimer(1.0, processAlways: true).Timeout += () => OpenStationNearby("furnace"); // Kindling...
        GetTree().CreateTimer(2.0, processAlways: true).Timeout += () => _benchScreen.Demo("run");      // ...and heat.
        double started = _elapsed;
        GetTree().CreateTimer(3.0, processAlways: true).Timeout += () =>
        {
            // With neither a flue nor a flue presence the demo stops before holding the ore.
            if (_client.Station?.Flue is null) { GD.PrintErr("Nothing carries a Flue: stand an es-style furnace (manage_clouds ore) into a clear face somewhere, next to a bundled flue."); return; }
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
        GetTree().CreateTimer(1.0, processAlways: true).Timeout += () => OpenStationNearby("chemistry_bench"); // The bench, ...
        double started = _elapsed;
        double? fizzing = null;
        bool assaying = false;
        var chemistry = new ChemistryDemo { main = this, shot = shot, started = started, fizzing = fizzing, assaying = assaying, assay = assay };
        GetTree().CreateTimer(2.0, processAlways: true).Timeout += chemistry.OpenChemistry; // ...and its work on the brazier.
        GetTree().CreateTimer(3.0, processAlways: true).Timeout += () =>
        {
            // The bench must be open before its pot is watched.
            if (_client.Station?.Chemistry is null) { GD.PrintErr("No chemistry bench carried in the bundle."); return; }
            chemistry.Watch();
        };
        if (_settings.SnapSeconds > 0)
            GetTree().CreateTimer(_settings.SnapSeconds, processAlways: true).Timeout += chemistry.TakeShot;
        GD.Print(assay ? "Demo: the chemistry bench, assaying crushed green crust." : "Demo: the chemistry bench, crushed green crust in sour water on the brazier.");
    }

    void DemoHaze()
    {
        _awaitingHaze = true;
        bool shot = false;
        // Prints every notice received from now on, not only those from the souring test.
        _client.NoticeReceived += n => GD.Print($"Demo: told \"{n}\"");
        double started = _elapsed;
        var haze = new HazeDemo { main = this, shot = shot, started = started };
        GetTree().CreateTimer(1.0, processAlways: true).Timeout += haze.Watch;
        if (_settings.SnapSeconds > 0)
            GetTree().CreateTimer(_settings.SnapSeconds, processAlways: true).Timeout += haze.TakeShot;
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
        var watch = new SaplingDemo { main = this, shot = shot, sapling = (ushort)sapling, feet = feet, planted = new List<BlockPos>() };
        var seeds = _client.Inventory.Where(e => watch.IsSeed(e)).Select(e => e.Item).Distinct().ToList();
        var planted = watch.planted;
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
                // The seed is held before it is sown, and both run in one timer so that order
                // holds.
                _player.Hotbar.Hold(seed);
                _client.UseItem(seed, space);
            };
        }
        // With no seeds the loop ran zero times, and only the watch from 1 s follows.
        if (seeds.Count == 0) GD.PrintErr("Demo: no seeds carried (type give NAME seeds_leaves 0.005 first); only a stump's shoot can be shown.");

        double started = _elapsed;
        watch.started = started;
        GetTree().CreateTimer(1.0, processAlways: true).Timeout += watch.Watch;
        GetTree().CreateTimer(20.0, processAlways: true).Timeout += () => watch.TakeShot();
        if (_settings.SnapSeconds > 0)
            GetTree().CreateTimer(_settings.SnapSeconds, processAlways: true).Timeout += () => watch.TakeShot();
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
        var notebook = new NotebookDemo { main = this, shot = shot, before = before };
        if (sheet)
        {
            // Read now, while Patterns is known to be non-empty.
            var template = _client.Patterns[0].Item1;
            GetTree().CreateTimer(1.0, processAlways: true).Timeout += () => _client.CopyPattern(template);
            GD.Print($"Demo: copying the template \"{template}\" onto a pattern sheet.");
        }
        else
        {
            GetTree().CreateTimer(SmokeDemoBackSeconds, processAlways: true).Timeout += notebook.OpenSubstances;
            GetTree().CreateTimer(3.0, processAlways: true).Timeout += notebook.CopyShownPage;
        }
        // The new copy is read once it is carried, which brings the page.
        GetTree().CreateTimer(3.2, processAlways: true).Timeout += notebook.WatchForCopy;
        _client.PageRead += notebook.OnPageCopied;     // Shoot once the page arrives...
        // Only keys absent from the snapshot count as new, and the newest (the highest number)
        // is held. If none has arrived by 1.2 s, the hand stays as it was.
        GetTree().CreateTimer(1.2, processAlways: true).Timeout += () => { var fresh = _client.Inventory.Select(e => e.Item).Where(CopiedPage.IsCopyKey).Where(k => !before.Contains(k)).OrderByDescending(k => CopiedPage.NumberOf(k, sheet ? ItemKind.PatternSheet : ItemKind.CopiedPage)).FirstOrDefault(); if (fresh != null) _player.Hotbar.Hold(fresh); };
        GetTree().CreateTimer(15.0, processAlways: true).Timeout += notebook.TakeShot;      // ...or give up after 15.
    }
}
