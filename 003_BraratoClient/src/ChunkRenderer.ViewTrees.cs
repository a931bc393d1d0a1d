using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Brarato.Client;

public partial class ChunkRenderer : Node3D
{
    private sealed partial class ChunkView
    {
        /// <summary>
        /// Builds the next set of trees from this chunk's plan. One node per
        /// part, but each part's surface is built — and its mesh uploaded to
        /// the GPU — in its own queued step, so no single frame pays for every
        /// part at once. The new set grows hidden under the old until the last
        /// step lands, then swaps in as one visibility flip and frees the old
        /// one — never an empty chunk on screen. _leafShadows is read when each
        /// step RUNS, not when the plan lands, so a toggle made while a plan is
        /// still queued is not frozen into the new meshes.
        /// </summary>
        private void PlanTrees(TreeSurfaces? grown, TreeView trees)
        {
            // Clear the previous plan's queued steps first, or they would build into a set that
            // has already been freed.
            DropNextTrees();
            // A null plan means the chunk has no trees, so the drawn set goes at once, with no
            // swap.
            if (grown == null)
            {
                _drawnTrees?.Free();
                _drawnTrees = null;
                return;
            }

            // Hiding the root hides every part added under it until the "shown" step.
            var next = new TreeParts { Root = { Visible = false } };
            Root.AddChild(next.Root);
            _nextTrees = next;
            _nextSurfaces = grown;
            IReadOnlySet<string> skip = TreeView.Skip;
            bool shadows = !skip.Contains("shadows");
            bool standIn = grown.Has(TreeSurfaces.TreePart.ShadowNatural)
                || grown.Has(TreeSurfaces.TreePart.ShadowFoliage);
            int detail = TreeDetail;

            void AddPart(TreeSurfaces.TreePart part, string skipped, Func<Material> material,
                Func<GeometryInstance3D.ShadowCastingSetting> shadow, Action<MeshInstance3D> into)
            {
                if (!grown.Has(part) || skip.Contains(skipped))
                {
                    return;
                }
                // The material and shadow lambdas run when the step runs, so `_leafShadows` is
                // read late. `shadows`, `detail` and `skip` are fixed now, when the plan lands.
                _treeSteps.Enqueue((part.ToString(), ()
                    => into(Make(next, grown.Upload(part), material(), shadow()))));
            }

            AddPart(TreeSurfaces.TreePart.Bark, "bark", () => trees.Bark,
                () => Shadow(shadows), m => next.Bark = m);
            AddPart(TreeSurfaces.TreePart.Leaves, "leaves", () => trees.Leaves,
                () => Shadow(_leafShadows && shadows
                    && !grown.Has(TreeSurfaces.TreePart.ShadowFoliage)),
                m => next.Leaves = m);
            AddPart(TreeSurfaces.TreePart.Natural, "natural", () => trees.Natural,
                () => Shadow(shadows && !standIn && detail <= 1),
                m => next.Natural = m);
            // This shares the natural material and the "natural" skip key with the visible Natural
            // part.
            AddPart(TreeSurfaces.TreePart.ShadowNatural, "natural", () => trees.Natural,
                () => Shadow(shadows, only: true),
                m => { next.ShadowNatural = m; m.Visible = shadows; });
            AddPart(TreeSurfaces.TreePart.ShadowFoliage, "leaves", () => trees.Leaves,
                () => Shadow(_leafShadows && shadows, only: true),
                m => next.ShadowFoliage = m);
            AddPart(TreeSurfaces.TreePart.Crystals, "crystals", () => trees.Crystals,
                () => Shadow(shadows), m => next.Crystals = m);

            bool sprayStandIns = grown.ShadowSprays.Count > 0;
            void AddSprays(List<(int variant, float[] buffer, int count)> groups, Node3D under,
                string name, Func<GeometryInstance3D.ShadowCastingSetting> shadow)
            {
                // Chunked like the parts above: groups are batched up to about
                // perStep instances per step, under the given node, so no single
                // frame uploads every variant of a busy chunk at once. The old
                // set's sprays keep drawing until every step lands.
                const int perStep = 3000;
                List<(int variant, float[] buffer, int count)> batch = [];
                var total = 0;
                void Flush()
                {
                    // Snapshot the batch. The closure captures the variable `batch`, which is
                    // reassigned after every flush. Without the copy, each step would read
                    // whatever list `batch` holds when the step runs, not the groups it was built
                    // with.
                    List<(int variant, float[] buffer, int count)> these = batch.ToList();
                    _treeSteps.Enqueue((name, () =>
                    {
                        foreach ((var variant, float[] buffer, var count) in these)
                        {
                            MultiMesh multi = new()
                            {
                                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                                UseColors = true,
                                UseCustomData = true,
                                Mesh = trees.SprayMeshes[variant],
                                InstanceCount = count,
                                Buffer = buffer,
                            };
                            under.AddChild(new MultiMeshInstance3D
                            {
                                Multimesh = multi,
                                MaterialOverride = trees.SprayMaterial(variant),
                                CastShadow = shadow(),
                            });
                        }
                    }));
                }
                foreach ((var variant, float[] buffer, var count) in groups)
                {
                    batch.Add((variant, buffer, count));
                    total += count;
                    // A step closes once it reaches perStep instances, and a group is never split.
                    // For example, counts 2000 and 1500 make one step of 3500, and a lone group of
                    // 5000 makes its own step.
                    if (total >= perStep)
                    {
                        Flush();
                        batch = [];
                        total = 0;
                    }
                }
                // Any remainder under perStep still gets a final step.
                if (batch.Count > 0) Flush();
            }
            if (grown.Sprays.Count > 0 && !skip.Contains("sprays"))
            {
                next.Sprays = new Node3D();
                next.Root.AddChild(next.Sprays);
                AddSprays(grown.Sprays, next.Sprays, "sprays", () => sprayStandIns
                    ? GeometryInstance3D.ShadowCastingSetting.Off
                    : Shadow(_leafShadows && shadows));
                if (sprayStandIns)
                {
                    next.SprayShadows = new Node3D();
                    next.Root.AddChild(next.SprayShadows);
                    // These always start as ShadowsOnly. ApplyLeafShadows turns them on and off
                    // through the container's visibility, which also covers "shadows" being
                    // skipped.
                    AddSprays(grown.ShadowSprays, next.SprayShadows, "spray shadows",
                        () => GeometryInstance3D.ShadowCastingSetting.ShadowsOnly);
                }
            }

            // The pictures, as one more step of the plan: making the decoded
            // buffer a MultiMesh is GPU upload work like every part above, so
            // it gets a step of its own.
            if (grown is { Pictures: { } pictures, PictureCount: > 0 } && !skip.Contains("pictures"))
            {
                _treeSteps.Enqueue(("pictures", () =>
                {
                    MultiMesh multi = new()
                    {
                        TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                        UseColors = true,
                        UseCustomData = true,
                        Mesh = trees.PictureMesh,
                        InstanceCount = grown.PictureCount,
                        Buffer = pictures,
                    };
                    next.Pictures = new() { Multimesh = multi, MaterialOverride = trees.Pictures, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
                    next.Root.AddChild(next.Pictures);
                }));
            }

            // This must stay the last step. The old set is freed only now, so the chunk is never
            // empty. Leaf casting is applied before the flip, so the first shown frame already has
            // the current toggle and skip list.
            _treeSteps.Enqueue(("shown", () =>
            {
                _drawnTrees?.Free();
                _drawnTrees = next;
                _nextTrees = null;
                // The surfaces are released only after every upload step has used them.
                _nextSurfaces?.Release();
                _nextSurfaces = null;
                ApplyLeafShadows(next);
                next.Root.Visible = true;
            }));
        }

        /// <summary>Drops any half-built next set and its queued steps — a new
        /// plan arrived, the chunk went empty, or the chunk is going away.</summary>
        private void DropNextTrees()
        {
            // Steps are cleared before the nodes are freed, so no queued step can touch a freed
            // set.
            _treeSteps.Clear();
            _nextTrees?.Free();
            _nextTrees = null;
            _nextSurfaces?.Release();
            _nextSurfaces = null;
        }

        /// <summary>
        /// One chunk's trees as separate nodes, one per part, under one root.
        /// </summary>
        private sealed class TreeParts
        {
            public MeshInstance3D? Bark { get; set; }
            public MeshInstance3D? Leaves { get; set; }
            public MeshInstance3D? Natural { get; set; }
            public MeshInstance3D? Crystals { get; set; }
            public MeshInstance3D? ShadowNatural { get; set; }
            public MeshInstance3D? ShadowFoliage { get; set; }
            public Node3D? Sprays { get; set; }
            public Node3D? SprayShadows { get; set; }
            public MultiMeshInstance3D? Pictures { get; set; }

            /// <summary>Frees the scene nodes and every GPU resource they
            /// hold — the meshes and each multimesh's instance buffer — not
            /// just the nodes referencing them.</summary>
            public void Free()
            {
                // QueueFree only schedules the nodes. The meshes and multimeshes are disposed here
                // directly.
                Root.QueueFree();
                foreach (MeshInstance3D? mi in new[] { Bark, Leaves, Natural, Crystals, ShadowNatural, ShadowFoliage })
                {
                    mi?.Mesh?.Dispose();
                }
                foreach (Node3D? container in new[] { Sprays, SprayShadows })
                {
                    if (container != null)
                    {
                        foreach (MultiMeshInstance3D m in container.GetChildren(false).OfType<MultiMeshInstance3D>())
                        {
                            m.Multimesh?.Dispose();
                        }
                    }
                }
                Pictures?.Multimesh?.Dispose();
            }

            public Node3D Root { get; } = new() { Name = "Trees" };
        }

        /// <summary>
        /// Makes one part's surface into a node under the given tree set and
        /// hands it back. A part always yields a mesh node, never null.
        /// </summary>
        private static MeshInstance3D Make(TreeParts into, ArrayMesh mesh, Material material, GeometryInstance3D.ShadowCastingSetting shadow)
        {
            MeshInstance3D mi = new() { Mesh = mesh, MaterialOverride = material, CastShadow = shadow };
            into.Root.AddChild(mi);
            return mi;
        }

        /// <summary>Cast-shadow setting for a tree part: off when shadows are
        /// off, otherwise on or shadow-only.</summary>
        internal static GeometryInstance3D.ShadowCastingSetting Shadow(bool on, bool only = false)
        {
            if (!on)
            {
                return GeometryInstance3D.ShadowCastingSetting.Off;
            }
            return only ? GeometryInstance3D.ShadowCastingSetting.ShadowsOnly : GeometryInstance3D.ShadowCastingSetting.On;
        }

        /// <summary>Applies — or clears — casting for a nearby chunk's leaf
        /// meshes and spray leaves.</summary>
        public void SetLeafShadows(bool on)
        {
            // Skip reapplying when the flag is unchanged. A set still being built reads the flag
            // itself when its steps run.
            if (on == _leafShadows)
            {
                return;
            }
            _leafShadows = on;
            if (_drawnTrees != null)
            {
                ApplyLeafShadows(_drawnTrees);
            }
        }

        /// <summary>Sets casting on a tree set's leaf and spray parts from the
        /// current leaf-shadow flag.</summary>
        private void ApplyLeafShadows(TreeParts trees)
        {
            // Tree shadows off must hold through a swap, so the skip list is
            // checked here, at the single point that decides what leaf
            // shadows mean.
            bool on = _leafShadows && !TreeView.Skip.Contains("shadows");
            GeometryInstance3D.ShadowCastingSetting leaf = on ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off;
            if (trees.ShadowFoliage?.Mesh != null)
            {
                trees.ShadowFoliage.CastShadow = on ? GeometryInstance3D.ShadowCastingSetting.ShadowsOnly : GeometryInstance3D.ShadowCastingSetting.Off;
                trees.ShadowFoliage.Visible = on;
            }
            else if (trees.Leaves != null)
            {
                trees.Leaves.CastShadow = leaf;
            }
            if (trees.SprayShadows != null)
            {
                trees.SprayShadows.Visible = on;
                return;
            }
            foreach (MultiMeshInstance3D multi in trees.Sprays?.GetChildren(false).OfType<MultiMeshInstance3D>() ?? [])
            {
                multi.CastShadow = leaf;
            }
        }
    }
}
