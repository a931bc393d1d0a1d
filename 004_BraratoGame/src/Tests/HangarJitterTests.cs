using System.Threading.Tasks;
using Brarato.Game.Client.Hangar;
using Brarato.Game.Common;
using Godot;
using Environment = System.Environment;

namespace Brarato.Game.Tests;

/// <summary>
/// Drives the hangar camera's orbit around the ship at several rates and pitches and checks
/// that the bow of the ship moves smoothly. The apparent orbit rate must stay close to the
/// requested one, the radial distance must not step, and the bow's on-screen acceleration
/// must stay small.
/// </summary>
public static class HangarJitterTests
{
    public static async Task Run(TestRunner t)
    {
        // Saved so the finally block can restore the runner's own cap; otherwise later tests would
        // keep running at 60 fps.
        int savedFps = Engine.MaxFps;
        Engine.MaxFps = 60;      // an uncapped headless runner would not give a steady frame rate
        var stage = new HangarStage { Name = "JitterStage" };
        t.AddChild(stage);
        try
        {
            // Cloned so the stage never alters the blueprint held in the shared content tables.
            stage.ShowShip(GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint.Clone());
            for (int f = 0; f < 20; f++) await t.Frame();       // let the spin settle

            (string name, float rate, float pitch)[] cases =
            {
                ("slow", 0.6f, -0.25f),
                ("fast", 2.4f, -0.25f),
                ("low_cradle", 1.2f, 0.05f),
                ("high", 1.2f, -0.90f),
            };
            foreach (var (name, rate, pitch) in cases)
            {
                HangarStage.JitterResult r = await stage.OrbitJitter(name, rate, pitch);
                // More than 60 frames is over a second at the 60 fps cap; rate error RMS must stay
                // under 10 %, radial steps under a metre, and bow acceleration under 12 px per
                // frame squared.
                t.Report("hangar.orbit_jitter_" + name,
                    r.Frames > 60 && r.RateErrRms < 0.10f && r.RadialStepMaxM < 1f && r.ScreenStepMaxPx < 12f,
                    $"{r.Frames} frames @ {rate} rad/s pitch {pitch}: rate err rms {r.RateErrRms * 100f:0.0} % " +
                    $"max {r.RateErrMax * 100f:0} %, bow screen accel rms {r.ScreenStepRmsPx:0.00} " +
                    $"max {r.ScreenStepMaxPx:0.00} px/frame², radial step max {r.RadialStepMaxM * 100f:0.0} cm, " +
                    $"spikes {r.Spikes}");
            }
        }
        finally
        {
            // Restored before the stage is freed, even when a case throws.
            Engine.MaxFps = savedFps;
            stage.QueueFree();
        }
    }
}
