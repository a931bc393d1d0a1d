namespace Brarato.Core.Ships;

/// A player's personal ship with its crew count. Crewing the same vessel with one player or three is the
/// same ship, so each player's RATING (and tier) is their share of what the ship is worth. A 1000 ship
/// crewed by four shows as 250 each.
public readonly record struct CrewedShip(float Rating, int Crew);

/// <summary>
/// A group's combined ship strength. TeamRating (how valuable the ship IS) sets the raid and its payout;
/// PerPlayer (rating shared across however many actually crew) is what the per-player choices drift to.
/// </summary>
/// <param name="TeamRating">rating of everything crewed — the pooled ship, the raid's value.</param>
/// <param name="Players">crew plus assigned auto-gunners.</param>
/// <param name="PerPlayer">rating split across them — the ship's attack + shield as each player flies it.</param>
/// <param name="MaxPersonalTier">the best own-ship (solo) tier on the group.</param>
/// <param name="Tier">the team's official tier.</param>
/// <param name="TierF">the team's fractional tier — the same on-scale number the player's own solo tier is,
/// so it compares to one. It never drops below <c>Tier</c>.</param>
/// <param name="Allowance">pooled team budget — this is what the build and crew limits draw against.</param>
public sealed record TeamStrength(float TeamRating, int Players, float PerPlayer, int MaxPersonalTier,
    int Tier, float TierF, float Allowance)
{
    /// <summary>
    /// An empty team is tier 1 rather than 0, and its zero Allowance makes BudgetUse come out as 0.
    /// </summary>
    public static readonly TeamStrength None = new(0, 0, 0, 1, 1, 1, 0);

    /// <summary>TeamRating as a fraction of the available budget (informational).</summary>
    public float BudgetUse => Allowance > 0 ? TeamRating / Allowance : 0f;

    public string TierLabel => TierRules.Roman(Tier);
}

/// <summary>Team rating from the group's personal ships, tier from the team's mean ship strength.</summary>
public static class CrewSplit
{
    /// <summary>
    /// One player's share of a ship's rating, tier = <c>PersonalTier(rating, crew)</c>.
    /// </summary>
    public static float PersonalRating(float shipRating, int crew) => shipRating / Math.Max(1, crew);

    /// <summary>The ship tier from its strength and crew size — one rating split evenly across the crew.</summary>
    public static int PersonalTier(float shipRating, int crew, TierRules rules)
        => rules.TierOf(PersonalRating(shipRating, crew));

    /// <summary>
    /// The team's rating is the group's pooled ship — <b>every</b> ship flown together is one ship, tiers
    /// never add. Tier is the tier of the pooled mean rating, floored at <c>maxPersonalTier - 1</c> (a
    /// veteran anchors their own hull); TierF is the fractional tier of that mean, never below Tier — so the
    /// team tier lands <b>on the player's own tier scale</b>. <paramref name="ships"/> is the crewed (player)
    /// ships; <paramref name="extraPlayers"/> the auto-gunners/bots, who add crew but not rating.
    /// </summary>
    public static TeamStrength Team(
        IEnumerable<CrewedShip> ships, TierRules rules, int extraPlayers = 0)
    {
        // Ships with no crew (zero or negative) are dropped whole, so their rating is not pooled
        // either.
        var s = ships.Where(x => x.Crew > 0).ToList();
        // A negative extraPlayers count is treated as zero and never subtracts crew.
        int players = s.Sum(x => x.Crew) + Math.Max(0, extraPlayers);
        // With no crew and no bots there is nothing to divide by, so the empty strength is
        // returned.
        if (players == 0) return TeamStrength.None;

        float total = s.Sum(x => x.Rating);                 // the pooled ship — every ship, e.g. 1100
        // Bots dilute the share. Ships of 1000 and 100, each crewed by one, plus two bots give
        // 1100 / 4 = 275.
        float perPlayer = total / players;                  // what it's worth split across the crew
        // With only bots the list is empty and Max would throw, so the personal tier falls back to
        // 1.
        int maxPersonal = s.Count == 0
            ? 1 : s.Max(x => PersonalTier(x.Rating, x.Crew, rules));

        // Integer Tier of the pooled mean rating, floored at maxPersonal - 1 (the veteran anchors their own
        // hull); TierF is the fractional tier of the same mean, held at or above Tier.
        int tier = Math.Max(rules.TierOf(perPlayer), maxPersonal - 1);
        // The floor can lift Tier above the mean's own tier, so TierF is raised with it. A veteran
        // at personal tier 5 with a mean at tier 3 gives Tier 4 and a TierF of at least 4.
        float tierF = Math.Max(rules.TierF(perPlayer), tier);
        // Bots count toward the budget: each player, crewed or not, adds one allowance at the team
        // tier.
        return new TeamStrength(total, players, perPlayer, maxPersonal,
            tier, tierF, players * rules.Allowance(tier));
    }

    /// <summary>
    /// How far the raid's enemy difficulty sits from the one the faction generated it at: a stronger team is
    /// pushed up, a weaker one eased off. One number, derived from how far the team's fractional tier sits
    /// from the reference tier, scaled per tier and clamped to the configured range.
    /// </summary>
    public static float DifficultyShift(TeamStrength team, TierRules rules)
    {
        // The empty team is left untuned rather than shifted by its default tier.
        if (team.Players == 0) return 0f;               // nobody flying: nothing to tune
        var m = rules.Matchmaking;
        // A fraction of a tier is still a real signal, so this runs on TierF.
        return Math.Clamp((team.TierF - m.ReferenceTier) * m.DifficultyPerTier,
            m.MinDifficultyShift, m.MaxDifficultyShift);
    }

    /// <summary>
    /// The raid's enemy difficulty for a team: the band's value, shifted by how strong the team is and kept
    /// in range. For a short group the result is never pushed above the band's own value (or 0.25, if that
    /// is higher), so a small crew can be eased but not made harder.
    /// <paramref name="protectedGroup"/>: smaller than a full party.
    /// </summary>
    public static float AdjustDifficulty(float difficulty, TeamStrength team, TierRules rules,
        bool protectedGroup)
    {
        // The shift is clamped to 0.05..1 before any protection cap applies.
        float adjusted = Math.Clamp(difficulty + DifficultyShift(team, rules), 0.05f, 1f);
        // Difficulty 0.2 shifted to 0.4 is capped at 0.25. Difficulty 0.6 eased to 0.5 stays at
        // 0.5.
        return protectedGroup ? MathF.Min(adjusted, MathF.Max(difficulty, 0.25f)) : adjusted;
    }
}
