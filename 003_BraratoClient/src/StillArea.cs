/*
 * Drives the still's bench screen. The constructor lays out a drawing and a temperature slider in
 * the centre, and a scrolling column of readings, controls, repeat-run text and taken cuts on the
 * right; buttons and drops send station commands through the screen. Update fills all of this from
 * each server state, while Tick runs every frame to redraw the still and to hold back slider
 * sends. A dragged temperature goes into _targetPending and is sent a quarter second after the
 * last change. It then sits in _targetSent until the state's target comes within half a degree or
 * a second passes, and only then does the slider follow the server again. CutSlider maps 20 to 550
 * °C onto its width, snaps to 5 degree steps and to earlier cut marks, and reports the new value
 * through Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Brarato.Net;
using Godot;
using static System.FormattableString;

namespace Brarato.Client;

/// <summary>The still shown as what it is: a boiler with the column above it and the receiver below,
/// drawn true, tubes touching.</summary>
public sealed class StillArea : BenchArea
{
    private readonly StillDrawing _drawing;
    private readonly Label _targetText;
    private readonly CutSlider _slider;
    private readonly Label _now, _holding, _doing, _rate;
    private readonly Label _boiler, _receiver, _fuel;
    private readonly Button _light, _takeOver, _takeRest, _again;
    private readonly Label _againText, _running;
    private readonly Button _stop;
    private ScrollContainer? _rightScroll;
    private readonly VBoxContainer _centre = BenchStyle.Column(10);
    private readonly VBoxContainer _right = BenchStyle.Column(9);
    private readonly VBoxContainer _made = BenchStyle.Column(2);

    // What was last shown for the taken cuts, so the list is only rebuilt when it has really changed.
    private string _madeShown = "-";

    // A dragged temperature waits a moment before it is sent, and what was sent is held until the
    // state agrees with it.
    private double? _targetPending, _targetSent;
    /// <summary>
    /// _targetWait counts seconds since the last drag change and restarts at each one.
    /// _targetSentAgo counts seconds since the last send and keeps growing every tick, even when
    /// nothing is held.
    /// </summary>
    private double _targetWait, _targetSentAgo;

    public StillArea(BenchScreen screen) : base(screen)
    {
        _drawing = new StillDrawing(screen) { CustomMinimumSize = new Vector2(560, 330), SizeFlagsVertical = SizeFlags.ExpandFill };
        // Drops onto the drawing go through DroppedOn, which checks the place before asking for an
        // amount.
        _drawing.Zone = (place, item, at) => DroppedOn(place, item, at);
        _centre.AddChild(BenchStyle.Slate(_drawing, 0));

        VBoxContainer panel = BenchStyle.Column(6);
        HBoxContainer head = BenchStyle.Row(8);
        Label heading = BenchStyle.Heading("Hold the boiler at");
        heading.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(heading);
        _targetText = BenchStyle.Label("", 15, BenchStyle.AccentText, true);
        head.AddChild(_targetText);
        panel.AddChild(head);

        _slider = new CutSlider { CustomMinimumSize = new Vector2(0, 52) };
        // Each drag step restarts the quarter-second wait in Tick, so only the value where the
        // drag settles is sent; the label shows it at once.
        _slider.Changed += v => { _targetPending = v; _targetWait = 0; _targetText.Text = Invariant($"{v:0} °C"); };
        panel.AddChild(_slider);
        panel.AddChild(BenchStyle.Label("Gold marks are cuts taken here before. The red triangle is the thermometer.",
            12, BenchStyle.Faint, autowrap: true));
        _centre.AddChild(BenchStyle.Slate(panel, 12));

        _right.AddChild(BenchStyle.Heading("Readings"));
        // AddReading appends each row to _right as it is called, so this order is the order on
        // screen.
        _now = AddReading("Thermometer"); _holding = AddReading("Holding"); _doing = AddReading("Doing"); _rate = AddReading("Coming over");
        _boiler = AddReading("In the boiler"); _receiver = AddReading("In the receiver"); _fuel = AddReading("Fuel on the fire");
        _receiver.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _receiver.CustomMinimumSize = new Vector2(150, 0);

        _right.AddChild(BenchStyle.Heading("Controls"));
        HFlowContainer controls = new();
        controls.AddThemeConstantOverride("h_separation", 6);
        controls.AddThemeConstantOverride("v_separation", 6);
        _light = BenchStyle.Button("Light", () => Screen.Act(StationCommand.StillLight), primary: true);
        _takeOver = BenchStyle.Button("Take what boiled over", () => Screen.Act(StationCommand.TakeAll, "distillate"));
        _takeRest = BenchStyle.Button("Take the rest", () => Screen.Act(StationCommand.TakeAll, "residue"));
        controls.AddChild(_light); controls.AddChild(_takeOver); controls.AddChild(_takeRest);
        _right.AddChild(controls);

        _right.AddChild(BenchStyle.Heading("Again"));
        _again = BenchStyle.Button("↻ Again", () => Screen.Act(StationCommand.Again));
        _again.Alignment = HorizontalAlignment.Left;
        _right.AddChild(_again);
        _againText = BenchStyle.Label("", 12, BenchStyle.Faint, autowrap: true);
        _right.AddChild(_againText);
        _running = BenchStyle.Label("", 12, BenchStyle.Gold, autowrap: true);
        _right.AddChild(_running);
        _stop = BenchStyle.Button("Stop the run", () => Screen.Act(StationCommand.CancelRun));
        _right.AddChild(_stop);

        _right.AddChild(BenchStyle.Heading("Saved"));
        _right.AddChild(SavedRunsList.Scrolling(screen, "still"));

        _right.AddChild(BenchStyle.Heading("What a run took"));
        _right.AddChild(_made);
    }

    public override Control? Centre => _centre;
    /// <summary>
    /// The scroll wrapper is made on first read and reused afterwards.
    /// </summary>
    public override Control? Right => _rightScroll ??= BenchStyle.Scroll(_right, 6);

    public override string FirstLine =>
        "Drop the black liquid in the boiler and fuel on the fire, set a temperature and Light it. Take " +
        "what boils over at each step for clean fractions.";

    public override string CarryHint => "Drag the black liquid onto the boiler and fuel onto the fire. Double-click puts all of it in.";
    /// <summary>
    /// Unknown items are never useful here; known ones are when they are a liquid or a fuel.
    /// </summary>
    public override bool UsefulHere(string item) => Client.Items.Contains(item) && Client.Items[item].Kind is ItemKind.Liquid or ItemKind.Fuel;
    /// <summary>
    /// Sends the whole carried amount of the item as one put command.
    /// </summary>
    public override void PutAll(string item) => Screen.Act(StationCommand.Put, item, Screen.Carried(item));

    /// <summary>What can be done with a carried item here: put all of it in, or some.</summary>
    public override IReadOnlyList<(string Label, Action Act)> CarryChoices(string item) =>
        [
            ("Put it all in", () => PutAll(item)),
            ("Put some in…", () => Screen.AskAmount(item, Screen.GetViewport().GetMousePosition(), kg => Screen.Act(StationCommand.Put, item, kg))),
        ];

    /// <summary>
    /// The "run" step fills and starts the still with 20 of the liquid and 10 of wood, lights it
    /// and holds it at 250 °C. The "take" step collects what boiled over, and any other step does
    /// nothing.
    /// </summary>
    public override void Demo(string step)
    {
        switch (step)
        {
            case "run": Screen.Act(StationCommand.Put, "ooze", 20); Screen.Act(StationCommand.Put, "wood", 10); Screen.Act(StationCommand.StillLight); Screen.Act(StationCommand.StillTarget, value: 250); break;
            case "take": Screen.Act(StationCommand.TakeAll, "distillate"); break;
        }
    }

    /// <summary>
    /// Does nothing while there is no state yet or the still is already lit.
    /// </summary>
    public override void MainAction() { if (Screen.State is { Lit: false }) Screen.Act(StationCommand.StillLight); }

    public override void Update(StationStateMessage state)
    {
        _drawing.State = state;
        // Places are read by role: In is the boiler, Left the receiver, Right the fire and Out the
        // cuts taken.
        float boiler = state.Contents.Where(c => c.Place == StationPlace.In).Sum(c => c.Kg);
        // Only the first receiver entry is read; any further ones are not counted.
        StationEntry fraction = state.Contents.FirstOrDefault(c => c.Place == StationPlace.Left);
        float fuel = state.Contents.Where(c => c.Place == StationPlace.Right).Sum(c => c.Kg);

        _now.Text = Invariant($"{state.TemperatureC:0} °C");
        _holding.Text = state.Lit ? Invariant($"{state.TargetC:0} °C") : "not lit";
        _doing.Text = state.Status;
        // Below 0.0001 kg a second the rate reads as nothing; 0.012 kg a second shows as 12 g a
        // second.
        _rate.Text = state.RateKgPerSecond > 0.0001 ? Invariant($"{state.RateKgPerSecond * 1000:0} g a second") : "nothing";
        _boiler.Text = BenchStyle.Kg(boiler);
        // A gram or less counts as empty here and also disables the matching take button below.
        _receiver.Text = fraction.Kg > 0.001f ? BenchStyle.Kg(fraction.Kg) + ", " + Look(fraction.Item) : "empty";
        _fuel.Text = BenchStyle.Kg(fuel);
        _light.Disabled = state.Lit;
        _takeOver.Disabled = fraction.Kg <= 0.001f;
        _takeRest.Disabled = boiler <= 0.001f;
        // Only when the server has something to repeat, and not while a run is going.
        _again.Disabled = state.Again.Length == 0 || state.Running.Length > 0;
        _againText.Text = state.Again.Length > 0
            ? state.Again + ". Each cut is held until nothing more comes over, then taken. It carries on if you walk away."
            : "Again repeats your last run cut by cut, by itself. Take a few cuts by hand first, until the boiler's empty.";
        _running.Text = state.Running;
        _stop.Visible = state.Running.Length > 0;

        // What we sent may not have landed yet: the slider shows what we are holding until the state
        // agrees or a second has passed.
        if (_targetSent is { } sent && (Math.Abs(state.TargetC - sent) < 0.5 || _targetSentAgo > 1.0)) _targetSent = null;
        // Example: after sending 200, a state still at 180 half a second later leaves 200 shown.
        // At 199.7, or once a second has passed, the server's value takes over.
        if (_targetPending is null && _targetSent is null) { _slider.Target = state.TargetC; _targetText.Text = Invariant($"{state.TargetC:0} °C"); }
        _slider.Thermometer = state.TemperatureC;
        _slider.Marks = state.Marks;
        ShowMade(state);
    }

    /// <summary>A dragged temperature reaches the server once, a moment after it stops, and stays
    /// what is dragged until it reaches it.</summary>
    public override void Tick(double delta)
    {
        // Counts up every frame; Update only looks at it while a sent value is held.
        _targetSentAgo += delta;
        // Example: a drag stops at 240. After 0.25 s with no new change, 240 is sent once, moved
        // to _targetSent, and the send clock restarts.
        if (_targetPending is { } v) { _targetWait += delta; if (_targetWait > 0.25) { Screen.Act(StationCommand.StillTarget, value: (float)v); _targetPending = null; _targetSent = v; _targetSentAgo = 0; } }
        // Redraws every frame so the drawing keeps moving between states.
        _drawing.QueueRedraw();
    }

    /// <summary>The cuts already taken, each in its own row, rebuilt only when they change.</summary>
    private void ShowMade(StationStateMessage state)
    {
        List<StationEntry> made = state.Contents.Where(c => c.Place == StationPlace.Out).ToList();
        // The signature holds each cut as item and kg to two decimals, so weight changes under
        // 0.005 kg do not rebuild the list.
        string sig = string.Join("|", made.Select(m => Invariant($"{m.Item}:{m.Kg:0.00}")));
        // The starting "-" never equals any signature; an empty list joins to an empty string, so
        // the first state always builds the list.
        if (sig == _madeShown) return;
        _madeShown = sig;
        // QueueFree removes the old rows at the end of the frame, after the new ones are added.
        foreach (Node child in _made.GetChildren()) child.QueueFree();
        if (made.Count == 0) { _made.AddChild(BenchStyle.Label("Nothing yet.", 12, BenchStyle.Faint)); return; }
        foreach (StationEntry m in made) _made.AddChild(new InsideRow(Screen, m, "Taken", canTake: true));
        // The take-all button only appears when at least one cut is listed.
        _made.AddChild(BenchStyle.Button("Take it all", () => Screen.Act(StationCommand.TakeAll, "made")));
    }

    /// <summary>Only what can be boiled goes in the boiler and only fuel on the fire; anything else is
    /// refused with a word.</summary>
    private void DroppedOn(StationPlace place, string item, Vector2 at)
    {
        // An item is boilable when it is known and has Chains set.
        bool boilable = Client.Items.Contains(item) && Client.Items[item].Chains is not null;
        if (place == StationPlace.Liquid && !boilable) { Screen.Say("The boiler takes the black liquid, or an oil to boil again."); return; }
        // The fire refuses anything boilable and anything that is not a liquid or a fuel; unknown
        // items are refused at both places.
        if (place == StationPlace.Burner && (boilable || !UsefulHere(item))) { Screen.Say("The fire takes charcoal, logs or twigs."); return; }
        // Allowed items, and drops on any other place, go on to ask for an amount at the drop
        // point.
        Screen.AskAmount(item, at, kg => Screen.Act(StationCommand.Put, item, kg));
    }

    /// <summary>
    /// Unknown items show their raw id.
    /// </summary>
    private string Look(string item) => Client.Items.Contains(item) ? Client.Items[item].Name.ToLowerInvariant() : item;
    private Label AddReading(string name) { (HBoxContainer row, Label value) = BenchStyle.Reading(name); _right.AddChild(row); return value; }
}

/// <summary>A horizontal bar you drag to set a temperature, with marks for where a clean cut has been
/// taken before and a triangle for where the thermometer is.</summary>
public partial class CutSlider : Control
{
    /// <summary>
    /// The temperature range in °C; Min is also used as a 20 px pixel amount in drawing and in Set.
    /// </summary>
    private const float Min = 20, Max = 550;
    private bool _dragging;
    /// <summary>
    /// Starting values until the first state arrives.
    /// </summary>
    private float _target = 150, _thermometer = 20;
    private IReadOnlyList<float> _marks = Array.Empty<float>();

    public CutSlider()
    {
        MouseFilter = MouseFilterEnum.Stop;
        TooltipText = "Drag to set the temperature the boiler is held at.";
    }

    public event Action<float>? Changed;

    /// <summary>
    /// Ignored while dragging, so a state arriving mid-drag cannot pull the knob from under the
    /// pointer.
    /// </summary>
    public float Target { get => _target; set { if (!_dragging && Math.Abs(_target - value) > 0.01f) { _target = value; QueueRedraw(); } } }
    /// <summary>
    /// Changes of 0.2 °C or less do not redraw.
    /// </summary>
    public float Thermometer { get => _thermometer; set { if (Math.Abs(_thermometer - value) > 0.2f) { _thermometer = value; QueueRedraw(); } } }
    /// <summary>
    /// Only a list with different values redraws.
    /// </summary>
    public IReadOnlyList<float> Marks { get => _marks; set { if (!_marks.SequenceEqual(value)) { _marks = value; QueueRedraw(); } } }

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            // Pressing starts a drag and jumps to the pointer; releasing ends it without setting
            // again.
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } b: _dragging = b.Pressed; if (b.Pressed) Set(b.Position.X); AcceptEvent(); break;
            case InputEventMouseMotion m when _dragging: Set(m.Position.X); AcceptEvent(); break;
        }
    }

    public override void _Draw()
    {
        Font f = Look.Engraved;
        const float top = 30f;
        (float left, float width) = (10, Size.X - Min);
        // Scale ticks every 50 °C from 50 to 550, each number centred over its tick in a 40 px
        // box.
        for (int c = 50; c <= Max; c += 50)
        {
            DrawLine(new Vector2(X(c), 2), new Vector2(X(c), 8), BenchStyle.ControlBorder);
            DrawString(f, new Vector2(X(c) - Min, Min), c.ToString(System.Globalization.CultureInfo.InvariantCulture), HorizontalAlignment.Center, 40, Look.Px(10), BenchStyle.Faint);
        }
        // Each earlier cut is a 12 px line standing on the bar.
        foreach (float c in _marks) DrawLine(new Vector2(X(c), top - 12), new Vector2(X(c), top), BenchStyle.Accent, 2);
        DrawRect(new Rect2(left, top, width, 6), Look.Sunk);
        // The filled part runs from the left end to the knob.
        DrawRect(new Rect2(left, top, X(_target) - left, 6), BenchStyle.Accent with { A = 0.7f });
        DrawCircle(new Vector2(X(_target), top + 3), 8, BenchStyle.Accent); DrawCircle(new Vector2(X(_target), top + 3), 8, Look.Groove, false, 1.5f);
        // Clamping keeps readings outside 20 to 550 °C at an end of the bar.
        float tx = X(Math.Clamp(_thermometer, Min, Max));
        DrawColoredPolygon(new[] { new Vector2(tx - 6, top + 20), new Vector2(tx + 6, top + 20), new Vector2(tx, top + 11) }, Look.Garnet);
        return;
        // Maps °C to pixels: with a width of 500, 285 °C lands at 10 + 265/530 × 500 = 260.
        float X(float c) => left + (c - Min) / (Max - Min) * width;
    }

    /// <summary>
    /// Inverse of X, then rounded and snapped.
    /// </summary>
    private void Set(float x)
    {
        float width = Size.X - Min;
        // Example: a width of 530 and x of 243 give 253 °C, which rounds to 255.
        float t = Min + Math.Clamp((x - 10) / width, 0, 1) * (Max - Min);
        t = MathF.Round(t / 5) * 5;
        // A mark at 251.3 lies within 5 of 255, so the value becomes 251.3; when several marks are
        // that close, the last one in the list wins.
        foreach (float mk in _marks) if (Math.Abs(mk - t) <= 5) t = mk;
        // Changed fires only on a real change, so moving within one 5 °C step sends nothing.
        if (Math.Abs(t - _target) > 0.01f) { _target = t; QueueRedraw(); Changed?.Invoke(t); }
    }
}
