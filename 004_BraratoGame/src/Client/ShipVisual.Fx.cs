using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client;

/// <summary>Engine and RCS effects per frame, thruster emissive taming, shield-gate ripples and the inline
/// (synchronous) static-mesh merge.</summary>
public partial class ShipVisual
{
    static ShipVisual()
    {
        _variants = new();
        _variantSet = new();
        SideFaces = new[] { Direction.PosX, Direction.NegX, Direction.PosZ, Direction.NegZ };
        Neighbours = new[] { new Int3(1, 0, 0), new Int3(-1, 0, 0), new Int3(0, 1, 0), new Int3(0, -1, 0), new Int3(0, 0, 1), new Int3(0, 0, -1) };
        MergeCache = new();
        DefaultMat = new StandardMaterial3D { AlbedoColor = new Color(0.5f, 0.52f, 0.55f), Metallic = 0.6f, Roughness = 0.5f };
        NoEngine = Args.Has("--no-engine-fx");
        NoPuffs = Args.Has("--no-rcs-puffs");
        ThrustTest = Args.Get("--thrust-test");
        NoRippleLookDev = OS.GetEnvironment("BRARATO_LOOKDEV_NORIPPLE") == "1";
    }

    /// <summary>Thruster emission at rest is dimmed to this fraction; full throttle restores it.</summary>
    const float IdleEmission = 0.25f;

    /// <summary>Per-thruster throttles from the server (own ship); they override the throttle passed to UpdateFx.</summary>
    public void SetThrusterThrottles(ReadOnlySpan<float> throttles)
    {
        if (_thr.Length != throttles.Length) _thr = new float[throttles.Length];
        throttles.CopyTo(_thr);
        _thrExternal = true;
    }

    /// <summary>Per-frame engine effects: smoothed throttle (boost lifts it to 1.4) drives plumes and thruster
    /// emission; measured acceleration fires the RCS puffs; shield gates advance their ripples. Far ships
    /// (<paramref name="forceFx"/> false) only keep their motion history and gate clocks.</summary>
    public void UpdateFx(Transform3D xform, float throttle, bool boost, float dt, bool forceFx = false)
    {
        if (dt <= 0f) return;
        var vel = _fxInit ? (xform.Origin - _prevPos) / dt : Vector3.Zero;
        var rot = xform.Basis.GetRotationQuaternion();
        var dq = rot * _prevRot.Inverse();
        var omega = _fxInit ? dq.GetAxis().Normalized() * dq.GetAngle() / dt : Vector3.Zero;
        if (!omega.IsFinite()) omega = Vector3.Zero;
        _accW = _fxInit ? (vel - _prevVelW) / dt : Vector3.Zero;
        _alpha = _fxInit ? (omega - _prevOmega) / dt : Vector3.Zero;
        _prevPos = xform.Origin; _prevVelW = vel; _prevVel = vel; _prevRot = rot; _prevOmega = omega;
        _fxInit = true;
        UpdateShieldGates(dt, forceFx);
        if (!forceFx || NoEngine) return;

        if (_thrExternal && _thr.Length > 0) throttle = _thr.Max();
        var target = boost ? 1.4f : Mathf.Clamp(throttle, 0f, 1f);
        // Spool up fast, down slower, so short taps still show.
        _throttleS = Mathf.MoveToward(_throttleS, target, dt * (target > _throttleS ? 4f : 2f));
        var q = Q(_throttleS);
        if (q != _lastFxQ)
        {
            _lastFxQ = q;
            SetThrottle(_throttleS);
            foreach (var (mat, rest, col) in _emissive)
            {
                mat.Emission = col;
                mat.EmissionEnergyMultiplier = rest * (IdleEmission + (1f - IdleEmission) * Mathf.Min(q, 1f));
            }
        }
        if (ThrustTest != null && (_thrustLogT -= dt) <= 0)
        {
            _thrustLogT = 1.0;
            Log.Info("thrust", $"{Name}: throttle {_throttleS:0.00} q {q:0.00} accel {_accW.Length():0.0} m/s² rcs {_rcs.Count(r => r.Node.Visible)}/{_rcs.Count}");
        }

        if (NoPuffs || _rcs.Count == 0) return;
        var inv = xform.Basis.Inverse();
        _accel = inv * _accW;
        var alphaL = inv * _alpha;
        foreach (var (p, d, node) in _rcs)
        {
            if (!GodotObject.IsInstanceValid(node)) continue;
            // A jet fires against the push it gives: exhaust out along d drives the hull along -d; turning
            // adds the push its offset gives about the centre.
            var push = Mathf.Max(0f, -d.Dot(_accel)) / 12f + Mathf.Max(0f, -d.Dot(alphaL.Cross(p))) / 6f;
            var puff = Mathf.Clamp(push, 0f, 1f);
            var pq = Mathf.Round(puff * 8f) / 8f;
            node.Visible = pq > 0f;
            if (!node.Visible) continue;
            node.MaterialOverride = FxVariant(_puffMat!, ("puff", pq));
            node.Scale = Vector3.One * (0.4f + 0.8f * pq);
        }
    }

