using Brarato.Core.Content;
using Brarato.Core.Contracts;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;

namespace Brarato.Core.Matchmaking;

public sealed record RaidCapacity(int MaxPlayers, int MaxShips, int MinPlayers);

/// <summary>
/// Per-raid-type sizes the queue assembles teams toward. Raids are streaming
/// pick-ups, not match sessions: there is no "ready" step. A team goes when it
/// is full, and also at a smaller size once it has been waiting long enough.
/// </summary>
public sealed record MatchmakingRules
{
    public IReadOnlyDictionary<string, RaidCapacity> Capacities { get; init; } =
        new Dictionary<string, RaidCapacity>();

    public RaidCapacity DefaultCapacity { get; init; } = new(12, 10, 1);

    /// <summary>After this long waiting on one type, match across queue types.</summary>
    public TimeSpan MixQueuesAfter { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// After this long a team may go as soon as it reaches half a raid, so a
    /// type with little demand still runs.
    /// </summary>
    public TimeSpan StartHalfFullAfter { get; init; } = TimeSpan.FromSeconds(45);

    /// <summary>After this long a team may go as soon as it reaches the minimum.</summary>
    public TimeSpan StartAtMinimumAfter { get; init; } = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Participant-tier compatibility, shared with the match queue.
    /// </summary>
    public TierRules Tiers { get; init; } = null!;

    public RaidCapacity CapacityFor(string raidType) =>
        Capacities.TryGetValue(raidType, out var capacity) ? capacity : DefaultCapacity;

    public static MatchmakingRules FromContent(GameContent content)
    {
        var capacities = content.Raids.Values
            // Base raids define their room directly; a raid always needs at
            // least one player to start.
            .Select(raid => (raid.Id, Capacity: new RaidCapacity(
                raid.MaxPlayers,
                raid.MaxShips,
                Math.Max(1, raid.MinPlayers))))
            // Custom modes with layouts take their capacity from those layouts.
            .Concat(content.RaidModes.Values
                .Where(m => m.Layouts.Count > 0)
                .Select(mode => (mode.Id, Capacity: RaidModes.Capacity(mode, content.Raids))))
            .ToDictionary(x => x.Id, x => x.Capacity);

        return new MatchmakingRules
        {
            Tiers = TierRules.For(content),
            Capacities = capacities
        };
    }
}

/// <summary>One formed raid, ready to be handed to the instance director.</summary>
public sealed record AssembledRaid(
    string RaidType,
    string Region,
    IReadOnlyList<MatchTicket> Tickets)
{
    public int PlayerCount => Tickets.Sum(t => t.PlayerCount);

    public int ShipCount => Tickets.Sum(t => t.ShipCount);
}

public sealed record MatchmakingResult(
    IReadOnlyList<AssembledRaid> Raids,
    IReadOnlyList<MatchTicket> Waiting,
    IReadOnlyList<(MatchTicket Ticket, DeploymentValidation Validation)> Rejected);

/// <summary>
/// Match-agnostic, deterministic assembler. Same input, same output: tickets are
/// stable-sorted by <c>(EnqueuedAt, TicketId)</c> before anything reads them.
///
/// Raids accept partial fills.
/// </summary>
public static class MatchmakingAssembler
{
    public static MatchmakingResult Assemble(
        IEnumerable<MatchTicket> tickets, DateTimeOffset now, MatchmakingRules rules)
    {
        var raids = new List<AssembledRaid>();
        var waiting = new List<MatchTicket>();
        var rejected = new List<(MatchTicket, DeploymentValidation)>();

        var eligible = new List<MatchTicket>();
        // The stable sort runs before grouping. GroupBy keeps source order inside each group, so
        // pool[0] is always the group's oldest ticket.
        foreach (var t in tickets
            .OrderBy(t => t.EnqueuedAt)
            .ThenBy(t => t.TicketId))
        {
            var validation = DeploymentValidator.Validate(t);
            if (validation.IsValid)
            {
                eligible.Add(t);
            }
            else
            {
                rejected.Add((t, validation));
            }
        }

        // A raid is a run, not a league: the queue only ever merges players
        // running the same raid type in the same region.
        foreach (var group in eligible.GroupBy(t => (t.RaidType, t.Region)))
        {
            var cap = rules.CapacityFor(group.Key.RaidType);
            var pool = group.ToList();

            while (pool.Count > 0)
            {
                var anchor = pool[0];
                var age = now - anchor.EnqueuedAt;
                var mixFallback = age >= rules.MixQueuesAfter;
                var batch = new List<MatchTicket>();
                var players = 0;
                var ships = 0;

                foreach (var t in pool)
                {
                    if (!Compatible(anchor, t, mixFallback, now, rules))
                    {
                        continue;
                    }
                    if (!TierCompatible(anchor, t, age, rules))
                    {
                        continue;
                    }

                    // First fit in age order. A ticket that would overflow players or ships is
                    // skipped, so a later, smaller ticket can still fill the gap. If the anchor
                    // alone exceeds the cap, the batch can form without it.
                    if (players + t.PlayerCount > cap.MaxPlayers
                        || ships + t.ShipCount > cap.MaxShips)
                    {
                        continue;
                    }

                    batch.Add(t);
                    players += t.PlayerCount;
                    ships += t.ShipCount;
                }

                // The longer the anchor has been waiting, the fewer players
                // the team needs before it goes.
                var goal = age >= rules.StartAtMinimumAfter
                    ? cap.MinPlayers
                    : age >= rules.StartHalfFullAfter
                        ? Math.Max(cap.MinPlayers, (cap.MaxPlayers + 1) / 2)
                        : cap.MaxPlayers;

                // An empty batch never starts, even when the goal is zero or less.
                if (batch.Count > 0 && (players >= goal || players >= cap.MaxPlayers))
                {
                    raids.Add(new AssembledRaid(group.Key.RaidType, group.Key.Region, batch));
                    // Removal goes by batch.Contains, so every ticket placed in the raid leaves
                    // the pool at once. The loop only ends when each eligible ticket has been
                    // either assembled or moved to waiting.
                    pool.RemoveAll(batch.Contains);
                }
                else
                {
                    // An anchor that can't start yet is parked in waiting and dropped from the
                    // pool. The next-oldest ticket then gets its turn as anchor.
                    waiting.Add(anchor);
                    pool.RemoveAt(0);
                }
            }
        }

        return new MatchmakingResult(raids, waiting, rejected);
    }

