/*
 * Assembles Godot node trees from primitive meshes: a four-rotor body, a badge with a textured
 * screen, and a pyramid marker drawn over other geometry. Each builder creates its own materials
 * and parents every part to a new root Node3D through AddMesh. It returns that root without adding
 * it to a scene, so the caller decides placement and freeing. SetLayersRecursive is the only
 * routine that changes an existing tree: it walks every descendant to set render layers and can
 * turn shadows off.
 */
using System;
using Godot;
using ShootAndDestroy;

namespace App.Avatars;

public static class MeshFactory
{
    public const uint DefaultLayerMask = 32;

    private static Vector3 Vec(float x, float y, float z)
    {
        return new Vector3(x, y, z);
    }

    private static MeshInstance3D AddMesh(Node3D parent, Mesh mesh, Vector3 position)
    {
        MeshInstance3D instance = new() { Mesh = mesh, Position = position };
        parent.AddChild(instance);
        return instance;
    }

    private static CylinderMesh Cylinder(float radius, float height, Material material, int segments = 20)
    {
        return new()
        {
            TopRadius = radius,
            BottomRadius = radius,
            Height = height,
            RadialSegments = segments,
            Rings = 1,
            Material = material
        };
    }

    public static Node3D BuildAssembly()
    {
        Node3D root = new() { Name = AppHost.StringTable.DE() };
        StandardMaterial3D bodyMaterial = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateGrayColor(0.12f), 0.4f, 0.3f);
        StandardMaterial3D metalMaterial = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateGrayColor(0.35f), 0.5f, 0.5f);
        StandardMaterial3D discMaterial = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateGrayColor(0.2f), 0.6f, 0f);
        // Alpha transparency has to be on for the 0.65 alpha set on the next line to take effect;
        // without it the discs render opaque.
        discMaterial.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        discMaterial.AlbedoColor = new Color(0.2f, 0.2f, 0.2f, 0.65f);
        AddMesh(root, new BoxMesh { Size = Vec(0.2f, 0.06f, 0.26f), Material = bodyMaterial }, Vector3.Zero);
        foreach ((float x, float z) in new (float, float)[]
                     {
                         (-0.17f, -0.17f),
                         (0.17f, -0.17f),
                         (-0.17f, 0.17f),
                         (0.17f, 0.17f)
                     })
        {
            // Each arm sits halfway to its corner and is turned about Y so its long X axis runs
            // along the diagonal. For (0.17, 0.17), Atan2 gives π/4, and adding π/2 gives 3π/4,
            // which points X along (-0.707, 0, -0.707), the same line as the corner. Its 0.24
            // length matches the 0.17·√2 ≈ 0.24 distance, so the arm spans from the centre to the
            // motor.
            AddMesh(root, new BoxMesh { Size = Vec(0.24f, 0.02f, 0.025f), Material = bodyMaterial }, Vec(x * 0.5f, 0f, z * 0.5f)).Rotation =
                Vec(0f, MathF.Atan2(x, z) + MathF.PI / 2f, 0f);
            AddMesh(root, Cylinder(0.022f, 0.03f, metalMaterial, 14), Vec(x, 0.02f, z));
            MeshInstance3D disc = AddMesh(root, Cylinder(0.085f, 0.003f, discMaterial, 24), Vec(x, 0.04f, z));
            disc.Name = AppHost.StringTable.Cg();
            disc.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            // Corners with negative Z get a green fourth colour argument and corners with positive
            // Z get a red one, so the two ends of the body differ by colour.
            StandardMaterial3D lightMaterial = MaterialFactory.CreateColorMaterial(Colors.Black, 0.3f, 0f,
                z < 0f ? MaterialFactory.CreateRgbColor(0.1f, 1f, 0.2f) : MaterialFactory.CreateRgbColor(1f, 0.1f, 0.05f));
            AddMesh(root, new SphereMesh { Radius = 0.008f, Height = 0.016f, RadialSegments = 8, Rings = 4, Material = lightMaterial },
                Vec(x, -0.015f, z));
        }

        // A sphere and a short cylinder hang under the negative-Z end; the π/2 turn about X swings
        // the cylinder's axis from Y to Z, so its flat face points along that end.
        AddMesh(root, new SphereMesh { Radius = 0.03f, Height = 0.06f, RadialSegments = 12, Rings = 6, Material = metalMaterial },
            Vec(0f, -0.04f, -0.12f));
        AddMesh(root,
            Cylinder(0.012f, 0.01f,
                MaterialFactory.CreateColorMaterial(MaterialFactory.CreateRgbColor(0.05f, 0.1f, 0.2f), 0.05f, 0.8f), 12),
            Vec(0f, -0.04f, -0.15f)).Rotation = Vec(MathF.PI / 2f, 0f, 0f);
        return root;
    }

    public static Node3D BuildBadge(Texture2D texture)
    {
        Node3D badge = new Node3D { Name = AppHost.StringTable.De() };
        StandardMaterial3D plateMaterial = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateGrayColor(0.09f), 0.65f, 0f);
        StandardMaterial3D rubberMaterial = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateGrayColor(0.05f), 0.9f, 0f);
        AddMesh(badge, new BoxMesh { Size = Vec(0.3f, 0.19f, 0.03f), Material = plateMaterial }, Vector3.Zero);
        float[] sides = new float[2] { -0.165f, 0.165f };
        StandardMaterial3D screenMaterial;
        foreach (float side in sides)
        {
            AddMesh(badge, new CapsuleMesh { Radius = 0.028f, Height = 0.15f, RadialSegments = 12, Rings = 4, Material = rubberMaterial },
                    Vec(side, -0.05f, -0.01f)).Rotation =
                Vec(0f, 0f, side < 0f ? -0.25f : 0.25f);
            AddMesh(badge, Cylinder(0.011f, 0.018f, rubberMaterial, 10), Vec(side * 0.82f, -0.07f, 0.022f)).Rotation = Vec(MathF.PI / 2f, 0f, 0f);
        }

        float[] antennas = new float[2] { -0.11f, 0.11f };
        foreach (float antenna in antennas)
        {
            // A positive Z rotation leans the rod's top toward negative X, so the left rod gets
            // +0.35 and the right rod -0.35, and both lean outward.
            AddMesh(badge, Cylinder(0.006f, 0.08f, rubberMaterial, 8), Vec(antenna, 0.12f, -0.005f)).Rotation = Vec(0f, 0f, antenna < 0f ? 0.35f : -0.35f);
        }

        screenMaterial = new() { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoTexture = texture, AlbedoColor = Colors.White };
        // The plate's front face is at z 0.015, half its 0.03 depth, so a screen at 0.0155 sits
        // just in front of it and avoids depth fighting. Unshaded shading shows the texture as-is,
        // whatever the lighting.
        AddMesh(badge, new QuadMesh { Size = new Vector2(0.25f, 0.15f), Material = screenMaterial }, Vec(0f, 0.008f, 0.0155f));
        return badge;
    }

    public static Node3D BuildArrowMarker()
    {
        StandardMaterial3D material = new()
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = MaterialFactory.CreateRgbColor(1f, 0.15f, 0.1f),
            NoDepthTest = true,
            RenderPriority = 100,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha
        };
        MeshInstance3D arrow = new()
        {
            Mesh = new CylinderMesh
            {
                TopRadius = 0f, BottomRadius = 0.127f, Height = 0.22f, RadialSegments = 4, Rings = 1,
                Material = material
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Layers = 1u
        };
        Node3D marker = new Node3D { Name = AppHost.StringTable.DF() };
        // A zero top radius with four radial segments makes a square pyramid. Turning it π about X
        // flips the point downward, and the extra π/4 about Y rotates the base so its edges line
        // up with the X and Z axes.
        arrow.Rotation = new Vector3(MathF.PI, MathF.PI / 4f, 0f);
        marker.AddChild(arrow);
        return marker;
    }

    /// <summary>
    /// Applies the mask to every visual descendant except lights. Shadows are only ever switched
    /// off here: passing true leaves each node's existing shadow setting as it was.
    /// </summary>
    public static void SetLayersRecursive(Node node, uint layers, bool castShadows)
    {
        if (node is VisualInstance3D visual and not Light3D)
        {
            visual.Layers = layers;
            if (visual is GeometryInstance3D geometry && !castShadows)
            {
                geometry.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            }
        }

        foreach (Node child in node.GetChildren())
        {
            SetLayersRecursive(child, layers, castShadows);
        }
    }
}
