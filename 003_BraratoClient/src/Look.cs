using System;
using System.Collections.Generic;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The room's look — shared widths, colours and borders, so the screens (e.g. Crafting) speak the
/// same language. Each font and box is built once, on first use, and cached.
/// </summary>
public static class Look
{
	// --- The type system --------------------------------------------------------------------
	public const float SerifScale = 1.15f;

	/// <summary>
	/// Each holds the loaded face or the engine's fallback once first read, and is never loaded
	/// again.
	/// </summary>
	static Font _cinzel, _garamond, _garamondItalic;
	static Font _display, _title, _heading;      // inscriptions and captions: Cinzel
	static Font _body, _italic, _bold;           // the reference, the parchment, the dialogue
	static Font _figures, _engraved;             // and the very few things that should reach the eye

	// Parchment paints — ink on vellum, never the plaques'.
	static Font _paper, _paperItalic, _paperBold;

	static StyleBox _frame, _card, _cardChosen, _paperBox;
	static StyleBoxFlat _inset, _plaque, _picker, _slot, _slotChosen;
	static StyleBoxTexture _rack;
	/// <summary>
	/// One box per distinct colour, kept for the run and never evicted. Keys compare exact
	/// components, so two colours that differ only slightly get two boxes.
	/// </summary>
	static readonly Dictionary<Color, StyleBoxFlat> _marked = new();

	public static Font Display  => _display ??= Variation(Cinzel, 700, 2);
	public static Font Title    => _title   ??= Variation(Cinzel, 600, 1);
	public static Font Heading  => _heading ??= Variation(Cinzel, 700, 1);
	public static Font Body     => _body    ??= Variation(Garamond, 500);
	public static Font Italic   => _italic  ??= Variation(GaramondItalic, 500);
	public static Font Bold     => _bold    ??= Variation(Garamond, 650);
	public static Font Figures  => _figures ??= Variation(Garamond, 500, 0, figures: true);
	public static Font Engraved => _engraved ??= Variation(Garamond, 600, 0, figures: true);

	/// <summary>The parchment hand — Garamond at a lighter weight than the plaques'.</summary>
	public static Font Paper       => _paper       ??= Variation(Garamond, 420);
	public static Font PaperItalic => _paperItalic ??= Variation(GaramondItalic, 420);
	public static Font PaperBold   => _paperBold   ??= Variation(Garamond, 620);

	/// <summary>Sizes are in the screens' natural (unscaled) units; scaled for the serif faces, never below 12.</summary>
	public static int Px(float size) => Math.Max(12, (int)Math.Round(size * SerifScale));

	static Font Cinzel   => _cinzel   ??= Load("res://fonts/Cinzel-Variable.ttf");
	static Font Garamond => _garamond ??= Load("res://fonts/EBGaramond-Variable.ttf");
	static Font GaramondItalic => _garamondItalic ??= Load("res://fonts/EBGaramond-Italic-Variable.ttf");

	/// <summary>
	/// Loads a face of the font cache, with the system's faces behind it for glyphs it lacks — and
	/// when <paramref name="path"/> hasn't been imported yet, falls back to the engine's own face
	/// instead of throwing out of whichever screen asked first: the room should look different off
	/// Cinzel/EB-Garamond, not crash. Re-run Godot's import to bring the room's face back.
	/// </summary>
	static Font Load(string path)
	{
		// Exists is checked before Load so a face that has not been imported gives the fallback
		// below instead of a failed load. Only a real FontFile gets the system faces as fallbacks.
		if (ResourceLoader.Exists(path) && ResourceLoader.Load<FontFile>(path) is { } font)
		{
			font.Fallbacks = new Godot.Collections.Array<Font>
			{
				new SystemFont { FontNames = new[] { "Segoe UI Symbol", "Segoe UI", "Arial" } },
			};
			return font;
		}
		GD.PushWarning($"{path} isn't imported yet (run Godot's import once): the screens use the engine's font meanwhile.");
		// This result is cached in the caller's field like a real face, so each path is tried and
		// warned about at most once per run. The room's face only returns after a restart that
		// follows the import.
		return ThemeDB.FallbackFont;
	}

