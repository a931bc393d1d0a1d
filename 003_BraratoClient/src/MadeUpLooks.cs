using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Net;
using static Brarato.Client.ItemIcon;
using static Brarato.Client.ItemLooks;
namespace Brarato.Client;
/// <summary>Made-up looks: tiled scan pictures (albedo + ORM + normal per material) painted onto a 3D item through <c>item_madeup.gdshader</c>, tiling across the shape in real metres. Wood hafts, metal, stone tips, hide and cord each get their own tile set.</summary>
public static class MadeUpLooks
{
	/// <summary>The folder of the shared item pictures (wood, hide, rope).</summary>
	private const string Folder = "res://models/items/";
	/// <summary>
	/// File names are appended straight onto this prefix.
	/// </summary>
	private const string Tiles = "res://models/madeup/madeup_";

	// Each tile's real width and height in metres.
	private static readonly Vector2 MetalMetres = new(0.189f, 0.117f);
	private static readonly Vector2 StoneMetres = new(0.0575f, 0.117f);
	private static readonly Vector2 HaftMetres = new(0.321f, 0.218f);

	// The stone kinds with their own pictures. Any other stone is painted as granite tinted by its colour over the pictures' average.
	private static readonly Vector3 SpeckledAverage = new(0.334f, 0.3f, 0.269f);
	private static readonly string[] Stones = { "basalt_rubble", "granite_rubble", "limestone_rubble", "sandstone_rubble", "glassy_stone" };

	/// <summary>Which wood tile and tone a timber gets: <c>wood_planks</c> for planks, <c>wood_rough</c> otherwise.</summary>
	public enum Timber { Light, Dark, Pale, Planks }

	private static Shader? _shader, _bothSides;

	/// <summary>The item shader, rewritten for the engine's own lighting when <see cref="ItemArt.EngineLight"/> is set.</summary>
	private static Shader Shader => _shader ??= !ItemArt.EngineLight ? ResourceLoader.Load<Shader>("res://models/item_madeup.gdshader", cacheMode: ResourceLoader.CacheMode.Reuse) : new() { Code = ItemArt.LitAsAsked(ResourceLoader.Load<Shader>("res://models/item_madeup.gdshader", cacheMode: ResourceLoader.CacheMode.Reuse).Code) };

	/// <summary>The same with nothing culled.</summary>
	private static Shader BothSides => _bothSides ??= new Shader { Code = Shader.Code.Replace("cull_back", "cull_disabled", StringComparison.Ordinal) };

