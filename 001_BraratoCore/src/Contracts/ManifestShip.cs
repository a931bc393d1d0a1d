/*
 * Immutable description of one ship entering a raid, with per-module hit points, cargo, ammo and
 * crew.
 */
using System;
using System.Collections.Generic;
using Brarato.Core.Ships;

namespace Brarato.Core.Contracts;

/// <summary>
/// Record equality compares the dictionary and lists by reference, not by their contents.
/// </summary>
public sealed record ManifestShip(
    Guid ShipId,
    Guid OwnerId,
    string Name,
    Blueprint Blueprint,
    Dictionary<int, float> ModuleHp,
    List<ItemStack> Cargo,
    List<ItemStack> Ammo,
    List<CrewAssignment> Crew);
