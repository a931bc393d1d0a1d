/*
 * Shows a modal form over the builder's current design and sends it to the template registry as a
 * new or updated template. Open puts the dialog on its own CanvasLayer under the scene root.
 * _Ready then builds the form, validates it and starts FindExisting without awaiting it.
 * FindExisting may set _existingId, which Publish later reads to choose PUT over POST. Publish
 * saves through the builder, sends the template, retries once as an update when the server reports
 * a duplicate, records LastTemplateId, runs the callback and closes. The publish button's Disabled
 * flag doubles as the validation result and the in-flight guard.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Brarato.Core.Ships;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// Confirmation + publish + update for the Design Registry. Before POST /api/templates it saves the
/// blueprint so the publish carries what the builder shows, then it looks up whether THIS
/// blueprint is already published (list mine with the source id) and switches the button to UPDATE, so a
/// publisher never ends up with two template cards for one design. Keeps the last published id.
public partial class TemplatePublishDialog : Control
{
    /// <summary>
    /// Static, so it is shared by every dialog instance. It stays empty until a publish succeeds,
    /// and is reset to empty if the success response carries no id.
    /// </summary>
    public static string LastTemplateId { get; private set; } = string.Empty;

    private BuilderTab _builder;
    private System.Action _done;
    private CanvasLayer _layer;
    private LineEdit _name;
    private TextEdit _desc;
    private OptionButton _role;
    private Label _issues;
    private Label _mode;
    private Label _descCount;
    private Button _publish;
    /// <summary>
    /// Null until FindExisting finds a template made from this blueprint. If Publish runs before
    /// the lookup finishes, it still POSTs and relies on the duplicate fallback in Publish.
    /// </summary>
    private string _existingId;

    public static TemplatePublishDialog Open(Node host, BuilderTab builder, System.Action done)
    {
        // The fields are set before the layer joins the tree at the AddChild on the root, so
        // _Ready already sees _builder. Freeing the layer also frees the dialog, which is its
        // child.
        CanvasLayer layer = new CanvasLayer { Name = "TemplatePublishLayer", Layer = 92 };
        TemplatePublishDialog d = new TemplatePublishDialog { Name = "TemplatePublishDialog", _builder = builder, _done = done, _layer = layer };
        layer.AddChild(d);
        host.GetTree().Root.AddChild(layer);
        return d;
    }

    public void Close()
    {
        // Cancel, Escape and a successful publish can all call Close, so the validity check keeps
        // repeated calls harmless.
        if (GodotObject.IsInstanceValid(_layer))
        {
            _layer.QueueFree();
        }
    }

    public override void _Ready()
    {
        Theme = UiTheme.Theme;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // This full-screen dim rect stops mouse events, so the builder underneath cannot be
        // clicked while the dialog is open.
        AddChild(new ColorRect { Color = new Color(0.01f, 0.015f, 0.03f, 0.6f), AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Stop });
        CenterContainer center = new CenterContainer { AnchorRight = 1, AnchorBottom = 1 };
        AddChild(center);
        VBoxContainer content = UiTheme.VBox(8);
        // The card is at most 520 wide and shrinks on narrow viewports; a 480-wide viewport gives
        // 440.
        content.CustomMinimumSize = new Vector2(Mathf.Min(520f, GetViewportRect().Size.X - 40f), 0f);
        FramePanel panel = (FramePanel)UiTheme.PanelBox(content);
        panel.Name = "PublishCard";
        center.AddChild(panel);
        Label title = UiTheme.Label("PUBLISH DESIGN", 18, UiTheme.Text);
        title.AddThemeFontOverride("font", UiTheme.Title);
        content.AddChild(title);
        content.AddChild(new ColorRect { Color = UiTheme.Accent with { A = 0.5f }, CustomMinimumSize = new Vector2(0f, 1f) });
        _mode = UiTheme.Data(string.Empty, 12, UiTheme.TextDim);
        _mode.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        content.AddChild(_mode);
        // This design snapshot only seeds the default name and the guessed role. Revalidate reads
        // the builder again on every call.
        Blueprint bp = _builder.CurrentDesign();
        content.AddChild(UiTheme.Data("NAME", 12, UiTheme.TextDim));
        _name = new LineEdit { Text = bp.Name, MaxLength = 48, Name = "PublishName" };
        _name.AddThemeFontSizeOverride("font_size", 14);
        // Only name edits trigger revalidation, because the description never affects whether
        // publishing is allowed.
        _name.TextChanged += _ => Revalidate();
        content.AddChild(_name);
        HBoxContainer desc = UiTheme.HBox(6);
        Label descLabel = UiTheme.Data("DESCRIPTION", 12, UiTheme.TextDim);
        descLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        desc.AddChild(descLabel);
        _descCount = UiTheme.Data("0/280", 12, UiTheme.TextDim);
        desc.AddChild(_descCount);
        content.AddChild(desc);
        _desc = new TextEdit { Name = "PublishDescription", CustomMinimumSize = new Vector2(0f, 72f), WrapMode = TextEdit.LineWrappingMode.Boundary, PlaceholderText = "What is it good at? Crew, loadout, play style…" };
        _desc.AddThemeFontSizeOverride("font_size", 13);
        _desc.TextChanged += () =>
        {
            // The description is hard-capped at 280 characters by truncating it. The caret is then
            // placed at the end of the last line.
            if (_desc.Text.Length > 280)
            {
                _desc.Text = _desc.Text.Substring(0, 280);
                _desc.SetCaretColumn(_desc.GetLine(_desc.GetLineCount() - 1).Length);
            }
            _descCount.Text = $"{_desc.Text.Length}/280";
        };
        content.AddChild(_desc);
        HBoxContainer role = UiTheme.HBox(8);
        Label roleLabel = UiTheme.Data("ROLE", 12, UiTheme.TextDim);
        roleLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        role.AddChild(roleLabel);
        _role = new OptionButton { Name = "PublishRole", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _role.AddThemeFontSizeOverride("font_size", 13);
        foreach (string r in TemplateGallery.RoleTags)
        {
            // Turns a tag such as "miner" into "Miner". Each tag must be non-empty because r[0] is
            // read.
            _role.AddItem(char.ToUpperInvariant(r[0]) + r.Substring(1));
        }
        // If the guessed role is not in RoleTags, IndexOf returns -1. Publish clamps an unselected
        // index to the first tag.
        _role.Select(System.Array.IndexOf(TemplateGallery.RoleTags, GuessRole(bp)));
        role.AddChild(_role);
        content.AddChild(role);
        Label visibility = UiTheme.Data("Publishing saves the design first. Others import a copy of the design only: they still craft every part.", 12, UiTheme.TextDim);
        visibility.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        content.AddChild(visibility);
        _issues = UiTheme.Data(string.Empty, 12, UiTheme.Red);
        _issues.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _issues.Name = "PublishIssues";
        content.AddChild(_issues);
        HBoxContainer buttons = UiTheme.HBox(10);
        buttons.Alignment = BoxContainer.AlignmentMode.End;
        Button cancel = UiTheme.Button("Cancel", Close);
        cancel.CustomMinimumSize = new Vector2(120f, 38f);
        buttons.AddChild(cancel);
        // The task is discarded rather than awaited. Publish disables the button itself, which
        // blocks a second click while the first is in flight.
        _publish = UiTheme.ActionButton("PUBLISH", UiTheme.Accent, () => _ = Publish());
        _publish.Name = "PublishConfirm";
        _publish.CustomMinimumSize = new Vector2(140f, 38f);
        _publish.AddThemeFontSizeOverride("font_size", 15);
        buttons.AddChild(_publish);
        content.AddChild(buttons);
        // Validation runs first so the button state is correct before the asynchronous lookup
        // returns.
        Revalidate();
        _ = FindExisting();
        // Deferred so the focus request happens after _Ready has finished building the tree.
        Callable.From(() => _name.GrabFocus()).CallDeferred();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Escape closes the dialog and is marked handled, so other nodes do not also act on the
        // same key press.
        if (e.IsActionPressed("ui_cancel"))
        {
            Close();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Guesses by ordinal, case-sensitive substrings of module ids, with precedence hangar, then
    /// mining or tractor, then three or more cargo, then size. A design with a hangar and a mining
    /// laser is a carrier. Without any of these, 20 modules gives fighter and 21 gives gunship.
    /// </summary>
    private static string GuessRole(Blueprint bp)
    {
        int slots = bp.Modules.Count;
        bool mining = bp.Modules.Any(m => m.ModuleId.Contains("mining", System.StringComparison.Ordinal) || m.ModuleId.Contains("tractor", System.StringComparison.Ordinal));
        bool haulers = bp.Modules.Count(m => m.ModuleId.Contains("cargo", System.StringComparison.Ordinal)) >= 3;
        bool flightLike = bp.Modules.Any(m => m.ModuleId.Contains("hangar", System.StringComparison.Ordinal));
        if (flightLike)
        {
            return "carrier";
        }
        if (mining)
        {
            return "miner";
        }
        if (haulers)
        {
            return "hauler";
        }
        return slots <= 20 ? "fighter" : "gunship";
    }

    private async System.Threading.Tasks.Task FindExisting()
    {
        // A null id means the design has no saved blueprint yet, so no template can already point
        // at it and no request is made.
        string bpId = _builder.CurrentBlueprintId;
        if (bpId is null)
        {
            _mode.Text = "New template from this design.";
            return;
        }
        // Only the first 50 of the user's own templates are searched. A match beyond them goes
        // unnoticed here and is caught by the duplicate fallback in Publish.
        ApiResult r = await ClientApp.Instance.Api.Get("api/templates?mine=true&take=50");
        // The dialog may have been closed during the await. On a failed request the mode text
        // stays empty and the button keeps saying PUBLISH.
        if (!GodotObject.IsInstanceValid(this) || !r.Ok)
        {
            return;
        }
        JsonNode existing = ApiClient.Arr(r.Data, "items").FirstOrDefault(t => ApiClient.Str(t, "sourceBlueprintId") == bpId);
        _existingId = ApiClient.Str(existing, "id");
        if (existing is not null)
        {
            _mode.Text = $"Already published as '{ApiClient.Str(existing, "name")}' (rev {ApiClient.Str(existing, "revision")}, {ApiClient.Str(existing, "importCount")} imports): UPDATE replaces it with this version.";
            _publish.Text = "UPDATE";
            string desc = ApiClient.Str(existing, "description");
            // The stored description is filled in only when the user has not typed one, so typed
            // text is never overwritten.
            if (desc is { Length: > 0 } && _desc.Text.Length == 0)
            {
                _desc.Text = desc;
                _descCount.Text = $"{desc.Length}/280";
            }
            // A missing roleTag counts as "other". An unknown tag gives -1, which keeps the
            // guessed role.
            int idx = System.Array.IndexOf(TemplateGallery.RoleTags, ApiClient.Str(existing, "roleTag") ?? "other");
            if (idx >= 0)
            {
                _role.Select(idx);
            }
        }
        else
        {
            _mode.Text = "New template from this design.";
        }
    }

    /// <summary>
    /// Collects every blocking problem and enables the button only when there are none, passing the
    /// first problem along with the disabled state. With six builder errors, four are listed,
    /// followed by "…and 2 more".
    /// </summary>
    private void Revalidate()
    {
        List<string> issues = new List<string>();
        // The name is trimmed, so a name of only spaces counts as missing, matching the trimmed
        // name that Publish sends.
        if (_name.Text.Trim().Length == 0)
        {
            issues.Add("Give the design a name.");
        }
        ValidationReport report = _builder.CurrentReport();
        if (_builder.CurrentDesign().Modules.Count == 0)
        {
            issues.Add("The design is empty.");
        }
        issues.AddRange(report.Errors.Take(4).Select(e => e.Message));
        if (report.Errors.Count() > 4)
        {
            issues.Add($"…and {report.Errors.Count() - 4} more (VALIDATE in the builder).");
        }
        ShowIssues(issues);
        UiTheme.SetEnabled(_publish, issues.Count == 0, issues.FirstOrDefault() ?? string.Empty);
    }

    private void ShowIssues(IEnumerable<string> list)
    {
        string[] items = list.ToArray();
        _issues.Text = string.Join("\n", items.Select(x => "✕ " + x));
        // The label is hidden when there are no issues, so it takes no space in the VBox.
        _issues.Visible = items.Length > 0;
    }

    /// Save (so the server snapshot matches what you see), then publish or update. Called by the button.
    public async System.Threading.Tasks.Task<bool> Publish()
    {
        // The button is disabled either because validation failed or because a publish is already
        // running.
        if (_publish.Disabled)
        {
            return false;
        }
        _publish.Disabled = true;
        try
        {
            (string savedId, ApiResult save) = await _builder.SaveForShare();
            // A null savedId means the save failed. Its issues, or the fallback text, are shown
            // and nothing is sent.
            if (savedId is null)
            {
                ShowIssues(Errors(save, "Could not save the design"));
                return false;
            }
            JsonObject body = new JsonObject
            {
                ["blueprintId"] = savedId,
                ["name"] = _name.Text.Trim(),
                ["description"] = _desc.Text.Trim(),
                ["roleTag"] = TemplateGallery.RoleTags[System.Math.Max(0, _role.Selected)]
            };
            ApiResult result = _existingId is not null
                ? await ClientApp.Instance.Api.Put("api/templates/" + _existingId, body)
                : await ClientApp.Instance.Api.Post("api/templates", body);
            // Covers the case where _existingId was still null but the server already has a
            // template for this blueprint. It retries once as a PUT to the id the server returns,
            // and a failed retry falls through to the error display.
            if (!result.Ok && result.Code == "template_already_published")
            {
                string existing = ApiClient.Str(result.Data, "templateId");
                if (existing is not null)
                {
                    result = await ClientApp.Instance.Api.Put("api/templates/" + existing, body);
                }
            }
            if (!result.Ok)
            {
                ShowIssues(Errors(result, "Publishing failed"));
                return false;
            }
            LastTemplateId = ApiClient.Str(result.Data, "id") ?? string.Empty;
            UiToast.Show(_existingId is null ? "'" + _name.Text.Trim() + "' is now in the community gallery." : "Template updated to rev " + ApiClient.Str(result.Data, "revision") + ".", UiTheme.Green, 4f);
            // The callback runs before Close so the host can refresh while the dialog still
            // exists.
            _done?.Invoke();
            Close();
            return true;
        }
        finally
        {
            // Close only queues the layer for freeing, so the button is normally still valid here.
            // The check covers it having been freed during the awaits.
            if (GodotObject.IsInstanceValid(_publish))
            {
                _publish.Disabled = false;
            }
        }
    }

    /// <summary>
    /// Prefers up to five Error-severity messages from the response's "issues". With none, a known
    /// code maps to fixed text, such as template_limit giving the unpublish hint. Otherwise the
    /// server's error text is used, or the fallback when that is empty.
    /// </summary>
    private static List<string> Errors(ApiResult r, string fallback)
    {
        List<string> list = ApiClient.Arr(r.Data, "issues").Where(i => ApiClient.Str(i, "severity") == "Error").Select(i => ApiClient.Str(i, "message") ?? "?").Take(5).ToList();
        if (list.Count == 0)
        {
            list.Add(r.Code switch { "template_rate_limited" => "You published a lot recently; try again in an hour.", "template_limit" => "You reached the published template limit; unpublish one first.", "blueprint_slots_full" => "Blueprint slots full: delete a blueprint or research more slots.", _ => string.IsNullOrEmpty(r.Error) ? fallback : r.Error });
        }
        return list;
    }
}
