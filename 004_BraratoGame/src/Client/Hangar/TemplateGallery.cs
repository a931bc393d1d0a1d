/*
 * Builds a full-screen modal window on its own canvas layer. The window lists community ship
 * templates fetched from the server, shows the selected one in detail, and hands designs to the
 * builder tab by import, preview or share code. Open attaches the window, and _Ready builds the
 * widgets and starts Reload. Reload queries the server with the filter settings, fills _rows and
 * the table, then selects the first row. Select fetches that template's full definition, and
 * ShowDetail redraws the detail pane from it. A row's table metadata holds its index into _rows,
 * _loadSeq drops stale reload replies, and every action that opens the builder also closes the
 * gallery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Core.Ships;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>The community template gallery window: browse/search/sort the shared designs,
/// inspect stats in the ShipDiagram, IMPORT (→ your blueprints, craftable immediately) or PREVIEW
/// (loads an unsaved copy in the builder to look around), plus publish/unpublish/report and the
/// share-code copy/paste buttons (single design inside an `SFD1.` text code, no server).
/// The ships tab opens this through OpenButton.</summary>
public partial class TemplateGallery : Control
{
    /// <summary>The last share code produced by the gallery's share-code tools: copied by the
    /// "Copy share code" button and filled by "Paste share code", so a blueprint can be
    /// round-tripped without the OS clipboard, which is unreadable under the headless server.</summary>
    public static string LastShareCode { get; private set; } = string.Empty;

    /// <summary>
    /// Order matters: Reload indexes this array with the role dropdown's selection minus one,
    /// because item 0 is "All roles".
    /// </summary>
    public static readonly string[] RoleTags =
        ["fighter", "gunship", "frigate", "hauler", "miner", "salvager", "carrier", "support",
            "other"];
    /// <summary>
    /// Indexed directly by the sort dropdown's selection, since that dropdown has no "all" item, so
    /// the order must match "Newest", "Most imported", "Name".
    /// </summary>
    private static readonly string[] Sorts = ["newest", "imports", "name"];

    private HangarScreen _screen = null!;
    private CanvasLayer _layer = null!;
    /// <summary>
    /// Rows in load order; each table item stores its index into this list as metadata, which is
    /// how a table selection maps back to its JSON row.
    /// </summary>
    private readonly List<JsonNode> _rows = [];
    private LineEdit _search = null!, _code = null!;
    private OptionButton _role = null!, _size = null!, _sort = null!;
    private CheckBox _mine = null!;
    private Tree _list = null!;
    private Label _count = null!, _dTitle = null!, _dMeta = null!, _dDesc = null!, _dStats = null!;
    private ShipDiagram _diagram = null!;
    private Button _import = null!, _preview = null!, _unpublish = null!, _report = null!;
    /// <summary>
    /// _sel is the row summary from the list, and _selDetail is the full template fetched by
    /// Select; _selDetail stays null until that fetch returns, which keeps IMPORT and Preview
    /// disabled.
    /// </summary>
    private JsonNode? _sel, _selDetail;
    /// <summary>
    /// Incremented by every Reload; a reply whose captured sequence no longer matches is dropped,
    /// so a slow earlier query cannot overwrite the results of a newer one.
    /// </summary>
    private int _loadSeq;

    /// <summary>Debug/test hook: the gallery rows as loaded.</summary>
    public IReadOnlyList<JsonNode> Rows => _rows;

    public static TemplateGallery Open(HangarScreen screen)
    {
        // Any gallery already open is closed first, so only one exists at a time; the search must
        // include unowned nodes because these nodes are created in code.
        foreach (var e in screen.GetTree().Root.FindChildren("TemplateGallery", recursive: true,
            owned: false).OfType<TemplateGallery>())
            e.Close();
        // The gallery lives inside its own layer, and Close frees that layer, which removes the
        // gallery with it.
        var layer = new CanvasLayer { Name = "TemplateGalleryLayer", Layer = 90 };
        // The fields are set before the node enters the tree, so _Ready, which runs on AddChild,
        // can already use _screen.
        var g = new TemplateGallery { Name = "TemplateGallery", _screen = screen, _layer = layer };
        layer.AddChild(g);
        screen.GetTree().Root.AddChild(layer);
        return g;
    }

    /// <summary>The "Community" tab button.</summary>
    public static Button OpenButton(HangarTab tab)
    {
        var b = UiTheme.SmallButton("Community",
            () => Open(tab.Screen), "Community templates: browse and import shared ship designs");
        b.Name = "CommunityTemplates";
        b.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        return b;
    }

    public void Close()
    {
        // The validity check makes Close harmless when it is called again after the layer has been
        // freed.
        if (GodotObject.IsInstanceValid(_layer)) _layer.QueueFree();
    }

    public override void _Ready()
    {
        Theme = UiTheme.Theme;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // A translucent backdrop that stops mouse events, so clicks never reach the hangar behind
        // the window.
        AddChild(new ColorRect
        {
            Color = new Color(0.01f, 0.015f, 0.03f, 0.72f), AnchorRight = 1f, AnchorBottom = 1f,
            MouseFilter = MouseFilterEnum.Stop,
        });
        var center = new MarginContainer { AnchorRight = 1f, AnchorBottom = 1f };
        var vp = GetViewportRect().Size;
        // The margins scale with the viewport: at 1920×1080 the code gives mx = 115 and my = 54,
        // and the 16 and 12 floors apply only on small windows.
        var mx = (int)Mathf.Max(16f, vp.X * 0.06f);
        var my = (int)Mathf.Max(12f, vp.Y * 0.05f);
        center.AddThemeConstantOverride("margin_left", mx);
        center.AddThemeConstantOverride("margin_right", mx);
        center.AddThemeConstantOverride("margin_top", my);
        center.AddThemeConstantOverride("margin_bottom", my);
        AddChild(center);

        var box = UiTheme.VBox(8);
        var card = (FramePanel)UiTheme.PanelBox(box, null);
        card.Name = "GalleryCard";
        center.AddChild(card);

        var head = UiTheme.HBox(8);
        var title = UiTheme.Label("COMMUNITY TEMPLATES", 18, UiTheme.Text);
        title.AddThemeFontOverride("font", UiTheme.Title);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);
        _count = UiTheme.Data(string.Empty, 12, UiTheme.TextDim);
        _count.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        head.AddChild(_count);
        head.AddChild(UiTheme.SmallButton("✕ Close", Close, "Close (Esc)"));
        box.AddChild(head);
        box.AddChild(new ColorRect
        {
            Color = UiTheme.Accent with { A = 0.5f }, CustomMinimumSize = new Vector2(0f, 1f),
        });

        // filter row
        var top = UiTheme.HBox(6);
        _search = new LineEdit
        {
            PlaceholderText = "Search name, author, description",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Name = "GallerySearch",
        };
        _search.AddThemeFontSizeOverride("font_size", 13);
        // The search runs when Enter is pressed; the returned task is discarded because the
        // handler cannot await it.
        _search.TextSubmitted += t => _ = Reload();
        top.AddChild(_search);
        // Gives "All roles" at index 0, then each tag capitalised, which is why Reload subtracts
        // one from the selection.
        _role = Options("All roles", RoleTags.Select(Cap));
        _size = Options("All sizes", ["Small", "Medium", "Large"]);
        // Passing null adds no "all" entry, so the sort selection maps straight onto Sorts.
        _sort = Options(null, ["Newest", "Most imported", "Name"]);
        foreach (var o in new[] { _role, _size, _sort })
        {
            o.ItemSelected += i => _ = Reload();
            top.AddChild(o);
        }
        _mine = new CheckBox { Text = "Mine", TooltipText = "Only templates I published (incl. hidden ones)" };
        _mine.AddThemeFontSizeOverride("font_size", 13);
        _mine.Toggled += on => _ = Reload();
        top.AddChild(_mine);
        top.AddChild(UiTheme.SmallButton("Search", () => _ = Reload()));
        box.AddChild(top);

        // results + detail
        var split = UiTheme.HBox(10);
        split.SizeFlagsVertical = SizeFlags.ExpandFill;
        box.AddChild(split);
        _list = HangarScreen.Table("Design", "Author", "Role", "Size", "Mods", "Imports");
        _list.Name = "GalleryList";
        // The loop starts at column 1, so the Design column gets no minimum width and takes the
        // remaining space.
        int[] widths = [0, 130, 76, 70, 48, 62];
        for (var c = 1; c < widths.Length; c++) _list.SetColumnCustomMinimumWidth(c, widths[c]);
        _list.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _list.SizeFlagsStretchRatio = 1.35f;
        // Nothing selected yields -1, which Select treats as out of range, so the detail pane is
        // cleared.
        _list.ItemSelected += () => _ = Select((int)(_list.GetSelected()?.GetMetadata(0).AsInt32() ?? -1L));
        split.AddChild(_list);
        var det = UiTheme.VBox(6);
        det.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _dTitle = UiTheme.Label("Select a design", 16, UiTheme.Text);
        _dTitle.AddThemeFontOverride("font", UiTheme.Title);
        _dTitle.ClipText = true;
        det.AddChild(_dTitle);
        _dMeta = UiTheme.Data(string.Empty, 12, UiTheme.TextDim);
        det.AddChild(_dMeta);
        _diagram = new ShipDiagram { SizeFlagsVertical = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(220f, 120f) };
        det.AddChild(_diagram);
        _dStats = UiTheme.Data(string.Empty, 12, UiTheme.Blue);
        _dStats.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        det.AddChild(_dStats);
        _dDesc = UiTheme.Label(string.Empty, 13, UiTheme.TextDim);
        _dDesc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _dDesc.CustomMinimumSize = new Vector2(200f, 0f);
        det.AddChild(_dDesc);
        var acts = UiTheme.HBox(6);
        _import = UiTheme.ActionButton("IMPORT", UiTheme.Accent, () => _ = Import(),
            "Copy this design into your blueprints and open it (design only: you still craft the parts)");
        _import.CustomMinimumSize = new Vector2(130f, 38f);
        _import.AddThemeFontSizeOverride("font_size", 15);
        _preview = UiTheme.SmallButton("Preview", Preview,
            "Load an unsaved copy into the builder to look around (IMPORT keeps it)");
        _unpublish = UiTheme.SmallButton("Unpublish", ConfirmUnpublish,
            "Remove your template from the gallery (imported copies stay)");
        _report = UiTheme.SmallButton("Report", ConfirmReport, "Report this template to the moderators");
        foreach (var b in new[] { _import, _preview, _unpublish, _report }) acts.AddChild(b);
        det.AddChild(acts);
        split.AddChild(det);

        box.AddChild(new ColorRect { Color = UiTheme.Border, CustomMinimumSize = new Vector2(0f, 1f) });
        // share codes + publish
        var code = UiTheme.HBox(6);
        code.AddChild(UiTheme.SmallButton("Publish current design", OpenPublish,
            "Publish the design open in the builder as a community template"));
        code.AddChild(UiTheme.SmallButton("Copy share code", CopyCode,
            "Copy the builder's design as a compact text code (works offline)"));
        _code = new LineEdit
        {
            PlaceholderText = "Paste a share code (SFD1.…)", SizeFlagsHorizontal = SizeFlags.ExpandFill, Name = "ShareCodeInput",
        };
        _code.AddThemeFontSizeOverride("font_size", 12);
        _code.TextSubmitted += _ => PasteCode();
        code.AddChild(_code);
        code.AddChild(UiTheme.SmallButton("Paste share code", PasteCode,
            "Load the code from the field (or the clipboard) into the builder as a new design"));
        box.AddChild(code);

        // The empty state is drawn before the first load finishes, so the pane never shows stale
        // text.
        ShowDetail(null);
        _ = Reload();
        GameAssets.Play2D(this, "ui_click", -8f);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Escape closes the gallery only while no publish dialog is open, so pressing Escape in
        // that dialog leaves the gallery in place.
        if (e.IsActionPressed("ui_cancel") && IsVisibleInTree() && !GetTree().Root
            .FindChildren("TemplatePublishDialog", recursive: true, owned: false).Any())
        {
            Close();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Upper-cases only the first character with invariant rules, e.g. "gunship" becomes "Gunship";
    /// an empty string is returned unchanged.
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private static OptionButton Options(string? all, IEnumerable<string> items)
    {
        var o = new OptionButton { FitToLongestItem = false, CustomMinimumSize = new Vector2(110f, 0f) };
        o.AddThemeFontSizeOverride("font_size", 13);
        if (all != null) o.AddItem(all);
        foreach (var i in items) o.AddItem(i);
        return o;
    }

    private BuilderTab Builder => _screen.Tab<BuilderTab>();

    public async Task Reload()
    {
        var seq = ++_loadSeq;
        // Results are capped at 50; Math.Max maps a selection of -1 (nothing chosen) to the first
        // sort order.
        var q = new List<string> { "take=50", "sort=" + Sorts[Math.Max(0, _sort.Selected)] };
        var text = _search.Text.Trim();
        // Only the free-text search needs escaping, because the role and size values come from
        // fixed lowercase lists.
        if (text.Length > 0) q.Add("q=" + Uri.EscapeDataString(text));
        if (_role.Selected > 0) q.Add("role=" + RoleTags[_role.Selected - 1]);
        // For example, choosing Medium gives Selected = 2, which becomes "size=medium".
        if (_size.Selected > 0) q.Add("size=" + (new[] { "small", "medium", "large" })[_size.Selected - 1]);
        if (_mine.ButtonPressed) q.Add("mine=true");
        // A typical query reads "api/templates?take=50&sort=imports&role=miner".
        var r = await ClientApp.Instance.Api.Get("api/templates?" + string.Join("&", q));
        // After the await, the reply is ignored if a newer Reload started or the window was freed
        // meanwhile.
        if (seq != _loadSeq || !GodotObject.IsInstanceValid(this)) return;
        HangarScreen.ClearTable(_list);
        _rows.Clear();
        // On failure the table has already been emptied, so the window shows no stale rows next to
        // the error text.
        if (!r.Ok) { _count.Text = "gallery unavailable"; ShowDetail(null); return; }
        foreach (var item in ApiClient.Arr(r.Data, "items"))
        {
            if (item == null) continue;
            var i = _rows.Count;
            _rows.Add(item);
            var it = _list.CreateItem();
            // The hidden marker takes precedence over the star for the player's own templates, and
            // hidden rows are also tinted amber.
            var hidden = ApiClient.Str(item, "hidden") == "true";
            it.SetText(0, (hidden ? "⊘ " : ApiClient.Str(item, "mine") == "true" ? "★ " : string.Empty)
                + ApiClient.Str(item, "name"));
            it.SetMetadata(0, i);
            it.SetText(1, ApiClient.Str(item, "authorName") ?? "?");
            it.SetText(2, Cap(ApiClient.Str(item, "roleTag") ?? string.Empty));
            it.SetText(3, Cap(ApiClient.Str(item, "sizeClass") ?? string.Empty));
            it.SetText(4, ApiClient.Str(item, "moduleCount") ?? "0");
            it.SetText(5, ApiClient.Str(item, "importCount") ?? "0");
            if (hidden) it.SetCustomColor(0, UiTheme.Amber);
        }
        // The total falls back to the loaded row count; with 120 matches the label reads "50 of
        // 120 designs".
        var total = (int)ApiClient.Num(r.Data, "total", _rows.Count);
        _count.Text = total == 0 ? "no templates match" : $"{_rows.Count} of {total} designs";
        // The first table item is highlighted and its full definition fetched, so the detail pane
        // is never empty when there are results.
        if (_rows.Count > 0) { _list.GetRoot().GetChild(0).Select(0); await Select(0); }
        else ShowDetail(null);
    }

    public async Task Select(int i)
    {
        // Any index outside _rows, including -1, clears the detail pane.
        if (i < 0 || i >= _rows.Count) { ShowDetail(null); return; }
        _sel = _rows[i];
        // Clearing the detail before redrawing shows the summary at once, with IMPORT disabled
        // until the fetch returns.
        _selDetail = null;
        ShowDetail(_sel);
        var id = ApiClient.Str(_sel, "id")!;
        var r = await ClientApp.Instance.Api.Get("api/templates/" + id);
        // The fetched detail is discarded if the selection moved to another row during the await;
        // the check compares node references.
        if (!r.Ok || !GodotObject.IsInstanceValid(this) || _sel != _rows.ElementAtOrDefault(i)) return;
        _selDetail = r.Data;
        ShowDetail(_sel);
    }

    /// <summary>Debug hook: select the row with this id (by content, not JsonNode identity) and
    /// fetch its definition.</summary>
    public async Task<bool> SelectId(string id)
    {
        var i = _rows.FindIndex(t => ApiClient.Str(t, "id") == id);
        // Table children were created in _rows order, so row index i is also the tree child index.
        if (i >= 0) { _list.GetRoot().GetChild(i).Select(0); await Select(i); }
        return i >= 0;
    }

    private void ShowDetail(JsonNode? t)
    {
        var has = t != null;
        var mine = ApiClient.Str(t, "mine") == "true";
        var hidden = ApiClient.Str(t, "hidden") == "true";
        _dTitle.Text = has ? ApiClient.Str(t, "name") ?? "?" : "No design selected";
        _dMeta.Text = has
            ? $"by {ApiClient.Str(t, "authorName")} · {Cap(ApiClient.Str(t, "roleTag") ?? "")} · {Cap(ApiClient.Str(t, "sizeClass") ?? "")} · rev {ApiClient.Str(t, "revision")} · {Date(t)}"
            : "Search the gallery or publish your own design below.";
        // Mass is divided by 1000 and shown with one decimal, e.g. 12500 shows as "12.5 t";
        // acceleration appears only once the full detail has loaded.
        _dStats.Text = has
            ? $"{ApiClient.Str(t, "moduleCount")} modules · {ApiClient.Num(t, "mass") / 1000.0:0.0} t · "
                + $"{ApiClient.Str(t, "crew")} crew stations · {ApiClient.Str(t, "importCount")} imports"
                + (_selDetail != null ? $" · {ApiClient.Num(ApiClient.Obj(_selDetail, "stats"), "forwardAcceleration"):0.0} m/s²" : string.Empty)
            : string.Empty;
        var desc = ApiClient.Str(t, "description") ?? string.Empty;
        // A moderator's hiding reason replaces the description and turns the text amber.
        _dDesc.Text = hidden ? "Hidden by a moderator: " + ApiClient.Str(t, "hiddenReason")
            : desc.Length > 0 ? desc : has ? "No description." : string.Empty;
        _dDesc.AddThemeColorOverride("font_color", hidden ? UiTheme.Amber : UiTheme.TextDim);
        // With no selection, any earlier detail is dropped so the diagram and buttons reset.
        if (!has) _selDetail = null;
        var bp = _selDetail == null ? null : ShipsTab.ShipBlueprint(_selDetail);
        // While a row is selected but its blueprint is not available yet, the diagram shows
        // "loading…".
        _diagram.Show(bp, null, has && bp != null ? string.Empty
            : has ? "loading…" : string.Empty);
        // IMPORT needs a selected, visible template whose detail has loaded; the tooltip gives the
        // first condition that fails.
        UiTheme.SetEnabled(_import, has && !hidden && _selDetail != null,
            !has ? "Select a design" : hidden ? "Hidden by a moderator" : "Loading…");
        UiTheme.SetEnabled(_preview, bp != null, "Select a design");
        _unpublish.Visible = has && mine;
        _report.Visible = has && !mine;
    }

    /// <summary>
    /// Returns an empty string when createdAt is missing or unparsable; otherwise it gives the
    /// local calendar date.
    /// </summary>
    private static string Date(JsonNode t)
    {
        return DateTimeOffset.TryParse(ApiClient.Str(t, "createdAt"), out var d)
            ? d.ToLocalTime().ToString("yyyy-MM-dd") : string.Empty;
    }

    public async Task<bool> Import()
    {
        if (_sel == null) return false;
        var name = ApiClient.Str(_sel, "name") ?? "Imported";
        // The request body is an empty object, and the reply data is what the builder opens on
        // success.
        var r = await ClientApp.Instance.Api.Post("api/templates/" + ApiClient.Str(_sel, "id") + "/import",
            new JsonObject());
        if (!r.Ok)
        {
            // Only a full set of blueprint slots gets an explanatory dialog; any other failure
            // just returns false.
            if (r.Code == "blueprint_slots_full")
                UiDialog.Alert(this, "Blueprint slots full",
                    "Delete a blueprint (Ships tab) or research more blueprint slots, then import again.",
                    UiDialog.Kind.Warning);
            return false;
        }
        // Hangar data is refreshed before the builder opens, so the screen reflects the new
        // blueprint.
        await _screen.Data.Refresh();
        UiToast.Show($"Imported '{name}' into your designs. Craft the parts to build it.", UiTheme.Green);
        Close();
        Builder.Open(r.Data);
        return true;
    }

    private void Preview()
    {
        // Does nothing unless the detail has loaded and converts to a blueprint, which is the same
        // condition that enables the button.
        if (_selDetail == null || ShipsTab.ShipBlueprint(_selDetail) is not { } bp) return;
        Builder.OpenUnsaved(bp, "Preview: " + (ApiClient.Str(_sel, "name") ?? "design"));
        UiToast.Show("Preview loaded (not saved). IMPORT keeps a copy.", UiTheme.Blue);
        Close();
    }

    private void ConfirmUnpublish()
    {
        if (_sel == null) return;
        var id = ApiClient.Str(_sel, "id")!;
        // The id is captured before the dialog opens, so the confirmed action applies to this
        // template even if the selection changes meanwhile.
        UiDialog.Confirm(this, "Unpublish template",
            $"Remove '{ApiClient.Str(_sel, "name")}' from the community gallery? Copies other players imported stay theirs.",
            "Unpublish", () => _ = Unpublish(id), "Cancel", true);
    }

    private async Task Unpublish(string id)
    {
        var r = await ClientApp.Instance.Api.Delete("api/templates/" + id);
        // A successful unpublish reloads the list so the row disappears; a failure shows nothing.
        if (r.Ok) { UiToast.Show("Template unpublished.", UiTheme.Green); await Reload(); }
    }

    private void ConfirmReport()
    {
        if (_sel == null) return;
        var id = ApiClient.Str(_sel, "id")!;
        UiDialog.Confirm(this, "Report template",
            $"Report '{ApiClient.Str(_sel, "name")}' to the moderators (offensive name, description or design)?",
            "Report", () => _ = Report(id), "Cancel", false);
    }

    private async Task Report(string id)
    {
        // Sends a fixed reason text, and only success is acknowledged.
        var r = await ClientApp.Instance.Api.Post("api/templates/" + id + "/report",
            new JsonObject { ["reason"] = "Reported from the in-game gallery" });
        if (r.Ok) UiToast.Show("Thanks, the moderators will take a look.", UiTheme.Green);
    }

    public void OpenPublish()
    {
        // The callback reloads the list after a publish, so the new template appears.
        TemplatePublishDialog.Open(this, Builder, () => _ = Reload());
    }

    // ---- share codes (SFD1. text codes, no server) ----

    private void CopyCode()
    {
        var bp = Builder.CurrentDesign();
        // An empty design is refused, so no code is ever produced for a design with no modules.
        if (bp.Modules.Count == 0)
        {
            UiToast.Show("The builder design is empty.", UiTheme.Amber);
            return;
        }
        // The code is kept in three places: LastShareCode, the OS clipboard, and the input field.
        LastShareCode = BuilderTab.EncodeShareCode(bp);
        DisplayServer.ClipboardSet(LastShareCode);
        _code.Text = LastShareCode;
        UiToast.Show($"Share code for '{bp.Name}' copied ({LastShareCode.Length} characters).", UiTheme.Green);
    }

    /// <summary>Debug hook: paste a share code (field text when <paramref name="code"/> is null,
    /// else the OS clipboard) into the builder as a new design.</summary>
    public bool PasteShareCode(string? code)
    {
        // With no argument, the field text is used when it is non-blank, otherwise the OS
        // clipboard.
        code ??= _code.Text.Trim().Length > 0 ? _code.Text : DisplayServer.ClipboardGet();
        // The decoder returns either a blueprint or an error message, which the failure branch
        // shows in an alert.
        var (bp, error) = BuilderTab.DecodeShareCode(code);
        if (bp == null)
        {
            UiDialog.Alert(this, "Invalid share code", error!, UiDialog.Kind.Error);
            return false;
        }
        // The design opens unsaved, and a blank name falls back to "Shared design".
        Builder.OpenUnsaved(bp, string.IsNullOrWhiteSpace(bp.Name) ? "Shared design" : bp.Name);
        UiToast.Show("Design loaded from the share code. SAVE to keep it.", UiTheme.Green);
        Close();
        return true;
    }

    /// <summary>
    /// Both the paste button and Enter in the code field come through here, which always passes
    /// null so the field or the clipboard is read.
    /// </summary>
    private void PasteCode() => PasteShareCode(null);
}
