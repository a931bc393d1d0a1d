// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using System.Globalization;

namespace Godot;

// Red, green, blue and alpha as floats, 0 to 1 for ordinary colours.
public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public Color(Color c, float a = 1f)
    {
        R = c.R;
        G = c.G;
        B = c.B;
        A = a;
    }

    // 0xRRGGBBAA.
    public Color(uint rgba)
    {
        R = ((rgba >> 24) & 0xFF) / 255f;
        G = ((rgba >> 16) & 0xFF) / 255f;
        B = ((rgba >> 8) & 0xFF) / 255f;
        A = (rgba & 0xFF) / 255f;
    }

    // "#rgb", "#rgba", "#rrggbb" or "#rrggbbaa" (the '#' may be left out), or the name of one of Colors.
    public Color(string code)
    {
        if (TryParseHtml(code, out Color html)) this = html;
        else if (TryNamed(code, out Color named)) this = named;
        else throw new ArgumentException($"Invalid color code: {code}", nameof(code));
    }

    public readonly float Luminance => 0.2126f * R + 0.7152f * G + 0.0722f * B;

    public static Color FromString(string str, Color @default) =>
        TryParseHtml(str, out Color html) ? html : TryNamed(str, out Color named) ? named : @default;

    public static bool HtmlIsValid(ReadOnlySpan<char> color) => TryParseHtml(color, out _);

    public static Color FromHsv(float hue, float saturation, float value, float alpha = 1f)
    {
        if (saturation == 0) return new Color(value, value, value, alpha);
        float h = Mathf.PosMod(hue, 1f) * 6f;
        int sector = (int)MathF.Floor(h);
        float f = h - sector;
        float p = value * (1f - saturation);
        float q = value * (1f - saturation * f);
        float t = value * (1f - saturation * (1f - f));
        return sector switch
        {
            0 => new Color(value, t, p, alpha),
            1 => new Color(q, value, p, alpha),
            2 => new Color(p, value, t, alpha),
            3 => new Color(p, q, value, alpha),
            4 => new Color(t, p, value, alpha),
            _ => new Color(value, p, q, alpha),
        };
    }

    static bool TryParseHtml(ReadOnlySpan<char> code, out Color color)
    {
        color = default;
        if (code.Length > 0 && code[0] == '#') code = code[1..];
        if (code.Length is not (3 or 4 or 6 or 8)) return false;
        bool shortForm = code.Length <= 4;
        int count = shortForm ? code.Length : code.Length / 2;
        Span<float> parts = stackalloc float[4] { 0, 0, 0, 1 };
        for (int i = 0; i < count; i++)
        {
            if (shortForm)
            {
                int digit = HexDigit(code[i]);
                if (digit < 0) return false;
                parts[i] = digit * 17 / 255f;
            }
            else
            {
                int high = HexDigit(code[i * 2]), low = HexDigit(code[i * 2 + 1]);
                if (high < 0 || low < 0) return false;
                parts[i] = (high * 16 + low) / 255f;
            }
        }
        color = new Color(parts[0], parts[1], parts[2], parts[3]);
        return true;
    }

    static int HexDigit(char c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        >= 'A' and <= 'F' => c - 'A' + 10,
        _ => -1,
    };

    /// <summary>
    /// Names are looked up only among the properties of this stub's Colors class, which defines
    /// just White, Black, Gray and Transparent. Godot knows its full table of named colours, so a
    /// name such as "red" throws in the string constructor here, and FromString returns the
    /// default, while Godot resolves it.
    /// </summary>
    static bool TryNamed(string name, out Color color)
    {
        string wanted = name.Replace("_", "").Replace(" ", "");
        foreach (var property in typeof(Colors).GetProperties())
            if (string.Equals(property.Name, wanted, StringComparison.OrdinalIgnoreCase) && property.GetValue(null) is Color named)
            {
                color = named;
                return true;
            }
        color = default;
        return false;
    }

    static byte ToByte(float channel) => (byte)Math.Clamp(MathF.Round(channel * 255f), 0, 255);

    public readonly string ToHtml(bool includeAlpha = true)
    {
        string text = string.Create(CultureInfo.InvariantCulture, $"{ToByte(R):x2}{ToByte(G):x2}{ToByte(B):x2}");
        return includeAlpha ? text + ToByte(A).ToString("x2", CultureInfo.InvariantCulture) : text;
    }

    public readonly uint ToRgba32() => ((uint)ToByte(R) << 24) | ((uint)ToByte(G) << 16) | ((uint)ToByte(B) << 8) | ToByte(A);

    public readonly Color Lightened(float amount) =>
        new(R + (1f - R) * amount, G + (1f - G) * amount, B + (1f - B) * amount, A);

    public readonly Color Darkened(float amount) => new(R * (1f - amount), G * (1f - amount), B * (1f - amount), A);

    public readonly Color Lerp(Color to, float weight) =>
        new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);

    public readonly Color Inverted() => new(1f - R, 1f - G, 1f - B, A);

    static float ToLinear(float c) => c < 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
    static float ToSrgb(float c) => c < 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f;

    public readonly Color SrgbToLinear() => new(ToLinear(R), ToLinear(G), ToLinear(B), A);
    public readonly Color LinearToSrgb() => new(ToSrgb(R), ToSrgb(G), ToSrgb(B), A);

    public readonly bool IsEqualApprox(Color other) =>
        Mathf.IsEqualApprox(R, other.R) && Mathf.IsEqualApprox(G, other.G) && Mathf.IsEqualApprox(B, other.B) && Mathf.IsEqualApprox(A, other.A);

    public static Color operator *(Color color, float scale) => new(color.R * scale, color.G * scale, color.B * scale, color.A * scale);
    public static Color operator *(float scale, Color color) => color * scale;
    public static Color operator *(Color left, Color right) => new(left.R * right.R, left.G * right.G, left.B * right.B, left.A * right.A);
    public static Color operator +(Color left, Color right) => new(left.R + right.R, left.G + right.G, left.B + right.B, left.A + right.A);
    public static Color operator -(Color left, Color right) => new(left.R - right.R, left.G - right.G, left.B - right.B, left.A - right.A);
    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object? obj) => obj is Color other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => $"({R}, {G}, {B}, {A})";
}
