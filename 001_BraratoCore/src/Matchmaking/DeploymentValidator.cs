using Brarato.Core.Contracts;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;

namespace Brarato.Core.Matchmaking;

/// <summary>Decide whether a matched group's deployment is coherent.
///
/// Checks who turned up against what each ship and each station can hold: that every pilot
/// owns the ship they fly, that every crew member sits in a free station of a ship that is
/// deploying and is permitted aboard it, and that every carried ship fits a free hangar bay.</summary>
public static class DeploymentValidator
{
    public const int MaxGroupSize = 4;

    /// <summary>
    /// 0 for a queue with no fixed size. Validate then skips the size match and only MaxGroupSize
    /// applies.
    /// </summary>
    public static int RequiredSize(QueueType q) => q switch
    {
        QueueType.Solo  => 1,
        QueueType.Duo   => 2,
        QueueType.Trio  => 3,
        QueueType.Squad => 4,
        _ => 0,
    };

    /// <summary>All errors, not just the first: two problems in one group is the same
    /// rejection as one, but every problem is reported.</summary>
    public static DeploymentValidation Validate(MatchTicket t)
    {
        var errors = new List<(Guid PlayerId, string Code)>();

        // Returns at once with a single error, since no other check can say anything about an
        // empty group.
        if (t.Players.Count == 0) return new(false, [(Guid.Empty, "empty_group")]);
        // Guid.Empty marks a group-wide error not tied to one player.
        if (t.Players.Count > MaxGroupSize) errors.Add((Guid.Empty, "group_too_large"));

        var needed = RequiredSize(t.Queue);
        if (needed != 0 && needed != t.Players.Count) errors.Add((Guid.Empty, "queue_size_mismatch"));
        // Later lookups are keyed by PlayerId, so a repeated player would silently merge.
        if (t.Players.Select(p => p.PlayerId).Distinct().Count() != t.Players.Count)
            errors.Add((Guid.Empty, "duplicate_player"));

        var ships = t.Ships.GroupBy(s => s.ShipId).ToDictionary(g => g.Key, g => g.First());
        var deploying = t.Players.Select(p => p.PlayerId).ToHashSet();
        var deployedIn = new Dictionary<Guid, MatchShip>();
        var deployedShips = new HashSet<Guid>();
        // Occupancy per ship station. The pilot seat is set to 1 here, so crew asking for Pilot
        // find it taken.
        var seated = new Dictionary<(Guid ShipId, CrewStation Station), int>();

        // --- pilots ---------------------------------------------------------------------
        foreach (var p in t.Players)
        {
            var a = p.Assignment;

            // Each player must be exactly one of pilot or crew. Crew pass the third check and are
            // handled below.
            if (a.ShipId is null && a.CrewOfPlayerId is null) { errors.Add((p.PlayerId, "no_assignment")); continue; }
            if (a.ShipId is not null && a.CrewOfPlayerId is not null) { errors.Add((p.PlayerId, "ambiguous_assignment")); continue; }
            if (a.ShipId is not Guid shipId) continue;

            if (!ships.TryGetValue(shipId, out var ship))                    { errors.Add((p.PlayerId, "ship_not_found")); continue; }
            if (ship.OwnerId != p.PlayerId)                                  { errors.Add((p.PlayerId, "not_ship_owner")); continue; }
            // Runs after the ownership check, so a second claim on the same ship is rejected.
            if (!deployedShips.Add(shipId))                                  { errors.Add((p.PlayerId, "ship_deployed_twice")); continue; }
            if (ship.Stations.GetValueOrDefault(CrewStation.Pilot) < 1)      { errors.Add((p.PlayerId, "no_pilot_seat")); continue; }

            // Only pilots passing every check enter deployedIn. Their crew and carried ships
            // otherwise get their own host or carrier errors, so one fault can report several.
            deployedIn[p.PlayerId] = ship;
            seated[(shipId, CrewStation.Pilot)] = 1;
        }

        // --- crew -----------------------------------------------------------------------
        foreach (var p in t.Players.Where(p => p.Assignment.CrewOfPlayerId is not null && p.Assignment.ShipId is null))
        {
            var host = p.Assignment.CrewOfPlayerId!.Value;
            var station = p.Assignment.Station.GetValueOrDefault();

            if (station == CrewStation.None)                          { errors.Add((p.PlayerId, "invalid_station")); continue; }
            // Nobody can crew themselves, and the host must be a pilot accepted above.
            if (host == p.PlayerId || !deploying.Contains(host) || !deployedIn.TryGetValue(host, out var s))
                                                                      { errors.Add((p.PlayerId, "host_not_deploying")); continue; }
            // The check that makes ally pairing a server fact rather than anyone's word.
            if (s.PermittedCrew is not null && !s.PermittedCrew.Contains(p.PlayerId))
                                                                      { errors.Add((p.PlayerId, "not_permitted")); continue; }
            var slot = (s.ShipId, station);
            var n = seated.GetValueOrDefault(slot) + 1;
            // For example, with two Gunner stations the third gunner is refused.
            if (n > s.Stations.GetValueOrDefault(station))            { errors.Add((p.PlayerId, "station_unavailable")); continue; }
            seated[slot] = n;
        }

        // --- hangars --------------------------------------------------------------------
        // Largest ships first, each into the tightest bay that fits, and a bay taken is gone.
        var carried = t.Players
            .Where(p => p.Assignment.ShipId is not null && p.Assignment.CarriedByPlayerId is not null)
            .ToList();
        // What is left in each carrier's bays.
        var bays = new Dictionary<Guid, List<Int3>>();

        // Ties break by PlayerId, so the same ticket always yields the same errors. Unknown or
        // unbounded ships sort last.
        foreach (var p in carried.OrderByDescending(p => ships.TryGetValue(p.Assignment.ShipId!.Value, out var s) ? s.Bounds?.Volume ?? 0 : 0).ThenBy(p => p.PlayerId))
        {
            var carrierId = p.Assignment.CarriedByPlayerId!.Value;
            // The carrier must be an accepted pilot and cannot carry itself.
            if (carrierId == p.PlayerId || !deployedIn.TryGetValue(carrierId, out var carrier))
                { errors.Add((p.PlayerId, "carrier_not_deploying")); continue; }
            if (carrier.PermittedCrew is not null && !carrier.PermittedCrew.Contains(p.PlayerId))
                { errors.Add((p.PlayerId, "not_permitted")); continue; }

            // Each carrier's bays are copied once, so removals never touch HangarBays. No bays
            // means every carried ship fails.
            if (!bays.TryGetValue(carrierId, out var free)) bays[carrierId] = free = [.. carrier.HangarBays ?? []];
            var bounds = ships.GetValueOrDefault(p.Assignment.ShipId!.Value)?.Bounds ?? new Int3(int.MaxValue, int.MaxValue, int.MaxValue);
            // Casting to Int3? makes "no bay fits" null rather than a default Int3.
            if (free.Where(b => Carriers.Fits(bounds, b)).OrderBy(b => b.Volume).Cast<Int3?>().FirstOrDefault() is not Int3 hangar)
                { errors.Add((p.PlayerId, "no_hangar_space")); continue; }
            // Removes one matching bay, so two identical bays still hold two ships.
            free.Remove(hangar);
        }

        return new DeploymentValidation(errors.Count == 0, errors);
    }
}
