using Brarato.Game.Common;
using Godot;
using System;
using System.Linq;

namespace Brarato.Game.Client.UI;

/// <summary>The escape menu. Every running game keeps going (multiplayer never pauses), so wherever
/// the scene is, one open game menu can cover it - the caller just supplies a few actions.
/// Main view: Resume / Settings / How to play / Controls / (Leave raid / Log out / Quit).
/// Settings view: the shared SettingsPanel.</summary>
public partial class GameMenu : Control
{
    /// <summary>What the host wires up. LeaveRaid is the destructive in-raid exit (multiplayer
    /// keeps running); Logout returns to the login screen.</summary>
    public sealed class Options
    {
        public bool InRaid;
        public bool OpenSettings;
        public Action HowToPlay, Controls, Logout, LeaveRaid;
    }
    public static GameMenu Current { get; private set; }
    public static bool IsOpen => Current != null && GodotObject.IsInstanceValid(Current);

    public SettingsPanel Settings { get; private set; }
    Options _opt = new();
    Control _main, _settingsCard;
    bool _settingsOnly;

    public static event Action Opened, Closed;

    /// <summary>Parented into 'host' (any Control, or any Node - then a top-most CanvasLayer is
    /// added in between).</summary>
    public static GameMenu Open(Node host, Options opt = null)
    {
        // Closing any open menu first keeps at most one instance, so Current always refers to the
        // newest.
        Close();
        var m = new GameMenu { Name = "GameMenu", _opt = opt ?? new Options() };
        // A menu opened straight into settings has no main view to return to, so Back closes it
        // instead.
        m._settingsOnly = m._opt.OpenSettings;
        if (host is Control) host.AddChild(m);
        else
        {
            // A plain Node host gets its own canvas layer so the menu draws above lower-numbered
            // canvas layers; Close frees this layer along with the menu.
            var lay = new CanvasLayer { Name = "GameMenuLayer", Layer = 50 };
            host.AddChild(lay);
            lay.AddChild(m);
        }
        Current = m;
        Opened?.Invoke();
        return m;
    }

    public static void Close()
    {
        // A freed instance also counts as closed; clearing Current drops the stale reference.
        if (!IsOpen) { Current = null; return; }
        var m = Current;
        // Cleared before freeing and raising Closed, so handlers already see IsOpen as false and a
        // nested Close does nothing.
        Current = null;
        // Free the whole layer when the menu owns one.
        (m.GetParent() is CanvasLayer lay && lay.Name == "GameMenuLayer" ? (Node)lay : m).QueueFree();
        // QueueFree only frees at the end of the frame, so hiding now removes the menu from view
        // at once.
        m.Visible = false;
        Closed?.Invoke();
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;                          // a modal layer (dims and blocks)
        // Added first so it draws behind both cards. The dimmer is lighter in a raid, so the
        // running game stays more visible. It ignores the mouse, so clicks on it reach this
        // control's _GuiInput.
        AddChild(new ColorRect { Color = new Color(0.01f, 0.02f, 0.04f, _opt.InRaid ? 0.45f : 0.62f),
                                 MouseFilter = MouseFilterEnum.Ignore, AnchorRight = 1, AnchorBottom = 1 });
        BuildMain();
        BuildSettings();
        if (_settingsOnly) ShowSettings();
        else ShowMain();
        // This only picks the page inside the panel; the view shown was already chosen above.
        var page = Args.Get("--settings-page");
        if (page != null && Settings != null) Settings.ShowPage(page);
    }

    static Control Centered(Control c)
    {
        // The full-rect container ignores the mouse so clicks beside the card fall through to the
        // menu's own click swallowing.
        var cc = new CenterContainer { AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Ignore };
        cc.AddChild(c);
        return cc;
    }

