using System;
using System.Collections.Generic;
using System.Linq;
using StringComparison = System.StringComparison;
using Godot;

namespace Brarato.Game.Client.Raid;

/// <summary>
/// First-person arms: the crew's own forearm meshes and skin (cut from crew.glb at load,
/// cached per mesh) as a child of the camera, driven by the SAME <see cref="CrewAvatar"/>
/// animation library as the body — a second AnimationPlayer instance.
/// <see cref="FirstPersonArmsIk"/> pins the wrists to the intent-driven targets.
///
/// The body's materials are wrapped in the viewmodel shader rather than rebuilt: the same
/// maps and colors the third-person body reads, on a fixed viewmodel projection.
/// </summary>
public partial class FirstPersonArms : Node3D
{
    /// <summary>Viewmodel projection FOV — fixed (Doom/UE convention), independent of gameplay FOV.</summary>
    public const float ViewmodelFov = 62f;
    private static readonly Dictionary<string, ArrayMesh> ArmMeshes = new();
    private static readonly Dictionary<Material, ShaderMaterial> Converted = new();
    public const string ShaderPath = "res://assets/characters/crew/fp_arms.gdshader";
    private const string BodyPath = "res://assets/characters/crew/crew.glb";
    private const float CrewMotorWalk = 3.2f;
    private static Shader? _shader;

    private AnimationPlayer? _anim;
    private FirstPersonArmsIk? _ik;
    private string _current = string.Empty;
    private float _t, _phase, _climbPhase, _flinch, _bob, _show;
    private float _reachT = -1f, _reachDur = 0.6f;
    private string _reachKind = string.Empty;
    private double _holdUntil;
    private Vector3 _tr, _tl;
    private bool _snap = true;

    /// <summary>True when arm meshes were cut from the body glb and the IK bound to its skeleton.</summary>
    public bool HasBody { get; private set; }

    public int ArmTris { get; private set; }
    public int MeshCount { get; private set; }
    public FpArmsMode Mode { get; private set; }

    /// <summary>Current arm clip — read-only over the public API, for badges and tests.</summary>
    public string CurrentClip => _current;

    /// <summary>An interact reach is playing.</summary>
    public bool Reaching => _reachT >= 0f;

    /// <summary>Visibility as the player sees it — for Describe().</summary>
    public bool ArmsVisible => Visible && HasBody;
    public FirstPersonArmsIk? Ik => _ik;

    /// <summary>
    /// This frame's local offset, which the player adds onto the camera's parent so
    /// eye height, recoil and lean are untouched. Non-zero only while walking.
    /// </summary>
    public Vector3 BobOffset { get; private set; }

    /// <summary>The arm meshes under this node.</summary>
    public IEnumerable<MeshInstance3D> Meshes => this.FindChildren("*", nameof(MeshInstance3D), true, false).OfType<MeshInstance3D>();

