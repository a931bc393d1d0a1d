using System.Text.Json;

namespace Brarato.Core.Players;

/// <summary>One kind of creature: its key and name, how it looks, what it carries, and its size.</summary>
public sealed record CreatureKind
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public required CreatureLook Look { get; init; }
    /// <summary>The item it carries as a weapon, or null for none.</summary>
    public string? Weapon { get; init; }
    public required double HeightM { get; init; }
    public required double LengthM { get; init; }
    public required double WidthM { get; init; }
}

/// <summary>The kinds of creature, in the order their ids number them, read from the embedded data.</summary>
public sealed class CreatureCatalog
{
    private const string DefaultResourceName = "Brarato.Data.creatures.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private sealed record CreatureFile
    {
        public required IReadOnlyList<CreatureKind> Kinds { get; init; }
    }

    private CreatureCatalog(IReadOnlyList<CreatureKind> kinds) => Kinds = kinds;

    public IReadOnlyList<CreatureKind> Kinds { get; }

    public static CreatureCatalog LoadDefault()
    {
        using var stream = typeof(CreatureCatalog).Assembly.GetManifestResourceStream(DefaultResourceName)
            ?? throw new InvalidOperationException($"The embedded resource '{DefaultResourceName}' is missing.");
        var file = JsonSerializer.Deserialize<CreatureFile>(stream, JsonOptions)
            ?? throw new InvalidDataException("The creature data is empty.");
        return new CreatureCatalog(file.Kinds);
    }
}
