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

    /// <summary>The uniforms a shader's code declares (see ShaderUniformNames).</summary>
    static List<string> Uniforms(string code) => ShaderUniformNames(code);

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

    /// <summary>PartShape under its short name.</summary>
    internal static MechanismPartMessage Part(PartKind kind, string item, float radiusCm, float widthCm,
        bool engaged = false, bool raised = false) => PartShape(kind, item, radiusCm, widthCm, engaged, raised);


}
