using System;
using System.Collections.Generic;
using Brarato.Core.Circuits;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// The constants and small formulas that govern mechanisms: cranks, belts,
/// ropes, water wheels, and the ground they move over.
/// </summary>
public static class MechanismRules
{
    /// <summary>
    /// What any body falling under its own weight gains, in metres a second
    /// squared.
    /// </summary>
    public const double Gravity = 9.81;

    /// <summary>
    /// FoodJ divides work by this and then by 0.25, so each joule of work costs 1/200 in food. Ten
    /// seconds of light work count as at least 200,000 J and cost 1,000.
    /// </summary>
    public const double HandPowerScale = 800.0;

    /// <summary>
    /// The most a crank delivers, in watts.
    /// </summary>
    public const double CrankPeakWatts = 80_000.0;

    /// <summary>
    /// Turns a second below which a crank's torque rises from its peak-power
    /// torque toward its stall torque.
    /// </summary>
    public const double CrankSlowTurnsPerSecond = 0.2;

    /// <summary>
    /// Turns a second up to which the crank delivers its peak power.
    /// </summary>
    public const double CrankPeakTurnsPerSecond = 1.0;

    /// <summary>
    /// Radians a second at which a crank delivers no torque at all.
    /// </summary>
    public const double CrankFreeRadiansPerSecond = 4.0 * System.Math.PI;    // 12.5664

    /// <summary>
    /// Newton-metres a crank holds when it is not turning.
    /// </summary>
    public const double CrankStallTorque = 72_000.0;

    public const double DrivenLoss = 0.1;

    public const double GreasedDrivenLoss = 0.07;

    public const double RollingDrag = 0.06;

    public const double GreasedRollingDrag = 0.04;

    public const double RimLimitMps = 1.0;

    public const double HideOnWood = 0.35;

    public const double SlideAngleDegrees = 28.0;

    public const double CleatedSlideAngleDegrees = 60.0;

    public const double SlideSpeedMps = 1.5;

    public const double SagSpanM = 2.0;

    public const double CarryKgPerMetre = 150.0;

    /// <summary>
    /// The number of strips a belt's strength is counted across.
    /// </summary>
    public const double PlayStrengthScale = 5.0;

    /// <summary>
    /// The number of strands a rope's strength is counted across.
    /// </summary>
    public const double RopePlayStrengthScale = 60.0;

    /// <summary>
    /// The share of a belt's or rope's strength that remains once it is spliced.
    /// </summary>
    public const double SpliceShare = 0.85;

    /// <summary>
    /// Used through WheelBearsN. The clutched drum at 40 MPa and load factor 4 bears 1,500 × 40 × 4
    /// × 9.81 = 2,354,400 N.
    /// </summary>
    public const double WheelKgPerMpa = 1_500.0;

    /// <summary>
    /// Through PieceBearsN, a 10 MPa piece bears 1,250 × 10 × 9.81 = 122,625 N.
    /// </summary>
    public const double PieceKgPerMpa = 1_250.0;

    public const double WeightBoxKg = 2_000.0;

    public const double HopperKg = 2_000.0;

    public const int GateQuarters = 4;

    public const double CollectMetres = 5.0;

    public const double RunRadiusM = 128.0;

    public const int MaxParts = 512;

    public const int MaxCranks = 8;

    public const int MaxBelts = 16;

    public const int MaxWaterWheels = 16;

    public const int LineHeldSpaces = 4;

    /// <summary>
    /// Kilograms a cubic metre of water weighs.
    /// </summary>
    public const double WaterDensity = 1_000.0;

    public const double TypicalCurrentMps = 1.5;

    public const double TypicalWheelWatts = 300_000.0;

    public const double TypicalPaddleAreaM2 = 0.5;

    /// <summary>
    /// Multiplies the push in WaterTorque, so changing it scales every water wheel's torque in
    /// proportion.
    /// </summary>
    public const double WaterPushScale = 711.1111111111111;

    public const int MaxWheelsLaid = 256;

    public const double MaxBeltM = 500.0;

    public const double GreaseKg = 0.05;

