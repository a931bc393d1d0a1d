/*
 * Draws the client-side systems visuals for a raid and turns the systems keys into server actions.
 * Each frame, _Process reads drone, beam, bay and rock state from the systems client. It moves
 * each drone node toward a position extrapolated from its velocity, rebuilds one shared
 * ImmediateMesh with beams and then bay door outlines, and recomputes carrier centres of mass. It
 * also creates rock marks and shatter effects. AfterPlace pins carried ships and other crew's EVA
 * bodies onto their carrier's transform for the frame. _UnhandledInput sends commands through
 * C.SendAction, gated by crew station and view mode, while static EVA helpers keep blend state in
 * static fields that every instance shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Game.Client;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Asteroid = Brarato.Game.Sim.Asteroid;
using Godot;

namespace Brarato.Game.Client.Raid.Systems;

/// <summary>
/// Systems presentation: drone swarms, hangar bay door boxes, drone and mining beams,
/// rock marks and shatter bursts, shield gate ripples, carrier frames for carried ships
/// and EVA crew, and the systems input keys.
/// </summary>
public partial class SystemsView : Node3D
{
    /// <summary>
    /// Marked required, so it must be set in the object initializer. C and S are read through it
    /// from _Ready onward.
    /// </summary>
    public required RaidSession Session;

    /// <summary>
    /// Scene nodes keyed by drone id, mirroring S.Drones. _Process adds a node when a new id
    /// appears and frees the node once the id is gone.
    /// </summary>
    private readonly Dictionary<int, Node3D> _drones = [];
    /// <summary>
    /// One mesh is rebuilt every frame. DrawBeams clears it and adds a lines surface, then
    /// DrawBayDoors appends one surface per bay, so the doors must be drawn after the beams or the
    /// clear would erase them.
    /// </summary>
    private ImmediateMesh _beams = null!;
    private MeshInstance3D _beamNode = null!;
    /// <summary>
    /// Torus marks keyed by asteroid id. Each is created once, and its material is replaced on
    /// every pass.
    /// </summary>
    private readonly Dictionary<int, MeshInstance3D> _rockMarks = [];
    /// <summary>
    /// Ids whose shatter burst has already played. HashSet.Add returns false for an id already
    /// present, so each rock bursts once even if it stays listed in S.Shattered.
    /// </summary>
    private readonly HashSet<int> _shatterShown = [];
    private SystemsHud _hud = null!;

    private RaidClient C => Session.C;
    private SystemsClient S => Session.C.Sys;

    /// <summary>
    /// Each tuple pairs an InputMap action name with a physical key and a label. EnsureActions
    /// registers these names, and _UnhandledInput and DroneKey match on the same strings, so a
    /// renamed action must be renamed in both places.
    /// </summary>
    public static readonly (string Action, Key Key, string Label)[] Keys =
    [
        ("drone_launch", Key.N, "Launch drones"),
        ("drone_attack", Key.Key1, "Drones: attack locked target"),
        ("drone_defend", Key.Key2, "Drones: defend ship"),
        ("drone_salvage", Key.Key3, "Drones: salvage nearest wreck"),
        ("drone_repair", Key.Key4, "Drones: repair own ship"),
        ("drone_scout", Key.Key5, "Drones: scout ahead"),
        ("drone_recall", Key.Key6, "Drones: recall"),
        ("mine", Key.K, "Mining laser on/off (rock in front)"),
        ("tow", Key.H, "Tow link: locked or nearest disabled ship (again: release)"),
        ("emergency_repair", Key.U, "Emergency repair (own or nearby friendly disabled ship)"),
        ("emergency_jump", Key.P, "Emergency jump (anywhere, jump drive, double fuel)"),
        ("jammer", Key.O, "EWAR jammer on/off"),
        ("hangar_doors", Key.Comma, "Carrier: hangar shield gates on/off (ships always pass)"),
        ("dock_launch", Key.Period, "Dock in the nearest friendly carrier / launch from the bay"),
        ("cross_bay", Key.Slash, "Walk between a docked ship and the carrier hangar"),
    ];

    /// <summary>
    /// Safe to call repeatedly: existing actions are skipped, so bindings registered earlier are
    /// kept rather than duplicated.
    /// </summary>
    public static void EnsureActions()
    {
        foreach ((string action, Key key, _) in Keys)
        {
            if (InputMap.HasAction(action))
            {
                continue;
            }
            InputMap.AddAction(action);
            // PhysicalKeycode binds by key position, so the same physical keys work on any
            // keyboard layout.
            InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = key });
        }
    }

    public override void _Ready()
    {
        EnsureActions();

        // Only hits of kind 5 are handled here. Their slot argument is passed to ShieldRipple,
        // which uses it as the ship id for the ShipNodes lookup.
        C.Hit += (ship, slot, hp, point, kind) =>
        {
            if (kind == 5)
            {
                ShieldRipple(slot, point);
            }
        };

        _beams = new ImmediateMesh();
        // Beam lines take their colour from vertex colours. Alpha with additive blending makes
        // overlapping lines brighter, and the depth test stays on, so geometry in front hides the
        // beams.
        StandardMaterial3D beamMat = new()
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            NoDepthTest = false,
        };
        _beamNode = new MeshInstance3D { Mesh = _beams, MaterialOverride = beamMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Name = "SystemsBeams" };
        AddChild(_beamNode);

        // The HUD is parented to the app's UI root rather than to this node, so it is not freed
        // with this view; _ExitTree frees it explicitly.
        _hud = new SystemsHud { View = this, Name = "SystemsHud", MouseFilter = Control.MouseFilterEnum.Ignore };
        ClientApp.Instance.UiRoot.AddChild(_hud);
        _hud.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
    }

    public override void _ExitTree()
    {
        // The HUD may already have been freed along with the UI root, so it is queued for freeing
        // only if it is still valid.
        if (GodotObject.IsInstanceValid(_hud))
        {
            _hud.QueueFree();
        }
    }

    public override void _Process(double delta)
    {
        // Lead is how far the client clock runs ahead of the systems snapshot, clamped to 0–0.35
        // s. For example, 10.5 vs 10.2 gives 0.3, a 0.5 gap is capped at 0.35, and a negative gap
        // becomes 0. Drone positions and beam ends are extrapolated by velocity × lead.
        float lead = Mathf.Clamp(C.ServerTime - S.ServerTime, 0f, 0.35f);
        // A smoothing factor that does not depend on frame rate. At 60 fps it is 1−e^(−0.2) ≈ 0.18
        // per frame, and at 30 fps ≈ 0.33, so convergence per second stays the same.
        float alpha = 1f - Mathf.Exp(-12f * (float)delta);

        // ---- drones ----------------------------------------------------------------------
        foreach (ClientDrone d in S.Drones.Values)
        {
            if (!_drones.TryGetValue(d.Id, out Node3D? node))
            {
                node = MakeDrone(d);
                AddChild(node);
                _drones[d.Id] = node;
                // A new drone snaps to its reported position instead of lerping in from the
                // origin.
                node.GlobalPosition = d.Pos;
            }
            Vector3 target = d.Pos + d.Vel * lead;
            node.GlobalPosition = node.GlobalPosition.Lerp(target, alpha);
            // A facing vector shorter than about 0.71 is treated as no facing, and the drone keeps
            // its last orientation.
            if (d.Facing.LengthSquared() > 0.5f)
            {
                // When the facing is nearly vertical (|y| > 0.98), Forward is used as the up
                // vector, because an up vector parallel to the look direction leaves the basis
                // undefined.
                Basis want = Basis.LookingAt(d.Facing.Normalized(), Mathf.Abs(d.Facing.Normalized().Y) > 0.98f ? Vector3.Forward : Vector3.Up);
                // Slerp needs a pure rotation, so the current basis is orthonormalized first to
                // remove drift built up by repeated blending.
                node.Basis = node.Basis.Orthonormalized().Slerp(want, alpha);
            }
        }
        // The removed ids are copied with ToList first, because removing dictionary entries while
        // enumerating its Keys would throw.
        foreach (int id in _drones.Keys.Where(id => !S.Drones.ContainsKey(id)).ToList())
        {
            _drones[id].QueueFree();
            _ = _drones.Remove(id);
        }

        // ---- drone and mining beams ------------------------------------------------------
        DrawBeams(lead);

        // ---- hangar bay doors ------------------------------------------------------------
        DrawBayDoors();

        // ---- carrier COM re-derivation from bay contents ---------------------------------
        foreach (ClientShip c in C.Ships.Values)
        {
            // Only ships with at least one hangar bay get their Com recomputed from FlightStats.
            // The stats are computed with the current ship dictionary, and CarrierComPos reads
            // this value later.
            if (c.Stats.HangarBays.Count > 0)
            {
                c.Com = ShipGeometry.V(S.FlightStats(c, C.Ships).CenterOfMass);
            }
        }

        // ---- mining: shatter bursts, rock marks ------------------------------------------
        UpdateRockMarks();
    }

    /// <summary>
    /// The index is clamped, so type −2 uses entry 0 and type 9 uses entry 3 instead of throwing.
    /// </summary>
    public static Color TypeColor(int type) => TypeColors[Math.Clamp(type, 0, TypeColors.Length - 1)];

    private static readonly Color[] TypeColors =
    [
        new Color("ff8a3d"),
        new Color("f0d23e"),
        new Color("57d18a"),
        new Color("5fd0ff"),
    ];

    public static string TypeName(int type)
    {
        IReadOnlyList<DroneDefinition> types = GameData.Content.Drones.Drones;
        // A negative or too-large type falls back to the generic name "Drone".
        return type < 0 || type >= types.Count ? "Drone" : types[type].Name;
    }

    private static Node3D MakeDrone(ClientDrone d)
    {
        Node3D root = new() { Name = $"Drone{d.Id}" };
        IReadOnlyList<DroneDefinition> types = GameData.Content.Drones.Drones;
        // A type at or beyond the definition count uses the id "drone" for the model path.
        string typeId = d.Type < types.Count ? types[d.Type].Id : "drone";
        string path = $"res://assets/drones/{typeId}.glb";
        // If the drone's model scene exists and loads, it is the drone's only child. Otherwise a
        // placeholder is built below from a rotated prism hull, a strip in the type colour and a
        // small glowing sphere at +Z.
        if (ResourceLoader.Exists(path))
        {
            PackedScene? scene = ResourceLoader.Load<PackedScene>(path);
            if (scene is not null)
            {
                root.AddChild(scene.Instantiate<Node3D>());
                return root;
            }
        }
        Color col = TypeColor(d.Type);
        root.AddChild(new MeshInstance3D
        {
            Mesh = new PrismMesh { Size = new Vector3(2.1f, 0.75f, 3.0f) },
            MaterialOverride = GameAssets.Material(new Color(0.45f, 0.48f, 0.52f)),
            RotationDegrees = new Vector3(-90f, 0f, 0f),
        });
        root.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(1.0f, 0.08f, 0.15f) },
            MaterialOverride = GameAssets.Material(col, 0.2f, 0.5f, 6f),
            Position = new Vector3(0f, 0.2f, 0.3f),
        });
        root.AddChild(new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.18f, Height = 0.36f },
            MaterialOverride = GameAssets.Material(new Color(0.6f, 0.85f, 1f), 0f, 1f, 6f),
            Position = new Vector3(0f, 0f, 1.05f),
        });
        return root;
    }

    private void DrawBeams(float lead)
    {
        // This clear also removes last frame's bay door surfaces, which is why DrawBayDoors runs
        // after this method.
        _beams.ClearSurfaces();
        // The lines surface is opened only when the first line is added. Both loops share that one
        // surface, and a frame with no beams opens none.
        bool any = false;
        foreach (ClientDrone d in S.Drones.Values.Where(d => d.Firing))
        {
            // A beam starts at the drone's smoothed node position, so a firing drone without a
            // node is skipped.
            if (!_drones.TryGetValue(d.Id, out Node3D? node))
            {
                continue;
            }
            if (!any)
            {
                _beams.SurfaceBegin(Mesh.PrimitiveType.Lines);
                any = true;
            }
            // Behaviour values 2 and 3 get their own colours, and every other value uses the
            // default colour.
            Color c = d.Behaviour switch
            {
                2 => new Color(1f, 0.85f, 0.3f, 0.8f),
                3 => new Color(0.35f, 1f, 0.55f, 0.8f),
                _ => new Color(1f, 0.45f, 0.2f, 0.9f),
            };
            _beams.SurfaceSetColor(c);
            _beams.SurfaceAddVertex(node.GlobalPosition);
            _beams.SurfaceSetColor(c);
            // The end point is extrapolated with the same velocity × lead used for the drone body,
            // so the beam stays attached to a moving target area.
            _beams.SurfaceAddVertex(d.BeamEnd + d.Vel * lead);
        }
        foreach (ClientBeam b in S.Beams)
        {
            if (!any)
            {
                _beams.SurfaceBegin(Mesh.PrimitiveType.Lines);
                any = true;
            }
            Vector3 from = b.From;
            if (Session.ShipNodes.TryGetValue(b.Ship, out ShipNode? node) && C.Ships.TryGetValue(b.Ship, out ClientShip? owner))
            {
                // For example, a node rendered at (100,0,0) with Latest.Pos at (90,0,0) shifts the
                // origin by +10 on X.
                from += node.GlobalPosition - owner.Latest.Pos; // re-anchor across origin shifts
            }
            // Alpha pulses between 0.5 and 1.0. sin(ms × 0.05) repeats about every 126 ms.
            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.GetTicksMsec() * 0.05f);
            Color col = new(1f, 0.55f, 0.15f, pulse);
            // Three lines per beam with fixed offsets of up to 0.15 units per axis. The offsets
            // depend only on k, so the bundle does not shimmer between frames; the colour grades
            // from the start point to the end point.
            for (int k = 0; k < 3; k++)
            {
                Vector3 jit = new(Mathf.Sin(k * 2.1f), Mathf.Cos(k * 1.7f), Mathf.Sin(k * 3.3f));
                _beams.SurfaceSetColor(col);
                _beams.SurfaceAddVertex(from + jit * 0.15f);
                _beams.SurfaceSetColor(new Color(1f, 0.9f, 0.6f, pulse));
                _beams.SurfaceAddVertex(b.To + jit * 0.15f);
            }
        }
        // The shared surface is closed only if one of the loops opened it.
        if (any)
        {
            _beams.SurfaceEnd();
        }
    }

    private void DrawBayDoors()
    {
        // Maps carrier ship ids to bay states. Carriers without a scene node or ship record are
        // skipped.
        foreach ((int cid, ClientBay[] bays) in S.Carriers)
        {
            if (!Session.ShipNodes.TryGetValue(cid, out ShipNode? node) || !C.Ships.TryGetValue(cid, out ClientShip? ship))
            {
                continue;
            }
            Transform3D t = node.GlobalTransform;
            foreach (ClientBay b in bays)
            {
                // The bay state is matched to static bay info by slot. The nullable cast makes
                // FirstOrDefault return null, not a default struct, when no slot matches.
                HangarBayInfo? bay = ship.Stats.HangarBays.Where(h => h.Slot == b.Slot).Select(h => (HangarBayInfo?)h).FirstOrDefault();
                if (bay is null)
                {
                    continue;
                }
                Vector3 center = ShipGeometry.V(bay.Value.Center);
                // Abs keeps the extents positive whatever signs the conversion gives each axis.
                // The 0.5 factors below turn these into half-extents.
                Vector3 half = ShipGeometry.V(new System.Numerics.Vector3(bay.Value.SizeCells.X, bay.Value.SizeCells.Y, bay.Value.SizeCells.Z)).Abs() * 2.5f;
                Vector3 door = ShipGeometry.V(Directions.ToVector3(bay.Value.Door));
                // u is chosen so it is not parallel to the door normal: Right when the door points
                // mostly along Y, otherwise Up. v = door × u then gives the second axis of the
                // door plane.
                Vector3 u = Mathf.Abs(door.Y) > 0.9f ? Vector3.Right : Vector3.Up;
                Vector3 v = door.Cross(u).Normalized();
                // Projecting the extents onto u, v and the door normal gives the rectangle's half
                // sizes. hd + 0.05 places the rectangle just outside the bay face on the door
                // side.
                float hu = Mathf.Abs(half.Dot(u)) * 0.5f, hv = Mathf.Abs(half.Dot(v)) * 0.5f, hd = Mathf.Abs(half.Dot(door)) * 0.5f;
                Vector3 dc = center + door * (hd + 0.05f);
                // Colour priority: a bay holding a ship that is not docked comes first, then an
                // open door, then a dim closed door.
                Color bayCol = b.Ship != 0 && !b.Docked ? new Color(1f, 0.7f, 0.2f, 0.9f)
                    : b.DoorOpen ? new Color(0.4f, 0.85f, 1f, 0.75f) : new Color(0.5f, 0.5f, 0.55f, 0.35f);
                // The corners go around the rectangle in order, and the (i + 1) % 4 edge joins
                // corner 3 back to corner 0.
                Vector3[] r = [dc + u * hu + v * hv, dc + u * hu - v * hv, dc - u * hu - v * hv, dc - u * hu + v * hv];
                _beams.SurfaceBegin(Mesh.PrimitiveType.Lines);
                for (int i = 0; i < 4; i++)
                {
                    _beams.SurfaceSetColor(bayCol);
                    // Multiplying by t converts ship-local points to world space with the carrier
                    // node's global transform.
                    _beams.SurfaceAddVertex(t * r[i]);
                    _beams.SurfaceSetColor(bayCol);
                    _beams.SurfaceAddVertex(t * r[(i + 1) % 4]);
                }
                if (b.DoorOpen)
                {
                    _beams.SurfaceSetColor(bayCol);
                    _beams.SurfaceAddVertex(t * dc);
                    _beams.SurfaceSetColor(bayCol with { A = 0f });
                    _beams.SurfaceAddVertex(t * (dc + door * 40f));
                }
                // Each bay is closed as its own surface on the shared mesh.
                _beams.SurfaceEnd();
            }
        }
    }

    private void UpdateRockMarks()
    {
        RaidWorldLayout? layout = Session.Layout;
        // Without a layout nothing is marked as shown, so shatter bursts can still play once the
        // layout arrives.
        if (layout is null)
        {
            return;
        }
        // Shatter effect for newly shattered rocks.
        foreach (int id in S.Shattered)
        {
            if (!_shatterShown.Add(id))
            {
                continue;
            }
            // An unknown id yields a default asteroid with radius 0, which the radius check
            // filters out. The id is still recorded as shown, though, so it never bursts later.
            Asteroid rock = layout.Asteroids.FirstOrDefault(x => x.Id == id);
            if (rock.Radius > 0f)
            {
                ShatterBurst(rock);
            }
        }
        // Yield marks: amber torus that fades with the rock's remaining fraction.
        foreach ((int id, float left) in S.RockLeft)
        {
            if (!_rockMarks.TryGetValue(id, out MeshInstance3D? mark))
            {
                Asteroid? rock = layout.Asteroids.FirstOrDefault(x => x.Id == id);
                if (rock is null)
                {
                    continue;
                }
                // The torus sits just outside the rock, with a tube 0.6 wide: a rock of radius 40
                // gives outer 46 and inner 45.4.
                mark = new MeshInstance3D
                {
                    Mesh = new TorusMesh { InnerRadius = rock.Value.Radius * 1.15f - 0.6f, OuterRadius = rock.Value.Radius * 1.15f,
                        Rings = 48, RingSegments = 6 },
                    Position = rock.Value.Pos,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    Name = $"RockMark{id}",
                };
                AddChild(mark);
                _rockMarks[id] = mark;
            }
            // Exhausted rocks are grey. Otherwise alpha is 0.25 + 0.5 × left: 1 → 0.75, 0.5 → 0.5,
            // near 0 → 0.25.
            Color col = left <= 0f ? new Color(0.45f, 0.45f, 0.5f, 0.35f) : new Color(1f, 0.6f, 0.2f, 0.25f + 0.5f * left);
            // The material is replaced on every pass, so the colour always follows the latest
            // RockLeft value.
            mark.MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = col,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            };
        }
    }

    private void ShieldRipple(int carrierId, Vector3 point)
    {
        // The ship node can exist while its visual has been freed, so both are checked before
        // calling ShieldGateHit.
        if (Session.ShipNodes.TryGetValue(carrierId, out ShipNode? node) &&
            GodotObject.IsInstanceValid(node.Visual))
        {
            node.Visual.ShieldGateHit(point, 1f);
        }
    }

    private void ShatterBurst(Asteroid rock)
    {
        // All 80 box fragments are emitted at once (Explosiveness 1), spread 180° around Up in
        // every direction with no gravity. Emission radius and fragment size scale with the rock:
        // radius 50 gives an emission sphere of 40 and scales of 2 to 7.
        CpuParticles3D burst = new()
        {
            Name = $"Shatter{rock.Id}",
            OneShot = true,
            Explosiveness = 1f,
            Amount = 80,
            Lifetime = 8.0,
            Emitting = true,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = rock.Radius * 0.8f,
            Direction = Vector3.Up,
            Spread = 180f,
            InitialVelocityMin = 8f,
            InitialVelocityMax = 40f,
            Gravity = Vector3.Zero,
            AngularVelocityMin = -90f,
            AngularVelocityMax = 90f,
            ScaleAmountMin = rock.Radius * 0.04f,
            ScaleAmountMax = rock.Radius * 0.14f,
            Mesh = new BoxMesh { Size = Vector3.One },
            MaterialOverride = GameAssets.Material(new Color(0.32f, 0.3f, 0.28f), 0.1f, 0.9f),
            Position = rock.Pos,
        };
        AddChild(burst);
        // Expanding dust sphere sells the break-apart.
        MeshInstance3D shadow = new()
        {
            Mesh = new SphereMesh { Radius = 1f, Height = 2f, RadialSegments = 24, Rings = 12 },
            Position = rock.Pos,
            Scale = Vector3.One * rock.Radius,
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(0.55f, 0.5f, 0.45f, 0.35f),
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(shadow);
        // Scale grows to 3.5× the radius while alpha falls to 0, both in parallel over 6 s. The
        // callback is chained after them and frees the sphere.
        Tween tw = CreateTween();
        _ = tw.TweenProperty(shadow, "scale", Vector3.One * rock.Radius * 3.5f, 6.0);
        _ = tw.Parallel().TweenProperty(shadow.MaterialOverride!, "albedo_color:a", 0f, 6.0);
        _ = tw.TweenCallback(Callable.From(shadow.QueueFree));
        // The particles are freed by a 10 s timer, after their 8 s lifetime has run out.
        GetTree().CreateTimer(10.0).Timeout += burst.QueueFree;
        GameAssets.Play3D(this, "explosion_large", rock.Pos, 0f);
    }

    /// <summary>Re-pin carrier-local things onto this frame's ship transform (after visuals).</summary>
    public void AfterPlace()
    {
        // Carried ships: carrier-local pose onto the carrier's current transform.
        foreach (int id in C.Frames.History.Keys)
        {
            // Only ships currently framed by a carrier that has a node, and that have a node of
            // their own, are re-pinned; the rest keep their placed transform.
            if (CarrierFrameOf(id, out ShipNode? carrier, out Vector3 localPos, out Quaternion localRot) &&
                Session.ShipNodes.TryGetValue(id, out ShipNode? shipNode))
            {
                // The carrier node's Transform is used, the same space as the shipNode.Transform
                // being written.
                Vector3 pos = carrier!.Transform * localPos;
                // Rotations are composed carrier first, then local, and normalized on both sides
                // to keep float drift out of the result handed to Xform.
                Quaternion rot = (carrier.Transform.Basis.GetRotationQuaternion().Normalized() * localRot).Normalized();
                shipNode.Transform = shipNode.Ship.Xform(pos, rot);
            }
        }
        // EVA crew: carrier-local positions onto the carrier's current transform.
        foreach (ushort id in C.Frames.EvaHistory.Keys)
        {
            // The local player's own body is skipped, since EvaWorld places it. Other crew are
            // interpolated at RenderTime in their carrier's frame.
            if (id != C.MyIndex && Session.C.Frames.EvaLocalAt(id, Session.C.RenderTime, out int cc, out Vector3 lp) &&
                Session.ShipNodes.TryGetValue(cc, out ShipNode? evaCarrier))
            {
                Node3D? body = Session.GetNodeOrNull<Node3D>($"Crew{id}");
                // Position is relative to the parent, so bodies parented anywhere other than
                // Session are left alone.
                if (body is not null && body.GetParent() == Session)
                {
                    body.Position = evaCarrier.Transform * lp;
                }
            }
        }
    }

    /// <summary>
    /// The local EVA frame switched carriers: while the handoff settles we trust
    /// the server's body position and smooth out the switch delta.
    /// </summary>
    private static Vector3 _evaLastWorld;
    /// <summary>
    /// Offset added to the EVA world position to absorb a jump and then decay. Like the other
    /// static fields here, it is shared across all sessions.
    /// </summary>
    private static Vector3 _evaBlend;
    /// <summary>
    /// Counts down from 3 process frames after a carrier switch. While it is above zero, the server
    /// body position is used.
    /// </summary>
    private static int _evaSwitchFrames;
    /// <summary>
    /// The last process frame in which the blend decayed, so several calls within one frame decay
    /// it only once.
    /// </summary>
    private static ulong _evaFrame;

    public static Vector3 EvaWorld(RaidSession s, Vector3 raw)
    {
        FramesClient fr = s.C.Frames;
        if (fr.EvaSwitched)
        {
            // The flag is cleared here so that each switch starts the countdown only once.
            fr.EvaSwitched = false;
            _evaSwitchFrames = 3;
        }
        if (_evaSwitchFrames > 0)
        {
            raw = s.C.EvaPos; // bypass the local-frame predictor while handoffs settle
        }
        Vector3 p = fr.OwnEvaCarrier != 0 && s.ShipNodes.TryGetValue(fr.OwnEvaCarrier, out ShipNode? cn)
            ? cn.Transform * raw : raw;
        ulong frame = Engine.GetProcessFrames();
        if (frame != _evaFrame)
        {
            float dt = (float)s.GetProcessDeltaTime();
            if (_evaSwitchFrames == 3)
            {
                // For example, a last output of (10,0,0) and a new p of (12,0,0) add (−2,0,0). At
                // 60 fps the decay factor is e^(−0.0167/0.08) ≈ 0.81, so this frame outputs about
                // (10.38,0,0).
                _evaBlend += _evaLastWorld - p; // absorb the frame jump, decay below
            }
            _evaSwitchFrames = Math.Max(0, _evaSwitchFrames - 1);
            _evaBlend *= Mathf.Exp(-dt / 0.08f);
            _evaFrame = frame;
        }
        _evaLastWorld = p + _evaBlend;
        return _evaLastWorld;
    }

    /// <summary>
    /// Carrier-aligned look basis: aim the EVA look in the carrier's frame.
    /// </summary>
    public static Basis EvaLookBasis(RaidSession s, Basis look)
    {
        // With no own EVA carrier, or no node for it, the look is returned unchanged.
        if (s.C.Frames.OwnEvaCarrier == 0 || !s.ShipNodes.TryGetValue(s.C.Frames.OwnEvaCarrier, out ShipNode? n))
        {
            return look;
        }
        // Orthonormalizing strips scale from the carrier basis before it is applied ahead of the
        // look.
        return n.Transform.Basis.Orthonormalized() * look;
    }

    /// <summary>Carrier centre-of-mass world position.</summary>
    public static Vector3 CarrierComPos(ShipNode n) => n.Transform * n.Ship.Com;

    /// <summary>
    /// Carrier frame of a ship riding a carrier: the own ship uses its predicted local pose
    /// while piloting; others use the interpolated local pose at render time.
    /// </summary>
    public bool CarrierFrameOf(int ship, out ShipNode? carrierNode, out Vector3 localPos, out Quaternion localRot)
    {
        // The out values get defaults so every false return leaves them defined.
        carrierNode = null;
        localPos = Vector3.Zero;
        localRot = Quaternion.Identity;
        if (!C.Frames.Framed(ship, out int carrier))
        {
            return false;
        }
        // If the carrier has no node, TryGetValue leaves carrierNode null and the method returns
        // false.
        if (!Session.ShipNodes.TryGetValue(carrier, out carrierNode))
        {
            return false;
        }
        // The predicted local pose is used only when all four conditions hold. It is sampled at
        // the physics interpolation fraction to match predicted movement.
        if (ship == C.MyShip && C.Frames.OwnFramed && Session.Mode == ViewMode.Pilot && C.Predicting)
        {
            (localPos, localRot) = C.Frames.OwnLocalRender((float)Engine.GetPhysicsInterpolationFraction());
            return true;
        }
        // Other ships return whatever LocalAt reports for the interpolated pose at RenderTime.
        return C.Frames.LocalAt(ship, C.RenderTime, out localPos, out localRot);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only fresh key presses pass; releases and autorepeat echoes are ignored.
        if (e is not InputEventKey key || !key.Pressed || key.Echo)
        {
            return;
        }
        // Commanders who can command use only the drone keys: the return runs even for other keys,
        // so the rest of this method is never reached for them.
        if (S.Own.CanCommand && Session.Station == CrewStation.Command)
        {
            if (DroneKey(e))
            {
                GetViewport().SetInputAsHandled();
            }
            return;
        }
        // Everyone can deal with themselves in crises (also from EVA).
        if (e.IsAction("emergency_repair") && Session.Mode != ViewMode.Dead)
        {
            // Target 0 is sent when the own ship is valid and disabled. Otherwise it is the
            // nearest disabled or hulked friendly ship, itself 0 when there is none.
            int target = S.Own.Valid && S.Own.Condition == (byte)ShipCondition.Disabled ? 0 : NearestDisabledFriendly();
            C.SendAction(ActionKind.EmergencyRepair, target, 0, default);
            GetViewport().SetInputAsHandled();
            return;
        }
        if (e.IsAction("cross_bay") && Session.Mode == ViewMode.Walking)
        {
            // No target: the server resolves the crossing.
            C.SendAction(ActionKind.HangarCross, 0, 0, default);
            GetViewport().SetInputAsHandled();
            return;
        }
        // Everything below requires the engineering station.
        if (Session.Station != CrewStation.Engineering)
        {
            return;
        }
        if (e.IsAction("mine"))
        {
            ToggleMining();
        }
        else if (e.IsAction("tow"))
        {
            // While already towing, target 0 is sent. Otherwise the lock is used if nonzero, else
            // the nearest disabled friendly ship; a notice appears only when no target is found.
            int target = S.Own.Towing != 0 ? 0 : C.Own.Lock is int l && l != 0 ? l : NearestDisabledFriendly();
            if (target == 0 && S.Own.Towing == 0)
            {
                Session.Notice("Tow: lock a ship or fly near a disabled friendly ship.");
            }
            else
            {
                C.SendAction(ActionKind.TowLink, target, 0, default);
            }
        }
        else if (e.IsAction("hangar_doors"))
        {
            // If any bay of the own carrier is open, 0 is sent; otherwise 1. A ship absent from
            // Carriers counts as all closed.
            bool anyOpen = S.Carriers.TryGetValue(C.MyShip, out ClientBay[]? dbs) && dbs.Any(b => b.DoorOpen);
            C.SendAction(ActionKind.HangarDoors, 0, anyOpen ? 0 : 1, default);
        }
        else if (e.IsAction("dock_launch"))
        {
            if (S.Carrier.CarriedBy != 0)
            {
                // Launch from the bay and predict the launch locally right away.
                uint seq = C.PendingInputs.Count > 0 ? C.PendingInputs[^1].Seq : 0;
                C.SendAction(ActionKind.Launch, 0, (int)seq, default);
                C.Frames.PredictLaunch(seq);
            }
            else if (S.Carrier.NearCarrier != 0)
            {
                // Dock into the nearest friendly carrier and predict the dock locally.
                uint seq = C.PendingInputs.Count > 0 ? C.PendingInputs[^1].Seq : 0;
                C.SendAction(ActionKind.Dock, S.Carrier.NearCarrier, (int)seq, default);
                C.Frames.PredictDock(seq);
            }
            else
            {
                Session.Notice("No friendly carrier within docking range.");
            }
        }
        else if (e.IsAction("jammer"))
        {
            C.SendAction(ActionKind.Jammer, S.Own.JammerOn ? 0 : 1, 0, default);
        }
        else if (e.IsAction("emergency_jump"))
        {
            C.SendAction(ActionKind.EmergencyJump, 0, 0, default);
        }
        else
        {
            // Unrecognised keys return without being marked handled, so other nodes still receive
            // them.
            return;
        }
        GetViewport().SetInputAsHandled();
    }

    private bool DroneKey(InputEvent e)
    {
        // Command codes follow the key table: launch 1, recall 2, attack 3, defend 4, salvage 5,
        // repair 6, scout 7.
        if (e.IsAction("drone_launch"))
        {
            C.SendAction(ActionKind.DroneCommand, 1, 0, default);
        }
        else if (e.IsAction("drone_attack"))
        {
            // Uses the locked target, or else the nearest non-debris NPC ship, which is 0 if none
            // exists.
            int target = C.Own.Lock is int l && l != 0 ? l : NearestShip(npcOnly: true, debris: false);
            C.SendAction(ActionKind.DroneCommand, 3, target, default);
        }
        else if (e.IsAction("drone_defend"))
        {
            C.SendAction(ActionKind.DroneCommand, 4, 0, default);
        }
        else if (e.IsAction("drone_salvage"))
        {
            // Targets the nearest debris ship of any side.
            C.SendAction(ActionKind.DroneCommand, 5, NearestShip(npcOnly: false, debris: true), default);
        }
        else if (e.IsAction("drone_repair"))
        {
            C.SendAction(ActionKind.DroneCommand, 6, 0, default);
        }
        else if (e.IsAction("drone_scout"))
        {
            // The scout point is 2000 units ahead of the camera along its forward axis.
            Vector3 ahead = Session.Cam.GlobalTransform.Basis * Vector3.Forward;
            C.SendAction(ActionKind.DroneCommand, 7, 0, Session.Cam.GlobalPosition + ahead * 2000f);
        }
        else if (e.IsAction("drone_recall"))
        {
            C.SendAction(ActionKind.DroneCommand, 2, 0, default);
        }
        else
        {
            return false;
        }
        return true;
    }

    private int NearestDisabledFriendly()
    {
        // Returns 0 when the own ship is unknown or no candidate exists. Ships without a
        // ClientShip entry are filtered out because the ordering indexes C.Ships.
        if (!C.Ships.TryGetValue(C.MyShip, out ClientShip? me))
        {
            return 0;
        }
        // Disabled or hulked friendly ships, nearest first.
        return S.ShipConditions.Values
            .Where(c => c.Ship != me.Id && c.Friendly && (c.Condition is (byte)ShipCondition.Disabled or (byte)ShipCondition.Hulk)
                && C.Ships.ContainsKey(c.Ship))
            .OrderBy(c => C.Ships[c.Ship].Latest.Pos.DistanceTo(me.Latest.Pos))
            .Select(c => c.Ship).FirstOrDefault();
    }

    private int NearestShip(bool npcOnly, bool debris)
    {
        // Returns 0 when the own ship is unknown. Debris must match the flag exactly, so debris:
        // false excludes wrecks.
        if (!C.Ships.TryGetValue(C.MyShip, out ClientShip? me))
        {
            return 0;
        }
        return C.Ships.Values
            .Where(s => s.Id != me.Id && s.Debris == debris && (!npcOnly || s.Npc))
            .OrderBy(s => s.Latest.Pos.DistanceTo(me.Latest.Pos))
            .Select(s => s.Id)
            .FirstOrDefault();
    }

    /// <summary>Closest unshattered rock within ~10° of the bow (within 1 km).</summary>
    public int RockAhead()
    {
        RaidWorldLayout? layout = Session.Layout;
        if (layout is null || !Session.ShipNodes.TryGetValue(C.MyShip, out ShipNode? node) || !C.Ships.TryGetValue(C.MyShip, out ClientShip? me))
        {
            return 0;
        }
        Vector3 pos = me.Latest.Pos;
        Vector3 bow = (node.GlobalTransform.Basis * Vector3.Forward).Normalized();
        int best = 0;
        float bestDist = float.MaxValue;
        foreach (Asteroid rock in layout.Asteroids)
        {
            Vector3 to = rock.Pos - pos;
            float d = to.Length();
            // Skips rocks whose surface is more than 1000 units away, rocks whose centre is within
            // 1 unit, and rocks already exhausted. A rock with no RockLeft entry counts as
            // minable.
            if (d - rock.Radius > 1000f || d < 1f || (S.RockLeft.TryGetValue(rock.Id, out float left) && left <= 0f))
            {
                continue;
            }
            // Subtracting the rock's angular radius lets big rocks qualify: radius 100 at 500
            // gives about 11.3°, so a centre 21° off the bow still passes.
            float angle = bow.AngleTo(to) - Mathf.Atan2(rock.Radius, d);
            // Among the qualifying rocks, the one with the nearest centre wins.
            if (angle < Mathf.DegToRad(10f) && d < bestDist)
            {
                bestDist = d;
                best = rock.Id;
            }
        }
        return best;
    }

    public bool HasModuleTag(string tag)
    {
        if (!C.Ships.TryGetValue(C.MyShip, out ClientShip? me))
        {
            return false;
        }
        // True only if some Online module's placed blueprint entry, found by slot, has a
        // definition with the tag.
        return me.Modules.Any(kv =>
        {
            if (kv.Value.Status != ModuleStatus.Online)
            {
                return false;
            }
            PlacedModule? pm = me.Bp.Modules.FirstOrDefault(m => m.Slot == kv.Key);
            return pm is not null && GameData.Modules.TryGet(pm.ModuleId, out ModuleDefinition? def) && def.HasTag(tag);
        });
    }

    private void ToggleMining()
    {
        // While mining, the key sends target 0 and shows a notice.
        if (S.Own.MineRock != 0)
        {
            C.SendAction(ActionKind.MineLaser, 0, 0, default);
            Session.Notice("Mining laser off.");
            return;
        }
        // Otherwise the target is the closest rock near the bow; 0 means there is none.
        int rock = RockAhead();
        if (rock == 0)
        {
            Session.Notice("No minable rock in front (point the nose at a rock within 1 km).");
            return;
        }
        C.SendAction(ActionKind.MineLaser, rock, 0, default);
    }
}
