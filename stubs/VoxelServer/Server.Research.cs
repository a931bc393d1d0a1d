// A stand-in for the voxel game's server, which is not in the code: each player's notebook, the spectrometer and the auger, by Core's research rules.
using Brarato.Core.Items;
using Brarato.Core.Research;
using Brarato.Core.World;
using Brarato.Net;

namespace Brarato.VoxelServer;

public sealed partial class Server
{
    /// <summary>Notebooks by name, so one is found again when its player comes back.</summary>
    private readonly Dictionary<string, Notebook> _notebooks = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(Player Player, double At, string Substance)> _readings = new();

    private Notebook NotebookOf(Player player)
    {
        if (!_notebooks.TryGetValue(player.Name, out var notebook))
            _notebooks[player.Name] = notebook = new Notebook();
        return notebook;
    }

    private void SendNotebook(Player player, bool full = false)
    {
        var notebook = NotebookOf(player);
        if ((full ? notebook.Full() : notebook.TakeUpdate()) is { } update)
            Send(player, new NotebookMessage(update).Write, 0);
    }

    private void NotebookAction(Player player, NotebookActionMessage action)
    {
        if (PageAction(player, action) || SheetAction(player, action))
            return;
        var notebook = NotebookOf(player);
        bool done = action.Command switch
        {
            NotebookCommand.NameSubstance => notebook.NameSubstance(action.Key, action.Text),
            NotebookCommand.SubstanceNotes => notebook.SetSubstanceNotes(action.Key, action.Text),
            NotebookCommand.NameElement => notebook.NameElement(action.A, action.Text),
            NotebookCommand.NameColumn => notebook.NameColumn(action.A, action.Text),
            NotebookCommand.Pin => notebook.Pin(action.A, action.B),
            NotebookCommand.WriteNote => notebook.WriteNote(action.A, action.Key, action.Text, WorldSeconds),
            NotebookCommand.DeleteNote => notebook.DeleteNote(action.A),
            NotebookCommand.SaveProcedure => notebook.SaveProcedure(action.A, action.Text, WorldSeconds),
            NotebookCommand.RenameProcedure => notebook.RenameProcedure(action.A, action.Text),
            NotebookCommand.ForgetProcedure => notebook.ForgetProcedure(action.A),
            _ => false,
        };
        if (done)
            SendNotebook(player);
        else if (action.Command == NotebookCommand.WriteNote && action.A == 0)
            Send(player, new NoticeMessage("The notebook has no room for another note.").Write, 0);
    }

    /// <summary>A reading takes the spectrometer's seconds; it goes into the notebook when done.</summary>
    private void Analyse(Player player, AnalyseMessage analyse)
    {
        string? why = null;
        string? substance = null;
        if (ItemRegistry.TypeKey(analyse.Spectrometer) != Spectrometer.ItemKey || !_items.Contains(analyse.Spectrometer)
            || player.Inventory.MassOf(analyse.Spectrometer) < _items[analyse.Spectrometer].UnitKg - 1e-3)
            why = "Carry a spectrometer to take a reading.";
        else if (_readings.Any(r => r.Player == player))
            why = "It's reading already.";
        else if (analyse.Target == AnalyseTarget.Block)
            substance = InReach(player, analyse.Block) ? Substances.OfBlock(_blocks, _items, _blocks[_world.GetBlock(analyse.Block)]) : null;
        else if (player.Inventory.MassOf(analyse.Item) > 1e-6)
            substance = Substances.OfItem(_items, analyse.Item);

        if (why is null && (substance is null || Substances.CompositionOf(substance, _items, _blocks) is null))
            why = "There's nothing there it can read.";
        if (why is not null)
        {
            Send(player, new ReadingMessage(ReadingStage.Failed, 0, null, why).Write, 0);
            return;
        }

        _readings.Add((player, _clock.Elapsed.TotalSeconds + Spectrometer.Seconds, substance!));
        Send(player, new ReadingMessage(ReadingStage.Started, (float)Spectrometer.Seconds, null, "").Write, 0);
    }

