/*
 * Holds four parts of the builder editor: the rotation readout, a headless self-test of the
 * placement orientation rules, the hull paint (livery) controls, and entering and leaving the room
 * editor. Every paint control builds a new livery with `with` and hands it to SetLivery. SetLivery
 * pushes an undo step, stores the livery on the blueprint, resyncs the controls and restyles the
 * 3D visual. The self-test snapshots the blueprint and editor fields, runs its checks on a scratch
 * blueprint, then puts everything back. Room mode remembers the cutaway state it found, so it can
 * restore it on leaving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Godot;
using static Brarato.Game.Client.UI.Widgets;

namespace Brarato.Game.Client.Hangar;

/// <summary>The full editor: palette per module families,
/// orthographic top view + 3D orbit, continuous rotation + connect tool, fill/mirror/layers,
/// compact resource bars, completeness-gated save.</summary>
public partial class BuilderTab : HangarTab
{
    /// <summary>Short axis label for a direction.</summary>
    private static string DirTag(Direction d) => d switch
    {
        Direction.PosX => "+X", Direction.NegX => "-X", Direction.PosY => "+Y",
        Direction.NegY => "-Y", Direction.PosZ => "+Z", _ => "-Z",
    };

    /// <summary>Readout of the current rotation: the world axes the part's up and forward point
    /// along, marked AUTO when the picked module has a mount that orients itself.</summary>
    private string OrientTag()
    {
        // AUTO is shown only when a tool is picked, the module data knows it, and its mount kind
        // is not None.
        var armed = _tool != null && GameData.Modules.TryGet(_tool, out var m) && MountOf(m) != MountKind.None;
        // Both axes come from rotating the local +Y (up) and -Z (forward) through the current
        // rotation byte.
        return $"{(armed ? "AUTO " : string.Empty)}UP {DirTag(GridRotation.Rotate(_rot, Direction.PosY))} FWD {DirTag(GridRotation.Rotate(_rot, Direction.NegZ))}";
    }

    /// <summary>Headless check of the placement orientation rules on a throwaway blueprint that
    /// never reaches SaveTo: side, top and bottom mounts, the R rotation sticking to its face,
    /// the mirror twin and the simple-mode Z rotation. The editor state is restored afterwards.</summary>
    private async Task<bool> OrientSelfTest()
    {
        var log = new List<string>();
        bool ok = true;
        // The blueprint is kept as serialized text and the undo count is recorded, so the restore
        // at the end can rebuild the blueprint and trim only the undo steps the test added.
        var saved = BlueprintSerializer.Serialize(_bp);
        int undo0 = _undo.Count;
        bool mirror0 = _mirror;
        bool adv0 = BuilderAdvanced;
        string tool0 = _tool;
        byte rot0 = _rot;
        int layer0 = _layer;
        // The scratch blueprint has one structure block at the origin; its slot is what the hover
        // picks aim at.
        _bp = new Blueprint { Id = Guid.NewGuid(), Name = "selftest" };
        int slot = _bp.Add("structure_block_m", new Int3(0, 0, 0)).Slot;
        // Mirror detection, the change flag, mirror and layer are reset so every check starts from
        // the same state.
        DetectMirror(false);
        Changed(false);
        _mirror = false;
        _layer = 0;

        // px, the +X face of the origin block, is handed to the instance helpers through each
        // Scope.
        var px = new Int3(1, 0, 0);
        _rot = 0;
        SetTool("missile_pod");
        Hover();
        // Each result is ANDed into ok, so one failure fails the whole test while every later
        // check still runs; Describe supplies the hover status for the log.
        ok &= Check("rack_side_up_x", (byte)Fine() == 0 && Tilt() == Direction.NegZ && _hoverAnchor.X == 2 && _hoverReason == null, Describe());
        Mount(true);
        ok &= Check("rack_top_up_y", Fine() == Direction.PosY && Tilt() == Direction.NegZ && _hoverAnchor.Y == 2 && _hoverReason == null, Describe());
        Mount(false);
        ok &= Check("rack_bottom_up_-y", Fine() == Direction.NegY && _hoverAnchor.Y == -1 && _hoverReason == null, Describe());

        SetTool("cannon_s");
        Hover();
        ok &= Check("turret_side_up_x", (byte)Fine() == 0 && Tilt() == Direction.NegZ && _hoverReason == null, Describe());
        Mount(true);
        ok &= Check("turret_top_up_y", Fine() == Direction.PosY && _rot == 0, Describe());

        SetTool("turret_station");
        Hover();
        ok &= Check("gun_pod_faces_out", Fine() == Direction.PosY && Tilt() == Direction.PosX, Describe());

        SetTool("missile_pod");
        Hover();
        // An R spin around the Y axis must move forward off -Z on a side mount. Hovering again
        // must keep it, and mounting on top must reset it for the new face.
        Rotate(new Int3(0, 1, 0));
        Direction stuck = Tilt();
        ok &= Check("r_spins_around_n", (byte)Fine() == 0 && stuck != Direction.NegZ, Describe());
        Hover();
        ok &= Check("r_sticks", (byte)Fine() == 0 && Tilt() == stuck, Describe());
        Mount(true);
        ok &= Check("r_resets_new_normal", Fine() == Direction.PosY && Tilt() == Direction.NegZ, Describe());

        SetTool("crew_quarters");
        _rot = 0;
        Hover();
        ok &= Check("room_upright", Fine() == Direction.PosY, Describe());
        Rotate(new Int3(0, 1, 0));
        // Rooms stay upright, and a room's yaw must survive moving from the side face to the top.
        byte rotR = _rot;
        Mount(true);
        Hover();
        ok &= Check("room_keeps_yaw", Fine() == Direction.PosY && _rot == rotR && rotR != 0, Describe());

        // The mirror twin.
        _bp.Modules.Clear();
        _bp.Add("structure_block_s", new Int3(0, 0, 0));
        // Clearing the modules drops the first block, so the slot is read again from the new
        // block.
        slot = _bp.Modules[0].Slot;
        DetectMirror(false);
        _mirror = true;
        SetTool("missile_pod");
        // The hover is aimed at the +X face of the origin cell.
        HoverPick((new Int3(0, 0, 0), px, slot));
        // With mirror on, one anchor should plan two placements. The twin is expected at X = -1,
        // with up turned to -X and forward still -Z.
        var twin = PlanPlacements([_hoverAnchor]);
        bool twinOk = twin.Count == 2 && twin.All(p => p.ok)
            && GridRotation.Rotate(twin[1].m.Rotation, Direction.PosY) == Direction.NegX
            && GridRotation.Rotate(twin[1].m.Rotation, Direction.NegZ) == Direction.NegZ
            && twin[1].m.Position.X == -1;
        ok &= Check("mirror_twin_up_-x", twinOk, string.Join(" | ", twin.Select(p => $"{p.m.Position} r{p.m.Rotation} {p.ok}")));
        _mirror = false;

        SetBuilderMode(false, false);
        // Two frames let the simple-mode toolbar lay out before its RotZ button's visibility is
        // checked.
        await Frames(2);
        bool rotBtn = FindChild("RotZ", true, false) is Control rzMove && rzMove.Visible && rzMove.IsVisibleInTree();
        ok &= Check("rot_z_button_simple", rotBtn, "");
        SetTool("structure_block_s");
        _rot = 0;
        Mount(true);
        byte before = _rot;
        LastHint = null;
        // Clearing LastHint and releasing GUI focus lets the Y key reach the builder instead of a
        // focused control. Any hint it raises then fails the check.
        GetViewport().GuiReleaseFocus();
        TestKey(Key.Y, false, false, false);
        await Frames(3);
        // A simple-mode Z rotation must change the rotation byte but leave forward on -Z.
        ok &= Check("rot_z_key_simple", _rot != before && GridRotation.Rotate(_rot, Direction.NegZ) == Direction.NegZ && LastHint == null, $"{before}->{_rot} {LastHint}");
        Mount(true);
        // After remounting on top, up must no longer be +Y, showing the Z rotation was kept.
        ok &= Check("rot_z_kept", GridRotation.Rotate(_rot, Direction.PosY) != Direction.PosY, Describe());

        // Restoring goes in order: blueprint first, then the undo steps are trimmed, then the
        // mirror state is set before DetectMirror runs and the tool is set after the builder mode.
        _bp = BlueprintSerializer.Deserialize(saved);
        _undo.RemoveRange(undo0, _undo.Count - undo0);
        _mirror = mirror0;
        DetectMirror(false);
        _rot = rot0;
        _layer = layer0;
        _hoverCell = null;
        SetBuilderMode(adv0, false);
        SetTool(tool0);
        Changed(false);
        FlushShell();
        await Frames(2);
        ReportTest("ui.builder_orient", ok, string.Join(' ', log));
        return ok;

        // Each helper builds a fresh OrientScope from the current ok, log, px and slot and passes
        // it by ref. The instance methods therefore see the state as it stands at that call.
        OrientScope Scope() => new OrientScope { ok = ok, log = log, px = px, slot = slot };
        // The this. prefix reaches the instance Check rather than this local function. The local
        // version returns pass so the caller can AND it into ok.
        bool Check(string n, bool pass, string info) { var a = Scope(); this.Check(n, pass, info, ref a); return pass; }
        Direction Fine() { var a = Scope(); return RotatedUp(ref a); }
        Direction Tilt() { var a = Scope(); return RotatedNegZ(ref a); }
        string Describe() { var a = Scope(); return HoverStatus(ref a); }
        void Mount(bool top) { var a = Scope(); if (top) HoverPickTop(ref a); else HoverPickBelow(ref a); }
        void Hover() { var a = Scope(); HoverPickX(ref a); }
    }

    // The hull livery the paint section edits.
    private HullPaintSpec Livery => _bp.HullPaint ?? HullPaintSpec.Default;

    /// <summary>
    /// ToHtml(false) drops alpha, so pure red becomes "#FF0000".
    /// </summary>
    private static string Hex(Color c) => "#" + c.ToHtml(false).ToUpperInvariant();
    /// <summary>
    /// A null hex gives the fallback, and Color.FromString also returns the fallback when the text
    /// does not parse.
    /// </summary>
    private static Color Col(string? hex, Color fallback) => hex == null ? fallback : Color.FromString(hex, fallback);

    private void SetLivery(HullPaintSpec l)
    {
        // Value equality on the livery means an unchanged edit returns before Push and records no
        // empty undo step. It also makes a repeated decal commit harmless.
        if (l == Livery) return;
        // Push runs before the blueprint changes, so undo returns to the previous livery.
        Push();
        _bp.HullPaint = l;
        SyncPaintUi();
        ApplyLivery();
        UpdateButtons();
    }

    /// <summary>Restyle and rebuild the visual's decals only: cheap, nothing reloads.</summary>
    private void ApplyLivery()
    {
        // The visual may be missing or already freed, so it is only touched while still a valid
        // Godot object.
        if (_visual != null && GodotObject.IsInstanceValid(_visual))
        {
            _visual.ApplyLivery(_bp.HullPaint);
            _visual.RebuildDetails();
        }
    }

    private void SyncPaintUi()
    {
        var p = Livery;
        _basePick?.SetPickColor(Col(p.Base, BaseSwatches[0]));
        _accentPick?.SetPickColor(Col(p.Accent, AccentSwatches[0]));
        _patternPick?.Select((int)p.Pattern);
        // The no-signal setter keeps a resync from firing Toggled and calling SetLivery again.
        _navPick?.SetPressedNoSignal(p.NavLights);
        SyncPaintPlus();
    }

    private void BuildPaintSection(VBoxContainer side)
    {
        var (sec, body, _) = Widgets.Section("Paint", "livery", "builder_sec_paint", false);
        side.AddChild(sec);
        // These lambdas return the updated livery. The advanced rows below call SetLivery
        // themselves with a nullable colour, where null clears the field.
        body.AddChild(PaintRow(Loc.T("Base"), BaseSwatches, c => Livery with { Base = Hex(c) }, out _basePick, BaseSwatches[0]));
        body.AddChild(PaintRow(Loc.T("Accent"), AccentSwatches, c => Livery with { Accent = Hex(c) }, out _accentPick, AccentSwatches[0]));
        var patRow = UiTheme.HBox(6);
        var patLab = UiTheme.Data(Loc.T("Pattern"), 11, UiTheme.TextDim);
        patLab.CustomMinimumSize = new Vector2(64, 0);
        patLab.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        patRow.AddChild(patLab);
        _patternPick = new OptionButton { Name = "PaintPattern", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        foreach (var p in Enum.GetNames<HullPaintPattern>()) _patternPick.AddItem(p);
        // The item index is cast straight to the enum, which holds only while the pattern values
        // run 0, 1, 2 with no gaps. SyncPaintUi relies on the same mapping.
        _patternPick.ItemSelected += i => SetLivery(Livery with { Pattern = (HullPaintPattern)(int)i });
        patRow.AddChild(_patternPick);
        // ButtonPressed is only a starting value; the SyncPaintUi call at the end sets the real
        // state.
        _navPick = new CheckButton { Text = Loc.T("Nav lights"), ButtonPressed = true };
        _navPick.Toggled += on => SetLivery(Livery with { NavLights = on });
        patRow.AddChild(_navPick);
        body.AddChild(patRow);
        BuildPaintPlus(body);
        SyncPaintUi();
    }

    /// <summary>The advanced paint controls: the second colour, the accent zones, the
    /// engine glow, the nav-light tint, the name decal and the hull number. Both text boxes commit
    /// on Enter or when you click away, and an empty box clears the part.</summary>
    private void BuildPaintPlus(VBoxContainer body)
    {
        _paintPlus = UiTheme.VBox(4);
        _paintPlus.Name = "PaintPlus";
        body.AddChild(_paintPlus);
        _paintPlus.AddChild(UiTheme.Data("ADVANCED PAINT", 11, UiTheme.TextDim));
        _paintPlus.AddChild(PaintRow(Loc.T("Second"),
            [new Color("3a3d42"), new Color("5a5d62"), new Color("8c8270"), new Color("1f2a3c")],
            c => SetLivery(Livery with { Secondary = c.HasValue ? Hex(c.Value) : null }),
            out _secPick,
            true));
        var chipRow = UiTheme.HBox(3);
        var chipLab = UiTheme.Data(Loc.T("Zones"), 11, UiTheme.TextDim);
        chipLab.CustomMinimumSize = new Vector2(64, 0);
        chipLab.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        chipRow.AddChild(chipLab);
        foreach (var z in (HullPaintZones[])[HullPaintZones.Nose, HullPaintZones.Spine,
            HullPaintZones.Fins, HullPaintZones.Engines, HullPaintZones.Belly])
        {
            var b = new Button { Text = z.ToString().ToUpperInvariant(), ToggleMode = true, FocusMode = Control.FocusModeEnum.None, Name = $"Zone{z}",
                TooltipText = "Paint the " + z.ToString().ToLowerInvariant() + " zone in the accent colour" };
            b.AddThemeFontSizeOverride("font_size", 11);
            b.Toggled += on =>
            {
                var zs = Livery;
                // A null Zones counts as no zones. For example, with Nose|Fins set, turning Fins
                // off leaves Nose.
                var nz = on ? zs.Zones.GetValueOrDefault() | z : zs.Zones.GetValueOrDefault() & ~z;
                SetLivery(zs with { Zones = nz });
            };
            // Chips are kept by zone so SyncPaintPlus can set each one from the bitmask.
            _zoneChips[z] = b;
            chipRow.AddChild(b);
        }
        _paintPlus.AddChild(chipRow);
        _paintPlus.AddChild(PaintRow(Loc.T("Glow"), GlowSwatches,
            c => SetLivery(Livery with { Glow = c.HasValue ? Hex(c.Value) : null }),
            out _glowPick,
            false));
        _paintPlus.AddChild(PaintRow(Loc.T("Nav"), NavSwatches,
            c => SetLivery(Livery with { Nav = c.HasValue ? Hex(c.Value) : null }),
            out _navColPick,
            false));
        var decRow = UiTheme.HBox(4);
        var decLab = UiTheme.Data(Loc.T("Name"), 11, UiTheme.TextDim);
        decLab.CustomMinimumSize = new Vector2(64, 0);
        decLab.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        decRow.AddChild(decLab);
        _decalName = new LineEdit { MaxLength = 24, PlaceholderText = Loc.T("ship name decal"), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Name = "DecalName" };
        // Enter and focus loss both commit, so pressing Enter and then clicking away commits
        // twice. The equality check in SetLivery turns the second commit into a no-op.
        _decalName.TextSubmitted += _ => CommitDecalText();
        _decalName.FocusExited += CommitDecalText;
        decRow.AddChild(_decalName);
        decRow.AddChild(UiTheme.SmallButton("=", WearDecalFromName, "Use the design name"));
        _hullNo = new LineEdit { MaxLength = 8, PlaceholderText = "No.", CustomMinimumSize = new Vector2(56, 0),
            Name = "HullNumber", TooltipText = Loc.T("Hull number decal (bow sides; also the Number details)") };
        _hullNo.TextSubmitted += _ => CommitDecalText();
        _hullNo.FocusExited += CommitDecalText;
        decRow.AddChild(_hullNo);
        _paintPlus.AddChild(decRow);
        RegisterAdvanced(_paintPlus);
        SyncPaintPlus();
    }

    /// <summary>Set the two decal text fields from their boxes; an empty box means no decal.</summary>
    private void CommitDecalText()
    {
        // Returns early if either box has not been built yet.
        if (_decalName == null || _hullNo == null) return;
        var d = _decalName.Text.Trim();
        var n = _hullNo.Text.Trim();
        // Both fields are written together from trimmed text, so a box holding only spaces clears
        // its decal.
        SetLivery(Livery with { DecalName = d.Length > 0 ? d : null, HullNumber = n.Length > 0 ? n : null });
    }

    private void SyncPaintPlus()
    {
        var p = Livery;
        // An unset second colour shows the base colour, and unset glow and nav colours show fixed
        // defaults. Parse failures fall back to the first swatch.
        _secPick?.SetPickColor(Col(p.Secondary ?? p.Base, BaseSwatches[0]));
        _glowPick?.SetPickColor(Col(p.Glow ?? "#ff1f12", GlowSwatches[0]));
        _navColPick?.SetPickColor(Col(p.Nav ?? "#ff1a0f", NavSwatches[0]));
        foreach (var (z, b) in _zoneChips) b.SetPressedNoSignal(((p.Zones ?? 0) & z) != 0);
        // A box that has focus is skipped, so a resync during typing does not overwrite the text
        // being edited.
        if (_decalName != null && !_decalName.HasFocus()) _decalName.Text = p.DecalName ?? string.Empty;
        if (_hullNo != null && !_hullNo.HasFocus()) _hullNo.Text = p.HullNumber ?? string.Empty;
    }

    // The room editor, ADVANCED only. Entering turns the cutaway on and cuts from the
    // top, the deck where rooms live; the previous cutaway state is put back on leaving.
    /// <summary>True while the room editor is on.</summary>
    public bool RoomsActive => _roomsOn;

    private ToolButton RoomsButton()
    {
        // The click action is empty; the Toggled handler below does the switching.
        _roomsB = Tool("Rooms", "⌂", "I", RoomsTip, () => { }, true);
        _roomsB.Name = "RoomEditor";
        _roomsB.Toggled += on => SetRoomsMode(on);
        return _roomsB;
    }

    public void SetRoomsMode(bool on)
    {
        // Outside advanced mode any request becomes "off".
        on &= BuilderAdvanced;                // the room tools are advanced-only
        // When nothing changes, the button is still re-synced, so a refused "on" pops the button
        // back up.
        if (on == _roomsOn) { _roomsB?.SetPressedNoSignal(on); return; }
        _roomsOn = on;
        _roomsB?.SetPressedNoSignal(on);      // a code change must not re-enter SetRoomsMode
        _roomsB?.QueueRedraw();
        // The prop tool and the carry are reset on both entry and exit.
        _propTool = null;
        _carry = -1;
        if (on)
        {
            if (_hullBrush) SetHullBrush(false);      // one authoring tool at a time
            if (_detailTool) SetDetailTool(false);
            _selection.Clear();
            RebuildSelection();
            _pasting = false;
            SetTool(null);                            // place nothing by accident while entering
            // The cutaway state is recorded before it is forced on, so leaving the editor turns it
            // off only if it was off on entry.
            _roomsPrevCut = _cutaway;
            if (!_cutaway) SetCutaway(true);
            SetCutAxis(CutAxis.Top, false);           // the deck, where the room floors are
            BuildRoomsPanel();
        }
        else
        {
            if (!_roomsPrevCut && _cutaway) SetCutaway(false);
        }
        // The panel is null until room mode has been entered once.
        if (_roomsPanel != null) _roomsPanel.Visible = on;
        RoomsChanged();
    }
}
