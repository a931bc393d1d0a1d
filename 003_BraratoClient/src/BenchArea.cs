using System.Collections.Generic;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// One part of the bench — a carry, an output, or a docked ship's hold — and the three columns it
/// occupies. The station scene owns the chrome, the rail, and the screen title; the part owns what
/// happens inside its columns, and asks for the rail to be replaced with <see cref="Left"/> when
/// moving from one part to another wouldn't make sense in that space.
///
/// Any scene deriving from <see cref="BenchScreen"/> mostly decides where the shared pieces sit
/// and lets the part paint into the rest. A module whose way of being worked on is genuinely
/// different can override those methods, but nothing else should need to.
/// </summary>
public abstract class BenchArea(BenchScreen screen)
{
    /// <summary>
    /// The screen is fixed for the life of the area, and Client is read through it on every use.
    /// </summary>
    protected BenchScreen Screen { get; } = screen;
    protected GameClient Client => Screen.Client;

    /// <summary>
    /// Centre and Right must always be supplied. Left stays null unless the rail should give way.
    /// </summary>
    public abstract Control Centre { get; }
    public abstract Control Right { get; }
    public virtual Control? Left => null;

    /// <summary>The caption over the left column — "Carrying", "Output".</summary>
    public abstract string FirstLine { get; }

    /// <summary>When <see cref="Left"/> is replacing the rail, the area supplies its own caption
    /// above it.</summary>
    public virtual bool ShowsOwnLeft => false;

    /// <summary>The ship part shows what it is standing over, above the caption.</summary>
    public virtual string Subtitle => "";

    public virtual string CarryHint => "";

    public virtual string CarrySignature => "";

    /// <summary>Whether <paramref name="item"/> can be used here.</summary>
    public virtual bool UsefulHere(string item) => true;

    /// <summary>Whether a carry row is the route under way.</summary>
    public virtual bool IsChosen(string item) => false;

    /// <summary>The tooltip for <paramref name="kg"/> of <paramref name="item"/>: its name and the
    /// mass, or the bare id when the item is not known.</summary>
    public virtual string Tip(string item, float kg)
        => Client.Items.Contains(item) ? $"{Client.Items[item].Name}\n{BenchStyle.Kg(kg)}" : item;

    /// <summary>
    /// By default a new station state is ignored and a frame tick does nothing. Parts that show
    /// live state override these.
    /// </summary>
    public virtual void Update(StationStateMessage state) { }
    public virtual void Tick(double delta) { }

    /// <summary>Put everything wanted here, in one step.</summary>
    public virtual void PutAll(string item) { }

    /// <summary>
    /// By default this sends a Take for the item with 0 and an empty string. Parts that need other
    /// arguments override it.
    /// </summary>
    public virtual void TakeBack(string item)
        => Screen.Act(StationCommand.Take, item, 0, "");

    public virtual void CarryClicked(string item) { }

    /// <summary>Other carries this row might belong to, offered by <paramref name="item"/>'s context
    /// menu. Empty when there is no meaningful alternative.</summary>
    public virtual IReadOnlyList<(string Label, System.Action Act)> CarryChoices(string item)
        => [];

    /// <summary>Start, or cancel, the work this part is waiting on — for the bench's one button.</summary>
    public virtual void MainAction() { }

    /// <summary>Fill the reading and the pointer with what this part has to say about its next
    /// <paramref name="step"/>, without changing any of it. <c>null</c> puts away what was put
    /// there.</summary>
    public virtual void Demo(string? step) { }
}
