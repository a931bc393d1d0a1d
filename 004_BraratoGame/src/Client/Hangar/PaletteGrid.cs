/*
 * Lays out an item list as a grid whose tile width stretches to fill the available width, and
 * paints per-item overlays on top of the list. Fit recomputes the column count and tile width when
 * the control resizes or the vertical scrollbar shows or hides, and raises ColumnsChanged only
 * when either value changes. _Draw walks Meta, shifts each item rectangle by the scroll offset,
 * skips tiles that are off screen, and paints the name, the border, a stock badge, a lock plate
 * for entries in Locks, and a star for gold-tinted entries.
 */
using System.Collections.Generic;
using Godot;
using Brarato.Game.Client.UI;

namespace Brarato.Game.Client.Hangar;

/// <summary>
/// Resolution-scaled tile grid: the tile width grows to fill the panel, so the column
/// count always matches what is on screen (no panel-sized gap on the right at 4K).
/// Cells carry a display name, rarity tint and a stock count powering catalogue mode.
/// </summary>
public partial class PaletteGrid : ItemList
{
    public int MinTile { get; set; } = 76;

    public event System.Action? ColumnsChanged;

    /// <summary>
    /// Keyed by item index; _Draw reads the name, tint and count.
    /// </summary>
    public readonly Dictionary<int, (string Name, Color Tint, int Count, bool Discovered)> Meta = new();
    /// <summary>Locked entries: item index → research node name (drawn as padlock plate).</summary>
    public readonly Dictionary<int, string> Locks = new();

    public override void _Ready()
    {
        // Overlays are drawn in control space, so each scroll must queue a redraw or they would
        // drift away from the items.
        GetVScrollBar().ValueChanged += _ => QueueRedraw();
        GetVScrollBar().VisibilityChanged += Fit;
        Resized += Fit;
    }

    /// <summary>Solves for the column count whose perfectly divided width is >= MinTile.</summary>
    public void Fit()
    {
        int sep = Mathf.Max(GetThemeConstant("h_separation"), 0);
        // Usable width excludes the panel stylebox margins, the scrollbar when it is visible, and
        // one extra pixel.
        float inner = Size.X - GetThemeStylebox("panel").GetMinimumSize().X
                             - (GetVScrollBar().Visible ? GetVScrollBar().Size.X : 0f) - 1f;
        if (inner <= 0f) return;
        // Example: inner 500, MinTile 76, sep 4 gives cols = 500/80 = 6 and width = 83 - 4 = 79,
        // which is at least MinTile.
        int cols = Mathf.Max(1, (int)(inner / (MinTile + sep)));
        int width = (int)(inner / cols) - sep;
        // Assigning only on change keeps ColumnsChanged from firing on every resize.
        if (width != FixedColumnWidth || cols != MaxColumns)
        {
            MaxColumns = cols;
            FixedColumnWidth = width;
            ColumnsChanged?.Invoke();
        }
    }

    /// <summary>
    /// Returns s unchanged if it fits; otherwise removes trailing characters until s plus an
    /// ellipsis fits or one character is left.
    /// </summary>
    private static string Clip(Font f, string s, float max, int size)
    {
        if (f.GetStringSize(s, HorizontalAlignment.Left, -1f, size).X <= max) return s;
        while (s.Length > 1 && f.GetStringSize(s + "…", HorizontalAlignment.Left, -1f, size).X > max) s = s[..^1];
        return s.TrimEnd() + "…";
    }

    public override void _Draw()
    {
        // Item rects are in content coordinates; the negated scroll value maps them onto the
        // control.
        Vector2 scroll = new(0f, -(float)GetVScrollBar().Value);
        Font mono = UiTheme.Mono, sans = UiTheme.Theme.DefaultFont;
        foreach (var (i, (name, tint, count, _)) in Meta)
        {
            // Meta entries whose index is beyond the current item count are ignored.
            if (i >= ItemCount) continue;
            Rect2 rect = GetItemRect(i);
            rect.Position += scroll;
            // Removes the separation gap from each tile so neighbouring outlines do not touch.
            rect.Size -= new Vector2(Mathf.Max(GetThemeConstant("h_separation"), 0),
                                     Mathf.Max(GetThemeConstant("v_separation"), 0));
            // Skips tiles lying entirely above or below the visible area.
            if (rect.End.Y < 0 || rect.Position.Y > Size.Y) continue;
            bool locked = Locks.TryGetValue(i, out string need);
            if (locked)
            {
                DrawRect(rect.Grow(-2f), new Color(0.02f, 0.03f, 0.05f, 0.55f));
                DrawString(sans, rect.Position + new Vector2(rect.Size.X / 2f - 7f, rect.Size.Y / 2f - 4f),
                    "🔒", HorizontalAlignment.Left, -1, 16, UiTheme.Amber);
                string res = Clip(sans, Loc.F("Research: {0}", need), rect.Size.X - 6f, 9);
                DrawString(sans, new Vector2(rect.Position.X + 3f, rect.Position.Y + rect.Size.Y / 2f + 12f),
                    res, HorizontalAlignment.Center, rect.Size.X - 6f, 9, UiTheme.Amber);
            }
            bool sel = IsSelected(i);
            // A selected tile gets a 2-pixel cyan outline; any other tile gets a 1-pixel outline
            // in its tint at reduced alpha.
            DrawRect(rect.Grow(-1f), sel ? UiTheme.Cyan : (tint with { A = 0.45f }), false, sel ? 2f : 1f);
            DrawString(sans, rect.Position + new Vector2(4f, 14f), name,
                HorizontalAlignment.Left, -1, 12, tint.Lightened(0.55f));
            if (!locked)
            {
                string badge = $"×{count}";
                // Estimates 7 pixels per character plus padding: "×12" has 3 characters, giving a
                // 29-pixel chip.
                float bw = 8 + badge.Length * 7;
                Rect2 chip = new(rect.End.X - bw - 3f, rect.Position.Y + 3f, bw, 15f);
                // At zero stock the badge is still shown, as dim text with no chip background.
                if (count > 0)
                {
                    DrawRect(chip, new Color(0.37f, 0.82f, 1f, 0.9f));
                    DrawString(mono, chip.Position + new Vector2(4f, 12f), badge,
                        HorizontalAlignment.Left, -1, 11, new Color("061019"));
                }
                else
                    DrawString(mono, chip.Position + new Vector2(4f, 12f), badge,
                        HorizontalAlignment.Left, -1, 11, new Color(0.6f, 0.66f, 0.72f, 0.75f));
            }
            // Gold-tinted entries get a star near the right edge, below the badge.
            if (tint == UiTheme.Gold)
                DrawString(sans, new Vector2(rect.End.X - 14, rect.Position.Y + 32f), "★", HorizontalAlignment.Left, -1, 12, new Color("ffd76a"));
        }
    }
}
