using Godot;
using Brarato.Core.Items;
using Brarato.Core.Blueprints;
using Brarato.Core.World;
using Brarato.Net;
using System.Linq;
using System.Collections.Generic;
using Vector3 = System.Numerics.Vector3;

namespace Brarato.Client;

public partial class Main : Node3D
{
    /// <summary>Runs the scripted demo the settings name, for automated screenshot and metrics runs.</summary>
    void RunScriptedEdits()
    {
        var demo = new ScriptedDemo { main = this };
        if (_settings.Demo is "place" or "drop")
        {
            string? loose = _client.Inventory.FirstOrDefault(it => demo.IsPlaceable(it)).Item;
            if (loose is not null)
            {
                demo.loose = loose;
                _player.Hotbar.Hold(loose);
                if (_settings.Demo == "drop")
                {
                    // The held dirt is dropped at 0.5 s, and the nearest remains are taken back at
                    // SmokeDemoBackSeconds.
                    GetTree().CreateTimer(0.5).Timeout += () => demo.DropLoose();
                    GetTree().CreateTimer(SmokeDemoBackSeconds).Timeout += () => { var near = new RemainsNearFeet { feet = _player.FeetPosition }; if (_client.Remains.Values.MinBy(near.DistanceTo) is { } remains) _client.Loot(remains.Id); };
                }
            }
        }

        // Dig a hole, then watch the ground fall in.
        if (_settings.Demo == "fall" && _player.Target is { } pointed)
        {
            BlockPos hole = pointed.Block;
            var events = new List<(double At, System.Action Do)>();
            // Six digs from 0.2 s to 1.7 s open the hole before the side walls go at 2.2 s and 2.8
            // s. The ten deeper digs then run from 3.4 s to 6.1 s. All timers start together, so
            // each time counts from this call, not from the previous step.
            for (int back = 0; back < 6; back++)            // the hole opens
                events.Add((0.2 + 0.3 * back, () => _client.RequestHit(hole)));
            events.Add((2.2, () => _client.RequestHit(hole.Offset(1, 0, 0))));  // …the wall caves in
            events.Add((2.8, () => _client.RequestHit(hole.Offset(-1, 0, 0))));
            for (int level = 0; level < 10; level++)        // the hole goes deeper
                events.Add((3.4 + 0.3 * level, () => _client.RequestHit(hole)));
            foreach (var (at, doIt) in events)
                GetTree().CreateTimer(at).Timeout += doIt;
            double started = _elapsed;
            _awaitingFall = true;
            // Any block fall reported clears the flag, not only one from this hole.
            _client.BlocksFell += _ => _awaitingFall = false;   // the screenshot waits for this
            // Fires at 15 s whether or not a fall came.
            GetTree().CreateTimer(15).Timeout += SaveScreenshotAndQuit;   // backstop for a fall that never settles
        }

        // MineWalkSeconds, Dig/Place and CheckFrameTime act whatever the demo is, so they combine
        // with any of the blocks below.
        if (_settings.MineWalkSeconds > 0)
        {
            _player.MineWhileWalking(_settings.MineWalkSeconds);
            GD.Print($"Scripted: walking while mining for {_settings.MineWalkSeconds} s.");
        }

        // Scripted actions — for driving the window in automated screenshot/metrics runs.
        if (_settings.Dig > 0 || _settings.Place > 0)
        {
            // A tool is held only for mining hits, and the fills use whatever is then held.
            if (_settings.Dig > 0)
            {
                string? tool = _client.Inventory.FirstOrDefault(it => demo.IsDiggingTool(it)).Item;
                if (tool is not null)
                    _player.Hotbar.Hold(tool);
            }
            _player.ScriptActions(_settings.Dig, _settings.Place);
            GD.Print($"Scripted actions: {_settings.Dig} mining hits, then {_settings.Place} fills.");
        }

        if (_settings.Demo == "inspect")
        {
            GetTree().CreateTimer(1.0).Timeout += () => demo.OpenInventory();
            GetTree().CreateTimer(SmokeDemoBackSeconds).Timeout += () => demo.InspectTool();
        }

        if (_settings.Demo == "inventory")
            GetTree().CreateTimer(SmokeDemoBackSeconds)
                .Timeout += () => demo.OpenHaulerInventory();

        // The flag keeps the lineup from being built twice if this method runs again.
        if (_settings.Demo == "lineup" && !_lineupShown)
        {
            _lineupShown = true;
            ShowLineup(_settings.Creature ?? "frillstag");
        }

        if (_settings.CheckFrameTime)
            if (GetViewport().GetCamera3D() is { } camera)
                FrameClock.ShowCheck(camera);

        if (_settings.Demo == "figures")
            ShowFigures(_settings.Figures ?? "turnaround");

        if (_settings.Demo == "still")
            ShowStill(_settings.Creature ?? "veilwatcher", _settings.Still ?? "hero");

        if (_settings.Demo == "itemshow")
            ShowItems(_settings.Steps);

        if (_settings.Demo == "hand")
            ShowHand();

        if (_settings.Demo is "conveyor" or "crank" or "drive" or "hoist" or "tail"
            or "belt" or "mill" or "ride" or "rollers" or "paddles" or "waterwheel"
            or "millhoist" or "roundtrip" or "showhoist" or "showconveyor")
        {
            _haulingDemo = new HaulingDemos(_client, _player, _tailCard, GetTree(),
                _settings.Steps, _settings.HoldSeconds, _settings.Metres);
            _haulingDemo.Run(_settings.Demo);
        }
        if (_settings.Demo is "cart" or "sledge" or "handcart")
        {
            // Built as for the hauling demos above, with turn and wheels set for the vehicles.
            // Both write the single _haulingDemo field.
            _haulingDemo = new HaulingDemos(_client, _player, _tailCard, GetTree(),
                _settings.Steps, _settings.HoldSeconds, _settings.Metres)
                { TurnDegrees = _settings.TurnDegrees, Wheeled = _settings.Wheels };
            _haulingDemo.Run(_settings.Demo);
        }
        if (_settings.Demo is "pieces" or "yard" or "catalog" or "ghosts")
        {
            _pieceDemo = new PieceDemos(_client, _player, _lockCard, _signCard, _leafSwings,
                GetTree(), _settings.HoldSeconds, _settings.ScreenshotPath) { Build = _buildMenu };
            _pieceDemo.Run(_settings.Demo);
        }

        if (_settings.Demo == "watching")
            ShowWatching(_settings.Creature ?? "duskweaver");

        // A lit torch: held, then a light placed at the feet.
        if (_settings.Demo == "torch")
        {
            // The 0.01 m lift puts feet resting exactly on a block's top face into the cell above
            // that block.
            BlockPos here = BlockPos.FromMeters(_player.FeetPosition.X, _player.FeetPosition.Y + 0.01f,
                _player.FeetPosition.Z);
            _player.Hotbar.Hold("torch");
            GetTree().CreateTimer(0.4).Timeout += () => _client.UseItem("torch", here);
            GetTree().CreateTimer(0.8).Timeout += () =>
            {
                // Runs after the torch placed at 0.4 s, and names every torch the client knows,
                // not just the new one; the fixture views light them.
                foreach (var light in _client.Fixtures.Where(f => f.Value.Kind == Brarato.Core.Circuits.FixtureKind.Torch))
                    GD.Print($"Demo: a torch burns at {light.Key}.");
            };
        }

        // The heaps, scripted: piles of soil and rubble beside the target,
        // then a hole dug and its spoil taken up.
        if (_settings.Demo == "heaps" && _player.Target is { } dug)
        {
            BlockPos start = dug.Block;
            var events = new List<(double At, System.Action Do)>();
            double at = 0.2;
            foreach (var (outward, count, formId) in new[]
                { (-3, 1, "soil"), (-1, 3, "soil"), (1, 6, "granite_rubble"), (3, 9, "granite_rubble") })
                for (int shot = 0; shot < count; shot++)
                {
                    // The spot depends only on outward, so every shot of one entry piles onto the
                    // same cell, one block above the target and beside it.
                    var space = start.Offset(outward, 1, 0);
                    string item = formId;
                    // Each pile comes 0.25 s after the one before, so the 19 piles run from 0.45 s
                    // to 4.95 s. The 8 cuts then end at 7.35 s, the 4 grabs at 8.35 s, and the
                    // cancel comes at 9.35 s.
                    events.Add((at += 0.25, () => _client.RequestFill(space, item)));
                }
            var deep = start.Offset(0, 0, -4);
            for (int cut = 0; cut < 8; cut++)
                events.Add((at += 0.3, () => _client.RequestHit(deep)));
            for (int grab = 0; grab < 4; grab++)
                events.Add((at += 0.25, () => _client.TakeHold(0, deep)));
            // The letting go comes one second after the last grab.
            events.Add((at + 1.0, () => _client.LetGo()));
            foreach (var (delay, doIt) in events)
                GetTree().CreateTimer(delay).Timeout += doIt;
        }

        // The felling, scripted: find a trunk base nearby and strike it with
        // an axe until the tree falls; the screenshot waits for the fall.
        if (_settings.Demo == "fell")
        {
            // Lifted by 0.01 m for the same reason as the torch position.
            BlockPos feet = BlockPos.FromMeters(_player.FeetPosition.X, _player.FeetPosition.Y + 0.01f,
                _player.FeetPosition.Z);
            BlockPos? trunk = null;
            // The loop ends at the first match or after all 845 cells, and trunk stays null when
            // none is found.
            for (int i = 0; i < 13 * 13 * 5 && trunk is null; i++)
            {
                // Walks a 13×13×5 box around the feet. x and z run from -6 to 6 via i % 13 and i /
                // 13 % 13, and y runs from -1 to 3 via i / 169. For example, i = 200 gives offsets
                // (-1, 0, -4). Whole layers are searched bottom up, so the lowest base found wins.
                var cell = feet.Offset(i % 13 - 6, i / (13 * 13) - 1, i / 13 % 13 - 6);
                if (demo.IsStumpBase(cell))
                    trunk = cell;       // a trunk base is a trunk block above a non-trunk one
            }
            string? axe = _client.Inventory.FirstOrDefault(it => demo.IsFellingAxe(it)).Item;
            if (trunk is { } cut && axe is not null)
            {
                _player.Hotbar.Hold(axe);
                bool felled = false;
                _client.TreeFell += _ => felled = true;
                // Twelve swings run from 0.5 s to 3.8 s, all before the 15 s backstop.
                for (int strike = 0; strike < 12; strike++)      // a swing every 0.3 s
                    GetTree().CreateTimer(0.5 + 0.3 * strike).Timeout += () => _client.RequestHit(cut, axe);
                _awaitingFall = true;                  // the screenshot waits for the fall
                GetTree().CreateTimer(15).Timeout += SaveScreenshotAndQuit;   // backstop for a fall that never comes
            }
        }

        // The chop, scripted: aim at the nearest log and swing an axe at it.
        if (_settings.Demo == "chop")
        {
            var feet = _player.FeetPosition;
            BlockPos near = BlockPos.FromMeters(feet.X, feet.Y + 0.01f, feet.Z);
            // Searches the same 13×13×5 box as the felling search, but ranks every log in it by
            // squared distance from its block centre to the feet, so the nearest one is chosen.
            // The cast to BlockPos? makes FirstOrDefault give null when no log is in range, which
            // the check below relies on.
            BlockPos? log = Enumerable.Range(0, 13 * 13 * 5)
                .Select(i => near.Offset(i % 13 - 6, i / (13 * 13) - 1, i / 13 % 13 - 6))
                .Where(p => _client.Blocks[_client.World.GetBlock(p)].Trunk)
                .OrderBy(p => Vector3.DistanceSquared(new Vector3(p.X + .5f, p.Y + .5f, p.Z + .5f), feet))
                .Cast<BlockPos?>()
                .FirstOrDefault();
            string? axe = _client.Inventory.FirstOrDefault(it => demo.IsAxe(it)).Item;
            if (log is { } found && axe is not null)
            {
                // The axe aims at the block directly above the nearest log.
                BlockPos cut = found.Offset(0, 1, 0);
                _player.Hotbar.Hold(axe);
                _player.LookAt(new Vector3(cut.X + .5f, cut.Y + .5f, cut.Z + .5f) * 0.5f);
                bool done = false;
                _client.DamageChanged += _ => done = true;
                // Forty swings 0.35 s apart end at 14.15 s, before the 20 s backstop.
                for (int swing = 0; swing < 40; swing++)
                    GetTree().CreateTimer(0.5 + 0.35 * swing).Timeout += () => _player.StrikeAimed();
                _awaitingFall = true;                  // the screenshot waits for the bite to show
                GetTree().CreateTimer(20).Timeout += SaveScreenshotAndQuit;
            }
        }

        // The wood pile, scripted: shared by the "pile" and "pickup" demos;
        // the screenshot waits for the pile to be down.
        if (_settings.Demo is "pile" or "pickup")
        {
            _awaitingFall = true;
            WalkToWoodPileAndBuild(0);
        }

        // Rubble and logs heaped beside the target, each landing on the
        // first solid block below, then the player moved onto the plot.
        if (_settings.Demo == "lay" && _player.Target is { } site)
        {
            var events = new List<(double At, System.Action Do)>();
            double at = 0.2;
            foreach (var (outward, height, formId) in new[]
                { (-2, 1, "granite_rubble"), (-1, 1, "granite_rubble"), (0, 1, "granite_rubble"),
                  (-2, 2, "granite_rubble"), (-1, 2, "granite_rubble"), (-2, 3, "granite_rubble"),
                  (2, 1, "wood"), (2, 2, "wood") })
            {
                string item = formId;
                BlockPos below = site.Block.Offset(outward, 4, -1);
                // The search starts 4 above the target and steps down to the first solid block,
                // but never lower than 6 below the target. If nothing solid is met, the pile still
                // goes above the last cell reached.
                while (below.Y > site.Block.Y - 6 && !_client.World.IsSolid(below))
                    below = below.Offset(0, -1, 0);
                // Height lifts the pile above the block found, so entries with heights 1, 2 and 3
                // at one outward offset build a column.
                var space = below.Offset(0, height, 0);
                events.Add((at += 0.5, () => _client.RequestFill(space, item)));
            }
            // Eight piles 0.5 s apart end at 4.2 s, so the move comes at 4.5 s, after all of them.
            events.Add((at + 0.3, () => _player.WalkTo(_player.FeetPosition + new Vector3(26.3f, 0f, -10.3f))));   // walk onto the plot
            _client.NoticeReceived += line => GD.Print(line);
            foreach (var (delay, doIt) in events)
                GetTree().CreateTimer(delay).Timeout += doIt;
        }
        if (_settings.Demo == "tools")
            GetTree().CreateTimer(1.0).Timeout += () => demo.OpenToolBench();

        // The tool bench's Shape tab, with the named item (pick_head by
        // default), drawn on when asked.
        if (_settings.Demo == "shape")
        {
            // The with copy raises the hold to at least 2 s and never lowers a longer one. Later
            // checks in this method read the new copy.
            _settings = _settings with { HoldSeconds = System.Math.Max(_settings.HoldSeconds, 2.0) };
            GetTree().CreateTimer(1.0).Timeout += () => demo.OpenBenchToDraw();
            string item = _settings.Shape ?? "pick_head";
            GetTree().CreateTimer(2.0).Timeout += () => _benchScreen.Demo("shape=" + item);
            if (_settings.Draw)
                GetTree().CreateTimer(2.8).Timeout += () => demo.DemoDraw();
            GD.Print($"Demo: the tool bench's Shape tab, from {item}" +
                (_settings.Draw ? ", drawn on" : "") + ".");
        }

        // The tool bench's Put together tab, with a head and a handle.
        if (_settings.Demo == "fasten")
        {
            _settings = _settings with { HoldSeconds = System.Math.Max(_settings.HoldSeconds, 2.0) };
            GetTree().CreateTimer(1.0).Timeout += () => demo.OpenBenchToAssemble();
            GetTree().CreateTimer(2.0).Timeout += () => demo.DemoAssemble();
            GD.Print("Demo: the tool bench's Put together tab, with a head and a handle on the board.");
        }

        // The tool bench's Make tab, with the moulds for a metal pick head.
        if (_settings.Demo == "moulds")
        {
            _settings = _settings with { HoldSeconds = System.Math.Max(_settings.HoldSeconds, 2.0) };
            GetTree().CreateTimer(1.0).Timeout += () => demo.OpenBenchForMoulds();
            GetTree().CreateTimer(2.0).Timeout += () => demo.DemoMoulds();
            GD.Print("Demo: the tool bench's Make tab, with a metal pick head's choice of mould.");
        }

        // The furnace: heat, then pour into a mould.
        if (_settings.Demo == "cast")
        {
            _awaitingCast = true;
            GetTree().CreateTimer(1.0).Timeout += () => demo.OpenFurnace();
            GetTree().CreateTimer(2.0).Timeout += () => _benchScreen.Demo("melt");
            double started = _elapsed;
            GetTree().CreateTimer(3.0).Timeout += () => { _benchScreen.Demo("pour"); new MouldWatch { demo = demo, started = started }.Watch(); };
            GD.Print("Demo: the furnace, melting metal and pouring it into moulds.");
        }

        // The notebook, opened at the named section.
        if (_settings.Demo == "notebook")
        {
            string section = _settings.Section ?? "substances";
            GetTree().CreateTimer(SmokeDemoBackSeconds)
                .Timeout += () => _notebook.Demo(section);
            GD.Print($"Demo: the notebook, at {section}.");
        }

        if (_settings.Demo == "spectrometer")
            DemoSpectrometer();

        if (_settings.Demo == "tester")
            DemoTester();

        if (_settings.Demo is "smithy" or "quench")
            DemoSmithy(_settings.Demo == "quench");

        if (_settings.Demo == "pan")
            DemoPan();

        // "washing" opens the washing_table station, and the other two pass their own name. The
        // second argument is always the demo name.
        if (_settings.Demo is "mortar" or "sluice" or "washing")
            DemoWashing(
                _settings.Demo == "washing" ? "washing_table" : _settings.Demo,
                _settings.Demo);

        if (_settings.Demo is "flue" or "condenser" or "smoke")
            DemoFlue(_settings.Demo);

        if (_settings.Demo is "chemistry" or "assay")
            DemoChemistry(_settings.Demo == "assay");

        if (_settings.Demo == "haze")
            DemoHaze();

        if (_settings.Demo == "sapling")
            DemoSapling();

        if (_settings.Demo is "page" or "sheet")
            DemoCopy(_settings.Demo == "sheet");

        // A line scratched in the ground, twice.
        if (_settings.Demo == "scratch")
        {
            _client.NoticeReceived += line => GD.Print(line);
            GetTree().CreateTimer(1.0).Timeout += () => demo.OpenInventoryToScratch();
            GetTree().CreateTimer(SmokeDemoBackSeconds).Timeout += () => demo.Scratch();
        }

        if (_settings.Demo == "knap")
        {
            GetTree().CreateTimer(1.0).Timeout += () => demo.OpenInventoryToKnap();
            GetTree().CreateTimer(SmokeDemoBackSeconds).Timeout += () => demo.Knap();
        }

        // A broken tool mended; with one step, the two mending strikes follow.
        if (_settings.Demo == "mend")
        {
            GetTree().CreateTimer(1.0).Timeout += () => demo.OpenInventoryToMend();
            GetTree().CreateTimer(SmokeDemoBackSeconds).Timeout += () => demo.ChooseToMend();
            if (_settings.Steps == 1)
            {
                GetTree().CreateTimer(2.5).Timeout += () => demo.PressMend();
                GetTree().CreateTimer(4.8).Timeout += () => demo.ChooseMended();
            }
        }

        // A station spoken to: a loose tool gathered onto it, then each
        // phrase of `--bench` said in turn.
        if (_settings.Demo == "station")
        {
            GetTree().CreateTimer(1.0).Timeout += () => demo.OpenAnyStation();
            if (_settings.Bench is { } bench)
                foreach (var (step, at) in bench.Split(',').Select((part, n) => (part, 2.0 + n)))
                    GetTree().CreateTimer(at).Timeout += new BenchStep { step = step, demo = demo }.Run;
        }

        if (_settings.Demo == "buildmenu")
        {
            GetTree().CreateTimer(1.0).Timeout += () => demo.OpenBuildMenu();
            if (_settings.Steps == 1)
            {
                GetTree().CreateTimer(1.4).Timeout += () => demo.ChooseWorkshops();
                GetTree().CreateTimer(2.0).Timeout += () => demo.ChooseToolBench();
            }
        }

        // The pause menu, its settings section and its controls page.
        if (_settings.Demo is "pause" or "settings" or "controls")
        {
            string screen = _settings.Demo;
            GetTree().CreateTimer(1.0).Timeout += () =>
            {
                // The settings and controls pages open over the pause menu shown first.
                _player.OpenPause();
                if (screen == "settings")
                    _player.OpenPause("settings");
                else if (screen == "controls")
                    _player.OpenPause("controls");
            };
        }

        // A blueprint placed before the target — the tool station for
        // "tools", the furnace otherwise — then built step by step.
        if (_settings.Demo is "build" or "tools" or "furnace" && _player.Target is { } floor)
        {
            string blueprint = _settings.Demo == "tools" ? "tool_station" : "furnace";
            BlockPos spot = floor.Before;
            _client.PlaceBlueprint(blueprint, spot,
                Blueprint.TurnsFor(_player.Yaw));
            var events = new List<System.Action>();
            if (_settings.Demo == "build")
                events.AddRange(Enumerable.Repeat(new System.Action(() => demo.FillSite()), 4));
            else
                events.Add(() => demo.FillSite());
            if (_settings.Demo == "tools") events.Add(() => demo.BuildFirstSite());
            else if (_settings.Demo == "furnace")
            {
                events.Add(() => demo.BuildFirstSite());
                events.Add(() => _client.StationAction(spot, StationCommand.Light));
                events.Add(() => _client.StationAction(spot, StationCommand.Light));          // second light, must be rejected
                events.Add(() => _client.StationAction(spot, StationCommand.Cast));
                _player.CaptureMouse(false);                     // release the cursor
            }
            // Steps run 0.4 s apart from 0.6 s, so the furnace's five steps end at 2.2 s.
            for (int step = 0; step < events.Count; step++)
                GetTree().CreateTimer(0.6 + 0.4 * step).Timeout += events[step];
            GD.Print($"Demo: building a {blueprint} at {spot}.");
        }

        // A wheelbarrow set down ahead of the player, and pushed if asked.
        if (_settings.Demo == "wheelbarrow")
        {
            string? barrow = _client.Inventory.FirstOrDefault(it => demo.IsHauler(it)).Item;
            if (barrow is not null)
            {
                demo.barrow = barrow;
                var guide = _client.LocalBody.Position;
                // Forward from yaw is (-sin, 0, -cos), so at yaw 0 the barrow goes 1.25 m along
                // -Z, at (x, z - 1.25). Its height comes from the body plus 0.1 m, not from the
                // point ahead.
                var ahead = guide + new Vector3(-System.MathF.Sin(_player.Yaw), 0, -System.MathF.Cos(_player.Yaw)) * 1.25f;
                var barrowSpot = BlockPos.FromMeters(ahead.X, guide.Y + .1f, ahead.Z);
                var events = new List<System.Action> { () => _player.Hotbar.Hold(barrow),
                                                 () => _client.UseItem(barrow, barrowSpot) };
                if (_settings.PushSeconds > 0) events.Add(() => demo.Push());
                for (int beat = 0; beat < events.Count; beat++)   // each beat is its own reply
                    GetTree().CreateTimer(0.6 + 1.0 * beat).Timeout += events[beat];
                GD.Print($"Demo: setting down a {barrow} at {barrowSpot}.");
            }
        }

        // Every armour carried, worn together.
        if (_settings.Demo == "armor")
            foreach (var (worn, _) in _client.Inventory.Where(it => demo.IsWearable(it)))
                _client.Wear(worn, true);

        // Strikes, aimed, with a weapon held when one is carried.
        if (_settings.Demo == "combat")
        {
            var weapon = _client.Inventory.FirstOrDefault(it => _client.Items.Contains(it.Item) && _client.Items[it.Item].Weapon != null).Item;
            if (weapon is not null)
                _player.Hotbar.Hold(weapon);
            // Ten strikes run from 0.8 s to 8.0 s. Counting from 1 keeps the first strike off the
            // zero mark.
            for (int strike = 1; strike <= 10; strike++)
                GetTree().CreateTimer(0.8 * strike).Timeout += _player.StrikeAimed;
        }

        // The survey, scripted: sample the target block, bore it, sample again.
        if (_settings.Demo == "survey" && _player.Target is { } ground)
        {
            demo.ground = ground;
            GetTree().CreateTimer(0.5).Timeout += () => demo.StrikeGround();
            GetTree().CreateTimer(1.0).Timeout += () => demo.BoreGround();
            GetTree().CreateTimer(SmokeDemoBackSeconds).Timeout += () => demo.StrikeGround();
            GD.Print($"Demo: sampling and boring at {ground.Block}.");
        }

        // The blueprint demo: ghost blocks ahead, two rows of three.
        if (_settings.Demo == "design" && _player.Target is { } shoot)
        {
            _player.Builder.StartDesign();
            // Six pieces, three across and two high, go in the cell before the target face.
            for (int x = -1; x <= 1; x++)
                for (int layer = 0; layer < 2; layer++)
                {
                    // Only the middle piece of the bottom row takes palette entry 2, and the rest
                    // take 0.
                    _player.Builder.PaletteIndex = layer == 0 && x == 0 ? 2 : 0;
                    _player.Builder.AddDesignPiece(shoot.Before.Offset(x, layer, 0));
                }
            _player.Builder.PaletteIndex = 0;
        }

        // The bank, scripted: the nearby deposit box stocked, then goods
        // bought at the nearby market stall.
        if (_settings.Demo == "bank")
        {
            // A casing is preferred, and the plain box is tried only when no casing is near. The
            // demo runs only when both a box and a stall are found.
            BlockPos? boxAt = FindNearby("deposit_box_casing") ?? FindNearby("deposit_box");
            if (boxAt is { } box && FindNearby("market_stall") is { } stall)
            {
                demo.box = box;
                demo.stall = stall;
                var events = new System.Action[]
                {
                    () => _player.WalkTo(new Vector3(box.X + .5f, box.Y, box.Z + .5f) * 0.5f),
                    () => _client.EconomyAction(box, EconomyCommand.Deposit, "silver"),
                    () => _client.EconomyAction(box, EconomyCommand.Deposit, "deed"),
                    () => _player.WalkTo(new Vector3(stall.X + .5f, stall.Y, stall.Z + .5f) * 0.5f),
                    () => demo.OpenStall(),
                    () => _client.EconomyAction(stall, EconomyCommand.Bid, "silver", 3),
                    () => demo.OpenBox(),
                };
                // Seven steps run from 0.4 s to 2.8 s in array order, so the deposits come before
                // the purchase and the statement comes last.
                for (int step = 0; step < events.Length; step++)
                    GetTree().CreateTimer(0.4 + 0.4 * step).Timeout += events[step];
                _player.CaptureMouse(false);
                GD.Print($"Demo: deposit box at {box}, market stall at {stall}.");
            }
        }
    }
}
