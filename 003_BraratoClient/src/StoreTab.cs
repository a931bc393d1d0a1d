using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The store as you reach it on your own bench: your own shelf, with its
/// load against what it holds, and the queue on its right.
///
/// Drag anything from You carry onto the shelf to put it in. Click
/// something on the shelf to choose it and see what you can take out,
/// double-click it to take it all out, or take everything out you can
/// carry at once.
/// </summary>
public sealed class StoreTab
{
    private const int SlotSize = 64;
    private const int SlotColumns = 8;
    private const int FewestSlots = 16;
    private const double ShelfCapacityKg = 250000d;

    private readonly ToolBenchArea _bench;
    private readonly VBoxContainer _centre = BenchStyle.Column(10);
    private readonly VBoxContainer _right = BenchStyle.Column(9);

    private readonly Label _load = BenchStyle.Label("", 13, BenchStyle.Text, true, false);
    private readonly ProgressBar _bar = BenchStyle.Bar(BenchStyle.Good);

    private readonly GridContainer _grid = new GridContainer { Columns = SlotColumns };
    private readonly List<ItemSlot> _slots = new List<ItemSlot>();
    private readonly Label _chosenName = BenchStyle.Label("", 13,
        BenchStyle.Bright, false, true);
    private readonly HFlowContainer _chosenButtons = new HFlowContainer();
    private readonly VBoxContainer _chosenBox = BenchStyle.Column(6);
    private readonly Button _takeAll;

    private readonly QueueView _queue;
    private string _itemsShown = "";
    private string _amountsShown = "";
    private string? _chosen;
    private ScrollContainer? _rightScroll;

    public StoreTab(ToolBenchArea bench)
    {
        _bench = bench;

        HBoxContainer head = BenchStyle.Row(10);
        Label heading = BenchStyle.Heading("Your shelf here");
        heading.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(heading);
        head.AddChild(_load);
        _centre.AddChild(head);
        // The bar runs from empty to the shelf's full capacity.
        _bar.MaxValue = ShelfCapacityKg;
        _centre.AddChild(_bar);

        _grid.AddThemeConstantOverride("h_separation", 6);
        _grid.AddThemeConstantOverride("v_separation", 6);
        DropTarget shelf = new DropTarget
        {
            // Fills the free height of the column.
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            Accepts = Carried,
            Dropped = (data, at) => PutIn(data.Substring(4), at),
        };
        ScrollContainer grid = BenchStyle.Scroll(_grid, 0);
        grid.MouseFilter = Control.MouseFilterEnum.Pass;
        shelf.AddChild(grid);
        grid.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _centre.AddChild(shelf);

        _chosenButtons.AddThemeConstantOverride("h_separation", 6);
        _chosenButtons.AddThemeConstantOverride("v_separation", 6);
        _chosenBox.AddChild(_chosenName);
        _chosenBox.AddChild(_chosenButtons);
        _centre.AddChild(_chosenBox);
        _takeAll = BenchStyle.Button("Take everything out you can carry",
            () => _bench.Screen.Act(StationCommand.TakeAllHome), true, 13);
        _takeAll.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        _centre.AddChild(_takeAll);
        _centre.AddChild(BenchStyle.Label(
            "Only you can put in, take out and queue on your shelf. What the " +
            "bench makes waits here until you take it.",
            12, BenchStyle.Faint, false, true));

        _queue = new QueueView(bench);
        _right.AddChild(BenchStyle.Heading("Your queue"));
        _right.AddChild(_queue.Root);
    }

    public Control Centre => _centre;

    // The scroll around the queue is made once, on first use.
    public Control Right => _rightScroll ??= BenchStyle.Scroll(_right, 6);

    private GameClient Client => _bench.Client;

    /// <summary>Put everything you carry of an item on the shelf.</summary>
    public void PutAll(string item) => _bench.Screen.Act(StationCommand.PutAway, item);

