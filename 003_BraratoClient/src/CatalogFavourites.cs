using System;
using System.Collections.Generic;
using Brarato.Core.Blueprints.Catalog;
using Godot;

namespace Brarato.Client;

/// <summary>
/// What the account kept per commander in the catalog: its favourites and its recently built blueprints, saved in
/// user://catalog.json.
/// </summary>
public sealed class CatalogFavourites
{
    /// <summary>Where the favourites and the recents are kept, in the user's own space.</summary>
    private const string Path = "user://catalog.json";

    /// <summary>
    /// Whether they are kept on disk at all. On by default.
    /// </summary>
    public static bool KeptOnDisk { get; set; } = true;

    /// <summary>The kept set, loaded once.</summary>
    private CatalogKept _kept;

    /// <summary>Bumped whenever the favourites change — what the catalog's area checks to refresh the lists.</summary>
    public int Version { get; private set; }

    /// <summary>The kept set, read from disk the first time, or empty when it is not kept on disk.</summary>
    private CatalogKept Kept => _kept ??= KeptOnDisk ? Read() : new CatalogKept();

    /// <summary>The commander's favourites.</summary>
    public IReadOnlyList<string> Favourites(string character) => Kept.Favourites(character);

    /// <summary>The commander's recently built blueprints.</summary>
    public IReadOnlyList<string> Recent(string character) => Kept.Recent(character);

    /// <summary>Whether a blueprint is one of the commander's favourites.</summary>
    public bool IsFavourite(string character, string key) => Kept.IsFavourite(character, key);

    /// <summary>Marks a blueprint a commander's favourite, or unmarks it.</summary>
    public void ToggleFavourite(string character, string key)
    {
        // Going through Kept loads the file first, so the change lands on what was saved instead
        // of replacing it.
        Kept.ToggleFavourite(character, key);
        Changed();
    }

    /// <summary>Notes a blueprint the commander built.</summary>
    public void Built(string character, string key)
    {
        Kept.Built(character, key);
        Changed();
    }

    private void Changed()
    {
        // Bumped before the disk check, so the view refreshes even when nothing is kept on disk.
        Version++;
        if (!KeptOnDisk)
            return;
        try
        {
            // Write mode empties the file, so every change rewrites the whole kept set; a null
            // from Open skips the write.
            using var file = FileAccess.Open(Path, FileAccess.ModeFlags.Write);
            file?.StoreString(Kept.ToJson());
        }
        catch (Exception exception)
        {
            // Only warns: the change stays in memory, and the next change writes everything again.
            GD.PushWarning($"The catalog's favourites couldn't be kept: {exception.Message}");
        }
    }

    private static CatalogKept Read()
    {
        if (!FileAccess.FileExists(Path))
            return new CatalogKept();
        using var file = FileAccess.Open(Path, FileAccess.ModeFlags.Read);
        // A file that exists but can't be opened hands null to FromJson.
        return CatalogKept.FromJson(file?.GetAsText());
    }
}
