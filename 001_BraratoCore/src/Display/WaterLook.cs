using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Brarato.Core.World;

namespace Brarato.Core.Display;

/// <summary>
/// Pure values of the water look: the shader defines each graphics level turns on, the kinds of
/// water and their colours, and the murk that deep water shows.
/// </summary>
public static class WaterLook
{
    /// <summary>The define that turns the water depth look on.</summary>
    public const string Depth = "WATER_DEPTH";

    /// <summary>The define for the fine ripples over the broad ones.</summary>
    public const string Fine = "WATER_FINE";

    /// <summary>The define for refraction through the water surface.</summary>
    public const string Refraction = "WATER_REFRACTION";

    /// <summary>The far land's sky sheen define.</summary>
    public const string FarSheen = "WATER_SHEEN";

    public const string FarMurk = "WATER_MURK";

    public const float MainAlpha = 0.6901961f;
    public const int RippleSize = 512,
        RippleLayers = 3;
    public const float RippleMetres = 3f,
        BroadRippleMetres = 11f,
        FineRippleMetres = 0.8f;
    public const float RippleDrift = 0.2f,
        BroadRippleDrift = 0.35f,
        FineRippleDrift = 0.12f;
    public const float RippleFadeTo = 200f,
        BroadRippleFadeTo = 600f,
        FineRippleTo = 15f;
    public const float WaterF0 = 0.02f,
        WaterRoughness = 0.06f,
        FarRoughness = 0.3f;
    public const float MurkiestAlpha = 0.97f,
        DeepColour = 0.35f;

    public const float LowMetres = 1f,
        ShoreMetres = 0.25f,
        ClearBedMetres = 5f;
    public const float RefractionTo = 30f;

    public const float SkySheenStrength = 0.85f;

    public const float HighLakeMetres = 1000f,
        HighLakeBlendMetres = 100f;
    public const float StreamMetres = 400f,
        StreamBlendMetres = 150f;

    public const int SwampBelow = 4,
        SwampAbove = 1;

    /// <summary>
    /// Indexes Kinds by the enum's integer value, so Kinds must keep WaterKind's order and hold one
    /// entry for each kind.
    /// </summary>
    public static WaterKindLook Of(WaterKind kind) => Kinds[(int)kind];

    /// <summary>
    /// null where no water look is on, so the defines stay empty.
    /// </summary>
    public static WaterLookSettings? For(GraphicsLevel level) => level switch
    {
        GraphicsLevel.Low => new(true, false, false, false),
        GraphicsLevel.Medium => new(true, true, false, false),
        GraphicsLevel.High => new(true, true, true, true),
        _ => null,
    };

    /// <summary>
    /// Empty when For gives null. Otherwise the defines keep the order Depth, Fine, Refraction.
    /// </summary>
    public static IReadOnlyList<string> Defines(GraphicsLevel level)
    {
        var list = new List<string>();
        if (For(level) is { } s)
            foreach (var (depth, name) in new[] { (s.Depth, Depth), (s.FineRipples, Fine), (s.Refraction, Refraction) })
                if (depth)
                    list.Add(name);
        return list;
    }

    /// <summary>
    /// Every define that Defines can produce, whatever the level.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } = new[] { Depth, Fine, Refraction };
    public static IReadOnlyList<string> FarLandNames { get; } = new[] { FarSheen, FarMurk };

    /// <summary>
    /// The defines the far land's mesh gets: the sheen wherever a water look is on, and the murk
    /// beside it when depth is on.
    /// </summary>
    public static IReadOnlyList<string> FarLandDefines(GraphicsLevel level)
    {
        // With no water look there are no far-land defines at all, not even the sheen.
        if (For(level) is not { } settings)
            return Array.Empty<string>();
        return settings.Depth ? new[] { FarSheen, FarMurk } : new[] { FarSheen };
    }

    /// <summary>
    /// The kind a water cell maps to. Salt water is always <see cref="WaterKind.Sea"/>, however
    /// still and low it is.
    /// </summary>
    public static WaterKind KindOf(BlockType water, bool swampBeside, float surfaceMetres)
    {
        // Checked before height and swamp, so salt water wins over both.
        if (SaltWater.Contains(water.Key))
            return WaterKind.Sea;
        // The tests run in priority order. A surface at 1000 m or higher is a high lake even
        // beside a swamp, and a swamp beats the 400 m stream band. So 500 m beside a swamp gives
        // Swamp, 1200 m gives HighLake, and 300 m with no swamp gives River.
        return surfaceMetres >= HighLakeMetres ? WaterKind.HighLake
            : swampBeside ? WaterKind.Swamp
            : surfaceMetres >= StreamMetres ? WaterKind.Stream
            : WaterKind.River;
    }

