// Stand-in for the ship-raid game's HTTP API server, which is not in the code: start-up, auth and helpers.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brarato.Core;
using Brarato.Core.Content;
using Brarato.Core.Ships;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Brarato.GameApi;

/// <summary>A handler's answer: status, JSON body, and an ETag when the resource has one.</summary>
public sealed record R(int Status, JsonNode? Body, string? ETag = null);

/// <summary>One request: the signed-in player, its JSON body and route values.</summary>
public sealed record Ctx(HttpContext Http, Player P, JsonObject B)
{
    public string Route(string key) => Http.Request.RouteValues[key]?.ToString() ?? "";
    public Guid RouteId(string key = "id") => Guid.TryParse(Route(key), out var g) ? g : Guid.Empty;
    public string? Query(string key) => Http.Request.Query.TryGetValue(key, out var v) ? v.ToString() : null;
    public string? Str(string key) => Host.Str(B, key);
    public int Int(string key, int fallback = 0) => Host.Int(B, key, fallback);
}

public static class GameApiHost
{
    public const string DefaultUrl = "http://127.0.0.1:5281";

    /// <summary>The API on the urls from --urls or ASPNETCORE_URLS, else <see cref="DefaultUrl"/>.</summary>
    public static WebApplication Build(string[] args, GameContent? content = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(DefaultUrl);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var secret = Environment.GetEnvironmentVariable("BRARATO_RAID_TICKET_SECRET");
        var store = new Store
        {
            Content = content ?? GameContent.Load(ContentDir()),
            // The raid server falls back to the same dev secret and key when these are unset.
            TicketSecret = string.IsNullOrEmpty(secret) ? "dev-insecure-raid-ticket-secret" : secret,
            ServerKey = Environment.GetEnvironmentVariable("BRARATO_SERVER_KEY") is { Length: > 0 } k ? k : "dev-server-key",
        };
        foreach (var n in (Environment.GetEnvironmentVariable("BRARATO_STAFF") ?? "admin").Split(',', StringSplitOptions.RemoveEmptyEntries))
            store.StaffNames.Add(n.Trim());
        foreach (var s in store.Content.Sectors.Values)
            store.Influence[s.Id] = s.Influence.ToDictionary(kv => kv.Key, kv => kv.Value);
        var h = new Host(app, store);
        Auth.Map(h);
        Economy.Map(h);
        Social.Map(h);
        Lobby.Map(h);
        Ops.Map(h);
        return app;
    }

    /// <summary>BRARATO_CONTENT_DIR, else 004_BraratoGame/content above this program or the working folder.</summary>
    public static string ContentDir()
    {
        if (Environment.GetEnvironmentVariable(ContentLocator.EnvVar) is { Length: > 0 } env) return env;
        foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                var c = Path.Combine(dir.FullName, "004_BraratoGame", "content");
                if (File.Exists(Path.Combine(c, "modules.json"))) return c;
            }
        return ContentLocator.FindContentDirectory();
    }
}

public sealed class Host(WebApplication app, Store store)
{
    public readonly Store S = store;

    /// <summary>A signed-in route: 401 without a valid access token; runs under the store's lock.
    /// An Idempotency-Key replays the first answer.</summary>
    public void Map(string method, string pattern, Func<Ctx, R> f) =>
        app.MapMethods(pattern, [method], async (HttpContext c) =>
        {
            var body = await Body(c);
            R r;
            lock (S.Lock)
            {
                var p = Auth.Player(S, c);
                if (p is null) r = Err(401, "unauthorized", "Sign in first.");
                else if (p.Banned) r = Err(403, "account_banned", "Account banned.");
                else
                {
                    var key = c.Request.Headers["Idempotency-Key"].ToString();
                    var idem = key.Length > 0 ? $"{p.Id}:{key}" : null;
                    if (idem != null && S.Idempotent.TryGetValue(idem, out var seen))
                        r = new R((int)seen["status"]!, seen["body"]?.DeepClone());
                    else
                    {
                        p.Seen = DateTimeOffset.UtcNow;
                        r = f(new Ctx(c, p, body));
                        if (idem != null) S.Idempotent[idem] = new JsonObject { ["status"] = r.Status, ["body"] = r.Body?.DeepClone() };
                    }
                }
            }
            return Write(c, r);
        });

    /// <summary>A route without a player (auth and the raid server's internal calls).</summary>
    public void MapOpen(string method, string pattern, Func<HttpContext, JsonObject, R> f) =>
        app.MapMethods(pattern, [method], async (HttpContext c) =>
        {
            var body = await Body(c);
            R r;
            lock (S.Lock) r = f(c, body);
            return Write(c, r);
        });

