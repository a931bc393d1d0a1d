/*
 * Handles the inventory window's input and builds its hint text. Clicks on carried slots
 * (ClickedOwn) and on hauler slots (ClickedBox) choose a thing, hold it or move it. A drop onto a
 * carried slot (DroppedOnOwn) tries FillsPan, then KnapsOnto, then TriesOn, and otherwise undoes
 * the drag. Drag data is a '|'-separated string, "inv|item", "box|item" or "bar|slot|item", and
 * ItemOf takes the item from its last field. Any hauler transfer goes through Haul, which does
 * nothing unless Container is set. These methods share _chosen and the knapping pane with the rest
 * of the class. UseHint and FinishText build the words shown for the held thing and for a cast
 * part.
 */
using System;
using System.Linq;
using Brarato.Core.Blueprints;
using Brarato.Core.Items;
using Brarato.Core.Mechanisms;
using Brarato.Core.Research;
using Brarato.Core.Stations;
using Brarato.Core.World;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The inventory window's handling of clicks and drags, the words for a cast part's finish,
/// and the hint for what is held.
/// </summary>
public partial class InventoryScreen
{
    /// <summary>
    /// A click on an inventory slot. Empty slots carry the item "" and are ignored. With Shift held
    /// and a hauler open, the whole stack is put into the hauler, whatever the button. Otherwise a
    /// right-click or a Shift-click holds the item on the hotbar. A plain left-click chooses the
    /// item for the details pane and passes the click to the knapping pane.
    /// </summary>
    private void ClickedOwn(string item, MouseButton button, bool shift)
    {
        if (item.Length == 0) return;
        // Shift is checked before the button, so with a hauler open a Shift-right-click puts the
        // item away rather than holding it.
        if (shift && Container.HasValue) { Haul(HaulerCommand.Put, item, 100000f); return; }
        if (button == MouseButton.Right || shift) { _player.Hotbar.Hold(item); return; }

        _chosen = ("inv", item);
        _knap.Click(item);
    }

    /// <summary>Whether a carried stone dropped on another carried stone knaps it.</summary>
    private bool KnapsOnto(string item, string data)
    {
        // The drag must come from the inventory and be a different item. Each of the two things
        // must pass either IsStone or WontKnap, so a pair the pane only has something to say about
        // still counts as a knap.
        return data.StartsWith("inv|", StringComparison.Ordinal)
            && ItemOf(data) != item && (_knap.IsStone(item) || _knap.WontKnap(item))
            && (_knap.IsStone(ItemOf(data)) || _knap.WontKnap(ItemOf(data)));
    }

    /// <summary>How a cast part was finished: hammered sound or not, quenched and tempered.</summary>
    private static string FinishText(CastFinish finish)
    {
        // The default arm covers every Soundness other than Sound, Cracked and Burnt: a part not
        // yet hammered.
        var sound = finish.Soundness switch
        {
            Soundness.Sound => finish.ColdWorked
                ? "and it has been hammered sound at a smithy, cold."
                : "and it has been hammered sound at a smithy.",
            Soundness.Cracked => "and it cracked as it was hammered at a smithy. The crack stays.",
            Soundness.Burnt => "and it burnt as it was hammered at a smithy.",
            _ => "and it's half a step less tough, from gas holes, until it's hammered sound at a smithy.",
        };
        // Any quench kind not listed gives null, and then no quench sentence is written.
        string? quench = finish.Quench switch
        {
            QuenchKind.Water => "water",
            QuenchKind.Brine => "brine",
            QuenchKind.Oil => "Ooze oil",
            _ => null,
        };
        // No temper temperature gives no temper clause. A temperature without a colour from
        // TemperColour gives ", then warmed a little".
        var temper = finish.TemperC is { } temperC
            ? HeatTreatment.TemperColour(temperC) is { } colour ? ", then warmed until it turned " + colour : ", then warmed a little"
            : "";
        // The temper clause only appears inside the quench sentence, so it is dropped when there
        // was no quench. For example, Burnt with Oil and no temper gives "and it burnt as it was
        // hammered at a smithy. It was quenched in Ooze oil."
        return quench is not null ? $"{sound} It was quenched in {quench}{temper}." : sound;
    }

    /// <summary>
    /// Falls back to the raw key when the item registry does not know it.
    /// </summary>
    private string NameOf(string item) => _client.Items.Contains(item) ? _client.Items[item].Name : item;

    /// <summary>Whether grit dragged onto a carried pan fills it.</summary>
    private bool FillsPan(string item, string data)
    {
        // The slot's own item must be a vessel that pans, and the dragged inventory item must be
        // something Washing says washes.
        return item.Length > 0 && data.StartsWith("inv|", StringComparison.Ordinal)
               && _client.Items.Contains(item) && _client.Items[item].Vessel is { Pans: true }
               && Washing.Washes(_client.Items, ItemOf(data));
    }

