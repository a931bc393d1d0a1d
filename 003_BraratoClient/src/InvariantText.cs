namespace Brarato.Client;

using System;
using System.Globalization;
using System.Runtime.CompilerServices;

/// <summary>
/// <c>FormattableString.Invariant</c> for text joined from several interpolated pieces with +:
/// every piece is formatted with the invariant culture, so numbers read the same on every machine.
/// </summary>
public static class InvariantText
{
    extension(FormattableString)
    {
        public static string Invariant(Joined text) => text.ToStringAndClear();
    }

    /// <summary>Builds the joined pieces into one text in the invariant culture.</summary>
    [InterpolatedStringHandler]
    public ref struct Joined
    {
        private DefaultInterpolatedStringHandler _text;

        public Joined(int literalLength, int formattedCount) => _text = new(literalLength, formattedCount, CultureInfo.InvariantCulture);

        public void AppendLiteral(string value) => _text.AppendLiteral(value);
        public void AppendFormatted<T>(T value, int alignment = 0, string? format = null) => _text.AppendFormatted(value, alignment, format);
        public void AppendFormatted<T>(T value, string? format) => _text.AppendFormatted(value, format);
        public string ToStringAndClear() => _text.ToStringAndClear();
    }
}
