using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Godot;
using Brarato.Core;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using Brarato.Core.Display;
using Brarato.Core.Display.Textures;
using static System.FormattableString;

namespace Brarato.Client;

/// <summary>
/// Draws the loaded chunks, solid and liquid, each with a material of its own.
/// </summary>
public partial class ChunkRenderer : Node3D
{
    /// <summary>
    /// The time the texture keeper spent reading.
    /// </summary>
    public double TexturesReadMs => _keep.ReadMs;

    /// <summary>
    /// Time the photo textures used spent on their own.
    /// </summary>
    public double PhotosMs => _detailTextures?.Photos.LoadMs ?? 0;

    /// <summary>
    /// Which sort of photo the photo textures in use were got from.
    /// </summary>
    public string PhotoFormats => _detailTextures?.Photos.Formats ?? "none";

    /// <summary>
    /// The size a texture of the set in use is made at, 256 without one.
    /// </summary>
    public int CodeSize => _detailTextures?.CodeSize ?? 256;

    /// <summary>
    /// The chunks this renderer has meshed so far, on worker threads.
    /// </summary>
    public long ChunksMeshed => Interlocked.Read(ref _chunksMeshed);

    /// <summary>
    /// The ms on average a chunk took to mesh, on a worker.
    /// </summary>
    public double MeshingMsEach => Interlocked.Read(ref _meshingTicks) * 1000.0
        / Stopwatch.Frequency / Math.Max(1, ChunksMeshed);

    /// <summary>
    /// Switches the texture detail level, making its textures on a worker thread first where it
    /// has any. Nothing happens when that level is already drawn or being made.
    /// </summary>
    public void SetDetail(GraphicsLevel level)
    {
        // Compares against the level being made when there is one, so asking again for a level
        // still in progress does nothing. Asking for the drawn level while another is being made
        // gets past this check, drops that work below, and then returns.
        if (level == (_making?.Level ?? _detail)) return;

        // Dropping the pending work means its result is never swapped in. The task itself still
        // runs to the end.
        _making = null;

        if (level == _detail) return;

        // Copied into locals so the worker reads them as they were at this call, not the fields as
        // they may be later.
        var layout = _layout;
        var blocks = _client.Blocks;
        var keep = _keep;
        // Half the processors, at least one: 8 gives 4, and 1 gives 1.
        var threads = Math.Max(1, System.Environment.ProcessorCount / 2);

        var settings = TextureDetail.For(level);
        if (settings is not { } s)
        {
            // A level without textures swaps straight in when the fallback textures are already
            // made; otherwise they are made first, on a worker.
            if (_firstFine is not null && _firstCut is not null) SwapTo(level, null);
            else _making = (level, Task.Run(() =>
            {
                var first = FineTextures.MakeFirst(blocks, keep, threads);
                // The returned function runs later on the Godot thread when WatchTextures finds
                // the task done. Only the byte work happens on the worker.
                return (Func<DetailTextures?>)(() =>
                {
                    // ??= keeps fallback arrays already in place. Returning null makes SwapTo draw
                    // the level from the fallback textures.
                    _firstFine ??= FineTextures.ArrayOf(first.Natural);
                    _firstCut ??= FineTextures.ArrayOf(first.Cut);
                    return null;
                });
            }));
            return;
        }

        // Replaces any earlier pending work, whose result is then ignored.
        _making = (level, MakeDetail(blocks, layout, s, keep, threads));
    }

    /// <summary>
    /// Makes the textures of a detail level on a worker thread, giving back the part that puts
    /// them in place on the Godot thread.
    /// </summary>
    private Task<Func<DetailTextures>> MakeDetail(BlockRegistry blocks, CodeLayout layout,
        TextureDetailSettings settings, TextureKeeper keep, int threads)
    {
        return Task.Run(() =>
        {
            var made = DetailTextures.MakeBytes(blocks, layout, settings, settings.CodeSize, keep, threads);
            // Upload and the photo choice wait until the swap on the Godot thread. That way
            // PhotosFor sees the set in use at that moment and can reuse its photos.
            return (Func<DetailTextures>)(() => DetailTextures.Upload(made, PhotosFor(made.Settings)));
        });
    }

