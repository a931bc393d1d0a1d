/*
 * Adds two nested enums to the partial BuilderTab class.
 */
using System.Text.Json;
using Godot;
using Brarato.Core;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab : HangarTab
{
    private enum MountKind { None, Base, Muzzle }

    /// <summary>
    /// Poor and Unshaped are aliases that equal Boxy and Empty, not separate values.
    /// </summary>
    public enum ShapeRating { Empty, Wedge, Boxy, BluntBow, Poor = Boxy, Unshaped = Empty }
}
