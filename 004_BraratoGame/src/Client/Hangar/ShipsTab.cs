/*
 * Builds and drives the hangar tab that lists built ships and blueprints, shows the selected one
 * on the shared 3D stage, and gates the build, repair, ammo-load, scrap and deploy actions. _Ready
 * creates every control once and subscribes to the stage's InspectChanged event. OnDataChanged
 * rebuilds both tables from Data and re-resolves the selection, and Select and OnShown go through
 * ShowSelected to refill the detail card, gauges and bill of materials. UpdateButtons then
 * recomputes which actions are allowed and why. Ship state, hull percentage and blueprint parsing
 * are static helpers that work straight from the server's JSON nodes, so other screens can call
 * them too.
 */
using System.Text.Json.Nodes;
using Brarato.Core.Content;
using Brarato.Core.Ships;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Range;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>
/// Hangar tab listing built ships and blueprints, with a ship detail card,
/// bill of materials, module inspector and the build / repair / deploy dock.
/// </summary>
public partial class ShipsTab : HangarTab
{
    /// <summary>
    /// One toggle button per InspectFilter value, keyed by that value; SetFilter and
    /// UpdateFilterCounts walk this map to sync pressed state, labels and enablement.
    /// </summary>
    private readonly Dictionary<InspectFilter, Button> _filters = new();

    private Tree _ships = null!, _bps = null!;
    // Collapsible fleet drawer.
    private Button _rail = null!;
    private PanelContainer _state = null!;
    private Label _stateLabel = null!;
    private FramePanel _drawer = null!;
    // Selection details.
    private Label _noShips = null!, _shipWhy = null!, _dockWhy = null!;
    // Blueprint shown in the viewport instead of the selection (screenshot fixtures).
    private Blueprint? _override;
    private RingGauge _rMass = null!, _rAccel = null!, _rPower = null!, _rHeat = null!;
    private VBoxContainer _bom = null!;
    private Button _repair = null!, _scrap = null!, _loadout = null!, _build = null!, _edit = null!, _delBp = null!, _deploy = null!;
    private LineEdit _shipName = null!;
    /// <summary>
    /// The raw JSON of the selected ship and selected blueprint. Select sets one and nulls the
    /// other, and OnDataChanged re-finds both by id because a data refresh replaces the node
    /// instances.
    /// </summary>
    private JsonNode? _selShip, _selBp;
    private Label _name = null!, _sub = null!, _shipsTag = null!, _bpsTag = null!, _load = null!;
    private HBoxContainer _chips = null!;
    private HBoxContainer _bomChips = null!;
    private SegmentedMeter _hull = null!;
    private FramePanel _card = null!;
    // Right-panel actions are reserved from first frame. The bill below them
    // scrolls/collapses so the build dock never jumps when its list changes.
    private Control _bomBody = null!;
    private Button _bomToggle = null!;
    // Inspector.
    private FramePanel _modCard = null!;
    private Label _modName = null!, _modCat = null!, _modStats = null!;
    private SegmentedMeter _modHp = null!;
    private PanelContainer _hoverTag = null!;
    private Label _hoverText = null!;

