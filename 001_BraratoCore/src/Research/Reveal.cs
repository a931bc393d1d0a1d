using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Elements;
using Brarato.Core.Items;
using Brarato.Core.Stations;

namespace Brarato.Core.Research;

/// <summary>How a reading's composition came out: a kind of reading, an element
/// number and the shares of each element.</summary>
public sealed record Composition(ReadingKind Kind, int Element,
    IReadOnlyList<(Element Element, double Share)> Shares)
{
    /// <summary>The share of an element, 0 when absent.</summary>
    public double ShareOf(Element element) =>
        Shares.FirstOrDefault(s => s.Element.Number == element.Number).Share;

    /// <summary>True when the element has any share at all.</summary>
    public bool Contains(Element element) => ShareOf(element) > 0;
}

/// <summary>One line in a reading's record: a heading, a value, and the strip
/// number it sits on (-1 none).</summary>
public sealed record PageLine(string Head, string Text, int Strip = -1);

/// <summary>What proving a design reached: a score, the kind of work, and
/// the tool name that work is shown under.</summary>
public sealed record ProvenDesign(double Score, WorkKind Work, string Tool);
