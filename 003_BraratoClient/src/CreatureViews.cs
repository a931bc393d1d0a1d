using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Players;
using Brarato.Core.World;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

// Wildlife on the client:
//
//   • a kind with a rigged body (CreatureBody.For) uses it, animated by its speed:
//     walking, running, striking and watching are the rig's to show.
//   • any other kind gets a MESH built from its look: body segments or smooth flanks,
//     a humanoid yoke with swinging limbs, shell, stripes, crest, neck, head, horns,
//     pouch, tail and legs. It is tinted, not textured, and its legs swing as it moves.
//
// Either way a creature is interpolated between the snapshots you are sent of it, so it
// glides instead of stepping, and a creature that takes a hit flinches and turns red.
public partial class CreatureViews : Node3D
{
    private readonly Dictionary<int, View> _views = new();
    private GameClient _client;
    private double _clock;

    public void Initialize(GameClient client) => _client = client;

    // The dead animal. While the hit that killed it was a moment ago (DiedWithinSeconds)
    // and the camera is near where it fell (DiedWithinM), its rig plays its death and the
    // body lies there for LiesSeconds before going, rather than blinking out.
    private const double DiedWithinSeconds = 4;
    private const float DiedWithinM = 60f;
    private const double LiesSeconds = 15;
    private readonly List<(View View, double GoneAt)> _dying = new();

    // Presentation for scenes and tools: a creature set up and showcased without a
    // snapshot feeding it. `speed` drives the rig exactly as the server's motion does;
    // `watching` is how a scene shows an animal noticing something. The node is
    // animated, not simulated: nothing on the server heard any of this. `move` is the
    // animal's own scripted move, handed to its rig.
    private readonly List<(View View, float Speed, bool Watching)> _showcases = new();

    public Node3D Showcase(CreatureKind kind, Vector3 at, float yaw, float speed,
                           bool watching = false, string move = null)
    {
        var view = Build(kind);
        if (view.Model is { } model)
            model.Showing = move;
        view.Root.Position = at;
        view.Root.Rotation = new Vector3(0, yaw, 0);
        AddChild(view.Root);
        // Showcases stay in the list and are animated every frame. They never strike.
        _showcases.Add((view, speed, watching));
        return view.Root;
    }

    // A PATROL: forwards at `speed`, turning about every `legSeconds`, forever. The
    // first turn comes after half a leg, so the node paces back and forth around the
    // place it started from.
    public void Pace(Node3D root, float speed, double legSeconds) => _pacers.Add(new Pacer(root, speed, legSeconds) { TurnAt = _clock + legSeconds / 2 });
    private readonly List<Pacer> _pacers = new();

