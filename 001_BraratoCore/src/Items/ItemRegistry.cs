using System.Globalization;
using Brarato.Core.Blueprints;
using Brarato.Core.Chemistry;
using Brarato.Core.Elements;
using Brarato.Core.Mechanisms;
using Brarato.Core.Research;
using Brarato.Core.World.Pieces;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brarato.Core.Items;

/// <summary>
///   Every kind of item there is, by its key.<br />
///   Some are read from the game's data. Others are made up from their keys the first time they're asked for:
///   parts, tools, fastenings, casts, moulds, alloys, oil mixes and drawn designs.
/// </summary>
public sealed class ItemRegistry
{
   private const string DefaultResourceName = "Brarato.Data.items.json";

   /// <summary>How many drawn outlines, and how many stand-ins, are kept at most.</summary>
   private const int DrawnKept = 512;

   private readonly Dictionary<string, ItemType> _byKey;
   private readonly List<ItemType> _all;

   /// <summary>The items that are made at a bench, those with a <see cref="ItemType.Made" />.</summary>
   public IEnumerable<ItemType> Goods => _all.Where(item => item.Made is not null);

   /// <summary>Builds the registry over what <see cref="Load" /> has read and checked.</summary>
   private ItemRegistry(
      IReadOnlyList<ItemType> items, IReadOnlyList<ShapeType> shapes,
      IReadOnlyList<ToolType> tools, IReadOnlyList<WeaponType> weapons,
      IReadOnlyList<FasteningType> fastenings, IReadOnlyList<MouldKind> moulds, ElementTable elements
   )
   {
      // _all and _byKey are separate copies. AddRuntime keeps them in step by adding to _all only
      // when the key is new.
      _all = items.ToList();
      _byKey = items.ToDictionary(i => i.Key, StringComparer.Ordinal);
      Shapes = shapes;
      Tools = tools;
      Weapons = weapons;
      Fastenings = fastenings;
      Moulds = moulds;
      Elements = elements;
   }

   /// <summary>Every type of item there is.</summary>
   public IReadOnlyList<ItemType> All => _all;

   /// <summary>Every shape of part.</summary>
   public IReadOnlyList<ShapeType> Shapes { get; }

   /// <summary>The tools there are.</summary>
   public IReadOnlyList<ToolType> Tools { get; }

   /// <summary>The weapons, made of the same parts as a tool is.</summary>
   public IReadOnlyList<WeaponType> Weapons { get; }

   /// <summary>The fastenings, each in its sizes.</summary>
   public IReadOnlyList<FasteningType> Fastenings { get; }

   /// <summary>The kinds of mould a cast part is shaped in, each holding only so many pours.</summary>
   public IReadOnlyList<MouldKind> Moulds { get; }

   /// <summary>The periodic table this registry's metals are read off, the one it was loaded with, else the game's.</summary>
   public ElementTable Elements { get; }

   /// <summary>The reactions of things in water, for this registry's elements.</summary>
   /// <remarks>Constructed on the first read, so a game with no question asked of it builds nothing.</remarks>
   public WetReactions Wet => _wet ??= new WetReactions(Elements);

   private WetReactions? _wet;

   /// <summary>
   ///   How many more drawn designs may be read off their keys, counted down per read; <see langword="null" /> for
   ///   no limit.<br />
   ///   While it's set, no wet items are made up from their keys either.
   /// </summary>
   public int? ReadsLeft { get => _readsLeft; set { _readsLeft = value; ReadsRefused = false; } }

   private int? _readsLeft;

   /// <summary>Whether a read was refused by <see cref="ReadsLeft"/> since it was last set.</summary>
   public bool ReadsRefused { get; private set; }

   /// <summary>
   ///   Where a drawn design this registry doesn't hold is read from, in place of reading it off its key; such reads
   ///   aren't counted against <see cref="ReadsLeft" />.
   /// </summary>
   public Func<string, OutlinePattern?>? ReadElsewhere { get; set; }

   /// <summary>One of the <see cref="Shapes" />, by its key; <see langword="null" /> if there's none there.</summary>
   public ShapeType? ShapeByKey(string key) => Shapes.FirstOrDefault(s => s.Key == key);

   /// <summary>One of the <see cref="Tools" />, by its key; <see langword="null" /> if there's none there.</summary>
   public ToolType? ToolByKey(string key) => Tools.FirstOrDefault(t => t.Key == key);

   /// <summary>One of the <see cref="Weapons" />, by its key; <see langword="null" /> if there's none there.</summary>
   public WeaponType? WeaponByKey(string key) => Weapons.FirstOrDefault(w => w.Key == key);

   /// <summary>One of the <see cref="Fastenings" />, by its key; <see langword="null" /> if there's none there.</summary>
   public FasteningType? FasteningByKey(string key) => Fastenings.FirstOrDefault(f => f.Key == key);

   /// <summary>One of the <see cref="Moulds" />, by its <see cref="MouldKind.Key" />; <see langword="null" /> if there's none there.</summary>
   public MouldKind? MouldKindByKey(string key) => Moulds.FirstOrDefault(m => m.Key == key);

   /// <summary>The <see cref="ShapeType.Wear" /> of a part's shape; <see langword="null" /> for one that has none, or isn't a part.</summary>
   public string? WearSlotOf(string key)
   {
      string? shape = Find(key) is { Kind: ItemKind.Part, Shape: { } s } ? s : null;
      return shape is null ? null : ShapeByKey(shape)?.Wear;
   }

   /// <summary>The key of a part of this shape in this material.</summary>
   public static string PartKey(string shape, string material) => shape + "_" + material;

   /// <summary>The <c>Head+Handle+Fastening</c>-shaped key of a tool made of three things put together.</summary>
   public static string ToolKey(string headPart, string handlePart, string fastening) =>
      $"{headPart}{PartsMark}{handlePart}{PartsMark}{fastening}";

   /// <summary>The key of a tool made of these three items.</summary>
   public static string ToolKey(ItemType head, ItemType handle, ItemType fastening) =>
      ToolKey(head.Key, handle.Key, fastening.Key);

   /// <summary>The key of a size of a fastening, in a material when one is given.</summary>
   public static string FasteningKey(string fastening, string size, string? material = null) =>
      material is null ? $"{fastening}_{size}" : $"{fastening}_{size}_{material}";

   /// <summary>The fastening and size a keyed item is; <see langword="null" /> if it isn't one of a fastening's items.</summary>
   public (FasteningType Type, FasteningSize Size)? FasteningOf(string key)
   {
      if (Find(key) is not { Kind: ItemKind.Fastening, Fastening: { } fastening, FasteningSize: { } size })
      {
         return null;
      }

      FasteningType? type = FasteningByKey(fastening);
      FasteningSize? length = type?.SizeByKey(size);
      return type is null || length is null ? null : (type, length);
   }

   /// <summary>
   ///   The material a part or fastening is made of and how many kilograms of it one takes, waste included;
   ///   <see langword="null" /> for a cast part or what isn't made of one material.
   /// </summary>
   /// <remarks>A cord's takings go by its length, not its weight.</remarks>
   public (string Item, double Kg)? TakesToMake(string key)
   {
      var item = Find(key);

      if (item is not null)
      {
         switch (item.Kind)
         {
            // Cords are tested first. They are fastenings with a MadeOf as well, and the next case
            // would otherwise take their weight instead of their length.
            case ItemKind.Fastening when FasteningOf(key) is { } found && found.Type.IsCord:
               return (found.Type.MadeFrom, found.Size.Metres * found.Type.FromKgPerMetre);

            // Cast parts are excluded because their metal is taken per pour, through MouldTakesKg.
            case ItemKind.Part or ItemKind.Fastening when item.Cast is null && item.MadeOf is { } material:
               return (material, ConstructionWaste.Applies(this, item)
                  ? ConstructionWaste.Takes(item.UnitKg)
                  : item.UnitKg);
         }
      }

      return null;
   }

