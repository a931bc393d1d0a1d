/*
 * Immutable value holding a bridge position, avenue flag and span.
 */
namespace Brarato.Core.World.Generation;

public readonly record struct SquareBridge(float X, float Z, bool Avenue, int Span);