    public override void _Process(double delta)
    {
        _clock += delta;
        // Sample six ticks behind the estimated server tick, so the creature is placed between
        // snapshots already received and glides instead of stepping.
        var at_sim = _client.EstimatedServerTick - 6d;

        // Day and night reach the bodies: CreatureBody.Dark is the night's share, read
        // from the world clock (every client reads the same phase).
        CreatureBody.Dark = 1f - (float)WorldClock.Daylight(
            WorldClock.Phase(_client.WorldSeconds, _client.DaySeconds));

        // where the viewer is: the active camera, whichever it is
        Vector3? viewer = GetViewport()?.GetCamera3D()?.GlobalPosition;

        // creatures that left the world's visible set
        foreach (var id in _views.Keys.Where(id => !_client.Creatures.ContainsKey(id)).ToList())
        {
            var view = _views[id];
            // The keys were copied with ToList, so removing here does not disturb the loop.
            _views.Remove(id);
            // A creature that was never hurt has HurtAt at negative infinity, so it never counts
            // as died. The same is true when no camera is active.
            bool died = _clock - view.HurtAt < DiedWithinSeconds && viewer is { } at
                        && at.DistanceTo(view.Root.GlobalPosition) < DiedWithinM;
            // Only a rigged view can lie dead, and only if its Die accepts. Every other view is
            // freed at once.
            if (died && view.Model is { } model && model.Die())
            {
                // Hide the flush so the body does not lie there red.
                view.Hurt.Visible = false;
                _dying.Add((view, _clock + LiesSeconds));
            }
            else
                view.Root.QueueFree();
        }

        // the dead lie where they fell, then go
        for (int i = _dying.Count - 1; i >= 0; i--)
        {
            var (view, goneAt) = _dying[i];
            if (_clock >= goneAt)
            {
                view.Root.QueueFree();
                _dying.RemoveAt(i);
            }
            else
                view.Model.Animate(delta, 0f, false, false);  // the body rests
        }

        foreach (var (id, creature) in _client.Creatures)
        {
            // Skip creatures whose kind index is past the known kinds, or that have no position
            // yet. Nothing is built for them until both hold.
            if (!creature.Motion.HasPosition || creature.Kind >= _client.CreatureKinds.Kinds.Count)
                continue;

            if (!_views.TryGetValue(id, out var view))
            {
                view = Build(_client.CreatureKinds.Kinds[creature.Kind]);
                AddChild(view.Root);
                _views[id] = view;
            }

            var (pos, yaw, _) = creature.Motion.SampleAt(at_sim);
            var target = new Vector3(pos.X, pos.Y, pos.Z);
            // Speed comes from how far the node moves this frame, so it must be measured before
            // the position is overwritten below. For example, 0.05 m in 0.016 s gives about 3.1
            // m/s. The 0.001 floor keeps a zero delta from dividing by zero.
            double moved = (target - view.Root.Position).Length() / Math.Max(delta, 0.001);
            view.Root.Position = target;
            view.Root.Rotation = new Vector3(0, yaw, 0);

            bool striking = creature.Flags.HasFlag(CreatureFlags.Striking);
            Move(view, delta, moved, striking,
                creature.Flags.HasFlag(CreatureFlags.Watching));

            // hit or about to be (presentation, not simulation)
            bool hurt = creature.Flags.HasFlag(CreatureFlags.Hurt);
            if (hurt)
            {
                // Flinch only on the frame the flag appears, while the flush is still hidden. A
                // held flag does not flinch again.
                if (!view.Hurt.Visible)
                    view.Model?.Flinch();
                // This is refreshed every hurt frame, so DiedWithinSeconds counts from the last
                // frame the creature was hurt.
                view.HurtAt = _clock;
            }
            view.Hurt.Visible = hurt;

            // a submerged creature sinks down to 70% of its height, easing in and out
            float depth = creature.Flags.HasFlag(CreatureFlags.Submerged) ? 0.7f : 1f;
            // Y moves 2 per second toward its target, so sinking from 1 to 0.7 takes 0.15 s. X and
            // Z stay at 1. The flush, a child of Root, sinks with it.
            view.Root.Scale = new Vector3(1f, Mathf.MoveToward(view.Root.Scale.Y, depth, (float)delta * 2f), 1f);
        }

        // The patrol PROCEEDS: forwards for a leg, about, back — ping-pong both ways.
        // `-Z` is the nose, shared by every rig.
        foreach (var pacer in _pacers)
        {
            // Freed nodes stay in the list and are skipped here.
            if (!GodotObject.IsInstanceValid(pacer.Root))
                continue;
            if (_clock >= pacer.TurnAt)
            {
                pacer.Root.RotateY(Mathf.Pi);
                // The turn is added to the schedule, not to the current clock, so frame timing
                // does not drift the turns. At most one turn happens per frame.
                pacer.TurnAt += pacer.LegSeconds;
            }
            // After RotateY(Pi) the nose points the other way, so the same line walks it back.
            pacer.Root.Position += -pacer.Root.Basis.Z * pacer.Speed * (float)delta;
        }

        // coded showcases — the in-scene demonstrations, animated by the speed given them
        foreach (var (view, speed, watching) in _showcases)
            Move(view, delta, speed, false, watching);
    }

    private static void Move(View view, double delta, double speed, bool striking, bool watching)
    {
        if (view.Model is { } model)
            model.Animate(delta, (float)speed, striking, watching);
        else
        {
            // no rig — the tinted mesh: its legs swing with its speed and its body
            // lunges forwards on a strike.
            view.Stride += delta * Math.Min(speed, 8.0) * 3.2;
            for (int i = 0; i < view.Legs.Count; i++)
            {
                // Neighbouring legs swing in opposite phase, and each pair lags the one before by
                // 0.7 rad. Humanoid arms and legs alternate in the list, so an arm swings against
                // its leg.
                double phase = view.Stride + (i % 2 == 0 ? 0 : Math.PI) + (i / 2) * 0.7;
                // At speed 0 the legs hang still. The swing grows with speed until it reaches its
                // full 0.6 rad at speed 2.4.
                view.Legs[i].Rotation = new Vector3((float)(Math.Sin(phase) * Math.Min(0.6, speed * 0.25)), 0, 0);
            }
            // A strike eases the body 0.25 m forward along -Z, and releasing it eases the body
            // back. The legs are not under Body, so they stay put.
            view.Body.Position = view.Body.Position.Lerp(new Vector3(0, 0, striking ? -0.25f : 0), (float)Math.Min(1, delta * 12));
        }
    }

