using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Brarato.Game.Tests;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>The player builds their own ship: a flat, stack-and-pause placement loop
/// over a shared 3D ship stage (the live selected slot as a tall gizmo cube plus translucent
/// neighbour ghosts and per-face label billboards; an occupied slot shows its function name
/// instead). Every edit is validated by <c>ShipGrid</c>, so a committed plan always builds and flies.</summary>
public partial class BuilderTab : HangarTab
{
    /// <summary>The hull's horizontal width per Z layer (the silhouette profile).</summary>
    public List<int> WidthProfile()
    {
        var cells = new ShipGrid(_bp, GameData.Modules).Modules.Values.SelectMany(m => m.Cells).ToList();
        if (cells.Count == 0) return new List<int>();
        int z0 = cells.Min(c => c.Z), z1 = cells.Max(c => c.Z);
        var w = new List<int>();
        for (int z = z0; z <= z1; z++)
        {
            var xs = cells.Where(c => c.Z == z).Select(c => c.X).ToList();
            // A layer with no cells records 0, so index k always stands for layer z0 + k. Width is
            // the full X span, gaps included: cells at X 1 and 4 give 4.
            w.Add(xs.Count == 0 ? 0 : xs.Max() - xs.Min() + 1);
        }
        return w;
    }

    /// <summary>Flow ratio: the first third is narrower than the rest → a wedge head (low drag). Advisory only.</summary>
    public static ShapeRating Rate(IReadOnlyList<int> w)
    {
        if (w.Count == 0) return ShapeRating.Empty;
        // Example: widths [2,3,6,6,6,6] give third = 2, bow = 2.5 and rest = 6. Since 2.5 <= 4.5
        // this is a Wedge. Fewer than three layers still take one layer as the bow.
        int third = Math.Max(1, w.Count / 3);
        float bow = (float)w.Take(third).Average();
        // A single-layer hull has nothing after the bow, so rest falls back to the last width. Bow
        // then equals rest, and a one-layer ship rates Boxy.
        float rest = w.Skip(third).DefaultIfEmpty(w[^1]).Max();
        if (bow <= rest * 0.75f) return ShapeRating.Wedge;
        return bow > rest ? ShapeRating.BluntBow : ShapeRating.Boxy;
    }

    private static string ShapeName(ShapeRating r) => r switch
    {
        ShapeRating.Wedge => "WEDGE",
        ShapeRating.BluntBow => "BLUNT BOW",
        ShapeRating.Boxy => "BOXY",
        _ => "—",
    };

    private void BuildSilhouetteRow(VBoxContainer side)
    {
        side.AddChild(UiTheme.SectionHeader("Silhouette", "plan view"));
        var row = UiTheme.HBox(8); // icon and text always sit on one line
        _shapeChart = new SilhouetteChart { CustomMinimumSize = new Vector2(120, 90), Name = "Silhouette" };
        row.AddChild(_shapeChart);
        _shapeText = UiTheme.Data("", 11, UiTheme.TextDim);
        _shapeText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _shapeText.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _shapeText.CustomMinimumSize = new Vector2(150, 72); // reserve the height so the left pane never reshuffles
        row.AddChild(_shapeText);
        side.AddChild(row);
    }

    private void UpdateSilhouette(List<int> w, ShapeRating r)
    {
        if (_shapeChart == null || _shapeText == null) return;
        _shapeChart.Widths = w;
        _shapeChart.Bar = r == ShapeRating.Wedge ? UiTheme.Green : UiTheme.Amber;
        // dynamic: as tall as the row count needs, clamped — show the shape, use the space, don't cram it
        _shapeChart.CustomMinimumSize = new Vector2(120, Mathf.Clamp(w.Count * TileFontSize, 72, 140));
        _shapeChart.QueueRedraw();
        _shapeText.Text = Loc.T(ShapeName(r)) + "\n" + Loc.T(ShapeHint);
        _shapeText.AddThemeColorOverride("font_color", r == ShapeRating.Wedge ? UiTheme.Green : UiTheme.Amber);
    }

    private void ReportTest(string name, bool ok, string info)
    {
        var runner = FindTestRunner(GetTree().Root);
        // With no test runner in the tree, the result goes to the log instead.
        if (runner != null) runner.Report(name, ok, info);
        else Log.Info("builder", $"TEST {name}: {(ok ? "PASS" : "FAIL")} {info}");
    }
    private async Task<bool> EasySelfTest() { await ToSignal(GetTree().CreateTimer(0.01f), SceneTreeTimer.SignalName.Timeout); return true; }

