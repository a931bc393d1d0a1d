using System.Collections.Generic;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client;

/// <summary>
/// A destroyed module spawns a tumbling chunk of its own visual that drifts, spins and shrinks away
/// over its lifetime. Capped at 24 pieces (oldest pops off); chunks carry no colliders, so cleanup here is
/// purely local. Breach decals also land here to fade back down — see <see cref="TrackBreach"/>.
/// </summary>
public partial class DebrisField : Node3D
{
    private static DebrisField _instance;
    private readonly List<Piece> _pieces = [];
    private readonly List<Decal> _breaches = [];

    private sealed record Piece(Node3D Node, Vector3 Vel, Vector3 Spin, double Born);

    /// <summary>Number of live debris pieces.</summary>
    public static int Count => _instance is { } d && GodotObject.IsInstanceValid(d) ? d._pieces.Count : 0;

    private static DebrisField Get(Node parent)
    {
        // The field is rebuilt when the old one was freed or has left the tree; a node outside the
        // tree gets no _Process, so pieces attached to it would freeze.
        if (_instance == null || !GodotObject.IsInstanceValid(_instance) || !_instance.IsInsideTree())
        {
            _instance = new DebrisField { Name = "DebrisField" };
            parent.AddChild(_instance);
        }
        return _instance;
    }

    /// <param name="vel">World-space linear velocity (ship velocity + outward burst).</param>
    /// <param name="spin">World-space angular velocity, rad/s about its axis.</param>
    public static void Spawn(Node parent, ModuleDefinition def, Transform3D world, Vector3 vel, Vector3 spin)
    {
        DebrisField d = Get(parent);
        // When the cap is hit, the oldest piece is freed before the new one is added, so the list
        // never holds more than 24.
        if (d._pieces.Count >= 24)
        {
            d._pieces[0].Node.QueueFree();                       // hard cap — oldest piece makes way
            d._pieces.RemoveAt(0);
        }
        Node3D piece = new() { Name = "Debris_" + def.Id };
        // The destroyed module's own visual, with every collider stripped down to plain geometry —
        // colliders may sit at any depth, so this walks the whole instance, not just root.
        var visual = GameAssets.ModuleVisual(def.Id, ShipGeometry.Extents(def), def.Category.ToString());
        StripBodies(visual);
        piece.AddChild(visual);
        d.AddChild(piece);
        piece.GlobalTransform = world;
        d._pieces.Add(new Piece(piece, vel, spin, (double)Time.GetTicksMsec() / 1000.0));
        // Processing turns itself off once both lists are empty, so every add must switch it back
        // on.
        d.SetProcess(true);
    }

    /// <summary>
    /// Tracks a breach decal so its emission fades back down to the 0.25 default over 25 s. Only active
    /// while a raid session is running. The decal's spawn time rides node metadata (&quot;born_ms&quot;),
    /// written by the caller.
    /// </summary>
    public static void TrackBreach(Decal d)
    {
        if (RaidSession.Current is not { } raid)
            return;
        DebrisField df = Get(raid);
        // The field is taken under the raid node and may be created there if none is live.
        df._breaches.Add(d);
        df.SetProcess(true);
    }

    // Chunks must never collide. Recursive: colliders can be child nodes at any depth, not just the root.
    private static void StripBodies(Node n)
    {
        foreach (Node c in n.GetChildren())
        {
            if (c is CollisionObject3D)                       // body + ray area, any depth
            {
                n.RemoveChild(c);
                c.QueueFree();
            }
            else
                StripBodies(c);
        }
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        double nowSecs = (double)Time.GetTicksMsec() / 1000.0;
        for (int i = _pieces.Count - 1; i >= 0; i--)
        {
            Piece p = _pieces[i];
            float age = (float)(nowSecs - p.Born);
            // Pieces live 14 s. A node freed elsewhere is also dropped so its stale entry cannot
            // be touched.
            if (age > 14f || !GodotObject.IsInstanceValid(p.Node))
            {
                if (GodotObject.IsInstanceValid(p.Node)) p.Node.QueueFree();
                _pieces.RemoveAt(i);
                continue;
            }
            Transform3D t = p.Node.GlobalTransform;
            t.Origin += p.Vel * dt;
            // A near-zero spin is skipped because normalizing a zero vector gives no usable axis.
            if (p.Spin.LengthSquared() > 1e-6f)
                t.Basis = new Basis(p.Spin.Normalized(), p.Spin.Length() * dt) * t.Basis;
            // Re-orthonormalize each frame, then shrink the piece over its last 1.5 s.
            float k = Mathf.Clamp((14f - age) / 1.5f, 0.01f, 1f);
            // Orthonormalizing first removes last frame's scale, so k is applied fresh and the
            // shrink does not compound. For example, at age 13.25 s, k = 0.75 / 1.5 = 0.5. Before
            // 12.5 s k clamps to 1, and the 0.01 floor keeps the basis from collapsing to zero.
            t.Basis = t.Basis.Orthonormalized().Scaled(Vector3.One * k);
            p.Node.GlobalTransform = t;
        }
        // Breach decals: emission starts near 3 and falls linearly back to the 0.25 default over 25 s,
        // with a slight flicker so it doesn't look frozen.
        for (int i = _breaches.Count - 1; i >= 0; i--)
        {
            Decal d = _breaches[i];
            // A breach freed elsewhere is dropped here instead of needing every caller to know this tracker exists.
            if (!GodotObject.IsInstanceValid(d))
            {
                _breaches.RemoveAt(i);
                continue;
            }
            // A decal without "born_ms" reads as born at 0, so its age is the whole uptime and it
            // drops straight to 0.25 once uptime passes 25 s.
            float age = ((long)Time.GetTicksMsec() - (long)d.GetMeta("born_ms", 0L)) / 1000f;  // ms → s
            float t = Mathf.Clamp(1f - age / 25f, 0f, 1f);
            // At age 0, t = 1 and energy falls between 2.59 and 3.0. At 12.5 s, t = 0.5 and energy
            // falls between 1.42 and 1.63.
            d.EmissionEnergy = 0.25f + 2.75f * t * (0.85f + 0.15f * Mathf.Sin(age * 9f));
            if (t <= 0f)
            {
                d.EmissionEnergy = 0.25f;
                _breaches.RemoveAt(i);
            }
        }
        if (_pieces.Count == 0 && _breaches.Count == 0) SetProcess(false);
    }
}
