using Godot;

namespace Brarato.Game.Client.UI;

/// <summary>
/// Starfall Dominion's branding art — wordmark and logo exports loaded from the repo, with a plain-text
/// fallback when the exports are not imported.
/// </summary>
public static class Brand
{
    public const string Name = "StarfallDominion";
    public const string Display = "Starfall Dominion";
    private const string Dir = "res://assets/branding";

    // The tinted accents follow the wordmark's metal scheme (steel field, gold strokes).
    public static readonly Color Steel = new("d9d8dd");
    public static readonly Color SteelDark = new("6b6b75");
    public static readonly Color Gold = new("dda144");
    public static readonly Color Ember = new("d76e29");

    /// <summary>
    /// The Exists check yields null instead of a load error, which feeds the ?? fallbacks. Reuse
    /// returns the already cached texture.
    /// </summary>
    private static Texture2D Tex(string file) =>
        ResourceLoader.Exists($"{Dir}/{file}") ? ResourceLoader.Load<Texture2D>($"{Dir}/{file}", null, ResourceLoader.CacheMode.Reuse) : null;

    /// <summary>Effective render scale of the running window, never below 1.</summary>
    private static float Density(Node n)
    {
        Window w = n?.GetTree()?.Root;
        // For example, a factor of 1.5 at zoom 1 gives 1.5. Anything under 1 clamps to 1, so a
        // shrunken window never drops below the base tier choice.
        return w == null ? 1f : Mathf.Max(w.ContentScaleFactor * UiScale.RenderSizeZoom(w), 1f);
    }

    private static TextureRect Rect(Texture2D t, Vector2 size) => new()
    {
        Texture = t, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        CustomMinimumSize = size, MouseFilter = Control.MouseFilterEnum.Ignore,
        TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps
    };

    /// <summary>Header wordmark at <paramref name="height"/>, picking the 28/56/84 px export tier by display
    /// density. Pass a node in the tree for density; without one a density of 1 is assumed.</summary>
    public static Control Header(float height, Node context = null)
    {
        float need = height * Density(context);
        // For example, height 24 at density 2 needs 48 px and picks the 56 px export. Each
        // threshold sits slightly above its tier's size.
        Texture2D t = Tex(need <= 30 ? "starfall_header_28.png" : need <= 60 ? "starfall_header_56.png" : "starfall_header_84.png")
                      ?? Tex("starfall_header.png");                           // pre-tier export survives
        if (t is null) return TextWordmark(height);                            // exports not imported yet
        // Width follows the texture's aspect ratio. Max(1, …) keeps a zero-height texture from
        // dividing by zero.
        TextureRect r = Rect(t, new Vector2(height * t.GetWidth() / Mathf.Max(1, t.GetHeight()), height));
        r.Name = "Wordmark";
        return r;
    }

    /// <summary>The full logo for the title screen, tiered by display density like the wordmark.</summary>
    public static Control Logo(float height, Node context = null)
    {
        float need = height * Density(context);
        Texture2D t = Tex(need <= 360 ? "starfall_logo_512.png" : need <= 720 ? "starfall_logo_1024.png" : "starfall_logo_2048.png")
                      ?? Tex("starfall_logo_512.png");
        if (t is null) return TextWordmark(height * 0.3f);                     // exports not imported yet
        TextureRect r = Rect(t, new Vector2(height * t.GetWidth() / Mathf.Max(1, t.GetHeight()), height));
        r.Name = "Logo";
        return r;
    }

    /// <summary>Plain-text fallback if the imported wordmark is missing.</summary>
    public static Control TextWordmark(float height)
    {
        var h = new HBoxContainer { Name = "Wordmark", MouseFilter = Control.MouseFilterEnum.Ignore };
        // Spacing scales with the text height but never drops below 2 px.
        h.AddThemeConstantOverride("separation", (int)Mathf.Max(2, height * 0.25f));
        int px = Mathf.RoundToInt(height);
        Label st = UiTheme.Label("STARFALL", px, Steel);
        st.AddThemeFontOverride("font", UiTheme.Title);
        Label dm = UiTheme.Label("DOMINION", px, Gold);
        dm.AddThemeFontOverride("font", UiTheme.Title);
        h.AddChild(st); h.AddChild(dm);
        return h;
    }
}
