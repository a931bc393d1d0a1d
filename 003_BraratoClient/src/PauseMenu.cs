using System;
using System.Linq;
using Godot;
using Brarato.Core.Display;
using Brarato.Core.Items;
using Brarato.Core.World;
using Brarato.Net;

namespace Brarato.Client;

/// <summary>
/// Esc over the game: carry on, settings, controls, leave this server, quit. The same stacked
/// windows as every other menu, so it looks (and sizes) the same whichever page is up.
///
/// The settings and the key bindings each live on a window of their own: with them all on
/// one page the menu grew past the screen and lost its buttons off the bottom edge. Each of the
/// two keeps its rows in a scrolling strip, so the Back button is never pushed off the window.
///
/// Every page is put back on screen at its natural size on every frame.
/// </summary>
public partial class PauseMenu : ThemedLayer
{
	/// <summary>How long the tool pace slider has to rest before its value goes to the server.</summary>
	private const double PaceSettleSeconds = 0.4;
	/// <summary>The pick the pace note times a block of rock with.</summary>
	private const string PacePick = "pick_head_hald+haft_wood+wedge_medium_wood";
	/// <summary>The shovel the pace note times a block of earth with.</summary>
	private const string PaceShovel = "shovel_blade_hald+haft_wood+cord_2m";
	/// <summary>The width every setting's name is kept to, so the sliders make a column.</summary>
	private const int NameWidth = 300;
	/// <summary>The width the controls' names are kept to, so the keys are too.</summary>
	private const int KeyNameWidth = 380;

	private GameClient _client;
	/// <summary>The tools the pace note times its blocks with; null until a session attaches.</summary>
	private HeldTools _heldTools;
	private HSlider _paceSlider;
	private Label _paceReading;
	private Label _paceNote;
	private Button _paceReset;
	private double? _pacePending;
	private double _paceWait;
	private Control _shade;
	private PanelContainer _main;
	private PanelContainer _settings;
	private PanelContainer _controls;
	private ScrollContainer _settingsScroll;
	private ScrollContainer _keyScroll;
	private VBoxContainer _keyRows;
	private string _waitingFor;
	private Label _waitingLabel;
	private Label _qualityReading;

	/// <summary>
	/// Preferences.Current outlives this menu, so the handler is added on entering the tree and
	/// removed on leaving it. A freed menu is then never called.
	/// </summary>
	public override void _EnterTree() => Preferences.Current.Changed += ShowQuality;
	public override void _ExitTree() => Preferences.Current.Changed -= ShowQuality;

	/// <summary>Writes the quality the picture settings now match to the page's reading.</summary>
	private void ShowQuality()
	{
		// The label may be missing before _Ready, or may belong to a page freed by a rebuild.
		// Preferences can fire Changed at either time.
		if (_qualityReading != null && GodotObject.IsInstanceValid(_qualityReading))
			_qualityReading.Text = GraphicsQualities.Word(GraphicsQualities.Matching(Preferences.Current.Picture));
	}

	private void RebuildSettings()
	{
		// The new page must be stored in the field before Show runs, since Show tells the pages
		// apart by comparing against the fields. It is added hidden and only shown again if the
		// old page was open, so a rebuild never opens the settings by itself.
		var old = _settings;
		bool open = old.Visible;
		_settings = BuildSettings();
		_shade.AddChild(_settings);
		old.QueueFree();
		_settings.Visible = false;
		if (open)
			Show(_settings);
	}

	/// <summary>Wires the network so the settings page can show and set the server's tool pace.</summary>
	public void Attach(GameClient client)
	{
		_client = client;
		// Pace changes from the server refresh the slider from now on. Until this call,
		// RefreshPace does nothing.
		_heldTools = new HeldTools(client.Items);
		client.ToolPaceChanged += RefreshPace;
		RefreshPace();
	}

	/// <summary>Fired when the player agrees to leave the running server (the shell goes back to the title).</summary>
	public event Action Leave;

	/// <summary>Fired when the player chooses carry on.</summary>
	public event Action Resume;

	public bool IsOpen => _shade.Visible;

	/// <summary>Opens the menu on the named page, or on its front window.</summary>
	public void Open(string screen = "")
	{
		_shade.Visible = true;
		// Any name but "settings" or "controls", the empty one included, opens the front window.
		PanelContainer page = screen switch
		{
			"settings" => _settings,
			"controls" => _controls,
			_ => _main,
		};
		Show(page);
	}

