using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab : HangarTab
{
    public async Task<(bool ok, string log)> SelfTest()
    {
        var log = new List<string>();
        var ok = true;
        void Check(string name, bool pass, string detail)
        {
            // An empty detail adds no trailing space. Because of &=, one failed check leaves ok
            // false for the rest of the run.
            log.Add(name + "=" + (pass ? "ok" : "FAIL") + (detail != "" ? " " + detail : ""));
            ok &= pass;
        }
        SetTool(null);
        var advSelf = BuilderAdvanced;
        SetBuilderMode(true, false);
        await Frames(2);
        // Del removes the multi-selection, focus rules and hotkeys.
        var mirrorDel0 = _mirror; _mirror = false;
        var n0 = _bp.Modules.Count;
        var two = _bp.Modules.Where(m => !GameData.Modules.Get(m.ModuleId).Walkable).Take(2)
            .Select(m => m.Slot).ToArray();
        _selection.Clear(); _selection.UnionWith(two);
        (FindChild("Palette*", true, false) as Control ?? _search).GrabFocus();
        // The search field holds focus without being edited. Delete must still act on the
        // selection, which is what this check covers.
        _search.GrabFocus();
        _search.Unedit();
        TestKey(Key.Delete);
        await Frames(3);
        Check("delete_multi_focused_search", _bp.Modules.Count == n0 - two.Length, $"{n0}->{_bp.Modules.Count}");
        TestKey(Key.Z, ctrl: true);
        await Frames(3);
        Check("undo_hotkey", _bp.Modules.Count == n0, "");
        _mirror = mirrorDel0;
        var any = _bp.Modules.First(m => !GameData.Modules.Get(m.ModuleId).Walkable).Slot;
        _selection.Clear(); _selection.Add(any);
        // Focus goes to the first visible focusable button, so Backspace is tested while a button
        // owns focus.
        foreach (var b in FindChildren("*", "Button", true, false).OfType<Button>())
            if (b.Visible && b.IsVisibleInTree() && b.FocusMode != Control.FocusModeEnum.None)
                { b.GrabFocus(); break; }
        TestKey(Key.Backspace);
        await Frames(3);
        Check("backspace_focused_button", _bp.Modules.All(m => m.Slot != any), "");
        // The undo brings `any` back so the later steps can select it again.
        TestKey(Key.Z, ctrl: true);
        await Frames(3);
        _search.GrabFocus();
        // Here the field is being edited. Delete belongs to the text, so the module must survive.
        _search.Edit();
        _selection.Clear(); _selection.Add(any);
        TestKey(Key.Delete);
        await Frames(3);
        Check("delete_ignored_while_typing", _bp.Modules.Any(m => m.Slot == any), "");
        _search.Unedit();
        // Focus is released so that T, R and G reach the builder and not a control.
        GetViewport().GuiReleaseFocus();
        // T rotates the selection; Ctrl+Z undoes it.
        var before = _bp.Modules.First(m => m.Slot == any);
        TestKey(Key.T);
        await Frames(3);
        var after = _bp.Modules.First(m => m.Slot == any);
        Check("rot_x_selection", after.Rotation != before.Rotation, $"{before.Rotation}->{after.Rotation}");
        TestKey(Key.Z, ctrl: true);
        await Frames(2);
        // Upright rooms refuse T with a hint and stay put; R still yaws them.
        var room = _bp.Modules.FirstOrDefault(m => GameData.Modules.Get(m.ModuleId).AllowedRotations == RotationRule.OnlyPitchedYawed);
        if (room != null)
        {
            _selection.Clear(); _selection.Add(room.Slot);
            LastHint = null;
            TestKey(Key.T);
            await Frames(3);
            var up = _bp.Modules.First(m => m.Slot == room.Slot);
            Check("upright_hint", LastHint != null && up.Rotation == room.Rotation, LastHint ?? "no hint");
            TestKey(Key.R);
            await Frames(3);
            var yawed = _bp.Modules.First(m => m.Slot == room.Slot);
            Check("upright_yaw", yawed.Rotation != room.Rotation, "");
            TestKey(Key.Z, ctrl: true);
            await Frames(2);
        }
        // WALK (G): into the current design; Esc is back with the stage camera and the
        // design itself untouched.
        _selection.Clear();
        // This signature covers slot, id, position and rotation in list order. It is compared
        // after the walk and again after every sub-test, so any change or reordering fails the
        // check.
        var sig = string.Join(';', _bp.Modules.Select(m => $"{m.Slot}:{m.ModuleId}:{m.Position}:{m.Rotation}"));
        TestKey(Key.G);
        await Frames(3);
        var walkOk = TestWalking;
        Check("walk_enter", walkOk, walkOk ? $"unreachable {WalkUnreachable.Count}" : "no walkable rooms");
        if (walkOk)
        {
            // Arms, when shown, are in walk mode playing a locomotion clip.
            await Frames(3);
            // The check also passes when the arms have no body or first-person hands are turned
            // off.
            var armsUp = _walkArms is { HasBody: false } || !GamePrefs.FpHands
                || (_walkArms != null && _walkArms.ArmsVisible && _walkArms.Mode == Brarato.Game.Client.Raid.FpArmsMode.Walk
                    && _walkArms.CurrentClip is "idle" or "walk" or "jump_fall");
            Check("walk_arms", armsUp, $"arms {_walkArms?.ArmsVisible}, clip {_walkArms?.CurrentClip}");
            TestKey(Key.Escape);
            await Frames(3);
            // Leaving walk mode must hand the viewport back to the stage camera.
            var back = !TestWalking && GetViewport().GetCamera3D() == Screen.Stage.Camera;
            Check("walk_exit", back, "");
        }
        Check("design_unchanged", sig == string.Join(';', _bp.Modules.Select(m => $"{m.Slot}:{m.ModuleId}:{m.Position}:{m.Rotation}")), "");
        // Easy and orient results are only logged. Unlike Check, they leave ok unchanged.
        var easyOk = await EasySelfTest();
        log.Add("easy=" + (easyOk ? "ok" : "FAIL"));
        var orientOk = await OrientSelfTest();
        log.Add("orient=" + (orientOk ? "ok" : "FAIL"));
        var (cw, cl) = await CutawaySelfTest();
        Check("cutaway", cw, cl);
        var (hbOk, hbLog) = await HullBrushSelfTest();
        Check("hull_brush", hbOk, hbLog);
        var (tlOk, tlLog) = await ToolsSelfTest();
        Check("tools", tlOk, tlLog);
        var (cosOk, cosLog) = await CosmeticsSelfTest();
        Check("cosmetics", cosOk, cosLog);
        var (rmOk, rmLog) = await RoomsSelfTest();
        Check("rooms", rmOk, rmLog);
        // After all the sub-tests the original design must be back.
        Check("design_restored", sig == string.Join(';', _bp.Modules.Select(m => $"{m.Slot}:{m.ModuleId}:{m.Position}:{m.Rotation}")), "");
        SetBuilderMode(advSelf, false);     // restore the user's complexity level
        var text = string.Join(' ', log);
        Log.Info("builder", $"BUILDER SELFTEST {(ok ? "PASS" : "FAIL")} {text}");
        return (ok, text);
    }

    /// Fit the floating bars into the gap between the side panels: each bar is scaled down
    /// to fit and centred there; the status strip keeps its scale with its row capped at
    /// 1100px. With a gap under 200px the bars span the window.
    private void FitBars()
    {
        if (_ui == null || !IsVisibleInTree()) return;
        var W = _ui.Size.X;
        // A hidden panel counts as absent, which leaves an 8px margin to the window edge.
        var L = LeftPanel is { } lp && lp.IsVisibleInTree() ? lp.Position.X + lp.Size.X + 8 : 8f;        // right edge of the left panel +margin
        var R = RightPanel is { } rp && rp.IsVisibleInTree() ? rp.Position.X - 8 : W - 8;      // left edge of the right panel -margin
        // For example, with W=1280 and a 150px gap, the bars use 8..1272.
        if (R - L < 200) { L = 8; R = W - 8; }                          // no sensible gap → span the window
        foreach (var path in new[] { "Toolbar", "ViewBar", "StatusStrip", "OverlayBadge" })
        {
            if (_ui.GetNodeOrNull<Control>(path) is not { } bar) continue;
            float nat, scale, cx;
            if (path == "StatusStrip")
            {
                // Keep the strip unscaled, fit its row to the band and centre it in the gap.
                bar.Scale = Vector2.One;
                bar.Size = new(Mathf.Min(R - L, 1100), bar.Size.Y);
                FitStatusRow(Mathf.Min(R - L, 1100));
                bar.Position = new((L + R) / 2f - bar.Size.X / 2f, bar.Position.Y);
            }
            else
            {
                nat = bar.GetCombinedMinimumSize().X;
                if (Args.Has("--fitbars-debug"))
                    GD.Print($"FITBARS {path} natural={nat} l={L} r={R} pos={bar.Position} size={bar.Size}");
                // The scale never exceeds 1, so bars only shrink. Max(nat,1) avoids dividing by
                // zero. For example, a 600px gap and an 800px bar give a scale of 0.75.
                scale = Mathf.Min(1, (R - L) / Mathf.Max(nat, 1));
                bar.Scale = new(scale, scale);
                // With the pivot at the top-left, scaling shrinks toward the left. The position is
                // therefore offset by half the scaled width. For example, cx=640, width 800 and
                // scale 0.75 give x=340.
                bar.PivotOffset = Vector2.Zero;
                cx = (L + R) / 2f;                                          // centred in the gap
                // After scaling, re-centre so the visible width is centred on cx.
                bar.Position = new(cx - bar.Size.X * scale / 2f, bar.Position.Y);
            }
        }
    }

    /// <summary>
    /// This is null when the asset is absent, and it loads again on every access.
    /// </summary>
    private static PackedScene DoorFrameScene =>
        ResourceLoader.Exists("res://assets/interior/interior_doorframe.glb")
            ? GD.Load<PackedScene>("res://assets/interior/interior_doorframe.glb") : null;
    private static PackedScene DoorLeafScene =>
        ResourceLoader.Exists("res://assets/interior/interior_door_leaf.glb")
            ? GD.Load<PackedScene>("res://assets/interior/interior_door_leaf.glb") : null;

    /// Show the walls hidden for walk mode again and forget the door leaves' rest poses.
    private void RestoreWalkWalls()
    {
        // Walls freed while hidden are skipped.
        foreach (var repl in _walkHiddenWalls.Where(GodotObject.IsInstanceValid)) repl.Visible = true;
        _walkHiddenWalls.Clear();
        _leafRest.Clear();
    }

    /// Stand the walker 3 m out from the first door, on either side, whose spot and half-way
    /// cell are walkable with no ladder or hatch near the spot or the door, looking at the door.
    /// Doors stay frozen unless `opening`.
    private void PlaceAtDoor(bool opening)
    {
        var g = _walkGrid;
        // A vertical link in any floor cell within 3.25 m of the point.
        bool LinkNear(Vector3 c)
        {
            // The point is lifted 0.3 m so that a point on the floor resolves to that floor's
            // cell.
            var cc = InteriorGrid.CellOf(c + new Vector3(0, 0.3f, 0));
            for (var da = -1; da <= 1; da++) for (var db = -1; db <= 1; db++)
                {
                    var n = new Int3(cc.X + da, cc.Y, cc.Z + db);
                    var d = InteriorGrid.FloorPos(n);
                    // Only horizontal distance counts. Cells in the 3x3 ring beyond 3.25 m are
                    // ignored.
                    if (d.DistanceTo(new(c.X, d.Y, c.Z)) > 3.25f) continue;
                    if (g.Connected(n, n + new Int3(0, 1, 0)) || g.Connected(n, n + new Int3(0, -1, 0)))
                        return true;
                }
            return false;
        }
        for (var i = 0; i < _doors.Count; i++)
        {
            var c = _doors[i].Item3;
            var n = _doorNormals[i];
            var At = c - new Vector3(0, 1, 0);
            // Both sides of the door are tried, and the first one that passes wins.
            foreach (var dir in new[] { -n, n })
            {
                // A spot is free when its floor cell is walkable.
                bool Free(Vector3 p) => g.IsWalkable(InteriorGrid.CellOf(p + new Vector3(0, 0.3f, 0)));
                foreach (var dist in new[] { 3f })
                {
                    var Stand = At + dir * dist;
                    // The half-way cell must be free too, so the route to the door crosses floor.
                    if (!Free(Stand) || !Free(At + dir * 1.5f) || LinkNear(Stand) || LinkNear(At)) continue;
                    _crew.LocalPos = Stand + new Vector3(0, 0.02f, 0);
                    // The look vector runs from eye height (1.7 m above the spot) to c. Yaw 0
                    // faces -Z: for look (0,0,-3), yaw is atan2(0,3)=0. Pitch is positive when c
                    // is above the eye.
                    var look = c - (Stand + new Vector3(0, 1.7f, 0));
                    _walkYaw = Mathf.Atan2(-look.X, -look.Z);
                    _walkPitch = Mathf.Atan2(look.Y, new Vector2(look.X, look.Z).Length());
                    _doorsFrozen = !opening;
                    _autoWalk = opening ? 1.1 : 0;
                    Log.Info("builder", $"walk: door {i} at {c}, standing {Stand} ({(opening ? "opening" : "closed")})");
                    return;
                }
            }
        }
        // When no door qualifies, the walker's position and view are left as they were.
        Log.Warn("builder", "walk: no door with 3 m of free floor and no ladder within 2 m");
    }
}
