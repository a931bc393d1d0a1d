using Brarato.Core.World;

namespace Brarato.Core.Items;

/// <summary>
/// Tool timing, wear, and work tests, so all of it can be checked without the game running.
/// </summary>
/// <remarks>
/// <para>
/// A blow is a <see cref="ToolHit"/>: rock is struck (<see cref="RockHitOf"/>), wood is chopped
/// (<see cref="ChopHitOf"/>), and loose ground is dug (<see cref="DigStrokeOf"/>). A tool's life in
/// blocks is the sum of its blows over its usable life, worked in <see cref="Evaluate"/>.
/// </para>
/// </remarks>
public static class ToolRules
{
	/// <summary>The material class of a bare hand.</summary>
	public const string FleshClass = "flesh";

	/// <summary>How many times its finest edge a point's tip is at its keenest.</summary>
	public const double PointFinestTimes = 3.0;

	/// <summary>Seconds of recovery each kilogram of tool adds to a blow.</summary>
	public const double BackSecondsPerKg = 0.05;

	/// <summary>The share of the body's spent energy that becomes work.</summary>
	public const double MuscleEfficiency = 0.25;

	/// <summary>The pace a tool is used at by default.</summary>
	public const double DefaultToolPace = 11.0;

	/// <summary>The slowest pace a tool is used at.</summary>
	public const double MinToolPace = 1.0;

	/// <summary>The fastest pace a tool is used at.</summary>
	public const double MaxToolPace = 30.0;

	/// <summary>The energy a thrust reaches with a heavy weapon, in joules.</summary>
	public const double ThrustJ = 90.0;

	/// <summary>The weapon mass, in kilograms, at which a thrust reaches half of <see cref="ThrustJ"/>.</summary>
	public const double ThrustHalfKg = 1.0;

	/// <summary>The share of a thrust's energy that goes into the work.</summary>
	public const double ThrustWorkShare = 0.1;

	/// <summary>The base time of a thrust, in seconds.</summary>
	public const double ThrustSeconds = 0.5;

	/// <summary>The most blows a machine delivers each second.</summary>
	public const double MaxBlowsPerSecond = 10.0;

	/// <summary>The share of a machine's drawn energy that goes into the blow.</summary>
	public const double MachineEfficiency = 0.3;

	/// <summary>The exponent turning a handle's strength margin into its life in blows.</summary>
	public const double FatiguePower = 10.0;

	/// <summary>A head outlasts at most this many handles: a handle that gives sooner caps the tool's life.</summary>
	public const double ThreeHandlesTillItBreaks = 3;

	/// <summary>How many steps a tool's usable life is split into.</summary>
	public const int LifeSteps = 50;

	/// <summary>The wear one step of a tool's life stands for.</summary>
	public const double SharpeningWear = 0.02;

	public const double KRock = 4.8;
	public const double BreakPower = 0.6;
	public const double ReferenceRockMpa = 180.0;
	public const double KWearAbrade = 4.02e-05;
	public const double KWearChip = 0.0224;
	public const double TipBearsToughDeg = 30.0;
	public const double TipBearsBrittleDeg = 30.0;
	public const double TipBearsHalfToughness = 3.0;
	public const double KWood = 1.43;
	public const double KWoodWear = 0.000202;
	public const double KWoodChip = 0.00516;
	public const double KDigScale = 30.0;
	public const double KDigPen = 0.346;
	public const double KDigWear = 5.49e-06;
	public const double HandDigJ = 100.0;

	/// <summary>A bare hand, the no-tool work point.</summary>
	public static readonly MaterialInfo Hand = new()
	{
		Class = FleshClass,
		Hardness = 1.5,
		Toughness = 5,
		DensityKgM3 = 1000,
		StrengthMpa = 0,
		StiffnessGpa = 1,
		FinestEdgeMm = 5,
		Look = "Bare hand",
	};

	/// <summary>Both arms driving a tool.</summary>
	public static readonly Arms TwoHands = new(220, 10, 2.5, 0.4, 0.55, 0.2);

	/// <summary>One arm driving a tool.</summary>
	public static readonly Arms OneHand = new(70, 14, 2, 0.12, 0.6, 0.35);

	/// <summary>A material's working hardness from its scratch hardness.</summary>
	public static double WorkingHardness(double scratch) => 20.0 * Math.Pow(1.8, scratch);

	/// <summary>A material's working toughness from its toughness rating.</summary>
	public static double WorkingToughness(double toughness) => 0.27 * Math.Pow(2.0, toughness);