   /// <summary>
   ///   What making an item takes: what its <see cref="ItemType.Made" /> needs (with waste where that applies), what
   ///   a mould is made of, or the metal a part is made of; <see langword="null" /> otherwise.
   /// </summary>
   public IReadOnlyList<ItemAmount>? NeedsToMake(string key)
   {
      if (Find(key) is { Made: { } made } item)
      {
         return ConstructionWaste.Applies(this, item)
            ? made.Needs.Select(n => new ItemAmount { Item = n.Item, Kg = ConstructionWaste.Takes(n.Kg) }).ToList()
            : made.Needs;
      }

      if (Find(key) is { Kind: ItemKind.Mould, Mould: { } mouldKey })
      {
         return MouldKindByKey(mouldKey)?.Needs;
      }

      return TakesToMake(key) is { } takes && Find(takes.Item)?.Material is { Class: "metal" }
         ? [new ItemAmount { Item = takes.Item, Kg = takes.Kg }]
         : null;
   }

   /// <summary>The key of a mould of this kind still to pour <paramref name="poursLeft" /> castings.</summary>
   public static string MouldKey(string casts, string kind, int poursLeft) =>
      FormattableString.Invariant($"{MouldPrefix}{casts}_{kind}_{poursLeft}");

   /// <summary>
   ///   The mould a keyed item is, still holding <see cref="Mould.PoursLeft" /> castings;
   ///   <see langword="null" /> if what it casts isn't known or it doesn't cast metal.
   /// </summary>
   public Mould? MouldOf(string key)
   {
      if (Find(key) is not { Kind: ItemKind.Mould, Casts: { } casts, Mould: { } mouldKey } item
          || MouldKindByKey(mouldKey) is not { } kind
          || CastsWhat(casts) is not { } what)
      {
         return null;
      }

      return new Mould(casts, what.Name, kind, item.PoursLeft);
   }

   /// <summary>
   ///   What a part or fastening is cast as in a mould: its fastening and size, or its shape or pattern;
   ///   <see langword="null" /> for what isn't cast in metal.
   /// </summary>
   public string? CastsFor(string key)
   {
      switch (Find(key))
      {
         case { Kind: ItemKind.Fastening, Fastening: { } fastening, FasteningSize: { } size }:
            var type = FasteningByKey(fastening);
            return type is null || type.IsCord || !type.Classes.Contains("metal") ? null : FasteningKey(fastening, size);

         case { Kind: ItemKind.Part, Shape: { } made } part:
            var shape = ShapeByKey(made);
            return shape is null || !shape.Classes.Contains("metal") ? null : part.Pattern ?? made;

         default:
            return null;
      }
   }

   /// <summary>The part cast from this metal in that mould; <see langword="null" /> when there's none.</summary>
   /// <remarks>A shape of part gets the mould's casting finish, a fastening comes out as it is.</remarks>
   public string? CastIn(string mouldKey, string metal)
   {
      var mould = MouldOf(mouldKey);
      var material = Find(metal);

      if (mould is null || material?.Material is not { Class: "metal" })
      {
         return null;
      }

      // For a fastening mould this is the fastening item itself ("nail_small" + "_iron"). For a
      // shape it is the bare part, which then takes the mould kind's finish.
      var cast = PartKey(mould.Casts, metal);

      return Find(cast) switch
      {
         { Kind: ItemKind.Fastening } => cast,
         { Kind: ItemKind.Part } => Find(CastKey(cast, mould.Kind.Key))?.Key,
         _ => null
      };
   }

   /// <summary>How many kilograms one <see cref="CastIn" /> takes; <see langword="null" /> when it takes none.</summary>
   public double? MouldTakesKg(string mouldKey, string metal) =>
      CastIn(mouldKey, metal) is { } cast ? Find(cast)!.UnitKg : null;

   /// <summary>
   ///   What is left of a mould after a pour: the mould with one pour fewer, or once its last is poured, nothing
   ///   but what it leaves; <see langword="null" /> when there is no mould.
   /// </summary>
   public (string? Key, IReadOnlyList<ItemAmount> Yield)? AfterPour(string mouldKey) =>
      MouldOf(mouldKey) is not { } mould
         ? null
         : mould.PoursLeft > 1
            ? (MouldKey(mould.Casts, mould.Kind.Key, mould.PoursLeft - 1), Array.Empty<ItemAmount>())
            : (null, mould.Kind.Leaves);

   /// <summary>The key of this part cast in this kind of mould.</summary>
   public static string CastKey(string partKey, string mouldKind, bool sharpened = false) =>
      CastKey(partKey, new(mouldKind, Soundness.None, false, QuenchKind.None, null, sharpened));

   /// <summary>The key of this part with its finish on it.</summary>
   public static string CastKey(string partKey, CastFinish finish) =>
      $"{partKey}{CastMark}{finish.Key}";

   /// <summary>The key of this part straight off the bench.</summary>
   public static string BenchCast(string partKey) => CastKey(partKey, CastFinish.Bench);

   /// <summary>The kind of mould this part is cast in; <see langword="null" /> for one that isn't cast.</summary>
   public MouldKind? CastOf(string key) =>
      Find(key) is { Kind: ItemKind.Part, Cast: { } cast }
         ? MouldKindByKey(cast) : null;

   /// <summary>The key of this part with its finish replaced by <paramref name="finish" />; <see langword="null" /> if this isn't a finished part, or there's no part made so.</summary>
   public string? FinishedOf(string key, CastFinish finish) =>
      Find(key) is { Kind: ItemKind.Part, Finish: not null }
         ? Find(CastKey(key[..key.LastIndexOf(CastMark)], finish)) is { } result ? result.Key : null
         : null;

   /// <summary>How rough a cast part comes out, its mould kind's <see cref="MouldKind.RoughMm" />; <see langword="null" /> when it isn't an unsharpened cast part.</summary>
   public double? RoughTipMm(string key) =>
      Find(key) is { Kind: ItemKind.Part, Cast: { } cast } item && !item.Sharpened
         ? MouldKindByKey(cast)?.RoughMm : null;

   /// <summary>The key of this part, sharpened; <paramref name="key" /> itself if it already is; <see langword="null" /> if this isn't a finished part.</summary>
   public string? SharpenedOf(string key)
   {
      if (Find(key) is not { Kind: ItemKind.Part, Finish: { } finish })
      {
         return null;
      }

      return finish.Sharpened ? key : CastKey(key[..key.LastIndexOf(CastMark)], finish with { Sharpened = true });
   }

   /// <summary>The material a part or fastening is made of, with its finish's heat treatment on it; <see langword="null" /> if it isn't one, or its material isn't known.</summary>
   public MaterialInfo? PartMaterial(string key)
   {
      if (Find(key) is { Kind: ItemKind.Part or ItemKind.Fastening, MadeOf: { } } item
          && Find(item.MadeOf)?.Material is { } material)
      {
         // The metal mix is passed only for a quenched finish.
         return HeatTreatment.Apply(material, item.Finish is { Quench: not QuenchKind.None } ? MixOf(item.MadeOf) : null, item.Finish);
      }

      return null;
   }

   private (string Name, bool Read)? CastsWhat(string casts)
   {
      // A mould casts only a bare shape, a bended pattern, a drawn design or a fastening's size.
      // Anything holding '+', ':' or another mould's prefix is refused.
      if (casts.Length == 0 || casts.Contains(PartsMark, StringComparison.Ordinal) ||
         casts.Contains(CastMark, StringComparison.Ordinal) ||
         casts.StartsWith(MouldPrefix, StringComparison.Ordinal))
      {
         return null;
      }

      foreach (var fastening in Fastenings.Where(f => !f.IsCord && f.Classes.Contains("metal")))
      {
         // A fastening is cast without a material, as "nail_small". CastIn then appends the metal,
         // which gives the same key that FasteningKey gives with a material.
         if (fastening.Sizes.FirstOrDefault(s => FasteningKey(fastening.Key, s.Key) == casts) is { } size)
         {
            return ($"{fastening.Name}, {size.Name}", false);
         }
      }

      var cut = casts.IndexOf(IdMark, StringComparison.Ordinal);

      if (cut > 0)
      {
         if (ShapeByKey(casts[..cut]) is not { Design: not null } design
             || !design.Classes.Contains("metal"))
         {
            return null;
         }

         if (ReadElsewhere is not null && !_drawn.ContainsKey(casts) && DrawnOutline(casts) is null)
         {
            return ($"{design.Name}, drawn", true);
         }

         return DrawnOutline(casts) is { } outline && outline.Check() is null
            ? (FormattableString.Invariant($"{design.Name}, {outline.LengthCm:0.#} cm"), false) : null;
      }
      else if (casts.Contains('@', StringComparison.Ordinal))
      {
         // The parsed pattern's key must equal the text, so only the canonical spelling of a bend
         // names a mould.
         return Pattern.Parse(casts, ShapeByKey) is { IsPlain: false, Key: var key } bended && key == casts
            && bended.Shape.Classes.Contains("metal") ? ($"{bended.Shape.Name}, {bended.NameDetail}", false) : null;
      }

      return ShapeByKey(casts) is { Classes: var parts } shape && parts.Contains("metal")
         ? (shape.Name, false) : null;
   }