	/// <summary>A weight (and maybe lining figures) of a variable face — the cache's one way in.</summary>
	static FontVariation Variation(Font font, int weight, int spacing = 0, bool figures = false)
	{
		// The OpenType dictionaries are keyed by the integer form of a four-letter tag, not the
		// string, hence NameToTag for "wght", "lnum" and "tnum".
		var ts = TextServerManager.GetPrimaryInterface();
		var variant = new FontVariation
		{
			BaseFont = font,
			VariationOpentype = new Godot.Collections.Dictionary { [ts.NameToTag("wght")] = weight },
			SpacingGlyph = spacing,
		};
		// Lining plus tabular figures make every digit the same width, so numbers in a column or a
		// counter line up and don't jitter as they change.
		if (figures)
			variant.OpentypeFeatures = new Godot.Collections.Dictionary
			{
				[ts.NameToTag("lnum")] = 1,   // lining figures: they ship, they die, they carry
				[ts.NameToTag("tnum")] = 1,   // tabular figures
			};
		return variant;
	}

	/// The room's Theme, built once by <see cref="LookTheme"/>.
	public static Theme Theme => _theme ??= LookTheme.Build();
	static Theme _theme;

	public static void Prepare()
	{
		// Reading each property builds and caches every font now, so the loads and any
		// missing-import warnings happen here rather than inside the first screen that asks.
		_ = new[] { Display, Title, Heading, Body, Italic, Bold, Figures, Engraved, Paper, PaperItalic, PaperBold };
		Surfaces.Prepare();
		_ = Theme;   // build the room's theme so the fonts are in it before the first paint
	}

	// --- Artwork-backed boxes -----------------------------------------------------------------

	public static StyleBox FrameBox => _frame ??= Nine(Surfaces.Frame, margin: 30, outside: 8, padX: 24, padY: 20);
	/// <summary>
	/// The plain card and the chosen card share margins and padding, so swapping one for the other
	/// doesn't shift the card's content.
	/// </summary>
	public static StyleBox CardBox => _card ??= Nine(Surfaces.Card, margin: 10, outside: 0, padX: 12, padY: 12, tile: true);
	public static StyleBox CardChosenBox => _cardChosen ??= Nine(Surfaces.CardChosen, margin: 10, outside: 0, padX: 12, padY: 12, tile: true);
	public static StyleBoxFlat InsetBox => _inset ??= Flat(Sunk, Line, radius: 4, padX: 8, padY: 8, width: 1);
	public static StyleBox PaperBox => _paperBox ??= Nine(Surfaces.Parchment, margin: 24, outside: 0, padX: 18, padY: 18, tile: true);
	public static StyleBoxFlat PlaqueBox => _plaque ??= Flat(new Color("#140f0b") { A = 0.72f }, Colors.Transparent, radius: 4, padX: 8, padY: 3, width: 0);
	/// <summary>
	/// The cached picker box is the shadowed one, because Shadowed returns its argument.
	/// </summary>
	public static StyleBoxFlat PickerBox => _picker ??= Shadowed(Flat(Card, new Color(Brass, 0.6f), radius: 6, padX: 10, padY: 10), 8);
	/// <summary>
	/// Color(Color, alpha) keeps Sunk's RGB and replaces only the alpha, here 0.88.
	/// </summary>
	public static StyleBoxFlat SlotBox => _slot ??= Flat(new Color(Sunk, 0.88f), Border, radius: 4, padX: 4, padY: 4, width: 2);
	/// <summary>
	/// The glow matches SlotBox's radius, padding and border width, so selecting a slot changes its
	/// look but not its layout.
	/// </summary>
	public static StyleBoxFlat SlotChosenBox => _slotChosen ??= SlotGlow();
	public static StyleBoxTexture RackBox => _rack ??= RackStyle();

	/// <summary>A box of its own for each marking border colour, built once per colour.</summary>
	public static StyleBoxFlat MarkedSlotBox(Color border) =>
		_marked.TryGetValue(border, out var box) ? box : _marked[border] = Flat(new Color(Sunk, 0.95f), border, radius: 4, padX: 4, padY: 4, width: 2);

