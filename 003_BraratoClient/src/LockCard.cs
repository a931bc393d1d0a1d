using Brarato.Core.World.Pieces;
using Brarato.Net;
using Godot;
using static Brarato.Client.BenchStyle;

namespace Brarato.Client;

/// <summary>Your lock, open: who it lets in, and the field to put a name in.</summary>
/// <remarks>
/// Small, and off to the side of the crosshair rather than at the middle of the screen, so
/// you can keep building while it is up (as for the bench's panel).
/// </remarks>
public partial class LockCard : ThemedLayer
{
	private const float CardWidth = 340f;

	/// <summary>How far right of the middle the card sits, so the crosshair stays free.</summary>
	private const float FromMiddle = 40f;

	private GameClient _client = null!;
	private PanelContainer _card = null!;
	private VBoxContainer _names = null!;
	private Label _count = null!;
	private LineEdit _field = null!;
	private LockStateMessage? _shown;

	public event System.Action? Opened;

	public void Initialize(GameClient client)
	{
		_client = client;
		client.LockStateArrived += Show;
	}

	/// <summary>Whether the card is up, so the lock keeps the cursor for it.</summary>
	public bool IsOpen => _card.Visible;

	public override void _Ready()
	{
		VBoxContainer v = Column(9);

		HBoxContainer head = Row(6);
		Label title = Label("Lock", 16, Look.BrassBright);
		title.ThemeTypeVariation = "Title";
		head.AddChild(title);
		Label signs = Label("· your lock", 13, Muted);
		signs.AddThemeFontOverride("font", Look.Italic);
		signs.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
		head.AddChild(signs);
		v.AddChild(head);

		v.AddChild(Heading("It lets in"));
		_names = Column(4);
		v.AddChild(_names);
		_count = Label("", 12, Faint);
		v.AddChild(_count);

		HBoxContainer add = Row(6);
		_field = Field("A player's name", 200f);
		_field.MaxLength = 24;
		_field.TextSubmitted += _ => LetIn();
		add.AddChild(_field);
		add.AddChild(Button("Let in", LetIn, primary: true, size: 13));
		v.AddChild(add);

		Label note = Label("You can always open it. Anyone it doesn't let in is told it's locked.", 12, Faint, wrap: true);
		note.CustomMinimumSize = new Vector2(CardWidth - 28f, 0f);
		v.AddChild(note);
		v.AddChild(Label($"{Controls.KeyName("interact")} or Esc: close", 12, Faint));

		_card = CardPanel(v);
		_card.CustomMinimumSize = new Vector2(CardWidth, 0f);
		_card.Visible = false;
		AddChild(_card);
	}

	/// <summary>Closes the card.</summary>
	public void Close()
	{
		_card.Visible = false;
		_field.ReleaseFocus();
	}

	/// <summary>Signs a name into the field and lets them in — for the scripted visit.</summary>
	public void Demo(string name)
	{
		_field.Text = name;
		LetIn();
	}

	/// <summary>Keeps the card right of the middle, and closes it when you walk away.</summary>
	public override void _Process(double delta)
	{
		LockStateMessage? shown = _shown;
		if (!_card.Visible || shown is null)
		{
			return;
		}

		// Middle of the lock's space, halved; a space of (2, 0, 4) gives (1.25, 0.25, 2.25). The
		// card closes once the eye is more than 5 from it.
		System.Numerics.Vector3 at = new System.Numerics.Vector3(shown.Space.X + 0.5f, shown.Space.Y + 0.5f, shown.Space.Z + 0.5f) * 0.5f;
		if (System.Numerics.Vector3.Distance(_client.LocalBody.EyePosition, at) > 5f)
		{
			Close();
			return;
		}

		// To the right of the middle of the screen, so the crosshair is free while
		// it is up. Clamped into it, because the vertical card reaches further.
		Vector2 screen = GetViewport().GetVisibleRect().Size;
		// Right of the middle by FromMiddle, but never past 16 from the right edge; a 1280-wide
		// screen with a 340 card gives min(680, 924) = 680.
		float x = System.Math.Min(screen.X / 2f + FromMiddle, screen.X - _card.Size.X - 16f);
		// Centred vertically, but never above 16 from the top.
		float y = System.Math.Max(16f, (screen.Y - _card.Size.Y) / 2f);
		_card.Position = new Vector2(x, y);
	}

	private void Show(LockStateMessage state)
	{
		// Read before the card is made visible, so a state that arrives while it is up refreshes
		// the list without clearing the field or raising Opened.
		bool opened = !_card.Visible;
		_shown = state;

		// QueueFree removes the old rows at the end of the frame, not at once.
		foreach (Node child in _names.GetChildren())
		{
			child.QueueFree();
		}

		if (state.Names.Count == 0)
		{
			_names.AddChild(Label("Only you.", 13, Muted));
		}

		foreach (string name in state.Names)
		{
			HBoxContainer row = Row(8);
			Label label = Label(name, 14);
			label.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
			row.AddChild(label);
			row.AddChild(Button("Remove", () => Send(LockCommand.Remove, name), size: 13));
			_names.AddChild(row);
		}

		// The cap is on who it lets in; an owner's own name is not among them.
		_count.Text = System.FormattableString.Invariant($"{state.Names.Count} of {16} besides you");

		_card.Visible = true;
		// Shrinks the card to its new rows, so the Size used for placement in _Process is current.
		_card.ResetSize();

		if (opened)
		{
			_field.Text = "";
			Opened?.Invoke();
		}
	}

	private void LetIn()
	{
		// Nothing is sent before a state has been shown, since Send reads _shown, or for a blank
		// name. The field is cleared only when a name is sent.
		if (_shown is not null && _field.Text.Trim() is { Length: > 0 } name)
		{
			Send(LockCommand.Add, name);
			_field.Text = "";
		}
	}

	private void Send(LockCommand command, string name)
	{
		_client.LockAction(_shown!.Space, (PieceSlot)(int)_shown.Slot, command, name);
	}
}
