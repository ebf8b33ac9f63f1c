/*
 * Sets the shared avatar materials from the player's appearance settings and builds headwear
 * preview meshes under registered head nodes. ApplyAppearance reads GameSettings.Instance and
 * picks a texture set for each garment through GetTextureSet. GetTextureSet generates fabric
 * textures from seeded noise on first use and caches them per index. The sets are written into
 * static materials that every avatar mesh shares. Vest instances and head nodes are kept in lists
 * so later setting changes can be pushed to them, and both lists drop freed Godot objects before
 * each use.
 */
using System;
using System.Collections.Generic;
using App.Avatars;
using Godot;

namespace Engine;

public static class AvatarAppearance
{
    /// <summary>
    /// Skin tone shared by SkinMaterial and the bare-hands gloves case, so bare hands match exposed
    /// skin.
    /// </summary>
    static readonly Color BareSkin = new Color(0.76f, 0.58f, 0.48f, 1f);
    /// <summary>
    /// Each material is created once and mutated in place by ApplySurfaces, so every mesh already
    /// holding it picks up a new look without reassignment.
    /// </summary>
    public static readonly StandardMaterial3D OutfitMaterial = NewMaterial(true);
    public static readonly StandardMaterial3D SkinMaterial;
    public static readonly StandardMaterial3D PantsMaterial = NewMaterial();
    public static readonly StandardMaterial3D GlovesMaterial = NewMaterial(true);
    public static readonly StandardMaterial3D VestMaterial = NewMaterial();
    public static readonly StandardMaterial3D TorsoMaterial = NewMaterial();
    /// <summary>
    /// Cache of texture sets keyed by the index passed to GetTextureSet; entries are never removed.
    /// </summary>
    static readonly Dictionary<int, TextureSet> surfaces = new();
    /// <summary>
    /// Head nodes that have received headwear; ApplyAppearance rebuilds the headwear on each of
    /// them.
    /// </summary>
    static readonly List<Node3D> idleFacePlaceholders = new();
    /// <summary>
    /// Vest geometry whose visibility follows VestStyle.
    /// </summary>
    static readonly List<GeometryInstance3D> shootShadowCasters = new();

    /// <summary>
    /// A true cullDisabled renders both faces, which the outfit and gloves use; otherwise back
    /// faces are culled.
    /// </summary>
    static StandardMaterial3D NewMaterial(bool cullDisabled = false)
    {
        return new StandardMaterial3D
        {
            CullMode = cullDisabled ? BaseMaterial3D.CullModeEnum.Disabled : BaseMaterial3D.CullModeEnum.Back,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic
        };
    }

    static AvatarAppearance()
    {
        SkinMaterial = new StandardMaterial3D
        {
            AlbedoColor = BareSkin,
            Roughness = 0.55f,
            Metallic = 0f
        };
    }

    /// <summary>
    /// Refreshes right away so a vest registered after settings load gets the current visibility.
    /// </summary>
    public static void RegisterVestInstance(GeometryInstance3D caster)
    {
        shootShadowCasters.Add(caster);
        RefreshVestVisibility();
    }

    public static void RefreshVestVisibility()
    {
        // Freed instances are removed first so the loop never touches deleted nodes. VestStyle 0
        // hides every vest and any other value shows them.
        shootShadowCasters.RemoveAll(detached => !GodotObject.IsInstanceValid(detached));
        foreach (var caster in shootShadowCasters) caster.Visible = GameSettings.Instance.VestStyle != 0;
    }

