using Brarato.Core.Content;

namespace Brarato.Core.Gameplay
{
    /// <summary>What an NPC knows at the moment of deciding.</summary>
    public readonly record struct NpcPerception(
        float HpFraction,
        bool HasTarget,
        bool TargetVisible,
        float SecondsSinceTargetSeen,
        float TargetDistance,
        bool IsEscort,
        bool CargoThreatened,
        /// <summary>Threat ratio (≥ the faction's reinforce threshold ⇒ call for help).</summary>
        float ThreatRatio,
        /// <summary>Reinforcement waves this ship has already called (capped per FactionAi).</summary>
        int ReinforcementWavesUsed,
        /// <summary>Seconds since it last called for reinforcements (window spacing).</summary>
        float SecondsSinceReinforce,
        /// <summary>Something to salvage is nearby.</summary>
        bool SalvageNearby);

    public readonly record struct NpcDecision(NpcBehaviour Behaviour, bool CallReinforcements);

    /// <summary>
    /// The decision table for NPC AI. Pure function of a perception snapshot and
    /// the faction's thresholds.
    /// </summary>
    public static class NpcBrain
    {
        // Evaluation order IS the priority order; the first matching row wins.
        public static NpcDecision Decide(in NpcPerception p, FactionAi ai)
        {
            // A threshold of zero turns the row off. Escape is checked first, so it wins when both
            // HP rows match.
            if (ai.EscapeHpFraction > 0f && p.HpFraction <= ai.EscapeHpFraction)
                return new NpcDecision(NpcBehaviour.Escape, false);
            if (ai.RetreatHpFraction > 0f && p.HpFraction <= ai.RetreatHpFraction)
                return new NpcDecision(NpcBehaviour.Retreat, false);
            // This is the only row that calls reinforcements, and only while under the wave cap
            // and after the cooldown.
            if (ai.ReinforcementCount > 0 && p.ThreatRatio >= ai.ReinforceThreatRatio
                                          && p.ReinforcementWavesUsed < ai.MaxReinforcementWaves
                                          && p.SecondsSinceReinforce >= ai.ReinforceCooldownSeconds)
                return new NpcDecision(NpcBehaviour.Reinforce, true);
            // Escorts never engage, search or salvage. Only the rows above override protecting
            // cargo.
            if (p.IsEscort)
                return new NpcDecision(NpcBehaviour.ProtectCargo, false);
            // An unset chase range defaults to 1.5 times detection range, so 200 gives 300.
            float chase = ai.ChaseRange > 0f ? ai.ChaseRange : ai.DetectRange * 1.5f;
            if (p.HasTarget && p.TargetVisible && p.TargetDistance <= chase)
                return new NpcDecision(NpcBehaviour.Engage, false);
            // A visible target beyond chase range is searched for, and a lost one until
            // SearchSeconds has passed.
            if (p.HasTarget && (p.TargetVisible || p.SecondsSinceTargetSeen < ai.SearchSeconds))
                return new NpcDecision(NpcBehaviour.Search, false);
            if (p.SalvageNearby && ai.Salvages)
                return new NpcDecision(NpcBehaviour.Salvage, false);
            return new NpcDecision(NpcBehaviour.Patrol, false);
        }
    }
}
