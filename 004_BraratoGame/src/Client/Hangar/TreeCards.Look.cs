using Brarato.Game.Client.UI;
using Godot;

namespace Brarato.Game.Client.Hangar;

public partial class TreeCards : ScrollContainer
{
    /// <summary>The glyph and tint that stand for an item category (the Core ItemCategory names); unknown ones get a plain diamond.</summary>
    public static (string icon, Color color) CategoryLook(string category) => category switch
    {
        "Module" => ("⬢", UiTheme.Cyan),
        "Material" => ("▣", UiTheme.Steel),
        "Resource" => ("◆", UiTheme.Green),
        "Ammo" => ("≡", UiTheme.Amber),
        "Consumable" => ("✚", UiTheme.Green),
        "Salvage" => ("⚙", UiTheme.TextDim),
        "Drone" => ("✈", UiTheme.Violet),
        _ => ("◇", UiTheme.TextDim),
    };
}
