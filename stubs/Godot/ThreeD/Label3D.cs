// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>Text shown in 3D: its text and look. Nothing is drawn.</summary>
public partial class Label3D : GeometryInstance3D
{
    public Label3D() { }

    public string Text { get; set; } = string.Empty;
    public Font Font { get; set; }
    public int FontSize { get; set; } = 32;
    public float PixelSize { get; set; } = 0.005f;
    public Color Modulate { get; set; } = new(1, 1, 1);
    public int OutlineSize { get; set; } = 12;
    public Color OutlineModulate { get; set; } = new(0, 0, 0);
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
    public bool Shaded { get; set; }
    public bool DoubleSided { get; set; } = true;
    public bool NoDepthTest { get; set; }
    public bool FixedSize { get; set; }
    public int RenderPriority { get; set; }
    public BaseMaterial3D.TextureFilterEnum TextureFilter { get; set; } = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps;
    public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Center;
    public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Center;
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public float Width { get; set; } = 500f;
}
