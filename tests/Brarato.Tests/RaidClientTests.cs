/*
 * Tests the raid client two ways. The first class runs a RaidSim and a RaidClient over a real
 * loopback UDP transport on one thread: it steps the server, polls the client and repeats until
 * snapshots arrive, then compares the client's copy of the ships and its own status with the
 * server's state. It also feeds a hand-built byte stream to the interior damage reader. The second
 * class starts the whole program in this process. It sets the program's static argument list by
 * reflection, builds a SceneTree with the boot nodes, and lets a Probe node decide each frame
 * whether to quit with 0. Where a fixture server is needed, the probe's per-frame action steps it,
 * so server and client share the game loop.
 */
using System.Diagnostics;
using Brarato.Core.Contracts;
using Brarato.Core.Security;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Xunit;

namespace Brarato.Tests;

public class RaidClientTests
{
    /// <summary>
    /// Used both to sign the join token and, as UTF-8 bytes, as the RaidSim's key; the two must
    /// match for the join to be welcomed.
    /// </summary>
    const string Secret = "raid-client-test-secret";

    /// <summary>
    /// Points content loading at the API host's content folder before any test reads
    /// GameData.Content.
    /// </summary>
    static RaidClientTests() =>
        System.Environment.SetEnvironmentVariable("BRARATO_CONTENT_DIR", Brarato.GameApi.GameApiHost.ContentDir());

