using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Brarato.Core.Items;

/// <summary>
/// The workbench editing a design's outline: points on the three views' grids and
/// holes punched in the part. It owns the stored points of each view, moves a point's
/// mirrored twin with it, and keeps the selection and its undo and redo. Free of Godot.
/// </summary>
public sealed class OutlineEditor
{
    /// <summary>How many edits the editor remembers for undo.</summary>
    public const int UndoSteps = 50;

    /// <summary>The size a new hole starts at.</summary>
    public const double NewHoleCm = 2;

    /// <summary>How far one control step grows or shrinks a hole.</summary>
    public const double HoleStepCm = 0.1;

    /// <summary>How far from a mirror line the twin of a point may stand and still pair with it.</summary>
    public const double TwinReachCm = 0.3;

    /// <summary>Whether a point counts as standing on a mirror line.</summary>
    private const double OnLineCm = 0.01;

    /// <summary>
    /// Indexed by (int)view. Slots 0, 1 and 2 hold side, top and end, matching Put, Current and
    /// Drawing.
    /// </summary>
    private readonly List<Vector2>[] _outlines =
    {
        new(), new(), new(),
    };

    private readonly List<PartHole> _holes = new();

    private readonly List<Drawing> _undo = new();
    private readonly List<Drawing> _redo = new();

    private Drawing? _dragFrom;
    private Held? _held;

    private OutlinePattern? _pattern;
    private int _loads;

    /// <param name="start">Where the drawing starts as.</param>
    public OutlineEditor(OutlinePattern start)
    {
        Shape = start.Shape;
        Put(Snapshot(start, 0));
    }

    /// <summary>Whether a point moved, added or removed takes its mirrored twin with it.</summary>
    public bool Mirror { get; set; } = true;

    /// <summary>The shape the drawing dresses, whatever its endpoints say.</summary>
    public ShapeType Shape { get; private set; }

    /// <summary>A view's drawing points, stored and so under its mirror.</summary>
    public IReadOnlyList<Vector2> this[OutlineView view] => _outlines[(int)view];

    /// <summary>The holes cut, in the order laid.</summary>
    public IReadOnlyList<PartHole> Holes => _holes;

    /// <summary>Whether the top view's mirror is the end view's, true for heads whose
    /// halves join along their axis, where the boss stands across the end.</summary>
    public bool MirrorsEndToEnd => Shape.Design?.FamilyKind == PatternFamily.Head;

    /// <summary>The point selected, its view and index.</summary>
    public (OutlineView View, int Index)? SelectedPoint { get; private set; }

    /// <summary>The hole selected, among those cut.</summary>
    public int? SelectedHole { get; private set; }

    /// <summary>Counts up with every change, so what reads the drawing can rebuild once.</summary>
    public int Version { get; private set; }

    /// <summary>Which load the drawing came from.</summary>
    public int Loaded { get; private set; }

    /// <summary>Whether there is a change to take back.</summary>
    public bool CanUndo => _undo.Count > 0;

    /// <summary>Whether a change was taken back and can still be laid out again.</summary>
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Whether a drag is under way.</summary>
    public bool Dragging => _dragFrom != null;

    /// <summary>The drawing as a pattern, rebuilt only while something is waiting on it.</summary>
    public OutlinePattern Pattern => _pattern ??= OutlinePattern.Of(Shape, _outlines[0], _outlines[1], _outlines[2], _holes);

    /// <summary>
    /// A drawing coordinate from where the pointer is, kept within 200 centimetres either way and
    /// snapped to half a centimetre, or to half a millimetre while its drawing is free.
    /// </summary>
    public static double Snap(double cm, bool free)
    {
        double step = free ? 0.05 : 0.5;
        // Clamping before rounding keeps ±200 on the grid. Rounding away from zero is symmetric,
        // so 0.25 snaps to 0.5 and -0.25 snaps to -0.5, and mirrored twins land on mirrored
        // places. For example, 1.26 snaps to 1.5, or to 1.25 when free.
        return Math.Round(Math.Clamp(cm, -200.0, 200.0) / step, MidpointRounding.AwayFromZero) * step;
    }

    /// <summary>A pointer's spot on the grid, snapped a point's steps beside it.</summary>
    public static Vector2 Snap(Vector2 cm, bool free)
        => new((float)Snap(cm.X, free), (float)Snap(cm.Y, free));

