using System;
using System.Globalization;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Items;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

// ── a row of the inside ──────────────────────────────────────────────

/// <summary>
/// One line of the inside: where it is and what, and its mass.
/// Dragging it or right-clicking it takes it out.
/// </summary>
public partial class InsideRow : HBoxContainer
{
	private readonly BenchScreen _screen;
	private readonly StationEntry _entry;
	private readonly bool _canTake;

	public InsideRow(BenchScreen screen, StationEntry entry, string where, bool canTake)
	{
		_screen = screen;
		_entry = entry;
		_canTake = canTake;
		AddThemeConstantOverride("separation", 10);
		MouseFilter = MouseFilterEnum.Stop;

		var items = screen.Client.Items;
		// An item missing from the registry shows its raw id.
		string name = items.Contains(entry.Item) ? items[entry.Item].Name.ToLowerInvariant() : entry.Item;
		var place = BenchStyle.Label($"{where} · {name}", 13, BenchStyle.Muted);
		place.ClipText = true;
		place.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		place.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		AddChild(place);
		AddChild(BenchStyle.Label(BenchStyle.Kg(entry.Kg), 13, BenchStyle.Text, true));

		TooltipText = canTake
			? $"{(items.Contains(entry.Item) ? items[entry.Item].Name : entry.Item)}: drag it to You carry, or right-click, to take it out."
			: "Molten: pour it into a mould.";
	}

	public override Variant _GetDragData(Vector2 atPosition)
	{
		// Returning an empty Variant means no drag starts, so molten rows cannot be dragged.
		if (!_canTake)
			return new Variant();

		const float strip = 36f;
		var preview = new Panel();
		preview.Size = new Vector2(strip, strip);
		// The negative offset centres the 36 px preview on the cursor inside its holder.
		preview.Position = -new Vector2(strip / 2f, strip / 2f);
		preview.AddThemeStyleboxOverride("panel",
			BenchStyle.Box(new Color(0, 0, 0, 0), BenchStyle.Accent, 6, 0, 0, 2));
		var stripIcon = new ItemIcon { Size = new Vector2(strip, strip), MouseFilter = MouseFilterEnum.Ignore };
		stripIcon.Show(_screen.Client, _entry.Item);
		preview.AddChild(stripIcon);
		var holder = new Control { MouseFilter = MouseFilterEnum.Ignore };
		holder.AddChild(preview);
		SetDragPreview(holder);   // the cursor with an inventory's rim, not the row
		return _screen.Drag(this, _entry.Item);
	}

	public override void _GuiInput(InputEvent @event)
	{
		if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right } && _canTake)
		{
			_screen.Act(StationCommand.Take, _entry.Item);   // all of it
			AcceptEvent();
		}
	}

	private void TakeSome(string item)
	{
		var field = BenchStyle.Field("kg", 80f);
		var dialog = new AcceptDialog
		{
			Title = "Take out how much?",
			DialogText = "Kilograms to take out:",
		};
		dialog.GetOkButton().ThemeTypeVariation = "Primary";
		dialog.AddChild(field);
		dialog.RegisterTextEnter(field);
		dialog.Confirmed += () =>
		{
			// A comma is read as a decimal point, so both "2,5" and "2.5" give 2.5. Text that does
			// not parse, and amounts of zero or less, are dropped without a message.
			if (float.TryParse(field.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float kg)
				&& kg > 0f)
				_screen.Act(StationCommand.Take, item, kg);
			// The dialog is freed on OK whether or not the amount was valid.
			dialog.QueueFree();
		};
		dialog.Canceled += () => dialog.QueueFree();
		_screen.AddChild(dialog);
		dialog.PopupCentered(new Vector2I(260, 100));
		field.CallDeferred(Control.MethodName.GrabFocus);
	}
}

// ── pour ─────────────────────────────────────────────────────────────

