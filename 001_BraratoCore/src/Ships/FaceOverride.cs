namespace Brarato.Core.Ships;

// One forced face boundary inside a voxel — lets a module's owner OPEN a face that's between
// its own cells or FORCE a face closed.
public readonly record struct FaceOverride(Int3 Cell, Direction Face, FaceMode Mode);
