/*
 * Builds and drives the hangar inventory panel, which has three views: the personal stash, a
 * chosen ship's cargo hold and weapon magazines, and that ship's installed modules. Reload fetches
 * the stash and, when a ship is chosen, that ship's inventory; Rebuild compares a signature of the
 * data and, only when it differs, rebuilds the entries, category chips, tiles, meters, drop docks
 * and detail panel. Filtered applies category, search and sort, and Fill renders the result as
 * both table rows and a grid of tiles. The selection is an Entry that is matched again by Key
 * after each rebuild, and in the equipped view it is mirrored with the 3D stage in both
 * directions. Every move, whether from a dock drop, a button, a double-click or the quantity
 * dialog, ends in Transfer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Core.Content;
using Brarato.Core.Ships;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Hangar.Admin;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>
/// Inventory management: stash / ship cargo / ship loadout, counters, move/split,
/// condition, repair, ship meters, and the hangar-ship behind it.
/// </summary>
public partial class InventoryTab : HangarTab
{
    /// <summary>
    /// SetView casts the segment index straight to View, so the member order must match the STASH,
    /// SHIP CARGO, EQUIPPED button order and the names and tips arrays in _Ready.
    /// </summary>
    public enum View { Stash, Cargo, Equipped }

    /// <summary>
    /// One row of the current view. Slot is -1 outside the equipped view, InstanceId is set only
    /// for stash items the server reports as individual instances, and Loc is the location string
    /// sent to the transfer endpoint. Hp and MaxHp are filled only for installed modules.
    /// </summary>
    public sealed record Entry(
        string ItemId,
        int Count,
        float Condition,
        string? InstanceId,
        int Slot,
        string Loc,
        string Title,
        float Hp = 0,
        float MaxHp = 0);

    public View CurrentView => _view;
    public IReadOnlyList<Entry> Entries => _entries;

    private Tree _table = null!;
    private LineEdit _search = null!;
    private OptionButton _cat = null!;
    private OptionButton _sort = null!;
    private OptionButton _shipPick = null!;
    private Button _dirBtn = null!;
    private Button _densBtn = null!;
    private HFlowContainer _chips = null!;
    private HFlowContainer _grid = null!;
    private Label _total = null!;
    private Label _empty = null!;
    private Label _status = null!;
    private ScrollContainer _scroll = null!;
    private Label _locHead = null!;
    private FabStrip _fab = null!;
    /// <summary>
    /// Scroll width at the last Fill. The Resized handler compares against it to decide whether
    /// tile sizes need recomputing.
    /// </summary>
    private float _fitW;
    private VBoxContainer _shipBox = null!;
    private VBoxContainer _meters = null!;
    private VBoxContainer _detail = null!;
    private HBoxContainer _dock = null!;
    private FramePanel _detailFrame = null!;
    private List<Button> _viewBtns = [];

    private View _view = View.Stash;
    /// <summary>
    /// The user's direction toggle. Filtered inverts it for value, quantity and rarity, so the
    /// default arrow shows the largest first for those sorts.
    /// </summary>
    private bool _desc;
    /// <summary>
    /// 0 means AUTO and 1 to 3 mean large, medium and small tiles. The value is saved as
    /// inv_density and cycled modulo 4.
    /// </summary>
    private int _density;

    /// <summary>
    /// Id of the ship whose inventory is shown, or null when the hangar has no ships. The cargo,
    /// loadout and equipped location strings are all built from it.
    /// </summary>
    private string? _shipId;
    /// <summary>
    /// Ship inventory JSON from the last completed Reload. It is null before that reply arrives,
    /// after a failed request, and right after PickShip switches ships.
    /// </summary>
    private JsonNode? _ship;
    /// <summary>
    /// Stash items array from the server. When it is null, the stash view builds its entries from
    /// the Data.Inventory counts instead.
    /// </summary>
    private JsonArray? _stash;
    private List<Entry> _entries = [];
    private bool _shipUnavailable;
    /// <summary>
    /// The currently selected entry. Rebuild replaces it with the entry that has the same Key, or
    /// null if none does.
    /// </summary>
    private Entry? _sel;
    /// <summary>
    /// Incremented by each Reload, so that a load which finishes after a newer one has started
    /// drops its results.
    /// </summary>
    private int _loadSeq;
    /// <summary>
    /// Signature of the data last rendered by Rebuild. SetView nulls it so the next Rebuild always
    /// takes the full path.
    /// </summary>
    private string? _sig;
    /// <summary>
    /// Latches for the --inv-ship and --inv-select start-up arguments, so DevSelect switches ship
    /// and selects an entry at most once.
    /// </summary>
    private bool _devShip;
    private bool _devSel;
    /// <summary>
    /// Split-quantity spinner of the open stack detail panel. It is null when no stack panel
    /// exists, and Qty() then returns 1.
    /// </summary>
    private SpinBox? _qty;

    /// <summary>
    /// These indices are shared by the sort dropdown, the inv_sort preference and the sortKey
    /// switch in Filtered.
    /// </summary>
    private static readonly string[] SortNames = ["NAME", "VALUE", "QUANTITY", "CATEGORY", "RARITY"];
    /// <summary>
    /// Maps a ship id to whether its blueprint has cargo capacity. HasCargo fills it lazily, and
    /// nothing shown clears it.
    /// </summary>
    private readonly Dictionary<string, bool> _cargoCache = [];

    /// <summary>
    /// Builds the whole panel once: the header with totals, view segments, ship picker with meters,
    /// search and sort bar, category chips, location header, table and tile grid, empty and status
    /// labels, transfer dock, FabStrip, and the right-hand detail frame. It then subscribes to
    /// stage picks and applies the start-up arguments.
    /// </summary>
    public override void _Ready()
    {
        var (_, side) = HangarScreen.SideLayout(this, 580);
        side.AddThemeConstantOverride("separation", 6);

        var head = UiTheme.HBox(8);
        head.AddChild(UiTheme.Header("Inventory"));
        _total = UiTheme.Data(string.Empty, 12, UiTheme.Violet);
        _total.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _total.HorizontalAlignment = HorizontalAlignment.Right;
        _total.VerticalAlignment = VerticalAlignment.Center;
        head.AddChild(_total);
        side.AddChild(head);

        // ---- where: STASH / cargo / loadout --------------------
        var views = EconLayout.Segments(
            ["▣ STASH", "⬒ SHIP CARGO", "⚙ EQUIPPED"],
            0,
            i => SetView((View)i),
            out _viewBtns);
        // The names and tooltips are indexed in step with the segment buttons, so the loop relies
        // on there being exactly three buttons.
        string[] names = ["ViewStash", "ViewCargo", "ViewEquipped"];
        string[] tips =
        [
            "Personal stash (hangar storage)",
            "Cargo hold and weapon loadout of a hangar ship (drop items here)",
            "Installed modules of a ship with their condition",
        ];
        for (var i = 0; i < _viewBtns.Count; i++)
        {
            _viewBtns[i].Name = names[i];
            _viewBtns[i].TooltipText = tips[i];
            _viewBtns[i].SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        }
        views.AddThemeConstantOverride("separation", 2);
        side.AddChild(views);

        // ---- ship switcher -------------------------------------
        _shipBox = UiTheme.VBox(4);
        var pick = UiTheme.HBox(6);
        pick.AddChild(UiTheme.Data("SHIP", 10, UiTheme.TextDim));
        _shipPick = new OptionButton
        {
            Name = "ShipPick",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            FitToLongestItem = false,
        };
        // RefreshShips stores each ship's id as item metadata, so a pick passes the id rather than
        // the display text.
        _shipPick.ItemSelected += i => PickShip(_shipPick.GetItemMetadata((int)i).AsString());
        pick.AddChild(_shipPick);
        _shipBox.AddChild(pick);
        _meters = UiTheme.VBox(2);
        _shipBox.AddChild(_meters);
        side.AddChild(_shipBox);

        // ---- filter / sort -------------------------------------
        var bar = UiTheme.HBox(4);
        _search = new LineEdit
        {
            Name = "InvSearch",
            PlaceholderText = "Search items…",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ClearButtonEnabled = true,
        };
        _search.TextChanged += _ => Fill();
        bar.AddChild(_search);

        // Filters are shortcuts under the search box (chip strip): the dropdown
        // holds the categories but is hidden; see RebuildChips.
        _cat = new OptionButton { Visible = false };
        _cat.ItemSelected += _ => Fill();
        bar.AddChild(_cat);
        _sort = new OptionButton { Name = "InvSort", TooltipText = "Sort by" };
        foreach (var s in SortNames)
        {
            _sort.AddItem(s);
        }
        // Restores the saved sort index. Unparsable text becomes 0 and any number is clamped to
        // 0..4, so a stored "9" selects RARITY.
        _sort.Selected = Mathf.Clamp(int.TryParse(UiPrefs.GetString("inv_sort", "0"), out var so) ? so : 0, 0, SortNames.Length - 1);
        _sort.ItemSelected += i =>
        {
            UiPrefs.Set("inv_sort", ((int)i).ToString());
            Fill();
        };
        bar.AddChild(_sort);
        _dirBtn = UiTheme.SmallButton("↓", () =>
        {
            _desc = !_desc;
            _dirBtn.Text = _desc ? "↑" : "↓";
            Fill();
        }, tooltip: "Sort direction");
        _dirBtn.CustomMinimumSize = new Vector2(28, 0);
        bar.AddChild(_dirBtn);
        // The saved density is parsed the same way and clamped to 0..3.
        _density = int.TryParse(UiPrefs.GetString("inv_density", "0"), out var den) ? Mathf.Clamp(den, 0, 3) : 0;
        _densBtn = UiTheme.SmallButton(DensityText(), () =>
        {
            // Cycles 0→1→2→3→0, which is AUTO, L, M, S. The new value is saved before the grid is
            // refilled.
            _density = (_density + 1) % 4;
            UiPrefs.Set("inv_density", _density.ToString());
            _densBtn.Text = DensityText();
            Fill();
        }, tooltip: "Tile size: auto / large / medium / small");
        bar.AddChild(_densBtn);
        side.AddChild(bar);
        _chips = new HFlowContainer();
        _chips.AddThemeConstantOverride("h_separation", 0);
        _chips.AddThemeConstantOverride("v_separation", 0);
        side.AddChild(_chips);

        _locHead = UiTheme.Data(string.Empty, 11, UiTheme.Cyan);
        _locHead.Name = "LocationHeader";
        _locHead.ClipText = true;
        _locHead.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        side.AddChild(_locHead);

        // ---- contents: icon tiles or detail table ---------------
        _table = HangarScreen.Table(["Item", "Category", "Qty", "Value"]);
        _table.Name = "InventoryRows";
        // The table starts hidden, but Fill still writes one row per filtered entry. A row
        // selection maps back to its entry through the Key stored as column-0 metadata.
        _table.Visible = false;
        _table.ItemSelected += () =>
        {
            var meta = _table.GetSelected()?.GetMetadata(0).AsString();
            SelectKey(meta);
        };
        side.AddChild(_table);
        _scroll = new ScrollContainer { Name = "InventoryGrid", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        _grid = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _grid.AddThemeConstantOverride("h_separation", 5);
        _grid.AddThemeConstantOverride("v_separation", 5);
        _scroll.AddChild(_grid);
        side.AddChild(_scroll);

        _empty = EconLayout.Para(string.Empty, 12, UiTheme.TextDim);
        _empty.Name = "InventoryEmpty";
        _empty.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.CustomMinimumSize = new Vector2(0, 150);
        _empty.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        _empty.VerticalAlignment = VerticalAlignment.Center;
        var emptyBox = UiTheme.Box(UiTheme.Panel with { A = 0.35f }, UiTheme.Border with { A = 0.22f }, 1, 0, 16);
        _empty.AddThemeStyleboxOverride("normal", emptyBox);
        side.AddChild(_empty);

        _status = UiTheme.Data(string.Empty, 10, UiTheme.TextDim);
        _status.ClipText = true;
        _status.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        side.AddChild(_status);

        // ---- transfer actions -----------------------------------
        _dock = UiTheme.HBox(6);
        _dock.Name = "TransferDock";
        side.AddChild(_dock);

        _fab = new FabStrip { Name = "FabStrip", Tab = this };
        side.AddChild(_fab);

        // ---- detail panel ---------------------------------------
        var right = UiTheme.VBox();
        right.Name = "InventoryDetail";
        right.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        right.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        right.CustomMinimumSize = new Vector2(340, 0);
        right.MouseFilter = Control.MouseFilterEnum.Ignore;
        AddChild(right);

        RightPanel = right;
        _detail = UiTheme.VBox(6);
        // PanelBox's result is cast to FramePanel so that the tag can be set. The frame stays
        // hidden until ShowDetail first runs.
        _detailFrame = (FramePanel)UiTheme.PanelBox(_detail);
        _detailFrame.Tag = "item // detail";
        _detailFrame.Visible = false;
        right.AddChild(_detailFrame);

        // Stage clicks on the 3D ship arrive at OnStagePick. _ExitTree removes this handler.
        Screen.Stage.InspectChanged += OnStagePick;

        if (Args.Has("--admin-preview"))
        {
            // CallDeferred runs the call at idle time, after _Ready has returned.
            Callable.From(() => AdminTab.DevPreview(Screen)).CallDeferred();
        }

        // Refills only when the width differs from the last Fill by more than 2 px and there are
        // entries to lay out. Tiles then keep filling each row exactly without a refill on every
        // small resize.
        _scroll.Resized += () =>
        {
            if (Mathf.Abs(_scroll.Size.X - _fitW) > 2f && _entries.Count > 0)
            {
                Fill();
            }
        };

        // Dev hook: `--inv-view equipped` opens that view at start.
        if (Args.Get("--inv-view") is { } devView && Enum.TryParse<View>(devView, true, out var parsed))
        {
            // The view is applied at idle time, after _Ready has created the controls that SetView
            // and Rebuild use.
            Callable.From(() => SetViewDeferred((int)parsed)).CallDeferred();
        }
    }

    private void SetViewDeferred(int v) => SetView((View)v);

    public override void _ExitTree()
    {
        // The stage may already be freed when this tab leaves the tree. In that case unsubscribing
        // is skipped.
        if (GodotObject.IsInstanceValid(Screen?.Stage))
        {
            Screen.Stage.InspectChanged -= OnStagePick;
        }
    }

    private string DensityText() => _density switch
    {
        0 => "▣ AUTO",
        1 => "▣ L",
        2 => "▣ M",
        _ => "▣ S",
    };

    public override void OnShown()
    {
        // Inspect mode on the 3D stage is on only while the equipped view is open.
        Screen.Stage.Inspect = _view == View.Equipped;
        // The task is not awaited. Reload's sequence check discards its result if a newer load has
        // started since.
        _ = Reload();
    }

    public override void OnHidden()
    {
    }

    /// <summary>
    /// The picker is refreshed first so _shipId is valid before any load. A visible tab, or one
    /// that has never had entries, fetches from the server. A hidden tab with entries just rebuilds
    /// from the data it already holds plus Data.Inventory.
    /// </summary>
    public override void OnDataChanged()
    {
        RefreshShips();
        if (IsVisibleInTree() || _entries.Count == 0)
        {
            _ = Reload();
        }
        else
        {
            Rebuild(); // off-screen: stage inventory etc. still refresh
        }
    }

    // ------------------------------------------------------ data ----

    public async Task Reload()
    {
        // The load number is claimed before any await and checked again after both requests. For
        // example, if PickShip starts load 5 while load 4 is still waiting, load 4 sees _loadSeq
        // == 5 and returns without touching state.
        var seq = ++_loadSeq;
        var st = await EconApi.Quiet(HttpMethod.Get, "api/inventory?location=stash");
        JsonNode? shipData = null;
        var unavailable = false;
        if (_shipId is not null)
        {
            var ship = await EconApi.Quiet(HttpMethod.Get, $"api/inventory?location=ship:{_shipId}");
            // A failed ship request leaves shipData null and marks the ship as unavailable.
            // EmptyText then says so instead of showing "LOADING SHIP…".
            shipData = ship.Ok ? ship.Data : null;
            unavailable = !ship.Ok;
        }
        if (seq != _loadSeq || !GodotObject.IsInstanceValid(this))
        {
            return; // a newer load (or the screen) superseded this one
        }

        // A failed stash request stores null, which makes BuildEntries fall back to
        // Data.Inventory.
        _stash = st.Ok ? ApiClient.Arr(st.Data, "items") : null;
        _ship = shipData;
        _shipUnavailable = unavailable;
        Rebuild();
    }

    /// <summary>
    /// Repopulates the picker from Data.Ships and decides which ship it shows. The order is: the
    /// current ship; else the ship selected in SHIPS if it can carry cargo; else the first ship
    /// with cargo; else the SHIPS selection even without cargo.
    /// </summary>
    private void RefreshShips()
    {
        var keep = _shipId;
        _shipPick.Clear();
        foreach (var s in Data.Ships)
        {
            var id = ApiClient.Str(s, "id") ?? string.Empty;
            var status = ApiClient.Str(s, "status") ?? "?";
            _shipPick.AddItem($"{ApiClient.Str(s, "name")}  ·  {status.ToUpperInvariant()}");
            _shipPick.SetItemMetadata(_shipPick.ItemCount - 1, id);
        }
        // With no ships, _shipId becomes null. The docks, meters and empty texts all treat that as
        // "no ship".
        if (_shipPick.ItemCount == 0)
        {
            _shipId = null;
            return;
        }
        var idx = 0;
        var shipsPick = SelectedShipInShipsTab(); // the one the pilot picked: they pick the ship they are working on
        // Example: no current ship, SHIPS has ship "a" selected with no cargo capacity, and ship
        // "b" is the first with cargo, so want becomes "b".
        var want = keep ?? (HasCargo(shipsPick) ? shipsPick : null)
            ?? Data.Ships.Select(s => ApiClient.Str(s, "id")).FirstOrDefault(HasCargo) ?? shipsPick;
        // If want is null or no longer listed, idx stays 0 and the first ship is chosen. _shipId
        // is then read back from that row, so a kept id that has disappeared is replaced.
        for (var i = 0; i < _shipPick.ItemCount; i++)
        {
            if (_shipPick.GetItemMetadata(i).AsString() == want)
            {
                idx = i;
            }
        }
        _shipPick.Select(idx);
        _shipId = _shipPick.GetItemMetadata(idx).AsString();
    }

    /// <summary>Whether a hangar ship can carry cargo (loadouts vary per ship).</summary>
    private bool HasCargo(string? shipId)
    {
        if (shipId is null)
        {
            return false;
        }
        // Computes the blueprint stats once per ship id and stores whether CargoCapacity is
        // positive. A ship with no blueprint counts as having no cargo.
        if (!_cargoCache.TryGetValue(shipId, out var v))
        {
            var bp = ShipsTab.ShipBlueprint(Data.Ships.FirstOrDefault(s => ApiClient.Str(s, "id") == shipId));
            v = bp is not null && ShipStatsCalculator.Compute(bp, GameData.Modules).CargoCapacity > 0;
            _cargoCache[shipId] = v;
        }
        return v;
    }

    private void PickShip(string? id)
    {
        // Picking the ship already shown changes nothing and starts no reload.
        if (id == _shipId)
        {
            return;
        }
        _shipId = id;
        _ship = null; // selecting a ship means looking at ITS inventory, not the previous one
        // The old selection belonged to the previous ship's entries.
        _sel = null;
        // Keeps the SHIPS tab and the 3D stage on the ship that was just picked.
        ShowShipOnStage();
        _ = Reload();
    }

    /// <summary>Standing inventory rule: the ship this panel works on is the one selected in SHIPS.</summary>
    private void ShowShipOnStage()
    {
        if (_shipId is null || !GodotObject.IsInstanceValid(Screen))
        {
            return;
        }
        // The SHIPS list is found as the first Tree whose root has a child tagged "s:". Its rows
        // carry "s:<id>" as column-0 metadata.
        var list = FindAll<Tree>(Screen.Tab<ShipsTab>())
            .FirstOrDefault(t => t.GetRoot() is { } r && r.GetChildren().Any(c => c.GetMetadata(0).AsString().StartsWith("s:", StringComparison.Ordinal)));
        var row = list?.GetRoot()?.GetChildren().FirstOrDefault(r => r.GetMetadata(0).AsString() == $"s:{_shipId}");
        // Acts only when the row is not yet selected. It selects the row and emits ItemSelected so
        // the SHIPS tab reacts as if the user had clicked it.
        if (row is not null && !row.IsSelected(0))
        {
            row.Select(0);
            list!.EmitSignal(Tree.SignalName.ItemSelected); // selection follows the ship
        }
    }

    /// <summary>
    /// Returns the first "s:"-tagged selection found in any Tree of the SHIPS tab, with the prefix
    /// removed: "s:abc" gives "abc". Returns null when nothing is selected.
    /// </summary>
    private string? SelectedShipInShipsTab()
    {
        foreach (var tree in FindAll<Tree>(Screen.Tab<ShipsTab>()))
        {
            var meta = tree.GetSelected()?.GetMetadata(0).AsString();
            if (meta is not null && meta.StartsWith("s:", StringComparison.Ordinal))
            {
                return meta[2..];
            }
        }
        return null;
    }

    /// <summary>
    /// Lazy depth-first walk that yields every node of type T below root, each parent before its
    /// own descendants. Internal children are not visited.
    /// </summary>
    private static IEnumerable<T> FindAll<T>(Node root) where T : Node
    {
        foreach (var c in root.GetChildren(false))
        {
            if (c is T t)
            {
                yield return t;
            }
            foreach (var f in FindAll<T>(c))
            {
                yield return f;
            }
        }
    }

    /// <summary>
    /// Prefers the name inside the loaded ship JSON. Before that arrives it uses the Data.Ships
    /// entry for _shipId, and "ship" if neither has a name.
    /// </summary>
    private string ShipName => _ship is null
        ? Data.Ships.FirstOrDefault(s => ApiClient.Str(s, "id") == _shipId) is { } b
            ? ApiClient.Str(b, "name") ?? "ship"
            : "ship"
        : ApiClient.Str(ApiClient.Obj(_ship, "ship"), "name") ?? "ship";

    /// <summary>
    /// Editability is read as the string "true" from the ship object, and is false when no ship is
    /// loaded. Transfers out of ship locations and loading weapons are disabled on that basis.
    /// </summary>
    private bool ShipEditable => _ship is not null && ApiClient.Str(ApiClient.Obj(_ship, "ship"), "editable") == "true";

    /// <summary>
    /// These location strings are sent to the transfer endpoint and stored in Entry.Loc. The cargo
    /// view uses them to split tiles into cargo-hold and weapon-loadout sections.
    /// </summary>
    private string CargoLoc => $"ship:{_shipId}:cargo";

    private string LoadoutLoc => $"ship:{_shipId}:loadout";

    /// <summary>
    /// Used and capacity volumes, in m³, from the ship's cargo object. They feed the meter, the
    /// stash dock's free-space hint and MaxFit.
    /// </summary>
    private (float Used, float Capacity) Cargo() =>
    (
        (float)ApiClient.Num(ApiClient.Obj(_ship, "cargo"), "used"),
        (float)ApiClient.Num(ApiClient.Obj(_ship, "cargo"), "capacity")
    );

    /// <summary>Weapon groups of the loaded ship.</summary>
    private IEnumerable<JsonNode> Groups() => ApiClient.Arr(ApiClient.Obj(_ship, "loadout"), "groups");

    /// <summary>First group firing the magazine ammo; (loaded, total capacity across those groups).</summary>
    private (int Loaded, int Capacity)? AmmoSlot(string itemId)
    {
        // Several weapon groups can fire the same ammo. The loaded count is read from the first of
        // them while capacity is summed over all, so two groups of 100 with the first reporting 40
        // loaded give (40, 200).
        var slots = Groups().Where(x => ApiClient.Str(x, "ammoItemId") == itemId).ToList();
        // null means no weapon on this ship fires the item. The load buttons show that as their
        // disabled reason.
        return slots.Count == 0
            ? null
            : ((int)ApiClient.Num(slots[0], "loaded"), (int)slots.Sum(x => ApiClient.Num(x, "capacity")));
    }

    // ------------------------------------------------------ render ---

    private void Rebuild()
    {
        // No-op signal (state poll / a sibling tab load): keep tiles, selection and
        // any open quantity dialog instead of a full destroy-rebuild cycle.
        var sig = $"{_view}|{_shipId}|{_ship?.ToJsonString()}|{_stash?.ToJsonString()}|"
            + $"{(_stash is null ? string.Join(',', Data.Inventory) : string.Empty)}|{Data.Ships.Count}";
        // The signature covers the view, ship id, both JSON payloads, Data.Inventory (only when it
        // is the stash source) and the ship count. Any change in these takes the full path below.
        if (sig == _sig)
        {
            // On an unchanged signal the dev selection still gets a chance, because the wanted
            // ship or item may have become available since.
            DevSelect();
            return;
        }
        _sig = sig;
        // Cargo and equipped views show their ship on the stage.
        if (_view is not View.Stash && IsVisibleInTree())
        {
            ShowShipOnStage();
        }
        _entries = BuildEntries();
        // The selection is matched by Key against the new entries. A stack whose count changed
        // stays selected, and one that disappeared clears the selection.
        if (_sel is not null)
        {
            _sel = _entries.FirstOrDefault(e => Key(e) == Key(_sel));
        }
        // Chips are rebuilt before Fill because Fill reads the category selected in _cat.
        // ShowDetail runs after the meters and docks, with the re-matched selection.
        RebuildChips();
        Fill();
        BuildMeters();
        BuildDock();
        ShowDetail();
        DevSelect();
    }

    /// <summary>
    /// Start-up automation. --inv-ship picks the first ship whose picker text starts with the given
    /// value. --inv-select then selects an entry by item id, or by slot with a "#" prefix, so "#3"
    /// selects the module in slot 3.
    /// </summary>
    private void DevSelect()
    {
        var wantShip = Args.Get("--inv-ship");
        // The ship counts as reached only once the loaded ship's name matches, not merely when the
        // pick was issued.
        if (wantShip is not null && _ship is not null && ShipName.StartsWith(wantShip, StringComparison.OrdinalIgnoreCase))
        {
            _devShip = true; // ship pick has actually landed
        }
        if (wantShip is not null && !_devShip)
        {
            for (var i = 0; i < _shipPick.ItemCount; i++)
            {
                if (_shipPick.GetItemText(i).StartsWith(wantShip, StringComparison.OrdinalIgnoreCase))
                {
                    _shipPick.Select(i);
                    PickShip(_shipPick.GetItemMetadata(i).AsString());
                    return; // reload re-enters Rebuild for the right ship
                }
            }
        }
        var want = Args.Get("--inv-select");
        // Waits until the wanted ship has loaded, entries exist and, outside the stash, ship data
        // is present. After one successful selection the latch stops further ones.
        if (want is null || _devSel || (wantShip is not null && !_devShip) || _entries.Count == 0
            || (_view != View.Stash && _ship is null))
        {
            return;
        }
        var e = want.StartsWith('#') && int.TryParse(want[1..], out var slot)
            ? _entries.FirstOrDefault(x => x.Slot == slot)
            : _entries.FirstOrDefault(x => x.ItemId == want);
        if (e is not null)
        {
            _devSel = true;
            Select(e);
        }
    }

    /// <summary>
    /// Stash entries carry server-reported condition and instance ids, or come from Data.Inventory
    /// counts above zero when the stash request failed. Cargo lists loose cargo first and then
    /// loadout magazines, each tagged with its location. Equipped yields one entry per installed
    /// module, with its slot and hit points.
    /// </summary>
    private List<Entry> BuildEntries()
    {
        var list = new List<Entry>();
        switch (_view)
        {
            // The guarded case must come first, so the plain Stash case below runs only when
            // _stash is null.
            case View.Stash when _stash is not null:
                foreach (var n in _stash)
                {
                    var item = ApiClient.Str(n, "itemId") ?? "?";
                    list.Add(new Entry(item, (int)ApiClient.Num(n, "count"), (float)ApiClient.Num(n, "condition", 1), ApiClient.Str(n, "instanceId"), -1, "stash", EconItems.Name(item)));
                }
                break;
            case View.Stash:
                list.AddRange(Data.Inventory.Where(kv => kv.Value > 0).Select(kv => new Entry(kv.Key, kv.Value, 1, null, -1, "stash", EconItems.Name(kv.Key))));
                break;
            case View.Cargo:
                foreach (var n in ApiClient.Arr(ApiClient.Obj(_ship, "cargo"), "items"))
                {
                    var item = ApiClient.Str(n, "itemId") ?? "?";
                    list.Add(new Entry(item, (int)ApiClient.Num(n, "count"), 1, null, -1, CargoLoc, EconItems.Name(item)));
                }
                foreach (var n in ApiClient.Arr(ApiClient.Obj(_ship, "loadout"), "items"))
                {
                    var item = ApiClient.Str(n, "itemId") ?? "?";
                    list.Add(new Entry(item, (int)ApiClient.Num(n, "count"), 1, null, -1, LoadoutLoc, EconItems.Name(item)));
                }
                break;
            case View.Equipped:
                foreach (var n in ApiClient.Arr(_ship, "equipped"))
                {
                    var moduleId = ApiClient.Str(n, "moduleId") ?? "?";
                    // The module id is mapped to its catalogue item id when the definition has
                    // one, so icons, rarity and value come from the item catalogue. Otherwise the
                    // module id itself is used.
                    var item = GameData.Modules.TryGet(moduleId, out var mdef) ? mdef.ItemId ?? moduleId : moduleId;
                    list.Add(new Entry(item, 1, (float)ApiClient.Num(n, "condition", 1), null, (int)ApiClient.Num(n, "slot"),
                        $"ship:{_shipId}:equipped", ApiClient.Str(n, "name") ?? EconItems.Name(item),
                        (float)ApiClient.Num(n, "hp"), (float)ApiClient.Num(n, "maxHp")));
                }
                break;
        }
        return list;
    }

    /// <summary>
    /// The key leaves out count and condition, so an entry keeps its identity when quantities
    /// change. Slot keeps identical modules apart in the equipped view.
    /// </summary>
    private static string Key(Entry e) => $"{e.Loc}|{e.ItemId}|{e.InstanceId}|{e.Slot}";

    private void RebuildChips()
    {
        // The current category is remembered by name. After SetView clears _cat the fallback is
        // "All".
        var keep = _cat.ItemCount > 0 && _cat.Selected >= 0 ? _cat.GetItemText(_cat.Selected) : "All";
        _cat.Clear();
        _cat.AddItem("All");
        // In the equipped view, categories come from module definitions (items without one read
        // "Module") and are sorted. In other views, only catalogue categories that occur among the
        // entries are listed, in catalogue order.
        var cats = _view == View.Equipped
            ? _entries.Select(e => GameData.Modules.TryGet(EconItems.ModuleOf(e.ItemId) ?? e.ItemId, out var m) ? m.Category.ToString() : "Module").Distinct().Order().ToList()
            : EconItems.Categories.Where(c => _entries.Any(e => EconItems.Category(e.ItemId) == c)).ToList();
        foreach (var c in cats)
        {
            _cat.AddItem(c);
            if (c == keep)
            {
                _cat.Select(_cat.ItemCount - 1);
            }
        }
        // Clickable shortcuts mirroring the hidden dropdown: one tap to filter.
        EconLayout.Clear(_chips);
        for (var i = 0; i < _cat.ItemCount; i++)
        {
            // The index is copied so each chip's closure keeps its own position.
            var idx = i;
            var name = _cat.GetItemText(i);
            var count = name == "All" ? _entries.Count : _entries.Count(e => CatOf(e) == name);
            var icon = name == "All" ? "◇" : TreeCards.CategoryLook(name).icon;
            var chip = UiTheme.NavButton($"{icon} {name.ToUpperInvariant()} {count}", () =>
            {
                // A chip selects the matching item of the hidden dropdown and refills the grid.
                // Chips are then re-pressed without signals by comparing each chip's child index
                // with that position, so chip order must match _cat order.
                _cat.Select(idx);
                Fill();
                foreach (var child in _chips.GetChildren(false))
                {
                    (child as Button)?.SetPressedNoSignal(child.GetIndex(false) == idx);
                }
            });
            chip.AddThemeFontSizeOverride("font_size", 11);
            chip.SetPressedNoSignal(i == _cat.Selected);
            _chips.AddChild(chip);
        }
        // The strip is hidden when the view has no entries at all.
        _chips.Visible = _entries.Count > 0;
    }

    /// <summary>Per-view category: the catalogue flag on items, the installed module's role on a ship.</summary>
    private string CatOf(Entry e) => _view == View.Equipped
        && GameData.Modules.TryGet(EconItems.ModuleOf(e.ItemId) ?? e.ItemId, out var m)
            ? m.Category.ToString()
            : EconItems.Category(e.ItemId);

    /// <summary>
    /// The unit value is scaled by condition clamped to 0..1, floored, and then multiplied by the
    /// count. For example, value 250 at condition 0.73 gives floor(182.5) = 182, and a stack of 4
    /// gives 728.
    /// </summary>
    private long EntryValue(Entry e) =>
        (long)Math.Floor(EconItems.Value(e.ItemId) * Mathf.Clamp(e.Condition, 0, 1)) * e.Count;

    /// <summary>The rows the current filter and sort produce.</summary>
    private IEnumerable<Entry> Filtered()
    {
        // The search text is trimmed and matched case-insensitively against title, catalogue
        // category or raw item id.
        var cat = _cat.ItemCount > 0 && _cat.Selected >= 0 ? _cat.GetItemText(_cat.Selected) : "All";
        var q = _search.Text.Trim();
        var rows = _entries.Where(e =>
            (cat == "All" || CatOf(e) == cat)
            && (q.Length == 0 || e.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                || EconItems.Category(e.ItemId).Contains(q, StringComparison.OrdinalIgnoreCase)
                || e.ItemId.Contains(q, StringComparison.OrdinalIgnoreCase)));
        // Index 0, and any index outside 1..4, sorts by title.
        Func<Entry, IComparable> sortKey = _sort.Selected switch
        {
            1 => e => (IComparable)EntryValue(e),
            2 => e => (IComparable)e.Count,
            3 => e => CatOf(e),
            4 => e => (IComparable)EconItems.RarityRank(e.ItemId),
            _ => e => e.Title,
        };
        // Value, quantity and rarity invert the toggle, so with the arrow at its default they list
        // the largest first. Name and category run A to Z.
        var desc = _sort.Selected switch { 1 or 2 or 4 => !_desc, _ => _desc };
        return (desc ? rows.OrderByDescending(sortKey) : rows.OrderBy(sortKey))
            .ThenBy(e => e.Loc).ThenBy(e => e.Title).ThenBy(e => e.Slot); // stable tie-break
    }

    /// <summary>
    /// Rebuilds the table rows and the tile grid from Filtered. It then updates the empty label,
    /// the totals, the location header and the status line. Tile size comes from the density
    /// setting and the current panel width.
    /// </summary>
    private void Fill()
    {
        // Guards against calls that arrive before _Ready has built the grid.
        if (_grid is null)
        {
            return;
        }
        var filtered = Filtered().ToList();

        HangarScreen.ClearTable(_table);
        foreach (var e in filtered)
        {
            var item = _table.CreateItem();
            item.SetText(0, e.Title);
            item.SetCustomColor(0, HangarData.RarityColor(EconItems.Rarity(e.ItemId)));
            item.SetText(1, CatOf(e));
            item.SetText(2, e.Count.ToString("N0"));
            item.SetText(3, EconItems.Money(EntryValue(e)));
            item.SetMetadata(0, Key(e));
            if (_sel is not null && Key(e) == Key(_sel))
            {
                item.Select(0);
            }
        }

        // Old tiles and section headers are detached immediately and freed later, so the new tiles
        // lay out in this frame.
        foreach (var c in _grid.GetChildren(false))
        {
            if (c != _empty)
            {
                _grid.RemoveChild(c);
                c.QueueFree();
            }
        }
        // Density: AUTO picks the tile size from the stack count; L/M/S are fixed.
        var step = _density != 0 ? _density : _entries.Count > 60 ? 3 : _entries.Count > 24 ? 2 : 1;
        var size = step switch { 1 => 100f, 2 => 84f, _ => 64f };
        // Before the first layout the scroll area can be nearly zero wide, so 556 px is used
        // instead.
        var wpx = _scroll!.Size.X > 50 ? _scroll.Size.X : 556;
        var avail = wpx - 14; // scrollbar margin
        // Example: width 556 gives avail 542. At 100 px that is (547)/(105) = 5 tiles per row, and
        // the size is then stretched to floor(547/5 − 5) = 104.
        var perRow = Math.Max(1, (int)((avail + 5) / (size + 5)));
        size = Mathf.Floor((avail + 5) / perRow - 5); // the row always FILLS the panel
        _fitW = _scroll.Size.X;
        var caption = false;
        string? section = null;
        foreach (var e in filtered)
        {
            // Cargo view splits into its two sections: loose cargo and the
            // loadout magazines (what flies in loose cargo vs what the weapons
            // are loaded with).
            if (_view == View.Cargo && e.Loc != section)
            {
                section = e.Loc;
                var sec = UiTheme.SectionHeader(
                    e.Loc == LoadoutLoc ? "Weapon loadout" : "Cargo hold",
                    e.Loc == LoadoutLoc ? "ammo in magazines" : "loose cargo");
                sec.CustomMinimumSize = new Vector2(520, 0);
                _grid.AddChild(sec);
            }
            // The condition bar gets -1, which hides it, for intact stacks, but is always given in
            // the equipped view. Installed modules and damaged instances get an empty DragFrom.
            // Other tiles carry their location, which the dock predicates test.
            var tile = new ItemTile
            {
                ItemId = e.ItemId,
                Title = e.Title,
                Count = e.Count,
                Condition = e.Condition < 0.999f || _view == View.Equipped ? e.Condition : -1,
                Selected = _sel is not null && Key(e) == Key(_sel),
                CustomMinimumSize = new Vector2(size, caption ? size : size + 14),
                DragFrom = _view == View.Equipped || e.InstanceId is not null ? string.Empty : e.Loc,
                TooltipText = TileTip(e),
                Badge = _view == View.Equipped ? $"#{e.Slot}" : string.Empty,
            };
            if (caption)
            {
                tile.Title = string.Empty;
            }
            // Every click selects. The lambda captures this iteration's entry, and only plain
            // stacks outside the equipped view quick-move on a double-click.
            tile.Clicked += dbl =>
            {
                Select(e);
                if (dbl && _view != View.Equipped && e.InstanceId is null)
                {
                    QuickMove(e); // double-click: send to the other location
                }
            };
            _grid.AddChild(tile);
        }

        // The empty label replaces the scroll area whenever nothing is shown. Its text tells
        // "filtered out" apart from "nothing there".
        _empty.Visible = filtered.Count == 0;
        _scroll.Visible = filtered.Count > 0;
        _status.Visible = _entries.Count > 0;
        _empty.Text = EmptyText(filtered.Count == 0 && _entries.Count > 0);

        // Totals and the item counts in the header use all entries, not only the filtered ones.
        var total = _entries.Sum(EntryValue);
        _total.Text = _view == View.Equipped
            ? $"{_entries.Count} MODULES · {EconItems.Money(total)}"
            : $"{_entries.Count} STACKS · {EconItems.Money(total)}";
        _locHead.Text =
        _view switch
        {
            View.Stash => $"▣ PERSONAL STASH · HANGAR STORAGE · {filtered.Count} OF {_entries.Count} STACKS · {_entries.Sum(e => e.Count):N0} ITEMS",
            View.Cargo => $"⬒ SHIP CARGO · {ShipName.ToUpperInvariant()} · FLIES INTO RAIDS (LOST WITH THE SHIP)",
            _ => $"⚙ INSTALLED ON {ShipName.ToUpperInvariant()} · {filtered.Count} MODULES · READ-ONLY",
        };
        _locHead.AddThemeColorOverride("font_color", _view switch
        {
            View.Stash => UiTheme.Cyan,
            View.Cargo => UiTheme.Violet,
            _ => UiTheme.Green,
        });
        _status.Text = _view switch
        {
            View.Stash => "DRAG ONTO A DOCK BELOW TO MOVE · DOUBLE-CLICK: MOVE TO SHIP CARGO",
            View.Cargo => "DRAG ONTO STASH TO UNLOAD · DOUBLE-CLICK: BACK TO STASH",
            _ => "CLICK A MODULE (OR THE SHIP) TO HIGHLIGHT IT IN 3D",
        };
    }

    /// <summary>
    /// The condition line follows the same rule as the tile's condition bar, and the last line
    /// hints at what a click or drag does in this context.
    /// </summary>
    private string TileTip(Entry e)
    {
        var t = $"{e.Title} ×{e.Count:N0}\n{CatOf(e)} · {EconItems.Rarity(e.ItemId)} · {EconItems.Money(EntryValue(e))}";
        if (e.Condition < 0.999f || _view == View.Equipped)
        {
            t += $"\nCondition {e.Condition * 100:0}%";
        }
        return t + (_view == View.Equipped ? "\nClick: highlight on the ship"
            : e.InstanceId is null ? "\nClick: details · drag: move"
            : "\nDamaged module: repair it from the detail panel");
    }

    private string EmptyText(bool filtered)
    {
        if (filtered)
        {
            return "NOTHING MATCHES THE FILTER.\nClear the search or pick ALL.";
        }
        // Cases are tested top to bottom. The no-ship, unavailable and loading cases come before
        // the cargo-capacity check, which needs ship data.
        return _view switch
        {
            View.Stash => "▣  STASH EMPTY\nBuy from TRADERS or the MARKET, craft in FABRICATION, or bring loot home from raids.",
            View.Cargo when _shipId is null => "NO SHIPS IN THE HANGAR\nBuild a ship in SHIPS to load cargo and ammo.",
            View.Cargo when _ship is null && _shipUnavailable => "SHIP INVENTORY UNAVAILABLE\nThe server did not return this ship (deployed or removed?).",
            View.Cargo when _ship is null => "LOADING SHIP…",
            View.Cargo when Cargo().Capacity <= 0 && !_entries.Any()
                => $"⬒  {ShipName.ToUpperInvariant()} HAS NO CARGO BAY\nAdd a cargo module in the BUILDER to carry loot and materials.\nAmmo still loads into the weapons: drop it on WEAPON LOADOUT.",
            View.Cargo => "⬒  CARGO HOLD EMPTY\nDrag items from the stash onto the cargo dock, or load ammo into the weapons.",
            View.Equipped when _shipId is null => "NO SHIPS IN THE HANGAR\nBuild a ship in SHIPS to see its installed components.",
            View.Equipped when _ship is null => _shipUnavailable ? "SHIP INVENTORY UNAVAILABLE" : "LOADING SHIP…",
            _ => "NO MODULES INSTALLED.",
        };
    }

    /// <summary>
    /// Switching view clears the selection and the category, forces a full rebuild, and starts a
    /// reload.
    /// </summary>
    private void SetView(View v)
    {
        _view = v;
        for (var i = 0; i < _viewBtns.Count; i++)
        {
            _viewBtns[i].SetPressedNoSignal(i == (int)v);
        }
        _sel = null;
        _sig = null; // view change: always rebuild
        _cat.Clear(); // its categories are per-view: RebuildChips reselects All in the new view
        // Inspect mode turns on only for the equipped view while the tab is visible. OnShown sets
        // it when the tab appears later.
        Screen.Stage.Inspect = v == View.Equipped && IsVisibleInTree();
        if (v is not View.Stash)
        {
            ShowShipOnStage(); // cargo/loadout imply picking THE ship in 3D
        }
        // Rebuild first renders the data already held, then Reload fetches fresh data and rebuilds
        // again if anything changed.
        Rebuild();
        _ = Reload();
    }

    /// <summary>Navigation from a sibling tab (e.g. a pin on the ship panel): switch view and refresh.</summary>
    public void ShowView(View v) => SetView(v);

    /// <summary>
    /// Table rows carry the Key as metadata, and a key with no matching entry is ignored.
    /// </summary>
    private void SelectKey(string? key)
    {
        var e = _entries.FirstOrDefault(x => Key(x) == key);
        if (e is not null)
        {
            Select(e);
        }
    }

    /// <summary>
    /// Selects an entry, highlights its tile, syncs the 3D stage in the equipped view, plays a
    /// click sound and redraws the detail panel.
    /// </summary>
    private void Select(Entry e)
    {
        _sel = e;
        foreach (var c in _grid.GetChildren(false))
        {
            if (c is ItemTile t)
            {
                // Tiles do not hold their entry, so the match is rebuilt from item id, the same
                // DragFrom rule Fill used, and in the equipped view the "#slot" badge. Two stacks
                // of one item in different locations stay apart through DragFrom.
                t.Selected = t.ItemId == e.ItemId && t.DragFrom == (_view == View.Equipped || e.InstanceId is not null ? string.Empty : e.Loc)
                    && (_view != View.Equipped || t.Badge == $"#{e.Slot}");
                t.QueueRedraw();
            }
        }
        // _sel is already set before the stage is told. If the stage reports the change back,
        // OnStagePick finds that slot already selected and stops.
        if (_view == View.Equipped && e.Slot >= 0 && Screen.Stage.SelectedSlot != e.Slot)
        {
            Screen.Stage.Select(e.Slot);
        }
        GameAssets.Play2D(this, "ui_click", -8f);
        ShowDetail();
    }

    /// <summary>
    /// Clicks on the 3D ship: mirror the stage's selected module.
    /// Reacts to stage-driven selection changes only (no feedback loop back to Select()).
    /// </summary>
    private void OnStagePick()
    {
        if (_view != View.Equipped || !IsVisibleInTree())
        {
            return;
        }
        var slot = Screen.Stage.SelectedSlot;
        // Reacts only to a real slot that differs from the current selection, then selects the
        // entry installed there if it exists.
        if (slot >= 0 && _sel?.Slot != slot)
        {
            var e = _entries.FirstOrDefault(e => e.Slot == slot);
            if (e is not null)
            {
                Select(e);
            }
        }
    }

    // ---- meters / docks -----------------------------------------

    private void BuildMeters()
    {
        // The ship box shows whenever there is a ship to pick, even in the stash view, where no
        // meters are built.
        _shipBox.Visible = _shipPick.ItemCount > 0;
        EconLayout.Clear(_meters);
        if (_view == View.Stash || _ship is null)
        {
            return;
        }
        var status = ApiClient.Str(ApiClient.Obj(_ship, "ship"), "status") ?? "?";
        // A ship that is not editable gets a warning line naming its status, above the meters.
        if (!ShipEditable)
        {
            _meters.AddChild(EconLayout.Para($"⚠ SHIP IS {status.ToUpperInvariant()}: CARGO AND LOADOUT ARE LOCKED UNTIL IT IS BACK IN THE HANGAR", 10, UiTheme.Amber));
        }
        if (_view == View.Cargo)
        {
            var (used, cap) = Cargo();
            // A zero capacity shows an empty bar and "NO CARGO BAY" instead of dividing by zero.
            var bar = new EconMeter
            {
                Name = "CargoMeter",
                Label = "Cargo hold",
                Text = cap <= 0 ? "NO CARGO BAY" : $"{used:0.##} / {cap:0.##} m³",
                Value = cap <= 0 ? 0 : used / cap,
            };
            bar.TooltipText = cap <= 0
                ? "This ship has no cargo modules: add a cargo bay in the builder."
                : $"{cap - used:0.##} m³ free";
            _meters.AddChild(bar);
            // Groups are merged by ammo item, so two groups firing the same shell make one meter.
            // Groups without ammo are keyed by "~" plus their weapon id, which keeps them apart
            // from ammo keys.
            foreach (var g in Groups().GroupBy(g => ApiClient.Str(g, "ammoItemId") ?? "~" + ApiClient.Str(g, "weaponId")))
            {
                var slots = g.ToList();
                var ammo = ApiClient.Str(slots[0], "ammoItemId") ?? string.Empty;
                // Loaded is read from the first group and capacity is summed, matching AmmoSlot.
                var loaded = (int)ApiClient.Num(slots[0], "loaded");
                var cap2 = (int)slots.Sum(g => ApiClient.Num(g, "capacity"));
                var name = string.Join(" + ", slots.Select(g => $"{ApiClient.Str(g, "weaponName")} ×{ApiClient.Num(g, "weapons")}"));
                _meters.AddChild(new EconMeter
                {
                    Label = name,
                    Text = ammo.Length == 0 ? "NO AMMO NEEDED" : $"{EconItems.Name(ammo).ToUpperInvariant()} · {loaded:N0} LOADED OF {cap2:N0}",
                    Value = cap2 <= 0 ? 0 : loaded / (float)cap2,
                    Fill = UiTheme.Violet,
                    TooltipText = ammo.Length == 0 ? "Energy weapons: no ammo needed" : $"Shared magazine of {name}. Drop ammo on WEAPON LOADOUT or use LOAD WEAPONS.",
                });
            }
        }
        else
        {
            var nodes = ApiClient.Arr(_ship, "equipped");
            // A module counts as damaged below 99.9% condition, and a missing condition counts as
            // 1. With no modules the hull shows 100%.
            var damaged = nodes.Count(n => ApiClient.Num(n, "condition", 1) < 0.999);
            var avg = nodes.Count == 0 ? 1f : (float)nodes.Average(n => ApiClient.Num(n, "condition", 1));
            _meters.AddChild(new EconMeter
            {
                Label = $"Hull condition · {damaged} damaged",
                Text = $"{avg * 100:0}%",
                Value = avg,
                Fill = EconItems.ConditionColor(avg),
            });
        }
    }

    private void BuildDock()
    {
        EconLayout.Clear(_dock);
        // The equipped view has no dock. With no ship, the stash view shows a hint line instead of
        // drop zones and the cargo view shows nothing.
        if (_view == View.Equipped || _shipId is null)
        {
            _dock.Visible = _view == View.Stash && _shipId is null;
            if (_dock.Visible)
            {
                _dock.AddChild(EconLayout.Para("BUILD A SHIP TO MOVE ITEMS INTO ITS CARGO HOLD", 10, UiTheme.TextDim));
            }
            return;
        }
        _dock.Visible = true;
        if (_view == View.Stash)
        {
            var (used, cap) = Cargo();
            // In the stash view both zones accept only stash items. A drop passes the item, its
            // source and count to AskQty with the destination and a dialog title.
            _dock.AddChild(Zone("CargoDock", "⬒ " + ShipName.ToUpperInvariant() + " CARGO", _ship is null ? "…" : cap > 0 ? $"{cap - used:0.##} m³ free" : "no cargo bay",
                (item, from) => from == "stash",
                (item, from, n) => AskQty(item, from, CargoLoc, n, $"Move to {ShipName} cargo")));
            _dock.AddChild(Zone("LoadoutDock", "≡ WEAPON LOADOUT", Groups().Any(g => ApiClient.Str(g, "ammoItemId") is not null) ? "drop ammo" : "no ammo weapons",
                (item, from) => from == "stash",
                (item, from, n) => AskQty(item, from, LoadoutLoc, n, "Load into weapons")));
        }
        else
        {
            // In the cargo view the stash zone accepts anything not from the stash. The loadout
            // zone still accepts only stash items, so cargo ammo reaches the magazines through the
            // LOAD WEAPONS button.
            _dock.AddChild(Zone("StashDock", "▣ STASH", "unload here",
                (item, from) => from != "stash",
                (item, from, n) => AskQty(item, from, "stash", n, "Unload to stash")));
            _dock.AddChild(Zone("LoadoutDock", "≡ WEAPON LOADOUT", "drop ammo",
                (item, from) => from == "stash",
                (item, from, n) => AskQty(item, from, LoadoutLoc, n, "Load into weapons")));
        }
    }

    private DropZone Zone(string name, string title, string sub, Func<string, string, bool> accepts, Action<string, string, int> dropped)
    {
        var zone = new DropZone
        {
            Name = name,
            Accepts = accepts,
            Dropped = dropped,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 40),
        };
        var c = UiTheme.VBox();
        // The label container and both texts ignore the mouse so drag and drop lands on the
        // DropZone itself.
        c.MouseFilter = Control.MouseFilterEnum.Ignore;
        var label = UiTheme.Label(title, 12, UiTheme.Cyan);
        label.AddThemeFontOverride("font", UiTheme.Title);
        label.ClipText = true;
        label.MouseFilter = Control.MouseFilterEnum.Ignore;
        c.AddChild(label);
        var hint = UiTheme.Data(sub.ToUpperInvariant(), 9, UiTheme.TextDim);
        hint.MouseFilter = Control.MouseFilterEnum.Ignore;
        c.AddChild(hint);
        zone.AddChild(c);
        zone.TooltipText = "Drop an item here";
        return zone;
    }

    // ---- detail -------------------------------------------------

    private void ShowDetail()
    {
        EconLayout.Clear(_detail);
        // The spinner belonged to the panel being cleared. Qty() returns 1 until StackActions
        // creates a new one.
        _qty = null;
        var e = _sel;
        // The frame stays visible with no selection, showing a hint for the current view instead.
        _detailFrame.Visible = true;
        if (e is null)
        {
            _detail.AddChild(UiTheme.SectionHeader("Item detail", "select an item"));
            _detail.AddChild(EconLayout.Para(_view == View.Equipped
                ? "CLICK A MODULE TILE OR THE MODULE ON THE 3D SHIP: CONDITION, HP, VALUE, REPAIR."
                : "CLICK AN ITEM: STATS, USES AND ACTIONS (SPLIT, MOVE TO CARGO / STASH, LOAD WEAPONS, SELL, LIST, CRAFT).\n"
                + "DRAG ONTO A DOCK TO MOVE · DOUBLE-CLICK TO QUICK-MOVE.", 10, UiTheme.TextDim));
            return;
        }
        var equipped = _view == View.Equipped;
        // ---- identity block ----
        var identity = UiTheme.HBox(10);
        var icon = new ItemIcon { ItemId = e.ItemId, CustomMinimumSize = new Vector2(84, 84) };
        identity.AddChild(icon);
        var id = UiTheme.VBox(2);
        id.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var nm = UiTheme.Label(e.Title, 17, HangarData.RarityColor(EconItems.Rarity(e.ItemId)).Lerp(UiTheme.Text, 0.3f));
        nm.AddThemeFontOverride("font", UiTheme.Title);
        nm.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        nm.CustomMinimumSize = new Vector2(200, 0);
        id.AddChild(nm);
        id.AddChild(UiTheme.Data($"{CatOf(e).ToUpperInvariant()} · {EconItems.Rarity(e.ItemId).ToUpperInvariant()}", 10, UiTheme.TextDim));
        id.AddChild(UiTheme.Data(equipped ? $"SLOT #{e.Slot} · {ShipName.ToUpperInvariant()}" : $"×{e.Count:N0} · {LocName(e.Loc)}", 12, UiTheme.Cyan));
        identity.AddChild(id);
        _detail.AddChild(identity);
        // Per-unit value with the same condition scaling as EntryValue. The count is applied only
        // in the "ea" line below.
        var value = (long)Math.Floor(EconItems.Value(e.ItemId) * Mathf.Clamp(e.Condition, 0, 1));
        var mass = EconItems.Mass(e.ItemId);
        var vol = EconItems.Volume(e.ItemId);
        var stats = UiTheme.VBox(1);
        if (!equipped)
        {
            stats.AddChild(EconLayout.Stat("Quantity", $"{e.Count:N0} (stack {EconItems.Stack(e.ItemId)})"));
        }
        stats.AddChild(EconLayout.Stat("Value", e.Count > 1 ? $"{EconItems.Money(value)} ea · {EconItems.Money(value * e.Count)}" : EconItems.Money(value), UiTheme.Violet));
        // A stack's total mass is shown in tonnes, so 12.5 kg × 400 = 5000 kg shows as 5.00 t.
        stats.AddChild(EconLayout.Stat("Mass", e.Count > 1 ? $"{mass:N1} kg ea · {mass * e.Count / 1000f:N2} t" : $"{mass:N1} kg"));
        stats.AddChild(EconLayout.Stat("Volume", e.Count > 1 ? $"{vol:0.###} m³ ea · {vol * e.Count:0.##} m³" : $"{vol:0.###} m³"));
        if (equipped || e.Condition < 0.999f)
        {
            var hp = equipped ? $" · {e.Hp:N0}/{e.MaxHp:N0} HP" : string.Empty;
            stats.AddChild(EconLayout.Stat("Condition", $"{e.Condition * 100:0}%{hp}", EconItems.ConditionColor(e.Condition)));
        }
        // Items tied to a module definition get a performance line. Thrust is divided by 1000 to
        // show kN, and hit points are always listed.
        if (EconItems.ModuleOf(e.ItemId) is { } mid && GameData.Modules.TryGet(mid, out var md))
        {
            var perf = new List<string>();
            if (md.PowerGen > 0)
            {
                perf.Add($"+{md.PowerGen:0} PWR");
            }
            if (md.PowerUse > 0)
            {
                perf.Add($"-{md.PowerUse:0} PWR");
            }
            if (md.Thrust > 0)
            {
                perf.Add($"{md.Thrust / 1000:0} kN");
            }
            if (md.CargoVolume > 0)
            {
                perf.Add($"{md.CargoVolume:0} m³ CARGO");
            }
            perf.Add($"{md.MaxHp:0} HP");
            stats.AddChild(EconLayout.Stat("Module", string.Join(" · ", perf), UiTheme.Cyan));
        }
        _detail.AddChild(stats);
        var compat = EconItems.CompatibleNames(e.ItemId).ToArray();
        if (compat.Length > 0)
        {
            _detail.AddChild(UiTheme.SectionHeader("Compatible with", string.Empty));
            _detail.AddChild(EconLayout.Para(string.Join(" · ", compat).ToUpperInvariant(), 11, UiTheme.Text));
        }
        // At most eight recipe chips are shown, while the header counts every recipe that uses the
        // item.
        var uses = EconItems.UsedIn(e.ItemId).Take(8).ToList();
        if (uses.Count > 0)
        {
            _detail.AddChild(UiTheme.SectionHeader("Used in", $"{EconItems.UsedIn(e.ItemId).Count()} recipes"));
            var chips = new HFlowContainer();
            chips.AddThemeConstantOverride("h_separation", 4);
            chips.AddThemeConstantOverride("v_separation", 4);
            foreach (var rec in uses)
            {
                var rid = rec.Id;
                var chip = UiTheme.SmallButton(EconItems.Name(rec.OutputItemId) ?? string.Empty, () => OpenRecipe(rid), $"Open recipe {rid} in fabrication");
                chip.AddThemeFontSizeOverride("font_size", 10);
                chips.AddChild(chip);
            }
            _detail.AddChild(chips);
        }
        if (!equipped && EconItems.Acquisition(e.ItemId).Count > 0)
        {
            _detail.AddChild(EconLayout.Para("SOURCE: " + string.Join("  ", EconItems.Acquisition(e.ItemId).Select(EconItems.AcquisitionHint)).ToUpperInvariant(), 10, UiTheme.TextDim));
        }
        _detail.AddChild(new HSeparator());
        if (equipped)
        {
            EquippedActions(e);
        }
        else
        {
            StackActions(e);
        }
    }

    /// <summary>
    /// Any location other than the stash or one ending in ":loadout" is named as the current ship's
    /// cargo.
    /// </summary>
    private string LocName(string loc) => loc switch
    {
        "stash" => "STASH",
        _ when loc.EndsWith(":loadout", StringComparison.Ordinal) => ShipName.ToUpperInvariant() + " LOADOUT",
        _ => ShipName.ToUpperInvariant() + " CARGO",
    };

    /// <summary>
    /// Installed modules can only be focused on the stage or sent to the SHIPS tab for repair. The
    /// repair link is disabled at full condition.
    /// </summary>
    private void EquippedActions(Entry e)
    {
        _detail.AddChild(EconLayout.Para("INSTALLED MODULES ARE FIXED BY THE SHIP'S BLUEPRINT. REPAIR RESTORES CONDITION; EDIT THE DESIGN IN THE BUILDER.", 10, UiTheme.TextDim));
        var row = UiTheme.HBox(6);
        var repair = UiTheme.SmallButton("Repair in SHIPS ▸", () => Screen.ShowTab<ShipsTab>(), "Ship repair uses credits for all damaged modules");
        repair.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        if (e.Condition >= 0.999f)
        {
            UiTheme.SetEnabled(repair, false, "Module is at full condition");
        }
        row.AddChild(repair);
        var highlight = UiTheme.SmallButton("⌖ Focus", () => Screen.Stage.Select(e.Slot), "Highlight this module on the 3D ship");
        row.AddChild(highlight);
        _detail.AddChild(row);
    }

    /// <summary>Actions for a stack: repair, split quantity, transfers, sell / list / craft.</summary>
    private void StackActions(Entry e)
    {
        // Sale, listing and the transfer direction all depend on whether the stack sits in the
        // stash.
        var stash = e.Loc == "stash";
        // A damaged instance gets only the two repair buttons: no split, transfer or trade
        // actions.
        if (e.InstanceId is not null)
        {
            _detail.AddChild(EconLayout.Para("DAMAGED MODULE (SINGLE ITEM). REPAIR IT BEFORE USE, OR SELL IT AT REDUCED VALUE.", 10, UiTheme.Amber));
            var repair = UiTheme.HBox(6);
            foreach (var (label, method, tip) in new[]
            {
                ("Repair · station", "station", "Station repair: a share of the module's recipe inputs + fee"),
                ("Repair · kit", "kit", "Use repair kits from the stash"),
            })
            {
                // The button is created with an empty action and the real handler is attached
                // afterwards, because that handler passes the button itself to Repair.
                var b = UiTheme.SmallButton(label, () => { }, tip);
                b.Pressed += () => _ = Repair(e, method, b);
                b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                repair.AddChild(b);
            }
            _detail.AddChild(repair);
            return;
        }
        // ---- quantity selector (1 / half / ALL) ----
        var qtyRow = UiTheme.HBox(6);
        qtyRow.AddChild(UiTheme.Data("QTY", 10, UiTheme.TextDim));
        // Defaults to the whole stack. MaxValue is at least 1, so the range stays valid even for a
        // zero count.
        _qty = new SpinBox
        {
            Name = "SplitQty",
            MinValue = 1,
            MaxValue = Math.Max(1, e.Count),
            Value = e.Count,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            TooltipText = "Split: how many of this stack the actions below use",
        };
        qtyRow.AddChild(_qty);
        // "½" rounds down but never below 1, so 7 gives 3. The values are computed when the button
        // is pressed.
        foreach (var (label, v) in new (string, Func<int>)[] { ("1", () => 1), ("½", () => Math.Max(1, e.Count / 2)), ("ALL", () => e.Count) })
        {
            var b = UiTheme.SmallButton(label, () => _qty.Value = v());
            b.CustomMinimumSize = new Vector2(34, 0);
            qtyRow.AddChild(b);
        }
        _detail.AddChild(qtyRow);

        var transfers = UiTheme.HBox(6);
        if (stash)
        {
            var toCargo = UiTheme.ActionButton("▸ SHIP CARGO", UiTheme.Cyan, () => { }, $"Move to {ShipName}'s cargo hold");
            toCargo.Name = "ToCargo";
            Compact(toCargo);
            toCargo.Pressed += () => _ = Transfer(e.ItemId, "stash", CargoLoc, Qty(), toCargo);
            // The first failing check supplies the disabled tooltip. The full-hold test allows
            // 1e-4 m³ of rounding, so 0.49999 m³ free still takes a 0.5 m³ item.
            var why = _shipId is null ? "No ship in the hangar"
                : _ship is null ? "Ship not loaded"
                : !ShipEditable ? "Ship is not in the hangar"
                : Cargo().Capacity <= 0 ? "This ship has no cargo bay"
                : Cargo().Capacity - Cargo().Used < EconItems.Volume(e.ItemId) - 1e-4 ? "Cargo hold is full"
                : null;
            UiTheme.SetEnabled(toCargo, why is null, why ?? string.Empty);
            transfers.AddChild(toCargo);
            // LOAD WEAPONS appears only for items the catalogue marks as ammo. It is then enabled
            // or disabled according to whether this ship's weapons fire that ammo and have room.
            if (EconItems.Def(e.ItemId)?.Category == ItemCategory.Ammo)
            {
                var load = UiTheme.ActionButton("≡ LOAD WEAPONS", UiTheme.Violet, () => { }, "Load into the matching weapon group of the selected ship");
                load.Name = "LoadWeapons";
                Compact(load);
                // Loads at most what the magazines can still take. When that is zero, Transfer
                // shows its no-space toast and sends nothing.
                load.Pressed += () => _ = Transfer(e.ItemId, "stash", LoadoutLoc, Math.Min(Qty(), FreeAmmo(e.ItemId)), load);
                var slot = AmmoSlot(e.ItemId);
                var whyLoad = _shipId is null ? "No ship in the hangar"
                    : !ShipEditable ? "Ship is not in the hangar"
                    : slot is null ? $"No weapon on {ShipName} fires this ammo"
                    : FreeAmmo(e.ItemId) <= 0 ? "Magazines are full"
                    : null;
                UiTheme.SetEnabled(load, whyLoad is null, whyLoad ?? string.Empty);
                transfers.AddChild(load);
            }
        }
        else
        {
            var toStash = UiTheme.ActionButton("◂ TO STASH", UiTheme.Cyan, () => { }, "Unload into the stash");
            toStash.Name = "ToStash";
            Compact(toStash);
            toStash.Pressed += () => _ = Transfer(e.ItemId, e.Loc, "stash", Qty(), toStash);
            UiTheme.SetEnabled(toStash, ShipEditable, "Ship is not in the hangar");
            transfers.AddChild(toStash);
            if (e.Loc == CargoLoc && AmmoSlot(e.ItemId) is not null)
            {
                var load = UiTheme.ActionButton("≡ LOAD WEAPONS", UiTheme.Violet, () => { });
                Compact(load);
                load.Pressed += () => _ = Transfer(e.ItemId, CargoLoc, LoadoutLoc, Math.Min(Qty(), FreeAmmo(e.ItemId)), load);
                // When the magazines are full the tooltip says so; otherwise the reason is the
                // ship lock.
                UiTheme.SetEnabled(load, ShipEditable && FreeAmmo(e.ItemId) > 0, FreeAmmo(e.ItemId) <= 0 ? "Magazines are full" : "Ship is not in the hangar");
                transfers.AddChild(load);
            }
        }
        _detail.AddChild(transfers);

        var others = UiTheme.HBox(4);
        var sell = UiTheme.SmallButton("Sell ▸", () => Screen.ShowTab<TradersTab>(), "Open traders to sell");
        var list = UiTheme.SmallButton("List ▸", () =>
        {
            Screen.ShowTab<MarketTab>();
            Screen.Tab<MarketTab>().Prefill(e.ItemId, Qty());
        }, "Open the market with this item and quantity pre-filled");
        // Selling and listing need the items in the stash, so both are disabled for ship stacks.
        foreach (var b in new[] { sell, list })
        {
            b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            if (!stash)
            {
                UiTheme.SetEnabled(b, false, "Move it to the stash first");
            }
            others.AddChild(b);
        }
        // Only the first recipe that produces the item gets a "Craft more" link.
        var rec = EconItems.RecipesFor(e.ItemId).FirstOrDefault();
        if (rec is not null)
        {
            var craft = UiTheme.SmallButton("Craft more ▸", () => OpenRecipe(rec.Id), $"Open {rec.Id} in fabrication");
            craft.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            others.AddChild(craft);
        }
        _detail.AddChild(others);
    }

    private static void Compact(Button b)
    {
        b.CustomMinimumSize = new Vector2(0, 36);
        b.AddThemeFontSizeOverride("font_size", 14);
        b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; // actions spread to fill the dock
    }

    /// <summary>
    /// The value is read when an action fires, so edits made to the spinner after the panel was
    /// built are used.
    /// </summary>
    private int Qty() => _qty is null ? 1 : (int)_qty.Value;

    /// <summary>Ammo the weapon groups could take.</summary>
    private int FreeAmmo(string item)
    {
        // Free magazine room for this ammo, never negative, and 0 when no weapon fires it. For
        // example, (40, 200) gives 160.
        var a = AmmoSlot(item);
        return a is { } x ? Math.Max(0, x.Capacity - x.Loaded) : 0;
    }

    private void OpenRecipe(string recipeId)
    {
        Screen.ShowTab<CraftingTab>();
        Screen.Tab<CraftingTab>().ShowRecipe(recipeId);
    }

    /// <summary>Double-click a stack: stash → user ship cargo, otherwise back to stash.</summary>
    private void QuickMove(Entry e)
    {
        if (e.Loc == "stash")
        {
            if (_shipId is null || _ship is null)
            {
                UiToast.Show("Build a ship first: there is nowhere to move this.", UiTheme.Amber, 4f);
                return;
            }
            // Double-click sends it where it helps most: weapon ammo to the loadout, everything else to cargo.
            var toCargo = MaxFit(e.ItemId, CargoLoc, e.Count);
            // Falls back to the magazines only when the cargo hold cannot take a single unit. An
            // item that fits in cargo always goes to cargo.
            if (toCargo <= 0 && FreeAmmo(e.ItemId) > 0)
            {
                _ = Transfer(e.ItemId, "stash", LoadoutLoc, Math.Min(e.Count, FreeAmmo(e.ItemId)));
            }
            else if (toCargo <= 0)
            {
                UiToast.Show($"{ShipName}: cargo hold has no room for {e.Title}.", UiTheme.Amber, 4f);
            }
            else
            {
                _ = Transfer(e.ItemId, "stash", CargoLoc, toCargo);
            }
        }
        else
        {
            // Stacks in the cargo hold or loadout go back to the stash whole.
            _ = Transfer(e.ItemId, e.Loc, "stash", e.Count);
        }
    }

    /// <summary>How many of <paramref name="want"/> fit in cargo volume / the magazines.</summary>
    private int MaxFit(string item, string to, int want)
    {
        // In the cargo hold, room is limited by volume. In the loadout it is limited by magazine
        // space. Any other destination takes the whole amount.
        if (to == CargoLoc)
        {
            var (used, cap) = Cargo();
            var v = EconItems.Volume(item);
            // Zero-volume items always fit. Otherwise the free volume is divided by the unit
            // volume and floored with 1e-4 of slack, so 10 m³ free at 0.5 m³ each gives 20 even if
            // the division lands just under it.
            return v <= 0 ? want : Math.Min(want, (int)Math.Floor((cap - used) / v + 1e-4));
        }
        return to == LoadoutLoc ? Math.Min(want, FreeAmmo(item)) : want;
    }

    /// <summary>Quantity dialog for transfers; quick-moves (1×, hold Shift) skip it. Capacity-aware.</summary>
    private void AskQty(string item, string from, string to, int count, string verb)
    {
        // The fitting amount is computed once and used for the direct move, the spinner's start
        // value, the FIT button and the room hint.
        var fit = MaxFit(item, to, count);
        // A single item or a Shift-drop skips the dialog and moves the fitting amount, raised to
        // at least 1 so a request is still sent when nothing fits.
        if (count <= 1 || Input.IsKeyPressed(Godot.Key.Shift))
        {
            _ = Transfer(item, from, to, Math.Max(1, fit));
            return;
        }
        SpinBox? spin = null; // declared before the closure so the Move button can capture it
        // Move sends whatever the spinner holds when it is pressed. Cancel does nothing.
        var dlg = UiDialog.Show(this, verb, EconItems.Name(item), null, UiDialog.Kind.Info,
            [
                new UiDialog.ButtonSpec("Cancel", null, false, false, true),
                new UiDialog.ButtonSpec("Move", () => _ = Transfer(item, from, to, (int)spin!.Value), true, false, false),
            ]);
        dlg.Name = "MoveDialog";
        var box = UiTheme.VBox(8);
        var row = UiTheme.HBox(8);
        row.AddChild(new ItemIcon { ItemId = item, CustomMinimumSize = new Vector2(48, 48) });
        // The spinner allows up to the whole stack but starts at the amount that fits.
        spin = new SpinBox { Name = "MoveQty", MinValue = 1, MaxValue = count, Value = Math.Max(1, fit), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        row.AddChild(spin);
        box.AddChild(row);
        var quick = UiTheme.HBox(4);
        // The preset values are fixed when the dialog opens, and "½" rounds down to at least 1.
        foreach (var (label, v) in new (string, int)[] { ("1", 1), ("½", Math.Max(1, count / 2)), ($"FIT {fit}", Math.Max(1, fit)), ("ALL", count) })
        {
            quick.AddChild(UiTheme.SmallButton(label, () => spin!.Value = v));
        }
        box.AddChild(quick);
        // The hint turns amber when less fits than the stack holds.
        box.AddChild(UiTheme.Data(fit < count ? $"ROOM FOR {fit:N0} OF {count:N0} IN STACK" : $"{count:N0} IN STACK", 10, fit < count ? UiTheme.Amber : UiTheme.TextDim));
        // The quantity box is inserted into the dialog's column just above its button row. If that
        // node is not found, the dialog shows without it.
        if (dlg.FindChild("DialogButtons", true, false) is Control btns
            && btns.GetParent() is { } col)
        {
            col.AddChild(box);
            col.MoveChild(box, btns.GetIndex());
        }
    }
}
