/*
 * Holds the raid HUD's shared colors and per-instance state (a contacts sparkline, edge entries,
 * damage numbers, hit ribbons, known container ids and class badges) and forwards loot toggling to
 * the session.
 */
#nullable disable

using System.Collections.Generic;
using Godot;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;

namespace Brarato.Game.Client.Raid;

public partial class RaidHud : Control
{
    readonly Widgets.Sparkline _contactsGraph = new() { Label = "contacts", CustomMinimumSize = new Vector2(320, 46) };

    static readonly Color Hostile = UiTheme.Red;
    static readonly Color Friendly = UiTheme.Green;
    static readonly Color Neutral = UiTheme.TextDim;
    static readonly Color Ink = new(0.86f, 0.94f, 1f, 0.75f);
    static readonly Color InkDim = new(0.86f, 0.94f, 1f, 0.28f);
    static readonly Color Crit = new(1f, 0.32f, 0.25f, 0.95f);
    float _calm = 1f;
    void ToggleLootPanel()
    {

        // The HUD keeps no loot-panel state here; the session decides open or closed.
        Session.ToggleLoot();
    }

    /// <summary>
    /// Wraps the localized event text in square brackets, so text "X" becomes "[X]".
    /// </summary>
    internal static string EventTag(string a) => "[" + GameSettings.EventText(a) + "]";

    readonly List<(Vector2 Pos, Vector2 Dir, Color Col, float Km, int Count)> _edges = new();
    /// <summary>
    /// A set, so adding an already known container id leaves it unchanged.
    /// </summary>
    readonly HashSet<int> _knownContainers = new();
    readonly List<(Vector3 point, string text, Color col, float age)> _dmgNumbers = new();
    /// <summary>
    /// Keyed by kind, so each hit result kind has at most one ribbon entry.
    /// </summary>
    readonly Dictionary<HitResultKind, (int Count, float Age)> _ribbons = new();
    readonly Dictionary<int, string> _classBadge = new();
}