	/// <summary>The finest edge a metal of this scratch hardness holds, in millimetres.</summary>
	public static double MetalFinestEdgeMm(double scratch) => 1.5 / Math.Sqrt(WorkingHardness(scratch));

	/// <summary>The finest edge a material holds: its own where it has one, else the metal rule.</summary>
	public static double FinestEdgeMm(MaterialInfo material) =>
		material.FinestEdgeMm ?? MetalFinestEdgeMm(material.Hardness);

	/// <summary>How many millimetres a working end blunts over its whole usable life.</summary>
	public static double BluntingMm(EndKind end) => end switch
	{
		EndKind.Point => 3.0,
		EndKind.Edge => 0.25,
		EndKind.Scoop => 1.0,
		_ => 0.0,
	};

	/// <summary>The tip's width, in millimetres, after <paramref name="used"/> of the tool's life.</summary>
	public static double TipMm(ToolSpec tool, double used = 0)
	{
		// A point can't be ground finer than three times its material's finest edge. Blunting then
		// grows linearly with use, so a point at half life adds 1.5 mm.
		var finest = FinestEdgeMm(tool.HeadMaterial) * (tool.End == EndKind.Point ? PointFinestTimes : 1.0);
		return Math.Max(tool.TipMm, finest) + used * BluntingMm(tool.End);
	}

	/// <summary>How much of a blow a joint passes on to the head.</summary>
	public static double JointRigidity(ToolJoint joint) => joint switch
	{
		ToolJoint.Eye => 0.95,
		ToolJoint.Socket => 0.97,
		ToolJoint.Lashed => 0.8,
		ToolJoint.Held => 0.85,
		ToolJoint.Flesh => 0.7,
		_ => 0.9,
	};

	/// <summary>The kind of work a block asks for, or null when it can't be worked.</summary>
	public static WorkKind? WorkOf(BlockType block)
	{
		// Fixtures, and blocks that can't be mined, take no tool work.
		if (!MiningRules.CanMine(block) || block.IsFixture)
		{
			return null;
		}

		// Resistance is tested first, so a block with both resistance and strength is dug, not
		// mined as rock.
		return block.Resistance.HasValue ? WorkKind.Loose
			: block.StrengthMpa.HasValue ? WorkKind.Rock
			: WorkKind.Wood;
	}

	/// <summary>
	/// Clamps a pace to the engine's whole range: a non-finite request holds the default.
	/// </summary>
	/// <param name="pace">The requested pace.</param>
	/// <returns>The pace within [<see cref="MinToolPace"/>, <see cref="MaxToolPace"/>].</returns>
	public static double ClampToolPace(double pace) => double.IsFinite(pace)
		? Math.Clamp(pace, MinToolPace, MaxToolPace)
		: DefaultToolPace;

	/// <summary>
	/// The share of its top speed an arm driven by a fixed torque from rest reaches, found by
	/// bisection, for the given ratio of work available over the arc to the energy at top speed.
	/// </summary>
	/// <param name="k">The ratio the share is solved for.</param>
	/// <returns>The share of top speed reached.</returns>
	public static double SolveShare(double k)
	{
		var pace = 0.0;
		// The upper bound stays just below one so that Math.Log(1 - share) stays finite. An input
		// k of zero or less settles near zero, and a very large k settles near this bound.
		var spent = 0.999999999999;
		// Eighty halvings shrink the bracket below double precision.
		for (var i = 0; i < 80; i++)
		{
			// This is bisection on f(s) = -s - ln(1 - s), which rises on [0, 1). Speed follows
			// top·(1 - e^(-t/τ)) with τ = inertia·top/torque, so the arc covered is τ·top·f(s).
			// For example, k = 0.5 gives s ≈ 0.7.
			var share = (pace + spent) / 2.0;
			var fraction = -share - Math.Log(1.0 - share);
			if (fraction < k)
			{
				pace = share;
			}
			else
			{
				spent = share;
			}
		}
		return (pace + spent) / 2.0;
	}

	/// <summary>
	/// The handle's mass, in kilograms: zero with no handle.
	/// </summary>
	/// <param name="handle">The handle in question.</param>
	/// <returns>The mass of the handle.</returns>
	public static double HandleKg(ToolHandle handle) => handle is null ? 0 :
		// a solid rod: cross-section by length by density; a hollow one keeps about a third.
		Math.PI * Math.Pow(handle.DiameterCm / 200.0, 2) * handle.LengthM *
		handle.Material.DensityKgM3 * (handle.Hollow ? 0.36 : 1.0);

