/*
 * Helpers that look around the player for blocks: one fills the first known build site with an
 * item, one opens the first matching station within five blocks of the player's feet and releases
 * the mouse, and one finds the nearest block of a given type.
 */
using Brarato.Core;
using Brarato.Core.World;
using Brarato.Net;
using Godot;
using System;
using System.Linq;

namespace Brarato.Client;

public partial class Main : Node3D
{
    private void FillFirstSite(string item)
    {
        // With no build sites, nothing is sent.
        var site = _client.BuildSites.Values.FirstOrDefault();
        if (site is not null) _client.BuildAction(site.Id, BuildCommand.Fill, 0, item);
    }

    private bool OpenStationNearby(params string[] kinds)
    {
        var feet = _player.FeetPosition;
        var origin = BlockPos.FromMeters(feet.X, feet.Y + 0.01f, feet.Z);
        var wanted = kinds.Select(k => _client.Blocks.ByKey(k).Id).ToHashSet();
        for (int i = 0; i < 11 * 11 * 11; i++)
        {
            // The index unpacks as x = i % 11, z = i / 11 % 11 and y = i / 121, each shifted to
            // -5..5, so i = 0 is (-5,-5,-5) and the first match in this order wins, not the
            // nearest.
            var pos = origin.Offset(i % 11 - 5, i / 121 - 5, i / 11 % 11 - 5);
            if (wanted.Contains(_client.World.GetBlock(pos)))
            {
                _client.StationAction(pos, StationCommand.Open, "", 0f, "");
                _player.CaptureMouse(false);
                return true;
            }
        }
        return false;
    }

    private static string KeyFor(string action) => Controls.KeyName(action);

    /// <summary>Nearest loaded block of a type to the player, or null.</summary>
    private BlockPos? FindNearby(string key)
    {
        ushort id = _client.Blocks.ByKey(key).Id;
        var here = _client.LocalBody.Position;
        var c = BlockPos.FromMeters(here.X, here.Y, here.Z);
        BlockPos? best = null;
        for (int dx = -12; dx <= 12; dx++)
            for (int dz = -12; dz <= 12; dz++)
                for (int dy = -6; dy <= 6; dy++)
                {
                    var p = c.Offset(dx, dy, dz);
                    if (_client.World.GetBlock(p) != id) continue;
                    // Only horizontal distance is compared, and ties keep the earlier block, so in
                    // a column the lowest dy wins.
                    if (best is { } b && dx * dx + dz * dz >= Math.Pow(b.X - c.X, 2) + Math.Pow(b.Z - c.Z, 2)) continue;
                    best = p;
                }
        return best;
    }
}