   /// <summary>What a tool's head, handle and fastening are put together with.</summary>
   public const char PartsMark = '+';

   /// <summary>The beginning of a mould item's key, after which come what it casts, its kind and its pours left.</summary>
   public const string MouldPrefix = "mould_";

   /// <summary>What a part and its finish are put together with.</summary>
   public const char CastMark = ':';

   /// <summary>The end of a sharpened finish's key.</summary>
   public const string SharpenedEnd = "-sharpened";

   /// <summary>What a drawn design's or an individual item's id is marked by.</summary>
   public const char IdMark = '#';

   /// <summary>How long an id may be.</summary>
   public const int MaxIdLength = 16;

   /// <summary>How long a key may be to be looked into at all.</summary>
   public const int MaxKeyLength = 2048;

   /// <summary>What a crush's output is named by, before the key of what was crushed.</summary>
   public const string CrushedPrefix = "crushed_";

   /// <summary>What a wash's heavy output is named by, before the key of the ore washed.</summary>
   public const string ConcentratePrefix = "concentrate_";

   /// <summary>What comes at the beginning of a cast part's name.</summary>
   private const string CastNameStart = "Cast ";

   /// <summary>What comes at the beginning of a sharpened part's name.</summary>
   private const string SharpenedNameStart = "Sharpened ";

   /// <summary>
   ///   The outline of every plain or bended design asked for, by its key, so it isn't worked out again on every
   ///   read of it.
   /// </summary>
   private readonly Dictionary<string, OutlinePattern> _outlines = new(StringComparer.Ordinal);

   /// <summary>
   ///   Every drawn design's outline kept, by its key, at its place in <see cref="_drawnOrder" />.<br />
   ///   <see cref="Keep" /> trims this to <see cref="DrawnKept" />.
   /// </summary>
   private readonly Dictionary<string, LinkedListNode<OutlinePattern>> _drawn = new(StringComparer.Ordinal);

   /// <summary>Every drawn design's outline, the most recently used first, the one at the end went longest without being used.</summary>
   private readonly LinkedList<OutlinePattern> _drawnOrder = new();

   /// <summary>
   ///   Every item stood in for while what it's made of is still being read, by its key.<br />
   ///   Cleared when it reaches <see cref="DrawnKept" />; an item is taken out once it's made for real.
   /// </summary>
   private readonly Dictionary<string, ItemType> _standIns = new(StringComparer.Ordinal);

   /// <summary>The key of an individual of this key's type, with this id.</summary>
   public static string WithId(string key, string id) => $"{TypeKey(key)}{IdMark}{id}";

   /// <summary>The key without its individual's id.</summary>
   public static string TypeKey(string key)
   {
      // Strips "#id" and its mark: "saw_iron#k3" gives "saw_iron".
      var id = IdOf(key);
      return id is null ? key : key[..^(id.Length + 1)];
   }

   /// <summary>The individual's id at the end of a key; <see langword="null" /> when there's none.</summary>
   public static string? IdOf(string key)
   {
      // A key beginning with '#' has no id. The id must be 1 to 16 lower-case letters or digits at
      // the very end.
      var mark = key.LastIndexOf(IdMark);

      if (mark <= 0 || !IsId(key, mark + 1, key.Length))
      {
         return null;
      }

      // When the segment before the last '#' is also id-like, the key isn't taken as carrying an
      // id. "a#b1#c2" gives null, while "plate#a1_iron#k3" gives "k3".
      var before = key.LastIndexOf(IdMark, mark - 1);
      // The result counts as an id only when this check leaves it standing.
      return before >= 0 && IsId(key, before + 1, mark) ? null : key[(mark + 1)..];
   }

   private static bool IsId(string key, int from, int to)
   {
      var length = to - from;

      if (length <= 0 || length > MaxIdLength)
      {
         return false;
      }

      for (var i = from; i < to; i++)
      {
         if (key[i] is not ((>= 'a' and <= 'z') or (>= '0' and <= '9')))
         {
            return false;
         }
      }

      return true;
   }

   /// <summary>The part keyed, if it can be a tool's head (or else its handle); <see langword="null" /> if it can't.</summary>
   public ItemType? PartFor(string key, bool head)
   {
      if (key.Contains(PartsMark, StringComparison.Ordinal) || IdOf(key) is not null
          || ShapeOfKey(key) is not { } shape
          || (head ? shape.Makes is null : !shape.Handle))
      {
         return null;
      }

      return Find(key) is { Kind: ItemKind.Part } part && part.Shape == shape.Key ? part : null;
   }

   /// <summary>The shape a part's key begins with; the longest one when more than one fits.</summary>
   public ShapeType? ShapeOfKey(string key)
   {
      // With '#' or '@', the shape is the text before it. Otherwise the longest shape key followed
      // by "_" wins: with "blade" and "blade_long", "blade_long_iron" gives "blade_long".
      var mark = key.IndexOfAny([IdMark, '@']);
      return mark > 0
         ? ShapeByKey(key[..mark])
         : Shapes.Where(s => key.Length > s.Key.Length + 1 && key.StartsWith(s.Key + "_", StringComparison.Ordinal))
            .MaxBy(s => s.Key.Length);
   }

   /// <summary>The material key at the end of a drawn part's key; <see langword="null" /> if it has none.</summary>
   public static string? DrawnMaterialOf(string partKey)
   {
      // Takes what follows the first '_' after '#': "plate#a1_iron" gives "iron". Cast keys and
      // materials holding a design give null.
      var mark = partKey.IndexOf(IdMark, StringComparison.Ordinal);
      var cut = mark > 0 ? partKey.IndexOf('_', mark) : -1;

      return cut <= 0 || cut >= partKey.Length - 1 || HoldsDesign(partKey[(cut + 1)..])
         || partKey.Contains(CastMark, StringComparison.Ordinal)
         ? null : partKey[(cut + 1)..];
   }

   private static bool HoldsDesign(string key) =>
      key.Contains(IdMark, StringComparison.Ordinal) || key.Contains('@', StringComparison.Ordinal);

   /// <summary>The pattern a part is shaped to, its shape's plain one when it has none; <see langword="null" /> if it isn't a part.</summary>
   public Pattern? PatternOf(string partKey)
   {
      if (Find(partKey) is not { Kind: ItemKind.Part, Shape: { } shapeKey } part)
      {
         return null;
      }

      if (part.Pattern is null)
      {
         return ShapeByKey(shapeKey) is { } shape ? Pattern.Plain(shape) : null;
      }

      return Pattern.Parse(part.Pattern, ShapeByKey);
   }

   /// <summary>The outline a part is shaped to; <see langword="null" /> if it isn't a part, or its drawn design has a problem.</summary>
   public OutlinePattern? OutlineOf(string partKey)
   {
      if (Find(partKey) is not { Kind: ItemKind.Part, Shape: { } shapeKey } part)
      {
         return null;
      }

      var design = part.Pattern ?? shapeKey;

      if (design.Contains(IdMark, StringComparison.Ordinal))
      {
         return DrawnOutline(design) is { } drawn && drawn.Check() is null ? drawn : null;
      }

      if (_outlines.TryGetValue(design, out var known))
      {
         return known;
      }

      var outline = part.Pattern is not null
         ? Pattern.Parse(design, ShapeByKey) is { } pattern ? OutlinePattern.From(pattern) : null
         : ShapeByKey(shapeKey) is { } shape ? OutlinePattern.Starting(shape) : null;

      if (outline is not null)
      {
         _outlines[design] = outline;
      }

      return outline;
   }

