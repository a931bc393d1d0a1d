/*
 * Turns the client's command-line arguments into one Settings record, and also sets some tree
 * display options on TreeView and Trees as it reads them. Each argument is split into a key and
 * value on its first '=', and keys are matched without regard to case. Bare flags such as --draw
 * are looked for in the raw arguments instead. Local helpers read numbers, on/off switches,
 * graphics levels and sizes from the shared dictionary, and all results go into the constructor
 * and initialisers of the returned record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Display;
using Brarato.Core.World.Meshing;
using Godot;

namespace Brarato.Client;

public partial class Main : Node3D
{
    private sealed partial record Settings
    {
        /// <summary>
        /// Parses leniently: most unreadable values become null or a default rather than an error.
        /// A non-numeric port or an unknown terrain name still throws from int.Parse or Enum.Parse,
        /// and by then the tree options have already been applied.
        /// </summary>
        public static Settings Parse(string[] args)
        {
            // Arguments without '=' are dropped here. When a key repeats, the last one wins, so
            // "--name=a --NAME=b" gives name "b".
            Dictionary<string, string> values = args
                .Select(a => a.TrimStart('-').Split('=', 2))
                .Where(parts => parts.Length == 2)
                .GroupBy(parts => parts[0], StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last()[1], StringComparer.OrdinalIgnoreCase);

            // --tree-reach=NEAR,SAPLING,ADULT,REACH: four distances in metres, replacing the level's own.
            if (values.GetValueOrDefault("tree-reach") is { } reaches
                && reaches.Split(',').Select(m => float.TryParse(m, System.Globalization.CultureInfo.InvariantCulture, out float r) ? r : float.NaN).ToArray() is [float near, float sapling, float adult, float reach] bands
                && !bands.Any(float.IsNaN))
            {
                // This replaces the static value only when all four parts parse as
                // invariant-culture floats. "16,48,24" (three parts) or a part that reads as NaN
                // falls through to the error below.
                TreeView.Reach = new(near, sapling, adult, reach);
            }
            else if (values.GetValueOrDefault("tree-reach") is { } bad)
            {
                // The message is printed only when the key is present but rejected, so the level's
                // own distances stay in use.
                GD.PrintErr($"--tree-reach={bad}: not four distances in metres (such as 16,48,24,100); the level's are used.");
            }

            // These three options act on static state as soon as they are parsed, not through the
            // returned record. tree-bark is true only for "before", and tree-skip becomes a
            // case-insensitive set of trimmed, non-empty comma-separated names.
            string lookAs = values.GetValueOrDefault("tree-look");
            if (lookAs is not null) Brarato.Core.Display.Trees.LookTest(lookAs.Trim().ToLowerInvariant());
            string barkAs = values.GetValueOrDefault("tree-bark");
            if (barkAs is not null) TreeView.BarkAsBefore = barkAs.Trim().Equals("before", StringComparison.OrdinalIgnoreCase);
            string skipped = values.GetValueOrDefault("tree-skip");
            if (skipped is not null) TreeView.Skip = skipped.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);

            string[] endpoint = (values.GetValueOrDefault("server") ?? "127.0.0.1:7777").Split(':');

            List<IReadOnlyCollection<string>> measureParts = [];
            List<GraphicsQuality?> measureQualities = [];

            string host = endpoint[0];
            // "--server=host:9000" gives port 9000, and "--server=host" falls back to 7777.
            int port = endpoint.Length > 1 ? int.Parse(endpoint[1], System.Globalization.CultureInfo.InvariantCulture) : 7777;
            string name = values.GetValueOrDefault("name") ?? Identity.DefaultName();
            string password = values.GetValueOrDefault("password") ?? "";
            // Giving a server, a name or a screenshot path starts the join at once, unless --demo
            // is exactly "join" (this comparison is case-sensitive).
            bool joinAtOnce = (values.ContainsKey("server") || values.ContainsKey("name") || values.ContainsKey("screenshot")) && values.GetValueOrDefault("demo") != "join";
            string screenshotPath = values.GetValueOrDefault("screenshot");
            // Number yields null both when the key is absent and when its value is not a float, so
            // the two cases can't be told apart here.
            float? fly = Number("fly");
            float? yaw = Number("yaw");
            // The pitch key is read twice. Absent, pitch is -10 while facePitch below is 0;
            // "--pitch=5" sets both to 5.
            float pitch = Number("pitch") ?? -10f;
            // The cast truncates, so "--dig=2.9" gives 2.
            int dig = (int)(Number("dig") ?? 0f);
            int place = (int)(Number("place") ?? 0f);
            double run = Number("run") ?? 0;
            string demo = values.GetValueOrDefault("demo");
            double hold = Number("hold") ?? 0;
            TerrainShape? terrain = values.TryGetValue("terrain", out string meshing) ? Enum.Parse<TerrainShape>(meshing, ignoreCase: true) : null;
            bool? fineTextures = values.TryGetValue("textures", out string textures) ? textures.Equals("fine", StringComparison.OrdinalIgnoreCase) : null;
            double mineWalk = Number("minewalk") ?? 0;
            double snapSeconds = Number("snap") ?? 0;
            string bench = values.GetValueOrDefault("bench");
            double pushSeconds = Number("push") ?? 0;
            string shape = values.GetValueOrDefault("shape");
            double shapeSeconds = Number("frames") ?? 0;
            double profileSeconds = Number("profile") ?? 0;
            // The whole argument must read "draw" once the dashes are stripped, so "--draw=1"
            // doesn't count as this flag.
            bool draw = args.Any(a => a.TrimStart('-').Equals("draw", StringComparison.OrdinalIgnoreCase));
            double frameSeconds = shapeSeconds;
            double eyeSeconds = profileSeconds;
            bool uncapped = args.Any(a => a.TrimStart('-').Equals("uncapped", StringComparison.OrdinalIgnoreCase));
            string section = values.GetValueOrDefault("section");
            string creature = values.GetValueOrDefault("creature");
            int steps = (int)(Number("steps") ?? 10f);
            int metres = (int)(Number("metres") ?? 20f);
            Vector2I? shotSize = ShotSize();
            GraphicsLevel? giLevel = LevelsFor("gi");
            // --hud=off leaves the heads-up display hidden.
            string hud = values.GetValueOrDefault("hud");
            bool hideHud = hud is not null && hud.Equals("off", StringComparison.OrdinalIgnoreCase);
            GraphicsLevel? cloudLevel = LevelsFor("clouds");
            float? uiScale = Number("ui-scale");
            float turn = Number("turn") ?? 0f;
            GraphicsLevel? sunLevel = LevelsFor("second-sun");
            double? sunDay = Number("second-sun-day") is float secondSunDay ? secondSunDay : null;
            GraphicsLevel? shaftLevel = LevelsFor("shafts");
            // Wheels are on only for a number above zero. An unparsable value, zero or a negative
            // number all leave them off.
            bool wheel = Number("wheels") is > 0;
            GraphicsLevel? detailLevel = LevelsFor("detail");
            GraphicsLevel? detailLead = LevelsFor("detail-switch");
            GraphicsLevel? textureLevel = LevelsFor("variety");
            GraphicsLevel? textureLead = LevelsFor("variety-switch");
            GraphicsLevel? shineLevel = LevelsFor("shine");
            GraphicsLevel? shineLead = LevelsFor("shine-switch");
            GraphicsLevel? waterLevel = LevelsFor("water");
            GraphicsLevel? waterLead = LevelsFor("water-switch");
            List<GraphicsLevel[]> measureLevels = LevelLists();
            // The count is never below 1, so "--measure-rounds=0" still gives one round.
            int measureRounds = Math.Max(1, (int)(Number("measure-rounds") ?? 1));
            int? anisotropy = Number("anisotropy") is float level ? (int)level : null;
            string face = values.GetValueOrDefault("face");
            float facePitch = Number("pitch") ?? 0f; // --pitch DEGREES is --face's angling; 0 is level.
            float galaxyTint = Math.Max(0f, Number("galaxy-tint") ?? 1f);
            GraphicsLevel? moonlight = LevelsFor("moonlight");
            GraphicsLevel? moonlightLead = LevelsFor("moonlight-switch");
            double? moonDay = Number("moon-day") is float moonDayFor ? moonDayFor : null;
            // Unlike LevelsFor, "on" maps to Graphics2 here. An unparsable value gives
            // GraphicsLevel's default rather than null.
            GraphicsLevel? shadowsLevel = !values.TryGetValue("shadows", out string shadowsLevels) ? null : shadowsLevels.Equals("on", StringComparison.OrdinalIgnoreCase) ? GraphicsLevel.Graphics2 : GraphicsLevels.Parse(shadowsLevels) ?? default;
            GraphicsLevel? cover = LevelsFor("cover");
            // The tint stays on unless the value is "off"; an absent key also counts as on.
            bool coverTint = values.GetValueOrDefault("cover-tint")?.Equals("off", StringComparison.OrdinalIgnoreCase) is not true;
            GraphicsLevel? treesLevel = LevelsFor("trees");
            string figures = values.GetValueOrDefault("figures");
            string held = values.GetValueOrDefault("held");
            float? fov = Number("fov");
            double? swing = Number("swing");
            float? eye = Number("eye");
            string worn = values.GetValueOrDefault("worn");
            string tonemap = values.GetValueOrDefault("tonemap");
            float? tonemapExposure = Number("tonemap-exposure");
            float? tonemapWhite = Number("tonemap-white");
            float? tonemapContrast = Number("tonemap-contrast");
            float? lift = Number("lift");
            float? saturation = Number("saturation");
            float? skyLight = Number("sky-light");
            float? sunSpecular = Number("sun-specular");
            GraphicsQuality? quality = values.TryGetValue("quality", out string qualityName) ? GraphicsQualities.Parse(qualityName) : null;
            EdgeSmoothingLevel? edge = Edge();
            // Only "taa" and "fsr2" are recognised, after trimming and lowercasing. Any other text
            // gives null, the same as leaving the key out.
            TemporalWay? temporal = values.GetValueOrDefault("temporal")?.Trim().ToLowerInvariant() switch { "taa" => Brarato.Core.Display.TemporalWay.Taa, "fsr2" => Brarato.Core.Display.TemporalWay.Fsr2, _ => null };
            // Any given number collapses to 1 or 2: 4 gives 2, while 1 or 0 gives 1.
            int? temporalSamples = Number("temporal-msaa") is float samples ? samples >= 2f ? 2 : 1 : null;
            bool quickFxaa = values.GetValueOrDefault("quick")?.Trim().Equals("fxaa", StringComparison.OrdinalIgnoreCase) ?? false;
            string still = values.GetValueOrDefault("still");
            // The frame count is truncated and then clamped, so 90 gives 60 and -5 gives 0.
            int burstFrames = Number("burst") is float burst ? Math.Clamp((int)burst, 0, 60) : 0;
            EdgeSmoothingLevel? burstThen = values.TryGetValue("burst-then", out string burstThenName) ? Brarato.Core.Display.EdgeSmoothing.Parse(burstThenName) : null;
            float? pace = Number("pace");
            // Toggle is true only for "on". Absence gives null, which these two turn into false.
            bool checkFrameTime = Toggle("check-frame-time") ?? false;
            bool tryHairShading = Toggle("hair-shading") ?? false;
            bool? ambientOcclusion = Toggle("ao");
            bool? glow = Toggle("glow");
            // The scale is kept between 0.5 and 1, so 0.3 gives 0.5 and 1.5 gives 1.
            float? renderScale = Number("render-scale") is float scale ? Math.Clamp(scale, 0.5f, 1f) : null;
            // The number is truncated to a long before DrawDistance.FromSaved converts it.
            int? drawMetres = Number("draw-distance") is float drawSaved ? DrawDistance.FromSaved((long)drawSaved) : null;
            GraphicsLevel? far = LevelsFor("far");
            // Distances under half a metre are raised to 0.5.
            float? away = Number("away") is float awayMetres ? Math.Max(0.5f, awayMetres) : null;
            // lift defaults to 0 here, while the other tonemap and colour values pass on as null
            // when absent.
            return new Settings(host, port, name, password, joinAtOnce, screenshotPath, fly, yaw, pitch, dig, place, run, demo, hold, terrain, fineTextures, mineWalk, snapSeconds, bench, pushSeconds, shape, draw, frameSeconds, eyeSeconds, uncapped, section, creature, steps, metres, shotSize, giLevel, hideHud, cloudLevel, uiScale, turn, sunLevel, sunDay, shaftLevel, wheel, detailLevel, detailLead, textureLevel, textureLead, shineLevel, shineLead, waterLevel, waterLead, measureLevels, measureRounds, anisotropy, face, facePitch, galaxyTint, moonlight, moonlightLead, moonDay, shadowsLevel, cover, coverTint, treesLevel, figures, held, fov, swing, eye, worn, tonemap, tonemapExposure, tonemapWhite, tonemapContrast, lift ?? 0f, saturation, skyLight, sunSpecular)
            {
                MeasureParts = measureParts,
                MeasureQualities = measureQualities,
                Quality = quality,
                EdgeSmoothing = edge,
                TemporalWay = temporal,
                TemporalSamples = temporalSamples,
                QuickFxaa = quickFxaa,
                Still = still,
                BurstFrames = burstFrames,
                BurstThen = burstThen,
                Pace = pace,
                CheckFrameTime = checkFrameTime,
                TryHairShading = tryHairShading,
                AmbientOcclusion = ambientOcclusion,
                Glow = glow,
                RenderScale = renderScale,
                DrawMetres = drawMetres,
                FarLand = far,
                Away = away,
            };

            // These local functions are declared after the return but still share the values
            // dictionary captured above.
            float? Number(string key) => values.TryGetValue(key, out string value)
                && float.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out float parsed) ? parsed : null;
            // "on" means GraphicsLevel.Low. Other text goes to GraphicsLevels.Parse, and an absent
            // key gives null.
            GraphicsLevel? LevelsFor(string flag) => !values.TryGetValue(flag, out string setting) ? null : setting.Equals("on", StringComparison.OrdinalIgnoreCase) ? GraphicsLevel.Low : GraphicsLevels.Parse(setting);
            // "on" picks EdgeSmoothingLevel.Quick; otherwise the text goes to EdgeSmoothing.Parse.
            EdgeSmoothingLevel? Edge() => !values.TryGetValue("edges", out string setting) ? null : setting.Equals("on", StringComparison.OrdinalIgnoreCase) ? EdgeSmoothingLevel.Quick : Brarato.Core.Display.EdgeSmoothing.Parse(setting);
            bool? Toggle(string flag) => values.TryGetValue(flag, out string setting) ? setting.Equals("on", StringComparison.OrdinalIgnoreCase) : null;
            Vector2I? ShotSize()
            {
                if (!values.TryGetValue("shot-size", out string ask)) return null;
                string[] parts = ask.Split('x', 2);
                // Only a lowercase 'x' separates the parts, so "1920x1080" gives (1920, 1080).
                // "1920X1080", "0x600" or "640" give null.
                return parts.Length == 2 && int.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, out int width) && int.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out int height) && width > 0 && height > 0 ? new(width, height) : null;
            }
            // Colon-separated levels each become one array. A parsed level goes through
            // StandTogether, and an unparsable one becomes [None], so "a:b" always yields two
            // entries. An absent key gives an empty list.
            List<GraphicsLevel[]> LevelLists() => values.TryGetValue("measure-levels", out string list) ? [.. list.Split(':', StringSplitOptions.TrimEntries).Select(level => GraphicsLevels.Parse(level) is GraphicsLevel chosen ? GraphicsLevels.StandTogether(chosen) : [GraphicsLevel.None])] : [];
        }
    }
}
