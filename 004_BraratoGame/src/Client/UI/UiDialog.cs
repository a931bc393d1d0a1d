/*
 * Builds a modal dialog on top of ConfirmationDialog but hides its built-in text and buttons and
 * draws its own card: a heading, the message, an optional detail line and a row of buttons built
 * from ButtonSpec records. Confirm, Alert and Show set the fields in the object initializer before
 * AddChild, because _Ready reads them to build the widgets, and then call Open. Open adds a
 * dimming layer and defers the popup. Button presses, Enter and escape end in Run, where the _done
 * flag lets only the first action run. Any hide frees both the dialog and the dim layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Game.Common;

namespace Brarato.Game.Client.UI;

/// <summary>Styled, keyboard-operable replacement for Godot's bare ConfirmationDialog.</summary>
public partial class UiDialog : ConfirmationDialog
{
    public enum Kind { Info = 0, Warning = 1, Danger = 2, Error = 3 }

    /// <summary>
    /// Primary and Danger buttons go through the Confirmed signal and Cancel buttons through
    /// Canceled; any other button calls Run directly. A null OnPressed only closes the dialog.
    /// </summary>
    public sealed record ButtonSpec(string Text, Action? OnPressed, bool Primary = false, bool Danger = false, bool Cancel = false);
    private string _title = string.Empty, _message = string.Empty;
    private string? _detail;
    private List<ButtonSpec> _buttons = new();
    private Kind _kind; private CanvasLayer? _dim; private Button? _primary; private Label? _msg;
    private bool _done; // guards against double invocation

    /// <summary>
    /// Before _Ready has built _msg, only the stored text changes, and _Ready shows it later.
    /// </summary>
    public void SetMessage(string text) { _message = text; if (_msg != null) _msg.Text = text; }

    /// <summary>
    /// The cancel spec comes first, so it sits left of the confirm button in the end-aligned row. A
    /// danger confirm is not Primary, but its Danger flag still makes it the target of Confirmed.
    /// </summary>
    public static UiDialog Confirm(Node host, string title, string message, string yesText,
                                   Action yes, string noText = "Cancel", bool danger = false,
                                   string? detail = null)
        => Show(host, title, message, detail, danger ? Kind.Danger : Kind.Info,
                new ButtonSpec(noText, null, Cancel: true),
                new ButtonSpec(yesText, yes, Primary: !danger, Danger: danger));

    public static UiDialog Alert(Node host, string title, string message, Kind kind = Kind.Error, string? detail = null)
        => Show(host, title, message, detail, kind, new ButtonSpec("OK", null, Primary: true));

    public static UiDialog Show(Node host, string title, string message, string? detail, Kind kind,
                                params IEnumerable<ButtonSpec> buttons)
    {
        var d = new UiDialog { _title = title, _message = message, _detail = detail, _kind = kind,
                               _buttons = buttons.ToList(), Name = "UiDialog" };
        host.AddChild(d);
        d.Open();
        return d;
    }

    public override void _Ready()
    {
        Borderless = true; Transparent = true; TransparentBg = true; Exclusive = true;
        Unresizable = true;
        Title = Loc.T(_title);
        DialogText = string.Empty; // we draw our own
        AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        GetOkButton().Visible = false; GetCancelButton().Visible = false;

        // For example, Kind.Warning gives amber, and Info or any unlisted value gives cyan.
        var accent = _kind switch { Kind.Danger or Kind.Error => UiTheme.Red, Kind.Warning => UiTheme.Amber,
                                    _ => UiTheme.Cyan };
        var card = UiTheme.VBox(10);
        card.CustomMinimumSize = new Vector2(440, 0);
        var panel = (Widgets.FramePanel)UiTheme.PanelBox(card);
        panel.Name = "DialogCard";
        panel.Header = string.Empty;
        AddChild(panel);
        var heading = UiTheme.Label(Loc.T(_title).ToUpper(), 18, accent);
        heading.AddThemeFontOverride("font", UiTheme.Title);
        card.AddChild(heading);
        var rule = new ColorRect { Color = accent with { A = 0.45f }, CustomMinimumSize = new Vector2(0, 1) };
        card.AddChild(rule);
        _msg = UiTheme.Label(Loc.T(_message), 15, UiTheme.Text);
        _msg.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _msg.CustomMinimumSize = new Vector2(420, 0);
        card.AddChild(_msg);
        if (!string.IsNullOrEmpty(_detail))
        {
            var det = UiTheme.Data(Loc.T(_detail), 12, UiTheme.TextDim);
            det.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            det.CustomMinimumSize = new Vector2(420, 0);
            card.AddChild(det);
        }
        var row = UiTheme.HBox(10);
        row.Alignment = BoxContainer.AlignmentMode.End;
        row.Name = "DialogButtons";
        card.AddChild(row);
        foreach (var spec in _buttons)
        {
            var b = spec.Primary || spec.Danger
                ? UiTheme.ActionButton(spec.Text.ToUpperInvariant(), spec.Danger ? UiTheme.Red : UiTheme.Cyan, () => Press(spec))
                : UiTheme.Button(spec.Text, () => Press(spec));
            b.Name = spec.Cancel ? "DialogCancel" : spec.Primary || spec.Danger ? "DialogPrimary" : "DialogButton";
            b.FocusMode = Control.FocusModeEnum.All;
            b.CustomMinimumSize = new Vector2(Mathf.Max(120f, b.GetCombinedMinimumSize().X), 38);
            row.AddChild(b);
            // With several primary or danger specs, _primary keeps the last one, and PopupNow
            // gives that button the initial focus.
            if (spec.Primary || spec.Danger) _primary = b;
        }
        // With no primary or danger spec, Run receives null and only hides the dialog.
        Confirmed += () => Run(_buttons.FirstOrDefault(x => x.Primary || x.Danger));
        Canceled += () => Run(_buttons.FirstOrDefault(x => x.Cancel)); // X button / escape
        // Every hide, including the one in Run, reaches Cleanup, so the dialog cannot be reopened.
        VisibilityChanged += () => { if (!Visible) Cleanup(); };
    }

    private void Run(ButtonSpec? spec)
    {
        if (_done) return; _done = true;
        spec?.OnPressed?.Invoke();
        Hide();
    }

    private void Press(ButtonSpec spec)
    {
        // Cancel buttons play the click sound and all other buttons play the confirm sound, at -6.
        GameAssets.Play2D(this, spec.Cancel ? "ui_click" : "ui_confirm", -6);
        if (spec.Primary || spec.Danger) EmitSignal(SignalName.Confirmed);
        else if (spec.Cancel) EmitSignal(SignalName.Canceled);
        else Run(spec);
    }

    private void Open()
    {
        // The full-window ColorRect uses MouseFilter Stop, so clicks do not reach controls
        // underneath while the dialog is open.
        _dim = new CanvasLayer { Name = "DialogDim", Layer = 95 };
        _dim.AddChild(new ColorRect { Color = new Color(0.01f, 0.015f, 0.03f, 0.6f),
            AnchorRight = 1, AnchorBottom = 1, MouseFilter = Control.MouseFilterEnum.Stop });
        // The dim layer goes under the tree root, not the host, so it covers the whole window and
        // outlives the host if Cleanup frees it first.
        GetTree().Root.AddChild(_dim);
        (Callable.From(PopupNow)).CallDeferred();
    }

    private void PopupNow()
    {
        // The deferred call can run after the dialog has already been freed.
        if (!GodotObject.IsInstanceValid(this)) return;
        // ResetSize shrinks the window to its content's minimum size before it is centred.
        ResetSize();
        PopupCentered();
        _primary?.GrabFocus();
    }

    public override void _Input(InputEvent e)
    {
        if (!Visible) return;
        // When a Button has focus, Enter is left to that button's own press; otherwise it confirms
        // and is marked handled.
        if (e.IsActionPressed("ui_accept") && GetViewport().GuiGetFocusOwner() is not Button)
        {
            EmitSignal(SignalName.Confirmed);
            GetViewport().SetInputAsHandled();
        }
    }

    private void Cleanup()
    {
        if (_dim != null && GodotObject.IsInstanceValid(_dim)) _dim.QueueFree();
        _dim = null;
        QueueFree();
    }
}
