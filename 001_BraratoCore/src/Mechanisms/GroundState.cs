/*
 * Immutable ground snapshot pairing each bearing Foot with its Support, plus weight.
 */
using System.Collections.Generic;

namespace Brarato.Core.Mechanisms;

public sealed record GroundState(
    bool Supported,
    float Y,
    IReadOnlyList<(Foot Foot, Support Support)> Bearing,
    double WeightN);