	/// <summary>
	/// How a tool is swung: a machine and a thrusting tool have their own rules, every other tool
	/// is swung round the shoulder by one or both arms.
	/// </summary>
	/// <param name="tool">The tool in question.</param>
	/// <returns>A swing.</returns>
	public static Swing SwingOf(ToolSpec tool)
	{
		// A machine is checked first, so a thrusting tool with a machine uses machine rules.
		if (tool.Machine is not null)
		{
			return MachineBlow(tool);
		}

		if (tool.Thrusts)
		{
			return ThrustOf(tool);
		}

		var arms = tool.OneHanded ? OneHand : TwoHands;

		// The head sits past the hand by the handle's length less the grip.
		var handleM = tool.Handle?.LengthM ?? 0;
		var reach = Math.Max(0, handleM - ThrustWorkShare);
		var radius = arms.ReachM + reach;

		// The tool's moment about the shoulder: the head as a point, the handle as a rod.
		var handleKg = HandleKg(tool.Handle);
		// The handle's moment uses the parallel-axis rule: a rod's own L²/12 plus its mass at its
		// centre, reach + length/2 from the shoulder.
		var toolInertia = tool.HeadKg * radius * radius +
			handleKg * (Math.Pow(arms.ReachM + handleM / 2.0, 2) + handleM * handleM / 12.0);
		var inertia = arms.InertiaKgM2 + toolInertia;

		// A fixed torque drives arm and tool from rest through the arc.
		var kineticShare = SolveShare(arms.ArcRad * arms.TorqueNm / (inertia *
			arms.TopSpeed * arms.TopSpeed));
		var speed = kineticShare * arms.TopSpeed;

		// Only the tool's own share of the energy goes into the work.
		var energy = 0.5 * toolInertia * speed * speed;
		// This is the time to reach that share under the same model, τ·(-ln(1 - s)). Keep it in
		// step with SolveShare.
		var driveSeconds = inertia * arms.TopSpeed / arms.TorqueNm * -Math.Log(1.0 - kineticShare);
		var massKg = tool.HeadKg + handleKg;
		var seconds = driveSeconds + arms.BackSeconds + BackSecondsPerKg * massKg;

		// The effort is the energy given to arm and tool, plus lifting the tool about 0.6 m.
		var effort = 0.5 * inertia * speed * speed + massKg * 9.81 * 0.6;

		// Head speed is angular speed times radius. Effort is divided by muscle efficiency, so
		// food energy is four times the work.
		return new Swing(radius, reach, speed * radius, energy, seconds, effort / MuscleEfficiency,
			massKg, handleKg, toolInertia, false, 0);
	}

	// ── Thrust weapons ─────────────────────────────────────────────────────────
	/// <summary>
	/// The energy a thrust gives a weapon of <paramref name="weaponKg"/> kilograms, in joules:
	/// rising toward <see cref="ThrustJ"/> as the weapon grows heavier.
	/// </summary>
	public static double ThrustEnergyJ(double weaponKg) => ThrustJ * weaponKg / (weaponKg + ThrustHalfKg);

	/// <summary>
	/// A thrust: the weapon is pushed straight out from both hands rather than swung.
	/// </summary>
	public static Swing ThrustOf(ToolSpec tool)
	{
		var haftKg = HandleKg(tool.Handle);
		var weaponKg = tool.HeadKg + haftKg;
		// The energy is 45 J for 1 kg and 67.5 J for 3 kg. It approaches ThrustJ but never reaches
		// it.
		var energy = ThrustEnergyJ(weaponKg);

		// Only a share of the thrust's energy goes into the work.
		var workEnergy = ThrustWorkShare * energy;
		var seconds = ThrustSeconds + BackSecondsPerKg * weaponKg;

		// Speed comes from the working share spread over the whole weapon. At 1 kg, 4.5 J gives 3
		// m/s.
		return new Swing(TwoHands.ReachM, 0, Math.Sqrt(2 * workEnergy / weaponKg), workEnergy, seconds,
			energy / MuscleEfficiency, weaponKg, haftKg, 0, false, 0);
	}

	/// <summary>
	/// A machine's blow: the machine's own energy and rate in the <see cref="Swing"/> shape, with
	/// the effort the machine's draw at its own efficiency.
	/// </summary>
	public static Swing MachineBlow(ToolSpec tool)
	{
		// This throws when the tool has no machine. SwingOf only calls it when one is set.
		var machine = tool.Machine ?? throw new ArgumentException("The tool has no machine.", nameof(tool));
		var haftKg = HandleKg(tool.Handle);
		// The cap also sets the blow time and the power. At 20 blows a second the tool is held to
		// 10, so each blow is 0.1 s.
		var rate = Math.Min(machine.BlowsPerSecond, MaxBlowsPerSecond);

		// The haft, where there is one, is the lever; where there is none, a short fixed one.
		return new Swing(1, tool.Handle is { } rod ? Math.Max(0, rod.LengthM - ThrustWorkShare) : MachineEfficiency, Math.Sqrt(2 * machine.BlowJ / tool.HeadKg),
			machine.BlowJ, 1 / rate, machine.BlowJ / MachineEfficiency, tool.HeadKg + haftKg, haftKg, 0, true,
			machine.BlowJ * rate);
	}