	/// <summary>The look for a material: wood as a haft in hand (or a timber tile otherwise, per <paramref name="timber"/>), metal from its recipe over the metal wheel's maps, anything else as stone.</summary>
	public static ShaderMaterial Of(GameClient client, string material, bool hand = true, Timber timber = Timber.Light, bool bothSides = false)
	{
		// Contains is checked first so the indexer is only reached for known items.
		if (material is "wood" or "banded_wood" || client.Items.Contains(material) && client.Items[material].Material?.Class == "wood")
		{
			bool banded = material == "banded_wood";
			// Only in hand does the key carry the material name. Off hand, every wood shares its
			// timber's look, apart from banded wood.
			return hand ? Look("haft|" + material + "|" + bothSides, bothSides, look => Haft(look, banded ? "banded_wood" : "wood", 1f))
				: Wood(timber, bothSides, banded);
		}
		// Without a recipe or the wheel's maps, a metal falls through and is painted as stone.
		if (IsMetal(client, material) && RecipeOf(material) is { } recipe
			&& MetalMaps("metal_wheel") is { } wheel)
			return Look("metal|" + material + "|" + bothSides, bothSides, look =>
			{
				look.SetShaderParameter("metal_look", true);
				// These uniform names must match the shader, and these file names must match the
				// list in Check.
				foreach ((string uniform, string suffix) in new[] { ("wear_map", "wear"), ("rust_map", "rust"), ("grain_map", "grain"), ("rust_colour_map", "rustcolour"), ("normal_clean", "normal_clean"), ("normal_dent", "normal_dent"), ("normal_rust", "normal_rust") })
					look.SetShaderParameter(uniform, ResourceLoader.Load<Texture2D>(Tiles + "metal_" + suffix + ".png", cacheMode: ResourceLoader.CacheMode.Reuse));
				look.SetShaderParameter("metres", MetalMetres);
				look.SetShaderParameter("scatter", true);
				SetRecipe(look, recipe, wheel.Skin, wheel.Rust, wheel.RustFade);
			});
		// Matching is exact and case-sensitive. A stone added to the list also needs its albedo,
		// ORM and normal files.
		bool own = Array.Exists(Stones, stone => stone == material);
		return Look("stone|" + material + "|" + bothSides, bothSides, look =>
		{
			string stone = own ? material : "granite_rubble";
			Tiling(look, Tiles + "stone_" + stone + "_albedo.png", Tiles + "stone_" + stone + "_orm.png", Tiles + "stone_" + stone + "_normal.png", StoneMetres);
			look.SetShaderParameter("scatter", true);
			if (!own) // a stone with no pictures of its own: granite, with its averaged tint
			{
				var colour = ColorOf(client, material).SrgbToLinear();
				// The colour is made linear first and then divided channel by channel by the
				// granite average. A colour equal to that average gives a tone of (1, 1, 1), which
				// leaves the granite pictures unchanged.
				look.SetShaderParameter("tone", new Vector3(colour.R / SpeckledAverage.X, colour.G / SpeckledAverage.Y, colour.B / SpeckledAverage.Z));
			}
		});
	}

	/// <summary>Reports the shader's uniform count and which of the pictures are missing.</summary>
	public static IEnumerable<string> Check()
	{
		var pictures = new[] { "wood_rough_albedo.jpg", "wood_planks_albedo.jpg", "hide_albedo.jpg", "rope_albedo.jpg" }.Select(file => Folder + file)
			.Concat(new[] { "wood_albedo", "banded_wood_albedo" }.Select(base_name => Tiles + "haft_" + base_name + ".png"))
			.Concat(new[] { "wear", "rust", "grain", "rustcolour", "normal_clean", "normal_dent", "normal_rust" }.Select(suffix => Tiles + "metal_" + suffix + ".png"))
			.Concat(Stones.SelectMany(stone => new[] { "albedo", "orm", "normal" }.Select(suffix => Tiles + "stone_" + stone + "_" + suffix + ".png")));
		var missing = pictures.Where(picture => !ResourceLoader.Exists(picture)).ToList();
		// With five stones this lists 28 files: 4 item pictures, 2 haft, 7 metal and 15 stone.
		yield return $"made-up looks: shader {Shader.GetShaderUniformList().Count} uniforms; {pictures.Count()} pictures, " + (missing.Count == 0 ? "every one there" : "MISSING " + string.Join(", ", missing));
	}

	/// <summary>One material, made once per key with the item art's sheen and highlight cap and then set up by <paramref name="set"/>; a both-sides material uses the no-culling variant of the shader.</summary>
	private static ShaderMaterial Look(string key, bool bothSides, Action<ShaderMaterial> set)
	{
		// Materials are shared per key, so setting a parameter on a returned material changes
		// every item using it. Sheen and highlight cap are read only when the key is first made.
		if (!Made.TryGetValue(key, out var look))
		{
			look = new ShaderMaterial { Shader = bothSides ? BothSides : Shader, ResourceName = "MadeUp_" + key };
			look.SetShaderParameter("sheen", ItemArt.Sheen);
			look.SetShaderParameter("highlight_cap", ItemArt.HighlightCap);
			set(look);
			// Stored only after set has run, so each key is set up once.
			Made[key] = look;
		}
		return look;
	}

