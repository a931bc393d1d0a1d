namespace Brarato.Core.Ships;

/// <summary>
/// Hull livery: colours, pattern, nav lights, optional paint zones, decal and hull number.
/// </summary>
public sealed record HullPaintSpec
{
    public string Base { get; init; } = "#26282B";
    public string Accent { get; init; } = "#9E0E0B";
    public HullPaintPattern Pattern { get; init; } = HullPaintPattern.Stripes;
    public bool NavLights { get; init; } = true;
    public string? Secondary { get; init; }
    public HullPaintZones? Zones { get; init; }
    public string? Glow { get; init; }
    public string? Nav { get; init; }
    public string? DecalName { get; init; }
    public string? HullNumber { get; init; }

    /// <summary>
    /// One shared instance. All properties are init-only, so variants come from `with` and this one
    /// is never changed.
    /// </summary>
    public static readonly HullPaintSpec Default = new();
}
