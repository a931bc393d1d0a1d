/*
 * Holds the player's display choices as static state, reads them from and writes them to a user
 * config file, and pushes them into the engine. Load fills the fields, and Save writes them back
 * and mirrors the fullscreen flag into GameSettings. ApplyWindow places and sizes the window, and
 * ApplyRendering sets vsync, frame cap, 3D scaling, anti-aliasing and the per-category graphics
 * levels on the root viewport and RenderingServer. ApplyRendering then walks every existing node
 * through ApplyTo, which can also be called later for newly created environments and particle
 * nodes. Levels is indexed by the Gfx enum, and SetPreset and SetLevel keep Quality consistent
 * with it.
 */
using System;
using System.Linq;
using Godot;

namespace Brarato.Game.Client.UI;

/// <summary>
/// Persisted player display choices, applied to the window and renderer.
/// </summary>
public static class DisplaySettings
{
    public enum WindowModeOpt { Borderless, Exclusive, Windowed }
    public enum VsyncOpt { On, Adaptive, Off }
    public enum AaOpt { Off, Fxaa, Taa, Msaa2, Msaa4 }

    public static WindowModeOpt Mode = WindowModeOpt.Borderless;
    public static Vector2I Resolution = new(1920, 1080);
    public static int Monitor = -1; // -1 = primary
    public static VsyncOpt Vsync = VsyncOpt.On;
    public static int FpsLimit = 0; // 0 = unlimited
    public static float RenderScale = 1f;
    public enum UpscaleOpt { Fsr2, Fsr1, Bilinear }
    public static UpscaleOpt Upscale = UpscaleOpt.Fsr2;
    public static AaOpt Aa = AaOpt.Fxaa;
    public enum Gfx { Shadows, Ssao, Ssil, Glow, VolumetricFog, MeshDetail, Textures, Particles }
    /// <summary>
    /// GfxLabels and GfxLevels follow Gfx enum order; each inner array names levels 0 to 3, and
    /// glow only distinguishes off (0) from on (1 to 3).
    /// </summary>
    public static readonly string[] GfxLabels = {
        "Shadows", "Ambient occlusion (SSAO)", "Indirect light (SSIL)", "Glow / bloom",
        "Volumetric fog", "Mesh detail (LOD)", "Texture quality", "Particles" };
    public static readonly string[][] GfxLevels = {
        new[] { "Low", "Medium", "High", "Ultra" },
        new[] { "Off", "Low", "Medium", "High" },
        new[] { "Off", "Low", "Medium", "High" },
        new[] { "Off", "On", "On", "On" },
        new[] { "Off", "Low", "Medium", "High" },
        new[] { "Low", "Medium", "High", "Ultra" },
        new[] { "Low", "Medium", "High", "Ultra" },
        new[] { "Low", "Medium", "High", "Ultra" } };
    public enum QualityOpt { Low, Medium, High, Ultra, Custom }
    public static QualityOpt Quality = QualityOpt.High;
    /// <summary>
    /// Rows are indexed by QualityOpt Low to Ultra and columns by Gfx order; Custom has no row. For
    /// example, the High row turns SSIL off (column 2 = 0) while textures and particles sit at
    /// Ultra (3).
    /// </summary>
    private static readonly int[][] Presets =
    {
        new[] { 0, 0, 0, 1, 1, 0, 1, 1 }, new[] { 1, 1, 0, 1, 1, 1, 2, 2 },
        new[] { 2, 2, 0, 1, 2, 2, 3, 3 }, new[] { 3, 3, 2, 1, 3, 3, 3, 3 }
    };
    /// <summary>
    /// Starts as a copy of the High row to match the default Quality, so writes through SetLevel
    /// never alter the preset table.
    /// </summary>
    public static int[] Levels = (int[])Presets[2].Clone();