    /// <summary>Face badges/hit-tests/drag belong to the builder's own modes, not to the hangar's
    /// embedded builder during combat — otherwise its empty screen-space takes stay hot over the
    /// viewport and swallow the gunner's clicks from the weapon HUD.</summary>
    private bool FacesLive => _overlay == BuildOverlay.Crew || (_tool == null && !_pasting);

    /// <summary>
    /// A slot with no module reads "?". NameOf then shows that raw id, since no definition matches
    /// it.
    /// </summary>
    private string Function(int slot) => _bp.Modules.FirstOrDefault(m => m.Slot == slot)?.ModuleId ?? "?";

    private string NameOf(int slot) => GameData.Modules.TryGet(Function(slot), out var d) ? Loc.T(d.Name) : Function(slot);

    /// <summary>A room extension — its cell is room interior, a face onto it is a floor-to-cabin edge.</summary>
    private bool IsExtension(int slot)
    {
        PlacedModuleInfo info = default;
        // Without a collected grid, or for a slot absent from it, this reports false.
        return (_faceGrid?.Modules.TryGetValue(slot, out info) ?? false) && info.Definition.HasTag("room_extension");
    }

    /// <summary>A join is the floor edge of a two-cell extension — the same edge seen from either side.</summary>
    private bool IsJoinFace(SharedFace f) => IsExtension(f.SlotA) || IsExtension(f.SlotB);

    private static bool Same(SharedFace f, Int3 cell, Direction d) =>
        (cell == f.Cell && d == f.Dir) || (cell == f.Cell + Directions.ToInt3(f.Dir) && d == Directions.Opposite(f.Dir));

    /// <summary>Is this face the user's join? (extensions only — anything else never joins.)</summary>
    private bool Joined(SharedFace f) => _bp.Joins.Any(j => Same(f, j.Cell, j.Face));

    /// <summary>The user's override for this face, in whichever direction it was written (none = auto).</summary>
    private FaceMode? Override(SharedFace f) =>
        _bp.FaceOverrides.Where(o => Same(f, o.Cell, o.Face)).Select(o => (FaceMode?)o.Mode).FirstOrDefault();

    /// <summary>The face's user state — the Connected rungs are joins, Wall/Door are overrides.</summary>
    private FaceMode? Choice(SharedFace f) => Joined(f) ? FaceMode.Open : Override(f);

    /// <summary>Set the face's user state (<c>null</c> = auto): clears both sides of the record first,
    /// then writes one side. A join is a join: an override on one cell of it is a non-rendering orphan.</summary>
    private void SetChoice(SharedFace f, FaceMode? mode)
    {
        // Both lists are cleared in either orientation before one entry is written. This way a
        // face never holds a join and an override, or two records from opposite sides.
        _bp.Joins.RemoveAll(j => Same(f, j.Cell, j.Face));
        _bp.FaceOverrides.RemoveAll(o => Same(f, o.Cell, o.Face));
        // Open becomes a join only on an extension face. On any other face it is stored as an
        // ordinary Open override.
        if (mode == FaceMode.Open && IsJoinFace(f)) _bp.Joins.Add(new RoomJoin(f.Cell, f.Dir));
        else if (mode is { } m) _bp.FaceOverrides.Add(new FaceOverride(f.Cell, f.Dir, m));
    }

    /// <summary>The mode this face renders as right now.</summary>
    private FaceMode Effective(SharedFace f) => _faceGrid?.Rooms.Face(f.Cell, f.Dir) ?? FaceMode.Wall;

    /// <summary>Why a mode isn't legal on this face (the door-frame rule today), else <c>null</c>.</summary>
    private string FaceRule(SharedFace f, FaceMode mode) =>
        mode == FaceMode.Door && !ShipGrid.PassageAllowed(_faceGrid.Modules[f.SlotA], f.Cell, _faceGrid.Modules[f.SlotB], f.Dir)
            ? Loc.T("No door frame on this face (needs a door slot on both sides).")
            : null;

