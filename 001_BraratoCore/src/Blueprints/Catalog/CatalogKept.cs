using System.Text.Json;

namespace Brarato.Core.Blueprints.Catalog;

/// <summary>
/// Per-character keeping of the Starter Flight Catalog's designs:
/// the designs you choose to keep — favourites — and the ones you've just
/// built, browsable back under Recent.
/// Each character keeps their own lists.
/// </summary>
public sealed class CatalogKept
{
	/// <summary>How many designs you can keep, per character: more than this and
	/// making another means taking one off the list, oldest first.</summary>
	public const int MostFavourites = 200;

	/// <summary>How many recently built designs are kept, per character.</summary>
	public const int MostRecent = 12;

	/// <summary>
	/// Character names are matched ignoring case, so names that differ only in case share one pair
	/// of lists.
	/// </summary>
	private readonly Dictionary<string, Lists> _characters = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>The keys a character keeps, the oldest favourited first.</summary>
	public IReadOnlyList<string> Favourites(string character) =>
		_characters.TryGetValue(character, out Lists? l) ? l.Favourites : [];

	/// <summary>The designs a character has only built, the most recent first.</summary>
	public IReadOnlyList<string> Recent(string character) =>
		_characters.TryGetValue(character, out Lists? l) ? l.Recent : [];

	/// <summary>Whether a character keeps a design as a favourite.</summary>
	public bool IsFavourite(string character, string key) => Favourites(character).Contains(key);

	/// <summary>Keeps or unkeeps a design for a character; keeps turn the
	/// character's oldest favourite off first once there are
	/// <see cref="MostFavourites"/> kept.  True when the design is kept.</summary>
	public bool ToggleFavourite(string character, string key)
	{
		Lists lists = Of(character);
		// A key already kept is removed instead. A key is only added when absent, so favourites
		// never hold duplicates.
		if (lists.Favourites.Remove(key))
		{
			return false;
		}

		// Dropping index 0 before adding keeps the count at most 200. With 200 kept, the 201st
		// pushes out the oldest.
		if (lists.Favourites.Count >= MostFavourites)
		{
			lists.Favourites.RemoveAt(0);
		}

		lists.Favourites.Add(key);
		return true;
	}

	/// <summary>Records a character's having built a design: it moves to the top
	/// of their recent list.</summary>
	public void Built(string character, string key)
	{
		Lists lists = Of(character);
		// Removing first means a rebuilt design moves to the front rather than appearing twice.
		lists.Recent.Remove(key);
		lists.Recent.Insert(0, key);
		// Only one key was inserted, so at most one is trimmed. A 13th entry drops index 12.
		if (lists.Recent.Count > MostRecent)
		{
			lists.Recent.RemoveRange(MostRecent, lists.Recent.Count - MostRecent);
		}
	}

	/// <summary>The whole thing as a UI-data envelope's JSON: each character's
	/// lists, the favourites in keeping order (oldest first), the lists sorted by
	/// character and serialised in the canonical style so a save's text changes
	/// exactly as much as its content does.</summary>
	public string ToJson() =>
		JsonSerializer.Serialize(
			_characters
				.Where(c => c.Value.Favourites.Count > 0 || c.Value.Recent.Count > 0)
				.OrderBy(c => c.Key, StringComparer.Ordinal)
				.ToDictionary(c => c.Key, c => c.Value),
			JsonOptions);

	/// <summary>Reads a kept-designs envelope.  Takes only non-empty keys,
	/// distinct and within the caps, each character's in their own order;
	/// malformed JSON keeps no design.</summary>
	public static CatalogKept FromJson(string json)
	{
		CatalogKept kept = new();
		if (string.IsNullOrWhiteSpace(json))
		{
			return kept;
		}

		try
		{
			// A JSON null document reads as no characters. A null entry for a character gives
			// empty lists at the next lines.
			Dictionary<string, Lists?> characters = JsonSerializer.Deserialize<Dictionary<string, Lists?>>(json, JsonOptions) ?? [];
			foreach ((string character, Lists? lists) in characters)
			{
				Lists char_ = kept.Of(character);
				// Distinct keeps each key's first place, so Take keeps the oldest 200 favourites
				// and, since Recent is newest first, the newest 12 recent designs.
				char_.Favourites.AddRange((lists?.Favourites ?? []).Where(k => !string.IsNullOrEmpty(k)).Distinct().Take(MostFavourites));
				char_.Recent.AddRange((lists?.Recent ?? []).Where(k => !string.IsNullOrEmpty(k)).Distinct().Take(MostRecent));
			}
		}
		catch (JsonException)
		{
			// Any malformed JSON discards the characters already read and returns an empty
			// instance.
			return new();
		}

		return kept;
	}

	/// <summary>
	/// Only writers create entries; the readers above return empty lists for unknown characters.
	/// </summary>
	private Lists Of(string character)
	{
		if (!_characters.TryGetValue(character, out Lists? lists))
		{
			lists = new();
			_characters[character] = lists;
		}
		return lists;
	}

	/// <summary>One character's two lists.</summary>
	private sealed class Lists
	{
		/// <summary>Favourites, in the order they're kept: oldest first.</summary>
		public List<string> Favourites { get; set; } = [];
		public List<string> Recent { get; set; } = [];
	}

	/// <summary>
	/// FromJson must use these same options, or the camel-case names "favourites" and "recent"
	/// won't match.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		WriteIndented = true,
	};
}
