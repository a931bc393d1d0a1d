using System.Collections.Generic;

namespace Brarato.Core.Items;

/// <summary>
/// One choice the recipe screen asks the player: a head and a handle shaft, assembled into a bladed
/// tool whose function is the head's edge and whose grip is the shaft's.
/// </summary>
/// <param name="HeadClasses">Which edges may stand in this place.</param>
/// <param name="HandleShapes">Which shafts fit, in the order the player is shown them.</param>
public sealed record StockKind(
    string Kind,
    string Name,
    string HeadShape,
    IReadOnlyList<string> HeadClasses,
    IReadOnlyList<string> HandleShapes);
