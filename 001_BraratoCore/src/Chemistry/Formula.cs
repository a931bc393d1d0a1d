using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Elements;

namespace Brarato.Core.Chemistry;

/// <summary>
/// An atomic composition: elements and how many of each. Immutable; equal formulae are equal and
/// hash alike whatever the order of their parts.
/// </summary>
public sealed class Formula : IEquatable<Formula>
{
    /// <summary>
    /// Holds each element once, matched by atomic number, so counts and equality can look elements
    /// up directly.
    /// </summary>
    private readonly (Element Element, int Count)[] _parts;

    /// <summary>Builds from (element, count) pairs. Repeats add up; counts must be positive.</summary>
    public Formula(IEnumerable<(Element Element, int Count)> parts)
    {
        var list = new List<(Element Element, int Count)>();
        foreach (var (element, count) in parts)
        {
            // Rejects zero and negative counts, so a parsed "O0" throws here rather than producing
            // an empty part.
            if (count <= 0) throw new ArgumentException($"A formula can't hold {count} atoms of {element.Symbol}.");
            // Repeats are found by atomic number, so "HOH" gives H2O, with H kept in its first
            // position.
            var at = list.FindIndex(p => p.Element.Number == element.Number);
            if (at < 0) list.Add((element, count)); else list[at] = (element, list[at].Count + count);
        }
        // Empty input, including an empty string passed to Parse, throws here.
        if (list.Count == 0) throw new ArgumentException("A formula needs at least one element.");
        _parts = list.ToArray();
    }

    /// <summary>Element and count, in the order the elements first appeared.</summary>
    public IReadOnlyList<(Element Element, int Count)> Parts => _parts;

    /// <summary>The elements involved.</summary>
    public IEnumerable<Element> Elements => _parts.Select(p => p.Element);

    /// <summary>Grams per mole - the mass of one mole of it.</summary>
    public double MolarMass => _parts.Sum(p => p.Element.Mass * p.Count);

    /// <summary>Atoms in total.</summary>
    public int AtomCount => _parts.Sum(p => p.Count);

    /// <summary>True if it's just one element.</summary>
    public bool IsElement => _parts.Length == 1;

    /// <summary>How many of an element - zero if absent.</summary>
    public int CountOf(Element element) => _parts.FirstOrDefault(p => p.Element.Number == element.Number).Count;

    /// <summary>True if it has that element.</summary>
    public bool Contains(Element element) => CountOf(element) > 0;

    /// <summary>
    /// Parses "Fe3O4" - an element symbol followed by an optional count, in any order, e.g. "SiO2",
    /// "H2O", "Fe3O4".
    /// </summary>
    public static Formula Parse(string text, ElementTable elements)
    {
        var parts = new List<(Element, int)>();
        var i = 0;
        while (i < text.Length)
        {
            if (!char.IsAsciiLetterUpper(text[i]))
                throw new FormatException($"Expected an element symbol at position {i} of '{text}'.");
            var start = i++;
            while (i < text.Length && char.IsAsciiLetterLower(text[i])) i++;
            var symbol = text[start..i];
            var count = i;
            while (i < text.Length && char.IsAsciiDigit(text[i])) i++;
            // No digits means one atom. Digits parse with the invariant culture, and a count
            // beyond int range throws OverflowException.
            var n = i > count ? int.Parse(text.AsSpan(count, i - count), System.Globalization.CultureInfo.InvariantCulture) : 1;
            parts.Add((elements.BySymbol(symbol), n));
        }
        return new Formula(parts);
    }

    /// <summary>A formula of one element, or several times it.</summary>
    public static Formula Of(Element element, int count = 1) => new([(element, count)]);

    /// <inheritdoc />
    public override string ToString()
    {
        var formula = new System.Text.StringBuilder();
        foreach (var (element, count) in _parts)
        {
            formula.Append(element.Symbol);
            // A count of one is left out, so Parse reads the output back as an equal formula.
            if (count > 1) formula.Append(count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return formula.ToString();
    }

    /// <inheritdoc />
    public bool Equals(Formula? other) => other is not null && other._parts.Length == _parts.Length &&
        _parts.All(p => other.CountOf(p.Element) == p.Count);

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as Formula);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        var hash = 0;
        // XOR makes the hash ignore part order, matching Equals, which compares counts per element
        // rather than by position.
        foreach (var (element, count) in _parts) hash ^= HashCode.Combine(element.Number, count);
        return hash;
    }
}

/// <summary>Other names for the fields of a formula's and a metal mix's parts.</summary>
public static class PartNames
{
    extension((Element Element, int Count) part)
    {
        public Element element => part.Element;
        public int count => part.Count;
    }

    extension((Element Element, double Percent) part)
    {
        public Element element => part.Element;
        public Element E => part.Element;
        public double Amount => part.Percent;
    }
}
