using System;
using Godot;
using Brarato.Core.Stations;
using Brarato.Net;

namespace Brarato.Client;

/// <summary>Draws a washing station - the tailings table, the mortar bowl or the sluice -
/// and takes feed dropped on it.</summary>
public partial class WashingDrawing : Control
{
	private static readonly Color Stone = new("#6b665c");
	private static readonly Color StoneLine = new("#4a463f");
	private static readonly Color StoneLight = new("#7d786d");
	private static readonly Color Hollow = new("#2a2824");
	private static readonly Color Plank = new("#7a5a3a");
	private static readonly Color PlankLine = new("#a07a50");
	private static readonly Color TableTop = new("#8a6a46");
	private static readonly Color Riffle = new("#4d3a26");
	private static readonly Color Stream = new("#26333a");
	private static readonly Color Ripple = new("#33444c");
	private static readonly Color DryGround = new("#1f1d19");
	private static readonly Color Ground = new("#2f2d27");
	private static readonly Color HeavyGrit = new("#2c2b2a");
	private static readonly Color PaleGrit = new("#8c7e66");

	/// <summary>Chute face position: local x 60..560 maps to 62..110, mouth at local 60 is px 62.</summary>
	internal static float ChuteWorldX(float x) => 62f + (x - 60f) * 48f / 500f;
	/// <summary>
	/// Chute line falls from y 64 at x 40 to y 104 at x 580.
	/// </summary>
	internal static float ChuteWorldY(float x) => 64f + (x - 40f) * 40f / 540f;
	internal static Vector2 Face(float x, float y) => new Vector2(x - 310f, y - 98f);

	/// <summary>A quad along the chute face, wide enough to catch the grains.</summary>
	internal static Vector2[] Across(float from, float to)
	{
		// Corners go from, to, then back, so the band 3..12 below the chute line stays an
		// untwisted quad.
		return new[] { Face(from, ChuteWorldY(from) + 3f), Face(to, ChuteWorldY(to) + 3f),
			Face(to, ChuteWorldY(to) + 12f), Face(from, ChuteWorldY(from) + 12f) };
	}

	private readonly StationKind _kind;

	private readonly GameClient _client;
	private double _time;
	private Color _tailings = PaleGrit;

	public WashingDrawing(GameClient client, StationKind kind)
	{
		_client = client;
		_kind = kind;
		MouseFilter = MouseFilterEnum.Stop;
		TooltipText = kind switch
		{
			StationKind.StoneMortar => "The bowl: drop ore, broken stone, crystals or crust in it",
			StationKind.Sluice => "The sluice: drop gravel, sand or crushed ore on it to tip it in at its head",
			_ => "The table: drop crushed ore, gravel or sand on it",
		};
	}

	public StationStateMessage? State { get; set; }
	/// <summary>What this station washes.</summary>
	public Func<string, bool>? Accepts { get; set; }
	public Action<string, Vector2>? Dropped { get; set; }

	public static Vector2 DesignSize(StationKind kind) => kind == StationKind.StoneMortar
		? new Vector2(300, 200) : new Vector2(620, 180);

	public override void _Process(double delta) => _time += delta;

	public override bool _CanDropData(Vector2 atPosition, Variant data)
	{
		// Non-string drag data and an unset Accepts both refuse the drop.
		return data.VariantType == Variant.Type.String && (Accepts?.Invoke(data.AsString()) ?? false);
	}

	/// <summary>
	/// Passes the global mouse position, not the local atPosition.
	/// </summary>
	public override void _DropData(Vector2 atPosition, Variant data) => Dropped?.Invoke(data.AsString(), GetGlobalMousePosition());

	public override void _Draw()
	{
		Vector2 size = DesignSize(_kind);
		// Uniform scale keeps the design's proportions, centred in the spare space; a 620x400
		// control over the 620x180 design gives s = 1 and origin (0, 110).
		float s = Math.Min(Size.X / size.X, Size.Y / size.Y);
		Vector2 origin = (Size - size * s) / 2f;
		Vector2 P(float x, float y) => origin + new Vector2(x, y) * s;

		WasherState? washer = State?.Washer;
		bool running = State?.Worker is { Length: > 0 } && washer is { InKg: > 0 };
		// Only a non-empty input item updates the tint, so an emptied station keeps showing the
		// last item's colour.
		if (washer is { InItem.Length: > 0 } w) _tailings = Colour(w.InItem, PaleGrit).Lightened(0.15f);
		switch (_kind)
		{
			case StationKind.StoneMortar: DrawMortar(washer, running, s, P); break;
			case StationKind.Sluice: DrawSluice(washer, s, P); break;
			default: DrawTable(washer, running, s, P, origin); break;
		}

		Viewport viewport = GetViewport();
		// Same test as _CanDropData, so the highlight shows exactly where a drop would be taken.
		if (viewport.GuiIsDragging() && GetGlobalRect().HasPoint(GetGlobalMousePosition())
			&& viewport.GuiGetDragData() is { VariantType: Variant.Type.String } d && Accepts?.Invoke(d.AsString()) == true)
		{
			DrawRect(new Rect2(Vector2.Zero, Size), BenchStyle.Accent with { A = 0.12f });
			DrawRect(new Rect2(Vector2.One, Size - 2 * Vector2.One), BenchStyle.Accent, false, 2f);
		}
	}

