using System.Collections.Generic;
using System.Linq;
using Brarato.Game.Client.Api;
using Godot;
using JsonArray = System.Text.Json.Nodes.JsonArray;
using JsonNode = System.Text.Json.Nodes.JsonNode;

namespace Brarato.Game.Client.Hangar;

// The state the scripted lobby (--lobby-auto) waits on.
public partial class PartyTab : HangarTab
{
    /// <summary>Party invites addressed to me that have not expired.</summary>
    public JsonArray Invites => _invites;

    /// <summary>Incoming friend requests still waiting for an answer.</summary>
    private IEnumerable<JsonNode?> PendingFriends =>
        _friends.Where(f => ApiClient.Str(f, "status") == "Pending" && ApiClient.Str(f, "incoming") == "true");

    /// <summary>The party lines of the server's last validation.</summary>
    private JsonArray _deployValidation => ApiClient.Arr(_validation, "party");

    /// <summary>The clan panel of the OPS tab, shown once I am in a clan.</summary>
    private Control _clanDetail => Screen.Tab<OpsTab>().ClanDetail;

    /// <summary>The selected ship carries ammo and nothing blocks the deploy.</summary>
    private bool LockBuilt => SelectedShip != null && AmmoWarning(SelectedShip) == null && DeployBlockReason() == null;

    /// <summary>A carrier host with a bay is on offer.</summary>
    private bool CarrierReady => _carrier.ItemCount > 0 && SelectedCarrier != null;

    /// <summary>The cancel took: no ticket, member search or connection is left.</summary>
    private bool CancelArmed => !Searching;

    /// <summary>The first line of an OPS task card: the step it is on.</summary>
    private static string TaskStepText(Control task) =>
        FindAll<Label>(task).Select(l => l.Text).FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? string.Empty;
}
