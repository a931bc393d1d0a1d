/*
 * Immutable record pairing a player's Guid with a name.
 */
namespace Brarato.Core.Contracts;

public sealed record PlayerDto(Guid Id, string Name);
