using System.Linq;
using Godot;

namespace Brarato.Game.Client.Raid;

/// Two-bone IK for the remote pilot's torso: hands and forearms follow the
/// seat's controller arms instead of rendering their static mocap pose.
public partial class FirstPersonArmsIk : SkeletonModifier3D
{
    // The pilot's local seat space (`Seated.Visual`); targets below are its.
    public Node3D? Space;

    // Targets in that space. Defaults are a pilot measured at zero head turn.
    public Vector3 TargetR = new(0.19f, -0.22f, -0.40f);
    public Vector3 TargetL = new(-0.19f, -0.23f, -0.38f);
    // Elbow bend (bias, not must-match).
    public Vector3 PoleR = new(0.8f, -1f, 0.4f);
    public Vector3 PoleL = new(-0.8f, -1f, 0.4f);
    // 1 = reach exactly, 0 = mocap pose unchanged (also disables).
    public float WeightR = 1f, WeightL = 1f;

    private readonly int[] _r = { -1, -1, -1 };
    private readonly int[] _l = { -1, -1, -1 };
    // Hips..neck + shoulders: spine/head/shoulder-follow channels whose poses
    // the game sets itself. Without stomping they'd carry last frame's
    // rotation into this solve and the arm IK would chase yesterday.
    private int[] _pinned = System.Array.Empty<int>();

    /// True once every arm bone resolved; report `WristR`/`WristL` only then.
    public bool Bound => _r[2] >= 0 && _l[2] >= 0;
    public Vector3 WristR { get; private set; }
    public Vector3 WristL { get; private set; }

    public void Bind(Skeleton3D s)
    {
        _r[0] = s.FindBone("RightUpperArm"); _r[1] = s.FindBone("RightLowerArm"); _r[2] = s.FindBone("RightHand");
        _l[0] = s.FindBone("LeftUpperArm"); _l[1] = s.FindBone("LeftLowerArm"); _l[2] = s.FindBone("LeftHand");
        // Resolved here, independent of Space, so the pins are ready for the
        // first solve.
        _pinned = new[] { "Hips", "Spine", "Chest", "UpperChest", "Neck", "Head",
                          "LeftShoulder", "RightShoulder" }
            .Select(s.FindBone).Where(b => b >= 0).ToArray();
        // Bound checks only the hand slots, so a missing upper or lower arm on either side must
        // clear both hands to keep the whole solve off.
        if (_r[0] < 0 || _r[1] < 0 || _l[0] < 0 || _l[1] < 0)
            _r[2] = _l[2] = -1;
    }

    public override void _ProcessModificationWithDelta(double delta)
    {
        Skeleton3D? s = GetSkeleton();
        if (s is null || Space is null || !Bound || !Space.IsInsideTree()) return;

        // Settle the game-owned parents back to rest before solving.
        foreach (int b in _pinned)
        {
            // Resets position and rotation only; bone scale is left as posed.
            Transform3D rest = s.GetBoneRest(b);
            s.SetBonePosePosition(b, rest.Origin);
            s.SetBonePoseRotation(b, rest.Basis.GetRotationQuaternion());
        }

        // Space-local → skeleton-local for the targets, and back for the
        // wrists, computed from the transforms as they stand.
        Transform3D skel = s.GlobalTransform, carrier = Space.GlobalTransform;
        // Maps Space-local points into skeleton-local space, rebuilt every tick so seat motion is
        // picked up.
        Transform3D sc = skel.AffineInverse() * carrier;
        Transform3D cs = sc.AffineInverse();

        Solve(s, _r, sc * TargetR, (sc.Basis * PoleR).Normalized(), WeightR);
        Solve(s, _l, sc * TargetL, (sc.Basis * PoleL).Normalized(), WeightL);

        // Wrists are read after both solves and mapped back into Space coordinates.
        WristR = cs * s.GetBoneGlobalPose(_r[2]).Origin;
        WristL = cs * s.GetBoneGlobalPose(_l[2]).Origin;
    }

