/*
 * Checks that the interior grid's room windows agree with Core's RoomDecor plan on a window test
 * ship. It then checks that a per-face window override turns a window on and off, and that every
 * light preset's hex colour parses.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;

namespace Brarato.Game.Tests;

/// <summary>Room decor as the game reads it: the interior grid's room windows are the ones
/// Core's RoomDecor plans, a window mark switches a face on and off, and every light preset
/// parses.</summary>
public static class RoomDecorGameTests
{
    public static Task Run(TestRunner t)
    {
        var plain = HullSkinTests.WindowShip();
        var grid = new ShipGrid(plain, GameData.Modules);
        // First throws if the ship has no exterior face outside a pilot-station module.
        var face = RoomDecor.ExteriorFaces(grid).First(f => f.Module.Definition.CrewStation != CrewStation.Pilot);
        var dir = Directions.ToInt3(face.Face);

        var on = HullSkinTests.WindowShip();
        on.Windows = new List<WindowOverride> { new(face.Cell.X, face.Cell.Y, face.Cell.Z, face.Face, true) };
        var off = HullSkinTests.WindowShip();
        off.Windows = new List<WindowOverride> { new(face.Cell.X, face.Cell.Y, face.Cell.Z, face.Face, false) };
        bool markOn = new InteriorGrid(new ShipGrid(on, GameData.Modules)).IsRoomWindow(face.Cell, dir);
        // markOff is negated, so both flags are true only when the override has the expected
        // effect in each direction.
        bool markOff = !new InteriorGrid(new ShipGrid(off, GameData.Modules)).IsRoomWindow(face.Cell, dir);

        var g = new InteriorGrid(grid);
        var planned = RoomDecor.WindowFaces(grid);
        int mismatch = 0, faces = 0;
        foreach (var f in RoomDecor.ExteriorFaces(grid).Where(f => f.Module.Definition.CrewStation != CrewStation.Pilot))
        {
            faces++;
            // The grid takes the face as a direction vector, while the plan holds (cell, face)
            // pairs; each face where the two disagree counts once.
            if (g.IsRoomWindow(f.Cell, Directions.ToInt3(f.Face)) != planned.Contains((f.Cell, f.Face))) mismatch++;
        }
        // A preset counts as bad when ParseColor returns null for its hex.
        int badColours = RoomDecor.LightPresets.Count(p => RoomDecor.ParseColor(p.Hex) == null);
        t.Report("interior.room_decor", faces > 0 && mismatch == 0 && markOn && markOff && badColours == 0,
            $"{faces} exterior room faces, {planned.Count} planned windows, grid disagrees on {mismatch}; mark on {face.Cell} {face.Face} → window={markOn}, mark off → none={markOff}; light presets unparsed {badColours}/{RoomDecor.LightPresets.Length}");
        return Task.CompletedTask;
    }
}
