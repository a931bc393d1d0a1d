namespace Brarato.Core.Interior;

/// <summary>What a "station" is.</summary>
public enum ServiceKind : byte
{
    /// <summary>
    /// ComponentRoom is zero, so an unset ServiceKind reads as ComponentRoom.
    /// </summary>
    ComponentRoom = 0, // inspect → Fix
    Panel = 1,         // inspect → Fix; room-embedded junction boxes.
    RemotePanel = 2,   // same verbs on a panel you don't stand near.
    Engineering = 3,   // not a repair game.
    Component = ComponentRoom,
    DamageControl = Engineering,
    Repair = ComponentRoom,
}
