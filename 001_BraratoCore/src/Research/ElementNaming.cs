using System.Text.RegularExpressions;
using Brarato.Core.Items;
using Brarato.Core.World;

namespace Brarato.Core.Research;

/// Naming a composition, and finding a name in a line of text.
public static class ElementNaming
{
    /// A render over a whole text that puts each known element's name
    /// where a word for it stands, fixing up a preceding "a"/"an".
    /// `null` means no word names a known element, so the text is never
    /// scanned.
    public static Func<string, string>? For(ItemRegistry items, BlockRegistry blocks, IEnumerable<int> known)
    {
        var names = Names(items, blocks, known);
        if (names.Count == 0) return null;
        // Longer words come first, so a name that begins with a shorter one is matched whole;
        // escaping makes every character in a name literal.
        var look = string.Join("|", names.Keys.OrderByDescending(l => l.Length).Select(Regex.Escape));
        var pattern = new Regex(@"\b(?:(?<article>an?) )?(?<look>" + look + @")\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return text => text.Length == 0 ? text : pattern.Replace(text, match =>
        {
            var name = names[match.Groups["look"].Value];
            var article = match.Groups["article"];
            if (!article.Success) return name;
            var fits = "AEIOU".Contains(char.ToUpperInvariant(name[0]), StringComparison.Ordinal) ? "an" : "a";
            // The new article keeps the case of the one it replaces: "A" before a name starting
            // with a vowel becomes "An".
            return (char.IsUpper(article.Value[0]) ? char.ToUpperInvariant(fits[0]) + fits[1..] : fits) + " " + name;
        });
    }

    /// Word → the name of the element it stands for, for every known
    /// pure element: a natural item's own name and a material's look.
    /// The first word added for a spelling wins.
    public static IReadOnlyDictionary<string, string> Names(ItemRegistry items, BlockRegistry blocks,
        IEnumerable<int> known)
    {
        var knows = known.ToHashSet();
        // Keys ignore case, so spellings that differ only in case count as one word and TryAdd
        // keeps the first.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items.All)
        {
            if (Substances.OfItem(items, item.Key) != item.Key) continue;
            var composition = Substances.CompositionOf(item.Key, items, blocks);
            if (composition is not { Kind: ReadingKind.Element } || !knows.Contains(composition.Element)) continue;
            if (composition.Element > items.Elements.All.Count) continue;   // an element the registry doesn't hold
            var element = items.Elements[composition.Element].Name;
            if (item.UnitKg <= 0) result.TryAdd(item.Name, element);        // a natural item says its own name
            var look = item.Material?.Look;
            // Matches only a non-null look of at least one character.
            if (look is [_, ..]) result.TryAdd(look, element);              // a material's own word for it
        }
        return result;
    }
}
