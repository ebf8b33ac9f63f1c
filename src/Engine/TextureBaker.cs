/*
 * Turns per-pixel sampler callbacks into Godot textures and images. Each bake walks the pixel grid
 * row by row in parallel, calls the callback at pixel centres, packs the results into RGBA8 bytes
 * through ToByte, and passes the buffer to CreateTexture. BakeSurface also keeps a float height
 * grid for BuildNormalMap, so all three maps come from one sampler pass. Rows run concurrently, so
 * callbacks must tolerate being called from several threads.
 */
using Godot;
using System;
using App.Avatars;

namespace Engine;

/// <summary>
/// One sampler result. Albedo channels and roughness are clamped to 0..1 when packed, while height
/// stays raw because only differences between neighbours are used.
/// </summary>
public struct SurfaceSample {
   public Vector3 Albedo;
   public float Height;
   public float Roughness;
   public SurfaceSample( Vector3 albedo, float height, float roughness ) {
      Albedo = albedo;
      Height = height;
      Roughness = roughness;
   }
}

// Detay dokuları + küçük su normal'i
public sealed class TextureSet {
   public ImageTexture Albedo;
   public ImageTexture Normal;
   public ImageTexture Roughness;
}

public static class TextureFactory {
   /// <summary>
   /// Clamps to 0..1 and rounds to the nearest byte: 0.5 gives 128, 1.2 saturates at 255 and
   /// negative values give 0.
   /// </summary>
   static byte ToByte( float value ) {
      return (byte)( MathHelper.Clamp( value, 0f, 1f ) * 255f + 0.5f );
   }
   static ImageTexture CreateTexture( int width, int height, byte[] data, bool mipmaps = true ) {
      Image image = Image.CreateFromData( width, height, false, Image.Format.Rgba8, data );
      if( mipmaps ) {
         image.GenerateMipmaps(false);
      }
      return ImageTexture.CreateFromImage( image );
   }

   public static TextureSet BakeSurface( int size, float normalStrength, Func<float, float, SurfaceSample> sampler ) {
      int pixelCount = size * size;
      var albedo = new byte[pixelCount * 4];
      var roughness = new byte[pixelCount * 4];
      var heights = new float[pixelCount];
      // Each row writes only its own slots in the shared arrays, so rows can run in parallel
      // without locking.
      System.Threading.Tasks.Parallel.For( 0, size, delegate( int row ) {
         // Samples at pixel centres: with size 4, row 0 gives v 0.125 and row 3 gives 0.875, never
         // exactly 0 or 1.
         float v = (row + 0.5f) / (float)size;
         for( int col = 0; col < size; col++ ) {
            float u = (col + 0.5f) / (float)size;
            SurfaceSample sample = sampler( u, v );
            int index = (row * size + col);
            albedo[index * 4] = TextureFactory.ToByte( sample.Albedo.X );
            albedo[index * 4 + 1] = TextureFactory.ToByte( sample.Albedo.Y );
            albedo[index * 4 + 2] = TextureFactory.ToByte( sample.Albedo.Z );
            albedo[index * 4 + 3] = 255;
            // Roughness is written as an opaque grey pixel, with the same byte in R, G and B.
            byte rough = TextureFactory.ToByte( sample.Roughness );
            roughness[index * 4] = rough;
            roughness[index * 4 + 1] = rough;
            roughness[index * 4 + 2] = rough;
            roughness[index * 4 + 3] = 255;
            heights[index] = sample.Height;
         }
      } );
      var textures = new TextureSet {
         Albedo = TextureFactory.CreateTexture( size, size, albedo, true ),
         Roughness = TextureFactory.CreateTexture( size, size, roughness, true ),
         Normal = TextureFactory.BuildNormalMap( heights, size, normalStrength )
      };
      return textures;
   }

   // 256px small water normal (tangent space, OpenGL Y+)
   static ImageTexture BuildNormalMap( float[] heights, int size, float strength ) {
      var pixels = new byte[size * size * 4];
      // Scale grows linearly with size: at size 256 it equals strength, and at 512 it is twice
      // strength.
      float scale = strength * size / 256f;
      System.Threading.Tasks.Parallel.For( 0, size, delegate( int row ) {
         // Neighbour indices wrap around the edges, so row 0 reads the last row and the normal map
         // tiles with the height grid.
         int rowUp = (row - 1 + size) % size;
         int rowDown = (row + 1) % size;
         for( int col = 0; col < size; col++ ) {
            int colLeft = (col - 1 + size) % size;
            int colRight = (col + 1) % size;
            // Central differences span two texels, and dy is the row below minus the row above.
            float dx = (heights[row * size + colRight] - heights[row * size + colLeft]) * scale;
            float dy = (heights[rowDown * size + col] - heights[rowUp * size + col]) * scale;
            Vector3 normal = new Vector3( -dx, dy, 1f ).Normalized();
            int offset = (row * size + col) * 4;
            // Components in -1..1 are remapped to 0..1, so a flat surface encodes as 128, 128,
            // 255.
            pixels[offset] = TextureFactory.ToByte( normal.X * 0.5f + 0.5f );
            pixels[offset + 1] = TextureFactory.ToByte( normal.Y * 0.5f + 0.5f );
            pixels[offset + 2] = TextureFactory.ToByte( normal.Z * 0.5f + 0.5f );
            pixels[offset + 3] = 255;
         }
      } );
      return TextureFactory.CreateTexture( size, size, pixels, true );
   }

   /// <summary>
   /// Works like BakeSurface, but the callback returns a colour and an alpha that become a single
   /// RGBA texture with mipmaps.
   /// </summary>
   public static ImageTexture BakeColorAlpha( int width, int height, Func<float, float, (Vector3, float)> f ) {
      var pixels = new byte[width * height * 4];
      System.Threading.Tasks.Parallel.For( 0, height, delegate( int row ) {
         float v = (row + 0.5f) / (float)height;
         for( int col = 0; col < width; col++ ) {
            float u = (col + 0.5f) / (float)width;
            var result = f( u, v );
            Vector3 color = result.Item1;
            float alpha = MathHelper.Clamp( result.Item2, 0f, 1f );
            int offset = (row * width + col) * 4;
            pixels[offset] = TextureFactory.ToByte( color.X );
            pixels[offset + 1] = TextureFactory.ToByte( color.Y );
            pixels[offset + 2] = TextureFactory.ToByte( color.Z );
            pixels[offset + 3] = TextureFactory.ToByte( alpha );
         }
      } );
      return TextureFactory.CreateTexture( width, height, pixels, true );
   }

   /// <summary>
   /// Returns a raw Image instead of a texture, with no mipmaps and alpha fixed at 255.
   /// </summary>
   public static Image BakeImage( int width, int height, Func<float, float, Vector3> sampler ) {
      var pixels = new byte[width * height * 4];
      System.Threading.Tasks.Parallel.For( 0, height, delegate( int row ) {
         float v = (row + 0.5f) / (float)height;
         for( int col = 0; col < width; col++ ) {
            float u = (col + 0.5f) / (float)width;
            Vector3 color = sampler( u, v );
            int offset = (row * width + col) * 4;
            pixels[offset] = TextureFactory.ToByte( color.X );
            pixels[offset + 1] = TextureFactory.ToByte( color.Y );
            pixels[offset + 2] = TextureFactory.ToByte( color.Z );
            pixels[offset + 3] = 255;
         }
      } );
      return Image.CreateFromData( width, height, false, Image.Format.Rgba8, pixels );
   }
}