    public override void _Ready()
    {
        var frame = new Control { Name = "Layout", MouseFilter = Control.MouseFilterEnum.Ignore };
        AddChild(frame);
        var layout = UiTheme.HBox(4);
        layout.MouseFilter = Control.MouseFilterEnum.Ignore;
        layout.OffsetRight = 360f;
        frame.AddChild(layout);
        var left = UiTheme.VBox(8);
        left.CustomMinimumSize = new Vector2(300, 0);
        // The drawer holds both tables. Its visibility is restored from UiPrefs below, and the
        // rail button toggles it.
        _drawer = (FramePanel)UiTheme.PanelBox(left);
        _drawer.Name = "Drawer";
        _drawer.Tag = "starfall // fleet";
        _rail = new Button
        {
            Name = "FleetRail",
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = "Fleet & blueprints",
            CustomMinimumSize = new Vector2(52, 108),
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
        };
        _rail.AddThemeFontOverride("font", UiTheme.Mono);
        _rail.AddThemeFontSizeOverride("font_size", 12);
        _rail.AddThemeStyleboxOverride("normal", UiTheme.Box(UiTheme.Bg with { A = 0.8f }, UiTheme.Border with { A = 0.4f }));
        _rail.AddThemeStyleboxOverride("hover", UiTheme.Box(UiTheme.PanelHi, UiTheme.Cyan));
        _rail.AddThemeStyleboxOverride("pressed", UiTheme.Box(UiTheme.PanelHi, UiTheme.Cyan));
        _rail.AddThemeColorOverride("font_color", UiTheme.Cyan);
        // The drawer starts closed unless the saved preference says otherwise. The rail handler
        // writes the new state straight back so it persists.
        _drawer.Visible = UiPrefs.GetBool("ships_fleet_open", false);
        _rail.Pressed += () =>
        {
            _drawer.Visible = !_drawer.Visible;
            UiPrefs.Set("ships_fleet_open", _drawer.Visible);
            UpdateRail();
        };
        layout.AddChild(_rail);
        layout.AddChild(_drawer);
        // LeftPanel and RightPanel are the bounds PlaceModuleCard keeps the floating inspector
        // card between. Here the left bound is the rail button, not the drawer.
        LeftPanel = _rail;
        var shipsHeader = UiTheme.SectionHeader("Ships", "00 units");
        // The section header's last child is taken to be its count label, and UpdateButtons
        // rewrites it with the ship count.
        _shipsTag = (Label)shipsHeader.GetChild(shipsHeader.GetChildCount() - 1);
        left.AddChild(shipsHeader);
        _ships = HangarScreen.Table("Ship", "Status", "Hull");
        // Fixed window with its own scrolling: an expanding tree here would
        // absorb all of the drawer's height.
        _ships.CustomMinimumSize = new Vector2(0, 112);
        _ships.SizeFlagsVertical = Control.SizeFlags.Fill;
        // Row metadata is "s:" plus the ship id, set in OnDataChanged. Select strips the
        // two-character prefix. A click with no selected row yields null, which Select ignores.
        _ships.ItemSelected += () => Select(_ships.GetSelected()?.GetMetadata(0).AsString(), true);
        left.AddChild(_ships);
        _noShips = UiTheme.Data("NO SHIPS BUILT — SELECT A BLUEPRINT\nAND PRESS BUILD SHIP", 11, UiTheme.TextDim);
        _noShips.HorizontalAlignment = HorizontalAlignment.Center;
        _noShips.CustomMinimumSize = new Vector2(0, 48);
        _noShips.VerticalAlignment = VerticalAlignment.Center;
        left.AddChild(_noShips);
        var shipActions = UiTheme.HBox(4);
        _loadout = UiTheme.SmallButton("Load ammo", () => Loadout());
        _scrap = UiTheme.SmallButton("Scrap", ConfirmScrap);
        _loadout.SizeFlagsHorizontal = _scrap.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        shipActions.AddChild(_loadout);
        shipActions.AddChild(_scrap);
        // Practice path: flies the selected ship or blueprint in the test range.
        shipActions.AddChild(UiTheme.SmallButton("Test fly", () =>
        {
            // A selected ship wins over a selected blueprint. ShipBlueprint returns null for both
            // nulls and for unreadable JSON, and either case shows the toast instead of starting
            // the range.
            var bp = ShipBlueprint(_selShip ?? _selBp);
            if (bp != null) TestRange.Start(bp, "ships");
            else UiToast.Show("Select a ship or blueprint first.", UiTheme.Amber);
        }, "TEST RANGE: practice with this design (no loot, no loss, ammo unlimited; docs/game/TEST_RANGE.md)"));
        left.AddChild(shipActions);
        _shipWhy = UiTheme.Data(string.Empty, 10, UiTheme.Amber with { A = 0.85f });
        left.AddChild(_shipWhy);
        left.AddChild(new Control { CustomMinimumSize = new Vector2(0, 6), MouseFilter = Control.MouseFilterEnum.Ignore });
        var bpsHeader = UiTheme.SectionHeader("Blueprints", "00 designs");
        _bpsTag = (Label)bpsHeader.GetChild(bpsHeader.GetChildCount() - 1);
        left.AddChild(bpsHeader);
        _bps = HangarScreen.Table("Blueprint", "Rev", "Valid");
        // Fixed window like the ship table.
        _bps.CustomMinimumSize = new Vector2(0, 112);
        _bps.SizeFlagsVertical = Control.SizeFlags.Fill;
        // Blueprint rows carry "b:" plus the id. Passing false makes Select clear the ship
        // selection and the ship table.
        _bps.ItemSelected += () => Select(_bps.GetSelected()?.GetMetadata(0).AsString(), false);
        left.AddChild(_bps);
        var bpButtons = UiTheme.HBox(4);
        _edit = UiTheme.SmallButton("Edit", () => Screen.Tab<BuilderTab>().Open(_selBp), "Open in the shipbuilder");
        _delBp = UiTheme.SmallButton("Delete", ConfirmDeleteBp);
        _edit.SizeFlagsHorizontal = _delBp.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        bpButtons.AddChild(_edit);
        bpButtons.AddChild(_delBp);
        bpButtons.AddChild(TemplateGallery.OpenButton(this));
        left.AddChild(bpButtons);
        var right = UiTheme.VBox(10);
        right.MouseFilter = Control.MouseFilterEnum.Ignore;
        // Anchored to the right edge and 320 px wide, stretching to 80 px above the bottom. This
        // column is the RightPanel bound the inspector card flips away from.
        right.AnchorLeft = right.AnchorRight = 1f;
        right.OffsetLeft = -320;
        right.AnchorBottom = 1f;
        right.OffsetBottom = -80;
        frame.AddChild(right);
        RightPanel = right;
        var info = UiTheme.VBox(6);
        _card = (FramePanel)UiTheme.PanelBox(info);
        _card.Name = "ShipCard";
        _card.Tag = "ship // detail";
        right.AddChild(_card);
        _state = new PanelContainer { Name = "ShipState", SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        _stateLabel = UiTheme.Label(string.Empty, 12);
        _stateLabel.AddThemeFontOverride("font", UiTheme.Title);
        _state.AddChild(_stateLabel);
        info.AddChild(_state);
        _name = UiTheme.Label("-", 22, UiTheme.Text);
        _name.AddThemeFontOverride("font", UiTheme.Title);
        _name.ClipText = true;
        info.AddChild(_name);
        _sub = UiTheme.Data(string.Empty, 11, UiTheme.TextDim);
        info.AddChild(_sub);
        _chips = UiTheme.HBox(4);
        info.AddChild(_chips);
        _hull = new SegmentedMeter { Label = "HULL", Segments = 20, CustomMinimumSize = new Vector2(0, 16) };
        info.AddChild(_hull);
        var gauges = UiTheme.HBox(0);
        _rMass = new RingGauge
        {
            Label = "mass",
            Unit = "t",
            Max = 200,
            Format = "0.0",
        };
        _rAccel = new RingGauge
        {
            Label = "accel",
            Unit = "m/s²",
            Max = 60,
            Format = "0.0",
            Segmented = true,
        };
        // Power and heat are shown as percentages of generation and dissipation, computed in
        // ShowSelected. Anything over 100 means demand exceeds supply, hence WarnAbove 100 on a
        // 150 scale.
        _rPower = new RingGauge { Label = "power", Unit = "%", Max = 150, WarnAbove = 100 };
        _rHeat = new RingGauge { Label = "heat", Unit = "%", Max = 150, WarnAbove = 100 };
        foreach (var g in new[] { _rMass, _rAccel, _rPower, _rHeat })
        {
            g.CustomMinimumSize = new Vector2(70, 78);
            g.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            gauges.AddChild(g);
        }
        info.AddChild(gauges);
        _load = UiTheme.Data(string.Empty, 11, UiTheme.TextDim);
        _load.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        info.AddChild(_load);
        var bom = UiTheme.VBox(6);
        var bomPanel = (FramePanel)UiTheme.PanelBox(bom);
        bomPanel.Name = "Bom";
        right.AddChild(bomPanel);
        _bomToggle = new Button
        {
            Text = "▸ BILL OF MATERIALS",
            Flat = true,
            FocusMode = Control.FocusModeEnum.None,
            Alignment = HorizontalAlignment.Left,
            TooltipText = "Show / hide the full parts list (inventory / need)",
        };
        _bomToggle.AddThemeFontOverride("font", UiTheme.Title);
        _bomToggle.AddThemeFontSizeOverride("font_size", 13);
        _bomToggle.AddThemeColorOverride("font_color", UiTheme.Cyan);
        _bomToggle.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
        _bomToggle.AddThemeStyleboxOverride("hover", new StyleBoxEmpty());
        _bomToggle.AddThemeStyleboxOverride("pressed", new StyleBoxEmpty());
        // The toggle's open state is the scroll container's own visibility. No separate flag
        // exists, so SetBomOpen and ShowSelected read _bomBody.Visible directly.
        _bomToggle.Pressed += () => SetBomOpen(!_bomBody.Visible);
        bom.AddChild(_bomToggle);
        _bomChips = UiTheme.HBox(4);
        bom.AddChild(_bomChips);
        _bom = UiTheme.VBox(2);
        var bomScroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(0, 170),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            Visible = false,
        };
        bomScroll.AddChild(_bom);
        _bom.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        bom.AddChild(bomScroll);
        _bomBody = bomScroll;
        // Module inspector card.
        var inspect = UiTheme.VBox(4);
        _modCard = (FramePanel)UiTheme.PanelBox(inspect);
        _modCard.Name = "ModuleCard";
        _modCard.Header = "module";
        _modCard.Tag = "inspect";
        _modCard.CustomMinimumSize = new Vector2(250, 0);
        _modCard.MouseFilter = Control.MouseFilterEnum.Ignore;
        // Hidden until PlaceModuleCard finds a selected or hovered slot with a screen position.
        // Its MouseFilter is Ignore so it never blocks orbit clicks on the stage behind it.
        _modCard.Visible = false;
        frame.AddChild(_modCard);
        _modName = UiTheme.Label(string.Empty, 16, UiTheme.Text);
        _modName.AddThemeFontOverride("font", UiTheme.Title);
        _modName.ClipText = true;
        inspect.AddChild(_modName);
        _modCat = UiTheme.Data(string.Empty, 10, UiTheme.TextDim);
        inspect.AddChild(_modCat);
        _modHp = new SegmentedMeter { Label = "HP", Segments = 16, CustomMinimumSize = new Vector2(0, 14) };
        inspect.AddChild(_modHp);
        _modStats = UiTheme.Data(string.Empty, 12, UiTheme.Text);
        inspect.AddChild(_modStats);
        // Viewport controls.
        var vp = UiTheme.VBox(2);
        vp.MouseFilter = Control.MouseFilterEnum.Ignore;
        vp.AnchorLeft = vp.AnchorRight = 0.5f;
        vp.GrowHorizontal = Control.GrowDirection.Both;
        frame.AddChild(vp);
        var filters = UiTheme.HBox(2);
        var filterBar = new PanelContainer { Name = "InspectBar" };
        filterBar.AddThemeStyleboxOverride("panel", UiTheme.Box(UiTheme.Bg with { A = 0.72f }, UiTheme.Border with { A = 0.3f }, radius: 6));
        filterBar.AddChild(filters);
        vp.AddChild(filterBar);
        var flabel = UiTheme.Data("INSPECT", 10, UiTheme.TextDim);
        flabel.VerticalAlignment = VerticalAlignment.Center;
        flabel.SizeFlagsVertical = Control.SizeFlags.Fill;
        filters.AddChild(flabel);
        // Every InspectFilter value gets a button, with None labelled ALL. Only the real filters
        // get a pressed font colour taken from the stage's highlight colour, so the button matches
        // the module tint.
        foreach (InspectFilter f in System.Enum.GetValues<InspectFilter>())
        {
            var filter = f;
            var b = UiTheme.NavButton(
                f == InspectFilter.None ? "ALL" : f.ToString().ToUpperInvariant(),
                () => SetFilter(filter),
                f == InspectFilter.None ? "No highlight" : $"Highlight {f.ToString().ToLowerInvariant()} modules");
            b.AddThemeFontSizeOverride("font_size", 12);
            b.CustomMinimumSize = new Vector2(0, 28);
            if (f != InspectFilter.None)
            {
                b.AddThemeColorOverride("font_pressed_color", HangarStage.FilterColor(f));
            }
            _filters[f] = b;
            filters.AddChild(b);
        }
        var frameView = UiTheme.SmallButton("⌖ FRAME", () => Screen.Stage.ResetView(false),
            "Reset the camera framing (F, or double-click)");
        filters.AddChild(frameView);
        var hint = UiTheme.Data("LMB DRAG ORBIT · SHIFT/MMB PAN · WHEEL ZOOM · CLICK MODULE", 10, UiTheme.TextDim with { A = 0.75f });
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        vp.AddChild(hint);
        var actions = UiTheme.HBox(10);
        var dock = new PanelContainer { Name = "ActionDock" };
        var dockStyle = UiTheme.Box(UiTheme.Bg with { A = 0.78f }, UiTheme.Border with { A = 0.3f }, radius: 10);
        dockStyle.ContentMarginTop = dockStyle.ContentMarginBottom = 8;
        dock.AddThemeStyleboxOverride("panel", dockStyle);
        var dockBox = UiTheme.VBox(3);
        dock.AddChild(dockBox);
        dockBox.AddChild(actions);
        _dockWhy = UiTheme.Data(string.Empty, 10, UiTheme.TextDim);
        _dockWhy.HorizontalAlignment = HorizontalAlignment.Center;
        _dockWhy.ClipText = true;
        _dockWhy.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _dockWhy.MouseFilter = Control.MouseFilterEnum.Pass;
        _dockWhy.Name = "DockReason";
        dockBox.AddChild(_dockWhy);
        dock.AnchorLeft = dock.AnchorRight = .5f;
        dock.AnchorTop = dock.AnchorBottom = 1f;
        dock.GrowHorizontal = Control.GrowDirection.Both;
        dock.GrowVertical = Control.GrowDirection.Begin;
        frame.AddChild(dock);
        _shipName = new LineEdit { PlaceholderText = "New ship name", CustomMinimumSize = new Vector2(200, 0), MaxLength = 40 };
        actions.AddChild(_shipName);
        _build = UiTheme.ActionButton("BUILD SHIP", UiTheme.Steel, () => Build());
        _repair = UiTheme.ActionButton("REPAIR", UiTheme.Amber, () => Repair());
        // Deploy switches to the party tab first and then preselects the ship there. It is only
        // enabled when ShipState reports no block, which implies a ship in the hangar is selected.
        _deploy = UiTheme.ActionButton("DEPLOY  ▸", UiTheme.Accent, () =>
        {
            Screen.ShowTab<PartyTab>();
            var id = _selShip?.Str("id");
            if (id != null)
            {
                Screen.Tab<PartyTab>().SelectShip(id);
            }
        });
        actions.AddChild(_build);
        actions.AddChild(_repair);
        actions.AddChild(_deploy);
        // Module hover tag.
        _hoverTag = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _hoverTag.AddThemeStyleboxOverride("panel", UiTheme.Box(UiTheme.Bg with { A = 0.85f }, UiTheme.Cyan with { A = 0.7f }, radius: 6));
        _hoverText = UiTheme.Data(string.Empty, 11, UiTheme.Text);
        _hoverTag.AddChild(_hoverText);
        frame.AddChild(_hoverTag);
        // The stage raises InspectChanged when hover or selection changes. _ExitTree removes this
        // handler.
        Screen.Stage.InspectChanged += ShowModule;
        // Runs the initial sync: no highlight, an empty inspector and the gated button states
        // before any data arrives.
        SetFilter(InspectFilter.None);
        ShowModule();
        UpdateButtons();
    }

