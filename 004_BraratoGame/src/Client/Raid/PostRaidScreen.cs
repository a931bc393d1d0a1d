/*
 * Shows the end-of-raid report and the ways out of it. _Ready colours the card green only for an
 * extraction and red otherwise, lists carried cargo with its summed value, and adds a lost-cargo
 * warning after a kill or disconnect. An empty rich-text label is added up front and filled later
 * by LoadServerReport, which fetches the server's report and turns it into one line through
 * ServerSummary. Actions builds the Redeploy/Hangar/Rejoin row and is also used by the death
 * overlay; Rejoin asks the server for the current raid and reconnects when it returns both a join
 * token and a host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using FLib.Godot;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Hangar;
using Brarato.Game.Client.Space;
using Brarato.Game.Client.UI;
using Godot;
using Brarato.Game.Common.Net;

namespace Brarato.Game.Client.Raid;

/// <summary>Post-raid screen: kept/lost cargo, redeploy-to-party / hangar / rejoin-when-disconnected.
/// The server's own outcome report (GET /api/raids/{id}/report) appends when signed in.</summary>
public partial class PostRaidScreen : Control
{
    /// <summary>
    /// Must be set before _Ready runs, since layout depends on its reason, text and cargo.
    /// </summary>
    public RaidReport Report = null!;
    /// <summary>
    /// Kept as a field so the async load can fill it after the await.
    /// </summary>
    RichTextLabel? _server;

    public override void _Ready()
    {
        Input.MouseMode = Input.MouseModeEnum.Visible;
        var bg = new ColorRect { Color = UiTheme.Bg };
        bg.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(bg);
        AddChild(new Backdrop2D());
        var margin = new MarginContainer { Name = "ReportMargin" }.FullRect();
        foreach (var s in new[] { "left", "right", "top", "bottom" }) margin.AddThemeConstantOverride($"margin_{s}", 20);
        AddChild(margin);
        var box = new CenterContainer();
        margin.AddChild(box);
        var body = UiTheme.VBox(8);
        body.Name = "ReportBody";
        // Width is 620 or the available width minus 80, whichever is smaller: 600 available gives
        // 520.
        body.CustomMinimumSize = new Vector2(Mathf.Min(620, UiTheme.AvailSize(this).X - 80), 0);
        bool won = Report.Reason == EndReason.Extracted;
        var tone = won ? UiTheme.Green : UiTheme.Red;
        var card = UiTheme.PanelBox(body, tone);
        card.Name = "ReportCard";
        box.AddChild(card);
        body.AddChild(UiTheme.Label(won ? Report.Title : "✕ " + Report.Title, 30, tone).Title());
        var text = UiTheme.Label(Report.Text, 15);
        text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        body.AddChild(text);
        body.AddChild(UiTheme.Data(RaidText.T("report.time", (int)Report.Seconds / 60, (int)Report.Seconds % 60, Report.Kills), 13, UiTheme.TextDim));
        if (Report.Cargo.Count > 0)
        {
            body.AddChild(UiTheme.SectionHeader(RaidText.T("report.cargo").TrimEnd(':'), ""));
            var scroll = new ScrollContainer { Name = "CargoScroll", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
            // Each cargo row takes 19 pixels, capped by the available height minus 420 but never
            // below 72: ten items want 190, and with 500 available the cap is 80, so the list
            // scrolls.
            scroll.CustomMinimumSize = new Vector2(0, Mathf.Min(Report.Cargo.Count * 19, Mathf.Max(72, UiTheme.AvailSize(this).Y - 420)));
            var rows = UiTheme.VBox(2);
            rows.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            scroll.AddChild(rows);
            body.AddChild(scroll);
            // A long total guards against overflow when item values are multiplied by large
            // amounts.
            long value = 0;
            foreach (var (id, amount) in Report.Cargo)
            {
                rows.AddChild(UiTheme.Label($"  {HangarData.ItemName(id)} ×{amount}", 14, HangarData.RarityColor(HangarData.ItemRarity(id))));
                value += HangarData.ItemValue(id) * amount;
            }
            body.AddChild(UiTheme.Data(RaidText.T("report.value", value), 14, UiTheme.Amber));
        }
        if (Report.Reason is EndReason.Killed or EndReason.Disconnected)
            body.AddChild(UiTheme.Label(RaidText.T("report.lost"), 14, UiTheme.Amber));
        _server = new RichTextLabel { BbcodeEnabled = true, FitContent = true, Name = "ServerReport" };
        _server.AddThemeFontSizeOverride("normal_font_size", 13);
        body.AddChild(_server);
        // A rejoin action is passed only for a disconnect; the returned task is discarded
        // deliberately.
        body.AddChild(Actions(Report.Reason == EndReason.Disconnected ? () => _ = Rejoin() : null));
        AddChild(Widgets.GrungeOverlay(UiLook.Grunge with { GrungeStrength = 0.35f }));
        // The server report is requested only when there is a raid id and the API session is
        // signed in.
        if (Report.RaidId != null && ClientApp.Instance.Api.LoggedIn) _ = LoadServerReport();
    }

    async Task LoadServerReport()
    {
        if (_server == null) return;
        var res = await ClientApp.Instance.Api.Get($"api/raids/{Report.RaidId}/report");
        // The screen may have been freed while the request was pending, so the label is checked
        // before use.
        if (!IsInstanceValid(_server)) return;
        // A failed request hides the label rather than leaving it blank.
        if (!res.Ok) { _server.Visible = false; return; }
        var pid = ClientApp.Instance.Api.PlayerId;
        _server.Text = ServerSummary(res.Data!, pid);
    }

    /// <summary>The same summary from a report node, which must hold a JSON object.</summary>
    public static string ServerSummary(JsonNode rep, string? playerId) => ServerSummary(rep.AsObject(), playerId);

    /// <summary>
    /// Joins the outcome and each nonzero count with " · " and ends with a period: outcome
    /// "extracted" with two returned ships reads "extracted · 2 ships back in the hangar."
    /// </summary>
    public static string ServerSummary(JsonObject rep, string? playerId)
    {
        var mine = playerId != null ? ApiClient.Obj(ApiClient.Obj(rep, "players"), playerId) : null;
        // With no player id, or no entry for this player under "players", only a generic line is
        // returned.
        if (mine == null) return "raid result recorded.";
        var parts = new List<string> { ApiClient.Str(mine, "outcome") ?? "?" };
        int ret = ApiClient.Arr(mine, "shipsReturned").Count, lost = ApiClient.Arr(mine, "shipsLost").Count;
        // The plural "s" is added only when the count exceeds one.
        if (ret > 0) parts.Add($"{ret} ship{(ret > 1 ? "s" : "")} back in the hangar");
        if (lost > 0) parts.Add($"{lost} ship{(lost > 1 ? "s" : "")} lost");
        int gained = ItemCount(ApiClient.Obj(mine, "itemsGained")), lostItems = ItemCount(ApiClient.Obj(mine, "itemsLost"));
        if (gained > 0) parts.Add($"{gained} items to the stash");
        if (lostItems > 0) parts.Add($"{lostItems} items lost");
        double wp = ApiClient.Num(mine, "warPoints"), cr = ApiClient.Num(mine, "objectiveCredits");
        // The "0" format rounds to a whole number, so 12.6 shows as +13.
        if (wp > 0) parts.Add($"+{wp:0} war points");
        if (cr > 0) parts.Add($"+{cr:0} cr objective reward");
        return string.Join(" · ", parts) + ".";
    }
    /// <summary>
    /// Sums the object's values that parse as integers from their JSON text: {"a":3,"b":2} gives 5;
    /// anything else, including a missing or non-object node, counts as zero.
    /// </summary>
    internal static int ItemCount(JsonNode? n) => n is JsonObject o ? o.Sum(kv => int.TryParse(kv.Value?.ToJsonString(), out var v) ? v : 0) : 0;

    /// <summary>Redeploy = back to Party (one-button ready → next raid); Hangar; Rejoin when disconnected.</summary>
    public static HBoxContainer Actions(Action? rejoin)
    {
        var row = UiTheme.HBox(8);
        row.Name = "ReportActions";
        // Opens the hangar on its "party" section so the player can queue for the next raid.
        var redeploy = UiTheme.ActionButton("REDEPLOY  ▸", UiTheme.Accent, () => ClientApp.Instance.ShowHangar("party"), "Back to Party · Deploy: pick a ship and queue again");
        redeploy.Name = "Redeploy";
        redeploy.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        redeploy.CustomMinimumSize = new Vector2(0, 44);
        row.AddChild(redeploy);
        var back = UiTheme.ActionButton(RaidText.T("report.hangar"), UiTheme.Steel, () => ClientApp.Instance.ShowHangar(), "Ships, inventory, market");
        back.Name = "Hangar";
        back.CustomMinimumSize = new Vector2(0, 44);
        row.AddChild(back);
        // The Rejoin button appears only when a callback is supplied.
        if (rejoin != null)
        {
            var rejoinBtn = UiTheme.ActionButton(RaidText.T("report.rejoin"), UiTheme.Amber, rejoin);
            rejoinBtn.Name = "Rejoin";
            rejoinBtn.CustomMinimumSize = new Vector2(0, 44);
            row.AddChild(rejoinBtn);
        }
        return row;
    }

    async Task Rejoin()
    {
        var cur = await ClientApp.Instance.Api.Get("api/raids/current");
        // Reconnects only when the response carries both a join token and a host; the port falls
        // back to 7777. A successful reply missing either shows a toast, and a failed request
        // shows nothing here.
        if (cur.Ok && ApiClient.Str(cur.Data, "joinToken") is { } token && ApiClient.Str(cur.Data, "serverHost") is { } host)
            ClientApp.Instance.ShowRaid(host, (int)ApiClient.Num(cur.Data, "serverPort", 7777), token, ApiClient.Str(cur.Data, "raidId"));
        else if (cur.Ok) ClientApp.Instance.Toast("No running raid to rejoin.", UiTheme.Amber);
    }
}
