// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using Godot.Collections;

namespace Godot;

/// <summary>Named colours, constants, fonts, sizes, styleboxes and icons per control type; type variations fall back to their base.</summary>
public partial class Theme : Resource
{
    public new partial class SignalName : Resource.SignalName { }
    public new partial class MethodName : Resource.MethodName { }
    public new partial class PropertyName : Resource.PropertyName { }

    private readonly System.Collections.Generic.Dictionary<(string, string), Color> _colors = new();
    private readonly System.Collections.Generic.Dictionary<(string, string), int> _constants = new();
    private readonly System.Collections.Generic.Dictionary<(string, string), Font> _fonts = new();
    private readonly System.Collections.Generic.Dictionary<(string, string), int> _fontSizes = new();
    private readonly System.Collections.Generic.Dictionary<(string, string), StyleBox> _styleboxes = new();
    private readonly System.Collections.Generic.Dictionary<(string, string), Texture2D> _icons = new();
    private readonly System.Collections.Generic.Dictionary<string, string> _variations = new();

    public Theme() { }

    public Font DefaultFont { get; set; }
    public int DefaultFontSize { get; set; } = -1;
    public float DefaultBaseScale { get; set; }

    public void SetColor(StringName name, StringName themeType, Color color) => _colors[(name.ToString(), themeType.ToString())] = color;
    public void SetConstant(StringName name, StringName themeType, int constant) => _constants[(name.ToString(), themeType.ToString())] = constant;
    public void SetFont(StringName name, StringName themeType, Font font) => _fonts[(name.ToString(), themeType.ToString())] = font;
    public void SetFontSize(StringName name, StringName themeType, int fontSize) => _fontSizes[(name.ToString(), themeType.ToString())] = fontSize;
    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => _styleboxes[(name.ToString(), themeType.ToString())] = texture;
    public void SetIcon(StringName name, StringName themeType, Texture2D texture) => _icons[(name.ToString(), themeType.ToString())] = texture;
    public void SetTypeVariation(StringName themeType, StringName baseType) => _variations[themeType.ToString()] = baseType.ToString();

    public StringName GetTypeVariationBase(StringName themeType) => _variations.TryGetValue(themeType.ToString(), out var b) ? b : new StringName();

    public Color GetColor(StringName name, StringName themeType) => GetColorOrNull(name.ToString(), themeType.ToString()) ?? new Color(0, 0, 0, 1);
    public int GetConstant(StringName name, StringName themeType) => GetConstantOrNull(name.ToString(), themeType.ToString()) ?? 0;
    /// <summary>
    /// Falls back only to DefaultFont, which stays null until set; Godot's Theme.GetFont goes on to
    /// ThemeDB.FallbackFont when the theme has no default font of its own.
    /// </summary>
    public Font GetFont(StringName name, StringName themeType) => GetFontOrNull(name.ToString(), themeType.ToString()) ?? DefaultFont;
    /// <summary>
    /// DefaultFontSize starts at -1 and is returned as it is, so an unset name gives -1 here;
    /// Godot's Theme.GetFontSize falls back to ThemeDB.FallbackFontSize when the theme's default
    /// size is not above zero.
    /// </summary>
    public int GetFontSize(StringName name, StringName themeType) => GetFontSizeOrNull(name.ToString(), themeType.ToString()) ?? DefaultFontSize;
    /// <summary>
    /// A missing stylebox or icon gives null in this stub; Godot's Theme returns ThemeDB's fallback
    /// stylebox or icon instead.
    /// </summary>
    public StyleBox GetStylebox(StringName name, StringName themeType) => GetStyleboxOrNull(name.ToString(), themeType.ToString());
    public Texture2D GetIcon(StringName name, StringName themeType) => GetIconOrNull(name.ToString(), themeType.ToString());

    public bool HasColor(StringName name, StringName themeType) => GetColorOrNull(name.ToString(), themeType.ToString()) != null;
    public bool HasStylebox(StringName name, StringName themeType) => GetStyleboxOrNull(name.ToString(), themeType.ToString()) != null;