    public override void _ExitTree()
    {
        // The stage is shared and can be freed before this tab. IsInstanceValid stops the
        // unsubscribe from touching a disposed object.
        if (Screen != null && GodotObject.IsInstanceValid(Screen.Stage))
        {
            Screen.Stage.InspectChanged -= ShowModule;
        }
    }

    private void UpdateRail()
    {
        // Counts only ships whose state text starts with "READY", which is the literal "READY FOR
        // DEPLOYMENT" branch of ShipState. Each call parses that ship's blueprint again through
        // HullPercent and NeedsAmmo.
        var ready = Data.Ships.Count(s => ShipState(s, null).Item1.StartsWith("READY", System.StringComparison.Ordinal));
        _rail.Text = $"FLEET\n{Data.Ships.Count:00}\n{ready} RDY\n{(_drawer.Visible ? "◀" : "▶")}";
        _rail.AddThemeColorOverride("font_color", ready > 0 ? UiTheme.Green : UiTheme.Cyan);
        _rail.TooltipText = $"Fleet & blueprints: {Data.Ships.Count} ship(s), {Data.Blueprints.Count} blueprint(s)";
    }

    private void SetBomOpen(bool open)
    {
        _bomBody.Visible = open;
        // A built ship uses this panel as the recipe for another copy, so its title changes with
        // the selection. ShowSelected sets the same text whenever the selection changes.
        _bomToggle.Text = (open ? "▾" : "▸") + " " + Loc.T(_selShip != null ? "BUILD ANOTHER COPY" : "BILL OF MATERIALS");
    }

