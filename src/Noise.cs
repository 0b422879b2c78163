/*
 * Seeded procedural noise: gradient (Perlin-style) noise from a shuffled permutation table,
 * fractal sums of it (fBm and a ridged variant), and cellular Worley noise that gives the three
 * nearest feature-point distances. The permutation table is built once in the constructor from the
 * seed. Perlin is the building block for Fbm and Ridged. Worley uses a separate integer hash of
 * cell coordinates mixed with the same seed, so each seed gives a repeatable set of feature
 * points.
 */
using System;
using System.Linq;
using Rhino.Geometry;

namespace ReliefTexture
{
    // ------------------------------------------------------------------ Gradient noise kernel
    public sealed class Noise
    {
        /// <summary>
        /// The 256-entry permutation is stored twice so that sums such as perm[X] + Y + 1 (at most
        /// 511) can be used as indices without wrapping.
        /// </summary>
        private readonly int[] perm = new int[512];
        private readonly uint seed;

        public Noise(int seed)
        {
            this.seed = (uint)seed;
            var rng = new Random(seed);
            var p = Enumerable.Range(0, 256).ToArray();
            // Fisher-Yates shuffle driven by the seeded Random, so the same seed always gives the
            // same table.
            for (int i = 255; i > 0; i--) { int j = rng.Next(i + 1); (p[i], p[j]) = (p[j], p[i]); }
            for (int i = 0; i < 512; i++) perm[i] = p[i & 255];
        }

        /// <summary>
        /// Quintic ease curve 6t⁵ − 15t⁴ + 10t³. It has zero first and second derivatives at 0 and
        /// 1, so the noise stays smooth across lattice cells.
        /// </summary>
        private static double Fade(double t) => t * t * t * (t * (t * 6 - 15) + 10);
        private static double Lerp(double t, double a, double b) => a + t * (b - a);
        private static double Grad(int h, double x, double y, double z)
        {
            // The low 4 bits of the hash pick the gradient: bits 3 and 2 choose which coordinates
            // form u and v, and bits 0 and 1 flip their signs.
            h &= 15;
            double u = h < 8 ? x : y;
            double v = h < 4 ? y : (h == 12 || h == 14 ? x : z);
            return ((h & 1) == 0 ? u : -u) + ((h & 2) == 0 ? v : -v);
        }

        public double Perlin(double x, double y, double z)
        {
            double xf = Math.Floor(x), yf = Math.Floor(y), zf = Math.Floor(z);
            // Lattice coordinates wrap every 256 cells through the & 255 mask, so the noise
            // repeats with that period.
            int X = (int)xf & 255, Y = (int)yf & 255, Z = (int)zf & 255;
            x -= xf; y -= yf; z -= zf;
            double u = Fade(x), v = Fade(y), w = Fade(z);
            int A = perm[X] + Y, AA = perm[A] + Z, AB = perm[A + 1] + Z;
            int B = perm[X + 1] + Y, BA = perm[B] + Z, BB = perm[B + 1] + Z;
            return Lerp(w,
                Lerp(v, Lerp(u, Grad(perm[AA], x, y, z), Grad(perm[BA], x - 1, y, z)),
                     Lerp(u, Grad(perm[AB], x, y - 1, z), Grad(perm[BB], x - 1, y - 1, z))),
                Lerp(v, Lerp(u, Grad(perm[AA + 1], x, y, z - 1), Grad(perm[BA + 1], x - 1, y, z - 1)),
                     Lerp(u, Grad(perm[AB + 1], x, y - 1, z - 1), Grad(perm[BB + 1], x - 1, y - 1, z - 1))));
        }

        /// <summary>fBm with a fixed lacunarity (2.03) and a 0.5 gain so the octaves never align on a grid.</summary>
        public double Fbm(Point3d p, int octaves)
        {
            // Each octave halves the amplitude. Dividing by the summed amplitudes (1 + 0.5 + 0.25
            // = 1.75 for three octaves) keeps the range independent of the octave count.
            double sum = 0, amp = 1, norm = 0;
            for (int i = 0; i < octaves; i++)
            {
                sum += amp * Perlin(p.X, p.Y, p.Z);
                norm += amp; amp *= 0.5; p *= 2.03;
            }
            return sum / norm;
        }

        /// <summary>Ridged multifractal, in 0..1.</summary>
        public double Ridged(Point3d p, int octaves)
        {
            double sum = 0, amp = 1, norm = 0;
            for (int i = 0; i < octaves; i++)
            {
                // Folding the noise as 1 − |n| puts peaks where the noise crosses zero. Squaring
                // the result sharpens those ridges.
                double r = 1.0 - Math.Abs(Perlin(p.X, p.Y, p.Z));
                sum += amp * r * r;
                norm += amp; amp *= 0.5; p *= 2.03;
            }
            return sum / norm;
        }

        private uint Hash(int x, int y, int z)
        {
            unchecked
            {
                // Cell coordinates and the seed are multiplied by odd constants and combined with
                // XOR. The shifts and multiplies below then spread the bits so that nearby cells
                // get unrelated values.
                int h = x * (int)0x8DA6B343 ^ y * (int)0xD8163841 ^ z * (int)0xCB1AB31F ^ (int)seed * (int)0x9E3779B9;
                h = (h ^ (int)((uint)h >> 16)) * (int)0x7FEB352D;
                h = (h ^ (int)((uint)h >> 15)) * (int)0x846CA68B;
                return (uint)(h ^ (int)((uint)h >> 16));
            }
        }

        /// <summary>Worley / cellular noise: the three nearest feature distances F1, F2, F3 (Euclidean), in cell units.</summary>
        public void Worley3(Point3d p, out double f1, out double f2, out double f3)
        {
            // Every cell holds one feature point. Searching the 27 cells around the sample's cell
            // finds the nearest features within one cell of it.
            int cx = (int)Math.Floor(p.X), cy = (int)Math.Floor(p.Y), cz = (int)Math.Floor(p.Z);
            f1 = f2 = f3 = double.MaxValue;
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        int x = cx + dx, y = cy + dy, z = cz + dz;
                        uint h = Hash(x, y, z);
                        // Three 10-bit slices of the hash give the feature's offset inside its
                        // cell, in steps of 1/1023 from 0 to 1.
                        double px = x + (h & 1023u) / 1023.0 - p.X;
                        double py = y + ((h >> 10) & 1023u) / 1023.0 - p.Y;
                        double pz = z + ((h >> 20) & 1023u) / 1023.0 - p.Z;
                        double d = px * px + py * py + pz * pz;
                        // Insertion into a three-slot sorted list on squared distances. The square
                        // roots are taken only once, after the search.
                        if (d < f1) { f3 = f2; f2 = f1; f1 = d; }
                        else if (d < f2) { f3 = f2; f2 = d; }
                        else if (d < f3) { f3 = d; }
                    }
            f1 = Math.Sqrt(f1); f2 = Math.Sqrt(f2); f3 = Math.Sqrt(f3);
        }

        public void Worley(Point3d p, out double f1, out double f2)
        {
            // F3 is computed and dropped; only the two nearest distances are needed here.
            Worley3(p, out f1, out f2, out _);
        }
    }
}