	/// <summary>
	/// The bending stress a blow puts into the handle, the handle's margin over it, its life in
	/// blows, and how much of the blow its flex lets through.
	/// </summary>
	/// <param name="tool">The tool in question.</param>
	/// <param name="swing">The swing to read the strain under.</param>
	/// <param name="load">A load on the far end, or null for the head's own momentum.</param>
	/// <returns>A handle strain.</returns>
	public static HandleStrain HandleStrainOf(ToolSpec tool, Swing swing, double? load = null)
	{
		var haft = tool.Handle;
		// An infinite margin and life, with flex 1, keep a handleless tool out of the life cap and
		// the grade.
		if (haft is null)
		{
			// With no handle there is nothing to bend or break.
			return new HandleStrain(0, double.PositiveInfinity, double.PositiveInfinity, 1);
		}

		var strength = haft.Material;

		// a hollow handle bends as a thinner solid one.
		var diameter = haft.DiameterCm * (haft.Hollow ? 0.8 : 1.0);

		const double bendingScale = 40.8;
		// Bending scales with head momentum, or with the given load, times lever over diameter
		// cubed. A hollow handle is hit twice: its diameter is cut to 0.8 and then its bending is
		// multiplied by 1.5.
		var bending = bendingScale * (load ?? tool.HeadKg * swing.HeadSpeed) * swing.LeverM /
			Math.Pow(diameter, 3) * (haft.Hollow ? 1.5 : 1.0);
		// Despite the name, this is the margin: strength over bending stress. Values above one
		// mean the handle is stronger than the blow.
		var stress = strength.StrengthMpa / bending;

		// Long, thin, soft handles under heavy heads flex and lose some of the blow.
		var flex = 0.04 * Math.Pow(haft.LengthM / 0.85, 3) * Math.Pow(3.6 / haft.DiameterCm, 4) *
			(10.0 / strength.StiffnessGpa) * (tool.HeadKg / 2.0) * (haft.Hollow ? 2.8 : 1.0);

		// Life in blows is margin^10, so margin 2 gives 1024 blows and margin 0.5 gives about
		// 0.001. At 0.85 m, 3.6 cm, 10 GPa and a 2 kg solid head, flex is 0.04, which passes
		// 1/1.04 ≈ 0.96 of the blow.
		return new HandleStrain(bending, stress, Math.Pow(stress, FatiguePower),
			1.0 / (1.0 + flex));
	}

	/// <summary>
	/// Joint and handle flex multiply together, so each can only lose part of the blow.
	/// </summary>
	private static double Rigidity(ToolSpec tool, HandleStrain handle) => JointRigidity(tool.Joint) * handle.Flex;

	/// <summary>
	/// Working hardness is 1.8^scratch, so the ratio is 1.8 to the power of the hardness
	/// difference. A head one point harder at power 0.2 gives 1.125, which is clamped to 1.1.
	/// </summary>
	private static double Bite(MaterialInfo head, double workedHardness, double power) =>
		Math.Clamp(Math.Pow(WorkingHardness(head.Hardness) / WorkingHardness(workedHardness), power), 0.25, 1.1);

	/// <summary>
	/// A toughness of 2 gives 0.5 and a toughness of 6 gives 0.75, approaching but never reaching
	/// one.
	/// </summary>
	private static double ToughnessFactor(MaterialInfo head) => head.Toughness / (head.Toughness + 2.0);

	/// <summary>
	/// A held head chips four times as fast as one in any other joint.
	/// </summary>
	private static double HeldChipping(ToolSpec tool) => tool.Joint == ToolJoint.Held ? 4 : 1;

