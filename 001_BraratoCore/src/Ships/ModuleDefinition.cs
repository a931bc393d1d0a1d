using System.Text.Json.Serialization;
using JsonConverters = Brarato.Core.Ships;

namespace Brarato.Core.Ships;

/// <summary>
/// Immutable, data-driven definition of a reusable ship module.
/// Powered modules consume <see cref="PowerUse"/> from the grid when active;
/// power generators and batteries provide <see cref="PowerGen"/>.
/// </summary>
public sealed record ModuleDefinition
{
    /// <summary>
    /// Id, Name and ItemId are required, so object initializers must set them and System.Text.Json
    /// rejects JSON that omits them.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// When unset, this takes the enum's zero value.
    /// </summary>
    public ModuleCategory Category { get; init; }

    /// <summary>Size in grid cells (X, Y, Z).</summary>
    public Int3 Size { get; init; } = Int3.One;

    public float Mass { get; init; }
    public float MaxHp { get; init; }
    public float Armor { get; init; }

    /// <summary>
    /// PowerGen and PowerUse are kept as separate values rather than one signed net figure, so a
    /// module can both supply and draw power.
    /// </summary>
    public float PowerGen { get; init; }
    public float PowerUse { get; init; }
    /// <summary>
    /// HeatGen and HeatDissipation are kept as separate values in the same way as the power pair.
    /// </summary>
    public float HeatGen { get; init; }
    public float HeatDissipation { get; init; }

    /// <summary>Engine thrust (N).</summary>
    public float Thrust { get; init; }

    /// <summary>True for maneuvering thrusters (strength on all six faces); false for a main
    /// drive that thrusts only along the module's own forward arrow.</summary>
    public bool OmniThrust { get; init; }

    public float CargoVolume { get; init; }

    // Gameplay capability
    /// <summary>The station when a person operates / mans this module (pilot, engineer, gunner,
    /// marine); <see cref="Brarato.Core.Ships.CrewStation.None"/> otherwise.</summary>
    public CrewStation CrewStation { get; init; } = CrewStation.None;

    /// <summary>True if people can walk inside this module.</summary>
    public bool Walkable { get; init; }

    [JsonIgnore]
    public bool IsWalkable => Walkable;

    /// <summary>True if this module is an entry point (airlock, cockpit) linking a ship's
    /// interior corridors for walking.</summary>
    public bool Entry { get; init; }

    /// <summary>Which of the box's six faces can connect to hull or other modules.</summary>
    [JsonConverter(typeof(JsonConverters.FaceMaskJsonConverter))]
    public FaceMask AttachFaces { get; init; } = FaceMask.All;

    /// <summary>Faces that must NOT be door-stamped onto an adjacent hull cell (e.g. a
    /// module's own single access port already serves that face). Orthogonal to
    /// <see cref="AttachFaces"/>/<see cref="PassageFaces"/>/<see cref="HangarDoorFace"/>: it
    /// describes a rule for *this* module (the one being stamped), not a side effect *on*
    /// a neighbour's shell mask.</summary>
    [JsonConverter(typeof(JsonConverters.FaceMaskJsonConverter))]
    public FaceMask NoHatchFaces { get; init; } = FaceMask.None;

    /// <summary>Faces through which people can pass along interior routes. When unset,
    /// <see cref="AttachFaces"/> is used instead (see <see cref="EffectivePassageFaces"/>).</summary>
    [JsonConverter(typeof(JsonConverters.FaceMaskJsonConverter))]
    public FaceMask PassageFaces { get; init; } = FaceMask.None;

    /// <summary>Per-face passage restriction by in-plane row: keyed by
    /// <see cref="Direction"/> name (e.g. <c>"PosZ"</c>); value = the plane rows on that
    /// face that actually allow passage. A face absent from this map has passage on every
    /// row. Paired with <see cref="PassageFaceCols"/>.</summary>
    public IReadOnlyDictionary<string, int[]> PassageFaceRows { get; init; } =
        new Dictionary<string, int[]>();

