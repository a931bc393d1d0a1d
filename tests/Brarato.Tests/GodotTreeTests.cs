/*
 * Checks the scene tree's life cycle as the client uses it. Nodes are readied only once they are
 * inside the tree and processed once per iteration. Timers, awaited frame signals and queued frees
 * take effect on iterations. The process clock is checked to measure the time spent in nodes'
 * processing. Node3D transforms and a ConfigFile round trip are checked too.
 */
using Godot;
using Xunit;

// The stand-in's tree, the program's Args and the content directory are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarato.Tests;

public class GodotTreeTests
{
    /// <summary>
    /// Counts its own ready, process and exit-tree calls, so the tests can see which callbacks the
    /// tree made.
    /// </summary>
    private sealed class Counter : Node
    {
        public int Readies, Processes, Exits;
        public override void _Ready() => Readies++;
        public override void _Process(double delta) => Processes++;
        public override void _ExitTree() => Exits++;
    }

    [Fact]
    public void NodeUnderTreeIsReadiedOnceAndProcessedEachFrame()
    {
        var tree = new SceneTree();
        var parent = new Node { Name = "Parent" };
        var child = new Counter { Name = "Child" };
        parent.AddChild(child);
        // A node under a parent that is not in the tree is not yet readied.
        Assert.Equal(0, child.Readies);
        tree.Root.AddChild(parent);
        Assert.Equal(1, child.Readies);
        for (int i = 0; i < 3; i++) tree.Iteration(1.0 / 60);
        Assert.Equal(3, child.Processes);

        parent.RemoveChild(child);
        Assert.Equal(1, child.Exits);
        tree.Iteration(1.0 / 60);
        // A detached child is not processed, so the count stays at three.
        Assert.Equal(3, child.Processes);
        parent.AddChild(child);
        // Adding the child back does not ready it a second time.
        Assert.Equal(1, child.Readies);
        Assert.Same(child, tree.Root.GetNode("Parent/Child"));
    }

    private sealed class Sleeper : Node
    {
        /// <summary>
        /// Each frame takes at least 30 ms in this node's process.
        /// </summary>
        public override void _Process(double delta) => System.Threading.Thread.Sleep(30);
    }

    [Fact]
    public void ProcessPrioritiesLetTheClientsClockBracketEveryNode()
    {
        var tree = new SceneTree();
        tree.Root.AddChild(new Sleeper());
        Brarato.Client.ProcessClock.Start(tree.Root);
        tree.Iteration(1.0 / 60);
        // A reading of at least 25 ms shows the clock's measured span included the sleeping node.
        Assert.True(Brarato.Client.ProcessClock.ProcessMs >= 25, $"measured {Brarato.Client.ProcessClock.ProcessMs} ms");
    }

    [Fact]
    public void TimerFiresAfterItsTime()
    {
        var tree = new SceneTree();
        int fired = 0;
        // The timer runs for 0.5 s.
        tree.CreateTimer(0.5).Timeout += () => fired++;
        tree.Iteration(0.2);
        tree.Iteration(0.2);
        // Only 0.4 s have passed at this point.
        Assert.Equal(0, fired);
        tree.Iteration(0.2);
        tree.Iteration(0.2);
        // After 0.8 s it has fired exactly once.
        Assert.Equal(1, fired);
    }

    [Fact]
    public void AwaitedProcessFrameResumes()
    {
        var tree = new SceneTree();
        var node = new Node();
        tree.Root.AddChild(node);
        bool resumed = false;
        async void WaitAFrame()
        {
            await node.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            resumed = true;
        }
        WaitAFrame();
        // The awaited code has not run before any frame.
        Assert.False(resumed);
        tree.Iteration(1.0 / 60);
        Assert.True(resumed);
    }

    [Fact]
    public void FreedNodeIsNoLongerValid()
    {
        var tree = new SceneTree();
        var node = new Counter();
        tree.Root.AddChild(node);
        node.QueueFree();
        // QueueFree defers the free, so the node stays valid until the next iteration ends.
        Assert.True(GodotObject.IsInstanceValid(node));
        tree.Iteration(1.0 / 60);
        Assert.False(GodotObject.IsInstanceValid(node));
        Assert.Equal(1, node.Exits);
        Assert.Equal(0, tree.Root.GetChildCount());
    }

    [Fact]
    public void TransformChainGivesGlobalPosition()
    {
        var parent = new Node3D { Position = new Vector3(1, 0, 0), Rotation = new Vector3(0, Mathf.Pi / 2, 0), Scale = new Vector3(2, 2, 2) };
        var child = new Node3D { Position = new Vector3(0, 0, -1) };
        parent.AddChild(child);
        // The parent turns (0, 0, −1) to (−1, 0, 0), scales it to (−2, 0, 0), and adds (1, 0, 0)
        // for a result of (−1, 0, 0).
        Assert.True(child.GlobalPosition.IsEqualApprox(new Vector3(-1, 0, 0)));

        child.GlobalPosition = new Vector3(1, 4, 0);
        // Going backwards, (1, 4, 0) minus (1, 0, 0) is (0, 4, 0). Halving gives (0, 2, 0), which
        // is unchanged by the turn about up.
        Assert.True(child.Position.IsEqualApprox(new Vector3(0, 2, 0)));
    }

    [Fact]
    public void ConfigFileRoundTrips()
    {
        string path = Path.Combine(Path.GetTempPath(), $"godot-tree-{Guid.NewGuid():N}.cfg");
        try
        {
            var cfg = new ConfigFile();
            // Quotes and a newline check that the saved string is escaped and read back unchanged.
            cfg.SetValue("player", "name", "Ann \"A\"\nB");
            cfg.SetValue("player", "volume", 0.75f);
            cfg.SetValue("player", "slots", 3);
            cfg.SetValue("display", "fullscreen", true);
            cfg.SetValue("display", "tint", new Color(0.5f, 0.25f, 1f, 1f));
            cfg.SetValue("display", "spawn", new Vector3(1, -2, 3.5f));
            Assert.Equal(Error.Ok, cfg.Save(path));

            var back = new ConfigFile();
            Assert.Equal(Error.Ok, back.Load(path));
            Assert.Equal("Ann \"A\"\nB", back.GetValue("player", "name").AsString());
            Assert.Equal(0.75f, back.GetValue("player", "volume").AsSingle());
            Assert.Equal(3, back.GetValue("player", "slots").AsInt32());
            Assert.True(back.GetValue("display", "fullscreen").AsBool());
            Assert.Equal(new Color(0.5f, 0.25f, 1f, 1f), (Color)back.GetValue("display", "tint"));
            Assert.Equal(new Vector3(1, -2, 3.5f), back.GetValue("display", "spawn").AsVector3());
            // Sections come back in the order they were first set.
            Assert.Equal(new[] { "player", "display" }, back.GetSections());
            Assert.Equal(7, back.GetValue("player", "missing", 7).AsInt32());
            Assert.Equal(Error.FileNotFound, new ConfigFile().Load(path + ".absent"));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
