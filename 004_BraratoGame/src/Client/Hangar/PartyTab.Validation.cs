using System.Net.Http;
using System.Text.Json.Nodes;
using Brarato.Core.Ships;
using Brarato.Game.Client.Hangar.Lobby;

using Brarato.Game.Client.Api;

namespace Brarato.Game.Client.Hangar;

/// <summary>Party screen: the roster and the readiness of the group.</summary>
public partial class PartyTab : HangarTab
{
    // One reason per member per severity: the fleet config shows strategy on the ships.
    private IEnumerable<JsonNode> Reasons(string pid, string severity) =>
        ApiClient.Arr(
                ApiClient.Arr(_validation, "members")
                    .FirstOrDefault(m => ApiClient.Str(m, "playerId") == pid),
                "reasons")
            .Where(r => r != null
                && ApiClient.Str(r, "severity") == severity
                && ApiClient.Str(r, "code") != "not_ready")
            .Select(r => r!);

    // Up to two distinct problems of one station read as one line.
    private static string? Join(IEnumerable<JsonNode?> reasons, string? station)
    {
        static string? Say(JsonNode? r, string? s)
        {
            var code = ApiClient.Str(r, "code");
            var text = LobbyModel.Reason(code, s);
            // A reason whose text is only its code with underscores turned to spaces has no local
            // wording, so the server's message is shown instead.
            return code != null && text == code.Replace('_', ' ')
                ? ApiClient.Str(r, "message") ?? text
                : text;
        }
        // Distinct drops repeated texts before the cap, so two reasons with the same wording still
        // leave room for a second problem.
        string?[] parts = [.. reasons
            .Select(r => Say(r, station)).Distinct().Take(2)];
        // A null seed keeps an empty list as null, so the caller's ?? falls through to the next
        // source.
        return parts.Aggregate((string?)null, (a, b) => a == null ? b : a + " · " + b);
    }

    // 409 reasons (the authority's say) first, then the server's per-rule report.
    private string? SlotError(string pid, string station)
        => _slotErrors.GetValueOrDefault(pid) ?? Join(Reasons(pid, "error"), station);

    // Overview stays in sync with the lobby ladder; locally we know gunner/ammo at once.
    private string? SlotWarning(string pid, string station, string? local)
    {
        if (_validation == null) return local;
        var server = Join(Reasons(pid, "warning"), station);
        // Once the server has answered, only local crew-pick and ammo warnings survive; any other
        // local warning is dropped in favour of the server's report.
        return server ?? (local is { } w
                          && (w.Contains("crew picked", StringComparison.Ordinal)
                              || w.Contains("ammo",
                                  StringComparison.OrdinalIgnoreCase))
            ? local
            : null);
    }

    // An ERROR must never read as Ready: the lobby says what is wrong.
    private (string? Text, bool Blocks) PartyVerdict()
    {
        var lines = ApiClient.Arr(_validation, "party")
            .Where(r => r != null).Select(r => r!).ToList();
        // An error always wins the pick; otherwise the first line shows, and it is not blocking.
        var pick = lines.FirstOrDefault(r => ApiClient.Str(r, "severity") == "error")
                   ?? lines.FirstOrDefault();
        return pick == null
            ? (null, false)
            : (LobbyModel.Reason(ApiClient.Str(pick, "code")),
                ApiClient.Str(pick, "severity") == "error");
    }

    // The server's verdict; null until it has answered.
    private bool? ServerValid => _validation == null
        ? null : ApiClient.Str(_validation, "valid") == "true";

    // The member's own personal tier, as the overview shows it.
    private JsonNode? TierMember(string pid) =>
        ApiClient.Arr(ApiClient.Obj(_party, "tier"), "members")
            .FirstOrDefault(m => ApiClient.Str(m, "playerId") == pid);

