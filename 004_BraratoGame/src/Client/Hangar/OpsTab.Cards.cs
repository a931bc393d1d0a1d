/*
 * Builds the mission cards and the clan panel from JSON nodes returned by the server. MissionCard
 * picks its buttons from the mission's status and the cap flags passed in, and each click starts
 * an async call whose task is not awaited. FillClan reads the shared _clan, _friendPresence and
 * Data.PlayerId and rebuilds _clanBox, replacing ClanDetail with a new box each time. Ranks come
 * from Rank: the code treats 2 as the leader, whose button reads DISBAND, and 1 or more as allowed
 * to invite.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using Godot;

namespace Brarato.Game.Client.Hangar;

// The mission cards of the lists and the clan panel of the CLAN view.
public partial class OpsTab : HangarTab
{
    /// <summary>The clan panel built by FillClan; hidden while I am in no clan.</summary>
    public VBoxContainer ClanDetail { get; private set; } = new() { Visible = false };

    /// <summary>
    /// One mission: objective, where, progress and reward, with the buttons its state allows.
    /// An offer can be accepted while the active and daily accept caps have room; an active
    /// mission opens its raid on PARTY or is abandoned; a completed one is claimed while the
    /// daily claim cap has room.
    /// </summary>
    private Control MissionCard(JsonNode m, bool mine, bool activeFull, bool acceptFull, bool claimFull)
    {
        // A missing id becomes an empty string, so the button callbacks always get a string.
        var id = ApiClient.Str(m, "id") ?? "";
        var status = ApiClient.Str(m, "status");
        var title = MissionTitle(m);
        var col = OpsModel.FactionColor(ApiClient.Str(m, "factionId") ?? "");
        var v = UiTheme.VBox(3);
        var card = UiTheme.PanelBox(v, col);
        // Own mission cards all share the name Task, while offers are named by their id.
        card.Name = mine ? "Task" : "Offer_" + id;

        var head = UiTheme.HBox(6);
        var obj = UiTheme.Data(OpsModel.ObjectiveLabel(ApiClient.Str(m, "objective")), 10, col);
        head.AddChild(obj);
        var t = UiTheme.Label(title, 13);
        t.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        t.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(t);
        v.AddChild(head);

        var where = UiTheme.Data(OpsModel.Where(m), 11, UiTheme.TextDim);
        where.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        v.AddChild(where);

        if (mine)
        {
            // Target defaults to 1 when absent, and both values are truncated to whole numbers.
            var target = (int)ApiClient.Num(m, "target", 1);
            var progress = (int)ApiClient.Num(m, "progress");
            // For example, progress 2 of target 5 reads "start 2/5"; a completed mission shows the
            // reward-ready line in green instead.
            var line = status == "Completed" ? Loc.T("complete · reward ready") : Loc.F("start {0}/{1}", progress, target);
            var p = UiTheme.Data(line, 11, status == "Completed" ? UiTheme.Green : UiTheme.Cyan);
            p.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            v.AddChild(p);
        }

        // Credits go through OpsModel.Credits for formatting, while reputation is printed as the
        // raw number.
        var reward = UiTheme.Data(Loc.F("{0} · +{1} reputation", OpsModel.Credits(ApiClient.Num(m, "rewardCredits")),
            ApiClient.Num(m, "rewardReputation")), 11, UiTheme.Amber);
        reward.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        v.AddChild(reward);

        var buttons = UiTheme.HBox(4);
        v.AddChild(buttons);
        if (!mine)
        {
            // The accepted flag is read as a string and counts only when it is exactly "true".
            var accepted = ApiClient.Str(m, "accepted") == "true";
            var b = UiTheme.SmallButton("Accept", () => _ = Accept(id, title), Loc.T("Take this mission"));
            // Accept is enabled only when the offer is not yet accepted and both caps have room;
            // the tooltip names the first failing reason in that order: accepted, active cap,
            // daily cap.
            UiTheme.SetEnabled(b, !accepted && !activeFull && !acceptFull,
                accepted ? Loc.T("Already accepted") : activeFull ? Loc.T("Five missions are active") : Loc.T("No more accepts today"));
            buttons.AddChild(b);
        }
        else if (status == "Completed")
        {
            var b = UiTheme.SmallButton("Claim reward", () => _ = Claim(id, m), Loc.T("Collect credits and reputation"));
            UiTheme.SetEnabled(b, !claimFull, Loc.T("No more claims today"));
            buttons.AddChild(b);
        }
        else
        {
            // Open deploy is disabled when no raid matches the target, but Abandon is always
            // offered on an active mission.
            var raid = OpsModel.RaidFor(m);
            var go = UiTheme.SmallButton("Open deploy", () => DeployFor(raid, m), Loc.T("Pick this mission's raid on PARTY"));
            UiTheme.SetEnabled(go, raid != null, Loc.T("No raid features this target"));
            buttons.AddChild(go);
            buttons.AddChild(UiTheme.SmallButton("Abandon", () => _ = Abandon(id), Loc.T("Drop this mission")));
        }
        return card;
    }

    /// <summary>
    /// Rebuilds the clan box: the no-clan form, or the clan's header, its members ranked
    /// Leader, Officer, Member with the role buttons my rank allows, the invite row for
    /// officers and the leave (or, for the leader, disband) button.
    /// </summary>
    private void FillClan()
    {
        // ClanDetail is a fresh box on every call, so outside code must read the property again
        // after a refill rather than keep the old box.
        Clear(_clanBox);
        ClanDetail = UiTheme.VBox(5);
        ClanDetail.Name = "ClanDetail";
        // With no clan, the new box is hidden and never added to _clanBox, and the no-clan form
        // fills it instead.
        if (_clan == null)
        {
            ClanDetail.Visible = false;
            FillNoClan();
            return;
        }
        _clanBox.AddChild(ClanDetail);
        var clanId = ApiClient.Str(_clan, "id") ?? "";
        var head = UiTheme.Label($"[{ApiClient.Str(_clan, "tag")}] {ApiClient.Str(_clan, "name")}", 15, UiTheme.Violet);
        head.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        ClanDetail.AddChild(head);
        var desc = ApiClient.Str(_clan, "description");
        if (!string.IsNullOrEmpty(desc))
        {
            var d = UiTheme.Data(desc, 11, UiTheme.TextDim);
            d.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            d.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            ClanDetail.AddChild(d);
        }

        var members = ApiClient.Arr(_clan, "members");
        var myRank = Rank(members.Where(x => ApiClient.Str(x, "playerId") == Data.PlayerId).Select(x => ApiClient.Str(x, "role")).FirstOrDefault());
        ClanDetail.AddChild(UiTheme.SectionHeader("Members", members.Count.ToString()));
        // Members are listed highest rank first, then by name.
        foreach (var mem in members.OrderByDescending(x => Rank(ApiClient.Str(x, "role"))).ThenBy(x => ApiClient.Str(x, "name")))
        {
            var pid = ApiClient.Str(mem, "playerId");
            // A member without a role is treated as a Member.
            var role = ApiClient.Str(mem, "role") ?? "Member";
            // The dot appears only for members who are also in the friend presence list with a
            // status other than offline; a missing status counts as offline.
            var online = _friendPresence.Any(f => ApiClient.Str(f, "playerId") == pid && ApiClient.Str(ApiClient.Obj(f, "presence"), "status") is { } st && st != "offline");
            var row = UiTheme.HBox(5);
            row.Name = "Member_" + pid;
            var l = UiTheme.Label((online ? "● " : "") + ApiClient.Str(mem, "name"), 13, pid == Data.PlayerId ? UiTheme.Cyan : UiTheme.Text);
            l.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            l.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(l);
            row.AddChild(UiTheme.Data(Loc.T(role.ToUpperInvariant()), 10, role == "Leader" ? UiTheme.Amber : UiTheme.TextDim));
            // Role buttons appear only for others ranked below me: a Member can be promoted and an
            // Officer demoted, so only someone who outranks an Officer can demote one.
            if (pid != Data.PlayerId && myRank > Rank(role))
            {
                if (role == "Member")
                    row.AddChild(Small("▲", () => _ = SetRole(clanId, pid, "Officer"), "Promote to officer"));
                else if (role == "Officer")
                    row.AddChild(Small("▼", () => _ = SetRole(clanId, pid, "Member"), "Demote to member"));
            }
            ClanDetail.AddChild(row);
        }

        // The name is read and trimmed when Invite is clicked, and the same text goes into both
        // the request and the confirmation message.
        if (myRank >= 1)
        {
            var inviteRow = UiTheme.HBox(4);
            var who = new LineEdit { PlaceholderText = "Invite a pilot by name", Name = "ClanInviteName", MaxLength = 32 };
            who.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            inviteRow.AddChild(who);
            inviteRow.AddChild(Small("Invite", () => _ = ClanCall($"api/clans/{clanId}/invite",
                new JsonObject { ["name"] = who.Text.Trim() }, Loc.F("Invited {0}", who.Text.Trim())), "Send a clan invite"));
            ClanDetail.AddChild(inviteRow);
        }

        // Leaving and disbanding use the same delete call on the clan, with no body; only the
        // label, the message and the tooltip change with the leader's rank.
        var leave = UiTheme.SmallButton(myRank == 2 ? "DISBAND" : "LEAVE",
            () => _ = ClanCall($"api/clans/{clanId}", null, myRank == 2 ? Loc.T("Clan disbanded") : Loc.T("Left the clan"), delete: true),
            myRank == 2 ? "Disband the clan for everyone" : "Leave this clan");
        ClanDetail.AddChild(leave);
    }
}
