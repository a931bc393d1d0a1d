/*
 * Measures how smoothly the hangar camera orbits and drives the workshop welding effects.
 * OrbitJitter presses the right mouse button, feeds equal mouse-motion events every frame, and
 * records the camera's yaw, distance and projected model-front position each frame. It then turns
 * those samples into relative yaw-rate error, distance steps and screen-space second differences.
 * The workshop nodes are built lazily by EnsureShop. SetWorkshop toggles them and sways the robot
 * arm, WorkshopDone plays a one-off burst, and AnimateWorkshop adds random spark bursts and light
 * flicker while the workshop runs.
 */
using Brarato.Game.Common;
using Godot;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brarato.Game.Client.Hangar;

public partial class HangarStage : Node3D
{
    /// <summary>The turntable check over 2 seconds.</summary>
    public Task<JitterResult> OrbitJitter(string name, float ratePerSec, float pitch) => OrbitJitter(name, ratePerSec, pitch, 2f);

    /// Turntable check: feed CONSTANT mouse motion per frame (a fixed-rate
    /// device) and record what the camera does in response. Judged in
    /// physical terms: screen-space deflection from a linear path (what you'd
    /// literally see), yaw rate error against the fed rate (uneven/stop-go),
    /// distance step (vertical steps).
    public async Task<JitterResult> OrbitJitter(string name, float ratePerSec, float pitch,
        float seconds, int eventsPerFrame = 3)
    {
        ResetView(snap: false);
        Pitch = pitch; _snap = true; UpdateCamera(true); // frame-exact start
        for (int i = 0; i < MaxSpot; i++) await NextFrame();
        // The synthetic right-button press is held through the sampling loop and released after
        // it, so the camera reads all motion as one drag.
        _UnhandledInput(new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = true });

        var yaws = new List<float>(); var dists = new List<float>();
        var screen = new List<Vector2>(); var dts = new List<float>();
        float elapsed = 0; var vp = GetViewport().GetVisibleRect().Size;
        while (elapsed < seconds)
        {
            // Falls back to 1/60 s until a positive frame time exists. The per-frame motion is
            // split evenly over the events: at rate 1, dt 1/60 and 3 events, each event moves
            // 1/60/0.006/3 ≈ 0.93 units.
            float dt = _dt > 0 ? _dt : 1f / 60;
            for (int k = 0; k < eventsPerFrame; k++)
                _UnhandledInput(new InputEventMouseMotion { Relative = new Vector2(
                    ratePerSec * dt / 0.006f / eventsPerFrame, 0) });
            await NextFrame();
            elapsed += _dt;
            var offset = ((Node3D)Camera).GlobalPosition - _cTarget;
            yaws.Add(Mathf.Atan2(offset.X, offset.Z));
            dists.Add(offset.Length());
            var probe = _preview!.GlobalTransform * new Vector3(_shownBox.GetCenter().X,
                _shownBox.GetCenter().Y, _shownBox.Position.Z); // model front
            // Scales the projection to a 1600x1000 reference, so the jerk threshold of 4 means the
            // same on any window size.
            screen.Add(Camera.UnprojectPosition(probe) / vp * new Vector2(1600, 1000));
            dts.Add((float)_dt);
            // A frame-to-frame distance change above 0.2 is logged, but only when the
            // --jitter-debug argument is given.
            if (dists.Count > 1 && Mathf.Abs(dists[^1] - dists[^2]) > 0.2f && Args.Has("--jitter-debug"))
                Log.Info("jitter", $"{name} f{dists.Count} t{elapsed:0.00} d {dists[^2]:0.00}->{dists[^1]:0.00} coll {_collDist:0.00} want {_cDist:0.00} goal {Distance:0.00} yaw {_cYaw:0.00} pitch {_cPitch:0.00} valid {CamValid(((Node3D)Camera).GlobalPosition)}");
        }
        _UnhandledInput(new InputEventMouseButton { ButtonIndex = MouseButton.Right });

