using System;
using System.Diagnostics;
using System.Globalization;
using Godot;
using Brarato.Core.Display;
using Brarato.Core.World;
using Brarato.Net;
using CVector3 = System.Numerics.Vector3;

namespace Brarato.Client;

/// <summary>The sky over the world: the sun, the second sun and the large moon where the world's clock puts
/// them, their lights, the stars and the clouds, and the environment the whole picture is drawn under (its
/// haze, ambient light, tone mapping, shadows and bounced light at the levels chosen).
///
/// It follows the server's clock each frame; it decides nothing about the world.</summary>
public partial class SkyView : Node3D
{
    /// <summary>The sky's own shader: the day's blue overhead to the haze at the horizon, the night's dark,
    /// the suns' and the moon's discs.</summary>
    public const string ShaderCode = @"shader_type sky;

uniform vec3 sun_towards = vec3(0.0, 1.0, 0.0);
uniform vec3 second_towards = vec3(0.0, -1.0, 0.0);
uniform vec3 moon_towards = vec3(0.0, -1.0, 0.0);
uniform vec3 zenith : source_color = vec3(0.22, 0.42, 0.78);
uniform vec3 horizon : source_color = vec3(0.66, 0.76, 0.86);
uniform vec3 night : source_color = vec3(0.004, 0.006, 0.014);
uniform float daylight = 1.0;
uniform float sky_light = 1.0;
uniform float galaxy_tint = 1.0;

void sky() {
    float up = clamp(EYEDIR.y, 0.0, 1.0);
    vec3 day = mix(horizon, zenith, pow(up, 0.5));
    vec3 colour = mix(night * galaxy_tint, day, daylight) * sky_light;
    colour += vec3(1.0, 0.95, 0.85) * smoothstep(0.9995, 0.9998, dot(EYEDIR, sun_towards)) * 8.0;
    colour += vec3(1.0, 0.45, 0.22) * smoothstep(0.99985, 0.9999, dot(EYEDIR, second_towards)) * 4.0;
    colour += vec3(0.75, 0.82, 1.0) * smoothstep(0.9994, 0.9996, dot(EYEDIR, moon_towards)) * 0.6;
    COLOR = colour;
}
";

    /// <summary>Whether this renderer bounces light (screen-space indirect light needs the Vulkan renderer).</summary>
    public static bool CanBounceLight => RenderingServer.GetCurrentRenderingMethod() == "forward_plus";

    /// <summary>Whether this renderer casts the second sun's shadows.</summary>
    public static bool CanShadowSecondSun => RenderingServer.GetCurrentRenderingMethod() != "gl_compatibility";

    /// <summary>Whether this renderer casts the moon's shadows.</summary>
    public static bool CanShadowMoon => RenderingServer.GetCurrentRenderingMethod() != "gl_compatibility";

    /// <summary>Whether this renderer draws the light shafts themselves, beyond their glow in the haze.</summary>
    public static bool CanDrawShafts => RenderingServer.GetCurrentRenderingMethod() != "gl_compatibility";

    private static readonly StringName SunTowardsName = "sun_towards";
    private static readonly StringName SecondTowardsName = "second_towards";
    private static readonly StringName MoonTowardsName = "moon_towards";
    private static readonly StringName DaylightName = "daylight";
    private static readonly StringName SkyLightName = "sky_light";
    private static readonly StringName GalaxyTintName = "galaxy_tint";

    private GameClient _client = null!;
    private ShaderMaterial _skyMaterial = null!;
    private DirectionalLight3D _secondSun = null!;
    private DirectionalLight3D _moon = null!;
    private StarView _stars = null!;
    private CloudView _clouds = null!;
    private HistoryGuard? _guard;
    private bool _shadows = true;
    private GraphicsLevel _shadowLevel = SunShadows.Default;
    private float _skyLight = 1f;

    /// <summary>The sun's light.</summary>
    public DirectionalLight3D Sun { get; private set; } = null!;

    /// <summary>The environment the picture is drawn under.</summary>
    public WorldEnvironment Environment { get; private set; } = null!;

    /// <summary>The clouds' noise, for the far land's cloud shadows.</summary>
    public Texture2D? CloudNoise => _clouds?.Noise;