    // ---- building -----------------------------------------------------

    private View Build(CreatureKind kind)
    {
        var look = kind.Look;
        float width = (float)kind.WidthM, height = (float)kind.HeightM, length = (float)kind.LengthM;

        // A kind with a rigged body uses it, with its weapon in the rig's hands.
        if (CreatureBody.For(kind) is { } rigged)
        {
            rigged.Root.Name = kind.Key;
            if (kind.Weapon is { } held && ItemModels.Build(_client, held) is { } blade)
                rigged.Hold(blade);

            // A rigged view has no swinging legs of its own, because the rig animates itself.
            return new View(rigged.Root, rigged.Body, new(), Flush(rigged.Root, width, height, length), rigged);
        }

        var root = new Node3D { Name = kind.Key };
        var body = new Node3D { Name = "Body" };
        root.AddChild(body);
        var legs = new List<Node3D>();

        var skin = Material(look.Body);
        // An empty accent falls back to the body colour.
        var accent = Material(look.Accent.Length > 0 ? look.Accent : look.Body);
        var glow = look.Glow.Length > 0 ? Material(look.Glow, glowing: true) : null;

        if (look.Humanoid)
        {
            float legHeight = height * 0.48f;
            Add(body, new CapsuleMesh { Radius = width * 0.28f, Height = height * 0.42f }, skin, new Vector3(0, legHeight + height * 0.2f, 0));
            Add(body, new SphereMesh { Radius = width * 0.22f, Height = width * 0.5f }, skin, new Vector3(0, height * 0.9f, -0.03f));

            foreach (int lr in new[] { -1, 1 })
            {
                var arm = new Node3D { Position = new Vector3(lr * width * 0.42f, height * 0.78f, 0) };
                Add(arm, new CylinderMesh { TopRadius = 0.04f, BottomRadius = 0.035f, Height = height * 0.5f }, skin, new Vector3(0, -height * 0.25f, 0));
                if (glow != null)
                    Add(arm, new BoxMesh { Size = new Vector3(0.015f, height * 0.4f, 0.015f) }, glow, new Vector3(0, -height * 0.25f, -0.04f));
                body.AddChild(arm);
                // Arms join the swinging list, but they hang from Body, so they also lunge.
                legs.Add(arm);

                var leg = new Node3D { Position = new Vector3(lr * width * 0.18f, legHeight, 0) };
                Add(leg, new CylinderMesh { TopRadius = 0.06f, BottomRadius = 0.045f, Height = legHeight }, skin, new Vector3(0, -legHeight / 2, 0));
                root.AddChild(leg);              // legs belong to the root, not the lunging body
                legs.Add(leg);
            }

            if (glow != null)
            {
                Add(body, new BoxMesh { Size = new Vector3(0.02f, height * 0.35f, 0.02f) }, glow, new Vector3(0, legHeight + height * 0.22f, -width * 0.28f));
                Add(body, new TorusMesh { InnerRadius = width * 0.2f, OuterRadius = width * 0.23f }, glow, new Vector3(0, height * 0.9f, -0.03f));
            }

            // the weapon the kind carries, held at the right arm
            if (kind.Weapon is { } held && ItemModels.Build(_client, held) is { } blade)
            {
                blade.Position = new Vector3(width * 0.42f, height * 0.3f, -0.1f);
                blade.Rotation = new Vector3(-0.6f, 0, 0);
                body.AddChild(blade);
            }
        }
        else
        {
            // the trunk, on its legs
            float legHeight = height * (look.Stilts ? 0.62f : look.Legs >= 6 ? 0.3f : 0.38f);
            // A long neck (over 0.5) shortens the trunk to leave height for the neck and head.
            float trunkHeight = (height - legHeight) * (look.Neck > 0.5 ? 0.55f : 0.85f);
            float bodyCentre = legHeight + trunkHeight / 2;

            if (look.Segments)
            {
                for (int s = 0; s < 4; s++)
                {
                    // The four segment centres sit at -3/8, -1/8, 1/8 and 3/8 of the length.
                    float z = -length / 2 + length * (s + 0.5f) / 4;
                    Add(body, new SphereMesh { Radius = width * 0.45f, Height = trunkHeight },
                        s % 2 == 0 ? skin : accent, new Vector3(0, bodyCentre, z));
                    if (glow != null)
                    {
                        Add(body, new SphereMesh { Radius = 0.05f, Height = 0.1f }, glow, new Vector3(width * 0.45f, bodyCentre, z + length / 8));
                        Add(body, new SphereMesh { Radius = 0.05f, Height = 0.1f }, glow, new Vector3(-width * 0.45f, bodyCentre, z + length / 8));
                    }
                }
            }
            else
            {
                // smooth flanks
                var belly = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.5f, Height = 1f }, Position = new Vector3(0, bodyCentre, 0), MaterialOverride = skin };
                // The unit sphere has radius 0.5, so scaling makes the belly width × trunkHeight ×
                // 0.85 length.
                belly.Scale = new Vector3(width, trunkHeight, length * 0.85f);
                body.AddChild(belly);
            }

