using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Brarato.Core.Display;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using Brarato.Net;
using FVec3 = System.Numerics.Vector3;

namespace Brarato.Client;

public partial class Main : Node3D
{
    string _target = "";
    float _lastHealth = 1f;
    /// <summary>The word for the level being demonstrated this round.</summary>
    string _qualityWord = "";

    /// <summary>One round's frame: which column it was, the split of the frame,
    /// and what the renderer said that round spent - the same numbers the
    /// counter readout draws, read between rounds rather than while they fall.</summary>
    readonly List<(int mix, double gpu, double cpu, double game, FrameCosts costs)> _mixesMeasured = new();
    FrameCosts _costs = new();

    /// <summary>
    /// Names of the uniforms declared in shader source, read by letting Godot parse the code rather
    /// than scanning the text, so the list matches what the engine itself sees.
    /// </summary>
    internal static List<string> ShaderUniformNames(string code)
    {
        // A Shader resource is built only so Godot parses the code. Its uniform list comes back as
        // an array of property dictionaries, and it is empty when the code declares no uniforms.
        var raw = new Godot.Shader { Code = code }.GetShaderUniformList();
        // Each entry is a property dictionary, and only its "name" field is kept, in the order
        // Godot lists them. An entry without a "name" key would throw here rather than be skipped.
        return raw.Select(u => (string)u.AsGodotDictionary()["name"]).ToList();
    }

    /// <summary>The level one round of the measured ladders asks for: the
    /// column's own digit where the ladder has one, and the default where a
    /// quality was asked for or the column runs short.</summary>
    GraphicsLevel LevelFor(int digit, GraphicsLevel otherwise, ref MeasureLadder ladder)
        => _settings.MeasureQualities[ladder.index].HasValue || ladder.levels.Length <= digit
            ? otherwise
            : ladder.levels[digit];

    /// <summary>The simulation's axes into Godot's: the simulation's z becomes
    /// Godot's Y, and its y becomes Godot's negated Z.</summary>
    internal static Vector3 ToGodot(float x, float y, float z) => new(x, z, -y);

    /// <summary>A bare part message for one piece's shape: its kind, item,
    /// radius and width in centimetres, and whether it is engaged or raised.</summary>
    internal static MechanismPartMessage PartShape(PartKind kind, string item, float radiusCm, float widthCm,
        bool engaged = false, bool raised = false) =>
        new(default, kind, item, 0, radiusCm, widthCm, false, "", "", 0, 2, 0, 0, 0, engaged, raised, null, 0);

    private sealed partial record Settings(
        string Host, int Port, string Name, string Password, bool JoinAtOnce,
        string ScreenshotPath, float? FlyMeters, float? YawDegrees,
        float PitchDegrees, int Dig, int Place, double RunSeconds,
        string Demo, double HoldSeconds, TerrainShape? Terrain,
        bool? FineTextures, double MineWalkSeconds,
        double SnapSeconds,
        string Bench,
        double PushSeconds,
        string Shape, bool Draw,
        double FrameSeconds, double ProfileSeconds, bool Uncapped,
        string Section,
        string Creature, int Steps, int Metres,
        Vector2I? ShotSize,
        GraphicsLevel? BouncedLight,
        bool HideHud,
        GraphicsLevel? Clouds,
        float? UiScale,
        float TurnDegrees,
        GraphicsLevel? SecondSunLight,
        double? SecondSunDay,
        GraphicsLevel? LightShafts,
        bool Wheels,
        GraphicsLevel? TextureDetail, GraphicsLevel? DetailSwitch,
        GraphicsLevel? TextureVariety, GraphicsLevel? VarietySwitch,
        GraphicsLevel? SurfaceShine, GraphicsLevel? ShineSwitch,
        GraphicsLevel? Water, GraphicsLevel? WaterSwitch,
        IReadOnlyList<GraphicsLevel[]> MeasureLevels,
        int MeasureRounds,
        int? Anisotropy,
        string Face,
        float FacePitchDegrees,
        float GalaxyTint,
        GraphicsLevel? Moonlight,
        GraphicsLevel? MoonlightSwitch,
        double? MoonDay,
        GraphicsLevel? Shadows,
        GraphicsLevel? GroundCover,
        bool CoverTint,
        GraphicsLevel? Trees,
        string? Figures,
        string? Held,
        float? Fov,
        double? Swing,
        float? Eye,
        string? Worn,
        string? Tonemap,
        float? TonemapExposure, float? TonemapWhite, float? TonemapContrast, float Lift,
        float? Saturation,
        float? SkyLight,
        float? SunSpecular);

}
