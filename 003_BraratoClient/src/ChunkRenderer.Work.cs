using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Brarato.Core.Display;
using Brarato.Core.Display.Textures;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// Draws the world the server sent, in chunks that are made while the game runs.
/// </summary>
public partial class ChunkRenderer : Node3D
{
    /// <summary>Sets up the renderer for a client: textures, materials, mesh workers and the client's events.</summary>
    public void Initialize(GameClient client, GraphicsLevel detail = GraphicsLevel.Off,
        GraphicsLevel variety = GraphicsLevel.Off, GraphicsLevel shine = GraphicsLevel.Off,
        GraphicsLevel water = GraphicsLevel.Off, GraphicsLevel cover = GraphicsLevel.Off,
        GraphicsLevel trees = GraphicsLevel.Off)
    {
        _client = client;
        _trees.SetLevel(trees);
        _treesNow = _trees.Settings;
        _coverGrowth = GroundCover.GrowthById(client.Blocks);
        _coverTints = MakeCoverTints(client.Blocks);
        _cover.SetLevel(cover);
        // _coverNow is null whenever cover is off.
        _coverNow = _cover.Settings is null ? null : _coverGrowth;
        // Leave a core free: the main thread has its own job to do.
        int workers = Math.Clamp(System.Environment.ProcessorCount - 1, 2, 12);
        _workers = new MeshWorkers(workers, Build);
        // Routine jobs in flight are capped at two per worker. Urgent ones bypass the cap. With 8
        // processors that is 7 workers and 14 jobs; with 2 processors the clamp still gives 2
        // workers and 4 jobs.
        _maxJobs = workers * 2;
        PieceLayers = client.Blocks.All.Count;
        // Each uniform the texture settings name must exist in the chunk shader. A missing one is
        // reported, not fatal.
        foreach (string name in ChunkLook.Names.Where(name => !SolidShader.Contains(name, StringComparison.Ordinal)))
        {
            GD.PushError("The chunk shader has no " + name
                + ", which the texture settings ask for.");
        }
        foreach (string name in WaterMaterial.Missing())
        {
            GD.PushError("The water shader has no " + name + ", which the Water setting asks for.");
        }
        var bakingClock = System.Diagnostics.Stopwatch.StartNew();
        _keep = new TextureKeeper(client.Blocks, true);
        _layout = CodeLayers.For(client.Blocks, 10);
        _lookTable = LookTable.Bytes(client.Blocks, _layout);
        _pixel = BlockTextures.Build(client.Blocks);
        _detail = detail;
        // The fine textures are built only when detail textures are off.
        if (TextureDetail.For(detail) is { } look)
        {
            DetailTextures.Made made = DetailTextures.MakeBytes(client.Blocks, _layout, look,
                256, _keep, System.Environment.ProcessorCount);
            _detailTextures = DetailTextures.Upload(made, PhotosFor(look));
        }
        else
        {
            _firstFine = FineTextures.Build(client.Blocks, _keep);
            _firstCut = FineTextures.BuildHacked(client.Blocks, _keep);
        }
        _softEdges = MaterialLooks.SoftEdgesById(client.Blocks);
        _variety = variety;
        _softEdgesNow = TextureVariety.SoftEdgesAt(variety) ? _softEdges : null;
        if (variety != GraphicsLevel.Off)
        {
            // The value is discarded; it is read only here, before TexturesMs is taken, so any
            // work its getter does counts as texture baking.
            _ = MacroNoise;
        }
        _swampGround = WaterLook.SwampGroundById(client.Blocks);
        _water = water;
        _swampGroundNow = WaterLook.For(water) is null ? null : _swampGround;
        if (WaterLook.For(water) is not null)
        {
            _ = Ripples;
        }
        TexturesMs = bakingClock.Elapsed.TotalMilliseconds;
        _shine = shine;
        _solidMaterial = new ShaderMaterial();
        _shapedMaterial = new ShaderMaterial();
        _heapMaterial = new ShaderMaterial();
        _landmarkMaterial = new ShaderMaterial();
        _pieceMaterial = new ShaderMaterial();
        _detailMaterial = new ShaderMaterial();
        UseShaders();
        Configure();
        _glassMaterial = new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true,
            VertexColorIsSrgb = true,
            // Mesh colours carry the alpha.
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            Roughness = 0.08f,
            MetallicSpecular = 0.8f,
        };
        _shape = Preferences.Current.TerrainShape;
        SetLook(Preferences.Current.TerrainShape, Preferences.Current.FineTextures);
        _liquidMaterial = new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true,
            VertexColorIsSrgb = true,
            // Mesh colours carry the alpha.
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            // Both sides are drawn, so a liquid's surface shows from below as well.
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            Roughness = 0.15f,
        };
        // Subscribing last means no event reaches a handler before the fields above are set.
        client.ChunkArrived += OnChunkArrived;
        client.BlocksChanged += OnBlocksChanged;
        // Sky changes are only queued here, and Work handles them on the next frame.
        client.SkyChanged += (at, before, after) => _skyChanges.Add((at, before, after));
        client.PartialChanged += OnPartialChanged;
        client.ColumnUnloaded += OnColumnUnloaded;
    }

    /// <summary>Bring in everything that came back from the worker threads, within a time budget.</summary>
    public override void _Process(double delta)
    {
        long frameStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        // The per-frame figures are reset first so they describe this frame alone.
        LastFrameUploads = 0;
        LastFrameRedrawn = 0;
        LastFrameTreeSteps = 0;
        LastFrameTreeMs = 0;
        LastFrameSlowestTreeStep = "";
        WatchTextures();
        Work(delta);
        BuildTrees();
        LastFrameWorkMs = System.Diagnostics.Stopwatch.GetElapsedTime(frameStarted).TotalMilliseconds;
    }

    /// <summary>What `_Process` does once per frame before the budget: trees, details, cover, uploads.</summary>
    private void Work(double delta)
    {
        // _now is the total of frame deltas in seconds, the clock the timeouts and detail checks
        // use.
        _now += delta;
        // Trees are baked on the first frame that has them on, not in Initialize.
        if (_trees.Settings is not null && !_trees.Baked)
        {
            _trees.Bake(this, _client.Blocks);
        }
        System.Numerics.Vector3 player = _client.LocalBody.Position;
        float playerX = player.X;
        float playerZ = player.Z;
        _playerX = playerX;
        _playerZ = playerZ;
        // Tell the shaders whether the camera is inside a liquid.
        if (GetViewport()?.GetCamera3D() is { } camera)
        {
            // Dividing by 0.5 turns scene units into block coordinates. An eye at x = 3.2 becomes
            // 6.4 and floors to block 6.
            Vector3 eye = camera.GlobalPosition / 0.5f;
            ushort eyeBlock = _client.World.GetBlock(new BlockPos(
                (int)Math.Floor(eye.X), (int)Math.Floor(eye.Y), (int)Math.Floor(eye.Z)));
            // Ids past the block table are treated as dry rather than indexed.
            RenderingServer.GlobalShaderParameterSet(EyeInWaterName,
                eyeBlock < _client.Blocks.All.Count && _client.Blocks[eyeBlock].IsLiquid ? 1f : 0f);
        }
        // The body's position this frame and the last, for the shader to bend the cover around it.
        if (_cover.Settings is not null)
        {
            var feet = new Vector4(player.X, player.Y, player.Z, 0.6f);
            // The previous value is sent before it is replaced, so the shader always gets this
            // frame and the last.
            RenderingServer.GlobalShaderParameterSet(CoverFeetPrevName, _feetBefore);
            RenderingServer.GlobalShaderParameterSet(CoverFeetName, feet);
            _feetBefore = feet;
            PushBodies(new Vector3(player.X, player.Y, player.Z));
        }
        if (_now >= _nextDetailLook)
        {
            _nextDetailLook = _now + 0.25;
            UpdateDetails();
        }
        if (_blocksChanged.Count > 0 || _heapsChanged.Count > 0)
        {
            // This is a copy, because the source sets are cleared below while the positions are
            // still in use.
            HashSet<ChunkPos> positions = _blocksChanged.ToHashSet();
            // A heap changes a meshed or pending chunk's faces, the same as a block.
            if (DrawsHeaps)
            {
                positions.UnionWith(_heapsChanged);
            }
            // Redraw the chunks linked to each changed one as well.
            foreach (ChunkPos position in positions.ToList())
            {
                positions.UnionWith(_crownLinks.GetValueOrDefault(position, Array.Empty<ChunkPos>()));
            }
            _blocksChanged.Clear();
            // Heap changes are cleared even when heaps are not drawn, so they do not pile up.
            _heapsChanged.Clear();
            // Chunks neither meshed nor in flight are skipped. They are drawn when they arrive.
            foreach (ChunkPos position in positions.Where(position =>
                _meshed.Contains(position) || _inFlight.Contains(position)))
            {
                EnqueueSoon(position);
            }
        }
        // Sky light across a gap that opened or closed changes the faces facing it over several
        // chunks, so those get a cheaper mesh with no other work.
        if (_skyChanges.Count > 0)
        {
            HashSet<ChunkPos> reach = new();
            foreach ((BlockPos change, int? before, int? after) in _skyChanges)
            {
                // A change that leaves the gap the same still spreads if light reaches that block.
                if (before != after || SkyLight.At(_client.World, change) > 0)
                {
                    reach.UnionWith(SkyLight.Reach(change, before, after));
                }
            }
            _skyChanges.Clear();
            foreach (ChunkPos position in reach.Where(position =>
                _meshed.Contains(position) || _inFlight.Contains(position)))
            {
                Relight(position);
            }
        }
        // A chunk's shadows read its neighbours, so one that came while they had not all
        // arrived has waited; give up after a short while and draw it without them.
        if (_waitingForNeighbours.Count > 0)
        {
            // _now is in seconds, so a chunk waits at most half a second for its neighbours.
            // ToList lets entries be removed inside the loop.
            foreach (ChunkPos position in _waitingForNeighbours
                .Where(waiting => _now - waiting.Value > 0.5
                    || Neighbours(waiting.Key).All(neighbour => _client.World.TryGetChunk(neighbour) is not null))
                .Select(waiting => waiting.Key)
                .ToList())
            {
                _waitingForNeighbours.Remove(position);
                Enqueue(position);
            }
        }
        // _queued decides whether an entry is live. EnqueueSoon and Relight push a chunk that may
        // already sit in _queue, so whichever queue reaches it first takes it, and the stale copy
        // is skipped later.
        while (_soon.TryDequeue(out ChunkPos soon))
        {
            if (_queued.Remove(soon))
            {
                _inFlight.Add(soon);
                _workers.Add(soon, true);
            }
        }
        // The relight queue drains before the routine queue, and both stop at _maxJobs.
        while (_inFlight.Count < _maxJobs && (_relight.TryDequeue(out ChunkPos cheap) || _queue.TryDequeue(out cheap)))
        {
            if (_queued.Remove(cheap))
            {
                _inFlight.Add(cheap);
                _workers.Add(cheap, false);
            }
        }
        while (_errors.TryDequeue(out string? error))
        {
            GD.PushError(error);
        }
        while (_detached.TryDequeue(out (Node3D Group, List<(SurfaceArrays Surface, bool Liquid)> Surfaces, Vector3 Origin, string? Id) gone))
        {
            // The surfaces were built on the worker thread, so this is the first moment the
            // render server can hear of them.
            List<(ArrayMesh Mesh, bool Liquid)> meshes = gone.Surfaces
                .Select(surface => (surface.Surface.ToArrayMesh(), surface.Liquid)).ToList();
            if (gone.Id is not null)
            {
                // Kept, so the same piece coming back does not remesh it; bounded, so a player
                // taking many apart does not keep them all.
                if (_detachedKept.Count >= 256)
                {
                    _detachedKept.Clear();
                }
                _detachedKept[gone.Id] = meshes;
            }
            // The meshes stay cached even when the group was freed meanwhile.
            if (GodotObject.IsInstanceValid(gone.Group))
            {
                AddDetached(gone.Group, meshes, gone.Origin);
            }
        }
        // Detached trees hang on their group, or are released if the group was freed meanwhile.
        while (_detachedTrees.TryDequeue(out (Node3D Group, TreeSurfaces Surfaces) abandoned))
        {
            if (GodotObject.IsInstanceValid(abandoned.Group))
            {
                AddDetachedTrees(abandoned.Group, abandoned.Surfaces);
            }
            else
            {
                abandoned.Surfaces.Release();
            }
        }
        // Urgent redraws come first, so an edit does not wait behind routine arrivals.
        while (_urgentResults.TryDequeue(out (ChunkPos Position, GodotMeshes Meshes) urgent))
        {
            LastFrameRedrawn++;
            Finished(urgent.Position, urgent.Meshes);
        }
        // Bounded by time, not count.
        long budgetStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        // The budget is checked before each dequeue, so one large upload can run past it. Urgent
        // results above have no limit at all.
        while (System.Diagnostics.Stopwatch.GetElapsedTime(budgetStarted).TotalMilliseconds < UploadBudgetMs
            && _results.TryDequeue(out (ChunkPos Position, GodotMeshes Meshes) finished))
        {
            LastFrameUploads++;
            Finished(finished.Position, finished.Meshes);
        }
    }

    /// <summary>Raises the queued chunks' trees, a step at a time while the frame still has budget.</summary>
    private void BuildTrees()
    {
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        double slowest = 0;
        while (_treeBuilds.TryPeek(out ChunkView? work))
        {
            // At least one tree step runs every frame, so trees keep growing even when a step
            // alone takes over 2 ms.
            if (LastFrameTreeSteps > 0
                && System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds >= 2)
            {
                break;
            }
            // Entries for dropped views, or views no longer building trees, leave the queue
            // without counting as a step.
            if (work.Dropped || !work.BuildingTrees)
            {
                _treeBuilds.Dequeue();
                _treeBuilding.Remove(work);
                continue;
            }
            long stepped = System.Diagnostics.Stopwatch.GetTimestamp();
            string step = work.TreeStep();
            double spent = System.Diagnostics.Stopwatch.GetElapsedTime(stepped).TotalMilliseconds;
            LastFrameTreeSteps++;
            if (spent > slowest)
            {
                (slowest, LastFrameSlowestTreeStep) = (spent, FormattableString.Invariant($"{step} {spent:0.0} ms"));
            }
        }
        LastFrameTreeMs = System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds;
    }

    /// <summary>Hangs a finished piece's meshes on its chunk, and asks again for one whose inputs changed meanwhile.</summary>
    private void Finished(ChunkPos position, GodotMeshes meshes)
    {
        _inFlight.Remove(position);
        Apply(position, meshes);
        // true means the chunk was asked for urgently while in flight, so it goes back in the
        // urgent queue. false means a routine redraw.
        if (_changedWhileInFlight.Remove(position, out bool changed))
        {
            if (changed)
            {
                EnqueueSoon(position);
            }
            else
            {
                Enqueue(position);
            }
        }
    }

    /// <summary>Stops the mesh workers when the renderer leaves the tree.</summary>
    public override void _ExitTree() => _workers.Dispose();

    /// <summary>Makes each chunk's detailed meshes when it is close enough, and puts them away again when it goes.</summary>
    private void UpdateDetails()
    {
        float build = BuildMetres;
        float drop = DropMetres;
        foreach ((ChunkPos position, ChunkView view) in _views)
        {
            float distance = GroundDistance(position);
            view.Root.Visible = distance <= _drawMetres;
            // A chunk lying between the build and drop distances keeps whatever detail it already
            // has.
            if (!view.HasDetails && distance <= build && !_queued.Contains(position) && !_inFlight.Contains(position))
            {
                Enqueue(position);
            }
            else if (view.HasDetails && distance > drop)
            {
                view.DropDetails();
            }
            // Let the chunk's cover follow the player.
            if (view.Cover is { } coverChunk)
            {
                _cover.Update(coverChunk, new Vector2(_playerX, _playerZ));
            }
            // Rebuild a chunk whose trees are more detailed than its distance now calls for,
            // and give leaves shadows only up close.
            if (_trees.Settings is { } tree)
            {
                if (view.TreeDetail > TreeDetail(tree, distance)
                    && !_queued.Contains(position) && !_inFlight.Contains(position))
                {
                    Enqueue(position);
                }
                // A LeafShadowsTo of zero or less turns leaf shadows off at every distance.
                view.SetLeafShadows(tree.LeafShadowsTo > 0 && distance <= tree.LeafShadowsTo);
            }
        }
        ShowColumns();
    }

    /// <summary>Sets how thick the grass and heather grow, rebuilding them in the meshes already on screen.</summary>
    public void SetCover(GraphicsLevel level)
    {
        // Nothing to do when the level is the same and _coverNow already matches whether cover is
        // on.
        if (level == _cover.Level && _cover.Settings is null == (_coverNow is null))
        {
            return;
        }
        bool built = _cover.SetLevel(level);
        _coverNow = _cover.Settings is null ? null : _coverGrowth;
        ApplyCoverTint();
        // If SetLevel rebuilt the cover, every meshed chunk is remeshed. Otherwise only the
        // per-chunk cover is refreshed.
        if (built)
        {
            foreach (ChunkPos position in _meshed)
            {
                Enqueue(position);
            }
        }
        else
        {
            UpdateDetails();
        }
    }

    /// <summary>Distance from a chunk's nearest point, measured along the ground, to the player.</summary>
    private float GroundDistance(ChunkPos position)
    {
        float playerX = _playerX;
        float playerZ = _playerZ;
        float minX = position.X * 16;
        float minZ = position.Z * 16;
        // A chunk here is 16 units across, the 32 blocks Redraw uses at half a unit each. For
        // chunk X = 2, spanning 32..48, a player at 50 gives dx = 2, and a player inside it gives
        // 0. Height is ignored.
        float dx = Math.Max(0, Math.Max(minX - playerX, playerX - (minX + 16)));
        float dz = Math.Max(0, Math.Max(minZ - playerZ, playerZ - (minZ + 16)));
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Builds a chunk as soon as it arrives, and any neighbour that was waiting on it.</summary>
    private void OnChunkArrived(ChunkPos position)
    {
        (int X, int Z) column = (position.X, position.Z);
        // Count the chunks of a column that are here but not drawn yet; Drawn counts them down.
        if (!_meshed.Contains(position) && !_drawnColumns.Contains(column) && _undrawn.Add(position))
        {
            _undrawnInColumn[column] = _undrawnInColumn.GetValueOrDefault(column) + 1;
        }
        // A chunk meshed before is rebuilt at once. A new one waits for its neighbours, up to the
        // timeout in Work.
        if (_meshed.Contains(position))
        {
            Enqueue(position);
        }
        else
        {
            _waitingForNeighbours.TryAdd(position, _now);
        }
        foreach (ChunkPos neighbour in Neighbours(position))
        {
            if (_meshed.Contains(neighbour))
            {
                Enqueue(neighbour);
            }
        }
        // A neighbour drawn while this chunk was missing has the matching bit set in
        // _drawnWithout; redraw it now that this one is here.
        for (int offset = 0; offset < 27; offset++)
        {
            // offset is (dx+1) + 3(dy+1) + 9(dz+1), so 13 is the chunk itself. Seen from the
            // neighbour, this chunk lies in the opposite direction, bit 26 - offset. Offset 0 is
            // the neighbour at (-1,-1,-1), and this chunk is its bit 26, at (+1,+1,+1).
            ChunkPos neighbour = position.Offset(offset % 3 - 1, offset / 3 % 3 - 1, offset / 9 - 1);
            if (offset != 13 && _drawnWithout.TryGetValue(neighbour, out int masked)
                && (masked & (1 << (26 - offset))) != 0 && _meshed.Contains(neighbour))
            {
                _drawnWithout.Remove(neighbour);
                Enqueue(neighbour);
            }
        }
        // Wide tree crowns reach two chunks out; redraw those whose reach this chunk is at.
        foreach (ChunkPos center in _wideCrowns)
        {
            int dx = Math.Abs(center.X - position.X);
            int dy = Math.Abs(center.Y - position.Y);
            int dz = Math.Abs(center.Z - position.Z);
            // Horizontal distance exactly 2 and vertical within 1 picks the crowns whose outer
            // ring this chunk fills.
            if (Math.Max(dx, dz) == 2 && dy <= 1 && _meshed.Contains(center))
            {
                Enqueue(center);
            }
        }
    }

    /// <summary>Adds a chunk to the meshing queue, or, if it is being built already, builds it again after.</summary>
    private void Enqueue(ChunkPos position)
    {
        if (_inFlight.Contains(position))
        {
            // The mesh being built may predate the change; build again when it finishes.
            _changedWhileInFlight.TryAdd(position, false);
            return;
        }
        if (_queued.Add(position))
        {
            _queue.Enqueue(position);
        }
    }

    /// <summary>Asks for a region of the world drawn again, chunk by chunk. The area is in blocks.</summary>
    public void Redraw(int minX, int minZ, int maxX, int maxZ, int minY, int maxY)
    {
        foreach (ChunkPos position in _meshed.Where(position =>
            position.X * 32 + 32 > minX && position.X * 32 <= maxX
            && position.Z * 32 + 32 > minZ && position.Z * 32 <= maxZ
            && position.Y * 32 + 32 > minY && position.Y * 32 <= maxY).ToList())
        {
            Enqueue(position);
        }
    }

    /// <summary>Adds a chunk to the queue ahead of the routine work, for an edit that should show at once.</summary>
    private void EnqueueSoon(ChunkPos position)
    {
        if (_inFlight.Contains(position))
        {
            // This overwrites a routine (false) mark, raising it to urgent.
            _changedWhileInFlight[position] = true;
            return;
        }
        _queued.Add(position);
        _soon.Enqueue(position);
    }

    /// <summary>Builds a chunk again after a sky light change, in the cheaper pass.</summary>
    private void Relight(ChunkPos position)
    {
        if (_inFlight.Contains(position))
        {
            // Build again, in the routine queue, once the current build finishes.
            _changedWhileInFlight.TryAdd(position, false);
            return;
        }
        _queued.Add(position);
        _relight.Enqueue(position);
    }

    /// <summary>Records the chunks whose blocks changed, for the next frame to redraw.</summary>
    private void OnBlocksChanged(IReadOnlyList<ChunkPos> positions) => _blocksChanged.UnionWith(positions);

    /// <summary>A heap changed: record it, and mark the chunks it may reach for redrawing.</summary>
    private void OnPartialChanged(BlockPos position)
    {
        if (_client.Partials.TryGetValue(position, out var grain))
        {
            _heaps[position] = grain;
        }
        else
        {
            _heaps.TryRemove(position, out _);
        }
        // A heap reaches past its own block, so the chunks around it are marked too.
        foreach (int dx in new[] { -2, 0, 2 })
        foreach (int dy in new[] { -2, 0, 2 })
        foreach (int dz in new[] { -2, 0, 2 })
        {
            _heapsChanged.Add(position.Offset(dx, dy, dz).Chunk);
        }
    }

    /// <summary>Drops a column's meshes, detailed meshes and merge data.</summary>
    private void OnColumnUnloaded(int x, int z)
    {
        // ToList, since entries are removed from the same dictionary in the loop.
        foreach (ChunkPos position in _views.Keys.Where(position => position.X == x && position.Z == z).ToList())
        {
            _views.Remove(position, out ChunkView? gone);
            gone?.Drop();
        }
        Falls?.ClearColumn(x, z);
        _meshed.RemoveWhere(position => position.X == x && position.Z == z);
        _wideCrowns.RemoveWhere(position => position.X == x && position.Z == z);
        foreach (ChunkPos position in _crownLinks.Keys.Where(p => p.X == x && p.Z == z).ToList())
        {
            _crownLinks.Remove(position);
        }
        foreach (ChunkPos position in _drawnWithout.Keys.Where(p => p.X == x && p.Z == z).ToList())
        {
            _drawnWithout.Remove(position);
        }
        foreach (ChunkPos position in _waitingForNeighbours.Keys.Where(p => p.X == x && p.Z == z).ToList())
        {
            _waitingForNeighbours.Remove(position);
        }
        _undrawn.RemoveWhere(position => position.X == x && position.Z == z);
        _undrawnInColumn.Remove((x, z));
        _drawnColumns.Remove((x, z));
        _shownColumns.Remove((x, z));
        // Bumped on every unload so anything watching the drawn columns sees the change.
        DrawnColumnsVersion++;
    }

    /// <summary>Counts a chunk as drawn; when its column's last chunk is drawn, the column is
    /// marked drawn, and shown if it is within the draw distance.</summary>
    private void Drawn(ChunkPos position)
    {
        // A chunk never counted as undrawn, or already counted down, changes nothing.
        if (!_undrawn.Remove(position))
        {
            return;
        }
        (int X, int Z) column = (position.X, position.Z);
        int left = _undrawnInColumn.GetValueOrDefault(column) - 1;
        if (left > 0)
        {
            _undrawnInColumn[column] = left;
            return;
        }
        _undrawnInColumn.Remove(column);
        // The column is only marked drawn if the chunk is still loaded.
        if (_client.World.TryGetChunk(position) is not null)
        {
            _drawnColumns.Add(column);
            // With an infinite draw distance, no column goes into _shownColumns.
            if (!float.IsPositiveInfinity(_drawMetres)
                && GroundDistance(new ChunkPos(column.X, 0, column.Z)) <= _drawMetres)
            {
                _shownColumns.Add(column);
            }
            DrawnColumnsVersion++;
        }
    }

    /// <summary>Meshes one chunk, on a worker thread, using that thread's scratch block array.</summary>
    private void Build(ChunkPos position, bool urgent)
    {
        ConcurrentQueue<(ChunkPos, GodotMeshes?)> results = urgent ? _urgentResults : _results;
        // Rent may hand back a larger array than asked for, and its contents are not cleared. It
        // goes back to the pool in finally, so a failed mesh returns it too.
        ushort[] scratch = ArrayPool<ushort>.Shared.Rent(39304);
        try
        {
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            int neededNeighbours = MissingNeighbours(position);
            GodotMeshes meshes = Mesh(position, scratch, neededNeighbours)!;
            if (meshes is not null)
            {
                meshes.MissingNeighbours = neededNeighbours;
            }
            Interlocked.Add(ref _meshingTicks, System.Diagnostics.Stopwatch.GetTimestamp() - started);
            Interlocked.Increment(ref _chunksMeshed);
            // A null result from Mesh is still queued, so the chunk leaves _inFlight.
            results.Enqueue((position, meshes));
        }
        catch (Exception error)
        {
            // A failed chunk draws as nothing, so it is not left recorded as being built forever.
            _errors.Enqueue($"Meshing chunk {position} failed: {error}");
            results.Enqueue((position, null));
        }
        finally
        {
            ArrayPool<ushort>.Shared.Return(scratch);
        }
    }
}