	/// <summary>
	/// A tool's whole showing at one kind of work: its fresh blow, and its pace, effort, and life
	/// in blocks averaged over <see cref="LifeSteps"/> steps of its usable life.
	/// </summary>
	public static ToolEvaluation Evaluate(ToolSpec tool, WorkKind work, BlockType block)
	{
		var fresh = HitOf(tool, work, block, 0);
		var blows = 0.0;
		var removedKg = 0.0;
		for (var step = 0; step < LifeSteps; step++)
		{
			// Steps are sampled at their midpoints, 0.01, 0.03 … 0.99 of life, so each step uses
			// its mean bluntness.
			var hit = HitOf(tool, work, block, (step + 0.5) / LifeSteps);
			// Each step spends SharpeningWear, so 50 steps × 0.02 is the whole life. Wear of
			// 0.0001 gives 200 blows for the step. A tool with zero wear, such as the hand, gets a
			// flat 2e7 blows so the sum stays finite.
			var stepBlows = hit.Wear > 0 ? SharpeningWear / hit.Wear : 2e7;
			blows += stepBlows;
			removedKg += stepBlows * hit.Kg;
		}

		// The mean kilograms per blow is weighted by how many blows each step lasts. The hand
		// reads its fresh blow, since it never blunts.
		var hitsPerBlock = block.MassKg / (tool.IsHand ? fresh.Kg : removedKg / blows);
		return new ToolEvaluation
		{
			Fresh = fresh,
			HitsPerBlock = hitsPerBlock,
			SecondsPerBlock = hitsPerBlock * fresh.Swing.Seconds,
			EffortKjPerBlock = hitsPerBlock * fresh.Swing.EffortJ / 1000.0,
			LifeBlocks = tool.IsHand ? double.PositiveInfinity : removedKg / block.MassKg,
			HandleBlocks = fresh.Handle.LifeBlows / hitsPerBlock,
		};
	}

	/// <summary>The weights and the poor and good ends of each grade part for a kind of work.</summary>
	public static GradeScale GradeScaleOf(WorkKind work) => work switch
	{
		WorkKind.Rock => new GradeScale(new GradePart(0.4, 60, 4), new GradePart(0.3, 5, 3000),
			new GradePart(0.15, 60, 3), new GradePart(0.15, 1.2, 3)),
		WorkKind.Wood => new GradeScale(new GradePart(0.4, 90, 4), new GradePart(0.25, 5, 5000),
			new GradePart(0.15, 60, 3), new GradePart(0.2, 1.2, 3)),
		_ => new GradeScale(new GradePart(0.45, 60, 3), new GradePart(0.2, 20, 20000),
			new GradePart(0.25, 30, 1.5), new GradePart(0.1, 1.2, 3)),
	};

	/// <summary>A score from 0 to 100 on a log scale from <paramref name="poor"/> to <paramref name="good"/>.</summary>
	public static double LogScore(double value, double poor, double good) =>
		Math.Max(0, Math.Min(100, 100 * Math.Log(value / poor) / Math.Log(good / poor)));

	/// <summary>The letter for a score.</summary>
	public static string Letter(double score) =>
		score >= 90 ? "S"
		: score >= 80 ? "A"
		: score >= 70 ? "B"
		: score >= 58 ? "C"
		: score >= 45 ? "D"
		: score >= 30 ? "E"
		: "F";

	/// <summary>Grades an evaluated tool.</summary>
	public static ToolGrade GradeOf(ToolEvaluation evaluation, WorkKind work) =>
		GradeOf(work, evaluation.SecondsPerBlock, evaluation.LifeBlocks, evaluation.EffortKjPerBlock,
			evaluation.HandleMargin, evaluation.HandleBlocks);

	/// <summary>
	/// Grades a tool on speed, life, effort, and safety: the weighted geometric mean of the part
	/// scores, each lifted by five so a zero part doesn't zero the whole.
	/// </summary>
	public static ToolGrade GradeOf(WorkKind work, double secondsPerBlock, double lifeBlocks,
		double effortKjPerBlock, double handleMargin, double handleBlocks)
	{
		var scale = GradeScaleOf(work);

		// A handle that breaks long before the head wears out caps the tool's life.
		var life = Math.Min(lifeBlocks, handleBlocks * 3);
		// Where poor is larger than good, as for seconds and effort, both logs turn negative and
		// smaller values score higher. Rock at 15 s per block scores ln(15/60)/ln(4/60) ≈ 51.
		var speedScore = LogScore(secondsPerBlock, scale.Speed.Poor, scale.Speed.Good);
		var lifeScore = LogScore(life, scale.Life.Poor, scale.Life.Good);
		var effortScore = LogScore(effortKjPerBlock, scale.Effort.Poor, scale.Effort.Good);
		var safetyScore = LogScore(handleMargin, scale.Safety.Poor, scale.Safety.Good);
		// The weights of each scale sum to one, so four equal scores come back unchanged. Adding 5
		// keeps ln finite when a part scores zero.
		var weighted = scale.Speed.Weight * Math.Log(speedScore + 5) +
			scale.Life.Weight * Math.Log(lifeScore + 5) +
			scale.Effort.Weight * Math.Log(effortScore + 5) +
			scale.Safety.Weight * Math.Log(safetyScore + 5);
		// This undoes the +5 lift. With all parts at 50, exp(ln 55) - 5 = 50.
		var score = Math.Max(0, Math.Exp(weighted) - 5);
		return new ToolGrade(score, Letter(score), speedScore, lifeScore, effortScore, safetyScore);
	}