    /// <summary>How much of the haze the high peaks' landmarks shed far off, so they stand clear over the land.</summary>
    private const float HighPeakClarity = 0.5f;

    /// <summary>Whether a texture detail level's textures are still being made.</summary>
    public bool TexturesPending => _making is not null;

    private void WatchTextures()
    {
        // Runs once. _firstViewDrawn stays set from then on.
        if (!_firstViewDrawn && _views.Count > 0 && IsIdle)
        {
            _firstViewDrawn = true;

            // Once the first view is drawn, the chosen level's textures are made if the set in
            // use is smaller than that level asks for.
            if (_making is null && TextureDetail.For(_detail) is { } settings && settings.CodeSize > CodeSize)
                _making = (_detail, MakeDetail(_client.Blocks, _layout, settings, _keep,
                    Math.Max(1, System.Environment.ProcessorCount / 2)));
        }

        // Polled. Nothing happens until the work has finished, failed included.
        if (_making is not { } m || !m.Work.IsCompleted) return;
        // Cleared before the swap or the error report, so a finished or failed task is handled
        // once and not every call.
        _making = null;

        // A failed task holds an AggregateException, so the inner exception is the one reported.
        // The level drawn then stays as it was.
        if (m.Work.Exception is { } failed)
        {
            GD.PushError($"Making the textures for Texture detail {m.Level} failed: {failed.InnerException ?? (Exception)failed}");
            return;
        }

        // Times only the placing on the Godot thread, not the worker's share.
        long started = Stopwatch.GetTimestamp();
        SwapTo(m.Level, m.Work.Result());

        GD.Print(Invariant($"Texture detail {GraphicsLevels.Word(m.Level)}: its textures ({CodeSize} a texture) drawn from now, put in place in {Stopwatch.GetElapsedTime(started).TotalMilliseconds:0} ms."));
    }

    /// <summary>
    /// The photo textures a set is drawn from, the same ones wherever the set's photos are as
    /// wide and as ready to have a normal map as the set itself needs them to be.
    /// </summary>
    private PhotoTextures PhotosFor(TextureDetailSettings settings)
    {
        var photos = _detailTextures?.Photos;
        // `is null` binds before `==`, so this asks that a normal map exists exactly when the set
        // wants relief.
        return photos is not null && photos.Size == settings.PhotoSize
                                  && photos.Normal is null == !settings.Relief
            ? photos
            : PhotoTextures.Load(settings.PhotoSize, settings.Relief, _keep);
    }

    /// <summary>
    /// Texture Variety setting, used in shader define. Only when different to the current value.
    /// </summary>
    public void SetVariety(GraphicsLevel level)
    {
        if (level == _variety) return;

        // Soft edges are meshed in, so switching them on or off re-meshes every chunk.
        bool remesh = TextureVariety.SoftEdgesAt(level) != TextureVariety.SoftEdgesAt(_variety);

        _variety = level;
        // Null while soft edges are off at this level.
        _softEdgesNow = TextureVariety.SoftEdgesAt(level) ? _softEdges : null;
        UseShaders();
        Configure();

        if (remesh) foreach (var pos in _meshed) Enqueue(pos);
    }

    /// <summary>
    /// The water level currently chosen.
    /// </summary>
    public GraphicsLevel WaterLevel => _water;

    /// <summary>
    /// The water ripple maps, made on first use and kept.
    /// </summary>
    public Texture2DArray? Ripples
    {
        get
        {
            if (_ripples is null)
            {
                const int size = 512;
                // Each layer is 512 × 512 pixels of two bytes, 524 288 bytes, which matches the
                // Rg8 format used below.
                var maps = _keep.Get("water-ripples2", size, 3, size * size * sizeof(ushort), () =>
                {
                    var layers = new List<byte[]>();
                    // AsOrdered keeps the layers in order 0, 1, 2 though they are made in
                    // parallel.
                    layers.AddRange(Enumerable.Range(0, 3).AsParallel().AsOrdered().Select(which => WaterRipples.Layer(size, which)));
                    return layers;
                });

                var images = new Godot.Collections.Array<Image>();
                foreach (var data in maps)
                {
                    var image = Image.CreateFromData(size, size, false, Image.Format.Rg8, data);
                    // Mipmaps go on each image before the array is built from them.
                    image.GenerateMipmaps();
                    images.Add(image);
                }

                _ripples = new Texture2DArray();
                _ripples.CreateFromImages(images);
            }
            return _ripples;
        }
    }

