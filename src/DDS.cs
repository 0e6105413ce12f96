/*
 * Writes a bitmap to disk as a DDS file holding one DXT1-compressed surface. Create streams a
 * 128-byte header field by field through a BinaryWriter, filling the private header structs as it
 * goes. It then flattens the bitmap's pixels into a tightly packed byte array, swaps red and blue,
 * compresses them with Squish and appends the result as the surface data. The structs only mirror
 * the on-disk layout and are never read back.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.IO;

using ManagedSquish;

namespace WCCC
{
  static class DDS
  {
    #region fields
    /// <summary>
    /// Each uint field occupies four bytes in the header, in declaration order.
    /// </summary>
    private struct DDSCaps
    {
      public uint dwCaps1;
      public uint dwCaps2;
      public uint[] Reserved;
    }

    private struct DDSHeader
    {
      public uint dwMagic;
      public uint dwSize;
      public uint dwFlags;
      public uint dwHeight;
      public uint dwWidth;
      public uint dwPitchOrLinearSize;
      public uint dwDepth;
      public uint dwMipMapCount;
      public uint[] dwReserved;
      public DdpfPixelFormat ddpfPixelFormat;
      public DDSCaps ddsCaps;
    }

    private struct DdpfPixelFormat
    {
      public uint dwSize;
      public uint dwFlags;
      public uint dwFourCC;
      public uint dwRGBBitCount;
      public uint dwRBitMask;
      public uint dwGBitMask;
      public uint dwBBitMask;
      public uint dwRGBAlphaBitMask;
    }
    #endregion

    /// <summary>
    /// Returns the pixels row by row without row padding, using 3 bytes per pixel for 24bpp bitmaps
    /// and 4 otherwise.
    /// </summary>
    private static byte[] BitmapToByteArray(Bitmap bm)
    {
      var idx = 0;
      var idx2 = 0;
      var bypp = bm.PixelFormat == PixelFormat.Format24bppRgb ? 3 : 4;
      var data = new byte[bm.Width * bm.Height * bypp];
      var wb = bm.Width * bypp;
      var r = new Rectangle(0, 0, bm.Width, bm.Height);
      var bmData = bm.LockBits(r, ImageLockMode.ReadWrite, bm.PixelFormat);
      var ptr = bmData.Scan0;
      var stride = bmData.Stride;
      // Stride can exceed the packed row width, for example 32 bytes for a 10-pixel 24bpp row of
      // 30 bytes, so the loop below copies only wb bytes per row.
      var pixels = new byte[stride * bm.Height];
      Marshal.Copy(ptr, pixels, 0, pixels.Length);
      bm.UnlockBits(bmData);
      for (var i = 0; i < bm.Height; i++) {
        Array.Copy(pixels, idx, data, idx2, wb);
        idx += stride;
        idx2 += wb;
      }
      return data;
    }

    /// <summary>
    /// Packs the four characters little-endian, with c0 in the lowest byte, so written out they
    /// read in the given order.
    /// </summary>
    private static uint MKFOURCC(char c0, char c1, char c2, char c3)
    {
      return (uint)c0 | ((uint)c1 << 8) | ((uint)c2 << 16) | ((uint)c3 << 24);
    }

    /// <summary>
    /// Exchanges channel bytes ch0 and ch1 inside each pixel, stepping channels bytes at a time.
    /// </summary>
    private static void Swap(ref byte[] pixels, int nPixels, int channels, int ch0, int ch1)
    {
      var idx = 0;

      do {
        var t = pixels[idx + ch1];
        pixels[idx + ch1] = pixels[idx + ch0];
        pixels[idx + ch0] = t;
        idx += channels;
        nPixels--;
      } while (nPixels > 0);
    }

    public static void Create(string fileName, Bitmap b)
    {
      // The using declaration disposes the writer, and the FileStream it wraps, when the method
      // ends.
      using var bw = new BinaryWriter(new FileStream(fileName, FileMode.Create));
      var fourcc = MKFOURCC('D', 'X', 'T', '1');

      // Write header
      var header = new DDSHeader();
      bw.Write(header.dwMagic = MKFOURCC('D', 'D', 'S', ' '));
      bw.Write(header.dwSize = 124);
      bw.Write(header.dwFlags = 0x081007u);
      bw.Write(header.dwHeight = (uint)b.Height);
      bw.Write(header.dwWidth = (uint)b.Width);
      // Uses the same flags as the compression below, so the recorded size matches the bytes
      // actually written.
      var pitch = Squish.GetStorageRequirements(b.Width, b.Height, SquishFlags.Dxt1 | SquishFlags.ColourMetricUniform | SquishFlags.ColourIterativeClusterFit);
      bw.Write(header.dwPitchOrLinearSize = (uint)pitch);
      bw.Write(header.dwDepth = 0);
      bw.Write(header.dwMipMapCount = 1);

      header.dwReserved = new uint[11];
      foreach (var i in header.dwReserved) bw.Write(i);

      bw.Write(header.ddpfPixelFormat.dwSize = 32);
      bw.Write(header.ddpfPixelFormat.dwFlags = 4);
      bw.Write(header.ddpfPixelFormat.dwFourCC = fourcc);
      bw.Write(header.ddpfPixelFormat.dwRGBBitCount = 0);
      bw.Write(header.ddpfPixelFormat.dwRBitMask = 0);
      bw.Write(header.ddpfPixelFormat.dwGBitMask = 0);
      bw.Write(header.ddpfPixelFormat.dwBBitMask = 0);
      bw.Write(header.ddpfPixelFormat.dwRGBAlphaBitMask = 0);

      bw.Write(header.ddsCaps.dwCaps1 = 0x1000);
      bw.Write(header.ddsCaps.dwCaps2 = 0);
      header.ddsCaps.Reserved = new uint[2];
      bw.Write(header.ddsCaps.Reserved[0] = 0);
      bw.Write(header.ddsCaps.Reserved[1] = 0);
      // This brings the header to 128 bytes: the magic number plus the 124 counted in dwSize.
      bw.Write((uint)0); // Final reserved header field
      var pixels = BitmapToByteArray(new Bitmap(b));
      // GDI+ stores 32-bit pixels as B,G,R,A, so swapping bytes 0 and 2 gives the R,G,B,A order
      // Squish reads. The step of 4 holds because new Bitmap(b) is a 32-bit copy of any bitmap.
      Swap(ref pixels, pixels.Length / 4, 4, 0, 2);
      // Squish returns the compressed DXT1 blocks, which follow the header directly.
      var dds = Squish.CompressImage(pixels, b.Width, b.Height, SquishFlags.Dxt1 | SquishFlags.ColourMetricUniform | SquishFlags.ColourIterativeClusterFit);
      bw.Write(dds);
      bw.Close();
    }
  }
}