    /// Two-bone solve on globals. The arm keeps its bone lengths; reach
    /// clamps within the physical bounds. Elbow resolved as swing-about-
    /// shoulder-target, then the lower arm is swung so the hand points at the
    /// target, so the shoulder never twists about its own axis.
    private static void Solve(Skeleton3D s, int[] b, Vector3 target, Vector3 pole, float w)
    {
        if (w <= 0f) return;

        Transform3D upper = s.GetBoneGlobalPose(b[0]),
                    lower = s.GetBoneGlobalPose(b[1]),
                    hand = s.GetBoneGlobalPose(b[2]);
        Vector3 A = upper.Origin, E = lower.Origin, W = hand.Origin;
        float l1 = A.DistanceTo(E), l2 = E.DistanceTo(W);
        if (l1 < 1e-4f || l2 < 1e-4f) return;

        // Weight blends the goal from the current wrist toward the target; values above 1 are
        // clamped, so it never overshoots.
        Vector3 tgt = W.Lerp(target, Mathf.Clamp(w, 0f, 1f));
        Vector3 toTarget = tgt - A;
        float d = toTarget.Length();
        if (d < 1e-4f) return;
        Vector3 dir = toTarget / d;
        // Keeps the shoulder-elbow-wrist triangle solvable with 1 mm slack; with l1 0.3 and l2
        // 0.25, d stays within 0.051..0.549.
        d = Mathf.Clamp(d, Mathf.Abs(l1 - l2) + 1e-3f, l1 + l2 - 1e-3f);
        tgt = A + dir * d;

        // Law of cosines: the elbow's foot along dir and its offset from that line. With l1 0.3,
        // l2 0.25 and d 0.5, along is 0.2775 and radius about 0.114.
        float along = (l1 * l1 - l2 * l2 + d * d) / (2f * d);
        float radius = Mathf.Sqrt(Mathf.Max(l1 * l1 - along * along, 0f));
        // The pole only picks the bend plane, so only its part perpendicular to the reach counts;
        // a pole parallel to the reach falls back to the current elbow side.
        Vector3 pv = pole - dir * pole.Dot(dir);
        if (pv.LengthSquared() < 1e-6f)
        {
            Vector3 cur = E - A;
            pv = cur - dir * cur.Dot(dir);
        }
        // Both candidates are parallel to the reach, so no bend plane exists and the mocap pose is
        // kept.
        if (pv.LengthSquared() < 1e-6f) return;

        Vector3 elbow = A + dir * along + pv.Normalized() * radius;
        Quaternion q1 = Arc(E - A, elbow - A);
        Basis newUpper = new Basis(q1) * upper.Basis;
        s.SetBoneGlobalPose(b[0], new Transform3D(newUpper, A));

        // A + q1 * (W - A) is the wrist after the upper swing. The lower basis is still the
        // pre-swing pose, so q1 is applied too before the swing onto the goal.
        Basis newLower = new Basis(Arc(A + q1 * (W - A) - elbow, tgt - elbow) * q1)
                         * lower.Basis;
        s.SetBoneGlobalPose(b[1], new Transform3D(newLower, elbow));
    }

    /// Rotation taking direction `a` onto direction `b` (either in any basis).
    public static Quaternion Arc(Vector3 a, Vector3 b)
    {
        a = a.Normalized(); b = b.Normalized();
        float dot = a.Dot(b);
        // Near-parallel returns no rotation, and near-opposite takes a half turn about any
        // perpendicular axis; Right is used when a is almost vertical, so the cross product never
        // vanishes.
        if (dot > 0.99999f) return Quaternion.Identity;
        if (dot < -0.99999f)
            return new Quaternion(a.Cross(Mathf.Abs(a.Y) < 0.9f
                        ? Vector3.Up : Vector3.Right).Normalized(), Mathf.Pi);
        Vector3 axis = a.Cross(b);
        // Half-angle form: with a = X and b = Y this normalizes to (0, 0, 0.707, 0.707), a 90°
        // turn about Z.
        return new Quaternion(axis.X, axis.Y, axis.Z, 1f + dot).Normalized();
    }
}