    /// <summary>The day the second sun and the moon are fixed at (their round's day), for pictures; null follows the clock.</summary>
    public double? SecondSunDay { get; set; }
    public double? MoonDay { get; set; }

    /// <summary>How strongly the band of the galaxy is tinted.</summary>
    public float GalaxyTint { get; set; } = 1f;

    /// <summary>The way towards the sun, in Godot's axes.</summary>
    public Vector3 SunWay { get; private set; } = Vector3.Up;

    /// <summary>How much the lamps and glowing things show: 0 by full day, 1 by night.</summary>
    public float NightGlow { get; private set; }

    public GraphicsLevel BouncedLightLevel { get; private set; } = GraphicsLevels.DefaultBouncedLight;
    public GraphicsLevel CloudsLevel { get; private set; } = GraphicsLevels.DefaultClouds;
    public GraphicsLevel SecondSunLightLevel { get; private set; } = GraphicsLevels.DefaultSecondSunLight;
    public GraphicsLevel MoonlightLevel { get; private set; } = GraphicsLevels.DefaultMoonlight;
    public GraphicsLevel LightShaftsLevel { get; private set; } = GraphicsLevels.DefaultLightShafts;
    public GraphicsLevel ShineLevel { get; private set; } = GraphicsLevels.DefaultSurfaceShine;
    public GraphicsLevel WaterLevel { get; private set; } = GraphicsLevels.DefaultWater;

    public float SecondSunElevationDegrees { get; private set; }
    public float MoonElevationDegrees { get; private set; }
    public float MoonYawDegrees { get; private set; }
    public double MoonRisesAfterSunsetHours { get; private set; }
    public float MoonlightStrength { get; private set; }
    public float StarlightStrength { get; private set; }

    /// <summary>Which lights the shafts come from this frame.</summary>
    public string ShaftsFrom { get; private set; } = "nothing";

    public int StarsAbove => _stars is null || _client is null ? 0
        : _stars.CountShown(NightSky.Turn(_client.WorldSeconds, _client.DaySeconds), StarLimit);
    public float StarLimit { get; private set; }
    public float HeartElevationDegrees { get; private set; }
    public float TurnDegrees { get; private set; }
    public double StarsMadeMs => _stars?.MadeMs ?? 0;

    public void Initialize(GameClient client)
    {
        _client = client;
    }

    public override void _Ready()
    {
        _skyMaterial = new ShaderMaterial { Shader = new Shader { Code = ShaderCode } };
        var environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Sky,
            Sky = new Sky { SkyMaterial = _skyMaterial, ProcessMode = Sky.ProcessModeEnum.Realtime },
            AmbientLightSource = Godot.Environment.AmbientSource.Sky,
            TonemapMode = Godot.Environment.ToneMapper.Filmic,
            FogEnabled = true,
        };
        Environment = new WorldEnvironment { Name = "Environment", Environment = environment };
        AddChild(Environment);

        Sun = new DirectionalLight3D { Name = "Sun", ShadowEnabled = true };
        AddChild(Sun);
        _secondSun = new DirectionalLight3D { Name = "SecondSun", LightEnergy = 0f };
        AddChild(_secondSun);
        _moon = new DirectionalLight3D { Name = "Moon", LightEnergy = 0f };
        AddChild(_moon);

