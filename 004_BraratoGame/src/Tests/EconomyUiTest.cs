/*
 * Exercises the hangar's economy screens end to end by building a client app under the test runner
 * and registering through the login form. It then acts only through the widgets, selecting tree
 * rows and emitting button signals, and checks each result against direct API reads. Beyond
 * loading and unloading ammo, it checks the disabled cargo move, the crafting why-not text, the
 * missing-parts plan and Collect All. Each check goes to the runner under an "economy." key. The
 * steps must run in order, because later ones reuse the hangar data, the ship id and the inventory
 * view set up earlier.
 */
using System.Text.Json.Nodes;
using Brarato.Game.Client;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Hangar;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>
/// Drives the inventory/crafting screens against a live test server: register, load
/// 50 rounds onto a new fighter, unload them again, and cross-check the rows the
/// screen draws against what the API reports.
/// </summary>
public sealed class EconomyUiTest
{
    private TestRunner _runner;
    /// <summary>
    /// Assigned at the start of Run; Loadout and Matches read it, so they must not run before Run.
    /// </summary>
    private ClientApp _app = null!;

    public EconomyUiTest(TestRunner t) { _runner = t; }

    /// <summary>
    /// Gives the UI time to process signals and redraw; an n of zero or less returns at once.
    /// </summary>
    private async Task Frames(int n = 1)
    {
        for (int i = 0; i < n; i++)
        {
            await _runner.Frame();
        }
    }

    /// <summary>
    /// Re-checks a synchronous condition once per frame until it holds or the deadline passes, for
    /// example seconds = 15 gives a deadline 15000 ms ahead; the final cond() call means a
    /// condition that turns true right at the deadline still counts.
    /// </summary>
    private async Task<bool> Until(Func<bool> cond, double seconds)
    {
        ulong end = Time.GetTicksMsec() + (ulong)(seconds * 1000);
        while (!cond() && Time.GetTicksMsec() < end)
        {
            await _runner.Frame();
        }

        return cond();
    }

