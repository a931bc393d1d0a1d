using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Display;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The shader side of the edge-smoothing choice: cutout shaders are made here and rewritten
/// for the chosen edge form whenever it changes.
/// </summary>
internal static class EdgeForms
{
    /// <summary>The global shader parameter that turns the dither from frame to frame.</summary>
    public const string FrameDither = "frame_dither";

    /// <summary>The looks dither by where a pixel lies.</summary>
    private const string FixedDither = "dot(FRAGCOORD.xy, vec2(0.06711056, 0.00583715))";

    /// <summary>
    /// Must match FixedDither exactly apart from the frame_dither offset, because Put swaps one
    /// text for the other by exact match.
    /// </summary>
    private const string TurnedDither = "dot(FRAGCOORD.xy + vec2(frame_dither), vec2(0.06711056, 0.00583715))";

    private const string SkyAmbient = "sky_ambient";

    /// <summary>
    /// Weak references let shaders nobody uses any more be collected; each entry keeps the function
    /// that rewrites its shader for a new form.
    /// </summary>
    private static readonly List<(WeakReference<Shader> Shader, Func<CutoutEdges, string> Code)> Kept = [];

    /// <summary>The form the running shaders were told.</summary>
    public static CutoutEdges Form { get; private set; } = EdgeSmoothing.Cutouts(EdgeSmoothingLevel.Ultra);

    /// <summary>Whether seams in a mesh may be smoothed over frames: only on the Forward+ renderer.</summary>
    public static bool CanSmoothOverFrames => RenderingServer.GetCurrentRenderingMethod() == "forward_plus";

    /// <summary>Whether SMAA is available: not on the compatibility renderer.</summary>
    public static bool CanSmaa => RenderingServer.GetCurrentRenderingMethod() != "gl_compatibility";

    /// <summary>
    /// A cutout shader whose edges follow the chosen form; a baking shader is made as it is.
    /// </summary>
    public static Shader Cutout(string code)
    {
        // Shaders containing "#define BAKE" are never kept, so a change of form never rewrites
        // them.
        if (!code.Contains("#define BAKE", StringComparison.Ordinal))
            return Made(form => Put(code, form));
        return new Shader { Code = code };
    }

    /// <summary>
    /// A shader with its edges taken undecided — kept so that a change of the form can
    /// rewrite it.
    /// </summary>
    public static Shader Made(Func<CutoutEdges, string> code)
    {
        // Built with the current form, so a shader made after a Set already matches the rest.
        Shader shader = new() { Code = code(Form) };
        Kept.Add((new WeakReference<Shader>(shader), code));
        return shader;
    }

    /// <summary>Tells the running shaders the edge form that has been chosen for them.</summary>
    public static void Set(CutoutEdges form)
    {
        // An unchanged form rewrites nothing.
        if (form == Form) return;
        Form = form;
        // Entries whose shader has been collected or freed are dropped before the rewrite.
        Kept.RemoveAll(m => !m.Shader.TryGetTarget(out Shader? shader) || !GodotObject.IsInstanceValid(shader));
        foreach ((WeakReference<Shader> reference, Func<CutoutEdges, string> code) in Kept)
            if (reference.TryGetTarget(out Shader? shader))
                shader.Code = code(form);
    }

    /// <summary>Turns the dither seed before the frame is drawn.</summary>
    public static void Turn() => RenderingServer.GlobalShaderParameterSet(
        FrameDither, (float)(Engine.GetFramesDrawn() % 64 * 5.588238));

    /// <summary>
    /// For hard cutouts: drops the alpha-antialiasing lines, turns the dither with the frame,
    /// turns the look's own ambient light off and adds the sky's in its place.
    /// </summary>
    public static string Put(string code, CutoutEdges form)
    {
        // Only the hard Cutout form rewrites; every other form keeps the code as written.
        if (form != CutoutEdges.Cutout)
            return code;
        // Leading whitespace is ignored, so indented antialiasing lines are dropped too.
        string cut = string.Join('\n', code.Split('\n')
            .Where(line => !line.TrimStart().StartsWith("ALPHA_ANTIALIASING_EDGE", StringComparison.Ordinal)
                && !line.TrimStart().StartsWith("ALPHA_TEXTURE_COORDINATE", StringComparison.Ordinal)));
        // The frame_dither declaration goes right after the shader_type line, ahead of any use.
        if (cut.Contains(FixedDither, StringComparison.Ordinal))
            cut = cut.Replace(FixedDither, TurnedDither, StringComparison.Ordinal)
                .Replace("shader_type spatial;", "shader_type spatial;\nglobal uniform float frame_dither;", StringComparison.Ordinal);
        cut = WithAmbientLightDisabled(cut);
        // Declared at most once, even if the code already declares sky_ambient.
        if (!cut.Contains($"global uniform vec3 {SkyAmbient};", StringComparison.Ordinal))
            cut = cut.Replace("shader_type spatial;", $"shader_type spatial;\nglobal uniform vec3 {SkyAmbient};", StringComparison.Ordinal);
        // Added at the end of fragment so ALBEDO has its final value.
        return AtFragmentEnd(cut, $"EMISSION += ALBEDO * {SkyAmbient};");
    }

    /// <summary>
    /// Turns the look's own ambient lighting off in a lit, opaque render mode, so that the
    /// sky's ambient added on top is not painted a second time.
    /// </summary>
    private static string WithAmbientLightDisabled(string code) => string.Join('\n', code.Split('\n').Select(line =>
    {
        string rendering = line.TrimStart();
        // A line is skipped if already disabled, so running this twice adds the mode once.
        if (!rendering.StartsWith("render_mode ", StringComparison.Ordinal)
            || rendering.Contains("blend_", StringComparison.Ordinal)
            || rendering.Contains("unshaded", StringComparison.Ordinal)
            || rendering.Contains("depth_draw_never", StringComparison.Ordinal)
            || rendering.Contains("ambient_light_disabled", StringComparison.Ordinal))
            return line;
        // Inserted before the last ';': "render_mode cull_disabled;" becomes "render_mode
        // cull_disabled, ambient_light_disabled;". A line with no ';' is left alone.
        int modes = line.LastIndexOf(';');
        return modes < 0 ? line : line[..modes] + ", ambient_light_disabled" + line[modes..];
    }));

    /// <summary>Puts a line just before the fragment's matching brace.</summary>
    private static string AtFragmentEnd(string code, string statement)
    {
        // Needs this exact text; other spacing leaves the code unchanged.
        int start = code.IndexOf("void fragment() {", StringComparison.Ordinal);
        if (start < 0)
            return code;
        int depth = 0;
        for (int i = code.IndexOf('{', start); i < code.Length; i++)
        {
            // Braces inside // comments are not counted.
            if (code[i] == '/' && i + 1 < code.Length && code[i + 1] == '/')
            {
                int newline = code.IndexOf('\n', i);
                i = newline < 0 ? code.Length : newline;
                continue;
            }
            depth += code[i] switch { '{' => 1, '}' => -1, _ => 0 };
            // Depth is back to zero at the brace matching the opening one; the statement goes just
            // before it.
            if (depth == 0)
                return code[..i] + "    " + statement + "\n" + code[i..];
        }
        // Unbalanced braces leave the code unchanged.
        return code;
    }
}
