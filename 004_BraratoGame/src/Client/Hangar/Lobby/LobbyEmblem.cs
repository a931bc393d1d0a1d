using System;
using System.Linq;
using Godot;
using Brarato.Game.Common;
using Brarato.Game.Client.UI;

namespace Brarato.Game.Client.Hangar.Lobby;

/// <summary>
/// A player's emblem, drawn parametrically — no asset lifecycle. The color
/// comes from a string hash of the playerId and the icon in its center from
/// a hash of the playerId (or the callsign), so an emblem is stable across
/// sessions and clients. Not interactive: mouse input is ignored.
/// </summary>
public partial class LobbyEmblem : Control
{
    /// <summary>
    /// Color is Palette[Hash(id) % 6]; adding, removing or reordering entries changes every
    /// player's color.
    /// </summary>
    private static readonly Color[] Palette = [
        new("5fd0ff"), new("8f8cff"), new("3fe0c5"),
        new("7fa8ff"), new("c77dff"), new("b8e6ff"),
    ];

    public string PlayerId = "";
    public string Callsign = "";
    public bool Dim;

    public LobbyEmblem(float size = 56f)
    {
        CustomMinimumSize = new Vector2(size, size);
        // Ignore lets clicks pass through to the controls underneath.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// The uint arithmetic wraps by default, so long ids never overflow-throw. Changing this hash
    /// changes every color and glyph.
    /// </summary>
    public static uint Hash(string s)
    {
        uint h = 2166136261u;       // FNV-1a: stable across runtimes (unlike string.GetHashCode)
        foreach (char c in s) h = (h ^ c) * 16777619u;
        return h;
    }

    /// <summary>
    /// An empty id gets the dim theme color instead of a palette entry.
    /// </summary>
    public static Color ColorFor(string playerId) =>
        playerId.Length == 0 ? UiTheme.TextDim : Palette[Hash(playerId) % (uint)Palette.Length];

    /// <summary>First letter + first capital/digit after it, else first two.</summary>
    public static string Initials(string name)
    {
        // Examples: "nova_Blade" gives "NB", "raven" gives "RA", "x" gives "X", and "__" gives
        // "?".
        string clean = new(name.Where(char.IsLetterOrDigit).ToArray());
        if (clean.Length == 0) return "?";
        // If no capital or digit is found, this returns '\0'. That value can never match, because
        // clean holds only letters and digits.
        char second = clean.Skip(1).FirstOrDefault(c => char.IsUpper(c) || char.IsDigit(c));
        string r = second == default ? clean[..Math.Min(2, clean.Length)] : $"{clean[0]}{second}";
        return r.ToUpperInvariant();
    }

    public void Set(string playerId, string callsign, bool dim = false)
    {
        PlayerId = playerId;
        Callsign = callsign;
        Dim = dim;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // The 1.5 inset keeps the 1.5px outline inside the control. At size 56, r = 26.5.
        float r = Mathf.Min(Size.X, Size.Y) / 2 - 1.5f;
        Vector2 c = Size / 2;
        Color col = ColorFor(PlayerId);
        // All derived colors multiply col.A, so dimming fades the fill, rings and glyph together.
        if (Dim) col.A = 0.45f;

        // Outer shape: a hexagon rotated 30°.
        Vector2[] pts = new Vector2[7];
        for (int i = 0; i < 6; i++)
        {
            float a = 30 * Mathf.Pi / 180f + i * Mathf.Pi / 3;
            pts[i] = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
        }
        // The repeated first point closes the polylines. The fills use only the first six points.
        pts[6] = pts[0];

        DrawColoredPolygon(pts[..6], new Color(0.04f, 0.08f, 0.14f, 0.95f));   // dark fill
        DrawColoredPolygon(pts[..6], new Color(col, col.A * 0.14f));           // tinted inner wash
        DrawPolyline(pts, col, 1.5f, antialiased: true);
        // This scales all seven points, closing point included. At r = 26.5 the inner ring radius
        // is about 21.7.
        for (int i = 0; i < 7; i++) pts[i] = c + (pts[i] - c) * 0.82f;         // inner ring
        DrawPolyline(pts, new Color(col, col.A * 0.35f), 1f, antialiased: true);

        // Center icon: 4 styles (chevrons / diamond / star / barb) in the
        // player's color.
        uint h = Hash(PlayerId.Length > 0 ? PlayerId : Callsign);
        Color glyph = new(col, col.A * 0.32f);
        float glyphR = r * 0.62f;
        // The glyph falls back to the callsign hash when there is no id. Color does not: it stays
        // dim.
        switch ((h >> 8) % 4)
        {
            case 0:
                for (int k = 0; k < 2; k++)
                {
                    // a is a y coordinate; the two chevrons sit 0.15 and 0.53 glyphR below the
                    // center.
                    float a = c.Y + glyphR * (0.15f + k * 0.38f);   // gap between the two chevrons
                    DrawPolyline([new(c.X - glyphR, a), new(c.X, a - glyphR * 0.55f), new(c.X + glyphR, a)], glyph, 3f, true);
                }
                break;
            case 1:
                DrawPolyline([c + new Vector2(0, -glyphR), c + new Vector2(glyphR * 0.7f, 0),
                    c + new Vector2(0, glyphR), c + new Vector2(-glyphR * 0.7f, 0), c + new Vector2(0, -glyphR)], glyph, 2.5f, true);
                break;
            case 2:
                DrawColoredPolygon([c + new Vector2(0, -glyphR), c + new Vector2(glyphR * 0.2f, -glyphR * 0.2f),
                    c + new Vector2(glyphR, 0), c + new Vector2(glyphR * 0.2f, glyphR * 0.2f),
                    c + new Vector2(0, glyphR), c + new Vector2(-glyphR * 0.2f, glyphR * 0.2f),
                    c + new Vector2(-glyphR, 0), c + new Vector2(-glyphR * 0.2f, -glyphR * 0.2f)], new Color(glyph, glyph.A * 0.8f));
                break;
            default:
                DrawPolyline([c + new Vector2(-glyphR, -glyphR * 0.2f), c + new Vector2(-glyphR * 0.2f, glyphR * 0.35f),
                    c + new Vector2(0, glyphR * 0.1f), c + new Vector2(glyphR * 0.2f, glyphR * 0.35f),
                    c + new Vector2(glyphR, -glyphR * 0.2f)], glyph, 3f, true);
                break;
        }

        // Initials on top, font size scaled to the emblem.
        string initials = Initials(Callsign);
        // At size 56 this is round(16.43) = 16.
        int fs = Mathf.RoundToInt(r * 0.62f);
        Font f = UiTheme.Title;
        var tw = f.GetStringSize(initials, HorizontalAlignment.Left, -1, fs);
        // The text is centered horizontally by its measured width. Shifting the baseline down by
        // 0.36 fs roughly centers it vertically.
        DrawString(f, new Vector2(c.X - tw.X / 2, c.Y + fs * 0.36f), initials,
            HorizontalAlignment.Left, -1, UiTheme.Fs(fs), Dim ? UiTheme.TextDim : UiTheme.Text);
    }
}
