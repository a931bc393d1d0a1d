using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Display;
using Brarato.Core.World.Meshing;
using Godot;

namespace Brarato.Client;
public sealed class Preferences
{
    private const string Path = "user://settings.cfg";

    public float MouseSensitivity { get; set; } = 0.0025f;
    public bool InvertMouse { get; set; }
    public float FieldOfView { get; set; } = 75f;
    public bool Fullscreen { get; set; }
    public bool VSync { get; set; } = true;

    // Graphics. The things a player turns up or down when the picture stutters.
    public PictureSettings Picture
    {
        // A fresh PictureSettings is built from the eighteen properties on every read, so the
        // graphics settings change only when a value is assigned back through the setter.
        get => new(TextureDetail, TextureVariety, SurfaceShine, Water, GroundCover, Trees,
            BouncedLight, Clouds, SecondSunLight, Moonlight, LightShafts, Shadows,
            EdgeSmoothing, AmbientOcclusion, Glow, RenderScale, DrawMetres, FarLand);
        // The tuple assignment evaluates every value member before assigning any of them, so the
        // order of the two lists must match name for name.
        set
        {
            (TextureDetail, TextureVariety, SurfaceShine, Water, GroundCover, Trees,
             BouncedLight, Clouds, SecondSunLight, Moonlight, LightShafts,
             Shadows, EdgeSmoothing, AmbientOcclusion, Glow, RenderScale, DrawMetres, FarLand)
                = (value.TextureDetail, value.TextureVariety, value.SurfaceShine, value.Water,
                   value.GroundCover, value.Trees, value.BouncedLight, value.Clouds,
                   value.SecondSunLight, value.Moonlight, value.LightShafts, value.Shadows,
                   value.EdgeSmoothing, value.AmbientOcclusion, value.Glow, value.RenderScale,
                   value.DrawMetres, value.FarLand);
        }
    }
    public GraphicsLevel Shadows { get; set; } = GraphicsLevel.Medium;
    public bool AmbientOcclusion { get; set; } = true;
    public bool Glow { get; set; } = true;
    public EdgeSmoothingLevel EdgeSmoothing { get; set; } = EdgeSmoothingLevel.Taa;
    public float RenderScale { get; set; } = 1f;
    /// <summary>
    /// Saved under the key draw_distance, and read back through DrawDistance.FromSaved, which is
    /// given no fallback of its own here.
    /// </summary>
    public int DrawMetres { get; set; } = 192;
    public GraphicsLevel FarLand { get; set; } = GraphicsLevel.Medium;
    public float UiScale { get; set; } = 1f;
    public bool ShowReadout { get; set; } = true;

    /// <summary>A first start has no settings file yet so a quality default can take effect.</summary>
    public bool FirstStart { get; private set; }
    /// <summary>No saved file knows render_scale, so this is an install from before quality that shipped.</summary>
    public bool BeforeQuality { get; private set; }

    public float Volume { get; set; } = 0.8f;
    public TerrainShape TerrainShape { get; set; } = TerrainShape.Double;
    public bool FineTextures { get; set; } = true;

    public GraphicsLevel BouncedLight { get; set; } = GraphicsLevel.Medium;
    public GraphicsLevel Clouds { get; set; } = GraphicsLevel.Medium;
    public GraphicsLevel SecondSunLight { get; set; } = GraphicsLevel.Medium;
    public GraphicsLevel Moonlight { get; set; } = GraphicsLevel.Medium;
    public GraphicsLevel LightShafts { get; set; } = GraphicsLevel.Medium;

    // How the land reads, in steps of what the eye can still tell apart.
    public GraphicsLevel TextureDetail { get; set; } = GraphicsLevel.Medium;
    public GraphicsLevel TextureVariety { get; set; } = GraphicsLevel.Medium;
    public GraphicsLevel SurfaceShine { get; set; } = GraphicsLevel.Medium;
    public GraphicsLevel Water { get; set; } = GraphicsLevel.Medium;
    public GraphicsLevel GroundCover { get; set; } = GraphicsLevel.Medium;
    public GraphicsLevel Trees { get; set; } = GraphicsLevel.Medium;

    public string LastServer { get; set; } = "";
    public string LastName { get; set; } = "";

    /// <summary>
    /// Action name to Godot key, saved as integers in the keys section under the action's name.
    /// </summary>
    public Dictionary<string, Key> Bindings { get; } = new();
    
