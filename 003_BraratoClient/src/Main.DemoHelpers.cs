/*
 * Helper objects that drive scripted client demos. Each one holds a reference to Main, or to a
 * demo that holds it, plus a few captured values, so that a method with no parameters can be
 * subscribed to a Godot SceneTree timer or a client event. The watchers poll game state by
 * re-arming a 0.5 s timer with their own Watch method. Each Watch stops re-arming once its
 * condition is met or a time limit measured from started on main._elapsed has passed. It then
 * calls SaveScreenshotAndQuit, either straight away or after a hold of at least HoldSeconds. The
 * one-field classes such as SeedSowing, BenchShape or StationSpot each bind a single argument for
 * one timed step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Items;
using Brarato.Core.Research;
using Brarato.Core.World;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

public partial class Main
{
	private sealed partial class ChemistryDemo
	{
		/// <summary>
		/// Set by TakeShot on its first call, so later callbacks (a shot timer firing after a
		/// time-limit shot, say) don't call SaveScreenshotAndQuit again.
		/// </summary>
		public bool shot;
		public Main main;
		/// <summary>
		/// Value of main._elapsed when the demo began; every time limit and printed time is
		/// measured from it.
		/// </summary>
		public double started;
		/// <summary>
		/// Null until the watched pot is first seen fizzing, then the elapsed time at that moment;
		/// the fizz period is counted from it.
		/// </summary>
		public double? fizzing;
		/// <summary>
		/// True once the assay step has been started, so the filter-and-metal step runs only once.
		/// </summary>
		public bool assaying;
		/// <summary>
		/// When false, the demo ends after the fizz report; when true, it goes on to the assay
		/// step.
		/// </summary>
		public bool assay;

		internal void TakeShot()
		{
			if (!shot)
			{
				shot = true;
				main.SaveScreenshotAndQuit();
			}
		}

		internal void OpenChemistry()
		{
			main._benchScreen.Demo("chemistry");
		}

		/// <summary>
		/// Checks run in this order on each poll: the 240 s limit, the first fizz, the end of
		/// ChemistryFizzSeconds of fizzing, then settled flakes during the assay. Only the last
		/// line re-arms the poll.
		/// </summary>
		internal void Watch()
		{
			// pot is null when there is no station, no chemistry state, or no vessel at "heat";
			// each later step checks for that.
			ChemistryVessel? pot = main._client.Station?.Chemistry?.At("heat");
			if (main._elapsed - started > 240.0)
			{
				GD.PrintErr("Demo: the chemistry bench's work wasn't done in four minutes; taking the shot anyway (" + (pot?.Looks ?? "nothing on the brazier") + ").");
				TakeShot();
				return;
			}
			if (!fizzing.HasValue && pot is not null && pot.Fizzing)
			{
				fizzing = main._elapsed;
				GD.Print(FormattableString.Invariant($"Demo: the pot on the brazier fizzes {main._elapsed - started:0} s in: {pot.Looks}"));
			}
			// The pattern both tests that fizzing has a value and unwraps it into since.
			if (!assaying && fizzing is double since && main._elapsed - since >= ChemistryFizzSeconds && pot is not null)
			{
				GD.Print(FormattableString.Invariant($"Demo: after {ChemistryFizzSeconds:0} s of fizzing, at {pot.TemperatureC:0} °C: {pot.Looks} {pot.Smell}"));
				if (!assay)
				{
					// Returning without re-arming Watch ends the polling; the shot follows after a
					// hold of at least one second.
					main.GetTree().CreateTimer(Math.Max(1.0, main._settings.HoldSeconds)).Timeout += TakeShot;
					return;
				}
				assaying = true;
				GD.Print("Demo: pouring it through the filter, and putting grey metal in what ran through, on the brazier.");
				main._benchScreen.Demo("assay");
			}
			// Flakes count once the solid mass exceeds the lumps' own mass by 0.02 kg or more:
			// lumps of 0.10 kg in 0.13 kg of solid leave 0.03, so the shot is scheduled.
			if (assaying && pot is not null && pot.Lumps is { Count: > 0 } && pot.SolidKg - pot.Lumps.Sum(l => l.Kg) >= 0.02f)
			{
				GD.Print(FormattableString.Invariant($"Demo: flakes settled {main._elapsed - started:0} s in, at {pot.TemperatureC:0} °C: {pot.Looks}"));
				main.GetTree().CreateTimer(Math.Max(1.0, main._settings.HoldSeconds)).Timeout += TakeShot;
				return;
			}
			// Each poll adds exactly one new timer, so only one poll is pending at a time for each
			// chain that was started.
			main.GetTree().CreateTimer(0.5).Timeout += Watch;
		}
	}

	private sealed class HazeDemo
	{
		public bool shot;
		public Main main;
		public double started;

		internal void TakeShot()
		{
			if (!shot)
			{
				shot = true;
				main.SaveScreenshotAndQuit();
			}
		}

		internal void Watch()
		{
			// When Air is null the lifted comparison is false, so a missing air reading keeps the
			// demo waiting.
			if (main._client.Air?.Band > 0)
			{
				GD.Print(FormattableString.Invariant($"Demo: the air turned sour {main._elapsed - started:0} s in: band {main._client.Air?.Band}, haze {main._client.Air?.Haze:0.00}."));
				// Holds for at least six seconds, or HoldSeconds if that is longer, before
				// ReportHaze prints the haze a second time and takes the shot.
				main.GetTree().CreateTimer(Math.Max(6.0, main._settings.HoldSeconds)).Timeout += ReportHaze;
				return;
			}
			if (main._elapsed - started > 60.0)
			{
				GD.PrintErr("Demo: the air didn't turn sour in a minute (type pollute NAME 200 first); taking the shot anyway.");
				TakeShot();
				return;
			}
			main.GetTree().CreateTimer(0.5).Timeout += Watch;
		}

		internal void ReportHaze()
		{
			GD.Print(FormattableString.Invariant($"Demo: the haze now: band {main._client.Air?.Band}, haze {main._client.Air?.Haze:0.00}."));
			TakeShot();
		}
	}

	private sealed class SaplingDemo
	{
		public bool shot;
		public Main main;
		/// <summary>
		/// Block positions where seeds were sown; IsShoot checks each one, and the shoot search
		/// skips them.
		/// </summary>
		public List<BlockPos> planted;
		/// <summary>
		/// Block id that World.GetBlock returns for a sapling.
		/// </summary>
		public ushort sapling;
		public double started;
		public System.Numerics.Vector3 feet;

		internal void TakeShot()
		{
			if (!shot)
			{
				shot = true;
				main.SaveScreenshotAndQuit();
			}
		}

		/// <summary>
		/// Contains is checked first, so the indexer is only reached for registered items.
		/// </summary>
		internal bool IsSeed((string, float) e)
		{
			return main._client.Items.Contains(e.Item1) && main._client.Items[e.Item1].SeedOf != null;
		}

		internal void Watch()
		{
			// Keeps waiting while any planted spot is not yet a sapling, but for no longer than 10
			// s.
			int shoots = planted.Count(IsShoot);
			if (shoots < planted.Count && main._elapsed - started < 10.0)
			{
				main.GetTree().CreateTimer(0.5).Timeout += Watch;
				return;
			}
			GD.Print(FormattableString.Invariant($"Demo: {shoots} of {planted.Count} seeds came up as shoots {main._elapsed - started:0.0} s in."));
			BlockPos origin = BlockPos.FromMeters(feet.X, feet.Y + 0.01f, feet.Z);
			BlockPos? nearest = null;
			// Scans 65 × 17 × 65 blocks around the feet for a sapling that wasn't planted here. It
			// keeps the one with the smallest horizontal squared distance and ignores height; on a
			// tie the one found first stays, because >= skips the later one.
			for (int dy = -8; dy <= 8; dy++)
			{
				for (int dz = -32; dz <= 32; dz++)
				{
					for (int dx = -32; dx <= 32; dx++)
					{
						BlockPos at = origin.Offset(dx, dy, dz);
						if (main._client.World.GetBlock(at) != sapling || planted.Contains(at))
							continue;
						if (nearest is BlockPos best && dx * dx + dz * dz >= (best.X - origin.X) * (best.X - origin.X) + (best.Z - origin.Z) * (best.Z - origin.Z))
							continue;
						nearest = at;
					}
				}
			}
			// Half a metre per block: the centre of block X = 10 lies at (10 + 0.5) × 0.5 = 5.25
			// m, so the 32-block search half-width matches the 16 m in the message.
			const float blockSize = 0.5f;
			if (nearest is BlockPos shoot)
			{
				// Horizontal distance only, from the block's centre column to the feet.
				double away = Math.Sqrt(Math.Pow((shoot.X + 0.5) * blockSize - feet.X, 2.0) + Math.Pow((shoot.Z + 0.5) * blockSize - feet.Z, 2.0));
				GD.Print(FormattableString.Invariant($"Demo: a stump's shoot at block {shoot.X} {shoot.Y} {shoot.Z}, {away:0.0} m away; looking at it."));
				main._player.LookAt(new System.Numerics.Vector3(shoot.X + 0.5f, shoot.Y + 0.3f, shoot.Z + 0.5f) * blockSize);
			}
			else if (planted.Count > 0)
			{
				GD.Print("Demo: no stump's shoot within 16 m (type fell NAME and grow 5 first to see one); looking at the row planted.");
				// The middle entry of the row: with 5 planted spots this is index 2.
				BlockPos middle = planted[planted.Count / 2];
				main._player.LookAt(new System.Numerics.Vector3(middle.X + 0.5f, middle.Y + 0.2f, middle.Z + 0.5f) * blockSize);
			}
			main.GetTree().CreateTimer(Math.Max(1.0, main._settings.HoldSeconds)).Timeout += TakeShot;
		}

		internal bool IsShoot(BlockPos p)
		{
			return main._client.World.GetBlock(p) == sapling;
		}
	}

	private sealed class SeedSowing
	{
		public string seed;
		public BlockPos space;
		public SaplingDemo demo;

		/// <summary>
		/// Puts the seed in hand before asking the client to use it on space.
		/// </summary>
		internal void Sow()
		{
			demo.main._player.Hotbar.Hold(seed);
			demo.main._client.UseItem(seed, space);
		}
	}

	private sealed class NotebookDemo
	{
		public bool shot;
		public Main main;
		/// <summary>
		/// Inventory item keys noted before copying, so IsNewCopy can tell a fresh copy from one
		/// already carried.
		/// </summary>
		public HashSet<string> before;

		internal void TakeShot()
		{
			if (!shot)
			{
				shot = true;
				main.SaveScreenshotAndQuit();
			}
		}

		internal void OpenSubstances()
		{
			main._notebook.Demo("substances");
		}

		internal void CopyShownPage()
		{
			string? page = main._notebook.PageShowing;
			if (page != null)
			{
				main._client.CopyPage(page);
				GD.Print("Demo: copying the notebook's page " + page + ".");
				return;
			}
			GD.PrintErr("The notebook has no page to copy: fill it first with the server's \"notebook NAME fill\".");
		}

		/// <summary>
		/// The copied page itself isn't used; its arrival only schedules the shot.
		/// </summary>
		internal void OnPageCopied(CopiedPage page)
		{
			main.GetTree().CreateTimer(Math.Max(1.0, main._settings.HoldSeconds)).Timeout += TakeShot;
		}

		/// <summary>
		/// Polls every 0.3 s until a copy key appears that wasn't carried before. It then closes
		/// the notebook, opens the player's inventory and reads that copy one second later; the
		/// lambda captures copy.
		/// </summary>
		internal void WatchForCopy()
		{
			string? copy = main._client.Inventory.Select(e => e.Item1).FirstOrDefault(IsNewCopy);
			if (copy == null)
			{
				main.GetTree().CreateTimer(0.3).Timeout += WatchForCopy;
				return;
			}
			main._notebook.Close();
			main._player.OpenInventory(null);
			main.GetTree().CreateTimer(1.0).Timeout += () => main._client.ReadPage(copy);
			GD.Print("Demo: reading " + copy + ".");
		}

		internal bool IsNewCopy(string item)
		{
			return CopiedPage.IsCopyKey(item) && !before.Contains(item);
		}
	}

	private sealed class PatternCopy
	{
		public string template;
		public NotebookDemo demo;

		internal void Copy()
		{
			demo.main._client.CopyPattern(template);
		}
	}

	private sealed class ScriptedDemo
	{
		public Main main;
		/// <summary>
		/// Item key dropped by DropLoose and left out by DropOtherBulk.
		/// </summary>
		public string loose;
		public string barrow;
		public RaycastHit ground;
		public BlockPos box;
		public BlockPos stall;

		internal bool IsPlaceable((string, float) e)
		{
			return main._client.Items[e.Item1].PlaceAs != null;
		}

		internal void DropLoose()
		{
			main._client.Drop(loose, 100000f);
		}

		internal void DropOtherBulk()
		{
			// When nothing matches, FirstOrDefault on a value tuple gives the default tuple, whose
			// Item1 is null; hence the check.
			string? bulk = main._client.Inventory.FirstOrDefault(IsOtherBulk).Item1;
			if (bulk != null)
				main._client.Drop(bulk, 100000f);
		}

		internal bool IsOtherBulk((string, float) e)
		{
			return main._client.Items[e.Item1].Kind == ItemKind.Bulk && e.Item1 != loose;
		}

		/// <summary>
		/// True only for registered items whose Tool is "pick" or "shovel".
		/// </summary>
		internal bool IsDiggingTool((string, float) e)
		{
			if (!main._client.Items.Contains(e.Item1))
				return false;
			string tool = main._client.Items[e.Item1].Tool;
			return tool == "pick" || tool == "shovel";
		}

		internal void OpenInventory()
		{
			main._player.OpenInventory(null);
		}

		internal void InspectTool()
		{
			string? tool = main._client.Inventory.FirstOrDefault(IsHeadedTool).Item1;
			if (tool != null)
			{
				main._inventory.Inspect(tool);
				GD.Print("Scripted: inspecting " + tool + ".");
				return;
			}
			GD.PrintErr("Nothing carried to inspect: give the player a tool first.");
		}

		/// <summary>
		/// A headed tool is an individual item that has a HeadPart.
		/// </summary>
		internal bool IsHeadedTool((string, float) e)
		{
			if (main._client.Items.Contains(e.Item1))
			{
				ItemType type = main._client.Items[e.Item1];
				return type is not null && type.Individual && type.HeadPart != null;
			}
			return false;
		}

		internal void OpenHaulerInventory()
		{
			// Casting the keys to int? makes FirstOrDefault give null rather than 0 when there are
			// no haulers.
			main._player.OpenInventory(main._client.Haulers.Keys.Cast<int?>().FirstOrDefault());
		}

		internal bool IsAxe((string, float) e)
		{
			return main._client.Items.Contains(e.Item1) && main._client.Items[e.Item1].Weapon == "axe";
		}

		internal bool IsStumpBase(BlockPos at)
		{
			// A trunk block with a non-trunk block below it is the lowest trunk block of its
			// column.
			return main._client.Blocks[main._client.World.GetBlock(at)].Trunk && !main._client.Blocks[main._client.World.GetBlock(at.Offset(0, -1, 0))].Trunk;
		}

		internal bool IsFellingAxe((string, float) e)
		{
			return main._client.Items.Contains(e.Item1) && main._client.Items[e.Item1].Weapon == "axe";
		}

		internal void HoldRubble()
		{
			main._player.Hotbar.Hold("granite_rubble");
		}

		internal void OpenToolBench()
		{
			main.OpenStationNearby(new[] { "tool_bench" });
		}

		internal void OpenBenchToDraw()
		{
			if (!main.OpenStationNearby(new[] { "tool_bench" }))
				GD.PrintErr("No tool bench nearby: the server's \"station NAME tools\" puts one there.");
		}

		internal void DemoDraw()
		{
			main._benchScreen.Demo("draw");
		}

		internal void OpenBenchToAssemble()
		{
			if (!main.OpenStationNearby(new[] { "tool_bench" }))
				GD.PrintErr("No tool bench nearby: the server's \"station NAME tools\" puts one there.");
		}

		internal void DemoAssemble()
		{
			main._benchScreen.Demo("assemble");
		}

		internal void OpenBenchForMoulds()
		{
			if (!main.OpenStationNearby(new[] { "tool_bench" }))
				GD.PrintErr("No tool bench nearby: the server's \"station NAME tools\" puts one there.");
		}

		internal void DemoMoulds()
		{
			main._benchScreen.Demo("moulds");
		}

		internal void OpenFurnace()
		{
			if (!main.OpenStationNearby(new[] { "furnace" }))
				GD.PrintErr("No furnace nearby: the server's \"station NAME furnace\" puts one there.");
		}

		internal void DemoCast()
		{
			main._benchScreen.Demo("cast");
		}

		internal bool IsMelt((string, float) e)
		{
			return main._client.Items.Contains(e.Item1) && main._client.Items[e.Item1].Kind == ItemKind.Melt;
		}

		internal void OpenInventoryToScratch()
		{
			main._player.OpenInventory(null);
		}

		internal void Scratch()
		{
			// A metal is needed first, then a stone; TryOn gets default(BlockPos) because its
			// target is an item.
			string? metal = FirstOfClass("metal");
			if (metal != null)
			{
				string? stone = FirstOfClass("stone");
				if (stone != null)
				{
					main._client.TryOn(metal, TryTarget.Item, default(BlockPos), stone);
					GD.Print($"Demo: scratching {stone} with {metal}.");
					return;
				}
			}
			GD.PrintErr("A metal and a stone are needed: give the player hald 2 and granite_rubble 5 first.");
		}

		/// <summary>
		/// Matches on the material's class; for "stone", items of kind Stone also match even
		/// without that class.
		/// </summary>
		internal string? FirstOfClass(string kind)
		{
			return main._client.Inventory.Select(e => e.Item1).FirstOrDefault(item =>
				main._client.Items.Contains(item)
				&& (main._client.Items[item].Material?.Class == kind || kind == "stone" && main._client.Items[item].Kind == ItemKind.Stone));
		}

		internal void OpenInventoryToKnap()
		{
			main._player.OpenInventory(null);
		}

		internal void Knap()
		{
			// Knappable stones are sorted by KnapGrade's underlying enum value, and the first
			// becomes the core. The striker is the first other entry carried in an amount of at
			// least 1.199.
			List<(string, float)> stones = main._client.Inventory.Where(IsKnappable).OrderBy(GradeOf).ToList();
			string? core = stones.FirstOrDefault().Item1;
			if (core != null)
			{
				string? striker = stones.FirstOrDefault(e => e.Item1 != core && e.Item2 >= 1.199).Item1;
				if (striker != null)
				{
					main._inventory.ChooseToKnap(core, striker);
					GD.Print($"Demo: knapping {core}, struck with {striker}.");
					return;
				}
			}
			GD.PrintErr("Two stones are needed to knap: give the player glassy_stone and granite_rubble first.");
		}

		internal bool IsKnappable((string, float) e)
		{
			// A zero amount excludes stacks that are listed but empty.
			return e.Item2 > 0f && main._client.Items.Contains(e.Item1) && Knapping.IsStone(main._client.Items[e.Item1]);
		}

		internal KnapGrade GradeOf((string, float) e)
		{
			// Only reached for entries IsKnappable accepted, and that check already tested
			// Contains.
			MaterialInfo material = main._client.Items[e.Item1].Material;
			if (material is null)
				return KnapGrade.None;
			return Knapping.GradeOf(material);
		}

		internal void OpenInventoryToMend()
		{
			main._player.OpenInventory(null);
		}

		internal void ChooseToMend()
		{
			string? mending = main._inventory.ChooseToMend();
			GD.Print(mending != null ? "Demo: mending " + mending + "." : "Nothing to mend: give a tool and loosen it, or a head, first.");
		}

		internal void PressMend()
		{
			GD.Print(main._inventory.MendFirst() ? "Demo: pressed the first mend." : "Demo: no mend to press.");
		}

		internal void ChooseMended()
		{
			GD.Print(main._inventory.ChooseMended() ? "Demo: chose the tool mended." : "Demo: the tool mended isn't carried.");
		}

		internal void OpenAnyStation()
		{
			main.OpenStationNearby(new[] { "furnace", "still", "tool_bench", "bench", "tester", "forge", "mortar", "sluice", "washing_table", "flue", "chemistry_bench" });
		}

		internal void OpenBuildMenu()
		{
			main._buildMenu.OpenMenu();
			// Frees the mouse pointer so the build menu can be clicked.
			main._player.CaptureMouse(false);
		}

		internal void ChooseWorkshops()
		{
			main._buildMenu.Catalog.ChooseList("Workshops");
		}

		internal void ChooseToolBench()
		{
			GD.Print(main._buildMenu.Catalog.Choose("Tool bench") ? "Demo: the tool bench chosen." : "Demo: no tool bench in the list.");
		}

		internal void FillSite()
		{
			main.FillFirstSite("granite_rubble");
		}

		internal void BuildFirstSite()
		{
			// With no build sites, FirstOrDefault gives the key type's default value.
			main._client.BuildAction(main._client.BuildSites.Keys.FirstOrDefault(), BuildCommand.Finish, 0, "");
		}

		internal bool IsHauler((string, float) e)
		{
			return main._client.Items.Contains(e.Item1) && main._client.Items[e.Item1].Hauler != null;
		}

		internal void CallHauler()
		{
			// Summons the player's own hauler with the highest Id, or Id 0 when the player owns
			// none.
			main._client.HaulerAction(main._client.Haulers.Values.Where(IsOwnHauler).MaxBy(h => h.Id)?.Id ?? 0, HaulerCommand.Summon, "", 0f);
		}

		internal bool IsOwnHauler(HaulerMessage h)
		{
			return h.Owner == main._client.Name;
		}

		internal void Push()
		{
			main._player.RunForward(main._settings.PushSeconds, 0f);
		}

		internal bool IsWearable((string, float) e)
		{
			return main._client.Items.WearSlotOf(e.Item1) != null;
		}

		internal bool IsContainer((string, float) e)
		{
			return main._client.Items[e.Item1].Kind == ItemKind.Container;
		}

		internal string Carried(string type)
		{
			// Item keys may differ from type keys, so this returns the first carried key whose
			// TypeKey matches, falling back to the type itself.
			return main._client.Inventory.FirstOrDefault(e => ItemRegistry.TypeKey(e.Item1) == type).Item1 ?? type;
		}

		internal void StrikeGround()
		{
			main._client.UseItem(Carried("rock_hammer"), ground.Block);
		}

		internal void BoreGround()
		{
			main._client.UseItem(Carried("hand_auger"), ground.Block);
		}

		internal void HoldAuger()
		{
			main._player.Hotbar.Hold(Carried("hand_auger"));
		}

		internal void OpenBox()
		{
			main._client.EconomyAction(box, EconomyCommand.Open, "", 0L, 0L);
		}

		internal void PutInBox()
		{
			main._client.EconomyAction(box, EconomyCommand.Deposit, "", 0L, 0L);
		}

		internal void TakeFromBox()
		{
			main._client.EconomyAction(box, EconomyCommand.Withdraw, "", 0L, 0L);
		}

		internal void OpenStall()
		{
			main._client.EconomyAction(stall, EconomyCommand.Open, "", 0L, 0L);
		}

		internal void StockStall()
		{
			main._client.EconomyAction(stall, EconomyCommand.Stock, "hald", 5000L, 0L);
		}

		internal void BidAtStall()
		{
			main._client.EconomyAction(stall, EconomyCommand.Bid, "", 2000L, 35L);
		}

		internal void AskAtStall()
		{
			main._client.EconomyAction(stall, EconomyCommand.Ask, "", 1000L, 20L);
		}
	}

	private sealed class HoleDemo
	{
		public BlockPos hole;
		public double started;
		public ScriptedDemo demo;

		internal void Dig()
		{
			// Each step method sends one request, at hole or at the block above it; OnBlocksFell
			// ends the demo at the first fall report.
			demo.main._client.RequestHit(hole, "", 255);
		}

		internal void FillClay()
		{
			demo.main._client.RequestFill(hole, "clay", false, 255);
		}

		internal void FillSandAbove()
		{
			demo.main._client.RequestFill(hole.Offset(0, 1, 0), "sand", false, 255);
		}

		internal void DigAgain()
		{
			demo.main._client.RequestHit(hole, "", 255);
		}

		internal void OnBlocksFell(BlocksFellMessage fell)
		{
			GD.Print(FormattableString.Invariant($"Blocks fell {demo.main._elapsed - started:0.00} s into the demo: {fell.Falls.Count}."));
			// Holds for at least 0.02 s before the shot.
			demo.main.GetTree().CreateTimer(Math.Max(0.02, demo.main._settings.HoldSeconds)).Timeout += demo.main.SaveScreenshotAndQuit;
		}
	}

	private sealed class RemainsNearFeet
	{
		public System.Numerics.Vector3 feet;

		internal float DistanceTo(RemainsMessage r)
		{
			// Straight-line distance in three dimensions, height included.
			return System.Numerics.Vector3.Distance(r.Position, feet);
		}
	}

	private sealed class BlockFill
	{
		public string item;
		public BlockPos space;
		public ScriptedDemo demo;

		internal void Fill()
		{
			demo.main._client.RequestFill(space, item, false, 255);
		}
	}

	private sealed class BenchShape
	{
		public string shape;
		public ScriptedDemo demo;

		internal void Choose()
		{
			demo.main._benchScreen.Demo("shape=" + shape);
		}
	}

	private sealed class MouldWatch
	{
		public double started;
		public ScriptedDemo demo;

		internal void Watch()
		{
			IReadOnlyList<RackEntry> rack = demo.main._client.Station?.Rack ?? Array.Empty<RackEntry>();
			bool nothingToPour = !demo.main._client.Inventory.Any(e => demo.main._client.Items.Contains(e.Item1) && demo.main._client.Items[e.Item1].Kind == ItemKind.Melt);
			// Done when at least one rack entry is still counting down and either another entry
			// has finished or no melt is left to pour.
			if (rack.Any(r => r.SecondsLeft > 0f) && (rack.Any(r => r.SecondsLeft <= 0f) || nothingToPour))
			{
				GD.Print(FormattableString.Invariant($"Demo: poured into the moulds {demo.main._elapsed - started:0} s in."));
				demo.main.GetTree().CreateTimer(Math.Max(1.0, demo.main._settings.HoldSeconds)).Timeout += demo.main.SaveScreenshotAndQuit;
				return;
			}
			if (demo.main._elapsed - started > 240.0)
			{
				GD.PrintErr("Demo: the moulds weren't poured in four minutes; taking the shot anyway.");
				// Once the time limit is reached, the shot is taken at once, with no hold.
				demo.main.SaveScreenshotAndQuit();
				return;
			}
			demo.main.GetTree().CreateTimer(0.5).Timeout += Watch;
		}
	}

	private sealed class NotebookSection
	{
		public string section;
		public ScriptedDemo demo;

		internal void Open()
		{
			demo.main._notebook.Demo(section);
		}
	}

	private sealed class BenchStep
	{
		public string step;
		public ScriptedDemo demo;

		internal void Run()
		{
			demo.main._benchScreen.Demo(step);
		}
	}

	private sealed class PauseScreen
	{
		public string screen;
		public ScriptedDemo demo;

		internal void Open()
		{
			demo.main._player.OpenPause(screen);
		}
	}

	private sealed partial class StationSpot
	{
		public BlockPos spot;
		public ScriptedDemo demo;

		internal void Open()
		{
			demo.main._client.StationAction(spot, StationCommand.Open, "", 0f, "");
		}

		internal void Reopen()
		{
			demo.main._client.StationAction(spot, StationCommand.Open, "", 0f, "");
		}

		internal void LoadCharcoal()
		{
			// Each load step names the item key and amount it puts into the station at spot.
			demo.main._client.StationAction(spot, StationCommand.Load, "charcoal", 500f, "");
		}

		internal void LoadOre()
		{
			demo.main._client.StationAction(spot, StationCommand.Load, "bog_ore", 20f, "");
		}
	}
}
