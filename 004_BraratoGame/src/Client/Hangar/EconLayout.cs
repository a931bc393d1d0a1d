/*
 * Builds small pieces of hangar economy UI and tracks fabrication jobs. EconLayout returns newly
 * built Godot controls (stat rows, tab segments, hover cards, paragraphs) that callers add to
 * their own trees. FabWatch reads job JSON nodes from HangarData and works out each job's state
 * from its completesAt timestamp. It keeps a static set of job ids it has already handled, so each
 * ready job is announced once per process. FabStrip ticks FabWatch and calls Refresh once a second
 * from _Process, ticks ResearchWatch every frame, pulses its collect button and draws a thin
 * progress line, all only once Tab and its Screen are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Brarato.Core.Content;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Godot;
using static Brarato.Game.Client.UI.UiTheme;

namespace Brarato.Game.Client.Hangar;

/// <summary>Economy chrome: stat readouts, tab segments, hover info
/// cards and wrapping paragraphs.</summary>
public static class EconLayout
{
    /// <summary>A right-aligned key/value readout (market "Data" rows).</summary>
    public static HBoxContainer Stat(string key, string value, Color? color = null)
    {
        var row = HBox(6);
        var k = Data(key.ToUpperInvariant(), 10, TextDim);
        // The key label expands to take the spare width, which pushes the value label against the
        // right edge.
        k.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(k);
        var v = Data(value, 12, color ?? Text);
        v.HorizontalAlignment = HorizontalAlignment.Right;
        row.AddChild(v);
        return row;
    }

    public static void Clear(Node n)
    {
        foreach (Node c in n.GetChildren())
        {
            // Each child is detached at once, so a caller can rebuild the node straight away.
            // Freeing through QueueFree is deferred to the end of the frame.
            n.RemoveChild(c);
            c.QueueFree();
        }
    }

    /// <summary>Tab-bar control: tab buttons that switch the selected
    /// content in place. <paramref name="onPick"/> gets the chosen index.</summary>
    public static HBoxContainer Segments(IReadOnlyList<string> labels, int selected,
        Action<int> onPick, out List<Button> buttons)
    {
        var row = HBox(0);
        var list = new List<Button>();
        for (int i = 0; i < labels.Count; i++)
        {
            // The loop variable is copied here so each click handler keeps its own index instead
            // of sharing i.
            int idx = i;
            var b = NavButton(labels[i], () =>
            {
                // The closure reads list, which is still being filled during the loop, but every
                // button exists by the time a click can happen. SetPressedNoSignal leaves only the
                // picked button pressed without raising further toggle signals.
                foreach (Button o in list) o.SetPressedNoSignal(o == list[idx]);
                onPick(idx);
            });
            b.AddThemeFontSizeOverride("font_size", 12);
            b.SetPressedNoSignal(i == selected);
            list.Add(b);
            row.AddChild(b);
        }
        buttons = list;
        return row;
    }

    /// <summary>The hover card: optional item icon, the first line in a
    /// rarity-tinted title font, the remaining lines as details.</summary>
    public static Control HoverCard(string itemId, string text)
    {
        var card = new PanelContainer();
        card.AddThemeStyleboxOverride("panel",
            Box(Bg with { A = .96f }, Cyan with { A = .6f }, 1, 0, 8));
        var box = HBox(10);
        card.AddChild(box);
        // An empty itemId gives no icon and a plain Text-coloured title.
        if (itemId.Length > 0)
            box.AddChild(new ItemIcon { ItemId = itemId, CustomMinimumSize = new Vector2(64, 64) });
        var col = VBox(2);
        box.AddChild(col);
        // Split always returns at least one element, so parts[0] exists even when text is empty.
        var parts = text.Split('\n');
        var title = UiTheme.Label(parts[0], 15,
            itemId.Length > 0 ? HangarData.RarityColor(EconItems.Rarity(itemId)).Lerp(Text, .4f) : Text, false);
        title.AddThemeFontOverride("font", UiTheme.Title);
        col.AddChild(title);
        foreach (string rest in parts.Skip(1))
            col.AddChild(Data(rest, 11,
                rest.StartsWith("Click", StringComparison.Ordinal) || rest.StartsWith("Double", StringComparison.Ordinal) ? TextDim : Text));
        return card;
    }

    /// <summary>A wrapping informational paragraph.</summary>
    public static Label Para(string text, int size, Color color)
    {
        var l = Data(text, size, color);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // The 160 px minimum width stops a word-wrapping label from collapsing to zero width
        // inside a container.
        l.CustomMinimumSize = new Vector2(160, 0);
        l.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return l;
    }
}

/// <summary>Fabrication watch: job state and output helpers; readiness
/// fires a toast + sound wherever the watch is ticked.</summary>
public static class FabWatch
{
    /// <summary>
    /// Ids are only ever added to this set, so a job is recognised across every strip for as long
    /// as the process runs.
    /// </summary>
    static readonly HashSet<string> Seen = [];
    static bool _primed;

    /// <summary>A job just finished.</summary>
    public static event Action<string> Completed;

    public static int ReadyCount(HangarData data) =>
        data.Jobs.Count(j => State(j) == "Ready");

    public static string State(JsonNode j)
    {
        string state = Api.ApiClient.Str(j, "state") ?? Api.ApiClient.Str(j, "status") ?? "Running";
        // Only "Collected" is kept as reported. Any other state is recomputed from time:
        // completesAt 30 s ahead gives Running, and a time in the past gives Ready.
        if (state == "Collected") return state;
        return Left(j) <= 0 ? "Ready" : "Running";
    }

    /// <summary>
    /// A missing or unparseable completesAt yields 0, so that job counts as Ready.
    /// </summary>
    public static double Left(JsonNode j) => System.DateTimeOffset.TryParse(Api.ApiClient.Str(j, "completesAt"), out var t) ? (t - System.DateTimeOffset.UtcNow).TotalSeconds : 0;

    public static string OutputOf(JsonNode j)
    {
        string recipe = Api.ApiClient.Str(j, "recipeId") ?? "?";
        // An explicit outputItemId wins, then the recipe's output item, and for an unknown recipe
        // the recipe id itself.
        return Api.ApiClient.Str(j, "outputItemId") ??
            (GameData.Content.Recipes.TryGetValue(recipe, out RecipeDefinition d) ? d.OutputItemId : recipe);
    }

    public static int OutputCount(JsonNode j)
    {
        string recipe = Api.ApiClient.Str(j, "recipeId") ?? "?";
        int count = (int)Api.ApiClient.Num(j, "count", 1);
        // An explicit outputCount wins. Otherwise a recipe yielding 2 with count 3 gives 6, and an
        // unknown recipe gives count alone.
        return (int)Api.ApiClient.Num(j, "outputCount",
            GameData.Content.Recipes.TryGetValue(recipe, out RecipeDefinition d) ? d.OutputCount * count : count);
    }

    /// <summary>Toast once per newly-ready job (the first pass primes
    /// existing ready jobs silently).</summary>
    public static void Tick(Node host, HangarData data)
    {
        if (!data.Loaded) return;
        foreach (JsonNode j in data.Jobs)
        {
            string id = Api.ApiClient.Str(j, "id") ?? string.Empty;
            // Seen.Add returns false for an id already recorded, which skips jobs handled on an
            // earlier tick.
            if (id.Length == 0 || State(j) != "Ready" || !Seen.Add(id)) continue;
            // On the first pass ready ids are recorded silently, so jobs that were already
            // finished at startup raise no toast.
            if (_primed)
            {
                UiToast.Show($"Fabrication complete: {OutputCount(j):N0}× {EconItems.Name(OutputOf(j))}. Collect it in FABRICATION.",
                    Green, 4f);
                // The generic notification sound is used when no craft_complete effect is
                // available.
                GameAssets.Play2D(host, GameAssets.Sfx("craft_complete") != null ? "craft_complete" : "notification", -4f);
                Completed?.Invoke(id);
            }
        }
        if (!_primed)
        {
            foreach (JsonNode j in data.Jobs)
                if (State(j) == "Ready" && Api.ApiClient.Str(j, "id") is string id) Seen.Add(id);
            // Later ticks announce only jobs that become ready after this point.
            _primed = true;
        }
    }

    /// <summary>The pulsing attention colour for "ready" affordances.</summary>
    public static Color Pulse(bool on) => on
        ? new Color(Colors.White, 0.82f + 0.18f * Mathf.Sin(Time.GetTicksMsec() / 180f))
        : Colors.White;
}

/// <summary>Compact pinned fabrication strip: job summary, collect-all
/// button, a link to the fabrication queue and a progress line.</summary>
public partial class FabStrip : PanelContainer
{
    /// <summary>
    /// The collect and fabrication buttons dereference Tab.Screen when clicked.
    /// </summary>
    public InventoryTab Tab;
    ItemIcon _icon;
    Label _text;
    Button _collect;
    double _t;
    float _progress;

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel",
            Box(UiTheme.Panel with { A = .55f }, Violet with { A = .35f }, 1, 0, 6));
        var row = HBox(8);
        AddChild(row);
        _icon = new ItemIcon { CustomMinimumSize = new Vector2(28, 28), Plate = false };
        row.AddChild(_icon);
        _text = Data(string.Empty, 11, Text);
        _text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _text.ClipText = true;
        _text.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _text.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(_text);
        _collect = SmallButton("Collect all", () => Tab.Screen.Tab<CraftingTab>().CollectAllReady(),
            "Collect every finished fabrication job into the stash");
        _collect.Name = "FabCollectAll";
        row.AddChild(_collect);
        row.AddChild(SmallButton("Fabrication ▸", () => Tab.Screen.ShowTab<CraftingTab>(), "Open the fabrication queue"));
    }

    public override void _Process(double delta)
    {
        if (Tab?.Screen == null) return;
        _t += delta;
        // Resetting _t to 0 drops any overshoot, so ticks come slightly more than one second
        // apart.
        if (_t >= 1.0)
        {
            _t = 0;
            FabWatch.Tick(this, Tab.Data);
            Refresh();
        }
        ResearchWatch.Tick(this, delta);
        _collect.Modulate = FabWatch.Pulse(!_collect.Disabled);
        // Redrawing every frame lets _Draw pick up changes to _progress.
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (!Visible) return;
        // The bar is 2 px tall, 3 px above the bottom and inset 1 px. With _progress 0.5 on a 200
        // px wide strip it is 99 px long.
        DrawRect(new Rect2(1, Size.Y - 3, (Size.X - 2) * _progress, 2), Violet with { A = .9f});
    }
}
