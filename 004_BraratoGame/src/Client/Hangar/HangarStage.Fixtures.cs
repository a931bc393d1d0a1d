using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarato.Game.Client.Hangar;

public partial class HangarStage : Node3D
	{
		/// <summary>World Z for a wall-side rack/nook/panel so its whole footprint (origin ± half,
		/// in the local X mirror frame) clears bay props, station ends and every other adornment
		/// on the same surface — chosen free, never a guessed constant. `extra` is one prop big
		/// enough to engulf an unknown asset (column glbs); footprint-known props list here.</summary>
		private float FreeWallZ(float want, float half, float side, (float z, float h)? extra = null)
		{
			var blocked = new List<(float z, float h)>();
			if (extra is { } x) blocked.Add(x);
			foreach (var (name, list) in _kitPlacements)
			{
				// footprint half-width by prop (-1 = not counted as a wall blocker)
				float fw = name switch { "hangar_pillar" => 1.15f, "hangar_buttress" => 0.85f,
					"hangar_parts_rack" or "hangar_catwalk_stairs" => 1.6f,
					"hangar_wall_niche" or "hangar_wall_sign" or "hangar_wall_hazard" or "hangar_wall_lightbox" => half > 1f ? 2.5f : -1, _ => -1 };
				if (fw < 0) continue;
				foreach (var tf in list)
				{
					var o = tf.Origin;
					// Kit placements are in the mirrored X frame, so a prop's wall side is the
					// sign of -X and its Z is negated. Only floor-level props (Y < 1) within 4 m
					// of the side wall count.
					if (MathF.Abs(o.X) > _bayDims.X / 2 - 4 && o.Y < 1 && MathF.Sign(-o.X) == side)
						blocked.Add((-o.Z, fw));
				}
			}
			// station shells (both mirrors) have fixed footprints
			var stations = GetNodeOrNull<Node3D>("Bay/Stations");
			// Station shells use their own unmirrored Position, with a fixed 1.4 m half-width and
			// a 7 m band from the wall.
			if (stations != null) foreach (var s in stations.GetChildren().OfType<Node3D>())
				if (MathF.Abs(s.Position.X) > _bayDims.X / 2 - 7 && MathF.Sign(s.Position.X) == side)
					blocked.Add((s.Position.Z, 1.4f));
			// search outward from the wanted Z for a spot clear of every blocker, keeping off the bay ends
			float zLim = _bayDims.Z / 2 - 6;
			// The search steps outward 0.5 m at a time, trying want + r before want - r. Example:
			// one blocker at z 10 with h 1.6, half 1, want 10. The gap must exceed 2.6, so 12.5
			// fails and 13 is returned.
			for (float r = 0; r < _bayDims.Z; r += .5f)
				foreach (float z in new[] { want + r, want - r })
					if (MathF.Abs(z) < zLim && blocked.All(b => MathF.Abs(z - b.z) > b.h + half))
						return z;
			// This fallback is not checked against zLim or any blocker.
			return want; // nothing free — stay where asked
		}

		/// <summary>Re-pack the a08 hangar wall GREEBLE into our industrial steel, RETYPING the
		/// shared materials (FR_Hull/FR_Armor carry the paint-swarm look — every kit mesh that also
		/// uses them asked for different colours but got one; the shields & red jump-points still
		/// read FR_Shield so those stay). Wall meshes are cloned locally so nothing leaks out.</summary>
		private static void RestyleWalls(Node kitDeck)
		{
			// steel with the kit's panel texture (ORM = rough/metal, NORMAL = panel seams) as DEPTH on the
			// wall plane, triplanar so seams tile the columns at World scale.
			var panel = new StandardMaterial3D
			{
				ResourceName = "FR_HangarWall", AlbedoColor = new Color("4b5c70"), Metallic = .6f,
				Roughness = 1, Uv1Triplanar = true, Uv1Scale = Vector3.One / 2.5f, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic,
			};
			// Only the ORM file's presence is tested; the normal map is loaded alongside it.
			// Without the textures, a flat roughness of .35 replaces the textured 1.
			if (ResourceLoader.Exists("res://assets/textures/fr_hangarwall_orm.png"))
			{
				panel.RoughnessTexture = GD.Load<Texture2D>("res://assets/textures/fr_hangarwall_orm.png");
				// In ORM packing, green holds roughness.
				panel.RoughnessTextureChannel = BaseMaterial3D.TextureChannel.Green;
				panel.NormalEnabled = true;
				panel.NormalTexture = GD.Load<Texture2D>("res://assets/textures/fr_hangarwall_normal.png");
				panel.NormalScale = .8f;
			}
			else panel.Roughness = .35f;
			// One cache for the whole deck, so a mesh shared by several wall nodes becomes one
			// clone that they all reuse.
			var clones = new Dictionary<Mesh, Mesh>();
			foreach (var node in kitDeck.GetChildren(false))
			{
				if (!node.Name.ToString().StartsWith("hangar_wall_", StringComparison.Ordinal)) continue;
				// MultiMesh walls (the wall field): restyle the shared mesh in place
				if (node is MultiMeshInstance3D { Multimesh.Mesh: { } m } mmi)
				{
					// The MultiMesh keeps its instances and only its mesh reference changes, so
					// the source mesh stays untouched.
					mmi.Multimesh.Mesh = Restyled(m, panel, clones);
					continue;
				}
				// plain MeshInstance3D glbs (single columns): restyle each mesh below the node
				foreach (var mi in node.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
					if (mi.Mesh is { } mesh) mi.Mesh = Restyled(mesh, panel, clones);
			}
		}

		/// <summary>Clone a mesh, retying FR_Hull/FR_Armor surfaces to the brand panel (cached per source).</summary>
		private static Mesh Restyled(Mesh m, Material panel, Dictionary<Mesh, Mesh> cache)
		{
			if (cache.TryGetValue(m, out var c)) return c;
			var dup = (Mesh)m.Duplicate();
			for (var i = 0; i < dup.GetSurfaceCount(); i++)
			{
				// Matching uses the material's ResourceName, falling back to its file name. A
				// surface with no material gets "" and is never swapped.
				string name = dup.SurfaceGetMaterial(i)?.ResourceName is { Length: > 0 } rn ? rn
					: System.IO.Path.GetFileNameWithoutExtension(dup.SurfaceGetMaterial(i)?.ResourcePath ?? "");
				// Only ArrayMesh surfaces can be re-materialed; other mesh types are still cloned
				// but keep their materials. Swaps is bumped once per replaced surface.
				if ((name is "FR_Hull" or "FR_Armor")) if (dup is ArrayMesh am) { am.SurfaceSetMaterial(i, panel); Swaps++; }
			}
			cache[m] = dup;
			return dup;
		}

		/// <summary>Bay floor read as a DOCK: thin grid rails on the 10 m lanes (skipping the skid pads),
		/// warm bulb-pucks at grid intersections, and edge strips on all 4 walls.</summary>
		private void FloorLights(Node3D d, float hw, float hd, float y0)
		{
			bool OnPad(float x, float z) => Mathf.Abs(x) < 11.4f && Mathf.Abs(z) < 16.4f;
			// rails run only on lanes that are multiples of 10, in 5 m pieces
			bool Lane(float q) => Mathf.Abs(Mathf.PosMod(q + .01f, 10)) < .1f;
			float y = y0 + .01f;
			// ONE mesh both directions (per-strip transforms): one small-object batch
			var strips = new List<Transform3D>();
			for (float x = -hw + 5; x <= hw - 5 + .01f; x += 5) if (Lane(x))
				for (float z = -hd + 5; z < hd - 5; z += 5)
				{
					// Pieces are 2.4 m long and centred in each 5 m cell, so rails read as dashes
					// with 2.6 m gaps.
					float sz = z + 2.5f;
					if (!OnPad(x, sz) && Mathf.Abs(x) < hw - 4) strips.Add(At(new Vector3(x, y, sz), new Vector3(.05f, .015f, 2.4f)));
				}
			for (float z = -hd + 5; z <= hd - 5 + .01f; z += 5) if (Lane(z))
				for (float x = -hw + 5; x < hw - 5; x += 5)
				{
					float sx = x + 2.5f;
					if (!OnPad(sx, z) && Mathf.Abs(sx) < hw - 4) strips.Add(At(new Vector3(sx, y, z), new Vector3(2.4f, .015f, .05f)));
				}
			// edge channels on all 4 walls
			foreach (float e in new[] { -1f, 1f })
			{
				// Edge channel positions are fixed, not taken from hw/hd. They trace a 21.8 × 31.8
				// rectangle just inside the pad bounds (11.4 / 16.4). The long sides are widened
				// by DeckTop so the corners overlap.
				strips.Add(At(new Vector3(e * 10.9f, y, 0), new Vector3(DeckTop, .015f, 31.8f)));
				strips.Add(At(new Vector3(0, y, e * 15.9f), new Vector3(10.9f * 2 + DeckTop, .015f, DeckTop)));
			}
			var mat = Emissive(new Color(WallFace, .62f, 1f, 1f), 1.5f);
			Repeat(d, "FloorStrips", new BoxMesh { Size = Vector3.One }, mat, strips).CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
			// warm bulb-pucks at grid intersections outside the pads — un-shadowed
			var pucks = new List<Transform3D>();
			// Pucks are stepped from -hw and -hd, while rails sit on absolute multiples of 10. The
			// two line up only when hw and hd are multiples of 10.
			for (float x = -hw + 10; x <= hw - 10 + .01f; x += 10)
				for (float z = -hd + 10; z <= hd - 10 + .01f; z += 10)
					if (!OnPad(x, z)) pucks.Add(new Transform3D(Basis.Identity, new Vector3(x, y0 + .012f, z)));
			var puckMat = Emissive(new Color(1f, .74f, .45f, 1f), 6f);
			Repeat(d, "FloorPucks", new CylinderMesh { TopRadius = .19f, BottomRadius = .23f, Height = .03f, RadialSegments = 16 }, puckMat, pucks).CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
			// (warm pucks are emissive props, not OmniLight3Ds)
		}

		/// <summary>Personnel door — chunky bolted frame + twin sliding leaves + status pads,
		/// on-brand hazard sill.</summary>
		private static void PersonnelDoor(Node3D d, Vector3 at, float dir, string label, string tag)
		{
			// Any dir that is not positive turns the door -90°, including 0.
			var root = new Node3D { Name = "PersonnelDoor" + tag, Position = at, Rotation = new Vector3(0, dir > 0 ? Mathf.Pi / 2 : -Mathf.Pi / 2, 0) };
			d.AddChild(root);
			var frame = Metal("5d6b7b", .32f, .7f);
			var trim = Metal("a9b2bb", .25f, .9f);
			var leaf = Metal("2b3644", .38f, .55f);
			var bar = Emissive(new Color(.9f, .95f, 1f, 1f), 7f);
			var hole = Metal("15191e", .6f, .4f);            // the dark gap behind the parted leaves
			// outer frame outline: 8-point polygon with chamfered corners
			Vector2[] bd = { new(-.85f, 0), new(.85f, 0), new(1.45f, .6f), new(1.45f, 2.9f),
				new(.85f, 3.5f), new(-.85f, 3.5f), new(-1.45f, 2.9f), new(-1.45f, .6f) };
			// each side gets its layers offset along the normal pointing away from the opening's centre
			Vector2 inner = new(0, 1.75f);
			for (int i = 0; i < 8; i++)
			{
				var p0 = bd[i]; var p1 = bd[(i + 1) % 8];
				// Edge 0 is the bottom span from (-.85, 0) to (.85, 0).
				if (i == 0) continue; // open bottom — the sill carpet below reads as the doorway floor
				var mid = (p0 + p1) / 2; var t = p1 - p0;
				// toIn points from the opening's centre to the edge midpoint. After the flip, a
				// positive offset always moves outward.
				var toIn = mid - inner; toIn = toIn.Normalized();
				Vector2 n = new Vector2(t.Y, -t.X).Normalized(); if (n.Dot(toIn) < 0) n = -n;
				float ang = Mathf.Atan2(t.Y, t.X);
				// Each segment is lengthened past its edge so neighbours overlap at the chamfered
				// corners.
				float len = t.Length() + .3984f;
				void Seg(float off, float w, float dz, float z0, Material mt) =>
					root.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(len, w, dz) }, MaterialOverride = mt,
						Transform = new Transform3D(new Basis(Vector3.Back, ang), new Vector3(mid.X + n.X * off, mid.Y + n.Y * off, z0)) });
				Seg(.24f, .48f, .5f, .25f, frame);     // box tube
				Seg(.03f, DeckTop, .54f, .25f, trim);  // painted corner fillet
				Seg(-.04f, .045f, .03f, .48f, bar);    // glowing cap on the front
				Seg(-.04f, .045f, .03f, .2f, bar);     // and on the back
				Seg(.5f, .05f, .08f, .04f, trim);      // outer toe plate
			}
			// dark recessed back (deep inside the frame ring, never past the corners)
			root.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(2.9f, 3.5f, .05f) }, MaterialOverride = hole, Position = new Vector3(0, 1.75f, -.12f) });
			// twin leaves with glowing edge/top bars, handle plates and hazard kick panels
			foreach (float s in new[] { -1f, 1f })
			{
				// Leaves centred at ±0.725 and 1.43 wide span 0.01 to 1.44. That leaves a 2 cm
				// seam at the centre and stays inside the 1.45 frame.
				var leafN = new Node3D { Name = s < 0 ? "LeafL" : "LeafR", Position = new Vector3(s * 1.45f / 2, 0, .12f) };
				root.AddChild(leafN);
				leafN.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(1.43f, 3.45f, .12f) }, MaterialOverride = leaf, Position = new Vector3(0, 1.75f, 0) });
				// The bar sits at 0.725 - 0.695 = 0.03 from centre, on each leaf's meeting edge.
				leafN.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(.055f, 3.1f, .13f) }, MaterialOverride = bar, Position = new Vector3(-s * 0.695f, 1.75f, 0) });
				leafN.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(1.05f, .03f, .13f) }, MaterialOverride = bar, Position = new Vector3(0, 3.15f, 0) });
				leafN.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(.28f, .9f, .14f), }, MaterialOverride = trim, Position = new Vector3(s * .18f, 1.6f, 0) });
				leafN.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(1.25f, .32f, .125f), }, MaterialOverride = Mat("FR_Hazard", () => Metal("c9902a", .6f, .2f)), Position = new Vector3(0, .3f, 0) });
			}
			// full-width hazard carpet over the sill
			root.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(3.5f, .03f, .9f) }, MaterialOverride = Mat("FR_Hazard", () => Metal("c9902a", .6f, .2f)), Position = new Vector3(0, .015f, .45f) });
			// status pads either side of the frame
			foreach (float s in new[] { -1f, 1f })
				root.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(.12f, .32f, .04f) }, MaterialOverride = Emissive(s < 0 ? new Color(.3f, 1f, .5f, 1f) : new Color(.4f, .7f, 1f, 1f), 3), Position = new Vector3(s * 2.18f, 1.5f, .05f) });
			// bay label above the lintel
			Sign(root, new Vector3(0, 4.53f, DeckTop), 0, label, new Color(.85f, .93f, 1f, 1f), 3.2f);
		}

		/// <summary>Wall badge: dark insert tile + bottom and LEFT accent bars + writing (workshop sign).</summary>
		private static void Sign(Node3D parent, Vector3 at, float dir, string text, Color c, float width)
		{
			// Unlike doors and ladders, dir 0 means no turn, so a sign can face +Z inside a
			// parent.
			var n = new Node3D { Position = at, Rotation = new Vector3(0, dir == 0 ? 0 : (dir > 0 ? Mathf.Pi / 2 : -Mathf.Pi / 2), 0) };
			parent.AddChild(n);
			n.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(width, .62f, .05f) }, MaterialOverride = Metal("161b22", .35f, .6f) });
			n.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(width, .04f, DeckTop) }, MaterialOverride = Emissive(c, 3), Position = new Vector3(0, -.33f, .01f) });
			n.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(.05f, .5f, DeckTop) }, MaterialOverride = Emissive(c, 3), Position = new Vector3(-width / 2 + .12f, 0, .01f) });
			n.AddChild(new Label3D { Text = text, FontSize = 64, PixelSize = .0045f, Modulate = c, OutlineSize = 0, Position = new Vector3(DeckTop, 0, .03f), Shaded = false, DoubleSided = false, HorizontalAlignment = HorizontalAlignment.Center });
		}

		/// <summary>Caged wall ladder (steel rails and rungs, ochre cage) ascending to `topY`.</summary>
		private static void Ladder(Node3D d, Vector3 at, float dir, float topY)
		{
			var n = new Node3D { Name = "WallLadder", Position = at, Rotation = new Vector3(0, dir > 0 ? Mathf.Pi / 2 : -Mathf.Pi / 2, 0) };
			d.AddChild(n);
			// Rails extend 1.1 m past topY.
			float len = topY - at.Y + 1.1f;
			var rail = Metal("8a949e", .3f, .85f);
			var yellow = Metal("c99a2e", .45f, .3f);
			foreach (float rx in new[] { -0.28f, 0.28f })
				Box(n, new(.07f, len, .07f), new(rx, len / 2, .22f), rail);
			// rungs + wall stand-offs as one mesh, cage hoops as another (one small-object batch each)
			var rungXf = new List<Transform3D>();
			// Rungs stay at or below topY, on a 0.3 m pitch; the wall stand-offs below are every 2
			// m along the full rail.
			for (float y = .3f; y < topY - at.Y; y += .30f)
				rungXf.Add(At(new Vector3(0, y, .22f), new Vector3(.56f, .035f, .035f)));
			for (float y = 1f; y < len; y += 2f)
				foreach (float rx in new[] { -0.28f, 0.28f })
					rungXf.Add(At(new Vector3(rx, y, .10f), new Vector3(.05f, .05f, .22f)));
			Repeat(n, "Rungs", new BoxMesh { Size = Vector3.One }, rail, rungXf);
			var cageXf = new List<Transform3D>();
			// Hoops run from 2.4 m up to 1 m above topY. With a 6 m rise they sit at 2.4, 3.3,
			// 4.2, 5.1, 6.0 and 6.9.
			for (float y = 2.4f; y < topY - at.Y + 1f; y += .9f)
			{
				cageXf.Add(At(new Vector3(0, y, .95f), new Vector3(.9f, .05f, .05f)));
				foreach (float sx in new[] { -0.45f, 0.45f })
					cageXf.Add(At(new Vector3(sx, y, .6f), new Vector3(.05f, .05f, .75f)));
			}
			foreach (var p in new[] { new Vector2(-.45f, .6f), new Vector2(.45f, .6f), new Vector2(-.2f, .95f), new Vector2(.2f, .95f) })
				cageXf.Add(At(new Vector3(p.X, 2.4f + (topY - at.Y + 1 - 2.4f) / 2, p.Y), new Vector3(.04f, topY - at.Y + 1 - 2.4f, .04f)));
			Repeat(n, "Cage", new BoxMesh { Size = Vector3.One }, yellow, cageXf);
			// hazard-tape pad at the foot
			Box(n, new(1.2f, .02f, .9f), new(0, .01f, .6f), Mat("FR_Hazard", () => yellow));
			// top bracket, warm lamp strip and light over the descent
			Box(n, new(.5f, .14f, .22f), new(0, len + .4f, .12f), rail);
			Box(n, new(.42f, .03f, .16f), new(0, len + .32f, .14f), Emissive(new Color(1f, .78f, .5f, 1f), 5));
			n.AddChild(new OmniLight3D { Name = "LadderLamp", Position = new Vector3(0, len + .1f, .5f), OmniRange = 7, LightEnergy = 1.6f, LightColor = new Color(1f, .76f, .5f, 1f), ShadowEnabled = false });
		}
		/// <summary>One MultiMeshInstance3D for a flat list of instances (one small-object batch per category).</summary>
		private static MultiMeshInstance3D Repeat(Node parent, string name, Mesh mesh, Material mat, IReadOnlyList<Transform3D> xf, IReadOnlyList<Color> colors = null)
		{
			// UseColors and TransformFormat are assigned before InstanceCount because Godot only
			// accepts format changes while the count is 0. When colors is given it needs at least
			// xf.Count entries.
			var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseColors = colors != null, Mesh = mesh, InstanceCount = xf.Count };
			for (int i = 0; i < xf.Count; i++) { mm.SetInstanceTransform(i, xf[i]); if (colors != null) mm.SetInstanceColor(i, colors[i]); }
			var mmi = new MultiMeshInstance3D { Name = name, Multimesh = mm, MaterialOverride = mat };
			parent.AddChild(mmi);
			return mmi;
		}
		/// <summary>
		/// Scale only, with no rotation. With a unit box the scale is the final size.
		/// </summary>
		private static Transform3D At(Vector3 pos, Vector3 scale) => new(Basis.Identity.Scaled(scale), pos);
		/// <summary>
		/// Black albedo leaves only the emission visible.
		/// </summary>
		private static StandardMaterial3D Emissive(Color c, float energy) => new() { AlbedoColor = Colors.Black, EmissionEnabled = true, Emission = c, EmissionEnergyMultiplier = energy, Roughness = .4f };
		private static Node3D KitScene(string name)
		{
			var p = $"res://assets/environment/hangar/{name}.glb";
			// A missing asset yields null, and so does a root that is not a Node3D; callers must
			// check.
			if (!ResourceLoader.Exists(p)) return null;
			return ResourceLoader.Load<PackedScene>(p)?.Instantiate() as Node3D;
		}
	}
