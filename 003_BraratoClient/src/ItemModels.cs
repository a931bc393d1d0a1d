using Brarato.Core.Items;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>Simple 3D models for a held item: a handle and a head built from primitive meshes,
/// coloured by the materials they are made of, and a small device with a named screen.
/// Pure drawing — it writes nothing to the save.</summary>
public static class ItemModels
{
    public const string ScreenName = "Screen";

    /// <summary>The small 3D picture of an <paramref name="item"/> for the right hand, or null
    /// when it has none — not a stack this world names, nothing, or a part that is not a held
    /// thing at all.</summary>
    public static Node3D? Build(GameClient client, string item)
    {
        // Normalises the stack key to its type key; a key that normalises to empty, or names a
        // type this client does not know, has no model.
        item = ItemRegistry.TypeKey(item);
        if (item.Length == 0 || !client.Items.Contains(item)) return null;
        // A torch is drawn by its own model.
        if (client.Items[item].Fixture == "torch") return new TorchModel(7f, 0.6f, true);
        string? hand = ItemArt.HandModelOf(client, item);
        // A named hand model wins only if it actually loads; when ItemArt.Hand returns null, the
        // item falls through to the built model below.
        if (hand != null) { var kept = ItemArt.Hand(hand); if (kept != null) return kept; }
        // A knapped stone without a MadeOf is drawn in basalt_rubble's look.
        if (Knapping.IsKnapped(client.Items, client.Items[item]))
            return Knapped(client.Items[item], MadeUpLooks.Of(client, client.Items[item].MadeOf ?? "basalt_rubble", waxed: true));
        var type = client.Items[item];
        var head = MadeUpLooks.Of(client, type.MadeOf ?? "hald", waxed: true);
        var haft = MadeUpLooks.Of(client, type.HandleOf ?? "wood", waxed: true);
        // The item's own held length wins; otherwise a per-kind default in metres, e.g. a spear
        // with no known length is 1.8 m long.
        float reach = (float)(HeldReach.LengthM(client.Items, item) ?? (type.Weapon ?? type.Tool) switch
        {
            "spear" => 1.8,
            "shovel" => 1.15,
            "hammer" => 0.32,
            "auger" => 0.93,
            _ => 0.86,
        });
        var root = new Node3D { Name = "Held" };
        // The length of a head part in metres: its made pattern's reach, else its outline's
        // length, else the given number when the part has neither or there is no part.
        float Ani(string? part, double plainM) => (float)(part is null ? plainM : client.Items.PatternOf(part) is { } made ? made.ReachCm / 100d : client.Items.OutlineOf(part) is { } outlined ? outlined.LengthCm / 100d : plainM);
        // Every model stands upright from the grip at y = 0, with its tip at y = reach.
        switch (type.Weapon ?? type.Tool)
        {
            case "sword":
            {
                // The blade is at least 10 cm and leaves at least 5 cm of hilt. With the plain
                // 0.86 m reach and no head part, the blade is 0.70 m and the hilt 0.16 m.
                float blade = Mathf.Clamp((float)Ani(type.HeadPart, 0.70), 0.10f, reach - 0.05f);
                float hilt = reach - blade;
                Add(root, new CylinderMesh { TopRadius = 0.016f, BottomRadius = 0.016f, Height = hilt }, haft, new Vector3(0, hilt / 2, 0));
                Add(root, new BoxMesh { Size = new Vector3(0.16f, 0.025f, 0.03f) }, head, new Vector3(0, hilt, 0)); // the crossguard
                // Centred half its length above the guard, so the blade starts at the guard and
                // ends at reach.
                Add(root, new BoxMesh { Size = new Vector3(0.04f, blade, 0.006f) }, head, new Vector3(0, hilt + blade / 2, 0));
                break;
            }
            case "axe":
                Add(root, new CylinderMesh { TopRadius = 0.018f, BottomRadius = 0.018f, Height = reach }, haft, new Vector3(0, reach / 2, 0));
                // The head sits 7 cm to one side of the haft and its top is flush with reach.
                Add(root, new BoxMesh { Size = new Vector3(0.16f, 0.12f, 0.025f) }, head, new Vector3(0.07f, reach - 0.06f, 0));
                break;
            case "mace":
                // The haft stops 5 cm short so the 5 cm-radius ball is centred on its end and its
                // top reaches reach.
                Add(root, new CylinderMesh { TopRadius = 0.018f, BottomRadius = 0.018f, Height = reach - 0.05f }, haft, new Vector3(0, (reach - 0.05f) / 2, 0));
                Add(root, new SphereMesh { Radius = 0.05f, Height = 0.1f }, head, new Vector3(0, reach - 0.05f, 0));
                break;
            case "spear":
            {
                // The head is at least 5 cm and leaves at least 30 cm of shaft. At 1.8 m with no
                // head part: a 0.20 m head on a 1.6 m shaft.
                float head_ = Mathf.Clamp((float)Ani(type.HeadPart, 0.20), 0.05f, reach - 0.30f);
                Add(root, new CylinderMesh { TopRadius = 0.015f, BottomRadius = 0.015f, Height = reach - head_ }, haft, new Vector3(0, (reach - head_) / 2, 0));
                // A cone with its point up: TopRadius 0.
                Add(root, new CylinderMesh { TopRadius = 0.0f, BottomRadius = 0.025f, Height = head_ }, head, new Vector3(0, reach - head_ / 2, 0));
                break;
            }
            case "pick":
                Add(root, new CylinderMesh { TopRadius = 0.018f, BottomRadius = 0.018f, Height = reach }, haft, new Vector3(0, reach / 2, 0));
                // Across the grip, not along it, and no thicker than the band that
                // holds it: this swings up the man's body, and a block the width of a
                // pick stuck out every way at once.
                Add(root, new BoxMesh { Size = new Vector3(0.35f, 0.035f, 0.03f) }, head, new Vector3(0, reach - 0.03f, 0));
                break;
            case "shovel":
                // The haft ends where the 26 cm blade begins; the blade is centred 13 cm below
                // reach, so it spans reach − 0.26 to reach.
                Add(root, new CylinderMesh { TopRadius = 0.018f, BottomRadius = 0.018f, Height = reach - 0.26f }, haft, new Vector3(0, (reach - 0.26f) / 2, 0));
                Add(root, new BoxMesh { Size = new Vector3(0.22f, 0.26f, 0.015f) }, head, new Vector3(0, reach - 0.13f, 0));
                break;
            case "hammer":
                Add(root, new CylinderMesh { TopRadius = 0.014f, BottomRadius = 0.014f, Height = reach }, haft, new Vector3(0, reach / 2, 0));
                Add(root, new BoxMesh { Size = new Vector3(0.12f, 0.035f, 0.035f) }, head, new Vector3(0.02f, reach - 0.02f, 0));
                break;
            case "auger":
                // The whole shaft is the bit, so it takes the head's material, and the
                // cross-handle takes the handle's.
                Add(root, new CylinderMesh { TopRadius = 0.012f, BottomRadius = 0.012f, Height = reach }, head, new Vector3(0, reach / 2, 0));
                Add(root, new BoxMesh { Size = new Vector3(0.40f, 0.03f, 0.03f) }, haft, new Vector3(0, reach, 0)); // a 40 cm earth auger's cross-handle
                break;
            case "spectrometer":
                // The device ignores materials and reach. Its grip spans 0 to 0.13 m and its body
                // 0.125 to 0.275 m.
                Add(root, new BoxMesh { Size = new Vector3(0.035f, 0.13f, 0.03f) }, new StandardMaterial3D { AlbedoColor = new Color("#2A2926"), Roughness = 0.6f }, new Vector3(0, 0.065f, 0));
                Add(root, new BoxMesh { Size = new Vector3(0.12f, 0.15f, 0.04f) }, new StandardMaterial3D { AlbedoColor = new Color("#3A3833"), Roughness = 0.6f }, new Vector3(0, 0.20f, 0));
                // The screen set into the device's face: dark and not self-lit, named so it
                // can be found and drawn on.
                var axe = new MeshInstance3D { Name = ScreenName, Mesh = new BoxMesh { Size = new Vector3(0.095f, 0.06f, 0.004f) }, MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color("#0B0D0E"), Roughness = 0.3f }, Position = new Vector3(0, 0.235f, 0.021f), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
                root.AddChild(axe);
                break;
            default:
                // The root never entered the tree, so it is freed here rather than left behind. A
                // kind with no case has no model.
                root.Free();
                return null;
        }
        return root;
    }

    /// <summary>A knapped stone held bare: a prism sized by its shape — a chopper, a flake,
    /// or anything else as a narrow point — lifted off the grip.</summary>
    static Node3D Knapped(ItemType part, Material look)
    {
        var root = new Node3D { Name = "Held" };
        var (size, offset) = part.Shape switch
        {
            "chopper" => (new Vector3(0.09f, 0.12f, 0.036f), 0.10f),
            "flake" => (new Vector3(0.05f, 0.07f, 0.010f), 0.08f),
            _ => (new Vector3(0.04f, 0.14f, 0.010f), 0.10f),
        };
        Add(root, new PrismMesh { Size = size }, look, new Vector3(0, offset, 0));
        return root;
    }

    /// <summary>
    /// Every piece casts no shadow.
    /// </summary>
    static void Add(Node3D root, Mesh mesh, Material look, Vector3 position) => root.AddChild(
        new MeshInstance3D { Mesh = mesh, MaterialOverride = look, Position = position, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
}
