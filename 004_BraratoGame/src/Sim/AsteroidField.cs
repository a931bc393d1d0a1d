using Godot;

namespace Brarato.Game.Sim;

/// <summary>
/// Authored asteroid field placed by the design palette. Each field covers
/// a finite-radius patch of the world around <see cref="Center"/>, shaped by
/// <see cref="Flatten"/> and filled according to <see cref="Density"/> and
/// <see cref="Seed"/>.
/// </summary>
public readonly record struct AsteroidField(
    int Id,
    Vector3 Center,
    float Radius,
    float Flatten,
    float Density,
    int Seed);