	/// <summary>Grades a tool from a tally of real work.</summary>
	public static ToolGrade GradeOf(WorkKind work, WorkTally tally) =>
		GradeOf(work, tally.SecondsPerBlock, tally.LifeBlocks, tally.FoodKjPerBlock,
			tally.WorstHandleMargin, tally.HandleBlocks);

	/// <summary>One blow on rock after <paramref name="used"/> of the tool's life.</summary>
	public static RockHit RockHitOf(ToolSpec tool, BlockType rock, double used = 0)
	{
		var strengthMpa = rock.StrengthMpa
			?? throw new ArgumentException("'" + rock.Key + "' isn't rock: it has no strength.", nameof(rock));
		var head = tool.HeadMaterial;
		var swing = SwingOf(tool);
		var handle = HandleStrainOf(tool, swing);
		var tipMm = TipMm(tool, used);

		// A fine tip focuses the blow; a wide edge or scoop spreads it.
		var focus = 1.0 / (1.0 + tipMm / 3.0);
		if (tool.End == EndKind.Edge)
		{
			// Edges wider than 1.5 cm spread the blow: a 6 cm edge keeps sqrt(0.25) = 0.5.
			focus *= Math.Sqrt(1.5 / Math.Max(1.5, tool.EdgeCm));
		}
		else if (tool.End == EndKind.Scoop)
		{
			focus *= Math.Sqrt(1.5 / Math.Max(1.5, tool.ScoopWidthCm));
		}

		var angleDeg = tool.End switch
		{
			EndKind.Face => 180.0,
			EndKind.Scoop => 160.0,
			_ => tool.AngleDeg,
		};

		// A tip ground keener than the head can bear against this rock breaks back to what it bears.
		var bearsDeg = TipBearsDeg(head, strengthMpa);
		var bearingDeg = Math.Max(angleDeg, bearsDeg);
		// The penalty is never below one and only raises wear. A 20° tip that bears only 30° wears
		// 2.25 times as fast.
		var breakBack = Math.Pow(bearingDeg / angleDeg, 2);
		var slenderness = Math.Pow(70.0 / bearingDeg, 0.35);
		var bite = Bite(head, rock.Hardness, 0.2);
		var toughness = ToughnessFactor(head);
		var rigidity = Rigidity(tool, handle);
		var effectiveJ = swing.EnergyJ * focus * slenderness * bite * toughness * rigidity;
		var difficulty = strengthMpa / ReferenceRockMpa;
		// At 180 MPa, 10 effective joules break 4.8·10^0.6 ≈ 19 kg. No blow removes more than the
		// block holds.
		var kg = Math.Min(rock.MassKg, KRock * Math.Pow(effectiveJ, BreakPower) / difficulty);

		// Wear: abrasion by the rock's grit and body, and chipping by the blow's shock.
		var headHardness = WorkingHardness(head.Hardness);
		// Grit is scored against its own hardness, falling back to the rock's, and the rest
		// against the rock's body. Floors of 0.1 keep each ratio's square at 0.01 or more.
		var scour = Scouring(rock.GritShare, rock.GritHardness ?? rock.Hardness, headHardness) +
			(1.0 - rock.GritShare) * Math.Pow(Math.Max(0.1, WorkingHardness(rock.Hardness) / headHardness), 2);
		var contact = Math.Pow(focus / 0.75, 2);
		var shock = swing.EnergyJ / 150.0 * focus * Math.Pow(60.0 / bearingDeg, 1.5);
		var abrasion = KWearAbrade * (swing.EnergyJ / 150.0) * contact * Math.Pow(70.0 / bearingDeg, 0.5) * scour;
		var chipping = KWearChip * shock / Math.Pow(WorkingToughness(head.Toughness), 2) * HeldChipping(tool);
		// A hand never wears. A head heavier than 2 kg spreads the wear and wears slower.
		var wear = tool.IsHand ? 0 : (abrasion + chipping) * breakBack / Math.Sqrt(tool.HeadKg / 2.0);

		return new RockHit
		{
			Kg = kg,
			BlockKg = rock.MassKg,
			Swing = swing,
			Handle = handle,
			Wear = wear,
			TipMm = tipMm,
			Focus = focus,
			Slenderness = slenderness,
			Bite = bite,
			Toughness = toughness,
			Rigidity = rigidity,
			EffectiveJ = effectiveJ,
			Difficulty = difficulty,
			Scour = scour,
			Abrasion = abrasion,
			Chipping = chipping,
			BearsDeg = bearsDeg,
			BreakBack = breakBack,
		};
	}

