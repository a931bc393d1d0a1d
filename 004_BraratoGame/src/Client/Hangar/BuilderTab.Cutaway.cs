using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Brarato.Game.Client.Hangar;

/// <summary>Cut-away reveal: the selected slice is scissored out of the geometry on screen. Each
/// mesh's material is swapped for a ShaderMaterial that carries the original's values (albedo, ORM,
/// normal, emission) plus the clip uniforms and the original's shade mode. The plane is either one
/// interior layer (TOP) or a vertical plane (SIDE / FRONT).</summary>
public partial class BuilderTab
{
    /// <summary>Apply the cutaway: hide the skin, clip every tree and place the plane.</summary>
    private void ApplyCutaway()
    {
        if (!_cutaway)
        {
            return;
        }

        long sw = Stopwatch.GetTimestamp();
        if (_visual.Skin is { } skin)
        {
            skin.Visible = false;
        }

        // Entries whose node was freed or is queued for deletion are dropped first, so the restore
        // list only holds nodes that can still take their material back.
        _cutSwapped.RemoveAll(s => !GodotObject.IsInstanceValid(s.Item1) || s.Item1.IsQueuedForDeletion());
        ClipTree(_visual);
        ClipTree(_overlayRoot);
        ClipTree(_flagRoot);
        UpdateCutPlane();
        CutawayLastMs = (Stopwatch.GetTimestamp() - sw) * 1000.0 / Stopwatch.Frequency;
        if (Args.Has("--perf-build"))
        {
            Log.Info("perf-build", $"cutaway pass {CutawayLastMs:0.0} ms ({_cutMats.Count} clip materials, {_cutSwapped.Count} swaps), shell {_visual.LastBuildMs:0.0} ms");
        }
    }

    private void CutawayLayerChanged()
    {
        if (_cutaway)
        {
            UpdateCutPlane();
        }
    }

    /// <summary>Suspend or resume the cut (and the rooms with it), then reassert the plane.</summary>
    private void CutawaySuspend(bool suspend)
    {
        _cutSuspended = suspend;
        RoomsSuspend(suspend);
        if (_cutaway)
        {
            UpdateCutPlane();
        }
    }

    /// <summary>Undo the clip: restore every remembered material, unhide what was hidden and drop
    /// the marks.</summary>
    private void RestoreCutaway()
    {
        foreach (var (node, slot, mat) in _cutSwapped)
        {
            if (!GodotObject.IsInstanceValid(node))
            {
                continue;
            }

            if (slot < 0)
            {
                node.MaterialOverride = mat;
            }
            else if (node is MeshInstance3D m && slot < m.GetSurfaceOverrideMaterialCount())
            {
                m.SetSurfaceOverrideMaterial(slot, mat);
            }
        }

        _cutSwapped.Clear();
        foreach (var gi in from g in _cutHidden where GodotObject.IsInstanceValid(g) select g)
        {
            gi.Visible = true;
        }

        _cutHidden.Clear();
        // The node is freed later. Clearing the reference keeps new marks from being added to it.
        _cutMarks?.QueueFree();
        _cutMarks = null;
        CutawayMarks = default;
    }

    private void ClipSubtree(Node n)
    {
        if (n is GeometryInstance3D g)
        {
            ClipNode(g);
        }

        ClipTree(n);
    }

    private void ClipTree(Node n)
    {
        foreach (var child in n.GetChildren())
        {
            if (child.IsQueuedForDeletion() || child is HullSkinView)
            {
                continue;
            }

            if (child is GeometryInstance3D g)
            {
                ClipNode(g);
            }

            ClipTree(child);
        }
    }

