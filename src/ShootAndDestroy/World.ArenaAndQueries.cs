/*
 * Builds the arena's static world and its lighting, then serves spatial queries over the collider
 * boxes it registers. The BuildArena, BuildTerrain and Build* prop methods add meshes and lights
 * under PropRoot and record axis-aligned colliders through AddCollider. They also fill the Lamps,
 * Spotlights, FlickerLights and AnimatedMaterials lists, which ApplyLighting later switches
 * between day and night. RebuildCellIndex and the cached CoverPoints both read Boxes, so they must
 * be refreshed after boxes change. FindCover then uses the cover points and raycasts to choose a
 * spot for computer-controlled fighters.
 */
using System;
using System.Collections.Generic;
using App.Avatars;
using Engine;
using Godot;
using Materials = App.Avatars.MaterialFactory;

namespace ShootAndDestroy;

public sealed partial class World : Node3D
{
    /// <summary>
    /// Places lamp posts around the arena edge, four ceiling light strips and two long-range
    /// floodlights, and registers each light in the list ApplyLighting toggles.
    /// </summary>
    private void BuildArena()
    {
        // Each entry is a pole's ground position plus a flag that only enables shadows on that
        // pole's spotlight, so only the first four poles cast shadows.
        var poles = new[]
        {
            (new Vector3(-29f, 0f, 12f), true),
            (new Vector3(29f, 0f, 12f), true),
            (new Vector3(-29f, 0f, -20f), true),
            (new Vector3(29f, 0f, -20f), true),
            (new Vector3(-29f, 0f, -50f), false),
            (new Vector3(29f, 0f, -50f), false),
            (new Vector3(-29f, 0f, -78f), false),
            (new Vector3(29f, 0f, -78f), false),
            (new Vector3(0f, 0f, 30f), false),
        };
        // armMat is shared by the lamp lenses and ceiling strips, and it is kept in
        // AnimatedMaterials so ApplyLighting can swap its emission between a dim day value and a
        // bright night glow.
        var armMat = Materials.CreateColorMaterial(
            Materials.CreateGrayColor(0.9f),
            0.3f,
            0f,
            Materials.CreateGrayColor(0f)
        );
        AnimatedMaterials.Add(armMat);

        var poleMesh = new CylinderMesh
        {
            TopRadius = 0.11f,
            BottomRadius = 0.11f,
            Height = 9f,
            Material = FoliageMaterial,
            RadialSegments = 16,
        };
        foreach (var (sp, corner) in poles)
        {
            // The 9-unit cylinder is centred on its position, so lifting it by 4.5 puts its base
            // on the ground; the collider uses the same centre and a 0.24 footprint.
            AddMesh(poleMesh, sp + new Vector3(0, 4.5f, 0), null);
            AddCollider(sp + new Vector3(0, 4.5f, 0), new Vector3(0.24f, 9f, 0.24f), Surface.Metal);
            // armDir points the arm toward X = 0: poles at negative X get +1, poles at positive X
            // get -1, and the pole at X = 0 gets 0, so its head sits straight above the pole.
            float armDir = sp.X < 0 ? 1 : (sp.X > 0 ? -1 : 0);
            AddBox(
                1.6f,
                0.1f,
                0.1f,
                sp + new Vector3(armDir * 0.8f, 8.9f, 0),
                FoliageMaterial,
                1f,
                Surface.Metal,
                false,
                false,
                false,
                null
            );
            // The steel head sits 1.5 along the arm, and the thin emissive lens sits just beneath
            // it at 8.735.
            AddMesh(
                new BoxMesh
                {
                    Size = new Vector3(0.7f, 0.16f, 0.36f),
                    Material = SteelMaterial,
                },
                sp + new Vector3(armDir * 1.5f, 8.82f, 0),
                null
            );
            AddMesh(
                new BoxMesh
                {
                    Size = new Vector3(0.6f, 0.01f, 0.3f),
                    Material = armMat,
                },
                sp + new Vector3(armDir * 1.5f, 8.735f, 0),
                null
            );

            var lamp = new SpotLight3D
            {
                SpotAngle = 55f,
                SpotRange = 42f,
                SpotAttenuation = 2f,
                LightColor = Materials.CreateRgbColor(1f, 0.86f, 0.68f, 1f),
                ShadowEnabled = corner,
                Position = sp + new Vector3(armDir * 1.5f, 8.7f, 0),
            };
            // The light aims at the ground 7 units out along the arm; for the pole at (-29, 0, 12)
            // the target is (-22, 0, 12).
            lamp.Basis = LookBasis(lamp.Position, sp + new Vector3(armDir * 7f, 0f, 0f));
            PropRoot.AddChild(lamp);
            Lamps.Add(lamp);
        }
        // Four strips at X = -12, -4, 4 and 12, each 8 apart, hang at height 3.36 along Z = 4, and
        // each has an omni light 0.16 below it.
        foreach (var hz in new[] { -12f, -4f, 4f, 12f })
        {
            var bulb = AddMesh(
                new BoxMesh
                {
                    Size = new Vector3(1.4f, 0.05f, 0.12f),
                    Material = armMat,
                },
                new Vector3(hz, 3.36f, 4f),
                null
            );
            // With shadow casting off, the strip never shadows any light, including the omni light
            // hanging just under it.
            bulb.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            var ol = new OmniLight3D
            {
                OmniRange = 9f,
                OmniAttenuation = 2f,
                LightColor = Materials.CreateRgbColor(0.92f, 0.96f, 1f, 1f),
            };
            ol.Position = new Vector3(hz, 3.2f, 4f);
            PropRoot.AddChild(ol);
            // These omni lights go into the Spotlights list, and ApplyLighting switches that list
            // on only at night.
            Spotlights.Add(ol);
        }
        // Two shadowed floodlights at X = ±9 aim toward (hx·0.3, 0, -45), so for hx = -9 the
        // target is (-2.7, 0, -45) and both beams angle slightly inward down the field.
        foreach (var hx in new float[] { -9f, 9f })
        {
            var spot = new SpotLight3D
            {
                SpotAngle = 30f,
                SpotRange = 110f,
                SpotAttenuation = 1.6f,
                ShadowEnabled = true,
                LightColor = Materials.CreateRgbColor(1f, 0.95f, 0.85f, 1f),
                Position = new Vector3(hx, 3.3f, -1.4f),
            };
            spot.Basis = LookBasis(spot.Position, new Vector3(hx * 0.3f, 0f, -45f));
            PropRoot.AddChild(spot);
            FlickerLights.Add(spot);
            var housing = AddMesh(
                new BoxMesh
                {
                    Size = new Vector3(0.5f, 0.35f, 0.2f),
                    Material = SteelMaterial,
                },
                new Vector3(hx, 3.3f, -1.3f),
                null
            );
            // The housing gets the same look basis as its spotlight, so the box faces along the
            // beam.
            housing.Basis = LookBasis(housing.Position, new Vector3(hx * 0.3f, 0f, -45f));
        }
    }