    /// <summary>Per-face passage restriction by in-plane column — see
    /// <see cref="PassageFaceRows"/>.</summary>
    public IReadOnlyDictionary<string, int[]> PassageFaceCols { get; init; } =
        new Dictionary<string, int[]>();

    /// <summary>True if passage is allowed on this module's face <paramref name="localFace"/>
    /// at the given in-plane row. A face with no entry in the map is passable on every row.</summary>
    public bool PassageOnRow(Direction localFace, int row) =>
        !PassageFaceRows.TryGetValue(localFace.ToString(), out var rows)
        || ((ReadOnlySpan<int>)rows).Contains(row);

    /// <summary>True if passage is allowed on this module's face <paramref name="localFace"/>
    /// at the given in-plane column. A face with no entry in the map is passable on every column.</summary>
    public bool PassageOnCol(Direction localFace, int col) =>
        !PassageFaceCols.TryGetValue(localFace.ToString(), out var cols)
        || ((ReadOnlySpan<int>)cols).Contains(col);

    /// <summary>Faces of this module that may stamp exterior hatches onto an adjacent hull
    /// cell during hull generation — distinct from <see cref="AttachFaces"/> (which governs
    /// grid connectivity only).</summary>
    [JsonConverter(typeof(JsonConverters.FaceMaskJsonConverter))]
    public FaceMask HangarDoorFace { get; init; } = FaceMask.None;

    public int CrewCapacity { get; init; }
    public float CrewHealRate { get; init; }

    /// <summary>This module's contribution to its room's comfort.
    /// May be negative (e.g. a power unit's noise).</summary>
    public float Comfort { get; init; }
    /// <summary>If above 0, caps this module's area in a connected habitable room,
    /// in cells.</summary>
    public int RoomMaxCells { get; init; }
    /// <summary>
    /// RoomCellBonus belongs with Comfort and RoomMaxCells as this module's contribution to its
    /// room.
    /// </summary>
    public RoomCellBonus RoomCellBonus { get; init; }

    /// <summary>
    /// Faces through which modules connect and people may cross: <see cref="PassageFaces"/>
    /// when set, otherwise <see cref="AttachFaces"/>.
    /// </summary>
    [JsonIgnore]
    public FaceMask EffectivePassageFaces => PassageFaces == FaceMask.None
        ? AttachFaces
        : PassageFaces;

    /// <summary>When visible open hatches are placed independently from connectivity,
    /// this names the visible set; otherwise it falls back to the passage set.</summary>
    [JsonConverter(typeof(JsonConverters.FaceMaskJsonConverter))]
    public FaceMask OpenFaces { get; init; } = FaceMask.None;

    /// <summary>
    /// The chain is OpenFaces, then PassageFaces, then AttachFaces. None always means "unset" at
    /// each step, so an empty mask can never be stated explicitly. For example, OpenFaces None with
    /// PassageFaces None and AttachFaces All yields All, not no faces.
    /// </summary>
    [JsonIgnore]
    public FaceMask EffectiveOpenFaces => OpenFaces == FaceMask.None
        ? EffectivePassageFaces
        : OpenFaces;

    /// <summary>Which cube orientations this module may be rotated to. Default
    /// <see cref="RotationRule.All"/> (fully unconstrained).</summary>
    public RotationRule AllowedRotations { get; init; } = RotationRule.All;

    /// <summary>Only meaningful when <see cref="AllowedRotations"/> is
    /// <see cref="RotationRule.Custom"/>.</summary>
    public IReadOnlyList<byte> CustomRotations { get; init; } = System.Array.Empty<byte>();

    // Extended capability
    /// <summary>Drone bays for <see cref="ModuleCategory.DroneBay"/>.</summary>
    public int DroneCapacity { get; init; }

    // Extended capability
    /// <summary>Fuel tank size for <see cref="ModuleCategory.FuelTank"/>.</summary>
    public int FuelCapacity { get; init; }

