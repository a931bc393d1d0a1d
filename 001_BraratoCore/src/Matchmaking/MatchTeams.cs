using Brarato.Core.Ships;

namespace Brarato.Core.Matchmaking;

/// <summary>Reads a ticket the way a viewport does: who is flying and who is crewing.
///
/// A ticket says *who* is crewing which ship; the ship says *what* it is rated.
/// This joins the two, so that the form the rules take
/// (<see cref="CrewSplit.Team"/>, per ship) and the scale the matchmaker works at
/// (whole tickets) meet — see <see cref="MatchShip.Rating"/>.</summary>
public static class MatchTeams
{
    /// <summary>Ships as <see cref="CrewSplit.Team"/> wants them. A player who flies nothing
    /// contributes no ship; <see cref="Of"/> counts however many of them there are.</summary>
    public static IEnumerable<CrewedShip> Ships(MatchTicket t)
    {
        // Repeated ShipIds collapse to their first entry, so ToDictionary never throws on a
        // duplicate.
        var ships = t.Ships.GroupBy(s => s.ShipId).ToDictionary(g => g.Key, g => g.First());
        foreach (var p in t.Players.Where(p => p.Assignment.ShipId.HasValue))
        {
            // The pilot plus every shipless player naming them as host. For example, a pilot with
            // two crew gives Crew 3. Assignments are not validated here.
            var crew = 1 + t.Players.Count(c => c.Assignment.ShipId is null
                                             && c.Assignment.CrewOfPlayerId == p.PlayerId);
            // A ship id absent from Ships still yields a ship, rated 0, so its crew is still
            // counted.
            yield return new CrewedShip(ships.TryGetValue(p.Assignment.ShipId!.Value, out var s) ? s.Rating : 0, crew);
        }
    }

    /// <summary>A side, from the tickets that make it up — the same formula
    /// <see cref="CrewSplit.Effective"/> applies per ship, taken over the whole side.</summary>
    public static TeamStrength Of(IEnumerable<MatchTicket> tickets, TierRules rules)
    {
        var list = tickets.ToList();
        var ships = list.SelectMany(Ships).ToList();
        // Players in no ship's crew. For example, four players with one pilot and one crew give 4
        // − 2 = 2. Crew whose host flies nothing land here too.
        var others = list.Sum(t => t.PlayerCount) - ships.Sum(s => s.Crew);
        return CrewSplit.Team(ships, rules, others);
    }
}
