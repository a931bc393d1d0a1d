using System;
using Godot;
using System.Collections.Generic;
using System.Linq;
using Brarato.Game.Client.UI;

namespace Brarato.Game.Client.Hangar;

/// <summary>Silhouette chart: one bar per interior column (stern at bottom, bow at top), width
/// encoding how many cells are occupied at that station, centred on a faint keel line.</summary>
public partial class SilhouetteChart : Control
{
    public List<int> Widths { get; set; } = new();
    public Color Bar { get; set; } = UiTheme.Cyan;

    public override void _Draw()
    {
        // Returning here also keeps Max from throwing on an empty list.
        if (Widths.Count == 0) return;
        // The floor of 1 avoids dividing by zero when every width is zero.
        int maxw = Math.Max(1, Widths.Max());
        float rowH = Mathf.Min(10f, Size.Y / Widths.Count);
        // The left 34 px are kept clear for the BOW and STERN labels.
        float mid = 34f + (Size.X - 34f) * 0.5f;           // bars grow outward from a common keel line
        float unit = Mathf.Min(14f, (Size.X - 34f - 4f) / maxw);
        for (int i = 0; i < Widths.Count; i++)
        {
            // Index 0 draws at the top, beside the BOW label.
            float w = Widths[i] * unit;
            DrawRect(new Rect2(mid - w * 0.5f, i * rowH, w, rowH - 1f),
                Bar with { A = 0.75f }, filled: true);
        }
        DrawLine(new Vector2(mid, 0f), new Vector2(mid, Widths.Count * rowH),
            UiTheme.TextDim with { A = 0.5f });
        DrawString(UiTheme.Mono, new Vector2(2f, 10f), "BOW", HorizontalAlignment.Left,
            -1, 9, UiTheme.TextDim);
        DrawString(UiTheme.Mono, new Vector2(2f, Widths.Count * rowH - 2f), "STERN",
            HorizontalAlignment.Left, -1, 9, UiTheme.TextDim);
    }
}
