using System;
using System.Globalization;
using System.Linq;

using Godot;
using Brarato.Core.Research;

using Brarato.Net;

namespace Brarato.Client;

/// <summary>
/// The experiment page: everything a station has written down, newest first,
/// with what it was fed, what came of it, and the caveats that travel with it.
/// </summary>
public sealed class ExperimentsView : NotebookView
{
	const int Page = 40;

	int? _naming;
	int? _marked;
	int _listed = Page;

	public ExperimentsView(NotebookScreen screen) : base(screen) { }

	public override NotebookSection Section => NotebookSection.Experiments;

	public override string First =>
		Book.Experiments.Count > 0
			? $"experiment:{Book.Experiments[^1].Id.ToString(CultureInfo.InvariantCulture)}"
			: null;

	public override string PageRef =>
		Marked() is Experiment e
			? $"experiment:{e.Id.ToString(CultureInfo.InvariantCulture)}"
			: null;

	public override void Open(string reference)
	{
		if (IdIn(reference, "experiment:") is int id)
		{
			_marked = id;
			// The book holds oldest first, so the entry at index i is row Count − i when listed
			// newest first. With 100 entries and i = 30, at least 70 rows show. An id not in the
			// book gives −1, which lists everything.
			_listed = Math.Max(
				_listed,
				Book.Experiments.Count - Book.Experiments.ToList().FindIndex(e => e.Id == id));
		}
	}

	public override void Build(VBoxContainer page)
	{
		// Pins the mark to a result that still exists, falling back to the newest. It is null when
		// the book is empty.
		_marked = Marked()?.Id;
		page.AddChild(NotebookStyle.Label("Written down by itself at every bench.", 15, NotebookStyle.Ink2));

		var column = BenchStyle.Column();
		// Reverse puts the newest first, matching the order Open assumes.
		foreach (var experiment in Book.Experiments.Reverse().Take(_listed))
		{
			column.AddChild(Row(experiment));
			column.AddChild(NotebookStyle.Dotted());
		}

		if (Book.Experiments.Count == 0)
		{
			column.AddChild(NotebookStyle.Label("Nothing yet.", 16, NotebookStyle.Ink2, NotebookStyle.Italic));
		}
		else if (Book.Experiments.Count > _listed)
		{
			var more = NotebookStyle.Button("Older ones", () =>
			{
				_listed += Page;
				Screen.Rewrite();
			}, 13);
			more.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
			column.AddChild(more);
		}

		page.AddChild(Scroll(column));
	}

	/// <summary>
	/// One result back: when, at which station, what came of it and any
	/// caveat, and the control for keeping it as a procedure. Marking one
	/// selects it on this page.
	/// </summary>
	Control Row(Experiment experiment)
	{
		var inner = BenchStyle.Row(12);
		var row = new MarginContainer();
		row.AddThemeConstantOverride("margin_top", 6);
		row.AddThemeConstantOverride("margin_bottom", 6);
		row.AddChild(inner);

		var day =
			NotebookText.DayAndTime(experiment.WorldSeconds, Client.DaySeconds).Split(", ");
		var when = NotebookStyle.Mono(string.Join("\n", day), 12, NotebookStyle.Ink2);
		when.CustomMinimumSize = new Vector2(70, 0);
		when.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
		inner.AddChild(when);

		// An item unknown to the client weighs 0 instead of failing the lookup.
		double Kg(string item) =>
			Client.Items.Contains(item) ? Client.Items[item].UnitKg : 0;
		var (happened, then) = NotebookText.ExperimentText(experiment, Client.NameInText, Kg);

		var words = BenchStyle.Column(2);
		words.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		words.AddChild(Marker(
			StationName(experiment.Station),
			experiment.Id == _marked,
			() =>
			{
				_marked = experiment.Id;
				Screen.Rewrite();
			}));
		words.AddChild(NotebookStyle.Label(happened, 16, wrap: true));
		words.AddChild(NotebookStyle.Label(then, 15, NotebookStyle.Ink2, wrap: true));
		if (experiment.Seen.Count > 0)
		{
			words.AddChild(NotebookStyle.Label(
				string.Join(" ", experiment.Seen), 14, NotebookStyle.Ink2, NotebookStyle.Italic, wrap: true));
		}

		inner.AddChild(words);
		if (experiment.CanRepeat)
		{
			inner.AddChild(Saving(experiment));
		}

		return row;
	}

	/// <summary>
	/// The one to keep down: the marked result if there is one to find, else
	/// the newest. The mark is stored as an id, not a count — a later figure
	/// sliding the history along neither loses it nor points at a different
	/// result.
	/// </summary>
	Experiment Marked() =>
		_marked is int id && Book.ExperimentById(id) is Experiment found
			? found
			: Book.Experiments.LastOrDefault();

	/// <summary>
	/// Keeping what worked: shows it as saved when a matching procedure
	/// exists, else offers to save it, and once asked, a field to name it.
	/// </summary>
	Control Saving(Experiment experiment)
	{
		// Matching is order-sensitive: the same steps in another order count as a different
		// procedure.
		if (Book.Procedures.Any(p =>
			    p.Station == experiment.Station
			    && p.Steps.SequenceEqual(experiment.Steps)
			    && p.Cuts.SequenceEqual(experiment.Cuts)))
		{
			var kept = NotebookStyle.Button("Saved ✓", () => { }, 13);
			kept.Disabled = true;
			kept.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
			return kept;
		}

		// Only one row at a time shows the naming field, keyed by experiment id.
		if (_naming != experiment.Id)
		{
			var save = NotebookStyle.Button(
				"Save as a procedure", () =>
				{
					_naming = experiment.Id;
					Screen.Rewrite();
				}, 13);
			save.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
			return save;
		}

		var row = BenchStyle.Row(6);
		row.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
		var name = NotebookStyle.Field("Call it…", 180, 15);
		name.MaxLength = Page;
		void Save()
		{
			// A blank or whitespace-only name does nothing. A non-blank name is sent untrimmed.
			if (name.Text.Trim().Length > 0)
			{
				Client.NotebookAction(NotebookCommand.SaveProcedure, text: name.Text, amount: experiment.Id);
				_naming = null;
				Screen.Rewrite();
			}
		}
		name.TextSubmitted += _ => Save();
		row.AddChild(name);
		row.AddChild(NotebookStyle.Button("Save", Save, 13));
		// Deferred, since the field is not yet in the scene tree when built.
		name.CallDeferred(Control.MethodName.GrabFocus);
		return row;
	}
}