    /// <summary>
    /// Returns the terrain height at a world XZ point; BuildTerrain uses it for both the
    /// heightfield mesh and the height of each tree, so trees sit on the rendered surface.
    /// </summary>
    public static float SampleHeight(float x, float z)
    {
        // t is the larger of the two axis distances from BoundsMin, each divided by the matching
        // BoundsMax component, so equal-t contours are rectangles and t = 1 traces the rectangle
        // those extents define.
        float t = Mathf.Max(Mathf.Abs(x - BoundsMin.X) / BoundsMax.X, Mathf.Abs(z - BoundsMin.Y) / BoundsMax.Y);
        float ridges = rng.SampleUnbounded(x * 0.004f, z * 0.004f, 5);
        float detail = rng.SampleUnbounded(x * 0.03f + 50f, z * 0.03f, 3);
        // The mountain weight ramps in as t goes from 1 to 3.2; because ridges is squared, the
        // peak height term 14 + 70·ridges² is never below 14.
        float mountains = MathHelper.SmoothStep(1f, 3.2f, t);
        // Fine detail ramps in over the narrower band t = 1 to 1.5 and is scaled by 2.5, all on a
        // base level of -0.3.
        return -0.3f + mountains * (14f + 70f * ridges * ridges) + MathHelper.SmoothStep(1f, 1.5f, t) * detail * 2.5f;
    }