    /// <summary>The value for a type, or for the types it is a variation of.</summary>
    private bool Find<T>(System.Collections.Generic.Dictionary<(string, string), T> table, string name, string type, out T value)
    {
        // Every getter and Has method here follows the chain set by SetTypeVariation, for up to 16
        // steps. Godot's Theme looks only at the exact type and leaves variation fallback to
        // Control's theme lookup. With Dark set as a variation of Button, GetColor("font_color",
        // "Dark") finds Button's color here, while Godot returns the default.
        for (int depth = 0; depth < 16 && !string.IsNullOrEmpty(type); depth++)
        {
            if (table.TryGetValue((name, type), out value!)) return true;
            if (!_variations.TryGetValue(type, out type!)) break;
        }
        value = default!;
        return false;
    }

    internal Color? GetColorOrNull(string name, string type) => Find(_colors, name, type, out var v) ? v : null;
    internal int? GetConstantOrNull(string name, string type) => Find(_constants, name, type, out var v) ? v : null;
    internal int? GetFontSizeOrNull(string name, string type) => Find(_fontSizes, name, type, out var v) ? v : null;
    internal Font GetFontOrNull(string name, string type) => Find(_fonts, name, type, out var v) ? v : null;
    internal StyleBox GetStyleboxOrNull(string name, string type) => Find(_styleboxes, name, type, out var v) ? v : null;
    internal Texture2D GetIconOrNull(string name, string type) => Find(_icons, name, type, out var v) ? v : null;
}

/// <summary>The project-wide theme and the font used where no theme names one.</summary>
public static class ThemeDB
{
    private static readonly Theme s_projectTheme = new();

    public static Font FallbackFont { get; set; } = new SystemFont();
    public static int FallbackFontSize { get; set; } = 16;
    public static float FallbackBaseScale { get; set; } = 1f;

    public static Theme GetProjectTheme() => s_projectTheme;
    /// <summary>
    /// Both calls return one shared theme that starts empty. In Godot the default theme is the
    /// engine's built-in one, a separate object from the project theme, which is null unless a
    /// project theme is set.
    /// </summary>
    public static Theme GetDefaultTheme() => s_projectTheme;
}

/// <summary>A panel look: content margins around what it frames. Draws nothing.</summary>
public partial class StyleBox : Resource
{
    public new partial class SignalName : Resource.SignalName { }
    public new partial class MethodName : Resource.MethodName { }
    public new partial class PropertyName : Resource.PropertyName { }

    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;

    public void SetContentMarginAll(float offset) =>
        ContentMarginLeft = ContentMarginTop = ContentMarginRight = ContentMarginBottom = offset;

    /// <summary>The margin on one side: the content margin where set, else the style's own.</summary>
    public float GetMargin(Side margin)
    {
        float set = margin switch
        {
            Side.Left => ContentMarginLeft,
            Side.Top => ContentMarginTop,
            Side.Right => ContentMarginRight,
            _ => ContentMarginBottom,
        };
        return set >= 0 ? set : DefaultMargin(margin);
    }

    internal virtual float DefaultMargin(Side margin) => 0;

    public Vector2 GetMinimumSize() =>
        new(GetMargin(Side.Left) + GetMargin(Side.Right), GetMargin(Side.Top) + GetMargin(Side.Bottom));
}

public partial class StyleBoxEmpty : StyleBox
{
    public new partial class SignalName : StyleBox.SignalName { }
    public new partial class MethodName : StyleBox.MethodName { }
    public new partial class PropertyName : StyleBox.PropertyName { }
}

