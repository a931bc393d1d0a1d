// A stand-in for the voxel game's server, which is not in the code: stations, run by Core's station rules.
using System.Globalization;
using Brarato.Core.Elements;
using Brarato.Core.Items;
using Brarato.Core.Research;
using Brarato.Core.Stations;
using Brarato.Core.World;
using Brarato.Net;

namespace Brarato.VoxelServer;

public sealed partial class Server
{
    /// <summary>Stations are stepped, and their pages sent to whoever has them open, this often.</summary>
    private const int StationEveryTicks = Protocol.TickRate / 4;

    /// <summary>One station block in the world, with the Core rule that runs its kind.</summary>
    private sealed class Station(BlockPos position, StationPlan plan, string builtBy)
    {
        public BlockPos Position { get; } = position;
        public StationPlan Plan { get; } = plan;
        public string BuiltBy { get; } = builtBy;
        public HashSet<Player> Watching { get; } = new();
        public List<StationLogLine> Log { get; } = new();
        public Furnace? Furnace { get; init; }
        public Smithy? Smithy { get; init; }
        public Washer? Washer { get; init; }
        public ChemistryBench? Chemistry { get; init; }
        public TesterBench? Tester { get; init; }
        public Flue? Flue { get; init; }
        /// <summary>What a station with no rule of its own holds.</summary>
        public Inventory Held { get; } = new();
        /// <summary>A bench's line of jobs, made from its store and its worker's pack.</summary>
        public WorkQueue? Line { get; init; }
    }

    private readonly StationPlans _plans = StationPlans.LoadDefault();
    private ItemChemistry? _itemChemistry;
    private ItemChemistry ItemChemistry => _itemChemistry ??= new ItemChemistry(_items, ElementTable.LoadDefault());
    private readonly Dictionary<BlockPos, Station> _stations = new();
    private readonly Dictionary<BlockPos, string> _builders = new();
    private readonly Random _rolls = new(1);
    private List<(BlockPos, SmokeKind)> _plumes = new();

    /// <summary>The station a block is, made the first time it is used.</summary>
    private Station? StationAt(BlockPos position)
    {
        if (_stations.TryGetValue(position, out var station))
            return station;
        if (_plans.ByBlock(_blocks[_world.GetBlock(position)].Key) is not { } plan)
            return null;

        var builtBy = _builders.GetValueOrDefault(position, "");
        station = plan.Kind switch
        {
            StationKind.Furnace => new Station(position, plan, builtBy) { Furnace = new Furnace(ItemChemistry) },
            StationKind.Smithy => new Station(position, plan, builtBy) { Smithy = new Smithy(ItemChemistry) },
            StationKind.WashingTable => new Station(position, plan, builtBy) { Washer = new WashingTable(_items) },
            StationKind.Sluice => new Station(position, plan, builtBy) { Washer = new Sluice(_items) },
            StationKind.StoneMortar => new Station(position, plan, builtBy) { Washer = new Mortar(_items) },
            StationKind.Chemistry => new Station(position, plan, builtBy) { Chemistry = new ChemistryBench(ItemChemistry) },
            StationKind.Tester => new Station(position, plan, builtBy) { Tester = new TesterBench() },
            StationKind.Flue => new Station(position, plan, builtBy) { Flue = new Flue(ItemChemistry) },
            StationKind.Bench or StationKind.Tools => new Station(position, plan, builtBy) { Line = new WorkQueue() },
            _ => new Station(position, plan, builtBy),
        };
        _stations[position] = station;
        return station;
    }

    /// <summary>A station whose block is gone goes with it, and its page closes.</summary>
    private void StationGone(BlockPos position)
    {
        _builders.Remove(position);
        if (!_stations.Remove(position, out var station))
            return;
        foreach (var player in station.Watching)
            Send(player, (StateOf(station) with { Open = false }).Write, 0);
    }

