using System.Globalization;
using System.Numerics;
using System.Text;

namespace Brarato.Core.Items;

/// <summary>
/// One shape, described not by what it is made of but by its <b>parametrics</b>:
/// the dimension sheet for its <see cref="PatternFamily">family</see>.
/// Blades, bars, heads, wheels and plates each share one sheet; a single
/// shape is that sheet with its own values.
/// </summary>
/// <remarks>
/// <para>Dimensions are named, with limits and steps; changing one refits the
/// ones that depend on it (a blade's point cannot run longer than its length
/// allows).</para>
///
/// <para>Parametrics decide a piece's volume (<see cref="VolumeCm3"/>, scaled
/// so the plain work keeps the shape's own volume), its balance and size, and
/// its <see cref="Key"/>: the canonical shape token, the plain shape's key when
/// nothing differs from the design.</para>
/// </remarks>
public sealed class Pattern {
	/// <summary>
	/// Each list's order is the key's field order, and steps are counted from each sheet Min.
	/// Reordering, inserting, or changing a Min or Step therefore changes every stored key of that
	/// family.
	/// </summary>
	private static readonly IReadOnlyDictionary<PatternFamily, IReadOnlyList<PatternDimension>>
		FamilyDimensions = new Dictionary<PatternFamily, IReadOnlyList<PatternDimension>> {
			[PatternFamily.Blade] = [
				new("L", "Length", 4.0, 120, 0.5, "cm"),
				new("Wb", "Width at the base", 0.5, 30, 0.1, "cm"),
				new("Wt", "Width near the point", 0.3, 30, 0.1, "cm"),
				new("P", "Point", 0, 40, 0.5, "cm"),
				new("C", "Curve", -10, 15, 0.5, "cm"),
				new("T", "Spine", 0.2, 6, 0.05, "cm"),
				new("B", "Edge bevel", 10, 70, 1, "°"),
			],
			[PatternFamily.Bar] = [
				new("L", "Length", 2, 250, 0.5, "cm"),
				new("D", "Thickness", 0.5, 20, 0.1, "cm"),
				new("W", "Width", 0.5, 30, 0.1, "cm"),
				new("Tp", "Thickness at the far end", 30, 100, 1, "%"),
				new("S", "Grip swelling", 0, 40, 1, "%"),
				new("R", "Round", 0, 1, 1, ""),
			],
			[PatternFamily.Head] = [
				new("L", "Length", 3, 60, 0.5, "cm"),
				new("D", "Thickness", 1, 15, 0.1, "cm"),
				new("Tp", "Thickness at the ends", 0, 100, 1, "%"),
				new("F", "Flanges", 0, 8, 1, ""),
			],
			[PatternFamily.Wheel] = [
				new("Dm", "Diameter", 15, 150, 0.5, "cm"),
				new("Wd", "Width", 2, 20, 0.1, "cm"),
				new("Sp", "Spokes", 0, 12, 1, ""),
				new("Rm", "Rim", 1, 15, 0.1, "cm"),
				new("Hb", "Hub", 4, 30, 0.5, "cm"),
			],
			[PatternFamily.Plate] = [
				new("Tk", "Thickness", 0.05, 6, 0.05, "cm"),
				new("Cv", "Curve", 0, 60, 1, "%"),
			],
		};

	/// <summary>
	/// Parse splits at the first marker, so a shape key that contains this character cannot
	/// round-trip.
	/// </summary>
	public const char Marker = '@';

	/// <summary>
	/// The most cornerings a planned plate can keep: a drawn outline past this
	/// is rejected outright rather than kept as far as it would go, where its
	/// key would fail to parse back.
	/// </summary>
	public const int MaxCorners = 12;

	/// <summary>
	/// Midpoint slices along the length for volume and moment; more slices shift raw volumes
	/// slightly, which Calibration absorbs for the plain work only.
	/// </summary>
	private const int Slices = 96;
	/// <summary>
	/// The corner grid runs from -CornerReach to +CornerReach in CornerStep increments.
	/// MaxCornerSteps must stay 2 × 150 / 0.5 = 600, so that step 0 is -150, step 300 is 0 and step
	/// 600 is +150.
	/// </summary>
	private const double CornerStep = 0.5;
	private const double CornerReach = 150;
	private const int MaxCornerSteps = 600;

	private readonly double[] _values;
	private readonly IReadOnlyList<Vector2> _corners;
	private double? _rawVolume;

	/// <summary>
	/// Callers must pass a shape with a design; Plain and Parse check this before constructing.
	/// </summary>
	private Pattern(ShapeType shape, double[] values, IReadOnlyList<Vector2> corners) {
		Shape = shape;
		Design = shape.Design!;
		Family = Design.FamilyKind;
		_values = values;
		_corners = corners;
	}

	public ShapeType Shape { get; }
	public ShapeDesign Design { get; }
	public PatternFamily Family { get; }

	/// <summary>The dimension sheet a family is parametric in.</summary>
	public static IReadOnlyList<PatternDimension> DimensionsOf(PatternFamily family)
		=> FamilyDimensions[family];