   /// <summary>Keeps an outline worked out elsewhere, for a drawn design only when it's sound and not kept already.</summary>
   public void Remember(string design, OutlinePattern outline)
   {
      if (!design.Contains(IdMark, StringComparison.Ordinal))
      {
         _outlines.TryAdd(design, outline);
      }
      else if (outline.Key == design && outline.Check() is null && !_drawn.ContainsKey(design))
      {
         Keep(outline);
      }
   }

   /// <summary>What's wrong with a drawn part's design; <see langword="null" /> when nothing is, or it isn't a drawn part.</summary>
   public string? DrawnProblem(string partKey)
   {
      if (partKey.Length > MaxKeyLength || IdOf(partKey) is not null || DrawnMaterialOf(partKey) is not { } material)
      {
         return null;
      }

      var shape = ShapeByKey(partKey[..partKey.IndexOf(IdMark, StringComparison.Ordinal)]);

      return shape is not null && Find(material)?.Material is { } info && shape.Classes.Contains(info.Class)
         ? DrawnOutline(partKey[..^(material.Length + 1)])?.Check() : null;
   }

   /// <summary>
   ///   The outline of a drawn design: one kept, one read from <see cref="ReadElsewhere" />, or one read off its key
   ///   while <see cref="ReadsLeft" /> allows; <see langword="null" /> when there's none.
   /// </summary>
   public OutlinePattern? DrawnOutline(string design)
   {
      // A hit moves the design to the front, so designs in use aren't the ones trimmed.
      if (_drawn.TryGetValue(design, out var node))
      {
         _drawnOrder.Remove(node);
         _drawnOrder.AddFirst(node);
         return node.Value;
      }

      if (ReadElsewhere is { } readElsewhere)
      {
         var read = readElsewhere(design);

         if (read is null || read.Key != design || read.Check() is not null)
         {
            return null;
         }

         // The reader may have kept the design itself, for instance through Remember. The one
         // already kept is returned rather than replaced.
         return _drawn.TryGetValue(design, out var kept) ? kept.Value : Keep(read);
      }

      if (_readsLeft is { } left)
      {
         if (left <= 0)
         {
            ReadsRefused = true;
            return null;
         }

         // The count is spent before reading, so a key that yields no outline still uses one read.
         // At zero the read is refused and ReadsRefused is set. Setting ReadsLeft clears it again.
         _readsLeft = left - 1;
      }

      var outline = OutlinePattern.Read(design, ShapeByKey);

      // Plain outlines aren't drawn designs. OutlineOf caches them in _outlines instead.
      if (outline is null || outline.IsPlain)
      {
         return null;
      }

      // The outline is kept whether or not it checks out, so DrawnProblem can report what's wrong.
      // Callers that make items from it check it again.
      outline.Check();
      return Keep(outline);
   }

   /// <summary>
   /// Keeps a least-recently-used list. A node already held for the key is unlinked first, so the
   /// list never holds two nodes for one key. The 513th distinct design pushes out the one that
   /// went longest without a read.
   /// </summary>
   private OutlinePattern Keep(OutlinePattern outline)
   {
      if (_drawn.Remove(outline.Key, out var old))
      {
         _drawnOrder.Remove(old);
      }

      _drawn[outline.Key] = _drawnOrder.AddFirst(outline);

      if (_drawn.Count > DrawnKept && _drawnOrder.Last is { } last)
      {
         _drawnOrder.RemoveLast();
         _drawn.Remove(last.Value.Key);
      }

      return outline;
   }

   /// <summary>The key of a part of this pattern in this material.</summary>
   public static string PartKey(Pattern pattern, string material) => PartKey(pattern.Key, material);

   /// <summary>The key of a part of this outline in this material.</summary>
   public static string PartKey(OutlinePattern outline, string material) => PartKey(outline.Key, material);

   /// <summary>Adds an item made while the game runs, unless one with its key is there already.</summary>
   public void AddRuntime(ItemType item)
   {
      if (_byKey.TryAdd(item.Key, item))
      {
         _all.Add(item);
      }
   }

   /// <summary>The item with this key.</summary>
   /// <exception cref="KeyNotFoundException">No item has the key.</exception>
   public ItemType this[string key] =>
      Find(key) ?? throw new KeyNotFoundException($"No item has the key '{key}'.");

   /// <summary>Whether an item has this key.</summary>
   public bool Contains(string key) => Find(key) is not null;

   /// <summary>The metals an item is made of: its alloy, or a pure metal's one element; <see langword="null" /> otherwise.</summary>
   public MetalMix? MixOf(string key)
   {
      if (Find(key) is not { } item)
      {
         return null;
      }

      if (item.Alloy is { } alloy)
      {
         return alloy;
      }

      return item.Kind is ItemKind.Metal or ItemKind.Currency && item.Formula is { } formula
         && Elements.FindBySymbol(formula) is { } element && Bonding.IsMetal(element)
         ? MetalMix.FromMasses([(element, 1d)], 3) : null;
   }

   /// <summary>The key of what crushing this item gives; <see langword="null" /> if it can't be crushed.</summary>
   public string? CrushedOf(string key) =>
      Find(key) is { Crushable: true } && _byKey.ContainsKey(CrushedPrefix + key) ? CrushedPrefix + key : null;

   /// <summary>The key of the heavy grit washing this item gives; <see langword="null" /> if there's none.</summary>
   public string? ConcentrateOf(string key)
   {
      if (Find(key) is not { } item)
      {
         return null;
      }

      if (item.WashedFrom is not null)
      {
         return key;
      }

      if (item.CrushedFrom is { } source)
      {
         return ConcentrateOf(source);
      }

      return item.Kind == ItemKind.Ore && _byKey.ContainsKey(ConcentratePrefix + key) ? ConcentratePrefix + key : null;
   }

   /// <summary>The density of an item's mineral, in kg/m³; <see langword="null" /> when it isn't known.</summary>
   public double? MineralDensityOf(string key)
   {
      if (Find(key) is not { } item)
      {
         return null;
      }

      if (item.MineralKgM3 is { } kg)
      {
         return kg;
      }

      return item.Mineral is { } mineral && Elements.FindBySymbol(mineral) is { Forms: { Count: > 0 } forms }
         ? forms[0].DensityKgM3 : null;
   }

   /// <summary>The key of the item a mix of metals is: a pure metal's own item, else the alloy's.</summary>
   public string ItemFor(MetalMix mix)
   {
      if (mix.IsPure
          && _all.FirstOrDefault(i => i.Kind is ItemKind.Metal or ItemKind.Currency && i.Formula == mix.Main.Symbol) is { } pure)
      {
         return pure.Key;
      }

      // Called for its effect: Find builds and adds the alloy item, so the returned key resolves
      // afterwards.
      Find(mix.Key);
      return mix.Key;
   }

   /// <summary>The game's own items, read from the embedded data.</summary>
   public static ItemRegistry LoadDefault()
   {
      using var stream = typeof(ItemRegistry).Assembly.GetManifestResourceStream(DefaultResourceName)
         ?? throw new InvalidOperationException($"The embedded resource '{DefaultResourceName}' is missing.");

      return Load(stream, DefaultElements.Value);
   }

