// Headless visual assertions — real scene-tree state, not pixel diffs:
//  - a built ShipVisual has turret rigs, and AimTurrets moves the yaw
//    nodes (this broke once: rigs under the .glb never resolved)
//  - a seated CrewAvatar gets the procedural sit pose applied
using System;
using System.Linq;
using System.Threading.Tasks;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client;
using Brarato.Game.Client.Raid;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Tests;

public static class VisualTests
{
    /// <summary>
    /// Depth-first search that returns the first Skeleton3D found, including the node itself, or
    /// null when the subtree has none.
    /// </summary>
    static Skeleton3D FindSkel(Node n)
    {
        if (n is Skeleton3D s) return s;
        foreach (Node c in n.GetChildren()) { var r = FindSkel(c); if (r != null) return r; }
        return null;
    }

    public static async Task Run(TestRunner t)
    {
        // ---- turret pivots: aiming must move the yaw rings within their arc,
        // and any pitch node that exists must move as well
        Blueprint bp = GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint;
        var ship = new ShipVisual();
        t.AddChild(ship);
        ship.Build(bp, GameData.Modules);
        int rigs = ship.Turrets.Count;
        int pitched = ship.Turrets.Count(r => r.Pitch != null);
        var yaw0 = ship.Turrets.Select(r => r.Yaw.Rotation.Y).ToList();
        // 120 steps of 1/60 s give the turrets two simulated seconds to turn toward the aim
        // direction.
        for (int i = 0; i < 120; i++)
            ship.AimTurrets(new Vector3(1f, 0.4f, -0.3f).Normalized(), 1f / 60f);
        bool yawMoved = ship.Turrets.Select((r, i) =>
            Mathf.Abs(r.Yaw.Rotation.Y - yaw0[i]) > 0.01f).Any(moved => moved);
        bool withinArc = ship.Turrets.All(r =>
            Mathf.Abs(r.Yaw.Rotation.Y) <= r.Arc + 0.001f);
        bool pitchMoved = ship.Turrets.Any(r =>
            r.Pitch != null && Mathf.Abs(r.Pitch.Rotation.X) > 0.01f);
        t.Report("visual.turret_pivots",
            rigs > 0 && yawMoved && withinArc && (pitched == 0 || pitchMoved),
            $"{rigs} turret rigs ({pitched} with PIVOT_pitch); yaw moved={yawMoved}, within arc={withinArc}, pitched={pitchMoved}; " +
            $"yaw {string.Join(",", ship.Turrets.Select(r => r.Yaw.Rotation.Y.ToString("0.00")))}");
        ship.QueueFree();

        // ---- crew animation: seated avatars get the rigged sit pose.
        // Startup ordering: an avatar may load/apply its state one frame
        // after construction, so let the tree process a few frames first.
        var av = new CrewAvatar();
        t.AddChild(av);
        for (int i = 0; i < 5; i++) await t.Frame();
        string idleClip = av.CurrentClip;

        // walk by moving the avatar a little each frame
        for (int i = 0; i < 30; i++) { av.Position += new Vector3(0, 0, -0.06f); await t.Frame(); }
        string walkClip = av.CurrentClip;

        // record a leg bone, keep walking, check it animates, then sit
        Skeleton3D sk = FindSkel(av);
        int hip = sk?.FindBone("LeftUpperLeg") ?? -1;
        // Without a LeftUpperLeg bone, falls back to bone 2, or the last bone on smaller
        // skeletons.
        if (hip < 0 && sk != null) hip = Math.Min(2, sk.GetBoneCount() - 1);
        // Without a skeleton both samples stay Identity, so hipMoved is false and the check fails.
        Quaternion hipLoco = (sk != null && hip >= 0) ? sk.GetBonePoseRotation(hip) : Quaternion.Identity;

        // Both samples are taken mid-walk, so the bone must change between two walking poses.
        for (int i = 0; i < 12; i++) { av.Position += new Vector3(0, 0, -0.06f); await t.Frame(); }
        Quaternion hipStanding = (sk != null && hip >= 0) ? sk.GetBonePoseRotation(hip) : Quaternion.Identity;
        bool hipMoved = hipLoco.AngleTo(hipStanding) > 0.01f;

        av.Seated = true;
        for (int i = 0; i < 5; i++) await t.Frame();
        t.Report("visual.crew_animation",
            av.HasBody && av.ClipCount >= 5 && idleClip == "idle"
                && walkClip is "walk" or "run" or "sprint"
                && hipMoved && av.CurrentClip.StartsWith("sit", StringComparison.Ordinal),
            $"skeleton bones={sk?.GetBoneCount() ?? 0} leg bone animates={hipMoved} ({hipLoco.AngleTo(hipStanding):0.000} rad); " +
            $"body={av.HasBody} clips={av.ClipCount} idle='{idleClip}' moving='{walkClip}' seated='{av.CurrentClip}'");
        av.QueueFree();
    }
}