    public override void _Ready()
    {
        Visible = false;
        if (!ResourceLoader.Exists(BodyPath)) return;
        if (ResourceLoader.Load<PackedScene>(BodyPath)?.Instantiate() is not Node3D body) return;

        body.Name = "Body";
        AddChild(body);
        body.RotationDegrees = new Vector3(0f, 180f, 0f);

        var skel = body.FindChildren("*", nameof(Skeleton3D), true, false)
            .OfType<Skeleton3D>().FirstOrDefault();
        if (skel == null)
        {
            body.QueueFree();
            return;
        }

        // Meshes without arm geometry are removed outright.
        foreach (var mi in body.FindChildren("*", nameof(MeshInstance3D), true, false)
                     .OfType<MeshInstance3D>().ToList())
        {
            var trunk = (string)mi.Name is "ES_Crew_Rank_2" or "ES_Crew_Rank_3" or "ES_Crew_Rank_4";
            var mesh = trunk ? null : ArmMesh(mi, skel);
            if (mesh == null)
            {
                // Removed from the tree now, not at frame end. Meshes and later searches then
                // never see it.
                mi.GetParent().RemoveChild(mi);
                mi.QueueFree();
                continue;
            }
            mi.Mesh = mesh;
            // Overrides would win over the viewmodel materials set on the cut mesh's surfaces.
            mi.MaterialOverride = null;
            for (var s = 0; s < mesh.GetSurfaceCount(); s++) mi.SetSurfaceOverrideMaterial(s, null);
            mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            mi.GIMode = GeometryInstance3D.GIModeEnum.Disabled;
            mi.ExtraCullMargin = 2f; // sleeve bubble at the screen edge must not pop
            MeshCount++;
            for (var s = 0; s < mesh.GetSurfaceCount(); s++) ArmTris += mesh.SurfaceGetArrayIndexLen(s) / 3;
        }

        // Eye behind the neck origin, gun in hand a forearm's reach out, screen-right.
        var headBone = skel.FindBone("Head");
        var toBody = InBody(skel, body);
        // The eye sits 8 cm above and 9 cm in front of the Head rest origin. Without a Head bone,
        // a 1.65 m eye height is assumed.
        var pivot = headBone >= 0 ? skel.GetBoneGlobalRest(headBone).Origin + new Vector3(0f, 0.08f, 0.09f) : new Vector3(0f, 1.65f, 0.09f);
        // Moves the pivot from skeleton space into body space.
        var pivotInSelf = toBody * pivot;
        // The body is turned 180° about Y, so its basis flips the pivot before it is negated. This
        // puts the eye pivot at this node's origin, moved 3 cm toward +Z. For example, a pivot of
        // (0, 1.73, 0.09) turns to (0, 1.73, -0.09) and gives a Position of (0, -1.73, 0.12).
        body.Position = -(body.Basis * pivotInSelf) + new Vector3(0f, 0f, 0.03f);

        _anim = body.FindChildren("*", nameof(AnimationPlayer), true, false)
            .OfType<AnimationPlayer>().FirstOrDefault();
        if (_anim == null)
        {
            _anim = new AnimationPlayer { Name = "Anim" };
            body.AddChild(_anim);
        }
        // Track paths in the crew library resolve from the body root.
        _anim.RootNode = _anim.GetPathTo(body);
        var lib = CrewAvatar.Library();
        // Adding a library under a name that already exists fails, hence the check.
        if (lib != null && !_anim.HasAnimationLibrary("crew")) _anim.AddAnimationLibrary("crew", lib);

        _ik = new FirstPersonArmsIk { Name = "ArmsIk", Space = this };
        skel.AddChild(_ik);
        _ik.Bind(skel);

        HasBody = MeshCount > 0 && _ik.Bound;
        // Both stay off until Drive shows the arms.
        _anim.Active = false;
        _ik.Active = false;
    }

    /// <summary>Accumulated transform from <paramref name="n"/> up to <paramref name="body"/> (exclusive).</summary>
    private static Transform3D InBody(Node3D n, Node3D body)
    {
        var t = Transform3D.Identity;
        Node cur = n;
        // The walk stops at body or at the first ancestor that is not a Node3D.
        while (cur is Node3D s && cur != body)
        {
            // The parent transform goes on the left, so the result maps n-local points into the
            // ancestor's space.
            t = s.Transform * t;
            cur = cur.GetParent();
        }
        return t;
    }