   /// <summary>Reads and checks items from JSON, adding the parts, fastenings, crushed rock and grit they make.</summary>
   /// <exception cref="InvalidDataException">The data is empty or doesn't hold together.</exception>
   public static ItemRegistry Load(Stream json, ElementTable? elements = null)
   {
      elements ??= DefaultElements.Value;

      var file = JsonSerializer.Deserialize<ItemFile>(json, JsonOptions)
         ?? throw new InvalidDataException("The item data is empty.");

      var items = file.Items.Select(item =>
         item.Material is { Class: "metal" } material && item.Formula is { } formula
            && elements.FindBySymbol(formula) is { } element
            ? item with { Material = WithMetal(material, MetalRules.Of(element)) }
            : item).ToList();

      var shapes = file.Shapes ?? Array.Empty<ShapeType>();
      var tools = file.Tools ?? Array.Empty<ToolType>();
      var weapons = file.Weapons ?? Array.Empty<WeaponType>();
      var fastenings = file.Fastenings ?? Array.Empty<FasteningType>();
      var materials = items.Where(i => i.Material is not null).ToList();
      var byKey = items.ToDictionary(i => i.Key, StringComparer.Ordinal);

      foreach (var shape in shapes)
      {
         var makes = shape.Makes;

         if (makes is not null && !tools.Any(t => t.Key == makes) && !weapons.Any(w => w.Key == makes))
         {
            throw new InvalidDataException($"The shape '{shape.Key}' makes '{makes}', which is no tool or weapon.");
         }

         var handles = shape.StockHandles;

         if (handles is not null && (shape.Makes is null || handles.Count == 0
             || handles.Any(h => !shapes.Any(s => s.Key == h && s.Handle))))
         {
            throw new InvalidDataException(
               $"The shape '{shape.Key}' is put together as a stock tool on a shape that's no handle, or isn't a head.");
         }

         // Every part of a data material is made now. Find only builds parts at run time for
         // alloys and patterns.
         items.AddRange(materials.Where(m => shape.Classes.Contains(m.Material!.Class)).Select(m => MakePart(shape, m)));
      }

      foreach (var fastening in fastenings)
      {
         if (shapes.Any(s => s.Key == fastening.Key))
         {
            throw new InvalidDataException(
               $"The fastening '{fastening.Key}' has a shape's key, so its items would be taken for parts.");
         }

         items.AddRange(fastening.IsCord
            ? fastening.Sizes.Select(size => MakeFastening(fastening, size, byKey[fastening.MadeFrom]))
            : materials.Where(m => fastening.Classes.Contains(m.Material!.Class))
               .SelectMany(_ => fastening.Sizes, (material, size) => MakeFastening(fastening, size, material)));
      }

      CheckGrit(items, shapes, fastenings, elements);
      // ToList is needed: adding to the list while still enumerating it would throw.
      items.AddRange(items.Where(i => i.Crushable).Select(MakeCrushed).ToList());
      // Crushed ore is left out, so each ore gets one grit item. ConcentrateOf leads crushed ore
      // back to its source's grit.
      items.AddRange(items.Where(i => i is { Kind: ItemKind.Ore, Mineral: not null, CrushedFrom: null })
         .Select(MakeConcentrate).ToList());

      // Catches clashes between data items and generated ones, for instance a data item keyed like
      // "shape_material".
      var duplicate = items.GroupBy(i => i.Key).FirstOrDefault(g => g.Count() > 1);

      if (duplicate is not null)
      {
         throw new InvalidDataException($"The item key '{duplicate.Key}' is used more than once.");
      }

      // Only data items count as targets here, since byKey was built before any parts or grit were
      // added.
      var unheated = items.FirstOrDefault(i => i.Heated is { } heated && !byKey.ContainsKey(heated.Into));

      if (unheated is not null)
      {
         throw new InvalidDataException(
            $"The item '{unheated.Key}' is heated into '{unheated.Heated!.Into}', which is no item.");
      }

      var unknownMineral = items.FirstOrDefault(i => i.Minerals?.Any(m => !Substances.IsFormula(m, elements)) == true);

      if (unknownMineral is not null)
      {
         throw new InvalidDataException(
            $"The item '{unknownMineral.Key}' lists a mineral that isn't a formula of known elements.");
      }

      var runtime = items.FirstOrDefault(i =>
         i.Kind is ItemKind.CopiedPage or ItemKind.PatternSheet || CopiedPage.IsCopyKey(i.Key));

      if (runtime is not null)
      {
         throw new InvalidDataException(
            $"The item '{runtime.Key}' is a copied page's or a pattern sheet's, which are made while the game runs.");
      }

      var moulds = file.Moulds ?? Array.Empty<MouldKind>();
      CheckMoulds(moulds, shapes, fastenings, byKey);
      CheckHauling(items, shapes);
      return new ItemRegistry(items, shapes, tools, weapons, fastenings, moulds, elements);
   }

   private static void CheckHauling(List<ItemType> items, IReadOnlyList<ShapeType> shapes)
   {
      var misplaced = shapes.FirstOrDefault(s =>
         s.Mechanism is { } mechanism && MechanismParts.KindNamed(mechanism) == PartKind.None);

      if (misplaced is not null)
      {
         throw new InvalidDataException(
            $"The shape '{misplaced.Key}' is set in place as '{misplaced.Mechanism}', which is no kind of part.");
      }

      foreach (var item in items)
      {
         PartKind? kind = item.Mechanism is null ? null : MechanismParts.KindNamed(item.Mechanism);

         if (kind == PartKind.None)
         {
            throw new InvalidDataException(
               $"The item '{item.Key}' is set in place as '{item.Mechanism}', which is no kind of part.");
         }

         var weighed = item.UnitKg > 0 && double.IsFinite(item.UnitKg);

         if (item.Belt is { } belt && (!weighed
             || !new[] { belt.LengthM, belt.WidthCm, belt.ThicknessMm, belt.StrengthMpa }.All(n => n > 0 && double.IsFinite(n))))
         {
            throw new InvalidDataException(
               $"The belt '{item.Key}' needs a weight, a length, a width, a thickness and a strength, each above 0.");
         }

         if ((kind == PartKind.WaterWheel) != (item.WaterWheel is not null))
         {
            throw new InvalidDataException(
               $"The item '{item.Key}' needs both or neither of a water wheel's place and its size.");
         }

         if (item.WaterWheel is { } wheel && !(weighed
             && wheel.AcrossM is >= 1d and <= 4d
             && wheel.WidthM is > 0d and <= 0.5
             && wheel.PaddleM > 0
             && wheel.PaddleM <= wheel.AcrossM / 2))
         {
            throw new InvalidDataException(
               $"The paddle wheel '{item.Key}' needs a weight above 0, 1 to 4 m across, up to 0.5 m wide, and paddles no deeper than half across.");
         }

         if (item.Rope is { } rope && (!weighed
             || !new[] { rope.LengthM, rope.ThicknessCm, rope.StrengthMpa }.All(n => n > 0 && double.IsFinite(n))))
         {
            throw new InvalidDataException(
               $"The rope '{item.Key}' needs a weight, a length, a thickness and a strength, each above 0.");
         }

         if ((kind == PartKind.Drum) != (item.Drum is not null))
         {
            throw new InvalidDataException(
               $"The item '{item.Key}' needs both or neither of a drum's place and its size.");
         }

         if (item.Drum is { } drum && !(weighed
             && drum.AcrossM is >= 0.2 and <= 4d
             && drum.WidthM is > 0d and <= 0.5
             && drum.HoldsM > 0
             && double.IsFinite(drum.HoldsM)))
         {
            throw new InvalidDataException(
               $"The drum '{item.Key}' needs a weight above 0, 20 cm to 4 m across, up to 0.5 m wide, and room for some rope.");
         }

         if ((item.Fixture is null ? 0 : 1) + (item.Mechanism is null ? 0 : 1)
             + (item.Belt is null ? 0 : 1) + (item.Rope is null ? 0 : 1) > 1)
         {
            throw new InvalidDataException(
               $"The item '{item.Key}' can be only one of a fixture, a hauling part, a belt and a rope.");
         }

         if (item.Panel is { } panel && !(weighed
             && panel.ThicknessCm is > 0d and <= 10d
             && (panel.StrengthMpa > 0 || panel.SpanM > 0)
             && panel.StrengthMpa is null or < 10000d
             && panel.SpanM is null or <= 10d
             && panel.Fastenings is >= 1 and <= 8
             && panel.SeeThrough == PieceParts.IsSeeThrough(item.Key)))
         {
            throw new InvalidDataException(
               $"The panel '{item.Key}' needs a weight, a thickness up to 10 cm, a strength or a reach, a few pegs, and a key starting 'glass' if and only if it's see-through.");
         }
      }
   }

