using System;
using System.Linq;
using Godot;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using Brarato.Net;

namespace Brarato.Client;

/// <summary>Write on a sign. Three lines; the writing is passed
/// through <see cref="Signs.Clean"/> before it is sent.</summary>
public partial class SignCard : ThemedLayer
{
    private const float CardWidth = 360F;
    private const float FromMiddle = 40F;

    private readonly LineEdit[] _lines = new LineEdit[3];
    private PanelContainer? _card;

    private GameClient? _client;
    private BlockPos _space;
    private PieceSlot _slot;

    public void Initialize(GameClient client) => _client = client;

    /// <summary>
    /// Valid only after _Ready has built the card.
    /// </summary>
    public bool IsOpen => _card!.Visible;

    public override void _Ready()
    {
        var box = BenchStyle.Column(8);
        var title = BenchStyle.Label("Sign", 16, Look.BrassBright);
        title.ThemeTypeVariation = "Title";
        box.AddChild(title);
        box.AddChild(BenchStyle.Heading("Words on the board"));

        for (var i = 0; i < _lines.Length; i++)
        {
            var line = BenchStyle.Field(i == 0 ? "What it says" : "", CardWidth - 28);
            line.MaxLength = 32;
            line.TextSubmitted += _ => Write();   // Enter writes from any line
            _lines[i] = line;
            box.AddChild(line);
        }

        var row = BenchStyle.Row(6);
        row.AddChild(BenchStyle.Button("Write", Write));
        // The empty string goes straight to Send without Clean.
        row.AddChild(BenchStyle.Button("Rub out", () => Send("")));
        box.AddChild(row);
        box.AddChild(BenchStyle.Label("Enter: write   Esc: close", 12, BenchStyle.Faint));

        _card = BenchStyle.CardPanel(box);
        _card.CustomMinimumSize = new Vector2(CardWidth, 0);
        _card.Visible = false;
        AddChild(_card);
    }

    /// <summary>Open on a sign, showing what it already says. The
    /// board is read from our own copy, not from the message that
    /// opened this card, so the lines a card opens on are the words it
    /// keeps rather than what was asked.</summary>
    public void Open(BlockPos space, PieceSlot slot)
    {
        _space = space;
        _slot = slot;
        // Keyed by position and slot as a byte; with no saved entry every line opens blank, and
        // saved words past the third line are dropped.
        string[] words = _client!.Signs.TryGetValue((space, (byte)slot), out var said)
            ? said.Words.Split('\n') : Array.Empty<string>();
        for (var i = 0; i < _lines.Length; i++)
            _lines[i].Text = i < words.Length ? words[i] : "";

        _card!.Visible = true;
        _card.ResetSize();
        _lines[0].GrabFocus();
    }

    public void Close()
    {
        _card!.Visible = false;
        foreach (var line in _lines) line.ReleaseFocus();
    }

    /// <summary>The card's own hook: set the lines and write them.</summary>
    public void Demo(params string[] lines)
    {
        for (var i = 0; i < _lines.Length; i++)
            _lines[i].Text = i < lines.Length ? lines[i] : "";
        Write();
    }

    public override void _Process(double delta)
    {
        if (!_card!.Visible) return;
        var at = new System.Numerics.Vector3(_space.X + 0.5F, _space.Y + 0.5F, _space.Z + 0.5F) * 0.5F;
        var joined = _client!.World.PiecesAt(_space)?.At(_slot) is not null;
        // Checked every frame, so the card closes as soon as the piece is gone or the eye is more
        // than 5 from the point.
        if (!joined || System.Numerics.Vector3.Distance(_client.LocalBody.EyePosition, at) > 5F) { Close(); return; }

        var screen = GetViewport().GetVisibleRect().Size;
        // Sits FromMiddle right of centre but keeps 16 from the right edge and top. On a 1280x720
        // screen with a 360x200 card: x = min(680, 904) = 680, y = max(16, 260) = 260.
        _card.Position = new Vector2(
            Math.Min(screen.X / 2 + FromMiddle, screen.X - _card.Size.X - 16),
            Math.Max(16, (screen.Y - _card.Size.Y) / 2));
    }

    private void Write()
    {
        Send(Signs.Clean(string.Join('\n', _lines.Select(l => l.Text))));
    }

    private void Send(string words)
    {
        _client!.WriteSign(_space, _slot, words);
        // Closes at once without waiting for the server.
        Close();
    }
}
