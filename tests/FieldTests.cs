/*
 * Exercises the field components (pattern, phyllotaxis, image, text and reaction-diffusion) as a
 * user would. Each test builds all its variants through Host's Set and Wire, then calls Solve
 * once, because a component has no output until a solution has run. It then samples each resulting
 * Field at chosen points and checks the values, the Describe text and the runtime messages. Inputs
 * are addressed by index, so reordering a component's inputs breaks these tests.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;
using static ReliefTexture.Tests.Host;

namespace ReliefTexture.Tests
{
    public class FieldTests
    {
        [Fact]
        public void PatternFieldFollowsPatternScaleAndSeed()
        {
            // Input 1 is the scale. Each variant below changes one input from this baseline, so
            // any difference in output comes from that input alone.
            var a = new PatternFieldComponent().Set(1, 8.0);
            var seed = new PatternFieldComponent().Set(1, 8.0).Set(5, 3);
            var scaled = new PatternFieldComponent().Set(1, 16.0);
            // Input 0 is the pattern index, and 99 lies past the list. Setting input 4 to 0
            // removes the warp, as in Host.Ribs, so the expected heights are exact.
            var past = new PatternFieldComponent().Set(0, 99).Set(4, 0.0);
            var bad = new PatternFieldComponent().Set(1, -1.0);
            Solve(a, seed, scaled, past, bad);

            var pts = Enumerable.Range(0, 50).Select(i => P(i * 1.3, i * 0.7, 0)).ToArray();
            Assert.Equal("Pattern Voronoi Ridges (Scale 8)", a.FieldOut().Describe);
            // Doubling the scale doubles the period. Scale 16 sampled at 2·p must therefore equal
            // scale 8 at p, which shows the pattern depends on position divided by scale.
            Assert.Equal(a.FieldOut().At(pts), scaled.FieldOut().At(pts.Select(p => p * 2).ToArray()));
            // Input 5 is the seed. The same points give different heights once the seed changes.
            Assert.NotEqual(a.FieldOut().At(pts), seed.FieldOut().At(pts));
            Assert.All(a.FieldOut().At(pts), h => Assert.InRange(h, 0, 1));
            // An index past the list is Ribs: 1 on x = 0 and 0 half a period away.
            Assert.Equal(new[] { 1.0, 0.0 }, past.FieldOut().At(P(0, 3), P(5, 3)).Select(h => Math.Round(h, 9)));
            // A negative scale gives exactly one error and no other message at that level.
            Assert.Equal(new[] { "Scale doit être > 0" }, bad.Messages(GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void PhyllotaxisModesPutHollowsDomesOrLogSpiralArms()
        {
            var origin = P(100, 0, 5);
            var plane = new Plane(origin, new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));
            // The plane is centred at origin with world X and Y as its axes. Input 1 is the count
            // (50), input 2 the spacing (2), and input 5 the mode.
            GH_Component Mode(int mode) => new PhylloFieldComponent().Set(0, plane).Set(1, 50).Set(2, 2.0).Set(5, mode);
            var cells = Mode(0); var domes = Mode(1); var spiral = Mode(2);
            var few = new PhylloFieldComponent().Set(1, 1);
            // 300 000 is above the cap, so a warning is expected and the field is built with 200
            // 000 seeds, as its Describe text shows.
            var many = new PhylloFieldComponent().Set(1, 300000).Set(2, 1.0);
            Solve(cells, domes, spiral, few, many);

            // Seed k sits at r = 2·√(k+1), angle (k+1)·137.508°.
            double a = 137.508 * Math.PI / 180;
            // The offset is taken in world XY because the plane's axes are world X and Y.
            Point3d Seed(int k) => origin + new Vector3d(2 * Math.Sqrt(k + 1) * Math.Cos((k + 1) * a), 2 * Math.Sqrt(k + 1) * Math.Sin((k + 1) * a), 0);
            // This point lies between seeds 10 and 23, which are close together. The cells mode
            // must read near 1 there and the domes mode near 0.
            var mid = Seed(10) + (Seed(10 + 13) - Seed(10)) * 0.5;
            Assert.Equal(0, cells.FieldOut().At(Seed(10))[0], 9);
            Assert.True(cells.FieldOut().At(mid)[0] > 0.9);
            Assert.Equal(1, domes.FieldOut().At(Seed(10))[0], 9);
            Assert.True(domes.FieldOut().At(mid)[0] < 0.1);
            // Log spiral, 21 arms: crest at angle 0 and radius Spacing, trough half an arm away.
            Assert.Equal(1, spiral.FieldOut().At(origin + new Vector3d(2, 0, 0))[0], 9);
            // Radius 2 is the spacing, and the angle π/21 is half of one arm's period 2π/21. That
            // places the point in a trough, where the value is 0.
            Assert.Equal(0, spiral.FieldOut().At(origin + 2 * new Vector3d(Math.Cos(Math.PI / 21), Math.Sin(Math.PI / 21), 0))[0], 9);
            Assert.Equal(new[] { "Spacing > 0 et Count ≥ 2" }, few.Messages(GH_RuntimeMessageLevel.Error));
            Assert.Equal(new[] { "Count limité à 200 000" }, many.Messages(GH_RuntimeMessageLevel.Warning));
            Assert.Equal("Phyllotaxie Alvéoles (200000 germes)", many.FieldOut().Describe);
        }

        /// <summary>
        /// Writes a w × h PNG to a new temporary path, colouring each pixel with the given
        /// function, and returns the path. The file is never deleted here.
        /// </summary>
        static string Picture(int w, int h, Func<int, int, Color> color)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            using (var bmp = new Bitmap(w, h))
            {
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) bmp.SetPixel(x, y, color(x, y));
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }

        [Fact]
        public void ImageFieldMapsGreyLevelsOnItsPlaneWithTileInvertAndBlur()
        {
            // 20 × 8 px: black left half, white right half, a transparent white row at the bottom.
            string path = Picture(20, 8, (x, y) => y == 7 ? Color.FromArgb(0, 255, 255, 255) : (x < 10 ? Color.Black : Color.White));
            // Input 0 is the file path. The variants turn on tiling (input 4), invert (input 6),
            // or a blur of 20 (input 5).
            var plain = new ImageFieldComponent().Set(0, path);
            var tiled = new ImageFieldComponent().Set(0, path).Set(4, true);
            var inverted = new ImageFieldComponent().Set(0, path).Set(6, true);
            var blurred = new ImageFieldComponent().Set(0, path).Set(5, 20.0);
            Solve(plain, tiled, inverted, blurred);

            // Width 100 and Height 0 keep the picture's proportions: 100 × 40.
            Assert.Equal(new[] { 0.0, 1.0, 0.0, 0.0 }, plain.FieldOut().At(P(10, 20), P(90, 20), P(90, 0), P(110, 20)));
            // With the 100-unit width, x = 190 wraps to 90, which is white, and x = −90 wraps to
            // 10, which is black.
            Assert.Equal(new[] { 1.0, 0.0 }, tiled.FieldOut().At(P(190, 20), P(-90, 20)).Select(h => Math.Round(h, 6)));
            Assert.Equal(new[] { 1.0, 0.0 }, inverted.FieldOut().At(P(10, 20), P(90, 20)).Select(h => Math.Round(h, 6)));
            // The blur softens the black/white edge at x = 50. Points 5 units to either side take
            // values strictly between 0 and 1, still rising from left to right.
            var b = blurred.FieldOut().At(P(45, 20), P(55, 20));
            Assert.True(b[0] > 0.05 && b[1] < 0.95 && b[0] < b[1]);
            Assert.Equal(Path.GetFileName(path) + " (20x8 px)", plain.FieldOut().Describe);
        }

        [Fact]
        public void ImageFieldWarnsOfAMissingFileOrATinyImage()
        {
            // A 1 × 5 image is rejected as too small.
            string tiny = Picture(1, 5, (x, y) => Color.White);
            var missing = new ImageFieldComponent().Set(0, "/nonexistent/a.png");
            var small = new ImageFieldComponent().Set(0, tiny);
            Solve(missing, small);
            Assert.Equal(new[] { "Fichier introuvable : /nonexistent/a.png" }, missing.Messages(GH_RuntimeMessageLevel.Warning));
            Assert.Equal(new[] { "Image trop petite" }, small.Messages(GH_RuntimeMessageLevel.Warning));
            // A too-small image produces no output item at all, only the warning.
            Assert.Null(small.Out());
        }

        [Fact]
        public void TextFieldRaisesTheGlyphsOnItsPlane()
        {
            var text = new TextFieldComponent().Set(0, "H").Set(4, 10.0).Set(5, 0.0);
            var empty = new TextFieldComponent().Set(0, "");
            Solve(text, empty);

            var f = text.FieldOut();
            // A 60 × 60 grid with 0.25 steps covers 0 to 14.75 in X and Y. The glyph must peak
            // above 0.95 and raise more than 50 of these samples above 0.5.
            var grid = Enumerable.Range(0, 60).SelectMany(i => Enumerable.Range(0, 60).Select(j => P(i * 0.25, j * 0.25))).ToArray();
            var h = f.At(grid);
            Assert.True(h.Max() > 0.95);
            Assert.True(h.Count(v => v > 0.5) > 50);
            // Only the first value is checked: the point near the corner of the letter's box reads
            // exactly 0.
            Assert.Equal(0, f.At(P(0.1, 0.1), P(-5, 5))[0]);
            // Describe starts with the quoted text and ends with a bracketed suffix, which is cut
            // off before comparing.
            Assert.Equal("Texte « H »", f.Describe.Substring(0, f.Describe.IndexOf(" (")));
            Assert.Null(empty.Out());
        }

        [Fact]
        public void ReactionDiffusionGrowsANormalizedPatternOnTheGeometry()
        {
            // With input 2 set to 1 the 40 × 20 sheet gets one vertex per unit, giving 41 × 21
            // vertices. Input 3 is 600.
            var rd = new ReactionDiffusionComponent().Set(0, Sheet).Set(2, 1.0).Set(3, 600);
            // A 0.01 cell would need 4001 × 2001 ≈ 8 M vertices, which is above the 1.5 M limit,
            // so a warning is expected.
            var small = new ReactionDiffusionComponent().Set(0, Sheet).Set(2, 0.01);
            var curve = new ReactionDiffusionComponent().Set(0, new PolylineCurve(new[] { P(0, 0), P(1, 0) }));
            Solve(rd, small, curve);

            // The mesh comes from output 1, and every vertex carries a colour.
            var m = rd.MeshOut(1);
            Assert.Equal(41 * 21, m.Vertices.Count);
            Assert.Equal(m.Vertices.Count, m.VertexColors.Count);
            var h = rd.FieldOut().At(m.Vertices.ToArray());
            // The heights are normalised, so the maximum over the vertices is exactly 1, while the
            // minimum falls below 0.2.
            Assert.Equal(1, h.Max(), 9);
            Assert.True(h.Min() < 0.2);
            Assert.True(rd.FieldOut().WorldOnly);
            Assert.Equal(new[] { "Cell trop petit (> 1,5 M sommets)" }, small.Messages(GH_RuntimeMessageLevel.Warning));
            Assert.Equal(new[] { "Géométrie non supportée" }, curve.Messages(GH_RuntimeMessageLevel.Warning));
        }
    }
}
