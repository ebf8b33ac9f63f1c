/*
 * Computes a sky colour for any view direction by layering a vertical gradient, a sun disc and
 * glow, noise clouds and hashed night stars. BuildPanorama samples this over an equirectangular
 * grid into a float RGBA image. Colours are never clamped, so sun and glow can exceed 1.
 */
using Godot;
using System;
using App.Avatars;

namespace Engine;

public static class SkyTextureBuilder {
   static readonly NoiseField CloudNoise = new NoiseField( 4242u );

   public static Vector3 SampleSky( Vector3 direction, LightingPreset preset ) {
      Vector3 dir = direction.Normalized();
      float up = dir.Y;
      // Above the horizon the horizon colour weighs (1 - up)^5, so at up 0.5 it weighs 0.03 and
      // the zenith colour dominates. Below the horizon the colour reaches the ground colour within
      // the first 0.12 of downward tilt.
      Vector3 color = up >= 0f ? MathHelper.LerpVector( preset.ZenithColor, preset.HorizonColor, MathF.Pow( 1f - up, 5f ) ) : MathHelper.LerpVector( preset.HorizonColor, preset.GroundColor, MathHelper.SmoothStep( 0f, 0.12f, -up ) );
      float sunDot = MathF.Max( dir.Dot( preset.SunDirection ), 0f );
      float disc = MathHelper.SmoothStep( 0.9993f, 0.9997f, sunDot ) * (preset.IsNight ? 1.2f : 6f);
      color += preset.SunColor * (disc + MathF.Pow( sunDot, 64f ) * 0.4f * preset.SunGlow + MathF.Pow( sunDot, 6f ) * 0.18f * preset.SunGlow);
      if( up > 0.01f && preset.CloudCover > 0f ) {
         // Dividing by up + 0.1 projects the direction onto a flat cloud layer, which stretches
         // the noise toward the horizon, where the final SmoothStep fades the clouds out.
         float cloudU = dir.X / (up + 0.1f) * 0.6f;
         float cloudV = dir.Z / (up + 0.1f) * 0.6f;
         float noise = CloudNoise.SampleUnbounded( cloudU, cloudV, 6 );
         float cloudAmount = MathHelper.SmoothStep( 0.48f, 0.78f, noise ) * preset.CloudCover * MathHelper.SmoothStep( 0.01f, 0.18f, up );
         Vector3 cloudColor = preset.CloudColor * (0.72f + 0.4f * MathF.Pow( sunDot, 3f )) * (0.85f + 0.3f * CloudNoise.SampleUnbounded( cloudU * 3f, cloudV * 3f, 3 ));
         color = MathHelper.LerpVector( color, cloudColor, cloudAmount );
      }
      if( preset.IsNight && up > 0f ) {
         Vector3 starPos = dir * 380f;
         int cellX = (int)MathF.Floor( starPos.X );
         int cellY = (int)MathF.Floor( starPos.Y );
         int cellZ = (int)MathF.Floor( starPos.Z );
         // Stars come from hashing integer cells of the direction scaled by 380. Only cells whose
         // hash exceeds 0.9975 light up, and their brightness peaks at 0.75 before the horizon
         // fade.
         float starValue = Hash.HashUnit( cellX + cellZ * 3, cellY, 77u );
         if( starValue > 0.9975f ) {
            float brightness = (starValue - 0.9975f) * 300f * MathHelper.SmoothStep( 0f, 0.3f, up );
            color += new Vector3( brightness, brightness, brightness );
         }
      }
      return color;
   }

   public static Image BuildPanorama( int width, LightingPreset preset ) {
      int height = width / 2;
      var pixels = new float[width * height * 4];
      System.Threading.Tasks.Parallel.For( 0, height, delegate( int row ) {
         // Row 0 lies near latitude +pi/2, which is straight up, and longitude runs from -pi to
         // pi, so the middle of the image faces -Z.
         float latitude = 1.5707964f - (row + 0.5f) / height * 3.1415927f;
         for( int col = 0; col < width; col++ ) {
            float longitude = (col + 0.5f) / width * 3.1415927f * 2f - 3.1415927f;
            Vector3 direction = new Vector3( MathF.Cos( latitude ) * MathF.Sin( longitude ), MathF.Sin( latitude ), -MathF.Cos( latitude ) * MathF.Cos( longitude ) );
            Vector3 color = SkyTextureBuilder.SampleSky( direction, preset );
            int offset = (row * width + col) * 4;
            pixels[offset] = color.X;
            pixels[offset + 1] = color.Y;
            pixels[offset + 2] = color.Z;
            pixels[offset + 3] = 1f;
         }
      } );
      var data = new byte[pixels.Length * 4];
      // The float buffer is copied byte for byte, four bytes per float, to match the Rgbaf layout.
      Buffer.BlockCopy( pixels, 0, data, 0, data.Length );
      return Image.CreateFromData( width, height, false, Image.Format.Rgbaf, data );
   }
}