    // One implementation for overview rows and tactical plots.
    private SlotView WithTier(SlotView v)
    {
        // Open, locked or unowned slots carry no tier.
        if (v.Open || v.Locked || v.PlayerId == null) return v;
        if (_party == null)
        {
            // Solo: the tier comes from the selected ship alone.
            if (TierUi.Of(SelectedShipNode) is not (var tier, var numeral, var cls, _, var rating, var varsity))
                return v;
            return v with
            {
                Tier = numeral + " · " + cls,
                TierLevel = tier,
                TierTip = $"{rating:0} PP · {cls}: {varsity}\n"
                          + $"Solo: you are matched at tier {numeral} (bracket ±1).",
            };
        }
        var t = TierMember(v.PlayerId);
        if (t == null || ApiClient.Str(t, "class") is not { } cls2) return v;
        // Missing fields read as a crew of one, which gives the plain solo line; e.g. 900 PP over
        // 3 crew gives 300 PP each.
        var crew = (int)ApiClient.Num(t, "crew", 1);
        var ptier = (int)ApiClient.Num(t, "personalTier", 1);
        var ship = (float)ApiClient.Num(t, "shipRating", 0);
        var mine = (float)ApiClient.Num(t, "personalRating", 0);
        var roman = Brarato.Core.Ships.TierRules.Roman(ptier);
        return v with
        {
            // The crew's share of the ship's PP is the number that kicks players.
            Tier = crew > 1 ? $"{roman} · {cls2} /{crew}" : roman + " · " + cls2,
            TierLevel = ptier,
            TierTip = crew > 1
                ? $"Shared ship: {ship:0} PP ÷ {crew} crew = {mine:0} PP each → personal tier {roman}\n" +
                  $"(ship alone: tier {Brarato.Core.Ships.TierRules.Roman((int)ApiClient.Num(t, "shipTier", 1))})."
                : $"{ship:0} PP → tier {roman}.",
        };
    }

    // The group bracket: the whole team's rating over its players.
    private string TeamTierLine()
    {
        var team = ApiClient.Obj(ApiClient.Obj(_party, "tier"), "team");
        // Without team data the tooltip keeps its previous text.
        if (team == null || ApiClient.Num(team, "players") <= 0) return string.Empty;
        _formation.TooltipText =
            "Ships in the squad (pilot + crew per ship), e.g. 2+1+1\n" +
            $"Team: {ApiClient.Num(team, "teamRating"):0} PP over " +
            $"{ApiClient.Num(team, "players"):0} players = " +
            $"{ApiClient.Num(team, "perPlayer"):0} PP each → " +
            $"tier {ApiClient.Str(team, "tierLabel")}, matched with tiers " +
            $"{ApiClient.Str(team, "bracket")}.\n" +
            $"Budget use {ApiClient.Num(team, "budgetUse") * 100:0} % of the team " +
            $"allowance ({ApiClient.Num(team, "allowance"):0} PP). NPC strength " +
            "follows the team tier.";
        return "  ·  TEAM " + ApiClient.Str(team, "tierLabel") + " · "
               + ApiClient.Str(team, "bracket");
    }

    private async Task LoadValidation()
    {
        _validating = true;
        RefreshAmmo(SelectedShip);
        // The ship picked as crew may differ from the one on display.
        var picked = ApiClient.Str(Me, "shipId");
        // Refreshed only when it differs, so the same ship is not refreshed twice.
        if (picked != null && picked != SelectedShip) RefreshAmmo(picked);
        ApiResult r;
        if (_party != null)
        {
            r = await LobbyModel.Send(App.Api, HttpMethod.Get,
                $"api/parties/{PartyId}/validation");
        }
        else if (_raidId.Length > 0)
        {
            var body = new JsonObject
            {
                ["raidType"] = _raidId,
                ["queue"] = _mode,
            };
            // Whatever the hangar shows: ship_unlocked must pass the right shop.
            if (SelectedShip is { } shipId) body["shipId"] = shipId;
            r = await LobbyModel.Send(App.Api, HttpMethod.Post, "api/matchmaking/validate", body);
        }
        else
        {
            // With neither a party nor a raid there is nothing to ask, and the failure clears the
            // verdict.
            r = ApiResult.Fail(0, "no raid");
        }
        // Cleared before the comparison, so the flag drops even when nothing changed.
        _validating = false;
        // A failed call or a non-object body counts as no verdict, so ServerValid falls back to
        // null.
        var v = r.Ok && r.Data is JsonObject ? r.Data : null;
        // Only rebuild on a change: a hangar click must not redraw the ladder card beneath it.
        var sig = v?.ToJsonString() ?? string.Empty;
        // A null verdict signs as an empty string, so repeated failures do not redraw either.
        if (sig != _validationSig)
        {
            _validationSig = sig;
            _validation = v;
            // Clearing the slot signature forces the slots to rebuild against the new verdict.
            _slotsSig = string.Empty;
            RefreshAll();
        }
    }
}
