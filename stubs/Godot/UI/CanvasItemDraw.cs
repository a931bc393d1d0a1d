// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>The rest of the drawing calls: accepted, nothing is drawn.</summary>
public partial class CanvasItem
{
    public Material Material { get; set; }
    public bool UseParentMaterial { get; set; }
    /// <summary>
    /// A plain flag here, while in Godot 4 this property is the ClipChildrenMode enum; no clipping
    /// happens either way, since nothing is drawn.
    /// </summary>
    public bool ClipChildren { get; set; }
    public int ZIndex { get; set; }

    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1,
        int fontSize = 16, Color? modulate = null,
        TextServer.JustificationFlag justification = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }

    public void DrawStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1,
        int fontSize = 16, int size = 1, Color? modulate = null) { }

    public void DrawMultilineString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1,
        int fontSize = 16, int maxLines = -1, Color? modulate = null) { }

    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawPolygon(Vector2[] points, Color[] colors, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
    public void DrawTexture(Texture2D texture, Vector2 position, Color? modulate = null) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true) { }
    public void DrawSetTransformMatrix(Transform2D xform) { }
}
