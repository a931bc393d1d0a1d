/*
 * Runs the hangar's fabrication screen as three panes switched by SetMode: a filterable recipe
 * list with a detail panel and production chain, a blueprint plan of what a saved ship still
 * needs, and a research tree. Recipes are fetched once into _recipeData. Jobs are fetched into
 * _jobData and refreshed by polling in _Process, by FabWatch completion events and by
 * OnDataChanged, and Jobs() falls back to Data.Jobs when no fetched list exists. Craftability is
 * judged against the local stash and credits in Data, so each render calls Reasons again. Actions
 * post to the crafting and research endpoints and then await Data.Refresh. The queue is drawn both
 * as the hidden _jobs table, which holds the selection, and as JobRow widgets that mirror it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Core;
using Brarato.Core.Content;
using Brarato.Core.Crafting;
using Brarato.Core.Ships;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>
/// Economy action: fabrication and research. Recipe browser with search, station
/// tabs, input availability, fees and durations, plus the local queue with
/// progress bars and a collect-ready pulse (the server caps it at 5 running).
/// </summary>
public partial class CraftingTab : HangarTab
{
    /// <summary>
    /// _recipes and _jobs are built hidden, but they still hold the current selection and the row
    /// metadata that the card and JobRow views read and write.
    /// </summary>
    private Tree _recipes = null!;
    private Tree _jobs = null!;
    private SpinBox _count = null!;
    private Button _craft = null!;
    private Button _collect = null!;
    private Button _collectAll = null!;
    private Button _onlyReady = null!;
    private Button _chainBtn = null!;
    private LineEdit _search = null!;
    private VBoxContainer _cards = null!;
    private VBoxContainer _recipeMode = null!, _planMode = null!, _queueRows = null!;
    private VBoxContainer _detailBody = null!, _chain = null!;
    private HFlowContainer _stationChips = null!;
    private Label _queueTag = null!, _why = null!, _empty = null!;
    private FramePanel _detailFrame = null!;
    private List<Button> _modeBtns = new();
    /// <summary>
    /// _station is one of the Stations entries, and "ALL" turns off the station filter in
    /// FillRecipes.
    /// </summary>
    private string _station = "ALL";
    /// <summary>
    /// _sel is the selected recipe id. It survives list rebuilds because FillRecipes and
    /// SelectRecipe re-select rows by id rather than by position.
    /// </summary>
    private string? _sel;
    /// <summary>
    /// _pendingRecipe holds a recipe asked for before _recipeData arrived. UpdateInfo selects it
    /// once Recipe can resolve it, then clears it.
    /// </summary>
    private string? _pendingRecipe;
    /// <summary>
    /// _flash collects job ids reported finished by FabWatch, and Update marks the matching JobRow
    /// so it pulses.
    /// </summary>
    private readonly HashSet<string> _flash = new();
    private JsonArray _recipeData = new();
    /// <summary>
    /// _jobData stays null until a job fetch succeeds and goes back to null when one fails, so
    /// Jobs() then reads Data.Jobs instead.
    /// </summary>
    private JsonArray? _jobData;
    /// <summary>
    /// _jobPoll accumulates the seconds since the last queue redraw in _Process.
    /// </summary>
    private double _jobPoll;
    private static readonly string[] Stations = ["ALL", "REFINERY", "FABRICATOR", "MUNITIONS", "SHIPYARD"];
    /// <summary>
    /// _chainTarget records the output, quantity and recipe that BuildChain last planned, so
    /// QueueChain asks the server for the chain the panel is showing.
    /// </summary>
    private (string Out, int Qty, string? Recipe) _chainTarget;
    private OptionButton _bpPick = null!;
    private VBoxContainer _planBody = null!;
    private Button _craftMissing = null!;
    private Label _planStatus = null!;
    /// <summary>
    /// _queueMsg keeps the last queue-plan outcome so the status line can show it again after the
    /// next successful re-plan. Choosing another blueprint clears it.
    /// </summary>
    private string _queueMsg = string.Empty;
    /// <summary>
    /// _plan is the plan JSON being rendered, from the server or from LocalPlan, and _planLocal
    /// tells RenderPlan which one it is. _planSeq numbers plan requests so that only the newest
    /// reply is kept.
    /// </summary>
    private JsonNode? _plan;
    private bool _planLocal;
    private string? _planBp;
    private int _planSeq;
    private VBoxContainer _resMode = null!, _resBody = null!;
    private ResearchGraph _graph = null!;
    private FramePanel _resFrame = null!;
    private Label _resSummary = null!;
    /// <summary>
    /// _resSel is the selected research node id, shared by the graph and the detail panel.
    /// </summary>
    private string? _resSel;

    /// <summary>
    /// The hidden table row carries the recipe id in column 0 metadata, and an empty selection
    /// passes null, which SelectRecipe ignores.
    /// </summary>
    private void OnRecipeRowSelected() { var r = _recipes.GetSelected(); SelectRecipe(r?.GetMetadata(0).AsString()); }
    private void ShowTraders() => Screen.ShowTab<TradersTab>();

    private void ShowMarket() => Screen.ShowTab<MarketTab>();

    /// <summary>Fabricator bay: show and select the recipe(s) that produce a popular item.</summary>
    public void Find(string text)
    {
        // Switches to the recipe pane and filters by the given text. Setting Text from code does
        // not emit TextChanged in Godot, so FillRecipes is called directly. A single surviving row
        // is selected; otherwise the user picks from the narrowed list.
        SetMode(0);
        _search.Text = text;
        FillRecipes();
        if (_recipes.GetRoot()?.GetChildCount() == 1)
            SelectRecipe(_recipes.GetRoot().GetChild(0).GetMetadata(0).AsString());
    }

    /// <summary>From a planet's fabricator bay: open the queue with one recipe selected and ready to craft.</summary>
    public void ShowRecipe(string recipeId)
    {
        // Clears the search and station filters so the requested recipe cannot be filtered out.
        // The id is also parked in _pendingRecipe, so UpdateInfo re-selects it once Recipe first
        // resolves it, which covers a call made before LoadRecipes finishes.
        SetMode(0);
        _search.Text = string.Empty;
        _station = "ALL";
        _pendingRecipe = recipeId;
        FillRecipes();
        SelectRecipe(recipeId);
    }

    public override void _Ready()
    {
        // The left column is 580 wide. The right detail column is created separately further down
        // and assigned to RightPanel.
        var (_, left) = HangarScreen.SideLayout(this, 580f);
        left.AddThemeConstantOverride("separation", 6);

        var head = UiTheme.HBox(8);
        head.AddChild(UiTheme.Header("Fabrication"));
        _queueTag = UiTheme.Data(string.Empty, 12, UiTheme.Violet);
        _queueTag.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _queueTag.HorizontalAlignment = HorizontalAlignment.Right;
        _queueTag.VerticalAlignment = VerticalAlignment.Center;
        head.AddChild(_queueTag);
        left.AddChild(head);

        // The segment order fixes the mode numbers SetMode uses: 0 is recipes, 1 is ship plan and
        // 2 is research, with recipes pressed at start.
        var modes = EconLayout.Segments(new[] { "⚙ RECIPES", "▦ SHIP PLAN", "◈ RESEARCH" }, 0, SetMode, out _modeBtns);
        _modeBtns[0].Name = "ModeRecipes";
        _modeBtns[1].Name = "ModePlan";
        _modeBtns[2].Name = "ModeResearch";
        _modeBtns[2].TooltipText = "Research tree: unlock modules, recipes, blueprint slots and paint schemes";
        _modeBtns[1].TooltipText = "Pick a saved blueprint: plan every missing module and material, queue what can be crafted now";
        foreach (var b in _modeBtns) b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        left.AddChild(modes);

        _recipeMode = UiTheme.VBox(6);
        _recipeMode.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        left.AddChild(_recipeMode);
        var search = UiTheme.HBox(4);
        _search = new LineEdit
        {
            PlaceholderText = "Search recipes…", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ClearButtonEnabled = true,
        };
        // Every keystroke rebuilds the whole list, chips, cards and detail through FillRecipes.
        // The CRAFTABLE toggle below does the same.
        _search.TextChanged += _ => FillRecipes();
        search.AddChild(_search);
        _onlyReady = UiTheme.SmallButton("✔ CRAFTABLE", () => FillRecipes(), "Show only recipes you can craft now");
        _onlyReady.ToggleMode = true;
        search.AddChild(_onlyReady);
        _recipeMode.AddChild(search);
        _stationChips = new HFlowContainer();
        _recipeMode.AddChild(_stationChips);
        // FillRecipes fills these columns. The table stays hidden and the cards below are what the
        // user sees, but its selection is kept in step with card clicks.
        _recipes = HangarScreen.Table(["Recipe", "Output", "Time", "Fee"]);
        _recipes.Name = "RecipeRows";
        _recipes.Visible = false;
        _recipes.ItemSelected += OnRecipeRowSelected;
        _recipeMode.AddChild(_recipes);
        var cardScroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            Name = "RecipeCards" };
        _cards = UiTheme.VBox(4);
        _cards.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        cardScroll.AddChild(_cards);
        _recipeMode.AddChild(cardScroll);
        _empty = EconLayout.Para("LOADING RECIPES…", 11, UiTheme.TextDim);
        _cards.AddChild(_empty);

        _planMode = UiTheme.VBox(6);
        _planMode.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        _planMode.Visible = false;
        left.AddChild(_planMode);
        BuildPlanMode(_planMode);

        BuildResearchMode(left);
        // Places the research pane directly after the plan pane, so the three mode panes sit
        // together above the queue section.
        left.MoveChild(_resMode, _planMode.GetIndex() + 1);
        var queueHead = UiTheme.SectionHeader("Queue", "max 5 running");
        left.AddChild(queueHead);
        // The jobs table is hidden as well. Collect and UpdateCollect act on its selected row, and
        // JobRow clicks select into it.
        _jobs = HangarScreen.Table(["Recipe", "Count", "Status", "Ready"]);
        _jobs.Name = "JobRows";
        _jobs.Visible = false;
        // A selection change refreshes the Collect buttons through UpdateInfo and redraws the rows
        // so the highlight moves.
        _jobs.ItemSelected += () => { UpdateInfo(); FillQueueRows(); };
        left.AddChild(_jobs);
        _queueRows = UiTheme.VBox(3);
        _queueRows.Name = "QueueRows";
        left.AddChild(_queueRows);
        var row = UiTheme.HBox(6);
        _collect = UiTheme.SmallButton("Collect", () => Collect(), "Collect the selected finished job");
        _collectAll = UiTheme.SmallButton("Collect all", () => CollectAll(), "Collect every finished job");
        _collectAll.Name = "CollectAll";
        (_collect.SizeFlagsHorizontal, _collectAll.SizeFlagsHorizontal) = (Control.SizeFlags.ExpandFill, Control.SizeFlags.ExpandFill);
        row.AddChild(_collect);
        row.AddChild(_collectAll);
        left.AddChild(row);

        var right = UiTheme.VBox(0);
        right.Name = "RecipeDetail";
        right.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
        right.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        right.CustomMinimumSize = new Vector2(380, 0);
        right.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(right);
        RightPanel = right;
        var detail = UiTheme.VBox(6);
        _detailFrame = (FramePanel)UiTheme.PanelBox(detail);
        _detailFrame.Tag = "fabrication // recipe";
        _detailFrame.Visible = false;
        right.AddChild(_detailFrame);
        // The research panel shares the right column with the recipe detail frame, and the
        // visibility rules in SetMode, UpdateInfo and ShowResearchNode show at most one of them.
        BuildResearchPanel(right);
        _detailBody = UiTheme.VBox(6);
        detail.AddChild(_detailBody);
        var countRow = UiTheme.HBox(6);
        countRow.AddChild(UiTheme.Data("RUNS", 10, UiTheme.TextDim));
        // Runs range from 1 to 100, and MaxRuns uses the same upper cap of 100.
        _count = new SpinBox { MinValue = 1, MaxValue = 100, Value = 1, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _count.ValueChanged += _ => UpdateInfo();
        countRow.AddChild(_count);
        // MaxRuns returns 0 when not even one run is affordable, so Math.Max keeps the value at
        // the SpinBox minimum of 1.
        countRow.AddChild(UiTheme.SmallButton("MAX", () => _count.Value = Math.Max(1, MaxRuns(Selected())), "Most runs you can afford with the stash"));
        _craft = UiTheme.ActionButton("Craft", UiTheme.Cyan, () => Craft());
        _craft.CustomMinimumSize = new Vector2(120, 38);
        _craft.AddThemeFontSizeOverride("font_size", 15);
        countRow.AddChild(_craft);
        detail.AddChild(countRow);
        _why = EconLayout.Para(string.Empty, 11, UiTheme.Amber);
        _why.Name = "CraftWhy";
        detail.AddChild(_why);
        detail.AddChild(UiTheme.SectionHeader("Production chain", "from your stash"));
        _chain = UiTheme.VBox(2);
        _chain.Name = "ProductionChain";
        detail.AddChild(_chain);
        _chainBtn = UiTheme.SmallButton("Queue whole chain ▸", () => QueueChain(), "Queue every step of the chain that can start now (server plan)");
        _chainBtn.Name = "QueueChain";
        detail.AddChild(_chainBtn);
        // This first pass runs with no selection: it disables Craft with a prompt and sets up the
        // Collect buttons.
        UpdateInfo();

        // Paired with the unsubscribe in _ExitTree.
        FabWatch.Completed += OnJobDone;
    }

    public override void _ExitTree() => FabWatch.Completed -= OnJobDone;

    private void OnJobDone(string id)
    {
        _flash.Add(id);   // the job rows flash before the local copies disappear
        // The reload runs only while this node has not been freed.
        if (GodotObject.IsInstanceValid(this)) _ = LoadJobs();
    }

    private void SetMode(int m)
    {
        // Returns while the segment buttons do not exist yet. After that, each mode change presses
        // exactly one button without re-raising its signal and shows the matching panes.
        if (_modeBtns.Count == 0) return;
        for (var i = 0; i < _modeBtns.Count; i++) _modeBtns[i].SetPressedNoSignal(i == m);
        _recipeMode.Visible = m == 0;
        _planMode.Visible = m == 1;
        _resMode.Visible = m == 2;
        _resFrame.Visible = m == 2;
        // The recipe detail frame needs both the recipe pane and a selected recipe.
        _detailFrame.Visible = m == 0 && Selected() != null;
        // Entering plan or research mode starts a fresh load for that pane every time.
        if (m == 1) OnPlanShown();
        if (m == 2) OnResearchShown();
    }

    public override void OnShown()
    {
        // Recipes are fetched only while the list is empty, so a failed fetch is retried on the
        // next show. Jobs are fetched on every show.
        if (_recipeData.Count == 0) _ = LoadRecipes();
        _ = LoadJobs();   // slot count + progress; polled again while visible
    }

    public override void _Process(double delta)
    {
        // Nothing runs while the tab is hidden, so polling and the button pulses stop off-screen.
        if (!IsVisibleInTree()) return;
        _collect.Modulate = FabWatch.Pulse(!_collect.Disabled);
        _collectAll.Modulate = FabWatch.Pulse(!_collectAll.Disabled);
        // With a running job the rows redraw about once a second; with none, every 6 seconds. The
        // redraw compares the local clock with completesAt, so countdowns move without a request.
        _jobPoll += delta;
        var running = Jobs().Any(j => State(j) == "Running");
        if (_jobPoll > (running ? 1.0 : 6.0))   // local estimate: progress + countdown live, re-fetch at the wall once
        {
            _jobPoll = 0;
            if (running && Jobs().Any(j => State(j) == "Running" && Left(j) <= 0)) _ = LoadJobs();
            FillQueueRows();
        }
    }

    private async Task LoadRecipes()
    {
        var r = await App.Api.Get("api/crafting/recipes");
        if (r.Ok)
        {
            // Replaces the whole recipe set, then rebuilds the list, chips, cards and detail.
            _recipeData = ApiClient.Arr(r.Data);
            FillRecipes();
            // Startup flags are applied only after recipes arrive, because selecting or planning
            // needs them. --research-node opens research, --craft-recipe selects a recipe, and
            // --craft-plan picks a saved blueprint by its name.
            if (Args.Has("--research-node")) SetMode(2);
            var req = Args.Get("--craft-recipe");
            if (req != null) ShowRecipe(req);
            var plan = Args.Get("--craft-plan");
            if (plan != null)
            {
                var bp = Data.Blueprints.FirstOrDefault(b => ApiClient.Str(b, "name") == plan);
                if (bp != null) PlanFor(ApiClient.Str(bp, "id")!);
            }
        }
        else _empty.Text = "RECIPES UNAVAILABLE: " + r.Error.ToUpperInvariant();
    }

    private async Task LoadJobs()
    {
        // Fetches the job list. On failure _jobData goes null and the views draw from Data.Jobs
        // instead.
        var r = await EconApi.Quiet(HttpMethod.Get, "api/crafting/jobs");
        _jobData = r.Ok ? ApiClient.Arr(r.Data) : null;
        FillJobs();
    }

    /// <summary>The stash changed: recipe availability, the queue and the detail all change.</summary>
    public override void OnDataChanged()
    {
        // Recipe availability depends on stash counts and credits, so the list is rebuilt on every
        // data change. The plan and research panes redraw only if they are showing.
        if (_recipeData.Count > 0) FillRecipes();
        // While the tab is hidden the queue is redrawn from cached data without a request.
        if (IsVisibleInTree()) _ = LoadJobs(); else FillJobs();
        OnPlanDataChanged();
        if (_resMode.Visible) ShowResearchNode();
    }

    // --- recipe data helpers --------------------------------------------------

    private JsonNode? Recipe(string? id) => _recipeData.FirstOrDefault(r => ApiClient.Str(r, "id") == id);

    /// <summary>
    /// Null when nothing is selected or when the selected id is no longer in _recipeData.
    /// </summary>
    private JsonNode? Selected() => Recipe(_sel);

    /// <summary>
    /// Reads a JSON object such as inputs or outputs as (item id, count) pairs. A missing key or a
    /// non-object gives an empty sequence, and a null count reads as 0. Example: {"a":3,"b":1}
    /// yields (a,3) and (b,1).
    /// </summary>
    private static IEnumerable<(string Id, int N)> Dict(JsonNode? rec, string key) =>
        (ApiClient.Obj(rec, key) as JsonObject)?.Select(kv => (kv.Key, kv.Value?.GetValue<int>() ?? 0)) ?? [];

    /// <summary>
    /// Only the first output entry counts as the recipe's output. With no outputs the id is "?" and
    /// OutN gives 0.
    /// </summary>
    private static string OutId(JsonNode? rec) => Dict(rec, "outputs").Select(x => x.Id).FirstOrDefault() ?? "?";

    private static int OutN(JsonNode? rec) => Dict(rec, "outputs").Select(x => x.N).FirstOrDefault();

    /// <summary>
    /// Rebuilds the recipe table, station chips, cards and detail in one pass, so any filter change
    /// shows everywhere together.
    /// </summary>
    private void FillRecipes()
    {
        HangarScreen.ClearTable(_recipes);
        // A recipe matches the search if the text occurs, ignoring case, in the output's display
        // name, the recipe id or any input's display name. An empty search matches everything.
        var q = _search.Text.Trim();
        var shown = new List<JsonNode>();
        foreach (var rec in _recipeData)
        {
            var id = ApiClient.Str(rec, "id") ?? "?";
            var output = EconItems.Name(OutId(rec));
            var station = (ApiClient.Str(rec, "station") ?? "?").ToUpperInvariant();
            if (q.Length > 0
                && !output.Contains(q, StringComparison.OrdinalIgnoreCase)
                && !id.Contains(q, StringComparison.OrdinalIgnoreCase)
                && !Dict(rec, "inputs").Any(i => EconItems.Name(i.Id).Contains(q, StringComparison.OrdinalIgnoreCase)))
                continue;
            // Station values are uppercased before they are compared with the chip names.
            if (_station != "ALL" && station != _station) continue;
            // The CRAFTABLE toggle judges a single run, so a recipe affordable once is shown even
            // if the RUNS box asks for more.
            if (_onlyReady.ButtonPressed && Reasons(rec, 1).Count > 0) continue;
            var row = _recipes.CreateItem();
            row.SetText(0, id);
            row.SetText(1, $"{OutN(rec)}× {output}");
            row.SetText(2, $"{ApiClient.Num(rec, "durationSeconds", 0)} s");
            row.SetText(3, $"₡{ApiClient.Num(rec, "creditCost", 0)}");
            row.SetMetadata(0, id);
            // Rows that cannot be crafted even once are dimmed rather than hidden.
            row.SetCustomColor(0, Reasons(rec, 1).Count == 0 ? UiTheme.Text : UiTheme.TextDim);
            // Selecting by id keeps the table selection across rebuilds.
            if (id == _sel) row.Select(0);
            shown.Add(rec);
        }
        FillStationChips();
        FillCards(shown);
        UpdateInfo();
    }

    private void FillStationChips()
    {
        EconLayout.Clear(_stationChips);
        foreach (var s in Stations)
        {
            // st copies the loop value for the click lambda.
            var st = s;
            // Chip counts are totals per station over all recipes, not over the filtered list. ALL
            // counts every recipe.
            var n = s == "ALL" ? _recipeData.Count
                : _recipeData.Count(r => (ApiClient.Str(r, "station") ?? string.Empty).Equals(s, StringComparison.OrdinalIgnoreCase));
            // Clicking a chip sets the station filter and rebuilds everything, which also
            // recreates the chips with the new one pressed.
            var chip = UiTheme.NavButton($"{s} {n}", () => { _station = st; FillRecipes(); });
            chip.AddThemeFontSizeOverride("font_size", 11);
            chip.SetPressedNoSignal(s == _station);
            _stationChips.AddChild(chip);
        }
    }

    private void FillCards(List<JsonNode> shown)
    {
        // _empty is kept and reused, and every other child is removed and freed.
        foreach (var child in _cards.GetChildren())
            if (child != _empty) { _cards.RemoveChild(child); child.QueueFree(); }
        // In the ordering, false sorts before true, so recipes with no blockers come first, then
        // recipes by station name, then by output name.
        foreach (var rec in shown.OrderBy(r => Reasons(r, 1).Count > 0) // craftable first
            .ThenBy(r => ApiClient.Str(r, "station")).ThenBy(r => EconItems.Name(OutId(r))))
        {
            var id = ApiClient.Str(rec, "id") ?? "?";
            var card = new RecipeCard
            {
                RecipeId = id, OutputId = OutId(rec), OutputCount = OutN(rec),
                Seconds = ApiClient.Num(rec, "durationSeconds", 0), Fee = (long)ApiClient.Num(rec, "creditCost", 0),
                Station = ApiClient.Str(rec, "station") ?? string.Empty,
                Inputs = Dict(rec, "inputs").Select(i => (i.Id, i.N, Data.Count(i.Id))).ToList(),
                Ready = Reasons(rec, 1).Count == 0, Locked = ResearchData.RecipeLock(id), Selected = id == _sel,
                CustomMinimumSize = new Vector2(0, 58),
                TooltipText = $"{EconItems.Name(OutId(rec))} ×{OutN(rec)}\n" +
                              $"{(ApiClient.Str(rec, "station") ?? "?").ToUpperInvariant()} · {EconItems.Duration(ApiClient.Num(rec, "durationSeconds", 0))} per run · ₡{ApiClient.Num(rec, "creditCost", 0)} fee\n" +
                              string.Join("\n", Dict(rec, "inputs").Select(i => $"{EconItems.Name(i.Id)}: need {i.N}, have {Data.Count(i.Id)}")) + "\n" +
                              (Reasons(rec, 1) is { Count: > 0 } why ? "Can't craft: " + string.Join("; ", why) : "Ready to craft"),
            };
            card.Clicked += () => SelectRecipe(id);
            _cards.AddChild(card);
        }
        // The empty note shows only when no card was added. Its text leaves the loading message
        // once recipes exist, and MoveChild keeps it below the cards.
        _empty.Visible = shown.Count == 0;
        if (_recipeData.Count > 0)
            _empty.Text = _onlyReady.ButtonPressed
                ? "NOTHING CRAFTABLE RIGHT NOW.\nTurn off ✔ CRAFTABLE to see what is missing."
                : "NO RECIPE MATCHES THE SEARCH.";
        _cards.MoveChild(_empty, _cards.GetChildCount() - 1);
    }

    private void SelectRecipe(string? id)
    {
        // Unknown ids are ignored. The exception is while no recipes are loaded: then the id waits
        // in _pendingRecipe.
        if (id == null || Recipe(id) == null)
        {
            if (id != null && _recipeData.Count == 0) _pendingRecipe = id;   // recipes still loading: select on arrival
            return;
        }
        _sel = id;
        var row = _recipes.GetRoot()?.GetChildren().FirstOrDefault(r => r.GetMetadata(0).AsString() == id);
        // Keeps the hidden table in step when the selection comes from a card click or a code
        // call.
        if (row != null && !row.IsSelected(0)) row.Select(0);
        foreach (var child in _cards.GetChildren())
            if (child is RecipeCard card) { card.Selected = card.RecipeId == id; card.QueueRedraw(); }
        // A new selection resets runs to 1, so a run count chosen for the previous recipe never
        // carries over.
        _count.Value = 1;
        UpdateInfo();
    }

    /// <summary>
    /// Returns readable blockers for crafting count runs, and an empty list means craftable. A
    /// research lock, each short input and an unaffordable fee each add one entry. Example: 2 per
    /// run, 3 runs and 4 in stash gives need 6, so the entry reads "have 4 · need 6".
    /// </summary>
    private List<string> Reasons(JsonNode? rec, int count)
    {
        var why = new List<string>();
        var locked = ResearchData.RecipeLock(ApiClient.Str(rec, "id") ?? string.Empty);
        if (locked != null) why.Add(ResearchData.Requires(locked));
        foreach (var (id, per) in Dict(rec, "inputs"))
        {
            var need = per * count;
            var have = Data.Count(id);   // the stash is the truth
            if (have < need) why.Add($"{EconItems.Name(id)}: have {have} · need {need}");
        }
        // The fee is multiplied as a long, so large run counts cannot overflow int.
        var fee = (long)ApiClient.Num(rec, "creditCost", 0) * count;
        if (fee > Data.Credits) why.Add($"fee {EconItems.Money(fee)} > your {EconItems.Money(Data.Credits)}");
        return why;
    }

    /// <summary>
    /// Gives the largest run count the stash and credits allow, capped at 100. Example: 3 ore per
    /// run with 10 in stash allows 3, and a 50 fee with 120 credits allows 2, so the result is 2.
    /// Inputs with a zero per-run amount impose no limit, and research locks are not considered.
    /// </summary>
    private int MaxRuns(JsonNode? rec)
    {
        if (rec == null) return 1;
        var max = 100;
        foreach (var (id, per) in Dict(rec, "inputs"))
            max = Math.Min(max, per > 0 ? Data.Count(id) / per : max);
        var fee = (long)ApiClient.Num(rec, "creditCost", 0);
        return fee > 0 ? (int)Math.Min(max, Data.Credits / fee) : max;
    }

    /// <summary>
    /// Counts jobs whose completion time is still ahead. This feeds the 5-job checks in UpdateInfo,
    /// BuildChain and RenderPlan and the QUEUE n/5 header.
    /// </summary>
    private int RunningJobs => Jobs().Count(j => State(j) == "Running");

    private void UpdateInfo()
    {
        if (_detailBody == null) return;   // called from OnShown before _Ready has built the panel
        var rec = Selected();
        // Runs before the normal detail so that a recipe requested during loading wins.
        // SelectRecipe calls back into UpdateInfo, so this pass stops here.
        if (_pendingRecipe != null && Recipe(_pendingRecipe) != null)
        {
            // A recipe was requested while the list was still loading.
            var goPlan = _pendingRecipe;
            _pendingRecipe = null;
            SelectRecipe(goPlan);
            return;
        }
        _detailFrame.Visible = rec != null && _recipeMode.Visible;
        if (rec == null) { UiTheme.SetEnabled(_craft, false, "Select a recipe"); _why.Text = string.Empty; UpdateCollect(); return; }
        var count = (int)_count.Value;
        var why = Reasons(rec, count);
        // The queue limit is added here and not in Reasons, so the CRAFTABLE filter and the card
        // colours ignore a full queue.
        if (RunningJobs >= 5) why.Add("queue full: 5 jobs running, collect or wait");
        UiTheme.SetEnabled(_craft, why.Count == 0, why.Count == 0 ? string.Empty : "Can't craft: " + string.Join("; ", why));
        // Example of the ready text: 3 runs of a recipe making 2 per run reads "3 RUNS → 6× NAME",
        // followed by three times the per-run duration.
        _why.Text = why.Count > 0 ? "✖ CAN'T CRAFT: " + string.Join(" · ", why).ToUpperInvariant()
            : $"✔ READY · {count} RUN{(count > 1 ? "S" : string.Empty)} → {OutN(rec) * count}× {EconItems.Name(OutId(rec)).ToUpperInvariant()} IN {EconItems.Duration(ApiClient.Num(rec, "durationSeconds", 0) * count)}";
        _why.AddThemeColorOverride("font_color", why.Count == 0 ? UiTheme.Green : UiTheme.Amber);
        // The detail is rebuilt from scratch on every change of the run count.
        BuildRecipeDetail(rec, count);
        UpdateCollect();
    }

    private void BuildRecipeDetail(JsonNode? rec, int runs)
    {
        EconLayout.Clear(_detailBody);
        var output = OutId(rec);
        var head = UiTheme.HBox(10);
        head.AddChild(new ItemIcon { ItemId = output, CustomMinimumSize = new Vector2(76, 76) });
        var info = UiTheme.VBox(2);
        info.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var title = UiTheme.Label(EconItems.Name(output) ?? "", 17, HangarData.RarityColor(EconItems.Rarity(output)).Lerp(UiTheme.Text, 0.3f));
        title.AddThemeFontOverride("font", UiTheme.Title);
        title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        title.CustomMinimumSize = new Vector2(220, 0);
        info.AddChild(title);
        info.AddChild(UiTheme.Data($"{(ApiClient.Str(rec, "station") ?? "?").ToUpperInvariant()} · ×{OutN(rec)} PER RUN · YOU HAVE {Data.Count(output):N0}", 10, UiTheme.TextDim));
        info.AddChild(UiTheme.Data($"⧗ {EconItems.Duration(ApiClient.Num(rec, "durationSeconds", 0))} / RUN · ₡{ApiClient.Num(rec, "creditCost", 0):N0} FEE", 12, UiTheme.Cyan));
        head.AddChild(info);
        _detailBody.AddChild(head);

        _detailBody.AddChild(UiTheme.SectionHeader("Inputs", $"for {runs} run{(runs > 1 ? "s" : string.Empty)}"));
        foreach (var (id, qty) in Dict(rec, "inputs"))
            _detailBody.AddChild(new NeedRow { ItemId = id, Need = qty * runs, Have = Data.Count(id),
                CustomMinimumSize = new Vector2(0, 26), TooltipText = EconItems.Name(id) });
        BuildChain(output, OutN(rec) * runs, ApiClient.Str(rec, "id") ?? string.Empty);
    }

    /// <summary>Production chain of the selected recipe, with the detail button to queue it whole.</summary>
    private void BuildChain(string outId, int qty, string recipeId)
    {
        EconLayout.Clear(_chain);
        // Plans the selected output, for the chosen runs, with the core planner against the local
        // inventory, and prefers this recipe for that output. UseStockForTargets is switched off
        // for the target.
        var plan = CraftingPlanner.Plan(GameData.Content, new Dictionary<string, int> { [outId] = qty }, Data.Inventory,
            new PlannerOptions { UseStockForTargets = false, PreferredRecipes = new Dictionary<string, string> { [outId] = recipeId } });
        // The deepest steps come first and are indented least. The indent is the maximum depth
        // minus the step's depth, so with depths 0 to 2 a depth-2 step has indent 0 and the
        // depth-0 step has indent 2.
        foreach (var s in plan.Steps.OrderByDescending(s => s.Depth))
        {
            _chain.AddChild(new StepRow { Step = s, Indent = Math.Max(0, plan.Steps.Max(x => x.Depth) - s.Depth),
                CustomMinimumSize = new Vector2(0, 24),
                TooltipText = $"{s.RecipeId}: {s.Runs} run(s) → {s.OutputCount}× {EconItems.Name(s.OutputItemId)}\n" +
                              (s.CanCraftNow ? "Inputs in stash" : $"Can start now: {s.CraftableRunsNow} of {s.Runs} runs") });
        }
        foreach (var m in plan.Missing) _chain.AddChild(MissingRow(m));
        // A note appears for a one-step chain that is missing nothing.
        if (plan.Missing.Count == 0 && plan.Steps.Count <= 1)
            _chain.AddChild(UiTheme.Data("SINGLE STEP · ALL INPUTS FROM STOCK", 10, UiTheme.TextDim));
        _chain.AddChild(UiTheme.Data($"CHAIN TOTAL ⧗ {EconItems.Duration(plan.TotalSeconds)} · ₡{plan.TotalFees:N0}", 10, UiTheme.TextDim));
        _chainBtn.Visible = plan.Steps.Count > 1;   // single step: the normal Craft button is enough
        var canQueue = plan.Steps.Any(s => s.CraftableRunsNow > 0);
        // The chain button needs at least one step that can start and a free slot. When both fail,
        // the tooltip names the full queue.
        UiTheme.SetEnabled(_chainBtn, canQueue && RunningJobs < 5, RunningJobs >= 5 ? "Queue full" : "No step of the chain can start with your stash");
        // Stored last, so QueueChain sends exactly what this panel has just shown.
        _chainTarget = (outId, qty, recipeId);
    }

    /// <summary>
    /// Builds a compact button, 26 by 22 with an 11 pt font.
    /// </summary>
    private static Button Mini(string t, string tip, Action a)
    {
        var b = UiTheme.SmallButton(t, a, tip);
        b.CustomMinimumSize = new Vector2(26, 22);
        b.AddThemeFontSizeOverride("font_size", 11);
        return b;
    }

    // --- actions ---------------------------------------------------------------

    private async Task Craft()
    {
        // The id is captured before the request, so the recipe being posted cannot change during
        // the await.
        var id = _sel;
        if (id == null) return;
        await Busy(_craft, async () =>
        {
            // Posts the recipe id and run count, and the server's reply decides whether a job
            // started.
            var r = await EconApi.Act(HttpMethod.Post, "api/crafting/craft", new JsonObject { ["recipeId"] = id, ["count"] = (int)_count.Value });
            if (r.Ok)
            {
                GameAssets.Play2D(this, "console_tap", -6f);
                UiToast.Show($"Fabrication started: {OutN(Recipe(id)) * (int)_count.Value}× {EconItems.Name(OutId(Recipe(id)))}.", UiTheme.Green, 4f);
            }
            // Refresh runs whether or not the post succeeded, so the stash and queue follow the
            // server after every attempt.
            await Data.Refresh();
        });
    }

    private async Task QueueChain()
    {
        // Reuses the target stored by BuildChain, so the server plans the same output, quantity
        // and preferred recipe.
        var (item, qty, recipe) = _chainTarget;
        var body = new JsonObject { ["targets"] = new JsonObject { [item] = qty }, ["preferredRecipes"] = new JsonObject { [item] = recipe } };
        await Busy(_chainBtn, async () =>
        {
            var r = await EconApi.Act(HttpMethod.Post, "api/crafting/queue-plan", body);
            // On success, the number of jobs under queued picks the toast text and colour. On
            // failure, only a route the server lacks gets a specific message here.
            if (r.Ok)
            {
                var queued = ApiClient.Arr(r.Data, "queued").Count;
                UiToast.Show(queued > 0 ? $"Queued {queued} job{(queued > 1 ? "s" : string.Empty)}. Collect them, then queue the next steps."
                    : "Nothing could start: inputs or queue slots missing.", queued == 0 ? UiTheme.Amber : UiTheme.Green, 4f);
            }
            else if (EconApi.Missing(r)) UiToast.Show("Plan queueing is not available on this server.", UiTheme.Amber, 4f);
            await Data.Refresh();
        });
    }

    // --- ship plan mode --------------------------------------------------------
    // Server plan (planner + missing items), queueing of the startable steps.
    // Nothing here changes a ship.

    /// <summary>Open the plan mode with a blueprint preselected.</summary>
    public void PlanFor(string blueprintId)
    {
        // The blueprint is set before the mode switch, so FillBlueprints selects it instead of the
        // first entry.
        _planBp = blueprintId;
        SetMode(1);
    }

    private void BuildPlanMode(VBoxContainer root)
    {
        var head = UiTheme.HBox(6);
        head.AddChild(UiTheme.Data("BLUEPRINT", 10, UiTheme.TextDim));
        _bpPick = new OptionButton { Name = "PlanBlueprint", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // A new choice reads its id from the item metadata, clears the last queue message and
        // re-plans.
        _bpPick.ItemSelected += i => { _planBp = _bpPick.GetItemMetadata((int)i).AsString(); _queueMsg = string.Empty; _ = LoadPlan(); };
        head.AddChild(_bpPick);
        head.AddChild(UiTheme.SmallButton("⟳", () => _ = LoadPlan(), "Re-plan against the current stash"));
        root.AddChild(head);
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        _planBody = UiTheme.VBox(5);
        _planBody.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        scroll.AddChild(_planBody);
        root.AddChild(scroll);
        _planStatus = EconLayout.Para(string.Empty, 10, UiTheme.TextDim);
        root.AddChild(_planStatus);
        _craftMissing = UiTheme.ActionButton("CRAFT MISSING COMPONENTS", UiTheme.Steel, () => QueuePlan(), "Queue every step that can start with your stash");
        _craftMissing.Name = "CraftMissingComponents";
        _craftMissing.CustomMinimumSize = new Vector2(0, 40);
        // Stays disabled until RenderPlan has a plan to judge.
        UiTheme.SetEnabled(_craftMissing, false, "Planning…");
        root.AddChild(_craftMissing);
    }

    /// <summary>
    /// Rebuilds the picker from Data.Blueprints and selects the entry whose id equals _planBp, or
    /// the first entry if none does, then sets _planBp to the chosen id. With no blueprints,
    /// _planBp is left as it was.
    /// </summary>
    private void FillBlueprints()
    {
        _bpPick.Clear();
        foreach (var bp in Data.Blueprints)
        {
            _bpPick.AddItem(ApiClient.Str(bp, "name") ?? "?");
            _bpPick.SetItemMetadata(_bpPick.ItemCount - 1, ApiClient.Str(bp, "id") ?? string.Empty);
        }
        if (_bpPick.ItemCount == 0) return;
        var at = 0;
        // If ids repeat, the last match wins.
        for (var i = 0; i < _bpPick.ItemCount; i++) if (_bpPick.GetItemMetadata(i).AsString() == _planBp) at = i;
        _bpPick.Select(at);
        _planBp = _bpPick.GetItemMetadata(at).AsString();
    }

    private void OnPlanShown()
    {
        FillBlueprints();
        _ = LoadPlan();
    }

    private void OnPlanDataChanged()
    {
        if (_planMode != null && _planMode.Visible) { FillBlueprints(); _ = LoadPlan(); }
    }

    private async Task LoadPlan()
    {
        if (_planBp == null) { _plan = null; RenderPlan(); return; }
        var seq = ++_planSeq;   // keep only the last answer: switching ships fast keeps old replies in flight
        var r = await EconApi.Quiet(HttpMethod.Post, "api/crafting/plan", new JsonObject { ["blueprintId"] = _planBp });
        // A stale reply, or one arriving after the node was freed, is dropped. Example: with
        // requests 4 and 5 in flight, reply 4 arrives while _planSeq is 5 and is ignored.
        if (seq != _planSeq || !GodotObject.IsInstanceValid(this)) return;
        // Only a route the server lacks switches to the local planner. Any other failure leaves
        // _plan null and shows the error text.
        _planLocal = !r.Ok && EconApi.Missing(r);
        // No server route: plan offline, clearly marked, queue disabled.
        _plan = r.Ok ? r.Data : _planLocal ? LocalPlan() : null;
        // On success the status shows the last queue message, which is empty unless it was set
        // after the last blueprint change.
        _planStatus.Text = r.Ok ? _queueMsg
            : _planLocal ? "SERVER PLANNER UNAVAILABLE · LOCAL PREVIEW (CORE PLANNER), QUEUEING DISABLED"
            : "PLAN FAILED: " + EconApi.Explain(r).ToUpperInvariant();
        RenderPlan();
    }

    /// <summary>
    /// Builds the blueprint's plan with the core planner against the local inventory and
    /// round-trips it through JSON, so RenderPlan reads it in the shape of a server reply.
    /// Affordable is computed here from credits, and the object has no targets member. Returns null
    /// when no ship blueprint results for _planBp.
    /// </summary>
    private JsonNode? LocalPlan()
    {
        var bp = ShipsTab.ShipBlueprint(Data.Blueprints.FirstOrDefault(b => ApiClient.Str(b, "id") == _planBp));
        if (bp == null) return null;
        var p = CraftingPlanner.PlanBlueprint(GameData.Content, bp, Data.Inventory);
        return JsonNode.Parse(BraratoJson.Serialize(new { p.Complete, p.Steps, p.FromStock, p.Missing,
            p.TotalSeconds, p.TotalFees, Affordable = Data.Credits >= p.TotalFees }));
    }

    /// <summary>
    /// Parses plan steps into PlanStep records, and absent fields become "?" or 0.
    /// </summary>
    private static List<PlanStep> Steps(JsonNode plan) => ApiClient.Arr(plan, "steps").Select(s => new PlanStep(
        ApiClient.Str(s, "recipeId") ?? "?", ApiClient.Str(s, "outputItemId") ?? "?",
        (int)ApiClient.Num(s, "runs", 0), (int)ApiClient.Num(s, "outputCount", 0),
        ApiClient.Arr(s, "inputs").Select(i => new ItemAmount(ApiClient.Str(i, "itemId") ?? "?", (int)ApiClient.Num(i, "count", 0))).ToList(),
        (float)ApiClient.Num(s, "seconds", 0), (int)ApiClient.Num(s, "fee", 0),
        (int)ApiClient.Num(s, "depth", 0), (int)ApiClient.Num(s, "craftableRunsNow", 0))).ToList();

    /// <summary>
    /// Each missing item keeps its list of acquisition hints as plain strings.
    /// </summary>
    private static List<MissingItem> Missing(JsonNode plan) => ApiClient.Arr(plan, "missing")
        .Select(m => new MissingItem(ApiClient.Str(m, "itemId") ?? "?", (int)ApiClient.Num(m, "count", 0),
            ApiClient.Arr(m, "acquisition").Select(a => a?.GetValue<string>() ?? string.Empty).ToList())).ToList();

    /// <summary>
    /// Rebuilds the plan pane from _plan: summary chips, the acquire list, a tile per target
    /// module, the craft steps and stock reservations, then sets the CRAFT MISSING button.
    /// </summary>
    private void RenderPlan()
    {
        EconLayout.Clear(_planBody);
        if (Data.Blueprints.Count == 0)
        {
            _planBody.AddChild(EconLayout.Para("NO SAVED BLUEPRINTS.\nDesign a ship in the BUILDER and save it to plan its parts here.", 12, UiTheme.TextDim));
            UiTheme.SetEnabled(_craftMissing, false, "No blueprint");
            return;
        }
        if (_plan == null)
        {
            _planBody.AddChild(EconLayout.Para(_planBp == null ? "PICK A BLUEPRINT." : "PLANNING…", 12, UiTheme.TextDim));
            UiTheme.SetEnabled(_craftMissing, false, "No plan");
            return;
        }
        var steps = Steps(_plan);
        var missing = Missing(_plan);
        var fromStock = ApiClient.Arr(_plan, "fromStock").Select(s => (Id: ApiClient.Str(s, "itemId") ?? "?",
            N: (int)ApiClient.Num(s, "count", 0))).ToList();
        // When there is no targets object the list is empty, so needed and inStock are both 0.
        var targets = ApiClient.Obj(_plan, "targets") is JsonObject to
            ? to.Select(kv => (Id: kv.Key, N: kv.Value?.GetValue<int>() ?? 0)).ToList() : [];   // output item → quantity wanted
        var craftable = steps.Count(s => s.CraftableRunsNow > 0);
        var complete = missing.Count == 0;
        var chips = new HFlowContainer();
        chips.AddThemeConstantOverride("h_separation", 4);
        chips.AddThemeConstantOverride("v_separation", 4);
        var needed = targets.Sum(x => x.N);
        // Example: targets of 2 of one module and 3 of another, with 5 and 1 in stash, count 2 + 1
        // = 3 of 5.
        var inStock = targets.Sum(x => Math.Min(x.N, Data.Count(x.Id)));   // part stock clamped per item
        chips.AddChild(UiTheme.Chip("Parts in stock", $"{inStock} of {needed}", inStock >= needed ? UiTheme.Green : UiTheme.Cyan));
        chips.AddChild(UiTheme.Chip("Steps", $"{steps.Count} · {craftable} now", craftable > 0 ? UiTheme.Cyan : UiTheme.TextDim));
        chips.AddChild(UiTheme.Chip("Time", EconItems.Duration(ApiClient.Num(_plan, "totalSeconds", 0)), UiTheme.Violet));
        chips.AddChild(UiTheme.Chip("Fees", EconItems.Money((long)ApiClient.Num(_plan, "totalFees", 0)), ApiClient.Str(_plan, "affordable") == "false" ? UiTheme.Red : UiTheme.Violet));
        chips.AddChild(UiTheme.Chip("Acquire", missing.Count.ToString(), complete ? UiTheme.Green : UiTheme.Amber));
        _planBody.AddChild(chips);
        // The all-in-stock note needs at least one target.
        if (needed > 0 && inStock >= needed)
            _planBody.AddChild(EconLayout.Para("✔ ALL MODULES IN STOCK · BUILD THE SHIP IN SHIPS.", 12, UiTheme.Green));

        if (missing.Count > 0)
        {
            _planBody.AddChild(UiTheme.SectionHeader("Must acquire", "for the whole ship · no recipe from your stash"));
            foreach (var m in missing) _planBody.AddChild(MissingRow(m));
        }

        // Component bill of the ship: every module, marked already-have / needs-crafting.
        _planBody.AddChild(UiTheme.SectionHeader("Ship modules", $"{needed - inStock} to make"));
        var grid = new HFlowContainer();
        grid.AddThemeConstantOverride("h_separation", 4);
        grid.AddThemeConstantOverride("v_separation", 4);
        // Tiles for modules that are still short come first, because false sorts before true, and
        // then by name.
        foreach (var (id, want) in targets.OrderBy(x => Data.Count(x.Id) >= x.N).ThenBy(x => EconItems.Name(x.Id)))
        {
            var have = Math.Min(want, Data.Count(id));   // known at least this much from the component stock
            var done = have >= want;
            // The tile's Condition is the stocked fraction, so 1 of 3 gives about 0.33, and a zero
            // want counts as full.
            grid.AddChild(new ItemTile
            {
                ItemId = id, Title = EconItems.Name(id), Count = want,
                Badge = done ? "✔ " + want : $"need {want - have}",
                BadgeColor = done ? UiTheme.Green : UiTheme.Amber,
                Condition = want > 0 ? (float)have / want : 1f, Dim = done,
                CustomMinimumSize = new Vector2(76, 90),
                TooltipText = $"{EconItems.Name(id)}\nNeeded for the ship: {want}\nIn stash: {Data.Count(id)}\n" +
                              (done ? "Ready to build" : $"Still to make or acquire: {want - have}"),
            });
        }
        _planBody.AddChild(grid);

        if (steps.Count > 0)
        {
            _planBody.AddChild(UiTheme.SectionHeader("Craft steps", "in order · ✔ = can start now"));
            var maxDepth = steps.Max(s => s.Depth);
            // Steps keep the plan's order and are not indented, unlike the chain in BuildChain.
            // Depth appears only in the tooltip.
            foreach (var s in steps)
                _planBody.AddChild(new StepRow
                {
                    Step = s, Indent = 0,
                    CustomMinimumSize = new Vector2(0, 24),
                    TooltipText = $"{s.RecipeId}: {s.Runs} run(s), {EconItems.Duration(s.Seconds)}, ₡{s.Fee}\n" +
                                  $"Can start now: {s.CraftableRunsNow} of {s.Runs} runs (tier {s.Depth} of {maxDepth})",
                });
        }
        if (fromStock.Count > 0)
        {
            _planBody.AddChild(UiTheme.SectionHeader("From stock", "reserved from your stash"));
            _planBody.AddChild(EconLayout.Para(string.Join(" · ", fromStock.Select(s => $"{s.N}× {EconItems.Name(s.Id)}")).ToUpperInvariant(), 10, UiTheme.TextDim));
        }

        // Reasons are checked in order: local preview, no steps, no step that can start, full
        // queue. The first that applies disables the button and becomes its tooltip.
        var reason = _planLocal ? "Server planner unavailable" : steps.Count == 0 ? "Nothing to craft" :
            craftable == 0 ? "No step can start: acquire the items listed under MUST ACQUIRE" :
            RunningJobs >= 5 ? "Queue full: collect finished jobs first" : null;
        UiTheme.SetEnabled(_craftMissing, reason == null, reason ?? string.Empty);
        // The reason is copied to the status line only when nothing else, such as an error or a
        // queue message, is already there.
        if (reason != null && !_planLocal && _planStatus.Text.Length == 0) _planStatus.Text = "✖ " + reason.ToUpperInvariant();
        _craftMissing.Text = craftable > 0 ? $"CRAFT MISSING COMPONENTS · {craftable} STEP{(craftable > 1 ? "S" : string.Empty)}" : "CRAFT MISSING COMPONENTS";
    }

    private async Task QueuePlan()
    {
        // Sends only the blueprint id. The reply lists the queued jobs and a remaining plan with
        // its steps and missing items.
        if (_planBp == null) return;
        await Busy(_craftMissing, async () =>
        {
            var r = await EconApi.Act(HttpMethod.Post, "api/crafting/queue-plan", new JsonObject { ["blueprintId"] = _planBp });
            if (r.Ok)
            {
                var queued = ApiClient.Arr(r.Data, "queued");
                var remaining = ApiClient.Arr(ApiClient.Obj(r.Data, "remaining"), "steps").Count;
                var missing = ApiClient.Arr(ApiClient.Obj(r.Data, "remaining"), "missing").Count;
                // At most four queued outputs are named, and more than four adds an ellipsis.
                var names = string.Join(", ", queued.Take(4).Select(j => $"{ApiClient.Num(j, "outputCount", 0)}× {EconItems.Name(ApiClient.Str(j, "outputItemId") ?? "?")}"));
                _planStatus.Text = queued.Count > 0
                    ? $"QUEUED {queued.Count}: {names.ToUpperInvariant()}{(queued.Count > 4 ? " …" : string.Empty)}. {remaining} STEP(S) WAIT FOR THESE OUTPUTS: COLLECT, THEN PRESS AGAIN."
                      + (missing > 0 ? $" {missing} ITEM(S) MUST STILL BE ACQUIRED." : string.Empty)
                    : "NOTHING QUEUED: NO STEP COULD START (INPUTS, FEES OR QUEUE SLOTS).";
                // Stored so that a following successful LoadPlan shows this outcome again instead
                // of clearing the line.
                _queueMsg = _planStatus.Text;
                UiToast.Show(queued.Count > 0 ? $"Queued {queued.Count} fabrication job{(queued.Count > 1 ? "s" : string.Empty)}." : "Nothing could be queued.",
                    queued.Count == 0 ? UiTheme.Amber : UiTheme.Green, 4f);
            }
            await Data.Refresh();
        });
    }

    // --- fabrication queue jobs ------------------------------------------------

    private IEnumerable<JsonNode> Jobs() => _jobData ?? Data.Jobs;

    /// <summary>
    /// Returns null when the field is absent or cannot be parsed.
    /// </summary>
    private static DateTimeOffset? Time(JsonNode j, string k) => DateTimeOffset.TryParse(ApiClient.Str(j, k), out var t) ? t : null;

    /// <summary>
    /// Gives the seconds until completesAt, negative once that time has passed. A job with no
    /// completion time counts as 0, which State reads as Ready.
    /// </summary>
    private static double Left(JsonNode j) => Time(j, "completesAt") is { } e ? (e - DateTimeOffset.UtcNow).TotalSeconds : 0;

    /// <summary>Collected as the server says; otherwise Ready or Running from the completion time.</summary>
    private static string State(JsonNode j) => (ApiClient.Str(j, "state") ?? ApiClient.Str(j, "status") ?? "Running") == "Collected" ? "Collected" : Left(j) <= 0 ? "Ready" : "Running";

    /// <summary>0..1. Prefers the server's startedAt/completesAt; with none, from the recipe time × count.</summary>
    private float Progress(JsonNode j)
    {
        // Example: started at 10:00, completing at 10:10, now 10:05 gives 300 / 600 = 0.5, clamped
        // to 0..1.
        if (Time(j, "startedAt") is { } s && Time(j, "completesAt") is { } e && e > s)
            return Mathf.Clamp((float)((DateTimeOffset.UtcNow - s).TotalSeconds / (e - s).TotalSeconds), 0, 1);
        // Fallback: recipe duration times run count, each defaulting to 1. Example: 30 s × 2 runs
        // is 60 s, and with 15 s left that gives 1 - 0.25 = 0.75.
        var dur = (float)ApiClient.Num(Recipe(ApiClient.Str(j, "recipeId")), "durationSeconds", 1) * (float)ApiClient.Num(j, "count", 1);
        return 1f - Mathf.Clamp((float)Left(j) / Mathf.Max(dur, 1f), 0, 1);
    }

    private void FillJobs()
    {
        // The selected job id is remembered so the selection survives the rebuild.
        var sel = _jobs.GetSelected()?.GetMetadata(0).AsString();
        HangarScreen.ClearTable(_jobs);
        // Collected jobs are hidden. Ready jobs come first, then running jobs by soonest
        // completion.
        foreach (var j in Jobs().Where(j => State(j) != "Collected").OrderBy(j => State(j) == "Ready" ? 0 : 1).ThenBy(Left))
        {
            var row = _jobs.CreateItem();
            row.SetText(0, ApiClient.Str(j, "recipeId") ?? "?");
            row.SetText(1, ApiClient.Str(j, "count") ?? "1");
            row.SetText(2, State(j));
            row.SetText(3, State(j) == "Ready" ? "ready" : $"{Left(j):0} s");
            var id = ApiClient.Str(j, "id") ?? string.Empty;
            row.SetMetadata(0, id);
            if (id == sel) row.Select(0);
        }
        var slots = RunningJobs;
        var ready = Jobs().Count(j => State(j) == "Ready");
        // Example: 3 running and 2 finished read "QUEUE 3/5 · 2 READY".
        _queueTag.Text = $"QUEUE {slots}/5" + (ready > 0 ? $" · {ready} READY" : string.Empty);
        FillQueueRows();
        // UpdateInfo checks the queue limit for the Craft button again and refreshes the Collect
        // buttons.
        UpdateInfo();
    }

    /// <summary>The queue as rows with a progress bar and countdown; updated in place while the job list is unchanged.</summary>
    private void FillQueueRows()
    {
        if (_queueRows == null) return;
        var sel = _jobs.GetSelected()?.GetMetadata(0).AsString();
        var rows = Jobs().Where(j => State(j) != "Collected")
            .OrderBy(j => State(j) == "Ready" ? 0 : 1).ThenBy(Left).ToList();
        // Fast path: if the rows on screen already show the same job ids in the same order, they
        // are updated in place instead of rebuilt. This keeps the regular redraw from recreating
        // widgets.
        if (_queueRows.GetChildCount() == Math.Max(1, rows.Count) && rows.Count > 0
            && _queueRows.GetChildren().OfType<JobRow>().Select(r => r.JobId)
                .SequenceEqual(rows.Select(j => ApiClient.Str(j, "id") ?? string.Empty)))
        {
            foreach (var (row, j) in _queueRows.GetChildren().OfType<JobRow>().Zip(rows)) Update(row, j, sel);
            UpdateCollect();
            return;
        }
        EconLayout.Clear(_queueRows);
        if (rows.Count == 0)
        {
            _queueRows.AddChild(EconLayout.Para("QUEUE EMPTY · PICK A RECIPE AND PRESS CRAFT, OR PLAN A SHIP IN ▦ SHIP PLAN.", 10, UiTheme.TextDim));
            UpdateCollect();
            return;
        }
        // At most 8 job rows are built, and any more are summed up in a trailing label.
        foreach (var j in rows.Take(8))
        {
            var row = new JobRow { CustomMinimumSize = new Vector2(0, 34) };
            Update(row, j, sel);
            var id = row.JobId;
            row.Clicked += dbl =>   // single click selects, double click collects a ready job
            {
                var item = _jobs.GetRoot()?.GetChildren().FirstOrDefault(r => r.GetMetadata(0).AsString() == id);
                item?.Select(0);
                // Emitting ItemSelected by hand runs the same handler as a table click, which
                // refreshes the Collect state and the highlight.
                _jobs.EmitSignal(Tree.SignalName.ItemSelected);
                if (dbl && State(Jobs().FirstOrDefault(x => ApiClient.Str(x, "id") == id)!) == "Ready") Collect();
            };
            _queueRows.AddChild(row);
        }
        if (rows.Count > 8)
            _queueRows.AddChild(UiTheme.Data($"+{rows.Count - 8} MORE", 10, UiTheme.TextDim));
        UpdateCollect();
    }

    private void Update(JobRow row, JsonNode j, string? sel)
    {
        var recipeId = ApiClient.Str(j, "recipeId") ?? "?";
        var rec = Recipe(recipeId);
        // The output falls back from the job's outputItemId to the recipe's output, and then to
        // the recipe id when the recipe is unknown.
        var output = ApiClient.Str(j, "outputItemId") ?? (rec == null ? recipeId : OutId(rec));
        // The count prefers the job's outputCount; otherwise it is output per run times runs, for
        // example 2 per run × 3 runs = 6.
        var count = (int)ApiClient.Num(j, "outputCount", OutN(rec) * ApiClient.Num(j, "count", 1));
        row.JobId = ApiClient.Str(j, "id") ?? string.Empty;
        row.ItemId = output;
        row.Title = $"{count:N0}× {EconItems.Name(output)}";
        row.Ready = State(j) == "Ready";
        row.Progress = row.Ready ? 1f : Progress(j);
        var done = Time(j, "completesAt");
        // Running rows show the time left and the local clock time of completion.
        row.Eta = row.Ready ? "READY · COLLECT" : $"{EconItems.Duration(Math.Max(0, Left(j)))} · {done?.ToLocalTime():HH:mm}";
        row.Selected = row.JobId == sel;
        row.TooltipText = $"{recipeId} ×{ApiClient.Num(j, "count", 1)} run(s)\n"
            + (row.Ready ? "Finished: double-click or Collect to move the output into the stash"
                         : $"Completes {done?.ToLocalTime():HH:mm:ss}");
        row.Flash = _flash.Contains(row.JobId);   // completion events pulse the row
        row.QueueRedraw();
    }

    private void UpdateCollect()
    {
        if (_collect == null) return;   // called before _Ready has built the buttons
        var sel = _jobs.GetSelected()?.GetMetadata(0).AsString();
        var job = Jobs().FirstOrDefault(j => ApiClient.Str(j, "id") == sel);
        // Collect needs a selected job that is Ready, and the tooltip tells which condition
        // failed.
        UiTheme.SetEnabled(_collect, job != null && State(job) == "Ready", job == null ? "Select a finished job" : "Job not finished yet");
        var ready = Jobs().Count(j => State(j) == "Ready");
        _collectAll.Text = ready > 0 ? $"Collect all ({ready})" : "Collect all";
        UiTheme.SetEnabled(_collectAll, ready > 0, "No finished jobs");
    }

    private async Task Collect()
    {
        // Acts on the selection in the hidden jobs table, which JobRow clicks also set.
        var id = _jobs.GetSelected()?.GetMetadata(0).AsString();
        if (id == null) return;
        await Busy(_collect, async () =>
        {
            if ((await EconApi.Act(HttpMethod.Post, $"api/crafting/jobs/{id}/collect")).Ok)
            {
                GameAssets.Play2D(this, "inventory_move", -6f);
                UiToast.Show("Items collected into the stash.", UiTheme.Green, 4f);
            }
            await Data.Refresh();
        });
    }

    public Task CollectAllReady() => CollectAll();

    private async Task CollectAll()
    {
        // Ids come from both the fetched list and Data.Jobs and are de-duplicated, so a job known
        // to only one source is still collected.
        var ids = Jobs().Concat(Data.Jobs).Where(j => State(j) == "Ready")
            .Select(j => ApiClient.Str(j, "id")).Where(i => i != null).Distinct().Cast<string>().ToList();
        await Busy(_collectAll, async () =>
        {
            var ok = 0;
            // Sequential on purpose: one request at a time keeps the stash delta consistent.
            foreach (var id in ids)
                if ((await EconApi.Act(HttpMethod.Post, $"api/crafting/jobs/{id}/collect")).Ok) ok++;
            // Failed requests are passed over quietly, and only the success count is reported.
            if (ok > 0)
            {
                GameAssets.Play2D(this, "inventory_move", -6f);
                UiToast.Show($"Collected {ok} job{(ok > 1 ? "s" : string.Empty)} into the stash.", UiTheme.Green, 4f);
            }
            await Data.Refresh();
        });
    }


    // --- research --------------------------------------------------------------

    private void BuildResearchMode(VBoxContainer left)
    {
        // The research pane subscribes to ResearchData.Changed here, and OnResearchChanged drops
        // the subscription itself once this node is freed.
        ResearchData.RegisterText();
        _resMode = UiTheme.VBox(6);
        _resMode.Name = "ResearchMode";
        _resMode.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        _resMode.Visible = false;
        _resSummary = UiTheme.Data(string.Empty, 11, UiTheme.TextDim);
        _resSummary.ClipText = true;
        _resMode.AddChild(_resSummary);
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        _graph = new ResearchGraph { Name = "ResearchGraph", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, TooltipText = " " };
        // Picking a node in the graph selects it for the detail panel.
        _graph.Picked += id =>
        {
            _resSel = id;
            ShowResearchNode();
        };
        scroll.AddChild(_graph);
        _resMode.AddChild(scroll);
        _resMode.AddChild(EconLayout.Para(Loc.T("Research unlocks design options, never stat boosts."), 10, UiTheme.TextDim));
        left.AddChild(_resMode);
        ResearchData.Changed += OnResearchChanged;
    }

    private void BuildResearchPanel(VBoxContainer right)
    {
        _resBody = UiTheme.VBox(6);
        _resFrame = (FramePanel)UiTheme.PanelBox(_resBody);
        _resFrame.Name = "ResearchDetail";
        _resFrame.Tag = "research // node";
        _resFrame.Visible = false;
        right.AddChild(_resFrame);
    }

    private void OnResearchShown()
    {
        // Loads without awaiting. A --research-node flag preselects that node in both the graph
        // and the detail.
        _ = ResearchData.Load();
        var requested = Args.Get("--research-node");
        if (requested != null) { _resSel = requested; _graph.Selected = requested; }
    }

    private void OnResearchChanged()
    {
        // A freed tab unsubscribes on the next event instead of redrawing.
        if (!GodotObject.IsInstanceValid(this)) { ResearchData.Changed -= OnResearchChanged; return; }
        var done = ResearchData.Nodes.Count(n => ResearchData.State(n) == "completed");
        var active = ResearchData.Nodes.FirstOrDefault(n => ResearchData.State(n) is "running" or "ready");
        _resSummary.Text = $"{done} OF {ResearchData.Nodes.Count} DONE · {Loc.T("Blueprint slots").ToUpperInvariant()} {ResearchData.BlueprintSlotsUsed} OF {ResearchData.BlueprintSlots}" +
            (active == null ? string.Empty : " · ⧗ " + ResearchData.Name(active).ToUpperInvariant());
        // The default selection applies only when there is none: the running or ready node, or
        // else the first available one.
        _resSel ??= ApiClient.Str(active ?? ResearchData.Nodes.FirstOrDefault(n => ResearchData.State(n) == "available"), "id");
        _graph.Selected = _resSel;
        _graph.QueueRedraw();
        // Research locks decide recipe availability, so the recipe list is rebuilt as well.
        if (_recipeData.Count > 0) FillRecipes();
        ShowResearchNode();
    }

    private void ShowResearchNode()
    {
        if (_resBody == null) return;
        EconLayout.Clear(_resBody);
        // _resFrame follows the research pane's visibility on every redraw.
        var node = _resSel == null ? null : ResearchData.Node(_resSel);
        _resFrame.Visible = _resMode.Visible;
        if (node == null)
        {
            _resBody.AddChild(EconLayout.Para(Loc.T("Select a research node."), 11, UiTheme.TextDim));
            return;
        }
        var state = ResearchData.State(node);
        // Ready and completed show green, running and available show cyan, and anything else is
        // dim.
        var stateColor = state switch { "completed" or "ready" => UiTheme.Green, "running" or "available" => UiTheme.Cyan, _ => UiTheme.TextDim };
        var title = UiTheme.Label(ResearchData.Name(node), 18, UiTheme.Text);
        title.AddThemeFontOverride("font", UiTheme.Title);
        _resBody.AddChild(title);
        _resBody.AddChild(UiTheme.Data($"TIER {ApiClient.Num(node, "tier", 0)} · {(state == "completed" ? Loc.T("Done") : state == "ready" ? Loc.T("Ready") : state == "running" ? Loc.T("Researching") : state == "available" ? Loc.T("Available") : Loc.T("Locked")).ToUpperInvariant()}", 11, stateColor));
        _resBody.AddChild(EconLayout.Para(ApiClient.Str(node, "description") ?? string.Empty, 11, UiTheme.Text));

        // Prerequisite ids that do not resolve to a node are left out.
        var prereqs = ApiClient.Arr(node, "prerequisites").Select(p => ResearchData.Node(p?.ToString() ?? string.Empty)).Where(p => p != null).ToList();
        if (prereqs.Count > 0)
        {
            _resBody.AddChild(UiTheme.SectionHeader("Prerequisites", ""));
            foreach (var p in prereqs)
            {
                var done = ResearchData.State(p!) == "completed";
                _resBody.AddChild(UiTheme.Data((done ? "✔" : "✖") + " " + ResearchData.Name(p!).ToUpperInvariant(), 11, done ? UiTheme.Green : UiTheme.Amber));
            }
        }

        var cost = ApiClient.Obj(node, "cost");
        var credits = (long)ApiClient.Num(cost, "credits", 0);
        _resBody.AddChild(UiTheme.SectionHeader("Cost", EconItems.Duration(ApiClient.Num(cost, "seconds", 0))));
        // The credits line turns red when the stash holds fewer credits than the cost.
        _resBody.AddChild(EconLayout.Stat("Credits", $"have {Data.Credits:N0} · need {credits:N0}", Data.Credits >= credits ? UiTheme.Cyan : UiTheme.Red));
        foreach (var item in ApiClient.Arr(cost, "items"))
        {
            var id = ApiClient.Str(item, "itemId") ?? "?";
            _resBody.AddChild(new NeedRow { ItemId = id, Need = (int)ApiClient.Num(item, "count", 0), Have = Data.Count(id),
                CustomMinimumSize = new Vector2(0, 26), TooltipText = EconItems.Name(id) });
        }

        _resBody.AddChild(UiTheme.SectionHeader("Unlocks", ""));
        var unlocks = new HFlowContainer();
        unlocks.AddThemeConstantOverride("h_separation", 6);
        unlocks.AddThemeConstantOverride("v_separation", 6);
        foreach (var unlock in ApiClient.Arr(node, "unlocks"))
        {
            var kind = ApiClient.Str(unlock, "kind") ?? string.Empty;
            var id = ApiClient.Str(unlock, "id") ?? string.Empty;
            // Modules found in GameData are drawn as item tiles, and every other unlock kind
            // becomes a labelled chip.
            if (kind == "Module" && GameData.Modules.TryGet(id, out var ship))
                unlocks.AddChild(new ItemTile { ItemId = ship.ItemId ?? id, Title = ship.Name, Count = 1, CustomMinimumSize = new Vector2(88, 100),
                    TooltipText = $"{ship.Name}\n{ship.Category} module" });
            else
            {
                // Cosmetic ids lose a paint_ prefix and their underscores, so paint_deep_blue
                // reads DEEP BLUE. Recipe unlocks show the output item's name when the recipe
                // exists in content, and otherwise the id.
                var label = kind switch
                {
                    "BlueprintSlots" => $"▦ +{ApiClient.Num(unlock, "amount", 0)} {Loc.T("Blueprint slots").ToUpperInvariant()}",
                    "Cosmetic" => "◐ " + Loc.T("Paint scheme").ToUpperInvariant() + ": " + id.Replace("paint_", string.Empty).Replace('_', ' ').ToUpperInvariant(),
                    "Recipe" => "⚙ " + EconItems.Name(GameData.Content.Recipes.TryGetValue(id, out var rec) ? rec.OutputItemId : id).ToUpperInvariant(),
                    _ => id,
                };
                unlocks.AddChild(UiTheme.Chip(kind == "Recipe" ? "recipe" : "unlock", label, UiTheme.Violet));
            }
        }
        _resBody.AddChild(unlocks);

        // The meter's remaining time is completesAt minus now, clamped at zero.
        if (state is "running" or "ready")
            _resBody.AddChild(new EconMeter { Label = state == "ready" ? Loc.T("Ready") : Loc.T("Researching"),
                Value = ResearchData.Progress(node), Fill = state == "ready" ? UiTheme.Green : UiTheme.Cyan,
                Text = state == "ready" ? "100%" : $"{ResearchData.Progress(node) * 100:0}% · {EconItems.Duration(Math.Max(0, DateTimeOffset.TryParse(ApiClient.Str(node, "completesAt"), out var eta) ? (eta - DateTimeOffset.UtcNow).TotalSeconds : 0))}" });
        if (state == "ready")
        {
            var complete = UiTheme.ActionButton("COMPLETE", UiTheme.Green, () => ResearchWatch.Complete(this, ApiClient.Str(node, "id")));
            complete.Name = "ResearchComplete";
            _resBody.AddChild(complete);
        }
        else if (state is "available" or "locked")
        {
            var start = UiTheme.ActionButton("START RESEARCH", UiTheme.Cyan, () => ConfirmStart(node));
            start.Name = "ResearchStart";
            // Blockers are checked in order: missing prerequisites, another research running or
            // ready, credits, then each short item. The first that applies disables START and is
            // shown below it.
            var cantText = state == "locked" ? "Prerequisites missing"
                : ResearchData.Nodes.Any(x => ResearchData.State(x) is "running" or "ready") ? Loc.T("One research at a time.")
                : credits > Data.Credits ? $"Credits: have {Data.Credits:N0} · need {credits:N0}"
                : ApiClient.Arr(cost, "items").Where(i => Data.Count(ApiClient.Str(i, "itemId") ?? "?") < ApiClient.Num(i, "count", 0))
                    .Select(i => $"{EconItems.Name(ApiClient.Str(i, "itemId") ?? "?")}: have {Data.Count(ApiClient.Str(i, "itemId") ?? "?")} · need {ApiClient.Num(i, "count", 0)}").ToList() is { Count: > 0 } why
                ? string.Join("; ", why) : null;
            UiTheme.SetEnabled(start, cantText == null, cantText ?? string.Empty);
            _resBody.AddChild(start);
            if (cantText != null) _resBody.AddChild(EconLayout.Para("✖ " + cantText.ToUpperInvariant(), 10, UiTheme.Amber));
        }
    }

    /// <summary>
    /// Asks for confirmation, with a cost line of credits, duration and items, before starting.
    /// </summary>
    private void ConfirmStart(JsonNode n)
    {
        var cost = ApiClient.Obj(n, "cost");
        var items = string.Join(", ", ApiClient.Arr(cost, "items").Select(i => $"{ApiClient.Num(i, "count", 0)}× {EconItems.Name(ApiClient.Str(i, "itemId") ?? "?")}"));
        var id = ApiClient.Str(n, "id");
        UiDialog.Confirm(this, "Start research", ResearchData.Name(n), "Start",
            () => StartResearch(id, ResearchData.Name(n)), "Cancel", false,
            $"₡{ApiClient.Num(cost, "credits", 0):N0} · {EconItems.Duration(ApiClient.Num(cost, "seconds", 0))}" + (items.Length > 0 ? " · " + items : string.Empty));
    }

    private async Task StartResearch(string id, string name)
    {
        if ((await EconApi.Act(HttpMethod.Post, $"api/research/{id}/start")).Ok)
        {
            UiToast.Show(Loc.F("Research started: {0}", name), UiToast.Kind.Success);
            GameAssets.Play2D(this, "console_tap", -6f);
        }
        // Both refreshes run whatever the outcome: first the stash, for the paid cost, then the
        // research state.
        await Data.Refresh();
        await ResearchData.Load();
    }
}