        // skip the first 0.6 s while the camera settles
        int s = 0;
        // Advances s past the first 0.6 s of frame times. At a steady 1/60 s that skips 36
        // samples.
        for (float a = 0; s < dts.Count && a < 0.6f; a += dts[s], s++) { }
        var yawErr = new List<float>(); var distStep = new List<float>(); var jerk = new List<float>();
        // Starts at 1 or later because every measure compares a sample with the one before it.
        for (int i = Mathf.Max(s, 1); i < yaws.Count; i++)
        {
            // Wrapping into [-π, π] stops the atan2 seam from showing up as a 2π jump. Negating
            // the result aligns its sign with the fed rate.
            float dyaw = -Mathf.Wrap(yaws[i] - yaws[i - 1], -Mathf.Pi, Mathf.Pi);
            // Gives the error relative to the fed rate, so a rate of 1 measured as 1.4 yields 0.4.
            // Clamping dt to 1e-4 keeps the division finite.
            yawErr.Add(Mathf.Abs(dyaw / Mathf.Max(dts[i], 1e-4f) - ratePerSec) / Mathf.Abs(ratePerSec));
            distStep.Add(Mathf.Abs(dists[i] - dists[i - 1]));
            // Needs a following sample, so the last frame adds no jerk value.
            if (i + 1 < screen.Count) jerk.Add((screen[i + 1] - 2 * screen[i] + screen[i - 1]).Length());
        }
        // Counts frames with jerk above 4 or yaw error above 35%. A single frame can be counted
        // under both.
        int steps = jerk.Count(j => j > 4) + yawErr.Count(r => r > 0.35f);
        // DefaultIfEmpty(0) keeps Max from throwing when the run is no longer than the settle
        // time.
        return new JitterResult(name, yawErr.Count, JerkRatio(yawErr), yawErr.DefaultIfEmpty(0).Max(),
            distStep.DefaultIfEmpty(0).Max(), JerkRatio(jerk), jerk.DefaultIfEmpty(0).Max(), steps);
    }

    /// Waits for the next process frame.
    private SignalAwaiter NextFrame() => ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

    public void SetWorkshop(bool running, bool largeComponent)
    {
        // Returns early when nothing changed, so repeated calls do not restart the arm sway.
        if (running == _shopOn && largeComponent == _shopLarge) return;
        _shopOn = running; _shopLarge = largeComponent;
        EnsureShop();
        _shop!.Visible = running;
        // the robot arm sways back and forth while a large component is in work
        _armTween?.Kill(); _armTween = null;
        if (running && largeComponent &&
            FindChild("hangar_robot_arm", recursive: true, owned: false) is Node3D arm)
        {
            float y = arm.RotationDegrees.Y;
            // SetLoops() with no argument repeats forever. The three steps go +14°, then -10°,
            // then back to the start angle over 9.2 s, so each loop joins up without a jump.
            _armTween = CreateTween().SetLoops();
            _armTween.TweenProperty(arm, "rotation_degrees:y", y + 14f, 3.2)
                .SetTrans(Tween.TransitionType.Sine);
            _armTween.TweenProperty(arm, "rotation_degrees:y", y - 10f, 3.6)
                .SetTrans(Tween.TransitionType.Sine);
            _armTween.TweenProperty(arm, "rotation_degrees:y", y, 2.4)
                .SetTrans(Tween.TransitionType.Sine);
        }
    }

    /// Finish effect: a burst of sparks and a flash of the weld light.
    public void WorkshopDone()
    {
        EnsureShop();
        _shop!.Visible = true; // shown even if the workshop has stopped
        _sparks!.Restart();
        var t = CreateTween();
        _weldLight!.LightEnergy = 6; // flash, then settle back
        // Settles back to the running brightness, or fades out to zero when the workshop is off.
        t.TweenProperty(_weldLight, "light_energy", _shopOn ? 1.4f : 0f, 0.8);
        // Checks _shopOn again once the fade ends, so a restart during the fade keeps the workshop
        // visible.
        if (!_shopOn) t.TweenCallback(Callable.From(() => _shop!.Visible = _shopOn));
    }

    private void EnsureShop()
    {
        // Builds the nodes once. The callers that use the ! operators depend on this call having
        // run.
        if (_shop != null) return;
        _shop = new Node3D { Name = "Workshop", Position = WeldSpot, Visible = false };
        AddChild(_shop);
        var additive = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = new Color(1f, 0.75f, 0.35f), VertexColorUseAsAlbedo = true,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            EmissionEnabled = true, Emission = new Color(1f, 0.6f, 0.2f), EmissionEnergyMultiplier = 4f,
        };
        // The one-shot emitter sends most of its 24 sparks at once, and it fires only when Restart
        // is called.
        _sparks = new GpuParticles3D {
            Amount = 24, Lifetime = 0.7, OneShot = true, Explosiveness = 0.85f,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.03f, 0.03f), Material = additive },
            ProcessMaterial = new ParticleProcessMaterial {
                Direction = new Vector3(0.6f, 1, 0), Spread = 55f,
                InitialVelocityMin = 1.5f, InitialVelocityMax = 4.0f,
                Gravity = new Vector3(0, -9.8f, 0),
                ScaleMin = 0.6f, ScaleMax = 1.4f, Color = new Color(1, 0.8f, 0.4f),
            },
        };
        _shop.AddChild(_sparks);
        _weldLight = new OmniLight3D { LightColor = new Color(1f, 0.7f, 0.35f),
            LightEnergy = 1.4f, OmniRange = 5f, ShadowEnabled = false,
            Position = new Vector3(CamRadius, 0.6f, 0) };
        _shop.AddChild(_weldLight);
    }

    private void AnimateWorkshop(double delta)
    {
        // Does nothing until EnsureShop has built the nodes and the workshop is on and visible.
        if (!_shopOn || _sparks == null || _weldLight == null || !IsVisibleInTree()) return;
        _sparkT -= delta;
        if (_sparkT <= 0)
        {
            _sparks.Restart();
            // Schedules the next burst at a random 2–4 s.
            _sparkT = 2.0 + GD.Randf() * 2.0;
        }
        // Sets a new random brightness between 1.1 and 1.9 on every call.
        _weldLight.LightEnergy = 1.1f + GD.Randf() * 0.8f;
    }
}
