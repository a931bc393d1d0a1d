/*
 * Backs the hangar builder tab's sharing, overlay and status-strip features. Designs are saved to
 * the server with POST or PUT, and turned into clipboard share codes by gzip plus URL-safe Base64;
 * decoding runs the same steps in reverse and then checks the modules and validates the design.
 * Every overlay change, whether from the strip buttons, the F-keys or the badge's off button, goes
 * through SetOverlay, which keeps the picker, the strip buttons, the bottom badge and the rebuilt
 * overlay in step. The status strip and hover card are built once, and UpdateStatusStrip refills
 * their chips from _report.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Core.Ships;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab : HangarTab
{
    private Button CommunityButton()
    {
        var b = UiTheme.SmallButton("Community", () => TemplateGallery.Open(Screen),
                                    "Community templates: browse, import and publish ship designs; share codes");
        b.Name = "CommunityTemplates";
        // Either command-line flag makes the gallery open by itself after a delay.
        if (Args.Has("--builder-gallery") || Args.Has("--builder-publish"))
        {
            b.Ready += () =>
            {
                // The timer is created in Ready because the button must be in the tree before
                // GetTree works; the delay comes from --builder-gallery-after and defaults to 3.5
                // seconds.
                GetTree().CreateTimer(Args.GetFloat("--builder-gallery-after", 3.5f)).Timeout += () =>
                {
                    // The tab may have been freed or hidden by the time the timer fires; if so,
                    // nothing opens.
                    if (!GodotObject.IsInstanceValid(this) || !IsVisibleInTree()) return;
                    var gallery = TemplateGallery.Open(Screen);
                    // The publish flag opens the publish view of the gallery that was just opened.
                    if (Args.Has("--builder-publish")) gallery.OpenPublish();
                };
            };
        }
        return b;
    }

    public Blueprint CurrentDesign()
    {
        // Serializing and deserializing gives a copy that is separate from _bp, so edits by the
        // caller don't reach the open design; the name comes from the trimmed text field, not from
        // _bp.Name.
        var clone = BlueprintSerializer.Deserialize(BlueprintSerializer.Serialize(_bp!));
        clone.Name = _name.Text.Trim();
        return clone;
    }
    public string? CurrentBlueprintId => _bpId;
    /// <summary>
    /// Validates the live _bp, not a copy.
    /// </summary>
    public ValidationReport CurrentReport() => ShipValidator.Validate(_bp!, GameData.Modules);
    public async Task<(string? Id, ApiResult Result)> SaveForShare()
    {
        // The name is written into _bp before serializing, so the request body and the editor's
        // design carry the same name.
        _bp!.Name = _name.Text.Trim();
        var body = new JsonObject { ["name"] = _bp.Name, ["blueprint"] = JsonNode.Parse(BlueprintSerializer.Serialize(_bp)) };
        // With no id yet the design is created with POST; otherwise the existing record at
        // api/blueprints/{id} is updated with PUT.
        var r = _bpId == null ? await App.Api.Post("api/blueprints", body) : await App.Api.Put("api/blueprints/" + _bpId, body);
        // On success the id from the response is kept, or the old one if the response has none,
        // and then data and buttons are refreshed; on failure _bpId is left as it was.
        if (r.Ok) { _bpId = ApiClient.Str(r.Data, "id") ?? _bpId; await Data.Refresh(); UpdateButtons(); }
        // The id is null on failure, and the ApiResult is returned so the caller can show the
        // error.
        return (r.Ok ? _bpId : null, r);
    }
    public void OpenUnsaved(Blueprint bp, string name)
    {
        Screen.ShowTab<BuilderTab>();  // focuses the builder: a second ship stays unsaved until SAVE AS
        // Push runs while the previous design is still in _bp.
        Push();
        // A new Guid and a null _bpId mean the next SaveForShare goes through POST and makes a new
        // record, not an overwrite.
        _bp = bp; _bp.Id = System.Guid.NewGuid(); _bpId = null;
        // Names longer than 40 characters are cut; a 55-character name keeps its first 40, and
        // both the field and the blueprint get the same text.
        _name.Text = _bp.Name = name.Length > 40 ? name[..40] : name;
        DetectMirror(true);
        Changed();
    }

    /// <summary>static helper: encodes a design as a share string (clipboard). Compressed the same way as on the server.</summary>
    public static string EncodeShareCode(Blueprint bp)
    {
        byte[] raw = System.Text.Encoding.UTF8.GetBytes(BlueprintSerializer.Serialize(bp));
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the gzip stream is disposed, and the using block closes
        // before ToArray so the gzip footer is written first.
        using (var gz = new GZipStream(ms, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true)) gz.Write(raw);
        // URL-safe Base64: the '=' padding is removed, '+' becomes '-' and '/' becomes '_'. For
        // example, 5 compressed bytes give 8 characters ending in "==" and are cut to 6.
        return ShareCodePrefix + System.Convert.ToBase64String(ms.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>static helper: decodes a share string into a design. Returns (blueprint, error); null+error for an invalid code.</summary>
    public static (Blueprint? Blueprint, string Error) DecodeShareCode(string code)
    {
        // All whitespace is removed, so codes wrapped across lines still decode; a null code
        // becomes empty and fails the prefix check.
        var noSpace = new string((code ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
        // The prefix check is ordinal, so it is case-sensitive.
        if (!noSpace.StartsWith(ShareCodePrefix, System.StringComparison.Ordinal)) return (null, "Not a StarfallDominion share code (it starts with SFD1.).");
        try
        {
            // Undoes the character swaps made by EncodeShareCode.
            string b64 = noSpace[ShareCodePrefix.Length..].Replace('-', '+').Replace('_', '/');
            // Restores the padding: 6 characters gives (4 - 2) % 4 = 2, padding to 8, and 8 gives
            // (4 - 0) % 4 = 0; a length with remainder 1 makes FromBase64String throw
            // FormatException, which the catch below handles.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var gz = new GZipStream(new MemoryStream(System.Convert.FromBase64String(b64)), CompressionMode.Decompress);
            using var raw = new MemoryStream();
            var buf = new byte[16 * 1024];
            int n;
            // Decompresses in 16 KiB chunks and stops once the output passes 512 KiB, so a short
            // code can't inflate to an unbounded size; the check runs after each write, so up to
            // one extra chunk can go over.
            while ((n = gz.Read(buf, 0, buf.Length)) > 0) { raw.Write(buf, 0, n); if (raw.Length > 512 * 1024) return (null, "Share code is too large."); }
            var loaded = BlueprintSerializer.Deserialize(System.Text.Encoding.UTF8.GetString(raw.ToArray()));
            // Collects the distinct module ids that GameData doesn't know; only the first five are
            // named in the message.
            var unknown = loaded.Modules.Select(m => m.ModuleId).Distinct().Where(id => !GameData.Modules.TryGet(id, out _)).ToList();
            if (unknown.Count > 0) return (null, "Unknown modules: " + string.Join(", ", unknown.Take(5)));
            // Checked after the unknown-module test, so a design with no modules gets this
            // message.
            if (loaded.Modules.Count == 0) return (null, "The share code contains an empty design.");
            // Only the first validation error is reported.
            var err = ShipValidator.Validate(loaded, GameData.Modules).Errors.FirstOrDefault();
            if (err != null) return (null, "Design is not valid: " + err.Message);
            return (loaded, string.Empty);
        }
        catch (System.Exception e) when (e is System.FormatException or InvalidDataException or JsonException or System.NotSupportedException or IOException)
        {
            return (null, "Damaged share code: " + e.Message);
        }
    }

    // ---------- analysis overlays ----------

    private void BuildOverlayStrip(HBoxContainer h)
    {
        // One toggle button per Overlays entry, stored in _ovButtons by id so SyncOverlayStrip can
        // set its pressed state.
        foreach (var (id, key, icon, tip) in Overlays)
        {
            var o = id;
            // Clicking the button of the active overlay turns overlays off; any other button
            // switches to that overlay.
            var b = Tool(id.ToString(), key, icon, tip, () => SetOverlay(_overlay == o ? BuildOverlay.None : o), toggle: true);
            _ovButtons[id] = b;
            h.AddChild(b);
        }
    }
    /// <summary>single source of truth for the overlay switch: state + editor + strip + pseudo-control.</summary>
    private void SetOverlay(BuildOverlay o)
    {
        // state goes through the strip element (ovId property), not through ItemSelected — the signal would also
        // fire when code changes the selection and would end up back in SetOverlay
        _overlayPick.Select((int)o);
        // State is set before the strip, badge, overlay and faces are rebuilt, because each of
        // them reads _overlay.
        _overlay = o;
        SyncOverlayStrip();
        RebuildOverlay();
        RebuildFaces();
    }

    /// <summary>
    /// None and any unlisted overlay give an empty legend.
    /// </summary>
    private static string OverlayLegend(BuildOverlay o) => o switch
    {
        BuildOverlay.Thrust => "blue cones: nozzle exhaust (ship pushed the other way) · yellow: net thrust from the COM · magenta: turning moment · dot: COM",
        BuildOverlay.Com => "yellow: center of mass · blue: forward thrust line",
        BuildOverlay.Power => "lines: power feed · green surplus / red deficit",
        BuildOverlay.Heat => "red: heat sources · blue: cooling",
        BuildOverlay.Crew => "blue floor: walkable · amber: entry · green: ladder corridors / ramps · dots: stations (red = unreachable)",
        BuildOverlay.Weapons => "cones: firing arcs (red = blocked)",
        BuildOverlay.Structure => "colors: connected groups · red flash: disconnected",
        _ => string.Empty,
    };

    /// <summary>persistent bottom badge: name + overlay off + legend.</summary>
    private void SyncOverlayBadge()
    {
        // The badge is built on the first sync and reused after that.
        if (_ovBadge == null)
        {
            var col = UiTheme.VBox(2);
            var top = UiTheme.HBox(TileFontSize); col.AddChild(top);
            _ovBadgeText = UiTheme.Label(string.Empty, 13, UiTheme.Amber);
            _ovBadgeText.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            top.AddChild(_ovBadgeText);
            var off = UiTheme.SmallButton("✕ OVERLAYS OFF", () => SetOverlay(BuildOverlay.None), "Hide the analysis overlay (or press its F-key again)");
            off.Name = "OverlaysOff"; top.AddChild(off);
            _ovLegend = UiTheme.Data(string.Empty, 11, UiTheme.TextDim);
            col.AddChild(_ovLegend);
            _ovBadge = new PanelContainer { Name = "OverlayBadge", MouseFilter = Control.MouseFilterEnum.Stop };
            _ovBadge.AddThemeStyleboxOverride("panel", UiTheme.Box(UiTheme.Bg with { A = 0.85f }, UiTheme.Amber with { A = 0.6f }, 1, pad: 6));
            _ovBadge.AddChild(col);
            // Anchored at the bottom centre of the UI.
            _ovBadge.AnchorLeft = _ovBadge.AnchorRight = 0.5f;
            _ovBadge.AnchorTop = _ovBadge.AnchorBottom = 1f;
            _ovBadge.GrowHorizontal = Control.GrowDirection.Both;  // centered instead of horizontal growth
            _ovBadge.GrowVertical = Control.GrowDirection.Begin;
            _ovBadge.OffsetBottom = -76f;  // beside the bottom action bar (56+arms+margin), out of reach of status/issue strip
            _ui.AddChild(_ovBadge);
        }
        // Hidden when no overlay is on, but its text is still updated.
        _ovBadge.Visible = _overlay != BuildOverlay.None;
        _ovBadgeText.Text = Loc.F("● OVERLAY: {0}", Loc.T(_overlay.ToString()).ToUpper());
        _ovLegend.Text = OverlayLegend(_overlay);
    }

    private void SyncOverlayStrip()
    {
        SyncOverlayBadge();
        // SetPressedNoSignal updates the toggles without firing their handlers, so SetOverlay
        // isn't entered again.
        foreach (var (o, b) in _ovButtons)
        { b.SetPressedNoSignal(o == _overlay); b.QueueRedraw(); }
    }

    /// <summary>F-keys from F1 on toggle the overlays in table order.</summary>
    private bool OverlayKey(Key k)
    {
        // Maps the key to a table index: F1 gives 0 and F3 gives 2; keys before F1 give negative
        // values.
        int i = (int)k - (int)Key.F1;
        // Returns false for keys outside the table so the caller can handle them elsewhere.
        if (i < 0 || i >= Overlays.Length) return false;
        SetOverlay(_overlay == Overlays[i].Overlay ? BuildOverlay.None : Overlays[i].Overlay);
        return true;
    }

    // ---------- status strip (thrust/crew) + module tooltip ----------

    /// <summary>Combined strip at top center: ship chips on the summary row, issue chips below,
    /// plus the hover card.</summary>
    private void BuildStatusStrip()
    {
        var box = UiTheme.VBox(4);
        box.Name = "StatusStrip";
        // Ignoring the mouse keeps the strip from blocking clicks on the editor beneath it.
        box.MouseFilter = Control.MouseFilterEnum.Ignore;
        box.AnchorLeft = box.AnchorRight = 0.5f;
        box.GrowHorizontal = Control.GrowDirection.Both;
        box.OffsetTop = 62;
        _ui.AddChild(box);
        _status = new HFlowContainer { Alignment = FlowContainer.AlignmentMode.Center };
        _status.AddThemeConstantOverride("h_separation", 4); _status.AddThemeConstantOverride("v_separation", 4);
        _status.MouseFilter = Control.MouseFilterEnum.Ignore;
        box.AddChild(_status);
        _issueStrip = new HFlowContainer { Alignment = FlowContainer.AlignmentMode.Center };
        _issueStrip.AddThemeConstantOverride("h_separation", 4); _issueStrip.AddThemeConstantOverride("v_separation", 4);
        _issueStrip.MouseFilter = Control.MouseFilterEnum.Ignore;
        _issueStrip.Visible = false;
        box.AddChild(_issueStrip);
        // The hover card is added straight to _ui, not to the box, so it is placed on its own.
        _hoverCard = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false, Name = "HoverCard" };
        _hoverCard.AddThemeStyleboxOverride("panel", UiTheme.Box(UiTheme.Bg with { A = 0.9f }, UiTheme.Cyan with { A = 0.6f }, 1, pad: 8));
        _hoverCardText = UiTheme.Data(string.Empty, 11);
        _hoverCard.AddChild(_hoverCardText);
        _ui.AddChild(_hoverCard);
    }

    private static Button ChipButton(string key, string value, Color color, string tip, System.Action? press = null)
    {
        // The pointing-hand cursor appears only when there is a press action; key and value are
        // localized, and the key is also uppercased.
        var b = new Button { Text = Loc.T(key).ToUpper() + " " + Loc.T(value), FocusMode = Control.FocusModeEnum.None, TooltipText = tip, MouseDefaultCursorShape = press == null ? Control.CursorShape.Arrow : Control.CursorShape.PointingHand };
        b.AddThemeFontOverride("font", UiTheme.Mono);
        b.AddThemeFontSizeOverride("font_size", 12);
        b.AddThemeStyleboxOverride("normal", UiTheme.Box(UiTheme.Bg with { A = 0.78f }, color with { A = 0.55f }, 1, pad: 7));
        b.AddThemeStyleboxOverride("hover", UiTheme.Box(color with { A = 0.18f }, color, 1, pad: 7));
        b.AddThemeStyleboxOverride("pressed", UiTheme.Box(color with { A = 0.3f }, color, 1, pad: 7));
        b.AddThemeColorOverride("font_color", color);
        b.AddThemeColorOverride("font_hover_color", color.Lightened(0.3f));
        b.AddThemeColorOverride("font_pressed_color", color.Lightened(0.3f));
        if (press != null) b.Pressed += press;
        return b;
    }

    /// <summary>Updates ship chips and per-issue chips from <see cref="_report"/>.</summary>
    private void UpdateStatusStrip(ShipStats? s)
    {
        // Nothing happens until the strip is built and a report exists.
        if (_status == null || _report == null) return;
        // Children are detached before QueueFree because freed nodes stay in the tree until the
        // end of the frame; without this, the child count check below would count old chips.
        foreach (var c in _status.GetChildren(false).Concat(_issueStrip.GetChildren(false)))
        { c.GetParent()?.RemoveChild(c); c.QueueFree(); }
        var profile = WidthProfile();
        var shape = Rate(profile);
        UpdateSilhouette(profile, shape);
        // Spots are cleared only when the report has no deck_unreachable issue.
        if (!_report.Has("deck_unreachable")) ClearSpots();
        foreach (var (key, value, color, tip, press) in StatusChips(s, profile, shape))
        {
            var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            var b = ChipButton(key, value, color, tip, press);
            row.AddChild(b); _status.AddChild(row);
            // the first summary chip highlights the slots of all issues on hover
            if (_status.GetChildCount(false) == 1 && _report.Issues.Count > 0)
            {
                var allSlots = new List<int>();
                // Merges the slots of all issues, treating null Slots as empty and dropping
                // duplicates.
                allSlots.AddRange(_report.Issues.SelectMany(i => i.Slots ?? System.Array.Empty<int>()).Distinct());
                IReadOnlyList<int> all = allSlots;
                // Entering the chip highlights the merged slots, and leaving it clears the
                // highlight with an empty list.
                b.MouseEntered += () => HighlightSlots(all, null);
                b.MouseExited += () => HighlightSlots(System.Array.Empty<int>(), null);
            }
        }
    }
}
