using System.IO;
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Brarato.Core.Items;

namespace Brarato.Core.Players;

public sealed record CombatRules
{
	private const string DefaultResourceName = "Brarato.Data.combat.json";
	/// <summary>
	/// Property names are read from camelCase JSON keys.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

	/// <summary>
	/// These are the names SlotOf gives for each body zone.
	/// </summary>
	public static IReadOnlyList<string> Slots { get; } =
		["head", "body", "hands", "legs", "feet"];

	public required double ArmReachM { get; init; }
	public required double SwingEnergyJ { get; init; }
	public required double HalfEnergyHeadKg { get; init; }
	public required double SwingBaseSeconds { get; init; }
	public required double SwingSecondsPerKg { get; init; }
	public required FistRules Fist { get; init; }
	public required HarmPerJoule HealthPerJoule { get; init; }
	public required double FullEdgeHardness { get; init; }
	public required ZoneFactors ZoneFactors { get; init; }
	public required double GlanceShare { get; init; }
	public required double ArmorStopJoulesPerToughness { get; init; }
	public required double PointStopShare { get; init; }
	public required double BluntSpreadPerToughness { get; init; }
	public required double MaxBluntSpread { get; init; }
	public required double ArmorLifeJoulesPerKgToughness { get; init; }
	public required double WeaponLifeJoulesPerKgToughness { get; init; }
	public required double FleshWearShare { get; init; }
	public required double BindingJoulesPerMpa { get; init; }
	public required double HearingRangeM { get; init; }
	public required double HearingEverySeconds { get; init; }
	public required double ToolHarmShare { get; init; }
	public required double PointTaperDegrees { get; init; }

	/// <summary>Dulling added per unit of wear on an edge.</summary>
	public const double DullingPerWear = 10;
	/// <summary>
	/// A fully dull edge keeps half of its sharpness.
	/// </summary>
	public const double DullHarmShare = 0.5;
	public const double SharpeningWear = 0.02;

	/// <summary>Loads the embedded default combat codex.</summary>
	public static CombatRules LoadDefault()
	{
		using Stream stream = typeof(CombatRules).Assembly.GetManifestResourceStream(DefaultResourceName)
			?? throw new InvalidOperationException($"The embedded resource '{DefaultResourceName}' is missing.");
		// A JSON null deserializes to null, which is refused here.
		return JsonSerializer.Deserialize<CombatRules>(stream, JsonOptions)
			?? throw new InvalidDataException("The combat data is empty.");
	}

	/// <summary>The worn slot a body zone is covered by ("hands" is the arms and gloves).</summary>
	public static string SlotOf(BodyZone zone) => zone.ToString().ToLowerInvariant();