/// <summary>A filled, bordered, rounded box; its borders count as margin.</summary>
public partial class StyleBoxFlat : StyleBox
{
    public new partial class SignalName : StyleBox.SignalName { }
    public new partial class MethodName : StyleBox.MethodName { }
    public new partial class PropertyName : StyleBox.PropertyName { }

    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f, 1);
    public bool DrawCenter { get; set; } = true;
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f, 1);
    public bool BorderBlend { get; set; }
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public int CornerDetail { get; set; } = 8;
    public float ExpandMarginLeft { get; set; }
    public float ExpandMarginTop { get; set; }
    public float ExpandMarginRight { get; set; }
    public float ExpandMarginBottom { get; set; }
    public Color ShadowColor { get; set; } = new(0, 0, 0, 0.6f);
    public int ShadowSize { get; set; }
    public Vector2 ShadowOffset { get; set; }
    public bool AntiAliasing { get; set; } = true;
    public float AntiAliasingSize { get; set; } = 1;
    public Vector2 Skew { get; set; }

    public void SetBorderWidthAll(int width) => BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width;
    public void SetCornerRadiusAll(int radius) => CornerRadiusTopLeft = CornerRadiusTopRight = CornerRadiusBottomRight = CornerRadiusBottomLeft = radius;
    public void SetExpandMarginAll(float size) => ExpandMarginLeft = ExpandMarginTop = ExpandMarginRight = ExpandMarginBottom = size;

    internal override float DefaultMargin(Side margin) => margin switch
    {
        Side.Left => BorderWidthLeft,
        Side.Top => BorderWidthTop,
        Side.Right => BorderWidthRight,
        _ => BorderWidthBottom,
    };
}

/// <summary>A nine-patch texture box.</summary>
public partial class StyleBoxTexture : StyleBox
{
    public new partial class SignalName : StyleBox.SignalName { }
    public new partial class MethodName : StyleBox.MethodName { }
    public new partial class PropertyName : StyleBox.PropertyName { }

    public enum AxisStretchMode { Stretch = 0, Tile = 1, TileFit = 2 }

    public Texture2D Texture { get; set; }
    public float TextureMarginLeft { get; set; }
    public float TextureMarginTop { get; set; }
    public float TextureMarginRight { get; set; }
    public float TextureMarginBottom { get; set; }
    public float ExpandMarginLeft { get; set; }
    public float ExpandMarginTop { get; set; }
    public float ExpandMarginRight { get; set; }
    public float ExpandMarginBottom { get; set; }
    public AxisStretchMode AxisStretchHorizontal { get; set; }
    public AxisStretchMode AxisStretchVertical { get; set; }
    public Color ModulateColor { get; set; } = new(1, 1, 1, 1);
    public bool DrawCenter { get; set; } = true;

    public void SetTextureMarginAll(float size) => TextureMarginLeft = TextureMarginTop = TextureMarginRight = TextureMarginBottom = size;
    public void SetExpandMarginAll(float size) => ExpandMarginLeft = ExpandMarginTop = ExpandMarginRight = ExpandMarginBottom = size;

    internal override float DefaultMargin(Side margin) => margin switch
    {
        Side.Left => TextureMarginLeft,
        Side.Top => TextureMarginTop,
        Side.Right => TextureMarginRight,
        _ => TextureMarginBottom,
    };
}

/// <summary>A line across the box.</summary>
public partial class StyleBoxLine : StyleBox
{
    public new partial class SignalName : StyleBox.SignalName { }
    public new partial class MethodName : StyleBox.MethodName { }
    public new partial class PropertyName : StyleBox.PropertyName { }

    public Color Color { get; set; } = new(0, 0, 0, 1);
    public int Thickness { get; set; } = 1;
    public bool Vertical { get; set; }
    public float GrowBegin { get; set; } = 1;
    public float GrowEnd { get; set; } = 1;
}

/// <summary>Text shaping enums and the few calls the code makes.</summary>
public partial class TextServer : RefCounted
{
    public new partial class SignalName : RefCounted.SignalName { }
    public new partial class MethodName : RefCounted.MethodName { }
    public new partial class PropertyName : RefCounted.PropertyName { }

    public enum AutowrapMode { Off = 0, Arbitrary = 1, Word = 2, WordSmart = 3 }
    public enum OverrunBehavior { NoTrimming = 0, TrimChar = 1, TrimWord = 2, TrimEllipsis = 3, TrimWordEllipsis = 4 }
    [Flags] public enum JustificationFlag : long { None = 0, Kashida = 1, WordBound = 2, TrimEdgeSpaces = 4, AfterLastTab = 8 }
    public enum Direction { Auto = 0, Ltr = 1, Rtl = 2, Inherited = 3 }
    public enum Orientation { Horizontal = 0, Vertical = 1 }
    public enum FontAntialiasing { None = 0, Gray = 1, Lcd = 2 }

