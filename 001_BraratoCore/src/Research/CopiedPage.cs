using System.Globalization;
using Brarato.Core.Items;

namespace Brarato.Core.Research;

/// A page someone copied with a copier.  The record carries what was
/// copied (the rewritten lines, the readings, an arrangement's columns,
/// or a printed pattern), who copied it and when, so the copying can be
/// traced back to whose recording the page holds.
public sealed record CopiedPage(
    string Key,                       // notepage_<n> (a pattern sheet, patternsheet_<n>)
    ItemKind Kind,
    string Title,
    string Copier,
    double WorldSeconds,              // when the copying finished
    IReadOnlyList<PageLine> Lines,    // the rewritten text
    IReadOnlyList<Reading>? Readings, // the observations that were copied, if any
    // The marks a copied arrangement kept.  Null where the copy was not
    // of an arrangement.
    IReadOnlyList<string>? Columns,
    // A printed pattern: each cell with its colors.  Null everywhere
    // else.
    IReadOnlyList<(string Cell, IReadOnlyList<string> Colors)>? Table,
    // The design a page copied.  Null on pages that copied nothing.
    string? DesignKey,
    // What a design's configured measurement would prove; null where the
    // design made no measurement.
    string? Proven)
{
    /// <summary>
    /// Neither prefix starts the other, so a key matches at most one kind.
    /// </summary>
    public const string PagePrefix = "notepage_";
    public const string SheetPrefix = "patternsheet_";

    /// The weight of one copy, in kilograms.
    public const double UnitKg = 0.01;

    /// Blank notebook paper — what every page, and every sheet made by
    /// copying one, is bound in.
    public const string Paper = "blank_page";

    /// Pages keep their first eighty characters (a title, not a brochure).
    public const int MaxTitleLength = 80;

    /// A page in the item registry.  One per page; the key is stable.
    public ItemType AsItem() => ItemFor(Key, Kind, Title);

    public static ItemType ItemFor(string key, ItemKind kind, string title) => new()
    {
        Key = key,
        Name = (kind == ItemKind.PatternSheet ? "Pattern sheet: " : "Copied page: ") + title,
        Kind = kind,
        UnitKg = UnitKg,
    };

    /// <summary>
    /// Invariant digits keep the key the same in every culture: a pattern sheet numbered 12 is
    /// "patternsheet_12".
    /// </summary>
    public static string KeyFor(ItemKind kind, int number) =>
        (kind == ItemKind.PatternSheet ? SheetPrefix : PagePrefix) + number.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the prefix is checked, so a key with no digits after it still counts; NumberOf is what
    /// confirms the number.
    /// </summary>
    public static bool IsCopyKey(string key) => key.StartsWith(PagePrefix, StringComparison.Ordinal)
                                              || key.StartsWith(SheetPrefix, StringComparison.Ordinal);

    /// The number a copy key carries — the base-10 digits exactly where
    /// the key is the copy's key (no prefix, signs or leading zero, and a
    /// positive number).
    public static int? NumberOf(string key, ItemKind kind)
    {
        var prefix = kind == ItemKind.PatternSheet ? SheetPrefix : PagePrefix;
        // NumberStyles.None rejects signs and spaces, and rebuilding the key rejects leading
        // zeros: "notepage_07" parses to 7 but rebuilds as "notepage_7", so it gives null. Zero
        // and values past int.MaxValue also give null.
        return key.StartsWith(prefix, StringComparison.Ordinal)
            && int.TryParse(key.AsSpan(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            && n > 0 && KeyFor(kind, n) == key
            ? n : null;
    }
}
