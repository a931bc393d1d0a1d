using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Core.Gameplay;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Hangar.Lobby;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>Page 3: squad, type, options, readiness and the big #1 button.</summary>
public partial class PartyTab : HangarTab
{
    /// <summary>Who is allowed to act on the shared squad. Redo races must not reopen editing or queueing while matchmaking/readying.</summary>
    private void RefreshRaidCards()
    {
        // Editing and queueing are open only to a solo pilot or the party leader, and never while
        // a search runs.
        var canAct = (_party == null || IsLeader) && !Searching;
        foreach (var card in _raidCards)
        {
            // A _maxRisk of 0 means no cap. A card above the cap is disabled and dimmed to 0.4
            // alpha.
            var over = _maxRisk > 0 && card.Risk > _maxRisk;
            var fits = card.Mode.AllowedQueues.Any(q => q.ToString() == _mode);
            // A card whose mode does not fit the current queue stays clickable and is only dimmed
            // to 0.6. DeployBlockReason then explains the mismatch.
            card.Disabled = !canAct || over;
            card.Modulate = over ? new Color(1, 1, 1, 0.4f)
                : fits ? Colors.White : new Color(1, 1, 1, 0.6f);
            card.MouseDefaultCursorShape = card.Disabled ? CursorShape.Forbidden : CursorShape.PointingHand;
            // legality (solo/duo/squad, both modes) lives in the card's hover,
            // not a chip: the queue buttons mean it now (the server still
            // checks -- the server is the authority and always says why).
            card.TooltipText = card.BaseTip + (fits ? "" : Loc.F("\n\nNot open to {0}", LobbyModel.ModeLabel(_mode))) +
                (!canAct ? (Searching ? "\n\nMatchmaking running" : "\n\nThe party leader picks the raid")
                    : over ? $"\n\nAbove the squad's max risk ({_maxRisk})" : "");
        }
        _region.Disabled = !canAct;
        // Max risk exists only on a party, so a solo pilot never gets the selector.
        _risk.Disabled = !canAct || _party == null;
        _risk.TooltipText = _party == null ? "Max risk is a party setting"
            : !canAct ? "The party leader sets the max risk"
            : "Squad risk cap: raids above it are not offered";
    }

    /// <summary>Selects one raid type and fills its description.</summary>
    private void PickRaid(string id, bool persist = true, bool push = true)
    {
        _raidId = id;
        // The pick is stored per pilot even in a party, where the leader's pushed settings decide
        // the queue.
        if (persist) UiPrefs.Set("lobby_raid", id); // solo or party, this pilot's pick
        foreach (var c in _raidCards)
        {
            // This sets the pressed state without emitting a signal, so only the picked card ends
            // up pressed.
            c.SetPressedNoSignal(c.Id == id);
            c.QueueRedraw();
        }
        var card = _raidCards.FirstOrDefault(c => c.Id == id);
        if (card != null)
        {
            var ops = card.Mode;
            _raidInfo.Text = Loc.T(ops.Description) + "\n"
                + Loc.F("OBJECTIVE {0} · PvP {1:P0} · loot ×{2:0.0} · layouts: {3}",
                    Loc.T(ops.Objective.Description), ops.PvpPressure, ops.LootMultiplier,
                    string.Join(", ", ops.Layouts.Select(OpsModel.RaidName)));
        }
        // push=false skips SettingsChanged and only redraws the dock.
        if (push) SettingsChanged(); else RefreshDeploy();
    }

