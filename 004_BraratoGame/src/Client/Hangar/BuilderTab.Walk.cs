using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab
{
    /// <summary>Starts the first-person test walk through the design, standing at <paramref name="at"/>
    /// (ship-local) or else where a new crewman would appear. False when the design has no floor.</summary>
    private bool EnterTestWalk(Vector3? at = null, float yaw = 0f)
    {
        if (_walk != null) return true;
        if (Screen?.Stage?.BuildRoot == null || _visual == null || _bp.Modules.Count == 0) return false;
        var grid = new ShipGrid(_bp, GameData.Modules);
        var g = new InteriorGrid(grid);
        if ((at ?? g.SpawnPoint()) is not { } start) return false;

        SetTool(null);
        CancelStamp();
        CloseArray();
        if (_cursorTag != null) _cursorTag.Visible = false;
        if (_hoverCard != null) _hoverCard.Visible = false;
        _walk = new Node3D { Name = "TestWalk" };
        Screen.Stage.BuildRoot.AddChild(_walk);
        // Same pose as the edited ship, so the interior's ship-local positions land on it.
        _walk.Transform = _visual.Transform;
        _walkGrid = g;
        _crew = new CrewState { LocalPos = start, Yaw = yaw, Grounded = true };
        _walkYaw = yaw;
        _walkPitch = 0f;
        _walkPrevY = start.Y;
        _autoWalk = 0;
        _doorsFrozen = false;
        _walkCam = new Camera3D { Name = "TestWalkCam", Fov = GameSettings.Fov, Near = 0.05f };
        _walk.AddChild(_walkCam);
        _walkCam.MakeCurrent();
        if (GamePrefs.FpHands)
        {
            _walkArms = new FirstPersonArms { Name = "FpArms" };
            _walkCam.AddChild(_walkArms);
        }
        // No cut and no room overlays while inside.
        CutawaySuspend(true);
        FindUnreachable(grid, g, InteriorGrid.CellOf(start + new Vector3(0, 0.3f, 0)));
        BuildDoors(grid, g);
        BuildSeamTrims(grid, g);
        if (_ui != null) _ui.Visible = false;
        BuildWalkHud();
        if (!Args.NoMouseCapture) Input.MouseMode = Input.MouseModeEnum.Captured;
        UpdateWalkCamera();
        Log.Info("builder", $"test walk: {g.Walkable.Count} floor cells, {_doors.Count} doors, {WalkUnreachable.Count} unreachable rooms");
        return true;
    }

    /// <summary>Leaves the test walk: the builder's UI, the stage camera and the cut come back.</summary>
    private void ExitTestWalk()
    {
        if (_walk == null) return;
        RestoreWalkWalls();
        _doors.Clear();
        _doorNormals.Clear();
        _walkHud?.QueueFree();
        _walkHud = null;
        _walkPrompt = null;
        _walk.QueueFree();
        _walk = null;
        _walkCam = null;
        _walkArms = null;
        _walkGrid = null;
        Input.MouseMode = Input.MouseModeEnum.Visible;
        if (_ui != null) _ui.Visible = true;
        Screen?.Stage?.Camera?.MakeCurrent();
        CutawaySuspend(false);
    }

    /// <summary>Names the rooms (modules with floor) that no floor path from the start cell reaches.</summary>
    private void FindUnreachable(ShipGrid grid, InteriorGrid g, Int3 from)
    {
        WalkUnreachable.Clear();
        var reached = new HashSet<Int3>();
        var queue = new Queue<Int3>();
        if (g.IsWalkable(from)) { reached.Add(from); queue.Enqueue(from); }
        while (queue.Count > 0)
        {
            var c = queue.Dequeue();
            foreach (var d in Directions.All)
            {
                var n = c + Directions.ToInt3(d);
                if (g.IsWalkable(n) && !reached.Contains(n) && g.Connected(c, n))
                {
                    reached.Add(n);
                    queue.Enqueue(n);
                }
            }
        }
        var slotOf = SlotLookup(grid);
        var reachedSlots = reached.Select(slotOf).ToHashSet();
        foreach (var slot in g.Walkable.Select(slotOf).Where(s => s >= 0 && !reachedSlots.Contains(s)).Distinct().OrderBy(s => s))
            WalkUnreachable.Add(ModuleName(grid.Modules[slot]));
    }
}
