// Stand-in for Rhino's RhinoCommon, written from the plug-in's calls: points, curves, surfaces,
// breps, mass properties and the point search tree.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        /// <summary>
        /// Rhino gives a quicker, looser box when accurate is false, but every override in this
        /// stub ignores the flag and computes the same box either way.
        /// </summary>
        public abstract BoundingBox GetBoundingBox(bool accurate);
    }

    public class Point : GeometryBase
    {
        public Point3d Location;
        public Point(Point3d location) { Location = location; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
    }

    public abstract class Curve : GeometryBase
    {
        public abstract Point3d PointAt(double t);
        public abstract bool ClosestPoint(Point3d testPoint, out double t);
        /// <summary>Parameters that split the curve into segmentCount pieces of equal length.</summary>
        public abstract double[] DivideByCount(int segmentCount, bool includeEnds);
    }

    /// <summary>A curve through points joined by straight segments; parameter i is point i.</summary>
    public class PolylineCurve : Curve
    {
        readonly Point3d[] pts;
        public PolylineCurve(IEnumerable<Point3d> points) { pts = points.ToArray(); }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(pts);
        public override Point3d PointAt(double t)
        {
            int i = Math.Max(0, Math.Min(pts.Length - 2, (int)Math.Floor(t)));
            return pts[i] + (pts[i + 1] - pts[i]) * (t - i);
        }
        public override bool ClosestPoint(Point3d p, out double t)
        {
            t = 0;
            if (pts.Length < 2) return false;
            double best = double.MaxValue;
            for (int i = 0; i + 1 < pts.Length; i++)
            {
                var d = pts[i + 1] - pts[i];
                double s = d * d > 0 ? Math.Max(0, Math.Min(1, (p - pts[i]) * d / (d * d))) : 0;
                double dist = (pts[i] + d * s).DistanceTo(p);
                if (dist < best) { best = dist; t = i + s; }
            }
            return true;
        }
        public override double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1 || pts.Length < 2) return null;
            var acc = new double[pts.Length];
            for (int i = 1; i < pts.Length; i++) acc[i] = acc[i - 1] + pts[i].DistanceTo(pts[i - 1]);
            double total = acc[pts.Length - 1];
            if (total <= 0) return null;
            var res = new List<double>();
            int seg = 0;
            for (int k = includeEnds ? 0 : 1; k <= (includeEnds ? segmentCount : segmentCount - 1); k++)
            {
                double s = total * k / segmentCount;
                while (seg < pts.Length - 2 && acc[seg + 1] < s) seg++;
                double len = acc[seg + 1] - acc[seg];
                res.Add(seg + (len > 0 ? Math.Min(1, (s - acc[seg]) / len) : 0));
            }
            return res.ToArray();
        }
    }

    public abstract class Surface : GeometryBase
    {
        public abstract Interval Domain(int direction);
        public abstract Point3d PointAt(double u, double v);
        public abstract Vector3d NormalAt(double u, double v);
        public abstract bool GetSurfaceSize(out double width, out double height);
        /// <summary>
        /// This stub bounds only the four corner points of the domain, which encloses a plane but
        /// not a curved surface, unlike Rhino, which bounds the whole surface.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            Interval u = Domain(0), v = Domain(1);
            return new BoundingBox(new[] { PointAt(u.T0, v.T0), PointAt(u.T1, v.T0), PointAt(u.T1, v.T1), PointAt(u.T0, v.T1) });
        }
    }

    /// <summary>The part of a plane between two intervals of its x and y axes.</summary>
    public class PlaneSurface : Surface
    {
        readonly Plane plane;
        readonly Interval x, y;
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) { this.plane = plane; x = xExtents; y = yExtents; }
        public override Interval Domain(int direction) => direction == 0 ? x : y;
        public override Point3d PointAt(double u, double v) => plane.PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) => plane.ZAxis;
        public override bool GetSurfaceSize(out double width, out double height)
        {
            width = Math.Abs(x.Length); height = Math.Abs(y.Length);
            return true;
        }
    }

    public enum IsoStatus { West, South, East, North }

    public class BrepTrim
    {
        public IsoStatus IsoStatus { get; }
        internal BrepTrim(IsoStatus s) { IsoStatus = s; }
    }

    public class BrepLoop
    {
        public IReadOnlyList<BrepTrim> Trims { get; }
        internal BrepLoop(IReadOnlyList<BrepTrim> trims) { Trims = trims; }
    }

    /// <summary>An untrimmed face: the whole of its underlying surface, bounded by one loop of
    /// four trims on the sides of the domain.</summary>
    public class BrepFace : Surface
    {
        readonly Surface srf;
        public IReadOnlyList<BrepLoop> Loops { get; }
        internal BrepFace(Surface s)
        {
            srf = s;
            Loops = new[] { new BrepLoop(new[] { IsoStatus.South, IsoStatus.East, IsoStatus.North, IsoStatus.West }
                                                .Select(i => new BrepTrim(i)).ToArray()) };
        }
        public override Interval Domain(int direction) => srf.Domain(direction);
        public override Point3d PointAt(double u, double v) => srf.PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) => srf.NormalAt(u, v);
        public override bool GetSurfaceSize(out double width, out double height) => srf.GetSurfaceSize(out width, out height);
    }

    public class Brep : GeometryBase
    {
        readonly List<BrepFace> faces = new List<BrepFace>();
        public IReadOnlyList<BrepFace> Faces => faces;

        public static Brep CreateFromSurface(Surface surface)
        {
            var b = new Brep();
            b.faces.Add(new BrepFace(surface));
            return b;
        }

        /// <summary>A closed box of six plane faces, each with its normal pointing out. Every face
        /// spans positive axis directions from a corner, so faces that meet along an edge give the
        /// same points there.</summary>
        public static Brep CreateFromBox(BoundingBox box)
        {
            Point3d lo = box.Min, hi = box.Max;
            var ex = new Vector3d(1, 0, 0); var ey = new Vector3d(0, 1, 0); var ez = new Vector3d(0, 0, 1);
            double dx = hi.X - lo.X, dy = hi.Y - lo.Y, dz = hi.Z - lo.Z;
            var b = new Brep();
            void Face(Point3d o, Vector3d u, double lu, Vector3d v, double lv)
                => b.faces.Add(new BrepFace(new PlaneSurface(new Plane(o, u, v), new Interval(0, lu), new Interval(0, lv))));
            Face(lo, ey, dy, ex, dx);                               // bottom, normal -Z
            Face(new Point3d(lo.X, lo.Y, hi.Z), ex, dx, ey, dy);    // top, +Z
            Face(lo, ex, dx, ez, dz);                               // front, -Y
            Face(new Point3d(lo.X, hi.Y, lo.Z), ez, dz, ex, dx);    // back, +Y
            Face(lo, ez, dz, ey, dy);                               // left, -X
            Face(new Point3d(hi.X, lo.Y, lo.Z), ey, dy, ez, dz);    // right, +X
            return b;
        }

        public double GetArea() => faces.Sum(f => { f.GetSurfaceSize(out var w, out var h); return w * h; });
        public override BoundingBox GetBoundingBox(bool accurate)
            => new BoundingBox(faces.SelectMany(f => { var bb = f.GetBoundingBox(accurate); return new[] { bb.Min, bb.Max }; }));
    }

    public class MeshingParameters
    {
        /// <summary>Longest edge allowed; 0 lets the mesher pick a size from the object's extent.</summary>
        public double MaximumEdgeLength { get; set; }
        public double MinimumEdgeLength { get; set; }
        public double GridAspectRatio { get; set; }
        public bool SimplePlanes { get; set; }
        public bool JaggedSeams { get; set; }
        /// <summary>
        /// In this stub the preset is a new object with every setting left at zero or false, unlike
        /// Rhino's, which sets its own values for several of these.
        /// </summary>
        public static MeshingParameters QualityRenderMesh => new MeshingParameters();
    }

    public class AreaMassProperties
    {
        public double Area { get; private set; }
        /// <summary>
        /// Rhino's result also carries centroid and moments. This stub fills only Area, as
        /// VolumeMassProperties fills only Volume.
        /// </summary>
        public static AreaMassProperties Compute(Mesh mesh)
        {
            if (mesh == null || mesh.Faces.Count == 0) return null;
            double a = 0;
            foreach (var (p, q, r) in mesh.Triangles())
                a += Vector3d.CrossProduct(q - p, r - p).Length / 2;
            return new AreaMassProperties { Area = a };
        }
    }

    public class VolumeMassProperties
    {
        public double Volume { get; private set; }
        public static VolumeMassProperties Compute(Mesh mesh)
            => mesh == null || mesh.Faces.Count == 0 ? null : new VolumeMassProperties { Volume = mesh.Volume() };
    }

    public static class RTree
    {
        /// <summary>For each needle in order, the indices of its `amount` nearest points, nearest
        /// first; searched in a k-d tree over the points.</summary>
        public static IEnumerable<int[]> Point3dKNeighbors(IEnumerable<Point3d> hayPoints, IEnumerable<Point3d> needlePts, int amount)
        {
            var hay = hayPoints.ToArray();
            var needles = needlePts.ToArray();
            var order = Enumerable.Range(0, hay.Length).ToArray();
            var axis = new int[hay.Length];
            double Coord(Point3d p, int a) => a == 0 ? p.X : (a == 1 ? p.Y : p.Z);
            void Build(int lo, int hi)
            {
                if (hi - lo < 1) return;
                var bb = new BoundingBox(Enumerable.Range(lo, hi - lo).Select(i => hay[order[i]]));
                var d = bb.Diagonal;
                int a = d.X >= d.Y && d.X >= d.Z ? 0 : (d.Y >= d.Z ? 1 : 2);
                var seg = order.Skip(lo).Take(hi - lo).ToArray();
                Array.Sort(seg.Select(i => Coord(hay[i], a)).ToArray(), seg);
                Array.Copy(seg, 0, order, lo, seg.Length);
                int mid = (lo + hi) / 2;
                axis[mid] = a;
                Build(lo, mid); Build(mid + 1, hi);
            }
            Build(0, hay.Length);
            int k = Math.Min(amount, hay.Length);
            var result = new int[needles.Length][];
            Parallel.For(0, needles.Length, n =>
            {
                var q = needles[n];
                var bestI = new int[k]; var bestD = new double[k];
                int found = 0;
                void Search(int lo, int hi)
                {
                    if (hi - lo < 1) return;
                    int mid = (lo + hi) / 2, a = axis[mid];
                    var p = hay[order[mid]];
                    double d = (p - q) * (p - q);
                    if (found < k || d < bestD[found - 1])
                    {
                        int j = found < k ? found++ : k - 1;
                        while (j > 0 && bestD[j - 1] > d) { bestD[j] = bestD[j - 1]; bestI[j] = bestI[j - 1]; j--; }
                        bestD[j] = d; bestI[j] = order[mid];
                    }
                    double diff = Coord(q, a) - Coord(p, a);
                    bool left = diff < 0;
                    if (left) Search(lo, mid); else Search(mid + 1, hi);
                    if (found < k || diff * diff < bestD[found - 1])
                    { if (left) Search(mid + 1, hi); else Search(lo, mid); }
                }
                Search(0, hay.Length);
                result[n] = bestI;
            });
            return result;
        }
    }
}
