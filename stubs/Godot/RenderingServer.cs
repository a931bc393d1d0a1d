// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>
/// The rendering server of a run with no display: settings are held and nothing is drawn, so
/// render counters and timings read zero. FramePreDraw and FramePostDraw come at the end of each frame.
/// </summary>
public static partial class RenderingServer
{
    public class SignalName
    {
        public static readonly StringName FramePreDraw = "frame_pre_draw";
        public static readonly StringName FramePostDraw = "frame_post_draw";
    }

    public enum RenderingInfo { TotalObjectsInFrame = 0, TotalPrimitivesInFrame = 1, TotalDrawCallsInFrame = 2, TextureMemUsed = 3, BufferMemUsed = 4, VideoMemUsed = 5 }
    public enum ViewportRenderInfo { ObjectsInFrame = 0, PrimitivesInFrame = 1, DrawCallsInFrame = 2 }
    public enum ViewportRenderInfoType { Visible = 0, Shadow = 1, Canvas = 2 }
    public enum FogVolumeShape { Ellipsoid = 0, Cone = 1, Cylinder = 2, Box = 3, World = 4 }
    public enum ShadowQuality { Hard = 0, SoftVeryLow = 1, SoftLow = 2, SoftMedium = 3, SoftHigh = 4, SoftUltra = 5 }
    public enum EnvironmentSsaoQuality { VeryLow = 0, Low = 1, Medium = 2, High = 3, Ultra = 4 }
    public enum EnvironmentSsilQuality { VeryLow = 0, Low = 1, Medium = 2, High = 3, Ultra = 4 }

    private static readonly System.Collections.Generic.Dictionary<string, Variant> s_globalShaderParameters = new();

    public static RenderingServerInstance Singleton { get; } = new();

    public static event Action FramePreDraw
    {
        add => Singleton.FramePreDraw += value;
        remove => Singleton.FramePreDraw -= value;
    }

    public static event Action FramePostDraw
    {
        add => Singleton.FramePostDraw += value;
        remove => Singleton.FramePostDraw -= value;
    }

    public static void GlobalShaderParameterSet(StringName name, Variant value) => s_globalShaderParameters[name.ToString()] = value;
    public static Variant GlobalShaderParameterGet(StringName name) =>
        s_globalShaderParameters.TryGetValue(name.ToString(), out var v) ? v : default;

    public static ulong GetRenderingInfo(RenderingInfo info) => 0;
    public static int ViewportGetRenderInfo(Rid viewport, ViewportRenderInfoType type, ViewportRenderInfo info) => 0;
    public static void ViewportSetMeasureRenderTime(Rid viewport, bool enable) { }
    public static double ViewportGetMeasuredRenderTimeCpu(Rid viewport) => 0;
    public static double ViewportGetMeasuredRenderTimeGpu(Rid viewport) => 0;
    public static double GetFrameSetupTimeCpu() => 0;

    public static string GetCurrentRenderingMethod() => "dummy";
    public static string GetVideoAdapterName() => "headless";
    public static string GetVideoAdapterVendor() => string.Empty;
    public static string GetVideoAdapterApiVersion() => string.Empty;

    /// <summary>There is no render thread: the call runs at the end of the frame.</summary>
    public static void CallOnRenderThread(Callable callable) => callable.CallDeferred();

    /// <summary>
    /// Always gives the empty Rid (Id 0, so IsValid is false) whatever texture is passed, where
    /// Godot's Forward+ and Mobile renderers give the handle of the texture on the rendering
    /// device.
    /// </summary>
    public static Rid TextureGetRdTexture(Rid texture, bool srgb = false) => new();

    /// <summary>
    /// This setter and the six after it ignore their arguments and store nothing, where Godot
    /// applies them as server-wide environment and shadow settings.
    /// </summary>
    public static void EnvironmentSetVolumetricFogVolumeSize(int size, int depth) { }
    public static void EnvironmentSetVolumetricFogFilterActive(bool active) { }
    public static void EnvironmentGlowSetUseBicubicUpscale(bool enable) { }
    public static void EnvironmentSetSsaoQuality(EnvironmentSsaoQuality quality, bool halfSize, float adaptiveTarget, int blurPasses, float fadeOutFrom, float fadeOutTo) { }
    public static void EnvironmentSetSsilQuality(EnvironmentSsilQuality quality, bool halfSize, float adaptiveTarget, int blurPasses, float fadeOutFrom, float fadeOutTo) { }
    public static void DirectionalShadowAtlasSetSize(int size, bool is16Bits) { }
    public static void DirectionalSoftShadowFilterSetQuality(ShadowQuality quality) { }
    public static void PositionalSoftShadowFilterSetQuality(ShadowQuality quality) { }
}

/// <summary>The rendering server as an object, so its signals can be awaited with ToSignal.</summary>
public partial class RenderingServerInstance : GodotObject
{
    public event Action? FramePreDraw;
    public event Action? FramePostDraw;

    internal RenderingServerInstance()
    {
        Engine.FrameDrawn += () =>
        {
            FramePreDraw?.Invoke();
            FramePostDraw?.Invoke();
        };
    }
}
