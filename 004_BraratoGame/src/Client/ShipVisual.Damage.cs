using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Sim;
using Brarato.Game.Common;
using Brarato.Game.Client.Raid;
using Godot;

namespace Brarato.Game.Client;

/// Ship visual: engine exhaust scales with throttle, turrets traverse and
/// elevate toward the aim direction, damaged modules get markers, lost
/// modules can be hidden and leave breaches and debris behind.
public partial class ShipVisual : Node3D
{
    /// FX shader materials are shared across every ship, so per-ship parameters
    /// (throttle, size) need their own clone. Variants are cached by template
    /// and by the parameters rounded to three decimals.
    public static ShaderMaterial FxVariant(ShaderMaterial template, params (string prop, float v)[] ps)
    {
        // Values are formatted to at most three decimals, so parameters differing only beyond that
        // share one material.
        string key = string.Join(";", ps.Select(p => $"{p.prop}={p.v:0.###}"));
        if (!_variants.TryGetValue((template, key), out ShaderMaterial m))
        {
            m = new ShaderMaterial { Shader = template.Shader };
            foreach (var (prop, v) in ps) m.SetShaderParameter(prop, v);
            _variants[(template, key)] = m;
            // Clones are recorded so IsEngineFx still recognises an override after it has been
            // replaced by a variant; otherwise later SetThrottle calls would stop updating it.
            _variantSet.Add(m);
        }
        return m;
    }
    public static bool IsEngineFx(Godot.Material m)
    {
        // the shared Plume/Throat materials and their cached variants
        return m is ShaderMaterial sm && (sm == PlumeMaterial || sm == ThroatMaterial || _variantSet.Contains(sm));
    }
    /// <summary>
    /// Rounds to the nearest sixteenth and clamps to 0..1.5, so a template gets at most 25 throttle
    /// variants per size: 0.53 gives 8.48/16, rounded to 0.5, and 2.0 gives 1.5.
    /// </summary>
    public static float Q(float throttle) => Mathf.Clamp(Mathf.Round(throttle * 16f) / 16f, 0f, 1.5f);

    public static void CollectMarkers(Godot.Node n, string prefix, List<Node3D> into)
    {
        // Ordinal prefix match; the node itself is included, and the search is depth-first.
        if (n is Node3D nd && n.Name.ToString().StartsWith(prefix, StringComparison.Ordinal)) into.Add(nd);
        foreach (Godot.Node c in n.GetChildren()) CollectMarkers(c, prefix, into);
    }
    public static Transform3D RelativeTo(Node3D n, Node3D root)
    {
        Transform3D t = Transform3D.Identity;
        // Local transforms are composed up to, but not including, root. If root is not an
        // ancestor, the walk runs to the top of the tree.
        for (Godot.Node? cur = n; cur != null && cur != root; cur = cur.GetParent())
            if (cur is Node3D nd) t = nd.Transform * t;
        return t;
    }
    public IReadOnlyList<TurretRig> Turrets => _turrets;
    public static Node3D? FindNamed(Godot.Node n, string name)
    {
        // Returns the first depth-first match, the node itself included.
        if (n is Node3D nd && n.Name == name) return nd;
        foreach (Godot.Node c in n.GetChildren()) { Node3D? f = FindNamed(c, name); if (f != null) return f; }
        return null;
    }

