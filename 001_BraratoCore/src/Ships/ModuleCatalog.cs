using System.IO;
using System.Text.Json;

namespace Brarato.Core.Ships;

/// <summary>The module catalog — loaded from modules.json at startup.</summary>
public sealed class ModuleCatalog
{
    /// <summary>modules.json file name.</summary>
    public const string FileName = "modules.json";

    /// <summary>
    /// Keyed by module id; the constructor is the only writer, so the catalog is fixed after
    /// construction.
    /// </summary>
    private readonly Dictionary<string, ModuleDefinition> _byId;

    /// <summary>Read-only view (ids validated unique at load).</summary>
    public IReadOnlyCollection<ModuleDefinition> All => _byId.Values;
    /// <summary>Number of loaded modules.</summary>
    public int Count => _byId.Count;

    /// <summary>Hostile-input bound on footprint bounds.</summary>
    public Int3 MaxBounds { get; init; } = new Int3(64, 32, 96);

    /// <summary>Builds the catalog from definitions; throws on invalid size or duplicate ids.</summary>
    public ModuleCatalog(IEnumerable<ModuleDefinition> modules, int maxModules = 256, float cellSize = 2.5f)
    {
        // The ordinal comparer makes ids case-sensitive and culture-independent, so "Hull" and
        // "hull" are different modules.
        _byId = new Dictionary<string, ModuleDefinition>(StringComparer.Ordinal);
        // Any invalid entry throws from inside the loop, so a bad list never yields a partly built
        // catalog.
        foreach (var m in modules)
        {
            // Every axis must be at least 1; zero or negative sizes are rejected before the id is
            // checked.
            if (m.Size.X < 1 || m.Size.Y < 1 || m.Size.Z < 1)
                throw new InvalidDataException($"module '{m.Id}' has invalid size {m.Size}");
            // A duplicate throws instead of overwriting, so the first definition is never silently
            // replaced.
            if (!_byId.TryAdd(m.Id, m))
                throw new InvalidDataException($"duplicate module id '{m.Id}'");
        }

        // Stored as given; Parse is what substitutes defaults for non-positive file values.
        MaxModules = maxModules;
        CellSize = cellSize;
    }

    /// <summary>Maximum module count.</summary>
    public int MaxModules { get; }

    /// <summary>Real-unit size of one module cell.</summary>
    public float CellSize { get; }

    /// <summary>Looks up a module by id.</summary>
    public ModuleDefinition Get(string id)
        => _byId.TryGetValue(id, out var m)
            ? m
            : throw new KeyNotFoundException($"unknown module '{id}'");

    /// <summary>Tries to find a module by id.</summary>
    public bool TryGet(string id, out ModuleDefinition module) => _byId.TryGetValue(id, out module!);
    /// <summary>Whether a module id exists.</summary>
    public bool Contains(string id) => _byId.ContainsKey(id);

    /// <summary>
    /// A missing MaxBounds deserializes to null, and missing numbers to 0, so Parse can tell absent
    /// from authored.
    /// </summary>
    private sealed record CatalogFile(int FormatVersion, float CellSize, int MaxModules,
        List<ModuleDefinition> Modules, Int3? MaxBounds = null);

    /// <summary>Parses modules.json; throws <see cref="InvalidDataException" /> on empty input.</summary>
    public static ModuleCatalog Parse(string json)
    {
        // A JSON null document deserializes to null and is reported as an empty catalog.
        var file = JsonSerializer.Deserialize<CatalogFile>(json, BraratoJson.Options)
                   ?? throw new InvalidDataException("empty modules.json");
        // Zero or negative MaxModules and CellSize fall back to 256 and 2.5. MaxBounds is replaced
        // whole unless all three axes are positive, so (64, 0, 96) becomes (64, 32, 96).
        return new ModuleCatalog(file.Modules,
            file.MaxModules > 0 ? file.MaxModules : 256,
            file.CellSize > 0 ? file.CellSize : 2.5f)
        {
            MaxBounds = file.MaxBounds is { X: > 0, Y: > 0, Z: > 0 } mb ? mb : new Int3(64, 32, 96),
        };
    }

    /// <summary>Loads modules.json from the given content directory.</summary>
    public static ModuleCatalog Load(string contentDir)
        => Parse(File.ReadAllText(Path.Combine(contentDir, FileName)));

    /// <summary>Loads modules.json from the standard content location.</summary>
    public static ModuleCatalog LoadDefault() => Load(ContentLocator.FindContentDirectory());
}

/// <summary>Locates the /content directory: the BRARATO_CONTENT_DIR env var wins when it holds modules.json, then falls back to walking up from the base directory and the working directory.</summary>
public static class ContentLocator
{
    /// <summary>Environment variable consulted first.</summary>
    public const string EnvVar = "BRARATO_CONTENT_DIR";

    /// <summary>Resolves and validates the /content directory, throwing when unresolvable.</summary>
    public static string FindContentDirectory()
    {
        var env = Environment.GetEnvironmentVariable(EnvVar);
        // The variable wins only when its folder actually holds modules.json; otherwise the search
        // continues silently.
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(Path.Combine(env, ModuleCatalog.FileName))) return env;
        // The base directory is searched before the working directory, and the first match ends
        // the search.
        foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            // Parent is null at the filesystem root, which ends each upward walk.
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                // At each level a "content" child is checked, so the folder may sit beside any
                // ancestor.
                var candidate = Path.Combine(dir.FullName, "content");
                if (File.Exists(Path.Combine(candidate, ModuleCatalog.FileName))) return candidate;
            }
        }
        // Reached only when the variable and both upward walks all fail; the message names the
        // variable to set.
        throw new DirectoryNotFoundException(
            $"content/{ModuleCatalog.FileName} not found above {AppContext.BaseDirectory}; set {EnvVar}");
    }
}
