/*
 * Four shared colour materials, each built once on first use of the class; each is a single
 * instance, so changing one changes every mesh that uses it.
 */
using Godot;

namespace App.Avatars;

public static class PresetMaterials
{
    private static StandardMaterial3D CreateMaterial(float red, float green, float blue, float roughness)
    {
        return MaterialFactory.CreateColorMaterial(new Color(red, green, blue), roughness);
    }

    public static readonly StandardMaterial3D Sand = CreateMaterial(.74f, 0.64f, 0.52f, .62f);

    public static readonly StandardMaterial3D Ember = CreateMaterial(.1f, 0.005f, 0.005f, .3f);
    public static readonly StandardMaterial3D Brick = CreateMaterial(.2f, 0.02f, 0.018f, .38f);
    public static readonly StandardMaterial3D Blood = CreateMaterial(.26f, 0.025f, .035f, 0.28f);
}
