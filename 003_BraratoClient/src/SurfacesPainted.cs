using System;
using Godot;

namespace Brarato.Client;

/// The painters behind the surfaces that are drawn pixel by pixel: the walnut and leather
/// grains, the frame, the card, the parchment, the rack, the screws, the knob, the toggle box
/// and the round button.
public static partial class Surfaces
{
    static readonly Color WalnutBase = new("#4a3020");
    static readonly Color WalnutDark = new("#2e1d12");
    static readonly Color ParchmentLight = new("#e9dcbc");
    static readonly Color ParchmentDark = new("#c9b58d");

    /// The walnut repeat: streaks of grain running along its length, darker where the fibres crowd.
    static Color[] Walnut()
    {
        var streaks = new Field(WalnutWidth, WalnutHeight, 2, 24, 11, 3);
        var figure = new Field(WalnutWidth, WalnutHeight, 8, 4, 13, 2);
        var pixels = new Color[WalnutWidth * WalnutHeight];
        for (int y = 0; y < WalnutHeight; y++)
            for (int x = 0; x < WalnutWidth; x++)
            {
                float grain = streaks[x, y] * 0.7f + figure[x, y] * 0.3f;
                pixels[y * WalnutWidth + x] = WalnutDark.Lerp(WalnutBase, grain).Lightened((Hash(x, y, 17) - 0.5f) * 0.04f);
            }
        return pixels;
    }