    /// Aim each visible turret toward a ship-local direction, smoothing yaw
    /// and pitch and keeping both within the turret's arc.
    public void AimTurrets(Vector3 dirShipLocal, float dt)
    {
        foreach (TurretRig r in _turrets)
        {
            // Hidden turrets keep their last rotation.
            if (!r.Holder.Visible) continue;
            Basis bg;
            if (!r.Yaw.IsInsideTree() || !IsInsideTree())
            {
                // Outside the scene tree: fall back to the holder's local basis.
                bg = r.Holder.Basis;
            }
            else
            {
                // In the tree: the outer rig frame expressed relative to this ship.
                Basis sock = GlobalBasis.Orthonormalized();
                // Removing scale from both bases keeps the inverse a pure rotation, so the aim
                // direction is not distorted.
                Basis wantW = sock.Inverse() * (r.Yaw.GetParentNode3D() ?? r.Holder).GlobalBasis.Orthonormalized();
                bg = wantW;
            }
            Vector3 d = bg.Inverse() * dirShipLocal;
            d = d.Normalized();
            // Forward is -Z, so yaw is 0 for (0,0,-1) and positive toward -X; it is limited to
            // ±Arc.
            float yaw = Mathf.Clamp(Mathf.Atan2(-d.X, -d.Z), -r.Arc, r.Arc);
            // Elevation above the rig's XZ plane, limited to 0.2 rad of depression and the smaller
            // of Arc and 1.4 rad of elevation.
            float pitch = Mathf.Clamp(Mathf.Atan2(d.Y, new Vector2(d.X, d.Z).Length()),
                                      -0.2f, Mathf.Min(r.Arc, 1.4f));
            // Frame-rate independent smoothing: at dt = 1/60, k is about 0.153, and about 63% of
            // the gap closes every 0.1 s.
            float k = 1f - Mathf.Exp(-10f * dt);
            // LerpAngle takes the short way round the ±π wrap.
            r.Yaw.Rotation = r.Yaw.Rotation with { Y = Mathf.LerpAngle(r.Yaw.Rotation.Y, yaw, k) };
            // A rig with no pitch node only traverses.
            if (r.Pitch != null) r.Pitch.Rotation = r.Pitch.Rotation with { X = Mathf.LerpAngle(r.Pitch.Rotation.X, pitch, k) };
        }
    }
    public void SetSlotVisible(int slot, bool visible)
    { if (_slots.TryGetValue(slot, out Node3D s)) s.Visible = visible; }

    public static bool ShowDamageBoxes { get; set; }   // debug aid: show damage markers on modules

    // debug aid — a marker box appears once a module is 25% damaged (orange,
    // more opaque with damage) and turns dark once the module is destroyed.
    public void SetSlotDamage(int slot, float damage01)
    {
        if (!ShowDamageBoxes) return;
        if (!_slots.TryGetValue(slot, out Node3D s)) return;
        if (!_damage.TryGetValue(slot, out Node3D marker))
        {
            // Markers start at 25% damage. Once created, a marker stays and keeps updating even if
            // damage drops again. Its alpha is 0.15 + 0.35 × damage, so 0.5 damage gives 0.325.
            if (damage01 < 0.25f) return;
            Vector3 size = Vector3.One * 2.5f;
            // Defaults to a 2.5 cube unless the first child is a box mesh. The extra 0.05 keeps
            // the marker's faces just outside the body.
            if (s.GetChildCount() > 0 && s.GetChild(0) is MeshInstance3D body && body.Mesh is BoxMesh bm) size = bm.Size;
            marker = new MeshInstance3D { Mesh = new BoxMesh { Size = size + new Vector3(0.05f, 0.05f, 0.05f) } };
            s.AddChild(marker);
            _damage[slot] = marker;
        }
        ((MeshInstance3D)marker).MaterialOverride = damage01 >= 0.999f
            ? GameAssets.Material(new Color(0.05f, 0.04f, 0.04f, 0.85f), 0.6f, 0.45f)
            : GameAssets.Material(new Color(1f, 0.35f, 0.1f, 0.15f + damage01 * 0.35f), 0.6f, 0.45f);
    }

    public void SetThrottle(float throttle01)
    {
        foreach (Node3D s in _slots.Values)
        {
            Node3D? ex = s.GetNodeOrNull<Node3D>("Exhaust");
            if (ex == null) continue;
            // Exhaust stays visible even at zero throttle, at 0.6 of its length.
            ex.Visible = true;
            IEnumerable<Node3D> xs = ex is MeshInstance3D mi ? (IEnumerable<Node3D>)(new[] { mi })
                : ex.GetChildren().OfType<Node3D>();
            foreach (Node3D x in xs)
            {
                // This uses the raw throttle, so length changes smoothly while the material steps
                // in sixteenths: 0 gives 0.6 and 1.0 gives 5.6.
                x.Scale = new Vector3(1f, 0.6f + throttle01 * 5f, 1f);
                // Append includes the node itself; it yields null when that node is not geometry,
                // and g?. filters that out. Only overrides that are already engine FX get
                // replaced, so other materials are left alone.
                foreach (GeometryInstance3D g in x.GetChildren().OfType<GeometryInstance3D>().Append(x as GeometryInstance3D).Where(g => g?.MaterialOverride is Material m && IsEngineFx(m)))
                    g.MaterialOverride = g.HasMeta("fx_size")
                        ? FxVariant(ThroatMaterial, ("throttle", Q(throttle01)), ("size", (float)g.GetMeta("fx_size")))
                        : FxVariant(PlumeMaterial, ("throttle", Q(throttle01)));
            }
        }
    }

