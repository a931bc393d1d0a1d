/*
 * Builds and refreshes the assignment panel of the party tab: choosing one of my ships to pilot,
 * asking for a crew station on a squad member's ship, and granting stations on my own ship to
 * other members. BuildAssign creates the widgets once and fills the ship picker. RefreshAssign
 * then rebuilds the host picker, switches between the OWN and CREW boxes, and enables or disables
 * each button from party and matchmaking state. It ends by refreshing the carrier, ammo and seat
 * sections. Seat grants are fetched per ship by LoadSeats and kept in _seatGrants, with
 * _seatsLoadedFor marking which ship they belong to. Grant writes changes and reloads them.
 */
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Hangar.Lobby;
using Brarato.Game.Client.UI;
using Godot;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using static Godot.Control;

namespace Brarato.Game.Client.Hangar;

/// Swap my pilot seat on one of my ships for a crew seat on a squad member's ship.
/// OWN SHIP picks the ship I fly, CREW SEAT picks a squad member's ship and a station,
/// and SEATS grants squad members stations on my own ship.
public partial class PartyTab : HangarTab
{
    void BuildAssign(VBoxContainer left)
    {
        // The third value is stored in _assignHeader so that FocusAssign can press it later to
        // expand a collapsed section.
        var (section, body, assignRef) = Widgets.Section("Your ship / seat", "assignment", "lobby_assign", true);
        section.Name = "Assignment";
        _assignHeader = assignRef;
        left.AddChild(section);
        var tabs = UiTheme.HBox(2);
        _tabOwn = UiTheme.NavButton("OWN SHIP", () => SetCrewTab(false), "Fly one of your built ships (you take its pilot seat)");
        _tabCrew = UiTheme.NavButton("CREW SEAT", () => SetCrewTab(true), "Crew a station on a squad member's ship");
        foreach (var t in new[] { _tabOwn, _tabCrew })
        {
            t.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            t.CustomMinimumSize = new Vector2(0, 28);
            tabs.AddChild(t);
        }
        body.AddChild(tabs);
        _ownBox = UiTheme.VBox(4);
        _ship = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, Name = "ShipPick", TooltipText = "Your built ships in the hangar" };
        // A new ship selection updates the stage model, then the ammo for that ship, then every
        // panel.
        _ship.ItemSelected += _ => { ShowStageShip(); RefreshAmmo(SelectedShip); RefreshAll(); };
        _ownBox.AddChild(_ship);
        _shipState = UiTheme.Data(string.Empty, 11, UiTheme.TextDim);
        _shipState.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _ownBox.AddChild(_shipState);
        BuildAmmoRow(_ownBox);
        BuildFuelRow(_ownBox);
        _diagram = new ShipDiagram { CustomMinimumSize = new Vector2(0, 132), Name = "SeatDiagram" };
        _ownBox.AddChild(_diagram);
        // SelectedShip is read when the button is pressed, not when it is built, so the request
        // always carries the current picker choice.
        _assignShip = UiTheme.Button("Fly own ship", () => Call($"api/parties/{PartyId}/assignment",
            new JsonObject { ["shipId"] = SelectedShip }, _assignShip));
        _ownBox.AddChild(_assignShip);
        body.AddChild(_ownBox);
        _crewBox = UiTheme.VBox(4);
        _crewOf = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, Name = "CrewHost", TooltipText = "Squad members flying a ship" };
        _crewOf.ItemSelected += _ => RefreshAll();
        _crewBox.AddChild(_crewOf);
        var stationRow = UiTheme.HBox(2);
        // Each button's closure captures its own station. Pressing one sets _station and
        // re-renders, so only that button stays pressed.
        foreach (var station in LobbyModel.CrewStations)
        {
            var stationButton = UiTheme.NavButton(station.ToUpperInvariant(), () => { _station = station; RefreshAssign(); }, $"{station} station");
            stationButton.Name = $"Station{station}";
            stationButton.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            stationButton.CustomMinimumSize = new Vector2(0, 26);
            stationButton.AddThemeFontSizeOverride("font_size", 12);
            stationRow.AddChild(stationButton);
            _stationButtons.Add(stationButton);
        }
        _crewBox.AddChild(stationRow);
        _crewNote = UiTheme.Data(string.Empty, 11, UiTheme.TextDim);
        _crewNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _crewBox.AddChild(_crewNote);
        // Both host and station are read at press time. The server receives crewOfPlayerId plus
        // station instead of a shipId.
        _assignCrew = UiTheme.Button("Join as crew", () => Call($"api/parties/{PartyId}/assignment",
            new JsonObject { ["crewOfPlayerId"] = SelectedHost, ["station"] = _station }, _assignCrew));
        _crewBox.AddChild(_assignCrew);
        body.AddChild(_crewBox);
        // The carrier controls get the same tab row and body, so they are added after the OWN and
        // CREW boxes.
        BuildCarrier(tabs, body);
        var (seatsSection, seatsBody, _) = Widgets.Section("Seats on your ship", "crew permissions", "lobby_seats", true);
        _seatsBox = seatsSection;
        _seatsBox.Name = "Seats";
        _seatsNote = UiTheme.Data("Grant squad members a station before they can crew your ship.", 11, UiTheme.TextDim);
        _seatsNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        seatsBody.AddChild(_seatsNote);
        _seatRows = UiTheme.VBox(3);
        seatsBody.AddChild(_seatRows);
        // SEATS (slot grants) sit under the ship selection in the same column.
        left.AddChild(_seatsBox);
        // Filling the picker here gives SelectedShip a value before the first RefreshAssign runs.
        FillShips();
    }

    void SetCrewTab(bool crew)
    {
        _crewTab = crew;
        // Choosing either tab always leaves carrier mode.
        _carryTab = false;
        RefreshAssign();
    }

    void FocusAssign()
    {
        // The loadout can sit in a collapsed section: expand it, then point at the ship picker.
        if (!(_ownBox!.IsVisibleInTree() || _crewBox!.IsVisibleInTree())) _assignHeader?.EmitSignal(BaseButton.SignalName.Pressed);
        var panel = LeftPanel;
        if (panel?.GetNodeOrNull<Control>("Drawer") is { Visible: false } drawer) drawer.Visible = true;
        _ship?.GrabFocus();
    }

    /// <summary>
    /// Returns the metadata id of the chosen item. It is null when nothing is selected (Selected is
    /// -1) or the list is empty.
    /// </summary>
    string? SelectedShip => _ship?.Selected is >= 0 and var i && _ship!.ItemCount > 0 ? _ship.GetItemMetadata(i).AsString() : null;
    /// Inventory entry for the selected ship id.
    JsonNode? SelectedShipNode => Data.Ships.FirstOrDefault(s => ApiClient.Str(s, "id") == SelectedShip);
    string? SelectedHost => _crewOf?.Selected is >= 0 and var h && _crewOf!.ItemCount > 0 ? _crewOf.GetItemMetadata(h).AsString() : null;

    /// Other screens select a ship in the picker by id.
    public void SelectShip(string shipId)
    {
        if (_ship is null) return;
        // When an item matches, it forces the OWN tab and refreshes. An id that is not listed
        // leaves the selection and tab unchanged.
        for (var i = 0; i < _ship.ItemCount; i++)
            if (_ship.GetItemMetadata(i).AsString() == shipId) { _ship.Select(i); _crewTab = false; ShowStageShip(); RefreshAll(); }
    }

    /// Ship picker: ships in the hangar, plus the ship I'm assigned to even when it is deployed.
    void FillShips()
    {
        if (_ship is null) return;
        var keep = SelectedShip ?? ApiClient.Str(Me, "shipId");
        _ship.Clear();
        foreach (var s in Data.Ships)
        {
            var sid = ApiClient.Str(s, "id");
            var inHangar = ApiClient.Str(s, "status") == "Hangar";
            if (sid is null || (!inHangar && sid != ApiClient.Str(Me, "shipId"))) continue;
            var hull = ShipsTab.HullPercent(s);
            // The hull suffix appears only below 99.9%. For example, 0.85 formats as "hull 85%",
            // giving "Name  · hull 85%  · deployed" for my deployed ship.
            _ship.AddItem($"{ApiClient.Str(s, "name") ?? "?"}{(hull < 0.999f ? $"  · hull {hull:P0}" : string.Empty)}{(inHangar ? string.Empty : "  · deployed")}");
            _ship.SetItemMetadata(_ship.ItemCount - 1, sid);
            if (sid == keep) _ship.Select(_ship.ItemCount - 1);
        }
    }

    /// Inventory selection drives the stage visualization.
    void ShowStageShip()
    {
        var stage = Screen?.Stage;
        // Nothing is drawn while there is no stage or while this tab is hidden.
        if (stage is null || !IsVisibleInTree()) return;
        if (SelectedShipNode is { } s) stage.ShowShip(ShipsTab.ShipBlueprint(s));
    }

    void RefreshAssign()
    {
        if (_ship is null) return;
        var inParty = _party is not null;
        // Either queue state blocks both assignment buttons.
        var queued = PartyQueued || Searching;
        var myShip = ApiClient.Str(Me, "shipId");
        var myHost = ApiClient.Str(Me, "crewOfPlayerId");
        var keepHost = SelectedHost ?? myHost;
        _crewOf!.Clear();
        // Only other members who already have a ship can host crew.
        foreach (var m in Members.Where(m => ApiClient.Str(m, "playerId") != Data.PlayerId && ApiClient.Str(m, "shipId") is not null))
        {
            _crewOf.AddItem($"{ApiClient.Str(m, "name")}'s {ApiClient.Str(m, "shipName")}");
            _crewOf.SetItemMetadata(_crewOf.ItemCount - 1, ApiClient.Str(m, "playerId") ?? string.Empty);
            if (ApiClient.Str(m, "playerId") == keepHost) _crewOf.Select(_crewOf.ItemCount - 1);
        }
        _tabOwn!.SetPressedNoSignal(!_crewTab);
        _tabCrew!.SetPressedNoSignal(_crewTab);
        UiTheme.SetEnabled(_tabCrew, inParty, "Crew seats need a party: crew fly on a squad member's ship");
        // Outside a party the OWN tab is forced, whatever tab was chosen before.
        if (!inParty) { _crewTab = false; _tabOwn.SetPressedNoSignal(true); _tabCrew.SetPressedNoSignal(false); }
        _ownBox!.Visible = !_crewTab;
        _crewBox!.Visible = _crewTab;
        var ship = SelectedShipNode;
        var (shipLine, stateColor, issue) = ShipsTab.ShipState(ship);
        // Tells apart having no built ship at all from having ships that are none of them in the
        // hangar.
        _shipState!.Text = ship is null ? Data.Ships.Count == 0 ? "No built ship: build one in SHIPS / BUILDER." : "No ship in the hangar." : shipLine;
        _shipState.AddThemeColorOverride("font_color", stateColor);
        var atMyShip = myShip is not null && myShip == SelectedShip;
        // The diagram shows the pilot seat of the selected ship.
        _diagram!.Show(ShipsTab.ShipBlueprint(ship), $"Pilot", ship is null ? "no ship" : $"{ApiClient.Str(ship, "name")} // {(inParty ? (atMyShip ? "you fly this ship" : "pilot seat") : "solo deploy")}");
        _assignShip!.Text = "Fly own ship";
        _assignShip.Visible = inParty;
        // The button is enabled only in a party, with a selected ship, no issue from ShipState, a
        // ship that is not already mine, and no matchmaking. The tooltip names the first failing
        // condition in that order.
        UiTheme.SetEnabled(_assignShip, inParty && SelectedShip is not null && issue is null && !atMyShip && !queued, !inParty ? "Solo: the selected ship deploys directly (no party needed)" : queued ? "Matchmaking running" : SelectedShip is null ? "No ship in the hangar" : issue ?? "You already fly this ship");
        for (var i = 0; i < _stationButtons.Count; i++) _stationButtons[i].SetPressedNoSignal(LobbyModel.CrewStations[i] == _station);
        var host = SelectedHost;
        var hostMember = Members.FirstOrDefault(m => ApiClient.Str(m, "playerId") == host);
        var occupied = myHost is not null && myHost == host && ApiClient.Str(Me, "station") == _station;
        // Counts other members already on the same host and station, for the note below.
        var peers = Members.Count(m => ApiClient.Str(m, "crewOfPlayerId") == host && ApiClient.Str(m, "station") == _station && ApiClient.Str(m, "playerId") != Data.PlayerId);
        _crewNote!.Text = host is null
            ? "Nobody in the squad flies a ship yet: a member picks OWN SHIP first."
            : $"{ApiClient.Str(hostMember, "name")} must grant you a seat (SEATS on their side). Station layout of other pilots' ships is not shared by the server yet; the server checks the free {_station} stations.{(peers > 0 ? $"\n{peers} squad member(s) already on {_station.ToUpperInvariant()}." : string.Empty)}";
        UiTheme.SetEnabled(_assignCrew, inParty && host is not null && !occupied && !queued, !inParty ? "Not in a party" : queued ? "Matchmaking running" : host is null ? "No squad member flies a ship" : "You already crew this station");
        RefreshCarrier();
        RefreshAmmoRow();
        RefreshSeats();
    }

    /// Seat grants for the other squad members on my ship; hidden while a carrier takes my ship.
    void RefreshSeats()
    {
        var mine = ApiClient.Str(Me, "shipId");
        var others = Members.Where(m => ApiClient.Str(m, "playerId") != Data.PlayerId).ToList();
        // Seats are shown only in a party, with my own ship, at least one other member, and my
        // ship not carried.
        _seatsBox!.Visible = _party is not null && mine is not null && others.Count > 0 && ApiClient.Str(Me, "carriedByPlayerId") is null;
        if (!_seatsBox.Visible) return;
        // On a first show or after a ship change, the marker is set before the load starts, so
        // repeated refreshes do not start a second load. The rows are drawn later by LoadSeats.
        if (_seatsLoadedFor != mine) { _seatsLoadedFor = mine; _ = LoadSeats(mine!); return; }
        // RemoveChild before QueueFree takes old rows out at once, so new rows do not sit beside
        // them until the frame ends.
        foreach (var c in _seatRows!.GetChildren(false)) { _seatRows.RemoveChild(c); c.QueueFree(); }
        foreach (var m in others)
        {
            var pid = ApiClient.Str(m, "playerId") ?? string.Empty;
            // This member's granted stations, compared case-insensitively. A "*" entry stands for
            // every station.
            var grants = ApiClient.Arr(_seatGrants?.FirstOrDefault(g => ApiClient.Str(g, "playerId") == pid), "stations").Select(n => n?.ToString() ?? string.Empty).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            var all = grants.Contains("*");
            var row = UiTheme.HBox(3);
            row.Name = $"Seat_{ApiClient.Str(m, "name") ?? pid}";
            var emblem = new LobbyEmblem(22);
            emblem.Set(pid, ApiClient.Str(m, "name") ?? "?", false);
            row.AddChild(emblem);
            var name = UiTheme.Data(ApiClient.Str(m, "name") ?? "?", 11, UiTheme.Text);
            name.ClipText = true;
            name.CustomMinimumSize = new Vector2(78, 0);
            name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(name);
            // ALL covers every station; toggling one off leaves exactly the others.
            var allBtn = SeatChip("ALL", all, () => Grant(pid, all ? [] : ["*"]), "Any crew station");
            row.AddChild(allBtn);
            foreach (var station in LobbyModel.CrewStations)
            {
                var on = all || grants.Contains(station);
                // Builds the full set that results from pressing this chip. Under ALL it starts
                // from every station; otherwise it starts from the explicit grants without "*".
                // For example, with stations A, B and C under ALL, pressing B sends [A, C].
                var next = new HashSet<string>(all ? (IEnumerable<string>)LobbyModel.CrewStations : grants.Where(x => x != "*"), System.StringComparer.OrdinalIgnoreCase);
                if (on) next.Remove(station); else next.Add(station);
                // The chip shows the station's first letter. Its target set is fixed at render
                // time, and the rows are rebuilt after each successful grant.
                var chip = SeatChip(station[..1], on, () => Grant(pid, next.ToList()), $"{station} station");
                row.AddChild(chip);
            }
            _seatRows.AddChild(row);
        }
    }

    static Button SeatChip(string text, bool on, System.Action press, string tip)
    {
        var b = UiTheme.SmallButton(text, press, tip);
        // Multi-letter labels such as ALL get 34 px; single letters get 24 px.
        b.CustomMinimumSize = new Vector2(text.Length > 1 ? 34 : 24, 22);
        if (on)
        {
            b.AddThemeStyleboxOverride("normal", UiTheme.Box(UiTheme.Violet with { A = 0.3f }, UiTheme.Violet));
            b.AddThemeColorOverride("font_color", Colors.White);
        }
        return b;
    }

    async Task LoadSeats(string shipId)
    {
        var res = await App.Api.Get($"api/ships/{shipId}/crew");
        // A failed request or a non-array body leaves an empty grant list.
        _seatGrants = res.Ok && res.Data is JsonArray a ? a : [];
        // Rows are re-rendered only when this ship is still the one being shown.
        if (_seatsLoadedFor != shipId) return;       // a ship switch happened meanwhile
        _seatsLoadedFor = shipId;
        RefreshSeatsNow();
    }

    void RefreshSeatsNow()
    {
        // Re-render the rows with the fresh grants without re-triggering a load.
        var keep = _seatsLoadedFor; RefreshSeats(); _seatsLoadedFor = keep;
    }

    async Task Grant(string playerId, List<string> stations)
    {
        var ship = ApiClient.Str(Me, "shipId");
        if (ship is null) return;
        // An empty list removes the member's seat with DELETE. Otherwise the whole station list is
        // sent with PUT.
        var res = stations.Count == 0
            ? await App.Api.Delete($"api/ships/{ship}/crew/{playerId}")
            : await App.Api.Put($"api/ships/{ship}/crew/{playerId}", new JsonObject { ["stations"] = new JsonArray(stations.Select(s => (JsonNode)s).ToArray()) });
        // Only success reloads and redraws the grants. On failure the rows keep their previous
        // state.
        if (res.Ok) await LoadSeats(ship);
    }

    /// <summary>
    /// The timer's second argument makes it run while the tree is paused; the remaining arguments
    /// keep it on idle frames and under time scale.
    /// </summary>
    async Task Wait(double s) => await ToSignal(GetTree().CreateTimer(s, true, false, false), SceneTreeTimer.SignalName.Timeout);

    static IEnumerable<T> FindAll<T>(Node root) where T : Node
    {
        // Lazy depth-first walk. Each node is yielded before its own descendants.
        foreach (var c in root.GetChildren(false)) { if (c is T t) yield return t; foreach (var f in FindAll<T>(c)) yield return f; }
    }

    async Task<bool> Until(System.Func<bool> cond, double timeout)
    {
        // The loop counts elapsed time in 0.25 s steps instead of measuring it. With timeout 1,
        // cond is checked at 0, 0.25, 0.5, 0.75, 1.0 and 1.25, and false is returned at 1.25 when
        // cond still fails.
        for (var t = 0.0; !cond(); t += 0.25)
        {
            if (t > timeout) return false;
            await Wait(0.25);
        }
        return true;
    }
}