	public void Close()
	{
		_shade.Visible = false;
		// Clearing the wait stops a reopened menu from taking the next key press as a new binding.
		_waitingFor = null;
		_main.Visible = _settings.Visible = _controls.Visible = false;
	}

	public void Back()
	{
		// Order matters. A waiting key is let go first, then a settings or controls page returns
		// to the front window, and only from the front window does Esc resume the game.
		if (_waitingFor != null)
		{
			// Asking for a key is a page in its own right, and Esc is how you get out of one
			_waitingFor = null;
			RefreshKeys();
			return;
		}
		if (_settings.Visible || _controls.Visible)
		{
			Show(_main);
			return;
		}
		Resume?.Invoke();
	}

	public override void _Ready()
	{
		Layer = 10;
		// The shade stops the mouse, so clicks on the darkened game behind the menu go nowhere.
		_shade = new TextureRect
		{
			Texture = Surfaces.Vignette(new Color(0, 0, 0, 0.35f), new Color(0, 0, 0, 0.7f)),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.Scale,
			MouseFilter = Control.MouseFilterEnum.Stop,
			Visible = false,
		};
		_shade.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(_shade);

		(_main, VBoxContainer mainRows) = Ui.Window(10);
		mainRows.AddChild(new TitleRibbon("BRARATO", Look.Px(26f)));
		var hint = Ui.Label(14, "The world carries on while this menu is open.");
		hint.ThemeTypeVariation = "Muted";
		hint.AddThemeFontOverride("font", Look.Italic);
		hint.HorizontalAlignment = HorizontalAlignment.Center;
		mainRows.AddChild(hint);
		mainRows.AddChild(MenuButton("Carry on", () => Resume?.Invoke(), true));
		mainRows.AddChild(MenuButton("Settings", () => Show(_settings)));
		mainRows.AddChild(MenuButton("Controls", () => Show(_controls)));
		mainRows.AddChild(new EngravedRule(false, true));
		mainRows.AddChild(MenuButton("Leave this server", () => Leave?.Invoke()));
		mainRows.AddChild(MenuButton("Quit the game", () => GetTree().Quit()));
		_shade.AddChild(_main);

		_settings = BuildSettings();
		_shade.AddChild(_settings);

		_controls = BuildControls();
		_shade.AddChild(_controls);
		// Every page is built visible, so this hides them all until Open is called.
		Close();
	}

	/// <summary>Sends a settled tool pace, then puts every open page at its own natural size
	/// in the middle of the screen.</summary>
	public override void _Process(double delta)
	{
		// The pace is sent only once the slider has rested for PaceSettleSeconds. Each move
		// restarts the wait, so a drag sends one value rather than dozens. This runs before the
		// open check, so a change still goes out after the menu is closed.
		if (_pacePending is { } sending)
		{
			_paceWait -= delta;
			if (_paceWait <= 0.0)
			{
				_pacePending = null;
				_client?.SetToolPace(sending);
			}
		}
		if (!IsOpen)
			return;
		var view = GetViewport().GetVisibleRect().Size;
		// The strips are sized first, because ResetSize below shrinks each page to a minimum size
		// that depends on its strip.
		Fit(_settings, _settingsScroll, view.Y);
		Fit(_controls, _keyScroll, view.Y);
		foreach (PanelContainer page in new[] { _main, _settings, _controls }.Where(p => p.Visible))
		{
			page.ResetSize();
			// Rounding keeps the window on whole pixels. For example, a 500×701 page on 1920×1080
			// lands at (710, 190) rather than (710, 189.5).
			page.Position = ((view - page.Size) / 2).Round();
		}
	}

	/// <summary>A long page scrolls: its strip is as tall as its rows, but no taller than the
	/// screen leaves over once the window's own chrome is paid for (and never under 80 px).</summary>
	private static void Fit(PanelContainer panel, ScrollContainer scroll, float screenHeight)
	{
		// Hidden pages are skipped, as is a strip with no rows to measure.
		if (!panel.Visible || scroll.GetChildCount() == 0)
			return;
		float want = scroll.GetChild<Control>(0).GetCombinedMinimumSize().Y;
		// This is the height of everything on the page except the strip: the title, help, rules
		// and buttons.
		float chrome = panel.GetCombinedMinimumSize().Y - scroll.GetCombinedMinimumSize().Y;
		// For example, on a 720 px screen with 200 px of chrome and 900 px of rows, the strip is
		// min(900, 720 - 64 - 200) = 456 px. On a very short screen the result is held at 80 px.
		float wanted = MathF.Floor(Math.Max(80f, Math.Min(want, screenHeight - 64f - chrome)));
		// The size is written only when it changes, so a settled page isn't laid out again every
		// frame.
		if (!Mathf.IsEqualApprox(scroll.CustomMinimumSize.Y, wanted))
			scroll.CustomMinimumSize = new Vector2(0, wanted);
	}

