using System;
using Godot;

namespace Brarato.Client;

internal static partial class StationModels
{
    /// <summary>
    /// The tool bench: a split-log top on four round legs, a vice at the front,
    /// a back rack with a cord strung between pegs, and stones and chips
    /// dressing the top.
    /// </summary>
    private static StationModel ToolBench()
    {
        // The top spans y 0.405..0.45, and the plate (0.4515 ± 0.0015) and block (0.458 ± 0.008)
        // rest at 0.45. The legs splay: tops at (±0.17, ±0.10), feet at (±0.205, ±0.135), both
        // shifted +0.01 in z with the top.
        var body = new ModelKit();
        // split-log top with its bark edge and end grain
        body.Box(ModelMaterials.Wood, V(0.48F, 0.045F, 0.32F), V(0F, 0.4275F, 0.01F));
        body.Cylinder(ModelMaterials.Wood, 0.16F, 0.48F, V(0F, 0.4F, 0.01F),
            V(0F, 0F, 90F), null, 14, V(0.28F, 1F, 1F));
        body.Box(ModelMaterials.Bark, V(0.48F, 0.065F, 0.02F),
            V(0F, 0.412F, -0.152F));
        // At ±0.2405, half the 0.48 top plus half the 0.004 thickness, the end grain sits flush on
        // each end.
        body.Box(ModelMaterials.EndGrain, V(0.004F, 0.045F, 0.32F),
            V(-0.2405F, 0.4275F, 0.01F));
        body.Box(ModelMaterials.EndGrain, V(0.004F, 0.045F, 0.32F),
            V(0.2405F, 0.4275F, 0.01F));
        // four round legs
        foreach ((int dx, int dz) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
            body.Rod(ModelMaterials.UprightWood,
                V(dx * 0.17F, 0.38F, dz * 0.10F + 0.010F),
                V(dx * 0.205F, 0F, dz * 0.135F + 0.010F), 0.03F);
        // lower cross-rails
        body.Rod(ModelMaterials.Wood, V(-0.194F, 0.12F, -0.114F),
            V(-0.194F, 0.12F, 0.134F), 0.015F);
        body.Rod(ModelMaterials.Wood, V(0.194F, 0.12F, -0.114F),
            V(0.194F, 0.12F, 0.134F), 0.015F);
        // lower shelf and two bark logs on it
        body.Box(ModelMaterials.Planks, V(0.38F, 0.02F, 0.22F), V(0F, 0.14F, 0.01F));
        body.Cylinder(ModelMaterials.Bark, 0.035F, 0.15F,
            V(-0.08F, 0.185F, -0.03F), V(0F, 0F, 90F));
        body.Cylinder(ModelMaterials.Bark, 0.032F, 0.14F,
            V(0.07F, 0.182F, 0.05F), V(0F, 20F, 90F));
        // vice: jaw, screw and a round handle out the front
        body.Box(ModelMaterials.Wood, V(0.08F, 0.30F, 0.035F),
            V(0.17F, 0.29F, 0.195F));
        body.Rod(ModelMaterials.Wood, V(0.17F, 0.39F, 0.12F),
            V(0.17F, 0.39F, 0.245F), 0.016F);
        body.Rod(ModelMaterials.DarkWood, V(0.10F, 0.39F, 0.235F),
            V(0.24F, 0.39F, 0.235F), 0.009F);
        body.Sphere(ModelMaterials.DarkWood, 0.016F, V(0.10F, 0.39F, 0.235F));
        body.Sphere(ModelMaterials.DarkWood, 0.016F, V(0.24F, 0.39F, 0.235F));
        body.Rod(ModelMaterials.Wood, V(0.17F, 0.16F, 0.18F),
            V(0.18F, 0.16F, 0.13F), 0.012F);
        // mallet and tools lying on the top
        body.Cylinder(ModelMaterials.DarkWood, 0.03F, 0.09F,
            V(-0.13F, 0.48F, 0.06F), V(0F, 0F, 90F));
        body.Rod(ModelMaterials.Wood, V(-0.13F, 0.468F, 0.04F),
            V(-0.12F, 0.461F, -0.09F), 0.011F);
        body.Rod(ModelMaterials.Wood, V(0F, 0.459F, 0.02F),
            V(0.03F, 0.459F, 0.085F), 0.009F);
        body.Rod(ModelMaterials.DarkIron, V(0.03F, 0.456F, 0.085F),
            V(0.05F, 0.455F, 0.13F), 0.006F, 8, 0.003F);
        // a metal plate and a wooden block
        body.Box(ModelMaterials.GreyMetal, V(0.15F, 0.003F, 0.05F),
            V(0.09F, 0.4515F, -0.07F), V(0F, 10F, 0F));
        body.Box(ModelMaterials.Wood, V(0.05F, 0.016F, 0.045F),
            V(-0.01F, 0.458F, -0.083F), V(0F, 10F, 0F));

        // The posts are 0.43 tall centred at 0.665, so they span 0.45..0.88, standing on the top's
        // surface. The rail at 0.845..0.875 lies within them.
        var upper = new ModelKit();
        upper.Box(ModelMaterials.UprightWood, V(0.03F, 0.43F, 0.03F),
            V(-0.2F, 0.665F, -0.135F));
        upper.Box(ModelMaterials.UprightWood, V(0.03F, 0.43F, 0.03F),
            V(0.2F, 0.665F, -0.135F));
        upper.Box(ModelMaterials.Wood, V(0.44F, 0.03F, 0.03F),
            V(0F, 0.86F, -0.135F));
        foreach (float dx in new[] { -0.12F, 0F, 0.12F })
            upper.Rod(ModelMaterials.DarkWood, V(dx, 0.83F, -0.12F),
                V(dx, 0.83F, -0.085F), 0.006F);
        upper.Box(ModelMaterials.GreyMetal, V(0.16F, 0.07F, 0.003F),
            V(-0.10F, 0.740F, -0.100F));
        upper.Box(ModelMaterials.Wood, V(0.045F, LeafFront, 0.016F),
            V(-0.005F, 0.765F, -0.100F));
        // a bow strung with a cord between its ends
        upper.Pipe(ModelMaterials.DarkWood,
            new[] { V(-0.05F, 0.800F, -0.095F), V(0F, 0.775F, -0.095F),
                V(0.05F, 0.800F, -0.095F) }, 0.006F, 8, false);
        // The cord's endpoints are the bow's two end points, so it spans the tips.
        upper.Rod(ModelMaterials.Cord, V(-0.05F, 0.800F, -0.095F),
            V(0.05F, 0.800F, -0.095F), 0.0025F);
        upper.Rod(ModelMaterials.Wood, V(0.01F, 0.810F, -0.090F),
            V(0.01F, 0.700F, -0.090F), 0.006F);
        upper.Ring(ModelMaterials.Cord, 0.04F, 0.012F,
            V(0.12F, 0.79F, -0.095F), V(90F, 0F, 0F));

        // pebbles and chips dressing the top
        var dressing = new ModelKit();
        // Dressing heights start at y 0: each piece's centre is half its height (chip 0.008 tall
        // at 0.004). The pieces rest on whatever plane the dressing mesh is drawn at, not at
        // bench-top height.
        dressing.Sphere(ModelMaterials.Pebble, 0.05F, V(0.03F, 0.035F, 0.04F),
            V(1F, 0.7F, 0.85F));
        dressing.Box(ModelMaterials.Pebble, V(0.08F, 0.04F, 0.05F),
            V(-0.09F, 0.02F, 0.05F), V(0F, 15F, 0F));
        dressing.Box(ModelMaterials.Chips, V(0.03F, 0.008F, 0.02F),
            V(-0.08F, 0.004F, -0.04F), V(0F, 30F, 0F));
        dressing.Box(ModelMaterials.Chips, V(0.025F, 0.007F, 0.018F),
            V(-0.01F, 0.0035F, 0.12F), V(0F, 70F, 0F));
        dressing.Box(ModelMaterials.Chips, V(0.02F, 0.006F, 0.016F),
            V(0.1F, 0.003F, -0.08F), V(0F, -20F, 0F));
        return new StationModel
        {
            Body = body.Build(),
            Upper = upper.Build(),
            Dressing = dressing.Build(),
            Partner = StationPartner.LaidStone
        };
    }

    /// <summary>
    /// The furnace: a banked stone block with an iron hoop-band, an arched
    /// stoke hole with a grate door and a gauge above it, a hatch on one side
    /// and a leather bellows on the other. The coals glow in the fire mesh;
    /// an iron chimney stands in the dressing.
    /// </summary>
    private static StationModel Furnace()
    {
        // ---- stone banks --------------------------------------------------
        var body = new ModelKit();
        // The banks narrow from 0.48 at y 0.05 to 0.44 at 0.47, so each face leans in 0.02 over
        // 0.42. atan(0.02/0.42) ≈ 2.73° is the tilt used by every face frame below.
        body.Taper(ModelMaterials.Stone, V2(0.49F, 0.49F),
            V2(0.485F, 0.485F), 0F, 0.05F, 0F, 0F, true);
        body.Taper(ModelMaterials.SootyStone, V2(0.48F, 0.48F),
            V2(0.44F, 0.44F), 0.05F, 0.47F, 0F, 0F, true);
        body.Box(ModelMaterials.Stone,
            V(0.46F, 0.03F, 0.46F), V(0F, 0.485F, 0F));
        // iron hoop-band near the top, riveted on every side
        body.Taper(ModelMaterials.DarkIron, V2(0.458F, 0.458F),
            V2(0.454F, 0.454F), 0.385F, 0.415F, 0F, 0F, true);
        // The rivet row at z 0.2295 stands just off the band, whose half-width at y 0.4 is about
        // 0.228. Turning Frame about Up by 0/90/180/270 repeats the same row on each face.
        foreach (float band in new[] { 0F, 90F, 180F, 270F })
        {
            body.Frame = new Transform3D(
                new Basis(Vector3.Up, Mathf.DegToRad(band)), Vector3.Zero);
            body.Rivets(ModelMaterials.YellowMetal,
                V(-0.19F, 0.400F, 0.2295F), V(0.19F, 0.400F, 0.2295F),
                6, 0.0060F);
        }
        // This is the front-face frame. Running the bank's slope down to y 0 gives a half-width of
        // 0.24 + 0.05·0.02/0.42 ≈ 0.2424, and turning -2.73° about X leans local +Y back with the
        // wall. So local y runs up the face and local z points out of it, and the parts below use
        // a few thousandths of z to stand proud.
        body.Frame = new Transform3D(
            new Basis(Vector3.Right, -Mathf.DegToRad(2.73F)), V(0F, 0F, 0.2424F));
        body.Arch(ModelMaterials.Soot, 0.20F, 0.18F,
            V(0F, 0.050F, 0.0020F), 0.004F);
        // stones set round the arch
        for (int p = 0; p <= 6; p++)
        {
            // Seven stones at 30° steps sit around (0, 0.15) at radius 0.118. Rotating each by ray
            // − 90 lays it along the curve: upright at the two ends, flat at the top (0, 0.268).
            float ray = Mathf.Pi * p / 6F;
            body.Box(ModelMaterials.Stone, V(0.04F, 0.03F, 0.010F),
                V(Mathf.Cos(ray) * 0.118F, 0.15F + Mathf.Sin(ray) * 0.118F, 0.004F),
                V(0F, 0F, Mathf.RadToDeg(ray) - 90F));
        }
        // stones flanking the arch
        body.Box(ModelMaterials.Stone, V(0.030F, 0.10F, 0.010F), V(-0.118F, 0.10F, 0.0040F));
        // The flanking stones span y 0.05..0.15 and meet the ring's end stones at y 0.15.
        body.Box(ModelMaterials.Stone, V(0.030F, 0.10F, 0.010F), V(0.118F, 0.10F, 0.0040F));
        // sill, then the grate door swung open on it
        body.Box(ModelMaterials.Stone, V(0.27F, 0.025F, 0.030F), V(0F, 0.038F, 0.012F));
        // cowl keeps the front-face frame. The door is composed on it, it is restored for the
        // gauge, and the fire kit starts in it.
        Transform3D cowl = body.Frame;
        // cowl * local makes the door inherit the wall's lean, then turns it -58° about its hinge
        // line at local x -0.10. That turn carries the free edge (+X) out towards +Z, away from
        // the wall. The door's parts lie from x 0 (hinge pins) to 0.11 and from y 0 to 0.15.
        body.Frame = cowl * new Transform3D(
            new Basis(Vector3.Up, Mathf.DegToRad(-58F)), V(-0.10F, 0.052F, 0.010F));
        body.Box(ModelMaterials.DarkIron, V(0.11F, 0.012F, 0.008F), V(0.055F, 0.006F, 0F));
        body.Box(ModelMaterials.DarkIron, V(0.11F, 0.012F, 0.008F), V(0.055F, 0.144F, 0F));
        body.Box(ModelMaterials.DarkIron, V(0.012F, 0.15F, 0.008F), V(0.006F, 0.075F, 0F));
        body.Box(ModelMaterials.DarkIron, V(0.012F, 0.15F, 0.008F), V(0.104F, 0.075F, 0F));
        foreach (float dx in new[] { 0.032F, 0.055F, 0.078F })
            body.Box(ModelMaterials.DarkIron, V(0.006F, 0.14F, 0.006F), V(dx, 0.075F, 0F));
        body.Sphere(ModelMaterials.YellowMetal, 0.009F, V(0.095F, 0.075F, 0.012F));
        // the door's hinge pins
        body.Cylinder(ModelMaterials.DarkIron, 0.007F, 0.030F,
            V(0F, 0.030F, 0F), V(0F, 0F, 0F));
        body.Cylinder(ModelMaterials.DarkIron, 0.007F, 0.030F,
            V(0F, 0.120F, 0F), V(0F, 0F, 0F));
        // Restore the plain front frame here, or the gauge would turn with the open door.
        body.Frame = cowl;
        Gauge(body, V(0F, 0.33F, 0.004F), 0.03F, -30F);

        // ---- side hatch and the bellows on the far side --------------------
        body.Frame = new Transform3D(
            new Basis(Vector3.Back, Mathf.DegToRad(2.73F)), V(0.2424F, 0F, 0F));
        // The side frames copy the front one about Vector3.Back. +2.73° leans the +X face's
        // up-axis towards -X, and the mirrored frame below uses -2.73° for the -X face. Both have
        // their origin at the same 0.2424.
        body.Box(ModelMaterials.Soot, V(0.004F, 0.035F, 0.11F),
            V(0.002F, 0.12F, 0.020F));
        body.Box(ModelMaterials.DarkIron, V(0.004F, 0.006F, 0.15F),
            V(0.003F, 0.146F, 0.010F));
        body.Box(ModelMaterials.DarkIron, V(0.004F, 0.006F, 0.15F),
            V(0.003F, 0.094F, 0.010F));
        body.Box(ModelMaterials.DarkIron, V(0.007F, 0.046F, LeafFront),
            V(0.006F, 0.12F, -0.01F));
        body.Rod(ModelMaterials.DarkIron, V(0.008F, 0.12F, -0.03F),
            V(0.012F, 0.19F, -0.06F), 0.005F);
        body.Sphere(ModelMaterials.YellowMetal, 0.010F, V(0.012F, 0.19F, -0.06F));
        body.Frame = new Transform3D(
            new Basis(Vector3.Back, -Mathf.DegToRad(2.73F)), V(-0.2424F, 0F, 0F));
        body.Box(ModelMaterials.Wood, V(0.012F, 0.15F, 0.17F),
            V(-0.034F, 0.23F, -0.04F), V(0F, -8F, 0F));
        body.Box(ModelMaterials.Leather, V(0.024F, 0.13F, 0.15F),
            V(-0.018F, 0.23F, -0.045F), V(0F, -4F, 0F));
        foreach (float dz in new[] { -0.09F, -0.04F, 0.01F })
            body.Box(ModelMaterials.Leather, V(0.028F, 0.136F, 0.006F),
                V(-0.018F, 0.23F, dz), V(0F, -4F, 0F));
        body.Rod(ModelMaterials.DarkIron, V(-0.012F, 0.23F, 0.03F),
            V(0.003F, 0.23F, 0.1F), 0.012F, 8, 0.006F);
        body.Rod(ModelMaterials.DarkWood, V(-0.04F, 0.27F, -0.12F),
            V(-0.045F, 0.27F, -0.19F), 0.008F);
        body.Rod(ModelMaterials.DarkWood, V(-0.016F, 0.19F, -0.12F),
            V(-0.016F, 0.19F, -0.19F), 0.008F);
        body.Frame = Transform3D.Identity;

        // ---- the coals behind the stoke hole -------------------------------
        var fire = new ModelKit { Frame = cowl };
        // Starting in cowl puts the coals in the same tilted frame as the arch. A z spread of only
        // 0.008 keeps the heap flat against the face, and seed 3 fixes its layout.
        fire.Box(ModelMaterials.CoalsCold, V(0.17F, LeafFront, 0.002F),
            V(0F, 0.085F, 0.0045F));
        Coals(fire, V(0F, 0.062F, 0.008F), V2(0.075F, 0.008F), 0.012F, 8, 0.016F, 3);

        // ---- chimney ------------------------------------------------------
        var hood = new ModelKit();
        // The chimney is built upward from y 0. Base 0..0.04, then the stack 0.04..0.14 at radius
        // LeafFront (0.06). The ring at 0.12 has radius 0.062, just outside the stack, and the
        // four stays stand 0.135..0.185 at radius 0.045 under the cap.
        hood.Cylinder(ModelMaterials.DarkIron, 0.085F, 0.040F,
            V(0F, 0.02F, 0F), V(0F, 0F, 0F));
        hood.Cylinder(ModelMaterials.DarkIron, LeafFront, 0.1F,
            V(0F, 0.09F, 0F), V(0F, 0F, 0F));
        hood.Ring(ModelMaterials.YellowMetal, 0.062F, 0.010F,
            V(0F, 0.12F, 0F));
        foreach (float angle in new[] { 0F, 90F, 180F, 270F })
        {
            float rx = Mathf.Cos(Mathf.DegToRad(angle)) * 0.045F;
            float rz = Mathf.Sin(Mathf.DegToRad(angle)) * 0.045F;
            hood.Rod(ModelMaterials.DarkIron, V(rx, 0.135F, rz),
                V(rx, 0.185F, rz), 0.007F);
        }
        hood.Cylinder(ModelMaterials.DarkIron, 0.12F, 0.07F,
            V(0F, 0.215F, 0F), V(0F, 0F, 0F), 0F, 14);

        return new StationModel
        {
            Body = body.Build(),
            Fire = fire.Build(),
            FireLight = V(0F, 0.14F, 0.36F),
            Dressing = hood.Build()
        };
    }

    /// <summary>
    /// The forge: a waist-high stone firebox with an iron-banded hearth, the
    /// bellows on a bench beside it and a water trough in front; the iron
    /// hood above it, and a plate of tools laid out as dressing.
    /// </summary>
    private static StationModel Forge()
    {
        // The firebox spans x -0.125..0.235, z -0.23..0.15 and y 0..0.32. The sooty top covers
        // 0.32..0.36 and overhangs 0.01 each side.
        var body = new ModelKit();
        // stone firebox with its sooty top and iron band
        body.Box(ModelMaterials.Stone, V(0.36F, 0.32F, 0.38F), V(0.055F, 0.160F, -0.040F));
        body.Box(ModelMaterials.SootyStone, V(0.38F, 0.04F, 0.4F),
            V(0.055F, 0.340F, -0.040F));
        // The 0.008 bands hug the slab's edges: front z 0.160..0.168, back -0.248..-0.240, sides x
        // -0.143..-0.135 and 0.245..0.253.
        body.Box(ModelMaterials.DarkIron, V(0.39F, 0.03F, 0.008F),
            V(0.055F, 0.345F, 0.164F));
        body.Box(ModelMaterials.DarkIron, V(0.39F, 0.03F, 0.008F),
            V(0.055F, 0.345F, -0.244F));
        body.Box(ModelMaterials.DarkIron, V(0.008F, 0.03F, 0.41F),
            V(-0.139F, 0.345F, -0.040F));
        body.Box(ModelMaterials.DarkIron, V(0.008F, 0.03F, 0.41F),
            V(0.249F, 0.345F, -0.040F));
        // At z 0.170 the rivets stand just off the front band's outer face at 0.168.
        body.Rivets(ModelMaterials.YellowMetal,
            V(-0.110F, 0.345F, 0.170F), V(0.220F, 0.345F, 0.170F), 5, 0.0060F);
        // The hearth disc and rim are centred at (0.06, -0.05). The hood, chimney, fire coals and
        // UpperSmoke use the same x and z.
        body.Cylinder(ModelMaterials.Soot, 0.11F, 0.006F,
            V(0.06F, 0.362F, -0.05F), V(0F, 0F, 0F), null, 16);
        body.Ring(ModelMaterials.DarkIron, 0.112F, 0.012F,
            V(0.06F, 0.364F, -0.05F), V(0F, 0F, 0F), 20);
        // bellows bench
        body.Box(ModelMaterials.DarkWood, V(0.1F, 0.2F, 0.04F), V(-0.190F, 0.1F, -0.170F));
        body.Box(ModelMaterials.DarkWood, V(0.1F, 0.2F, 0.04F), V(-0.190F, 0.1F, 0.050F));
        body.Box(ModelMaterials.Wood, V(0.11F, 0.015F, 0.34F), V(-0.190F, 0.207F, -0.04F));
        body.Box(ModelMaterials.Wood, V(0.11F, 0.015F, 0.34F), V(-0.190F, 0.290F, -0.045F), V(6F, 0F, 0F));
        // leather body with creases across it
        body.Box(ModelMaterials.Leather, V(0.1F, 0.07F, 0.30F), V(-0.190F, CowlTop, -0.05F));
        // Crease height 0.072 − z·0.06 shrinks towards +Z: 0.081 at z -0.15, 0.0684 at z =
        // LeafFront (0.06). All four lie within the leather's z -0.2..0.1.
        foreach (float z in new[] { -0.150F, -0.080F, -0.010F, LeafFront })
            body.Box(ModelMaterials.Leather, V(0.106F, 0.072F - z * 0.06F, 0.008F),
                V(-0.190F, CowlTop, z));
        // pipe from the bellows into the firebox
        body.Pipe(ModelMaterials.DarkIron,
            new[] { V(-0.190F, CowlTop, 0.120F), V(-0.170F, 0.255F, 0.150F),
                V(-0.140F, 0.265F, 0.120F), V(-0.122F, 0.270F, 0.070F) },
            0.012F, 8, false);
        // tongs hung over the front edge
        body.Rod(ModelMaterials.DarkIron, V(0.19F, 0.365F, 0.150F),
            V(0.19F, 0.345F, 0.172F), 0.005F);
        body.Rod(ModelMaterials.DarkIron, V(0.19F, 0.345F, 0.172F),
            V(0.18F, 0.120F, 0.172F), 0.005F);
        body.Rod(ModelMaterials.DarkIron, V(0.205F, 0.365F, 0.150F),
            V(0.205F, 0.345F, 0.172F), 0.005F);
        body.Rod(ModelMaterials.DarkIron, V(0.205F, 0.345F, 0.172F),
            V(0.215F, 0.120F, 0.172F), 0.005F);
        // stone trough with water in it, and an iron bucket beside it
        body.Box(ModelMaterials.Stone, V(0.2F, 0.13F, 0.015F), V(0.13F, 0.065F, 0.2375F));
        // The long walls' inner faces are at z 0.17 and 0.23, the end walls' at x 0.045 and 0.215.
        // The water, 0.17 × LeafFront (0.06), fills that inside exactly. Its height of 0.01..0.11
        // stays under the 0.13 walls.
        body.Box(ModelMaterials.Stone, V(0.2F, 0.13F, 0.015F), V(0.13F, 0.065F, 0.1625F));
        body.Box(ModelMaterials.Stone, V(0.015F, 0.13F, LeafFront), V(0.0375F, 0.065F, 0.2F));
        body.Box(ModelMaterials.Stone, V(0.015F, 0.13F, LeafFront), V(0.2225F, 0.065F, 0.2F));
        body.Box(ModelMaterials.Water, V(0.17F, 0.1F, LeafFront), V(0.13F, LeafFront, 0.2F));
        // The bucket spans 0..0.09; the coals below heap at its rim, 0.09.
        body.Cylinder(ModelMaterials.DarkIron, 0.045F, 0.09F,
            V(-0.06F, 0.045F, 0.2F), V(0F, 0F, 0F), 0.05F);

        // coals heaped in the bucket
        Coals(body, V(-0.06F, 0.09F, 0.2F), V2(0.03F, 0.03F), 0.005F, 5, 0.014F, 9);
        // the burning coals on the hearth
        var fire = new ModelKit();
        // The burning coals are their own mesh (seed 5, 13 lumps), centred on the hearth just
        // above the disc.
        Coals(fire, V(0.06F, 0.37F, -0.05F), V2(0.085F, 0.085F), 0.020F, 13, 0.024F, 5);

        // ---- hood, chimney and its stays ----------------------------------
        var upper = new ModelKit();
        // Both tapers are centred on (LeafFront, -0.05), the hearth centre. The rim narrows
        // 0.29→0.28 over 0.615..0.645 and the body 0.28→0.09 over 0.64..0.8. The 0.005 overlap
        // closes the seam, and the chimney carries on from 0.8.
        upper.Taper(ModelMaterials.DarkIronSheet,
            V2(LatchY, LatchY), V2(0.09F, 0.09F), 0.64F, 0.8F, LeafFront, -0.05F, false);
        upper.Taper(ModelMaterials.DarkIronSheet,
            V2(0.29F, 0.29F), V2(LatchY, LatchY), 0.615F, 0.645F, LeafFront, -0.05F, false);
        // Rivets run x 0.06 ± 0.12, centred on the hood, at z 0.096, about the hood's front face
        // at that height.
        upper.Rivets(ModelMaterials.YellowMetal,
            V(-0.06F, 0.63F, 0.096F), V(0.18F, 0.63F, 0.096F), 5, 0.0060F);
        // Centred at 0.875 and 0.15 tall, the chimney ends at 0.95, the height given for
        // UpperSmoke.
        upper.Cylinder(ModelMaterials.DarkIron, 0.04F, 0.15F,
            V(LeafFront, 0.875F, -0.05F), V(0F, 0F, 0F));
        upper.Ring(ModelMaterials.YellowMetal, 0.042F, 0.010F,
            V(LeafFront, 0.82F, -0.05F));
        // stays from the firebox up to the hood
        upper.Rod(ModelMaterials.DarkIron, V(-0.05F, 0.36F, -0.2F),
            V(-0.05F, 0.62F, -0.18F), 0.007F);
        // The stays run from the slab top 0.36 to 0.62, just above the hood's lower edge at 0.615.
        upper.Rod(ModelMaterials.DarkIron, V(0.17F, 0.36F, -0.2F),
            V(0.17F, 0.62F, -0.18F), 0.007F);
        // a corner post with a brace and a rail, and a hanging rod
        upper.Rod(ModelMaterials.DarkWood, V(-0.232F, 0F, -0.232F),
            V(-0.232F, 0.63F, -0.232F), 0.012F);
        upper.Rod(ModelMaterials.DarkWood, V(-0.232F, 0.61F, -0.232F),
            V(-0.19F, 0.67F, 0.2F), 0.009F);
        upper.Rod(ModelMaterials.DarkWood, V(-0.23F, 0.67F, 0.2F),
            V(-0.14F, 0.67F, 0.2F), 0.01F);
        upper.Rod(ModelMaterials.DarkIron, V(-0.2F, 0.62F, -0.12F),
            V(-0.19F, 0.305F, -0.12F), 0.003F);

        // ---- a plate with a block, a handle and two rods on it -------------
        var dressing = new ModelKit();
        // The dressing plate rests on y 0 (0..0.025), with its bright face up to 0.0275.
        dressing.Box(ModelMaterials.DarkIron, V(0.34F, 0.025F, 0.16F),
            V(0F, 0.0125F, 0F));
        dressing.Box(ModelMaterials.BrightMetal, V(0.33F, 0.003F, 0.15F),
            V(0F, 0.026F, 0F));
        dressing.Box(ModelMaterials.DarkIron, V(0.035F, 0.035F, 0.09F),
            V(0.05F, 0.045F, 0.02F), V(0F, 25F, 0F));
        dressing.Rod(ModelMaterials.Wood, V(LeafFront, 0.045F, 0.03F),
            V(0.2F, 0.035F, 0.11F), 0.01F);
        dressing.Rod(ModelMaterials.DarkIron, V(-0.15F, 0.031F, -0.04F),
            V(0F, 0.031F, -0.06F), 0.005F);
        dressing.Rod(ModelMaterials.DarkIron, V(-0.15F, 0.031F, -0.02F),
            V(0F, 0.031F, -0.065F), 0.005F);

        return new StationModel
        {
            Body = body.Build(),
            Upper = upper.Build(),
            Fire = fire.Build(),
            FireLight = V(LeafFront, 0.52F, 0.05F),
            Dressing = dressing.Build(),
            UpperSmoke = V(LeafFront, 0.95F, -0.05F),
            Partner = StationPartner.Anvil
        };
    }

    /// <summary>
    /// The anvil block: a round stump bound with two iron hoops, a grey metal
    /// anvil with a bright face and a horn, and a block and handle left across
    /// the face.
    /// </summary>
    private static StationModel Anvil()
    {
        // The stack from the ground up: stump 0..0.22, end grain 0.22..0.224, waist tapers
        // 0.224..0.28 (LatchY) and 0.28..0.33, face block 0.33..0.43, bright face 0.430..0.434.
        // The block left on top is 0.035 tall at 0.452, so it sits on that face.
        var body = new ModelKit();
        body.Cylinder(ModelMaterials.Bark, 0.18F, 0.22F,
            V(0F, 0.11F, 0F), V(0F, 0F, 0F), null, 14);
        body.Cylinder(ModelMaterials.EndGrain, 0.175F, 0.004F,
            V(0F, 0.222F, 0F), V(0F, 0F, 0F), null, 14);
        // iron hoops round the stump
        body.Cylinder(ModelMaterials.DarkIron, 0.184F, 0.025F,
            V(0F, 0.170F, 0F), V(0F, 0F, 0F), null, 14);
        body.Cylinder(ModelMaterials.DarkIron, 0.184F, 0.025F,
            V(0F, 0.040F, 0F), V(0F, 0F, 0F), null, 14);
        // the anvil body: two stacked tapers for the waist, then the face block
        body.Taper(ModelMaterials.GreyMetal,
            V2(0.26F, 0.17F), V2(0.180F, 0.110F), 0.224F, LatchY, 0F, 0F, true);
        body.Taper(ModelMaterials.GreyMetal,
            V2(0.16F, 0.09F), V2(0.130F, 0.080F), LatchY, 0.330F, 0F, 0F, true);
        // The face block spans x -0.15..0.12. The horn below is 0.13 long, centred at 0.185 and
        // turned onto X, so it runs 0.12..0.25 from the block's end.
        body.Box(ModelMaterials.GreyMetal, V(0.27F, 0.1F, 0.12F), V(-0.015F, 0.380F, 0F));
        body.Box(ModelMaterials.BrightMetal, V(0.265F, 0.004F, 0.115F),
            V(-0.015F, 0.432F, 0F));
        // the horn
        body.Cylinder(ModelMaterials.GreyMetal, 0.05F, 0.13F,
            V(0.185F, 0.395F, 0F), V(0F, 0F, -90F), 0.004F);
        // square and round holes in the face
        body.Box(ModelMaterials.Soot, V(0.022F, 0.003F, 0.022F),
            V(-0.11F, 0.4335F, 0F));
        // At 0.432..0.435 the holes stand just proud of the bright face.
        body.Cylinder(ModelMaterials.Soot, 0.007F, 0.003F,
            V(-0.070F, 0.4335F, 0F), V(0F, 0F, 0F), null, 8);
        // block and handle left across the face
        body.Box(ModelMaterials.DarkIron, V(0.035F, 0.035F, 0.09F),
            V(0F, 0.452F, 0.020F), V(0F, 20F, 0F));
        body.Rod(ModelMaterials.Wood, V(0.010F, 0.452F, 0.030F),
            V(0.090F, 0.445F, 0.200F), 0.010F);
        return new StationModel
        {
            Body = body.Build(),
            Partner = StationPartner.Forge
        };
    }

    /// <summary>
    /// The gate, shut or turned open. Its meshes are built once and shared by
    /// both states.
    /// </summary>
    private static StationModel Gate(bool open)
    {
        // Built on the first Gate call, in either state. The shut and open models share these four
        // mesh instances, so a change to any of them shows in both.
        _gate ??= GateParts();
        (ArrayMesh body, ArrayMesh upper, ArrayMesh leaf, ArrayMesh leafTop) = _gate.Value;
        return new StationModel
        {
            Body = body,
            Upper = upper,
            Leaf = leaf,
            LeafTop = leafTop,
            Hinge = GateHinge,
            // 90 degrees is the open leaf, turned about the hinge post
            LeafTurn = open ? 90F : 0F,
            Partner = StationPartner.Gate
        };
    }

    /// <summary>
    /// The gate's parts: the hinge post with its strap, the cap on the post,
    /// the tarred timber leaf with its rails, diagonal and straps, and the
    /// latch.
    /// </summary>
    private static (ArrayMesh, ArrayMesh, ArrayMesh, ArrayMesh) GateParts()
    {
        // hinge post and its strap
        var body = new ModelKit();
        // The post is LeafFront (0.06) square, centred at (-0.218, 0.22), 0..0.5 tall. Its faces
        // at x -0.188 and z 0.19 are GateHinge's x and z: the corner the leaf turns about.
        body.Box(ModelMaterials.UprightTarredTimber, V(LeafFront, 0.50F, LeafFront),
            V(-0.2180F, CowlTop, 0.2200F));
        body.Box(ModelMaterials.DarkIron, V(0.035F, 0.03F, 0.006F),
            V(-0.208F, StrapY, 0.187F));

        // the cap on top of the post
        var brace = new ModelKit();
        // The cap is centred on the post and sits on its top, 0.5..0.535. It is its own mesh and
        // becomes Upper.
        brace.Taper(ModelMaterials.TarredTimber, V2(0.07F, 0.07F), V2(0.016F, 0.016F),
            0.500F, 0.535F, -0.2180F, 0.2200F, true);

        // The leaf is laid out from the hinge at local x 0, z 0. Stiles span x 0.004..0.064 and
        // 0.373..0.433, and z 0.01..0.06. The straps at 0.0625 (0.06..0.065) lie on the front
        // face, with rivets at 0.066 just off them.
        var leaf = new ModelKit();
        // two stiles, the bottom and top rails, and three uprights
        leaf.Box(ModelMaterials.UprightTarredTimber, V(LeafFront, 0.50F, 0.05F),
            V(0.034F, CowlTop, 0.0350F));
        leaf.Box(ModelMaterials.UprightTarredTimber, V(LeafFront, 0.50F, 0.05F),
            V(0.403F, CowlTop, 0.0350F));
        // The 0.309 rails centred at 0.2185 fill exactly between the stiles' inner faces, 0.064
        // and 0.373. Bottom rail 0..0.045, top 0.455..0.5, level with the stile tops. The opening
        // is 0.309 × 0.41, whose diagonal is √(0.309² + 0.41²) ≈ 0.513 at atan(0.41/0.309) ≈ 53°,
        // so the brace runs corner to corner.
        leaf.Box(ModelMaterials.TarredTimber, V(0.309F, 0.045F, 0.05F),
            V(0.2185F, 0.0225F, 0.0350F));
        leaf.Box(ModelMaterials.TarredTimber, V(0.309F, 0.045F, 0.05F),
            V(0.2185F, StrapY, 0.0350F));
        // The uprights are 0.41 tall centred at 0.25, spanning 0.045..0.455 rail to rail, spaced
        // 0.086 about the middle, 0.2185.
        foreach (float sx in new[] { 0.1325F, 0.2185F, 0.3045F })
            leaf.Box(ModelMaterials.UprightTarredTimber, V(0.035F, 0.410F, 0.020F),
                V(sx, CowlTop, 0.0350F));
        // the diagonal
        leaf.Box(ModelMaterials.TarredTimber, V(0.5130F, 0.040F, 0.015F),
            V(0.2185F, CowlTop, 0.0500F), V(0F, 0F, 53F));
        // hinge pin and strap
        leaf.Cylinder(ModelMaterials.DarkIron, 0.011F, 0.040F,
            V(0F, StrapY, 0F));
        leaf.Box(ModelMaterials.DarkIron, V(0.13F, 0.028F, 0.005F),
            V(LeafFront, StrapY, 0.0625F));
        // second strap, its round end and rivets
        leaf.Box(ModelMaterials.DarkIron, V(0.15F, 0.020F, 0.005F),
            V(0.195F, StrapY, 0.0625F));
        leaf.Cylinder(ModelMaterials.DarkIron, 0.012F, 0.005F,
            V(0.27F, StrapY, 0.0625F), V(90F, 0F, 0F));
        leaf.Rivets(ModelMaterials.DarkIron,
            V(0.05F, StrapY, 0.0660F), V(CowlTop, StrapY, 0.0660F), 3, 0.0050F);

        // latch: bar, knob, keeper and ring
        var leafTop = new ModelKit();
        // The latch bar spans x 0.38..0.432 across the far stile (0.373..0.433). The latch is its
        // own mesh and becomes LeafTop.
        leafTop.Box(ModelMaterials.DarkIron, V(0.052F, 0.016F, 0.005F),
            V(0.406F, LatchY, 0.0625F));
        leafTop.Sphere(ModelMaterials.DarkIron, 0.008F, V(0.386F, LatchY, 0.0660F),
            null, default, 6);
        leafTop.Box(ModelMaterials.DarkIron, V(0.010F, 0.032F, 0.010F),
            V(0.424F, LatchY, 0.0650F));
        leafTop.Ring(ModelMaterials.DarkIron, 0.016F, 0.004F,
            V(0.386F, 0.254F, 0.0670F), V(90F, 0F, 0F));

        // The order body, cap, leaf, latch must match the deconstruction in Gate: body, upper,
        // leaf, leafTop.
        return (body.Build(), brace.Build(), leaf.Build(), leafTop.Build());
    }

    /// <summary>
    /// The deposit box: an enamelled case on a dark plinth with brass corners
    /// and rails, a hooded roof, a glowing slot and ring on each face, and a
    /// lit glass ball held on brass pipes above the hood.
    /// </summary>
    private static StationModel DepositBox()
    {
        var body = new ModelKit();
        // plinth and case, brass corners and rails
        body.Box(ModelMaterials.DarkPlinth, V(1.00F, 0.10F, 1.00F),
            BoxMiddle + V(0F, 0.050F, 0F));
        body.Box(ModelMaterials.BlueEnamel, V(0.90F, 1.10F, 0.90F),
            BoxMiddle + V(0F, 0.65F, 0F));
        // The corner posts stand 0.015 out from the case's 0.45 half-width (0.43 + 0.035). The
        // 0.92 rails stand 0.01 out.
        foreach ((int cx, int cz) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
            body.Box(ModelMaterials.YellowMetal, V(0.07F, 1.1F, 0.07F),
                BoxMiddle + V(cx * 0.43F, 0.65F, cz * 0.43F));
        foreach (float rail in new[] { 0.22F, 0.60F, 1.08F })
            body.Box(ModelMaterials.YellowMetal, V(0.92F, 0.05F, 0.92F),
                BoxMiddle + V(0F, rail, 0F));
        body.Box(ModelMaterials.YellowMetal, V(0.96F, 0.04F, 0.96F),
            BoxMiddle + V(0F, 1.22F, 0F));
        body.Taper(ModelMaterials.BlueEnamel, V2(0.92F, 0.92F),
            V2(0.40F, 0.40F), 1.24F, 1.36F, BoxMiddle.X, BoxMiddle.Z,
            true);              // hood
        body.Box(ModelMaterials.YellowMetal, V(0.42F, 0.025F, 0.42F),
            BoxMiddle + V(0F, 1.370F, 0F));
        body.Cylinder(ModelMaterials.YellowMetal, 0.05F, 0.03F,
            BoxMiddle + V(0F, 1.395F, 0F));

        // each face: rivet rows, the slot plate and its glow, a handle plate,
        // and a glowing ring with a plus sign
        for (int i = 0; i < 4; i++)
        {
            // The frame's origin already holds BoxMiddle, so positions inside the loop leave it
            // out. Turning by i·90° puts the same face detail on all four sides of the 0.45 case
            // face.
            body.Frame = new Transform3D(
                new Basis(Vector3.Up, i * Mathf.Pi / 2F), BoxMiddle);
            // Rivets at z 0.462 stand just off the rail face at 0.46, seven across ±0.36.
            foreach (float rail in new[] { 0.22F, 0.60F, 1.08F })
                body.Rivets(ModelMaterials.DarkIron,
                    V(-0.360F, rail, 0.462F), V(0.360F, rail, 0.462F), 7, 0.0090F);
            // The layers step outward: brass plate z 0.449..0.461, soot slot 0.460..0.464, glow
            // 0.463..0.467, each in front of the one before.
            body.Box(ModelMaterials.YellowMetal, V(0.360F, 0.08F, 0.012F),
                V(0F, 0.800F, 0.455F));
            body.Box(ModelMaterials.Soot, V(0.300F, 0.035F, 0.004F),
                V(0F, 0.800F, 0.462F));
            body.Box(ModelMaterials.SlotGlow, V(0.26F, 0.012F, 0.004F),
                V(0F, 0.800F, 0.465F));
            body.Box(ModelMaterials.YellowMetal, V(0.14F, 0.05F, 0.01F),
                V(0F, 0.700F, 0.452F));
            body.Rivets(ModelMaterials.DarkIron,
                V(-0.05F, 0.700F, 0.458F), V(0.05F, 0.700F, 0.458F), 2, 0.006F);
            body.Ring(ModelMaterials.SlotGlow, 0.100F, 0.016F,
                V(0F, 0.96F, 0.457F), V(90F, 0F, 0F), 24);
            // With radius 1, the scale vector alone sets each bar's size. The two bars cross at
            // right angles inside the 0.1 ring to make the plus.
            body.Sphere(ModelMaterials.SlotGlow, 1F,
                V(0F, 0.96F, 0.457F), V(0.022F, 0.090F, 0.006F), default, 4);
            body.Sphere(ModelMaterials.SlotGlow, 1F,
                V(0F, 0.96F, 0.457F), V(0.090F, 0.022F, 0.006F), default, 4);
        }
        // This reset is needed: the parts below add BoxMiddle themselves. Left in place, the frame
        // would add it twice and keep the last face's 270° turn.
        body.Frame = Transform3D.Identity;

        // four brass pipes holding a glowing glass ball above the hood
        foreach (float rb in new[] { 45F, 135F, 225F, 315F })
        {
            // Each pipe starts at half radius (0.035) on the knob at 1.4, bows out to 0.07 at
            // 1.43, and comes in to 0.056 at 1.48. The glass's half-width 0.03 above its 1.45
            // centre is √(0.066² − 0.03²) ≈ 0.059, so the pipe ends hug the ball.
            float rx = Mathf.Cos(Mathf.DegToRad(rb)) * 0.070F;
            float rz = Mathf.Sin(Mathf.DegToRad(rb)) * 0.070F;
            body.Pipe(ModelMaterials.YellowMetal,
                new[] { BoxMiddle + V(rx * 0.5F, 1.400F, rz * 0.5F),
                    BoxMiddle + V(rx, 1.430F, rz),
                    BoxMiddle + V(rx * 0.8F, 1.480F, rz * 0.8F) }, 0.008F, 8, false);
        }
        // The glow sphere (0.06) sits inside the glass shell (0.066).
        body.Sphere(ModelMaterials.SphereGlow, 0.06F,
            BoxMiddle + V(0F, 1.450F, 0F), null, default, 14);
        body.Sphere(ModelMaterials.Glass, 0.066F,
            BoxMiddle + V(0F, 1.450F, 0F), null, default, 14);
        return new StationModel
        {
            Body = body.Build(),
            Partner = StationPartner.Fixed,
            Light = new ModelLight(BoxMiddle + V(0F, 1.45F, 0F),
                new Color("#FFD58A"), 8F, 1.4F),
            Range = 260F
        };
    }

    /// <summary>
    /// The market counter: a planked counter with a valance on both long
    /// sides. The goods stand as one mesh per kind.
    /// </summary>
    private static StationModel MarketCounter()
    {
        // one mesh per kind of goods on the counter
        ArrayMesh OreCrate()
        {
            var kit = new ModelKit();
            kit.Box(ModelMaterials.Planks, V(0.26F, 0.100F, 0.20F),
                V(-0.05F, 0.55F, 0F));
            // With a fixed seed the crate's layout never changes. Each lump draws its radius, x, z
            // and yaw in that order.
            var rng = new Random(21);
            for (int i = 0; i < 9; i++)
                kit.Sphere(ModelMaterials.Ore,
                    0.030F + rng.NextSingle() * 0.012F,
                    V(-0.15F + rng.NextSingle() * 0.2F, 0.610F,
                        -0.07F + rng.NextSingle() * 0.14F),
                    V(1F, 0.8F, 0.9F), V(0F, rng.NextSingle() * 180F, 0F), 6);
            kit.Sphere(ModelMaterials.Ore, 0.035F,
                V(0.150F, 0.530F, 0.05F), V(1F, 0.75F, 0.9F), default, 6);
            return kit.Build();
        }
        ArrayMesh SackPair()
        {
            var kit = new ModelKit();
            kit.Sphere(ModelMaterials.Burlap, 0.090F,
                V(-0.08F, 0.600F, 0F), V(1F, 1.15F, 0.9F));
            kit.Sphere(ModelMaterials.Burlap, 0.080F,
                V(0.11F, 0.580F, 0.03F), V(1F, 1.05F, 0.95F), V(0F, 30F, 8F));
            // the ties and the gathered necks
            kit.Cylinder(ModelMaterials.Cord, 0.030F, 0.030F,
                V(-0.080F, 0.710F, 0F), V(0F, 0F, 0F), null, 8);
            kit.Cylinder(ModelMaterials.Burlap, 0.025F, 0.040F,
                V(-0.080F, 0.740F, 0F), V(0F, 0F, 0F), 0.040F, 8);
            kit.Cylinder(ModelMaterials.Cord, 0.026F, 0.025F,
                V(0.11F, 0.680F, 0.03F), V(0F, 0F, 0F), null, 8);
            return kit.Build();
        }
        ArrayMesh ClothBolts()
        {
            var kit = new ModelKit();
            kit.Cylinder(ModelMaterials.RedCloth, 0.045F, 0.360F,
                V(0F, 0.545F, -0.08F), V(0F, 0F, 90F));
            kit.Cylinder(ModelMaterials.TealCloth, 0.045F, 0.340F,
                V(0F, 0.545F, 0.02F), V(0F, 4F, 90F));
            kit.Cylinder(ModelMaterials.SaffronCloth, 0.042F, 0.320F,
                V(0F, 0.625F, -0.03F), V(0F, -3F, 90F));
            kit.Box(ModelMaterials.PlumCloth, V(0.14F, 0.030F, 0.100F),
                V(0.14F, 0.515F, 0.12F));
            return kit.Build();
        }
        ArrayMesh JarRow()
        {
            var kit = new ModelKit();
            foreach ((float x, float z, StandardMaterial3D fill, float h) in new[] {
                (-0.14F, 0F, ModelMaterials.Amber, 0.13F),
                (0F, 0.04F, ModelMaterials.BlueGreen, 0.16F),
                (0.13F, -0.03F, ModelMaterials.Amber, 0.10F) })
            {
                // A jar of height h has fill 0.5..0.5+0.7h, glass 0.5..0.5+h, and the cork
                // starting 0.0005 under the rim. For h 0.13: fill to 0.591, glass to 0.63, cork
                // 0.6295..0.6545.
                kit.Cylinder(fill, 0.042F, h * 0.7F,
                    V(x, 0.500F + h * 0.35F, z));
                kit.Cylinder(ModelMaterials.Glass, 0.05F, h,
                    V(x, 0.500F + h / 2F, z));
                kit.Cylinder(ModelMaterials.Cork, 0.036F, 0.025F,
                    V(x, 0.512F + h, z), V(0F, 0F, 0F), null, 10);
            }
            return kit.Build();
        }
        ArrayMesh Scales()
        {
            var kit = new ModelKit();
            kit.Box(ModelMaterials.DarkWood, V(0.20F, 0.025F, 0.10F),
                V(0F, 0.5125F, 0F));
            kit.Rod(ModelMaterials.YellowMetal, V(0F, 0.525F, 0F),
                V(0F, 0.780F, 0F), 0.008F);
            kit.Rod(ModelMaterials.YellowMetal, V(-0.150F, 0.770F, 0F),
                V(0.150F, 0.790F, 0F), 0.006F);
            foreach ((float sx, float ty) in new[] { (-0.150F, 0.770F), (0.150F, 0.790F) })
            {
                // The beam ends sit at different heights (0.77 left, 0.79 right). Each pan hangs
                // 0.145 below its end on two wires splayed 0.03 either way.
                kit.Rod(ModelMaterials.YellowMetal, V(sx, ty, 0F),
                    V(sx - 0.030F, ty - 0.14F, 0F), 0.002F);
                kit.Rod(ModelMaterials.YellowMetal, V(sx, ty, 0F),
                    V(sx + 0.030F, ty - 0.14F, 0F), 0.002F);
                kit.Cylinder(ModelMaterials.YellowMetal, 0.050F, 0.008F,
                    V(sx, ty - 0.145F, 0F), V(0F, 0F, 0F), null, 14);
            }
            kit.Cylinder(ModelMaterials.GreyMetal, 0.018F, 0.030F,
                V(0.15F, 0.675F, 0F), V(0F, 0F, 0F), null, 8);
            // A weight of radius j is 1.6j tall and centred 0.8j up, so its base is at 0.5. For j
            // 0.022: 0.0352 tall, centred at 0.5176.
            foreach ((float dx, float j) in new[] { (LeafFront, 0.022F), (0.11F, 0.017F), (0.15F, 0.013F) })
                kit.Cylinder(ModelMaterials.YellowMetal, j, j * 1.6F,
                    V(dx, 0.500F + j * 0.8F, 0.090F), V(0F, 0F, 0F), null, 10);
            return kit.Build();
        }
        ArrayMesh BasketOf(StandardMaterial3D what, float size)
        {
            var kit = new ModelKit();
            kit.Cylinder(ModelMaterials.Wicker, 0.12F, 0.09F,
                V(0F, 0.545F, 0F), V(0F, 0F, 0F), 0.14F, 14);
            kit.Ring(ModelMaterials.Wicker, 0.14F, 0.014F,
                V(0F, 0.59F, 0F), V(0F, 0F, 0F), 18);
            kit.Pipe(ModelMaterials.Wicker,
                new[] { V(-0.13F, 0.59F, 0F), V(-0.09F, 0.72F, 0F),
                    V(0F, 0.76F, 0F), V(0.09F, 0.72F, 0F), V(0.13F, 0.59F, 0F) },
                0.008F, 8, false);
            // The seed follows the material: 31 for Berries, 37 for any other, so the two baskets
            // differ and one material always gives the same heap. Only CapGlow lumps are
            // flattened, to 0.55 height.
            var rng = new Random(what == ModelMaterials.Berries ? 31 : 37);
            for (int i = 0; i < 16; i++)
            {
                float ang = rng.NextSingle() * Mathf.Tau;
                // The square root spreads lumps evenly within radius 0.11. Height 0.595 + (0.11 −
                // rad)·CowlTop (0.25) domes the heap from 0.595 at the rim to 0.6225 in the
                // middle.
                float rad = Mathf.Sqrt(rng.NextSingle()) * 0.11F;
                kit.Sphere(what, size * (0.8F + rng.NextSingle() * 0.4F),
                    V(Mathf.Cos(ang) * rad, 0.595F + (0.11F - rad) * CowlTop,
                        Mathf.Sin(ang) * rad),
                    what == ModelMaterials.CapGlow ? new Vector3(1F, 0.55F, 1F) : null,
                    default, 6);
            }
            return kit.Build();
        }
        ArrayMesh WireCoils()
        {
            var kit = new ModelKit();
            kit.Ring(ModelMaterials.ReddishMetal, 0.070F, 0.030F,
                V(-0.1F, 0.5150F, 0F), V(0F, 0F, 0F), 18);
            kit.Ring(ModelMaterials.ReddishMetal, 0.065F, 0.028F,
                V(-0.1F, 0.543F, 0F), V(0F, 30F, 0F), 18);
            kit.Ring(ModelMaterials.ReddishMetal, LeafFront, 0.024F,
                V(0.1F, 0.512F, 0.02F), V(0F, 0F, 0F), 18);
            kit.Cylinder(ModelMaterials.DarkWood, 0.045F, 0.100F,
                V(0.1F, 0.550F, -0.1F), V(0F, 0F, 90F), null, 10);
            kit.Cylinder(ModelMaterials.ReddishMetal, 0.035F, 0.07F,
                V(0.1F, 0.550F, -0.1F), V(0F, 0F, 90F), null, 12);
            return kit.Build();
        }
        ArrayMesh ToolHeads()
        {
            var kit = new ModelKit();
            // tool heads laid out on a leather mat
            kit.Box(ModelMaterials.Leather, V(0.38F, 0.006F, 0.30F),
                V(0F, 0.5030F, 0F));
            kit.Box(ModelMaterials.DarkIron, V(0.080F, 0.035F, 0.035F),
                V(-0.110F, 0.5240F, -0.060F), V(0F, 20F, 0F));
            kit.Taper(ModelMaterials.DarkIron,
                V2(0.030F, 0.100F), V2(0.006F, 0.120F), 0.506F, 0.536F,
                LeafFront, -0.070F, true);
            kit.Box(ModelMaterials.GreyMetal, V(0.13F, 0.012F, 0.016F),
                V(-0.040F, 0.5120F, 0.070F), V(0F, -15F, 0F));
            kit.Box(ModelMaterials.GreyMetal, V(0.11F, 0.012F, 0.014F),
                V(0.100F, 0.512F, 0.080F), V(0F, 25F, 0F));
            kit.Box(ModelMaterials.DarkIron, V(0.05F, 0.050F, 0.05F),
                V(0.130F, 0.5310F, -0.020F), V(0F, 40F, 0F));
            return kit.Build();
        }
        // The top spans 0.46..0.50. Each goods mesh uses the same coordinates with its base at y
        // 0.5 (crate from 0.5, mat 0.5..0.506, jars from 0.5), so the goods sit on the counter
        // when drawn with the body.
        var body = new ModelKit();
        // counter: base, planked front and top
        body.Box(ModelMaterials.DarkWood, V(0.50F, 0.04F, 0.44F),
            V(0F, 0.020F, 0F));
        body.Box(ModelMaterials.Planks, V(0.49F, 0.40F, 0.4F),
            V(0F, 0.240F, 0F));
        body.Box(ModelMaterials.Wood, V(0.50F, 0.04F, 0.48F),
            V(0F, 0.480F, 0F));
        // sz -1 and 1 are the two long sides. The valance at ±0.244 (0.242..0.246) hangs just
        // outside the top's edge at 0.24.
        foreach (int sz in new[] { -1, 1 })
        {
            body.Box(ModelMaterials.DarkWood, V(0.50F, 0.020F, 0.020F),
                V(0F, 0.450F, sz * 0.235F));
            body.Box(ModelMaterials.Valance, V(0.50F, 0.120F, 0.004F),
                V(0F, 0.380F, sz * 0.244F));
            // -0.1875 + 0.125f gives the centres of four 0.125 bays across the 0.5 width.
            for (int f = 0; f < 4; f++)
                body.Cylinder(ModelMaterials.Valance, 0.030F, 0.004F,
                    V(-0.1875F + f * 0.125F, 0.320F, sz * 0.244F),
                    V(90F, 0F, 0F), null, 10);
        }

        return new StationModel
        {
            Body = body.Build(),
            Goods = new[]
            {
                OreCrate(), SackPair(), ClothBolts(), JarRow(), Scales(),
                BasketOf(ModelMaterials.Berries, 0.016F),
                BasketOf(ModelMaterials.CapGlow, 0.022F),
                WireCoils(), ToolHeads()
            },
            Partner = StationPartner.Row
        };
    }

    /// <summary>
    /// The sluice: a tilted trough with riffles and water in it on two pairs
    /// of legs, a sieve box at the head and ore left in the sieve.
    /// </summary>
    private static StationModel Sluice()
    {
        var body = new ModelKit();
        // the trough, tilted down towards +X
        float th = Mathf.Atan2(0.13F, 0.5F);
        body.Frame = new Transform3D(
            new Basis(Vector3.Back, -th), V(0F, 0.275F, 0F));
        // Trough parts are laid along the slope. The 0.52 length puts the ends at about 0.275 ±
        // 0.065.
        body.Box(ModelMaterials.Planks, V(0.52F, 0.015F, 0.22F),
            V(0F, 0F, 0F));
        body.Box(ModelMaterials.Planks, V(0.52F, 0.09F, 0.015F),
            V(0F, 0.04F, 0.1075F));
        body.Box(ModelMaterials.Planks, V(0.52F, 0.09F, 0.015F),
            V(0F, 0.04F, -0.1075F));
        body.Box(ModelMaterials.Planks, V(0.015F, 0.09F, 0.22F),
            V(-0.253F, 0.04F, 0F));
        // riffles across the floor
        for (int i = 0; i < 5; i++)
            body.Box(ModelMaterials.DarkWood, V(0.014F, 0.018F, 0.2F),
                V(-0.17F + i * 0.085F, 0.016F, 0F));
        // water in the trough
        body.Box(ModelMaterials.Water, V(0.5F, 0.006F, 0.2F), V(0.005F, 0.012F, 0F));
        // Back to world coordinates for the spill, legs and sieve.
        body.Frame = Transform3D.Identity;
        // water spilling over the end
        body.Box(ModelMaterials.Water, V(0.006F, 0.15F, 0.17F), V(0.252F, 0.13F, 0F),
            V(0F, 0F, -12F));
        // two pairs of splayed legs, each with a crossbar
        foreach ((float sx, float sy) in new[] { (-0.16F, 0.307F), (0.14F, 0.229F) })
        {
            // Leg tops follow the slope. The floor centre is 0.275 + 0.16·0.26 ≈ 0.317 at x -0.16
            // and 0.275 − 0.14·0.26 ≈ 0.239 at x 0.14, so 0.307 and 0.229 stop just under the
            // 0.015 boards.
            body.Rod(ModelMaterials.UprightWood, V(sx, sy, -0.08F),
                V(sx, 0F, -0.13F), 0.014F);
            body.Rod(ModelMaterials.UprightWood, V(sx, sy, 0.08F),
                V(sx, 0F, 0.13F), 0.014F);
            body.Box(ModelMaterials.Wood, V(0.03F, 0.025F, 0.26F),
                V(sx, sy - 0.005F, 0F));
        }
        // sieve box at the head
        body.Box(ModelMaterials.Planks, V(0.15F, 0.08F, 0.012F),
            V(-0.17F, 0.470F, 0.114F));
        body.Box(ModelMaterials.Planks, V(0.15F, 0.08F, 0.012F),
            V(-0.17F, 0.470F, -0.114F));
        // The end walls at x -0.239 and -0.101 centre the box on -0.17, the same x as the bars.
        body.Box(ModelMaterials.Planks, V(0.012F, 0.08F, 0.24F),
            V(-0.239F, 0.470F, 0F));
        body.Box(ModelMaterials.Planks, V(0.012F, 0.08F, 0.24F),
            V(-0.101F, 0.470F, 0F));
        // The loop variable sets z: -0.080, -0.048, -0.016, 0.016, 0.048, 0.080. The bound is
        // 0.081, not 0.08, so rounding from the repeated +0.032 can't drop the sixth bar.
        for (float y = -0.080F; y <= 0.081F; y += 0.032F)
            body.Box(ModelMaterials.DarkIron, V(0.130F, 0.006F, 0.006F),
                V(-0.17F, 0.435F, y));
        // ore left in the sieve
        foreach ((float gx, float gz) in new[] { (-0.200F, -0.040F), (-0.150F, 0.05F),
            (-0.130F, -0.060F), (-0.190F, 0.06F), (-0.160F, 0F) })
            body.Sphere(ModelMaterials.Ore, 0.018F, V(gx, 0.448F, gz),
                V(1F, 0.7F, 1F), default, 6);
        return new StationModel
        {
            Body = body.Build(),
            Partner = StationPartner.Water
        };
    }

    /// <summary>
    /// The washing table: a plank top tilted 8 degrees on two posts and a log,
    /// riffles set at an angle on both halves, water running over it, and a
    /// post with a short arm above.
    /// </summary>
    private static StationModel WashingTable()
    {
        var body = new ModelKit();
        body.Box(ModelMaterials.UprightWood, V(0.05F, 0.22F, 0.05F), V(0F, 0.11F, 0.18F));
        body.Box(ModelMaterials.UprightWood, V(0.05F, 0.22F, 0.05F), V(0F, 0.11F, -0.18F));
        // the log the top rests on
        body.Cylinder(ModelMaterials.Bark, 0.04F, 0.44F,
            V(0F, 0.23F, 0F), V(90F, 0F, 0F), null, 10);
        // The top is turned -8° about Back, lowering the +X end, where the water (x 0.11) and the
        // lip (0.235) sit. The origin at 0.285 is above the log's top at 0.27.
        body.Frame = new Transform3D(
            new Basis(Vector3.Back, -Mathf.DegToRad(8F)), V(0F, 0.285F, 0F));
        body.Box(ModelMaterials.Planks, V(0.46F, 0.025F, 0.4F), V(0F, 0F, 0F));
        body.Box(ModelMaterials.Wood, V(0.020F, 0.04F, 0.4F), V(-0.22F, 0.030F, 0F));
        body.Box(ModelMaterials.Wood, V(0.46F, 0.040F, 0.020F), V(0F, 0.030F, 0.19F));
        body.Box(ModelMaterials.Wood, V(0.46F, 0.040F, 0.020F), V(0F, 0.030F, -0.19F));
        // Each pair is set at +32° and -32° either side of z 0, every 0.075 from x -0.17 to 0.13,
        // forming a herringbone.
        for (int i = 0; i < 5; i++)
        {
            float x = -0.17F + i * 0.075F;
            body.Box(ModelMaterials.DarkWood, V(0.012F, 0.012F, 0.2F),
                V(x, 0.018F, 0.088F), V(0F, 32F, 0F));
            body.Box(ModelMaterials.DarkWood, V(0.012F, 0.012F, 0.2F),
                V(x, 0.018F, -0.088F), V(0F, -32F, 0F));
        }
        // water on the low end and the lip it runs over
        body.Box(ModelMaterials.Water, V(0.22F, 0.004F, 0.36F), V(0.11F, 0.0145F, 0F));
        body.Box(ModelMaterials.Wood, V(0.04F, 0.035F, 0.4F), V(0.235F, -0.020F, 0F));
        body.Box(ModelMaterials.Water, V(0.03F, 0.004F, 0.38F), V(0.235F, -0.003F, 0F));
        // ore left on the riffles
        foreach ((float gx, float gz) in new[] { (-0.17F, 0.02F), (-0.14F, -0.05F),
            (-0.12F, 0.07F), (-0.18F, -0.10F) })
            body.Sphere(ModelMaterials.Ore, 0.016F, V(gx, 0.020F, gz),
                V(1F, 0.6F, 1F), default, 6);
        body.Frame = Transform3D.Identity;

        var upper = new ModelKit();
        upper.Rod(ModelMaterials.UprightWood, V(-0.225F, 0.33F, 0F),
            V(-0.235F, 0.740F, 0F), 0.012F);
        upper.Rod(ModelMaterials.DarkWood, V(-0.235F, 0.740F, -0.06F),
            V(-0.235F, 0.740F, LeafFront), 0.013F);
        return new StationModel
        {
            Body = body.Build(),
            Upper = upper.Build(),
            Partner = StationPartner.Water
        };
    }

    /// <summary>
    /// The flue: a banded stone box with a grate on top, a smaller stone block
    /// beside it with a pipe bending up out of it, and an exhaust stack whose
    /// tall and short forms are the upper and capped entries.
    /// </summary>
    private static StationModel Flue()
    {
        // Called for upper (top 0.86, trap 0.60) and capped (0.47, 0.40): the same fittings at
        // different heights. The stack rises from the grate's top (0.32..0.335) at (-0.12, -0.1),
        // the grate's centre.
        void Exhaust(ModelKit kit, float top, float trap)
        {
            kit.Rod(ModelMaterials.GreyMetal, V(-0.120F, 0.330F, -0.100F),
                V(-0.120F, top, -0.100F), 0.028F, 10);
            // Three stays at 120° on radius 0.02 run from top−0.01 to top+0.02, under the cap
            // centred at top+0.04.
            foreach (float s in new[] { 0F, 120F, 240F })
            {
                float sx = Mathf.Cos(Mathf.DegToRad(s)) * 0.02F;
                float sz = Mathf.Sin(Mathf.DegToRad(s)) * 0.02F;
                kit.Rod(ModelMaterials.DarkIron,
                    V(-0.120F + sx, top - 0.01F, -0.100F + sz),
                    V(-0.120F + sx, top + 0.02F, -0.100F + sz), 0.004F);
            }
            kit.Cylinder(ModelMaterials.DarkIron, 0.065F, 0.045F,
                V(-0.120F, top + 0.04F, -0.100F), V(0F, 0F, 0F), 0F);
            kit.Cylinder(ModelMaterials.ReddishMetal, 0.045F, 0.08F,
                V(-0.050F, trap, -0.100F), V(0F, 0F, 0F), null, 14);
            kit.Cylinder(ModelMaterials.Frost, 0.048F, 0.050F,
                V(-0.050F, trap - 0.015F, -0.100F), V(0F, 0F, 0F), null, 14);
            kit.Cylinder(ModelMaterials.DarkIron, 0.048F, 0.010F,
                V(-0.050F, trap + 0.045F, -0.100F), V(0F, 0F, 0F), null, 14);
            kit.Ring(ModelMaterials.DarkIron, 0.032F, 0.008F,
                V(-0.120F, trap, -0.100F));
            kit.Box(ModelMaterials.DarkIron, V(0.040F, 0.012F, 0.012F),
                V(-0.085F, trap, -0.100F));
            kit.Rod(ModelMaterials.ReddishMetal,
                V(-0.050F, trap + 0.050F, -0.100F),
                V(-0.100F, trap + 0.090F, -0.100F), 0.008F);
        }

        var body = new ModelKit();
        // stone box: floor and four walls
        body.Box(ModelMaterials.Stone, V(0.345F, 0.040F, 0.46F), V(-0.0725F, 0.020F, 0F));
        body.Box(ModelMaterials.Stone, V(0.345F, 0.32F, 0.04F),
            V(-0.0725F, 0.160F, 0.210F));
        body.Box(ModelMaterials.Stone, V(0.345F, 0.32F, 0.04F),
            V(-0.0725F, 0.160F, -0.210F));
        body.Box(ModelMaterials.Stone, V(0.04F, 0.32F, 0.38F),
            V(-0.225F, 0.160F, 0F));
        body.Box(ModelMaterials.Stone, V(0.04F, 0.32F, 0.38F),
            V(0.080F, 0.160F, 0F));
        // filling and the grate on top
        body.Box(ModelMaterials.Water, V(0.265F, 0.26F, 0.38F), V(-0.0725F, 0.17F, 0F));
        body.Box(ModelMaterials.DarkIron, V(0.2F, 0.015F, 0.2F),
            V(-0.120F, 0.3275F, -0.100F));
        // iron band and straps
        body.Box(ModelMaterials.DarkIron, V(0.355F, 0.025F, 0.006F),
            V(-0.0725F, 0.24F, 0.233F));
        // The bands at z ±0.233 (0.230..0.236) wrap the walls' outer faces at ±0.23, and the
        // rivets at 0.237 stand just off them.
        body.Box(ModelMaterials.DarkIron, V(0.355F, 0.025F, 0.006F),
            V(-0.0725F, 0.24F, -0.233F));
        // The end band is on -X; the +X end faces the smaller block (x 0.11..0.245), 0.01 away.
        body.Box(ModelMaterials.DarkIron, V(0.006F, 0.025F, 0.47F),
            V(-0.248F, 0.24F, 0F));
        foreach (float sx in new[] { -0.2F, 0.06F })
        {
            body.Box(ModelMaterials.DarkIron, V(0.030F, 0.320F, 0.006F),
                V(sx, 0.160F, 0.233F));
            body.Box(ModelMaterials.DarkIron, V(0.030F, 0.320F, 0.006F),
                V(sx, 0.160F, -0.233F));
        }
        body.Rivets(ModelMaterials.YellowMetal,
            V(-0.16F, 0.24F, 0.237F), V(0F, 0.24F, 0.237F), 4, 0.0060F);
        // the smaller block beside it with its iron cap and clamp
        body.Box(ModelMaterials.Stone, V(0.135F, 0.220F, 0.22F),
            V(0.1775F, 0.110F, 0F));
        body.Box(ModelMaterials.DarkIron, V(0.145F, 0.02F, 0.23F),
            V(0.1775F, 0.230F, 0F));
        body.Box(ModelMaterials.DarkIron, V(0.030F, 0.015F, 0.015F),
            V(0.1775F, 0.245F, 0.08F));
        // the pipe bending up out of it, and its collar
        body.Pipe(ModelMaterials.GreyMetal,
            new[] { V(0.28F, 0.42F, 0F), V(0.210F, 0.42F, 0F),
                V(0.180F, 0.380F, 0F), V(0.1775F, 0.30F, 0F),
                V(0.1775F, 0.240F, 0F) }, 0.045F, 12, false);
        body.Ring(ModelMaterials.YellowMetal, 0.05F, 0.012F, V(0.1775F, 0.255F, 0F));
        body.Rod(ModelMaterials.GreyMetal, V(0.15F, 0.15F, 0F),
            V(0.080F, 0.150F, 0F), 0.03F, 10);

        var upper = new ModelKit();
        Exhaust(upper, 0.860F, 0.600F);
        var capped = new ModelKit();
        Exhaust(capped, 0.47F, 0.4F);
        // the pipe running on across the top, with its collar
        var dressing = new ModelKit();
        // Same height 0.42 and radius 0.045 as the first point of the bent pipe in the body, so
        // this rod continues that run across the top.
        dressing.Rod(ModelMaterials.GreyMetal, V(-0.250F, 0.420F, 0F),
            V(0.270F, 0.420F, 0F), 0.045F, 12);
        dressing.Ring(ModelMaterials.YellowMetal, 0.05F, 0.012F,
            V(-0.250F, 0.420F, 0F), V(0F, 0F, 90F));

        return new StationModel
        {
            Body = body.Build(),
            Upper = upper.Build(),
            Capped = capped.Build(),
            Dressing = dressing.Build(),
            Partner = StationPartner.Furnace
        };
    }

    /// <summary>
    /// The chemistry bench: a slab-topped bench with bottles on its shelf, a
    /// sack, a small brazier of coals, a balance, clay vessels and a glass
    /// flask; a filter on a stand makes the tall upper entry and the low
    /// capped one.
    /// </summary>
    private static StationModel ChemistryBench()
    {
        // Called for upper (0.78, 0.7, 0.09) and capped (0.6, 0.56, LeafFront 0.06). The foot
        // spans 0.46..0.466, on the slab's top at 0.46.
        void Filter(ModelKit kit, float top, float ring, float cone)
        {
            // stand foot and rod, an arm with a ring holding a cloth cone over
            // a clay cup
            kit.Box(ModelMaterials.DarkIron,
                V(0.08F, 0.006F, LeafFront),
                V(0F, 0.463F, -0.140F));
            kit.Rod(ModelMaterials.DarkIron, V(0F, 0.466F, -0.140F),
                V(0F, top, -0.140F), 0.004F);
            kit.Rod(ModelMaterials.DarkIron, V(0F, ring, -0.14F),
                V(0F, ring, -0.088F), 0.003F);
            // The ring at z -0.045 with radius 0.042 has its inner edge at -0.087, where the arm
            // (to -0.088) ends.
            kit.Ring(ModelMaterials.DarkIron, 0.042F, 0.005F,
                V(0F, ring, -0.045F), V(0F, 0F, 0F), 18);
            // Centring at ring − cone/2 brings the wide 0.04 end up to ring height with the narrow
            // end below; the upper one spans 0.61..0.70.
            kit.Cylinder(ModelMaterials.Cloth, 0.004F, cone,
                V(0F, ring - cone / 2F, -0.045F), V(0F, 0F, 0F), 0.04F, 14);
            // The cup spans 0.46..0.52 on the slab, under the cone.
            kit.Cylinder(ModelMaterials.Clay, 0.035F, LeafFront,
                V(0F, 0.490F, -0.045F), V(0F, 0F, 0F), 0.030F);
        }

        // Legs run 0..0.42 to the slab's underside. The aprons are LeafFront (0.06) tall at 0.39,
        // spanning 0.36..0.42. The slab spans 0.42..0.46.
        var body = new ModelKit();
        // four legs
        foreach ((int sx, int sz) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
            body.Box(ModelMaterials.UprightWood, V(0.04F, 0.42F, 0.04F),
                V(sx * 0.210F, 0.21F, sz * 0.15F));
        // apron boards under the top
        body.Box(ModelMaterials.Planks, V(0.38F, LeafFront, 0.020F),
            V(0F, 0.390F, 0.150F));
        body.Box(ModelMaterials.Planks, V(0.380F, LeafFront, 0.020F),
            V(0F, 0.390F, -0.150F));
        body.Box(ModelMaterials.Planks, V(0.020F, LeafFront, 0.260F),
            V(-0.210F, 0.390F, 0F));
        body.Box(ModelMaterials.Planks, V(0.020F, LeafFront, 0.260F),
            V(0.210F, 0.390F, 0F));
        // the pale slab top
        body.Box(ModelMaterials.PaleSlab, V(0.48F, 0.04F, 0.36F), V(0F, 0.44F, 0F));
        // under-shelf
        body.Box(ModelMaterials.Planks, V(0.44F, 0.02F, 0.32F), V(0F, 0.1F, 0F));
        // three bottles on the shelf, each a glass body with a coloured fill
        // and a cork
        foreach ((float x, StandardMaterial3D fill) in new[] {
            (-0.150F, ModelMaterials.BlueGreen), (-0.080F, ModelMaterials.Amber),
            (-0.010F, ModelMaterials.Ore) })
        {
            // The glass spans 0.11..0.19 on the shelf's top at 0.11. The fill, 0.112..0.162, sits
            // inside it, and the cork covers 0.188..0.204.
            body.Cylinder(ModelMaterials.Glass, 0.030F, 0.080F,
                V(x, 0.150F, -0.060F));
            body.Cylinder(fill, 0.026F, 0.050F, V(x, 0.137F, -0.060F));
            body.Cylinder(ModelMaterials.Cork, 0.022F, 0.016F,
                V(x, 0.196F, -0.060F), V(0F, 0F, 0F), null, 10);
        }
        // a sack on the shelf
        body.Sphere(ModelMaterials.Burlap, 0.070F,
            V(0.120F, 0.170F, 0.030F), new Vector3(1F, 0.85F, 0.9F));
        // a small brazier of coals on three legs
        Vector3 heapCenter = V(0.150F, 0F, 0.030F);
        // Three legs at 120° rise from the slab at radius 0.055 to 0.505 at 0.035. The bowl spans
        // 0.5..0.545, flaring 0.04 to 0.068, with the ring on its rim. The coals (seed 11) sit at
        // 0.542.
        foreach (float ang in new[] { 30F, 150F, 270F })
        {
            float rx = Mathf.Cos(Mathf.DegToRad(ang));
            float rz = Mathf.Sin(Mathf.DegToRad(ang));
            body.Rod(ModelMaterials.DarkIron,
                heapCenter + V(rx * 0.055F, 0.460F, rz * 0.055F),
                heapCenter + V(rx * 0.035F, 0.505F, rz * 0.035F), 0.005F);
        }
        body.Cylinder(ModelMaterials.GreyMetal, 0.040F, 0.045F,
            heapCenter + V(0F, 0.5225F, 0F), V(0F, 0F, 0F), 0.068F, 14);
        body.Ring(ModelMaterials.GreyMetal, 0.068F, 0.008F,
            heapCenter + V(0F, 0.545F, 0F), V(0F, 0F, 0F), 18);
        Coals(body, heapCenter + V(0F, 0.542F, 0F), V2(0.040F, 0.040F),
            0.010F, 6, 0.016F, 11);

        // a small balance: base, post, beam and two hanging pans
        Vector3 balance = V(-0.130F, 0F, -0.060F);
        // Base 0.46..0.475, post up to the beam at 0.555. Pans hang at ±0.07, 0.065 under the
        // beam, each on two wires to ±0.022 from its centre.
        body.Box(ModelMaterials.DarkWood, V(0.10F, 0.015F, 0.05F),
            balance + V(0F, 0.4675F, 0F));
        body.Rod(ModelMaterials.YellowMetal,
            balance + V(0F, 0.475F, 0F),
            balance + V(0F, 0.555F, 0F), 0.005F);
        body.Box(ModelMaterials.YellowMetal, V(0.15F, 0.006F, 0.008F),
            balance + V(0F, 0.555F, 0F));
        body.Box(ModelMaterials.YellowMetal, V(0.004F, 0.03F, 0.004F),
            balance + V(0F, 0.572F, 0F));
        foreach (float sx in new[] { -0.07F, 0.07F })
        {
            body.Cylinder(ModelMaterials.YellowMetal, 0.028F, 0.005F,
                balance + V(sx, 0.49F, 0F), V(0F, 0F, 0F), null, 14);
            body.Rod(ModelMaterials.YellowMetal,
                balance + V(sx, 0.555F, 0F),
                balance + V(sx - 0.022F, 0.492F, 0F), 0.0015F);
            body.Rod(ModelMaterials.YellowMetal,
                balance + V(sx, 0.555F, 0F),
                balance + V(sx + 0.022F, 0.492F, 0F), 0.0015F);
        }
        // clay cup and jug
        body.Cylinder(ModelMaterials.Clay, 0.035F, LeafFront,
            V(0.04F, 0.49F, 0.11F), V(0F, 0F, 0F), 0.030F);
        body.Sphere(ModelMaterials.Clay, 0.034F,
            V(-0.04F, 0.492F, 0.11F),
            V(1F, 0.9F, 1F));
        body.Cylinder(ModelMaterials.Clay, 0.016F, 0.02F,
            V(-0.04F, 0.530F, 0.11F), V(0F, 0F, 0F), 0.02F, 10);

        // glass flask with a coloured fill
        body.Sphere(ModelMaterials.Glass, 0.035F, V(0.080F, 0.495F, -0.11F));
        body.Sphere(ModelMaterials.BlueGreen, 0.030F,
            V(0.08F, 0.49F, -0.11F), new Vector3(1F, 0.8F, 1F));
        body.Cylinder(ModelMaterials.Glass, 0.010F, 0.050F,
            V(0.08F, 0.545F, -0.11F), V(0F, 0F, 0F), null, 8);
        // a shallow metal dish
        body.Cylinder(ModelMaterials.GreyMetal, 0.045F, 0.012F,
            V(-0.07F, 0.466F, 0.020F), V(0F, 0F, 0F), 0.05F, 14);

        var upper = new ModelKit();
        Filter(upper, 0.78F, 0.7F, 0.09F);
        var capped = new ModelKit();
        Filter(capped, 0.6F, 0.56F, LeafFront);

        return new StationModel
        {
            Body = body.Build(),
            Upper = upper.Build(),
            Capped = capped.Build()
        };
    }

    /// <summary>
    /// The hood: a riveted sheet-metal cowl with corner stays and a short
    /// collar and stack; the upper entry carries the long stack with its
    /// rain cap.
    /// </summary>
    private static StationModel Hood()
    {
        var body = new ModelKit();
        // The cowl narrows 0.48→0.14 over 0.03..0.32, on a straight 0.49 skirt over 0..0.035.
        body.Taper(ModelMaterials.GreyMetalSheet, V2(0.48F, 0.48F),
            V2(0.14F, 0.14F), 0.030F, 0.32F, 0F, 0F, false);
        body.Taper(ModelMaterials.GreyMetalSheet, V2(0.49F, 0.49F),
            V2(0.49F, 0.49F), 0F, 0.035F, 0F, 0F, false);
        foreach (float s in new[] { 0F, 90F, 180F, 270F })
        {
            body.Frame = new Transform3D(
                new Basis(Vector3.Up, Mathf.DegToRad(s)), Vector3.Zero);
            // Rivets at z 0.247 stand just off the skirt's face at 0.245. The stay runs from the
            // skirt corner (0.24, 0.03, 0.24) to the cowl's top corner (0.07, 0.32, 0.07), along
            // its edge. The four turns give one row per side and one stay per corner.
            body.Rivets(ModelMaterials.YellowMetal,
                V(-0.210F, 0.0175F, 0.247F), V(0.210F, 0.0175F, 0.247F),
                7, 0.0060F);
            body.Rod(ModelMaterials.GreyMetal,
                V(0.24F, 0.03F, 0.24F), V(0.07F, 0.320F, 0.07F), 0.006F);
        }
        body.Frame = Transform3D.Identity;
        // collar and short stack
        body.Cylinder(ModelMaterials.GreyMetal, 0.080F, 0.030F,
            V(0F, 0.335F, 0F), V(0F, 0F, 0F), null, 16);
        // The collar spans 0.32..0.35. The short stack has radius LeafFront (0.06) and spans
        // 0.32..0.50; the ring's 0.062 sits just outside it.
        body.Cylinder(ModelMaterials.GreyMetal, LeafFront, 0.18F,
            V(0F, 0.41F, 0F), V(0F, 0F, 0F), null, 14);
        body.Ring(ModelMaterials.YellowMetal, 0.062F, 0.012F, V(0F, 0.43F, 0F),
            V(0F, 0F, 0F), 18);
        // the long stack and its rain cap
        var upper = new ModelKit();
        // The long stack spans 0.5..0.9, picking up where the short one ends. Three stays cover
        // 0.89..0.92 at 120°, under the cap at 0.935.
        upper.Cylinder(ModelMaterials.GreyMetal, LeafFront, 0.40F,
            V(0F, 0.70F, 0F), V(0F, 0F, 0F), null, 14);
        upper.Ring(ModelMaterials.YellowMetal, 0.062F, 0.012F, V(0F, 0.70F, 0F),
            V(0F, 0F, 0F), 18);
        foreach (float s in new[] { 0F, 120F, 240F })
        {
            float sx = Mathf.Cos(Mathf.DegToRad(s)) * 0.04F;
            float sz = Mathf.Sin(Mathf.DegToRad(s)) * 0.04F;
            upper.Rod(ModelMaterials.DarkIron,
                V(sx, 0.89F, sz), V(sx, 0.920F, sz), 0.005F);
        }
        upper.Cylinder(ModelMaterials.DarkIron, 0.11F, 0.05F,
            V(0F, 0.935F, 0F), V(0F, 0F, 0F), 0F, 14);

        return new StationModel
        {
            Body = body.Build(),
            Upper = upper.Build()
        };
    }

    /// <summary>
    /// The still: a stone base with an arched fire door, a copper pot with
    /// riveted bands, a gauge and a tap, a condenser tub and a catch bottle;
    /// the upper entry holds the tall column and its coil, the capped entry a
    /// short coil.
    /// </summary>
    private static StationModel Still()
    {
        var body = new ModelKit();
        // stone base
        body.Box(ModelMaterials.Stone, V(0.46F, 0.14F, 0.46F), V(0F, 0.07F, 0F));
        // the arched fire door and the stone over it
        body.Arch(ModelMaterials.Soot, 0.10F, 0.09F,
            V(-0.0800F, 0.0200F, 0.2310F), 0.0040F);
        body.Box(ModelMaterials.Stone, V(0.130F, 0.02F, 0.012F),
            V(-0.0800F, 0.1250F, 0.2340F));
        // col is the pot's axis, shared by the bands, the upper column and both coils. The pot
        // spans 0.14..0.32 on the base's top, and the flattened dome reaches 0.40.
        Vector3 col = V(-0.07F, 0F, -0.06F);
        body.Ring(ModelMaterials.DarkIron, 0.16F, 0.014F,
            col + V(0F, 0.147F, 0F), V(0F, 0F, 0F), 24);
        body.Cylinder(ModelMaterials.ReddishMetal, 0.16F, 0.18F,
            col + V(0F, 0.23F, 0F), V(0F, 0F, 0F), null, 20);
        body.Sphere(ModelMaterials.ReddishMetal, 0.160F,
            col + V(0F, 0.320F, 0F), new Vector3(1F, 0.5F, 1F), default, 20);
        // two riveted bands round the pot
        body.RivetRing(ModelMaterials.YellowMetal, col + V(0F, 0.160F, 0F),
            0.162F, 18, 0.0060F);
        // At radius 0.162 the bands sit just outside the 0.16 pot, at heights 0.16 and 0.305.
        body.RivetRing(ModelMaterials.YellowMetal, col + V(0F, 0.305F, 0F),
            0.162F, 18, 0.0060F);
        // gauge on a short stem
        body.Rod(ModelMaterials.YellowMetal, V(-0.1000F, 0.270F, 0.0850F),
            V(-0.1000F, 0.270F, 0.1100F), 0.0050F);
        // The stem runs z 0.085..0.11; the gauge face at 0.112 sits on its end.
        Gauge(body, V(-0.1000F, 0.270F, 0.1120F), 0.028F, -35F);
        // tap with a cross handle in a ring
        body.Rod(ModelMaterials.YellowMetal,
            V(0.0200F, 0.200F, LeafFront), V(0.020F, 0.200F, 0.1050F), 0.006F);
        body.Ring(ModelMaterials.YellowMetal, 0.022F, 0.006F,
            V(0.0200F, 0.200F, 0.1050F), V(90F, 0F, 0F), 16);
        body.Box(ModelMaterials.YellowMetal, V(0.044F, 0.004F, 0.004F),
            V(0.0200F, 0.200F, 0.1050F));
        body.Box(ModelMaterials.YellowMetal, V(0.004F, 0.044F, 0.004F),
            V(0.0200F, 0.200F, 0.1050F));
        // condenser tub with water in it, a pipe to the catch bottle
        Vector3 head = V(0.12F, 0F, 0.09F);
        // The tub spans 0.14..0.30, flaring 0.08→0.086. The hoops follow the flare: at 0.27 the
        // staves measure 0.08 + 0.006·0.13/0.16 ≈ 0.0849 under a 0.0885 hoop; at 0.17, ≈0.0811
        // under 0.0845. The water at 0.286..0.29 lies under the rim.
        body.Cylinder(ModelMaterials.Planks, 0.08F, 0.16F,
            head + V(0F, 0.220F, 0F), V(0F, 0F, 0F), 0.086F);
        body.Cylinder(ModelMaterials.DarkIron, 0.0845F, 0.012F,
            head + V(0F, 0.170F, 0F));
        body.Cylinder(ModelMaterials.DarkIron, 0.0885F, 0.012F,
            head + V(0F, 0.270F, 0F));
        body.Cylinder(ModelMaterials.Water, 0.08F, 0.004F,
            head + V(0F, 0.288F, 0F));
        body.Ring(ModelMaterials.ReddishMetal, 0.045F, 0.012F,
            head + V(0F, 0.285F, 0F));
        body.Pipe(ModelMaterials.ReddishMetal,
            new[] { V(0.165F, 0.200F, 0.145F), V(0.185F, 0.215F, 0.170F),
                V(0.198F, 0.200F, 0.188F) }, 0.0060F);
        // The bottle spans 0.14..0.205 on the base, and the pipe above ends at its neck, 0.211.
        body.Cylinder(ModelMaterials.Glass, 0.030F, 0.065F,
            V(0.200F, 0.1725F, 0.190F), V(0F, 0F, 0F), null);
        body.Cylinder(ModelMaterials.Amber, 0.026F, 0.04F,
            V(0.200F, 0.162F, 0.190F), V(0F, 0F, 0F), null);
        body.Cylinder(ModelMaterials.Glass, 0.018F, 0.014F,
            V(0.200F, 0.211F, 0.190F), V(0F, 0F, 0F), 0.014F);

        // tall column with bands, a cap and the coil down into the tub
        var upper = new ModelKit();
        // The column spans 0.40..0.73 up from the dome top, and the cap at 0.73 is where the coil
        // starts.
        upper.Cylinder(ModelMaterials.ReddishMetal, 0.045F, 0.33F,
            col + V(0F, 0.565F, 0F), V(0F, 0F, 0F), null, 14);
        upper.Ring(ModelMaterials.YellowMetal, 0.047F, 0.012F, col + V(0F, 0.41F, 0F));
        upper.Ring(ModelMaterials.YellowMetal, 0.047F, 0.012F, col + V(0F, 0.72F, 0F));
        upper.Sphere(ModelMaterials.ReddishMetal, 0.045F, col + V(0F, 0.73F, 0F),
            new Vector3(1F, 0.6F, 1F));
        // The last point, (0.12, 0.29, 0.09), is over the tub's centre just above the water at
        // 0.288. The capped coil ends at the same point but starts at the dome top, col y 0.39.
        upper.Pipe(ModelMaterials.ReddishMetal,
            new[] { col + V(0F, 0.73F, 0F), V(-0.04F, 0.78F, -0.04F),
                V(0.04F, 0.76F, 0.02F), V(0.10F, 0.62F, 0.07F),
                V(0.120F, 0.45F, 0.09F), V(0.120F, 0.29F, 0.09F) },
            0.016F);
        // short coil straight from the pot into the tub
        var capped = new ModelKit();
        capped.Pipe(ModelMaterials.ReddishMetal,
            new[] { col + V(0F, 0.39F, 0F), V(-0.05F, 0.460F, -0.04F),
                V(0.04F, 0.470F, 0.03F), V(0.11F, 0.400F, 0.08F),
                V(0.120F, 0.290F, 0.090F) }, 0.016F);

        return new StationModel
        {
            Body = body.Build(),
            Upper = upper.Build(),
            Capped = capped.Build()
        };
    }

    /// <summary>
    /// The electronics bench: a planked top on four legs with an under-shelf
    /// and a drawer, a coil of wire, a small tray, a glass jar, a gauge on a
    /// stand and loose wires on the top; the upper entry is a back panel with
    /// a grid of holes and parts hung on it.
    /// </summary>
    private static StationModel ElectronicsBench()
    {
        // The top spans 0.42..0.46 on legs 0..0.42. The wire below leaves the spool's side at x
        // -0.152 (-0.18 + 0.028) and lies at 0.463 on the top.
        var body = new ModelKit();
        // plank worktop on four legs with rails
        body.Box(ModelMaterials.Planks, V(0.48F, 0.04F, 0.34F),
            V(0F, 0.440F, 0F));
        foreach ((int cx, int cz) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
            body.Box(ModelMaterials.UprightWood, V(0.04F, 0.42F, 0.04F),
                V(cx * 0.210F, 0.21F, cz * 0.14F));
        body.Box(ModelMaterials.Wood, V(0.38F, 0.05F, 0.02F),
            V(0F, 0.395F, 0.140F));
        body.Box(ModelMaterials.Wood, V(0.38F, 0.05F, 0.02F),
            V(0F, 0.395F, -0.140F));
        body.Box(ModelMaterials.Wood, V(0.02F, 0.05F, 0.24F),
            V(-0.210F, 0.395F, 0F));
        body.Box(ModelMaterials.Wood, V(0.02F, 0.05F, 0.24F),
            V(0.210F, 0.395F, 0F));
        // under-shelf and an open box on it
        body.Box(ModelMaterials.Planks, V(0.44F, 0.02F, 0.30F),
            V(0F, 0.10F, 0F));
        body.Box(ModelMaterials.Planks, V(0.15F, 0.01F, 0.12F),
            V(-0.09F, 0.115F, 0F));
        body.Box(ModelMaterials.Planks, V(0.15F, 0.07F, 0.01F),
            V(-0.09F, 0.155F, 0.055F));
        body.Box(ModelMaterials.Planks, V(0.15F, 0.07F, 0.01F),
            V(-0.09F, 0.155F, -0.055F));
        body.Box(ModelMaterials.Planks, V(0.01F, 0.07F, 0.12F),
            V(-0.160F, 0.155F, 0F));
        body.Box(ModelMaterials.Planks, V(0.01F, 0.07F, 0.12F),
            V(-0.020F, 0.155F, 0F));
        // wire rings in the box, and two metal bars beside it
        body.Ring(ModelMaterials.ReddishMetal, 0.035F, 0.014F,
            V(-0.120F, 0.180F, -0.010F), V(70F, 0F, 0F), 16);
        body.Ring(ModelMaterials.ReddishMetal, 0.033F, 0.014F,
            V(-0.060F, 0.180F, 0.010F), V(60F, 30F, 0F), 16);
        body.Box(ModelMaterials.GreyMetal, V(0.09F, 0.02F, 0.03F),
            V(0.10F, 0.12F, 0.02F));
        body.Box(ModelMaterials.GreyMetal, V(0.09F, 0.02F, 0.03F),
            V(0.11F, 0.14F, 0.03F), V(0F, 12F, 0F));
        // a spool of copper wire with the wire run out across the top
        body.Cylinder(ModelMaterials.ReddishMetal, 0.028F, 0.05F,
            V(-0.180F, 0.485F, -0.070F), V(0F, 0F, 0F), null, 14);
        body.Cylinder(ModelMaterials.DarkWood, 0.040F, 0.008F,
            V(-0.180F, 0.464F, -0.070F), V(0F, 0F, 0F), null, 14);
        body.Cylinder(ModelMaterials.DarkWood, 0.040F, 0.008F,
            V(-0.180F, 0.506F, -0.070F), V(0F, 0F, 0F), null, 14);
        body.Pipe(ModelMaterials.ReddishMetal,
            new[] { V(-0.152F, 0.490F, -0.060F), V(-0.1F, 0.466F, -0.02F),
                V(-0.06F, 0.464F, 0.04F), V(-0.09F, 0.463F, 0.09F) },
            0.0030F);
        // a small metal tray and a rod across it
        body.Box(ModelMaterials.GreyMetal, V(LeafFront, 0.02F, LeafFront),
            V(0.170F, 0.470F, 0.120F));
        body.Box(ModelMaterials.GreyMetal, V(LeafFront, 0.04F, 0.012F),
            V(0.170F, 0.500F, 0.100F));
        body.Box(ModelMaterials.GreyMetal, V(LeafFront, 0.04F, 0.012F),
            V(0.170F, 0.500F, 0.140F));
        body.Rod(ModelMaterials.GreyMetal, V(0.170F, 0.495F, 0.10F),
            V(0.170F, 0.495F, 0.2F), 0.005F);
        body.Rod(ModelMaterials.GreyMetal,
            V(0.140F, 0.495F, 0.200F), V(0.2F, 0.495F, 0.2F), 0.004F);
        // a glass jar with two plates in it and two terminals on its lid
        body.Cylinder(ModelMaterials.Glass, 0.035F, 0.08F,
            V(-0.060F, 0.500F, -0.08F), V(0F, 0F, 0F), null, 14);
        body.Cylinder(ModelMaterials.BlueGreen, 0.031F, 0.055F,
            V(-0.060F, 0.490F, -0.08F), V(0F, 0F, 0F), null, 14);
        body.Box(ModelMaterials.DarkIron, V(0.040F, 0.065F, 0.005F),
            V(-0.060F, 0.500F, -0.095F));
        body.Box(ModelMaterials.ReddishMetal, V(0.040F, 0.065F, 0.005F),
            V(-0.060F, 0.500F, -0.065F));
        body.Cylinder(ModelMaterials.DarkWood, 0.037F, 0.008F,
            V(-0.060F, 0.544F, -0.08F), V(0F, 0F, 0F), null, 14);
        body.Sphere(ModelMaterials.ReddishMetal, 0.008F,
            V(-0.075F, 0.553F, -0.08F), null, default, 6);
        body.Sphere(ModelMaterials.GreyMetal, 0.008F,
            V(-0.045F, 0.553F, -0.08F), null, default, 6);

        // a gauge tilted on a stand, with two terminals in front of it
        body.Box(ModelMaterials.DarkWood, V(0.1F, 0.02F, 0.08F),
            V(LeafFront, 0.470F, -0.07F));
        body.Rod(ModelMaterials.YellowMetal,
            V(LeafFront, 0.480F, -0.080F), V(LeafFront, 0.5F, -0.085F), 0.008F);
        body.Cylinder(ModelMaterials.YellowMetal, 0.045F, 0.025F,
            V(LeafFront, 0.525F, -0.080F), V(70F, 0F, 0F), null, 16);
        // The face is tilted 70° about X like the rim. Its offset (0, 0.0043, 0.0125) from the rim
        // centre is about 0.013 along the tilted axis (0, 0.342, 0.940), bringing the face to the
        // front of the 0.025 rim.
        body.Cylinder(ModelMaterials.GaugeFace, 0.038F, 0.004F,
            V(LeafFront, 0.529300F, -0.067500F), V(70F, 0F, 0F), null, 16);
        body.Box(ModelMaterials.DarkIron, V(0.003F, 0.030F, 0.002F),
            V(0.064F, 0.534F, -0.064F), V(70F, 0F, -20F));
        body.Sphere(ModelMaterials.ReddishMetal, 0.007F,
            V(0.025F, 0.485F, -0.042F), null, default, 6);
        body.Sphere(ModelMaterials.ReddishMetal, 0.007F,
            V(0.095F, 0.485F, -0.042F), null, default, 6);

        // loose wires on the top
        body.Rod(ModelMaterials.GreyMetal, V(-0.030F, 0.464F, 0.070F),
            V(0.020F, 0.464F, 0.120F), 0.0045F);
        body.Rod(ModelMaterials.GreyMetal, V(-0.030F, 0.464F, 0.090F),
            V(0.020F, 0.464F, 0.110F), 0.0045F);
        body.Rod(ModelMaterials.Leather, V(0.020F, 0.464F, 0.120F),
            V(0.070F, 0.464F, 0.150F), 0.006F);
        body.Rod(ModelMaterials.Leather, V(0.020F, 0.464F, 0.110F),
            V(0.075F, 0.464F, 0.125F), 0.006F);

        // back panel on two posts
        var upper = new ModelKit();
        upper.Box(ModelMaterials.UprightWood, V(0.03F, 0.42F, 0.03F),
            V(-0.225F, 0.67F, -0.155F));
        upper.Box(ModelMaterials.UprightWood, V(0.03F, 0.42F, 0.03F),
            V(0.225F, 0.67F, -0.155F));
        // The panel spans 0.49..0.85 with its front at z -0.1525. The holes below form 5 rows × 7
        // = 35 at x -0.18 + slot·LeafFront (0.06) → -0.18..0.18 and y 0.53..0.79, on that face at
        // -0.152.
        upper.Box(ModelMaterials.Planks, V(0.42F, 0.36F, 0.015F),
            V(0F, 0.67F, -0.160F));
        // a grid of holes across the panel
        for (int sy = 0; sy < 5; sy++)
            for (int slot = 0; slot < 7; slot++)
                upper.Cylinder(ModelMaterials.Soot, 0.004F, 0.002F,
                    V(-0.180F + slot * LeafFront,
                        0.53F + sy * 0.065F, -0.152F),
                    V(90F, 0F, 0F), null, 6);
        // a peg with a pair of pliers hung on it
        upper.Rod(ModelMaterials.DarkWood, V(-0.150F, 0.79F, -0.152F),
            V(-0.150F, 0.79F, -0.125F), 0.004F);
        upper.Rod(ModelMaterials.GreyMetal, V(-0.155F, 0.785F, -0.132F),
            V(-0.170F, 0.670F, -0.132F), 0.004F);
        upper.Rod(ModelMaterials.GreyMetal, V(-0.145F, 0.785F, -0.132F),
            V(-0.130F, 0.670F, -0.132F), 0.004F);
        // a peg with a coil of wire on it
        upper.Rod(ModelMaterials.DarkWood, V(-0.020F, 0.75F, -0.152F),
            V(-0.020F, 0.75F, -0.125F), 0.004F);
        upper.Ring(ModelMaterials.ReddishMetal, 0.045F, 0.012F,
            V(-0.02F, 0.705F, -0.138F), V(90F, 0F, 0F), 16);
        // a bracket holding a glass bulb
        upper.Rod(ModelMaterials.DarkIron,
            V(0.150F, 0.72F, -0.152F), V(0.150F, 0.72F, -0.090F), 0.004F);
        upper.Rod(ModelMaterials.DarkIron, V(0.150F, 0.72F, -0.09F),
            V(0.15F, 0.75F, -0.09F), 0.004F);
        upper.Cylinder(ModelMaterials.YellowMetal, 0.012F, 0.020F,
            V(0.150F, 0.760F, -0.09F), V(0F, 0F, 0F), null, 10);
        upper.Sphere(ModelMaterials.Glass, 0.025F, V(0.15F, 0.79F, -0.09F),
            new Vector3(1F, 1.2F, 1F));
        // the filament inside the bulb
        upper.Rod(ModelMaterials.DarkIron, V(0.143F, 0.78F, -0.09F),
            V(0.157F, 0.79F, -0.09F), 0.0015F);

        return new StationModel
        {
            Body = body.Build(),
            Upper = upper.Build()
        };
    }

    /// <summary>
    /// The test press: a wooden frame on sleepers with a block on a metal
    /// plate, a stack of discs and a gauge arm; the upper entry is the tall
    /// frame with its screw and hand wheel, the capped entry the screw run
    /// down to the block.
    /// </summary>
    private static StationModel Tester()
    {
        var body = new ModelKit();
        // sleepers and the two posts
        body.Box(ModelMaterials.DarkWood, V(0.48F, 0.08F, 0.10F),
            V(0F, 0.04F, 0.13F));
        body.Box(ModelMaterials.DarkWood, V(0.48F, 0.08F, 0.10F),
            V(0F, 0.04F, -0.13F));
        body.Box(ModelMaterials.DarkWood, V(0.09F, 0.085F, 0.36F),
            V(-0.20F, 0.0425F, 0F));
        body.Box(ModelMaterials.DarkWood, V(0.09F, 0.085F, 0.36F),
            V(0.20F, 0.0425F, 0F));
        // The posts span 0.085..0.50 on the 0.085 cross sleepers; the upper posts continue them
        // over 0.5..0.9.
        body.Box(ModelMaterials.UprightWood, V(0.07F, 0.415F, 0.10F),
            V(-0.20F, 0.2925F, 0F));
        body.Box(ModelMaterials.UprightWood, V(0.07F, 0.415F, 0.10F),
            V(0.20F, 0.2925F, 0F));
        body.Rivets(ModelMaterials.DarkIron,
            V(-0.2F, 0.100F, 0.052F), V(-0.2F, 0.460F, 0.052F), 4, 0.008F);
        body.Rivets(ModelMaterials.DarkIron,
            V(0.2F, 0.100F, 0.052F), V(0.2F, 0.460F, 0.052F), 4, 0.008F);
        // the block on its plate, with a bright pad on top
        body.Box(ModelMaterials.DarkWood, V(0.16F, LeafFront, 0.16F),
            V(0F, 0.1100F, 0F));
        // Block 0.08..0.14, plate 0.14..0.165, pad 0.165..0.185.
        body.Box(ModelMaterials.GreyMetal, V(0.18F, 0.025F, 0.18F),
            V(0F, 0.1525F, 0F));
        body.Box(ModelMaterials.BrightMetal, V(0.05F, 0.02F, 0.03F),
            V(0F, 0.1750F, 0F));
        // a bent rod with a stack of shrinking discs on it
        body.Rod(ModelMaterials.DarkIron, V(0.165F, 0.380F, 0.030F),
            V(0.110F, 0.380F, 0.030F), 0.006F);
        body.Rod(ModelMaterials.DarkIron, V(0.110F, 0.380F, 0.030F),
            V(0.110F, 0.230F, 0.030F), 0.004F);
        // The discs shrink 0.004 per step, from 0.040 at 0.245 to 0.028 at 0.305. Each is 0.018
        // tall with 0.002 gaps, strung on the rod that ends at 0.23.
        for (int i = 0; i < 4; i++)
            body.Cylinder(ModelMaterials.GreyMetal, 0.040F - i * 0.004F,
                0.018F, V(0.110F, 0.245F + i * 0.02F, 0.030F), V(0F, 0F, 0F), null, 14);

        // gauge arm on its pivot, with a weight at the end
        body.Cylinder(ModelMaterials.GreyMetal, 0.012F, 0.020F,
            V(-0.155F, 0.44F, 0.03F), V(0F, 0F, 90F), null, 10);
        body.Rod(ModelMaterials.DarkIron, V(-0.155F, 0.44F, 0.03F),
            V(-0.100F, 0.20F, 0.030F), 0.006F);
        body.Box(ModelMaterials.GreyMetal, V(0.050F, 0.035F, 0.035F),
            V(-0.098F, 0.19F, 0.03F), V(0F, 0F, 13F));

        // tall frame, screw and hand wheel
        var upper = new ModelKit();
        upper.Box(ModelMaterials.UprightWood, V(0.07F, 0.40F, 0.10F),
            V(-0.20F, 0.700F, 0F));
        upper.Box(ModelMaterials.UprightWood, V(0.07F, 0.40F, 0.10F),
            V(0.20F, 0.700F, 0F));
        upper.Box(ModelMaterials.DarkWood, V(0.48F, 0.08F, 0.12F),
            V(0F, 0.86F, 0F));
        upper.Rivets(ModelMaterials.YellowMetal,
            V(-0.2F, 0.86F, 0.061F), V(0.2F, 0.86F, 0.061F), 2, 0.009F);
        upper.Rod(ModelMaterials.GreyMetal, V(0F, 0.58F, 0F),
            V(0F, 0.93F, 0F), 0.020F, 10);
        // Rings at 0.600, 0.625 … 0.800, nine in all. The 0.81 bound leaves room so rounding from
        // the repeated +0.025 keeps the last one. The capped loop below gives 0.30..0.40, five
        // rings.
        for (float y = 0.60F; y < 0.81F; y += 0.025F)
            upper.Ring(ModelMaterials.GreyMetal, 0.021F, 0.008F,
                V(0F, y, 0F), V(0F, 0F, 0F), 10);
        // The foot spans 0.54..0.58, at the screw's lower end.
        upper.Box(ModelMaterials.GreyMetal, V(0.12F, 0.04F, 0.12F),
            V(0F, 0.56F, 0F));
        upper.Cylinder(ModelMaterials.YellowMetal, 0.035F, 0.020F,
            V(0F, 0.91F, 0F), V(0F, 0F, 0F), null, 6);
        upper.Ring(ModelMaterials.YellowMetal, 0.070F, 0.010F,
            V(0F, 0.935F, 0F), V(0F, 0F, 0F), 20);
        // The bars are 0.14 long, twice the 0.07 wheel radius, so the spokes reach the rim.
        upper.Box(ModelMaterials.YellowMetal, V(0.14F, 0.008F, 0.008F),
            V(0F, 0.935F, 0F));
        upper.Box(ModelMaterials.YellowMetal, V(0.008F, 0.008F, 0.14F),
            V(0F, 0.935F, 0F));
        upper.Cylinder(ModelMaterials.YellowMetal, 0.020F, 0.020F,
            V(0F, 0.935F, 0F), V(0F, 0F, 0F), null, 10);

        // low beam, the screw run down onto the block, and a handle bar
        var capped = new ModelKit();
        // The low beam is LeafFront (0.06) tall at 0.45 (0.42..0.48). The screw runs from LatchY
        // (0.28) to 0.5. Its foot spans 0.25..0.28, above the pad's top at 0.185.
        capped.Box(ModelMaterials.DarkWood, V(0.48F, LeafFront, 0.12F),
            V(0F, 0.45F, 0F));
        capped.Rod(ModelMaterials.GreyMetal, V(0F, LatchY, 0F),
            V(0F, 0.5F, 0F), 0.016F, 10);
        for (float y = 0.30F; y < 0.41F; y += 0.025F)
            capped.Ring(ModelMaterials.GreyMetal, 0.017F, 0.007F,
                V(0F, y, 0F), V(0F, 0F, 0F), 10);
        capped.Box(ModelMaterials.GreyMetal, V(0.1F, 0.03F, 0.1F),
            V(0F, 0.265F, 0F));
        capped.Rod(ModelMaterials.YellowMetal, V(-0.06F, 0.49F, 0F),
            V(LeafFront, 0.49F, 0F), 0.006F);

        return new StationModel
        {
            Body = body.Build(),
            Upper = upper.Build(),
            Capped = capped.Build()
        };
    }

    /// <summary>
    /// The mortar: a hooped log with a stone bowl on it and ore in the bowl,
    /// a tied sack beside it; the pestle leans up high in the upper entry and
    /// low in the capped one.
    /// </summary>
    private static StationModel Mortar()
    {
        void Pestle(ModelKit kit, Vector3 handleTop)
        {
            // The grip is fixed just above the bowl rim at 0.36, so only handleTop changes the
            // lean. The head runs from 0.03 below the grip, away from the top, to 0.05 above it
            // along the handle's line, and the sphere rounds its lower end.
            Vector3 grip = V(-0.03F, 0.385F, 0.025F);
            kit.Rod(ModelMaterials.Wood, grip, handleTop, 0.016F, 8);
            // the stone head below the grip, with its round end
            kit.Rod(ModelMaterials.RoughStone,
                grip + (grip - handleTop).Normalized() * 0.03F,
                grip + (handleTop - grip).Normalized() * 0.05F,
                0.036F, 10, 0.020F);
            kit.Sphere(ModelMaterials.RoughStone, 0.036F,
                grip + (grip - handleTop).Normalized() * 0.03F);
        }

        // Stump 0..0.18, end grain 0.179..0.183, bowl 0.18..0.36 flaring 0.16→0.20, rim ring at
        // 0.36, grit at 0.352 inside.
        var body = new ModelKit();
        // log block with an iron hoop, end grain on top
        body.Cylinder(ModelMaterials.Bark, 0.18F, 0.18F,
            V(0F, 0.09F, 0F), V(0F, 0F, 0F), null, 14);
        body.Cylinder(ModelMaterials.DarkIron, 0.184F, 0.020F,
            V(0F, 0.14F, 0F), V(0F, 0F, 0F), null, 14);
        body.Cylinder(ModelMaterials.EndGrain, 0.176F, 0.004F,
            V(0F, 0.181F, 0F), V(0F, 0F, 0F), null, 14);
        // the stone bowl, its rim and the grit inside
        body.Cylinder(ModelMaterials.RoughStone, 0.16F, 0.18F,
            V(0F, 0.27F, 0F), V(0F, 0F, 0F), 0.20F, 18);
        body.Ring(ModelMaterials.RoughStone, 0.18F, 0.04F,
            V(0F, 0.36F, 0F), V(0F, 0F, 0F), 24);
        body.Cylinder(ModelMaterials.DarkGrit, 0.165F, 0.004F,
            V(0F, 0.352F, 0F), V(0F, 0F, 0F), null, 18);
        // ore lumps in the bowl
        foreach ((float ox, float oz) in new[] { (0.05F, 0.03F), (-0.04F, 0.06F),
            (0.02F, -0.06F), (-0.07F, -0.02F) })
            body.Sphere(ModelMaterials.Ore, 0.016F, V(ox, 0.356F, oz),
                new Vector3(1F, 0.6F, 1F), default, 6);
        // a tied sack off to the side with ore spilled round it
        body.Sphere(ModelMaterials.Burlap, 0.065F, V(0.18F, LeafFront, 0.18F),
            new Vector3(1F, 0.95F, 0.9F));
        body.Cylinder(ModelMaterials.Burlap, 0.026F, 0.04F,
            V(0.18F, 0.135F, 0.18F), V(0F, 0F, 0F), 0.036F, 10);
        body.Ring(ModelMaterials.Cord, 0.026F, 0.008F,
            V(0.18F, 0.125F, 0.18F), V(0F, 0F, 0F), 16);
        body.Sphere(ModelMaterials.Ore, 0.020F, V(0.18F, 0.160F, 0.18F),
            new Vector3(1F, 0.7F, 1F), default, 6);
        body.Sphere(ModelMaterials.Ore, 0.018F, V(0.1F, 0.012F, 0.215F),
            new Vector3(1F, 0.7F, 1F), default, 6);
        body.Sphere(ModelMaterials.Ore, 0.016F, V(0.215F, 0.011F, 0.08F),
            new Vector3(1F, 0.7F, 1F), default, 6);
        // the pestle leaning up high
        var upper = new ModelKit();
        Pestle(upper, V(0.10F, 0.82F, -0.09F));
        // the pestle leaning low
        var capped = new ModelKit();
        Pestle(capped, V(0.08F, 0.49F, -0.07F));

        return new StationModel
        {
            Body = body.Build(),
            Upper = upper.Build(),
            Capped = capped.Build()
        };
    }
}