    /// <summary>Enumerate the plan's shared walkable faces (slot transitions), each with a midpoint world position.
    /// Uses the plan's walkable set so interior decks (with no hull) still show their connections.</summary>
    private void CollectFaces()
    {
        _faces.Clear();
        _faceGrid = new ShipGrid(_bp, GameData.Modules);
        var g = new InteriorGrid(_faceGrid, null);
        foreach (var c in g.Walkable)
        {
            // Only PosX and PosZ are checked: floors and ceilings are never room faces, and each
            // pair of side-by-side cells is visited once, from its lower cell.
            foreach (var d in new[] { Direction.PosX, Direction.PosZ })
            {
                var n = c + Directions.ToInt3(d);
                if (!g.IsWalkable(n) || !_faceGrid.TryGetSlotAt(c, out int sa) || !_faceGrid.TryGetSlotAt(n, out int sb)) continue;
                // A face between two cells of the same slot is skipped. Both modules must also
                // expose the face towards each other.
                if (sa == sb || (_faceGrid.Modules[sa].Faces & Directions.ToMask(d)) == 0 || (_faceGrid.Modules[sb].Faces & Directions.ToMask(Directions.Opposite(d))) == 0) continue;
                // The icon sits 1.25 along the face direction (half of 2.5) and 1.2 above the
                // floor.
                var man = InteriorGrid.FloorPos(c) + ShipGeometry.V(Directions.ToVector3(d)) * 2.5f * 0.5f + new Vector3(0, 1.2f, 0);
                _faces.Add(new SharedFace(c, d, sa, sb, man));
            }
        }
    }

    private static Color WallCol => UiTheme.Text;
    private static Color DoorCol => UiTheme.Amber;
    private static Color OpenCol => UiTheme.Green;

    /// <summary>A system sans with symbol coverage, first installed name wins: these ARE symbols, and plain UTF-8
    /// in a Label3D's mesh renders cleanly on both hosts.</summary>
    private static Font FaceFont => _faceFont ??= new SystemFont { FontNames = new[] { "Segoe UI Symbol", "Segoe UI", "DejaVu Sans", "Noto Sans Symbols2" } };

    /// <summary>A target-lock style ring: 12 radial dashes on a quad ring, always camera-facing.</summary>
    private static MeshInstance3D DashedRing(float radius, float width, Color c)
    {
        var st = new SurfaceTool(); st.Begin(Mesh.PrimitiveType.Triangles);
        // Each of the 12 dashes spans 55% of 30°, which is 16.5°. It is built from 4 quads of two
        // triangles each, 288 vertices in all.
        for (int i = 0; i < 12; i++)
        {
            float a0 = Mathf.Tau * i / 12, a1 = a0 + 0.55f * Mathf.Tau / 12; // 55% dash fill
            const int steps = 4;
            for (int s = 0; s < steps; s++)
            {
                float ta0 = Mathf.Lerp(a0, a1, (float)s / steps), ta1 = Mathf.Lerp(a0, a1, (float)(s + 1) / steps);
                var i0 = new Vector3(Mathf.Cos(ta0) * radius, Mathf.Sin(ta0) * radius, 0);
                // The outer edge is the inner point pushed out radially. With radius 0.5 and width
                // 0.07 the outer radius is 0.57.
                var o0 = i0 * ((radius + width) / radius);
                var i1 = new Vector3(Mathf.Cos(ta1) * radius, Mathf.Sin(ta1) * radius, 0);
                var o1 = i1 * ((radius + width) / radius);
                st.AddVertex(i0); st.AddVertex(o0); st.AddVertex(o1);
                st.AddVertex(i0); st.AddVertex(o1); st.AddVertex(i1);
            }
        }
        var mat = new StandardMaterial3D { AlbedoColor = c, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha, NoDepthTest = true, CullMode = BaseMaterial3D.CullModeEnum.Disabled, BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled, RenderPriority = 1 };
        return new MeshInstance3D { Mesh = st.Commit(), MaterialOverride = mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Name = "AutoRing" };
    }

    /// <summary>Tooltip/status text: the face's current state + whether it's the auto default or a user choice.</summary>
    private string FaceLabel(SharedFace f) => Loc.T(Effective(f) == FaceMode.Open ? "CONNECTED" : Effective(f) == FaceMode.Door ? "DOOR" : "WALL")
        + " · " + (Choice(f) == null ? Loc.T("AUTO") : Loc.T("SET"));