    private void ClipNode(GeometryInstance3D gi)
    {
        var ov = gi.MaterialOverride;
        if (ov != null)
        {
            // A material already in _cutSet is a clip material from an earlier pass. Recording it
            // as the original would make a later restore put the clip material back, so it is left
            // alone.
            if (!_cutSet.Contains(ov) && ClipOf(ov) is { } cm)
            {
                _cutSwapped.Add((gi, -1, ov));
                gi.MaterialOverride = cm;
            }
            else if (!_cutSet.Contains(ov))
            {
                HideIfAbove(gi);
            }

            return;
        }

        if (gi is not MeshInstance3D mi || mi.Mesh is not { } mesh)
        {
            return;
        }

        // Check every surface.
        bool hlod = false;
        for (int s = 0; s < mesh.GetSurfaceCount(); s++)
        {
            var om = mi.GetSurfaceOverrideMaterial(s);
            if ((om ?? mesh.SurfaceGetMaterial(s)) is not { } m || _cutSet.Contains(m))
            {
                continue;
            }

            if (ClipOf(m) is { } cm)
            {
                // The previous surface override is stored, not the resolved material. When it was
                // null, restore clears the override and the mesh's own surface material shows
                // again.
                _cutSwapped.Add((mi, s, om));
                mi.SetSurfaceOverrideMaterial(s, cm);
            }
            // No compatible shader form: the node falls back to HideIfAbove as a whole.
            else
            {
                // A single surface with no clip form is enough to send the whole node to the hide
                // test.
                hlod = true;
            }
        }

        if (hlod)
        {
            HideIfAbove(mi);
        }
    }

    /// <summary>Fallback for un-clippable materials: hide the node outright when its whole box sits
    /// on the far side of the plane.</summary>
    private void HideIfAbove(GeometryInstance3D gi)
    {
        var ab = gi.GetAabb();
        // Nodes that are already invisible are skipped, so a node hidden for some other reason
        // never enters _cutHidden and is never unhidden by restore. Zero-size boxes are skipped
        // too.
        if (!gi.Visible || _cutPlane is not { } cut || ab.Size == Vector3.Zero)
        {
            return;
        }

        var (plane, _) = cut;
        // The world box encloses the transformed local box. Taking the smallest projection over
        // its 8 corners means the node is hidden only when every corner lies past the plane.
        var end = gi.GlobalTransform * ab;
        var n = new Vector3(plane.X, plane.Y, plane.Z);
        float min = float.MaxValue;
        for (int c = 0; c < 8; c++)
        {
            min = Mathf.Min(min, n.Dot(end.GetEndpoint(c)));
        }

        if (min > plane.W)
        {
            gi.Visible = false;
            _cutHidden.Add(gi);
        }
    }

    /// <summary>Local Y of the middle of the selected layer.</summary>
    private float CutLocalY => (_layer + 0.5f) * 2.5f;

    private ShaderMaterial? ClipOf(Material m)
    {
        // Only depth-tested base materials get a clip form; everything else falls to HideIfAbove.
        if (m is not BaseMaterial3D b || b.NoDepthTest)
        {
            return null;
        }

        // Depth-prepass transparency is treated as alpha, so the clip material blends.
        var dblend = b.Transparency == BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass;
        bool alpha = dblend || b.Transparency == BaseMaterial3D.TransparencyEnum.Alpha;
        // Clip materials are cached per source material, so meshes that share a material also
        // share one clip material.
        if (_cutMats.TryGetValue((m, alpha), out var cached))
        {
            return cached;
        }

        bool unshaded = b.ShadingMode == BaseMaterial3D.ShadingModeEnum.Unshaded;
        var mat = new ShaderMaterial { Shader = CutShader(alpha, unshaded), ResourceName = m.ResourceName + "_cut" };
        mat.SetShaderParameter("albedo", b.AlbedoColor);
        mat.SetShaderParameter("has_albedo", b.AlbedoTexture != null);
        mat.SetShaderParameter("tex_albedo", b.AlbedoTexture);
        var orm = m as OrmMaterial3D;
        var ormTex = orm?.OrmTexture;
        mat.SetShaderParameter("has_orm", ormTex != null);
        mat.SetShaderParameter("tex_orm", ormTex);
        mat.SetShaderParameter("has_normal", b.NormalEnabled && b.NormalTexture != null);
        mat.SetShaderParameter("tex_normal", b.NormalTexture);
        mat.SetShaderParameter("metallic", b.Metallic);
        mat.SetShaderParameter("roughness", b.Roughness);
        mat.SetShaderParameter("normal_scale", b.NormalScale);
        mat.SetShaderParameter("uv1_scale", b.Uv1Scale);
        mat.SetShaderParameter("uv1_offset", b.Uv1Offset);
        mat.SetShaderParameter("triplanar", b.Uv1Triplanar);
        mat.SetShaderParameter("tri_sharp", b.Uv1TriplanarSharpness);
        // The scissor threshold applies only in AlphaScissor mode. Every other mode gets 0.
        mat.SetShaderParameter("alpha_scissor", b.Transparency == BaseMaterial3D.TransparencyEnum.AlphaScissor ? b.AlphaScissorThreshold : 0f);
        // Emission carries over, so parts that glow in the original still glow when cut.
        bool em = b.EmissionEnabled;
        // The energy multiplier is folded into the colour. A disabled emission becomes black.
        mat.SetShaderParameter("emission", em ? b.Emission * b.EmissionEnergyMultiplier : Colors.Black);
        mat.SetShaderParameter("has_emission_tex", em && b.EmissionTexture != null);
        mat.SetShaderParameter("tex_emission", b.EmissionTexture);
        // A material created mid-pass takes the current plane at once rather than shader defaults
        // until the next plane update.
        if (_cutPlane is var (plane, floor))
        {
            SetPlane(mat, plane, floor);
        }

        _cutMats[(m, alpha)] = mat;
        // Membership in _cutSet is how clip materials are recognised everywhere else.
        _cutSet.Add(mat);
        return mat;
    }

