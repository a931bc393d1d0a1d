/*
 * Knob, toggle-box and round-button textures, each drawn by Make from KnobAt, CheckAt or RoundAt
 * the first time it is read and then kept in its backing field. Prepare reads every one of them up
 * front.
 */
using Godot;

namespace Brarato.Client;

public static partial class Surfaces
{
    /// The knob that turns a scale value: plain, lit, and disabled at a lower alpha.
    public static ImageTexture Knob => _knob ??= Make(20, 20, static (x, y) => KnobAt(x, y, 0));
    /// <summary>
    /// Stays null until Knob is first read, so the pixels are drawn once.
    /// </summary>
    static ImageTexture? _knob;

    public static ImageTexture KnobLit => _knobLit ??= Make(20, 20, static (x, y) => KnobAt(x, y, 0.12f));
    static ImageTexture? _knobLit;

    /// <summary>
    /// Keeps the plain knob's colour and scales only its alpha by 0.45. A fully opaque pixel
    /// becomes 0.45 alpha, which Make stores as 115 (0.45 × 255 + 0.5 = 115.25).
    /// </summary>
    public static ImageTexture KnobDisabled => _knobDisabled ??= Make(20, 20, static (x, y) => { var colour = KnobAt(x, y, 0); colour.A = KnobAt(x, y, 0).A * 0.45f; return colour; });
    static ImageTexture? _knobDisabled;

    /// The toggle boxes — empty and ticked, each also disabled.
    public static ImageTexture CheckOff => _checkOff ??= Make(18, 18, static (x, y) => CheckAt(x, y, false, 1));
    static ImageTexture? _checkOff;

    public static ImageTexture CheckOn => _checkOn ??= Make(18, 18, static (x, y) => CheckAt(x, y, true, 1));
    static ImageTexture? _checkOn;

    public static ImageTexture CheckOffDisabled => _checkOffDisabled ??= Make(18, 18, static (x, y) => CheckAt(x, y, false, 0.45f));
    static ImageTexture? _checkOffDisabled;

    public static ImageTexture CheckOnDisabled => _checkOnDisabled ??= Make(18, 18, static (x, y) => CheckAt(x, y, true, 0.45f));
    static ImageTexture? _checkOnDisabled;

    /// The round button's face: plain, lit, and pressed.
    public static ImageTexture Round => _round ??= Make(28, 28, static (x, y) => RoundAt(x, y, 0));
    static ImageTexture? _round;

    public static ImageTexture RoundLit => _roundLit ??= Make(28, 28, static (x, y) => RoundAt(x, y, 1));
    static ImageTexture? _roundLit;

    public static ImageTexture RoundPressed => _roundPressed ??= Make(28, 28, static (x, y) => RoundAt(x, y, -1));
    static ImageTexture? _roundPressed;
}
