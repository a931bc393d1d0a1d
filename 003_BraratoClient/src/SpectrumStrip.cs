using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Research;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The 380–720 nm strip: a soft prism band with the model's spectral lines marked over it.
///
/// <para>Two draw modes. <see cref="Lines"/>: each line is a solid mark in its hue, widest first,
/// drawn when no layers are set. <see cref="Layers"/>: each layer's lines are vertical dashed
/// marks, one dash pattern and one tint per layer, in place of the solid marks.</para>
/// </summary>
public partial class SpectrumStrip : Control
{
    public const float DesignHeight = 96f;

    static readonly (float, Color)[] Band =
    [
        (0f, new Color("#3b2a5e")), (0.18f, new Color("#2a3d79")), (0.36f, new Color("#2c6b6e")),
        (0.52f, new Color("#4f7a39")), (0.66f, new Color("#8e8a2f")), (0.80f, new Color("#9a5b2a")),
        (1f, new Color("#7a2a24")),
    ];

    /// <summary>Draw the 380 / 550 / 720 nm labels beneath the strip.</summary>
    public bool Labels { get; set; } = true;

    IReadOnlyList<SpectralLine> _lines = Array.Empty<SpectralLine>();
    IReadOnlyList<IReadOnlyList<SpectralLine>> _layers = Array.Empty<IReadOnlyList<SpectralLine>>();

    public SpectrumStrip()
    {
        // Clicks pass through to the controls underneath.
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = new Vector2(240, DesignHeight);
    }

    /// <summary>The lines drawn as solid marks over the band, widest first. Not drawn while
    /// <see cref="Layers"/> is non-empty.</summary>
    public IReadOnlyList<SpectralLine> Lines
    {
        get => _lines;
        set { _lines = value; QueueRedraw(); }
    }

    /// <summary>
    /// The observation mode: one list of lines per layer. Each line is drawn as a vertical dashed
    /// mark in its layer's tint and dash pattern; lines wider than 2 nm are drawn thicker.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<SpectralLine>> Layers
    {
        get => _layers;
        set { _layers = value; QueueRedraw(); }
    }

    /// <summary>Prism hue of a wavelength — violet 380→440, blue →490, cyan →510, teal →560,
    /// yellow-green →590, amber →630, red →720.</summary>
    public static Color Hue(double nm) =>
        nm switch
        {
            < 440 => new Color("#8f7dd6"),
            < 490 => new Color("#6f9fe0"),
            < 510 => new Color("#5fc0c0"),
            < 560 => new Color("#7fd06a"),
            < 590 => new Color("#e0d257"),
            < 630 => new Color("#e89a4a"),
            _ => new Color("#e0644e"),
        };

    /// <summary>x fraction of a wavelength across the visible range, the convention shared by the
    /// band, the labels and the marks.</summary>
    public static float Along(double nm) => (float)((nm - 380) / (720 - 380));

    /// <summary>
    /// Shared by all instances and built once on first draw.
    /// </summary>
    static GradientTexture1D? _band;