	public IReadOnlyList<PatternDimension> Dimensions => FamilyDimensions[Family];
	public IReadOnlyList<Vector2> Corners => _corners;

	public double this[string dimension] => _values[IndexOf(Family, dimension)];

	/// <summary>
	/// The shape as its design defines it: each dimension at the design's
	/// value (or its minimum), and for a plate the design's corners;
	/// <c>null</c> for a shape without a design.
	/// </summary>
	public static Pattern? Plain(ShapeType shape) {
		var design = shape.Design;
		if (design is null) return null;
		var dims = FamilyDimensions[design.FamilyKind];
		// Values come from the design's defaults. They are not snapped here, so the plain work may
		// sit between steps, and Key compares by step.
		var values = dims.Select(d => design.At.TryGetValue(d.Key, out var v) ? v : d.Min).ToArray();
		var corners = design.FamilyKind == PatternFamily.Plate
			? (design.Corners ?? []).Select(c => new Vector2((float)c[0], (float)c[1])).ToList()
			: [];
		return new(shape, values, corners);
	}

	/// <summary>A dimension's effective range – the design's limits where it has them, else the sheet's; a blade's point is capped at its length less 2 cm.</summary>
	public (double Min, double Max) LimitsOf(string dimension) {
		var d = Dimensions[IndexOf(Family, dimension)];
		double Min, Max;
		// Design limits are used only when given as exactly two numbers, [min, max]. Otherwise the
		// sheet's range applies.
		if (Design.Limits?.TryGetValue(dimension, out var both) == true && both.Count == 2) {
			Min = both[0];
			Max = both[1];
		} else (Min, Max) = (d.Min, d.Max);
		// The cap could fall below the floor, so the upper limit is held up to it.
		if (Family == PatternFamily.Blade && dimension == "P")
			Max = Math.Min(Max, this["L"] - 2.0);
		return (Min, Math.Max(Min, Max));
	}

	/// <summary>Sets one dimension, keeps the rest, and refits the dimensions limited by it.</summary>
	public Pattern With(string dimension, double value) {
		var index = IndexOf(Family, dimension);
		// The new pattern wraps this same array, so each Fit below already sees the values written
		// before it. Length must be written before the point is refitted, so the cap uses the new
		// length. Nothing may read the new pattern's volume until the writes finish, because
		// RawVolume caches it.
		var values = (double[])_values.Clone();
		var next = new Pattern(Shape, values, _corners);
		values[index] = next.Fit(dimension, value);
		if (Family == PatternFamily.Blade && dimension == "L") {
			// Only the point is limited by the length, so only it is refitted.
			var point = IndexOf(Family, "P");
			values[point] = next.Fit("P", values[point]);
		}
		return next;
	}

	/// <summary>The plan with these corners, where every one is on its grid and the whole outline <see cref="Cuttable">is one the cutter keeps</see> – else this, unchanged.</summary>
	public Pattern WithCorners(IEnumerable<Vector2> corners) {
		// Snapping to the grid comes before the checks, so Distinct in Cuttable compares exact
		// grid positions.
		var fitted = corners.Select(c => new Vector2((float)SnapCorner(c.X), (float)SnapCorner(c.Y))).ToList();
		var accepted = Family == PatternFamily.Plate
			&& fitted.Count is >= 3 and <= MaxCorners && Cuttable(Shape, fitted);
		// A rejected outline, or any call on a non-plate, returns this same instance with no
		// error.
		return accepted ? new(Shape, (double[])_values.Clone(), fitted) : this;
	}

	/// <summary>
	/// Whether this outline is one the cutter keeps: every corner unique, no
	/// two edges crossing, and enclosing at least <b>half</b> the area of the
	/// shape's own <see cref="Plain">plain outline</see>.
	/// </summary>
	private static bool Cuttable(ShapeType shape, IReadOnlyList<Vector2> corners) {
		var n = corners.Count;
		// Duplicates are tested by exact equality, which holds because every corner reaching here
		// is on the grid.
		if (corners.Distinct().Count() != n) return false;
		for (var i = 0; i < n; i++)
			for (var j = i + 2; j < n; j++) {
				if ((j + 1) % n == i) continue; // consecutive edges share a corner
				if (SegmentsCross(corners[i], corners[(i + 1) % n], corners[j], corners[(j + 1) % n]))
					return false;
			}
		// Example: a plain outline of 100 cm² admits only outlines of 50 cm² or more.
		return AreaOf(corners) >= AreaOf(Plain(shape)!._corners) / 2;
	}

	public bool IsPlain => Key == Shape.Key;

