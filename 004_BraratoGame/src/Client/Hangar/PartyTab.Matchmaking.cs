using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Hangar.Lobby;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>PARTY tab — the pre-raid lobby: party matchmaking, deploy refusals per slot, and the
/// friends column.</summary>
public partial class PartyTab : HangarTab
{
    public string? LastAssignment { get; private set; }

    private void ShowServerError(ApiResult r)
    {
        // A 422 names the refused shape: the per-entry `members` carry the concrete reasons; the
        // top-level `code` is the fallback for every entry that names no code of its own.
        var topCode = r.Code ?? string.Empty;
        var unitCount = 0;
        foreach (var m in ApiClient.Arr(r.Data, "members"))
        {
            var pid = ApiClient.Str(m, "playerId");
            var station = ApiClient.Str(m, "station");
            var concrete = pid is null ? null : Join(ApiClient.Arr(m, "reasons")
                .Where(x => x is not null && ApiClient.Str(x, "severity") == "error"
                            && ApiClient.Str(x, "code") != "not_ready").Select(x => x!), station);
            var noted = ApiClient.Arr(m, "reasons").Any(x => ApiClient.Str(x, "code") == "not_ready");
            if (pid is not null && (concrete is not null || noted))
            {
                // A concrete error reason wins over `not_ready`, which is shown only when it is
                // the member's sole notable reason.
                _slotErrors[pid] = concrete ?? LobbyModel.Reason("not_ready");
                unitCount++;
            }
        }

        // Keep the per-member validation object so RaidScene's map-ready gate can replay it.
        if (ApiClient.Arr(r.Data, "members").Count > 0 && r.Data is JsonObject) _validation = r.Data;

        // Runs after the `members` pass, so an `errors` entry for the same player replaces that
        // player's member reason. `players` and the top-level `playerId` below overwrite in the
        // same way.
        foreach (var e in ApiClient.Arr(r.Data, "errors"))
        {
            var pid = ApiClient.Str(e, "playerId");
            if (pid is null) continue; // whole-party failures carry no member
            var station = ApiClient.Str(Members.FirstOrDefault(m => ApiClient.Str(m, "playerId") == pid),
                "station");
            _slotErrors[pid] = LobbyModel.Reason(ApiClient.Str(e, "code") ?? topCode, station);
            unitCount++;
        }

        // Player ids the server named as a plain list: each gets the top-level reason.
        foreach (var cs in ApiClient.Arr(r.Data, "players"))
        {
            var pid = cs?.ToString();
            if (pid is null || pid.Length == 0) continue;
            _slotErrors[pid] = LobbyModel.Reason(topCode);
            unitCount++;
        }

        var badPid = ApiClient.Str(r.Data, "playerId");
        if (badPid is not null)
        {
            _slotErrors[badPid] = LobbyModel.Reason(topCode);
            unitCount++;
        }
        else if (unitCount == 0)
        {
            // A `shipId` names WHICH hull refused — resolve it to the member holding it. With no
            // party at all, the refusal belongs to the local pilot.
            var shipId = ApiClient.Str(r.Data, "shipId");
            var hit = shipId is null ? null
                : Members.FirstOrDefault(m => ApiClient.Str(m, "shipId") == shipId);
            if (hit is not null)
            {
                _slotErrors[ApiClient.Str(hit, "playerId") ?? string.Empty] = LobbyModel.Reason(topCode);
                unitCount++;
            }
            else if (_party is null)
            {
                _slotErrors[Data.PlayerId] = LobbyModel.Reason(topCode);
                unitCount++;
            }
        }

        // Recounting from the map counts each player once, because a later source overwrites an
        // earlier entry for the same id. A player named in both `members` and `errors` adds 2 to
        // the running tally but only 1 here.
        unitCount = _slotErrors.Count; // what actually landed on a slot, fallbacks included

        // The banner's reason: the first party-level code, else the top-level one.
        var reason = ApiClient.Arr(r.Data, "party")
                         .Select(x => ApiClient.Str(x, "code")).FirstOrDefault(c => c is not null)
                     ?? topCode;
        // With 1 slot the suffix is " (1 slot marked)", with 3 it is " (3 slots marked)", and with
        // 0 there is no suffix.
        _dockMsg = "✕ " + LobbyModel.Reason(reason)
                   + (unitCount > 0 ? $" ({unitCount} slot{(unitCount > 1 ? "s" : string.Empty)} marked)" : string.Empty);
        _dockMsgColor = UiTheme.Red;
        _slotsSig = string.Empty; // rebind the slot rows: the fresh errors belong on them
        // Names fall back from the party member's name to the local pilot's name, then to "?".
        var lines = string.Join("\n", _slotErrors.Select(e =>
            "• " + (ApiClient.Str(Members.FirstOrDefault(
                        m => ApiClient.Str(m, "playerId") == e.Key), "name")
                    ?? (e.Key == Data.PlayerId ? Data.PlayerName : "?"))
            + ": " + e.Value));
        // The previous dialog is freed so repeated refusals never stack alerts.
        _rejectDialog?.QueueFree();
        _rejectDialog = UiDialog.Alert(this, "Deploy rejected",
            "The server did not queue the squad: " + LobbyModel.Reason(reason) + ".",
            UiDialog.Kind.Warning, lines.Length > 0 ? lines : null);
        RefreshAll();
    }

