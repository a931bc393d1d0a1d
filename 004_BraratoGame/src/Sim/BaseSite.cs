using Brarato.Core.World;
using Godot;

namespace Brarato.Game.Sim;

/// <summary>Where one colonisable asteroid's base is, and how it's oriented -- everything
/// the scene needs to place the structure, the pad, the dock marker and the turrets, all
/// derived from asset-local numbers and <see cref="Pos"/>/<see cref="Rot"/>.</summary>
public readonly record struct BaseSite(int Id, int PoiId, string BaseId, string Name,
	Vector3 Pos, Quaternion Rot, float RockRadius)
{
	/// <summary>The footprint point that must land on the surface above <see cref="Pos"/>.
	/// Public so code that renders the structure elsewhere places the SAME point -- one
	/// definition, never two offsets that drift.</summary>
	public static readonly Vector3 FootprintCenter = new(1.25f, 0f, 10f);

	/// <summary>Where the structure and everything tethered to it (pad, marker, turrets)
	/// sit: on the surface along the site's radial Up, not with its mount point buried at
	/// the centre.</summary>
	public Transform3D StructureXform
	{
		get
		{
			var basis = new Basis(Rot);
			// The surface point sits at 93% of the radius along local up, so the base beds into
			// the rock: radius 40 gives 37.2.
			var pos = Pos + basis * new Vector3(0, RockRadius * 0.93f, 0);
			// Offsetting by the rotated FootprintCenter puts that point, not the structure's
			// origin, on the surface.
			return new Transform3D(basis, pos - basis * FootprintCenter);
		}
	}

	/// <summary>Where the pad's centre sits in the world.</summary>
	public Vector3 PadWorld => StructureXform * ShipGeometry.V(BaseRules.PadCenter);

	/// <summary>7m above the pad surface, along the site's own radial Up.</summary>
	public Vector3 DockWorld => PadWorld + new Basis(Rot) * new Vector3(0, 7f, 0);

	/// <summary>The site's own radial up, whatever's standing on it.</summary>
	public Vector3 Up => new Basis(Rot) * Vector3.Up;

	/// <summary>Where a turret sits on the surface and which way it stands: its Y axis along
	/// the spot's direction, its X axis across the site's forward (or the site's right when
	/// the two line up), placed just under the rock's radius with its mount offset applied.</summary>
	public Transform3D TurretXform(BaseTurretSpot spot)
	{
		var basis = new Basis(Rot);
		var n = (basis * ShipGeometry.V(BaseRules.SpotDirection(spot))).Normalized();
		var u = n.Cross(basis * Vector3.Forward);
		// When the spot direction is parallel to the site's forward, the cross product vanishes
		// and the site's right is used instead.
		u = u.LengthSquared() < 0.0001f ? basis * Vector3.Right : u.Normalized();
		var b = new Basis(u, n, u.Cross(n).Normalized());
		// Turrets stand at 97% of the radius, 38.8 for radius 40.
		var pos = Pos + n * RockRadius * 0.97f;
		// Subtracting the rotated (2.5, 0, 2.5) mount offset puts the turret's mount point on the
		// surface spot.
		return new Transform3D(b, pos - b * new Vector3(2.5f, 0f, 2.5f));
	}
}