    private static void SetPlane(ShaderMaterial c, Vector4 plane, float floor)
    {
        c.SetShaderParameter("cut_plane", plane);
        c.SetShaderParameter("floor_d", floor);
    }

    /// <summary>Point the scissor at the selected slice (or switch it off) and hand the new plane to
    /// every clip material.</summary>
    private void UpdateCutPlane()
    {
        var basis = _visual.GlobalTransform;
        var (n, p, along) = CutLocal();
        // The normal is renormalised because the visual's basis may be scaled. Then d is in world
        // units, so one layer step moves it by 2.5 times the scale.
        var dirW = (basis.Basis * n).Normalized();
        bool off = !_cutaway || _cutSuspended;
        // When the cut is off or suspended, d = 1e6 and floor = -1e6 push the plane out of reach.
        // The self-test reads W > 100000 as "uncut".
        float d = off ? 1e6f : dirW.Dot(basis * p);
        float floor = off ? -1e6f : dirW.Dot(basis * (p - n * along));
        var plane = new Vector4(dirW.X, dirW.Y, dirW.Z, d);
        _cutPlane = (plane, floor);
        foreach (var c in _cutMats.Values)
        {
            SetPlane(c, plane, floor);
        }

        // Hidden nodes depend on the plane position: unhide them and re-scan each time.
        foreach (var gi in from g in _cutHidden where GodotObject.IsInstanceValid(g) select g)
        {
            gi.Visible = true;
        }

        _cutHidden.Clear();
        if (!off)
        {
            HideAboveTree(_visual);
        }

        BuildCutMarks(off);
    }

    private void HideAboveTree(Node n)
    {
        foreach (var child in n.GetChildren())
        {
            if (child.IsQueuedForDeletion() || child is HullSkinView)
            {
                continue;
            }

            // Clipped nodes are cut by their shader. Only nodes with an un-clippable surface get
            // the whole-node hide test.
            if (child is GeometryInstance3D g && !IsClipped(g))
            {
                HideIfAbove(g);
            }

            HideAboveTree(child);
        }
    }

    private bool IsClipped(GeometryInstance3D gi)
    {
        var ov = gi.MaterialOverride;
        if (ov != null)
        {
            return _cutSet.Contains(ov);
        }

        if (gi is not MeshInstance3D mi || mi.Mesh is not { } mesh)
        {
            // A node with no mesh has nothing to draw, so it counts as clipped and is never
            // hidden.
            return true;
        }

        for (int s = 0; s < mesh.GetSurfaceCount(); s++)
        {
            if ((mi.GetSurfaceOverrideMaterial(s) ?? mesh.SurfaceGetMaterial(s)) is { } m && !_cutSet.Contains(m))
            {
                return false;
            }
        }

        return true;
    }

    // --- Cut marks ---

    private static StandardMaterial3D MarkMat(Color c) => new()
    {
        AlbedoColor = c, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, EmissionEnabled = true, Emission = c, EmissionEnergyMultiplier = 1.5f
    };

