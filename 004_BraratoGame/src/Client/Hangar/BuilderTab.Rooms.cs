using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab : HangarTab
{
    /// <summary>Rebuild the room overlay: room tints, face icons and
    /// furnishing plates for the layer being authored.</summary>
    private void RebuildRoomMarks()
    {
        // The ghost is a child of the old root and is freed along with it, so only the reference
        // needs clearing.
        _roomsRoot?.QueueFree();
        _roomsRoot = null;
        _propGhost = null;
        if (!_roomsOn || _walk != null || _rmGrid == null) return;
        _roomsRoot = new Node3D { Name = "RoomEditor" };
        Screen.Stage.BuildRoot.AddChild(_roomsRoot);

        // This is the layer's floor plane as used by FloorHit, plus 0.02 so the tints sit just
        // above it. For example, layer 2 gives 5.17.
        var y = _layer * 2.5f + 0.15f + 0.02f;
        foreach (var room in _rmGrid.Rooms.Rooms)
        {
            // The light comes from the room's first cell, so Cells must not be empty.
            var light = RoomDecor.LightOf(_bp, _rmGrid.Rooms, room.Cells[0]);
            var sel = _roomSel is Int3 ss && _rmGrid.Rooms.RoomIdOf(ss) == room.Id;
            if (light == null && !sel) continue;   // unpainted rooms stay invisible

            // Text colour is used when there is no light or its colour does not parse.
            var col = light is { } ls && RoomDecor.ParseColor(ls.Color) is { } b
                ? new Color(b.R, b.G, b.B) : UiTheme.Text;
            // Every cell on this level — selected or not.
            foreach (var c in room.Cells.Where(q => q.Y == _layer))
                _roomsRoot.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(2.2f, 0.02f, 2.2f) },
                    MaterialOverride = Flat(col with { A = sel ? 0.30f : 0.16f }),
                    Position = InteriorGrid.CellCenter(c) with { Y = y },
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
                });
            if (sel)
            {
                // FirstOrDefault yields a default cell when no cell is on this level, so the Any
                // check below keeps the label from landing there.
                var c = room.Cells.FirstOrDefault(q => q.Y == _layer);
                if (room.Cells.Any(q => q.Y == _layer))
                {
                    var extra = light is { } spec && spec.Brightness != RoomBrightness.Standard
                        ? " · " + spec.Brightness.ToString().ToUpperInvariant() : "";
                    // An unknown preset falls back to the raw colour string.
                    var lbl = light is { } sp3
                        ? (RoomDecor.LightPresets.FirstOrDefault(p => p.Hex.Equals(sp3.Color,
                            System.StringComparison.OrdinalIgnoreCase)).Name ?? sp3.Color)
                        : "DEFAULT LIGHT";
                    _roomsRoot.AddChild(Tag3D(RoomName(room) + " · " + lbl.ToUpperInvariant() + extra, col,
                        InteriorGrid.CellCenter(c) with { Y = y + 0.9f }, 22));
                }
            }
        }

        for (var i = 0; i < _rmFaces.Count; i++)
        {
            var face = _rmFaces[i];
            var hover = i == _rmHoverFace;
            // A shared boundary shows its EFFECTIVE mode as one tappable icon:
            // open (auto or set), door (auto or set), wall.  Unoccupied edges
            // show the window state instead.
            string glyph;
            Color col;
            bool auto;
            // Shared indexes _faces, and auto means no explicit choice was made.
            if (face.Shared >= 0)
                (glyph, col, auto) = Effective(_faces[face.Shared]) switch
                {
                    FaceMode.Open => ("⇔", OpenCol, Choice(_faces[face.Shared]) == null),
                    FaceMode.Door => ("▯", DoorCol, Choice(_faces[face.Shared]) == null),
                    _             => ("▬", WallCol, Choice(_faces[face.Shared]) == null)
                };
            else
            {
                // A face with no window entry, or a null window list, counts as auto.
                auto = !(_bp.Windows?.Any(w => w.Cell == face.Cell && w.Face == face.Dir) ?? false);
                col = WindowOn(face) ? UiTheme.Cyan : UiTheme.TextDim;
                glyph = WindowOn(face) ? "◫" : "▬";
            }
            var m = new Node3D { Name = $"RoomFace{i}", Position = face.Pos };
            _roomsRoot.AddChild(m);
            // Backing plate first, so the glyph stays readable over the geometry behind it.
            var bg = Tag3D("●", UiTheme.Bg with { A = 0.82f }, Vector3.Zero, hover ? 92 : 74);
            bg.Font = FaceFont;
            m.AddChild(bg);
            if (auto)   // dashed-look ring reads as "exists but nobody chose it"
                m.AddChild(DashedRing(0.36f * (hover ? 1.15f : 1f), 0.05f,
                    col with { A = 0.85f }));
            var t = Tag3D(glyph, hover ? col.Lightened(0.3f) : col, Vector3.Zero, hover ? 58 : 46);
            t.Font = FaceFont; t.RenderPriority = 2;
            m.AddChild(t);
            if (hover)
            {
                // Name the face so a room author knows what they are changing.
                var nm = Tag3D(face.Shared >= 0 ? FaceLabel(_faces[face.Shared])
                    : (WindowOn(face) ? "WINDOW" : "WALL") + " · " + (auto ? "AUTO" : "SET"),
                    col.Lightened(0.2f), new Vector3(0f, -0.62f, 0f), 30);
                nm.Name = "FaceLabel";
                m.AddChild(nm);
            }
        }
        // Furnishings: every prop on this level as a plate over its footprint.
        // Red where the engine would not place one.
        var issues = RoomDecor.CheckAll(_bp, _rmGrid);
        // The issues are indexed like _bp.Props. The carried prop is skipped because the ghost
        // draws it.
        for (var i = 0; i < (_bp.Props?.Count ?? 0); i++)
        {
            var p = _bp.Props[i];
            if (p.Y != _layer || i == _carry || !PropCatalog.TryGet(p.Id, out var d)) continue;
            var issue = issues[i] != PropIssue.None;
            var col = i == _rmHoverProp ? UiTheme.Cyan : issue ? UiTheme.Red : UiTheme.Text;
            _roomsRoot.AddChild(Plate(p, d, col with { A = i == _rmHoverProp ? 0.45f : issue ? 0.4f : 0.12f }));
            // A permanent marker for a prop whose problem would otherwise stay hidden.
            if (issue && RoomDecor.Hidden(issues[i]))
                _roomsRoot.AddChild(Tag3D("✖", UiTheme.Red,
                    InteriorProps.Xform(p, 2.5f).Origin + new Vector3(0, 0.4f, 0), 40));
        }
        RebuildPropGhost();
    }

    private static Label3D Tag3D(string text, Color c, Vector3 pos, int size) => new()
    {
        Text = text, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
        NoDepthTest = true, PixelSize = 0.012f, FontSize = size, Modulate = c,
        OutlineSize = 8, OutlineModulate = new Color(0, 0, 0, 0.85f),
        Font = UiTheme.Mono, Position = pos, RenderPriority = 2
    };

    /// <summary>A flat plank over the prop's footprint.</summary>
    private static MeshInstance3D Plate(RoomProp p, PropDef d, Color c) => new()
    {
        Mesh = new BoxMesh { Size = new Vector3(d.W, 0.03f, d.D) },
        MaterialOverride = Flat(c, true),
        Transform = InteriorProps.Xform(p, 2.5f) with
        { Origin = InteriorProps.Xform(p, 2.5f).Origin + new Vector3(0, d.Elev + 0.03f, 0) },
        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
    };

    /// <summary>The cursor's ghost: the chosen prop where the raycast is,
    /// coloured by ITS OWN verdict — green fits, red would be wrong.</summary>
    private void RebuildPropGhost()
    {
        // The old ghost may already be gone along with a freed root.
        if (_propGhost != null && GodotObject.IsInstanceValid(_propGhost)) _propGhost.QueueFree();
        _propGhost = null;
        if (_roomsRoot == null || _ghostProp is not RoomProp p
            || !PropCatalog.TryGet(p.Id, out var d)) return;
        var col = _ghostWhy == null ? UiTheme.Green : UiTheme.Red;
        _propGhost = new MeshInstance3D
        {
            Name = "PropGhost",
            Mesh = InteriorProps.Build("prop_" + p.Id),
            MaterialOverride = Flat(col with { A = 0.55f }),
            Transform = InteriorProps.Xform(p, 2.5f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        _roomsRoot.AddChild(_propGhost);
        // The footprint plank, because a furniture silhouette alone does not
        // say how much floor it needs — and that is half of this verdict.
        _propGhost.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(d.W, 0.02f, d.D) },
            MaterialOverride = Flat(col with { A = 0.6f }, true),
            Position = new Vector3(0, d.Elev + 0.02f, 0),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    /// <summary>The input gate for the room editor: mouse motion hovers,
    /// a left-click hovers at the click position and then acts.</summary>
    private bool RoomsInput(InputEvent e)
    {
        if (!_roomsOn) return false;
        // These tools leave room mode and let the event pass on to them.
        if (_detailTool || _hullBrush) { SetRoomsMode(false); return false; }  // those own the same left-click
        switch (e)
        {
            // Hover is skipped while a synthesised mouse position is active.
            case InputEventMouseMotion when _simMouse is null:
                RoomsHover(((InputEventMouseMotion)e).Position);
                return true;
            case InputEventMouseButton mb when mb.Pressed && mb.ButtonIndex == MouseButton.Left:
                // Acts on the SCREEN position of the click itself, so it never
                // needs a motion event first.
                GetViewport().GuiReleaseFocus();   // a click in the 3-D view leaves any panel's typing
                // Hover is recomputed at the click position first, so the click acts on what is
                // under it even with no prior motion.
                RoomsHover(mb.Position);
                RoomsClick(mb.ShiftPressed, mb.AltPressed);
                GetViewport().SetInputAsHandled();
                return true;
        }
        return false;
    }

    private bool RoomsKey(InputEventKey k)
    {
        var cmd = k.CtrlPressed || k.MetaPressed;
        // Entering the room editor is an advanced step.
        if (k.Keycode == Key.I && !cmd && !k.AltPressed)
        {
            if (!BuilderAdvanced) { AdvancedOnlyHint("Room editor"); return true; }
            SetRoomsMode(!_roomsOn);
            return true;
        }
        // Ctrl or Meta combinations fall through to other shortcuts.
        if (!_roomsOn || cmd) return false;
        switch (k.Keycode)
        {
            case Key.Q or Key.E or Key.R:
                // Q and R turn +45 and E turns -45, or 15 with Shift.
                TurnProp((k.Keycode == Key.E ? -1 : 1) * (k.ShiftPressed ? 15 : 45));
                return true;
            case Key.Delete or Key.Backspace:
                if (_rmHoverProp >= 0) RemoveProp(_rmHoverProp);
                // Delete is consumed even with nothing hovered.
                return true;   // consume
            case Key.Escape:
                // The first Escape disarms the tool and the second leaves the editor.
                if (_propTool != null) ArmProp(null);
                else SetRoomsMode(false);
                return true;
        }
        return false;
    }

    /// <summary>Floor intersection for the prop ray; null pointing at the sky.</summary>
    private (float X, float Z)? FloorHit(Vector2 screen)
    {
        var (from, dir) = Screen.Stage.Ray(screen);
        from = Screen.Stage.BuildRoot.ToLocal(from);
        // The direction goes through the inverse basis into BuildRoot space and is renormalised in
        // case that basis is scaled.
        dir = (Screen.Stage.BuildRoot.GlobalBasis.Inverse() * dir).Normalized();
        var y = _layer * 2.5f + 0.15f;
        // A ray that is nearly horizontal never meets the floor, and skipping it avoids dividing
        // by almost zero.
        if (Mathf.Abs(dir.Y) < 1e-4f) return null;
        var t = (y - from.Y) / dir.Y;
        // t <= 0 means the plane is behind the ray origin.
        return t <= 0 ? null : (from.X + dir.X * t, from.Z + dir.Z * t);
    }

    /// <summary>Hover work: nearest face marker in screen space, else a prop
    /// or floor target for the furnish tool.  Rebuild only when a hit
    /// actually CHANGES.</summary>
    private void RoomsHover(Vector2 screen)
    {
        // A level change since the last rebuild refreshes the room data before hit-testing.
        if (_rmLayer != _layer) RoomsChanged();
        // This is the pick radius in screen pixels, and the nearest marker within it wins.
        int face = -1; var best = 22f;
        if (_propTool == null)   // armed furnishings: the face ring yields to the cursor entirely
            for (var i = 0; i < _rmFaces.Count; i++)
            {
                HangarStage stage = Screen.Stage; Node3D build = Screen.Stage.BuildRoot;
                var f = _rmFaces[i];
                if (stage.ScreenPos(build.ToGlobal(f.Pos)) is Vector2 s && s.DistanceTo(screen) < best)
                { best = s.DistanceTo(screen); face = i; }
            }

        _rmFloor = FloorHit(screen);
        // Only hit a prop when the cursor is not on a face at all.
        int prop = -1;
        if (_rmFloor is (float fx, float fz) && face < 0)
            // Topmost first = the last one placed: stacking reads as intentional.
            for (var i = (_bp.Props?.Count ?? 0) - 1; i >= 0 && prop < 0; i--)
            {
                var p = _bp.Props[i];
                if (p.Y != _layer || i == _carry) continue;
                if (!PropCatalog.TryGet(p.Id, out var d)) continue;
                var fp = RoomDecor.Footprint(p, d);
                // Wall pieces get a larger grace margin than free-standing ones.
                if (fp.Contains(fx, fz, d.Mount == PropMount.Wall ? 0.2f : 0.05f)) prop = i;
            }

        // Only a change of hover target rebuilds the overlay, and plain motion just moves the
        // ghost.
        var changed = face != _rmHoverFace || prop != _rmHoverProp;
        _rmHoverFace = face; _rmHoverProp = prop;
        UpdatePropCandidate();
        if (changed) RebuildRoomMarks();
        else RebuildPropGhost();   // the armed prop follows the cursor even between rebuilds
        SyncRoomsPanel();
    }

    /// <summary>What a click here WOULD place — checked before the click, so
    /// the ghost's colour is a promise instead of something you find out by
    /// failing.</summary>
    private void UpdatePropCandidate()
    {
        _ghostProp = null; _ghostWhy = null;
        if (_propTool is not { } id || _rmFloor is not (float fx, float fz)
            || _rmCtx == null || !PropCatalog.TryGet(id, out var def)) return;
        // The floor point snaps to a 0.05 grid first. For example, 3.437 becomes 3.45.
        var x = Mathf.Snapped(fx, 0.05f);
        var z = Mathf.Snapped(fz, 0.05f);
        var ( p, _) = RoomDecor.Snap(_rmCtx.Rooms, def, _layer, x, z, _propYaw, 0.9f);
        _ghostProp = p;
        // The carried prop is excluded so it is not checked against itself.
        _ghostWhy = PropWhy(p, _carry);
    }

    /// <summary>The engine's own verdict on one prospective prop.
    /// <paramref name="replace"/> is the carried index (excluded from its own
    /// furniture check); <paramref name="extra"/> stands in for props not
    /// appended yet.</summary>
    private string PropWhy(RoomProp p, int replace, IEnumerable<RoomProp> extra = null)
    {
        if (_rmCtx == null) return "No rooms.";
        // The candidate goes last in a copy of the props, with the replaced index left out and any
        // not-yet-added props included, so Check judges index Count-1 against everything else.
        var others = (_bp.Props ?? new List<RoomProp>())
            .Where((_, i) => i != replace).Concat(extra ?? System.Array.Empty<RoomProp>()).ToList();
        others.Add(p);
        var issue = RoomDecor.Check(_rmCtx, others, others.Count - 1);
        if (issue != PropIssue.None) return RoomDecor.Reason(issue);
        // The furniture clash is checked only after the engine reports no issue.
        if (PropCatalog.TryGet(p.Id, out var d) && InteriorProps.ClashesFurniture(_rmCtx.Grid, p, d, 2.5f))
            return "Inside the room's built-in furniture.";
        return null;
    }

    private void RoomsClick(bool shift, bool alt)
    {
        // Armed: a click PLACES (repeatable — keep the tool armed until Esc).
        if (_propTool != null) { PlaceProp(); return; }
        // The hovered index is bounds-checked against the current face list.
        if (_rmHoverFace >= 0 && _rmHoverFace < _rmFaces.Count)
        {
            var f = _rmFaces[_rmHoverFace];
            if (f.Shared >= 0)
            {
                // _hoverFaceIcon is set only for the FaceClick call and reset to -1 right after
                // it.
                _hoverFaceIcon = FaceIndex(f.Cell, f.Dir);
                FaceClick(shift);   // shared protocol: change / shift=auto
                _hoverFaceIcon = -1;
                return;
            }
            // Shift sends null to return the window to auto, and otherwise flips its current
            // state.
            ToggleWindow(f.Cell, f.Dir, shift ? null : !WindowOn(f));
            return;
        }
        if (_rmHoverProp >= 0)
        {
            if (alt) { RemoveProp(_rmHoverProp); return; }   // Alt-click = rub it out
            // Pick it up where it sits (keeps its yaw), arm the tool as usual.
            var p = _bp.Props[_rmHoverProp];
            // The carried prop's yaw becomes the tool's yaw, so the ghost keeps its orientation.
            _carry = _rmHoverProp; _propYaw = p.Yaw;
            // keepCarry stops ArmProp from clearing the carry just set.
            ArmProp(p.Id, keepCarry: true);
            return;
        }
        // Empty floor: just a selection — "paint this room" without switching tools.
        if (_rmFloor is (float px, float pz) && _rmGrid != null)
        {
            // Cells are 2.5 wide, and FloorToInt rounds negatives down. For example, -0.5 maps to
            // cell -1.
            var cell = new Int3(Mathf.FloorToInt(px / 2.5f), _layer,
                Mathf.FloorToInt(pz / 2.5f));
            // A floor cell outside any room clears the selection.
            _roomSel = _rmGrid.Rooms.RoomIdOf(cell) >= 0 ? cell : null;
            RebuildRoomMarks(); SyncRoomsPanel();
        }
    }

    /// <summary>Arm (or disarm) the furnish tool; picking a catalogue row ARMS.</summary>
    public void ArmProp(string id, bool keepCarry = false)
    {
        // A disarm or an unknown id also drops the carry.
        if (!keepCarry) _carry = -1;    // every row's "place" clears any carry
        _propTool = id != null && PropCatalog.TryGet(id, out _) ? id : null;
        if (_propTool == null) _carry = -1;
        UpdatePropCandidate();
        RebuildRoomMarks();
        SyncRoomsPanel();
    }

    private void TurnProp(int deg)
    {
        // Armed: the NEXT piece faces this way.
        if (_propTool != null)
        {
            // This wraps to 0..359 for negative turns too. For example, yaw 30 turned by -45 gives
            // -15 % 360 = -15, then +360 = 345.
            _propYaw = ((_propYaw + deg) % 360 + 360) % 360;
            UpdatePropCandidate();
            RebuildPropGhost();
            SyncRoomsPanel();
            return;
        }
        // Idle: turn the hovered piece in place; wall props keep facing the room,
        // and a turn the engine would not accept is refused.
        if (_rmHoverProp < 0 || _bp.Props == null
            || !PropCatalog.TryGet(_bp.Props[_rmHoverProp].Id, out var d)) return;
        if (d.Mount == PropMount.Wall)
        { UiToast.Show("Wall props always face the room.", UiTheme.TextDim, 2f); return; }
        var was = _bp.Props[_rmHoverProp];
        var turned = was with { Yaw = (short)(((was.Yaw + deg) % 360 + 360) % 360) };
        // A refused turn returns before Push, so the blueprint and undo stack stay as they were.
        if (PropWhy(turned, _rmHoverProp) is string why) { Deny(why); return; }
        // Push runs before the blueprint changes.
        Push();
        _bp.Props[_rmHoverProp] = turned;
        Changed();
    }

    private void Deny(string why)
    {
        UiToast.Show(why, UiTheme.Amber, 2.2f);
        GameAssets.Play2D(this, "ui_deny");
    }

    private void PlaceProp()
    {
        if (_ghostProp is not RoomProp p) return;
        // A refused placement is denied before Push, so nothing is recorded.
        if (_ghostWhy is string why) { Deny(why); return; }

        Push();
        // The prop list is created on the first placement.
        _bp.Props ??= new List<RoomProp>();
        string mirrorSkip = null;
        // A carry index that is still in range means a move, which overwrites the slot so the prop
        // keeps its index.
        if (_carry >= 0 && _carry < _bp.Props.Count)
        {
            // MOVE: the same object, new place — replaces in position, so its
            // index survives the move.
            _bp.Props[_carry] = p;
            // Unlike a new placement, a move disarms the tool after one click.
            _carry = -1;
            _propTool = null;
        }
        else
        {
            _bp.Props.Add(p);
            // Mirror extends to room design: a new piece gets a mirrored twin —
            // skipped when it would land ON its source, or when the twin would
            // not fit.
            if (_mirror)
            {
                var twin = RoomDecor.MirrorX(p, _mirrorTwoC);
                // No twin when it would sit within 0.3 of the source's X, which means the piece is
                // on the mirror line and the twin would overlap it.
                if (Mathf.Abs(twin.Position(2.5f).x - p.Position(2.5f).x) > 0.3f)
                {
                    // The source is already appended, so the twin is checked against it as well;
                    // replace -1 excludes nothing.
                    mirrorSkip = PropWhy(twin, -1);
                    if (mirrorSkip == null) _bp.Props.Add(twin);
                }
            }
        }
        GameAssets.Play2D(this, "ui_click");
        if (mirrorSkip != null)
            UiToast.Show("Mirror copy skipped: " + mirrorSkip, UiTheme.TextDim, 2.2f);
        Changed();   // props are furniture — the sim problem list stays
    }
}