    // --- THE dock: status + one big DEPLOY (it *is* the button) ----
    private void BuildDeployDock(Control overlay)
    {
        var box = UiTheme.VBox(4);
        var panel = (FramePanel)UiTheme.PanelBox(box);
        panel.Name = "DeployDock"; panel.Tag = "deploy";
        panel.AnchorLeft = panel.AnchorRight = 1f;
        panel.AnchorTop = panel.AnchorBottom = 1f;
        // Offsets are taken from the bottom-right anchor: the panel is 318 wide and 118 tall, and
        // it grows up and left.
        panel.OffsetLeft = -318f; panel.OffsetTop = -118f; // width pinned: the ID badge overlays the corner
        panel.GrowHorizontal = Control.GrowDirection.Begin;
        panel.GrowVertical = Control.GrowDirection.Begin;
        overlay.AddChild(panel);
        _deployStatus = UiTheme.Data("", 12, UiTheme.Cyan);
        _deployStatus.Name = "DeployStatus"; _deployStatus.ClipText = true;
        box.AddChild(_deployStatus);

        var row = UiTheme.HBox(6);
        _deploy = UiTheme.ActionButton("DEPLOY", UiTheme.Accent, () => OnDeployPressed());
        _deploy.Name = "DeployButton";
        _deploy.CustomMinimumSize = new Vector2(0, 56);
        _deploy.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _deploy.AddThemeFontSizeOverride("font_size", 21);
        _deploy.ClipText = true;
        row.AddChild(_deploy);
        _cancel = UiTheme.ActionButton("CANCEL", UiTheme.Red, () => CancelQueue(), "Leave the matchmaking queue");
        _cancel.Name = "CancelSearch";
        _cancel.CustomMinimumSize = new Vector2(92, 56);
        _cancel.AddThemeFontSizeOverride("font_size", 14);
        row.AddChild(_cancel);
        box.AddChild(row);

        _deployDetail = UiTheme.Data("", 10, UiTheme.TextDim);
        _deployDetail.Name = "DeployDetail"; _deployDetail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        box.AddChild(_deployDetail);
    }

    /// <summary>Why the queue cannot start right now; null = good to go. The first
    /// thing the pilot gets told, instead of a server rejection after a good second.</summary>
    private string DeployBlockReason()
    {
        // An empty id means no raid cards were loaded.
        if (_raidId.Length == 0) return "No raid types (content/raids.json)";
        var card = _raidCards.FirstOrDefault(c => c.Id == _raidId);
        if (card != null && !card.Mode.AllowedQueues.Any(q => q.ToString() == _mode))
            return Loc.F("{0} is open to {1} only", card.Title,
                string.Join(" / ", card.Mode.AllowedQueues.Select(q => LobbyModel.ModeLabel(q.ToString()))));
        // Solo counts as a headcount of 1. This size is the mode's required size, not the member
        // count.
        int size = LobbyModel.ModeSize(_mode), have = _party == null ? 1 : Members.Count; // and headcount
        if (_party == null)
        {
            if (SelectedShip == null) return Data.Ships.Count == 0
                ? "Build a ship first (SHIPS / BUILDER)" : "No ship in the hangar";
            if (ShipsTab.ShipState(SelectedShipNode).block is { } blocked)
                return blocked; // the left rail's banner/badge explains render & parts gaps
        }
        // A size of 0 skips the headcount check entirely.
        if (size != 0 && size != have)
            return size > have
                ? $"{LobbyModel.ModeLabel(_mode)} needs {size} pilots ({have}/{size}): invite, or pick {LobbyModel.Modes.First(m => m.Item3 == have).Item2} / ANY"
                : $"Your squad has {have}: pick {LobbyModel.Modes.First(m => m.Item3 == have).Item2} or ANY";
        // Headcount is checked before leadership, so a member of a mis-sized squad sees the size
        // message first.
        if (_party != null && !IsLeader) return "Only the party leader starts matchmaking";
        if (_party != null && !Assigned(Me)) return "Choose your ship or a crew seat first";
        var gate = PartyVerdict();
        if (gate.Blocks && gate.Text != null) return gate.Text;
        // This counts members with at least one error-severity reason other than not_ready.
        int blockedMembers = ApiClient.Arr(_validation, "members").Count(m =>
            ApiClient.Arr(m, "reasons").Any(r => ApiClient.Str(r, "severity") == "error"
            // not-ready members cannot queue anyway: the ready roster above
            // says so, and the block reason already names the first of them
            && ApiClient.Str(r, "code") != "not_ready"));
        return blockedMembers > 0
            ? $"Server check: {blockedMembers} slot{(blockedMembers > 1 ? "s" : "")} cannot deploy (see the cards)"
            : null;
    }

