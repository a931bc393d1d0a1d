/*
 * Builds a dimmed full-screen overlay that lists bound input actions in columns, grouped under
 * translated headers, and closes from its button or the Escape key. Toggle keeps at most one card
 * under a parent by looking it up by node name. _Ready lays out the built-in groups followed by
 * the groups from ExtBindings, skipping actions the InputMap does not define, and _UnhandledInput
 * frees the card on Escape.
 */
using System.Linq;
using Godot;

using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;

namespace Brarato.Game.Client.Tutorial;

/// <summary>
/// Reference card listing the active key bindings by group, showing whatever
/// keys the actions are currently bound to.
/// </summary>
public partial class ControlsCard : Control
{
    /// <summary>
    /// Returns the new card, or null when an existing card was found and queued for removal; the
    /// fixed node name set here is what lets the next call find it.
    /// </summary>
    public static ControlsCard? Toggle(Node parent)
    {
        var existing = parent.GetNodeOrNull<ControlsCard>("ControlsCard");
        if (existing != null) { existing.QueueFree(); return null; }
        var card = new ControlsCard { Name = "ControlsCard" };
        parent.AddChild(card);
        return card;
    }

    /// <summary>
    /// Headers are used directly as translation keys, while action names become keys with an "act."
    /// prefix and must also match InputMap action names to be shown.
    /// </summary>
    static readonly (string Header, string[] Actions)[] Groups =
    {
        ("grp.flight", new[]
        {
            "thrust_forward", "thrust_back", "strafe_left", "strafe_right", "strafe_up", "strafe_down",
            "boost", "free_look", "toggle_ship_mode", "roll_left", "roll_right", "toggle_flight_mode",
            "toggle_rotation_assist", "brake", "fine_aim",
        }),
        ("grp.combat", new[]
        {
            "fire_primary", "fire_secondary", "gun_zoom", "target_next",
            "weapon_group_1", "weapon_group_2", "weapon_group_3",
            "fire_mode", "camera_view", "countermeasures", "countermeasure_noise",
            "sensor_ping", "toggle_contacts",
        }),
        ("grp.crew", new[] { "interact", "leave_seat", "tractor", "loot", "extract" }),
        ("grp.ui", new[] { "map", "toggle_hologram", "pause_menu" }),
    };

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stop keeps clicks from reaching controls beneath the overlay; the dim layer and
        // centering container ignore the mouse so the panel still receives input.
        MouseFilter = MouseFilterEnum.Stop;

        var dim = new ColorRect { Color = new Color(0f, 0f, 0f, 0.55f), MouseFilter = MouseFilterEnum.Ignore };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);

        var v = UiTheme.VBox(8);
        var panel = (FramePanel)UiTheme.PanelBox(v);
        panel.Header = TutorialText.T("controls.title");
        panel.Tag    = TutorialText.T("controls.tag");
        panel.CustomMinimumSize = new Vector2(980, 0);
        center.AddChild(panel);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 28);
        v.AddChild(row);
        var col = UiTheme.VBox(4);
        row.AddChild(col);
        // n approximates the rows used in the current column and drives the column break below.
        int n = 0;

        ExtBindings.Load();
        foreach (var (header, actions) in Groups.Concat(ExtBindings.Groups))
        {
            // The break is checked only before a group, so a single group is never split. For
            // example, a fully bound flight group gives n = 15 + 2 = 17, so combat starts a second
            // column.
            if (n > 13) { col = UiTheme.VBox(4); row.AddChild(col); n = 0; }
            col.AddChild(UiTheme.SectionHeader(TutorialText.T(header)));
            foreach (var a in actions.Where(x => InputMap.HasAction(x)))
            {
                var line = UiTheme.HBox(10);
                // The key label has a fixed 110 px width and right alignment so that the action
                // names line up in each column.
                var key = UiTheme.Data(GameSettings.EventText(a), 13, UiTheme.Cyan);
                key.CustomMinimumSize = new Vector2(110, 0);
                key.HorizontalAlignment = HorizontalAlignment.Right;
                line.AddChild(key);
                line.AddChild(UiTheme.Label(TutorialText.T("act." + a), 14));
                col.AddChild(line);
                n++;
            }
            // Each group costs two rows beyond its shown actions, which counts its header toward
            // the column limit.
            n += 2;
        }
        var close = UiTheme.SmallButton(TutorialText.T("controls.close") + "  [Esc]", QueueFree);
        close.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        v.AddChild(close);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only a fresh Escape press counts, not key repeats, and marking it handled keeps other
        // unhandled-input handlers from acting on the same press.
        if (e is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.Escape)
        { QueueFree(); GetViewport().SetInputAsHandled(); }
    }
}
