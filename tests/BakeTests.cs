/*
 * Checks BakeComponent, which samples a field on a grid of pixels, writes the grid as a greyscale
 * PNG and returns the baked picture as a new field. Each test wires a Ribs source into input 0 and
 * sets width, height and resolution, through Bake or by hand. After solving, it compares the file
 * on disk, the info text at output 1 and the returned field against Rib. ReadPng16 decodes the
 * 16-bit file itself, while the 8-bit file is read through System.Drawing. The last test covers a
 * size taken from a surface, and the warnings and remark for bad or missing inputs.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Grasshopper.Kernel;
using Xunit;
using static ReliefTexture.Tests.Host;

namespace ReliefTexture.Tests
{
    public class BakeTests
    {
        /// <summary>
        /// A fresh folder per call keeps runs apart. The folder does not exist yet, so the bake has
        /// to create it before writing.
        /// </summary>
        static string TempPng() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "map.png");

        /// <summary>Reads a 16-bit greyscale PNG whose rows carry no filter, values scaled to 0..1.</summary>
        static double[,] ReadPng16(string path)
        {
            var bytes = File.ReadAllBytes(path);
            // PNG integers are big-endian, so the four bytes at o build the value most significant
            // first.
            int Be(int o) => (bytes[o] << 24) | (bytes[o + 1] << 16) | (bytes[o + 2] << 8) | bytes[o + 3];
            // After the 8-byte signature, the IHDR chunk's length and type take bytes 8 to 15, so
            // width starts at 16 and height at 20. Byte 24 is the bit depth and byte 25 the colour
            // type, where 0 means greyscale.
            int w = Be(16), h = Be(20);
            Assert.Equal(16, bytes[24]);
            Assert.Equal(0, bytes[25]);
            var idat = new MemoryStream();
            // Each chunk takes its data length plus 12 bytes for length, type and CRC. Only IDAT
            // data is kept, joined in file order, since one image may span several IDAT chunks.
            for (int o = 8; o < bytes.Length; o += Be(o) + 12)
                if (System.Text.Encoding.ASCII.GetString(bytes, o + 4, 4) == "IDAT") idat.Write(bytes, o + 8, Be(o));
            var raw = new MemoryStream();
            // The joined data is a zlib stream. Its two header bytes are skipped because
            // DeflateStream reads raw deflate data, and the trailing checksum is never read.
            using (var z = new DeflateStream(new MemoryStream(idat.ToArray(), 2, (int)idat.Length - 2), CompressionMode.Decompress)) z.CopyTo(raw);
            var r = raw.ToArray();
            var px = new double[h, w];
            for (int y = 0; y < h; y++)
            {
                // Each row is one filter byte followed by two bytes per pixel, which makes 17
                // bytes for w = 8. Any filter other than 0 fails the test, because this reader
                // does not undo filters.
                Assert.Equal(0, r[y * (2 * w + 1)]);
                for (int x = 0; x < w; x++) px[y, x] = ((r[y * (2 * w + 1) + 1 + 2 * x] << 8) | r[y * (2 * w + 1) + 2 + 2 * x]) / 65535.0;
            }
            return px;
        }

        /// <summary>
        /// Width 20, height 10 and resolution 8 at inputs 3 to 5 give 8 × 4 pixels of 2.5 units
        /// each.
        /// </summary>
        static BakeComponent Bake(PatternFieldComponent src) => new BakeComponent().Wire(0, src).Set(3, 20.0).Set(4, 10.0).Set(5, 8);

        [Fact]
        public void Writes16And8BitPngsOfTheBakedValues()
        {
            string p16 = TempPng(), p8 = TempPng();
            var src = Ribs();
            var b16 = Bake(src).Set(8, p16);
            // Setting input 9 to false makes the second bake write an 8-bit file.
            var b8 = Bake(src).Set(8, p8).Set(9, false);
            Solve(src, b16, b8);

            // 8 × 4 pixels over 20 × 10: pixel centres at x = 1.25 + 2.5 i.
            var px = ReadPng16(p16);
            Assert.Equal(4, px.GetLength(0));
            using (var bmp = new Bitmap(p8))
            {
                Assert.Equal(new Size(8, 4), bmp.Size);
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 8; x++)
                    {
                        // The 16-bit value must match Rib at the pixel centre to four decimals,
                        // and the 8-bit value must equal Rib × 255 rounded. Every row is the same
                        // because Rib depends only on x.
                        Assert.Equal(Rib(1.25 + 2.5 * x), px[y, x], 4);
                        Assert.Equal(Math.Round(Rib(1.25 + 2.5 * x) * 255), bmp.GetPixel(x, y).R);
                    }
            }
            // The pixel size 2.5 is 20 / 8, and the dash after fraise appears when no cutter
            // inputs are set.
            Assert.Equal($"8 × 4 px · pixel 2.5 · fraise —\nÉcrit : {p16} (16 bits) · relief 2 pour blanc = 1", b16.Out(1));
            // The returned field is the baked picture laid on the plane.
            Assert.Equal(Rib(3.75), b16.FieldOut().At(P(3.75, 6.25))[0], 6);
        }

        [Fact]
        public void BallCutterFillsTroughsTooNarrowForItAndInvertFlipsOnlyThePicture()
        {
            string path = TempPng();
            var src = Ribs();
            // Both bakes use 64 pixels across, giving 64 × 32 over 20 × 10. Only the second sets
            // cutter inputs 6 and 7, a path and invert.
            var plain = Bake(src).Set(5, 64);
            var cut = Bake(src).Set(5, 64).Set(6, 2.0).Set(7, 2.0).Set(8, path).Set(10, true);
            Solve(src, plain, cut);

            // Samples sit at pixel centres along y = 5: sample i lies at (i + 0.5) × 20 / 64.
            // Index 15 is x ≈ 4.84, beside the trough, and index 32 is x ≈ 10.16, beside a crest.
            var xs = Enumerable.Range(0, 64).Select(i => P((i + 0.5) * 20 / 64, 5)).ToArray();
            var before = plain.FieldOut().At(xs);
            var after = cut.FieldOut().At(xs);
            // The ball cutter may only fill in; no sample may end lower than in the plain bake.
            Assert.All(before.Zip(after, (b, a) => a - b), d => Assert.True(d >= -1e-6));
            // The V of the trough at x = 5 is filled; the crests at 0, 10 and 20 stay.
            Assert.True(after[15] > before[15] + 0.1);
            Assert.Equal(before[32], after[32], 6);
            var px = ReadPng16(path);
            // The returned field lays pixel i of row 16 at x = 20 i / 63, y = 10 (1 − 16 / 31).
            var back = cut.FieldOut().At(Enumerable.Range(0, 64).Select(i => P(i * 20.0 / 63, 10 * (1 - 16.0 / 31))).ToArray());
            // Invert must act on the file alone: each pixel equals 1 minus the returned field at
            // the same place, so the field itself stays uninverted.
            for (int i = 0; i < 64; i++) Assert.InRange(px[16, i], 1 - back[i] - 1e-5, 1 - back[i] + 1e-5);
            Assert.Contains("fraise 2", (string)cut.Out(1));
        }

        [Fact]
        public void SurfaceSetsTheSizeAndBadInputsWarn()
        {
            var src = Ribs();
            // With Sheet at input 1 and resolution 16, the size comes from the surface. A result
            // of 16 × 8 pixels of 2.5 means a 40 by 20 surface.
            var uv = new BakeComponent().Wire(0, src).Set(1, Sheet).Set(5, 16);
            var bad = new BakeComponent().Wire(0, src).Set(3, -1.0);
            // The test relies on writing under this path failing. That must give one warning,
            // while the field is still returned.
            var locked = Bake(src).Set(8, "/proc/relief/map.png");
            // A bake with nothing wired gives a remark rather than a warning or an error.
            var empty = new BakeComponent();
            Solve(src, uv, bad, locked, empty);

            Assert.Equal("16 × 8 px · pixel 2.5 · fraise — · texture UV de la surface", uv.Out(1));
            Assert.Equal(new[] { "Width et Resolution doivent être > 0" }, bad.Messages(GH_RuntimeMessageLevel.Warning));
            Assert.StartsWith("Écriture impossible : ", locked.Messages(GH_RuntimeMessageLevel.Warning).Single());
            Assert.NotNull(locked.FieldOut());
            Assert.Equal(new[] { "Brancher un champ" }, empty.Messages(GH_RuntimeMessageLevel.Remark));
        }
    }
}
