namespace Brarato.Core.Ships;

[Flags]
public enum HullPaintZones
{
    /// <summary>
    /// Zones combine as bits; all five together equal 31.
    /// </summary>
    None = 0,
    Nose = 1 << 0,
    Spine = 1 << 1,
    Fins = 1 << 2,
    Engines = 1 << 3,
    Belly = 1 << 4,
}