    /// <summary>Reads the squad -> one state and one obvious button (PARTY TAB UX
    /// CONTRACT in DEV.md): not ready -> READY; a teammate must be told -> WAITING
    /// (a second press un-readies immediately); everyone ready -> DEPLOY. The
    /// server validates the same things, so a button that says yes here can never
    /// be refused for a readiness reason.</summary>
    private void RefreshDeploy()
    {
        if (_deploy == null) return;
        // Here size is the party's member count, which RefreshDeploy uses for "ready/size".
        int size = _party == null ? 1 : Members.Count, ready = ReadyCount;
        var card = _raidCards.FirstOrDefault(c => c.Id == _raidId);
        // the queue's charter is vocabulary everywhere else ("DOMINION · IRONHOLD
        // · EU", tile 'NEXT RAID' chip), not the test-data word 'raid'
        string q = $"{LobbyModel.ModeLabel(_mode)} · {(card?.Title ?? "?").ToUpperInvariant()} · {LobbyModel.Regions[Mathf.Max(0, _region.Selected)].ToUpperInvariant()}";
        string label, tip = "", status;
        bool ok;
        var accent = UiTheme.Violet;
        string block = DeployBlockReason();
        // The branches are ordered by priority: connecting, then searching, then member states,
        // then leader states.
        if (_connecting)
        {
            Phase = DeployPhase.Connecting;
            accent = UiTheme.Green; // a match was found: the click already paid off
            status = "RAID FOUND · JOINING SERVER"; label = "CONNECTING…"; ok = false;
        }
        else if (Searching)
        {
            Phase = DeployPhase.Searching;
            // For example, _searchT 125.7 shows as "SEARCHING 2:05".
            string elapsed = $"SEARCHING {(int)_searchT / 60}:{(int)_searchT % 60:00}";
            status = "SEARCHING · " + q; label = elapsed; tip = "Matchmaking is running"; ok = false;
            accent = UiTheme.Cyan;
        }
        else if (_party != null && !IsLeader)
        {
            if (!MyReady)
            {
                // A member without a ship or seat gets a disabled READY button.
                Phase = Assigned(Me) ? DeployPhase.Ready : DeployPhase.Blocked;
                ok = Assigned(Me);
                status = $"{ready}/{size} READY · leader deploys";
                label = "READY";
                tip = ok ? "Tell the squad you are ready" : "Choose your ship or a crew station first";
                // half-ready squad = still the green outcome button: a missing
                // teammate must not recolor the member's only deploy control
                // (amber = 'you cannot act' everywhere else)
                accent = UiTheme.Green;
            }
            else
            {
                Phase = DeployPhase.Waiting; ok = true;
                status = "You are ready · " + q;
                label = $"WAITING FOR SQUAD {ready}/{size}";
                tip = "Press to un-ready"; accent = UiTheme.Cyan;
            }
        }
        else if (_party != null && _leaderIntent && MyReady)
        {
            Phase = DeployPhase.Waiting;
            status = "Deploys when all are ready · " + q;
            label = $"WAITING FOR SQUAD {ready}/{size}"; tip = "Press to stop (un-ready)"; ok = true;
            accent = UiTheme.Cyan; // matches the no-intent WAITING state: teammates outstanding
        }
        else
        {
            // This covers solo pilots and leaders who either have not pressed yet or have since
            // un-readied.
            Phase = block == null ? DeployPhase.Deploy : DeployPhase.Blocked;
            ok = block == null;
            status = _party == null ? q : $"{ready}/{size} READY · {q}";
            label = "DEPLOY";
            tip = block ?? (_party != null && !Members.All(m => ApiClient.Str(m, "ready") == "true")
                ? "Ready up and deploy once the squad is ready" : "Start matchmaking");
        }
        _deploy.Text = label;
        UiTheme.SetEnabled(_deploy, ok, tip);
        if (ok) _deploy.TooltipText = tip;
        Recolor(_deploy, accent);
        // the queue countdown is LIVE: it is published before the members have
        // even joined the server, so a read-time number made the OTHER PILOTS
        // believe the queue had restarted
        if (_readyCheckUntil is { } until && until > System.DateTimeOffset.UtcNow && !Searching)
        {
            // The value is recomputed against UtcNow on each refresh and truncated. For example,
            // 95 s left shows as "1:35".
            int left = (int)(until - System.DateTimeOffset.UtcNow).TotalSeconds;
            status = $"READY CHECK {left / 60}:{left % 60:00} · {status}";
        }
        _deployStatus.Text = status;
        // Every pilot sees CANCEL while searching, but it is enabled only where this client holds
        // the ticket id.
        _cancel.Visible = Searching && !_connecting; // only the leader can cancel
        UiTheme.SetEnabled(_cancel, !(_ticketId == null), "Only the party leader can cancel matchmaking");
        // the dock line mirrors the button: the block reason when clicking
        // would fail, a reminder otherwise
        _deployDetail.Text = _dockMsg ?? (Phase == DeployPhase.Blocked ? (_party == null || IsLeader ? block ?? tip : tip)
            : Phase == DeployPhase.Searching && _ticketId == null ? "Your leader queued the squad."
            : "Ships lost in a raid stay lost: extract to keep them.");
        _deployDetail.AddThemeColorOverride("font_color", _dockMsg != null ? _dockMsgColor
            : Phase == DeployPhase.Blocked ? UiTheme.Amber : UiTheme.TextDim);
    }