	/// <summary>A picture set tiled across the shape: the colour, the ORM map and the normal map, plus the tile's size in metres.</summary>
	private static void Tiling(ShaderMaterial look, string albedo, string orm, string normal, Vector2 metres)
	{
		look.SetShaderParameter("albedo_tex", ResourceLoader.Load<Texture2D>(albedo, cacheMode: ResourceLoader.CacheMode.Reuse));
		look.SetShaderParameter("orm_tex", ResourceLoader.Load<Texture2D>(orm, cacheMode: ResourceLoader.CacheMode.Reuse));
		look.SetShaderParameter("normal_tex", ResourceLoader.Load<Texture2D>(normal, cacheMode: ResourceLoader.CacheMode.Reuse));
		look.SetShaderParameter("metres", metres);
	}

	/// <summary>A haft (or a banded haft): the haft wood tile repeated with its long axis up the haft (<c>along_y</c>), at the given tone.</summary>
	private static void Haft(ShaderMaterial look, string wood, float tone)
	{
		// Both haft woods share one ORM and one normal map; only the colour picture differs.
		Tiling(look, Tiles + "haft_" + wood + "_albedo.png", Tiles + "haft_orm.png", Tiles + "haft_normal.png", HaftMetres);
		look.SetShaderParameter("along_y", true);
		look.SetShaderParameter("tone", new Vector3(tone, tone, tone));
		look.SetShaderParameter("specular_level", 0.35f);
	}

	/// <summary>A timber's own tile (<c>wood_planks</c> or <c>wood_rough</c>) at the timber's tone; <paramref name="banded"/> gives the banded haft tile at that tone instead.</summary>
	public static ShaderMaterial Wood(Timber timber, bool bothSides = false, bool banded = false)
	{
		// Banded hafts get this tone divided by 0.55, so Light gives 1, Dark about 0.55 and Pale
		// about 1.27. The haft tile itself counts as the Light tone.
		float tone = timber == Timber.Dark ? 0.3f : timber == Timber.Pale ? 0.7f : 0.55f;
		if (banded)
			return Look("banded|" + timber + "|" + bothSides, bothSides, look => Haft(look, "banded_wood", tone / 0.55f));
		return Look("timber|" + timber + "|" + bothSides, bothSides, look =>
		{
			string kind = timber == Timber.Planks ? "wood_planks" : "wood_rough";
			// Plank tiles span 2 m square, rough tiles 0.5 m square.
			Tiling(look, Folder + kind + "_albedo.jpg", Folder + kind + "_orm.jpg", Folder + kind + "_normal.png", new Vector2(1f, 1f) * (timber == Timber.Planks ? 2f : (1f / 2)));
			look.SetShaderParameter("tone", new Vector3(tone, tone, tone));
			look.SetShaderParameter("specular_level", 0.35f);
		});
	}

	/// <summary>Hide over the item hide pictures, with a pale tint; both sides by default.</summary>
	public static ShaderMaterial Hide(bool bothSides = true) => Look("hide|" + bothSides, bothSides, look =>
	{
		Tiling(look, Folder + "hide_albedo.jpg", Folder + "hide_orm.jpg", Folder + "hide_normal.png", new(0.5f, 0.5f));
		look.SetShaderParameter("tone", new Vector3(0.77f, 0.83f, 0.79f));
	});

	/// <summary>Cord over the item rope pictures, with a soft rim.</summary>
	public static ShaderMaterial Cord() => Look("cord", false, look =>
	{
		Tiling(look, Folder + "rope_albedo.jpg", Folder + "rope_orm.jpg", Folder + "rope_normal.png", new(0.17f, 0.17f));
		look.SetShaderParameter("tone", new Vector3(0.73f, 0.73f, 0.73f));
		look.SetShaderParameter("rim_amount", 0.2f);
	});

	/// <summary>
	/// Keys join the look's kind, its name or timber, and the side flag with '|'.
	/// </summary>
	private static readonly Dictionary<string, ShaderMaterial> Made = new();
}

/// <summary>MadeUpLooks.Of with the hand look asked for as waxed.</summary>
public static class MadeUpLooksNames
{
	extension(MadeUpLooks)
	{
		public static ShaderMaterial Of(GameClient client, string material, bool waxed) => MadeUpLooks.Of(client, material, hand: waxed);
	}
}