    /// <summary>
    /// Seconds one tick of a mechanism lasts.
    /// </summary>
    public const double StepSeconds = 0.1;

    public const double StrainingMps = 0.25;

    /// <summary>
    /// The share of a rope's cross-section that carries its load.
    /// </summary>
    public const double RopeWorkingShare = 0.8;

    /// <summary>
    /// How many times its own thickness a wheel must be across to bend a
    /// rope without weakening it.
    /// </summary>
    public const double RopeBendTimes = 20.0;

    public const double MinFreeRopeM = 0.25;

    public const double DrumWoundMinM = 2.5;

    public const double PersonKg = 75.0;

    public const int MaxBodyPieces = 128;

    public const int MaxRopes = 8;

    public const int MaxRopePulleys = 16;

    public const double RestGapM = 0.001;

    public const double RiderGapM = 0.05;

    public const double UnstickM = 0.35;

    public const double AlignM = 0.01;

    public const double SetDownSeconds = 1.0;

    public const double StrainShare = 0.75;

    public const double SteepRopeRise = 0.7071;

    public const double GroundReachM = 0.5;

    public const double RampRise = 1.0;

    public const double WoodDensityKgM3 = 1_000.0;

    public const double LockedGripTimes = 3.0;

    public const double WheelScrubM = 0.05;

    public const double PieceScrubM = 0.19;

    public const double CartMostMps = 3.0;

    public const int CartPasses = 8;

    public const double CartSweepM = 0.1;

    public const double SquareRadians = 0.01;

    public const double SettleSquareRadians = 0.08726646259971647;

    public const double SettleSquareM = 0.1;

    /// <summary>
    /// Metres a second of belt speed that counts as still.
    /// </summary>
    public const double StillMps = 0.001;

    /// <summary>
    /// Radians a second of a wheel's turning that counts as still.
    /// </summary>
    public const double StillRadiansPerSecond = 0.001;

    public const double HandPushN = 30_000.0;

    public const double HandTwistNm = 30_000.0;

    public const double HandReachM = 1.0;

    public const double HandMostMps = 6.0;

    public const double HandGlideSeconds = 0.1;

    public const double HandSteadySeconds = 0.25;

    public const double HandLetGoM = 1.5;

    public const double HandFeltKg = 100_000.0;

    public const double HoldersReachM = 3.0;

    public const double FeltAveragedSeconds = 0.5;

    public const int CartToldEveryTicks = 3;

    /// <summary>
    /// Megapascals an axle drum is made of.
    /// </summary>
    public const double DrumStrengthMpa = 40.0;

    public const double ClutchAcrossM = 0.4;

    /// <summary>
    /// The factor on a wheel's bearing that a clutched drum bears.
    /// </summary>
    public const double DrumLoadFactor = 4.0;

    /// <summary>
    /// Newtons such a clutched drum bears, by a wheel's own bearing rule.
    /// </summary>
    public static double DrumBearsN => WheelBearsN(DrumStrengthMpa, DrumLoadFactor);