    private async Task CancelQueue()
    {
        if (_ticketId is null) return;
        var r = await App.Api.Delete($"api/matchmaking/tickets/{_ticketId}");
        // A 404 or `ticket_closed` means there is nothing left to cancel, so it counts as
        // cancelled. Any other failure leaves the search running with no message.
        if (r.Ok || r.Status == 404 || r.Code == "ticket_closed")
        {
            EndSearch("Matchmaking cancelled.", UiTheme.TextDim);
        }
        else if (r.Code == "already_assigned")
        {
            _dockMsg = "Too late to cancel: a raid was assigned.";
            _dockMsgColor = UiTheme.Amber;
        }

        // The party is reloaded whatever the cancel outcome was.
        await LoadParty(false);
    }

    private void EndSearch(string msg, Color color)
    {
        _ticketId = null;
        _memberSearching = false;
        _connecting = false;
        _leaderIntent = false;
        // Clearing the persisted ticket keeps ResumeSearch from picking up a search that has
        // ended.
        UiPrefs.Set("lobby_ticket", string.Empty);
        _dockMsg = msg;
        _dockMsgColor = color;
        RefreshAll();
    }

    /// <summary>Mirrors the party's queued state onto this client: a queue started elsewhere starts
    /// the local search display, and a queue that ended (leader's cancel, failure) ends it.</summary>
    private void OnPartyQueueState(bool wasQueued)
    {
        if (PartyQueued && _ticketId is null && !_memberSearching && !_connecting)
        {
            // Presence says the queue is on but this process holds no ticket: the countdown
            // starts at 0:00.
            _memberSearching = true;
            _searchT = 0;
            _dockMsg = null;
        }
        else if (!PartyQueued && wasQueued && _memberSearching && _ticketId == null && !_connecting)
        {
            EndSearch("Matchmaking ended (cancelled by the leader or failed).", UiTheme.Amber);
        }
        else if (_party is null && _memberSearching)
        {
            // No party left at all: stop the member search display.
            _memberSearching = false;
        }
    }

    /// <summary>Crash safety: the lobby ticket is persisted per identity; a relaunch resumes polling
    /// instead of stranding the pilot on a ticket nobody reads.</summary>
    private async Task ResumeSearch()
    {
        var saved = UiPrefs.GetString("lobby_ticket", string.Empty);
        if (_ticketId is not null || !saved.StartsWith(Data.PlayerId + ":", StringComparison.Ordinal)
            || Data.PlayerId.Length == 0)
        {
            return;
        }

        // The saved value is "<playerId>:<ticketId>", so "p42:abc" resumes ticket "abc" only for
        // pilot p42. Another identity's ticket is left untouched.
        var id = saved[(Data.PlayerId.Length + 1)..];
        var r = await App.Api.Get($"api/matchmaking/tickets/{id}");
        if (r.Ok && ApiClient.Str(r.Data, "state", "status") is "Searching" or "Assigned")
        {
            _ticketId = id;
            _memberSearching = false;
            // The search age comes from the ticket's own enqueue time.
            if (DateTimeOffset.TryParse(ApiClient.Str(r.Data, "enqueuedAt"), out var at))
                _searchT = Math.Max(0, (DateTimeOffset.UtcNow - at).TotalSeconds);
            HandleTicket(r.Data);
        }
        else
        {
            // Any failed or non-resumable lookup clears the saved ticket, including a transport
            // error, so a later relaunch will not retry it.
            UiPrefs.Set("lobby_ticket", string.Empty);
        }

        RefreshAll();
    }

