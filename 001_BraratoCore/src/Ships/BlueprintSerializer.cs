using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Brarato.Core.Ships;

/// <summary>Reads and writes blueprints, migrating older files on load.</summary>
public static class BlueprintSerializer
{
    /// <summary>
    /// Version step n to n+1, keyed by the version it upgrades. Version 0 predates the revision
    /// counter, so such a file gets revision 1 when it carries none.
    /// </summary>
    private static readonly Dictionary<int, Action<JsonObject>> Migrations = new()
    {
        [0] = static o => o["revision"] ??= 1,
    };

    public static string Serialize(Blueprint bp, bool indented = false) =>
        BraratoJson.Serialize(bp, indented);

    /// <summary>
    /// Comments and trailing commas are accepted. A root that is not an object, including a literal
    /// null, throws JsonException.
    /// </summary>
    public static Blueprint Deserialize(string json) =>
        FromNode(JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject
            ?? throw new JsonException("blueprint must be a JSON object"));

    /// <summary>Migrates then deserializes, for when a caller already holds the parsed node.</summary>
    public static Blueprint FromNode(JsonObject node)
    {
        // This runs before the hull default and deserialization, so both see the current format.
        Migrate(node);
        // A blueprint with no declared hull shaping is a v1 full-room ship.
        if (!node.ContainsKey("hullShaping") && !node.ContainsKey("HullShaping")) node["hullShaping"] = "Full";
        return node.Deserialize<Blueprint>(BraratoJson.Options) ?? throw new JsonException("null blueprint");
    }

    /// <summary>
    /// Upgrades an older file to the current format one version at a time, reading the version
    /// from "formatVersion" or else "FormatVersion" and storing it under "formatVersion".
    /// </summary>
    public static void Migrate(JsonObject node)
    {
        string? key = node.ContainsKey("formatVersion") ? "formatVersion"
            : node.ContainsKey("FormatVersion") ? "FormatVersion" : null;
        // A file with no version is version 0: it gets revision 1 unless it already has one, and
        // then formatVersion 1.
        int v = key is not null ? node[key]!.GetValue<int>() : 0;
        // A version above 1 is refused before any step runs.
        if (v > 1)
            throw new NotSupportedException($"blueprint format {v} is newer than supported 1");
        while (v < 1)
        {
            // A version with no registered step passes through unchanged.
            if (Migrations.TryGetValue(v, out Action<JsonObject>? step)) step(node);
            v++;
        }
        // The PascalCase key is removed so the version is stored once, under the lower-case name.
        if (key is not null && key != "formatVersion") node.Remove(key);
        node["formatVersion"] = v;
    }
}
