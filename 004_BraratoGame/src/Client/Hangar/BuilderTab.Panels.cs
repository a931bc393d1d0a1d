/*
 * Builds the Godot control trees for the hangar ship builder: a collapsible design panel on the
 * right edge, a toolbar centred at the top, a view bar centred at the bottom, and palette helpers
 * for module thumbnails, the category strip and favourites. The build methods attach everything
 * under _ui and store the widgets in fields that the rest of the class later fills or reads.
 * Widget handlers call into the rest of the class; handlers that alter the blueprint follow the
 * pattern Push(), mutate _bp, then Changed().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core;
using Brarato.Core.Items;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab : HangarTab
{
    // ------------- design panel (right edge: name / BOM / stats / profile) -------------
    private void BuildDesignPanel()
    {
        // The strip ignores the mouse itself, so its empty area lets clicks pass to whatever is
        // underneath, while its children still receive input.
        var right = UiTheme.HBox(4);                                // collapsible right edge
        right.MouseFilter = Control.MouseFilterEnum.Ignore;
        // Anchored to the right edge at full height; the -360 offset with Begin growth makes it
        // extend leftwards, leaving room for the 332 px scroll area plus the toggle and the 4 px
        // separation.
        right.AnchorLeft = right.AnchorRight = 1; right.AnchorBottom = 1;
        right.OffsetLeft = -360; right.GrowHorizontal = Control.GrowDirection.Begin;
        // End alignment keeps the visible children packed against the screen edge.
        right.Alignment = BoxContainer.AlignmentMode.End;
        _ui.AddChild(right);
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.ShowNever, CustomMinimumSize = new Vector2(332, 0) };
        var panel = UiTheme.VBox(8); panel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; panel.CustomMinimumSize = new Vector2(300, 0);
        var card = (FramePanel)UiTheme.PanelBox(panel); card.Name = "Design"; card.Tag = "builder // details"; card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        scroll.AddChild(card);
        // The toggle is added before the scroll, so it sits to the left of the drawer it controls.
        right.AddChild(HangarScreen.DrawerToggle(scroll, true, "builder_details_open", false));
        right.AddChild(scroll);
        RightPanel = right;

        // --- Vessel ---
        _name = new LineEdit { Text = _bp.Name, MaxLength = 40 };
        _name.AddThemeFontOverride("font", UiTheme.Title); _name.AddThemeFontSizeOverride("font_size", 17);
        // Each keystroke writes the name straight into _bp and refreshes the buttons, without Push
        // or Changed.
        _name.TextChanged += t => { _bp.Name = t; UpdateButtons(); };
        panel.AddChild(_name);
        var row = UiTheme.HBox(4);
        // Push runs before _bp is replaced. Clearing _bpId detaches the fresh design from any
        // saved blueprint id, and the name field is then synced to the new blueprint's name.
        var newB = UiTheme.SmallButton("New", () => { Push(); _bp = NewBlueprint(); DetectMirror(true); _bpId = null; _name.Text = _bp.Name; Changed(); },
                "Start an empty design");
        // The flag distinguishes Save, which passes false, from "Save as new", which passes true.
        _save = UiTheme.SmallButton("Save", () => Save(false), "Ctrl+S");
        _saveAs = UiTheme.SmallButton("Save as new", () => Save(true));
        foreach (var b in new[] { newB, _save, _saveAs }) { b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; row.AddChild(b); }
        panel.AddChild(row);
        // Presets: load a bundled blueprint or one of your saved ones.
        row = UiTheme.HBox(4);
        // Clipping is on and fitting to the longest item is off, so long template names cannot
        // widen the panel.
        _templates = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, ClipText = true, FitToLongestItem = false }; _templates.AddThemeFontSizeOverride("font_size", 13);
        row.AddChild(_templates);
        row.AddChild(UiTheme.SmallButton("Load", LoadTemplate, "Load the selected starter template or saved blueprint"));
        row.AddChild(CommunityButton());
        panel.AddChild(row);
        {
            row = UiTheme.HBox(6);
            var hsl = UiTheme.Data("HULL STYLE", 11, UiTheme.TextDim); hsl.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; row.AddChild(hsl);
            _hullStyle = new OptionButton { Name = "HullStyle", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                TooltipText = "Cosmetic hull shaping (saved with the blueprint): None = raw module boxes, Subtle = light bevels, Full = shaped bow and fairings" };
            _hullStyle.AddThemeFontSizeOverride("font_size", 13);
            // The item index is cast straight to HullShaping, so this order must match the enum's
            // numeric values. For example, picking "Subtle" gives i = 1, which becomes
            // (HullShaping)1.
            foreach (var s in new[] { "None", "Subtle", "Full" }) _hullStyle.AddItem(s);
            _hullStyle.ItemSelected += i => {
                // An early return when the chosen style is already set avoids a Push and a Changed
                // call when nothing actually changes.
                if ((int)_bp.HullShaping == (int)i) return;
                Push(); _bp.HullShaping = (HullShaping)(int)i; Changed();
            };
            row.AddChild(_hullStyle);
            panel.AddChild(row);
        }

        // Vessel geometry sliders.
        BuildHullSliders(panel);
        BuildPaintSection(panel);

        // --- Performance: the validation verdict, then the flight numbers. ---
        row = UiTheme.HBox(6);
        _validateB = UiTheme.ActionButton("VALIDATE", UiTheme.Violet, Validate, "Re-check the design and open the checklist");
        _buildB = UiTheme.ActionButton("BUILD", UiTheme.Cyan, () => BuildShip(), "Save and build this ship from your inventory");
        foreach (var b in new[] { _validateB, _buildB })
        { b.CustomMinimumSize = new Vector2(0, 38); b.AddThemeFontSizeOverride("font_size", 14); b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; row.AddChild(b); }
        panel.AddChild(row);
        // The label starts empty and is filled elsewhere. The 200 px minimum width gives word
        // wrapping a width to break against inside the container.
        _buildWhy = UiTheme.Data(string.Empty, 11, UiTheme.Amber);
        _buildWhy.Name = "BuildWhy"; _buildWhy.AutowrapMode = TextServer.AutowrapMode.WordSmart; _buildWhy.CustomMinimumSize = new Vector2(200, 0); panel.AddChild(_buildWhy);

        panel.AddChild(UiTheme.SectionHeader("Essentials", "live stats"));
        var stats = UiTheme.HBox(0);
        // The gauge scales are fixed: mass up to 200 t, acceleration up to 60 m/s², and power and
        // heat as percentages up to 150.
        _rMass = new RingGauge { Label = "mass", Unit = "t", Max = 200, Format = "0.0", CustomMinimumSize = new Vector2(70, 78), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _rAccel = new RingGauge { Label = "accel", Unit = "m/s²", Max = 60, Format = "0.0", Segmented = true, CustomMinimumSize = new Vector2(70, 78), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // WarnAbove = 100 means a load beyond full capacity, up to 150 %, is still drawn but falls
        // past the warning threshold.
        _rPower = new RingGauge { Label = "power", Unit = "%", Max = 150, WarnAbove = 100, CustomMinimumSize = new Vector2(70, 78), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _rHeat = new RingGauge { Label = "heat", Unit = "%", Max = 150, WarnAbove = 100, CustomMinimumSize = new Vector2(70, 78), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        foreach (var g in new[] { _rMass, _rAccel, _rPower, _rHeat }) stats.AddChild(g);
        panel.AddChild(stats);
        BuildSilhouetteRow(panel);
        _chips = new HFlowContainer();
        _chips.AddThemeConstantOverride("h_separation", 4); _chips.AddThemeConstantOverride("v_separation", 4);
        panel.AddChild(_chips);
        _accel = UiTheme.Data(string.Empty, 11, UiTheme.TextDim); _accel.AutowrapMode = TextServer.AutowrapMode.WordSmart; _accel.CustomMinimumSize = new Vector2(200, 0); panel.AddChild(_accel);

        BuildTierSection(panel);

        // Section returns the card, its body and its header. The header and body are kept so that
        // other code can update the validation area.
        var (vCard, vBody, vHead) = Widgets.Section("Validation", "checklist", "builder_sec_validation", defaultExpanded: true);
        _validationHead = vHead; _validationBody = vBody;
        // The "Tag" label is searched recursively inside the card. If it is not found, a detached
        // Label is used instead, so _issuesTag is never null, but text written to it then shows
        // nowhere.
        _issuesTag = vCard.FindChild("Tag", true, false) as Label ?? new Label();
        _issues = new ItemList { CustomMinimumSize = new Vector2(0, 130), AutoHeight = true, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis, MaxTextLines = 3 };
        _issues.AddThemeFontSizeOverride("font_size", 13);
        // Selecting a row passes its index to ShowIssue.
        _issues.ItemSelected += i => ShowIssue((int)i);
        // Offered only when the scan finds invalid connections; removes them in one undo step.
        _fixFacesB = UiTheme.SmallButton("Remove invalid connections", RemoveInvalidConnections,
            "Removes every wall / door / connected setting that is no longer between two walkable rooms (one undo step).");
        // The button starts hidden and is added above the issue list.
        _fixFacesB.Name = "FixFaces"; _fixFacesB.Visible = false;
        _validationBody.AddChild(_fixFacesB);
        _validationBody.AddChild(_issues);
        panel.AddChild(vCard);

        // The header is discarded; only the body is used, and it receives the BOM list and the
        // craft button.
        var (bomCard, bomBody, _bomHead) = Widgets.Section("Materials", "have · need", "builder_sec_bom", defaultExpanded: true);
        _bomList = UiTheme.VBox(2); bomBody.AddChild(_bomList);
        _craftB = UiTheme.SmallButton("Craft missing ▸", CraftMissing, "Open the crafting tab filtered to the first missing part");
        bomBody.AddChild(_craftB);
        panel.AddChild(bomCard);

        var (engCard, engBody, _engHead) = Widgets.Section("Engineering", "detail", "builder_sec_eng", defaultExpanded: false);
        _profile = new PolygonChart { CustomMinimumSize = new Vector2(0, 140) };
        engBody.AddChild(_profile);
        _eng = UiTheme.Data(string.Empty, 11); _eng.AutowrapMode = TextServer.AutowrapMode.WordSmart; engBody.AddChild(_eng);
        panel.AddChild(engCard);
    }


    // ------------- toolbar -------------
    private static ToolButton Tool(string text, string glyph, string key, string tip, Action a, bool toggle = false)
    {
        // The tooltip is "text — key", then a newline and the tip. With an empty key, as for Raw
        // blocks, it is just the text, a newline and the tip.
        var b = new ToolButton { Text = text, Glyph = glyph, Hotkey = key };
        // The action is wired to Pressed even for toggle buttons. Symmetry and Raw blocks
        // therefore pass an empty action and react through Toggled instead.
        b.TooltipText = text + (key.Length > 0 ? " — " + key : string.Empty) + "\n" + tip; b.ToggleMode = toggle; b.Pressed += a;
        return b;
    }
    /// <summary>
    /// A 1 px by 30 px divider at 30 % border alpha that ignores the mouse. A fresh one is created
    /// on every call, because a Godot node can have only one parent.
    /// </summary>
    private static Control Sep() { var s = new ColorRect { Color = UiTheme.Border with { A = 0.3f }, CustomMinimumSize = new Vector2(1, 30), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore }; return s; }

    private void BuildToolbar()
    {
        var bar = new PanelContainer { Name = "Toolbar" };
        bar.AddThemeStyleboxOverride("panel", UiTheme.Box(UiTheme.Bg with { A = 0.82f }, UiTheme.Border with { A = 0.35f }, 1, 0, 4));
        // Both anchors sit at 0.5 and growth is Both, so the bar stays centred horizontally at the
        // top.
        bar.AnchorLeft = bar.AnchorRight = 0.5f; bar.GrowHorizontal = Control.GrowDirection.Both;   // centered top edge
        _ui.AddChild(bar);
        var box = UiTheme.HBox(1); bar.AddChild(box);
        _selectB = Tool("Select", "⬚", "Esc", "Select mode: click modules, Shift = add", () => SetTool(null), true);
        // Place re-arms _lastTool, or else the first entry of _recent, or else its default when
        // _recent is empty.
        _placeB  = Tool("Place", "✚", "B", "Place the last module again (pick one in the palette)", () => SetTool(_lastTool ?? _recent.FirstOrDefault()), true);
        _delB    = Tool("Delete", "✖", "Del", "Delete the selection", DeleteSelection);
        // Each rotation passes a unit Int3 naming the axis: (0,1,0) for Y, (1,0,0) for X, and
        // (0,0,1) for Z.
        var rotY = Tool("Rot Y", "⟳", "R", "Rotate 90° around Y (yaw). Weapons / sensors auto-align their base to the hovered surface; R then spins them around that surface", () => Rotate(new Int3(0, 1, 0)));
        var rotX = Tool("Rot X", "⤾", "T", "Rotate 90° around X (pitch)", () => Rotate(new Int3(1, 0, 0)));
        var rotZ = Tool("Rot Z", "⤿", "Y", "Rotate 90° around Z (roll)", () => Rotate(new Int3(0, 0, 1)));
        rotZ.Name = "RotZ";
        // MirrorSelection takes an axis index: 0 for X, 1 for Y and 2 for Z.
        var flipX = Tool("Flip X", "⇋", "Alt+X", "Mirror the selection (or the whole design) across X", () => MirrorSelection(0));
        var flupY = Tool("Flip Y", "⇵", "Alt+Y", "Mirror the selection (or the whole design) across Y", () => MirrorSelection(1));
        var flupZ = Tool("Flip Z", "⇅", "Alt+Z", "Mirror the selection (or the whole design) across Z", () => MirrorSelection(2));
        _mirrorB = Tool("Symmetry", "⫼", "X", "Symmetry (on by default): placing, drag-painting and deleting are mirrored across the centre plane x = c (auto: the cockpit / bridge centre, whole or half cell; shown as the blue grid line)", () => { }, true);
        // The initial state is set before Toggled is connected, so starting up does not trigger
        // RebuildGhost.
        _mirrorB.ButtonPressed = _mirror;
        _mirrorB.Toggled += on => { _mirror = on; RebuildGhost(); };
        _copyB   = Tool("Copy", "⧉", "^C", "Copy the selection", Copy);
        _pasteB  = Tool("Paste", "⎘", "^V", "Paste (then click to place)", Paste);
        _undoB   = Tool("Undo", "↶", "^Z", "Undo", Undo);
        _redoB   = Tool("Redo", "↷", "^Y", "Redo", Redo);
        // Test walk: first person through the current design; Esc returns.
        var walk = Tool("Test walk", "▶", "G", "Walk through the design in first person (raid movement, client only); Esc returns", () => EnterTestWalk());
        walk.Name = "TestWalk";
        var gridSep = Sep();
        var modes = ModeButton();
        // The array order is the left-to-right layout of the bar. Sep() is called per slot, while
        // gridSep is kept in a variable so it can also be registered below.
        var set1 = new Control[] { modes, Sep(), _selectB, _placeB, Sep(), _delB, Sep(), rotY, rotZ, rotX, Sep(), flipX, flupY, flupZ, _mirrorB, Sep(), HullBrushButton(), ShapeBar(), DetailsButton(), DetailBar(), RoomsButton(), gridSep, _copyB, _pasteB, Sep(), _undoB, _redoB, Sep(), walk, TestFlyButton() };
        // This runs after set1 has called HullBrushButton(), DetailsButton() and RoomsButton(),
        // and only then are _hullBrushB, _detailB and _roomsB read.
        RegisterAdvanced(new Control[] { rotX, flipX, flupY, flupZ, _hullBrushB, _detailB, _roomsB, gridSep });
        foreach (var c in set1) box.AddChild(c);
    }

    private void BuildViewBar()
    {
        var bar = new PanelContainer { Name = "ViewBar" };
        bar.AddThemeStyleboxOverride("panel", UiTheme.Box(UiTheme.Bg with { A = 0.82f }, UiTheme.Border with { A = 0.35f }, 1, 0, 4));
        // Anchored to the bottom centre; Begin vertical growth makes the bar extend upwards from
        // the bottom edge.
        bar.AnchorLeft = bar.AnchorRight = 0.5f; bar.AnchorTop = bar.AnchorBottom = 1; bar.GrowHorizontal = Control.GrowDirection.Both; bar.GrowVertical = Control.GrowDirection.Begin;
        _ui.AddChild(bar);
        var box = UiTheme.HBox(1); bar.AddChild(box);
        // View receives two angles in radians. Front uses π and Side uses π/2, while Top and Iso
        // share -2.35 and differ only in the second value (-1.45 against -0.45).
        box.AddChild(Tool("Front", "◫", "1", "Front view", () => View(Mathf.Pi, -0.05f), false));
        box.AddChild(Tool("Side", "◧", "2", "Side view", () => View(Mathf.Pi / 2, -0.05f), false));
        box.AddChild(Tool("Top", "⊡", "3", "Top view", () => View(-2.35f, -1.45f), false));
        box.AddChild(Tool("Iso", "◈", "4", "Three-quarter view", () => View(-2.35f, -0.45f), false));
        // The bounds are computed from the current blueprint and module data on each press, so the
        // framing follows the latest edits.
        box.AddChild(Tool("Frame", "⌖", "Home", "Frame the whole design", () => Screen.Stage.FrameBuilder(ShipGeometry.Bounds(_bp, GameData.Modules))));
        box.AddChild(Tool("Focus", "◎", "F", "Focus the camera on the selection", FocusSelection, false));
        box.AddChild(Sep());
        // Analysis overlay: exactly one at a time.
        _overlayPick = new OptionButton { TooltipText = "Analysis overlay", SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, CustomMinimumSize = new Vector2(150, 0) };
        _overlayPick.AddThemeFontSizeOverride("font_size", 12);
        // One item is added per enum name in declaration order, and ItemSelected casts the index
        // back, so this only lines up while the enum values run from 0 upwards. "None" shows as
        // "No overlay", and any other name X shows as "Overlay: X".
        foreach (var n in Enum.GetNames(typeof(BuildOverlay))) _overlayPick.AddItem(n == "None" ? "No overlay" : "Overlay: " + n);
        _overlayPick.ItemSelected += i => { _overlay = (BuildOverlay)(int)i; SyncOverlayStrip(); RebuildOverlay(); };
        _overlayPick.Visible = false;
        box.AddChild(_overlayPick);
        BuildOverlayStrip(box);
        // Raw blocks toggle: hides the skin so you can see the bare module boxes.
        _rawB = Tool("Raw blocks", "▤", "", "Show the module blocks without hull skin / shaping", () => { }, true);
        // The starting state comes from the --raw-blocks command-line flag. It is assigned before
        // Toggled is connected, so this assignment does not run the handler.
        _rawB.ButtonPressed = Args.Has("--raw-blocks");
        // Raw mode is the inverse of the skin: turning the toggle on sets SkinEnabled to false,
        // then calls Changed.
        _rawB.Toggled += on => { _visual.SkinEnabled = !on; Changed(); };
        box.AddChild(_rawB);
        RegisterAdvanced(new Control[] { _rawB });
        box.AddChild(CutawayButton());
        box.AddChild(Sep());
        // The layer buttons step _layer by exactly one in each direction; _layerLabel starts at
        // "LAYER +0".
        box.AddChild(Tool("Layer up", "▲", "PgUp", "Build layer up", () => SetLayer(_layer + 1)));
        _layerLabel = UiTheme.Data("LAYER +0", 12, UiTheme.Cyan); _layerLabel.VerticalAlignment = VerticalAlignment.Center; _layerLabel.SizeFlagsVertical = Control.SizeFlags.Fill; _layerLabel.CustomMinimumSize = new Vector2(76, 0); _layerLabel.HorizontalAlignment = HorizontalAlignment.Center;
        box.AddChild(_layerLabel);
        box.AddChild(Tool("Layer down", "▼", "PgDn", "Build layer down", () => SetLayer(_layer - 1)));
    }

    // ------------- palette -------------
    /// <summary>Per-module preview: a pre-rendered thumbnail from res://assets/modules/thumbs,
    /// or null. Loaded on demand and cached.</summary>
    private Texture2D Thumb(string id)
    {
        // Misses are cached as null too, so a module with no thumbnail file touches the resource
        // system only once.
        if (!_thumbs.TryGetValue(id, out var t))
        {
            // The file name comes from GameAssets.VisualIdOf(id), so different ids that share a
            // visual id load the same PNG. CacheMode.Reuse lets them share one loaded resource.
            var path = "res://assets/modules/thumbs/" + GameAssets.VisualIdOf(id) + ".png";
            t = ResourceLoader.Exists(path) ? ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse) : null;
            _thumbs[id] = t;
        }
        return t;
    }

    /// <summary>Category strip selection — persisted so the last tab is remembered.</summary>
    private void SetCategory(string key)
    {
        _cat = key;
        // The key is stored before the palette is refilled, so the chosen tab is already persisted
        // when FillPalette runs.
        UiPrefs.Set("builder_category", key);
        FillPalette();
    }

    /// <summary>Toggle "starred" and refresh the cards to show the new state immediately.</summary>
    private void ToggleFavorite(string id)
    {
        // Remove returns false when the id was absent, in which case it is added; one line
        // therefore flips the star. The set is then persisted as a comma-joined string.
        if (!_favorites.Remove(id)) _favorites.Add(id);
        UiPrefs.Set("builder_favorites", string.Join(",", _favorites));
        FillPalette();
    }
}
