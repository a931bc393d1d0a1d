/*
 * Immutable value record for an NPC spawn with faction, role and position; PoiId becomes 0
 * whenever a caller omits it.
 */
using System.Runtime.CompilerServices;
using Godot;

namespace Brarato.Game.Sim;

public readonly record struct NpcSpawn(
    int Id,
    string Faction,
    string Role,
    Vector3 Pos,
    int PoiId = 0
);
