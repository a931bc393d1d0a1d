/*
 * Meshes chunks on background threads and keeps the nodes that draw each chunk. MeshWorkers runs a
 * fixed number of threads that take chunk positions from two queues, urgent ones first, and pass
 * each to a build callback together with its urgent flag. ChunkView owns one chunk's node, with
 * solid, liquid, shaped and detail mesh instances, an optional glass instance, a ground cover
 * surface and tree state. SetMeshes swaps uploaded meshes in and disposes the replaced ones only
 * after the swap, and Drop tears the whole view down. The renderer fields hold the queues,
 * in-flight sets and concurrent result queues that link the workers to the scene.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Brarato.Core;
using Brarato.Core.Display;
using Brarato.Core.World;
using Godot;
using Brarato.Core.World.Meshing;

namespace Brarato.Client;

/// <summary>
/// Meshes the chunks around the player on background threads and shows them.
/// </summary>
public partial class ChunkRenderer : Node3D
{

    private readonly Queue<ChunkView> _treeBuilds = new();
    private readonly HashSet<ChunkView> _treeBuilding = new();
    private readonly Dictionary<ChunkPos, double> _waitingForNeighbours = new();
    private readonly Dictionary<ChunkPos, int> _drawnWithout = new();
    private readonly HashSet<ChunkPos> _wideCrowns = [];
    private readonly Dictionary<ChunkPos, ChunkPos[]> _crownLinks = new();
    private readonly GroundCoverView _cover = new();
    /// <summary>Whether the ground cover is tinted.</summary>
    public bool CoverTint { get; set; } = true;
    private readonly TreeView _trees = new();
    private readonly List<(float Distance, Vector4 Body)> _bodies = new();
    /// <summary>
    /// Seven slots, one per cover_body name, each starting at a height of -100000 with a zero
    /// fourth component, which AddBody uses for the radius.
    /// </summary>
    private readonly Vector4[] _bodiesBefore = Enumerable.Repeat(new Vector4(0f, -100000f, 0f, 0f), 7).ToArray();
    /// <summary>
    /// Starts at the same far-below value as the body slots.
    /// </summary>
    private Vector4 _feetBefore = new(0f, -100000f, 0f, 0f);
    private static readonly StringName CoverFeetName = "cover_feet";
    private static readonly StringName EyeInWaterName = "eye_in_water";
    /// <summary>
    /// Shader parameter names cover_body_0 to cover_body_6; index i matches slot i of
    /// _bodiesBefore.
    /// </summary>
    private static readonly StringName[] CoverBodyNames = Enumerable.Range(0, 7).Select(i => new StringName($"cover_body_{i}")).ToArray();
    private static readonly StringName[] CoverBodyPrevNames = Enumerable.Range(0, 7).Select(i => new StringName($"cover_body_prev_{i}")).ToArray();
    private static readonly StringName CoverFeetPrevName = "cover_feet_prev";

    /// <summary>
    /// Measures only horizontal distance from the feet and ignores height, then stores that
    /// distance with the body. For example, a body at X 24, Z 32 with feet at the origin gives a
    /// distance of exactly 40 and is skipped, because the test is strictly below 40.
    /// </summary>
    private void AddBody(System.Numerics.Vector3 at, float radius, Vector3 feet)
    {
        float sep = new Vector2(at.X - feet.X, at.Z - feet.Z).Length();
        if (sep < 40f)
        {
            _bodies.Add((sep, new Vector4(at.X, at.Y, at.Z, radius)));
        }
    }

    /// <summary>
    /// A null texture gives the default Variant, which Godot treats as Nil, not a Variant that
    /// wraps null.
    /// </summary>
    internal static Variant TextureVariant(Texture texture)
    {
        if (texture != null)
        {
            return Variant.From(texture);
        }

        return default;
    }

    /// <summary>The same as TextureVariant, for a texture array handed to a shader.</summary>
    internal static Variant ArrayOf(Texture texture) => TextureVariant(texture);

    /// <summary>
    /// A fixed set of background threads sharing two queues under one lock. Every queued position
    /// waits in _urgent or _rest. A worker drains _urgent before it touches _rest, and tells the
    /// build callback which queue the position came from.
    /// </summary>
    private sealed class MeshWorkers : IDisposable
    {
        private readonly Action<ChunkPos, bool> _build;
        private bool _stopping;
        private readonly object _gate = new();
        private readonly Queue<ChunkPos> _urgent = new();
        private readonly Queue<ChunkPos> _rest = new();
        public MeshWorkers(int count, Action<ChunkPos, bool> build)
        {
            _build = build;
            for (int i = 0; i < count; i++)
            {
                // Background threads do not keep the process alive on exit. The below-normal
                // priority lets meshing yield to the main thread.
                new Thread(Run) { Name = $"Chunk meshing {i + 1}", IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
            }
        }

        public void Add(ChunkPos position, bool urgent)
        {
            lock (_gate)
            {
                (urgent ? _urgent : _rest).Enqueue(position);
                // One pulse per queued position wakes at most one waiting worker.
                Monitor.Pulse(_gate);
            }
        }


        public void Dispose()
        {
            lock (_gate)
            {
                // Queued positions are not cleared here. Workers check _stopping before they
                // dequeue, so leftover work is abandoned, while a build already running still
                // finishes. PulseAll wakes every waiting worker so that each one sees the flag.
                _stopping = true;
                Monitor.PulseAll(_gate);
            }
        }

        private void Run()
        {
            for (; ; )
            {
                ChunkPos position;
                bool urgent;
                lock (_gate)
                {
                    // The wait is looped because a woken worker can find that another worker
                    // already took the item.
                    while (!_stopping && _urgent.Count == 0 && _rest.Count == 0)
                    {
                        Monitor.Wait(_gate);
                    }

                    if (_stopping)
                    {
                        break;
                    }

                    // When _urgent is empty, the wait condition guarantees that _rest holds at
                    // least one position, so this Dequeue cannot throw.
                    urgent = _urgent.TryDequeue(out position);
                    if (!urgent)
                    {
                        position = _rest.Dequeue();
                    }
                }
                // The build runs outside the lock, so Add and the other workers are not blocked
                // while a chunk meshes. An exception is logged, and the thread goes on to the next
                // position.
                try
                {
                    _build(position, urgent);
                }
                catch (Exception error)
                {
                    CrashLog.Write($"Chunk meshing thread: {error}");
                }
            }
        }
    }

    private sealed partial class ChunkView
    {
        private readonly MeshInstance3D _solid;
        private readonly MeshInstance3D _liquid;
        private readonly MeshInstance3D _shaped;
        private readonly MeshInstance3D _details;

        private readonly Material _glassMaterial;
        /// <summary>
        /// Created only when a chunk first receives a glass mesh, so chunks without glass have no
        /// glass instance.
        /// </summary>
        private MeshInstance3D _glass;

        public ChunkView(ChunkPos position, Material solidMaterial, Material liquidMaterial, Material shapedMaterial, Material detailMaterial, Material glassMaterial)
        {
            _glassMaterial = glassMaterial;
            BlockPos origin = position.Origin;
            // The root sits at the block origin scaled by half. An origin of (32, 0, -16) becomes
            // (16, 0, -8).
            Root = new Node3D
            {
                Name = $"Chunk_{position.X}_{position.Y}_{position.Z}",
                // The mesh is built in whole blocks, and a block is drawn half a unit across.
                Position = new Vector3(origin.X, origin.Y, origin.Z) * 0.5f,
            };
            _solid = new MeshInstance3D { MaterialOverride = solidMaterial };
            // Water casts no shadow.
            _liquid = new MeshInstance3D { MaterialOverride = liquidMaterial, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            _shaped = new MeshInstance3D { MaterialOverride = shapedMaterial };
            // Details cast no shadow and fade out by themselves, from 8 units before DetailRange.
            _details = new MeshInstance3D { MaterialOverride = detailMaterial, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, VisibilityRangeEnd = DetailRange, VisibilityRangeEndMargin = 8f, VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self };
            Root.AddChild(_solid);
            Root.AddChild(_liquid);
            Root.AddChild(_shaped);
            Root.AddChild(_details);
        }

        public Node3D Root { get; }
        public bool HasDetails { get; private set; }
        /// <summary>The chunk's grass and groundcover, one surface drawn for the whole chunk.</summary>
        public CoverChunk Cover { get; private set; }

        /// <summary>
        /// Drops only the detail mesh and the ground cover. Solid, liquid, shaped and glass meshes
        /// stay. The mesh is unset from its instance before it is disposed, so the instance never
        /// points at a disposed mesh.
        /// </summary>
        public void DropDetails()
        {
            Mesh discarded = _details.Mesh;
            _details.Mesh = null;
            discarded?.Dispose();
            HasDetails = false;
            SetCover(null);
        }

        /// <summary>Swaps the grass mesh for a new one, freeing the one it replaces.</summary>
        private void SetCover(CoverChunk cover)
        {
            // The previous cover is freed before it is replaced. Passing null just removes the
            // current cover.
            Cover?.Free();
            Cover = cover;
            if (cover != null)
            {
                Root.AddChild(cover.Root);
            }
        }

        /// <summary>Replaces the water surface's material.</summary>
        public void SetLiquidMaterial(Material material) => _liquid.MaterialOverride = material;

        private readonly Queue<(string Step, System.Action Run)> _treeSteps = new();
        private TreeParts _drawnTrees;
        private TreeParts _nextTrees;
        private TreeSurfaces _nextSurfaces;
        private bool _leafShadows;
        /// <summary>The detail the trees on this chunk were built at.</summary>
        public int TreeDetail { get; private set; } = 2;
        /// <summary>Whether tree build steps are waiting.</summary>
        public bool BuildingTrees => _treeSteps.Count > 0;
        /// <summary>On the chunk's way out of the renderer.</summary>
        public bool Dropped { get; private set; }

        /// <summary>
        /// Order matters here. The tree statistics and tree plan come first, then the cover. The
        /// current meshes are captured before the upload, assigned from the new set, and only then
        /// disposed, so no instance is left holding a freed mesh. With no tree surfaces, TreeDetail
        /// becomes 0, not its starting value of 2, and SimpleTrees is false.
        /// </summary>
        public void SetMeshes(GodotMeshes meshes, GroundCoverView cover, TreeView trees)
        {
            HasDetails = meshes.WithDetails;
            TreeSurfaces surfaces = meshes.Trees;
            SimpleTrees = surfaces is { Full: false };
            TreeCount = surfaces?.Count ?? 0;
            TreeTriangles = surfaces?.Triangles ?? 0;
            TreeDetail = surfaces?.Detail ?? 0;
            PlanTrees(surfaces, trees);
            CoverBuffers grass = meshes.Cover;
            // The cover gets the chunk's position on the ground plane, in world units, taken from
            // the already-scaled root.
            SetCover(grass == null ? null : cover.Make(grass, new Vector2(Root.Position.X, Root.Position.Z)));
            var old = Meshes();
            (ArrayMesh solid, ArrayMesh liquid, ArrayMesh shaped, ArrayMesh details, ArrayMesh glass) = meshes.Upload();
            _solid.Mesh = solid;
            _liquid.Mesh = liquid;
            _shaped.Mesh = shaped;
            _details.Mesh = details;
            if (glass != null && _glass == null)
            {
                _glass = new MeshInstance3D { MaterialOverride = _glassMaterial, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
                Root.AddChild(_glass);
            }
            // Once the glass instance exists it is kept. A later chunk with no glass sets its mesh
            // to null instead of removing the instance.
            if (_glass != null)
            {
                _glass.Mesh = glass;
            }
            FreeMeshes(old);
        }

        /// <summary>
        /// Includes the glass mesh only once the glass instance exists. Otherwise that entry is
        /// null, which FreeMeshes skips.
        /// </summary>
        private Godot.Mesh[] Meshes() => [_solid.Mesh, _liquid.Mesh, _shaped.Mesh, _details.Mesh, _glass?.Mesh];

        private static void FreeMeshes(Godot.Mesh[] meshes)
        {
            foreach (Godot.Mesh mesh in meshes)
            {
                mesh?.Dispose();
            }
        }

        /// <summary>
        /// Pending trees are dropped and Dropped is set before any teardown. QueueFree defers
        /// deleting the node to the end of the frame, while trees, cover and meshes are released
        /// right away.
        /// </summary>
        public void Drop()
        {
            DropNextTrees();
            Dropped = true;
            Root.QueueFree();
            _drawnTrees?.Free();
            _drawnTrees = null;
            Cover?.Free();
            Cover = null;
            // The materials and the tint table belong to the renderer, it outlives the chunks,
            // and are not this chunk's to free.
            FreeMeshes(Meshes());
        }

        /// <summary>Whether the chunk's trees are drawn without their full meshes.</summary>
        public bool SimpleTrees { get; private set; }
        /// <summary>
        /// Always the same value as SimpleTrees.
        /// </summary>
        public bool TreeShadowOnly => SimpleTrees;
        public int TreeCount { get; private set; }
        public int TreeTriangles { get; private set; }

        /// <summary>
        /// Runs the oldest queued tree step and returns its name, or "none" when no step is
        /// waiting. Each call runs at most one step.
        /// </summary>
        public string TreeStep()
        {
            if (!_treeSteps.TryDequeue(out (string Step, System.Action Run) step))
            {
                return "none";
            }

            step.Run();
            return step.Step;
        }
    }

    private readonly HashSet<ChunkPos> _meshed = new();
    private readonly Dictionary<ChunkPos, ChunkView> _views = new();
    private readonly Queue<ChunkPos> _queue = new();
    private readonly Queue<ChunkPos> _soon = new();
    private readonly HashSet<ChunkPos> _queued = new();
    private readonly HashSet<ChunkPos> _blocksChanged = new();
    private readonly List<(BlockPos At, int? Before, int? After)> _skyChanges = new();
    private readonly Queue<ChunkPos> _relight = new();
    private readonly HashSet<ChunkPos> _inFlight = new();
    private readonly Dictionary<ChunkPos, bool> _changedWhileInFlight = new();
    /// <summary>
    /// Heap hue and depth per block. A concurrent dictionary, so several threads can use it without
    /// the renderer's lock.
    /// </summary>
    private readonly ConcurrentDictionary<BlockPos, (ushort Hue, float Depth)> _heaps = new();
    /// <summary>The chunks whose heaps changed.</summary>
    private readonly HashSet<ChunkPos> _heapsChanged = new();
    /// <summary>
    /// Finished meshes from the workers. Non-urgent results land here, and urgent ones have their
    /// own queue below.
    /// </summary>
    private readonly ConcurrentQueue<(ChunkPos Position, GodotMeshes Meshes)> _results = new();
    private readonly ConcurrentQueue<string> _errors = new();
    private readonly ConcurrentQueue<(ChunkPos Position, GodotMeshes Meshes)> _urgentResults = new();
    private readonly HashSet<ChunkPos> _undrawn = new();
    /// <summary>
    /// Counts undrawn chunks for each X, Z column of chunks.
    /// </summary>
    private readonly Dictionary<(int X, int Z), int> _undrawnInColumn = new();
    private readonly HashSet<(int X, int Z)> _drawnColumns = new();
    private HashSet<(int X, int Z)> _shownColumns = new();

    private readonly Dictionary<(string File, bool Custom), Shader> _shaders = new();
    private readonly Dictionary<GraphicsLevel, ShaderMaterial> _waterMaterials = new();
    private readonly Dictionary<(GraphicsLevel Level, string File), ShaderMaterial> _waterVariants = new();

    /// <summary>
    /// Starts at positive infinity.
    /// </summary>
    private float _drawMetres = float.PositiveInfinity;
    private IReadOnlyList<Waterfall> _falls = Array.Empty<Waterfall>();

    /// <summary>The step the slowest of them ran, for a debug frame that cost too much.</summary>
    public string LastFrameSlowestTreeStep { get; private set; } = "";
    /// <summary>
    /// Concurrent queues of detached surfaces and tree surfaces, each tagged with the node that
    /// owns it.
    /// </summary>
    private readonly ConcurrentQueue<(Node3D Owner, List<(SurfaceArrays Surface, bool Solid)> Surfaces, Vector3 Shift, string Kind)> _detached = new();
    private readonly ConcurrentQueue<(Node3D Owner, TreeSurfaces Surfaces)> _detachedTrees = new();
    private readonly Dictionary<string, List<(ArrayMesh Mesh, bool Solid)>> _detachedKept = new();
    private readonly List<(MeshInstance3D Instance, bool Solid, Vector3 Shift)> _detachedDrawn = new();
}