    /// <summary>
    /// Level 0 keeps 35% of each particle system's amount, 1 keeps 60%, 2 keeps 85% and 3 keeps all
    /// of it.
    /// </summary>
    public static float ParticleRatio => Levels[(int)Gfx.Particles] switch { 0 => .35f, 1 => .6f, 2 => .85f, _ => 1f };

    public static int Level(Gfx g) => Levels[(int)g];

    public static void SetPreset(QualityOpt q)
    {
        Quality = q;
        // Custom keeps the current Levels so hand-picked values survive; other presets are cloned
        // so later edits don't write into Presets.
        if (q != QualityOpt.Custom) Levels = (int[])Presets[(int)q].Clone();
    }

    public static void SetLevel(Gfx g, int level)
    {
        Levels[(int)g] = Math.Clamp(level, 0, 3);
        // After each edit Quality snaps back to any preset whose row matches exactly, otherwise
        // Custom. From High {2,2,0,1,2,2,3,3}, setting SSIL to 2 gives {2,2,2,1,2,2,3,3}, which
        // matches no row, so Quality becomes Custom.
        int p = Array.FindIndex(Presets, p => p.SequenceEqual(Levels));
        Quality = p >= 0 ? (QualityOpt)p : QualityOpt.Custom;
    }

    /// <summary>
    /// Resets only the rendering choices; Mode, Resolution and Monitor are left alone, and nothing
    /// is saved or applied here.
    /// </summary>
    public static void ResetGraphics()
    {
        Vsync = VsyncOpt.On;
        FpsLimit = 0;
        RenderScale = 1f;
        Upscale = UpscaleOpt.Fsr2;
        Aa = AaOpt.Fxaa;
        SetPreset(QualityOpt.High);
    }

    // FPS options shown in the UI (0 = unlimited)
    public static readonly int[] FpsOptions = { 0, 60, 120, 144, 165, 240 };

    private const string Path = "user://display.cfg";

    /// <summary>
    /// True on the headless display server or when any listed flag appears in the engine or user
    /// command-line arguments; ApplyWindow then leaves the window untouched.
    /// </summary>
    public static bool Restricted =>
        DisplayServer.GetName() == "headless" ||
        OS.GetCmdlineArgs().Concat(OS.GetCmdlineUserArgs()).Any(x => x is
            "--windowed" or "--headless" or "--test" or "--server" or "--render-size"
            or "--play-script" or "--builder-hover" or "--screenshot");

    public static void Load()
    {
        var c = new ConfigFile();
        // A missing or unreadable file leaves every field at its current value.
        if (c.Load(Path) != Error.Ok) return;
        // Each key falls back to the field's current value, so a partial file only overrides what
        // it contains.
        Mode = (WindowModeOpt)(int)c.GetValue("display", "mode", (int)Mode);
        Resolution = (Vector2I)c.GetValue("display", "resolution", Resolution);
        Monitor = (int)c.GetValue("display", "monitor", Monitor);
        Vsync = (VsyncOpt)(int)c.GetValue("display", "vsync", (int)Vsync);
        FpsLimit = (int)c.GetValue("display", "fps_limit", FpsLimit);
        // Render scale is clamped to 0.5..1, the range ApplyRendering treats as upscaling or
        // native.
        RenderScale = Mathf.Clamp((float)c.GetValue("display", "render_scale", RenderScale), 0.5f, 1f);
        Upscale = (UpscaleOpt)(int)c.GetValue("display", "upscale", (int)Upscale);
        Aa = (AaOpt)(int)c.GetValue("display", "aa", (int)Aa);
        // Quality is clamped to 0..4 and run through SetPreset, so for a preset quality the stored
        // levels are ignored in favour of the preset row.
        SetPreset((QualityOpt)Math.Clamp((int)c.GetValue("display", "quality", (int)Quality), 0, 4));
        if (Quality == QualityOpt.Custom)
        {
            // Stored levels are used only for Custom and only when exactly eight entries are
            // present, each clamped to 0..3.
            var l = c.GetValue("display", "levels", Array.Empty<int>()).AsInt32Array();
            if (l != null && l.Length == 8) Levels = l.Select(x => Math.Clamp(x, 0, 3)).ToArray();
        }
    }

