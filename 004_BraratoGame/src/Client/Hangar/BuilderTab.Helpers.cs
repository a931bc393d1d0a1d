/*
 * Supports the hangar builder tab with orientation checks, hover picks, livery colour rows, decal
 * text, layer filters, the validation list, camera framing, a deck-link test and small data types.
 * Each orientation helper takes an OrientScope by reference, and Check accumulates a pass flag and
 * a text log into it. Colour rows send a picked colour to an apply callback. For hull paint, each
 * edit copies Livery with one field changed and passes the copy to SetLivery. Each AddIssue call
 * adds one list item and one target entry, so both stay aligned by index.
 */
using System;
using System.Collections.Generic;
using Godot;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Brarato.Game.Client.UI;

namespace Brarato.Game.Client.Hangar
{
    public partial class BuilderTab : HangarTab
    {
        /// <summary>
        /// Each check ANDs its result into a.ok, so one failure keeps the scope failed for every
        /// later check. It logs "name=ok" or "name=FAIL", adding "(info)" only when info is
        /// non-empty, e.g. "up=FAIL(PosY)".
        /// </summary>
        private void Check(string n, bool pass, string info, ref OrientScope a) { a.ok &= pass; a.log.Add($"{n}={(pass ? "ok" : "FAIL")}" + (info.Length > 0 ? $"({info})" : "")); }

        /// <summary>
        /// Gives the direction that the current rotation _rot turns NegZ into.
        /// </summary>
        private Direction RotatedNegZ(ref OrientScope a) { return GridRotation.Rotate(_rot, Direction.NegZ); }

        private Direction RotatedUp(ref OrientScope a) { return GridRotation.Rotate(_rot, Direction.PosY); }

        private string HoverStatus(ref OrientScope a) { return $"rot {_rot} {OrientTag()} at {_hoverAnchor} {_hoverReason}"; }

        /// <summary>
        /// The tuple's middle element comes from a.px here, while the top and below picks use fixed
        /// unit offsets along Y.
        /// </summary>
        private void HoverPickX(ref OrientScope a) { HoverPick((new Int3(1, 0, 0), a.px, a.slot)); }

        private void HoverPickTop(ref OrientScope a) { HoverPick((new Int3(0, 1, 0), new Int3(0, 1, 0), a.slot)); }

        private void HoverPickBelow(ref OrientScope a) { HoverPick((new Int3(0, 0, 0), new Int3(0, -1, 0), a.slot)); }

        /// <summary>
        /// The instance overload builds a row for a required colour. Its Func returns a new
        /// HullPaintSpec that the row commits itself.
        /// </summary>
        private HBoxContainer PaintRow(string label, Color[] swatches, Func<Color, HullPaintSpec> apply, out ColorPickerButton pick, Color current) { return ColourRow(label, swatches, apply, out pick, current); }

        /// <summary>
        /// The static overload builds a row for an optional colour. Its Action receives Color? and
        /// must commit the result itself; clear decides whether a ✕ button is shown.
        /// </summary>
        private static HBoxContainer PaintRow(string label, Color[] sw, Action<Color?> apply, out ColorPickerButton pick, bool clear) { return OptionalColourRow(label, sw, apply, out pick, clear); }

        /// <summary>A colour row: label, swatch buttons, then ONE live ColorPickerButton (so you can set ANY exact hex).
        /// Swatches and picker both call <paramref name="apply"/>, which produces the new HullPaintSpec and commits it
        /// via SetLivery.</summary>
        private HBoxContainer ColourRow(string label, Color[] swatches, Func<Color, HullPaintSpec> apply, out ColorPickerButton pick, Color current)
        {
            var row = UiTheme.HBox(4);
            var l = UiTheme.Data(label, 11, UiTheme.TextDim);
            // A row holds swatches + a pick button, each ~24 tall; centre the label against them, not the top.
            l.CustomMinimumSize = new Vector2(64, 0);
            l.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(l);
            foreach (var col in swatches)
            {
                var s = col;
                // Swatch tooltips show the colour as hex without alpha, because ToHtml is called
                // with false.
                var b = new Button { CustomMinimumSize = new Vector2(24, 24), FocusMode = Control.FocusModeEnum.None, TooltipText = "#" + col.ToHtml(false) };
                b.AddThemeStyleboxOverride("normal", UiTheme.Box(col, UiTheme.Border, 1, 2, 0));
                b.AddThemeStyleboxOverride("hover", UiTheme.Box(col.Lightened(0.15f), UiTheme.Cyan, 1, 2, 0));
                b.Pressed += () => SetLivery(apply(s));
                row.AddChild(b);
            }
            // The picker starts on the current colour, and alpha editing is off, so only opaque
            // colours reach apply.
            pick = new ColorPickerButton { Color = current, CustomMinimumSize = new Vector2(36, 24), EditAlpha = false, TooltipText = Loc.T("Custom colour") };
            // A lambda cannot capture an out parameter, so the button is copied into a local
            // before being captured.
            var picker = pick;
            // The row commits only when the popup closes, not on each drag inside the picker. A
            // full pick session therefore causes one SetLivery.
            picker.PopupClosed += () => SetLivery(apply(picker.Color));
            row.AddChild(picker);
            return row;
        }

