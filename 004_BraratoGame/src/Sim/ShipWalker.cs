using Godot;

namespace Brarato.Game.Sim;

/// <summary>
/// A crew member inside a ship. Input in, <see cref="CrewState"/>
/// out, no scene or device reads in the middle. <see
/// cref="CrewMotor.Step"/> uses the same grid queries as boarders and turrets.
/// </summary>
public sealed class ShipWalker
{
    public InteriorGrid Grid { get; }
    public CrewState State;
    public bool Climbing => State.Climb > 0;

    public ShipWalker(InteriorGrid grid, Vector3 feet) { Grid = grid; State = new CrewState { LocalPos = feet, Grounded = true }; }

    public void Step(in CrewInput input, float dt) => CrewMotor.Step(ref State, in input, Grid, dt);

    /// <summary>Interact cancels an in-flight climb toward its nearer endpoint;
    /// otherwise TryAttach may start one.
    /// Returns true when it consumed the climb-cancel or started a climb.</summary>
    public bool Interact()
    {
        // Pushes ClimbT just outside 0..1 toward the nearer end; exactly 0.5 counts as the far
        // end.
        if (Climbing) { State.ClimbT = State.ClimbT >= 0.5f ? 1.01f : -0.01f; return true; }
        return CrewMotor.TryAttach(ref State, Grid);
    }

    /// <summary>Eye position in ship-local coordinates, clamped inside the walker's cell.</summary>
    public Vector3 Eye(float height = 1.6f)
        => InteriorView.ClampEye(Grid, InteriorGrid.CellOf(State.LocalPos + new Vector3(0, 0.3f, 0)),
                                 State.LocalPos + new Vector3(0, height, 0));

    /// <summary>
    /// Euler order Yxz applies yaw and pitch with no roll; the eye uses the default 1.6 m height.
    /// </summary>
    public Transform3D Camera(float yaw, float pitch)
        => new(Basis.FromEuler(new Vector3(pitch, yaw, 0), EulerOrder.Yxz), Eye());
}