    /// <summary>Two points apart with the view's mirror in between, both drawing alike.</summary>
    public Vector2 Mirrored(OutlineView view, Vector2 point)
        => view == OutlineView.End || MirrorsEndToEnd ? new Vector2(-point.X, point.Y) : new Vector2(point.X, -point.Y);

    /// <summary>Whether a point of a view stands on one of its mirror lines, since its twin is the point itself.</summary>
    public bool OnMirrorLine(OutlineView view, Vector2 point)
        => Math.Abs(view == OutlineView.End || MirrorsEndToEnd ? point.X : point.Y) < OnLineCm;

    /// <summary>
    /// The point standing nearest where <paramref name="index"/> mirrors to, within
    /// <see cref="TwinReachCm"/>. -1 where there is no twin, or where the point stands on a
    /// mirror line and so is its own twin.
    /// </summary>
    public int TwinOf(OutlineView view, int index)
    {
        var line = _outlines[(int)view];
        if (index < 0 || index >= line.Count || OnMirrorLine(view, line[index]))
            return -1;

        var mirrored = Mirrored(view, line[index]);

        int nearest = -1;
        double nearestCm = TwinReachCm;
        for (int i = 0; i < line.Count; i++)
        {
            var distance = Vector2.Distance(line[i], mirrored);
            // The search starts at TwinReachCm and uses <=, so on a tie the later index wins.
            if (i != index && distance <= nearestCm)
            {
                nearest = i;
                nearestCm = distance;
            }
        }

        return nearest;
    }

    /// <summary>The index of the point the pointer stands within, nearest first.</summary>
    public int NearestPoint(OutlineView view, Vector2 at, double reachCm)
    {
        var line = _outlines[(int)view];

        int nearest = -1;
        var nearestCm = reachCm;
        for (int i = 0; i < line.Count; i++)
        {
            float distance = Vector2.Distance(line[i], at);
            // Ties go to the later index, and -1 means nothing is within reachCm.
            if (distance <= nearestCm)
            {
                nearest = i;
                nearestCm = distance;
            }
        }

        return nearest;
    }

    /// <summary>The nearest edge of a view to the pointer: its index and the point on it
    /// the pointer stands over, nothing where no edge is near.</summary>
    public (int Edge, Vector2 Point)? NearestEdge(OutlineView view, Vector2 at, double reachCm)
        => NearestEdge(_outlines[(int)view], at, reachCm);

    /// <summary>Whether a point lies inside the outline of a view: a ray cast across it,
    /// which needs only the points as drawn and so the same answer at every size.</summary>
    public bool Contains(OutlineView view, Vector2 at)
    {
        var line = _outlines[(int)view];

        bool inside = false;
        for (int i = 0; i < line.Count; i++)
        {
            var a = line[i];
            var b = line[(i + 1) % line.Count];

            // Even-odd rule: each edge that straddles the vertical through the point, with its
            // crossing above the point, flips the result. The straddle test leaves out vertical
            // edges, so b.X - a.X is never zero here. An empty view returns false.
            if ((a.X <= at.X) != (b.X <= at.X)
                && at.Y < a.Y + (at.X - a.X) * (b.Y - a.Y) / (b.X - a.X))
                inside = !inside;
        }

        return inside;
    }

    /// <summary>The hole the pointer stands within, the most recent first, -1 for none.</summary>
    public int HoleAt(OutlineView view, Vector2 at)
    {
        // Walking backwards means the hole laid last wins where holes overlap.
        for (int i = _holes.Count - 1; i >= 0; i--)
        {
            var hole = _holes[i];
            float across = Math.Abs(at.X - hole.Centre.X), down = Math.Abs(at.Y - hole.Centre.Y);

            double half = hole.SizeCm / 2;
            // SizeCm is the full width. A square reaches half of it along either axis, and a
            // circle reaches it as a radius. With size 2, an offset of (0.8, 0.8) is inside the
            // square but outside the circle, since 1.13 > 1.
            bool within = hole.Shape == HoleShape.Circle
                ? Math.Sqrt(across * across + down * down) <= half
                : Math.Max(across, down) <= half;

            if (hole.View == view && within)
                return i;
        }

        return -1;
    }

    /// <summary>The corner of the square a hole fills, where it is held to size it.</summary>
    public static Vector2 CornerOf(PartHole hole)
        => hole.Centre + new Vector2((float)(hole.SizeCm / 2), (float)(hole.SizeCm / 2));

