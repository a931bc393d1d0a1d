using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarato.Core.Items;

/// <summary>
/// A colonist's saved blueprints for tools, and the rule for taking one.
///
/// A name is how you find one again in the talk's scroll, so names are honest: no two alike,
/// whatever their case.
/// </summary>
public sealed class ToolBlueprints
{
    /// <summary>How many one worker keeps at a time; this far, never a drawer full.</summary>
    public const int MaxBlueprints = 60;
    /// <summary>The longest name - a name reads on one talk row like an order's.</summary>
    public const int MaxNameLength = 40;

    private readonly List<ToolBlueprint> _blueprints = new();

    public ToolBlueprints() { }

    /// <summary>Restore a saved list on the way in. Anything not worth keeping - an empty key,
    /// a name that isn't a name, a duplicate name, a grab-bag thrown in the bottom - is dropped:
    /// what you load is what you may take.</summary>
    public ToolBlueprints(IEnumerable<ToolBlueprint> saved)
    {
        // Entries are taken in order: of two names that differ only in case, the first is kept,
        // and once the list holds MaxBlueprints every later entry is dropped.
        foreach (ToolBlueprint b in saved)
        {
            string name = PartTemplates.CleanName(b.Name);
            if (_blueprints.Count >= MaxBlueprints) continue;
            if (PartTemplates.LengthOf(name) is < 1 or > MaxNameLength) continue;
            if (Find(name) != null) continue;
            // A key is kept only if it is 1 to 2048 characters long.
            if (b.Key.Length is < 1 or > 2048) continue;
            // The stored name is the cleaned one, so a raw name that cleans to the same text still
            // finds it.
            _blueprints.Add(b with { Name = name });
        }
    }

    public IReadOnlyList<ToolBlueprint> All => _blueprints;
    public int Count => _blueprints.Count;

    /// <summary>
    /// The name is cleaned first and compared ignoring case; null when nothing matches.
    /// </summary>
    public ToolBlueprint Find(string name)
    {
        string clean = PartTemplates.CleanName(name);
        return _blueprints.Find(b => string.Equals(b.Name, clean, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Save (or overwrite) a blueprint under <paramref name="name"/>. Returns null if
    /// it went in, the reason if it didn't.
    ///
    /// <paramref name="check"/> is the game's answer to whether the place would take this order
    /// right now: consulted only for an order that no saved blueprint holds yet. A place that
    /// doesn't say takes its word.</summary>
    public string Save(string name, string key, Func<string, string> check = null)
    {
        string clean = PartTemplates.CleanName(name);
        if (clean.Length == 0) return "Name it first: the name is how you find it again.";
        if (PartTemplates.LengthOf(clean) > MaxNameLength)
            return $"Give the blueprint a name of up to {MaxNameLength} letters.";
        // A name already saved is an overwrite, so a full list still accepts it.
        int at = _blueprints.FindIndex(b => string.Equals(b.Name, clean, StringComparison.OrdinalIgnoreCase));
        if (at < 0 && _blueprints.Count >= MaxBlueprints)
            return $"You have {MaxBlueprints} blueprints saved: delete one first.";
        // An order already saved under some name needs no second look. Only one that would be
        // new gets asked.
        if (!_blueprints.Any(b => b.Key == key) && check?.Invoke(key) is { } refusal) return refusal;
        // An overwrite keeps its place in the list but takes the new spelling of the name.
        if (at is >= 0) _blueprints[at] = new ToolBlueprint(clean, key);
        else _blueprints.Add(new ToolBlueprint(clean, key));
        return null;
    }

    public string Rename(string name, string newName)
    {
        int at = _blueprints.FindIndex(b => string.Equals(b.Name, PartTemplates.CleanName(name), StringComparison.OrdinalIgnoreCase));
        if (at < 0) return "There's no blueprint called \"" + PartTemplates.CleanName(name) + "\".";
        string clean = PartTemplates.CleanName(newName);
        if (PartTemplates.LengthOf(clean) is < 1 or > MaxNameLength)
            return $"Give the blueprint a name of up to {MaxNameLength} letters.";
        var clash = Find(clean);
        // A name that differs only in case from the blueprint's own is allowed, since the clash is
        // then the same entry.
        if (clash != null && clash != _blueprints[at]) return "You already have a blueprint called \"" + clash.Name + "\".";
        _blueprints[at] = _blueprints[at] with { Name = clean };
        return null;
    }

    /// <summary>Returns false if there was no such blueprint - the person may have thrown the
    /// paper away already.</summary>
    public bool Delete(string name) =>
        _blueprints.RemoveAll(b => string.Equals(b.Name, PartTemplates.CleanName(name), StringComparison.OrdinalIgnoreCase)) > 0;
}
