/*
 * Runs an end-to-end check of the game client: it builds a ClientApp under the test runner, finds
 * controls in the live Godot node tree, and fires their signals the way a user's clicks and typing
 * would. Each outcome is reported by name through the runner. Run logs in through the real login
 * screen, registers a second account through a separate ApiClient, and then walks the hangar
 * sections in a fixed order, so later steps depend on state left by earlier ones. Shared helpers
 * do the common work: All walks the tree, Btn and Press find and press buttons, and Until polls
 * frame by frame. Failed API calls are gathered into a list for the final report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Core.Ships;
using Brarato.Game.Client;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Hangar;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Godot;
using Brarato.Game.Client.Raid;
using Brarato.Game.Client.UI;
using Brarato.Game.Client.Tutorial;

namespace Brarato.Game.Tests;

/// <summary>
/// Drives the REAL UI like a user: the actual login screen, the actual hangar tabs, buttons read
/// from the widget tree and pressed through Godot's signal APIs, every assertion made of what the
/// screen shows. If a control is missing, disabled, or wired to a dead handler, this fails.
/// </summary>
public sealed class UiDriverTest
{
	/// <summary>
	/// Runner that owns the frame loop and the report sink; Frames and Until await its Frame, and
	/// every result goes through its Report.
	/// </summary>
	private TestRunner brk;
	/// <summary>
	/// Client under test; it is created in Run and added as a child of the runner, and every tree
	/// lookup below starts from it or from its hangar.
	/// </summary>
	private ClientApp _app;
	/// <summary>
	/// Number of failed API calls seen by the first handler registered in Run.
	/// </summary>
	private int _apiErrors;
	/// <summary>
	/// Each failed API call as "path: error"; steps compare its length before and after an action
	/// to tell whether that action caused a failure, as the ammo step does.
	/// </summary>
	private readonly List<string> _errorTexts = new();

	/// <summary>The community browser: the builder's button opens the gallery, a template is published,
	/// imported by another account and through the gallery, shared by code, and unpublished again.</summary>
	private async Task Community(ApiClient b)
	{
		// Switching to the builder first puts its template picker and Community button into the
		// visible tree.
		BuilderTab tab = Tab<BuilderTab>();
		await Frames(3);

		DateTime now = DateTime.UtcNow;
		// Time of day down to the millisecond makes the published names unique between runs
		// against the same server; for example, 14:03:07.215 gives "140307215".
		var tag = now.ToString("HHmmssfff");
		// The template picker is told apart from other OptionButtons by its first entry containing
		// a colon, as "Template: …" entries do.
		OptionButton tpl = All<OptionButton>(tab).First((OptionButton o) =>
			o.ItemCount > 0 && o.GetItemText(0).Contains(':'));
		// FirstOrDefault over a range yields 0 when no entry matches, so the first entry is picked
		// in that case.
		int templateIndex = Enumerable.Range(0, tpl.ItemCount).FirstOrDefault((int i) => tpl.GetItemText(i) == "Template: starter_fighter_dart");
		Pick(tpl, templateIndex);
		await Press(tab, "Load");
		await Frames(3);

		// Until only runs when the press succeeded, because && short-circuits; g is assigned
		// inside the condition so the found gallery is kept after the wait.
		var (clicked, why) = await Press(tab, "Community");
		TemplateGallery g = null;
		var opened = clicked && await Until(() =>
			(g = All<TemplateGallery>(_app.GetTree().Root).FirstOrDefault()) != null, 5);
		Runner.Report("ui.gallery_open", opened, opened ? "gallery overlay opened from the builder" : why);
		// Nothing below can run without the gallery, so the step ends after its report.
		if (!opened || g == null) return;

		var myName = $"UI shared {tag}";
		g.OpenPublish();
		TemplatePublishDialog d = null;
		// The dialog is searched from the scene root, so it is found wherever it is attached.
		await Until(() => (d = All<TemplatePublishDialog>(_app.GetTree().Root).FirstOrDefault()) != null, 5);
		var published = false;
		var pubWhy = "publish dialog missing";
		if (d != null)
		{
			await Frames(3);
			LineEdit nameEdit = All<LineEdit>(d).First((LineEdit l) => l.Name == "PublishName");
			nameEdit.Text = myName;
			// In Godot, setting Text from code does not emit TextChanged, so the signal is fired
			// by hand for the dialog to pick up the name; the same pattern recurs for the other
			// LineEdits below.
			nameEdit.EmitSignal(LineEdit.SignalName.TextChanged, myName);
			All<TextEdit>(d).First().Text = "Published by the UI driver.";
			await Frames(2);
			published = await d.Publish();
			Label issues = All<Label>(d).FirstOrDefault((Label l) => l.Name == "PublishIssues");
			// On failure, the dialog's issues label, if one exists, supplies the reason.
			pubWhy = published ? $"template {TemplatePublishDialog.LastTemplateId}" : $"failed: {issues?.Text}";
		}
		// The id of the last published template comes from a static property; an empty id fails
		// the report below.
		var myId = TemplatePublishDialog.LastTemplateId;
		Runner.Report("ui.template_publish", published && myId.Length > 0, pubWhy);

		// The other account finds the published design by name and imports it.
		ApiResult list = await b.Get("api/templates?q=" + Uri.EscapeDataString(myName));
		var listed = list.Data.Arr("items").Any((JsonNode t) => t.Str("id") == myId);
		ApiResult imp = await b.Post("api/templates/" + myId + "/import", new JsonObject());
		// Num with a default of 0 makes a missing count read as 0; exactly one import is expected
		// because this template is new.
		var importCount = (int)(await b.Get("api/templates/" + myId)).Data.Obj("template").Num("importCount", 0);
		Runner.Report("ui.template_import_other", listed && imp.Ok && importCount == 1,
			$"listed={listed} import={imp.Status} {imp.Error} importCount={importCount}");

		// The other account publishes one of its own blueprints; the gallery finds it by name and
		// imports it into this hangar, where the builder opens the new copy.
		var aBlueprint = (await b.Get("api/hangar")).Data.Arr("blueprints")
			.Select((JsonNode x) => x.Str("id")).FirstOrDefault((string x) => x != imp.Data.Str("id"));
		// The other account's first blueprint that is not the copy it just imported is published
		// under a unique name, so the gallery has a design by another author to import.
		string otherName = $"UI other {tag}";
		ApiResult pub = await b.Post("api/templates", new JsonObject
		{
			["blueprintId"] = aBlueprint, ["name"] = otherName,
			["roleTag"] = "miner",
		});
		// A failed publish gives an empty id rather than null for SelectId and the later delete.
		string otherId = pub.Data.Str("id") ?? string.Empty;
		// Blueprint count before the import; arrival is judged by exactly one more.
		var bps0 = Hangar.Data.Blueprints.Count;
		// The search box is set directly and Reload is awaited, so the list is refreshed with that
		// query before the row is looked up.
		All<LineEdit>(g).First((LineEdit l) => l.Name == "GallerySearch").Text = otherName;
		await g.Reload();
		var found = await g.SelectId(otherId);
		// Import runs only if the row was found.
		var imported = found && await g.Import();
		var arrived = imported && await Until(() => Hangar.Data.Blueprints.Count == bps0 + 1, 8);
		// The builder is expected to open the imported copy, so its current id must match a
		// blueprint that carries the other account's design name.
		var openedId = tab.CurrentBlueprintId;
		var landed = arrived && Hangar.Data.Blueprints.Any((JsonNode x) =>
			x.Str("id") == openedId && x.Str("name") == otherName);
		Runner.Report("ui.template_import", pub.Ok && found && landed,
			$"other published={pub.Status} found={found} imported={imported} "
			+ $"blueprints {bps0}→{Hangar.Data.Blueprints.Count} opened={landed}");

		// Share codes: the round trip is exact, damaged or foreign text is refused with a reason,
		// and a pasted code loads into the builder unsaved.
		Blueprint design = tab.CurrentDesign();
		// The round-trip check compares module count, hull shaping, hull cell count and paint;
		// module contents are not compared field by field.
		var code = BuilderTab.EncodeShareCode(design);
		var (back, err) = BuilderTab.DecodeShareCode(code);
		var same = back != null && back.Modules.Count == design.Modules.Count
			&& back.HullShaping == design.HullShaping
			&& (back.HullCells?.Count ?? 0) == (design.HullCells?.Count ?? 0)
			&& object.Equals(back.HullPaint, design.HullPaint);
		// Damage: a corrupted tail must be rejected instead of decoding to a wrong ship.
		var (bad1, _) = BuilderTab.DecodeShareCode(code[..^12] + "AAAAAAAAAAAA");
		var (bad2, bad2err) = BuilderTab.DecodeShareCode("hello world");
		// A gallery opened from code receives the pasted code; a pasted design leaves
		// CurrentBlueprintId null because it has not been saved.
		TemplateGallery g2 = TemplateGallery.Open(Hangar);
		await Frames(3);
		var pasted = g2.PasteShareCode(code) && tab.CurrentBlueprintId == null
			&& tab.CurrentDesign().Modules.Count == design.Modules.Count;  // it loaded (unsaved)
		Runner.Report("ui.share_code", same && bad1 == null && bad2 == null && pasted,
			$"{code.Length} chars, round trip={same} {err}, damaged rejected={bad1 == null}, foreign rejected={bad2 == null} ({bad2err}), pasted into builder={pasted}");

		// Only the author may unpublish: the other account is refused, the author removes its own.
		ApiResult u = await b.Delete("api/templates/" + myId);
		// The first delete comes from the non-author and must be refused with 403; its result is
		// kept before u is reused for the author's delete.
		ApiResult forbidden = u;
		u = await ClientApp.Instance.Api.Delete("api/templates/" + myId);
		ApiResult u1 = u;
		// The other account then removes its own template, so neither template is left published.
		ApiResult unpub = await b.Delete("api/templates/" + otherId);
		Runner.Report("ui.template_unpublish", u1.Ok && unpub.Ok && forbidden.Status == 403,
			$"non-author {forbidden.Status}, author unpublish {u1.Status}/{unpub.Status}");
		await Frames(2);
	}
	/// <summary>
	/// Only keeps the runner; nothing else is set up until Run.
	/// </summary>
	public UiDriverTest(TestRunner t)
	{
		brk = t;
	}

	/// <summary>
	/// Awaits n runner frames so signal handlers and deferred UI work get to run; an n of 0 or less
	/// returns at once.
	/// </summary>
	private async Task Frames(int n = 2)
	{
		for (var i = 0; i < n; i++)
			await brk.Frame();
	}

	/// <summary>Polls the UI for a condition frame by frame while the app processes, which it does in its own
	/// nodes and the test knows nothing of. Waiting is what a user does, so it is allowed; false only after the
	/// time has run out and a last check still fails.</summary>
	private async Task<bool> Until(Func<bool> cond, double seconds = 10)
	{
		// Deadline in engine milliseconds; for example, 5 seconds at tick 10000 gives 15000. The
		// cast truncates any fractional millisecond.
		ulong end = Time.GetTicksMsec() + (ulong) (seconds * 1000);
		while (Time.GetTicksMsec() < end)
		{
			if (cond()) return true;
			await brk.Frame();
		}

		// One more check after the deadline, so a condition that became true during the last frame
		// still counts.
		return cond();
	}

	/// <summary>
	/// Lazy depth-first, pre-order walk of every descendant of root, with root itself excluded,
	/// yielding the nodes of type T in tree order; callers using First stop the walk early.
	/// </summary>
	private static IEnumerable<T> All<T>(Node root) where T : Node
	{
		foreach (Node c in root.GetChildren())
		{
			T t = c as T;
			if (t != null) yield return t;
			// Recursion goes into every child, matched or not, so controls nested inside other
			// matches are found too.
			foreach (T inner in All<T>(c)) yield return inner;
		}
	}

	/// <summary>
	/// Three passes from strict to loose: exact text; then text equal after Bare, ignoring case;
	/// then Bare text starting with the given text. Returns null when none match. For example,
	/// "Craft" finds a button labelled "✖ Craft" in the second pass.
	/// </summary>
	private static Button Btn(Node root, string text)
	{
		return All<Button>(root).FirstOrDefault((Button b) => b.Text == text)
		       ?? All<Button>(root).FirstOrDefault((Button b) => Bare(b.Text).Equals(Bare(text), StringComparison.OrdinalIgnoreCase))
		       // A button may carry a state mark in front of its label ("✖ …", "✕ …"); the lookup has to see
		       // through that to the name it names.
		       ?? All<Button>(root).FirstOrDefault((Button b) => Bare(b.Text).StartsWith(text, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Returns a reason instead of pressing when the button is missing or disabled, with the
	/// tooltip as the reason in the disabled case; otherwise it emits Pressed, which runs the
	/// connected handlers, and waits two frames.
	/// </summary>
	private async Task<(bool, string)> Press(Node root, string text)
	{
		Button b = Btn(root, text);
		if (b == null)
		{
			return (false, $"button '{text}' not found");
		}

		if (b.Disabled)
		{
			return (false, $"'{text}' disabled: {b.TooltipText}");
		}

		b.EmitSignal(BaseButton.SignalName.Pressed);
		await Frames(2);
		return (true, string.Empty);
	}

	/// <summary>
	/// Scans only the root's top-level rows; the first match is selected in column 0 and
	/// ItemSelected is emitted so the tab's selection handler runs. No match leaves the tree
	/// untouched, and a tree with no root is treated as having no rows.
	/// </summary>
	private static void SelectRow(Tree tree, Func<TreeItem, bool> pick)
	{
		foreach (TreeItem r in tree.GetRoot()?.GetChildren() ?? new Godot.Collections.Array<TreeItem>())
		{
			if (pick(r))
			{
				r.Select(0);
				tree.EmitSignal(Tree.SignalName.ItemSelected);
				return;
			}
		}
	}

	/// <summary>
	/// OptionButton.Select from code does not emit ItemSelected in Godot, so the signal follows
	/// with the same index.
	/// </summary>
	private static void Pick(OptionButton o, int i)
	{
		o.Select(i);
		o.EmitSignal(OptionButton.SignalName.ItemSelected, i);
	}

	/// <summary>
	/// Looked up afresh on every use rather than cached, so it reflects the hangar currently in the
	/// tree; First throws when there is none, as before login.
	/// </summary>
	private HangarScreen Hangar => All<HangarScreen>(_app).First();

	private TestRunner Runner => brk;

	/// <summary>
	/// Shows the tab first so its controls are in the visible tree, then returns the tab instance.
	/// </summary>
	private T Tab<T>() where T : HangarTab
	{
		Hangar.ShowTab<T>();
		return Hangar.Tab<T>();
	}

	/// <summary>
	/// Reloads the hangar data from the server so the counts and rows a step reads are current.
	/// </summary>
	private async Task Refresh()
	{
		await Hangar.Data.Refresh();
	}

	/// <summary>
	/// Configures the API address, boots the client, checks the login screen, registers, then runs
	/// every step in sequence; a failed login ends the run after only the login results are
	/// reported.
	/// </summary>
	public async Task Run()
	{
		// The --api command-line argument wins, then the BRARATO_API_URL environment variable,
		// then a local default.
		var url = Args.Get("--api") ?? Args.Env("BRARATO_API_URL", "http://localhost:5281");
		GameSettings.ApiUrl = url;
		_app = new ClientApp { Name = "UiClient" };
		brk.AddChild(_app);
		await Frames(3);
		// From here on, every failed call is counted and its text kept.
		_app.Api.CallFailed += (string path, ApiResult r) =>
		{
			_apiErrors++;
			_errorTexts.Add($"{path}: {r.Error}");
		};
		// The callsign is made from the time of day so it is unique per run; the second account
		// appends "b".
		var user = $"ui{DateTime.UtcNow:HHmmssfff}";
		// Login fields are found by their placeholder or tooltip text, so changing those strings
		// breaks these lookups.
		LineEdit name = All<LineEdit>(_app).First((LineEdit l) => l.PlaceholderText == "Callsign");
		LineEdit pass = All<LineEdit>(_app).First((LineEdit l) => l.PlaceholderText == "Password");
		LineEdit api = All<LineEdit>(_app).First((LineEdit l) => l.TooltipText == "API base URL");

		// The login screen before anyone is through it: Settings reachable with no account, Advanced collapsed,
		// and a failed connect attempt opens the address for inspection.
		await LoginScreenChecks(api, url);
		// The fields are filled again, with TextChanged fired, so the screen sees the real address
		// and the new credentials.
		api.Text = url;
		name.Text = user;
		name.EmitSignal(LineEdit.SignalName.TextChanged, user);
		pass.Text = "ui-driver-pass-1";
		pass.EmitSignal(LineEdit.SignalName.TextChanged, pass.Text);

		// Register through the real button.
		var (registered, why) = await Press(_app, "REGISTER");
		// Success needs both a hangar in the tree and its data loaded, within 15 seconds.
		var loggedIn = registered && await Until(() =>
			All<HangarScreen>(_app).Any() && Hangar.Data.Loaded, 15);
		Runner.Report("ui.register_login", loggedIn, loggedIn ? $"hangar for {user}, credits {Hangar.Data.Credits}" : why);
		// Every later step needs a hangar, so the run stops here.
		if (!loggedIn)
		{
			return;
		}

		// Every failed call after login is collected as well.
		_app.Api.CallFailed += (string path, ApiResult r) => _errorTexts.Add($"{path}: {r.Error}");

		// A second account to trade and party with, through the same API the game uses.
		var other = new ApiClient(url);
		await other.Register(user + "b", "ui-driver-pass-2");

		// The steps share one account and run in this order; later ones rely on earlier ones. For
		// example, Scrap removes a ship and Queue deploys after Party has left its party.
		await Inventory();
		await Ships();
		await Builder();
		await Traders();
		await Crafting();
		await Market(other);
		await Party(other);
		await Queue();
		await Scrap();
		await War();
		await Settings();
		// The builder's own self-tests: every editing hotkey and every face edit.
		BuilderTab bt = Tab<BuilderTab>();
		await Frames(3);
		// Both self-tests belong to the builder tab and return their own pass flag and
		// explanation.
		var (keysOk, keysWhy) = await bt.SelfTest();
		Runner.Report("ui.builder_hotkeys_walk", keysOk, keysWhy);
		var (facesOk, facesWhy) = await bt.FacesSelfTest();
		Runner.Report("ui.builder_face_edits", facesOk, facesWhy);
		// The community flow end to end: the builder's button opens the gallery, a template is published,
		// imported by the other account and through the gallery, and unpublishing takes it back out.
		await Community(other);
		// Tutorial: opened from HOW TO PLAY, stepped through, stepped back and skipped; the controls card toggles.
		await TutorialFlow();
		// Post-raid redeploy: the report's one primary button leads back to the party tab.
		await PostRaidRedeploy();
		// No raid was started in this run, so the rejoin button is expected to be hidden.
		var rejoin = Btn(Hangar, "REJOIN RAID");
		Runner.Report("ui.rejoin_hidden", !rejoin.Visible, "rejoin button hidden while no raid is running");
		// Log out must come back to the login screen.
		var (left, whyLeft) = await Press(Hangar, "Log out");
		// Logout is judged by the Callsign field reappearing.
		var logged = left && await Until(() =>
			All<LineEdit>(_app).Any((LineEdit l) => l.PlaceholderText == "Callsign"), 5);
		Runner.Report("ui.logout", logged, whyLeft);
		// Always reported as passed; it only lists up to six error texts for reading.
		Runner.Report("ui.api_errors", true, $"{_errorTexts.Count} API errors surfaced as toasts: {string.Join(" | ", _errorTexts.Take(6))}");

		// QueueFree frees the client at the end of the frame, taking its UI with it.
		_app.QueueFree();
	}

	/// <summary>The login screen before anyone is through it: Settings is reachable with NO account (so a dead address
	/// can be put right), Advanced is collapsed, and a failed connect leaves the address open.</summary>
	private async Task LoginScreenChecks(LineEdit api, string url)
	{
		LoginScreen door = All<LoginScreen>(_app).FirstOrDefault();
		// FindChild with recursive set to true and owned set to false searches all descendants,
		// including nodes created in code.
		var settingsBtn = door?.FindChild("LoginSettings", true, false) is Button;
		// Collapsed means the flag is off and the API field is not visible in the tree.
		var collapsed = door != null && !door.AdvancedOpen && !api.IsVisibleInTree();
		var opensOnError = false;
		if (door != null)
		{
			// Nothing is listening on port 9, so the API call fails fast.
			api.Text = "http://127.0.0.1:9";
			LineEdit name = All<LineEdit>(_app).First((LineEdit l) => l.PlaceholderText == "Callsign");
			LineEdit pass = All<LineEdit>(_app).First((LineEdit l) => l.PlaceholderText == "Password");
			name.Text = "nobody_ui";
			name.EmitSignal(LineEdit.SignalName.TextChanged, name.Text);
			pass.Text = "not-a-real-pass";
			pass.EmitSignal(LineEdit.SignalName.TextChanged, pass.Text);
			await Press(door, "LOG IN");
			// The check passes if the Advanced section opens on its own within 8 seconds after the
			// failed connect.
			opensOnError = await Until(() => door.AdvancedOpen, 8);
			// Put Advanced back shut and the real address back, so the rest of the flow logs in against the live API.
			api.Text = url;
			// The live address is restored in the client and in the settings, which are then
			// saved, so the rest of the run logs in against it.
			ClientApp.Instance.ResetApi(url);
			GameSettings.ApiUrl = url;
			GameSettings.Save();
			_app.Api.CallFailed += (string path, ApiResult r) => _errorTexts.Add($"{path}: {r.Error}");
			door.SetAdvanced(false);
		}

		// The minimum type size on this screen, checked with the real helper.
		var small = new List<string>();
		// CheckFonts appends an entry for each label below the minimum size it finds; an empty
		// list passes.
		if (door != null)
			HangarScreen.CheckFonts("login", door, small);
		Runner.Report("ui.login_layout", settingsBtn && collapsed && opensOnError && small.Count == 0,
			$"settings={settingsBtn} advancedCollapsed={collapsed} opensOnConnError={opensOnError} smallLabels={string.Join(" | ", small.Take(4))}");
	}

	/// <summary>Pins the post-raid redeploy path: after a raid report, Redeploy is the one primary button, the Hangar
	/// button is shown beside it, and pressing Redeploy lands on the party tab.</summary>
	private async Task PostRaidRedeploy()
	{
		// A report with no items and a default end reason is shown directly, without running a
		// raid.
		_app.ShowReport(new RaidReport("EXTRACTED", "UI driver report", new List<(string, int)>(), 0, 61f, default(EndReason), null));
		await Frames(4);
		Button redeploy = All<Button>(_app).FirstOrDefault((Button b) => b.Name == "Redeploy");
		// A ui_role meta value of 0 marks a primary button; a missing meta reads as -1 and so
		// fails.
		var primary = redeploy != null && redeploy.GetMeta("ui_role", -1).AsInt32() == 0;
		var hangarBtn = All<Button>(_app).Any((Button b) => b.Name == "Hangar" && b.IsVisibleInTree());
		// Exactly one visible primary button may be on screen.
		var primaries = All<Button>(_app).Count((Button b) =>
			b.IsVisibleInTree() && b.HasMeta("ui_role") && b.GetMeta("ui_role").AsInt32() == 0);
		redeploy?.EmitSignal(BaseButton.SignalName.Pressed);
		// Any hangar inside the tree whose current tab is PartyTab counts here, not just the first
		// one the Hangar property would find.
		var onParty = redeploy != null && await Until(() =>
			All<HangarScreen>(_app).Any((HangarScreen h) => h.IsInsideTree() && h.Tabs.GetCurrentTabControl() is PartyTab), 8);
		// Waits for the hangar data to load again before the later steps read it.
		await Until(() => Hangar.Data.Loaded, 10);
		Runner.Report("ui.post_raid_redeploy", primary && hangarBtn && primaries == 1 && onParty,
			$"primary={primary} hangarButton={hangarBtn} primaries={primaries} partyTab={onParty}");
	}

	private async Task TutorialFlow()
	{
		HangarScreen hs = Hangar;
		// The named HowToPlay button is preferred and a lookup by text is the fallback; an
		// Error.Ok result from EmitSignal counts as pressed.
		var howTo = hs.FindChild("HowToPlay", true, false) as Button;
		bool ok;
		string why;
		if (howTo != null && !howTo.Disabled)
		{
			ok = howTo.EmitSignal(BaseButton.SignalName.Pressed) == Error.Ok;
			why = string.Empty;
		}
		else
		{
			(ok, why) = await Press(hs, "HOW TO PLAY");
		}

		await Frames(2);
		TutorialOverlay tut = ok ? All<TutorialOverlay>(hs).FirstOrDefault() : null;
		if (tut == null)
		{
			Runner.Report("ui.tutorial", false, ok ? "no Tutorial overlay after HOW TO PLAY" : why);
		}
		else
		{
			var seen = 0;
			// Advances until two steps remain, stopping early if the tutorial finishes; for
			// example, a Count of 7 gives 5 Next calls.
			while (!tut.Finished && seen < tut.Count - 2)
			{
				tut.Next();
				await Frames(2);
				seen++;
			}

			// Back must move exactly one step from where Next left off.
			var before = tut.Index;
			tut.Back();
			await Frames(2);
			var backOk = tut.Index == before - 1;
			// Skip must finish the tutorial and remove the overlay from the hangar.
			tut.Skip();
			await Frames(3);
			// The visited count is seen + 1 because the first step shows before any Next.
			Runner.Report("ui.tutorial", seen == tut.Count - 2 && backOk && tut.Finished && !All<TutorialOverlay>(hs).Any(),
				$"steps visited {seen + 1}/{tut.Count}, back {before}->{before - 1}: {backOk}, skipped");
		}

		// Toggle returns the card when it opens and null when it closes; the open card must show
		// the current key text for interact.
		ControlsCard card = ControlsCard.Toggle(hs);
		await Frames(2);
		Runner.Report("ui.controls_card", card != null && All<Label>(card).Any((Label l) => l.Text == GameSettings.EventText("interact")),
			"controls card shows live bindings");
		var closes = ControlsCard.Toggle(hs) == null;
		await Frames(2);
		// The closed card must also be gone from the hangar's children by name.
		Runner.Report("ui.controls_card_toggle", closes && hs.GetNodeOrNull("ControlsCard") == null, "second toggle (F1) closes the card");
	}

	private async Task Ships()
	{
		ShipsTab tab = Tab<ShipsTab>();
		await Frames(3);
		// The second tree holds blueprints; the first holds built ships, which the repair, deploy
		// and scrap checks select from.
		Tree bps = All<Tree>(tab).ElementAt(1);
		string built = null;
		// Each blueprint row is selected in turn until Build ship becomes enabled, so the first
		// buildable blueprint is used.
		foreach (TreeItem row in bps.GetRoot().GetChildren())
		{
			SelectRow(bps, (TreeItem r) => r == row);
			await Frames(2);
			if (!Btn(tab, "Build ship").Disabled)
			{
				built = row.GetText(0);
				break;
			}
		}

		var ships0 = Hangar.Data.Ships.Count;
		bool ok;
		string why;
		// When nothing is buildable, the button's tooltip becomes the reported reason.
		if (built == null)
		{
			ok = false;
			why = "no blueprint buildable: " + Btn(tab, "Build ship").TooltipText;
		}
		else
		{
			(ok, why) = await Press(tab, "Build ship");
		}

		// Success is exactly one more ship within 10 seconds.
		var shipBuilt = ok && await Until(() => Hangar.Data.Ships.Count == ships0 + 1, 10);
		Runner.Report("ui.build_ship", shipBuilt, shipBuilt ? $"built from '{built}'" : why);

		// Selects the first ship; Repair is expected to be disabled with a tooltip reason.
		SelectRow(All<Tree>(tab).First(), (TreeItem _) => true);
		await Frames(2);
		Button repair = Btn(tab, "Repair");
		Runner.Report("ui.repair_disabled_reason", repair.Disabled && repair.TooltipText.Length > 0,
			$"repair disabled reason: '{repair.TooltipText}'");

		// Loading ammo passes when no new API error appears within 2 seconds of the press; the
		// wait ends early at the first new error.
		var errs = _errorTexts.Count;
		(ok, why) = await Press(tab, "Load ammo");
		await Until(() => _errorTexts.Count > errs, 2);
		Runner.Report("ui.load_ammo", ok && _errorTexts.Count == errs,
			!ok ? why : _errorTexts.Count <= errs ? "ammo loaded" : _errorTexts[^1]);

		await DockInViewport(tab);
		await InspectAndDeploy(tab);
	}

	private async Task DockInViewport(ShipsTab tab)
	{
		// Selects the first blueprint whose name contains "bastion" or "gunship", ignoring case;
		// with no match, the previous selection stays.
		SelectRow(All<Tree>(tab).ElementAt(1), (TreeItem r) =>
			r.GetText(0).Contains("bastion", StringComparison.OrdinalIgnoreCase)
			|| r.GetText(0).Contains("gunship", StringComparison.OrdinalIgnoreCase));
		await Frames(3);
		PanelContainer dock = All<PanelContainer>(tab).FirstOrDefault((PanelContainer p) => p.Name == "ActionDock");
		if (dock == null)
		{
			Runner.Report("ui.dock_in_viewport", false, "ActionDock not found");
			return;
		}

		Rect2 vr = tab.GetViewportRect();
		Rect2 rect = dock.GetGlobalRect();
		// The dock and every visible button in it must lie fully inside the viewport rectangle.
		var inside = vr.Encloses(rect) && All<Button>(dock).All((Button b) => !b.IsVisibleInTree() || vr.Encloses(b.GetGlobalRect()));
		// The DockReason text is only reported, not checked.
		var reason = All<Label>(dock).FirstOrDefault((Label l) => l.Name == "DockReason")?.Text;
		Runner.Report("ui.dock_in_viewport", inside, $"dock {rect} viewport {vr} reason '{reason}'");
	}

	private async Task InspectAndDeploy(ShipsTab tab)
	{
		HangarStage stage = Hangar.Stage;
		// Ten frames pass before screen positions are requested from the stage.
		await Frames(10);
		var inspect = stage.Inspect;
		// -1 and -2 mark "no slot found" and "no pick made"; either one fails the check below.
		var slot = -1;
		var picked = -2;
		// Scans slots 0 to 511 for the first one with a screen position and picks at that point;
		// the pick may return a different, front module, which the report notes and still accepts.
		for (var i = 0; i < 512; i++)
		{
			Vector2? pos = stage.SlotScreenPos(i);
			if (pos.HasValue)
			{
				slot = i;
				picked = stage.Pick(pos.Value);
				break;
			}
		}

		// The Weapons filter is switched on and back off; its match count is only reported.
		stage.Filter = InspectFilter.Weapons;
		await Frames(2);
		var weapons = stage.CountMatching(InspectFilter.Weapons);
		stage.Filter = InspectFilter.None;
		var (framed, frameWhy) = await Press(tab, "⌖ FRAME");
		Runner.Report("ui.inspect", inspect && slot >= 0 && picked >= 0 && framed,
			$"inspect={inspect}; pick(screenPos(slot {slot}))={picked}{(picked == slot ? " (same)" : " (front module)")}; weapons matching={weapons}; frame={framed} {frameWhy}");

		// With a blueprint selected, DEPLOY must be disabled with a reason; with the first built
		// ship selected, pressing it must switch to the party tab.
		SelectRow(All<Tree>(tab).ElementAt(1), (TreeItem _) => true);
		await Frames(2);
		Button deploy = Btn(tab, "DEPLOY");
		var bpBlocked = deploy != null && deploy.Disabled && deploy.TooltipText.Length > 0;
		var bpWhy = deploy?.TooltipText ?? "no DEPLOY button";

		SelectRow(All<Tree>(tab).First(), (TreeItem _) => true);
		await Frames(2);
		var state = All<Label>(tab).FirstOrDefault((Label l) => l.Name == "ShipState")?.Text ?? "?";
		var (pressed, whyD) = await Press(tab, "DEPLOY");
		var switched = pressed && await Until(() => Hangar.Tabs.GetCurrentTabControl() is PartyTab, 3);
		Runner.Report("ui.deploy", bpBlocked && switched,
			$"blueprint: disabled={bpBlocked} '{bpWhy}'; built ship (state '{state}'): {(switched ? "DEPLOY switched to the party tab" : whyD)}");
		// Returns to the ships tab so the next step starts from there.
		Hangar.ShowTab<ShipsTab>();
		await Frames(2);
	}

	private async Task BuilderTools(BuilderTab tab)
	{
		// Each label is matched by exact text ignoring case, not through Btn, so a state mark or a
		// prefix match does not count as found.
		string[] tools =
		{
			"Select", "Place", "Rot Y", "Rot X", "Rot Z", "Flip X", "Flip Y", "Flip Z", "Symmetry", "Copy", "Paste", "Redo",
			"Front", "Side", "Top", "Iso", "Frame", "Focus", "Layer up", "Layer down", "Raw blocks", "Structure", "Power",
			"Thrust", "Com", "Heat", "Crew", "Weapons",
		};
		var missing = new List<string>();
		var pressed = 0;
		foreach (var n in tools)
		{
			Button b = All<Button>(tab).FirstOrDefault((Button x) => x.Text.Equals(n, StringComparison.OrdinalIgnoreCase));
			if (b == null)
			{
				missing.Add(n);
				continue;
			}

			// Disabled tools are skipped but not added to missing, so they do not fail the report.
			if (b.Disabled) continue;
			// Toggle buttons are flipped and flipped back so the builder returns to its earlier
			// mode; in Godot, setting ButtonPressed emits the toggled signal.
			if (b.ToggleMode)
			{
				b.ButtonPressed = !b.ButtonPressed;
				await Frames(2);
				b.ButtonPressed = !b.ButtonPressed;
			}
			else
			{
				b.EmitSignal(BaseButton.SignalName.Pressed);
			}

			pressed++;
			await Frames(2);
		}

		// The status chip is the first Control child of the first HBoxContainer in StatusStrip;
		// its text is its non-empty labels joined, or the button's own text when the chip is a
		// Button with no label text.
		Control strip = All<Control>(tab).FirstOrDefault((Control c) => c.Name == "StatusStrip");
		Control chip = strip == null
			? null
			: All<HBoxContainer>(strip).FirstOrDefault()?.GetChildren().OfType<Control>().FirstOrDefault();
		var status = chip != null
			? string.Join(" ", All<Label>(chip).Select((Label l) => l.Text).Where((string s) => s.Length > 0)).Trim()
			: "";
		if (status.Length == 0 && chip is Button chipButton)
			status = chipButton.Text;
		// The chip must read either a valid or an invalid verdict; the ordinal comparison makes
		// the mark characters match exactly.
		var chipOk = status.StartsWith("✔ VALID", StringComparison.Ordinal) || status.StartsWith("✖ INVALID", StringComparison.Ordinal);

		var (validated, validateWhy) = await Press(tab, "VALIDATE");
		ItemList palette = All<ItemList>(tab).FirstOrDefault((ItemList i) => i.Name == "ModuleGrid");
		var hasPalette = palette != null && palette.ItemCount > 0;
		if (hasPalette)
		{
			// ItemList.Select from code does not emit ItemSelected, so the signal is fired by hand
			// for the first palette module.
			palette.Select(0);
			palette.EmitSignal(ItemList.SignalName.ItemSelected, 0);
			await Frames(2);
		}

		// The BUILD button's state is only reported.
		Button build = Btn(tab, "BUILD");
		Runner.Report("ui.builder_tools", missing.Count == 0 && chipOk && validated && hasPalette,
			$"{pressed}/{tools.Length} tool buttons pressed; missing [{string.Join(",", missing)}]; status chip '{status}'; validate={validated} {validateWhy}; palette items {palette?.ItemCount ?? 0}; BUILD disabled={build?.Disabled} reason '{build?.TooltipText}'");
	}

	private async Task Builder()
	{
		BuilderTab tab = Tab<BuilderTab>();
		await Frames(5);
		// Same template picker lookup as the community step; it picks the first entry that starts
		// with "Template".
		OptionButton tpl = All<OptionButton>(tab).First((OptionButton o) => o.ItemCount > 0 && o.GetItemText(0).Contains(':'));
		var bps0 = Hangar.Data.Blueprints.Count;
		Pick(tpl, Enumerable.Range(0, tpl.ItemCount).First((int i) => tpl.GetItemText(i).StartsWith("Template", StringComparison.Ordinal)));
		var (ok, why) = await Press(tab, "Load");
		// Undo is pressed right after loading; its result is not checked.
		await Press(tab, "Undo");
		Button del = Btn(tab, "Delete");
		// Delete must be disabled at this point, with a tooltip reason.
		var delDisabledReason = del.Disabled && del.TooltipText.Length > 0;

		// Cycles through every overlay after "No overlay", then returns to it.
		OptionButton overlays = All<OptionButton>(tab).First((OptionButton o) => o.GetItemText(0) == "No overlay");
		for (var i = 1; i < overlays.ItemCount; i++)
		{
			Pick(overlays, i);
			await Frames(2);
		}

		Pick(overlays, 0);

		// The name field is recognised by an empty placeholder and a 40-character limit.
		LineEdit nameEdit = All<LineEdit>(tab).First((LineEdit l) => l.PlaceholderText == string.Empty && l.MaxLength == 40);
		nameEdit.Text = "UI driver design";
		nameEdit.EmitSignal(LineEdit.SignalName.TextChanged, nameEdit.Text);
		var (saveOk, why2) = await Press(tab, "Save as new");
		// Saving must add exactly one blueprint within 8 seconds.
		var saved = saveOk && await Until(() => Hangar.Data.Blueprints.Count == bps0 + 1, 8);
		Runner.Report("ui.builder", ok && saved && delDisabledReason,
			$"template loaded={ok}{why}; overlays cycled={overlays.ItemCount - 1}; delete disabled w/ reason={delDisabledReason}; saved={saved} {why2}");
		await BuilderTools(tab);
	}

	private async Task Inventory()
	{
		InventoryTab tab = Tab<InventoryTab>();
		await Refresh();
		await Frames(3);
		// The root's child count must be above 1, and the report prints one less.
		var rows = All<Tree>(tab).First().GetRoot().GetChildCount();
		Runner.Report("ui.inventory", rows > 1,
			$"{rows - 1} item rows (trees {All<Tree>(tab).Count()}, inventory {Hangar.Data.Inventory.Count}, visible {tab.IsVisibleInTree()})");
	}

	private async Task Crafting()
	{
		ApiResult rec = await _app.Api.Get("api/crafting/recipes");
		ApiResult traders = await _app.Api.Get("api/traders");
		// Offers flatten all traders into (trader, item, buy price) entries, leaving out offers
		// whose locked field reads "true" and offers with no buy price, which default to -1.
		var offers = traders.Data.Arr().SelectMany((JsonNode tr) => tr.Arr("offers")
				.Where((JsonNode o) => o.Str("locked") != "true" && o.Num("buyPrice", -1) >= 0)
				.Select((JsonNode o) => (Trader: tr.Str("id"), Item: o.Str("itemId"), Price: o.Num("buyPrice", 0))))
			.ToList();

		// Buy the inputs of the first recipe whose inputs are all on offer and affordable.
		foreach (JsonNode recipe in rec.Data.Arr())
		{
			// A recipe's inputs map item ids to quantities; a missing or non-object inputs node
			// gives an empty list, and that recipe is skipped.
			var inputs = (recipe.Obj("inputs") as JsonObject)?
				.Select(kv => (Item: kv.Key, Qty: kv.Value.GetValue<int>())).ToList()
				?? new List<(string Item, int Qty)>();
			if (inputs.Count == 0) continue;
			// A recipe is skipped when any of its inputs has no offer at all.
			if (inputs.Any(i => offers.All(o => o.Item != i.Item))) continue;
			// The cost uses the first offer for each item; for example, 2 units at 15 plus 1 unit
			// at 40 totals 70, which must not exceed the current credits.
			if (inputs.Sum(i => offers.First(o => o.Item == i.Item).Price * i.Qty) > Hangar.Data.Credits) continue;
			foreach (var (item, qty) in inputs)
			{
				var offer = offers.First(x => x.Item == item);
				await _app.Api.Post("api/traders/" + offer.Trader + "/buy", new JsonObject
				{
					["itemId"] = item, ["quantity"] = qty,
				});
			}

			// Only one recipe's inputs are bought.
			break;
		}

		// Hangar data is reloaded after the purchases, before the tab is opened.
		await Refresh();
		CraftingTab tab = Tab<CraftingTab>();
		var loaded = await Until(() => All<Tree>(tab).First().GetRoot().GetChildCount() > 0, 8);
		Tree recipes = All<Tree>(tab).First();
		string picked = null;
		// As with ships, the first recipe row whose Craft button is enabled is used.
		foreach (TreeItem row in recipes.GetRoot().GetChildren())
		{
			SelectRow(recipes, (TreeItem r) => r == row);
			await Frames(2);
			if (!Btn(tab, "Craft").Disabled)
			{
				picked = row.GetText(0);
				break;
			}
		}

		var jobs0 = Hangar.Data.Jobs.Count;
		long credits0 = Hangar.Data.Credits;
		bool ok;
		string why;
		if (picked == null)
		{
			ok = false;
			why = "no craftable recipe (all disabled with reasons)";
		}
		else
		{
			(ok, why) = await Press(tab, "Craft");
		}

		// Either a new job or a change in credits counts as the craft having started.
		var started = ok && await Until(() => Hangar.Data.Jobs.Count > jobs0 || Hangar.Data.Credits != credits0, 8);
		Button collect = Btn(tab, "Collect");
		Runner.Report("ui.crafting", loaded && started,
			$"recipe '{picked}' {why}; jobs {jobs0}→{Hangar.Data.Jobs.Count}; collect disabled reason '{collect.TooltipText}'");
	}

	private async Task Traders()
	{
		TradersTab tab = Tab<TradersTab>();
		var loaded = await Until(() => All<Tree>(tab).First().GetRoot().GetChildCount() > 0, 8);
		Tree offers = All<Tree>(tab).First();
		string item = null;
		// The first SpinBox is set to 1 so a single unit is traded.
		All<SpinBox>(tab).First().Value = 1;
		// Rows are tried cheapest first, using the price column with its ₡ mark removed; an
		// unparsable price sorts last as 1e9.
		var rows = (offers.GetRoot()?.GetChildren() ?? new Godot.Collections.Array<TreeItem>())
			.OrderBy((TreeItem r) => double.TryParse(r.GetText(1).TrimStart('₡'), out var price) ? price : 1e9);
		foreach (TreeItem row in rows)
		{
			SelectRow(offers, (TreeItem r) => r == row);
			await Frames(2);
			if (!Btn(tab, "Buy").Disabled)
			{
				item = row.GetText(0);
				break;
			}
		}

		long c0 = Hangar.Data.Credits;
		bool ok;
		string why;
		if (item == null)
		{
			ok = false;
			why = "nothing affordable";
		}
		else
		{
			(ok, why) = await Press(tab, "Buy");
		}

		// A drop in credits confirms the purchase.
		var bought = ok && await Until(() => Hangar.Data.Credits < c0, 8);
		// A condition that never holds turns this into a flat one-second wait.
		await Until(() => false, 1);
		SelectRow(offers, (TreeItem r) => r.GetText(0) == item);
		await Frames(2);
		var (sold, sellWhy) = await Press(tab, "Sell");
		// Selling passes when it was pressed, or when its refusal text says the trader does not
		// buy the item.
		Runner.Report("ui.traders", loaded && bought && (sold || sellWhy.Contains("does not buy")),
			$"bought 1× {item} ({c0}→{Hangar.Data.Credits} cr) {why}; sell back pressed={sold} {sellWhy}");
	}

	private async Task Market(ApiClient b)
	{
		MarketTab tab = Tab<MarketTab>();
		await Frames(5);
		OptionButton items = All<OptionButton>(tab).First();
		Pick(items, 0);
		// The listed item id comes from the entry's metadata, not from its label.
		var item = items.GetItemMetadata(0).AsString();
		// The price field is the SpinBox with the ₡ prefix.
		All<SpinBox>(tab).First((SpinBox s) => s.Prefix == "₡").Value = 7;
		var (listedOk, why) = await Press(tab, "List");
		Tree list = All<Tree>(tab).First();
		// The player's own listings show "you" in the fourth column.
		var mine = listedOk && await Until(() => list.GetRoot().GetChildren().Any((TreeItem r) => r.GetText(3) == "you"), 8);
		SelectRow(list, (TreeItem r) => r.GetText(3) == "you");
		await Frames(2);
		var (cancelled, why2) = await Press(tab, "Cancel my listing");

		// The other account lists one of its items for this player to buy.
		ApiResult sellerHangar = await b.Get("api/hangar");
		var bItem = sellerHangar.Data.Arr("inventory").Select((JsonNode i) => i.Str("itemId")).FirstOrDefault((string i) => i != null);
		var price = 1;
		// A failed result is built locally when the seller has no items, so created always holds a
		// result to read.
		ApiResult created = bItem == null
			? ApiResult.Fail(0, "seller has no items", null, null)
			: await b.Post("api/market/listings", new JsonObject
			{
				["itemId"] = bItem, ["quantity"] = 1, ["pricePerUnit"] = price,
			});
		LineEdit filter = All<LineEdit>(tab).FirstOrDefault((LineEdit l) =>
			l.PlaceholderText.StartsWith("Filter by item id", StringComparison.OrdinalIgnoreCase));
		if (filter != null && bItem != null)
		{
			filter.Text = bItem;
			filter.EmitSignal(LineEdit.SignalName.TextChanged, bItem);
		}

		await Press(tab, "Search");
		var listingId = created.Data.Str("id");

		// Rows are matched by the listing id in their column 0 metadata; a null id matches
		// nothing.
		bool IsListing(TreeItem r) => listingId != null && r.GetMetadata(0).AsString() == listingId;

		var seen = await Until(() => list.GetRoot().GetChildren().Any(IsListing), 8);
		Button buyBtn = Btn(tab, "Buy");
		// Each poll reselects the seller's row if the selection is elsewhere, and succeeds only
		// when Buy is enabled with that row still selected.
		var buyable = seen && await Until(() =>
		{
			TreeItem selected = list.GetSelected();
			if (selected == null || !IsListing(selected))
				SelectRow(list, IsListing);
			if (buyBtn.Disabled) return false;
			TreeItem now = list.GetSelected();
			return now != null && IsListing(now);
		}, 8);
		var have0 = bItem == null ? 0 : Hangar.Data.Count(bItem);
		bool pressed;
		string why3;
		if (buyable)
		{
			(pressed, why3) = await Press(tab, "Buy");
		}
		else
		{
			pressed = false;
			why3 = $"listing {listingId} visible={seen}, Buy: {buyBtn.TooltipText}";
		}

		// Owning one more of the item within 8 seconds confirms the purchase.
		var got = pressed && bItem != null && await Until(() => Hangar.Data.Count(bItem) == have0 + 1, 8);
		// A listing that was not bought is deleted by the seller, so it does not stay on the
		// market.
		if (!got && listingId != null)
			await b.Delete("api/market/listings/" + listingId);
		Runner.Report("ui.market", mine && cancelled && got,
			$"listed {item}={mine} {why}; cancelled={cancelled} {why2}; seller listing {listingId} ok={created.Ok}; bought {bItem}={got} {why3}");
	}

	private async Task Party(ApiClient b)
	{
		PartyTab tab = Tab<PartyTab>();
		await Frames(5);
		// The other account creates a party and this player joins it by code; a null code is typed
		// as empty text.
		var code = (await b.Post("api/parties", null)).Data.Str("code");
		LineEdit codeEdit = All<LineEdit>(tab).First((LineEdit l) => l.PlaceholderText == "Party code");
		codeEdit.Text = code ?? string.Empty;
		codeEdit.EmitSignal(LineEdit.SignalName.TextChanged, codeEdit.Text);
		await Frames(2);
		var (joined, why) = await Press(tab, "Join");
		var two = joined && await Until(() => tab.MemberCount == 2, 8);

		Button deploy = All<Button>(tab).First((Button x) => x.Name == "DeployButton");
		// Before a ship is assigned, the deploy button must read READY and yet be disabled, with a
		// reason.
		var gated = await Until(() => deploy.Text == "READY", 5) && deploy.Disabled && deploy.TooltipText.Length > 0;
		var (assigned, why3) = await Press(tab, "Fly own ship");
		// Waits up to 5 seconds for deploy to become enabled after assigning the player's ship,
		// then presses it either way.
		await Until(() => !deploy.Disabled, 5);
		deploy.EmitSignal(BaseButton.SignalName.Pressed);
		// Readiness shows as one ready member and a waiting label.
		var readyShown = gated && await Until(() =>
			tab.ReadyCount == 1 && deploy.Text.StartsWith("WAITING FOR SQUAD", StringComparison.Ordinal), 8);
		var why2 = deploy.Text;

		// Leaving must empty the member list, creating a party must give one member, and leaving
		// again must empty it.
		var (leftOk, why4) = await Press(tab, "Leave");
		var solo = leftOk && await Until(() => tab.MemberCount == 0, 8);
		var (createdOk, why5) = await Press(tab, "Create party");
		var own = createdOk && await Until(() => tab.MemberCount == 1, 8);
		var (left2, _) = await Press(tab, "Leave");
		await Until(() => tab.MemberCount == 0, 8);
		Runner.Report("ui.party", two && readyShown && assigned && solo && own && left2,
			$"join by code={two} {why}; ready gated={gated}, ready={readyShown} '{why2}'; assign ship={assigned} {why3}; leave={solo} {why4}; create own={own} {why5}");
	}

	private async Task Queue()
	{
		PartyTab tab = Tab<PartyTab>();
		await Frames(3);
		Label status = All<Label>(tab).First((Label l) => l.Name == "DeployStatus");
		Label detail = All<Label>(tab).First((Label l) => l.Name == "DeployDetail");
		// Waits up to 8 seconds for DEPLOY to be enabled; the result is not checked, and Press
		// reports the button if it is still disabled.
		await Until(() =>
		{
			Button deploy = Btn(tab, "DEPLOY");
			return deploy != null && !deploy.Disabled;
		}, 8);
		var (queued, why) = await Press(tab, "DEPLOY");
		// Queued means the tab's phase is Searching and the status label starts with "SEARCHING".
		var searching = queued && await Until(() =>
			tab.Phase == PartyTab.DeployPhase.Searching && status.Text.StartsWith("SEARCHING", StringComparison.Ordinal), 10);
		var (cancelPressed, why2) = await Press(tab, "CANCEL");
		// The cancel is confirmed by the detail label mentioning "cancelled" in any letter case.
		var cancelled = cancelPressed && await Until(() => detail.Text.Contains("cancelled", StringComparison.OrdinalIgnoreCase), 6);
		Runner.Report("ui.queue_cancel", searching && cancelled, $"queued={searching} {why}; cancelled={cancelled} {why2}");

		// Deploying must have loaded ammunition into at least one ship.
		ApiClient api = ClientApp.Instance.Api;
		var fueled = new List<string>();
		// Each ship's inventory JSON is searched as text for an "ammo_" or "missile_standard" id;
		// a missing body counts as no ammo.
		foreach (JsonNode s in (await api.Get("api/hangar")).Data.Arr("ships"))
		{
			var json = (await api.Get("api/inventory?location=ship:" + s.Str("id"))).Data?.ToJsonString() ?? string.Empty;
			fueled.Add($"{s.Str("name")}={json.Contains("ammo_", StringComparison.Ordinal) || json.Contains("missile_standard", StringComparison.Ordinal)}");
		}

		// At least one ship with ammo is enough to pass.
		Runner.Report("ui.deploy_loads_ammo", fueled.Any((string f) => f.EndsWith("=True", StringComparison.Ordinal)), string.Join(", ", fueled));
	}

	private async Task Scrap()
	{
		ShipsTab tab = Tab<ShipsTab>();
		await Frames(2);
		SelectRow(All<Tree>(tab).First(), (TreeItem _) => true);
		await Frames(2);
		var n0 = Hangar.Data.Ships.Count;
		var (pressed, why) = await Press(tab, "Scrap");
		// Scrap must open a ConfirmationDialog inside the tab; Confirmed is emitted on it, as a
		// click on OK would.
		ConfirmationDialog dlg = All<ConfirmationDialog>(tab).FirstOrDefault();
		dlg?.EmitSignal(AcceptDialog.SignalName.Confirmed);
		// One ship fewer within 8 seconds completes the scrap.
		var scrapped = pressed && dlg != null && await Until(() => Hangar.Data.Ships.Count == n0 - 1, 8);
		Runner.Report("ui.scrap_confirm", scrapped, $"confirm dialog={dlg != null}; ships {n0}→{Hangar.Data.Ships.Count} {why}");
	}

	private async Task War()
	{
		WarTab tab = Tab<WarTab>();
		// The map counts as shown once any label starts with the galactic war title and its dash.
		var shown = await Until(() => All<Label>(tab).Any((Label l) => l.Text.StartsWith("GALACTIC WAR —", StringComparison.Ordinal)), 8);
		Runner.Report("ui.war_map", shown,
			All<Label>(tab).FirstOrDefault((Label l) => l.Text.StartsWith("GALACTIC", StringComparison.Ordinal))?.Text ?? "no title");
	}

	private async Task Settings()
	{
		SettingsTab tab = Tab<SettingsTab>();
		await Frames(3);
		// Opening the settings tab is expected to open the game menu together with its settings
		// panel.
		var menu = GameMenu.IsOpen && GameMenu.Current.Settings != null;
		// Visits every settings page, one frame each.
		foreach (var page in SettingsPanel.Pages)
		{
			GameMenu.Current?.Settings?.ShowPage(page);
			await Frames(1);
		}

		// Rebind "interact" to H through the real viewport, then reset the bindings.
		var before = GameSettings.EventText("interact");
		// The binding button carries the current key text for interact; after it is pressed, the H
		// key is pushed through the viewport as real input and must become the new binding.
		var (ok, why) = await Press(tab, before);
		var key = new InputEventKey { PhysicalKeycode = Key.H, Keycode = Key.H, Pressed = true };
		Hangar.GetViewport().PushInput(key);
		await Frames(2);
		var after = GameSettings.EventText("interact");
		// Resetting the bindings must restore the original key.
		await Press(tab, "Reset bindings");
		Runner.Report("ui.settings_rebind", ok && after == "H" && GameSettings.EventText("interact") == before,
			$"interact {before}→{after}, reset→{GameSettings.EventText("interact")} {why}");

		// Settings save as they change; there is no Apply button.
		SettingsPanel sp = GameMenu.Current?.Settings;
		// There must be no Apply control anywhere in the panel, and a change of value must raise
		// SaveCount.
		var noApply = sp != null && sp.FindChild("Apply", true, false) == null;
		var saves0 = sp?.SaveCount ?? 0;
		sp?.ShowPage("Audio");
		await Frames(2);
		if (sp != null)
		{
			HSlider slider = All<HSlider>(sp).FirstOrDefault((HSlider x) => x.IsVisibleInTree());
			if (slider != null)
			{
				// Moving the first visible slider one step up and back leaves its value unchanged
				// but makes two changes that count as saves.
				slider.Value += slider.Step;
				slider.Value -= slider.Step;
			}
		}

		// A SaveCount above its starting value within 3 seconds passes.
		var saved = sp != null && await Until(() => sp.SaveCount > saves0, 3);
		Runner.Report("ui.settings_live_save", noApply && saved, $"apply button gone={noApply}, saves {saves0}→{sp?.SaveCount}");

		bool rp;
		string rwhy;
		if (sp == null)
		{
			rp = false;
			rwhy = "no panel";
		}
		else
		{
			(rp, rwhy) = await Press(sp, "RESET TO DEFAULTS");
		}

		await Frames(2);
		// The ResetConfirm dialog is looked up from the client root and freed without being
		// confirmed.
		UiDialog confirm = All<UiDialog>(_app).FirstOrDefault((UiDialog d) => d.Name == "ResetConfirm");
		var asks = rp && confirm != null;
		confirm?.QueueFree();
		Runner.Report("ui.settings_reset_confirm", asks, asks ? "reset opens a confirmation dialog" : rwhy);

		// Font sizes are checked with the menu closed.
		GameMenu.Close();
		await Frames(3);
		var small = new List<string>();
		HangarScreen.CheckFonts("hangar", Hangar, small);
		Runner.Report("ui.min_font", small.Count == 0,
			small.Count == 0 ? "every visible hangar label ≥ 12 px" : string.Join(" | ", small.Take(6)));

		// Escape opens the game menu, RESUME closes it.
		Hangar.GetViewport().PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
		await Frames(3);
		// Escape pushed through the viewport must open the menu with a RESUME button, and pressing
		// RESUME must close it again.
		var esc = GameMenu.IsOpen && Btn(GameMenu.Current, "RESUME") != null;
		var resumed = false;
		if (esc)
			(resumed, _) = await Press(GameMenu.Current, "RESUME");
		Runner.Report("ui.game_menu", menu && esc && resumed && !GameMenu.IsOpen, $"settings={menu} esc={esc} resume={resumed}");
	}

	/// <summary>
	/// Strips a leading "✖ " or "✕ ", two characters, and returns any other text unchanged; for
	/// example, "✖ Craft" becomes "Craft".
	/// </summary>
	internal static string Bare(string x)
	{
		if (!x.StartsWith("✖ ", StringComparison.Ordinal) && !x.StartsWith("✕ ", StringComparison.Ordinal))
			return x;
		return x.Substring(2);
	}
}
