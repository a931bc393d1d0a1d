using Godot;

namespace Brarato.Game.Sim;

/// <summary>
/// One crewman's body inside a ship, in ship-local coordinates. Climb is the 1-based index of the
/// link being climbed (0 when not climbing) and ClimbT the progress along it.
/// </summary>
public struct CrewState
{
    public Vector3 LocalPos;
    public Vector3 LocalVel;
    public float Yaw;
    public float Pitch;
    public bool Grounded;
    public int Climb;
    public float ClimbT;
}

/// <summary>One tick of crew control: walk axes (Y forward), view angles, sprint and jump.</summary>
public struct CrewInput
{
    public Vector2 Move;
    public float Yaw;
    public float Pitch;
    public bool Sprint;
    public bool Jump;
}