    /// <summary>
    /// The arms chain, shoulder to fingertip, of one mesh: triangles whose vertices are
    /// weighted mostly to the lower arm, hand and fingers (the upper arm counts partly).
    /// Cached per mesh instance name and mesh.
    /// </summary>
    private static ArrayMesh? ArmMesh(MeshInstance3D mi, Skeleton3D skel)
    {
        if (mi.Mesh is not { } mesh || mi.Skin is not { } skin) return null;
        var key = $"{mi.Name}:{mesh.GetRid()}";
        if (ArmMeshes.TryGetValue(key, out var cached)) return cached;

        // Indexed by skin bind, which is what the surface's bone array refers to.
        var share = new float[skin.GetBindCount()];
        for (var i = 0; i < share.Length; i++)
        {
            var bone = (string)skin.GetBindName(i);
            // A bind without a name falls back to the skeleton bone name at its bone index.
            if (string.IsNullOrEmpty(bone))
            {
                var b = skin.GetBindBone(i);
                if (b >= 0 && b < skel.GetBoneCount()) bone = skel.GetBoneName(b);
            }
            ArmBone(bone, out share[i]);
        }

        var arm = new ArrayMesh();
        for (var s = 0; s < mesh.GetSurfaceCount(); s++)
        {
            // Only ArrayMesh surfaces can be checked for primitive type. Other mesh types are
            // assumed to be triangles.
            if (mesh is ArrayMesh src && src.SurfaceGetPrimitiveType(s) != Mesh.PrimitiveType.Triangles) continue;
            var a = mesh.SurfaceGetArrays(s);
            var verts = ((Vector3[])a[(int)Mesh.ArrayType.Vertex]).Length;
            var bones = (int[])a[(int)Mesh.ArrayType.Bones];
            var weights = (float[])a[(int)Mesh.ArrayType.Weights];
            // Surfaces with no vertices, or with bone data that doesn't match, are skipped.
            if (verts == 0 || bones.Length < verts || weights.Length != bones.Length) continue;
            var influences = bones.Length / verts;
            var w = new float[verts];
            for (var v = 0; v < verts; v++)
            {
                var sum = 0f;
                for (var j = 0; j < influences; j++)
                {
                    var bi = bones[v * influences + j];
                    if (bi >= 0 && bi < share.Length) sum += weights[v * influences + j] * share[bi];
                }
                // Arm weight of a vertex is the sum of its bone weights times each bone's share.
                // For example, 0.3 LowerArm plus 0.7 UpperArm gives 0.3 + 0.7 × 0.35 = 0.545, so
                // it is kept. A pure UpperArm vertex gives only 0.35, so it is dropped.
                w[v] = sum;
            }
            // Non-indexed surfaces get an identity index, so the same triangle loop serves both
            // cases.
            var index = (int[])(a[(int)Mesh.ArrayType.Index].VariantType != Variant.Type.Nil
                ? a[(int)Mesh.ArrayType.Index]
                : Enumerable.Range(0, verts).ToArray());

            var order = new List<int>();
            for (var i = 0; i + 2 < index.Length; i += 3)
            {
                // A triangle survives only if all three corners reach 0.5. This means no triangle
                // is split at the cut.
                if (w[index[i]] >= 0.5f && w[index[i + 1]] >= 0.5f && w[index[i + 2]] >= 0.5f)
                {
                    order.Add(index[i]);
                    order.Add(index[i + 1]);
                    order.Add(index[i + 2]);
                }
            }
            if (order.Count == 0) continue;

            // Compact onto the kept vertices; skinning stays as it was, so the same
            // skeleton drives them.
            var remap = new Dictionary<int, int>();
            var keep = new List<int>();
            var newIndex = new int[order.Count];
            for (var i = 0; i < order.Count; i++)
            {
                // Kept vertices are renumbered in order of first use.
                if (!remap.TryGetValue(order[i], out var ni)) { ni = keep.Count; remap[order[i]] = ni; keep.Add(order[i]); }
                newIndex[i] = ni;
            }

            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            for (var t = 0; t < (int)Mesh.ArrayType.Max; t++)
            {
                var v = a[t];
                arrays[t] = t switch
                {
                    (int)Mesh.ArrayType.Index => newIndex,
                    // The custom channels are not read by the shader and are dropped.
                    >= (int)Mesh.ArrayType.Custom0 and <= (int)Mesh.ArrayType.Custom3 => default,
                    _ => Compact(v, verts, keep),
                };
            }
            // With 8 influences, the bone and weight arrays are 8 wide per vertex, and the flag
            // must say so. Otherwise they are read as 4 per vertex.
            arm.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays, null, null,
                influences == 8 ? Mesh.ArrayFormat.FlagUse8BoneWeights : 0);
            // The new surface is the last one added, but it takes the material of source surface
            // s. Skipped surfaces make these two indices differ.
            arm.SurfaceSetMaterial(arm.GetSurfaceCount() - 1, Viewmodel(mi.GetActiveMaterial(s)));
        }
        var result = arm.GetSurfaceCount() > 0 ? arm : null;
        // A null result is cached too, so meshes with no arm triangles are not scanned again.
        ArmMeshes[key] = result;
        return result;
    }

    /// <summary>A vertex array keeping only <paramref name="order"/>, in that order (other element widths preserved).</summary>
    private static Variant Compact(Variant src, int vc, List<int> order)
    {
        switch (src.VariantType)
        {
            case Variant.Type.PackedVector3Array:
                var p3 = src.AsVector3Array();
                return order.Select(i => p3[i]).ToArray();
            case Variant.Type.PackedVector2Array:
                var p2 = src.AsVector2Array();
                return order.Select(i => p2[i]).ToArray();
            case Variant.Type.PackedColorArray:
                var pc = src.AsColorArray();
                return order.Select(i => pc[i]).ToArray();
            case Variant.Type.PackedFloat32Array:
                var f = src.AsFloat32Array();
                // Element width is the array length over the vertex count. For example, 4 floats
                // per vertex for tangents, or 4 or 8 ints for bones.
                var fw = f.Length / vc;
                var fr = new float[order.Count * fw];
                for (var i = 0; i < order.Count; i++) Array.Copy(f, order[i] * fw, fr, i * fw, fw);
                return fr;
            case Variant.Type.PackedInt32Array:
                var i32 = src.AsInt32Array();
                var iw = i32.Length / vc;
                var ir = new int[order.Count * iw];
                for (var i = 0; i < order.Count; i++) Array.Copy(i32, order[i] * iw, ir, i * iw, iw);
                return ir;
            // Unknown array types come back empty.
            default:
                return default;
        }
    }

    /// <summary>Arm-chain share of a skeleton bone: full for forearm, hand and fingers, partial for the upper arm.</summary>
    private static bool ArmBone(string name, out float share)
    {
        share = name.Contains("LowerArm", StringComparison.Ordinal) || name.EndsWith("Hand", StringComparison.Ordinal)
            || name.Contains("Index", StringComparison.Ordinal) || name.Contains("Middle", StringComparison.Ordinal)
            || name.Contains("Ring", StringComparison.Ordinal) || name.Contains("Little", StringComparison.Ordinal)
            || name.Contains("Thumb", StringComparison.Ordinal) ? 1f
            : name.Contains("UpperArm", StringComparison.Ordinal) ? 0.35f // shirt sleeve; skin is the lower-arm mesh
            : 0f;
        return share > 0f;
    }

    /// <summary>
    /// The viewmodel material: the body's maps and colors on the viewmodel shader, at the
    /// viewmodel projection FOV. Cached per source material so meshes sharing a material
    /// share the converted one.
    /// </summary>
    private static Material Viewmodel(Material? m)
    {
        // A missing shader leaves materials unconverted. Because a null result is not kept, the
        // load is tried again on later calls.
        _shader ??= ResourceLoader.Exists(ShaderPath) ? ResourceLoader.Load<Shader>(ShaderPath) : null;
        // The source material is returned unchanged when it can't be converted.
        if (m is null || _shader is null) return m!;
        if (Converted.TryGetValue(m, out var cached)) return cached;

        var sm = new ShaderMaterial { Shader = _shader };
        if (m is BaseMaterial3D b3)
        {
            sm.SetShaderParameter("albedo_tex", b3.AlbedoTexture);
            sm.SetShaderParameter("albedo_color", b3.AlbedoColor);
            sm.SetShaderParameter("use_normal", b3.NormalEnabled && b3.NormalTexture != null);
            sm.SetShaderParameter("normal_tex", b3.NormalTexture);
            sm.SetShaderParameter("normal_scale", b3.NormalScale);
            // In the glTF layout, roughness is in green and metal is in blue.
            if (b3 is OrmMaterial3D orm && b3.GetTexture(BaseMaterial3D.TextureParam.Orm) is { } ormTex)
            {
                // ORM, one image on three channels (glTF metalRough layout).
                sm.SetShaderParameter("rough_tex", ormTex);
                sm.SetShaderParameter("rough_channel", new Vector4(0, 1, 0, 0));
                sm.SetShaderParameter("metal_tex", ormTex);
                sm.SetShaderParameter("metal_channel", new Vector4(0, 0, 1, 0));
                sm.SetShaderParameter("use_ao", true);
                sm.SetShaderParameter("ao_tex", ormTex);
            }
            else
            {
                sm.SetShaderParameter("rough_tex", b3.RoughnessTexture);
                sm.SetShaderParameter("rough_channel", Channel(b3.RoughnessTextureChannel));
                sm.SetShaderParameter("metal_tex", b3.MetallicTexture);
                sm.SetShaderParameter("metal_channel", Channel(b3.MetallicTextureChannel));
                sm.SetShaderParameter("use_ao", b3.AOEnabled && b3.AOTexture != null);
                sm.SetShaderParameter("ao_tex", b3.AOTexture);
            }
            sm.SetShaderParameter("roughness", b3.Roughness);
            // Untextured metallic is capped just below full metal.
            sm.SetShaderParameter("metallic", b3.MetallicTexture == null && b3 is not OrmMaterial3D ? Mathf.Min(b3.Metallic, 0.9f) : b3.Metallic);
            // Energy is folded into the color here.
            sm.SetShaderParameter("emission", b3.EmissionEnabled ? b3.Emission * b3.EmissionEnergyMultiplier : Colors.Black);
            sm.SetShaderParameter("use_emission_tex", b3.EmissionEnabled && b3.EmissionTexture != null);
            sm.SetShaderParameter("emission_tex", b3.EmissionTexture);
        }
        else
        {
            // Non-BaseMaterial3D sources carry none of their parameters. They get a flat grey at
            // roughness 0.7.
            sm.SetShaderParameter("albedo_color", new Color(0.35f, 0.38f, 0.42f));
            sm.SetShaderParameter("roughness", 0.7f);
        }
        sm.SetShaderParameter("fp_fov", ViewmodelFov);
        Converted[m] = sm;
        return sm;
    }

    /// <summary>Texture channel as a mask; anything else averages the color channels.</summary>
    private static Vector4 Channel(BaseMaterial3D.TextureChannel c) => c switch
    {
        BaseMaterial3D.TextureChannel.Red => new Vector4(1, 0, 0, 0),
        BaseMaterial3D.TextureChannel.Green => new Vector4(0, 1, 0, 0),
        BaseMaterial3D.TextureChannel.Blue => new Vector4(0, 0, 1, 0),
        BaseMaterial3D.TextureChannel.Alpha => new Vector4(0, 0, 0, 1),
        _ => new Vector4(0.3333f, 0.3333f, 0.3333f, 0),
    };

    /// <summary>
    /// Per-frame drive from the player, in camera space (so the body yaws through the
    /// head while armed — the model is backwards, the offsets are not). The wrist
    /// targets are smoothed toward this frame's pose.
    /// </summary>
    public void Drive(FpArmsMode mode, float speed, bool grounded, float climbRate, float dt)
    {
        // The hands preference overrides any mode.
        if (!UI.GamePrefs.FpHands) mode = FpArmsMode.Hidden;
        if (mode != Mode)
        {
            // The targets are snapped only when coming out of Hidden. Arms shown again then start
            // at their pose instead of sliding in from where they were last hidden.
            _snap = Mode == FpArmsMode.Hidden;
            if (mode != FpArmsMode.Walk)
                _reachT = mode is FpArmsMode.Seated or FpArmsMode.Console ? _reachT : -1f;
        }
        Mode = mode;
        var show = mode != FpArmsMode.Hidden && HasBody;
        if (Visible != show) Visible = show;
        if (_anim != null) _anim.Active = show;
        if (_ik != null) _ik.Active = show;
        BobOffset = Vector3.Zero;
        if (!show || _anim == null || _ik == null)
        {
            // The clip is cleared only when Hidden, so showing the arms again restarts a clip.
            _current = mode == FpArmsMode.Hidden ? string.Empty : _current;
            return;
        }

        _t += dt;
        // A full flinch fades in about a third of a second.
        _flinch = Mathf.Max(0f, _flinch - dt * 3f);
        // Speed relative to crew walking speed: 3.2 gives 1, and the cap of 1.8 is reached at
        // about 5.8.
        var ten = Mathf.Clamp(speed / CrewMotorWalk, 0f, 1.8f);
        // One stride cycle per 1.7 m walked. At 3.2 m/s that is about 1.9 cycles a second. The
        // phase advances only while grounded in Walk.
        if (mode == FpArmsMode.Walk && grounded) _phase += speed * dt * (2f * Mathf.Pi) / 1.7f;
        // Half a rung cycle per 0.32 climbed. At a climb rate of 1.6, that is 2.5 full cycles a
        // second.
        if (mode == FpArmsMode.Ladder) _climbPhase += climbRate * dt * Mathf.Pi / 0.32f;

        var pose = mode switch
        {
            FpArmsMode.Ladder => "ladder_climb",
            FpArmsMode.Seated => "sit_pilot",
            FpArmsMode.Console => "sit_typing",
            FpArmsMode.Eva => "eva_float",
            _ => grounded ? (speed > 4.6f ? "sprint" : speed > 3.6f ? "run" : speed > 0.4f ? "walk" : "idle") : "jump_fall",
        };
        // On a ladder, a negative climb rate plays the clip backwards. When walking, the rate is
        // speed over the clip's nominal speed, clamped to 0.6–1.6. For example, walking at 2.4
        // gives 1.5.
        var rate = mode == FpArmsMode.Ladder ? Mathf.Clamp(climbRate / 1.6f, -1.6f, 1.6f)
            : mode == FpArmsMode.Walk && speed > 0.4f ? Mathf.Clamp(speed / (pose == "walk" ? 1.6f : pose == "run" ? 4f : 5.4f), 0.6f, 1.6f)
            : 1f;
        if (_reachT >= 0f)
        {
            _reachT += dt;
            // A held use keeps the arm at full extension.
            if (Time.GetTicksMsec() / 1000d < _holdUntil) _reachT = Mathf.Min(_reachT, _reachDur * 0.5f);
            if (_reachT > _reachDur) _reachT = -1f;
            else { pose = _reachKind; rate = 1.4f; }
        }
        Play(pose, rate);

        // Arm targets, camera space after head compensation, right side first: screen-right,
        // forearm's reach in front at sleeve height. Walk swings the hands with the stride.
        float wr = 1f, wl = 1f;
        Vector3 tr, tl;
        switch (mode)
        {
            case FpArmsMode.Ladder:
                // Both hands on the rungs, alternating with the clip; the climb clip owns
                // the rest of the body.
                var rung = Mathf.Sin(_climbPhase);
                tr = new Vector3(0.17f, -0.04f + 0.11f * rung, -0.33f);
                tl = new Vector3(-0.17f, -0.04f - 0.11f * rung, -0.33f);
                break;
            case FpArmsMode.Seated:
                tr = new Vector3(0.21f, -0.25f + 0.004f * Mathf.Sin(_t * 1.3f), -0.47f);
                tl = new Vector3(-0.21f, -0.255f + 0.004f * Mathf.Sin(_t * 1.1f + 1f), -0.46f);
                break;
            case FpArmsMode.Console:
                tr = new Vector3(0.15f, -0.26f + 0.012f * Mathf.Max(0f, Mathf.Sin(_t * 9f)), -0.47f);
                tl = new Vector3(-0.15f, -0.26f + 0.012f * Mathf.Max(0f, Mathf.Sin(_t * 8f + 2f)), -0.46f);
                break;
            case FpArmsMode.Eva:
                tr = new Vector3(0.25f + 0.02f * Mathf.Sin(_t * 0.7f), -0.25f + 0.025f * Mathf.Sin(_t * 0.9f), -0.42f);
                tl = new Vector3(-0.25f + 0.02f * Mathf.Sin(_t * 0.6f + 2f), -0.26f + 0.025f * Mathf.Sin(_t * 0.8f + 1f), -0.4f);
                break;
            default:
                // Ready pose; above walking speed the hands narrow and drop a little,
                // eased in over 2.2 of extra speed.
                var settled = Mathf.Clamp((speed - CrewMotorWalk) / 2.2f, 0f, 1f);
                // At walking speed the swing is 0.022. At 5.4, settled is 1 and ten is about 1.69,
                // so the swing is about 0.105.
                var amp = ten * (0.022f + 0.040f * settled);
                var s = Mathf.Sin(_phase);
                var sway = 0.005f * Mathf.Sin(_t * 1.6f); // rifle grip: never a dead-still pose
                var drop = 0.035f * settled;
                tr = new Vector3(0.19f - 0.01f * settled, -0.22f - drop + sway + 0.5f * amp * Mathf.Abs(s), -0.40f - amp * s);
                tl = new Vector3(-0.19f + 0.01f * settled, -0.23f - drop + sway + 0.5f * amp * Mathf.Abs(s), -0.38f + amp * s);
                if (!grounded)
                {
                    tr.Y += 0.04f; tl.Y += 0.04f; // jump/fall: arms float free a touch
                }
                break;
        }
        if (_reachT >= 0f)
        {
            // Eased in/out over the clip, wherever the normal pose had the hands.
            var k = Mathf.Sin(Mathf.Pi * Mathf.Clamp(_reachT / _reachDur, 0f, 1f));
            var target = _reachKind switch
            {
                "interact_door" => new Vector3(0.10f, -0.12f, -0.50f),
                "interact_pickup" => new Vector3(0.07f, -0.30f, -0.48f),
                _ => new Vector3(0.06f, -0.09f, -0.50f),
            };
            tr = tr.Lerp(target, k);
        }
        if (_flinch > 0f)
        {
            // Up and back toward the camera, at most 5 cm and 7 cm.
            var kick = new Vector3(0f, 0.05f, 0.07f) * _flinch;
            tr += kick;
            tl += kick;
        }

        // First-frame snap, then smooth: targets jump when a timer starts (the pickup
        // press) and must not pop on screen.
        var k2 = _snap ? 1f : 1f - Mathf.Exp(-dt / 0.06f);
        _snap = false;
        _tr = _tr.Lerp(tr, k2);
        _tl = _tl.Lerp(tl, k2);
        _ik.TargetR = _tr;
        _ik.TargetL = _tl;
        _ik.WeightR = wr;
        _ik.WeightL = wl;

        var want = mode == FpArmsMode.Walk && grounded && speed > 0.4f && UI.GamePrefs.HeadBob
            ? Mathf.Clamp(ten, 0f, 1.5f) : 0f;
        // Bob eases in and out with a 150 ms time constant instead of cutting.
        _bob = Mathf.Lerp(_bob, want, 1f - Mathf.Exp(-dt / 0.15f));
        // Once the bob has faded, BobOffset stays exactly zero.
        if (_bob > 0.001f)
            BobOffset = new Vector3(0.006f * Mathf.Sin(_phase), -0.014f * Mathf.Abs(Mathf.Sin(_phase)), 0f) * _bob;
    }

    /// <summary>Interact flourish: kind button/door/pickup.</summary>
    public void Interact(string kind)
    {
        // Unknown kinds fall back to the button reach.
        _reachKind = kind switch { "door" => "interact_door", "pickup" => "interact_pickup", _ => "interact_button" };
        _reachDur = kind == "pickup" ? 0.75f : 0.6f;
        _reachT = 0f;
    }

    /// <summary>
    /// Use is held on an interactable: starts a reach if none is playing and keeps it at
    /// full extension while the calls keep coming.
    /// </summary>
    public void HoldReach(string kind = "button")
    {
        // A reach already playing is never restarted, even for another kind.
        if (_reachT < 0f) Interact(kind);
        _holdUntil = Time.GetTicksMsec() / 1000d + 0.15;
    }

    /// <summary>Hard landing or an incoming hit: a short kick of the forearms.</summary>
    public void Flinch(float strength) => _flinch = Mathf.Clamp(Mathf.Max(_flinch, strength), 0f, 1f);

    /// <summary>Plays a clip from the crew library, falling back to idle when it is missing.</summary>
    private void Play(string clip, float rate)
    {
        if (_anim == null) return;
        // A missing clip falls back to idle. If idle is missing too, the current clip keeps
        // playing.
        if (!_anim.HasAnimation("crew/" + clip)) clip = _anim.HasAnimation("crew/idle") ? "idle" : clip;
        // Crossfades for 0.2 s, and only on a change of clip, so the same clip never restarts.
        if (clip != _current && _anim.HasAnimation("crew/" + clip)) { _current = clip; _anim.Play("crew/" + clip, 0.2); }
        _anim.SpeedScale = rate;
    }
}
