/*
 * Holds one drone type's data as an immutable record. Id, Name and ItemId must be supplied in the
 * initializer. Numeric fields left out are zero and WeaponId is null.
 */
using Brarato.Core.Ships;

namespace Brarato.Core.Gameplay
{
    public sealed record DroneDefinition
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        public DroneType Type { get; init; }
        public required string ItemId { get; init; }
        public float MaxHp { get; init; }
        public float Armor { get; init; }
        public float Speed { get; init; }
        public float Acceleration { get; init; }
        public float ControlRange { get; init; }
        public string? WeaponId { get; init; }
        public float RepairRate { get; init; }
        public float SalvageRate { get; init; }
        public float ScanRange { get; init; }
        public float EnduranceSeconds { get; init; }
        /// <summary>
        /// Unless overridden, a drone returns to its bay, takes 2 seconds to launch and 3 to
        /// recover.
        /// </summary>
        public DroneAutonomy Autonomy { get; init; } = DroneAutonomy.ReturnToBay;
        public float LaunchSeconds { get; init; } = 2f;
        public float RecoverySeconds { get; init; } = 3f;
    }
}
