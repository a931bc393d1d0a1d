/*
 * Builds a full-screen overlay for the moment the player's ship is destroyed, then hands off to
 * the raid report. _Ready assembles a dim red tint and a centred column showing the cause, time
 * alive and kills, the shared action row, and buttons to continue or spectate. The Enter key and
 * the continue button both call ShowReport with the same Report.
 */
using System;
using FLib.Godot;
using Brarato.Game.Client.UI;
using Godot;

namespace Brarato.Game.Client.Raid;

/// <summary>Shown the instant your ship is destroyed — a brief, honest beat — then your report.</summary>
public partial class DeathScreen : Control
{
    /// <summary>
    /// Must be assigned before the node enters the tree, because _Ready reads it immediately.
    /// </summary>
    public RaidReport Report = null!;
    public RaidSession? Session;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stop keeps clicks from reaching the game view underneath this overlay.
        MouseFilter = MouseFilterEnum.Stop;
        Input.MouseMode = Input.MouseModeEnum.Visible;
        // The tint ignores the mouse so it does not swallow clicks meant for the buttons.
        AddChild(new ColorRect { Color = new Color(0.05f, 0, 0, 0.72f), MouseFilter = MouseFilterEnum.Ignore }.FullRect());
        var box = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore }.FullRect();
        AddChild(box);
        var col = UiTheme.VBox(12);
        col.CustomMinimumSize = new Vector2(560, 0);
        box.AddChild(col);
        col.AddChild(UiTheme.Label("✕ " + RaidText.T("death.killed"), 52, UiTheme.Red).Title().Named("Title").Centered());
        int dash = Report.Text.IndexOf(" — ", StringComparison.Ordinal);
        // Drops a short lead-in before " — ": with the dash at index 6, the text after the
        // three-character separator is shown; a dash at 0 or past 15 keeps the full text.
        col.AddChild(UiTheme.Label(dash is > 0 and < 16 ? Report.Text[(dash + 3)..] : Report.Text, 17).Named("Cause").Centered(true));
        // Integer division splits seconds: 125 gives 2 minutes and 5 seconds.
        col.AddChild(UiTheme.Label(RaidText.T("death.time", (int)Report.Seconds / 60, (int)Report.Seconds % 60, Report.Kills), 14, UiTheme.TextDim).Centered());
        // Passing null leaves the row with just Redeploy and Hangar.
        col.AddChild(PostRaidScreen.Actions(rejoin: null));
        var btns = UiTheme.HBox(8);
        btns.Alignment = BoxContainer.AlignmentMode.Center;
        btns.AddChild(UiTheme.SmallButton(RaidText.T("death.continue"), () => ClientApp.Instance.ShowReport(Report), "Raid report (Enter)").Named("Report").MinHeight(30));
        // Spectate is offered only while Session and its C are non-null and SquadAlive is above
        // zero.
        if (Session?.C is { SquadAlive: > 0 })
            btns.AddChild(UiTheme.SmallButton(RaidText.T("death.spectate"), () => Session.StartSpectate()).MinHeight(30));
        col.AddChild(btns);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Echo is excluded so a held Enter does not fire repeated report switches.
        if (e is InputEventKey { Pressed: true, Echo: false } k && k.Keycode is Key.Enter or Key.KpEnter)
        {
            GetViewport().SetInputAsHandled();
            ClientApp.Instance.ShowReport(Report);
        }
    }
}