    private void SetFilter(InspectFilter f)
    {
        // The stage owns the active filter. SetPressedNoSignal updates the buttons without firing
        // their Pressed callbacks, which would call SetFilter again.
        Screen.Stage.Filter = f;
        foreach (var (filter, button) in _filters)
        {
            button.SetPressedNoSignal(filter == f);
        }
    }

    /// <summary>Refresh per-filter module-type counts on the toggle buttons.</summary>
    private void UpdateFilterCounts()
    {
        foreach (var (filter, button) in _filters)
        {
            if (filter == InspectFilter.None)
            {
                continue;
            }
            var count = Screen.Stage.CountMatching(filter);
            button.Text = $"{Loc.T(filter.ToString().ToUpperInvariant())} {count}";
            // A filter with no matching modules is greyed out, except when it is the active one.
            // That way the active highlight can still be switched away from.
            button.Disabled = (count == 0) && (Screen.Stage.Filter != filter);
        }
    }

    public override void _Process(double delta)
    {
        // Module inspector: shows the clicked (else hovered) module, pinned next to
        // its hull spot. Screen-aligned to the spot's global position so it tracks
        // the orbiting camera while the card stays a steady size.
        var st = Screen.Stage;
        // The inspector card is repositioned every frame because the camera can orbit without any
        // selection change.
        PlaceModuleCard(st);
        // Hover tag.
        var hv = st.HoveredSlot;
        // The hover tag only appears while a module is pinned and the pointer rests on a different
        // slot. With nothing pinned, the inspector card itself follows the hover. SlotScreenPos
        // returning null hides the tag.
        if (this.IsVisibleInTree() && hv >= 0 && hv != st.SelectedSlot && st.SelectedSlot >= 0 && st.SlotScreenPos(hv) is Vector2 p)
        {
            _hoverTag.Visible = true;
            // SlotScreenPos is in window space; convert to canvas coords (the stage is
            // centered, so this accounts for the camera offset too).
            var c = GetViewport().GetCanvasTransform().AffineInverse() * p;
            var local = _hoverTag.GetParentControl().GetGlobalTransform().AffineInverse() * c;
            // Offsets the tag 16 px to the right and 12 px above the slot, using the tag's own
            // height so its bottom edge sits over the spot.
            _hoverTag.Position = local + new Vector2(16, -_hoverTag.Size.Y - 12);
        }
        else
        {
            _hoverTag.Visible = false;
        }
    }

    /// <summary>Pin the module card beside its selected (else hovered) hull spot.</summary>
    private void PlaceModuleCard(HangarStage st)
    {
        // A clicked slot takes precedence, and a negative index means none. When the tab is hidden
        // or the slot has no screen position, the card is hidden and left where it was.
        var sel = st.SelectedSlot >= 0 ? st.SelectedSlot : st.HoveredSlot;
        if (!this.IsVisibleInTree() || sel < 0 || st.SlotScreenPos(sel) is not Vector2 p)
        {
            _modCard.Visible = false;
            return;
        }
        _modCard.Visible = true;
        var parent = _modCard.GetParentControl();
        // Window space -> parent-local space (the stage is centered, so this
        // accounts for the orbit-camera offset).
        var local = parent.GetGlobalTransform().AffineInverse() * p;
        // Bound to the tab's actual flexible edges. A window-wide value center
        // would put a narrow card over the fleet drawer whenever the viewport,
        // not this tab, is wide.
        var minX = LeftPanel is { } left ? left.GetGlobalRect().End.X - parent.GlobalPosition.X + 8 : 0f;
        var maxX = (RightPanel is { } right ? right.GetGlobalRect().Position.X - parent.GlobalPosition.X : parent.Size.X)
            - _modCard.Size.X - 8;
        var pos = local + new Vector2(40, -_modCard.Size.Y * 0.5f);
        // Default placement is 40 px right of the slot, vertically centred on it. With the slot at
        // x 900 and maxX 742, the card would start at 940, so it flips to 900 - 40 - 250 = 610 on
        // the slot's left.
        if (pos.X > maxX)
        {
            // Not enough room on the right (right panel) — flip to the left.
            pos.X = local.X - 40 - _modCard.Size.X;
        }
        // Mathf.Max keeps the clamp range from inverting when the space between the panels is
        // narrower than the card. In that case the card pins to minX.
        pos.X = Mathf.Clamp(pos.X, minX, Mathf.Max(minX, maxX));
        // Keeps 60 px clear at the top and 90 px at the bottom, where the centred action dock
        // sits.
        pos.Y = Mathf.Clamp(pos.Y, 60, parent.Size.Y - _modCard.Size.Y - 90);
        _modCard.Position = pos;
    }

    private void ShowModule()
    {
        var st = Screen.Stage;
        // Refreshes the hover tag's text whenever a hovered slot resolves to a known module. It
        // shows the name and the HP fraction, amber if the module is damaged by more than 0.01.
        // _Process decides whether the tag is visible.
        if (st.HoveredSlot >= 0 && st.Module(st.HoveredSlot) is { } hm
            && GameData.Modules.TryGet(hm.ModuleId, out var hd))
        {
            var hhp = st.SlotHp(hm.Slot, hd);
            // Mathf.Max with 1 stops a zero-MaxHp definition from dividing by zero. For example,
            // 45 of 60 HP formats as 75 %.
            _hoverText.Text = $"{hd.Name.ToUpperInvariant()}  {hhp / Mathf.Max(hd.MaxHp, 1f):P0}";
            _hoverText.AddThemeColorOverride("font_color",
                hhp < hd.MaxHp - 0.01f ? UiTheme.Amber : UiTheme.Text);
        }
        // A clicked (pinned) module takes precedence over hover.
        var inspect = st.SelectedSlot >= 0 ? st.SelectedSlot : st.HoveredSlot;
        // Covers no slot, a slot without a placed module, and a module id missing from GameData.
        // All three reset the card to its empty prompt.
        if (inspect < 0 || st.Module(inspect) is not { } m || !GameData.Modules.TryGet(m.ModuleId, out var d))
        {
            _modCard.Tag = "inspect";
            _modName.Text = "No module selected";
            _modName.AddThemeColorOverride("font_color", UiTheme.TextDim);
            _modCat.Text = "HOVER OR CLICK A MODULE ON THE SHIP";
            _modHp.Visible = false;
            _modStats.Visible = false;
            _modCard.QueueRedraw();
            return;
        }
        var hp = st.SlotHp(inspect, d);
        // The "locked" suffix marks a pinned, clicked slot rather than a hovered one. The index is
        // zero-padded to three digits, so slot 7 shows as "slot 007".
        _modCard.Tag = st.SelectedSlot >= 0 ? $"slot {inspect:000} · locked" : $"slot {inspect:000}";
        _modName.Text = d.Name;
        _modName.AddThemeColorOverride("font_color", UiTheme.Text);
        var station = d.CrewStation != Brarato.Core.Ships.CrewStation.None ? $" · {d.CrewStation} station".ToUpperInvariant() : string.Empty;
        _modCat.Text = $"{d.Category.ToString().ToUpperInvariant()}{station} · {d.Size.X}×{d.Size.Y}×{d.Size.Z} CELLS";
        _modHp.Visible = true;
        _modHp.Value = hp / Mathf.Max(d.MaxHp, 1f);
        // Null fill leaves the meter's default colour. Amber marks any HP more than 0.01 below the
        // maximum, so tiny float error does not read as damage.
        _modHp.Fill = hp < d.MaxHp - 0.01f ? UiTheme.Amber : null;
        _modHp.Label = $"HP {hp:0}";
        _modHp.QueueRedraw();
        // Generation is shown in preference to consumption. A module with both shows only +gen,
        // and one with neither shows "0".
        var pow = d.PowerGen > 0 ? $"+{d.PowerGen:0}" : d.PowerUse > 0 ? $"-{d.PowerUse:0}" : "0";
        List<string> rows =
        [
            $"MAX HP {d.MaxHp,7:0}   ARMOR {d.Armor,5:0}",
            $"POWER  {pow,7}   MASS {d.Mass / 1000f,5:0.0}t",
            "HEAT   " + (d.HeatGen > 0 ? $"+{d.HeatGen:0}" : "0").PadLeft(7) + "   COOL " + (d.HeatDissipation > 0 ? $"-{d.HeatDissipation:0}" : "0").PadLeft(5),
        ];
        // Thrust and shield rows are added only for modules that have them, so the card's height
        // varies by module.
        if (d.Thrust > 0)
        {
            rows.Add($"THRUST {d.Thrust / 1000f,6:0}kN");
        }
        if (d.ShieldCapacity > 0)
        {
            rows.Add($"SHIELD {d.ShieldCapacity,7:0}   REGEN {d.ShieldRegen:0}/s");
        }
        _modStats.Text = string.Join("\n", rows);
        _modStats.Visible = true;
        _modCard.QueueRedraw();
    }

