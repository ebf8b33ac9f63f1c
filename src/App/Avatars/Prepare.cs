/*
 * Signed-distance functions for a character's torso, hips, legs, helmet, headset and face parts,
 * each built by taking the minimum or a smoothed union or intersection of primitive distances.
 * BodyDistance and CombinedDistance choose which part functions to evaluate, using the point's
 * height or a flag. PartIndex and ClassifySurface turn a surface point into a small integer slot
 * by testing boxes of coordinates and near-zero part distances in a fixed order. ArmorBuilder
 * builds two shared noise textures once and then fills the static Parts list with three
 * MaterialGroup entries. Its third group reads CharacterMaterials.Instance.FrameRim, so Instance
 * must be assigned before BuildArmor runs.
 */
using Godot;
using System;
using System.Collections.Generic;
using Godot.Collections;
using System.Linq;

namespace App.Avatars
{
/// <summary>
/// Stateless. Every method takes a model-space point, Y being height, and combines fixed primitive
/// distances; Min keeps a hard crease where shapes meet, while SmoothUnion with a small radius
/// blends the join.
/// </summary>
public static class CharacterSdf
{
static readonly Godot.Vector3 SideAxis = new Vector3(1f, 0f, 0f);
/// <summary>
/// Unit tilt of +Y toward -Z, about (0, 0.981, -0.196) after normalizing, used as the up axis of
/// the front plate and its details so they all lean together.
/// </summary>
public static readonly Godot.Vector3 ForwardSlope = new Vector3(0f, 1f, -0.2f).Normalized();
/// <summary>
/// About (0, 0.987, 0.158) once normalized; tilts the back plate and its pouches the opposite way
/// to ForwardSlope.
/// </summary>
public static readonly Godot.Vector3 BackSlope = new Vector3(0f, 1f, 0.16f).Normalized();
public static readonly Godot.Vector3 HelmetCenter = new Vector3(0f, 1.762f, -0.012f);

static Godot.Vector3 Vec(float aa, float ab, float ac) => new Godot.Vector3(aa, ab, ac);

/// <summary>
/// Three oriented boxes anchored at x = ab, y 1.2, z 0.147; the second and third are offset along
/// ForwardSlope so they stay on the tilted plate, and plain Min keeps their edges sharp.
/// </summary>
static float FrontStripDistance(Godot.Vector3 aa, float ab)
{
    Godot.Vector3 ac = Vec(ab, 1.2f, 0.147f);
    return MathF.Min(MathF.Min(
        SdfShapes.OrientedBoxDistance(aa, ac, SideAxis, ForwardSlope, Vec(0.034f, 0.058f, 0.021f), 0.008f),
        SdfShapes.OrientedBoxDistance(aa, ac + ForwardSlope * 0.05f + Vec(0f, 0f, 0.004f), SideAxis, ForwardSlope, Vec(0.036f, 0.016f, 0.02f), 0.006f)),
        SdfShapes.OrientedBoxDistance(aa, ac + ForwardSlope * 0.012f + Vec(0f, 0f, 0.022f), SideAxis, ForwardSlope, Vec(0.007f, 0.034f, 0.003f), 0.002f));
}

public static float UpperBodyDistance(Godot.Vector3 aa)
{
    float ab = SdfShapes.OrientedBoxDistance(aa, Vec(0f, 1.28f, 0.113f), SideAxis, ForwardSlope, Vec(0.132f, 0.152f, 0.02f), 0.016f);
    ab = MathF.Min(ab, SdfShapes.OrientedBoxDistance(aa, Vec(0f, 1.29f, -0.112f), SideAxis, BackSlope, Vec(0.134f, 0.16f, 0.022f), 0.018f));
    ab = MathF.Min(ab, SdfShapes.EllipticalTubeDistance(aa, Vec(0f, 1.18f, 0.006f), 0.16f, 0.12f, 0.06f, 0.009f));
    // Places three copies of the strip at x -0.075, 0 and 0.075, each blended in with radius
    // 0.004.
    foreach (float ae in new[] { -0.075f, 0f, 0.075f }) ab = SdfShapes.SmoothUnion(ab, FrontStripDistance(aa, ae), 0.004f);
    ab = SdfShapes.SmoothUnion(ab, SdfShapes.OrientedBoxDistance(aa, Vec(0f, 1.345f, 0.138f), SideAxis, ForwardSlope, Vec(0.092f, 0.042f, 0.012f), 0.008f), 0.004f);
    for (int af = 0; af < 2; af++)
    {
        // Mirrors the side details: the first pass uses -1, the second +1.
        float ag = af == 0 ? -1 : 1;
        float ah = ag * 0.098f;
        // This cylinder and the next share the endpoint (ah, 1.535, 0.012), so together they form
        // one bent strap running from the front plate over the top to the back plate.
        ab = MathF.Min(ab, SdfShapes.CylinderDistance(aa, Vec(ah, 1.41f, 0.088f), Vec(ah, 1.535f, 0.012f), SideAxis, 0.026f, 0.006f));
        ab = MathF.Min(ab, SdfShapes.CylinderDistance(aa, Vec(ah, 1.535f, 0.012f), Vec(ah, 1.43f, -0.098f), SideAxis, 0.026f, 0.006f));
        ab = MathF.Min(ab, SdfShapes.RoundedBoxDistance(aa, Vec(ah, 1.505f, 0.06f), Vec(0.03f, 0.02f, 0.014f), 0.008f));
        ab = SdfShapes.SmoothUnion(ab, SdfShapes.RoundedBoxDistance(aa, Vec(ag * 0.178f, 1.19f, -0.02f), Vec(0.022f, 0.05f, 0.036f), 0.008f), 0.004f);
    }
    ab = SdfShapes.SmoothUnion(ab, SdfShapes.RoundedBoxDistance(aa, Vec(0.18f, 1.23f, 0.03f), Vec(0.02f, 0.07f, 0.022f), 0.006f), 0.003f);
    ab = MathF.Min(ab, SdfShapes.CapsuleDistance(aa, Vec(0.185f, 1.3f, 0.03f), Vec(0.19f, 1.46f, 0.02f), 0.004f, 0.003f));
    ab = SdfShapes.SmoothUnion(ab, SdfShapes.RoundedBoxDistance(aa, Vec(-0.18f, 1.2f, 0.05f), Vec(0.016f, 0.045f, 0.02f), 0.007f), 0.003f);
    ab = SdfShapes.SmoothUnion(ab, SdfShapes.OrientedBoxDistance(aa, Vec(0f, 1.29f, -0.152f), SideAxis, BackSlope, Vec(0.112f, 0.135f, 0.028f), 0.014f), 0.006f);
    for (int ai = 0; ai < 2; ai++) { float aj = ai == 0 ? -1 : 1; ab = SdfShapes.SmoothUnion(ab, SdfShapes.OrientedBoxDistance(aa, Vec(aj * 0.07f, 1.2f, -0.186f), SideAxis, BackSlope, Vec(0.034f, 0.05f, 0.014f), 0.007f), 0.003f); }
    // Capsule whose two ends share Y and differ only in Z, giving a short bar on the back.
    ab = MathF.Min(ab, SdfShapes.CapsuleDistance(aa, Vec(0f, 1.43f, -0.175f), Vec(0f, 1.43f, -0.15f), 0.012f, 0.012f));
    return ab;
}

public static float HipDistance(Godot.Vector3 aa)
{
    float ab = SdfShapes.EllipticalTubeDistance(aa, Vec(0f, 1f, -0.004f), 0.176f, 0.127f, 0.028f, 0.01f);
    ab = MathF.Min(ab, SdfShapes.RoundedBoxDistance(aa, Vec(0f, 1f, 0.142f), Vec(0.034f, 0.024f, 0.009f), 0.004f));
    ab = SdfShapes.SmoothUnion(ab, SdfShapes.RoundedBoxDistance(aa, Vec(0.175f, 0.95f, -0.05f), Vec(0.03f, 0.065f, 0.05f), 0.014f), 0.006f);
    ab = SdfShapes.SmoothUnion(ab, SdfShapes.RoundedBoxDistance(aa, Vec(0.11f, 0.985f, 0.13f), Vec(0.026f, 0.045f, 0.018f), 0.007f), 0.004f);
    ab = SdfShapes.SmoothUnion(ab, SdfShapes.RoundedBoxDistance(aa, Vec(0.06f, 0.985f, 0.142f), Vec(0.026f, 0.045f, 0.018f), 0.007f), 0.004f);
    for (int ac = 0; ac < 2; ac++) { float ad = ac == 0 ? -1 : 1; ab = SdfShapes.SmoothUnion(ab, SdfShapes.RoundedBoxDistance(aa, Vec(ad * 0.085f, 0.98f, -0.152f), Vec(0.034f, 0.04f, 0.024f), 0.008f), 0.004f); }
    ab = MathF.Min(ab, SdfShapes.RoundedBoxDistance(aa, Vec(-0.17f, 0.92f, 0f), Vec(0.016f, 0.06f, 0.03f), 0.005f));
    return ab;
}

public static float LegDistance(Godot.Vector3 aa)
{
    // The boxes in this method sit only on the -X side; the two rings are centred at x -0.1.
    float ab = SdfShapes.RoundedBoxDistance(aa, Vec(-0.198f, 0.76f, 0.012f), Vec(0.022f, 0.095f, 0.05f), 0.012f);
    ab = MathF.Min(ab, SdfShapes.RoundedBoxDistance(aa, Vec(-0.2f, 0.865f, -0.012f), Vec(0.017f, 0.035f, 0.022f), 0.006f));
    ab = MathF.Min(ab, SdfShapes.RoundedBoxDistance(aa, Vec(-0.2f, 0.88f, 0.02f), Vec(0.019f, 0.012f, 0.03f), 0.004f));
    foreach (float ae in new[] { 0.80f, 0.71f })
    {
        // Tapers ring radius with height: ae 0.80 gives 0.088 - 0.12/0.46*0.03 ≈ 0.0802, ae 0.71
        // gives ≈ 0.0743, and both are widened by 0.006.
        float af = 0.088f - (0.92f - ae) / 0.46f * 0.03f;
        ab = MathF.Min(ab, SdfShapes.EllipticalTubeDistance(aa, Vec(-0.1f, ae, 0f), af + 0.006f, af + 0.006f, 0.011f, 0.004f));
    }
    return ab;
}

public static float WaistDistance(Godot.Vector3 aa, float ab)
{
    // ab is a side sign of ±1, scaled to x = ±0.1; BodyDistance calls this once for each side.
    Godot.Vector3 ac = Vec(ab * 0.1f, 0.465f, 0.042f);
    return MathF.Min(MathF.Min(
        SdfShapes.SmoothIntersection(SdfShapes.EllipsoidDistance(aa, ac, Vec(0.052f, 0.068f, 0.034f)), 0.03f - aa.Z, 0.01f),
        SdfShapes.EllipticalTubeDistance(aa, Vec(ab * 0.1f, 0.43f, 0f), 0.064f, 0.064f, 0.009f, 0.004f)),
        SdfShapes.EllipticalTubeDistance(aa, Vec(ab * 0.1f, 0.52f, 0f), 0.068f, 0.068f, 0.009f, 0.004f));
}

/// <summary>
/// Height gates skip parts far from the point: above 0.88 only upper body and hip; between 0.82 and
/// 0.88 legs and hip; below 0.6 legs plus both waist parts. For example, Y = 0.85 takes the legs
/// and the hip.
/// </summary>
public static float BodyDistance(Godot.Vector3 aa)
{
    if (aa.Y > 0.880f) return MathF.Min(UpperBodyDistance(aa), HipDistance(aa));
    float ab = LegDistance(aa); if (aa.Y > 0.820f) ab = MathF.Min(ab, HipDistance(aa));
    if (aa.Y < 0.600f) ab = MathF.Min(ab, MathF.Min(WaistDistance(aa, 1f), WaistDistance(aa, -1f)));
    return ab;
}

/// <summary>
/// The first matching test wins, so order matters; a point that matches none returns 0.
/// </summary>
public static int PartIndex(Godot.Vector3 aa)
{
    if (aa.Y < 0.56f && aa.Y > 0.37f && aa.Z > 0.03f && MathF.Abs(MathF.Abs(aa.X) - 0.10f) < 0.05f) return 1;
    if (MathF.Abs(aa.X) < 0.04f && MathF.Abs(aa.Y - 1.0f) < 0.026f && aa.Z > 0.13f) return 1;
    if (MathF.Abs(aa.X + 0.2f) < 0.022f && aa.Y > 0.83f && aa.Y < 0.9f) return 1;
    if (aa.Y > 1.18f && aa.Y < 1.27f && aa.Z > 0.16f && MathF.Abs(aa.X) < 0.11f) return 2;
    if (aa.Y > 0.86f && aa.Y < 1.03f && aa.Z > -0.12f && MathF.Abs(SdfShapes.EllipticalTubeDistance(aa, Vec(0f, 1f, -0.004f), 0.176f, 0.127f, 0.028f, 0.01f)) < 0.003f) 
        return 2;
    return 0;
}

public static float HelmetDistance(Godot.Vector3 aa)
{
    // Makes a hollow shell: the outer ellipsoid with the inner one removed, by taking the max
    // against the inner distance negated.
    float ab = MathF.Max(SdfShapes.EllipsoidDistance(aa, HelmetCenter, Vec(0.113f, 0.106f, 0.128f)), -SdfShapes.EllipsoidDistance(aa, HelmetCenter, Vec(0.101f, 0.094f, 0.116f)));
    // Cut height blends from 1.702 to 1.754 as Z crosses -0.07 to 0.03, so the shell's lower edge
    // sits higher at the front than at the back.
    float ac = 1.702f + 0.052f * MathHelper.SmoothStep(-0.07f, 0.03f, aa.Z);
    ab = SdfShapes.SmoothIntersection(ab, ac - aa.Y, 0.004f);
    float ad = SdfShapes.RoundedBoxDistance(aa, Vec(0f, 1.71f, -0.005f), Vec(0.2f, 0.05f, 0.05f), 0.03f);
    // Negating the rounded box and intersecting removes a band around y 1.71 from the shell.
    ab = SdfShapes.SmoothIntersection(ab, -ad, 0.01f);
    for (int ae = 0; ae < 2; ae++)
    {
        float af = ae == 0 ? -1 : 1;
        // One rail per side at x = ±0.108, y 1.778; the up axis leans by ±0.35 along X so each
        // rail follows the shell's curve.
        ab = MathF.Min(ab, SdfShapes.OrientedBoxDistance(aa, Vec(af * 0.108f, 1.778f, -0.010f),
            Vec(0f, 0f, 1f), Vec(-af * 0.35f, 1f, 0f).Normalized(), Vec(0.058f, 0.011f, 0.007f), 0.003f));
    }
    ab = MathF.Min(ab, SdfShapes.OrientedBoxDistance(aa, Vec(0f, 1.812f, 0.112f), SideAxis, Vec(0f, 1f, 0.55f).Normalized(), Vec(0.026f, 0.020f, 0.008f), 0.005f));
    ab = MathF.Min(ab, SdfShapes.RoundedBoxDistance(aa, Vec(0f, 1.790f, 0.123f), Vec(0.012f, 0.012f, 0.012f), 0.004f));
    ab = SdfShapes.SmoothUnion(ab, SdfShapes.OrientedBoxDistance(aa, Vec(0f, 1.765f, -0.140f), SideAxis, Vec(0f, 1f, -0.35f).Normalized(), Vec(0.042f, 0.030f, 0.016f), 0.008f), 0.004f);
    return ab;
}

public static float HeadsetDistance(Godot.Vector3 aa)
{
    // Starts at float.MaxValue so the first Min in the loop takes the cup distance.
    float ab = float.MaxValue;
    for (int ac = 0; ac < 2; ac++)
    {
        float ad = ac == 0 ? -1 : 1;
        Godot.Vector3 ae = Vec(ad * 0.094f, 1.712f, -0.004f);
        Godot.Vector3 af = aa - ae;
        // Capped cylinder along X: radial distance in the YZ plane minus 0.038, intersected with a
        // half-length of 0.024 along X; subtracting 0.004 on the next line rounds its edges.
        float ag = MathF.Max(MathF.Sqrt(af.Y * af.Y + af.Z * af.Z) - 0.038f, MathF.Abs(af.X) - 0.024f);
        ab = MathF.Min(ab, ag - 0.004f);
        ab = MathF.Min(ab, SdfShapes.CapsuleDistance(aa, ae + Vec(0f, 0.03f, 0f), Vec(ad * 0.098f, 1.790f, -0.006f), 0.009f, 0.008f));
    }
    // The boom and its sphere tip exist only on the +X side, running forward from near that cup.
    ab = MathF.Min(ab, SdfShapes.CapsuleDistance(aa, Vec(0.11f, 1.692f, 0.028f), Vec(0.045f, 1.664f, 0.104f), 0.0045f, 0.004f));
    ab = MathF.Min(ab, SdfShapes.SphereDistance(aa, Vec(0.04f, 1.664f, 0.106f), 0.009f));
    return ab;
}

public static float FaceplateDistance(Godot.Vector3 aa) => MathF.Min(SdfShapes.SmoothIntersection(SdfShapes.EllipticalTubeDistance(aa, Vec(0f, 1.724f, 0f), 0.090f, 0.108f, 0.022f, 0.009f), 0.035f - aa.Z, 0.01f), SdfShapes.EllipticalTubeDistance(aa, Vec(0f, 1.728f, -0.012f), 0.098f, 0.112f, 0.009f, 0.003f));

public static float InnerMaskDistance(Godot.Vector3 aa) => SdfShapes.SmoothIntersection(SdfShapes.EllipticalTubeDistance(aa, Vec(0f, 1.724f, 0f), 0.088f, 0.108f, 0.014f, 0.003f), 0.050f - aa.Z, 0.006f);

/// <summary>
/// ab chooses between the faceplate plus a head and neck body, and the inner mask alone; the helmet
/// and headset are always included.
/// </summary>
public static float CombinedDistance(Godot.Vector3 aa, bool ab)
{
    float ac = MathF.Min(HelmetDistance(aa), HeadsetDistance(aa));
    if (ab)
    {
        // The head distance is inflated by 0.005, then intersected with Y - 1.8, which keeps it
        // below y 1.8.
        ac = MathF.Min(ac, FaceplateDistance(aa)); float ad = BodySdf.HeadDistance(aa) - 0.005f; ad = SdfShapes.SmoothIntersection(ad, aa.Y - 1.8f, 0.01f);
        ad = SdfShapes.SmoothUnion(ad, SdfShapes.CapsuleDistance(aa, Vec(0f, 1.475f, -0.010f), Vec(0f, 1.6f, -0.012f), 0.066f, 0.06f), 0.02f);
        // 1.462 - Y is negative only above 1.462, so this trims the bottom of the neck capsule.
        ad = SdfShapes.SmoothIntersection(ad, 1.462f - aa.Y, 0.010f);
        ac = MathF.Min(ac, ad);
    }
    else ac = MathF.Min(ac, InnerMaskDistance(aa));
    return ac;
}

/// <summary>
/// Tests run helmet, headset, then the ab branch, with thresholds of 0.0035 to 0.004 meaning near
/// the surface; results range from 0 to 3.
/// </summary>
public static int ClassifySurface(Godot.Vector3 aa, bool ab)
{
    if (HelmetDistance(aa) < 0.0035f) { bool ad = MathF.Abs(MathF.Abs(aa.X) - 0.108f) < 0.016f && MathF.Abs(aa.Y - 1.778f) < 0.020f; bool ac = aa.Z > 0.100f && aa.Y > 1.785f; return ad || ac ? 1 : 0; }
    if (HeadsetDistance(aa) < 0.004f) return 1;
    if (ab)
    {
        // Only a front strip of the faceplate near y 1.724 gives 2; the rest gives 1.
        if (FaceplateDistance(aa) < 0.004f) return aa.Z > 0.075f && MathF.Abs(aa.Y - 1.724f) < 0.017f ? 2 : 1;
        // Any point not matched above in this branch, including the head and neck from
        // CombinedDistance, gives 3.
        return 3;
    }
    return InnerMaskDistance(aa) < 0.004f ? 2 : 1;
}
}

/// <summary>
/// Holder with no logic; CreateGroup fills every field.
/// </summary>
public sealed class MaterialGroup
{
    public StandardMaterial3D Primary, PrimaryDetail, Trim, TrimDetail, Glow, GlowDetail, Visor;
}

public sealed class CharacterMaterials
{
    public static CharacterMaterials Instance;
    public readonly StandardMaterial3D Visor, VisorRim, Frame, FrameRim, Padding, PaddingRim, Dark, DarkRim;
    /// <summary>
    /// Builds all eight materials from the given texture set in one step; Instance is never
    /// assigned here.
    /// </summary>
    public CharacterMaterials(global::Engine.MaterialTextures aa)
    {
        // The fifth argument, which CreateGroup passes on as normalScale, is 1.4 here and 1 for
        // most of the others.
        Visor = MaterialFactory.CreateTexturedMaterial(aa.Marble, null, 0.8f, 0f, 1.4f, 1f, true);
        VisorRim = MaterialFactory.CreateTexturedMaterial(aa.Mortar, null, 0.8f, 0f, 1f, 1f, true);
        Frame = MaterialFactory.CreateTexturedMaterial(aa.Mosaic, null, 0.8f, 0f, 1f, 1f, true);
        FrameRim = MaterialFactory.CreateTexturedMaterial(aa.Wood, null, 0.8f, 0f, 1f, 1f, true);
        Padding = MaterialFactory.CreateTexturedMaterial(aa.Lichen, MaterialFactory.CreateRgbColor(0.5f, 0.42f, 0.32f, 1f), 0.8f, 0f, 1f, 1f, true);
        PaddingRim = MaterialFactory.CreateTexturedMaterial(aa.Grass, null, 0.8f, 0f, 1f, 1f, true);
        Dark = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateGrayColor(0.05f), 0.1f, 0f, null);
        DarkRim = MaterialFactory.CreateTexturedMaterial(aa.Mortar, MaterialFactory.CreateGrayColor(0.85f), 0.8f, 0f, 0.6f, 1f, true);
    }
}

