/*
 * Draws item icon shapes in coordinates given as fractions of the pen's box, so one shape scales
 * to any icon size. Each shape layers polygons, lines and circles in lighter or darker shades of
 * the single colour it is given, with later calls drawn over earlier ones.
 */
using Godot;

namespace Brarato.Game.Client.Hangar;

public partial class ItemIcon : Control
{
    readonly partial struct Pen
    {
        /// A point given in fractions of the box (0..1 on each side).
        Vector2 P(float x, float y) => box.Position + new Vector2(x, y) * box.Size;

        /// The base line width: 1.5 px on a 48 px box, never under 1.
        float W => Mathf.Max(1f, box.Size.X / 32f);

        /// <summary>
        /// Equal radii on both axes, paired with the colour lightened by 0.45.
        /// </summary>
        void Circle(Color c, float cx, float cy, float r) => Ellipse(c, c.Lightened(.45f), cx, cy, r, r);

        void Hex(Color c)
        {
            // The outer hexagon spans 0.15 to 0.85 across and 0.1 to 0.9 down; the inner one spans
            // about half of that on each axis, and a small lightened dot sits on the centre.
            Poly(c.Darkened(.2f), .5f,.1f, .85f,.3f, .85f,.7f, .5f,.9f, .15f,.7f, .15f,.3f);
            Poly(c, .5f,.3f, .67f,.4f, .67f,.6f, .5f,.7f, .33f,.6f, .33f,.4f);
            Circle(c.Lightened(.4f), .5f, .5f, .06f);
        }

        void Blob(Color c)
        {
            // A nine-point irregular outline with two highlight dots of different lightness.
            Poly(c, .2f,.5f, .28f,.26f, .48f,.16f, .7f,.22f, .84f,.42f, .8f,.7f, .6f,.86f, .34f,.84f, .18f,.7f);
            Circle(c.Lightened(.5f), .38f, .38f, .07f);
            Circle(c.Lightened(.3f), .62f, .6f, .05f);
        }

        void Fragment(Color c)
        {
            Poly(c, .12f,.3f, .46f,.14f, .58f,.3f, .88f,.22f, .8f,.58f, .9f,.82f, .5f,.76f, .2f,.88f, .26f,.58f);
            // The two line runs share the point (0.42, 0.48), so the dark marks meet there.
            Line(c.Darkened(.45f), .8f, .46f,.14f, .42f,.48f, .8f,.58f);
            Line(c.Darkened(.45f), .8f, .42f,.48f, .5f,.76f);
            Circle(c.Darkened(.5f), .3f, .42f, .04f);
            Circle(c.Darkened(.5f), .66f, .4f, .04f);
        }

        void Core(Color c)
        {
            // Three concentric rings with radii 0.38, 0.24 and 0.1, each lighter than the one
            // below it.
            Ellipse(c.Darkened(.5f), c, .5f, .5f, .38f, .38f);
            Ellipse(c.Darkened(.2f), c.Lightened(.3f), .5f, .5f, .24f, .24f);
            Circle(c.Lightened(.6f), .5f, .5f, .1f);
        }
    }
}