    public override void _Draw()
    {
        // Every vertical position scales with the actual height. At 48 px, s is 0.5 and the band
        // spans y 35 to 39.
        float w = Size.X, lineLen, s = Size.Y / DesignHeight;
        lineLen = w;
        float baseY = 66 * s;

        DrawTextureRect(BandTexture(), new Rect2(0, 70 * s, lineLen, 8 * s), false,
            new Color(1, 1, 1, 0.55f));

        // Lines as marks over the band, in their hue.
        // Wide lines first, so a narrow one still shows over a broad absorption.
        foreach (var l in _layers.Count > 0 ? Enumerable.Empty<SpectralLine>() : _lines.OrderByDescending(l => l.WidthNm))
        {
            bool engraved = l.WidthNm > 2;
            // A 1 nm line on a 340 px strip would be 1 px wide, so it is widened to 3. Lines wider
            // than 2 nm use a fixed 6 px at lower alpha.
            float wpx = engraved ? 6f : Mathf.Max(3f, (float)(l.WidthNm / (720 - 380) * lineLen));
            // A Height of 1 rises 60 px above baseY at design height. The clamp caps it at 1.2,
            // which is 72 px.
            float hpx = (float)Math.Clamp(l.Height, 0, 1.2) * 60f * s;
            float x = Along(l.Nm) * lineLen;
            var rect = new Rect2(x - wpx / 2, baseY - hpx, wpx, hpx);
            var col = Hue(l.Nm);
            col.A = engraved ? 0.55f : 0.95f;
            DrawRect(rect, col);
        }

        // Observation mode: each layer's lines as vertical dashed marks, one dash pattern and
        // one tint per layer.
        for (int k = 0; k < _layers.Count; k++)
            foreach (var l in _layers[k])
            {
                float hpx = (float)Math.Clamp(l.Height, 0, 1.2) * 60f * s;
                float x = Along(l.Nm) * lineLen;
                // Dashes and Tints both hold six entries, so layer 6 repeats layer 0's pattern and
                // tint.
                Dashed(this, new Vector2(x, baseY), new Vector2(x, baseY - hpx),
                    l.WidthNm > 2 ? 4 : 2, Tints[k % Tints.Length], k);
            }

        if (Labels)
        {
            var font = Look.Engraved;
            var col = BenchStyle.Faint;
            int fs = Look.Px(10);
            float labelsY = 93 * s;
            DrawString(font, new Vector2(0, labelsY), "380 nm", HorizontalAlignment.Left, -1, fs, col);
            // An 80 px box centred on x 0.5 puts this label at 550 nm, because Along(550) is 0.5.
            DrawString(font, new Vector2(lineLen / 2 - 40, labelsY), "550 nm", HorizontalAlignment.Center, 80, fs, col);
            DrawString(font, new Vector2(lineLen - 80, labelsY), "720 nm", HorizontalAlignment.Right, 80, fs, col);
        }
    }

    public override void _Notification(int what)
    {
        // All positions derive from Size, so a resize needs a redraw.
        if (what == NotificationResized) QueueRedraw();
    }

    /// <summary>One colour per layer, cycled by the layer's index.</summary>
    public static readonly Color[] Tints =
    {
        new("#f0ebe0"), new("#e8b04a"), new("#5fc0e0"),
        new("#e07ab8"), new("#9fd06a"), new("#e0644e"),
    };

    // Dash patterns per layer, alternating drawn and skipped lengths; the first is effectively solid.
    static readonly float[][] Dashes =
    [
        new float[] { 1000f, 0f }, new float[] { 7f, 3f }, new float[] { 2f, 3f },
        new float[] { 4f, 3f }, new float[] { 8f, 2f, 2f, 2f }, new float[] { 2f, 6f },
    ];

    /// <summary>Draws a line from <paramref name="from"/> to <paramref name="to"/> in the dash
    /// pattern of <paramref name="layer"/>, in <paramref name="colour"/> at 0.92 alpha.</summary>
    public static void Dashed(CanvasItem canvas, Vector2 from, Vector2 to, float thick, Color colour, int layer)
    {
        // Every pattern needs at least one positive length, or the loop below never advances. Even
        // pieces are drawn and odd ones skipped: { 8, 2, 2, 2 } gives an 8 px dash, a 2 px gap, a
        // 2 px dash and a 2 px gap, then repeats.
        var dashes = Dashes[layer % Dashes.Length];
        float total = from.DistanceTo(to);
        // Zero length returns here, before the division that would otherwise produce a NaN step.
        if (total <= 0) return;
        var step = (to - from) / total;
        float drawn = 0;
        int piece = 0;
        while (drawn < total)
        {
            // The last piece is cut at the end point. On a 20 px mark, the { 7, 3 } pattern draws
            // 7, 7 and 4 px dashes.
            float length = Math.Min(dashes[piece % dashes.Length], total - drawn);
            if (piece % 2 == 0)
                canvas.DrawLine(from + step * drawn, from + step * (drawn + length),
                    colour with { A = 0.92f }, thick);
            drawn += length;
            piece++;
        }
    }

    static GradientTexture1D BandTexture()
    {
        _band ??= new GradientTexture1D
        {
            Gradient = new Gradient
            {
                Offsets = Band.Select(b => b.Item1).ToArray(),
                Colors = Band.Select(b => b.Item2).ToArray(),
            },
            Width = 256,
        };
        return _band;
    }
}
