/*
 * Player activities, with Resting first and so the zero default.
 */
namespace Brarato.Core.Players;

public enum Activity
{
    Resting,
    Walking,
    Running,
    Swimming,
    Working,
}