    private void StationAction(Player player, StationActionMessage action)
    {
        if (action.Command == StationCommand.Close)
        {
            if (_stations.TryGetValue(action.Station, out var closed))
                closed.Watching.Remove(player);
            return;
        }
        if (!InReach(player, action.Station) || StationAt(action.Station) is not { } station)
            return;

        string? why = null;
        switch (action.Command)
        {
            case StationCommand.Open:
                station.Watching.Add(player);
                break;
            case StationCommand.SavePattern or StationCommand.RenamePattern or StationCommand.ForgetPattern when station.Line is not null:
                why = PatternAction(player, action);
                break;
            default:
                why = station switch
                {
                    { Furnace: { } furnace } => FurnaceAction(player, furnace, action),
                    { Smithy: { } smithy } => SmithyAction(player, smithy, action),
                    { Washer: { } washer } => WasherAction(player, washer, action),
                    { Chemistry: { } bench } => ChemistryAction(player, bench, action),
                    { Tester: { } tester } => TesterAction(player, station, tester, action),
                    { Flue: { } flue } => FlueAction(player, flue, action),
                    { Line: { } line } when action.Command is StationCommand.Make or StationCommand.Assemble
                                                or StationCommand.CancelJob or StationCommand.CancelQueue
                        => LineAction(player, station, line, action),
                    _ => HeldAction(player, station.Held, action),
                };
                break;
        }

        if (why is { Length: > 0 })
            Send(player, new NoticeMessage(why).Write, 0);
        SendInventory(player);
        SendStation(station);
    }

    /// <summary>Takes up to kg of an item the player carries, for a station's rule to take in.</summary>
    private static ItemStack Carried(Player player, string item, double kg) =>
        new(Math.Min(Math.Max(0, kg), player.Inventory.MassOf(item)), 0);

    /// <summary>Moves what the rule took from the player's pack.</summary>
    private static void Took(Player player, string item, double kg)
    {
        if (kg > 1e-6)
            player.Inventory.Remove(item, kg);
    }

    private string? FurnaceAction(Player player, Furnace furnace, StationActionMessage action)
    {
        var item = action.Item;
        switch (action.Command)
        {
            case StationCommand.PutIn:
            {
                if (!_items.Contains(item)) return "There's nothing to put in.";
                var kg = Math.Min(Carried(player, item, action.Value).MassKg, furnace.FreeKgFor(item));
                if (kg <= 1e-6) return "It holds no more of that.";
                var taken = player.Inventory.Remove(item, kg);
                furnace.PutIn(item, taken.MassKg, taken.MineralKg);
                return null;
            }
            case StationCommand.TakeOut when item.Length > 0:
            {
                var taken = furnace.TakeOut(item, action.Value > 0 ? action.Value : double.MaxValue);
                if (taken.MassKg <= 1e-6) return "There's none of that to take out.";
                var (comesOut, kg) = furnace.ComesOutAs(item, taken.MassKg);
                player.Inventory.Add(comesOut, kg, taken.MineralKg);
                return null;
            }
            case StationCommand.TakeOut:
            case StationCommand.TakeOutDone:
                return furnace.TakeOutDone(player.Inventory, double.MaxValue).Count == 0 ? "There's nothing done to take out." : null;
            case StationCommand.Light:
                return furnace.Light() ? null : "It needs fuel, and kindling to catch it, before it will light.";
            case StationCommand.SetAir:
                furnace.SetAir(action.Value);
                return null;
            case StationCommand.Pump:
                furnace.Pump(action.Value);
                return null;
            case StationCommand.Pour:
            case StationCommand.Cast:
                return furnace.Pour();
            case StationCommand.PourMould:
                return furnace.PourMould(player.Inventory, item);
            case StationCommand.Again:
                return furnace.Again(player.Inventory);
            case StationCommand.Stop:
            case StationCommand.Cancel:
                furnace.Stop();
                return null;
            case StationCommand.Auto when action.Value > 0:
                return furnace.StartAuto(player.Name, metal => _items.MixOf(metal) is { } mix ? Brarato.Core.Chemistry.MetalRules.Of(mix).MeltC : null);
            case StationCommand.Auto:
                furnace.StopAuto();
                return null;
        }
        return null;
    }

