using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using Brarato.Game.Client.Raid;
using Brarato.Game.Client.UI;

namespace Brarato.Game.Tests;

/// <summary>
/// First-person arms (M10): the viewmodel mounts under a camera, its
/// meshes use the viewmodel shader and cast no shadow,
/// <see cref="FirstPersonArmsIk"/> pins the wrists to their targets in
/// the idle pose inside the view cone, the locomotion mode selects the
/// pose clips (walk, sprint, ladder, interact, seated, console, EVA),
/// and the hidden mode truly hides the arms. Own camera.
/// </summary>
public static class FpArmsTests
{
    public static async Task Run(TestRunner t)
    {
        var cam = new Camera3D { Name = (StringName)"FpArmsTestCam", Fov = 75f, Near = 0.05f };
        t.AddChild(cam);
        var arms = new FirstPersonArms { Name = (StringName)"FpArms" };
        cam.AddChild(arms);
        // Waiting one frame lets the arms finish setting up before their meshes and IK are read.
        await t.Frame();

        // Steps at a fixed 1/60 s regardless of real frame time, so results don't depend on frame
        // rate. Returns the clip after the last step.
        async Task<string> hold(FpArmsMode m, float speed, float climb = 0f, int frames = 12, bool grounded = true)
        {
            for (int i = 0; i < frames; i++)
            {
                arms.Drive(m, speed, grounded, climb, 1f / 60f);
                await t.Frame();
            }
            return arms.CurrentClip;
        }
        // Half-angle limit, tighter than half the camera's 75° vertical FOV (37.5°). tan(31°) ≈
        // 0.60 vertically, and 0.60 × 16/9 ≈ 1.07 horizontally.
        const float fovV = 31f;

        try
        {
            // crew rig mounted; viewmodel shader on every surface, and the
            // first-person meshes cast no shadow at all
            var shaded = new List<string>();
            bool se = true, shadowOff = true;
            // Both flags start true, so with no meshes they pass. The MeshCount > 0 check below
            // guards that case.
            foreach (var sm in arms.Meshes)
            {
                shadowOff &= sm.CastShadow == GeometryInstance3D.ShadowCastingSetting.Off;
                for (int s = 0; s < sm.Mesh.GetSurfaceCount(); s++)
                {
                    se &= sm.GetActiveMaterial(s) is ShaderMaterial fm
                          && fm.Shader?.ResourcePath == "res://assets/characters/crew/fp_arms.gdshader";
                    shaded.Add($"{sm.Name.ToString().Replace("ES_Crew_", "")}:" +
                               $"{(sm.Mesh as ArrayMesh)?.SurfaceGetArrayIndexLen(s) / 3 ?? 0}");
                }
            }
            t.Report("interior.fp_arms_mesh",
                arms.HasBody && arms.MeshCount > 0 && arms.ArmTris is > 300 and < 25000
                && shadowOff && se,
                $"body {arms.HasBody}, {arms.MeshCount} arm meshes, {arms.ArmTris} tris " +
                $"(crew body ~62k), shadows off {shadowOff}, viewmodel shader {se}; {string.Join(" ", shaded)}");

            if (arms.HasBody)
            {
                // idle: wrists in front of the camera, inside the view cone,
                // parked on the IK targets
                string idle = await hold(FpArmsMode.Walk, 0f, frames: 30);
                bool visible = arms.ArmsVisible;
                var ik = arms.Ik;
                Vector3 wr = ik.WristR, wl = ik.WristL;
                float tanV = Mathf.Tan(Mathf.DegToRad(fovV));
                // Reads p as camera-space, where forward is -Z. Requiring at least 15 cm in front
                // also keeps the ratios away from a near-zero divisor.
                bool inView(Vector3 p) => p.Z < -0.15f
                    && Mathf.Abs(p.Y / p.Z) < tanV
                    && Mathf.Abs(p.X / p.Z) < tanV * 16f / 9f;
                bool onTargets = wr.DistanceTo(ik.TargetR) < 0.08f && wl.DistanceTo(ik.TargetL) < 0.08f;
                t.Report("interior.fp_arms_idle",
                    visible && idle == "idle" && inView(wr) && inView(wl) && onTargets,
                    $"visible {visible}, clip '{idle}', wrists R {wr:0.00} L {wl:0.00} in view {inView(wr)}/{inView(wl)}, on IK target {onTargets}");

                // walk, then sprint, then stop; the head bob is sampled
                // at the end of the walk
                string walk = await hold(FpArmsMode.Walk, 3.2f, frames: 40);
                // Sampled before the speed changes, while the walk bob is still running.
                Vector3 bob = arms.BobOffset;
                // Sprint stays in Walk mode; only the higher speed selects the clip.
                string sprint = await hold(FpArmsMode.Walk, 5.4f);
                string stop = await hold(FpArmsMode.Walk, 0f);
                // With head bob turned off the bob is not checked. Otherwise it must be between
                // 0.5 mm and 3 cm.
                bool bobOk = !GamePrefs.HeadBob || (bob.Length() > 0.0005f && bob.Length() < 0.03f);
                t.Report("interior.fp_arms_walk",
                    walk == "walk" && sprint == "sprint" && stop == "idle" && bobOk,
                    $"walk '{walk}', sprint '{sprint}', stop '{stop}', " +
                    $"head bob {bob.Length() * 100f:0.0} cm (pref {GamePrefs.HeadBob})");

                // ladder: single state, right wrist inside the view cone
                string lad = await hold(FpArmsMode.Ladder, 0f, climb: 1.2f, frames: 20);
                Vector3 wrL = ik.WristR;
                t.Report("interior.fp_arms_ladder",
                    lad == "ladder_climb" && arms.ArmsVisible && inView(wrL),
                    $"clip '{lad}', right wrist {wrL:0.00}");

                // interact: a press is a short gesture, then home
                arms.Interact("button");
                // 16 steps (about 0.27 s) catches the gesture mid-reach. The next 60 steps (1 s)
                // must bring the arms home.
                await hold(FpArmsMode.Walk, 0f, frames: 16);
                string press = arms.CurrentClip;
                bool reaching = arms.Reaching;
                Vector3 wrI = ik.WristR;
                await hold(FpArmsMode.Walk, 0f, frames: 60);
                string after = arms.CurrentClip;
                t.Report("interior.fp_arms_interact",
                    press == "interact_button" && reaching && wrI.Z < -0.41f && wrI.X < 0.16f
                    && after == "idle" && !arms.Reaching,
                    $"press '{press}' reaching {reaching} wrist {wrI:0.00}, after '{after}'");

                // seated, console and EVA: the remaining locomotion clips
                string seat = await hold(FpArmsMode.Seated, 0f);
                string con = await hold(FpArmsMode.Console, 0f);
                string eva = await hold(FpArmsMode.Eva, 0f);
                bool evaVisible = arms.ArmsVisible;

                // third person / gunner / dead: truly hidden
                await hold(FpArmsMode.Hidden, 0f, frames: 3);
                bool hidden = !arms.Visible && !arms.ArmsVisible;

                t.Report("interior.fp_arms_modes",
                    seat == "sit_pilot" && con == "sit_typing" && eva == "eva_float" && evaVisible && hidden,
                    $"seated '{seat}', console '{con}', EVA '{eva}' visible {evaVisible}, " +
                    $"hidden mode (third-person ship / gunner / dead) hidden {hidden}");
            }
        }
        finally
        {
            // Freeing the camera also frees the arms under it, even when a check throws.
            cam.QueueFree();
        }
    }
}
