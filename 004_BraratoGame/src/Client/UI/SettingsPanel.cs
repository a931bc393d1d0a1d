/*
 * Builds and drives a tabbed settings screen, with one scrollable page per category. Each page is
 * built from grid rows of a label plus an option list, slider or toggle. Every control callback
 * writes its value into the settings stores and then calls the static Changed, which restarts a
 * 0.5 s timer; when the timer fires, SaveLive writes all three stores, so a run of slider moves
 * ends in one write. Window mode, resolution and monitor changes go through ChangeWindow instead:
 * it applies the change at once and opens a 15 s keep-or-revert dialog, which _Process counts
 * down. Key rebinding is a two-step flow: a click records the action in _listening, and the next
 * key or mouse press seen in _Input is captured as its new binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Game.Audio;
using Brarato.Game.Client.Tutorial;
using Brarato.Game.Common;
using Godot;
using static Brarato.Game.Client.UI.UiTheme;

namespace Brarato.Game.Client.UI;

/// <summary>Settings: tabbed categories with toggles, sliders and options; changes are saved automatically (live save),
/// window mode changes ask to keep.</summary>
public partial class SettingsPanel : VBoxContainer
{
    /// <summary>
    /// Category order used for the tab row, the page containers and the wrap-around paging in
    /// _Input; Build falls back to the Network page for any name not matched earlier in this list.
    /// </summary>
    public static readonly string[] Pages = ["Graphics", "Audio", "Controls", "Gameplay", "Accessibility", "Network"];

    /// <summary>
    /// Maps a page name to its tab button and to the VBox that holds its rows; that VBox's parent
    /// is the ScrollContainer, which ShowPage shows or hides.
    /// </summary>
    private readonly Dictionary<string, (Button, VBoxContainer)> _pages = [];
    public string CurrentPage => _page;
    private string _page = "Graphics";
    /// <summary>
    /// Action currently waiting for a new key or mouse button, or null when no rebind is in
    /// progress; _Input reads it to choose between paging and capturing.
    /// </summary>
    private string? _listening;
    private readonly Dictionary<string, Button> _bindButtons = [];
    /// <summary>
    /// Static so that the static Changed helper, called from every control callback, can reach the
    /// panel that is currently open.
    /// </summary>
    private static SettingsPanel? s_active;
    /// <summary>
    /// Pending debounce timer; Changed replaces it on each change, and SaveLive clears it when it
    /// fires.
    /// </summary>
    private SceneTreeTimer? _saveTimer;

    public override void _Ready()
    {
        Name = "SettingsPanel";
        AddThemeConstantOverride("separation", 8);
        var tabs = HBox(4);
        tabs.Name = "SettingsCategories";
        AddChild(tabs);
        foreach (var page in Pages)
        {
            // Copied into a local so that each tab's lambda captures its own page name.
            var key = page;
            var b = SmallButton(page.ToUpperInvariant(), () => ShowPage(key));
            b.Name = "Tab" + page;
            b.ToggleMode = true;
            b.FocusMode = FocusModeEnum.All;
            b.CustomMinimumSize = new Vector2(0, 32);
            b.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            tabs.AddChild(b);
            // Horizontal scrolling is disabled so long rows stay within the panel width and only
            // scroll vertically.
            var scroll = new ScrollContainer { Name = "Page" + page, SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
            var inner = VBox(8);
            inner.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            scroll.AddChild(inner);
            AddChild(scroll);
            _pages[page] = (b, inner);
        }

        var footer = HBox(8);
        footer.Name = "SettingsFooter";
        // This spacer expands, pushing the reset button to the right edge; the MoveChild below
        // puts the hint in front of it, giving hint, spacer, button.
        footer.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        var hint = Data("Changes are saved automatically", 12, TextDim);
        hint.Name = "LiveSaveNote";
        hint.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        footer.AddChild(hint);
        footer.MoveChild(hint, 0);
        var reset = SmallButton("Reset to defaults", ConfirmReset, "Restore this tab's defaults (asks first)");
        reset.Name = "ResetDefaults";
        reset.CustomMinimumSize = new Vector2(0, 32);
        footer.AddChild(reset);
        AddChild(footer);
        // Registering before the pages are built means that any Changed raised while building
        // reaches this instance.
        s_active = this;
        // deferred-deleted old panels fire _ExitTree later, possibly after a new one registered -> only clear self
        TreeExiting += () => { if (ReferenceEquals(s_active, this)) s_active = null; };

        // All pages are built up front, so switching tabs only toggles visibility and never
        // rebuilds.
        foreach (var p in Pages) Build(p);
        // A --settings-page command-line argument takes priority over the page remembered from the
        // last visit.
        var want = Args.Get("--settings-page") ?? UiPrefs.GetString("settings_page", "Graphics");
        // A name that matches no page opens Graphics instead, so ShowPage always receives a valid
        // key.
        ShowPage(_pages.ContainsKey(want) ? want : want == "Display" ? "Graphics" : "Graphics");
    }

    public void ShowPage(string key)
    {
        // Stores the page name without validating it; FocusFirst and ResetPage index or switch on
        // this value later.
        _page = key;
        foreach (var (page, (tab, inner)) in _pages)
        {
            tab.SetPressedNoSignal(page == key);
            ((Control)inner.GetParent()).Visible = page == key;
        }
        // Persists the choice so the next time the panel opens it starts on the same page.
        UiPrefs.Set("settings_page", key);
    }

    /// <summary>
    /// Focuses the current tab button, giving gamepad and keyboard navigation a starting point
    /// after a page switch.
    /// </summary>
    public void FocusFirst() => _pages[_page].Item1.GrabFocus();

    private void Build(string page)
    {
        // Rebuilding a page replaces its controls so they show fresh values; ResetPage and the
        // colorblind option call this.
        var inner = _pages[page].Item2;
        // Each old child is detached at once and freed later by QueueFree, so the new rows are
        // added to an empty container.
        foreach (Node c in inner.GetChildren()) { inner.RemoveChild(c); c.QueueFree(); }
        switch (page)
        {
            case "Graphics": BuildGraphics(inner); break;
            case "Audio": BuildAudio(inner); break;
            case "Controls": BuildControls(inner); break;
            case "Gameplay": BuildGameplay(inner); break;
            case "Accessibility": BuildAccessibility(inner); break;
            default: BuildNetwork(inner); break;
        }
    }

    // ---- live save --------------------------------------------------- */
    /// <summary>Settings writes actually done (tests assert the live save without waiting seconds).</summary>
    public int SaveCount { get; private set; }

    /// <summary>Debounced: any change schedules one save ~0.5 s later (coalesces slider drags) and toasts "Saved".</summary>
    private static void Changed()
    {
        // Does nothing when no panel is open, or when the registered one has been freed or has
        // left the tree.
        var s = s_active;
        if (s == null || !GodotObject.IsInstanceValid(s) || !s.IsInsideTree()) return;
        // Unhooks the previous timer's callback so that only the newest timer saves; for example,
        // ten slider steps within 0.5 s lead to a single SaveLive.
        if (s._saveTimer != null) s._saveTimer.Timeout -= s.SaveLive;
        // processAlways lets the timer run even while the scene tree is paused, so the save still
        // happens when settings are opened from a paused game.
        s._saveTimer = s.GetTree().CreateTimer(0.5, processAlways: true);
        s._saveTimer.Timeout += s.SaveLive;
    }

    private void SaveLive()
    {
        // Cleared first so the next change creates a fresh timer instead of detaching from one
        // that has already fired.
        _saveTimer = null;
        // The panel may have closed during the 0.5 s wait; in that case the save is skipped.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
        DisplaySettings.Save();
        GameSettings.Save();
        AudioBuses.Save();
        // Incremented only here, so it counts debounced writes and not the direct Save calls made
        // by individual controls or by ResetPage.
        SaveCount++;
        UiToast.Show(Loc.T("SAVED"), Green, 1.2f);
    }

    /// <summary>
    /// Asks before resetting; only the Reset button runs ResetPage. The dialog's node name is set
    /// so it can be found by name.
    /// </summary>
    private void ConfirmReset()
        => UiDialog.Confirm(this, Loc.T("Reset to defaults?"),
            Loc.F("All {0} settings return to their defaults. This cannot be undone.", Loc.T(_page)),
            "Reset", ResetPage, "Cancel", danger: true).Name = "ResetConfirm";

    /// <summary>
    /// Resets only the categories of the current page. Each branch restores the values named here,
    /// clears that category in GamePrefs and calls its own Save and Apply methods, so this path
    /// does not go through the debounced Changed.
    /// </summary>
    private void ResetPage()
    {
        switch (_page)
        {
            case "Graphics":
                DisplaySettings.ResetGraphics();
                GameSettings.FogQuality = 1;
                GamePrefs.Reset("graphics");
                GamePrefs.ApplyInteriorLighting();
                GameSettings.Fov = 75f;
                // Applies the restored graphics settings to the live viewport before they are
                // written.
                DisplaySettings.ApplyRendering(GetTree().Root);
                DisplaySettings.Save();
                GameSettings.Save();
                break;
            case "Audio":
                GameSettings.MasterVolume = 1f;
                // Resets every mixer bus to full volume without saving each one, then saves all of
                // them together on the next line.
                foreach (var b in AudioBuses.Mixer) AudioBuses.SetVolume(b, 1f, save: false);
                AudioBuses.Save();
                GameSettings.Apply();
                GameSettings.Save();
                GamePrefs.Reset("audio");
                break;
            case "Controls":
                GameSettings.MouseSensitivity = 0.0025f;
                GameSettings.InvertY = false;
                GameSettings.MouseScheme = "virtual_joystick";
                GameSettings.VjSensitivity = 1f;
                GameSettings.VjDeadzone = 0.04f;
                GameSettings.VjMaxRadius = 0.3f;
                GameSettings.VjExpo = 1.6f;
                // Both binding sets are reset, covering the core actions as well as the grouped
                // extra actions shown on the Controls page.
                GameSettings.ResetBindings();
                ExtBindings.Reset();
                GameSettings.Save();
                GamePrefs.Reset("controls");
                break;
            case "Gameplay":
                GameSettings.ChaseZoom = 1f;
                GameSettings.Save();
                // Resets the tutorial language to English; this does not call Changed.
                TutorialText.Lang = "en";
                GamePrefs.Reset("gameplay");
                break;
            case "Accessibility":
                // Sets UI scale back to auto against the root viewport.
                UiScale.Set(GetTree().Root, "auto");
                GamePrefs.Reset("accessibility");
                GamePrefs.ApplyScreenEffects();
                break;
            default:  // Network
                GamePrefs.Reset("network");
                break;
        }
        // Rebuilding the page makes its controls show the restored values instead of the ones they
        // had before the reset.
        Build(_page);
        UiToast.Show(Loc.F("{0}: defaults restored.", Loc.T(_page)), Green, 1.5f);
    }

    /* ---- builder helpers ---------------------------------------------- */
    private static GridContainer Grid(VBoxContainer page, string title, string tag = "")
    {
        // Each grid begins with a section header. Two columns pair each label with its control.
        page.AddChild(SectionHeader(title, tag));
        var g = new GridContainer { Columns = 2 };
        g.AddThemeConstantOverride("v_separation", 6);
        g.AddThemeConstantOverride("h_separation", 16);
        page.AddChild(g);
        return g;
    }

    /// <summary>Fixed-width row label so every control in a page lines up in one column (and at equal heights).</summary>
    private static Label RowLabel(GridContainer g, string label)
    {
        // The 180 px minimum width keeps the control column aligned at the same x position on
        // every row of a page.
        var l = Label(label, 14, null);
        l.CustomMinimumSize = new Vector2(180, 0);
        l.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        g.AddChild(l);
        return l;
    }

    private static OptionButton Option(GridContainer g, string label, string tip, IEnumerable<string> items, int selected, Action<int> picked)
    {
        RowLabel(g, label);
        // The node name is "Opt" plus the label with spaces removed, for example "OptWindowmode",
        // so it can be found by name.
        var o = new OptionButton { Name = "Opt" + label.Replace(" ", ""), TooltipText = tip, CustomMinimumSize = new Vector2(260, 0) };
        o.FocusMode = FocusModeEnum.All;
        foreach (var it in items) o.AddItem(it);
        // Clamps the stored index into range: a saved index of 7 with three items selects item 2.
        // An empty list leaves nothing selected.
        if (o.ItemCount > 0) o.Select(Math.Clamp(selected, 0, o.ItemCount - 1));
        // The picker callback runs first, then Changed schedules the debounced save.
        o.ItemSelected += i => { picked((int)i); Changed(); };
        g.AddChild(o);
        return o;
    }

    private static HSlider Slider(GridContainer g, string label, double min, double max, double value, Action<double> set,
        Func<double, string>? fmt = null, double step = 0)
    {
        RowLabel(g, label);
        var row = HBox(10);
        // By default the value is shown as a percentage of the range. For example, mouse
        // sensitivity 0.0025 in 0.0005–0.008 gives (0.002/0.0075)*100, shown as "27 %".
        fmt ??= v => $"{(v - min) / (max - min) * 100.0:0} %";
        var val = Data(fmt(value), 12, Blue);
        val.CustomMinimumSize = new Vector2(64, 0);
        // With no explicit step, the range is split into 100 steps; for 0 to 1 that is 0.01.
        var s = new HSlider { Name = "Sl" + label.Replace(" ", ""), MinValue = min, MaxValue = max,
            Step = step > 0 ? step : (max - min) / 100.0, Value = value,
            CustomMinimumSize = new Vector2(196, 0), SizeFlagsVertical = SizeFlags.ShrinkCenter, FocusMode = FocusModeEnum.All };
        // Every move updates the stored value, the readout label and the debounce timer. Callers
        // can attach more ValueChanged handlers after this one.
        s.ValueChanged += v => { set(v); val.Text = fmt(v); Changed(); };
        row.AddChild(s);
        row.AddChild(val);
        g.AddChild(row);
        return s;
    }

    private static CheckButton Toggle(GridContainer g, string label, bool on, Action<bool> set, string tip = "")
    {
        RowLabel(g, label);
        // ShrinkBegin keeps the switch at the left of its cell instead of stretching across the
        // column.
        var b = new CheckButton { Name = "Tg" + label.Replace(" ", ""), ButtonPressed = on, TooltipText = tip, FocusMode = FocusModeEnum.All, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        b.Toggled += v => { set(v); Changed(); };
        g.AddChild(b);
        return b;
    }

    /// <summary>
    /// Adds a small dim text line under the grids; a colour can be passed to override the default
    /// dim colour.
    /// </summary>
    private static void Note(VBoxContainer page, string text, Color? c = null)
        => page.AddChild(Data(text, 11, c ?? TextDim));

    /* ---- pages ---------------------------------------------------------- */
    private void BuildAudio(VBoxContainer page)
    {
        // Header tag says volume changes take effect immediately.
        var g = Grid(page, "Volume", "applied immediately");
        // Master volume is applied and saved directly in its callback, as well as through the
        // debounced save.
        Slider(g, "Master", 0, 1, GameSettings.MasterVolume, v => { GameSettings.MasterVolume = (float)v; GameSettings.Apply(); GameSettings.Save(); });
        foreach (var b in AudioBuses.Mixer)
        {
            var bus = b;
            // The UI and SFX buses are labelled Interface and Effects; other buses keep their own
            // names. The bus name is copied into a local so each lambda keeps its own bus.
            var s = Slider(g, bus == "UI" ? "Interface" : bus == "SFX" ? "Effects" : bus, 0, 1, AudioBuses.GetVolume(bus),
                v => AudioBuses.SetVolume(bus, (float)v, save: false));
            s.Name = "Bus" + bus;
        }

        var output = Grid(page, "Output", "");
        Toggle(output, "Mute when unfocused", GamePrefs.MuteUnfocused, v => GamePrefs.Set("mute_unfocused", v),
            "Silence the game while another window has focus");
        var devices = AudioServer.GetOutputDeviceList();
        // If the saved device is not in the current device list, IndexOf returns -1 and Math.Max
        // selects the first device.
        Option(output, "Output device", "Audio output device", devices,
            Math.Max(0, Array.IndexOf(devices, GamePrefs.OutputDevice)),
            i => { GamePrefs.Set("output_device", devices[i]); GamePrefs.ApplyAudioDevice(); });
    }

    private void BuildControls(VBoxContainer page)
    {
        var g = Grid(page, "Mouse & virtual joystick", "");
        // These callbacks save GameSettings straight away; Changed then also schedules the
        // combined save.
        Slider(g, "Mouse sensitivity", 0.0005, 0.008, GameSettings.MouseSensitivity,
            v => { GameSettings.MouseSensitivity = (float)v; GameSettings.Save(); });
        Toggle(g, "Invert mouse Y", GameSettings.InvertY, v => { GameSettings.InvertY = v; GameSettings.Save(); });
        // Index 1 maps to "direct"; any other stored scheme shows as the virtual joystick.
        Option(g, "Pilot mouse", "Virtual joystick: the cursor offset steers; Direct: mouse motion turns the ship",
            ["Virtual joystick", "Direct mouse"], GameSettings.MouseScheme == "direct" ? 1 : 0,
            i => { GameSettings.MouseScheme = i == 1 ? "direct" : "virtual_joystick"; GameSettings.Save(); });
        Slider(g, "Stick sensitivity", 0.2, 4.0, GameSettings.VjSensitivity,
            v => { GameSettings.VjSensitivity = (float)v; GameSettings.Save(); }, v => $"{v:0.0}×");
        Slider(g, "Stick deadzone", 0.0, 0.15, GameSettings.VjDeadzone,
            v => { GameSettings.VjDeadzone = (float)v; GameSettings.Save(); }, v => $"{v * 100:0.0} %");
        Slider(g, "Stick max radius", 0.10, 0.45, GameSettings.VjMaxRadius,
            v => { GameSettings.VjMaxRadius = (float)v; GameSettings.Save(); }, v => $"{v * 100:0} %");
        Slider(g, "Stick response curve", 1.0, 3.0, GameSettings.VjExpo,
            v => { GameSettings.VjExpo = (float)v; GameSettings.Save(); }, v => $"{v:0.00}");

        var pad = Grid(page, "Gamepad", "");
        // Gamepad values live in GamePrefs and are written only through the debounced save.
        Slider(pad, "Gamepad sensitivity", 0.2, 3.0, GamePrefs.PadSensitivity, v => GamePrefs.Set("pad_sensitivity", (float)v), v => $"{v:0.0}×");
        Slider(pad, "Gamepad deadzone", 0.0, 0.4, GamePrefs.PadDeadzone, v => GamePrefs.Set("pad_deadzone", (float)v), v => $"{v * 100:0} %");

        var toggles = Grid(page, "Toggle or hold", "");
        Toggle(toggles, "Boost: toggle", GamePrefs.ToggleBoost, v => GamePrefs.Set("toggle_boost", v), "On: press once to switch; off: hold");
        Toggle(toggles, "Fine aim: toggle", GamePrefs.ToggleFineAim, v => GamePrefs.Set("toggle_fine_aim", v), "On: press once to switch; off: hold");
        Toggle(toggles, "Sprint (on foot): toggle", GamePrefs.ToggleSprint, v => GamePrefs.Set("toggle_sprint", v), "On: press once to switch; off: hold");

        page.AddChild(SectionHeader("Key bindings", "click, then press a key / button; Esc cancels"));
        // Four columns hold two label and button pairs per row.
        var bg = new GridContainer { Name = "Bindings", Columns = 4, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        bg.AddThemeConstantOverride("h_separation", 12);
        page.AddChild(bg);
        // Cleared before the grids are refilled, so the map only holds buttons from this build.
        _bindButtons.Clear();
        foreach (var (action, label, _, _) in GameSettings.Actions)
        {
            var l = Label(label, 13, null);
            l.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            bg.AddChild(l);
            var a = action;
            // Clicking a binding button starts listening for that action; the capture itself
            // happens in _Input.
            var b = Button(GameSettings.EventText(action), () => Listen(a));
            b.CustomMinimumSize = new Vector2(150, 0);
            bg.AddChild(b);
            _bindButtons[action] = b;
        }

        // Named action groups; only actions that exist in the input map.
        foreach (var (gname, actions) in ExtBindings.Groups)
        {
            page.AddChild(SectionHeader(TutorialText.T(gname), string.Empty));
            var grid = new GridContainer { Name = "Bindings_" + gname, Columns = 4, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            grid.AddThemeConstantOverride("h_separation", 12);
            page.AddChild(grid);
            // Actions listed in a group but not defined in the input map are left out and get no
            // button.
            foreach (var action in actions.Where(x => InputMap.HasAction(x)))
            {
                var l = Label(TutorialText.T("act." + action), 13, null);
                l.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                grid.AddChild(l);
                var a = action;
                var b = Button(GameSettings.EventText(action), () => Listen(a));
                b.CustomMinimumSize = new Vector2(150, 0);
                grid.AddChild(b);
                _bindButtons[action] = b;
            }
        }
        // Resets both binding sets and repaints the buttons right away, without rebuilding the
        // page.
        page.AddChild(Button("Reset bindings to defaults", () => { GameSettings.ResetBindings(); ExtBindings.Reset(); RefreshBindings(); }));
        // The first refresh colours unbound and conflicting buttons as soon as the page is built.
        RefreshBindings();
    }

    private void Listen(string action)
    {
        _listening = action;
        // The prompt replaces the binding text until a press, or Esc, makes RefreshBindings
        // restore it.
        _bindButtons[action].Text = "press a key…";
    }

    private void RefreshBindings()
    {
        // Text is refreshed first, because the conflict check groups actions by this displayed
        // text.
        foreach (var (a, b) in _bindButtons) b.Text = GameSettings.EventText(a);
        // Groups actions by their displayed binding text. For example, if Jump and Boost both show
        // "Space", the "Space" entry holds both actions.
        var byText = _bindButtons.GroupBy(kv => kv.Value.Text).ToDictionary(g => g.Key, g => g.Select(kv => kv.Key).ToList());
        foreach (var (action, b) in _bindButtons)
        {
            // Binding text that is empty, "-", "none" in any case, or "(unbound)" counts as
            // unbound.
            var unbound = b.Text.Length == 0 || b.Text == "-" || b.Text.Equals("none", StringComparison.OrdinalIgnoreCase) || b.Text == "(unbound)";
            var shared = byText.GetValueOrDefault(b.Text) ?? [];
            var conflict = !unbound && shared.Count > 1;
            b.RemoveThemeColorOverride("font_color");
            // Unbound buttons show red and conflicting ones amber; the override is removed first
            // so a fixed binding goes back to the theme colour.
            if (unbound || conflict) b.AddThemeColorOverride("font_color", unbound ? Red : Amber);
            b.TooltipText = unbound ? "Unbound: click to assign a key"
                : conflict ? "Conflict: also bound to " + string.Join(", ", shared.Where(x => x != action))
                : "Click, then press a key or mouse button (Esc cancels)";
        }
    }

    public override void _Input(InputEvent e)
    {
        // Hidden panels ignore input, so the shortcuts and binding capture only work while the
        // panel is on screen.
        if (!IsVisibleInTree()) return;
        // With no rebind pending, only page switching is handled and every other event passes
        // through.
        if (_listening == null)
        {
            // RB / LB or Ctrl+Tab switch pages while the tabs are up; the press is consumed
            int dir = e is InputEventJoypadButton { Pressed: true, ButtonIndex: JoyButton.RightShoulder } ? 1
                : e is InputEventJoypadButton { Pressed: true, ButtonIndex: JoyButton.LeftShoulder } ? -1
                : e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Tab, CtrlPressed: true } ktab ? (ktab.ShiftPressed ? -1 : 1) : 0;
            if (dir != 0)
            {
                // Adding Pages.Length before the modulo keeps the index non-negative: from
                // Graphics (index 0) with dir -1, (0-1+6)%6 = 5, which is Network.
                int i = (Array.IndexOf(Pages, _page) + dir + Pages.Length) % Pages.Length;
                ShowPage(Pages[i]);
                FocusFirst();
                GetViewport().SetInputAsHandled();
            }
            return;
        }
        // Only presses count; key releases and echoes of other events are not captured.
        if (e is InputEventKey k && k.Pressed)
        {
            // Escape cancels the rebind and leaves the existing binding unchanged.
            if (k.Keycode != Key.Escape)
            {
                // Stores the physical key so the binding depends on key position rather than
                // layout, falling back to the logical keycode when no physical code is reported.
                var captured = new InputEventKey { PhysicalKeycode = k.PhysicalKeycode != Key.None ? k.PhysicalKeycode : k.Keycode };
                // Grouped extra actions are rebound through ExtBindings and all others through
                // GameSettings. A non-null result names the action that lost this key.
                var stolen = ExtBindings.All.Contains(_listening!) ? ExtBindings.Rebind(_listening!, captured) : GameSettings.Rebind(_listening!, captured);
                if (stolen != null) UiToast.Show("Key moved from '" + stolen + "' (now unbound).", Amber, 4.0f);
            }
            // Listening ends after any key press, including Escape, and the press is consumed so
            // it does not also act in the game or the menu.
            _listening = null;
            RefreshBindings();
            GetViewport().SetInputAsHandled();
        }
        else if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex is not (MouseButton.WheelUp or MouseButton.WheelDown))
        {
            // Wheel events are excluded above, so scrolling the page does not bind the wheel. Only
            // the button index is copied into the new event.
            var press = new InputEventMouseButton { ButtonIndex = mb.ButtonIndex };
            // Uses the same routing as keys, but a key taken from another action gets no toast
            // here.
            if (!ExtBindings.All.Contains(_listening!)) GameSettings.Rebind(_listening!, press); else ExtBindings.Rebind(_listening!, press);
            _listening = null;
            RefreshBindings();
            GetViewport().SetInputAsHandled();
        }
    }

    private void BuildGameplay(VBoxContainer page)
    {
        var cam = Grid(page, "Camera", "");
        // Camera distance is shown as a multiplier, for example 1.5 shows as "1.5×".
        Slider(cam, "Default camera distance", 0.6, 2.5, GameSettings.ChaseZoom,
            v => { GameSettings.ChaseZoom = (float)v; GameSettings.Save(); }, v => $"{v:0.0}×");
        // Reads the raw pref value and converts it, since this setting has no typed property.
        Slider(cam, "Camera shake", 0, 1, GamePrefs.Get("camera_shake").AsSingle(), v => GamePrefs.Set("camera_shake", (float)v));
        Toggle(cam, "First-person hands", GamePrefs.FpHands, v => GamePrefs.Set("fp_hands", v),
            "Show your arms and hands when walking, seated at a console and in EVA");
        Toggle(cam, "Head bob when walking", GamePrefs.Get("head_bob").AsBool(), v => GamePrefs.Set("head_bob", v),
            "Subtle camera bob while walking aboard (always off with reduce camera shake / reduce screen effects)");

        var hud = Grid(page, "HUD", "");
        Slider(hud, "HUD scale", 0.75, 1.5, GamePrefs.HudScale, v => GamePrefs.Set("hud_scale", (float)v), v => $"{v * 100:0} %", 0.05);
        Slider(hud, "HUD opacity", 0.3, 1.0, GamePrefs.HudOpacity, v => GamePrefs.Set("hud_opacity", (float)v), v => $"{v * 100:0} %", 0.05);
        Toggle(hud, "Damage numbers", GamePrefs.DamageNumbers, v => GamePrefs.Set("damage_numbers", v));
        Toggle(hud, "Ship hologram (damage view)", GameSettings.ShowHologram, v => { GameSettings.ShowHologram = v; GameSettings.Save(); },
            "Raid HUD: holographic damage view of your ship (also collapses with its key in raids)");
        Toggle(hud, "Tutorial hints", GamePrefs.TutorialHints, v => GamePrefs.Set("tutorial_hints", v),
            "Context hints and the first-run tutorial prompt");

        var lang = Grid(page, "Language", "");
        // Index 1 shows when the current language is "de" and 0 otherwise; picking an item stores
        // the matching entry of TutorialText.Languages.
        Option(lang, "Language", "Client language (English / German)", ["English", "Deutsch"],
            TutorialText.Lang == "de" ? 1 : 0, i => TutorialText.Lang = TutorialText.Languages[i]);
    }

    private void BuildAccessibility(VBoxContainer page)
    {
        var ui = Grid(page, "Interface", "");
        // Parsed with the invariant culture, so "0.9" becomes "90 %" whatever the system locale.
        // The "auto" entry is labelled "Auto".
        var scaleLabels = UiScale.Options.Select(o => o == "auto" ? "Auto" : $"{float.Parse(o, System.Globalization.CultureInfo.InvariantCulture) * 100:0} %");
        // The root viewport is passed to UiScale.Set so the new scale applies to it.
        Option(ui, "UI scale", "Interface size. Auto: 100 % up to 1080p, 90 % at 1440p, 80 % at 2160p",
            scaleLabels, Math.Max(0, Array.IndexOf(UiScale.Options, UiScale.Current)), i => UiScale.Set(GetTree().Root, UiScale.Options[i]));
        // Notification duration uses a 0.25 step, so the slider moves 0.5, 0.75 … 3.0.
        Slider(ui, "Notification duration", 0.5, 3.0, GamePrefs.NotifyDuration, v => GamePrefs.Set("notify_duration", (float)v), v => $"{v:0.0}×", 0.25);

        var access = Grid(page, "Color & motion", "");
        // Stored identifiers, kept in the same order as the display labels below; the picked index
        // maps through this array.
        string[] modes = ["off", "protanopia", "deuteranopia", "tritanopia"];
        // After a new mode is stored, the page is rebuilt so the IFF swatches below show the new
        // colours.
        Option(access, "Colorblind mode", "Friend / foe / neutral colors of the IFF markers and HUD",
            ["Off", "Protanopia (red-weak)", "Deuteranopia (green-weak)", "Tritanopia (blue-weak)"],
            Math.Max(0, Array.IndexOf(modes, GamePrefs.Colorblind)), i => { GamePrefs.Set("colorblind", modes[i]); Build("Accessibility"); });
        // The label fills the first grid column, and the swatch row added below fills the second.
        RowLabel(access, "IFF preview");
        var swatches = HBox(6);
        // The three swatch colours are read once when the page is built, which is why the
        // colorblind option rebuilds the page.
        var (fr, en, nt) = GamePrefs.IffColors;
        swatches.AddChild(Chip("FRIEND", "■", fr));
        swatches.AddChild(Chip("HOSTILE", "■", en));
        swatches.AddChild(Chip("NEUTRAL", "■", nt));
        access.AddChild(swatches);
        Toggle(access, "Reduce flashing", GamePrefs.ReduceFlashing, v => GamePrefs.Set("reduce_flashing", v),
            "Softer muzzle flashes, explosions, alarms and blinking lights");
        Toggle(access, "Reduce screen effects", GamePrefs.ReduceScreenEffects, v => { GamePrefs.Set("reduce_screen_effects", v); GamePrefs.ApplyScreenEffects(); },
            "No jump tunnel, screen shake or FOV kicks (world flashes stay)");
        Toggle(access, "Reduce camera shake", GamePrefs.Get("reduce_shake").AsBool(), v => GamePrefs.Set("reduce_shake", v), "Overrides the camera shake slider (no shake)");
    }

    private void BuildNetwork(VBoxContainer page)
    {
        var mm = Grid(page, "Matchmaking", "");
        // Region codes line up by index with the display labels; an unknown saved region selects
        // Auto.
        string[] regions = ["auto", "eu", "na", "asia"];
        Option(mm, "Region preference", "Preferred matchmaking region (Auto: lowest ping)",
            ["Auto (lowest ping)", "Europe", "North America", "Asia"], Math.Max(0, Array.IndexOf(regions, GamePrefs.Region)),
            i => GamePrefs.Set("region", regions[i]));

        var diag = Grid(page, "Diagnostics", "");
        Toggle(diag, "Show ping", GamePrefs.ShowPing, v => GamePrefs.Set("show_ping", v));
        Toggle(diag, "Network graph", GamePrefs.NetGraph, v => GamePrefs.Set("net_graph", v), "Small graph of ping, jitter and packet loss in raids");

        // Shows the API URL configured in GameSettings, as read text.
        Note(page, "Server: " + GameSettings.ApiUrl);
    }

    /* ---- graphics ------------------------------------------------------- */
    private readonly List<OptionButton> _gfx = [];
    /// <summary>
    /// Assigned in BuildGraphics; ChangeWindow, CloseKeep and FillResolutions use them only after
    /// that build.
    /// </summary>
    private OptionButton _mode = null!, _res = null!, _monitor = null!, _preset = null!;
    /// <summary>
    /// Resolution list behind _res, kept in the same order as its items, so an option index maps
    /// straight to a size.
    /// </summary>
    private List<Vector2I> _resList = [];

    private void BuildGraphics(VBoxContainer root)
    {
        // When display settings are restricted, window changes are only saved. This note warns
        // about that at the top of the page.
        if (DisplaySettings.Restricted)
            Note(root, "Test / windowed run: window changes are saved but not applied (command-line flags win).", Amber);

        var cols = HBox(28);
        root.AddChild(cols);
        var left = VBox(8); var right = VBox(8);
        left.SizeFlagsHorizontal = right.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        cols.AddChild(left);
        cols.AddChild(right);

        var win = Grid(left, "Window", "asks to keep");
        // The enum value is used as the item index, so the items must follow the WindowModeOpt
        // order.
        _mode = Option(win, "Window mode", "Borderless fullscreen is the default; exclusive fullscreen uses the resolution below",
            ["Borderless fullscreen", "Exclusive fullscreen", "Windowed"], (int)DisplaySettings.Mode,
            i => ChangeWindow(() => DisplaySettings.Mode = (DisplaySettings.WindowModeOpt)i));
        // At least one monitor is always listed, even if the display server reports none.
        int screens = Math.Max(1, DisplayServer.GetScreenCount());
        // Each entry shows its number starting at 1, the screen size and a "(primary)" mark. A
        // stored monitor below 0 selects the primary screen.
        _monitor = Option(win, "Monitor", "Display the game window on this monitor",
            Enumerable.Range(0, screens).Select(s => $"Monitor {s + 1}  ·  {DisplayServer.ScreenGetSize(s).X}×{DisplayServer.ScreenGetSize(s).Y}"
                + (s == DisplayServer.GetPrimaryScreen() ? "  (primary)" : "")),
            DisplaySettings.Monitor < 0 ? DisplayServer.GetPrimaryScreen() : DisplaySettings.Monitor,
            i => ChangeWindow(() => DisplaySettings.Monitor = i));
        // Created empty; FillResolutions fills it right after and again after every window change.
        _res = Option(win, "Resolution", "Window size (windowed) or display mode (exclusive fullscreen); borderless always uses the monitor's resolution",
            [], 0, i => ChangeWindow(() => DisplaySettings.Resolution = _resList[i]));
        FillResolutions();

        var frame = Grid(left, "Frame rate", "applied immediately");
        Option(frame, "VSync", "Adaptive: syncs when fast enough, tears instead of stuttering when not", ["On", "Adaptive", "Off"],
            (int)DisplaySettings.Vsync, i => { DisplaySettings.Vsync = (DisplaySettings.VsyncOpt)i; Rendering(); });
        // -1 means the saved cap is not one of the preset values, so the custom entry is selected.
        int fpsIdx = Array.IndexOf(DisplaySettings.FpsOptions, DisplaySettings.FpsLimit);
        // The spin box starts at the saved cap, or at 90 when the cap is 0 or below, and is shown
        // only when the custom entry is selected.
        var custom = new SpinBox { MinValue = 30, MaxValue = 500, Step = 1, Value = DisplaySettings.FpsLimit > 0 ? DisplaySettings.FpsLimit : 90, Suffix = "fps",
            Visible = fpsIdx < 0, TooltipText = "Custom frame-rate cap" };
        // "Custom…" is appended after the presets, so its index equals FpsOptions.Length; with
        // four presets it is index 4.
        Option(frame, "FPS limit", "Frame-rate cap (off = unlimited)",
            DisplaySettings.FpsOptions.Select(f => f == 0 ? "Off" : $"{f} fps").Append("Custom…"),
            fpsIdx < 0 ? DisplaySettings.FpsOptions.Length : fpsIdx,
            i => { custom.Visible = i == DisplaySettings.FpsOptions.Length;
                // Selecting Custom applies the spin box value; selecting a preset applies that
                // preset's value.
                DisplaySettings.FpsLimit = custom.Visible ? (int)custom.Value : DisplaySettings.FpsOptions[i]; Rendering(); });
        // The spin box applies and saves directly and does not call Changed.
        custom.ValueChanged += v => { DisplaySettings.FpsLimit = (int)v; Rendering(); };
        // An empty cell fills the label column so the spin box sits under the option lists.
        frame.AddChild(new Control());
        frame.AddChild(custom);

        var image = Grid(left, "Image quality", "applied immediately");
        // The slider's own setter does nothing; the ValueChanged handler added below stores the
        // value and applies it.
        var scale = Slider(image, "Render scale", 0.5, 1.0, DisplaySettings.RenderScale, _ => { }, v => $"{v * 100:0} %", 0.05);
        scale.TooltipText = "3D resolution relative to the window; the interface stays sharp";
        var up = Option(image, "Upscaling", "How the lower render resolution is scaled up (only below 100 %)",
            ["AMD FSR 2", "AMD FSR 1", "Bilinear"], (int)DisplaySettings.Upscale, i => { DisplaySettings.Upscale = (DisplaySettings.UpscaleOpt)i; Rendering(); });
        // Upscaling is disabled at full render scale, where the 0.999 threshold avoids float
        // rounding problems.
        up.Disabled = DisplaySettings.RenderScale >= 0.999f;
        // Each scale change updates the stored scale, re-enables or disables upscaling and applies
        // the rendering.
        scale.ValueChanged += v => { DisplaySettings.RenderScale = (float)v; up.Disabled = v >= 0.999; Rendering(); };
        Option(image, "Anti-aliasing", "FXAA is cheap; TAA is smoother but softer; MSAA smooths geometry edges",
            ["Off", "FXAA", "TAA", "MSAA 2×", "MSAA 4×"], (int)DisplaySettings.Aa, i => { DisplaySettings.Aa = (DisplaySettings.AaOpt)i; Rendering(); });
        Slider(image, "Field of view", 55, 110, GameSettings.Fov, v => { GameSettings.Fov = (float)v; GameSettings.Save(); }, v => $"{v:0}°", 1);

        var g = Grid(right, "Detail", "preset or individual options");
        // Presets 0–3 apply and update every detail option. Picking Custom (4) applies nothing and
        // reselects the current quality.
        _preset = Option(g, "Quality preset", "Sets all options below; changing one makes it Custom",
            ["Low", "Medium", "High", "Ultra", "Custom"], (int)DisplaySettings.Quality,
            i => { if (i < 4) { DisplaySettings.SetPreset((DisplaySettings.QualityOpt)i); SyncGfx(); Rendering(); } else _preset.Select((int)DisplaySettings.Quality); });
        _gfx.Clear();
        // Builds one option row for each detail setting.
        for (int i = 0; i < DisplaySettings.GfxLabels.Length; i++)
        {
            var opt = (DisplaySettings.Gfx)i;
            // Changing one detail level reselects the preset list from DisplaySettings.Quality,
            // which then shows whatever quality level DisplaySettings reports after the change.
            _gfx.Add(Option(g, DisplaySettings.GfxLabels[i], DisplaySettings.GfxLabels[i] + " quality",
                DisplaySettings.GfxLevels[i], DisplaySettings.Level(opt), x => { DisplaySettings.SetLevel(opt, x); _preset.Select((int)DisplaySettings.Quality); Rendering(); }));
        }
        // Fog quality is saved to GameSettings; its tooltip says it takes effect from the next
        // raid.
        Option(g, "Raid fog quality", "Volumetric fog in raids (takes effect on the next raid; --fog-quality N overrides)",
            ["Low", "Medium", "High"], GameSettings.FogQuality, i => { GameSettings.FogQuality = i; GameSettings.Save(); });
        // The stored value is one less than the item index: -1 shows as Auto (item 0), and picking
        // High (index 3) stores 2.
        Option(g, "Interior lighting", "Ship interiors (takes effect on the next interior: raid first person or Test Walk). "
            + "Auto follows the quality preset.\nLow: no interior shadows, no reflections\nMedium: 1 shadowed light + room reflections"
            + "\nHigh: 2 shadowed lights, screen-space reflections, indirect light\nUltra: 4 shadowed lights, finer reflections, light haze in large rooms",
            ["Auto (preset)", "Low", "Medium", "High", "Ultra"], GamePrefs.InteriorLighting + 1,
            i => { GamePrefs.Set("interior_lighting", i - 1); GamePrefs.ApplyInteriorLighting(); });
    }

    private void SyncGfx()
    {
        // Selects each detail option from DisplaySettings.Levels at the same index, without going
        // through the pick callbacks.
        for (int i = 0; i < _gfx.Count; i++) _gfx[i].Select(DisplaySettings.Levels[i]);
    }

    /// <summary>Rendering changes apply live and persist at once.</summary>
    private void Rendering()
    {
        // Applies to the root viewport and saves straight away, in addition to the debounced save
        // scheduled through Changed.
        DisplaySettings.ApplyRendering(GetTree().Root);
        DisplaySettings.Save();
    }

    private void FillResolutions()
    {
        // The list depends on the selected monitor, so a monitor change refills it.
        _resList = DisplaySettings.Resolutions(DisplaySettings.Monitor);
        // The current resolution is appended if the monitor does not list it, so the selection
        // below always finds an index.
        if (!_resList.Contains(DisplaySettings.Resolution)) _resList.Add(DisplaySettings.Resolution);
        _res.Clear();
        // The first entry is marked "(native)".
        foreach (var r in _resList) _res.AddItem($"{r.X} × {r.Y}" + (r == _resList[0] ? "  (native)" : ""));
        _res.Select(_resList.IndexOf(DisplaySettings.Resolution));
        // Borderless mode disables the resolution list.
        _res.Disabled = DisplaySettings.Mode == DisplaySettings.WindowModeOpt.Borderless;
    }

    /// <summary>
    /// Open keep-or-revert dialog, or null when none is pending; _Process counts down only while it
    /// is set.
    /// </summary>
    private UiDialog? _keep;
    /// <summary>
    /// Seconds left before the change reverts on its own; reset to 15 on every window change.
    /// </summary>
    private double _keepLeft;
    /// <summary>
    /// Mode, resolution and monitor from before the first unconfirmed change; a revert restores all
    /// three.
    /// </summary>
    private (DisplaySettings.WindowModeOpt, Vector2I, int) _keepRevert;

    private void ChangeWindow(Action change)
    {
        // Captures all three window values before the change; ChangeWindow keeps them only when no
        // confirmation is pending.
        var old = (DisplaySettings.Mode, DisplaySettings.Resolution, DisplaySettings.Monitor);
        change();
        // Refilled after every change, because a new monitor or mode alters the list or whether it
        // is enabled.
        FillResolutions();
        // In restricted runs the change is saved but not applied, and no dialog opens.
        if (DisplaySettings.Restricted)
        {
            DisplaySettings.Save();
            UiToast.Show("Display mode saved; it applies on the next normal start.", Amber, 4.0f);
            return;
        }
        if (_keep == null) _keepRevert = old;  // first change remembers the pre-change mode (chained changes keep it)
        DisplaySettings.ApplyWindow();
        // A second change while a dialog is open hides the old one and opens a new one with a full
        // countdown.
        _keep?.Hide();
        _keepLeft = 15;
        _keep = UiDialog.Show(this, "Keep these settings?", KeepText(), null, UiDialog.Kind.Warning,
            new UiDialog.ButtonSpec("Revert", () => CloseKeep(false), Cancel: true),
            new UiDialog.ButtonSpec("Keep", () => CloseKeep(true), Primary: true));
    }

    /// <summary>
    /// Rounded up, so 14.2 seconds left shows as "15 s".
    /// </summary>
    private string KeepText() => Loc.F("The display mode changed. Reverting in {0} s.", Math.Ceiling(_keepLeft));

    private void UpdateKeepText()
    {
        _keep?.SetMessage(KeepText());
    }

    private void CloseKeep(bool keep)
    {
        // Returns early if the dialog was already closed by a button or by the timeout, so a
        // second call does nothing.
        if (_keep == null) return;
        var dialog = _keep;
        // Cleared before hiding so that _Process stops counting down right away.
        _keep = null;
        if (GodotObject.IsInstanceValid(dialog) && dialog.Visible) dialog.Hide();
        // A revert restores all three values, applies them and resyncs the window option lists
        // with the restored values.
        if (!keep)
        {
            (DisplaySettings.Mode, DisplaySettings.Resolution, DisplaySettings.Monitor) = _keepRevert;
            DisplaySettings.ApplyWindow();
            _mode.Select((int)DisplaySettings.Mode);
            _monitor.Select(DisplaySettings.Monitor < 0 ? DisplayServer.GetPrimaryScreen() : DisplaySettings.Monitor);
            FillResolutions();
        }
        // Saves both on keep and on revert.
        DisplaySettings.Save();
    }

    public override void _Process(double delta)
    {
        // Counts down only while a keep dialog is open.
        if (_keep == null) return;
        _keepLeft -= delta;
        UpdateKeepText();
        // When the countdown runs out, the change is reverted exactly as if Revert had been
        // clicked.
        if (_keepLeft <= 0) CloseKeep(false);
    }
}
