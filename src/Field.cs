using System;
using System.Linq;
using Rhino.Geometry;
using Grasshopper.Kernel.Types;

namespace ReliefTexture
{
    /// <summary>Champ de texture procédural : hauteur 0..1 (blanc = élevé) en fonction d'un
    /// point 3D. Le champ vit dans le monde : branchable sur un composant 3D (Volume Lattice) ou,
    /// avec une surface, projeté en UV par le composant 2D Relief.</summary>
    public abstract class Field
    {
        /// <summary>échelle caractéristique du champ (taille du motif le plus fin), en mêmes unités que la géométrie</summary>
        public double Feature = 1.0;
        /// <summary>true si le champ est défini en 3D et non en coordonnées UV : projeté en texture UV
        /// d'une surface (Relief, Bake), il ne lui correspondrait pas</summary>
        public bool WorldOnly;
        /// <summary>p et h ont même longueur (h pré-alloué par l'appelant)</summary>
        public abstract void Eval(Point3d[] p, double[] h);
        public abstract string Describe { get; }
        /// <summary>
        /// This clamps into [0, 1], which is the height range every field returns.
        /// </summary>
        protected static double Clamp01(double x) { return x < 0 ? 0 : (x > 1 ? 1 : x); }
    }

    public sealed class FieldGoo : GH_Goo<Field>
    {
        public FieldGoo() { }
        public FieldGoo(Field f) : base(f) { }
        public override bool IsValid { get { return Value != null; } }
        public override string TypeName { get { return "Relief Field"; } }
        public override string TypeDescription { get { return "Champ de hauteur procédural 0..1"; } }
        /// <summary>
        /// The duplicate wraps the same Field instance, not a copy.
        /// </summary>
        public override IGH_Goo Duplicate() { return new FieldGoo(Value); }
        public override string ToString() { return Value != null ? Value.Describe : "Champ vide"; }
    }

    /// <summary>Champ de motif procédural (l'un des Relief.Patterns), évalué en chaque point 3D
    /// par Relief.PatternValue.</summary>
    public sealed class PatternField : Field
    {
        private readonly Noise noise;
        private readonly int pattern;
        private readonly int octaves;
        private readonly double scale, width, warp;

        public PatternField(int pattern, double scale, double width, int octaves, double warp, int seed)
        {
            // The pattern index is clamped, scale is kept positive, and octaves stay between 1 and
            // 8.
            this.pattern = Math.Max(0, Math.Min(Relief.Patterns.Length - 1, pattern));
            this.scale = Math.Max(scale, 1e-6);
            this.octaves = Math.Max(1, Math.Min(8, octaves));
            this.width = width;
            this.warp = warp;
            noise = new Noise(seed);
            // k divides the feature by the finest octave, 2^(min(octaves,4)−1). For example,
            // pattern 5 with Scale 10, Width 0.5 and 3 octaves gives k = 4 and Feature = min(3,
            // 1.25) = 1.25.
            double k = this.pattern == 4 ? 3.1 : (this.pattern == 5 || this.pattern == 2 || this.pattern == 3) ? Math.Pow(2, Math.Min(this.octaves, 4) - 1) : 1;
            double minW = (this.pattern == 2 || this.pattern == 3) ? 0.5 : Math.Max(0.05, Math.Min(1, width));
            Feature = Math.Min(0.3 * this.scale, this.scale * minW / k);
        }

        public override void Eval(Point3d[] p, double[] h)
        {
            // Each index writes only its own slot of h.
            System.Threading.Tasks.Parallel.For(0, p.Length, i => h[i] = Relief.PatternValue(noise, p[i], pattern, scale, width, octaves, warp));
        }

        public override string Describe { get { return "Pattern " + Relief.Patterns[pattern] + " (Scale " + scale + ")"; } }
    }

    /// <summary>Champ phyllotaxique dans un plan : germes k à r = spacing·(k+1)^growth et à
    /// l'angle (k+1)·α. Chaque point reçoit (d2−d1)/(d2+d1), d1 et d2 étant les distances aux
    /// deux germes les plus proches (0 sur la partition entre deux germes).
    /// Trois modes : « Alvéoles » (creux aux germes, partitions blanches), « Dômes » (bosses aux
    /// germes, partitions basses), « Spirale log » (bras logarithmiques autour de l'origine).</summary>
    public sealed class PhylloField : Field
    {
        public static readonly string[] Modes = { "Alvéoles", "Dômes", "Spirale log" };
        private readonly Plane plane;
        private readonly Point3d[] seeds;
        private readonly int mode, arms;
        private readonly double spacing, width, twist;