            // the shell — a hemisphere over the back
            if (look.Shell)
            {
                var shell = new MeshInstance3D
                {
                    Mesh = new SphereMesh { Radius = 0.5f, Height = 0.5f, IsHemisphere = true },
                    MaterialOverride = glow ?? accent,
                    Position = new Vector3(0, bodyCentre + trunkHeight * 0.2f, 0),
                };
                shell.Scale = new Vector3(width * 1.15f, trunkHeight * 1.6f, length * 0.95f);
                body.AddChild(shell);
            }

            // stripes — bands wrapped clear round
            if (look.Stripes)
                for (int s = 0; s < 5; s++)
                    Add(body, new BoxMesh { Size = new Vector3(width * 1.02f, trunkHeight * 0.9f, length * 0.05f) },
                        accent, new Vector3(0, bodyCentre, -length * 0.35f + s * length * 0.17f));

            // the crest — the humps running along the back
            if (look.Crest)
                for (int s = 0; s < 4; s++)
                    Add(body, new BoxMesh { Size = new Vector3(0.04f, trunkHeight * 0.35f, length * 0.12f) },
                        accent, new Vector3(0, bodyCentre + trunkHeight * 0.55f, -length * 0.25f + s * length * 0.15f));

            // the neck, on the front
            float neck = (float)look.Neck * height * 0.45f;
            var throat = new Vector3(0, bodyCentre + neck * 0.8f, -length / 2 - neck * 0.45f);
            // A short neck gets no column, but the head still sits at the throat.
            if (neck > 0.05f)
            {
                var column = new MeshInstance3D
                {
                    Mesh = new CylinderMesh { TopRadius = width * 0.12f, BottomRadius = width * 0.2f, Height = neck },
                    MaterialOverride = skin,
                    Position = (new Vector3(0, bodyCentre, -length * 0.38f) + throat) / 2,
                    Rotation = new Vector3(-0.5f, 0, 0)
                };
                body.AddChild(column);
            }