    /// <summary>
    /// Where a view's drawing lies across a line of its own: the lowest and the highest of the
    /// boundary the line meets, none where the line is off it.
    /// </summary>
    public (double Low, double High)? Across(OutlineView view, double u)
    {
        var line = _outlines[(int)view];

        double low = double.MaxValue, high = double.MinValue;

        for (int i = 0; i < line.Count; i++)
        {
            var a = line[i];
            var b = line[(i + 1) % line.Count];

            // A product above zero means both ends lie on one side of u. An end exactly on u gives
            // zero, so the edge is kept. Vertical edges are skipped so the division below never
            // meets a zero width.
            if ((a.X - u) * (b.X - u) > 0 || a.X == b.X)
                continue;

            double y = a.Y + (u - a.X) * (b.Y - a.Y) / (b.X - a.X);
            low = Math.Min(low, y);
            high = Math.Max(high, y);
        }

        // When no edge meets u, low stays MaxValue and high stays MinValue, so the test fails and
        // null is returned.
        return low <= high ? (low, high) : null;
    }

    /// <summary>The drawing's smallest and largest point, gathered from its three views.</summary>
    public (Vector3 Low, Vector3 High) Bounds()
    {
        var side = _outlines[0];
        var top = _outlines[1];
        var end = _outlines[2];

        // X comes from side and top, Y from side and end, and Z from top's Y and end's X.
        // Enumerable.Min and Max throw on a view with no points.
        return (
            new Vector3(
                Math.Min(side.Min(p => p.X), top.Min(p => p.X)),
                Math.Min(side.Min(p => p.Y), end.Min(p => p.Y)),
                Math.Min(top.Min(p => p.Y), end.Min(p => p.X))),
            new Vector3(
                Math.Max(side.Max(p => p.X), top.Max(p => p.X)),
                Math.Max(side.Max(p => p.Y), end.Max(p => p.Y)),
                Math.Max(top.Max(p => p.Y), end.Max(p => p.X))));
    }

    /// <summary>Whether a view's sides meet themselves: a repeated point, or two sides crossing or
    /// laid over one another.</summary>
    public bool Crosses(OutlineView view)
    {
        // Coordinates become whole numbers of 0.05 cm, the fine snap step, so 1.25 cm becomes 25.
        // Points on the grid then compare exactly, and the crossing test runs in exact integer
        // arithmetic.
        var line = _outlines[(int)view]
            .Select(p => ((long)Math.Round(p.X * 20), (long)Math.Round(p.Y * 20)))
            .ToArray();

        int n = line.Length;
        // A repeated point counts as a crossing. Distinct compares the scaled tuples.
        if (line.Distinct().Count() != n)
            return true;

        // Sides across one another, neighbouring sides left out since they share an end.
        for (int i = 0; i < n; i++)
            for (int j = i + 2; j < n; j++)
                if ((j + 1) % n != i && Cross(line[i], line[(i + 1) % n], line[j], line[(j + 1) % n]))
                    return true;

        // Starting j at i + 2 skips the side that follows i. The (j + 1) % n check skips the last
        // side, which wraps back to meet side 0. With three points every pair is a neighbour, so
        // only a repeated point can return true.
        return false;
    }

    /// <summary>Select a point, whatever else was selected.</summary>
    public void Select(OutlineView view, int index)
    {
        SelectedPoint = index >= 0 && index < _outlines[(int)view].Count ? (view, index) : null;
        SelectedHole = null;
    }

    /// <summary>Select a hole, whatever else was selected.</summary>
    public void SelectHole(int index)
    {
        SelectedHole = index >= 0 && index < _holes.Count ? index : null;
        SelectedPoint = null;
    }

    /// <summary>Let go of whatever is selected.</summary>
    public void ClearSelection()
    {
        SelectedPoint = null;
        SelectedHole = null;
    }

    /// <summary>Lay a design's own drawing out, its holes too, as a change that can be taken back.</summary>
    public void Load(OutlinePattern pattern)
    {
        // An open drag is recorded first, so it gets its own undo step before the load's.
        EndDrag();
        Remember();
        Shape = pattern.Shape;
        // Each load gets a new Loaded number, starting from 1. The constructor uses 0 and adds no
        // undo entry.
        Put(Snapshot(pattern, ++_loads));
        // Old indices may not exist in the new drawing.
        ClearSelection();
        Changed();
    }

    /// <summary>Start a drag, snapshotting where the drawing began so a drag counts
    /// as one change however many ticks it reports.</summary>
    public void BeginDrag()
    {
        // Ending an earlier drag records its change before a new starting snapshot is taken.
        EndDrag();
        _dragFrom = Current();
        _held = null;
    }