    /// <summary>
    /// The torque a crank gives at <paramref name="radiansPerSecond"/>: its
    /// stall torque when still, falling to the peak-power torque at the slow
    /// pace, constant power up to the peak pace, and fading to nothing at the
    /// free speed.
    /// </summary>
    public static double CrankTorque(double radiansPerSecond)
    {
        // Zero, negative and NaN speeds all fail this test and get the full stall torque, so a
        // crank turned backwards holds as hard as one at rest.
        if (!(radiansPerSecond > 0)) return CrankStallTorque;
        // The slow pace is 0.2 × 2π ≈ 1.2566 rad/s. Below it, torque runs in a straight line from
        // 72,000 N·m down to 80,000 / 1.2566 ≈ 63,662 N·m, meeting the constant-power branch with
        // no jump. Halfway, at 0.628 rad/s, it gives about 67,831 N·m.
        if (radiansPerSecond < CrankSlowTurnsPerSecond * 2.0 * System.Math.PI)
            return CrankStallTorque + (CrankPeakWatts / (CrankSlowTurnsPerSecond * 2.0 * System.Math.PI) - CrankStallTorque) * radiansPerSecond / (CrankSlowTurnsPerSecond * 2.0 * System.Math.PI);
        // Power stays constant up to 2π ≈ 6.2832 rad/s, where torque is 80,000 / 6.2832 ≈ 12,732
        // N·m.
        if (radiansPerSecond <= CrankPeakTurnsPerSecond * 2.0 * System.Math.PI) return CrankPeakWatts / radiansPerSecond;
        // The fade runs from 2π to the free speed of 4π, a span of exactly one peak pace, so
        // dividing by the peak pace gives a share from 1 down to 0. The share reaches 0 at the
        // free speed only while the free speed is twice the peak pace. The clamp keeps speeds past
        // 4π at zero rather than negative.
        var remaining = System.Math.Clamp((CrankFreeRadiansPerSecond - radiansPerSecond) / (CrankPeakTurnsPerSecond * 2.0 * System.Math.PI), 0.0, 1.0);
        // At 1.5 turns a second (9.4248 rad/s) the share is 0.5 and the torque about 6,366 N·m.
        return CrankPeakWatts / (CrankPeakTurnsPerSecond * 2.0 * System.Math.PI) * remaining;
    }

    /// <summary>
    /// The torque the current gives a water wheel turning at
    /// <paramref name="radiansPerSecond"/>, pushing on the middle of the
    /// dipped part of its paddles.
    /// </summary>
    public static double WaterTorque(MechanismPart wheel, double radiansPerSecond)
    {
        // Non-finite inputs become zero so the torque is always finite. A negative flow is kept
        // and pushes the wheel the other way.
        var currentMps = double.IsFinite(wheel.FlowMps) ? wheel.FlowMps : 0.0;
        var radiusM = double.IsFinite(wheel.RadiusM) ? System.Math.Max(0.0, wheel.RadiusM) : 0.0;
        // The dip is held within the radius so the push centre below never lies past the axle.
        var dipM = double.IsFinite(wheel.DipM) ? System.Math.Clamp(wheel.DipM, 0.0, radiusM) : 0.0;
        var widthM = double.IsFinite(wheel.WidthM) ? System.Math.Max(0.0, wheel.WidthM) : 0.0;
        var radians = double.IsFinite(radiansPerSecond) ? radiansPerSecond : 0.0;
        // The push acts at the middle of the dipped band: a wheel of radius 2 m dipped 0.5 m is
        // pushed at 1.75 m.
        var centreM = radiusM - dipM / 2.0;
        // Force goes with |current| × (current − paddle speed at the centre), so it keeps the sign
        // of the slip and brakes the wheel once the paddles outrun the water. Take a 1 m wide
        // wheel dipped 0.5 m, standing still in a 1.5 m/s current: 711.11 × 1,000 × 1 × 0.5 × 1.5
        // × 1.5 = 800,000 N. The force falls to zero at 1.5 / 1.75 ≈ 0.857 rad/s.
        var land = WaterPushScale * WaterDensity * widthM * dipM * System.Math.Abs(currentMps)
            * (currentMps - radians * centreM);
        // With the 1.75 m centre that force gives 1,400,000 N·m.
        return land * centreM;
    }

    /// <summary>
    /// How many times the pull on one end of a wrapped belt or rope may
    /// exceed the other before it slips — the capstan law over
    /// <paramref name="wrapRadians"/>.
    /// </summary>
    public static double GripRatio(double wrapRadians) => System.Math.Exp(0.35 * System.Math.Max(0.0, wrapRadians));

    /// <summary>
    /// Newtons of slack that take nothing up against <paramref name="pullN"/>
    /// over a wrap of <paramref name="wrapRadians"/> — the carried load /
    /// <see cref="GripRatio"/> − 1.
    /// </summary>
    public static double SlackNeededN(double pullN, double wrapRadians) =>
        pullN / System.Math.Max(1e-9, GripRatio(wrapRadians) - 1.0);

