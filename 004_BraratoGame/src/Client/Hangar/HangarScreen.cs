using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Godot;
using Brarato.Core.Content;
using Brarato.Core.World;
using Brarato.Game.Common;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Raid;
using Brarato.Game.Client.Tutorial;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;

namespace Brarato.Game.Client.Hangar;

/// <summary>
/// The pre-raid hangar: fetches your data from the server and lets you build, deploy, fly and extract.
/// The hull always lives there (HangarStage); this is the panel side. Layout: one fixed top bar with
/// the section links, and one tab per section below it.
/// </summary>
public partial class HangarScreen : Control
{
    public HangarStage Stage { get; private set; } = null!;
    public HangarData Data { get; } = new();
    public TabContainer Tabs { get; private set; } = null!;

    private readonly List<HangarTab> _tabs = new();
    private readonly List<Button> _navButtons = new();
    private Label _pilot = null!;
    private Label _credits = null!;
    private Label _status = null!;
    private Timer _poll = null!;
    private double _tourT;

    /// <summary>The hangar tab to open initially (from the launcher / CLI), or null for the default.</summary>
    public string? InitialTab { get; init; }

    /// <summary>Opens the named tab (case-insensitive); false if no such tab.</summary>
    public bool ShowTabByName(string name)
    {
        // Matching is against the tab node's Name, not its nav label, so "SHIPS" and "Ships" both
        // find the first tab. The aliases map older or shorter names onto the current node names.
        var want = name.Trim().ToLowerInvariant();
        // Friendly aliases for the renamed/merged tabs.
        want = want switch
        {
            "party" or "deploy" or "party-deploy" => "party & deploy",
            "build" or "builder" => "shipbuilder",
            "galaxy" or "war" => "galactic war",
            _ => want
        };
        for (int i = 0; i < _tabs.Count; i++)
        {
            // The loop index is also the TabContainer index, because Add appends tab nodes and
            // _tabs entries in the same order.
            if (_tabs[i].Name!.ToString().ToLowerInvariant() == want) { Tabs.CurrentTab = i; return true; }
        }
        return false;
    }

    public override void _Ready()
    {
        UiScale.Apply(GetTree().Root);   // UI scale for the window
        // Re-fit at the start of the next frame.
        Callable.From(() => UiScale.Fit(this)).CallDeferred();
        // Empty areas of the screen don't catch the mouse, so it reaches what lies below.
        MouseFilter = MouseFilterEnum.Ignore;
        Stage = new HangarStage { Name = "HangarStage" };
        // The stage hangs under the world root, not under this screen, so freeing the screen does
        // not free it. _ExitTree does that explicitly.
        ClientApp.Instance.WorldRoot.AddChild(Stage);

        var layout = UiTheme.VBox(0);
        layout.SetAnchorsPreset(LayoutPreset.FullRect);
        layout.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(layout);

        // ---- top navigation bar: brand · section links · pilot/credits · actions ----
        var topnav = new PanelContainer { Name = "TopNav" };
        // Color is a value type, so this changes only the local copy, not the theme colour.
        var barBg = UiTheme.Bg; barBg.A = 0.90f;
        var barStyle = UiTheme.Box(barBg, new Color(UiTheme.Border.R, UiTheme.Border.G, UiTheme.Border.B, 0.35f),
            0, 0, 14);
        barStyle.BorderWidthBottom = 1;
        barStyle.ContentMarginTop = 4;      // -2/-1 px top inset not representable in styleboxes
        barStyle.ContentMarginBottom = 0;
        topnav.AddThemeStyleboxOverride("panel", barStyle);
        layout.AddChild(topnav);
        var nav = UiTheme.HBox(4);
        topnav.AddChild(nav);

        // brand
        var brand = Brarato.Game.Client.UI.Brand.Header(15f, this);
        brand.Name = "Brand";
        brand.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        nav.AddChild(brand);

        _hangarTag = UiTheme.Data("// HANGAR", 12, UiTheme.TextDim);
        nav.AddChild(_hangarTag);

        _top = nav;                         // measured by FitNav
        nav.AddChild(new Control { CustomMinimumSize = new Vector2(18, 0), MouseFilter = MouseFilterEnum.Ignore });

        _nav = UiTheme.HBox(0);
        nav.AddChild(_nav);

        // Overflow button for sections that don't fit the current width.
        _more = new MenuButton { Text = "▾ MORE", Name = "NavMore", Visible = false, FocusMode = FocusModeEnum.None,
            TooltipText = "More sections" };
        _more.AddThemeFontOverride("font", UiTheme.Mono);
        _more.AddThemeFontSizeOverride("font_size", 13);
        // Popup item ids are tab indices (FitNav adds them that way), so the id can be used
        // directly as CurrentTab.
        _more.GetPopup().IdPressed += id => Tabs.CurrentTab = (int)id;
        nav.AddChild(_more);

        _status = UiTheme.Label(string.Empty, 12, UiTheme.Amber);
        // This label takes the leftover width and clips long errors. TopNeed leaves it out, so it
        // never forces the bar to fold.
        _status.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _status.HorizontalAlignment = HorizontalAlignment.Right;
        _status.ClipText = true;
        _status.MouseFilter = MouseFilterEnum.Pass;
        nav.AddChild(_status);

        _rejoin = UiTheme.ActionButton("REJOIN RAID", UiTheme.Amber,
            () => _ = Rejoin(), "A raid you deployed into is still running");
        _rejoin.CustomMinimumSize = new Vector2(0, 32);
        _rejoin.Visible = false;
        nav.AddChild(_rejoin);

        nav.AddChild(new Control { CustomMinimumSize = new Vector2(8, 0), MouseFilter = MouseFilterEnum.Ignore });

        // pilot + credits column
        var pilotBox = UiTheme.VBox(-2);
        pilotBox.Alignment = BoxContainer.AlignmentMode.Center;
        // Trailing line spacing reserves 8.8 px after the last row, which drifts a centered
        // 2-row column's visual center ~5 px low; negative spacing reclaims it (glyphs unchanged).
        _pilot = UiTheme.Data(string.Empty, 12, UiTheme.Text);
        _pilot.HorizontalAlignment = HorizontalAlignment.Right;
        _credits = UiTheme.Data(string.Empty, 12, UiTheme.Violet);
        _credits.HorizontalAlignment = HorizontalAlignment.Right;
        pilotBox.AddChild(_pilot);
        pilotBox.AddChild(_credits);
        nav.AddChild(pilotBox);

        nav.AddChild(new Control { CustomMinimumSize = new Vector2(6, 0), MouseFilter = MouseFilterEnum.Ignore });

        nav.AddChild(new NotificationBell { Name = "Bell", SizeFlagsVertical = SizeFlags.ShrinkCenter });

        var howto = UiTheme.SmallButton(TutorialText.T("menu.howto"),
            () => TutorialOverlay.Start(this, 0), "Guided tour of the hangar, building, deploying, flying and extraction");
        howto.Name = "HowToPlay";
        _howto = howto;
        howto.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        nav.AddChild(howto);

        var keys = UiTheme.SmallButton(TutorialText.T("menu.controls"),
            () => ControlsCard.Toggle(this), "Controls reference (current key bindings)");
        keys.Name = "ControlsRef";
        _keys = keys;
        keys.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        nav.AddChild(keys);

        var refresh = UiTheme.SmallButton("⟳", () => Data.Refresh(), "Reload hangar from the server");
        refresh.CustomMinimumSize = new Vector2(32, 30);
        refresh.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        nav.AddChild(refresh);
        var logout = UiTheme.SmallButton("Log out", () => { ClientApp.Instance.Api.Logout(); ClientApp.Instance.ShowLogin(); }, null);
        logout.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        nav.AddChild(logout);

        Tabs = new TabContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
            TabsVisible = false
        };
        Tabs.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        layout.AddChild(Tabs);

