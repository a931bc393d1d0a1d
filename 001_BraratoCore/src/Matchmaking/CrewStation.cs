using System.Collections.Concurrent;
using Brarato.Core.Contracts;
using Brarato.Core.Ships;

namespace Brarato.Core.Matchmaking;

/// <summary>A ship's stations and its permitted crew, for slot-fit checking.</summary>
/// <param name="OwnerId">whose ship it is.</param>
/// <param name="PermittedCrew">null = open to whoever is flown.</param>
/// <param name="HangarBays">hangar bay coordinates, if the ship has any.</param>
public sealed record MatchShip(
    Guid ShipId,
    Guid OwnerId,
    IReadOnlyDictionary<CrewStation, int> Stations,
    IReadOnlySet<Guid>? PermittedCrew = null,
    IReadOnlyList<Int3>? HangarBays = null,
    Int3? Bounds = null,
    // The ship's rating; 0 when not supplied.
    float Rating = 0f);

/// <summary>A player flying a matched ship, with their party assignment.</summary>
public sealed record MatchPlayer(Guid PlayerId, PartyAssignmentDto Assignment);
