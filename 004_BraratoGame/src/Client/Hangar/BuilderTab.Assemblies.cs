/*
 * Repeats the selected modules along an axis as a previewed array, and keeps a library of saved
 * module clusters as JSON files that are mirrored to the player's account. PlanArray builds offset
 * copies and PlanModules marks each copy placeable or blocked; PreviewArray draws that plan as
 * ghosts and ApplyArray commits it. Assemblies load from the account folder first and then the
 * root folder, and their positions are normalized to the origin. Save, rename and delete each
 * write to disk before calling RequestAssemblySync, which allows one sync at a time and only sets
 * a flag for later requests. Deleting an assembly the server already knows adds its server id to a
 * pending-deletes file in the account folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Core.World;
using Brarato.Game.Client;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>
/// The Builder tab: a ship editor with a procedural array tool and a library
/// of reusable module assemblies.
/// </summary>
public partial class BuilderTab : HangarTab
{
    // ---- procedural array (place / select-all, then repeat over an axis) ----
    // The offset grows with the layer index (step*i) so copies stack without
    // overlapping; the ghost shows the whole pattern before you commit.
    public void CloseArray()
    {
        // The panel is only hidden, not freed. The ghost reference is cleared after QueueFree so
        // later calls don't touch a node that is queued for deletion.
        if (_arrayPanel != null) { _arrayPanel.Visible = false; }
        _arrayGhost?.QueueFree();
        _arrayGhost = null;
    }

    private List<(PlacedModule Module, bool Ok)> PlanArray()
    {
        // If any panel control is missing, the plan is empty and nothing is placed.
        if (_arrAxis == null || _arrCount == null || _arrStep == null) { return new(); }
        // Math.Max turns a Selected value of -1 (nothing chosen) into the first axis.
        var axis = ArrayAxes[Math.Max(0, _arrAxis.Selected)].Dir;
        int count = (int)_arrCount.Value;
        int step = (int)_arrStep.Value;
        var src = ArraySource();
        var copies = new List<PlacedModule>();
        // Layers start at 1, so the source itself is never copied. For example, axis (1,0,0) with
        // step 3 and count 2 gives offsets +3 and +6 on X.
        for (int i = 1; i <= count; i++)
        {
            var off = new Int3(axis.X * step * i, axis.Y * step * i, axis.Z * step * i);
            copies.AddRange(src.Select(m => new PlacedModule
            {
                ModuleId = m.ModuleId, Position = m.Position + off, Rotation = m.Rotation,
            }));
        }
        // PlanModules pairs each copy with whether its cells are free; blocked copies stay in the
        // plan so they can be shown and counted.
        return PlanModules(copies);
    }

    private void PreviewArray()
    {
        if (!ArrayOpen) { return; }
        // An empty selection leaves nothing to repeat, so the panel closes instead of drawing an
        // empty ghost.
        if (_selection.Count == 0) { CloseArray(); return; }
        // The ghost is rebuilt from scratch on every preview, so changes to count, step or axis
        // never leave stale copies behind.
        _arrayGhost?.QueueFree();
        _arrayGhost = new Node3D { Name = "ArrayGhost" };
        Screen.Stage.BuildRoot.AddChild(_arrayGhost);
        _arrayGhost.Transform = _ghost.Transform;   // same ship pose as the live ghost

        var plan = PlanArray();
        foreach (var (m, ok) in plan)
        {
            AddGhost(_arrayGhost, m, ok ? new Color(0.25f, 1f, 0.55f, 0.30f) : new Color(1f, 0.22f, 0.2f, 0.38f));
        }
        // The colour is red when nothing can be placed, amber when some copies are blocked, and
        // green otherwise.
        int put = plan.Count(p => p.Ok), skip = plan.Count - put;
        _arrTitle.Text = $"ARRAY · {_selection.Count} SELECTED{(_mirror ? " · SYM" : "")}";
        _arrInfo.Text = $"+{put} MODULES{(skip > 0 ? $" · {skip} BLOCKED (SKIPPED)" : "")}";
        _arrInfo.AddThemeColorOverride("font_color",
            put == 0 ? UiTheme.Red : skip > 0 ? UiTheme.Amber : UiTheme.Green);
    }

    public (int Put, int Skipped) CommitArray() => ApplyArray();

    /// <summary>Place the panel's plan. Returns (placed, skipped); skipped means the
    /// cells were blocked.</summary>
    public (int Put, int Skipped) ApplyArray()
    {
        // With the panel closed there is no plan to commit, so nothing is placed or skipped.
        if (!ArrayOpen) { return (0, 0); }
        var plan = PlanArray();
        int count = (int)_arrCount.Value;
        string axisName = ArrayAxes[Math.Max(0, _arrAxis.Selected)].Name;
        // The plan, count, axis name and a copy of the selection are all taken before CloseArray
        // runs and CommitPlan changes the ship.
        var src = _selection.ToList();
        CloseArray();
        // The label joins the count and axis name; a count of 3 on an axis named X gives "Array ×3
        // X".
        var (put, skip) = CommitPlan(plan, $"Array ×{count} {axisName}", true, src);
        // No toast is shown when every copy was blocked; the caller still receives the counts.
        if (put > 0)
        {
            UiToast.Show(skip > 0 ? $"Array: placed {put}, skipped {skip} (blocked cells)."
                                  : $"Array: placed {put} modules.", skip > 0 ? UiTheme.Amber : UiTheme.Green);
        }
        return (put, skip);
    }

    // ---- assemblies (reusable module clusters) ---------------------------
    // A saved cluster lives on the client (user://assemblies/*.json) and
    // mirrors to the account; every library change requests a background sync.

    public static string AssemblyDir => ProjectSettings.GlobalizePath("user://assemblies");
    public static string AssemblyMigratedDir => Path.Combine(AssemblyDir, "migrated");
    /// <summary>Per-account library folder (_-prefixed = state files).</summary>
    public static string AssemblyAccountDir(string playerId) =>
        Path.Combine(AssemblyDir, "acct_" + Slug(playerId, 64));
    public IReadOnlyList<Assembly> Assemblies => _assemblies;
    public bool AssemblySyncBusy => _asmSyncing;

    /// <summary>
    /// A stamp only counts as active when no tool is selected and no paste is in progress.
    /// </summary>
    private bool StampActive => _stamp != null && _tool == null && !_pasting;

    /// <summary>The logged-in account id, or null for guests.</summary>
    private static string AsmAccount
    {
        get
        {
            // IsInstanceValid keeps a freed ClientApp from being dereferenced.
            var api = ClientApp.Instance is { } a && GodotObject.IsInstanceValid(a) ? a.Api : null;
            // Guests and an empty player id both give null, which turns off every account path and
            // every sync.
            return api is { LoggedIn: true, PlayerId.Length: > 0 } ? api.PlayerId : null;
        }
    }

    private static string Slug(string s, int max)
    {
        // Characters that aren't ASCII letters, digits or '-' become '_', and outer '_' are
        // trimmed; "My Ship!" becomes "My_Ship".
        var raw = new string(s.Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' ? c : '_').ToArray()).Trim('_');
        return raw.Length <= max ? raw : raw[..max];
    }

    private void LoadAssemblies()
    {
        _assemblies.Clear();
        // The account is cached here so that later saves and deletes use the same folder the
        // library was loaded from.
        _asmAccount = AsmAccount;
        // Your library first, then the guest/legacy root.
        if (_asmAccount != null) { ReadAssemblyDir(AssemblyAccountDir(_asmAccount)); }
        ReadAssemblyDir(AssemblyDir);   // guests + pre-account files
        FillAssemblyList();
        if (_asmAccount != null) { RequestAssemblySync(); }
    }

    private void ReadAssemblyDir(string dir)
    {
        if (!Directory.Exists(dir)) { return; }
        // Files starting with '_' are state files such as the pending-deletes list. Sorting by
        // name keeps the load order stable from run to run.
        foreach (var file in Directory.GetFiles(dir, "*.json").Where(f => !Path.GetFileName(f).StartsWith('_')).Order())
        {
            // A file that fails to read or parse is logged and skipped; the remaining files still
            // load.
            try
            {
                var data = System.Text.Json.JsonSerializer.Deserialize<AsmFile>(File.ReadAllText(file), AsmJson);
                // A null or empty module list is skipped, which also keeps Normalize from
                // receiving an empty list.
                if (data?.Modules is not { Count: > 0 }) { continue; }
                // A module removed since the save skips quietly (its cells just don't build).
                var mods = data.Modules.Where(m => GameData.Modules.TryGet(m.Id, out _))
                    .Select(m => new PlacedModule { ModuleId = m.Id, Position = new Int3(m.X, m.Y, m.Z), Rotation = m.R })
                    .ToList();
                if (mods.Count > 0)
                {
                    // A file without a ClientId gets one made from its name, so "my_ship.json"
                    // gets "legacy_my_ship".
                    string cid = data.ClientId is { Length: > 0 } c ? Slug(c, 64) : Slug("legacy_" + Path.GetFileNameWithoutExtension(file), 64);
                    _assemblies.Add(new Assembly { Path = file, Name = data.Name, Modules = Normalize(mods),
                        ClientId = cid, ServerId = data.ServerId, Dirty = data.Dirty });
                }
            }
            catch (Exception e) { Log.Warn("builder", $"assembly {file}: {e.Message}"); }
        }
    }

    private static void WriteAssembly(Assembly a)
    {
        // Creating the directory first lets the first save into a new account folder succeed.
        Directory.CreateDirectory(Path.GetDirectoryName(a.Path));
        var data = new AsmFile
        {
            Name = a.Name,
            Modules = a.Modules.Select(m => new AsmModule(m.ModuleId, m.Position.X, m.Position.Y, m.Position.Z, m.Rotation)).ToList(),
            Created = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            ClientId = a.ClientId, ServerId = a.ServerId, Dirty = a.Dirty,
        };
        File.WriteAllText(a.Path, System.Text.Json.JsonSerializer.Serialize(data, AsmJson));
    }

    /// <summary>Cells shifted to start at 0,0,0.</summary>
    private static List<PlacedModule> Normalize(List<PlacedModule> mods)
    {
        // Aggregate without a seed throws on an empty list, so both callers check for at least one
        // module first.
        var min = mods.Select(m => m.Position).Aggregate(Int3.Min);
        return mods.Select(m => new PlacedModule
        {
            ModuleId = m.ModuleId, Position = m.Position - min, Rotation = m.Rotation,
        }).ToList();
    }

    public Assembly SaveSelectionAsAssembly() => SaveSelectionAsAssembly(null);

    /// <summary>Save the selected modules as an assembly.
    /// Warns when there's nothing selected or the library is full.</summary>
    public Assembly SaveSelectionAsAssembly(string name)
    {
        // The selection holds slots, so modules are matched by slot rather than by reference.
        var mods = _bp.Modules.Where(m => _selection.Contains(m.Slot)).ToList();
        if (mods.Count == 0)
        {
            UiToast.Show("Select modules first (click, Shift+click, Ctrl+A), then save them as an assembly.", UiTheme.Amber);
            GameAssets.Play2D(this, "ui_deny");
            return null;
        }
        // Both limits are checked before anything is written, so a refused save leaves neither
        // disk nor memory changed.
        if (mods.Count > AssemblyMaxModules || _assemblies.Count >= AssemblyLimit)
        {
            UiToast.Show(mods.Count > AssemblyMaxModules
                ? $"An assembly holds at most {AssemblyMaxModules} modules ({mods.Count} selected)."
                : $"At most {AssemblyLimit} assemblies per account: delete one first.", UiTheme.Amber);
            GameAssets.Play2D(this, "ui_deny");
            return null;
        }
        // The explicit argument wins over the text field; if both are missing, the empty name
        // falls through to the default.
        name = (name ?? _asmName?.Text ?? "").Trim();
        if (name.Length == 0) { name = $"Assembly {_assemblies.Count + 1}"; }
        // Trimming after truncation removes a space that the cut may leave at the end.
        name = name.Length > AssemblyMaxName ? name[..AssemblyMaxName].Trim() : name;
        string cid = Guid.NewGuid().ToString("N");
        // The slug only names guest files. "Wing Pod" gives "wing_pod_" followed by the first 8
        // hex digits of the id, plus ".json".
        string slug = Slug(name.ToLowerInvariant(), 32);
        string acct = _asmAccount ?? AsmAccount;
        var a = new Assembly
        {
            Name = name,
            Modules = Normalize(mods),
            ClientId = cid,
            Path = acct != null ? Path.Combine(AssemblyAccountDir(acct), cid + ".json")
                                : Path.Combine(AssemblyDir, (slug.Length > 0 ? slug : "assembly") + "_" + cid[..8] + ".json"),
        };
        WriteAssembly(a);
        _assemblies.Add(a);
        if (_asmName != null) { _asmName.Text = ""; }
        FillAssemblyList();
        UiToast.Show($"Saved assembly \"{name}\" ({mods.Count} modules). Click it in Assemblies to place it.", UiTheme.Cyan);
        RequestAssemblySync();
        return a;
    }

    /// <summary>Rename on disk + in memory.</summary>
    public void RenameAssembly(Assembly a, string name)
    {
        name = name.Trim();
        if (name.Length == 0) { return; }
        name = name.Length > AssemblyMaxName ? name[..AssemblyMaxName].Trim() : name;
        a.Name = name;
        // The name is set on the passed row and on the current instance, because a reload may have
        // replaced the object the row refers to.
        a = Current(a);
        a.Name = name;
        // Only assemblies that already have a server id are marked for upload; others upload as
        // new in any case.
        a.Dirty = a.ServerId != null;   // existing ones carry the rename across
        WriteAssembly(a);
        if (_stamp != null && _stampName.Length > 0) { _stampName = a.Name; }
        FillAssemblyList();
        RequestAssemblySync();
    }

    /// <summary>Resolve what a row refers to now (loads replace instances).</summary>
    private Assembly Current(Assembly a)
        => _assemblies.Contains(a) ? a
            : _assemblies.FirstOrDefault(x => (a.ClientId.Length > 0 && x.ClientId == a.ClientId) || x.Path == a.Path) ?? a;

    /// <summary>Delete from disk + memory, then mirror the deletion.</summary>
    public void DeleteAssembly(Assembly a)
    {
        // The match uses ClientId when it is non-empty and the path otherwise; if nothing matches,
        // the passed object is used.
        a = Current(a);
        if (File.Exists(a.Path)) { File.Delete(a.Path); }
        // Removing by path as well drops any duplicate instance that points to the same file.
        _assemblies.RemoveAll(x => ReferenceEquals(x, a) || x.Path == a.Path);
        // The queued server id survives restarts and offline periods until a sync removes it.
        if (a.ServerId != null && _asmAccount != null) { QueueAssemblyDelete(_asmAccount, a.ServerId); }
        FillAssemblyList();
        RequestAssemblySync();
    }

    // ---- account sync -----------------------------------------------------

    private static string PendingDeletesFile(string acct) =>
        Path.Combine(AssemblyAccountDir(acct), "_pending_deletes.json");

    private static List<string> ReadPendingDeletes(string acct)
    {
        try
        {
            // A missing file gives an empty list, and a file that can't be parsed is logged and
            // also treated as empty.
            return File.Exists(PendingDeletesFile(acct))
                ? System.Text.Json.JsonSerializer.Deserialize<List<string>>(File.ReadAllText(PendingDeletesFile(acct))) ?? new()
                : new List<string>();
        }
        catch (Exception e) { Log.Warn("builder", $"assembly deletes: {e.Message}"); return new List<string>(); }
    }

    private static void WritePendingDeletes(string acct, List<string> ids)
    {
        // The directory must exist for the write; File.Delete on a missing file inside an existing
        // directory does not throw.
        Directory.CreateDirectory(AssemblyAccountDir(acct));
        // An empty queue removes the file instead of writing an empty list.
        if (ids.Count == 0) { File.Delete(PendingDeletesFile(acct)); return; }
        File.WriteAllText(PendingDeletesFile(acct), System.Text.Json.JsonSerializer.Serialize(ids));
    }

    private static void QueueAssemblyDelete(string acct, string serverId)
    {
        var ids = ReadPendingDeletes(acct);
        // A server id already in the queue is not added again, so the file holds no duplicates.
        if (!ids.Contains(serverId)) { ids.Add(serverId); WritePendingDeletes(acct, ids); }
    }

    /// <summary>Starts a background sync; while one runs, later requests
    /// set a flag instead.</summary>
    public void RequestAssemblySync()
    {
        // The account is checked live here rather than using the cached value, so a logout stops
        // further syncs.
        if (AsmAccount == null) { return; }
        // A second request made during a run only sets the flag, so at most one sync runs at a
        // time.
        if (_asmSyncing) { _asmSyncAgain = true; return; }
        _ = RunAssemblySync();
    }

    /// <summary>
    /// The rotation is sent as an int, and positions are the normalized cells.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject AsmBody(Assembly a) => new()
    {
        ["clientId"] = a.ClientId, ["name"] = a.Name,
        ["modules"] = new System.Text.Json.Nodes.JsonArray(a.Modules.Select(m => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
            { ["id"] = m.ModuleId, ["x"] = m.Position.X, ["y"] = m.Position.Y, ["z"] = m.Position.Z, ["r"] = (int)m.Rotation }).ToArray()),
    };

    /// <summary>Shows the offline note once; always returns false.</summary>
    private bool AsmOffline(ApiResult r)
    {
        // The flag means the warning appears once, not on every failed call.
        if (!_asmOfflineToast)
        {
            _asmOfflineToast = true;
            UiToast.Show(r.Status == 0 ? "Assemblies: API unreachable, using the local copy (changes upload on the next sync)."
                                       : $"Assemblies: sync failed ({r.Error}); using the local copy.", UiTheme.Amber);
        }
        // Returning false lets callers write "return AsmOffline(r);" to stop a sync step.
        return false;
    }
}
