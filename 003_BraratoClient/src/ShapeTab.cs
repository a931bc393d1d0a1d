/*
 * Draws a part as three orthographic outlines, measures it on a background task, and then either
 * queues it for making at the bench or saves it as a named template. Every edit goes through
 * OutlineEditor and then Edited, which resets the idle timer, redraws the three boards and calls
 * Refresh; most panel refreshers rebuild only when a key string built from their inputs changes.
 * Tick runs each frame: it collects a finished measurement and starts the next one once the
 * editor's version has moved and any drag has settled. It also opens a template whose record has
 * arrived, disarms an expired delete and performs the first fit. _opened maps each loaded design
 * to its template name and start shape, so undo and redo can restore both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The Part tab: draw the shape of a part in three views, measure it, make it
/// from what is at hand, and keep it as one of your templates.
///
/// The left column picks the starting shape, lists your templates and holds
/// the drawing tools. The middle is three orthographic views: from the side,
/// from above and from the end. The right column shows a 3D preview, the
/// readings, the material to make it from and the save row.
/// </summary>
public sealed class ShapeTab
{
    /// <summary>
    /// Pixels per centimetre at 100% zoom. Scale multiplies this by Zoom, so at zoom 2 one
    /// centimetre is 26 pixels on every board.
    /// </summary>
    public const float BaseScale = 13f;
    /// <summary>
    /// SetZoom clamps every zoom to MinZoom..MaxZoom, including the one Fit computes. A very small
    /// part therefore fits at no more than 800%, and a very long one at no less than 25%.
    /// </summary>
    public const float MinZoom = 0.25f;

    /// <summary>
    /// While a point is dragged, the part is measured again only once the
    /// drawing has been held still this long.
    /// </summary>
    private const double SettleSeconds = 0.15;
    public const float MaxZoom = 8f;
    /// <summary>
    /// How long the first click on a template's delete button stays armed, in Time.GetTicksMsec
    /// milliseconds; Tick disarms it once this has passed.
    /// </summary>
    private const ulong ConfirmMs = 3000;

    /// <summary>The groups the start options are listed under, in order.</summary>
    private static readonly string[] Groups = ["Building", "Tool parts", "Weapon parts", "Armour"];
    /// <summary>
    /// The drawing tools in the order their buttons are laid out. The constructor makes one button
    /// per entry into _modeButtons, and SetMode lights the one that matches Mode.
    /// </summary>
    private static readonly (ShapeMode Mode, string Label)[] Modes =
    [
        (ShapeMode.Select, "Select"),
        (ShapeMode.AddPoint, "Add point"),
        (ShapeMode.RemovePoint, "Remove point"),
        (ShapeMode.RoundHole, "Round hole"),
        (ShapeMode.SquareHole, "Square hole"),
    ];

    /// <summary>
    /// Gives this tab the client, the station screen, the outline cache and the commands that make
    /// parts and moulds.
    /// </summary>
    private readonly ToolBenchArea _bench;

    /// <summary>The outline being drawn; see OutlineEditor.</summary>
    public OutlineEditor Editor { get; }

    /// <summary>
    /// Left, Centre and Right hand out these columns. _starts and _templates sit inside the left
    /// column's scrolled start panel and are refilled by RefreshStarts and RefreshTemplates.
    /// </summary>
    private readonly VBoxContainer _left = BenchStyle.Column(8);
    private readonly VBoxContainer _centre = BenchStyle.Column(8);
    private readonly VBoxContainer _right = BenchStyle.Column(7);
    private readonly VBoxContainer _starts = BenchStyle.Column(5);
    private readonly VBoxContainer _templates = BenchStyle.Column(3);
    /// <summary>
    /// Created by Right the first time that property is read, wrapping the right column in a scroll
    /// container with a 6-pixel setting.
    /// </summary>
    private ScrollContainer? _rightScroll;
    /// <summary>
    /// Set whenever a drawing is opened or the demo edit runs. Tick calls Fit only once the side
    /// and end boards have a width, because before layout their sizes are zero and Fit would size
    /// the zoom on nothing.
    /// </summary>
    private bool _fitPending = true;

    // --- The views and their tools.

    private readonly OutlineBoard _side;
    private readonly OutlineBoard _top;
    private readonly OutlineBoard _end;
    /// <summary>
    /// The 3D view. ShowMeasured feeds it the measured surface, the fill colour and whether the
    /// chosen material's class is metal.
    /// </summary>
    private readonly PartPreview _preview;
    private readonly Label _zoomText;
    private readonly Label _boardHint;
    private readonly Label _templatesHeading;
    /// <summary>
    /// One toggle button per drawing mode, filled in the constructor and repainted by SetMode.
    /// </summary>
    private readonly Dictionary<ShapeMode, Button> _modeButtons = [];

    /// <summary>
    /// Set only through SetMode, which also lights the matching button and swaps the hint text.
    /// </summary>
    public ShapeMode Mode { get; private set; }
    /// <summary>
    /// Always within MinZoom..MaxZoom because only SetZoom writes it. Scale is the
    /// pixels-per-centimetre figure derived from it.
    /// </summary>
    public float Zoom { get; private set; } = 1f;
    public float Scale => BaseScale * Zoom;

    /// <summary>The centimetres between grid lines at the current zoom.</summary>
    public int GridCm => Scale >= 6f ? 1 : Scale * 5f >= 6f ? 5 : 10;
    public string GridText => $"{GridCm} cm grid";

    /// <summary>The views' centre along the part, in centimetres.</summary>
    public float PanX { get; set; }
    /// <summary>The views' centre, up.</summary>
    public float PanY { get; set; }
    /// <summary>The views' centre, across.</summary>
    public float PanZ { get; set; }

    private readonly Button _mirror;
    private readonly Button _undo;
    private readonly Button _redo;

    // --- The selected point's or hole's numbers.

    private readonly Label _selectedTitle;
    /// <summary>
    /// RefreshPicked shows the place row for a picked point or hole and the size row only for a
    /// hole. It hides both when nothing is picked.
    /// </summary>
    private readonly HBoxContainer _placeRow;
    /// <summary>
    /// Relabelled per view by RefreshPicked, for example "Along" and "Up" for the side view.
    /// </summary>
    private readonly Label _nameU;
    private readonly Label _nameV;
    /// <summary>
    /// Values typed here reach the editor through TypedPlace, either on Enter or when the field
    /// loses focus.
    /// </summary>
    private readonly LineEdit _fieldU;
    private readonly LineEdit _fieldV;
    private readonly HBoxContainer _sizeRow;
    private readonly LineEdit _fieldSize;
    /// <summary>
    /// Its caption changes between removing a point, a point with its twin, or a hole.
    /// </summary>
    private readonly Button _removeSelected;
    private readonly Label _modeHint;

    // --- The starting shape the board is drawn from.

    /// <summary>What the board was opened from, so Start from can show the chip as chosen.</summary>
    private string _startedFrom = "";
    /// <summary>
    /// Keys are Editor.Loaded values, one per design this tab has put on the board. Each holds the
    /// template name it was opened or saved under (null for a built-in start) and the start shape
    /// key. Reopened reads these after undo or redo. Retitle renames or clears the names, and no
    /// entry is removed here.
    /// </summary>
    private readonly Dictionary<int, (string? Name, string StartedFrom)> _opened = [];
    /// <summary>
    /// The key each list was last built for. Writing "" to one forces that list to rebuild on the
    /// next Refresh.
    /// </summary>
    private string _startsShown = "";
    private string _templatesShown = "";

    // --- The reading column.

    private readonly Label _problem;
    private readonly VBoxContainer _readings = BenchStyle.Column(2);
    private readonly HFlowContainer _chips = new();
    /// <summary>
    /// Holds the mould picker and its detail line, filled by RefreshMoulds only when the chosen
    /// material is cast.
    /// </summary>
    private readonly VBoxContainer _moulds = BenchStyle.Column(5);
    private readonly Label _count;
    private readonly Button _make;
    private readonly Label _makeNote;
    private readonly Label _making;
    private readonly LineEdit _name;
    private readonly Button _save;
    private readonly Label _saveNote;
    /// <summary>
    /// How many parts or moulds Make asks for, kept within 1..1000 by SetHowMany.
    /// </summary>
    private int _howMany = 1;

    /// <summary>
    /// The measurement in flight, or null. Tick runs at most one at a time and moves its result
    /// into _measured, which may still describe an older Editor.Version. Make, Save and RefreshMake
    /// compare versions before trusting it.
    /// </summary>
    private Task<Measured>? _measuring;
    private Measured? _measured;

    /// <summary>Seconds since the last edit.</summary>
    private double _idle;

    /// <summary>
    /// Item key of the chosen material, or null when nothing the shape accepts is offered.
    /// ChooseMaterial replaces it when it stops being one of Choices.
    /// </summary>
    private string? _material;
    /// <summary>
    /// Key of the chosen mould kind; it matters only when the material is cast, and "" is sent when
    /// it is null.
    /// </summary>
    private string? _mouldKind;
    /// <summary>
    /// Name of the template on the board, or null for a built-in start. Rename, Delete and the
    /// template list compare it case-insensitively.
    /// </summary>
    private string? _current;
    /// <summary>
    /// A template that has been asked for but whose record hasn't come yet; Tick opens it once the
    /// outline cache reports it ready.
    /// </summary>
    private (string Key, string Name)? _opening;
    /// <summary>
    /// Name of the template whose row is shown as a rename field instead of its buttons.
    /// </summary>
    private string? _renaming;
    /// <summary>
    /// The armed delete: which template, and the tick count after which Tick disarms it.
    /// </summary>
    private (string Name, ulong Until)? _confirmDelete;
    /// <summary>
    /// The latest station state, kept only so RefreshMake can show the job the bench has in hand.
    /// </summary>
    private StationStateMessage? _state;

    /// <summary>
    /// Builds every control once and wires its callbacks. The closing SetMode, Toggle and Refresh
    /// bring the panels in step with the fresh editor before the first Tick.
    /// </summary>
    public ShapeTab(ToolBenchArea bench)
    {
        _bench = bench;

        // Startup: a fresh drawing, started from any part preset.
        ShapeType starter = Client.Items.ShapeByKey("pick_head")
            ?? Client.Items.Shapes.First(s => s.Design != null);
        // The starter is the "pick_head" shape if there is one, otherwise the first shape with a
        // design; First throws when no shape has a design. The opening design is recorded in
        // _opened so that undoing back to it restores the start chip.
        Editor = new OutlineEditor(OutlinePattern.Starting(starter));
        _startedFrom = starter.Key;
        _opened[Editor.Loaded] = (null, _startedFrom);

        // Left: what to start from and what's saved, drawing controls.
        _left.AddChild(BenchStyle.Heading("Start from"));
        var startPanel = BenchStyle.Column(10);
        startPanel.AddChild(_starts);
        _templatesHeading = BenchStyle.Heading("Your templates");
        startPanel.AddChild(_templatesHeading);
        startPanel.AddChild(_templates);
        var startScroll = BenchStyle.Scroll(startPanel, 6);
        _left.AddChild(startScroll);
        _left.AddChild(BenchStyle.Heading("Draw"));
        var modes = new HFlowContainer();
        modes.AddThemeConstantOverride("h_separation", 4);
        modes.AddThemeConstantOverride("v_separation", 4);
        foreach (var (mode, label) in Modes)
        {
            // Each button's callback is bound to its own mode rather than to the loop.
            var chosen = mode;
            var button = BenchStyle.Button(label, () => SetMode(chosen), false, 12);
            _modeButtons[mode] = button;
            modes.AddChild(button);
        }
        _left.AddChild(modes);
        var toolRow = BenchStyle.Row(4);
        _mirror = BenchStyle.Button("Mirror", ToggleMirror, false, 12);
        _mirror.TooltipText = "Keeps the two halves alike: end to end for a head, edge to edge for a blade";
        _undo = BenchStyle.Button("↶ Undo", Undo, false, 12);
        _undo.TooltipText = "Ctrl+Z";
        _redo = BenchStyle.Button("↷ Redo", Redo, false, 12);
        _redo.TooltipText = "Ctrl+Y";
        toolRow.AddChild(_mirror);
        toolRow.AddChild(_undo);
        toolRow.AddChild(_redo);
        _left.AddChild(toolRow);
        _left.AddChild(BenchStyle.Heading("Selected"));
        var selected = BenchStyle.Column(6);
        _selectedTitle = BenchStyle.Label("", 12, BenchStyle.Muted, false, true);
        selected.AddChild(_selectedTitle);
        _placeRow = BenchStyle.Row(6);
        _nameU = BenchStyle.Label("", 12, BenchStyle.Muted, false, false);
        // All three number fields call the same TypedPlace, which reads every field together.
        // Editing one field therefore also applies whatever the other fields show at that moment.
        _fieldU = NumberField(() => TypedPlace());
        _nameV = BenchStyle.Label("", 12, BenchStyle.Muted, false, false);
        _fieldV = NumberField(() => TypedPlace());
        _placeRow.AddChild(_nameU);
        _placeRow.AddChild(_fieldU);
        _placeRow.AddChild(_nameV);
        _placeRow.AddChild(_fieldV);
        selected.AddChild(_placeRow);
        _sizeRow = BenchStyle.Row(6);
        _sizeRow.AddChild(BenchStyle.Label("Across", 12, BenchStyle.Muted, false, false));
        _fieldSize = NumberField(() => TypedPlace());
        _sizeRow.AddChild(_fieldSize);
        _sizeRow.AddChild(BenchStyle.Label("cm", 12, BenchStyle.Muted, false, false));
        selected.AddChild(_sizeRow);
        _removeSelected = BenchStyle.Button("", RemoveSelected, false, 12);
        _removeSelected.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        selected.AddChild(_removeSelected);
        _modeHint = BenchStyle.Label("", 12, BenchStyle.Muted, false, true);
        selected.AddChild(_modeHint);
        var selectedBox = BenchStyle.Slate(selected, 9);
        // A minimum of 118 pixels tall, whichever of the point rows, hole rows or hint is showing.
        selectedBox.CustomMinimumSize = new Vector2(0, 118);
        _left.AddChild(selectedBox);

        // Middle: three views, growing on the work; each carries its own bar.
        var nav = BenchStyle.Row(6);
        var note = BenchStyle.Label(
            "The part is what all three outlines leave: a straight edge in any view is a flat cut.",
            12,
            BenchStyle.Faint,
            false,
            false
        );
        note.ClipText = true;
        note.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        nav.AddChild(note);
        // The steps 0.8 and 1.25 cancel out: 1 × 1.25 × 0.8 = 1. A clamp at either limit breaks
        // that round trip.
        nav.AddChild(BenchStyle.Button("−", () => ZoomBy(0.8f), false, 13));
        _zoomText = BenchStyle.Label("100%", 12, BenchStyle.Text, true, false);
        _zoomText.CustomMinimumSize = new Vector2(46, 0);
        _zoomText.HorizontalAlignment = HorizontalAlignment.Center;
        _zoomText.VerticalAlignment = VerticalAlignment.Center;
        nav.AddChild(_zoomText);
        nav.AddChild(BenchStyle.Button("+", () => ZoomBy(1.25f), false, 13));
        nav.AddChild(BenchStyle.Button("Fit", Fit, false, 13));
        _centre.AddChild(nav);

        // Only the side board takes keys. Stretch ratios split the centre's height: the side view
        // 1.7, the top view 1, and the lower row holding the end board and the help 1.25.
        _side = new OutlineBoard(this, OutlineView.Side) { TakesKeys = true };
        _top = new OutlineBoard(this, OutlineView.Top);
        _end = new OutlineBoard(this, OutlineView.End);
        _centre.AddChild(Board(_side, share: 1.7f));
        _centre.AddChild(Board(_top, share: 1f));
        var lower = BenchStyle.Row(10);
        lower.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        lower.SizeFlagsStretchRatio = 1.25f;
        var endBoard = Board(_end, share: 1f);
        endBoard.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        lower.AddChild(endBoard);
        var help = BenchStyle.Column(6);
        help.AddChild(BenchStyle.Heading("How to draw"));
        _boardHint = BenchStyle.Label(
            "Drag a point; it snaps to 0.5 cm, and Alt places it freely. Drag empty board to pan; the wheel or + and − zoom. Ctrl+Z undoes and Ctrl+Y redoes, 50 steps back.",
            12,
            BenchStyle.Muted,
            false,
            true
        );
        help.AddChild(_boardHint);
        var helpBox = BenchStyle.Slate(help, 10);
        helpBox.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        lower.AddChild(helpBox);
        _centre.AddChild(lower);

        // Right: the measurements and the material.
        _right.AddChild(BenchStyle.Heading("3D · drag to turn"));
        // The preview is at least 170 pixels tall; its width follows the column.
        _preview = new PartPreview { CustomMinimumSize = new Vector2(0, 170) };
        _right.AddChild(BenchStyle.Slate(_preview, 0));
        _right.AddChild(BenchStyle.Heading("Readings"));
        _right.AddChild(_readings);
        _problem = BenchStyle.Label("", 12, BenchStyle.Barred, false, true);
        _right.AddChild(_problem);
        _right.AddChild(BenchStyle.Label(
            "Measurements only. How it digs or cuts is found by using it.",
            12,
            Look.Etched,
            false,
            true
        ));
        _right.AddChild(BenchStyle.Heading("Make it here"));
        _chips.AddThemeConstantOverride("h_separation", 5);
        _chips.AddThemeConstantOverride("v_separation", 5);
        _right.AddChild(_chips);
        _right.AddChild(_moulds);
        var amountRow = BenchStyle.Row(6);
        // SetHowMany clamps the count, so − at 1 stays at 1 and + at 1000 stays at 1000.
        amountRow.AddChild(BenchStyle.Button("−", () => SetHowMany(_howMany - 1), false, 13));
        _count = BenchStyle.Label("1", 14, BenchStyle.Text, true, false);
        _count.CustomMinimumSize = new Vector2(26, 0);
        _count.HorizontalAlignment = HorizontalAlignment.Center;
        _count.VerticalAlignment = VerticalAlignment.Center;
        amountRow.AddChild(_count);
        amountRow.AddChild(BenchStyle.Button("+", () => SetHowMany(_howMany + 1), false, 13));
        // The caption is rewritten by RefreshMake, and by RefreshMoulds when the material is cast.
        _make = BenchStyle.Button("Make 1 (Enter)", Make, true, 13);
        _make.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        amountRow.AddChild(_make);
        _right.AddChild(amountRow);
        _makeNote = BenchStyle.Label("", 12, BenchStyle.Muted, false, true);
        _right.AddChild(_makeNote);
        _making = BenchStyle.Label("", 12, BenchStyle.Gold, false, true);
        _right.AddChild(_making);
        _right.AddChild(BenchStyle.Heading("Save as your template"));
        var saveRow = BenchStyle.Row(6);
        _name = BenchStyle.Field("Name it", 120);
        // The same 40-letter limit that Rename checks through PartTemplates.LengthOf.
        _name.MaxLength = 40;
        _name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // Enter in the name field saves, just like the button.
        _name.TextSubmitted += _ => Save();
        saveRow.AddChild(_name);
        _save = BenchStyle.Button("Save", Save, false, 13);
        saveRow.AddChild(_save);
        _right.AddChild(saveRow);
        _saveNote = BenchStyle.Label("", 12, BenchStyle.Muted, false, true);
        _right.AddChild(_saveNote);

        // The mode must be set before Refresh so that the hint is filled in when nothing is
        // selected.
        SetMode(ShapeMode.Select);
        Toggle(_mirror, Editor.Mirror);
        Refresh();
    }

    /// <summary>The three columns.</summary>
    public Control Left => _left;
    /// <summary>
    /// Right wraps the right column in its scroll container on first read and returns that same
    /// container after that.
    /// </summary>
    public Control Centre => _centre;
    public Control Right => _rightScroll ??= BenchStyle.Scroll(_right, 6);

    // --- What a station's screen asks about what the part is.

    /// <summary>Where the solid part's centre lies along it, or null while it can't be made.</summary>
    public double? BalanceX
    {
        get
        {
            // Null while nothing has been measured, while the measurement reports a problem, or
            // while the drawing isn't a whole part. Otherwise it is the X of the solid's centre.
            // Versions aren't compared here, so during an edit this is the last measured design's
            // value.
            Measured? measured = _measured;
            return measured == null || measured.Problem != null || !measured.Whole
                ? null
                : measured.Pattern.Solid.Centre.X;
        }
    }

    /// <summary>The colour of what it's made of, for the piece a station builds.</summary>
    public Color Fill =>
        _material is { } material && Client.Items.Contains(material)
            ? ItemIcon.ColorOf(Client, material)
            : new Color("#585d66");

    /// <summary>
    /// Reached through the bench on each read.
    /// </summary>
    public GameClient Client => _bench.Client;

    // --- Drawing.

    /// <summary>A board was edited: draw the change and restart the reading refit.</summary>
    public void Edited()
    {
        // Resetting _idle makes Tick wait SettleSeconds before measuring again while a drag is on.
        // A drag that keeps calling this therefore postpones measuring until the pointer pauses
        // for 0.15 s.
        _idle = 0;
        Redraw();
        Refresh();
    }

    /// <summary>
    /// Only queues a redraw; each board paints on the next frame. The zoom label rounds to a whole
    /// percent: a zoom of 1.25 reads "125%".
    /// </summary>
    public void Redraw()
    {
        _side.QueueRedraw();
        _top.QueueRedraw();
        _end.QueueRedraw();
        _zoomText.Text = $"{Zoom * 100:0}%";
    }

    /// <summary>
    /// Doesn't redraw; ZoomBy and Fit do that after calling it.
    /// </summary>
    public void SetZoom(float zoom) => Zoom = Mathf.Clamp(zoom, MinZoom, MaxZoom);

    /// <summary>
    /// The factor multiplies the current zoom, and the result is clamped.
    /// </summary>
    public void ZoomBy(float factor)
    {
        SetZoom(Zoom * factor);
        Redraw();
    }

    /// <summary>Whole part into each board at the largest zoom that fits them all.</summary>
    public void Fit()
    {
        // Pixels per centimetre that fit one axis of one board after a pixel margin. The
        // centimetres are floored at 0.5 so a flat axis can't divide by zero. For example, a
        // 460-pixel board with a 60-pixel margin and a 20 cm part gives 20.
        float Room(float pixels, float cm, float margin) => (pixels - margin) / Math.Max(cm, 0.5f);

        // The part's lowest and highest corners, in centimetres.
        var (lo, hi) = Editor.Bounds();
        System.Numerics.Vector3 size = hi - lo;
        float[] rooms =
        [
            Room(_side.Size.X, size.X, 60),
            Room(_side.Size.Y, size.Y, 56),
            Room(_top.Size.X, size.X, 60),
            Room(_top.Size.Y, size.Z, 44),
            Room(_end.Size.X, size.Z, 40),
            Room(_end.Size.Y, size.Y, 50),
        ];
        // The tightest of the six board axes decides, so every view fits. Dividing by BaseScale
        // turns pixels per cm into zoom: a smallest room of 20 gives a zoom of about 1.54, which
        // is then clamped.
        SetZoom(rooms.Min() / BaseScale);
        float[] middle =
        [
            (lo.X + hi.X) / 2,
            (lo.Y + hi.Y) / 2,
            (lo.Z + hi.Z) / 2,
        ];
        // The middle of the part, so every view opens on it whole.
        PanX = middle[0];
        PanY = middle[1];
        PanZ = middle[2];
        Redraw();
    }

    /// <summary>
    /// Only repaints the buttons and swaps the hint. What each mode does on a click lives in the
    /// boards that read Mode.
    /// </summary>
    public void SetMode(ShapeMode mode)
    {
        Mode = mode;
        foreach ((ShapeMode shown, Button button) in _modeButtons)
            Toggle(button, shown == mode);
        // This hint shows in the Selected box only while nothing is selected, as RefreshPicked
        // decides.
        _modeHint.Text = mode switch
        {
            ShapeMode.AddPoint =>
                "Click an outline's edge to add a point there. With Mirror on, its twin is added on the other half.",
            ShapeMode.RemovePoint =>
                "Click a point to take it away. An outline keeps at least three.",
            ShapeMode.RoundHole =>
                "Click the part's face to put a round hole straight through it, along that view. It shows dashed in the others.",
            ShapeMode.SquareHole =>
                "Click the part's face to put a square hole straight through it, along that view. It shows dashed in the others.",
            _ =>
                "Click a point or a hole to pick it. The nearest point within reach is picked; it grows under the pointer. A picked hole's corner sizes it.",
        };
        Redraw();
    }

    /// <summary>
    /// When the editor has nothing to undo, the name, start chip and panels are left as they are.
    /// </summary>
    public void Undo()
    {
        if (Editor.Undo())
        {
            Reopened();
            Edited();
        }
    }

    public void Redo()
    {
        if (Editor.Redo())
        {
            Reopened();
            Edited();
        }
    }

    /// <summary>
    /// The design has gone back or forward to one this tab has opened, which is
    /// not always the one it had last. The name field and Start from follow it,
    /// so Save acts on the design on the board rather than on the name that was
    /// opened last.
    /// </summary>
    private void Reopened()
    {
        // A design index this tab never recorded leaves the name and start shape untouched.
        if (!_opened.TryGetValue(Editor.Loaded, out var now))
            return;
        // The name field is rewritten only when the record differs, so a name being typed survives
        // undo within the same design.
        if (now.Name != _current || now.StartedFrom != _startedFrom)
        {
            var (name, startedFrom) = now;
            _current = name;
            _startedFrom = startedFrom;
            _name.Text = name ?? "";
        }
    }

    /// <summary>
    /// A selected point wins over a selected hole. RemovePoint may return a message, which Say
    /// shows. With nothing selected, the method returns without marking an edit.
    /// </summary>
    public void RemoveSelected()
    {
        if (Editor.SelectedPoint is { } point)
            Say(Editor.RemovePoint(point.View, point.Index));
        else if (Editor.SelectedHole is { } hole)
            Editor.RemoveHole(hole);
        else
            return;
        Edited();
    }

    /// <summary>
    /// Null or empty messages are dropped, so editor calls that return nothing can be passed
    /// straight in.
    /// </summary>
    public void Say(string? text)
    {
        if (!string.IsNullOrEmpty(text))
            _bench.Screen.Say(text);
    }

    // --- Station state.

    public void Update(StationStateMessage state) => _state = state;

    /// <summary>
    /// The finished measurement is collected first, so a new one can start in the same frame.
    /// Refresh runs last so the panels see everything changed above.
    /// </summary>
    public void Tick(double delta)
    {
        // Measure what is being drawn.
        if (_measuring is { IsCompleted: true } done)
        {
            // Result doesn't block here, because IsCompleted was checked.
            _measuring = null;
            _measured = done.Result;
            ShowMeasured();
        }
        _idle += delta;
        // A measurement starts only when none is running and the last measured version differs
        // from the editor's. While a point is dragged, it also waits for 0.15 s of idle.
        if (_measuring == null && _measured?.Version != Editor.Version
            && (!Editor.Dragging || _idle >= SettleSeconds))
        {
            Measure();
        }

        // A template asked for opens once its record has come.
        if (_opening is { } opening && _bench.Outlines.IsReady(opening.Key))
        {
            _opening = null;
            if (_bench.Outlines.Get(opening.Key) is { } pattern)
                Open(pattern, opening.Name);
            else
                Say($"\"{opening.Name}\" can't be read: it may have been drawn before a change to the rules.");
        }
        // Disarming also clears _templatesShown, so the row's "Delete?" goes back to ✕ on the next
        // Refresh.
        if (_confirmDelete is { } armed && Time.GetTicksMsec() > armed.Until)
        {
            _confirmDelete = null;
            _templatesShown = "";
        }

        // Fit once the boards have been laid out.
        if (_fitPending && _side.Size.X > 0 && _end.Size.X > 0)
        {
            _fitPending = false;
            Fit();
        }
        // Runs every frame. The start, template, reading and make panels return early while their
        // keys are unchanged; the tools, picked and save panels only write what differs.
        Refresh();
    }

    // --- Make and save.

    /// <summary>
    /// Records the outline, then queues the part at the bench, or its mould
    /// when the material is cast.
    /// </summary>
    public void Make()
    {
        // The checks run in order: the measurement must match the board's version, report no
        // problem, and a material must be chosen. Each failure only tells the player why.
        if (_measured is not { Version: var version } measured || version != Editor.Version)
        {
            Say("A moment: the part is still being measured.");
            return;
        }
        if (measured.Problem is { } problem)
        {
            Say(problem);
            return;
        }
        if (_material == null)
        {
            Say("Put something it can be made of on your shelf, or carry it: logs, broken stone or a metal.");
            return;
        }
        // The pattern goes into the bench's outlines before either command is sent, since both
        // commands carry only its key.
        _bench.Outlines.Add(measured.Pattern);
        // A cast material makes moulds of the chosen kind, sending "" when none is chosen; any
        // other material makes the part itself.
        if (_bench.IsCast(_material))
            _bench.MakeMould(measured.Pattern.Key, _mouldKind ?? "", _howMany);
        else
            _bench.MakePart(measured.Pattern.Key, _material, _howMany);
    }

    /// <summary>Open a preset, optionally with its first hole picked.</summary>
    public void Demo(string shape, bool pickHole = false)
    {
        // A key with no shape, or a shape without a design, is reported instead of opened.
        ShapeType? preset = Client.Items.ShapeByKey(shape);
        if (preset?.Design == null)
        {
            Say($"There's no built-in shape called \"{shape}\" to start from.");
            return;
        }
        StartFrom(shape);
        // Selects the first hole when the preset has any, and marks an edit so the Selected box
        // shows it.
        if (pickHole && Editor.Holes.Count > 0)
        {
            Editor.SelectHole(0);
            Edited();
        }
    }

    /// <summary>
    /// A sample edit for a showcase: the side outline's farthest point along
    /// the part is dragged 3 in, then a round hole is cut through the side.
    /// </summary>
    public void DemoDraw()
    {
        // The side outline's points, in centimetres along and up.
        IReadOnlyList<System.Numerics.Vector2> side = Editor[OutlineView.Side];
        // Index of the point farthest along; on a tie MaxBy keeps the first.
        int index = Enumerable.Range(0, side.Count).MaxBy(i => side[i].X);
        Editor.BeginDrag();
        // The move is bracketed by BeginDrag and EndDrag, like a drag on a board, and shifts the
        // point 3 cm towards smaller X.
        Editor.MovePoint(OutlineView.Side, index, side[index] - new System.Numerics.Vector2(3, 0), true);
        Editor.EndDrag();

        // Find a stretch wide enough for the hole, clear of the holes already there.
        var (lo, hi) = Editor.Bounds();
        // Candidate positions as fractions of the part's length, tried in this order. With bounds
        // from −10 to 10 cm, 0.3 gives x = −4 cm.
        foreach (float part in new[] { 0.3f, 0.7f, 0.2f, 0.8f, 0.4f, 0.6f })
        {
            float x = lo.X + (hi.X - lo.X) * part;
            var across = Editor.Across(OutlineView.Side, x);
            // Across gives the outline's two heights at x. A stretch under 2.4 cm high, or none at
            // all, is skipped.
            if (across is not var (upper, lower) || lower - upper < 2.4f)
                continue;
            // The spot must be clear of every existing hole by half its size plus 1.2 cm. End-view
            // holes are left out because their Centre.X is the across coordinate, not a place
            // along the part.
            if (Editor.Holes.All(h =>
                    h.View == OutlineView.End || Math.Abs(h.Centre.X - x) > h.SizeCm / 2 + 1.2f))
            {
                // The hole goes at mid-height, and AddHole's message is shown. If it comes out
                // selected, it is then set to 1.2 cm across, keeping its centre.
                Say(Editor.AddHole(OutlineView.Side, new System.Numerics.Vector2(x, (float)((upper + lower) / 2)), HoleShape.Round, false));
                if (Editor.SelectedHole is { } fresh)
                    Editor.SetHole(fresh, Editor.Holes[fresh].Centre, 1.2f);
                break;
            }
        }

        // The next Tick refits the views around the changed part.
        _fitPending = true;
        Edited();
    }

    /// <summary>
    /// Returns silently when there is nothing to start from; Demo checks the same case first and
    /// reports it.
    /// </summary>
    private void StartFrom(string shapeKey)
    {
        ShapeType? shape = Client.Items.ShapeByKey(shapeKey);
        if (shape?.Design == null)
            return;
        _startedFrom = shape.Key;
        Open(OutlinePattern.Starting(shape), name: null);
        Say($"Started from the {shape.Name}.");
    }

    /// <summary>Ask for a template: it opens the moment its record has come.</summary>
    private void OpenTemplate(string key, string name)
    {
        // Opening a template cancels any rename in progress.
        _renaming = null;
        _opening = (key, name);
        // "Opening…" is shown only when the record is neither in the cache nor ready, that is,
        // while it is still to come.
        if (_bench.Outlines.Get(key) == null && !_bench.Outlines.IsReady(key))
            Say($"Opening \"{name}\"…");
    }

    /// <summary>
    /// Put a drawing on the board, under the name of the template it is, or
    /// under none when it is a built-in shape.
    /// </summary>
    private void Open(OutlinePattern outline, string? name)
    {
        // Compared before Load replaces the shape: a different kind of part forces a new material
        // choice below.
        bool folded = outline.Shape != Editor.Shape;
        Editor.Load(outline);
        _current = name;
        _name.Text = name ?? "";
        // A template clears the start chip, so Start from shows no preset as chosen.
        if (name != null)
        {
            _startedFrom = "";
            Say($"Opened your template \"{name}\". Save keeps changes to it; a new name saves a copy.");
        }
        // Recorded under the index Load just produced, so undo and redo back here restore this
        // name and start.
        _opened[Editor.Loaded] = (_current, _startedFrom);
        // Another kind of part may not go in the material chosen before.
        if (folded || _material == null)
        {
            _material = null;
            ChooseMaterial();
        }
        // Marks a fit and an edit, so the new drawing is measured and framed.
        _fitPending = true;
        Edited();
    }

    /// <summary>
    /// The pattern and its version are read before the task starts, and the result carries that
    /// version. That lets Tick, Make and Save tell whether it still matches the board.
    /// </summary>
    private void Measure()
    {
        OutlinePattern pattern = Editor.Pattern;
        int version = Editor.Version;
        _measuring = Task.Run(() =>
        {
            string? problem;
            // Check returns problem text or null; if it throws, a general message takes its place.
            try { problem = pattern.Check(); }
            catch (Exception) { problem = "This drawing can't be measured: try undoing the last change."; }
            bool whole = false;
            PartSurface? surface = null;
            try
            {
                // Reading these throws when the drawing is not a part.
                _ = pattern.VolumeM3;
                // Read only to see whether they throw. Whole is set before the surface is built,
                // so a throw from PartSurface.Of leaves Whole true, the surface null and the
                // general message.
                _ = pattern.WorkingEnds;
                _ = pattern.FitText;
                whole = true;
                surface = PartSurface.Of(pattern);
            }
            catch (Exception) { problem ??= "This drawing can't be measured: try undoing the last change."; }
            return new Measured(version, pattern, problem, whole, surface);
        });
    }

    /// <summary>
    /// Clears the reading and make keys so both panels rebuild. With no surface, the preview shows
    /// "Measuring…" before the first measurement and otherwise says the views don't meet.
    /// </summary>
    private void ShowMeasured()
    {
        _readingsShown = "";
        _makeShown = "";
        // Metal is judged by the material's class, which decides how the preview shows the part.
        MaterialInfo? metal = _material == null ? null : Client.Items[_material].Material;
        _preview.Show(_measured?.Surface, Fill, metal?.Class == "metal",
            _measured == null ? "Measuring…" : "The three views don't meet.");
        Redraw();
    }

    // --- Refreshing the panels.

    private void Refresh()
    {
        // Material choice happens inside RefreshMake, after the readings; a changed material
        // clears the readings key for the next call.
        RefreshTools();
        RefreshPicked();
        RefreshStarts();
        RefreshTemplates();
        RefreshReadings();
        RefreshMake();
        RefreshSave();
    }

    private void RefreshTools()
    {
        // Disabled buttons follow the editor's history on every refresh.
        _undo.Disabled = !Editor.CanUndo;
        _redo.Disabled = !Editor.CanRedo;
    }

    private void RefreshPicked()
    {
        // Invariant, with one or two decimals: 2.5 gives "2.5", 3 gives "3.0" and 1.234 gives
        // "1.23".
        static string Cm(float v) => FormattableString.Invariant($"{v:0.0#}");
        static void Put(LineEdit field, string text)
        {
            // A focused field is never overwritten, so what is being typed survives the per-frame
            // refresh.
            if (!field.HasFocus() && field.Text != text)
                field.Text = text;
        }

        (string, string) Names(OutlineView view) => view switch
        {
            OutlineView.Side => ("Along", "Up"),
            OutlineView.Top => ("Along", "Across"),
            _ => ("Across", "Up"),
        };

        // The index check guards against a selection left pointing past an outline that has since
        // lost points.
        if (Editor.SelectedPoint is var (view, index) && index < Editor[view].Count)
        {
            System.Numerics.Vector2 point = Editor[view][index];
            // TwinOf returns a negative index when the point has no twin.
            bool paired = Editor.Mirror && Editor.TwinOf(view, index) >= 0;
            bool shared = Editor.Mirror && Editor.OnMirrorLine(view, point);
            _selectedTitle.Text = "A point " + ViewName(view)
                + (paired ? ", with its twin" : shared ? ", on the mirror's line" : "") + ", in cm";
            (_nameU.Text, _nameV.Text) = Names(view);
            // U and V are the point's two coordinates in that view, for example along and up in
            // the side view.
            Put(_fieldU, Cm(point.X));
            Put(_fieldV, Cm(point.Y));
            _removeSelected.Text = paired ? "Remove it and its twin" : "Remove the point";
            _placeRow.Visible = true;
            _sizeRow.Visible = false;
            _removeSelected.Visible = true;
            _modeHint.Visible = false;
        }
        else if (Editor.SelectedHole is { } selected && selected < Editor.Holes.Count)
        {
            // A hole is shown by its view, its centre in that view's coordinates and its size.
            PartHole hole = Editor.Holes[selected];
            _selectedTitle.Text = $"A {(hole.Shape == HoleShape.Round ? "round" : "square")} hole, straight through {ViewName(hole.View)}; its centre and size in cm";
            (_nameU.Text, _nameV.Text) = Names(hole.View);
            Put(_fieldU, Cm(hole.Centre.X));
            Put(_fieldV, Cm(hole.Centre.Y));
            Put(_fieldSize, Cm((float)hole.SizeCm));
            _removeSelected.Text = "Remove the hole";
            _placeRow.Visible = true;
            _sizeRow.Visible = true;
            _removeSelected.Visible = true;
            _modeHint.Visible = false;
        }
        else
        {
            // With nothing picked, the mode hint takes the place of the rows.
            _selectedTitle.Text = "Nothing selected.";
            _placeRow.Visible = false;
            _sizeRow.Visible = false;
            _removeSelected.Visible = false;
            _modeHint.Visible = true;
        }
    }

    /// <summary>
    /// Read turns a comma into a point, so "2,5" reads as 2.5, and rejects text that isn't a finite
    /// number.
    /// </summary>
    private void TypedPlace()
    {
        static float? Read(LineEdit field) =>
            float.TryParse(field.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                && float.IsFinite(value)
                ? value
                : null;
        // Both place fields must read, or nothing changes.
        if (Read(_fieldU) is not { } u || Read(_fieldV) is not { } v)
            return;
        // A picked point takes only U and V. A hole also needs a readable size, or nothing
        // changes.
        if (Editor.SelectedPoint is var (view, index))
            Editor.SetPoint(view, index, new System.Numerics.Vector2(u, v));
        else if (Editor.SelectedHole is { } hole && Read(_fieldSize) is { } size)
            Editor.SetHole(hole, new System.Numerics.Vector2(u, v), size);
        else
            return;
        Edited();
    }

    // --- Start options and your templates.

    private void RefreshStarts()
    {
        // The list depends only on the start key and the current name, so it rebuilds when either
        // changes.
        string key = _startedFrom + _current;
        if (key == _startsShown)
            return;
        _startsShown = key;
        foreach (Node child in _starts.GetChildren())
            child.QueueFree();
        // Only shapes with a design can be started from.
        var presets = Client.Items.Shapes.Where(s => s.Design != null).ToList();
        foreach (string group in Groups)
        {
            // Presets are listed under the four groups in order; a preset whose group is none of
            // them isn't listed.
            var entries = presets.Where(s => s.Group == group).ToList();
            var row = new HFlowContainer();
            row.AddThemeConstantOverride("h_separation", 4);
            row.AddThemeConstantOverride("v_separation", 4);
            foreach (ShapeType shape in entries)
            {
                // Only the first letter is capitalised for the chip.
                string label = char.ToUpperInvariant(shape.Name[0]) + shape.Name[1..];
                // A name shared by several presets gets their classes added, for example " (wood
                // or stone)", so the chips can be told apart.
                if (presets.Count(s => s.Name == shape.Name) > 1)
                    label += $" ({string.Join(" or ", shape.Classes)})";
                string startKey = shape.Key;
                // A preset shows as chosen only while no template is open.
                bool chosen = _current == null && _startedFrom == startKey;
                var button = BenchStyle.Chip(label,
                    chosen ? ChipState.Selected : ChipState.Idle, () => StartFrom(startKey));
                button.TooltipText = shape.Description;
                row.AddChild(button);
            }
            // A group with no presets gets neither a heading nor a row.
            if (row.GetChildCount() == 0)
                continue;
            _starts.AddChild(BenchStyle.Label(group, 11, BenchStyle.Faint, false, false));
            _starts.AddChild(row);
        }
    }

    private void RefreshTemplates()
    {
        // Built from the templates' version, the open name, the rename and delete states, and
        // whether paper is carried: any of them changing rebuilds the list.
        string key = Client.PatternsVersion + "|" + _current + "|" + _renaming + "|"
            + _confirmDelete?.Name + "|" + Client.CarriesPaper;
        if (key == _templatesShown)
            return;
        _templatesShown = key;
        foreach (Node child in _templates.GetChildren())
            child.QueueFree();
        // 60 is the same cap Save enforces on new templates.
        _templatesHeading.Text =
            $"YOUR TEMPLATES · {Client.Patterns.Count} OF 60";
        if (Client.Patterns.Count == 0)
            _templates.AddChild(BenchStyle.Label(
                "None yet. Draw a part, name it and Save: it shows here and in Make.",
                12,
                BenchStyle.Faint,
                false,
                true
            ));
        // One row per saved template, each holding its name and its outline key.
        foreach ((string name, string templateKey) in Client.Patterns)
        {
            var row = BenchStyle.Row(4);
            // The row being renamed shows a field, ✓ and ✕ instead of the usual buttons.
            if (_renaming == name)
            {
                var field = BenchStyle.Field("New name", 80);
                field.Text = name;
                field.MaxLength = 40;
                field.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                field.TextSubmitted += text => Rename(name, text);
                row.AddChild(field);
                row.AddChild(BenchStyle.Button("✓", () => Rename(name, field.Text), false, 12));
                // ✕ drops the rename and forces the list to rebuild.
                row.AddChild(BenchStyle.Button("✕", () => { _renaming = null; _templatesShown = ""; }, false, 12));
                _templates.AddChild(row);
                // Deferred because the field has only just been added; focus is taken after the
                // tree has settled.
                field.CallDeferred(Control.MethodName.GrabFocus);
                continue;
            }
            var open = BenchStyle.Button("★ " + name, () => OpenTemplate(templateKey, name), false, 12);
            open.Alignment = HorizontalAlignment.Left;
            open.ClipText = true;
            open.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            // The tooltip names the kind of part, read from the template's key, or says "a part"
            // when no shape matches.
            open.TooltipText = (Client.Items.ShapeByKey(OutlineCache.ShapeKeyOf(templateKey))?.Name ?? "a part")
                + ": open it to change it, or to start a new part from it";
            // The open template is lit and the others are drawn gold.
            if (string.Equals(_current, name, StringComparison.OrdinalIgnoreCase))
                Toggle(open, true);
            else
                open.AddThemeColorOverride("font_color", BenchStyle.Gold);
            row.AddChild(open);
            // Starting a rename disarms any pending delete.
            var rename = BenchStyle.Button("✎", () =>
            {
                _renaming = name;
                _confirmDelete = null;
                _templatesShown = "";
            }, false, 12);
            rename.TooltipText = $"Rename \"{name}\"";
            // A template armed for deletion shows "Delete?" in red; a second click then deletes
            // it.
            bool armed = _confirmDelete?.Name == name;
            var remove = BenchStyle.Button(armed ? "Delete?" : "✕", () => Delete(name), false, 12);
            remove.TooltipText = armed ? "Click again to delete it" : $"Delete \"{name}\"";
            if (armed)
            {
                remove.AddThemeColorOverride("font_color", BenchStyle.Barred);
                remove.AddThemeColorOverride("font_hover_color", BenchStyle.Barred);
            }
            // Copying needs paper, so without it the button is disabled and its tooltip says what
            // to get.
            var copy = BenchStyle.Button("Copy", () => Client.CopyPattern(name), false, 12);
            copy.Disabled = !Client.CarriesPaper;
            copy.TooltipText = Client.CarriesPaper
                ? "Copy onto a pattern sheet (10 g of paper)"
                : "You need a thin pale sheet to copy onto: make some at a tool bench.";
            row.AddChild(copy);
            row.AddChild(rename);
            row.AddChild(remove);
            _templates.AddChild(row);
        }
    }

    /// <summary>
    /// The name is cleaned first, and its length is measured with PartTemplates.LengthOf, so an
    /// empty name or one over 40 is refused.
    /// </summary>
    private void Rename(string name, string newName)
    {
        string clean = PartTemplates.CleanName(newName);
        _renaming = null;
        _templatesShown = "";
        int length = PartTemplates.LengthOf(clean);
        if (length > 40 || length == 0)
        {
            Say("Give the template a name of up to 40 letters.");
            return;
        }
        // The comparison is case-sensitive, so a case-only change goes through. The duplicate
        // check below skips the template itself, so renaming "Axe" to "axe" passes.
        if (clean == name)
            return;
        if (Client.Patterns.Any(p => !string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
            && string.Equals(p.Name, clean, StringComparison.OrdinalIgnoreCase)))
        {
            Say($"You already have a template called \"{clean}\".");
            return;
        }
        // The new name goes as the text and the old one as the last argument.
        _bench.Screen.Act(StationCommand.ShapeRename, clean, 0, name);
        if (string.Equals(_current, name, StringComparison.OrdinalIgnoreCase))
        {
            // The board follows the new name, so Save keeps changes to the
            // renamed template rather than making a new one.
            _current = clean;
            _name.Text = clean;
        }
        // Records under the old name move to the new one, so undo back to them still saves to the
        // renamed template.
        Retitle(name, clean);
    }

    /// <summary>Move the names a template's records stand under: the boards it has been opened on.</summary>
    private void Retitle(string name, string? newName)
    {
        // The matches are copied to a list before any value in the dictionary is written.
        foreach (var (index, (openName, startedFrom)) in _opened
            .Where(o => string.Equals(o.Value.Name, name, StringComparison.OrdinalIgnoreCase))
            .ToList())
        {
            _opened[index] = (newName, startedFrom);
        }
    }

    private void Delete(string name)
    {
        _templatesShown = "";
        // A click on a template that isn't armed only arms it, for ConfirmMs, and closes any
        // rename field.
        if (_confirmDelete?.Name != name)
        {
            // A stray click must not throw away a design somebody meant to keep.
            _confirmDelete = (name, Time.GetTicksMsec() + ConfirmMs);
            _renaming = null;
            return;
        }
        _confirmDelete = null;
        // Sent only on the second click within the armed time.
        _bench.Screen.Act(StationCommand.ShapeDelete, "", 0, name);
        // When the deleted template is on the board, the board falls back to no name, and Retitle
        // clears that name from every record.
        if (string.Equals(_current, name, StringComparison.OrdinalIgnoreCase))
            _current = null;
        Retitle(name, null);
    }

    // --- Measurements and making.

    private string _readingsShown = "";

    private void RefreshReadings()
    {
        // The panel rebuilds when the measured version or the material changes.
        string key = _measured?.Version + _material ?? "";
        if (key == _readingsShown)
            return;
        _readingsShown = key;
        foreach (Node child in _readings.GetChildren())
            child.QueueFree();
        string? problem = _measured?.Problem;
        // Lowercases the first letter to follow the prefix: "Too thin" would read "Can't be made:
        // too thin".
        _problem.Text = problem == null ? "" : $"Can't be made: {char.ToLowerInvariant(problem[0])}{problem[1..]}";
        if (_measured == null)
        {
            _readings.AddChild(BenchStyle.Label("Measuring…", 12, BenchStyle.Faint, false, false));
            return;
        }
        // A drawing that isn't a whole part shows only its problem, with no readings.
        if (!_measured.Whole)
            return;
        string? materialKey = _material;
        MaterialInfo? info = materialKey == null ? null : Client.Items[materialKey].Material;
        IReadOnlyList<OutlineReading> reading;
        try
        {
            // The readings get the material's look in lower case and its density, or 0 when no
            // material is chosen; if computing them throws, the list is empty.
            reading = OutlineReadings.Of(_measured.Pattern, info?.Look.ToLowerInvariant(), info?.DensityKgM3 ?? 0);
        }
        catch (Exception)
        {
            reading = Array.Empty<OutlineReading>();
        }
        foreach ((string heading, string value) in reading)
        {
            // Reading gives a row and a label; child 0 keeps the heading, while the returned label
            // is given the value.
            var (row, headingLabel) = BenchStyle.Reading(heading);
            Label label = row.GetChild<Label>(0);
            label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            label.CustomMinimumSize = new Vector2(96, 0);
            label.AddThemeFontSizeOverride("font_size", Look.Px(12));
            headingLabel.Text = value;
            headingLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            headingLabel.CustomMinimumSize = new Vector2(146, 0);
            headingLabel.AddThemeFontSizeOverride("font_size", Look.Px(12));
            _readings.AddChild(row);
        }
        // Working ends get a note explaining how their numbers are read.
        if (_measured.Pattern.WorkingEnds.Count > 0)
        {
            _readings.AddChild(BenchStyle.Label(
                "Each end: its radius 1 mm back, and the angle over its first centimetre from the side / from above.",
                11,
                BenchStyle.Faint,
                false,
                true
            ));
        }
    }

    private string _makeShown = "";

    private void RefreshMake()
    {
        // Ready means a current measurement with no problem, of a whole part.
        bool ready = _measured is { Problem: null, Whole: true } measured
            && measured.Version == Editor.Version;
        // The job in hand, if any; an index past the queue counts as none.
        var carried = _state?.InHand is { } hand && hand < _state.Queue.Count
            ? (StationJob?)_state.Queue[hand]
            : null;
        // Amounts at hand are written to three decimals, so the panel rebuilds when a carried
        // amount changes by a gram or more, or when any other input listed here changes.
        string key = string.Join("|", _bench.AtHand().Select(c => FormattableString.Invariant($"{c.Item1}:{c.Item2:0.000}")))
            + _material + _mouldKind + _howMany + _measured?.Version + ready
            + (carried is { } held ? $"{held.Item}{held.Count}{held.Kind}" : "");
        if (key == _makeShown)
            return;
        _makeShown = key;

        // The material already judges itself against this part, so keep a
        // kind that still goes in.
        string? chosenBefore = _material;
        // When the choice changes, ShowMeasured recolours the preview in the new material.
        ChooseMaterial();
        if (_material != chosenBefore)
            ShowMeasured();

        foreach (Node child in _chips.GetChildren().Concat(_moulds.GetChildren()))
            child.QueueFree();
        // Weights can only be given for a whole part; otherwise the chips show the material's look
        // alone.
        OutlinePattern? design = _measured is { Whole: true } geared ? geared.Pattern : null;
        // One answer for all cast materials: whether any mould can be made from what is carried.
        bool canCast = MouldChoice.CanMakeAny(Client.Items, m => _bench.Screen.Carried(m));
        // One chip per material the shape accepts, wood first, each paired with the kilograms at
        // hand.
        foreach ((string key2, double partKg) in Choices())
        {
            MaterialInfo info = Client.Items[key2].Material!;
            double need = design == null ? 0 : _bench.PartKg(design, key2);
            bool cast = info.PartsAreCast;
            // The chosen chip is lit. A cast chip is short only when no mould can be made. Any
            // other chip is short when the amount at hand is below one part's weight, with a 1e-6
            // kg allowance, so 1.1999995 against 1.2 counts as enough.
            var state = key2 == _material ? ChipState.Selected
                : cast ? canCast ? ChipState.Idle : ChipState.Short
                : partKg < need - 1e-6 ? ChipState.Short : ChipState.Idle;
            string look = design == null
                ? info.Look
                : cast ? $"{info.Look} · casts {BenchStyle.Kg(need)}" : $"{info.Look} {BenchStyle.Kg(need)}";
            string chosen = key2;
            // Choosing a cast material also picks a default mould kind, then forces the readings
            // and make panels to rebuild.
            var button = BenchStyle.Chip(look, state, () =>
            {
                _material = chosen;
                if (_bench.IsCast(chosen))
                    _mouldKind = MouldChoice.Default(Client.Items, _mouldKind, m => _bench.Screen.Carried(m));
                _makeShown = "";
                _readingsShown = "";
                ShowMeasured();
            });
            button.TooltipText = cast
                ? state == ChipState.Short
                    ? $"Cast at a furnace. Its mould takes {MouldChoice.AnyNeeds(Client.Items)}."
                    : $"Cast at a furnace: the bench makes its mould. One takes {BenchStyle.Kg(need)} of molten {info.Look.ToLowerInvariant()}."
                : state == ChipState.Short
                    ? $"Needs {BenchStyle.Kg(need)}; you have {BenchStyle.Kg(partKg)} here"
                    : $"{BenchStyle.Kg(need)} each; you have {BenchStyle.Kg(partKg)} here";
            _chips.AddChild(button);
        }
        // With nothing to offer, the panel names the kinds of material this shape can be made of.
        if (_chips.GetChildCount() == 0)
            _chips.AddChild(BenchStyle.Label(
                $"Have something a {Editor.Shape.Name} can be made of here: {string.Join(" or ", Editor.Shape.Classes.Select(ClassName))}.",
                12,
                BenchStyle.Faint,
                false,
                true
            ));

        MaterialInfo? chosenInfo = _material == null ? null : Client.Items[_material].Material;
        // Weight of one part in the chosen material, or 0 when there is no whole design or no
        // material.
        double partKg2 = design == null || chosenInfo == null ? 0 : _bench.PartKg(design, _material!);

        _count.Text = _howMany.ToString(CultureInfo.InvariantCulture);
        if (chosenInfo is { PartsAreCast: true })
        {
            RefreshMoulds(ready, _measured, chosenInfo, partKg2);
        }
        else
        {
            // How many parts the carried amount covers: floor(carry / weight + 1e-9), clamped to
            // 0..1000. With 3.0 kg carried and 0.75 kg per part, that is 4.
            float carry = _material == null ? 0 : _bench.Screen.Carried(_material);
            int have = partKg2 > 0 ? (int)Math.Clamp(Math.Floor(carry / partKg2 + 1e-9), 0, 1000) : 0;
            _make.Text = $"Make {_howMany} (Enter)";
            // Disabled until the design is current and sound, a material is chosen, and there is
            // enough for at least one part.
            _make.Disabled = !ready || chosenInfo == null || have < 1;
            // The note gives the first thing standing in the way, or, when nothing does, the
            // weight, time and count possible.
            _makeNote.Text = _measured == null || _measured.Version != Editor.Version
                ? "Measuring…"
                : _measured.Problem != null
                    ? "Fix what's said above first: it can't be made as drawn."
                    : chosenInfo == null
                        ? ""
                        : have < 1
                            ? $"One takes {BenchStyle.Kg(partKg2)} of {Client.Items[_material!].Name.ToLowerInvariant()}; you have {BenchStyle.Kg(carry)} here."
                            : $"{BenchStyle.Kg(partKg2)} each · about {BenchStyle.Seconds(WorkQueue.SecondsFor(partKg2 / chosenInfo.DensityKgM3, chosenInfo))} each · enough here for {have}. They wait on your shelf.";
        }

        // Shows the bench's job in hand with how many remain; any job kind other than a part gets
        // a general line.
        _making.Text = carried is not { } job
            ? ""
            : job.Kind == BenchJobKind.Part
                ? FormattableString.Invariant($"Making {_bench.NameOfPart(job.Item).ToLowerInvariant()} ({job.Count:#,0} left).")
                : "The bench is busy with your work.";
    }

    /// <summary>
    /// The mould the part would be cast in, chosen and made when the material
    /// is cast.
    /// </summary>
    private void RefreshMoulds(bool ready, Measured? measured, MaterialInfo metal, double partKg)
    {
        // A missing or unknown mould kind is replaced with the default, which depends on what is
        // carried.
        if (_mouldKind == null || Client.Items.MouldKindByKey(_mouldKind) == null)
            _mouldKind = MouldChoice.Default(Client.Items, _mouldKind, m => _bench.Screen.Carried(m));
        MouldKind? kind = Client.Items.MouldKindByKey(_mouldKind);
        if (kind == null)
            return;

        // Picking a mould kind clears the make key so the panel rebuilds with it.
        _moulds.AddChild(MouldChoice.Build(Client.Items, kind.Key,
            m => _bench.Screen.Carried(m), choice =>
            {
                _mouldKind = choice;
                _makeShown = "";
            }));
        _moulds.AddChild(BenchStyle.Label(MouldChoice.Detail(Client.Items, kind), 12, BenchStyle.Muted, false, true));

        // How many moulds of this kind the carried materials allow.
        int have = MouldChoice.CanMake(kind, m => _bench.Screen.Carried(m));
        _make.Text = _howMany == 1 ? "Make 1 mould (Enter)" : $"Make {_howMany} moulds (Enter)";
        _make.Disabled = !ready || have < 1;
        // Says what each mould takes and how much metal to pour into it, or, when none can be
        // made, what is lacking.
        _makeNote.Text = measured == null || measured.Version != Editor.Version
            ? "Measuring…"
            : measured.Problem != null
                ? "Fix what's said above first: it can't be made as drawn."
                : have >= 1
                    ? $"Each is a {kind.Name}: {MouldChoice.Needs(Client.Items, kind)}. Pour {BenchStyle.Kg(partKg)} of molten {metal.Look.ToLowerInvariant()} into it at a furnace. "
                        + $"About {BenchStyle.Seconds(WorkQueue.Paced(kind.Seconds))} each · enough here for {have}."
                    : MouldChoice.Lacking(Client.Items, kind, m => _bench.Screen.Carried(m)) ?? "";
    }

    private void RefreshSave()
    {
        // Runs every refresh; `cast` here is true when a template already has this name, ignoring
        // case, which turns Save into "Save changes".
        string name = PartTemplates.CleanName(_name.Text);
        bool cast = Client.Patterns.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        string button = cast ? "Save changes" : "Save";
        // Text is written only when it differs.
        if (_save.Text != button)
            _save.Text = button;
        string note = name.Length == 0
            ? "Name it to keep it as one of your templates. It shows under Start from and in Make."
            : cast
                ? $"Updates your template \"{name}\". A new name saves a copy."
                : $"Saves a new template called \"{name}\".";
        if (_saveNote.Text != note)
            _saveNote.Text = note;
    }

    /// <summary>
    /// The checks run in order: a name, a current measurement, a change from the built-in shape, no
    /// problem, and room for a new template.
    /// </summary>
    private void Save()
    {
        string name = PartTemplates.CleanName(_name.Text);
        if (name.Length == 0)
        {
            Say("Name it first: the name is how you find it again.");
            _name.GrabFocus();
            return;
        }

        if (_measured is not { Version: var version } measured || version != Editor.Version)
        {
            Say("A moment: the part is still being measured.");
            return;
        }
        if (measured.Pattern.IsPlain)
        {
            Say("That's the built-in shape: change something first.");
            return;
        }
        if (measured.Problem is { } problem)
        {
            Say(problem);
            return;
        }
        bool exists = Client.Patterns.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        // The 60 cap applies only to a new name; an existing name is overwritten.
        if (!exists && Client.Patterns.Count >= 60)
        {
            Say("You have 60 templates saved: delete one first.");
            return;
        }

        // The pattern is cached before the command, which carries only its key and the name.
        _bench.Outlines.Add(measured.Pattern);
        _bench.Screen.Act(StationCommand.ShapeMake, measured.Pattern.Key, 0, name);
        _current = name;
        // Undo and redo back to this design find it under the saved name.
        _opened[Editor.Loaded] = (_current, _startedFrom);
        // Releasing focus lets the board and its keys act again.
        _name.ReleaseFocus();
    }

    private void ChooseMaterial()
    {
        // Keep a material that still goes in; otherwise take the first there
        // is some of, or the first offered.
        var choices = Choices().ToList();
        string? chosen = _material;
        if (chosen != null && choices.Any(c => c.Key == chosen))
            return;
        // OrderByDescending is stable, so this picks the first choice with some at hand, or the
        // first offered when none has any, or null when nothing is offered.
        _material = choices.OrderByDescending(c => c.Fit > 0).Select(c => c.Key).FirstOrDefault();
    }

    /// <summary>The materials the part can be made of, with the kilograms of each at hand, wood first.</summary>
    private IEnumerable<(string Key, double Fit)> Choices()
    {
        // Kilograms at hand of each material, keyed by item.
        var fit = _bench.Materials().ToDictionary(m => m.Item1, m => (double)m.Item2);
        // Wood is offered at 0 kg even with none at hand, for shapes that accept wood.
        if (Editor.Shape.Classes.Contains("wood") && !fit.ContainsKey("wood"))
            fit["wood"] = 0;
        // The first metal is offered even when none is at hand.
        if (Editor.Shape.Classes.Contains("metal") && _bench.OffersFirstMetal(fit.Keys))
            fit["rudane"] = 0;
        // Only materials whose class the shape accepts are kept. Wood sorts first, and the rest
        // keep the dictionary's order.
        return fit.Where(c => Editor.Shape.Classes.Contains(Client.Items[c.Key].Material!.Class))
            .OrderBy(c => c.Key == "wood" ? 0 : 1)
            .Select(c => (c.Key, c.Value));
    }

    private void SetHowMany(int count)
    {
        // Clearing the make key rebuilds the count, the Make caption and the note.
        _howMany = Math.Clamp(count, 1, 1000);
        _makeShown = "";
    }

    private void ToggleMirror()
    {
        // Flips the editor's mirror, lights the button to match, names which halves are kept
        // alike, and marks an edit.
        Editor.Mirror = !Editor.Mirror;
        Toggle(_mirror, Editor.Mirror);
        Say(Editor.Mirror
            ? Editor.MirrorsEndToEnd ? "Mirror on: the two ends stay alike." : "Mirror on: the two edges stay alike."
            : "Mirror off: each half is drawn on its own.");
        Edited();
    }

    /// <summary>
    /// Used in the hint shown when nothing the shape accepts is at hand.
    /// </summary>
    private static string ClassName(string materialClass) => materialClass switch
    {
        "wood" => "logs",
        "stone" => "broken stone",
        _ => "a metal",
    };

    private static string ViewName(OutlineView view) => view switch
    {
        OutlineView.Side => "from the side",
        OutlineView.Top => "from above",
        _ => "from the end",
    };

    /// <summary>
    /// Every call repaints the button to its base style first; only then does "on" add the
    /// ChipChosen variation.
    /// </summary>
    private static void Toggle(Button button, bool on)
    {
        // An idle button has no variation, so "off" is its base style: paint
        // it explicitly or it keeps whatever colour the last "on" left behind.
        BenchStyle.Paint(button, false);
        if (on)
            button.ThemeTypeVariation = "ChipChosen";
    }

    /// <summary>
    /// A 58-pixel field in the mono font that calls back both on Enter and when it loses focus.
    /// </summary>
    private static LineEdit NumberField(Action typed)
    {
        var field = BenchStyle.Field("", 58);
        field.AddThemeFontOverride("font", BenchStyle.Mono);
        field.AddThemeFontSizeOverride("font_size", Look.Px(12));
        field.TextSubmitted += _ => typed();
        field.FocusExited += typed;
        return field;
    }

    /// <summary>
    /// Expands both ways inside a slate, with a stretch ratio that sets its share of the column and
    /// a minimum height of 90 pixels.
    /// </summary>
    private static Control Board(OutlineBoard board, float share)
    {
        board.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        board.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        Control box = BenchStyle.Slate(board, 0);
        box.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        box.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        box.SizeFlagsStretchRatio = share;
        box.CustomMinimumSize = new Vector2(0, 90);
        return box;
    }

    /// <summary>
    /// The measurement of the outline as it stood at one version: the check,
    /// whether it is a whole part, and its surface.
    /// </summary>
    private sealed record Measured(
        int Version,
        OutlinePattern Pattern,
        string? Problem,
        bool Whole,
        PartSurface? Surface
    );
}
