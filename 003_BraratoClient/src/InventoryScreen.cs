/*
 * Builds and drives the hotbar rack and the inventory window. _Ready builds every control once.
 * _Process keeps the hotbar in step each frame and, while the window is open, calls Rebuild only
 * when the inventory-changed flag is set or a signature string of what the window shows has
 * changed. Rebuild fills the carried grid and the hauler grid, then ShowDetails lists the verbs
 * for the chosen thing, including mending offers from AddMending. A mending runs from its button
 * press until HeardWhileMending sees the server's notice. Initialize has to run before _Ready,
 * since _Ready hands _client to the knapping pane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Blueprints;
using Brarato.Core.Items;
using Brarato.Core.Mechanisms;
using Brarato.Core.Research;
using Brarato.Core.Stations;
using Brarato.Core.World;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The hotbar, and the inventory window. The window shows what the player carries and its
/// weight, the details and verbs of the thing chosen, a knapping pane, and an open hauler's
/// contents. Things are dragged onto the hotbar to hold them, between the inventory and a
/// hauler to move them, or off the window to drop them. A stone dragged onto another knaps
/// it; anything else is tried on what it lands on.
/// </summary>
public partial class InventoryScreen : ThemedLayer
{
    /// <summary>
    /// Six columns, with MinSlots giving at least four full rows.
    /// </summary>
    private const int Columns = 6;
    private const int MinSlots = Columns * 4;
    /// <summary>
    /// The margin kept above the window and below the hotbar rack. WindowGap separates stacked or
    /// side-by-side pieces.
    /// </summary>
    private const float WindowTop = 8f;
    private const float WindowGap = 4f;
    private const double MendGraceSeconds = 3d;

    /// <summary>Whether the inventory window is showing.</summary>
    public bool IsOpen => _window.Visible;

    /// <summary>The hauler whose contents are shown beside the inventory; null otherwise.</summary>
    public int? Container { get; private set; }

    /// <summary>
    /// Nine hotbar slots, labelled 1 to 9 in _Process.
    /// </summary>
    private readonly ItemSlot[] _bar = new ItemSlot[9];

    private GameClient _client = null!;
    private PlayerController _player = null!;

    // The hotbar and what is held.
    private PanelContainer _rack = null!;
    private HBoxContainer _barRow = null!;
    private Label _load = null!;
    private PanelContainer _usePlaque = null!;
    private Label _use = null!;

    // The window: a backdrop behind it; its panes (what you carry and its weight, the details
    // of the thing chosen, the knapping pane and a hauler's contents).
    private Control _backdrop = null!;
    private PanelContainer _window = null!;
    private Nameplate _title = null!;
    private ProgressBar _weight = null!;
    private GridContainer _grid = null!;
    private ItemIcon _detailIcon = null!;
    private Label _detailName = null!;
    private Label _detailText = null!;
    private VBoxContainer _detailButtons = null!;
    private PanelContainer _boxPane = null!;
    private Label _boxTitle = null!;
    private ProgressBar _boxWeight = null!;
    private GridContainer _boxGrid = null!;
    private Button _collect = null!;
    private Button _pickUp = null!;
    private KnapPane _knap = null!;
    private ScrollContainer _knapScroll = null!;
    private HBoxContainer _panes = null!;

    private ToolInspectCard _inspect = null!;

    // Mending: when the work in hand started and what it is called, shown under the details.
    private ProgressBar _mendBar = null!;
    private Label _mendLabel = null!;
    /// <summary>
    /// Set by AddMend to the start time, in seconds on the Now() clock, and the words of the work.
    /// Null when nothing is being mended. It is part of the rebuild signature.
    /// </summary>
    private (double Started, string Doing)? _mending;
    /// <summary>
    /// The rebuild signature last shown. Setting it to "" forces a rebuild on the next frame.
    /// </summary>
    private string _shown = "";

    // The first mending the details offer, the last thing mended, and the slot chosen for details.
    private Action? _firstMend;
    private string? _lastMended;
    /// <summary>
    /// Area is "inv" or "box", so the same item key can be chosen on either side.
    /// </summary>
    private (string Area, string Item)? _chosen;

    // Set when the inventory changes, so the window is rebuilt.
    private bool _inventoryCame;

    /// <summary>The client, and the Player it sits above (for its hotbar, and its own verbs).</summary>
    public void Initialize(GameClient client, PlayerController player)
    {
        _client = client;
        _player = player;
        // Only a flag is set here. The rebuild happens in _Process on the main loop.
        client.InventoryChanged += () => _inventoryCame = true;
        client.NoticeReceived += HeardWhileMending;
        // An inspection answer arriving while the window is closed is not shown.
        client.ToolInspected += () =>
        { if (IsOpen && client.Inspection is { } look) _inspect.Show(look); };
    }

    /// <summary>Opens the inventory window, beside a hauler's when one is given, with nothing chosen.</summary>
    public void Open(int? container = null)
    {
        Container = container;
        _chosen = null;
        _knap.StartAgain();
        _window.Visible = true;
        _backdrop.Visible = true;
        // Clearing the signature makes the next open frame rebuild with nothing chosen.
        _shown = "";
    }

    /// <summary>Closes the inventory window, and the card over it with it.</summary>
    public void Close()
    {
        _window.Visible = false;
        _backdrop.Visible = false;
        _inspect.Close();
        // Clearing Container turns later Haul calls into no-ops and hides the hauler pane on the
        // next open.
        Container = null;
    }

    /// <summary>Asks how a carried tool stands, showing its card while the answer comes.</summary>
    public void Inspect(string item)
    {
        // The card shows the tool's name while the server's answer is awaited. The item must be
        // known to the registry, since its name is read directly.
        _inspect.Await(item, _client.Items[item].Name);
        _client.InspectTool(item);
    }

    /// <summary>Strikes one stone with another, and chooses the stone struck.</summary>
    public void ChooseToKnap(string core, string hammer)
    {
        _knap.Strike(core, hammer);
        _chosen = ("inv", core);
    }

    /// <summary>Chooses something to mend: a carried tool that has worked loose, else a head;
    /// null when there is none.</summary>
    public string? ChooseToMend()
    {
        var items = _client.Items;
        // Looks first for a carried tool whose looseness is at least 0.01, the same threshold
        // AddMending uses to offer tightening. Failing that, it takes the first head in inventory
        // order.
        var item = _client.Inventory.Select(e => e.Item).FirstOrDefault(
            i => _client.ToolConditions.TryGetValue(i, out var condition) && condition.Looseness >= 0.01)
            ?? _client.Inventory.Select(e => e.Item).FirstOrDefault(i => Mending.IsHead(items, i));
        if (item is not null) _chosen = ("inv", item);
        return item;
    }

    /// <summary>Chooses the last thing mended, if it is still carried.</summary>
    public bool ChooseMended()
    {
        // The last match in inventory order wins. A carried entry matches either by its own key or
        // by its type key.
        var item = _client.Inventory.Select(e => e.Item).LastOrDefault(
                       i => _lastMended is not null && (i == _lastMended || ItemRegistry.TypeKey(i) == _lastMended));
        if (item is not null) _chosen = ("inv", item);
        return item is not null;
    }

    /// <summary>Starts the first mending the details offer. False when none is offered.</summary>
    public bool MendFirst()
    {
        if (_firstMend is null) return false;
        // Starts the first enabled mending button from the last details built. It returns true
        // even though the server may still refuse.
        _firstMend();
        return true;
    }

    public override void _Ready()
    {
        // Behind the window: what is dropped off it goes on the ground, and clicks stop here
        // rather than reaching the world.
        _backdrop = new GroundDrop { Visible = false, MouseFilter = Control.MouseFilterEnum.Stop, Dropped = DropOnGround };
        _backdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_backdrop);

        _load = Ui.Label(14);
        _load.ThemeTypeVariation = "Hud";
        _use = Ui.Label(14);
        _use.AddThemeColorOverride("font_color", Look.BrassText);
        _usePlaque = new PanelContainer { ThemeTypeVariation = "Plaque", MouseFilter = Control.MouseFilterEnum.Ignore };
        _usePlaque.AddChild(_use);
        _rack = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _rack.AddThemeStyleboxOverride("panel", Look.RackBox);
        _barRow = new HBoxContainer();
        _barRow.AddThemeConstantOverride("separation", 4);
        for (var i = 0; i < 9; i++)
        {
            // The loop variable is copied because the lambdas below would otherwise all see its
            // final value, 9.
            var slot = i;
            _bar[i] = new ItemSlot(62)
            {
                Accepts = data => data.StartsWith("inv|", StringComparison.Ordinal)
                                  || data.StartsWith("bar|", StringComparison.Ordinal),
                Dropped = data => _player.Hotbar.Assign(slot, ItemOf(data)),
            };
            // Only a left-click selects a slot. The shift flag is ignored here.
            _bar[i].Clicked += (button, _) => { if (button == MouseButton.Left) _player.Hotbar.Selected = slot; };
            _barRow.AddChild(_bar[i]);
        }

        _rack.AddChild(_barRow);
        AddChild(_load);
        AddChild(_usePlaque);
        AddChild(_rack);

        _window = new PanelContainer { Visible = false, ThemeTypeVariation = "Frame" };
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 6);
        _window.AddChild(column);

        _title = Ui.Nameplate("", 18);
        // Its top, 100000, matches the figure _Process and Rebuild pass to MassText as the top of
        // what is carried.
        _weight = new ProgressBar { MaxValue = 100000, ShowPercentage = false, CustomMinimumSize = new Vector2(0, 8) };
        column.AddChild(_title);
        column.AddChild(_weight);

        _panes = new HBoxContainer();
        _panes.AddThemeConstantOverride("separation", 16);
        column.AddChild(_panes);

        _grid = new GridContainer { Columns = Columns };
        _grid.AddThemeConstantOverride("h_separation", 4);
        _grid.AddThemeConstantOverride("v_separation", 4);
        _panes.AddChild(_grid);

        var detail = new VBoxContainer { CustomMinimumSize = new Vector2(230, 0) };
        detail.AddThemeConstantOverride("separation", 6);
        _detailIcon = new ItemIcon { CustomMinimumSize = new Vector2(96, 96) };
        var iconMat = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        iconMat.AddThemeStyleboxOverride("panel", Look.Flat(Look.Sunk, Look.Border, 4, 4, 4, 1));
        iconMat.AddChild(_detailIcon);
        _detailName = Ui.Title("", 16);
        _detailName.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _detailName.CustomMinimumSize = new Vector2(230, 0);
        _detailText = Ui.Label(14);
        _detailText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _detailText.CustomMinimumSize = new Vector2(230, 0);
        // The verbs for the thing detailed.
        _detailButtons = new VBoxContainer();
        detail.AddChild(iconMat);
        detail.AddChild(_detailName);
        detail.AddChild(_detailText);
        detail.AddChild(_detailButtons);

        // How far along the mending in hand is.
        _mendLabel = Ui.Label(14);
        _mendLabel.ThemeTypeVariation = "Faint";
        _mendLabel.Visible = false;
        _mendBar = new ProgressBar { MaxValue = 1, ShowPercentage = false, CustomMinimumSize = new Vector2(0, 8), Visible = false };
        detail.AddChild(_mendLabel);
        detail.AddChild(_mendBar);
        _panes.AddChild(BenchStyle.InsetPanel(detail));

        // The knapping pane, as at the bench.
        _knap = new KnapPane { Visible = false };
        _knap.Initialize(_client);
        _knapScroll = BenchStyle.Scroll(_knap, 6);
        _knapScroll.Visible = false;
        _panes.AddChild(_knapScroll);

        var boxColumn = new VBoxContainer();
        boxColumn.AddThemeConstantOverride("separation", 6);
        _boxPane = new PanelContainer { Visible = false, ThemeTypeVariation = "Card" };
        _boxPane.AddChild(boxColumn);
        _boxTitle = Ui.Title("", 16);
        _boxWeight = new ProgressBar { ShowPercentage = false, CustomMinimumSize = new Vector2(0, 8) };
        _boxGrid = new GridContainer { Columns = 4 };
        _boxGrid.AddThemeConstantOverride("h_separation", 4);
        _boxGrid.AddThemeConstantOverride("v_separation", 4);
        // Sends kg 0 to turn collecting off when it is on, and 1 to turn it on otherwise. With no
        // hauler, Container falls back to 0 and Haul sends nothing.
        _collect = Ui.Button("", () => Haul(HaulerCommand.SetCollect,
            kg: _client.Haulers.GetValueOrDefault(Container.GetValueOrDefault())?.Collect == true ? 0 : 1));
        boxColumn.AddChild(_boxTitle);
        boxColumn.AddChild(_boxWeight);
        boxColumn.AddChild(_boxGrid);
        boxColumn.AddChild(_collect);
        boxColumn.AddChild(Ui.Button($"Take the handles ({Controls.KeyName("grab")})",
            () => { Haul(HaulerCommand.Grab); _player.CloseInventory(); }));
        boxColumn.AddChild(Ui.Button("Take out everything you can carry", () =>
        {
            // The hauler's contents are read when the button is pressed. Each entry is asked for
            // with its full mass.
            foreach (var (item, kg) in _client.Haulers.GetValueOrDefault(Container.GetValueOrDefault())?.Contents ?? [])
                Haul(HaulerCommand.Take, item, kg);
        }));
        // Its visibility is decided in Rebuild: only the owner of an empty hauler sees it.
        _pickUp = Ui.Button("Pick it up", () => Haul(HaulerCommand.PickUp));
        boxColumn.AddChild(_pickUp);
        _panes.AddChild(_boxPane);

        column.AddChild(new EngravedRule());
        var hint = Ui.Label(14, "Drag things onto the hotbar to hold them, between your things and a wheelbarrow to move them, or off this window to drop them. "
            + "Right-click a slot to hold it; Shift-click to move it across. "
            + $"Drag one stone onto another to knap it, and anything else onto another thing to scratch it.");
        hint.ThemeTypeVariation = "Faint";
        hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        hint.CustomMinimumSize = new Vector2(640, 0);
        column.AddChild(hint);
        column.AddChild(Ui.Button($"Close ({Controls.KeyName("inventory")} or Esc)", () => _player.CloseInventory()));
        AddChild(_window);

        _inspect = new ToolInspectCard();
        AddChild(_inspect);
    }

    /// <summary>Each frame: the hotbar follows what is carried and shows it, with the load and what a click does
    /// with the thing held under it; the open window is rebuilt when what it shows has changed.</summary>
    public override void _Process(double delta)
    {
        // Nothing is drawn until the client is ready, so the hotbar never syncs against an empty
        // inventory.
        if (!_client.IsReady) return;
        var hotbar = _player.Hotbar;
        hotbar.LoadFor(_client.Name);
        // The hotbar is matched to the carried item keys every frame.
        hotbar.Sync(_client.Inventory.Select(e => e.Item));
        for (var i = 0; i < _bar.Length; i++)
        {
            // A hotbar item no longer carried falls back to the default entry, so its mass shows
            // as 0.
            _bar[i].Show(_client, hotbar[i], _client.Inventory.FirstOrDefault(e => e.Item == hotbar[i]).Kg,
                FormattableString.Invariant($"{i + 1}"), i == hotbar.Selected);
            // This is the "bar|slot|item" form that Unhotbar and ItemOf parse.
            _bar[i].DragData = FormattableString.Invariant($"bar|{i}|{hotbar[i]}");
        }
        _use.Text = UseHint(_player.SelectedItem);
        _load.Text = MassText.OfWhole(_client.CarriedKg, 100000);
        var size = GetViewport().GetVisibleRect().Size;
        // The rack is centred at the bottom, WindowTop above the screen edge. The use plaque sits
        // centred just above it, and the load figure to its right.
        _rack.Position = new Vector2((size.X - _rack.Size.X) / 2, size.Y - _rack.Size.Y - WindowTop);
        _usePlaque.Position = new Vector2((size.X - _usePlaque.Size.X) / 2, _rack.Position.Y - _usePlaque.Size.Y - WindowGap);
        _load.Position = new Vector2(_rack.Position.X + _rack.Size.X + WindowGap, size.Y - _load.Size.Y - WindowTop);
        // The hotbar is always kept up to date; everything below concerns only the open window.
        if (!IsOpen) return;

        var box = Container is { } id ? _client.Haulers.GetValueOrDefault(id) : null;
        // The outlines' version is in it, so what waited on a part's shape being read is shown once it is.
        var shown = $"{_chosen}|{_knap.Core}|{_knap.Striker}|{_knap.Active}|{box?.LoadKg}|{box?.Collect}|{_mending}|{OutlineCache.For(_client.Items).Version}";
        if (_inventoryCame || shown != _shown)
        {
            _inventoryCame = false;
            _shown = shown;
            Rebuild(box);
        }
        _knapScroll.Visible = _knap.Visible = _knap.Active;
        // The window's room is the screen height less WindowTop above and below.
        FitKnap(size.Y - 2 * WindowTop);
        // Floored so the window sits on a whole pixel.
        _window.Position = new Vector2(MathF.Floor((size.X - _window.Size.X) / 2), WindowTop);
        _inspect.Position = new Vector2(_window.Position.X + _window.Size.X + WindowGap, WindowTop);
        _mendLabel.Visible = _mendBar.Visible = _mending is not null;
        if (_mending is { } mending)
        {
            _mendLabel.Text = mending.Doing;
            // The share of Mending.Seconds that has passed, capped at 1. For example, 2 s into a 4
            // s span shows 0.5. The bar stays full until the notice ends the mending.
            _mendBar.Value = Math.Min(1, (Now() - mending.Started) / Mending.Seconds);
        }
    }

    // ---------------------------------------------------------------- the open window

    /// <summary>Sizes the knapping pane's scroll to what it holds, at least 160 px high and no
    /// more than the room the window leaves it.</summary>
    private void FitKnap(float room)
    {
        // How much of the window's height is not the panes: title, bars, rule, hint and close
        // button.
        var windowAddsUp = _window.GetCombinedMinimumSize().Y - _panes.GetCombinedMinimumSize().Y;
        // For example, with 700 px of room, 200 px taken by the rest of the window and a pane that
        // wants 900 px, the result is min(900, 500) = 500. It never goes below 160 px.
        var want = MathF.Floor(Math.Max(160, Math.Min(_knap.GetCombinedMinimumSize().Y, room - windowAddsUp)));
        // The size is only written when it changes, to avoid a fresh layout pass every frame.
        if (!Mathf.IsEqualApprox(_knapScroll.CustomMinimumSize.Y, want))
            _knapScroll.CustomMinimumSize = new Vector2(0, want);
    }

    private void Rebuild(HaulerMessage? box)
    {
        var name = $"What you carry: {MassText.OfWhole(_client.CarriedKg, 100000)}";
        // Resizing only on a changed title keeps the nameplate from being reset every rebuild.
        if (name != _title.Text) { _title.Text = name; _title.ResetSize(); }
        _weight.Value = _client.CarriedKg;

        var carried = _client.Inventory;
        // There is always room for one more thing than is carried, in whole rows of six, and never
        // fewer than 24 slots. For example, 23 things give ceil(24/6)·6 = 24 slots, and 24 things
        // give 30.
        var slots = Math.Max(MinSlots, (int)Math.Ceiling((carried.Count + 1d) / Columns) * Columns);
        // Slots holding the same things in the same places are kept and shown again, so the one
        // just pressed is still there to start a drag from.
        var kept = _grid.GetChildren().OfType<ItemSlot>().ToList();
        // Slots are reused only if there are as many as needed and each shows the same item in the
        // same place, empty slots included.
        var same = kept.Count == slots
                   && kept.Select((s, i) => s.Item == (i < carried.Count ? carried[i].Item : "")).All(b => b);
        // Any difference frees every old slot and builds them all again.
        if (!same)
            foreach (var slot in kept)
                slot.QueueFree();
        for (var index = 0; index < slots; index++)
        {
            var (item, amount) = index < carried.Count
                ? carried[index]
                : ("", 0f);
            var key = item;
            // Reused slots keep their drag data and drop rules, which are only right because each
            // item sits where it did.
            var slot = same ? kept[index] : new ItemSlot(64)
            {
                DragData = item.Length > 0 ? "inv|" + item : "",
                Accepts = data => data.StartsWith("bar|", StringComparison.Ordinal)
                                  || data.StartsWith("box|", StringComparison.Ordinal)
                                  || KnapsOnto(key, data)
                                  || TriesOn(key, data),
                Dropped = data => DroppedOnOwn(key, data),
            };
            // A slot is highlighted when it is the chosen inventory item or the stone being
            // knapped. Empty slots are never highlighted.
            slot.Show(_client, item, amount, "",
                ((_chosen is { Area: "inv", Item: var taken } && taken == item) || item == _knap.Core) && item.Length > 0);
            if (item.Length > 0 && item == _knap.Striker) slot.Mark(KnapPane.HammerColour);
            // While a core is chosen, anything that is not a stone is dimmed.
            slot.Dimmed = _knap.Core is not null && item.Length > 0 && !_knap.IsStone(item);
            // A reused slot already has its click handler and parent, so adding them again would
            // double the clicks.
            if (same) continue;
            slot.Clicked += (button, shift) => ClickedOwn(key, button, shift);
            _grid.AddChild(slot);
        }

        _boxPane.Visible = box is not null;
        // Hauler slots are always built afresh, unlike the carried grid.
        foreach (var child in _boxGrid.GetChildren())
            child.QueueFree();
        if (box is not null)
        {
            var device = _client.Catalog.Device(box.Device);
            _boxTitle.Text = $"{device?.Name ?? "Hauler"}: {MassText.OfWhole(box.LoadKg, box.CapacityKg)}";
            // The top is kept at 1 or more so a hauler with no capacity still has a valid bar.
            _boxWeight.MaxValue = Math.Max(1, box.CapacityKg);
            _boxWeight.Value = box.LoadKg;
            var where = device is null
                ? "nearby"
                : FormattableString.Invariant($"within {device.CollectMetres:0} m");
            _collect.Text = $"Collecting what you mine {where}: {(box.Collect ? "on" : "off")}";
            // Only the owner, compared without case, sees Pick it up, and only when the hauler
            // holds nothing.
            _pickUp.Visible = string.Equals(box.Owner, _client.Name, StringComparison.OrdinalIgnoreCase)
                              && box.Contents.Count == 0;
            // At least twelve slots are shown, the surplus empty.
            for (var index = 0; index < Math.Max(12, box.Contents.Count); index++)
            {
                var (item, amount) = index < box.Contents.Count
                    ? box.Contents[index]
                    : ("", 0f);
                var slot = new ItemSlot(56)
                {
                    DragData = item.Length > 0 ? "box|" + item : "",
                    Accepts = data => data.StartsWith("inv|", StringComparison.Ordinal)
                                      || data.StartsWith("bar|", StringComparison.Ordinal),
                    Dropped = data => Haul(HaulerCommand.Put, ItemOf(data), 100000f),
                };
                slot.Show(_client, item, amount, "", _chosen is { Area: "box", Item: var taken } && taken == item && item.Length > 0);
                var key = item;
                slot.Clicked += (button, shift) => ClickedBox(key, button, shift);
                _boxGrid.AddChild(slot);
            }
        }

        // ShowDetails runs after the grids so it reads the same hauler message and _chosen.
        ShowDetails(box);
        _knap.Refresh();
    }

    private void ShowDetails(HaulerMessage? box)
    {
        // Cleared first so MendFirst never starts an offer from an earlier choice.
        _firstMend = null;
        foreach (var child in _detailButtons.GetChildren())
            child.QueueFree();
        var (area, item) = _chosen ?? ("", "");
        // For the hauler, the amount is the mass of the content entry whose Kind is the chosen
        // key. For the inventory, a missing entry gives 0.
        var kg = area == "box"
            ? box?.Contents.FirstOrDefault(c => c.Kind == item).Kg ?? 0
            : _client.Inventory.FirstOrDefault(e => e.Item == item).Kg;
        // Nothing chosen, a thing no longer present (mass 0 or less) or an unknown key all fall
        // back to the prompt.
        if (item.Length == 0 || kg <= 0 || !_client.Items.Contains(item))
        {
            _detailIcon.Show(_client, "");
            _detailName.Text = "";
            _detailText.Text = "Click something to see what it is.";
            return;
        }

        var type = _client.Items[item];
        _detailIcon.Show(_client, item);
        _detailName.Text = type.Name;
        _detailText.Text = Describe(type, kg) + ConditionText(type, item);
        // Things counted in units are moved or dropped one at a time, others by fixed masses.
        var unit = type.UnitKg > 0 ? (float)type.UnitKg : 0;
        if (area == "box")
        {
            // Hauler things get only the two take-out buttons: one unit or 20 kg, and all of it.
            _detailButtons.AddChild(Ui.Button(unit > 0 ? "Take one out" : "Take out 20 kg",
                () => Haul(HaulerCommand.Take, item, unit > 0 ? unit : 20f)));
            _detailButtons.AddChild(Ui.Button("Take it all out",
                () => Haul(HaulerCommand.Take, item, kg)));
            return;
        }
        // Armor is worn; anything else is held, through the hotbar.
        if (_client.Items.WearSlotOf(item) is not null)
        {
            var worn = _client.Worn.Contains(item);
            _detailButtons.AddChild(Ui.Button(worn ? "Take it off" : "Wear it",
                () => _client.Wear(item, !worn)));
        }
        else
        {
            var hold = Ui.Button("Hold it", () => _player.Hotbar.Hold(item));
            hold.ThemeTypeVariation = "Primary";
            _detailButtons.AddChild(hold);
        }

        // A pan tips out what it holds, or is filled from grit carried.
        if (type.Vessel is { Pans: true })
        {
            // An unwashed load in the pan can only be tipped out. Otherwise up to four kinds of
            // carried grit are offered to fill it.
            if (_client.PanState is { IsEmpty: false } held && held.Washed < 1)
            {
                _detailButtons.AddChild(Ui.Button("Tip it out", () => _client.Pan(PanCommand.Tip)));
            }
            else
            {
                var grit = _client.Inventory.Select(e => e.Item).Where(i => Washing.Washes(_client.Items, i)).Take(4);
                foreach (var carriedGrit in grit)
                    _detailButtons.AddChild(Ui.Button($"Fill it from {NameOf(carriedGrit).ToLowerInvariant()}",
                        () => _client.Pan(PanCommand.Fill, material: carriedGrit)));
            }
        }

        // A tool can be inspected for how it stands.
        if (type is { Individual: true, HeadPart: not null })
            _detailButtons.AddChild(Ui.Button("Inspect", () => Inspect(item)));

        // Mending, for a tool or for a head or a handle.
        AddMending(type, item);

        if (type.Kind is ItemKind.Page or ItemKind.PatternSheet)
            _detailButtons.AddChild(Ui.Button("Read", () => _client.ReadPage(item)));

        // A pattern's sheet can be added to the player's own patterns.
        if (type.Kind == ItemKind.PatternSheet)
        {
            // Counts as taken when the sheet's design key is already among the player's patterns.
            // The button then shows a tick and is disabled.
            var taken = _client.Copies.TryGetValue(item, out var sheet)
                        && _client.Patterns.Any(p => p.Key == sheet.DesignKey);
            var took = Ui.Button(taken ? "Among your patterns ✓" : "Add to your patterns", () => _client.TakePattern(item));
            took.Disabled = taken;
            _detailButtons.AddChild(took);
        }

        // A carried spectrometer analyses anything else carried.
        if (_client.SpectrometerCarried is { } spectrometer && ItemRegistry.TypeKey(item) != "spectrometer")
            _detailButtons.AddChild(Ui.Button("Analyse", () => _client.AnalyseCarried(spectrometer, item)));

        // One unit for counted things, otherwise 10 kg, against 20 kg for taking out of a hauler.
        _detailButtons.AddChild(Ui.Button(unit > 0 ? "Drop one" : "Drop 10 kg",
            () => _client.Drop(item, unit > 0 ? unit : 10)));
        _detailButtons.AddChild(Ui.Button("Drop it all", () => _client.Drop(item, kg)));
        if (box is not null)
        {
            var name = (_client.Catalog.Device(box.Device)?.Name ?? "hauler").ToLowerInvariant();
            _detailButtons.AddChild(Ui.Button($"Put it all in the {name}",
                () => Haul(HaulerCommand.Put, item, kg)));
        }
    }

    // ---------------------------------------------------------------- mending

    /// <summary>Offers mending for the thing detailed: tightening what holds a tool's head or
    /// sharpening its edge, or fitting a head and a handle together with a fastening carried.</summary>
    private void AddMending(ItemType type, string item)
    {
        _firstMend = null;
        var items = _client.Items;
        // A snapshot of what is carried, as amounts in doubles, for the Mending checks.
        var pack = _client.Inventory.Select(e => (e.Item, (double)e.Amount)).ToList();

        // A whole tool: tighten what holds its head on, or sharpen its edge.
        if (type is { Individual: true, HeadPart: not null })
        {
            var condition = _client.ToolConditions.GetValueOrDefault(item);
            // What holds the head on has worked loose.
            if (type.BindingPart is { } bindingPart && Mending.Loosens(items, bindingPart)
                && condition.Looseness >= 0.01)
            {
                var refusal = Mending.FastenRefusal(items, pack, item, condition.Looseness);
                var doing = Mending.FastenAction(items, bindingPart);
                // The 1e-6 keeps rounding from losing a whole one. For example, 0.3 kg carried at
                // 0.1 kg each divides to 2.9999999, and the epsilon lifts it so the floor gives 3
                // rather than 2.
                var spare = Math.Floor(Mending.Carried(pack, bindingPart) / items[bindingPart].UnitKg + 1e-6);
                // A refused offer still shows, disabled, with how to make the missing part. Its
                // progress words depend on whether the binding is held by cord.
                AddMend(refusal is null
                        ? FormattableString.Invariant($"{doing} · a {Mending.Words(items, bindingPart)} (you carry {spare:0})")
                        : $"{doing} · needs a {Mending.Words(items, bindingPart)}: {Mending.HowToMake(items, bindingPart)}",
                    refusal is not null, MendKind.Order, item, Mending.Holder(items, bindingPart) == "cord" ? "Lashing it again…" : "Fastening it again…");
            }

            // A worn edge is sharpened on a whetstone.
            if (condition.Edge != EdgeState.Good)
            {
                var refusal = Mending.SharpenRefusal(items, pack, item, true, false);
                // Sharpening is shown when allowed. When refused, it is shown only for a WornDull
                // edge; other worn states without a whetstone get nothing.
                if (refusal is null || condition.Edge == EdgeState.WornDull)
                    AddMend(refusal is null ? "Sharpen it · on your whetstone" : $"Sharpen it · needs a whetstone: shape one from broken stone at a tool bench",
                        refusal is not null, MendKind.Sharpen, item, "Sharpening it…");
            }
            // A whole tool never gets the head-and-handle offers below.
            return;
        }

        var head = Mending.IsHead(items, item);
        if (!head && !Mending.IsHandle(items, item)) return;

        // Partners are distinct carried items of the opposite kind, other than this one, with at
        // least one unit carried. The 1e-6 again absorbs rounding.
        var options = pack.Select(e => e.Item).Distinct(StringComparer.Ordinal)
            .Where(other => other != item
                            && (head ? Mending.IsHandle(items, other) : Mending.IsHead(items, other))
                            && Mending.Carried(pack, other) >= items[other].UnitKg - 1e-6)
            .ToList();
        _detailButtons.AddChild(MendHeading(head ? "Put it on a handle:" : "Put a head on it:"));
        var shown = 0;
        string? why = null;
        foreach (var other in options)
        {
            var headKey = head ? item : other;
            var handleKey = head ? other : item;
            var (fastening, verdict) = Mending.BestFastening(items, pack,
                headKey, handleKey, part => OutlineCache.OfPart(items, part)?.Fittings);
            // Only the first failing verdict is kept. The "still being looked over" verdict
            // becomes a short note, and the outline version in the rebuild signature brings the
            // offer back once shapes are read.
            if (fastening is null)
                why ??= verdict == "A moment: the parts' shapes are still being looked over. Try again shortly."
                    ? "Checking how it fits…"
                    : verdict;
            else if (shown++ < 3)
            {
                var spare = Math.Floor(Mending.Carried(pack, fastening) / items[fastening].UnitKg + 1e-6);
                // The mend is sent with the key of the whole tool that head, handle and fastening
                // would make.
                AddMend(FormattableString.Invariant($"{items[other].Name} · with a {Mending.Words(items, fastening)} (you carry {spare:0})"), false,
                    MendKind.Fasten, ItemRegistry.ToolKey(headKey, handleKey, fastening),
                    Mending.Holder(items, fastening) == "cord" ? "Lashing it on…" : "Fastening it on…");
            }
        }

        // When nothing fits, the note says why. An empty note appears if partners exist but gave
        // no reason. When no partner is carried, the note says what is missing.
        if (shown == 0)
            _detailButtons.AddChild(MendNote(options.Count != 0
                ? why ?? ""
                : head ? "You carry no handle for it." : "You carry no head for it."));
    }

    /// <summary>One mending offered: a button that sends it and holds the words of what is being
    /// done until the server answers. The first one that can be done is what MendFirst starts.</summary>
    private void AddMend(string text, bool disabled, MendKind kind, string item, string doing)
    {
        // Sends the mending and records when it started and its words. The change to _mending
        // alters the rebuild signature, so the window rebuilds and the progress bar appears.
        void Start()
        {
            _client.Mend(kind, item);
            _mending = (Time.GetTicksMsec() / 1000.0, doing);
        }
        var button = Ui.Button(text, Start);
        button.Disabled = disabled;
        _detailButtons.AddChild(button);
        // ??= keeps the first enabled offer, so disabled offers are never started by MendFirst.
        if (!disabled) _firstMend ??= Start;
    }

    /// <summary>A heading over the mending choices, in brass.</summary>
    private static Label MendHeading(string text)
    {
        var heading = Ui.Label(14, text);
        heading.AddThemeColorOverride("font_color", Look.BrassText);
        return heading;
    }

    /// <summary>A faint note under the mending choices.</summary>
    private static Label MendNote(string text)
    {
        var note = Ui.Label(14, text);
        note.ThemeTypeVariation = "Faint";
        note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        note.CustomMinimumSize = new Vector2(230, 0);
        return note;
    }

    /// <summary>Ends the mending in hand once the server says it is done or refused.</summary>
    private void HeardWhileMending(string notice)
    {
        // Notices are ignored unless something is being mended. A done-prefix or a refusal ends
        // it, and clearing _shown rebuilds the details with the tool's new state.
        if (_mending is not null && (Mending.DoneStarts.Any(start => notice.StartsWith(start, StringComparison.Ordinal))
                                     || Mending.IsRefusal(notice)))
        {
            _mending = null;
            _shown = "";
        }
    }

    /// <summary>How loose a carried tool's head is and how its edge stands; empty for anything
    /// that is not a whole tool.</summary>
    private string ConditionText(ItemType type, string item)
    {
        // Empty for anything that is not a whole tool, and for tools whose condition has not been
        // received.
        if (type is not { Individual: true, HeadPart: not null }
            || !_client.ToolConditions.TryGetValue(item, out var condition)) return "";

        var parts = new List<string>();
        if (type.BindingPart is { } bindingPart && Mending.Loosens(_client.Items, bindingPart))
            parts.Add(Mending.LoosenessText(_client.Items, bindingPart, condition.Looseness));
        if (Mending.EdgeText(condition.Edge) is { Length: > 0 } edgeText) parts.Add(edgeText);
        // Starts on a new line under the description, with each part separated by a space.
        return parts.Count > 0 ? "\n" + string.Join(" ", parts) : "";
    }

    /// <summary>
    /// The same clock AddMend records start times on, in seconds.
    /// </summary>
    private static double Now() => Time.GetTicksMsec() / 1000.0;

    private string Describe(ItemType type, float kg)
    {
        // Under 1 kg is shown in grams: 0.25 gives "250 g", and 1.5 gives "1.5 kg".
        static string Weight(double by) =>
            by < 1 ? FormattableString.Invariant($"{by * 1000:0.#} g") : FormattableString.Invariant($"{by:0.##} kg");
        // Counted things show count, total and unit mass. For example, 0.75 kg at 0.25 kg each
        // gives "3 (750 g, 250 g each)".
        var unit = type.UnitKg > 0
            ? FormattableString.Invariant($"{kg / type.UnitKg:0.#} ({Weight(kg)}, {Weight(type.UnitKg)} each)")
            : Weight(kg);
        string use;
        switch (type.Kind)
        {
            // Cases are tried top to bottom, so crushed grit of either kind wins over loose
            // material, and washed heavy grit wins over rock chunks.
            case ItemKind.Parent or ItemKind.Child when type.CrushedFrom is not null:
                use = "Grit, ground in a stone mortar from " + NameOf(type.CrushedFrom!).ToLowerInvariant() + ". What's in it is for you to find out.";
                break;
            case ItemKind.Parent:
                use = "Loose material. Right-click a space to put a block of it there (hold "
                      + Controls.KeyName("piece") + " as well for a 20 kg piece).";
                break;
            case ItemKind.Child when type.WashedFrom is not null:
                use = "Heavy grit: what was left when " + NameOf(type.WashedFrom).ToLowerInvariant() + " was washed. What's in it is for you to find out.";
                break;
            case ItemKind.Child:
                use = "Rock chunks. Right-click a space to pile them into a block ("
                      + Controls.KeyName("piece") + " as well for a piece). What's in them is for you to find out.";
                break;
            case ItemKind.Food:
                use = "Food. Right-click to eat a bite.";
                break;
            case ItemKind.Fuel:
                use = "It burns.";
                break;
            case ItemKind.Metal:
                use = type.Alloy is not null
                    ? "Metals melted together in a furnace. Its parts are cast, as any metal's are: a tool bench makes a part's mould, and "
                      + "the metal is melted in a furnace and poured in. How strong they are is for you to find out."
                    : "Metal. Its parts are cast: a tool bench makes a part's mould, of sand and clay or of plaster, and "
                      + "the metal is melted in a furnace and poured in. Melted with other metals in a furnace, it makes an alloy.";
                break;
            case ItemKind.Armor:
                // Armor kind is told apart, in order, as wearable armor, a knapped head, a cast
                // part, or any other part.
                var slot = _client.Items.WearSlotOf(type.Key);
                if (slot is not null)
                    use = $"Armor for the {(slot == "body" ? "body" : slot)}, {_client.Items.ShapeByKey(type.Shape).Description}. "
                          + (_client.Worn.Contains(type.Key) ? "You're wearing it. " : "Wear it from here. ")
                          + "It counts towards what you carry, and drops with everything else if you die.";
                else if (Knapping.IsKnapped(_client.Items, type) && _client.Items[type.MadeOf!].Material is { } material)
                    use = FormattableString.Invariant($"{_client.Items.ShapeByKey(type.Shape).Description}. Knapped from {_client.Items[type.MadeOf!].Name.ToLowerInvariant()}, rough: its {Knapping.EdgeText(material)}. ")
                          + $"Hold it to strike with it in your hand: a chopper fells trees, slowly. It wears "
                          + "as you work and crumbles away once worn out. In your pack or at a tool bench it can be lashed on a handle "
                          + "or shaft with cord, as a head: it has no hole for a wedge or pin.";
                else if (type.Cast is not null
                         && _client.Items.CastOf(type.Key) is { } cast)
                    use = $"A part, cast in {(_client.Items.Contains(type.MadeOf ?? "") ? _client.Items[type.MadeOf!].Name.ToLowerInvariant() : "metal")} in a {cast.Name}. "
                          + (type.Sharpened
                              ? "Its points and edges have been sharpened to what was drawn, "
                              : MouldChoice.CameOutRough(_client.Items, type.Key) switch
                              {
                                  true => FormattableString.Invariant($"It came out rough: the mould left its points and edges about {cast.RoughMm:0.#} mm coarser than drawn, until it's sharpened at a whetstone, "),
                                  false => "It has no points or edges for the mould to leave rough, ",
                                  null => FormattableString.Invariant($"Its points and edges come out about {cast.RoughMm:0.#} mm coarser than drawn, until they're sharpened at a whetstone, "),
                              })
                          + FinishText(type.Finish) + " Blueprints use parts.";
                else
                    use = "A part, made of " + (_client.Items.Contains(type.MadeOf ?? "") ? _client.Items[type.MadeOf!].Name.ToLowerInvariant() : "something") + ". "
                          + (type.Pattern is null ? _client.Items.ShapeByKey(type.Shape ?? "") is { } shape ? shape.Description + ". " : "" : "Made to a shape of its own, drawn at a tool bench. ")
                          + "Blueprints use parts.";
                break;
            case ItemKind.Weapon:
                use = WeaponIs(type) + ". "
                    + (type.Weapon == "axe"
                        ? "Hold it and left-click a tree to chop it, or someone within reach to strike them. "
                        : "Hold it and left-click someone within reach to strike them. ")
                    + "How well it cuts, crushes or pierces, and what armor it gets through, is for you to find out. "
                    + "Its head wears, and what holds it on works loose with use (all but a rivet).";
                break;
            case ItemKind.Blueprint:
                // A blueprint whose design has not arrived gets only the short sentence.
                var design = _client.Designs.GetValueOrDefault(type.Key);
                use = design is null
                    ? "A blueprint."
                    : $"A blueprint of {design.Pieces.Count} pieces, drawn by {design.Author}. Build it from the build menu ({Controls.KeyName("build")}) while you carry it.";
                break;
            case ItemKind.Fastening:
                use = type.Fastening == "cord"
                    ? "Cord twisted from leafy twigs. In your pack or at a tool bench's Put together, "
                      + "it lashes any head on a handle, or lashes a loose one again; lashing works loose with use."
                    : _client.Items.FasteningOf(type.Key) is ({ NeverLoose: true }, _)
                        ? "A fastening. At a tool bench's Put together, it holds a head on a handle that suits it, hammered over: it never works loose."
                        : "A fastening. In your pack or at a tool bench's Put together, it holds a head on a handle that suits it, or takes the place of one worked loose.";
                break;
            case ItemKind.Mould:
                use = _client.Items.MouldOf(type.Key) is { } mouldItem ? MouldIs(mouldItem) : "";
                break;
            case ItemKind.Page:
                use = "A copy of a page from someone's notebook, in their words.";
                break;
            case ItemKind.PatternSheet:
                use = "A part's pattern, copied onto a sheet. Carried, it's listed at a tool bench's Make; added to your patterns, it's yours to change.";
                break;
            case ItemKind.Item:
                if (type.Vessel is { Pans: true })
                    use = "A pan. Hold it and right-click loose gravel, sand or crushed rock to fill it, or fill it here from what "
                          + "you carry; then stand in water and hold right-click to swirl it. The light grit washes over the rim.";
                else if (type.Vessel is { } vessel)
                    use = FormattableString.Invariant($"A vessel. It holds about {vessel.HoldsKg:0.#} kg.");
                else if (type.SeedOf is not null)
                    use = "Seeds, from a felled tree. Hold them and right-click earth, turf, mire, peat or sand in the open "
                          + "to plant one: a young shoot comes up, and in time it grows into a tree like the one they fell from.";
                else if (type.Key == "blank_page")
                    use = "A thin pale sheet. Copy a page of your notebook (" + Controls.KeyName("notebook")
                          + ") or one of your patterns onto it, to give, sell or trade.";
                else if (_client.Items.All.FirstOrDefault(i => i.Heated?.Into == type.Key) is { } heating)
                    use = "What " + heating.Name.ToLowerInvariant() + " turns into, heated in a furnace.";
                else if (type.Mechanism == "crank")
                    use = "A crank. Right-click the space beside a wheel set in place, along its axle, to set it on the end of the wheel's pin; then hold "
                          + Controls.KeyName("interact") + " at it to turn the wheel. Turning it is hard work, and costs food as mining does.";
                else if (type.Mechanism == "weight_box")
                    use = FormattableString.Invariant($"A plank box. Right-click a space beside a wheel set in place (under it, best) to hang it there, then fill it with broken stone, a block's worth a right-click, up to {2000d:#,0} kg. ")
                          + "Hung on the wheel a belt turns back round, its weight keeps the belt tight.";
                else if (type.WaterWheel is { } waterWheel)
                    use = FormattableString.Invariant($"A wheel of planks {waterWheel.AcrossM:0.#} m across and {waterWheel.WidthM * 100:0} cm wide, with paddles round its rim reaching {waterWheel.PaddleM * 100:0} cm in. ")
                          + "Right-click a space over a river to set it on a pin there, its axle across the way you face, so its lowest paddles dip into the flow: the water turns it, and every wheel beside it on its axle with it. "
                          + FormattableString.Invariant($"Its pin needs something solid beside it, or a held wheel on its axle within {2f:0.#} m. ")
                          + "Set two side by side on one axle for a wider wheel.";
                else if (type.Belt is { } belt)
                    use = FormattableString.Invariant($"A length of belt, {belt.LengthM:0.#} m long and {belt.WidthCm:0} cm wide")
                          + (belt.Cleated ? ", with thin wooden slats across it so what it carries doesn't slide back down a steep slope. " : ". ")
                          + "With it in hand, right-click wheels set in place in turn from the tail, then " + Controls.KeyName("turn")
                          + " to lay it back along the same way (or right-click the first again to close the loop round them). Lengths are spliced together as it's laid.";
                else if (type.Rope is { } rope)
                    use = FormattableString.Invariant($"A coil of rope twisted from fibre, {rope.LengthM:0.#} m long and {rope.ThicknessCm:0.#} cm thick. ")
                          + "With it in hand, right-click a drum set in place, then each pulley it's to run over in turn, then what to tie it to: laid stone, stacked logs and the like. "
                          + "Lengths are spliced together as it's laid, with two turns left on the drum. Turning the drum winds it in, lifting what it's tied to and everything built that's joined to it; leave a gap all round what you mean to lift.";
                else if (type.Drum is { } drum)
                    use = FormattableString.Invariant($"A drum {drum.AcrossM * 100:0} cm across and {drum.WidthM * 100:0} cm wide, on a pin. ")
                          + "Right-click a space to set it on its pin, its axle across the way you face, or beside a wheel on that wheel's axle. "
                          + "A crank on the end of its pin turns it, or a belt on a wheel on its axle, and a pawl there holds it. Lay rope from it over pulleys to what you'd lift. "
                          + FormattableString.Invariant($"It holds {drum.HoldsM:0} m of rope.");
                else
                    use = "";
                break;
            case ItemKind.Fixture:
                use = type.Fixture == "torch"
                    ? "A burning torch. Right-click to set it in place, on the ground or against a wall; held, it lights your way."
                    : (type.Fixture is null ? "" : "An electrical part. Right-click to set it in place.");
                break;
            case ItemKind.Container:
                use = type.Hauler is not null
                    ? "A wheelbarrow. Hold it and right-click open ground to set it down; pick it up again, empty, "
                      + $"from its card. What you mine near it flies into it; {Controls.KeyName("grab")} at it takes the handles."
                    : "Right-click to set it in the ground as your respawn marker.";
                break;
            case ItemKind.Tool:
                use = type.Tool switch
                {
                    "pick" => "A pick. Hold it while you mine to break solid ground in bigger chunks. "
                              + "It wears down with use; once its head is worn away, the handle is left.",
                    "shovel" => "A shovel. Hold it while you dig to move loose ground in bigger loads. "
                                + "It wears down with use; once its blade is worn away, the handle is left.",
                    "hammer" => "A rock hammer. Right-click a block to chip off a small sample without breaking it.",
                    "auger" => "A hand auger. Right-click the ground to bore down up to 5 m and see the layers it brings up. "
                               + "It can't get through hard rock.",
                    "spectrometer" => "A spectrometer, from the Founders. Hold it and right-click a block within reach, "
                                      + "or choose Analyse on something you carry. It takes three seconds.",
                    _ => "A tool.",
                };
                break;
            default:
                use = "";
                break;
        }

        // Extra uses are appended after the kind's sentence, joined with a space only when there
        // is text before them.
        var text = use;
        // What else it is good for: a pulley's pin, the moulds a tool bench makes of it, washing
        // and grinding.
        if (MechanismParts.KindOf(_client.Items, type.Key) == PartKind.Pulley)
            text = (text.Length > 0 ? text + " " : "")
                   + "Right-click a space to set it on a pin, its axle across the way you face: a pulley or roller for a belt, or a pulley for a rope.";
        // One sentence for each mould that needs this item.
        foreach (var mould in _client.Items.Moulds.Where(m => m.Needs.Any(need => need.Item == type.Key)))
            text = (text.Length > 0 ? text + " " : "") + $"A tool bench makes {mould.Name}s of it: {MouldChoice.Needs(_client.Items, mould)} each.";

        // Washing and grinding are exclusive here: something that washes is never described as
        // ground.
        if (Washing.Washes(_client.Items, type.Key)) text = (text.Length > 0 ? text + " " : "") + "It washes: in a pan, through a sluice or on a washing table.";
        else if (_client.Items.CrushedOf(type.Key) is not null) text = (text.Length > 0 ? text + " " : "") + "A stone mortar grinds it to grit.";
        // The amount line comes first, then the description on its own line.
        return unit + "\n" + text;
    }

    /// <summary>Says what a mould is for, how many pours it lasts and how rough it leaves a part.</summary>
    private static string MouldIs(Mould mould)
    {
        // Moulds with more than one pour also show how many pours are left. A single-pour mould is
        // described as breaking when the part comes out.
        return $"A {mould.Kind.Name} for a {mould.What}, made at a tool bench. At a furnace, pour molten metal into it: it takes what the part weighs. "
               + (mould.Kind.Pours > 1
                  ? FormattableString.Invariant($"It lasts {mould.Kind.Pours} pours ({mould.PoursLeft} left) and takes finer detail: points and edges come out about {mould.Kind.RoughMm:0.#} mm coarser than drawn.")
                  : FormattableString.Invariant($"It's used once, breaking as the part comes out. Points and edges come out about {mould.Kind.RoughMm:0.#} mm coarser than drawn."));
    }
}
