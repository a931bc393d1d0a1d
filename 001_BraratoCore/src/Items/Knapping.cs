namespace Brarato.Core.Items;

/// <summary>
/// The whole of making a stone part (docs/slices/knapping.md): striking a good rock with a hammerstone
/// makes a chopper, a flake or a point, at the cost of hammerstone toughness and some of the rock.
/// Pure rules shared by the launcher's chat lines and its UI.
/// </summary>
public static class Knapping
{
	/// <summary>The shape group of knapped parts.</summary>
	public const string Group = "Knapped";

	/// <summary>How long one strike takes.</summary>
	public const double Seconds = 4;

	/// <summary>The chance a strike spoils: the stone used turns to gravel and no part is made.</summary>
	public const double SpoilChance = 0.25;

	/// <summary>The small stuff knapping makes, the way quarrying makes gravel: a count, not a weight.</summary>
	public const string Chips = "gravel";
	public const double ChipsPerKg = 1;

	/// <summary>Rock too soft to hold an edge: a hardness under this only crumbles.</summary>
	public const double SoftUnder = 5;

	/// <summary>Rock no finer than this only makes a chopper, whatever it is asked for.</summary>
	public const double CoarseOverMm = 0.5;

	/// <summary>Rock whose finest edge is at most this knaps best.</summary>
	public const double BestUnderMm = 0.05;

	/// <summary>How many strikes a hammerstone as tough as the speckled rock lasts.</summary>
	public const double HammerTries = 20;

	/// <summary>Said when a strike is tried too soon after the last one.</summary>
	public const string TooSoon = "One thing at a time: try that again in a moment.";

	/// <summary>Said when a strike is tried while another is under way.</summary>
	public const string AlreadyKnapping = "You're knapping already: one stone at a time.";

	/// <summary>The brittle local rock that splits rather than knapping.</summary>
	private const string FlakyStone = "shale_rubble";

	/// <summary>The toughness hammer wear is measured against.</summary>
	private const double SpeckledToughness = 2.5;

	/// <summary>
	/// Unit tolerance, kept while units can carry float noise (core.md).
	/// </summary>
	private const double Epsilon = 1e-6;

	/// <summary>Whether a shape is one of the knapped parts.</summary>
	public static bool IsKnapped(ShapeType shape) => shape.Group == Group;

	/// <summary>Whether an item is a part of knapped stone.</summary>
	public static bool IsKnapped(ItemRegistry items, ItemType item) =>
		item is { Kind: ItemKind.Part, Shape: { } shape } && items.ShapeByKey(shape) is { } sh && IsKnapped(sh);

	/// <summary>Whether an item works as a hammerstone or anvil.</summary>
	public static bool IsStone(ItemType item) => MiningRules.IsHammerstone(item);

	/// <summary>
	/// The note worth adding when an item turns out not to suit its role, to be knapped or to strike
	/// with. Null when the ordinary terms apply.
	/// </summary>
	public static string? WontKnap(ItemType item, bool toStrike = false) => item.Key switch
	{
		FlakyStone when !toStrike => $"{item.Name} split into flakes too thin to hold an edge: knap a lump of harder stone.",
		Chips when toStrike => $"{item.Name} are too small to strike with: use a lump of stone.",
		Chips => $"{item.Name} are too small to knap: use a lump of stone.",
		FlakyStone => $"{item.Name} split along their layers when struck: strike it with a lump of harder stone.",
		_ => null
	};

	/// <summary>How a stone <i>knaps</i>, whatever its single hardness number says (core.md, Hardness).</summary>
	public static KnapGrade GradeOf(MaterialInfo stone) =>
		stone.Hardness < SoftUnder ? KnapGrade.Soft
		: ToolRules.FinestEdgeMm(stone) > CoarseOverMm ? KnapGrade.Coarse
		: ToolRules.FinestEdgeMm(stone) <= BestUnderMm ? KnapGrade.Best
		: KnapGrade.Fair;

	/// <summary>The line that says what a stone is fit for.</summary>
	public static string NoteOf(MaterialInfo stone) => GradeOf(stone) switch
	{
		KnapGrade.Best => $"{stone.Look} knaps best: it breaks in clean shells and takes the finest edge there is, though the edge crumbles within a few blocks.",
		KnapGrade.Fair => $"{stone.Look} knaps fairly well: tough, fine-grained, and it holds a ground edge.",
		KnapGrade.Coarse => $"{stone.Look} is coarse: it makes only a blunt chopper.",
		_ => $"{stone.Look} is too soft to hold an edge: it only crumbles."
	};

	/// <summary>The shapes a stone can be knapped into: a chopper, a flake or a point.</summary>
	public static IReadOnlyList<string> Makes { get; } = ["chopper", "flake", "point"];

	/// <summary>What a made part is for, for the notice under its make.</summary>
	public static string PurposeOf(string make) => make switch
	{
		"chopper" => "an edge to hold in the hand, for chopping",
		"flake" => "a small, thin blade",
		_ => "for a spear or an awl"
	};

	/// <summary>Why a stone will not be knapped to <paramref name="make"/>, or null when it will.</summary>
	public static string? Barred(MaterialInfo stone, string make) => GradeOf(stone) switch
	{
		KnapGrade.Soft => $"{Lower(stone.Look)} won't hold an edge",
		KnapGrade.Coarse when make != "chopper" => $"too coarse for a {make}",
		_ => null
	};

	/// <summary>Preformatted: the finest edge <see cref="ToolRules.FinestEdgeMm"/> gives the rock (core.md).</summary>
	public static string EdgeText(MaterialInfo stone) =>
		FormattableString.Invariant($"edge about {ToolRules.FinestEdgeMm(stone):0.###} mm");

