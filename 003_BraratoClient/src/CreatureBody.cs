using System;
using System.Linq;
using Godot;

namespace Brarato.Client;

/// <summary>How a creature's body is made: parts built around hinge nodes that the animation turns. Body sits under Root and holds
/// the parts each kind of creature builds.</summary>
abstract class CreatureBody
{
    /// <summary>
    /// Root is the node that goes into the scene. Body is its child, attached by the constructor.
    /// </summary>
    public Node3D Root { get; } = new();

    public Node3D Body { get; } = new() { Name = "Body" };

    /// <summary>Hands the creature something to carry; a body that cannot carry anything lets it go at once.</summary>
    public virtual void Hold(Node3D held) => held.QueueFree();

    /// <summary>The animal has been hurt.</summary>
    public virtual void Flinch() { }

    public string? Showing { get; set; }

    /// <summary>True when the body plays a death of its own; the plain body has none.</summary>
    public virtual bool Die() => false;

    public static float Dark { get; set; }

    /// <summary>
    /// Body is attached in the base constructor, so a subclass constructor can already hang parts
    /// under it.
    /// </summary>
    protected CreatureBody() => Root.AddChild(Body);

    /// <summary>
    /// An unknown model name gives null, so callers must cope with a creature that has no body.
    /// </summary>
    public static CreatureBody? For(Brarato.Core.Players.CreatureKind kind) => kind.Look.Model switch
    {
        "frillstag" => new FrillstagBody(kind.Look),
        "duskweaver" => new DuskweaverBody(kind.Look),
        "gloamer" => new GloamerBody(kind.Look),
        "veilwatcher" => new VeilwatcherBody(kind.Look),
        _ => null,
    };

    public abstract void Animate(double delta, float speed, bool striking, bool watching);

    /// <summary>
    /// Returned so the animation can turn it; every part added under the joint turns with it.
    /// </summary>
    protected static Node3D Joint(Node3D parent, Vector3 at)
    {
        var joint = new Node3D { Position = at };
        parent.AddChild(joint);
        return joint;
    }

    /// <summary>A smooth rounded part through the rings, rounded off at both ends.</summary>
    protected static void Part(Node3D parent, Fur fur, params CreatureMesh.Ring[] rings) =>
        fur.Wear(parent, CreatureMesh.Tube(rings));

    /// <summary>A rounded part with its start left open, where it joins the rest of the creature's surface.</summary>
    protected static void Hidden(Node3D parent, Fur fur, params CreatureMesh.Ring[] rings) =>
        fur.Wear(parent, CreatureMesh.Tube(rings, roundStart: false));

    protected static MeshInstance3D Solid(Node3D parent, Mesh mesh, Material material, Vector3 at, Vector3? scale = null, Vector3? rotation = null)
    {
        var part = new MeshInstance3D { Mesh = mesh, MaterialOverride = material, Position = at, Scale = scale ?? Vector3.One, Rotation = rotation ?? Vector3.Zero };
        parent.AddChild(part);
        return part;
    }

    /// <summary>
    /// A glow of zero or less leaves emission off. Otherwise the part glows in its own colour.
    /// </summary>
    protected static StandardMaterial3D Plain(Color colour, float roughness = 0.6f, float glow = 0)
    {
        var material = new StandardMaterial3D { AlbedoColor = colour, Roughness = roughness };
        if (glow > 0)
        {
            material.EmissionEnabled = true;
            material.Emission = colour;
            material.EmissionEnergyMultiplier = glow;
        }
        return material;
    }

    /// <summary>A colour from its hex, or from the fallback hex when none is given.</summary>
    protected static Color Colour(string hex, string fallback) => new(hex.Length > 0 ? hex : fallback);

    /// <summary>
    /// The step is clamped to 1, so a long frame lands on the target instead of overshooting it. At
    /// rate 6 and a 1/60 s frame, it moves a tenth of the way; a 0.5 s frame jumps straight to the
    /// target.
    /// </summary>
    protected static float Ease(float from, float to, double delta, float rate = 6) => Mathf.Lerp(from, to, (float)Math.Min(1, delta * rate));
}
