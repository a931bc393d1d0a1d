using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Items;

namespace Brarato.Core.Stations;

/// <summary>
/// One piece of work waiting at a workstation: kind of work, item, how many,
/// gameplay seconds for each. Immutable — changes are made with copies.
/// </summary>
public sealed record BenchJob(BenchJobKind Kind, string Item, int Count, double SecondsEach);

/// <summary>
/// The line of work at a workstation: its jobs in order, a note per job saying
/// why it waits, the pieces made per job, and the state of the piece in hand.
/// An owned line (constructed with an owner) only takes its owner's jobs and
/// keeps that owner when it empties; an unowned line takes one worker's jobs at
/// a time and frees itself once empty.
/// </summary>
public sealed class WorkQueue
{
    /// <summary>Gameplay seconds are divided by this to give real seconds.</summary>
    public const double Pace = 10.0;

    /// <summary>Fewest real seconds a paced job takes.</summary>
    public const double MinSeconds = 0.1;

    /// <summary>Most real seconds SecondsFor gives.</summary>
    public const double MostSeconds = 12.0;

    /// <summary>The real seconds it takes to join a piece from two made pieces.</summary>
    public const double AssembleSeconds = 0.3;

    /// <summary>The real seconds it takes to take one piece apart back into two.</summary>
    public const double TakeApartSeconds = 0.2;

    public const double SharpenSeconds = 0.4;

    public const double LashSeconds = 0.3;

    /// <summary>Most pieces one job may hold.</summary>
    public const int MaxCount = 1000;

    /// <summary>Most jobs the line may hold at once.</summary>
    public const int MaxJobs = 20;

    public const int LoggedEachUpTo = 20;

    private readonly List<BenchJob> _jobs = new();
    private readonly List<string> _notes = new();
    /// <summary>Pieces finished on each job, kept in line with the jobs.</summary>
    private readonly List<int> _made = new();
    /// <summary>
    /// Empty means unowned; the owner never changes after construction.
    /// </summary>
    private readonly string _owner;

    /// <summary>An owner makes the line theirs from the start: Add takes only that
    /// worker's jobs.</summary>
    public WorkQueue(string owner = "")
    {
        _owner = owner;
        Worker = owner;
        Held = new Inventory();
    }

    /// <summary>The worker on the line — empty while an unowned line is empty. In an owned
    /// line the same worker always.</summary>
    public string Worker { get; private set; }

    /// <summary>The line, first to last.</summary>
    public IReadOnlyList<BenchJob> Jobs => _jobs;

    /// <summary>What keeps each job waiting; kept in line with Jobs.</summary>
    public IReadOnlyList<string> Notes => _notes;

    /// <summary>True while the line holds a job.</summary>
    public bool Busy => _jobs.Count > 0;

    /// <summary>The place in the line of the job in hand.</summary>
    public int InHand { get; private set; }

    /// <summary>Gameplay seconds spent on the current piece.</summary>
    public double Progress { get; set; }

    /// <summary>Set once work on a piece has begun; cleared when the piece is
    /// finished, dropped or the line is cleared.</summary>
    public bool Started { get; set; }

    /// <summary>What is held for the piece in hand; emptied on every reset.</summary>
    public Inventory Held { get; }

    /// <summary>Wear already on the pieces in hand; 0 when nothing is held.</summary>
    public double HeldWear { get; set; }

    /// <summary>The job under work, or null when the line is free.</summary>
    public BenchJob Current => _jobs.Count > 0 ? _jobs[InHand] : null;

    /// <summary>Pieces finished so far on the job at the given place, 0 past
    /// the end.</summary>
    public int MadeOf(int index) => index >= 0 && index < _made.Count ? _made[index] : 0;

    /// <summary>Seconds to work the given volume of a material — wood 1000 mm³
    /// per gameplay second, stone 200, others 100 — paced and clamped between
    /// MinSeconds and MostSeconds.</summary>
    public static double SecondsFor(double volumeM3, MaterialInfo material)
    {
        // For example, wood at 0.002 gives 2000 here and 2 gameplay seconds below; stone at 0.002
        // gives 10.
        double cubicMm = volumeM3 * 1e6;
        // The class is matched exactly; any class other than these two uses the slowest rate.
        double seconds = material.Class switch
        {
            "wood" => cubicMm / 1000.0,
            "stone" => cubicMm / 200.0,
            _ => cubicMm / 100.0,
        };
        // Clamped before rounding: 200 gameplay seconds pace to 20 and are capped at 12; 0.5 paces
        // to 0.05 and is raised to 0.1.
        return System.Math.Round(System.Math.Clamp(seconds / Pace, MinSeconds, MostSeconds), 2);
    }

    /// <summary>What a gameplay-seconds job time comes to in real seconds — the
    /// same pace and floor SecondsFor uses.</summary>
    public static double Paced(double seconds) => System.Math.Round(System.Math.Max(MinSeconds, seconds / Pace), 2);