    public override void OnDataChanged()
    {
        // The selected ids are captured before the tables are cleared, because the JSON nodes they
        // come from are replaced by the refresh.
        var selShip = _selShip?.Str("id");
        var selBp = _selBp?.Str("id");
        HangarScreen.ClearTable(_ships);
        foreach (var s in Data.Ships)
        {
            var item = _ships.CreateItem();
            var id = s.Str("id") ?? string.Empty;
            // Each ship row shows the name plus a tier badge, green status only for "Hangar", and
            // hull as a whole percent. An id-less ship still gets "s:" metadata with an empty id.
            item.SetText(0, (s.Str("name") ?? "?") + Lobby.TierUi.Badge(s));
            var status = s.Str("status") ?? "?";
            item.SetText(1, status);
            item.SetCustomColor(1, status == "Hangar" ? UiTheme.Green : UiTheme.Amber);
            item.SetText(2, $"{HullPercent(s):P0}");
            item.SetMetadata(0, "s:" + id);
            if (id == selShip)
            {
                item.Select(0);
            }
        }
        HangarScreen.ClearTable(_bps);
        foreach (var b in Data.Blueprints)
        {
            var item = _bps.CreateItem();
            var id = b.Str("id") ?? string.Empty;
            item.SetText(0, b.Str("name") ?? "?");
            item.SetText(1, b.Str("revision") ?? "1");
            // isValid is compared as a string. Anything other than exactly "true", including a
            // missing value, shows as an invalid design.
            var valid = b.Str("isValid") == "true";
            item.SetText(2, valid ? "yes" : "NO");
            item.SetCustomColor(2, valid ? UiTheme.Green : UiTheme.Red);
            item.SetMetadata(0, "b:" + id);
            if (id == selBp)
            {
                item.Select(0);
            }
        }
        // Rebinds the fields to the fresh nodes with the same ids. A scrapped or deleted item
        // resolves to null, which lets the fallback below pick something.
        _selShip = Data.Ships.FirstOrDefault(s => s.Str("id") == selShip);
        _selBp = Data.Blueprints.FirstOrDefault(b => b.Str("id") == selBp);
        // With nothing selected, the first ship wins. Otherwise a blueprint named by --select is
        // chosen, or else the first blueprint. If both lists are empty, the selection stays empty.
        if (_selShip == null && _selBp == null && Data.Ships.Count > 0)
        {
            Select("s:" + Data.Ships[0].Str("id"), true);
        }
        else if (_selShip == null && _selBp == null && Data.Blueprints.Count > 0)
        {
            var want = Args.Get("--select");
            var pick = Data.Blueprints.FirstOrDefault(b => b.Str("name") == want) ?? Data.Blueprints[0];
            Select("b:" + pick.Str("id"), false);
            // Skin-editing screenshots: preview an inline blueprint.
            if (want == "irregular")
            {
                _override = Tests.HullSkinTests.Irregular();
                Screen.Stage.ShowShip(_override);
            }
            else if (want?.StartsWith("fixture:", System.StringComparison.Ordinal) == true
                && Tests.FleetFixtures.Load().TryGetValue(want[8..], out var lab))
            {
                // QA/visual fixture: a named fixture blueprint shown in the viewport.
                _override = lab;
                Screen.Stage.ShowShip(lab);
            }
        }
        // Buttons are refreshed even when the selection did not change, since material counts and
        // ship statuses may have.
        UpdateButtons();
    }

    public override void OnShown()
    {
        // The stage is shared with other tabs, so showing this tab reloads its own selection onto
        // it.
        ShowSelected();
    }

    /// <summary>The deploy-relevant state of one ship, without its blueprint.</summary>
    public static (string text, Color color, string? block) ShipState(JsonNode? ship) => ShipState(ship, null);

    /// <summary>The deploy-relevant state of one ship (for labels and the deploy gate).</summary>
    public static (string text, Color color, string? block) ShipState(JsonNode? ship, JsonNode? bp)
    {
        // Returns display text, a colour, and a block reason that is non-null only when deploying
        // must be refused. Checks run in order: nothing or a blueprint selected, ship away from
        // the hangar, damaged hull, empty magazines, ready. Damage and missing ammo stay
        // deployable, with null block and amber colour.
        if (ship == null)
        {
            return bp == null
                ? ("NOTHING SELECTED", UiTheme.TextDim, "Select a built ship")
                : (bp.Str("isValid") == "true" ? "BLUEPRINT / VALID" : "BLUEPRINT / INVALID",
                    bp.Str("isValid") == "true" ? UiTheme.Violet : UiTheme.Red,
                    "Blueprints cannot deploy: build the ship first");
        }
        var status = ship.Str("status") ?? "?";
        if (status != "Hangar")
        {
            return (Loc.F("DEPLOYED / {0}", status.ToUpperInvariant()), UiTheme.Amber, "Ship is not in the hangar");
        }
        var hull = HullPercent(ship);
        // 0.999 rather than 1 avoids flagging rounding noise. A ship at 99.95 % counts as fully
        // repaired.
        if (hull < 0.999f)
        {
            return (Loc.F("BUILT / HULL {0:P0} / NEEDS REPAIR", hull), UiTheme.Amber, null); // legal but worth a call-out
        }
        // Only ships whose blueprint has a weapon with an ammo item must carry ammo. Missile-free
        // or weaponless designs skip this check.
        if (NeedsAmmo(ship) && StackCount(ship.Obj("ammo")) == 0)
        {
            return ("BUILT / NO AMMO LOADED", UiTheme.Amber, null);
        }
        return ("READY FOR DEPLOYMENT", UiTheme.Green, null);
    }

