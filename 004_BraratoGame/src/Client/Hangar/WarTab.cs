/*
 * Fetches the galactic war state from "api/war" and shows it three ways: a header with the
 * campaign name and season clock, a right-hand intel panel with faction influence meters and
 * objective lines, and a WarMap control that draws every system. Load runs each time the tab is
 * shown and on Refresh. It hands the system array to the map, rebuilds the panel rows from
 * scratch, and depends on the labels and containers that _Ready creates. When a node is clicked,
 * the map raises Selected, and ShowSystem turns that system's influence into a per-faction
 * breakdown in the detail label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Godot;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;

namespace Brarato.Game.Client.Hangar;

/// <summary>GALAXY → GALACTIC WAR. The seasonal faction competition: a galaxy map of systems,
/// each tinted by the faction holding it, a pulsing ring where rivals are close, faction
/// influence totals, campaign objectives and the season clock running down.</summary>
public partial class WarTab : HangarTab
{
    /// <summary>
    /// Holds the last successful response and is left untouched when a request fails.
    /// </summary>
    private JsonNode? _war;
    private WarMap _map = null!;
    private Label _title = null!, _sub = null!, _detail = null!;
    private VBoxContainer _factions = null!, _objectives = null!;

    public override void _Ready()
    {
        var root = new Control { MouseFilter = MouseFilterEnum.Ignore };
        AddChild(root);
        _map = new WarMap { Name = "WarMap" };
        _map.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _map.OffsetRight = -340;   // keep the control rail's screen-space
        _map.Selected += ShowSystem;
        root.AddChild(_map);

        var head = UiTheme.VBox(2);
        head.Position = new Vector2(16, 8);
        head.MouseFilter = MouseFilterEnum.Ignore;
        root.AddChild(head);
        _title = UiTheme.Header("Galactic war");
        head.AddChild(_title);
        _sub = UiTheme.Data(string.Empty, 11, UiTheme.TextDim);
        head.AddChild(_sub);

        var intel = UiTheme.VBox(8);
        var panel = (FramePanel)UiTheme.PanelBox(intel);
        panel.Name = "Intel";
        panel.Tag = "war // intel";
        // The anchors pin the panel to the right edge at full height, and the -330 offset makes it
        // 330 px wide, which stops it 10 px short of the map's -340 edge.
        panel.AnchorLeft = panel.AnchorRight = 1; panel.AnchorBottom = 1; panel.OffsetLeft = -330;
        root.AddChild(panel);
        RightPanel = panel;
        intel.AddChild(UiTheme.SectionHeader("Faction influence", "all systems"));
        _factions = UiTheme.VBox(6);
        intel.AddChild(_factions);
        intel.AddChild(UiTheme.SectionHeader("Campaign objectives", "season"));
        _objectives = UiTheme.VBox(4);
        intel.AddChild(_objectives);
        intel.AddChild(UiTheme.SectionHeader("System", "click the map"));
        _detail = UiTheme.Data("SELECT A SYSTEM ON THE MAP", 11, UiTheme.TextDim);
        _detail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        intel.AddChild(_detail);
        // This expanding spacer pushes the Refresh button to the bottom of the panel.
        intel.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
        // The returned task is discarded so the click handler does not wait for the request.
        intel.AddChild(UiTheme.SmallButton("⟳ Refresh", () => _ = Load()));
    }

    /// <summary>
    /// Data is refetched on every show rather than cached between visits.
    /// </summary>
    public override void OnShown() => _ = Load();

    /// <summary>
    /// An id missing from the content tables is shown as the raw id.
    /// </summary>
    private static string FactionName(string id) =>
        GameData.Content.Factions.TryGetValue(id, out var f) ? f.Name : id;

    private async Task Load()
    {
        var r = await App.Api.Get("api/war");
        // On a failed request the previous title, map and panel stay on screen as they were.
        if (!r.Ok) return;
        _war = r.Data;
        var camp = ApiClient.Obj(_war, "campaign");
        _title.Text = camp == null ? "GALACTIC WAR — no active campaign" : "GALACTIC WAR — " + ApiClient.Str(camp, "name");
        var ends = ApiClient.Str(camp, "endsAt") ?? string.Empty;
        // The day count is rounded by the "0" format, so 2.6 days reads "3". Only the first 16
        // characters of updatedAt are kept, and if updatedAt is missing the ?. yields null and
        // just "UPDATED " shows.
        _sub.Text = (DateTimeOffset.TryParse(ends, out var e) ? $"ENDS IN {(e - DateTimeOffset.UtcNow).TotalDays:0} DAYS · " : string.Empty) +
                    "UPDATED " + ApiClient.Str(_war, "updatedAt")?[..Math.Min(16, ApiClient.Str(_war, "updatedAt")!.Length)];
        var sectors = ApiClient.Arr(_war, "sectors");
        // A non-empty "sectors" array wins; otherwise "systems" is used.
        var systems = sectors is { Count: > 0 } ? sectors : ApiClient.Arr(_war, "systems");
        _map.Systems = systems;
        // This forces a repaint right away, even though the map also redraws every frame.
        _map.QueueRedraw();

        // Aggregate faction influence across systems.
        var agg = new Dictionary<string, double>();
        foreach (var s in systems)
            if (ApiClient.Obj(s, "influence") is JsonObject inf)
                foreach (var (k, v) in inf) agg[k] = agg.GetValueOrDefault(k) + (v?.GetValue<double>() ?? 0);
        // Old rows are freed before new ones are built, so repeated loads do not stack duplicates.
        foreach (var c in _factions.GetChildren(false).Concat(_objectives.GetChildren(false))) c.QueueFree();
        // The floor of 1 avoids dividing by zero. With {a:30, b:10}, tot is 40, which gives 75%
        // and 25%, but totals below 1 are not scaled up to 100%.
        var tot = Math.Max(agg.Values.Sum(), 1);
        foreach (var (fid, amount) in agg.OrderByDescending(kv => kv.Value))
        {
            // Holdings come from controllingFaction, separate from influence, so a faction can
            // show a share of influence and still 0 SYSTEMS.
            int holdings = systems.Count(s => ApiClient.Str(s, "controllingFaction") == fid);
            _factions.AddChild(UiTheme.Data(
                $"{FactionName(fid).ToUpperInvariant()}  {100.0 * amount / tot:0}% · {holdings} SYSTEM{(holdings == 1 ? "" : "S")}",
                11, WarMap.FactionColor(fid).Lightened(0.2f)));
            // The meter takes a fraction from 0 to 1, the same share printed in the row above it.
            _factions.AddChild(new SegmentedMeter
            {
                Value = (float)(amount / tot), Segments = 24, Fill = WarMap.FactionColor(fid),
                Label = "", CustomMinimumSize = new Vector2(0, 12),
            });
        }
        if (agg.Count == 0) _factions.AddChild(UiTheme.Data("NO INFLUENCE RECORDED YET", 11, UiTheme.TextDim));

        int contested = systems.Count(WarMap.Contested);
        var caps = ApiClient.Obj(_war, "caps");
        foreach (var line in new[]
                 {
                     $"◆ {systems.Count} systems in play · {contested} contested",
                     "◆ Raid in a system to push your faction's influence",
                     $"◆ War points: {ApiClient.Num(caps, "warPointsPerPlayerPerRaid")} per raid, {ApiClient.Num(caps, "warPointsPerPlayerPerDay")} per day",
                 })
        {
            var label = UiTheme.Data(line.ToUpperInvariant(), 10, UiTheme.Text);
            label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _objectives.AddChild(label);
        }
    }

    /// <summary>
    /// Handler for the map's Selected event, which fills the detail label for one system.
    /// </summary>
    private void ShowSystem(JsonNode? s)
    {
        if (s == null) return;
        var sb = new System.Text.StringBuilder();
        var ctrl = ApiClient.Str(s, "controllingFaction") ?? string.Empty;
        // A missing name shows as "?" and an empty controlling faction shows as NONE.
        sb.Append($"{(ApiClient.Str(s, "name") ?? "?").ToUpperInvariant()}\n" +
                  $"CONTROL: {(ctrl.Length > 0 ? FactionName(ctrl).ToUpperInvariant() : "NONE")}{(WarMap.Contested(s) ? " · CONTESTED" : string.Empty)}\n");
        if (ApiClient.Obj(s, "influence") is JsonObject inf)
        {
            // The same floor of 1 as in Load, so shares are shown against at least 1.
            var tot = Math.Max(inf.Sum(kv => kv.Value?.GetValue<double>() ?? 0), 1);
            foreach (var (f, v) in inf.OrderByDescending(kv => kv.Value?.GetValue<double>() ?? 0))
                sb.Append($"{FactionName(f)}: {100.0 * (v?.GetValue<double>() ?? 0) / tot:0}%\n");
        }
        _detail.Text = sb.ToString();
        // Replaces the dim placeholder colour with normal text once a system is shown.
        _detail.AddThemeColorOverride("font_color", UiTheme.Text);
    }

    /// <summary>The 2D war map: systems as nodes faintly linked to their nearest neighbours,
    /// each tinted by controlling faction, an influence ring around it, a pulsing ring where
    /// two factions are within 85% of each other; click a node to select it.</summary>
    private partial class WarMap : Control
    {
        public event Action<JsonNode?>? Selected;
        /// <summary>
        /// Replaced wholesale by Load, and its indexes line up with _pts.
        /// </summary>
        public JsonArray Systems = new();
        /// <summary>
        /// Index of the highlighted system in Systems, where -1 means none.
        /// </summary>
        private int _sel = -1;
        /// <summary>
        /// Node positions from the last _Draw, reused by _GuiInput for hit testing.
        /// </summary>
        private Vector2[] _pts = Array.Empty<Vector2>();

        public WarMap() { MouseFilter = MouseFilterEnum.Stop; }

        /// <summary>
        /// Matching is by substring and the first arm that matches wins. A null or empty id gets
        /// the dim colour, and any other id gets a hue from its hash code.
        /// </summary>
        public static Godot.Color FactionColor(string f) => (f ?? string.Empty) switch
        {
            var s when s == "" => UiTheme.TextDim,
            var s when s.Contains("axiom") => UiTheme.Blue,
            var s when s.Contains("vesper") => UiTheme.Amber,
            var s when s.Contains("corsair") => UiTheme.Accent,
            var s when s.Contains("player") || s.Contains("brarato") => UiTheme.Steel,
            _ => Godot.Color.FromHsv((Math.Abs(f.GetHashCode()) % 360) / 360f, 0.5f, 0.95f),
        };

        public static bool Contested(JsonNode? s)
        {
            // A system with fewer than two factions is never contested.
            if (ApiClient.Obj(s, "influence") is not JsonObject inf || inf.Count < 2) return false;
            var v = inf.Select(kv => kv.Value?.GetValue<double>() ?? 0).OrderByDescending(x => x).ToList();
            // The test is strict: top values 100 and 90 give 0.9 and count as contested, while 100
            // and 85 give exactly 0.85 and do not.
            return v[0] > 0 && v[1] / v[0] > 0.85;
        }

        /// <summary>
        /// Repaints every frame so the contested rings keep pulsing.
        /// </summary>
        public override void _Process(double delta) => QueueRedraw();

        public override void _GuiInput(InputEvent e)
        {
            // The loop does not stop at the first hit, so when nodes lie within 26 px of each
            // other every match fires Selected and the last one keeps _sel.
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } b)
                for (int i = 0; i < _pts.Length; i++)
                    if (_pts[i].DistanceTo(b.Position) < 26)
                    {
                        _sel = i;
                        Selected?.Invoke(Systems[i]);
                        GameAssets.Play2D(this, "ui_click", -8f);
                    }
        }

        private Vector2[] Layout()
        {
            var c = Size / 2f + new Vector2(0, 20);
            // The radius is 42% of the smaller of the width and the height minus 60, to leave room
            // for the header.
            float maxRadius = Mathf.Min(Size.X, Size.Y - 60) * 0.42f;
            int n = Systems.Count;
            var pts = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                // The square root spreads nodes evenly by area, and the 0.6 offset keeps node 0
                // off the exact centre.
                float r = maxRadius * Mathf.Sqrt((i + 0.6f) / Math.Max(n, 1));
                // 2.39996 rad is the golden angle, so each new node turns about 137.5° from the
                // last and never lines up radially with it.
                float a = i * 2.39996f;
                // Scaling y by 0.72 squashes the spiral into an ellipse, like a tilted galactic
                // plane.
                pts[i] = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.72f) * r;
            }
            return pts;
        }

        public override void _Draw()
        {
            // Time in seconds, which drives the pulse phase below.
            float t = Time.GetTicksMsec() / 1000f;
            // A galaxy plane: faint radial spokes and a few rings behind the systems.
            DrawRect(new Rect2(Vector2.Zero, Size), new Godot.Color(0.02f, 0.035f, 0.06f, 0.96f));
            var c = Size / 2f + new Vector2(0, 20);
            for (int ring = 1; ring <= 5; ring++)
                DrawArc(c, ring * Mathf.Min(Size.X, Size.Y) * 0.1f, 0, Mathf.Tau, 96, UiTheme.Cyan with { A = 0.05f }, 1, true);
            for (int k = 0; k < 12; k++)
            {
                var d = new Vector2(Mathf.Cos(k * Mathf.Tau / 12), Mathf.Sin(k * Mathf.Tau / 12));
                DrawLine(c, c + d * Mathf.Min(Size.X, Size.Y) * 0.5f, UiTheme.Cyan with { A = 0.035f }, 1, true);
            }
            // The fixed seed makes the starfield identical every frame, so it does not flicker.
            var dots = new Random(11);
            for (int i = 0; i < 260; i++)
                DrawCircle(new Vector2((float)dots.NextDouble() * Size.X, (float)dots.NextDouble() * Size.Y),
                    (float)dots.NextDouble() * 1.2f + 0.3f, new Godot.Color(0.7f, 0.8f, 1f, 0.15f + (float)dots.NextDouble() * 0.35f));
            // Layout is recomputed on each draw, so the nodes follow resizes.
            _pts = Layout();
            var font = UiTheme.Title;
            if (Systems.Count == 0)
            {
                DrawString(UiTheme.Mono, Size / 2f, "NO SYSTEMS IN THIS CAMPAIGN", HorizontalAlignment.Center, -1, 14, UiTheme.TextDim);
                return;
            }

            // Each node to its 2 nearest, deduped.
            var pairs = new HashSet<(int a, int b)>();
            // Each node links to its two nearest neighbours, and storing the pair as (min, max)
            // removes the duplicate when two nodes pick each other.
            for (int i = 0; i < _pts.Length; i++)
                foreach (var j in Enumerable.Range(0, _pts.Length).Where(n => n != i)
                             .OrderBy(n => _pts[i].DistanceSquaredTo(_pts[n])).Take(2))
                    pairs.Add((Math.Min(i, j), Math.Max(i, j)));
            foreach (var (a, b) in pairs)
                DrawDashedLine(_pts[a], _pts[b], UiTheme.Cyan with { A = 0.25f }, 1.5f, 6);

            for (int i = 0; i < Systems.Count; i++)
            {
                var s = Systems[i];
                var p = _pts[i];
                var c0 = FactionColor(ApiClient.Str(s, "controllingFaction"));
                DrawCircle(p, 46, c0 with { A = 0.06f });
                DrawCircle(p, 28, c0 with { A = 0.10f });
                if (ApiClient.Obj(s, "influence") is JsonObject inf && inf.Count > 0)
                {
                    // This tiny floor, unlike the floor of 1 in Load, makes the ring segments
                    // always fill the whole circle.
                    double total = Math.Max(inf.Sum(kv => kv.Value?.GetValue<double>() ?? 0), 1e-6);
                    // The ring starts at the top and, because screen y points down, runs clockwise
                    // with the largest faction first.
                    float start = -Mathf.Pi / 2;
                    foreach (var (f, v) in inf.OrderByDescending(kv => kv.Value?.GetValue<double>() ?? 0))
                    {
                        float span = (float)(Mathf.Tau * (v?.GetValue<double>() ?? 0) / total);
                        // Taking 0.05 rad off each span leaves a small gap between the faction
                        // segments.
                        DrawArc(p, 20, start, start + span - 0.05f, 24, FactionColor(f), 4, true);
                        start += span;
                    }
                }
                DrawCircle(p, 9, c0 with { A = 0.85f });
                DrawCircle(p, 4, Godot.Colors.White);
                if (Contested(s))
                {
                    // Adding i to the phase keeps neighbouring contested rings from pulsing in
                    // sync.
                    float pulse = 0.5f + 0.5f * Mathf.Sin(t * 3 + i);
                    DrawArc(p, 28 + pulse * 6, 0, Mathf.Tau, 32, UiTheme.Amber with { A = 0.3f + 0.5f * pulse }, 2, true);
                }
                if (i == _sel) DrawArc(p, 34, 0, Mathf.Tau, 40, Godot.Colors.White, 1.5f, true);
                string name = (ApiClient.Str(s, "name") ?? "?").ToUpperInvariant();
                // The label sits in a 140 px box starting 70 px left of the node, so it is centred
                // under it.
                DrawString(font, p + new Vector2(-70, 46), name, HorizontalAlignment.Center, 140, 13, UiTheme.Text);
                if (Contested(s))
                    DrawString(UiTheme.Mono, p + new Vector2(-70, 60), "CONTESTED", HorizontalAlignment.Center, 140, 12, UiTheme.Amber);
            }
        }
    }
}