    /// <summary>
    /// Which registry blocks are the ground a swamp's water sits in.
    /// </summary>
    public static bool[] SwampGroundById(BlockRegistry blocks) =>
        blocks.All.Select(block => SwampGround.Contains(block.Key)).ToArray();

    /// <summary>Which registry colours are salt water, in the same 0xRRGGBB packing <see cref="Packed"/> makes.</summary>
    public static IReadOnlySet<int> SaltColours(BlockRegistry blocks) =>
        blocks.All.Where(block => SaltWater.Contains(block.Key))
            .Select(block => Packed(block.ColorRgba.X, block.ColorRgba.Y, block.ColorRgba.Z)).ToHashSet();

    /// <summary>
    /// For example, (1, 0.5, 0) packs to 0xFF8000.
    /// </summary>
    public static int Packed(float red, float green, float blue) =>
        (ToByte(red) << 16) | (ToByte(green) << 8) | ToByte(blue);

    /// <summary>
    /// The clamp keeps an out-of-range channel from spilling into its neighbour. MathF.Round rounds
    /// halves to even, so 0.5 gives 127.5 and then 128.
    /// </summary>
    internal static int ToByte(float value) => Math.Clamp((int)MathF.Round(value * 255f), 0, 255);

    /// <summary>
    /// Alpha and contrast of a water column this many metres deep: Beer's law from the kind's
    /// clearest alpha toward <see cref="MurkiestAlpha"/>.
    /// </summary>
    public static (float Alpha, float Contrast) Murk(float metres, WaterKindLook kind)
    {
        // Negative depth counts as zero. At a depth of one MurkMetres, through is 1 - e^-1 ≈ 0.63,
        // so a clearest alpha of 0.55 becomes about 0.81.
        var through = 1f - MathF.Exp(-Math.Max(metres, 0f) / kind.MurkMetres);
        var alpha = kind.ClearestAlpha + (MurkiestAlpha - kind.ClearestAlpha) * through;
        // Contrast falls from 1 at the surface toward 0.35 as the column grows opaque.
        var contrast = 1f - (1f - 0.35f) * through;
        return (alpha, contrast);
    }

    /// <summary>
    /// Gives 0 at or below 900 m and 1 from 1100 m up, since the span is RippleFadeTo; 1000 m gives
    /// 0.5.
    /// </summary>
    public static float Highness(float surfaceMetres) =>
        Math.Clamp((surfaceMetres - 900f) / RippleFadeTo, 0f, 1f);

    /// <summary>
    /// Expects "#RRGGBB" and reads the three pairs after the '#'. A shorter or non-hex string
    /// throws.
    /// </summary>
    private static Vector3 Hex(string hex)
    {
        return new(Channel(1), Channel(3), Channel(5));

        float Channel(int start) => int.Parse(hex.AsSpan(start, 2),
                                              NumberStyles.HexNumber,
                                              CultureInfo.InvariantCulture) / 255f;
    }

    /// <summary>
    /// Matched against block keys with ordinal comparison.
    /// </summary>
    public static IReadOnlySet<string> SwampGround { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "mire", "peat", "fen_mud", "bog_ore",
    };

    public static IReadOnlySet<string> SaltWater { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "salt_water", "brine",
    };

    /// <summary>One per kind, in WaterKind's own order.</summary>
    public static IReadOnlyList<WaterKindLook> Kinds { get; } = new[]
    {
        new WaterKindLook(WaterKind.River, Hex("#4A4632"), 0.25f, 0.55f, 0.85f),
        new WaterKindLook(WaterKind.Swamp, Hex("#384630"), 0.2f, 0.6f, 0.88f),
        new WaterKindLook(WaterKind.Sea, null, 0.35f, 0.55f, 0.85f),
        new WaterKindLook(WaterKind.HighLake, null, 4f, 0.3f, 0.6f),
        new WaterKindLook(WaterKind.Stream, Hex("#3C4C3E"), 0.9f, 0.42f, 0.72f),
    };
}