    private string WeaponIs(ItemType type)
    {
        // The word comes from the weapon table's name, else the raw weapon key, else "weapon". The
        // article follows its first letter, so "axe" gives "An axe".
        var word = type.Weapon is null ? "weapon" : _client.Items.WeaponByKey(type.Weapon)?.Name ?? type.Weapon;
        return ("aeiou".Contains(char.ToLowerInvariant(word[0]), StringComparison.Ordinal) ? "An " : "A ") + word;
    }

    /// <summary>
    /// This is the broadest of the three drop tests: any other carried item qualifies. That is why
    /// DroppedOnOwn checks it last.
    /// </summary>
    private static bool TriesOn(string item, string data)
    {
        // Anything carried, dropped on another carried thing, is tried on it.
        return item.Length > 0 && data.StartsWith("inv|", StringComparison.Ordinal)
            && ItemOf(data) != item;
    }

    /// <summary>
    /// The order matters. TriesOn accepts every inventory drag that FillsPan or KnapsOnto would, so
    /// it must come after both.
    /// </summary>
    private void DroppedOnOwn(string item, string data)
    {
        // Grit onto a pan fills it; a stone onto a stone knaps it; anything else is tried on
        // what it lands on.
        if (FillsPan(item, data))
            _client.Pan(PanCommand.Fill, material: ItemOf(data));
        else if (KnapsOnto(item, data))
        {
            // The stone landed on is struck by the stone dragged, in the same order as
            // ChooseToKnap(core, hammer). The struck stone becomes the chosen one.
            _knap.Strike(item, ItemOf(data));
            _chosen = ("inv", item);
        }
        else if (TriesOn(item, data))
            _client.TryOn(ItemOf(data), TryTarget.Itself, default, item);
        else
        {
            // The slot's Accepts only lets bar and box drags through beyond the three tests, so
            // this handles a hotbar slot or a hauler item dropped back on the inventory.
            Unhotbar(data);
        }
    }

    /// <summary>
    /// Any Shift-click or right-click takes up to 100000 kg of the item out of the hauler. A plain
    /// click only chooses it for the details pane.
    /// </summary>
    private void ClickedBox(string item, MouseButton button, bool shift)
    {
        if (item.Length == 0) return;
        if (shift || button == MouseButton.Right) { Haul(HaulerCommand.Take, item, 100000f); return; }
        _chosen = ("box", item);
    }

