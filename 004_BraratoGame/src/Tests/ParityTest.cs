/*
 * For each case whose reference image exists, builds a throwaway scene under one root
 * (environment, four directional suns, a ShipVisual of the blueprint, and a camera framed on its
 * bounds). It then renders for 40 frames and captures the viewport. It writes the render and a
 * render-plus-reference montage, then frees the root before the next case. The window is first
 * forced to a fixed 1600x1000 viewport scale so every capture has the same size. Cases are only
 * ever reported as passing; comparison is left to whoever views the montages.
 */
using System.IO;
using System.Numerics;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests;

using Image = Godot.Image;
using Node = Godot.Node;
using Window = Godot.Window;

/// <summary>
/// Hull-shell appearance parity: renders the same ship fittings with <see cref="ShipVisual"/>
/// from several camera views and saves each next to its reference PNG as a side-by-side
/// montage. Needs a real window.
/// </summary>
public static class ParityTest
{
    /// <summary>Test blueprint: elongated hauler hull.</summary>
    public static Blueprint Hauler()
    {
        // Each tuple is a module id and its x, y, z grid cell; the hull runs along z from the
        // cockpit at -1 to the engines at 10, mirrored on x.
        var bp = new Blueprint { Id = Guid.NewGuid(), Name = "hauler" };
        (string, int, int, int)[] modules =
        {
            ("cockpit", 0, 0, -1),
            ("corridor", 0, 0, 1), ("corridor", 0, 0, 2), ("corridor", 0, 0, 3),
            ("structure_block_s", -2, 0, 2), ("structure_block_s", 2, 0, 2),
            ("structure_block_s", -2, 0, 3), ("structure_block_s", 2, 0, 3),
            ("cargo_bay", -2, 0, 4), ("cargo_bay", 0, 0, 4), ("cargo_bay", 2, 0, 4),
            ("cargo_bay", -2, 0, 6), ("cargo_bay", 0, 0, 6), ("cargo_bay", 2, 0, 6),
            ("reactor_m", 0, 0, 8),
            ("structure_block_m", -2, 0, 8), ("structure_block_m", 2, 0, 8),
            ("engine_main_m", -2, 0, 10), ("engine_main_m", 2, 0, 10),
            ("engine_main_s", 0, 0, 10),
            ("cannon_s", 0, 2, 5), ("sensor_array", 1, 2, 8),
        };
        foreach (var m in modules)
            bp.Add(m.Item1, new Int3(m.Item2, m.Item3, m.Item4));
        return bp;
    }

    /// <summary>
    /// Rotates the forward vector (0,0,-1) by X, then Y, then Z degrees and swaps axes as (x, z,
    /// -y) into Godot's y-up space; for example (0,0,0) gives (0,-1,0), straight down.
    /// </summary>
    private static Godot.Vector3 SunDir(float ax, float ay, float az)
    {
        Matrix4x4 rot = Matrix4x4.CreateRotationX(Mathf.DegToRad(ax))
                        * Matrix4x4.CreateRotationY(Mathf.DegToRad(ay))
                        * Matrix4x4.CreateRotationZ(Mathf.DegToRad(az));
        System.Numerics.Vector3 p = System.Numerics.Vector3.Transform(new System.Numerics.Vector3(0, 0, -1), rot);
        return new Godot.Vector3(p.X, p.Z, -p.Y).Normalized();
    }

