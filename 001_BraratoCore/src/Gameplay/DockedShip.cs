using Brarato.Core.Ships;

namespace Brarato.Core.Gameplay;

/// <summary>A ship held in a port's storage bays.</summary>
public sealed record DockedShip(ulong ShipId, int BaySlot, ShipStats Stats);
