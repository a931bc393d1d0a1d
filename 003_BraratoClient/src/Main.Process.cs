using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using Brarato.Core.Display;
using Brarato.Core.Display.Textures;
using Brarato.Core.Players;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using Brarato.Core.World.Pieces;
using Brarato.Net;
using Godot;
using BlockRegistry = Brarato.Core.World.BlockRegistry;
using EdgeSmoothing = Brarato.Core.Display.EdgeSmoothing;
using EdgeSmoothingLevel = Brarato.Core.Display.EdgeSmoothingLevel;
using TemporalWay = Brarato.Core.Display.TemporalWay;
using Vector3 = System.Numerics.Vector3;
using WorldClock = Brarato.Core.World.WorldClock;

namespace Brarato.Client;

public partial class Main : Node3D
{
    // How long the block textures take to make: the first set, each level's code-made sets,
    // and then the medium sets and the first set read back from what was kept on disk.
    private static void TimeTextures()
    {
        var blocks = BlockRegistry.LoadDefault();
        var layout = CodeLayers.For(blocks, 10);
        int threads = System.Environment.ProcessorCount;
        var clock = Stopwatch.StartNew();
        // With no keeper nothing is read from or written to disk, so this time is for making the
        // set alone.
        FineTextures.Build(blocks, null);
        FineTextures.BuildHacked(blocks, null);
        GD.Print(FormattableString.Invariant($"Texture times: the first set (off) made in {clock.Elapsed.TotalMilliseconds:0} ms on {threads} threads."));
        foreach (var level in new[] { GraphicsLevel.Low, GraphicsLevel.Medium, GraphicsLevel.High })
        {
            var detail = TextureDetail.For(level).Value;
            clock.Restart();
            var made = DetailTextures.MakeBytes(blocks, layout, detail, detail.CodeSize, new TextureKeeper(blocks, false), threads);
            // Bytes over every layer of the five sets, where a missing relief set counts as none,
            // divided by 1024 × 1024; for example 12,582,912 bytes reads as 12 MB.
            double megabytes = new IReadOnlyList<byte[]>[]
                {
                    made.Colour, made.Cut, made.Close,
                    made.Relief ?? Array.Empty<byte[]>(), made.CutRelief ?? Array.Empty<byte[]>(),
                }
                .Sum(set => set.Sum(layer => (long)layer.Length)) / 1.048576e6;
            GD.Print(FormattableString.Invariant($"Texture times: {Word(level)}'s code-made sets made in {clock.Elapsed.TotalMilliseconds:0} ms ({made.Colour.Count} colour and {made.Cut.Count} cut layers at {made.CodeSize}, {megabytes:0} MB)."));
        }

        // Fill the keep folder with a medium run and the first set. WaitForWrites comes before the
        // timed read-back so that it finds every file finished on disk.
        var kept = new TextureKeeper(blocks, true);
        var medium = TextureDetail.For(GraphicsLevel.Medium).Value;
        DetailTextures.MakeBytes(blocks, layout, medium, medium.CodeSize, kept, threads);
        FineTextures.Build(blocks, kept);
        FineTextures.BuildHacked(blocks, kept);
        kept.WaitForWrites();

        // A fresh keeper on the same folder, so the timed run below reads the kept files rather
        // than making them again.
        var readBack = new TextureKeeper(blocks, true);
        clock.Restart();
        DetailTextures.MakeBytes(blocks, layout, medium, medium.CodeSize, readBack, threads);
        double mediumMs = clock.Elapsed.TotalMilliseconds;
        clock.Restart();
        FineTextures.Build(blocks, readBack);
        FineTextures.BuildHacked(blocks, readBack);
        string folder = ProjectSettings.GlobalizePath("user://textures");
        // Only the .keep files count toward the folder's size.
        double keptMegabytes = Directory.GetFiles(folder, "*.keep").Sum(file => new FileInfo(file).Length) / 1.048576e6;
        GD.Print(FormattableString.Invariant($"Texture times: kept, medium's sets read back in {mediumMs:0} ms and the first set in {clock.Elapsed.TotalMilliseconds:0} ms; {keptMegabytes:0} MB kept in {folder}."));
    }

