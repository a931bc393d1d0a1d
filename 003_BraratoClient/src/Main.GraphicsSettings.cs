using System.Collections.Concurrent;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using Godot;
using System.Collections.Generic;
using Brarato.Core.Display;
using Brarato.Net;

namespace Brarato.Client;

public partial class Main : Node3D
{
    /// <summary>The client knows only what it is <i>handed</i>: switches already read from the command line, in order.</summary>
    private sealed partial record Settings
    {
        public IReadOnlyList<IReadOnlyCollection<string>> MeasureParts { get; init; } = [];
        public IReadOnlyList<GraphicsQuality?> MeasureQualities { get; init; } = [];
        public GraphicsQuality? Quality { get; init; }
        public EdgeSmoothingLevel? EdgeSmoothing { get; init; }
        public TemporalWay? TemporalWay { get; init; }
        public int? TemporalSamples { get; init; }
        public bool QuickFxaa { get; init; }
        public string Still { get; init; } = "";
        public int BurstFrames { get; init; }
        public EdgeSmoothingLevel? BurstThen { get; init; }
        public float? Pace { get; init; }
        public bool CheckFrameTime { get; init; }
        public bool TryHairShading { get; init; }
        public bool? AmbientOcclusion { get; init; }
        public bool? Glow { get; init; }
        public float? RenderScale { get; init; }
        public int? DrawMetres { get; init; }
        public GraphicsLevel? FarLand { get; init; }
        public float? Away { get; init; }
    }
}
