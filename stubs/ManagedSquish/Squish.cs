// A stand-in for ManagedSquish, which no package registry serves: only the members that
// src/DDS.cs calls, with the DXT1 compression handed on to BCnEncoder.Net.
using System;
using BCnEncoder.Encoder;
using BCnEncoder.Shared;

namespace ManagedSquish
{
  [Flags]
  public enum SquishFlags
  {
    Dxt1 = 1,
    ColourMetricUniform = 2,
    ColourIterativeClusterFit = 4
  }

  public static class Squish
  {
    public static int GetStorageRequirements(int width, int height, SquishFlags flags)
    {
      // 8 bytes for each 4x4 DXT1 block, each side rounded up to whole blocks.
      return ((width + 3) / 4) * ((height + 3) / 4) * 8;
    }

    public static byte[] CompressImage(byte[] rgba, int width, int height, SquishFlags flags)
    {
      var encoder = new BcEncoder(CompressionFormat.Bc1);
      encoder.OutputOptions.GenerateMipMaps = false;
      if ((flags & SquishFlags.ColourIterativeClusterFit) != 0) {
        encoder.OutputOptions.Quality = CompressionQuality.BestQuality;
      }
      return encoder.EncodeToRawBytes(rgba, width, height, PixelFormat.Rgba32)[0];
    }
  }
}