    /// <summary>
    /// Tier compatibility, same rule as the match queue: tickets pair within the
    /// tier spread, which widens and then opens fully as the anchor waits.
    /// </summary>
    public static bool TierCompatible(
        MatchTicket anchor, MatchTicket t, TimeSpan anchorWait, MatchmakingRules rules)
    {
        var tiers = rules.Tiers;
        // Rules built without FromContent leave Tiers null, and the tier check is then off. A
        // ticket always matches itself.
        if (tiers is null || ReferenceEquals(anchor, t))
        {
            return true;
        }

        var match = tiers.Matchmaking;
        if (anchorWait.TotalSeconds >= match.OpenAfterSeconds)
        {
            return true;
        }

        var spread = anchorWait.TotalSeconds >= match.WidenAfterSeconds
            ? match.WideTierSpread
            : match.TierSpread;
        // Example: tiers 3 and 5 with a spread of 1 do not pair until the wider spread applies.
        return Math.Abs(anchor.Team(tiers).Tier - t.Team(tiers).Tier) <= spread;
    }

    private static bool Compatible(
        MatchTicket anchor, MatchTicket t, bool anchorMixes, DateTimeOffset now, MatchmakingRules rules)
    {
        if (t.Queue == anchor.Queue || t.Queue == QueueType.Flexible
            || anchor.Queue == QueueType.Flexible)
        {
            return true;
        }

        // Both sides must have waited MixQueuesAfter: the anchor (passed in as anchorMixes) and
        // this ticket, measured from its own EnqueuedAt. Flexible tickets pair with any queue
        // without waiting.
        return anchorMixes && (now - t.EnqueuedAt) >= rules.MixQueuesAfter;
    }
}
