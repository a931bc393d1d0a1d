/*
 * Shows the party section of the hangar deploy tab, either solo or as a squad of up to four, and
 * keeps it matched to the server's party. RefreshSlots turns the party JSON, or the solo ship when
 * there is no party, into four slot views, and only passes them to the slot cards when their
 * combined text changes. _Process keeps the slot overlay fitted between the left panel and the
 * right column. It also polls the party on a timer and the social data every 12 seconds. LoadParty
 * sends the stored etag so that a 304 costs nothing. ApplyParty stores the party, resets
 * validation when the roster changes, re-renders everything through RefreshAll, and starts the
 * queue for a leader who asked to queue once every member is ready. BuildRaidPanel builds the raid
 * cards and the region and risk pickers from game content and saved preferences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Core.Gameplay;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Hangar.Lobby;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Hangar;

// DEPLOY / PARTY hangar section: party drawer, 2×2 slot cards over the scene and the raid cards
// on the right. GET api/parties/current is polled with an etag: every 2s while matchmaking,
// 2.5s otherwise.
public partial class PartyTab : HangarTab
{
    // -- slots ----------------------------------------------------------------
    private void RefreshSlots()
    {
        // ShipGroups gives a lookup by player id holding a ship name, team and color, plus the
        // formation text shown above the slots.
        var my = ShipGroups();
        var teamOf = my.teams;
        var formation = my.line;
        _formation.Text = formation + TeamTierLine();
        int modeSize = Lobby.LobbyModel.ModeSize(_mode);
        // Because && binds tighter than ||, four slots are live unless the mode has a non-zero
        // size, the user picked it, and the player is solo or leading. For example, a solo player
        // who picks a size-2 mode gets n = 2, so slots 2 and 3 are dimmed below.
        int n = modeSize == 0 || !_modeTouched || _party != null && !IsLeader ? 4 : modeSize;
        var views = new List<Lobby.SlotView>();
        var members = Members.ToList();
        // With no party there is exactly one filled slot, slot 0, and it describes the local
        // player's selected ship.
        if (_party == null)
        {
            var ship = SelectedShipNode;
            var st = ShipsTab.ShipState(ship);
            string fuelWarn = AmmoWarning(SelectedShip);
            // Warnings are chosen in order: an ammo warning first, then "build a ship" when there
            // is no ship, then the ship state text with its "BUILT / " prefix removed. States
            // beginning with READY give no warning.
            string stateWarn = fuelWarn
                               ?? (ship == null
                                   ? "Build a ship first (Ships tab)"
                                   : st.text.StartsWith("READY", StringComparison.Ordinal)
                                       ? null
                                       : st.text.Replace("BUILT / ", string.Empty));
            views.Add(WithTier(new Lobby.SlotView(
                0, Data.PlayerId, Data.PlayerName, true, false, false,
                ship == null ? "—" : "PILOT", Api.ApiClient.Str(ship, "name"),
                ship == null ? null : "SOLO",
                UiTheme.Cyan, SlotError(Data.PlayerId, null),
                SlotWarning(Data.PlayerId, null, stateWarn),
                "SOLO · NO PARTY", UiTheme.Cyan, false, false, string.Empty)));
        }
        else
        {
            // Each member gets the slot at its own list index, so members are shown in the order
            // the server lists them.
            for (int i = 0; i < members.Count; i++)
            {
                var m = members[i];
                string pid = Api.ApiClient.Str(m, "playerId") ?? string.Empty;
                var shipId = Api.ApiClient.Str(m, "shipId");
                var crewOf = Api.ApiClient.Str(m, "crewOfPlayerId");
                string station = (Api.ApiClient.Str(m, "station") ?? "?");
                // A member with a ship is a pilot, a member crewing someone else's ship shows
                // their station, and anyone else gets a dash.
                string role = shipId != null ? "PILOT" : crewOf != null ? station.ToUpperInvariant() : "—";
                string typeLabel = null, shipLabel = null, warn = null;
                var stripe = UiTheme.TextDim;
                // Only a pilot found in the team lookup gets ship labels. A member with a ship id
                // who is missing from the lookup falls through to the crew branch or the
                // unassigned branch.
                if (shipId != null && teamOf.TryGetValue(pid, out var info))
                {
                    typeLabel = info.name;
                    shipLabel = $"SHIP {info.team} · PILOT";
                    stripe = info.color;
                    var bay = BayLine(m);
                    if (bay != null) typeLabel = info.name + " · " + bay;
                    // carried: the carrier's team is borrowed
                    var carrierId = Api.ApiClient.Str(m, "carriedByPlayerId");
                    // A carried pilot takes the carrier's team and stripe color. The carrier's
                    // name is looked up among the members and shows "?" if not found.
                    if (carrierId != null && teamOf.TryGetValue(carrierId, out var host))
                    {
                        var hostName = Api.ApiClient.Str(members.FirstOrDefault(x => Api.ApiClient.Str(x, "playerId") == carrierId), "name") ?? "?";
                        role = Loc.T("CARRIED");
                        typeLabel = Loc.F("{0} · in {1}'s bay", info.name, hostName);
                        shipLabel = $"SHIP {host.team} · {Loc.T("CARRIED")}";
                        stripe = host.color;
                    }
                    // Readiness and ammo are checked only for the local player's own slot, by
                    // finding the ship in Data.Ships. Other pilots get no ship warning here.
                    if (pid == Data.PlayerId)
                    {
                        var sNode = Data.Ships.FirstOrDefault(s => Api.ApiClient.Str(s, "id") == shipId);
                        if (sNode != null)
                        {
                            var st = ShipsTab.ShipState(sNode).text;
                            warn = AmmoWarning(shipId) ?? (st.StartsWith("READY", StringComparison.Ordinal) ? null : st.Replace("BUILT / ", string.Empty));
                        }
                    }
                }
                else if (crewOf != null)
                {
                    // The host's name comes from the member list and is "?" when the host is not
                    // in the party.
                    var host = members.Select(x => (id: Api.ApiClient.Str(x, "playerId"), name: Api.ApiClient.Str(x, "name")))
                        .FirstOrDefault(x => x.id == crewOf).name ?? "?";
                    if (teamOf.TryGetValue(crewOf, out var t))
                    {
                        typeLabel = host + "'s " + t.name;
                        shipLabel = $"SHIP {t.team} · CREW";
                        stripe = t.color;
                        // This count includes the current member, so a value above 1 means a seat
                        // clash. For example, two crew on the same host who both chose the same
                        // station each see "2 crew picked" followed by that station.
                        int sameSeat = members.Count(x =>
                            Api.ApiClient.Str(x, "crewOfPlayerId") == crewOf && Api.ApiClient.Str(x, "station") == station);
                        warn = sameSeat > 1
                            ? $"{sameSeat} crew picked {station.ToUpperInvariant()}"
                            : null;
                    }
                    else
                    {
                        typeLabel = host + "'s ship";
                        // The crew's host is not in the team lookup, meaning the host has no ship
                        // deploying, so this member is given a reason text instead of ship labels.
                        warn = Lobby.LobbyModel.Reason("host_not_deploying");
                    }
                }
                else
                {
                    warn = Lobby.LobbyModel.Reason("no_assignment");
                }
                // Presence gives the status text and color shown under the member's name.
                var (pres, pcol) = Presence(m, pid);
                views.Add(WithTier(new Lobby.SlotView(
                    i, pid, Tagged(pid, Api.ApiClient.Str(m, "name") ?? "?", Api.ApiClient.Str(m, "clanTag")), pid == Data.PlayerId,
                    Api.ApiClient.Str(m, "isLeader") == "true", Api.ApiClient.Str(m, "ready") == "true",
                    role, typeLabel, shipLabel, stripe, SlotError(pid, station),
                    SlotWarning(pid, station, warn), pres, pcol,
                    Open: false, Locked: false, Note: string.Empty)));
            }
        }
        // empty slots: modes below 4 dim the slots they don't use
        for (int k = views.Count; k < 4; k++)
        {
            // Padding always brings the list up to four views, which the card loop below needs.
            // Slots at or beyond n are locked and dimmed. Solo with n = 2 gives slot 1 open with
            // an invite hint, and slots 2 and 3 locked with a "not used in" note.
            bool dim = k >= n;
            string why = dim
                ? "not used in " + Lobby.LobbyModel.ModeLabel(_mode)
                : (_party == null ? "invite a friend or share a party code" : "code " + Api.ApiClient.Str(_party, "code"));
            views.Add(new Lobby.SlotView(k, null, string.Empty, false, false, false, string.Empty, null, null,
                UiTheme.TextDim, null, null, string.Empty, UiTheme.TextDim, Open: !dim, Locked: dim, Note: why));
        }
        // The signature is the text of every view plus the flags the cards read. If it has not
        // changed, the cards are not rebuilt, so any new input that affects the cards must show up
        // in this string.
        string sig = string.Join("|", views.Select(v => v.ToString())) + IsLeader + PartyQueued + Searching + _loadingAmmo;
        if (sig == _slotsSig) return;
        _slotsSig = sig;
        // Promote and kick post the chosen member's player id. Ammo and fuel apply to the selected
        // ship when solo and to your own party ship otherwise.
        for (int i = 0; i < 4; i++)
            _cards[i].Show(views[i], IsLeader,
                () => _ = InviteSlot(),
                pid => _ = Call($"api/parties/{PartyId}/promote", new JsonObject { ["playerId"] = pid }, null),
                pid => _ = Call($"api/parties/{PartyId}/kick", new JsonObject { ["playerId"] = pid }, null),
                FocusAssign,
                // locked while queued or searching
                PartyQueued || Searching,
                // solo: the selected ship; in a party: your own ship
                () => LoadAmmo(_party == null ? SelectedShip : Api.ApiClient.Str(Me, "shipId")),
                () => LoadFuel(_party == null ? SelectedShip : Api.ApiClient.Str(Me, "shipId")));
    }

    /// Presence is API-sourced: OFFLINE / UNAVAILABLE are never fabricated.
    private (string, Godot.Color) Presence(JsonNode m, string pid)
    {
        // The server's presence status is used when it is present. Without it, only your own slot
        // can be called online, and everyone else shows as unavailable.
        var online = Api.ApiClient.Str(Api.ApiClient.Obj(m, "presence"), "status");
        if (online != null) return PresenceText(online);
        return pid == Data.PlayerId
            ? ("ONLINE · YOU", UiTheme.Cyan)
            : ("STATUS UNAVAILABLE", UiTheme.TextDim);
    }

    /// Presence vocabulary: ONLINE / IN HANGAR / IN LOBBY / IN QUEUE / IN RAID / OFFLINE.
    internal static (string, Godot.Color) PresenceText(string p) => p.ToLowerInvariant() switch
    {
        "online" => ("ONLINE", UiTheme.Cyan),
        "in-hangar" => ("IN HANGAR", UiTheme.Cyan),
        "in-lobby" => ("IN LOBBY", UiTheme.Cyan),
        "in-queue" => ("IN QUEUE", UiTheme.Violet),
        "in-raid" => ("IN RAID", UiTheme.Violet),
        _ => ("OFFLINE", UiTheme.TextDim with { A = 0.7f }),
    };

    // -- one-click multiplayer: empty slot → invite panel with the code;
    // a direct invite needs a party first ---------
    private async Task InviteSlot()
    {
        // The friends panel opens even if creating the party failed. The code toast appears only
        // when a party exists.
        if (_party == null) await CreateParty();
        OpenFriends(true, true);
        if (_party != null)
            UiToast.Show($"Party code {Api.ApiClient.Str(_party, "code")}: share it, or INVITE a friend on the right", UiTheme.Cyan, 4f);
    }

    // -- lifecycle ------------------------------------------------------------
    public override void OnShown()
    {
        // These loads start without being awaited, so they run side by side and each re-renders
        // when its data arrives.
        LoadParty();
        LoadSocial();
        LoadClanTags();
        ResumeSearch();
        ShowStageShip();
    }

    /// <summary>
    /// Game data changed, for example ships or loadouts: the ship list is refilled and every
    /// section is redrawn.
    /// </summary>
    public override void OnDataChanged()
    {
        FillShips();
        RefreshAll();
    }

    /// <summary>
    /// Sync and social processing run even while hidden. Layout, both poll timers and search
    /// processing stop when the tab is not visible.
    /// </summary>
    public override void _Process(double delta)
    {
        ProcessSync(delta);
        ProcessSocial(delta);
        if (!IsVisibleInTree()) return;
        // The slots root spans the gap between the left panel and the right column,
        // so the ship is framed between both panels.
        if (LeftPanel != null && _rightCol != null)
        {
            // panelRight is the rightmost global x of the left panel's visible children, so the
            // slots start just past whichever child is widest.
            float panelRight = 0;
            foreach (var c in LeftPanel.GetChildren(false))
                if (c is Control cc && cc.Visible) panelRight = Mathf.Max(panelRight, (cc.GetGlobalTransform() * new Vector2(cc.Size.X, 0)).X);
            // Both panel edges are converted into the overlay's local space. The slot root then
            // sits 10 px to the right of the left panel and ends 10 px before the right column;
            // OffsetRight is negative because it is measured from the overlay's right edge.
            var inv = _overlay.GetGlobalTransform().AffineInverse();
            float left = (inv * new Vector2(panelRight, 0)).X + 10;
            float right = (inv * _rightCol.GetGlobalTransform().Origin).X;
            _slotsRoot.OffsetLeft = left;
            _slotsRoot.OffsetRight = -(_overlay.Size.X - right) - 10;
        }
        // party poll: 2s while searching or queued, 2.5s otherwise
        _partyPollT += delta;
        _socialPollT += delta;
        // The party is polled faster, every 2 s, while the party is queued or this client holds a
        // matchmaking ticket, and every 2.5 s otherwise.
        if (_partyPollT >= (PartyQueued || _ticketId != null ? 2.0 : 2.5)) { _partyPollT = 0; _ = LoadParty(); }
        if (_socialPollT >= 12) { _socialPollT = 0; _ = LoadSocial(); }
        ProcessSearch(delta);
    }

    // -- party data (etag-aware) ----------------------------------------------
    private async Task LoadParty(bool force = false)
    {
        // This guard drops any poll that arrives while a request is still in flight.
        if (_loadingParty) return;
        _loadingParty = true;
        // Passing force sends no etag, so the server returns the full body instead of a possible
        // 304.
        var (res, etag) = await Lobby.LobbyModel.SendEx(App.Api, HttpMethod.Get, "api/parties/current", null, force ? null : _partyEtag, false);
        _loadingParty = false;
        // 304 = nothing changed: no re-render.
        if (!res.Ok || res.Status == 304) return;
        // The etag is kept only with a 200 response. A 200 whose data is not an object, or any
        // other success status, is applied as "no party" and drops the player back to solo.
        _partyEtag = res.Status == 200 ? etag : null;
        ApplyParty(res.Status == 200 && res.Data is JsonObject ? res.Data : null);
    }

    private void ApplyParty(JsonNode party)
    {
        bool wasQueued = PartyQueued;
        _party = party;

        // The roster signature covers each member's player, ship, crew host, station and ready
        // flag, plus the leader id. Any change clears the slot errors and seat cache and schedules
        // a fresh validation in 0.3 s.
        var sig = party == null ? string.Empty
            : string.Join(";", Members.Select(m => $"{Api.ApiClient.Str(m, "playerId")},{Api.ApiClient.Str(m, "shipId")},{Api.ApiClient.Str(m, "crewOfPlayerId")},{Api.ApiClient.Str(m, "station")},{Api.ApiClient.Str(m, "ready")}"))
              + Api.ApiClient.Str(party, "leaderId");
        if (sig != _partySig)
        {
            _partySig = sig;
            _slotErrors.Clear();
            _seatsLoadedFor = null;
            _validationDue = 0.3;
            _validation = null;
            _validationSig = string.Empty;
        }

        if (party == null)
        {
            // Leaving a party resets the mode to Solo, unless the user picked a mode themselves.
            if (!_modeTouched) _mode = "Solo";
        }
        else
        {
            SyncSettings(party);
        }

        // The queue state from before this update is passed in, so the handler can react to the
        // party entering or leaving the queue.
        OnPartyQueueState(wasQueued);
        RefreshAll();
        // The leader chose QUEUE; the queue starts once the leader is ready and everyone else is too.
        if (_leaderIntent && IsLeader && !PartyQueued && _ticketId == null)
        {
            // If the leader is no longer ready, the queue request is dropped. Otherwise the
            // request stays in place and is checked again on every applied update until all
            // members are ready and nothing blocks deployment.
            if (!MyReady) { _leaderIntent = false; return; }
            bool allReady = Members.All(m => Api.ApiClient.Str(m, "ready") == "true");
            if (allReady && DeployBlockReason() == null) { _leaderIntent = false; StartQueue(); }
        }
    }

    private void RefreshAll()
    {
        // _codeValue is only set once the drawer UI is built, so refreshes before that do nothing.
        if (_codeValue == null) return;
        RefreshDrawer();
        RefreshSlots();
        RefreshAssign();
        RefreshDeploy();
        RefreshRaidCards();
        RefreshFriends();
    }

    private void RefreshDrawer()
    {
        bool party = _party != null;
        bool searching = Searching;
        _soloRow.Visible = !party;
        _partyRow.Visible = party;
        _codeValue.Text = Api.ApiClient.Str(_party, "code") ?? string.Empty;
        // For example: "3/4 pilots · 2 ready · you lead (you queue the squad) · IN QUEUE". It
        // reads RAID FORMED instead when the party status is InRaid.
        _partyLine.Text = party
            ? $"{Members.Count}/4 pilots · {ReadyCount} ready · {(IsLeader ? "you lead (you queue the squad)" : "leader " + Members.Select(m => Api.ApiClient.Str(m, "isLeader") == "true" ? Api.ApiClient.Str(m, "name") : null).FirstOrDefault(n => n != null))}"
              + (PartyQueued ? " · " + (Api.ApiClient.Str(_party, "status") == "InRaid" ? "RAID FORMED" : "IN QUEUE") : string.Empty)
            : "Solo: deploy alone right away, or form a squad (up to 4 pilots).";

        // CREATE/JOIN only outside a party and while not searching; JOIN needs a code.
        UiTheme.SetEnabled(_create, !party && !searching, searching ? "Cancel matchmaking first" : "Already in a party");
        // JOIN is enabled once the trimmed code has at least four characters.
        UiTheme.SetEnabled(_join, !party && _code.Text.Trim().Length >= 4 && !searching,
            searching ? "Cancel matchmaking first" : "Enter a party code (6 characters)");
        UiTheme.SetEnabled(_leave, party && !PartyQueued, "Cancel matchmaking first");
        _readyCheck.Visible = party && IsLeader;
        UiTheme.SetEnabled(_readyCheck, Members.Count > 1 && !PartyQueued, Members.Count <= 1 ? "Nobody to check yet" : "Matchmaking running");

        // Group-size choice: only the host changes it (and only before queueing); a mode the
        // squad outgrows says so in its tooltip
        bool partyEdit = (!party || IsLeader) && !searching;
        // waiting is the squad size, 1 when solo. A mode's need is compared to it for the tooltip,
        // so a mode needing 2 in a 3-member squad reads "is for 2: your squad has 3". A need of 0
        // is the ANY mode.
        int waiting = party ? Members.Count : 1;
        for (int i = 0; i < _modeButtons.Count; i++)
        {
            var (m, label, need) = Lobby.LobbyModel.Modes[i];
            _modeButtons[i].SetPressedNoSignal(m == _mode);
            // Whether a button is enabled depends only on who may edit, not on squad size. A mode
            // the squad has outgrown can still be clicked; only its tooltip warns.
            bool enable = partyEdit;
            _modeButtons[i].Disabled = !enable;
            _modeButtons[i].TooltipText = enable
                ? need == 0 ? "ANY: groups of 1–4 queue together (mixed)"
                    : need >= waiting ? $"{label}: {need} pilot{(need > 1 ? "s" : string.Empty)}"
                    : $"{label} is for {need}: your squad has {waiting}"
                : searching ? "Matchmaking running" : "The party leader picks the queue";
        }
    }

    private async Task CreateParty()
    {
        // On failure the current state is left unchanged; a successful reply is applied as the new
        // party.
        var r = await App.Api.Post("api/parties", null);
        if (r.Ok && r.Data is JsonObject) ApplyParty(r.Data);
    }

    private async Task JoinByCode(string code, Godot.Button b)
    {
        // The code is trimmed and upper-cased. Success is judged afterwards by whether a party is
        // now set, because Call either applies the reply or reloads.
        code = code.Trim().ToUpperInvariant();
        if (code.Length == 0) return;
        await Call("api/parties/join", new JsonObject { ["code"] = code }, b);
        if (_party != null)
        {
            _code.Text = string.Empty;
            UiToast.Show("Joined squad " + code, UiTheme.Cyan, 3f);
        }
    }

    private async Task Call(string path, JsonNode body, Godot.Button b, bool put = false)
    {
        // Busy wraps the request for the given button; slot actions pass no button. Pass put to
        // send a PUT instead of a POST.
        await Busy(b, async () =>
        {
            var res = put ? await App.Api.Put(path, body) : await App.Api.Post(path, body);
            // endpoints that answer with the party details apply them; refresh otherwise
            if (res.Ok && res.Data is JsonObject o && o.ContainsKey("members")) ApplyParty(res.Data);
            else await LoadParty();
        });
    }

    // -- raid-mode cards (drawer card order) + risk cap ------------------------
    private void BuildRaidPanel(VBoxContainer col)
    {
        var panel = UiTheme.VBox(5);
        var box = (FramePanel)UiTheme.PanelBox(panel);
        box.Name = "RaidSelect";
        box.Tag = "deploy // raid";
        col.AddChild(box);
        panel.AddChild(UiTheme.SectionHeader("Raid mode", "mode · region"));
        var grid = new GridContainer { Columns = 2 };
        grid.Name = "RaidCards";
        grid.AddThemeConstantOverride("h_separation", 4);
        grid.AddThemeConstantOverride("v_separation", 4);
        string saved = UiPrefs.GetString("lobby_raid", string.Empty);
        // Content yields one card per raid mode, in its own order. Clicking a card picks that
        // raid, pushes it to the party and saves it.
        foreach (var rm in GameData.Content.RaidModes.Values)
        {
            var card = new Lobby.RaidCard(rm);
            card.Pressed += () => PickRaid(rm.Id, push: true, persist: true);
            grid.AddChild(card);
            _raidCards.Add(card);
        }
        panel.AddChild(grid);
        // The starting raid is the saved choice, then standard_extraction, then the first card; it
        // is an empty string when there are no cards.
        _raidId = (_raidCards.FirstOrDefault(c => c.Id == saved) ?? _raidCards.FirstOrDefault(c => c.Id == "standard_extraction") ?? _raidCards.FirstOrDefault())?.Id ?? string.Empty;
        // raid detail lines under the cards + REGION/MAX RISK settings
        _raidInfo = UiTheme.Data(string.Empty, 10, UiTheme.TextDim);
        _raidInfo.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        panel.AddChild(_raidInfo);
        var row = UiTheme.HBox(6);
        row.AddChild(UiTheme.Data("REGION", 10, UiTheme.TextDim));
        _region = new OptionButton { Name = "Region", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, FocusMode = Control.FocusModeEnum.None };
        foreach (var rg in Lobby.LobbyModel.Regions) _region.AddItem(rg.ToUpperInvariant());
        // The saved region defaults to eu. An unknown value gives -1, which is clamped to the
        // first region.
        int ri = Array.IndexOf(Lobby.LobbyModel.Regions, UiPrefs.GetString("lobby_region", "eu"));
        _region.Select(Math.Max(0, ri));
        _region.ItemSelected += i =>
        {
            UiPrefs.Set("lobby_region", Lobby.LobbyModel.Regions[(int)i]);
            SettingsChanged();
        };
        row.AddChild(_region);
        row.AddChild(UiTheme.Data("MAX RISK", 10, UiTheme.TextDim));
        _risk = new OptionButton { Name = "MaxRisk", FocusMode = Control.FocusModeEnum.None };
        _risk.TooltipText = "Squad risk cap: raids above it are not offered (party setting)";
        _risk.AddItem("ANY");
        // Item 0 is ANY and items 1 to 5 are caps 1 to 5, so the item index equals the cap and a
        // _maxRisk of 0 means no cap.
        for (int cap = 1; cap <= 5; cap++) _risk.AddItem(cap.ToString());
        _risk.ItemSelected += i => { _maxRisk = (int)i; RefreshRaidCards(); SettingsChanged(); };
        row.AddChild(_risk);
        panel.AddChild(row);
        // The initial pick neither pushes to the party nor stores the pick.
        PickRaid(_raidId, push: false, persist: false);
    }

    /// <summary>Leader/solo: new settings → debounced validation → (party) PUT to everyone.</summary>
    private void SettingsChanged()
    {
        // Validation runs 0.2 s after the last change, so rapid clicks validate only once. Only a
        // party leader pushes settings; solo players just validate locally.
        _validationDue = 0.2;
        if (_party != null && IsLeader) PushSettings();
        RefreshDeploy();
    }

    // -- deploy phase ----------------------------------------------------------
    public DeployPhase Phase { get; private set; } = DeployPhase.Solo;
    /// <summary>Matchmaking in progress: own ticket, a member's search, or connecting.</summary>
    public bool Searching => _ticketId != null || _memberSearching || _connecting;
}
