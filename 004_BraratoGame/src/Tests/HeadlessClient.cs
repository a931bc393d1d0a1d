/*
 * Runs one scripted raid client with no player input. _Ready reads the command-line options and
 * connects, and each _Process call polls the network, then, once welcomed, runs fixed 60 Hz ticks
 * that send pilot input or crew movement depending on the role. When the duration ends, the match
 * ends, the connection is rejected, or no welcome has arrived after eight seconds, it prints one
 * result line and quits with exit code 0 or 1.
 */
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>One headless client, for raid traces: joins, polls for the duration, prints a compact status, and exits.</summary>
public partial class HeadlessClient : Node
{
    private const float SimDt = 1f / 60f;

    private readonly Client.Raid.RaidClient _c = new();
    private float _t, _duration;
    private string _role = "pilot";
    private int _tick;
    private double _acc;

    public override void _Ready()
    {
        // A value without a colon splits into one element, so Connect falls back to port 7777.
        string[] a = (Args.Get("--connect") ?? "127.0.0.1:7777").Split(':');
        _duration = Args.GetFloat("--duration", 10f);
        _role = Args.Get("--role") ?? "pilot";
        // An explicit --token takes precedence over --token-file; with neither, the token is an
        // empty string.
        string token = Args.Get("--token") ?? (Args.Get("--token-file") is { } f ? System.IO.File.ReadAllText(f).Trim() : string.Empty);
        _c.NoticeReceived += n => Log.Info("client", $"notice: {n}");
        _c.Connect(a[0], a.Length > 1 ? int.Parse(a[1]) : 7777, token);
    }

    public override void _Process(double delta)
    {
        _c.Poll(delta);
        _t += (float)delta;
        _acc += delta;
        // Drive the simulation at its own 60 Hz regardless of how fast this client can render.
        while (_acc >= SimDt && _c.Welcomed)
        {
            _acc -= SimDt;
            _tick++;
            // A pilot sends input only while Predicting, so ticks before that pass without input.
            // Primary fire is on for 10 of every 30 ticks.
            if (_role == "pilot" && _c.Predicting)
                _c.SendPilot(new Vector3(0, 0, -1), new Vector3(0, 0.2f, 0), _tick % 30 < 10 ? PilotFlags.FirePrimary : PilotFlags.None);
            else if (_role == "crew")
            {
                // walk around, use the station once when seated, and keep walking so my own
                // avatar's position is measurable in the snapshot stream
                if (_c.Ships.TryGetValue(_c.MyShip, out var mine))
                {
                    if (_c.MySeat >= 0 && _tick == 30) _c.SendAction(ActionKind.UseStation, 0, 0, Vector3.Zero);
                    // A ref to the client's own crew state, so Step writes the new pose straight
                    // into it before SendCrew reads it.
                    ref var seat = ref _c.MyCrew;
                    Sim.CrewMotor.Step(ref seat, new Sim.CrewInput { Move = new(Mathf.Sin(_tick * 0.03f), 1f), Yaw = _tick * 0.01f }, mine.Interior);
                    // Crew state goes out every second tick, 30 times a second.
                    if (_tick % 2 == 0) _c.SendCrew();
                }
            }
        }
        if (_t >= _duration || _c.End != null || _c.RejectReason != null || (_t > 8 && !_c.Welcomed))
        {
            bool ok = _c.Welcomed && _c.SnapshotsReceived > 10;
            var sp = _c.Ships.TryGetValue(_c.MyShip, out var sh) ? sh.Latest.Pos : Vector3.Zero;
            GD.Print($"CLIENT RESULT role={_role} ok={ok} welcomed={_c.Welcomed} snapshots={_c.SnapshotsReceived} ships={_c.Ships.Count} crew={_c.Crew.Count} " +
                     $"shipPos={sp} lastCorrection={_c.LastCorrection:0.000} in={_c.Net.BytesIn / 1024}KiB out={_c.Net.BytesOut / 1024}KiB " +
                     $"reject={_c.RejectReason ?? "-"} end={_c.End?.Reason.ToString() ?? "-"}");
            _c.Close();
            GetTree().Quit(ok ? 0 : 1);
            // Stops this node from processing again after the quit request.
            SetProcess(false);
        }
    }
}
