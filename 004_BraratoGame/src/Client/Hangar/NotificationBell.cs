using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Brarato.Game.Client.Hangar;

/// <summary>Notification inbox: a bell with an unread badge in the header; opens a panel of the player's notifications (friend requests, invites, ready checks, raid reports, sales, mission completions), newest first, each unread marked, with "mark all read". Polls and raises a toast for new actionable ones; a raid report opens a summary of its result.</summary>
public partial class NotificationBell : Button
{
    public int Unread { get => _unread; }
    private int _unread;
    /// <summary>
    /// Starting at 999 makes the first logged-in frame poll at once.
    /// </summary>
    private double _pollT = 999;
    private bool _baseline;
    private readonly HashSet<string> _seen = new();
    private JsonArray _items = new();
    private PanelContainer? _popup;
    private VBoxContainer _list = null!;
    private Control? _catcher;
    private ScrollContainer? _scroll;

    public NotificationBell()
    {
        CustomMinimumSize = new Vector2(38, 32);
        FocusMode = FocusModeEnum.None;
        TooltipText = "Notifications";
        Flat = true;
        Pressed += Toggle;
    }

    public override void _Process(double delta)
    {
        _pollT += delta;
        // While logged out the timer keeps growing, so a poll runs on the first frame after login.
        if (_pollT < 15 || !ClientApp.Instance.Api.LoggedIn) return;
        _pollT = 0;
        _ = Poll();
    }

    private async Task Poll()
    {
        var r = await ClientApp.Instance.Api.Get("api/notifications?unread=true");
        if (!r.Ok) return;
        var items = ApiClient.Arr(r.Data, "items", "notifications");
        _unread = items.Count;
        TooltipText = _unread == 0 ? Loc.T("Notifications") : Loc.F("{0} unread notifications", _unread);
        foreach (var n in items)
        {
            var id = ApiClient.Str(n, "id") ?? "";
            // Ids go into _seen before the baseline check, so the first poll only records what is
            // already unread and raises no toasts. A missing id becomes "", so all id-less
            // notifications share one entry and at most one of them ever toasts.
            if (n is null || !_seen.Add(id) || !_baseline) continue;
            var kind = ApiClient.Str(n, "kind") ?? "";
            if (kind is "party_invite" or "friend_request" or "ready_check" or "raid_report" or "clan_invite" or "market_sale" or "mission_completed")
                UiToast.Show(Text(n), kind is "mission_completed" or "market_sale" ? UiToast.Kind.Success : UiToast.Kind.Info, 6);
        }
        // This is set only after the loop, so the whole first batch counts as the baseline.
        _baseline = true;
        QueueRedraw();
        if (_popup is not null && _popup.Visible) await LoadList();
    }

    public override void _Draw()
    {
        var c = new Vector2(Size.X / 2f, Size.Y / 2f + 1);
        var col = _unread > 0 ? UiTheme.Cyan : IsHovered() ? UiTheme.Text : UiTheme.TextDim;
        // Bell: dome + lip + opening.
        Vector2[] bell = new Vector2[15];
        for (int i = 0; i <= 12; i++)
        {
            // Angles run from π to 2π over 13 points, tracing the upper half-ellipse of the dome.
            // Godot's y axis points down, so negative sine is above the centre.
            float a = Mathf.Pi + Mathf.Pi * i / 12f;
            bell[i] = c + new Vector2(Mathf.Cos(a) * 6.5f, Mathf.Sin(a) * 7f - 1f);
        }
        // The lip corners are wider than the dome (8.5 against 6.5) to flare the rim.
        bell[13] = c + new Vector2(8.5f, 5f);
        bell[14] = c + new Vector2(-8.5f, 5f);
        DrawPolyline([.. bell, bell[0]], col, 1.6f, true);
        DrawCircle(c + new Vector2(0, 7.5f), 1.8f, col);
        DrawLine(c + new Vector2(0, -8), c + new Vector2(0, -10), col, 1.6f, false);
        if (_unread > 0)
        {
            var pos = new Vector2(Size.X - 9f, 8f);
            DrawCircle(pos, 7.5f, UiTheme.Violet);
            // The count caps at "9+". Two-character text is shifted further left to stay centred
            // in the circle.
            var t = _unread > 9 ? "9+" : _unread.ToString(CultureInfo.InvariantCulture);
            DrawString(UiTheme.Mono, pos + new Vector2(t.Length > 1 ? -6.5f : -3.5f, 4f), t, fontSize: 10, modulate: Colors.White);
        }
    }