    /// <summary>Let a drag go, remembering it if the drawing changed. False for no drag, or
    /// one that came back to where it began.</summary>
    public bool EndDrag()
    {
        var from = _dragFrom;
        if (from == null)
            return false;

        // The drag is cleared before comparing, so a drag that ended where it began changes
        // neither stack.
        _dragFrom = null;
        _held = null;

        if (from.SameAs(Current()))
            return false;

        Push(_undo, from);
        _redo.Clear();
        return true;
    }

    /// <summary>Move a point, its mirrored twin with it when it has one.</summary>
    public void MovePoint(OutlineView view, int index, Vector2 to, bool free)
        => Place(view, index, Snap(to, free));

    /// <summary>Set a point's place to where a field says, typed places snapping at the fine step.</summary>
    public void SetPoint(OutlineView view, int index, Vector2 to) => Place(view, index, Snap(to, true));

    /// <summary>
    /// Insert a point on an edge, at the point the pointer stands: its twin on the mirrored edge
    /// too when one lies within reach. A duplicate is no new point; an outline has 24 at
    /// most. Returns why it could not be, else null.
    /// </summary>
    public string? AddPoint(OutlineView view, int edge, Vector2 at, bool free)
    {
        var line = _outlines[(int)view];
        // The cap is checked before anything changes. A duplicate point or a bad edge returns null
        // without changing anything or adding an undo entry.
        if (line.Count >= 24)
            return "An outline can have at most 24 points.";

        var to = Snap(at, free);
        if (edge < 0 || edge >= line.Count || line.Contains(to))
            return null;

        EndDrag();
        Remember();

        line.Insert(edge + 1, to);
        int inserted = edge + 1;

        // The twin is added only while the outline is still under 24 points, so the cap holds
        // after the first insert.
        if (Mirror && !OnMirrorLine(view, to) && line.Count < 24)
        {
            var mirrored = Mirrored(view, to);
            // NearestEdge searches the list after the first insert, so its edge indices already
            // count the new point.
            if (!line.Contains(mirrored) && NearestEdge(line, mirrored, TwinReachCm) is { } twin)
            {
                line.Insert(twin.Edge + 1, mirrored);
                // A twin inserted at or before the new point shifts that point along. If the point
                // went in at 6 and the twin goes in at 3, the point is now at 7.
                if (twin.Edge + 1 <= inserted)
                    inserted++;
            }
        }

        Select(view, inserted);
        Changed();
        return null;
    }

    /// <summary>Remove a point with its twin; a drawing keeps at least three points a view.</summary>
    public string? RemovePoint(OutlineView view, int index)
    {
        var line = _outlines[(int)view];
        if (index < 0 || index >= line.Count)
            return null;

        int twin = Mirror ? TwinOf(view, index) : -1;
        // Refusing before Remember means a removal that is not allowed leaves no undo entry. For
        // example, four points with a twin would leave two.
        if (line.Count - (twin >= 0 ? 2 : 1) < 3)
            return "An outline keeps at least three points.";

        EndDrag();
        Remember();

        // Removing the higher index first keeps the lower index valid.
        foreach (int remove in new[] { index, twin }.Where(i => i >= 0).OrderDescending())
            line.RemoveAt(remove);

        ClearSelection();
        Changed();
        return null;
    }

    /// <summary>Punch a hole where the pointer laid it. Returns why it could not be, else null.</summary>
    public string? AddHole(OutlineView view, Vector2 centre, HoleShape shape, bool free)
    {
        if (_holes.Count >= 16)
            return "A part can have at most 16 holes.";

        EndDrag();
        Remember();
        _holes.Add(new PartHole(view, Snap(centre, free), NewHoleCm, shape));
        SelectHole(_holes.Count - 1);
        Changed();
        return null;
    }

    /// <summary>Move a hole across its view.</summary>
    public void MoveHole(int index, Vector2 centre, bool free)
    {
        if (index >= 0 && index < _holes.Count)
            Change(index, _holes[index] with { Centre = Snap(centre, free) });
    }

