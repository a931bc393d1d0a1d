using Godot;
using Brarato.Core.Items;
using Brarato.Net;

namespace Brarato.Client;

/// <summary>A button that can be dragged: it carries an item snapshot as its drag data and shows the
/// item's icon as the ghost while dragged.</summary>
public partial class CarriedButton : Button
{
    public string DragData { get; set; } = "";               // the item snapshot the drag carries

    public string Item { get; set; } = "";                    // the catalogue id, for drawing the ghost

    public GameClient? IconClient { get; set; }               // local item table, for drawing the ghost

    /// <summary>The ghost Godot carries while this is dragged: the item's icon at 48 px. Nothing is
    /// dragged without a snapshot or an item table.</summary>
    public override Variant _GetDragData(Vector2 atPosition)
    {
        // A nil Variant tells Godot no drag starts, so the button then acts as a plain button.
        if (DragData.Length == 0 || IconClient == null) return default;
        var ghost = new ItemIcon { Size = new Vector2(48, 48) };
        ghost.Show(IconClient, Item);
        SetDragPreview(ghost);
        // The ghost only shows the icon; drop targets receive this string, so its format must
        // match what they parse.
        return DragData;
    }
}