/// <summary>
/// A panel that lights while the cursor is carrying something it
/// accepts.
/// </summary>
public partial class DropPanel : PanelContainer
{
	/// <summary>What this panel takes: data -> yes.</summary>
	public Func<string, bool> Accepts { get; set; }

	/// <summary>Called when something accepted is dropped on it.</summary>
	public Action<string> Dropped { get; set; }

	private readonly StyleBoxFlat _plain;
	private readonly StyleBoxFlat _lit;
	private bool _shownLit;

	public DropPanel(Color back, Color border, int pad)
	{
		_plain = BenchStyle.Box(back, border, 6, pad, pad, 1);
		_lit = BenchStyle.Box(back.Lightened(0.06f), BenchStyle.Accent, 6, pad, pad, 2);
		_lit.ShadowColor = Look.Brass with { A = 0.30f };
		_lit.ShadowSize = 6;
		AddThemeStyleboxOverride("panel", _plain);
		MouseFilter = MouseFilterEnum.Stop;
	}

	/// <summary>
	/// Only string drag data is considered. With no Accepts set, nothing is accepted.
	/// </summary>
	public override bool _CanDropData(Vector2 atPosition, Variant data)
		=> data.VariantType == Variant.Type.String && (Accepts?.Invoke(data.AsString()) ?? false);

	public override void _DropData(Vector2 atPosition, Variant data)
		=> Dropped?.Invoke(data.AsString());

	public override void _Process(double delta)
	{
		var viewport = GetViewport();
		// The panel lights only while a drag is under way, the cursor is inside it, and it would
		// accept what is carried.
		bool lit = viewport.GuiIsDragging()
			&& GetGlobalRect().HasPoint(GetGlobalMousePosition())
			&& viewport.GuiGetDragData() is { VariantType: Variant.Type.String } data
			&& (Accepts?.Invoke(data.AsString()) ?? false);
		// The style box is swapped only when the lit state changes, and the assignment inside the
		// condition keeps _shownLit in step with what is drawn.
		if (lit != _shownLit) AddThemeStyleboxOverride("panel", (_shownLit = lit) ? _lit : _plain);
	}
}

/// <summary>
/// One mould: a picture of it, what it is, and what is in it. Click
/// picks it; dropping the crucible's pool on the row pours, and the
/// row lights while it would.
/// </summary>
public partial class MouldRow : DropPanel
{
	public MouldRow(ItemRegistry items, string kind, string casts, Color cavity,
		string name, string text, string state, Color stateColour,
		bool picked, Action pick, Action pour)
		: base(picked ? BenchStyle.AccentDim : BenchStyle.Slot,
			   picked ? BenchStyle.Accent : BenchStyle.ControlBorder, 9)
	{
		var row = BenchStyle.Row(12);
		// Children ignore the mouse so that clicks and drops fall through to the panel, which
		// handles them.
		row.MouseFilter = MouseFilterEnum.Ignore;
		row.AddChild(new MouldPicture(items, kind, casts, cavity)
			{ CustomMinimumSize = new Vector2(62, 40) });

		var words = BenchStyle.Column(1);
		words.MouseFilter = MouseFilterEnum.Ignore;
		words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		words.AddChild(BenchStyle.Label(name, 13, BenchStyle.Bright, false, true));
		words.AddChild(BenchStyle.Label(text, 12, BenchStyle.Faint, false, true));
		row.AddChild(words);

		var badge = BenchStyle.Label(state, 12, stateColour, true);
		badge.VerticalAlignment = VerticalAlignment.Center;
		row.AddChild(badge);

		AddChild(row);
		MouseDefaultCursorShape = CursorShape.PointingHand;
		TooltipText = "Click to pick it; drag the crucible's pool onto it to pour";

		// Only this exact drag string lights the row and pours.
		Accepts = data => data == "pool|crucible";
		Dropped = _ => pour();
		GuiInput += @event =>
		{
			if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) pick();
		};
	}
}