    // ---- interior rooms → wall-face culling -------------------------------
    // For each walkable module, find the side faces that open onto a room and
    // hide the wall and corner faces that belong to them.
    private void ApplyRoomFaces(Blueprint bp, ModuleCatalog cat)
    {
        // Cleared first, so a failed grid build leaves no stale open faces.
        OpenFaces.Clear();
        ShipGrid grid;
        try { grid = new ShipGrid(bp, cat); }
        catch (Exception e)
        {
            Log.Warn("ship", $"room faces skipped for {bp.Name}: {e.Message}");
            return;
        }
        ShipRooms rooms = grid.Rooms;
        foreach (PlacedModuleInfo info in grid.Modules.Values)
        {
            if (!info.Definition.Walkable || !_slots.TryGetValue(info.Slot, out Node3D snode)) continue;
            HashSet<Int3> cells = info.Cells.ToHashSet();
            var hidden = new HashSet<Direction>();
            foreach (Direction wall in SideFaces)
            {
                Vector3 sv = snode.Transform.Basis
                    * ShipGeometry.V(Directions.ToInt3(wall).ToVector3());
                // This picks the side face closest to the rotated wall direction, using only X and
                // Z.
                Direction sd = SideFaces.MaxBy(d =>
                    sv.Z * Directions.ToInt3(d).ToVector3().Z + sv.X * Directions.ToInt3(d).ToVector3().X);
                // A cell counts as open when its neighbour across the unrotated wall has no room
                // (missing or ≤ 0). The wall is hidden only if some cell is open and every open
                // cell has a room toward sd.
                List<Int3> open = cells.Where(c => rooms.RoomIdOf(c + Directions.ToInt3(wall)) < 0).ToList();
                if (open.Count > 0 && open.All(c => rooms.RoomIdOf(c + Directions.ToInt3(sd)) >= 0))
                    hidden.Add(wall);
            }
            if (hidden.Count == 0) continue;
            OpenFaces[info.Slot] = hidden;
            // owned: false also reaches nodes from instanced child scenes.
            foreach (Godot.Node ch in snode.FindChildren("*", recursive: true, owned: false))
            {
                if (ch is not Node3D cn) continue;
                // Names are split as kind_direction[_direction]. The parse is case-sensitive, and
                // names that do not parse are left visible.
                string[] parts = ch.Name.ToString().Split('_');
                bool HiddenAt(int i) => i < parts.Length && Enum.TryParse(parts[i], out Direction d) && hidden.Contains(d);
                bool side = parts[0] == "WALLFACE" || parts[0] == "EXTFACE";
                if ((side && HiddenAt(1)) || (parts[0] == "CORNER" && (HiddenAt(1) || HiddenAt(2))))
                    cn.Visible = false;
            }
        }
    }

    // ---- debris ----
    // Before a rebuild, every module that dropped out of the alive set spawns
    // a drifting debris piece (at most six per rebuild), unless a current
    // wreck of the same blueprint still carries that module.
    public static int DebrisAlive => DebrisField.Count;   // test-visible live debris count
    public static int DebrisSpawned { get; private set; }  // headless test observable

    public int BreachCount => _breachBySlot.Count;         // test observable: live scene breaches

