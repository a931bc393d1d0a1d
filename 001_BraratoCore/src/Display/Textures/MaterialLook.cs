using System.Linq;

namespace Brarato.Core.Display.Textures;

/// <summary>
/// What a territory's ground looks like (<see cref="MaterialKind"/>), as drawn into a tile's shaded
/// shell. The parts: PER-KIND PHOTO (a top view, a side view, each only where that view is its own),
/// a touch more or less LIGHT (<see cref="Tone"/>), the world's CODE MARKS where it has them
/// (<see cref="CodeLayer"/>), where the RIPPING ran (<see cref="Cut"/>), the FAMILY of 3-D figures the
/// pictures are ALIGNED to — figures of PLAYER SPACE, built stone statues or spawned monsters
/// (<see cref="Family"/>; the ground itself is not a figure) and a PICTURE MATERIAL CLASS
/// (<see cref="MaterialClass"/>, which rides a kind's spec as <see cref="SpecSliver.Surface"/>) sitting
/// ON TOP: under an equipped world close-up the world pictures are PIXELS (<see cref="LaidOver"/> —
/// shaded and lit over, rips and dyeing included), otherwise the class's recipe makes the rhythm.
/// A picture's rhythm plays against the metal within its own pixels, not in code scalars
/// (<c>article/close-up-photo-choice</c>): the faces surround while lit (and stones, which have no
/// world faces, surround UNCONDITIONALLY), and STEPPED colour is a QUANTIZE the class cuts into its
/// tone — soft at a distance on its own pictures, never the land's, and STRONGER at a glance
/// (<c>QuantizeGround</c>) on an equipped close-up's pixels; outside that hand shader the quantize
/// falls back to a plain shading-reduction.
/// Not everything may carry a named picture: a SEEN SURFACE shows what IS, a READING does not, so
/// some managers name an empty <see cref="TopPhoto"/>/<see cref="SidePhoto"/> — the bundle's whole
/// SURFACE / READING divide, including when that divide falls across a KIND's own views (LAND's
/// side in the stratification was a tuned READING while its top was the seen ground). Each import is
/// a PICTURE: its ORIENTATION rides the import (top views baked 180 degrees for upright seams, side
/// views baked 90 for the anticlockwise turn) and its mean COLOUR PARITY is measured from the image
/// itself. The silhouette's tiled fill — a TOP fill across the physics hexagon, a SIDE fill across a
/// contact ELEVATION's quads — lets a bottom rim step. Invariants: each close-up family paints its own
/// view on its own bundle slot (top→TOP, sides→SIDE); the <b>fill</b> RIDES alongside the look record
/// (<c>GroundFills.TopFill</c>/<c>SideFill</c>) — a top fill is by construction a TOP picture under the
/// look baker's hand-drawn-only orientation filter, a side fill a SIDE one — so a hex index past the
/// records keeps the ground IT was laid for; and both still evaluate to nothing under the time-based
/// draw, which has no settled per-contact ground.
/// </summary>
/// <param name="TopPhoto">This kind's photographed TOP view (null: the kind has no real top
/// photo — or, for a reading's author, the top is withheld exactly as it is for reader and decoy
/// alike).</param>
/// <param name="SidePhoto">This kind's photographed SIDE view.</param>
/// <param name="CodeLayer">The world's code marks sit where the kind's transfers fall. Manufactured
/// matter only.</param>
/// <param name="Cut">Where the cut ran, none if it did not.</param>
/// <param name="Family">The figure family the pictures' rendered-world parities ALIGN to
/// (<c>AlignTopParity</c>/<c>SideFlip</c>), none when the pictures state their parity themselves and
/// sit higher — two recessions of the colour, which KEEPS the full under-a-world rips. Every ground
/// kind carries a picture's class now (<c>article/the-sorts</c>): clay and grass glow (the world
/// cue), a road's a featureless colour.</param>
/// <param name="Tone">The colour's lightness scalar — multiplied through the pictures
/// exactly as before their recolour (a metal ground glows a tone or so lighter). 1 is the recoloured
/// picture itself; the picture's recipe, the fill and the settled line colour are its own
/// (<structure cutover-superseded> tuned a flat fill
/// at this place, <c>source=ground-textures</c> LOOK_STRENGTH/SHADOW_SOFTNESS; the settled pass
/// supersedes the fill at the READ end and the recipe at the WRITE end —
/// <c>article/settled-focus-light-on-close-up-surfaces</c>).</param>
public sealed record MaterialLook(
    string? TopPhoto,
    string? SidePhoto,
    bool CodeLayer,
    CutKind? Cut,
    CloseUpFamily? Family,
    float Tone = 1f)
{
    /// <summary>The kind's photograph, if this kind paints one — top or side view alike (a side
    /// import is baked onto its bundle's SIDE slot). A photographed kind alone does not get the WORLD
    /// multiply-over: grass is photographed yet carries no CodeLayer, short-grass 0.
    /// Consumers building the unpainted colour look this away (the LOD-sprite bake,
    /// <c>article/lod-sampling-contrast</c>).</summary>
    public bool Photographed => TopPhoto is not null || SidePhoto is not null;

    /// Whether close-up already multiplies the photo with its own colour-based code layer. That is the KIND's
    /// each-close-up-layers-once line — <c>Layered</c>/<c>TotalsLayered</c> — which a material kind
    /// never carries (<c>article/two-dye-languages-frames-and-the-layer#the-photographed-kinds-one-dye</c>)
    /// and LAND does (<c>source=transfers</c>). A GROUND SLIVER never sets this: its per-kind carrying
    /// rides the cache RESIDENCY flag <c>ReadingStratum.LaidOver</c> — an import laid over a world
    /// close-up reaches the world's carrying at every loaded hex (pixel-dyed VISIBILITY,
    /// <c>article/the-paint#section-10</c>, <invariant>data=close-up-family-per-piece</invariant>,
    /// <c>article/one-bundle-telling-both-streets#the-twin-is-a-stratum-the-world-is-another</c>).
    public bool LaidOver => Photographed && CodeLayer;

    /// <summary>The colour's per-kind phase — <c>0.6 + phase × 0.8</c> multiplied through the
    /// colour before shading, the grass-line law (<c>source=ground-textures</c>
    /// PHASE: 0.6–1.4). 1 leaves the colour untouched.</summary>
    public float Variation { get; init; }

    /// <summary>Rotation + mirroring — the tell drawn UP: the pictures' alignment is an
    /// EVEN-TILING invariant (<structure tiling-invariant-moves-up>) — meeting pictures align only
    /// along their layer's own axis, which is false EARTH grass and the world's clay rips alike.
    /// NONE tiles by its kind's coordinate contract (the grass-line law; land and the world rips);
    /// <see cref="StableInvariant"/> turns the alignment on along each kind's stated grid
    /// (<c>article/stableinvariant-tiling</c>).</summary>
    public TextureTiling Tiling { get; init; }

    /// <summary>The picture's far-distance recession — the metallic layers' cue: past the
    /// fine strand's detail limit the high strands start drowning (<c>article/sheet-gloss</c>), and
    /// the crossing point flinches nearer the camera on the metal-forward kinds
    /// (<c>article/relief-view</c>, <c>article/close-up-texture-v2</c>). 0 for the readable
    /// non-metallic set: stone holds surrounding at distance on its own lit vapour, and metal keeps
    /// its true 0.1-ish recession on its own faces (the relief-view close-up); grass, land, soil and
    /// short grass flat-look ships.</summary>
    public float FarBlend { get; init; }

    /// The pieces' own SLIDE — each plate facing the camera is planted at a vertex-hashed share of
    /// the image (<c>article/texture-pieces-arrive-turned#article</c>). Setting pictures only:
    /// grass's detail variation is its CONTACT vapour, and land's a colour phase.
    public bool PieceSlide { get; init; }

    /// The faces-facing restraint — the top faces show their own cut of the picture rather than
    /// more of the same rhythm. Setting pictures only (<c>article/texture-pieces-arrive-turned#article</c>).
    public bool Turned { get; init; }

    /// Whether the picture's own surround ramp runs wide (setting) — LAND's fade is NARROW so its
    /// texture holds across the read picture's width, close AND around the curve:
    /// the 20%-band gravity closes the surround curve onto its ~0.68 in-game ceiling
    /// (<c>article/surround-balance</c>), past the hundred-voice section's disputed reading.
    public bool SoftEdges { get; init; }

    /// The colour's realized Cook-Torrance roughness without a photo — violet and soft matte stone
    /// at 0.95, matte clay at 0.9, soft earth metal clash, the uniform show variations
    /// (<c>article/sheet-gloss#appendix-effect-strengths</c>, "where each sheet rides the colour's
    /// roughness"). Fresh droop wins above this.
    public float Roughness { get; init; } = 1f;

    /// The colour's metallic value without a photo — REGULAR hull's base 0.09, NATURAL tilt's
    /// 0.06 (<c>source=appendix-b</c>), so the fresh horizontal tier has something to droop and the
    /// sideways earth clash seats. Photographed colours ride their picture's class.
    public float Metal { get; init; }

    /// The colour's realized Charlie sheen scalar (<c>article/the-sorts#section-4</c>): matte stone's
    /// velvet, clay's 0.2 terracotta speckle seat, the show variations 0.35.
    public float Sheen { get; init; } = 0.5f;

    /// The colour's realized clearcoat weight (<c>article/the-sorts#section-4</c>): the metals' sheet
    /// gloss, the droop on POLISHED, the fresh band's own light on WARM.
    public float GlossMetal { get; init; }

    /// The SILHOUETTE's lower-rim tier — the "(3) damp" component: a flat drop in the ELEVATION (2-D)
    /// spec's gloss-mask tiers down where the pyramid's fill still shows its own rim
    /// (<structure#planned-middle-layer>; grass how-it-looks mid-life, the negotiated tight band over
    /// the calm hull: "the looked one (the damp)"). A contact lift raised ON TOP of <see cref="Tone"/>, so
    /// LAND stays exempt by its ZERO tone lift exactly as before (the side kinds' own luminance
    /// pass). 0.18 runs entry 40's moss 0.8×0.25=0.2 finding at soil's 1.3 luma — the rim reads dark, as
    /// tuned.
    public bool Damp { get; init; }

    /// The silhouette's translucency scalar (<c>article/snow#section-4</c>): the snow canopy's thin-cover
    /// show-through, which drops <see cref="SpecSliver.GlossShow"/> too so the drawn side glows where the
    /// cover is thinnest.
    public float Translucency { get; init; }

    /// The photographed views' rhythm floor — how rough the matte photographs read wherever the
    /// picture is the surface, separate from <see cref="Roughness"/> (<c>article/metallic-ground-kinds#the-picture-params</c>).
    /// 1 everywhere but SOFT EARTH and the decay kinds, whose photos are the plainest.
    public float PhotoRoughness { get; init; }

    /// Lit close-up surfaces show the authored per-kind MARKS: white blooms clamped inside the silhouette
    /// (<c>article/the-paint#section-10</c>, "a bloom glows AROUND the overlay's dark code"). Material
    /// GROUND kinds need their palette-covered break points there too — the close-up is the dominant,
    /// top-down read and must honour <c>GroundKind.MarkColour</c> like land does
    /// (<invariant>data=close-up-marks-each-kind</invariant>). Mushroom's quantized caps carry definite dots,
    /// holly's pale berries, earth's eleven flecks and barnacles its pale grains; oil keeps no marks.
    public bool Marks { get; init; }

    /// Whether close-up adds the sparse directional roll-off glint. Mushroom, holly and barnacle matter close up
    /// as spawned colour from <see cref="Whimsies"/>, distant LOD baking, and the realm's pixel-read
    /// stratification — the ELEVATION question: the earth's speckled quarter keeps the glint clean (the
    /// exterior-eye lesson — speckles are the kind's pattern, not glances), oil's heavier glint is the
    /// kind's studio.
    public bool Glints { get; init; }
}
