/*
 * Builds and refreshes the CARRIED tab, where the player picks a squad member whose hangar bay
 * fits their selected ship and docks into it. BuildCarrier creates the tab button, host dropdown,
 * note label and dock button once, and RefreshCarrier refills the dropdown from Members on each
 * refresh. RefreshCarrier measures the player's ship with ShipBounds and checks it against each
 * host's bays from Bays. Each dropdown item stores the host's playerId as metadata, which
 * SelectedCarrier reads back and the dock button posts as carriedByPlayerId together with
 * SelectedShip.
 */
using Brarato.Core;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Hangar;

// PARTY's CARRIED SHIP view: docking a modest ship in a squad member's hangar bay flies you in with the
// carrier, launches from the bay in the raid, and extracts jumping with the carrier (which settles the fuel
// for the combined mass). This is the picking half of it.
public partial class PartyTab {
  private void BuildCarrier(HBoxContainer tabs, VBoxContainer body) {
    _tabCarry = UiTheme.NavButton("CARRIED", () => SetCarryTab(true),
      "Fly your own small ship into the raid docked in a squad member's hangar bay");
    _tabCarry.Name = "TabCarried";
    _tabCarry.SizeFlagsHorizontal = SizeFlags.ExpandFill;
    _tabCarry.CustomMinimumSize = new Vector2(0f, 28f);
    tabs.AddChild(_tabCarry);
    _carryBox = UiTheme.VBox(4);
    _carryBox.Name = "Carried";

    _carrier = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, Name = "CarrierHost" };
    _carrier.TooltipText = "Squad members whose ship has a hangar bay your ship fits";
    // Changing the host triggers a full refresh, so the dock button state and the "already docked"
    // check follow the new choice.
    _carrier.ItemSelected += _ => RefreshAll();
    _carryBox.AddChild(_carrier);

    _carryNote = UiTheme.Data(string.Empty, 11, UiTheme.TextDim);
    _carryNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
    _carryNote.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
    _carryBox.AddChild(_carryNote);

