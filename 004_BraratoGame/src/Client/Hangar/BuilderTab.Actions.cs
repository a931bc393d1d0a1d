/*
 * Implements the hangar ship builder's actions: filling and styling the module palette, arming a
 * tool, previewing a module, changing layer and camera, mirroring modules, validating, and
 * building or crafting for a design. FillPalette rebuilds the ItemList from the category, search
 * text, favorites and recent list, and keys per-tile metadata and lock text in _paletteGrid by
 * item index. SetTool is the central refresh; SetLayer and the tool branch of MirrorSelection go
 * through it to update the prompt, buttons, preview and ghost. Validate and MirrorSelection call
 * Changed(), and CanBuildShip and CraftMissing then read its _report.
 */
using System.Text;
using System.Text.Json.Nodes;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Client.UI;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab : HangarTab
{
    void FillPalette()
    {
        // Returns quietly while the palette control does not exist yet.
        if (_palette == null) return;
        // The NoSignal setter syncs the category buttons without firing their pressed signals.
        foreach (var (key, btn) in _catButtons) btn.SetPressedNoSignal(key == _cat);
        // Clearing restarts item indices at zero, so Meta and Locks must be cleared in the same
        // step or old entries would attach to new tiles.
        _palette.Clear();
        _paletteGrid.Meta.Clear();
        _paletteGrid.Locks.Clear();
        _paletteGrid.QueueRedraw();
        string find = _search.Text.Trim();
        // The recent pool keeps the recent order and drops ids GameData no longer knows, since a
        // failed TryGet yields null and OfType filters it out; every other category uses the full
        // list sorted by category, then name.
        IEnumerable<ModuleDefinition> pool = _cat == "recent"
            ? _recent.Select(id => GameData.Modules.TryGet(id, out var m) ? m : null!).OfType<ModuleDefinition>()
            : GameData.Modules.All.OrderBy(m => m.Category).ThenBy(m => m.Name);
        foreach (ModuleDefinition d in pool)
        {
            // Extension decks stay out of the palette unless tagged as room extensions.
            if (d.Id.Contains("_extension", StringComparison.Ordinal) && !d.HasTag("room_extension")) continue;
            if (_cat == "fav" && !_favorites.Contains(d.Id)) continue;
            // "all", "fav" and "recent" are pseudo-categories; any other _cat must equal the
            // module category's enum name.
            if (_cat != "all" && _cat != "fav" && _cat != "recent" && d.Category.ToString() != _cat) continue;
            // The search text matches name or id, ignoring case; a blank search after Trim lets
            // every module through.
            if (find.Length > 0 && !d.Name.Contains(find, StringComparison.OrdinalIgnoreCase)
                && !d.Id.Contains(find, StringComparison.OrdinalIgnoreCase)) continue;
            // Without a Screen the owned count is 0, which selects the dimmer "not owned" colours
            // below.
            int owned = Screen?.Data.Count(d.ItemId) ?? 0;
            int item = _palette.AddItem(TileLabel(d.Name), Thumb(d.Id));
            _palette.SetItemMetadata(item, d.Id);
            // Tint the tile by its category colour.
            var tint = GameAssets.CategoryColor(d.Category.ToString());
            // The background is a fixed slate colour blended 20% toward the category tint.
            _palette.SetItemCustomBgColor(item, new Color(0.200f, 0.250f, 0.310f, 0.95f).Lerp(tint, 0.20f));
            _palette.SetItemCustomFgColor(item, owned > 0 ? new Color(0.93f, 0.97f, 1.0f) : new Color(0.72f, 0.78f, 0.85f));
            _palette.SetItemIconModulate(item, owned > 0 ? new Color(1.75f, 1.75f, 1.8f) : new Color(1.45f, 1.45f, 1.5f, 0.85f));
            // With no matching Categories entry, FirstOrDefault returns a default tuple whose
            // Item2 is null, so the tile falls back to "◇".
            _paletteGrid.Meta[item] = (Categories.FirstOrDefault(c => c.Item1 == d.Category.ToString()).Item2 ?? "◇", tint, owned, _favorites.Contains(d.Id));
            // Tool progression: grey + tooltip for research-gated modules.
            string? locked = ResearchData.ModuleLock(d.Id);
            // A locked module overrides the colours set above, and its tooltip puts the lock
            // message before the usual facts.
            if (locked != null)
            {
                _paletteGrid.Locks[item] = locked;
                _palette.SetItemIconModulate(item, new Color(0.70f, 0.70f, 0.75f, 0.55f));
                _palette.SetItemCustomFgColor(item, new Color(0.55f, 0.60f, 0.66f));
                _palette.SetItemTooltip(item, Loc.F("Locked: research \"{0}\" to build this module.", locked) + "\n\n" + ModuleFacts(d, owned));
            }
            else _palette.SetItemTooltip(item, ModuleFacts(d, owned));
            // Keep the tool highlighted + selected across refilters.
            if (d.Id == _tool) _palette.Select(item);
        }
    }

    /// <summary>
    /// Builds the text shared by the tile tooltips and the preview label. Example: mass 2500 prints
    /// "2.5 t"; PowerGen 10 with PowerUse 4 prints "+6"; a net of zero prints "0"; Thrust 150000
    /// prints "150 kN".
    /// </summary>
    static string ModuleFacts(ModuleDefinition d, int owned)
    {
        var b = new StringBuilder();
        b.Append($"{d.Name}  ·  {d.Category}\n");
        b.Append($"size {d.Size.X}×{d.Size.Y}×{d.Size.Z} cells · mass {d.Mass / 1000f:0.0} t · HP {d.MaxHp:0} · armor {d.Armor:0}\n");
        b.Append($"power {d.PowerGen - d.PowerUse:+0;-0;0} · heat {d.HeatGen - d.HeatDissipation:+0;-0;0}");
        if (d.Thrust > 0) b.Append($" · thrust {d.Thrust / 1000f:0} kN");
        if (d.CrewStation != CrewStation.None) b.Append($" · {d.CrewStation} station");
        b.Append($"\ncost: 1× {HangarData.ItemName(d.ItemId)} (₡{HangarData.ItemValue(d.ItemId):N0}) · owned {owned}");
        return b.ToString();
    }

    // Wraps the name onto at most two lines fitted to the tile width.
    string TileLabel(string name)
    {
        var font = UiTheme.Theme.DefaultFont;
        // Leaves 6 px of padding inside the column, with a floor of 24 px.
        int max = Mathf.Max(_palette.FixedColumnWidth - 6, 24);
        var lines = new List<string> { string.Empty };
        foreach (string word in name.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string line = lines[^1];
            string candidate = line.Length == 0 ? word : line + " " + word;
            // Greedy wrap: a line's first word is always taken even if too wide, and once a second
            // line exists every remaining word goes onto it; FitLine then trims any overflow.
            if (line.Length == 0 || Measure(candidate) <= max || lines.Count == 2) lines[^1] = candidate;
            else lines.Add(word);
        }
        return string.Join("\n", lines.Select((l, i) => FitLine(l, i)));

        float Measure(string s) => font.GetStringSize(s, HorizontalAlignment.Left, -1, TileFontSize).X;
        string FitLine(string l, int i)
        {
            // Drops one character at a time until the text plus "…" fits, always keeping at least
            // one character.
            if (Measure(l) <= max) return l;
            while (l.Length > 1 && Measure(l + "…") > max) l = l[..^1];
            return l + "…";
        }
    }

    void ApplyDensity()
    {
        _palette.FixedIconSize = _bigTiles ? new Vector2I(64, 64) : new Vector2I(46, 46);
        _paletteGrid.MinTile = _bigTiles ? 76 : 56;
        // Grid cells are ItemList's columns, so the column width is the tile size.
        _palette.FixedColumnWidth = _bigTiles ? 76 : 56;
        _palette.AddThemeFontSizeOverride("font_size", TileFontSize);
        _palette.AddThemeFontOverride("font", UiTheme.Theme.DefaultFont);
        // Fit runs last so the grid is computed from the new icon and column sizes.
        _paletteGrid.Fit();
    }

    void ToggleDensity()
    {
        _bigTiles = !_bigTiles;
        // Saves the choice in the UI preferences.
        UiPrefs.Set("builder_big_tiles", _bigTiles);
        ApplyDensity();
    }

    void ShowPreview(string? id)
    {
        // The same id is not rebuilt, so callers that change rotation must update _pvModel.Basis
        // themselves, as SetTool does.
        if (id == _pvId || _pvPivot == null) return;
        _pvId = id;
        foreach (Node child in _pvPivot.GetChildren(false)) child.QueueFree();

        // A null or unknown id hides the preview box and shows the hint text instead.
        if (id == null || !GameData.Modules.TryGet(id, out var d))
        {
            _pvBox.Visible = false;
            _pvInfo.Text = "HOVER A MODULE FOR A PREVIEW · RIGHT-CLICK = FAVORITE";
            return;
        }
        _pvBox.Visible = true;
        var ext = ShipGeometry.Extents(d);
        _pvModel = GameAssets.ModuleVisual(d.Id, ext, d.Category.ToString());
        // Only the armed tool shows its current rotation; a merely hovered module is shown
        // unrotated.
        _pvModel.Basis = id == _tool ? ShipGeometry.RotationBasis(_rot) : Basis.Identity;
        _pvPivot.AddChild(_pvModel);
        // Example: extents of length 3 give distance 1.5, so the camera sits at (0, 1.05, 4.8)
        // looking at the origin.
        float distance = Mathf.Max(ext.Length() * 0.5f, 1f);
        _pvCam.Position = new Vector3(0f, distance * 0.7f, distance * 3.2f);
        _pvCam.LookAt(Vector3.Zero);
        int owned = Screen?.Data.Count(d.ItemId) ?? 0;
        _pvInfo.Text = ModuleFacts(d, owned).ToUpperInvariant();
    }

    void SetTool(string? moduleId)
    {
        _tool = moduleId;
        // Arming a research-locked module shows a one-time hint.
        if (moduleId is not null && moduleId != _lockHinted
            && ResearchData.ModuleLock(moduleId) is { } lockedBy
            && GameData.Modules.TryGet(moduleId, out var locked))
        {
            _lockHinted = moduleId;
            UiToast.Show(Loc.F("{0} is locked: research \"{1}\" before you can build it (designing is fine).",
                locked.Name, lockedBy), UiToast.Kind.Warning, 4f);
        }
        // When the current rotation is not allowed, the first allowed index is taken, or 0 if the
        // list is empty.
        if (moduleId != null && GameData.Modules.TryGet(moduleId, out var cand)
            && !cand.IsRotationAllowed(_rot))
            _rot = cand.AllowedRotationIndices().FirstOrDefault();
        if (moduleId == null) _palette.DeselectAll();
        else
        {
            _lastTool = moduleId;
            _selection.Clear();              // one selection at a time
            RebuildSelection();
        }
        _selectB.SetPressedNoSignal(moduleId == null && !_pasting);
        _placeB.SetPressedNoSignal(moduleId != null);
        // Place stays enabled after disarming as long as a previous tool or a recent module
        // exists.
        UiTheme.SetEnabled(_placeB, moduleId != null || _lastTool != null || _recent.Count > 0, "Pick a module in the palette");
        ModuleDefinition? m = moduleId != null && GameData.Modules.TryGet(moduleId, out var md) ? md : null;
        _toolInfo.Text = m == null ? "SELECT · CLICK MODULES (SHIFT = ADD) · CTRL+A ALL"
            : $"PLACE {m.Name.ToUpperInvariant()} · ROT {_rot:00} · {OrientTag()} · LAYER {_layer:+0;-0;0}";
        ShowPreview(moduleId);
        RebuildGhost();
        // Already armed and rotated via the keys: keep the preview in sync.
        if (_pvModel != null && GodotObject.IsInstanceValid(_pvModel) && moduleId == _pvId)
            _pvModel.Basis = ShipGeometry.RotationBasis(_rot);
    }

    void SetLayer(int layer)
    {
        _layer = layer;
        // This format shows zero as "+0", unlike the tool prompt, which shows "0".
        _layerLabel.Text = Loc.F("LAYER {0:+0;-0;+0}", _layer);
        SetTool(_tool);                 // refreshes the prompt + ghost
        CutawayLayerChanged();
        if (_roomsOn) RoomsChanged();
    }

    void View(float yaw, float pitch)
    {
        // Sets the orbit angles, then frames the whole blueprint; _bp must already be loaded.
        var stage = Screen.Stage;
        stage.Yaw = yaw;
        stage.Pitch = pitch;
        stage.FrameBuilder(ShipGeometry.Bounds(_bp!, GameData.Modules), false, true);
    }

    /// Frames the current selection (or the whole ship with none selected).
    void FocusSelection()
    {
        var follow = _bp!.Modules.Where(m => _selection.Contains(m.Slot)).ToList();
        // With no selected modules, the whole blueprint is framed instead.
        if (follow.Count == 0) { Screen.Stage.FrameBuilder(ShipGeometry.Bounds(_bp!, GameData.Modules), false, true); return; }
        // Bounds uses Modules only; borrow a scratch blueprint for the span.
        var span = ShipGeometry.Bounds(new Blueprint { Modules = follow }, GameData.Modules);
        Screen.Stage.FrameBuilder(span, false, true);
    }

    /// Mirror one axis within the selection's bounds; the selection (or whole blueprint) is reflected.
    void MirrorSelection(int axis)
    {
        // Axis 0, 1 or 2 gives the labels "Flip X", "Flip Y" or "Flip Z".
        string label = $"Flip {"XYZ"[axis]}";
        // With a tool armed and not pasting, only the tool's rotation is mirrored; the zero
        // position is passed because only the rotation result is used.
        if (_tool != null && !_pasting)
        {
            var d = GameData.Modules.Get(_tool);
            var (_, r) = Mirror(d, Int3.Zero, _rot, axis);
            if (!d.IsRotationAllowed(r)) { UprightHint(d, label); return; }
            SetManualRot(r);
            SetTool(_tool);
            return;
        }
        // An empty selection means the whole blueprint.
        var mods = _bp!.Modules.Where(m => _selection.Count == 0 || _selection.Contains(m.Slot)).ToList();
        if (mods.Count == 0) return;
        // Every module is checked before anything changes, so a single disallowed rotation cancels
        // the whole flip.
        var blocked = mods.FirstOrDefault(m =>
        {
            var d = GameData.Modules.Get(m.ModuleId);
            return !d.IsRotationAllowed(Mirror(d, m.Position, m.Rotation, axis).Item2);
        });
        if (blocked != null)
        {
            var d = GameData.Modules.Get(blocked.ModuleId);
            UprightHint(d, label);
            return;
        }
        // lo and hi hold the span from the lowest module origin to the farthest rotated corner.
        var lo = new Int3(int.MaxValue, int.MaxValue, int.MaxValue);
        var hi = new Int3(int.MinValue, int.MinValue, int.MinValue);
        foreach (var m in mods)
        {
            var d = GameData.Modules.Get(m.ModuleId);
            lo = Int3.Min(lo, m.Position);
            hi = Int3.Max(hi, m.Position + ShipGeometry.RotatedSize(d, m.Rotation));
        }
        // Push runs only once the flip is certain; every abort above returns before it.
        Push();
        var keep = _bp.Modules.Where(m => !mods.Contains(m)).ToList();
        var mirrored = new List<PlacedModule>();
        foreach (var m in mods)
        {
            var d = GameData.Modules.Get(m.ModuleId);
            var (pos, newRot) = Mirror(d, m.Position, m.Rotation, axis);
            // The sum of the span's low and high bounds on the axis is added to the position
            // Mirror returns. Example: lo.X 2 and hi.X 7 add 9.
            int extent = axis == 0 ? lo.X + hi.X : axis == 1 ? lo.Y + hi.Y : lo.Z + hi.Z;
            pos = axis == 0 ? pos with { X = pos.X + extent }
                : axis == 1 ? pos with { Y = pos.Y + extent }
                : pos with { Z = pos.Z + extent };
            mirrored.Add(m with { Position = pos, Rotation = newRot });
        }
        // Untouched modules are put back first and the mirrored ones after them, so module order
        // changes.
        _bp.Modules.Clear();
        _bp.Modules.AddRange(keep);
        _bp.Modules.AddRange(mirrored);
        GameAssets.Play2D(this, "ui_confirm", 0.00f);
        Changed();
    }

    void Validate()
    {
        Changed();                       // fresh report
        // Emitting Pressed on the header opens the collapsed checklist.
        if (!_validationBody.Visible) _validationHead.EmitSignal(BaseButton.SignalName.Pressed); // open the checklist
        // Without a report, both counts are 0 and the toast reads as valid.
        int err = _report?.Errors.Count() ?? 0, warn = _report?.Warnings.Count() ?? 0;
        UiToast.Show(err == 0 ? $"Design valid ({warn} warning(s))." : $"{err} error(s), {warn} warning(s): click an item to focus it.",
            err == 0 ? UiTheme.Green : UiTheme.Red, 3f);
        GameAssets.Play2D(this, err == 0 ? "ui_confirm" : "ui_deny", 0.00f);
    }

    (bool, string) CanBuildShip()
    {
        // Checks run in order (validity, then materials, then name), and the first failure's
        // message is returned.
        if (_report == null || !_report.IsValid) return (false, "Design is not valid (see the checklist)");
        // Each shortfall lists the owned and required counts, e.g. "Hull Plate 3/5".
        var missing = _report.Stats.BillOfMaterials.Where(kv => Data.Count(kv.Key) < kv.Value).ToList();
        if (missing.Count > 0)
            return (false, "Missing materials: " + string.Join(", ", missing.Select(kv => $"{HangarData.ItemName(kv.Key)} {Data.Count(kv.Key)}/{kv.Value}")));
        if (_name.Text.Trim().Length == 0) return (false, "Enter a name");
        return (true, "");
    }

    async Task BuildShip()
    {
        // Saves as new when there is no id yet; if the save leaves _bpId null, nothing is built.
        await Save(_bpId == null);                       // upsert the blueprint first
        if (_bpId == null) return;
        string name = _name.Text.Trim();
        await Busy(_buildB, async () =>
        {
            // Only a successful reply shows the toast, plays the sound and refreshes Data.
            var r = await App.Api.Post("api/ships", new JsonObject { ["blueprintId"] = _bpId, ["name"] = name });
            if (r.Ok) { UiToast.Show("Ship '" + name + "' built.", UiTheme.Green); GameAssets.Play2D(this, "docking_clamps", 0.00f); await Data.Refresh(); }
        });
    }

    void CraftMissing()
    {
        // Picks the first material with a shortfall; the result is null without a report, and a
        // default pair with a null Key when nothing is short.
        var missing = _report?.Stats.BillOfMaterials.FirstOrDefault(kv => Data.Count(kv.Key) < kv.Value);
        if (missing == null || missing.Value.Key == null) { UiToast.Show("Nothing missing.", UiTheme.Green); return; }
        // Opens the crafting tab and searches it for the missing item's name.
        Screen.ShowTab<CraftingTab>();
        Screen.Tab<CraftingTab>().Find(HangarData.ItemName(missing.Value.Key));
    }
}
