using Brarato.Core.Contracts;
using Brarato.Core.Ships;

namespace Brarato.Core.Matchmaking;

/// <summary>One queued group. It's all the matchmaker needs and all anyone outside it sees
/// of a player.</summary>
/// <param name="PartyId"><see langword="null"/> for a solo queue-up. A solo player is simply a
/// group of one — tickets without a party and tickets of one are not treated differently.</param>
public sealed record MatchTicket(
    Guid TicketId,
    Guid? PartyId,
    string RaidType,
    QueueType Queue,
    string Region,
    DateTimeOffset EnqueuedAt,
    IReadOnlyList<MatchPlayer> Players,
    IReadOnlyList<MatchShip> Ships)
{
    /// <summary>
    /// Everyone on the ticket, pilots and crew alike. This differs from ShipCount, which counts
    /// only players with a ship assigned.
    /// </summary>
    public int PlayerCount => Players.Count;

    /// <summary>How many players brought a ship.</summary>
    public int ShipCount => Players.Count(p => p.Assignment.ShipId.HasValue);

    /// <summary>This ticket's strength taken as a side of its own.</summary>
    public TeamStrength Team(TierRules rules) => MatchTeams.Of([this], rules);
}