    /// <summary>
    /// Binding to port 0 lets the OS pick an unused loopback port; the probe socket is disposed on
    /// return so the transport can bind that port.
    /// </summary>
    static int FreePort()
    {
        using var probe = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        return ((System.Net.IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    [Fact]
    public void TheClientAppliesTheServersSnapshotToItsShipsAndOwnStatus()
    {
        Guid raid = Guid.NewGuid(), player = Guid.NewGuid(), ship = Guid.NewGuid();
        // The raid key is the first in sorted order, so every run picks the same raid. The
        // manifest has one player, "Pilot", crewing one ship as its pilot.
        var manifest = new RaidManifest(raid, GameData.Content.Raids.Keys.Order().First(), 1337, "local",
            [new(player, "Pilot")],
            [new ManifestShip(ship, player, "Skiff", GameData.Content.StarterBlueprints.First().Blueprint.Clone(),
                new Dictionary<int, float>(), [], [], [new(player, CrewStation.Pilot)])],
            DateTimeOffset.UtcNow, 1, 0.2f);
        // The token is valid for ten minutes and is signed with the same secret the sim checks.
        var token = JoinToken.Create(new JoinClaims(raid, player, null, null,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600, JoinToken.NewNonce()), Secret);
        var port = FreePort();
        var transport = new ServerTransport();
        Assert.Equal(Godot.Error.Ok, transport.Start(port, 8));
        var client = new RaidClient();
        try
        {
            var sim = new RaidSim(manifest, System.Text.Encoding.UTF8.GetBytes(Secret), transport);
            client.Connect("127.0.0.1", port, token);
            var clock = Stopwatch.StartNew();
            // Each pass steps the server once, polls the client with the sim's fixed step and
            // sleeps 1 ms so packets can move. The loop stops after three snapshots or after 10 s,
            // whichever comes first.
            while (client.SnapshotsReceived < 3 && clock.Elapsed.TotalSeconds < 10)
            {
                sim.Step();
                client.Poll(RaidSim.Dt);
                Thread.Sleep(1);
            }
            Assert.True(client.Welcomed);
            Assert.True(client.SnapshotsReceived >= 3);

            // MyShip is an entity id that keys both the sim's Ships and the client's Ships, so the
            // same ship is looked up on both sides.
            var served = sim.Ships[client.MyShip];
            var mine = client.Ships[client.MyShip];
            Assert.Equal(ship, mine.ShipId);
            Assert.True(mine.Poses.Count >= 3);
            // A 50-unit tolerance leaves room for the steps the server took after the snapshot the
            // client last read.
            Assert.True(mine.Latest.Pos.DistanceTo(served.Pos) < 50f);

            Assert.Equal(served.Runtime.Stats.BatteryCapacity, client.Own.BatteryCap);
            Assert.Equal(served.Runtime.Stats.ShieldCapacity, client.Own.ShieldCap);
            // Oxygen changes while the sim runs, so it is compared within 1 rather than exactly.
            Assert.Equal(sim.Players[player].Oxygen, client.Own.Oxygen, 1f);
            Assert.Equal(100f, client.Own.SuitHp);
            Assert.Equal(0, client.Own.Lock);
        }
        finally { client.Net.Close("test over"); transport.Close(); }
    }

    [Fact]
    public void ARoomReportedWithoutItsAtmosphereReadsAsCabinAir()
    {
        // Hand-writes one interior damage record whose room entry carries flags, fire, smoke and
        // O2 but no pressure or temperature. The assertion expects the reader to fill those two
        // fields with cabin air: pressure 1 and temperature 20.
        var w = new ByteWriter();
        w.I32(1); w.Bool(true); w.U8(0); w.U8(0); w.U8(0);         // ship 1, full snapshot, no charges, no tool
        w.U16(1); w.U16(4); w.U16(0); w.U8(0); w.U8(0); w.U8(255); // room slot 4: no flags, fire or smoke, full O2
        w.U16(0);                                                  // no components, no sections
        var r = new ByteReader(w.ToArray());
        var dc = new Brarato.Game.Client.Raid.Interior.InteriorDamageClient();
        dc.Read(ref r);
        Assert.Equal((1f, 20f), (dc.Rooms[4].Pressure, dc.Rooms[4].Temperature));
    }
}

/// <summary>The raid client's modes, each started as Program.cs starts the game: the autoloads, Boot's Main, frames until Quit.</summary>
[Collection("ProgramStart")]
public partial class RaidClientProgramTests
{
    /// <summary>
    /// Same content folder setup as the class above.
    /// </summary>
    static RaidClientProgramTests() =>
        System.Environment.SetEnvironmentVariable("BRARATO_CONTENT_DIR", Brarato.GameApi.GameApiHost.ContentDir());

    /// <summary>
    /// Args keeps the program's arguments in the private static field _args. Writing it lets a test
    /// hand Main its command line, and each run resets it to null afterwards.
    /// </summary>
    static readonly System.Reflection.FieldInfo ArgsField =
        typeof(Args).GetField("_args", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;

    /// <summary>Runs <paramref name="step"/> each frame beside the game and quits with 0 once <paramref name="done"/> holds.</summary>
    sealed partial class Probe(Func<Godot.SceneTree, bool> done, Action? step = null) : Godot.Node
    {
        /// <summary>
        /// Runs the optional step first, so a fixture server advances every frame. It then quits
        /// with 0 the first frame that done holds.
        /// </summary>
        public override void _Process(double delta)
        {
            step?.Invoke();
            if (done(GetTree())) GetTree().Quit(0);
        }
    }

    /// <summary>
    /// The probe is added to the root before Run, so it processes from the first frame. The 30 s
    /// timer quits with 9, which fails the callers' Assert.Equal(0, exit) instead of letting a hung
    /// run block the suite. Run is given a factory for Main plus DisplayBoot and AudioDirector. The
    /// finally clears the arguments so the next test starts without them.
    /// </summary>
    static int Start(string[] args, Probe? probe = null)
    {
        ArgsField.SetValue(null, args);
        try
        {
            var tree = new Godot.SceneTree();
            if (probe != null) tree.Root.AddChild(probe);
            tree.CreateTimer(30).Timeout += () => tree.Quit(9);
            return tree.Run(() => new Brarato.Game.Boot.Main { Name = "Main" },
                new Brarato.Game.Client.UI.DisplayBoot { Name = "DisplayBoot" }, new Brarato.Game.Audio.AudioDirector { Name = "AudioDirector" });
        }
        finally { ArgsField.SetValue(null, null); }
    }

    static int FreePort()
    {
        using var probe = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        return ((System.Net.IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>The fixture raid (`--test fixture`) served in the same loop, one step a frame.</summary>
    static (RaidSim Sim, ServerTransport Transport, int Port) FixtureServer()
    {
        // The sim uses the fixture's three-player manifest and secret, so TestFixture.Token values
        // join it. It is not stepped here; each caller's probe steps it once per frame.
        var port = FreePort();
        var transport = new ServerTransport();
        Assert.Equal(Godot.Error.Ok, transport.Start(port, 8));
        var sim = new RaidSim(Brarato.Game.Tests.TestFixture.Manifest(3),
            System.Text.Encoding.UTF8.GetBytes(Brarato.Game.Tests.TestFixture.Secret), transport);
        return (sim, transport, port);
    }

    [Fact]
    public void ScreenshotWritesTheViewportImageAndQuits()
    {
        var path = Path.Combine(Path.GetTempPath(), $"brarato-shot-{Guid.NewGuid():N}.png");
        ArgsField.SetValue(null, new[] { "--screenshot", path, "--screenshot-after", "0.3" });
        try
        {
            // Runs the assembly's real entry point with no command-line arguments; the options
            // come from _args, set just before. The first four bytes are checked against the PNG
            // signature 0x89 'P' 'N' 'G'.
            var exit = typeof(Brarato.Game.Boot.Main).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()]);
            Assert.Equal(0, exit);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(path)[..4]);
        }
        finally { ArgsField.SetValue(null, null); File.Delete(path); }
    }

    [Fact]
    public void ReportDemoShowsThePostRaidReport()
    {
        var texts = new List<string>();
        // Returns false until a PostRaidScreen named "Report" exists anywhere in the tree. It then
        // collects every Label's text once and lets the program quit.
        var exit = Start(["--report-demo", "lost"], new Probe(t =>
        {
            if (t.Root.FindChild("Report", true, false) is not PostRaidScreen s) return false;
            texts.AddRange(s.FindChildren("*", "Label", true, false).OfType<Godot.Label>().Select(l => l.Text));
            return true;
        }));
        Assert.Equal(0, exit);
        Assert.Contains(texts, t => t.EndsWith("SHIP LOST"));
        Assert.Contains(texts, t => t.Contains("NPC corsair"));
        Assert.Contains(RaidText.T("report.lost"), texts);
    }

    [Fact]
    public void RangeOpensTheTestRangeAndFliesTheBlueprint()
    {
        // Finishes once the session is welcomed, the client knows its own ship and a test range is
        // active.
        var exit = Start(["--range", "starter_skiff"], new Probe(_ =>
            RaidSession.Current is { } s && s.C.Welcomed && s.C.Ships.ContainsKey(s.C.MyShip)
            && Brarato.Game.Client.Range.TestRange.Active != null));
        Assert.Equal(0, exit);
    }

    [Fact]
    public void TestClientJoinsTheFixtureRaidAndFlies()
    {
        var (sim, transport, port) = FixtureServer();
        try
        {
            // This probe never finishes the run. The program has to quit on its own, after
            // --duration 1.5 s, with exit code 0, while the probe's step keeps the fixture server
            // running.
            var exit = Start(["--testclient", "--connect", $"127.0.0.1:{port}", "--duration", "1.5",
                "--token", Brarato.Game.Tests.TestFixture.Token(Brarato.Game.Tests.TestFixture.P1)], new Probe(_ => false, () => sim.Step()));
            Assert.Equal(0, exit);
            Assert.True(sim.Players[Brarato.Game.Tests.TestFixture.P1].Joined);
        }
        finally { transport.Close(); }
    }

    [Fact]
    public void EscInTheRaidOpensTheRaidMenu()
    {
        var (sim, transport, port) = FixtureServer();
        bool pressed = false;
        try
        {
            // Escape is sent once, only after the welcome, and the pressed flag stops it being
            // sent again each frame. The run ends when the game menu is open and its LeaveRaid
            // control is visible.
            var exit = Start(["--connect", $"127.0.0.1:{port}",
                "--token", Brarato.Game.Tests.TestFixture.Token(Brarato.Game.Tests.TestFixture.P1)], new Probe(_ =>
            {
                if (RaidSession.Current is not { C.Welcomed: true }) return false;
                if (!pressed) { pressed = true; Godot.Input.ParseInputEvent(new Godot.InputEventKey { Keycode = Godot.Key.Escape, Pressed = true }); }
                return Brarato.Game.Client.UI.GameMenu.IsOpen
                    && Brarato.Game.Client.UI.GameMenu.Current.FindChild("LeaveRaid", true, false) is Godot.Control { Visible: true };
            }, () => sim.Step()));
            Assert.Equal(0, exit);
        }
        finally { transport.Close(); }
    }

    [Fact]
    public void ARefusedJoinEndsOnTheConnectionLostReport()
    {
        var (sim, transport, port) = FixtureServer();
        try
        {
            // The server refuses the malformed token. The run ends once the post-raid report shows
            // EndReason.Disconnected.
            var exit = Start(["--connect", $"127.0.0.1:{port}", "--token", "not-a-join-token"], new Probe(t =>
                t.Root.FindChild("Report", true, false) is PostRaidScreen { Report.Reason: EndReason.Disconnected }, () => sim.Step()));
            Assert.Equal(0, exit);
        }
        finally { transport.Close(); }
    }

    [Fact]
    public void ConnectJoinsTheRaidSessionDirectly()
    {
        var (sim, transport, port) = FixtureServer();
        try
        {
            // Uses the second fixture player, then checks the server marked that player as joined.
            var exit = Start(["--connect", $"127.0.0.1:{port}",
                "--token", Brarato.Game.Tests.TestFixture.Token(Brarato.Game.Tests.TestFixture.P2)], new Probe(_ =>
                RaidSession.Current is { } s && s.C.Welcomed && s.C.Ships.ContainsKey(s.C.MyShip), () => sim.Step()));
            Assert.Equal(0, exit);
            Assert.True(sim.Players[Brarato.Game.Tests.TestFixture.P2].Joined);
        }
        finally { transport.Close(); }
    }
}
