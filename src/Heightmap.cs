/*
 * Turns a scalar field into a grayscale height image and saves it as PNG. Bake samples the field
 * at pixel centres over a rectangle of a plane, and BallClosing can then fill narrow pits with a
 * morphological closing. WritePng16 or WritePng8 writes the values to disk, clamped to [0, 1].
 * WritePng16 builds the file byte by byte, with BE and Chunk framing each chunk and crcTable
 * supplying its checksum, while WritePng8 relies on System.Drawing. All pixel arrays are
 * row-major, indexed y·w+x, with row 0 at the top.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Rhino.Geometry;

namespace ReliefTexture
{
  public static class Heightmap
  {
    /// <summary>Échantillonne le champ au-dessus du plan donné, sur la grille (w×h), valeurs bornées à [0, 1].</summary>
    public static float[] Bake(Field f, Plane pl, double sx, double sy, int w, int h)
    {
      var pts = new Point3d[w * h];
      // Rows run in parallel; each iteration writes only its own row of pts, so no locking is
      // needed.
      Parallel.For(0, h, j =>
      {
        // v runs downward so row 0 samples the far end of the plane's y range: with h = 4, row 0
        // gets v = 0.875 and row 3 gets 0.125.
        double v = 1.0 - (j + 0.5) / h;
        for (int i = 0; i < w; i++)
          pts[j * w + i] = pl.PointAt((i + 0.5) / w * sx, v * sy);
      });
      var o = new double[pts.Length];
      f.Eval(pts, o);
      return o.Select(x => (float)Math.Max(0, Math.Min(1, x))).ToArray();
    }

    /// <summary>
    /// Fermeture par une boule virtuelle de rayon rW : dilatation puis érosion avec un élément
    /// structurant sphérique. Les creux inaccessibles à la boule sont remplis, le relief reste.
    /// Profil de la boule : b(Δ) = √(rW² − Δ²) − rW pour |Δ| ≤ rW.
    /// </summary>
    public static float[] BallClosing(float[] hpx, int w, int h, double depth, double rPx, double pxSize)
    {
      // R bounds the square scan of candidate offsets; below one pixel the input array itself is
      // returned, not a copy.
      int R = (int)Math.Ceiling(rPx);
      if (R < 1) return hpx;
      var offs = new System.Collections.Generic.List<(int dx, int dy, double bias)>();
      double rW = rPx * pxSize;
      for (int dy = -R; dy <= R; dy++)
        for (int dx = -R; dx <= R; dx++)
        {
          double d = Math.Sqrt(dx * (double)dx + dy * (double)dy) * pxSize;
          // Only offsets inside the disc are kept, each with a bias ≤ 0 that is zero at the
          // centre. For rPx = 1.5, R = 2 and nine offsets qualify: the centre, four axial ones and
          // four diagonal ones at distance 1.41.
          if (d <= rW) offs.Add((dx, dy, Math.Sqrt(rW * rW - d * d) - rW));
        }
      // Heights are scaled to world units so they share units with the ball radius rW, which is
      // derived from pxSize.
      var z = hpx.Select(v => v * depth).ToArray();
      var dil = new double[z.Length];
      Parallel.For(0, h, y =>
      {
        for (int x = 0; x < w; x++)
        {
          double mx = double.NegativeInfinity;
          foreach (var (dx, dy, bias) in offs)
          {
            // Neighbours outside the image are clamped to the nearest edge pixel.
            int xx = Math.Min(w - 1, Math.Max(0, x + dx)), yy = Math.Min(h - 1, Math.Max(0, y + dy));
            double t = z[yy * w + xx] + bias;
            if (t > mx) mx = t;
          }
          dil[y * w + x] = mx;
        }
      });
      var res = new float[z.Length];
      // The dilation pass must finish on every row before this one starts, because each pixel here
      // reads dilated neighbours from other rows.
      Parallel.For(0, h, y =>
      {
        for (int x = 0; x < w; x++)
        {
          double mn = double.PositiveInfinity;
          foreach (var (dx, dy, bias) in offs)
          {
            int xx = Math.Min(w - 1, Math.Max(0, x + dx)), yy = Math.Min(h - 1, Math.Max(0, y + dy));
            double t = dil[yy * w + xx] - bias;
            if (t < mn) mn = t;
          }
          // Dividing by depth brings the heights back to the [0, 1] range of the input.
          res[y * w + x] = (float)Math.Max(0, Math.Min(1, mn / depth));
        }
      });
      return res;
    }

    // ---- PNG 16 bits N&B, encodeur minimal sans dépendance ----
    public static void WritePng16(string path, float[] px, int w, int h)
    {
      // Each scanline is one filter-type byte followed by two big-endian bytes per pixel.
      var raw = new byte[h * (1 + 2 * w)];
      int o = 0;
      for (int y = 0; y < h; y++)
      {
        raw[o++] = 0; // filtre None
        for (int x = 0; x < w; x++)
        {
          // For example, 0.5 maps to Math.Round(32767.5) = 32768, stored as bytes 128 and 0.
          int v = (int)Math.Round(Math.Max(0f, Math.Min(1f, px[y * w + x])) * 65535f);
          raw[o++] = (byte)(v >> 8);
          raw[o++] = (byte)v;
        }
      }
      byte[] idat;
      using (var ms = new MemoryStream())
      {
        // DeflateStream produces raw deflate data, so a two-byte header goes before it and an
        // Adler-32 checksum of the uncompressed scanlines goes after it, high byte first, forming
        // the zlib stream that IDAT holds. leaveOpen keeps ms usable after the deflate stream is
        // disposed and flushed.
        ms.WriteByte(0x78); ms.WriteByte(0x9C);
        using (var d = new DeflateStream(ms, CompressionLevel.Optimal, true))
          d.Write(raw, 0, raw.Length);
        uint a = 1, b = 0;
        foreach (byte c in raw) { a = (a + c) % 65521; b = (b + a) % 65521; }
        uint adl = (b << 16) | a;
        ms.WriteByte((byte)(adl >> 24)); ms.WriteByte((byte)(adl >> 16));
        ms.WriteByte((byte)(adl >> 8)); ms.WriteByte((byte)adl);
        idat = ms.ToArray();
      }
      using (var fs = File.Create(path))
      {
        fs.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
        var ihdr = new byte[13];
        BE(ihdr, 0, (uint)w); BE(ihdr, 4, (uint)h);
        // Bytes 10 to 12 stay zero, which selects the default compression, the default filter
        // method and no interlacing.
        ihdr[8] = 16; ihdr[9] = 0; // 16 bits, N&B
        Chunk(fs, "IHDR", ihdr);
        Chunk(fs, "IDAT", idat);
        Chunk(fs, "IEND", new byte[0]);
      }
    }

    /// <summary>PNG 8 bits N&amp;B.</summary>
    public static void WritePng8(string path, float[] px, int w, int h)
    {
      using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
      {
        var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        var row = new int[w];
        for (int y = 0; y < h; y++)
        {
          for (int x = 0; x < w; x++)
          {
            int v = (int)Math.Round(Math.Max(0f, Math.Min(1f, px[y * w + x])) * 255f);
            // Opaque alpha with equal red, green and blue gives gray.
            row[x] = unchecked((int)0xFF000000) | (v << 16) | (v << 8) | v;
          }
          // Rows are copied one at a time because Stride can exceed four bytes times w.
          Marshal.Copy(row, 0, bd.Scan0 + y * bd.Stride, w);
        }
        bmp.UnlockBits(bd);
        bmp.Save(path, ImageFormat.Png);
      }
    }

    private static void BE(byte[] b, int o, uint v)
    {
      b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
    }

    /// <summary>
    /// Writes the length, type and data, then a CRC computed over type and data only; type must be
    /// four ASCII characters, since exactly four bytes of it are written.
    /// </summary>
    private static void Chunk(Stream s, string type, byte[] data)
    {
      var len = new byte[4]; BE(len, 0, (uint)data.Length);
      s.Write(len, 0, 4);
      var t = Encoding.ASCII.GetBytes(type);
      s.Write(t, 0, 4);
      s.Write(data, 0, data.Length);
      uint crc = 0xFFFFFFFF;
      foreach (byte b in t.Concat(data)) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
      var c = new byte[4]; BE(c, 0, crc ^ 0xFFFFFFFF);
      s.Write(c, 0, 4);
    }

    /// <summary>
    /// Table-driven CRC-32 as PNG chunks require, built once when the class is initialized.
    /// </summary>
    private static readonly uint[] crcTable = Enumerable.Range(0, 256).Select(n =>
    {
      uint c = (uint)n;
      for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
      return c;
    }).ToArray();
  }
}
