/*
 * Builds the ship builder's palette drawer and keeps its tier budget readout current. _Ready
 * restores favourites, recent modules and the active category from UI prefs, builds the layout
 * panels, then fills the palette and templates and clears the preview. Hovering, clicking and
 * right-clicking grid tiles drive the 3D preview turntable, the current tool and favourites.
 * UpdateTier rates the blueprint with TierBudget and ShipClasses and redraws the badge, band bar,
 * per-group bars, drivers, crew splits and cap warning. TierChip gives a compact version for the
 * top bar, and the per-build tier cap is stored in a ConfigFile keyed by the build's id or name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>Ship builder tab: module palette, preview and tier budget readout.</summary>
public partial class BuilderTab : HangarTab
{
    public override void _Ready()
    {
        // Favourites are stored as one comma-joined string; RemoveEmptyEntries makes an empty pref
        // yield no ids rather than a single empty one.
        foreach (var id in UiPrefs.GetString("builder_favorites").Split(',', StringSplitOptions.RemoveEmptyEntries))
            _favorites.Add(id);
        _recent.AddRange(UiPrefs.GetString("builder_recent").Split(',', StringSplitOptions.RemoveEmptyEntries));
        // A --builder-category command-line argument takes precedence over the saved category;
        // with neither, the palette opens on "all".
        _cat = Args.Get("--builder-category") ?? UiPrefs.GetString("builder_category", "all");
        // Ignore keeps the full-size layout root from catching clicks itself, while its children
        // still receive input.
        _ui = new Control { Name = "Layout", MouseFilter = Control.MouseFilterEnum.Ignore };
        AddChild(_ui);
        // The panels are built before the fill calls at the end, so those calls run only once the
        // controls exist.
        BuildPalette();
        BuildDesignPanel();
        BuildToolbar();
        BuildViewBar();
        BuildStatusStrip();
        // The cursor tag ignores the mouse so it never blocks pointer input beneath it while it
        // follows the cursor.
        _cursorTag = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false, Name = "CursorTag" };
        _cursorTag.AddThemeStyleboxOverride("panel", UiTheme.Box(UiTheme.Bg with { A = 0.88f }, UiTheme.Cyan with { A = 0.6f }, 1, 0, 6));
        _cursorText = UiTheme.Data("");
        _cursorTag.AddChild(_cursorText);
        _ui.AddChild(_cursorTag);
        FillPalette();
        FillTemplates();
        ShowPreview(null);
    }

    /// <summary>Category chips: the fixed entries (all / favourites / recent) plus every
    /// known module category; categories without a hand-made entry get a generic chip.</summary>
    private static (string, string, string)[] BuildCategories()
    {
        string[] core = Enum.GetNames<ModuleCategory>();
        // Hand-made entries survive only if they are one of the three pseudo-categories or match a
        // real enum name, and they keep BaseCategories' order.
        var list = BaseCategories.Where(c => c.Item1 is "all" or "fav" or "recent" || core.Contains(c.Item1)).ToList();
        // Each enum name without a hand-made entry gets a generic chip; the regex puts a space
        // before a capital that follows a lowercase letter, so a name like "PowerCore" becomes
        // "Power Core".
        foreach (var key in core.Where(k => list.All(c => c.Item1 != k)))
            list.Add((key, "◆", Regex.Replace(key, "(?<=[a-z])([A-Z])", " $1")));
        return list.ToArray();
    }

    // ---------------------------------------------------------------- palette

    private void BuildPalette()
    {
        // Palette drawer: search, category chips, module grid, preview turntable and the
        // tool detail sections.
        var palette = UiTheme.HBox(4);
        palette.MouseFilter = Control.MouseFilterEnum.Ignore;
        // AnchorBottom 1 stretches the drawer to the bottom edge, and OffsetRight fixes its width
        // at 300 pixels.
        palette.AnchorBottom = 1;
        palette.OffsetRight = 300;
        _ui.AddChild(palette);
        var card = UiTheme.VBox(6);
        card.CustomMinimumSize = new Vector2(268, 0);
        var paletteFrame = (FramePanel)UiTheme.PanelBox(card);
        paletteFrame.Name = "Palette";
        paletteFrame.Tag = "builder // modules";
        palette.AddChild(paletteFrame);
        palette.AddChild(HangarScreen.DrawerToggle(paletteFrame, false, "builder_palette_open", true));
        LeftPanel = palette;

        _search = new LineEdit { PlaceholderText = "Search modules…", ClearButtonEnabled = true };
        // Every keystroke in the search box refills the grid.
        _search.TextChanged += _ => FillPalette();
        card.AddChild(_search);

        // At most 8 chips per row (category chips + the density toggle), spread evenly
        // across as many rows as that needs.
        int cells = Categories.Length + 1;
        const int perRow = 8;
        // Ceiling division spreads the chips evenly. For example, 11 categories plus the toggle
        // make 12 cells, giving 2 rows and 6 columns, so the rows are 6+6 rather than 8+4.
        int rows = (cells + perRow - 1) / perRow;
        var cats = new GridContainer { Name = "Categories", Columns = (cells + rows - 1) / rows };
        cats.AddThemeConstantOverride("h_separation", 2);
        cats.AddThemeConstantOverride("v_separation", 2);
        foreach (var (key, icon, label) in Categories)
        {
            var b = key;
            var chip = UiTheme.NavButton(icon, () => SetCategory(b), label);
            chip.AddThemeFontOverride("font", UiTheme.Theme.DefaultFont);
            chip.AddThemeFontSizeOverride("font_size", 15);
            chip.CustomMinimumSize = new Vector2(30, 30);
            chip.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            // Chips are kept by category key so they can be looked up from the key later.
            _catButtons[key] = chip;
            cats.AddChild(chip);
        }
        var density = UiTheme.NavButton("⊞", ToggleDensity, "Tile size: big (3 columns) / compact (4 columns)");
        // ToggleMode is off, so the density button acts as a plain click and doesn't stay pressed.
        density.ToggleMode = false;
        density.CustomMinimumSize = new Vector2(30, 30);
        density.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        cats.AddChild(density);
        card.AddChild(cats);

        // _palette and _paletteGrid refer to the same control. MaxColumns 0 lets the grid pick its
        // column count from its width.
        _palette = _paletteGrid = new PaletteGrid
        {
            Name = "ModuleGrid", IconMode = ItemList.IconModeEnum.Top, MaxColumns = 0, SameColumnWidth = true, MaxTextLines = 2,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 200), AllowRmbSelect = false
        };
        _palette.AddThemeFontOverride("font", UiTheme.Mono);
        _palette.AddThemeFontSizeOverride("font_size", TileFontSize);
        _palette.AddThemeConstantOverride("h_separation", 4);
        _palette.AddThemeConstantOverride("v_separation", 4);
        // Each item's metadata holds the module id string; selecting a tile makes that module the
        // current tool.
        _palette.ItemSelected += i => SetTool(_palette.GetItemMetadata((int)i).AsString());
        // A right-click toggles the favourite. AllowRmbSelect is false, so the same click doesn't
        // also select the tile and change the tool.
        _palette.ItemClicked += (i, _, btn) => { if (btn == (long)MouseButton.Right) ToggleFavorite(_palette.GetItemMetadata((int)i).AsString()); };
        _palette.GuiInput += e =>
        {
            if (e is InputEventMouseMotion mm)
            {
                // The exact flag makes gaps between tiles return -1, so hovering a gap falls back
                // to previewing the current tool.
                int i = _palette.GetItemAtPosition(mm.Position, true);
                ShowPreview(i >= 0 ? _palette.GetItemMetadata(i).AsString() : _tool);
            }
        };
        // When the pointer leaves the grid, the preview goes back to the current tool.
        _palette.MouseExited += () => ShowPreview(_tool);
        // The refill is deferred to idle time instead of running inside the column-change signal.
        _paletteGrid.ColumnsChanged += () => Callable.From(FillPalette).CallDeferred();
        ApplyDensity();
        card.AddChild(_palette);

        // Module preview: a small 3D turntable with its own world, hidden until a module
        // is shown.
        var previewBox = new PanelContainer();
        previewBox.AddThemeStyleboxOverride("panel", UiTheme.Box(UiTheme.Bg with { A = 0.6f }, UiTheme.Border with { A = 0.2f }, 1, 0, 4));
        var previewCol = UiTheme.VBox(2);
        previewBox.AddChild(previewCol);
        var viewHost = new SubViewportContainer { Stretch = true, CustomMinimumSize = new Vector2(0, 112), MouseFilter = Control.MouseFilterEnum.Ignore };
        // OwnWorld3D keeps the preview models and lights out of the main scene. WhenVisible stops
        // rendering while the preview box is hidden.
        _pv = new SubViewport
        {
            OwnWorld3D = true, TransparentBg = true, Size = new Vector2I(AssemblyMaxModules, 112),
            RenderTargetUpdateMode = SubViewport.UpdateMode.WhenVisible, Msaa3D = Viewport.Msaa.Msaa4X
        };
        viewHost.AddChild(_pv);
        _pvPivot = new Node3D();
        _pv.AddChild(_pvPivot);
        // The camera sits 8 units back and 2 up with a narrow 35° field of view, framing a model
        // at the pivot.
        _pvCam = new Camera3D { Fov = 35, Position = new Vector3(0, 2, 8) };
        _pv.AddChild(_pvCam);
        _pv.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-40, 35, 0), LightEnergy = 1.4f });
        // A weaker cool-tinted light from behind adds a rim to the key light above.
        _pv.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-10, 200, 0), LightEnergy = 0.6f, LightColor = new Color("5fd0ff") });
        _pv.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color(0.35f, 0.42f, 0.5f),
                AmbientLightEnergy = 0.8f
            }
        });
        previewCol.AddChild(viewHost);
        _pvInfo = UiTheme.Data("", TileFontSize, UiTheme.TextDim);
        _pvInfo.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        previewCol.AddChild(_pvInfo);
        _pvBox = previewBox;
        previewBox.Visible = false;
        card.AddChild(previewBox);

        // Tool-aware detail panels; visibility is driven by the drawing tool.
        _toolInfo = UiTheme.Data("", TileFontSize, UiTheme.Cyan);
        _toolInfo.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        card.AddChild(_toolInfo);
        BuildToolSections(card);
        // Passing null as the tool returns to plain selection.
        card.AddChild(UiTheme.SmallButton("Select tool (Esc)", () => SetTool(null)));
    }

    // ------------------------------------------------------------ tier budget

    private void UpdateTier()
    {
        // Returns quietly until both a stats report exists and the badge has been built.
        if (_report == null || _tierBadge == null) return;
        var c = GameData.Content;
        var rules = TierRules.For(c);
        var r = TierBudget.Evaluate(_bp, c, rules);
        var cls = ShipClasses.Classify(_bp, _report.Stats, r, c, rules);
        // The class and rating pair is cached in _tierInfo after each evaluation.
        _tierInfo = new ShipTierInfo(cls, r);
        int tier = r.Tier;
        var col = TierColor(tier);

        _tierBadge.Text = $"TIER {r.TierLabel} · {ShipClasses.Glyph(cls.Class)} {cls.Label}";
        // Overrides go on the control itself — overrides on the labels' VBox parent don't
        // reach these children.
        _tierBadge.AddThemeColorOverride("font_color", col);
        _tierBadge.TooltipText = $"Class from the build: {cls.Reason}.\nRating {r.Rating:0} PP → tier {r.TierLabel}.";
        // Tiers are 1-based, so the band's floor is TierMinRating[tier - 1] and its ceiling is
        // this tier's allowance.
        float lo = rules.TierMinRating[tier - 1], hi = rules.Allowance(tier);
        _tierBar.Set(r.Rating, lo, hi, col);
        // Tier 10 is treated as the top. Below it the line shows the distance to the next tier;
        // for example, 420 PP with hi 500 shows "+80".
        _tierLine.Text = tier < 10
            ? $"{r.Rating:0} PP · band {lo:0}–{hi:0} · tier {TierRules.Roman(tier + 1)} at {hi:0} (+{hi - r.Rating:0})"
            : $"{r.Rating:0} PP · top tier (allowance {hi:0})";

        // Old group rows are queued for freeing and new ones are built below.
        foreach (Node ch in _tierGroups.GetChildren()) ch.QueueFree();
        // DefaultIfEmpty stops Max from throwing on an empty group set, and the floor of 1 keeps
        // the bar scale above zero.
        float maxScale = Mathf.Max(1, r.ByGroup.Values.DefaultIfEmpty(0).Max());
        // Groups under 0.5 PP would print as 0, so they are skipped; the rest are listed largest
        // first.
        foreach (var kv in r.ByGroup.Where(kv => kv.Value >= 0.5f).OrderByDescending(kv => kv.Value))
        {
            var row = UiTheme.HBox(6);
            var name = UiTheme.Data(kv.Key.ToString().ToUpperInvariant(), 12, UiTheme.TextDim);
            name.CustomMinimumSize = new Vector2(70, 0);
            row.AddChild(name);
            var bar = new TierBandBar
            {
                CustomMinimumSize = new Vector2(90, 10),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
            };
            bar.Set(kv.Value, 0, maxScale, GroupColor(kv.Key));
            row.AddChild(bar);
            var val = UiTheme.Data($"{kv.Value:0} ({r.Share(kv.Key) * 100:0}%)", 12, UiTheme.Text);
            val.CustomMinimumSize = new Vector2(72, 0);
            val.HorizontalAlignment = HorizontalAlignment.Right;
            row.AddChild(val);
            _tierGroups.AddChild(row);
        }
        // Shows at most the first four budget lines, in the order r.Lines already holds them.
        _tierDrivers.Text = r.Lines.Count == 0 ? "" : "DRIVERS  " + string.Join(" · ",
            r.Lines.Take(4).Select(l => $"{l.Count}× {l.Name} {l.Points:0}"));

        int crew = _report.Stats.CrewStations.Values.Sum();
        // Only multi-crew builds list splits, for crew sizes 1 up to min(crew, 4); a crew of 6
        // shows sizes 1–4.
        if (crew > 1)
        {
            var splits = Enumerable.Range(1, Math.Min(crew, 4))
                .Select(n => $"{n}: {TierRules.Roman(CrewSplit.PersonalTier(r.Rating, n, rules))}");
            _tierCrew.Text = "CREWED  personal tier by crew size  " + string.Join("  ", splits);
        }
        else _tierCrew.Text = "";

        // The cap is reread from the file on every update. The dropdown index equals the cap tier,
        // with 0 meaning no cap.
        int capTier = LoadTierCap();
        if (_tierCap.Selected != capTier) _tierCap.Select(capTier); // external/reset changes
        if (capTier > 0 && tier > capTier)
        {
            // The extra 0.1 means the suggested removal must clear the excess strictly. For
            // example, 612 PP against a 600 allowance gives 12.1, and the hint names the first
            // line whose single unit is worth at least that.
            float over = r.Rating - rules.Allowance(capTier) + 0.1f;
            var suggest = r.Lines.FirstOrDefault(l => l.PointsEach >= over);
            string hint = suggest != null ? $" — e.g. remove one {suggest.Name} ({suggest.PointsEach:0})" : "";
            _tierCapWarn.Text = $"⚠ Above tier cap {TierRules.Roman(capTier)} by {over:0} PP{hint}";
        }
        else _tierCapWarn.Text = "";
    }

    private ValueTuple<string, string, Color, string, Action> TierChip()
    {
        // Before any report exists, the chip shows a dash placeholder that still opens the details
        // drawer.
        if (_report == null) return ("★ TIER", "—", UiTheme.TextDim, "Tier budget", OpenDetails);
        var c = GameData.Content;
        var r = TierBudget.Evaluate(_bp, c);
        var info = new ShipTierInfo(ShipClasses.Classify(_bp, _report.Stats, r, c), r);
        int cap = LoadTierCap();
        bool over = cap > 0 && info.Tier > cap;
        string n = $"★ {info.Rating.TierLabel}";
        string sub = info.Class.Short;
        // The chip turns red when the build is over its cap; otherwise it takes the shared tier
        // colour.
        var col = over ? UiTheme.Red : TierColor(info.Tier);
        string tip = $"Tier {info.Rating.TierLabel} ({info.Rating.Rating:0} PP), class {info.Class.Label}: {info.Class.Reason}."
            + (over ? $"\nAbove your tier cap {TierRules.Roman(cap)}." : "")
            + "\nClick: tier budget in the details drawer.";
        return (n, sub, col, tip, OpenDetails);
    }

    // Shared thresholds — the top bar chip and the budget block both colour by tier.
    public static Color TierColor(int tier)
        => tier <= 2 ? UiTheme.Green : tier <= 4 ? UiTheme.Blue : tier <= 6 ? UiTheme.Violet : tier <= 8 ? UiTheme.Amber : UiTheme.Accent;

    /// <summary>
    /// Any group without a mapping falls back to the dim text colour.
    /// </summary>
    private static Color GroupColor(BudgetGroup g) => g switch
    {
        BudgetGroup.Weapons => UiTheme.Accent,
        BudgetGroup.Defense => UiTheme.Amber,
        BudgetGroup.Power => UiTheme.Blue,
        BudgetGroup.Support => UiTheme.Green,
        BudgetGroup.Utility => UiTheme.Violet,
        _ => UiTheme.TextDim
    };

    /// <summary>Config key for this build's tier cap: its Id, else its name, else "unsaved".</summary>
    private string TierCapKey
        => _bp.Id != Guid.Empty ? _bp.Id.ToString() : !string.IsNullOrEmpty(_bp.Name) ? _bp.Name : "unsaved";

    /// <summary>The designer's tier cap for this build (0 = none), kept in a local config file.</summary>
    private int LoadTierCap()
    {
        var cfg = new ConfigFile();
        // A missing or unreadable file means no cap. Stored values are clamped to 0–10.
        if (cfg.Load(TierCapFile) != Error.Ok) return 0;
        return Math.Clamp((int)cfg.GetValue("caps", TierCapKey, 0), 0, 10);
    }

    private void SaveTierCap(int cap)
    {
        var cfg = new ConfigFile();
        // The load result is ignored, so a missing file starts empty, and the caps of other builds
        // that were loaded are written back alongside this one.
        cfg.Load(TierCapFile);
        cfg.SetValue("caps", TierCapKey, cap);
        cfg.Save(TierCapFile);
    }
}