            // head
            float headSize = Math.Max(0.12f, width * 0.32f);
            var head = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(headSize, headSize * 0.8f, headSize * 1.4f) }, MaterialOverride = look.Horns ? accent : skin, Position = throat };
            body.AddChild(head);
            // Segmented bodies already carry glow spots, so only the others get glowing eyes.
            if (glow != null && !look.Segments)
            {
                Add(body, new SphereMesh { Radius = headSize * 0.16f, Height = headSize * 0.32f }, glow, throat + new Vector3(headSize * 0.32f, headSize * 0.12f, -headSize * 0.5f));
                Add(body, new SphereMesh { Radius = headSize * 0.16f, Height = headSize * 0.32f }, glow, throat + new Vector3(-headSize * 0.32f, headSize * 0.12f, -headSize * 0.5f));
            }

            // horns
            if (look.Horns)
                foreach (int side in new[] { -1, 1 })
                {
                    var horn = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0f, BottomRadius = headSize * 0.15f, Height = headSize * 1.2f }, MaterialOverride = accent };
                    horn.Position = throat + new Vector3(side * headSize * 0.4f, headSize * 0.6f, headSize * 0.1f);
                    horn.Rotation = new Vector3(0.5f, 0, side * 0.5f);
                    body.AddChild(horn);
                }

            // the throat pouch
            if (look.Sac)
                Add(body, new SphereMesh { Radius = headSize * 0.7f, Height = headSize * 1.4f }, accent, throat + new Vector3(0, -headSize * 0.7f, headSize * 0.2f));

            // tail
            if (look.Tail > 0)
            {
                float tailLength = (float)look.Tail * length * 0.6f;
                var tail = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0.02f, BottomRadius = width * 0.12f, Height = tailLength }, MaterialOverride = skin };
                tail.Position = new Vector3(0, bodyCentre, length / 2 + tailLength * 0.4f);
                tail.Rotation = new Vector3(1.2f, 0, 0);
                body.AddChild(tail);
            }

            // legs — in pairs along the body, swinging from under it (or stilts)
            int pairs = Math.Max(1, look.Legs / 2);
            for (int i = 0; i < pairs; i++)
            {
                // Pairs spread evenly from -0.35 to +0.35 of the length. A single pair sits at the
                // centre.
                float along = pairs == 1 ? 0 : -length * 0.35f + length * 0.7f * i / (pairs - 1);
                foreach (int side in new[] { -1, 1 })
                {
                    var leg = new Node3D { Position = new Vector3(side * width * 0.42f, legHeight, along) };
                    Add(leg, new CylinderMesh { TopRadius = Math.Max(0.03f, width * 0.08f), BottomRadius = Math.Max(0.02f, width * 0.05f), Height = legHeight }, look.Segments ? accent : skin, new Vector3(0, -legHeight / 2, 0));
                    root.AddChild(leg);                  // sibling of the body: it lunges, the legs stay put
                    legs.Add(leg);
                }
            }
        }

        return new View(root, body, legs, Flush(root, width, height, length));
    }

    // The red flush over a hurt creature, hidden until it is hit.
    private static MeshInstance3D Flush(Node3D root, float width, float height, float length)
    {
        var hurt = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.5f, Height = 1f },
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Color(1, 0.1f, 0.1f, 0.35f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
            },
            Position = new Vector3(0, height / 2, 0),
            Scale = new Vector3(width * 1.3f, height * 1.1f, Math.Max(width, length) * 1.1f),
            Visible = false
        };
        root.AddChild(hurt);
        return hurt;
    }

    // A mesh part with its material, at a position under its parent.
    private static void Add(Node3D parent, Mesh mesh, Material material, Vector3 position)
        => parent.AddChild(new MeshInstance3D { Mesh = mesh, MaterialOverride = material, Position = position });

    private readonly Dictionary<string, StandardMaterial3D> _materials = new();

    // One material per colour (a `*` in the key marks the glowing one), cached so a
    // colour is one surface, not a build's worth.
    private StandardMaterial3D Material(string colour, bool glowing = false)
    {
        // The `*` keeps a glowing material from sharing the plain one of the same colour.
        string key = colour + (glowing ? "*" : "");
        if (!_materials.TryGetValue(key, out var material))
        {
            var color = new Color(colour);
            material = new StandardMaterial3D { AlbedoColor = color, Roughness = 0.7f };
            if (glowing)
            {
                material.EmissionEnabled = true;
                material.Emission = color;
                material.EmissionEnergyMultiplier = 2.5f;
            }
            _materials[key] = material;
        }
        return material;
    }

    // A node made to pace back and forth, and when it next turns about.
    private sealed record Pacer(Node3D Root, float Speed, double LegSeconds)
    {
        public double TurnAt { get; set; }
    }

    // A creature's nodes: its root, body, swinging legs, hurt flush and rig, if any.
    private sealed class View(Node3D root, Node3D body, List<Node3D> legs, MeshInstance3D hurt, CreatureBody model = null)
    {
        public CreatureBody Model { get; } = model;
        public Node3D Root { get; } = root;
        public Node3D Body { get; } = body;
        public List<Node3D> Legs { get; } = legs;
        public MeshInstance3D Hurt { get; } = hurt;
        public double Stride { get; set; }
        /// <summary>
        /// Starting at negative infinity keeps a never-hurt creature out of the died test.
        /// </summary>
        public double HurtAt { get; set; } = double.NegativeInfinity;
    }
}
