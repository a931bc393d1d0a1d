using System.Text.Json;
using System.Text.Json.Serialization;
using Brarato.Core.Ships;

namespace Brarato.Core.Content;

/// <summary>A ship blueprint plus naming/metadata; deserialized from .blueprint.json.</summary>
public sealed record BlueprintFile
{
    /// <summary>Stable id the blueprint is registered under.</summary>
    public required string Id { get; init; }

    /// <summary>Workshop/dock filter, e.g. "ship", "station", "starter".</summary>
    public string Kind { get; init; } = "starter";

    /// <summary>Owning faction id.</summary>
    public string? FactionId { get; init; }

    /// <summary>Free-form designer notes.</summary>
    public string Description { get; init; } = "";

    /// <summary>The actual blueprint.</summary>
    public required Blueprint Blueprint { get; init; }
}