    /// <summary>Size a hole by the corner it is held at, the centre holding still: the bit
    /// stays where it was laid and the metal claimed grows or shrinks about it.</summary>
    public void SizeHole(int index, Vector2 corner, bool free)
    {
        if (index >= 0 && index < _holes.Count)
        {
            var hole = _holes[index];
            // The larger of the two offsets sets the size, so any corner works. With a centre of
            // (0, 0) and a corner at (1.23, 0.4), the reach is 1.23, giving 2.46, which snaps to
            // 2.5.
            float reach = Math.Max(Math.Abs(corner.X - hole.Centre.X), Math.Abs(corner.Y - hole.Centre.Y));
            Change(index, hole with { SizeCm = HoleSize(2 * reach, free) });
        }
    }

    /// <summary>Where a hole sits and how wide it bites, each snapped at the fine step.</summary>
    public void SetHole(int index, Vector2 centre, double sizeCm)
    {
        if (index >= 0 && index < _holes.Count)
            Change(index, _holes[index] with { Centre = Snap(centre, true), SizeCm = HoleSize(sizeCm, true) });
    }

    private static double HoleSize(double cm, bool free)
    {
        double step = free ? 0.05 : HoleStepCm;
        // Rounding comes before clamping, so the bounds 0.5 and 10 are kept exactly. With the 0.1
        // step, 0.3 becomes 0.5.
        return Math.Clamp(Math.Round(cm / step, MidpointRounding.AwayFromZero) * step, 0.5, 10);
    }

    /// <summary>Take a hole out.</summary>
    public void RemoveHole(int index)
    {
        if (index < 0 || index >= _holes.Count)
            return;

        EndDrag();
        Remember();
        _holes.RemoveAt(index);
        ClearSelection();
        Changed();
    }

    /// <summary>Take back the last change, redone with <see cref="Redo"/>.</summary>
    public bool Undo() => Step(_undo, _redo);

    /// <summary>Lay out the change taken back with <see cref="Undo"/>.</summary>
    public bool Redo() => Step(_redo, _undo);

    /// <summary>The point of an edge nearest the pointer, else none.</summary>
    private static (int Edge, Vector2 Point)? NearestEdge(List<Vector2> points, Vector2 at, double reachCm)
    {
        (int Edge, Vector2 Point)? nearest = null;
        var nearestCm = reachCm;

        for (int i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var ab = points[(i + 1) % points.Count] - a;

            // t is the projection of the pointer onto the edge, clamped to its ends. A zero-length
            // edge uses t = 0, which avoids dividing by zero.
            float t = ab.LengthSquared() > 0
                ? Math.Clamp(Vector2.Dot(at - a, ab) / ab.LengthSquared(), 0f, 1f)
                : 0;

            var on = a + ab * t;
            float distance = Vector2.Distance(on, at);

            if (distance <= nearestCm)
            {
                nearest = (i, on);
                nearestCm = distance;
            }
        }

        return nearest;
    }

    private static void Push(List<Drawing> stack, Drawing drawing)
    {
        stack.Add(drawing);

        // Only the newest UndoSteps entries are kept. The oldest is dropped first.
        if (stack.Count > UndoSteps)
            stack.RemoveAt(0);
    }

    private static Drawing Snapshot(OutlinePattern pattern, int loaded)
        => new(pattern.Shape, pattern.Side.ToArray(), pattern.Top.ToArray(), pattern.End.ToArray(), pattern.Holes.ToArray(), loaded);

    /// <summary>Whether the segments <paramref name="a"/>-<paramref name="b"/> and <paramref name="c"/>-<paramref name="d"/> cross or touch.</summary>
    internal static bool Cross((long x, long y) a, (long x, long y) b, (long x, long y) c, (long x, long y) d)
    {
        int o1 = Math.Sign(Orientation(a, b, c));
        int o2 = Math.Sign(Orientation(a, b, d));
        int o3 = Math.Sign(Orientation(c, d, a));
        int o4 = Math.Sign(Orientation(c, d, b));

        // Two sides with their ends strictly on opposite sides of each other cross. A collinear
        // end that lies within the other side counts as touching, and touching also returns true.
        return (o1 * o2 < 0 && o3 * o4 < 0)
            || (o1 == 0 && OnSegment(a, b, c))
            || (o2 == 0 && OnSegment(a, b, d))
            || (o3 == 0 && OnSegment(c, d, a))
            || (o4 == 0 && OnSegment(c, d, b));
    }