    private void ProcessSearch(double delta)
    {
        if (!Searching) return;
        _searchT += delta;
        _pollT += delta;
        RefreshDeploy();
        // Polls at most every 2 seconds, and `_polling` stops a new request while one is still in
        // flight. The poll tasks are not awaited.
        if (_pollT < 2.0 || _polling) return;
        _pollT = 0;
        if (_ticketId is null) PollMemberAssignment();
        else PollTicket();
    }

    private async Task PollTicket()
    {
        _polling = true;
        var r = await App.Api.Get($"api/matchmaking/tickets/{_ticketId}");
        _polling = false;
        if (r.Ok) HandleTicket(r.Data);
        else if (r.Status == 404) EndSearch("Ticket expired.", UiTheme.Amber);
    }

    /// <summary>A member has no ticket of their own: they poll the current raid and connect as soon
    /// as it carries an assignment.</summary>
    private async Task PollMemberAssignment()
    {
        _polling = true;
        var r = await App.Api.Get("api/raids/current");
        _polling = false;
        // Only a 200 response is treated as a possible assignment. Connect itself still ignores a
        // body without a join token and host.
        if (r.Ok && r.Status == 200) Connect(r.Data);
    }

    private void HandleTicket(JsonNode? t)
    {
        var st = ApiClient.Str(t, "state", "status") ?? string.Empty;
        // A ticket carrying the join pair is connectable, whatever its status says.
        if (ApiClient.Str(t, "joinToken") is not null && ApiClient.Str(t, "serverHost") is not null)
        {
            Connect(t);
            return;
        }

        if (st is "Cancelled" or "Failed" or "Expired")
        {
            // The failure code wins; the status is the fallback for a codeless ending.
            var codeout = ApiClient.Str(t, "failureCode", "reason") ?? st.ToLowerInvariant();
            EndSearch(($"Matchmaking {st.ToLowerInvariant()}: " + LobbyModel.Reason(codeout)),
                st == "Cancelled" ? UiTheme.TextDim : UiTheme.Red);
        }
        else if (st == "Searching")
        {
            // A Searching ticket may already name what blocks it (no raid server up): that reason
            // becomes the caption while the search continues.
            var noted = ApiClient.Str(t, "failureCode", "warning", "reason");
            // Only "No raid server" warnings become the caption. Other Searching notes leave the
            // message unchanged.
            if (noted is not null
                && LobbyModel.Reason(noted).StartsWith("No raid server", StringComparison.Ordinal))
            {
                _dockMsg = ($"⚠ " + LobbyModel.Reason(noted) + " (still searching)");
                _dockMsgColor = UiTheme.Amber;
            }
        }
        else if (st == "Assigned")
        {
            _dockMsg = "Raid assigned · waiting for the raid server to come up…";
            _dockMsgColor = UiTheme.Green;
        }
    }