    /// Spawns debris for lost modules: the piece inherits the ship's velocity,
    /// is pushed outward (and away from the last hit) and tumbles.
    private void DebrisBeforeBuild(Blueprint bp, ModuleCatalog cat, HashSet<int>? filter)
    {
        if (!MergeStatic || filter == null || Blueprint == null || Blueprint.Id != bp.Id
            || _slots.Count == 0 || GameAssets.Headless) return;
        if (GetParent() is not ShipNode node || RaidSession.Current is not RaidSession rs || !IsInsideTree()) return;
        int spawned = 0;
        // at most six pieces per rebuild
        foreach (var (slot, anchor) in _slots)
        {
            // Slots in the filter are still alive. The six-piece cap skips the remaining slots
            // without breaking the loop.
            if (filter.Contains(slot) || spawned >= 6 || !GodotObject.IsInstanceValid(anchor)
                || HeldByWreck(rs, bp, slot, node.Ship.Id)) continue;
            PlacedModule? pm = bp.Modules.FirstOrDefault(m => m.Slot == slot);
            if (pm == null || !cat.TryGet(pm.ModuleId, out ModuleDefinition def)) continue;
            Transform3D t = anchor.GlobalTransform;
            Vector3 away = t.Origin - GlobalPosition; away = away.Normalized();
            if (rs.C.Armor.LastHitOn(node.Ship.Id, slot, out Vector3 src))
            {
                // The hit direction has 1.5 times the weight of the outward direction before
                // renormalising.
                away += (t.Origin - src).Normalized() * 1.5f; away = away.Normalized();
            }
            // Catches an anchor at the ship centre, which gives a zero direction, and pushes that
            // cancel out; such pieces go straight up.
            if (!away.IsFinite() || away.LengthSquared() < 0.01f) away = Vector3.Up;
            // inherited velocity + outward kick + tumble (simple kinematic drift)
            Vector3 vel = node.Ship.Latest.Vel + away * (float)GD.RandRange(4.0, 9.0);
            Vector3 tumble = new Vector3((float)GD.RandRange(-1.0, 1.0), (float)GD.RandRange(-1.0, 1.0), (float)GD.RandRange(-1.0, 1.0)).Normalized()
                             * (float)GD.RandRange(0.6, 2.2);
            DebrisField.Spawn(rs, def, t, vel, tumble);
            spawned++; DebrisSpawned++;
        }
    }

    /// Some current wreck of the same blueprint still carries the module in
    /// this slot — don't spawn a second piece for it.
    private static bool HeldByWreck(RaidSession rs, Blueprint bp, int slot, int self)
    {
        // Only other ships flagged as debris with the same blueprint id count, and only if that
        // slot is not destroyed.
        foreach (ClientShip w in rs.C.Ships.Values)
            if (w.Id != self && w.Debris && w.Bp.Id == bp.Id && w.Modules.TryGetValue(slot, out var ms)
                && ms.Status != ModuleStatus.Destroyed)
                return true;
        return false;
    }

    /// Places a scorch decal on each lost module that borders a surviving one
    /// (up to MaxBreaches) and removes decals that no longer apply.
    private void UpdateBreaches(Blueprint bp, ModuleCatalog cat, HashSet<int>? filter)
    {
        if (!MergeStatic || GameAssets.Headless) return;
        var want = new List<(int slot, PlacedModule pm, ModuleDefinition def)>();
        // A null filter leaves nothing wanted, so every existing breach is removed below.
        if (filter != null)
        {
            ShipGrid g = new ShipGrid(bp, cat);
            foreach (PlacedModule pm in bp.Modules)
            {
                // Lost modules only, taken in blueprint order until MaxBreaches is reached.
                if (filter.Contains(pm.Slot) || want.Count >= MaxBreaches) continue;
                if (!cat.TryGet(pm.ModuleId, out ModuleDefinition def)) continue;
                if (!g.Modules.TryGetValue(pm.Slot, out PlacedModuleInfo info) || !Borders(g, info, filter)) continue;
                want.Add((pm.Slot, pm, def));
            }
        }
        // The keys are copied with ToList because entries are removed while looping.
        foreach (int slot in _breachBySlot.Keys.Where(k => !want.Any(w => w.slot == k)).ToList())
        { _breachBySlot[slot].QueueFree(); _breachBySlot.Remove(slot); }
        if (want.Count == 0) return;
        // The container is recreated if it has been freed.
        if (_breaches == null || !GodotObject.IsInstanceValid(_breaches))
            AddChild(_breaches = new Node3D { Name = "Breaches" });
        foreach (var (slot, pm, def) in want)
        {
            // An existing decal is kept, so its born_ms stays the time it first appeared.
            if (_breachBySlot.ContainsKey(slot)) continue;
            Transform3D t = ShipGeometry.ModuleTransform(def, pm.Position, pm.Rotation);
            Vector3 size = ShipGeometry.ModuleBox(def, pm.Position, pm.Rotation).Size;
            var marker = new Decal        // scorch + embers
            {
                Name = $"Breach{slot}", Position = t.Origin,
                // slightly larger than the module box
                Size = size + new Vector3(GunnerHeadScale, GunnerHeadScale, GunnerHeadScale),
                TextureAlbedo = ScorchTexture, TextureEmission = EmberTexture, EmissionEnergy = 3f,
                Modulate = new Color(1, 1, 1, 0.95f), AlbedoMix = 1f, NormalFade = 0f,
                UpperFade = 0.15f, LowerFade = 0.15f,
                CullMask = 1,
            };
            marker.SetMeta("born_ms", (long)Time.GetTicksMsec());
            _breaches.AddChild(marker);
            _breachBySlot[slot] = marker;
            DebrisField.TrackBreach(marker);
        }
    }

