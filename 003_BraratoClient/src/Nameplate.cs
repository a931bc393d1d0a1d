using System;
using Godot;

namespace Brarato.Client;

/// <summary>
/// A brass nameplate: the nameplate texture, nine-sliced, framing a centered label set
/// in the title face, ink on brass with a faint shine one pixel below.
/// </summary>
public partial class Nameplate : PanelContainer
{
	private readonly Label _label;

	public Nameplate(string text, int size = 22)
	{
		// Shrinks to the text instead of spanning the container.
		SizeFlagsHorizontal = SizeFlags.ShrinkCenter;

		// The 18px and 8px texture margins keep the plate's ends and edges from stretching; the
		// 30px content margins keep the text clear of the 18px ends.
		var box = new StyleBoxTexture
		{
			Texture = Surfaces.Nameplate,
			TextureMarginLeft = 18, TextureMarginRight = 18,
			TextureMarginTop = 8, TextureMarginBottom = 8,
			ContentMarginLeft = 30, ContentMarginRight = 30,
			ContentMarginTop = 3, ContentMarginBottom = 3,
		};
		AddThemeStyleboxOverride("panel", box);

		_label = new Label
		{
			Text = text,
			HorizontalAlignment = HorizontalAlignment.Center,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		_label.AddThemeFontOverride("font", Look.Title);
		_label.AddThemeFontSizeOverride("font_size", Look.Px(size));
		_label.AddThemeColorOverride("font_color", Look.InkOnBrass);
		// The shine at 0.7 alpha keeps the highlight fainter than the ink.
		_label.AddThemeColorOverride("font_shadow_color",
			new Color(Look.BrassShine.R, Look.BrassShine.G, Look.BrassShine.B, 0.7f));
		_label.AddThemeConstantOverride("shadow_offset_x", 0);
		_label.AddThemeConstantOverride("shadow_offset_y", 1);
		AddChild(_label);
	}

	public string Text
	{
		get => _label.Text;
		set => _label.Text = value;
	}
}

/// <summary>
/// A page title for a surface that carries none of its own: no panel, no box, no fill,
/// just the text drawn directly on the control.
/// </summary>
public partial class TitleRibbon : Control
{
	private readonly string _text;
	private readonly int _size;

	public TitleRibbon(string text, int size)
	{
		_text = text;
		_size = size;
		// Reserves height in proportion to the title size, never less than 8px.
		CustomMinimumSize = new Vector2(0, MathF.Max(8f, size * 0.6f - 6f));
		MouseFilter = MouseFilterEnum.Ignore;
		SizeFlagsHorizontal = SizeFlags.ExpandFill;
	}

	// How far the ink rises off the ground, relative to the title size.
	private float Lift => _size * 1.05f;

	public override void _Notification(int what)
	{
		if (what == NotificationThemeChanged)
			QueueRedraw();
	}
}