    private void Connect(JsonNode? a)
    {
        var token = ApiClient.Str(a, "joinToken");
        var host = ApiClient.Str(a, "serverHost");
        // `_connecting` stays set until the deferred swap, so an assignment arriving from another
        // poll during that frame cannot start a second connect.
        if (token is null || host is null || _connecting) return;
        _connecting = true;
        // The port defaults to 7777 when the assignment carries none.
        var port = (int)ApiClient.Num(a, "serverPort", 7777);
        var raidId = ApiClient.Str(a, "raidId");
        // The ticket is cleared before connecting so a relaunch does not resume a ticket that has
        // already been consumed.
        UiPrefs.Set("lobby_ticket", string.Empty);
        LastAssignment = $"{raidId} {host}:{port}";
        RefreshDeploy();
        UiToast.Show($"Raid found: connecting to {host}:{port}", UiTheme.Green, 4f);

        // Diagnostic: with --lobby-no-connect the assignment is only logged (token length, never
        // the token itself).
        if (Common.Args.Has("--lobby-no-connect"))
        {
            Common.Log.Info("lobby", $"assignment raid={raidId} server={host}:{port} token={token.Length} chars "
                + "(not connecting: --lobby-no-connect)");
            return;
        }

        ConnectAfterFrame(host, port, token!, raidId);
    }

    private async Task ConnectAfterFrame(string host, int port, string token, string? raidId)
    {
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Consume the ticket only once the scene swap actually starts.
        _ticketId = null;
        _memberSearching = false;
        _connecting = false;
        App.ShowRaid(host, port, token, raidId);
    }

    // ---- the right column: friends (fixed top) + raid preview (fills) ----

