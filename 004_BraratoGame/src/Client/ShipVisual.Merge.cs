/*
 * Builds and animates shield-gate quads over hangar-bay openings, and merges a ship's static
 * meshes into a few batched surfaces. EnsureShieldGates rebuilds gates only when a version key
 * derived from the slot set changes. UpdateShieldGates calls it every frame, advances ripple time,
 * and, when near, compares each ship's side of each gate with the last recorded side to detect
 * crossings. MergeStaticMeshes collects mesh surfaces under the slot cells and groups them by
 * canonical material. It then reuses a cached result, merges on the main thread, or runs CpuMerge
 * on a worker. ApplyMerge installs the result only if its generation number is still current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Godot;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Client.Raid;
using Brarato.Game.Client.Space;
using Brarato.Game.Client.UI;
using Brarato.Game.Sim;

namespace Brarato.Game.Client;

public partial class ShipVisual : Node3D
{
    /// <summary>Rebuilds the shield-gate quads over hangar bay openings whenever the slot set changes.</summary>
    public void EnsureShieldGates()
    {
        if (Blueprint == null || _slots.Count == 0) return;
        // The slot count goes in the high 16 bits and is XORed with the first slot node's instance
        // id, so adding or removing slots, or replacing the first node, changes the key. For
        // example, three slots start the key from 3<<48.
        ulong ver = ((ulong)_slots.Count << 48) ^ _slots.Values.First().GetInstanceId();
        if (ver == _gateVersion) return;
        _gateVersion = ver;
        // A module may already have been freed with its gate, hence the validity check before
        // QueueFree.
        foreach (var old in _gates)
            if (GodotObject.IsInstanceValid(old.Quad)) old.Quad.QueueFree();
        _gates.Clear();
        // Side records are keyed by gate index, and indices are reassigned below, so old records
        // would match the wrong gates.
        _gateSide.Clear();
        // One shader is compiled lazily and shared by every gate material.
        _gateShader ??= new Shader { Code = ShieldGateShader };
        foreach (var (slot, module) in _slots)
        {
            ModuleDefinition? mdef = null;
            // If several placed modules share the slot, the last hangar_bay_ entry with a known
            // definition wins. Slots with none get no gate.
            foreach (var pm in Blueprint.Modules)
                if (pm.Slot == slot && pm.ModuleId.StartsWith("hangar_bay_", StringComparison.Ordinal) && GameData.Modules.TryGet(pm.ModuleId, out var def))
                    mdef = def;
            if (mdef == null) continue;
            // Module-local extents in world metres.
            var ext = new Vector3(mdef.Size.X, mdef.Size.Y, mdef.Size.Z) * 2.5f;
            // Default opening faces -Z (or +Z when forced by the look-dev override).
            var gateFace = OS.GetEnvironment("BRARATO_LOOKDEV_GATEFACE") == "+z" ? Vector3.Back : Vector3.Forward;
            // The opening plane is wherever this module's own door leaves sit; "_OPEN" siblings don't count.
            var leaves = module.FindChildren("GATE_SEG_*", "Node3D", true, false).OfType<Node3D>().Where(l => !l.Name.ToString().EndsWith("_OPEN", StringComparison.Ordinal)).ToList();
            // GlobalTransform is only meaningful inside the scene tree, so out-of-tree modules
            // keep the default face.
            if (leaves.Count > 0 && module.IsInsideTree())
            {
                var inv = module.GlobalTransform.AffineInverse();
                // This is the mean leaf position in module-local space.
                var at = leaves.Aggregate(Vector3.Zero, (acc, l) => acc + inv * l.GlobalPosition) / leaves.Count;
                // Normalise the mean leaf position by the half-extents; the dominant axis picks the face.
                var local = new Vector3(at.X / (ext.X * 0.5f), at.Y / (ext.Y * 0.5f), at.Z / (ext.Z * 0.5f));
                var abs = local.Abs();
                // Ties favour X, then Y. For example, a normalised position of (0.1, 0.2, -0.95)
                // has its largest magnitude on Z, so the face is (0, 0, -1).
                gateFace = abs.X >= abs.Y && abs.X >= abs.Z ? new Vector3(Mathf.Sign(local.X), 0f, 0f)
                    : abs.Y >= abs.Z ? new Vector3(0f, Mathf.Sign(local.Y), 0f)
                    : new Vector3(0f, 0f, Mathf.Sign(local.Z));
            }
            // Diagnostic print in gate test mode: extents, leaf count, chosen face and mesh bounds.
            if (ShieldGateTest.Mode != null)
            {
                // The box starts empty, so the first mesh seeds it and later ones are merged in.
                // All boxes are expressed in module-local space.
                Aabb meshBox = default; foreach (var mi in module.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
                    meshBox = meshBox.Size == Vector3.Zero ? module.GlobalTransform.AffineInverse() * mi.GlobalTransform * mi.GetAabb() : meshBox.Merge(module.GlobalTransform.AffineInverse() * mi.GlobalTransform * mi.GetAabb());
                GD.Print($"[gate] slot {slot} ext {ext} leaves {leaves.Count} normal {gateFace} visual aabb {meshBox} names {string.Join(",", module.FindChildren("*", "Node", true, false).Select(x => x.Name.ToString()).Where(x => x.Contains("ate", StringComparison.OrdinalIgnoreCase)).Take(20))}");
            }
            // Quad faces +Z in its own mesh, so the rotation takes +Z to gateFace.
            var up = Mathf.Abs(gateFace.Y) > 0.5f ? Vector3.Forward : Vector3.Up;
            // LookingAt points -Z at its target, so aiming at -gateFace leaves the quad's +Z along
            // gateFace.
            var rot = Basis.LookingAt(-gateFace, up);
            // The module extents are projected onto the quad's axes. For ext (10, 5, 15) facing
            // -Z, the largest components are 10 across and 5 upward, so the quad is 9 by 4.3.
            var across = (rot.X * ext).Abs();
            var upward = (rot.Y * ext).Abs();
            var size = new Vector2(Mathf.Max(across.X, Mathf.Max(across.Y, across.Z)) * 0.9f, Mathf.Max(upward.X, Mathf.Max(upward.Y, upward.Z)) * 0.86f);
            // This is the distance from the module centre to the opening face; 7.5 for a Z extent
            // of 15. The quad is placed 0.3 m inside it.
            var gatePlane = Mathf.Abs(gateFace.Dot(ext)) * 0.5f;
            // A negative render priority sorts the gate before other transparent materials at
            // default priority.
            var mat = new ShaderMaterial { Shader = _gateShader, RenderPriority = -2 };
            mat.SetShaderParameter("size", size);
            mat.SetShaderParameter("ripple_k", 0f);
            if (OS.GetEnvironment("BRARATO_LOOKDEV_GATEDEBUG") == "1") mat.SetShaderParameter("tint", new Color(1f, 0f, 1f, 1f));
            var quadMesh = new MeshInstance3D
            {
                Name = "ShieldGate", Mesh = new QuadMesh { Size = Vector2.One }, MaterialOverride = mat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Transform = new Transform3D(rot.Scaled(new Vector3(size.X, size.Y, 1f)), gateFace * (gatePlane - 0.3f)),
            };
            module.AddChild(quadMesh);
            // Every GATE_SEG_ leaf is hidden, including the _OPEN ones that were ignored when
            // choosing the face.
            foreach (var leaf in module.FindChildren("GATE_SEG_*", "Node3D", true, false).OfType<Node3D>()) leaf.Visible = false;
            const string SfxGate = "res://assets/audio/sfx/shield_gate_hum.ogg";
            // Half is kept in metres for the crossing hit test in UpdateShieldGates.
            var gate = new ShieldGate { Quad = quadMesh, Mat = mat, Half = size * 0.5f };
            // Without the dedicated hum, reactor_hum is used quieter and pitched up.
            var useGateSfx = ResourceLoader.Exists(SfxGate);
            if (!GameAssets.Headless)
            {
                var stream = GameAssets.Sfx(useGateSfx ? "shield_gate_hum" : "reactor_hum");
                if (stream != null)
                {
                    // Looping is forced on Ogg streams so the hum keeps playing.
                    if (stream is AudioStreamOggVorbis ogg) ogg.Loop = true;
                    gate.Hum = new AudioStreamPlayer3D { Stream = stream, VolumeDb = useGateSfx ? -10f : -22f, UnitSize = 6f, MaxDistance = 120f, Autoplay = true, PitchScale = useGateSfx ? 1f : 1.4f };
                    quadMesh.AddChild(gate.Hum);
                }
            }
            _gates.Add(gate);
        }
    }

    /// <summary>Advances ripple time (up to its cap) every frame; detects ships crossing a gate only when near.</summary>
    private void UpdateShieldGates(float dt, bool near)
    {
        EnsureShieldGates();
        if (_gates.Count == 0) return;
        for (var g = 0; g < _gates.Count; g++)
        {
            var gate = _gates[g];
            // Ripple time only advances while under 3 s, so it stops shortly past that value until
            // Ripple presumably resets it.
            if (gate.RippleT < 3f) { gate.RippleT += dt; gate.Mat.SetShaderParameter("ripple_t", gate.RippleT); }
            if (!near) continue;
            var rs = RaidSession.Current;
            if (rs == null) continue;
            // Quad-local: a ship has crossed when the Z of its centre of mass flips sign.
            // Drop the quad's size scale so local coordinates stay in metres.
            var qt0 = gate.Quad.GlobalTransform;
            // Orthonormalising strips the size scale baked into the quad, so local X/Y/Z are in
            // metres and comparable with Half.
            qt0 = new Transform3D(qt0.Basis.Orthonormalized(), gate.Quad.GlobalPosition);
            var gateXform = qt0.AffineInverse();
            foreach (var (nid, ball) in rs.ShipNodes)
            {
                // The ship that owns these gates never triggers its own ripple.
                if (ball.Visual == this) continue;
                var local = gateXform * (ball.GlobalTransform * ball.Ship.Com);
                // Ships beyond 60 m lose their side record. A ship returning from far away
                // therefore cannot register a crossing from a stale side.
                if (Mathf.Abs(local.Z) > 60f) { _gateSide.Remove((g, nid)); continue; }
                var side = Mathf.Sign(local.Z);
                // A crossing needs a previous record with a different, non-zero sign, and a hit
                // inside the gate rectangle plus a 2 m margin.
                if (_gateSide.TryGetValue((g, nid), out var prev) && prev != side && side != 0f
                    && Mathf.Abs(local.X) <= gate.Half.X + 2f && Mathf.Abs(local.Y) <= gate.Half.Y + 2f)
                {
                    // Bounds are inclusive cell indices, hence +1. The ripple radius is 1.25 times
                    // the larger of the X and Y sizes.
                    var bb = ball.Ship.Stats.BoundsMax - ball.Ship.Stats.BoundsMin + Int3.One;
                    Ripple(gate, new Vector2(local.X, local.Y), 2.2f, 1.25f * Mathf.Max(bb.X, bb.Y));
                    const string SfxGatePass = "res://assets/audio/sfx/shield_gate_pass.ogg";
                    var useGatePass = ResourceLoader.Exists(SfxGatePass);
                    GameAssets.Play3D(gate.Quad, useGatePass ? "shield_gate_pass" : "vent_air", ball.GlobalPosition, useGatePass ? -4f : -6f);
                }
                // The side is recorded even when it is zero. A ship exactly on the plane is then
                // compared against zero on the next frame.
                _gateSide[(g, nid)] = side;
            }
        }
    }

    /// <summary>Bounds of a slot's meshes plus the hull skin pieces that cover its cells; null if the slot is empty.</summary>
    public Aabb? SlotBounds(int slot)
    {
        // An unknown slot returns null rather than an empty box.
        if (!_slots.TryGetValue(slot, out var cell)) return null;
        Aabb? box = null;
        CollectMeshBounds(cell, Transform3D.Identity, ref box);
        // Only the most recent hull skin set is considered.
        var hs = _skin?.Last;
        if (hs != null)
        {
            // Include hull skin pieces that depend on this module's cells.
            var bp = Blueprint;
            // A ShipGrid is rebuilt from the blueprint on every call to find the cells the module
            // occupies.
            if (bp != null && new ShipGrid(bp.Modules, GameData.Modules).Modules.TryGetValue(slot, out var mod))
            {
                var cells = new HashSet<Int3>(mod.Cells);
                var corner = 1.25f;
                // Each skin piece is approximated by a 2.5 m cube centred on its origin.
                var cornerBox = new Aabb(-Vector3.One * corner, Vector3.One * corner * 2f);
                foreach (var piece in hs.Pieces)
                    if (piece.Deps.Any(cells.Contains)) CollectBounds(_skin!.Transform * piece.Xform * cornerBox, ref box);
            }
        }
        return box;
    }

    /// <summary>Merge static meshes into one instance after building.</summary>
    public bool MergeStatic { get; set; }
    /// <summary>
    /// Used as the merged mesh's visibility range end when the hull skin is absent.
    /// </summary>
    public float MergedRangeEnd { get; set; }
    /// <summary>
    /// Only feeds the cache key in this code.
    /// </summary>
    public bool MergeSkipInterior { get; set; }

    /// <summary>Drops all cached merged meshes.</summary>
    public static void ClearMergeCache() => MergeCache.Clear();

    /// <summary>The merged static mesh, if any.</summary>
    public ArrayMesh? MergedMesh => _merged?.Mesh as ArrayMesh;

    /// <summary>Merge cache key: skin state + per-module (slot, id, pos, rot), order-independent.</summary>
    private string MergeKey()
    {
        // Sorting by slot makes the key independent of blueprint order. The skin flags and filter
        // key separate variants of the same layout.
        var sb = new StringBuilder();
        sb.Append(SkinEnabled).Append('|').Append(MergeSkipInterior).Append('|').Append(_skin != null).Append('|').Append(_filterKey).Append('|');
        foreach (var pm in (Blueprint?.Modules ?? new List<PlacedModule>()).OrderBy(m => m.Slot))
            sb.Append(pm.Slot).Append(':').Append(pm.ModuleId).Append('@').Append(pm.Position).Append('r').Append(pm.Rotation).Append(';');
        return sb.ToString();
    }

    /// <summary>Removes and frees all collision objects under a node.</summary>
    private static void StripCollision(Node n)
    {
        // Collision nodes are removed with their whole subtree; recursion continues only into
        // other children.
        foreach (var c in n.GetChildren(false))
        {
            if (c is CollisionObject3D) { n.RemoveChild(c); c.QueueFree(); }
            else StripCollision(c);
        }
    }

    /// <summary>Shares one instance among unsaved materials that look the same, so their surfaces group together.</summary>
    private static Material Canonical(Material m, Dictionary<string, Material> seen)
    {
        // Saved resources are already shared by path, so only unsaved 3D base materials are
        // deduplicated.
        if (m is not BaseMaterial3D b || b.ResourcePath.Length > 0) return m;
        var key = $"{b.ResourceName}|{b.AlbedoColor}|{b.AlbedoTexture?.GetRid()}|{b.Metallic}|{b.Roughness}|{b.EmissionEnabled}|{b.Emission}|{b.EmissionEnergyMultiplier}|{b.Transparency}|{b.NormalTexture?.GetRid()}";
        // The first material seen with a given key becomes the shared instance for all later
        // matches.
        return seen.TryGetValue(key, out var c) ? c : (seen[key] = b);
    }
    /// <summary>
    /// Returns 0 when nothing has been merged.
    /// </summary>
    public int MergedSurfaces => _merged?.Mesh?.GetSurfaceCount() ?? 0;

    /// <summary>Hull set loads on a worker — collect+transform stays on the main thread; only the float crunching moves. Default off.</summary>
    public bool MergeAsync { get; set; }

    private void MergeStaticMeshes()
    {
        // Incrementing the generation makes any earlier pending ApplyMerge discard its result.
        _merged = null;
        var gen = ++_mergeGen;
        if (!MergeStatic) return;
        var exclude = new HashSet<Node>();
        // Turret yaw nodes and damage nodes are excluded so they can still move or change after
        // the merge.
        foreach (var t in _turrets) exclude.Add(t.Yaw);
        foreach (var d in _damage.Values) exclude.Add(d);
        var key = MergeKey();
        var groupOf = new Dictionary<Material, int>();
        var mats = new List<Material>();
        var canonical = new Dictionary<string, Material>();                    // collectors are all local closures over these.
        var hidden = new List<Node3D>();
        var merged = new List<MeshInstance3D>();
        var jobs = new List<MergeJob>();
        void CollectGeo(Node3D n, Transform3D xform)
        {
            foreach (var child in n.GetChildren())
            {
                // The continue statements also skip recursion, so excluded and collision subtrees
                // contribute nothing.
                if (child is VisualInstance3D v && exclude.Contains((Node)child)) continue; // targeting anchors stay movable.
                if (child is CollisionObject3D) continue;
                switch (child)
                {
                    case MultiMeshInstance3D mm when mm.Multimesh?.Mesh != null:
                        {
                            var mesh = mm.Multimesh.Mesh; var x = xform * mm.Transform; int group;
                            for (int s = 0, sc = mesh.GetSurfaceCount(); s < sc; s++)
                            { var sm = Canonical(mm.MaterialOverride ?? mesh.SurfaceGetMaterial(s), canonical); if (!groupOf.TryGetValue(sm, out group)) { group = mats.Count; groupOf[sm] = group; mats.Add(sm); } for (int i = 0, ic = mm.Multimesh.VisibleInstanceCount < 0 ? mm.Multimesh.InstanceCount : mm.Multimesh.VisibleInstanceCount; i < ic; i++) jobs.Add(new MergeJob { Mesh = mesh, Surface = s, Mat = sm, Group = group, Xform = x * mm.Multimesh.GetInstanceTransform(i) }); }
                            // Multimeshes are freed with the merge but do not count toward the
                            // threshold below.
                            hidden.Add(mm);
                        }
                        break;
                    case MeshInstance3D mi when mi.Mesh != null:
                        { var x = xform * mi.Transform; merged.Add(mi); int group;
                            for (int s = 0, sc = mi.Mesh.GetSurfaceCount(); s < sc; s++) { var sm = Canonical(mi.GetActiveMaterial(s) ?? mi.Mesh.SurfaceGetMaterial(s), canonical); if (!groupOf.TryGetValue(sm, out group)) { group = mats.Count; groupOf[sm] = group; mats.Add(sm); } jobs.Add(new MergeJob { Mesh = mi.Mesh, Surface = s, Mat = sm, Group = group, Xform = x }); }
                        }
                        break;
                }
                // Transforms accumulate down the tree, so each job carries a transform relative to
                // the slot cells' parent.
                if (child is Node3D k) CollectGeo(k, xform * k.Transform);
            }
        }
        foreach (var cell in _slots.Values) CollectGeo(cell, cell.Transform);
        // With fewer than four mesh instances, merging is not attempted.
        if (merged.Count < 4) return;
        // With the skin present, the merge always fades at 850 m.
        float end = SkinEnabled && _skin != null ? 850f : MergedRangeEnd;
        // A cache hit reuses the meshes built for an identical key.
        if (MergeCache.TryGetValue(key, out var cached)) { ApplyMerge(gen, cached.Item1, cached.Item2, merged, hidden, end); return; }
        if (!MergeAsync)
        {
            var (am, pm) = MergeIO.Go(jobs);
            MergeCache[key] = (am, pm);
            ApplyMerge(gen, am, pm, merged, hidden, end);
            return;
        }
        // Worker: pure float crunching. Everything else is main-thread-only.
        var src = new List<(SurfaceData Data, Transform3D Xform, int Group, Color? Proxy)>(jobs.Count);
        foreach (var j in jobs)
        {
            Color? px = null;
            // Only opaque ArrayMesh surfaces get a proxy colour. Textured albedo is darkened to 55
            // % to approximate the texture, and alpha is forced to 1.
            if (j.Mesh is ArrayMesh && !(j.Mat is BaseMaterial3D tm && tm.Transparency != BaseMaterial3D.TransparencyEnum.Disabled))
            { var c = j.Mat is BaseMaterial3D bm ? bm.AlbedoColor * (bm.AlbedoTexture == null ? 1f : 0.55f) : new Color(0.4f, 0.42f, 0.45f, 1f); c.A = 1f; px = c; }
            src.Add((SurfaceData.Get(j.Mesh, j.Surface), j.Xform, j.Group, px));
        }
        var groupCount = mats.Count;
        // The continuation is deferred back to the main thread, where the resources are created.
        Task.Run(() => CpuMerge(src, groupCount)).ContinueWith(t => Callable.From(() =>
        {
            // The node may have been freed or removed while the worker ran.
            if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
            var (am, pm) = (t.Result.ToMesh(mats), t.Result.ToProxy(ProxyMaterial));
            MergeCache[key] = (am, pm);
            ApplyMerge(gen, am, pm, merged, hidden, end);
        }).CallDeferred());
    }

    /// <summary>Worker half: cook Array[]s per group (GPU surface cap) + combined proxy colour mesh.</summary>
    private static CpuMergeResult CpuMerge(List<(SurfaceData Data, Transform3D Xform, int Group, Color? Proxy)> src, int groupCount)
    {
        // The first pass decides which optional channels each group needs. If any surface in a
        // group has UVs, every vertex in that group gets one.
        var gv = new GroupBuf[groupCount];
        foreach (var (sd, _, g, _) in src)
        { var b = gv[g] ??= new GroupBuf(); b.HasT |= sd.T != null; b.HasUV |= sd.UV != null; b.HasUV2 |= sd.UV2 != null; b.HasC |= sd.C != null; }
        var proxy = new GroupBuf();                                             // proxy colour mesh buffers.
        foreach (var (sd, x, g, px) in src)
        {
            var b = gv[g];
            int vb = b.V.Count, n = sd.V.Length;
            // The inverse transpose keeps normals perpendicular under non-uniform scale.
            var rot = x.Basis.Inverse().Transposed();
            for (int i = 0; i < n; i++)
            {
                b.V.Add(x * sd.V[i]);
                b.N.Add(sd.N != null && i < sd.N.Length ? (rot * sd.N[i]).Normalized() : Vector3.Up);
                if (b.HasT)
                {
                    // The tangent xyz is rotated and renormalised, while w, the binormal sign, is
                    // copied. Missing tangents become (1, 0, 0, 1).
                    if (sd.T != null && i * 4 + 3 < sd.T.Length) { var tb = x.Basis * new Vector3(sd.T[i * 4], sd.T[i * 4 + 1], sd.T[i * 4 + 2]); var tn = tb.Normalized(); b.T.Add(tn.X); b.T.Add(tn.Y); b.T.Add(tn.Z); b.T.Add(sd.T[i * 4 + 3]); }
                    else { b.T.Add(1); b.T.Add(0); b.T.Add(0); b.T.Add(1); }
                }
                // Missing channels are padded with defaults so every array stays aligned with the
                // vertex list.
                if (b.HasUV) b.UV.Add(sd.UV != null && i < sd.UV.Length ? sd.UV[i] : Vector2.Zero);
                if (b.HasUV2) b.UV2.Add(sd.UV2 != null && i < sd.UV2.Length ? sd.UV2[i] : Vector2.Zero);
                if (b.HasC) b.C.Add(sd.C != null && i < sd.C.Length ? sd.C[i] : Colors.White);
            }
            // Indices are offset by the group's prior vertex count; with 100 existing vertices,
            // index 0 becomes 100.
            foreach (var i in sd.I) b.I.Add(vb + i);
            // Proxy normals use the plain basis rather than the inverse transpose used above.
            if (px is { } c) { int pb = proxy.V.Count; for (int i = 0; i < n; i++) { proxy.V.Add(x * sd.V[i]); proxy.N.Add((x.Basis * (sd.N != null && i < sd.N.Length ? sd.N[i] : Vector3.Up)).Normalized()); proxy.C.Add(c); } foreach (var i in sd.I) proxy.I.Add(pb + i); }
        }
        return new CpuMergeResult(gv, proxy);
    }

    private static StandardMaterial3D? _proxyMatShared;
    /// <summary>
    /// One material is shared by every proxy, and it takes albedo from vertex colours.
    /// </summary>
    private static StandardMaterial3D ProxyMaterial => _proxyMatShared ??= new StandardMaterial3D { VertexColorUseAsAlbedo = true, Roughness = 0.7f, Metallic = 0.3f };

    private void ApplyMerge(int gen, ArrayMesh am, ArrayMesh? pm, List<MeshInstance3D> merged, List<Node3D> hidden, float end)
    {
        // A result from an older generation, or arriving after removal, is dropped.
        if (gen != _mergeGen || !GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
        // Sources are detached before QueueFree so they stop drawing this frame.
        foreach (var mi in merged) if (GodotObject.IsInstanceValid(mi)) { mi.GetParent()?.RemoveChild(mi); mi.QueueFree(); }
        foreach (var n in hidden) if (GodotObject.IsInstanceValid(n)) { n.GetParent()?.RemoveChild(n); n.QueueFree(); }
        bool withProxy = pm != null;
        _merged = new MeshInstance3D
        {
            Name = "MergedStatic", Mesh = am,
            VisibilityRangeEnd = withProxy ? 220f : end, VisibilityRangeEndMargin = withProxy ? 20f : 0f,
        };
        AddChild(_merged);
        if (pm is not null)
        {
            // Beyond 220 m the single vertex-coloured proxy mesh takes over.
            AddChild(new MeshInstance3D { Name = "MergedProxy", Mesh = pm, VisibilityRangeBegin = 220f, VisibilityRangeBeginMargin = 20f, VisibilityRangeEnd = end, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        }
        // Remaining per-cell geometry without a range end fades out with the merge.
        foreach (var cell in _slots.Values)
            foreach (var gi in cell.FindChildren("*", "GeometryInstance3D", true, false).OfType<GeometryInstance3D>())
                if (gi.VisibilityRangeEnd <= 0 && end > 0) gi.VisibilityRangeEnd = end;
        // Logging happens only when the diagnostic environment variable is set.
        if (System.Environment.GetEnvironmentVariable("BRARATO_MERGE_DIAG") != null) Log.Info("merge", $"merged {merged.Count} meshes into {am.GetSurfaceCount()} surfaces");
    }

    /// <summary>Provider mesh → solid-color proxy geometry for distant merges (skips anything not ArrayMesh / not opaque — those stay close-range only).</summary>
    private static void AppendProxyTo(Mesh mesh, int s, Transform3D x, Material? mat, List<Vector3> pv, List<Vector3> pn, List<Color> pc, List<int> pi)
    {
        // Non-ArrayMesh and transparent surfaces are skipped, as in the worker path.
        if (mesh is not ArrayMesh am || mat is BaseMaterial3D { Transparency: not BaseMaterial3D.TransparencyEnum.Disabled }) return;
        var surf = am.SurfaceGetArrays(s);
        var verts = surf[(int)Mesh.ArrayType.Vertex].AsVector3Array();
        var nrm = surf[(int)Mesh.ArrayType.Normal].VariantType == Variant.Type.Nil ? new Vector3[verts.Length] : surf[(int)Mesh.ArrayType.Normal].AsVector3Array();
        // Unindexed surfaces get sequential indices so every vertex is used once.
        var idx = surf[(int)Mesh.ArrayType.Index].VariantType == Variant.Type.Nil ? Enumerable.Range(0, verts.Length).ToArray() : surf[(int)Mesh.ArrayType.Index].AsInt32Array();
        var col = mat is BaseMaterial3D bm ? bm.AlbedoColor * (bm.AlbedoTexture == null ? 1f : 0.55f) : new Color(0.4f, 0.42f, 0.45f, 1f);
        int vb = pv.Count;
        // The three-argument Color sets alpha to 1, dropping any material alpha.
        for (int i = 0; i < verts.Length; i++) { pv.Add(x * verts[i]); pn.Add((x.Basis * (i < nrm.Length ? nrm[i] : Vector3.Up)).Normalized()); pc.Add(new Color(col.R, col.G, col.B)); }
        // As in CpuMerge, indices are offset by the vertex count before this surface.
        foreach (var i in idx) pi.Add(vb + i);
    }
}
