using Godot;

namespace Brarato.Game.Client.Raid
{

    /// The gunnery SIM, its own node in the raid scene: the fire control room,
    /// not bolted onto RaidSession's input handler. GunControlActive (RaidSession)
    /// is the single gate the keyboard half already defers to, now the mouse half's
    /// too.
    public partial class GunneryInput : Node
    {

        public RaidSession Session;

        /// <summary>
        /// Press time in seconds; -1 means no middle press is pending, so a release without a seen
        /// press never marks.
        /// </summary>
        private double _mmbDown = -1;
        private float _mmbTravel;

        public override void _UnhandledInput(InputEvent e)
        {
            var S = Session;
            if (!S.C.Welcomed
                || S.Mode is not (ViewMode.Pilot or ViewMode.Tactical)
                || Client.UI.GameMenu.IsOpen) return;

            // Mouse governs the view. _UnhandledInput already runs after the UI; the
            // filter keeps stray clicks (e.g. a click released over the virtual stick)
            // from spinning the camera.
            if (e is InputEventMouseMotion mm && S.GunMouseAccepted(mm) && S.MouseLooks)
            {
                // Drag distance counts only while middle is held, and feeds the mark-versus-orbit
                // test.
                if (_mmbDown >= 0) _mmbTravel += mm.Relative.Length();
                S.CameraMouse(mm.Relative);
                GetViewport().SetInputAsHandled();
                return;
            }
            // Mouse look above still works when gun control is off; everything below needs it.
            if (!S.GunControlActive) return;

            // Middle button marks the target under the reticle; a press-and-hold past the
            // drag threshold orbits instead (the hold costs nothing then).
            if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Middle)
            {
                if (mb.Pressed) { _mmbDown = Time.GetTicksMsec() / 1000.0; _mmbTravel = 0f; }
                else if (_mmbDown >= 0)
                {
                    // A mark needs release within 0.25 s and under 12 px of travel: a 0.3 s hold
                    // or a 15 px drag only orbits.
                    if (Time.GetTicksMsec() / 1000.0 - _mmbDown < 0.25 && _mmbTravel < 12f)
                        S.MarkUnderReticle();
                    _mmbDown = -1;
                }
                return;
            }
            // Fire is an ACTION like launch-countermeasure, not a raw key: a second hand
            // on the same mouse button has to be able to rebind it.
            if (S.Mode == ViewMode.Pilot && e.IsActionPressed("fire_secondary") && !e.IsEcho())
                S.MissileTrigger();
            // Past here only fresh key presses count; releases and auto-repeat are dropped.
            if (e is not InputEventKey k || !k.Pressed || k.Echo) return;
            bool pilot = S.Mode == ViewMode.Pilot;
            if (e.IsActionPressed("target_next") && !Input.IsKeyPressed(Key.Shift) && S.MarkUnderReticle())
                GetViewport().SetInputAsHandled();
            else if (pilot && e.IsActionPressed("weapon_group_1")) S.SetWeaponGroup(1);
            else if (pilot && e.IsActionPressed("weapon_group_2")) S.SetWeaponGroup(2);
            else if (pilot && e.IsActionPressed("weapon_group_3")) S.SetWeaponGroup(3);
            else if (pilot && e.IsActionPressed("fire_mode")) S.ToggleSalvo();
            else if (pilot && e.IsActionPressed("camera_view")) S.ToggleCameraView();
            else if (pilot && e.IsActionPressed("countermeasure_noise")) S.RequestNoise();
            else return;
            // Reached only when one of the actions matched.
            GetViewport().SetInputAsHandled();
        }
    }
}
