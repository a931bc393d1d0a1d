using Brarato.Core.Elements;

namespace Brarato.Core.Chemistry;

/// <summary>A compound of two elements together with its properties.</summary>
public sealed record CheckedCompound(Element A, Element B, CompoundProperties Properties);
