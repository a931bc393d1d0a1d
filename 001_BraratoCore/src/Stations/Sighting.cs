using System.Text.Json.Serialization;

namespace Brarato.Core.Stations;

/// <summary>One sighting, as kept and as written; <paramref name="Item"/> is what it was kept under.</summary>
public sealed record Sighting(SightKind Kind, string Item, double TemperatureC,
    string Other = "", string Text = "");
