/*
 * Builds one row for an input that is lacking: a red count and item name that takes the spare
 * width, an amber list of where the item comes from, and a tooltip that repeats both in full.
 */
using System.Linq;
using Brarato.Core.Content;
using Brarato.Game.Client.UI;
using Godot;

namespace Brarato.Game.Client.Hangar;

public partial class CraftingTab : HangarTab
{
    /// <summary>An input no recipe can make from the stash: how many, what it is, and where it comes from.</summary>
    private static Control MissingRow(MissingItem m)
    {
        var row = UiTheme.HBox(6);
        row.Name = "Missing_" + m.ItemId;
        row.CustomMinimumSize = new Vector2(0, 24);
        var name = UiTheme.Data($"✕ {m.Count}× {EconItems.Name(m.ItemId)}", 11, UiTheme.Red);
        name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(name);
        // With an empty acquisition list the amber label reads NO SOURCE; otherwise each source is
        // upper-cased and joined with middle dots, so two sources become "A · B".
        var from = m.Acquisition.Count == 0 ? "NO SOURCE" : string.Join(" · ", m.Acquisition.Select(a => a.ToUpperInvariant()));
        row.AddChild(UiTheme.Data(from, 10, UiTheme.Amber));
        // The tooltip keeps the sources in their own casing and joins them with commas.
        row.TooltipText = $"{EconItems.Name(m.ItemId)}: {m.Count} missing\n" +
                          (m.Acquisition.Count == 0 ? "No known source" : "Get it from: " + string.Join(", ", m.Acquisition));
        return row;
    }
}
