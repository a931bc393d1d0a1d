using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Sim;

/// <summary>
/// The data half of the modular hull. Reads
/// res://assets/hull/hull_kit.json: the piece palette, per-module rules and per-module tags.
/// </summary>
public sealed class HullKit
{
    /// <summary>
    /// Edge length of one grid cell; Parse falls back to the same 2.5 when "cell" is absent.
    /// </summary>
    public float Cell = 2.5f;
    public int DoorApproachKeepOutCells = 0;

    public readonly Dictionary<string, HullPieceDef> ByName = new(StringComparer.Ordinal);

    /// <summary>face pieces without the window tag that the per-face solver picks among
    /// (<c>allowedFaces</c> restricts which)</summary>
    public readonly List<HullPieceDef> Faces = new();

    /// <summary>per-module rules from the kit file's "moduleRules" block.</summary>
    public readonly Dictionary<string, HullModuleRule> Rules = new(StringComparer.Ordinal);

    /// <summary>per-module-id tags from the kit file's optional "moduleTags" block.</summary>
    public readonly Dictionary<string, string[]> ModuleTags = new(StringComparer.Ordinal);

    /// <summary>Rooms that get window panels.</summary>
    public static readonly HashSet<string> WindowRooms = RoomDecor.DefaultWindowRooms;

    /// <summary>the fallback rule for hull_* modules without a rule of their own.</summary>
    private static readonly HullModuleRule ShapeAdapter = new("adapter", new(), new());

    // ---------- loading -------------------------------------------------

    public const string DefaultPath = "res://assets/hull/hull_kit.json";
    public const string WindowPiece = "hull_window_panel";

    private static HullKit _default;
    private static bool _tried;

    /// <summary>The default kit, under another name.</summary>
    public static HullKit Highguard => Default;

    /// <summary>Null when the kit file is absent or fails to parse.</summary>
    public static HullKit Default
    {
        get
        {
            if (!_tried)
            {
                // Set before the parse, so a missing or unparsable file is tried once and every
                // later read returns null.
                _tried = true;
                if (FileAccess.FileExists(DefaultPath))
                    try { _default = Parse(FileAccess.GetFileAsString(DefaultPath)); }
                    catch (System.Exception e) { Log.Warn("hull", $"hull_kit.json: {e.Message}"); }
            }
            return _default;
        }
    }

    /// <summary>The module's own rule; otherwise the shared shape adapter for hull_* modules
    /// and the default rule for everything else.</summary>
    public HullModuleRule Rule(string moduleId) =>
        Rules.GetValueOrDefault(moduleId) is { } outer ? outer
            : moduleId.StartsWith("hull_", StringComparison.Ordinal) ? ShapeAdapter
            : HullModuleRule.Default;

    // ---------- parsing --------------------------------------------------

    /// <summary>Parse the kit JSON — pure (no filesystem), so it is unit-testable.</summary>
    public static HullKit Parse(string json)
    {
        // Malformed JSON, or a piece lacking file or kind, throws out of Parse; Default logs it
        // and stays null.
        JsonNode doc = JsonNode.Parse(json)!;
        var kit = new HullKit
        {
            Cell = (float)(doc["cell"]?.GetValue<double>() ?? 2.5),
            DoorApproachKeepOutCells = doc["doorApproachKeepOutCells"]?.GetValue<int>() ?? 0,
        };
        JsonArray pieces = doc["pieces"]?.AsArray() ?? new JsonArray();
        foreach (JsonNode p in pieces)
        {
            string file = p!["file"]!.GetValue<string>();
            // Keyed by file stem: "x/hull_a.glb" becomes "hull_a".
            string name = System.IO.Path.GetFileNameWithoutExtension(file);
            var def = new HullPieceDef(
                name, file,
                p["kind"]!.GetValue<string>(),
                (float)(p["weight"]?.GetValue<double>() ?? 1d),
                p["allowedFaces"]?.AsArray().Select(x => x!.GetValue<string>()).ToArray()
                    ?? ["top", "side", "bottom"],
                p["requiresTagsAny"]?.AsArray().Select(x => x!.GetValue<string>()).ToArray()
                    ?? Array.Empty<string>(),
                (float)(p["maxPerShipFraction"]?.GetValue<double>() ?? 1d));
            // A later piece with the same stem replaces the earlier one here, while both stay in
            // Faces.
            kit.ByName[name] = def;
            if (def.Kind == "face" && !def.RequiresTagsAny.Contains("windows"))
                kit.Faces.Add(def);
        }
        // The window panel is always present under its own name.
        if (!kit.ByName.ContainsKey(WindowPiece))
        {
            // synthesised when the kit file does not list it
            string res = "res://assets/hull/" + WindowPiece + ".glb";
            kit.ByName[WindowPiece] = new HullPieceDef(WindowPiece,
                ResourceLoader.Exists(res) ? res : "builtin://" + WindowPiece, "window", 0f,
                ["side"], Array.Empty<string>(), 1f);
        }
        else
        {
            // Match on the name, not the kind field: the listed panel is always a window.
            kit.ByName[WindowPiece] = kit.ByName[WindowPiece] with { Kind = "window" };
            kit.Faces.RemoveAll(f => f.Name == WindowPiece);   // a solver face, never
        }
        JsonObject ids = doc["moduleRules"]?.AsObject() ?? new JsonObject();
        foreach (var (id, node) in ids)
        {
            var open = new Dictionary<Direction, string>();
            // Face names must match Direction exactly, case included; an unknown name throws and
            // fails the whole kit.
            foreach (var (face, mod) in node!["openFaces"]?.AsObject() ?? new JsonObject())
                open[Enum.Parse<Direction>(face)] = mod!.GetValue<string>();
            // DeepClone gives parentless copies, since a JsonNode can belong to only one parent.
            kit.Rules[id!] = new HullModuleRule(
                node["skin"]?.GetValue<string>() ?? "full",
                open,
                node["keepOut"]?.AsArray().Select(n => n!.DeepClone()).ToList() ?? []);
        }
        // Optional per-module-id tags.
        JsonObject mt = doc["moduleTags"]?.AsObject() ?? new JsonObject();
        foreach (var (id, node) in mt)
            kit.ModuleTags[id!] = node!.AsArray().Select(x => x!.GetValue<string>()).ToArray();
        // Modules inherit the rule and tags of their visual id unless they have their own.
        foreach (ModuleDefinition d in GameData.Modules.All)
        {
            if (d.VisualId is null) continue;
            // An explicit entry always wins; inherited rules and tag arrays are the same instances
            // as the visual id's.
            if (!kit.Rules.ContainsKey(d.Id)
                && kit.Rules.TryGetValue(d.VisualId, out var visualRule))
                kit.Rules[d.Id] = visualRule;
            if (!kit.ModuleTags.ContainsKey(d.Id)
                && kit.ModuleTags.TryGetValue(d.VisualId, out var visualTags))
                kit.ModuleTags[d.Id] = visualTags;
        }
        return kit;
    }
}
