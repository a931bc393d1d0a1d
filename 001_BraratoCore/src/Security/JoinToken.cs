using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Brarato.Core.Contracts;

namespace Brarato.Core.Security;

/// <summary>
/// Single-use raid join tickets, minted by the Players service and verified by raid-server. HMAC is the
/// only broker between them: raid-server needs no DB or network call to know a ticket is genuine, and the
/// signed claims alone decide what a pilot may take into a raid.
///
/// Wire format: <c>{base64url(claimsJson)}.{base64url(hmacSha256(claimsB64, secret))}</c>. Deliberately not
/// a third-party JWT library — the surface here is <i>small enough to audit</i>.
/// </summary>
public static class JoinToken
{
    public const string SecretEnvVar = "BRARATO_RAID_TICKET_SECRET";
    public static readonly TimeSpan ClockSkew = TimeSpan.FromSeconds(30);

    /// <summary>
    /// 16 random bytes encode to 22 base64url characters once the padding is trimmed.
    /// </summary>
    public static string NewNonce() => Base64Url(RandomNumberGenerator.GetBytes(16));

    public static string Create(JoinClaims claims, byte[] secret)
    {
        if (secret.Length < 16)
            throw new ArgumentException("join token secret must be at least 16 bytes", nameof(secret));
        var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims, BraratoJson.Options));
        return payload + "." + Base64Url(Sign(payload, secret));
    }

    public static string Create(JoinClaims claims, string secret) => Create(claims, Encoding.UTF8.GetBytes(secret));

    /// <summary>Verify signature + expiry. Does NOT check raid binding or nonce — use Validate().</summary>
    public static JoinTokenError TryRead(string? token, byte[] secret, DateTimeOffset now,
        out JoinClaims? claims)
    {
        claims = null;
        // The length cap bounds decoding and hashing work before anything is checked.
        if (string.IsNullOrEmpty(token) || token.Length > 4096) return JoinTokenError.Malformed;

        int dot = token.IndexOf('.');
        // Exactly one dot is allowed, with a non-empty part on each side.
        if (dot <= 0 || dot != token.LastIndexOf('.') || dot == token.Length - 1)
            return JoinTokenError.Malformed;

        var payload = token[..dot];
        byte[] sig, body;
        // Both decodes report bad input as FormatException, so any encoding fault is Malformed.
        try { sig = FromBase64Url(token[(dot + 1)..]); body = FromBase64Url(payload); }
        catch (FormatException) { return JoinTokenError.Malformed; }

        // The signature is checked before the JSON is parsed, so unsigned input never reaches the
        // deserializer. Digests of different lengths simply compare unequal.
        if (!CryptographicOperations.FixedTimeEquals(sig, Sign(payload, secret)))
            return JoinTokenError.BadSignature;

        try { claims = JsonSerializer.Deserialize<JoinClaims>(body, BraratoJson.Options); }
        catch (JsonException) { return JoinTokenError.Malformed; }
        // An empty nonce is refused because the nonce is the single-use key.
        if (claims is null || string.IsNullOrEmpty(claims.Nonce))
        {
            claims = null;
            return JoinTokenError.Malformed;
        }

        // A ticket expiring at 12:00:00 is still accepted at 12:00:30 and rejected after that.
        if (DateTimeOffset.FromUnixTimeSeconds(claims.Exp) + ClockSkew < now) return JoinTokenError.Expired;
        return JoinTokenError.None;
    }

    /// <summary>Full verification for raid-server: signature, expiry, raid binding, one-shot nonce.</summary>
    public static JoinTokenError Validate(string? token, byte[] secret, DateTimeOffset now,
        Guid expectedRaidId, NonceCache nonces, out JoinClaims? claims)
    {
        var error = TryRead(token, secret, now, out claims);
        if (error != JoinTokenError.None) return error;

        // The raid binding is checked before the nonce is consumed, so a ticket shown to the wrong
        // raid does not spend its nonce here.
        if (claims!.RaidId != expectedRaidId) return JoinTokenError.WrongRaid;

        // Hold the nonce until just past expiry — a replay of a spent ticket dies.
        var expiresAt = DateTimeOffset.FromUnixTimeSeconds(claims.Exp) + ClockSkew;
        // TryAdd is atomic, so if two connections present the same ticket at once, only one
        // succeeds.
        if (!nonces.TryConsume(claims.Nonce, expiresAt, now)) return JoinTokenError.NonceReused;
        return JoinTokenError.None;
    }

    /// <summary>
    /// The HMAC covers the base64url text as received, not the decoded bytes, so both sides hash
    /// the same characters.
    /// </summary>
    static byte[] Sign(string payload, byte[] secret) => HMACSHA256.HashData(secret, Encoding.ASCII.GetBytes(payload));

    public static string Base64Url(ReadOnlySpan<byte> data)
        => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string s)
    {
        // Only the alphabet that Base64Url emits is accepted. Standard base64 characters and
        // padding are rejected.
        if (s.Contains('+') || s.Contains('/') || s.Contains('=')) throw new FormatException("not base64url");
        var padded = s.Replace('-', '+').Replace('_', '/');
        // A length of 1 mod 4 cannot come from whole bytes.
        switch (padded.Length % 4)
        {
            case 0: break;
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
            default: throw new FormatException("bad base64url length");
        }
        return Convert.FromBase64String(padded);
    }
}

/// <summary>
/// Single-use nonce ledger. In-memory is correct for raid-server: each daemon holds only the tickets minted
/// for ITS OWN raid, so "seen this nonce" already means "another connection with the same ticket". Entries
/// live until just past the ticket's expiry and are purged periodically, so the set self-bounds.
/// </summary>
public sealed class NonceCache
{
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> _seen = new(StringComparer.Ordinal);
    long _ops;

    /// <returns>False if the nonce was already consumed.</returns>
    public bool TryConsume(string nonce, DateTimeOffset expiresAt, DateTimeOffset now)
    {
        // The counter is shared across threads, so every 256th consume triggers a purge.
        if (Interlocked.Increment(ref _ops) % 256 == 0) Purge(now);
        return _seen.TryAdd(nonce, expiresAt);
    }

    public void Purge(DateTimeOffset now)
    {
        // ConcurrentDictionary tolerates removal while it is being enumerated.
        foreach (var kv in _seen)
            if (kv.Value < now) _seen.TryRemove(kv.Key, out _);
    }

    public int Count => _seen.Count;
}
