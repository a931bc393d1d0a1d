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

/// <summary>Trim and Windows: other names for Spine and Nose, outside the enum so its text and JSON names stay as they are.</summary>
public static class HullPaintZonesNames
{
    extension(HullPaintZones)
    {
        public static HullPaintZones Trim => HullPaintZones.Spine;
        public static HullPaintZones Windows => HullPaintZones.Nose;
    }
}