    // Reach out to a server. _joining is cleared in WatchConnection, once the welcome has been
    // read (and snapshots are about to flow in); until then the world controls stay out and a
    // refusal or a dropped line shows on the join screen.
    private void Join(string host, int port, string name, string password)
    {
        _target = $"{host}:{port}";
        _joining = true;
        _client!.Connect(host, port, name, Identity.Token(), SignIn.KeyFor(name, password));
        GD.Print($"BRARATO client: connecting to {_target} as {name}.");
    }

    // Go back to the first screen from inside a world. It leaves the line to wind down and
    // reloads the scene, which comes back up on the first screen with the reason shown.
    // The flag says the first screen has been left before.
    private void LeaveServer(string reason)
    {
        _leftBefore = true;
        JoinScreen.Message = reason;
        // The line is told to wind down before the reload replaces this scene.
        _client!.Disconnect();
        GetTree().ReloadCurrentScene();
    }

    // The pause menu's "Leave this server": back to the join screen, saying so.
    private void OnLeave() => LeaveServer("You left the server.");

    // The connection's state as something the game acts on: a first welcome brings the world
    // in (the join screen closes, the mouse is caught); a refusal or a dropped line goes back
    // to the first screen; and losing the world afterwards goes back the same way - with no
    // server running every chunk request just waits, and nothing on the screen said why.
    private void WatchConnection()
    {
        // The welcome is checked before the refusal, so a line that has already sent its welcome
        // is watched as a running world from then on.
        if (_joining)
        {
            if (_client!.IsReady)
            {
                _joining = false;
                _wasReady = true;
                _join.Close();
                // A screenshot run never catches the mouse.
                _player.CaptureMouse(_settings.ScreenshotPath == null);
                return;
            }
            // A screenshot run leaves the join screen closed and the mouse as it is, even on a
            // refusal.
            if (_client.DisconnectReason is { } refusal)
            {
                _joining = false;
                if (_settings.ScreenshotPath == null)
                {
                    _player.CaptureMouse(false);
                    _join.Open(refusal);
                }
                return;
            }
        }
        // _wasReady is set only by a welcome, so a line that never got that far does not come
        // here. A screenshot run stays in place when the line drops.
        if (_wasReady && !_client!.IsReady && _settings.ScreenshotPath == null)
        {
            _wasReady = false;
            LeaveServer(_client.DisconnectReason ?? "The connection to the server ended.");
        }
    }

    public override void _Process(double delta)
    {
        // With no client yet, nothing runs, not even the clock.
        if (_client == null)
        {
            return;
        }

        _elapsed += delta;
        EdgeForms.Turn();
        long pollStart = Stopwatch.GetTimestamp();
        _client.Poll();
        _pollMs = Stopwatch.GetElapsedTime(pollStart).TotalMilliseconds;
        WatchFrameCosts(delta);

        _renderer.SetNightGlow(_sky.NightGlow);
        _stations.SetNightGlow(_sky.NightGlow);
        _market.SetNightGlow(_sky.NightGlow);
        // The distant land follows the sun, taken from the server's own clock so it is the
        // same as the sun's.
        _farLand.FollowSky(_sky.SunWay, _client.WorldSeconds);
        _squareLights.SetNightGlow(_sky.NightGlow);
        _ward.SetNightGlow(_sky.NightGlow);
        // An aimed block with no damage entry shows as undamaged.
        _renderer.SetTarget(_player.AimedBlock, _player.AimedBlock is { } aimed ? _client.Damage.GetValueOrDefault(aimed) : 0f);
        WatchConnection();
        UpdateHud();

        TraceLoading();
        if (_settings.MineWalkSeconds > 0)
        {
            TraceJolts();
        }
        if (_settings.PushSeconds > 0)
        {
            TracePush(delta);
        }
        if (_settings.ScreenshotPath != null)
        {
            WatchForScreenshot(delta);
        }
    }