/// <summary>
/// A picture of a mould: its cavity, drawn the way item icons draw
/// moulds.
/// </summary>
public partial class MouldPicture : Control
{
	private readonly ItemRegistry _items;
	private readonly string _kind;
	private readonly string _casts;
	private readonly Color _cavity;

	public MouldPicture(ItemRegistry items, string kind, string casts, Color cavity)
	{
		_items = items;
		_kind = kind;
		_casts = casts;
		_cavity = cavity;
		MouseFilter = MouseFilterEnum.Ignore;
	}

	/// <summary>
	/// The cavity is inset 1 px at each side and spans from 15% to 90% of the height.
	/// </summary>
	public override void _Draw()
		=> ItemIcon.DrawMould(this,
			new Rect2(1, Size.Y * 0.15f, Size.X - 2, Size.Y * 0.75f),
			_kind, _casts, _items, _cavity);
}

// ── the heat ─────────────────────────────────────────────────────────

/// <summary>
/// Where a bath's heat stands on a scale from cold metal to white,
/// with a tick for it and the scale's ends.
/// </summary>
public partial class HeatBand : Control
{
	/// <summary>The crucible's heat, in °C.</summary>
	public float TemperatureC
	{
		get => _temperature;
		// The band redraws only when the heat moves by more than half a degree; smaller steps
		// leave the stored value unchanged, so they add up until the gap passes 0.5.
		set { if (Math.Abs(_temperature - value) > 0.5f) { _temperature = value; QueueRedraw(); } }
	}
	private float _temperature;

	// the top of the scale
	private const float CaptionMax = 1600f;

	// where each colour stands along the scale
	private static readonly (float at, Color colour)[] Stops =
	{
		(0.00f, new Color("#2a1a14")),
		(0.35f, new Color("#6b1d10")),
		(0.52f, new Color("#a3271a")),
		(0.64f, new Color("#d4471c")),
		(0.75f, new Color("#f07a1e")),
		(0.85f, new Color("#f7b13a")),
		(1.00f, new Color("#fde08a")),
	};

	public override void _Draw()
	{
		float w = Size.X;
		// The band draws one vertical line per pixel, and each is coloured by its share of the
		// width. A zero width draws nothing.
		for (int px = 0; px < w; px++)
			DrawLine(new Vector2(px, 4), new Vector2(px, 14), ColourAt(px / w));

		// where it is now
		float t = Math.Clamp(_temperature / CaptionMax, 0f, 1f);

		// the crucible's heat: one tick
		float now = t * w;
		// The tick is a downward triangle 12 px wide whose point sits on the current heat.
		DrawColoredPolygon(new[]
		{
			new Vector2(now - 6, 0), new Vector2(now + 6, 0), new Vector2(now, 7),
		}, BenchStyle.Bright);

		var font = Look.Engraved;
		DrawString(font, new Vector2(0, 26), "0", HorizontalAlignment.Left,
			-1f, Look.Px(10f), BenchStyle.Faint);
		// The caption is fixed text and has to be changed together with CaptionMax.
		DrawString(font, new Vector2(w - 60, 26), "1,600 °C",
			HorizontalAlignment.Right, 60f, Look.Px(10f), BenchStyle.Faint);
	}

	/// <summary>
	/// This blends linearly between the two stops around t. At t = 0.435 it lands halfway from the
	/// 0.35 stop to the 0.52 stop. Stops must rise strictly, because two stops at the same place
	/// would divide by zero. Past the last stop it returns the top colour.
	/// </summary>
	private static Color ColourAt(float t)
	{
		for (int i = 1; i < Stops.Length; i++)
		{
			if (t <= Stops[i].at)
			{
				var (a0, c0) = Stops[i - 1];
				var (a1, c1) = Stops[i];
				return c0.Lerp(c1, (t - a0) / (a1 - a0));
			}
		}
		return Stops[^1].colour;
	}
}
