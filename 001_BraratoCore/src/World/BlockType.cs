using System.IO;
using System.Numerics;

namespace Brarato.Core.World;

/// <summary>
/// One kind of stuff a cell can be made of. Decoded from a block extract.
///
/// The id is a single byte (FORMAT.md §ID SPACE), so the universe holds at most Byte.MaxValue + 1
/// blocks and the authored list stays under Byte.MaxValue.
/// </summary>
public sealed record BlockType
{
    /// <summary>The id it is stored under in a chunk. 0–255 only.</summary>
    public required ushort Id { get; init; }

    /// <summary>Stable snake_case string the source document gave it; the addressing form.</summary>
    public required string Key { get; init; }

    /// <summary>Human-readable name.</summary>
    public required string Name { get; init; }

    /// <summary>How it is modelled — already decoded from its string form.</summary>
    public required BlockKind Kind { get; init; }

    /// <summary>'#RRGGBB' — the colour as the data gave it.</summary>
    public required string Color { get; init; }

    /// <summary>
    /// The sides' colour, when the block reads as colour + texture and the two must differ — the
    /// turf's grass edge, a cobble wall. Null when the sides share Color; <see cref="SideColorRgba"/>
    /// is then Color.
    /// Texture arrives with the appearance surface; Color is what remains until then.
    /// </summary>
    public string? SideColor { get; init; }

    /// <summary>Mass per cubic metre, kg/m³.</summary>
    public required double DensityKgM3 { get; init; }

    /// <summary>
    /// Ashby material index: strength per unit mass, MPa/(kg/m³) — specific strength, a number in
    /// megapascal metres. Tables pair an error with it and the authored value rarely tells; blocks
    /// arrive with the value the tools honour by absence, and the default stands where
    /// the veto named Unset.Inert — not yet dealt with, so it says nothing.
    /// </summary>
    public double Hardness { get; init; } = 1.0;

    /// <summary>
    /// The block a cell like this one sheds, the moment one of its faces stops facing open
    /// sky — the turf's grass becomes the ground under it, and the surface layer is one
    /// metre thick, so that is the ground the cell. Null for blocks that erode no further.
    /// </summary>
    public string? MinedAs { get; init; }

    /// <summary>
    /// What eroding turns a block into when it sheds to more than one place: how much of
    /// it becomes what, the other part going to <see cref="BlockType.MinedAs"/>. Null when
    /// it sheds to exactly one block — the common shape, and the one sedimentary rock
    /// arrives in when it turns sand.
    /// </summary>
    public MinedShare? AlsoMinedAs { get; init; }

    /// <summary>
    /// Minerals the rock holds, the tools the natural-resources-carry-value-to-the-material-level
    /// decision names as what lets a tool draw a mineral out of a block rather than out of a
    /// generator listing.
    ///
    /// Where they come from (docs/DESIGN.md §What the blocks are made of): the one-by-one block-extent
    /// measurements rock-properties.json#resource_sources carries into strength-by-stone-type —
    /// copper bearing limestone bearing 5–200 ppm copper. A mineral appears only where the source
    /// named one; the empty list is most blocks, and says the source recorded nothing, not that
    /// there is nothing.
    /// </summary>
    public IReadOnlyList<string> Minerals { get; init; }

    /// <summary>
    /// Compressive strength, MPa — what the rock will stand, of the same rock at one-by-one
    /// size. AUTHORED but not yet carried: only the sediment carried the two-by-four measurements
    /// (strength-by-stone-type), so rock takes the effective strength
    /// the tools already use (rock-properties.json#wildlife_tools_desired_properties_applied) and
    /// loses the small-block factor those measurements show. Null for what has no rock strength —
    /// the air, a fluid, a fixture, soil — where
    /// the tools use Hardness alone.
    /// </summary>
    public double? StrengthMpa { get; init; }

    /// <summary>
    /// Mohs hardness, what a tool bites against under the blocks-have-grit-hardness decision — a
    /// grain three and a half steps harder than the bit bumps off, one the bit takes but only from
    /// a cell carrying quartz. Null where the source measured no grit hardness, which says nothing
    /// about the block having none.
    /// </summary>
    public double? GritHardness { get; init; }