	public static StyleBoxFlat Flat(Color face, Color edge, int radius = 4, int padX = 0, int padY = 0, int width = 1)
	{
		// Anti-aliasing smooths the rounded corners set below.
		var b = new StyleBoxFlat { BgColor = face, BorderColor = edge,
				ContentMarginLeft = padX, ContentMarginRight = padX, ContentMarginTop = padY, ContentMarginBottom = padY,
				AntiAliasing = true };
		// With width 0 no border is drawn, so the edge colour is then irrelevant, as with
		// PlaqueBox.
		b.SetBorderWidthAll(width);
		b.SetCornerRadiusAll(radius);
		return b;
	}

	/// <summary>
	/// Changes the box it is given and returns that same box. Passing an already cached box, such
	/// as InsetBox, alters it for every screen that uses it.
	/// </summary>
	public static StyleBoxFlat Shadowed(StyleBoxFlat box, int size, float alpha = 0.4f)
	{
		box.ShadowColor = new Color(0, 0, 0, alpha);
		box.ShadowSize = size;
		// A 2px downward offset makes the shadow fall below the box rather than evenly around it.
		box.ShadowOffset = new Vector2(0, 2);
		return box;
	}

	/// A box wearing artwork: <paramref name="margin"/> pixels on every side of the texture stay
	/// unstretched, the box reaches <paramref name="outside"/> pixels past its rect, and
	/// <paramref name="tile"/> tiles the centre instead of stretching it.
	public static StyleBoxTexture Nine(Texture2D texture, int margin, int outside, int padX, int padY,
		bool tile = false)
	{
		var box = new StyleBoxTexture { Texture = texture,
			ContentMarginLeft = padX, ContentMarginRight = padX, ContentMarginTop = padY,
			ContentMarginBottom = padY };
		// These corner and edge bands of the texture keep their pixel size. Only the region
		// between them stretches or tiles.
		box.SetTextureMarginAll(margin);
		// Expand margins draw past the control's rect without changing its layout size. The
		// frame's 8px spills onto its neighbours.
		box.SetExpandMarginAll(outside);
		if (tile)
			box.AxisStretchHorizontal = box.AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Tile;
		return box;
	}

	/// The rack's box — the strip of artwork that holds a screen's labelled controls.
	static StyleBoxTexture RackStyle()
	{
		// 14px outer bands: the labels stay inside the border art, off its innermost corner ticks.
		var box = new StyleBoxTexture { Texture = (Texture2D)Surfaces.Rack,
			TextureMarginLeft = 14, TextureMarginRight = 14, TextureMarginTop = 6, TextureMarginBottom = 6,
			ContentMarginLeft = 16, ContentMarginRight = 16, ContentMarginTop = 6, ContentMarginBottom = 6 };
		// The content margins are 2px wider than the 14px texture bands horizontally and equal
		// them vertically, so labels sit just inside the art's side borders.
		return box;
	}

	static StyleBoxFlat SlotGlow()
	{
		var box = Flat(new Color("#2a2117"), BrassBright, radius: 4, padX: 4, padY: 4, width: 2);
		// No offset is set, so the shadow spreads 4px evenly on all sides and reads as a glow.
		box.ShadowColor = new Color(Brass, 0.35f);
		box.ShadowSize = 4;
		return box;
	}

	// --- Palette: a real twilight, because a spell reads like candlelight on parchment ---
	public static readonly Color Panel = new("#1c1611");
	public static readonly Color Card = new("#261d16");
	public static readonly Color Sunk = new("#141009");

