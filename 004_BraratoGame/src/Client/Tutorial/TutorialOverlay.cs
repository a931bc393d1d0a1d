/*
 * Runs a stepped tour over a parent control. Start replaces any earlier overlay, clamps the start
 * step and records in prefs that the tour was seen. _Ready builds the card; Show fills its text,
 * runs the step's Prepare on the hangar and defers Place until after layout. Place finds the
 * step's target by node name, works out the padded spotlight in local coordinates, positions the
 * card and queues a redraw, which _Draw uses to dim everything but the spotlight. Size changes
 * re-run Place, and Next, Back and Skip, also bound to keys, change step or close.
 */
using Godot;
using Brarato.Game.Client.Hangar;
using Brarato.Game.Client.UI;

namespace Brarato.Game.Client.Tutorial;

/// <summary>Drives the tour: dims the screen except for a cut-out around the element being explained, with a card
/// showing the step and Back/Next buttons. Each step may switch the visible hangar tab.</summary>
public partial class TutorialOverlay : Control
{
    /// <summary>
    /// Prepare and Target run only when the parent is a HangarScreen. If Target is null or returns
    /// a control that is missing or hidden, there is no spotlight: the whole screen is dimmed and
    /// the card is centred.
    /// </summary>
    private sealed record Step(string Key, System.Action<HangarScreen>? Prepare, System.Func<HangarScreen, Control?>? Target);

    /// <summary>
    /// Array order is tour order, and Key picks the text entries Key + ".title" and Key + ".body".
    /// </summary>
    private static readonly Step[] Steps =
    {
        new("s1", h => h.ShowTab<ShipsTab>(), h => Find(h.Tab<ShipsTab>(), "ShipCard")),
        new("s2", h => h.ShowTab<BuilderTab>(), h => Find(h.Tab<BuilderTab>(), "Toolbar")),
        new("s3", h => h.ShowTab<ShipsTab>(), h => Find(h.Tab<ShipsTab>(), "ActionDock")),
        new("s4", h => h.ShowTab<PartyTab>(), h => Find(h.Tab<PartyTab>(), "Drawer")),
        new("s5", h => h.ShowTab<ShipsTab>(), null),
        new("s6", null, null),
        new("s7", null, null),
        new("s8", null, null),
        new("s9", h => h.ShowTab<CraftingTab>(), h => Find(h, "TopNav")),
    };

    /// <summary>
    /// Searches all descendants by node name with owned set to false, so nodes added at runtime are
    /// found; anything missing or not a Control gives null.
    /// </summary>
    private static Control? Find(Node root, string name) => root.FindChild(name, true, false) as Control;

    /// <summary>Adds the overlay to <paramref name="parent"/> and starts at <paramref name="step"/>.</summary>
    public static TutorialOverlay Start(Control parent, int step = 0)
    {
        // Removes an overlay from an earlier Start so tours don't stack.
        parent.GetNodeOrNull<TutorialOverlay>("Tutorial")?.QueueFree();
        // Out-of-range steps are clamped: with 9 steps, 12 becomes 8 and -1 becomes 0.
        var t = new TutorialOverlay { Name = "Tutorial", _hangar = parent as HangarScreen, Index = Mathf.Clamp(step, 0, Steps.Length - 1) };
        parent.AddChild(t);
        // Set on start rather than on finish, so a skipped tour still counts as seen.
        UiPrefs.Set("tutorial_seen", true);
        return t;
    }