    public static void Save()
    {
        var c = new ConfigFile();
        c.SetValue("display", "mode", (int)Mode);
        c.SetValue("display", "resolution", Resolution);
        c.SetValue("display", "monitor", Monitor);
        c.SetValue("display", "vsync", (int)Vsync);
        c.SetValue("display", "fps_limit", FpsLimit);
        c.SetValue("display", "render_scale", RenderScale);
        c.SetValue("display", "upscale", (int)Upscale);
        c.SetValue("display", "aa", (int)Aa);
        c.SetValue("display", "quality", (int)Quality);
        c.SetValue("display", "levels", Levels);
        c.Save(Path);
        GameSettings.Fullscreen = Mode != WindowModeOpt.Windowed;
    }

    /// <summary>Show + resize on the configured monitor.</summary>
    public static void ApplyWindow()
    {
        // Set before the Restricted check so the flag follows Mode even when the window itself
        // isn't touched.
        GameSettings.Fullscreen = Mode != WindowModeOpt.Windowed;
        if (Restricted) return;
        int screens = DisplayServer.GetScreenCount();
        // A Monitor of -1, or an index beyond the current screen count, falls back to the primary
        // screen.
        int screen = Monitor >= 0 && Monitor < screens ? Monitor : DisplayServer.GetPrimaryScreen();
        // The window drops to windowed mode and moves to the chosen screen before any fullscreen
        // mode is entered.
        DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        DisplayServer.WindowSetCurrentScreen(screen);
        switch (Mode)
        {
            case WindowModeOpt.Borderless:
                DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
                break;
            case WindowModeOpt.Exclusive:
                // The size is set first so exclusive fullscreen takes on the chosen resolution.
                DisplayServer.WindowSetSize(Resolution);
                DisplayServer.WindowSetMode(DisplayServer.WindowMode.ExclusiveFullscreen);
                break;
            default:
                var usable = DisplayServer.ScreenGetUsableRect(screen);
                // Decoration size is the decorated size minus the client size, floored at zero per
                // axis.
                var deco = DisplayServer.WindowGetSizeWithDecorations() - DisplayServer.WindowGetSize();
                deco = new Vector2I(Math.Max(0, deco.X), Math.Max(0, deco.Y));
                // If the resolution plus decorations exceeds the usable area, the window is
                // maximized instead. For example, 1920x1080 with 30 pixels of title bar on a
                // 1920x1040 usable area maximizes.
                if (Resolution.X + deco.X > usable.Size.X || Resolution.Y + deco.Y > usable.Size.Y)
                    DisplayServer.WindowSetMode(DisplayServer.WindowMode.Maximized);
                else
                {
                    DisplayServer.WindowSetSize(Resolution);
                    // Centres the decorated window: a usable 2560x1400 at the origin with
                    // 1920x1080 and deco (0,30) gives position (320,145).
                    DisplayServer.WindowSetPosition(usable.Position + (usable.Size - Resolution - deco) / 2);
                }
                break;
        }
    }

