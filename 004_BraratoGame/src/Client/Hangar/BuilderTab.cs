using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Client.Raid;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>
/// Ship builder tab: the array tool repeats the selected modules along an axis.
/// </summary>
public partial class BuilderTab : HangarTab
{
    /// <summary>Simple or Advanced construction controls. Saved ships keep the same geometry.</summary>
    private bool AdvTools => _advanced;
    private Godot.PanelContainer _arrayPanel;
    private Godot.OptionButton _arrAxis;                     // direction of the copies
    private Godot.SpinBox _arrCount;                         // number of copies
    private Godot.SpinBox _arrStep;                          // step along the axis, cells
    private Godot.Label _arrInfo;                            // status line
    private Godot.Label _arrTitle;                           // "ARRAY" header
    private Godot.Node3D _arrayGhost;                        // preview of the copies
    private bool _arrSync;                                   // true while the panel fields are refreshed in code, so their change events do nothing

    /// <summary>True while the copy panel is open.</summary>
    public bool ArrayOpen => _arrayPanel?.Visible == true;

    private void BuildArrayPanel()
    {
        _arrayPanel = new Godot.PanelContainer { Name = "ArrayPanel", Visible = false };
        _arrayPanel.AddThemeStyleboxOverride("panel", UiTheme.Box(UiTheme.Bg with { A = 0.92f },
            UiTheme.Cyan with { A = 0.55f }, 1, 0, 8));
        // The panel is anchored to the bottom center and grows up and to both sides, so it stays
        // centered 84 px above the bottom edge whatever its size.
        _arrayPanel.AnchorLeft = _arrayPanel.AnchorRight = 0.5f;
        _arrayPanel.AnchorTop = _arrayPanel.AnchorBottom = 1f;
        _arrayPanel.OffsetBottom = -84;
        _arrayPanel.GrowVertical = Godot.Control.GrowDirection.Begin;
        _arrayPanel.GrowHorizontal = Godot.Control.GrowDirection.Both;
        _ui.AddChild(_arrayPanel);
        var box = UiTheme.VBox(6); _arrayPanel.AddChild(box);
        _arrTitle = UiTheme.Data("ARRAY", 13, UiTheme.Cyan); box.AddChild(_arrTitle);

        var row = UiTheme.HBox(6); box.AddChild(row);
        _arrAxis = new Godot.OptionButton { Name = "ArrayAxis", TooltipText = "Direction of the copies" };
        _arrAxis.AddThemeFontSizeOverride("font_size", 12);
        // Items are added in ArrayAxes order, so a selected item index is also an ArrayAxes index.
        foreach (var (_, label, _) in ArrayAxes) _arrAxis.AddItem(label);
        _arrAxis.ItemSelected += _ => { if (!_arrSync) PreviewArray(); };
        row.AddChild(_arrAxis);
        _arrCount = ArrayNum("×", "Number of copies (the selection itself is not counted)", 32);
        _arrStep = ArrayNum("STEP", "Offset between copies in cells (default: the selection's own size along the axis)",
            32);

        var ctrls = UiTheme.HBox(6); box.AddChild(ctrls);
        _arrInfo = UiTheme.Data(string.Empty, 12, UiTheme.Green);
        _arrInfo.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        ctrls.AddChild(_arrInfo);
        var apply = UiTheme.SmallButton("Apply ⏎", () => CommitArray(),
            "Place all copies that fit (one undo step)");
        apply.Name = "ArrayApply";
        ctrls.AddChild(apply);
        ctrls.AddChild(UiTheme.SmallButton("Cancel", () => CloseArray(),
            "Close without placing (Esc)"));

        Godot.SpinBox ArrayNum(string label, string tip, int max)
        {
            row.AddChild(UiTheme.Data(label, 12, UiTheme.TextDim));
            var spin = new Godot.SpinBox { MinValue = 1, MaxValue = max, Step = 1, Rounded = true, TooltipText = tip };
            spin.ValueChanged += _ => { if (!_arrSync) PreviewArray(); };
            row.AddChild(spin);
            return spin;
        }
    }

    /// <summary>
    /// The modules the copies repeat: the selection; with mirroring on, a selected mirror pair
    /// is taken only once (its +X line).
    /// </summary>
    private List<PlacedModule> ArraySource()
    {
        var src = _bp.Modules.Where(m => _selection.Contains(m.Slot)).ToList();
        if (!_mirror) return src;
        // A pair partner is matched on module id, position and rotation together.
        var keys = src.Select(m => (m.ModuleId, m.Position, m.Rotation)).ToHashSet();
        return src.Where(m =>
        {
            var def = GameData.Modules.Get(m.ModuleId);
            var (p, r) = Mirror(def, m.Position, m.Rotation);
            // Kept when its mirror is itself or the mirror image is not in the selection.
            if (p == m.Position || !keys.Contains((m.ModuleId, p, r))) return true; // centerline module
            return m.Position.X > p.X;              // each symmetric pair copied once (its +X line)
        }).ToList();
    }

    /// <summary>Along-axis footprint of the copied selection in cells — the default step, so
    /// consecutive copies reproduce the original's own spacing.</summary>
    private int SelectionExtent(Int3 dir)
    {
        // No selected modules returns 1 before the loop, so the int.MaxValue/MinValue seeds never
        // reach the subtraction below.
        if (_bp.Modules.Count(m => _selection.Contains(m.Slot)) == 0) return 1;
        var min = new Int3(int.MaxValue, int.MaxValue, int.MaxValue);
        var max = new Int3(int.MinValue, int.MinValue, int.MinValue);
        foreach (var m in ArraySource())
            foreach (var c in ShipGeometry.Cells(GameData.Modules.Get(m.ModuleId), m.Position, m.Rotation))
            {
                min = Int3.Min(min, c);
                max = Int3.Max(max, c);
            }
        // Cell bounds are inclusive: cells at X 2..4 give a size of 3.
        var size = max - min + Int3.One;
        // Axes are unit vectors, so only which component is nonzero matters, not its sign; the
        // step is never below 1.
        return Math.Max(1, dir.X != 0 ? size.X : dir.Y != 0 ? size.Y : size.Z);
    }

    /// <summary>Open the copy panel. Values not given fall back to the saved axis preference,
    /// three copies and the selection's own extent. Drops any live stamp first — the
    /// copies are computed from the selection.</summary>
    public void OpenArray(int? axis = null, int? count = null, int? step = null)
    {
        if (!AdvTools) return;
        if (_selection.Count == 0)
        {
            UiToast.Show("Select the modules to repeat first (click, Shift+click), then Array (Ctrl+D).",
                UiTheme.Amber, 3f);
            GameAssets.Play2D(this, "ui_deny");
            return;
        }
        CancelStamp();
        if (_arrayPanel == null) BuildArrayPanel();
        // A missing or unparsable preference gives index 4 (−Z); the clamp keeps a stored value
        // such as 9 inside 0..5.
        int ax = Math.Clamp(axis ?? (int.TryParse(UiPrefs.GetString("builder_array_axis", "4"), out int a) ? a : 4),
            0, ArrayAxes.Length - 1);
        // Setting the fields in code raises their change events; the flag makes the axis handler
        // ignore them, and one preview runs after the panel is shown.
        _arrSync = true;
        _arrAxis.Select(ax);
        _arrCount.Value = count ?? 3;
        _arrStep.Value = step ?? SelectionExtent(ArrayAxes[ax].Dir);
        _arrSync = false;
        _arrayPanel.Visible = true;
        PreviewArray();
    }
}
