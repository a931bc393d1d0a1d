/*
 * Immutable per-ship raid result: outcome plus module hit points, cargo and ammo.
 */
using System;
using System.Collections.Generic;

namespace Brarato.Core.Contracts;

public sealed record ShipRaidResult(
    Guid ShipId,
    ShipOutcome Outcome,
    Dictionary<int, float> ModuleHp,
    List<ItemStack> Cargo,
    List<ItemStack> Ammo);