	/// <summary>A menu button in the title screen's own font and size. Primary fills in its frame (Carry on).</summary>
	private static Button MenuButton(string text, Action pressed, bool primary = false)
	{
		var b = Ui.Button(text, pressed, 18);
		b.AddThemeFontOverride("font", Look.Title);
		b.CustomMinimumSize = new Vector2(320, 0);
		if (primary)
			b.ThemeTypeVariation = "Primary";
		return b;
	}

	/// <summary>All of a long page is one list: scroll through it, never sideways.</summary>
	private static ScrollContainer Scrolled(Control rows)
	{
		var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		// The rows fill the strip's width. The strip never scrolls sideways.
		rows.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		scroll.AddChild(rows);
		return scroll;
	}

	/// <summary>Back to the menu's front window.</summary>
	private Button BackButton()
	{
		var back = Ui.Button("Back", () =>
		{
			// Leaving the page lets go of a control still waiting for its key.
			_waitingFor = null;
			Show(_main);
		}, 16);
		back.CustomMinimumSize = new Vector2(200, 0);
		back.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
		return back;
	}

	/// <summary>While a control waits for its new key, the next key pressed becomes it; a
	/// control that had that key already takes the old one in exchange.</summary>
	public override void _Input(InputEvent @event)
	{
		string action = _waitingFor;
		// Only a fresh key press counts. Held-key repeats and mouse buttons are ignored while a
		// control waits.
		if (action == null || @event is not InputEventKey { Pressed: true, Echo: false } key)
			return;
		// The key being captured is swallowed here, so it doesn't also reach anything else, Esc
		// included.
		GetViewport().SetInputAsHandled();
		if (key.PhysicalKeycode == Key.Escape)
		{
			// Asking for a key is a page of its own, and Esc is how you get out of one
			_waitingFor = null;
			RefreshKeys();
			return;
		}
		var rebind = Preferences.Current;
		// Every other action already on the pressed key takes this action's old key in exchange.
		// For example, with jump on Space and crouch on C, setting crouch to Space moves jump to
		// C. Pressing the action's own key changes no other binding.
		Key was = Current(action);
		foreach (var (taken, _, _) in Controls.All.Where(c => c.Item1 != action && Current(c.Item1) == key.PhysicalKeycode))
			rebind.Bindings[taken] = was;
		rebind.Bindings[action] = key.PhysicalKeycode;
		rebind.Save();
		_waitingFor = null;
		RefreshKeys();
	}

	/// <summary>
	/// Exactly one page is visible at a time. The key list is rebuilt on showing the controls page
	/// so it reflects the current bindings.
	/// </summary>
	private void Show(PanelContainer panel)
	{
		_main.Visible = panel == _main;
		_settings.Visible = panel == _settings;
		_controls.Visible = panel == _controls;
		if (panel == _controls)
			RefreshKeys();
	}

