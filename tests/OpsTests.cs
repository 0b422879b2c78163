/*
 * Tests the Blend, Remap and Mask operators against closed-form results. Each operator is fed a
 * ribs field and sampled at fixed x positions along y = 2: A has period 10 and B has period 20.
 * Values are compared rounded to 9 places, or within a tolerance where a drawn curve is involved.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;
using static ReliefTexture.Tests.Host;

namespace ReliefTexture.Tests
{
    public class OpsTests
    {
        /// <summary>
        /// The samples include a crest of both fields at 0, and other points where A and B differ.
        /// </summary>
        static readonly double[] Xs = { 0, 1.5, 3, 4.5, 7, 9, 12.5, 17 };
        static Point3d[] Pts => Xs.Select(x => P(x, 2)).ToArray();
        static double A(double x) => Rib(x);
        static double B(double x) => Rib(x, 20);
        /// <summary>
        /// Clamps a value to [0, 1].
        /// </summary>
        static double C01(double v) => Math.Max(0, Math.Min(1, v));

        [Fact]
        public void BlendCombinesTwoFieldsByMode()
        {
            // Expected result for modes 0–7, with input 3 = 0.4 as the amount and input 4 = 0.2 as
            // the smoothing width. In the smooth mode, x = y gives d = 0.5 and a result of x +
            // 0.05. If y falls 0.2 or more below x, then d = 0 and the result is x.
            Func<double, double, double>[] expected =
            {
                Math.Max, Math.Min, (x, y) => C01(x + 0.4 * y), (x, y) => x * y, (x, y) => C01(x - 0.4 * y),
                (x, y) => { double d = C01(0.5 + 0.5 * (y - x) / 0.2); return C01(x + (y - x) * d + 0.2 * d * (1 - d)); },
                (x, y) => x + (y - x) * 0.4, (x, y) => Math.Abs(x - y),
            };
            for (int mode = 0; mode <= 8; mode++)
            {
                var a = Ribs(10); var b = Ribs(20);
                // A and B are wired to inputs 0 and 1, and input 2 selects the mode.
                var blend = new BlendComponent().Wire(0, a).Wire(1, b).Set(2, mode).Set(3, 0.4).Set(4, 0.2);
                Solve(a, b, blend);
                // Mode 8 is past the list and falls back to the last one, Difference.
                var f = expected[Math.Min(mode, 7)];
                Assert.Equal(Xs.Select(x => f(A(x), B(x))).Select(v => Math.Round(v, 9)), blend.FieldOut().At(Pts).Select(v => Math.Round(v, 9)));
            }
            var one = Ribs(10);
            // Only A is wired, so a remark asks for both fields.
            var half = new BlendComponent().Wire(0, one);
            Solve(one, half);
            Assert.Equal(new[] { "Brancher deux champs A et B" }, half.Messages(GH_RuntimeMessageLevel.Remark));
        }

        [Fact]
        public void RemapAppliesProfileGammaStepsAndInvert()
        {
            // Each call builds its own ribs source and solves it with the remap.
            Field Remap(Func<RemapComponent, RemapComponent> set)
            {
                var src = Ribs(10);
                var r = set(new RemapComponent().Wire(0, src));
                Solve(src, r);
                return r.FieldOut();
            }
            // A profile drawn anywhere: rising over the first half of its box, then flat.
            var profile = new PolylineCurve(new[] { P(10, 10), P(15, 30), P(20, 30) });
            // Three steps give the levels 0, 0.5 and 1, blended only in the middle of each band.
            Func<double, double> steps = h => { double x = 2 * h, f = Math.Floor(x), fr = x - f; return fr <= 0.35 ? f / 2 : fr >= 0.65 ? (f + 1) / 2 : double.NaN; };
            // The profile is normalised to its box, which spans 10–20 by 10–30, and so maps h to
            // min(1, 2h). Its tolerance is 5e-3 and the others are exact. For the steps, h = 0.9
            // gives x = 1.8 and fr = 0.8, so the level is 1.
            var cases = new (Field f, Func<double, double> expected, double tol)[]
            {
                (Remap(r => r.Set(1, profile)), h => Math.Min(1, 2 * h), 5e-3),
                (Remap(r => r.Set(2, 2.0)), h => h * h, 1e-9),
                (Remap(r => r.Set(3, 3)), steps, 1e-9),
                (Remap(r => r.Set(4, true)), h => 1 - h, 1e-9),
            };
            foreach (var (f, expected, tol) in cases)
            {
                var got = f.At(Pts);
                for (int i = 0; i < Xs.Length; i++)
                    if (!double.IsNaN(expected(A(Xs[i])))) Assert.InRange(got[i], expected(A(Xs[i])) - tol, expected(A(Xs[i])) + tol);
            }
            // A remap with nothing wired produces only a remark.
            var empty = new RemapComponent();
            Solve(empty);
            Assert.Equal(new[] { "Brancher un champ" }, empty.Messages(GH_RuntimeMessageLevel.Remark));
        }

        [Fact]
        public void MaskKeepsTheFieldNearAttractorsAndSetsOutsideElsewhere()
        {
            var src = Ribs(10);
            // The attractor is at (0, 2) with radius 10. Input 4 gives the value outside the mask,
            // 0.25.
            var near = new MaskComponent().Wire(0, src).Set(1, new Point(P(0, 2))).Set(2, 10.0).Set(4, 0.25);
            // Input 3 on inverts the mask: the field is kept away from the attractor.
            var away = new MaskComponent().Wire(0, src).Set(1, new Point(P(0, 2))).Set(2, 10.0).Set(3, true).Set(4, 0.25);
            var none = new MaskComponent().Wire(0, src).Set(4, 0.25);
            Solve(src, near, away, none);

            // At the attractor the field passes unchanged (A(0) = 1). At x = 40, beyond the
            // radius, the outside value 0.25 applies.
            Assert.Equal(new[] { 1.0, 0.25 }, near.FieldOut().At(P(0, 2), P(40, 2)));
            Assert.Equal(new[] { 0.25, 1.0 }, away.FieldOut().At(P(0, 2), P(40, 2)));
            // Halfway out the mask is 0.5.
            Assert.Equal(0.25 + (A(5) - 0.25) * 0.5, near.FieldOut().At(P(5, 2))[0], 9);
            // With no attractor the mask is everywhere 1: the field passes unchanged.
            Assert.Equal(Xs.Select(A).Select(v => Math.Round(v, 9)), none.FieldOut().At(Pts).Select(v => Math.Round(v, 9)));
            // The masked field reports WorldOnly.
            Assert.True(near.FieldOut().WorldOnly);
        }
    }
}
