using System;
using System.Linq;
using Godot;
using Brarato.Core.Stations;
using Brarato.Net;

namespace Brarato.Client
{
    // The crucible: a dark brimmed bowl holding a molten pool, with a cooling cap above it.
    public partial class CrucibleDrawing : Control
    {
        public string Caption { get; set; } = "Empty";
        private const float DesignWidth = 398f;
        private const float DesignHeight = 300f;

        private const float BrimKg = 8f;  // what the drawing takes as full

        private double _time;

        public CrucibleDrawing()
        {
            MouseFilter = MouseFilterEnum.Stop;
            TooltipText = "The crucible: drag its pool onto a mould to pour";
        }

        public StationStateMessage? State { get; set; }
        public float SolidKg { get; set; }

        public override void _Process(double delta) => _time += delta;

        // Dragging it starts the same pool-drag as the furnace's pool, from this container.
        public override Variant _GetDragData(Vector2 atPosition) => FurnaceDrawing.DragPool(this, State);

        public override void _Draw()
        {
            // Uniform scale that fits the 398x300 design and centres it; a 796x300 control gives
            // Sc 1 and origin x 199.
            float Sc = Math.Min(Size.X / DesignWidth, Size.Y / DesignHeight);
            Vector2 origin = (Size - new Vector2(DesignWidth, DesignHeight) * Sc) / 2f;
            Vector2 Bp(float x, float y) => origin + new Vector2(x, y) * Sc;

            StationStateMessage? s = State;
            float temp = s?.TemperatureC ?? 20f;
            bool lit = s?.Lit ?? false;

            // --- the bowl: brimmed clay ---
            (Color fire, _, float shine) = FurnaceArea.FireColour(temp);
            // The product of two sines stays within -1..1, so a lit pool flickers between 0.7 and
            // 1.0; unlit it stays steady.
            float flick = lit ? 0.85f + 0.15f * (float)Math.Sin(_time * 9.3) * (float)Math.Sin(_time * 5.1) : 1f;

            Vector2[] bowl = [Bp(60f, 40f), Bp(338f, 40f), Bp(338f, 290f), Bp(60f, 290f)];
            DrawColoredPolygon(bowl, new Color("#1a1715"));
            DrawPolyline([.. bowl, bowl[0]], new Color("#3a332c"), 2f);

            // --- the pool: the fire's colour rising and cooling ---
            Vector2[] poolBody = Curve(Bp, (80f, 250f), (199f, 200f), (318f, 250f))
                .Concat([Bp(318f, 280f), Bp(80f, 280f)])
                .ToArray();
            Color poolColour;
            // An unlit pool above 450 C still glows, cooling with the fire's colour.
            if (lit || temp > 450f)
            {
                poolColour = fire.Darkened(0.35f);
                poolColour.A = shine * flick;
            }
            else
            {
                poolColour = new Color("#2a1a14");
            }
            DrawColoredPolygon(poolBody, poolColour);
            if (lit)
            {
                Vector2[] surface = Curve(Bp, (90f, 268f), (199f, 236f), (308f, 268f));
                Color glint = fire.Lightened(0.15f);
                glint.A = 0.7f * flick;
                DrawPolyline(surface, glint, 3f * Sc, false);
            }

            // --- the cap: broad and low above the bowl ---
            Vector2[] cap = [Bp(130f, 120f), Bp(150f, 230f), Bp(248f, 230f), Bp(268f, 120f)];
            DrawColoredPolygon(cap, new Color("#2a2522"));
            DrawPolyline([.. cap, cap[0]], new Color("#6e6450"), 2f);

            // --- a filmed surface above the pool, rising with its weight ---
            float poolKg = s?.Contents.Where(c => c.Place == StationPlace.Container).Sum(c => c.Kg) ?? 0f;
            if (poolKg > 0.01f)
            {
                // The film rises 95 units at most, reached when the pool weighs BrimKg; e.g. 4 kg
                // gives 226 - 0.5*95 = 178.5.
                float filmTop = 226f - Math.Min(1f, poolKg / BrimKg) * 95f;
                // The top edge widens with height: at 178.5 it juts 8.55 units past each side.
                float filmBow = (226f - filmTop) * 0.18f;
                DrawColoredPolygon(
                [
                    Bp(151f - filmBow, filmTop), Bp(247f + filmBow, filmTop),
                    Bp(247f, 226f), Bp(151f, 226f),
                ], temp > 1000f ? new Color("#f7b13a") : new Color("#f08a3a"));
            }

            // --- metal at the bottom of the pool ---
            if (SolidKg > 0.01f)
            {
                // The transform squashes the circle to 45% height so it lies flat; radius grows 3
                // per kg from 8 and caps at 26 from 6 kg.
                DrawSetTransform(Bp(199f, 218f), 0f, new Vector2(1f, 0.45f));
                DrawCircle(Vector2.Zero, Math.Min(26f, 8f + SolidKg * 3f) * Sc, new Color("#77797c"));
                // Reset the transform, or the caption below would be drawn squashed and offset.
                DrawSetTransform(Vector2.Zero, 0f, null);
            }

            // --- the caption, out on the bench ---
            DrawString(Look.Engraved, Bp(0f, 104f), Tr(Caption), HorizontalAlignment.Center,
                DesignWidth * Sc, Look.Px(13f * Sc), BenchStyle.Text);
        }

        // The pool's top edge: a quadratic sag from one brim to the other.
        private static Vector2[] Curve(Func<float, float, Vector2> place, (float, float) from, (float, float) towards, (float, float) to)
        {
            // t runs over 0..1 in sixteen steps, so the first and last points land exactly on the
            // brims.
            Vector2[] points = new Vector2[17];
            for (int i = 0; i <= 16; i++)
            {
                float t = i / 16f;
                float px = (1f - t) * (1f - t) * from.Item1 + 2f * (1f - t) * t * towards.Item1 + t * t * to.Item1;
                float py = (1f - t) * (1f - t) * from.Item2 + 2f * (1f - t) * t * towards.Item2 + t * t * to.Item2;
                points[i] = place(px, py);
            }
            return points;
        }
    }
}