    private static bool NeedsAmmo(JsonNode ship)
    {
        var bp = ShipBlueprint(ship);
        // True when any module resolves to a weapon definition with an ammo item id. Unknown
        // modules or weapons count as not needing ammo, as does an unreadable blueprint.
        return bp != null && bp.Modules.Any(m =>
            GameData.Modules.TryGet(m.ModuleId, out var d)
            && d.WeaponId != null
            && GameData.Content.Weapons.TryGetValue(d.WeaponId, out var w)
            && w.AmmoItemId != null);
    }

    // -- Hull bars from server data ------------------------------------------

    /// <summary>0..1 of total maximum hull point.</summary>
    public static float HullPercent(JsonNode ship)
    {
        // Without a moduleHp object or a readable blueprint, the ship is reported fully intact
        // (1).
        if (ship.Obj("moduleHp") is not JsonObject hp || ShipBlueprint(ship) is not { } bp)
        {
            return 1f;
        }
        var have = 0f;
        var max = 0f;
        foreach (var m in bp.Modules)
        {
            if (GameData.Modules.TryGet(m.ModuleId, out var d))
            {
                max += d.MaxHp;
                // Slots with no moduleHp entry count at full HP. For example, modules of max 100
                // and 50 with moduleHp {"0": 40} give (40 + 50) / 150 = 0.6, and modules missing
                // from GameData are left out of both sums.
                have += hp.TryGetPropertyValue(m.Slot.ToString(), out var v) && v != null ? (float)v.GetValue<double>() : d.MaxHp;
            }
        }
        // Returns 1 when no known modules contribute any max HP, so it never divides by zero.
        return max > 0 ? have / max : 1f;
    }

    public static Blueprint? ShipBlueprint(JsonNode? shipOrBp)
    {
        // Accepts either a ship or a blueprint node, since both carry a nested "blueprint" object.
        // Anything without one yields null.
        if (shipOrBp?.Obj("blueprint") is not JsonObject bp)
        {
            return null;
        }
        try
        {
            // Deserializes a deep copy, so whatever the serializer does with the node cannot touch
            // the cached Data tree. A parse exception is logged and turned into null, which
            // callers treat as "unreadable".
            return BlueprintSerializer.FromNode((JsonObject)bp.DeepClone());
        }
        catch (System.Exception e)
        {
            Log.Warn("hangar", "bad blueprint json: " + e.Message);
            return null;
        }
    }

    // -- Selection ------------------------------------------------------------

    private void Select(string? meta, bool ship)
    {
        if (meta == null)
        {
            return;
        }
        // Strips the "s:" or "b:" prefix written in OnDataChanged.
        var id = meta[2..];
        if (ship)
        {
            // Selecting a ship clears the blueprint selection and its table highlight, and the
            // else branch does the reverse. This keeps at most one side selected.
            _selShip = Data.Ships.FirstOrDefault(s => s.Str("id") == id);
            _selBp = null;
            _bps.DeselectAll();
        }
        else
        {
            _selBp = Data.Blueprints.FirstOrDefault(s => s.Str("id") == id);
            _selShip = null;
            _ships.DeselectAll();
        }
        ShowSelected();
        UpdateButtons();
    }