    /// <summary>Recolour the Deploy button for its state. Tints the whole button
    /// (fill + border + text) around the accent passed in, in place, so a refresh
    /// does not have to rebuild the button -- and so the accent mapping stays the
    /// caller's business (one HUD accent per state).</summary>
    private static void Recolor(Button b, Color accent)
    {
        // The accent is cached in node metadata so an unchanged state skips rebuilding the
        // styleboxes. The Transparent default makes the first call always style the button.
        var at = (Color)b.GetMeta("accent", Colors.Transparent);
        if (at == accent) return;
        b.SetMeta("accent", accent);
        var normal = UiTheme.Box(accent with { A = 0.18f }, accent with { A = 0.9f }, 1, 0, 18); normal.BorderWidthBottom = 3;
        var hover = UiTheme.Box(accent with { A = 0.32f }, accent.Lightened(0.25f), 1, 0, 18); hover.BorderWidthBottom = 3;
        b.AddThemeStyleboxOverride("normal", normal);
        b.AddThemeStyleboxOverride("hover", hover);
        b.AddThemeStyleboxOverride("pressed", UiTheme.Box(accent with { A = 0.45f }, accent.Lightened(0.4f), 2, 0, 18));
        b.AddThemeStyleboxOverride("disabled", UiTheme.Box(accent with { A = 0.07f }, accent with { A = 0.35f }, 1, 0, 18));
        b.AddThemeColorOverride("font_color", accent.Lightened(0.55f));
        b.AddThemeColorOverride("font_disabled_color", accent.Lightened(0.3f) with { A = 0.75f });
    }

    private void OnDeployPressed()
    {
        _dockMsg = null;
        switch (Phase)
        {
            // The ship is prepared first, and the ready flag is sent only once preparation passes
            // or the pilot confirms.
            case DeployPhase.Ready: PrepareShip(() => SetReady(true)); break;
            case DeployPhase.Waiting:
                // Clearing the intent stops the squad from queueing automatically once the others
                // are ready.
                _leaderIntent = false; _ = SetReady(false); break;
            case DeployPhase.Deploy when _party == null: PrepareShip(StartQueue); break;
            case DeployPhase.Deploy:
                // The intent is set before the check. RefreshDeploy then shows WAITING, and the
                // squad queues once everyone is ready.
                _leaderIntent = true; // the leader readies the squad, then the queue starts
                if (MyReady && Members.All(m => ApiClient.Str(m, "ready") == "true"))
                {
                    // Everyone is already ready, so the queue starts now and the intent is dropped
                    // so it cannot start a second time.
                    _leaderIntent = false;
                    _ = StartQueue();
                }
                else if (!MyReady) PrepareShip(() => SetReady(true)); // leader stepped back, presses again
                else RefreshDeploy(); // teammates outstanding: the next poll queues the squad
                break;
        }
    }

