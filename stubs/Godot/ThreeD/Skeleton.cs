// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>
/// A hierarchy of bones, each with a rest transform and a pose (position, rotation, scale)
/// relative to its parent. Skeletons come from model files, which are not read here, so a
/// skeleton has the bones it is given and none otherwise.
/// </summary>
public partial class Skeleton3D : Node3D
{
    private sealed class Bone
    {
        public string Name = string.Empty;
        public int Parent = -1;
        public Transform3D Rest = Transform3D.Identity;
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.Identity;
        public Vector3 Scale = Vector3.One;
    }

    private readonly List<Bone> _bones = new();

    public Skeleton3D() { }

    public int GetBoneCount() => _bones.Count;
    public int FindBone(string name) => _bones.FindIndex(b => b.Name == name);
    public string GetBoneName(int boneIdx) => Get(boneIdx)?.Name ?? string.Empty;
    public int GetBoneParent(int boneIdx) => Get(boneIdx)?.Parent ?? -1;
    public Transform3D GetBoneRest(int boneIdx) => Get(boneIdx)?.Rest ?? Transform3D.Identity;

    public Transform3D GetBoneGlobalRest(int boneIdx)
    {
        var t = Transform3D.Identity;
        for (var i = boneIdx; Get(i) is { } b; i = b.Parent) t = b.Rest * t;
        return t;
    }

    public Vector3 GetBonePosePosition(int boneIdx) => Get(boneIdx)?.Position ?? Vector3.Zero;
    public Quaternion GetBonePoseRotation(int boneIdx) => Get(boneIdx)?.Rotation ?? Quaternion.Identity;

    public void SetBonePosePosition(int boneIdx, Vector3 position)
    {
        if (Get(boneIdx) is { } b) b.Position = position;
    }

    public void SetBonePoseRotation(int boneIdx, Quaternion rotation)
    {
        if (Get(boneIdx) is { } b) b.Rotation = rotation;
    }

    private static Transform3D Pose(Bone b) => new(new Basis(b.Rotation).ScaledLocal(b.Scale), b.Position);

    /// <summary>The bone's pose in the skeleton's space: its pose under each parent's pose.</summary>
    public Transform3D GetBoneGlobalPose(int boneIdx)
    {
        var t = Transform3D.Identity;
        for (var i = boneIdx; Get(i) is { } b; i = b.Parent) t = Pose(b) * t;
        return t;
    }

    /// <summary>Sets the bone's local pose so that its pose in the skeleton's space is <paramref name="pose"/>.</summary>
    public void SetBoneGlobalPose(int boneIdx, Transform3D pose)
    {
        if (Get(boneIdx) is not { } b) return;
        var local = (b.Parent >= 0 ? GetBoneGlobalPose(b.Parent).AffineInverse() : Transform3D.Identity) * pose;
        b.Position = local.Origin;
        b.Scale = local.Basis.Scale;
        b.Rotation = local.Basis.Orthonormalized().GetQuaternion();
    }

    /// <summary>Puts every bone back to its rest.</summary>
    public void ResetBonePoses()
    {
        foreach (var b in _bones)
        {
            b.Position = b.Rest.Origin;
            b.Scale = b.Rest.Basis.Scale;
            b.Rotation = b.Rest.Basis.Orthonormalized().GetQuaternion();
        }
    }

    private Bone? Get(int boneIdx)
    {
        if (boneIdx >= 0 && boneIdx < _bones.Count) return _bones[boneIdx];
        if (boneIdx != -1) GD.PushError($"Bone {boneIdx} is out of range ({_bones.Count} bones).");
        return null;
    }
}

/// <summary>A node under a Skeleton3D that changes its pose after animation, each frame while active.</summary>
public partial class SkeletonModifier3D : Node3D
{
    public bool Active { get; set; } = true;

    public Skeleton3D GetSkeleton() => GetParent() as Skeleton3D;

    public virtual void _ProcessModificationWithDelta(double delta) { }

    public override void _Process(double delta)
    {
        if (Active && GetSkeleton() != null) _ProcessModificationWithDelta(delta);
    }
}

/// <summary>Follows one bone of the skeleton it is under.</summary>
public partial class BoneAttachment3D : Node3D
{
    public BoneAttachment3D() { }

    public string BoneName { get; set; } = string.Empty;

    public override void _Process(double delta)
    {
        if (GetParent() is not Skeleton3D skeleton || skeleton.FindBone(BoneName) is var bone && bone < 0) return;
        GlobalTransform = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(bone);
    }
}

/// <summary>How a mesh's surfaces bind to a skeleton's bones.</summary>
public partial class Skin : Resource
{
    private readonly List<(StringName Name, int Bone)> _binds = new();

    public int GetBindCount() => _binds.Count;
    public int GetBindBone(int bindIndex) => _binds[bindIndex].Bone;
    public StringName GetBindName(int bindIndex) => _binds[bindIndex].Name;
}
