/*
 * Draws speed streaks from 260 fixed points, seeded the same on every run, which are wrapped each
 * frame into a 140-unit cube centred on the camera so a small set tiles all space. The mesh is
 * rebuilt from scratch on every Update call.
 */
using Godot;

namespace Brarato.Game.Client.Raid;

// CPU-Staubpartikel in einem Würfel um die Kamera —
// streaken mit der Geschwindigkeit. Nur Optik.
public partial class SpeedDust : MeshInstance3D
{
    private const int Count = 260;
    private const float Box = 140f;
    private readonly Vector3[] _p = new Vector3[Count];
    private readonly ImmediateMesh _mesh = new();

    public override void _Ready()
    {
        var rnd = new RandomNumberGenerator { Seed = 1234 };
        for (int i = 0; i < Count; i++)
            _p[i] = new Vector3(rnd.RandfRange(0, Box), rnd.RandfRange(0, Box), rnd.RandfRange(0, Box));
        Mesh = _mesh;
        CastShadow = ShadowCastingSetting.Off;
        MaterialOverride = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            NoDepthTest = false,
        };
        TopLevel = true; // weltfest, nicht am Schiff gekoppelt
    }

    /// <summary>Pro Frame: Staub um die Kamera neu aufbauen, Streaks entlang der Geschwindigkeit.</summary>
    public void Update(Vector3 cam, Vector3 vel)
    {
        // Vertices are world positions, so the transform is reset to identity.
        GlobalTransform = Transform3D.Identity;
        _mesh.ClearSurfaces();
        float speed = vel.Length();
        // Opacity ramps up to 0.35 between speed 8 and 68, so speed 38 gives 0.175. Below about
        // 9.7 the cleared mesh stays empty.
        float fade = Mathf.Clamp((speed - 8f) / 60f, 0f, 1f) * 0.35f;
        if (fade <= 0.01f) return;
        // The streak is always 5% of velocity, so at speed 100 a line is 5 units long.
        var streak = vel * Mathf.Clamp(0.05f, 0f, 1f);
        // Würfel um die Kamera — wrap per PosMod
        var min = cam - new Vector3(Box, Box, Box) * 0.5f;
        _mesh.SurfaceBegin(Mesh.PrimitiveType.Lines);
        for (int i = 0; i < Count; i++)
        {
            var local = _p[i] - min;
            // PosMod keeps each offset in [0, Box), so -10 becomes 130 and points leaving one side
            // reappear on the other.
            local = new Vector3(Mathf.PosMod(local.X, Box), Mathf.PosMod(local.Y, Box), Mathf.PosMod(local.Z, Box));
            var w = min + local;
            // Fade per Weltdistanz
            float d = 1f - Mathf.Clamp(w.DistanceTo(cam) / 70f, 0f, 1f);
            var col = new Color(0.75f, .85f, 1f, fade * d);
            _mesh.SurfaceSetColor(col); _mesh.SurfaceAddVertex(w);
            _mesh.SurfaceSetColor(new Color(col, 0)); _mesh.SurfaceAddVertex(w - streak);
        }
        _mesh.SurfaceEnd();
    }
}
