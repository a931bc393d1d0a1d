using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Client;
using Brarato.Game.Client.UI;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Hangar
{
    /// <summary>"Design Your Ship": compose a blueprint on a grid out of unit components, imposing
    /// the real headspace/corridor-width constraints, with stats and an export code.</summary>
    public partial class BuilderTab : HangarTab
    {
        void RebuildMirrorPlane()
        {
            if (_ghost == null) return;
            if (_mirrorPlane == null || !GodotObject.IsInstanceValid(_mirrorPlane))
            {
                var mat = new StandardMaterial3D { AlbedoColor = UiTheme.Cyan with { A = 0.07f }, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha, CullMode = BaseMaterial3D.CullModeEnum.Disabled, NoDepthTest = false };
                _mirrorPlane = new MeshInstance3D { Name = "MirrorPlane", MaterialOverride = mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
                Screen.Stage.BuildRoot.AddChild(_mirrorPlane);
            }
            // The plane shows only while mirroring is on, something is being placed or dragged,
            // and the hull has at least one module to size it by.
            bool show = _mirror && (_tool != null || _drag != null) && _bp.Modules.Count > 0;
            _mirrorPlane.Visible = show;
            if (!show) return;
            // Pads the hull bounds by 2.5 on every side, so the plane extends past the hull's
            // outline.
            var b = ShipGeometry.Bounds(_bp, GameData.Modules).Grow(2.5f);
            // plane normal = x axis (the mirror is a reflection through the x = mirrorX plane);
            // sized to the current hull's bounds
            _mirrorPlane.Mesh = new QuadMesh { Size = new Vector2(b.Size.Z, b.Size.Y) };
            _mirrorPlane.Position = new Vector3(MirrorX, b.GetCenter().Y, b.GetCenter().Z);
            // A QuadMesh faces +Z, so this yaw turns it to face X; its width then runs along Z and
            // its height along Y, matching the sizes set above.
            _mirrorPlane.RotationDegrees = new Vector3(0, 90, 0);
        }

        private void RequestShell()
        {
            ulong now = Time.GetTicksMsec();
            // Rebuilds at once only when no drag is running and the last build is at least RapidMs
            // old. The first build, with no blueprint yet on the visual, always runs at once.
            if (_drag == null && (now - _lastShellMs >= RapidMs || _visual.Blueprint == null))
                BuildShell();
            else
            {
                _shellPending = true;
                // Every deferred request pushes the deadline out again, so a burst of edits ends
                // in one rebuild ShellQuietMs after the last one.
                _shellDueMs = now + ShellQuietMs;
            }
        }

        private void BuildShell()
        {
            _shellPending = false;
            CutawayPreBuild();
            _visual.Build(_bp, GameData.Modules, null, true);
            ApplyCutaway();
            // Stamped after the build, so a slow build does not use up the RapidMs window.
            _lastShellMs = Time.GetTicksMsec();
        }
        private void FlushShell() { if (_shellPending) { BuildShell(); RebuildOverlay(); } }
        private void TickShell()
        {
            // A pending rebuild waits while a drag is running, even after its deadline has passed.
            if (_shellPending && _drag == null && Time.GetTicksMsec() >= _shellDueMs) FlushShell();
        }

        // ------------------------------------------------------------------
        int RcsCount => _bp.Modules.Count(m => m.ModuleId == RcsId);

        /// <summary>
        /// An empty blueprint never needs fixing. Power is needed with no generation at all, or
        /// when the balance is negative.
        /// </summary>
        bool NeedsPower(ShipStats s) => _bp.Modules.Count > 0 && (s.PowerGen <= 0f || s.PowerBalance < 0f);
        bool NeedsCooling(ShipStats s) => _bp.Modules.Count > 0 && s.HeatBalance < 0f;
        /// <summary>
        /// Asks for RCS only from three modules up, below four thrusters, and only when the RCS
        /// module is defined.
        /// </summary>
        bool NeedsRcs() => _bp.Modules.Count >= 3 && RcsCount < 4 && GameData.Modules.TryGet(RcsId, out _);

        /// <summary>Issues auto-fix would address for the current blueprint, in a fixed order the
        /// Auto-fix/Auto-build toast reports back ("Fixed: power, +2 RCS."). Empty = nothing to fix,
        /// so Auto-build stops rerolling even if the roll was flawed the other way.</summary>
        List<string> FixList(ShipStats s)
        {
            var f = new List<string>();
            if (NeedsPower(s)) f.Add(Loc.T("power"));
            if (NeedsCooling(s)) f.Add(Loc.T("cooling"));
            if (NeedsRcs()) f.Add("RCS");
            return f;
        }

        /// <summary>Best-effort fixes for the obvious naval-architecture gaps, recorded as one undo
        /// step: reactors until the grid has power headroom, radiators until heat balances, 4 RCS
        /// at the farthest corners if missing. Never tries to fix arc/ergonomics/token/crew.
        /// Returns the number of modules placed, 0 when nothing could be improved.</summary>
        public int AutoFix()
        {
            ShipStats Stats() => ShipValidator.Validate(_bp, GameData.Modules).Stats;
            // Snapshot taken before any placement, so one undo entry reverts the whole auto-fix.
            string before = BlueprintSerializer.Serialize(_bp, false);
            int placed = 0;
            // Stats are revalidated after every placement. At most 4 reactor tries run; the loop
            // stops as soon as a try finds no spot. Reactors go below the deck, radiators above
            // it.
            for (int i = 0; i < 4 && NeedsPower(Stats()); i++) { int got = AutoPlace("reactor_s", false); placed += got; if (got == 0) break; }
            for (int i = 0; i < 6 && NeedsCooling(Stats()); i++) { int got = AutoPlace("radiator", true); placed += got; if (got == 0) break; }
            placed += PlaceRcsCorners();
            // Nothing is pushed to undo when nothing was placed, so the redo stack survives a
            // no-op.
            if (placed == 0)
            {
                UiToast.Show(Loc.T("Nothing to fix automatically."), UiTheme.TextDim, 2f);
                GameAssets.Play2D(this, "ui_deny");
                return 0;
            }
            _undo.Add(before); _redo.Clear();
            GameAssets.Play2D(this, "ui_confirm");
            UiToast.Show(Loc.F("Auto-fix placed {0} module(s).", placed), UiTheme.Green, 2f);
            Changed(false);
            return placed;
        }

        int ErrorCount() => ShipValidator.Validate(_bp, GameData.Modules).Errors.Count();
        int IssueCount(string code) => ShipValidator.Validate(_bp, GameData.Modules).Issues.Count(i => i.Code == code);

        /// <summary>Best modules-score placement of one copy of `id` (mirrored when the drop is):
        /// candidates = free cells facing a hull/drop cell, kept only when the grid error count and
        /// every pre-existing arc/inspect-target issue stay no worse. Returns 1, or 0 if nothing
        /// scored as an improvement.</summary>
        int AutoPlace(string id, bool dorsal)
        {
            if (!GameData.Modules.TryGet(id, out var def)) return 0;
            var grid = new ShipGrid(_bp, GameData.Modules);
            var hull = grid.Modules.Values.SelectMany(m => m.Cells).ToHashSet();
            if (hull.Count == 0) return 0;
            // Uses the first deck module's first cell as the deck height, or 0 when there is no
            // deck.
            int deckY = grid.Modules.Values.FirstOrDefault(m => m.Definition.Category == ModuleCategory.Interior)?.Cells[0].Y ?? 0;
            float zMid = (float)hull.Average(c => c.Z);
            var s = ShipGeometry.RotatedSize(def, 0);
            var faces = new[] {
                new Int3(1, 0, 0), new Int3(-1, 0, 0), new Int3(0, 1, 0),
                new Int3(0, -1, 0), new Int3(0, 0, 1), new Int3(0, 0, -1)
            };
            var cands = new HashSet<Int3>();
            foreach (var c in hull)
                foreach (var f in faces)
                {
                    var a = c + f;
                    if (hull.Contains(a)) continue;
                    // Every anchor whose footprint covers the free cell. Example: a 2x1x1 module
                    // next to free cell a gives anchors a and a-(1,0,0).
                    for (int ox = 0; ox < s.X; ox++) for (int oy = 0; oy < s.Y; oy++) for (int oz = 0; oz < s.Z; oz++)
                                cands.Add(a - new Int3(ox, oy, oz));
                }
            int baseErr = ErrorCount(), baseArc = IssueCount("weapon_arc_blocked");
            // Highest first, then nearest x = 0, then nearest the hull's mean z. Only the first 30
            // are tried, to bound the number of validations.
            foreach (var o in cands.Where(o => dorsal ? o.Y > deckY : o.Y < deckY)
                .OrderByDescending(o => o.Y).ThenBy(o => Math.Abs(o.X))
                .ThenBy(o => Math.Abs(o.Z - zMid)).Take(30))
            {
                int before = _bp.Modules.Count;
                _bp.Add(id, o);
                var (mo, mr) = Mirror(def, o);
                if (mo != o)
                {
                    // Only the primary copy has been added at this point, so removing the last
                    // entry undoes just that copy.
                    if (!CanPlace(id, mo, mr)) { _bp.Modules.RemoveAt(_bp.Modules.Count - 1); continue; }
                    _bp.Add(id, mo, mr);
                }
                if (ErrorCount() <= baseErr && IssueCount("weapon_arc_blocked") <= baseArc)
                    return _bp.Modules.Count - before;
                _bp.Modules.RemoveRange(before, _bp.Modules.Count - before);
            }
            return 0;
        }

        /// <summary>Four RCS at the outermost corners (per far-z column: outer-most x, nearer y),
        /// each with its mirror partner when the mirror puts it on a different cell. Skips sides
        /// that already hold one, placements that don't fit, or that make the grid worse.</summary>
        int PlaceRcsCorners()
        {
            if (!NeedsRcs() || !GameData.Modules.TryGet(RcsId, out var def)) return 0;
            int placed = 0;
            var grid = new ShipGrid(_bp, GameData.Modules);
            var hull = grid.Modules.Values.SelectMany(m => m.Cells).ToHashSet();
            int foreZ = hull.Min(c => c.Z), aftZ = hull.Max(c => c.Z);
            // far-z first
            var zs = new List<int>();
            // Order is foreZ, aftZ, foreZ+1, aftZ-1 and so on. On short hulls these overlap, and
            // Distinct drops the repeats. Example: z 0..2 gives 0, 2, 1.
            for (int d = 0; d < 3; d++) { zs.Add(foreZ + d); zs.Add(aftZ - d); }
            // Holds at most two entries, fore (true) and aft (false). Each side gets one
            // successful placement, plus its mirror partner.
            var taken = new HashSet<bool>();                 // sides already served
            int baseErr = ErrorCount(), baseArc = IssueCount("weapon_arc_blocked");
            foreach (var z in zs.Distinct())
            {
                // A column equally far from both ends counts as fore.
                bool side = z - foreZ <= aftZ - z;           // column nearer foreZ
                if (RcsCount >= 4 || taken.Contains(side)) continue;
                // Falls back to the whole z column when no cell meets the 2x+1 bound.
                var col = hull.Where(c => c.Z == z && 2 * c.X + 1 <= _mirrorTwoC).ToList();   // starboard outer
                if (col.Count == 0) col = hull.Where(c => c.Z == z).ToList();
                // Smallest x first, then y nearest 0. At most 3 cells are tried per column.
                foreach (var c in col.OrderBy(c => c.X).ThenBy(c => Math.Abs(c.Y)).Take(3))
                {
                    // The thruster sits one cell to the -x side of the chosen hull cell.
                    var anchorCell = c + new Int3(-1, 0, 0);
                    var (mo, mr) = Mirror(def, anchorCell);       // mirror-partner's own anchor
                    if (!CanPlace(RcsId, anchorCell, 0)) continue;
                    // the partner is checked with the first one counted as already placed
                    if (mo != anchorCell && !CanPlace(RcsId, mo, mr,
                            [new PlacedModule { ModuleId = RcsId, Position = anchorCell }])) continue;
                    int before = _bp.Modules.Count;
                    _bp.Add(RcsId, anchorCell);
                    if (mo != anchorCell) _bp.Add(RcsId, mo, mr);
                    if (ErrorCount() <= baseErr && IssueCount("weapon_arc_blocked") <= baseArc)
                    { placed += _bp.Modules.Count - before; taken.Add(side); break; }
                    _bp.Modules.RemoveRange(before, _bp.Modules.Count - before);
                }
            }
            return placed;
        }

        // ------------------------------------------------------------------
        // Inspect "+ladder" shortcut: for every column next to a walkable or deck-unreachable
        // cell, ask whether a new ladder column there could bridge a walkable floor and a
        // cut-off one — pure block logic, same as the builder's other place-checks.
        // ------------------------------------------------------------------
        /// <summary>Candidate ladder anchor cells (one ladder each), best first: a column no
        /// module occupies and no stepper foothold blocks, with walkable floors directly below
        /// and above, at a column facing a deck-unreachable slot. Height is fixed by the two
        /// floors — finding geometry only; validator + class restrictions stay authoritative.</summary>
        public List<(Int3 bottom, Int3 top)> LadderSpots()
        {
            var spots = new List<(Int3 bottom, Int3 top)>();
            if (_report == null) return spots;
            // Slots may be null on an issue. With no deck_unreachable slot at all, no spots are
            // returned.
            var unreachSlots = _report.Issues.Where(i => i.Code == "deck_unreachable")
                .SelectMany(i => i.Slots ?? Array.Empty<int>()).ToHashSet();
            if (unreachSlots.Count == 0) return spots;
            var grid = new ShipGrid(_bp, GameData.Modules);
            var interior = new InteriorGrid(grid);
            var occ = grid.Modules.Values.SelectMany(m => m.Cells).ToHashSet();
            var bad = grid.Modules.Where(kv => unreachSlots.Contains(kv.Key))
                .SelectMany(kv => kv.Value.Cells).Where(interior.IsWalkable).ToHashSet();
            // columns where a ladder may go: next to a walkable floor or a cut-off cell
            var walkableCols = interior.Walkable.Where(grid.IsFree).ToHashSet();
            var faces4 = new Int3[] { new(1, 0, 0), new(-1, 0, 0), new(0, 0, 1), new(0, 0, -1) };
            var cols = new HashSet<(int x, int z)>();
            foreach (var c in walkableCols.Concat(bad))
                foreach (var f in faces4) cols.Add((c.X + f.X, c.Z + f.Z));
            var floorYs = walkableCols.Select(c => c.Y).Distinct().ToList();
            var badYs = bad.Select(c => c.Y).Distinct().ToList();
            // whole-column free run between the two floors: the ladder's vertical span — must not
            // run through ANY occupied cell
            float cx = walkableCols.Count > 0 ? (float)walkableCols.Average(c => c.X) : 0f;
            float cz = walkableCols.Count > 0 ? (float)walkableCols.Average(c => c.Z) : 0f;
            foreach (var (x, z) in cols)
                foreach (var y1 in floorYs) foreach (var y2 in badYs.Where(y => y != y1))
                {
                    int lo = Math.Min(y1, y2), hi = Math.Max(y1, y2);
                    // Every cell from lo to hi inclusive must be unoccupied.
                    if (!Enumerable.Range(lo, hi - lo + 1).All(y => !occ.Contains(new Int3(x, y, z)))) continue;
                    if (!Boundary(new Int3(x, y1, z), walkableCols)) continue;
                    if (!Boundary(new Int3(x, y2, z), bad)) continue;
                    spots.Add((new Int3(x, lo, z), new Int3(x, hi, z)));
                }
            // nearest to the walkable floor's center first
            return spots.Distinct()
                .OrderBy(c => Math.Abs(c.bottom.X - cx) + Math.Abs(c.bottom.Z - cz)).Take(12).ToList();

            bool Boundary(Int3 c, HashSet<Int3> s) => s.Contains(c) || faces4.Any(f => s.Contains(c + f));
        }

        /// <summary>Paints the (<see cref="LadderSpots"/>) candidate columns as green boxes and
        /// switches to the ladder tool.</summary>
        private void ShowLadderSpots()
        {
            var spots = LadderSpots();
            // Earlier boxes are freed first, so repeated calls don't stack them.
            ClearSpots();
            if (spots.Count == 0)
            {
                UiToast.Show(Loc.T("No free column next to both decks: extend a corridor first."), UiTheme.Amber, 3f);
                return;
            }
            _spotRoot = new Node3D { Name = "LadderSpots" };
            Screen.Stage.BuildRoot.AddChild(_spotRoot);
            var mat = new StandardMaterial3D
            {
                AlbedoColor = UiTheme.Green with { A = 0.35f },
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                NoDepthTest = true, EmissionEnabled = true, Emission = UiTheme.Green
            };
            foreach (var (bottom, top) in spots)
            {
                int spanCells = top.Y - bottom.Y + 1;
                _spotRoot.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(2f, spanCells * 2.5f - 0.2f, 2f) },
                    MaterialOverride = mat,
                    Position = new Vector3(bottom.X + 0.5f, bottom.Y + spanCells * 0.5f, bottom.Z + 0.5f) * 2.5f,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
                });
            }
            if (GameData.Modules.TryGet(LadderId, out var def))
            {
                // settle the layer scrubber on the first spot's bottom floor so the ghost lands in it
                _layer = spots[0].bottom.Y;
                // "+0;-0;+0" always shows a sign, and zero shows as +0.
                _layerLabel.Text = Loc.F("LAYER {0:+0;-0;+0}", _layer);
                SetTool(LadderId);   // ghost shows up under the cursor once hovering a column
            }
            UiToast.Show(Loc.F("{0} ladder spot(s): stack a ladder corridor in a green column (click its top face to go up).", spots.Count), UiTheme.Green, 4f);
        }

        private void ClearSpots() { _spotRoot?.QueueFree(); _spotRoot = null; }

        private void ShowBuildWhy(bool ok, string why)
        {
            if (_buildWhy == null) return;
            _buildWhy.Visible = !ok && why.Length > 0;
            // The missing-materials reason is summarized as a count of short part types.
            int missing = _report?.Stats.BillOfMaterials.Count(kv => Data.Count(kv.Key) < kv.Value) ?? 0;
            // Compared ordinally against the untranslated reason. The tooltip keeps that raw
            // reason.
            string msg = why.StartsWith("Missing materials", StringComparison.Ordinal)
                ? Loc.F("Missing materials: {0} part type(s) — see Materials / Craft missing", missing) : Loc.T(why);
            _buildWhy.Text = ok ? string.Empty : "✖ " + msg;
            _buildWhy.TooltipText = why;
            // Red only when a report exists and is invalid. Otherwise, including when there is no
            // report, the text is amber.
            _buildWhy.AddThemeColorOverride("font_color", _report is { IsValid: false } ? UiTheme.Red : UiTheme.Amber);
        }
    }
}
