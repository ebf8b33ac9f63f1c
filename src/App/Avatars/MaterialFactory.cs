/*
 * Creates StandardMaterial3D objects in a few stock setups: textured surfaces from a TextureSet,
 * flat colours with optional emission, alpha-blended textured surfaces and unshaded additive ones,
 * plus two colour helpers. Each call returns a new material, so changing one leaves the others
 * alone.
 */
using Godot;
using Engine;

namespace App.Avatars;

public static class MaterialFactory
{
    public static StandardMaterial3D CreateTexturedMaterial(
        TextureSet textures,
        Color? color = null,
        float roughness = 0.8f,
        float metallic = 0,
        float uvScale = 1,
        float normalStrength = 1,
        bool useRoughnessTexture = true)
    {
        var material = new StandardMaterial3D();
        material.TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic;

        // With textures, a colour is applied only when given and then tints the albedo texture;
        // without textures a plain mid-grey is the default.
        if (textures != null)
        {
            material.AlbedoTexture = textures.Albedo;
            material.NormalEnabled = true;
            material.NormalTexture = textures.Normal;
            material.NormalScale = normalStrength;
            if (useRoughnessTexture)
            {
                material.RoughnessTexture = textures.Roughness;
                material.RoughnessTextureChannel = BaseMaterial3D.TextureChannel.Red;
                // Roughness is set to 1 because it scales the texture value, so the red channel of
                // the texture is used unchanged.
                material.Roughness = 1;
            }
            else
            {
                material.Roughness = roughness;
            }
            if (color.HasValue)
                material.AlbedoColor = color.Value;
        }
        else
        {
            material.AlbedoColor = color ?? new Color(0.5f, 0.5f, 0.5f);
            material.Roughness = roughness;
        }

        material.Metallic = metallic;
        // A scale of 1 is skipped, leaving the material's default; any other value multiplies both
        // UV axes, so 2 repeats the texture twice per UV unit.
        if (uvScale != 1)
            material.Uv1Scale = new Vector3(uvScale, uvScale, 1);

        return material;
    }

    public static StandardMaterial3D CreateColorMaterial(Color color, float roughness = 0.6f, float metallic = 0, Color? emission = null)
    {
        var material = new StandardMaterial3D();
        material.AlbedoColor = color;
        material.Roughness = roughness;
        material.Metallic = metallic;
        if (emission.HasValue)
        {
            material.EmissionEnabled = true;
            material.Emission = emission.Value;
        }

        return material;
    }

    public static StandardMaterial3D CreateTransparentMaterial(Texture2D texture, float roughness = 0.3f)
    {
        var material = new StandardMaterial3D();
        material.AlbedoTexture = texture;
        material.Roughness = roughness;
        material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        material.TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps;
        return material;
    }

    public static StandardMaterial3D CreateUnshadedMaterial(Texture2D texture, Color color)
    {
        var material = new StandardMaterial3D();
        material.AlbedoTexture = texture;
        material.AlbedoColor = color;
        material.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        // Additive blending with culling off draws the surface from both sides, and depth testing
        // stays on so solid geometry in front still hides it.
        material.BlendMode = BaseMaterial3D.BlendModeEnum.Add;
        material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        material.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        material.NoDepthTest = false;
        return material;
    }

    public static Color CreateRgbColor(float r, float g, float b, float a = 1)
    {
        return new Color(r, g, b, a);
    }

    public static Color CreateGrayColor(float value)
    {
        return new Color(value, value, value);
    }
}
