/*
 * Wraps one HttpClient for the game API so that callers get an ApiResult instead of an exception
 * for HTTP errors, unreachable hosts and timeouts. Every request goes through Send, which attaches
 * the bearer token, parses the body as JSON and turns failures into readable text through
 * ProblemText. Login and Register store the tokens and player identity that later calls depend on,
 * and a 401 triggers one refresh and one retry. The Str, Num, Arr and Obj helpers read response
 * fields by case-insensitive key, and ApiJson exposes them as extension methods.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Brarato.Game.Common;

namespace Brarato.Game.Client.Api;

/// <summary>Uniform API response: never throws for HTTP/network failures.</summary>
public sealed record ApiResult(bool Ok, int Status, JsonNode? Data, string Error, string? Code = null)
{
    /// <summary>
    /// The parsed body is kept on failures too, so callers can inspect fields such as validation
    /// errors beyond the summary text.
    /// </summary>
    public static ApiResult Fail(int status, string error, string? code = null, JsonNode? data = null)
        => new(false, status, data, error, code);
}

/// <summary>
/// Plain .NET HTTP client for the game API: JWT login with refresh rotation,
/// 401→refresh→retry-once, problem-details error mapping, player identity from the token.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// Web defaults give camelCase names; these options serialize every request body in Send.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    private readonly HttpClient _http;

    public ApiClient(string baseUrl)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        _http = new HttpClient { BaseAddress = new Uri(BaseUrl + "/"), Timeout = TimeSpan.FromSeconds(15) };
    }

    public string BaseUrl { get; }
    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }
    public string? PlayerId { get; private set; }
    public string? PlayerName { get; private set; }
    public bool LoggedIn => AccessToken is not null;

    /// <summary>Fired on every failed call (the debug console subscribes to it).</summary>
    public event Action<string, ApiResult>? CallFailed;

    /// <summary>
    /// An --api argument takes precedence; otherwise Args.Env is consulted with the environment
    /// variable and the localhost default.
    /// </summary>
    public static string DefaultBaseUrl()
        => Args.Get("--api") ?? Args.Env("BRARATO_API_URL", "http://localhost:5281");

    public async Task<ApiResult> Login(string name, string password)
        => await Auth("api/auth/login", name, password);

    public async Task<ApiResult> Register(string name, string password)
        => await Auth("api/auth/register", name, password);

    private async Task<ApiResult> Auth(string path, string name, string password)
    {
        var body = new JsonObject { ["username"] = name, ["password"] = password };
        // Auth calls go out without a bearer header, and Send skips the refresh-and-retry path for
        // them.
        var r = await Send(HttpMethod.Post, path, body, auth: false);
        if (r.Ok)
        {
            ReadTokens(r.Data);
            PlayerName = Str(r.Data, "username", "name", "displayName") ?? name;
            // A 2xx reply without a usable access token is reported as a failure but keeps the
            // HTTP status.
            if (AccessToken is null)
                return ApiResult.Fail(r.Status, "Login response contained no access token");
        }
        return r;
    }

    public void Logout()
    {
        // PlayerName is left untouched.
        AccessToken = RefreshToken = PlayerId = null;
    }

    private void ReadTokens(JsonNode? d)
    {
        // Each field keeps its old value when the response omits it, so a refresh reply without a
        // new refresh token keeps the previous one. The JWT subject is used only when no player id
        // was found in the body or stored earlier.
        AccessToken = Str(d, "accessToken", "access_token", "token") ?? AccessToken;
        RefreshToken = Str(d, "refreshToken", "refresh_token") ?? RefreshToken;
        PlayerId = Str(d, "playerId", "userId", "id") ?? PlayerId;
        if (AccessToken is not null)
            PlayerId ??= JwtSubject(AccessToken);
    }

    /// <summary>PlayerId from the JWT subject claim(s).</summary>
    public static string? JwtSubject(string jwt)
    {
        try
        {
            var parts = jwt.Split('.');
            if (parts.Length < 2) return null;
            // Converts base64url to base64 and pads to a multiple of 4: a 10-character segment
            // gets (4 - 2) % 4 = 2 '=' signs, and a 12-character one gets none.
            var padded = parts[1].Replace('-', '+').Replace('_', '/');
            padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
            var payload = JsonNode.Parse(Convert.FromBase64String(padded));
            return Str(payload, "sub", "playerId", "nameid",
                "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");
        }
        catch (Exception)
        {
            // Any malformed token, whether it has bad base64 or a non-JSON payload, yields null
            // instead of an exception.
            return null;
        }
    }

    public Task<ApiResult> Get(string path) => Send(HttpMethod.Get, path, null);
    public Task<ApiResult> Post(string path, JsonNode? body = null) => Send(HttpMethod.Post, path, body ?? new JsonObject());
    public Task<ApiResult> Put(string path, JsonNode body) => Send(HttpMethod.Put, path, body);
    public Task<ApiResult> Delete(string path) => Send(HttpMethod.Delete, path, null);

    public async Task<ApiResult> Send(HttpMethod method, string path, JsonNode? body, bool auth = true,
        bool retried = false)
    {
        ApiResult result;
        try
        {
            // The leading '/' is stripped so the path resolves relative to BaseAddress (see the
            // constructor).
            using var req = new HttpRequestMessage(method, path.TrimStart('/'));
            if (auth && AccessToken is not null)
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            if (body is not null)
                req.Content = new StringContent(body.ToJsonString(Json), Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            JsonNode? data = null;
            if (text.Length > 0)
            {
                // A non-JSON body is kept as a string value so ProblemText can still show it.
                try { data = JsonNode.Parse(text); }
                catch (JsonException) { data = JsonValue.Create(text); }
            }

            if (resp.IsSuccessStatusCode)
                return new ApiResult(true, (int)resp.StatusCode, data, string.Empty);

            // 401 → refresh once → retry.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && auth && !retried && RefreshToken is not null)
            {
                // If the refresh fails, control falls through and the original 401 is reported.
                if (await TryRefresh())
                    return await Send(method, path, body, auth, retried: true);
            }

            var err = ProblemText(data, (int)resp.StatusCode);
            result = ApiResult.Fail((int)resp.StatusCode, err, Str(data, "code"), data);
        }
        catch (HttpRequestException ex)
        {
            // Status 0 marks a transport failure, distinct from any HTTP status.
            result = ApiResult.Fail(0, $"API unreachable ({BaseUrl}): {ex.Message}", "unreachable");
        }
        catch (TaskCanceledException)
        {
            // HttpClient's 15-second timeout surfaces as TaskCanceledException.
            result = ApiResult.Fail(0, $"API timeout ({BaseUrl})", "timeout");
        }
        // Only failures reach here; successful calls, including successful retries, return earlier
        // without logging or raising CallFailed.
        Log.Warn("api", $"{method} {path} -> {result.Status} {result.Error}");
        CallFailed?.Invoke(path, result);
        return result;
    }

    private async Task<bool> TryRefresh()
    {
        var r = await Send(HttpMethod.Post, "api/auth/refresh",
            new JsonObject { ["refreshToken"] = RefreshToken }, auth: false, retried: true);
        // On failure the stored tokens stay as they were.
        if (!r.Ok) return false;
        ReadTokens(r.Data);
        return true;
    }

    /// <summary>RFC 7807 / ASP.NET validation → readable, actionable-enough text.</summary>
    public static string ProblemText(JsonNode? d, int status)
    {
        // A plain-string body becomes the message itself, or "HTTP <status>" when it is blank.
        if (d is JsonValue v && v.TryGetValue<string>(out var s))
            return string.IsNullOrWhiteSpace(s) ? $"HTTP {status}" : s;
        var sb = new StringBuilder();
        var code = Str(d, "code");
        var detail = Str(d, "detail");
        var title = Str(d, "title");
        var head = code switch
        {
            "invalid_credentials" => "Wrong callsign or password.",
            "username_taken" or "name_taken" => "That callsign is already taken.",
            "account_locked" => "Account temporarily locked after failed logins.",
            "insufficient_credits" => "Not enough credits.",
            "insufficient_items" => "Missing items in the inventory.",
            "blueprint_invalid" => "Blueprint is not valid:",
            _ => null,
        };
        // Precedence is the known-code head, then detail (unless it merely repeats code), then
        // title, code, and finally "HTTP <status>". For example, code "x", detail "x" and title
        // "Bad" give "Bad".
        sb.Append(head ?? ((detail != code ? detail : null) ?? title ?? code ?? $"HTTP {status}"));

        // ASP.NET-style validation maps each field to its messages, joined with "; " into one
        // bullet per field.
        if (d?["errors"] is JsonObject errors)
        {
            foreach (var (k, val) in errors)
            {
                var msgs = val is JsonArray arr
                    ? string.Join("; ", arr.Select(x => x?.ToString()))
                    : val?.ToString();
                sb.Append($"\n• {k}: {msgs}");
            }
        }
        else if (d?["issues"] is JsonArray issues)
        {
            // At most 8 issues are listed; each shows its message, else its code, else its raw
            // JSON.
            foreach (var i in issues.Take(8))
                sb.Append($"\n• {Str(i, "message", "code") ?? i?.ToJsonString()}");
        }
        return sb.ToString();
    }

    // ---- JSON helpers (tolerant of camelCase/PascalCase) ----

    public static string? Str(JsonNode? n, params string[] keys)
    {
        // Keys are tried in argument order, so an earlier key wins regardless of its position in
        // the object. Null values are skipped, and non-string values are serialized with quotes
        // trimmed, so the number 42 becomes "42".
        if (n is not JsonObject o) return null;
        foreach (var k in keys)
            foreach (var (key, val) in o)
                if (string.Equals(key, k, StringComparison.OrdinalIgnoreCase) && val is not null)
                    return val is JsonValue jv && jv.TryGetValue<string>(out var s)
                        ? s
                        : val.ToJsonString().Trim('"');
        return null;
    }

    /// <summary>
    /// A missing or unparsable value returns the fallback; parsing uses the invariant culture, so
    /// "1.5" reads the same under every locale.
    /// </summary>
    public static double Num(JsonNode? n, string key, double fallback = 0)
        => double.TryParse(Str(n, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : fallback;

    public static JsonArray Arr(JsonNode? n, params string[] keys)
    {
        // An array passed with no keys is returned as is. If no key matches, an array input is
        // still returned; otherwise a new empty array is returned, never null.
        if (n is JsonArray a && keys.Length == 0) return a;
        if (n is JsonObject o)
            foreach (var k in keys)
                foreach (var (key, val) in o)
                    if (string.Equals(key, k, StringComparison.OrdinalIgnoreCase) && val is JsonArray vv)
                        return vv;
        return n as JsonArray ?? new JsonArray();
    }

    /// <summary>
    /// Returns the first case-insensitive match even when its value is null, so a null result
    /// cannot tell "absent" from "null".
    /// </summary>
    public static JsonNode? Obj(JsonNode? n, string key)
    {
        if (n is JsonObject o)
            foreach (var (k, v) in o)
                if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return v;
        return null;
    }
}

/// <summary>ApiClient's JSON helpers as extension methods on JsonNode.</summary>
public static class ApiJson
{
    /// <summary>
    /// These are thin forwards, so the behavior matches the ApiClient helpers exactly.
    /// </summary>
    public static string? Str(this JsonNode? n, params string[] keys) => ApiClient.Str(n, keys);
    public static double Num(this JsonNode? n, string key, double fallback = 0) => ApiClient.Num(n, key, fallback);
    public static JsonArray Arr(this JsonNode? n, params string[] keys) => ApiClient.Arr(n, keys);
    public static JsonNode? Obj(this JsonNode? n, string key) => ApiClient.Obj(n, key);
}
