/*
 * Immutable value record for a hazard, holding its HazardType, position, radius and Dps value; two
 * instances are equal when every field matches.
 */
using System.Runtime.CompilerServices;
using Godot;

namespace Brarato.Game.Sim;

public readonly record struct Hazard(
    int Id,
    HazardType Type,
    Vector3 Pos,
    float Radius,
    float Dps
);
