/*
 * Keeps a column of the station's queued jobs, a stop-all button and a count of other workers in
 * step with each host state message. Update compares a fingerprint of the in-hand index and every
 * queued job with the last one drawn; only when it differs, or outlines have just arrived, does
 * Show rebuild the rows. Show keeps the active job's bar and time label, which Update nudges and
 * Tick advances between messages. Both stay null when no queued job is in hand. The cross buttons
 * and the stop button send their commands through the bench's screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Stations;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The work now at the station: the job under way with its progress ticking, the jobs behind it,
/// each able to be taken back out on its own, and a stop for all of it.
/// </summary>
public sealed class QueueView
{
    private readonly ToolBenchArea _bench;
    private readonly VBoxContainer _root = BenchStyle.Column(6);
    private readonly VBoxContainer _rows = BenchStyle.Column(7);
    private readonly Label _others = BenchStyle.Label("", 12, BenchStyle.Muted, wrap: true);
    private readonly Button _stop;

    private ProgressBar? _bar;
    private Label? _toGo;
    private string _shown = "";
    private StationStateMessage? _state;

    public QueueView(ToolBenchArea bench)
    {
        _bench = bench;
        _root.AddChild(_rows);
        _stop = BenchStyle.Button("Stop all and put the material back on your shelf",
            () => _bench.Screen.Act(StationCommand.CancelQueue));
        _stop.TooltipText = "Takes every job out of your queue. What the piece in hand had taken goes back on your shelf.";
        _stop.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _stop.CustomMinimumSize = new Vector2(120, 0);
        _root.AddChild(_stop);
        _root.AddChild(_others);
    }

    public Control Root => _root;

    public void Update(StationStateMessage state, bool outlinesCame)
    {
        _state = state;
        _stop.Visible = state.Queue.Count > 0;
        _others.Visible = state.OthersWorking > 0;
        _others.Text = state.OthersWorking == 1
            ? "1 other is making things here."
            : FormattableString.Invariant($"{state.OthersWorking} others are making things here.");

        // Progress is left out, so a message that only moves the piece along keeps the existing
        // rows. Job fields are joined with no separator inside a job.
        var fingerprint = state.InHand + string.Join("|", state.Queue.Select(q => FormattableString.Invariant($"{q.Kind}{q.Item}{q.Count}{q.SecondsEach}{q.Note}")));
        if (fingerprint != _shown || outlinesCame)
        {
            _shown = fingerprint;
            Show(state);
            return;
        }

        // Only moved: reset the bar only when it has drifted well off where the piece actually is.
        if (_bar is not null && state.InHand < state.Queue.Count)
        {
            // The bar shows one piece's progress, capped at 1, with seconds-each floored at 0.1 so
            // a zero time cannot divide by zero.
            var target = Math.Min(1.0f, state.Progress / Math.Max(0.1f, state.Queue[state.InHand].SecondsEach));
            // A bar lagging by up to 0.25 is left for Tick to catch up. A bar running more than
            // 0.05 ahead is pulled back. For example, with the bar at 0.5: a target of 0.6 keeps
            // it, 0.8 snaps it, and 0.4 snaps it.
            if (Math.Abs(_bar.Value - target) > 0.25 || target < _bar.Value - 0.05)
            {
                _bar.Value = target;
            }
        }
    }

    /// <summary>Ticks the bar between host updates so progress reads as motion, not steps.</summary>
    public void Tick(double delta)
    {
        // Returns when nothing is active, including when the queue is empty or the in-hand index
        // is past its end.
        if (_bar is null || _state is not { } state || state.InHand >= state.Queue.Count)
        {
            return;
        }

        var job = state.Queue[state.InHand];
        // Adds the frame's share of one piece. With 4 seconds each, a 0.016-second frame adds
        // 0.004.
        _bar.Value = Math.Min(1.0, _bar.Value + delta / Math.Max(0.1, job.SecondsEach));
        if (_toGo is not null)
        {
            var label = ToGo(job, _bar.Value);
            // Sets the label only when the text changes.
            if (label != _toGo.Text)
            {
                _toGo.Text = label;
            }
        }
    }

    private void Show(StationStateMessage state)
    {
        // The old references are dropped first, so Tick and Update only ever touch the new active
        // row's controls. The old rows are queued to be freed at the end of the frame.
        _bar = null;
        _toGo = null;
        foreach (var child in _rows.GetChildren())
        {
            child.QueueFree();
        }

        if (state.Queue.Count == 0)
        {
            _rows.AddChild(BenchStyle.Label("Nothing queued. Queued work carries on while you're away.", 12, BenchStyle.Faint, wrap: true));
            return;
        }

        for (var i = 0; i < state.Queue.Count; i++)
        {
            var job = state.Queue[i];
            // A per-iteration copy, so each button's callback keeps its own position and not the
            // final value of the loop counter.
            var index = i;
            var active = i == state.InHand;
            var column = BenchStyle.Column(3);

            var header = BenchStyle.Row(6);
            var what = BenchStyle.Label(Verb(job.Kind) + _bench.NameOfPart(job.Item), 12, BenchStyle.Text);
            what.ClipText = true;
            what.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            what.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            what.TooltipText = what.Text;
            what.MouseFilter = Control.MouseFilterEnum.Pass;
            header.AddChild(what);
            header.AddChild(BenchStyle.Label(
                active
                    ? FormattableString.Invariant($"{job.Count:#,0} left")
                    : job.Note.Length > 0
                        ? FormattableString.Invariant($"{job.Count:#,0} waiting")
                        : FormattableString.Invariant($"{job.Count:#,0} queued"),
                11,
                job.Note.Length > 0 && !active ? BenchStyle.Gold : BenchStyle.Muted,
                true));
            // The cancel command carries both the item and the job's position in the queue.
            var take = BenchStyle.Button("✕",
                () => _bench.Screen.Act(StationCommand.CancelQueuedJob, job.Item, index), false, 11);
            take.TooltipText = active
                ? "Take this job out of your queue: what the piece in hand had taken goes back on your shelf."
                : "Take this job out of your queue.";
            header.AddChild(take);
            column.AddChild(header);

            if (job.Note.Length > 0)
            {
                column.AddChild(BenchStyle.Label(job.Note, 11, BenchStyle.Gold, wrap: true));
            }

            if (active)
            {
                _bar = BenchStyle.Bar();
                _bar.Value = Math.Min(1.0f, state.Progress / Math.Max(0.1f, job.SecondsEach));
                column.AddChild(_bar);
                _toGo = BenchStyle.Label(ToGo(job, _bar.Value), 11, BenchStyle.Faint);
                column.AddChild(_toGo);
            }

            _rows.AddChild(column);
        }
    }

    /// <summary>
    /// An unlisted kind gets no verb, so only the part's name is shown.
    /// </summary>
    private static string Verb(BenchJobKind kind) => kind switch
    {
        BenchJobKind.Build => "Putting together: ",
        BenchJobKind.Strip => "Taking apart: ",
        BenchJobKind.Grind => "Sharpening: ",
        BenchJobKind.Reforge => "Lashing again: ",
        _ => "",
    };

    private static string ToGo(StationJob job, double done)
    {
        var each = Math.Max(0.1, job.SecondsEach);
        // Counts the unfinished part of the current piece plus the pieces still waiting. For
        // example, 3 pieces at 4 seconds with 0.5 done gives 10 seconds. Flooring at zero keeps
        // the estimate from going negative.
        var left = Math.Max(0.0, (job.Count - done) * each);
        return job.Count > 1
            ? $"{BenchStyle.Seconds(each)} each · about {BenchStyle.Duration(left)} to go"
            : $"about {BenchStyle.Duration(left)} to go";
    }
}