    /// <summary>
    /// Indexes 0 to 3 are generated from three noise fields whose seeds are offset by the index, so
    /// index 2 uses seeds 1502, 1602 and 1702. Each style therefore gets its own repeatable
    /// pattern. Index 5, index 6 and any other index return shared sets from
    /// MaterialTextures.Instance, so index 4 gets Marble. Results are cached, and later calls with
    /// the same index return the same object.
    /// </summary>
    public static TextureSet GetTextureSet(int face)
    {
        if (surfaces.TryGetValue(face, out var cached)) return cached;
        var faceSeed = new NoiseField((uint)(1_500 + face));
        var moisture = new NoiseField((uint)(1_600 + face));
        var wrinkles = new NoiseField((uint)(1_700 + face));
        var fixedSurfaces = MaterialTextures.Instance;
        cached = face switch
        {
            0 => TextureFactory.BakeSurface(512, 1f, (size, method) =>
            {
                float blush = MathF.Sin(method * MathF.PI * 360f) * 0.6f;
                float pigment = 0.5f + 0.5f * MathF.Sin(size * MathF.PI * 180f + blush);
                float wrinkle = faceSeed.SampleOctaves(size, method, 6, 4, 0.5f);
                float pore = moisture.SampleOctaves(size, method, 64, 2, 0.5f);
                // With wrinkle and pore both at 0.5, albedo is 0.88 + 0.09 = 0.97. With pigment at
                // 1, tone is 0.42 × 0.97 × 1.02 ≈ 0.416, and the blue channel is then raised 4%
                // over red.
                float albedo = 0.88f + wrinkle * 0.18f + (pore - 0.5f) * 0.08f;
                float tone = 0.42f * albedo * (0.92f + pigment * 0.1f);
                return new SurfaceSample(new Vector3(tone, tone * 1.01f, tone * 1.04f), pigment * 0.5f + pore * 0.3f, 0.95f);
            }),
            1 => TextureFactory.BakeSurface(512, 0.7f, (size, method) =>
            {
                float trace = faceSeed.SampleOctaves(size, method, 5, 5, 0.5f);
                float pigment = MathHelper.SmoothStep(0.6f, 0.9f, moisture.SampleTiled(size, method, 3, 14, 4, 0.5f));
                float tone = 0.05f + trace * 0.025f;
                return new SurfaceSample(new Vector3(tone, tone, tone * 1.1f), pigment * 0.6f + trace * 0.2f, 0.45f + trace * 0.15f);
            }),
            2 => TextureFactory.BakeSurface(512, 1.1f, (size, method) =>
            {
                float blush = 0.5f + 0.5f * MathF.Sin((size + method) * MathF.PI * 280f);
                float lace = faceSeed.SampleOctaves(size, method, 4, 5, 0.5f);
                float vein = moisture.SampleTiled(size, method, 2, 90, 3, 0.5f);
                Vector3 tone = new Vector3(0.16f, 0.24f, 0.42f) * (0.75f + blush * 0.3f) * (0.85f + lace * 0.35f);
                tone = tone.Lerp(new Vector3(0.45f, 0.52f, 0.62f), MathHelper.SmoothStep(0.62f, 0.8f, lace) * 0.4f + vein * 0.08f);
                return new SurfaceSample(tone, blush * 0.5f + vein * 0.2f, 0.9f);
            }),
            3 => TextureFactory.BakeSurface(512, 0.9f, (size, method) =>
            {
                float weave = faceSeed.SampleOctaves(size, method, 4, 5, 0.5f);
                float knit = moisture.SampleOctaves(size, method, 6, 5, 0.5f);
                float pattern = wrinkles.SampleOctaves(size, method, 8, 4, 0.5f);
                Vector3 tone = new Vector3(0.32f, 0.38f, 0.24f);
                // Later thresholds override earlier ones, so pattern above 0.67 wins over knit,
                // and knit wins over weave. When none is exceeded, the base green stays.
                if (weave > 0.56f) tone = new Vector3(0.36f, 0.28f, 0.19f);
                if (knit > 0.6f) tone = new Vector3(0.18f, 0.24f, 0.15f);
                if (pattern > 0.67f) tone = new Vector3(0.55f, 0.5f, 0.38f);
                float ribX = MathF.Sin(size * MathF.PI * 400f);
                float ribY = MathF.Sin(method * MathF.PI * 400f);
                // The product of two sines lies in −1..1 and is mapped to 0..1, which gives a grid
                // of ribs; the tone then varies between 90% and 100%.
                float thatch = ribX * ribY * 0.5f + 0.5f;
                return new SurfaceSample(tone * (0.9f + thatch * 0.1f), thatch * 0.4f + weave * 0.15f, 0.93f);
            }),
            5 => fixedSurfaces.Slate,
            6 => fixedSurfaces.Concrete,
            _ => fixedSurfaces.Marble
        };
        surfaces[face] = cached;
        return cached;
    }

