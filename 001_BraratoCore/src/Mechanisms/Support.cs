using System.Numerics;
using Brarato.Core.Items;

namespace Brarato.Core.Mechanisms;

/// <summary>
///     Ground at a height under a body: where it stands, which way a slope falls, how steep it is, and what
///     the ground is, found together.
/// </summary>
public readonly record struct Support(float Top, Vector2 Downhill, float Slope, ushort Block, GroundKind Kind);
