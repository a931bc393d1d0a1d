using System.Globalization;

namespace Brarato.Core.Items;

/// <summary>
/// Keys follow the order of Bands, so reordering the table changes every key and how stored keys
/// parse.
/// </summary>
public static class OilMix
{
    public const string Prefix = "ooze_mixed_";

    /// <summary>
    /// (key, name stem, name, fewest chains, most chains) per band.
    /// </summary>
    public static readonly (string Key, string Stem, string Name, int MinChains, int MaxChains)[] Bands =
    {
        ("ooze_light", "Lt", "light oil", 5, 10),
        ("ooze_lamp", "Lm", "lamp oil", 11, 16),
        ("ooze_heavy", "Hv", "heavy oil", 17, 25),
        ("ooze_tar", "Tr", "tar", 26, 40),
    };

    /// <summary>The mix's key: tens of percent per band.</summary>
    public static string Key(IReadOnlyList<double> bandKg)
    {
        // bandKg needs one entry per band, in Bands order.
        double total = bandKg.Sum();
        double[] tenths = bandKg.Select(kg => kg / total * 10).ToArray();
        int[] whole = tenths.Select(t => (int)Math.Floor(t)).ToArray();

        // Ten tenths to place. The fraction of a band's tenths is how much
        // of it the mix got: round that down and the band it came out of
        // has it to give back.
        int left = 10 - whole.Sum();
        // Ties go to the earlier band because the sort is stable. For 1, 1, 1 and 0 kg, each band
        // gets 3.33 tenths and floors to 3, so light takes the spare tenth:
        // ooze_mixed_Lt40_Lm30_Hv30.
        foreach (int b in Enumerable.Range(0, Bands.Length)
                                    .OrderByDescending(b => tenths[b] - whole[b])
                                    .Take(left))
            whole[b]++;

        // Empty bands are left out of the key.
        return Prefix + string.Join('_', Enumerable.Range(0, Bands.Length)
                                                   .Where(b => whole[b] > 0)
                                                   .Select(b => string.Create(CultureInfo.InvariantCulture,
                                                                              $"{Bands[b].Stem}{whole[b] * 10}")));
    }

    /// <summary>
    /// A key's share vector, or null for anything the writer wouldn't have
    /// produced.
    /// </summary>
    public static double[]? Parse(string key)
    {
        if (!key.StartsWith(Prefix, StringComparison.Ordinal))
            return null;

        var shares = new double[Bands.Length];
        foreach (string part in key[Prefix.Length..].Split('_'))
        {
            int b = Array.FindIndex(Bands, band => part.StartsWith(band.Stem, StringComparison.Ordinal));
            // NumberStyles.None rejects signs and spaces, and an empty part matches no stem.
            if (b < 0 || !int.TryParse(part.AsSpan(Bands[b].Stem.Length),
                                       NumberStyles.None,
                                       CultureInfo.InvariantCulture,
                                       out int tens))
                return null;

            // The digits are percent. Rebuilding the key rejects parts that are out of order,
            // repeated or zero-padded, or that don't sum to 100: Lt50_Lm40 rebuilds as Lt60_Lm40.
            shares[b] = tens / 100.0;
        }

        // No band may hold more than nine tenths of a mix.
        return Key(shares) == key && shares.All(s => s <= 0.9) ? shares : null;
    }

    /// <summary>
    /// The mix's name: 'Murky oil, mostly' plus the band with the biggest
    /// share.
    /// </summary>
    public static string Name(IReadOnlyList<double> shares)
    {
        // On a tie, MaxBy keeps the band listed first.
        int b = Enumerable.Range(0, Bands.Length).MaxBy(b => shares[b]);
        return "Murky oil, mostly " + Bands[b].Name;
    }

    /// <summary>
    /// The chain range of a mix: from the lightest band's fewest to the
    /// heaviest band's most, with each band present and its share.
    /// </summary>
    public static ChainRange Chains(IReadOnlyList<double> shares) =>
        new()
        {
            Min = Enumerable.Range(0, Bands.Length).Where(b => shares[b] > 0)
                            .Select(b => Bands[b].MinChains).DefaultIfEmpty(Bands[0].MinChains).Min(),
            Max = Enumerable.Range(0, Bands.Length).Where(b => shares[b] > 0)
                            .Select(b => Bands[b].MaxChains).DefaultIfEmpty(Bands[^1].MaxChains).Max(),
            Bands = [.. Enumerable.Range(0, Bands.Length)
                                      .Where(b => shares[b] > 0)
                                      .Select(b => (Bands[b].MinChains, Bands[b].MaxChains, shares[b]))],
        };
}