    public override void _ExitTree()
    {
        // Preferences.Current would otherwise go on calling ApplyPreferences on this node after it
        // leaves the tree.
        Preferences.Current.Changed -= ApplyPreferences;
        _client?.Dispose();
    }

    // Puts the saved preferences into effect, with whatever the settings file overrides.
    private void ApplyPreferences()
    {
        var preferences = Preferences.Current;
        _renderer.SetLook(_settings.Terrain ?? preferences.TerrainShape,
            _settings.FineTextures ?? preferences.FineTextures);
        var quality = Picture();
        ShowPicture(quality);
        _qualityWord = GraphicsQualities.Word(GraphicsQualities.Matching(quality));
        Controls.Apply(preferences.Bindings);
        var window = DisplayServer.WindowGetMode();
        bool fullscreen = window is DisplayServer.WindowMode.Fullscreen or DisplayServer.WindowMode.ExclusiveFullscreen;
        // A screenshot run never switches between windowed and fullscreen.
        if (_settings.ScreenshotPath == null && preferences.Fullscreen != fullscreen)
        {
            DisplayServer.WindowSetMode(preferences.Fullscreen
                ? DisplayServer.WindowMode.Fullscreen : DisplayServer.WindowMode.Windowed);
        }
        // An uncapped run draws without sync; every other use has the mode the player chose.
        var vSync = preferences.VSync && !_settings.Uncapped
            ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled;
        // Each of these display values is written only when it differs, so that a change to some
        // other preference leaves it as it is.
        if (DisplayServer.WindowGetVsyncMode() != vSync)
        {
            DisplayServer.WindowSetVsyncMode(vSync);
        }
        // Godot reads a MaxFps of 0 as no cap, so an uncapped run or a negative preference both
        // leave the frame rate free.
        int frameBudget = _settings.Uncapped ? 0 : Math.Max(0, preferences.MaxFps);
        if (Engine.MaxFps != frameBudget)
        {
            Engine.MaxFps = frameBudget;
        }
        // Both the override and the saved scale are held to between 0.75 and 1.5.
        var uiScale = Math.Clamp(_settings.UiScale ?? preferences.UiScale, 0.75f, 1.5f);
        if (!Mathf.IsEqualApprox(GetTree().Root.ContentScaleFactor, uiScale))
        {
            GetTree().Root.ContentScaleFactor = uiScale;
        }
    }

    private PictureSettings Picture()
    {
        // The with expression copies the preset or the saved settings, so the overrides below
        // never change Preferences.Current.Picture or the preset itself.
        var levels = (_settings.Quality is { } level
            ? GraphicsQualities.Of(level)
            : Preferences.Current.Picture) with { };
        levels = levels with
        {
            TextureDetail = _settings.TextureDetail ?? levels.TextureDetail,
            TextureVariety = _settings.TextureVariety ?? levels.TextureVariety,
            SurfaceShine = _settings.SurfaceShine ?? levels.SurfaceShine,
            Water = _settings.Water ?? levels.Water,
            GroundCover = _settings.GroundCover ?? levels.GroundCover,
            Trees = _settings.Trees ?? levels.Trees,
            BouncedLight = _settings.BouncedLight ?? levels.BouncedLight,
            Clouds = _settings.Clouds ?? levels.Clouds,
            SecondSunLight = _settings.SecondSunLight ?? levels.SecondSunLight,
            Moonlight = _settings.Moonlight ?? levels.Moonlight,
            LightShafts = _settings.LightShafts ?? levels.LightShafts,
            Shadows = _settings.Shadows ?? levels.Shadows,
            EdgeSmoothing = _settings.EdgeSmoothing ?? levels.EdgeSmoothing,
            AmbientOcclusion = _settings.AmbientOcclusion ?? levels.AmbientOcclusion,
            Glow = _settings.Glow ?? levels.Glow,
            RenderScale = _settings.RenderScale ?? levels.RenderScale,
            DrawMetres = _settings.DrawMetres ?? levels.DrawMetres,
            FarLand = _settings.FarLand ?? levels.FarLand,
        };
        return levels;
    }

