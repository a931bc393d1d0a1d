using System.Numerics;

namespace Brarato.Core.Display;

/// <summary>
/// A star on the sky: its direction, magnitude, colour and twinkle seed.
/// </summary>
public readonly record struct Star(Vector3 Celestial, float Magnitude, Vector3 Colour, float Twinkle);

/// <summary>
/// The few thousand stars a night is born with, worked out once from a fixed seed, so every computer gets the same dots.
/// </summary>
public static class StarField
{
    /// <summary>Its own seed, so asking this never moves anything else kept to the world's.</summary>
    public const int Seed = 20261104;

    public const int Count = 6_500;

    /// <summary>The faintest drawn (6.5, the naked eye in the dark).</summary>
    public const float Faintest = 6.5f;

    /// <summary>The brightest.</summary>
    public const float Brightest = -1.4f;

    public const float Slope = 0.5f;

    /// <summary>Stars fainter than this magnitude crowd towards the band.</summary>
    public const float CrowdedFrom = 4.0f;

    /// <summary>How much more likely a dim star is on the band than away from it, and how wide the crowding is.</summary>
    public const float BandCrowding = 2.0f;

    public const float CrowdingDegrees = 15.0f;

    /// <summary>The least distance apart two stars may be.</summary>
    public const float LeastApartDegrees = 0.06f;

    /// <summary>Stars brighter than this take their colour from <see cref="BrightColourShares"/>.</summary>
    public const float BrightFrom = 2.5f;

    /// <summary>The colours there are; a star may lean from its own towards a neighbour.</summary>
    public static readonly Vector3[] Colours =
    {
        new(0.78f, 0.86f, 1.00f), // blue
        new(1.00f, 0.98f, 0.95f), // white
        new(1.00f, 0.93f, 0.80f), // yellow
        new(1.00f, 0.82f, 0.62f), // orange
        new(1.00f, 0.74f, 0.52f), // red
    };

    /// <summary>Each colour's share of the stars.</summary>
    public static readonly float[] ColourShares = { 0.12f, 0.33f, 0.35f, 0.15f, 0.05f };

    /// <summary>Each colour's share of the bright stars.</summary>
    public static readonly float[] BrightColourShares = { 0.30f, 0.20f, 0.15f, 0.15f, 0.20f };