        public PhylloField(Plane plane, int count, double spacing, double growth, double angleDeg, int mode, double width, int arms, double twist)
        {
            this.plane = plane;
            this.mode = Math.Max(0, Math.Min(2, mode));
            this.spacing = Math.Max(spacing, 1e-6);
            this.width = Math.Max(width, 1e-3);
            this.arms = arms;
            this.twist = twist;
            double a = angleDeg * Math.PI / 180.0;
            // At least two seeds exist, so every point has two nearest seeds.
            seeds = new Point3d[Math.Max(2, count)];
            for (int k = 0; k < seeds.Length; k++)
            {
                // Seeds lie in plane (u, v) coordinates, matching the projection done in Eval. For
                // example, spacing 2, growth 0.5 and k = 3 give r = 2·√4 = 4.
                double r = this.spacing * Math.Pow(k + 1, growth), t = (k + 1) * a;
                seeds[k] = new Point3d(r * Math.Cos(t), r * Math.Sin(t), 0);
            }
            // σ = spacing · √(2π · growth) : ordre de grandeur de la maille
            double sigma = this.spacing * Math.Sqrt(2.0 * Math.PI * Math.Max(growth, 0.05));
            // For example, with spacing 1 and growth 0.5, σ = √π ≈ 1.77.
            Feature = this.mode == 2 ? this.spacing * Math.Max(0.1, this.width) : sigma * Math.Max(0.05, Math.Min(1.0, this.width));
        }

        public override void Eval(Point3d[] p, double[] h)
        {
            var q = new Point3d[p.Length];
            System.Threading.Tasks.Parallel.For(0, p.Length, i =>
            {
                plane.ClosestParameter(p[i], out double u, out double v);
                q[i] = new Point3d(u, v, 0);
            });
            if (mode == 2)
            {
                System.Threading.Tasks.Parallel.For(0, q.Length, i =>
                {
                    double rho = Math.Sqrt(q[i].X * q[i].X + q[i].Y * q[i].Y);
                    double theta = Math.Atan2(q[i].Y, q[i].X);
                    // Brightness is periodic in angle, and twist shifts the phase with log radius.
                    // Radius is floored so the log stays finite at the origin.
                    double bras = 0.5 + 0.5 * Math.Cos(arms * theta + twist * Math.Log(Math.Max(rho, 1e-9) / spacing));
                    h[i] = Math.Pow(bras, 0.5 + (1.0 - Math.Min(width, 1.0)) * 4.0);   // plus Width est petit, plus les bras sont fins
                });
                return;
            }
            int k0 = 0;
            // k0 pairs each neighbour result with its query point, in the order of q.
            foreach (int[] nb in RTree.Point3dKNeighbors(seeds, q, 2))
            {
                // With a single neighbour, d2 = d1 and raw is 0.
                double d1 = seeds[nb[0]].DistanceTo(q[k0]), d2 = nb.Length > 1 ? seeds[nb[1]].DistanceTo(q[k0]) : d1;
                if (d2 < d1) { double t = d2; d2 = d1; d1 = t; }
                // raw lies in 0..1: it is 0 on the partition and 1 at a seed. The epsilon avoids
                // 0/0 when both distances are zero.
                double raw = (d2 - d1) / (d2 + d1 + 1e-12);
                // In cell mode a partition gives 1 and a seed gives 0. Dome mode reverses this,
                // reaching 1 once raw ≥ 2·width.
                h[k0] = mode == 0 ? 1.0 - Smooth(0.0, width, raw)
                                  : Math.Sqrt(Smooth(0.0, 2.0 * width, raw));
                k0++;
            }
        }
        private static double Smooth(double e0, double e1, double x) { double t = Clamp01((x - e0) / (e1 - e0)); return t * t * (3 - 2 * t); }

        public override string Describe { get { return "Phyllotaxie " + Modes[mode] + " (" + seeds.Length + " germes)"; } }
    }

    /// <summary>Hauteurs portées par les sommets d'un mesh, interpolées en barycentrique au
    /// point le plus proche du mesh.</summary>
    public sealed class MeshField : Field
    {
        private readonly Mesh mesh;
        private readonly MeshFace[] faces;
        private readonly double[] vals;
        private readonly string name;

        public MeshField(Mesh mesh, double[] vals, double feature, string name)
        {
            this.mesh = mesh;
            this.vals = vals;
            this.name = name;
            // vals is indexed by vertex index, so it must cover every index used by these faces.
            faces = mesh.Faces.ToArray();
            Feature = feature;
            WorldOnly = true; // sommets 3D : pas de correspondance en coordonnées UV
        }

        public override void Eval(Point3d[] p, double[] h)
        {
            if (p.Length == 0) return;
            mesh.ClosestMeshPoint(p[0], 0); // construction de l'index hors threads
            System.Threading.Tasks.Parallel.For(0, p.Length, i =>
            {
                MeshPoint mp = mesh.ClosestMeshPoint(p[i], 0);
                // A point with no closest mesh point gets height 0.
                if (mp == null) { h[i] = 0; return; }
                MeshFace f = faces[mp.FaceIndex];
                double[] t = mp.T;
                // The barycentric weights in T blend the vertex values. A quad adds its fourth
                // weight.
                double v = t[0] * vals[f.A] + t[1] * vals[f.B] + t[2] * vals[f.C];
                if (f.IsQuad) v += t[3] * vals[f.D];
                h[i] = Clamp01(v);
            });
        }

        public override string Describe { get { return name + " (" + vals.Length + " sommets)"; } }
    }
}