        // Every Add appends one chip to _navButtons and one tab to _tabs, so a chip's index equals
        // its tab's index. FitNav, OnTabChanged and the MORE menu rely on this.
        Add(new ShipsTab { Name = "Ships" }, "SHIPS");
        Add(new BuilderTab { Name = "Shipbuilder" }, "BUILDER");
        NavGap();
        Add(new InventoryTab { Name = "Inventory" }, "INVENTORY");
        Add(new CraftingTab { Name = "Crafting" }, "CRAFTING");
        Add(new TradersTab { Name = "Traders" }, "TRADERS");
        Add(new MarketTab { Name = "Market" }, "MARKET");
        NavGap();
        Add(new PartyTab { Name = "Party & Deploy" }, "PARTY · DEPLOY");
        Add(new WarTab { Name = "Galactic War" }, "WAR");
        Add(new OpsTab { Name = "Ops" }, "OPS");
        // Not awaited, so the admin tab appears later or never. It always lands at the end of
        // _tabs whatever its visual position.
        _ = AddStaffTab();
        NavGap();
        Add(new SettingsTab { Name = "Settings" }, "⚙ SETTINGS");

        Tabs.TabChanged += OnTabChanged;
        Data.Changed += OnData;
        FabWatch.Completed += OnFabDone;        // the stage reacts the moment a job finishes
        // FabWatch.Completed is static, so a closed screen must unsubscribe or it keeps receiving
        // completions.
        TreeExiting += () => FabWatch.Completed -= OnFabDone;
        // Offer the rejoin button when a raid of yours is still running.
        _ = CheckRaid();
        Data.Refresh();

        // Reloads hangar data every 20 s while the screen exists.
        _poll = new Timer { WaitTime = 20.0, Autostart = true };
        _poll.Timeout += () => Data.Refresh();
        AddChild(_poll);

