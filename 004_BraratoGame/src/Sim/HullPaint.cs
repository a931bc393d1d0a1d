using Brarato.Core.Ships;
using Godot;

namespace Brarato.Game.Sim;

/// <summary>
/// Per-hull paint: base and accent colours, accent pattern, nav lights,
/// plus optional zoned livery and light colours.
/// </summary>
public sealed record HullPaint(
    Color Base,
    Color Accent,
    HullAccentPattern Pattern = HullAccentPattern.Stripes,
    bool NavLights = true)
{
    /// <summary>Stock navigation/drive glow colours. A paint may override
    /// <see cref="Nav"/>/<see cref="Glow"/>.</summary>
    public static readonly Color DefaultNav = new(1f, 0.1f, 0.06f);
    public static readonly Color DefaultGlow = new(1f, 0.12f, 0.07f);

    /// <summary>The class-standard look.</summary>
    public static readonly HullPaint Default = new(
        new Color(0.15f, 0.158f, 0.17f), new Color(0.62f, 0.055f, 0.045f));

    /// <summary>Zoned livery: an optional <see cref="Secondary"/> colour,
    /// <see cref="Zones"/> flags, and the <see cref="Frame"/>/
    /// <see cref="Waterline"/> placement values. Null/None leaves the paint
    /// unzoned.</summary>
    public Color? Secondary { get; init; }
    public HullPaintZones Zones { get; init; } = HullPaintZones.None;
    public Color Nav { get; init; } = DefaultNav;
    public Color Glow { get; init; } = DefaultGlow;
    public Vector4 Frame { get; init; }
    public float Waterline { get; init; }

    public bool Zoned => Secondary != null || Zones != HullPaintZones.None;

    /// <summary>Stable cache key. Nav/Glow only contribute when they differ
    /// from the stock colours, and the livery values only when the paint is
    /// zoned, so a plain paint's key depends on base, accent, pattern and
    /// nav lights alone.</summary>
    public ulong Key
    {
        get
        {
            // In C# order, * binds before << and << before ^. Base times 1000003 is XORed with
            // Accent<<7, Pattern<<2 and the nav-lights bit.
            ulong k = (ulong)Base.ToRgba32() * 1000003UL ^ (ulong)Accent.ToRgba32() << 7 ^ (ulong)Pattern << 2 ^ (NavLights ? 1UL : 0UL);
            if (Nav != DefaultNav || Glow != DefaultGlow) k = k * 31UL ^ (ulong)Nav.ToRgba32() << 3 ^ (ulong)Glow.ToRgba32() * 7919UL;
            // Without a Secondary colour, Base stands in, so zone flags alone still change the
            // key.
            if (Zoned) k = (k * 1099511628211UL ^ (ulong)(Secondary ?? Base).ToRgba32() << 5 ^ (ulong)Zones) * 1099511628211UL
                ^ (ulong)System.HashCode.Combine(Frame, Waterline);
            return k;
        }
    }
}