	/// <summary>
	/// What raises a hand: a weapon or a pick or shovel whose head part has a material;
	/// anything else, the fist.
	/// </summary>
	public WeaponStats WeaponFor(ItemRegistry items, string held, double dullness = 0)
	{
		var fist = new WeaponStats("", StrikeKind.Blunt, Fist.HeadKg, 0, Fist.Hardness, Fist.Toughness, 0, true);
		// Empty or unknown items fall back to the fist.
		if (string.IsNullOrEmpty(held) || !items.Contains(held))
			return fist;

		var hand = items[held];
		if (hand is { Kind: ItemKind.Weapon, Weapon: string weaponKey, HeadPart: string headPart }
			&& items.WeaponByKey(weaponKey) is { } weapon && items.PartMaterial(headPart) is { } head)
		{
			var strike = weapon.Strike switch { "edge" => StrikeKind.Edge, "point" => StrikeKind.Point, _ => StrikeKind.Blunt };
			// Reach is the held item as a whole, not only its head.
			double haft = HeldReach.ReachM(items, held) ?? 0.5;
			// A bevel of 30 gives sharpness and dulling rate 1. A bevel of 15 gives sharpness
			// about 1.41 and dulling rate 2, so a finer edge bites more and dulls faster.
			double bevel = items.PatternOf(headPart)?.BevelDegrees ?? 30;
			// Reach defaults to 0.5 m and is never below 0.2 m.
			return new WeaponStats(held, strike, items[headPart].UnitKg, hand.UnitKg,
				head.Hardness, head.Toughness, Math.Max(0.2, haft), false)
			{
				Sharpness = strike == StrikeKind.Blunt ? 1 : Math.Clamp(Math.Sqrt(30 / bevel), 0.7, 1.6),
				DullingRate = Math.Clamp(30 / bevel, 0.5, 2.5),
				Dullness = strike == StrikeKind.Blunt ? 0 : Math.Clamp(dullness, 0, 1),
				Thrust = strike == StrikeKind.Point,
				Wounding = strike == StrikeKind.Point ? Math.Clamp(Math.Sqrt(PointTaperDegrees / TaperDegrees(items, headPart)), 0.7, 1.4) : 1,
			};
		}
		if (hand is { Kind: ItemKind.Tool, Tool: "pick" or "shovel", HeadPart: string toolHead }
			&& items.PartMaterial(toolHead) is { } toolMaterial)
		{
			var toolStrike = hand.Tool == "pick" ? StrikeKind.Point : StrikeKind.Blunt;
			return new WeaponStats(held, toolStrike, items[toolHead].UnitKg, hand.UnitKg,
				toolMaterial.Hardness, toolMaterial.Toughness,
				Math.Max(0.2, HeldReach.ReachM(items, held) ?? 0.5), false)
			{
				// A pick strikes as a point and a shovel as blunt, both with harm scaled by
				// ToolHarmShare.
				Wounding = ToolHarmShare,
			};
		}
		return fist;
	}

	/// <summary>The angle a blade's wedge closes to at its tip.</summary>
	private double TaperDegrees(ItemRegistry items, string part)
		=> items.PatternOf(part) is { Family: PatternFamily.Blade } blade && blade["P"] > 0
			? 2 * Math.Atan(blade["Wt"] / 2 / blade["P"]) * 180 / Math.PI
			: PointTaperDegrees;

	/// <summary>What a body is wearing in a slot: its body and the material to reckon against, or none.</summary>
	public static ArmorStats? ArmorFor(ItemRegistry items, string? worn)
		=> !string.IsNullOrEmpty(worn) && items.WearSlotOf(worn) is not null
			&& items[worn] is { } body && items.PartMaterial(worn) is { } material
				? new(worn, body.UnitKg, material.Hardness, material.Toughness, material.DensityKgM3)
					{ Thickness = items.PatternOf(worn) is { } pattern ? pattern.ThicknessFactor
						: items.OutlineOf(worn)?.ThicknessFactor ?? 1 }
				: null;

	/// <summary>Seconds from one strike to the next, from the weapon's heft.</summary>
	public double SwingSeconds(WeaponStats weapon)
		=> weapon.SwingOverride ?? (weapon.Bare
			? Fist.SwingSeconds
			: SwingBaseSeconds + SwingSecondsPerKg * weapon.TotalKg);

	/// <summary>
	/// What a strike of this weapon carries: a thrust by the whole weapon's mass, a swing by its
	/// head's, levelling off as the head grows heavy.
	/// </summary>
	public double EnergyJ(WeaponStats weapon) => weapon.EnergyOverride ?? (weapon.Thrust
		? ToolRules.ThrustEnergyJ(weapon.TotalKg)
		: SwingEnergyJ * weapon.HeadKg / (weapon.HeadKg + HalfEnergyHeadKg));

	/// <summary>Arm and haft.</summary>
	public double ReachM(WeaponStats weapon) => ArmReachM + weapon.ReachM;

	/// <summary>Wear a strike of this energy puts on a binding of the given strength.</summary>
	public double BindingWear(double energyJ, double pegStrengthMpa)
		=> energyJ / (BindingJoulesPerMpa * Math.Max(pegStrengthMpa, 1));