    /// <summary>Rebuild the face layer: in the Crew view every face gets an icon over tinted rooms,
    /// otherwise only the hovered face shows one.</summary>
    private void RebuildFaces()
    {
        if (_faceRoot == null)
        {
            _faceRoot = new Node3D { Name = "Faces" };
            Screen.Stage.BuildRoot.AddChild(_faceRoot);
        }
        // The old icons and tints are freed before collecting, because the tints also live under
        // this root.
        foreach (var child in _faceRoot.GetChildren()) child.QueueFree();
        CollectFaces();
        bool crew = _overlay == BuildOverlay.Crew;
        // Tints are only added in the Crew view. Other views get no tints, just the hovered icon.
        if (crew) TintRooms();
        for (int i = 0; i < _faces.Count; i++)
        {
            bool hover = i == _hoverFaceIcon;
            if (crew || hover) AddFaceIcon(i, hover);
        }
    }

    /// <summary>One face icon: a dark disc, a dashed ring while the face is on auto, the state glyph,
    /// and on hover the state caption below it.</summary>
    private void AddFaceIcon(int i, bool hover)
    {
        Label3D L(string text, int size, Color c, int outline) => new Label3D
        {
            Text = text, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true, PixelSize = 0.012f,
            FontSize = size, Modulate = c, OutlineSize = outline, OutlineModulate = new Color(0, 0, 0, 0.85f), Font = FaceFont,
        };
        var f = _faces[i];
        bool auto = Choice(f) == null;
        var (glyph, col) = Effective(f) switch
        {
            FaceMode.Open => ("⇔", OpenCol),
            FaceMode.Door => ("▯", DoorCol),
            _ => ("▬", WallCol),
        };
        var icon = new Node3D { Name = $"Face{i}", Position = f.Centre };
        _faceRoot.AddChild(icon);
        var disc = UiTheme.Bg;
        disc.A = 0.82f;
        icon.AddChild(L("●", hover ? 118 : 96, disc, 0));
        if (auto)
        {
            float scale = hover ? 1.15f : 1f;
            var ring = col;
            ring.A = 0.85f;
            icon.AddChild(DashedRing(0.5f * scale, 0.07f * scale, ring));
        }
        var mark = L(glyph, hover ? 76 : 60, hover ? col.Lightened(0.3f) : col, 8);
        // Glyph and caption use priority 2 so they draw over the disc and the ring, which uses
        // priority 1.
        mark.RenderPriority = 2;
        icon.AddChild(mark);
        if (hover)
        {
            var caption = L(FaceLabel(f), 34, col.Lightened(0.2f), 10);
            caption.Font = UiTheme.Mono;
            caption.Position = new Vector3(0, -0.85f, 0);
            caption.RenderPriority = 2;
            caption.Name = "FaceLabel";
            icon.AddChild(caption);
        }
    }

