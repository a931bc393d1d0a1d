using Godot;

namespace Brarato.Game.Client.Hangar.Admin;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;

/// <summary>Shared control builders for the operations console (one visual language for every tab).</summary>
public static class AdminUi
{
    /// <summary>A Tree used as a table: columns from the field list, metadata = the row's id.</summary>
    public static Tree Table(params Col[] cols)
    {
        // HideRoot depends on the root item created below. Every visible row is its child.
        var t = new Tree { Columns = cols.Length, HideRoot = true, ColumnTitlesVisible = true,
            SelectMode = Tree.SelectModeEnum.Row, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        for (var i = 0; i < cols.Length; i++)
        {
            t.SetColumnTitle(i, Loc.T(cols[i].Title));
            // A width of 0 or less makes the column expand. A positive width sets a fixed minimum
            // and the column does not expand.
            t.SetColumnExpand(i, cols[i].Width <= 0);
            if (cols[i].Width > 0) t.SetColumnCustomMinimumWidth(i, (int)cols[i].Width);
        }
        t.AddThemeFontOverride("font", UiTheme.Mono);
        t.AddThemeFontSizeOverride("font_size", 12);
        // A Tree needs a root before rows can be added.
        t.CreateItem(); // hidden root
        return t;
    }

    /// <summary>Rebuild rows and keep the selection on the same id across the refill.</summary>
    public static void Fill(Tree t, System.Collections.Generic.IEnumerable<JsonNode> rows, Col[] cols, string idKey = "id")
    {
        // The selected id has to be read before Clear drops the items.
        var keep = t.GetSelected()?.GetMetadata(0).AsString();
        // Clear also removes the root, so it is created again.
        t.Clear();
        var root = t.CreateItem();
        foreach (var r in rows)
        {
            var item = t.CreateItem(root);
            for (var i = 0; i < cols.Length; i++)
            {
                item.SetText(i, cols[i].Value(r));
                if (cols[i].Color?.Invoke(r) is { } c) item.SetCustomColor(i, c);
            }
            // A row without an id gets "" as metadata.
            var id = S(r, idKey);
            item.SetMetadata(0, id);
            // Empty ids are never reselected, so rows without an id cannot inherit the previous
            // selection.
            if (id == keep && id.Length > 0) item.Select(0);
        }
    }

    /// <summary>Read a string field by alternative keys (server shapes differ per view).</summary>
    public static string S(JsonNode n, params string[] keys) => ApiClient.Str(n, keys) ?? string.Empty;

    /// <summary>Numeric sibling of S.</summary>
    public static double N(JsonNode n, string key) => ApiClient.Num(n, key, 0);

    /// <summary>Relative age for dense tables, with an absolute time for timestamps in the future.</summary>
    public static string Ago(JsonNode n, params string[] keys)
    {
        // A missing or unparsable time shows an em dash.
        if (!DateTimeOffset.TryParse(S(n, keys), out var when)) return "—";
        var age = (DateTimeOffset.UtcNow - when).TotalSeconds;
        // Seconds are used under 90 s, minutes under 90 min, hours under 48 h, and days beyond
        // that. For example, 600 s shows "10m" and 7200 s shows "2h". Future times show as
        // absolute local time.
        return age < 0 ? when.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            : age < 90 ? $"{age:0}s" : age < 5400 ? $"{age / 60:0}m" : age < 172800 ? $"{age / 3600:0}h" : $"{age / 86400:0}d";
    }

    /// <summary>Absolute local time for investigations; avoids stale labels in long-lived consoles.</summary>
    public static string When(JsonNode n, params string[] keys) =>
        DateTimeOffset.TryParse(S(n, keys), out var when)
            ? when.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : "—";

    /// <summary>Locale-independent number formatting for metrics.</summary>
    public static string Num(double v) => v.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>An empty soft note.</summary>
    public static Label Note() => Note("");

    /// <summary>Soft note text for empty/loading/failed panels inside existing containers.</summary>
    public static Label Note(string text, Color? c = null)
    {
        var l = UiTheme.Data(text, color: c ?? UiTheme.TextDim);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // The minimum width stops an autowrapping label from collapsing to zero width and growing
        // very tall.
        l.CustomMinimumSize = new Vector2(200, 0);
        l.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return l;
    }

    /// <summary>Column definition: localizable title, string extractor, optional width (0 = expand) and color.</summary>
    public sealed record Col(string Title, Func<JsonNode, string> Value, float Width = 0,
        Func<JsonNode, Color?> Color = null);
}
