/*
 * Replaces the shader materials on an item model's mesh surfaces with looks built from per-item
 * `.looks.json` files and a shared metal recipe table in `metal_looks.json`. `Dress` walks every
 * mesh surface whose override is a `ShaderMaterial` and matches it to a part by resource name.
 * `LookOf` then picks a look for that part from the chosen `Materials`. Metal parts get a new
 * material on the `item_looks` shader, carrying texture maps and recipe uniforms, while wood and
 * stone parts get a duplicate of the existing material with swapped textures. Parsed parts, the
 * recipe table, the shader and every built material are cached in static dictionaries and fields,
 * so each key is built once and shared between models.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Godot;

namespace Brarato.Client;

public static class ItemLooks
{
    // The numbers each metal recipe in metal_looks.json carries.
    static readonly string[] Numbers = ["bare", "skin0", "skin1", "skin_keep", "skin_metal", "skin_rough", "worn_rough", "hone_rough",
        "corrosion", "corr_photo", "corr0", "corr1", "corr_hollow", "corr_metal", "corr_rough", "dent", "grime"];

    /// <summary>
    /// Metals maps a metal name to its number table, Symbols maps each metal's symbol back to its
    /// name, and Other is the table used for anything that is not a known metal.
    /// </summary>
    sealed record Recipes(Dictionary<string, Dictionary<string, double[]>> Metals, Dictionary<string, string> Symbols, Dictionary<string, double[]> Other);
    static Recipes? _recipes;
    /// <summary>
    /// Set before loading, so a missing recipe file is looked for only once and `_recipes` then
    /// stays null.
    /// </summary>
    static bool _recipesRead;

    /// <summary>
    /// Returns true if at least one surface was replaced, and false when the item has no looks file
    /// or nothing matched. Surfaces without a `ShaderMaterial` override keep their mesh material,
    /// and when several parts share a material name the first part wins.
    /// </summary>
    public static bool Dress(Node3D model, string name, Materials made)
    {
        List<Part>? parts = PartsOf(name);
        if (parts is null) return false;
        bool any = false;
        foreach (MeshInstance3D mesh in model.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
            for (int surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
            {
                if (mesh.GetSurfaceOverrideMaterial(surface) is not ShaderMaterial made2) continue;
                if (parts.FirstOrDefault(p => p.Material == made2.ResourceName) is not { } part) continue;
                if (LookOf(name, part, made, made2) is not { } look) continue;
                mesh.SetSurfaceOverrideMaterial(surface, look);
                any = true;
            }
        return any;
    }

    /// <summary>
    /// True only if some stone part has a picture set keyed by exactly this stone name.
    /// </summary>
    public static bool HasStone(string name, string stone)
        => PartsOf(name) is { } parts && parts.OfType<StonePart>().Any(p => p.Pictures.ContainsKey(stone));

    /// <summary>
    /// Uses only the first metal part, prefixes every map path with `Folder`, and returns null when
    /// there is no looks file or no metal part.
    /// </summary>
    public static (Dictionary<string, string> Maps, double Skin, double Rust, double[] RustFade)? MetalMaps(string name)
    {
        if (PartsOf(name)?.OfType<MetalPart>().FirstOrDefault() is not { } metal) return null;
        return (metal.Maps.ToDictionary(m => m.Key, m => Folder + m.Value), metal.Skin, metal.Rust, metal.RustFade);
    }

    public static bool HasMetal(string name)
        => PartsOf(name) is { } parts && parts.OfType<MetalPart>().Any();

    static ShaderMaterial? LookOf(string name, Part part, Materials made, ShaderMaterial own)
    {
        switch (part)
        {
            case MetalPart metal:
                {
                    // A Pin takes the binding when the binding counts as metal. For example,
                    // Binding "alloy_Hd80_Ot20" on a Pin is used instead of the head.
                    string material = metal.Node == "Pin" && IsMetal(made.Binding) ? made.Binding : made.Head;
                    // A null result leaves the surface as it was, for an empty material, for
                    // "hald", and for an unloaded recipe file.
                    if (material.Length is 0 || material is "hald") return null;
                    if (RecipeOf(material) is { } recipe) return Metal(name, metal, material, recipe, own);
                    return null;
                }
            case WoodPart wood:
                {
                    // The pattern `"wood" or "banded_wood"` applies only to `made.Binding`. A
                    // Wedge uses that binding, every other wood part uses the handle, and a swap
                    // happens only when the result is banded_wood and the part lists a banded_wood
                    // albedo.
                    string handle = wood.Node == "Wedge" && made.Binding is "wood" or "banded_wood" ? made.Binding : made.Handle;
                    return handle is "banded_wood" && wood.Albedo.TryGetValue("banded_wood", out string? banded)
                        ? Swapped(own, $"{name}|{part.Material}|{handle}", banded)
                        : null;
                }
            case StonePart stone:
                {
                    // Null when the head has no picture set, the set has no albedo, or the surface
                    // already shows that albedo file, which avoids building a needless copy.
                    if (!stone.Pictures.TryGetValue(made.Head, out var set) || !set.TryGetValue("albedo", out string? albedo) || Folder + albedo == own.GetShaderParameter("albedo_tex").As<Texture2D>()?.ResourcePath)
                        return null;
                    return Swapped(own, $"{name}|{part.Material}|{made.Head}", albedo, set.GetValueOrDefault("orm"), set.GetValueOrDefault("normal"));
                }
            default: return null;
        }
    }

    /// <summary>
    /// Any `alloy_` name counts as metal here without checking that it parses.
    /// </summary>
    static bool IsMetal(string material)
        => material.Length > 0 && (material.StartsWith("alloy_", StringComparison.Ordinal) || Read()?.Metals.ContainsKey(material) == true);

    /// <summary>
    /// The cache is checked first, so textures load only on the first call for a key. Later calls
    /// return that same material whatever `own` is. Null orm or normal leave the duplicate's
    /// existing textures in place.
    /// </summary>
    static ShaderMaterial Swapped(ShaderMaterial own, string key, string albedo, string? orm = null, string? normal = null)
    {
        if (Made.TryGetValue(key, out ShaderMaterial? done)) return done;
        var look = (ShaderMaterial)own.Duplicate(false);
        look.SetShaderParameter("albedo_tex", ResourceLoader.Load<Texture2D>(Folder + albedo));
        if (orm is not null) look.SetShaderParameter("orm_tex", ResourceLoader.Load<Texture2D>(Folder + orm));
        if (normal is not null) look.SetShaderParameter("normal_tex", ResourceLoader.Load<Texture2D>(Folder + normal));
        Made[key] = look;
        return look;
    }

    /// <summary>
    /// A known metal returns the cached table itself, so callers must not change its arrays. An
    /// unknown non-alloy name gets Other, and null comes back only when `metal_looks.json` did not
    /// load.
    /// </summary>
    public static Dictionary<string, double[]>? RecipeOf(string material)
    {
        Recipes? recipes = Read();
        if (recipes is null) return null;
        if (recipes.Metals.TryGetValue(material, out var known)) return known;
        if (!material.StartsWith("alloy_", StringComparison.Ordinal)) return recipes.Other;
        // alloy_Hd80_Ot20: percentages — mix the parents the name asks for.
        List<(Dictionary<string, double[]> Recipe, double Share)> shares = [];
        foreach (string part in material["alloy_".Length..].Split('_', StringSplitOptions.RemoveEmptyEntries))
        {
            // Counts leading letters, so `part[..digits]` is the symbol and the rest is the share.
            // "Hd80" gives symbol "Hd" and share 80.
            int digits = 0;
            while (digits < part.Length && char.IsLetter(part[digits])) digits++;
            // A segment with no letters or an unparseable number sends the whole name to Other
            // rather than mixing part of it.
            if (digits == 0 || !double.TryParse(part[digits..], NumberStyles.Float, CultureInfo.InvariantCulture, out double share))
                return recipes.Other;
            // An unknown symbol still counts, blending in the Other table with its share.
            shares.Add((recipes.Symbols.TryGetValue(part[..digits], out string? parent)
                ? recipes.Metals[parent] : recipes.Other, share));
        }
        // A bare "alloy_" yields no segments, so the total is 0 and Other is returned.
        double total = shares.Sum(s => s.Share);
        // Each value is a weighted mean. For Hd80_Ot20, total is 100 and each entry is Hd×0.8 +
        // Ot×0.2. Array lengths come from the first share's table.
        return total <= 0 ? recipes.Other
            : Numbers.ToDictionary(key => key, key => Enumerable.Range(0, shares[0].Recipe[key].Length)
                .Select(i => shares.Sum(s => s.Recipe[key][i] * s.Share / total)).ToArray());
    }

    /// <summary>For dev boot: says, for each item, how each of its parts will look and which of its files are missing.</summary>
    public static IEnumerable<string> Check()
    {
        // Runs lazily, so nothing is read until the caller enumerates.
        Recipes? recipes = Read();
        if (recipes is null) { yield return "looks: metal_looks.json DIDN'T LOAD"; yield break; }
        // Each metal is listed with its symbol, and a sample alloy's bare values are printed to
        // three decimals as a check of the mixing.
        yield return $"looks: recipes for {string.Join(", ", recipes.Metals.Keys.Select(k => k + " (" + recipes.Symbols.First(s => s.Value == k).Key + ")"))} and other; " +
            $"Hald 80 Ostrel 20's bare colour {string.Join(" ", RecipeOf("alloy_Hd80_Ot20")!["bare"].Select(v => v.ToString("0.000", CultureInfo.InvariantCulture)))}";
        // Items with no looks file are skipped silently.
        foreach (string name in ItemArt.Names)
            if (PartsOf(name) is { } parts)
                foreach (Part part in parts)
                {
                    var files = part switch {
                        MetalPart metal => metal.Maps.Values.ToList(),
                        WoodPart wood => wood.Albedo.Values.ToList(),
                        StonePart stone => stone.Pictures.Values.SelectMany(set => set.Values).ToList(),
                        _ => [] };
                    // A file is reported missing when `ResourceLoader` cannot find it under
                    // `Folder`.
                    List<string> missing = files.Where(file => !ResourceLoader.Exists(Folder + file)).ToList();
                    string description = part switch {
                        MetalPart metal => $"metal, {metal.Maps.Count} maps",
                        WoodPart wood => "wood in " + string.Join(", ", wood.Albedo.Keys),
                        StonePart stone => "stone in " + string.Join(", ", stone.Pictures.Keys),
                        _ => "?" };
                    yield return $"looks: {name} {part.Node} ({part.Material}): {description}{(missing.Count > 0 ? ", MISSING " + string.Join(", ", missing) : "")}";
                }
        // Reading the uniform list forces `Shader` to be built, so a failing shader shows up here.
        yield return $"looks: shader {Shader.GetShaderUniformList(false).Count} uniforms";
    }

    abstract record Part(string Node, string Material);
    sealed record MetalPart(string Node, string Material, double Skin, double Rust, double[] RustFade, Dictionary<string, string> Maps) : Part(Node, Material);
    sealed record WoodPart(string Node, string Material, Dictionary<string, string> Albedo) : Part(Node, Material);
    sealed record StonePart(string Node, string Material, Dictionary<string, Dictionary<string, string>> Pictures) : Part(Node, Material);
    /// <summary>
    /// Null is cached too, so an item without a looks file is not checked on disk again.
    /// </summary>
    static readonly Dictionary<string, List<Part>?> Parts = [];

    /// <summary>
    /// Each entry under "parts" is keyed by node name and must have "material" and "kind". A
    /// missing required property makes `GetProperty` throw `KeyNotFoundException`.
    /// </summary>
    static List<Part>? PartsOf(string name)
    {
        if (Parts.TryGetValue(name, out List<Part>? done)) return done;
        List<Part>? read = null;
        if (Json(Folder + name + ".looks.json") is { } doc)
        {
            read = [];
            foreach (JsonProperty property in doc.GetProperty("parts").EnumerateObject())
            {
                string node = property.Name; JsonElement part = property.Value;
                string material = part.GetProperty("material").GetString()!;
                switch (part.GetProperty("kind").GetString())
                {
                    case "metal":
                        // Defaults are skin 1, rust 0.55 and rust_fade [0, 1]. "maps" is required.
                        read.Add(new MetalPart(node, material,
                            part.TryGetProperty("skin", out var skin) ? skin.GetDouble() : 1,
                            part.TryGetProperty("rust", out var rust) ? rust.GetDouble() : 0.55,
                            part.TryGetProperty("rust_fade", out var fade) ? fade.EnumerateArray().Select(x => x.GetDouble()).ToArray() : [0, 1],
                            part.GetProperty("maps").EnumerateObject().ToDictionary(m => m.Name, m => m.Value.GetString()!)));
                        break;
                    case "wood":
                        // Wood without albedo and stone without pictures are dropped, and unknown
                        // kinds are ignored.
                        if (part.TryGetProperty("albedo", out var albedo))
                            read.Add(new WoodPart(node, material, albedo.EnumerateObject().ToDictionary(a => a.Name, a => a.Value.GetString()!)));
                        break;
                    case "stone":
                        if (part.TryGetProperty("pictures", out var pictures))
                            read.Add(new StonePart(node, material,
                                pictures.EnumerateObject().ToDictionary(s => s.Name, s => s.Value.EnumerateObject().ToDictionary(f => f.Name, f => f.Value.GetString()!))));
                        break;
                }
            }
        }
        return Parts[name] = read;
    }

    /// <summary>
    /// Every key in `Numbers` is required. A scalar becomes a one-element array, and that length
    /// later picks the uniform type in `SetRecipe`.
    /// </summary>
    internal static Dictionary<string, double[]> NumbersOf(JsonElement element) => Numbers.ToDictionary(key => key, key =>
    {
        JsonElement value = element.GetProperty(key);
        return value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().Select(x => x.GetDouble()).ToArray() : [value.GetDouble()];
    });

    static Recipes? Read()
    {
        if (_recipesRead) return _recipes;
        _recipesRead = true;
        if (Json("res://models/items/metal_looks.json") is not { } document) return null;
        var metals = document.GetProperty("metals").EnumerateObject().ToDictionary(m => m.Name, m => NumbersOf(m.Value));
        // Two metals sharing a symbol would make `ToDictionary` throw.
        var symbols = document.GetProperty("metals").EnumerateObject().ToDictionary(m => m.Value.GetProperty("symbol").GetString()!, m => m.Name);
        return _recipes = new Recipes(metals, symbols, NumbersOf(document.GetProperty("other")));
    }

    /// <summary>
    /// The new material gets `ResourceName` set to the part's material, so a later `Dress` on the
    /// same model still matches it.
    /// </summary>
    static ShaderMaterial Metal(string name, MetalPart part, string material, Dictionary<string, double[]> recipe, ShaderMaterial made)
    {
        string key = $"{name}|{part.Material}|{material}";
        if (Made.TryGetValue(key, out ShaderMaterial? done)) return done;
        var look = new ShaderMaterial { Shader = Shader, ResourceName = part.Material };
        // Maps the part does not list are left unset on the material.
        foreach ((string uniform, string map) in new[] { ("wear_map", "wear"), ("rust_map", "rust"), ("grain_map", "grain"),
            ("rust_colour_map", "rustcolour"), ("normal_clean", "normal_clean"), ("normal_dent", "normal_dent"), ("normal_rust", "normal_rust") })
            if (part.Maps.TryGetValue(map, out string? file))
                look.SetShaderParameter(uniform, ResourceLoader.Load<Texture2D>(Folder + file));
        // An already dressed surface holds its ORM in orm_map, and an original one in orm_tex, so
        // dressing again keeps the first ORM.
        look.SetShaderParameter("orm_map", made.Shader == Shader ? made.GetShaderParameter("orm_map") : made.GetShaderParameter("orm_tex"));
        SetRecipe(look, recipe, part.Skin, part.Rust, part.RustFade);
        Made[key] = look;
        return look;
    }

    /// <summary>
    /// `rustFade` needs at least two entries.
    /// </summary>
    public static void SetRecipe(ShaderMaterial look, Dictionary<string, double[]> recipe, double skin, double rust, double[] rustFade)
    {
        look.SetShaderParameter("part_skin", (float)skin);
        look.SetShaderParameter("part_rust", (float)rust);
        look.SetShaderParameter("rust_fade", new Vector2((float)rustFade[0], (float)rustFade[1]));
        // Arrays of length 2 or 3 become vectors, and any other length sends only its first value
        // as a float.
        foreach ((string uniform, double[] value) in recipe)
            look.SetShaderParameter(uniform, value.Length switch
            {
                2 => new Vector2((float)value[0], (float)value[1]),
                3 => new Vector3((float)value[0], (float)value[1], (float)value[2]),
                _ => (Variant)(float)value[0],
            });
        look.SetShaderParameter("sheen", ItemArt.Sheen);
        look.SetShaderParameter("highlight_cap", ItemArt.HighlightCap);
    }

    const string Folder = "res://models/items/";

    static Shader? _shader;
    /// <summary>
    /// Built once on first use, so a later change to `ItemArt.EngineLight` is not picked up. When
    /// it is set, the loaded code is passed through `ItemArt.LitAsAsked` into a new shader.
    /// </summary>
    static Shader Shader => _shader ??= ItemArt.EngineLight
        ? new Shader { Code = ItemArt.LitAsAsked(ResourceLoader.Load<Shader>("res://models/item_looks.gdshader").Code) }
        : ResourceLoader.Load<Shader>("res://models/item_looks.gdshader");
    /// <summary>
    /// Keys are "item|part material|chosen material", and `Swapped` and `Metal` share them.
    /// </summary>
    static readonly Dictionary<string, ShaderMaterial> Made = [];
    /// <summary>
    /// Handle and Binding default to empty, and an empty Head makes metal parts keep their own
    /// material.
    /// </summary>
    public readonly record struct Materials(string Head, string Handle = "", string Binding = "");
    public const string BandedWood = "banded_wood";

    /// <summary>
    /// Returns null for a missing file, while malformed JSON throws. `Clone` is needed because the
    /// document is disposed on return, which would invalidate its `RootElement`.
    /// </summary>
    static JsonElement? Json(string path)
    {
        if (!Godot.FileAccess.FileExists(path)) return null;
        using JsonDocument document = JsonDocument.Parse(Godot.FileAccess.GetFileAsString(path));
        return document.RootElement.Clone();
    }
}