	/// <summary>
	/// Resolves one strike. The weapon's hardness decides how much of an edge's or point's extra harm
	/// it brings and its dullness takes some off; the two hardnesses reckon out its wear on the armor.
	/// </summary>
	public Blow Strike(WeaponStats weapon, BodyZone zone, ArmorStats? armor)
	{
		double energy = this.EnergyJ(weapon);
		double zoneFactor = ZoneFactors.For(zone);
		// Hardness at or above FullEdgeHardness brings the whole edge or point bonus. It never
		// brings less than a quarter.
		double cut = weapon.Strike == StrikeKind.Blunt ? 0
			: Math.Clamp(weapon.Hardness / FullEdgeHardness, 0.25, 1);
		// Dulling takes the edge off a blade's bite.
		double sharpness = weapon.Strike == StrikeKind.Blunt ? 1 : weapon.Sharpness * (1 - DullHarmShare * weapon.Dullness);
		// A bare fist does its share of a blunt blow and never wears.
		double harm = HealthPerJoule.Blunt * (weapon.Bare ? Fist.HarmShare : 1);
		// The blunt rate plus the strike kind's surplus over blunt, scaled by cut and sharpness,
		// then by Wounding. A blunt weapon has cut 0, so only the blunt rate is left.
		double fleshPerJoule = (harm + (HealthPerJoule.For(weapon.Strike) - HealthPerJoule.Blunt)
			* cut * sharpness) * weapon.Wounding;
		// Infinite life makes a fist's wear zero.
		double weaponLife = weapon.Bare ? double.PositiveInfinity
			: WeaponLifeJoulesPerKgToughness * weapon.HeadKg * Math.Max(weapon.Toughness, 0.5);

		if (armor is not { } worn)
		{
			// Only a weapon with at least three quarters of FullEdgeHardness is counted as cutting
			// or piercing flesh.
			var flesh = weapon.Strike != StrikeKind.Blunt && cut >= 0.75
				? (weapon.Strike == StrikeKind.Edge ? BlowOutcome.Cut : BlowOutcome.Pierced)
				: BlowOutcome.Struck;
			// Against bare flesh, only FleshWearShare of the energy wears the weapon.
			double allWear = energy * FleshWearShare / weaponLife;
			return new Blow(flesh, energy, energy * fleshPerJoule * zoneFactor, allWear, 0)
				{ Dulling = RubWear(allWear) };
		}

		double armorLife = ArmorLifeJoulesPerKgToughness * worn.Kg * Math.Max(worn.Toughness, 0.5);
		// Armor harder than the weapon wears it faster. The ratio is clamped to 0.2–2, and weapon
		// hardness is floored at 0.5 so it is never divided by zero.
		double weaponWear = energy * Math.Clamp(worn.Hardness / Math.Max(weapon.Hardness, 0.5), 0.2, 2) / weaponLife;
		double spread = Math.Min(MaxBluntSpread, BluntSpreadPerToughness * worn.Toughness);

		// Equal hardness, blunt weapons and fists all go to the caught branch.
		if (weapon.Strike != StrikeKind.Blunt && !weapon.Bare
			&& weapon.Hardness > worn.Hardness)
		{
			// A sharp weapon harder than the armor bites: what the armor's toughness, density and
			// thickness can't stop goes through.
			double stop = ArmorStopJoulesPerToughness * worn.Toughness * worn.DensityKgM3 / 7000 * worn.Thickness
				* (weapon.Strike == StrikeKind.Point ? PointStopShare : 1) / Math.Max(0.5, sharpness);
			double punched = Math.Max(0, energy - stop);
			var outcome = punched <= 0 ? BlowOutcome.ArmorHeld
				: weapon.Strike == StrikeKind.Edge ? BlowOutcome.CutThroughArmor : BlowOutcome.PiercedArmor;
			// The armor wears by the energy it stopped.
			return new Blow(outcome, energy, punched * fleshPerJoule * zoneFactor, weaponWear, (energy - punched) / armorLife)
				{ Dulling = RubWear(weaponWear) };
		}
		else
		{
			// Anything else is caught by the armor: an edge or point glances, and the armor's
			// toughness spreads part of the blow.
			var glanced = weapon.Strike != StrikeKind.Blunt;
			double caught = glanced ? energy * GlanceShare : energy;
			// A caught blow harms at the blunt rate whatever the weapon, less the share the armor
			// spreads.
			double delivered = caught * harm * (1 - spread) * zoneFactor;
			double armorWear = caught * spread / armorLife;
			return new Blow(glanced ? BlowOutcome.Glanced : BlowOutcome.ThroughArmor, energy, delivered, weaponWear, armorWear)
				{ Dulling = RubWear(weaponWear) };
		}

		// Dulling from wear on an edged or pointed weapon; blunt weapons and fists don't dull.
		double RubWear(double wear)
			=> weapon.Strike != StrikeKind.Blunt && !weapon.Bare ? wear * DullingPerWear * weapon.DullingRate : 0;
	}

