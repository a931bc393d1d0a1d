using Godot;
using Brarato.Game.Client.Raid;
using Brarato.Game.Common;
using Brarato.Game.Tests;

namespace Brarato.Game.Audio;

/// <summary>
/// Owns the game's audio stack: music, ambience, engine, thrusters and the
/// sound router. Polls the observer once a frame and hands the resulting
/// context to each layer. Does nothing on a server or a headless run.
/// </summary>
public partial class AudioDirector : Node
{
    bool _active;

    public static AudioDirector Instance { get; private set; }

    public readonly GameObserver Observer = new GameObserver();
    public AudioContext Context { get; private set; } = new AudioContext();

    public MusicStateMachine Music { get; private set; }
    public AmbienceDirector Ambience { get; private set; }
    public EngineAudio Engine3 { get; private set; }
    public SoundRouter Router { get; private set; }
    public ThrusterAudio Thrusters { get; private set; }

    public override void _Ready()
    {
        Instance = this;
        // Always keeps audio processing while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        if (Args.IsServer)
        {
            SetProcess(false);
            return;
        }
        // Buses and layers are built before the test check so an audio test run has them to drive.
        AudioBuses.Ensure();
        Build();
        bool headless = DisplayServer.GetName() == "headless";
        // An audio test run waits for its runner before doing anything.
        if (Args.Get("--test") == "audio")
        {
            GetTree().NodeAdded += OnTestRunner;
            SetProcess(false);
            return;
        }
        if (headless)
        {
            SetProcess(false);
            return;
        }
        AudioBuses.Load();
        _active = true;
        GetTree().NodeAdded += OnNodeAdded;
    }

    void Build()
    {
        Music = new MusicStateMachine { Name = "Music" };
        Ambience = new AmbienceDirector { Name = "Ambience" };
        Engine3 = new EngineAudio { Name = "Engine" };
        Router = new SoundRouter { Name = "Router", Observer = Observer };
        AddChild(Music);
        AddChild(Ambience);
        AddChild(Engine3);
        AddChild(Router);
        Thrusters = new ThrusterAudio { Name = "Thrusters" };
        AddChild(Thrusters);
    }

    void OnNodeAdded(Node n)
    {
        Observer.Track(n);
        Router.OnNodeAdded(n);
    }

    void OnTestRunner(Node n)
    {
        if (n is TestRunner runner)
        {
            // Unsubscribes on the first runner, so the test starts only once.
            GetTree().NodeAdded -= OnTestRunner;
            AudioTest.Run(this, runner.Report);
        }
    }

    public override void _Process(double delta)
    {
        if (!_active) return;
        float dt = (float)delta;
        // Poll first, so every layer this frame reads the same context snapshot.
        Context = Observer.Poll(dt);
        Music.Update(Context, dt);
        Ambience.Update(Context, dt);
        Engine3.Update(Context, dt);
        RaidSession raid = Observer.Raid;
        // The raid node may already be freed; IsInstanceValid guards against touching it.
        if (raid != null && IsInstanceValid(raid) && raid.IsInsideTree() && Context.InRaid)
            Thrusters.UpdateRaid(raid, Context, dt);
        Router.Tick();
    }

    /// <summary>
    /// Steps the music, ambience and engine layers through a fixed context
    /// for the given number of seconds, in steps of <paramref name="step"/>.
    /// </summary>
    public void Drive(AudioContext c, float seconds, float step = 0.1f)
    {
        // Step must be positive or the loop never ends; seconds of zero or less runs no steps. One
        // second at 0.1 gives about ten steps.
        for (float t = 0f; t < seconds; t += step)
        {
            Context = c;
            Music.Update(c, step);
            Ambience.Update(c, step);
            Engine3.Update(c, step);
        }
    }

    public override void _ExitTree()
    {
        // Clears only its own reference, so a newer director is left in place.
        if (Instance == this) Instance = null;
        AudioCatalog.Clear();
    }
}
