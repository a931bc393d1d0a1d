/*
 * Renders ships, interiors and test fixtures into the test runner's viewport, saves the captures
 * as PNG sheets and reports results through the runner. Run is the entry point. It fixes the
 * render resolution, works out the output folders and then follows the command-line flags: a
 * window-only mode, a front-quarter mode, or the full pass. The full pass covers parity shots
 * against reference images, the raid frame-time gate, silhouette sheets (only with --silhouette),
 * window shots, interior and shaft shots, barbettes, a hull extension and fleet fixtures. Each
 * scene is built under its own root node, rendered for a fixed number of frames, captured, freed
 * and followed by one more frame, so the next capture starts from an empty scene. The static
 * toggles on HullSkin and HullSkinView are shared state; they are flipped during some passes and
 * set back to true afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brarato.Core;
using Brarato.Core.Content;
using Brarato.Core.Ships;
using Brarato.Game.Client;
using Brarato.Game.Client.Space;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>
/// Rendered proof of the hull-skin port: render fixture ships with the skin on, save each beside its offscreen
/// reference (tools/assets/build/hull_{fixture}_{shot}.png) and report the silhouette overlap + colour means.
/// </summary>
public static class HullParity
{
    /// <summary>
    /// Background colour of the plain studio environment; it is also that environment's ambient
    /// colour and the backdrop of the interior dressing shot.
    /// </summary>
    private static readonly Godot.Color Bg = new("1C232B");

    /// <summary>
    /// Turns X, Y and Z Euler angles in degrees into a unit light direction in Godot's y-up space.
    /// System.Numerics multiplies row vectors, so X*Y*Z applies X first, then Y, then Z. For
    /// example, (0,0,0) leaves the forward vector at (0,0,-1), which maps to (0,-1,0), a light
    /// pointing straight down.
    /// </summary>
    private static Vector3 SunDir(float ax, float ay, float az)
    {
        // extrinsic X->Y->Z euler rotation
        var blend = System.Numerics.Matrix4x4.CreateRotationX(Mathf.DegToRad(ax)) * System.Numerics.Matrix4x4.CreateRotationY(Mathf.DegToRad(ay))
            * System.Numerics.Matrix4x4.CreateRotationZ(Mathf.DegToRad(az));
        // view-space forward (0,0,-1) -> world z-up, then to Godot's y-up
        var zUp = System.Numerics.Vector3.Transform(new System.Numerics.Vector3(0, 0, -1), blend);
        // Maps a z-up vector (x,y,z) to y-up as (x, z, -y); the same mapping is used for the
        // camera direction in Render.
        return new Vector3(zUp.X, zUp.Z, -zUp.Y).Normalized();
    }

    // colour + silhouette masks are sampled every 2px
    private static (bool[] mask, Color mean) Analyse(Image img)
    {
        // The mask has one entry per pixel, but only pixels at even x and y are ever set. Odd
        // entries stay false in both masks, so they count toward neither the intersection nor the
        // union in IoU.
        int w = img.GetWidth(), h = img.GetHeight();
        var mask = new bool[w * h];
        double r = 0, g = 0, b = 0;
        int n = 0;
        // Pixel (4,4) is taken as the background sample, so the corner of the frame has to show
        // empty backdrop for the mask to mean anything.
        var bg = img.GetPixel(4, 4);
        for (int y = 0; y < h; y += 2)
        {
            for (int x = 0; x < w; x += 2)
            {
                var c = img.GetPixel(x, y);
                // A pixel counts as ship when the summed absolute RGB difference from the
                // background is over 0.07. For example, a pixel that differs by 0.03 in each
                // channel sums to 0.09 and is marked.
                if (Mathf.Abs(c.R - bg.R) + Mathf.Abs(c.G - bg.G) + Mathf.Abs(c.B - bg.B) > 0.07f)
                {
                    mask[y * w + x] = true;
                    r += c.R; g += c.G; b += c.B; n++;
                }
            }
        }
        // The mean colour covers only the masked pixels; a frame with no masked pixels reports
        // black.
        return (mask, n == 0 ? Colors.Black : new Color((float)(r / n), (float)(g / n), (float)(b / n)));
    }

    /// <summary>
    /// Intersection over union of two masks of equal length, with b at least as long as a. For
    /// example, 10 set pixels in a and 8 in b with 6 shared give 6 / 12 = 0.5. Two empty masks give
    /// 0.
    /// </summary>
    private static float IoU(bool[] a, bool[] b)
    {
        int inter = 0, uni = 0;
        for (int i = 0; i < a.Length; i++)
        {
            inter += a[i] && b[i] ? 1 : 0;
            uni += a[i] || b[i] ? 1 : 0;
        }
        return uni == 0 ? 0 : (float)inter / uni;
    }

    /// <summary>
    /// Builds a temporary scene with lighting, the ship and a framing camera, waits 30 frames,
    /// returns the viewport image in RGBA8 and frees the scene. With bright set, a key light and a
    /// fill light are added on top of either environment. With space set, the space environment
    /// replaces the plain studio backdrop and its four lights.
    /// </summary>
    private static async Task<Image?> Render(TestRunner t, Blueprint bp, float yaw, float pitch, bool skin, bool space = false, bool bright = false)
    {
        var root = new Node3D { Name = "HullParity" };
        t.AddChild(root);
        if (bright)
        {
            // a strong warm key and a weaker cool fill
            foreach (var (euler, energy, col) in new[]
            {
                (new Vector3(-38, -55, 0), space ? 2.4f : 1.3f, new Color(1.0f, 0.97f, 0.92f)),
                (new Vector3(-20, 120f, 0), space ? 0.7f : 0.4f, new Color(0.70f, 0.80f, 1.0f)),
            })
            {
                // Only the key light casts shadows: its energy of 2.4 or 1.3 is over 1, while the
                // fill's 0.7 or 0.4 is not.
                root.AddChild(new DirectionalLight3D { RotationDegrees = euler, LightEnergy = energy, LightColor = col, ShadowEnabled = energy > 1f });
            }
        }
        if (space)
        {
            // the space environment with the raid look
            SpaceEnvironment.Build(root, 7, 1f, true);
            // The arguments to Build and ApplyRaidLook are passed as given and match the ones
            // WindowShots uses.
            SpaceEnvironment.ApplyRaidLook(root, 2);
        }
        else
        {
            // Plain studio look: a flat background, ambient light of the same colour, reflections
            // taken from the background and AgX tone mapping.
            var env = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = Bg,
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = Bg,
                AmbientLightEnergy = 1f,
                ReflectedLightSource = Godot.Environment.ReflectionSource.Bg,
                TonemapMode = Godot.Environment.ToneMapper.Agx,
            };
            root.AddChild(new WorldEnvironment { Environment = env });
            foreach (var (euler, energy, col) in new[]
            {
                (new Vector3(50f, 0, -35f), 7.0f, new Color(1.0f, 0.96f, 0.90f)),
                (new Vector3(65f, 0, 140f), 2.0f, new Color(0.60f, 0.75f, 1.0f)),
                (new Vector3(-40f, 0, 170f), 9.0f, new Color(0.55f, 0.85f, 1.0f)),
                (new Vector3(-25f, 0, 60f), 3.0f, new Color(1.0f, 0.6f, 0.35f)),
            })
            {
                // Each energy is divided by 3.5, and only the two strongest entries (7 and 9) cast
                // shadows.
                var light = new DirectionalLight3D { LightEnergy = energy / 3.5f, LightColor = col, ShadowEnabled = energy > 5f };
                root.AddChild(light);
                var sun = SunDir(euler.X, euler.Y, euler.Z);
                // LookAtFromPosition points the light's -Z, the direction it shines, along the
                // SunDir vector. When that vector is nearly vertical, Right replaces Up as the up
                // hint, because a target parallel to the up hint cannot be looked at.
                light.LookAtFromPosition(Vector3.Zero, sun, Mathf.Abs(sun.Y) > 0.99f ? Vector3.Right : Vector3.Up);
            }
        }
        var v = new ShipVisual { SkinSync = true, SkinEnabled = skin };
        root.AddChild(v);
        v.Build(bp, GameData.Modules);
        // Framing starts from the grid bounds of the blueprint and grows to include every visible
        // mesh the visual actually built, so parts that stick out of the grid are not cropped.
        var b = ShipGeometry.Bounds(bp, GameData.Modules);
        void VisualBounds(Node n)
        {
            // A hidden node prunes its whole subtree, so nothing under it widens the bounds.
            if (n is Node3D n3 && !n3.Visible) return;
            if (n is MeshInstance3D or MultiMeshInstance3D)
            {
                var vi = (VisualInstance3D)n;
                // Meshes whose visibility range begins above zero only appear from a distance, so
                // they are left out of the close-up framing.
                if (vi is not GeometryInstance3D gi || gi.VisibilityRangeBegin <= 0f)
                    b = b.Merge(vi.GlobalTransform * vi.GetAabb());
            }
            foreach (Node child in n.GetChildren()) VisualBounds(child);
        }
        VisualBounds(v);
        var center = b.GetCenter();
        // look straight at the bounds centre from outside the bounding sphere
        var radius = b.Size.Length() / 2f;
        var fovV = 2f * Mathf.Atan(0.45f);
        // 2*atan(0.45) is about 48.5 degrees, and sin of half that is about 0.41, so dist is about
        // 2.8 times the radius. For example, radius 10 gives a distance of about 28, with 15%
        // margin around the sphere.
        var dist = radius * 1.15f / Mathf.Sin(fovV / 2f);
        var yr = Mathf.DegToRad(yaw);
        var pr = Mathf.DegToRad(pitch);
        // Yaw turns around the vertical axis of the z-up frame and pitch raises the eye. Yaw 0
        // with pitch 0 gives (0,1,0), which becomes (0,0,-1) in y-up space, so the camera sits on
        // the -Z side of the centre.
        var dir = new Vector3(Mathf.Sin(yr) * Mathf.Cos(pr), Mathf.Cos(yr) * Mathf.Cos(pr), Mathf.Sin(pr));
        // The far plane at four times the distance keeps the whole sphere well inside the view
        // volume.
        var cam = new Camera3D { KeepAspect = Camera3D.KeepAspectEnum.Width, Fov = Mathf.RadToDeg(fovV), Near = 0.1f, Far = dist * 4f, Current = true };
        root.AddChild(cam);
        cam.LookAtFromPosition(center + new Vector3(dir.X, dir.Z, -dir.Y) * dist, center, Vector3.Up);

        // Thirty frames give the skin build and the renderer time to settle before the viewport is
        // read.
        for (int i = 0; i < 30; i++) await t.Frame();
        var vp = t.GetViewport();
        var img = vp.GetTexture().GetImage();
        // Converting to RGBA8 gives Analyse and Side the same pixel format for renders and loaded
        // references.
        img.Convert(Image.Format.Rgba8);
        // QueueFree only takes effect at the end of the frame; the extra frame makes sure the next
        // Render does not capture this scene.
        root.QueueFree();
        await t.Frame();
        return img;
    }

    /// <summary>
    /// Renders a 20-ship fleet twice, without and with integrated modules, and gates the render-time p95 difference;
    /// draw calls with and without the skin are reported in the log.
    /// </summary>
    private static async Task Raid20(TestRunner t)
    {
        // Each log entry records one pass with the integrated-modules toggle off or on.
        var log = new List<string>();
        var p95 = new Dictionary<bool, double>();
        foreach (bool integ in new[] { false, true })
        {
            // Raid20Fleet reads this static while building the ships, so it has to be set before
            // each fleet is built.
            HullSkin.IntegratedModules = integ;
            var (gateLog, p) = await Raid20Fleet(t);
            p95[integ] = p;
            log.Add((integ ? "integrated" : "iteration-1") + ": " + gateLog);
        }
        // The toggle is left on once both passes finish, so later shots render with integrated
        // modules.
        HullSkin.IntegratedModules = true;
        const double budgetMs = 0.5; // raid p95 no worse than iteration-1 + 0.5 ms
        // The gate passes when p95 with integrated modules is at most 0.5 ms above p95 without.
        // For example, 4.10 ms against 3.80 ms gives +0.30 and passes. The format string prints
        // the explicit sign.
        double delta = p95[true] - p95[false];
        t.Report("hull.raid20_drawcalls", delta <= budgetMs, $"{string.Join("; ", log)}; render p95 delta {delta:+0.00;-0.00} ms (limit +0.5)");
    }

    /// <summary>
    /// Builds 20 ships in front of a fixed camera and returns a log line plus the 95th-percentile
    /// render time (CPU plus GPU) in milliseconds.
    /// </summary>
    private static async Task<(string log, double renderP95Ms)> Raid20Fleet(TestRunner t)
    {
        var root = new Node3D { Name = "Raid20" };
        t.AddChild(root);
        root.AddChild(new WorldEnvironment { Environment = new Godot.Environment { BackgroundMode = Godot.Environment.BGMode.Color, BackgroundColor = Colors.Black } });
        root.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-40, 30, 0) });
        var cam = new Camera3D { Fov = 70, Far = 6000f, Current = true };
        root.AddChild(cam);
        // Content blueprints are joined with the fleet fixtures, and anything over 80 modules is
        // dropped; the 20 ships cycle through what remains.
        var fleet = Brarato.Game.Common.GameData.Content.Blueprints.Values.Select(b => b.Blueprint)
            .Concat(FleetFixtures.Load().Values).Where(b => b.Modules.Count <= 80).ToArray();
        var ships = new List<ShipVisual>();
        // distances from the eye, so ships spread over the LOD bands
        var dist = new float[] { 25, 40, 60, 90, 120, 160, 200, 260, 330, 420, 520, 650, 800, 950, 1100, 1300, 1550, 1800, 2100, 2400 };
        for (int i = 0; i < 20; i++)
        {
            // MergeStatic with a range end of 0, plus SkinSync, builds the visual in the merged
            // form used for this fleet test.
            var v = new ShipVisual { MergeStatic = true, MergedRangeEnd = 0, SkinSync = true };
            root.AddChild(v);
            v.Build(fleet[i % fleet.Length], GameData.Modules, null, true);
            // k = i*0.61 mod 1 scatters the ships left and right. Ship 1 gets k = 0.61, so at
            // distance 40 it sits at x = 0.11*40*0.8 = 3.52. The i%3 term stacks the ships in
            // three heights.
            float k = i * 0.61f % 1f;
            // Every ship sits at -Z, inside the view of the unrotated camera, which looks down -Z.
            v.Position = new Vector3((k - 0.5f) * dist[i] * 0.8f, (i % 3 - 1) * dist[i] * 0.1f, -dist[i]);
            ships.Add(v);
        }
        // a few frames first so the draw call count has settled
        async Task<int> DrawCallsAfterSettle() { for (int i = 0; i < 6; i++) await t.Frame(); return (int)Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame); }
        // The first count is taken with every skin visible.
        int with = await DrawCallsAfterSettle();
        var vpRid = t.GetViewport().GetViewportRid();
        // Render-time measurement must be switched on for the viewport before the measured frames
        // start.
        RenderingServer.ViewportSetMeasureRenderTime(vpRid, true);
        // the 270 measured frames
        var times = new List<double>();
        // The camera sways up to 6 degrees in yaw so the frames are not identical. The first 30 of
        // the 270 frames are dropped, which leaves 240 samples.
        for (int i = 0; i < 270; i++)
        {
            cam.RotationDegrees = new Vector3(0, Mathf.Sin(i * 0.02f) * 6, 0);
            await t.Frame();
            if (i >= 30) times.Add(RenderingServer.ViewportGetMeasuredRenderTimeCpu(vpRid) + RenderingServer.ViewportGetMeasuredRenderTimeGpu(vpRid));
        }
        times.Sort();
        // With 240 samples the index is (int)(0.95*239) = 227 in the sorted list.
        double p95 = times[(int)(0.95 * (times.Count - 1))];
        // Hiding every skin turns the second draw-call count into the baseline without skin.
        foreach (var v in ships) if (v.Skin != null) v.Skin.Visible = false;
        int without = await DrawCallsAfterSettle();
        // These tiers come from the distance table only: 25 to 160 gives 6 near ships, 200 to 650
        // gives 6 mid ships, and the remaining 8 are counted as proxies.
        int near = ships.Count(v => -v.Position.Z < 180), mid = ships.Count(v => -v.Position.Z is >= 180 and < 800);
        root.QueueFree();
        await t.Frame();
        // The median uses index 120 of the 240 sorted samples.
        return ($"frame {with} draw calls with skin, {without} without -> skin {with - without} (incl. shadow passes); " +
            $"{near} LOD0 / {mid} LOD1 / {20 - near - mid} proxy; skin chunks {ships.Sum(v => v.Skin?.ChunkCount ?? 0)}; " +
            $"render p95 {p95:0.00} ms (median {times[times.Count / 2]:0.00})", p95);
    }

    /// <summary>Sets bevelled hull shaping on the given blueprint and returns it.</summary>
    private static Blueprint WithFull(Blueprint b)
    {
        // The change is made on the instance passed in, so callers hand over a clone when the
        // shared blueprint must stay as it is.
        b.HullShaping = HullShaping.Bevelled;
        return b;
    }

    /// <summary>
    /// Takes three frames of the ship: one from outside looking at a window, and two from just
    /// inside that window looking out level and downward. Saves them as one sheet and passes the
    /// report only when the skin holds at least one surface with the lit window material.
    /// </summary>
    private static async Task WindowShots(TestRunner t, string outDir, string tag, Blueprint wb, string label, bool topmost)
    {
        var p = new Node3D { Name = "Windows" };
        t.AddChild(p);
        SpaceEnvironment.Build(p, 7, 1f, true);
        SpaceEnvironment.ApplyRaidLook(p, 2);
        var v = new ShipVisual { SkinSync = true };
        p.AddChild(v);
        v.Build(wb, GameData.Modules, null, true);

        // interior root: shell + dressing and its own light, hidden until the camera is inside
        var space = new Node3D { Name = "Interior", Visible = false };
        p.AddChild(space);
        space.AddChild(InteriorShell.Build(new InteriorGrid(new ShipGrid(wb, GameData.Modules))));
        var cells = new InteriorDressing();
        space.AddChild(cells);
        cells.Build(wb, GameData.Modules);
        var light = new OmniLight3D { OmniRange = 6f, LightEnergy = 1.2f, LightColor = new Color(1f, 0.9f, 0.8f) };
        space.AddChild(light);

        var cam = new Camera3D { Fov = 70, Current = true, Far = 4000, Near = 0.05f };
        p.AddChild(cam);
        var frames = new List<Image>();
        // Dressing is generated here only to find where window pieces sit, separate from the
        // dressing built into the scene above.
        var windows = InteriorDressing.Generate(wb, GameData.Modules, null, _ => Array.Empty<Vector3>(), null).Pieces
            .Where(piece => piece.Name == "interior_window").ToList();
        // With topmost set, the highest window wins, ties going to the larger X. Otherwise it is
        // the first one in generation order, or null when there are none.
        var first = (topmost
                ? windows.OrderByDescending(w => w.Xform.Origin.Y).ThenByDescending(w => w.Xform.Origin.X)
                : windows.AsEnumerable())
            .Select(w => (InteriorDressing.Piece?)w).FirstOrDefault();
        // The skin's first window pair is read in every case and serves as the fallback position
        // and direction when no window piece exists, so the skin must report at least one window.
        var (nearCell, farCell) = HullSkin.Build(wb, GameData.Modules).Windows[0];
        // A piece's outward normal is its -Z basis axis. In the fallback case the far cell's
        // coordinates are used directly as the direction vector.
        var normal = first is { } fp ? (-(fp.Xform.Basis.Z)).Normalized() : new Vector3(farCell.X, farCell.Y, farCell.Z);
        var at = first is { } fpf ? fpf.Xform.Origin + new Vector3(0, 1.35f, 0)
            : (new Vector3(nearCell.X, nearCell.Y, nearCell.Z) + Vector3.One * 0.5f + normal * 0.5f) * GameData.Modules.CellSize + new Vector3(0, 0.25f, 0);
        // Normal × Up is a horizontal vector along the wall, used to set the outside camera off to
        // one side.
        var side = normal.Cross(Vector3.Up);
        // The inside eye point sits 1.3 units behind the window, 0.3 up.
        var pavilion = at - normal * 1.3f + new Vector3(0, 0.3f, 0);
        var placements = new[]
        {
            (from: at + normal * 9f + side * 5f + new Vector3(0, 2.5f, 0), to: at, inside: false),
            (from: pavilion, to: at + normal * 10f + new Vector3(0, .3f, 0), inside: true),
            (from: pavilion, to: at + normal * 6f - new Vector3(0, 3.2f, 0), inside: true),
        };
        foreach (var (from, to, inside) in placements)
        {
            // The light is moved to the same spot behind the eye point for every frame, so the
            // inside frames are always lit the same way.
            space.Visible = inside;
            light.Position = pavilion - normal * .6f + new Vector3(0, .6f, 0);
            // Inside frames hide the skin chunks within 1.5 of the eye point, so the hull does not
            // block the view; the outside frame restores all chunks.
            if (inside) v.Skin?.HideAround(pavilion, 1.5f);
            else v.Skin?.ShowAllChunks();
            cam.LookAtFromPosition(from, to, Vector3.Up);
            for (int i = 0; i < 16; i++) await t.Frame();
            var img = t.GetViewport().GetTexture().GetImage();
            // Frames are scaled to 960x540 before they are joined into the sheet.
            img.Resize(960, 540, Image.Interpolation.Bilinear);
            frames.Add(img);
        }
        var path = Path.Combine(outDir, $"{tag}_{label}_outside_inside.png");
        Side(frames.ToArray()).SavePng(path);
        // Counts, across all skin mesh instances, the surfaces whose material resource is named
        // FR_Window_Lit; no skin gives 0.
        int lit = v.Skin == null
            ? 0
            : System.Linq.Enumerable.OfType<MeshInstance3D>(v.Skin.FindChildren("*", "MeshInstance3D", true, false))
                .Sum(mi => System.Linq.Enumerable.Range(0, mi.Mesh?.GetSurfaceCount() ?? 0).Count(i => ((Material?)mi.Mesh!.SurfaceGetMaterial(i))?.ResourceName == "FR_Window_Lit"));
        t.Report($"hull.render_{label}", lit > 0,
            $"{v.Skin?.Last?.Windows.Count} windows, lit glass surfaces in skin chunks {lit}, interior materials [{InteriorDressing.DebugMaterialOf("interior_window")}]; {path}");
        // The scene is freed and one frame awaited, as in Render, before later shots run.
        p.QueueFree();
        await t.Frame();
    }

    /// <summary>Lays the images out side by side, each brought to the first one's size.</summary>
    private static Image Side(params Image[] imgs)
    {
        // All images take the first one's size; each input is converted and resized in place. For
        // example, three 960x540 images give a 2880x540 sheet.
        int w = imgs[0].GetWidth(), h = imgs[0].GetHeight();
        var combo = Image.CreateEmpty(w * imgs.Length, h, false, Image.Format.Rgba8);
        for (int i = 0; i < imgs.Length; i++)
        {
            imgs[i].Convert(Image.Format.Rgba8);
            if (imgs[i].GetWidth() != w || imgs[i].GetHeight() != h) imgs[i].Resize(w, h, Image.Interpolation.Bilinear);
            combo.BlitRect(imgs[i], new Rect2I(0, 0, w, h), new Vector2I(w * i, 0));
        }
        return combo;
    }

    /// <summary>The grid rotation whose up axis is <paramref name="up"/> and whose forward axis stays horizontal.</summary>
    internal static byte RotationWithUp(Int3 up) => (byte)Enumerable.Range(0, 24)
        .First(r => GridRotation.Rotate(r, new Int3(0, 1, 0)) == up && GridRotation.Rotate(r, new Int3(0, 0, -1)).Z != 0);

    /// <summary>Renders the parity shots, the raid fleet gate, window and interior shots, barbettes, the hull extension and fleet fixtures.</summary>
    public static async Task Run(TestRunner t)
    {
        // A windowed run is needed because every check here reads back the rendered viewport;
        // headless runs report a failure and stop.
        if (GameAssets.Headless) { t.Report("hull.parity", false, "needs a window (--windowed --resolution 960x540 --position 40,40 --no-mouse-capture --no-focus)"); return; }
        var hiWindow = t.GetWindow();
        // Viewport scaling with aspect ignored renders at 1600x1000 whatever the window size, so
        // captures keep the same dimensions from run to run.
        hiWindow.ContentScaleMode = Window.ContentScaleModeEnum.Viewport;
        hiWindow.ContentScaleAspect = Window.ContentScaleAspectEnum.Ignore;
        hiWindow.ContentScaleSize = new Vector2I(1600, 1000);
        // The folder one level above the project root is the base for both the output and the
        // reference paths.
        var godot = Path.GetDirectoryName(ProjectSettings.GlobalizePath("res://").TrimEnd('/', '\\'));
        var outDir = Path.Combine(godot!, "docs", "game", "screenshots", "hull_parity");
        var refDir = Path.Combine(godot!, "tools", "assets", "build");
        // The tag prefixes every file name, and defaults to "now".
        var tag = Args.Get("--tag") ?? "now";
        Directory.CreateDirectory(outDir);

        // window shots only: the window test ship and the bastion with a rec room
        if (Args.Has("--windows-shot"))
        {
            var wDir = Args.Get("--shot-dir") is { } sd ? Path.GetFullPath(Path.Combine(godot!, sd)) : outDir;
            Directory.CreateDirectory(wDir);
            await WindowShots(t, wDir, tag, HullSkinTests.WindowShip(), "windows", false);
            if (Brarato.Game.Common.GameData.Content.Blueprints.TryGetValue("starter_gunship_bastion", out var wb))
            {
                // Cloning keeps the rec room out of the shared content blueprint.
                var rec = wb.Blueprint.Clone();
                rec.Add("rec_room", new Int3(2, 1, 3));
                await WindowShots(t, wDir, tag, rec, "windows_bastion_rec", true);
            }
            return;
        }

        if (Args.Has("--front34"))
        {
            // front quarter views of the starter ships, brightly lit
            var f34 = Args.Get("--shot-dir") is { } f34d ? Path.GetFullPath(Path.Combine(godot!, f34d)) : Path.Combine(godot!, "docs", "game", "screenshots", "2026-11-17_night", "hull");
            Directory.CreateDirectory(f34);
            // Yaw and pitch may be overridden from the command line and are parsed with the
            // invariant culture; missing or unparsable values fall back to -38 and 30.
            var yaw34 = float.TryParse(Args.Get("--yaw"), CultureInfo.InvariantCulture, out var yv) ? yv : -38f;
            var pitch34 = float.TryParse(Args.Get("--pitch"), CultureInfo.InvariantCulture, out var pv) ? pv : 30f;
            foreach (var id in new[] { "starter_gunship_bastion", "starter_fighter_dart", "starter_prospector" })
            foreach (bool space in new[] { false, true }) // without and with the space environment
            {
                // Each render works on a clone, so setting bevelled shaping does not change the
                // loaded content.
                var bp34 = Brarato.Game.Common.GameData.Content.Blueprints[id].Blueprint.Clone();
                bp34.HullShaping = HullShaping.Bevelled;
                var img34 = await Render(t, bp34, yaw34, pitch34, true, space, bright: true);
                var path = Path.Combine(f34, $"{tag}_front34_{id.Replace("starter_", "")}{(space ? "_space" : "")}.png");
                img34!.SavePng(path);
                t.Report("hull.front34_" + id + (space ? "_space" : ""), true, path);
            }
            return;
        }

        // per fixture: skinned render beside the reference, silhouette IoU and colour means against it
        var gunship = Brarato.Game.Common.GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint;
        foreach (var (name, ship, shot, yaw, pitch) in new[]
        {
            ("gunship", gunship, "after", -35f, 28f),
            ("gunship", gunship, "after_rear", -145f, 20f), ("gunship", gunship, "after_front", -12, 12),
            ("hauler", ParityTest.Hauler(), "after", -35, 28),
            ("hauler", ParityTest.Hauler(), "after_rear", -145, 20),
            ("fighter", Brarato.Game.Common.GameData.Content.Blueprints["starter_fighter_dart"].Blueprint, "after", -35, 28),
            ("irregular", HullSkinTests.Irregular(), "after", -35, 28),
        })
        {
            // With --silhouette the parity loop is skipped entirely, and so is the raid gate
            // below.
            if (Args.Has("--silhouette")) continue;
            string refPath = Path.Combine(refDir, $"hull_{name}_{shot}.png");
            // Shots without a reference image are skipped silently.
            if (!File.Exists(refPath)) continue;
            var shaped = ship.Clone();
            shaped.HullShaping = HullShaping.Bevelled;
            var skinned = await Render(t, shaped, yaw, pitch, true);
            var reference0 = Image.LoadFromFile(refPath);
            reference0.Convert(Image.Format.Rgba8);
            // The reference is scaled to the render's size so both masks have the same length for
            // IoU.
            reference0.Resize(skinned!.GetWidth(), skinned.GetHeight(), Image.Interpolation.Bilinear);

            var (m1, c1) = Analyse(skinned);
            var (m2, c2) = Analyse(reference0);
            var combo = Side(skinned, reference0);
            var path = Path.Combine(outDir, $"{tag}_{name}_{shot}.png");
            combo.SavePng(path);
            // The report always passes; IoU and mean colours are recorded for reading, not gated.
            t.Report($"hull.parity_{name}_{shot}", true, $"silhouette IoU {IoU(m1, m2):0.000}; mean colour godot {c1.ToHtml(false)} (lum {c1.Luminance:0.000}) vs blender {c2.ToHtml(false)} (lum {c2.Luminance:0.000}); {path}");
        }

        if (!Args.Has("--silhouette")) await Raid20(t);

        // silhouette sheets: each ship from three views, a row without and a row with the v2 silhouette and paint kit
        if (Args.Has("--silhouette"))
        {
            // Each of the four ships gets a sheet in the plain environment and another in the
            // space environment.
            foreach (var (sn, sbp) in new (string, Blueprint)[] { ("owner_current", BlueprintSerializer.Deserialize(File.ReadAllText(Path.Combine(FleetFixtures.Dir, "owner", "owner_current.json")))),
                ("fighter", Brarato.Game.Common.GameData.Content.Blueprints["starter_fighter_dart"].Blueprint), ("gunship", Brarato.Game.Common.GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint),
                ("prospector", Brarato.Game.Common.GameData.Content.Blueprints["starter_prospector"].Blueprint) })
            foreach (bool space in new[] { false, true })
            {
                var rows = new List<Image>();
                foreach (bool v2 in new[] { false, true })
                {
                    // Both statics are read while the skin is built, so they are set before each
                    // row of renders. The first row keeps the ship's own shaping; the second
                    // forces bevelled shaping.
                    HullSkin.SilhouetteV2 = v2;
                    HullSkinView.PaintKit = v2;
                    var b = sbp.Clone();
                    b.HullShaping = v2 ? HullShaping.Bevelled : sbp.HullShaping;
                    var views = new List<Image>();
                    foreach (var (az, el) in new[] { (-35f, 33f), (-90f, 6f), (-150f, 20f) })
                    {
                        var rot = await Render(t, b, az, el, true, space);
                        rot!.Resize(960, 540, Image.Interpolation.Bilinear);
                        views.Add(rot);
                    }
                    rows.Add(Side(views.ToArray()));
                }
                // The toggles go back to true so later sections render with them on.
                HullSkin.SilhouetteV2 = true;
                HullSkinView.PaintKit = true;
                // The two rows are stacked, the first on top and the second directly under it.
                var all = Image.CreateEmpty(rows[0].GetWidth(), rows[0].GetHeight() * 2, false, Image.Format.Rgba8);
                all.BlitRect(rows[0], new Rect2I(Vector2I.Zero, rows[0].GetSize()), Vector2I.Zero);
                all.BlitRect(rows[1], new Rect2I(Vector2I.Zero, rows[1].GetSize()), new Vector2I(0, rows[0].GetHeight()));
                var path = Path.Combine(outDir, $"{tag}_{(space ? "space" : "silhouette")}_{sn}.png");
                all.SavePng(path);
                // The stats come from a bevelled clone built after the toggles were restored,
                // which matches the second row of the sheet.
                var s = HullSkin.Build(sbp.Clone() is { } full ? WithFull(full) : sbp, GameData.Modules);
                t.Report($"hull.{(space ? "space" : "silhouette")}_{sn}", true,
                    $"chamfer x{s.ChamferScale:0.00}, shoulder bevels {s.Shoulders}, envelope {s.Envelope} [{string.Join(" | ", s.EnvNotes)}]; {path}");
            }
        }

        // In the full pass the window shots run only for the window test ship, not for the
        // bastion.
        await WindowShots(t, outDir, tag, HullSkinTests.WindowShip(), "windows", false);

        // interior dressing of the two-deck fixture
        var dress = new Node3D { Name = "Dress" };
        t.AddChild(dress);
        dress.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment { BackgroundMode = Godot.Environment.BGMode.Color, BackgroundColor = Bg, AmbientLightSource = Godot.Environment.AmbientSource.Color, AmbientLightColor = new Color(0.25f, 0.27f, 0.30f), TonemapMode = Godot.Environment.ToneMapper.Agx },
        });
        var dressing = new InteriorDressing();
        dress.AddChild(dressing);
        dressing.Build(InteriorDressingTests.TwoDeck(), GameData.Modules);
        var cam = new Camera3D { Fov = 50, Current = true };
        dress.AddChild(cam);
        // The two-deck fixture is framed from a fixed point above and to the side of it.
        cam.LookAtFromPosition(new Vector3(9, 8, 13), new Vector3(1.25f, 2.2f, 4.5f), Vector3.Up);
        for (int i = 0; i < 20; i++) await t.Frame();
        var vp0 = t.GetViewport().GetTexture().GetImage();
        // This is the same base folder as godot above, so the image lands in the hull_parity
        // output folder.
        var godotP = Path.GetDirectoryName(ProjectSettings.GlobalizePath("res://").TrimEnd('/', '\\'));
        var dressPath = Path.Combine(godotP!, "docs", "game", "screenshots", "hull_parity", (Args.Get("--tag") ?? "now") + "_interior_two_deck.png");
        vp0.SavePng(dressPath);

        // multicell shaft path: a two-high command_bridge with the exterior hidden, seen from above and up the shaft
        {
            // Two command bridges stacked at y=0 and y=1, each with a ladder corridor, plus one
            // plain corridor; the shaft between the decks is what the second frame looks up.
            var bp = new Blueprint { Id = Guid.NewGuid(), Name = "mc" };
            bp.Add("command_bridge", new(0, 0, 0)); bp.Add("corridor_ladder", new(0, 0, 2)); bp.Add("corridor", new(0, 0, 3));
            bp.Add("command_bridge", new(0, 1, 0)); bp.Add("corridor_ladder", new(0, 1, 2));
            var v = new ShipVisual { SkinSync = true, SkinEnabled = false };
            dress.AddChild(v);
            v.Build(bp, GameData.Modules, null, true);
            // Hiding every node named Exterior leaves only interiors visible.
            foreach (Node c in v.FindChildren("Exterior", "", true, false)) ((Node3D)c).Visible = false;
            foreach (var (slot, dd) in v.Slots)
            {
                int y = bp.Modules.First(m => m.Slot == slot).Position.Y;
                // Upper-deck ceilings are hidden so the top-down frame can see into both decks.
                if (y == 1) dd.FindChild("Interior", true, false)?.GetNodeOrNull<Node3D>("Ceiling")?.Set("visible", false);
            }
            dress.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-60, 20, 0), LightEnergy = 1.2f });

            cam.LookAtFromPosition(new Vector3(11, 13, 14), new Vector3(2.5f, 2.5f, 4), Vector3.Up);
            for (int i = 0; i < 12; i++) await t.Frame();
            var top = t.GetViewport().GetTexture().GetImage();
            cam.Fov = 75;
            var mcGrid = new ShipGrid(bp.Modules, GameData.Modules);
            // Picks the first vertical link whose lower cell belongs to a command bridge and whose
            // upper cell is in a different slot, which is a shaft between the two bridges.
            var mcLink = new ShipInterior(mcGrid).Links.FirstOrDefault(l =>
                mcGrid.TryGetSlotAt(l.Lower, out var a) && mcGrid.Modules[a].Definition.Id == "command_bridge"
                && mcGrid.TryGetSlotAt(l.Upper, out var u) && a != u);
            // The centre of the link's lower cell, in world units.
            var up = (new Vector3(mcLink.Lower.X, mcLink.Lower.Y, mcLink.Lower.Z) + Vector3.One * 0.5f) * GameData.Modules.CellSize;
            var mc = Directions.ToInt3(mcLink.Facing); var side = -new Vector3(mc.X, 0, mc.Z);
            // The camera sits a little below that centre and looks almost straight up, so Forward
            // replaces Up as the up hint to avoid looking parallel to it.
            cam.LookAtFromPosition(up - new Vector3(0, .75f, 0) + side * .15f, up + new Vector3(0, 4.5f, 0) - side * .6f, Vector3.Forward);
            for (int i = 0; i < 12; i++) await t.Frame();
            var shafts = t.GetViewport().GetTexture().GetImage();
            var sPath = Path.Combine(Path.GetDirectoryName(dressPath)!, (Args.Get("--tag") ?? "now") + "_interior_multicell_shafts.png");
            Side(top, shafts).SavePng(sPath);
            t.Report("interior.render_multicell", true, sPath);
            // an empty dressing only passes when the plan has no pieces but does have its own shafts
            t.Report("interior.render", dressing.ChunkCount > 0 || dressing.Last is { Pieces.Count: 0, OwnShafts: > 0 },
                $"{dressing.Last?.Pieces.Count} pieces, {dressing.Last?.OwnShafts} corridor_ladder shafts, {dressing.RealLights} real lights; {dressPath}");
        }
        // The interior and multicell scenes are freed together before the cannon renders.
        dress.QueueFree();
        await t.Frame();

        // cannon fixtures
        var bp2 = new Blueprint { Id = Guid.NewGuid(), Name = "guns" };
        // A 3x3x5 core of 45 structure blocks; the cannons sit one cell outside its top, +X and
        // bottom faces.
        for (int x = -1; x <= 1; x++)
            for (int y = -1; y <= 1; y++)
                for (int z = -2; z <= 2; z++) bp2.Add("structure_block_s", new(x, y, z));
        // Each cannon is turned so that its up axis points out of the face it stands on.
        bp2.Add("cannon_s", new(0, 2, -1), RotationWithUp(new Int3(0, 1, 0)));
        bp2.Add("cannon_s", new(2, 0, -1), RotationWithUp(new Int3(1, 0, 0)));
        bp2.Add("cannon_s", new(0, -2, -1), RotationWithUp(new Int3(0, -1, 0)));
        // One render looks down at 18 degrees and the other up at -28, so the top, side and bottom
        // mounts all appear.
        var a2 = await Render(t, bp2, 40, 18, true);
        var topB = a2!;
        var a2s = await Render(t, bp2, 40, -28, true);
        var sideB = a2s!;
        var comboB = Side(topB, sideB);
        var pathB = Path.Combine(outDir, $"{tag}_barbettes_top_side_bottom.png");
        comboB.SavePng(pathB);
        t.Report("hull.parity_barbettes", true,
            $"{HullSkin.Build(bp2, GameData.Modules).Count("barbette")} barbettes; {pathB}");

        // the gunship extended by two blocks on its -x side, at the lowest z and y of that side
        var bp3 = Brarato.Game.Common.GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint.Clone();
        bp3.HullShaping = HullShaping.Bevelled;
        // The two new blocks extend the ship from the cell with the lowest X, then the lowest Z
        // among those, then the lowest Y.
        var rect = new ShipGrid(bp3.Modules, GameData.Modules).Modules.Values.SelectMany(m => m.Cells).ToList();
        int minX = rect.Min(q => q.X); int fz = rect.Where(q => q.X == minX).Min(q => q.Z);
        int fy = rect.Where(q => q.X == minX && q.Z == fz).Min(q => q.Y);
        // The blocks are added one and two cells past that cell on -X, forming an arm that sticks
        // out.
        bp3.Add("structure_block_s", new(minX - 1, fy, fz));
        bp3.Add("structure_block_s", new(minX - 2, fy, fz));
        var p3 = Path.Combine(outDir, $"{tag}_gunship_left_extension.png");
        var a3 = await Render(t, bp3, -35, 20, true);
        var a3f = await Render(t, bp3, -15, -10, true);
        Side(a3!, a3f!).SavePng(p3);
        t.Report("hull.parity_extension", true, p3);

        // fleet fixtures: raw then skinned
        var fleet = FleetFixtures.Load();
        foreach (var id in new[] { "long_hauler_neck", "wide_flat_gunship" })
        {
            // Fixtures missing from the loaded set are skipped.
            if (!fleet.TryGetValue(id, out var fb)) continue;
            var raw = await Render(t, fb, -35, 28, false);
            var skinned = await Render(t, fb, -35, 28, true);
            var paired = Side(raw!, skinned!);
            var pathF = Path.Combine(outDir, $"{tag}_fleet_{id}.png");
            paired.SavePng(pathF);
            var (m1, _) = Analyse(raw!);
            var (m2, c2) = Analyse(skinned!);
            // Here IoU compares raw and skinned renders from the same view, so it measures how far
            // the skin changes the outline.
            t.Report($"hull.parity_fleet_{id}", true, $"raw|skinned; silhouette IoU raw vs skinned {IoU(m1, m2):0.000}; skinned mean {c2.ToHtml(false)}; {pathF}");
        }
    }
}
