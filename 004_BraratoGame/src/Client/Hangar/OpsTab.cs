/*
 * Renders the hangar OPS tab: daily mission offers and active missions on the left, and faction
 * standing cards with quartermaster unlock info plus a clan panel in a right-hand overlay. _Ready
 * builds the mission panel and then BuildFactions, which builds the overlay and hands it to
 * BuildClanTabs. OnShown and a 15-second poll in _Process call Load, which fetches offers and
 * missions and re-renders through Fill and FillFactions. Fill skips work unless a signature of
 * offers, missions and filter has changed, so resetting _sig to "-" forces a rebuild. Mission
 * actions post to the API and then call Load again, and clan actions go through ClanCall, which
 * reloads the clan. The static ClanTags map is shared across the client and is rebuilt on every
 * clan load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using GameData = Brarato.Game.Common.GameData;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>
/// OPS — what the command server is doing with us: daily missions and faction standing.
/// </summary>
public partial class OpsTab : HangarTab
{
    /// <summary>
    /// Offers from the last successful offers request; a failed request keeps the previous list.
    /// </summary>
    private JsonArray _offers = new();
    private JsonArray _missions = new();
    /// <summary>
    /// Faction id used to filter offers; an empty string means all factions.
    /// </summary>
    private string _filter = "";
    /// <summary>
    /// Signature of the data Fill last rendered. A real signature starts with the offers JSON, so
    /// at least "[", and can never equal "-". Assigning "-" therefore always forces the next Fill
    /// to rebuild.
    /// </summary>
    private string _sig = "-";
    private JsonArray _traders = new();
    private JsonArray _clanInvites = new();
    private JsonArray _friendPresence = new();
    /// <summary>
    /// Player id to clan tag, for members of the player's own clan only; cleared and refilled by
    /// LoadClan.
    /// </summary>
    public static readonly Dictionary<string, string> ClanTags = [];
    private VBoxContainer _clanBox = null!, _factionBox = null!;
    private Button _tabFactions = null!, _tabClan = null!;
    /// <summary>
    /// Null when the player has no clan or the request did not return a JSON object.
    /// </summary>
    private JsonNode? _clan;
    private bool _clanView;

    // overlay controls
    private VBoxContainer _activeList = null!, _offerList = null!;
    private Label _caps = null!, _refresh = null!, _activeTag = null!;
    private HBoxContainer _filters = null!;
    private VBoxContainer? _factionList;
    /// <summary>
    /// Seconds accumulated in _Process since the last poll and since the last forced re-render.
    /// </summary>
    private double _pollT, _clockT;
    /// <summary>
    /// When the server says the offer list rotates; drives the countdown label.
    /// </summary>
    private DateTimeOffset? _refreshesAt;

    /// <summary>Embeds a Clan tab into the OPS panel (called from BuildFactions).</summary>
    private void BuildClanTabs(VBoxContainer v, VBoxContainer factions)
    {
        // The tab row is built on the outer list v, while the factions holder is only toggled.
        _factionBox = factions;
        var tabs = UiTheme.HBox(2);
        _tabFactions = UiTheme.NavButton("FACTIONS", () => ShowClan(false), "Standing, tiers, quartermaster unlocks");
        _tabClan = UiTheme.NavButton("CLAN", () => ShowClan(true), "Your clan: members, roles, invites");
        _tabFactions.Name = "TabFactions";
        _tabClan.Name = "TabClan";
        foreach (var b in new[] { _tabFactions, _tabClan })
        {
            b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            b.CustomMinimumSize = new Vector2(0, 30);
            tabs.AddChild(b);
        }
        v.AddChild(tabs);
        // Moves the tab row to index 0 so it sits above the factions holder that BuildFactions
        // already added.
        v.MoveChild(tabs, 0);
        _clanBox = UiTheme.VBox(6);
        _clanBox.Name = "Clan";
        v.AddChild(_clanBox);
        // Starts on the factions view with both tab buttons in sync; this path makes no network
        // call.
        ShowClan(false);
    }

    /// <summary>
    /// Swaps between the factions and clan views, and fetches clan data only when the clan view
    /// opens.
    /// </summary>
    public void ShowClan(bool clan)
    {
        _clanView = clan;
        // The no-signal setter updates the pressed look without emitting the buttons' pressed
        // signal.
        _tabFactions.SetPressedNoSignal(!clan);
        _tabClan.SetPressedNoSignal(clan);
        _factionBox.Visible = !clan;
        _clanBox.Visible = clan;
        if (clan)
            _ = LoadClan();
    }

    /// <summary>Loads the player's clan, pending invites and friend presence, and refreshes the chat tags.</summary>
    public async Task LoadClan()
    {
        // Only an OK 200 response carrying a JSON object counts as membership; any other result
        // leaves _clan null.
        var mine = await App.Api.Get("api/clans/mine");
        _clan = mine.Ok && mine.Status == 200 && mine.Data is JsonObject ? mine.Data : null;
        var inv = await App.Api.Get("api/clans/invites");
        // Failures or non-array data become empty arrays, so the invite and presence loops simply
        // see nothing.
        _clanInvites = inv.Ok ? inv.Data as JsonArray ?? [] : [];
        var pres = await App.Api.Get("api/friends/presence");
        _friendPresence = pres.Ok ? pres.Data as JsonArray ?? [] : [];
        // Clearing first means that leaving a clan drops every old tag. Each listed member then
        // gets the clan's tag, or "" when the clan has no tag.
        ClanTags.Clear();
        foreach (var m in ApiClient.Arr(_clan, "members"))
        {
            var pid = ApiClient.Str(m, "playerId");
            if (pid != null)
                ClanTags[pid] = ApiClient.Str(_clan, "tag") ?? "";
        }
        FillClan();
    }

    /// <summary>
    /// Maps a role name to a level: Leader 2, Officer 1, any other value including null 0.
    /// </summary>
    private static int Rank(string? role) => role switch { "Leader" => 2, "Officer" => 1, _ => 0 };

    /// <summary>
    /// Builds the not-in-a-clan view into _clanBox: a note, one row per pending invite, and a form
    /// to found a clan. It does not clear _clanBox itself.
    /// </summary>
    private void FillNoClan()
    {
        var note = UiTheme.Data(Loc.T("You are not in a clan."), 12, UiTheme.TextDim);
        note.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        _clanBox.AddChild(note);

        // Pending invites.
        foreach (var iv in _clanInvites)
        {
            // A missing clanId falls back to an empty string.
            var cid = ApiClient.Str(iv, "clanId") ?? "";
            var row = UiTheme.HBox(5);
            row.Name = "ClanInvite_" + ApiClient.Str(iv, "tag");
            var l = UiTheme.Label($"[{ApiClient.Str(iv, "tag")}] {ApiClient.Str(iv, "name")}", 13, UiTheme.Violet);
            l.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            l.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(l);
            // Each lambda captures that invite's cid and iv. Accept shows a success toast on OK;
            // decline passes no message, so it only reloads.
            row.AddChild(Small("ACCEPT", () => ClanCall($"api/clans/invites/{cid}/accept", null, Loc.F("Joined {0}", ApiClient.Str(iv, "name") ?? "?")), "Join this clan"));
            row.AddChild(Small("✕", () => ClanCall($"api/clans/invites/{cid}/decline", null), "Decline"));
            _clanBox.AddChild(row);
        }

        _clanBox.AddChild(UiTheme.SectionHeader("Found a clan"));
        // MaxLength caps input on the client side: name 32 characters, tag 5, description 200.
        var name = new LineEdit { PlaceholderText = "Clan name", Name = "ClanName", MaxLength = 32 };
        var tag = new LineEdit { PlaceholderText = "TAG", Name = "ClanTag", MaxLength = 5,
            CustomMinimumSize = new Vector2(70, 0) };
        var desc = new LineEdit { PlaceholderText = "Description (optional)", Name = "ClanDesc", MaxLength = 200 };
        var r1 = UiTheme.HBox(4);
        name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        r1.AddChild(name);
        r1.AddChild(tag);
        _clanBox.AddChild(r1);
        _clanBox.AddChild(desc);
        // The fields are read when the button is pressed, not when it is built. The tag is trimmed
        // and upper-cased in both the body and the toast, e.g. " abc " becomes "ABC".
        var go = UiTheme.ActionButton("CREATE CLAN", UiTheme.Violet, () => ClanCall("api/clans", new JsonObject
        {
            ["name"] = name.Text.Trim(), ["tag"] = tag.Text.Trim().ToUpperInvariant(), ["description"] = desc.Text.Trim()
        }, Loc.F("Clan [{0}] founded", tag.Text.Trim().ToUpperInvariant())));
        go.Name = "CreateClan";
        go.CustomMinimumSize = new Vector2(0, 36);
        _clanBox.AddChild(go);
    }

    /// <summary>
    /// Buttons with text of at most two characters, such as "✕", get a 24-pixel minimum width;
    /// longer labels size to their text. Height is always 24.
    /// </summary>
    private static Button Small(string text, Action a, string tip)
    {
        var b = UiTheme.SmallButton(text, a, tip);
        b.CustomMinimumSize = new Vector2(text.Length <= 2 ? 24 : 0, 24);
        b.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        return b;
    }

    /// <summary>
    /// Posts the target player and the new role; a null playerId is sent as a JSON null.
    /// </summary>
    private async Task SetRole(string clanId, string? playerId, string role) => await ClanCall($"api/clans/{clanId}/role", new JsonObject
    {
        ["playerId"] = playerId, ["role"] = role
    }, Loc.T("Role updated"));

    /// <summary>
    /// Sends DELETE without a body when delete is set, otherwise POST with body. The toast appears
    /// only on OK with a message. LoadClan runs whatever the outcome, so the view always reflects
    /// the server.
    /// </summary>
    private async Task ClanCall(string path, JsonNode? body, string? ok = null, bool delete = false)
    {
        var r = delete ? await App.Api.Delete(path) : await App.Api.Post(path, body);
        if (r.Ok && ok != null)
            UiToast.Show(ok, UiToast.Kind.Success, 4);
        await LoadClan();
    }

    public override void _Ready()
    {
        var panel = HangarScreen.SideLayout(this, 520f).Item2;
        if (panel.GetParent() is FramePanel fp)
            fp.Tag = "";    // the inner header already carries a refresh label; only one per panel
        var header = UiTheme.HBox(8);
        var title = UiTheme.Header("Operations");
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        header.AddChild(title);
        _refresh = UiTheme.Data("", 11, UiTheme.TextDim);
        _refresh.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        header.AddChild(_refresh);
        panel.AddChild(header);

        _caps = UiTheme.Data("", 11, UiTheme.Violet);
        _caps.Name = "MissionCaps";
        _caps.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        // The limits 5, 8 and 6 are repeated as literals in Fill's caps text and cap flags, and
        // all copies must be changed together.
        _caps.TooltipText = Loc.F("Server limits: {0} active missions, {1} accepts and {2} reward claims per UTC day.",
            5, 8, 6);
        // Pass lets the label show its tooltip while still handing mouse events on to its parent.
        _caps.MouseFilter = Control.MouseFilterEnum.Pass;
        panel.AddChild(_caps);

        var acHead = UiTheme.SectionHeader("Active missions");
        _activeTag = UiTheme.Data("", 10, UiTheme.TextDim);
        acHead.AddChild(_activeTag);
        _activeTag.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        panel.AddChild(acHead);
        _activeList = UiTheme.VBox(4);
        _activeList.Name = "ActiveMissions";
        panel.AddChild(_activeList);

        panel.AddChild(UiTheme.SectionHeader("Offers", "per faction · daily"));
        _filters = UiTheme.HBox(2);
        _filters.Name = "FactionFilter";
        panel.AddChild(_filters);
        // One button for "ALL" (empty id) first, then one per faction id in sorted order.
        foreach (var f in new[] { "" }.Concat(GameData.Content.Factions.Keys.OrderBy(k => k)))
        {
            var id = f;
            // Clicking sets the filter and resets _sig so Fill rebuilds. The button name set below
            // ("Filter_all" or "Filter_<id>") is what Fill matches to mark the active filter.
            var b = UiTheme.NavButton(id.Length == 0 ? "ALL" : OpsModel.FactionName(id).ToUpperInvariant(),
                () => { _filter = id; _sig = "-"; Fill(); }, id.Length == 0 ? "All factions" : OpsModel.Faction(id)?.Description);
            b.Name = "Filter_" + (id.Length == 0 ? "all" : id);
            b.CustomMinimumSize = new Vector2(0, 28);
            b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            b.AddThemeFontSizeOverride("font_size", 11);
            _filters.AddChild(b);
        }

        // Offers scroll vertically only, with at least 330 pixels of height.
        var offerScroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(0, 330), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        _offerList = UiTheme.VBox(4);
        _offerList.Name = "Offers";
        _offerList.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        offerScroll.AddChild(_offerList);
        panel.AddChild(offerScroll);

        // The right-hand FACTIONS overlay: reputation per faction, the quartermaster
        // unlock ladder and hostility.
        BuildFactions();
    }

    /// <summary>
    /// Both requests run without being awaited, so either may finish first; each one re-renders the
    /// parts it feeds.
    /// </summary>
    public override void OnShown()
    {
        _ = Load();
        _ = LoadQuartermasters();
    }

    /// <summary>
    /// Shared hangar data such as reputation can change the cards even when the offers and missions
    /// JSON did not, so the signature is reset. Rendering happens only while visible; otherwise the
    /// next Load or timer tick catches up.
    /// </summary>
    public override void OnDataChanged()
    {
        _sig = "-";
        if (IsVisibleInTree())
        {
            Fill();
            FillFactions();
        }
    }

    /// <summary>
    /// Timers advance only while the tab is visible. At about 0.016 s per frame, a poll fires after
    /// roughly 938 frames. Each timer resets to 0 and drops any overshoot.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!IsVisibleInTree())
            return;
        _pollT += delta;
        _clockT += delta;
        if (_pollT > 15)
        {
            _pollT = 0;
            _ = Load();
        }
        if (_clockT > 30)
        {
            _clockT = 0;
            _sig = "-";       // re-filter accepted/claimable buttons as missions cross their reset
            Fill();
        }
    }

    /// <summary>
    /// Fetches offers, then missions, in sequence. A failed request keeps the earlier data, and
    /// both re-render calls run regardless.
    /// </summary>
    private async Task Load()
    {
        var o = await App.Api.Get("api/missions/offers");
        if (o.Ok)
        {
            _offers = ApiClient.Arr(o.Data, "offers");
            _refreshesAt = OpsModel.Time(o.Data, "refreshesAt");
        }
        var l = await App.Api.Get("api/missions");
        if (l.Ok)
            _missions = l.Data as JsonArray ?? [];
        Fill();
        FillFactions();
    }

    /// <summary>
    /// Missions that still show on the board: status Active or Completed, with null entries
    /// skipped.
    /// </summary>
    private IEnumerable<JsonNode> Active =>
        _missions.Where(x => x != null && ApiClient.Str(x, "status") is "Active" or "Completed").Select(x => x!);

    private void Fill()
    {
        // With nothing loaded and no filter, the signature is "[]" + "[]" + "" = "[][]". The null
        // check covers calls made before _Ready has built the list.
        var sig = _offers.ToJsonString() + _missions.ToJsonString() + _filter;
        if (sig == _sig || _offerList == null)
            return;
        _sig = sig;

        // Only Active missions use a slot; Completed ones do not. Accepts and claims are counted
        // by createdAt or claimedAt falling on the current UTC day. Each count is compared with
        // its limit (5, 8, 6) to build the cap-reached flags passed to MissionCard.
        var active = _missions.Count(x => ApiClient.Str(x, "status") == "Active");
        var accepted = _missions.Count(x => OpsModel.TodayUtc(OpsModel.Time(x, "createdAt")));
        var claimed = _missions.Count(x => OpsModel.TodayUtc(OpsModel.Time(x, "claimedAt")));
        _caps.Text = Loc.F("ACTIVE {0}/{1} · ACCEPTED TODAY {2}/{3} · CLAIMS TODAY {4}/{5}",
            active, 5, accepted, 8, claimed, 6);
        // The countdown is blank when the offers response carried no refreshesAt.
        _refresh.Text = _refreshesAt is { } t ? Loc.F("new offers in {0}", OpsModel.Countdown(t)) : "";

        // Marks only the button named for the current filter as pressed, without firing its
        // action.
        foreach (var b in _filters.GetChildren().OfType<Button>())
            b.SetPressedNoSignal(b.Name == "Filter_" + (_filter.Length == 0 ? "all" : _filter));

        // Active missions first (they cost a slot each), completed ones on top.
        Clear(_activeList);
        // Completed missions sort with key 0 before Active ones with key 1. OrderBy is stable, so
        // server order holds within each group.
        var mine = Active.OrderBy(x => ApiClient.Str(x, "status") == "Completed" ? 0 : 1).ToList();
        _activeTag.Text = mine.Count == 0 ? "" : Loc.F("{0} running", mine.Count);
        if (mine.Count == 0)
            _activeList.AddChild(Note(Loc.T("No active missions. Accept an offer below; progress comes from your raids.")));
        foreach (var m in mine)
            _activeList.AddChild(MissionCard(m, true, active >= 5,
                accepted >= 8, claimed >= 6));

        Clear(_offerList);
        // Keeps non-null offers whose factionId matches the filter, or all of them when the filter
        // is empty.
        var offers = _offers.Where(x => x != null && (_filter.Length == 0 || ApiClient.Str(x, "factionId") == _filter))
            .Select(x => x!).ToList();
        if (offers.Count == 0)
            _offerList.AddChild(Note(Loc.T("No offers right now.")));
        // Offers not yet accepted come first (false sorts before true), then by faction id, then
        // by the highest credit reward.
        foreach (var m in offers.OrderBy(x => ApiClient.Str(x, "accepted") == "true")
                     .ThenBy(x => ApiClient.Str(x, "factionId"))
                     .ThenByDescending(x => ApiClient.Num(x, "rewardCredits")))
            _offerList.AddChild(MissionCard(m, false, active >= 5,
                accepted >= 8, claimed >= 6));
    }

    private static Label Note(string text)
    {
        var l = UiTheme.Data(text, 11, UiTheme.TextDim);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        l.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        return l;
    }

    /// <summary>
    /// RemoveChild detaches at once so the rebuilt list never mixes with old rows; QueueFree
    /// deletes them at the end of the frame.
    /// </summary>
    private static void Clear(Node n)
    {
        foreach (var c in n.GetChildren())
        {
            n.RemoveChild(c);
            c.QueueFree();
        }
    }

    /// <summary>
    /// Shows a toast only on success, but always reloads so the offer and active lists match the
    /// server.
    /// </summary>
    private async Task Accept(string offerId, string title)
    {
        if ((await App.Api.Post("api/missions/accept", new JsonObject { ["offerId"] = offerId })).Ok)
            UiToast.Show(Loc.F("Mission accepted: {0}", title), UiToast.Kind.Success, 4);
        await Load();
    }

    /// <summary>
    /// Credits and new standing come from the claim response, while the gain shown is the mission's
    /// rewardReputation. Shared data is refreshed before Load so the faction cards read the new
    /// standing.
    /// </summary>
    private async Task Claim(string id, JsonNode? m)
    {
        var r = await App.Api.Post($"api/missions/{id}/claim", null);
        if (r.Ok)
        {
            var rep = ApiClient.Obj(r.Data, "reputation");
            UiToast.Show(Loc.F("Mission reward: {0} · +{1} reputation {2} (now {3})",
                    OpsModel.Credits(ApiClient.Num(r.Data, "credits")), ApiClient.Num(m, "rewardReputation"),
                    OpsModel.FactionName(ApiClient.Str(rep, "factionId")), ApiClient.Num(rep, "value")),
                UiToast.Kind.Success, 6);
            await Data.Refresh();   // credits + standing changed
        }
        await Load();
    }

    /// <summary>
    /// Same flow as Accept: a toast on success, then Load in every case.
    /// </summary>
    private async Task Abandon(string id)
    {
        if ((await App.Api.Post($"api/missions/{id}/abandon", null)).Ok)
            UiToast.Show(Loc.T("Mission abandoned"), UiToast.Kind.Info, 4);
        await Load();
    }

    /// <summary>Switches to PARTY with this raid preselected for the mission.</summary>
    private void DeployFor(string? raidId, JsonNode? m)
    {
        if (raidId == null)
            return;
        Screen.ShowTab<PartyTab>();
        Screen.Tab<PartyTab>().PreselectRaid(raidId, MissionTitle(m), ApiClient.Str(m, "objective") == "kill_faction");
    }

    /// <summary>Readable mission title built from its title key and parameters.</summary>
    public static string MissionTitle(JsonNode? m)
    {
        var p = ApiClient.Obj(m, "params");
        var n = ApiClient.Str(p, "count") ?? ApiClient.Str(m, "target") ?? "?";
        return ApiClient.Str(m, "titleKey") switch
        {
            "mission.kill_faction" => Loc.F("Destroy {0} {1} ships",
                n, OpsModel.FactionName(ApiClient.Str(p, "faction") ?? ApiClient.Str(m, "targetId"))),
            "mission.extract_raid" => Loc.F("Extract from {0}",
                Loc.T(OpsModel.RaidName(ApiClient.Str(p, "raidType") ?? ApiClient.Str(m, "targetId")))),
            "mission.extract_item_category" => Loc.F("Extract {0} {1} items",
                n, Loc.T(ApiClient.Str(p, "category") ?? ApiClient.Str(m, "targetId") ?? "?")),
            _ => ApiClient.Str(m, "title") ?? "?"
        };
    }

    // ---------------------------------------------------------------- factions

    private void BuildFactions()
    {
        // Ignore keeps the overlay container itself from taking mouse input meant for the tab
        // beneath.
        var overlay = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Name = "OpsOverlay" };
        AddChild(overlay);

        var list = UiTheme.VBox(6);
        var panel = (FramePanel)UiTheme.PanelBox(list);
        panel.Name = "Factions";
        panel.Tag = "ops // standing";
        // Both anchors sit on the right edge; with OffsetLeft -360 the panel is 360 pixels wide
        // and grows leftward.
        panel.AnchorLeft = panel.AnchorRight = 1;
        panel.OffsetLeft = -360;
        panel.GrowHorizontal = Control.GrowDirection.Begin;
        overlay.AddChild(panel);
        RightPanel = panel;

        var holder = UiTheme.VBox(6);
        holder.AddChild(UiTheme.Header("Factions"));
        _factionList = UiTheme.VBox(8);
        holder.AddChild(_factionList);
        list.AddChild(holder);

        // Passes the panel's list and the factions holder, so the clan tabs go on top and the clan
        // box goes below.
        BuildClanTabs(list, holder);
    }

    /// <summary>/api/traders gives every trader's offer ladder.</summary>
    private async Task LoadQuartermasters()
    {
        // Only a successful response replaces the trader list and re-renders the cards.
        var t = await App.Api.Get("api/traders");
        if (t.Ok)
        {
            _traders = t.Data as JsonArray ?? [];
            FillFactions();
        }
    }

    /// <summary>The player's standing with one faction: read from a keyed object, an array of
    /// entries, or a plain number per faction.</summary>
    public int Reputation(string factionId)
    {
        var rep = Data.Reputation;
        if (ApiClient.Obj(rep, factionId) is JsonObject o)
            return (int)ApiClient.Num(o, "value");
        foreach (var e in ApiClient.Arr(rep))
            if (ApiClient.Str(e, "factionId") == factionId)
                return (int)ApiClient.Num(e, "value", ApiClient.Num(e, "reputation"));
        return (int)ApiClient.Num(rep, factionId);
    }

    private void FillFactions()
    {
        // Guards against calls arriving before BuildFactions has run.
        if (_factionList == null)
            return;
        Clear(_factionList);
        // Rebuilds every card from scratch, ordered by faction name.
        foreach (var f in GameData.Content.Factions.Values.OrderBy(x => x.Name))
            _factionList.AddChild(FactionCard(f));
    }

    private Control FactionCard(Brarato.Core.Content.FactionDefinition f)
    {
        var color = OpsModel.FactionColor(f.Id);
        var rep = Reputation(f.Id);
        // Tier gives the tier index, its name, its start, and its end, which is null at the top
        // tier.
        var (tier, tname, tstart, tend) = OpsModel.Tier(rep);

        var card = new PanelContainer { Name = "Faction_" + f.Id, TooltipText = f.Description,
            MouseFilter = Control.MouseFilterEnum.Pass };
        var box = UiTheme.Box(UiTheme.Bg with { A = 0.5f }, color with { A = 0.4f }, 1, 0, 8);
        box.BorderWidthLeft = 3;
        card.AddThemeStyleboxOverride("panel", box);
        var row = UiTheme.HBox(10);
        card.AddChild(row);
        // The faction crest.
        row.AddChild(new FactionEmblem(f.Id, 52f));
        var body = UiTheme.VBox(2);
        body.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(body);

        var head = UiTheme.HBox(6);
        var name = UiTheme.Label(f.Name, 15, UiTheme.Text);
        name.AddThemeFontOverride("font", UiTheme.Title);
        name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        name.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        head.AddChild(name);
        head.AddChild(UiTheme.Data(Loc.T(f.Kind.ToUpperInvariant()), 10, UiTheme.TextDim));
        body.AddChild(head);

        var tierLine = UiTheme.Data(Loc.F("STANDING {0} · {1}", rep, Loc.T(tname)), 12, color);
        tierLine.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        body.AddChild(tierLine);
        var bar = new OpsBar
        {
            Value = tend is { } e ? Mathf.Clamp((float)(rep - tstart) / (e - tstart), 0f, 1f) : 1f,
            Text = tend is { } end ? $"{rep}/{end}" : Loc.T("MAX"),
            Fill = color
        };
        bar.CustomMinimumSize = new Vector2(0, 12);
        body.AddChild(bar);

        // The quartermaster that row belongs to: what is open, what the next unlock adds.
        var offers = _traders.FirstOrDefault(x => ApiClient.Str(x, "id") == "faction_" + f.Id
            || ApiClient.Str(x, "factionId") == f.Id);
        var list = ApiClient.Arr(offers, "offers").Where(o => o != null).Select(o => o!).ToList();
        // Offers with minReputation at or below the current standing count as open. Those above it
        // but no higher than the tier end form the next unlock; with rep 150 and end 200, offers
        // at 180 and 200 qualify and 250 does not.
        var open = list.Count(o => ApiClient.Num(o, "minReputation") <= rep);
        var next = tend is { } limit
            ? list.Where(o => ApiClient.Num(o, "minReputation") > rep
                && ApiClient.Num(o, "minReputation") <= limit).ToList()
            : [];
        // With no matching trader (for example before traders load) the line reads "loading".
        // Otherwise it names the next tier via Tiers[tier + 1] and lists up to three unlocking
        // item names, or "—" if there are none; at max tier it reports all offers open.
        var qLine = UiTheme.Data(offers == null ? Loc.T("Quartermaster: loading…")
            : tend is { }
                ? Loc.F("Quartermaster: {0} offers open · at {1}: +{2} ({3})", open,
                    Loc.T(OpsModel.Tiers[tier + 1].Item2), next.Count,
                    string.Join(", ", next.Take(3).Select(o =>
                        HangarData.ItemName(ApiClient.Str(o, "itemId") ?? "?"))) is { Length: > 0 } shown
                        ? shown : "—")
                : Loc.F("Quartermaster: all {0} offers open", list.Count), 10, UiTheme.TextDim);
        qLine.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        qLine.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        body.AddChild(qLine);

        // The "player" entry is left out of the enemy list and shown instead as a separate suffix.
        var enemies = f.HostileTo.Where(h => h != "player").Select(OpsModel.FactionName).ToList();
        var hostile = UiTheme.Data(Loc.F("ENEMIES: {0}{1}", enemies.Count == 0 ? "—" : string.Join(", ", enemies),
            f.HostileTo.Contains("player") ? Loc.T(" · hostile to pilots in raids") : ""), 10, UiTheme.Violet);
        hostile.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        hostile.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        body.AddChild(hostile);
        return card;
    }
}
