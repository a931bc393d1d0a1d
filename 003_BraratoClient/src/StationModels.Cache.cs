/*
 * Builds each station's model from ModelKit primitives and caches it by station key, so a key is
 * assembled at most once. For looks the key up in the shared Built dictionary; on a miss it runs
 * the matching builder and stores whatever comes back, null included. IsAimedThrough reads the
 * cached model, and the builders call Gauge and Coals for shared details.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Brarato.Client;

internal static partial class StationModels
{
    public const float CowlTop = 0.25F;
    private const float LeafFront = 0.06F;
    private const float StrapY = 0.4775F;
    private const float LatchY = 0.28F;

    private static readonly Dictionary<string, StationModel> Built = new();
    private static readonly Vector3 GateHinge = new Vector3(-0.188F, 0F, 0.19F);
    private static readonly Vector3 BoxMiddle = new Vector3(0.25F, 0F, 0.25F);
    /// <summary>
    /// Filled on the first Gate call, so the shut and open gate models share the same four meshes.
    /// </summary>
    private static (ArrayMesh, ArrayMesh, ArrayMesh, ArrayMesh)? _gate;

    /// <summary>The station's model, built once per key and cached. Null when
    /// <paramref name="key"/> has none.</summary>
    public static StationModel For(string key)
    {
        // An unknown key is stored as null too, so later lookups of it return null without
        // reaching the switch.
        if (!Built.TryGetValue(key, out StationModel model))
            model = Built[key] = key switch
            {
                "tool_bench" => ToolBench(),
                "furnace" => Furnace(),
                "forge" => Forge(),
                "hald_anvil" => Anvil(),
                "still" => Still(),
                "bench" => ElectronicsBench(),
                "tester" => Tester(),
                "mortar" => Mortar(),
                "sluice" => Sluice(),
                "washing_table" => WashingTable(),
                "flue" => Flue(),
                "chemistry_bench" => ChemistryBench(),
                "hood" => Hood(),
                "deposit_box" => DepositBox(),
                "market_stall" => MarketCounter(),
                "founders_gate" => Gate(open: false),
                "founders_gate_open" => Gate(open: true),
                _ => null
            };
        return model;
    }

    /// <summary>True when the station has a leaf that stands turned open.</summary>
    public static bool IsAimedThrough(string key)
    {
        StationModel model = For(key);
        // Among these builders only Gate sets a Leaf, so only "founders_gate_open", with LeafTurn
        // 90, returns true.
        return model != null && model.Leaf != null && model.LeafTurn != 0F;
    }

    private static Vector3 V(float x, float y, float z)
    {
        return new Vector3(x, y, z);
    }

    private static Vector2 V2(float x, float z)
    {
        return new Vector2(x, z);
    }

    /// <summary>A round dial face in a brass rim, its needle turned by
    /// <paramref name="angle"/> degrees.</summary>
    private static void Gauge(ModelKit kit, Vector3 centre, float radius, float angle)
    {
        kit.Cylinder(ModelMaterials.GaugeFace, radius - 0.002F, 0.004F, centre,
            V(90F, 0F, 0F), null, 16);
        kit.Ring(ModelMaterials.YellowMetal, radius, radius * 0.27F,
            centre + V(0F, 0F, 0.002F), V(90F, 0F, 0F));
        float turn = Mathf.DegToRad(angle);
        // The needle box is turned about z by angle, and its centre moves 0.3·radius along that
        // same direction. With length 0.75·radius it runs from about -0.075·radius to 0.675·radius
        // out from the dial centre. At -30 degrees the centre sits at x = 0.15·radius, y ≈
        // 0.26·radius.
        kit.Box(ModelMaterials.DarkIron, V(0.003F, radius * 0.75F, 0.002F),
            centre + V(-Mathf.Sin(turn) * radius * 0.3F,
                Mathf.Cos(turn) * radius * 0.3F, 0.004F),
            V(0F, 0F, angle));
    }

    /// <summary>A seeded heap of coal lumps spread over an ellipse, highest in
    /// the middle.</summary>
    private static void Coals(ModelKit kit, Vector3 centre, Vector2 spread,
        float heap, int count, float size, int seed)
    {
        var rng = new Random(seed);
        for (int i = 0; i < count; i++)
        {
            float ang = rng.NextSingle() * Mathf.Tau;
            // The square root spreads lumps evenly over the ellipse's area rather than crowding
            // the centre. A lump at rad 0 sits heap above centre and one at rad 1 sits level with
            // it, and the fixed seed repeats the same heap on every build.
            float rad = MathF.Sqrt(rng.NextSingle());
            float lump = size * (0.7F + 0.5F * rng.NextSingle());
            kit.Sphere(ModelMaterials.CoalsCold, lump,
                centre + V(Mathf.Cos(ang) * spread.X * rad, heap * (1F - rad),
                    Mathf.Sin(ang) * spread.Y * rad),
                V(1F, 0.7F, 0.9F), V(0F, rng.NextSingle() * 180F, 0F), 6);
        }
    }
}
