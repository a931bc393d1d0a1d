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

    public abstract NotebookSection Section { get; }
    public abstract string? First { get; }
    public abstract string? PageRef { get; }
    public abstract void Build(VBoxContainer page);

    public virtual void Open(string reference) { }
    public virtual void Demo(string section) { }
    public virtual void Tick(double delta) { }
    public virtual void Flush() { }
}