    /// <summary>
    /// Undoes a drag that landed on nothing else: a hotbar slot it came from is cleared, and
    /// what came from a hauler is taken out of it.
    /// </summary>
    private void Unhotbar(string data)
    {
        // "bar|3|flint" clears hotbar slot 3. The number is parsed with the invariant culture
        // because it was written with FormattableString.Invariant. "box|flint" takes the item out
        // of the hauler; inventory drags change nothing.
        var parts = data.Split('|');
        if (parts[0] == "bar") _player.Hotbar.Clear(int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture));
        else if (parts[0] == "box") Haul(HaulerCommand.Take, parts[^1], 100000f);
    }

    private void DropOnGround(string data)
    {
        // Hauler items dragged off the window are ignored. Inventory and hotbar drags drop up to
        // 100000 kg of the item.
        if (!data.StartsWith("box|", StringComparison.Ordinal)) _client.Drop(ItemOf(data), 100000f);
    }

    private void Haul(HaulerCommand command, string item = "", float kg = 0)
    {
        // With no hauler open this sends nothing. Close clears Container, so buttons pressed after
        // closing cannot reach a hauler.
        if (Container is { } id) _client.HaulerAction(id, command, item, kg);
    }

    private string Laid(string blockKey)
    {
        var block = _client.Blocks.ByKey(blockKey);
        // The block name is lower-cased and the mass rounded to whole kilograms, in the invariant
        // culture.
        return FormattableString.Invariant($"{block.Name.ToLowerInvariant()} ({block.MassKg:0} kg)");
    }

    /// <summary>
    /// Pushing a hauler takes priority over everything. Next come empty hands, then a chain of
    /// tests on the held type where the first match wins. Torch fixtures must come before other
    /// fixtures, and a pan before laying blocks. A scratching hint is added when the type can
    /// scratch.
    /// </summary>
    private string UseHint(string? selected)
    {
        if (_client.HeldHauler is { } held)
        {
            var device = _client.Catalog.Device(held.Device)?.Name ?? "hauler";
            return $"Pushing the {device.ToLowerInvariant()} ({MassText.OfWhole(held.LoadKg, held.CapacityKg)}).   "
                   + $"{Controls.KeyName("grab")}: let go.   "
                   + $"{Controls.KeyName("tip")}: {(held.Tipping ? "stop tipping" : "tip it out")}";
        }
        if (selected is null)
            return "Empty hands."
                   + "   Mouse wheel or 1-9: take something out.   "
                   + $"{Controls.KeyName("inventory")}: inventory";
        // The lookup can give null here, which falls back to the generic station hint.
        var type = _client.Items[selected];
        var act = type is null ? "Use it at a station"
            : type.Kind == ItemKind.Food ? "Right-click: eat a bite"
            : type.Hauler is not null ? "Right-click the ground: set it down here"
            : type.Kind == ItemKind.Container ? "Right-click: set it in the ground as your respawn marker"
            : type.Kind == ItemKind.Blueprint ? $"{Controls.KeyName("build")}: build it"
            : type.Fixture == "torch"
            ? "Right-click: set it in place, on the ground or against a wall. Held, it lights your way"
            : type.Fixture is not null
            ? "Right-click: set it in place (it lines up with the way you face)"
            : type.Key == "meter" ? "Look at an electrical part to read it.   Right-click a block: put the probes on it"
            : type.Vessel is { Pans: true } ? (_client.PanState is { IsEmpty: false } pan && pan.Washed < 1
                  ? "Hold right-click standing in water: swirl the pan"
                  : "Right-click loose gravel, sand or crushed rock: fill the pan.   "
                    + "Then hold right-click standing in water: swirl it")
            : type.LaysAs is { } laysAs
                ? (MiningRules.IsHammerstone(type)
                    ? $"Left-click: mine with it as a hammerstone.   Right-click: lay a block of {Laid(laysAs)} "
                      + $"({Controls.KeyName("piece")} as well: tip 20 kg loose)"
                    : "Right-click: lay a block of " + Laid(laysAs) + ", or fill a blueprint's ghost")
            : type.PlaceAs is not null
                ? (MiningRules.IsHammerstone(type)
                    ? "Left-click: mine with it as a hammerstone (better than bare hands on rock).   "
                      + $"Right-click: put a block of it in a space ({Controls.KeyName("piece")} as well: 20 kg)"
                    : $"Right-click: put a block of it in a space or a blueprint's ghost ({Controls.KeyName("piece")} as well: 20 kg)")
            : type.Kind == ItemKind.Weapon
                ? (type.Weapon == "axe" ? "Left-click someone: strike them.   Left-click a tree: chop it"
                    : "Left-click someone: strike them.   Left-click a block: mine with it")
            : type.Belt is not null
                ? "Right-click wheels set in place in turn from the tail.   "
                    + $"{Controls.KeyName("turn")}: lay it back along the same way"
            : type.Rope is not null
                ? "Right-click a drum, then pulleys in turn, then what to tie it to"
            : type.Mechanism == "drum"
                ? "Right-click: set it on a pin (its axle across the way you face), or at a wheel, beside it on its axle"
            : type.Mechanism == "crank"
                ? $"Right-click: set it beside a wheel, on its axle.   Hold {Controls.KeyName("interact")} at it: turn it"
            : type.Mechanism == "weight_box"
                ? "Right-click: hang it beside a wheel"
            : type.WaterWheel is not null
                ? "Right-click: set it on a pin over a river (its axle across the way you face)"
            : type.Mechanism == "wheel"
                ? "Right-click: set it on a pin (its axle across the way you face; crouched, flat), or fit it to a blueprint's ghost.   "
                  + $"{Controls.KeyName("turn")}: a row of rollers"
            : MechanismParts.Greases.Contains(type.Key)
                ? "Right-click a wheel set in place: grease its pin"
            : type.Kind is ItemKind.Armor
                ? (_client.Items.WearSlotOf(selected) is not null
                      ? $"Armor: wear it from the inventory ({Controls.KeyName("inventory")})"
                      : Knapping.IsKnapped(_client.Items, type)
                          ? "Left-click: strike with it in your hand (a chopper fells trees)"
                          : "Right-click a blueprint's ghost to fit it")
            : type.Kind == ItemKind.Fastening ? "Fasten a head on a handle with it at a tool bench"
            : type.Kind == ItemKind.Mould ? "Pour molten metal into it at a furnace"
            : type.SeedOf is not null ? "Right-click the top of earth, turf, mire, peat or sand: plant a seed"
            : type.Kind is ItemKind.Page or ItemKind.PatternSheet ? $"Read it from the inventory ({Controls.KeyName("inventory")})"
            : type.Key == "blank_page" ? $"Copy a page onto it from the notebook ({Controls.KeyName("notebook")})"
            : type.Tool == "pick" ? "Left-click: mine with the pick"
            : type.Tool == "shovel" ? "Left-click: dig with the shovel"
            : type.Tool == "hammer" ? "Right-click a block: chip off a sample"
            : type.Tool == "auger" ? "Right-click the ground: bore a core"
            : type.Tool == "spectrometer" ? "Right-click a block: analyse it"
            : "Use it at a station";
        // The probe text goes before the sentence's closing full stop, so both hints share the
        // separator pattern.
        var probe = Scratching.HardnessOf(type, _client.Items, _client.Blocks, asScratcher: true) is not null
            ? $".   {Controls.KeyName("try_on")}: scratch what you aim at" : "";
        // The result has the form "act.   drop-key: drop it.   inventory-key: inventory".
        return $"{act}{probe}.   {Controls.KeyName("drop")}: drop it.   {Controls.KeyName("inventory")}: inventory";
    }

    /// <summary>
    /// Takes the text after the last '|'. "bar|2|flint" gives "flint". A string with no '|' gives
    /// the whole string, since LastIndexOf returns -1.
    /// </summary>
    private static string ItemOf(string data) => data[(data.LastIndexOf('|') + 1)..];
}
