using System;
using System.Collections.Generic;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// One moment of a mechanism's life: the speed it has and what the test saw it do.
/// </summary>
public sealed record MechanismStep
{
    /// <summary>Speed along the ground, in metres per second.</summary>
    public double SpeedMps { get; init; }

    /// <summary>The driven rim's speed, in metres per second — what the engine did, wheel or
    /// not. With the handle worked hard and the wheel hanging clear, SpeedMps is zero, and
    /// every verdict that prices capacity would not know the wheel was worked at all. This is
    /// the thing those verdicts are reading instead.</summary>
    public double DriveRimMps { get; init; }

    /// <summary>True when the driver met a bearing it could not turn over.</summary>
    public bool Slipping { get; init; }

    /// <summary>True when the needed torque was beyond any speed — even zero.</summary>
    public bool Stalled { get; init; }

    /// <summary>True when the rider was back working the crank by their own hand.</summary>
    public bool RunningBack { get; init; }

    /// <summary>True when the crank went back to being worked after the push that took over.</summary>
    public bool Straining { get; init; }

    /// <summary>The lift the drive line took, in newtons.</summary>
    public double LiftN { get; init; }

    /// <summary>The drag the bearing and the gears returned, in newtons.</summary>
    public double DragN { get; init; }

    /// <summary>The tension on the tight side of the line, in newtons; the snap number.</summary>
    public double TightN { get; init; }

    /// <summary>The tension on the slack side of the line, in newtons.</summary>
    public double SlackN { get; init; }

    /// <summary>True when this change of speed broke something.</summary>
    public bool Snapped { get; init; }

    /// <summary>The cranks turned, if any.</summary>
    public IReadOnlyList<CrankTurn> Cranks { get; init; } = Array.Empty<CrankTurn>();

    /// <summary>The pushes absorbed, if any.</summary>
    public IReadOnlyList<WheelPush> Pushes { get; init; } = Array.Empty<WheelPush>();

    /// <summary>Parts the snap released into the string.</summary>
    public IReadOnlyList<MechanismPart> Split { get; init; } = Array.Empty<MechanismPart>();
}
