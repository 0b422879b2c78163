/*
 * Height fields that turn sample points into heights. ImageField samples a grayscale raster laid
 * on a plane. BlendField, RemapField and MaskField wrap other fields and post-process what they
 * return. Each Eval fills a caller-supplied array in place, one entry per point, in parallel;
 * wrappers first evaluate their input into that same array and then transform it. The static
 * raster helpers serve FromText, which renders a string, converts it to luminance, blurs it for a
 * bevel and wraps the result as an ImageField.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Rhino.Geometry;

namespace ReliefTexture
{
    // Heightmap from a raster, sampled in physical coords on its plane (sx × sy units).
    public sealed class ImageField : Field {
        private readonly float[] px; private readonly int w, hgt;
        private readonly Plane plane; private readonly double sx, sy; private readonly bool tile;
        private readonly string name;
        public ImageField(float[] px, int w, int h, Plane plane, double sx, double sy, bool tile, string name) {
            this.px = px; this.w = w; this.hgt = h; this.plane = plane;
            this.sx = sx; this.sy = sy; this.tile = tile; this.name = name;
            // Feature is three pixels wide in model units along the coarser axis, e.g. sx=10 over
            // w=100 px gives 0.3.
            Feature = 3.0 * Math.Max(sx / w, sy / h); // pixel aliases ruin mesh edges
        }
        public override void Eval(Point3d[] p, double[] h) {
            Parallel.For(0, p.Length, i => {
                // The point is projected onto the plane, so points off the plane sample the same
                // pixel as their foot point.
                plane.ClosestParameter(p[i], out double a, out double b);
                double u = a / sx, v = b / sy;  // [0,1]
                // Tiling keeps only the fractional part, so u=1.25 maps to 0.25 and u=-0.25 to
                // 0.75. Without tiling, anything outside the unit square reads height 0. Image
                // rows run downward while plane Y runs upward, hence 1-v below.
                if (tile) { u -= Math.Floor(u); v -= Math.Floor(v); }
                else if (u < 0 || u > 1 || v < 0 || v > 1) { h[i] = 0; return; }
                double fx = u * (w - 1), fy = (1 - v) * (hgt - 1);
                // Clamping to w-2 keeps the right neighbour in range at u=1: fx=w-1 gives x0=w-2
                // and tx=1, so the last column is read exactly. This needs at least 2 pixels each
                // way.
                int x0 = Math.Min(w - 2, (int)fx), y0 = Math.Min(hgt - 2, (int)fy);
                double tx = fx - x0, ty = fy - y0;
                double c00 = px[y0 * w + x0], c10 = px[y0 * w + x0 + 1],
                       c01 = px[(y0 + 1) * w + x0], c11 = px[(y0 + 1) * w + x0 + 1];
                h[i] = (c00 + (c10 - c00) * tx) * (1 - ty) + (c01 + (c11 - c01) * tx) * ty;
            });
        }
        public override string Describe => name + " (" + w + "x" + hgt + " px)";

        // ---- shared raster helpers ----
        public static float[] Gray(Bitmap bmp) {
            int w = bmp.Width, h = bmp.Height;
            // Locking as 32bpp ARGB converts any source format, so each int reads alpha, red,
            // green and blue from the high byte down. Rows are copied one at a time because Stride
            // can include padding.
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var argb = new int[w * h];
            for (int y = 0; y < h; y++) Marshal.Copy(data.Scan0 + y * data.Stride, argb, y * w, w);
            bmp.UnlockBits(data);
            var g = new float[w * h];
            for (int i = 0; i < argb.Length; i++) {
                int p = argb[i];
                int r = (p >> 16) & 255, gg = (p >> 8) & 255, b = p & 255, a = (p >> 24) & 255;
                float lum = (0.2126f * r + 0.7152f * gg + 0.0722f * b) / 255f;
                // Transparent pixels read as 0 whatever their colour.
                g[i] = (a / 255f) * lum; // premultiply alpha
            }
            return g;
        }
        // Separable box blur, 3 passes ≈ gaussian — cheap and good enough
        public static float[] Blur(float[] src, int w, int h, int r) {
            // A radius below 1 returns the input array itself, not a copy.
            if (r < 1) return src;
            var a = (float[])src.Clone(); var t = new float[a.Length];
            for (int pass = 0; pass < 3; pass++) {
                // horizontal a→t
                for (int y = 0; y < h; y++) BoxLine(a, t, y * w, 1, w, r);
                // vertical t→a
                for (int x = 0; x < w; x++) BoxLine(t, a, x, w, h, r);
            }
            return a;
        }
        /// <summary>
        /// Running mean along one row (step 1) or one column (step w), starting at index off.
        /// </summary>
        private static void BoxLine(float[] s, float[] d, int off, int step, int len, int r) {
            double sum = 0; int count = 0;
            for (int i = -r; i <= r; i++) if (i >= 0 && i < len) { sum += s[off + i * step]; count++; }
            for (int i = 0; i < len; i++) {
                // Dividing by the live count makes edges average only the samples that exist
                // instead of fading toward zero. With len=5 and r=1, the first output is the mean
                // of samples 0 and 1.
                d[off + i * step] = (float)(sum / count);
                // The window slides: sample i+r+1 enters and sample i-r leaves, each only when in
                // range.
                int add = i + r + 1, rem = i - r;
                if (add < len) { sum += s[off + add * step]; count++; }
                if (rem >= 0) { sum -= s[off + rem * step]; count--; }
            }
        }

        public static ImageField FromText(string text, string font, bool bold, Plane plane, double size, double bevel) {
            // With size=10, sc is 16 px per unit, and a bevel of 0.5 pads 8 px.
            double sc = 160.0 / Math.Max(size, 1e-6); // font px per model unit
            int pad = (int)Math.Round(bevel * sc);    // margin for the bevel falloff
            using var f = new System.Drawing.Font(
                string.IsNullOrWhiteSpace(font) ? "Arial" : font, 160f,
                bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular, GraphicsUnit.Pixel);
            SizeF m; using (var tmp = new Bitmap(1, 1)) using (var graph = Graphics.FromImage(tmp)) m = graph.MeasureString(text, f);
            // Leaves 20 px plus twice the blur radius around the measured text as room for the
            // bevel falloff.
            int border = 20 + 2 * pad;
            int w = (int)Math.Ceiling(m.Width) + 2 * border, h = (int)Math.Ceiling(m.Height) + 2 * border;
            using var bmp = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bmp)) {
                g.Clear(Color.Black);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.DrawString(text, f, System.Drawing.Brushes.White, border, border);
            }
            var px = Blur(Gray(bmp), w, h, pad);
            // Dividing by sc restores the text's modelled size. Tiling is off, so points beyond
            // the bitmap read 0. The initializer replaces the constructor's Feature with the
            // larger of three pixels and the bevel.
            return new ImageField(px, w, h, plane, w / sc, h / sc, false, "Texte « " + text + " »") { Feature = Math.Max(3.0 / sc, bevel) };
        }
    }

    // Combines two fields. Modes: 0 max, 1 min, 2 add, 3 multiply, 4 subtract, 5 smooth max, 6 lerp, 7 difference.
    public sealed class BlendField : Field {
        public static readonly string[] Modes = { "Max", "Min", "Add", "Multiply", "Subtract", "Smooth Max", "Lerp", "Difference" };
        private readonly Field a, b; private readonly int mode; private readonly double t, k;
        public BlendField(Field a, Field b, int mode, double t, double k) {
            // Out-of-range modes clamp to the nearest valid one. k stays positive because smooth
            // max divides by it.
            this.a = a; this.b = b; this.mode = Math.Max(0, Math.Min(Modes.Length - 1, mode)); this.t = t; this.k = Math.Max(k, 1e-6);
            // The smaller Feature of the two inputs carries over, and WorldOnly is set when either
            // input has it.
            Feature = Math.Min(a.Feature, b.Feature);
            WorldOnly = a.WorldOnly || b.WorldOnly;
        }
        public override void Eval(Point3d[] p, double[] h) {
            var hb = new double[p.Length];
            // The first input writes straight into h and the second into scratch, then h is
            // combined in place.
            a.Eval(p, h); b.Eval(p, hb);
            Parallel.For(0, p.Length, i => {
                double x = h[i], y = hb[i];
                switch (mode) {
                    case 0: h[i] = Math.Max(x, y); break;
                    case 1: h[i] = Math.Min(x, y); break;
                    // t scales the second input in Add and Subtract and is the weight in Lerp,
                    // whose result is not clamped.
                    case 2: h[i] = Clamp01(x + t * y); break;
                    case 3: h[i] = x * y; break;
                    case 4: h[i] = Clamp01(x - t * y); break;
                    case 5: { // smooth max
                        // Where the inputs differ by k or more, d is 0 or 1 and this is a plain
                        // max. Closer together, the k*d*(1-d) term lifts the result: x=y=0.5 with
                        // k=0.2 gives d=0.5 and 0.55.
                        double d = Clamp01(0.5 + 0.5 * (y - x) / k);
                        h[i] = Clamp01(x + (y - x) * d + k * d * (1 - d));
                        break;
                    }
                    case 6: h[i] = x + (y - x) * t; break;
                    default: h[i] = Math.Abs(x - y); break;
                }
            });
        }
        public override string Describe => "Blend " + Modes[mode] + " (" + a.Describe + " ; " + b.Describe + ")";
    }

    // Remaps values through a tone curve + gamma: flatten valleys, sharpen ridges.
    public sealed class RemapField : Field {
        private readonly Field a; private readonly double[] lut; private readonly double gamma;
        private readonly int steps; private readonly bool invert;
        public RemapField(Field a, double[] lut, double gamma, int steps, bool invert) {
            // Non-positive gamma falls back to 1 and negative steps to 0. A step count of 0 or 1
            // leaves quantizing off.
            this.a = a; this.lut = lut; this.gamma = gamma > 0 ? gamma : 1.0; this.steps = Math.Max(0, steps); this.invert = invert;
            Feature = a.Feature; WorldOnly = a.WorldOnly;
        }
        public override void Eval(Point3d[] p, double[] h) {
            a.Eval(p, h);
            Parallel.For(0, p.Length, i => {
                double v = Relief.Remap(lut, Clamp01(h[i]));
                if (gamma != 1.0) v = Math.Pow(v, gamma);
                if (steps > 1) {
                    // quantize with smoothstep'ed band edges (≈30% of a band blends at the boundary)
                    double x = v * (steps - 1), f = Math.Floor(x);
                    // Only the fractional range 0.35 to 0.65 ramps to the next level. For example,
                    // steps=5 and v=0.6 give x=2.4, e≈0.074 and v≈0.519.
                    double e = Clamp01((x - f - 0.35) / 0.3); e = e * e * (3 - 2 * e);
                    v = Math.Min(1.0, (f + e) / (steps - 1));
                }
                h[i] = invert ? 1.0 - v : v;
            });
        }
        public override string Describe => "Remap (" + a.Describe + ")";
    }

    // Attenuates a field by distance to attractors.
    public sealed class MaskField : Field {
        private readonly Field a; private readonly Func<Point3d, double> mask; private readonly double outside;
        public MaskField(Field a, IList<GeometryBase> attractors, double radius, bool invert, double outside) {
            this.a = a; this.outside = outside;
            mask = Relief.AttractorMask(attractors, radius, invert);
            // WorldOnly is always true here, whatever the input reports.
            Feature = a.Feature; WorldOnly = true;
        }
        public override void Eval(Point3d[] p, double[] h) {
            a.Eval(p, h);
            Parallel.For(0, p.Length, i => {
                double m = mask(p[i]);
                // m=1 keeps the value and m=0 gives outside; outside 0.2, h 0.8 and m 0.5 give
                // 0.5.
                h[i] = outside + (h[i] - outside) * m;
            });
        }
        public override string Describe => "Mask (" + a.Describe + ")";
    }
}
