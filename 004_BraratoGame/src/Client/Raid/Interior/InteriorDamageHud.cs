namespace Brarato.Game.Client.Raid.Interior;

using Brarato.Core.Interior;
using Brarato.Game.Client.UI;
using Brarato.Game.Server;
using Godot;

/// <summary>
/// World-space damage readouts: a marker where the magnet can latch, the local
/// player's air when the cabin no longer provides it, and the action the magnet
/// offers right now with its progress bar.
/// </summary>
public partial class InteriorDamageHud : Control
{
    public required InteriorDamageView View;

    /// <summary>
    /// Client state changes without notification, so the overlay redraws every frame.
    /// </summary>
    public override void _Process(double delta) => QueueRedraw();

    public override void _Draw()
    {
        var font = ThemeDB.FallbackFont;
        var cam = View.Session.Cam;
        if (cam is null) return;
        if (!View.Walking) return;

        // the latch target's marker
        if (View.MarkerTarget() is (var point, var label, var colour))
        {
            var world = View.ShipToWorld(ShipGeometryV(point.Position));
            // Points behind the camera would unproject to a mirrored screen position.
            if (!cam.IsPositionBehind(world))
            {
                var p = cam.UnprojectPosition(world);
                const float s = 7;
                // A 7 px diamond; the first vertex repeats to close the outline.
                Godot.Vector2[] verts = { p + new Godot.Vector2(0, -s), p + new Godot.Vector2(s, 0), p + new Godot.Vector2(0, s), p + new Godot.Vector2(-s, 0), p + new Godot.Vector2(0, -s) };
                DrawPolyline(verts, colour, 1.5f, true);
                DrawString(font, p + new Godot.Vector2(11, 4), label, HorizontalAlignment.Left, -1, 12, colour);
            }
        }

        // the local player's own air
        var dc = View.Session.C.InteriorDc;
        var view = GetViewportRect().Size;
        // Full air is exactly 1; the next byte down, 254/255 ≈ 0.996, already shows the warning.
        if (dc.OwnAir < 0.999f)
        {
            var c = dc.OwnAir < 0.3f ? UiTheme.Red : UiTheme.Amber;
            // A full tank counts as 90 s, e.g. 0.5 reads as 45 s; red below 0.3, about 27 s.
            DrawString(font, new Vector2(view.X / 2 - 120, view.Y * 0.18f), $"HELMET SEALED · suit air {dc.OwnAir * 90:0} s",
                HorizontalAlignment.Center, 240, 14, c);
        }

        // the magnet's situation and its progress bar
        if (View.Context() is (_, _, var status))
            DrawString(font, new Vector2(view.X / 2, view.Y * 0.66f) + new Vector2(-220, 0), status, HorizontalAlignment.Center, 440, 14, UiTheme.Text);
        if (View.Active is (var kind, var room, _))
        {
            // channelled tools show the streamed progress, suppression the local hold
            float? bar = kind switch
            {
                InteriorToolKind.Repair or InteriorToolKind.Seal or InteriorToolKind.Swap =>
                    dc.OwnTool == kind ? dc.OwnProgress : 0f,
                InteriorToolKind.Suppress => Mathf.Clamp(View.LocalHold, 0, 1),
                _ => null,
            };
            var bar_rect = new Rect2(view.X / 2 - 90, view.Y * 0.66f + 10, 180, 5);
            DrawRect(bar_rect, new Color(0f, 0f, 0f, 0.5f));
            if (bar is { } f)
                DrawRect(new Rect2(bar_rect.Position, new Vector2(bar_rect.Size.X * f, bar_rect.Size.Y)),
                    kind is InteriorToolKind.Suppress ? UiTheme.Red : UiTheme.Cyan);
            else
            {   // any other tool: the room's fire level
                // An unreported room reads with no fire, so the bar stays empty.
                var fire = dc.Room(room).Fire;
                DrawRect(new Rect2(bar_rect.Position, new Vector2(bar_rect.Size.X * fire, bar_rect.Size.Y)), UiTheme.Amber);
            }
        }
    }

    static Vector3 ShipGeometryV(System.Numerics.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
}