    public static async Task Run(TestRunner t)
    {
        if (GameAssets.Headless)
        {
            t.Report("parity", false, "needs a window (run without --headless: --windowed --resolution 960x540 --position 40,40)");
            return;
        }

        // fixed 1600x1000 render size regardless of the window's shape
        t.GetWindow().ContentScaleMode = Window.ContentScaleModeEnum.Viewport;
        t.GetWindow().ContentScaleAspect = Window.ContentScaleAspectEnum.Ignore;
        t.GetWindow().ContentScaleSize = new Godot.Vector2I(1600, 1000);

        // Trimming the trailing separator makes GetDirectoryName return the parent of the project
        // folder rather than the project folder itself.
        string repoRoot = Path.GetDirectoryName(ProjectSettings.GlobalizePath("res://").TrimEnd('/', '\\'))!;
        string outDir = Path.Combine(repoRoot, "docs", "game", "screenshots", "parity");
        string refDir = Path.Combine(repoRoot, "tools", "assets", "build");
        Directory.CreateDirectory(outDir);

        (string name, Blueprint bp, string view, float yaw, float pitch)[] cases =
        {
            ("gunship", GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint, "after", -35, 28),
            ("gunship", GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint, "after_rear", -145, 20),
            ("hauler", Hauler(), "after", -35, 28),
            ("hauler", Hauler(), "after_front", 35, 20),
            ("fighter", GameData.Content.Blueprints["starter_fighter_dart"].Blueprint, "after", -35, 28),
        };
        foreach ((string name, Blueprint bp, string view, float yaw, float pitch) in cases)
        {
            string refPath = Path.Combine(refDir, $"hull_{name}_{view}.png");
            // A case with no reference image is skipped without any report.
            if (!File.Exists(refPath))
                continue;

            var root = new Node3D { Name = "Parity" };
            t.AddChild(root);

            var env = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Godot.Color("1C232B"),
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Godot.Color("1C232B"),
                AmbientLightEnergy = 1f,
                TonemapMode = Godot.Environment.ToneMapper.Agx,
                AdjustmentEnabled = false,
            };
            root.AddChild(new WorldEnvironment { Environment = env });

            // four fixed sun directions; shadows only on the strong ones
            (Godot.Vector3 Offset, float Energy, Godot.Color Color)[] suns =
            {
                (new Godot.Vector3(50, 0, -35), 7f, new Godot.Color(1f, .96f, .9f)),        // warm, strong
                (new Godot.Vector3(65, 0, 140), 2f, new Godot.Color(.6f, .75f, 1f)),        // cool
                (new Godot.Vector3(-40, 0, 170), 9f, new Godot.Color(.55f, .85f, 1f)),      // cool, strong
                (new Godot.Vector3(-25, 0, 60), 3f, new Godot.Color(1f, .6f, .35f)),        // warm fill
            };
            foreach ((Godot.Vector3 offset, float energy, Godot.Color color) in suns)
            {
                // Energies are scaled down by 3.5, and only the 7 and 9 suns exceed 5, so exactly
                // those two cast shadows.
                var sun = new DirectionalLight3D
                {
                    LightEnergy = energy / 3.5f,
                    LightColor = color,
                    ShadowEnabled = energy > 5f,
                };
                root.AddChild(sun);
                Godot.Vector3 dir = SunDir(offset.X, offset.Y, offset.Z);
                // LookAt needs an up vector not parallel to the view direction, so a near-vertical
                // sun falls back to Right.
                sun.LookAtFromPosition(Godot.Vector3.Zero, dir,
                    Mathf.Abs(dir.Y) > 0.99f ? Godot.Vector3.Right : Godot.Vector3.Up);
            }

            var vis = new ShipVisual { SkinSync = true };
            root.AddChild(vis);
            vis.Build(bp, GameData.Modules);

            Aabb mbb = ShipGeometry.Bounds(bp, GameData.Modules);
            // Half-extent of the padded box's diagonal is the radius of a sphere that encloses the
            // whole hull.
            Aabb bb = mbb.Grow(0.5f);
            Godot.Vector3 mc = bb.GetCenter(), sz = bb.Size;
            float rad = sz.Length() / 2f;
            // fov = 2·atan(0.45), about 48.5°; with KeepAspect Width this is the horizontal angle.
            float fov = 2f * Mathf.Atan(0.45f);
            // Distance at which a sphere of 1.15× that radius just fills the half-angle:
            // sin(atan(0.45)) ≈ 0.41, so a radius of 10 gives a distance of about 28.
            float dist = rad * 1.15f / Mathf.Sin(fov / 2f);
            float yRad = Mathf.DegToRad(yaw), pRad = Mathf.DegToRad(pitch);
            // Direction on a z-up sphere, with yaw around the vertical and pitch as elevation; yaw
            // 0, pitch 0 gives (0,1,0).
            var cp = new Godot.Vector3(
                Mathf.Sin(yRad) * Mathf.Cos(pRad), Mathf.Cos(yRad) * Mathf.Cos(pRad), Mathf.Sin(pRad));
            // Same (x, z, -y) axis swap as SunDir, so yaw 0, pitch 0 puts the camera on the -Z
            // side of the centre.
            Godot.Vector3 camPos = mc + new Godot.Vector3(cp.X, cp.Z, -cp.Y) * dist;
            var cam = new Camera3D
            {
                KeepAspect = Camera3D.KeepAspectEnum.Width,
                Fov = Mathf.RadToDeg(fov), Near = .1f, Far = dist * 4,
                Current = true,
            };
            root.AddChild(cam);
            cam.LookAtFromPosition(camPos, mc, Godot.Vector3.Up);

            // The scene gets 40 rendered frames before the capture is taken.
            for (int i = 0; i < 40; i++)
                await t.Frame();
            Image app = t.GetViewport().GetTexture().GetImage();
            // Both images are converted to Rgba8 so they match the montage format for BlitRect.
            app.Convert(Image.Format.Rgba8);

            Image png = Image.LoadFromFile(refPath);
            png.Convert(Image.Format.Rgba8);
            // The reference is resized to the render's size so both halves of the montage line up
            // pixel for pixel.
            png.Resize(app.GetWidth(), app.GetHeight(), Image.Interpolation.Bilinear);

            // side-by-side montage: app render left, reference right
            var montage = Image.CreateEmpty(app.GetWidth() * 2, app.GetHeight(), false, Image.Format.Rgba8);
            montage.BlitRect(app, new Rect2I(Godot.Vector2I.Zero, app.GetSize()), Godot.Vector2I.Zero);
            montage.BlitRect(png, new Rect2I(Godot.Vector2I.Zero, png.GetSize()), new Godot.Vector2I(app.GetWidth(), 0));
            string compare = Path.Combine(outDir, $"parity_{name}_{view}.png");
            montage.SavePng(compare);
            app.SavePng(Path.Combine(outDir, $"godot_{name}_{view}.png"));

            t.Report($"parity.{name}_{view}", true,
                $"{vis.Skin?.Last?.Pieces.Count ?? 0} hull pieces; {compare}");
            root.QueueFree();
            // Waiting one frame lets the freed root, with its current camera and lights, leave the
            // tree before the next case builds its scene.
            await t.Frame();
        }
    }
}