    /// The leather, 128 square: its pebbled grain, each pebble a little lighter at its middle.
    static Color[] LeatherGrain()
    {
        var pebbles = new Cells(128, 128, 24, 19);
        var mottle = new Field(128, 128, 4, 4, 23, 2);
        var pixels = new Color[128 * 128];
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                var colour = Look.LeatherDark.Lerp(Look.Leather, 0.4f + mottle[x, y] * 0.6f);
                colour = colour.Lightened((1 - pebbles.Near(x, y)) * 0.06f).Darkened(pebbles.Edge(x, y) < 0.08f ? 0.12f : 0f);
                pixels[y * 128 + x] = colour;
            }
        return pixels;
    }

    /// The frame, CardSize square: a soft shadow, a brass halo, the walnut band, and the parchment inside it.
    static Color FrameAt(int x, int y)
    {
        int edge = Math.Min(Math.Min(x, CardSize - 1 - x), Math.Min(y, CardSize - 1 - y));
        if (edge < FrameShadow)
            return new Color(0, 0, 0, 0.35f * (edge + 1) / (FrameShadow + 1));
        int into = edge - FrameShadow;
        if (into == 0) return Outline;
        if (into == 1) return Look.Brass;
        if (into < FrameWidth) return into == 2 ? LitWalnut : WalnutAt(x, y).Darkened(into == FrameWidth - 1 ? 0.2f : 0f);
        if (into == FrameWidth) return Outline;
        return ParchmentLight.Lerp(ParchmentDark, Hash(x, y, 29) * 0.2f);
    }

    /// A card: a dark board inside its margin, the grain shifting its light and the pebbles flecking it;
    /// a chosen card is rimmed in brass.
    static Color CardAt(int x, int y, bool chosen, float grain, float pebble)
    {
        int edge = Math.Min(Math.Min(x, CardSize - 1 - x), Math.Min(y, CardSize - 1 - y));
        float outside = RoundedOutside(Math.Min(x, CardSize - 1 - x), Math.Min(y, CardSize - 1 - y), 6);
        if (outside > 0.99f) return Colors.Transparent;
        Color colour;
        if (edge < 2) colour = chosen ? Look.Brass : Look.Border;
        else if (edge < CardMargin) colour = Look.Card.Darkened(0.15f * (CardMargin - edge) / CardMargin);
        else colour = Look.Card.Lightened(grain * 0.08f).Darkened(pebble < 0.12f ? 0.06f : 0f);
        colour.A = 1 - outside;
        return colour;
    }

    /// Parchment, with its margin darkened towards the edge; blotches and unevenness shade it, and grain
    /// and fibres fleck it.
    static Color ParchmentAt(int x, int y, Field blotches, Field grain, Field fibres, Field unevenness)
    {
        var colour = ParchmentLight.Lerp(ParchmentDark, blotches[x, y] * 0.5f + unevenness[x, y] * 0.3f);
        colour = colour.Darkened((grain[x, y] - 0.5f) * 0.05f + (fibres[x, y] > 0.8f ? 0.04f : 0f));
        int edge = Math.Min(Math.Min(x, WalnutWidth - 1 - x), Math.Min(y, WalnutWidth - 1 - y));
        if (edge < ParchmentMargin) colour = colour.Darkened(0.25f * (ParchmentMargin - edge) / ParchmentMargin);
        if (edge == 0) colour = Outline;
        return colour;
    }

    /// The rack, WalnutHeight by ParchmentMargin: a walnut rail, lit along its top and grooved along its middle.
    static Color RackAt(int x, int y)
    {
        int height = ParchmentMargin;
        if (y == 0 || y == height - 1) return Outline;
        if (y == 1) return LitWalnut;
        if (y == height / 2) return Look.Groove;
        return WalnutAt(x, y).Darkened(y > height / 2 ? 0.1f : 0f);
    }

    /// Four screws at the corners of a 128 by 32 plate, each a brass head with its slot, over what is under.
    static Color Screws(Color under, int x, int y)
    {
        foreach (var (cx, cy) in new[] { (6f, 6f), (121f, 6f), (6f, 25f), (121f, 25f) })
        {
            float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
            float distance = MathF.Sqrt(dx * dx + dy * dy);
            if (distance > 3f) continue;
            var head = Look.BrassDeep.Lerp(Look.BrassShine, Math.Clamp(0.5f - (dx + dy) * 0.15f, 0, 1));
            if (MathF.Abs(dx - dy) < 0.8f && distance < 2.2f) head = Outline;
            return under.Lerp(head, Cover(distance - 2.5f));
        }
        return under;
    }

    /// The knob, 20 square: a brass disc lit from above, rimmed in ink; light raises it.
    static Color KnobAt(int x, int y, float light)
    {
        float dx = x + 0.5f - 10, dy = y + 0.5f - 10;
        float distance = MathF.Sqrt(dx * dx + dy * dy);
        var colour = distance > 7.5f ? Outline : Look.BrassShine.Lerp(Look.BrassDeep, Math.Clamp((dy + 8) / 16f, 0, 1));
        colour = colour.Lightened(light);
        colour.A = Cover(distance - 8.5f);
        return colour;
    }

    /// The toggle box, 18 square: a sunk box in a brass rim, ticked when on; alpha scales it all.
    static Color CheckAt(int x, int y, bool on, float alpha)
    {
        int edge = Math.Min(Math.Min(x, 17 - x), Math.Min(y, 17 - y));
        var colour = edge == 0 ? Outline : edge == 1 ? Look.BrassDeep : Look.Sunk;
        if (on && edge > 2)
        {
            float tick = Math.Min(Segment(x + 0.5f, y + 0.5f, 4.5f, 9.5f, 7.5f, 12.5f), Segment(x + 0.5f, y + 0.5f, 7.5f, 12.5f, 13.5f, 5.5f));
            colour = colour.Lerp(Look.BrassBright, Cover(tick - 1f));
        }
        colour.A *= alpha;
        return colour;
    }

    /// The round button's face, 28 square: a brass disc, lit (1), plain (0) or pressed (-1, its light turned over).
    static Color RoundAt(int x, int y, int state)
    {
        float dx = x + 0.5f - 14, dy = y + 0.5f - 14;
        float distance = MathF.Sqrt(dx * dx + dy * dy);
        float fall = Math.Clamp((dy + 12) / 24f, 0, 1);
        var colour = state < 0 ? Look.BrassDeep.Lerp(Look.Brass, fall) : Look.Brass.Lerp(Look.BrassDeep, fall);
        if (state > 0) colour = colour.Lightened(0.12f);
        if (distance > 11.5f) colour = Outline;
        colour.A = Cover(distance - 12.5f);
        return colour;
    }
}