    /// <summary>
    /// The material liquids are drawn with at the water level chosen.
    /// </summary>
    private Material? LiquidMaterial => WaterLook.For(_water) is not null ? WaterMaterialFor(_water) : _liquidMaterial;

    /// <summary>
    /// The water material for a variant of the water shader at the level chosen, made on first
    /// request and cached. None where water is drawn plainly.
    /// </summary>
    public ShaderMaterial? WaterVariant(string variant)
    {
        // Callers must handle null. There is no variant while water is plain, smooth water is off
        // or the terrain is sharp.
        if (WaterLook.For(_water) is null || !ChunkMesher.SmoothWater || _shape == TerrainShape.Sharp) return null;

        // Keyed by water level and variant, so switching back to a level reuses its materials.
        if (!_waterVariants.TryGetValue((_water, variant), out var material))
        {
            _waterVariants[(_water, variant)] = material = WaterMaterial.Make(new Shader { Code = WaterMaterial.ShaderCode(_water, false, variant) }, Ripples, _client.Blocks);
            WaterMaterial.SetFalls(material, _falls);
        }

        return material;
    }

    public RiverView? Rivers { get; set; }

    /// <summary>
    /// Water material level, made on first request and cached.
    /// </summary>
    private ShaderMaterial WaterMaterialFor(GraphicsLevel level)
    {
        if (!_waterMaterials.TryGetValue(level, out var material))
        {
            _waterMaterials[level] = material = WaterMaterial.Make(new Shader { Code = WaterMaterial.ShaderCode(level) }, Ripples, _client.Blocks);
            WaterMaterial.SetFalls(material, _falls);
        }

        return material;
    }

    /// <summary>
    /// Sets the water level.
    /// </summary>
    public void SetWater(GraphicsLevel level)
    {
        if (level == _water) return;

        // Water with a look of its own is meshed differently, so switching to or from it
        // re-meshes every chunk.
        bool remesh = (WaterLook.For(level) is null) != (WaterLook.For(_water) is null);

        _water = level;
        _swampGroundNow = WaterLook.For(level) is not null ? _swampGround : null;
        // Must follow the assignment, since LiquidMaterial reads _water.
        var material = LiquidMaterial;

        foreach (var view in _views.Values) view.SetLiquidMaterial(material);
        Falls?.SetWater();
        Rivers?.SetWater();

        if (remesh) foreach (var pos in _meshed) Enqueue(pos);
    }

    /// <summary>
    /// The shine level currently chosen.
    /// </summary>
    public GraphicsLevel ShineLevel => _shine;

    /// <summary>
    /// Shine level changed.
    /// </summary>
    public void SetShine(GraphicsLevel level)
    {
        if (level == _shine) return;

        _shine = level;
        UseShaders();      // Each level carries its own variant of the shader.
        Configure();
    }

    /// <summary>
    /// The shaders the chunks are drawn through, at the detail, the variety and the shine
    /// carried by the materials.
    /// </summary>
    private void UseShaders()
    {
        var shader = ShaderFor(_detail, _variety, _shine, false);
        foreach (var material in Materials) material.Shader = shader;
        // The detail material alone gets the shader that draws both sides of its faces.
        _detailMaterial.Shader = ShaderFor(_detail, _variety, _shine, true);
    }

    /// <summary>
    /// Which textures a chunk is drawn in, from now on.
    /// </summary>
    private void SwapTo(GraphicsLevel level, DetailTextures? textures)
    {
        var previous = _detailTextures;

        // The fields are set before UseShaders and Configure, which read them.
        _detail = level;
        _detailTextures = textures;
        UseShaders();
        Configure();

        // The fallback textures are not used any more once a set of textures is in place.
        if (textures is not null)
        {
            // Disposed only after Configure has bound the new set to the materials.
            _firstFine?.Dispose();
            _firstCut?.Dispose();
            _firstFine = null;
            _firstCut = null;
        }

        // The old set is released, its photo textures too unless the new set still draws from them.
        if (previous is not null && previous != textures) previous.Release(textures?.Photos == previous.Photos);
    }

