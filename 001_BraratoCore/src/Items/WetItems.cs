using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarato.Core.Chemistry;
using Brarato.Core.Research;

namespace Brarato.Core.Items;

/// <summary>
/// The keys that derived solution, precipitate and gangue items carry, and how each one is built and labelled.
/// </summary>
public static class WetItems
{
    /// <summary>
    /// The three prefixes that a derived item's key starts with.
    /// </summary>
    public static IReadOnlyList<string> Prefixes { get; } = new[] { SolutionPrefix, SolidPrefix, MixedPrefix };

    /// <summary>A dissolved salt: "solution_" then its formula.</summary>
    public const string SolutionPrefix = "solution_";

    /// <summary>A salt the water let go: "solid_" then its formula.</summary>
    public const string SolidPrefix = "solid_";

    /// <summary>A gangue of several species: "mixed_" then its parts and their percents.</summary>
    public const string MixedPrefix = "mixed_";

    /// <summary>The water the wet chemistry dissolves in.</summary>
    public const string Water = "water";

    /// <summary>The gangue that a species no item carries rides as.</summary>
    public const string Grit = "grit";

    /// <summary>The most elements a species may hold.</summary>
    public const int MostElements = 3;

    /// <summary>A gangue keeps at most this many distinct parts.</summary>
    public const int MostInMix = 6;

    /// <summary>A part under this share of a pile's kilograms is dropped.</summary>
    public const double TraceShare = 0.005;

    // Longer text is not read as a formula, so a long key is turned away before it is parsed.
    private const int LongestFormula = 24;

    /// <summary>The key a dissolved species' solution wears: <c>solution_</c> plus its canonical formula.</summary>
    public static string SolutionKey(Formula solute) => SolutionPrefix + Salts.Canonical(solute);

    /// <summary>The key a species' own precipitate wears: <c>solid_</c> plus its canonical formula.</summary>
    public static string SolidKey(Formula solid) => SolidPrefix + Salts.Canonical(solid);

    /// <summary>
    /// The gangue key a pile of several species carries as, or null when the pile is empty or carries as a single item.
    /// </summary>
    public static string? MixedKey(ItemRegistry items, IReadOnlyDictionary<string, double> solids) =>
        Out(items, solids) is { Key: var key } && key.StartsWith(MixedPrefix, StringComparison.Ordinal) ? key : null;

    /// <summary>
    /// The item that a derived key names, built from the key, or null when it names none.
    /// </summary>
    internal static ItemType? From(ItemRegistry items, string key) =>
        key.StartsWith(SolutionPrefix, StringComparison.Ordinal) ? Solution(items, key[SolutionPrefix.Length..]) :
        key.StartsWith(SolidPrefix, StringComparison.Ordinal) ? Solid(items, key[SolidPrefix.Length..]) :
        key.StartsWith(MixedPrefix, StringComparison.Ordinal) ? Mixed(items, key[MixedPrefix.Length..]) : null;

    /// <summary>The item a wet pile's solids carry in and the stack they make (kilograms, then the kilograms of its ore), or null for an
    /// empty pile. A key the registry does not hold rides as grit.</summary>
    public static (string Key, ItemStack Stack)? SolidsItem(ItemRegistry items, IReadOnlyDictionary<string, double> solids)
    {
        if (Out(items, solids) is not { } got)
            return null;

        // A key the registry does not hold keeps its kilograms but goes as grit, with no ore
        // kilograms.
        return items.Contains(got.Key) ? (got.Key, new ItemStack(got.Kg, got.MineralKg)) : (Grit, new ItemStack(got.Kg, 0));
    }

