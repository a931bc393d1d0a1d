#nullable enable
namespace Brarato.Client;

using System;
using Brarato.Core.World;
using Brarato.Net;
using Godot;

/// <summary>
///     The auger read-out, floating at the left edge.
///     Each stratum the drill held rendered as a little column the depth of its layer,
///     with its material beside it, top first. A real core is drawn upside down, top at
///     the bottom, because that is how a sample comes off the auger; this follows the
///     engraving, which reads natural, and only the lines read deeper downward.
/// </summary>
public partial class SurveyPanel : ThemedLayer
{
    private const double ShowSeconds = 30d;
    /// <summary>Pixels per metre of stratum, small enough for forty metres to fit.</summary>
    private const float PixelsPerMetre = 70f;

    private GameClient? _client;
    private PanelContainer _panel = null!;
    private VBoxContainer _rows = null!;
    private Label _title = null!;
    private Label _footer = null!;
    private double _timeLeft;

    public void Initialize(GameClient client)
    {
        _client = client;
        _client.SurveyCoreReceived += Show;
    }

    public override void _Ready()
    {
        VBoxContainer box = new();
        box.AddThemeConstantOverride("separation", 6);
        _panel = BenchStyle.CardPanel(box);
        _panel.Visible = false;
        // Ignoring the mouse keeps the panel from swallowing clicks meant for the game behind it.
        _panel.MouseFilter = Control.MouseFilterEnum.Ignore;

        _title = Ui.Title("Auger core", 18);
        _rows = new VBoxContainer();
        _rows.AddThemeConstantOverride("separation", 0);
        _footer = Ui.Label(14, "");
        _footer.ThemeTypeVariation = "Faint";

        box.AddChild(_title);
        box.AddChild(new EngravedRule());
        box.AddChild(_rows);
        box.AddChild(_footer);
        AddChild(_panel);
    }

    public override void _Process(double delta)
    {
        if (!_panel.Visible) return;
        _timeLeft -= delta;

        // Measure against the viewport inside the same callback that will paint it,
        // and place the panel at the left edge, centred vertically.
        Vector2 viewport = GetViewport().GetVisibleRect().Size;
        _panel.Position = new Vector2(16f,
            (viewport.Y - _panel.Size.Y) / 2f);
        // Opaque until the last three seconds, then fades linearly: 1.5 s left gives alpha 0.5.
        _panel.Modulate = _panel.Modulate with { A = (float)Math.Clamp(_timeLeft / 3d, 0, 1) };
        // Once hidden, the early return above stops the countdown until the next core arrives.
        _panel.Visible = _timeLeft > 0;
    }

    private void Show(SurveyCoreMessage core)
    {
        // Queued frees happen at the end of the frame, so the old rows are not removed yet while
        // the new ones are added.
        foreach (Node child in _rows.GetChildren()) child.QueueFree();

        foreach ((ushort type, float from, float to) in core.Layers)
        {
            BlockType block = _client!.Blocks[type];
            HBoxContainer row = new();
            row.AddThemeConstantOverride("separation", 10);

            // The stratum itself: a column in the block's colour, as long as it is thick.
            Panel swatch = new()
            {
                CustomMinimumSize = new Vector2(26, Math.Max(14, (to - from) * PixelsPerMetre)),
            };
            swatch.AddThemeStyleboxOverride("panel",
                Look.Flat(new Color(block.Color), Look.Groove, 0, 0, 0, 1));
            Label depth = Ui.Label(15,
                FormattableString.Invariant($"{from:0.0}–{to:0.0} m"));
            depth.ThemeTypeVariation = "Reading";
            depth.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            Label name = Ui.Label(15, block.Name);
            name.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;

            row.AddChild(swatch);
            row.AddChild(depth);
            row.AddChild(name);
            _rows.AddChild(row);
        }

        // The last layer's lower bound is the deepest point reached; with no layers the footer
        // reads 0.0 m.
        float bottom = core.Layers.Count > 0 ? core.Layers[^1].Item3 : 0f;
        _footer.Text = core.StoppedBy.Length > 0
            ? $"Stopped by {core.StoppedBy}."
            : FormattableString.Invariant($"The auger reached its full {bottom:0.0} m.");

        // Let the panel shrink to its real size, then show it; it is placed on the next
        // frame, before it is painted.
        _panel.Modulate = Colors.White;
        // A zero size lets the container shrink to its children's minimum, so a longer previous
        // core does not leave the panel oversized.
        _panel.Size = Vector2.Zero;
        _panel.Visible = true;
        // A new core restarts the full thirty seconds even while an older one is still showing.
        _timeLeft = ShowSeconds;
    }
}