public static class ArmorBuilder
{
    public static StandardMaterial3D DarkMetal;
    /// <summary>
    /// The two noise fields below are built once by BuildNoise and shared by every group's detail
    /// and glow materials.
    /// </summary>
    static global::Engine.TextureSet armorNoise;
    static global::Engine.TextureSet glowNoise;
    public static readonly List<MaterialGroup> Parts = new List<MaterialGroup>();

    public static void BuildNoise()
    {
        // A non-null armorNoise means both textures already exist, so repeated calls do nothing.
        if (armorNoise != null) return;
        NoiseField coarse = new NoiseField(211u);
        NoiseField fine = new NoiseField(223u);
        // Both samplers capture the same two noise fields; each builds a 256-size texture with a
        // different scale argument.
        armorNoise = global::Engine.TextureFactory.BakeSurface(256, 1.1f, (u, v) => SampleArmor(coarse, fine, u, v));
        glowNoise = global::Engine.TextureFactory.BakeSurface(256, 0.6f, (u, v) => SampleGlow(coarse, fine, u, v));
    }

    public static void BuildArmor(global::Engine.MaterialTextures textures)
    {
        // Runs once: a non-empty Parts list means all groups are already built.
        if (Parts.Count > 0) return;
        // Must come before CreateGroup, which reads armorNoise and glowNoise.
        BuildNoise();
        DarkMetal = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateRgbColor(0.02f, 0.025f, 0.03f, 1f), 0.05f, 0.6f, null);
        // One trim material instance is shared by every group rather than copied per group.
        StandardMaterial3D trim = MaterialFactory.CreateColorMaterial(MaterialFactory.CreateGrayColor(0.045f), 0.55f, 0f, null);
        Parts.Add(CreateGroup(textures.Slate, 1.4f, MakeColor(0.075f, 0.075f, 0.08f), MakeColor(0.05f, 0.05f, 0.055f), MakeColor(0.1f, 0.1f, 0.105f), MaterialFactory.CreateGrayColor(0.16f), MaterialFactory.CreateGrayColor(0.2f)));
        Parts.Add(CreateGroup(textures.Concrete, 1.4f, MakeColor(0.06f, 0.06f, 0.065f), MakeColor(0.045f, 0.045f, 0.05f), MakeColor(0.55f, 0.55f, 0.56f), MaterialFactory.CreateGrayColor(0.14f), MaterialFactory.CreateGrayColor(0.17f)));
        // Passing null for the visor makes this group reuse CharacterMaterials.Instance.FrameRim.
        Parts.Add(CreateGroup(textures.Marble, 1.4f, MakeColor(0.4f, 0.34f, 0.24f), MakeColor(0.3f, 0.26f, 0.19f), MakeColor(0.5f, 0.44f, 0.33f), MaterialFactory.CreateRgbColor(0.35f, 0.3f, 0.24f, 1f), null));

