using System;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Brarato.Core.Mechanisms;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using Brarato.Core;
using Brarato.Core.Crafting;
using Brarato.Core.Display;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

public partial class Main : Node3D
{
    /// <summary>What the command line asks for: where to connect, which tests to run, which pictures to
    /// show. A single typed view over the raw arguments, so every rule about each switch - which spelling
    /// it answers to, what a bad value means, that a flag defaults to off - lives in one place, and the
    /// rest of the game asks this instead of re-reading the arguments with its own spelling of each rule.</summary>
    private sealed partial record Settings(
        string Host, int Port, string Name, string Password, bool JoinAtOnce, string ScreenshotPath,
        float? FlyMeters, float? YawDegrees, float PitchDegrees, int Dig, int Place, double RunSeconds,
        string Demo, double HoldSeconds, TerrainShape? Terrain, bool? FineTextures, double MineWalkSeconds,
        double SnapSeconds, string Bench, double PushSeconds, string Shape, bool Draw, double FrameSeconds,
        double ProfileSeconds, bool Uncapped, string Section, string Creature, int Steps, int Metres,
        Vector2I? ShotSize, GraphicsLevel? BouncedLight, bool HideHud, GraphicsLevel? Clouds, float? UiScale,
        float TurnDegrees, GraphicsLevel? SecondSunLight, double? SecondSunDay, GraphicsLevel? LightShafts,
        bool Wheels, GraphicsLevel? TextureDetail, GraphicsLevel? DetailSwitch, GraphicsLevel? TextureVariety,
        GraphicsLevel? VarietySwitch, GraphicsLevel? SurfaceShine, GraphicsLevel? ShineSwitch,
        GraphicsLevel? Water, GraphicsLevel? WaterSwitch, IReadOnlyList<GraphicsLevel[]> MeasureLevels,
        int MeasureRounds, int? Anisotropy, string Face, float FacePitchDegrees, float GalaxyTint,
        GraphicsLevel? Moonlight, GraphicsLevel? MoonlightSwitch, double? MoonDay, GraphicsLevel? Shadows,
        GraphicsLevel? GroundCover, bool CoverTint, GraphicsLevel? Trees, string Figures, string Held,
        float? Fov, double? Swing, float? Eye, string Worn, string Tonemap, float? TonemapExposure,
        float? TonemapWhite, float? TonemapContrast, float Lift, float? Saturation, float? SkyLight,
        float? SunSpecular)
    {
        private static readonly Vector2I DefaultShotSize = new(1280, 720);

        /// <summary>The number after <c>--key=</c> as a plain float, read invariantly; null when the key is
        /// absent, and a value that is not a number throws.</summary>
        private static float? Number(string key, ref ParsedArguments a) =>
            a.values.TryGetValue(key, out var v) ? float.Parse(v, CultureInfo.InvariantCulture) : null;

        private static GraphicsLevel? LevelChoice(string key, ref ParsedArguments a)
        {
            if (!a.values.TryGetValue(key, out var v))
                return null;
            var level = GraphicsLevels.Parse(v);
            if (level == null)
                GD.PrintErr($"--{key}={v}: not a level ({(key == "clouds" ? "flat" : "off")}, low, medium or high); the settings' is used.");
            return level;
        }

        /// <summary>The window's size, as the picture is taken in. Given as 1920x1080, or as window for no
        /// fixed size (null); absent or unreadable, the default 1280x720 shot is used.</summary>
        private static Vector2I? ShotSizeChoice(ref ParsedArguments a)
        {
            // Unlike the other switches, absence does not give null here: null means the window's
            // own size.
            if (!a.values.TryGetValue("shot-size", out var v))
                return DefaultShotSize;
            if (v.Equals("window", StringComparison.OrdinalIgnoreCase))
                return null;
            var parts = v.Split('x', 'X');
            // 1920x1080 or 1920X1080 gives (1920, 1080); 0x720, -5x720 and 1920x are rejected.
            if (parts.Length == 2 && int.TryParse(parts[0], CultureInfo.InvariantCulture, out int wide)
                && int.TryParse(parts[1], CultureInfo.InvariantCulture, out int high) && wide > 0 && high > 0)
                return new Vector2I(wide, high);
            GD.PrintErr($"--shot-size={v}: not a size (such as 1920x1080, or window); "
                + $"{DefaultShotSize.X}x{DefaultShotSize.Y} is used.");
            return DefaultShotSize;
        }

        /// <summary>An on-or-off switch: absent gives null, off (in any case) turns it off, and any other
        /// value turns it on.</summary>
        private static bool? OnOff(string key, ref ParsedArguments a) =>
            a.values.TryGetValue(key, out var v) ? !v.Equals("off", StringComparison.OrdinalIgnoreCase) : null;

        /// <summary>The surface smoothing switch: off, quick, 2x, 4x or temporal. A value that is not a
        /// level is reported and the settings' is used.</summary>
        private static EdgeSmoothingLevel? EdgeSmoothingChoice(ref ParsedArguments a)
        {
            if (!a.values.TryGetValue("edges", out var v))
                return null;
            var level = Brarato.Core.Display.EdgeSmoothing.Parse(v);
            if (level == null)
                GD.PrintErr("--edges=" + v + ": not a level (off, quick, 2x, 4x or temporal); "
                    + "the settings' is used.");
            return level;
        }

        /// <summary>The graphics levels to measure, one comma-separated entry each. An entry is either Q and
        /// a quality, standing for every switch that quality sets, or four to eleven digits, one per switch
        /// in order, 0 off, 1 low, 2 medium and 3 high. Words after dashes name the parts left out; an entry
        /// that is neither form is reported and left out.</summary>
        private static List<GraphicsLevel[]> MeasureLevelsList(ref ParsedArguments a)
        {
            var measured = new List<GraphicsLevel[]>();
            // An absent key gives an empty list and no report.
            var text = a.values.GetValueOrDefault("measure-levels") ?? "";
            foreach (var entry in text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                var sections = entry.Split('-', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                // The first piece is read as the levels even when the entry starts with a dash; an
                // entry of dashes alone leaves it empty, and it is reported.
                var digits = sections.Length > 0 ? sections[0] : "";
                // A Q and a quality number: every switch as that quality sets it.
                if (digits.Length == 2 && (digits[0] == 'Q' || digits[0] == 'q')
                    && GraphicsQualities.Parse(digits[1..]) is GraphicsQuality asMachine)
                {
                    var settings = GraphicsQualities.Of(asMachine);
                    // These eleven are in the same order as the digits of the other form, so both
                    // forms line up switch by switch.
                    measured.Add(new[]
                    {
                        settings.TextureDetail, settings.TextureVariety, settings.SurfaceShine, settings.Water,
                        settings.Moonlight, settings.LightShafts, settings.BouncedLight, settings.Clouds,
                        settings.SecondSunLight, settings.GroundCover, settings.Trees
                    });
                    // The parts and the quality are added only when an entry is accepted, so the
                    // three lists keep the same index for the same entry; a rejected entry adds to
                    // none of them.
                    a.measureParts.Add(sections.Skip(1).Select(
                        word => word.ToLowerInvariant()).ToHashSet());
                    a.measureQualities.Add(asMachine);
                    continue;
                }
                // Each digit becomes one level by its value, so 2301 gives four levels, 2, 3, 0
                // and 1, for the first four switches in the Q form's order. An entry may hold
                // fewer than eleven levels, so the arrays in the list need not share a length.
                if (digits.Length is >= 4 and <= 11 && digits.All(c => c >= '0' && c <= '3'))
                {
                    measured.Add(digits.Select(c => (GraphicsLevel)(c - '0')).ToArray());
                    a.measureParts.Add(sections.Skip(1).Select(
                        word => word.ToLowerInvariant()).ToHashSet());
                    // Null marks an entry given as digits, not as a quality.
                    a.measureQualities.Add(null);
                }
                else
                    GD.PrintErr("--measure-levels: " + entry + " is not four to eleven digits from 0 (off) to 3 (high), "
                        + "with parts left out after dashes; left out.");
            }
            return measured;
        }

        // The command line as read: the values by key, and for each measured entry the parts left out
        // and the quality it was given as.
        private struct ParsedArguments
        {
            public Dictionary<string, string> values;
            /// <summary>
            /// One set per accepted entry, at the same index as its levels in the list
            /// MeasureLevelsList returns.
            /// </summary>
            public List<IReadOnlyCollection<string>> measureParts;
            public List<GraphicsQuality?> measureQualities;
        }
    }
}