	/// <summary>The settings page: input, view and sound, then the picture settings, the window,
	/// and the developer's readout and tool pace.</summary>
	private PanelContainer BuildSettings()
	{
		Preferences settings = Preferences.Current;
		(PanelContainer window, VBoxContainer windowRows) = Ui.Window(10);
		windowRows.AddChild(Ui.Nameplate("Settings", 22));
		var rows = new VBoxContainer();
		rows.AddThemeConstantOverride("separation", 4);

		// The reading is scaled by 1000: 0.0025 reads "2.5".
		rows.AddChild(Slider("Mouse sensitivity", 0.0005, 0.008, 0.0001, settings.MouseSensitivity,
			v => settings.MouseSensitivity = (float)v,
			v => FormattableString.Invariant($"{v * 1000:0.0}")));
		rows.AddChild(Check("Invert the mouse up and down", settings.InvertMouse, v => settings.InvertMouse = v));
		rows.AddChild(new EngravedRule());
		rows.AddChild(Slider("Field of view", 60, 110, 1, settings.FieldOfView,
			v => settings.FieldOfView = (float)v,
			v => FormattableString.Invariant($"{v:0}°")));
		rows.AddChild(Slider("Menu and hotbar size", 0.75, 1.5, 0.05, settings.UiScale,
			v => settings.UiScale = (float)v,
			v => FormattableString.Invariant($"{v * 100:0}%")));
		rows.AddChild(Slider("Volume", 0, 1, 0.05, settings.Volume,
			v => settings.Volume = (float)v,
			v => v <= 0 ? "off" : FormattableString.Invariant($"{v * 100:0}%")));
		rows.AddChild(new EngravedRule());

		// When the picture settings match no preset, the slider rests at medium. The reading still
		// comes from the settings themselves.
		var quality = Slider("Quality", 0, 3, 1, (int)GraphicsQualities.Matching(settings.Picture).GetValueOrDefault(GraphicsQuality.Medium),
			v =>
			{
				settings.Picture = GraphicsQualities.Of((GraphicsQuality)(int)v);
				// The quality slider overwrites every picture setting at once, so the other
				// sliders on this page would show the old values. The whole page is rebuilt
				// instead. That is deferred so the page isn't replaced while its own slider's
				// signal is still running.
				Callable.From(RebuildSettings).CallDeferred();
			},
			_ => GraphicsQualities.Word(GraphicsQualities.Matching(settings.Picture)),
			"Sets every picture setting at once: lowest for graphics built into the processor and the weakest cards, low for a card like a GTX 1060, medium as the game is meant to look, high for the strongest. Each setting can still be changed on its own afterwards. Your graphics card calls for "
				+ GraphicsQualities.Word(GraphicsCard.Suggested) + ".");
		// This depends on Slider adding its children as name, slider and reading, in that order.
		// The reading is child 2, and reordering those calls breaks this line.
		_qualityReading = quality.GetChild<Label>(2);
		rows.AddChild(quality);
		rows.AddChild(Slider("Render scale", 0.5, 1, 0.05, settings.RenderScale,
			v => settings.RenderScale = (float)v,
			v => FormattableString.Invariant($"{v * 100:0}%"),
			"How large the 3D world is drawn before it's scaled up to the screen (with AMD's FSR 1, which sharpens it): 100% the screen's own size; lower is softer but much quicker on a weak graphics card. Menus stay sharp."));
		rows.AddChild(Slider("Draw distance", 64, 192, 32, settings.DrawMetres,
			v => settings.DrawMetres = (int)v,
			v => DrawDistance.Word((int)v),
			"How far round you the land is drawn block by block; beyond it the far land's simpler shapes stand in, out to the horizon. Nearer is quicker and needs less of the graphics card's memory."));
		// The slider's 0, 1 and 2 are cast straight to the enum, so its order must match the three
		// words below.
		rows.AddChild(Slider("Ground shape", 0, 2, 1, (int)settings.TerrainShape,
			v => settings.TerrainShape = (Brarato.Core.World.Meshing.TerrainShape)(int)v,
			v => (int)v switch
			{
				0 => "cubes",
				1 => "faceted",
				_ => "smooth",
			}));
		rows.AddChild(Check("Fine textures (laid across the world)", settings.FineTextures, v => settings.FineTextures = v));
		// The slider's 0 to 3 are cast straight to GraphicsLevel. The same holds for every
		// four-step row below.
		rows.AddChild(Slider("Texture detail", 0, 3, 1, (int)settings.TextureDetail,
			v => settings.TextureDetail = (GraphicsLevel)(int)v,
			v => GraphicsLevels.Word((GraphicsLevel)(int)v, false),
			"How much a surface shows close up: photographed stone, earth, wood and metal, grains, cracks and fibres, and relief that catches the light. High draws the game's own textures at twice the detail and wants a graphics card with 6 GB or more. Needs the fine textures."));
		rows.AddChild(Slider("Texture variety", 0, 3, 1, (int)settings.TextureVariety,
			v => settings.TextureVariety = (GraphicsLevel)(int)v,
			v => GraphicsLevels.Word((GraphicsLevel)(int)v, false),
			"How little the textures repeat across a field or a hillside: broad patches of colour, boards and beams that don't repeat every half metre, the pattern larger further off, and at high the pattern itself broken up. From medium, snow, turf, sand and rock meet in soft edges. Needs the fine textures."));
		rows.AddChild(Slider("Surface shine", 0, 3, 1, (int)settings.SurfaceShine,
			v => settings.SurfaceShine = (GraphicsLevel)(int)v,
			v => GraphicsLevels.Word((GraphicsLevel)(int)v, false),
			"How each material takes the light: wet mud and tar, polished stone, worked metal, ore that glints, damp rock in mines; from medium the sky's own sheen on glossy surfaces, and at high grains that glint up close."));
		rows.AddChild(Slider("Water", 0, 3, 1, (int)settings.Water,
			v => settings.Water = (GraphicsLevel)(int)v,
			v => GraphicsLevels.Word((GraphicsLevel)(int)v, false),
			"How water looks: from low, ripples that move with the wind, the sky's sheen on the water, and rivers, swamps and the sea each in their own murky hue; from medium, deep water darker and murkier and the shallows clearer; at high, finer ripples and the bottom wavering through shallow water."));
		rows.AddChild(Slider("Ground cover", 0, 3, 1, (int)settings.GroundCover,
			v => settings.GroundCover = (GraphicsLevel)(int)v,
			v => GraphicsLevels.Word((GraphicsLevel)(int)v, false),
			"Grass, ferns, flowers, brush, moss, stones, twigs and fallen leaves growing over the ground as real models, swaying in the wind, thick round you and thinning further off. Low draws the grass, ferns, flowers, brush and stones near you; high draws them further. Off, the ground has its short blades of grass as before."));
		rows.AddChild(Slider("Trees", 0, 3, 1, (int)settings.Trees,
			v => settings.Trees = (GraphicsLevel)(int)v,
			v => GraphicsLevels.Word((GraphicsLevel)(int)v, false),
			"Trees grown with real branches under photographed bark and photographed leaves that sway in the wind, and berry bushes, glowing caps and crystals as real models. Low grows the trees in full near you, simpler further off, their leaves casting no shadows; medium further, with leaf shadows; high further still. Off, they're drawn as before. Beyond the land drawn block by block, forests stand as their trees' pictures out to 900 m at low, 1.5 km at medium and 2.5 km at high, and as a canopy over the land to the horizon at every level."));
		rows.AddChild(Slider("Far land", 0, 3, 1, (int)settings.FarLand,
			v => settings.FarLand = (GraphicsLevel)(int)v,
			v => GraphicsLevels.Word((GraphicsLevel)(int)v, false),
			"The land beyond what's drawn block by block, out to the horizon: from low its mountains in worn relief catching the sun, rock on the steep faces, snow on the ledges and in the hollows high up, valleys in their own shade, forests with clear edges and the air turning blue ridge behind ridge; medium a finer relief and photographed cliffs; high finer still. Off, plain colour on smooth shapes, as before."));
		rows.AddChild(Slider("Shadows", 0, 3, 1, (int)settings.Shadows,
			v => settings.Shadows = (GraphicsLevel)(int)v,
			v => GraphicsLevels.Word((GraphicsLevel)(int)v, false),
			"The suns' and the moon's shadows. Low draws the sun's to 60 m, which costs much less; medium to 120 m; high the same, softer. Off, nothing casts a shadow from the sky."));
		rows.AddChild(Slider("Edge smoothing", 0, 4, 1, (int)settings.EdgeSmoothing,
			v => settings.EdgeSmoothing = (EdgeSmoothingLevel)(int)v,
			v => EdgeSmoothing.Word((EdgeSmoothingLevel)(int)v),
			"Smooths jagged edges. Quick smooths the finished picture, for almost nothing; 2x and 4x take two or four samples of every pixel, which also softens the edges of grass and leaves; temporal smooths over frames, so hair, fur, needles and grass blades read soft rather than as specks and shimmer."
				+ (EdgeForms.CanSmoothOverFrames ? ""
					: EdgeForms.CanSmaa ? " On this PC's renderer temporal is drawn as 2x: smoothing over frames needs the Vulkan renderer."
					: " On this PC's renderer temporal is drawn as 2x, and quick by the plainer FXAA: smoothing over frames and SMAA need the Vulkan renderer.")));
		rows.AddChild(Check("Ambient occlusion (soft shading in corners)", settings.AmbientOcclusion, v => settings.AmbientOcclusion = v));
		rows.AddChild(Check("Glow round bright things", settings.Glow, v => settings.Glow = v));
		// Where the renderer can't bounce light, a fixed, greyed slider stays at off, and its
		// setter does nothing.
		rows.AddChild(SkyView.CanBounceLight
			? Slider("Bounced light", 0, 3, 1, (int)settings.BouncedLight,
				v => settings.BouncedLight = (GraphicsLevel)(int)v,
				v => GraphicsLevels.Word((GraphicsLevel)(int)v, false),
				"Light bouncing off what is lit onto what is near: torchlight off a mine's walls, daylight off the paving. Costs the most at high.")
			: Slider("Bounced light", 0, 3, 1, 0,
				_ => { },
				_ => GraphicsLevels.Word(GraphicsLevel.Off, false),
				"Needs the Vulkan renderer.", false));
		rows.AddChild(Slider("Clouds", 0, 3, 1, (int)settings.Clouds,
			v => settings.Clouds = (GraphicsLevel)(int)v,
			v => GraphicsLevels.Word((GraphicsLevel)(int)v, true),
			"Flat is the old deck of cloud sheets; low to high draw the cloud as a volume lit by the sun and moon. Low costs less than flat."));
		rows.AddChild(Slider("Second sun's light", 0, 3, 1, (int)settings.SecondSunLight,
			v => settings.SecondSunLight = (GraphicsLevel)(int)v,
			v => GraphicsLevels.Word((GraphicsLevel)(int)v, false),
			"The small orange-red sun's own light on the land and the clouds; from medium it casts shadows too. Off, it still crosses the sky but lights nothing."
				+ (SkyView.CanShadowSecondSun ? "" : " On this PC's renderer its shadows aren't drawn: they need the Vulkan renderer.")));
		rows.AddChild(Slider("Moonlight", 0, 3, 1, (int)settings.Moonlight,
			v => settings.Moonlight = (GraphicsLevel)(int)v,
			v => GraphicsLevels.Word((GraphicsLevel)(int)v, false),
			"The large moon's blue light on the land. From low it rises and sets with the moon, dimmer while it's low, with faint starlight while it's down, and the moon glows in the sky, the haze and the water; from medium it casts soft shadows near you, at high further. Off, the moon and its light are as they were. Its beams through cloud and trees come with Light shafts."
				+ (SkyView.CanShadowMoon ? "" : " On this PC's renderer its shadows aren't drawn: they need the Vulkan renderer.")));
		rows.AddChild(Slider("Light shafts", 0, 3, 1, (int)settings.LightShafts,
			v => settings.LightShafts = (GraphicsLevel)(int)v,
			v => GraphicsLevels.Word((GraphicsLevel)(int)v, false),
			"Shafts of light from the suns and the moon through gaps in the cloud, between trees and past buildings, seen looking towards them, and their glow in the haze. Costs nothing while neither sun nor the moon is near the view."
				+ (SkyView.CanDrawShafts ? "" : " On this PC's renderer only the glow in the haze is drawn: the shafts need the Vulkan renderer.")));
		rows.AddChild(new EngravedRule());
		rows.AddChild(Check("Full screen", settings.Fullscreen, v => settings.Fullscreen = v));
		rows.AddChild(Check("Vertical sync (no tearing)", settings.VSync, v => settings.VSync = v));
		rows.AddChild(Slider("Frame rate limit", 0, 240, 10, settings.MaxFps,
			v => settings.MaxFps = (int)v,
			v => v <= 0 ? "none" : FormattableString.Invariant($"{v:0} fps")));
		rows.AddChild(new EngravedRule());
		rows.AddChild(Check("Developer readout (" + Controls.KeyName("readout") + ")", settings.ShowReadout, v => settings.ShowReadout = v));
		rows.AddChild(BuildPace());

		_settingsScroll = Scrolled(rows);
		windowRows.AddChild(_settingsScroll);
		windowRows.AddChild(BackButton());
		// A rebuilt page starts from the server's pace rather than the slider's built-in value.
		RefreshPace();
		return window;
	}

