using System.Threading.Tasks;
using Brarato.Game.Client.Raid;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>The crew avatar picks its clip from its real speed: idle when still, walk at a
/// stroll, run when fast, the seat clip when seated. Without the character model it shows the
/// fallback capsule and plays nothing.</summary>
public static class CrewAnimTests
{
    public static async Task Run(TestRunner t)
    {
        var avatar = new CrewAvatar { Name = "CrewAnimTest" };
        t.AddChild(avatar);
        await t.Frame();
        if (!avatar.HasBody || avatar.ClipCount == 0)
        {
            bool capsule = avatar.GetChildCount() > 0 && avatar.GetChild(0) is MeshInstance3D;
            t.Report("interior_camera.crew_anim", capsule && avatar.CurrentClip == "",
                $"no crew model/clips (body={avatar.HasBody}, clips {avatar.ClipCount}): capsule stand-in={capsule}, clip '{avatar.CurrentClip}'");
            avatar.QueueFree();
            return;
        }
        string Clip() => avatar.CurrentClip;
        for (int i = 0; i < 10; i++) await t.Frame();
        string idle = Clip();
        async Task Move(float speed, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                avatar.Position += new Vector3(0, 0, -speed * (float)avatar.GetProcessDeltaTime());
                await t.Frame();
            }
        }
        await Move(2f, 20); string walk = Clip();
        await Move(4.3f, 20); string run = Clip();
        avatar.Seated = true; await Move(0f, 5); string seat = Clip();
        t.Report("interior_camera.crew_anim", idle == "idle" && walk == "walk" && run == "run" && seat == avatar.SeatClip,
            $"{avatar.ClipCount} clips: still '{idle}', 2 m/s '{walk}', 4.3 m/s '{run}', seated '{seat}'");
        avatar.QueueFree();
    }
}
