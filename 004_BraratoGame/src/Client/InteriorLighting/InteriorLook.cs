using System;
using Godot;
using Brarato.Game.Common;

namespace Brarato.Game.Client.InteriorLighting;

/// <summary>
/// The single look of a streamed interior: AgX tonemapping, flat colour fill, contact
/// AO, and the dramatic post stack (GI, bounce, volumetric fog) by quality tier.
/// </summary>
public static class InteriorLook
{
    public const float Exposure = 1f;

    /// <summary>Quality tier 0 (ultra-low) … 3 (full), from --interior-quality.</summary>
    public static int Tier
    {
        // This is recomputed on every read, so changing a setting takes effect at the next Create.
        get
        {
            // Precedence is command line, then QualityOverride, then display settings. A
            // non-numeric value falls through; numbers clamp to 0..3, so "7" gives 3.
            var cli = Args.Get("--interior-quality");
            if (cli != null && int.TryParse(cli, out int q)) return Math.Clamp(q, 0, 3);
            if (QualityOverride >= 0) return Math.Clamp(QualityOverride, 0, 3);
            var g = UI.DisplaySettings.Quality;
            // Non-Custom presets use their enum value as the tier directly.
            if (g != UI.DisplaySettings.QualityOpt.Custom) return (int)g;
            // A Custom preset takes its tier from the shadow level.
            return UI.DisplaySettings.Level(UI.DisplaySettings.Gfx.Shadows);
        }
    }

    /// <summary>Module kill switch: --interior-off=ssr,ssil,ssao,glow,fog,shadow,probe.</summary>
    public static bool Off(string feature)
    {
        var cli = Args.Get("--interior-off");
        // Entries are matched exactly and case-sensitively, with no trimming, so "ssr, fog"
        // disables ssr but not fog.
        return cli != null && cli.Split(',').Contains(feature);
    }
    /// <summary>
    /// Tier 3 and any value above it both get the top count.
    /// </summary>
    public static int MaxShadowed(int tier) => tier switch { 0 => 0, 1 => 1, 2 => 2, _ => 4 };
    public static int MaxProbes(int tier) => tier switch { 0 => 0, 1 => 1, 2 => 2, _ => 3 };

    /// <summary>QualityOpt.Custom tier override (-1 = follow shadow/quality setting).</summary>
    public static int QualityOverride = -1;

    /// <summary>Interior environment. Returns a fresh Environment per streamed interior.</summary>
    public static Godot.Environment Create(Godot.Environment space, int tier)
    {
        // The sky is used only when space has both Sky mode and a Sky. A null space falls back to
        // a colour background.
        var env = new Godot.Environment
        {
            BackgroundMode   = space is { BackgroundMode: Godot.Environment.BGMode.Sky, Sky: { } } ? Godot.Environment.BGMode.Sky : Godot.Environment.BGMode.Color,
            Sky              = space?.Sky,
            BackgroundColor  = new Color(0.005f, 0.006f, 0.009f),
            BackgroundEnergyMultiplier = 1f,

            // Flat colour fill and no sky reflections inside the hull.
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor  = new Color(0.46f, 0.56f, 0.7f),
            AmbientLightEnergy = 0.22f,
            ReflectedLightSource = Godot.Environment.ReflectionSource.Disabled,

            TonemapMode     = Godot.Environment.ToneMapper.Agx,
            TonemapExposure = Exposure,
            TonemapAgxContrast = 1.3f,
            // Faster highlight rolloff: a closing hatch or darkening passage no
            // longer sails above white before it dims (0 = auto in Godot 4.6,
            // whose slower exposure loop let emissive hatches blow out white)
            TonemapWhite = 6f,

            // Contact AO ties furniture to floor; SS-reflections catch ship nav
            // light on metal; the subtle glow reads as emissive blinkens, not fog.
            SsaoEnabled = true, SsaoRadius = 0.7f, SsaoIntensity = 2.6f, SsaoPower = 1.7f,
            SsaoDetail = 0.8f, SsaoHorizon = 0.05f, SsaoSharpness = 0.98f,
            SsaoLightAffect = 0.12f, SsaoAOChannelAffect = 0.3f,

            SsilEnabled = tier >= 2, SsilRadius = 2.2f, SsilIntensity = 0.9f,
            SsilSharpness = 0.98f, SsilNormalRejection = 1f,

            SsrEnabled = tier >= 2, SsrMaxSteps = tier >= 3 ? 64 : 40,
            SsrFadeIn = 0.12f, SsrFadeOut = 2.2f, SsrDepthTolerance = 0.25f,

            GlowEnabled = true, GlowNormalized = false, GlowIntensity = 0.32f,
            GlowStrength = 0.9f, GlowBloom = 0.0f,
            GlowHdrThreshold = 1.05f, GlowHdrScale = 1.4f,
            GlowBlendMode = Godot.Environment.GlowBlendModeEnum.Screen,

            AdjustmentEnabled = true,
            AdjustmentContrast = 1.06f, AdjustmentSaturation = 1.04f,

            // Ship fog: no global density in a walkable hold, with a 24 m
            // near band so far hatches stay readable
            VolumetricFogEnabled = tier >= 3,
            VolumetricFogDensity = 0f,
            VolumetricFogAlbedo = new Color(0.78f, 0.84f, 0.92f),
            VolumetricFogLength = 24f, VolumetricFogDetailSpread = 1.5f,
            VolumetricFogTemporalReprojectionEnabled = true,
            VolumetricFogAmbientInject = 0.2f,
        };
        // Compound AND means a kill switch can only turn an effect off, never turn on one the tier
        // left disabled. SSAO and glow are on at every tier unless switched off here.
        env.SsrEnabled  &= !Off("ssr");
        env.SsilEnabled &= !Off("ssil");
        env.SsaoEnabled &= !Off("ssao");
        env.GlowEnabled &= !Off("glow");
        env.VolumetricFogEnabled &= !Off("fog");
        // Subtle blinken glow: soft mid levels, small bright fringe, no
        // environment blanket
        float[] glow = { 0f, 0.55f, 0.45f, 0.2f, 0f, 0f, 0f };
        // Only levels 1–3 contribute. Levels 0 and 4–6 stay at zero.
        for (int i = 0; i < glow.Length; i++) env.SetGlowLevel(i, glow[i]);
        return env;
    }
}
