namespace Brarato.Core.Interior;

/// <summary>
/// Byte-backed with explicit values, so reordering members never changes their numbers.
/// </summary>
public enum ComponentAccess : byte
{
    None = 0,     // no servicing at this station
    Room = 1,     // legs-only — the station is inside the room footprint
    Panel = 2,    // legs OR RMB — the station is on a wall of the room touching the panel
    External = 3, // hull crawler / EVA only
}
