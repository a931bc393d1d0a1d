namespace Brarato.Core.Mechanisms;

/// <summary>
/// Stored as a byte; Off is zero, so a default collects nothing.
/// </summary>
public enum CollectFilter : byte
{
    Off,
    Everything,
    Valuables,
    Waste,
    All = Everything, OreAndValuables = Valuables, WasteOnly = Waste,
}

public enum FootKind
{
    Block,
    Wheel,
    Part,
}

public enum GroundKind : byte
{
    Hard,
    Loose,
    Soft,
    Slick,
}

/// <summary>
/// Stored as a byte; None is zero, meaning no part.
/// </summary>
public enum PartKind : byte
{
    None,
    Wheel,
    Crank,
    WeightBox,
    Pawl,
    Hopper,
    WaterWheel,
    Drum,
    Clutch,
    Belt,
    AxlePost,
    Conveyor,
    Block,
    ClutchHub,
    Cog,
    Gear,
    Generator,
    Ratchet,
    Spindle,
    Winch,
    Arm,
    Box,
    Handle,
    Pulley,
    Sheave,
    Switch,
    WindingRoller,
    WoodWheel,
}

/// <summary>What a block is to the mechanisms: a plain block, or the block of a part that turns or one that stays put.</summary>
public enum MechanismKind
{
    Plain,
    Turning,
    Fixed,
}
