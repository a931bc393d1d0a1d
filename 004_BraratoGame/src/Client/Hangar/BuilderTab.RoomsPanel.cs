/*
 * Builds and refreshes the builder tab's room editor: a bottom-centred panel with a palette of
 * every catalogued prop and a light row that recolours or re-brightens the selected room.
 * RoomsChanged runs when room editing is toggled or the blueprint changes. While editing is on, it
 * rebuilds the ship grid and decor context, drops stale carry and selection state, collects this
 * layer's face markers, and redraws marks and panel. SyncRoomsPanel mirrors the current tool,
 * selection, layer and prop count into the widgets, and Flat supplies the unshaded marker
 * materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using I18N = Brarato.Game.Client.UI.Loc;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab : HangarTab
{
    private void BuildRoomsPanel()
    {
        // The panel is built once; later calls leave the existing widgets alone.
        if (_roomsPanel != null) return;
        _roomsPanel = new PanelContainer { Name = "RoomsPanel", Visible = false };
        _roomsPanel.AddThemeStyleboxOverride("panel", UiTheme.Box(
            UiTheme.Bg with { A = 0.92f }, UiTheme.Cyan with { A = 0.55f }, 1, 0, 8));
        // Anchoring to the bottom centre, with a negative bottom offset and growth towards the
        // top, keeps the panel centred 84 px above the bottom edge as its contents resize.
        _roomsPanel.AnchorLeft = _roomsPanel.AnchorRight = 0.5f;
        _roomsPanel.AnchorTop = _roomsPanel.AnchorBottom = 1f;
        _roomsPanel.OffsetBottom = -84f;
        _roomsPanel.GrowVertical = Control.GrowDirection.Begin;
        _roomsPanel.GrowHorizontal = Control.GrowDirection.Both;
        _ui!.AddChild(_roomsPanel);
        var col = UiTheme.VBox(4);
        _roomsPanel.AddChild(col);
        _rmTitle = UiTheme.Data("ROOM EDITOR", 13, UiTheme.Cyan);
        col.AddChild(_rmTitle);
        _rmTitle.TooltipText = RoomsTip;
        _rmTitle.MouseFilter = Control.MouseFilterEnum.Pass;
        // Prop palette — every category.
        var pal = new GridContainer { Columns = 8, Name = "PropPalette" };
        pal.AddThemeConstantOverride("h_separation", 2);
        pal.AddThemeConstantOverride("v_separation", 2);
        col.AddChild(pal);
        foreach (var def in PropCatalog.All)
        {
            var id = def.Id;
            var glyph = PropGlyphs.GetValueOrDefault(id, "■");
            var tip = $"{def.Category}: {def.W:0.0} × {def.D:0.0} m"
                + (def.Mount == PropMount.OnWall ? ", wall-mounted" : def.WallBacked ? ", stands against a wall" : string.Empty)
                + (def.Blocking ? string.Empty : ", crew walk over it");
            var btn = Tool(def.Name, glyph, string.Empty, tip,
                () => ArmProp(_propTool == id ? null : id, false), true);
            btn.Name = "Prop_" + id;
            btn.CustomMinimumSize = new Vector2(64, 40);
            _propButtons[id] = btn;
            pal.AddChild(btn);
        }
        // Light row — enabled when a room is selected.
        var light = UiTheme.HBox(4);
        light.Name = "RoomLight";
        col.AddChild(light);
        _lightLabel = UiTheme.Data("LIGHT · click a room floor", 12, UiTheme.TextDim);
        _lightLabel.CustomMinimumSize = new Vector2(150, 0);
        _lightLabel.VerticalAlignment = VerticalAlignment.Center;
        light.AddChild(_lightLabel);
        foreach (var (name, hex) in RoomDecor.LightPresets)
        {
            var c = hex;
            var b = new Button { TooltipText = name + " (" + hex + ")",
                CustomMinimumSize = new Vector2(22, 22), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                FocusMode = Control.FocusModeEnum.None };
            b.AddThemeStyleboxOverride("normal", UiTheme.Box(new Color(hex), UiTheme.Border, 1, 0, 3));
            b.AddThemeStyleboxOverride("hover", UiTheme.Box(new Color(hex), UiTheme.Text, 2, 0, 3));
            b.AddThemeStyleboxOverride("pressed", UiTheme.Box(new Color(hex), UiTheme.Cyan, 2, 0, 3));
            // Presets pass the colour with no brightness; the brightness buttons below do the
            // reverse, so each control changes only one part of the light.
            b.Pressed += () => SetSelectedRoomLight(c, null, true);
            light.AddChild(b);
            _lightControls.Add(b);
        }
        _lightPick = new ColorPickerButton
        {
            Name = "RoomLightPick",
            EditAlpha = false,
            CustomMinimumSize = new Vector2(34, 24),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            TooltipText = "Custom light colour",
            Color = new Color("DCE8FF"),
        };
        // Pressing the picker clears the flag, so only the first colour change after opening
        // passes true as the third argument; later changes during the same drag pass false.
        _lightPick.Pressed += () => _lightPushed = false;
        _lightPick.ColorChanged += c =>
        {
            // The colour becomes an upper-case "#RRGGBB" string with no alpha, matching the hex
            // form that light values are parsed from.
            SetSelectedRoomLight("#" + c.ToHtml(false).ToUpperInvariant(), null, !_lightPushed);
            _lightPushed = true;
        };
        light.AddChild(_lightPick);
        _lightControls.Add(_lightPick);
        foreach (var b in new[] { RoomBrightness.Low, RoomBrightness.Normal, RoomBrightness.Bright })
        {
            var br = b;
            var btn = UiTheme.NavButton(b.ToString().ToUpperInvariant(), () => SetSelectedRoomLight(null, br, true), $"Brightness preset: {b}");
            btn.CustomMinimumSize = new Vector2(58, 26);
            btn.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            btn.ToggleMode = true;
            _brightB[b] = btn;
            light.AddChild(btn);
            _lightControls.Add(btn);
        }
        var reset = UiTheme.NavButton("RESET", ResetSelectedRoomLight, "Back to the kit's default light");
        reset.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        light.AddChild(reset);
        _lightControls.Add(reset);
        SyncRoomsPanel();
    }

    private void SyncRoomsPanel()
    {
        foreach (var (id, b) in _propButtons)
        {
            // The no-signal setter changes the pressed look without firing the button's handler,
            // so syncing never re-arms or disarms a prop.
            b.SetPressedNoSignal(id == _propTool);
            b.QueueRedraw();
        }
        var sel = _roomSel;
        // The light spec is looked up only when a cell is selected and the grid exists; otherwise
        // it stays null.
        RoomLightSpec? spec = sel is { } s && _rmGrid != null ? RoomDecor.LightOf(_bp!, _rmGrid.Rooms, s) : null;
        var room = sel is { } t ? _rmGrid?.Rooms.RoomOf(t) : null;
        foreach (Control c in _lightControls)
            if (c is BaseButton bb) bb.Disabled = room == null;
        if (_lightLabel != null)
        {
            _lightLabel.Text = room == null ? "LIGHT · click a room floor" : "LIGHT · " + RoomName(room);
            // The label takes the room's light colour; if there is no spec or its colour does not
            // parse, it uses the plain text colour.
            _lightLabel.Modulate = room == null ? UiTheme.TextDim
                : spec is { } sr && RoomDecor.ParseColor(sr.Color) is { } rgb
                    ? new Color(rgb.Item1, rgb.Item2, rgb.Item3) : UiTheme.Text;
        }
        foreach (var (b, btn) in _brightB)
            btn.SetPressedNoSignal(room != null && (spec is { } sb ? sb.Brightness : RoomBrightness.Normal) == b);
        // The picker is left on its last colour when the room has no spec.
        if (_lightPick != null && spec is { } spc)
            _lightPick.Color = new Color(spc.Color);
        if (_rmTitle != null)
        {
            var n = _bp!.Props?.Count ?? 0;
            // For example, layer 0 with one prop reads "LAYER +0 · 1 PROP", and layer -1 with
            // three props reads "LAYER -1 · 3 PROPS".
            _rmTitle.Text = $"ROOM EDITOR · LAYER {(_layer >= 0 ? "+" : string.Empty)}{_layer} · {n} PROP{(n == 1 ? string.Empty : "S")}"
                + (_propTool is { } id2 && PropCatalog.TryGet(id2, out var d2)
                    ? $" · PLACING {d2.Name.ToUpperInvariant()} {_propYaw}°" : string.Empty);
        }
    }

    /// <summary>
    /// Falls back to the upper-cased raw type when the module is not in the catalogue.
    /// </summary>
    private static string RoomName(RoomInfo r) =>
        GameData.Modules.TryGet(r.Type, out var def) ? I18N.T(def.Name).ToUpperInvariant() : r.Type.ToUpperInvariant();

    private void RoomsChanged()
    {
        // Turning room editing off frees the marker root and forgets the ghost, which lived under
        // it.
        if (!_roomsOn) { _roomsRoot?.QueueFree(); _roomsRoot = null; _propGhost = null; return; }
        _rmGrid = new ShipGrid(_bp!, GameData.Modules);
        _rmCtx = new RoomDecor.Context(_bp!, _rmGrid);
        // A carried prop index past the end of the prop list is reset to -1.
        if (_carry >= (_bp!.Props?.Count ?? 0)) _carry = -1;
        // The selection is dropped once its cell no longer belongs to any room.
        if (_roomSel is { } s && _rmGrid.Rooms.RoomIdOf(s) < 0) _roomSel = null;
        CollectRoomFaces();
        RebuildRoomMarks();
        SyncRoomsPanel();
    }

    private void CollectRoomFaces()
    {
        _rmFaces.Clear();
        // Records which layer the markers were collected for.
        _rmLayer = _layer;
        if (_rmGrid == null) return;
        CollectFaces();
        // Markers float 0.55 above the layer's floor; layer 2 gives 2 × 2.5 + 0.55 = 5.55.
        var y = _layer * 2.5f + 0.55f;
        for (int i = 0; i < _faces!.Count; i++)
        {
            var f = _faces[i];
            if (f.Cell.Y != _layer) continue;
            // Interior marks keep their index into _faces and carry no module.
            _rmFaces.Add(new RoomFaceMark(f.Cell, f.Dir, i, f.Centre with { Y = y }, null));
        }
        var wm = RoomDecor.WindowMap(_bp!);
        foreach (var (cell, dir, mod) in RoomDecor.ExteriorFaces(_rmGrid).Where(f => f.Item1.Y == _layer))
        {
            // An exterior face is offered only if the module has a window infill there or a window
            // is already recorded for it.
            if (!InteriorDressing.WindowInfillAt(mod, cell, dir, 2.5f) && !RoomDecor.HasWindow(wm, mod.Definition.Id, cell, dir))
                continue;
            // Index -1 marks an exterior face; its marker sits 1.05 out from the cell centre along
            // the face direction.
            _rmFaces.Add(new RoomFaceMark(cell, dir, -1,
                (InteriorGrid.CellCenter(cell) + ShipGeometry.V(Directions.ToVector3(dir)) * 1.05f) with { Y = y }, mod));
        }
    }

    /// <summary>
    /// Only exterior marks carry a module, so interior faces never report a window.
    /// </summary>
    private bool WindowOn(RoomFaceMark f) => f.Module is { } m
        && RoomDecor.HasWindow(RoomDecor.WindowMap(_bp!), m.Definition.Id, f.Cell, f.Dir);

    /// <summary>
    /// Markers are unshaded, alpha-blended and visible from both sides, with priority 1 to sort
    /// after default materials; noDepth makes them draw through geometry.
    /// </summary>
    private static StandardMaterial3D Flat(Color c, bool noDepth = false) => new()
    {
        AlbedoColor = c,
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        NoDepthTest = noDepth,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        RenderPriority = 1,
    };
}
