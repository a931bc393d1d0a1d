/*
 * Simulates a forge in which burning fuel heats one forge body, and that heat passes on to pieces
 * in three fire slots and a warming plate, while a piece on the anvil cools toward ambient. A
 * caller drives time with Step, keeps the bellows going with Pump, and moves pieces with PutIn,
 * ToAnvil, ToForge and Take. The anvil piece is worked with Hammer or Quench, and each change
 * replaces the SmithyPiece record with a modified copy. Products go to the Done inventory and to a
 * queue of SmithyWork records, and messages go to an event queue. TakeFinished and TakeEvents
 * drain these two queues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Chemistry;
using Brarato.Core.Elements;
using Brarato.Core.Items;

namespace Brarato.Core.Stations;

/// <summary>
/// A smithy: a forge with a bellows on it, the fire inside it, and the metal
/// worked on an anvil — from a bar to a sound part, a sheet, a pan or a
/// kettle, wire drawn out through a draw plate, and quenching and tempering.
/// </summary>
public sealed class Smithy(ItemChemistry chemistry, double ambientC = 20)
{
    /// <summary>
    /// Ambient is the floor of every temperature clamp and the starting temperature of each new
    /// piece.
    /// </summary>
    private readonly double _ambientC = ambientC;

    public const double FuelCapacityKg = 30;
    /// <summary>
    /// With natural draught alone the fire burns 0.004 × 0.75 = 0.003 kg per second across all
    /// fuels, and 0.005 kg per second with the bellows going.
    /// </summary>
    public const double BurnKgPerSecond = 0.004;
    public const double NaturalDraught = 0.75;
    public const double BellowsDraught = 0.5;
    /// <summary>
    /// Heat loss at a forge temperature of 1000 °C with 20 °C ambient is 80 × 980 / 1000 = 78.4 kJ
    /// per second, which cools the 3 kJ/K body by about 26 K per second.
    /// </summary>
    public const double LossWattsPerKelvin = 80;
    public const double BodyKjPerKelvin = 3;
    /// <summary>
    /// Below this temperature, Light needs a fuel that chars. Once lit, the forge temperature is
    /// raised to at least this value.
    /// </summary>
    public const double KindlingC = 300;
    /// <summary>
    /// Places 0 to 2 are fire slots and place 3 is the plate. Place 4 names the anvil, whose piece
    /// is kept in Anvil, not in the array.
    /// </summary>
    public const int FireSlots = 3;
    public const int PlatePlace = 3;
    public const int AnvilPlace = 4;
    public const double MaxBarKg = 10;
    public const double PlateC = 400;
    public const double PlateCPerSecond = 4;
    /// <summary>
    /// These time constants are scaled by the cube root of the piece mass. An 8 kg piece gets 40 s
    /// in the fire and 180 s on the anvil.
    /// </summary>
    public const double FireSeconds = 20;
    public const double AnvilSeconds = 90;
    /// <summary>
    /// A strike's cooling is divided by the cube root of the mass, so an 8 kg piece loses 3 °C per
    /// strike.
    /// </summary>
    public const double StrikeCoolsC = 6;
    public const double CrackChance = 0.25;
    public const double BurnChance = 0.3;
    public const double HaldAnvilStrike = 1.5;
    /// <summary>
    /// The strikes needed to hammer a part sound are the rounded product of this and the part
    /// length, clamped to 6..60. A 25 cm part needs 15 strikes, and a 5 cm part needs 3, which is
    /// raised to 6.
    /// </summary>
    public const double StrikesPerCm = 0.6;
    public const int FewestStrikes = 6;
    public const int MostStrikes = 60;
    public const int SheetStrikes = 30;
    public const int SoftSheetStrikes = 20;
    public const int PanStrikes = 25;
    public const int PlateStrikes = 15;
    public const int WirePulls = 10;
    public const double DrawPlateKg = 1;
    /// <summary>
    /// A bar loses this fraction of its mass on each strike that burns it.
    /// </summary>
    public const double BurnLoss = 0.02;
    /// <summary>
    /// Between these two heats the chance to harden rises linearly. At 730 °C it is (730 − 700) /
    /// 60 = 0.5, and from 760 °C hardening is certain.
    /// </summary>
    public const double QuenchFromC = 700;
    public const double QuenchFullC = 760;
    public const double QuenchedC = 30;
    public const double BrineSaltKg = 5;
    public const double OilNeededKg = 20;
    public const double OilTubKg = 40;
    public const double OilBurntPerKg = 0.1;
    /// <summary>
    /// These thresholds are percentages of Dv in the metal's mix, as returned by
    /// MetalMix.PercentOf.
    /// </summary>
    public const double AlwaysCracksDravon = 2;
    public const double WaterCracksDravon = 1.2;
    public const double WaterCrackChance = 0.2;
    public const double BrineCrackChance = 0.1;
    public const int MadeKept = 5;
    public const int SeenKept = 8;
    public const string Salt = "rock_salt";
    public const string DrawPlateItem = "draw_plate";

    private const string Hald = "hald";
    private const string Rudane = "rudane";
    private const string Dravon = "Dv";
    private const double Epsilon = 1e-6;

    /// <summary>
    /// Oil item keys that the oil tub accepts. OilKg is their summed mass.
    /// </summary>
    public static readonly IReadOnlyList<string> Oils = ["ooze_heavy", "ooze_lamp"];

    private readonly SmithyPiece[] _places = new SmithyPiece[4];
    /// <summary>
    /// Messages gathered since the last TakeEvents.
    /// </summary>
    private readonly List<string> _events = new();
    private readonly List<SmithyWork> _finished = new();
    /// <summary>
    /// Recent products, newest first, capped at MadeKept by Remember.
    /// </summary>
    private readonly List<ItemAmount> _made = new();
    /// <summary>
    /// Cache for MetalOf, keyed by metal item key, kept for the life of the smithy.
    /// </summary>
    private readonly Dictionary<string, Metal> _metals = new(StringComparer.Ordinal);
    /// <summary>
    /// Seconds of bellows left. Pump sets at most 1 and Step counts it down, so the bellows must be
    /// pumped again and again to keep the extra draught.
    /// </summary>
    private double _pumpLeft;
    /// <summary>
    /// Say drops a message equal to this one. The field is cleared whenever the anvil piece
    /// changes, so a new piece can repeat a message.
    /// </summary>
    private string _lastSaid = "";

    /// <summary>
    /// Step and Restore clamp this forge body temperature to ambient..1950 °C.
    /// </summary>
    public double TemperatureC { get; private set; } = ambientC;

    public bool Lit { get; private set; }

    public bool Pumping => _pumpLeft > 0;

    public string Status { get; private set; } = "Cold";

    public Inventory Fuel { get; } = new();

    public Inventory Tubs { get; } = new();

    public Inventory Done { get; } = new();

    public IReadOnlyList<SmithyPiece> Places => _places;

    public SmithyPiece Anvil { get; private set; }

    public AnvilWork Work { get; set; } = AnvilWork.Sound;

    public string Worker { get; set; } = "";

    public bool DrawPlate { get; private set; }

    public double SaltKg => Tubs.MassOf(Salt);

    public double OilKg => Oils.Sum(Tubs.MassOf);

    public IReadOnlyList<ItemAmount> Made => _made;

    /// <summary>
    /// Progress shows only when the anvil piece was last worked for the selected Work. After
    /// switching Work this reads 0, and Hammer restarts from 0 too.
    /// </summary>
    public double Strikes => Anvil is { } piece && piece.Work == Work ? piece.Progress : 0;

    public int? StrikesNeeded => Anvil is { } piece ? StrikesFor(piece, Work) : null;

    private ItemRegistry Items => chemistry.Items;

    /// <summary>
    /// Returns null for any medium other than these three.
    /// </summary>
    public static string MediumWords(QuenchKind quench) => quench switch
    {
        QuenchKind.Water => "water",
        QuenchKind.Brine => "brine",
        QuenchKind.Oil => "Ooze oil",
        _ => null,
    };

    /// <summary>
    /// The fire slots are named slotN. PlaceNamed reverses this only for 0 to 2, so PlaceName(7)
    /// gives "slot7", which PlaceNamed maps to null.
    /// </summary>
    public static string PlaceName(int place) => place switch
    {
        PlatePlace => "plate",
        AnvilPlace => "anvil",
        _ => FormattableString.Invariant($"slot{place}"),
    };

    public static int? PlaceNamed(string name) => name switch
    {
        "slot0" => 0,
        "slot1" => 1,
        "slot2" => 2,
        "plate" => PlatePlace,
        "anvil" => AnvilPlace,
        _ => null,
    };

    /// <summary>
    /// Fuel must be registered, of Fuel kind, have no Chains, and have a positive heating value in
    /// the chemistry data.
    /// </summary>
    public bool IsFuel(string item) =>
        Items.Contains(item)
        && Items[item] is { Kind: ItemKind.Fuel, Chains: null }
        && chemistry[item].HeatingMjPerKg > 0;

    public bool IsPiece(string item) => IsPiece(Items, item);

    /// <summary>
    /// A piece is either a Part that is not Reading, made of a registered metal-class material that
    /// has a mix, or a Metal item that has a mix.
    /// </summary>
    public static bool IsPiece(ItemRegistry items, string item)
    {
        if (!items.Contains(item))
            return false;
        return items[item] switch
        {
            { Kind: ItemKind.Part, Reading: false, MadeOf: { } metal } =>
                items.Contains(metal) && items[metal].Material?.Class == "metal" && items.MixOf(metal) is not null,
            { Kind: ItemKind.Metal } type => items.MixOf(type.Key) is not null,
            _ => false,
        };
    }

    /// <summary>
    /// Routes an item to the fire, brine tub, oil tub or draw-plate fitting, and otherwise into a
    /// forge place. It returns the kilograms accepted and a message, which is null on success. The
    /// amount accepted can be less than asked for: with 10 kg of fuel already in, a request for 25
    /// kg accepts 20.
    /// </summary>
    public (double, string) PutIn(string item, double kg, int place = -1)
    {
        // Unknown items, non-finite amounts and amounts at or below Epsilon are refused.
        if (!(Items.Contains(item) && double.IsFinite(kg)) || kg <= Epsilon)
            return (0, "There's nothing to put in.");

        if (IsFuel(item))
        {
            double room = FuelCapacityKg - Fuel.TotalKg;
            return room <= Epsilon
                ? (0, FormattableString.Invariant($"The fire holds no more fuel: {FuelCapacityKg:0} kg at most."))
                : (Added(Fuel, item, Math.Min(kg, room)), null);
        }
        if (item == Salt)
        {
            double room = BrineSaltKg - SaltKg;
            return room <= Epsilon
                ? (0, "The brine tub has all the salt it takes.")
                : (Added(Tubs, item, Math.Min(kg, room)), null);
        }
        if (Oils.Contains(item))
        {
            double room = OilTubKg - OilKg;
            return room <= Epsilon
                ? (0, FormattableString.Invariant($"The oil tub is full: {OilTubKg:0} kg."))
                : (Added(Tubs, item, Math.Min(kg, room)), null);
        }

        ItemType type = Items[item];
        // A whole draw plate is taken in and sets DrawPlate for good. No piece is placed.
        if (item == DrawPlateItem)
        {
            if (DrawPlate)
                return (0, "This smithy has its draw plate.");
            if (kg < type.UnitKg - Epsilon)
                return (0, "There's no whole draw plate to fit.");
            DrawPlate = true;
            Say("The draw plate is fitted to the forge for good.");
            return (type.UnitKg, null);
        }
        if (!IsPiece(item))
            return (0, "That doesn't go in a smithy: fuel goes on the fire, metal and metal parts in it, and salt crust or Ooze oil in the tubs.");

        // A negative place picks the first empty fire slot. An explicit place may be the plate (3)
        // but not the anvil.
        int slot = place < 0 ? FreeFireSlot() : place;
        if (slot < 0)
            return (0, "The fire is full: move a piece out first.");
        if (slot > PlatePlace)
            return (0, "There's no such place in the forge.");
        if (_places[slot] is not null)
            return (0, "There's a piece there already.");

        // A part always enters whole at its UnitKg. A bar is capped at MaxBarKg, so asking to put
        // in 14 kg of bar accepts 10.
        double pieceKg = type.Kind == ItemKind.Part ? type.UnitKg : Math.Min(kg, MaxBarKg);
        if (type.Kind == ItemKind.Part && kg < type.UnitKg - Epsilon)
            return (0, "Only a whole part goes in.");

        // A new piece starts at ambient, with its peak temperature also at ambient.
        _places[slot] = new SmithyPiece(item, pieceKg, _ambientC, _ambientC);
        return (pieceKg, null);
    }

    /// <summary>
    /// Removes from the first of Done, Fuel and Tubs that holds the item. Forge and anvil pieces
    /// are reached only through Take. It returns a default stack when no store holds the item.
    /// </summary>
    public ItemStack TakeOut(string item, double kg)
    {
        foreach (Inventory store in new[] { Done, Fuel, Tubs })
        {
            if (store.MassOf(item) > Epsilon)
                return store.Remove(item, kg);
        }
        return default;
    }

    /// <summary>
    /// Removes the piece at a place and returns it, or returns null for an empty or invalid place.
    /// A piece leaving the forge passes through Off, so heat from the plate can temper it. A piece
    /// that was Worked is filed as a SmithyWork turning its input into its present item.
    /// </summary>
    public SmithyPiece Take(int place)
    {
        SmithyPiece piece;
        if (place == AnvilPlace)
        {
            piece = Anvil;
            Anvil = null;
            _lastSaid = "";
        }
        else if (place is >= 0 and <= PlatePlace && _places[place] is { } inForge)
        {
            _places[place] = null;
            piece = Off(inForge);
        }
        else
        {
            return null;
        }

        if (piece is not null && piece.Worked)
            File(piece, [Amount(piece.In, piece.InKg)], [Amount(piece.Item, piece.Kg)]);
        return piece;
    }

    public string ToAnvil(int place)
    {
        if (Anvil is not null)
            return "There's a piece on the anvil already.";
        // Only places 0 to 3 can feed the anvil.
        if (place is < 0 or > PlatePlace || _places[place] is not { } piece)
            return "There's no piece there.";

        _places[place] = null;
        // Off applies any temper earned from the peak temperature reached in the forge.
        Anvil = Off(piece);
        _lastSaid = "";
        return null;
    }

    /// <summary>
    /// Puts the anvil piece back into a forge place unchanged. It returns null on success, or a
    /// message.
    /// </summary>
    public string ToForge(int place = -1)
    {
        SmithyPiece piece = Anvil;
        if (piece is null)
            return "There's nothing on the anvil.";

        int slot = place < 0 ? FreeFireSlot() : place;
        if (slot < 0)
            return "The fire is full: move a piece out first.";
        if (slot > PlatePlace)
            return "There's no such place in the forge.";
        if (_places[slot] is not null)
            return "There's a piece there already.";

        _places[slot] = piece;
        Anvil = null;
        _lastSaid = "";
        return null;
    }

    public bool Light()
    {
        // && binds tighter than ||, so lighting fails when there is no fuel, or when the forge is
        // below KindlingC and no fuel chars.
        if (Fuel.TotalKg <= Epsilon
            || TemperatureC < KindlingC && !Fuel.Entries.Any(e => chemistry[e.Item1].Chars))
            return false;

        Lit = true;
        TemperatureC = Math.Max(TemperatureC, KindlingC);
        return true;
    }

    /// <summary>
    /// Keeps the longer of the remaining and requested pump times. The request is clamped to 0..1
    /// s, and a non-finite request counts as 0.
    /// </summary>
    public void Pump(double seconds) =>
        _pumpLeft = Math.Max(_pumpLeft, Math.Clamp(double.IsFinite(seconds) ? seconds : 0, 0, 1));

    /// <summary>
    /// Returns null when the anvil piece can take the given work, or otherwise the reason it
    /// cannot. Hammer checks this before every strike.
    /// </summary>
    public string Barred(AnvilWork work)
    {
        SmithyPiece piece = Anvil;
        if (piece is null)
            return "Put a piece on the anvil first.";

        ItemType type = Items[piece.Item];
        switch (work)
        {
            case AnvilWork.Sound:
                // Only a part whose finish is still AsCast can be hammered sound.
                return type is { Kind: ItemKind.Part, Finish: { } finish }
                    ? finish.Soundness switch
                    {
                        Soundness.AsCast => null,
                        Soundness.Sound => "It has been hammered sound already.",
                        _ => "It's flawed: no hammering makes it sound now.",
                    }
                    : "Only a cast part is hammered sound.";

            case AnvilWork.Sheet:
                // A sheet needs a Metal bar whose sheet part is registered, and at least that
                // sheet's UnitKg of bar.
                if (type.Kind != ItemKind.Metal || !Items.Contains(ItemRegistry.PartKey("sheet", type.Key)))
                    return "A sheet is hammered out of a bar of metal.";
                double sheetKg = Items[ItemRegistry.PartKey("sheet", type.Key)].UnitKg;
                return piece.Kg < sheetKg - Epsilon
                    ? FormattableString.Invariant($"A sheet of it takes {sheetKg:0.##} kg; the bar is {piece.Kg:0.##} kg.")
                    : null;

            case AnvilWork.Pan:
                // A pan or kettle needs a sheet of Hald or Rudane that weighs at least as much as
                // the vessel made from it.
                if (type is not { Kind: ItemKind.Part, Shape: "sheet", MadeOf: Hald or Rudane })
                    return "A pan is raised from a sheet of grey or reddish metal.";
                return type.UnitKg < Items[VesselOf(type.MadeOf)].UnitKg - Epsilon
                    ? "This sheet is too thin to raise a pan from."
                    : null;

            case AnvilWork.Wire:
                if (!DrawPlate)
                    return "Wire is drawn through a draw plate: make one here first.";
                return type is { Kind: ItemKind.Part, Shape: "rod", MadeOf: Hald or Rudane }
                    ? null
                    : "Wire is drawn from a rod of grey or reddish metal.";

            case AnvilWork.Plate:
                // A draw plate can be made only while none is fitted, and only from the Hald bar
                // weighing at least 1 kg.
                return DrawPlate ? "This smithy has its draw plate."
                    : piece.Item != Hald ? "A draw plate is made from a bar of grey metal."
                    : piece.Kg < DrawPlateKg - Epsilon
                        ? FormattableString.Invariant($"A draw plate takes {DrawPlateKg:0} kg; the bar is {piece.Kg:0.##} kg.")
                        : null;
        }
        return "There's no such work.";
    }

    /// <summary>
    /// Any work other than the four named ones, Wire included, needs WirePulls.
    /// </summary>
    public int StrikesFor(SmithyPiece piece, AnvilWork work) => work switch
    {
        AnvilWork.Sound => Math.Clamp(
            (int)Math.Round(StrikesPerCm * LengthCm(piece.Item), MidpointRounding.AwayFromZero),
            FewestStrikes, MostStrikes),
        AnvilWork.Sheet => MetalOf(piece.Item).WorkableCold ? SoftSheetStrikes : SheetStrikes,
        AnvilWork.Pan => PanStrikes,
        AnvilWork.Plate => PlateStrikes,
        _ => WirePulls,
    };

    /// <summary>
    /// Strikes once, judging the heat the piece had before the blow. Below LowC, a cold-workable
    /// metal still progresses, while any other metal has a 25% chance to crack and otherwise does
    /// not move. Above HighC the strike has a 30% chance to burn, and a failed burn roll falls
    /// through to normal progress. Progress is 1 per strike, or 1.5 on the hald anvil. The method
    /// returns null after every strike, failed ones included.
    /// </summary>
    public string Hammer(Random rolls, bool haldAnvil)
    {
        SmithyPiece piece = Anvil;
        if (piece is null)
            return "There's nothing on the anvil.";
        string barred = Barred(Work);
        if (barred is not null)
            return barred;

        Metal metal = MetalOf(piece.Item);
        double heat = piece.TemperatureC;
        double strike = haldAnvil ? HaldAnvilStrike : 1;
        double progress = piece.Work == Work ? piece.Progress : 0;
        piece = piece with
        {
            TemperatureC = Math.Max(_ambientC, heat - StrikeCoolsC / Math.Cbrt(piece.Kg)),
            Work = Work,
            Strikes = piece.Strikes + 1,
            LowC = Math.Min(piece.LowC ?? heat, heat),
            HighC = Math.Max(piece.HighC ?? heat, heat),
            Hands = WithWorker(piece.Hands),
        };

        Soundness flaw = Soundness.AsCast;
        if (heat < metal.LowC)
        {
            if (metal.WorkableCold)
            {
                piece = piece with { Cold = true };
                progress += strike;
            }
            else if (rolls.NextDouble() < CrackChance)
            {
                flaw = Soundness.Cracked;
                piece = Said(piece, "It cracked when struck " + GlowAt(heat) + "."
                    + (Work == AnvilWork.Sound ? " The crack stays." : " It has to be worked again from the start."));
            }
            else
            {
                piece = Said(piece, "It rang dully and hardly moved.");
            }
        }
        else if (heat > metal.HighC && rolls.NextDouble() < BurnChance)
        {
            flaw = Soundness.Burnt;
            piece = Said(piece, "Sparks spit from it: it's burning.");
            // Only bars lose mass when burnt. Parts keep their unit mass.
            if (Items[piece.Item].Kind == ItemKind.Metal)
                piece = piece with { Kg = piece.Kg * (1 - BurnLoss) };
        }
        else
        {
            progress += strike;
        }

        // During a Sound job, a flaw turns a finished part into its cracked or burnt item and ends
        // the work. In other jobs a flaw only wipes the progress.
        if (flaw != Soundness.AsCast)
        {
            piece = piece with { Flaw = flaw };
            if (Work == AnvilWork.Sound && Items[piece.Item].Finish is { } finish)
            {
                piece = piece with
                {
                    Item = Items.FinishedOf(piece.Item, finish with { Soundness = flaw, ColdWorked = false }) ?? piece.Item,
                    Work = null,
                    Progress = 0,
                };
            }
            else
            {
                piece = piece with { Progress = 0 };
            }
            Anvil = piece;
            return null;
        }

        Anvil = piece with { Progress = progress };
        // Reaching the needed strikes completes the work at once through Finish.
        if (progress >= StrikesFor(piece, Work) - Epsilon)
            Finish(Anvil);
        return null;
    }

    /// <summary>
    /// Quenches the anvil piece once the chosen tub holds enough. An oil quench burns 0.1 kg of oil
    /// per kg of piece. The piece drops to 30 °C. A hardened piece's peak temperature resets to 30
    /// °C, so tempering on the plate then counts from that quench.
    /// </summary>
    public string Quench(QuenchKind medium, Random rolls)
    {
        SmithyPiece piece = Anvil;
        if (piece is null)
            return "There's nothing on the anvil to quench.";

        switch (medium)
        {
            case QuenchKind.Water:
                break;
            case QuenchKind.Brine:
                if (SaltKg < BrineSaltKg - Epsilon)
                    return FormattableString.Invariant($"The brine tub needs {BrineSaltKg:0} kg of grey-white salt crust in it.");
                break;
            case QuenchKind.Oil:
                if (OilKg < OilNeededKg - Epsilon)
                    return FormattableString.Invariant($"The oil tub needs {OilNeededKg:0} kg of thick brown or pale yellow oil in it.");
                break;
            default:
                return "Quench it in water, brine or Ooze oil.";
        }

        if (medium == QuenchKind.Oil)
            BurnOil(OilBurntPerKg * piece.Kg);

        double heat = piece.TemperatureC;
        MetalMix mix = MetalOf(piece.Item).Mix;
        // When the mix is null, Dv counts as 0. That also stops the next check before it reads
        // mix.Parts.
        double dravon = mix?.PercentOf(Dravon) ?? 0;
        bool hardens = HeatTreatment.Hardens(mix)
            && (heat >= QuenchFullC
                || heat >= QuenchFromC && rolls.NextDouble() < (heat - QuenchFromC) / (QuenchFullC - QuenchFromC));
        // Above 700 °C, a Dv content over 2% cracks the piece whatever the medium, when the first
        // metal in the mix takes up small atoms.
        bool alwaysCracks = heat >= QuenchFromC
            && dravon > AlwaysCracksDravon
            && mix.Parts.FirstOrDefault(p => Bonding.IsMetal(p.Item1)).Item1 is { } host
            && MetalRules.TakesUpSmallAtoms(host);
        // Only a hardening quench can crack by chance. Water needs over 1.2% Dv and then a 20%
        // roll, brine has a 10% roll, and oil never cracks this way.
        bool cracked = alwaysCracks || hardens && medium switch
        {
            QuenchKind.Water => dravon > WaterCracksDravon && rolls.NextDouble() < WaterCrackChance,
            QuenchKind.Brine => rolls.NextDouble() < BrineCrackChance,
            _ => false,
        };

        piece = piece with
        {
            TemperatureC = QuenchedC,
            PeakC = hardens ? QuenchedC : piece.PeakC,
            QuenchFromC = heat,
            Quench = medium,
            Hands = WithWorker(piece.Hands),
        };

        CastFinish finish = Items[piece.Item].Finish;
        if (finish is not null)
        {
            // Hardening clears cold working and any earlier temper, and records the medium.
            CastFinish after = hardens
                ? finish with { ColdWorked = false, Quench = medium, TemperC = null }
                : finish;
            if (cracked)
            {
                after = after with
                {
                    Soundness = after.Soundness is Soundness.AsCast or Soundness.Sound ? Soundness.Cracked : after.Soundness,
                    ColdWorked = false,
                };
            }
            piece = piece with { Item = Items.FinishedOf(piece.Item, after) ?? piece.Item };
        }

        string said = hardens
            ? medium switch
            {
                QuenchKind.Brine => "It shrieked in the brine and went pale grey.",
                QuenchKind.Oil => "It hissed in the oil and went black.",
                _ => "It hissed and went dark grey.",
            }
            : "It hissed and cooled." + (cracked ? "" : " It doesn't seem any different for it.");
        if (cracked)
            said += " A crack ran across it.";

        Anvil = Said(piece with { QuenchSeen = said }, said);
        return null;
    }

    /// <summary>
    /// Advances the forge by the given seconds. The bellows state is read before it is counted
    /// down, so Pump(1) followed by Step(1) still adds the bellows draught. With a fuel of 30 MJ/kg
    /// burning at 1000 °C without bellows, 0.003 kg gives 90 kJ, minus 78.4 kJ of loss, which
    /// raises the body by 11.6 / 3 ≈ 3.9 K.
    /// </summary>
    public void Step(double seconds)
    {
        bool pumped = Pumping;
        _pumpLeft = Math.Max(0, _pumpLeft - seconds);

        double kj = Lit ? Burn(seconds, NaturalDraught + (pumped ? BellowsDraught : 0)) : 0;
        kj -= LossWattsPerKelvin * (TemperatureC - _ambientC) * seconds / 1000;
        TemperatureC = Math.Clamp(TemperatureC + kj / BodyKjPerKelvin, _ambientC, 1950);

        // Fire slots approach the forge temperature, the plate is limited by OnPlate, and the
        // anvil cools toward ambient.
        for (int slot = 0; slot < FireSlots; slot++)
        {
            if (_places[slot] is { } piece)
                _places[slot] = InFire(piece, seconds);
        }
        if (_places[PlatePlace] is { } onPlate)
            _places[PlatePlace] = OnPlate(onPlate, seconds);
        if (Anvil is { } onAnvil)
        {
            Anvil = onAnvil with
            {
                TemperatureC = Toward(onAnvil.TemperatureC, _ambientC, AnvilSeconds * Math.Cbrt(onAnvil.Kg), seconds),
            };
        }

        Status = Lit
            ? pumped ? "Roaring" : "Burning"
            : TemperatureC > _ambientC + 30 ? "Cooling" : "Cold";
    }

    /// <summary>
    /// Returns the gathered messages and empties the list, so each message is handed out only once.
    /// </summary>
    public IReadOnlyList<string> TakeEvents()
    {
        List<string> events = _events.ToList();
        _events.Clear();
        return events;
    }

    /// <summary>
    /// Returns the filed work records and empties the list.
    /// </summary>
    public IReadOnlyList<SmithyWork> TakeFinished()
    {
        List<SmithyWork> finished = _finished.ToList();
        _finished.Clear();
        return finished;
    }

    /// <summary>
    /// Reloads saved state with sanitising. Non-finite temperatures become ambient, places past the
    /// saved list become empty, and an undefined work becomes Sound.
    /// </summary>
    public void Restore(double temperatureC, bool lit, IReadOnlyList<SmithyPiece> places, SmithyPiece anvil, AnvilWork work, bool drawPlate)
    {
        TemperatureC = double.IsFinite(temperatureC) ? Math.Clamp(temperatureC, _ambientC, 1950) : _ambientC;
        Lit = lit;
        for (int slot = 0; slot < _places.Length; slot++)
            _places[slot] = slot < places.Count ? Restored(places[slot]) : null;
        Anvil = Restored(anvil);
        Work = Enum.IsDefined(work) ? work : AnvilWork.Sound;
        DrawPlate = drawPlate;
    }

    /// <summary>
    /// Drops a piece whose item no longer counts as a piece or whose mass is invalid. It reapplies
    /// the mass rule from PutIn and clamps both temperatures.
    /// </summary>
    private SmithyPiece Restored(SmithyPiece piece)
    {
        if (piece is null || !IsPiece(piece.Item) || !double.IsFinite(piece.Kg) || !(piece.Kg > Epsilon))
            return null;

        return piece with
        {
            Kg = Items[piece.Item].Kind == ItemKind.Part ? Items[piece.Item].UnitKg : Math.Min(piece.Kg, MaxBarKg),
            TemperatureC = double.IsFinite(piece.TemperatureC) ? Math.Clamp(piece.TemperatureC, _ambientC, 1950) : _ambientC,
            PeakC = double.IsFinite(piece.PeakC) ? Math.Clamp(piece.PeakC, _ambientC, 1950) : _ambientC,
        };
    }

    /// <summary>
    /// Completes the selected work once Hammer has reached the needed strikes. A sounded part stays
    /// on the anvil with its work cleared. Every other work goes through Make.
    /// </summary>
    private void Finish(SmithyPiece piece)
    {
        ItemType type = Items[piece.Item];
        switch (Work)
        {
            case AnvilWork.Sound:
                // ColdWorked is kept only if some strike landed cold and the metal is workable
                // cold.
                string sound = Items.FinishedOf(piece.Item, type.Finish with
                {
                    Soundness = Soundness.Sound,
                    ColdWorked = piece.Cold && MetalOf(piece.Item).WorkableCold,
                }) ?? piece.Item;
                Anvil = Said(piece with { Item = sound, Work = null, Progress = 0, Cold = false }, "It rings true now.");
                Remember(sound, piece.Kg);
                break;

            case AnvilWork.Sheet:
                string sheet = ItemRegistry.PartKey("sheet", piece.Item);
                double sheetKg = Items[sheet].UnitKg;
                Make(piece, sheetKg, [Amount(sheet, sheetKg)],
                    FormattableString.Invariant($"Hammered out a sheet, {sheetKg:0.##} kg."));
                break;

            case AnvilWork.Pan:
                ItemType vessel = Items[VesselOf(type.MadeOf)];
                // The whole sheet is used up, and any weight beyond the vessel comes back as
                // metal. A 1.5 kg sheet with a 1.2 kg pan yields the pan and 0.3 kg of metal.
                double spareKg = piece.Kg - vessel.UnitKg;
                List<ItemAmount> raised = [Amount(vessel.Key, vessel.UnitKg)];
                if (spareKg > Epsilon)
                    raised.Add(Amount(type.MadeOf, spareKg));
                Make(piece, piece.Kg, raised, "Raised it into a " + vessel.Name.ToLowerInvariant() + ".");
                break;

            case AnvilWork.Wire:
                ItemType wire = Items[type.MadeOf == Hald ? "hald_wire" : "rudane_wire"];
                // Only whole pieces of wire are drawn. A 0.95 kg rod with 0.1 kg wire gives 9
                // pieces and 0.05 kg of metal. Epsilon keeps an exact fit such as 0.3 / 0.1 from
                // rounding down a piece.
                double pieces = Math.Floor(piece.Kg / wire.UnitKg + Epsilon);
                double leftKg = piece.Kg - pieces * wire.UnitKg;
                List<ItemAmount> drawn = [Amount(wire.Key, pieces * wire.UnitKg)];
                if (leftKg > Epsilon)
                    drawn.Add(Amount(type.MadeOf, leftKg));
                Make(piece, piece.Kg, drawn,
                    FormattableString.Invariant($"Drew it into {pieces:#,0} pieces of wire."));
                break;

            case AnvilWork.Plate:
                // Only 1 kg is used, and the rest of the bar stays on the anvil through Make.
                DrawPlate = true;
                Make(piece, DrawPlateKg, [Amount(DrawPlateItem, DrawPlateKg)],
                    "Made a draw plate, and fitted it to the forge for good.");
                break;
        }
    }

    /// <summary>
    /// Files the share of the original input that was consumed, adds the products to Done (except
    /// the draw plate, which lives on as the DrawPlate flag), and leaves any remainder on the anvil
    /// as a fresh piece that keeps its temperature and peak but none of its work history. Burn
    /// losses are booked to the product: with InKg 3, Kg 2.94 and a 2 kg sheet, 0.94 kg remains and
    /// 2.06 kg is filed as used.
    /// </summary>
    private void Make(SmithyPiece piece, double usedKg, IReadOnlyList<ItemAmount> made, string said)
    {
        piece = Said(piece, said);
        double leftKg = piece.Kg - usedKg;
        File(piece, [Amount(piece.In, piece.InKg - Math.Max(0, leftKg))], made);
        foreach (ItemAmount amount in made)
        {
            if (amount.Item != DrawPlateItem)
                Done.Add(amount.Item, amount.Kg, 0);
            Remember(amount.Item, amount.Kg);
        }
        Anvil = leftKg > Epsilon ? new SmithyPiece(piece.Item, leftKg, piece.TemperatureC, piece.PeakC) : null;
    }

    /// <summary>
    /// Amounts are rounded to grams, and products that round to zero are dropped. The temper is
    /// read from the piece's present item.
    /// </summary>
    private void File(SmithyPiece piece, IReadOnlyList<ItemAmount> into, IReadOnlyList<ItemAmount> made)
    {
        int? temper = Items.Contains(piece.Item) ? Items[piece.Item].Finish?.TemperC : null;
        _finished.Add(new SmithyWork(
            [.. into.Select(Rounded)],
            [.. made.Select(Rounded).Where(m => m.Kg > 0)],
            piece.LowC, piece.HighC, piece.Strikes, piece.QuenchFromC, piece.Quench, temper, piece.Seen, piece.Work)
        {
            Hands = piece.Hands,
            Flaw = piece.Flaw,
            QuenchSeen = piece.QuenchSeen,
        });
    }

    /// <summary>
    /// Adds the current worker once, ignoring case. An empty worker adds nothing.
    /// </summary>
    private IReadOnlyList<string> WithWorker(IReadOnlyList<string> hands)
    {
        if (Worker.Length == 0 || hands.Contains(Worker, StringComparer.OrdinalIgnoreCase))
            return hands;
        return [.. hands, Worker];
    }

    private void Remember(string item, double kg)
    {
        _made.Insert(0, Amount(item, kg));
        if (_made.Count > MadeKept)
            _made.RemoveRange(MadeKept, _made.Count - MadeKept);
    }

    /// <summary>
    /// Heats the piece toward the forge temperature. At its melting point the piece leaves as metal
    /// in Done and the method returns null. At working heat, the Cold mark and any cold working,
    /// quench or temper are undone from its finish.
    /// </summary>
    private SmithyPiece InFire(SmithyPiece piece, double seconds)
    {
        double heat = Toward(piece.TemperatureC, TemperatureC, FireSeconds * Math.Cbrt(piece.Kg), seconds);
        piece = piece with { TemperatureC = heat, PeakC = Math.Max(piece.PeakC, heat) };
        Metal metal = MetalOf(piece.Item);

        if (heat >= metal.MeltC)
        {
            Done.Add(metal.Key, piece.Kg, 0);
            ItemType type = Items[piece.Item];
            string name = type.Name;
            int finishLength = type.Finish?.Words.Length ?? 0;
            // Strips the finish words from the end of the item name so that only the base name is
            // announced.
            Say(name.Substring(0, name.Length - finishLength) + " melted and ran down into the fire.");
            if (piece.Worked)
                File(piece, [Amount(piece.In, piece.InKg)], [Amount(metal.Key, piece.Kg)]);
            return null;
        }
        if (heat < metal.LowC)
            return piece;

        piece = piece with { Cold = false };
        CastFinish finish = Items[piece.Item].Finish;
        if (finish is null || !finish.ColdWorked && finish.Quench == QuenchKind.None && finish.TemperC is null)
            return piece;

        return piece with
        {
            Item = Items.FinishedOf(piece.Item, finish with { ColdWorked = false, Quench = QuenchKind.None, TemperC = null }) ?? piece.Item,
        };
    }

    /// <summary>
    /// Moves the piece toward the lower of 400 °C and the forge temperature, at no more than 4 °C
    /// per second either way. On a quenched finish it announces each new temper colour of the peak.
    /// </summary>
    private SmithyPiece OnPlate(SmithyPiece piece, double seconds)
    {
        double goal = Math.Min(PlateC, TemperatureC);
        double heat = piece.TemperatureC
            + Math.Clamp(goal - piece.TemperatureC, -PlateCPerSecond * seconds, PlateCPerSecond * seconds);
        string before = HeatTreatment.TemperColour(piece.PeakC);
        piece = piece with { TemperatureC = heat, PeakC = Math.Max(piece.PeakC, heat) };

        if (Items[piece.Item].Finish is { } finish
            && finish.Quench != QuenchKind.None
            && HeatTreatment.TemperColour(piece.PeakC) is { } colour
            && colour != before)
            return Said(piece, "It's turning " + colour + ".");
        return piece;
    }

    /// <summary>
    /// Applies a temper only to a quenched finish, only when the peak maps to a temper above the
    /// current one, and only when the registry has that tempered item.
    /// </summary>
    private SmithyPiece Off(SmithyPiece piece)
    {
        CastFinish finish = Items[piece.Item].Finish;
        if (finish is null
            || finish.Quench == QuenchKind.None
            || CastFinish.TemperOf(piece.PeakC) is not int temper
            || temper <= finish.TemperC.GetValueOrDefault()
            || Items.FinishedOf(piece.Item, finish with { TemperC = temper }) is not { } tempered)
            return piece;

        piece = piece with { Item = tempered };
        string colour = HeatTreatment.TemperColour(temper);
        return colour is not null ? Said(piece, "It turned " + colour + ".") : piece;
    }

    /// <summary>
    /// Puts the fire out when no fuel is left. Otherwise each fuel burns in proportion to its share
    /// of the mass.
    /// </summary>
    private double Burn(double seconds, double draught)
    {
        double totalKg = Fuel.TotalKg;
        if (totalKg <= Epsilon)
        {
            Lit = false;
            Say("The fire has gone out: there's nothing left to burn.");
            return 0;
        }

        double kj = 0;
        foreach ((string fuel, ItemStack stack) in Fuel.Entries)
        {
            // With 6 kg and 4 kg of two fuels, a draught of 1.25 and 1 s, the 0.005 kg burnt
            // splits into 0.003 kg and 0.002 kg.
            double burntKg = Fuel.Remove(fuel, BurnKgPerSecond * draught * seconds * stack.MassKg / totalKg).MassKg;
            kj += burntKg * chemistry[fuel].HeatingMjPerKg * 1000;
        }
        return kj;
    }

    private void BurnOil(double kg)
    {
        // The total is read before any removal, so every oil's share is taken from the starting
        // amounts.
        double totalKg = OilKg;
        foreach (string oil in Oils.Where(o => Tubs.MassOf(o) > Epsilon))
            Tubs.Remove(oil, kg * Tubs.MassOf(oil) / totalKg);
    }

    /// <summary>
    /// Says the text and adds it to the piece's Seen list, unless it is already there or the list
    /// holds SeenKept entries.
    /// </summary>
    private SmithyPiece Said(SmithyPiece piece, string text)
    {
        Say(text);
        if (piece.Seen.Contains(text) || piece.Seen.Count >= SeenKept)
            return piece;
        return piece with { Seen = [.. piece.Seen, text] };
    }

    /// <summary>
    /// Only an immediate repeat is suppressed. The same text is said again after any other message.
    /// </summary>
    private void Say(string text)
    {
        if (text != _lastSaid)
        {
            _events.Add(text);
            _lastSaid = text;
        }
    }

    /// <summary>
    /// Searches places 0 to 2 only, returning −1 when all are taken.
    /// </summary>
    private int FreeFireSlot() => Array.FindIndex(_places, 0, FireSlots, p => p is null);

    /// <summary>
    /// Uses the part's outline, else the starting outline for its shape, else 0. A length of 0
    /// gives FewestStrikes.
    /// </summary>
    private double LengthCm(string part)
    {
        OutlinePattern outline = Items.OutlineOf(part);
        if (outline != null)
            return outline.LengthCm;
        ShapeType shape = Items.ShapeOfKey(part);
        return shape is null ? 0 : OutlinePattern.Starting(shape)?.LengthCm ?? 0;
    }

    private Metal MetalOf(string item)
    {
        // A part is judged by the metal it is made of.
        string key = Items[item] is { Kind: ItemKind.Part, MadeOf: { } madeOf } ? madeOf : item;
        if (!_metals.TryGetValue(key, out Metal metal))
        {
            MetalMix mix = Items.MixOf(key);
            // A metal with no mix gets an infinite melting point, so it never melts in the fire.
            double meltC = mix is null ? double.PositiveInfinity : MetalRules.Of(mix).MeltC;
            (double lowC, double highC) = HeatTreatment.WorkingHeat(meltC);
            metal = new Metal(key, mix, meltC, lowC, highC, Items[key].Material?.WorkableCold ?? false);
            _metals[key] = metal;
        }
        return metal;
    }

    private static string VesselOf(string metal) => metal == Rudane ? "kettle_rudane" : "pan_hald";

    /// <summary>
    /// A dark heat is given its own phrase. Other glow words take "an" when they begin with a
    /// vowel.
    /// </summary>
    private static string GlowAt(double heat)
    {
        string glow = HeatTreatment.GlowWords(heat);
        if (glow == "dark")
            return "with no glow in it";
        return ("aeiou".Contains(glow[0], StringComparison.Ordinal) ? "at an " : "at a ") + glow;
    }

    /// <summary>
    /// Exponential approach to the goal. From 20 °C toward 1000 °C with a 20 s constant, one second
    /// reaches 1000 − 980 × e^−0.05 ≈ 67.8 °C. Epsilon keeps the constant from being zero.
    /// </summary>
    private static double Toward(double from, double goal, double timeConstant, double seconds) =>
        goal + (from - goal) * Math.Exp(-seconds / Math.Max(Epsilon, timeConstant));

    private static double Added(Inventory store, string item, double kg)
    {
        store.Add(item, kg, 0);
        return kg;
    }

    private static ItemAmount Amount(string item, double kg) => new ItemAmount { Item = item, Kg = kg };

    /// <summary>
    /// Rounds to three decimals, that is, to the gram.
    /// </summary>
    private static ItemAmount Rounded(ItemAmount amount) => amount with { Kg = Math.Round(amount.Kg, 3) };

    /// <summary>
    /// Working limits for one metal, as cached by MetalOf.
    /// </summary>
    private sealed record Metal(string Key, MetalMix Mix, double MeltC, double LowC, double HighC, bool WorkableCold);
}
