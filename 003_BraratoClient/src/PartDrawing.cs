using System.Numerics;
using Godot;
using Brarato.Core.Items;
using Vector2 = System.Numerics.Vector2;

namespace Brarato.Client;

/// <summary>
/// A part's drawing on the bench: either a pattern's side or end view, or a
/// catalogue item's own outline with its holes.
/// </summary>
public partial class PartDrawing : Control
{
	Pattern? _pattern;
	OutlinePattern? _outline;
	bool _end;
	Color _fill = new("#585d66");

	/// <summary>
	/// Ignore lets mouse events pass through to the controls beneath.
	/// </summary>
	public PartDrawing() => MouseFilter = MouseFilterEnum.Ignore;

	/// <summary>
	/// Draws a pattern - its side view, or its end view when
	/// <paramref name="end"/> is set.
	/// </summary>
	public void Show(Pattern pattern, Color fill, bool end = false)
	{
		_pattern = pattern;
		// Clearing the other source matters, because _Draw shows an outline before a pattern.
		_outline = null;
		_fill = fill;
		_end = end;
		QueueRedraw();
	}

	/// <summary>
	/// A catalogue item's own outline, drawn as it stands - with its holes
	/// where its designer put them.
	/// </summary>
	public void Show(OutlinePattern outline, Color fill)
	{
		_outline = outline;
		_pattern = null;
		_fill = fill;
		_end = false;
		QueueRedraw();
	}

	public override void _Draw()
	{
		DrawRect(new Rect2(Godot.Vector2.Zero, Size), BenchStyle.Board);
		var box = new Rect2(Godot.Vector2.Zero, Size).Grow(-4);

		if (_outline is { } outline)
		{
			DrawOutline(this, outline, box, _fill, null);
			return;
		}

		if (_pattern is not { } pattern)
			return;

		var outlines = _end ? new[] { pattern.EndView() } : pattern.SideView();

		// The side view shows the pattern's holes; the end view does not.
		DrawOutlines(this, outlines, box, _fill, null, holes: _end ? null : HolesOf(pattern));
	}

	/// <summary>
	/// Which outlines of a pattern's side view are drawn as holes.
	/// </summary>
	public static HashSet<int> HolesOf(Pattern pattern) => pattern switch
	{
		{ Family: PatternFamily.Tube } when pattern["Sp"] >= 1 =>
			[1, pattern.SideView().Count - 1],
		
		{ Family: PatternFamily.Pipe or PatternFamily.Tube }
			=> [pattern.SideView().Count - 1],

		_ => [],
	};

	/// <summary>
	/// A list of outlines, drawn inside the box: the first one in the
	/// stock's colour, every other darker, or in the background colour when
	/// it is one of <paramref name="holes"/> - scaled by
	/// <paramref name="scale"/> (fit to the box when it is null), centred on
	/// what is drawn. Returns the mapping, for more that has to be drawn in
	/// the same places.
	/// </summary>
	public static (Godot.Vector2 origin, float scale) DrawOutlines(
		CanvasItem canvas, IReadOnlyList<IReadOnlyList<Vector2>> outlines,
		Rect2 box, Color fill, float? scale, HashSet<int>? holes = null)
	{
		var drawn = outlines.SelectMany(o => o).ToList();
		// With nothing to measure, the box corner and scale 1 are returned, so callers still get a
		// mapping.
		if (drawn.Count == 0)
			return (box.Position, 1);

		var min = new Vector2(drawn.Min(p => p.X), drawn.Min(p => p.Y));
		var size = new Vector2(drawn.Max(p => p.X), drawn.Max(p => p.Y)) - min;
		// The floor of 0.01 keeps a flat outline from dividing by zero. E.g. a box of 200×100 and
		// an outline of 50×10 give min(4, 10) = 4.
		var s = scale ?? Math.Min(box.Size.X / Math.Max(size.X, 0.01f), box.Size.Y / Math.Max(size.Y, 0.01f));
		// Y is flipped because screen y grows downward, and the centre of the bounds lands on the
		// centre of the box. E.g. box (0,0)-(200,100), bounds from (0,0), size 50×10, scale 4:
		// origin (100−100, 50+20) = (0,70), so y runs from 70 up to 30.
		var origin = box.Position + box.Size / 2 - new Godot.Vector2(min.X + size.X / 2, -(min.Y + size.Y / 2)) * s;

		for (var i = 0; i < outlines.Count; i++)
		{
			var points = outlines[i].Select(p => origin + new Godot.Vector2(p.X, -p.Y) * s).ToArray();
			// Shorter outlines are not drawn, but they still count towards the bounds above.
			if (points.Length < 3)
				continue;

			// The first outline is always stock-coloured, even if its index is among the holes.
			var paint = i == 0 ? fill : holes?.Contains(i) == true ? BenchStyle.Board : fill.Darkened(0.2f);

			// Only a polygon that triangulates is filled; the outline is
			// drawn either way.
			if (Geometry2D.TriangulatePolygon(points).Length != 0)
				canvas.DrawColoredPolygon(points, paint);

			canvas.DrawPolyline([.. points, points[0]], new Color("#d8d2c4"), i == 0 ? 1.4f : 1f, true);
		}

		return (origin, s);
	}

	/// <summary>
	/// The face of an outline that gets drawn: a board reads as its end,
	/// everything else as its side.
	/// </summary>
	public static OutlineView FaceOf(OutlinePattern outline)
		=> outline.Shape.Design?.FamilyKind == PatternFamily.Board
			? OutlineView.End
			: OutlineView.Side;

