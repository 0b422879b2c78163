// Stand-in for Rhino's RhinoCommon, written from the plug-in's calls: the spatial index a mesh
// keeps over its faces (a bounding-volume tree of triangles) and the mesh intersections.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>Bounding-volume tree over the mesh's triangles (a quad gives two). Built once,
    /// read-only afterwards, so parallel queries are safe.</summary>
    internal sealed class MeshIndex
    {
        readonly Point3d[] a, b, c;      // triangle corners
        readonly int[] face, half;       // face index; 0 = (A, B, C), 1 = (A, C, D)
        readonly int[] tri;              // triangle order, leaves hold ranges of it
        // Nodes: box, children (-1 for a leaf) and the leaf's range of tri.
        readonly List<BoundingBox> box = new List<BoundingBox>();
        readonly List<int> left = new List<int>(), right = new List<int>(), first = new List<int>(), count = new List<int>();

        public MeshIndex(Mesh m)
        {
            var v = m.Vertices.ToPoint3dArray();
            var ta = new List<Point3d>(); var tb = new List<Point3d>(); var tc = new List<Point3d>();
            var tf = new List<int>(); var th = new List<int>();
            for (int f = 0; f < m.Faces.Count; f++)
            {
                var q = m.Faces[f];
                ta.Add(v[q.A]); tb.Add(v[q.B]); tc.Add(v[q.C]); tf.Add(f); th.Add(0);
                if (q.IsQuad) { ta.Add(v[q.A]); tb.Add(v[q.C]); tc.Add(v[q.D]); tf.Add(f); th.Add(1); }
            }
            a = ta.ToArray(); b = tb.ToArray(); c = tc.ToArray(); face = tf.ToArray(); half = th.ToArray();
            tri = Enumerable.Range(0, a.Length).ToArray();
            var cen = tri.Select(i => (Vector3d)(a[i] + b[i] + c[i]) * (1.0 / 3)).ToArray();
            Build(0, tri.Length, cen);
        }

        int Build(int start, int n, Vector3d[] cen)
        {
            var bb = new BoundingBox(Enumerable.Range(start, n).SelectMany(i => new[] { a[tri[i]], b[tri[i]], c[tri[i]] }));
            int id = box.Count;
            box.Add(bb); left.Add(-1); right.Add(-1); first.Add(start); count.Add(n);
            if (n <= 4) return id;
            var d = bb.Diagonal;
            int axis = d.X >= d.Y && d.X >= d.Z ? 0 : (d.Y >= d.Z ? 1 : 2);
            var seg = tri.Skip(start).Take(n).ToArray();
            Array.Sort(seg.Select(i => axis == 0 ? cen[i].X : axis == 1 ? cen[i].Y : cen[i].Z).ToArray(), seg);
            Array.Copy(seg, 0, tri, start, n);
            int l = Build(start, n / 2, cen), r = Build(start + n / 2, n - n / 2, cen);
            left[id] = l; right[id] = r;
            return id;
        }

        static double BoxDist2(BoundingBox bb, Point3d p)
        {
            double dx = Math.Max(0, Math.Max(bb.Min.X - p.X, p.X - bb.Max.X));
            double dy = Math.Max(0, Math.Max(bb.Min.Y - p.Y, p.Y - bb.Max.Y));
            double dz = Math.Max(0, Math.Max(bb.Min.Z - p.Z, p.Z - bb.Max.Z));
            return dx * dx + dy * dy + dz * dz;
        }

        // Closest point of a triangle to p, with its barycentric weights of a, b, c.
        static (double, double, double) ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) return (1, 0, 0);
            Vector3d bp = p - b; double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) return (0, 1, 0);
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) { double t = d1 / (d1 - d3); return (1 - t, t, 0); }
            Vector3d cp = p - c; double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) return (0, 0, 1);
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) { double t = d2 / (d2 - d6); return (1 - t, 0, t); }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) { double t = (d4 - d3) / ((d4 - d3) + (d5 - d6)); return (0, 1 - t, t); }
            double den = 1 / (va + vb + vc);
            double v = vb * den, w = vc * den;
            if (double.IsNaN(v) || double.IsNaN(w)) return (1, 0, 0);   // degenerate triangle
            return (1 - v - w, v, w);
        }

        public MeshPoint Closest(Point3d p, double maxDistance)
        {
            double best = maxDistance * maxDistance;
            int bestT = -1; (double, double, double) bw = default; Point3d bestQ = default;
            var stack = new int[64];
            int top = 0;
            stack[top++] = 0;
            while (top > 0)
            {
                int n = stack[--top];
                if (BoxDist2(box[n], p) > best) continue;
                if (left[n] < 0)
                {
                    for (int k = first[n]; k < first[n] + count[n]; k++)
                    {
                        int t = tri[k];
                        var w = ClosestOnTriangle(p, a[t], b[t], c[t]);
                        var q = new Point3d(a[t].X * w.Item1 + b[t].X * w.Item2 + c[t].X * w.Item3,
                                            a[t].Y * w.Item1 + b[t].Y * w.Item2 + c[t].Y * w.Item3,
                                            a[t].Z * w.Item1 + b[t].Z * w.Item2 + c[t].Z * w.Item3);
                        double d = (q - p) * (q - p);
                        if (d <= best) { best = d; bestT = t; bw = w; bestQ = q; }
                    }
                    continue;
                }
                // The nearer child is searched first so the bound tightens early.
                bool leftFirst = BoxDist2(box[left[n]], p) <= BoxDist2(box[right[n]], p);
                stack[top++] = leftFirst ? right[n] : left[n];
                stack[top++] = leftFirst ? left[n] : right[n];
            }
            if (bestT < 0) return null;
            var (wa, wb, wc) = bw;
            var T = half[bestT] == 0 ? new[] { wa, wb, wc, 0 } : new[] { wa, 0, wb, wc };
            return new MeshPoint { Point = bestQ, FaceIndex = face[bestT], T = T };
        }

        static bool HitsBox(BoundingBox bb, Point3d o, Vector3d d, double tMin, double tMax)
            => Slab(bb.Min.X, bb.Max.X, o.X, d.X, ref tMin, ref tMax) && Slab(bb.Min.Y, bb.Max.Y, o.Y, d.Y, ref tMin, ref tMax)
            && Slab(bb.Min.Z, bb.Max.Z, o.Z, d.Z, ref tMin, ref tMax);

        static bool Slab(double lo, double hi, double o, double d, ref double tMin, ref double tMax)
        {
            if (d == 0) return o >= lo && o <= hi;
            double t0 = (lo - o) / d, t1 = (hi - o) / d;
            if (t0 > t1) { double s = t0; t0 = t1; t1 = s; }
            tMin = Math.Max(tMin, t0); tMax = Math.Min(tMax, t1);
            return tMin <= tMax * (1 + 1e-12) + 1e-12;
        }

        /// <summary>Every crossing of o + t·d with t in [tMin, tMax], as (t, face), edges included.
        /// With nearestOnly, parts beyond the nearest crossing past tMin are not searched.</summary>
        public List<(double t, int face)> Hits(Point3d o, Vector3d d, double tMin, double tMax, bool nearestOnly = false)
        {
            var res = new List<(double, int)>();
            var stack = new int[64];
            int top = 0;
            stack[top++] = 0;
            while (top > 0)
            {
                int n = stack[--top];
                if (!HitsBox(box[n], o, d, tMin, tMax)) continue;
                if (left[n] >= 0) { stack[top++] = left[n]; stack[top++] = right[n]; continue; }
                for (int k = first[n]; k < first[n] + count[n]; k++)
                {
                    int t = tri[k];
                    // Möller–Trumbore, with a small tolerance so that a crossing on an edge counts.
                    Vector3d e1 = b[t] - a[t], e2 = c[t] - a[t], pv = Vector3d.CrossProduct(d, e2);
                    double det = e1 * pv;
                    if (Math.Abs(det) < 1e-300) continue;
                    Vector3d tv = o - a[t];
                    double u = tv * pv / det;
                    if (u < -1e-12 || u > 1 + 1e-12) continue;
                    Vector3d qv = Vector3d.CrossProduct(tv, e1);
                    double v = d * qv / det;
                    if (v < -1e-12 || u + v > 1 + 1e-12) continue;
                    double s = e2 * qv / det;
                    if (s < tMin || s > tMax) continue;
                    res.Add((s, face[t]));
                    if (nearestOnly && s > tMin) tMax = s;
                }
            }
            res.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            return res;
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>Points where the segment crosses the mesh, in order along it; a crossing on a
        /// shared edge is given once.</summary>
        public static Point3d[] MeshLine(Mesh mesh, Line line, out int[] faceIds)
        {
            var d = line.To - line.From;
            var hits = mesh.Faces.Count == 0 ? new List<(double t, int face)>() : mesh.Index.Hits(line.From, d, 0, 1);
            double tol = 1e-12 * Math.Max(1, d.Length);
            hits = hits.Where((h, i) => i == 0 || (h.t - hits[i - 1].t) * d.Length > tol).ToList();
            faceIds = hits.Select(h => h.face).ToArray();
            return hits.Select(h => line.From + d * h.t).ToArray();
        }

        public static double MeshRay(Mesh mesh, Ray3d ray) => MeshRay(mesh, ray, out _);

        /// <summary>The ray parameter of the first hit in front of the ray's start (the distance
        /// for a unit direction) and the face hit; negative when nothing is hit.</summary>
        public static double MeshRay(Mesh mesh, Ray3d ray, out int[] meshFaceIndices)
        {
            meshFaceIndices = new int[0];
            if (mesh.Faces.Count == 0) return -1;
            var hit = mesh.Index.Hits(ray.Position, ray.Direction, 0, double.MaxValue, true).FirstOrDefault(h => h.t > 0);
            if (hit.t <= 0) return -1;
            meshFaceIndices = new[] { hit.face };
            return hit.t;
        }
    }
}
