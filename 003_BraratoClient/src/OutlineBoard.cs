/*
 * Draws one of a part's three outline drawings on a Godot control and turns mouse and key input
 * into calls on the editor held by the tab. Every position passes through ToScreen and ToCm, which
 * map centimetres to pixels around this drawing's pan centre at the tab's scale, with screen Y
 * flipped so centimetres grow upward. A left press is sorted by the tab's mode into a point, hole
 * or hole-size drag, an add, a remove, or a pan. Motion feeds the drag to the editor until
 * release, which ends it with EndDrag. With no drag, motion only updates the hover marks and
 * redraws when they change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Items;
using Godot;
using Vector2 = Godot.Vector2;
using Cm = System.Numerics.Vector2;
using M = System.Math;
namespace Brarato.Client;
/// <summary>
/// One of the three drawings. It holds no shape of its own: every stroke
/// goes through the editor, so the drawings cannot disagree. Dragging edits
/// or pans, and the wheel zooms.
/// </summary>
public partial class OutlineBoard : Control
{
    public OutlineView View { get; }
    private OutlineEditor Editor => _tab.Editor;
    /// <summary>
    /// The pan centre in this drawing's two axes: the side drawing uses X and Y, the top uses X and
    /// Z, and any other view uses Z and Y. Pan lives on the tab, so any board built on the same tab
    /// that shares an axis reads the same value. Move must write back in the same order.
    /// </summary>
    private (float U, float V) Middle => View switch
    {
        OutlineView.FrontSide => (_tab.PanX, _tab.PanY),
        OutlineView.Top => (_tab.PanX, _tab.PanZ),
        _ => (_tab.PanZ, _tab.PanY),
    };
    /// <summary>
    /// Fill for a point under the pointer in RemovePoint mode.
    /// </summary>
    private static readonly Color Removing = new("#e0705a");
    private static readonly Color PointRim = new("#17140f");
    /// <summary>
    /// Pick and edge reaches are in screen pixels; Press and Moved divide them by the scale to get
    /// centimetres, so the reach stays the same on screen at any zoom.
    /// </summary>
    private const float PickReach = 14f;
    private const float EdgeReach = 12f;
    private const float PointRadius = 5f;
    private const float BigPointRadius = 7.5f;
    private enum Drag { None, Point, Hole, HoleSize, Pan }
    private readonly ShapeTab _tab;
    private Drag _drag;
    /// <summary>
    /// Index of the point or hole being dragged, or -1 when no edit drag is under way.
    /// </summary>
    private int _dragging = -1;
    private Vector2 _panFrom;
    /// <summary>
    /// Offset in centimetres from the grabbed item to the press, kept so the item does not jump to
    /// the pointer when the drag starts.
    /// </summary>
    private Cm _grab;
    /// <summary>
    /// Screen point and pan centre at the start of a pan; each motion is measured from these rather
    /// than added step by step.
    /// </summary>
    private (float U, float V) _panStart;
    /// <summary>
    /// Hover marks: the point a press would take, whether the pointer is on the selected hole's
    /// size handle, and the snapped point an add would place.
    /// </summary>
    private int _hover = -1;
    private bool _hoverCorner;
    private Cm? _ghost;
    public OutlineBoard(ShapeTab tab, OutlineView view)
    {
        _tab = tab;
        View = view;
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
        // Drawing past the board's edges is cut off.
        ClipContents = true;
    }
    /// <summary>Centimetres on this board to a screen point.</summary>
    public Vector2 ToScreen(Cm cm)
    {
        var (u, v) = Middle;
        var s = _tab.Scale;
        // Example: a 400×300 board at scale 10 centred on (5, 0) puts (7, 2) cm at pixel (220,
        // 130).
        return new Vector2(Size.X / 2 + (cm.X - u) * s, Size.Y / 2 - (cm.Y - v) * s);
    }
    /// <summary>A screen point to centimetres on this board.</summary>
    public Cm ToCm(Vector2 at)
    {
        var (u, v) = Middle;
        var s = _tab.Scale;
        // The exact inverse of ToScreen: with the same board, pixel (220, 130) gives back (7, 2)
        // cm.
        return new Cm((at.X - Size.X / 2) / s + u, (Size.Y / 2 - at.Y) / s + v);
    }
    /// <summary>Zoom about a point, keeping its centimetres put.</summary>
    public void ZoomAbout(Vector2 at, float factor)
    {
        // The centimetre point under the pointer is taken before the zoom changes; the new centre
        // is then solved from ToCm's formula so that point maps back to the same pixel.
        var before = ToCm(at);
        _tab.SetZoom(_tab.Zoom * factor);
        var s = _tab.Scale;
        Move(before.X - (at.X - Size.X / 2) / s, before.Y - (Size.Y / 2 - at.Y) / s);
    }
    // ---- drawing ------------------------------------------------------------
    public override void _Draw()
    {
        DrawGrid();
        var small = Look.Engraved;
        var name = View switch
        {
            OutlineView.FrontSide => "FROM THE SIDE · " + _tab.GridText.ToUpperInvariant(),
            OutlineView.Top => "FROM ABOVE",
            _ => "FROM THE END",
        };
        DrawString(small, new Vector2(9, 17), name, HorizontalAlignment.Left, -1, Look.Px(11), BenchStyle.Faint);
        var outline = Editor[View];
        // Outline points are converted to screen space once and reused for the fill and the line.
        var screen = outline.Select(ToScreen).ToArray();
        if (screen.Length >= 3)
        {
            // Only an outline that can be cut into triangles is filled.
            if (Geometry2D.TriangulatePolygon(screen).Length > 0)
                DrawColoredPolygon(screen, _tab.Fill.Lerp(BenchStyle.Board, 0.45f));
            // The holes set in the other drawings, faint, as guidance.
            DrawHolesFromOtherViews();
            // The outline closes on its first point, in the barred colour
            // while it crosses itself.
            Godot.Vector2[] closed = [.. screen, screen[0]];
            DrawPolyline(closed, Editor.Crosses(View) ? BenchStyle.Barred : BenchStyle.Accent, 1.6f, true);
        }
        // Own holes are painted after the outline and filled with the board colour, so each one
        // reads as cut out of the fill.
        DrawOwnHoles();
        // Where the balance lies, marked under the drawing's lowest point.
        if (View == OutlineView.FrontSide && _tab.BalanceX is double x && outline.Count > 0)
        {
            // Tip of the marker: the balance X at the outline's lowest Y; the triangle below is
            // drawn 4 to 14 pixels beneath it, since screen Y grows downward.
            var top = ToScreen(new Cm((float)x, outline.Min(p => p.Y)));
            DrawColoredPolygon(
            [
                new Vector2(top.X, top.Y + 4),
                new Vector2(top.X + 6, top.Y + 14),
                new Vector2(top.X - 6, top.Y + 14),
            ], BenchStyle.Gold);
        }
        if (_ghost is Cm mark)
            DrawArc(ToScreen(mark), 5, 0, (float)M.Tau, 16, BenchStyle.AccentText, 1.5f, true);
        // Points are drawn last so nothing covers them.
        DrawPoints(outline);
    }
    // ---- input --------------------------------------------------------------
    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton button)
        {
            switch (button.ButtonIndex)
            {
                case MouseButton.WheelUp: case MouseButton.WheelDown:
                    // Wheel notches also arrive as releases; only the press zooms, so one notch is
                    // one step. 1.12 and 1/1.12 undo each other.
                    if (!button.Pressed) return;
                    ZoomAbout(button.Position, button.ButtonIndex == MouseButton.WheelUp ? 1.12f : 1 / 1.12f);
                    AcceptEvent();
                    break;
                case MouseButton.Left: case MouseButton.Middle:
                    // A press takes focus off any field, so the keys reach
                    // the board.
                    if (button.Pressed)
                    {
                        GetViewport()!.GuiReleaseFocus();
                        // Left and middle presses both go to Press, which turns a middle press
                        // straight into a pan.
                        Press(button);
                    }
                    else Release();
                    AcceptEvent();
                    break;
            }
        }
        else if (@event is InputEventMouseMotion motion)
            Moved(motion);
    }
    /// <summary>
    /// Whether this board answers the editing keys: undo, redo, zoom and
    /// delete.
    /// </summary>
    public bool TakesKeys { get; init; }
    public override void _Input(InputEvent @event)
    {
        // Only a board marked TakesKeys, on screen, acts on a key press; key releases are ignored.
        if (!TakesKeys || !IsVisibleInTree() || @event is not InputEventKey { Pressed: true } key) return;
        // A text field's undo and redo are its own.
        if (GetViewport().GuiGetFocusOwner() is LineEdit or TextEdit) return;
        var handled = true;
        switch (key.Keycode)
        {
            // Order matters: Ctrl+Shift+Z must be tested before plain Ctrl+Z, whose guard also
            // matches it. It falls through to the redo below.
            case Key.Z when key.CtrlPressed && key.ShiftPressed:
            // LetGo runs first so a drag under way is closed on the editor before its history
            // changes.
            case Key.Y when key.CtrlPressed: LetGo(); _tab.Redo(); break;
            case Key.Z when key.CtrlPressed: LetGo(); _tab.Undo(); break;
            // Plus, Minus and the keypad's signs zoom by steps.
            case Key.Equal or Key.Plus or Key.KpAdd: _tab.ZoomBy(1.25f); break;
            case Key.Minus or Key.KpSubtract: _tab.ZoomBy(0.8f); break;
            // Key repeats are skipped, so holding Delete removes only one selection.
            case Key.Delete when !key.Echo: LetGo(); _tab.RemoveSelected(); break;
            default: handled = false; break;
        }
        if (handled) GetViewport().SetInputAsHandled();
    }
    public override void _Notification(int what)
    {
        // When the pointer leaves, the hover marks go with it.
        if (what == NotificationMouseExit && _drag == Drag.None &&
            (_hover >= 0 || _ghost != null || _hoverCorner))
        {
            _hover = -1;
            _ghost = null;
            _hoverCorner = false;
            QueueRedraw();
        }
    }
    private void Press(InputEventMouseButton press)
    {
        var at = ToCm(press.Position);
        // Pixels per centimetre; with a scale of 20 the 14-pixel pick reach becomes 0.7 cm.
        var pixel = _tab.Scale;
        if (press.ButtonIndex == MouseButton.Middle)
        {
            StartPan(press.Position);
            return;
        }
        switch (_tab.Mode)
        {
            case ShapeMode.Select:
                // In Select, a press is tried in turn on the selected hole's size handle (within
                // 9.8 pixels), then the nearest point, then a hole; on empty board it clears the
                // selection and pans.
                if (Editor.SelectedHole is int taken && Editor.Holes[taken].View == View &&
                    ToScreen(OutlineEditor.CornerOf(Editor.Holes[taken])).DistanceTo(press.Position) <= 9.8f)
                {
                    // Sizing takes the pointer position itself, so no grab offset is kept.
                    Begin(Drag.HoleSize, taken, Cm.Zero);
                    break;
                }
                int point = Editor.NearestPoint(View, at, PickReach / pixel);
                if (point >= 0)
                {
                    Editor.Select(View, point);
                    Begin(Drag.Point, point, at - Editor[View][point]);
                    break;
                }
                int hole = Editor.HoleAt(View, at);
                if (hole >= 0)
                {
                    Editor.SelectHole(hole);
                    Begin(Drag.Hole, hole, at - Editor.Holes[hole].Centre);
                    break;
                }
                Editor.ClearSelection();
                _tab.Edited();
                StartPan(press.Position);
                break;
            case ShapeMode.AddPoint:
                if (Editor.NearestEdge(View, at, EdgeReach / pixel) is var edge && edge is not null)
                {
                    // The edge's first item and its point are handed to the editor; Alt is passed
                    // through to it, and the editor's note goes to the tab.
                    _tab.Say(Editor.AddPoint(View, edge.Value.Item1, edge.Value.Item2, press.AltPressed));
                    // The ghost is dropped because the point it showed now exists.
                    _ghost = null;
                    _tab.Edited();
                }
                else StartPan(press.Position);
                break;
            case ShapeMode.RemovePoint:
                int gone = Editor.NearestPoint(View, at, PickReach / pixel);
                if (gone >= 0)
                {
                    _tab.Say(Editor.RemovePoint(View, gone));
                    // The hover index could now name a different point, so it is cleared.
                    _hover = -1;
                    _tab.Edited();
                }
                else StartPan(press.Position);
                break;
            // Any other mode places a round or square hole, but only at a press inside this
            // outline; a null note from the editor switches the tab back to Select.
            default:
                if (Editor.Contains(View, at))
                {
                    var shape = _tab.Mode == ShapeMode.RoundHole ? HoleShape.Round : HoleShape.Square;
                    var note = Editor.AddHole(View, at, shape, press.AltPressed);
                    _tab.Say(note);
                    if (note is null) _tab.SetMode(ShapeMode.Select);
                    _tab.Edited();
                }
                else StartPan(press.Position);
                break;
        }
    }
    private void Begin(Drag drag, int index, Cm grab)
    {
        // The editor is told before the board's state is set, so Moved sees Editor.Dragging as
        // true from the first motion on.
        Editor.BeginDrag();
        _drag = drag;
        _dragging = index;
        _grab = grab;
        _tab.Edited();
    }
    private void LetGo()
    {
        // Only an edit drag is cleared here; a pan carries on. EndDrag is called either way.
        if (_drag is Drag.Point or Drag.Hole or Drag.HoleSize)
        {
            _drag = Drag.None;
            _dragging = -1;
        }
        Editor.EndDrag();
    }
    private void StartPan(Vector2 at)
    {
        _drag = Drag.Pan;
        _panFrom = at;
        _panStart = Middle;
        // Pans start from the press point and the current centre; Moved computes each new centre
        // from these.
        MouseDefaultCursorShape = CursorShape.Drag;
    }
    private void Release()
    {
        var was = _drag;
        _drag = Drag.None;
        _dragging = -1;
        // The cursor returns to the mode's normal shape: an arrow in Select, a cross otherwise.
        MouseDefaultCursorShape = _tab.Mode == ShapeMode.Select ? CursorShape.Arrow : CursorShape.Cross;
        // Only an edit drag is closed on the editor; a pan has nothing to end there.
        if (was is Drag.Point or Drag.Hole or Drag.HoleSize)
        {
            Editor.EndDrag();
            _tab.Edited();
        }
    }
    private void Moved(InputEventMouseMotion motion)
    {
        var at = ToCm(motion.Position);
        // A drag the editor has already ended (by an undo, say) ends here too.
        if (_drag is Drag.Point or Drag.Hole or Drag.HoleSize && !Editor.Dragging)
        {
            _drag = Drag.None;
            _dragging = -1;
        }
        switch (_drag)
        {
            // The centre moves against the pointer so the drawing follows it: dragging 50 pixels
            // right at scale 10 lowers U by 5 cm. V is added because screen Y runs downward.
            case Drag.Pan:
                var s0 = _tab.Scale;
                Move(_panStart.U - (motion.Position.X - _panFrom.X) / s0,
                     _panStart.V + (motion.Position.Y - _panFrom.Y) / s0);
                AcceptEvent();
                return;
            case Drag.Point:
                // The grab offset is taken off so the point keeps its distance from the pointer.
                Editor.MovePoint(View, _dragging, at - _grab, motion.AltPressed);
                _tab.Edited();
                AcceptEvent();
                return;
            case Drag.Hole:
                Editor.MoveHole(_dragging, at - _grab, motion.AltPressed);
                _tab.Edited();
                AcceptEvent();
                return;
            case Drag.HoleSize:
                Editor.SizeHole(_dragging, at, motion.AltPressed);
                _tab.Edited();
                AcceptEvent();
                return;
        }
        // Hovering: mark what a press would touch, and ghost the point an
        // add would put there.
        var reach = PickReach / _tab.Scale;
        // Each mark is found only in the mode it belongs to: points in Select and RemovePoint, the
        // handle in Select, and an edge in AddPoint.
        var touch = (_tab.Mode is ShapeMode.Select or ShapeMode.RemovePoint)
            ? Editor.NearestPoint(View, at, reach) : -1;
        var corner = _tab.Mode == ShapeMode.Select
                     && Editor.SelectedHole is { } taken && Editor.Holes[taken].View == View
                     && ToScreen(OutlineEditor.CornerOf(Editor.Holes[taken])).DistanceTo(motion.Position) <= 9.8f;
        var hit = _tab.Mode == ShapeMode.AddPoint
                  ? Editor.NearestEdge(View, at, EdgeReach / _tab.Scale) : null;
        // The ghost uses the same snap, with Alt, that an add would, so it shows where the point
        // would land.
        Cm? mark = hit is null ? null : OutlineEditor.Snap(hit.Value.Item2, motion.AltPressed);
        MouseDefaultCursorShape = _tab.Mode == ShapeMode.Select
                ? (touch >= 0 || corner || Editor.HoleAt(View, at) >= 0 ? CursorShape.PointingHand : CursorShape.Arrow)
                : CursorShape.Cross;
        // A redraw is queued only when a mark has changed, not on every motion.
        if (touch != _hover || mark != _ghost || corner != _hoverCorner)
        {
            _hover = touch;
            _ghost = mark;
            _hoverCorner = corner;
            QueueRedraw();
        }
    }
    private void Move(float u, float v)
    {
        switch (View)
        {
            // Mirrors Middle: the same two axes per view, in the same order. _tab.Redraw then
            // repaints with the new centre.
            case OutlineView.FrontSide: _tab.PanX = u; _tab.PanY = v; break;
            case OutlineView.Top: _tab.PanX = u; _tab.PanZ = v; break;
            default: _tab.PanZ = u; _tab.PanY = v; break;
        }
        _tab.Redraw();
    }
    // ---- drawing pieces -----------------------------------------------------
    private void DrawGrid()
    {
        // Grid spacing is in whole centimetres. Lines on multiples of the stronger spacing get the
        // major colour: every 5 cm for a 1 cm grid, otherwise every ten steps (every 20 cm for a 2
        // cm grid). The zero lines get their own colour.
        var step = _tab.GridCm;
        var minor = step == 1 ? 5 : step * 10;
        // The bottom-left and top-right corners in centimetres bound the lines to what is visible.
        var low = ToCm(new Vector2(0, Size.Y));
        var high = ToCm(new Vector2(Size.X, 0));
        // The first line is rounded down to a multiple of the step: with step 2 and a left edge at
        // -3.4 cm it starts at -4.
        for (int x = ((int)M.Floor(low.X / step)) * step; x <= high.X; x += step)
        {
            var screen = ToScreen(new Cm(x, 0)).X;
            DrawLine(new Vector2(screen, 0), new Vector2(screen, Size.Y),
                x == 0 ? new Color("#2c3038") : x % minor == 0 ? BenchStyle.GridMajor : BenchStyle.Grid);
        }
        for (int y = ((int)M.Floor(low.Y / step)) * step; y <= high.Y; y += step)
        {
            var screen = ToScreen(new Cm(0, y)).Y;
            DrawLine(new Vector2(0, screen), new Vector2(Size.X, screen),
                y == 0 ? new Color("#2c3038") : y % minor == 0 ? BenchStyle.GridMajor : BenchStyle.Grid);
        }
    }
    /// <summary>Holes set in this drawing, at their true size.</summary>
    private void DrawOwnHoles()
    {
        var pixel = _tab.Scale;
        for (int i = 0; i < Editor.Holes.Count; i++)
        {
            var hole = Editor.Holes[i];
            if (hole.View != View) continue;
            var edge = Editor.SelectedHole == i ? BenchStyle.AccentText : BenchStyle.Accent;
            var centre = ToScreen(hole.Centre);
            // Half the hole's size in pixels, used as the circle radius or the square's half side.
            var half = (float)hole.SizeCm / 2 * pixel;
            if (hole.Shape == HoleShape.Round)
            {
                DrawCircle(centre, half, BenchStyle.Board);
                DrawArc(centre, half, 0, (float)M.Tau, 40, edge, 1.5f, true);
            }
            else
            {
                var rect = new Rect2(centre - new Vector2(half, half), new Vector2(2 * half, 2 * half));
                DrawRect(rect, BenchStyle.Board);
                DrawRect(rect, edge, false, 1.5f);
            }
            // A taken hole shows the handle at its corner and names its size
            // beside it.
            if (Editor.SelectedHole == i)
            {
                var corner = ToScreen(OutlineEditor.CornerOf(hole));
                // The handle grows while the pointer is on it or the hole is being sized.
                var grip = (_hoverCorner || _drag == Drag.HoleSize) ? 5f : 3.5f;
                DrawRect(new Rect2(corner - new Vector2(grip, grip), new Vector2(2 * grip, 2 * grip)), BenchStyle.AccentText);
                // The size is formatted with the invariant culture, one or two decimals.
                DrawString(Look.Engraved, corner + new Vector2(8, -4), FormattableString.Invariant($"{hole.SizeCm:0.0#} cm"),
                    HorizontalAlignment.Left, -1, Look.Px(11), BenchStyle.Gold);
            }
        }
    }
    /// <summary>
    /// The holes set in the other two drawings, drawn faint as guidance:
    /// the edges of the channels they cut through this part.
    /// </summary>
    private void DrawHolesFromOtherViews()
    {
        var faint = BenchStyle.Faint;
        var outline = Editor[OutlineView.FrontSide];
        // The X extent of the side drawing, used as the length of guide lines from end-view holes;
        // an empty outline gives 0 and 0, since Min and Max would throw on an empty list.
        float x0 = outline.Count > 0 ? outline.Min(p => p.X) : 0,
              x1 = outline.Count > 0 ? outline.Max(p => p.X) : 0;
        foreach (var hole in Editor.Holes.Where(h => h.View != View))
        {
            float half = (float)hole.SizeCm / 2, u = hole.Centre.X, v = hole.Centre.Y;
            var spans = new List<(Cm A, Cm B)>();
            // Each case gives two lines, one at each edge of the hole (its centre coordinate minus
            // and plus half its size).
            switch (hole.View, View)
            {
                case (OutlineView.Top, OutlineView.FrontSide):
                    // Across gives the extent of the named drawing at the hole's centre
                    // coordinate; when it gives nothing, no lines are drawn for that hole.
                    if (Editor.Across(OutlineView.FrontSide, u) is not { } side) break;
                    spans.Add((new(u - half, (float)side.Item1), new(u - half, (float)side.Item2)));
                    spans.Add((new(u + half, (float)side.Item1), new(u + half, (float)side.Item2)));
                    break;
                case (OutlineView.Top, OutlineView.Front):
                    if (Editor.Across(OutlineView.FrontSide, u) is not { } side2) break;
                    spans.Add((new(v - half, (float)side2.Item1), new(v - half, (float)side2.Item2)));
                    spans.Add((new(v + half, (float)side2.Item1), new(v + half, (float)side2.Item2)));
                    break;
                case (OutlineView.FrontSide, OutlineView.Top):
                    if (Editor.Across(OutlineView.Top, u) is not { } above) break;
                    spans.Add((new(u - half, (float)above.Item1), new(u - half, (float)above.Item2)));
                    spans.Add((new(u + half, (float)above.Item1), new(u + half, (float)above.Item2)));
                    break;
                case (OutlineView.FrontSide, OutlineView.Front):
                    if (Editor.Across(OutlineView.Top, u) is not { } above2) break;
                    spans.Add((new((float)above2.Item1, v - half), new((float)above2.Item2, v - half)));
                    spans.Add((new((float)above2.Item1, v + half), new((float)above2.Item2, v + half)));
                    break;
                case (OutlineView.Front, OutlineView.FrontSide):
                    spans.Add((new(x0, v - half), new(x1, v - half)));
                    spans.Add((new(x0, v + half), new(x1, v + half)));
                    break;
                case (OutlineView.Front, OutlineView.Top):
                    spans.Add((new(x0, u - half), new(x1, u - half)));
                    spans.Add((new(x0, u + half), new(x1, u + half)));
                    break;
            }
            foreach (var (a, b) in spans)
                DrawDashedLine(ToScreen(a), ToScreen(b), faint, width: 1.2f, dash: 4);
        }
    }
    private void DrawPoints(IReadOnlyList<Cm> outline)
    {
        // The selected point counts only when it belongs to this drawing.
        int picked = Editor.SelectedPoint is { } pick && pick.Item1 == View ? pick.Item2 : -1;
        int dragged = _drag == Drag.Point ? _dragging : -1;
        // With Mirror on, the picked point's twin is found so it can be ringed.
        int twinned = picked >= 0 && Editor.Mirror ? Editor.TwinOf(View, picked) : -1;
        for (int i = 0; i < outline.Count; i++)
        {
            var at = ToScreen(outline[i]);
            bool wide = i == _hover || i == picked || i == dragged;
            // A picked or dragged point's colour wins over the remove colour, which shows only on
            // the hovered point in RemovePoint mode.
            var fill = i == picked || i == dragged ? BenchStyle.AccentText
                : _tab.Mode == ShapeMode.RemovePoint && i == _hover ? Removing
                : BenchStyle.Accent;
            float radius = wide ? BigPointRadius : PointRadius;
            DrawCircle(at, radius, fill);
            DrawArc(at, radius, 0, (float)M.Tau, 20, PointRim, 1.5f, true);
            if (i == twinned)
                DrawArc(at, 9.5f, 0, (float)M.Tau, 24, BenchStyle.AccentText with { A = 0.6f }, 1f, true);
        }
    }
}