    private void FinishReadings()
    {
        foreach (var reading in _readings.Where(r => r.At <= _clock.Elapsed.TotalSeconds).ToList())
        {
            _readings.Remove(reading);
            if (!_players.ContainsKey(reading.Player.Peer.Id))
                continue;
            var notebook = NotebookOf(reading.Player);
            var done = notebook.AddReading(WorldSeconds, reading.Substance,
                Substances.CompositionOf(reading.Substance, _items, _blocks)!, _rolls,
                Substances.LookOf(reading.Substance, _items, _blocks));
            Send(reading.Player, new ReadingMessage(ReadingStage.Done, 0, done, "").Write, 0);
            SendNotebook(reading.Player);
        }
    }

    /// <summary>An auger bores a core straight down from the block it is used on.</summary>
    private void UseItem(Player player, UseItemMessage use)
    {
        if (!_items.Contains(use.Item) || player.Inventory.MassOf(use.Item) <= 1e-6 || UseOnMechanism(player, use))
            return;
        if (_items[use.Item].FoodKjPerKg > 0)
        {
            Eat(player, use.Item);
            return;
        }
        if (_items[use.Item] is { Kind: ItemKind.Container, Hauler: null })
            SetMarker(player, use.Item, use.Target);
        if (_items[use.Item].Tool == "auger")
        {
            if (!InReach(player, use.Target))
                return;
            var layers = SurveyRules.Core(_world, use.Target, out var stoppedBy);
            Send(player, new SurveyCoreMessage(use.Target, stoppedBy, [.. layers.Select(l => (l.Block, l.FromM, l.ToM))]).Write, 0);
        }
    }

    /// <summary>One thing scratched against another: which marks which goes on both pages of the notebook.</summary>
    private void TryOn(Player player, TryOnMessage tryOn)
    {
        if (!_items.Contains(tryOn.Held) || player.Inventory.MassOf(tryOn.Held) <= 1e-6)
            return;

        string? other;
        double? otherHardness;
        if (tryOn.Target == TryTarget.Block)
        {
            if (!InReach(player, tryOn.Block))
                return;
            var block = _blocks[_world.GetBlock(tryOn.Block)];
            other = Substances.OfBlock(_blocks, _items, block);
            otherHardness = Scratching.HardnessOf(block);
        }
        else
        {
            if (!_items.Contains(tryOn.Other) || tryOn.Other == tryOn.Held || player.Inventory.MassOf(tryOn.Other) <= 1e-6)
                return;
            other = Substances.OfItem(_items, tryOn.Other);
            otherHardness = Scratching.HardnessOf(_items[tryOn.Other], _items, _blocks, false);
        }

        var held = Substances.OfItem(_items, tryOn.Held);
        if (held is null || other is null || Scratching.HardnessOf(_items[tryOn.Held], _items, _blocks, true) is not { } hardness
            || otherHardness is not { } against)
        {
            Send(player, new NoticeMessage("Neither leaves a mark you can read.").Write, 0);
            return;
        }

        var notebook = NotebookOf(player);
        var (scratcher, scratched) = Scratching.Compare(hardness, against) switch
        {
            ScratchOutcome.FirstScratches => (held, other),
            ScratchOutcome.SecondScratches => (other, held),
            _ => (null, null),
        };
        string said;
        if (scratcher is null || scratched is null)
        {
            said = $"{Substances.LookOf(held, _items, _blocks)} and {Substances.LookOf(other, _items, _blocks).ToLowerInvariant()} mark each other.";
        }
        else
        {
            notebook.Observe(scratcher, new Trait(TraitKind.Scratches, scratched), WorldSeconds);
            notebook.Observe(scratched, new Trait(TraitKind.ScratchedBy, scratcher), WorldSeconds);
            said = $"{Substances.LookOf(scratcher, _items, _blocks)} scratches {Substances.LookOf(scratched, _items, _blocks).ToLowerInvariant()}.";
        }
        Send(player, new NoticeMessage(said).Write, 0);
        SendNotebook(player);
    }
}