	/// <summary>The server's tool pace: a slider, its reading, a reset, and a note of what a
	/// pick and a shovel take at that pace.</summary>
	private VBoxContainer BuildPace()
	{
		var pace = new VBoxContainer();
		var row = new HBoxContainer();
		var name = Ui.Label(15, "Tool pace (server, developer)");
		name.CustomMinimumSize = new Vector2(NameWidth, 0);
		_paceSlider = new HSlider
		{
			MinValue = 1,
			MaxValue = 30,
			Step = 0.5,
			Value = 11,
			CustomMinimumSize = new Vector2(220, 0),
			FocusMode = Control.FocusModeEnum.None,
		};
		_paceReading = Ui.Label(15, "");
		_paceReading.ThemeTypeVariation = "Reading";
		_paceReading.CustomMinimumSize = new Vector2(70, 0);
		// This also fires when the reset button moves the slider, so a reset is debounced and sent
		// like a drag.
		_paceSlider.ValueChanged += v =>
		{
			ShowPace(v);
			_pacePending = v;
			_paceWait = PaceSettleSeconds;
		};
		row.AddChild(name);
		row.AddChild(_paceSlider);
		row.AddChild(_paceReading);
		// 11 is the same value the slider is built with.
		_paceReset = Ui.Button(FormattableString.Invariant($"Reset to {11.0:0}"), () => _paceSlider.Value = 11, 14);
		row.AddChild(_paceReset);
		pace.AddChild(row);
		_paceNote = Ui.Label(13, "");
		_paceNote.ThemeTypeVariation = "Faint";
		_paceNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_paceNote.CustomMinimumSize = new Vector2(600, 0);
		pace.AddChild(_paceNote);
		return pace;
	}