    /// <summary>
    /// The same seed and the same order of draws give the same field. Adding, removing or
    /// reordering any draw moves every star after it.
    /// </summary>
    public static IReadOnlyList<Star> Make()
    {
        var random = new Random(Seed);
        var stars = new List<Star>(Count);
        var placed = new Dictionary<(int, int, int), List<Vector3>>();
        // The cell edge is the chord of 0.06°, the least spacing, so two stars closer than that
        // share a cell or sit in touching ones. These literals set the spacing, not
        // LeastApartDegrees.
        var cell = 2.0f * MathF.Sin(0.0005235988f);
        // This is the cosine of 0.06°. A dot product of two unit directions above it means they
        // are closer than that.
        var least = MathF.Cos(0.0010471976f);

        (int, int, int) box(Vector3 way) => ((int)MathF.Floor(way.X / cell), (int)MathF.Floor(way.Y / cell), (int)MathF.Floor(way.Z / cell));

        bool taken(Vector3 way)
        {
            var (base1, base2, base3) = box(way);
            for (var dx = -1; dx <= 1; dx++)
            {
                for (var dy = -1; dy <= 1; dy++)
                {
                    for (var dz = -1; dz <= 1; dz++)
                    {
                        if (!placed.TryGetValue((base1 + dx, base2 + dy, base3 + dz), out var near))
                        {
                            continue;
                        }
                        if (near.Any(other => Vector3.Dot(other, way) > least))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        for (var index = 0; index < Count; index++)
        {
            // Stratified: a smooth curve of magnitudes, no seam where it ends.
            var unit = (index + random.NextDouble()) / Count;
            // The share of stars brighter than m is 10^(Slope × (m − Faintest)), about 3.2 times
            // more per magnitude fainter. Unit 0.01 gives magnitude 2.5, about 65 stars. Unit 0
            // gives −∞, which Max turns into Brightest.
            var magnitude = (float)Math.Max(Faintest + (Math.Log10(unit) / Slope), Brightest);
            Vector3 way;
            while (true)
            {
                way = Way(random);
                if (magnitude > CrowdedFrom)
                {
                    var (arc, _) = World.NightSky.OnBand(way);
                    // The arc is taken as radians. A star 15° off the band gets odds 1 + 2e⁻¹ ≈
                    // 1.74.
                    var degrees = arc * 180.0f / 3.1415927f / CrowdingDegrees;
                    var odds = 1.0f + (BandCrowding * MathF.Exp(-(degrees * degrees)));
                    // A draw is accepted with chance odds / 3: always on the band and a third of
                    // the time far off it. So dim stars crowd there up to threefold.
                    if (random.NextDouble() * (BandCrowding + 1.0f) > odds)
                    {
                        continue;
                    }
                }
                if (!taken(way))
                {
                    break;
                }
            }

            var cellKey = box(way);
            if (!placed.TryGetValue(cellKey, out var near))
            {
                placed[cellKey] = near = new List<Vector3>();
            }
            near.Add(way);
            // Stars brighter than magnitude 2.5 use the bright shares. The colour draws come
            // before the twinkle seed, which lies from 0 up to 1.
            stars.Add(new Star(way, magnitude, Colour(random, magnitude < BrightFrom ? BrightColourShares : ColourShares), (float)random.NextDouble()));
        }

        return stars;
    }

    private static Vector3 Way(Random random)
    {
        var up = (random.NextDouble() * 2.0) - 1.0;
        var round = random.NextDouble() * 2.0 * Math.PI;
        var beside = Math.Sqrt(1.0 - (up * up));
        return Vector3.Normalize(new((float)(beside * Math.Cos(round)), (float)up, (float)(beside * Math.Sin(round))));
    }

    private static Vector3 Colour(Random random, float[] shares)
    {
        var pick = random.NextDouble();
        var kind = 0;
        // Any amount by which the shares fall short of 1 goes to the last colour. With
        // ColourShares, a pick of 0.5 passes blue and white and lands on yellow.
        while (kind < shares.Length - 1 && pick >= shares[kind])
        {
            pick -= shares[kind];
            kind += 1;
        }
        var other = random.NextDouble() < 0.5 ? kind - 1 : kind + 1;
        // At either end the clamp picks the star's own colour, so half of blue and red stars stay
        // pure.
        other = Math.Clamp(other, 0, Colours.Length - 1);
        return Vector3.Lerp(Colours[kind], Colours[other], (float)random.NextDouble() * ColourSpread);
    }

    /// <summary>How far towards a neighbour a coloured star leans (0 keeps a pure colour).</summary>
    public const float ColourSpread = 0.30f;
}

/// <summary>
/// What a star shows: how bright it is drawn, when it is visible, how the air dims it and how it twinkles.
/// </summary>
public static class StarLook
{
    public const float Contrast = 0.65f;

    /// <summary>The magnitude a star's brightness is measured from.</summary>
    public const float Reference = 6.5f;

    public const float Brightness = 0.035f;

    public const float SigmaPixels = 0.8f;

    /// <summary>Stars brighter than this magnitude get a glow.</summary>
    public const float GlowFrom = 1.5f;

    public const float GlowPixels = 4.0f;

    public const float GlowPixelsBrightest = 10f;

    public const float GlowShare = 0.04f;

    /// <summary>How many magnitudes past the limit a star takes to fade out.</summary>
    public const float FadeMagnitudes = 0.6f;

    /// <summary>The faintest magnitude shown with no daylight at all.</summary>
    public const float DarkLimit = 6.5f;

    /// <summary>How far a full moon dims the limit.</summary>
    public const float MoonDims = 1.2f;

    /// <summary>How much more dimming the nearer the moon, and how far it reaches from.</summary>
    public const float NearMoonDims = 2.5f;

    public const float NearMoonDegrees = 25.0f;

    /// <summary>How much the limit rises at most with <c>above</c>.</summary>
    public const float AboveClears = 0.5f;

    /// <summary>How much the limit drops at most with <c>sour</c>.</summary>
    public const float SourDims = 3f;

    /// <summary>The height in degrees below which stars fade out towards the horizon.</summary>
    public const float HorizonDegrees = 2f;

    /// <summary>How many magnitudes the air takes away per unit of air mass.</summary>
    public const float ExtinctionPerAirMass = 0.2f;

    /// <summary>The most air mass counted.</summary>
    public const float MostAirMass = 30f;

    /// <summary>How much a star flickers overhead, as a share of its own brightness, and at most near the horizon.</summary>
    public const float TwinkleOverhead = 0.12f;

    public const float TwinkleLow = 0.6f;

    /// <summary>
    /// Air mass 2 gives a depth of 0.12 × 2^0.66 ≈ 0.19. The 0.6 cap is reached near air mass 11.4.
    /// </summary>
    public const float TwinklePower = 0.66f;

    /// <summary>
    /// A depth of at most 0.6 on a wave of at least −1 leaves 0.4, so this floor acts only if the
    /// depth exceeds 0.9.
    /// </summary>
    public const float TwinkleFloor = 0.1f;

    /// <summary>The slowest and fastest twinkle rates.</summary>
    public const float TwinkleFrom = 2f;

    /// <summary>
    /// Twinkle uses the literal 7 for this value minus TwinkleFrom, so rates run from 2π to 9π
    /// radians a second.
    /// </summary>
    public const float TwinkleTo = 9f;

    /// <summary>How bright a magnitude is drawn, relative to the reference magnitude.</summary>
    public static float Peak(float magnitude) => MathF.Pow(GlowPixelsBrightest, -0.26f * (magnitude - Reference));

    /// <summary>How far a star's glow spreads in pixels: none for dim stars, wider the brighter they get.</summary>
    public static float GlowRadius(float magnitude) => magnitude >= GlowFrom ? 0f : 4.0f + (6.0f * Math.Clamp((GlowFrom - magnitude) / 2.9f, 0f, 1f));

    /// <summary>How dim a magnitude may be and still show, from the daylight, the moon and the other two shares.</summary>
    public static float Limit(float daylight, float moonShare, float sour, float above)
    {
        // In the dark under a full moon the limit is 6.5 − 1.2 = 5.3, so magnitude 5.3 shows fully
        // and 5.9 not at all.
        var dusk = DuskLimit(daylight);
        return dusk
            - (MoonDims * Math.Clamp(moonShare, 0f, 1f))
            - (SourDims * Math.Clamp(sour, 0f, 1f))
            + (AboveClears * Math.Clamp(above, 0f, 1f));
    }

    private static float DuskLimit(float daylight)
    {
        if (daylight <= 0f)
        {
            return Reference;
        }

        // Daylight must rise strictly from row to row, or the blend divides by zero. Daylight 0.04
        // lies halfway between two rows and gives 3.0.
        for (var index = 1; index < Dusk.Length; index++)
        {
            if (daylight <= Dusk[index].Daylight)
            {
                var (from, to) = (Dusk[index - 1], Dusk[index]);
                var blend = (daylight - from.Daylight) / (to.Daylight - from.Daylight);
                return from.Magnitude + ((to.Magnitude - from.Magnitude) * blend);
            }
        }

        // Even the brightest star (−1.4) is gone once the limit reaches −2.0. That happens near
        // daylight 0.24 when the other shares are zero.
        return Dusk[^1].Magnitude;
    }

    private static readonly (float Daylight, float Magnitude)[] Dusk =
    {
        (0.00f, 6.50f),
        (0.02f, 4.00f),
        (0.06f, 2.00f),
        (0.12f, 0.00f),
        (0.30f, -3.00f),
    };

    /// <summary>How visible a star is, given the limit: fully within it, fading over <see cref="FadeMagnitudes"/> past it.</summary>
    public static float Shown(float magnitude, float limit) => Math.Clamp(1f - ((magnitude - limit) / FadeMagnitudes), 0f, 1f);

    /// <summary>How much air a star is seen through at a height.</summary>
    public static float AirMass(float elevation) => 1f / Math.Max(elevation, 0.2f / 6f);

    /// <summary>How much of a star's light comes through the air at a height, faded out towards the horizon.</summary>
    public static float Extinction(float elevation)
    {
        // Elevation is a sine here and is compared with sin 2° ≈ 0.035. AirMass's floor of 0.2 / 6
        // caps the air mass at 30.
        const float ascend = HorizonDegrees * MathF.PI / 180f;
        var sine = MathF.Sin(ascend);
        var blend = Math.Clamp(elevation / sine, 0f, 1f);
        // Overhead, everything passes. At 0.5 the air mass is 2, so exp(−0.2) ≈ 0.82 comes
        // through. At 0 or below, nothing comes through.
        return MathF.Exp(-ExtinctionPerAirMass * (AirMass(elevation) - 1f)) * blend * blend * (3f - (2f * blend));
    }

    public static float TwinkleDepth(float elevation) => Math.Clamp(TwinkleOverhead * MathF.Pow(AirMass(elevation), TwinklePower), TwinkleOverhead, TwinkleLow);

    /// <summary>How bright a star twinkles at a moment, by its own seed and its height.</summary>
    public static float Twinkle(float seed, double seconds, float elevation)
    {
        var rate = MathF.PI * (TwinkleFrom + (7 * seed));
        // The 1.63 ratio and the seed-based phases keep stars out of step. The weights 0.6 and 0.4
        // bound the wave to −1…1.
        var wave = (0.6f * MathF.Sin((float)(seconds * rate) + (seed * 91f))) + (0.4f * MathF.Sin((float)(seconds * rate * 1.63f) + (seed * 37f)));
        return Math.Max(1f + (TwinkleDepth(elevation) * wave), TwinkleFloor);
    }
}
