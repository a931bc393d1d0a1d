namespace Brarato.Core.Ships
{
    /// <summary>
    /// How much of each system one point buys.
    /// </summary>
    public sealed record TierWeights
    {
        /// <summary>
        /// Values are init-only, so tuned sets are made as copies with `with`, and records holding
        /// equal values compare equal.
        /// </summary>
        public float HullHpPerPoint { get; init; } = 1000f;
        public float ArmorHpPerPoint { get; init; } = 250f;
        public float ArmorValueScale { get; init; } = 25f;
        public float ShieldCapacityPerPoint { get; init; } = 40f;
        public float ShieldRegenPerPoint { get; init; } = 2f;
        public float ThrustPerPoint { get; init; } = 100000f;
        public float PowerGenPerPoint { get; init; } = 40f;
        public float BatteryPerPoint { get; init; } = 200f;
        public float RepairRatePerPoint { get; init; } = 4f;
        /// <summary>
        /// Unlike the other weights this is a cost, not a yield: 6 points buy one drone, so 18
        /// points buy three.
        /// </summary>
        public float PointsPerDrone { get; init; } = 6f;
    }

    /// <summary>
    /// Thresholds that decide a ship's class from its loadout and mass.
    /// Mass is stated in tonnes.
    /// </summary>
    public sealed record ClassRules
    {
        public float HeavyGunAlpha { get; init; } = 150f;
        public int CarrierMinBays { get; init; } = 1;
        public int CarrierMinDrones { get; init; } = 8;
        /// <summary>
        /// Shares are fractions of one, so 0.3 means 30 percent.
        /// </summary>
        public float IndustryMaxWeaponShare { get; init; } = 0.3f;
        public int IndustryMaxLightWeapons { get; init; } = 2;
        public float HaulerMinCargo { get; init; } = 100f;
        public float BattleshipMinMassT { get; init; } = 150f;
        public int BattleshipMinHeavyGuns { get; init; } = 2;
        public float BattleshipMinArmorShare { get; init; } = 0.2f;
        public float CruiserMinMassT { get; init; } = 60f;
        public float CruiserAltMassT { get; init; } = 40f;
        public int CruiserAltHeavyGuns { get; init; } = 2;
        public float DestroyerMinMassT { get; init; } = 25f;
        public int DestroyerMinWeapons { get; init; } = 4;
    }

    /// <summary>
    /// Rules for matching ships by tier, widening the search over time, and
    /// shifting difficulty across a tier gap.
    /// </summary>
    public sealed record TierMatchRules
    {
        /// <summary>Tier gap that still matches before the search widens.</summary>
        public int TierSpread { get; init; } = 1;
        /// <summary>Tier gap once the search has gone unmatched for a while.</summary>
        public int WideTierSpread { get; init; } = 2;
        /// <summary>
        /// Both waits are in seconds. By default the search opens at 180, twice the 90 it takes to
        /// widen from a one-tier to a two-tier gap.
        /// </summary>
        public float WidenAfterSeconds { get; init; } = 90f;
        public float OpenAfterSeconds { get; init; } = 180f;
        /// <summary>Tier treated as an even match.</summary>
        public float ReferenceTier { get; init; } = 3f;
        /// <summary>Difficulty shift per tier of gap, and its cap either way.</summary>
        public float DifficultyPerTier { get; init; } = 0.035f;
        /// <summary>
        /// The caps are uneven: at 0.035 per tier, the floor of -0.08 is reached after about 2.3
        /// tiers of gap, but the ceiling of 0.25 only after about 7.1.
        /// </summary>
        public float MinDifficultyShift { get; init; } = -0.08f;
        public float MaxDifficultyShift { get; init; } = 0.25f;
    }
}
