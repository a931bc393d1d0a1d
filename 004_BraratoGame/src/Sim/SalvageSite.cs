using Godot;

namespace Brarato.Game.Sim;

/// <summary>
/// Authored derelict wreck (salvage hotspot) with its own charges and loot
/// table id.
/// </summary>
public readonly record struct SalvageSite(
    int Id,
    int PoiId,
    Vector3 Pos,
    float Radius,
    string TableId,
    int Charges);