    /// <summary>
    /// normalScale sets the UV tiling, while the normal strength stays at 1. Roughness is set to 1
    /// so the texture's red channel alone decides roughness. A null color leaves the texture
    /// untinted, and components above 1, such as 1.6, brighten it.
    /// </summary>
    static void ApplySurfaces(StandardMaterial3D material, TextureSet surfaces, float normalScale, Color? color)
    {
        material.AlbedoTexture = surfaces.Albedo;
        material.NormalEnabled = true;
        material.NormalTexture = surfaces.Normal;
        material.NormalScale = 1f;
        material.RoughnessTexture = surfaces.Roughness;
        material.RoughnessTextureChannel = BaseMaterial3D.TextureChannel.Red;
        material.Roughness = 1f;
        material.Metallic = 0f;
        material.AlbedoColor = color ?? Colors.White;
        material.Uv1Scale = new Vector3(normalScale, normalScale, 1f);
    }

    public static void ApplyAppearance()
    {
        var fixedSurfaces = MaterialTextures.Instance;
        // Without the shared textures, the vest, torso, gloves and several pants choices have
        // nothing to apply, so all materials keep their previous state.
        if (fixedSurfaces == null) return;
        var profile = GameSettings.Instance;
        // Outfit is clamped to 0..6, so 9 becomes 6 and gets Concrete. Index 4 has no generated
        // set and gets Marble.
        ApplySurfaces(OutfitMaterial, GetTextureSet(Math.Clamp(profile.Outfit, 0, 6)), 1.5f, null);
        // Pants 0 and any unlisted value fall to the default case: texture set 2 dimmed to 80%.
        switch (profile.Pants)
        {
            case 1:
                ApplySurfaces(PantsMaterial, GetTextureSet(1), 1.5f, new Color(1.6f, 1.6f, 1.6f));
                break;
            case 2:
                ApplySurfaces(PantsMaterial, GetTextureSet(3), 1.4f, null);
                break;
            case 3:
                ApplySurfaces(PantsMaterial, GetTextureSet(0), 1.5f, new Color(1.55f, 1.35f, 1f));
                break;
            case 4:
                ApplySurfaces(PantsMaterial, GetTextureSet(5), 1.4f, null);
                break;
            case 5:
                ApplySurfaces(PantsMaterial, GetTextureSet(6), 1.4f, null);
                break;
            default:
                ApplySurfaces(PantsMaterial, GetTextureSet(2), 1.5f, new Color(0.8f, 0.8f, 0.8f));
                break;
        }
        // Every vest style uses Mortar and differs only by tint. Style 0 gets the dark tint, but
        // RefreshVestVisibility hides it.
        switch (profile.VestStyle)
        {
            case 2:
                ApplySurfaces(VestMaterial, fixedSurfaces.Mortar, 1f, null);
                break;
            case 3:
                ApplySurfaces(VestMaterial, fixedSurfaces.Mortar, 1f, new Color(1.7f, 1.45f, 1.05f));
                break;
            default:
                ApplySurfaces(VestMaterial, fixedSurfaces.Mortar, 1f, new Color(0.28f, 0.28f, 0.28f));
                break;
        }
        RefreshVestVisibility();
        ApplySurfaces(TorsoMaterial, fixedSurfaces.Lichen, 1f, new Color(0.45f, 0.38f, 0.3f));
        idleFacePlaceholders.RemoveAll(detached => !GodotObject.IsInstanceValid(detached));
        // Iterates over a copy because ApplyHeadwear may add to the same list.
        foreach (var surfaceOwner in idleFacePlaceholders.ToArray()) ApplyHeadwear(surfaceOwner);
        switch (profile.Gloves)
        {
            // Bare hands clear all textures and restore the skin values also used by SkinMaterial.
            case 0:
                GlovesMaterial.AlbedoTexture = null;
                GlovesMaterial.NormalEnabled = false;
                GlovesMaterial.NormalTexture = null;
                GlovesMaterial.RoughnessTexture = null;
                GlovesMaterial.Roughness = 0.55f;
                GlovesMaterial.Metallic = 0f;
                GlovesMaterial.AlbedoColor = BareSkin;
                GlovesMaterial.Uv1Scale = Vector3.One;
                break;
            case 2:
                ApplySurfaces(GlovesMaterial, fixedSurfaces.Wood, 2f, null);
                break;
            // Gloves 1 and any unlisted value use Wood with a dark tint; gloves 2 use it untinted.
            default:
                ApplySurfaces(GlovesMaterial, fixedSurfaces.Wood, 2f, new Color(0.18f, 0.18f, 0.18f));
                break;
        }
    }