    /// <summary>VSync plus 3D scaling on the viewport (FSR1/FSR2 + MSAA/FXAA/TAA).</summary>
    public static void ApplyRendering(Window root)
    {
        // No window / renderer exists headless.
        if (DisplayServer.GetName() == "headless") return;
        DisplayServer.WindowSetVsyncMode(Vsync switch
        {
            VsyncOpt.Adaptive => DisplayServer.VSyncMode.Adaptive,
            VsyncOpt.Off => DisplayServer.VSyncMode.Disabled,
            _ => DisplayServer.VSyncMode.Enabled,
        });
        // A limit of 0 leaves the frame rate uncapped.
        Engine.MaxFps = FpsLimit;
        root.Scaling3DScale = RenderScale;
        // At full scale (with 0.999 absorbing float error) plain bilinear is used; the chosen
        // upscaler applies only below native scale.
        root.Scaling3DMode = RenderScale >= 0.999f ? Viewport.Scaling3DModeEnum.Bilinear : Upscale switch
        {
            UpscaleOpt.Fsr2 => Viewport.Scaling3DModeEnum.Fsr2,
            UpscaleOpt.Fsr1 => Viewport.Scaling3DModeEnum.Fsr,
            _ => Viewport.Scaling3DModeEnum.Bilinear,
        };
        root.Msaa3D = Aa switch
        {
            AaOpt.Msaa2 => Viewport.Msaa.Msaa2X,
            AaOpt.Msaa4 => Viewport.Msaa.Msaa4X,
            _ => Viewport.Msaa.Disabled,
        };
        // MSAA, FXAA and TAA are mutually exclusive here: each Aa value enables at most one of
        // them.
        root.ScreenSpaceAA = Aa == AaOpt.Fxaa ? Viewport.ScreenSpaceAAEnum.Fxaa : Viewport.ScreenSpaceAAEnum.Disabled;
        root.UseTaa = Aa == AaOpt.Taa;

        // Shadows
        int sh = Level(Gfx.Shadows);
        // Shadow level 0..3 gives a directional atlas of 1024, 2048, 4096 or 8192; soft-shadow
        // quality is level + 1, capped at 5.
        RenderingServer.DirectionalShadowAtlasSetSize(sh switch { 0 => 1024, 1 => 2048, 2 => 4096, _ => 8192 }, true);
        RenderingServer.DirectionalSoftShadowFilterSetQuality((RenderingServer.ShadowQuality)Math.Min(sh + 1, 5));
        RenderingServer.PositionalSoftShadowFilterSetQuality((RenderingServer.ShadowQuality)Math.Min(sh + 1, 5));
        root.PositionalShadowAtlasSize = sh switch { 0 => 2048, 1 => 4096, 2 => 4096, _ => 8192 };

        // Screen-space passes
        int ao = Math.Max(Level(Gfx.Ssao) - 1, 0), il = Math.Max(Level(Gfx.Ssil) - 1, 0);
        // Quality is level minus one, floored at 0, so Off and Low both map to the lowest quality
        // with half-size enabled; whether the effect runs at all is decided per environment in
        // ApplyEnvironment.
        RenderingServer.EnvironmentSetSsaoQuality((RenderingServer.EnvironmentSsaoQuality)ao, ao <= 0, 0.5f, 2, 50f, 300f);
        RenderingServer.EnvironmentSetSsilQuality((RenderingServer.EnvironmentSsilQuality)il, il <= 0, 0.5f, 4, 50f, 300f);

        // Glow
        RenderingServer.EnvironmentGlowSetUseBicubicUpscale(Level(Gfx.Glow) >= 1 && sh >= 2);

        // Volumetric fog
        int vf = Level(Gfx.VolumetricFog);
        // Levels 0 and 1 use a 48x48 froxel volume, 2 uses 64x64, and 3 uses 96 wide by 128 deep;
        // temporal filtering starts at level 2.
        RenderingServer.EnvironmentSetVolumetricFogVolumeSize(
            vf <= 1 ? 48 : vf == 2 ? 64 : 96,
            vf <= 1 ? 48 : vf == 2 ? 64 : 128);
        RenderingServer.EnvironmentSetVolumetricFogFilterActive(vf >= 2);

        // LOD + mip bias (textures)
        int mlev = Level(Gfx.MeshDetail);
        // A higher LOD threshold switches to coarser meshes sooner: 4 at Low down to 0.5 at Ultra.
        root.MeshLodThreshold = mlev switch { 0 => 4f, 1 => 2f, 2 => 1f, _ => 0.5f };
        int tlev = Level(Gfx.Textures);
        // A positive mip bias samples smaller mips (blurrier): +1 at Low, down to -0.25 at Ultra
        // for sharper textures.
        root.TextureMipmapBias = tlev switch { 0 => 1f, 1 => 0.5f, 2 => 0f, _ => -0.25f };
        root.AnisotropicFilteringLevel = tlev switch
        {
            0 => Viewport.AnisotropicFiltering.Disabled,
            1 => Viewport.AnisotropicFiltering.Anisotropy4X,
            2 => Viewport.AnisotropicFiltering.Anisotropy8X,
            _ => Viewport.AnisotropicFiltering.Anisotropy16X,
        };

        // Per-environment flags + particle density, for everything already live
        foreach (var node in root.FindChildren("*", recursive: true, owned: false))
            ApplyTo(node);
    }