    /// <summary>Before a ship goes on the wire, the player must have seen what
    /// that ship is missing. Readying up runs the server check first, fills the
    /// hull with ammo where it is empty or short, and loads jump fuel; a ship
    /// that still lacks fuel asks the pilot before it deploys.</summary>
    private async Task PrepareShip(System.Func<Task> go)
    {
        // A press during an ongoing preparation is ignored, and go is not called for it.
        if (_preparing) return;
        // In a party, the ship comes from this pilot's member record rather than the local
        // selection.
        string ship = _party == null ? SelectedShip
            : ApiClient.Str(Me, "shipId");
        bool fuelOk = true;
        _preparing = true;
        try
        {
            // the server gate first: a ship that cannot pass the arena
            // (missing render, a wire install) never gets a queue promise
            if (!_validating) await LoadValidation();
            // Ammo is reloaded when the ship has none at all or is listed as short.
            if (ship != null && (AmmoWarning(ship) == "No ammo loaded" || _ammoGap.Contains(ship))) await LoadAmmo(ship);
            // fuelOk stays true when the ship needs no fuel.
            if (ship != null && FuelNeed(ship) != null) fuelOk = await LoadFuel(ship);
        }
        finally { _preparing = false; }
        // The awaits may outlast the tab, so stop if this node was freed or left the tree.
        if (!IsInstanceValid(this) || !IsInsideTree()) return;
        if (!fuelOk)
        {
            // no fuel = you cannot extract = you would die with the ship.
            // Say so first: let the pilot queue anyway (and earn a charred
            // wreck) or stop and go buy the fuel
            UiDialog.Confirm(this, "No jump fuel",
                "This ship does not carry enough jump fuel cells to extract: "
                + "you could not leave the raid with your loot. Buy fuel cells from "
                + "the outfitter (TRADERS) first.",
                "Deploy anyway", () => go(), "Cancel", true);
            return;
        }
        await go();
    }

    private async Task SetReady(bool ready)
    {
        // Without a party there is no ready flag to set.
        if (PartyId == null) return;
        var r = await LobbyModel.Send(App.Api, HttpMethod.Post,
            $"api/parties/{PartyId}/ready", new JsonObject { ["ready"] = ready });
        // On failure the leader's intent is dropped, so a failed ready cannot later turn into a
        // queue start. The party is then reloaded to resync.
        if (r.Ok && r.Data is JsonObject) ApplyParty(r.Data);
        else
        {
            _leaderIntent = false;
            ShowServerError(r);
            await LoadParty(false);
        }
    }

    private async Task StartQueue()
    {
        // This guard prevents a double submit from two presses or an automatic start racing a
        // click.
        if (_startingQueue || Searching) return;
        _startingQueue = true;
        _slotErrors.Clear();
        _dockMsg = null; // a fresh attempt clears the last one's complaint
        // Both calls send the same protocolVersion, so keep the two values in step.
        var body = new JsonObject { ["raidType"] = _raidId, ["raidMode"] = _raidId, ["queue"] = _mode, ["region"] = LobbyModel.Regions[Mathf.Max(0, _region.Selected)], ["protocolVersion"] = 19 };
        if (_party == null && SelectedShip is { } ship) body["shipId"] = ship; // solo target
        // The button stays disabled until a later refresh recomputes the state.
        _deploy.Disabled = true;
        ApiResult r;
        if (_party == null)
            r = await LobbyModel.Send(App.Api, HttpMethod.Post, "api/matchmaking/tickets", body);
        else
        {
            // party: push the now-settled queue settings, then ONE queue call
            await PushSettings();
            r = await LobbyModel.Send(App.Api, HttpMethod.Post,
                $"api/parties/{PartyId}/queue", new JsonObject { ["protocolVersion"] = 19 });
        }
        _startingQueue = false;
        if (r.Ok)
        {
            _ticketId = ApiClient.Str(r.Data, "ticketId", "id");
            _searchT = 0; _pollT = 0;
            UiPrefs.Set("lobby_ticket", $"{Data.PlayerId}:{_ticketId}"); // view reloads resume, and silent logouts revoke
            HandleTicket(r.Data); // maybe found right away (or left via a refresh)
        }
        else ShowServerError(r);
        // The party is reloaded on success and failure alike, so readiness and ticket state match
        // the server.
        await LoadParty(false);
        RefreshAll();
    }
}