    // One loadout per server, bench, or anything else asked for a name.
    public Dictionary<string, string[]> Hotbars { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Which benches this player has already read the help of.
    /// </summary>
    public HashSet<string> SeenBenches { get; } = new();

    /// <summary>Writes only the seen benches into the saved settings, leaving the rest as it is.</summary>
    public void SaveSeen()
    {
        var file = new ConfigFile();
        // Loading first keeps every other saved key. The file written is whatever this load
        // brought in, plus the seen benches.
        // With no file yet nothing is written, so the next start is still a first start.
        if (file.Load(Path) != Error.Ok) return;
        // Same section, key and '|'-joined format that Save writes and Load splits.
        file.SetValue("help", "seen_benches", string.Join('|', SeenBenches));
        file.Save(Path);
    }

    /// <summary>
    /// Initialised when Current is first read, so Load runs once and every caller shares the same
    /// instance and the same Changed event.
    /// </summary>
    public static Preferences Current { get; } = Load();
    /// <summary>
    /// Raised only by Save. SaveSeen and SaveHotbar write without raising it.
    /// </summary>
    public event Action? Changed;

    public void Save()
    {
        // Starts empty rather than loading, so the written file holds exactly the keys set below.
        // A hotbar removed from Hotbars, for instance, is gone from the file after this call.
        var file = new ConfigFile();
        file.SetValue("mouse", "sensitivity", MouseSensitivity);
        file.SetValue("mouse", "invert", InvertMouse);
        file.SetValue("view", "fov", FieldOfView);
        // The plain on/off key is written next to shadow_quality, and Load hands both to
        // SunShadows.FromSaved.
        file.SetValue("view", "shadows", (int)Shadows != 0);
        file.SetValue("view", "shadow_quality", (int)Shadows);
        file.SetValue("view", "ambient_occlusion", AmbientOcclusion);
        file.SetValue("view", "glow", Glow);
        file.SetValue("view", "edge_smoothing", (int)EdgeSmoothing);
        file.SetValue("view", "render_scale", RenderScale);
        file.SetValue("view", "draw_distance", DrawMetres);
        file.SetValue("view", "far_land", (int)FarLand);
        file.SetValue("view", "ui_scale", UiScale);
        file.SetValue("view", "readout", ShowReadout);
        file.SetValue("sound", "volume", Volume);
        file.SetValue("view", "terrain_shape", (int)TerrainShape);
        file.SetValue("view", "fine_textures", FineTextures);
        file.SetValue("view", "bounced_light", (int)BouncedLight);
        file.SetValue("view", "clouds", (int)Clouds);
        file.SetValue("view", "second_sun_light", (int)SecondSunLight);
        file.SetValue("view", "moonlight", (int)Moonlight);
        file.SetValue("view", "light_shafts", (int)LightShafts);
        file.SetValue("view", "texture_detail", (int)TextureDetail);
        file.SetValue("view", "texture_variety", (int)TextureVariety);
        file.SetValue("view", "surface_shine", (int)SurfaceShine);
        file.SetValue("view", "water", (int)Water);
        file.SetValue("view", "ground_cover", (int)GroundCover);
        file.SetValue("view", "trees", (int)Trees);
        file.SetValue("display", "fullscreen", Fullscreen);
        file.SetValue("display", "vsync", VSync);
        file.SetValue("display", "max_fps", MaxFps);
        file.SetValue("join", "server", LastServer);
        file.SetValue("join", "name", LastName);
        foreach (var (action, key) in Bindings)
            file.SetValue("keys", action, (int)key);
        foreach (var (name, slots) in Hotbars)
            file.SetValue("hotbar", name, string.Join('|', slots));
        file.SetValue("help", "seen_benches", string.Join('|', SeenBenches));
        file.Save(Path);
        // Listeners run after the file is saved, with the properties already holding the new
        // values.
        Changed?.Invoke();
    }

    /// <summary>The same write <see cref="Save"/> makes, for the hotbars alone.</summary>
    public void SaveHotbar(string name, string[] slots)
    {
        // The in-memory loadout changes even when the write below is skipped, so a later Save
        // still stores it.
        Hotbars[name] = slots;
        var file = new ConfigFile();
        // With no file yet nothing is written, as in SaveSeen.
        if (file.Load(Path) != Error.Ok) return;
        // Only this name's key is replaced. Every other saved key stays as the load above found
        // it. Slots are stored as given, and Load pads or cuts them to nine.
        file.SetValue("hotbar", name, string.Join('|', slots));
        file.Save(Path);
    }

    /// <summary>
    /// Written under display/max_fps and read back with a direct integer cast, with 0 as the
    /// default.
    /// </summary>
    public int MaxFps { get; set; } = 0;

    private static Preferences Load()
    {
        var p = new Preferences();
        var file = new ConfigFile();

        // Gives the stored number only when the key exists and holds an integer Variant. A float,
        // bool or string there counts as missing, so the FromSaved helper receives null instead of
        // a failed cast.
        long? Saved(string section, string key) =>
            file.HasSectionKey(section, key) && file.GetValue(section, key).VariantType == Variant.Type.Int
                ? (long)file.GetValue(section, key)
                : null;

        // When the load fails, every property keeps its initialiser, FirstStart is set and
        // BeforeQuality stays false.
        if (file.Load(Path) != Error.Ok) 
        {
            p.FirstStart = true;
            return p;            // no file yet - first run
        }

        // True only when a file exists but has no render_scale key.
        p.BeforeQuality = !file.HasSectionKey("view", "render_scale");
        // Godot holds floats as doubles in a Variant, so the value is unboxed as double and then
        // narrowed to float.
        p.MouseSensitivity = (float)(double)file.GetValue("mouse", "sensitivity", p.MouseSensitivity);
        p.InvertMouse = (bool)file.GetValue("mouse", "invert", p.InvertMouse);
        p.FieldOfView = (float)(double)file.GetValue("view", "fov", p.FieldOfView);
        // The first argument is the integer shadow_quality, or null. The second is the on/off key,
        // or null when the file lacks it.
        p.Shadows = SunShadows.FromSaved(Saved("view", "shadow_quality"), file.HasSectionKey("view", "shadows") ? (bool)file.GetValue("view", "shadows") : null);
        p.AmbientOcclusion = (bool)file.GetValue("view", "ambient_occlusion", p.AmbientOcclusion);
        p.Glow = (bool)file.GetValue("view", "glow", p.Glow);
        p.EdgeSmoothing = Brarato.Core.Display.EdgeSmoothing.FromSaved(Saved("view", "edge_smoothing"), p.EdgeSmoothing);
        // Read as a double when present, null otherwise, so RenderScale.FromSaved decides the
        // value for files without the key.
        p.RenderScale = Brarato.Core.Display.RenderScale.FromSaved(file.HasSectionKey("view", "render_scale") ? (double)file.GetValue("view", "render_scale") : null);
        p.DrawMetres = DrawDistance.FromSaved(Saved("view",  "draw_distance"));
        p.FarLand = GraphicsLevels.FromSaved(Saved("view", "far_land"), p.FarLand);
        p.UiScale = (float)(double)file.GetValue("view", "ui_scale", p.UiScale);
        p.ShowReadout = (bool)file.GetValue("view", "readout", p.ShowReadout);
        p.Volume = (float)(double)file.GetValue("sound", "volume", p.Volume);
        // Integers come back as long. The value is narrowed to int and cast to the enum with no
        // range check here.
        p.TerrainShape = (TerrainShape)(int)(long)file.GetValue("view", "terrain_shape", (int)p.TerrainShape);
        p.FineTextures = (bool)file.GetValue("view", "fine_textures", p.FineTextures);
        p.BouncedLight = GraphicsLevels.FromSaved(Saved("view", "bounced_light"), p.BouncedLight);
        p.Clouds = GraphicsLevels.FromSaved(Saved("view", "clouds"), p.Clouds);
        p.SecondSunLight = GraphicsLevels.FromSaved(Saved("view", "second_sun_light"), p.SecondSunLight);
        p.Moonlight = GraphicsLevels.FromSaved(Saved("view", "moonlight"), p.Moonlight);
        p.LightShafts = GraphicsLevels.FromSaved(Saved("view", "light_shafts"), p.LightShafts);
        p.TextureDetail = GraphicsLevels.FromSaved(Saved("view", "texture_detail"), p.TextureDetail);
        p.TextureVariety = GraphicsLevels.FromSaved(Saved("view", "texture_variety"), p.TextureVariety);
        p.SurfaceShine = GraphicsLevels.FromSaved(Saved("view", "surface_shine"), p.SurfaceShine);
        p.Water = GraphicsLevels.FromSaved(Saved("view", "water"), p.Water);
        p.GroundCover = GraphicsLevels.FromSaved(Saved("view", "ground_cover"), p.GroundCover);
        p.Trees = GraphicsLevels.FromSaved(Saved("view", "trees"), p.Trees);
        p.Fullscreen = (bool)file.GetValue("display", "fullscreen", p.Fullscreen);
        p.VSync = (bool)file.GetValue("display", "vsync", p.VSync);
        p.MaxFps = (int)file.GetValue("display", "max_fps", p.MaxFps);
        // Server and name default to empty strings when the join section is missing.
        p.LastServer = (string)file.GetValue("join", "server", p.LastServer);
        p.LastName = (string)file.GetValue("join", "name", p.LastName);
        // The preferences object is new, so the bindings hold only what the file lists. One key
        // per action, each cast from long to Key.
        if (file.HasSection("keys"))
            foreach (var action in file.GetSectionKeys("keys"))
                p.Bindings[action] = (Key)(long)file.GetValue("keys", action);

        // A missing key yields an empty string, and RemoveEmptyEntries turns that into no names
        // rather than one empty name.
        foreach (var name in ((string)file.GetValue("help", "seen_benches", "")).Split('|',
            StringSplitOptions.RemoveEmptyEntries))
            p.SeenBenches.Add(name);

        // Each saved hotbar comes back as nine slots, empty where the file holds fewer.
        if (file.HasSection("hotbar"))
            foreach (var name in file.GetSectionKeys("hotbar"))
            {
                // A saved empty string splits into one empty slot, which the padding below then
                // extends.
                var slots = ((string)file.GetValue("hotbar", name)).Split('|');
                // Slots past the ninth are dropped and missing ones become empty. For example,
                // "axe|rope" gives axe, rope and seven empty strings.
                p.Hotbars[name] = [.. Enumerable.Range(0, 9).Select(i => i < slots.Length ? slots[i] : "")];
            }

        return p;
    }
}
