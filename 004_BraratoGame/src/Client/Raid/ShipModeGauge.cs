/*
 * Draws the ship-mode instrument overlay for the local player's ship. It shows a seven-row
 * throttle telegraph with the commanded step highlighted, a speed needle set against those rows, a
 * rudder bar with climb, dive, rise, sink and strafe tags, and two numeric lines. Each frame,
 * _Process shows the overlay only in pilot mode with ship mode active and the player's ship
 * present, and requests a redraw only while it is shown. _Draw checks the session and ship again
 * before reading anything. All sizes scale with the control's height through S.
 */
using System;
using Brarato.Core.Flight;
using Godot;
using Brarato.Game.Client.UI;

// The SHIP mode's instrument panel: helm-order throttle telegraph,
// spin rudder + strafe, and live speed — the readout the whole interface is built around.
namespace Brarato.Game.Client.Raid;

public partial class ShipModeGauge : Control
{
    private static readonly Color Ink = new(0.86f, 0.94f, 1f, 0.85f);
    private static readonly Color InkDim = new(0.86f, 0.94f, 1f, 0.28f);
    /// <summary>
    /// Height is measured against 1080 and floored at 0.6, so a 540 px tall area gives 0.5, which
    /// is raised to 0.6.
    /// </summary>
    private float S => Mathf.Max(Size.Y / 1080f, 0.6f);          // scale off the drawable area
    /// <summary>
    /// Font sizes never drop below 12, so at scale 1 Fs(11) yields 12 while Fs(13) stays 13.
    /// </summary>
    private int Fs(float px) => Math.Max(Mathf.RoundToInt(px * S), 12);

    public RaidSession? Session;

    public override void _Ready()
    {
        // Filling the parent makes Size.Y the full screen height that the layout is measured from.
        // Ignoring the mouse lets clicks pass through to the game.
        SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        // IsInstanceValid guards against a freed session before it is dereferenced.
        var on = Godot.GodotObject.IsInstanceValid(Session) && Session!.Mode == ViewMode.Pilot && Session.ShipModeActive
                 && Session.C.Ships.ContainsKey(Session.C.MyShip);
        Visible = on;
        if (on) QueueRedraw();
    }

    // The telegraph plate, top → bottom: FULL … FULL REVERSE, with the current notch marked and the
    // hull's live speed needle against it; under it the spin rudder.
    private static readonly (Telegraph Key, string Label)[] Steps =
    {
        (Telegraph.FullAhead, "FULL"), (Telegraph.ThreeQuarters, "3/4"), (Telegraph.Half, "1/2"), (Telegraph.Quarter, "1/4"),
        (Telegraph.Stop, "STOP"), (Telegraph.HalfReverse, "1/2 R"), (Telegraph.FullReverse, "FULL R"),
    };

    public override void _Draw()
    {
        // A queued redraw can still arrive after the session or ship is gone, so this exits
        // without drawing.
        if (!Godot.GodotObject.IsInstanceValid(Session) || !Session!.C.Ships.TryGetValue(Session.C.MyShip, out _)) return;
        var s = S;
        var rowH = 20f * s;
        var font = UiTheme.Mono;
        var plate = new Vector2(28f * s, Size.Y - 470f * s);
        var barX = plate.X + 58f * s;

        DrawString(font, plate + new Vector2(0f, -8f * s), "TELEGRAPH", HorizontalAlignment.Left, -1, Fs(11), InkDim);
        var rowBox = rowH - 8f * s;
        var fullMs = (float)Session.ShipFullSpeed;
        var spd = (float)Session.C.Telemetry.ForwardSpeed;
        var current = Session.Telegraph;
        for (var i = 0; i < Steps.Length; i++)
        {
            var (key, label) = Steps[i];
            var y = plate.Y + i * rowH + rowH * 0.5f;
            bool cur = key == current;
            // Steps with keys below zero take amber, Stop takes red and the forward steps take
            // blue. Steps that are not current stay dim.
            var tone = cur ? (key < 0 ? UiTheme.Amber : key == Telegraph.Stop ? UiTheme.Red : UiTheme.Blue) : InkDim;
            DrawString(font, new Vector2(plate.X, y + 5f * s), label, HorizontalAlignment.Left, -1, Fs(cur ? 13 : 11), cur ? tone : InkDim);
            // a notch in the bar per step, filled to the commanded throttle
            var notch = new Rect2(barX, y - rowBox * 0.5f, 22f * s, rowBox);
            if (cur)
            {
                var c = tone;
                c.A = 0.85f;
                DrawRect(notch, c);
            }
            else
                DrawRect(notch, InkDim, false, 1f);
        }

        // Live speed needle, by the notches (normalised to full ahead).
        var frac = fullMs > 0 ? Mathf.Clamp(spd / fullMs, -0.6f, 1.15f) : 0f;
        // Each 0.25 of full speed moves the needle one row. A fraction of 1 sits on the FULL row,
        // 0 on STOP (row 4), and -0.5 on FULL R (row 6). The clamp keeps the needle between 0.6
        // rows above FULL and 6.4 rows down.
        var needleY = plate.Y + (1f - frac) / 0.25f * rowH + rowH * 0.5f;
        var nx = barX + 28f * s;
        DrawColoredPolygon(new[] { new Vector2(nx, needleY), new Vector2(nx + 9f * s, needleY - 5f * s), new Vector2(nx + 9f * s, needleY + 5f * s) }, Ink);

        // Spin rudder + strafe beneath.
        var rudY = plate.Y + Steps.Length * rowH + 14f * s;
        var barW = 120f * s;
        var center = new Vector2(plate.X + barW * 0.5f, rudY);
        DrawLine(center - new Vector2(barW * 0.5f, 0f), center + new Vector2(barW * 0.5f, 0f), InkDim, 2f);
        DrawLine(center - new Vector2(0f, 5f * s), center + new Vector2(0f, 5f * s), InkDim, 1f);
        // A positive rudder moves the marker left of centre, and a rudder of 1 reaches the bar's
        // left end.
        var rx = center.X - Session.Rudder * barW * 0.5f;
        // Values within ±0.05 count as centred here and in the tag checks below.
        DrawRect(new Rect2(rx - 3f * s, rudY - 6f * s, 6f * s, 12f * s), Mathf.Abs(Session.Rudder) > 0.05f ? UiTheme.Amber : Ink);
        var rowR = "RUDDER" + (Session.PitchRudder > 0.05f ? "  CLIMB" : Session.PitchRudder < -0.05f ? "  DIVE" : string.Empty) + (Session.VerticalOrder > 0.05f ? "  RISE" : Session.VerticalOrder < -0.05f ? "  SINK" : string.Empty) + (Mathf.Abs(Session.LateralOrder) > 0.05f ? "  STRAFE" : string.Empty);
        DrawString(font, new Vector2(plate.X, rudY + 20f * s), rowR, HorizontalAlignment.Left, -1, Fs(11), InkDim);

        // The numeric line: the measured board, then ordered-vs-actual.
        var line = rudY + 40f * s;
        // The ordered speed is the step's fraction times full speed. For example, a fraction of
        // 0.5 with a 200 m/s maximum reads 100 m/s.
        DrawString(font, new Vector2(plate.X, line), $"{Telegraphs.Label(current)}  {Telegraphs.Fraction(current) * fullMs:0} m/s", HorizontalAlignment.Left, -1, Fs(13), Ink);
        DrawString(font, new Vector2(plate.X, line + 17f * s), $"SPD {spd:0} m/s  · MAX {fullMs:0}", HorizontalAlignment.Left, -1, Fs(11), InkDim);
    }
}