	/// <summary>The keenest tip angle a head bears against rock of this strength, in degrees.</summary>
	public static double TipBearsDeg(MaterialInfo head, double rockStrengthMpa) =>
		(TipBearsToughDeg + TipBearsBrittleDeg / (1.0 + WorkingToughness(head.Toughness) / TipBearsHalfToughness)) *
		Math.Sqrt(rockStrengthMpa / ReferenceRockMpa);

	private static double Scouring(double share, double grainHardness, double headWorkingHardness) =>
		share * Math.Pow(Math.Max(0.1, WorkingHardness(grainHardness) / headWorkingHardness), 2);

	/// <summary>One chop into wood after <paramref name="used"/> of the tool's life.</summary>
	public static ChopHit ChopHitOf(ToolSpec tool, BlockType wood, double used = 0)
	{
		var head = tool.HeadMaterial;
		var swing = SwingOf(tool);
		var handle = HandleStrainOf(tool, swing);
		var tipMm = TipMm(tool, used);

		// An edge cuts the wood best; a point, face, or scoop much less.
		var edge = tool.End switch
		{
			EndKind.Point => 0.12 / (1.0 + tipMm / 3.0),
			EndKind.Face => 0.05 / (1.0 + tipMm / 10.0),
			EndKind.Scoop => 0.5 / (1.0 + tipMm / 0.1),
			_ => 1.0 / (1.0 + tipMm / 0.1),
		};
		// Only points and edges keep their own angle. Faces and scoops cut as a 120° wedge.
		var angleDeg = tool.End is EndKind.Point or EndKind.Edge ? tool.AngleDeg : 120.0;
		var wedge = Math.Pow(30.0 / angleDeg, 0.6);
		var bite = Bite(head, wood.Hardness, 0.35);
		var toughness = ToughnessFactor(head);
		var rigidity = Rigidity(tool, handle);
		var effectiveJ = swing.EnergyJ * edge * wedge * bite * toughness * rigidity;
		var difficulty = Math.Pow(wood.Hardness / 2.0, 1.5);
		var kg = Math.Min(wood.MassKg, KWood * Math.Pow(effectiveJ, BreakPower) / difficulty);

		// Wear: the edge rolls over against the wood and chips from the blow.
		var headHardness = WorkingHardness(head.Hardness);
		var rolling = KWoodWear * (swing.EnergyJ / 150.0) * (30.0 / angleDeg) *
			Math.Pow(WorkingHardness(wood.Hardness + 2.0) / headHardness, 2);
		var chipping = KWoodChip * (swing.EnergyJ / 150.0) * Math.Pow(30.0 / angleDeg, 2) /
			Math.Pow(WorkingToughness(head.Toughness), 2) * HeldChipping(tool);
		// The reference head here is 1.5 kg, not the 2 kg used against rock.
		var wear = tool.IsHand ? 0 : (rolling + chipping) / Math.Sqrt(tool.HeadKg / 1.5);

		return new ChopHit
		{
			Kg = kg,
			BlockKg = wood.MassKg,
			Swing = swing,
			Handle = handle,
			Wear = wear,
			TipMm = tipMm,
			Edge = edge,
			Wedge = wedge,
			Bite = bite,
			Toughness = toughness,
			Rigidity = rigidity,
			EffectiveJ = effectiveJ,
			Difficulty = difficulty,
			Rolling = rolling,
			Chipping = chipping,
		};
	}

