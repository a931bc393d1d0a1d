using System.Text.Json.Nodes;
using Brarato.Core.Ships;
using Brarato.Game.Client.Api;
using Brarato.Game.Common;
using Brarato.Game.Client.UI;
using Godot;

namespace Brarato.Game.Client.Hangar.Lobby;

/// <summary>
/// Reads a ship's tier/class from a server document (the server is the calculator) or, when the
/// document has no annotation, from the ship itself through the shared game rules. One place, so
/// the bay, the loadout screen and the inventory all agree.
/// </summary>
public static class TierUi
{
    /// <summary>(tier, tierLabel, class, classShort, rating, reason) from a ship document or template.</summary>
    public static (int Tier, string TierLabel, string Class, string ClassShort, float Rating, string Reason)?
        Of(JsonNode node)
    {
        // the server's tier/class object, when the document has been through SaveShip or the catalog
        if (ApiClient.Obj(node, "tier") is { } server && ApiClient.Str(server, "class") is { } cls)
            return ((int)ApiClient.Num(server, "tier", 1),
                ApiClient.Str(server, "tierLabel") ?? TierRules.Roman((int)ApiClient.Num(server, "tier", 1)),
                cls,
                ApiClient.Str(server, "classShort") ?? cls,
                (float)ApiClient.Num(server, "rating", 0),
                ApiClient.Str(server, "classReason") ?? string.Empty);

        // the ship itself, through the shared rules
        if (ApiClient.Obj(node, "blueprint") is not { } bp) return null;
        // A malformed blueprint or a rating failure yields no tier at all rather than an exception
        // in a list.
        try
        {
            var b = BlueprintSerializer.Deserialize(bp.ToJsonString());
            var t = ShipTierInfo.Of(b, GameData.Content);
            return (t.Tier, t.Rating.TierLabel, t.Class.Label, t.Class.Short, t.Rating.Rating, t.Class.Reason);
        }
        catch (System.Exception)
        {
            // A null result makes Badge return "" and Chip return a hidden control.
            return null;
        }
    }

    /// <summary>A one-line badge for lists: "[TIER I·PIONEER]".</summary>
    public static string Badge(JsonNode node) =>
        Of(node) is { } t ? $"  [{t.TierLabel}·{t.ClassShort}]" : "";

    /// <summary>A chip with the tier numeral, coloured by rarity — same palette as slots and items.</summary>
    public static Control Chip(JsonNode node)
    {
        // Returning a hidden placeholder lets callers add the result to a container without a null
        // check.
        if (Of(node) is not { } t) return new Control { Visible = false };
        var chip = UiTheme.Chip("tier " + t.TierLabel, t.Class, BuilderTab.TierColor(t.Tier));
        chip.Name = "TierChip";
        // Pass keeps the tooltip working while clicks still reach the row or card underneath.
        chip.MouseFilter = Control.MouseFilterEnum.Pass;
        // The rating is rounded to whole PP, e.g. "Tier II (412 PP) · <class>: <reason>".
        chip.TooltipText = $"Tier {t.TierLabel} ({t.Rating:0} PP) · {t.Class}: {t.Reason}";
        return chip;
    }
}