    /// <summary>Re-apply render flags to a (newly instantiated) environment or particle node.</summary>
    public static void ApplyTo(Node n)
    {
        // Environments come from a WorldEnvironment or a camera's own environment and are skipped
        // when null; particle nodes get the current density ratio, and all other nodes are
        // ignored.
        switch (n)
        {
            case WorldEnvironment we when we.Environment != null:
                ApplyEnvironment(we.Environment);
                break;
            case Camera3D cam when cam.Environment != null:
                ApplyEnvironment(cam.Environment);
                break;
            case GpuParticles3D ps:
                ps.AmountRatio = ParticleRatio;
                break;
            case GpuParticles2D ps2:
                ps2.AmountRatio = ParticleRatio;
                break;
        }
    }

    /// <summary>
    /// Each effect ends up on only if the environment enabled it originally and its graphics level
    /// is above 0, so settings can switch effects off but never add one the scene didn't use.
    /// </summary>
    private static void ApplyEnvironment(Godot.Environment env)
    {
        // Remember each environment's own flag the first time it is seen, so a
        // later re-apply restores it rather than clobbering it.
        bool Orig(string key, bool current)
        {
            // The first-seen value is stored once as metadata; later calls read it back, so an
            // environment whose SSAO started off stays off even at Ultra.
            if (!env.HasMeta(key)) env.SetMeta(key, current);
            return env.GetMeta(key).AsBool();
        }
        env.SsaoEnabled = Orig("ds_ssao", env.SsaoEnabled) && Level(Gfx.Ssao) > 0;
        env.SsilEnabled = Orig("ds_ssil", env.SsilEnabled) && Level(Gfx.Ssil) > 0;
        env.GlowEnabled = Orig("ds_glow", env.GlowEnabled) && Level(Gfx.Glow) > 0;
        env.VolumetricFogEnabled = Orig("ds_vfog", env.VolumetricFogEnabled) && Level(Gfx.VolumetricFog) > 0;
    }

    /// <summary>Common resolutions up to the screen's native size.</summary>
    public static System.Collections.Generic.List<Vector2I> Resolutions(int screen)
    {
        // A negative screen index means the primary screen.
        Vector2I native = DisplayServer.ScreenGetSize(screen < 0 ? DisplayServer.GetPrimaryScreen() : screen);
        // Native size always comes first; common sizes are added only if both dimensions fit and
        // they aren't already listed. On 2560x1440 native, 3440x1440 is skipped for width and
        // 2560x1440 isn't repeated.
        var list = new System.Collections.Generic.List<Vector2I> { native };
        foreach (var r in new[] { new Vector2I(3840, 2160), new(3440, 1440), new(2560, 1440), new(2560, 1080),
                                  new(1920, 1200), new(1920, 1080), new(1680, 1050), new(1600, 900), new(1366, 768), new(1280, 720) })
            if (r.X <= native.X && r.Y <= native.Y && !list.Contains(r)) list.Add(r);
        return list;
    }
}