    public int Index { get; private set; }
    public int Count => Steps.Length;
    public bool Finished { get; private set; }
    private HangarScreen? _hangar;
    private Rect2? _hole;            // spotlight rect in local coordinates, padded by 8 px
    private PanelContainer _card = null!;
    private Label _title = null!, _body = null!, _step = null!;
    private Button _next = null!, _back = null!;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Blocks mouse input to the hangar beneath, including inside the spotlight.
        MouseFilter = MouseFilterEnum.Stop;
        var v = UiTheme.VBox(8);
        _step = UiTheme.Data(string.Empty, 12, UiTheme.Cyan);
        _title = UiTheme.Header(string.Empty);
        _body = UiTheme.Label(string.Empty, 14);
        _body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _body.CustomMinimumSize = new Vector2(440, 0);
        var buttons = UiTheme.HBox(8);
        buttons.AddChild(UiTheme.SmallButton(TutorialText.T("nav.skip"), Skip));
        buttons.AddChild(_back = UiTheme.SmallButton(TutorialText.T("nav.back"), Back));
        buttons.AddChild(_next = UiTheme.SmallButton(TutorialText.T("nav.next"), Next));
        foreach (var c in new Control[] { _step, _title, _body, buttons }) v.AddChild(c);
        AddChild(_card = UiTheme.PanelBox(v));
        // Start sets Index before AddChild, so the first page shown is the requested step.
        Show(Index);
    }

    private void Show(int i)
    {
        Index = i;
        var s = Steps[i];
        if (_hangar != null) s.Prepare?.Invoke(_hangar);
        // For i = 0 of 9 steps, the format gets 1 and 9.
        _step.Text = string.Format(TutorialText.T("nav.step"), i + 1, Steps.Length);
        _title.Text = TutorialText.T(s.Key + ".title");
        _body.Text = TutorialText.T(s.Key + ".body");
        _back.Disabled = i == 0;
        _next.Text = i == Steps.Length - 1 ? TutorialText.T("nav.done") : TutorialText.T("nav.next");
        _hole = null;
        // Deferred so a tab switched by Prepare has been laid out before the target's position and
        // size are read. Clearing the hole first means any redraw in between dims the full screen.
        Callable.From(() => Place(s)).CallDeferred(); // after layout
    }

    private void Place(Step s)
    {
        // The deferred call may arrive after the overlay has left the tree.
        if (!IsInsideTree() || _card == null) return;
        var target = _hangar != null ? s.Target?.Invoke(_hangar) : null;
        var inv = GetGlobalTransform().AffineInverse();
        // The target's size is scaled by its global scale over the overlay's, then grown 8 px on
        // each side, so a 100x40 target at equal scale gives a 116x56 hole.
        _hole = target != null && target.IsVisibleInTree()
            ? new Rect2(inv * target.GlobalPosition, target.Size * target.GetGlobalTransform().Scale / GetGlobalTransform().Scale).Grow(8f)
            : null;
        // card: to the side/below/above of the spotlight, clamped inside the screen
        var cm = _card.GetCombinedMinimumSize();
        _card.Size = cm;
        var pos = (Size - cm) / 2f;
        if (_hole is Rect2 hole)
        {
            // Tries below, above, left, then right, each with a 16 px gap. Right is used without a
            // fit check and relies on the clamp below.
            if (hole.End.Y + 16f + cm.Y < Size.Y) pos = new Vector2(hole.GetCenter().X - cm.X / 2f, hole.End.Y + 16f);
            else if (hole.Position.Y - 16f - cm.Y > 0f) pos = new Vector2(hole.GetCenter().X - cm.X / 2f, hole.Position.Y - 16f - cm.Y);
            else if (hole.Position.X - 16f - cm.X > 0f) pos = new Vector2(hole.Position.X - 16f - cm.X, hole.GetCenter().Y - cm.Y / 2f);
            else pos = new Vector2(hole.End.X + 16f, hole.GetCenter().Y - cm.Y / 2f);
        }
        // Max keeps the clamp range valid when the card is bigger than the screen minus 32 px; the
        // card then sits at 16.
        _card.Position = new Vector2(Mathf.Clamp(pos.X, 16f, Mathf.Max(16f, Size.X - cm.X - 16f)), Mathf.Clamp(pos.Y, 16f, Mathf.Max(16f, Size.Y - cm.Y - 16f)));
        QueueRedraw();
    }

    public override void _Draw()
    {
        var dim = new Color(0.01f, 0.02f, 0.04f, 0.72f);
        if (_hole is not Rect2 h) { DrawRect(new Rect2(Vector2.Zero, Size), dim); return; }
        // The four bands around the hole leave it undimmed.
        DrawRect(new Rect2(0, 0, Size.X, h.Position.Y), dim);                  // top
        DrawRect(new Rect2(0, h.End.Y, Size.X, Size.Y - h.End.Y), dim);        // bottom
        DrawRect(new Rect2(0, h.Position.Y, h.Position.X, h.Size.Y), dim);     // left
        DrawRect(new Rect2(h.End.X, h.Position.Y, Size.X - h.End.X, h.Size.Y), dim); // right
        DrawRect(h, UiTheme.Cyan with { A = 0.5f }, false, 1.5f);              // thin frame
        // Corner brackets: at each corner, two 18 px strokes run along the edges into the
        // rectangle.
        foreach (var (c, a, b) in new[] { (h.Position, Vector2.Right, Vector2.Down), (new Vector2(h.End.X, h.Position.Y), Vector2.Left, Vector2.Down),
                                          (new Vector2(h.Position.X, h.End.Y), Vector2.Right, Vector2.Up), (h.End, Vector2.Left, Vector2.Up) })
        { DrawLine(c, c + a * 18f, UiTheme.Cyan, 3f); DrawLine(c, c + b * 18f, UiTheme.Cyan, 3f); }
    }

    public override void _Process(double delta)
    {
        var parent = GetParentControl();
        if (parent == null) return;
        // Tracks the parent's size every frame and re-places the spotlight and card so they don't
        // go stale.
        if (Size != parent.Size)
        {
            Position = Vector2.Zero;
            Size = parent.Size;
            Place(Steps[Index]);
        }
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized && IsInsideTree()) Place(Steps[Index]);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only fresh presses count; key-repeat echoes are ignored.
        if (e is not InputEventKey { Pressed: true, Echo: false } k) return;
        switch (k.Keycode)
        {
            case Key.Escape: Skip(); break;
            case Key.Right or Key.Enter: Next(); break;
            case Key.Left: Back(); break;
            // Other keys return before being marked handled, so they still reach other nodes.
            default: return;
        }
        GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// On the last step Next closes the tour, matching the "done" label set in Show.
    /// </summary>
    public void Next() { if (Index >= Steps.Length - 1) Close(); else Show(Index + 1); }
    public void Back() => Show(Mathf.Max(0, Index - 1));
    public void Skip() => Close();

    private void Close()
    {
        Finished = true;
        // Every close, whether by skip or done, leaves the hangar on the ships tab.
        if (_hangar != null) _hangar.ShowTab<ShipsTab>();
        QueueFree();
    }
}