    /// <summary>Overlay drawn on the cut layer, parented to the build root:
    /// green = door, red = wall between spaces that are not connected, amber = hatch at a link mouth.
    /// Side and front cuts hand over to BuildSideMarks.</summary>
    private void BuildCutMarks(bool off)
    {
        void Bar(Vector3 ax, Vector3 nrm, float across, float along, float ay, Material mat)
        {
            // The bar's length runs along the normal. For an X normal that is X; otherwise it is
            // Z. "across" takes the other horizontal axis, and ay is the height.
            var size = Mathf.Abs(nrm.X) > 0.5f ? new Vector3(along, ay, across) : new Vector3(across, ay, along);
            _cutMarks!.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = size }, MaterialOverride = mat, Position = ax,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            });
        }

        // Marks are rebuilt from scratch on every plane update, and the counts reset, so stale
        // marks from another layer never linger.
        _cutMarks?.QueueFree();
        _cutMarks = null;
        CutawayMarks = default;
        if (off || _bp.Modules.Count == 0)
        {
            return;
        }

        _cutMarks = new Node3D { Name = "CutawayMarks" };
        Screen.Stage.BuildRoot.AddChild(_cutMarks);
        _cutMarks.Transform = _visual.Transform; // same transform as the visual
        // Mark materials are made once and reused across rebuilds.
        _cutDoorMat ??= MarkMat(new Color(0.25f, 1f, 0.45f));
        _cutWallMat ??= MarkMat(new Color(1f, 0.22f, 0.18f));
        _cutHatchMat ??= MarkMat(new Color(1f, 0.72f, 0.15f));
        var g = new InteriorGrid(new ShipGrid(_bp, GameData.Modules));
        if (_cutAxis != CutAxis.Top)
        {
            BuildSideMarks(g);
            return;
        }

        // The layer height matches the 2.5 used by CutLocalY; lift is half a layer.
        float rise = 2.5f, lift = rise / 2f;
        int nDoor = 0, nHatch = 0, nWall = 0;

        // Doors on this layer.
        foreach (var p in InteriorPassages.Of(g))
        {
            if (p.A.Y != _layer)
            {
                continue;
            }

            Bar(p.Floor + new Vector3(0, 0.08f, 0), p.Normal, 1.2f, 0.50f, 0.06f, _cutDoorMat!); // sill pad
            Bar(p.Floor + new Vector3(0, lift + 0.03f, 0), p.Normal, 1.3f, 0.32f, 0.05f, _cutDoorMat!); // lintel
            nDoor++;
        }

        // Hatch rings at link mouths on this layer.
        var mouths = new HashSet<(Int3 Cell, bool Lower)>();
        foreach (var link in g.Links)
        {
            (Int3 mouth, bool lower) = link.Lower.Y == _layer ? (link.Lower, true) : link.Upper.Y == _layer ? (link.Upper, false) : (new Int3(int.MinValue, 0, 0), false);
            if (mouth.X == int.MinValue || !mouths.Add((mouth, lower)))
            {
                continue;
            }

            var at = InteriorGrid.FloorPos(mouth) + new Vector3(0, lift + 0.05f, 0);
            _cutMarks.AddChild(new MeshInstance3D { Mesh = HatchRing, MaterialOverride = _cutHatchMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Position = at });
            // A mouth at the link's lower end shows the up arrow.
            _cutMarks.AddChild(new MeshInstance3D { Mesh = lower ? HatchUp : HatchDown, MaterialOverride = _cutHatchMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Position = at + new Vector3(0, 0.2f, 0) });
            nHatch++;
        }

        // Walls: walkable neighbours that belong to different connected spaces.
        var comp = new Dictionary<Int3, int>();
        var dirs = InteriorShellGeometry.Dirs;
        // The fixed Y, X, Z order keeps component ids the same between rebuilds of the same ship.
        foreach (var c in g.Walkable.OrderBy(c => c.Y).ThenBy(c => c.X).ThenBy(c => c.Z))
        {
            if (comp.ContainsKey(c))
            {
                continue;
            }

            // Ids run 0, 1, 2, … in the order spaces are first reached.
            int id = comp.Count == 0 ? 0 : comp.Values.Max() + 1;
            comp[c] = id;
            var queue = new Queue<Int3>([c]);
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                foreach (var d in dirs)
                {
                    var n = cur + d;
                    // Flood fill through directly connected walkable neighbours; each connected
                    // space gets one id.
                    if (g.IsWalkable(n) && !comp.ContainsKey(n) && g.Connected(cur, n))
                    {
                        comp[n] = id;
                        queue.Enqueue(n);
                    }
                }
            }
        }

        foreach (var c in g.Walkable.Where(c => c.Y == _layer))
        {
            // Only the +X and +Z neighbours are checked, so each adjacent pair is tested once.
            foreach (var d in new[] { new Int3(1, 0, 0), new Int3(0, 0, 1) })
            {
                var n = c + d;
                // Every walkable cell has an id from the fill, so comp[n] is present here.
                // Adjacent cells of the same space that are not directly joined get no wall.
                if (!g.IsWalkable(n) || g.Connected(c, n) || comp[c] == comp[n])
                {
                    continue;
                }

                var nrm = new Vector3(d.X, d.Y, d.Z);
                // Half a cell along the normal puts the bar on the shared edge. It is 2.25 long
                // (0.9 × 2.5).
                Bar(InteriorGrid.FloorPos(c) + nrm * (rise / 2f) + new Vector3(0, lift + 0.03f, 0), nrm, rise * 0.9f, 0.30f, 0.06f, _cutWallMat!);
                nWall++;
            }
        }

        CutawayMarks = (nDoor, nHatch, nWall);
    }

    /// <summary>Clip shader per blend mode + shade mode; material values ride uniforms.</summary>
    private static Shader CutShader(bool alpha, bool unshaded)
    {
        if (CutShaders.TryGetValue((alpha, unshaded), out var s))
        {
            return s;
        }

        // Back faces are drawn so the inside of cut geometry shows. Alpha variants blend and skip
        // depth writes.
        var render = "cull_disabled" + (alpha ? ", blend_mix, depth_draw_never" : "") + (unshaded ? ", unshaded" : "");
        // One compiled shader per (alpha, unshaded) pair is shared by every clip material with
        // those modes.
        s = new Shader { Code = CutShaderCode.Replace("RENDER_MODE", render, StringComparison.Ordinal).Replace("ALPHA_ON", alpha ? "1" : "0", StringComparison.Ordinal) };
        CutShaders[(alpha, unshaded)] = s;
        return s;
    }

    // --- Self-test ---

    private async Task<(bool Ok, string Log)> CutawaySelfTest()
    {
        var t = this;
        bool was = _cutaway;
        int layer0 = _layer;
        var axis0 = _cutAxis;
        // The axis is forced to top here and put back, and saved, at the end.
        _cutAxis = CutAxis.Top; // the invariants below are top-cut's mechanics
        var log = new List<string>();
        bool ok = true;
        var assert = new Action<string, bool, string>((name, pass, note) =>
        {
            log.Add($":{name}:{note}");
            if (!pass)
            {
                ok = false;
            }
        });

        // Cutaway on: skin hidden, materials clipped, pass within 20 ms.
        t.SetCutaway(false);
        // Off, flush, then on again with two frames after each, so the checks start from a fresh
        // clip pass.
        t.FlushShell();
        await t.Frames(2);
        t.SetCutaway(true);
        t.FlushShell();
        await t.Frames(2);
        assert("skin_hidden", t._visual.Skin is not { Visible: true }, "");
        assert("clipped", t._cutSwapped.Count > 0 && t._cutMats.Count > 0, $"{t._cutSwapped.Count} swaps / {t._cutMats.Count} mats");
        t.Changed(false);
        t.FlushShell();
        assert("pass_ms", t.CutawayLastMs <= 20, $"cut {t.CutawayLastMs:0.0} ms, shell {t._visual.LastBuildMs:0.0} ms");

        // Layer stepping moves the plane without rebuilding the shell.
        float o0 = t._cutPlane?.Item1.W ?? 0f;
        ulong lastMs = t._lastShellMs;
        t.SetLayer(t._layer + 1);
        float o1 = t._cutPlane?.Item1.W ?? 0f;
        // Stepping one layer must move W by 2.5 × the build root's Y scale with _lastShellMs
        // unchanged, showing the shell was not rebuilt.
        assert("layer_moves_plane", Mathf.IsEqualApprox(o1 - o0, 2.5f * t.Screen.Stage.BuildRoot.GlobalTransform.Basis.Scale.Y, 0.01f) && t._lastShellMs == lastMs, $"{o0:0.00}->{o1:0.00}");
        t.SetLayer(layer0);

        // Test walk: no cut while walking, and leaving the walk restores the plane.
        if (t.EnterTestWalk())
        {
            await t.Frames(2);
            assert("walk_uncut", (t._cutPlane?.Item1.W ?? 0f) > 100000f && t._cutMarks == null, "");
            t.ExitTestWalk();
            await t.Frames(2);
            assert("walk_recut", Mathf.IsEqualApprox(t._cutPlane?.Item1.W ?? 0f, o0, 0.01f), "");
        }

        // Side and front cuts.
        await t.SideCutSelfTest(assert);

        // Off: no clip material remains and the skin is back.
        t.SetCutaway(false);
        t.FlushShell();
        await t.Frames(2);
        bool inert = !t._visual.FindChildren("*", "MeshInstance3D", true).OfType<MeshInstance3D>().Any(m =>
            (m.MaterialOverride is { } o && t._cutSet.Contains(o))
            || (Enumerable.Range(0, m.Mesh?.GetSurfaceCount() ?? 0).Any(s => m.GetSurfaceOverrideMaterial(s) is { } sm && t._cutSet.Contains(sm))));
        // The skin must end up as visible as SkinEnabled says, which may be hidden.
        assert("restored", inert && t._cutSwapped.Count == 0 && (t._visual.Skin == null || t._visual.Skin.Visible == t._visual.SkinEnabled), "");

        t._cutAxis = axis0;
        UiPrefs.Set("builder_cut_axis", axis0.ToString());
        t.SyncCutAxisUi();
        t.SetCutaway(was);
        t.FlushShell();
        return (ok, string.Join(' ', log));
    }

    // --- Plane orientation and slice selection ---

    public CutAxis CutawayAxis => _cutAxis;

    public int CutawayDecks { get; private set; }

    public int CutawaySlice => SliceZ();

    /// <summary>
    /// Any unrecognised string, including an empty one, falls back to a top cut.
    /// </summary>
    private static CutAxis ParseCutAxis(string s) => s.ToLowerInvariant() switch
    {
        "side" or "long" or "longitudinal" => CutAxis.Longitudinal,
        "front" or "trans" or "transverse" => CutAxis.Transverse,
        _ => CutAxis.Top,
    };

    public void SetCutAxis(CutAxis axis, bool snapCamera = false)
    {
        _cutAxis = axis;
        UiPrefs.Set("builder_cut_axis", axis.ToString());
        // Only side and front cuts snap the camera; a top cut leaves it where it is.
        if (snapCamera && Screen != null)
        {
            if (axis == CutAxis.Longitudinal)
            {
                View(Mathf.Pi / 2, -0.05f);
            }
            else if (axis == CutAxis.Transverse)
            {
                View(Mathf.Pi, -0.05f);
            }
        }

        SyncCutAxisUi();
        // With the cut off, choosing an axis turns the cutaway on rather than just moving the
        // plane.
        if (!_cutaway)
        {
            SetCutaway(true);
            return;
        }

        UpdateCutPlane();
    }

    private void SyncCutAxisUi()
    {
        if (_cutAxisBox != null)
        {
            _cutAxisBox.Visible = _cutaway;
        }

        foreach (var (a, b) in _cutAxisButtons)
        {
            b.SetPressedNoSignal(a == _cutAxis);
        }
    }

    /// <summary>Step the transverse slice by dz cells, clamped to the ship's bounds (with one cell of
    /// margin at the low end).</summary>
    public void MoveCutSlice(int dz)
    {
        var b = ShipGeometry.Bounds(_bp, GameData.Modules);
        // Bounds Z from -10 to 7.5 gives lo = -5 and hi = 3. Max(lo, hi) keeps Math.Clamp from
        // throwing when hi would fall below lo.
        int lo = Mathf.FloorToInt(b.Position.Z / 2.5f) - 1, hi = Mathf.CeilToInt(b.End.Z / 2.5f);
        _cutZ = System.Math.Clamp(SliceZ() + dz, lo, System.Math.Max(lo, hi));
        if (_cutaway)
        {
            UpdateCutPlane();
        }
    }

    /// <summary>Cutaway-mode key bindings: Shift+C cycles TOP → SIDE → FRONT; ] / [ (and Alt+PageUp /
    /// Alt+PageDown) step the transverse slice.</summary>
    private bool CutawayKey(InputEventKey k)
    {
        bool cmd = k.CtrlPressed || k.MetaPressed;
        if (k.Keycode == Key.C && k.ShiftPressed && !cmd)
        {
            // "% 3" wraps after the third axis, which relies on the three CutAxis values being
            // 0..2 in that order.
            SetCutAxis((CutAxis)(((int)_cutAxis + 1) % 3), snapCamera: true);
            return true;
        }

        // Slice keys act only in a transverse cut, never with Ctrl/Cmd or while the hull brush is
        // on. Returning false lets other handlers have the key.
        if (!(_cutaway && _cutAxis == CutAxis.Transverse) || cmd || _hullBrush)
        {
            return false;
        }

        if (k.Keycode == Key.Bracketright || (k.AltPressed && k.Keycode == Key.Pageup))
        {
            MoveCutSlice(1);
            return true;
        }

        if (k.Keycode == Key.Bracketleft || (k.AltPressed && k.Keycode == Key.Pagedown))
        {
            MoveCutSlice(-1);
            return true;
        }

        return false;
    }

    /// <summary>Idle hook: re-place a side or front plane once the camera has moved to the other side
    /// of it.</summary>
    private void CutawayTick()
    {
        if (_cutaway && !_cutSuspended && _cutAxis != CutAxis.Top && _cutPlane is { })
        {
            // The plane is re-placed only when the sign differs from the stored one, so idle ticks
            // do not rebuild marks every frame.
            if (CameraSign() != _cutSign)
            {
                UpdateCutPlane();
            }
        }
    }

    /// <summary>Selected slice cell along Z; defaults to the cell at the centre of the ship.</summary>
    private int SliceZ()
    {
        if (!_cutZ.HasValue)
        {
            var ib = ShipGeometry.Bounds(_bp, GameData.Modules);
            // The default is fixed on first use. A centre Z of 3.75 gives cell 1, and later bounds
            // changes do not move it.
            _cutZ = Mathf.FloorToInt(ib.GetCenter().Z / 2.5f);
        }

        return _cutZ.Value;
    }

    /// <summary>Cell coordinate of the slice plane: the mirror centre for a longitudinal cut (half a
    /// cell toward the camera side when the centre falls on a cell edge), otherwise the centre of the
    /// selected Z cell.</summary>
    private float SliceCut()
    {
        if (_cutAxis == CutAxis.Longitudinal)
        {
            // _mirrorTwoC = 6 puts the centre on a cell edge, giving 2.5 for sign +1 and 3.5 for
            // sign −1. An odd value such as 7 gives 3.5 with no shift.
            return _mirrorTwoC % 2 == 0 ? _mirrorTwoC * 0.5f - 0.5f * _cutSign : _mirrorTwoC * 0.5f;
        }

        return SliceZ() + 0.5f; // cell centre
    }

    private int SliceCell => Mathf.FloorToInt(SliceCut());

    /// <summary>−1/+1 by the camera's side of the slice reference: X against the mirror centre for a
    /// longitudinal cut, Z against the selected cell otherwise. Falls back to the retained sign when
    /// there is no camera or the visual is not in the tree.</summary>
    private float CameraSign()
    {
        if (Screen?.Stage?.Camera is not { } cam || _visual == null || !GodotObject.IsInstanceValid(_visual) || !_visual.IsInsideTree())
        {
            return _cutSign;
        }

        // The camera is taken into the visual's local space, and the reference is in cells times
        // 2.5, so both sides are in local units.
        var local = _visual.GlobalTransform.AffineInverse() * cam.GlobalPosition;
        bool longitudinal = _cutAxis == CutAxis.Longitudinal;
        float reference = (longitudinal ? _mirrorTwoC * 0.5f : SliceZ() + 0.5f) * 2.5f;
        // A camera exactly on the reference counts as +1.
        return (longitudinal ? local.X : local.Z) >= reference ? 1 : -1;
    }
}