    static async Task<JsonObject> Body(HttpContext c)
    {
        using var reader = new StreamReader(c.Request.Body);
        var text = await reader.ReadToEndAsync();
        try { return text.Length > 0 && JsonNode.Parse(text) is JsonObject o ? o : new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    static IResult Write(HttpContext c, R r)
    {
        if (r.ETag != null)
        {
            c.Response.Headers.ETag = r.ETag;
            if (c.Request.Headers.IfNoneMatch.ToString() == r.ETag) return Results.StatusCode(304);
        }
        if (r.Body is null) return Results.StatusCode(r.Status);
        return Results.Text(r.Body.ToJsonString(), r.Status >= 400 ? "application/problem+json" : "application/json",
            Encoding.UTF8, r.Status);
    }

    // ---- answers ----

    public static R Ok(JsonNode? body) => new(200, body ?? new JsonObject());
    public static R None => new(204, null);

    /// <summary>A problem-details reply carrying the client's error code.</summary>
    public static R Err(int status, string code, string? detail = null, JsonArray? issues = null)
    {
        var o = new JsonObject { ["status"] = status, ["code"] = code, ["title"] = code.Replace('_', ' '), ["detail"] = detail ?? code };
        if (issues != null) o["issues"] = issues;
        return new R(status, o);
    }

    public static R NotFound(string what) => Err(404, what + "_not_found", what.Replace('_', ' ') + " not found");

    // ---- JSON reading, case-insensitive like the client ----

    public static JsonNode? Get(JsonNode? n, string key)
    {
        if (n is JsonObject o)
            foreach (var (k, v) in o)
                if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return v;
        return null;
    }

    public static string? Str(JsonNode? n, string key) => Get(n, key) switch
    {
        null => null,
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        var v => v.ToJsonString().Trim('"'),
    };

    public static int Int(JsonNode? n, string key, int fallback = 0)
        => double.TryParse(Str(n, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (int)d : fallback;

    public static Guid? Id(JsonNode? n, string key) => Guid.TryParse(Str(n, key), out var g) ? g : null;

    public static JsonNode? ToNode(object? value) => JsonNode.Parse(BraratoJson.Serialize(value));

    public static string Time(DateTimeOffset t) => t.ToString("O", CultureInfo.InvariantCulture);
}

public static class Auth
{
    static readonly TimeSpan AccessLife = TimeSpan.FromMinutes(15);
    const int MaxFailures = 5;
    static readonly TimeSpan LockTime = TimeSpan.FromMinutes(5);

    public static void Map(Host h)
    {
        var s = h.S;
        h.MapOpen("POST", "api/auth/register", (_, b) =>
        {
            var name = Host.Str(b, "username")?.Trim() ?? "";
            var password = Host.Str(b, "password") ?? "";
            if (name.Length == 0 || password.Length == 0) return Host.Err(400, "invalid_request", "Callsign and password are required.");
            if (s.ByName(name) != null) return Host.Err(409, "username_taken");
            var p = new Player { Name = name, Credits = Economy.StartCredits, Seen = DateTimeOffset.UtcNow };
            p.Hash = p.HashOf(password);
            if (s.StaffNames.Contains(name)) p.Role = "admin";
            s.Players[p.Id] = p;
            Economy.Starter(s, p);
            return Tokens(s, p, 201);
        });
        h.MapOpen("POST", "api/auth/login", (_, b) =>
        {
            var p = s.ByName(Host.Str(b, "username")?.Trim() ?? "");
            if (p is null) return Host.Err(401, "invalid_credentials");
            var now = DateTimeOffset.UtcNow;
            if (p.LockedUntil > now) return Host.Err(423, "account_locked");
            if (!CryptographicOperations.FixedTimeEquals(p.Hash, p.HashOf(Host.Str(b, "password") ?? "")))
            {
                if (++p.FailedLogins >= MaxFailures) { p.FailedLogins = 0; p.LockedUntil = now + LockTime; return Host.Err(423, "account_locked"); }
                return Host.Err(401, "invalid_credentials");
            }
            if (p.Banned) return Host.Err(403, "account_banned", "Account banned.");
            p.FailedLogins = 0;
            p.Seen = now;
            return Tokens(s, p, 200);
        });
        h.MapOpen("POST", "api/auth/refresh", (_, b) =>
        {
            var token = Host.Str(b, "refreshToken") ?? "";
            if (!s.Refresh.Remove(token, out var id) || !s.Players.TryGetValue(id, out var p) || p.Banned)
                return Host.Err(401, "invalid_refresh_token");
            return Tokens(s, p, 200);
        });
        h.Map("GET", "api/admin/me", c => Host.Ok(new JsonObject { ["id"] = c.P.Id.ToString(), ["name"] = c.P.Name, ["role"] = c.P.Role }));
    }

    static R Tokens(Store s, Player p, int status)
    {
        var refresh = B64(RandomNumberGenerator.GetBytes(32));
        s.Refresh[refresh] = p.Id;
        return new R(status, new JsonObject
        {
            ["accessToken"] = Access(s, p), ["refreshToken"] = refresh, ["playerId"] = p.Id.ToString(),
            ["username"] = p.Name, ["expiresIn"] = (int)AccessLife.TotalSeconds,
        });
    }

    static string B64(byte[] b) => Brarato.Core.Security.JoinToken.Base64Url(b);

    /// <summary>JWT-shaped (HS256) with sub = player id and the account's role.</summary>
    public static string Access(Store s, Player p)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        var body = B64(Encoding.UTF8.GetBytes(new JsonObject
        {
            ["sub"] = p.Id.ToString(), ["name"] = p.Name, ["role"] = p.Role, ["iat"] = now,
            ["exp"] = now + (long)AccessLife.TotalSeconds, ["jti"] = Guid.NewGuid().ToString("N"),
        }.ToJsonString()));
        return $"{head}.{body}.{B64(HMACSHA256.HashData(s.TokenKey, Encoding.ASCII.GetBytes(head + "." + body)))}";
    }

    /// <summary>The player behind the Bearer token, or null when it is absent, forged or expired.</summary>
    public static Player? Player(Store s, HttpContext c)
    {
        var auth = c.Request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        var parts = auth[7..].Trim().Split('.');
        if (parts.Length != 3) return null;
        try
        {
            var sig = Brarato.Core.Security.JoinToken.FromBase64Url(parts[2]);
            if (!CryptographicOperations.FixedTimeEquals(sig, HMACSHA256.HashData(s.TokenKey, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]))))
                return null;
            var claims = JsonNode.Parse(Brarato.Core.Security.JoinToken.FromBase64Url(parts[1]));
            if ((long)claims!["exp"]! < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            return Guid.TryParse((string?)claims["sub"], out var id) ? s.Players.GetValueOrDefault(id) : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
