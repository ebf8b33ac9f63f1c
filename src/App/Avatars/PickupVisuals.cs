/*
 * Builds pickup, weapon, sign and arm models as new, unattached Node3D trees, and each builder
 * makes its own materials. BuildPickup switches on the kind: health and ammo get fixed models, and
 * every other kind falls through to a stack of coins, each topped with a billboard glow.
 * BuildHandModel is the one builder not made from primitives. ModelDistance, with its Repeat
 * helper, defines a signed distance field that is sampled into a surface and split between two
 * material slots by Z. BuildArm and AddLimb place capsules between points given in the parent's
 * space.
 */
using System;
using Engine;
using Godot;
using ShootAndDestroy;

namespace App.Avatars;

public static class PickupVisuals
{
    private static Vector3 Vec(float x, float y, float z)
    {
        return new Vector3(x, y, z);
    }

    /// <summary>
    /// Returns a camera-facing quad that uses the shared soft glow texture tinted by the colour;
    /// unlike AddBox, it leaves parenting to the caller.
    /// </summary>
    private static Node3D CreateGlow(Color color, float size, Vector3 position)
    {
        StandardMaterial3D material = MaterialFactory.CreateUnshadedMaterial(MaterialTextures.Instance.SoftGlow, color);
        material.BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled;
        MeshInstance3D glow = new()
        {
            Mesh = new QuadMesh { Size = new Vector2(size, size), Material = material },
            Position = position,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        return glow;
    }

    private static MeshInstance3D AddBox(Node3D parent, float width, float height, float depth, Vector3 position, Material material)
    {
        MeshInstance3D box = new() { Mesh = new BoxMesh { Size = Vec(width, height, depth), Material = material }, Position = position };
        parent.AddChild(box);
        return box;
    }

    public static Node3D BuildPickup(PickupKind kind)
    {
        Node3D root = new();
        switch (kind)
        {
            case PickupKind.Health:
            {
                StandardMaterial3D caseMaterial = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateGrayColor(0.92f), 0.5f, 0f, MaterialFactory.CreateGrayColor(0.12f));
                AddBox(root, 0.34f, 0.2f, 0.24f, Vec(0f, 0.1f, 0f), caseMaterial);
                AddBox(root, 0.12f, 0.03f, 0.03f, Vec(0f, 0.215f, 0f), MaterialFactory.CreateColorMaterial(MaterialFactory.CreateGrayColor(0.2f), 0.6f, 0f));
                StandardMaterial3D crossMaterial =
                    MaterialFactory.CreateColorMaterial(MaterialFactory.CreateRgbColor(0.85f, 0.08f, 0.08f), 0.5f, 0f, MaterialFactory.CreateRgbColor(0.2f, 0.01f, 0.01f));
                float topWidth, topDepth;
                // The top bars are centred at y 0.2, exactly the case's top (0.1 centre plus 0.1
                // half-height), so half of their 0.004 thickness rises above the surface.
                foreach ((float barWidth, float barDepth) in new (float, float)[]
                             {
                                 (0.16f, 0.05f),
                                 (0.05f, 0.16f)
                             })
                {
                    topWidth = barWidth;
                    topDepth = barDepth;
                    AddBox(root, topWidth, 0.004f, topDepth, Vec(0f, 0.2f, 0f), crossMaterial);
                }

                float sideWidth, sideHeight;
                // The faces at ±0.121 lie 0.001 outside the case's ±0.12 front and back, so the
                // side crosses show without depth fighting.
                float[] faces = new float[2] { -0.121f, 0.121f };
                foreach (float face in faces)
                {
                    foreach ((float barWidth, float barHeight) in new (float, float)[]
                                 {
                                     (0.11f, 0.035f),
                                     (0.035f, 0.11f)
                                 })
                    {
                        sideWidth = barWidth;
                        sideHeight = barHeight;
                        AddBox(root, sideWidth, sideHeight, 0.004f, Vec(0f, 0.1f, face), crossMaterial);
                    }
                }

                root.AddChild(CreateGlow(MaterialFactory.CreateRgbColor(1f, 0.3f, 0.3f), 0.7f, Vec(0f, 0.15f, 0f)));
                break;
            }
            case PickupKind.Ammo:
            {
                StandardMaterial3D crateMaterial = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateRgbColor(0.24f, 0.28f, 0.17f), 0.6f, 0.4f);
                AddBox(root, 0.32f, 0.19f, 0.16f, Vec(0f, 0.095f, 0f), crateMaterial);
                AddBox(root, 0.18f, 0.02f, 0.04f, Vec(0f, 0.2f, 0f), crateMaterial);
                float[] faces = new float[2] { -0.081f, 0.081f };
                foreach (float face in faces)
                {
                    Label3D label = new()
                    {
                        Text = AppHost.StringTable.Df(), FontSize = 64, PixelSize = 0.0011f,
                        Modulate = MaterialFactory.CreateRgbColor(0.95f, 0.85f, 0.2f),
                        OutlineSize = 0, Position = Vec(0f, 0.1f, face), Font = UiFonts.Bold
                    };
                    // A Label3D faces +Z by default, so the label at -0.081, just behind the
                    // crate's 0.08 half-depth, is turned π about Y to read correctly from that
                    // side.
                    if (face < 0f)
                    {
                        label.Rotation = Vec(0f, MathF.PI, 0f);
                    }

                    root.AddChild(label);
                }

                root.AddChild(CreateGlow(MaterialFactory.CreateRgbColor(1f, 0.85f, 0.3f), 0.6f, Vec(0f, 0.14f, 0f)));
                break;
            }
            // Any other kind gets four coins stacked 0.016 apart, with centres at 0.02, 0.036,
            // 0.052 and 0.068. That leaves a 0.002 gap between the 0.014-thick discs. Each coin is
            // also nudged randomly by up to 0.01 in X and Z, so two calls never build quite the
            // same stack.
            default:
            {
                StandardMaterial3D coinMaterial = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateRgbColor(1f, 0.78f, 0.25f), 0.25f, 1f, MaterialFactory.CreateRgbColor(0.35f, 0.25f, 0.05f));
                for (int i = 0; i < 4; i++)
                {
                    root.AddChild(new MeshInstance3D
                    {
                        Mesh = new CylinderMesh
                        {
                            TopRadius = 0.055f, BottomRadius = 0.055f, Height = 0.014f, RadialSegments = 28,
                            Material = coinMaterial
                        },
                        Position = Vec(MathHelper.RandomRange(-0.01f, 0.01f), 0.02f + i * 0.016f, MathHelper.RandomRange(-0.01f, 0.01f))
                    });
                }

                root.AddChild(CreateGlow(MaterialFactory.CreateRgbColor(1f, 0.8f, 0.25f), 0.8f, Vec(0f, 0.08f, 0f)));
                break;
            }
        }

        return root;
    }

    /// <summary>
    /// Builds a sphere stretched 1.12 times in Y, a metal neck on top, a lever tilted against its
    /// side, and a ring; the ring's π/2 turn about Z stands the torus upright, facing X.
    /// </summary>
    public static Node3D BuildCrank()
    {
        StandardMaterial3D bodyMaterial = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateRgbColor(0.24f, 0.27f, 0.16f), 0.55f, 0.3f);
        StandardMaterial3D metalMaterial = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateGrayColor(0.55f), 0.35f, 0.9f);
        Node3D root = new();
        root.AddChild(new MeshInstance3D
        {
            Mesh = new SphereMesh
            {
                Radius = 0.032f, Height = 0.064f, RadialSegments = 28, Rings = 14,
                Material = bodyMaterial
            },
            Scale = Vec(1f, 1.12f, 1f)
        });
        root.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh
            {
                TopRadius = 0.011f, BottomRadius = 0.011f, Height = 0.03f,
                Material = metalMaterial
            },
            Position = Vec(0f, 0.042f, 0f)
        });
        root.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh
            {
                Size = Vec(0.012f, 0.06f, 0.004f),
                Material = metalMaterial
            },
            Position = Vec(0.008f, 0.03f, 0.03f), Rotation = Vec(-0.25f, 0f, 0f)
        });
        root.AddChild(new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = 0.0093f, OuterRadius = 0.0127f, Material = metalMaterial },
            Position = Vec(-0.018f, 0.05f, 0f), Rotation = Vec(0f, 0f, MathF.PI / 2f)
        });
        return root;
    }

    /// <summary>
    /// Signed distance, negative inside. The frame is a thin rounded box reaching to z -0.17,
    /// trimmed at the tip by two slanted planes. A repeating row of small boxes is carved along its
    /// top, because intersecting with a negated distance removes that shape. The frame is then
    /// joined by Min with a small block near z 0.005. The grip is a rounded box centred at z 0.065,
    /// and the result is the union of frame and grip.
    /// </summary>
    private static float ModelDistance(Vector3 point)
    {
        float frame = MathF.Min(SdfShapes.SmoothIntersection(
                SdfShapes.SmoothIntersection(
                    SdfShapes.SmoothIntersection(
                        SdfShapes.RoundedBoxDistance(point, Vec(0f, 0.004f, -0.085f), Vec(0.0016f, 0.014f, 0.085f), 0.0012f),
                        (point.Y - 0.004f) * 0.7f + (0f - point.Z - 0.15f) * 0.75f, 0.002f),
                    (0f - point.Y + 0f) * 0.6f + (0f - point.Z - 0.165f) * 0.8f - 0.004f, 0.002f),
                0f - SdfShapes.RoundedBoxDistance(Vec(point.X, point.Y - 0.017f, Repeat(point.Z + 0.06f, 0.006f)), Vector3.Zero,
                    Vec(0.004f, 0.003f, 0.0018f), 0.0005f), 0.0005f),
            SdfShapes.RoundedBoxDistance(point, Vec(0f, 0.002f, 0.005f), Vec(0.007f, 0.02f, 0.005f), 0.002f));
        float grip = SdfShapes.RoundedBoxDistance(point, Vec(0f, 0f, 0.065f), Vec(0.011f, 0.013f, 0.055f), 0.008f);
        if (point.Z > 0.02f && point.Z < 0.11f)
        {
            // Repeat with period 0.012 around z 0.065 places a groove every 0.012, and Abs(X)
            // mirrors it onto both sides at x ±0.011; grooves exist only in the 0.02 < Z < 0.11
            // band.
            grip = SdfShapes.SmoothIntersection(grip,
                0f - SdfShapes.RoundedBoxDistance(Vec(MathF.Abs(point.X), point.Y, Repeat(point.Z - 0.065f, 0.012f)), Vec(0.011f, 0f, 0f),
                    Vec(0.002f, 0.02f, 0.002f), 0.001f), 0.001f);
        }

        return MathF.Min(frame, grip);
    }

    /// <summary>
    /// Folds value into a cell of width period centred on zero. For 0.014 with period 0.006,
    /// 0.014/0.006 ≈ 2.33 rounds to 2, giving 0.014 - 0.012 = 0.002. An exact half such as 0.009
    /// (1.5) rounds away from zero to 2, giving -0.003.
    /// </summary>
    private static float Repeat(float value, float period)
    {
        return value - period * MathF.Round(value / period, MidpointRounding.AwayFromZero);
    }

    public static Node3D BuildHandModel()
    {
        Node3D root = new();
        // Samples ModelDistance over the box from (-0.012, -0.03, -0.2) to (0.012, 0.03, 0.13) at
        // a 0.0012 step, under a string-table key. The lambda returns slot 1 for Z ≥ 0, and also
        // for NaN because the test is negated, and slot 2 for negative Z.
        MeshData meshData = SdfShapes2.GetOrBuildMesh(AppHost.StringTable.DG(), Vec(-0.012f, -0.03f, -0.2f), Vec(0.012f, 0.03f, 0.13f), 0.0012f,
            ModelDistance, (Vector3 point) =>
            {
                if (!(point.Z < 0f))
                {
                    return 1;
                }

                return 2;
            });
        StandardMaterial3D bladeMaterial = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateGrayColor(0.62f), 0.22f, 1f);
        bladeMaterial.ClearcoatEnabled = true;
        bladeMaterial.Clearcoat = 0.5f;
        // Cloning the shared slot array lets slot 2 take the clearcoated material without changing
        // WeaponMaterials.Slots itself; the array must hold at least three entries.
        Material[] materials = (Material[])WeaponMaterials.Slots.Clone();
        materials[2] = bladeMaterial;
        root.AddChild(new MeshInstance3D { Mesh = SurfaceNets.ToMesh(meshData, Vector3.Zero, materials) });
        return root;
    }

    /// <summary>
    /// The four corner blocks are deeper than the frame (0.03 against 0.022), so they stand out on
    /// both faces. The texture quad sits at z 0.0115, just past the 0.011 front face, with a small
    /// light bar below it.
    /// </summary>
    public static Node3D BuildSignCard(Texture2D texture)
    {
        Node3D card = new();
        StandardMaterial3D frameMaterial = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateGrayColor(0.07f), 0.7f, 0f);
        StandardMaterial3D cornerMaterial = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateRgbColor(0.35f, 0.3f, 0.2f), 0.85f, 0f);
        AddBox(card, 0.24f, 0.165f, 0.022f, Vector3.Zero, frameMaterial);
        StandardMaterial3D screenMaterial;
        foreach ((float x, float y) in new (float, float)[]
                     {
                         (-0.115f, -0.077f),
                         (0.115f, -0.077f),
                         (-0.115f, 0.077f),
                         (0.115f, 0.077f)
                     })
        {
            AddBox(card, 0.036f, 0.036f, 0.03f, Vec(x, y, 0f), cornerMaterial);
        }

        screenMaterial = new() { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoTexture = texture };
        card.AddChild(new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = new Vector2(0.205f, 0.128f), Material = screenMaterial },
            Position = Vec(0f, 0.004f, 0.0115f)
        });
        AddBox(card, 0.06f, 0.008f, 0.002f, Vec(0f, -0.071f, 0.012f), MaterialFactory.CreateColorMaterial(MaterialFactory.CreateGrayColor(0.5f), 0.6f, 0f));
        return card;
    }

    public static void BuildArm(Node3D parent, Vector3 handPosition, Vector3 handDirection, Vector3 armDirection)
    {
        Vector3 direction = handDirection.Normalized();
        MeshInstance3D hand = new()
        {
            Mesh = new CapsuleMesh { Radius = 0.026f, Height = 0.1f, Material = WeaponMaterials.Glove, RadialSegments = 16, Rings = 6 }
        };
        hand.Basis = new Basis(MathHelper.RotationBetween(Vector3.Up, direction));
        // The hand capsule is centred 0.05 back along its direction, half its 0.1 height, so its
        // tip ends exactly at handPosition.
        hand.Position = handPosition - direction * 0.05f;
        hand.Scale = Vec(1.2f, 1f, 1.05f);
        parent.AddChild(hand);
        // armDirection is used unnormalized, so the glove segment (0.04 to 0.1) and the sleeve
        // (0.09 to 0.31) scale with its length; the two overlap by 0.01 to cover the joint.
        AddLimb(parent, handPosition + armDirection * 0.04f, handPosition + armDirection * 0.1f, 0.033f, WeaponMaterials.Glove);
        AddLimb(parent, handPosition + armDirection * 0.09f, handPosition + armDirection * 0.31f, 0.047f, WeaponMaterials.Sleeve);
    }

    private static void AddLimb(Node3D parent, Vector3 from, Vector3 to, float radius, Material material)
    {
        Vector3 span = to - from;
        // CapsuleMesh Height counts both hemispherical caps, so adding 2·radius makes the straight
        // part equal the span, with each cap reaching radius past from and to. For example, a 0.06
        // span with radius 0.033 gives a height of 0.126.
        MeshInstance3D limb = new()
        {
            Mesh = new CapsuleMesh
            {
                Radius = radius,
                Height = span.Length() + 2f * radius,
                Material = material,
                RadialSegments = 20,
                Rings = 6
            },
            Position = (from + to) / 2f
        };
        // Rotates the capsule's Y axis onto the span, so it lies along the segment around the
        // midpoint set above.
        limb.Quaternion = MathHelper.RotationBetween(Vector3.Up, span);
        parent.AddChild(limb);
    }
}
