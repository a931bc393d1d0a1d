using System;
using Brarato.Core.Flight;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>Flight controls: every assist setting survives the packed input bits and the pose
/// flags the server sends back, and stick input is held to -1..1.</summary>
public static class ControlsTests
{
    public static void Run(TestRunner t)
    {
        var kept = FlightAssist.RotationAssist | FlightAssist.Coupled | FlightAssist.ShipMode;
        int bad = 0;
        for (int bits = 0; bits < 8; bits++)
        {
            var a = GameFlight.Unpack(bits);
            if (GameFlight.Pack(a) != bits || (GameFlight.FromPoseFlags(GameFlight.PoseFlags(a)) & kept) != (a & kept)) bad++;
        }
        var s = GameFlight.Sanitize(new FlightInput { Translate = new System.Numerics.Vector3(3f, -2f, 0.5f), Rotate = new System.Numerics.Vector3(-9f, 0.25f, 1.5f) });
        bool clamped = s.Translate.X == 1f && s.Translate.Y == -1f && s.Translate.Z == 0.5f && s.Rotate.X == -1f && s.Rotate.Y == 0.25f && s.Rotate.Z == 1f;
        t.Report("controls.assist_and_sticks", bad == 0 && clamped && GameFlight.Unpack(0) == GameFlight.DefaultAssist,
            $"assist round trips failing {bad}/8; default from 0 bits={GameFlight.Unpack(0) == GameFlight.DefaultAssist}; sticks clamped={clamped} ({s.Translate}, {s.Rotate})");
    }
}