    /// <summary>The signed area doubled of <paramref name="a"/>-<paramref name="b"/>-<paramref name="c"/>, its sign which way round they lie.</summary>
    internal static long Orientation((long x, long y) a, (long x, long y) b, (long x, long y) c)
        => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);

    /// <summary>Whether <paramref name="p"/> stands within the box <paramref name="a"/> and <paramref name="b"/>.</summary>
    internal static bool OnSegment((long x, long y) a, (long x, long y) b, (long x, long y) p)
        => Math.Min(a.x, b.x) <= p.x && p.x <= Math.Max(a.x, b.x) && Math.Min(a.y, b.y) <= p.y && p.y <= Math.Max(a.y, b.y);

    /// <summary>Move a point, and its twin under the mirror, remembering the change when no
    /// drag is under way and leaving the drag's own remembering to its end.</summary>
    private void Place(OutlineView view, int index, Vector2 point)
    {
        var line = _outlines[(int)view];
        if (index < 0 || index >= line.Count)
            return;

        // During a drag the point keeps the twin and line it was first held with.
        var held = _held is { } kept && kept.View == view && kept.Index == index
            ? kept
            : new Held(view, index, Mirror ? TwinOf(view, index) : -1,
                Mirror && OnMirrorLine(view, line[index]));

        // A point on a mirror line stays on it.
        if (held.OnLine)
        {
            point = view == OutlineView.End || MirrorsEndToEnd
                ? point with { X = 0 }
                : point with { Y = 0 };
        }

        // A move that snaps to the same place returns here, before Remember, so it leaves no undo
        // entry and does not bump Version.
        if (point == line[index])
            return;

        // Outside a drag every move is its own undo step. Inside one, EndDrag records the whole
        // drag once, so only the held twin is kept here.
        if (_dragFrom == null)
            Remember();
        else
            _held = held;

        line[index] = point;
        // The bounds check keeps a held twin index from writing past the end of the list.
        if (held.Twin >= 0 && held.Twin < line.Count)
            line[held.Twin] = Mirrored(view, point);

        Changed();
    }

    private void Change(int index, PartHole hole)
    {
        // Setting a hole to what it already is records nothing.
        if (_holes[index] == hole)
            return;

        if (_dragFrom == null)
            Remember();

        _holes[index] = hole;
        Changed();
    }

    /// <summary>The next change, the most recent first.</summary>
    private bool Step(List<Drawing> from, List<Drawing> to)
    {
        // An open drag is recorded first. If it changed anything, that clears redo, so Redo then
        // returns false.
        EndDrag();

        if (from.Count == 0)
            return false;

        var back = from[^1];
        from.RemoveAt(from.Count - 1);

        // The drawing being replaced goes onto the opposite stack, which lets the step be
        // reversed.
        Push(to, Current());
        Put(back);
        ClearSelection();
        Changed();

        return true;
    }

    private void Remember()
    {
        Push(_undo, Current());
        // Any new edit throws away what could have been redone.
        _redo.Clear();
    }

    private Drawing Current()
        => new(Shape, _outlines[0].ToArray(), _outlines[1].ToArray(), _outlines[2].ToArray(), _holes.ToArray(), Loaded);

    /// <summary>
    /// Clear and AddRange keep the same list objects, so lists returned by the indexer go on
    /// showing the live drawing.
    /// </summary>
    private void Put(Drawing drawing)
    {
        Shape = drawing.Shape;
        Loaded = drawing.Loaded;
        _outlines[0].Clear(); _outlines[0].AddRange(drawing.Side);
        _outlines[1].Clear(); _outlines[1].AddRange(drawing.Top);
        _outlines[2].Clear(); _outlines[2].AddRange(drawing.End);
        _holes.Clear(); _holes.AddRange(drawing.Holes);
    }

    private void Changed()
    {
        Version++;
        // Dropping the cached pattern makes Pattern rebuild on its next read.
        _pattern = null;
    }

    /// <summary>Everything an edit can change, held whole for undo.</summary>
    private sealed record Drawing(
        ShapeType Shape, Vector2[] Side, Vector2[] Top, Vector2[] End, PartHole[] Holes, int Loaded)
    {
        /// <summary>
        /// Record equality would compare the arrays by reference, so the contents are compared
        /// element by element here. Loaded is not compared.
        /// </summary>
        public bool SameAs(Drawing other) => Shape == other.Shape
            && Side.SequenceEqual(other.Side) && Top.SequenceEqual(other.Top)
            && End.SequenceEqual(other.End) && Holes.SequenceEqual(other.Holes);
    }

    /// <summary>
    /// What a point is held to in a view: the twin it mirrors with, and whether
    /// it stands on a mirror line, fixed for the length of a drag.
    /// </summary>
    private readonly record struct Held(OutlineView View, int Index, int Twin, bool OnLine);
}
