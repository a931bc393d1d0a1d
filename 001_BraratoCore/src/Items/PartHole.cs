using System.Numerics;

namespace Brarato.Core.Items;

/// <summary>A round or square hole through a part, in cm, across the view it is
/// through.</summary>
public sealed record PartHole(OutlineView View, Vector2 Centre, double SizeCm, HoleShape Shape = HoleShape.Round);