        // Default to SHIPS (loadout / ship management) unless an initial tab was requested.
        OnTabChanged(0);
        if (!string.IsNullOrWhiteSpace(InitialTab)) ShowTabByName(InitialTab);
        if (Args.Has("--layout-check"))                 // verification mode: list overflowing panels, optionally keep a screenshot
        {
            GetTree().CreateTimer(3.0).Timeout += async () =>
            {
                var bad = await LayoutCheck();
                // Exit code 1 on any failure. With --screenshot the game keeps running.
                if (!Args.Has("--screenshot")) GetTree().Quit(bad.Count == 0 ? 0 : 1);
            };
        }
        string? demoKind = Args.Get("--ui-demo");          // manual UI check: open one component
        if (demoKind != null)
        {
            GetTree().CreateTimer(2.5).Timeout += () => UiDemo(demoKind);
        }
        if (Args.Has("--game-menu"))                             // verification: open the settings panel on a page / the Esc menu
        {
            // "main" opens the Esc menu. Any other value opens settings and jumps to that page a
            // frame later.
            string page = Args.Get("--game-menu") ?? "main";
            GetTree().CreateTimer(2.5).Timeout += () =>
            {
                var menu = OpenMenu(null, page != "main");
                if (page != "main") Callable.From(() => menu.Settings?.ShowPage(page)).CallDeferred();
            };
        }
    }

    public override void _ExitTree()
    {
        if (GodotObject.IsInstanceValid(Stage)) Stage.QueueFree();
    }

    // ---- top bar: running raid -> rejoin ----
    private Button _rejoin = null!;
    // The section links inside the top bar.
    private HBoxContainer _nav = null!;
    /// <summary>
    /// OnTabChanged skips calling OnHidden on the previous tab while this is -1.
    /// </summary>
    private int _lastTab = -1;   // -1: no tab shown yet
    private int _prevTab;
    private bool _tutorialChecked;
    // Adaptive bar: measured and folded by FitNav.
    private HBoxContainer _top = null!;
    private Label _hangarTag = null!;
    private MenuButton _more = null!;
    private Button _howto = null!, _keys = null!;
    /// <summary>
    /// Level 3 is tried as a last step, but it sets nothing beyond level 2. The remaining overflow
    /// folds into MORE.
    /// </summary>
    private int _navLevel = -1;  // 0 full, 1 short labels and icons, 2 + pilot line hidden
    private float _navFitW = -1f;

    // ---- --layout-check: every hangar section's panels must fit the view at every supported
    // monitor resolution x display-scale combination ----
    public async Task<List<string>> LayoutCheck()
    {
        var bad = new List<string>();
        // The loop below changes the tab, locale, geometry and nav width. All of them are put back
        // afterwards.
        int saved = Tabs.CurrentTab;
        var pos = Position; var size = Size; var scale = Scale;
        var preset = LayoutPreset.FullRect;

        var locale0 = TranslationServer.GetLocale();
        foreach (string lang in new[] { "en", "de" })       // long translations widen tabs and dialogs
        foreach (var (W, H, factor) in LayoutConfigs)
        {
            TranslationServer.SetLocale(lang);
            float f = factor > 0f ? factor : UiScale.AutoFactor(new Vector2I(W, H));
            // Logical view size from a 1600x900 reference. For 1920x1080 at 150%: min(1.2, 1.2) ×
            // 1.5 = 1.8, so the view is about 1067x600.
            var m = new Vector2(W, H) / (Mathf.Min(W / 1600f, H / 900f) * f);
            SetAnchorsPreset(LayoutPreset.TopLeft);
            Scale = Vector2.One; Position = Vector2.Zero;
            // FitNav reads this instead of the parent or viewport width.
            NavWidthOverride = m.X;           // portable stand-in for the real window width
            Size = m;

            for (int i = 0; i < _tabs.Count; i++)
            {
                var t = _tabs[i];
                if (t is SettingsTab) continue;  // measured by CheckOverlays (the shell HBox stays visible)
                Tabs.CurrentTab = i;
                // Waits several frames so containers re-sort and FitNav refolds before anything is
                // measured.
                for (int k = 0; k < 8; k++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // The 1 px growth tolerates sub-pixel rounding at the edges.
                var shot = new Rect2(Vector2.Zero, m).Grow(1f);
                var panels = new List<Control>();
                if (FindChild("TopNav", true, false) is Control topNav) panels.Add(topNav);  // part of the shell
                panels.AddRange((new Control?[] { t.LeftPanel, t.RightPanel }).OfType<Control>());
                foreach (var standard in new[] { "ActionDock", "Toolbar", "ViewBar", "StatusStrip", "OverlayBadge", "Palette" })
                    if (t.FindChild(standard, true, false) is Control standardPanel) panels.Add(standardPanel);

                // Distinct stops a control found under two names from being reported twice.
                foreach (var c in panels.Where(c => c.IsVisibleInTree()).Distinct())
                {
                    var pos2 = c.GlobalPosition - GlobalPosition;
                    // Size is in local units. Multiplying by the global scale gives the on-screen
                    // extent that is compared with the view.
                    var siz = c.Size * c.GetGlobalTransform().Scale;
                    var r = new Rect2(pos2, siz);
                    if (!shot.Encloses(r)) bad.Add($"{lang} {W}x{H}@{(factor > 0f ? $"{factor * 100f:0}%" : "auto")} {t.Name}/{c.Name}: {r} outside {m}");
                }
                // Scaled fonts must stay readable.
                CheckFonts($"{lang} {t.Name}", this, bad);
            }
            await CheckOverlays($"{lang} {W}x{H}@{(factor > 0f ? $"{factor * 100f:0}%" : "auto")}", m, bad);
        }

        // Restore the real window state (a plain un-anchor would leave a wrong size behind).
        TranslationServer.SetLocale(locale0);
        NavWidthOverride = null;
        SetAnchorsAndOffsetsPreset(preset);
        Scale = scale; Position = pos; Size = size;
        Tabs.CurrentTab = saved;
        UiScale.Fit(this);
        // Font failures are keyed only by language and tab, so each config would repeat them.
        // Distinct keeps one of each.
        bad = bad.Distinct().ToList();
        Log.Info("layout", bad.Count == 0
            ? $"LAYOUT PASS {LayoutConfigs.Length} configs × ({_tabs.Count} tabs + menu, settings, login, report), labels ≥ 12 px"
            : $"LAYOUT FAIL {bad.Count}: " + string.Join(" | ", bad.Take(16)));
        return bad;
    }

    // ---- the configurations the layout check runs: (width, height, display scale; 0 = auto) ----
    public static readonly (int w, int h, float f)[] LayoutConfigs =
    {
        (960, 540, 0f), (1280, 720, 0f),
        (1920, 1080, 0.8f), (1920, 1080, 1f), (1920, 1080, 1.25f), (1920, 1080, 1.5f),
        (2560, 1440, 0f), (3440, 1440, 0f), (3840, 2160, 0f),
    };

    /// <summary>Overrides the width FitNav sees (layout check: the host viewport ignores Size).</summary>
    public float? NavWidthOverride { get; set; }

    private async Task Frames(int n)
    {
        for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>Reports every visible, non-empty label under root whose font is below 12 px.</summary>
    public static void CheckFonts(string where, Node root, List<string> bad)
    {
        var stack = new Stack<Node>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            foreach (var child in node.GetChildren()) stack.Push(child);
            // Hidden and empty labels are skipped. A LabelSettings size takes precedence over the
            // theme font size.
            if (node is Label label && !string.IsNullOrEmpty(label.Text) && label.IsVisibleInTree())
            {
                int fontSize = label.LabelSettings?.FontSize ?? label.GetThemeFontSize("font_size");
                if (fontSize < 12)
                {
                    // Long texts are shortened to 24 characters plus an ellipsis to keep the
                    // report line short.
                    string text = label.Text.Length > 24 ? label.Text.Substring(0, 24) + "…" : label.Text;
                    bad.Add($"{where}: label '{text.Replace('\n', ' ')}' ({label.GetParent()?.Name}/{label.Name}) {fontSize}px < 12");
                }
            }
        }
    }

    /// <summary>Reports each named control under root that is missing, hidden or outside the logical view.</summary>
    private void CheckRects(string where, Node root, Vector2 logical, List<string> bad, params string[] names)
    {
        var view = new Rect2(Vector2.Zero, logical).Grow(1f);
        foreach (var name in names)
        {
            // A control that exists but is hidden is also reported as missing.
            if (root.FindChild(name, true, false) is not Control c || !c.IsVisibleInTree())
            {
                bad.Add($"{where}: {name} missing");
                continue;
            }
            var r = new Rect2(c.GlobalPosition - GlobalPosition, c.Size * c.GetGlobalTransform().Scale);
            if (!view.Encloses(r)) bad.Add($"{where}/{name}: {r} outside {logical}");
        }
    }

    /// <summary>Settings, Esc menu, login screen and post-raid report: nothing of theirs may leave the
    /// view, and no visible label may be too small.</summary>
    private async Task CheckOverlays(string cfg, Vector2 logical, List<string> bad)
    {
        // Settings overlay inside the host screen.
        var menu = OpenMenu(null, settings: true);
        await Frames(6);
        CheckRects($"{cfg} Settings", menu, logical, bad,
            "SettingsCard", "SettingsFooter", "ResetDefaults", "SettingsBack");
        CheckFonts($"{cfg} Settings", menu, bad);

        // Esc menu.
        menu.ShowMain();
        await Frames(4);
        CheckRects($"{cfg} EscMenu", menu, logical, bad,
            "MenuCard", "Resume", "Logout");
        CheckFonts($"{cfg} EscMenu", menu, bad);
        Brarato.Game.Client.UI.GameMenu.Close();
        await Frames(2);

        // Login screen as a preview child of this screen.
        var login = new LoginScreen { Name = "LayoutLogin", Preview = true };
        AddChild(login);
        login.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        await Frames(6);
        CheckRects($"{cfg} Login", login, logical, bad,
            "LoginBrand", "LoginScroll", "Login", "Register", "AdvancedToggle", "LoginSettings", "LoginQuit");
        CheckFonts($"{cfg} Login", login, bad);
        // The advanced section makes the login content taller. Only the scroll area must still
        // fit.
        login.SetAdvanced(true);                        // half-height window: the scroll keeps everything visible
        await Frames(3);
        CheckRects($"{cfg} Login+adv", login, logical, bad, "LoginScroll");
        login.QueueFree();

        // Post-raid report with a loot list.
        var bank = HangarData.AllItemIds().Take(8).Select((id, i) => (id, i + 1)).ToList();
        var report = new PostRaidScreen
        {
            Name = "LayoutReport",
            Report = new RaidReport("SHIP LOST",
                "Your ship was destroyed by an NPC corsair. Cargo and modules on board are lost.", bank, 3, 754f,
                Brarato.Game.Common.Net.EndReason.Destroyed, null)
        };
        AddChild(report);
        report.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        await Frames(6);
        CheckRects($"{cfg} Report", report, logical, bad, "ReportCard", "ReportActions", "Redeploy", "Hangar");
        CheckFonts($"{cfg} Report", report, bad);
        report.QueueFree();
        await Frames(2);
    }

    // ---- nav links: when the window is too narrow, labels shorten step by step and the
    // rightmost sections fold into the MORE menu ----
    private float TopNeed()
    {
        float sep = _top.GetThemeConstant("separation");
        // Example: controls of 200 + 300 + 150 px with separation 4 need 28 + 654 + 12 + 40 = 734
        // px.
        float need = 28f;                       // bar margins
        foreach (var n in _top.GetChildren())
            if (n is Control c && c.Visible && c != _status) need += c.GetCombinedMinimumSize().X + sep;
        return need + 40f;                      // header + panel gaps
    }

    private void FitNav()
    {
        float w = NavWidthOverride ?? (GetParent() is Control par ? par.Size.X : GetViewportRect().Size.X);
        // Refits only when the rounded width, chip count, locale or active tab change. The active
        // tab counts because folding must keep it visible.
        string sig = $"{w:0}|{_navButtons.Count}|{TranslationServer.GetLocale()}|{_lastTab}";
        if (sig == _navSig) return;
        _navSig = sig;
        foreach (var b in _navButtons)
            _navFull.TryAdd(b, b.Text);

        // Stops at the first level that fits. Each ApplyNavLevel first makes every chip visible
        // again and hides MORE, undoing the previous fold.
        for (int level = 0; level <= 3; level++)
        {
            ApplyNavLevel(level);
            if (TopNeed() <= w || level == 3) break;
        }
        if (TopNeed() > w)  // narrow window: fold the rightmost sections into the MORE overflow menu
        {
            var pm = _more.GetPopup();
            pm.Clear();
            _more.Visible = true;
            // Folds from the right until the bar fits or every other chip is folded. Popup order
            // is therefore right to left.
            for (int i = _navButtons.Count - 1; i >= 0 && TopNeed() > w; i--)
            {
                if (i == _lastTab) continue;            // keep the active section visible
                _navButtons[i].Visible = false;
                // The item id is the chip index, which is also the tab index.
                pm.AddItem(Loc.T(_navFull[_navButtons[i]]), i);
            }
        }
    }

    private void ApplyNavLevel(int level)
    {
        _navLevel = level;
        _more.Visible = false;
        foreach (var b in _navButtons)
        {
            var full = _navFull[b];
            b.Visible = true;
            // Chips without an entry in NavShort keep their full label at every level.
            b.Text = level >= 1 && NavShort.TryGetValue(full, out var s) ? s : full;
            // Short labels carry the localized full label as tooltip. At level 0 the current
            // tooltip is left as it is.
            b.TooltipText = level >= 1 ? Loc.T(full) : b.TooltipText;
        }
        _hangarTag.Visible = level < 1;
        _howto.Text = level >= 1 ? "?" : TutorialText.T("menu.howto");
        _keys.Text = level >= 1 ? "⌨" : TutorialText.T("menu.controls");
        _pilot.Visible = level < 2;
    }

    /// <summary>Short nav labels by full label, used on narrow windows.</summary>
    private static readonly Dictionary<string, string> NavShort = new()
    {
        ["BUILDER"] = "BUILD", ["INVENTORY"] = "INV.", ["CRAFTING"] = "CRAFT", ["TRADERS"] = "TRADE",
        ["PARTY · DEPLOY"] = "DEPLOY", ["⚙ SETTINGS"] = "⚙", ["⛨ ADMIN"] = "⛨ ADM"
    };
    // Full nav labels by recorded button.
    private readonly Dictionary<Button, string> _navFull = new();
    private string _navSig = string.Empty;

    public override void _Process(double delta)
    {
        // _top is null until _Ready builds the bar.
        if (_top != null && _navButtons.Count > 0) FitNav();
        ProcessTour(delta);
    }

    // ---- --hangar-tour: drive the tabs on a timer for screenshotting ----
    // Also re-applies the edge insets to the stage every frame.
    private void ProcessTour(double delta)
    {
        UpdateStageInsets();
        if (!Args.Has("--hangar-tour") || !Data.Loaded) return;
        _tourT += delta;
        string? wanted = Args.Get("--tab");        // pin one tab for measurement
        // With --tab the tour holds on that title and never advances.
        if (wanted != null)
        {
            for (int i = 0; i < Tabs.GetTabCount(); i++)
                if (Tabs.GetTabTitle(i) == wanted && Tabs.CurrentTab != i) Tabs.CurrentTab = i;
            return;
        }
        // Advances one tab after more than a second and stops at the last tab.
        if (_tourT > 1.0 && Tabs.CurrentTab < Tabs.GetTabCount() - 1)
        {
            _tourT = 0;
            Tabs.CurrentTab = Tabs.CurrentTab + 1;
            Log.Info("tour", "tab " + Tabs.GetTabTitle(Tabs.CurrentTab));
        }
    }

    // ---- --ui-demo <what>: render one UI component for visual verification ----
    private void UiDemo(string what)
    {
        switch (what)
        {
            case "confirm":
                UiDialog.Confirm(this, Loc.F("Scrap '{0}'?", "Dart One"),
                    Loc.T("Modules are partially refunded. This cannot be undone."),
                    "Scrap", () => { }, "Cancel", true);
                break;
            case "error":
                UiDialog.Alert(this, "Connection lost",
                    "The raid server stopped responding. Your ship stays in the raid until it ends or you rejoin.",
                    UiDialog.Kind.Error, "code: raid_timeout · 30 s without a packet");
                break;
            case "dropdown":
                OpenMenu(null, settings: true);
                GetTree().CreateTimer(0.6).Timeout += () =>
                {
                    Brarato.Game.Client.UI.GameMenu.Current?.Settings?.ShowPage("Graphics");
                    if (Brarato.Game.Client.UI.GameMenu.Current?.Settings?.FindChild("OptWindowmode", true, false) is OptionButton ob) ob.ShowPopup();
                };
                break;
            case "tooltip":
                if (FindChild("HowToPlay", true, false) is Control host)
                {
                    var tip = new PopupPanel { ThemeTypeVariation = "TooltipPanel" };
                    tip.AddChild(new Label { Text = host.TooltipText, ThemeTypeVariation = "TooltipLabel" });
                    AddChild(tip);
                    var r = host.GetGlobalRect();
                    tip.Popup(new Rect2I((Vector2I)(r.Position + new Vector2(-180, r.Size.Y + 6)), Vector2I.Zero));
                }
                break;
            default:  // toast
                UiToast.Show("Ship 'Dart One' built.", UiToast.Kind.Success, 30f);
                UiToast.Show("Party code copied", UiToast.Kind.Info, 30f);
                UiToast.Show("Magazines are only half full.", UiToast.Kind.Warning, 30f);
                UiToast.Show("Deploy rejected: ship is not in the hangar", UiToast.Kind.Error, 30f);
                break;
        }
    }

    // ---- panel builders (moved off UiTheme) ----
    public static (HBoxContainer row, VBoxContainer drawer) SideLayout(HangarTab tab, float leftWidth = 520f)
    {
        var row = UiTheme.HBox(4);
        row.MouseFilter = MouseFilterEnum.Ignore;
        tab.AddChild(row);

        var stack = UiTheme.VBox(8);
        // The requested width is capped at 580 px.
        stack.CustomMinimumSize = new Vector2(Mathf.Min(leftWidth, 580f), 0);
        var drawer = (FramePanel)UiTheme.PanelBox(stack, null);
        drawer.Name = "Drawer";
        drawer.Header = string.Empty;                   // tabs open with their own identity
        // Position among the parent's children, 1-based with two digits: the third child gives
        // "03".
        drawer.Tag = $"starfall // hangar {tab.GetIndex() + 1:00}";
        row.AddChild(drawer);
        row.AddChild(DrawerToggle(drawer));
        tab.LeftPanel = row;
        return (row, stack);
    }

    public static Button DrawerToggle(Control drawer, bool rightSide = false,
        string? prefKey = null, bool defaultOpen = true)
    {
        // The arrows are mirrored for a right-hand drawer, so each one points toward where the
        // panel goes.
        var open = rightSide ? "▶" : "◀";
        var closed = rightSide ? "◀" : "▶";
        var grab = new Button
        {
            Text = open,
            FocusMode = FocusModeEnum.None,
            TooltipText = "Collapse / expand panel",
            CustomMinimumSize = new Vector2(18, 64),
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        grab.AddThemeFontSizeOverride("font_size", 12);
        grab.AddThemeStyleboxOverride("normal", UiTheme.Box(new Color(UiTheme.Bg, 0.7f),
            new Color(UiTheme.Border, 0.35f), 1, 0, 2));
        grab.AddThemeStyleboxOverride("hover", UiTheme.Box(UiTheme.PanelHi, UiTheme.Cyan, 1, 0, 2));
        grab.AddThemeColorOverride("font_color", UiTheme.Cyan);
        // The grab stays next to the card; its state is remembered when a pref key is given.
        grab.Pressed += () =>
        {
            drawer.Visible = !drawer.Visible;
            grab.Text = drawer.Visible ? open : closed;
            if (prefKey != null) UiPrefs.Set(prefKey, drawer.Visible);
        };
        // Without a pref key the drawer always starts open and its state isn't saved.
        if (prefKey != null && !UiPrefs.GetBool(prefKey, defaultOpen))
        {
            drawer.Visible = false;
            grab.Text = closed;
        }
        return grab;
    }

    public static Tree Table(params string[] columns)
    {
        // The root item stays hidden. Rows are meant to be added under it.
        var t = new Tree { Columns = columns.Length, HideRoot = true, ColumnTitlesVisible = true,
            SizeFlagsVertical = SizeFlags.ExpandFill, SelectMode = Tree.SelectModeEnum.Row };
        for (int i = 0; i < columns.Length; i++) { t.SetColumnTitle(i, columns[i]); t.SetColumnExpand(i, i == 0); }
        t.CreateItem();
        return t;
    }

    /// <summary>
    /// Clear removes the root as well, so it is created again for new rows.
    /// </summary>
    public static void ClearTable(Tree t) { t.Clear(); t.CreateItem(); }

    /// <summary>Shows the rejoin button if you have a still-running raid.</summary>
    private async Task CheckRaid()
    {
        var r = await ClientApp.Instance.Api.Get("api/raids/current");
        // Requires a 200 response and a join token. Any other answer hides the button.
        _rejoin.Visible = r.Ok && r.Status == 200
            && ApiClient.Str(r.Data, "joinToken") != null;
    }

    private async Task Rejoin()
    {
        // Fetched again on click because the raid may have ended since CheckRaid ran.
        var r = await ClientApp.Instance.Api.Get("api/raids/current");
        if (r.Ok
            && ApiClient.Str(r.Data, "joinToken") is { } token
            && ApiClient.Str(r.Data, "serverHost") is { } host)
        {
            // The port defaults to 7777 when the response has none.
            ClientApp.Instance.ShowRaid(host, (int)ApiClient.Num(r.Data, "serverPort", 7777),
                token, ApiClient.Str(r.Data, "raidId"));
            return;
        }
        _rejoin.Visible = false;
        UiToast.Show("No running raid to rejoin.", UiTheme.Amber);
    }

    // ---- first-run onboarding (prompted once; also runnable via the "How to play" button) ----

    /// <summary>Offers the guided tour once, unless it was already seen or prompted.</summary>
    private void FirstRunTutorial()
    {
        // Runs on every data change, but the check is spent only once the data has loaded.
        if (_tutorialChecked || !Data.Loaded) return;
        _tutorialChecked = true;
        // --tutorial-step is 1-based; TutorialOverlay.Start takes a 0-based step.
        if (Args.Get("--tutorial-step") is { } jump && int.TryParse(jump, out int step))
        {
            GetTree().CreateTimer(1.5).Timeout += () => TutorialOverlay.Start(this, step - 1);
            return;
        }
        if (UiPrefs.GetBool("tutorial_seen") || UiPrefs.GetBool("tutorial_prompted")
            || Args.Has("--test") || Args.Has("--hangar-tour")) return;
        // Marked as prompted before the card shows, so "later" also ends the prompt for good.
        UiPrefs.Set("tutorial_prompted", true);
        var content = UiTheme.VBox(10);
        var card = (FramePanel)UiTheme.PanelBox(content, null);
        card.Name = "TutorialPrompt";
        card.Header = TutorialText.T("prompt.title");
        card.CustomMinimumSize = new Vector2(420, 0);
        card.AnchorLeft = 0.5f; card.AnchorRight = 0.5f; card.AnchorTop = 0.5f; card.AnchorBottom = 0.5f;
        card.GrowHorizontal = GrowDirection.Both; card.GrowVertical = GrowDirection.Both;
        var body = UiTheme.Label(TutorialText.T("prompt.body"), 15);
        body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        body.CustomMinimumSize = new Vector2(390, 0);
        content.AddChild(body);
        var row = UiTheme.HBox(8);
        row.Alignment = BoxContainer.AlignmentMode.End;
        row.AddChild(UiTheme.SmallButton(TutorialText.T("prompt.later"), card.QueueFree, null));
        row.AddChild(UiTheme.ActionButton(TutorialText.T("prompt.yes"), UiTheme.Cyan,
            () => { card.QueueFree(); TutorialOverlay.Start(this, 0); }, null));
        content.AddChild(row);
        AddChild(card);
    }

    // ---- staff admin: ⛨ ADMIN tab, rendered only when the staff probe said yes ----
    private async Task AddStaffTab()
    {
        string level = await Brarato.Game.Client.Hangar.Admin.AdminAccess.ProbeAsync();
        // The screen may have been freed while the probe ran. A second probe must not add a second
        // admin tab.
        if ((level != "admin" && level != "moderator") || !GodotObject.IsInstanceValid(this)
                || _tabs.Any(t => t is Brarato.Game.Client.Hangar.Admin.AdminTab)) return;
        // Found by label text. This works because OPS has no short form, so its text stays "OPS"
        // at every nav level.
        var war = _navButtons.FirstOrDefault(b => b.Text == "OPS");
        Add(new Brarato.Game.Client.Hangar.Admin.AdminTab { Name = "Administration" }, "⛨ ADMIN");
        var btn = _navButtons[^1];
        btn.TooltipText = $"Administration ({level})";
        // GetIndex counts spacers and gaps in _nav. Only the visual order changes, and the chip
        // stays last in _navButtons.
        if (war != null) _nav.MoveChild(btn, war.GetIndex() + 1);   // trailing position -> right of OPS
    }

    private void Add(HangarTab tab, string navText)
    {
        var idx = _tabs.Count;
        _tabs.Add(tab);
        tab.Screen = this;
        Tabs.AddChild(tab);
        // Text-only nav chips (presence style, no box); IDs in Text Muted at rest, Text Bright active.
        var b = new Button { Text = navText, Flat = true, FocusMode = FocusModeEnum.None, ToggleMode = true,
            TooltipText = Loc.T(navText) };
        _navButtons.Add(b);
        // ToggleMode chips must not both show as pressed: the signal-applied pressed state alone
        // (style override takes the pressed-color branch) lit both SETTINGS and SHIPBUILDER.
        b.Pressed += () =>
        {
            // idx is captured per chip and equals the tab's index in _tabs.
            Tabs.CurrentTab = idx;
            for (int i = 0; i < _navButtons.Count; i++) _navButtons[i].SetPressedNoSignal(i == idx);
        };
        _nav.AddChild(b);
    }

    private void NavGap()
    {
        // A thin divider between chip groups, padded with 3 px on each side.
        var gap = new ColorRect
        {
            Color = new Color(UiTheme.Border, 0.3f),
            CustomMinimumSize = new Vector2(1, 16),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,     // stays 16px: FillCenter would stretch to the bar height
            MouseFilter = MouseFilterEnum.Ignore
        };
        _nav.AddChild(new Control { CustomMinimumSize = new Vector2(3, 0), MouseFilter = MouseFilterEnum.Ignore });
        _nav.AddChild(gap);
        _nav.AddChild(new Control { CustomMinimumSize = new Vector2(3, 0), MouseFilter = MouseFilterEnum.Ignore });
    }

    private void OnTabChanged(long idx)
    {
        if (_lastTab >= 0 && _lastTab < _tabs.Count)
        {
            // Settings is never remembered as the previous tab, so ShowPreviousTab returns to
            // where you were before settings.
            _prevTab = _tabs[_lastTab] is SettingsTab ? _prevTab : _lastTab;
            _tabs[_lastTab].OnHidden();
        }
        _lastTab = (int)idx;
        var tab = _tabs[(int)idx];
        Stage.BuilderMode = tab.OwnsStage;
        Stage.Inspect = tab is ShipsTab;
        // idx is a long, so the comparison is made per index against it.
        for (int i = 0; i < _navButtons.Count; i++) _navButtons[i].SetPressedNoSignal(i == idx);
        tab.OnShown();
    }

    /// <summary>Tells the stage how much of the window the current tab's side panels cover.</summary>
    private void UpdateStageInsets()
    {
        if (_lastTab < 0 || _lastTab >= _tabs.Count) return;
        var tab = _tabs[_lastTab];
        float width = GetViewportRect().Size.X;
        var leftPanel = tab.LeftPanel;
        // With the drawer collapsed only the grab button is visible, so the inset shrinks to its
        // width.
        float left = leftPanel != null && leftPanel.IsVisibleInTree() ? VisibleSpan(leftPanel).Right : 0f;
        var rightPanel = tab.RightPanel;
        // The right inset is measured from the right window edge. A panel starting at x = 1500 in
        // a 1920 px window gives 420.
        float right = rightPanel != null && rightPanel.IsVisibleInTree() ? width - VisibleSpan(rightPanel).Left : 0f;
        Stage.SetInsets(left, right, width);
    }

    /// <summary>Horizontal extent of the row's visible children; the row's own rect if none is visible.</summary>
    private static (float Left, float Right) VisibleSpan(Control row)
    {
        float left = float.MaxValue, right = float.MinValue;
        foreach (var n in row.GetChildren())
        {
            if (n is Control c && c.Visible)
            {
                var r = c.GetGlobalRect();
                left = Mathf.Min(left, r.Position.X);
                right = Mathf.Max(right, r.End.X);
            }
        }
        // With no visible child, left stays at MaxValue and exceeds right, so the row's own rect
        // is used.
        if (left > right) return (row.GetGlobalRect().Position.X, row.GetGlobalRect().End.X);
        return (left, right);
    }

    private void OnData()
    {
        FirstRunTutorial();
        var running = Data.Jobs.Where(j => FabWatch.State(j) == "Running").ToList();
        // The second flag tells the stage whether any running job produces a module.
        Stage.SetWorkshop(running.Count > 0, running.Any(j => EconItems.ModuleOf(FabWatch.OutputOf(j)) != null));
        _pilot.Text = (Data.PlayerName ?? string.Empty).ToUpperInvariant();
        // N0 gives whole credits, with group separators from the current culture.
        _credits.Text = $"₡ {Data.Credits:N0} CR";
        _status.Text = Data.LastError == null ? string.Empty : "⚠ " + Data.LastError;
        _status.TooltipText = Data.LastError ?? string.Empty;
        foreach (var tab in _tabs) tab.OnDataChanged();
    }

    private void OnFabDone(string jobId)
    {
        // The stage is not touched if this screen has already been freed.
        if (GodotObject.IsInstanceValid(this)) Stage.WorkshopDone();
    }

    /// <summary>
    /// Throws if no tab of that type exists, for example the admin tab before the probe has
    /// answered.
    /// </summary>
    public T Tab<T>() where T : HangarTab => _tabs.OfType<T>().First();
    public void ShowTab<T>() where T : HangarTab => Tabs.CurrentTab = _tabs.IndexOf(Tab<T>());

    /// <summary>Returns to the tab you were in before opening settings (tutorial handoffs, Esc/back).</summary>
    public void ShowPreviousTab() => Tabs.CurrentTab = Math.Clamp(_prevTab, 0, _tabs.Count - 1);

    // ---- Esc general menu (anywhere in the hangar) ----
    /// <summary>Esc / ui_cancel / gamepad Start opens the general game menu, unless the hangar is hidden
    /// or the menu is already open.</summary>
    public override void _UnhandledInput(InputEvent e)
    {
        if (!IsVisibleInTree() || Brarato.Game.Client.UI.GameMenu.IsOpen) return;
        if (!e.IsActionPressed("ui_cancel")
            && !(e is InputEventJoypadButton jb && jb.Pressed && jb.ButtonIndex == JoyButton.Start)) return;
        OpenMenu();
        GetViewport().SetInputAsHandled();
    }

    /// <summary>The general Esc menu, hosted by this hangar screen unless another host is given.</summary>
    public Brarato.Game.Client.UI.GameMenu OpenMenu(Node? host = null, bool settings = false)
    {
        return Brarato.Game.Client.UI.GameMenu.Open(host ?? this, new Brarato.Game.Client.UI.GameMenu.Options
        {
            OpenSettings = settings,
            HowToPlay = () => TutorialOverlay.Start(this, 0),
            Controls = () => ControlsCard.Toggle(Brarato.Game.Client.UI.GameMenu.Current ?? (Node)this),
            Logout = () => { ClientApp.Instance.Api.Logout(); ClientApp.Instance.ShowLogin(); }
        });
    }
}
