using System.Collections.Generic;
using System.Linq;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;

namespace Brarato.Client;

// What happens to a mesh once it exists: it goes on a node.
public partial class ChunkRenderer
{
    // Puts a column's meshes on the screen on its own node; a column without a
    // mesh, or whose chunk is gone, comes away.
    private void Apply(ChunkPos position, GodotMeshes? meshes)
    {
        Drawn(position);
        if (meshes?.WideCrowns == true) _wideCrowns.Add(position); else _wideCrowns.Remove(position);
        // A canopy links with the columns it spills onto or is held by; a newly
        // linked column that is already meshed is meshed again.
        var links = meshes?.CrownLinks ?? [];
        var before = _crownLinks.GetValueOrDefault(position, []);
        // Only links absent from the last mesh and pointing at already-meshed columns are queued.
        foreach (var other in links.Where(l => !before.AsSpan().Contains(l) && _meshed.Contains(l)))
            Enqueue(other);
        if (links.Length > 0) _crownLinks[position] = links; else _crownLinks.Remove(position);
        // A chunk meshed with neighbours still missing carries faces onto holes;
        // the moment one of those streams in it is re-meshed, and at once if one
        // already has.
        _drawnWithout.Remove(position);
        if (meshes is not null)
        {
            int missing = meshes.MissingNeighbours;
            // A bit set in the build's mask but clear now means that neighbour arrived while
            // meshing. With a mask of 0b101 and a current one of 0b001, bit 2 arrived, so the
            // column is queued again.
            if (missing != 0)
                if ((missing & ~MissingNeighbours(position)) != 0)
                    Enqueue(position);
                else
                    _drawnWithout[position] = missing;
        }
        // The chunk may have unloaded while meshing, and then its meshes, view, stations and falls
        // are all dropped.
        if (_client.World.TryGetChunk(position) is null)
        {
            meshes?.Release();
            if (_views.Remove(position, out var gone))
            {
                gone.Drop();
            }
            Stations?.ClearChunk(position);
            Falls?.ClearChunk(position);
            return;
        }
        // An empty mesh still counts as meshed, and Stations and Falls are set before the empty
        // check.
        _meshed.Add(position);
        Stations?.SetChunk(position, meshes?.Models ?? []);
        Falls?.SetChunk(position, meshes?.Falls ?? []);
        if (meshes is not { IsEmpty: false })
        {
            meshes?.Release();
            if (_views.Remove(position, out var emptied)) emptied.Drop();
            return;
        }
        if (!_views.TryGetValue(position, out var view))
        {
            view = new(position, _solidMaterial, LiquidMaterial, _shapedMaterial, _detailMaterial, _glassMaterial);
            // Visibility is set from distance only when the view is made.
            view.Root.Visible = GroundDistance(position) <= _drawMetres;
            AddChild(view.Root);
            _views[position] = view;
        }
        // A column whose trees are still being built goes on the tree queue once.
        view.SetMeshes(meshes, _cover, _trees);
        if (view.BuildingTrees && _treeBuilding.Add(view)) _treeBuilds.Enqueue(view);
        // The mark a column's cover shows is the one it meshed at; one that
        // grew since comes again.
        if (view.Cover is { } cover) _cover.Update(cover, new(_playerX, _playerZ));
    }

    // A column's six neighbours, the ones a change to it touches.
    private static IEnumerable<ChunkPos> Neighbours(ChunkPos p)
    {
        yield return p.Offset(-1, 0, 0);
        yield return p.Offset(1, 0, 0);
        yield return p.Offset(0, -1, 0);
        yield return p.Offset(0, 1, 0);
        yield return p.Offset(0, 0, -1);
        yield return p.Offset(0, 0, 1);
    }
}
