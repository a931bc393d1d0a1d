/*
 * Immutable value record for a point of interest, holding its PoiKind, name, position, rotation
 * and radius; two instances are equal when every field matches.
 */
using System.Runtime.CompilerServices;
using Godot;

namespace Brarato.Game.Sim;

public readonly record struct Poi(
    int Id,
    PoiKind Kind,
    string Name,
    Vector3 Pos,
    Quaternion Rot,
    float Radius
);