    /// <summary>
    /// What a kind of belt will hold: its width in metres by its thickness by
    /// its strength, across its strips, and for the share a splice leaves.
    /// </summary>
    public static double BeltStrengthN(Brarato.Core.Items.BeltInfo belt, bool spliced = true) =>
        belt.WidthCm / 100.0 * (belt.ThicknessMm / 1_000.0) * belt.StrengthMpa * 1_000_000.0
        * PlayStrengthScale * (spliced ? SpliceShare : 1.0);

    /// <summary>
    /// As <see cref="BeltStrengthN"/> for a rope: its working area by its
    /// strength across its strands, weakened when the smallest wheel it runs
    /// over is less than <see cref="RopeBendTimes"/> times its own thickness.
    /// </summary>
    public static double RopeStrengthN(Brarato.Core.Items.RopeInfo rope, double smallestWheelCm)
    {
        // Ropes always count as spliced here. A 2 cm rope at 50 MPa holds 0.8 × π × 0.01² × 50e6 ×
        // 60 × 0.85 ≈ 640,885 N.
        var diameterM = rope.ThicknessCm / 100.0;
        var held = RopeWorkingShare * System.Math.PI * (diameterM / 2.0) * (diameterM / 2.0) * rope.StrengthMpa * 1_000_000.0
            * RopePlayStrengthScale * SpliceShare;
        // A non-finite or negative wheel size leaves the rope at full strength. Smaller wheels
        // weaken it in proportion: a 20 cm wheel under that 2 cm rope halves it to about 320,442
        // N, and a wheel of 40 cm or more costs nothing.
        var wheel = !double.IsFinite(smallestWheelCm) || smallestWheelCm < 0 ? 1.0
            : System.Math.Min(1.0, smallestWheelCm / (RopeBendTimes * rope.ThicknessCm));
        return held * wheel;
    }

    /// <summary>
    /// Kilograms a metre of a rope item weighs; zero for anything that is not
    /// a rope of some length.
    /// </summary>
    public static double RopeKgPerMetre(Brarato.Core.Items.ItemType item)
    {
        // A missing rope, or a length of zero or less, gives zero, which also avoids dividing by
        // zero.
        var rope = item.Rope;
        return rope != null && rope.LengthM > 0 ? item.UnitKg / rope.LengthM : 0.0;
    }

    /// <summary>
    /// Newtons a wheel of a given strength bears at
    /// <paramref name="loadFactor"/>.
    /// </summary>
    public static double WheelBearsN(double strengthMpa, double loadFactor) => WheelKgPerMpa * strengthMpa * loadFactor * Gravity;

    /// <summary>
    /// Newtons a piece of a given strength bears.
    /// </summary>
    public static double PieceBearsN(double strengthMpa) => PieceKgPerMpa * strengthMpa * Gravity;

    /// <summary>
    /// Which axis a facing lies along: 0 along Z, 2 along X — whichever its
    /// horizontal part points at further.
    /// </summary>
    public static int AxleFor(float yaw)
    {
        // The facing vector for yaw 0 points along −Z and gives 0, and yaw π/2 points along −X and
        // gives 2. At exactly 45° the tie goes to 0.
        var (fx, fz) = (-System.MathF.Sin(yaw), -System.MathF.Cos(yaw));
        return System.MathF.Abs(fz) >= System.MathF.Abs(fx) ? 0 : 2;
    }

    /// <summary>
    /// What a span of work costs in food: the work done, or at least what a
    /// hand does over the seconds it takes.
    /// </summary>
    public static double FoodJ(double workJ, double seconds) =>
        System.Math.Max(workJ, 20_000.0 * seconds) / HandPowerScale / 0.25;

    /// <summary>
    /// What each surface costs a rolling body.
    /// </summary>
    public static readonly IReadOnlyList<double> GroundRolling = [0.01, 0.04, 0.1, 0.04];

    /// <summary>
    /// What each surface lets a body climb on wood.
    /// </summary>
    public static readonly IReadOnlyList<double> WoodGrip = [0.4, 0.45, 0.5, 0.1];

    /// <summary>
    /// What each surface lets a body climb on stone.
    /// </summary>
    public static readonly IReadOnlyList<double> StoneGrip = [0.55, 0.55, 0.6, 0.15];
}