	/// <summary>One stroke into loose ground after <paramref name="used"/> of the tool's life.</summary>
	public static DigStroke DigStrokeOf(ToolSpec tool, BlockType ground, double used = 0)
	{
		var resistance = ground.Resistance
			?? throw new ArgumentException("'" + ground.Key + "' isn't loose ground: it has no resistance.", nameof(ground));
		var head = tool.HeadMaterial;
		var handleM = tool.Handle?.LengthM ?? 0;
		var massKg = tool.HeadKg + HandleKg(tool.Handle);
		var scoop = tool.End == EndKind.Scoop;
		var machine = tool.Machine;

		// A scoop is pushed in by the body, more with a longer handle; other tools are swung.
		var pushJ = machine is not null ? machine.BlowJ
			: scoop ? (tool.Handle is not null ? 140.0 * Math.Pow(Math.Max(0.3, handleM), 0.3) : HandDigJ)
			: SwingOf(tool).EnergyJ;
		var widthCm = scoop ? tool.ScoopWidthCm : tool.End == EndKind.Edge ? tool.EdgeCm : 4.0;
		var lengthCm = scoop ? tool.ScoopLengthCm : 15.0;
		var tipMm = TipMm(tool, used);
		var cut = 1.0 / (1.0 + tipMm);
		// The 0.1 cm floor keeps thinness and wear finite for a zero thickness.
		var thicknessCm = Math.Max(0.1, tool.ThicknessCm);
		var thinness = Math.Pow(0.3 / thicknessCm, 0.3);
		// Depth grows with push energy and falls with resistance and width. Fill then caps it at
		// the scoop's length.
		var depthCm = pushJ * cut * thinness / (resistance * widthCm * KDigPen);
		var fill = Math.Min(1.0, depthCm / lengthCm);
		var density = ground.DensityKgM3 / 1000.0;
		var capacityKg = scoop
			? widthCm * lengthCm * (2.0 + tool.Dish * 0.25) / 1000.0 * density * KDigScale
			: 2.16 * density * KDigScale * 0.25;
		// Every stroke moves at least 0.5 kg, and never more than the block's mass.
		var kg = Math.Min(ground.MassKg, Math.Max(0.5, fill * capacityKg));
		// The amount lifted is the stroke's kilograms over KDigScale.
		var loadKg = kg / KDigScale;

		// Each stroke also lifts the tool and its load about a metre.
		var seconds = machine is not null ? SwingOf(tool).Seconds
			: (scoop ? 0.55 : SwingOf(tool).Seconds + 0.4) + 0.12 * massKg + 0.15 * loadKg;
		var effort = machine is not null ? SwingOf(tool).EffortJ
			: (pushJ + (loadKg + massKg) * 9.81 * 1.0) / MuscleEfficiency;
		var swing = new Swing(0, Math.Max(0, handleM - ThrustWorkShare), 0, pushJ, seconds, effort, massKg,
			HandleKg(tool.Handle), 0, machine is not null, machine is not null ? pushJ / seconds : 0);
		// The handle is strained by a force, the weight of load and head times 0.2, rather than by
		// head momentum.
		var handle = HandleStrainOf(tool, swing, (loadKg + tool.HeadKg) * 9.81 * 0.2);

		var scour = Scouring(ground.GritShare, ground.GritHardness ?? ground.Hardness, WorkingHardness(head.Hardness)) +
			(1.0 - ground.GritShare) * 0.05;
		// A thinner blade wears faster, in proportion to one over the square root of its
		// thickness.
		var wear = tool.IsHand ? 0 : KDigWear * loadKg * scour / Math.Sqrt(thicknessCm);

		return new DigStroke
		{
			Kg = kg,
			BlockKg = ground.MassKg,
			Swing = swing,
			Handle = handle,
			Wear = wear,
			TipMm = tipMm,
			PushJ = pushJ,
			Cut = cut,
			Thinness = thinness,
			DepthCm = depthCm,
			Fill = fill,
			CapacityKg = capacityKg,
			Scour = scour,
		};
	}

	/// <summary>One blow of the given kind of work after <paramref name="used"/> of the tool's life.</summary>
	public static ToolHit HitOf(ToolSpec tool, WorkKind work, BlockType block, double used = 0) => work switch
	{
		WorkKind.Rock => RockHitOf(tool, block, used),
		WorkKind.Wood => ChopHitOf(tool, block, used),
		_ => DigStrokeOf(tool, block, used),
	};

	/// <summary>What an arm, or both, bring to a swing.</summary>
	public sealed record Arms(double TorqueNm, double TopSpeed, double ArcRad, double InertiaKgM2,
		double ReachM, double BackSeconds);

	/// <summary>One blow's motion, energy, timing, and effort.</summary>
	public readonly record struct Swing(double RadiusM, double LeverM, double HeadSpeed, double EnergyJ,
		double Seconds, double EffortJ, double MassKg, double HandleKg, double ToolInertia, bool Machine,
		double Watts);

	/// <summary>A handle's stress under one blow, its margin, its life in blows, and its flex.</summary>
	public readonly record struct HandleStrain(double StressMpa, double Margin, double LifeBlows, double Flex);
}
