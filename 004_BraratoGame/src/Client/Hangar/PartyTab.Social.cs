/*
 * Builds the social side of the party tab and keeps the leader's raid settings shared across the
 * squad. RefreshFriends turns invites, pending friend requests, callsign search hits and accepted
 * friends into rows, and each row's buttons call the friend, invite or party API and then reload
 * social data. The rebuild is skipped while a signature string stays unchanged, so FriendCall and
 * LoadClanTags reset that signature to force the next rebuild. ProcessSync runs each frame to send
 * the presence heartbeat and, while the tab is visible, to refresh the ready check and schedule
 * validation. SyncSettings adopts the party's server-side settings and PushSettings uploads the
 * leader's, with _settingsPushing keeping an in-flight push from being overwritten.
 */
using System.Text.Json.Nodes;
using Brarato.Core.Gameplay;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Hangar.Lobby;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>Menu → PARTY: the squad, friends and invites, and the leader's shared raid settings.</summary>
public partial class PartyTab : HangarTab
{
    /// <summary>
    /// Fills _pending with invites, friend requests and search results, and fills _friendRows with
    /// accepted friends. It clears both containers first, so callers can run it as often as they
    /// like.
    /// </summary>
    private void RefreshFriends()
    {
        // Rebuild only when the social data has actually changed.
        if (_friendRows == null) return;
        // The header is refreshed before the signature check, so it updates even when the rows are
        // skipped.
        RefreshFriendsHeader();
        // The trimmed query feeds the signature, the search sections and the name filter on
        // accepted friends.
        var q = _search.Text.Trim();
        // Include the clock coarsely (30 s) so time-dependent rows still refresh without another edit.
        var sig = string.Concat(
            q, _friends.ToJsonString(), _presence.ToJsonString(), _invites.ToJsonString(),
            _searchHits.ToJsonString(), PartyId, Members.Count, PartyQueued, _ticketId,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        // Dividing the Unix seconds by 30 groups them into buckets: second 1000 and second 1019
        // both give 33, so the signature only changes when a new 30-second bucket begins.
        if (sig == _socialSig) return;
        _socialSig = sig;

        // Each child is detached before QueueFree, so the new rows are not laid out next to nodes
        // that are still waiting to be freed.
        foreach (var child in _pending.GetChildren().Concat(_friendRows.GetChildren()))
            { child.GetParent().RemoveChild(child); child.QueueFree(); }
        // Searching and queuing both count as busy, which blocks joining another squad.
        var busy = Searching || PartyQueued;
        foreach (var inv in _invites)
        {
            var partyId = ApiClient.Str(inv, "partyId") ?? string.Empty;
            var from = ApiClient.Str(inv, "fromName") ?? "A friend";
            // The time left is rounded up and never goes below zero. An invite due in 4 min 10 s
            // shows "5m left", an expired one shows "0m left", and an unparsable or missing expiry
            // adds no time text.
            int? minsLeft = DateTimeOffset.TryParse(ApiClient.Str(inv, "expiresAt"), out var expires)
                ? Math.Max(0, (int)Math.Ceiling((expires - DateTimeOffset.UtcNow).TotalMinutes)) : null;
            var accept = UiTheme.SmallButton("JOIN", () => InviteAnswer(partyId, true), "Join " + from + "'s squad");
            accept.Name = "AcceptInvite_" + from;
            // The tooltip names a single cause. With no party the button can only be blocked by
            // matchmaking, otherwise the party itself blocks it.
            UiTheme.SetEnabled(accept, _party == null && !busy,
                _party == null ? "Cancel matchmaking first" : "Leave your party first");
            // The row falls back to the sender's name for the emblem key when no player id is
            // sent. A missing member count reads as 1, giving "1/4".
            _pending.AddChild(Row(ApiClient.Str(inv, "fromPlayerId") ?? from, from,
                $"INVITES YOU · {ApiClient.Num(inv, "members", 1):0}/4" + (minsLeft is int m ? $" · {m}m left" : string.Empty),
                UiTheme.Violet, accept, UiTheme.SmallButton("✕", () => InviteAnswer(partyId, false), "Decline the invite")));
        }
        // Only friend records with status "Pending" go here: incoming ones get accept and decline,
        // outgoing ones get withdraw.
        foreach (var f in _friends.Where(f => ApiClient.Str(f, "status") == "Pending"))
        {
            var pid = ApiClient.Str(f, "playerId") ?? string.Empty;
            var name = ApiClient.Str(f, "name") ?? "?";
            if (ApiClient.Str(f, "incoming") == "true")
                _pending.AddChild(Row(pid, name, "WANTS TO BE FRIENDS", UiTheme.Violet,
                    UiTheme.SmallButton("ACCEPT", () => FriendCall(App.Api.Post($"api/friends/{pid}/accept")), "Accept " + name),
                    UiTheme.SmallButton("✕", () => FriendCall(App.Api.Post($"api/friends/{pid}/decline")), "Decline")));
            else
                _pending.AddChild(Row(pid, name, "REQUEST SENT", UiTheme.TextDim,
                    UiTheme.SmallButton("✕", () => FriendCall(App.Api.Delete($"api/friends/{pid}")), "Withdraw the request")));
        }
        // Search results appear only for queries of three or more characters, the same minimum
        // that enables + ADD.
        if (q.Length >= 3)
        {
            // [A3/M10] Hits already accepted are excluded, then rendered in service order with the
            // relation badge.
            var hits = _searchHits.OfType<JsonNode>()
                .Where(h => h != null && ApiClient.Str(h, "relation") != "friend").Select(h => h).ToList();
            // A _searchedFor value that starts with '!' holds a message rather than a query, shown
            // in amber without the mark. "No pilot found" appears only once the finished search
            // matches the current text, no hits came back, and no friend's name contains it.
            if (_searchedFor.StartsWith('!')) _pending.AddChild(UiTheme.Data("search: " + _searchedFor[1..], 10, UiTheme.Amber));
            else if (_searchedFor == q && hits.Count == 0 && !_friends.Any(f => (ApiClient.Str(f, "name") ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase)))
                _pending.AddChild(UiTheme.Data($"No pilot found for \"{q}\".", 10, UiTheme.TextDim));
            foreach (var hit in hits)
            {
                var pid = ApiClient.Str(hit, "playerId") ?? string.Empty;
                var name = ApiClient.Str(hit, "name") ?? "?";
                var relation = ApiClient.Str(hit, "relation") ?? "none";
                // [M10] Each hit shows its relation to you and the clan tag the server sends with it.
                Button action;
                // The relation chooses the action: accept an incoming request, a dead SENT button
                // for an outgoing one, or + ADD for anything else.
                switch (relation)
                {
                    case "request_received":
                        action = UiTheme.SmallButton("ACCEPT", () => FriendCall(App.Api.Post($"api/friends/{pid}/accept")), "Accept " + name + "'s request"); break;
                    case "request_sent":
                        action = UiTheme.SmallButton("SENT", () => { }, "Request already sent"); break;
                    default:
                        action = UiTheme.SmallButton("+ ADD", () => AddFriend(name), "Send " + name + " a friend request"); break;
                }
                action.Name = "Add_" + name;
                // SENT does nothing when pressed and is also disabled, so its tooltip explains
                // why.
                if (relation == "request_sent") UiTheme.SetEnabled(action, false, "Request already sent");
                // A known relation becomes its own label, so "request_received" shows "REQUEST
                // RECEIVED".
                _pending.AddChild(Row(pid, Tagged(pid, name, ApiClient.Str(hit, "clanTag")),
                    relation == "none" ? "PILOT · SEARCH RESULT" : relation.Replace('_', ' ').ToUpperInvariant(), UiTheme.TextDim, action));
            }
        }

        // Accepted friends, online first, then by name.
        int shown = 0;
        // A full squad of four disables every INVITE button below.
        bool full = Members.Count >= 4;
        // Friends whose presence is missing or "offline" sort after all others, and each group is
        // ordered by name.
        foreach (var f in _friends
            .Where(f => ApiClient.Str(f, "status") == "Accepted")
            .OrderBy(f => { var p = ApiClient.Str(ApiClient.Obj(PresenceOf(ApiClient.Str(f, "playerId") ?? string.Empty), "presence"), "status"); return p is null or "offline" ? 1 : 0; })
            .ThenBy(f => ApiClient.Str(f, "name")))
        {
            var pid = ApiClient.Str(f, "playerId") ?? string.Empty;
            var name = ApiClient.Str(f, "name") ?? "?";
            // Any non-empty query filters accepted friends by a case-insensitive substring, even
            // one shorter than the three characters search needs.
            if (q.Length > 0 && !name.Contains(q, StringComparison.OrdinalIgnoreCase)) continue;
            var pres = PresenceOf(pid);
            var presence = ApiClient.Str(ApiClient.Obj(pres, "presence"), "status");
            Color presenceColor; string presenceText;
            // With no presence record the row is shown dimmed, and INVITE's in-raid check never
            // matches.
            if (presence is not null) (presenceText, presenceColor) = PresenceText(presence);
            else { presenceColor = UiTheme.TextDim with { A = 0.7f }; presenceText = "STATUS UNAVAILABLE"; }
            // Join target: only a non-empty party id from the friend's presence counts.
            string sharedParty = null;
            { var raw = ApiClient.Str(pres, "partyId"); if (raw != null && Guid.TryParse(raw, out var g) && g != Guid.Empty) sharedParty = raw; }
            // Squad membership is matched by playerId and replaces whatever status text the
            // presence record gave.
            var inMyParty = Members.Any(m => ApiClient.Str(m, "playerId") == pid);
            if (inMyParty) { presenceColor = UiTheme.Cyan; presenceText = "IN YOUR SQUAD"; }
            else if (sharedParty is not null && presence != "in-raid") presenceText += " · IN A SQUAD";
            var invite = UiTheme.SmallButton("INVITE", () => Invite(pid, name), "Invite " + name + " to your squad (expires in 10 min)");
            invite.Name = "Invite_" + name;
            // The tooltip lists the blocks in order: no party, already a member, squad full,
            // friend in a raid, then matchmaking as the remaining cause.
            UiTheme.SetEnabled(invite, _party != null && !inMyParty && !full && !PartyQueued && presence != "in-raid",
                _party == null ? "Create a party first (or press + INVITE on an open slot)" : inMyParty ? "Already in your squad" : full ? "Squad is full (4/4)"
                : presence == "in-raid" ? name + " is in a raid" : "Matchmaking running");
            var join = UiTheme.SmallButton("JOIN", () => JoinFriend(pid, name), "Join " + name + "'s squad");
            join.Name = "Join_" + name;
            // Joining needs a valid non-empty GUID party id from the friend's presence, no party
            // of your own, no search or queue, and a friend who is neither in a raid nor in a
            // queue.
            UiTheme.SetEnabled(join, sharedParty is not null && _party == null && !busy && presence is not ("in-raid" or "in-queue"),
                sharedParty is null ? name + " is not in a squad" : _party != null ? (inMyParty ? "Already together" : "Leave your party first")
                : busy ? "Cancel matchmaking first" : name + "'s squad is " + (presence == "in-raid" ? "in a raid" : "queued"));
            var remove = UiTheme.SmallButton("✕", () => FriendCall(App.Api.Delete($"api/friends/{pid}")), "Remove " + name + " from friends");
            // The clan tag comes from the friend record first, then from the presence record, and
            // finally from the cache inside Tagged.
            _friendRows.AddChild(Row(pid, Tagged(pid, name, ApiClient.Str(f, "clanTag") ?? ApiClient.Str(ApiClient.Obj(pres, "presence"), "clanTag")), presenceText, presenceColor, invite, join, remove));
            shown++;
        }
        // Only accepted-friend rows count here, so the empty message can appear under pending or
        // search rows.
        if (shown == 0)
        {
            var empty = UiTheme.Data(q.Length > 0 ? "No friend matches \"" + q + "\"." : "No friends yet: search a callsign and + ADD.", 11, UiTheme.TextDim);
            empty.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _friendRows.AddChild(empty);
        }
        // The squad code is shown whenever a party exists; without one the footer explains the
        // search format instead.
        _friendsFoot.Text = _party != null ? "Squad code " + ApiClient.Str(_party, "code") + " · invites expire after 10 min" : "Search: exact callsign or 3+ letter prefix";
        // [M6] Three characters, matching the input and server contract.
        UiTheme.SetEnabled(_addFriend, q.Length >= 3, "Type a callsign (3+ characters)");
        // The shortcut into this view from a party slot; once you're typing, the placeholder steps back.
        _search.PlaceholderText = _inviteHint && _party != null ? "Find a friend to invite" : "Search / add callsign";
    }

    /// One list row: emblem, name, status line and action buttons.
    private static HBoxContainer Row(string pid, string name, string status, Color statusColor, params Button[] actions)
    {
        // The emblem, the name and status column, then the buttons in the order given.
        var row = UiTheme.HBox(5);
        row.Name = "Friend_" + name;
        var emblem = new LobbyEmblem(28f);
        emblem.Set(pid, name, false);
        row.AddChild(emblem);
        var col = UiTheme.VBox(-2); col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var nameLabel = UiTheme.Label(name, 13, UiTheme.Text);
        nameLabel.ClipText = true; nameLabel.CustomMinimumSize = new Vector2(60, 0); col.AddChild(nameLabel);
        var statusLabel = UiTheme.Data("● " + status, 9, statusColor);
        statusLabel.ClipText = true; statusLabel.CustomMinimumSize = new Vector2(60, 0); col.AddChild(statusLabel);
        row.AddChild(col);
        foreach (var a in actions)
        {
            // One-character buttons such as "✕" get a 22-pixel width, while longer labels like
            // "JOIN" size to their text. All of them are 24 pixels tall.
            a.CustomMinimumSize = new Vector2(a.Text.Length <= 1 ? 22 : 0, 24);
            a.SizeFlagsVertical = SizeFlags.ShrinkCenter; row.AddChild(a);
        }
        return row;
    }

    private async Task AddFriend(string name = null)
    {
        // With no name given, the search box text is used, which is how the standalone add button
        // works.
        name ??= _search.Text.Trim();
        // Names shorter than three characters are dropped without any request.
        if (name.Length < 3) return;
        if ((await App.Api.Post("api/friends", new JsonObject { ["name"] = name })).Ok)
        {
            UiToast.Show("Friend request sent to " + name, UiTheme.Cyan);
            _search.Text = string.Empty;
            _searchHits = []; // the next search is a new question; never keep showing the old answer
        }
        // Social data reloads whether or not the request succeeded.
        await LoadSocial();
    }

    /// <summary>
    /// The API task is awaited and the signature reset, so the reload that follows always rebuilds
    /// the rows.
    /// </summary>
    private async Task FriendCall(Task<ApiResult> call) { await call; _socialSig = "-"; await LoadSocial(); }

    private async Task Invite(string playerId, string name)
    {
        // Without a party there is nothing to invite into, so no request is sent.
        if (PartyId == null) return;
        if ((await App.Api.Post($"api/parties/{PartyId}/invite", new JsonObject { ["playerId"] = playerId })).Ok)
            UiToast.Show("Invite sent to " + name + " (expires in 10 min)", UiTheme.Cyan);
    }

    private async Task InviteAnswer(string partyId, bool accept)
    {
        // The same endpoint handles both answers; the last path segment picks accept or decline.
        var r = await App.Api.Post($"api/parties/invites/{partyId}/{(accept ? "accept" : "decline")}");
        if (accept && r.Ok && r.Data is JsonObject d)
        {
            // Only an accepted answer that returns a party object is applied; a decline just
            // reloads social data.
            _partyEtag = null; ApplyParty(d);
            UiToast.Show("Joined the squad", UiTheme.Cyan);
        }
        await LoadSocial();
    }

    private async Task JoinFriend(string playerId, string name)
    {
        // The server finds the friend's squad from their player id; the client sends no party id.
        var r = await App.Api.Post("api/parties/join-friend", new JsonObject { ["playerId"] = playerId });
        if (r.Ok && r.Data is JsonObject d)
        {
            _partyEtag = null; ApplyParty(d);
            UiToast.Show("Joined " + name + "'s squad", UiTheme.Cyan);
        }
        await LoadSocial();
    }

    /// Preselect the mode for a specific raid.
    /// [C7]: only the leader picks the shared raid; followers get a notice.
    public void PreselectRaid(string raidId, string missionTitle, bool killFaction = false)
    {
        // A follower inside a party only gets a toast, and their raid selection stays as it is.
        if (_party != null && !IsLeader)
        {
            UiToast.Show(Loc.F("Mission raid: {0}. Your squad leader picks the raid.", OpsModel.RaidName(raidId)), UiToast.Kind.Info, 4f);
            return;
        }
        // [W5] Any mode whose layout list contains the target raid, preferring standard_extraction.
        var killMode = killFaction
            ? Brarato.Game.Common.GameData.Content.RaidModes.Values.FirstOrDefault(
                m => m.Id == "faction_mission")?.Id : null;
        // A faction kill uses "faction_mission" when that mode exists. Otherwise the raid id picks
        // the first matching mode, with standard_extraction ranked first, and
        // "standard_extraction" is also the fallback when nothing matches.
        var native = killMode ?? Brarato.Game.Common.GameData.Content.RaidModes.Values
            .Where(m => m.Layouts.Contains(raidId))
            .OrderBy(m => m.Id == "standard_extraction" ? 0 : 1)
            .FirstOrDefault()?.Id ?? "standard_extraction";
        PickRaid(native, persist: true, push: true);
        // Set after PickRaid. A null title clears any earlier
        // mission message.
        _dockMsg = missionTitle == null ? null : Loc.F("Mission: {0}", missionTitle);
        // The message colour is set even when the message is cleared; RefreshDeploy then shows the
        // result.
        _dockMsgColor = UiTheme.Violet;
        RefreshDeploy();
    }

    private async Task LoadClanTags()
    {
        // Once the clan data has loaded, both slot and social signatures are cleared so every name
        // is redrawn with its tag.
        await Screen.Tab<OpsTab>().LoadClan();
        _slotsSig = string.Empty; _socialSig = "-"; RefreshAll();
    }
    // [M10] Prefer the server's per-callsign tag; fall back to the local clan tag cache.
    internal static string Tagged(string playerId, string name, string serverTag = null)
    {
        // An empty or null server tag falls back to the cached tag for that player id; if neither
        // has text, the plain name is returned.
        var tag = serverTag is { Length: > 0 } ? serverTag : OpsTab.ClanTags.GetValueOrDefault(playerId);
        return tag is { Length: > 0 } ? "[" + tag + "] " + name : name;
    }
    // ── FRIENDS view ─────────────
    public void ShowSocial()
    {
        // Opens the friends view first, then starts a reload without waiting for it.
        OpenFriends(true, false);
        LoadSocial();
    }

    // ── Sync: presence heartbeat + validation ───────────────────────

    /// [C8] Presence heartbeat every 30 s; while the tab is visible, the ready-check refresh and
    /// the background validation every 10 s.
    private void ProcessSync(double delta)
    {
        _heartbeatT += delta;
        // The timer keeps growing while logged out, so the first frame after login sends a
        // heartbeat straight away.
        if (_heartbeatT >= 30 && App.Api.LoggedIn)
        {
            _heartbeatT = 0;
            // Activity is "lobby" while this tab is visible in the tree, otherwise "hangar".
            App.Api.Post("api/presence/heartbeat", new JsonObject { ["activity"] = IsVisibleInTree() ? "lobby" : "hangar" });
        }
        if (!IsVisibleInTree()) return; // the rest only while looking at the lobby

        // A pending ready check refreshes the launch panel until a second after it lapses.
        if (_readyCheckUntil is { } until && until > DateTimeOffset.UtcNow.AddSeconds(-1)) RefreshDeploy();
        // The countdown keeps running while validation is blocked, so a new one starts as soon as
        // the current validation or search ends, then every 10 s.
        _validationDue -= delta;
        if (_validationDue <= 0 && !_validating && !Searching) { _validationDue = 10; LoadValidation(); }
    }

    private async Task ReadyCheck()
    {
        if (PartyId == null) return;
        var r = await App.Api.Post($"api/parties/{PartyId}/ready-check");
        if (r.Ok && r.Data is JsonObject d)
        {
            ApplyParty(d); // render the check now
            // A requester with a ship or seat is marked ready, and the returned party has already
            // been applied.
            if (!MyReady && Assigned(Me)) await SetReady(true); // [C1] the requester counts as ready
        }
    }

    /// [C7] Adopt the leader's shared settings. While the leader's own push is in flight nothing is
    /// adopted; a new ready check greets followers with a dialog, dismissing any previous one.
    private void SyncSettings(JsonNode party)
    {
        var settings = ApiClient.Obj(party, "settings");
        var raidType = ApiClient.Str(settings, "raidType");
        var region = ApiClient.Str(settings, "region");
        var queue = ApiClient.Str(settings, "queue");
        var maxRisk = (int)ApiClient.Num(settings, "maxRisk", 0);
        // The squad-size mode is the entry whose third item matches the member count clamped to
        // 1–4; a count of 0 picks the solo entry.
        var sizeMode = LobbyModel.Modes.First(m => m.Item3 == Math.Clamp(Members.Count, 1, 4)).Item1;
        // An unparsable or missing deadline clears the stored ready-check time, which ends the
        // refreshes in ProcessSync.
        if (DateTimeOffset.TryParse(ApiClient.Str(settings, "readyCheckUntil"), out var checkUntil))
        {
            _readyCheckUntil = checkUntil;
            var stamp = ApiClient.Str(settings, "readyCheckUntil");
            // The raw stamp is compared so each check prompts only once, and only while its
            // deadline is still ahead.
            if (stamp != _readyCheckSeen && checkUntil > DateTimeOffset.UtcNow)
            {
                _readyCheckSeen = stamp;
                if (!IsLeader && !MyReady)
                {
                    // An earlier dialog is freed before a new one opens, so only one is ever on
                    // screen.
                    _readyDialog?.QueueFree();
                    _readyDialog = UiDialog.Confirm(this, "Ready check",
                        Assigned(Me) ? "Your squad leader asks everyone to ready up (60 s)."
                            : "Your squad leader asks everyone to ready up (60 s). Pick your ship or a crew seat first.",
                        "READY", () => { if (Assigned(Me)) SetReady(true); else FocusAssign(); }, "NOT YET", false, null);
                }
            }
        }
        else _readyCheckUntil = null;
        // The leader sends its wanted queue, either chosen by hand or taken from squad size,
        // whenever the server has no raid type or a different queue. It then returns, leaving
        // adoption to the response handled in PushSettings.
        if (IsLeader)
        {
            var wanted = _modeTouched ? _mode : sizeMode;
            if (!_settingsPushing && (raidType == null || queue != wanted))
            {
                _mode = wanted;
                PushSettings();
                return;
            }
        }
        // While a push is in flight, the server's older values would overwrite the local choice,
        // so nothing is adopted.
        if (_settingsPushing) return;
        // With no queue on the server, the squad-size mode is used.
        _mode = queue ?? sizeMode;
        if (raidType != null && raidType != _raidId) PickRaid(raidType, false, false);
        // An unknown or missing region gives index -1 and leaves the dropdown as it is.
        var regionIndex = Array.IndexOf(LobbyModel.Regions, region ?? string.Empty);
        if (regionIndex >= 0 && _region.Selected != regionIndex) _region.Select(regionIndex);
        if (maxRisk != _maxRisk)
        {
            _maxRisk = maxRisk;
            // The dropdown index is clamped to 0–5, so a risk of 7 selects index 5, while _maxRisk
            // keeps 7.
            _risk.Select(Math.Clamp(maxRisk, 0, 5));
            RefreshRaidCards();
        }
    }

    /// <summary>
    /// A timer of 999 is past the 30-second threshold, so the next frame sends a heartbeat
    /// reporting "hangar".
    /// </summary>
    public override void OnHidden() => _heartbeatT = 999;

    /// [C7] Leader only: push the shared raid settings, then adopt the party the server returns.
    private async Task<bool> PushSettings()
    {
        // Followers, players without a party and queued parties cannot push.
        if (!IsLeader || PartyId == null || PartyQueued) return false;
        // The flag stays set across the await so SyncSettings does not adopt anything until the
        // server replies.
        _settingsPushing = true;
        var body = new JsonObject
        {
            ["raidType"] = _raidId, ["raidMode"] = _raidId,
            ["region"] = LobbyModel.Regions[Math.Max(0, _region.Selected)], ["queue"] = _mode
        };
        // A zero risk is left out of the body.
        if (_maxRisk > 0) body["maxRisk"] = _maxRisk;
        var r = await App.Api.Put($"api/parties/{PartyId}/settings", body);
        // The flag is cleared whether the request succeeded or not, so a failed push does not
        // block adoption.
        _settingsPushing = false;
        if (r.Ok && r.Data is JsonObject d) { _partyEtag = null; ApplyParty(d); }
        // Validation runs about 0.1 s later on the next ProcessSync, if the tab is visible and
        // nothing else is validating or searching.
        _validationDue = 0.1;
        return r.Ok;
    }
}
