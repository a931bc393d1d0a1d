using Godot;

namespace Brarato.Client;

/// <summary>
/// A bench button that also accepts drops. Its owner decides which dragged items it
/// takes and what happens to an item dropped on it.
/// </summary>
public partial class TubButton : Button
{
    public TubButton(string text, System.Action pressed)
    {
        Text = text;
        // Clicking does not take keyboard focus.
        FocusMode = FocusModeEnum.None;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddThemeFontSizeOverride("font_size", Look.Px(13));
        BenchStyle.Paint(this);
        Pressed += pressed;
    }

    public System.Func<string, bool>? Accepts { get; set; }

    public System.Action<string, Vector2>? Dropped { get; set; }

    /// <summary>
    /// Takes only string drag data, and only when the owner's Accepts approves it. With no Accepts
    /// set, nothing is taken.
    /// </summary>
    public override bool _CanDropData(Vector2 atPosition, Variant data) =>
        data.VariantType == Variant.Type.String && (Accepts?.Invoke(data.AsString()) ?? false);

    public override void _DropData(Vector2 atPosition, Variant data) =>
        Dropped?.Invoke(data.AsString(), GetGlobalMousePosition());
}