	/// <summary>The catalog part a <paramref name="stone"/> can be struck into; null when there is none.</summary>
	public static ItemType? PartOf(ItemRegistry items, string stone, string make) =>
		Makes.Contains(make) && items.Contains(ItemRegistry.PartKey(make, stone))
		&& items[ItemRegistry.PartKey(make, stone)] is { Kind: ItemKind.Part } part ? part : null;

	/// <summary>The stone one knapped edge costs: two units of the made part (knapping.md).</summary>
	public static double UsesKg(ItemType part) => part.UnitKg * 2;

	/// <summary>The toughness one strike of <paramref name="hammer"/> costs it: 20 strikes wear it down.</summary>
	public static double HammerWear(MaterialInfo hammer) =>
		ToolRules.WorkingToughness(SpeckledToughness) / ToolRules.WorkingToughness(hammer.Toughness) / HammerTries;

	/// <summary>
	/// Why <paramref name="core"/> can't be knapped into <paramref name="make"/> with
	/// <paramref name="hammer"/>, in the launcher's own words, or null when it can.
	/// </summary>
	public static string? Refusal(ItemRegistry items, Func<string, double> carried, string core, string hammer, string make)
	{
		if (!Makes.Contains(make))
			return "Knap a chopper, a flake or a point.";
		// carried is asked before the registry, so it must answer for keys the registry lacks.
		// Anything within Epsilon of zero counts as not carried.
		if (carried(core) <= Epsilon || !items.Contains(core))
			return "Choose a stone you carry to knap.";
		var source = items[core];
		// Gravel and the flaky rubble get their own note from WontKnap. Any other item that is not
		// a stone, or a stone without a material, gets the general line.
		if (!IsStone(source) || source.Material is not { } stone)
			return WontKnap(source) ?? $"{source.Name} won't knap: only stone breaks to an edge.";
		// This comes before the hammer's own checks, so using the core as its own hammer gets this
		// line rather than a carrying one.
		if (hammer == core)
			return "Strike it with another stone.";
		if (carried(hammer) <= Epsilon || !items.Contains(hammer))
			return "Choose a stone you carry to strike it with.";
		if (!IsStone(items[hammer]))
			return WontKnap(items[hammer], toStrike: true) ?? $"{items[hammer].Name} won't do to strike with: strike it with a lump of stone.";
		// Barred gives a reason only for soft stone, or for coarse stone asked for anything but a
		// chopper, so the second branch is always the coarse case. Its short reason is replaced
		// here by a full sentence.
		if (Barred(stone, make) is { } reason)
			return GradeOf(stone) == KnapGrade.Soft
				? $"{stone.Look} won't hold an edge: it only crumbles."
				: $"{stone.Look} is too coarse for a {make}: it makes only a blunt chopper.";
		if (PartOf(items, core, make) is not { } part)
			return $"{stone.Look} can't be knapped into a {make}.";
		// One part takes two units, so a part of 0.3 kg per unit needs 0.6 kg carried. Epsilon
		// keeps float noise from refusing an exact amount.
		if (carried(core) < UsesKg(part) - Epsilon)
			return FormattableString.Invariant($"A {Lower(part.Name)} takes {UsesKg(part):0.##} kg of {Lower(source.Name)}; you have {carried(core):0.##} kg.");
		// The hammer must weigh at least 1.2 kg, with the same tolerance.
		if (carried(hammer) < 1.2 - Epsilon)
			return FormattableString.Invariant($"Strike it with a whole lump of stone: {1.2:0.#} kg at least.");
		return null;
	}

	/// <summary>
	/// One strike, once the stones are chosen: the stone the part takes goes, and a roll under the
	/// spoil chance turns it all to gravel. The roll is the call's.
	/// </summary>
	public static KnapResult Try(ItemRegistry items, string core, string hammer, string make, double roll)
	{
		// Try checks nothing itself. It expects Refusal to have returned null for the same
		// arguments, and the hammer to have a material.
		var stone = items[core].Material!;
		var part = PartOf(items, core, make)!;
		var used = UsesKg(part);
		// A hammer of the speckled toughness wears 1 / 20 = 0.05 per strike, since the working
		// toughness cancels.
		var worn = HammerWear(items[hammer].Material!);
		// Rolls below 0.25 spoil, one strike in four when rolls are uniform over [0, 1). A spoiled
		// strike still takes the stone and wears the hammer, and all of that stone becomes gravel.
		if (roll < SpoilChance)
			return new KnapResult(
				Part: null,
				CoreKg: used,
				GravelKg: used,
				HammerWear: worn,
				Notice: $"Spoiled: the {Lower(stone.Look)} shattered into gravel");

		// Once Refusal has passed, coarse stone reaches here only when making a chopper.
		var feel = GradeOf(stone) == KnapGrade.Coarse ? "rough and blunt, as coarse stone breaks" : $"rough, its edge as fine as {Lower(stone.Look)} holds";
		// The part keeps one unit and the other becomes gravel: 0.6 kg taken for a 0.3 kg unit
		// leaves 0.3 kg of gravel.
		return new KnapResult(
			Part: part.Key,
			CoreKg: used,
			GravelKg: used - part.UnitKg,
			HammerWear: worn,
			Notice: $"Knapped a {Lower(part.Name)}: {feel}");
	}

	/// <summary>
	/// An empty string is returned as is, and only the first character is lowered.
	/// </summary>
	private static string Lower(string text) => text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text[1..];
}

/// <summary>The outcome of one strike: always some gravel, and a part only when it did not spoil.</summary>
public sealed record KnapResult(string? Part, double CoreKg, double GravelKg, double HammerWear, string Notice);
