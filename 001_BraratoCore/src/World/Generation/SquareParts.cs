/*
 * Parts of plots, planters and fountains; each enum starts with None, so a default value means
 * none.
 */
namespace Brarato.Core.World.Generation;

public enum PlotPart
{
    None,
    Inside,
    Border,
    Bollard,
    MarkerTile
}

public enum PlanterPart
{
    None,
    Kerb,
    Soil,
    Tree
}

public enum FountainPart
{
    None,
    Rim,
    Basin,
    BowlRing,
    Pedestal
}
