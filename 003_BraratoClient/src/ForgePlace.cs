/*
 * Shows one forge place as a heat-coloured bar with a name and a reading, and passes mouse actions
 * to callbacks its owner sets. Show refreshes the bar, labels and tooltip from a SmithyPieceView,
 * treating place 3 as the warm plate. Dragging an occupied place yields a "bench|" string naming
 * it. Hover highlighting and drops both ask Accepts, so only payloads it approves light the panel
 * or land on it. _Process picks one of four style boxes each frame and swaps it only when the
 * choice changes.
 */
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// One place in the forge's fire, or the warm plate at its edge. It shows the piece
/// lying there and accepts metal dropped on it. A click takes the piece to the anvil,
/// and dragging the piece takes it out.
/// </summary>
public partial class ForgePlace : PanelContainer
{
    private readonly GameClient _client;
    private readonly PieceBar _bar = new() { CustomMinimumSize = new Vector2(50, 18), SizeFlagsVertical = SizeFlags.ExpandFill };
    private readonly Label _name = BenchStyle.Label("", 12, BenchStyle.Text);
    private readonly Label _reading = BenchStyle.Label("", 11, BenchStyle.Muted);

    public SmithyPieceView Piece { get; private set; } = SmithyPieceView.None;

    public ForgePlace(GameClient client, int place)
    {
        _client = client;
        Place = place;
        MouseFilter = MouseFilterEnum.Stop;
        var row = BenchStyle.Row(8);
        row.MouseFilter = MouseFilterEnum.Ignore;
        // Place 3 is the warm plate; PieceBar then draws a strip under the bar and shortens the
        // bar to make room.
        _bar.Plate = place == 3;
        row.AddChild(_bar);
        var words = BenchStyle.Column(0);
        words.MouseFilter = MouseFilterEnum.Ignore;
        words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        foreach (var label in new[] { _name, _reading })
        {
            label.ClipText = true;
            label.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            words.AddChild(label);
        }
        row.AddChild(words);
        AddChild(row);
        // _shownEmpty starts null, so this first call always sets the name colour and cursor.
        Show(SmithyPieceView.None);
    }

    public int Place { get; }

    public bool Inviting { get; set; }

    public System.Func<string, bool>? Accepts { get; set; }

    public System.Action<string, Vector2>? Dropped { get; set; }

    public System.Action? Clicked { get; set; }

    public System.Action? RightClicked { get; set; }

    public void Show(SmithyPieceView piece)
    {
        Piece = piece;
        var booth = Place == 3;
        if (piece.Empty)
        {
            _bar.Colour = null;
            _name.Text = booth ? "Warm plate" : "Empty";
            _reading.Text = booth ? "nothing on it" : "drop metal here";
            TooltipText = booth ? "The warm plate, at the forge's edge: a piece from the anvil warms on it" : "A place in the fire: drop a bar of metal or a metal part here";
        }
        else
        {
            // Falls back to the raw item id when the client's item table has no entry for it.
            var name = _client.Items.Contains(piece.Item) ? _client.Items[piece.Item].Name : piece.Item;
            // Invariant formatting keeps a comma as the thousands separator in any locale, and
            // "#,0" rounds, so 1234.6 °C reads "1,235 °C".
            var reading = System.FormattableString.Invariant($"{BenchStyle.Kg(piece.Kg)} · {MetalGlow.Words(_client, piece)} · {piece.TemperatureC:#,0} °C");
            _bar.Colour = MetalGlow.Colour(piece.TemperatureC, MetalGlow.Surface(_client, piece.Item, piece.PeakC));
            _name.Text = name;
            _reading.Text = reading;
            TooltipText = $"{name}\n{reading}\nClick to take it to the anvil; drag it to You carry to take it out";
        }
        // The assignment inside the comparison stores the new emptiness while testing it against
        // the old, so colour and cursor are reset only when emptiness flips.
        if (_shownEmpty != (_shownEmpty = piece.Empty))
        {
            _name.AddThemeColorOverride("font_color", _shownEmpty == true ? BenchStyle.Muted : BenchStyle.Text);
            MouseDefaultCursorShape = _shownEmpty == true ? CursorShape.Arrow : CursorShape.PointingHand;
        }
    }

    public override Variant _GetDragData(Vector2 atPosition)
    {
        // A default (Nil) Variant starts no drag, so an empty place can't be dragged.
        if (Piece.Empty) return default;
        // Marks that this press turned into a drag, so the following release is not taken as a
        // click.
        _dragged = true;
        var preview = new ItemIcon { Size = new Vector2(40, 40) };
        preview.Show(_client, Piece.Item);
        SetDragPreview(preview);
        return "bench|" + Brarato.Core.Stations.Smithy.PlaceName(Place);
    }

    /// <summary>
    /// Non-string payloads are refused, and with no Accepts set nothing can be dropped here.
    /// </summary>
    public override bool _CanDropData(Vector2 atPosition, Variant data) =>
        data.VariantType == Variant.Type.String && (Accepts?.Invoke(data.AsString()) ?? false);

    public override void _DropData(Vector2 atPosition, Variant data) =>
        Dropped?.Invoke(data.AsString(), GetGlobalMousePosition());

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is not InputEventMouseButton mouse) return;
        if (mouse.ButtonIndex == MouseButton.Left)
        {
            if (mouse.Pressed)
            {
                _dragged = false;
                AcceptEvent();
                return;
            }
            // Mouse position is local, so a release outside the panel's own rect cancels the
            // click.
            if (!_dragged && new Rect2(Vector2.Zero, Size).HasPoint(mouse.Position)) Clicked?.Invoke();
            _dragged = false;
            AcceptEvent();
            return;
        }
        // Only right-button presses act; right releases and other buttons go unaccepted and pass
        // on.
        if (mouse.ButtonIndex != MouseButton.Right || !mouse.Pressed) return;
        RightClicked?.Invoke();
        AcceptEvent();
    }

    public override void _Process(double delta)
    {
        var viewport = GetViewport();
        // Uses the same test as _CanDropData, so the panel lights exactly where a drop would be
        // accepted.
        var lit = viewport.GuiIsDragging() && GetGlobalRect().HasPoint(GetGlobalMousePosition())
                  && viewport.GuiGetDragData().VariantType == Variant.Type.String
                  && (Accepts?.Invoke(viewport.GuiGetDragData().AsString()) ?? false);
        // Priority: a valid drop hover, then an occupied place, then an inviting one, then plain
        // empty.
        var box = lit ? _lit : !Piece.Empty ? _plain : Inviting ? _inviting : _empty;
        // Comparing references avoids re-adding the same override every frame.
        if (!ReferenceEquals(box, _shown)) AddThemeStyleboxOverride("panel", _shown = box);
    }

    private readonly StyleBoxFlat _plain = BenchStyle.Box(BenchStyle.Slot, BenchStyle.ControlBorder);
    private readonly StyleBoxFlat _empty = BenchStyle.Box(Colors.Transparent, BenchStyle.Border);
    private readonly StyleBoxFlat _inviting = BenchStyle.Box(new Color(0, 0, 0, 0), BenchStyle.Accent);
    private readonly StyleBoxFlat _lit = BenchStyle.Box(BenchStyle.AccentDim, BenchStyle.Accent, 5, 6, 3, 2);
    private StyleBoxFlat? _shown;
    private bool? _shownEmpty;
    private bool _dragged;
}
