/*
 * Holds an immutable name and key pair, compared by value as a record.
 */
namespace Brarato.Core.Items;

public sealed record PartTemplate(string Name, string Key);