   private static void CheckMoulds(
      IReadOnlyList<MouldKind> moulds, IReadOnlyList<ShapeType> shapes,
      IReadOnlyList<FasteningType> fastenings, Dictionary<string, ItemType> items
   )
   {
      // A shape or fastening keyed "mould" would make parts such as "mould_iron", which Find would
      // take for a mould's key.
      var prefix = MouldPrefix.TrimEnd('_');
      var clash = shapes.Select(s => s.Key).Concat(fastenings.Select(f => f.Key))
         .FirstOrDefault(k => k == prefix || k.StartsWith(MouldPrefix, StringComparison.Ordinal));

      if (clash is not null)
      {
         throw new InvalidDataException($"'{clash}' starts as a mould's key does, so moulds would be taken for it.");
      }

      foreach (var mould in moulds)
      {
         // Lower-case letters only keeps MouldKeyParts' split unambiguous.
         if (mould.Key.Length == 0 || !mould.Key.All(char.IsAsciiLetterLower))
         {
            throw new InvalidDataException($"The mould '{mould.Key}' needs a key of lower-case letters alone.");
         }

         if (CastFinish.Reserved.Contains(mould.Key))
         {
            throw new InvalidDataException(
               $"The mould '{mould.Key}' has a key a cast part's finish uses, so cast parts' keys would read wrongly.");
         }

         if (mould.Pours < 1 || mould.RoughMm <= 0 || mould.Needs.Count == 0
             || mould.Needs.Concat(mould.Leaves).Any(n => !items.ContainsKey(n.Item) || n.Kg <= 0))
         {
            throw new InvalidDataException(
               $"The mould '{mould.Key}' needs a pour or more, a finest edge, and things to make it of that are items.");
         }
      }

      var twice = moulds.GroupBy(m => m.Key).FirstOrDefault(g => g.Count() > 1);

      if (twice is not null)
      {
         throw new InvalidDataException($"The mould '{twice.Key}' is listed more than once.");
      }
   }

   private static void CheckGrit(
      List<ItemType> items, IReadOnlyList<ShapeType> shapes,
      IReadOnlyList<FasteningType> fastenings, ElementTable elements
   )
   {
      string[] prefixes = [CrushedPrefix, ConcentratePrefix, .. WetItems.Prefixes];

      // Appending "_" also catches a key equal to a prefix without its underscore. "crushed"
      // becomes "crushed_" and clashes.
      var clash = items.Select(i => i.Key).Concat(shapes.Select(s => s.Key)).Concat(fastenings.Select(f => f.Key))
         .FirstOrDefault(k => prefixes.Any(p => (k + "_").StartsWith(p, StringComparison.Ordinal)));

      if (clash is not null)
      {
         throw new InvalidDataException(
            $"'{clash}' starts as crushed rock's, heavy grit's, a solution's, a solid's or a mix's keys do, so it would be taken for them.");
      }

      foreach (var ore in items.Where(i => i is { Kind: ItemKind.Ore, Mineral: not null }))
      {
         var known = ore.MineralKgM3 is { } kg
            ? kg > 0 && double.IsFinite(kg)
            : elements.FindBySymbol(ore.Mineral!)?.Forms is { Count: > 0 };

         if (!known)
         {
            throw new InvalidDataException(
               $"The ore '{ore.Key}' needs its mineral's density ('mineralKgM3', above 0): its mineral isn't one element alone.");
         }
      }

      var notRock = items.FirstOrDefault(i => i.Crushable && i.Kind is not (ItemKind.Ore or ItemKind.Rock));

      if (notRock is not null)
      {
         throw new InvalidDataException(
            $"The item '{notRock.Key}' is marked crushable, but only ore, rock, crystals and crusts are.");
      }

      var badVessel = items.FirstOrDefault(i => i.Vessel is { } vessel
         && (!(vessel.HoldsKg >= 0 && double.IsFinite(vessel.HoldsKg)
               && vessel.MaxC > 0 && double.IsFinite(vessel.MaxC)
               && vessel.SeepsKgPerMinute >= 0 && double.IsFinite(vessel.SeepsKgPerMinute))
            || !(i.UnitKg > 0)));

      if (badVessel is not null)
      {
         throw new InvalidDataException(
            $"The vessel '{badVessel.Key}' needs a weight of its own, and what it holds, how hot it takes and what seeps from it as numbers, none below 0.");
      }
   }

   /// <summary>
   /// Crushed rock keeps its source's kind and mineral data, so it can be washed and heated like
   /// its source.
   /// </summary>
   private static ItemType MakeCrushed(ItemType source) => new()
   {
      Key = CrushedPrefix + source.Key,
      Name = "Crushed " + GritLook(source),
      Kind = source.Kind,
      LooksLike = source.PlaceAs ?? source.LaysAs ?? source.LooksLike,
      Mineral = source.Mineral,
      MineralKgM3 = source.MineralKgM3,
      Minerals = source.Minerals,
      Magnetic = source.Magnetic,
      Formula = source.Formula,
      Purity = source.Purity,
      Heated = source.Heated,
      CrushedFrom = source.Key
   };

   private static ItemType MakeConcentrate(ItemType ore) => new()
   {
      Key = ConcentratePrefix + ore.Key,
      Name = "Heavy grit of " + GritLook(ore),
      Kind = ItemKind.Ore,
      LooksLike = ore.PlaceAs ?? ore.LaysAs ?? ore.LooksLike,
      Mineral = ore.Mineral,
      MineralKgM3 = ore.MineralKgM3,
      Minerals = ore.Minerals,
      Magnetic = ore.Magnetic,
      Formula = ore.Formula,
      Purity = ore.Purity,
      WashedFrom = ore.Key
   };

   private static string GritLook(ItemType source)
   {
      // "Iron ore chunks" gives "iron ore", and "Granite stones" gives "granite stone".
      var look = source.Name.Replace(" chunks", "", StringComparison.Ordinal)
         .Replace("broken stones", "stone", StringComparison.Ordinal);
      look = look.EndsWith(" stones", StringComparison.Ordinal) ? look[..^1] : look;
      return $"{char.ToLowerInvariant(look[0])}{look[1..]}";
   }

   private static MaterialInfo WithMetal(MaterialInfo material, MetalProperties metal) => material with
   {
      DensityKgM3 = metal.DensityKgM3,
      StrengthMpa = metal.StrengthMpa,
      Hardness = metal.Hardness,
      Toughness = metal.Toughness,
      StiffnessGpa = metal.StiffnessGpa
   };

   private ItemType? MakeTool(ItemType head, ItemType handle, ItemType fastening)
   {
      var makes = ShapeByKey(head.Shape!)?.Makes ?? "";
      var tool = ToolByKey(makes);
      var weapon = WeaponByKey(makes);

      if (tool is null && weapon is null)
      {
         return null;
      }

      // Drops "Sharpened " and upper-cases the next letter, so "Sharpened cast iron blade" reads
      // "Cast iron blade".
      var headName = head.Sharpened
         ? $"{char.ToUpperInvariant(head.Name[SharpenedNameStart.Length])}{head.Name[(SharpenedNameStart.Length + 1)..]}"
         : head.Name;
      // A head whose name already ends in a detail or finish words gets a comma before " on".
      var comma = head.Pattern is not null || head.Finish is { HasWords: true } ? "," : "";

      return new ItemType
      {
         Key = ToolKey(head, handle, fastening),
         Name = headName + comma + " on " + HandleLook(handle),
         Kind = tool is not null ? ItemKind.Tool : ItemKind.Weapon,
         UnitKg = Math.Round(head.UnitKg + handle.UnitKg + fastening.UnitKg, 6),
         Tool = tool?.Key,
         Weapon = weapon?.Key,
         MadeOf = head.MadeOf,
         HandleOf = handle.MadeOf,
         BindingOf = fastening.MadeOf,
         HeadPart = head.Key,
         HandlePart = handle.Key,
         BindingPart = fastening.Key
      };
   }

   private string HandleLook(ItemType handle)
   {
      var shape = ShapeByKey(handle.Shape!)!;
      var material = this[handle.MadeOf!].Material!;

      var state = handle.Finish?.Soundness switch
      {
         Soundness.Sound => "hammered ",
         Soundness.Cracked => "cracked ",
         Soundness.Burnt => "burnt ",
         _ => ""
      };

      var look = state + (handle.Cast is not null ? CastNameStart.ToLowerInvariant() : "") + material.Look.ToLowerInvariant();

      if (material.Class == "wood" && !look.Contains("wood", StringComparison.Ordinal))
      {
         look += " wooden";
      }

      // Strips the finish words that CastFrom appended. For a patterned handle, the detail after
      // the last comma is carried over.
      var bare = handle.Name[..^(handle.Finish?.Words.Length ?? 0)];
      var detail = handle.Pattern is not null ? ", " + bare[(bare.LastIndexOf(',') + 1)..].Trim() : "";

      // Chooses "a" or "an" by the first letter of the look, as in "an oak wooden handle".
      return $"{("aeiou".Contains(look[0], StringComparison.Ordinal) ? "an" : "a")} {look} {shape.Name}{detail}";
   }