	/// <summary>Puts the server's pace on the slider, and lets it move only for whoever may set it.</summary>
	private void RefreshPace()
	{
		if (_client == null || _paceSlider == null)
			return;
		_pacePending = null;
		// The value is set without the signal, so the server's own value isn't queued to be sent
		// back to it.
		_paceSlider.SetValueNoSignal(_client.ToolPace);
		// Only a client allowed to set the pace can move the slider or reset it. Everyone else
		// just sees it.
		_paceSlider.Editable = _client.CanSetToolPace;
		_paceReset.Disabled = !_client.CanSetToolPace;
		ShowPace(_client.ToolPace);
	}

	private void ShowPace(double pace)
	{
		string Block(string tool, string block)
		{
			BlockType target = _client.Blocks.ByKey(block);
			Strike strike = _heldTools.Of(tool).HitOn(target, ToolRules.WorkOf(target).Value, null, 0);
			double blows = MiningRules.BlowsASwing(strike, pace);
			// The small nudge keeps a quotient that lands on a whole number from rounding up to
			// one swing too many. For example, 6 hits a block at 2 blows a swing gives exactly 3
			// swings, not 4.
			double swings = Math.Ceiling(strike.Hit.HitsPerBlock / blows - 1e-9);
			// A worked reading: 8 hits a block at 2 blows a swing shows "1.00 s (4 swings)", and a
			// single swing drops the plural s.
			return FormattableString.Invariant($"{strike.Hit.HitsPerBlock * 0.25 / blows:0.00} s ({swings:0} swing{(swings == 1 ? "" : "s")})");
		}

		_paceReading.Text = FormattableString.Invariant($"{pace:0.#}");
		// The reading above is written before this check, so the slider still shows its number
		// before a session attaches. The note needs the client's blocks and tools.
		if (_client == null || _heldTools == null)
			return;
		_paceNote.Text = $"A Hald pick takes {Block(PacePick, "granite_like")} for a block of speckled rock, and a Hald shovel {Block(PaceShovel, "soil")} for one of dark brown earth. "
			+ "Every tool on a handle scales alike; bare hands and a stone in the hand don't change."
			+ (_client.CanSetToolPace ? " It applies to everyone on this server, and is saved with the world." : " Only someone playing on the server's own PC can change it.");
	}