	/// <summary>
	/// Draws an outline's face (<see cref="FaceOf"/>), filled, with every
	/// hole marked - turned upright when <paramref name="upright"/> is set.
	/// Returns the mapping, like <see cref="DrawOutlines"/>.
	/// </summary>
	public static (Godot.Vector2 origin, float scale) DrawOutline(
		CanvasItem canvas, OutlinePattern outline, Rect2 box, Color fill, float? scale = null, bool upright = false)
	{
		var view = FaceOf(outline);
		var shown = outline[view];
		if (shown.Count < 3)
			return (box.Position, 1);

		// A quarter turn: (x, y) becomes (−y, x). The bounds and At both go through it, so the
		// holes turn with the outline.
		Vector2 Upright(Vector2 p) => upright ? new Vector2(-p.Y, p.X) : p;

		var drawn = shown.Select(Upright).ToList();
		var min = new Vector2(drawn.Min(p => p.X), drawn.Min(p => p.Y));
		var size = new Vector2(drawn.Max(p => p.X), drawn.Max(p => p.Y)) - min;
		var s = scale ?? Math.Min(box.Size.X / Math.Max(size.X, 0.01f), box.Size.Y / Math.Max(size.Y, 0.01f));
		var origin = box.Position + box.Size / 2 - new Godot.Vector2(min.X + size.X / 2, -(min.Y + size.Y / 2)) * s;
		Godot.Vector2 At(Vector2 p) { p = Upright(p); return origin + new Godot.Vector2(p.X, -p.Y) * s; }

		var points = shown.Select(At).ToArray();

		if (Geometry2D.TriangulatePolygon(points).Length != 0)
			canvas.DrawColoredPolygon(points, fill);

		var drawing = new Color("#d8d2c4");
		// Taken before turning; At turns these along with every other point.
		var (left, right) = (shown.Min(p => p.X), shown.Max(p => p.X));
		foreach (var hole in outline.Holes)
		{
			// SizeCm is used as the diameter: 3 gives a radius of 1.5.
			var radius = (float)hole.SizeCm / 2;

			// A round hole in the face that is drawn gets its own opening.
			if (hole.View == view && hole.Shape == HoleShape.Round)
			{
				canvas.DrawCircle(At(hole.Centre), radius * s, BenchStyle.Board);
				canvas.DrawArc(At(hole.Centre), radius * s, 0, MathF.Tau, 24, drawing, 1, true);
				continue;
			}

			// …and any other hole in that face a square opening.
			if (hole.View == view)
			{
				var square = new[]
				{
					new Vector2(-radius, -radius), new Vector2(radius, -radius),
					new Vector2(radius, radius), new Vector2(-radius, radius),
				}
				.Select(c => At(hole.Centre + c)).ToArray();

				canvas.DrawColoredPolygon(square, BenchStyle.Board);

				canvas.DrawPolyline(square.Concat(new[] { square[0] }).ToArray(), drawing, 1, true);
				continue;
			}

			if (hole.View == OutlineView.Canvas)
			{
				// Its edges, dashed, across the whole width of the outline.
				var centre = view == OutlineView.Side ? hole.Centre.Y : hole.Centre.X;
				foreach (var edge in new[] { centre - radius, centre + radius })
				{
					var dash = drawing with { A = 0.7f };
					canvas.DrawDashedLine(At(new Vector2(left, edge)), At(new Vector2(right, edge)), dash, 1, 3);
				}

				continue;
			}

			// A hole in another face: its edges, dashed, for as far as the
			// outline runs across the hole's centre.
			var (low, high) = Span(shown, hole.Centre.X) ?? (-1.0, 1.0);
			foreach (var edge in new[] { hole.Centre.X - radius, hole.Centre.X + radius })
			{
				var (a, z) = (At(new Vector2(edge, (float)low)), At(new Vector2(edge, (float)high)));
				var dash = drawing with { A = 0.7f };
				canvas.DrawDashedLine(a, z, dash, 1, 3);
			}
		}

		canvas.DrawPolyline([.. points, points[0]], drawing, 1.4f, true);
		return (origin, s);
	}

	/// <summary>
	/// The lowest and highest points where an outline crosses the vertical
	/// line at <paramref name="u"/>; <see langword="null"/> where it crosses
	/// none.
	/// </summary>
	static (double Low, double High)? Span(IReadOnlyList<Vector2> outline, double u)
	{
		// Starts inverted, so with no crossing low stays above high and null is returned.
		var (low, high) = (double.MaxValue, double.MinValue);
		for (var i = 0; i < outline.Count; i++)
		{
			var (a, b) = (outline[i], outline[(i + 1) % outline.Count]);
			// Skips edges lying wholly on one side of u, and vertical edges, whose slope would
			// divide by zero. An end exactly at u still counts.
			if ((a.X - u) * (b.X - u) > 0 || a.X == b.X)
				continue;

			// Where the edge crosses u: from (0,0) to (4,2) at u = 1 this gives 0.5.
			var v = a.Y + (u - a.X) * (b.Y - a.Y) / (b.X - a.X);
			(low, high) = (Math.Min(low, v), Math.Max(high, v));
		}

		return low <= high ? (low, high) : null;
	}
}

/// <summary>PartDrawing.DrawOutline with the upright turn named hilt.</summary>
public static class PartDrawingNames
{
	extension(PartDrawing)
	{
		public static (Godot.Vector2 origin, float scale) DrawOutline(
			CanvasItem canvas, OutlinePattern outline, Rect2 box, Color fill, float? scale, bool hilt)
			=> PartDrawing.DrawOutline(canvas, outline, box, fill, scale, upright: hilt);
	}
}
