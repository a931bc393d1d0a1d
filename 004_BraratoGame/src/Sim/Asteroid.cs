/*
 * Immutable value record for one asteroid, holding an id, position, radius, rotation and a shape
 * byte; two instances are equal when every field matches.
 */
using System.Runtime.CompilerServices;
using Godot;

namespace Brarato.Game.Sim;

public readonly record struct Asteroid(int Id, Vector3 Pos, float Radius, Quaternion Rot, byte Shape);
