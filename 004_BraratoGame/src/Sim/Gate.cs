/*
 * Immutable value record for a gate, holding a name, position, radius and ChargeSeconds; two
 * instances are equal when every field matches.
 */
using System.Runtime.CompilerServices;
using Godot;

namespace Brarato.Game.Sim;

public readonly record struct Gate(
    int Id,
    string Name,
    Vector3 Pos,
    float Radius,
    float ChargeSeconds
);