    void BuildMain()
    {
        var v = UiTheme.VBox(8);
        v.CustomMinimumSize = new Vector2(380, 0);
        var panel = UiTheme.PanelBox(v);
        panel.Name = "MenuCard";
        _main = Centered(panel);
        AddChild(_main);
        Button Btn(string text, Color accent, Action a, string tip, string name)
        {
            var b = UiTheme.ActionButton(text, accent, a, tip);
            b.Name = name;
            b.FocusMode = FocusModeEnum.All;                         // it is a modal layer: focus must stay in it
            b.CustomMinimumSize = new Vector2(0, 42);
            v.AddChild(b);
            return b;
        }
        var logo = Brand.Logo(120, this);
        logo.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        v.AddChild(logo);
        var t = UiTheme.Header(_opt.InRaid ? "Raid menu" : "Menu");
        t.HorizontalAlignment = HorizontalAlignment.Center;
        v.AddChild(t);
        if (_opt.InRaid)
            v.AddChild(UiTheme.Data("● Game continues in the background", 12, UiTheme.Amber));
        v.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4) });
        Btn("RESUME", UiTheme.Cyan, Close, "Back to the game (Esc)", "Resume");
        Btn("SETTINGS", UiTheme.Steel, ShowSettings,
            "Graphics, audio, controls, gameplay, accessibility, network", "Settings");
        // The menu closes before the host action runs, so the action sees IsOpen as false and
        // Closed already raised.
        Btn("HOW TO PLAY", UiTheme.Steel, () => { var a = _opt.HowToPlay; Close(); a?.Invoke(); },
            "Guided tour", "HowToPlay").Visible = _opt.HowToPlay != null;
        Btn("CONTROLS", UiTheme.Steel, () =>
        {
            // A host-supplied action wins; otherwise the shared reference card.
            if (_opt.Controls != null) _opt.Controls();
            else Tutorial.ControlsCard.Toggle(this);
        }, "Controls reference (current bindings)", "Controls");
        v.AddChild(new ColorRect { Color = UiTheme.Border with { A = 0.3f }, CustomMinimumSize = new Vector2(0, 1) });
        if (_opt.InRaid)
            Btn("LEAVE RAID", UiTheme.Red, () => Confirm("Leave raid?", LeaveRaidText, "Leave raid", () =>
            { var a = _opt.LeaveRaid; Close(); LeaveRaidConfirmed?.Invoke(); a?.Invoke(); }), "Abandon the raid", "LeaveRaid");
        // Inside a raid, logging out also leaves the raid, so it asks for confirmation first;
        // outside a raid it logs out at once.
        Btn(_opt.InRaid ? "RETURN TO MAIN MENU" : "LOG OUT", UiTheme.Amber, () =>
        {
            if (_opt.InRaid) Confirm("Return to main menu?", LeaveRaidText, "Leave and log out",
                () => { var a = _opt.Logout; Close(); LogoutRequested?.Invoke(); a?.Invoke(); });
            else { var a = _opt.Logout; Close(); LogoutRequested?.Invoke(); a?.Invoke(); }
        }, "Back to the login screen", "Logout");
        Btn("QUIT GAME", UiTheme.Red, () => Confirm("Quit game?",
            (_opt.InRaid ? "The game closes now.\n" + LeaveRaidText : "The game closes now."), "Quit",
            () => GetTree().Quit()), "Close Starfall Dominion", "Quit");
    }

    /// <summary>
    /// Shared by the leave, return-to-menu and in-raid quit confirmations.
    /// </summary>
    public static string LeaveRaidText =
        "Leaving ends your raid now. Your ship and everything in its cargo count as abandoned and are lost unless you have already extracted.";
    public static event Action LeaveRaidConfirmed, LogoutRequested;

    void BuildSettings()
    {
        var v = UiTheme.VBox(8);
        var avail = UiTheme.AvailSize(this);
        // The card is capped at 820x620 and keeps a 64x72 margin on smaller screens. For example,
        // 800x600 of available space gives a 736x528 card.
        v.CustomMinimumSize = new Vector2(Mathf.Min(820, avail.X - 64), Mathf.Min(620, avail.Y - 72));
        var panel = UiTheme.PanelBox(v);
        panel.Name = "SettingsCard";
        _settingsCard = Centered(panel);
        AddChild(_settingsCard);

        var head = UiTheme.HBox(8);
        var title = UiTheme.Header("Settings");
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);
        if (_opt.InRaid)
            head.AddChild(UiTheme.Data("● Game continues in the background", 12, UiTheme.Amber));
        var backBtn = UiTheme.SmallButton("✕ CLOSE", Back, "Back (Esc)");
        backBtn.Name = "SettingsBack";
        backBtn.CustomMinimumSize = new Vector2(96, 30);
        head.AddChild(backBtn);
        v.AddChild(head);

        Settings = new SettingsPanel { SizeFlagsVertical = SizeFlags.ExpandFill };
        v.AddChild(Settings);
    }

    public void ShowMain()
    {
        _main.Visible = true;
        _settingsCard.Visible = false;
        // Deferred so focus is grabbed after the view switch takes effect. The search is recursive
        // with owned=false, because nodes created in code have no owner.
        Callable.From(() => (_main.FindChild("Resume", true, false) as Control)?.GrabFocus()).CallDeferred();
    }
    public void ShowSettings()
    {
        _main.Visible = false;
        _settingsCard.Visible = true;
        Callable.From(() => Settings?.FocusFirst()).CallDeferred();
    }
    void Back()
    {
        // Esc goes back one view; from the main menu it resumes the game.
        // When opened straight into settings there is nothing to go back to, so it closes.
        if (_settingsCard.Visible && !_settingsOnly) ShowMain(); else Close();
    }
    void Confirm(string title, string text, string ok, Action yes)
    {
        UiDialog.Confirm(this, title, text, ok, yes).Name = "MenuConfirm";
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Esc, gamepad B and Start all go back one view. Marking the event handled keeps the game
        // behind from acting on it too.
        if (e.IsActionPressed("ui_cancel") || e is InputEventJoypadButton { Pressed: true } pb && pb.ButtonIndex is JoyButton.B or JoyButton.Start)
        { Back(); GetViewport().SetInputAsHandled(); }
    }

    // A modal layer: clicks that land on the dimmer must not reach the game behind it, so
    // swallow them (the menu buttons are parts of the panel, not the dimmer, and keep working).
    public override void _GuiInput(InputEvent e) => AcceptEvent();
}
