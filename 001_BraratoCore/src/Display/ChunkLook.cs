namespace Brarato.Core.Display;

/// <summary>Groups the chunk's three look steps and hands back the on/off marks each material shader
/// reads, so the dials stay in one place and every piece takes them the same way.
/// <para>The look is read from three dials - how close the land is held up (detail), how
/// much the ground varies per piece (variety), and how its shine is chosen (shine) - each
/// read on its own, so it can be turned up, down or off alone. The
/// marks themselves (<see cref="Names">Names</see>) are listed in one fixed order.</para></summary>
public static class ChunkLook
{
    public const string DetailSkip = "DETAIL_SKIP";
    public const string DetailPhoto = "DETAIL_PHOTO";
    public const string DetailClose = "DETAIL_CLOSE";
    public const string DetailRelief = "DETAIL_RELIEF";

    public const string VarietyBroad = "VARIETY_BROAD";
    public const string VarietyPieces = "VARIETY_PIECES";
    public const string VarietyFar = "VARIETY_FAR";
    public const string VarietyEdges = "VARIETY_EDGES";
    public const string VarietyHex = "VARIETY_HEX";

    public const string ShineOwn = "SHINE_OWN";
    public const string ShineSky = "SHINE_SKY";
    public const string ShineDamp = "SHINE_DAMP";
    public const string ShineGlints = "SHINE_GLINTS";

    /// The marks, in a fixed order, that a chunk material may take, so nothing has to list them.
    public static IReadOnlyList<string> Names { get; } =
    [
        DetailSkip,
        DetailPhoto,
        DetailClose,
        DetailRelief,
        VarietyBroad,
        VarietyPieces,
        VarietyFar,
        VarietyEdges,
        VarietyHex,
        ShineOwn,
        ShineSky,
        ShineDamp,
        ShineGlints,
    ];

    /// Every on/off mark a chunk material reads, for the three levels given. At settings
    /// where a step switches off, none of its marks goes on. Any level may be off on its own.
    public static IReadOnlyList<string> Defines(GraphicsLevel detail, GraphicsLevel variety, GraphicsLevel shine)
    {
        // If all three levels are off, the result is empty. Each mark is added at most once, so
        // there are no duplicates.
        var defines = new List<string>();

        if (TextureDetail.For(detail) is { } d)
        {
            // DetailPhoto goes in whenever detail is on at all. The other three detail marks only
            // add to it, so DetailSkip never appears alone.
            defines.Add(DetailPhoto);
            if (d.SkipFaintPlanes) defines.Add(DetailSkip);
            if (d.CloseUp) defines.Add(DetailClose);
            if (d.Relief) defines.Add(DetailRelief);
        }

        if (TextureVariety.For(variety) is { } v)
        {
            // The output follows the order of these pairs, step by step, not the order of Names.
            // For example, DetailPhoto comes before DetailSkip.
            foreach (var (on, name) in new[]
            {
                (v.Broad, VarietyBroad),
                (v.Pieces, VarietyPieces),
                (v.Far, VarietyFar),
                (v.SoftEdges, VarietyEdges),
                (v.Hex, VarietyHex),
            })
                if (on) defines.Add(name);
        }

        // A null shine setting leaves all four shine marks off, whatever the other two steps do.
        if (SurfaceShine.For(shine) is { } s)
        {
            foreach (var (on, name) in new[]
            {
                (s.OwnLook, ShineOwn),
                (s.SkySheen, ShineSky),
                (s.Damp, ShineDamp),
                (s.CloseGlints, ShineGlints),
            })
                if (on) defines.Add(name);
        }

        return defines;
    }

    /// The on/off marks the far-land material takes: only the broad variety mark, when the
    /// variety level turns it on. The detail and shine steps stay off.
    public static IReadOnlyList<string> FarLandDefines(GraphicsLevel variety) =>
        TextureVariety.For(variety) is { Broad: true } ? [VarietyBroad] : [];
}
