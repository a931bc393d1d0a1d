/*
 * Derives party state from the _party JSON (members, leader, readiness, queue status) and builds
 * the party drawer and the lobby overlay. _Ready lays out the side column and builds the drawer:
 * the create/join row, the code chip with copy, leave and ready-check buttons, the queue mode
 * buttons and the assignment section. It then adds the overlay with squad slots, right column and
 * deploy dock, optionally runs an autopilot from the --lobby-auto argument, and ends with
 * RefreshAll. ShipGroups numbers and colours each piloted ship and produces the formation
 * read-out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brarato.Core.Gameplay;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Hangar.Lobby;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Hangar;

// The PARTY drawer of the hangar: groups up to 4 players: create/join by code, ready, ready-check, and a
// QUEUE picker for the whole party at once. The overlay layer lives in Client/Hangar/Lobby/; this is the
// orchestration.
public partial class PartyTab : HangarTab {
  /// <summary>
  /// Rebuilds a fresh list from _party on every access, so the many properties built on it each
  /// re-read the current party JSON.
  /// </summary>
  public System.Collections.Generic.IReadOnlyList<System.Text.Json.Nodes.JsonNode> Members =>
    ApiClient.Arr(_party, "members").Where(m => m != null).Select(m => m!).ToList();

  public int MemberCount => _party == null ? 0 : Members.Count;

  /// <summary>
  /// A member counts as ready only when its "ready" field reads exactly "true".
  /// </summary>
  public int ReadyCount => Members.Count(m => ApiClient.Str(m, "ready") == "true");

  public bool InParty => _party != null;

  private string? PartyId => ApiClient.Str(_party, "id");

  private bool IsLeader => _party != null && ApiClient.Str(_party, "leaderId") == Data.PlayerId;

  private System.Text.Json.Nodes.JsonNode? Me => Members.FirstOrDefault(m => ApiClient.Str(m, "playerId") == Data.PlayerId);

  private bool MyReady => ApiClient.Str(Me, "ready") == "true";

  /// <summary>
  /// Both Queued and InRaid count as queued, which for example keeps the dock button disabled.
  /// </summary>
  private bool PartyQueued {
    get { var status = ApiClient.Str(_party, "status"); return status == "Queued" || status == "InRaid"; }
  }

  // A member counts as assigned once it flies a ship or crews someone else's.
  private static bool Assigned(System.Text.Json.Nodes.JsonNode? m) =>
    ApiClient.Str(m, "shipId") != null || ApiClient.Str(m, "crewOfPlayerId") != null;

  public override void _Ready() {
    var (_, left) = HangarScreen.SideLayout(this, 350f);
    // The drawer shrinks to its content and its tag is cleared.
    if (left.GetParent() is FramePanel drawer) {
      drawer.SizeFlagsVertical = SizeFlags.ShrinkBegin;
      drawer.Tag = string.Empty;
    }

    BuildDrawer(left);
    // Added last: the overlay holds the squad slots, the right column and the deploy dock.
    _overlay = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Name = "LobbyOverlay" };
    AddChild(_overlay);
    BuildSlots(_overlay);
    BuildRight(_overlay);
    BuildDeployDock(_overlay);

    // The autopilot runs before the first RefreshAll, once every control exists.
    var autopilot = Args.Get("--lobby-auto");
    if (autopilot != null) RunAutopilot(autopilot);

    RefreshAll();
  }

  private void BuildDrawer(VBoxContainer left) {
    // SQUAD drawer: title + the formation read-out, then the status.
    var headRow = UiTheme.HBox(8);
    var headLabel = UiTheme.Header("Squad");
    headLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
    headRow.AddChild(headLabel);
    _formation = UiTheme.Data(string.Empty, 11, UiTheme.Violet);
    _formation.Name = "Formation";
    _formation.TooltipText = "Ships in the squad (pilot + crew per ship), e.g. 2+1+1";
    _formation.MouseFilter = Control.MouseFilterEnum.Pass;
    headRow.AddChild(_formation);
    left.AddChild(headRow);

    _partyLine = UiTheme.Label(string.Empty, 12, UiTheme.TextDim);
    _partyLine.AutowrapMode = TextServer.AutowrapMode.WordSmart;
    left.AddChild(_partyLine);

    _soloRow = UiTheme.HBox(4);
    _create = UiTheme.Button("Create party", () => CreateParty(), "Form a squad; friends join with the code or an invite");
    _code = new LineEdit {
      PlaceholderText = "Party code", MaxLength = 12, CustomMinimumSize = new Vector2(96f, 0f),
      SizeFlagsHorizontal = SizeFlags.ExpandFill
    };
    _code.AddThemeFontOverride("font", UiTheme.Mono);
    _code.TextChanged += _ => RefreshDrawer();
    // Enter joins only when the Join button is enabled, so the field follows the same rule as the
    // button.
    _code.TextSubmitted += text => { if (!_join.Disabled) JoinByCode(_code.Text, _join); };
    _join = UiTheme.Button("Join", () => JoinByCode(_code.Text, _join));
    _soloRow.AddChild(_create);
    _soloRow.AddChild(_code);
    _soloRow.AddChild(_join);
    left.AddChild(_soloRow);

    _partyRow = UiTheme.HBox(6);
    // The party code lives in the drawer itself, next to the copy button.
    var codeChip = new PanelContainer {
      MouseFilter = Control.MouseFilterEnum.Pass, TooltipText = "Friends join with this code (Join field)"
    };
    codeChip.AddThemeStyleboxOverride("panel",
      UiTheme.Box(UiTheme.Cyan with { A = 0.08f }, UiTheme.Cyan with { A = 0.5f }, 1, 0, 8));
    var chipRow = UiTheme.HBox(8);
    chipRow.AddChild(UiTheme.Data("CODE", 10, UiTheme.TextDim));
    _codeValue = UiTheme.Data(string.Empty, 17, UiTheme.Cyan);
    _codeValue.Name = "PartyCode";
    chipRow.AddChild(_codeValue);
    codeChip.AddChild(chipRow);
    codeChip.SizeFlagsHorizontal = SizeFlags.ExpandFill;
    _partyRow.AddChild(codeChip);
    _copy = UiTheme.SmallButton("COPY", () => {
      DisplayServer.ClipboardSet(ApiClient.Str(_party, "code") ?? string.Empty);
      UiToast.Show("Party code copied", UiTheme.Cyan, 2f);
    }, "Copy the party code");
    _leave = UiTheme.SmallButton("Leave", () => Call($"api/parties/{PartyId}/leave", null, _leave, false), "Leave the party (you deploy solo again)");
    _partyRow.AddChild(_copy);
    _partyRow.AddChild(_leave);
    _readyCheck = UiTheme.SmallButton("READY CHECK", () => ReadyCheck(), "Ask every squad member to ready up (60 s)");
    _readyCheck.Name = "ReadyCheck";
    _readyCheck.CustomMinimumSize = new Vector2(0f, 30f);
    _partyRow.AddChild(_readyCheck);
    left.AddChild(_partyRow);

    left.AddChild(UiTheme.SectionHeader("Queue", "squad size"));
    var modeRow = UiTheme.HBox(2);
    modeRow.Name = "QueueModes";
    // A size of 0 means a mixed queue of any group size; otherwise the tooltip states the pilot
    // count, e.g. 1 gives "1 pilot" and 2 gives "2 pilots".
    foreach (var (id, label, size) in LobbyModel.Modes) {
      var modeButton = UiTheme.NavButton(label, () => PickMode(id),
        size != 0 ? $"{label}: {size} pilot{(size > 1 ? "s" : string.Empty)}" : "Any group size 1–4 (mixed queue)");
      modeButton.Name = "Mode" + id;
      modeButton.CustomMinimumSize = new Vector2(0f, 30f);
      modeButton.SizeFlagsHorizontal = SizeFlags.ExpandFill;
      modeRow.AddChild(modeButton);
      _modeButtons.Add(modeButton);
    }
    left.AddChild(modeRow);

    BuildAssign(left);
  }

  private void PickMode(string id) {
    _mode = id;
    // Marks the mode as picked by hand before settings are saved and the screen refreshes.
    _modeTouched = true;
    SettingsChanged();
    RefreshAll();
  }

  // The squad slot row, pinned to the overlay's bottom edge.
  private void BuildSlots(Control overlay) {
    _slotsRoot = new HBoxContainer {
      Name = "SquadSlots",
      MouseFilter = Control.MouseFilterEnum.Ignore,
      Alignment = BoxContainer.AlignmentMode.Center,
    };
    _slotsRoot.AddThemeConstantOverride("separation", 10);
    _slotsRoot.AnchorLeft = 0f;
    _slotsRoot.AnchorRight = 1f;
    _slotsRoot.AnchorTop = 1f;
    _slotsRoot.AnchorBottom = 1f;
    // With both vertical anchors at the bottom, a negative top offset of one card height pins a
    // full-width row exactly one card tall to the bottom edge.
    _slotsRoot.OffsetTop = -SlotCard.CardSize.Y;
    overlay.AddChild(_slotsRoot);
    // Exactly four cards, one per possible squad member, so _cards must hold at least four.
    for (var i = 0; i < 4; i++) {
      _cards[i] = new SlotCard();
      _slotsRoot.AddChild(_cards[i]);
    }
  }

  // Groups the squad by ship: each pilot's ship gets a number, a colour and a name; the string is the
  // formation read-out (pilot + crew per ship, unassigned members as +n?).
  private (Dictionary<string, (int team, Godot.Color color, string name)> teams, string line) ShipGroups() {
    // Colours repeat after the fourth piloted ship, because the index wraps modulo the array
    // length.
    Godot.Color[] colors = [UiTheme.Cyan, UiTheme.Violet, new Color("3fe0c5"), new Color("7fa8ff")];
    var hosts = new Dictionary<string, (int team, Godot.Color color, string name)>();
    var sizes = new List<int>();
    foreach (var m in Members.Where(m => ApiClient.Str(m, "shipId") != null)) {
      var pid = ApiClient.Str(m, "playerId") ?? string.Empty;
      // Team numbers start at 1 in member order; each ship's size is its pilot plus the members
      // crewing it.
      hosts[pid] = (hosts.Count + 1, colors[hosts.Count % colors.Length], ApiClient.Str(m, "shipName") ?? "ship");
      sizes.Add(1 + Members.Count(c => ApiClient.Str(c, "crewOfPlayerId") == pid));
    }
    // Outside a party the read-out only reflects the selected ship: "NO SHIP" or "FORMATION 1".
    if (_party == null) return (hosts, SelectedShip == null ? "NO SHIP" : "FORMATION 1");
    // Idle counts unassigned members plus crew whose host is not currently flying a ship.
    var idle = Members.Count(m => !Assigned(m) || (ApiClient.Str(m, "crewOfPlayerId") is { } h && !hosts.ContainsKey(h)));
    var pattern = string.Join('+', sizes.OrderByDescending(s => s));
    // Example: two pilots, one with a crew member, plus one unassigned member gives sizes [2,1]
    // and "FORMATION 2+1 +1?"; with no pilots the pattern is "—".
    return (hosts, $"FORMATION {(pattern.Length == 0 ? "—" : pattern)}{(idle > 0 ? $" +{idle}?" : string.Empty)}");
  }
}