	private Color Colour(string item, Color fallback) => item.Length > 0 && _client.Items.Contains(item) ? ItemIcon.ColorOf(_client, item) : fallback;
	/// <summary>
	/// Result is always in [0, 1), also for negatives: -0.25 gives 0.75.
	/// </summary>
	private static float Fraction(double x) => (float)(x - Math.Floor(x));
	/// <summary>
	/// Same n always yields the same value in [0, 1).
	/// </summary>
	private static float Seeded(int n) { double v = Math.Sin(n * 91.7) * 43758.5453; return (float)(v - Math.Floor(v)); }

	/// <summary>The mortar bowl seen from the side: the stone bowl, the grit in it, and the pestle,
	/// which rocks while someone grinds.</summary>
	private void DrawMortar(WasherState? washer, bool running, float s, Func<float, float, Vector2> P)
	{
		DrawColoredPolygon([P(40, 90), P(260, 90), P(230, 180), P(70, 180)], Stone);
		DrawPolyline([P(40, 90), P(260, 90), P(230, 180), P(70, 180), P(40, 90)], StoneLine, 2f * s);
		DrawColoredPolygon([P(62, 96), P(238, 96), P(216, 160), P(84, 160)], Hollow);
		// The grit rises with what is in the bowl, up to the rim at 10 kg.
		float fill = Math.Clamp((washer?.InKg ?? 0f) / 10f, 0f, 1f);
		if (fill > 0f)
			DrawRect(new Rect2(P(84, 160 - 60 * fill), new Vector2(132, 60 * fill) * s), _tailings);
		float tilt = running ? 12f * Mathf.Sin((float)(_time * 4.0)) : 0f;
		DrawLine(P(150 + tilt, 20), P(150, 140), StoneLight, 14f * s);
	}

	/// <summary>The sluice: a sloping trough of planks, the riffles across it, and the stream
	/// running down it while it has water.</summary>
	private void DrawSluice(WasherState? washer, float s, Func<float, float, Vector2> P)
	{
		DrawColoredPolygon([P(20, 40), P(600, 110), P(600, 150), P(20, 80)], Plank);
		DrawLine(P(20, 40), P(600, 110), PlankLine, 2f * s);
		if (washer is { HasWater: true })
			DrawColoredPolygon([P(20, 48), P(600, 118), P(600, 138), P(20, 68)], Stream);
		// The riffles fill from the top one down as grit settles behind them.
		float full = Math.Clamp(washer?.RifflesFull ?? 0f, 0f, 1f);
		for (int k = 0; k < 8; k++)
		{
			float x = 80 + k * 66;
			float y = 40 + (x - 20) * 70f / 580f;
			Color riffle = k < full * 8 ? _tailings : Riffle;
			DrawLine(P(x, y + 4), P(x, y + 40), riffle, 6f * s);
		}
	}

	/// <summary>The washing table: its top, the water over it while it works, and the heavy grit
	/// gathered at its foot.</summary>
	private void DrawTable(WasherState? washer, bool running, float s, Func<float, float, Vector2> P, Vector2 origin)
	{
		DrawRect(new Rect2(P(30, 60), new Vector2(560, 40) * s), TableTop);
		DrawLine(P(30, 60), P(590, 60), PlankLine, 2f * s);
		DrawRect(new Rect2(P(60, 100), new Vector2(20, 70) * s), Plank);
		DrawRect(new Rect2(P(540, 100), new Vector2(20, 70) * s), Plank);
		if (running)
		{
			for (int k = 0; k < 5; k++)
			{
				float y = 64 + k * 7 + 2f * Mathf.Sin((float)(_time * 3.0) + k);
				DrawLine(P(40, y), P(580, y), Ripple, 2f * s);
			}
		}
		float done = Math.Clamp((washer?.DoneKg ?? 0f) / 10f, 0f, 1f);
		if (done > 0f)
			DrawRect(new Rect2(P(560, 100 - 30 * done), new Vector2(30, 30 * done) * s), _tailings.Darkened(0.2f));
	}
}
