using System;
using Godot;

namespace Brarato.Client;

/// <summary>
/// An engraved separator: a groove over a hairline, horizontal or vertical. With the
/// ornament it is 9px thick and carries a small brass diamond at its middle; otherwise
/// it is 2px. Draw-time, color from Look, no textures.
/// </summary>
public partial class EngravedRule : Control
{
	private readonly bool _vertical;
	private readonly bool _ornament;

	public EngravedRule() : this(false) { }

	public EngravedRule(bool vertical, bool ornament = false)
	{
		_vertical = vertical;
		_ornament = ornament;
		int weight = ornament ? 9 : 2;

		CustomMinimumSize = vertical ? new Vector2(weight, 0) : new Vector2(0, weight);
		MouseFilter = MouseFilterEnum.Ignore;
		SizeFlagsVertical = vertical ? SizeFlags.ExpandFill : SizeFlags.ShrinkCenter;
		if (!vertical)
			SizeFlagsHorizontal = SizeFlags.ExpandFill;
	}

	public override void _Draw()
	{
		// mid puts the groove and hairline on the two rows either side of the center: 9px gives
		// rows 3 and 4, 2px gives rows 0 and 1.
		float mid = _vertical ? MathF.Floor(Size.X / 2f) - 1f : MathF.Floor(Size.Y / 2f) - 1f;

		if (_vertical)
		{
			DrawRect(new Rect2(mid, 0, 1, Size.Y), Look.Groove);
			DrawRect(new Rect2(mid + 1, 0, 1, Size.Y), Look.Hairline);
		}
		else
		{
			DrawRect(new Rect2(0, mid, Size.X, 1), Look.Groove);
			DrawRect(new Rect2(0, mid + 1, Size.X, 1), Look.Hairline);
		}

		if (_ornament)
		{
			// The diamond centers on the hairline row, halfway along the rule.
			Vector2 c = _vertical ? new Vector2(mid + 1, Size.Y / 2f) : new Vector2(Size.X / 2f, mid + 1);

			// A brass diamond over a slightly larger groove-colored shadow.
			Vector2[] shadow = [
				c + new Vector2(0, -4.5f), c + new Vector2(5.5f, 0),
				c + new Vector2(0, 4.5f), c + new Vector2(-5.5f, 0),
			];
			// Drawn first so the brass covers its middle, leaving a dark rim a little over a pixel
			// wide.
			DrawColoredPolygon(shadow, Look.Groove);

			Vector2[] outer = [
				c + new Vector2(0, -3.3f), c + new Vector2(4.2f, 0),
				c + new Vector2(0, 3.3f), c + new Vector2(-4.2f, 0),
			];
			// Colors follow the points: shine at the top, deep at the bottom.
			DrawPolygon(outer, [Look.BrassShine, Look.Brass, Look.BrassDeep, Look.Brass]);
		}
	}

	public override void _Notification(int what)
	{
		if (what == NotificationThemeChanged)
			QueueRedraw();
	}
}
