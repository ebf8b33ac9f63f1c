/*
 * The colours and sun settings of one time-of-day preset. World.ApplyLighting fills one per
 * preset, and SkyTextureBuilder samples the sky and bakes its panorama from it. Colours are linear
 * RGB in Vector3s and may exceed 1.
 */
using Godot;

namespace Engine;

/// <summary>
/// Mutable bag of sky and sun values; fields left unset are zero, so a day preset shows no
/// stars.
/// </summary>
public sealed class LightingPreset {
   /// <summary>Sky colour straight up.</summary>
   public Vector3 ZenithColor { get; set; }
   /// <summary>Sky colour at the horizon; the fog takes it too.</summary>
   public Vector3 HorizonColor { get; set; }
   /// <summary>Colour below the horizon.</summary>
   public Vector3 GroundColor { get; set; }
   /// <summary>Colour of the sun disc and its glow.</summary>
   public Vector3 SunColor { get; set; }
   /// <summary>Unit direction toward the sun.</summary>
   public Vector3 SunDirection { get; set; }
   /// <summary>Strength of the glow around the sun disc.</summary>
   public float SunGlow { get; set; }
   /// <summary>Cloud amount from 0 (none) to 1.</summary>
   public float CloudCover { get; set; }
   /// <summary>Colour of the clouds before sun shading.</summary>
   public Vector3 CloudColor { get; set; }
   /// <summary>Night: a dimmer sun disc and hashed stars above the horizon.</summary>
   public bool IsNight { get; set; }
}
