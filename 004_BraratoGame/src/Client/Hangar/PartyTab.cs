/*
 * Drives the per-ship ammo and jump-fuel warning rows of the hangar party tab. The build methods
 * create each row once. RefreshAmmo caches a ship's summed loaded/capacity from its loadout
 * inventory. The two Refresh*Row methods read that cache and the validation result to set
 * visibility, text and button state. LoadAmmo and LoadFuel read the stash, post inventory
 * transfers, then refresh the ammo cache and trigger re-validation; their busy flags block
 * overlapping runs and disable the buttons meanwhile, and both end with RefreshAll so the rows
 * pick up the new state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Godot;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;

namespace Brarato.Game.Client.Hangar;

/// <summary>Hangar tab — PARTY &amp; SOCIAL: party management + matchmaking, ship assignment on a
/// structural diagram, and the friends list.</summary>
public partial class PartyTab : HangarTab
{
    // Per-ship loadout ammo bar: a ship whose weapon groups carry no rounds launches EMPTY
    // (raids install the loadout, not the stash).
    HBoxContainer _ammoRow;
    HBoxContainer _ammoLinks;
    Label _ammoWarn, _ammoLinksText;
    Button _loadAmmo;
    string _missingAmmo;            // ammo item the loadout wants but the stash lacks
    /// <summary>
    /// Busy flag for LoadAmmo: set for the whole run and cleared in its finally block, so repeated
    /// clicks return early and the button stays disabled with "Loading…".
    /// </summary>
    bool _loadingAmmo;

    // Jump fuel: an emergency jump burns cells from the ship's loadout by tonnage;
    // a ship whose hold is short CANNOT extract. LOAD FUEL moves cells from the stash.
    HBoxContainer _fuelRow;
    Label _fuelWarn;
    Button _loadFuel, _buyFuel;
    /// <summary>
    /// _loadingFuel guards LoadFuel the same way; _fuelMissing is set when a LoadFuel run found no
    /// cells or fewer than needed, and it controls the BUY button on the fuel row.
    /// </summary>
    bool _loadingFuel, _fuelMissing;

    // Ship / crew assignment.
    OptionButton _ship;
    OptionButton _crewOf;
    Button _assignShip, _assignCrew;
    Button _tabOwn, _tabCrew;
    VBoxContainer _ownBox, _crewBox, _seatsBox, _seatRows;
    bool _crewTab;
    ShipDiagram _diagram;
    Label _shipState, _crewNote, _seatsNote;
    Button _assignHeader;
    string _seatsLoadedFor;
    Button _tabCarry, _dock;
    VBoxContainer _carryBox;
    OptionButton _carrier;
    Label _carryNote;
    bool _carryTab;

    // Party.
    JsonNode _party;
    bool _modeTouched;
    double _partyPollT, _socialPollT;
    bool _loadingParty;
    Label _partyLine, _codeValue, _formation;
    LineEdit _code;
    Button _create, _join, _leave, _copy, _readyCheck;
    HBoxContainer _soloRow, _partyRow;
    Control _slotsRoot, _overlay;
    const float DockHeight = 118f;

    // Deploy / matchmaking.
    OptionButton _region;
    Label _raidInfo;
    Button _deploy, _cancel;
    Label _deployStatus, _deployDetail;
    string _ticketId;
    double _searchT, _pollT;
    bool _polling, _connecting, _leaderIntent, _memberSearching, _startingQueue;
    string _dockMsg;
    UiDialog _rejectDialog, _readyDialog;
    OptionButton _risk;
    bool _preparing;

    // Friends.
    VBoxContainer _rightCol;
    FramePanel _friendsPanel;
    VBoxContainer _friendsBody, _pending, _friendRows;
    Button _friendsToggle, _addFriend;
    LineEdit _search;
    Label _friendsFoot;
    bool _inviteHint;

    string _partyEtag;
    /// <summary>
    /// Validation result that FuelNeed scans: a "members" array whose entries carry a shipId and a
    /// "reasons" list of code/message objects.
    /// </summary>
    JsonNode _validation;
    bool _validating, _settingsPushing;
    int _maxRisk;
    DateTimeOffset? _readyCheckUntil;
    string _readyCheckSeen;

    void BuildAmmoRow(VBoxContainer box)
    {
        // Row = bar with the LOAD AMMO button (visible only when the loadout holds nothing).
        _ammoRow = UiTheme.HBox(6);
        _ammoRow.Name = "AmmoRow";
        _ammoWarn = UiTheme.Data(string.Empty, 11, UiTheme.Amber);
        _ammoWarn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _ammoWarn.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _ammoWarn.MouseFilter = Control.MouseFilterEnum.Pass;
        _ammoWarn.TooltipText =
            "Ships launch with what is in their weapon magazines (the loadout), not with the ammo in your stash.\n" +
            "No ammo loaded = the guns are empty in the raid. LOAD AMMO moves compatible rounds from the stash into every magazine (up to capacity).\n" +
            "Manual: INVENTORY → pick the ship → drop ammo on WEAPON LOADOUT.";
        _ammoRow.AddChild(_ammoWarn);
        _loadAmmo = UiTheme.ActionButton("≡ LOAD AMMO", UiTheme.Amber, () => _ = LoadAmmo(SelectedShip),
            "Fill every weapon magazine of this ship from your stash");
        _loadAmmo.Name = "LoadAmmo";
        _loadAmmo.CustomMinimumSize = new Vector2(132, 30);
        _loadAmmo.AddThemeFontSizeOverride("font_size", 13);
        _ammoRow.AddChild(_loadAmmo);
        box.AddChild(_ammoRow);

        // Links row (only while ammo is missing): BUY (Traders shop) / CRAFT OPEN (crafting tab
        // with the missing ammo's recipe searched).
        _ammoLinks = UiTheme.HBox(6);
        _ammoLinks.Name = "AmmoLinks";
        _ammoLinksText = UiTheme.Data(string.Empty, 10, UiTheme.Amber);
        _ammoLinks.AddChild(_ammoLinksText);
        _ammoLinks.AddChild(UiTheme.SmallButton("CRAFT ▸", () =>
            {
                Screen.ShowTab<CraftingTab>();
                Screen.Tab<CraftingTab>().Find(HangarData.ItemName(_missingAmmo ?? "ammo"));
            },
            "Open Crafting with the missing ammo"));
        _ammoLinks.AddChild(UiTheme.SmallButton("BUY ▸", () => Screen.ShowTab<TradersTab>(),
            "Open Traders (ammo is sold by the outfitters)"));
        _ammoLinks.Visible = false;
        box.AddChild(_ammoLinks);
    }

    // What the bar shows for a ship: loaded-but-low reads differently from nothing loaded.
    string AmmoWarning(string shipId)
    {
        // No bar when there is no ship, no cached ammo entry yet, or no ammo-bearing capacity at
        // all.
        if (shipId is null || !_ammo.TryGetValue(shipId, out var a) || a.Capacity <= 0) return null;
        // The low threshold is a quarter of capacity by integer division: with capacity 100 and 20
        // loaded, 20 < 25 gives "Low ammo 20/100"; with 25 loaded it gives null. With capacity 3
        // the threshold is 0, so a partly loaded ship never reads as low.
        if (a.Loaded > 0) return a.Loaded < a.Capacity / 4 ? $"Low ammo {a.Loaded}/{a.Capacity}" : null;
        return "No ammo loaded";
    }

    // One ship's loadout ammo state (/api/inventory?location=ship:<id>): which weapon
    // groups exist (the per-ship diagram) and how loaded they are.
    async Task RefreshAmmo(string shipId)
    {
        if (shipId is null) return;
        var r = await EconApi.Quiet(HttpMethod.Get, "api/inventory?location=ship:" + shipId);
        if (!r.Ok) return;
        // Ammo-bearing weapon groups only (ammoItemId set): power plants carry none and
        // counting their 1/1 groups used to hide a genuinely empty ship.
        var guns = r.Data.Obj("loadout").Arr("groups").Where(g => g.Str("ammoItemId") is not null).ToList();
        var key = (Loaded: (int)guns.Sum(g => g.Num("loaded")), Capacity: (int)guns.Sum(g => g.Num("capacity")));
        // _ammoGap marks a ship where any single group is empty, even if the total is not low:
        // groups 0/40 and 40/40 sum to 40/80, which AmmoWarning does not flag (40 ≥ 20), yet the
        // ship still lands in the gap set.
        if (guns.Any(g => g.Num("loaded") <= 0 && g.Num("capacity") > 0)) _ammoGap.Add(shipId);
        else _ammoGap.Remove(shipId);
        // The cache is written, and the diagram re-rendered, only when the totals change, so
        // repeated refreshes with the same numbers cost no redraw.
        if (!_ammo.TryGetValue(shipId, out var old) || old != key)
        {
            _ammo[shipId] = key;
            _slotsSig = string.Empty;       // re-render the diagram with the new bars
            RefreshAll();
        }
    }

    void RefreshAmmoRow()
    {
        string warn = AmmoWarning(SelectedShip);
        bool inHangar = SelectedShipNode.Str("status") == "Hangar";
        // The bar shows only for a ship whose status is "Hangar", even when a warning exists.
        _ammoRow.Visible = warn is not null && inHangar;
        _ammoWarn.Text = warn is null ? string.Empty : "⚠ " + warn;
        UiTheme.SetEnabled(_loadAmmo, !_loadingAmmo && !PartyQueued && !Searching, _loadingAmmo ? "Loading…" : "Matchmaking running");
        // Puts back the normal tooltip once the button is enabled again.
        if (!_loadAmmo.Disabled) _loadAmmo.TooltipText = "Fill every weapon magazine of this ship from your stash";
        _ammoLinks.Visible = _ammoRow.Visible && _missingAmmo is not null;
        _ammoLinksText.Text = _missingAmmo is null ? string.Empty : "No " + HangarData.ItemName(_missingAmmo) + " in stash:";
    }

    // Fill the ship's magazines from the stash, ammo item by ammo item, up to each
    // magazine's capacity; the API's overflow rejection is the referee either way.
    async Task LoadAmmo(string shipId)
    {
        if (shipId is null || _loadingAmmo) return;
        _loadingAmmo = true;
        // Refreshing before the first await shows the disabled "Loading…" state during the network
        // calls.
        RefreshAmmoRow();
        try
        {
            var guns = await EconApi.Quiet(HttpMethod.Get, "api/inventory?location=ship:" + shipId);
            var stash = await EconApi.Quiet(HttpMethod.Get, "api/inventory?location=stash");
            if (!guns.Ok || !stash.Ok)
            {
                UiToast.Show("Cannot read the loadout: " + (guns.Ok ? stash.Error : guns.Error), UiTheme.Red, 4f);
                return;
            }
            // Stash stacks of the same itemId are summed, so several partial stacks count as one
            // supply.
            var have = new Dictionary<string, int>();
            foreach (var it in stash.Data.Arr("items"))
                if (it.Str("itemId") is { } id) have[id] = have.GetValueOrDefault(id) + (int)it.Num("count");
            // Groups that share an ammo item are pooled: magazines at 10/50 and 30/30 of one item
            // give room 80 − 40 = 40, clamped at 0 so an overfilled pool never asks for a negative
            // amount.
            var need = guns.Data.Obj("loadout").Arr("groups")
                .Where(g => g.Str("ammoItemId") is not null)
                .GroupBy(g => g.Str("ammoItemId"))
                .Select(g => (Item: g.Key, Room: (int)Math.Max(0, g.Sum(x => x.Num("capacity")) - g.Sum(x => x.Num("loaded"))))).ToList();
            var loaded = new List<string>();
            var missing = new List<string>();
            foreach (var (item, room) in need)
            {
                // With room 40 and 25 in the stash, n is 25 and one transfer moves all 25.
                int n = Math.Min(room, have.GetValueOrDefault(item));
                // The full-magazine check comes before the stock check, so a full item is never
                // reported as missing even when the stash has none.
                if (room <= 0) continue;      // this magazine is full already: not reported as missing
                if (n <= 0) { missing.Add(item); continue; }
                var r = await EconApi.Act(HttpMethod.Post, "api/inventory/transfer", new JsonObject
                {
                    ["from"] = "stash", ["to"] = "ship:" + shipId + ":loadout",
                    ["itemId"] = item, ["quantity"] = n,
                });
                // A failed transfer is added to neither list, so it affects neither toast nor
                // _missingAmmo.
                if (r.Ok) loaded.Add($"{n}× {HangarData.ItemName(item)}");
            }
            // Only the first missing item is kept; the CRAFT link searches for it and the links
            // text names it.
            _missingAmmo = missing.FirstOrDefault();
            // Toast precedence: any success first, then nothing loaded but items missing, then a
            // ship without ammo weapons, else every magazine was already full.
            if (loaded.Count > 0)
                UiToast.Show("Loaded " + string.Join(", ", loaded) + (missing.Count > 0
                    ? " · no " + string.Join(", ", missing.Select(HangarData.ItemName)) + " in stash" : string.Empty), UiTheme.Green, 4f);
            else if (missing.Count > 0)
                UiToast.Show("No " + string.Join(", ", missing.Select(HangarData.ItemName)) + " in stash — craft or buy them (CRAFT ▸ / BUY ▸ under the ship)", UiTheme.Amber, 6f);
            else if (need.Count == 0)
                UiToast.Show("This ship has no weapons that use ammo.", UiTheme.Cyan, 3f);
            else
                UiToast.Show("Magazines are already full.", UiTheme.Cyan, 3f);
            // Re-reading the loadout updates the cached totals and gap set before the validation
            // and data refresh.
            await RefreshAmmo(shipId);
            _validationDue = 0.1;            // loadout changed: re-run the validation
            await Data.Refresh();
        }
        finally { _loadingAmmo = false; RefreshAll(); }
    }

    void BuildFuelRow(VBoxContainer box)
    {
        _fuelRow = UiTheme.HBox(6);
        _fuelRow.Name = "FuelRow";
        _fuelWarn = UiTheme.Data(string.Empty, 11, UiTheme.Amber);
        _fuelWarn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _fuelWarn.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _fuelWarn.MouseFilter = Control.MouseFilterEnum.Pass;
        _fuelWarn.TooltipText =
            "Extraction at a gate is always free. Jump fuel cells are only burned by an EMERGENCY JUMP (anywhere, needs a jump drive),\n" +
            "more for heavier ships. LOAD FUEL moves cells from your stash.";
        _fuelRow.AddChild(_fuelWarn);
        _buyFuel = UiTheme.SmallButton("BUY ▸", () => Screen.ShowTab<TradersTab>(),
            "Jump fuel cells are sold by the outfitter (Traders)");
        _buyFuel.Visible = false;
        _fuelRow.AddChild(_buyFuel);
        _loadFuel = UiTheme.ActionButton("⛽ LOAD FUEL", UiTheme.Amber, () => _ = LoadFuel(SelectedShip),
            "Move the missing jump fuel cells from your stash onto this ship");
        _loadFuel.Name = "LoadFuel";
        _loadFuel.CustomMinimumSize = new Vector2(132, 30);
        _loadFuel.AddThemeFontSizeOverride("font_size", 13);
        _fuelRow.AddChild(_loadFuel);
        box.AddChild(_fuelRow);
    }

    // Jump fuel shortfall for the eligible ship (null: none). The validation reason code is
    // the referee.
    (int Have, int Need)? FuelNeed(string shipId)
    {
        // With a null shipId the first member that carries a no_jump_fuel reason answers for the
        // whole party.
        foreach (var m in _validation.Arr("members"))
        {
            if (shipId is not null && m.Str("shipId") != shipId) continue;
            var f = m.Arr("reasons").FirstOrDefault(r => r.Str("code") == "no_jump_fuel");
            if (f is null) continue;
            // The first "a / b" pair in the reason message is read as have/need; a message without
            // one yields (0, 1), which still counts as a shortfall.
            var x = System.Text.RegularExpressions.Regex.Match(f.Str("message") ?? string.Empty, @"(\d+)\s*/\s*(\d+)");
            return x.Success ? (int.Parse(x.Groups[1].Value), int.Parse(x.Groups[2].Value)) : (0, 1);
        }
        return null;
    }

    void RefreshFuelRow()
    {
        var need = FuelNeed(SelectedShip);
        // The row needs both a fuel shortfall and a ship in the hangar.
        _fuelRow.Visible = need is not null && SelectedShipNode.Str("status") == "Hangar";
        _fuelWarn.Text = need is null ? string.Empty : Loc.F("⚠ Jump fuel {0}/{1} cells: cannot extract", need.Value.Have, need.Value.Need);
        _buyFuel.Visible = _fuelMissing;
        UiTheme.SetEnabled(_loadFuel, !_loadingFuel && !PartyQueued && !Searching, _loadingFuel ? "Loading…" : "Matchmaking running");
    }

    // Needed cells minus the ship's loaded total, capped by what the stash holds.
    async Task<bool> LoadFuel(string shipId)
    {
        var need = FuelNeed(shipId);
        // Returns false when there is no ship or a load is running, and true when there is no
        // shortfall, since nothing has to be moved.
        if (shipId is null || _loadingFuel || need is null) return shipId is not null && !_loadingFuel;
        bool full = false;
        _loadingFuel = true;
        RefreshFuelRow();
        try
        {
            // Loads at least one cell: "2/5" gives 3, and the fallback (0, 1) gives 1.
            int missing = Math.Max(1, need.Value.Need - need.Value.Have);
            var stash = await EconApi.Quiet(HttpMethod.Get, "api/inventory?location=stash");
            // All jump_fuel_cell stacks in the stash are summed.
            int have = (int)stash.Data.Arr("items").Where(i => i.Str("itemId") == "jump_fuel_cell").Sum(i => i.Num("count"));
            string fuelName = HangarData.ItemName("jump_fuel_cell");
            if (have <= 0)
            {
                _fuelMissing = true;
                UiToast.Show(Loc.F("No {0} in stash — buy them from the outfitter (BUY ▸)", fuelName), UiToast.Kind.Warning, 6f);
                return false;
            }
            // With 3 missing and 2 in the stash, 2 cells are moved.
            int n = Math.Min(missing, have);
            // Ship-to-ship hold first; the server's hangar-only rule puts it on the loadout.
            var r = await EconApi.Quiet(HttpMethod.Post, "api/inventory/transfer", new JsonObject
            {
                ["from"] = "stash", ["to"] = "ship:" + shipId, ["itemId"] = "jump_fuel_cell", ["quantity"] = n,
            });
            // The first attempt is quiet, so a rejection there is not reported; only the loadout
            // retry goes through Act.
            if (!r.Ok)
                r = await EconApi.Act(HttpMethod.Post, "api/inventory/transfer", new JsonObject
                {
                    ["from"] = "stash", ["to"] = "ship:" + shipId + ":loadout", ["itemId"] = "jump_fuel_cell", ["quantity"] = n,
                });
            if (r.Ok)
            {
                // In the 2-of-3 case _fuelMissing becomes true, full stays false and the warning
                // toast says "still 1 short".
                _fuelMissing = n < missing;
                full = n >= missing;
                UiToast.Show(Loc.F("Loaded {0}× {1}", n, fuelName) + (n < missing ? Loc.F(" · still {0} short: buy more", missing - n) : string.Empty),
                    n < missing ? UiToast.Kind.Warning : UiToast.Kind.Success, 5f);
            }
            // Re-validation lets FuelNeed see the new cell count on the next refresh.
            _validationDue = 0.1;
            await Data.Refresh();
            // true only when the whole shortfall was moved; a failed transfer or a partial load
            // returns false.
            return full;
        }
        finally { _loadingFuel = false; RefreshAll(); }
    }
}
