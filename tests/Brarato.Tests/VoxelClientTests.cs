using System.Diagnostics;
using Brarato.VoxelServer;
using Xunit;

namespace Brarato.Tests;

// The voxel client as its Program starts it: its own process, on the engine stand-in, pointed at an
// in-process voxel server on a free port.
public sealed partial class VoxelClientTests : IDisposable
{
    private readonly Server _server = new(0, viewRadius: 1, spawnNear: (600, -600));
    private readonly CancellationTokenSource _stop = new();
    private readonly Thread _thread;
    private readonly string _shot = Path.Combine(Path.GetTempPath(), $"voxel-client-{Guid.NewGuid():N}.png");

    public VoxelClientTests()
    {
        _server.Start();
        _thread = new Thread(() => _server.Run(_stop.Token)) { IsBackground = true };
        _thread.Start();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _thread.Join();
        _server.Dispose();
        File.Delete(_shot);
    }

    // The client program beside this test's build: 003_BraratoClient/bin/<configuration>/<framework>.
    private static string ClientProgram()
    {
        var build = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var tests = build.Parent!.Parent!.Parent!;
        return Path.Combine(tests.Parent!.Parent!.FullName, "003_BraratoClient", "bin", build.Parent.Name, build.Name, "BraratoClient.dll");
    }

    // Runs the client until it quits or a line it prints satisfies <paramref name="enough"/>;
    // gives its exit code (null when it was stopped) and everything it printed.
    private static (int? Exit, string Output) Run(Func<string, bool> enough, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(ClientProgram());
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var client = Process.Start(start)!;
        var output = new System.Collections.Concurrent.ConcurrentQueue<string>();
        using var done = new ManualResetEventSlim();
        void Read(DataReceivedEventArgs e) { if (e.Data is { } line) { output.Enqueue(line); if (enough(line)) done.Set(); } }
        client.OutputDataReceived += (_, e) => Read(e);
        client.ErrorDataReceived += (_, e) => Read(e);
        client.BeginOutputReadLine();
        client.BeginErrorReadLine();
        client.Exited += (_, _) => done.Set();
        client.EnableRaisingEvents = true;
        bool ended = done.Wait(TimeSpan.FromSeconds(240)) && client.WaitForExit(100);
        if (!ended) client.Kill(entireProcessTree: true);
        client.WaitForExit();
        return (ended ? client.ExitCode : null, string.Join('\n', output));
    }

    [Fact]
    public void TheClientBuildsItsViewsAndJoinsTheServerItIsPointedAt()
    {
        // The views are all built in Main's _Ready, before it reaches out to the server.
        var (_, output) = Run(line => line.Contains("welcomed by the server"),
            $"--server=127.0.0.1:{_server.Port}", "--name=Walker", "--quality=lowest", $"--screenshot={_shot}");

        Assert.Contains("connecting to 127.0.0.1:" + _server.Port + " as Walker", output);
        Assert.Contains("welcomed by the server", output);
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void SettingsReadTheServerSwitchWhateverItsCaseAndAPortThatIsNoNumberStopsTheStart()
    {
        foreach (var server in new[] { "--server=127.0.0.1:port", "--SERVER=127.0.0.1:port" })
        {
            // Like the engine, the stand-in reports an error in _Ready and runs on.
            var (_, told) = Run(line => line.Contains("FormatException"), server);
            Assert.Contains("FormatException", told);
            Assert.DoesNotContain("connecting to", told);
        }
    }
}