    private static string Describe(PictureSettings p) =>
        $"texture detail {Word(p.TextureDetail)}, variety {Word(p.TextureVariety)}, surface shine {Word(p.SurfaceShine)}, water {Word(p.Water)}, " +
        $"ground cover {Word(p.GroundCover)}, trees {Word(p.Trees)}, bounced light {Word(p.BouncedLight)}, clouds {GraphicsLevels.Word(p.Clouds, true)}, " +
        $"second sun's light {Word(p.SecondSunLight)}, moonlight {Word(p.Moonlight)}, light shafts {Word(p.LightShafts)}, shadows {Word(p.Shadows)}, " +
        $"edge smoothing {EdgeSmoothing.Word(p.EdgeSmoothing)}, ambient occlusion {(p.AmbientOcclusion ? "on" : "off")}, glow {(p.Glow ? "on" : "off")}, " +
        FormattableString.Invariant($"render scale {p.RenderScale * 100f:0}%, draw distance {DrawDistance.Word(p.DrawMetres)}, far land {Word(p.FarLand)}");

    private static string Word(GraphicsLevel level) => GraphicsLevels.Word(level, false);

    // The picture settings to the renderer, the sun's shadows, and the anti-aliasing. The
    // shadows cost GPU time in this draw-call-bound renderer, so their level is what steps
    // them down on a modest card; the anti-aliasing is a setting of its own, for its
    // speed/quality trade.
    private void ShowPicture(PictureSettings p)
    {
        _renderer.SetDetail(p.TextureDetail);
        _renderer.SetVariety(p.TextureVariety);
        _farLand.SetVariety(p.TextureVariety);
        _renderer.SetShine(p.SurfaceShine);
        _sky.SetShine(p.SurfaceShine);
        _renderer.SetWater(p.Water);
        _farLand.SetWater(p.Water);
        _sky.SetWater(p.Water);
        _renderer.SetCover(p.GroundCover);
        _farLand.SetCover(p.GroundCover);
        _renderer.SetTrees(p.Trees);
        _farLand.SetTrees(p.Trees);
        _farLand.SetLook(p.FarLand);
        _sky.SetShadowLevel(p.Shadows);
        var environment = _sky.Environment.Environment;
        environment.SsaoEnabled = p.AmbientOcclusion;
        environment.GlowEnabled = p.Glow;
        _sky.SetBouncedLight(p.BouncedLight);
        _sky.SetClouds(p.Clouds);
        _sky.SetSecondSunLight(p.SecondSunLight);
        _sky.SetMoonlight(p.Moonlight);
        _sky.SetLightShafts(p.LightShafts);
        var viewport = GetViewport();
        // The smoothing asked for, as far as this card can draw it.
        var smoothing = EdgeSmoothing.Drawable(p.EdgeSmoothing, EdgeForms.CanSmoothOverFrames);
        bool overFrames = EdgeSmoothing.OverFrames(smoothing);
        // With no way chosen, the first of EdgeSmoothing.Temporal is used.
        var temporalWay = _temporalWay ?? EdgeSmoothing.Temporal.Item1;
        // Only 2 or 4 samples turn MSAA on, and any other count leaves it off.
        var msaa = EdgeSmoothing.Samples(smoothing, _temporalSamples) switch
        {
            2 => Viewport.Msaa.X2,
            4 => Viewport.Msaa.X4,
            _ => Viewport.Msaa.Disabled,
        };
        if (viewport.Msaa3D != msaa)
        {
            viewport.Msaa3D = msaa;
        }
        // Nothing screen-space unless the chosen smoothing is a quick one. _quickFxaa forces FXAA
        // even where SMAA is available.
        var fxaa = !EdgeSmoothing.Quick(smoothing) ? Viewport.ScreenSpaceAAEnum.Disabled
            : _quickFxaa || !EdgeForms.CanSmaa
                ? Viewport.ScreenSpaceAAEnum.Fxaa
                // SMAA where the card can run it.
                : Viewport.ScreenSpaceAAEnum.Smaa;
        if (viewport.ScreenSpaceAA != fxaa)
        {
            viewport.ScreenSpaceAA = fxaa;
        }
        EdgeForms.Set(EdgeSmoothing.Cutouts(smoothing));
        _sky.SetHistoryGuard(overFrames);
        // The 3D scaler, for the level asked for: FSR 2 where the way is its temporal pass,
        // FSR 1 below full scale, and bilinear at full scale, where nothing is scaled.
        var scale = Math.Clamp(p.RenderScale, 0.5f, 1f);
        var upscaler = overFrames && temporalWay == TemporalWay.FsrTemporalUpscaler
            ? Viewport.Scaling3DModeEnum.Fsr2
            : scale < 0.995f ? Viewport.Scaling3DModeEnum.Fsr : Viewport.Scaling3DModeEnum.Bilinear;
        var upscaleScale = scale < 0.995f ? scale : 1f;
        if (viewport.Scaling3DMode != upscaler ||
            !Mathf.IsEqualApprox(viewport.Scaling3DScale, upscaleScale))
        {
            viewport.Scaling3DMode = upscaler;
            viewport.Scaling3DScale = upscaleScale;
        }
        // The engine's own TAA where the way over frames is that one.
        bool taa = overFrames && temporalWay == TemporalWay.TaaAlgorithm;
        if (viewport.UseTaa != taa)
        {
            viewport.UseTaa = taa;
        }
        // The farthest draw distance draws everything.
        _renderer.DrawMetres = p.DrawMetres >= 192 ? float.PositiveInfinity : p.DrawMetres;
    }