	/// <summary>The world's own dark — the board a figure walks upon.</summary>
	public static readonly Color Board = new("#111417");
	public static readonly Color Grid = new("#1a1e22");
	public static readonly Color GridMajor = new("#242a30");
	public static readonly Color Line = new("#3d3024");
	public static readonly Color Border = new("#4f3d2b");
	public static readonly Color Control = new("#2c221a");
	public static readonly Color ControlBorder = new("#6b5235");
	/// Materials — a dark wood, in two tints for the grain.
	public static readonly Color Wood = new("#2e2016");
	public static readonly Color WoodDark = new("#1f150e");
	public static readonly Color WoodLight = new("#46301f");
	/// A dark leather — the coin purse, or an old bound book.
	public static readonly Color Leather = new("#3a2618");
	public static readonly Color LeatherDark = new("#2a1a10");
	/// A workbench's trough and groove.
	public static readonly Color Trough = new("#120e0a");
	public static readonly Color Groove = new("#0c0907");
	/// <summary>
	/// Hairline is #4a3a28 at 70% opacity. It is the only palette colour with an alpha below 1.
	/// </summary>
	public static readonly Color Hairline = new(new Color("#4a3a28"), 0.7f);
	public static readonly Color Text = new("#ece2c9");
	public static readonly Color Bright = new("#f7efdb");
	public static readonly Color Muted = new("#c2b18f");
	public static readonly Color Faint = new("#a08f70");
	/// Colour that labels a thing (its name on a card) — <see cref="Faint"/>'s light end.
	public static readonly Color Etched = new("#ad9467");
	/// Brass — accents, warnings, rules.
	public static readonly Color Brass = new("#c9a25a");
	public static readonly Color BrassBright = new("#e8c77f");
	public static readonly Color BrassText = new("#f3e2bd");
	public static readonly Color BrassDim = new("#3b2f1d");
	/// Shading for engraved brass — a button's bevel in the button's own metal, never a floating grey.
	public static readonly Color BrassDeep = new("#8a6a36");
	public static readonly Color BrassShine = new("#f6e3b0");
	public static readonly Color InkOnBrass = new("#1d140b");
	/// Weathered gemstone — rust, garnet and verdigris; a control that does something dangerous wears Rust.
	public static readonly Color Copper = new("#b8734a");
	public static readonly Color Verdigris = new("#8fb59a");
	public static readonly Color Rust = new("#dc8f62");
	public static readonly Color RustBack = new("#2a1812");
	public static readonly Color RustBorder = new("#6a3a28");
	public static readonly Color Garnet = new("#c4544a");
	public static readonly Color GarnetText = new("#d8736a");
	/// Deep gem-garnet — the fill of a danger/destroy button (a workbench's Abandon), brass-on-garnet.
	public static readonly Color Oxblood = new("#5a1f1a");
	public static readonly Color OxbloodDark = new("#3e1411");
	/// The quests' colour — the quest book, a quest marker, a quest command, a calling's tasks.
	public static readonly Color Steel = new("#9db8d4");
	/// Parchment — the papers (the quest book's ledger pages; the marquee and the frame are artwork).
	public static readonly Color Parchment = new("#ddd0ae");
	public static readonly Color ParchmentEdge = new("#c9b88f");
	public static readonly Color ParchmentCard = new("#e8dec4");
	public static readonly Color TooltipPaper = new("#e6dabb");
	public static readonly Color PaperEdge = new("#8a7656");
	/// Ink — the hand that writes on parchment.
	public static readonly Color Ink = new("#2b2117");
	public static readonly Color Ink2 = new("#5a4b3a");
	public static readonly Color InkRule = new("#a8977a");
	public static readonly Color InkBrass = new("#7a5a26");
	public static readonly Color InkRed = new("#8a2e22");
	/// Grade colour — A (blue), B (teal), C (gold), D (orange), F (red).
	public static readonly Color GradeTop = new("#2a78d6");
	public static readonly Color GradeB   = new("#1baf7a");
	public static readonly Color GradeC   = new("#eda100");
	public static readonly Color GradeD   = new("#eb6834");
	public static readonly Color GradeF   = new("#e34948");
	/// Text on an enamel band (<see cref="GradeTop"/>..<see cref="GradeF"/>) — ink black or white,
	/// whichever the band's tier calls for ("yellows, oranges, and greens use black, others use white").
	public static readonly Color EnamelInk = new("#0b0b0b");
	public static readonly Color EnamelInkLight = Colors.White;
	/// The needs' gauges — red, yellow, blue, clear.
	public static readonly Color Health = new("#b8473d");
	public static readonly Color Food = new("#c99a3f");
	public static readonly Color Water = new("#4c93c4");
	public static readonly Color Breath = new("#9fd0e0");
}

/// <summary>Look.Flat under the other names its callers give the corner radius, padding and border width.</summary>
public static class LookNames
{
	extension(Look)
	{
		public static StyleBoxFlat Flat(Color face, Color edge, int corners = 4, int margin = 0, int vertical = 0, int border = 1)
			=> Look.Flat(face, edge, corners, margin, vertical, border);
	}
}