    /// <summary>Gives each thruster module its own copy of its emissive materials and dims them to the idle
    /// level; UpdateFx brings them up with the throttle.</summary>
    void TameEmissive(Node visual)
    {
        foreach (var mi in visual.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>().Prepend(visual as MeshInstance3D))
        {
            if (mi?.Mesh == null) continue;
            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
            {
                if ((mi.GetSurfaceOverrideMaterial(s) ?? mi.Mesh.SurfaceGetMaterial(s)) is not BaseMaterial3D bm || !bm.EmissionEnabled) continue;
                var own = (BaseMaterial3D)bm.Duplicate();
                _emissive.Add((own, bm.EmissionEnergyMultiplier, bm.Emission));
                own.EmissionEnergyMultiplier = bm.EmissionEnergyMultiplier * IdleEmission;
                mi.SetSurfaceOverrideMaterial(s, own);
            }
        }
    }

    /// <summary>RCS jets: a hidden gas-puff billboard on each face of every omni thruster, pointing out of it.</summary>
    void BuildRcs(Blueprint bp, ModuleCatalog cat)
    {
        if (NoPuffs) return;
        _puffMat ??= new ShaderMaterial { Shader = new Shader { Code = PuffShader } };
        foreach (var placed in bp.Modules)
        {
            if (!_slots.TryGetValue(placed.Slot, out var root) || !cat.TryGet(placed.ModuleId, out var def) || !def.OmniThrust || def.Thrust <= 0f) continue;
            var half = ShipGeometry.Extents(def) * 0.5f;
            foreach (var n in Neighbours)
            {
                var d = root.Basis * new Vector3(n.X, n.Y, n.Z);
                var p = root.Position + d * (Mathf.Abs(half.Dot(new Vector3(n.X, n.Y, n.Z))) + 0.15f);
                var jet = new MeshInstance3D
                {
                    Name = "Rcs", Mesh = new QuadMesh { Size = Vector2.One }, MaterialOverride = FxVariant(_puffMat, ("puff", 0f)),
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, VisibilityRangeEnd = 600f, Visible = false, Position = p,
                };
                AddChild(jet);
                _rcs.Add((p, d.Normalized(), jet));
            }
        }
    }

    /// <summary>Starts a ripple ring at <paramref name="at"/> (metres from the field centre) with the given fade
    /// and contact-flash radius; reduced screen effects keep the membrane still.</summary>
    void Ripple(ShieldGate gate, Vector2 at, float decay, float flashRadius, float strength = 1f)
    {
        gate.RippleT = 0f;
        gate.Mat.SetShaderParameter("ripple_pos", at);
        gate.Mat.SetShaderParameter("ripple_t", 0f);
        gate.Mat.SetShaderParameter("ripple_decay", decay);
        gate.Mat.SetShaderParameter("flash_r", Mathf.Max(flashRadius, 0.1f));
        gate.Mat.SetShaderParameter("ripple_k", NoRippleLookDev || GamePrefs.ReduceScreenEffects ? 0f : Mathf.Clamp(strength, 0f, 1f));
        ShieldGateRipples++;
    }

    /// <summary>A hit or contact at a world point ripples the nearest shield gate of this ship.</summary>
    public void ShieldGateHit(Vector3 worldPoint, float strength)
    {
        EnsureShieldGates();
        ShieldGate best = null; var bestD = float.MaxValue; var local = Vector3.Zero;
        foreach (var gate in _gates)
        {
            if (!GodotObject.IsInstanceValid(gate.Quad) || !gate.Quad.IsInsideTree()) continue;
            var qt = new Transform3D(gate.Quad.GlobalTransform.Basis.Orthonormalized(), gate.Quad.GlobalPosition);
            var l = qt.AffineInverse() * worldPoint;
            var d = l.LengthSquared();
            if (d < bestD) { bestD = d; best = gate; local = l; }
        }
        if (best != null) Ripple(best, new Vector2(local.X, local.Y), 2.2f, 1.8f, strength);
    }

    /// <summary>The merge run inline on the main thread: the worker half, then both meshes at once.</summary>
    private static class MergeIO
    {
        public static (ArrayMesh, ArrayMesh?) Go(List<MergeJob> jobs)
        {
            var mats = new List<Material>();
            var src = new List<(SurfaceData Data, Transform3D Xform, int Group, Color? Proxy)>(jobs.Count);
            foreach (var j in jobs)
            {
                while (mats.Count <= j.Group) mats.Add(null!);
                mats[j.Group] = j.Mat;
                Color? px = null;
                // Same proxy rule as the worker path: opaque ArrayMesh surfaces only.
                if (j.Mesh is ArrayMesh && !(j.Mat is BaseMaterial3D tm && tm.Transparency != BaseMaterial3D.TransparencyEnum.Disabled))
                { var c = j.Mat is BaseMaterial3D bm ? bm.AlbedoColor * (bm.AlbedoTexture == null ? 1f : 0.55f) : new Color(0.4f, 0.42f, 0.45f, 1f); c.A = 1f; px = c; }
                src.Add((SurfaceData.Get(j.Mesh, j.Surface), j.Xform, j.Group, px));
            }
            var r = CpuMerge(src, mats.Count);
            return (r.ToMesh(mats), r.ToProxy(ProxyMaterial));
        }
    }
}
