/*
 * A single mould: what it casts, its kind, and remaining pours.
 */
namespace Brarato.Core.Items;

public sealed record Mould(
    string Casts,
    string What,
    MouldKind Kind,
    int PoursLeft);