        /// <summary>
        /// These fit the Func&lt;Color, HullPaintSpec&gt; that ColourRow takes. Each copies Livery
        /// and replaces only one hex field.
        /// </summary>
        private HullPaintSpec WithBase(Color c) { return Livery with { Base = Hex(c) }; }

        private HullPaintSpec WithAccent(Color c) { return Livery with { Accent = Hex(c) }; }

        private void OnPatternSelected(long i)
        {
            // The option index is cast straight to HullPaintPattern, so the option order must
            // match the enum's numeric values.
            SetLivery(Livery with { Pattern = (HullPaintPattern)i });
        }

        private void OnNavLightsToggled(bool on)
        {
            SetLivery(Livery with { NavLights = on });
        }

        /// <summary>A colour row for an OPTIONAL colour: label, an optional clear ✕ (none), the presets and a live
        /// ColorPickerButton so ANY exact colour. Each calls <paramref name="apply"/>.</summary>
        internal static HBoxContainer OptionalColourRow(string label, Color[] sw, Action<Color?> apply, out ColorPickerButton pick, bool clear)
        {
            var row = UiTheme.HBox(4);
            var l = UiTheme.Data(label, 11, UiTheme.TextDim);
            // A row holds swatches + a pick button, each ~24 tall; centre the label against them, not the top.
            l.CustomMinimumSize = new Vector2(64, 0);
            l.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(l);
            if (clear)
            {
                // The ✕ button passes null, so the callback can tell "no colour" apart from any
                // picked colour.
                var x = new Button { Text = "✕", CustomMinimumSize = new Vector2(24, 24), FocusMode = Control.FocusModeEnum.None, TooltipText = Loc.T("None (base colour everywhere)") };
                x.Pressed += () => apply(null);
                row.AddChild(x);
            }
            foreach (var col in sw)
            {
                var s = col;
                var b = new Button { CustomMinimumSize = new Vector2(24, 24), FocusMode = Control.FocusModeEnum.None, TooltipText = "#" + col.ToHtml(false) };
                b.AddThemeStyleboxOverride("normal", UiTheme.Box(col, UiTheme.Border, 1, 2, 0));
                b.AddThemeStyleboxOverride("hover", UiTheme.Box(col.Lightened(0.15f), UiTheme.Cyan, 1, 2, 0));
                b.Pressed += () => apply(s);
                row.AddChild(b);
            }
            // Unlike ColourRow, this picker gets no starting colour.
            pick = new ColorPickerButton { CustomMinimumSize = new Vector2(36, 24), EditAlpha = false, TooltipText = Loc.T("Custom colour") };
            var picker = pick;
            picker.PopupClosed += () => apply(picker.Color);
            row.AddChild(picker);
            return row;
        }

        /// <summary>
        /// A null colour clears Secondary; otherwise the colour is stored as hex.
        /// </summary>
        private void OnSecondaryPicked(Color? c) { SetLivery(Livery with { Secondary = c.HasValue ? Hex(c.Value) : null }); }

        /// <summary>
        /// A colour approximately equal to the first glow swatch is stored as null, the same as
        /// clearing it. This applies to both the swatch and the picker.
        /// </summary>
        private void OnGlowPicked(Color? c) { SetLivery(Livery with { Glow = c.HasValue && !c.Value.IsEqualApprox(GlowSwatches[0]) ? Hex(c.Value) : null }); }

        private void OnNavPicked(Color? c) { SetLivery(Livery with { Nav = c.HasValue && !c.Value.IsEqualApprox(NavSwatches[0]) ? Hex(c.Value) : null }); }

        private void OnDecalTextSubmitted(string a) { CommitDecalText(); }

        private void WearDecalFromName() { UseBlueprintNameAsDecal(); }

        private void UseBlueprintNameAsDecal()
        {
            // Names longer than 24 characters are cut to their first 24, e.g. a 30-character name
            // keeps characters 0 to 23.
            _decalName.Text = _bp.Name.Length > 24 ? _bp.Name.Substring(0, 24) : _bp.Name;
            CommitDecalText();
        }

        private void OnDecalTextChanged(string a) { CommitDecalText(); }

