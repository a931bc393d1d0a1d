/*
 * Declares the state shared by the other parts of this partial 3D node: kit placements, beacon
 * lights, camera target, yaw, pitch and distance with their home values, camera obstacle boxes,
 * prop name sets and a static mesh cache. It also holds an RMS helper and a record for jitter
 * measurements.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Brarato.Game.Client.Hangar;

public partial class HangarStage : Node3D
{
    /// <summary>
    /// Keyed by string, and each key holds its own list of Transform3D placements.
    /// </summary>
    private readonly Dictionary<string, List<Transform3D>> _kitPlacements = new();
    /// <summary>
    /// Each beacon stores its light and material together with a RestEnergy value in one tuple
    /// entry.
    /// </summary>
    private readonly List<(OmniLight3D Light, StandardMaterial3D Mat, float RestEnergy)> _beacons = [];
    private string _layoutFile = "hangar_layout.json";
    private Godot.Vector3 _bayDims = new(60f, 30f, 80f);
    private readonly List<Aabb> _camObstacles = [];
    private bool _camDirty = true;
    private float _collDist = -1f;
    /// <summary>
    /// The default step is one sixtieth of a second, about 0.0167.
    /// </summary>
    private float _dt = 1f / 60f;
    /// <summary>
    /// HoveredSlot and SelectedSlot both start at -1 and can only be set from inside this class.
    /// </summary>
    public int HoveredSlot { get; private set; } = -1;
    public int SelectedSlot { get; private set; } = -1;
    private sealed record KitPart(string Path, Godot.Mesh Mesh, Aabb Box);
    /// <summary>
    /// Because this cache is static, every HangarStage instance shares the same entries.
    /// </summary>
    private static readonly Dictionary<string, KitPart> KitCache = new();
    public Godot.Vector3 Target = new(0f, 0f, 0f);
    public float Yaw = 0.7f;
    public float Pitch = -0.3f;
    public float Distance = 45f;
    private bool _snap = true;
    private float _homeYaw = -2.35f, _homePitch = -0.1f, _homeDist = 45f, _homeFov = 75f;
    private float _insetW = 1600f;

    private static readonly HashSet<string> Props = new()
    {
        "hangar_tool_cart", "hangar_container", "hangar_fuel_tank", "hangar_coolant_tank",
        "hangar_cable_bundle", "hangar_robot_arm", "hangar_service_drone",
    };

    private static readonly HashSet<string> OffStyleProps = new()
    {
        "hangar_prop_exterior_aircon_unit", "hangar_prop_drill_press_01", "hangar_prop_barrel_01", "hangar_prop_barrel_03",
    };

    /// <summary>
    /// The "hangar_prop" prefix also matches every name listed in OffStyleProps.
    /// </summary>
    private static readonly string[] ObstaclePrefixes =
    [
        "hangar_pillar", "hangar_catwalk", "hangar_buttress", "hangar_container", "hangar_coolant_tank",
        "hangar_fuel_tank", "hangar_control_booth", "hangar_lift_platform", "hangar_truss_main", "hangar_robot_arm",
        "hangar_parts_rack", "hangar_tool_cart", "hangar_prop", "hangar_work_lamp", "hangar_service_drone",
        "hangar_flood_rig", "hangar_crane_bridge",
    ];

    private static readonly Godot.Vector3 WeldSpot = new(-26.6f, -13.85f, 17.5f);

    /// <summary>
    /// JerkRatio returns exactly what Rms returns for the same list.
    /// </summary>
    private static float JerkRatio(List<float> v) => Rms(v);

    /// Root mean square of the values; 0 for an empty list.
    internal static float Rms(List<float> v)
    {
        if (v.Count == 0)
            return 0f;
        // For example, the values 3 and 4 give sqrt((9 + 16) / 2) = sqrt(12.5), which is about
        // 3.54.
        return Mathf.Sqrt(v.Sum(x => x * x) / v.Count);
    }

    /// <summary>
    /// JitterResult is a positional record, so two results with equal fields compare as equal.
    /// </summary>
    public sealed record JitterResult(
        string Name,
        int Frames,
        float RateErrRms,
        float RateErrMax,
        float RadialStepMaxM,
        float ScreenStepRmsPx,
        float ScreenStepMaxPx,
        int Spikes);
}