    private static bool Borders(ShipGrid grid, PlacedModuleInfo info, HashSet<int> alive)
    {
        foreach (Int3 c in info.Cells) foreach (Int3 n in Neighbours)
        { if (grid.TryGetSlotAt(c + n, out int other) && other != info.Slot && alive.Contains(other)) return true; }
        return false;
    }

    private static Texture2D ScorchTexture => _scorchTex ??= Radial(new[] { 0f, 0.45f, 0.8f, 1f },
        new[] { new Color(0.02f, 0.02f, 0.02f, 1), new Color(0.05f, 0.04f, 0.035f, 0.9f), new Color(0.08f, 0.07f, 0.06f, 0.35f), new Color(0, 0, 0, 0) });
    private static Texture2D EmberTexture => _emberTex ??= Radial(new[] { 0f, 0.3f, 0.45f, 0.6f, 1f },
        new[] { new Color(0, 0, 0, 1), new Color(0.6f, 0.12f, 0.02f, 1), new Color(1f, 0.45f, 0.08f, 1), new Color(0.3f, 0.06f, 0.01f, 1), new Color(0, 0, 0, 1) });
    /// <summary>
    /// Radial fill from the centre to the right edge: offset 0 is the middle and 1 is the edge
    /// circle.
    /// </summary>
    private static Texture2D Radial(float[] offsets, Color[] colors) => new GradientTexture2D
    {
        Gradient = new Gradient { Offsets = offsets, Colors = colors },
        Fill = GradientTexture2D.FillEnum.Radial, FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1, 0.5f), Width = 128, Height = 128,
    };

    // ---- hull details -----------------------------------------------------
    public HullDetailsView? Details => _details;
    public int DecalCount => _decals?.GetChildCount() ?? 0;

    /// Builds the hull detail view on the skin and keeps the hull decals in
    /// sync with every later skin commit.
    private void BuildHullDetails(Blueprint bp, ModuleCatalog cat, HashSet<int>? alive)
    {
        if (_skin == null || !GodotObject.IsInstanceValid(_skin)) return;
        if (_details == null || !GodotObject.IsInstanceValid(_details))
            _skin.AddChild(_details = new HullDetailsView { Name = "HullDetails" });
        _details.Build(bp, cat, alive, _skin.Paint);
        // The hook is added once per skin instance; a replaced skin gets a new one.
        if (_decalHooked != _skin)
        {
            _decalHooked = _skin;
            // The refresh is deferred until after the commit. The validity check covers a ship
            // freed before the call runs.
            _skin.Committed += last => Callable.From(() =>
            {
                if (!GodotObject.IsInstanceValid(this)) return;
                // This uses the blueprint current at that time, not the one captured here.
                if (Blueprint is { } rp) RefreshDecals(rp);
            }).CallDeferred();
        }
        RefreshDecals(bp);
    }

    /// Rebuilds the hull detail view with the last skin arguments.
    public void RebuildDetails()
    {
        if (Blueprint is not { } bp) return;
        if (_skinArgs is not (var cat, var alive)) return;
        if (_details != null && GodotObject.IsInstanceValid(_details) && _skin != null)
            _details.Build(bp, cat, alive, PaintOf(bp.HullPaint, bp, cat));
    }

    /// Places the registry name and the hull number as labels on both sides
    /// of the hull.
    private void RefreshDecals(Blueprint bp)
    {
        if (_skin == null || !GodotObject.IsInstanceValid(_skin)) return;
        if (_decals == null || !GodotObject.IsInstanceValid(_decals))
            _skin.AddChild(_decals = new Node3D { Name = "HullDecals" });
        // Clear all prior decals first, before any early return, so a ship
        // that lost its text does not keep stale labels.
        foreach (Node d in _decals.GetChildren()) { _decals.RemoveChild(d); d.QueueFree(); }
        HullPaintSpec? hp = bp.HullPaint;
        // Whitespace-only text counts as empty.
        string reg = (hp?.DecalName ?? string.Empty).Trim().ToUpperInvariant();
        string ser = (hp?.HullNumber ?? string.Empty).Trim().ToUpperInvariant();
        // The raycasts need a committed skin mesh.
        if ((reg.Length == 0 && ser.Length == 0) || _skin.Last == null || bp.Modules.Count == 0) return;
        var box = ShipGeometry.Bounds(bp, _skinArgs?.cat ?? GameData.Modules);
        // Same paint resolution as the hull detail view.
        var paint = PaintOf(bp.HullPaint, bp, _skinArgs?.cat);
        // Light ink on dark bases (luminance below 0.45), dark ink otherwise.
        Color ink = paint.Base.Luminance < 0.45f ? new Color(0.86f, 0.87f, 0.9f, 0.92f) : new Color(0.08f, 0.09f, 0.1f, 0.92f);
        float cx = BlueprintSymmetry.DetectTwoC(bp, _skinArgs?.cat ?? GameData.Modules) * 2.5f / 2f;
        void Place(string text, float z, float height, Color col, int side)
        {
            // probe inward from outside the hull at several heights until a
            // near-vertical surface is hit
            Vector3 p = Vector3.Zero, n = Vector3.Zero; bool hit = false;
            // Heights are tried from the middle outward; the first hit wins.
            foreach (float y in new float[] { 1.25f, 0.7f, 1.9f, 0.2f, 2.6f, -0.6f })
            {
                // Each ray starts 30 beyond the hull's width on its side and points back toward
                // the centre line, with a reach of 200.
                var origin = new Vector3(cx + side * (box.Size.X + 30f), y, z);
                // |n.Y| < 0.45 accepts surfaces within about 27° of vertical.
                if (HullSkinView.Raycast(_skin.Last, origin, new Vector3(-side, 0, 0), 200f, out p, out n) && Mathf.Abs(n.Y) < 0.45f) { hit = true; break; }
            }
            if (!hit) return;
            // Labels stay visible up to 400 m.
            var nn = n.Normalized();
            // Up is projected into the surface plane. The normal check above keeps it from
            // collapsing to zero.
            var yUp = (Vector3.Up - nn * nn.Dot(Vector3.Up)).Normalized();   // up tangent (n ⟂ +Y)
            // The right-handed basis puts the label's front (+Z) along the normal; it is
            // single-sided, so it reads only from outside.
            var xRight = yUp.Cross(nn);                                      // right = up × normal
            // PixelSize of height/96 makes a 96 px line about height metres tall, 0.7 for the
            // registry. The 0.04 offset lifts it off the surface.
            _decals.AddChild(new Label3D { Text = text, Font = UI.UiTheme.Title, FontSize = 96, PixelSize = height / 96f,
                Modulate = col, OutlineSize = 0, Shaded = true, DoubleSided = false, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic,
                VisibilityRangeEnd = 400f,
                Transform = new Transform3D(new Basis(xRight, yUp, nn), p + nn * 0.04f), Name = "decal_" + (side < 0 ? "port" : "stbd") });
        }
        foreach (int side in new[] { -1, +1 })
        {
            // The registry sits 42% along the box from its minimum Z and the number at 20%.
            if (reg.Length > 0) Place(reg, box.Position.Z + 0.42f * box.Size.Z, 0.7f, ink, side);
            if (ser.Length > 0) Place(ser, box.Position.Z + 0.20f * box.Size.Z, 1.1f, paint.Accent.Lightened(0.15f) with { A = 0.95f }, side);
        }
    }

    /// The two engine shader materials shared by every ship, built on first
    /// use rather than in static init.
    private static void EnsureEngineFx()
    {
        if (_fxShaders) return;
        _fxShaders = true;
        _plume  = new ShaderMaterial { Shader = new Godot.Shader { Code = PlumeShaderV5 } };
        _throat = new ShaderMaterial { Shader = new Godot.Shader { Code = ThroatShaderV5 } };
    }
}
