using System.Globalization;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Space;

/// <summary>
/// Lookdev: a powered bay door in front of a bodiless camera — the field
/// materializes around the door when someone reaches it. Modes:
/// BRARATO_LOOKDEV_GATETEST=side|inside|pass|pass_own (side = own ship seen from the side)
/// </summary>
public partial class ShieldGateTest : Node3D
{
    /// <summary>
    /// an empty variable counts as unset, so Mode is null
    /// </summary>
    public static readonly string Mode = OS.GetEnvironment("BRARATO_LOOKDEV_GATETEST") is { Length: > 0 }
        ? OS.GetEnvironment("BRARATO_LOOKDEV_GATETEST") : null;
    static readonly float CrossAt = float.TryParse(OS.GetEnvironment("BRARATO_LOOKDEV_GATECROSS"),
        NumberStyles.Float, CultureInfo.InvariantCulture, out float c) ? c : 3.6f;
    ShipVisual _bay, _flyer;
    double _t;
    bool _crossed;
    Basis _rb = Basis.Identity;
    Vector3 _fLocal, _fwd = Vector3.Forward, _offset;
    int _ripples;

    public override void _Process(double delta)
    {
        RaidSession s = RaidSession.Current;
        // nothing runs until the session, our own ship node and the camera exist
        if (s == null || !s.ShipNodes.TryGetValue(s.C.MyShip, out ShipNode os) || s.Cam == null) return;
        if (Mode == "side")
        {
            if (_flyer == null) { _flyer = new ShipVisual { Name = "PlumeSideView" }; AddChild(_flyer); _flyer.Build(os.Ship.Bp.Clone(), GameData.Modules, player: true); }
            // bodiless camera, looked at from the side (view -X, screen-right = camera forward)
            Transform3D cam = s.Cam.GlobalTransform;
            Vector3 f = -cam.Basis.Z.Normalized();
            Transform3D gt = new(Basis.LookingAt(cam.Basis.X.Normalized(), cam.Basis.Y), cam.Origin + f * 45f + cam.Basis.X * 8f);
            _flyer.GlobalTransform = gt; _flyer.UpdateFx(gt, 1f, false, (float)delta, forceFx: true);
            return;
        }
        if (_bay == null)
        {
            // zeroed local origin → the field's pop distance is the real world distance
            Blueprint bp = new() { Name = "gate test" };
            bp.Add("hangar_bay_l", new Int3(0, 0, 0), (byte)0);
            _bay = new ShipVisual { Name = "GateTestBay" };
            AddChild(_bay); _bay.Build(bp, GameData.Modules, player: false);
            // must come before reading gate.GlobalPosition below, or fOld would carry an earlier
            // transform
            _bay.GlobalTransform = Transform3D.Identity;
            _bay.EnsureShieldGates();
            if (_bay.FindChild("ShieldGate", true, false) is Node3D gate)
            {
                // bay door 45 m ahead of the camera, in front of a bodiless camera
                Transform3D cam = s.Cam.GlobalTransform;
                Vector3 camFwd = -cam.Basis.Z.Normalized();
                Vector3 n = gate.GlobalTransform.Basis.Z.Normalized();
                // Mode "inside": door right in front of the view, facing away from it
                Vector3 want = Mode == "inside" ? camFwd : -camFwd;
                Quaternion q = new(n, want);
                Basis rb = new(q);
                Vector3 camPos = Mode == "inside" ? cam.Origin + camFwd * 6f
                    : cam.Origin + camFwd * (Mode == "pass" ? 32f : 45f);     // where it appears
                Vector3 fOld = gate.GlobalPosition;                           // its node, at our origin
                // identity first, so the gate's global position is its offset in the bay; this
                // places the gate node exactly on camPos (rb * fOld + origin = camPos)
                _bay.GlobalTransform = new Transform3D(rb, camPos - rb * fOld);
                _rb = rb; _fLocal = fOld; _fwd = camFwd;
                _offset = cam.Basis.Y.Normalized() * 6f + cam.Basis.X.Normalized() * 10f;
            }
            if (Mode == "pass")
            {
                // our own profile, carried through the field
                _flyer = new ShipVisual { Name = "GateTestFlyer" }; AddChild(_flyer);
                _flyer.Build(os.Ship.Bp.Clone(), GameData.Modules, player: true);
            }
        }
        _t += delta;
        if (Mode == "pass_own")
        {
            // the integration case itself: the field's plane is swept across the player's real ship
            // hull, so the crossing goes through the real path
            float pz = 10f * ((float)(_t % 1.6) - 0.8f);                 // from -8 m to +8 m
            // world centre of mass plus a fixed offset, moved back along the camera forward, so
            // the plane crosses the hull as pz runs through zero
            Vector3 pos = os.GlobalTransform * os.Ship.Com + _offset - _fwd * pz;
            _bay.GlobalTransform = new Transform3D(_rb, pos - _rb * _fLocal);
            // the ripple counter is static, so any change since the last frame counts as a new
            // crossing and prints once
            if (ShipVisual.ShieldGateRipples != _ripples)
            {
                _ripples = ShipVisual.ShieldGateRipples;
                GD.Print($"[gate] own ship crossed the field at t={_t:0.00}: ripple #{_ripples} (real crossing path) own {os.GlobalPosition} cam {s.Cam.GlobalPosition}");
            }
        }
        // intensity 0 for the bay; forceFx keeps the field drawn
        _bay.UpdateFx(_bay.GlobalTransform, 0f, false, (float)delta, forceFx: true); // orbit path
        if (_flyer != null)
        {
            // fallback is the bay origin and its -Z when no gate node is found
            Basis rb = _bay.GlobalTransform.Basis;
            Vector3 pos = _bay.GlobalPosition;
            Vector3 fwd = -rb.Z;
            // the door's own axis: a hull flying along it crosses the field squarely
            if (_bay.FindChild("ShieldGate", true, false) is Node3D g)
            {
                fwd = g.GlobalTransform.Basis.Z.Normalized();
                // the door's own position
                pos = g.GlobalPosition;
            }
            // BRARATO_LOOKDEV_GATEHOLD holds the hull at a fixed distance along its path
            float t = (float)(_t % 1.6);
            float along = OS.GetEnvironment("BRARATO_LOOKDEV_GATEHOLD") is { Length: > 0 } gh
                ? float.Parse(gh, CultureInfo.InvariantCulture) : (t - 0.8f) * 18f;
            // re-arms the crossing in the first 0.1 s of each cycle
            if (t < 0.1f) _crossed = false;
            // clips past the near plane as it flies by — that is readable context here, so
            // keep the hull lateral (offset from the camera forward)
            Vector3 side = s.Cam.GlobalTransform.Basis.X.Normalized() * 5f, up = s.Cam.GlobalTransform.Basis.Y.Normalized() * 2.5f;
            Vector3 lat = side + up;
            Vector3 dir = (fwd + side * 0.04f + up * 0.06f).Normalized();       // parallel, slightly lateral
            Transform3D gt = new(Basis.LookingAt(dir, rb.Y), pos + lat + dir * along);
            _flyer.GlobalTransform = gt; _flyer.UpdateFx(gt, 0.6f, false, (float)delta, forceFx: true);
            // fires once per cycle as along passes zero; a held value of 0 or more fires at the
            // start of every cycle, a negative one never
            if (!_crossed && along >= 0f)
            {
                _crossed = true;   // the real path: the bump that the enter sound belongs to
                // at along = 0 the hull sits at pos + lat, the point where it meets the door plane
                _bay.ShieldGateHit(pos + lat, 1f);
                GD.Print($"[gate] flyer crossed at t={_t:0.00} flyer {_flyer.GlobalPosition} vis {_flyer.IsVisibleInTree()} cam {s.Cam.GlobalPosition} field {pos}");
                GameAssets.Play3D(this, "vent_air", pos, -4f);   // enter sound
            }
        }
    }
}
