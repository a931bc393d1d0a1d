namespace Brarato.Game.Sim;

/// <summary>Accent pattern a hull paint draws; the names after Classic match HullPaintPattern's.</summary>
public enum HullAccentPattern
{
    Classic,
    Stripes,
    Panels,
    Chevrons,
    None,
}
