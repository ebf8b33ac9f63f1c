/*
 * Assembles a cosmetic weapon attachment from primitive meshes. GetWeaponLayout supplies anchor
 * points and extents for each weapon type. BuildWeaponModel picks one of nine styles and places
 * boxes, cylinders, cones, spikes, tori and capsule chains relative to those anchors under a new
 * root node. Every helper takes the BuildContext by reference, appends its mesh to the shared root
 * and reads the layout, so the layout must be set before the first helper runs. Boxes are pulled
 * down to stay under the layout's MaxY, and the caller receives the root with all pieces attached.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using App.Avatars;
using Godot;
using ShootAndDestroy;

namespace Engine;

public static class WeaponModelBuilder
{
    /// <summary>
    /// Immutable anchors and extents for one weapon; two layouts are equal only when all seven
    /// vectors and MaxY match exactly.
    /// </summary>
    public readonly struct WeaponLayout : IEquatable<WeaponLayout>
    {
        public Vector3 Muzzle { get; init; }

        public Vector3 Handguard { get; init; }

        public Vector3 HandguardSize { get; init; }

        public Vector3 Receiver { get; init; }

        public Vector3 ReceiverSize { get; init; }

        public Vector3 Stock { get; init; }

        public Vector3 StockSize { get; init; }

        /// <summary>
        /// Ceiling for the tops of generated pieces; AddBox and the ring placement in style 7 lower
        /// shapes so they stay under it.
        /// </summary>
        public float MaxY { get; init; }

        public WeaponLayout(Vector3 muzzle, Vector3 handguard, Vector3 handguardSize, Vector3 receiver, Vector3 receiverSize, Vector3 stock, Vector3 stockSize, float maxY)
        {
            Muzzle = muzzle;
            Handguard = handguard;
            HandguardSize = handguardSize;
            Receiver = receiver;
            ReceiverSize = receiverSize;
            Stock = stock;
            StockSize = stockSize;
            MaxY = maxY;
        }

        /// <summary>
        /// Writes the type name, an opening brace, the members and a closing brace, with the
        /// fragments between values taken from the string table.
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append(AppHost.StringTable.aKq());
            stringBuilder.Append(AppHost.StringTable.Dj());
            // PrintMembers always returns true, so a space always comes before the closing brace.
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append(AppHost.StringTable.aKR());
            builder.Append(Muzzle.ToString());
            builder.Append(AppHost.StringTable.aKr());
            builder.Append(Handguard.ToString());
            builder.Append(AppHost.StringTable.aKS());
            builder.Append(HandguardSize.ToString());
            builder.Append(AppHost.StringTable.aKs());
            builder.Append(Receiver.ToString());
            builder.Append(AppHost.StringTable.aKT());
            builder.Append(ReceiverSize.ToString());
            builder.Append(AppHost.StringTable.aKt());
            builder.Append(Stock.ToString());
            builder.Append(AppHost.StringTable.aKU());
            builder.Append(StockSize.ToString());
            builder.Append(AppHost.StringTable.aKu());
            builder.Append(MaxY.ToString());
            return true;
        }

        public static bool operator !=(WeaponLayout left, WeaponLayout right)
        {
            return !(left == right);
        }

        public static bool operator ==(WeaponLayout left, WeaponLayout right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Folds the member hashes in declaration order: multiply the running value by
            // -1521134295, then add the next hash; in the default unchecked context, int overflow
            // wraps around.
            return ((((((EqualityComparer<Vector3>.Default.GetHashCode(Muzzle) * -1521134295 + EqualityComparer<Vector3>.Default.GetHashCode(Handguard)) * -1521134295 + EqualityComparer<Vector3>.Default.GetHashCode(HandguardSize)) * -1521134295 + EqualityComparer<Vector3>.Default.GetHashCode(Receiver)) * -1521134295 + EqualityComparer<Vector3>.Default.GetHashCode(ReceiverSize)) * -1521134295 + EqualityComparer<Vector3>.Default.GetHashCode(Stock)) * -1521134295 + EqualityComparer<Vector3>.Default.GetHashCode(StockSize)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(MaxY);
        }

        public override bool Equals(object obj)
        {
            // Null and any other type compare unequal.
            return obj is WeaponLayout && Equals((WeaponLayout)obj);
        }

        public bool Equals(WeaponLayout other)
        {
            return EqualityComparer<Vector3>.Default.Equals(Muzzle, other.Muzzle) && EqualityComparer<Vector3>.Default.Equals(Handguard, other.Handguard) && EqualityComparer<Vector3>.Default.Equals(HandguardSize, other.HandguardSize) && EqualityComparer<Vector3>.Default.Equals(Receiver, other.Receiver) && EqualityComparer<Vector3>.Default.Equals(ReceiverSize, other.ReceiverSize) && EqualityComparer<Vector3>.Default.Equals(Stock, other.Stock) && EqualityComparer<Vector3>.Default.Equals(StockSize, other.StockSize) && EqualityComparer<float>.Default.Equals(MaxY, other.MaxY);
        }

        public void Deconstruct(out Vector3 muzzle, out Vector3 handguard, out Vector3 handguardSize, out Vector3 receiver, out Vector3 receiverSize, out Vector3 stock, out Vector3 stockSize, out float maxY)
        {
            muzzle = Muzzle;
            handguard = Handguard;
            handguardSize = HandguardSize;
            receiver = Receiver;
            receiverSize = ReceiverSize;
            stock = Stock;
            stockSize = StockSize;
            maxY = MaxY;
        }
    }

    /// <summary>
    /// Per-build state passed by ref, so every helper appends to the same Root without copying the
    /// struct.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct BuildContext
    {
        public Node3D Root;

        public WeaponLayout layout;
    }

    /// <summary>
    /// Unlisted weapon IDs fall back to the default layout. Z decreases toward the muzzle: on the
    /// M4 the muzzle sits at Z -0.68 and the stock at 0.255.
    /// </summary>
    public static WeaponLayout GetWeaponLayout(WeaponID weapon)
    {
        WeaponLayout layout;
        switch (weapon)
        {
            case WeaponID.M4:
                layout = new WeaponLayout(MakeVector(0f, 0.045f, -0.68f), MakeVector(0f, 0.045f, -0.335f), MakeVector(0.024f, 0.026f, 0.155f), MakeVector(0f, -0.004f, -0.03f), MakeVector(0.017f, 0.031f, 0.1f), MakeVector(0f, 0.024f, 0.255f), MakeVector(0.02f, 0.043f, 0.072f), 0.07f);
                break;
            case WeaponID.AK:
                layout = new WeaponLayout(MakeVector(0f, 0.022f, -0.76f), MakeVector(0f, 0.015f, -0.33f), MakeVector(0.025f, 0.0225f, 0.105f), MakeVector(0f, 0.02f, -0.06f), MakeVector(0.019f, 0.03f, 0.135f), MakeVector(0f, -0.01f, 0.29f), MakeVector(0.02f, 0.045f, 0.12f), 0.05f);
                break;
            case WeaponID.Glock:
                layout = new WeaponLayout(MakeVector(0f, 0.036f, -0.172f), MakeVector(0f, 0.03f, -0.08f), MakeVector(0.017f, 0.02f, 0.09f), MakeVector(0f, 0.012f, -0.068f), MakeVector(0.0115f, 0.008f, 0.08f), MakeVector(0f, -0.045f, 0.01f), MakeVector(0.015f, 0.05f, 0.025f), 0.045f);
                break;
            default:
                layout = new WeaponLayout(MakeVector(0f, 0.052f, -0.78f), MakeVector(0f, 0.005f, -0.25f), MakeVector(0.025f, 0.0375f, 0.2f), MakeVector(0f, 0.02f, 0.05f), MakeVector(0.025f, 0.04f, 0.08f), MakeVector(0f, -0.022f, 0.24f), MakeVector(0.023f, 0.065f, 0.14f), 0.085f);
                break;
        }
        return layout;
    }

    /// <summary>
    /// Style values outside 1 to 9 return an empty root. materials must hold at least three
    /// entries, read as primary, metal and polymer; a null array throws here.
    /// </summary>
    public static Godot.Node3D BuildWeaponModel(int style, WeaponID weapon, ShaderMaterial[] materials)
    {
        BuildContext context = default(BuildContext);
        context.layout = GetWeaponLayout(weapon);
        context.Root = new Godot.Node3D();
        Material primary = materials[0];
        Material metal = materials[1];
        Material polymer = materials[2];
        bool isPistol = weapon == WeaponID.Glock;
        // Lower edge of the handguard, for the M4 0.045 - 0.026 = 0.019; styles 3, 4, 5, 8 and 9
        // hang parts from it.
        float handguardBottom = context.layout.Handguard.Y - context.layout.HandguardSize.Y;
        switch (style)
        {
            case 1:
                {
                    // The cylinder is centred half its length ahead of the muzzle, so it starts at
                    // the muzzle: on rifles it is 0.05 long and centred 0.025 forward.
                    AddCylinder(isPistol ? 0.012f : 0.016f, isPistol ? 0.03f : 0.05f, context.layout.Muzzle + MakeVector(0f, 0f, 0f - (isPistol ? 0.015f : 0.025f)), metal, 20, ref context);
                    float finLength = (isPistol ? 0.09f : 0.24f);
                    // Two polymer fins under the barrel, tilted by opposite X rotations, followed
                    // by a metal block just behind the muzzle.
                    AddBox(MakeVector(0.005f, isPistol ? 0.024f : 0.042f, finLength), MakeVector(0f, context.layout.Muzzle.Y - (isPistol ? 0.034f : 0.045f), context.layout.Muzzle.Z - finLength * 0.3f), polymer, MakeVector(-0.06f, 0f, 0f), ref context);
                    AddBox(MakeVector(0.004f, isPistol ? 0.012f : 0.02f, finLength * 0.55f), MakeVector(0f, context.layout.Muzzle.Y - (isPistol ? 0.05f : 0.075f), context.layout.Muzzle.Z + finLength * 0.05f), polymer, MakeVector(0.12f, 0f, 0f), ref context);
                    AddBox(MakeVector(0.016f, 0.016f, 0.04f), MakeVector(0f, context.layout.Muzzle.Y - 0.022f, context.layout.Muzzle.Z + 0.035f), metal, null, ref context);
                    break;
                }
            case 2:
                {
                    // Each piece is mirrored left (-1) and right (+1) by multiplying its X offset
                    // and its Y and Z rotations by side.
                    float[] sides = new float[2] { -1f, 1f };
                    foreach (float side in sides)
                    {
                        AddBox(MakeVector(0.005f, context.layout.HandguardSize.Y * 2.4f, context.layout.HandguardSize.Z * 1.7f), MakeVector(side * (context.layout.HandguardSize.X + 0.012f), context.layout.Handguard.Y - context.layout.HandguardSize.Y * 1.0f, context.layout.Handguard.Z), polymer, MakeVector(-0.12f, side * 0.1f, side * 0.55f), ref context);
                        AddBox(MakeVector(0.004f, context.layout.HandguardSize.Y * 1.4f, context.layout.HandguardSize.Z * 1.1f), MakeVector(side * (context.layout.HandguardSize.X + 0.02f), context.layout.Handguard.Y - context.layout.HandguardSize.Y * 1.6f, context.layout.Handguard.Z + context.layout.HandguardSize.Z * 0.2f), primary, MakeVector(-0.2f, side * 0.1f, side * 0.75f), ref context);
                        // Pistols get no stock panel.
                        if (!isPistol)
                        {
                            AddBox(MakeVector(0.004f, context.layout.StockSize.Y * 1.1f, context.layout.StockSize.Z * 1.2f), MakeVector(side * (context.layout.StockSize.X + 0.006f), context.layout.Stock.Y - context.layout.StockSize.Y * 0.2f, context.layout.Stock.Z), polymer, MakeVector(0.15f, 0f, side * 0.3f), ref context);
                        }
                    }
                    break;
                }
            case 3:
                {
                    int spikeCount = (isPistol ? 2 : 4);
                    for (int i = 0; i < spikeCount; i++)
                    {
                        // Spreads the spikes evenly from -0.8 to +0.8 of HandguardSize.Z around
                        // the handguard centre; with four spikes the factors are -0.8, -0.267,
                        // 0.267 and 0.8. Math.Max keeps the divisor at least 1 when there is only
                        // one spike.
                        float spikeZ = context.layout.Handguard.Z + context.layout.HandguardSize.Z * ((float)i / (float)Math.Max(1, spikeCount - 1) * 1.6f - 0.8f);
                        // i % 2 changes the Z lean from -0.35 to 0.15 on odd spikes, so
                        // neighbouring spikes tilt opposite ways.
                        AddSpike(isPistol ? 0.012f : 0.018f, MakeVector(0f, handguardBottom - 0.004f, spikeZ), MakeVector(0f, -1f, -0.35f + (float)(i % 2) * 0.5f), polymer, ref context);
                    }
                    // One more spike at the muzzle, pointing forward and down.
                    AddSpike(isPistol ? 0.01f : 0.014f, context.layout.Muzzle + MakeVector(0f, -0.02f, -0.01f), MakeVector(0f, -0.6f, -1f), polymer, ref context);
                    break;
                }
            case 4:
                {
                    int coneCount = (isPistol ? 3 : 6);
                    for (int i = 0; i < coneCount; i++)
                    {
                        // Same spread as style 3, but over -0.85 to +0.85; for the M4 (centre
                        // -0.335, size 0.155) the six cones run from about -0.467 to -0.203.
                        // coneCount is 3 or 6, so the divisor is never zero.
                        float coneZ = context.layout.Handguard.Z + context.layout.HandguardSize.Z * ((float)i / (float)(coneCount - 1) * 1.7f - 0.85f);
                        AddCone(0.007f, isPistol ? 0.02f : 0.03f, MakeVector(0f, handguardBottom + 0.004f, coneZ), MakeVector(0f, -1f, 0.15f), metal, ref context);
                    }
                    if (!isPistol)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            // Three cones 0.04 apart under the stock, centred on Stock.Z.
                            AddCone(0.007f, 0.028f, MakeVector(0f, context.layout.Stock.Y - context.layout.StockSize.Y + 0.004f, context.layout.Stock.Z - 0.04f + (float)i * 0.04f), MakeVector(0f, -1f, 0.3f), metal, ref context);
                        }
                    }
                    break;
                }
            case 5:
                {
                    float[] sides = new float[2] { -1f, 1f };
                    foreach (float side in sides)
                    {
                        // Side plates sit just outside the receiver and handguard (size X plus
                        // 0.007), each with a thin polymer strip a further 0.0065 out.
                        AddBox(MakeVector(0.012f, context.layout.ReceiverSize.Y * 1.7f, context.layout.ReceiverSize.Z * 1.5f), MakeVector(side * (context.layout.ReceiverSize.X + 0.007f), context.layout.Receiver.Y - context.layout.ReceiverSize.Y * 0.25f, context.layout.Receiver.Z), primary, null, ref context);
                        AddBox(MakeVector(0.012f, context.layout.HandguardSize.Y * 1.7f, context.layout.HandguardSize.Z * 1.7f), MakeVector(side * (context.layout.HandguardSize.X + 0.007f), context.layout.Handguard.Y - context.layout.HandguardSize.Y * 0.3f, context.layout.Handguard.Z), primary, null, ref context);
                        AddBox(MakeVector(0.003f, 0.006f, context.layout.HandguardSize.Z * 1.6f), MakeVector(side * (context.layout.HandguardSize.X + 0.0135f), context.layout.Handguard.Y - context.layout.HandguardSize.Y * 0.3f, context.layout.Handguard.Z), polymer, null, ref context);
                        AddBox(MakeVector(0.003f, 0.006f, context.layout.ReceiverSize.Z * 1.4f), MakeVector(side * (context.layout.ReceiverSize.X + 0.0135f), context.layout.Receiver.Y - context.layout.ReceiverSize.Y * 0.25f, context.layout.Receiver.Z), polymer, null, ref context);
                    }
                    // A metal plate under the handguard spans both sides.
                    AddBox(MakeVector(context.layout.HandguardSize.X * 2.4f, 0.016f, context.layout.HandguardSize.Z * 1.4f), MakeVector(0f, handguardBottom - 0.006f, context.layout.Handguard.Z), metal, null, ref context);
                    break;
                }
            case 6:
                {
                    float barrelLength = (isPistol ? 0.05f : 0.12f);
                    // Centring the barrel half its length ahead of the muzzle makes the extension
                    // start at the muzzle.
                    AddCylinder(isPistol ? 0.011f : 0.014f, barrelLength, context.layout.Muzzle + MakeVector(0f, 0f, 0f - barrelLength / 2f), metal, 20, ref context);
                    // A block past the end of the barrel, topped by three thin slats that step
                    // forward by 0.01 on pistols or 0.017 on rifles.
                    AddBox(MakeVector(isPistol ? 0.03f : 0.045f, isPistol ? 0.022f : 0.03f, isPistol ? 0.035f : 0.06f), context.layout.Muzzle + MakeVector(0f, 0f, 0f - barrelLength - (isPistol ? 0.015f : 0.03f)), primary, null, ref context);
                    for (int i = 0; i < 3; i++)
                    {
                        AddBox(MakeVector(isPistol ? 0.032f : 0.048f, 0.003f, 0.006f), context.layout.Muzzle + MakeVector(0f, 0.004f, 0f - barrelLength - 0.012f - (float)i * (isPistol ? 0.01f : 0.017f)), polymer, null, ref context);
                    }
                    break;
                }
            case 7:
                {
                    int ringCount = (isPistol ? 2 : 3);
                    float ringRadius = (isPistol ? 0.022f : 0.032f);
                    float ringThickness = 0.0035f;
                    for (int i = 0; i < ringCount; i++)
                    {
                        // Rings start behind the muzzle (larger Z) and step back along the barrel;
                        // on rifles they sit 0.06, 0.13 and 0.20 behind it.
                        float ringZ = context.layout.Muzzle.Z + (isPistol ? 0.03f : 0.06f) + (float)i * (isPistol ? 0.03f : 0.07f);
                        // Rings do not go through AddBox, so their height is capped against MaxY
                        // here.
                        float ringY = MathF.Min(context.layout.Muzzle.Y, context.layout.MaxY - (isPistol ? 0.026f : 0.036f));
                        // The inner and outer radii differ by twice ringThickness, giving a tube
                        // 0.007 thick.
                        TorusMesh mesh = new TorusMesh
                        {
                            InnerRadius = ringRadius - ringThickness,
                            OuterRadius = ringRadius + ringThickness,
                            Rings = 32,
                            RingSegments = 8,
                            Material = polymer
                        };
                        // A quarter turn about X moves the torus axis from Y to Z, so the ring
                        // wraps around the barrel.
                        AddMesh(mesh, MakeVector(0f, ringY, ringZ), MakeVector(MathF.PI / 2f, 0f, 0f), null, ref context);
                    }
                    break;
                }
            case 8:
                {
                    float[] sides = new float[2] { -1f, 1f };
                    foreach (float side in sides)
                    {
                        // Each side grows a four-segment chain that starts under the handguard,
                        // inside its side edge and toward its front.
                        Vector3 segmentStart = MakeVector(side * context.layout.HandguardSize.X * 0.8f, handguardBottom + 0.004f, context.layout.Handguard.Z - context.layout.HandguardSize.Z * 0.6f);
                        Vector3 direction = MakeVector(side * 0.4f, -1f, -0.5f);
                        for (int segment = 0; segment < 4; segment++)
                        {
                            float segmentLength = (isPistol ? 0.018f : 0.034f);
                            // The radius shrinks by a fifth of its starting value per segment,
                            // with factors 1, 0.8, 0.6 and 0.4.
                            float segmentRadius = (isPistol ? 0.008f : 0.013f) * (1f - (float)segment * 0.2f);
                            Vector3 axis = direction.Normalized();
                            CapsuleMesh segmentMesh = new CapsuleMesh
                            {
                                Radius = segmentRadius,
                                Height = MathF.Max(segmentLength + 0.014f, segmentRadius * 2f),
                                RadialSegments = 16,
                                Rings = 4,
                                Material = ((segment == 3) ? polymer : metal)
                            };
                            // The centre is half a segment along the axis; the start then moves a
                            // full segment, so the next link begins where this one ends.
                            Vector3 center = segmentStart + axis * segmentLength / 2f;
                            AddMesh(segmentMesh, center, null, MathHelper.RotationBetween(Vector3.Up, axis), ref context);
                            segmentStart += axis * segmentLength;
                            // Bends the chain 0.45 radians about X after each segment.
                            direction = new Godot.Quaternion(Vector3.Right, 0.45f) * direction;
                        }
                    }
                    break;
                }
            case 9:
                // A thin polymer blade below the handguard with a metal rail between them; rifles
                // add another blade under the stock.
                AddBox(MakeVector(0.004f, isPistol ? 0.026f : 0.05f, context.layout.HandguardSize.Z * 1.9f), MakeVector(0f, handguardBottom - (isPistol ? 0.012f : 0.024f), context.layout.Handguard.Z), polymer, MakeVector(0.05f, 0f, 0f), ref context);
                AddBox(MakeVector(0.01f, 0.008f, context.layout.HandguardSize.Z * 1.8f), MakeVector(0f, handguardBottom - 0.002f, context.layout.Handguard.Z), metal, null, ref context);
                if (!isPistol)
                {
                    AddBox(MakeVector(0.004f, 0.045f, context.layout.StockSize.Z * 1.5f), MakeVector(0f, context.layout.Stock.Y - context.layout.StockSize.Y - 0.02f, context.layout.Stock.Z), polymer, MakeVector(-0.15f, 0f, 0f), ref context);
                }
                break;
        }
        return context.Root;
    }

    /// <summary>
    /// An orientation, when given, replaces the Euler rotation; with neither, the mesh keeps its
    /// default orientation.
    /// </summary>
    private static void AddMesh(Mesh mesh, Vector3 position, Vector3? rotation, Godot.Quaternion? orientation, ref BuildContext context)
    {
        MeshInstance3D meshInstance3D = new MeshInstance3D
        {
            Mesh = mesh,
            Position = position,
            RotationOrder = EulerOrder.Xyz
        };
        if (orientation.HasValue)
        {
            meshInstance3D.Quaternion = orientation.Value;
        }
        else if (rotation.HasValue)
        {
            meshInstance3D.Rotation = rotation.Value;
        }
        context.Root.AddChild(meshInstance3D);
    }

    private static void AddBox(Vector3 size, Vector3 position, Material material, Vector3? rotation, ref BuildContext context)
    {
        BoxMesh boxMesh = new BoxMesh
        {
            Size = size,
            Material = material
        };
        // The centre is lowered when needed so the top stays at or under MaxY; a 0.05-high box
        // asked for at Y 0.07 with MaxY 0.085 moves to 0.085 - 0.025 = 0.06.
        AddMesh(boxMesh, MakeVector(position.X, MathF.Min(position.Y, context.layout.MaxY - size.Y / 2f), position.Z), rotation, null, ref context);
    }

    private static void AddCylinder(float radius, float height, Vector3 position, Material material, int segments, ref BuildContext context)
    {
        CylinderMesh mesh = new CylinderMesh
        {
            TopRadius = radius,
            BottomRadius = radius,
            Height = height,
            RadialSegments = segments,
            Rings = 1,
            Material = material
        };
        // CylinderMesh stands along Y; the quarter turn about X lays it along Z, the barrel axis.
        AddMesh(mesh, position, MakeVector(MathF.PI / 2f, 0f, 0f), null, ref context);
    }

    private static void AddCone(float radius, float height, Vector3 basePosition, Vector3 direction, Material material, ref BuildContext context)
    {
        Vector3 vector = direction.Normalized();
        CylinderMesh mesh = new CylinderMesh
        {
            TopRadius = 0f,
            BottomRadius = radius,
            Height = height,
            RadialSegments = 12,
            Rings = 1,
            Material = material
        };
        // The tip points +Y before rotation; moving the centre half the height along direction
        // puts the base on basePosition and the tip out along direction.
        Vector3 center = basePosition + vector * (height / 2f);
        AddMesh(mesh, center, null, MathHelper.RotationBetween(Vector3.Up, vector), ref context);
    }

    private static void AddPyramid(float size, float height, Vector3 position, Vector3 direction, Material material, ref BuildContext context)
    {
        // A holder node carries the position and orientation, so the inner mesh can keep its own
        // offset and its 45-degree twist.
        Node3D node3D = new Node3D
        {
            Position = position,
            Quaternion = MathHelper.RotationBetween(Godot.Vector3.Up, direction)
        };
        Node3D holder = node3D;
        MeshInstance3D meshInstance3D = new MeshInstance3D
        {
            Mesh = new CylinderMesh
            {
                TopRadius = 0f,
                BottomRadius = size * 0.7071f,
                Height = height,
                RadialSegments = 4,
                Rings = 1,
                Material = material
            },
            Position = MakeVector(0f, height / 2f, 0f),
            Rotation = MakeVector(0f, MathF.PI / 4f, 0f)
        };
        holder.AddChild(meshInstance3D);
        context.Root.AddChild(node3D);
    }

    /// <summary>
    /// Two pyramids share a base point: a long one (2.6 × size) along direction and a short one
    /// (0.9 × size) pointing the opposite way.
    /// </summary>
    private static void AddSpike(float size, Vector3 position, Vector3 direction, Material material, ref BuildContext context)
    {
        Vector3 vector = direction.Normalized();
        AddPyramid(size, size * 2.6f, position, vector, material, ref context);
        AddPyramid(size, size * 0.9f, position, -vector, material, ref context);
    }

    private static Vector3 MakeVector(float x, float y, float z)
    {
        return new Vector3(x, y, z);
    }
}
