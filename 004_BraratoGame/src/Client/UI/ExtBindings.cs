using System.Collections.Generic;
using System.Linq;
using Brarato.Game.Client.Raid.Systems;
using Godot;

namespace Brarato.Game.Client.UI;

/// <summary>
/// Controls-menu groups for the rebindable action sets beyond raid flight -
/// drone commands and ship systems. Records live in their own user:// file
/// keyed by action name.
/// </summary>
public static class ExtBindings
{
    // Order in the menu; every action is backed by a physical-key default
    // registered by SystemsView.EnsureActions, which runs first.
    public static readonly (string Id, string[] Actions)[] Groups =
    {
        ("grp.drones", new[] { "drone_launch", "drone_attack", "drone_defend", "drone_salvage", "drone_repair", "drone_scout", "drone_recall" }),
        ("grp.systems", new[] { "mine", "tow", "emergency_repair", "emergency_jump", "jammer" }),
    };

    public static IEnumerable<string> All => Groups.SelectMany(g => g.Actions);

    public static void Load()
    {
        SystemsView.EnsureActions(); // defaults must exist as fallback + upgrade baseline
        var cfg = new ConfigFile();
        if (cfg.Load(Path) != Error.Ok) return;
        // Actions never registered in InputMap are skipped rather than created.
        foreach (var a in All.Where(x => InputMap.HasAction(x)))
        {
            if (!cfg.HasSectionKey("bindings", a)) continue;
            var v = cfg.GetValue("bindings", a);
            // Only actions with a stored key are cleared. Others keep the defaults from
            // EnsureActions.
            InputMap.ActionEraseEvents(a);
            if (v.VariantType == Variant.Type.Object && v.AsGodotObject() is InputEvent ev)
                InputMap.ActionAddEvent(a, ev);
            // "none": stays unbound
        }
    }

    private static void Save()
    {
        var cfg = new ConfigFile();
        foreach (var a in All.Where(x => InputMap.HasAction(x)))
        {
            var evs = InputMap.ActionGetEvents(a);
            // Only the first event is stored. Any extra events on an action are lost after a load.
            cfg.SetValue("bindings", a, evs.Count > 0 ? (Variant)evs[0] : "none");
        }
        cfg.Save(Path);
    }

    /// <summary>Bind <paramref name="ev"/> to <paramref name="action"/>; whatever
    /// was bound elsewhere to that event is unbound (and returned so the caller
    /// can flag the row) - same scheme as Actions rebinding.</summary>
    public static string Rebind(string action, InputEvent ev)
    {
        string conflict = null;
        // Conflicts are checked across raid flight actions as well as these groups. If several
        // actions held the event, the last one cleared is returned.
        foreach (var o in GameSettings.Actions.Select(x => x.Item1).Concat(All).Where(x => InputMap.HasAction(x)))
            if (o != action && InputMap.ActionHasEvent(o, ev))
            {
                InputMap.ActionEraseEvent(o, ev);
                conflict = o;
            }
        // Rebinding replaces every event on the action, not only the first.
        InputMap.ActionEraseEvents(action);
        InputMap.ActionAddEvent(action, ev);
        Save();
        // Ext actions were already written by Save above, so only flight conflicts need a separate
        // save.
        if (conflict != null && GameSettings.Actions.Any(x => x.Item1 == conflict))
            GameSettings.Save(); // wiped binding was a raid flight key - persist it too
        return conflict;
    }

    public static void Reset()
    {
        // Defaults are the physical key each action was built on.
        foreach (var (a, key, _) in SystemsView.Keys)
            if (InputMap.HasAction(a))
            {
                InputMap.ActionEraseEvents(a);
                // Only actions listed in SystemsView.Keys are reset. Flight keys cleared by
                // earlier rebinds stay cleared.
                InputMap.ActionAddEvent(a, new InputEventKey { PhysicalKeycode = key });
            }
        Save();
    }

    private const string Path = "user://ext_bindings.cfg";
}
