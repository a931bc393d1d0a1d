using Godot;
using System;
using System.Threading.Tasks;

namespace Brarato.Game.Client.Hangar;

/// <summary>
/// One left-rail tab.
/// </summary>
public abstract partial class HangarTab : MarginContainer
{
    public HangarScreen Screen { get; set; } = null!;
    /// <summary>
    /// Screen must be set before Data is read; the null! default only silences the nullable
    /// warning.
    /// </summary>
    public HangarData Data => Screen.Data;
    public ClientApp App => ClientApp.Instance;

    /// <summary>Called when Data is updated.</summary>
    public virtual void OnDataChanged() { }
    public virtual void OnShown() { }
    public virtual void OnHidden() { }

    // ---- Generic two-panel layout ---------------------------------------
    // Left panel = list of rows, right panel = the currently inspected item's details.
    // OwnsStage defaults to false.
    public virtual bool OwnsStage => false;
    public Control LeftPanel { get; set; } = null!;
    public Control RightPanel { get; set; } = null!;

    /// <summary>
    /// Run <paramref name="work"/> with the given button disabled (so the player can't
    /// double-fire an action mid-mutation). Re-enables the button afterwards, also when
    /// <paramref name="work"/> throws, so exceptions don't strand the button disabled.
    /// </summary>
    protected async Task Busy(BaseButton? b, Func<Task> work)
    {
        if (b is not null) b.Disabled = true;
        // The button can be freed while the work is awaited, so it is only re-enabled if the Godot
        // object is still valid.
        try { await work(); }
        finally { if (b is not null && GodotObject.IsInstanceValid(b)) b.Disabled = false; }
    }
}
