using Godot;

namespace Brarato.Game.Client.UI;

/// <summary>
/// Session-wide display setup: applies the language, the unified theme and the user's display options at
/// startup. Nodes added later (environment / particles / camera) get the shared display settings too,
/// deferred one frame so their own properties are assigned first.
/// </summary>
public partial class DisplayBoot : Node
{
    public override void _Ready()
    {
        Loc.Init();
        GetTree().Root.Theme = UiTheme.Theme;          // every Control window inherits it
        ExtBindings.Load();
        // Settings must be loaded before either Apply call reads them.
        DisplaySettings.Load();
        DisplaySettings.ApplyWindow();
        DisplaySettings.ApplyRendering(GetTree().Root);
        // The handler stays subscribed for the session and fires for every node added from now on.
        GetTree().NodeAdded += n =>
        {
            if (n is WorldEnvironment or GpuParticles3D or GpuParticles2D or Camera3D)
                Callable.From(() =>
                {
                    // The node may already be freed by the time the deferred call runs.
                    if (GodotObject.IsInstanceValid(n))
                        DisplaySettings.ApplyTo(n);
                }).CallDeferred();
        };
        GamePrefs.ApplyAudioDevice();
        GamePrefs.ApplyScreenEffects();
        GamePrefs.ApplyInteriorLighting();
    }

    // Mutes the Master bus while another application has focus, if the user enabled it and display
    // settings are not restricted; unmutes on focus in.
    public override void _Notification(int what)
    {
        if (what is (int)NotificationApplicationFocusIn or (int)NotificationApplicationFocusOut)
        {
            // Focus-in always unmutes, regardless of the current preference.
            bool mute = what == NotificationApplicationFocusOut
                        && GamePrefs.MuteUnfocused && !DisplaySettings.Restricted;
            int bus = AudioServer.GetBusIndex("Master");
            // GetBusIndex returns -1 when no bus has that name, so the mute is skipped.
            if (bus >= 0) AudioServer.SetBusMute(bus, mute);
        }
    }
}
