/*
 * Tests drive the hangar's builder tab from end to end against a minimal web app on a loopback
 * port. Before each test, xUnit runs InitializeAsync, which starts a fresh API whose only answer
 * is a fixed hangar document; DisposeAsync stops it afterwards. OpenBuilder builds a scene tree
 * with a ClientApp pointed at that API, opens the Builder tab and steps frames until the hangar
 * data has loaded. The first test stamps a one-module assembly and checks the counts, bounds,
 * serializer round trip and validation. The second presses Crew and counts the face icons between
 * two stacked rooms.
 */
using System.Text.Json.Nodes;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client;
using Brarato.Game.Client.Hangar;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Brarato.Tests;

/// <summary>The builder tab of the hangar under the stand-in tree, its API answered on a loopback port.</summary>
public sealed class BuilderTabTests : IAsyncLifetime
{
    WebApplication _api = null!;
    string _url = "";

    /// <summary>
    /// The static constructor runs once, before the first test instance, so the variable holds
    /// GameApiHost.ContentDir() for every test in the class.
    /// </summary>
    static BuilderTabTests() =>
        System.Environment.SetEnvironmentVariable("BRARATO_CONTENT_DIR", Brarato.GameApi.GameApiHost.ContentDir());

    public async Task InitializeAsync()
    {
        // Each test gets its own new temporary directory as XDG_DATA_HOME, so files one test
        // writes under the user data directory are not seen by the next.
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("builder").FullName);
        var b = WebApplication.CreateSlimBuilder();
        // Port 0 lets the operating system choose a free port, and StartAsync binds it; the real
        // address can only be read from Urls after that.
        b.WebHost.UseUrls("http://127.0.0.1:0");
        _api = b.Build();
        var hangar = new JsonObject
        {
            ["player"] = new JsonObject { ["id"] = "11111111-1111-1111-1111-111111111111", ["name"] = "Ann" }, ["credits"] = 1200,
            ["ships"] = new JsonArray(), ["blueprints"] = new JsonArray(), ["craftingJobs"] = new JsonArray(), ["inventory"] = new JsonArray(),
        }.ToJsonString();
        // The catch-all route takes the four methods on any path, given without its leading slash.
        // Only "api/hangar" gets the fixed JSON; every other request is answered 404.
        _api.MapMethods("/{**path}", ["GET", "POST", "PUT", "DELETE"], (string path) =>
            path == "api/hangar" ? Results.Content(hangar, "application/json") : Results.NotFound());
        await _api.StartAsync();
        _url = _api.Urls.First();
    }

    public async Task DisposeAsync() => await _api.DisposeAsync();

    /// <summary>
    /// Steps the tree in 1/60 s frames, sleeping 2 ms between them, until done() is true. The limit
    /// is wall-clock time (60 s by default), so a condition that never holds fails the test instead
    /// of hanging it. If done() is already true, no frame runs.
    /// </summary>
    static void Pump(SceneTree tree, Func<bool> done, double seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            tree.Iteration(1 / 60.0);
            Thread.Sleep(2);
        }
    }

    (HangarScreen Screen, BuilderTab Builder) OpenBuilder()
    {
        var tree = new SceneTree();
        var app = new ClientApp { Name = "ClientApp" };
        tree.Root.AddChild(app);
        // The API base is set before ShowHangar, so the hangar's requests go to the loopback
        // server. Pump then waits for Data.Loaded before the tab is used.
        app.ResetApi(_url);
        app.ShowHangar("Builder");
        var screen = (HangarScreen)app.UiRoot.GetNode("Hangar");
        Pump(tree, () => screen.Data.Loaded);
        var builder = screen.Tab<BuilderTab>();
        return (screen, builder);
    }

    [Fact]
    public void BuilderPlacesAnAssemblyRefusesItOnTopAndTheDesignMeasuresAndValidates()
    {
        var (screen, builder) = OpenBuilder();

        var start = new Blueprint { Id = Guid.NewGuid(), Name = "probe" };
        start.Add("cockpit", new Int3(0, 0, 0));
        builder.OpenUnsaved(start, "Probe");
        var before = ShipGeometry.Bounds(builder.CurrentDesign(), GameData.Modules);

        builder.StartStamp(new BuilderTab.Assembly
        {
            Name = "block", Modules = [new PlacedModule { ModuleId = "hull_block", Position = new Int3(0, 0, 0) }],
        });
        // Stamping at (0, 0, 1) puts hull_block beside the cockpit: 1 placed, 0 skipped. Repeating
        // it at the same spot would overlap that block, so it gives 0 placed and 1 refused.
        var (placed, skipped) = builder.CommitStamp(new Int3(0, 0, 1));
        Assert.Equal((1, 0), (placed, skipped));
        var (again, refused) = builder.CommitStamp(new Int3(0, 0, 1));
        Assert.Equal((0, 1), (again, refused));

        var design = builder.CurrentDesign();
        // Order() sorts the strings, so the check does not depend on the order of the modules.
        Assert.Equal(["cockpit@(0, 0, 0)", "hull_block@(0, 0, 1)"], design.Modules.Select(m => $"{m.ModuleId}@{m.Position}").Order());
        var after = ShipGeometry.Bounds(design, GameData.Modules);
        // The added block lengthens the bounds along Z by exactly one ShipGeometry.Cell, compared
        // to 3 decimal places.
        Assert.Equal(before.Size.Z + ShipGeometry.Cell, after.Size.Z, 3);
        var back = BlueprintSerializer.Deserialize(BlueprintSerializer.Serialize(design));
        Assert.Equal(design.Modules.Select(m => (m.ModuleId, m.Position)), back.Modules.Select(m => (m.ModuleId, m.Position)));
        Assert.False(ShipValidator.Validate(back, GameData.Modules).Has("overlap"));
        Assert.False(builder.CurrentReport().Has("overlap"));
    }

    [Fact]
    public void TheCrewViewShowsTheFaceBetweenTwoRoomsOneBehindTheOther()
    {
        var (screen, builder) = OpenBuilder();

        var plan = new Blueprint { Id = Guid.NewGuid(), Name = "rooms" };
        plan.Add("medbay", new Int3(0, 0, 0));
        plan.Add("medbay", new Int3(0, 0, 1));
        builder.OpenUnsaved(plan, "Rooms");
        // Searches all descendants for the button labelled "Crew" and emits its Pressed signal, as
        // a click would.
        builder.FindChildren("*", "", true, false).OfType<Button>().First(b => b.Text == "Crew").EmitSignal(BaseButton.SignalName.Pressed);

        // Godot removes nodes freed with QueueFree only at the end of the frame. The filter skips
        // those still queued, so only live icons are counted.
        var icons = screen.Stage.BuildRoot!.GetNode("Faces").GetChildren().Where(n => n.Name.ToString().StartsWith("Face") && !n.IsQueuedForDeletion());
        Assert.Single(icons);
    }
}
