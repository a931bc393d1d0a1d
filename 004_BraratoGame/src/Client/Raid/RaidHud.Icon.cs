/*
 * Nests a private four-member icon enum inside the partial RaidHud control.
 */
using Godot;

namespace Brarato.Game.Client.Raid;

public partial class RaidHud : Control
{
    private enum Icon
    {
        /// <summary>
        /// Explicit values pin each member's integer regardless of declaration order.
        /// </summary>
        Shield = 0,
        Hull = 1,
        Bolt = 2,
        Heat = 3,
    }
}