	/// <summary>
	/// The plan's identity: the shape key, <c>@</c>, each dimension in steps
	/// from its minimum joined by <c>-</c>, and for a plate <c>~</c> and its
	/// corners in steps, joined by <c>,</c>. A plan that is the shape's plain
	/// work reads as the bare shape key.
	/// </summary>
	public string Key {
		get {
			var plain = Plain(Shape)!;
			// Comparison is by whole steps, not raw values, so the plain work's off-grid defaults
			// still read as plain. Corners must match in count and order.
			var atPlain = Dimensions.Select((d, i) => Steps(d, _values[i]) == Steps(d, plain._values[i]))
				.All(s => s) && _corners.Count == plain._corners.Count
				&& _corners.Zip(plain._corners).All(p => CornerSteps(p.First) == CornerSteps(p.Second));
			if (atPlain) return Shape.Key;
			var sb = new StringBuilder(Shape.Key).Append(Marker);
			// Each field is a whole number of steps from the sheet Min. Example: a blade length of
			// 12.5 cm is (12.5 - 4) / 0.5 = 17.
			sb.AppendJoin('-', Dimensions.Select((d, i) => Steps(d, _values[i])
				.ToString(CultureInfo.InvariantCulture)));
			if (Family == PatternFamily.Plate) {
				sb.Append('~').AppendJoin(',', _corners.SelectMany(c => new[] {
					CornerSteps(c).X, CornerSteps(c).Y,
				}).Select(n => n.ToString(CultureInfo.InvariantCulture)));
			}
			return sb.ToString();
		}
	}