    /// <summary>Render the currently selected ship / blueprint in the viewport.</summary>
    private void ShowSelected()
    {
        var item = _selShip ?? _selBp;
        var bp = ShipBlueprint(item);
        // Only the visible tab owns the shared stage; when hidden, the shipbuilder
        // drives it (both call ShowShip on selection-change) and two managers on one
        // stage would re-apply each other's state.
        // Otherwise hidden tabs reset the shared viewport to their last selection
        // on every data refresh, stomping whatever the visible tab had loaded.
        if (this.IsVisibleInTree() || !Screen.Stage.BuilderMode)
        {
            // _override, a fixture blueprint, is shown in place of the selection once set.
            Screen.Stage.ShowShip(_override ?? bp);
        }
        // Per-slot HP is passed only for a built ship. A blueprint gets null, so the stage shows
        // it undamaged.
        Screen.Stage.SetModuleHp(_selShip == null ? null : ModuleHp(_selShip));
        // Screenshot hooks: seed the inspector from command-line args.
        if (Args.Get("--inspect-filter") is { } f && System.Enum.TryParse<InspectFilter>(f, true, out var flt))
        {
            SetFilter(flt);
        }
        if (Args.Get("--inspect-slot") is { } s && int.TryParse(s, out var slot))
        {
            Screen.Stage.Select(slot);
        }
        if (Args.Has("--bom-open"))
        {
            SetBomOpen(true);
        }
        // Filter counts and the inspector are refreshed after ShowShip, so they reflect the
        // modules now on the stage.
        UpdateFilterCounts();
        ShowModule();
        // QueueFree removes the old rows and chips at the end of the frame. The fresh ones added
        // below sit beside them until then.
        foreach (var c in _bom.GetChildren())
        {
            c.QueueFree();
        }
        foreach (var c in _chips.GetChildren().Concat(_bomChips.GetChildren()))
        {
            c.QueueFree();
        }
        // With nothing readable selected, only the text fields reset; the gauges and state chip
        // keep their previous values.
        if (item == null || bp == null)
        {
            _name.Text = "No ship selected";
            _sub.Text = "SELECT A SHIP OR BLUEPRINT IN THE FLEET DRAWER";
            _load.Text = string.Empty;
            _hull.Visible = false;
            return;
        }
        var stats = Brarato.Core.Ships.ShipValidator.Validate(bp, GameData.Modules).Stats;
        _rMass.Set(stats.Mass / 1000f);
        _rAccel.Set(stats.MaxAcceleration(Brarato.Core.Ships.Direction.Forward));
        // Percent of supply in use. For example, use 60 against gen 40 gives 150 %, past the 100
        // warning. A ship generating nothing shows 0 rather than dividing by zero.
        _rPower.Set(stats.PowerGen > 0 ? 100f * stats.PowerUse / stats.PowerGen : 0f);
        _rHeat.Set(stats.HeatDissipation > 0 ? 100f * stats.HeatGen / stats.HeatDissipation : 0f);
        _name.Text = item.Str("name") ?? "?";
        var (stateText, stateColor, _) = ShipState(_selShip, _selBp);
        _stateLabel.Text = stateText;
        _stateLabel.AddThemeColorOverride("font_color", stateColor.Lightened(0.25f));
        { var sc = stateColor; sc.A = 0.16f; _state.AddThemeStyleboxOverride("panel", UiTheme.Box(sc, stateColor, radius: 8)); }
        _state.Visible = true;
        _card.Tag = _selShip != null ? "ship // hangar" : "blueprint // design";
        _chips.AddChild(Lobby.TierUi.Chip(item));
        _card.QueueRedraw();
        _sub.Text = _selShip != null
            ? Loc.F("{0} · {1} MODULES", bp.Name.ToUpperInvariant(), bp.Modules.Count)
            : Loc.F("REV {0} · {1} MODULES · NOT BUILT", item.Str("revision") ?? "1", bp.Modules.Count);
        if (_selShip != null)
        {
            var status = _selShip.Str("status") ?? "?";
            var hull = HullPercent(_selShip);
            _chips.AddChild(UiTheme.Chip("status", status.ToUpperInvariant(), status == "Hangar" ? UiTheme.Green : UiTheme.Amber));
            _chips.AddChild(UiTheme.Chip("hull", $"{hull:P0}", hull < 0.999f ? UiTheme.Amber : UiTheme.Cyan));
            _hull.Visible = true;
            _hull.Value = hull;
            _hull.Fill = hull < 0.999f ? UiTheme.Amber : null;
            _hull.QueueRedraw();
            _load.Text = "AMMO  " + Dict(_selShip.Obj("ammo")) + "\nCARGO " + Dict(_selShip.Obj("cargo"));
        }
        else
        {
            // Reaching this branch means _selShip is null and item is not, so the selection must
            // be the blueprint.
            var valid = _selBp!.Str("isValid") == "true";
            _chips.AddChild(UiTheme.Chip("design", valid ? "VALID" : "INVALID", valid ? UiTheme.Green : UiTheme.Red));
            _hull.Visible = false;
            _load.Text = string.Empty;
        }
        _chips.AddChild(UiTheme.Chip("hp", $"{stats.TotalMaxHp:0}", UiTheme.Cyan));
        _chips.AddChild(UiTheme.Chip("cargo", $"{stats.CargoCapacity:0}m³", UiTheme.Cyan));
        var parts = stats.BillOfMaterials.Values.Sum();
        // Counts item types whose inventory is below the need, not the number of missing pieces.
        // Needing 4 of one part with 1 in stock counts as 1.
        var missing = stats.BillOfMaterials.Count(kv => Data.Count(kv.Key) < kv.Value);
        _bomChips.AddChild(UiTheme.Chip("parts", parts.ToString(), UiTheme.Cyan));
        _bomChips.AddChild(UiTheme.Chip("types", stats.BillOfMaterials.Count.ToString(), UiTheme.Violet));
        if (_selShip != null)
        {
            _bomChips.AddChild(UiTheme.Chip("another copy", missing > 0 ? Loc.F("{0} to source", missing) : "in stock", UiTheme.TextDim));
            // For an existing ship, the parts list is folded away because it only describes
            // building another copy.
            SetBomOpen(false);
        }
        else
        {
            _bomChips.AddChild(missing > 0 ? UiTheme.Chip("missing", missing.ToString(), UiTheme.Red) : UiTheme.Chip("stock", "READY", UiTheme.Green));
        }
        _bomToggle.Text = (_bomBody.Visible ? "▾" : "▸") + " " + Loc.T(_selShip != null ? "BUILD ANOTHER COPY" : "BILL OF MATERIALS");
        _bomToggle.AddThemeColorOverride("font_color", _selShip != null ? UiTheme.TextDim : UiTheme.Cyan);
        // Sorts shortfalls first (false orders before true), then alphabetically by display name
        // within each group.
        foreach (var (id, need) in stats.BillOfMaterials.OrderBy(kv => Data.Count(kv.Key) >= kv.Value).ThenBy(kv => HangarData.ItemName(kv.Key)))
        {
            _bom.AddChild(new BomRow { Item = HangarData.ItemName(id), Have = Data.Count(id), Need = need, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        }
    }

    /// <summary>
    /// Converts the moduleHp object into a map from slot number to HP. Non-numeric keys and null
    /// values are skipped; with no moduleHp object it returns null.
    /// </summary>
    private static Dictionary<int, float>? ModuleHp(JsonNode ship)
    {
        if (ship.Obj("moduleHp") is not JsonObject hp)
        {
            return null;
        }
        var outMap = new Dictionary<int, float>();
        foreach (var (key, node) in hp)
        {
            if (int.TryParse(key, out var slot) && node != null)
            {
                outMap[slot] = (float)node.GetValue<double>();
            }
        }
        return outMap;
    }

    /// <summary>A cargo/ammo item array or object → [(item, count)].</summary>
    private static List<(string Item, long Count)> Stacks(JsonNode? d)
    {
        // The server sends stacks either as an {item: count} object or as an array of {itemId,
        // count}. Both become (item, count) pairs with counts truncated to whole numbers, and any
        // other shape gives an empty list.
        return d switch
        {
            JsonObject o => o.Select(kv => (kv.Key, (long)(kv.Value?.GetValue<double>() ?? 0))).ToList(),
            JsonArray a => a.Select(x => (x.Str("itemId") ?? "?", (long)x.Num("count"))).ToList(),
            _ => [],
        };
    }

    private static long StackCount(JsonNode? d) => Stacks(d).Sum(s => s.Count);

    private static string Dict(JsonNode? d)
    {
        var stacks = Stacks(d);
        return stacks is { Count: > 0 } ? string.Join(", ", stacks.Select(x => $"{HangarData.ItemName(x.Item)} ×{x.Count}")) : "empty";
    }

    private (bool, string) CanBuild()
    {
        // Checks run in order: a blueprint selected, marked valid, parseable, and fully stocked.
        // The first failure's reason becomes the build button's tooltip.
        if (_selBp == null)
        {
            return (false, "Select a blueprint");
        }
        if (_selBp.Str("isValid") != "true")
        {
            return (false, "Blueprint is not valid (open it in the shipbuilder)");
        }
        if (ShipBlueprint(_selBp) is not { } bp)
        {
            return (false, "Blueprint unreadable");
        }
        var bom = Brarato.Core.Ships.ShipValidator.Validate(bp, GameData.Modules).Stats.BillOfMaterials;
        // Each shortfall is listed as "Name (have/need)". UpdateButtons relies on the "Missing
        // materials" prefix to swap this long text for a parts count in the dock.
        var missing = bom.Where(kv => Data.Count(kv.Key) < kv.Value).Select(kv => $"{HangarData.ItemName(kv.Key)} ({Data.Count(kv.Key)}/{kv.Value})").ToList();
        return missing.Count == 0 ? (true, string.Empty) : (false, "Missing materials: " + string.Join(", ", missing));
    }

    private void UpdateButtons()
    {
        var (canBuild, why) = CanBuild();
        UiTheme.SetEnabled(_build, canBuild, why);
        // Deploy gating reuses ShipState, so the button and the state badge cannot disagree.
        var deploy = ShipState(_selShip, _selBp).block;
        UiTheme.SetEnabled(_deploy, deploy == null, deploy ?? string.Empty);
        if (deploy == null)
        {
            _deploy.TooltipText = "Party & deploy: queue this ship for a raid";
        }
        var hangar = _selShip != null && _selShip.Str("status") == "Hangar";
        var gate = _selShip == null ? "Select a ship" : !hangar ? "Ship is not in the hangar" : string.Empty;
        // && only evaluates HullPercent when the gate is empty, which implies _selShip is
        // non-null. A hangar ship at full hull shows "Ship is fully repaired" as the reason.
        UiTheme.SetEnabled(_repair, gate.Length == 0 && HullPercent(_selShip!) < 0.999f, gate.Length > 0 ? gate : "Ship is fully repaired");
        UiTheme.SetEnabled(_loadout, gate.Length == 0, gate);
        UiTheme.SetEnabled(_scrap, gate.Length == 0, gate);
        // Load ammo and Scrap share one gate, so their reason appears once under the fleet table.
        _shipWhy.Text = gate.Length > 0 ? Loc.T("LOAD AMMO / SCRAP: ") + Loc.T(gate).ToUpper() : string.Empty;
        _shipWhy.Visible = gate.Length > 0;
        var repairWhy = _repair.Disabled ? Loc.F("REPAIR: {0}", Loc.T(_repair.TooltipText)) : string.Empty;
        var buildWhy = _build.Disabled ? _build.TooltipText : string.Empty;
        var bpP = ShipBlueprint(_selBp);
        // Validates the blueprint a second time to count missing types, which drives the singular
        // or plural message below.
        var missingCount = bpP != null
            ? Brarato.Core.Ships.ShipValidator.Validate(bpP, GameData.Modules).Stats.BillOfMaterials.Count(kv => Data.Count(kv.Key) < kv.Value)
            : 0;
        var buildShort = buildWhy.Length > 0
            ? buildWhy.StartsWith("Missing materials", System.StringComparison.Ordinal)
                ? Loc.F(missingCount == 1 ? "BUILD: {0} part missing — see bill of materials" : "BUILD: {0} parts missing — see bill of materials", missingCount)
                : Loc.F("BUILD: {0}", Loc.T(buildWhy))
            : string.Empty;
        // Joins the build, repair and deploy reasons into one upper-cased line, leaving out any
        // that are empty. Repair and deploy reasons come from the tooltips that SetEnabled just
        // wrote.
        _dockWhy.Text = string.Join("   ·   ", new[] { buildShort, repairWhy, _deploy.Disabled ? Loc.F("DEPLOY: {0}", Loc.T(_deploy.TooltipText)) : string.Empty }.Where(s => s.Length > 0)).ToUpper();
        // Hover carries both reasons (screenshots show one line; the detail lives here).
        _dockWhy.TooltipText = string.Join("\n", new[] { buildWhy.Length > 0 ? "Build: " + buildWhy : "", repairWhy }.Where(s => s.Length > 0));
        _dockWhy.Visible = _dockWhy.Text.Length > 0;
        _noShips.Visible = Data.Ships.Count == 0;
        _ships.Visible = Data.Ships.Count > 0;
        UpdateRail();
        UiTheme.SetEnabled(_edit, _selBp != null, "Select a blueprint");
        UiTheme.SetEnabled(_delBp, _selBp != null, "Select a blueprint");
        _shipsTag.Text = Loc.F("{0:00} units", Data.Ships.Count);
        _bpsTag.Text = Loc.F("{0:00} designs", Data.Blueprints.Count);
    }

    // -- Ship + build actions -------------------------------------------------

    private async Task Repair()
    {
        var id = _selShip?.Str("id");
        await Busy(_repair, async () =>
        {
            if ((await App.Api.Post($"api/ships/{id}/repair")).Ok)
            {
                UiToast.Show("Ship repaired.", UiTheme.Green);
                await Data.Refresh();
            }
        });
    }

    private async Task Loadout()
    {
        var id = _selShip?.Str("id");
        await Busy(_loadout, async () =>
        {
            var r = await App.Api.Get($"api/inventory?location=ship:{id}");
            if (!r.Ok)
            {
                return;
            }

            // Rounds still missing per ammo type: magazine capacity minus what is loaded.
            var need = r.Data.Obj("loadout").Arr("groups")
                .Where(g => g.Str("ammoItemId") != null)
                .GroupBy(g => g.Str("ammoItemId"))
                .Select(g => (Item: g.Key, Count: (int)Math.Max(0, g.Sum(x => x.Num("capacity")) - g.First().Num("loaded"))))
                .Where(x => x.Count > 0)
                .ToList();
            var loaded = new List<string>();
            var missing = new List<string>();
            foreach (var (item, count) in need)
            {
                // Transfers at most what the stash holds. With 70 needed and 40 owned, 40 move,
                // and a type with none in stock is reported as missing.
                var n = Math.Min(count, Data.Inventory.GetValueOrDefault(item));
                if (n <= 0)
                {
                    missing.Add(HangarData.ItemName(item));
                }
                else if ((await App.Api.Post("api/inventory/transfer", new JsonObject
                {
                    ["from"] = "stash",
                    ["to"] = $"ship:{id}:loadout",
                    ["itemId"] = item,
                    ["quantity"] = n,
                })).Ok)
                {
                    loaded.Add($"{n}× {HangarData.ItemName(item)}");
                }
            }
            // Transfers that fail are neither listed as loaded nor as missing. If every transfer
            // fails, the toast falls back to the missing-list message.
            if (loaded.Count > 0)
            {
                UiToast.Show("Ammunition loaded: " + string.Join(", ", loaded), UiTheme.Green);
                await Data.Refresh();
            }
            else
            {
                // An empty need list means all magazines are full.
                UiToast.Show(need.Count == 0 ? "Magazines are already full." : "No " + string.Join(", ", missing) + " in the inventory (craft or buy some).", UiTheme.Amber);
            }
        });
    }

    private void ConfirmScrap()
    {
        var id = _selShip?.Str("id");
        Confirm(Loc.F("Scrap '{0}'?", _selShip?.Str("name") ?? "?"), Loc.T("Modules are partially refunded. This cannot be undone."), "Scrap", true, async () =>
        {
            if ((await App.Api.Delete($"api/ships/{id}")).Ok)
            {
                UiToast.Show("Ship scrapped.", UiTheme.Amber);
                // Clearing the selection before refreshing lets OnDataChanged fall back to the
                // first remaining ship.
                _selShip = null;
                await Data.Refresh();
            }
        });
    }

    private void ConfirmDeleteBp()
    {
        var id = _selBp?.Str("id");
        Confirm(Loc.F("Delete blueprint '{0}'?", _selBp?.Str("name") ?? "?"), Loc.T("Built ships are not affected."), "Delete", true, async () =>
        {
            if ((await App.Api.Delete($"api/blueprints/{id}")).Ok)
            {
                _selBp = null;
                await Data.Refresh();
            }
        });
    }

    private async Task Build()
    {
        var id = _selBp?.Str("id");
        // Uses the trimmed typed name when there is one, else the blueprint's name, else "Ship".
        // The name box is cleared only after a successful build.
        var name = _shipName.Text.Trim().Length > 0 ? _shipName.Text.Trim() : _selBp?.Str("name") ?? "Ship";
        await Busy(_build, async () =>
        {
            if ((await App.Api.Post("api/ships", new JsonObject { ["blueprintId"] = id, ["name"] = name })).Ok)
            {
                UiToast.Show("Ship '" + name + "' built.", UiTheme.Green);
                _shipName.Text = string.Empty;
                await Data.Refresh();
            }
        });
    }

    /// <summary>A modal yes/no prompt.</summary>
    public void Confirm(string title, string message, string yesText, bool danger, Func<Task> onYes)
    {
        // Wraps onYes in a parameterless callback for UiDialog. The danger flag is passed through
        // for the scrap and delete prompts.
        UiDialog.Confirm(this, title, message, yesText, () => onYes(), danger: danger);
    }
}