    // Where the frame's time goes, for the readout. One exponential moving average per
    // reading, over about a quarter second: a frame alone is dominated by the odd vsync wait
    // and physics step, neither of which means anything about the renderer.
    private void WatchFrameCosts(double delta)
    {
        var viewportRid = GetViewport().GetViewportRid();
        var processMs = ProcessClock.ProcessMs;
        var cpuMs = processMs + RenderingServer.ViewportGetMeasuredRenderTimeCpu(viewportRid) +
            RenderingServer.GetFrameSetupTimeCpu();
        // Weight of the newest frame in each average. At 60 fps it is about 0.067, a time constant
        // near a quarter second. The clamp to 1 makes a frame of 0.25 s or longer replace the
        // average outright instead of overshooting it.
        double keep = Math.Clamp(delta * 4.0, 0, 1);
        _frameGpuMs += (RenderingServer.ViewportGetMeasuredRenderTimeGpu(viewportRid) - _frameGpuMs) * keep;
        _frameCpuMs += (cpuMs - _frameCpuMs) * keep;
        _frameGameMs += (processMs - _frameGameMs) * keep;
    }

    // A watch over smooth walking: a sideways move of more than 7 cm between two frames,
    // with its size and what the player carries.
    private void TraceJolts()
    {
        var feet = _player.FeetPosition;
        // Only the horizontal step counts, so rises and falls from jumping or stairs never show as
        // jolts. Nothing is printed on the first frame, while _lastBody is still empty.
        if (_lastBody is { } previous && new Vector3(feet.X - previous.X, 0, feet.Z - previous.Z).Length() > 0.07f)
        {
            GD.Print(FormattableString.Invariant($"Jolt at {Time.GetTicksMsec()} ms: {(feet.X - previous.X) * 100f:0.0}, {(feet.Z - previous.Z) * 100f:0.0} cm sideways; carrying {_client!.CarriedKg:0} kg."));
        }
        _lastBody = feet;
    }