    public void Update(StationStateMessage state, bool outlinesCame)
    {
        _queue.Update(state, outlinesCame);
        // The queue keeps updating while the tab is hidden. The shelf stops here, so its keys go
        // stale and it catches up on the first Update once it is visible.
        if (!_centre.IsVisibleInTree())
            return;

        List<StationEntry> store = state.Contents
            .Where(c => c.Place == StationPlace.HomeStore && c.Kg > 0f).ToList();
        double stored = store.Sum(c => (double) c.Kg);
        _load.Text = MassText.OfWhole(stored, ShelfCapacityKg);
        _bar.Value = stored;
        _takeAll.Disabled = store.Count == 0;
        // The choice is dropped once its item has left the shelf.
        if (_chosen != null && store.All(c => c.Item != _chosen))
            _chosen = null;

        // The slots are rebuilt only when this key changes: the shelf's items in order, the chosen
        // item, or the number of item types the client knows.
        string items = string.Join("|", store.Select(c => c.Item)) + "#" + _chosen + "#" + Client.Items.All.Count;
        // Amounts are compared at three decimals with invariant formatting, so a change under a
        // gram shows nothing and the key is the same in every culture.
        string amounts = string.Join("|", store.Select(c => c.Kg.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)));
        if (items != _itemsShown)
        {
            _itemsShown = items;
            _amountsShown = amounts;
            ShowSlots(store);
            ShowChosen(store);
        }
        else
        {
            if (amounts != _amountsShown)
            {
                _amountsShown = amounts;
                // With the item key unchanged, the first store.Count slots hold the same items in
                // the same order, so they are refreshed in place.
                for (int i = 0; i < store.Count && i < _slots.Count; i++)
                {
                    _slots[i].Show(Client, store[i].Item, store[i].Kg, amount: "",
                        selected: store[i].Item == _chosen);
                    // The shelf line is added again after each Show, just as when the slots are
                    // built.
                    _slots[i].TooltipText += "\nOn your shelf" +
                        ItemSlot.Remembered(Client, store[i].Item);
                }
                ShowChosen(store);
            }
        }
    }

    public void Tick(double delta) => _queue.Tick(delta);

    /// <summary>
    /// Drags from You carry start with "inv|"; the Substring(4) calls strip those four characters
    /// to leave the item.
    /// </summary>
    private static bool Carried(string data) => data.StartsWith("inv|", StringComparison.Ordinal);

    /// <summary>Ask how much of a carried item to put on the shelf, then
    /// put that much there.</summary>
    private void PutIn(string item, Vector2 at) =>
        _bench.Screen.AskAmount(item, at, kg => _bench.Screen.Act(StationCommand.PutAway, item, kg), false, true);

    private void ShowSlots(IReadOnlyList<StationEntry> store)
    {
        // Eight columns, never fewer than sixteen slots, with empty slots
        // filling out the last row.
        foreach (Node child in _grid.GetChildren())
            child.QueueFree();
        // The old children are only freed at the end of the frame, but the list is emptied now so
        // no old slot is touched again.
        _slots.Clear();

        // For example, 20 items make 3 rows and 24 cells, 5 items make 8 cells, raised to 16, and
        // an empty shelf still shows 16.
        int cells = Math.Max(FewestSlots, (int) Math.Ceiling(store.Count / (double) SlotColumns) * SlotColumns);
        for (int i = 0; i < cells; i++)
        {
            (string item, float kgHere) = i >= store.Count ? ("", 0f) : (store[i].Item, store[i].Kg);
            ItemSlot slot = new ItemSlot(SlotSize)
            {
                DragData = item.Length > 0 ? "bench|store|" + item : "",
                Accepts = Carried,
                Dropped = data => PutIn(data.Substring(4), _grid.GetViewport().GetMousePosition()),
            };
            slot.Show(Client, item, kgHere, amount: "", selected: item.Length > 0 && item == _chosen);
            if (item.Length > 0)
            {
                string key = item;
                slot.TooltipText += "\nOn your shelf" + ItemSlot.Remembered(Client, key);
                // One press chooses it, or lets it go again, and shows
                // what there is to do with it.
                slot.Clicked += (_, _) =>
                {
                    _chosen = _chosen == key ? null : key;
                    // Clearing the shown key makes the next Update rebuild the slots and the
                    // chosen panel with the new choice.
                    _itemsShown = "";
                };
                // Two take all of it out.
                slot.DoubleClicked += () => _bench.Screen.Act(StationCommand.TakeOut, key);
                // Only filled slots are kept in the list, in shelf order.
                _slots.Add(slot);
            }
            _grid.AddChild(slot);
        }
    }

    private void ShowChosen(IReadOnlyList<StationEntry> store)
    {
        foreach (Node child in _chosenButtons.GetChildren())
            child.QueueFree();
        // When nothing matches, FirstOrDefault gives the default entry, whose Item is null.
        StationEntry chosen = store.FirstOrDefault(c => c.Item == _chosen);
        if (chosen.Item == null)
        {
            _chosenName.Text = store.Count == 0
                ? "Nothing on your shelf yet. Drag things here from You carry, or double-click them, to put them in."
                : "Click something on your shelf to take some out, or drag it to You carry to take it all.";
            _chosenName.AddThemeColorOverride("font_color", BenchStyle.Faint);
            return;
        }

        string item = chosen.Item;
        ItemType? type = Client.Items.Contains(item) ? Client.Items[item] : null;
        _chosenName.AddThemeColorOverride("font_color", BenchStyle.Bright);
        _chosenName.Text = (type?.Name ?? item) + ": " + Amount(type, chosen.Kg);
        if (type is { UnitKg: > 0 } counted)
        {
            // Counted things come out one at a time where there is more
            // than one and a half of them on the shelf.
            if (chosen.Kg > counted.UnitKg * 1.5)
                _chosenButtons.AddChild(BenchStyle.Button("Take one out",
                    () => _bench.Screen.Act(StationCommand.TakeOut, item,
                        (float) counted.UnitKg), false, 13));
        }
        else if (chosen.Kg > 20f)
        {
            _chosenButtons.AddChild(BenchStyle.Button("Take 20 kg",
                () => _bench.Screen.Act(StationCommand.TakeOut, item, 20f), false, 13));
        }
        _chosenButtons.AddChild(BenchStyle.Button("Take it all out",
            () => _bench.Screen.Act(StationCommand.TakeOut, item), false, 13));
    }

    /// <summary>The count in the item's own unit where it has one, along
    /// with its weight; otherwise the weight alone.</summary>
    private static string Amount(ItemType? type, float kg)
    {
        if (type is not { UnitKg: > 0 } counted)
            return BenchStyle.Kg(kg);
        // The count is rounded to the nearest whole unit, so 4.9 kg of a 2.5 kg unit reads as 2.
        double units = Math.Round(kg / counted.UnitKg);
        return units == 1
            ? "1, " + BenchStyle.Kg(kg)
            : units.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)
                + ", " + BenchStyle.Kg(kg) + " in all";
    }
}
