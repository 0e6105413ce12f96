/*
 * Checks DDS.Create by writing bitmaps to a temporary file and reading the bytes back, asserting
 * header fields and the DXT1 blocks expected for solid colours.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace WCCC
{
  public class DDSTests
  {
    private static byte[] Write(Bitmap b)
    {
      var path = Path.GetTempFileName();
      DDS.Create(path, b);
      var file = File.ReadAllBytes(path);
      File.Delete(path);
      return file;
    }

    // A DXT1 block whose 16 texels all take its first colour, which must be rgb565.
    private static void AssertBlock(byte[] file, int block, int rgb565)
    {
      // Blocks follow the 4-byte magic and 124-byte header, 8 bytes each, so block 1 starts at
      // 136.
      var at = 128 + block * 8;
      Assert.Equal(rgb565, BitConverter.ToUInt16(file, at));
      // A zero index word makes all 16 texels take colour 0; colour 1 is left unchecked.
      Assert.Equal(0u, BitConverter.ToUInt32(file, at + 4));
    }

    [Fact]
    public void CreateWritesHeaderAndDxt1BlocksOfTheBitmap()
    {
      var b = new Bitmap(8, 4, PixelFormat.Format32bppArgb);
      for (var x = 0; x < 8; x++) {
        for (var y = 0; y < 4; y++) b.SetPixel(x, y, x < 4 ? Color.Red : Color.Blue);
      }
      var file = Write(b);
      Assert.Equal("DDS ", System.Text.Encoding.ASCII.GetString(file, 0, 4));
      Assert.Equal(124u, BitConverter.ToUInt32(file, 4));
      Assert.Equal(4u, BitConverter.ToUInt32(file, 12));
      Assert.Equal(8u, BitConverter.ToUInt32(file, 16));
      // 16 is the linear size: two 8-byte blocks for 8x4 pixels.
      Assert.Equal(16u, BitConverter.ToUInt32(file, 20));
      Assert.Equal("DXT1", System.Text.Encoding.ASCII.GetString(file, 84, 4));
      Assert.Equal(128 + 16, file.Length);
      // Red packs to 0xF800 and blue to 0x001F; block 0 covers columns 0-3.
      AssertBlock(file, 0, 0xF800);
      AssertBlock(file, 1, 0x001F);
    }

    [Fact]
    public void CreateReads24BitBitmapsWithPartialBlocks()
    {
      // 5x3 rounds up to 2x1 blocks, so sizes match the 8x4 case.
      var b = new Bitmap(5, 3, PixelFormat.Format24bppRgb);
      using (var g = Graphics.FromImage(b)) g.Clear(Color.Lime);
      var file = Write(b);
      Assert.Equal(16u, BitConverter.ToUInt32(file, 20));
      Assert.Equal(128 + 16, file.Length);
      AssertBlock(file, 0, 0x07E0);
      AssertBlock(file, 1, 0x07E0);
    }
  }
}