    /// <summary>
    /// Share of the block's volume those grains make, 0..1 — the lever blocks-have-grit-hardness
    /// points at, carried through where the sources hold the measured value.
    /// </summary>
    public double GritShare { get; init; }

    /// <summary>
    /// a block's resistance to being dug through (tool_digging_resistance) — the shallow block force
    /// check that decides whether the first block is dug, and from what block maintenance tool
    /// breakage is counted. Null where the data
    /// holds no material value: all of the air's kinds, every liquid, the fixtures, and every block
    /// whose material number was not named with a source — the case studies. The tools read
    /// Resistance where the material data carries it and HardnessMpa where it does not, which is
    /// how until_data_carries_tool_digging_resistance_we_will_have_to_use_alternatives reads.
    /// Whether ticks/kgf·s is the right unit is an open question (DESIGN.md §Open Questions).
    /// </summary>
    public double? Resistance { get; init; }

    /// <summary>
    /// roots_and_trunks_decide_viable_structures' presupposition: whether a chunk opening this block's
    /// word
    /// holds loose body — a body distinct from its cell that rules 4 and 5 let free of it. The default
    /// is the grounded reading, which suits opening slots that carry block words and nothing else
    /// yet; the timbered builds of those documents
    /// open trunk slots with the grounded body on top and open the rest loose.
    /// </summary>
    public bool Loose { get; init; }

    /// <summary>
    /// Whether this block's word opens as a trunk (roots_and_trunks_decide_viable_structures): a
    /// body stacked on the one beneath it — certain once down to the slot's floor — to the slot's
    /// height. Nothing reads this yet — the root-to-trunk conversion is undecided and wants the
    /// whole mechanism measured first — so the value rides the decoding ahead of that test.
    /// </summary>
    public bool Trunk { get; init; }

    /// <summary>
    /// roots_and_trunks_decide_viable_structures rule 5's weak units: a loose body of this word
    /// sweeps up
    /// the grounded blocks it laterally touches whose resistance is lower than its integrity. Nothing
    /// reads
    /// it yet — the same undecided conversion as <see cref="BlockType.Trunk"/> — and the value rides
    /// the decoding ahead of that test.
    /// </summary>
    public bool Weak { get; init; }

    /// <summary>
    /// How a block's drawn extent departs from its cell — the
    /// <c>bl2rs_materials.x.block_shapes</c> the blocks integration carries. Updated to the
    /// twelve kinds — the nine authored lowers/steps/slopes shapes and the three turf shapes the
    /// mushroom cap split onto the turf's seven — now that the blocks document has reissued
    /// them: ramps_are_a_first_class_shape the proposed three plus the obtuse wedges, and
    /// the upturned-wedge family. The vectors relocate to <see cref="ShapeCatalogue"/>; the
    /// shape remains the seam between decode and classify, where the prisms decode to a
    /// general slope plane.
    /// </summary>
    public string Shape { get; init; }

    /// <summary>
    /// The grass that <i>overlays</i> the block — drawn green over whatever colour it
    /// has, wherever grass_rules lets it take hold. Only the grass block authors it, `grass`,
    /// and it is what lets grass run on the soil beneath. 0..1, where 1 is covers_fully.
    /// </summary>
    public double Grass { get; init; }

    /// <summary>
    /// Settled loose material coating the top — what `pebbles` (shale_layers) will
    /// carry. Drawn as a grey tone over the surface in proportion to it; the `coverage` carrier
    /// is named no-numbers-until-consumed, so this is the seam it will fill. 0..1.
    /// </summary>
    public double Pebbles { get; init; }

