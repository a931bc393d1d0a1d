/*
 * Keeps the builder's saved module groups ("assemblies") in step with the account's server copy,
 * and lets the player stamp one onto the blueprint. SyncAssembliesOnce runs one pass in a fixed
 * order: queued deletes, then an import of local-only entries, then name PUTs for dirty entries,
 * then a GET that rebuilds _assemblies in server order and rewrites or removes local files.
 * BuildAssemblySection wires up the list, the name field and the buttons; clicking an item calls
 * StartStamp, which copies the modules into _stamp. The hover, rotate, click and ghost handlers
 * then share _stamp, _stampAnchor and _hoverCell, and every placement is planned through
 * PlanStampAt before CommitStamp applies it.
 */
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Vector2 = Godot.Vector2;
using Vector3 = Godot.Vector3;
using Color = Godot.Color;

namespace Brarato.Game.Client.Hangar;

// Assemblies: relative-coordinate, rotatable module groups saved from the builder, stored per account
// and synced with the server, then placed anywhere through a hover ghost (R/T/Y rotate, Esc done).
public partial class BuilderTab : HangarTab
{
    // ---- assemblies: relative groups, stamped anywhere via a hover ghost ----
    // Flushes queued deletes, uploads local-only assemblies, pushes renames, then mirrors the server
    // list (the server wins on anything not edited locally since the last sync).
    private async Task<bool> SyncAssembliesOnce()
    {
        string acct = AsmAccount;
        if (acct == null) return false;
        // When the account differs from the one _assemblies was loaded for, the list is reloaded
        // and _asmSyncAgain asks for another pass; returning true here does not mean anything
        // reached the server.
        if (acct != _asmAccount) { LoadAssemblies(); _asmSyncAgain = true; return true; }
        var api = ClientApp.Instance.Api; string dir = AssemblyAccountDir(acct);
        List<string> dels = ReadPendingDeletes(acct);
        // Loops over a copy because dels shrinks inside the loop; each success is written back at
        // once, so a later failure leaves only the unsent ids queued. A 404 counts as done.
        foreach (string id in dels.ToList())
        {
            ApiResult d = await api.Delete("api/builder/assemblies/" + id);
            if (!d.Ok && d.Status != 404) return AsmOffline(d);
            dels.Remove(id); WritePendingDeletes(acct, dels);
        }
        // Entries without a ServerId are uploaded; under --test, files still in the legacy folder
        // are held back.
        List<Assembly> pending = _assemblies.Where(a => a.ServerId == null
                                     && (!Args.Has("--test") || !IsLegacyPath(a.Path))).ToList();
        // Names as sent, indexed like pending, so a rename made while the import is awaited can be
        // spotted afterwards.
        List<string> sentNames = pending.Select(a => a.Name).ToList();
        if (pending.Count > 0)
        {
            ApiResult i = await api.Post("api/builder/assemblies/import", new JsonObject
            { ["items"] = new JsonArray(pending.Select(a => (JsonNode)AsmBody(a)).ToArray()) });
            if (!i.Ok) return AsmOffline(i);
            int over = 0, rejected = 0, migrated = 0;
            foreach (JsonNode r in ApiClient.Arr(i.Data, "results"))
            {
                string cid = ApiClient.Str(r, "clientId"), st = ApiClient.Str(r, "status"), id = ApiClient.Str(r, "id");
                // Results are matched by clientId and unknown ids are ignored. The entry is looked
                // up again in _assemblies because it may have been deleted during the await;
                // pending[pi] is only the fallback snapshot.
                int pi = pending.FindIndex(x => x.ClientId == cid);
                if (pi < 0) continue;
                Assembly found = _assemblies.FirstOrDefault(x => x.ClientId == cid);
                Assembly entry = found ?? pending[pi];
                bool legacy = IsLegacyPath(entry.Path);
                if ((st == "imported" || st == "duplicate") && id != null)
                {
                    if (found == null)
                    {
                        // Deleted while the import was in flight: the server row (+ local file) is
                        // orphaned — queue the delete like any other removal so it can't resurrect.
                        QueueAssemblyDelete(acct, id); _asmSyncAgain = true;
                    }
                    else
                    {
                        if (legacy)
                        {
                            // Legacy file: archive it in assemblies/migrated and keep the entry in the account dir.
                            MoveToMigrated(entry.Path); migrated++;
                            // For example, a legacy file is archived and the entry's path becomes
                            // dir/ClientId.json, which WriteAssembly below then creates.
                            entry.Path = Path.Combine(dir, entry.ClientId + ".json");
                        }
                        entry.ServerId = id;
                        // E.g. sent as "Wing" but renamed "Wing L" during the await: Dirty becomes
                        // true and the PUT loop below sends "Wing L" in this same pass.
                        entry.Dirty = entry.Name != sentNames[pi] || st == "duplicate";   // rename missed the sent copy → re-PUT
                        WriteAssembly(entry);
                    }
                }
                else if (st == "limit") over++;
                else { rejected++; if (legacy) MoveToMigrated(entry.Path); else if (File.Exists(entry.Path)) File.Delete(entry.Path);
                       _assemblies.RemoveAll(x => x.ClientId == cid);
                       Log.Warn("builder", "assembly " + entry.Name + " rejected: " + (ApiClient.Str(r, "detail") ?? ApiClient.Str(r, "error"))); }
            }
            // Picks the plural by count: 1 gives "assembly", 3 gives "assemblies".
            if (migrated > 0) UiToast.Show($"Uploaded {migrated} local assembl{(migrated == 1 ? "y" : "ies")} to your account (originals kept in assemblies/migrated).", UiTheme.Cyan, 3f);
            if (over > 0 || rejected > 0) UiToast.Show((over > 0 ? $"{over} assembl{(over == 1 ? "y" : "ies")} kept on this computer only (limit {AssemblyLimit} per account). " : string.Empty)
                + (rejected > 0 ? $"{rejected} rejected (unknown modules / bad data)." : string.Empty), UiTheme.Amber, 4f);
        }
        // Takes a snapshot because the loop awaits and the list may change meanwhile.
        foreach (Assembly a in _assemblies.Where(x => x.Dirty && x.ServerId != null).ToList())
        {
            string sent = a.Name;
            ApiResult rn = await api.Put("api/builder/assemblies/" + a.ServerId, new JsonObject { ["name"] = sent });
            // On success or 404, Dirty stays set only if the name changed again during the PUT, so
            // the next sync resends it.
            if (rn.Ok || rn.Status == 404) { a.Dirty = a.Name != sent; if (_assemblies.Contains(a) && File.Exists(a.Path)) WriteAssembly(a); }  // skip if deleted meanwhile
            else if (rn.Status >= 500 || rn.Status == 0) return AsmOffline(rn);
            else { a.Dirty = false; a.Name = ApiClient.Str(rn.Data, "name") ?? a.Name; }
        }
        ApiResult g = await api.Get("api/builder/assemblies");
        if (!g.Ok) return AsmOffline(g);
        _asmOfflineToast = false;
        // The account is checked again after the awaits so one account's list never overwrites
        // another's.
        if (AsmAccount != acct) return true;            // account changed mid-flight
        var serverIds = new HashSet<string>();
        var ordered = new List<Assembly>();
        foreach (JsonNode r in ApiClient.Arr(g.Data, "items"))          // keep the server order
        {
            // Items lacking an id or clientId are ignored and do not count as present on the
            // server.
            string id = ApiClient.Str(r, "id"), cid = ApiClient.Str(r, "clientId"); if (id == null || cid == null) continue;
            serverIds.Add(id);
            // Modules unknown to GameData.Modules are dropped. An item left with none is skipped,
            // so a matching local entry is treated as gone from the server and its file deleted
            // below.
            var mods = ApiClient.Arr(r, "modules").Select(m => 
                (Id: ApiClient.Str(m, "id") ?? string.Empty, X: (int)ApiClient.Num(m,"x"), Y: (int)ApiClient.Num(m,"y"), Z: (int)ApiClient.Num(m,"z"), R: (byte)ApiClient.Num(m,"r")))
                .Where(m => GameData.Modules.TryGet(m.Id, out _))
                .Select(m => new PlacedModule { ModuleId = m.Id, Position = new Int3(m.X,m.Y,m.Z), Rotation = m.R })
                .ToList();
            if (mods.Count == 0) continue;
            // Matches by server id or by client id, the latter covering an entry whose import
            // reply was lost.
            var entry = _assemblies.FirstOrDefault(x => x.ServerId == id || x.ClientId == cid);
            if (entry == null)
            {
                if (ReadPendingDeletes(acct).Contains(id)) continue;            // a local delete overtook this sync: don't resurrect (next sync flushes the DELETE)
                // The slugged clientId serves as both the entry's ClientId and its file name.
                entry = new Assembly { ClientId = Slug(cid, 64), Path = Path.Combine(dir, Slug(cid, 64) + ".json") };
                entry.Name = ApiClient.Str(r, "name") ?? "Assembly"; entry.Modules = Normalize(mods); entry.ServerId = id;
                WriteAssembly(entry);
            }
            else if (!entry.Dirty)
            {   // server wins on anything the player hasn't edited since the last sync
                string srvName = ApiClient.Str(r, "name") ?? entry.Name; var norm = Normalize(mods);
                // Compares BytesOf of both lists so an unchanged group is not rewritten to disk.
                bool modsSame = BytesOf(entry.Modules) == BytesOf(norm);
                if (entry.ServerId != id || entry.Name != srvName || !modsSame) { entry.ServerId = id; entry.Name = srvName; if (!modsSame) entry.Modules = norm; WriteAssembly(entry); }
            }
            ordered.Add(entry);
        }
        // Synced entries the server no longer lists lose their file and, not being in ordered,
        // drop out of the list below.
        foreach (Assembly a in _assemblies.Where(x => x.ServerId != null && !ordered.Contains(x)).ToList())
            if (File.Exists(a.Path)) File.Delete(a.Path);                       // gone on the server
        ordered.AddRange(_assemblies.Where(x => x.ServerId == null && !ordered.Contains(x)));   // local-only ones stay at the end
        _assemblies.Clear(); _assemblies.AddRange(ordered);
        // The node may have been freed during the awaits, so the UI is refilled only while it is
        // still valid.
        if (IsInstanceValid(this)) FillAssemblyList();
        return true;
    }
    // A file directly in the legacy per-player assembly dir (not yet moved into an account dir).
    private static bool IsLegacyPath(string path) => Path.GetDirectoryName(path) is string d
        && string.Equals(Path.GetFullPath(d).TrimEnd('\\', '/'), Path.GetFullPath(AssemblyDir).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    // Originals are MOVED, never deleted: they end up in assemblies/migrated.
    private static void MoveToMigrated(string path)
    {
        try { if (!File.Exists(path)) return; Directory.CreateDirectory(AssemblyMigratedDir);
              string d = Path.Combine(AssemblyMigratedDir, Path.GetFileName(path));
              // On a name clash the file gets a suffix of six hex characters from a new Guid; any
              // IO failure is logged, never thrown.
              if (File.Exists(d)) d = Path.Combine(AssemblyMigratedDir, Path.GetFileNameWithoutExtension(path) + "_"
                  + Guid.NewGuid().ToString("N")[..6] + ".json");
              File.Move(path, d); }
        catch (Exception e) { Log.Warn("builder", "assembly migrate " + path + ": " + e.Message); }
    }

    private void BuildAssemblySection(VBoxContainer pal)
    {
        // The section's Tag label is kept so FillAssemblyList can show the count there.
        var (root, body, _) = Widgets.Section("Assemblies", "0", "builder_sec_assemblies", false);
        _asmRoot = root; root.Name = "AssemblySection"; _asmTag = root.FindChild("Tag", true, false) as Label;
        _asmList = new ItemList { Name = "AssemblyList", CustomMinimumSize = new Vector2(0, 84), SelectMode = ItemList.SelectModeEnum.Single, AllowReselect = true,
                                  TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis };
        _asmList.AddThemeFontOverride("font", UiTheme.Mono); _asmList.AddThemeFontSizeOverride("font_size", 12);
        // Only left clicks with an index inside _assemblies count; the name is copied into the
        // field so Rename starts from it. AllowReselect lets a click on the same item restart
        // stamping.
        _asmList.ItemClicked += (i, _, btn) => { if (btn == (long)MouseButton.Left && i >= 0 && i < _assemblies.Count) { if (_asmName != null) _asmName.Text = _assemblies[(int)i].Name; StartStamp(_assemblies[(int)i]); } };
        body.AddChild(_asmList);
        _asmName = new LineEdit { Name = "AssemblyName", PlaceholderText = "Name (save / rename)", ClearButtonEnabled = true }; _asmName.AddThemeFontSizeOverride("font_size", 12);
        body.AddChild(_asmName);
        var row = UiTheme.HBox(4);
        foreach (var (t, a, tip) in new (string, Action, string)[] {
            ("+ Save", () => SaveSelectionAsAssembly(), "Save the selected modules as a reusable assembly (Ctrl+Shift+A)"),
            ("Rename", () => { var sel = SelectedAssembly(); if (sel != null && _asmName != null) RenameAssembly(sel, _asmName.Text); },
                "Rename the highlighted assembly to the name in the field"),
            ("Delete", () => { Assembly sel = SelectedAssembly();
                // Stamping is cancelled first so the ghost of the deleted assembly is not left
                // active.
                if (sel != null) { CancelStamp(); DeleteAssembly(sel); UiToast.Show("Deleted assembly \"" + sel.Name + "\".", UiTheme.TextDim, 2f); } },
                "Delete the highlighted assembly (from your account)") })
        { var b = UiTheme.SmallButton(t, a, tip); b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; row.AddChild(b); }
        body.AddChild(row);
        var arr = UiTheme.SmallButton("⋯ Array selection", () => OpenArray(), "Repeat the selection N times along an axis (Ctrl+D)"); arr.Name = "ArrayButton"; body.AddChild(arr);
        pal.AddChild(_asmRoot);
        LoadAssemblies();
    }
    private Assembly SelectedAssembly() {
        // Uses the first selected index only if it still falls inside _assemblies; otherwise the
        // player is told and callers get null.
        if (_asmList != null && _asmList.GetSelectedItems() is { Length: > 0 } s && s[0] < _assemblies.Count) return _assemblies[s[0]];
        UiToast.Show("Highlight an assembly in the list first.", UiTheme.Amber, 2f); return null;
    }
    private void FillAssemblyList() {
        if (_asmList == null) return;
        _asmList.Clear();
        // Tooltips group modules by id, one line each such as "3 × name".
        foreach (var a in _assemblies) { int i = _asmList.AddItem($"▣ {a.Name} · {a.Modules.Count}"); _asmList.SetItemTooltip(i, a.Name + "\n" + string.Join("\n", a.Modules.GroupBy(m => m.ModuleId).Select(g => $"{g.Count()} × {ModName(g.Key)}")) + "\n\nClick to place (R/T/Y rotate, Esc done)"); }
        // Invariant culture keeps the count free of locale digit formatting.
        if (_asmTag != null) _asmTag.Text = _assemblies.Count.ToString(CultureInfo.InvariantCulture);
    }

    // ---- STAMPING: ghost assembly hovering the block grid, LMB commit ----
    public void StartStamp(Assembly a) {
        // Starting a stamp ends array, paste, tool and selection modes so only the stamp reacts to
        // hover and click.
        CloseArray(); _pasting = false; SetTool(null); _selection.Clear(); RebuildSelection();   // the assembly IS the brush now
        // _stamp is a separate list of copies, so rotating it leaves the saved assembly's modules
        // untouched.
        _stamp = a.Modules.Select(m => m with { }).ToList(); _stampName = a.Name;
        _hoverCell = null;                                                  // ghost appears with the first hover
        _toolInfo.Text = $"PLACE ASSEMBLY {a.Name.ToUpperInvariant()} · {a.Modules.Count} MODULES · R/T/Y ROTATE · ESC DONE";
        UpdateButtons(); RebuildGhost();
    }
    private void CancelStamp() {
        if (_stamp == null) return;
        _stamp = null; _hoverCell = null; _asmList?.DeselectAll();
        // SetTool(null) runs only when no other tool is active.
        if (_tool == null && _toolInfo != null) SetTool(null);
    }
    /// <summary>
    /// Size runs from the origin to the highest occupied cell plus one: cells spanning 0..2 on X
    /// give X = 3. It relies on the group's minimum corner sitting at zero.
    /// </summary>
    private Int3 StampSize() { var s = new Int3(0, 0, 0); foreach (var m in _stamp ?? new List<PlacedModule>()) foreach (var c in ShipGeometry_Cells(GameData.Modules.Get(m.ModuleId), m.Position, m.Rotation)) s = Int3.Max(s, c + Int3.One); return s; }
    private bool StampHover((Int3, Int3, int)? p) {
        if (_stamp == null) return false;
        // Another tool or a paste that started meanwhile drops the stamp.
        if (_tool != null || _pasting) { _stamp = null; return false; }   // another tool began: stand down
        _hoverReason = null; _hoverFace = null;
        if (p == null) { _hoverCell = null; RebuildGhost(); return true; }
        // hc is the empty cell beside the hovered face. Example with size X = 3 and hc.X = 10: a
        // face along +Y gives anchor X = 10 - 1 = 9, covering 9..11 centred; a face along -X gives
        // 10 - 3 + 1 = 8, ending at hc. On Y only a downward face hangs the group below hc.
        Int3 asz = StampSize(); Int3 face = p.Value.Item2, hc = p.Value.Item1 + face;
        // Stamp outward from the hovered face; on X and Z the group is centred when the face doesn't point along that axis.
        _stampAnchor = new Int3(
            face.X < 0 ? hc.X - asz.X + 1 : face.X > 0 ? hc.X : hc.X - (asz.X - 1) / 2,
            face.Y < 0 ? hc.Y - asz.Y + 1 : hc.Y,
            face.Z < 0 ? hc.Z - asz.Z + 1 : face.Z > 0 ? hc.Z : hc.Z - (asz.Z - 1) / 2);
        // _hoverCell mirrors the anchor; StampClick and StampGhost use it to know whether a valid
        // hover exists.
        _hoverCell = new Vector3I(_stampAnchor.X, _stampAnchor.Y, _stampAnchor.Z);
        RebuildGhost(); return true;
    }
    private bool StampClick() {                       // commit at the hover anchor
        if (!StampActive) return false;
        // Without a hover the click commits nothing but is still consumed.
        if (_hoverCell is Vector3I) CommitStamp(_stampAnchor);
        return true;
    }
    private bool StampRotate(Int3 axis) {             // rotate the whole assembly by one step about the given axis
        if (!StampActive) return false;
        var stepOnly = RotStep(axis);
        var nm = RotateGroup(_stamp, stepOnly, out ModuleDefinition blocked);
        if (nm != null) { _stamp = nm; GameAssets.Play2D(this, "ui_confirm"); }
        else if (blocked != null) UprightHint(blocked, axis.Y != 0 ? "Rot Y" : axis.X != 0 ? "Rot X" : "Rot Z");
        RebuildGhost(); return true;
    }
    // Rotate a relative-grid module group by one step and shift it back to a zero minimum corner.
    // Returns null (with the offending module in blocked) if a module can't take the new orientation.
    private static List<PlacedModule> RotateGroup(List<PlacedModule> mods, byte step, out ModuleDefinition blocked) {
        blocked = null;
        var staged = new List<(PlacedModule m, Int3 pos, byte rot)>();
        var nlo = new Int3(int.MaxValue, int.MaxValue, int.MaxValue);
        // Offset that keeps a rotated unit cell's minimum corner at the origin.
        var rotCube = GridRotation.Rotate(step, Int3.One);
        // A cell [c, c+1] rotates to a cube whose minimum corner is Rotate(c) plus the negative
        // parts of Rotate(One); e.g. rotCube (-1, 1, 1) gives pin (-1, 0, 0).
        var pin = new Int3(Math.Min(0, rotCube.X), Math.Min(0, rotCube.Y), Math.Min(0, rotCube.Z));
        foreach (var m in mods) {
            var def = GameData.Modules.Get(m.ModuleId); var nr = GridRotation.Compose(m.Rotation, step);
            // One module refusing its new orientation aborts the whole rotation, leaving the input
            // list unchanged.
            if (!def.IsRotationAllowed(nr)) { blocked = def; return null; }
            var nlo2 = new Int3(int.MaxValue, int.MaxValue, int.MaxValue);
            // Each module's new position is the minimum corner of its rotated cells, computed from
            // its old position and rotation.
            foreach (var c in ShipGeometry_Cells(def, m.Position, m.Rotation)) nlo2 = Int3.Min(nlo2, GridRotation.Rotate(step, c) + pin);
            nlo = Int3.Min(nlo, nlo2);
            staged.Add((m, nlo2, nr));
        }
        // Subtracting the group minimum puts the smallest corner back at zero, which StampSize and
        // the anchor math rely on.
        return staged.Select(x => x.m with { Position = x.pos - nlo, Rotation = x.rot }).ToList();
    }
    private List<(PlacedModule pm, bool ok)> PlanStampAt(Int3 anchor) {   // stamp shifted to the anchor, planned but not committed
        if (_stamp == null) return new ();
        // E.g. anchor X = 4 with stamp width 3 gives yMax = 11; with any module already placed,
        // null is passed.
        int? yMax = _bp.Modules.Count == 0 ? 2 * anchor.X + StampSize().X : null;   // only for an empty blueprint
        return PlanModules(_stamp.Select(m => m with { Position = m.Position + anchor }), yMax);
    }
    public (int placed, int skipped) CommitStamp(Int3 anchor) {
        if (_stamp == null) return (0, 0);
        // The result's Placed and Blocked counts are returned to the caller; a toast appears only
        // for a partial placement.
        var r = CommitPlan(PlanStampAt(anchor), "Place assembly " + _stampName);
        if (r.Placed > 0 && r.Blocked > 0) UiToast.Show($"{_stampName}: placed {r.Placed}, skipped {r.Blocked} (blocked cells).", UiTheme.Amber, 3f);
        return r;
    }
    private bool StampGhost() {   // hovering the grid: green fits / red blocked
        if (!StampActive) return false;
        // No hover means no ghost modules, but the ghost pass is still handled here.
        if (_hoverCell is not Vector3I) return true;
        foreach (var (m, ok) in PlanStampAt(_stampAnchor))
            AddGhost(_ghost, m, ok ? new Color(0.25f, 1f, 0.55f, 0.3f) : new Color(1f, 0.22f, 0.2f, 0.38f));
        return true;
    }
    private static void AddGhost(Node3D root, PlacedModule m, Color col) {   // hologram silhouette + outline box
        var def = GameData.Modules.Get(m.ModuleId);
        var holo = HoloModule(def, col);
        holo.Transform = Sim.ShipGeometry.ModuleTransform(def, m.Position, m.Rotation);
        root.AddChild(holo);
        // The outline is 0.1 larger than the module's extents so it sits outside the hologram, and
        // drawn at alpha 0.9 so it stands out more than the fill.
        var outline = OutlineBox(Sim.ShipGeometry.Extents(def) + new Vector3(0.1f, 0.1f, 0.1f), holo.Transform, col with { A = 0.9f });
        root.AddChild(outline);
    }
}
