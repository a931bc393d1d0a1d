/*
 * Builds a staff administration tab with five pages (players, live ops, economy, galactic war,
 * audit log) that read JSON from admin HTTP endpoints and show it in tree tables and chip rows.
 * _Ready builds every page once, and ShowSection only toggles which page is visible. LoadSection
 * picks the loader from the _section index, so the order of Sections, the button names, the pages
 * array and the switch must all match. Reads go through Get, which explains a failure in the
 * page's note label. Writes go through ConfirmWithReason, which insists on a reason, and then
 * through Act, which posts and on success reloads the current page. The player page keeps the last
 * loaded player JSON in _player, and the grant, ban and kick dialogs take the target id and name
 * from it.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using Godot;
using static Brarato.Game.Client.UI.Widgets;

namespace Brarato.Game.Client.Hangar.Admin;

/// <summary>
/// Administration — server tooling for staff. Every section reads the
/// server's own /api/admin endpoints, so what you see is authoritative;
/// roles govern only who may act.
/// </summary>
public partial class AdminTab : HangarTab
{
    /// <summary>
    /// _roleChip shows the role found by OnShown's probe. _status shows "Loading…" while a section
    /// loads, then the local time of the last finished load.
    /// </summary>
    private Label _roleChip, _status;

    /// <summary>
    /// Index order here is shared with roleNames, the pages array and the LoadSection switch. Index
    /// 1 (Live Ops) is also what _Process checks before polling.
    /// </summary>
    private static readonly string[] Sections =
        ["Players", "Live Ops", "Economy", "Galactic War", "Audit log"];
    private int _section;

    /// <summary>
    /// Builds every page up front. The first data load is left to OnShown, which runs after the
    /// role probe.
    /// </summary>
    public override void _Ready()
    {
        AdminText.Register();
        var v = UiTheme.VBox(8);
        var frame = (FramePanel)UiTheme.PanelBox(v);
        frame.Name = "AdminFrame"; frame.Tag = "brarato // administration";
        AddChild(frame);
        LeftPanel = frame;

        var head = UiTheme.HBox(10);
        head.AddChild(UiTheme.Header("Administration"));
        _roleChip = UiTheme.Data("", 12, UiTheme.Violet);
        _roleChip.VerticalAlignment = VerticalAlignment.Center;
        head.AddChild(_roleChip);
        _status = UiTheme.Data("", 11, UiTheme.TextDim);
        _status.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _status.HorizontalAlignment = HorizontalAlignment.Right;
        _status.VerticalAlignment = VerticalAlignment.Center;
        _status.ClipText = true;
        head.AddChild(_status);
        head.AddChild(UiTheme.SmallButton("Refresh", () => LoadSection(), "Reload this section"));
        v.AddChild(head);

        // The segment labels are the section names in upper case. A click passes the button index
        // to ShowSection, which also loads that section. The out parameter fills _secBtns.
        var bar = EconLayout.Segments(Sections.Select(s => s.ToUpperInvariant()).ToList(),
            _section, i => ShowSection(i), out _secBtns);
        // Stable node names for the section buttons, independent of their labels.
        string[] roleNames = ["SecPlayers", "SecLiveOps", "SecEconomy", "SecWar", "SecAudit"];
        // There is one name per section, and button i is named by index.
        for (int i = 0; i < _secBtns.Count; i++) _secBtns[i].Name = roleNames[i];
        v.AddChild(bar);

        var pageBox = new MarginContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        v.AddChild(pageBox);
        // This order must match Sections, because ShowSection shows page j only when j equals the
        // chosen section index.
        Control[] pages = [BuildPlayers(), BuildLiveOps(), BuildEconomy(), BuildWar(), BuildAudit()];
        foreach (var page in pages)
        {
            page.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            pageBox.AddChild(page);
            _pages.Add(page);
        }
        // A "--admin-section" argument picks the opening page. The parsed number is clamped to
        // 0..4, so "7" opens the audit log and "-2" opens Players. Text that does not parse as an
        // int is ignored.
        if (Common.Args.Get("--admin-section") is { } startSection
            && int.TryParse(startSection, out var jump))
            _section = Godot.Mathf.Clamp(jump, 0, Sections.Length - 1);
        // load: false keeps _Ready from fetching. Data is loaded by OnShown.
        ShowSection(_section, load: false);
    }

    /// <summary>
    /// Runs each time the tab is shown. It probes the role first, then reloads whichever section is
    /// current.
    /// </summary>
    public override async void OnShown()
    {
        // No role from the probe: still load — the section's own request
        // reports what is wrong, and `_roleChip` says there is no role.
        var role = await AdminAccess.ProbeAsync();
        // A null role gives "STAFF ONLY". "admin" gives "◆ ADMIN". Any other non-null role is
        // shown as "◆ MODERATOR".
        _roleChip.Text = role == null
            ? Loc.T("Staff only").ToUpperInvariant()
            : "◆ " + Loc.T(role == "admin" ? "Admin" : "Moderator").ToUpperInvariant();
        LoadSection();
    }

    private readonly System.Collections.Generic.List<Control> _pages = [];
    private System.Collections.Generic.List<Godot.Button> _secBtns = [];

    /// <summary>
    /// Shows only page i and marks only button i as pressed. SetPressedNoSignal changes the buttons
    /// without firing their signals.
    /// </summary>
    private void ShowSection(int i, bool load = true)
    {
        _section = i;
        for (int j = 0; j < _pages.Count; j++)
        {
            _pages[j].Visible = j == i;
            // This guard keeps the page loop in range if there are fewer buttons than pages.
            if (j < _secBtns.Count) _secBtns[j].SetPressedNoSignal(j == i);
        }
        if (load) LoadSection();
    }

    // ── Refreshes and data loading ─────────────────────────────────────

    private double _poll;
    /// <summary>
    /// Auto-refresh for Live Ops only. It runs while the tab is visible in the tree and section 1
    /// is selected.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!IsVisibleInTree() || _section != 1) return; // Live Ops auto-refresh
        _poll += delta;
        // Deltas add up in _poll until they pass 5 seconds, then _poll resets to 0. _poll is not
        // reset when switching sections, so the first poll after returning to Live Ops can come
        // early. Polling calls LoadLiveOps directly, so _status is not updated.
        if (_poll > 5) { _poll = 0; LoadLiveOps(); }
    }

    /// <summary>
    /// Every refresh path ends here: the Refresh button, section clicks, OnShown and successful Act
    /// calls. The status label is stamped only after the loader's await completes.
    /// </summary>
    private async Task LoadSection()
    {
        _status!.Text = Loc.T("Loading…");
        // Each section refreshes itself — including the first one.
        switch (_section)
        {
            case 0: await SearchPlayers(); break;
            case 1: await LoadLiveOps(); break;
            case 2: await LoadEconomy(); break;
            case 3: await LoadWar(); break;
            // Index 4, and any value outside 0..3, loads the audit log.
            default: await LoadAudit(); break;
        }
        _status.Text = $"{System.DateTime.Now:HH:mm:ss}";
    }

    /// <summary>GET an admin endpoint; a `note` label says WHY a section
    /// has nothing to show: not yet deployed to this server, not staff, or
    /// a network problem. Returns the body or null.</summary>
    private static async Task<JsonNode?> Get(string path, Label? note = null)
    {
        // r carries Ok, Status, Error and Data, which are used below.
        var r = await EconApi.Quiet(HttpMethod.Get, path, null);
        if (note != null)
        {
            note.Visible = !r.Ok;
            // The note appears only on failure and is cleared on success. A missing endpoint shows
            // "Not available on this server yet.", a 403 shows "Staff only", and anything else
            // shows the request's own error text.
            note.Text = r.Ok ? "" : EconApi.Missing(r) ? Loc.T("Not available on this server yet.")
                : r.Status == 403 ? Loc.T("Staff only") : r.Error;
        }
        // On failure this returns null, so callers fall back to an empty array or let
        // ApiClient.Arr/Obj deal with the null.
        return r.Ok ? r.Data : null;
    }

    /// <summary>Admin verbs (POST). Success toasts and reloads the section;
    /// the failure is read by the caller.</summary>
    private async Task<bool> Act(string path, JsonObject body, string done)
    {
        // On success it shows the toast and then awaits LoadSection, so the visible page is
        // refreshed before the caller continues. On failure it shows nothing itself and only
        // returns false.
        var r = await EconApi.Act(HttpMethod.Post, path, body);
        if (r.Ok) { UiToast.Show(done, UiToast.Kind.Success); await LoadSection(); }
        return r.Ok;
    }

    /// <summary>A confirm dialog whose reason is REQUIRED, as the server
    /// demands. `run` receives the trimmed reason.</summary>
    private void ConfirmWithReason(string title, string message, string yes, bool danger,
        Control? extra, System.Func<string, Task> run)
    {
        // reason is declared before the dialog so the confirm lambda can capture it. The lambda
        // runs only on a click, and by then reason has been assigned below.
        LineEdit? reason = null;
        var dlg = UiDialog.Show(this, title, message, null,
            danger ? UiDialog.Kind.Error : UiDialog.Kind.Info,
            new[]
            {
                new UiDialog.ButtonSpec("Cancel", null, Cancel: true),
                new UiDialog.ButtonSpec(yes, () =>
                {
                    var text = reason!.Text.Trim();
                    // A trimmed reason under 3 characters, such as "ok", shows an error toast and
                    // does not call run.
                    if (text.Length < 3)
                    {
                        UiToast.Show(Loc.T("A reason is required."), UiToast.Kind.Error);
                        return;
                    }
                    // run is started without awaiting. Its result and any exception are discarded
                    // here.
                    _ = run(text);
                }, Primary: !danger, Danger: danger),
            });
        dlg.Name = "AdminDialog";
        var box = UiTheme.VBox(8);
        if (extra != null) box.AddChild(extra);
        // The reason is capped at 200 characters.
        reason = new LineEdit { Name = "Reason", PlaceholderText = "Reason (required)",
            MaxLength = 200 };
        box.AddChild(reason);
        // The extra control and the reason field are added to the dialog's button row parent.
        // MoveChild then puts them at the buttons' old index, which pushes the buttons one place
        // down, so the inputs sit between the message and the buttons.
        var buttons = dlg.FindChild("DialogButtons", true, false) as Control;
        if (buttons?.GetParent() is { } parent)
        {   // Put it where the buttons are: between message and buttons.
            parent.AddChild(box);
            parent.MoveChild(box, buttons.GetIndex());
        }
    }

    /// <summary>A titled, empty-state-aware section box for live ops.</summary>
    private static VBoxContainer Block(string title, string tag, out Label note)
    {
        // Returns a header plus a hidden note label. The note is handed out so the matching Get
        // call can explain an empty table.
        var b = UiTheme.VBox(4);
        b.AddChild(UiTheme.SectionHeader(title, tag));
        note = AdminUi.Note();
        note.Visible = false;
        b.AddChild(note);
        return b;
    }

    /// <summary>An admin state wins; otherwise a server that is not
    /// reported live shows its last status, marked stale.</summary>
    private static string ServerState(JsonNode? r)
    {
        // Examples: adminState "Draining" gives "Draining". adminState "None" with live "true"
        // gives "Online". A non-live server whose status is "Online" gives "Online (stale)". A row
        // with none of these fields gives "?".
        var state = AdminUi.S(r, "adminState");
        if (!string.IsNullOrEmpty(state) && state != "None") return state;
        if (AdminUi.S(r, "live") == "true") return "Online";
        var status = AdminUi.S(r, "status");
        return string.IsNullOrEmpty(status) ? "?" : status + " (stale)";
    }

    // ── Live Ops ───────────────────────────────────────────────────────

    private Godot.Tree? _servers, _raids, _queues;
    private Label? _srvNote, _raidNote, _queueNote;

    /// <summary>
    /// Each column is a header, a text function over one row node, and optionally a width and a
    /// colour function that returns null for the default colour. The heartbeat cell turns amber
    /// once the last heartbeat is more than 60 seconds old.
    /// </summary>
    private static readonly AdminUi.Col[] ServerCols =
    [
        new("Raid servers", r => $"{AdminUi.S(r, "id")}  {AdminUi.S(r, "host")}:{AdminUi.S(r, "port")}"),
        new("Status", ServerState, 130, r => StatusColor(ServerState(r))),
        new("Version", r => AdminUi.S(r, "protocolVersion"), 70),
        new("Load", r => $"{AdminUi.N(r, "load")} of {AdminUi.N(r, "capacity")}", 80),
        new("Heartbeat", r => $"{AdminUi.N(r, "heartbeatAgeSeconds")}s ago", 100,
            r => AdminUi.N(r, "heartbeatAgeSeconds") > 60 ? UiTheme.Amber : null),
        new("Region", r => AdminUi.S(r, "region"), 80),
    ];

    /// <summary>
    /// The server column passes both the serverId and assignedServerId keys to AdminUi.S. The
    /// player list is the "name" of each entry in the "players" array, joined with commas.
    /// </summary>
    private static readonly AdminUi.Col[] RaidOpsCols =
    [
        new("Running raids", r => $"{AdminUi.S(r, "raidType")} · {AdminUi.S(r, "region")}", 220),
        new("Status", r => AdminUi.S(r, "status"), 90, r => StatusColor(AdminUi.S(r, "status"))),
        new("Players", r => string.Join(", ",
            ApiClient.Arr(r, "players").Select(p => AdminUi.S(p, "name")))),
        new("Raid servers", r => AdminUi.S(r, "serverId", "assignedServerId"), 140),
        new("Time", r => EconItems.Duration(AdminUi.N(r, "ageSeconds")), 90),
    ];

    /// <summary>
    /// The wait-time cell turns amber when the longest wait is over 120 seconds.
    /// </summary>
    private static readonly AdminUi.Col[] QueueCols =
    [
        new("Matchmaking queues", r => AdminUi.S(r, "raidType")),
        new("Waiting", r => $"{AdminUi.N(r, "tickets")} tickets · {AdminUi.N(r, "players")} players", 200),
        new("Wait time", r => EconItems.Duration(AdminUi.N(r, "maxWaitSeconds")), 110,
            r => AdminUi.N(r, "maxWaitSeconds") > 120 ? UiTheme.Amber : null),
    ];

    /// <summary>
    /// Three stacked blocks: servers with their actions, running raids with Abandon, and queues.
    /// Each block's note label is stored for LoadLiveOps to pass to Get.
    /// </summary>
    private Control BuildLiveOps()
    {
        var page = UiTheme.VBox(8);
        page.Name = "PageLiveOps";
        var srv = Block("Raid servers", "auto refresh 5 s", out _srvNote);
        _servers = AdminUi.Table(ServerCols);
        _servers.Name = "ServerRows";
        srv.AddChild(_servers);
        var srvActs = UiTheme.HBox(6);
        // Drain and Disable use the same message. Only the danger flag differs, which gives
        // Disable the error-styled dialog and button. Enable uses an empty message.
        srvActs.AddChild(UiTheme.SmallButton("Drain", () => ServerAction("drain", "Drain server",
            "No new raids are assigned; running raids finish.", danger: false), "Drain server"));
        srvActs.AddChild(UiTheme.SmallButton("Disable", () => ServerAction("disable", "Disable server",
            "No new raids are assigned; running raids finish.", danger: true), "Disable server"));
        srvActs.AddChild(UiTheme.SmallButton("Enable", () => ServerAction("enable", "Enable", "", false)));
        srv.AddChild(srvActs);

        var raid = Block("Running raids", "", out _raidNote);
        _raids = AdminUi.Table(RaidOpsCols);
        _raids.Name = "RaidRows";
        raid.AddChild(_raids);
        var abandon = UiTheme.SmallButton("Abandon", () => AbandonRaid(), "Abandon raid");
        abandon.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        raid.AddChild(abandon);

        var q = Block("Matchmaking queues", "", out _queueNote);
        _queues = AdminUi.Table(QueueCols);
        q.AddChild(_queues);

        foreach (VBoxContainer box in new[] { srv, raid, q })
        {
            box.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            page.AddChild(box);
        }
        return page;
    }

    /// <summary>
    /// The three requests run one after another, not in parallel. A null server or raid result
    /// becomes an empty array, so the table is filled with no rows. Each table is keyed by the
    /// field named last: "id" or "raidType".
    /// </summary>
    private async Task LoadLiveOps()
    {
        var servers = await Get("api/admin/servers", _srvNote);
        AdminUi.Fill(_servers!, servers as JsonArray ?? new(), ServerCols, "id");
        var raids = await Get("api/admin/raids", _raidNote);
        AdminUi.Fill(_raids!, raids as JsonArray ?? new(), RaidOpsCols, "id");
        var mm = await Get("api/admin/matchmaking", _queueNote);
        AdminUi.Fill(_queues!, ApiClient.Arr(mm, "byRaidType"), QueueCols, "raidType");
    }

    private void ServerAction(string verb, string title, string message, bool danger)
    {
        // The target id is read from column 0's metadata on the selected row. With nothing
        // selected it becomes "".
        var id = _servers!.GetSelected()?.GetMetadata(0).AsString() ?? "";
        if (id == "")
        {
            // With no selection, the action stops after a warning toast showing the section title.
            UiToast.Show(Loc.T("Raid servers"), UiToast.Kind.Warning); return;
        }
        // The confirm label is the verb with its first letter capitalised, so "drain" becomes
        // "Drain". The server id is URL-escaped into the path, followed by the raw verb.
        ConfirmWithReason(title, $"{id}\n{Loc.T(message)}",
            char.ToUpperInvariant(verb[0]) + verb[1..], danger, null, async why =>
            {
                await Act($"api/admin/servers/{System.Uri.EscapeDataString(id)}/{verb}",
                    new JsonObject { ["reason"] = why }, Loc.T("Done."));
            });
    }

    /// <summary>
    /// Works like ServerAction, but on the raids table and always with a danger-styled confirm.
    /// </summary>
    private void AbandonRaid()
    {
        var id = _raids!.GetSelected()?.GetMetadata(0).AsString() ?? "";
        if (id == "")
        {
            UiToast.Show(Loc.T("Running raids"), UiToast.Kind.Warning); return;
        }
        ConfirmWithReason("Abandon raid", $"{id}\n{Loc.T("Ships return to their owners unchanged (technical failure rules).")}",
            "Abandon", true, null, async why =>
            {
                await Act($"api/admin/raids/{id}/abandon", new JsonObject
                {
                    ["reason"] = why,
                }, Loc.T("Done."));
            });
    }

    // ── Economy ────────────────────────────────────────────────────────

    private Godot.HFlowContainer? _ecoChips, _warChips;
    private Godot.Tree? _earners, _anoms, _events, _audit;
    private Label? _ecoNote, _warNote, _auditNote;

    /// <summary>
    /// Earned credits are always green and prefixed with "+". The Details column shows the
    /// transaction count.
    /// </summary>
    private static readonly AdminUi.Col[] EarnerCols =
    [
        new("Top earners", r => AdminUi.S(r, "name")),
        new("Credits", r => "+" + AdminUi.Num(AdminUi.N(r, "earned")), 130,
            _ => UiTheme.Green),
        new("Details", r => $"{AdminUi.N(r, "transactions")} tx", 80),
    ];

    /// <summary>
    /// Flags are joined with spaces and followed by the min, max, 7-day VWAP and base value. The
    /// whole cell is amber, and its width is given as 0.
    /// </summary>
    private static readonly AdminUi.Col[] AnomCols =
    [
        new("Anomalies", r => EconItems.Name(AdminUi.S(r, "itemId")), 170),
        new("Details",
            r => $"{string.Join(" ", ApiClient.Arr(r, "flags").Select(f => f?.ToString()))} · min {AdminUi.N(r, "min")} · max {AdminUi.N(r, "max")} · vwap {AdminUi.N(r, "vwap7d")} · base {AdminUi.N(r, "baseValue")}",
            0, _ => UiTheme.Amber),
        new("Market volume", r => $"{AdminUi.N(r, "trades")} trades", 100),
    ];

    private static readonly AdminUi.Col[] EventCols =
    [
        new("Events", r => AdminUi.S(r, "name", "kind")),
        new("Galactic War", r => $"{AdminUi.S(r, "sectorId")} ×{AdminUi.N(r, "multiplier")}", 170),
        new("Time", r => $"{AdminUi.When(r, "startsAt")} → {AdminUi.When(r, "endsAt")}", 290),
    ];

    /// <summary>
    /// Audit rows whose kind starts with "admin." are tinted violet. Actor and target ids are
    /// shortened by Short.
    /// </summary>
    private static readonly AdminUi.Col[] AuditCols =
    [
        new("Time", r => AdminUi.When(r, "at"), 140),
        new("Action", r => AdminUi.S(r, "kind"), 190,
            r => AdminUi.S(r, "kind").StartsWith("admin.", System.StringComparison.Ordinal) ? UiTheme.Violet : null),
        new("Actor", r => Short(AdminUi.S(r, "actorId")), 110),
        new("Target", r => Short(AdminUi.S(r, "subject")), 160),
        new("Details", r => AuditData(ApiClient.Obj(r, "data"))),
    ];

    /// <summary>
    /// Only a string longer than 13 characters that parses as a GUID is shortened, to its first 8
    /// characters plus "…". An id such as "srv-1" is returned unchanged.
    /// </summary>
    private static string Short(string id) =>
        id.Length > 13 && System.Guid.TryParse(id, out _) ? id[..8] + "…" : id;

    /// <summary>
    /// Builds the audit Details cell. Anything that is not a JSON object gives "".
    /// </summary>
    private static string AuditData(JsonNode? d)
    {
        if (d is not JsonObject o) return "";
        var parts = new System.Collections.Generic.List<string>();
        if (AdminUi.S(o, "reason") is { Length: > 0 } why) parts.Add($"«{why}»");
        // The before → after pair is shown only when both keys are present. Either key is still
        // left out of the generic list below even when it appears alone.
        if (o["before"] != null && o["after"] != null)
            parts.Add($"{o["before"]?.ToJsonString()} → {o["after"]?.ToJsonString()}");
        // At most four further keys are shown, each as key=JSON, in the object's own order.
        parts.AddRange(o.Where(kv => kv.Key is not ("reason" or "before" or "after"))
            .Take(4).Select(kv => $"{kv.Key}={kv.Value?.ToJsonString()}"));
        var text = string.Join(" · ", parts);
        // The joined text is cut to 220 characters plus "…".
        return text.Length > 220 ? text[..220] + "…" : text;
    }

    /// <summary>
    /// Matching is case-insensitive. Any status ending in "(stale)" from ServerState is amber.
    /// Unknown statuses return null, which leaves the default colour.
    /// </summary>
    private static Godot.Color? StatusColor(string s) => s.ToLowerInvariant() switch
    {
        "online" or "active" or "running" or "healthy" => UiTheme.Green,
        "pending" or "claimed" or "draining" => UiTheme.Amber,
        _ when s.EndsWith("(stale)", System.StringComparison.Ordinal) => UiTheme.Amber,
        "disabled" or "offline" or "failed" or "abandoned" => UiTheme.Red,
        _ => null,
    };

    private Control BuildEconomy()
    {
        var page = UiTheme.VBox(8);
        page.Name = "PageEconomy";
        var block = Block("Circulation", "credits · items · market", out _ecoNote);
        _ecoChips = new Godot.HFlowContainer();
        _ecoChips.AddThemeConstantOverride("h_separation", 6);
        _ecoChips.AddThemeConstantOverride("v_separation", 6);
        block.AddChild(_ecoChips);
        page.AddChild(block);

        var row = UiTheme.HBox(12); // side by side below the chips
        row.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        _earners = AdminUi.Table(EarnerCols);
        _anoms = AdminUi.Table(AnomCols);
        // anomalies beside earners
        foreach ((string title, Godot.Tree t) in new[] { ("Top earners", _earners), ("Anomalies", _anoms) })
        {
            var c = UiTheme.VBox(4);
            c.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            c.AddChild(UiTheme.SectionHeader(title, ""));
            c.AddChild(t);
            row.AddChild(c);
        }
        page.AddChild(row);
        return page;
    }

    /// <summary>
    /// The chips are rebuilt from scratch. Each numeric scalar inside the five sub-objects becomes
    /// one chip, tinted by its group. For example, credits { inCirculation: 1200 } becomes a chip
    /// "credits · in Circulation" with 1200 formatted by AdminUi.Num. Nested objects, arrays and
    /// values that do not parse as numbers are skipped.
    /// </summary>
    private async Task LoadEconomy()
    {
        var e = await Get("api/admin/economy", _ecoNote);
        EconLayout.Clear(_ecoChips!);
        // If the request failed, e is not an object, so no chips are added, but the two tables are
        // still refilled.
        if (e is JsonObject o)
            foreach ((string key, Godot.Color c) in new[]
            {
                ("credits", UiTheme.Cyan), ("items", UiTheme.Cyan), ("market", UiTheme.Violet),
                ("traders", UiTheme.Violet), ("crafting24h", UiTheme.Green),
            })
                if (ApiClient.Obj(o, key) is JsonObject sub)
                    foreach ((string k, JsonNode? n) in sub)
                        if (n is JsonValue)
                            if (double.TryParse(n.ToString(),
                                System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture, out var v))
                                _ecoChips!.AddChild(UiTheme.Chip($"{Words(key)} · {Words(k)}",
                                    AdminUi.Num(v), c));
        AdminUi.Fill(_earners!, ApiClient.Arr(e, "topEarners24h"), EarnerCols, "playerId");
        AdminUi.Fill(_anoms!, ApiClient.Arr(e, "priceAnomalies"), AnomCols, "itemId");
    }

    /// <summary>
    /// Inserts a space only where a lowercase letter meets an uppercase one. "inCirculation"
    /// becomes "in Circulation", while "crafting24h" stays the same.
    /// </summary>
    private static string Words(string camel) =>
        System.Text.RegularExpressions.Regex.Replace(camel, "([a-z])([A-Z])", "$1 $2");

    // ── Galactic War ───────────────────────────────────────────────────

    private Control BuildWar()
    {
        var page = UiTheme.VBox(8);
        page.Name = "PageWar";
        var block = Block("Campaign", "", out _warNote);
        _warChips = new Godot.HFlowContainer();
        _warChips.AddThemeConstantOverride("h_separation", 6);
        _warChips.AddThemeConstantOverride("v_separation", 6);
        block.AddChild(_warChips);
        page.AddChild(block);

        page.AddChild(UiTheme.SectionHeader("Events", ""));
        _events = AdminUi.Table(EventCols);
        page.AddChild(_events);
        return page;
    }

    /// <summary>
    /// Rebuilds the war chips and events. The order is: campaign name (or "—"), start, end (or
    /// "open"), one chip per faction, then the contribution count.
    /// </summary>
    private async Task LoadWar()
    {
        // The staff view first; the public state when it is not available.
        var admin = await Get("api/admin/war");
        // The staff request passes no note, so its failure stays silent. Only the public fallback
        // reports problems through _warNote.
        var w = admin ?? await Get("api/war", _warNote);
        EconLayout.Clear(_warChips!);
        // The data may sit under a "state" object or at the root; both shapes are accepted.
        var state = ApiClient.Obj(w, "state") ?? w;
        var camp = ApiClient.Obj(state, "campaign");
        _warChips!.AddChild(UiTheme.Chip(Loc.T("Campaign"), AdminUi.S(camp, "name") is { Length: > 0 } cn ? cn : "—", UiTheme.Cyan));
        _warChips.AddChild(UiTheme.Chip("since", AdminUi.When(camp, "startedAt"), UiTheme.Cyan));
        _warChips.AddChild(UiTheme.Chip("ends", AdminUi.S(camp, "endsAt") is { Length: > 0 } ? AdminUi.When(camp, "endsAt") : "open", UiTheme.Cyan));
        var secs = ApiClient.Arr(state, "sectors");
        foreach (var fac in ApiClient.Arr(state, "factions"))
        {
            var fid = AdminUi.S(fac, "id");
            // Counts the sectors whose controllingFaction equals this faction's id. For example, 3
            // matches out of 12 sectors shows "3 of 12 sectors".
            int held = secs.Count(s => AdminUi.S(s, "controllingFaction") == fid);
            _warChips.AddChild(UiTheme.Chip(AdminUi.S(fac, "name", "id"),
                $"{held} of {secs.Count} sectors", UiTheme.Violet));
        }
        _warChips.AddChild(UiTheme.Chip("contributions",
            ApiClient.Arr(w, "recentContributions").Count.ToString(), UiTheme.Green));
        AdminUi.Fill(_events!, ApiClient.Arr(w, "events"), EventCols, "id");
    }

    // ── Audit ──────────────────────────────────────────────────────────

    private Godot.LineEdit? _auditFilter;

    private Control BuildAudit()
    {
        var page = UiTheme.VBox(8);
        page.Name = "PageAudit";
        var bar = UiTheme.HBox(6);
        _auditFilter = new Godot.LineEdit { Name = "AuditFilter", PlaceholderText = "Filter", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, ClearButtonEnabled = true };
        _auditFilter.TextSubmitted += _ => LoadAudit();
        bar.AddChild(_auditFilter);
        bar.AddChild(UiTheme.SmallButton("Search", () => LoadAudit()));
        page.AddChild(bar);
        _auditNote = AdminUi.Note();
        _auditNote.Visible = false;
        page.AddChild(_auditNote);
        _audit = AdminUi.Table(AuditCols);
        _audit.Name = "AuditRows";
        page.AddChild(_audit);
        return page;
    }

    /// <summary>
    /// Loads up to 200 audit entries, filtered by whatever is in the filter box.
    /// </summary>
    private async Task LoadAudit()
    {
        var raw = _auditFilter!.Text.Trim();
        // Text containing a dot or ending in "*" filters by kind, so "admin.ban" and "admin*" both
        // become &kind=…. Any other text, such as a player id, filters by subject. An empty box
        // adds no filter.
        var filter = raw.Length == 0 ? ""
            : raw.Contains('.') || raw.EndsWith('*') ? "&kind=" + System.Uri.EscapeDataString(raw)
            : "&subject=" + System.Uri.EscapeDataString(raw);
        var r = await Get("api/admin/audit?limit=200" + filter, _auditNote);
        // Accepts either a bare array or an object holding "items" or "events".
        AdminUi.Fill(_audit!, r as JsonArray ?? ApiClient.Arr(r, "items", "events"), AuditCols, "id");
    }

    // ── Players ────────────────────────────────────────────────────────

    private Godot.LineEdit? _pSearch;
    private Godot.Tree? _pList, _pInv, _pShips, _pRaids;
    private Label? _pNote, _pName, _pMeta;
    private VBoxContainer? _pDetail;
    private Godot.Button? _ban;
    private JsonNode? _player;

    /// <summary>
    /// Staff rows (role "Admin" or "Moderator") get an upper-case role suffix after the name. A row
    /// counts as banned under the same rule as Banned below.
    /// </summary>
    private static readonly AdminUi.Col[] PlayerCols =
    [
        new("Players", r => { string name = AdminUi.S(r, "name", "username"); string role = AdminUi.S(r, "role"); bool staff = role == "Admin" || role == "Moderator"; return $"{name}{(staff ? "  ◆ " + AdminUi.S(r, "role").ToUpperInvariant() : "")}"; }),
        new("Status", r => Banned(r) ? Loc.T("Banned") : "—", 90,
            r => Banned(r) ? UiTheme.Red : null),
        new("Credits", r => AdminUi.Num(AdminUi.N(r, "credits")), 110),
        new("Last seen", r => AdminUi.Ago(r, "lastSeenAt", "lastLoginAt"), 90),
    ];

    private static readonly AdminUi.Col[] InvCols =
    [
        new("Item", r => EconItems.Name(AdminUi.S(r, "itemId"))),
        new("Quantity", r => AdminUi.Num(AdminUi.N(r, "count")), 90),
        new("Value", r => AdminUi.Num(AdminUi.N(r, "totalValue")), 110),
    ];

    private static readonly AdminUi.Col[] ShipCols =
    [
        new("Ships", r => AdminUi.S(r, "name")),
        new("Status", r => AdminUi.S(r, "status"), 100),
        new("Version", r => AdminUi.S(r, "blueprintRevision"), 70),
    ];

    private static readonly AdminUi.Col[] RaidCols =
    [
        new("Raids", r => AdminUi.S(r, "raidType")),
        new("Status", r => AdminUi.S(r, "outcome") is { Length: > 0 } o ? o : AdminUi.S(r, "status"), 110),
        new("Time", r => AdminUi.When(r, "createdAt"), 140),
    ];

    /// <summary>
    /// A player is banned only while bannedUntil parses as a date in the future. A missing, empty
    /// or unparsable value counts as not banned.
    /// </summary>
    private static bool Banned(JsonNode? n) =>
        System.DateTimeOffset.TryParse(AdminUi.S(n, "bannedUntil"), out var t)
        && t > System.DateTimeOffset.UtcNow;

    /// <summary>
    /// The search list sits on the left, with a minimum width of 460. The detail pane on the right
    /// holds the header, meta line, action buttons and three tables.
    /// </summary>
    private Control BuildPlayers()
    {
        var page = UiTheme.HBox(12);
        page.Name = "PagePlayers";

        var left = UiTheme.VBox(6);
        left.CustomMinimumSize = new Vector2(460, 0);
        var search = UiTheme.HBox(6);
        _pSearch = new LineEdit { Name = "PlayerSearch", PlaceholderText = "Search players…",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, ClearButtonEnabled = true };
        _pSearch.TextSubmitted += _ => SearchPlayers();
        search.AddChild(_pSearch);
        search.AddChild(UiTheme.SmallButton("Search", () => SearchPlayers()));
        left.AddChild(search);
        _pNote = AdminUi.Note();
        _pNote.Visible = false;
        left.AddChild(_pNote);
        _pList = AdminUi.Table(PlayerCols);
        _pList.Name = "PlayerRows";
        // Selecting a row loads that player, using the key stored in column 0's metadata.
        _pList.ItemSelected += () => LoadPlayer(_pList.GetSelected()?.GetMetadata(0).AsString());
        left.AddChild(_pList);

        page.AddChild(left);

        _pDetail = UiTheme.VBox(6);
        _pDetail.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _pName = UiTheme.Label(Loc.T("Select a player."), 20, UiTheme.Text);
        _pName.AddThemeFontOverride("font", UiTheme.Title);
        _pDetail.AddChild(_pName);
        _pMeta = AdminUi.Note("", UiTheme.TextDim);
        _pDetail.AddChild(_pMeta);

        var acts = UiTheme.HBox(6);
        acts.Name = "PlayerActions";
        acts.AddChild(UiTheme.SmallButton("Grant", () => GrantDialog(false), "Grant items or credits"));
        acts.AddChild(UiTheme.SmallButton("Revoke", () => GrantDialog(true), "Revoke items or credits"));
        _ban = UiTheme.SmallButton("Ban", () => BanDialog(), "Ban player");
        acts.AddChild(_ban);
        acts.AddChild(UiTheme.SmallButton("Kick", () => KickDialog(), "Kick player"));
        _pDetail.AddChild(acts);

        var tables = UiTheme.HBox(10);
        tables.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        // Each tuple carries a setter lambda so the loop can assign the new table to _pInv,
        // _pShips or _pRaids in turn.
        foreach ((string title, AdminUi.Col[] cols, System.Action<Godot.Tree> store) in new (string, AdminUi.Col[], System.Action<Godot.Tree>)[]
            { ("Inventory", InvCols, t => _pInv = t),
              ("Ships", ShipCols, t => _pShips = t),
              ("Raids", RaidCols, t => _pRaids = t) })
        {
            var c = UiTheme.VBox(4);
            c.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            c.AddChild(UiTheme.SectionHeader(title, ""));
            var t = AdminUi.Table(cols);
            store(t);
            c.AddChild(t);
            tables.AddChild(c);
        }
        _pDetail.AddChild(tables);
        page.AddChild(_pDetail);

        // The action buttons stay disabled until LoadPlayer succeeds.
        SetPlayerEnabled(false);
        return page;
    }

    /// <summary>
    /// Finds the buttons through the "PlayerActions" node by name, so that container's Name must
    /// stay as set in BuildPlayers.
    /// </summary>
    private void SetPlayerEnabled(bool on)
    {
        foreach (var b in _pDetail!.GetNode("PlayerActions").GetChildren().OfType<Godot.Button>())
            UiTheme.SetEnabled(b, on, Loc.T("Select a player."));
    }

    /// <summary>
    /// Loads up to 100 players. A non-empty search string is URL-escaped into q. The result can be
    /// a bare array or an object holding "items" or "players".
    /// </summary>
    private async Task SearchPlayers()
    {
        var q = _pSearch!.Text.Trim();
        var r = await Get("api/admin/players?limit=100" + (q.Length > 0 ? "&q=" + System.Uri.EscapeDataString(q) : ""),
            _pNote);
        // array, or { items: [] }
        AdminUi.Fill(_pList!, r as JsonArray ?? ApiClient.Arr(r, "items", "players"), PlayerCols, "playerId");
        // Dev handoff: open a known player's detail pane without scripted
        // input.
        var want = Common.Args.Get("--admin-player");
        // The "--admin-player" argument is honoured only once in the tab's lifetime, because
        // _devPicked stays set afterwards.
        if (want != null && !_devPicked)
        {
            _devPicked = true;
            // Takes the first row whose first-column text starts with the argument, ignoring case.
            // Staff rows still match, because their role suffix comes after the name.
            var first = _pList!.GetRoot()?.GetChildren()
                .FirstOrDefault(item => item.GetText(0).StartsWith(want, System.StringComparison.OrdinalIgnoreCase));
            if (first != null) { first.Select(0); await LoadPlayer(first.GetMetadata(0).AsString()); }
        }
    }
    private bool _devPicked;

    /// <summary>
    /// Fills the detail pane. Order matters: the summary comes first and sets the Ban/Unban label,
    /// then inventory, ships and raids load one after another, and only then are the actions
    /// enabled.
    /// </summary>
    private async Task LoadPlayer(string? id)
    {
        // An empty or null id returns at once and leaves the pane as it was.
        if (string.IsNullOrEmpty(id)) return;
        var p = await Get("api/admin/players/" + id, _pNote);
        _player = p;
        // On failure _player is cleared to null and the actions are disabled, but the labels and
        // tables keep the previous player's data.
        if (p == null) { SetPlayerEnabled(false); return; }
        var o = ApiClient.Obj(p, "player");
        var acct = ApiClient.Obj(p, "account");
        bool banned = Banned(acct);
        // The presence value counts as online when it reads "true", "Online" or "online".
        bool online = ApiClient.Str(ApiClient.Obj(p, "presence"), "online", "status")
            is "true" or "Online" or "online";
        _pName!.Text = AdminUi.S(o, "name") + (online ? "  ●" : "");
        _pName.AddThemeColorOverride("font_color",
            banned ? UiTheme.Red : online ? UiTheme.Green : UiTheme.Text);
        _pMeta!.Text = $"{AdminUi.S(acct, "username")} · {Loc.T("Role").ToUpperInvariant()} {AdminUi.S(acct, "role").ToUpperInvariant()} · ₡{AdminUi.Num(AdminUi.N(o, "credits"))} · {AdminUi.N(p, "ships")} SHIPS · {AdminUi.N(p, "stacks")} STACKS · {AdminUi.N(p, "raids")} RAIDS\n{Loc.T("Created").ToUpperInvariant()} {AdminUi.When(acct, "createdAt")} · {Loc.T("Last seen").ToUpperInvariant()} {AdminUi.Ago(acct, "lastLoginAt")} · ID {AdminUi.S(o, "id")}"
            + (AdminUi.S(ApiClient.Obj(p, "clan"), "tag") is { Length: > 0 } tag ? $" · [{tag}]" : "")
            + (banned ? $"\n⚠ {Loc.T("Banned").ToUpperInvariant()} → {AdminUi.When(acct, "bannedUntil")} · {AdminUi.S(acct, "banReason")}" : "");
        // This label is the state BanDialog branches on to choose between ban and unban.
        _ban!.Text = banned ? "Unban" : "Ban";
        // These three requests pass no note, so a failure shows only as an empty table.
        var inv = await Get("api/admin/players/" + id + "/inventory");
        AdminUi.Fill(_pInv!, ApiClient.Arr(inv, "items"), InvCols, "itemId");
        var ships = await Get("api/admin/players/" + id + "/ships");
        AdminUi.Fill(_pShips!, ships as JsonArray ?? new(), ShipCols, "id");
        var raids = await Get("api/admin/players/" + id + "/raids");
        AdminUi.Fill(_pRaids!, raids as JsonArray ?? new(), RaidCols, "id");
        SetPlayerEnabled(true);
        // Grants need Admin; disable rather than fail.
        bool admin = AdminAccess.IsAdmin;
        foreach (var b in _pDetail!.GetNode("PlayerActions").GetChildren().OfType<Godot.Button>()
                     .Where(b => b.Text is "Grant" or "Revoke"))
            UiTheme.SetEnabled(b, admin, Loc.T("Admin"));
    }

    private string? PlayerId => AdminUi.S(ApiClient.Obj(_player, "player"), "id");
    private string? PlayerName => AdminUi.S(ApiClient.Obj(_player, "player"), "name");

    /// <summary>
    /// Builds a target picker and a quantity box, then opens the reason-confirm dialog. Revoke uses
    /// the danger style.
    /// </summary>
    private void GrantDialog(bool revoke)
    {
        var box = UiTheme.VBox(6);
        var item = new Godot.OptionButton { Name = "GrantItem", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // Entry 0 is credits, marked by empty metadata. The items after it are sorted by display
        // name and carry their item id.
        item.AddItem(Loc.T("Credits"), -1); item.SetItemMetadata(0, "");
        foreach (var id in Common.GameData.Content.Items.Keys.OrderBy(EconItems.Name))
        { item.AddItem(EconItems.Name(id), -1); item.SetItemMetadata(item.ItemCount - 1, id); }
        var qty = new SpinBox { Name = "GrantQty", MinValue = 1, MaxValue = 1e6, Value = 1,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var row = UiTheme.HBox(6);
        row.AddChild(item);
        row.AddChild(qty);
        box.AddChild(row);
        var verb = revoke ? "Revoke" : "Grant";
        ConfirmWithReason(revoke ? "Revoke items or credits" : "Grant items or credits",
            PlayerName!, verb, revoke, box, async why =>
            {
                var sel = item.GetItemMetadata(item.Selected).AsString();
                // Revoking negates the quantity. For example, revoking 50 credits sends quantity 0
                // and credits -50. Granting 3 of an item sends quantity 3, credits 0 and the
                // itemId.
                var n = (long)qty.Value * (revoke ? -1 : 1);
                var body = new JsonObject
                {
                    ["reason"] = why,
                    ["quantity"] = sel.Length > 0 ? n : 0L,
                    ["credits"] = sel.Length > 0 ? 0L : n,
                };
                if (sel.Length > 0) body["itemId"] = sel;
                await Act($"api/admin/players/{PlayerId}/grant", body, Loc.T("Done."));
                // Act has already reloaded the section (the player search). This reload refreshes
                // the detail pane too.
                await LoadPlayer(PlayerId);
            });
    }

    private void BanDialog()
    {
        // The branch follows the button text set by LoadPlayer.
        if (_ban!.Text == "Unban")
        {
            ConfirmWithReason("Unban player", PlayerName!, "Unban", false, null,
                async why =>
                {
                    await Act($"api/admin/players/{PlayerId}/unban",
                        new JsonObject { ["reason"] = why }, Loc.T("Done."));
                    await LoadPlayer(PlayerId);
                });
            return;
        }
        var dur = new Godot.OptionButton { Name = "BanDuration" };
        // Durations are in hours, and "Permanent" is 0.
        foreach ((string label, int hours) in new[]
        { ("1 h", 1), ("24 h", 24), ("3 d", 72), ("7 d", 168), ("30 d", 720),
          (Loc.T("Permanent"), 0) })
        { dur.AddItem(label, -1); dur.SetItemMetadata(dur.ItemCount - 1, hours); }
        // The default choice is index 1, which is 24 h.
        dur.Select(1);
        ConfirmWithReason("Ban player", PlayerName!, "Ban", true, dur, async why =>
        {
            var hours = dur.GetItemMetadata(dur.Selected).AsInt32();
            var body = new JsonObject { ["reason"] = why };
            // Only a positive duration sends minutes. For example, 7 d is 168 h, which sends
            // 10080. Permanent sends no minutes field.
            if (hours > 0) body["minutes"] = hours * 60;
            await Act($"api/admin/players/{PlayerId}/ban", body, Loc.T("Done."));
            await LoadPlayer(PlayerId);
        });
    }

    /// <summary>
    /// The displayed option is upper case, while the lower-case value in its metadata is sent as
    /// "from". There is no follow-up LoadPlayer, so only Act's section reload happens.
    /// </summary>
    private void KickDialog()
    {
        var from = new Godot.OptionButton { Name = "KickFrom" };
        foreach (var f in new[] { "both", "queue", "party" })
        { from.AddItem(f.ToUpperInvariant(), -1); from.SetItemMetadata(from.ItemCount - 1, f); }
        ConfirmWithReason("Kick player", PlayerName!, "Kick", true, from, async why =>
        {
            await Act($"api/admin/players/{PlayerId}/kick",
                new JsonObject { ["from"] = from.GetItemMetadata(from.Selected).AsString(), ["reason"] = why },
                Loc.T("Done."));
        });
    }
}