   private static ItemType MakeMould(string casts, string what, MouldKind kind, int poursLeft) => new()
   {
      Key = MouldKey(casts, kind.Key, poursLeft),
      Name = kind.Pours > 1
         ? FormattableString.Invariant($"{kind.Title}: {what}, {poursLeft} {(poursLeft == 1 ? "pour" : "pours")} left")
         : kind.Title + ": " + what,
      Kind = ItemKind.Mould,
      UnitKg = Math.Round(kind.Kg, 3),
      Casts = casts,
      Mould = kind.Key,
      PoursLeft = poursLeft
   };

   private ItemType? MouldFrom(string key)
   {
      // The pours must be digits alone, 1 to the kind's Pours, and the rebuilt key must match
      // exactly. That gives each mould one key: "…_sand_03" parses as 3 but is refused.
      if (MouldKeyParts(key) is not { } parts
          || MouldKindByKey(parts.Kind) is not { } kind
          || !int.TryParse(parts.Pours, NumberStyles.None, CultureInfo.InvariantCulture, out var pours)
          || pours < 1 || pours > kind.Pours
          || MouldKey(parts.Casts, kind.Key, pours) != key
          || CastsWhat(parts.Casts) is not { } what)
      {
         return null;
      }

      var mould = MakeMould(parts.Casts, what.Name, kind, pours);
      return what.Read ? StandIn(mould) : Made(mould);
   }

   /// <summary>What a mould's key is made of: what it casts, its kind and its pours left; <see langword="null" /> if it isn't a mould's key.</summary>
   public static (string Casts, string Kind, string Pours)? MouldKeyParts(string key)
   {
      // Splits on the last two underscores, because what is cast may hold underscores of its own.
      // "mould_nail_small_sand_3" gives "nail_small", "sand" and "3". Mould kinds are lower-case
      // letters only, so the kind holds none.
      var last = key.LastIndexOf('_');
      // The guard keeps LastIndexOf from being given a negative start when there is no underscore.
      // It also refuses an empty casts part.
      var before = last > MouldPrefix.Length ? key.LastIndexOf('_', last - 1) : -1;

      if (!key.StartsWith(MouldPrefix, StringComparison.Ordinal) || before <= MouldPrefix.Length)
      {
         return null;
      }

      return (key[MouldPrefix.Length..before], key[(before + 1)..last], key[(last + 1)..]);
   }

   /// <summary>What's wrong with the drawn design a mould casts; <see langword="null" /> when nothing is, or it casts no drawn design.</summary>
   public string? MouldProblem(string key)
   {
      if (key.Length > MaxKeyLength || MouldKeyParts(key) is not { } parts
          || parts.Casts.Contains(CastMark, StringComparison.Ordinal)
          || parts.Casts.Contains(PartsMark, StringComparison.Ordinal))
      {
         return null;
      }

      var mark = parts.Casts.IndexOf(IdMark, StringComparison.Ordinal);

      return mark > 0 && ShapeByKey(parts.Casts[..mark]) is { Design: not null } shape && shape.Classes.Contains("metal")
         ? DrawnOutline(parts.Casts)?.Check() : null;
   }

   private ItemType? CastFrom(string key)
   {
      var mark = key.LastIndexOf(CastMark);

      // Needs exactly one ':', since the first and last must coincide. The finish must name a
      // known mould kind, on a metal part. Cold work needs a metal workable cold, and a quench
      // needs a mix that hardens.
      if (key.IndexOf(CastMark, StringComparison.Ordinal) != mark
          || CastFinish.Parse(key[(mark + 1)..]) is not { } finish
          || MouldKindByKey(finish.Mould) is null
          || Find(key[..mark]) is not { Kind: ItemKind.Part, MadeOf: { } metal } part
          || Find(metal)?.Material is not { Class: "metal" } material
          || (finish.ColdWorked && !material.WorkableCold)
          || (finish.Quench != QuenchKind.None && !HeatTreatment.Hardens(MixOf(metal))))
      {
         return null;
      }

      // Gives names such as "Cast iron blade" or "Sharpened cast iron blade". MakeTool relies on
      // this form when it strips "Sharpened ".
      var start = finish.Sharpened ? SharpenedNameStart + CastNameStart.ToLowerInvariant() : CastNameStart;
      var cast = part with
      {
         Key = key,
         Name = $"{start}{char.ToLowerInvariant(part.Name[0])}{part.Name[1..]}{finish.Words}",
         Finish = finish
      };

      return part.Reading ? StandIn(cast) : Made(cast);
   }

   private static ItemType MakeFastening(FasteningType fastening, FasteningSize size, ItemType material)
   {
      // A cord's weight goes by its length. What it takes to make goes by FromKgPerMetre in
      // TakesToMake.
      if (fastening.IsCord)
      {
         return new ItemType
         {
            Key = FasteningKey(fastening.Key, size.Key),
            Name = $"{char.ToUpperInvariant(fastening.Name[0])}{fastening.Name[1..]}, {size.Name}",
            Kind = ItemKind.Fastening,
            UnitKg = Math.Round(size.Metres * fastening.KgPerMetre, 3),
            MadeOf = material.Key,
            Formula = material.Formula,
            Purity = material.Purity,
            Fastening = fastening.Key,
            FasteningSize = size.Key
         };
      }

      var info = material.Material!;
      var name = info.Class == "wood" ? fastening.WoodName ?? fastening.Name : fastening.Name;

      // Rounding is floored at 1 g, so a tiny size keeps a weight. 2e-8 m³ at 7850 kg/m³ rounds to
      // 0, which becomes 0.001.
      return new ItemType
      {
         Key = FasteningKey(fastening.Key, size.Key, material.Key),
         Name = material.Alloy is null
            ? $"{info.Look} {name}, {size.Name}"
            : $"{char.ToUpperInvariant(name[0])}{name[1..]} of {char.ToLowerInvariant(material.Name[0])}{material.Name[1..]}, {size.Name}",
         Kind = ItemKind.Fastening,
         UnitKg = Math.Max(0.001, Math.Round(size.VolumeM3 * info.DensityKgM3, 3)),
         MadeOf = material.Key,
         Formula = material.Formula,
         Purity = material.Purity,
         Fastening = fastening.Key,
         FasteningSize = size.Key
      };
   }

   private static ItemType MakePart(ShapeType shape, ItemType material) => new()
   {
      Key = PartKey(shape.Key, material.Key),
      Name = material.Alloy is null
         ? material.Material!.Look + " " + shape.Name
         : $"{char.ToUpperInvariant(shape.Name[0])}{shape.Name[1..]} of {char.ToLowerInvariant(material.Name[0])}{material.Name[1..]}",
      Kind = ItemKind.Part,
      UnitKg = Math.Round(shape.VolumeM3 * material.Material!.DensityKgM3, 3),
      Shape = shape.Key,
      MadeOf = material.Key,
      Formula = material.Formula,
      Purity = material.Purity,
      Mechanism = shape.Mechanism
   };

   private static ItemType MakePart(Pattern pattern, ItemType material)
   {
      var part = MakePart(pattern.Shape, material);
      return part with
      {
         Key = PartKey(pattern, material.Key),
         Name = part.Name + ", " + pattern.NameDetail,
         UnitKg = Math.Max(0.001, Math.Round(pattern.VolumeM3 * material.Material!.DensityKgM3, 3)),
         Pattern = pattern.Key
      };
   }

   private static ItemType MakePart(OutlinePattern outline, ItemType material)
   {
      var part = MakePart(outline.Shape, material);
      return part with
      {
         Key = PartKey(outline, material.Key),
         Name = FormattableString.Invariant($"{part.Name}, {outline.LengthCm:0.#} cm"),
         UnitKg = Math.Max(0.001, Math.Round(outline.VolumeM3 * material.Material!.DensityKgM3, 3)),
         Pattern = outline.Key
      };
   }

