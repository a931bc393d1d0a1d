/*
 * Draws a faction emblem as a fixed-size square Godot control. A shield outline is filled dark,
 * tinted with the faction colour and outlined. A mark is then drawn on it, chosen by the faction's
 * Kind. The faction is looked up in OpsModel by FactionId on each redraw.
 */
using Godot;
namespace Brarato.Game.Client.Hangar
{
    /// <summary>A faction's sigil: deep plate, faction arc, and its glyph mark.</summary>
    public partial class FactionEmblem : Control
    {
        public string FactionId = string.Empty;
        public FactionEmblem(string factionId, float size = 44f)
        {
            FactionId = factionId;
            CustomMinimumSize = new Vector2(size, size);
            // Ignore lets mouse events pass through to controls beneath the emblem.
            MouseFilter = MouseFilterEnum.Ignore;
        }
        public override void _Draw()
        {
            var arc = OpsModel.FactionColor(FactionId);
            // Radius fits the smaller side, inset 1.5 px; for a 44x44 control, r = 22 - 1.5 =
            // 20.5.
            var r = Mathf.Min(Size.X, Size.Y) / 2 - 1.5f;
            var c = Size / 2;
            // Five points: top corners at ±0.85r, sides 0.15r below centre, tip at the bottom
            // centre.
            var shield = new[]
            {
                c + new Vector2(-r * 0.85f, -r), c + new Vector2(r * 0.85f, -r),
                c + new Vector2(r * 0.85f, r * 0.15f), c + new Vector2(0, r),
                c + new Vector2(-r * 0.85f, r * 0.15f),
            };
            DrawColoredPolygon(shield, new Color(0.04f, 0.08f, 0.14f, 0.95f));
            // The second fill lays a 14% alpha faction tint over the dark plate.
            DrawColoredPolygon(shield, new Color(arc.R, arc.G, arc.B, 0.14f));
            // Repeating the first point closes the outline.
            DrawPolyline([.. shield, shield[0]], arc, 1.5f, true);
            // Every mark dimension scales from m, half the shield radius.
            var m = r * 0.5f;
            var mark = new Color(arc.R, arc.G, arc.B, 0.9f);
            // A missing faction gives a null Kind, which also falls to the default sigil.
            switch (OpsModel.Faction(FactionId)?.Kind)
            {
                case "Machine": // a crisp square reticle
                    DrawRect(new Rect2(c - new Vector2(m * 0.45f, m * 0.55f), new Vector2(m * 0.9f, m * 0.9f)), mark, false, 2f);
                    // Ticks run left, right and up from the reticle, raised 0.1m like the centre
                    // dot.
                    foreach (var d in new[] { Vector2.Left, Vector2.Right, Vector2.Up })
                        DrawLine(c + d * m * 0.5f - new Vector2(0, m * 0.1f), c + d * m * 1.05f - new Vector2(0, m * 0.1f), mark, 2f);
                    DrawCircle(c - new Vector2(0, m * 0.1f), m * 0.16f, mark);
                    break;
                case "Human": // a heraldic cross
                    DrawLine(c + new Vector2(-m, -m * 0.9f), c + new Vector2(m, m * 0.7f), mark, 2.5f, true);
                    DrawLine(c + new Vector2(m, -m * 0.9f), c + new Vector2(-m, m * 0.7f), mark, 2.5f, true);
                    DrawLine(c + new Vector2(-m * 0.55f, m * 0.15f), c + new Vector2(-m * 0.15f, m * 0.55f), mark, 2.5f, true);
                    DrawLine(c + new Vector2(m * 0.55f, m * 0.15f), c + new Vector2(m * 0.15f, m * 0.55f), mark, 2.5f, true);
                    break;
                default: // a seven-branch sigil
                    var c2 = c - new Vector2(0, m * 0.1f);
                    DrawCircle(c2, m * 0.35f, new Color(mark.R, mark.G, mark.B, 0.75f));
                    for (int i = 0; i < 7; i++)
                    {
                        // Seven rays spaced Tau/7 apart, the first pointing along +X.
                        var ang = i * Mathf.Tau / 7;
                        var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                        DrawLine(c2 + dir * m * 0.5f, c2 + dir * m * 0.95f, mark, 2f, true);
                    }
                    break;
            }
        }
    }
}