    /// <summary>
    /// The block's own emission, RGB scaled against the ambient the way the frame's light is: what
    /// <c>emission</c> carried converged.emission — the molten rock measured RGB 255, 140, 20
    /// against the sun's 80, 65, 50, and against full sky 16 20 26, the gap the emission has to
    /// cross (atmosphere-opacity-and-air-illumination). A self-light surface takes this as its
    /// radiance — it glows, full stop — and a lit one (the few the stand-in gives a body
    /// glow) adds it at the blend over its own light. Zero — the default, and where the
    /// source left it unset — contributes nothing, which is half the colour-0 nothingness. Each
    /// strikes-model mirror carries it as an RGB vector, which the dark extension had already
    /// decided should become emission (brarato-specific-ontology-is-contamination and
    /// abstraction-is-success): the molten rock's glow was the wanted behaviour
    /// under either reading.
    /// </summary>
    public float Glow { get; init; }

    /// <summary>
    /// Whether entities may build here (blocks_accept_building_as_a_field): the only reading the
    /// architectural kinds authored atop
    /// structural_response gave it, and the default for whatever documents name no such field.
    /// </summary>
    public bool Built { get; init; }

    /// <summary>
    /// Whether the medium flows (blocks_have_position_velocity_and_height): the field's default
    /// where the gas reading
    /// gave it and no document says otherwise.
    /// </summary>
    public bool Moves { get; init; }

    /// <summary>
    /// Whether the model's receivers know this word: the pair round-trip was exact over its first
    /// 254 words (the ninth reading of the block model — docs/VOCABULARY.md), so this is where the
    /// strikes reading's kinds landed everywhere they landed, each word's words on the receiver it
    /// rode. The only field whose default is the negative: a word no receiver knows is
    /// deliberately out, so everything else reports
    /// known. The catalog pass covers the rest.
    /// </summary>
    public bool Modelled { get; init; }

    /// <summary>
    /// Whether the block drapes over the shape beneath it instead of filling it (blocks_have_a_covers_role):
    /// the role the road families took from their suppliants and the role what the strikes model
    /// authored as architectural kinds' covers_shape settings bisect out
    /// into. Nothing reads it yet — the consequence gets its own decision — and the default stands
    /// for every block the sources left unsaid.
    /// </summary>
    public bool Covers { get; init; }

    /// <summary>
    /// The words the strikes model's alongside records named a word by (the
    /// True/Natural flags of the same data a decision vetoed the flags themselves over),
    /// in the form decoding names the same word by. Null for the entries the receivers did not
    /// know — the one empty range (20), the two fire kinds (248, 249), and the 39-entry plant and
    /// beast tail (215–253); the host's resolver, openable against the strikes/architectural
    /// themes' 406 pages, decides those, and the two animal words resolved differently once
    /// (<see cref="ResolvedWords"/>). What this carries is the words already known in their
    /// form, so a decoder might put a value here directly — and does not, until a host decides that
    /// a drawing/texture key belongs in decoded UO data at all (brarato-specific-
    /// ontology-is-contamination). Nothing here reads it yet; the appearance surface
    /// is where it arrives.
    /// </summary>
    public string? Words { get; init; }

    /// <summary>Volume of one block, m³ — a half-metre cube.</summary>
    public const double BlockVolumeM3 = 0.125;

    /// <summary>
    /// kilogram: Volume times density — what a block weighs. DERIVED, not stored: the only two
    /// quantities that vary between blocks are density and hardness, volume is fixed for every
    /// one, and a stored product could only ever agree with them or contradict them.
    /// Value: World.Cell.MassKg over 0.5×0.5×0.5 m³ at the block's density.
    /// Source: derived from DensityKgM3 with BlockVolumeM3, which is fixed (docs/VOCABULARY.md).
    /// </summary>
    public double MassKg => DensityKgM3 * BlockVolumeM3;

    // Members, not the enum's — what the id space means in Brarato.Core and nowhere else.
    // Thirteen read them at once; four already cached, the rest re-tested the enum per
    // query in the hot recursion and renderer.
    public bool IsSolid   => Kind == BlockKind.Solid;
    /// <summary>
    /// Liquid is also counted by IsOpen below, so a liquid block answers true to both. Code that
    /// branches on IsLiquid after IsOpen, or the other way round, must expect the overlap. Solid,
    /// by contrast, is never open.
    /// </summary>
    public bool IsLiquid  => Kind == BlockKind.Liquid;
    /// <summary>
    /// A fixture falls in neither IsDrawnWhole nor IsOpen below. A test that splits cells only by
    /// those two groupings therefore leaves fixtures to a branch of their own.
    /// </summary>
    public bool IsFixture => Kind == BlockKind.Fixture;
    /// <summary>
    /// Foliage is drawn as a whole cell, like solid blocks, but IsSolid is false for it. A check
    /// that means "drawn whole" has to use IsDrawnWhole rather than IsSolid, or foliage drops out.
    /// </summary>
    public bool IsFoliage => Kind == BlockKind.Foliage;

