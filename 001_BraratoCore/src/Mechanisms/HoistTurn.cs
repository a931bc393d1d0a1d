/*
 * Record of one hoist turn: rope, speed, tension, three status flags, wheel pushes and split
 * parts.
 */
using System.Collections.Generic;
using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

public sealed record HoistTurn(Rope Rope, double SpeedMps, double TensionN, bool Snapped, bool Stalled,
                               bool Straining, IReadOnlyList<WheelPush> Pushes, IReadOnlyList<MechanismPart> Split);