	/// <summary>The controls page: one fixed list of rows in a scrolling strip under its help.</summary>
	private PanelContainer BuildControls()
	{
		(PanelContainer window, VBoxContainer windowRows) = Ui.Window(8);
		windowRows.AddChild(Ui.Nameplate("Controls", 22));
		var help = Ui.Label(14, "Click a key to change it, then press the new key (Esc to keep the old one).\nMouse: look. Left button: mine. Right button: use what's in your hands. Wheel or 1-9: choose a hotbar slot. Esc: this menu.");
		help.ThemeTypeVariation = "Muted";
		help.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		help.CustomMinimumSize = new Vector2(540, 0);
		windowRows.AddChild(help);
		windowRows.AddChild(new EngravedRule());
		_keyRows = new VBoxContainer();
		_keyRows.AddThemeConstantOverride("separation", 3);
		_keyScroll = Scrolled(_keyRows);
		windowRows.AddChild(_keyScroll);
		windowRows.AddChild(new EngravedRule());
		_waitingLabel = Ui.Label(15, "");
		_waitingLabel.ThemeTypeVariation = "Bright";
		_waitingLabel.HorizontalAlignment = HorizontalAlignment.Center;
		windowRows.AddChild(_waitingLabel);
		var buttons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
		buttons.AddThemeConstantOverride("separation", 12);
		buttons.AddChild(Ui.Button("Back to the defaults", () =>
		{
			// With no bindings of the player's own, Current falls back to every action's default.
			Preferences.Current.Bindings.Clear();
			Preferences.Current.Save();
			RefreshKeys();
		}, 16));
		var back = BackButton();
		back.SizeFlagsHorizontal = Control.SizeFlags.Fill;
		buttons.AddChild(back);
		windowRows.AddChild(buttons);
		return window;
	}

