using Brarato.Core.Research;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>One section of the notebook: the page it draws, the reference of the page it shows, and the
/// hooks the notebook screen calls as it opens, ticks and closes.</summary>
public abstract partial class NotebookView : Control
{
    protected NotebookView(NotebookScreen screen)
    {
        Screen = screen;
    }

    public NotebookScreen Screen { get; }
    public GameClient Client => Screen.Client;
    public Notebook Book => Client.Notebook;

    public abstract NotebookSection Section { get; }
    public abstract string? First { get; }
    public abstract string? PageRef { get; }
    public abstract void Build(VBoxContainer page);

    public virtual void Open(string reference) { }
    public virtual void Demo(string section) { }
    public virtual void Tick(double delta) { }
    public virtual void Flush() { }

    /// <summary>The id in a page reference such as "note:12", when it starts with that prefix.</summary>
    protected static int? IdIn(string reference, string prefix) =>
        reference.StartsWith(prefix, System.StringComparison.Ordinal)
        && int.TryParse(reference.AsSpan(prefix.Length), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int id)
            ? id : null;

    protected static string StationName(string station) =>
        Brarato.Core.Stations.Washing.StationName(station, BenchScreen.Plans);

    protected static ScrollContainer Scroll(Control content)
    {
        ScrollContainer scroll = BenchStyle.Scroll(content);
        scroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        return scroll;
    }

    protected static ScrollContainer ScrollAcross(Control content)
    {
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Auto,
            VerticalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        scroll.AddChild(content);
        return scroll;
    }

    /// <summary>A mark beside an entry that, pressed, makes it the marked one.</summary>
    protected static Button Marker(string text, bool marked, System.Action pressed)
    {
        Button marker = NotebookStyle.Entry(text, pressed, marked, 16);
        if (marked) marker.AddThemeFontOverride("font", NotebookStyle.Bold);
        return marker;
    }
}