    // The lambda reads SelectedShip and SelectedCarrier when clicked, not when built, so it always
    // posts the current picks.
    _dock = UiTheme.Button("Dock in carrier", () => Call($"api/parties/{PartyId}/assignment",
      new System.Text.Json.Nodes.JsonObject {
        ["shipId"] = SelectedShip,
        ["carriedByPlayerId"] = SelectedCarrier
      }, _dock, true), null);
    _dock.Name = "DockInCarrier";
    _carryBox.AddChild(_dock);
    body.AddChild(_carryBox);
  }

  /// <summary>
  /// The carried and crew tabs are exclusive, so the crew flag is cleared whichever way this
  /// toggles.
  /// </summary>
  private void SetCarryTab(bool on) {
    _carryTab = on;
    _crewTab = false;
    RefreshAssign();
  }

  /// <summary>
  /// Null when nothing is selected or the list is empty; otherwise the host playerId that
  /// RefreshCarrier stored as item metadata.
  /// </summary>
  private string? SelectedCarrier =>
    _carrier.Selected < 0 || _carrier.ItemCount <= 0 ? null : _carrier.GetItemMetadata(_carrier.Selected).AsString();

  // A member's bays: [(moduleId, sizeCells, dockedCarriedPlayerId|null)].
  private static System.Collections.Generic.List<(string Module, Int3 Size, string? Carried)> Bays(System.Text.Json.Nodes.JsonNode? member) {
    // A bay may be a bare string (the module id) or an object. Its size comes from a sizeCells
    // object with x/y/z, then a three-element array, then the module definition in GameData, and
    // finally Int3.Zero.
    var output = new System.Collections.Generic.List<(string, Int3, string?)>();
    foreach (var bay in ApiClient.Arr(member, "hangarBays", "bays")) {
      var module = bay is System.Text.Json.Nodes.JsonValue
        ? bay.ToString()
        : ApiClient.Str(bay, "moduleId");
      // Bays with no module id are skipped entirely.
      if (module == null) continue;
      var size = ApiClient.Obj(bay, "sizeCells");
      var cells = size is System.Text.Json.Nodes.JsonObject
        ? new Int3((int) ApiClient.Num(size, "x"), (int) ApiClient.Num(size, "y"), (int) ApiClient.Num(size, "z"))
        : size is System.Text.Json.Nodes.JsonArray array && array.Count == 3
          ? new Int3(array[0].GetValue<int>(), array[1].GetValue<int>(), array[2].GetValue<int>())
          : GameData.Modules.TryGet(module, out var definition) ? definition.Size : Int3.Zero;
      output.Add((module, cells, ApiClient.Str(bay, "occupiedBy", "carriedPlayerId")));
    }
    return output;
  }

  /// <summary>
  /// Returns null when the ship has no blueprint or validation throws, so such a ship fits no bay.
  /// </summary>
  private static Int3? ShipBounds(System.Text.Json.Nodes.JsonNode? ship) {
    var blueprint = ShipsTab.ShipBlueprint(ship);
    if (blueprint == null) return null;
    try {
      return Carriers.BoundsCells(ShipValidator.Validate(blueprint, GameData.Modules).Stats);
    } catch (System.Exception) {
      return null;
    }
  }

  private static string Cells(Int3 cells) => $"{cells.X}×{cells.Y}×{cells.Z}";

  private string? BayLine(System.Text.Json.Nodes.JsonNode? host) {
    var bays = Bays(host);
    if (bays.Count == 0) return null;
    var hostId = ApiClient.Str(host, "playerId") ?? string.Empty;
    // Counts every member docked to this host, e.g. one docked with two bays reads "BAY 1/2"
    // followed by the bay modules with their hangar_bay_ prefix removed.
    var docked = System.Linq.Enumerable.Count(Members, m => ApiClient.Str(m, "carriedByPlayerId") == hostId);
    return Loc.F("BAY {0}/{1} · {2}", docked, bays.Count,
      string.Join(' ', System.Linq.Enumerable.Select(bays, b => b.Module.Replace("hangar_bay_", string.Empty).ToUpperInvariant())));
  }

  private void RefreshCarrier() {
    var mine = ShipBounds(SelectedShipNode);
    // Keeps the current dropdown choice across the Clear; with none, it falls back to the host the
    // player is already docked in.
    var current = SelectedCarrier ?? ApiClient.Str(Me, "carriedByPlayerId");
    _carrier.Clear();
    var carriers = 0;
    foreach (var member in Members) {
      // Skips the player, members without a ship, and members who are carried themselves, so a
      // carried ship is never offered as a host.
      if (ApiClient.Str(member, "playerId") == Data.PlayerId || ApiClient.Str(member, "shipId") == null) continue;
      if (ApiClient.Str(member, "carriedByPlayerId") != null) continue;
      var bays = Bays(member);
      if (bays.Count == 0) continue;
      carriers++;
      var fit = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(bays, b =>
        mine != null && Carriers.Fits(mine.Value, b.Size) && (b.Carried == null || b.Carried == Data.PlayerId)));
      if (fit.Count == 0) continue;
      var id = ApiClient.Str(member, "playerId") ?? string.Empty;
      // Only the first fitting bay of each host is shown.
      _carrier.AddItem($"{ApiClient.Str(member, "name")}'s {ApiClient.Str(member, "shipName")} · {fit[0].Module.Replace("hangar_bay_", "bay ").ToUpperInvariant()} {Cells(fit[0].Size)}");
      _carrier.SetItemMetadata(_carrier.ItemCount - 1, id);
      if (id == current) _carrier.Select(_carrier.ItemCount - 1);
    }
    var available = _party != null && _carrier.ItemCount > 0;
    var docked = ApiClient.Str(Me, "carriedByPlayerId") != null;
    // The tab stays visible while docked even when no host is listed, so the docked state can
    // still be seen.
    _tabCarry.Visible = available || docked;
    if (!_tabCarry.Visible) _carryTab = false;
    _tabCarry.SetPressedNoSignal(_carryTab);
    // When the carried view is active, the own and crew views are hidden and their buttons
    // unpressed without raising signals.
    if (_carryTab) {
      _ownBox.Visible = false;
      _crewBox.Visible = false;
      _tabOwn.SetPressedNoSignal(false);
      _tabCrew.SetPressedNoSignal(false);
    }
    _carryBox.Visible = _carryTab;
    var name = ApiClient.Str(SelectedShipNode, "name") ?? "?";
    _carryNote.Text = mine == null
      ? Loc.T("Pick one of your ships on OWN SHIP first.")
      : Loc.F("{0} is {1} cells. The carrier flies you in; launch from the bay door in the raid, extraction jumps you out with the carrier (fuel for the combined mass).", name, Cells(mine.Value));
    // True only when docked with the selected ship in the currently selected host.
    var already = docked && ApiClient.Str(Me, "shipId") == SelectedShip
      && ApiClient.Str(Me, "carriedByPlayerId") == SelectedCarrier;
    // With a host available, the disabled reason is "Already docked" or else "Matchmaking
    // running", which also shows when no ship is selected.
    UiTheme.SetEnabled(_dock, available && SelectedShip != null && !already && !PartyQueued && !Searching,
      available
        ? already ? Loc.T("Already docked in this carrier") : Loc.T("Matchmaking running")
        : Loc.T("No squad carrier has a free bay your ship fits"));
  }
}