    /// <summary>The label a wet pile's solids read as, lowercase, and the id of the item behind it. A mixed pile reads
    /// "mixed grit, mostly" its largest part. An empty pile gives two empty strings.</summary>
    public static (string Label, string Hover) SolidsLook(ItemRegistry items, IReadOnlyDictionary<string, double> solids)
    {
        if (Out(items, solids) is not { } got)
            return ("", "");

        // The ore item's name is used only when the largest part is the ore itself.
        var oreItem = got.Most == got.Ore ? OreFor(items, got.Most) : null;
        var look = oreItem != null ? items[oreItem].Name.ToLowerInvariant() : LookOf(items, got.Most);

        // The hover id prefers the ore item, then the species' own item, then its ore, then grit.
        return (got.Key.StartsWith(MixedPrefix, StringComparison.Ordinal) ? "mixed grit, mostly " + look : look,
            oreItem ?? ItemOf(items, got.Most) ?? OreFor(items, got.Most) ?? Grit);
    }

    /// <summary>
    /// Sizes a pile of <paramref name="solids"/>, given as species and kilograms, into the item it carries as. Zero, negative and
    /// non-finite amounts are dropped. Parts under <see cref="TraceShare"/> are also dropped, unless they are an ore in a gritty pile.
    /// The five biggest other parts get whole percents, and the remainder goes to the ore or to grit. A single part carries as its own
    /// item, and several parts make a <c>mixed_</c> key. Returns null for an empty pile.</summary>
    private static Coming? Out(ItemRegistry items, IReadOnlyDictionary<string, double> solids)
    {
        // Keys compare ordinally, so species that differ only in case stay apart. Bad amounts are
        // dropped before the total is taken.
        var pile = solids.Where(s => s.Value > 0 && double.IsFinite(s.Value)).ToDictionary(s => s.Key, s => s.Value, StringComparer.Ordinal);
        var total = pile.Values.Sum();

        if (pile.Count == 0 || !(total > 0))
            return null;

        var gritty = pile.ContainsKey(Grit);
        // Grit is always kept at this step, and in a gritty pile every ore part is kept however
        // small. Any other part needs at least half a percent of the whole pile, e.g. 0.5 kg of
        // 100 kg.
        var kept = pile.Where(p => p.Key == Grit || p.Value >= TraceShare * total || (gritty && OreSpecies(p.Key))).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // An ore is picked only in a gritty pile. When there are several, the ordinally first wins
        // and the others stay ordinary parts.
        var ore = gritty ? kept.Keys.Where(OreSpecies).Order(StringComparer.Ordinal).FirstOrDefault() : null;

        // With no ore to hold it, a grit share under the trace line is dropped like any other
        // part. With an ore, even a tiny grit share stays.
        if (ore == null && kept.GetValueOrDefault(Grit) < TraceShare * total) kept.Remove(Grit);

        // Percents are taken of the kept kilograms, not the whole pile, so dropped traces leave no
        // gap in the 100.
        var keptKg = kept.Values.Sum();

        // Ore and grit are left out here and share the remainder below, so at most five named
        // parts plus one remainder part fit MostInMix. The 1e-9 lets a ratio like 29.9999999 read
        // as 30. Example: 60 kg and 39.7 kg of kept solids floor to 60 and 39, leaving 1.
        var shares = kept.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).Where(p => p.Key != ore && p.Key != Grit).Take(MostInMix - 1).Select(p => (Species: p.Key, Percent: (int)System.Math.Floor(100 * p.Value / keptKg + 1e-9))).Where(p => p.Percent > 0).ToList();
        var leftPercent = 100 - shares.Sum(s => s.Percent);

        // Flooring keeps the sum at or under 100, so the remainder is never negative. In a gritty
        // pile it goes to the ore, so grit's kilograms ride inside the ore's percent and grit
        // never appears beside an ore in the key. With no ore it becomes grit, even when the pile
        // held none.
        if (leftPercent > 0)
            shares.Add((ore ?? Grit, leftPercent));

        // Shares is never empty here, because with no named parts the remainder is 100. Ties go to
        // the ordinally first species, as in Mixed, so the label and the built item agree.
        var most = shares.OrderByDescending(s => s.Percent).ThenBy(s => s.Species, StringComparer.Ordinal).First().Species;