    // Drawn as a whole cell: solid blocks and foliage.
    public bool IsDrawnWhole => Kind is BlockKind.Solid or BlockKind.Foliage;

    // Open to movement and sight: air and liquid.
    public bool IsOpen => Kind is BlockKind.Air or BlockKind.Liquid;

    // The colour parsed once, where Inspector.Resolve read it per query and four renderer passes.
    // Set on the ChunkStore's copy: its receiver is the block the catalogue already holds, and
    // that is where the renderer reaches the colour (brarato-specific-ontology-is-contamination).
    // Base colour before light.
    public Vector4 ColorRgba { get; private init; }

    // SideColorRgba falls back to ColorRgba; SideColor is that fallback's null, so the allocation
    // the property used to take per read is gone.
    public Vector4 SideColorRgba { get; private init; }

    /// <summary>
    /// A copy whose colour fields hold the parsed form of Color/SideColor (this property set). The
    /// one non-internal way in is <c>ChunkStore.Register</c>, which applies it to the catalogue's
    /// own instance; the hand-authored vocabulary keeps the unparsed defaults, as it did.
    /// </summary>
    internal BlockType WithParsedColor()
    {
        // Color is parsed first and on its own, so a malformed base colour throws before SideColor
        // is looked at. Either failure propagates out of this method, and no half-parsed copy is
        // ever returned. The record this is called on keeps its unparsed default fields, because
        // `with` builds a new instance and leaves the receiver unchanged.
        var color = ParseColor(Color);
        // When SideColor is null, the already-parsed base colour is reused, so SideColorRgba
        // equals ColorRgba and the string is parsed only once. Vector4 is a struct, so the two
        // fields hold independent copies of the same four numbers. The private init setters can be
        // assigned here only because this expression sits inside the record itself.
        return this with { ColorRgba = color, SideColorRgba = SideColor is null ? color : ParseColor(SideColor) };
    }

    // Alpha defaults to 1 when the form is #RRGGBB.
    private static Vector4 ParseColor(string hex)
    {
        // Only two forms get past this check: a leading '#' followed by six or eight characters.
        // Anything else, the empty string included, throws InvalidDataException here and never
        // reaches the slicing below, so AsSpan(start, 2) can't run past the end. A null string
        // throws NullReferenceException on Length before the message is built. The check doesn't
        // look at the digits themselves. A non-hex character such as "#GG0000" gets through it and
        // fails inside int.Parse with a FormatException, so callers that catch only
        // InvalidDataException won't see that case.
        if (hex.Length is not (7 or 9) || hex[0] != '#')
            throw new InvalidDataException($"'{hex}' is not a colour in the form #RRGGBB or #RRGGBBAA.");
        // Each channel is two characters read as one base-16 byte and scaled from 0..255 into
        // 0..1. The invariant culture keeps the parse independent of the machine's regional
        // settings. For example, "#FF8000" gives red FF = 255 → 1.0, green 80 = 128 → about 0.502,
        // and blue 00 → 0.0. Since two hex digits top out at FF, no channel can come out above 1.
        float Channel(int start) => int.Parse(hex.AsSpan(start, 2),
            System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture) / 255f;
        // The offsets 1, 3, 5 and 7 skip the '#' and step two characters per channel. Alpha is
        // read only from the nine-character form; the seven-character form is fully opaque. For
        // example, "#FF800080" has alpha 80 = 128 → about 0.502, while "#FF8000" has alpha 1.
        return new Vector4(Channel(1), Channel(3), Channel(5), hex.Length == 9 ? Channel(7) : 1f);
    }
}