    /// <summary>An OpenType tag: four ASCII letters packed big-end first.</summary>
    public long NameToTag(string name)
    {
        long tag = 0;
        var padded = (name ?? string.Empty).PadRight(4).Substring(0, 4);
        foreach (char c in padded) tag = (tag << 8) | (byte)c;
        return tag;
    }
}

public static class TextServerManager
{
    private static readonly TextServer s_primary = new();
    public static TextServer GetPrimaryInterface() => s_primary;
}

/// <summary>A font. Text measures at a fixed advance per character, as there is no glyph data.</summary>
public partial class Font : Resource
{
    public new partial class SignalName : Resource.SignalName { }
    public new partial class MethodName : Resource.MethodName { }
    public new partial class PropertyName : Resource.PropertyName { }

    public Array<Font> Fallbacks { get; set; } = new();

    /// <summary>
    /// Height and ascent are fixed fractions of the size in this stub (16 gives 19.2 and 15.2);
    /// Godot reads them from the font's own metrics.
    /// </summary>
    public float GetHeight(int fontSize = 16) => fontSize * 1.2f;
    public float GetAscent(int fontSize = 16) => fontSize * 0.95f;

    /// <summary>Width and height of one line of <paramref name="text"/>: 0.6 em per character.</summary>
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
    {
        // Every character counts as 0.6 em, so "Hello" at size 16 is 5 × 16 × 0.6 = 48 wide and
        // 19.2 tall. The justification flags, direction and orientation are ignored, while Godot
        // shapes the text with them.
        float w = (text?.Length ?? 0) * fontSize * 0.6f;
        if (width > 0 && alignment == HorizontalAlignment.Fill) w = width;
        return new Vector2(w, GetHeight(fontSize));
    }

    public Vector2 GetMultilineStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16)
    {
        var lines = (text ?? string.Empty).Split('\n');
        float w = lines.Max(l => GetStringSize(l, alignment, width, fontSize).X);
        return new Vector2(w, lines.Length * GetHeight(fontSize));
    }
}

public partial class SystemFont : Font
{
    public new partial class SignalName : Font.SignalName { }
    public new partial class MethodName : Font.MethodName { }
    public new partial class PropertyName : Font.PropertyName { }

    public string[] FontNames { get; set; } = System.Array.Empty<string>();
    public TextServer.FontAntialiasing Antialiasing { get; set; } = TextServer.FontAntialiasing.Gray;
    public int FontWeight { get; set; } = 400;
    public bool FontItalic { get; set; }
}

public partial class FontFile : Font
{
    public new partial class SignalName : Font.SignalName { }
    public new partial class MethodName : Font.MethodName { }
    public new partial class PropertyName : Font.PropertyName { }

    public byte[] Data { get; set; } = System.Array.Empty<byte>();
}

public partial class FontVariation : Font
{
    public new partial class SignalName : Font.SignalName { }
    public new partial class MethodName : Font.MethodName { }
    public new partial class PropertyName : Font.PropertyName { }

    public Font BaseFont { get; set; }
    public Dictionary OpentypeFeatures { get; set; } = new();
    public Dictionary VariationOpentype { get; set; } = new();
    public int SpacingGlyph { get; set; }
    public int SpacingSpace { get; set; }
    public float VariationEmbolden { get; set; }
}

/// <summary>A label's font settings.</summary>
public partial class LabelSettings : Resource
{
    public new partial class SignalName : Resource.SignalName { }
    public new partial class MethodName : Resource.MethodName { }
    public new partial class PropertyName : Resource.PropertyName { }

    public Font Font { get; set; }
    public int FontSize { get; set; } = 16;
    public Color FontColor { get; set; } = new(1, 1, 1, 1);
    public int OutlineSize { get; set; }
    public Color OutlineColor { get; set; } = new(1, 1, 1, 1);
}