    // Pushing a hauler along the ground: at most ten lines a second, with the feet and the
    // distance the push was corrected by.
    private void TracePush(double delta)
    {
        // The timer runs even while no hauler is held, so the first line of a push comes at once.
        // It resets only when a line is printed, which allows at most ten a second.
        _sincePushTrace += delta;
        if (_client!.HeldHauler == null || !_player.IsRunningScript || _sincePushTrace < 0.1)
        {
            return;
        }
        _sincePushTrace = 0;
        var feet = _player.FeetPosition;
        GD.Print(FormattableString.Invariant($"Push: feet {feet.X:0.000}, {feet.Y:0.000}, {feet.Z:0.000}" +
            $"; corrected by {_client.CorrectionOffset.Length() * 100f:0.0} cm."));
    }

    // How a screenshot run loads: when the server welcomed it, every 300 chunks received,
    // and when the renderer went idle after more than a thousand chunks.
    private void TraceLoading()
    {
        if (_settings.ScreenshotPath == null)
        {
            return;
        }

        if (_traceStage == 0 && _client!.IsReady)
        {
            GD.Print(FormattableString.Invariant($"[{_elapsed:0.00} s] welcomed by the server"));
            _traceStage = 1;
        }

        // Each line comes 300 chunks after the count at the last line, not at fixed multiples of
        // 300.
        if (_traceStage == 1 && _client!.ChunksReceived >= _tracedChunks + 300)
        {
            _tracedChunks = _client.ChunksReceived;
            GD.Print(FormattableString.Invariant($"[{_elapsed:0.00} s] {_client.ChunksReceived} chunks received, {_renderer.ChunkMeshCount} meshes, {_renderer.Waiting} waiting"));
        }

        // More than a thousand chunks must arrive first, so that the renderer being idle before
        // any chunks come in is not reported. Stage 2 stops all further loading lines.
        if (_traceStage == 1 && _client!.ChunksReceived > 1000 && _renderer.IsIdle)
        {
            GD.Print(FormattableString.Invariant($"[{_elapsed:0.00} s] renderer idle: {_client.ChunksReceived} chunks, {_renderer.ChunkMeshCount} meshes"));
            _traceStage = 2;
        }
    }

    private void UpdateHud()
    {
        if (!_client!.IsReady)
        {
            // While the join screen is open, it shows the message itself and the readout stays
            // blank.
            _hud.SetInfo(_join.IsOpen
                ? ""
                : _client.DisconnectReason is { } refusal ? $"Not connected: {refusal}" : $"Connecting to {_target}...");
            _hud.SetSelected("");
            return;
        }

        var pos = _player.FeetPosition;
        var block = BlockPos.FromMeters(pos.X, pos.Y, pos.Z);
        var region = WorldLayout.RegionOf(block);
        string zone = WorldLayout.IsInFreeZone(block) ? "Free Zone" : "Brarato";
        // The % operator keeps the sign of a negative yaw, so 360 is added and the remainder taken
        // again. For example, -90° gives -90, then 270, then 270, which keeps the heading within 0
        // to 359.
        float facingDegrees = (Mathf.RadToDeg(_player.Yaw) % 360 + 360) % 360;
        _hud.SetInfo(string.Join('\n',
            FormattableString.Invariant($"FPS {Engine.GetFramesPerSecond():0}   GPU {_frameGpuMs:0.0} ms   CPU {_frameCpuMs:0.0} ms (game {_frameGameMs:0.0})   ") +
            FormattableString.Invariant($"video memory {RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.VideoMemUsed) / 1048576.0:0} MB   Quality {_qualityWord}"),
            FormattableString.Invariant($"Ping {_client.RoundTripMs} ms   {_client.Name} (player {_client.PlayerId}), {_client.RemotePlayers.Count} others nearby"),
            FormattableString.Invariant($"Position {pos.X:0.0}, {pos.Y:0.0}, {pos.Z:0.0} m   block {block.X}, {block.Y}, {block.Z}"),
            FormattableString.Invariant($"Region {region.X}, {region.Z}   {zone}   facing {facingDegrees:0}°   {WorldClock.Describe(_client.DayPhase)}"),
            FormattableString.Invariant($"Chunk meshes {_renderer.ChunkMeshCount}   waiting {_renderer.Waiting}   received {_client.ChunksReceived} chunks ({_client.ChunkBytesReceived / 1024} KB)"),
            $"Hold left click: mine. Hold right click: use what's in your hands. Wheel or 1-9: choose. {KeyFor("drop")}: drop. {KeyFor("inventory")}: inventory.",
            $"{KeyFor("interact")}: use what you look at. {KeyFor("build")}: build. {KeyFor("grab")}: push a wheelbarrow or a cart. " +
            $"Esc: menu and settings. {KeyFor("readout")}: hide this."));
        UpdateVitals();
    }

