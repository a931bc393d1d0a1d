/*
 * Keeps a short list of chosen reading ids and rebuilds the whole page from it on each Build. On
 * the left is a newest-first checklist of readings. On the right the chosen spectra appear either
 * as separate strips one under another or as one strip carrying every chosen spectrum, with a
 * dashed key row for each. Clicks on the checklist, the two tabs and Open change the list or the
 * mode, then Screen.Rewrite redraws the page. The id list is also the page reference: "reading:"
 * followed by the ids joined with commas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Brarato.Core.Research;
using Brarato.Core.World;

namespace Brarato.Client;

/// Spectra: your readings compared. Choose up to six of your own and see
/// them one under another or laid over one another.
public sealed class SpectraView : NotebookView
{
    private const int MostChosen = 6;
    /// <summary>
    /// Caps how many of the newest readings the checklist shows; Open can still choose an older one
    /// by its id.
    /// </summary>
    private const int Listed = 120;
    private const float StripWidth = 440f;

    private readonly List<int> _chosen = new();
    private bool _laidOver;

    public SpectraView(NotebookScreen screen) : base(screen) { }
    public override NotebookSection Section => NotebookSection.Spectra;
    /// <summary>
    /// Points at the newest reading, which is the last one in Book.Readings.
    /// </summary>
    public override string? First => Book.Readings.Count > 0 ? "reading:" + Book.Readings[Book.Readings.Count - 1].Id.ToString(CultureInfo.InvariantCulture) : null;
    public override string? PageRef => _chosen.Count > 0
        ? "reading:" + string.Join(",", _chosen.Select(id => id.ToString(CultureInfo.InvariantCulture)))
        : null;
    public override void Open(string reference)
    {
        // Skipping an id that is already chosen keeps duplicates out of the six places.
        if (IdIn(reference, "reading:") is { } id && !_chosen.Contains(id)) Choose(id);
    }

    public override void Demo(string section)
    {
        _chosen.Clear();
        // Overlays the last three readings, or fewer when the book holds fewer.
        _chosen.AddRange(Book.Readings.TakeLast(3).Select(r => r.Id));
        _laidOver = true;
    }

    public override void Build(VBoxContainer page)
    {
        // Drops ids whose reading is no longer in the book, so the checklist, the page reference
        // and the limit of six count only readings that still exist.
        _chosen.RemoveAll(id => Book.ReadingById(id) is null);
        var split = BenchStyle.Row(18);
        split.SizeFlagsVertical = SizeFlags.ExpandFill;
        page.AddChild(split);

        var list = BenchStyle.Column(0);
        foreach (var reading in Book.Readings.Reverse().Take(Listed))
        {
            var id = reading.Id;
            var entry = NotebookStyle.Entry(
                (_chosen.Contains(id) ? "☑" : "☐") + "  " + Client.NameOf(reading.Substance),
                () => { if (!_chosen.Remove(id)) Choose(id); Screen.Rewrite(); }, _chosen.Contains(id), 15);
            entry.TooltipText = NotebookText.DayAndTime(reading.WorldSeconds, Client.DaySeconds);
            list.AddChild(entry);
        }
        if (Book.Readings.Count == 0)
            list.AddChild(NotebookStyle.Label("No readings yet.", 16, NotebookStyle.Ink2, NotebookStyle.Italic));
        var listing = BenchStyle.Scroll(list, 6);
        listing.CustomMinimumSize = new Vector2(260f, 0f);
        split.AddChild(listing);

        split.AddChild(new ColorRect { Color = NotebookStyle.Rule, CustomMinimumSize = new Vector2(1f, 0f), MouseFilter = Control.MouseFilterEnum.Ignore });

        var viewbench = BenchStyle.Column(10);
        var tabs = BenchStyle.Row(4);
        tabs.AddChild(NotebookStyle.Tab("One under another", !_laidOver, () => Lay(false)));
        tabs.AddChild(NotebookStyle.Tab("Laid over", _laidOver, () => Lay(true)));
        viewbench.AddChild(tabs);
        viewbench.AddChild(NotebookStyle.Solid());

        // OfType drops the nulls that ReadingById gives for unknown ids.
        var chosen = _chosen.Select(Book.ReadingById).OfType<Reading>().ToList();
        if (chosen.Count == 0)
            viewbench.AddChild(NotebookStyle.Label("Choose up to " + NotebookText.Count(MostChosen) + " readings.", 16, NotebookStyle.Ink2, NotebookStyle.Italic));
        else if (_laidOver)
        {
            // One pasted sheet carrying every chosen spectrum at once.
            viewbench.AddChild(NotebookStyle.Pasted(new SpectrumStrip { Layers = [.. chosen.Select(r => r.Lines)], CustomMinimumSize = new Vector2(StripWidth, 150f) }));
            // The index i follows the order in which the readings were put into Layers, so each
            // key row's sample lines up with its own layer.
            for (var i = 0; i < chosen.Count; i++)
            {
                var key = BenchStyle.Row(10);
                key.AddChild(NotebookStyle.Pasted(new DashSample(i)));
                key.AddChild(Named(chosen[i]));
                viewbench.AddChild(key);
            }
        }
        else
        {
            foreach (var reading in chosen)
            {
                viewbench.AddChild(Named(reading));
                viewbench.AddChild(NotebookStyle.Pasted(new SpectrumStrip { Lines = reading.Lines, CustomMinimumSize = new Vector2(StripWidth, 84f) }));
            }
        }
        split.AddChild(Scroll(viewbench));
    }

    private void Choose(int id)
    {
        _chosen.Add(id);
        // Choosing past the limit drops the oldest choice: with ids 1 to 6 chosen, choosing 9
        // leaves 2, 3, 4, 5, 6, 9.
        if (_chosen.Count > MostChosen) _chosen.RemoveAt(0);
    }
    private void Lay(bool over) { _laidOver = over; Screen.Rewrite(); }

    private HBoxContainer Named(Reading reading)
    {
        var row = BenchStyle.Row(10);
        row.AddChild(NotebookStyle.Label(Client.NameOf(reading.Substance), 16, null, NotebookStyle.Bold));
        row.AddChild(NotebookStyle.Mono(NotebookText.DayAndTime(reading.WorldSeconds, Client.DaySeconds), 12, NotebookStyle.Ink2));
        return row;
    }
}

/// A dashed line of one of the overlaid strips' tints, for the key beside it.
public partial class DashSample : Control
{
    private readonly int _layer;
    public DashSample(int layer) { _layer = layer; CustomMinimumSize = new Vector2(44f, 10f); MouseFilter = MouseFilterEnum.Ignore; }
    /// <summary>
    /// The layer index wraps around the tints, so with four tints, layer 5 would use tint 1.
    /// </summary>
    public override void _Draw() => SpectrumStrip.Dashed(
        this, new Vector2(2f, Size.Y / 2f), new Vector2(Size.X - 2f, Size.Y / 2f),
        2.5f, SpectrumStrip.Tints[_layer % SpectrumStrip.Tints.Length], _layer);
}
