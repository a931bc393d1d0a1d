namespace Brarato.Core.Ships;

/// <summary>
/// What a player can do with one face connection.
/// </summary>
public enum FaceMode
{
    /// <summary>
    /// Open is zero, so an unset face connection defaults to open.
    /// </summary>
    Open = 0,
    Door = 1,
    Wall = 2,
    DoorClosed = Door,
    Doorway = Door,
    Connected = Open,
}
