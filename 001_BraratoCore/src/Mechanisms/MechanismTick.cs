namespace Brarato.Core.Mechanisms;

/// <summary>
/// How fast a crank turned in a tick, and the work put into it.
/// </summary>
public readonly record struct CrankTurn(MechanismPart Crank, double TurnsPerSecond, double WorkJ);

/// <summary>
/// What one wheel's push is in the tick at hand.
/// </summary>
public readonly record struct WheelPush(MechanismPart Wheel, double PushN);