        MaterialGroup CreateGroup(global::Engine.TextureSet texture, float normalScale, Color detail, Color trimDetail, Color glow, Color glowDetail, Color? visor)
        {
            MaterialGroup group = new MaterialGroup();
            group.Primary = MaterialFactory.CreateTexturedMaterial(texture, null, 0.8f, 0f, normalScale, 1f, true);
            group.PrimaryDetail = MaterialFactory.CreateTexturedMaterial(armorNoise, detail, 0.8f, 0f, 0.6f, 1f, true);
            group.Trim = trim;
            group.TrimDetail = MaterialFactory.CreateTexturedMaterial(armorNoise, trimDetail, 0.8f, 0f, 0.9f, 1f, true);
            group.Glow = MaterialFactory.CreateTexturedMaterial(glowNoise, glow, 0.7f, 0f, 2f, 1f, true);
            group.GlowDetail = MaterialFactory.CreateTexturedMaterial(textures.Wood, glowDetail, 0.8f, 0f, 3f, 1f, true);
            group.Visor = visor.HasValue ? MaterialFactory.CreateTexturedMaterial(textures.Wood, visor.Value, 0.8f, 0f, 1f, 1f, true) : CharacterMaterials.Instance.FrameRim;
            return group;
        }
    }

    /// <summary>
    /// Divides each channel by 0.8, e.g. (0.4, 0.34, 0.24) becomes (0.5, 0.425, 0.3); inputs above
    /// 0.8 give channels above 1.
    /// </summary>
    internal static Color MakeColor(float r, float g, float b) => new Color(r / 0.8f, g / 0.8f, b / 0.8f, 1f);

    static global::Engine.SurfaceSample SampleArmor(NoiseField coarse, NoiseField fine, float u, float v)
    {
        // v*12 gives 12 bands; ridge is near 1 for band fractions between about 0.05 and 0.4 and
        // near 0 elsewhere.
        float band = MathHelper.Fract(v * 12f);
        float ridge = MathHelper.SmoothStep(0f, 0.05f, band) - MathHelper.SmoothStep(0.4f, 0.45f, band);
        // u*9 gives 9 columns; seam drops toward 0 within 0.03 of each column's midpoint, cutting
        // grooves through the ridges.
        float seam = MathHelper.SmoothStep(0f, 0.02f, MathF.Abs(MathHelper.Fract(u * 9f) - 0.5f) - 0.03f);
        float grain = coarse.SampleOctaves(u, v, 8, 4, 0.5f);
        float blotch = fine.SampleOctaves(u, v, 3, 4, 0.5f);
        float weave = MathF.Sin(u * MathF.PI * 2f * 96f) * MathF.Sin(v * MathF.PI * 2f * 96f) * 0.5f + 0.5f;
        // With grain 0.5, weave 0.5, ridge*seam 1 and blotch 0.5, shade is 0.8*0.97*0.97*1.05*0.99
        // ≈ 0.782.
        float shade = 0.8f * (0.86f + grain * 0.22f) * (0.92f + weave * 0.1f) * (0.9f + ridge * seam * 0.15f) * (0.94f + blotch * 0.1f);
        return new global::Engine.SurfaceSample(new Godot.Vector3(shade, shade, shade), ridge * seam * 0.8f + weave * 0.25f, 0.86f - blotch * 0.1f);
    }

    static global::Engine.SurfaceSample SampleGlow(NoiseField coarse, NoiseField fine, float u, float v)
    {
        float grain = coarse.SampleOctaves(u, v, 24, 3, 0.5f);
        float blotch = fine.SampleOctaves(u, v, 6, 4, 0.5f);
        // Blotch values above about 0.7 darken by up to 20%, reaching the full amount by 0.85.
        float shade = 0.8f * (0.9f + grain * 0.14f) * (1f - MathHelper.SmoothStep(0.7f, 0.85f, blotch) * 0.2f);
        return new global::Engine.SurfaceSample(new Godot.Vector3(shade, shade, shade), grain, 0.72f + grain * 0.12f);
    }
}

/// <summary>
/// Holder with no logic that keeps Result, Indices and Weights together.
/// </summary>
public sealed class MeshBuffers
{
    public MeshData Result;
    public int[] Indices;
    public float[] Weights;
}
}
