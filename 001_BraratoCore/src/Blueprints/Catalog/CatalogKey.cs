using System.Text;

namespace Brarato.Core.Blueprints.Catalog;

/// <summary>
/// The Starter Flight Catalog's keys: "cat:&lt;family&gt;;&lt;setting&gt;=&lt;value&gt;;…",
/// elements in the family's order, settings after, in theirs.  A key that doesn't
/// read against the catalog — wrong shape, a family the catalog doesn't have, a
/// setting it doesn't, a value it doesn't allow, a setting given twice, or just
/// too long — isn't a catalog design at all.
/// </summary>
public static class CatalogKey
{
	/// <summary>The prefix that makes a key the catalog's.</summary>
	public const string Prefix = "cat:";

	/// <summary>The longest a catalog key may be.</summary>
	public const int MostLength = 512;

	/// <summary>Whether a string is a catalog key's shape (without saying it reads).</summary>
	public static bool IsKey(string key) => key.StartsWith(Prefix, StringComparison.Ordinal);

	/// <summary>
	/// Reads a catalog key against the catalog: its family and its settings
	/// normalised — the catalog's defaults, the key's listed settings over them —
	/// or null.
	/// </summary>
	public static (CatalogFamily Family, IReadOnlyDictionary<string, string> Settings)? Parse(string key, CatalogData catalog)
	{
		if (!IsKey(key) || key.Length > MostLength)
		{
			return null;
		}

		// Split always yields at least one part, so parts[0] exists even for a bare "cat:".
		string[] parts = key[Prefix.Length..].Split(';');
		CatalogFamily? family = catalog.Family(parts[0]);
		if (family is null)
		{
			return null;
		}
		// Starting from the defaults lets a key omit any setting. Setting names compare
		// case-sensitively.
		Dictionary<string, string> settings = family.Settings.ToDictionary(s => s.Key, s => s.Default, StringComparer.Ordinal);
		HashSet<string> given = new(StringComparer.Ordinal);
		foreach (string setting in parts.Skip(1))
		{
			int equals = setting.IndexOf('=', StringComparison.Ordinal);
			// A part with no '=' (-1) or an empty name (0) is rejected. A trailing ';' leaves an
			// empty part, so "cat:wing;" fails.
			if (equals <= 0)
			{
				return null;
			}
			string name = setting[..equals];
			// Only the first '=' splits, so later ones stay in the value. An empty value still
			// goes to Allows.
			string value = setting[(equals + 1)..];
			CatalogSetting? declared = family.Setting(name);
			// Any duplicate setting rejects the whole key, even if both values are allowed.
			if (declared is null || !declared.Allows(value) || !given.Add(name))
			{
				return null;
			}
			settings[name] = value;
		}
		return (family, settings);
	}

	/// <summary>Formats a catalog key: its family, then a setting for each of the
	/// family's in its order — the key's, the catalog's default where it gave
	/// none.</summary>
	public static string Format(CatalogFamily family, IReadOnlyDictionary<string, string>? settings = null)
	{
		StringBuilder key = new(Prefix + family.Key);
		foreach (CatalogSetting setting in family.Settings)
		{
			// Every setting is written in the family's order. Keys meaning the same design
			// therefore format to the same string, whatever order or omissions they had.
			key.Append(';').Append(setting.Key).Append('=')
				.Append((settings?.GetValueOrDefault(setting.Key)) ?? setting.Default);
		}
		return key.ToString();
	}

	/// <summary>A key's canonical form, or null when it doesn't read against
	/// the catalog.</summary>
	public static string? Canonical(string key, CatalogData catalog) =>
		Parse(key, catalog) is var (family, settings) ? Format(family, settings) : null;

	/// <summary>The key of a family at a preset's settings.</summary>
	public static string Of(CatalogFamily family, CatalogPreset preset) =>
		Format(family, family.SettingsOf(preset));
}
