/*
 * Checks that main engines deliver close to their rated acceleration on every content blueprint,
 * plus an owner fixture when that file exists. Mains are the thrusters pointing within about 25.8°
 * of -Z, and the expected acceleration is their summed maximum force divided by ship mass. A
 * powered run steps flight and power/heat in tandem, each feeding the other. NavReport then
 * measures half-second bursts under Nav and Decoupled assist at full power. A ship passes only if
 * all three ratios reach 90%, and the overall check needs every ship to pass and at least one
 * report entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Brarato.Core;
using Brarato.Core.Content;
using Brarato.Core.Flight;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Brarato.Game.Tests;

/// <summary>Main-engine checks for hull-composed ships: measures the forward acceleration the
/// flight step delivers from the main engines (coupled, decoupled and powered) against their
/// rated thrust, and reports what a few full main engines deliver.</summary>
public static class MainEngineTests
{
    public static void Run(TestRunner t)
    {
        var subjects = GameData.Content.Blueprints.Values.Select(b => (b.Id, b.Blueprint)).ToList();
        string owner = ProjectSettings.GlobalizePath("res://tests/fixtures/owner/owner_latest.json");
        if (File.Exists(owner))
            subjects.Add(("owner_latest", BraratoJson.Deserialize<Blueprint>(File.ReadAllText(owner))));
        bool ok = true;
        var confident = new System.Collections.Generic.List<string>();
        foreach (var (name, bp) in subjects)
        {
            var stats = ShipStatsCalculator.Compute(new ShipGrid(bp, GameData.Modules));
            var mains = Enumerable.Range(0, stats.Thrusters.Count)
                .Where(i => Vector3.Dot(stats.Thrusters[i].Direction, -Vector3.UnitZ) > 0.9f).ToList();
            // Ships without mains or with non-positive mass are skipped, so they neither fail nor
            // divide by zero.
            if (mains.Count == 0 || stats.Mass <= 0) continue;
            // For example, two 50 kN mains on a 20,000 kg hull expect 5 m/s².
            float expected = mains.Sum(i => stats.Thrusters[i].MaxForce) / stats.Mass;
            PowerHeatState power = PowerHeatState.Initial(stats);
            FlightState s = FlightState.AtRest(Vector3.Zero);
            float minPower = 1f, dt = 1f / 60f, time = 0f;
            // Forward is -Z, so forward speed is -LocalVelocity.Z; the loop stops at 10 s or once
            // that speed reaches 120 m/s.
            for (; time < 10f && -s.LocalVelocity.Z < 120f; time += dt)
            {
                // The power satisfaction left by the previous power step throttles this flight
                // step.
                var telemetry = GameFlight.Step(ref s, new FlightInput { Translate = new(0, 0, -1) }, stats,
                    FlightAssist.Nav, dt, false, power.PowerSatisfaction);
                // Demand is 0.6 at idle and rises linearly to 1.0 at full thrust output.
                PowerHeatSimulation.Step(ref power, stats, 0.6f + 0.4f * telemetry.ThrustOutputFraction,
                    dt, 0f, 0f, false);
                minPower = Mathf.Min(minPower, power.PowerSatisfaction);
            }
            // Speed divided by elapsed time gives average acceleration; with the 5 m/s² example,
            // reaching 50 m/s at the 10 s cap gives a ratio of 1.0.
            float measured = (-s.LocalVelocity.Z / time) / expected;
            // Coupled and decoupled drive, throttles observed.
            string nav = NavReport(stats, mains, expected, FlightAssist.Nav, out float coupled);
            string decoupled = NavReport(stats, mains, expected, FlightAssist.Decoupled, out float decRatio);
            GD.Print($"MAINENG {name} powered 0-120 m/s: {measured * 100f:0}% (min power satisfaction {minPower:0.00}, battery {power.BatteryCharge:0}/{stats.BatteryCapacity:0}, overheated {power.Overheated})");
            string powered = $"{decoupled}; powered 0-120 m/s: {measured * 100f:0}% (min power satisfaction {minPower:0.00}, battery {power.BatteryCharge:0}/{stats.BatteryCapacity:0}, overheated {power.Overheated})";
            bool solid = coupled >= 0.9f && decRatio >= 0.9f && measured >= 0.9f;
            ok &= solid;
            // Failing ships are always reported; the two named ships are reported even when they
            // pass.
            if (!solid || (name == "owner_latest" || name == "starter_gunship_bastion"))
            {
                var grid0 = new ShipGrid(bp, GameData.Modules);   // for slot -> module part name in the report
                string parts = string.Join(" ", mains.Select(i => $"{(grid0.Modules.TryGetValue(stats.Thrusters[i].Slot, out var m) ? m.Definition.Id : "?")}:{stats.Thrusters[i].MaxForce / 1000f:0}kN"));
                confident.Add($"{name}: {mains.Count} mains [{parts}], mass {stats.Mass:0} kg; coupled {nav}; decoupled {powered}");
            }
        }
        t.Report("flight.main_engines", ok && confident.Count > 0, string.Join(" | ", confident));
    }

    private static string NavReport(ShipStats stats, List<int> mains, float expected, FlightAssist assist, out float ratio)
    {
        var s = FlightState.AtRest(Vector3.Zero);
        var th = new float[stats.Thrusters.Count];
        // Thirty steps of 1/60 s cover 0.5 s, which is the divisor used below to get average
        // acceleration.
        for (int i = 0; i < 30; i++)
            GameFlight.Step(ref s, new FlightInput { Translate = new(0, 0, -1) }, stats, assist, 1f / 60f, false, 1f, th);
        float measured = -s.LocalVelocity.Z / 0.5f;
        ratio = measured / expected;
        return $"{measured:0.0}/{expected:0.0} m/s² ({ratio * 100f:0}%), main throttles " +
               string.Join(",", mains.Select(i => th[i].ToString("0.00")));
    }
}