    /// <summary>
    /// Depth-first walk that yields a node before its descendants and never yields root itself, so
    /// First() finds the earliest match in tree order.
    /// </summary>
    private static IEnumerable<T> All<T>(Node root) where T : Node
    {
        foreach (Node child in root.GetChildren())
        {
            if (child is T match)
            {
                yield return match;
            }

            foreach (T nested in All<T>(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// First() throws when no HangarScreen exists yet, so callers test Any() before reading this.
    /// </summary>
    private HangarScreen Hangar
        => All<HangarScreen>(_app).First();

    /// <summary>
    /// Returns the count of the first loadout stack with this item id, or 0 when there is none; it
    /// does not add up several stacks of the same item.
    /// </summary>
    private async Task<int> Loadout(string shipId, string item)
    {
        var loadout = (await _app.Api.Get($"api/inventory?location=ship:{shipId}")).Data
            .Obj("loadout");
        var stack = loadout.Arr("items").FirstOrDefault(i => i.Str("itemId") == item);
        return stack is null ? 0 : (int)stack.Num("count");
    }

    public async Task Run()
    {
        // A --api argument wins over the environment variable, which wins over the localhost
        // default.
        string api = Args.Get("--api") ?? Args.Env("BRARATO_API_URL", "http://localhost:5281");
        GameSettings.ApiUrl = api;
        _app = new ClientApp { Name = "EconClient" };
        _runner.AddChild(_app);
        await Frames(3);

        var callsign = All<LineEdit>(_app).First(l => l.PlaceholderText == "Callsign");
        var password = All<LineEdit>(_app).First(l => l.PlaceholderText == "Password");
        All<LineEdit>(_app).First(l => l.TooltipText == "API base URL").Text = api;
        // The UTC time down to milliseconds makes each run's callsign new, for example
        // 13:05:09.123 gives eco130509123.
        string name = $"eco{DateTime.UtcNow:HHmmssfff}";
        callsign.Text = name;
        // Setting Text in code does not raise TextChanged, so the signal is emitted by hand for
        // handlers that track the field.
        callsign.EmitSignal(LineEdit.SignalName.TextChanged, callsign.Text);
        password.Text = "economy-pass-1";
        password.EmitSignal(LineEdit.SignalName.TextChanged, password.Text);
        All<Button>(_app).First(b => b.Text == "REGISTER").EmitSignal(BaseButton.SignalName.Pressed);
        // Any() is checked before the Hangar property so that First() cannot throw while the login
        // is still in progress.
        bool loggedIn = await Until(() => All<HangarScreen>(_app).Any() && Hangar.Data.Loaded, 15);
        _runner.Report("economy.login", loggedIn, name);
        if (!loggedIn)
        {
            return;
        }

        // One fresh fighter from the starter blueprint.
        var data = Hangar.Data;
        var bps = data.Blueprints;
        // The id of the blueprint named starter_fighter_dart, or null when no blueprint has that
        // name.
        string? fighter = bps
            .Select(b => b.Str("id"))
            .FirstOrDefault(id => id is not null && bps.First(b => b.Str("id") == id).Str("name") == "starter_fighter_dart");
        // Without a blueprint no request is sent; a failed result carries the reason into the load
        // report.
        ApiResult created = fighter is null
            ? ApiResult.Fail(0, "no fighter blueprint")
            : await _app.Api.Post("api/ships", new JsonObject
            {
                ["blueprintId"] = fighter,
                ["name"] = "Econ Test"
            });
        // Refreshed so that the hangar data includes the newly created ship.
        await data.Refresh();
        // An empty id keeps the remaining steps running when creation failed; they then report
        // failure instead of stopping.
        string shipId = created.Data.Str("id") ?? string.Empty;
        Hangar.ShowTab<InventoryTab>();
        var inv = Hangar.Tab<InventoryTab>();
        await inv.Reload();
        await Frames(3);

        // Select the ammo row and load 50 rounds onto the ship's weapons.
        var tree = All<Tree>(inv).First();
        // The pipes on both sides make the item id match as a whole field of the row metadata, not
        // as part of a longer id.
        var ammoRow = tree.GetRoot()?.GetChildren()
            .FirstOrDefault(r => r.GetMetadata(0).AsString().Contains("|ammo_autocannon|", StringComparison.Ordinal));
        ammoRow?.Select(0);
        // Selecting a row in code does not fire the handler, so ItemSelected is emitted even when
        // no row matched.
        tree.EmitSignal(Tree.SignalName.ItemSelected);
        await Frames(2);
        var spin = All<SpinBox>(inv).FirstOrDefault(s => s.Name == "SplitQty");
        var load = All<Button>(inv).FirstOrDefault(b => b.Name == "LoadWeapons");
        // Read before pressing so the check is relative: with 20 already loaded, success means
        // reaching 70.
        int before = await Loadout(shipId, "ammo_autocannon");
        if (spin is not null)
        {
            spin.Value = 50;
        }

        // Text for the report showing why the load may not have been attempted.
        string state = load is null ? "missing"
            : load.Disabled ? $"disabled: {load.TooltipText}" : "ok";
        bool applied = false;
        if (load is not null && !load.Disabled)
        {
            load.EmitSignal(BaseButton.SignalName.Pressed);
            // Poll rather than guess at the transfer's duration.
            applied = await PollUntil(async () => await Loadout(shipId, "ammo_autocannon") == before + 50, 8);
        }

        await inv.Reload();
        await Frames(2);

        // The stash is checked after the load, since the 50 rounds should have left it.
        var stashCheck = await Matches(inv, "stash");
        _runner.Report("economy.qty_after_load", stashCheck.Ok, stashCheck.Detail);
        // The trailing Loadout call reads the count again at report time, so the message shows the
        // value after polling.
        _runner.Report("economy.load_weapons", created.Ok && applied, $"ship={created.Ok} {created.Error}; ammo row={ammoRow is not null}; load btn={state}; loadout {before}→{await Loadout(shipId, "ammo_autocannon")}");

        // Cargo view: move the whole loadout stack back to the stash.
        inv.ShowView(InventoryTab.View.Cargo);
        await inv.Reload();
        await Frames(3);
        tree = All<Tree>(inv).First();
        var loadoutRow = tree.GetRoot()?.GetChildren()
            .FirstOrDefault(r => r.GetMetadata(0).AsString().Contains(":loadout|ammo_autocannon|", StringComparison.Ordinal));
        loadoutRow?.Select(0);
        tree.EmitSignal(Tree.SignalName.ItemSelected);
        await Frames(2);
        var dump = All<Button>(inv).FirstOrDefault(b => b.Name == "ToStash");
        string unloadState = dump is null ? "missing"
            : dump.Disabled ? $"disabled: {dump.TooltipText}" : "ok";
        bool unloaded = false;
        if (dump is not null && !dump.Disabled)
        {
            dump.EmitSignal(BaseButton.SignalName.Pressed);
            // The unload counts only when the loadout holds none of the item at all.
            unloaded = await PollUntil(async () => await Loadout(shipId, "ammo_autocannon") == 0, 8);
        }

        await inv.Reload();
        await Frames(2);
        // For a ship the check covers both its cargo and its loadout stacks.
        var shipCheck = await Matches(inv, $"ship:{shipId}");
        _runner.Report("economy.qty_ship", shipCheck.Ok, shipCheck.Detail);
        _runner.Report("economy.unload", unloaded, $"loadout row={loadoutRow is not null}; to stash={unloadState}");

        // Stash view, first stack toward cargo (the fighter has no cargo bay) — disabled, with a reason.
        inv.ShowView(InventoryTab.View.Stash);
        await inv.Reload();
        await Frames(2);
        tree = All<Tree>(inv).First();
        // Whatever stack comes first will do, since any stash item must be refused for a fighter
        // with no cargo bay.
        tree.GetRoot()?.GetChildren().FirstOrDefault()?.Select(0);
        tree.EmitSignal(Tree.SignalName.ItemSelected);
        await Frames(2);
        var toCargo = All<Button>(inv).FirstOrDefault(b => b.Name == "ToCargo");
        // Passes only when the button exists, is disabled and gives a non-empty tooltip reason.
        _runner.Report("economy.cargo_reason", toCargo is not null && toCargo.Disabled
            && toCargo.TooltipText.Length > 0, $"fighter has no cargo bay → '{toCargo?.TooltipText}'");

        // ------------------------------------------------------------------------------
        // Crafting: why-not on a recipe, then queue the missing components for a ship plan.
        // ------------------------------------------------------------------------------
        Hangar.ShowTab<CraftingTab>();
        var craft = Hangar.Tab<CraftingTab>();
        var recipes = All<Tree>(craft).First();
        // Waits for the recipe list to fill; a timeout is not reported here, and the later checks
        // fail instead.
        await Until(() => recipes.GetRoot()?.GetChildCount() > 0, 8);
        craft.ShowRecipe("craft_fusion_core");
        await Frames(2);
        // Matched without regard to case, so "CRAFT" or "craft" also qualify.
        var actionBtn = All<Button>(craft).First(b => string.Equals(b.Text, "Craft", StringComparison.OrdinalIgnoreCase));
        var whyNot = All<Label>(craft).First(l => l.Name == "CraftWhy");
        // A refused craft must show all three: a disabled button, a ✖-prefixed explanation and a
        // tooltip.
        _runner.Report("economy.why_not", actionBtn.Disabled
            && whyNot.Text.StartsWith("✖", StringComparison.Ordinal) && actionBtn.TooltipText.Length > 0,
            $"'{whyNot.Text}'");

        var gunshipBlueprint = data.Blueprints.FirstOrDefault(b => b.Str("name") == "starter_gunship_bastion");
        // Falls back to the fighter blueprint when the gunship one is absent.
        string? targetBlueprint = gunshipBlueprint is not null ? gunshipBlueprint.Str("id") : fighter;
        craft.PlanFor(targetBlueprint!);
        var craftMissing = All<Button>(craft).First(b => b.Name == "CraftMissingComponents");
        bool planShown = await Until(() => All<Label>(craft).Any(l => l.Text.StartsWith("PARTS IN STOCK", StringComparison.OrdinalIgnoreCase)), 10);
        await Frames(3);
        int jobs0 = data.Jobs.Count;
        // Starts true so that a disabled button is judged only by its tooltip in the report below.
        bool queued = true;
        if (!craftMissing.Disabled)
        {
            craftMissing.EmitSignal(BaseButton.SignalName.Pressed);
            // Counts as queued when the job count grows or when either status label appears.
            queued = await Until(() => data.Jobs.Count > jobs0
                || All<Label>(craft).Any(l => l.Text.StartsWith("NOTHING QUEUED", StringComparison.Ordinal)
                    || l.Text.StartsWith("QUEUED ", StringComparison.Ordinal)), 8);
        }

        // A disabled Craft Missing button passes only when it gives a tooltip reason.
        _runner.Report("economy.plan", planShown && queued && (craftMissing.Disabled
                ? craftMissing.TooltipText.Length > 0 : true),
            $"plan rendered={planShown}; craft missing {(craftMissing.Disabled ? $"disabled: {craftMissing.TooltipText}" : $"queued jobs {jobs0}→{data.Jobs.Count}")}");

        var takeAll = All<Button>(craft).First(b => b.Name == "CollectAll");
        // A disabled button must explain itself; an enabled one must show the "Collect all ("
        // label.
        _runner.Report("economy.collect_all", takeAll.Disabled ? takeAll.TooltipText.Length > 0
            : takeAll.Text.StartsWith("Collect all (", StringComparison.Ordinal),
            $"'{takeAll.Text}' {takeAll.TooltipText}");
    }

    /// <summary>True when every row on screen matches a real stack and vice versa.</summary>
    private async Task<(bool Ok, string Detail)> Matches(InventoryTab inv, string location)
    {
        var result = await _app.Api.Get($"api/inventory?location={location}");
        var list = result.Data;
        var server = new Dictionary<string, int>();
        // The stash response lists items at the top level, while a ship response splits them into
        // cargo and loadout objects.
        if (location == "stash")
        {
            foreach (var s in list.Arr("items"))
            {
                Key(s, "stash");
            }
        }
        else
        {
            foreach (var s in list.Obj("cargo").Arr("items"))
            {
                Key(s, $"{location}:cargo");
            }

            foreach (var s in list.Obj("loadout").Arr("items"))
            {
                Key(s, $"{location}:loadout");
            }
        }

        var shown = new Dictionary<string, int>();
        foreach (var e in inv.Entries)
        {
            // Uses the same key format as Key below, so both sides are compared the same way.
            string k = $"{e.Loc}|{e.ItemId}|{e.InstanceId}";
            shown[k] = shown.GetValueOrDefault(k) + e.Count;
        }

        // The union of the keys catches stacks that only one side has.
        var missing = server.Keys.Union(shown.Keys)
            .Where(k => server.GetValueOrDefault(k) != shown.GetValueOrDefault(k)).ToList();
        // A failed API read also fails the match, and at most five differing keys are listed.
        return (result.Ok && missing.Count == 0,
            $"{location}: server {server.Count} stacks / {server.Values.Sum()} items, shown {shown.Count} / {shown.Values.Sum()}"
            + (missing.Count > 0 ? " DIFF " + string.Join(", ", missing.Take(5)) : string.Empty));

        // Local function that adds into the server map captured from the enclosing method.
        void Key(JsonNode n, string loc)
        {
            string k = $"{loc}|{n.Str("itemId")}|{n.Str("instanceId")}";
            server[k] = server.GetValueOrDefault(k) + (int)n.Num("count");
        }
    }

    /// <summary>
    /// Awaits an async check, then waits ten frames before trying again. Unlike Until, it returns
    /// false at the deadline without one last check.
    /// </summary>
    private async Task<bool> PollUntil(Func<Task<bool>> cond, double seconds)
    {
        ulong end = Time.GetTicksMsec() + (ulong)(seconds * 1000);
        while (Time.GetTicksMsec() < end)
        {
            if (await cond())
            {
                return true;
            }

            await Frames(10);
        }

        return false;
    }
}