    /// <summary>Put a job on the line, its count clamped to 1 .. MaxCount.
    /// An owned or busy line only takes jobs from its worker.</summary>
    /// <returns>Why the job was refused, null when the job was put on.</returns>
    public string Add(string worker, BenchJob job)
    {
        // Only an owned line or one already holding jobs checks the worker, compared
        // case-insensitively, so an idle unowned line takes anyone.
        if ((_owner.Length > 0 || Busy)
            && !string.Equals(Worker, worker, System.StringComparison.OrdinalIgnoreCase))
            return $"That queue is {Worker}'s: only they queue on it.";
        if (_jobs.Count >= MaxJobs)
            return $"Your queue here holds {MaxJobs} jobs at most: let some finish first.";
        Worker = _owner.Length > 0 ? _owner : worker;
        _jobs.Add(job with { Count = System.Math.Clamp(job.Count, 1, MaxCount) });
        // Notes and made counts stay the same length as the jobs; RemoveAt takes from all three
        // together.
        _notes.Add("");
        _made.Add(0);
        return null;
    }

    /// <summary>Set the note of the job at the place.</summary>
    public void SetNote(int index, string note)
    {
        if (index >= 0 && index < _notes.Count) _notes[index] = note;
    }

    /// <summary>
    /// Pick the job to work on: a started piece stays in hand; otherwise the
    /// first job for which <paramref name="waits"/> gives no reason becomes the
    /// job in hand and the notes from it on are cleared. Jobs that wait get the
    /// reason as their note.
    /// </summary>
    /// <returns>True when there is a piece to work on now; false when every
    /// job waits.</returns>
    public bool Pick(System.Func<int, string> waits)
    {
        // A started piece keeps its place even if its job would now wait; waits is not asked at
        // all.
        if (Started) return true;

        for (int i = 0; i < _jobs.Count; i++)
        {
            string why = waits(i);
            if (why is not null) { _notes[i] = why; continue; }

            _notes[i] = "";
            // Jobs behind the picked one were not asked this time, so stale reasons are cleared
            // rather than left showing.
            for (int j = i + 1; j < _notes.Count; j++) _notes[j] = "";
            InHand = i;
            return true;
        }
        // When every job waits, the place falls back to the front so Current still points inside
        // the line.
        InHand = 0;
        return false;
    }

    /// <summary>The piece of the job in hand is done: count it, take one off the
    /// job's count or close the job on its last piece, and reset the bench.</summary>
    public void FinishPiece()
    {
        // With no jobs there is nothing to count, and the bench is left as it is.
        if (_jobs.Count == 0) return;

        BenchJob job = _jobs[InHand];
        _made[InHand]++;
        // Made and count move together: a job of 3 with 0 made becomes 2 with 1 made.
        if (job.Count > 1) _jobs[InHand] = job with { Count = job.Count - 1 };
        else RemoveAt(InHand);
        // Reset puts the place back to 0, so the next piece needs another Pick to choose its job.
        Reset();
    }

    /// <summary>Drop the job in hand and reset the bench.</summary>
    public void DropCurrent()
    {
        if (_jobs.Count > 0) RemoveAt(InHand);
        Reset();
    }

    /// <summary>Take the job at the place off the line; removing the job in hand
    /// resets the bench.</summary>
    /// <returns>False for an index nothing sits at.</returns>
    public bool Remove(int index)
    {
        if (index < 0 || index >= _jobs.Count) return false;

        if (index == InHand)
        {
            RemoveAt(index);
            Reset();
            return true;
        }

        RemoveAt(index);
        // Keeps the place on the same job: in hand at 3, removing 1 leaves it at 2.
        if (index < InHand) InHand--;
        // This path skips Reset, so an emptied unowned line frees its worker here.
        if (_jobs.Count == 0 && _owner.Length == 0) Worker = "";
        return true;
    }

    /// <summary>Clear the line and reset the bench.</summary>
    public void Clear()
    {
        _jobs.Clear();
        _notes.Clear();
        _made.Clear();
        Reset();
    }

    /// <summary>Rebuild the queue from a save: at most MaxJobs jobs, each count
    /// clamped to 1 .. MaxCount, notes and made counts cleared, the job in hand
    /// clamped to the line, and the start and wear kept only while jobs remain.</summary>
    public void Restore(string worker, IEnumerable<BenchJob> jobs, double progress,
                        bool started, double heldWear = 0.0, int inHand = 0)
    {
        _jobs.Clear();
        // Jobs past the first MaxJobs are dropped before the counts are clamped.
        _jobs.AddRange(jobs.Take(MaxJobs).Select(j => j with { Count = System.Math.Clamp(j.Count, 1, MaxCount) }));
        _notes.Clear();
        _notes.AddRange(_jobs.Select(_ => ""));
        _made.Clear();
        _made.AddRange(_jobs.Select(_ => 0));
        // A saved worker is kept only while the unowned line has jobs.
        Worker = _owner.Length > 0 ? _owner : _jobs.Count > 0 ? worker : "";
        // A saved place past the end lands on the last job: 7 with 3 jobs becomes 2.
        InHand = _jobs.Count > 0 ? System.Math.Clamp(inHand, 0, _jobs.Count - 1) : 0;
        Progress = progress;
        Started = started && _jobs.Count > 0;
        // Wear is kept between 0 and 1, and only for a piece already started.
        HeldWear = Started ? System.Math.Clamp(heldWear, 0.0, 1.0) : 0.0;
    }

    private void RemoveAt(int index)
    {
        _jobs.RemoveAt(index);
        _notes.RemoveAt(index);
        _made.RemoveAt(index);
    }

    private void Reset()
    {
        Progress = 0;
        Started = false;
        Held.Clear();
        HeldWear = 0;
        InHand = 0;
        if (_jobs.Count == 0 && _owner.Length == 0) Worker = "";   // empty unowned lines ask for work again; an owned one keeps its owner
    }
}