	/// <summary>Rebuilds a plan from its canonical <see cref="Key"/>: a bare shape key gives the plain work; otherwise the dimension steps in <see cref="Dimensions"/> order and (plate) an <c>~</c> and the corners in steps. <c>null</c> on anything that is not a canonical key.</summary>
	public static Pattern? Parse(string key, Func<string, ShapeType?> shapes) {
		var m = key.IndexOf(Marker, StringComparison.Ordinal);
		// A bare key, with no marker, is valid only if it names a known shape; a shape without a
		// design then yields null through Plain.
		if (m < 0) return shapes(key) is { } plain ? Plain(plain) : null;
		var shape = shapes(key[..m]);
		if (shape?.Design is null || Plain(shape) is not { } plan) return null;
		var rest = key[(m + 1)..];
		var tilde = rest.IndexOf('~', StringComparison.Ordinal);
		var parts = (tilde < 0 ? rest : rest[..tilde]).Split('-');
		var dims = plan.Dimensions;
		if (parts.Length != dims.Count) return null;
		var values = new double[dims.Count];
		for (var i = 0; i < dims.Count; i++) {
			// NumberStyles.None refuses signs, spaces and separators, so steps below the sheet Min
			// never parse.
			if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out var steps)) return null;
			values[i] = dims[i].Min + steps * dims[i].Step;
		}
		IReadOnlyList<Vector2> corners = plan._corners;
		if (plan.Family == PatternFamily.Plate) {
			if (tilde < 0) return null; // a plate's key names its corners, always
			var fields = rest[(tilde + 1)..].Split(',');
			// The number of fields must be even and name between 3 and MaxCorners corners.
			if (fields.Length % 2 != 0 || fields.Length / 2 is < 3 or > MaxCorners) return null;
			var castings = new List<Vector2>();
			for (var i = 0; i < fields.Length; i += 2) {
				if (!int.TryParse(fields[i], NumberStyles.None, CultureInfo.InvariantCulture, out var sx)
					|| !int.TryParse(fields[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var
						sy)
					|| sx > MaxCornerSteps || sy > MaxCornerSteps)
					return null;
				// Example: steps (300, 325) become the corner (0, 12.5).
				castings.Add(new((float)(sx * CornerStep - CornerReach), (float)(sy * CornerStep - CornerReach)));
			}
			if (!Cuttable(shape, castings)) return null;
			corners = castings;
		} else if (tilde >= 0) return null;
		var rebuilt = new Pattern(shape, values, corners);
		// Steps taken beyond a dimension's effective limits, or off its grid, do not survive Fit
		// and are refused.
		for (var i = 0; i < dims.Count; i++) // every step lands exactly where it was taken
			if (Math.Abs(rebuilt.Fit(dims[i].Key, values[i]) - values[i]) > 1e-9) return null;
		// Rebuilding the key refuses any non-canonical spelling: leading zeros, or a marked key
		// whose values all equal the plain work's, which must be written bare.
		return rebuilt.Key == key ? rebuilt : null;
	}

	/// <summary>
	/// The piece's volume in cubic centimetres: its integrated volume scaled by
	/// <see cref="Calibration"/>, so the plain work keeps exactly
	/// <see cref="ShapeType.VolumeM3"/>. A plate stands on its outline's area
	/// times its thickness.
	/// </summary>
	public double VolumeCm3 => RawVolume() * Calibration;

	public double VolumeM3 => VolumeCm3 / 1_000_000;

	/// <summary>The shape's volume over the plain work's integrated volume, so <see cref="ShapeType.VolumeM3"/> stays the truth and the dimension sheet decides how it scales.</summary>
	public double Calibration => Shape.VolumeM3 * 1_000_000 / Math.Max(1e-9, Plain(Shape)!.RawVolume());

	/// <summary>The piece's length as its family measures it: a blade's blade plus tang, a bar or a head its length, a wheel its diameter, a plate its outline's width.</summary>
	public double LengthCm => Family switch {
		PatternFamily.Blade => this["L"] + Design.TangCm,
		PatternFamily.Bar or PatternFamily.Head => this["L"],
		PatternFamily.Wheel => this["Dm"],
		_ => Bounds().Size.X,
	};

	/// <summary>
	/// The length the piece reaches with: a blade's, bar's or head's own
	/// length (a blade's without its tang), else its <see cref="LengthCm"/>.
	/// </summary>
	public double ReachCm => Family is PatternFamily.Blade or PatternFamily.Bar or PatternFamily.Head
		? this["L"] : LengthCm;

	/// <summary>
	/// A blade's edge bevel angle; 30 for the work that has no edge to speak of.
	/// </summary>
	public double BevelDegrees => Family == PatternFamily.Blade ? this["B"] : 30;

	/// <summary>
	/// The load-bearing factor over the shape's <see cref="Plain">plain</see>
	/// work: a bar's section modulus over the plain one's, a wheel's width over
	/// the plain one's (times 0.8 when spoked); 1 for every other family.
	/// </summary>
	public double LoadFactor {
		get {
			switch (Family) {
				case PatternFamily.Bar:
					return SectionModulus(this) / SectionModulus(Plain(Shape)!);
				case PatternFamily.Wheel:
					// Example: plain width 10 and own width 5 with spokes gives 0.5 × 0.8 = 0.4.
					return this["Wd"] / Plain(Shape)!["Wd"] * (this["Sp"] > 0 ? 0.8 : 1);
				default:
					return 1;
			}
		}
	}

	/// <summary>
	/// A wheel's rolling factor: the square root of the shape's
	/// <see cref="Plain">plain</see> diameter over its own. Every other family
	/// stands at 1.
	/// </summary>
	public double RollFactor
		=> Family == PatternFamily.Wheel ? Math.Sqrt(Plain(Shape)!["Dm"] / this["Dm"]) : 1;

	/// <summary>
	/// A plate's thickness over its <see cref="Plain">plain</see> one; every
	/// other family stands at 1.
	/// </summary>
	public double ThicknessFactor => Family == PatternFamily.Plate ? this["Tk"] / Plain(Shape)!["Tk"] : 1;

	/// <summary>
	/// The work's balance point along its length from its base: the
	/// volume-weighted mean of its slices' positions.
	/// </summary>
	public double BalanceCm {
		get {
			var (volume, moment) = Integrate();
			return volume > 0 ? moment / volume : 0;
		}
	}

	/// <summary>The shape's size clause, as a finished work names it: its long measure, then its across, and a plate's thickness.</summary>
	public string Size => Family switch {
		PatternFamily.Blade when Design.Edges == 1 =>
			FormattableString.Invariant($"{this["L"]:0.#} cm, {Math.Max(this["Wb"], this["Wt"]):0.#} cm at the edge"),
		PatternFamily.Blade =>
			FormattableString.Invariant($"{this["L"]:0.#} cm long, {this["Wb"]:0.#} cm wide"),
		PatternFamily.Bar when this["R"] >= 0.5 =>
			FormattableString.Invariant($"{this["L"]:0.#} cm long, {this["D"]:0.#} cm across"),
		PatternFamily.Bar =>
			FormattableString.Invariant($"{this["L"]:0.#} cm long, {this["W"]:0.#} by {this["D"]:0.#} cm"),
		PatternFamily.Head =>
			FormattableString.Invariant($"{this["L"]:0.#} cm, {this["D"]:0.#} cm thick")
			+ (this["F"] >= 1
				? FormattableString.Invariant($", {this["F"]:0} flanges")
				: ""),
		PatternFamily.Wheel =>
			FormattableString.Invariant($"{this["Dm"]:0.#} cm across, {this["Wd"]:0.#} cm wide")
			+ (this["Sp"] >= 1
				? FormattableString.Invariant($", {this["Sp"]:0} spokes")
				: ""),
		_ => FormattableString.Invariant($"{Bounds().Size.X:0.#} by {Bounds().Size.Y:0.#} cm, {this["Tk"] * 10:0.#} mm thick"),
	};

	/// <summary>
	/// How the piece fits to others: a head's eye, a bar's head-end thickness
	/// (and its pin hole), a blade's tang, a wheel's axle hole – else
	/// <c>null</c> where the piece has none of these.
	/// </summary>
	public string? FitText => Family switch {
		PatternFamily.Head when Design.HoleCm > 0 => FormattableString.Invariant(
			$"an eye {Design.HoleCm:0.#} cm across, for a haft or handle that thick at its head end"),
		PatternFamily.Bar =>
			FormattableString.Invariant($"{BarThickness(1):0.#} cm thick at its head end")
			+ (Design.HoleCm > 0
				? FormattableString.Invariant($", with a {Design.HoleCm * 10:0} mm pin hole")
				: ""),
		PatternFamily.Blade when Design.TangCm > 0 => FormattableString.Invariant(
			$"a tang {Design.TangCm:0.#} cm long, pinned into its handle"),
		PatternFamily.Wheel when Design.HoleCm > 0 => FormattableString.Invariant(
			$"an axle hole {Design.HoleCm:0.#} cm across"),
		_ => null,
	};

	/// <summary>
	/// The one measure a work's name is detailed with: a bar's, blade's or
	/// head's length, a wheel's diameter, a plate's thickness.
	/// </summary>
	public string NameDetail => Family switch {
		PatternFamily.Bar or PatternFamily.Blade or PatternFamily.Head =>
			FormattableString.Invariant($"{this["L"]:0.#} cm"),
		PatternFamily.Wheel =>
			FormattableString.Invariant($"{this["Dm"]:0.#} cm"),
		_ => FormattableString.Invariant($"{this["Tk"] * 10:0.#} mm"),
	};

	/// <summary>A blade's width at u (0 at the base .. 1 at the tip): easing from the base width to the width near the point, then narrowing to the tip.</summary>
	public double BladeWidth(double u) {
		// At u = start the width is Wt, and it falls linearly to zero at u = 1. With no point
		// (start = 1) it only eases from Wb to Wt.
		var start = PointStart;
		return u <= start
			? this["Wb"] + (this["Wt"] - this["Wb"]) * (start > 0 ? u / start : 0)
			: this["Wt"] * (1 - (u - start) / Math.Max(1e-9, 1 - start));
	}

	/// <summary>Where the point begins as a fraction of the length from the base.</summary>
	public double PointStart => Family == PatternFamily.Blade
		? Math.Clamp(1 - this["P"] / Math.Max(1e-9, this["L"]), 0.0, 1.0)
		: 1;

	/// <summary>A blade's edge curve at u: the rise along its length.</summary>
	public double BladeRise(double u) => this["C"] * u * u;

	/// <summary>
	/// A blade's thickness at u. A single-edge blade thins slowly along its
	/// spine and is capped by its bevel (<c>B</c> degrees) toward the tip; a
	/// double-edge one tapers to half its spine at the tip.
	/// </summary>
	public double BladeThickness(double u) => Design.Edges == 1
		? Math.Min(this["T"] * (1 - 0.3 * u), 2 * (1 - u) * this["L"] * Math.Tan(this["B"] * Math.PI / 360))
		: this["T"] * (1 - 0.5 * u);

	/// <summary>The bevel's width at a blade's thickness.</summary>
	public double BevelWidth(double thickness) => thickness / 2 / Math.Tan(this["B"] * Math.PI / 360);

	/// <summary>A bar's thickness at u: its taper and grip swelling; a head tapers from its middle toward both ends.</summary>
	public double BarThickness(double u) {
		// A head is at full D at its middle (u = 0.5), and at Tp percent of D at both ends.
		if (Family == PatternFamily.Head)
			return this["D"] * (1 - (1 - this["Tp"] / 100) * Math.Abs(2 * u - 1));
		// The swelling is a bump centred at u = 0.12. Example: S = 20 makes the thickness 1.2
		// times the taper there, fading to about 1.02 by u = 0.28.
		var swell = 1 + this["S"] / 100 * Math.Exp(-Math.Pow((u - 0.12) / 0.08, 2));
		// At u = 1 the thickness is D × Tp / 100; FitText reads that end.
		return this["D"] * (1 - (1 - this["Tp"] / 100) * u) * swell;
	}

	/// <summary>The side view as closed outlines, base at 0: a blade and its tang, a bar or head (with its flanges and eye), a wheel's rim, hub, spokes and axle hole; a plate's the outline itself.</summary>
	public IReadOnlyList<IReadOnlyList<Vector2>> SideView() {
		switch (Family) {
			case PatternFamily.Blade: {
				var tang = Design.TangCm;
				const int steps = 48;
				var top = new List<Vector2>();
				var bottom = new List<Vector2>();
				for (var i = 0; i <= steps; i++) {
					var u = i / (double)steps;
					// The tang takes x from 0 to TangCm, so the blade begins after it, matching
					// the moments in Integrate.
					var x = tang + u * this["L"];
					var half = BladeWidth(u) / 2;
					var rise = BladeRise(u);
					top.Add(V(x, rise + half));
					bottom.Add(V(x, rise - half));
				}
				// Reversing the bottom edge makes top plus bottom one closed loop.
				bottom.Reverse();
				// The tang is drawn as a square whose area is TangAreaCm2; f is half its side.
				var f = Math.Sqrt(Design.TangAreaCm2) / 2;
				return [
					[.. top,
						.. bottom],
					[V(0, -f), V(tang, -f), V(tang, f), V(0, f),],
				];
			}
			case PatternFamily.Bar:
			case PatternFamily.Head: {
				const int steps = 48;
				var top = new List<Vector2>();
				var bottom = new List<Vector2>();
				for (var i = 0; i <= steps; i++) {
					var u = i / (double)steps;
					var thickness = BarThickness(u) / 2;
					top.Add(V(u * this["L"], thickness));
					bottom.Add(V(u * this["L"], -thickness));
				}
				bottom.Reverse();
				List<IReadOnlyList<Vector2>> loops = [[.. top, .. bottom],];
				if (Family == PatternFamily.Head) {
					var flanges = (int)Math.Round(this["F"]);
					var span = 0.35 * this["D"];
					// At most one flange is drawn on each side, whatever F is.
					for (var s = 0; s < Math.Min(flanges, 2); s++) {
						var sign = s == 0 ? 1 : -1;
						var edge = this["D"] / 2;
						loops.Add([
							V(0.2 * this["L"], sign * edge),
							V(0.8 * this["L"], sign * edge),
							V(0.7 * this["L"], sign * (edge + span)),
							V(0.3 * this["L"], sign * (edge + span)),
						]);
					}
					loops.Add(Circle(this["L"] / 2, 0, Design.HoleCm / 2, 20));
				}
				return loops;
			}
			case PatternFamily.Wheel: {
				var outer = this["Dm"] / 2;
				// Circles are centred at x = outer so the wheel spans 0 to Dm, like the other
				// families' base at 0.
				var loops = new List<IReadOnlyList<Vector2>> { Circle(outer, 0, outer, 48), };
				if (this["Sp"] >= 1) {
					// Spokes stand between the rim and the hub: the rim's inner
					// circle, the hub, and each spoke a slab radiating from the middle.
					loops.Add(Circle(outer, 0, outer - this["Rm"], 48));
					loops.Add(Circle(outer, 0, this["Hb"] / 2, 24));
					var spokes = (int)Math.Round(this["Sp"]);
					var halfSpan = this["Wd"] * 0.25;
					for (var q = 0; q < spokes; q++) {
						var angle = q * 2 * Math.PI / spokes;
						var (sin, cos) = (Math.Sin(angle), Math.Cos(angle));
						// Rotates a point given along and across a spoke's axis by the spoke's
						// angle about the wheel's centre.
						static Vector2 At(double along, double across, double centreX, double cos, double sin)
							=> V(centreX + cos * along - sin * across, sin * along + cos * across);
						var inner = this["Hb"] / 2;
						var far = outer - this["Rm"];
						loops.Add([
							At(inner, -halfSpan, outer, cos, sin),
							At(far, -halfSpan, outer, cos, sin),
							At(far, halfSpan, outer, cos, sin),
							At(inner, halfSpan, outer, cos, sin),
						]);
					}
				}
				loops.Add(Circle(outer, 0, Design.HoleCm / 2, 16));
				return loops;
			}
			default:
				return new List<IReadOnlyList<Vector2>> { _corners, };
		}
	}

	/// <summary>The end view: a blade's bevelled section (a single-edge blade's thickness along its length), a bar's round or rectangular section, a head's flanges, a wheel's rim section; for a plate its thickness along its curve.</summary>
	public IReadOnlyList<Vector2> EndView() {
		switch (Family) {
			case PatternFamily.Blade: {
				var half = this["Wb"] / 2;
				var thickness = this["T"] / 2;
				var bevel = Math.Min(BevelWidth(this["T"]), Design.Edges == 1 ? this["Wb"] : half);
				if (Design.Edges == 1) // a single-edge blade shows its thickness along its length
				{
					const int steps = 24;
					var length = this["L"];
					var profile = new List<Vector2>();
					for (var i = 0; i <= steps; i++) {
						var t = i / (double)steps;
						profile.Add(V((t - 0.5) * length, BladeThickness(t) / 2));
					}
					for (var i = steps; i >= 0; i--) {
						var t = i / (double)steps;
						profile.Add(V((t - 0.5) * length, -BladeThickness(t) / 2));
					}
					return profile;
				}
				return [
					V(-half, 0), V(-half + bevel, thickness), V(half - bevel, thickness), V(half, 0),
					V(half - bevel, -thickness), V(-half + bevel, -thickness),
				];
			}
			case PatternFamily.Bar: {
				if (this["R"] >= 0.5) return Circle(0, 0, this["D"] / 2, 32);
				var halfWidth = this["W"] / 2;
				var halfThickness = this["D"] / 2;
				return [V(-halfWidth, -halfThickness), V(halfWidth, -halfThickness), V(halfWidth, halfThickness), V(-halfWidth, halfThickness),];
			}
			case PatternFamily.Head: {
				var edge = this["D"] / 2;
				var flanges = (int)Math.Round(this["F"]);
				if (flanges < 1) {
					return [V(-edge, -edge), V(edge, -edge), V(edge, edge), V(-edge, edge),];
				}
				var outline = new List<Vector2>();
				var outer = edge * 1.7;
				// Alternating radii, 1.7 and 1.05 times half of D, give one point per flange.
				for (var i = 0; i < flanges * 2; i++) {
					var angle = i * Math.PI / flanges;
					var radius = i % 2 == 0 ? outer : edge * 1.05;
					outline.Add(V(Math.Cos(angle) * radius, Math.Sin(angle) * radius));
				}
				return outline;
			}
			case PatternFamily.Wheel: {
				var halfWidth = this["Wd"] / 2;
				var outer = this["Dm"] / 2;
				var ny = this["Sp"] >= 1 ? this["Rm"] : outer;
				return [V(-halfWidth, outer), V(halfWidth, outer), V(halfWidth, outer - ny), V(-halfWidth, outer - ny),];
			}
		}
		var m = Bounds().Size.X;
		var plateThickness = (double)this["Tk"];
		var top = new List<Vector2>();
		var bottom = new List<Vector2>();
		for (var i = 0; i <= 24; i++) {
			var x = (i / 24.0 - .5) * m;
			// The rise is a parabola peaking at Cv percent of half the width at the centre, and
			// zero at both edges.
			var rise = this["Cv"] / 100 * m / 2 * (1 - Math.Pow(2 * x / Math.Max(1e-9, m), 2));
			top.Add(V(x, rise + plateThickness / 2));
			bottom.Add(V(x, rise - plateThickness / 2));
		}
		bottom.Reverse();
		return [.. top, .. bottom,];
	}

	/// <summary>The outline's extremes: the lower-left corner, and the outline's own size.</summary>
	public (Vector2 Min, Vector2 Size) Bounds() {
		// A plate's extremes come from its corners alone; every other family's come from its side
		// view, so they include the tang, flanges or wheel circles.
		var points = Family == PatternFamily.Plate ? _corners : SideView().SelectMany(p => p).ToList();
		if (points.Count == 0) return (Vector2.Zero, Vector2.Zero);
		var min = new Vector2(points.Min(p => p.X), points.Min(p => p.Y));
		var max = new Vector2(points.Max(p => p.X), points.Max(p => p.Y));
		return (min, max - min);
	}

	/// <summary>The outline's shoelace area, in square centimetres.</summary>
	public double AreaCm2 => AreaOf(_corners);

	private static double AreaOf(IReadOnlyList<Vector2> corners) {
		double sum = 0;
		for (var i = 0; i < corners.Count; i++) {
			var a = corners[i];
			var b = corners[(i + 1) % corners.Count];
			// Products are taken in double so float corners do not lose precision. The absolute
			// value makes the area independent of winding direction.
			sum += (double)a.X * b.Y - (double)b.X * a.Y;
		}
		return Math.Abs(sum) / 2;
	}

	/// <summary>
	/// The cache assumes values and corners no longer change; only With mutates an array after
	/// construction.
	/// </summary>
	private double RawVolume() => _rawVolume ??= Integrate().Volume;

	/// <summary>The work's raw volume and its moment about the base, summed over slices along its length.</summary>
	private (double Volume, double Moment) Integrate() {
		double volume = 0, moment = 0;
		switch (Family) {
			case PatternFamily.Blade: {
				var length = this["L"];
				var tang = Design.TangCm;
				for (var i = 0; i < Slices; i++) {
					// The midpoint of each slice.
					var u = (i + 0.5) / Slices;
					var width = BladeWidth(u);
					var thickness = BladeThickness(u);
					double area;
					// A single-edge slice is treated as a full rectangle.
					if (Design.Edges == 1) area = width * thickness;
					else {
						var bevel = BevelWidth(thickness);
						// A hexagonal section: the rectangle less four bevel triangles. Where the
						// bevels would meet, the section is a rhombus at half the rectangle.
						area = bevel < width / 2 ? thickness * (width - bevel) : width * thickness / 2;
					}
					var slice = area * length / Slices;
					volume += slice;
					// Slice positions are offset by the tang, so balance is measured from the
					// tang's end.
					moment += slice * (tang + u * length);
				}
				var tangVolume = tang * Design.TangAreaCm2;
				volume += tangVolume;
				moment += tangVolume * tang / 2;
				break;
			}
			case PatternFamily.Bar:
			case PatternFamily.Head: {
				var length = this["L"];
				var round = Family == PatternFamily.Bar && this["R"] >= 0.5;
				for (var i = 0; i < Slices; i++) {
					var u = (i + 0.5) / Slices;
					var thickness = BarThickness(u);
					// A flat bar's width scales with its thickness, so taper and swelling act on
					// both sides of the section.
					var width = Family == PatternFamily.Bar && !round ? this["W"] * thickness / this["D"] : thickness;
					var area = round ? Math.PI / 4 * thickness * thickness : thickness * width;
					var slice = area * length / Slices;
					volume += slice;
					moment += slice * u * length;
				}
				if (Family == PatternFamily.Head) {
					var flanges = Math.Round(this["F"]) * 0.35 * this["D"] * 0.12 * this["D"] * 0.6 * length;
					var eye = Math.PI / 4 * Design.HoleCm * Design.HoleCm * this["D"];
					// A large eye can make the head's volume negative; the final floor holds it
					// positive.
					volume += flanges - eye;
					moment += (flanges - eye) * length / 2;
				}
				break;
			}
			case PatternFamily.Wheel: {
				var diameter = this["Dm"];
				var width = this["Wd"];
				var hole = Design.HoleCm;
				if (this["Sp"] < 1) {
					volume = Math.PI / 4 * (diameter * diameter - hole * hole) * width;
				} else {
					var inner = Math.Max(0, diameter - 2 * this["Rm"]);
					var rim = Math.PI / 4 * (diameter * diameter - inner * inner) * width;
					var hub = Math.PI / 4 * Math.Max(0, this["Hb"] * this["Hb"] - hole * hole) * width;
					// Each spoke is a square section half the width across, running from hub to
					// rim.
					var spoke = Math.Max(0, inner / 2 - this["Hb"] / 2) * Math.Pow(0.5 * width, 2);
					volume = rim + hub + Math.Round(this["Sp"]) * spoke;
				}
				// A wheel's balance is always its centre.
				moment = volume * diameter / 2;
				break;
			}
			default: {
				volume = AreaCm2 * this["Tk"];
				var (min, size) = Bounds();
				var centre = min.X + size.X / 2;
				// A plate's balance is taken at the middle of its outline's width.
				moment = volume * (centre - min.X);
				break;
			}
		}
		// The floor keeps Calibration and BalanceCm from dividing by zero or by a negative volume.
		return (Math.Max(volume, 1e-6), moment);
	}

	/// <summary>A value clamped to the dimension's effective range and snapped to its step.</summary>
	private double Fit(string dimension, double value) {
		var d = Dimensions[IndexOf(Family, dimension)];
		var (min, max) = LimitsOf(dimension);
		// The grid is anchored at the sheet Min, even when design limits differ. Example: a blade
		// length of 7.3 gives (7.3 - 4) / 0.5 = 6.6, which rounds to 7, so 7.5.
		var snapped = d.Min + Math.Round((Math.Clamp(value, min, max) - d.Min) / d.Step) * d.Step;
		// Rounding to 6 places strips float noise, so Steps and Parse's exact-landing check stay
		// stable.
		return Math.Round(Math.Clamp(snapped, min, max), 6);
	}

	private static int Steps(PatternDimension d, double value) => (int)Math.Round((value - d.Min) / d.Step);

	private static (int X, int Y) CornerSteps(Vector2 c)
		=> ((int)Math.Round((c.X + CornerReach) / CornerStep), (int)Math.Round((c.Y + CornerReach) / CornerStep));

	private static int IndexOf(PatternFamily family, string dimension) {
		var dims = FamilyDimensions[family];
		for (var i = 0; i < dims.Count; i++)
			if (dims[i].Key == dimension) return i;
		throw new ArgumentException($"A {family} pattern has no dimension '{dimension}'.", nameof(dimension));
	}

	private static double SectionModulus(Pattern bar) => bar["R"] >= 0.5
		? Math.PI * Math.Pow(bar["D"], 3) / 32
		: bar["W"] * bar["D"] * bar["D"] / 6;

	private static Vector2 V(double x, double y) => new((float)x, (float)y);

	private static List<Vector2> Circle(double cx, double cy, double radius, int sides)
		=> Enumerable.Range(0, sides)
			.Select(i => V(cx + radius * Math.Cos(i * 2 * Math.PI / sides), cy + radius * Math.Sin(i * 2 * Math.PI / sides)))
			.ToList();

	/// <summary>A corner coordinate clamped to the grid's reach and snapped to its step.</summary>
	private static double SnapCorner(double v)
		=> Math.Round(Math.Clamp(v, -CornerReach, CornerReach) / CornerStep) * CornerStep;

	private static bool SegmentsCross(Vector2 a, Vector2 b, Vector2 c, Vector2 d) {
		var d1 = Cross(a, b, c);
		var d2 = Cross(a, b, d);
		var d3 = Cross(c, d, a);
		var d4 = Cross(c, d, b);
		// Endpoints lying on the other segment also count as crossing, so outlines that merely
		// touch are refused too.
		if (d1 * d2 < 0 && d3 * d4 < 0) return true;
		return d1 == 0 && OnSegment(a, b, c)
			|| d2 == 0 && OnSegment(a, b, d)
			|| d3 == 0 && OnSegment(c, d, a)
			|| d4 == 0 && OnSegment(c, d, b);
	}

	private static double Cross(Vector2 a, Vector2 b, Vector2 c)
		=> ((double)b.X - a.X) * ((double)c.Y - a.Y) - ((double)b.Y - a.Y) * ((double)c.X - a.X);

	private static bool OnSegment(Vector2 a, Vector2 b, Vector2 p)
		=> Math.Min(a.X, b.X) <= p.X && p.X <= Math.Max(a.X, b.X)
			&& Math.Min(a.Y, b.Y) <= p.Y && p.Y <= Math.Max(a.Y, b.Y);
}