    private void BuildTerrain()
    {
        // The ground is one heightfield mesh generated from SampleHeight with a clay textured
        // material, placed at the origin.
        var mesh = PrimitiveMeshes.CreateHeightfield(1600f, 200, 9f, BoundsMin, new Func<float, float, float>(SampleHeight), Materials.CreateTexturedMaterial(Palette.Clay, null, 0.8f, 0f, 1f, 1.2f, true));
        AddMesh(mesh, Vector3.Zero, null);

        var bunkerMat = Materials.CreateTexturedMaterial(Palette.Ash, null, 0.8f, 0f, 2f, 1f, true);
        var ventMesh = new CylinderMesh
        {
            TopRadius = 0.2f,
            BottomRadius = 0.2f,
            Height = 3.2f,
            Material = bunkerMat,
            RadialSegments = 10,
        };
        var concreteMat = Materials.CreateTexturedMaterial(Palette.Foliage, null, 0.8f, 0f, 3f, 1f, true);

        // Each tier is (cone bottom radius, cone height, height of the cone's centre before
        // scaling); higher tiers are narrower and shorter, forming a stacked tree.
        var tiers = new[] { (2.6f, 4.2f, 3.4f), (2f, 3.8f, 5.3f), (1.4f, 3.2f, 7.1f), (0.8f, 2.4f, 8.7f) };
        var tierMeshes = new List<CylinderMesh>();
        foreach (var (r, h, _) in tiers)
        {
            tierMeshes.Add(
                new CylinderMesh
                {
                    TopRadius = 0,
                    BottomRadius = r,
                    Height = h,
                    Material = concreteMat,
                    RadialSegments = 14,
                    Rings = 1,
                }
            );
        }

        // A fixed seed makes the tree layout identical on every run.
        var rnd = new Random(20240);
        int count = 260,
            placed = 0;
        // Each part (the trunk cylinder and each cone tier) gets its own MultiMesh sized for all
        // 260 instances; every accepted position writes the same index into each of them, so the
        // parts of one tree share a slot number.
        var top1 = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            Mesh = ventMesh,
            InstanceCount = count,
        };
        var tiersMMs = new MultiMesh[tiers.Length];
        for (int i = 0; i < tiers.Length; i++)
        {
            tiersMMs[i] = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                Mesh = tierMeshes[i],
                InstanceCount = count,
            };
        }

        while (placed < count)
        {
            // Candidates are sampled in polar form around BoundsMin, at a random angle and a
            // radius from 55 to 520.
            float a = (float)rnd.NextDouble() * Mathf.Pi * 2f;
            float d = 55f + (float)rnd.NextDouble() * 465f;
            float x = BoundsMin.X + Mathf.Sin(a) * d;
            float z = BoundsMin.Y + Mathf.Cos(a) * d;
            // The same normalised distance as in SampleHeight is used; anything below 1.3 is
            // rejected, which keeps trees off the flat play area and its edge.
            float ns = Mathf.Max(Mathf.Abs(x - BoundsMin.X) / BoundsMax.X, Mathf.Abs(z - BoundsMin.Y) / BoundsMax.Y);
            if (ns < 1.3f)
            {
                continue;
            }
            // s scales width from 0.8 to 1.7, and the height scale is s times 0.9 to 1.2; the tree
            // also gets a random yaw.
            float s = 0.8f + (float)rnd.NextDouble() * 0.9f;
            float sh = s * (0.9f + (float)rnd.NextDouble() * 0.3f);
            float rot = (float)rnd.NextDouble() * 6.28f;
            var basis = new Basis(Vector3.Up, rot).Scaled(new Vector3(s, sh, s));
            // The base is sunk 0.2 below the surface so slopes don't show a gap under the trunk.
            var gp = new Vector3(x, SampleHeight(x, z) - 0.2f, z);
            // The 3.2-tall trunk cylinder is centred, so the offset (0, 1.6, 0) taken through the
            // scaled basis puts its base at gp whatever the height scale.
            top1.SetInstanceTransform(placed, new Transform3D(basis, gp + basis * new Vector3(0, 1.6f, 0)));
            for (int i = 0; i < tiers.Length; i++)
            {
                // Each tier is twisted a further 0.7 rad per index so the cone facets don't line
                // up.
                var b = basis * new Basis(Vector3.Up, i * 0.7f);
                tiersMMs[i].SetInstanceTransform(placed, new Transform3D(b, gp + basis * new Vector3(0, tiers[i].Item3, 0)));
            }
            placed++;
        }
        PropRoot.AddChild(new MultiMeshInstance3D { Multimesh = top1 });
        foreach (var t in tiersMMs)
        {
            PropRoot.AddChild(new MultiMeshInstance3D { Multimesh = t });
        }
    }

    // ----------------------- Structures -----------------------

    private void BuildConcreteBarrier(Vector3 c, bool axisZ)
    {
        var small = new[]
        {
            new Vector2(-0.31f, 0f),
            new Vector2(0.31f, 0f),
            new Vector2(0.31f, 0.08f),
            new Vector2(0.19f, 0.26f),
            new Vector2(0.08f, 0.81f),
            new Vector2(-0.08f, 0.81f),
            new Vector2(-0.19f, 0.26f),
            new Vector2(-0.31f, 0.08f),
        };
        // The profile is 0.62 wide and 0.81 tall and is extruded 3 units long.
        var mi = AddMesh(PrimitiveMeshes.CreateExtrusion(small, 3f, 1.6f, wallMaterial), c, null);
        if (axisZ)
        {
            mi.Rotation = new Vector3(0, Mathf.Pi / 2f, 0);
        }
        // The collider centre at 0.4 is about half the 0.81 profile height; without axisZ the box
        // is 3 long in Z, and with axisZ it is 3 long in X, matching the rotated mesh.
        AddCollider(c + new Vector3(0f, 0.4f, 0f), axisZ ? new Vector3(3f, 0.81f, 0.62f) : new Vector3(0.62f, 0.81f, 3f), Surface.Concrete);
    }

    private void BuildCrate(Vector3 c, float size)
    {
        // Lifting by size/2 sets the cube's base on c; the small random yaw only affects the mesh,
        // while the collider stays axis-aligned.
        var box = AddMesh(PrimitiveMeshes.CreateBox(size, size, size, RoofMaterial, 1f, true), c + new Vector3(0, size / 2, 0), null);
        box.Rotation = new Vector3(0, MathHelper.RandomRange(-0.06f, 0.06f), 0);
        AddCollider(c + new Vector3(0, size / 2f, 0f), new Vector3(size, size, size), Surface.Wood);
    }

    private void BuildBarrel(Vector3 c, int color)
    {
        // The colour index wraps with modulo over Palette.TilePanels, so a colour of 7 with 5
        // panels picks panel 2.
        var mat = Materials.CreateTexturedMaterial(
            Palette.TilePanels[color % Palette.TilePanels.Count],
            null,
            0.8f,
            0.3f,
            1f,
            1f,
            true
        );
        var bodyMesh = new CylinderMesh
        {
            TopRadius = 0.29f,
            BottomRadius = 0.29f,
            Height = 0.88f,
            Material = mat,
            RadialSegments = 36,
        };
        // The 0.88-tall body is centred at 0.44 so it stands on c, and its random yaw turns the
        // whole barrel, rings included.
        var rim = AddMesh(bodyMesh, c + new Vector3(0, 0.44f, 0), null);
        rim.Rotation = new Vector3(0, MathHelper.RandomRange(0f, 6f), 0);
        var ringMesh = new TorusMesh
        {
            InnerRadius = 0.273f,
            OuterRadius = 0.297f,
            Rings = 36,
            RingSegments = 8,
            Material = mat,
        };
        foreach (float yy in new[] { 0.005f, 0.875f })
        {
            // The rings are children of the body, so their positions are relative to its centre:
            // yy - 0.44 places them at heights 0.005 and 0.875, just inside the bottom and top
            // edges.
            AddMesh(ringMesh, new Vector3(0, yy - 0.44f, 0), rim);
        }
        AddCollider(c + new Vector3(0f, 0.44f, 0f), new Vector3(0.58f, 0.88f, 0.58f), Surface.Metal);
    }

    private void BuildTireStack(Vector3 c, int count)
    {
        var tyreMesh = new TorusMesh
        {
            InnerRadius = 0.18f,
            OuterRadius = 0.44f,
            Rings = 36,
            RingSegments = 14,
            Material = rubberMaterial,
        };
        for (int i = 0; i < count; i++)
        {
            // Tyres stack 0.24 apart starting at 0.13, with small random XZ jitter and tilt so the
            // stack looks hand-piled.
            var t = AddMesh(tyreMesh, c + new Vector3(MathHelper.RandomRange(-0.04f, 0.04f), 0.13f + i * 0.24f, MathHelper.RandomRange(-0.04f, 0.04f)), null);
            t.Rotation = new Vector3(MathHelper.RandomRange(-0.05f, 0.05f), MathHelper.RandomRange(0f, 3f), MathHelper.RandomRange(-0.05f, 0.05f));
        }
        // The collider spans the whole stack: for 3 tyres it is 0.72 tall with its centre at 0.36.
        AddCollider(c + new Vector3(0f, count * 0.12f, 0f), new Vector3(0.88f, count * 0.24f, 0.88f), Surface.Rubber);
    }

    private void BuildSandbagWall(Vector3 c, float len, int rows, bool axisZ)
    {
        var bag = new CapsuleMesh
        {
            Radius = 0.17f,
            Height = 0.66f,
            Material = LampMaterial,
            RadialSegments = 16,
            Rings = 6,
        };
        // The bags hang under one parent node at c, so a single yaw of π/2 turns the whole wall
        // when axisZ is set.
        var parent = new Node3D { Position = c };
        if (axisZ)
        {
            parent.Rotation = new Vector3(0f, Mathf.Pi / 2f, 0);
        }
        PropRoot.AddChild(parent);
        // perRow is len/0.6 truncated; for len 3 even rows hold 5 bags at x = -1.2 … 1.2, and odd
        // rows are shifted by 0.3 and hold 4 bags at -0.9 … 0.9, giving a brick pattern.
        int perRow = (int)(len / 0.6f);
        for (int r = 0; r < rows; r++)
        {
            float off = r % 2 == 0 ? 0f : 0.3f;
            int count = r % 2 == 0 ? perRow : perRow - 1;
            for (int i = 0; i < count; i++)
            {
                float x = -len / 2f + 0.3f + i * 0.6f + off;
                // Each wall is two bags deep, at z = ±0.17.
                foreach (float z in new[] { -0.17f, 0.17f })
                {
                    var b = AddMesh(bag, new Vector3(x, 0.085f + r * 0.16f, z), parent);
                    // Rolling the capsule by π/2 about Z lays it horizontally along X.
                    b.Rotation = new Vector3(MathHelper.RandomRange(-0.05f, 0.05f), MathHelper.RandomRange(-0.08f, 0.08f), Mathf.Pi / 2f + MathHelper.RandomRange(-0.04f, 0.04f));
                    // Scale applies in the capsule's own axes, so halving local X (its radius, now
                    // vertical) flattens each bag to about 0.17 tall, which matches the 0.085 base
                    // offset and 0.16 row spacing.
                    b.Scale = new Vector3(0.5f, 1f, 1f);
                }
            }
        }
        float height = rows * 0.16f + 0.02f;
        // The collider is 0.7 deep and rows·0.16 + 0.02 tall, with its long side swapped between X
        // and Z to follow axisZ.
        AddCollider(c + new Vector3(0f, height / 2f, 0f), axisZ ? new Vector3(0.7f, height, len) : new Vector3(len, height, 0.7f), Surface.Sandbag);
    }

    private void BuildRackShelf(Vector3 c, bool axisZ, int color, int floors)
    {
        // Here w is the container's height (Y) and h is its depth (Z), as the rail and post
        // positions below show.
        float len = 6.06f,
            w = 2.59f,
            h = 2.44f;
        var paint = Palette.BrickLayers[color % Palette.BrickLayers.Count];
        var body = Materials.CreateTexturedMaterial(paint, null, 0.8f, 0.2f, 1f, 1f, true);
        // The holder is raised by floors·w, so floors = 1 stacks this container on top of another
        // one at the same c.
        var holder = new Node3D { Position = c + new Vector3(0, floors * w, 0) };
        if (axisZ)
        {
            holder.Rotation = new Vector3(0f, Mathf.Pi / 2f, 0);
        }
        PropRoot.AddChild(holder);
        // The main body is slightly smaller than the outer size, so the rails and posts stand
        // proud of it.
        AddMesh(PrimitiveMeshes.CreateBox(len - 0.1f, w - 0.12f, h - 0.08f, body, 1.25f, false), new Vector3(0f, w / 2f, 0f), holder);
        var dark = Materials.CreateTexturedMaterial(
            paint,
            Materials.CreateGrayColor(0.6f),
            0.8f,
            0.3f,
            1f,
            1f,
            true
        );
        var railMesh = PrimitiveMeshes.CreateBox(len, 0.12f, 0.1f, dark, 1.2f, false);
        // Rails run the full length at the bottom and top edges on both long sides.
        foreach (float yy in new[] { 0.06f, w - 0.06f })
        {
            foreach (float zz in new[] { -h / 2f + 0.05f, h / 2f - 0.05f })
            {
                AddMesh(railMesh, new Vector3(0f, yy, zz), holder);
            }
        }
        // Four corner posts span the full height.
        var postMesh = PrimitiveMeshes.CreateBox(0.16f, w, 0.16f, dark, 1f, false);
        foreach (float xx in new[] { -len / 2f + 0.08f, len / 2f - 0.08f })
        {
            foreach (float zz in new[] { -h / 2f + 0.08f, h / 2f - 0.08f })
            {
                AddMesh(postMesh, new Vector3(xx, w / 2f, zz), holder);
            }
        }
        var poleMesh = new CylinderMesh
        {
            TopRadius = 0.02f,
            BottomRadius = 0.02f,
            Height = w - 0.3f,
            Material = FoliageMaterial,
            RadialSegments = 8,
        };
        var ribMesh = PrimitiveMeshes.CreateBox(0.04f, 0.04f, 0.22f, FoliageMaterial, 1f, false);
        // Four thin rods with short ribs sit on the +X end face.
        foreach (float rr in new[] { -0.85f, -0.35f, 0.35f, 0.85f })
        {
            AddMesh(poleMesh, new Vector3(len / 2f + 0.01f, w / 2f, rr), holder);
            AddMesh(ribMesh, new Vector3(len / 2f + 0.04f, 1f, rr + 0.1f), holder);
        }
        // A rotated holder swaps the footprint, so the collider takes depth along X and length
        // along Z when axisZ is set.
        float bw = axisZ ? h : len;
        float bh = axisZ ? len : h;
        AddCollider(c + new Vector3(0f, floors * w + w / 2f, 0f), new Vector3(bw, w, bh), Surface.Metal);
    }

    public void ApplyQualitySettings()
    {
        var s = GameSettings.Instance;
        var env = Environment.Environment;

        // ShadowQuality 0 turns sun shadows off; 1 or less limits shadow distance to 45, and 3 or
        // more uses four cascades and soft-high filtering.
        Sun.ShadowEnabled = s.ShadowQuality > 0;
        Sun.DirectionalShadowMaxDistance = s.ShadowQuality <= 1 ? 45 : 110f;
        Sun.DirectionalShadowMode =
            s.ShadowQuality >= 3 ? DirectionalLight3D.ShadowMode.Parallel4Splits : DirectionalLight3D.ShadowMode.Parallel2Splits;
        // The atlas size is indexed by ShadowQuality clamped to 0–4; for example quality 2 gives
        // 4096, and both 3 and 4 give 8192.
        RenderingServer.DirectionalShadowAtlasSetSize(new[] { 1024, 2048, 4096, 8192, 8192 }[Math.Clamp(s.ShadowQuality, 0, 4)], true);
        RenderingServer.DirectionalSoftShadowFilterSetQuality(s.ShadowQuality >= 3 ? RenderingServer.ShadowQuality.SoftHigh : RenderingServer.ShadowQuality.SoftLow);

        env.SsaoEnabled = s.Ssao;
        // The SSAO and glow intensities from settings are scaled by 1.4 and 1.2 before use.
        env.SsaoIntensity = (float)s.SsaoIntensity * 1.4f;
        env.SsaoRadius = 0.8f;
        env.GlowEnabled = s.Bloom;
        env.GlowIntensity = (float)s.BloomIntensity * 1.2f;
        env.GlowHdrThreshold = 0.85f;
        env.GlowBloom = 0.05f;
    }

    public void ApplyLighting()
    {
        var s = GameSettings.Instance;
        float elevation;
        float azimuth;
        float sunEnergy;
        float ambient;
        bool night;
        LightingPreset pal;
        // TimeOfDay 0 is dawn, 2 dusk and 3 night; any other value, including 1, falls to the
        // midday preset.
        switch (s.TimeOfDay)
        {
            case 0: // Dawn
                elevation = 0.2f;
                azimuth = 1.25f;
                sunEnergy = 1100f;
                ambient = 1f;
                night = false;
                pal = new LightingPreset
                {
                    ZenithColor = new Vector3(0.26f, 0.45f, 0.74f),
                    HorizonColor = new Vector3(0.95f, 0.78f, 0.62f),
                    GroundColor = new Vector3(0.25f, 0.22f, 0.2f),
                    SunColor = new Vector3(1f, 0.78f, 0.52f),
                    SunGlow = 1.5f,
                    CloudCover = 0.5f,
                    CloudColor = new Vector3(1f, 0.88f, 0.78f),
                };
                break;
            case 2: // Dusk
                elevation = 0.16f;
                azimuth = 2.3f;
                sunEnergy = 1300f;
                ambient = 0.9f;
                night = false;
                pal = new LightingPreset
                {
                    ZenithColor = new Vector3(0.14f, 0.2f, 0.42f),
                    HorizonColor = new Vector3(1f, 0.52f, 0.22f),
                    GroundColor = new Vector3(0.2f, 0.14f, 0.1f),
                    SunColor = new Vector3(1f, 0.52f, 0.22f),
                    SunGlow = 2.2f,
                    CloudCover = 0.6f,
                    CloudColor = new Vector3(0.95f, 0.58f, 0.42f),
                };
                break;
            case 3: // Night
                elevation = 0.75f;
                azimuth = 2.2f;
                sunEnergy = 45f;
                ambient = 0.22f;
                night = true;
                pal = new LightingPreset
                {
                    ZenithColor = new Vector3(0.01f, 0.014f, 0.035f),
                    HorizonColor = new Vector3(0.05f, 0.06f, 0.1f),
                    GroundColor = new Vector3(0.01f, 0.01f, 0.012f),
                    SunColor = new Vector3(0.65f, 0.7f, 0.85f),
                    SunGlow = 0.3f,
                    CloudCover = 0.3f,
                    CloudColor = new Vector3(0.06f, 0.07f, 0.1f),
                    IsNight = true,
                };
                break;
            default: // Midday
                elevation = 0.95f;
                azimuth = 0.55f;
                sunEnergy = 2000f;
                ambient = 1.25f;
                night = false;
                pal = new LightingPreset
                {
                    ZenithColor = new Vector3(0.16f, 0.36f, 0.74f),
                    HorizonColor = new Vector3(0.64f, 0.76f, 0.88f),
                    GroundColor = new Vector3(0.3f, 0.29f, 0.27f),
                    SunColor = new Vector3(1f, 0.95f, 0.86f),
                    SunGlow = 1f,
                    CloudCover = 0.55f,
                    CloudColor = new Vector3(0.96f, 0.96f, 0.98f),
                };
                break;
        }

        float cy = Mathf.Cos(elevation),
            sy = Mathf.Sin(elevation),
            sp = Mathf.Sin(azimuth),
            cp = Mathf.Cos(azimuth);
        // Elevation and azimuth are in radians; elevation 0.95 puts the Y component at sin 0.95 ≈
        // 0.81 of the unit direction toward the sun.
        var dir = new Vector3(cy * sp, sy, cy * cp).Normalized();
        pal.SunDirection = dir;
        float bright = (float)s.Brightness;

        var env = Environment.Environment;
        int texSize = new[] { 1024, 2048, 2048 }[Math.Clamp(s.TextureQuality, 0, 2)];
        // The sky panorama is baked from the preset at a width chosen by TextureQuality clamped to
        // 0–2, where both 1 and 2 map to 2048.
        var panorama = SkyTextureBuilder.BuildPanorama(texSize, pal);
        var pan = new PanoramaSkyMaterial
        {
            Panorama = ImageTexture.CreateFromImage(panorama),
            EnergyMultiplier = 1f,
        };
        env.BackgroundMode = Godot.Environment.BGMode.Sky;
        env.Sky = new Sky { SkyMaterial = pan, RadianceSize = Sky.RadianceSizeEnum.Size256 };
        env.AmbientLightSource = Godot.Environment.AmbientSource.Sky;
        env.ReflectedLightSource = Godot.Environment.ReflectionSource.Sky;
        env.AmbientLightEnergy = ambient * bright * 0.8f;
        env.AmbientLightSkyContribution = 1f;
        env.TonemapMode = Godot.Environment.ToneMapper.Filmic;
        // Night gets 1.6× exposure, and brightness is raised to the power 0.7 with a floor of 0.1,
        // so brightness 0 still gives exposure factor 0.1^0.7 ≈ 0.2.
        env.TonemapExposure = (s.TimeOfDay == 3 ? 1.6f : 1f) * Mathf.Pow(Mathf.Max(0.1f, bright), 0.7f);
        env.TonemapWhite = 6f;
        // The preset energies are in thousandths: midday 2000 at brightness 1 gives 2000/1000·1.15
        // = 2.3.
        Sun.LightEnergy = sunEnergy / 1000f * bright * 1.15f;
        int k = s.TimeOfDay switch { 0 => 4200, 2 => 3200, 3 => 9000, _ => 5800 };
        Sun.LightColor = ColorFromTemperature(k);
        // The sun looks along -dir, so its light travels from the sky position toward the ground.
        Sun.Basis = Basis.LookingAt(-dir, Vector3.Up);

        // All arena lights are both dimmed to zero and hidden by day, so they cost nothing outside
        // the night preset.
        foreach (var lamp in Lamps)
        {
            lamp.LightEnergy = night ? 9f * bright : 0f;
            lamp.Visible = night;
        }
        foreach (var bulb in Spotlights)
        {
            bulb.LightEnergy = night ? 0.6f * bright : 0f;
            bulb.Visible = night;
        }
        foreach (var spot in FlickerLights)
        {
            spot.LightEnergy = night ? 16f * bright : 0f;
            spot.Visible = night;
        }
        foreach (var bm in AnimatedMaterials)
        {
            // Emission stays enabled by day with a faint gray, so only its colour and multiplier
            // change between presets.
            bm.EmissionEnabled = true;
            bm.Emission = night ? Materials.CreateRgbColor(1f, 0.9f, 0.75f, 1f) : Materials.CreateGrayColor(0.05f);
            bm.EmissionEnergyMultiplier = night ? 3 : 1;
        }

        float f = (float)s.Fog;
        env.FogEnabled = true;
        env.FogMode = Godot.Environment.FogModeEnum.Depth;
        // Fog amount f moves the start from 120 to 15 and the end from 2200 to 260 as it goes from
        // 0 to 1.
        env.FogDepthBegin = MathHelper.Lerp(120f, 15f, f);
        env.FogDepthEnd = MathHelper.Lerp(2200f, 260f, f);
        env.FogDepthCurve = 1.3f;
        var hor = pal.HorizonColor;
        // Fog takes the sky horizon colour, dimmed to 0.95 except at night, so distant terrain
        // blends into the horizon.
        var fogCol = hor * (night ? 1f : 0.95f);
        env.FogLightColor = MathHelper.ToColor(fogCol);
        env.FogLightEnergy = 1f;
        env.FogSkyAffect = 0f;
        env.FogDensity = 1f;
        env.AdjustmentEnabled = true;
        env.AdjustmentContrast = 1f + (float)s.Contrast;
        env.AdjustmentSaturation = (float)s.Saturation;
        env.AdjustmentBrightness = 1f;
    }

    /// <summary>
    /// Converts a colour temperature in kelvin to RGB with piecewise log and power fits; for 5800
    /// K, t = 58 gives red 255, green 99.47·ln 58 - 161.12 ≈ 242.8 and blue 138.52·ln 48 - 305.04 ≈
    /// 231.2, so roughly (1, 0.95, 0.91).
    /// </summary>
    private static Godot.Color ColorFromTemperature(float k)
    {
        float t = k / 100f;
        float rr,
            gg,
            bb;
        if (t <= 66)
        {
            rr = 255;
            gg = 99.47f * Mathf.Log(t) - 161.12f;
        }
        else
        {
            var x = t - 60;
            rr = 329.7f * Mathf.Pow(x, -0.1332f);
            gg = 288.12f * Mathf.Pow(x, -0.0755f);
        }
        // Blue uses its own break points: full at t ≥ 66, zero at t ≤ 19, and a log fit in
        // between.
        if (t >= 66)
        {
            bb = 255;
        }
        else if (t <= 19)
        {
            bb = 0;
        }
        else
        {
            bb = 138.52f * Mathf.Log(t - 10f) - 305.04f;
        }
        // Every channel is clamped to 0–255 before scaling to the 0–1 range.
        return new Godot.Color(Math.Clamp(rr, 0f, 255f) / 255f, Math.Clamp(gg, 0f, 255f) / 255f, Math.Clamp(bb, 0f, 255f) / 255f);
    }

    /// <summary>
    /// Packs a grid cell into one int; keys are unique while z + 1000 stays within 0–4095, and cell
    /// (0, 0) maps to 1000·4096 + 1000 = 4,097,000.
    /// </summary>
    private static int CellKey(int x, int z) => (x + 1000) * 4096 + (z + 1000);

    /// <summary>
    /// Rebuilds GroupLinks from scratch, listing each box index under every 8×8 XZ cell its
    /// footprint touches; for example, a box spanning X 3–17 and Z -2–5 lands in cells x 0–2 and z
    /// -1–0, six entries in all.
    /// </summary>
    public void RebuildCellIndex()
    {
        GroupLinks.Clear();
        for (int b = 0; b < Boxes.Count; ++b)
        {
            var bl = Boxes[b];
            // Position holds a box's minimum corner and Normal its maximum, so these four values
            // are the first and last cell on each axis.
            int a = Mathf.FloorToInt(bl.Position.X / 8f);
            int z = Mathf.FloorToInt(bl.Normal.X / 8f);
            int c = Mathf.FloorToInt(bl.Position.Z / 8f);
            int x = Mathf.FloorToInt(bl.Normal.Z / 8f);
            for (int yy = a; yy <= z; ++yy)
            {
                for (int zz = c; zz <= x; ++zz)
                {
                    int k = CellKey(yy, zz);
                    if (!GroupLinks.TryGetValue(k, out var list))
                    {
                        GroupLinks[k] = list = new List<int>();
                    }
                    list.Add(b);
                }
            }
        }
    }

    /// <summary>
    /// Must be called after Boxes changes; the next CoverPoints read then rescans every box.
    /// </summary>
    public void InvalidateCoverPoints() => coverPointCache = null;

    /// <summary>
    /// Builds, then caches, a list of ground spots beside boxes that are tall enough to hide
    /// behind.
    /// </summary>
    public List<Vector3> CoverPoints
    {
        get
        {
            if (coverPointCache != null)
            {
                return coverPointCache;
            }
            var points = new List<Vector3>();
            foreach (var box in Boxes)
            {
                var b = box;
                var size = b.Normal - b.Position;
                float g = b.Normal.Y;
                // A box qualifies only when its top is above 0.55 and below 3.2, it is taller than
                // 0.5, and both of its horizontal sides are under 8.
                if (g <= 0.55f || g >= 3.2f || Mathf.Max(size.X, size.Z) >= 8f || (b.Normal.Y - b.Position.Y) <= 0.5f)
                {
                    continue;
                }
                var c0 = (b.Position + b.Normal) / 2f;
                foreach (var (a, z) in new[] { (1f, 0f), (-1f, 0f), (0f, 1f), (0f, -1f) })
                {
                    // One candidate per side is placed 0.55 out from the face, centred along it,
                    // at ground height 0.01; for the +X side that is (max X + 0.55, 0.01, centre
                    // Z).
                    var p = new Vector3(a > 0 ? b.Normal.X + 0.55f : (a < 0 ? b.Position.X - 0.55f : c0.X), 0.01f, z > 0 ? b.Normal.Z + 0.55f : (z < 0 ? b.Position.Z - 0.55f : c0.Z));
                    // A spot that FirstBlockingBox reports as blocked by a box is dropped, so no
                    // spot lies inside other geometry.
                    if (FirstBlockingBox(p, 0.33f, 1.7f, 0.45f, 0f).HasValue)
                    {
                        continue;
                    }
                    // Only spots strictly inside Bounds are kept, read as X minimum, X maximum, Z
                    // minimum and Z maximum.
                    if (p.X > Bounds.Item1 && p.X < Bounds.Item2 && p.Z > Bounds.Item3 && p.Z < Bounds.Item4)
                    {
                        points.Add(p);
                    }
                }
            }
            coverPointCache = points;
            return points;
        }
    }

    /// <summary>
    /// The sight line is clear exactly when Raycast returns no hit.
    /// </summary>
    public bool IsClearLineOfSight(Vector3 from, Vector3 to) => !Raycast(from, to, true).HasValue;

    /// <summary>
    /// Pick a cover spot near <paramref name="from"/> whose line of sight to
    /// <paramref name="to"/> is blocked.
    /// </summary>
    public Vector3? FindCover(Vector3 from, Vector3 to, float maxDist)
    {
        const int candidates = 10;
        var at2 = new Vector3(from.X, 0.01f, from.Z);
        // Distances are measured on the ground plane, with both points at Y 0.01, so height
        // differences don't exclude a spot.
        var pts = CoverPoints.FindAll(p => new Vector3(p.X, 0.01f, p.Z).DistanceTo(at2) <= maxDist);
        pts.Sort((a, b) => at2.DistanceTo(a).CompareTo(at2.DistanceTo(b)));
        // Only the ten nearest spots are tested, which caps the number of raycasts per call.
        for (int i = 0; i < Math.Min(candidates, pts.Count); i += 1)
        {
            // A spot is accepted when the ray from 0.9 above it to 1.3 above the target hits
            // something, meaning a crouched fighter there is hidden from the target; if none of
            // the tested spots qualify, the method returns null.
            if (!IsClearLineOfSight(pts[i] + new Vector3(0f, 0.9f, 0f), to + new Vector3(0f, 1.3f, 0f)))
            {
                return pts[i];
            }
        }
        return null;
    }
}
