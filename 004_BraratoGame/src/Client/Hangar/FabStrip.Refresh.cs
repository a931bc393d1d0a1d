using System.Linq;
using System.Text.Json.Nodes;
using Godot;

namespace Brarato.Game.Client.Hangar;

public partial class FabStrip : PanelContainer
{
    /// <summary>
    /// Shows the strip while jobs are queued: the next job's output, the count running and
    /// ready, the collect button while any is ready, and the next job's progress from its
    /// startedAt/completesAt.
    /// </summary>
    void Refresh()
    {
        var jobs = Tab.Data.Jobs.Where(j => j != null && FabWatch.State(j) != "Collected").Select(j => j!).ToList();
        Visible = jobs.Count > 0;
        if (jobs.Count == 0) return;
        int ready = jobs.Count(j => FabWatch.State(j) == "Ready");
        var next = jobs.Where(j => FabWatch.State(j) == "Running").OrderBy(FabWatch.Left).FirstOrDefault() ?? jobs[0];
        _icon.ItemId = FabWatch.OutputOf(next);
        string running = $"{jobs.Count - ready} running";
        _text.Text = ready > 0
            ? $"{ready} ready · {running} · {FabWatch.OutputCount(next):N0}× {EconItems.Name(FabWatch.OutputOf(next))}"
            : $"{running} · next {FabWatch.OutputCount(next):N0}× {EconItems.Name(FabWatch.OutputOf(next))} in {EconItems.Duration((float)FabWatch.Left(next))}";
        _collect.Disabled = ready == 0;
        _progress = Progress(next);
    }

    /// <summary>Elapsed share of a job's run: 1 once done, 0 without timestamps.</summary>
    static float Progress(JsonNode j)
    {
        if (FabWatch.State(j) == "Ready") return 1f;
        if (!System.DateTimeOffset.TryParse(Api.ApiClient.Str(j, "startedAt"), out var s)
            || !System.DateTimeOffset.TryParse(Api.ApiClient.Str(j, "completesAt"), out var e) || e <= s) return 0f;
        return Mathf.Clamp((float)((System.DateTimeOffset.UtcNow - s) / (e - s)), 0f, 1f);
    }
}