	private void RefreshKeys()
	{
		// Every row is built again from Controls.All, so the list always follows the bindings and
		// the waiting action.
		foreach (Node old in _keyRows.GetChildren())
			old.QueueFree();
		foreach (var (action, label, _) in Controls.All)
		{
			var row = new HBoxContainer();
			var name = Ui.Label(15, label);
			name.CustomMinimumSize = new Vector2(KeyNameWidth, 0);
			name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			name.VerticalAlignment = VerticalAlignment.Center;
			row.AddChild(name);
			// The row waiting for a key shows the prompt and the primary style. The others show
			// their current key.
			string keyText = _waitingFor == action ? "Press a key..." : Controls.NameOf(Current(action));
			string chosen = action;
			var key = Ui.Button(keyText, () =>
			{
				_waitingFor = chosen;
				RefreshKeys();
			}, 15);
			key.ThemeTypeVariation = _waitingFor == action ? "Primary" : "KeyCap";
			key.CustomMinimumSize = new Vector2(140, 0);
			key.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			row.AddChild(key);
			_keyRows.AddChild(row);
		}
		_waitingLabel.Text = _waitingFor == null ? "" : "Press the new key now.";
		_waitingLabel.Visible = _waitingFor != null;
	}

	/// <summary>The key the action is bound to: the player's own, else its default.</summary>
	private static Key Current(string action)
	{
		if (Preferences.Current.Bindings.TryGetValue(action, out Key bound))
			return bound;
		// First throws if the action isn't in Controls.All, so every action passed here must be
		// one of its entries.
		return Controls.All.First(c => c.Item1 == action).Item3;
	}

	/// <summary>A setting's row: its name, a slider and its reading; every change is saved at once.</summary>
	private static HBoxContainer Slider(string label, double min, double max, double step, double value, Action<double> set, Func<double, string> show, string tip = null, bool editable = true)
	{
		var row = new HBoxContainer();
		var name = Ui.Label(15, label);
		name.CustomMinimumSize = new Vector2(NameWidth, 0);
		var reading = Ui.Label(15, show(value));
		reading.ThemeTypeVariation = "Reading";
		reading.CustomMinimumSize = new Vector2(70, 0);
		var slider = new HSlider
		{
			MinValue = min,
			MaxValue = max,
			Step = step,
			Value = value,
			CustomMinimumSize = new Vector2(220, 0),
			FocusMode = Control.FocusModeEnum.None,
			Editable = editable,
		};
		if (tip != null)
		{
			// A label ignores the mouse by default and would never show its tooltip, so the name
			// and reading are set to pass it on.
			name.TooltipText = reading.TooltipText = slider.TooltipText = tip;
			name.MouseFilter = reading.MouseFilter = Control.MouseFilterEnum.Pass;
		}
		if (!editable)
		{
			// Color is a struct, so only this copy is dimmed, not the shared text colour.
			Color faded = Look.Text;
			faded.A = 0.4f;
			name.AddThemeColorOverride("font_color", faded);
			reading.AddThemeColorOverride("font_color", faded);
		}
		slider.ValueChanged += v =>
		{
			set(v);
			reading.Text = show(v);
			// Every move is saved at once, so there is no apply step and nothing is lost on
			// closing.
			Preferences.Current.Save();
		};
		row.AddChild(name);
		row.AddChild(slider);
		row.AddChild(reading);
		return row;
	}

	/// <summary>An on/off setting; every change is saved at once.</summary>
	private static CheckButton Check(string label, bool value, Action<bool> set)
	{
		var check = new CheckButton
		{
			Text = label,
			ButtonPressed = value,
			FocusMode = Control.FocusModeEnum.None,
			CustomMinimumSize = new Vector2(322, 0),
			SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
		};
		check.AddThemeFontSizeOverride("font_size", Look.Px(15f));
		check.Toggled += on =>
		{
			set(on);
			Preferences.Current.Save();
		};
		return check;
	}
}