	/// <summary>What zone a point on a standing body is in, from its heights; sides break the arms off from the chest.</summary>
	public static BodyZone ZoneAt(double height, double side) => height >= 0.86 ? BodyZone.Head
		: height < 0.08 ? BodyZone.Feet
		: height < 0.5 ? BodyZone.Legs
		: Math.Abs(side) >= 0.65 ? BodyZone.Hands : BodyZone.Body;

	/// <summary>
	/// The direction the eyes face, length one, from yaw and pitch in radians: along -Z with both at
	/// zero, upward with a positive pitch.
	/// </summary>
	public static Vector3 LookDirection(float yaw, float pitch)
		=> new(-MathF.Sin(yaw) * MathF.Cos(pitch), MathF.Sin(pitch), -MathF.Cos(yaw) * MathF.Cos(pitch));

	/// <summary>
	/// Does a ray from the eye hit a lying body at <paramref name="feet"/> within reach — a box reaching
	/// 0.9 m to each side and 0.45 m up, widened by the slack? <paramref name="distance"/> is where the
	/// ray enters that box.
	/// </summary>
	public static bool AimHitsLyingBody(Vector3 eye, Vector3 direction, Vector3 feet,
		float reach, float slack, out float distance)
	{
		var side = 0.9f + slack;
		// The slack also extends the box below the feet.
		var min = feet - new Vector3(side, slack, side);
		var max = feet + new Vector3(side, 0.45f + slack, side);
		direction = Vector3.Normalize(direction);
		// Starting at 0 and at reach keeps hits to the stretch of ray in front of the eye and
		// within reach.
		float enter = 0, leave = reach;
		for (int axis = 0; axis < 3; axis++)
		{
			var (start, step, low, high) = axis switch
			{
				0 => (eye.X, direction.X, min.X, max.X),
				1 => (eye.Y, direction.Y, min.Y, max.Y),
				_ => (eye.Z, direction.Z, min.Z, max.Z),
			};
			// A ray parallel to a pair of faces misses unless the eye lies between them.
			if (MathF.Abs(step) < 1e-6f)
			{
				if (start < low || start > high)
				{
					distance = 0;
					return false;
				}
			}
			else
			{
				var a = (low - start) / step;
				var b = (high - start) / step;
				enter = Math.Max(enter, Math.Min(a, b));
				leave = Math.Min(leave, Math.Max(a, b));
			}
		}
		// With the eye inside the box, enter stays 0.
		distance = enter;
		return enter <= leave;
	}

	/// <summary>
	/// Does a ray from the eye hit a standing body — an upright cylinder 0.45 m across and 1.8 m tall
	/// on the feet — within reach? When it does, <paramref name="distance"/> is where along the ray and
	/// <paramref name="zone"/> the part of the body it meets.
	/// </summary>
	public static bool AimHitsBody(Vector3 eye, Vector3 direction, Vector3 feet,
		float reach, float slack, out float distance, out BodyZone zone)
		=> AimHitsBody(eye, direction, feet, reach, slack, 0.45f, 1.8f, out distance, out zone);

