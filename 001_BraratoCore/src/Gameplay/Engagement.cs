using Brarato.Core.Content;

namespace Brarato.Core.Gameplay;

/// <summary>
/// Raid-mode hostility and NPC target scoring, kept pure so the server's
/// aggro loop and any future AI tooling draw from one implementation.
/// </summary>
public static class Engagement
{
    public const float ReducedFriendlyFire = 0.25f;
    /// <summary>The faction id NPCs use for "the player" in faction data.</summary>
    public const string PlayerTag = "player";

    /// <summary>Hostility between <paramref name="a"/> and <paramref name="b"/>.</summary>
    public static bool IsHostile(in Combatant a, in Combatant b, RaidModeDefinition mode,
        IReadOnlyDictionary<string, FactionDefinition> factions)
    {
        // A combatant is never hostile to itself. Two NPCs of the same faction are never hostile;
        // otherwise hostility listed by either faction is enough. NPCs in that branch are expected
        // to carry a faction id.
        if (a.EntityId == b.EntityId) return false;

        // NPC vs NPC: faction alignment decides, either direction of hatred.
        if (a.IsNpc && b.IsNpc)
            return a.NpcFactionId != b.NpcFactionId
                && (FactionHostile(a.NpcFactionId!, b.NpcFactionId!, factions) || FactionHostile(b.NpcFactionId!, a.NpcFactionId!, factions));

        // Player vs NPC: always hostile.
        if (a.IsNpc != b.IsNpc)
            return true;

        // Player vs player: same party is always friendly, mode decides the rest.
        if (a.PartyId.HasValue && a.PartyId == b.PartyId) return false;
        // Both PartyId values must be set to count as the same party, so players without a party
        // are never treated as partied together; for them the mode's PartyHostility decides.
        return mode.PartyHostility == PartyHostility.Hostile;
    }

    /// <summary>NPCs that hate <see cref="PlayerTag"/> make players a default target.</summary>
    public static bool NpcAggressiveToPlayers(string factionId, IReadOnlyDictionary<string, FactionDefinition> factions)
        => FactionHostile(factionId, PlayerTag, factions);

    /// <summary>Whether the <paramref name="faction"/> FactionDefinition lists <paramref name="other"/> as hostile.</summary>
    private static bool FactionHostile(string faction, string other, IReadOnlyDictionary<string, FactionDefinition> factions)
        => factions.TryGetValue(faction, out var def) && def.HostileTo.Contains(other);

    /// <summary>
    /// Damage multiplier for a shot from <paramref name="attacker"/> that would
    /// hit <paramref name="victim"/>: 0 = no effect, 1 = full damage. Players in
    /// the same party follow the mode's friendly-fire policy.
    /// </summary>
    public static float DamageMultiplier(in Combatant attacker, in Combatant victim, RaidModeDefinition mode,
        IReadOnlyDictionary<string, FactionDefinition> factions)
    {
        // Self-hits do nothing, even under Full friendly fire.
        if (attacker.EntityId == victim.EntityId) return 0f;
        // Checked before IsHostile because same-party players are never hostile, which would
        // otherwise zero every teammate hit whatever the policy.
        bool isFriendlyFire = !attacker.IsNpc && !victim.IsNpc
            && attacker.PartyId.HasValue && attacker.PartyId == victim.PartyId;
        if (isFriendlyFire)
            return mode.FriendlyFire switch
            {
                FriendlyFirePolicy.Full => 1f,
                FriendlyFirePolicy.Reduced => ReducedFriendlyFire,
                _ => 0f,
            };
        return IsHostile(attacker, victim, mode, factions) ? 1f : 0f;
    }

    /// <summary>
    /// How attractive <paramref name="t"/> is as an NPC's target, combining
    /// closeness, "attacking me" weight, threat, cargo and low hull, scaled by
    /// the faction's preference for NPC or player targets.
    /// </summary>
    public static float TargetScore(string npcFactionId, FactionAi ai, in TargetInfo t,
        RaidModeDefinition mode, IReadOnlyDictionary<string, FactionDefinition> factions)
    {
        // The scoring NPC has no entity of its own here; with ulong.MaxValue as its id, the
        // identity check in IsHostile only trips for a candidate carrying that id.
        var self = new Combatant(ulong.MaxValue, null, npcFactionId);
        if (!IsHostile(self, t.Who, mode, factions))
            return 0f;
        // IsHostile makes every player hostile to NPCs, so this gate is what keeps factions that
        // don't list "player" passive until attacked.
        if (!t.Who.IsNpc && !NpcAggressiveToPlayers(npcFactionId, factions) && !t.IsAttackingMe) return 0f;
        // Example: 1000 m away (0.5), attacking (+2), threat 0.5 with ThreatPriority 1 (+0.5), no
        // cargo, half hull (+0.15) gives 3.15 before the priority factor.
        var score = 1f / (1f + t.Distance / 1000f)
             + (t.IsAttackingMe ? 2f : 0f)
             + ai.ThreatPriority * Math.Clamp(t.Threat, 0f, 1f)
             + (t.IsCargoCarrier ? ai.CargoPriority : 0f)
             + 0.3f * (1f - Math.Clamp(t.HpFraction, 0f, 1f));
        return score * (t.Who.IsNpc ? ai.NpcPriority : ai.PlayerPriority);
    }

    /// <summary>Best-scoring candidate, or null when none scores above zero. Ties go to the lowest entity id.</summary>
    public static TargetInfo? PickTarget(string npcFactionId, FactionAi ai, IEnumerable<TargetInfo> candidates,
        RaidModeDefinition mode, IReadOnlyDictionary<string, FactionDefinition> factions)
    {
        TargetInfo? best = null;
        // Starting at 0 means candidates scoring zero or below are never picked; no candidates
        // gives null.
        float bestScore = 0f;
        // Ordering by id plus the strict > keeps the lowest id on ties, independent of the input
        // order.
        foreach (var candidate in candidates.OrderBy(c => c.Who.EntityId))
        {
            var score = TargetScore(npcFactionId, ai, candidate, mode, factions);
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }
        return best;
    }
}
