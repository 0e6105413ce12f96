/*
 * Loads the image named by the first argument and writes it as a DDS file at the second path.
 */
using System;
using System.Drawing;
using System.IO;

namespace WCCC
{
  static class Program
  {
    static int Main(string[] args)
    {
      if (args.Length != 2) {
        Console.WriteLine("usage: Example <image file> <file.dds>");
        return 1;
      }
      using (var b = new Bitmap(args[0])) {
        DDS.Create(args[1], b);
        // The size is read back from disk after writing.
        Console.WriteLine("{0}: {1}x{2} DXT1, {3} bytes", args[1], b.Width, b.Height, new FileInfo(args[1]).Length);
      }
      return 0;
    }
  }
}