    private void Toggle()
    {
        if (_popup is not null && _popup.Visible) { Close(); return; }
        var hangar = FindHangar();
        if (hangar is null) return;
        if (_popup is null)
        {
            // Dismiss catcher: click anywhere outside the panel to close it.
            _catcher = new Control { Name = "NotificationCatcher", MouseFilter = Control.MouseFilterEnum.Stop };
            _catcher.SetAnchorsPreset(LayoutPreset.FullRect);
            _catcher.GuiInput += e => { if (e is InputEventMouseButton { Pressed: true }) Close(); };
            // The catcher is added before the panel, so the panel draws above it and gets its own
            // clicks first. The catcher blocks clicks to the UI beneath.
            hangar.AddChild(_catcher);
            _popup = new PanelContainer { Name = "NotificationList" };
            _popup.AddThemeStyleboxOverride("panel", UiTheme.Box(UiTheme.Panel with { A = 0.97f }, UiTheme.Cyan with { A = 0.5f }, 1, 0, 10));
            var v = UiTheme.VBox(6);
            v.CustomMinimumSize = new Vector2(400, 0);
            var top = UiTheme.HBox(6);
            var title = UiTheme.Label("NOTIFICATIONS", 14, UiTheme.Cyan);
            title.AddThemeFontOverride("font", UiTheme.Title);
            title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            top.AddChild(title);
            var all = UiTheme.SmallButton("MARK ALL READ", () => _ = ReadAll(), "Mark every notification as read");
            all.Name = "MarkAllRead";
            top.AddChild(all);
            v.AddChild(top);
            _scroll = new ScrollContainer { CustomMinimumSize = new Vector2(0, 120), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
            _list = UiTheme.VBox(3);
            _list.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            _scroll.AddChild(_list);
            v.AddChild(_scroll);
            _popup.AddChild(v);
            hangar.AddChild(_popup);
        }
        // Position under the bell; right-aligned near the header's right side.
        Vector2 p = hangar.GetGlobalTransform().AffineInverse() * (GetGlobalTransform() * Size);
        // Subtracting the 400 px panel width right-aligns the panel with the bell; the left edge
        // never goes past 8 px.
        _popup.Position = new Vector2(Mathf.Max(8, p.X - 400), p.Y + 4);
        // The catcher is always created together with the panel, so it is set here.
        _catcher!.Visible = true;
        _popup.Visible = true;
        _ = LoadList();
    }

    private void Close()
    {
        if (_popup is not null) _popup.Visible = false;
        if (_catcher is not null) _catcher.Visible = false;
    }

    private async Task LoadList()
    {
        var r = await ClientApp.Instance.Api.Get("api/notifications");
        if (!r.Ok) return;
        _items = ApiClient.Arr(r.Data, "items", "notifications");
        // Detaching before QueueFree removes old rows from the layout this frame instead of at the
        // end of the frame.
        foreach (var c in _list.GetChildren()) { _list.RemoveChild(c); c.QueueFree(); }
        var shown = _items.Where(n => n is not null).Select(n => n!)
            .OrderByDescending(n => ApiClient.Str(n, "createdAt")).Take(20).ToList();
        // Sizes the scroll area to about 52 px per row, clamped to 60–400: 3 rows give 156, 10
        // rows give 520 and are clamped to 400.
        if (_scroll is not null) _scroll.CustomMinimumSize = new Vector2(0, Mathf.Clamp(shown.Count * 52, 60, 400));
        if (shown.Count == 0) _list.AddChild(UiTheme.Data(Loc.T("Nothing new."), 11, UiTheme.TextDim));
        foreach (var n in shown)
        {
            bool unread = ApiClient.Str(n, "readAt") is null;
            var kind = ApiClient.Str(n, "kind") ?? "";
            var row = new Button
            {
                Name = "Note_" + kind,
                Text = (unread ? "● " : "   ") + Glyph(kind) + "  " + Text(n) + "\n      " + Age(n),
                Flat = false, FocusMode = FocusModeEnum.None, Alignment = HorizontalAlignment.Left,
                ClipText = true, CustomMinimumSize = new Vector2(0, 40),
            };
            // Row text is already localized through Loc and holds player names, so engine
            // auto-translation must not touch it.
            row.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            row.AddThemeFontSizeOverride("font_size", 12);
            row.AddThemeStyleboxOverride("normal", UiTheme.Box(unread ? UiTheme.Cyan with { A = 0.08f } : new Color(0, 0, 0, 0), UiTheme.Border with { A = 0.15f }, 1, 0, 6));
            row.AddThemeStyleboxOverride("hover", UiTheme.Box(UiTheme.PanelHi, UiTheme.Cyan with { A = 0.6f }, 1, 0, 6));
            row.AddThemeColorOverride("font_color", unread ? UiTheme.Text : UiTheme.TextDim);
            row.TooltipText = Loc.T("Open");
            row.Pressed += () => _ = Open(n);
            _list.AddChild(row);
        }
    }

    private static string Glyph(string kind) => kind switch
    {
        "raid_report" or "raid_failed" or "raid_assigned" => "◈",
        "market_sale" => "₡",
        "friend_request" or "friend_accepted" => "♟",
        "ready_check" or "party_invite" => "✦",
        "mission_completed" => "✔",
        _ => "●",
    };
    private static string Age(JsonNode n)
    {
        if (OpsModel.Time(n, "createdAt") is not { } at) return "";
        var d = DateTimeOffset.UtcNow - at;
        // Values are truncated: 59 s shows "just now" and 90 min shows "1 h ago".
        return d.TotalMinutes < 1 ? Loc.T("just now") : d.TotalHours < 1 ? Loc.F("{0} min ago", (int)d.TotalMinutes) : d.TotalDays < 1 ? Loc.F("{0} h ago", (int)d.TotalHours) : Loc.F("{0} d ago", (int)d.TotalDays);
    }
    public static string Text(JsonNode n)
    {
        var p = ApiClient.Obj(n, "payload");
        string name = ApiClient.Str(p, "name", "fromName") ?? "?";
        return ApiClient.Str(n, "kind") switch
        {
            "raid_report" => Loc.F("Raid report ready: {0}", Loc.T(ApiClient.Str(ApiClient.Obj(p, "report"), "outcome") ?? "see results")),
            "raid_failed" => Loc.T("Raid failed for technical reasons: ships returned"),
            "raid_assigned" => Loc.T("Raid assigned: open Party & Deploy to join"),
            "market_sale" => Loc.F("Sold {0}× {1} for {2}", ApiClient.Num(p, "quantity", 0), HangarData.ItemName(ApiClient.Str(p, "itemId") ?? "?"), OpsModel.Credits(ApiClient.Num(p, "credits", 0))),
            "friend_request" => Loc.F("{0} wants to be friends", name),
            "friend_accepted" => Loc.F("{0} accepted your friend request", name),
            "party_invite" => Loc.F("{0} invites you to a squad", name),
            "ready_check" => Loc.T("Ready check: your leader asks you to ready up"),
            "mission_completed" => Loc.F("Mission complete: {0} (claim in OPS)", ApiClient.Str(p, "title") ?? "?"),
            "clan_invite" => Loc.F("Clan invite: {0}", ApiClient.Str(p, "name") ?? "?"),
            "clan_kicked" => Loc.F("You were removed from {0}", ApiClient.Str(p, "name") ?? "?"),
            "clan_role" => Loc.F("New clan role: {0}", Loc.T(ApiClient.Str(p, "role") ?? "?")),
            _ => (ApiClient.Str(n, "kind") ?? "").Replace('_', ' '),
        };
    }
    private async Task Open(JsonNode n)
    {
        var id = ApiClient.Str(n, "id");
        // Marks read only if the entry has an id and no readAt, and waits for the post before
        // navigating.
        if (id is not null && ApiClient.Str(n, "readAt") is null) await ClientApp.Instance.Api.Post($"api/notifications/{id}/read");
        Close();
        // Forces a poll on the next frame so the badge drops without waiting up to 15 s.
        _pollT = 999;
        var hangar = FindHangar();
        if (hangar is null) return;
        switch (ApiClient.Str(n, "kind"))
        {
            case "market_sale": hangar.ShowTab<MarketTab>(); break;
            case "mission_completed": hangar.ShowTab<OpsTab>(); break;
            case "ready_check" or "friend_request" or "friend_accepted" or "party_invite" or "raid_assigned": hangar.ShowTab<PartyTab>(); hangar.Tab<PartyTab>().ShowSocial(); break;
            case "clan_invite" or "clan_kicked" or "clan_role": hangar.ShowTab<OpsTab>(); break;
            case "raid_report" or "raid_failed":
                var rep = ApiClient.Obj(ApiClient.Obj(n, "payload"), "report");
                UiDialog.Alert(hangar, Loc.T("Raid report"), Text(n), UiDialog.Kind.Info, detail: rep is null ? null : ReportLines(rep));
                break;
        }
    }
    private static string ReportLines(JsonNode rep)
    {
        // Generic key lines of the sim report.
        var lines = new List<string>();
        if (rep is JsonObject o)
            foreach (var (k, v) in o.Take(10))
                if (v is JsonValue) lines.Add($"{k}: {v}");
                else if (v is JsonArray arr) lines.Add($"{k}: {arr.Count}");
        return string.Join("\n", lines);
    }
    private async Task ReadAll()
    {
        await ClientApp.Instance.Api.Post("api/notifications/read-all");
        // Forces a poll on the next frame so the badge clears right after mark-all.
        _pollT = 999;
        await LoadList();
    }
    private HangarScreen? FindHangar()
    {
        Node? n = GetParent();
        while (n is not null && n is not HangarScreen) n = n.GetParent();
        return n as HangarScreen;
    }
}