    /// <summary>
    /// The shader a chunk of the given levels is drawn with, made once for each set of defines.
    /// </summary>
    private Shader ShaderFor(GraphicsLevel detail, GraphicsLevel variety, GraphicsLevel shine, bool bothSides)
    {
        // Levels that give the same defines share one shader. The key is the defines joined by
        // commas, plus the sides flag.
        var key = (string.Join(',', ChunkLook.Defines(detail, variety, shine)), bothSides);
        return _shaders.TryGetValue(key, out var shader)
            ? shader
            : _shaders[key] = new Shader { Code = ShaderCode(detail, variety, shine, bothSides) };
    }

    /// <summary>
    /// The chunk shader code with the tested feature defines switched on.
    /// </summary>
    public static string ShaderCode(GraphicsLevel detail, GraphicsLevel variety, GraphicsLevel shine,
        bool bothSides)
    {
        var defines = ChunkLook.Defines(detail, variety, shine);

        // Formatted invariantly with "0.0###", so the decimal sign is a point in any culture and
        // whole numbers still read as floats. For example 0.02f gives "0.02", 4f gives "4.0" and
        // 1644f gives "1644.0".
        string code = Haze.Into(SolidShader)
            .Replace("FAINT_PLANE_VALUE",       Invariant($"{0.02f:0.0###}"))
            .Replace("CLOSE_FROM_VALUE",        Invariant($"{4f:0.0###}"))
            .Replace("CLOSE_TO_VALUE",          Invariant($"{12f:0.0###}"));

        code = WithBroadNumbers(code)
            .Replace("FAR_FROM_VALUE", Invariant($"{12f:0.0###}"))
            .Replace("FAR_TO_VALUE", Invariant($"{60f:0.0###}"))
            .Replace("FAR_SCALE_VALUE", Invariant($"{0.25f:0.0###}"))

            // Matched to the build radius.
            .Replace("EDGE_TILE_VALUE", Invariant($"{8f:0.0###}"))
            .Replace("EDGE_TEXTURED_VALUE", Invariant($"{DetailBuildMetres:0.0###}"))
            .Replace("HEX_CELL_VALUE", Invariant($"{1f:0.0###}"))
            .Replace("GLOSS_ROUGHNESS_VALUE", Invariant($"{0.25f:0.0###}"))
            .Replace("PHOTO_ROUGHNESS_VALUE", Invariant($"{0.2f:0.0###}"))
            .Replace("DAMP_FROM_VALUE", Invariant($"{0.5f:0.0###}"))
            .Replace("DAMP_ROUGHNESS_VALUE", Invariant($"{0.3f:0.0###}"))
            .Replace("DAMP_DARKENING_VALUE", Invariant($"{0.1f:0.0###}"))
            .Replace("GLINT_ROUGHNESS_VALUE", Invariant($"{0.2f:0.0###}"))
            .Replace("SKY_SHEEN_FROM_VALUE", Invariant($"{0.3f:0.0###}"))
            .Replace("SKY_SHEEN_TO_VALUE", Invariant($"{0.8f:0.0###}"))
            .Replace("SKY_SHEEN_STRENGTH_VALUE", Invariant($"{0.5f:0.0###}"))
            .Replace("GLINTS_FROM_VALUE", Invariant($"{2f:0.0###}"))
            .Replace("GLINTS_TO_VALUE", Invariant($"{4f:0.0###}"));

        // A shader drawing both sides of its faces leaves culling off.
        if (bothSides) code = code.Replace("render_mode diffuse_burley;", "render_mode diffuse_burley, cull_disabled;");

        // With no defines the code is returned as it is.
        if (defines.Count == 0) return code;

        // The defines go straight after the shader_type line, which Godot needs first. If that
        // exact text is missing, no define is added.
        return code.Replace("shader_type spatial;",
            "shader_type spatial;\n" + string.Join('\n', defines.Select(name => $"#define {name}")));
    }