    /// <summary>Crew view: tint every cell of each room in its own translucent colour.</summary>
    private void TintRooms()
    {
        var palette = new[] { new Color("4dd9ff"), new Color("ffb547"), new Color("8f8cff"), new Color("6be39a"), new Color("ff7a9c"), new Color("e0e070") };
        float size = 2.3f;
        foreach (var room in _faceGrid.Rooms.Rooms)
        {
            // Colours cycle by room id: room 7 gets the second colour.
            var tint = palette[room.Id % palette.Length];
            tint.A = 0.22f;
            // Priority -1 with no depth test draws the tints behind the face icons.
            var mat = new StandardMaterial3D { AlbedoColor = tint, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha, NoDepthTest = true, RenderPriority = -1 };
            foreach (var cell in room.Cells)
                _faceRoot.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(size, size, size) }, MaterialOverride = mat, Position = InteriorGrid.CellCenter(cell), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        }
    }

    /// <summary>Pick the face icon nearest the mouse (within 28 px on screen) and redraw when it changes.</summary>
    private void FaceHover(Vector2 mouse)
    {
        int best = -1;
        // The threshold shrinks to the best distance so far, so the nearest icon within 28 px
        // wins.
        float bestDist = 28f;
        // When faces aren't live, best stays -1 and any hover is cleared.
        if (FacesLive)
        {
            for (int i = 0; i < _faces.Count; i++)
            {
                if (Screen.Stage.ScreenPos(Screen.Stage.BuildRoot.ToGlobal(_faces[i].Centre)) is not { } p) continue;
                if (p.DistanceTo(mouse) < bestDist)
                {
                    bestDist = p.DistanceTo(mouse);
                    best = i;
                }
            }
        }
        // Rebuild only when the hovered icon changes, not on every mouse move.
        if (best != _hoverFaceIcon)
        {
            _hoverFaceIcon = best;
            RebuildFaces();
        }
    }

    /// <summary>Hover-status phrase for a face mode.</summary>
    private string StateName(SharedFace f, FaceMode m) => m switch
    {
        FaceMode.Open => IsJoinFace(f) ? Loc.T("Connected (joined room)") : Loc.T("Connected (open passage)"),
        FaceMode.Door => Loc.T("Door"),
        _ => Loc.T("Wall"),
    };

    /// <summary>The face icon's status line: the pair and its state (marked when on auto), what a join does,
    /// why a door isn't allowed here, then how to change it.</summary>
    private string FaceTip(SharedFace f)
    {
        var ef = Effective(f);
        string word = StateName(f, ef) + (Choice(f) == null ? " · " + Loc.T("auto") : "");
        var tip = new List<string> { Loc.F("{0} ↔ {1}: {2}", NameOf(f.SlotA), NameOf(f.SlotB), word) };
        if (IsJoinFace(f)) tip.Add(Loc.T("Connected: the extension adopts the room's type and look."));
        // The door rule is listed whatever the face's current state, so the player sees it before
        // clicking.
        var rule = FaceRule(f, FaceMode.Door);
        if (rule != null) tip.Add(Loc.T("Door") + ": " + rule);
        tip.Add(Loc.T("Click: Wall → Door → Connected · Shift+click: auto"));
        return string.Join("\n", tip);
    }

    /// <summary>Keep the player's face edits true as the layout changes, then make sure no face is left
    /// pointing at a pair that has no doorway. An edit follows the doorway it was made on — otherwise a
    /// slot nudge strands it one cell away and the grid silently matches the nearest door. Returns
    /// how many entries were removed so a load can report it.</summary>
    private int ReconcileFaceEdits()
    {
        int removed = 0;
        // Edits follow the layout only when the snapshot was taken from this same blueprint
        // object. A newly loaded plan skips Follow and is only pruned.
        if (_faceEditsPrev != null && _faceEditsBp == _bp) removed += FaceEdits.Follow(_faceEditsPrev, _bp, GameData.Modules);
        removed += FaceEdits.Prune(_bp, GameData.Modules);
        _faceEditsBp = _bp;
        // The snapshot is taken after pruning, so the next Follow starts from the layout the
        // surviving edits match.
        _faceEditsPrev = new ShipGrid(_bp.Modules, GameData.Modules, null, null);
        return removed;
    }

    /// <summary>The same prune, done by the USER (toolbar): checks first so pressing it on a clean
    /// design pushes no undo step and raises no message.</summary>
    private void RemoveInvalidConnections()
    {
        // Dry run on a clone: nothing is pushed or shown when the prune would remove nothing.
        if (FaceEdits.Prune(_bp.Clone(), GameData.Modules) == 0) return;
        // The undo step is pushed before the real prune so that undo restores the pruned entries.
        Push();
        int n = FaceEdits.Prune(_bp, GameData.Modules);
        Changed(false);
        UiToast.Show(Loc.F(n == 1 ? "Removed {0} invalid connection." : "Removed {0} invalid connections.", n), UiTheme.Green, 3f);
    }

    /// <summary>The index of the collected face at this cell and side (seen from either cell), or -1.</summary>
    private int FaceIndex(Int3 cell, Direction d) => _faces.FindIndex(f => Same(f, cell, d));

    /// <summary>Left-click a hovered face icon: step it Wall → Door → Connected, skipping modes the face
    /// can't take (shift = back to auto). Connected confirms, anything else clicks.</summary>
    private bool FaceClick(bool shift = false)
    {
        if (_hoverFaceIcon < 0 || _hoverFaceIcon >= _faces.Count || !FacesLive) return false;
        var f = _faces[_hoverFaceIcon];
        var order = new FaceMode?[] { FaceMode.Wall, FaceMode.Door, FaceMode.Open };
        FaceMode? user = null;
        if (!shift)
        {
            // Stepping starts from what the face renders now, not from the stored choice, so an
            // auto face moves on from its visible state.
            int i = Array.IndexOf(order, (FaceMode?)Effective(f));
            // Only the door rule can reject a mode, so Wall and Open always pass and this loop
            // ends within two steps. From Wall with no door frame, Door is skipped and the face
            // goes to Open. A state missing from the order gives index -1, so the first step lands
            // on Wall.
            do { i = (i + 1) % order.Length; user = order[i]; } while (FaceRule(f, user.Value) != null);
        }
        Push();
        SetChoice(f, user);
        GameAssets.Play2D(this, user == FaceMode.Open ? "ui_confirm" : "ui_click", 0f);
        Changed(false);
        return true;
    }
}
