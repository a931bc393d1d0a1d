namespace Brarato.Core.Items;

/// <summary>The shape templates you've saved.</summary>
public sealed class PartTemplates
{
	/// <summary>How many you can have at once.</summary>
	public const int MaxTemplates = 60;

	/// <summary>The longest a template's name can be, in letters.</summary>
	public const int MaxNameLength = 40;

	/// <summary>
	/// Kept in save order; names are stored cleaned and unique regardless of case.
	/// </summary>
	private readonly List<PartTemplate> _templates = new();

	/// <summary>An empty set.</summary>
	public PartTemplates()
	{
	}
  
	/// <summary>Whatever's saved in a file, keeping valid entries up to the limit.</summary>
	public PartTemplates(IEnumerable<PartTemplate> saved)
	{
		foreach (var template in saved)
		{
			var name = CleanName(template.Name);
			// Entries are taken in file order, so those past the limit, and those whose name
			// repeats an earlier one in any case, are dropped. Names that are empty or too long
			// once cleaned are dropped too.
			if (_templates.Count < MaxTemplates
				&& LengthOf(name) is > 0 and <= MaxNameLength
				&& Find(name) is null)
			{
				_templates.Add(template with { Name = name });
			}
		}
	}

	/// <summary>Saved templates.</summary>
	public IReadOnlyList<PartTemplate> All => _templates;

	/// <summary>How many you have.</summary>
	public int Count => _templates.Count;

	/// <summary>The name without control characters or blanks around it.</summary>
	public static string CleanName(string name)
	=> new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim();

	/// <summary>How many characters a name counts for, so an astral letter counts as one.</summary>
	public static int LengthOf(string name) => name.EnumerateRunes().Count();

	/// <summary>The template with this name, ignoring upper and lower case.</summary>
	public PartTemplate? Find(string name)
	{
		var clean = CleanName(name);
		return _templates.Find(t => string.Equals(t.Name, clean, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>Saves a shape under a name, replacing one with that name if there is one.</summary>
	/// <returns>Why it can't be saved, or <see langword="null"/> when it is.</returns>
	public string? Save(string name, OutlinePattern pattern, Func<OutlinePattern, string?>? check = null)
	{
		var clean = CleanName(name);
		// A name made only of blanks or control characters is empty by now.
		if (clean.Length == 0)
			return "Name it first: the name is how you find it again.";
		// Counted in runes, so forty emoji pass although their string length is eighty.
		if (LengthOf(clean) > MaxNameLength)
			return $"Give the template a name of up to {MaxNameLength} letters.";
		if (pattern.IsPlain)
			return "That's the built-in shape: change something first.";

		var index = _templates.FindIndex(t => string.Equals(t.Name, clean, StringComparison.OrdinalIgnoreCase));
		// Replacing an existing name needs no free slot, so the cap only blocks new names.
		if (index < 0 && _templates.Count >= MaxTemplates)
			return $"You have {MaxTemplates} templates saved: delete one first.";

		// A pattern whose key some template already has isn't checked again.
		if (!_templates.Any(t => t.Key == pattern.Key)
			&& (check ?? (p => p.Check())).Invoke(pattern) is { } problem)
			return problem;

		if (index >= 0)
			_templates[index] = new PartTemplate(clean, pattern.Key);
		else
			_templates.Add(new PartTemplate(clean, pattern.Key));
		return null;
	}

	/// <summary>Gives a template a new name.</summary>
	/// <returns>Why it can't be renamed, or <see langword="null"/> when it is.</returns>
	public string? Rename(string name, string newName)
	{
		var index = _templates.FindIndex(t => string.Equals(t.Name, CleanName(name), StringComparison.OrdinalIgnoreCase));
		if (index < 0)
			return "There's no template called \"" + CleanName(name) + "\".";

		var clean = CleanName(newName);
		if (LengthOf(clean) is > MaxNameLength or 0)
			return $"Give the template a name of up to {MaxNameLength} letters.";
		// The template's own entry doesn't count, so a name can be recased, like "Hook" to "HOOK".
		if (Find(clean) is { } other && !ReferenceEquals(other, _templates[index]))
			return "You already have a template called \"" + other.Name + "\".";

		// The key stays and the template keeps its place; only the name changes.
		_templates[index] = _templates[index] with { Name = clean };
		return null;
	}

	/// <summary>Removes a template by name.</summary>
	/// <returns>Whether there was one to remove.</returns>
	public bool Delete(string name)
	=> _templates.RemoveAll(t => string.Equals(t.Name, CleanName(name), StringComparison.OrdinalIgnoreCase)) > 0;
}