	/// <summary>
	/// As <see cref="AimHitsBody(Vector3,Vector3,Vector3,float,float,out float,out BodyZone)"/>, for a body
	/// of the given <paramref name="width"/> and <paramref name="height"/>.
	/// </summary>
	public static bool AimHitsBody(Vector3 eye, Vector3 direction, Vector3 feet,
		float reach, float slack, float width, float height, out float distance, out BodyZone zone)
	{
		distance = 0;
		zone = BodyZone.Body;
		direction = Vector3.Normalize(direction);
		var flat = new Vector2(direction.X, direction.Z);
		var to = new Vector2(feet.X - eye.X, feet.Z - eye.Z);
		// The slack widens the body so a near miss still lands.
		var halfWidth = width / 2 + slack;
		float along, across;
		if (flat.LengthSquared() < 1e-6f)
		{
			// Along means nothing for a vertical ray. Across is then the flat distance from eye to
			// feet.
			along = 0;
			across = to.Length();
		}
		else
		{
			var length = flat.Length();
			var unit = flat / length;
			// Dividing by the horizontal length turns a flat distance into distance along the ray:
			// with 0.8 of the ray horizontal, 2 m flat is 2.5 m of ray.
			along = Vector2.Dot(to, unit) / length;
			across = unit.X * to.Y - unit.Y * to.X;
		}
		if (MathF.Abs(across) > halfWidth) return false;
		float[] candidates;
		if (flat.LengthSquared() < 1e-6f)
		{
			// Straight up or down: only the top or the bottom can be met.
			var top = feet.Y + height;
			// With the eye between the bottom and the top, no cap is met and the ray misses.
			candidates = direction.Y < 0 && eye.Y > top ? new[] { (eye.Y - top) / -direction.Y }
				: direction.Y > 0 && eye.Y < feet.Y ? new[] { (feet.Y - eye.Y) / direction.Y }
				: Array.Empty<float>();
		}
		else
		{
			// The half-chord is scaled the same way, so nearCap, along and along + entry are ray
			// distances to the near side, the axis and the far side.
			var entry = MathF.Sqrt(halfWidth * halfWidth - across * across) / flat.Length();
			var nearCap = along - entry;
			// A miss when the far side is behind the eye, or when the eye is already past the
			// column's axis.
			if (along + entry < 0 || (nearCap < 0 && along < 0)) return false;
			// Tried in order, and the first whose height lands on the body wins. A ray passing
			// over the near side can still meet the axis or far side lower down. With the eye
			// already within the near side, only the axis and the far side are tried.
			candidates = nearCap >= 0 ? new[] { nearCap, along, along + entry } : new[] { along, along + entry };
		}
		foreach (var candidate in candidates)
		{
			if (candidate > reach) continue;
			var hand = eye.Y + direction.Y * candidate;
			var heightFraction = (hand - feet.Y) / height;
			// Up to two percent of the height above the head or below the feet still counts as the
			// body.
			if (heightFraction >= -0.02f && heightFraction <= 1.02f)
			{
				distance = candidate;
				// Slack lets across exceed half the width, so the side is clamped to [-1, 1]. A
				// side of 0.65 or more counts as the arms.
				zone = ZoneAt(heightFraction, Math.Clamp(across / (width / 2), -1, 1));
				return true;
			}
		}
		return false;
	}
}

/// <summary>The aim checks with the distance and zone passed by ref, into variables the caller already set.</summary>
public static class CombatRulesRefForms
{
	extension(CombatRules)
	{
		public static bool AimHitsLyingBody(Vector3 eye, Vector3 direction, Vector3 feet,
			float reach, float slack, ref float distance)
			=> CombatRules.AimHitsLyingBody(eye, direction, feet, reach, slack, out distance);

		public static bool AimHitsBody(Vector3 eye, Vector3 direction, Vector3 feet,
			float reach, float slack, float width, float height, ref float distance, ref BodyZone zone)
			=> CombatRules.AimHitsBody(eye, direction, feet, reach, slack, width, height, out distance, out zone);
	}
}
