using Godot;

namespace Brarato.Client;

/// <summary>The notebook's leather binding, centred on the screen, holding the two pages.</summary>
public partial class BookCover : PanelContainer
{
    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", BenchStyle.Box(Look.Leather, Look.LeatherDark, 10, 18, 18));
        SetAnchorsPreset(LayoutPreset.Center);
    }
}
