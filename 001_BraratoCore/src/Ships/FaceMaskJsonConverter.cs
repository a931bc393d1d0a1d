/*
 * Converts a FaceMask to and from JSON. Read takes either one face name or an array of names,
 * parsing each with Parse and OR-ing them together. Write always emits an array of the set faces,
 * named by Direction.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brarato.Core.Ships;

/// <summary>
/// Reads a <see cref="FaceMask"/> from a single face name or from an array of face names.
/// Writing uses the array, matching checked files.
/// </summary>
public sealed class FaceMaskJsonConverter : JsonConverter<FaceMask>
{
    public override FaceMask Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
            return Parse(reader.GetString());
        if (reader.TokenType != JsonTokenType.StartArray)
            throw new JsonException("attachFaces must be an array of face names");

        var mask = FaceMask.None;
        // Reading stops at the closing bracket. A null element throws instead of being skipped,
        // and a repeated name just ORs the same bit again.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            mask |= Parse(reader.GetString() ?? throw new JsonException("null face"));
        return mask;
    }

    private static FaceMask Parse(string? s)
    {
        if (!Enum.TryParse(s, ignoreCase: true, out FaceMask f)) throw new JsonException($"unknown face '{s}'");
        return f;
    }

    public override void Write(Utf8JsonWriter writer, FaceMask value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        // Output order follows Directions.All, not the order read, so a mask holding NegZ and PosX
        // writes PosX first.
        foreach (Direction d in Directions.All)
            if ((value & d.ToMask()) != 0) writer.WriteStringValue(d.ToString());
        writer.WriteEndArray();
    }
}
