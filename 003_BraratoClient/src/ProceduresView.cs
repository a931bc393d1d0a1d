using System;
using System.Globalization;
using System.Linq;
using Godot;
using Brarato.Core.Research;
using Brarato.Core.Stations;
using Brarato.Core.World;
using Brarato.Net;

namespace Brarato.Client;

/// Saved runs: the programs you wrote at a bench, kept in the notebook.
/// Rename, forget, or run them at an open instrument of their kind. Below
/// them, your patterns, which can be copied onto a sheet of paper.
public sealed class ProceduresView : NotebookView
{
    private int? _renaming;          // the program open for its new name
    private int? _marked;            // the saved run this page points at

    public ProceduresView(NotebookScreen screen) : base(screen) { }
    public override NotebookSection Section => NotebookSection.Procedures;
    /// <summary>
    /// Points at the first saved run, or at nothing when none are saved.
    /// </summary>
    public override string? First => Book.Procedures.Count > 0 ? "procedure:" + Book.Procedures[0].Id.ToString(CultureInfo.InvariantCulture) : null;
    public override string? PageRef => Marked() is { } p ? "procedure:" + p.Id.ToString(CultureInfo.InvariantCulture) : null;
    public override void Open(string reference)
    {
        // A reference without a readable procedure id leaves the current mark as it was.
        if (IdIn(reference, "procedure:") is { } id) _marked = id;
    }

    public override void Build(VBoxContainer page)
    {
        // Re-resolve the mark every build, so a forgotten run falls back to the first remaining
        // one and PageRef never names a run that is gone.
        _marked = Marked()?.Id;
        var column = BenchStyle.Column(0);
        column.AddChild(NotebookStyle.Label("Saved runs", 18, null, NotebookStyle.Bold));
        foreach (var run in Book.Procedures)
        {
            column.AddChild(Row(run));
            column.AddChild(NotebookStyle.Dotted());
        }
        if (Book.Procedures.Count == 0)
            column.AddChild(NotebookStyle.Label("None saved yet.", 16, NotebookStyle.Ink2, NotebookStyle.Italic));

        column.AddChild(new Control { CustomMinimumSize = new Vector2(0, 18) });
        column.AddChild(NotebookStyle.Label("Your patterns", 18, null, NotebookStyle.Bold));
        // A pattern is copied onto paper you carry; without any, the action is
        // disabled and its tooltip says where to make some.
        var carried = Client.CarriesPaper;
        foreach (var (name, text) in Client.Patterns)
        {
            var row = BenchStyle.Row(8);
            var label = NotebookStyle.Label(name, 16);
            label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(label);
            var copy = NotebookStyle.Button("Copy onto a pattern sheet", () => Client.CopyPattern(name), 13);
            copy.Disabled = !carried;
            copy.TooltipText = carried
                ? "10 g of paper"
                : "You need a thin pale sheet to copy onto: make some at a tool bench.";
            row.AddChild(copy);
            column.AddChild(row);
        }
        if (Client.Patterns.Count == 0)
            column.AddChild(NotebookStyle.Label("None saved yet.", 16, NotebookStyle.Ink2, NotebookStyle.Italic));

        page.AddChild(Scroll(column));
    }

    /// One saved run: its name, its program, and what it does with your hands.
    private Control Row(Procedure procedure)
    {
        var column = BenchStyle.Column(3);
        var frame = new MarginContainer();
        frame.AddThemeConstantOverride("margin_top", 6);
        frame.AddThemeConstantOverride("margin_bottom", 6);
        frame.AddChild(column);

        var name = BenchStyle.Row(8);
        // Only one program can be open for renaming; its field takes the place of the name marker.
        if (_renaming == procedure.Id)
        {
            var field = NotebookStyle.Field("", 260f, 16);
            field.Text = procedure.Name;
            field.MaxLength = 40;
            // Submitting sends the new name, closes the field and rebuilds, so the marker returns
            // in its place.
            field.TextSubmitted += text =>
            {
                Client.NotebookAction(NotebookCommand.RenameProcedure, "", text, procedure.Id, 0);
                _renaming = null;
                Screen.Rewrite();
            };
            // Deferred because the field is not in the scene tree yet, and a control can take
            // focus only once it is.
            field.CallDeferred(Control.MethodName.GrabFocus);
            name.AddChild(field);
        }
        else
        {
            name.AddChild(Marker(procedure.Name, procedure.Id == _marked, () => { _marked = procedure.Id; Screen.Rewrite(); }));
        }
        name.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });

        // A saved run is runnable only where it was written: a program for one
        // instrument would do nothing on another. Run it here, or say where it lives.
        var plan = BenchScreen.Plans.ByKey(procedure.Station);
        var run = Client.Station;
        // An unknown station key never matches, so such a run can only be renamed or forgotten.
        var runnable = plan is not null && run is not null && run.Kind == plan.Kind;
        var runButton = NotebookStyle.Button("Run", () =>
        {
            // The open station is read again on click, because it may have closed after the page
            // was built.
            if (Client.Station is { } open) Client.StationAction(open.Position, StationCommand.RunSaved, "", procedure.Id, "");
        }, 13);
        runButton.Disabled = !runnable;
        runButton.TooltipText = runnable ? "" : $"Open {Article(StationName(procedure.Station))} to run it";
        name.AddChild(runButton);

        name.AddChild(NotebookStyle.Button("Rename", () => { _renaming = procedure.Id; Screen.Rewrite(); }, 13));
        name.AddChild(NotebookStyle.Button("Forget", () => Client.NotebookAction(NotebookCommand.ForgetProcedure, "", "", procedure.Id, 0), 13));
        column.AddChild(name);

        // Without steps, the program is a list of cut temperatures, rounded to whole degrees: cuts
        // of 78.4 and 100 read "Cuts at 78, 100 °C".
        var detail = procedure.Steps.Count > 0
            ? ProcedureStep.Describe(procedure.Steps, Client.Items)
            : "Cuts at " + string.Join(", ", procedure.Cuts.Select(c => c.ToString("0", CultureInfo.InvariantCulture))) + " °C";
        column.AddChild(NotebookStyle.Label(
            StationName(procedure.Station) + ": " + detail, 15, NotebookStyle.Ink2, null, true));
        if (!runnable)
            column.AddChild(NotebookStyle.Label(
                "Open " + Article(StationName(procedure.Station)) + " to run it.", 14, NotebookStyle.Ink2, NotebookStyle.Italic));
        return frame;
    }

    /// The marked run: chosen here, else the first one.
    private Procedure? Marked() => Book.Procedures.FirstOrDefault(p => p.Id == _marked) ?? Book.Procedures.FirstOrDefault();

    private static string Article(string name)
    {
        // The first letter is lowered and "an" goes before a vowel: "Oven" gives "an oven",
        // "Still" gives "a still". An empty name falls to 'x' and gets "a ".
        var lowered = name.Length > 0 ? Char.ToLowerInvariant(name[0]) + name.Substring(1) : name;
        return ("aeiou".Contains(lowered.Length > 0 ? lowered[0] : 'x') ? "an " : "a ") + lowered;
    }
}