    /// <summary>
    /// Any earlier preview is removed first, so repeated calls replace headwear instead of stacking
    /// it. Headwear 0 or below only removes the preview and leaves the owner registered.
    /// </summary>
    public static void ApplyHeadwear(Node3D surfaceOwner)
    {
        foreach (var child in surfaceOwner.GetChildren(false))
            if (child.Name.ToString().StartsWith(AppHost.StringTable.WearGearPreview()))
            {
                // RemoveChild detaches the node at once, so the second loop never sees the old
                // preview; QueueFree deletes it at the end of the frame.
                surfaceOwner.RemoveChild(child);
                child.QueueFree();
            }
        if (!idleFacePlaceholders.Contains(surfaceOwner)) idleFacePlaceholders.Add(surfaceOwner);
        var headwear = GameSettings.Instance.Headwear;
        var shadowMode = GeometryInstance3D.ShadowCastingSetting.On;
        uint shadowLayers = 1;
        // Placeholder face meshes are hidden only for headwear 4. The head accessory mesh, if
        // present, supplies the shadow casting mode and render layers; without it, shadows stay on
        // and layer 1 is used.
        foreach (var child in surfaceOwner.GetChildren(false))
        {
            if (child is MeshInstance3D mesh && child.Name.ToString().StartsWith(AppHost.StringTable.IdleFacePlaceholder()))
                mesh.Visible = headwear != 4;
            if (child is GeometryInstance3D geometry && child.Name == (StringName)AppHost.StringTable.HeadAccessoryMesh())
            {
                shadowMode = geometry.CastShadow;
                shadowLayers = geometry.Layers;
            }
        }
        var outfit = MaterialTextures.Instance;
        if (headwear <= 0 || outfit == null) return;
        var pivot = new Node3D { Name = (StringName)AppHost.StringTable.WearGearPreview() };
        switch (headwear)
        {
            // The cap is a flattened sphere over the head plus a thin box tilted 0.18 rad forward
            // as a brim.
            case 1:
            {
                var material = MaterialFactory.CreateTexturedMaterial(outfit.Grass, new Color(0.6f, 0.6f, 0.6f),
                    0.8f, 0f, 1f, 1f, true);
                pivot.AddChild(new MeshInstance3D
                {
                    Mesh = new SphereMesh
                    {
                        Radius = 0.108f, Height = 0.216f, RadialSegments = 32,
                        Rings = 16, Material = material
                    },
                    Position = new Vector3(0f, 0.152f, -0.014f),
                    Scale = new Vector3(0.96f, 0.78f, 1.03f)
                });
                pivot.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(0.17f, 0.008f, 0.09f), Material = material },
                    Position = new Vector3(0f, 0.152f, 0.1f),
                    Rotation = new Vector3(0.18f, 0f, 0f)
                });
                break;
            }
            // Headwear 2 and 4 share one armor mesh from the cache, and the flag tells it which
            // variant to build. VestStyle 3 selects part group 2 and other styles select group 0.
            // If the cache or the parts are missing, the pivot stays empty.
            case 2:
            case 4:
            {
                var meshCache = AvatarMeshCache.Instance;
                if (meshCache != null && ArmorBuilder.Parts.Count > 0)
                {
                    var group = ArmorBuilder.Parts[GameSettings.Instance.VestStyle == 3 ? 2 : 0];
                    pivot.AddChild(new MeshInstance3D { Mesh = meshCache.GetOutfitMesh(headwear == 4, group) });
                }
                break;
            }
            // Headwear 3 and values above 4 get a hood textured with generated set 0 in a gray
            // tint.
            default:
            {
                var hood = MaterialFactory.CreateTexturedMaterial(GetTextureSet(0),
                    new Color(0.45f, 0.45f, 0.45f), 0.8f, 0f, 1f, 1f, true);
                pivot.AddChild(new MeshInstance3D
                {
                    Mesh = new SphereMesh
                    {
                        Radius = 0.112f, Height = 0.224f, RadialSegments = 32,
                        Rings = 16, Material = hood
                    },
                    Position = new Vector3(0f, 0.158f, -0.016f),
                    Scale = new Vector3(0.97f, 0.86f, 1.03f)
                });
                break;
            }
        }
        // Only the pivot's direct children get the copied shadow mode and layers.
        foreach (var child in pivot.GetChildren(false))
            if (child is GeometryInstance3D geometry)
            {
                geometry.CastShadow = shadowMode;
                geometry.Layers = shadowLayers;
            }
        surfaceOwner.AddChild(pivot);
    }
}
