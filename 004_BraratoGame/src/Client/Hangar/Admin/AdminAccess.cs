using Godot;

namespace Brarato.Game.Client.Hangar.Admin;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Game.Client.Api;

/// <summary>
/// Who may open the operations console. The badge decides what is drawn (client's own
/// reading of its token), the server's answer to /api/admin/me decides what actually happens.
/// </summary>
public static class AdminAccess
{
    /// <summary>Role of the current session from the local token (null if there is none or it is unreadable).</summary>
    public static string Role()
    {
        var token = ClientApp.Instance.Api.AccessToken;
        if (token is null) return null;
        try
        {
            // The payload is the second dot-separated segment, in base64url. A token without a dot
            // throws here and ends in null.
            var part = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
            // This pads to a multiple of 4. A length of 22 gains "==", and a length of 24 gains
            // nothing.
            part = part.PadRight(part.Length + (4 - part.Length % 4) % 4, '=');
            var claims = JsonNode.Parse(System.Convert.FromBase64String(part));
            var roles = new List<string>();
            // Each claim name may hold a single string or an array, and all three names are
            // merged.
            foreach (var key in new[] { "role", "roles", "http://schemas.microsoft.com/ws/2008/06/identity/claims/role" })
                if (claims?[key] is JsonArray a) roles.AddRange(a.Select(x => x?.ToString() ?? string.Empty));
                else if (claims?[key] is { } one) roles.Add(one.ToString());
            // Role matching ignores case.
            roles = [.. roles.Select(r => r.ToLowerInvariant())];
            // Admin outranks moderator. Any other role counts as none.
            return roles.Contains("admin") ? "admin" : roles.Contains("moderator") ? "moderator" : null;
        }
        catch (Exception) { return null; }
    }

    // the server is the judge, not the token: the account document is read live and cached, so a
    // role change (or the loss of it) is what the button, the screens and the notices act on
    private static string _probed;
    private static string _probedToken;

    /// <summary>Asks the server once per session token. Idempotent; call on login and profile refresh.</summary>
    public static async Task<string> ProbeAsync()
    {
        var token = ClientApp.Instance.Api.AccessToken;
        // The cache is keyed by the token, so a new token asks again. A null token never hits the
        // cache and always asks.
        if (token is not null && token == _probedToken) return _probed;
        var res = await EconApi.Quiet(HttpMethod.Get, "api/admin/me");
        // The token is recorded even when the request fails, so a failed answer stays cached as
        // null for this token.
        _probedToken = token;
        // After any probe, Current uses this value, so a failed probe makes IsStaff false even
        // when the claim says admin.
        _probed = res.Ok ? ApiClient.Str(res.Data, "role")?.ToLowerInvariant() : null;
        return _probed;
    }

    /// <summary>What the SERVER last said; until it has been asked once, fall back to the claim.</summary>
    public static string Current => _probedToken is not null && _probedToken == ClientApp.Instance.Api.AccessToken
        ? _probed : Role();

    /// <summary>Can this session open the console? Server word when known, claim otherwise.</summary>
    public static bool IsStaff => Current is "admin" or "moderator";

    /// <summary>Full operations (grants, economy, razing, watermarks); moderators can see and act below that line.</summary>
    public static bool IsAdmin => Current == "admin";
}
