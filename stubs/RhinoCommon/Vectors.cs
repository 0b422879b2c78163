// Stand-in for Rhino's RhinoCommon, written from the plug-in's calls: points, vectors, planes and
// the small value types that the geometry classes use.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        /// <summary>Marks a point that holds no value yet.</summary>
        public static Point3d Unset => new Point3d(-1.23432101234321e+308, -1.23432101234321e+308, -1.23432101234321e+308);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Point3d p, double s) => new Point3d(p.X * s, p.Y * s, p.Z * s);
        public static Point3d operator /(Point3d p, double s) => new Point3d(p.X / s, p.Y / s, p.Z / s);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
    }

    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Vector3d v) { X = v.X; Y = v.Y; Z = v.Z; }
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        /// <summary>Scales to length 1; a zero vector stays as it is and gives false.</summary>
        public bool Unitize()
        {
            double l = Length;
            if (!(l > 0) || double.IsInfinity(l)) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b)
            => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => a * s;
        /// <summary>Dot product.</summary>
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    }

    public struct Interval
    {
        public double T0, T1;
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double Length => T1 - T0;
        /// <summary>Maps a normalized parameter (0 at T0, 1 at T1) into the interval.</summary>
        public double ParameterAt(double normalized) => T0 + (T1 - T0) * normalized;
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(IEnumerable<Point3d> points)
        {
            Min = new Point3d(double.MaxValue, double.MaxValue, double.MaxValue);
            Max = new Point3d(double.MinValue, double.MinValue, double.MinValue);
            foreach (var p in points)
            {
                Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
                Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
            }
        }
        public Vector3d Diagonal => Max.X < Min.X ? Vector3d.Zero : Max - Min;
        public void Inflate(double amount)
        {
            Min -= new Vector3d(amount, amount, amount);
            Max += new Vector3d(amount, amount, amount);
        }
    }

    public struct Line
    {
        public Point3d From, To;
        public Line(Point3d from, Point3d to) { From = from; To = to; }
    }

    public struct Ray3d
    {
        public Point3d Position;
        public Vector3d Direction;
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
    }

    public class Polyline : List<Point3d>
    {
        public bool IsClosed => Count > 2 && this[0].DistanceTo(this[Count - 1]) == 0;
        public double Length
        {
            get { double s = 0; for (int i = 1; i < Count; i++) s += this[i - 1].DistanceTo(this[i]); return s; }
        }
    }

    /// <summary>
    /// Rhino's result type also has an Inconclusive value, which this stub lacks, so
    /// FitPlaneToPoints here reports Success for any three or more points, even points on one line.
    /// </summary>
    public enum PlaneFitResult { Success, Failure }

    public struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;

        /// <summary>A plane through origin spanned by x and y; y is made square to x.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            XAxis = xDirection; XAxis.Unitize();
            ZAxis = Vector3d.CrossProduct(XAxis, yDirection); ZAxis.Unitize();
            YAxis = Vector3d.CrossProduct(ZAxis, XAxis);
        }
        public static Plane WorldXY => new Plane(Point3d.Origin, new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public bool ClosestParameter(Point3d p, out double s, out double t)
        {
            var d = p - Origin;
            s = d * XAxis; t = d * YAxis;
            return true;
        }

        /// <summary>Least-squares plane: through the centroid, normal along the direction of least
        /// spread (smallest eigenvector of the covariance).</summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
        {
            plane = WorldXY;
            var pts = points.ToArray();
            if (pts.Length < 3) return PlaneFitResult.Failure;
            var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            var a = new double[3, 3];
            foreach (var p in pts)
            {
                double[] d = { p.X - c.X, p.Y - c.Y, p.Z - c.Z };
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) a[i, j] += d[i] * d[j];
            }
            var e = Jacobi(a, out var val);
            var order = Enumerable.Range(0, 3).OrderByDescending(i => val[i]).ToArray();
            Vector3d Col(int k) => new Vector3d(e[0, k], e[1, k], e[2, k]);
            plane = new Plane(c, Col(order[0]), Col(order[1]));
            return PlaneFitResult.Success;
        }

        // Eigenvectors (columns) and eigenvalues of a symmetric 3×3 matrix by Jacobi rotations.
        static double[,] Jacobi(double[,] a, out double[] values)
        {
            var v = new double[3, 3];
            for (int i = 0; i < 3; i++) v[i, i] = 1;
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
                if (off < 1e-300) break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (a[p, q] == 0) continue;
                        double th = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = Math.Sign(th == 0 ? 1 : th) / (Math.Abs(th) + Math.Sqrt(th * th + 1));
                        double cs = 1 / Math.Sqrt(t * t + 1), sn = t * cs;
                        for (int k = 0; k < 3; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = cs * akp - sn * akq; a[k, q] = sn * akp + cs * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = cs * apk - sn * aqk; a[q, k] = sn * apk + cs * aqk;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = cs * vkp - sn * vkq; v[k, q] = sn * vkp + cs * vkq;
                        }
                    }
            }
            values = new[] { a[0, 0], a[1, 1], a[2, 2] };
            return v;
        }
    }
}