    /// <summary>
    /// The shader code with the broad numbers, set to their values.
    /// </summary>
    public static string WithBroadNumbers(string code) => code
        .Replace("BROAD_TILE_VALUE", Invariant($"{160f:0.0###}"))
        .Replace("MOTTLE_TILE_VALUE", Invariant($"{72f:0.0###}"))
        .Replace("LARGEST_TILE_VALUE", Invariant($"{1644f:0.0###}"))
        .Replace("BROAD_BRIGHTNESS_VALUE", Invariant($"{0.08f:0.0###}"))
        .Replace("BROAD_TONE_VALUE", Invariant($"{0.04f:0.0###}"))
        .Replace("FAR_LAND_SHARE_VALUE", Invariant($"{0.8f:0.0###}"));

    private void Configure()
    {
        var textures = _detailTextures;

        // The look table is only needed with a set of textures or with variety or shine on, the
        // macro noise only with variety on.
        var lookTexture  = textures is not null || _variety != GraphicsLevel.Off || _shine != GraphicsLevel.Off
            ? LookTexture : default;
        var macroNoise   = _variety != GraphicsLevel.Off ? MacroNoise : default;

        foreach (var material in Materials.Append(_detailMaterial))
        {
            material.SetShaderParameter("block_textures", _pixel);
            // With no set in use, the fallback arrays fill these two slots.
            material.SetShaderParameter("fine_textures",  ArrayOf(textures?.Colour ?? _firstFine));
            material.SetShaderParameter("hacked_textures", ArrayOf(textures?.Cut ?? _firstCut));
            material.SetShaderParameter("look_table",         lookTexture);
            material.SetShaderParameter("macro_noise",        macroNoise);
            material.SetShaderParameter("photo_colour",   ArrayOf(textures?.Photos.Colour));
            material.SetShaderParameter("close_textures", ArrayOf(textures?.Close));
            material.SetShaderParameter("photo_normal",   ArrayOf(textures?.Photos.Normal));
            material.SetShaderParameter("photo_surface",  ArrayOf(textures?.Photos.Surface));
            material.SetShaderParameter("fine_relief",    ArrayOf(textures?.Relief));
            material.SetShaderParameter("cut_relief",     ArrayOf(textures?.CutRelief));
            // Cast to float to match the shader's float parameter.
            material.SetShaderParameter("piece_layers",   (float)PieceLayers);
        }

        // The snow layer, which the shader sparkles.
        foreach (var material in Materials)
            material.SetShaderParameter("sparkle_layer", (float)_client.Blocks.ByKey("snow").Id);

        _landmarkMaterial.SetShaderParameter("far_clarity", HighPeakClarity);

        _detailMaterial.SetShaderParameter("across_world", _detail > GraphicsLevel.Off);
        _detailMaterial.SetShaderParameter("sway",            _detail > GraphicsLevel.Off);
        _detailMaterial.SetShaderParameter("bump",                     0f);
        _detailMaterial.SetShaderParameter("plain",                  true);

        foreach (var material in new[] { _solidMaterial, _pieceMaterial, _landmarkMaterial })
        {
            material.SetShaderParameter("fine",                       _fine);
            material.SetShaderParameter("across_world",               _fine);
        }

        // The shaped blocks and the heaps are always drawn across the world.
        _shapedMaterial.SetShaderParameter("across_world", true);
        _shapedMaterial.SetShaderParameter("owner_in_uv",  true);
        _heapMaterial.SetShaderParameter("across_world",   true);

        foreach (var material in new[] { _shapedMaterial, _heapMaterial, _detailMaterial })
            material.SetShaderParameter("fine",                       _fine);

        // An override wins over the level's own value. Without a set of textures it is 4. Values
        // between steps round down, so 6 gives X4 and 1 turns filtering off.
        int anisotropy = TextureDetail.For(_detail) is { } detail ? AnisotropyOverride ?? detail.Anisotropy : 4;
        ((SceneTree)Godot.Engine.GetMainLoop()).Root.AnisotropicFilteringLevel = anisotropy switch
        {
            >= 16 => Viewport.AnisotropicFiltering.X16,
            >= 8  => Viewport.AnisotropicFiltering.X8,
            >= 4  => Viewport.AnisotropicFiltering.X4,
            >= 2  => Viewport.AnisotropicFiltering.X2,
            _     => Viewport.AnisotropicFiltering.Disabled,
        };
        RedressDetached();

        ApplyCoverTint();
    }
}
