/*
 * Runs the party lobby from a script of semicolon-separated steps, each "name" or "name:arg", by
 * pressing this tab's buttons, filling its fields and polling lobby state. RunAutopilot hands the
 * script to RunLobbyScript. That method waits until data is loaded and the node is in the tree,
 * shows the party tab, then runs the steps in order. Each step sets ok and an optional note, and
 * one log line follows it; a thrown exception marks only that step failed. Later steps still run
 * after a failure, except that "quit" logs a summary, ends the tree and stops the script.
 */
using System.IO;
using System.Linq;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Hangar.Lobby;
using Brarato.Game.Common;
using Godot;
using Json = System.Text.Json.Nodes.JsonObject;
using JsonArray = System.Text.Json.Nodes.JsonArray;
using JsonNode = System.Text.Json.Nodes.JsonNode;

namespace Brarato.Game.Client.Hangar;

public partial class PartyTab : HangarTab {

	private void RunAutopilot(string script) => RunLobbyScript(script);

	private async void RunLobbyScript(string script) {
		while (!Data.Loaded || !IsInsideTree()) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		Screen.ShowTab<PartyTab>();
		await Wait(1.5);
		// Empty entries are dropped and whitespace is trimmed, so "create; sleep:2 ;" gives the
		// two steps "create" and "sleep:2".
		foreach (string step in script.Split(';', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)) {
			// Only the first colon splits, so in "crew:Ann:pilot" the name is "crew" and the arg
			// is "Ann:pilot", which the step splits again itself.
			string[] p = step.Split(':', 2);
			string arg = p.Length > 1 ? p[1] : string.Empty;
			bool ok = true;
			string note = string.Empty;
			try {
				switch (p[0]) {
					case "create": { ok = await PressAndWait(_create, () => InParty); break; }
					case "join":
						_code.Text = arg;
						RefreshDrawer();
						ok = await PressAndWait(_join, () => InParty);
						break;
					case "joinfile":
						// Waits for the file to exist, with 60 as the limit, then trims its text
						// before it is used as the party code.
						ok = await Until(() => File.Exists(arg), 60);
						if (!ok) break;
						_code.Text = File.ReadAllText(arg).Trim();
						RefreshDrawer();
						ok = await PressAndWait(_join, () => InParty);
						break;
					default:
						// The "code>" prefix forms the whole step name. The output path is taken
						// from the full step after its five characters, so colons in the path are
						// kept. The party code, or an empty string, is written there.
						if (p[0].StartsWith("code>", System.StringComparison.Ordinal)) {
							ok = await Until(() => InParty, 20);
							File.WriteAllText(step.Substring(5), ApiClient.Str(_party, "code") ?? string.Empty);
							break;
						}
						switch (p[0]) {
							case "ship":
								// Every item whose text starts with arg, ignoring case, is
								// selected in turn, so the last match wins. Godot's Select does
								// not raise ItemSelected, so the signal is emitted by hand to run
								// the usual handler.
								for (int i = 0; i < _ship.ItemCount && arg.Length > 0; i++) if (_ship.GetItemText(i).StartsWith(arg, System.StringComparison.OrdinalIgnoreCase)) { _ship.Select(i); _ship.EmitSignal(OptionButton.SignalName.ItemSelected, i); }
								SetCrewTab(false);
								// Outside a party the ship choice is only local, so the step
								// counts as done without pressing assign.
								ok = !InParty || await PressAndWait(_assignShip, () => true);
								break;
							case "crew": {
								string[] b = arg.Split(':');
								// The arg is "owner:station". The owner is matched against entries
								// beginning with the owner name plus "'s".
								ok = await Until(() => Enumerable.Range(0, _crewOf.ItemCount).Any(n => _crewOf.GetItemText(n).StartsWith(b[0] + "'s", System.StringComparison.Ordinal)), 30);
								SetCrewTab(true);
								for (int i = 0; i < _crewOf.ItemCount; i++) if (_crewOf.GetItemText(i).StartsWith(b[0] + "'s", System.StringComparison.Ordinal)) _crewOf.Select(i);
								_station = b[1];
								RefreshAssign();
								// Makes up to ten attempts, each pressing assign and waiting with
								// a limit of 3, then pausing 2. ok is reset to true between
								// attempts so the loop continues. The final result is read from
								// the station actually reported for Me.
								for (int g = 0; g < 10 && ok; g++) {
									ok = await PressAndWait(_assignCrew, () => ApiClient.Str(Me, "station") == b[1], 3);
									if (ok) break;
									ok = true;
									await Wait(2);
								}
								ok = ApiClient.Str(Me, "station") == b[1];
								break;
							}
							case "grant": {
								string[] b = arg.Split(':');
								ok = await Until(() => Members.Any(m => ApiClient.Str(m, "name") == b[0]), 30);
								string them = ApiClient.Str(Members.FirstOrDefault(m => ApiClient.Str(m, "name") == b[0])!, "playerId");
								if (ok && them != null) {
									// "none" sends an empty grant list; anything else is split on
									// commas, as in "Ann:pilot,gunner". The note records the
									// resulting seat grants as JSON.
									await Grant(them, b[1] == "none" ? [] : [.. b[1].Split(',')]);
									note = string.Join(",", _seatGrants.Select(s => s!.ToJsonString()));
								}
								break;
							}
							case "loadfuel":
								ok = await Until(() => _loadFuel.Visible, 20);
								if (!ok) break;
								_loadFuel.EmitSignal("pressed");
								await Wait(0.5);
								// The load button disappearing is what counts as the load being
								// complete.
								ok = await Until(() => !_loadFuel.Visible, 20);
								await Wait(1.5);
								note = $"fuel row visible={_fuelRow.Visible}";
								break;
							case "mode": PickMode(arg); await Wait(0.8); break;
							// The region is located by its position in LobbyModel.Regions; a name
							// not in that list gives index -1.
							case "region": _region.Select(System.Array.IndexOf(LobbyModel.Regions, arg)); _region.EmitSignal(OptionButton.SignalName.ItemSelected, _region.Selected); await Wait(0.8); break;
							case "raid": PickRaid(arg, true, true); await Wait(0.8); break;
							case "wait": {
								string[] kv = arg.Split('=');
								// The arg has the form "key=value". For "assigned" the value is an
								// optional limit that defaults to 240, and an unknown key fails
								// the step.
								ok = kv[0] switch {
									"ready" => await Until(() => ReadyCount == MemberCount, 90),
									"phase" => await Until(() => Phase.ToString().Equals(kv[1], System.StringComparison.OrdinalIgnoreCase), 60),
									"assigned" => await Until(() => (Me as Json)?.TryGetPropertyValue("assignment", out var aa) == true && aa != null, kv.Length > 1 ? int.Parse(kv[1]) : 240),
									"invite" => await Until(() => Invites.Count > 0, 60),
									"friendreq" => await Until(() => PendingFriends.Any(), 60),
									"validation" => await Until(() => _deployValidation.Count > 0, 20),
									"members" => await Until(() => Members.Any(m => ApiClient.Str(m, "name") == arg), 90),
									_ => false,
								};
								break;
							}
							case "readyloop": {
								// The limit is parsed with invariant culture and defaults to 300.
								// Each pass presses deploy when the phase is Ready and the button
								// is enabled, then waits 1, until an assignment arrives or the
								// limit is reached.
								double limit = arg.Length > 0 ? double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture) : 300;
								for (double t = 0; LastAssignment == null && t < limit; t++) {
									if (Phase == DeployPhase.Ready && !_deploy.Disabled) _deploy.EmitSignal("pressed");
									await Wait(1);
								}
								ok = LastAssignment != null;
								break;
							}
							case "loadammo": {
								ok = await Until(() => _loadAmmo.Visible, 15);
								if (!ok) break;
								_loadAmmo.EmitSignal("pressed");
								await Wait(0.5);
								ok = await Until(() => !_loadAmmo.Visible, 20);
								note = $"ammo row visible={_ammoRow.Visible} links={_ammoLinks.Visible} missing={_missingAmmo ?? "-"}";
								break;
							}
							case "forcedeploy":
								await StartQueue();
								await Wait(1);
								break;
							case "tab":
								if (arg == "ops") Screen.ShowTab<OpsTab>(); else Screen.ShowTab<PartyTab>();
								await Wait(2.5);
								break;
							case "opsaccept": {
								OpsTab ops = Screen.Tab<OpsTab>();
								// Repeats arg times, once if no arg is given. Each pass waits for
								// a visible Accept button and presses the first one found.
								for (int i = 0; i < (arg.Length > 0 ? int.Parse(arg) : 1); i++) {
									ok = await Until(() => FindAll<Button>(ops).Any(b => b.Visible && b.Text.Contains("Accept", System.StringComparison.OrdinalIgnoreCase)), 15);
									FindAll<Button>(ops).FirstOrDefault(b => b.Visible && b.Text.Contains("Accept", System.StringComparison.OrdinalIgnoreCase))?.EmitSignal("pressed");
									await Wait(2.5);
								}
								// Counts visible controls named "Task" whose step text starts with
								// "start ".
								note = $"active={FindAll<Control>(ops).Count(c => c.Visible && c.Name == "Task" && TaskStepText(c).StartsWith("start ", System.StringComparison.Ordinal))}";
								break;
							}
							case "opsdeploy": {
								Button deploy = FindAll<Button>(Screen.Tab<OpsTab>()).FirstOrDefault(b => b.Text == "Open deploy");
								deploy?.EmitSignal("pressed");
								await Wait(1.5);
								// Succeeds only if the button was found and the party tab became
								// the current tab.
								ok = deploy != null && Screen.Tabs.GetCurrentTabControl() is PartyTab;
								note = "raid=" + _raidId;
								break;
							}
							case "bell": {
								NotificationBell bell = FindAll<NotificationBell>(Screen).FirstOrDefault();
								// An arg of "0" skips waiting for unread notifications, and the
								// bell is pressed either way.
								ok = bell != null && await Until(() => arg == "0" || bell.Unread > 0, 30);
								bell?.EmitSignal("pressed");
								await Wait(2);
								note = $"unread={bell?.Unread}";
								break;
							}
							case "clan":
								Screen.ShowTab<OpsTab>(); Screen.Tab<OpsTab>().ShowClan(true); await Wait(2.5);
								break;
							case "clancreate": {
								string[] v = arg.Split(':');
								OpsTab ops = Screen.Tab<OpsTab>();
								ok = await Until(() => FindAll<Button>(ops).Any(b => !b.Disabled && b.Text == "Create unit"), 10);
								// Fields are located by placeholder text. The third value is
								// optional and is set empty when absent.
								FindAll<LineEdit>(ops).First(e => e.PlaceholderText.Contains("Unit name")).Text = v[0];
								FindAll<LineEdit>(ops).First(e => e.PlaceholderText.Contains("What it works on")).Text = v[1];
								FindAll<LineEdit>(ops).First(e => e.PlaceholderText.Contains("SPREAD")).Text = v.Length > 2 ? v[2] : string.Empty;
								FindAll<Button>(ops).First(b => b.Text == "Create unit").EmitSignal("pressed");
								ok = await Until(() => _clanDetail.Visible, 10);
								break;
							}
							case "claninvite": {
								OpsTab ops = Screen.Tab<OpsTab>();
								ok = await Until(() => FindAll<LineEdit>(ops).Any(e => e.PlaceholderText.Contains("Invite a pilot")), 10);
								FindAll<LineEdit>(ops).First(e => e.PlaceholderText.Contains("Invite a pilot")).Text = arg;
								FindAll<Button>(ops).First(b => b.Text == "Invite").EmitSignal("pressed");
								await Wait(2);
								break;
							}
							case "carry":
								ok = await Until(() => CarrierReady, 30);
								if (ok) {
									SetCarryTab(true);
									await Wait(1);
									// Docking counts as done once at least one seat grant is
									// present.
									ok = await PressAndWait(_dock, () => _seatGrants.Count > 0, 8);
								}
								note = $"carry tab={_tabCarry.Visible} hosts={_carrier.ItemCount} dock='{_dock.TooltipText}'";
								break;
							case "sleep": await Wait(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); break;
							// Because && short-circuits, deploy is not pressed unless the lock is
							// built.
							case "ready": ok = await Until(() => LockBuilt, 20) && await PressAndWait(_deploy, () => ReadyCount > 0); break;
							case "deploy": ok = await Until(() => !_deploy.Disabled, 30); _deploy.EmitSignal("pressed"); await Wait(1); break;
							case "cancel": ok = await PressAndWait(_cancel, () => CancelArmed); break;
							case "readycheck": ok = await PressAndWait(_readyCheck, () => ReadyCheck != null); break;
							case "friend":
								_search.Text = arg;
								await AddFriend(arg);
								break;
							case "acceptfriend": {
								ok = await Until(() => PendingFriends.Any(), 60);
								if (!ok) break;
								// Accepts only the first pending request.
								string them = ApiClient.Str(PendingFriends.First()!, "playerId");
								await FriendCall(App.Api.Post($"api/friends/{them}/accept"));
								break;
							}
							case "invite": {
								ok = await Until(() => _friends.Any(n => ApiClient.Str(n, "name") == arg), 60);
								string them = ApiClient.Str(_friends.FirstOrDefault(n => ApiClient.Str(n, "name") == arg)!, "playerId");
								if (ok && them != null) await Invite(them, arg);
								break;
							}
							// Answers the first invite with yes, then judges success by whether
							// the client is now in a party.
							case "accept": ok = await Until(() => Invites.Count > 0, 60); if (!ok) break; await InviteAnswer(ApiClient.Str(_invites[0], "partyId"), true); ok = InParty; break;
							case "openfriends": OpenFriends(true, false); break;
							case "closefriends": OpenFriends(false, false); break;
							case "search": _search.Text = arg; _search.EmitSignal("text_changed", arg); await Wait(1.5); break;
							// Waiting for the post-draw signal makes the saved PNG include the
							// frame just drawn.
							case "shot": await Wait(0.6); await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw); GetViewport().GetTexture().GetImage().SavePng(arg); break;
							case "leave": ok = await PressAndWait(_leave, () => !InParty); break;
							case "quit":
								Log.Info("lobby-auto", $"done members={MemberCount} ready={ReadyCount} phase={Phase} assignment={LastAssignment ?? "-"}");
								GetTree().Quit();
								// Returning here skips any steps after "quit".
								return;
							// An unknown step name fails, but the script moves on to the next
							// step.
							default: ok = false; note = "unknown step"; break;
						}
						break;
				}
			} catch (System.Exception x) {
				ok = false;
				note = x.Message;
			}
			// "ok  " and "FAIL" have the same width, so the columns after them line up in the log.
			Log.Info("lobby-auto", $"{(ok ? "ok  " : "FAIL")} {step} | members={MemberCount} ready={ReadyCount} phase={Phase} deploy='{_deploy.Text}' dock='{_deployDetail.Text}' {note}");
		}
	}
}