        // A single part means it floored to 100 alone. A species at 99.x% still picks up a 1%
        // remainder and makes a mix. An ore, or an ore species no item carries, goes as its ore
        // item with all its kilograms counted as ore. Anything else counts none.
        if (shares.Count == 1)
            return most == ore || (OreSpecies(most) && ItemOf(items, most) == null)
                ? new Coming(OreFor(items, most)!, keptKg, kept[most], most, ore)
                : new Coming(ItemOf(items, most) ?? Grit, keptKg, 0, most, ore);

        // With grit in the key, no part owns ore. Otherwise the ordinally first part with an ore
        // item does, which is the same part Mixed picks from the key.
        var owner = ore ?? (shares.Any(s => s.Species == Grit) ? null : shares.Select(s => s.Species).Where(s => OreFor(items, s) != null).Order(StringComparer.Ordinal).FirstOrDefault());

        // This spelling must match the check in Mixed exactly, or the key would not build back
        // into an item.
        var key = MixedPrefix + string.Join('_', shares.OrderBy(s => s.Species, StringComparer.Ordinal).Select(s => FormattableString.Invariant($"{s.Species}-{s.Percent}")));

        return new Coming(key, keptKg, owner == null ? 0 : kept[owner], most, ore);

        bool OreSpecies(string species) => species != Grit && OreFor(items, species) != null;
    }

    /// <summary>The one item that carries this species whole. This is grit for grit, otherwise a stocked item of exactly that formula,
    /// otherwise its registered <c>solid_</c> item. Returns null when no item carries it.</summary>
    public static string? ItemOf(ItemRegistry items, string species)
    {
        if (species == Grit) return Grit;
        if (Read(items, species) is not { } formula) return null;

        // A stocked item of the same formula wins over a solid_ key.
        if (ExactItem(items, formula) is { } exact) return exact;

        var built = SolidKey(formula);
        // A solid_ key counts only when the registry already holds it. Building the key here does
        // not register it.
        return items.Contains(built) ? built : null;
    }

    /// <summary>The item an ore species is stocked as, or null when no ore item holds it. This is the crushed form when one is
    /// registered. Grit names none.</summary>
    public static string? OreFor(ItemRegistry items, string species)
    {
        if (species == Grit || Read(items, species) is not { } formula)
            return null;

        // The first ore item whose mineral is this species, reported as its crushed form when there is one.
        return items.All.FirstOrDefault(i => i is { Kind: ItemKind.Ore, Mineral: { } mineral } && i.CrushedFrom == null && i.WashedFrom == null && ParseOf(items, mineral) is Formula parsed && parsed.Equals(formula))
            is { } ore ? items.CrushedOf(ore.Key) ?? ore.Key : null;
    }

    /// <summary>
    /// A salt dissolved in water. An acid makes sour water, a base slippery water, and any other salt a liquid of its colour, but only
    /// when it dissolves.
    /// </summary>
    private static ItemType? Solution(ItemRegistry items, string text)
    {
        if (Read(items, text) is not { } salt ||
            // pure water dissolves to nothing worth having
            salt.Equals(items.Wet.Water) || items.Wet.Salts.Parse(salt) is not { } composition ||
            // an acid always makes its sour water; any other salt only when it dissolves
            (!composition.IsAcid && !items.Wet.Solubility.Dissolves(salt)))
            return null;

        var colour = SaltColours.Of(composition);

        return new()
        {
            Key = SolutionPrefix + text,
            Name = composition.IsAcid ? "Sour water" : composition.IsBase ? "Slippery water" : colour is "white" ? "Clear liquid" : Capital(colour) + " liquid",
            Kind = ItemKind.Product,
            Liquid = true,
            // water first, then the salt it carries; the salt also stands on Solute
            Minerals = [items.Wet.Water.ToString(), text],
            Solute = text,
            // a coloured salt tints what it holds; a white one reads clear and sets none
            Colour = colour is "white" ? null : colour
        };
    }

    /// <summary>
    /// A salt's precipitated solid, the powder or crystals the solution drops. It is built from the formula and the composition parsed
    /// from it. A plain metal gives flakes instead.
    /// </summary>
    private static ItemType? Solid(ItemRegistry items, string text)
    {
        // A solid already stocked under the same formula is not built here; the registry's own entry wins.
        if (Read(items, text) is not { } salt || ExactItem(items, salt) is not null)
            return null;

        // A plain metal: metal flakes, one share of itself. Any other element has no precipitate.
        if (salt.IsElement)
            return Bonding.IsMetal(salt.Parts[0].Element) ? new()
            {
                Key = SolidPrefix + text,
                Name = "Metal flakes",
                Kind = ItemKind.Product,
                Formula = text,
                SolidShares = [(text, 1)]
            } : null;

        // Only a salt that is not an acid and whose giver is a metal precipitates.
        if (items.Wet.Salts.Parse(salt) is not { IsAcid: false } dissolving || !Bonding.IsMetal(dissolving.Giver))
            return null;

        var colour = SaltColours.Of(dissolving);

        return new()
        {
            Key = SolidPrefix + text,
            Name = Capital(colour) + (dissolving.Radical.Kind is RadicalKind.Oxide or RadicalKind.Anion or RadicalKind.Anhydride ? " powder" : " crystals"),
            Kind = ItemKind.Product,
            Formula = text,
            SolidShares = [(text, 1)],
            // how the salt looks, so a pile of it shows its own colour
            Colour = colour
        };
    }

    /// <summary>
    /// A gangue of several species, built from its key. The key gives the parts sorted ordinally by species, joined by "_", with "-"
    /// before each part's percent. The key must list two to <see cref="MostInMix"/> distinct parts that sum to 100. The gangue is named
    /// after its largest part ("Mixed grit, mostly ..."). It carries grit's minerals for grit and for the ore part it holds back.
    /// </summary>
    private static ItemType? Mixed(ItemRegistry items, string text)
    {
        var parts = new List<(string Species, int Percent)>();

        foreach (var piece in text.Split('_'))
        {
            var dash = piece.LastIndexOf('-');

            // NumberStyles.None refuses signs, spaces and separators. A dash at 0 or missing means
            // no species. 100 is refused because a mix needs two parts.
            if (dash <= 0 || !int.TryParse(piece.AsSpan(dash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var percent) || percent is < 1 or > 99)
                return null;

            var species = piece[..dash];
            // Grit is taken as written. Every other part must read strictly and be neither water
            // nor an acid.
            if (species != Grit && (Read(items, species) is not { } part || part.Equals(items.Wet.Water) || items.Wet.Salts.IsAcid(part)))
                return null;

            parts.Add((species, percent));
        }

        var count = parts.Count;

        // The rebuilt spelling must equal the key, so unsorted parts or a percent written "05" are
        // turned away, and each mix has one key. Repeated parts would still sort and match, so the
        // distinct count is needed as well.
        if (count is < 2 or > MostInMix || parts.Sum(p => p.Percent) != 100 || string.Join('_', parts.OrderBy(p => p.Species, StringComparer.Ordinal).Select(p => FormattableString.Invariant($"{p.Species}-{p.Percent}"))) != text || parts.Select(p => p.Species).Distinct(StringComparer.Ordinal).Count() != parts.Count)
            return null;

        // A key with grit holds no ore. Otherwise the first ore part in key order, which is
        // ordinal, is the one whose entry also carries grit's minerals below.
        var ore = parts.Any(p => p.Species == Grit) ? null : parts.Select(p => p.Species).FirstOrDefault(s => OreFor(items, s) != null);

        var most = parts.OrderByDescending(p => p.Percent).ThenBy(p => p.Species, StringComparer.Ordinal).First().Species;

        return new()
        {
            Key = MixedPrefix + text,
            Name = "Mixed grit, mostly " + (most == ore ? items[OreFor(items, ore)!].Name.ToLowerInvariant() : LookOf(items, most)),
            Kind = ItemKind.Product,

            // every part's minerals, deduplicated ordinally: grit's own for grit, the ore followed by grit's for the ore, the species itself otherwise
            Minerals = parts.SelectMany(p => p.Species == Grit ? GritMinerals(items) : p.Species == ore ? [p.Species, .. GritMinerals(items)] : [p.Species]).Distinct(StringComparer.Ordinal).ToList(),
            SolidShares = parts.Select(p => (p.Species, p.Percent / 100d)).ToList(),
            MixedOre = ore
        };
    }

    /// <summary>How a species reads in a listing, lowercase. A metal element reads as flakes of its metal's look, or as "metal flakes".
    /// Any other species reads as the name of the item that carries it, or of its ore, or of grit.</summary>
    public static string LookOf(ItemRegistry items, string species) =>
        Read(items, species) is { IsElement: true } formula && Bonding.IsMetal(formula.Parts[0].Element) ? (items.All.FirstOrDefault(i => i is { Kind: ItemKind.Metal, Material: not null } && i.Formula == species)?.Material.Look is { } look ? look.Replace(" metal", "", StringComparison.Ordinal).ToLowerInvariant() + " flakes" : "metal flakes") :
            items[ItemOf(items, species) ?? OreFor(items, species) ?? Grit].Name.ToLowerInvariant();

    /// <summary>The stocked material, ore or gangue that holds exactly this formula, or null. The item must be pure, not sold by the unit,
    /// not held in a vessel, not liquid, and not a mix.</summary>
    private static string? ExactItem(ItemRegistry items, Formula formula) => items.All
        .FirstOrDefault(i => i is { Kind: ItemKind.Material or ItemKind.Ore or ItemKind.Gangue, Purity: >= 1, UnitKg: 0, Vessel: null, Liquid: false, SolidShares: null } && i.Formula is { } text && ParseOf(items, text) is { } parsed && parsed.Equals(formula))?.Key;

    /// <summary>A species' formula, read strictly, or null. The text must be non-empty and no longer than <see cref="LongestFormula"/>,
    /// and it must parse. The formula may hold at most three parts, must be spelled exactly as its canonical form, and must bond.</summary>
    private static Formula? Read(ItemRegistry items, string text) =>
        text.Length is > 0 and <= LongestFormula && ParseOf(items, text) is { } formula && formula.Parts.Count <= 3 && Salts.Canonical(formula).ToString() == text && Bonding.Bonds(formula) is not null ? formula : null;

    /// <summary>The text parsed as a formula over the registry's elements, or null when it is not one.</summary>
    private static Formula? ParseOf(ItemRegistry items, string text) =>
        Substances.IsFormula(text, items.Elements) ? Formula.Parse(text, items.Elements) : null;

    /// <summary>The mineral parts grit carries: the registered grit's own, or the host rock when it names none.</summary>
    private static IReadOnlyList<string> GritMinerals(ItemRegistry items) =>
        items.Contains(Grit) && items[Grit].Minerals is { } own ? own : Substances.HostRock;

    /// <summary>The upper-case first letter (a colour word at the start of a name).</summary>
    private static string Capital(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>The result of sizing a pile. <c>Key</c> is the pile's item key, <c>Kg</c> the kilograms it carries, and <c>MineralKg</c>
    /// the kilograms of the ore it carries. <c>Most</c> is the species it holds most of, and <c>Ore</c> the ore species among its parts,
    /// or null.</summary>
    private readonly record struct Coming(string Key, double Kg, double MineralKg, string Most, string? Ore);
}