        /// <summary>
        /// A cell counts as on the active layer only when its Y equals _layer exactly.
        /// </summary>
        private bool OnActiveLayer(Int3 q) { return q.Y == _layer; }

        private bool OnActiveLayerForHull(Int3 q) { return q.Y == _layer; }

        private bool OnActiveLayerForModules(Int3 q) { return q.Y == _layer; }

        /// <summary>
        /// This is true while the placed count for the key is strictly under its limit. With a
        /// limit of 2 and 2 placed, it returns false.
        /// </summary>
        private bool BelowLimit(KeyValuePair<string, int> kv) { return Data.Count(kv.Key) < kv.Value; }

        private void Check(string text, Color c, IEnumerable<int>? slots = null, IEnumerable<Int3>? cells = null) { AddIssue(text, c, slots, cells); }

        /// <summary>Adds one validation dock entry and remembers the slots and cells it points at.</summary>
        private void AddIssue(string text, Color c, IEnumerable<int>? slots = null, IEnumerable<Int3>? cells = null)
        {
            int i = _issues.AddItem(text);
            _issues.SetItemCustomFgColor(i, c);
            // Each item's metadata is its own index, which is also its position in _issueTargets.
            // The list and the targets must be cleared together to stay aligned.
            _issues.SetItemMetadata(i, i);
            // Null slots or cells become empty arrays. The spread copies the sequences, so later
            // changes by the caller do not reach the stored targets.
            _issueTargets.Add(([.. slots ?? []], [.. cells ?? []]));
        }

        private void FrameShip()
        {
            Screen.Stage.FrameBuilder(ShipGeometry.Bounds(_bp, GameData.Modules), false, false, 8f);
        }

        /// <summary>True when a cell next to <paramref name="p"/> on its floor opens to the deck above or below.</summary>
        private static bool NearVerticalLink(Vector3 p, ref LinkScope a)
        {
            // The point is lifted 0.3 before the cell lookup. The search then covers the 3×3 block
            // of cells around that cell on the same floor.
            var cell = InteriorGrid.CellOf(p + new Vector3(0, 0.3f, 0));
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    var q = new Int3(cell.X + dx, cell.Y, cell.Z + dz);
                    var floor = InteriorGrid.FloorPos(q);
                    var level = p;
                    // The test point is moved to the floor's height, so the 3.25 limit measures
                    // only horizontal distance.
                    level.Y = floor.Y;
                    if (floor.DistanceTo(level) <= 3.25f
                        && (a.g.Connected(q, q + new Int3(0, 1, 0)) || a.g.Connected(q, q + new Int3(0, -1, 0))))
                    {
                        // The search stops at the first nearby cell that connects to the cell
                        // directly above or below it.
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// One module entry of an assembly file, with its id, integer grid position and a byte R.
        /// </summary>
        private sealed record AsmModule(string Id, int X, int Y, int Z, byte R);

        private sealed class AsmFile
        {
            public string Name { get; set; } = "";
            public List<AsmModule> Modules { get; set; } = new();
            public string? Created { get; set; }
            public string? ClientId { get; set; }
            public string? ServerId { get; set; }
            public bool Dirty { get; set; }
        }

        /// <summary>An open assembly: its own module layout, metadata, and dirty state.</summary>
        public sealed class Assembly
        {
            public string Path { get; set; } = "";
            public string Name { get; set; } = "";
            public List<PlacedModule> Modules { get; set; } = new();
            public bool Dirty { get; set; }
            public string ClientId { get; set; } = "";
            public string? ServerId { get; set; }
        }

        /// <summary>
        /// Holds the start and end cells of a drag, whether it is a rectangle drag, and an optional
        /// screen point and origin cell.
        /// </summary>
        private sealed class DragState
        {
            public Int3 Start, End;
            public bool Rect;
            public Vector2? Screen;
            public Int3? Origin;
        }

        /// <summary>
        /// A face between two slots. From is the face's own cell, and To is the neighbouring cell
        /// one step along Dir.
        /// </summary>
        public readonly record struct SharedFace(Int3 Cell, Direction Dir, int SlotA, int SlotB, Vector3 Centre)
        {
            /// <summary>The face's own cell and its slot.</summary>
            public (Int3 Position, int Slot) From => (Cell, SlotA);

            /// <summary>The cell across the face and its slot.</summary>
            public (Int3 Position, int Slot) To => (Cell + Directions.ToInt3(Dir), SlotB);
        }

        /// <summary>
        /// Marks a room face by cell and direction, with a Shared count, a world position and the
        /// module it belongs to.
        /// </summary>
        private readonly record struct RoomFaceMark(Int3 Cell, Direction Dir, int Shared, Vector3 Pos, PlacedModuleInfo Module);
    }
}
