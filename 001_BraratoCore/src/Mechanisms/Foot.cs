/*
 * Immutable record, compared by value, holding one foot's placement, shape and contact properties.
 */
using System.Numerics;
using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

public sealed record Foot(
    BlockPos Offset,
    FootKind Kind,
    TurnedBox Box,
    float Bottom,
    Vector3 Contact,
    Vector3 Rolls,
    double PinShare,
    int Sense,
    bool Stone,
    double ScrubM);