    private void BuildRight(Control overlay)
    {
        var rightScroll = new ScrollContainer
        {
            Name = "LobbyRight",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            MouseFilter = Control.MouseFilterEnum.Pass, AnchorLeft = 1,
            AnchorRight = 1, AnchorTop = 0, AnchorBottom = 1,
            OffsetLeft = -318, OffsetBottom = -128,
        };
        overlay.AddChild(rightScroll);
        _rightCol = UiTheme.VBox(8);
        _rightCol.Name = "LobbyRightCol";
        // Ignore lets clicks on empty column space reach the overlay beneath.
        _rightCol.MouseFilter = Control.MouseFilterEnum.Ignore;
        _rightCol.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _rightCol.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        rightScroll.AddChild(_rightCol);
        RightPanel = rightScroll;

        var fb = UiTheme.VBox(6);
        _friendsPanel = (FramePanel)UiTheme.PanelBox(fb);
        _friendsPanel.Name = "Friends";
        _friendsPanel.Tag = "social // friends";
        _rightCol.AddChild(_friendsPanel);
        _friendsToggle = new Button { Flat = true, FocusMode = Control.FocusModeEnum.None,
            Alignment = HorizontalAlignment.Left, Name = "FriendsToggle",
            TooltipText = "Show / hide friends" };
        _friendsToggle.AddThemeFontOverride("font", UiTheme.Title);
        _friendsToggle.AddThemeFontSizeOverride("font_size", 14);
        _friendsToggle.AddThemeColorOverride("font_color", UiTheme.Cyan);
        _friendsToggle.Pressed += () => OpenFriends(!_friendsBody.Visible);
        fb.AddChild(_friendsToggle);

        _friendsBody = UiTheme.VBox(6);
        fb.AddChild(_friendsBody);
        var addRow = UiTheme.HBox(4);
        _search = new LineEdit { PlaceholderText = "Search / add callsign", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Name = "FriendSearch", ClearButtonEnabled = true };
        _search.TextChanged += _ =>
        {
            _socialSig = "-";
            _searchDue = 0.45;
            RefreshFriends();
        };
        _search.TextSubmitted += text => AddFriend(text.Trim());
        _addFriend = UiTheme.SmallButton("+ ADD", () => AddFriend(null), "Send a friend request to this exact callsign");
        addRow.AddChild(_search);
        addRow.AddChild(_addFriend);
        _friendsBody.AddChild(addRow);

        _pending = UiTheme.VBox(3);
        _pending.Name = "Pending";
        _friendsBody.AddChild(_pending);

        var friendScroll = new ScrollContainer
            { CustomMinimumSize = new Vector2(0, 150), SizeFlagsVertical = Control.SizeFlags.ExpandFill,
              HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _friendRows = UiTheme.VBox(3);
        _friendRows.Name = "FriendList";
        _friendRows.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        friendScroll.AddChild(_friendRows);
        _friendsBody.AddChild(friendScroll);
        _friendsFoot = UiTheme.Data(string.Empty, 10, UiTheme.TextDim);
        _friendsFoot.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _friendsBody.AddChild(_friendsFoot);
        // persist: false so restoring the saved state does not write it straight back.
        OpenFriends(UiPrefs.GetBool("lobby_friends_open", true), persist: false);

        // This spacer pushes the raid panel to the bottom of the column.
        _rightCol.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore });
        BuildRaidPanel(_rightCol);
    }

    private void OpenFriends(bool open, bool persist = true)
    {
        _friendsBody.Visible = open;
        // fill down the column when open; shrink-wrap when collapsed
        _friendsPanel.SizeFlagsVertical = open ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkBegin;
        if (persist) UiPrefs.Set("lobby_friends_open", open);
        _inviteHint = open && _party is not null;
        RefreshFriendsHeader();
        if (open)
        {
            // Resetting the signature forces the friend rows to rebuild on open.
            _socialSig = "-";
            RefreshFriends();
        }
    }

    private void RefreshFriendsHeader()
    {
        // A presence entry with no status is not counted as online.
        var online = _presence.Count(p => ApiClient.Str(
            ApiClient.Obj(p, "presence"), "status") is { } s && s != "offline");
        var all = _friends.Count(f => ApiClient.Str(f, "status") == "Accepted");
        // Incoming friend requests and party invites share one "NEW" count, e.g. "▾ FRIENDS  2/5
        // ONLINE   ● 3 NEW".
        var pending = _friends.Count(f => ApiClient.Str(f, "incoming") == "true") + _invites.Count;
        _friendsToggle.Text = (_friendsBody.Visible ? "▾" : "▸") +
            $" FRIENDS  {online}/{all} ONLINE" + (pending > 0 ? $"   ● {pending} NEW" : string.Empty);
    }

    private async Task LoadSocial()
    {
        var fr = await App.Api.Get("api/friends");
        // A failed fetch keeps the previous list rather than emptying it.
        if (fr.Ok) _friends = fr.Data as JsonArray ?? new();
        var pr = await App.Api.Get("api/friends/presence");
        if (pr.Ok) _presence = pr.Data as JsonArray ?? new();
        var inv = await App.Api.Get("api/parties/invites");
        // DeepClone is required because a System.Text.Json node already belongs to the response
        // array and cannot be added to a second parent. Invites whose `expiresAt` has passed are
        // dropped.
        if (inv.Ok) _invites = new JsonArray(ApiClient.Arr(inv.Data)
            .Where(x => x is not null && !Expired(x)).Select(x => (JsonNode?)x!.DeepClone()).ToArray());
        RefreshFriends();
    }

    private void ProcessSocial(double delta)
    {
        if (_searchDue < 0) return;
        // Each keystroke resets the timer to 0.45 s, so the search runs 0.45 s after the last
        // change. Firing drives the timer negative, which stops it until the next edit.
        if ((_searchDue -= delta) < 0) _ = Search(_search.Text.Trim());
    }

    private async Task Search(string q)
    {
        // Fewer than 3 characters clears the results without a request.
        if (q.Length < 3)
        {
            _searchHits = new();
            _searchedFor = string.Empty;
            RefreshFriends();
            return;
        }

        var r = await LobbyModel.Send(App.Api, System.Net.Http.HttpMethod.Get,
            "api/players/search?q=" + Uri.EscapeDataString(q));
        _searchHits = r.Ok ? r.Data as JsonArray ?? new() : new();
        // ok with no hits vs a coded status: "!" marks a FAILURE so the read keeps both meanings.
        _searchedFor = r.Ok ? q : "!" + LobbyModel.Reason(r.Code);
        _socialSig = "-";
        RefreshFriends();
    }

    private static bool Expired(JsonNode inv)
        => DateTimeOffset.TryParse(ApiClient.Str(inv, "expiresAt"), out var t) && t < DateTimeOffset.UtcNow;

    private JsonNode? PresenceOf(string pid) =>
        _presence.FirstOrDefault(p => ApiClient.Str(p, "playerId") == pid);
}
