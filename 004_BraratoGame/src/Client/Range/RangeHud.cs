/*
 * Builds the practice range's on-screen panel and keeps its text current. _Ready builds the labels
 * and buttons and wires the buttons to Range, so Range must be assigned before the node enters the
 * tree. _Process limits redraws to about five per second. Refresh reads Range.Stats and the
 * simulation's targets to rebuild the stats text, the per-target lines and the turret caption.
 */
using System.Collections.Generic;
using System.Linq;
using Brarato.Game.Client.UI;
using Brarato.Game.Server;
using Godot;

namespace Brarato.Game.Client.Range;

/// <summary>The practice range's overlay: live stats, per-target hit counts and exit controls.</summary>
public partial class RangeHud : CanvasLayer
{
    /// <summary>
    /// Must be set before _Ready, which reads BackTab and binds every button callback to it.
    /// </summary>
    public TestRange Range = null!;
    private Label _stats = null!;
    private Label _targets = null!;
    private Button _turret = null!;
    /// <summary>
    /// Seconds accumulated since the last Refresh.
    /// </summary>
    private double _t;

    public override void _Ready()
    {
        Layer = 15;
        // Ignoring the mouse lets clicks pass through the full-screen root; only the panel's
        // buttons take input.
        Control root = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Theme = UiTheme.Theme
        };
        AddChild(root);
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        VBoxContainer v = UiTheme.VBox(4);
        v.CustomMinimumSize = new Vector2(300, 0);
        v.AddChild(UiTheme.Label("TEST RANGE", 14, UiTheme.Accent, true));
        v.AddChild(UiTheme.Data("Practice · no loot · no ship loss · ammo ∞", 12, UiTheme.TextDim));
        _stats = UiTheme.Data(string.Empty, 12, UiTheme.Text);
        v.AddChild(_stats);
        _targets = UiTheme.Data(string.Empty, 12, UiTheme.TextDim);
        v.AddChild(_targets);
        HBoxContainer row = UiTheme.HBox(4);
        _turret = UiTheme.SmallButton("F6 TURRET", () => Range.ToggleTurret(),
            "The range turret fires back weakly (×0.35 damage)");
        row.AddChild(_turret);
        row.AddChild(UiTheme.SmallButton("F8 RESET", () => Range.Reset(),
            "Targets restored, ship repaired and back on the firing line, stats cleared"));
        // The tooltip is picked once from BackTab at build time and is not updated if BackTab
        // later changes.
        row.AddChild(UiTheme.ActionButton("F9 BACK", UiTheme.Accent, () => Range.Stop(true),
            Range.BackTab == "builder" ? "Back to the shipbuilder with this design" : "Back to the ships list"));
        v.AddChild(row);
        PanelContainer panel = UiTheme.PanelBox(v, UiTheme.Accent with { A = 0.6f });
        panel.Name = "RangePanel";
        panel.Position = new Vector2(12, 12);
        panel.Modulate = new Color(1, 1, 1, 0.92f);
        root.AddChild(panel);
        // Fills the labels at once instead of leaving them blank until the first 0.2 s tick.
        Refresh();
    }

    public override void _Process(double delta)
    {
        _t += delta;
        // At 60 fps, delta is about 0.0167, so roughly 12 frames pass between refreshes.
        if (_t < 0.2) return;
        // Resetting to zero rather than subtracting 0.2 drops any overshoot.
        _t = 0;
        Refresh();
    }

    private void Refresh()
    {
        // Does nothing while Range or its Sim is absent.
        if (Range?.Sim is null) return;
        RangeStats s = Range.Stats;
        _stats.Text = $"SHOTS {s.Shots}   HITS {s.Hits} ({s.HitRate:P0})\n"
            + $"DAMAGE {s.Damage:0} hull + {s.ShieldDamage:0} shield\n"
            + $"PEN {s.Penetrations + s.Overpens}   RICOCHET {s.Ricochets}   "
            + $"SHATTER {s.Shatters}   SHIELD {s.ShieldHits}"
            + (s.ModulesDestroyed > 0 ? $"   MODULES {s.ModulesDestroyed}" : string.Empty);
        List<string> lines = [];
        foreach (RangeTarget target in Range.Sim.RangeTargets)
        {
            // A lock label ending in 'B' is skipped so the pair yields a single line.
            if (target.Kind == "lock" && target.Label.EndsWith('B')) continue;
            string name = target.Kind == "lock" ? "Lock target" : target.Label;
            // Lock targets come as a pair: roll both of their counts up into one line.
            (int Hits, int Pen, int Rico, float Dmg) counts = target.Kind == "lock"
                ? Range.Stats.ByTarget.Where(kv => kv.Key.StartsWith("Lock target", System.StringComparison.Ordinal))
                    .Aggregate((0, 0, 0, 0f), (a, kv) =>
                        (a.Item1 + kv.Value.Item1, a.Item2 + kv.Value.Item2,
                            a.Item3 + kv.Value.Item3, a.Item4 + kv.Value.Item4))
                : Range.Stats.ByTarget.GetValueOrDefault(target.Label);
            // Only target Id 0 shows a countdown, clamped at zero; RespawnAt 12.4 at Time 10 shows
            // "respawn 2 s".
            string respawn = target.Id == 0 ? $"  respawn {Mathf.Max(0f, target.RespawnAt - Range.Sim.Time):0} s" : string.Empty;
            // GetValueOrDefault gives an all-zero tuple for labels missing from ByTarget, so those
            // targets show only their name.
            lines.Add(counts.Hits > 0
                ? $"{name}: {counts.Hits} hits · {counts.Pen} pen · {counts.Rico} rico · {counts.Dmg:0} dmg{respawn}"
                : name + respawn);
        }
        _targets.Text = string.Join("\n", lines);
        _turret.Text = Range.Sim.RangeTurretFire ? "F6 TURRET: ON" : "F6 TURRET: OFF";
    }
}
