using System;
using System.Linq;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The pan in its cross-section: what it carries, the same drawn as it goes from
/// pan to pan, and how much the walking has washed away. It out-shows itself once
/// when there is nothing left but what survived.
/// </summary>
public partial class PanView : ThemedLayer
{
    const float CardSize = 260f;
    const float Edge = 24f;
    const float BottomClear = 124f;
    /// <summary>
    /// How long the card stays once fully washed out. It fades out over the last second of this.
    /// </summary>
    const double ShowWashedSeconds = 4;

    GameClient _client = null!;
    PlayerController _player = null!;
    PanelContainer _card = null!;
    Label _what = null!;
    PanDrawing _drawing = null!;
    ProgressBar _bar = null!;
    Label _away = null!;
    Label _left = null!;
    Label _hint = null!;

    /// <summary>
    /// Seconds spent fully washed out; set back to 0 on any frame that is not.
    /// </summary>
    double _washedFor;
    /// <summary>
    /// Washed as of the last change, 0 while the pan is empty, so a fresh load is compared from
    /// zero.
    /// </summary>
    float _lastWashed;

    /// <summary>Arranges the panel's start-up.</summary>
    public void Initialize(GameClient client, PlayerController player)
    {
        _client = client;
        _player = player;
        // _Ready builds the drawing from _client, so this must run before the node enters the
        // tree.
        client.PanChanged += Changed;
    }

    /// <inheritdoc />
    public override void _Ready()
    {
        var layout = BenchStyle.Column(6);
        layout.MouseFilter = Control.MouseFilterEnum.Ignore;
        var heading = BenchStyle.Label("Pan", 15, Look.BrassBright);
        heading.ThemeTypeVariation = "Title";
        layout.AddChild(heading);

        _what = BenchStyle.Label("", 13, BenchStyle.Text);
        _what.ClipText = true;
        _what.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        layout.AddChild(_what);

        _drawing = new PanDrawing(_client) { CustomMinimumSize = new Vector2(0, 110) };
        var edge = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        edge.AddThemeStyleboxOverride("panel", Look.Flat(Look.Board, Look.BrassDeep, 3, 1, 1, 1));
        edge.AddChild(_drawing);
        layout.AddChild(edge);

        _bar = BenchStyle.Bar();
        layout.AddChild(_bar);
        var (absentRow, away) = BenchStyle.Reading("Washed away");
        var (leftRow, left) = BenchStyle.Reading("Left in the pan");
        (_away, _left) = (away, left);
        layout.AddChild(absentRow);
        layout.AddChild(leftRow);

        _hint = BenchStyle.Label("", 12, BenchStyle.Faint, italic: true);
        _hint.CustomMinimumSize = new Vector2(236, 0);
        layout.AddChild(_hint);

        _card = BenchStyle.CardPanel(layout);
        _card.CustomMinimumSize = new Vector2(CardSize, CardSize);
        _card.MouseFilter = Control.MouseFilterEnum.Ignore;
        _card.Visible = false;
        AddChild(_card);
    }

    /// <inheritdoc />
    public override void _Process(double delta)
    {
        var state = _client.PanState;
        // It leaves once the bar has run out, and comes back if a stray swirl
        // there-and-back puts a little more in it - while there is still time to
        // show what was there.
        bool washedOut = !state.IsEmpty && state.Washed >= 1f;
        _washedFor = washedOut ? _washedFor + delta : 0;
        _card.Visible = !state.IsEmpty && _washedFor < ShowWashedSeconds;
        if (!_card.Visible) return;

        // An item the table does not know shows its raw id.
        string what = _client.Items.Contains(state.Item) ? _client.Items[state.Item].Name : state.Item;
        _what.Text = what + ", " + BenchStyle.Kg(state.Kg);
        _drawing.Pan = state;
        _drawing.PanItem = PanCarried() ?? "";
        _drawing.InWater = _client.LocalBody.InWater;
        _bar.Value = state.Washed;
        _away.Text = state.WashedAwayKg > 0f ? BenchStyle.Kg(state.WashedAwayKg) : "—";
        _left.Text = BenchStyle.Kg(state.Kg);

        string hint = washedOut
            ? "What's left is in your pack."
            : _player.SelectedItem is { } item && _client.Items.Contains(item)
                && _client.Items[item].Vessel is { Pans: true }
                    ? (_client.LocalBody.InWater
                        ? "Hold right-click to swirl it."
                        : "Stand in water to swirl it.")
                    : "Take the pan in hand to swirl it.";
        if (hint != _hint.Text)
        {
            _hint.Text = hint;
            // Done only when the hint changes, so the card shrinks back to fit the new text
            // instead of being resized every frame.
            _card.ResetSize();
        }

        var screen = GetViewport().GetVisibleRect().Size;
        // Placed after any resize so the new size is used: 24 px in from the right, 124 px up from
        // the bottom.
        _card.Position = screen - _card.Size - new Vector2(Edge, BottomClear);
        // Alpha is 4 − _washedFor clamped to 0..1: fully shown until 3 s, half at 3.5 s, gone at 4
        // s.
        _card.Modulate = _card.Modulate with { A = (float)Math.Clamp(ShowWashedSeconds - _washedFor, 0, 1) };
    }

    void Changed()
    {
        // A swirl ended: what is in it now can be handed over, and a change in how
        // much was washed away is what the pan just did - worth showing itself for.
        var state = _client.PanState;
        // Emptying the pan, or a drop in Washed, restarts the time shown; only a rise plays the
        // swirl in the drawing.
        if (state.IsEmpty || state.Washed < _lastWashed)
            _washedFor = 0;
        else if (state.Washed > _lastWashed)
            _drawing.Swirled();
        _lastWashed = state.IsEmpty ? 0 : state.Washed;
    }

    /// <summary>The pan the pack carries, when there is one sifting.</summary>
    string? PanCarried() => _client.Inventory
        .Where(entry =>
        {
            var type = _client.Items.Contains(entry.Item) ? _client.Items[entry.Item] : null;
            // A pan counts only when the entry holds a whole unit; the 0.001 allows for float
            // rounding. The first such entry is used.
            return type?.Vessel is { Pans: true } && entry.Kg >= type.UnitKg - 0.001;
        })
        .Select(entry => entry.Item)
        .FirstOrDefault();
}