    private string? SmithyAction(Player player, Smithy smithy, StationActionMessage action)
    {
        var item = action.Item;
        smithy.Worker = player.Name;
        switch (action.Command)
        {
            case StationCommand.PutIn:
            {
                var (kg, why) = smithy.PutIn(item, Carried(player, item, action.Value).MassKg,
                                             Smithy.PlaceNamed(action.Text) ?? -1);
                Took(player, item, kg);
                return why;
            }
            case StationCommand.TakeOut when Smithy.PlaceNamed(item) is { } place:
            {
                if (smithy.Take(place) is not { } piece) return "There's no piece there.";
                player.Inventory.Add(piece.Item, piece.Kg);
                return null;
            }
            case StationCommand.TakeOut:
            {
                var taken = smithy.TakeOut(item, action.Value > 0 ? action.Value : double.MaxValue);
                if (taken.MassKg <= 1e-6) return "There's none of that to take out.";
                player.Inventory.Add(item, taken.MassKg, taken.MineralKg);
                return null;
            }
            case StationCommand.Light:
                return smithy.Light() ? null : "The fire needs fuel, and something that chars to catch it.";
            case StationCommand.Pump:
                smithy.Pump(action.Value);
                return null;
            case StationCommand.ToAnvil:
                return smithy.ToAnvil((int)action.Value);
            case StationCommand.MoveHeat:
            case StationCommand.ToForge:
                return smithy.ToForge((int)action.Value);
            case StationCommand.SetWork when Enum.TryParse<AnvilWork>(item, true, out var work):
                smithy.Work = work;
                return null;
            case StationCommand.Hammer:
                return smithy.Hammer(_rolls, false);
            case StationCommand.Quench:
            {
                var medium = Enum.GetValues<QuenchKind>().FirstOrDefault(q => q != QuenchKind.None
                    && (string.Equals(q.ToString(), item, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(Smithy.MediumWords(q), item, StringComparison.OrdinalIgnoreCase)));
                return medium == QuenchKind.None ? "Quench it in what?" : smithy.Quench(medium, _rolls);
            }
        }
        return null;
    }

    private string? WasherAction(Player player, Washer washer, StationActionMessage action)
    {
        var item = action.Item;
        washer.Worker = player.Name;
        switch (action.Command)
        {
            case StationCommand.PutIn:
            {
                var have = Carried(player, item, action.Value).MassKg;
                var (kg, why) = washer.PutIn(item, have);
                if (kg > 1e-6)
                    player.Inventory.Remove(item, kg);
                return why;
            }
            case StationCommand.TakeOut:
            case StationCommand.TakeOutDone:
            {
                var what = item.Length > 0 ? item : washer.DoneItem.Length > 0 && washer.Done.MassKg > 0 ? washer.DoneItem : washer.InItem;
                var taken = washer.TakeOut(what, action.Value > 0 ? action.Value : double.MaxValue);
                if (taken.MassKg <= 1e-6) return "There's nothing of that to take.";
                player.Inventory.Add(what, taken.MassKg, taken.MineralKg);
                return null;
            }
            case StationCommand.Rock:
            case StationCommand.Grind:
            case StationCommand.Pump:
                washer.Work(action.Value > 0 ? action.Value : 1);
                return null;
        }
        return null;
    }

    private string? ChemistryAction(Player player, ChemistryBench bench, StationActionMessage action)
    {
        var (item, place) = (action.Item, action.Text);
        bench.Worker = player.Name;
        switch (action.Command)
        {
            case StationCommand.PutIn:
            {
                var kg = action.Value > 0 ? action.Value : _items.Contains(item) ? _items[item].UnitKg : 0;
                var (put, why) = bench.PutIn(place, item, Carried(player, item, kg).MassKg);
                Took(player, item, put);
                return why;
            }
            case StationCommand.TakeOut when place == ChemistryBench.Filter:
                foreach (var (taken, stack) in bench.TakeCake())
                    player.Inventory.Add(taken, stack.MassKg, stack.MineralKg);
                return null;
            case StationCommand.TakeOut when bench.IsFuel(item):
            {
                var taken = bench.TakeFuel(item, action.Value > 0 ? action.Value : double.MaxValue);
                player.Inventory.Add(item, taken.MassKg, taken.MineralKg);
                return null;
            }
            case StationCommand.TakeOut:
            {
                var (vessel, kg, why) = bench.TakeVessel(place.Length > 0 ? place : item);
                if (why is null) player.Inventory.Add(vessel, kg);
                return why;
            }
            case StationCommand.Pour:
                return bench.Pour(item, place, action.Value).Error;
            case StationCommand.Empty when place.Length > 0:
                return bench.Decant(item, place, action.Value).Error;
            case StationCommand.Empty:
                foreach (var (spilt, stack) in bench.Empty(item))
                    player.Inventory.Add(spilt, stack.MassKg, stack.MineralKg);
                return null;
            case StationCommand.MoveVessel:
                return bench.Move(item, place);
            case StationCommand.Stir:
                return bench.Stir(item, action.Value > 0);
            case StationCommand.Filter:
                return bench.FilterFrom(item, action.Value).Error;
            case StationCommand.Weigh:
                return bench.Weigh(item).Error;
            case StationCommand.Light:
                return bench.Light() ? null : "The brazier needs fuel, and something that chars to catch it.";
            case StationCommand.SetAir:
                bench.SetAir(action.Value);
                return null;
        }
        return null;
    }

    private string? TesterAction(Player player, Station station, TesterBench tester, StationActionMessage action)
    {
        var item = action.Item;
        MaterialInfo? Material() => _items.Contains(item) && player.Inventory.MassOf(item) > 1e-6
            ? MaterialTests.MaterialOf(_items[item], _items) : null;

        switch (action.Command)
        {
            case StationCommand.Clamp:
                if (!TesterBench.Clamps(_items.Contains(item) ? _items[item] : null) || Material() is not { } rod)
                    return "Only a rod you carry goes in the jaws.";
                tester.Clamp(item, rod);
                return null;
            case StationCommand.Release:
                tester.Release();
                return null;
            case StationCommand.Hang:
            {
                var (_, _, text) = tester.Hang(action.Value);
                Say(station, text);
                return null;
            }
            case StationCommand.Unload:
                tester.Unload();
                return null;
            case StationCommand.Dress:
                if (player.Inventory.MassOf(item) <= 1e-6) return "You don't carry that.";
                tester.Dress(item);
                return null;
            case StationCommand.Undress:
                tester.Undress();
                return null;
            case StationCommand.Weigh when Material() is { } sample:
                tester.Note("weigh", item, MaterialTests.WeighText(MaterialTests.Weigh(player.Inventory.MassOf(item), sample)));
                return null;
            case StationCommand.Dent when Material() is { } sample:
                tester.Note("dent", item, MaterialTests.DentText(MaterialTests.DentMm(sample)));
                return null;
            case StationCommand.Strike when Material() is { } sample:
                tester.Note("strike", item, MaterialTests.StrikeText(MaterialTests.SwingOnCm(sample)));
                return null;
            case StationCommand.Weigh or StationCommand.Dent or StationCommand.Strike:
                return "There's nothing of yours in that to test.";
        }
        return null;
    }

    private static string? FlueAction(Player player, Flue flue, StationActionMessage action)
    {
        switch (action.Command)
        {
            case StationCommand.PutIn when action.Item == "water":
            {
                var kg = flue.TopUp(Carried(player, "water", action.Value).MassKg);
                Took(player, "water", kg);
                return kg > 0 ? null : "The tank is full.";
            }
            case StationCommand.TakeOut when action.Item == Flue.DustItem:
                player.Inventory.Add(Flue.DustItem, flue.TakeDust(action.Value > 0 ? action.Value : double.MaxValue));
                return null;
            case StationCommand.TakeOut when action.Item == Flue.TrapItem:
                player.Inventory.Add(Flue.TrapItem, flue.TakeTrap(action.Value > 0 ? action.Value : double.MaxValue));
                return null;
        }
        return null;
    }

    /// <summary>A bench takes jobs of what Core's one-click rules can make, timed by them, and of a head, a handle and a
    /// fastening from its store and the pack put together, by Core's mending rules.</summary>
    private string? LineAction(Player player, Station station, WorkQueue line, StationActionMessage action)
    {
        switch (action.Command)
        {
            case StationCommand.Assemble:
                var atHand = player.Inventory.Entries.Concat(station.Held.Entries).Select(e => (e.Item, e.Stack.MassKg));
                return PutTogetherRefusal(atHand, action.Item)
                       ?? line.Add(player.Name, new BenchJob(BenchJobKind.Assemble, action.Item, 1, WorkQueue.AssembleSeconds));
            case StationCommand.Make:
                if (OneClick.NeedsOf(_items, action.Item) is null || OneClick.SecondsOf(_items, action.Item) is not { } seconds)
                    return "That isn't something a bench makes.";
                return line.Add(player.Name, new BenchJob(BenchJobKind.Make, action.Item, Math.Max(1, (int)action.Value), seconds));
            case StationCommand.CancelJob:
                return line.Remove((int)action.Value) ? null : "There's no such job on the line.";
            case StationCommand.CancelQueue:
                while (line.Jobs.Count > 0) line.Remove(0);
                return null;
        }
        return null;
    }

    /// <summary>The piece in hand is worked on while its needs are in the store or the worker's pack; once done it goes to the worker.</summary>
    private void StepLine(Station station, WorkQueue line, double seconds)
    {
        var worker = _players.Values.FirstOrDefault(p => string.Equals(p.Name, line.Worker, StringComparison.OrdinalIgnoreCase)
                                                         && station.Watching.Contains(p));
        if (line.Jobs.Count == 0 || worker is null)
            return;
        if (!line.Pick(i => BenchSupply.Short(_items, NeedsOf(line.Jobs[i]), station.Held, worker.Inventory)))
            return;

        line.Started = true;
        line.Progress += seconds;
        var job = line.Current;
        if (line.Progress < job.SecondsEach)
            return;
        var used = new Inventory();
        if (BenchSupply.Take(_items, NeedsOf(job), station.Held, worker.Inventory, used) is { } why)
        {
            Say(station, why);
            return;
        }
        worker.Inventory.Add(job.Item, _items.Contains(job.Item) ? _items[job.Item].UnitKg : used.TotalKg);
        Say(station, job.Kind == BenchJobKind.Assemble ? PutTogetherText(job.Item)
            : $"Made {(_items.Contains(job.Item) ? _items[job.Item].Name : job.Item)}.");
        line.FinishPiece();
        SendInventory(worker);
    }

    /// <summary>What a job on the line takes: one each of the parts it puts together, or what Core's one-click rules make it from.</summary>
    private IReadOnlyList<ItemAmount> NeedsOf(BenchJob job) => job.Kind == BenchJobKind.Assemble
        ? [.. Mending.Uses(_items, MendKind.PutTogether, job.Item).Select(u => new ItemAmount { Item = u.Item, Kg = u.Kg })]
        : OneClick.NeedsOf(_items, job.Item) ?? [];

    /// <summary>A station with no rule of its own is a place to keep things.</summary>
    private static string? HeldAction(Player player, Inventory held, StationActionMessage action)
    {
        switch (action.Command)
        {
            case StationCommand.PutIn:
            {
                var taken = player.Inventory.Remove(action.Item, Math.Max(0, action.Value));
                if (taken.MassKg <= 1e-6) return "You don't carry that.";
                held.Add(action.Item, taken.MassKg, taken.MineralKg);
                return null;
            }
            case StationCommand.TakeOut:
            case StationCommand.TakeOutDone:
                foreach (var (item, stack) in held.Entries.Where(e => action.Item.Length == 0 || e.Item == action.Item).ToList())
                {
                    var taken = held.Remove(item, action.Value > 0 ? action.Value : stack.MassKg);
                    player.Inventory.Add(item, taken.MassKg, taken.MineralKg);
                }
                return null;
        }
        return null;
    }

    private void Say(Station station, string text)
    {
        if (text.Length > 0)
            station.Log.Add(new StationLogLine(WorldClock.ClockTime(WorldClock.Phase(WorldSeconds)), text));
    }

    /// <summary>Every station runs its rule; a flue takes in the fumes of a furnace beside it.</summary>
    private void StepStations()
    {
        double seconds = StationEveryTicks * (double)Protocol.TickSeconds;
        foreach (var station in _stations.Values.ToList())
        {
            station.Furnace?.Step(seconds);
            station.Smithy?.Step(seconds);
            station.Washer?.Step(seconds, WaterBeside(station.Position));
            station.Chemistry?.Step(seconds);
            if (station.Line is { } queue)
                StepLine(station, queue, seconds);
            if (station.Flue is { } flue)
            {
                var furnace = FurnaceBeside(station.Position);
                flue.Step(seconds, furnace?.Furnace!.TemperatureC ?? flue.AmbientC);
                if (furnace is not null)
                    flue.Catch(furnace.Furnace!.TakeFumes());
            }

            foreach (var line in station.Furnace?.TakeEvents() ?? [])
                Say(station, line);
            foreach (var line in station.Smithy?.TakeEvents() ?? [])
                Say(station, line);
            foreach (var line in station.Washer?.TakeEvents() ?? [])
                Say(station, line);
            foreach (var line in station.Chemistry?.TakeEvents() ?? [])
                Say(station, line);

            if (station.Watching.Count > 0)
                SendStation(station);
            else
                station.Log.Clear();
        }

        var plumes = _stations.Values.Select(s => (s.Position, Kind: s switch
            {
                { Furnace: { Lit: true } f } => f.Charring ? SmokeKind.Dark : SmokeKind.Pale,
                { Smithy.Lit: true } or { Chemistry.Lit: true } => SmokeKind.Pale,
                _ => SmokeKind.None,
            }))
            .Where(p => p.Kind != SmokeKind.None).OrderBy(p => p.Position.X).ThenBy(p => p.Position.Y).ThenBy(p => p.Position.Z).ToList();
        if (!plumes.SequenceEqual(_plumes))
        {
            _plumes = plumes;
            Broadcast(new SmokeMessage(_plumes).Write);
        }
    }

    private static readonly BlockPos[] Sides =
        [new(1, 0, 0), new(-1, 0, 0), new(0, 1, 0), new(0, -1, 0), new(0, 0, 1), new(0, 0, -1)];

    private bool WaterBeside(BlockPos at) =>
        Sides.Any(s => _blocks.IsLiquid(_world.GetBlock(at.Offset(s.X, s.Y, s.Z))));

    private Station? FurnaceBeside(BlockPos at) =>
        Sides.Select(s => _stations.GetValueOrDefault(at.Offset(s.X, s.Y, s.Z)))
             .FirstOrDefault(s => s?.Furnace is not null);

    private void SendStation(Station station)
    {
        var state = StateOf(station);
        station.Log.Clear();
        foreach (var player in station.Watching.Where(p => _players.ContainsKey(p.Peer.Id)).ToList())
            Send(player, state.Write, 0);
        station.Watching.RemoveWhere(p => !_players.ContainsKey(p.Peer.Id));
    }

    private StationStateMessage StateOf(Station station)
    {
        var kind = station.Plan.Kind;
        var log = station.Log.ToList();
        var common = new StationStateMessage(station.Position, kind, true, 20, false, 0, 0, "", [])
        {
            BuiltBy = station.BuiltBy, Log = log, Watching = station.Watching.Select(p => p.Name).ToList(),
        };

        switch (station)
        {
            case { Furnace: { } f }:
                return common with
                {
                    TemperatureC = (float)f.TemperatureC, Lit = f.Lit, Air = (float)f.Air, TargetC = (float)f.HoldC,
                    Status = f.Status, Pumping = f.Pumping, LitSeconds = (float)f.LitSeconds,
                    Contents = [.. f.Contents.Entries.Select(e => new StationEntry(e.Item, (float)e.Stack.MassKg, f.PlaceOf(e.Item))),
                                .. f.Done.Entries.Select(e => new StationEntry(e.Item, (float)e.Stack.MassKg, StationPlace.Product))],
                    CastSecondsLeft = (float)Math.Max(0, f.Casting?.TimeLeft ?? 0),
                    Rack = [.. f.Rack.Select(r => new RackEntry(r.Mould ?? "", r.Part, (float)r.Kg, (float)Math.Max(0, r.SecondsLeft), r.Short))],
                    Auto = f.AutoWords.Length > 200 ? f.AutoWords[..200] : f.AutoWords,
                };
            case { Smithy: { } s }:
                return common with
                {
                    TemperatureC = (float)s.TemperatureC, Lit = s.Lit, Status = s.Status, Pumping = s.Pumping, Worker = s.Worker,
                    Contents = [.. s.Fuel.Entries.Select(e => new StationEntry(e.Item, (float)e.Stack.MassKg, StationPlace.Fuel)),
                                .. s.Tubs.Entries.Select(e => new StationEntry(e.Item, (float)e.Stack.MassKg, StationPlace.Tubs)),
                                .. s.Done.Entries.Select(e => new StationEntry(e.Item, (float)e.Stack.MassKg, StationPlace.Product))],
                    Smithy = new SmithyState(
                        [.. s.Places.Select(View)], View(s.Anvil), s.Work, (float)s.Strikes, s.StrikesNeeded ?? 0, "",
                        (float)s.Fuel.TotalKg, (float)s.SaltKg, (float)s.OilKg, s.DrawPlate,
                        [.. Enum.GetValues<AnvilWork>().Select(w => new AnvilChoice(w, s.Anvil is null ? "" : s.Barred(w) ?? ""))],
                        [.. s.Made]),
                };
            case { Washer: { } w }:
                return common with
                {
                    Status = w.Status, Worker = w.Worker, Progress = (float)w.Progress,
                    Contents = [new StationEntry(w.InItem, (float)w.In.MassKg, StationPlace.Washer),
                                new StationEntry(w.DoneItem, (float)w.Done.MassKg, StationPlace.WasherDone)],
                    Washer = new WasherState(w.InItem, (float)w.In.MassKg, w.DoneItem, (float)w.Done.MassKg,
                        (float)w.TailingsKg, (float)w.ThroughKg, (float)w.Progress,
                        (float)((w as Sluice)?.RifflesFull ?? 0), w.HasWater, (float)((w as Sluice)?.CleanedOutKg ?? 0)),
                };
            case { Chemistry: { } c }:
                return common with
                {
                    TemperatureC = (float)c.BrazierC, Lit = c.Lit, Air = (float)c.Air, Status = c.Status, Worker = c.Worker,
                    Contents = [.. c.Fuel.Entries.Select(e => new StationEntry(e.Item, (float)e.Stack.MassKg, StationPlace.Burner))],
                    Chemistry = new ChemistryState(
                        [.. c.Vessels.Select(v => VesselView(c, v.Key, v.Value))], VesselView(c, ChemistryBench.Filter, c.Cake),
                        (float)c.Fuel.TotalKg, c.LastWeighing?.Place, (float)(c.LastWeighing?.Kg ?? 0), c.Hood),
                };
            case { Tester: { } t }:
                return common with
                {
                    Status = t.Clamped.Length > 0 ? "Loaded" : "Empty",
                    Tester = new TesterState(t.Clamped, (float)t.LoadKg, (float)t.SagMm, (float)(t.BentAtKg ?? 0),
                        (float)(t.BrokeAtKg ?? 0), t.Armour, t.Results),
                };
            case { Flue: { } fl }:
            {
                var furnace = FurnaceBeside(station.Position);
                return common with
                {
                    TemperatureC = (float)fl.TemperatureC, Status = fl.Feel,
                    Flue = new FlueState(station.Position, furnace?.Position, (float)fl.LiquidKg, (float)fl.GainedKg,
                        (float)fl.TemperatureC, fl.Feel, (float)fl.DustKg, (float)fl.TrapKg,
                        furnace?.Furnace is { Lit: true } ? SmokeKind.Pale : SmokeKind.None),
                };
            }
            case { Line: { } line }:
                return common with
                {
                    Status = line.Busy ? "Working" : "Idle", Worker = line.Worker, Progress = (float)line.Progress,
                    Running = line.Current?.Item ?? "",
                    Queue = [.. line.Jobs.Select((j, i) => new StationJob(j.Kind, j.Item, j.Count, (float)j.SecondsEach, line.Notes[i]))],
                    InHand = line.Started && line.Jobs.Count > 0 ? line.InHand : StationStateMessage.NoneInHand,
                    Contents = [.. station.Held.Entries.Select(e => new StationEntry(e.Item, (float)e.Stack.MassKg, StationPlace.Shelf))],
                };
            default:
                return common with
                {
                    Status = station.Plan.Name,
                    Contents = [.. station.Held.Entries.Select(e => new StationEntry(e.Item, (float)e.Stack.MassKg, StationPlace.Shelf))],
                };
        }
    }

    private static SmithyPieceView View(SmithyPiece? piece) => piece is null
        ? SmithyPieceView.None
        : new SmithyPieceView(piece.Item, (float)piece.Kg, (float)piece.TemperatureC, (float)piece.PeakC);

    private static ChemistryVessel VesselView(ChemistryBench bench, string place, Vessel vessel)
    {
        var looks = bench.LooksOf(vessel);
        return new ChemistryVessel(place, vessel.Item, (float)vessel.TemperatureC, (float)vessel.LiquidKg, (float)vessel.SolidKg,
            looks.LiquidRgb ?? "", looks.SolidRgb ?? "", looks.Looks, looks.Smell, vessel.Fizzing, vessel.Boiling, vessel.Stirred,
            vessel.RoomFor("water") > 0, [.. vessel.Lumps.Select(l => new ItemAmount { Item = l.Key, Kg = l.Value.MassKg })]);
    }
}
