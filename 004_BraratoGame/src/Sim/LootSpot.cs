/*
 * Immutable value record for a loot spot, holding a PoiId, position, tier and TableId string;
 * equality also compares that string.
 */
using System.Runtime.CompilerServices;
using Godot;

namespace Brarato.Game.Sim;

public readonly record struct LootSpot(
    int Id,
    int PoiId,
    Vector3 Pos,
    int Tier,
    string TableId
);
