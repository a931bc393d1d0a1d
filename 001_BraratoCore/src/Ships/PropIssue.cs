/*
 * Reasons a prop placement fails; None (zero) and its alias Ok mean no issue.
 */
namespace Brarato.Core.Ships;

public enum PropIssue
{
    None = 0,
    Unknown,
    NotInRoom,
    Wall,
    Overlap,
    Door,
    Window,
    Ladder,
    Station,
    Path,
    NoFloorProps,
    Ok = None,
}