        _stars = new StarView { Name = "Stars" };
        AddChild(_stars);
        _clouds = new CloudView { Name = "Clouds" };
        AddChild(_clouds);
        _skyMaterial.SetShaderParameter(GalaxyTintName, GalaxyTint);
        SetShadowLevel(_shadowLevel);
        SetClouds(CloudsLevel);
        Follow();
    }

    public override void _Process(double delta) => Follow();

    /// <summary>Puts the suns, the moon and the stars where the clock says, and lights the picture by them.</summary>
    private void Follow()
    {
        if (_client is null) return;
        double seconds = _client.WorldSeconds;
        double day = _client.DaySeconds;
        double phase = WorldClock.Phase(seconds, day);
        double angle = WorldClock.SunAngle(phase);
        float daylight = (float)WorldClock.Daylight(phase);

        // The sun's circle is tilted as the night sky's turn is (the moon's is the same, half a turn on).
        var sun = new CVector3((float)Math.Cos(angle), (float)(Math.Sin(angle) * Math.Cos(NightSky.SunTilt)),
            (float)(Math.Sin(angle) * Math.Sin(NightSky.SunTilt)));
        SunWay = Way(sun);
        Point(Sun, SunWay);
        Sun.LightEnergy = daylight;
        Sun.ShadowEnabled = _shadows && _shadowLevel != GraphicsLevel.Off && daylight > 0f;
        NightGlow = 1f - daylight;

        double secondDay = SecondSunDay ?? Brarato.Core.World.SecondSun.RoundDay(seconds, day);
        var second = Brarato.Core.World.SecondSun.Place(seconds, day, secondDay);
        var secondWay = Way(second.Towards);
        Point(_secondSun, secondWay);
        SecondSunElevationDegrees = Mathf.RadToDeg(MathF.Asin(Math.Clamp(second.Elevation, -1f, 1f)));
        _secondSun.LightEnergy = SecondSunLightLevel == GraphicsLevel.Off ? 0f
            : SecondSunLight.Strength(second.Up, daylight) * SecondSunLight.DayStrength;
        _secondSun.ShadowEnabled = CanShadowSecondSun && SecondSunLightLevel >= GraphicsLevel.Medium;

        double moonDay = MoonDay ?? LargeMoon.RoundDay(seconds, day);
        var moon = LargeMoon.Place(seconds, day, moonDay);
        var moonWay = Way(moon.Towards);
        Point(_moon, moonWay);
        MoonElevationDegrees = Mathf.RadToDeg(MathF.Asin(Math.Clamp(moon.Elevation, -1f, 1f)));
        MoonYawDegrees = Mathf.RadToDeg(MathF.Atan2(moonWay.X, -moonWay.Z));
        MoonRisesAfterSunsetHours = LargeMoon.RisesAfterSunsetHours(moonDay);
        MoonlightStrength = MoonlightLevel == GraphicsLevel.Off ? 0f : moon.Up * (1f - daylight) * 0.12f;
        StarlightStrength = MoonlightLevel == GraphicsLevel.Off ? 0f : (1f - daylight) * 0.02f;
        _moon.LightEnergy = MoonlightStrength;
        _moon.ShadowEnabled = CanShadowMoon && MoonlightLevel >= GraphicsLevel.Medium;

        ShaftsFrom = LightShaftsLevel == GraphicsLevel.Off ? "nothing"
            : daylight > 0f ? "the sun" : moon.Up > 0f ? "the moon" : "nothing";

        double turn = NightSky.Turn(seconds, day);
        TurnDegrees = (float)(turn * 180.0 / Math.PI % 360.0);
        var heart = NightSky.ToSky(NightSky.BandHeart, turn);
        HeartElevationDegrees = Mathf.RadToDeg(MathF.Asin(Math.Clamp(heart.Y, -1f, 1f)));
        StarLimit = StarLook.Limit(daylight, moon.Up, 0f, 1f);

        _skyMaterial.SetShaderParameter(SunTowardsName, SunWay);
        _skyMaterial.SetShaderParameter(SecondTowardsName, secondWay);
        _skyMaterial.SetShaderParameter(MoonTowardsName, moonWay);
        _skyMaterial.SetShaderParameter(DaylightName, daylight);
        _skyMaterial.SetShaderParameter(SkyLightName, _skyLight);
        Environment.Environment.AmbientLightEnergy = (0.15f + 0.85f * daylight) * _skyLight;
    }

    /// <summary>A way in the sky (the sky's ways have y up, as Godot's do) as Godot's vector.</summary>
    private static Vector3 Way(CVector3 v) => new(v.X, v.Y, v.Z);

    private static void Point(DirectionalLight3D light, Vector3 towards)
    {
        // A directional light shines down its -Z: it looks away from the way towards it.
        if (towards.LengthSquared() < 1e-6f) return;
        var up = Math.Abs(towards.Normalized().Dot(Vector3.Up)) > 0.999f ? Vector3.Forward : Vector3.Up;
        light.Basis = Basis.LookingAt(-towards.Normalized(), up);
    }

    /// <summary>The way towards a named thing in the sky: moon, heart (of the galaxy's band), pole or zenith.</summary>
    public Vector3? FaceWay(string way)
    {
        double turn = _client is null ? 0 : NightSky.Turn(_client.WorldSeconds, _client.DaySeconds);
        return way.Trim().ToLowerInvariant() switch
        {
            "moon" => _client is null ? null : Way(LargeMoon.Place(_client.WorldSeconds, _client.DaySeconds, MoonDay).Towards),
            "heart" => Way(NightSky.ToSky(NightSky.BandHeart, turn)),
            "pole" => Way(NightSky.Pole),
            "zenith" => Vector3.Up,
            _ => null,
        };
    }

    public void SetShadows(bool on)
    {
        _shadows = on;
        Sun.ShadowEnabled = on && _shadowLevel != GraphicsLevel.Off;
    }

    public void SetShadowLevel(GraphicsLevel level)
    {
        _shadowLevel = level;
        if (SunShadows.For(level) is { } shadows)
        {
            Sun.DirectionalShadowMaxDistance = shadows.Metres;
            Sun.DirectionalShadowMode = shadows.Splits >= 4 ? DirectionalLight3D.ShadowMode.Parallel4Splits
                : shadows.Splits >= 2 ? DirectionalLight3D.ShadowMode.Parallel2Splits : DirectionalLight3D.ShadowMode.Orthogonal;
        }
        Sun.ShadowEnabled = _shadows && level != GraphicsLevel.Off;
    }

    public void SetBouncedLight(GraphicsLevel level)
    {
        BouncedLightLevel = CanBounceLight ? level : GraphicsLevel.Off;
        var environment = Environment.Environment;
        environment.SsilEnabled = BouncedLightLevel != GraphicsLevel.Off;
        if (BouncedLight.For(BouncedLightLevel) is not null)
        {
            environment.SsilRadius = BouncedLight.RadiusMetres;
            environment.SsilIntensity = BouncedLight.Intensity;
            environment.SsilSharpness = BouncedLight.Sharpness;
            environment.SsilNormalRejection = BouncedLight.NormalRejection;
        }
    }

    public void SetClouds(GraphicsLevel level)
    {
        CloudsLevel = level;
        _clouds?.SetLevel(level);
    }

    public void SetSecondSunLight(GraphicsLevel level) => SecondSunLightLevel = level;

    public void SetMoonlight(GraphicsLevel level) => MoonlightLevel = level;

    public void SetLightShafts(GraphicsLevel level) => LightShaftsLevel = level;

    public void SetShine(GraphicsLevel level)
    {
        ShineLevel = level;
        Environment.Environment.SsrEnabled = level >= GraphicsLevel.High && CanDrawShafts;
    }

    public void SetWater(GraphicsLevel level) => WaterLevel = level;

    /// <summary>Keeps the history of the frames smoothed over from running away, while smoothing over frames is on.</summary>
    public void SetHistoryGuard(bool on)
    {
        if (on)
        {
            _guard ??= new HistoryGuard();
        }
        else if (_guard is not null)
        {
            _guard.Release();
            _guard = null;
        }
    }

    /// <summary>Draws the day's look through another tone mapper, for pictures side by side.</summary>
    public void TestToneMapper(string tonemap, float? exposure, float? white, float? contrast)
    {
        var environment = Environment.Environment;
        environment.TonemapMode = tonemap.Trim().ToLowerInvariant() switch
        {
            "linear" => Godot.Environment.ToneMapper.Linear,
            "reinhard" or "reinhardt" => Godot.Environment.ToneMapper.Reinhardt,
            "aces" => Godot.Environment.ToneMapper.Aces,
            "agx" => Godot.Environment.ToneMapper.Agx,
            _ => Godot.Environment.ToneMapper.Filmic,
        };
        if (exposure is { } e) environment.TonemapExposure = e;
        if (white is { } w) environment.TonemapWhite = w;
        if (contrast is { } c) environment.TonemapAgxContrast = c;
    }

    /// <summary>The whole picture's saturation and the sky's light, for pictures side by side.</summary>
    public void TestColour(float? saturation, float? skyLight)
    {
        var environment = Environment.Environment;
        if (saturation is { } s)
        {
            environment.AdjustmentEnabled = true;
            environment.AdjustmentSaturation = s;
        }
        if (skyLight is { } light) _skyLight = light;
    }
}