    // Extended capability
    /// <summary>Sensor strength and range in metres for
    /// <see cref="ModuleCategory.Sensor"/>.</summary>
    public float SensorStrength { get; init; }
    public float SensorRange { get; init; }

    /// <summary>True if the <see cref="GridRotation"/> index <paramref name="rotation"/> is
    /// settable on this module, derived from <see cref="AllowedRotations"/>/<see cref="CustomRotations"/>.</summary>
    public bool IsRotationAllowed(int rotation)
    {
        // Invalid indices are rejected before any rule is consulted, because the Custom branch
        // narrows to byte: without this check 256 would become 0 and pass if 0 were listed.
        if (!GridRotation.IsValid(rotation)) return false;
        // YawOnly allows exactly the orientations that leave the up axis (PosY) pointing up, so
        // the module may only turn about the vertical. All, and any other rule value, allows every
        // valid index.
        return AllowedRotations switch
        {
            RotationRule.YawOnly => GridRotation.Rotate(rotation, Direction.PosY) == Direction.PosY,
            RotationRule.Custom => CustomRotations.Contains((byte)rotation),
            _ => true,
        };
    }

    /// <summary>
    /// Candidates are the 24 indices 0 to 23, returned in ascending order with no duplicates even
    /// if CustomRotations repeats an entry. The list is empty under Custom when CustomRotations is
    /// empty or holds only invalid indices, so callers must handle a module that cannot be placed
    /// in any orientation.
    /// </summary>
    public IReadOnlyList<byte> AllowedRotationIndices() =>
        Enumerable.Range(0, 24)
            .Where(IsRotationAllowed)
            .Select(r => (byte)r)
            .ToList();

    // Extended capability
    /// <summary>Weapon definition id for <see cref="ModuleCategory.Weapon"/>.</summary>
    public string WeaponId { get; init; }

    /// <summary>Item definition id, used to package this module for cargo and to deploy
    /// it back.</summary>
    public required string ItemId { get; init; }

    /// <summary>In-world visual kind; when empty, derived from the category/capabilities
    /// alone.</summary>
    public string VisualId { get; init; }

    // Extended capability
    /// <summary>Gyroscope torque (N·m) for <see cref="ModuleCategory.Gyroscope"/>.</summary>
    public float GyroTorque { get; init; }

    // Extended capability
    /// <summary>Energy capacity (W·s) for <see cref="ModuleCategory.PowerBattery"/>.</summary>
    public float BatteryCapacity { get; init; }

    // Extended capability
    /// <summary>Shield pool (HP) for <see cref="ModuleCategory.Shield"/> — absorbs damage
    /// before the module's own hit points.</summary>
    public float ShieldCapacity { get; init; }
    /// <summary>Shield recharge rate (HP/s).</summary>
    public float ShieldRegen { get; init; }
    /// <summary>Repair robot rate — HP healed per second on the module.</summary>
    public float RepairRate { get; init; }

    /// <summary>Freeform capability tags (e.g. <c>Smelter</c>, <c>Computer</c>,
    /// <c>Lever</c>, <c>MiningLaser</c>, <c>Obstructing</c>) — descriptive and
    /// queryable per module instance; gameplay attaches behaviour by tag.</summary>
    public IReadOnlyList<string> Tags { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Matching is ordinal and case-sensitive: "smelter" does not match a "Smelter" tag. An empty
    /// tag list always returns false.
    /// </summary>
    public bool HasTag(string tag) => Tags.Contains(tag, StringComparer.Ordinal);

    /// <summary>True when this module's <see cref="CrewStation"/> is the ship's
    /// <see cref="CrewStation.Pilot"/> station — i.e. the player can pilot the ship by
    /// sitting here.</summary>
    [JsonIgnore]
    public bool IsPilotStation => CrewStation == CrewStation.Pilot;

    /// <summary>
    /// A module counts as a directional drive only with positive thrust. Zero or negative Thrust is
    /// never directional, even when OmniThrust is false.
    /// </summary>
    [JsonIgnore]
    public bool IsDirectionalThruster => Thrust > 0f && !OmniThrust;
}
