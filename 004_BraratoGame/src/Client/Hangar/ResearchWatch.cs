/*
 * Drives research polling from a per-frame Tick. It requests the first load once the API is logged
 * in. After that it checks every 3 seconds while any node is running or ready, and every 60
 * seconds otherwise, posting completion for each ready node. Complete sends the request, plays a
 * toast and sound on success, then reloads. A set of in-flight ids stops one node from being
 * completed twice at once.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Godot;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;

namespace Brarato.Game.Client.Hangar;

/// <summary>Completes finished research once the client clock says it is done.</summary>
public static class ResearchWatch
{
    /// <summary>
    /// Ids whose completion request is still in flight.
    /// </summary>
    private static readonly HashSet<string> Completing = new();
    private static double _t;
    private static bool _requested;

    public static void Tick(Node host, double delta)
    {
        // _requested limits this to one initial load after login.
        if (!_requested && ClientApp.Instance.Api.LoggedIn) { _requested = true; ResearchData.Load(); }
        _t += delta;
        bool running = ResearchData.Nodes.Any(n => ResearchData.State(n) is "running" or "ready");
        if (_t < (running ? 3 : 60)) return;
        _t = 0;
        foreach (var n in ResearchData.Nodes.Where(n => ResearchData.State(n) == "ready"))
            _ = Complete(host, ApiClient.Str(n, "id")!);
        // Until the definitions arrive there is nothing to run out — reconcile then too.
        if (running || !ResearchData.Loaded) _ = ResearchData.Load();
    }

    public static async Task Complete(Node host, string id)
    {
        // Add returns false when a completion for this id is already pending.
        if (!Completing.Add(id)) return;
        try
        {
            var r = await EconApi.Act(HttpMethod.Post, $"api/research/{id}/complete", null);
            if (r.Ok)
            {
                string name = ResearchData.Name(ResearchData.Node(id));
                UiToast.Show(Loc.F("Research complete: {0}", name), UiToast.Kind.Success, 6);
                // Falls back to the notification sound when no research_complete clip exists.
                GameAssets.Play2D(host, GameAssets.Sfx("research_complete") != null
                    ? "research_complete" : "notification", -4);
            }
            // Reloads after success or failure, so the cache follows the server's state.
            await ResearchData.Load();
        }
        finally { Completing.Remove(id); }
    }
}
