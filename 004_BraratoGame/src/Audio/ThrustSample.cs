using Godot;

namespace Brarato.Game.Audio;

/// <summary>One ship sample fed to ThrusterAudio.</summary>
public struct ThrustSample
{
    public Transform3D Xform;
    public Vector3 Vel;
    public Vector3 AngVel;
    /// <summary>
    /// Normalized 0..1 from the byte throttle.
    /// </summary>
    public float Throttle;
    public bool Boost;
}
