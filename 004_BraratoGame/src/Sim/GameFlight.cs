/*
 * Cleans flight input, hands one step to the Core flight model, and converts assist settings to
 * and from two compact bit encodings. Both Step overloads run the same sequence: sanitize axes,
 * override boost, clamp thrust scale to [0,1], call FlightModel.Step with the shared Tuning, and
 * add the elapsed Stopwatch ticks to StepTicks. Pack and Unpack are inverses over the three assist
 * flags, and the pose-flag methods route through them.
 */
using System;
using System.Diagnostics;
using System.Numerics;
using Brarato.Core.Flight;
using Brarato.Core.Ships;

namespace Brarato.Game.Sim;

/// <summary>
/// Game-side seam for the Core flight model. Sanitisation is the trust
/// boundary: axes are zeroed when not finite and clamped to [-1,1];
/// assist packs and unpacks through its bit contract. No Godot types.
/// </summary>
public static class GameFlight
{
    /// <summary>
    /// Running total of Stopwatch ticks spent inside FlightModel.Step across both overloads;
    /// nothing here resets it.
    /// </summary>
    public static long StepTicks;

    public static readonly FlightTuning Tuning =
        new() { MaxOperatingSpeed = 180f };

    public const FlightAssist DefaultAssist =
        FlightAssist.Rotation | FlightAssist.Translation;
    public const FlightAssist ShipAssist =
        FlightAssist.Rotation | FlightAssist.Translation |
        FlightAssist.Operations;
    public const FlightAssist PlayerDefaultAssist = ShipAssist;

    public static bool IsShipMode(FlightAssist a) => (a & FlightAssist.Operations) != 0;

    public static FlightInput Sanitize(FlightInput input)
    {
        input.Translate = Clamp(input.Translate);
        input.Rotate = Clamp(input.Rotate);
        return input;
    }

    public static FlightTelemetry Step(
        ref FlightState s,
        FlightInput input,
        ShipStats stats,
        FlightAssist assist,
        float dt,
        bool boost,
        float thrustScale)
    {
        input = Sanitize(input);
        // Set after sanitizing, so any Boost value already on the caller's input is replaced by
        // the boost argument.
        input.Boost = boost;
        long t0 = Stopwatch.GetTimestamp();
        FlightTelemetry telemetry = default;
        FlightModel.Step(ref s, ref input, stats, assist, dt, Tuning,
            Math.Clamp(thrustScale, 0f, 1f), ref telemetry);
        StepTicks += Stopwatch.GetTimestamp() - t0;
        return telemetry;
    }

    /// <summary>
    /// Overload that also passes a per-thruster throttle buffer through
    /// to the flight model.
    /// </summary>
    public static FlightTelemetry Step(
        ref FlightState s,
        FlightInput input,
        ShipStats stats,
        FlightAssist assist,
        float dt,
        bool boost,
        float thrustScale,
        Span<float> throttles)
    {
        input = Sanitize(input);
        input.Boost = boost;
        long t0 = Stopwatch.GetTimestamp();
        FlightTelemetry telemetry = default;
        FlightModel.Step(ref s, ref input, stats, assist, dt, Tuning,
            Math.Clamp(thrustScale, 0f, 1f), ref telemetry, throttles);
        StepTicks += Stopwatch.GetTimestamp() - t0;
        return telemetry;
    }

    /// <summary>
    /// Rotation and Translation are stored inverted (bit set means assist off), Operations
    /// directly, so DefaultAssist packs to 0, ShipAssist to 4 and None to 3.
    /// </summary>
    public static int Pack(FlightAssist a) =>
        ((a & FlightAssist.Rotation) == 0 ? 1 : 0) |
        ((a & FlightAssist.Translation) == 0 ? 2 : 0) |
        ((a & FlightAssist.Operations) != 0 ? 4 : 0);

    /// <summary>
    /// Bits above 4 are ignored, and Unpack(0) yields DefaultAssist.
    /// </summary>
    public static FlightAssist Unpack(int bits)
    {
        FlightAssist a = FlightAssist.None;
        if ((bits & 1) == 0) a |= FlightAssist.Rotation;
        if ((bits & 2) == 0) a |= FlightAssist.Translation;
        if ((bits & 4) != 0) a |= FlightAssist.Operations;
        return a;
    }

    public static byte PoseFlags(FlightAssist a)
    {
        int b = Pack(a);
        // Moves packed bits 1, 2 and 4 to 4, 8 and 32, so ShipAssist becomes 32.
        return (byte)(((b & 1) != 0 ? 4 : 0) | ((b & 2) != 0 ? 8 : 0) |
            ((b & 4) != 0 ? 32 : 0));
    }

    /// <summary>
    /// Only bits 4, 8 and 32 are read; any other flag bits are ignored.
    /// </summary>
    public static FlightAssist FromPoseFlags(byte flags) =>
        Unpack(((flags & 4) != 0 ? 1 : 0) | ((flags & 8) != 0 ? 2 : 0) |
               ((flags & 32) != 0 ? 4 : 0));

    private static Vector3 Clamp(Vector3 v)
    {
        // Non-finite components become 0 rather than ±1, so NaN or infinity produces no input on
        // that axis.
        float C(float x) => float.IsFinite(x) ? Math.Clamp(x, -1f, 1f) : 0f;
        return new(C(v.X), C(v.Y), C(v.Z));
    }
}
