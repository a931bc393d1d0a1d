/*
 * Renders one raid ship: a ShipVisual child built from the ship's blueprint, with destroyed
 * modules hidden, damaged ones tinted, and a red or green rim glow on other ships. _Ready must
 * create the visual first, because Rebuild and RefreshDamage dereference it. Other ships are
 * queued with the current RaidSession if one exists, while the own ship builds at once.
 */
using System.Linq;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Raid;

/// <summary>Ship-Knoten — echtes 3D-Modell + IFF-Rand + Schadenszustand.</summary>
public partial class ShipNode : Node3D
{
    public required ClientShip Ship;
    public ShipVisual? Visual;
    /// <summary>Geglätteter Render-Versatz.</summary>
    public Vector3 SmoothOffset;
    public float Radius = 20f;
    public bool OwnShip;
    public double LastUpdate;
    public override void _Ready()
    {
        // Command-line switches turn off static merging or make it synchronous; interior merging
        // is skipped for every ship except the own one.
        Visual = new ShipVisual { MergeStatic = !Common.Args.Has("--no-merge"), MergedRangeEnd = 0f, MergeSkipInterior = !OwnShip, MergeAsync = !Common.Args.Has("--sync-merge") };
        AddChild(Visual);
        if (!OwnShip && RaidSession.Current is { } s) s.EnqueueBuild(this); else Rebuild();
    }

    // IFF-Rand: Fresnel-Glow auf den Proxy-Geometrien; Feind rot, Freund grün.
    private const string IffShader = "shader_type spatial;\nrender_mode unshaded, blend_add, depth_draw_never, cull_back, shadows_disabled, fog_disabled;\nuniform vec4 col : source_color;\nvoid fragment() {\n    float f = pow(1.0 - clamp(dot(NORMAL, VIEW), 0.0, 1.0), 3.0);\n    float far = mix(0.2, 1.0, smoothstep(150.0, 2500.0, length(VERTEX)));\n    ALBEDO = col.rgb;\n    ALPHA = f * far * col.a;\n}";
    /// <summary>
    /// Shared by all ship nodes and created lazily, so each colour's material is made only once.
    /// </summary>
    private static ShaderMaterial? _iffHostile, _iffFriendly;
    private double _iffTimer;
    private static ShaderMaterial Iff(Color c)
    {
        var m = new ShaderMaterial { Shader = new Shader { Code = IffShader } };
        m.SetShaderParameter("col", c);
        return m;
    }

    public override void _Process(double delta)
    {
        _iffTimer -= delta;
        // The timer starts at zero, so the first frame applies the overlay. After that, proxies
        // are rechecked every two seconds, which catches ones added by a later build.
        if (_iffTimer > 0 || OwnShip || Ship.Debris) return;
        _iffTimer = 2;
        var mat = Ship.Npc ? _iffHostile ??= Iff(new Color(1f, 0.22f, 0.15f, 0.9f)) : _iffFriendly ??= Iff(new Color(0.3f, 1f, 0.5f, 0.5f));
        foreach (var p in Visual!.FindChildren("*Proxy*", "GeometryInstance3D", true, false).OfType<GeometryInstance3D>())
            if (p.MaterialOverlay == null) p.MaterialOverlay = mat;
    }

    /// <summary>Modell neu bauen (Blueprint-Wechsel; Schadenszustand bleibt erhalten).</summary>
    public void Rebuild()
    {
        // Half the bounding-box diagonal with a floor of 5, so a diagonal of 30 gives 15.
        Radius = Mathf.Max(ShipGeometry.Bounds(Ship.Bp, GameData.Modules).Size.Length() * 0.5f, 5f);
        Visual!.Build(Ship.Bp, GameData.Modules,
            Ship.Modules.Where(kv => kv.Value.Health != ModuleStatus.Destroyed).Select(kv => kv.Key),
            !Ship.Debris);
        RefreshDamage();
    }

    /// <summary>Modul-Schadenszustand (zerstörte Module ausblenden).</summary>
    public void RefreshDamage()
    {
        foreach (var (slot, (hp, health)) in Ship.Modules)
        {
            if (health == ModuleStatus.Destroyed)
            {
                Visual!.SetSlotVisible(slot, false);
                continue;
            }
            var pm = Ship.Bp.Modules.FirstOrDefault(m => m.Slot == slot);
            // An unknown or missing module id falls back to max 1, and max is floored at 1 so the
            // division never divides by zero.
            float max = GameData.Modules.TryGet(pm?.ModuleId ?? "", out var mod) ? mod.MaxHp : 1f;
            // Disabled slots show a fixed damage of 0.8; otherwise damage is the missing HP
            // fraction, so 30 of 120 HP gives 0.75.
            Visual!.SetSlotDamage(slot, health == ModuleStatus.Disabled ? 0.8f : 1f - Mathf.Clamp(hp / Mathf.Max(max, 1f), 0f, 1f));
        }
    }
}
