// A stand-in for the voxel game's server, which is not in the code: blows between players, by Core's combat rules.
using System.Numerics;
using Brarato.Core.Players;
using Brarato.Net;

namespace Brarato.VoxelServer;

public sealed partial class Server
{
    private readonly CombatRules _combat = CombatRules.LoadDefault();

    /// <summary>A swing of what the player holds along its aim: the first body the aim meets within reach takes the blow.</summary>
    private void Attack(Player player, AttackMessage attack)
    {
        if (player.Vitals.State != LifeState.Alive || _clock.Elapsed.TotalSeconds < player.SwingUntil)
            return;

        var weapon = _combat.WeaponFor(_items, player.Held);
        player.SwingUntil = _clock.Elapsed.TotalSeconds + _combat.SwingSeconds(weapon);
        var eye = player.Body.EyePosition;
        var aim = CombatRules.LookDirection(attack.Yaw, attack.Pitch);

        bool landed = false;
        if (_players.Values.FirstOrDefault(p => p.Id == attack.TargetId && p != player && p.Vitals.State == LifeState.Alive) is { } target
            && Enters(eye, aim, target.Body) is { } distance && distance <= _combat.ReachM(weapon))
        {
            var hit = eye + aim * distance;
            var body = target.Body;
            var across = Vector3.Normalize(new Vector3(aim.Z, 0, -aim.X));
            double height = (hit.Y - body.Position.Y) / body.CurrentHeight;
            double side = Vector3.Dot(hit - body.Position, across) / (PlayerBody.Width / 2);
            var zone = CombatRules.ZoneAt(height, side);
            var worn = target.Worn.FirstOrDefault(w => _items.WearSlotOf(w) == CombatRules.SlotOf(zone));
            var blow = _combat.Strike(weapon, zone, CombatRules.ArmorFor(_items, worn));
            Harm(target, blow.Harm, DeathCause.Combat);
            landed = true;
        }
        else
            landed = StrikeCreature(attack.TargetId, eye, aim, weapon);
        Broadcast(new SwingMessage(player.Id, landed).Write);
    }

    /// <summary>Where a ray enters a standing body's box, or null where it misses.</summary>
    private static float? Enters(Vector3 from, Vector3 direction, PlayerBody body)
    {
        float half = PlayerBody.Width / 2;
        var min = body.Position - new Vector3(half, 0, half);
        var max = body.Position + new Vector3(half, body.CurrentHeight, half);
        float near = 0, far = float.MaxValue;
        for (int axis = 0; axis < 3; axis++)
        {
            float o = axis == 0 ? from.X : axis == 1 ? from.Y : from.Z;
            float d = axis == 0 ? direction.X : axis == 1 ? direction.Y : direction.Z;
            float lo = axis == 0 ? min.X : axis == 1 ? min.Y : min.Z;
            float hi = axis == 0 ? max.X : axis == 1 ? max.Y : max.Z;
            if (MathF.Abs(d) < 1e-6f)
            {
                if (o < lo || o > hi) return null;
                continue;
            }
            float t1 = (lo - o) / d, t2 = (hi - o) / d;
            near = MathF.Max(near, MathF.Min(t1, t2));
            far = MathF.Min(far, MathF.Max(t1, t2));
            if (near > far) return null;
        }
        return near;
    }
}