    // What a block is said to be: what the mechanism views say of it, else its name - or, for
    // an open block with a heap on it, the heap's block.
    private string LooksLike(BlockPos block)
    {
        var stated = _mechanisms!.LooksLike(block);
        if (stated != null)
        {
            return stated;
        }
        var id = _client!.World.GetBlock(block);
        // Only an open block takes the heap's name; a solid block keeps its own even if a heap
        // entry exists for it.
        return _client.Blocks.IsOpen(id) && _client.Partials.TryGetValue(block, out var h)
            ? $"{_client.Blocks[h.Block].Name} (a heap)"
            : _client.Blocks[id].Name;
    }

    // The words written on a block's face, if its kind has any.
    private string CarvedOn(BlockPos block) =>
        _client!.Blocks[_client.World.GetBlock(block)].Words ?? "";

    // What the player is looking at, and the local player's vitals as the HUD lays them out,
    // with sudden drops reported as damage. Needs read as felt states rather than numbers.
    private void UpdateVitals()
    {
        _hud.SetInteractHint(_player.InteractHint);
        string looking = _player.AimedCart is { } cart ? _bodies!.LooksLike(cart)
            : _player.AimedPiece is { } carried ? _pieceViews!.LooksLike(carried.Block, carried.Slot)
            : _player.AimedBlock is { } block ? LooksLike(block) : "";
        string words = _player.AimedPiece is { } aimed
            ? _pieceViews!.WordsOn(aimed.Block, aimed.Slot)
            : _player.AimedBlock is { } onBlock ? CarvedOn(onBlock) : "";
        _hud.SetLookingAt(looking, words);
        if (_client!.Vitals is not { } vitals)
        {
            _hud.SetVitals(null, "");
            return;
        }

        // Drops of 0.005 or less are ignored. Nothing flashes once dead, and because the last
        // health is taken every frame, a fall is measured from one frame to the next.
        if (_lastHealth - vitals.Health > 0.005f && vitals.State != LifeState.Dead)
        {
            _hud.FlashHurt(_lastHealth - vitals.Health);
        }
        _lastHealth = vitals.Health;

        var feeling = new List<string>();
        // Food and water each give at most one word, with the empty state taking the place of the
        // low one; for example, Food 0.1 gives only "hungry".
        if (vitals.Food <= 0)
        {
            feeling.Add("starving");
        }
        else if (vitals.Food < 0.25f)
        {
            feeling.Add("hungry");
        }
        if (vitals.Water <= 0)
        {
            feeling.Add("parched");
        }
        else if (vitals.Water < 0.25f)
        {
            feeling.Add("thirsty");
        }
        // Any breath below full counts as holding it.
        string holding = vitals.Breath < 1 ? "You're holding your breath." : "";
        // The needs read as felt, as lines under the bars.
        var lines = new[] { feeling.Count > 0 ? $"You feel {string.Join(", ", feeling)}." : "", holding }
            .Where(line => line.Length > 0);
        _hud.SetVitals(vitals, string.Join('\n', lines));

        if (vitals.State == LifeState.Dead)
        {
            string choices = vitals.HasRespawnPoint
                ? "Press 1 to come back at your respawn marker\nPress 2 to come back in the Free Zone"
                : "Press 2 to come back in the Free Zone\n(you have no respawn marker standing)";
            _hud.SetOverlay(Survival.Describe(vitals.Cause),
                "Everything you carried is where you fell.\n\n" + choices,
                Hud.DeathShade);
        }
        else
        {
            _hud.SetOverlay(null, "");
        }
    }

}
