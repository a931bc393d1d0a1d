/*
 * Twenty-two distinct lower snake case string tags for modules. Being const, each value is copied
 * at compile time into every assembly that reads it, so changing a tag's text needs those
 * assemblies rebuilt.
 */
namespace Brarato.Core.Ships;

public static class ModuleTags
{
    public const string JumpDrive = "jump_drive";
    public const string Tractor = "tractor";
    public const string Salvage = "salvage";
    public const string Mining = "mining";
    public const string PointDefense = "point_defense";
    public const string Ewar = "ewar";
    public const string RepairKitConsumer = "repair_kit_consumer";
    public const string AutoRepair = "auto_repair";
    public const string Cargo = "cargo";
    public const string Drones = "drones";
    public const string Entry = "entry";
    public const string Docking = "docking";
    public const string Sensors = "sensors";
    public const string Comms = "comms";
    public const string Targeting = "targeting";
    public const string PowerRouting = "power_routing";
    public const string Emergency = "emergency";
    public const string Countermeasures = "countermeasures";
    /// <summary>
    /// This is a tag string; the interior link kind of the same name is a separate enum value and
    /// does not convert to it.
    /// </summary>
    public const string Ladder = "ladder";
    public const string Corridor = "corridor";
    public const string ComponentRoom = "component_room";
    public const string RoomExtension = "room_extension";
}