   private ItemType? Find(string key)
   {
      if (_byKey.TryGetValue(key, out var known))
      {
         return known;
      }

      // Keys longer than this are refused before any parsing. Data items and items already made
      // are still found above, whatever their length.
      if (key.Length > MaxKeyLength)
      {
         return null;
      }

      // An individual resolves to its type's item, so the returned item's Key lacks the "#id"
      // ("saw_iron#k3" gives the item "saw_iron"). Only types marked Individual resolve this way.
      if (IdOf(key) is not null)
      {
         return Find(TypeKey(key)) is { Individual: true } type ? type : null;
      }

      if (key.StartsWith(MouldPrefix, StringComparison.Ordinal))
      {
         return MouldFrom(key);
      }

      if (WetItems.Prefixes.Any(p => key.StartsWith(p, StringComparison.Ordinal)))
      {
         // While ReadsLeft is set, no wet item is made. The failed lookup isn't remembered, so it
         // is tried again later.
         if (_readsLeft.HasValue || WetItems.From(this, key) is not { } wet)
         {
            return null;
         }

         AddRuntime(wet);
         return wet;
      }

      if (MetalMix.TryParse(key, Elements) is { IsPure: false } mix)
      {
         var alloy = MakeAlloy(mix);
         AddRuntime(alloy);
         return alloy;
      }

      // Blends are copies of the data item "ooze_mixed" with their own key, name and chains.
      // Without that item no blend resolves.
      if (OilMix.Parse(key) is { } oil && _byKey.TryGetValue("ooze_mixed", out var mixed))
      {
         var blend = mixed with { Key = key, Name = OilMix.Name(oil), Chains = OilMix.Chains(oil) };
         AddRuntime(blend);
         return blend;
      }

      if (key.StartsWith("wheelbarrow~", StringComparison.Ordinal))
      {
         return Hauling.BarrowItem(this, key) is { } barrow ? Made(barrow) : null;
      }

      // Needs exactly three pieces. PartFor rejects any '+' inside a piece. The rebuilt ToolKey
      // must equal the asked key, which turns away pieces that resolve to an item under another
      // key, such as a fastening given with an individual's id.
      if (key.Contains(PartsMark, StringComparison.Ordinal))
      {
         var parts = key.Split(PartsMark);

         if (parts.Length != 3 || HoldsDesign(parts[2])
             || Find(parts[2]) is not { Kind: ItemKind.Fastening } binding
             || PartFor(parts[0], true) is not { } head
             || PartFor(parts[1], false) is not { } handle
             || MakeTool(head, handle, binding) is not { } tool
             || tool.Key != key)
         {
            return null;
         }

         return head.Reading || handle.Reading ? StandIn(tool) : Made(tool);
      }

      if (key.Contains(CastMark, StringComparison.Ordinal))
      {
         return CastFrom(key);
      }

      foreach (var fastening in Fastenings.Where(f => !f.IsCord && key.StartsWith(f.Key + "_", StringComparison.Ordinal)))
      {
         foreach (var size in fastening.Sizes.Where(s =>
                     key.StartsWith(fastening.Key + "_" + s.Key + "_", StringComparison.Ordinal)))
         {
            var metal = key[(fastening.Key.Length + size.Key.Length + 2)..];

            // Only alloy metals need building here. Load already made every fastening and part of
            // each data material, and _byKey returns those before this point.
            if (MetalMix.TryParse(metal, Elements) is { IsPure: false }
                && Find(metal) is { Material: { } material } made
                && fastening.Classes.Contains(material.Class))
            {
               var item = MakeFastening(fastening, size, made);
               AddRuntime(item);
               return item;
            }
         }
      }

      var mark = key.IndexOf(IdMark, StringComparison.Ordinal);

      if (mark > 0)
      {
         if (DrawnMaterialOf(key) is not { } materialKey
             || ShapeByKey(key[..mark]) is not { Design: not null } shape
             || Find(materialKey) is not { Material: { } material } made
             || !shape.Classes.Contains(material.Class))
         {
            return null;
         }

         var design = key[..^(materialKey.Length + 1)];

         if (ReadElsewhere is not null && !_drawn.ContainsKey(design) && DrawnOutline(design) is null)
         {
            var standIn = MakePart(shape, made);
            return StandIn(standIn with { Key = key, Name = standIn.Name + ", drawn", Pattern = design });
         }

         // If the reader returned the design above, it is kept by now, so this second call is a
         // cache hit and doesn't read again.
         return DrawnOutline(design) is { } outline && outline.Check() is null ? Made(MakePart(outline, made)) : null;
      }

      var bend = key.IndexOf('@', StringComparison.Ordinal);

      if (bend > 0)
      {
         var cut = key.IndexOf('_', bend);

         if (cut < 0 || HoldsDesign(key[(cut + 1)..])
             || Pattern.Parse(key[..cut], ShapeByKey) is not { IsPlain: false } pattern
             || Find(key[(cut + 1)..]) is not { Material: { } material } made
             || !pattern.Shape.Classes.Contains(material.Class))
         {
            return null;
         }

         var part = MakePart(pattern, made);
         AddRuntime(part);
         return part;
      }

      foreach (var shape in Shapes.Where(s => key.StartsWith(s.Key + "_", StringComparison.Ordinal)))
      {
         var metal = key[(shape.Key.Length + 1)..];

         if (MetalMix.TryParse(metal, Elements) is { IsPure: false }
             && Find(metal) is { Material: { } material } made
             && shape.Classes.Contains(material.Class))
         {
            var part = MakePart(shape, made);
            AddRuntime(part);
            return part;
         }
      }

      return null;
   }

   private ItemType Made(ItemType item)
   {
      _standIns.Remove(item.Key);
      AddRuntime(item);
      return item;
   }

   private ItemType StandIn(ItemType item)
   {
      if (_standIns.TryGetValue(item.Key, out var kept))
      {
         return kept;
      }

      if (_standIns.Count >= DrawnKept)
      {
         _standIns.Clear();
      }

      var standIn = item with { Reading = true };
      _standIns[item.Key] = standIn;
      return standIn;
   }

   private ItemType MakeAlloy(MetalMix mix)
   {
      var metal = MetalRules.Of(mix);
      var look = LookOf(mix.Main);
      // Each metal is written as a percent with up to two decimals, under its item's look.
      var parts = string.Join(", ", mix.Parts.Select(p => FormattableString.Invariant($"{p.Item2:0.##}% {NameOf(p.Item1)}")));

      return new ItemType
      {
         Key = mix.Key,
         Name = look + " alloy (" + parts + ")",
         Kind = ItemKind.Metal,
         Material = WithMetal(new MaterialInfo { Class = "metal", Look = look + " alloy" }, metal),
         Alloy = mix
      };
   }

   /// <summary>
   /// Prefers a material's look, then the purest non-part item's name with that formula, then the
   /// element's own name.
   /// </summary>
   private string LookOf(Element element) =>
      _all.FirstOrDefault(i => i.Formula == element.Symbol && i.Material is not null)?.Material!.Look
      ?? _all.Where(i => i.Formula == element.Symbol && i.Kind != ItemKind.Part)
         .OrderByDescending(i => i.Purity).FirstOrDefault()?.Name
      ?? element.Name;

   private string NameOf(Element element)
   {
      var look = LookOf(element);
      return look == element.Name ? look : look.ToLowerInvariant();
   }

   /// <summary>
   /// Integer enum values in the JSON are refused; only the camel-case names read.
   /// </summary>
   private static readonly JsonSerializerOptions JsonOptions = new()
   {
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
      Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) }
   };

   /// <summary>
   /// The game's element table is loaded once and shared by every registry loaded without its own.
   /// </summary>
   private static readonly Lazy<ElementTable> DefaultElements = new(ElementTable.LoadDefault);

   private sealed record ItemFile
   {
      public required int Version { get; init; }
      public string? Notes { get; init; }
      public required IReadOnlyList<ItemType> Items { get; init; }
      public IReadOnlyList<ShapeType>? Shapes { get; init; }
      public IReadOnlyList<ToolType>? Tools { get; init; }
      public IReadOnlyList<WeaponType>? Weapons { get; init; }
      public IReadOnlyList<FasteningType>? Fastenings { get; init; }
      public IReadOnlyList<MouldKind>? Moulds { get; init; }
   }
}
