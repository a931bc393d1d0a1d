/*
 * After Initialize hooks the client's events, each RemainsChanged or RespawnPointChanged event
 * takes down the node kept for that id or owner and, if the client still holds an entry for it,
 * builds a new one from that entry. Remains are laid out by RemainsLayout, and a log pile takes
 * its share first. Whole blocks are drawn together in one detached mesh, partial blocks are drawn
 * one by one and shrunk, and things are drawn as coils, models or plain boxes, with a name tag
 * above. The materials are made once in Initialize and shared by every node built afterwards, so
 * the handlers need Initialize to have run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.World;
using Brarato.Net;
using Godot;
using static Brarato.Core.Items.PileLooks;

namespace Brarato.Client;

/// <summary>
/// What lies about in the world for everyone to see: piles of remains and dropped things,
/// and the respawn markers people have set.
/// </summary>
public partial class EntityViews : Node3D
{
    /// <summary>An empty pile of remains is drawn as a box of this size.</summary>
    public static readonly Vector3 RemainsSize = new(0.55f, 0.3f, 0.55f);

    /// <summary>What a dead man left behind, or what the living let go of.</summary>
    private readonly Dictionary<int, Node3D> _remains = [];
    /// <summary>Everyone's respawn markers, under their own names — one's own and others'.</summary>
    private readonly Dictionary<string, Node3D> _markers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set only in Initialize; both handlers read these fields without checks.
    /// </summary>
    private GameClient _client = null!;
    private ChunkRenderer _renderer = null!;
    private StandardMaterial3D _remainsMaterial = null!, _postMaterial = null!, _ownCapMaterial = null!, _otherCapMaterial = null!;

    public void Initialize(GameClient client, ChunkRenderer renderer)
    {
        _client = client;
        _renderer = renderer;
        _remainsMaterial = new StandardMaterial3D { AlbedoColor = new Color(0.36f, 0.27f, 0.2f), Roughness = 1 };
        _postMaterial = new StandardMaterial3D { AlbedoColor = new Color(0.55f, 0.55f, 0.58f), Roughness = 0.9f };
        _ownCapMaterial = Glow(new Color(0.45f, 0.75f, 1f));
        _otherCapMaterial = Glow(new Color(1f, 0.7f, 0.3f));
        client.RemainsChanged += OnRemainsChanged;
        client.RespawnPointChanged += OnRespawnPointChanged;
    }

    /// <summary>Takes down and rebuilds what this id's remains now are.</summary>
    private void OnRemainsChanged(int id)
    {
        // The old node is removed before the lookup, so an id the client no longer holds ends with
        // nothing drawn.
        if (_remains.Remove(id, out Node3D? remains))
            remains.QueueFree();
        if (!_client.Remains.TryGetValue(id, out RemainsMessage found))
            return;
        Node3D node = new() { Position = new Vector3(found.Position.X, found.Position.Y, found.Position.Z) };
        (List<PlacedBlock> blocks, List<PlacedThing> things) = RemainsLayout.Of(_client, found);
        // The plain box is only for a pile with nothing to lay out. It is raised by half its
        // height so that it rests on the pile's position.
        if (blocks.Count == 0 && things.Count == 0)
            node.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = RemainsSize }, MaterialOverride = _remainsMaterial, Position = new Vector3(0, RemainsSize.Y / 2, 0) });
        if (LogPiles.Build(_client, _renderer, found, blocks) is { } logs)
        {
            node.AddChild(logs);
            // Blocks and things the log pile draws are left to it.
            blocks = blocks.Where(b => !LogPiles.Draws(_client, b)).ToList();
            things = things.Where(t => !LogPiles.AmongTwigs(_client, t)).ToList();
        }
        // Remains are laid out in half-metre steps. The weather vector passed to DrawDetached
        // comes to (4.25, 4, 4.25).
        const float subBlock = 0.5f;
        Vector3 weather = new Vector3(8.5f, 8f, 8.5f) * subBlock;
        BlockPos lies = BlockPos.FromMeters(found.Position.X, found.Position.Y + 0.01f, found.Position.Z);
        // The light is taken as the brightest of the block the pile lies in and the two blocks
        // above it.
        float under = Enumerable.Range(0, 3).Max(up => PartialFillViews.Daylight(_client, lies.Offset(0, up, 0)));
        // Blocks at least 0.999 full count as whole. They are shifted by 8 on each axis, the same
        // origin that the partial pieces use at (8, 8, 8).
        List<(BlockPos At, ushort Block)> placed = blocks.Where(b => b.Fullness >= 0.999f)
            .Select(b => (new BlockPos(8 + b.X, 8 + b.Layer, 8 + b.Z), b.Block))
            .ToList();
        if (placed.Count > 0)
            node.AddChild(_renderer.DrawDetached(placed, weather, under, false));
        foreach (PlacedBlock b in blocks.Where(b => b.Fullness < 0.999f))
        {
            Node3D piece = new()
            {
                Position = new Vector3(b.X, b.Layer, b.Z) * subBlock,
                Scale = Vector3.One * Math.Max(0.35f, MathF.Cbrt(b.Fullness)),
            };
            piece.AddChild(_renderer.DrawDetached([(new BlockPos(8, 8, 8), b.Block)], weather, under, false));
            node.AddChild(piece);
        }
        foreach (PlacedThing thing in things)
        {
            // The Contains check comes before the indexer, so an item the client does not know is
            // never looked up. Such an item falls through to a model or a box.
            bool coiled = _client.Items.Contains(thing.Item) && _client.Items[thing.Item].Rope is not null;
            Node3D? coil = coiled ? ItemArt.Instantiate("rope_coil", true) : null;
            // The coil is tried first, then the item's model, then a small box.
            Node3D visual = coil
                ?? ItemModels.Build(_client, thing.Item)
                ?? new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.22f, 0.12f, 0.16f) }, MaterialOverride = _remainsMaterial };
            Node3D painted = new()
            {
                Position = new Vector3(thing.X, thing.Layer, thing.Z) * subBlock + new Vector3(0, 0.06f, 0),
            };
            if (coil is not null)
            {
                // The coil sits on the ground, turned a little.
                painted.Position -= new Vector3(0, 0.06f, 0);
                visual.Rotation = new Vector3(0, 0.6f, 0);
            }
            else if (visual is not MeshInstance3D)
            {
                // Models are laid on their side and turned 0.6 rad. Those without the "art" meta
                // are shrunk to 0.8.
                visual.Rotation = new Vector3(Mathf.Pi / 2, 0, 0.6f);
                visual.Scale = Vector3.One * (visual.HasMeta("art") ? 1f : 0.8f);
            }
            painted.AddChild(visual);
            node.AddChild(painted);
        }
        Aabb bounds = RemainsLayout.Bounds(_client, found);
        // An empty owner gives "Fallen here". Otherwise Dropped chooses between the two wordings.
        string name = found.Owner.Length == 0 ? "Fallen here" : found.Dropped ? $"Dropped by {found.Owner}" : $"Remains of {found.Owner}";
        node.AddChild(Tag(name, bounds.End.Y + 0.2f));
        AddChild(node);
        _remains[id] = node;
    }

    /// <summary>A post with a glowing cap, where someone has fixed where they would start next.</summary>
    private void OnRespawnPointChanged(string owner)
    {
        if (_markers.Remove(owner, out Node3D? post))
            post.QueueFree();
        if (!_client.RespawnPoints.TryGetValue(owner, out RespawnPointMessage found))
            return;
        const float subBlock = 0.5f;
        // The match ignores case, in line with the comparer of _markers.
        bool own = string.Equals(owner, _client.Name, StringComparison.OrdinalIgnoreCase);
        // Grid units are halved, and the +0.5 centres the post on its cell in X and Z.
        post = new Node3D { Position = new Vector3((found.Position.X + 0.5f) * subBlock, found.Position.Y * subBlock, (found.Position.Z + 0.5f) * subBlock) };
        post.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.14f, 0.42f, 0.14f) }, MaterialOverride = _postMaterial, Position = new Vector3(0, 0.21f, 0) });
        // The post is 0.42 tall and centred at 0.21, so the 0.08 cap centred at 0.46 spans 0.42 to
        // 0.50 and sits on top of it.
        post.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.2f, 0.08f, 0.2f) }, MaterialOverride = own ? _ownCapMaterial : _otherCapMaterial, Position = new Vector3(0, 0.46f, 0) });
        post.AddChild(Tag(own ? "Your respawn marker" : $"{owner}'s respawn marker", 0.8f));
        AddChild(post);
        _markers[owner] = post;
    }

    /// <summary>
    /// The billboarded label faces the camera. VisibilityRangeBegin hides it when the camera is
    /// closer than 1.2.
    /// </summary>
    private static Label3D Tag(string text, float height)
    {
        Label3D label = new() { Text = text, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled };
        label.Position = new Vector3(0, height, 0);
        label.Font = Look.Bold;
        label.FontSize = Look.Px(32);
        label.Modulate = Look.Bright;
        label.PixelSize = 0.0025f;
        label.OutlineSize = 8;
        label.VisibilityRangeBegin = 1.2f;
        return label;
    }

    /// <summary>
    /// The emission uses the albedo colour, so the cap glows in its own colour.
    /// </summary>
    private static StandardMaterial3D Glow(Color color) => new StandardMaterial3D { AlbedoColor = color, EmissionEnabled = true, Emission = color, EmissionEnergyMultiplier = 1.5f };
}
