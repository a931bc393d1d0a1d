namespace Brarato.Core.Security;

/// <summary>
/// The signed body of a join ticket: which raid, which player (and optionally which ship and role),
/// when it expires (Unix seconds) and the single-use nonce.
/// </summary>
public sealed record JoinClaims(Guid RaidId, Guid PlayerId, Guid? ShipId = null, string? Role = null, long Exp = 0, string Nonce = "");
