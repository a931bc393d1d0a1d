using System.Linq;
using Godot;
using Brarato.Core.Research;
using Brarato.Net;

namespace Brarato.Client;

/// This open instrument's saved runs, each with a button that runs it.
/// A run belongs to the kind of instrument it was written at; the notebook
/// lists them all.
public partial class SavedRunsList : VBoxContainer
{
    private readonly BenchScreen _screen;
    private readonly string _station;
    /// <summary>
    /// Starts below any version, so the first frame always builds the list.
    /// </summary>
    private int _shownVersion = -1;

    public SavedRunsList(BenchScreen screen, string station)
    {
        _screen = screen;
        _station = station;
        AddThemeConstantOverride("separation", 5);
    }

    /// The open instrument's saved runs, in a scroll of their own.
    public static ScrollContainer Scrolling(BenchScreen screen, string station)
        => BenchStyle.Scroll(new SavedRunsList(screen, station), 6);

    public override void _Process(double delta)
    {
        // Rows are rebuilt only when the notebook's version changes, not every frame.
        if (_screen.Client.NotebookVersion == _shownVersion) return;   // once per notebook change
        _shownVersion = _screen.Client.NotebookVersion;

        // Removed before freeing so the old rows leave the layout at once instead of sitting
        // beside the new ones until the end of the frame.
        foreach (var child in GetChildren()) { RemoveChild(child); child.QueueFree(); }
        // Only runs written at this exact station key are shown; the notebook page lists every
        // run.
        var runs = _screen.Client.Notebook.Procedures.Where(p => p.Station == _station).ToList();
        if (runs.Count == 0)
        {
            AddChild(BenchStyle.Label("None saved yet.", 12, BenchStyle.Faint, false, true));
            return;
        }
        foreach (var procedure in runs)
        {
            var row = BenchStyle.Row(8);
            var name = BenchStyle.Label(procedure.Name, 13, BenchStyle.Text);
            name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            name.ClipText = true;
            row.AddChild(name);
            row.AddChild(BenchStyle.Button("Run",
                () => _screen.Act(StationCommand.RunSaved, "", procedure.Id, ""), false, 13));
            AddChild(row);
        }
    }
}
