/*
 * Turns geometry plus a relief field into a displaced mesh. Build picks an edge length, makes a
 * base mesh (a parameter grid for single untrimmed surfaces, otherwise a meshed Brep or a
 * subdivided mesh), evaluates the field and the attractor mask at every vertex, and optionally
 * cuts holes along the iso-line where the height falls below Pierce. It then moves vertices along
 * their normals and, when Thickness is set, closes the result into a solid. The same file supplies
 * the procedural pattern values, the curve-based remap table, Gray-Scott reaction-diffusion on a
 * mesh edge graph, and welding and bowtie splitting used when solidifying.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Point = Rhino.Geometry.Point;

namespace ReliefTexture
{
    public sealed class ApplyOptions
    {
        /// <summary>
        /// Multiplies the field height to give the displacement distance along the normal.
        /// </summary>
        public double Depth = 1.0;
        /// <summary>
        /// Target base-mesh edge length; 0 or less lets AutoEdge derive it from the field's feature
        /// size.
        /// </summary>
        public double Detail = 0.0;
        /// <summary>
        /// Holes are cut where height &lt; Pierce × mask; 0 disables cutting.
        /// </summary>
        public double Pierce = 0.0;
        /// <summary>
        /// Offset of the back face behind the original surface; 0 leaves an open surface.
        /// </summary>
        public double Thickness = 0.0;
        /// <summary>
        /// Width over which the relief fades out toward the surface border. It needs border
        /// distances, so it only acts on grid-meshed surfaces.
        /// </summary>
        public double Fade = 0.0;
        /// <summary>
        /// Distance in the cut function G over which the rim around holes falls off.
        /// </summary>
        public double RimWidth = 0.1;
        /// <summary>
        /// Extra displacement added at hole edges; only used when Pierce &gt; 0.
        /// </summary>
        public double Rim;
        /// <summary>
        /// Falloff distance of the attractor mask in model units.
        /// </summary>
        public double Radius = 20.0;
        /// <summary>
        /// Samples the field in surface-parameter space scaled to model units instead of world
        /// space. It only applies to grid meshes and to fields that are not world-only.
        /// </summary>
        public bool UV;
        public bool Invert;
        public List<GeometryBase> Attractors = new List<GeometryBase>();
    }

    /// <summary>Equality comparer for 64-bit edge keys, with a bit-mixing hash.</summary>
    internal sealed class EdgeKey : IEqualityComparer<long>
    {
        public static readonly EdgeKey Cmp = new EdgeKey();
        public bool Equals(long a, long b) => a == b;
        public int GetHashCode(long x)
        {
            unchecked
            {
                // A 64-bit mix-and-multiply finalizer so that keys differing only in low bits
                // (neighbouring vertex indices) spread across hash buckets.
                ulong v = (ulong)x; v = (v ^ (v >> 30)) * 0xbf58476d1ce4e5b9UL;
                v = (v ^ (v >> 27)) * 0x94d049bb133111ebUL; v ^= v >> 31;
                return (int)v;
            }
        }
    }

    public static class Relief
    {
        /// <summary>
        /// Ordered to match the pattern indices in PatternValue: indices 0 to 5 have their own
        /// cases, and the last name (index 6) falls to the default branch.
        /// </summary>
        public static readonly string[] Patterns = { "Voronoi Ridges", "Voronoi Cells", "Fractal",
            "Ridged Fractal", "Organic", "Fractal Voronoi", "Ribs" };

        internal static double Smooth(double e0, double e1, double x)
        {
            // Clamped smoothstep. Example: Smooth(0, 2, 1) gives t = 0.5 and returns 0.5. Values
            // at or below e0 give 0, and values at or above e1 give 1.
            var t = Math.Max(0, Math.Min(1, (x - e0) / (e1 - e0)));
            return t * t * (3 - 2 * t);
        }

        static double Walls(Noise n, Point3d q, double w)
        {
            n.Worley(q, out var d1, out var d2);
            // F2 − F1 is near 0 on the boundary between two Worley cells, so this returns 1 on
            // those walls and falls to 0 at a distance w inside a cell. Example: w = 0.1 and F2 −
            // F1 = 0.05 give 0.5.
            return 1 - Smooth(0, w, d2 - d1);
        }

        public static double PatternValue(Noise n, Point3d p, int pattern, double scale,
            double width, int octaves, double warp)
        {
            // Dividing by scale makes one noise cell span scale model units.
            var q = new Point3d(p.X / scale, p.Y / scale, p.Z / scale);
            var w = Math.Max(width, 0.001);
            // Domain warping: the lookup point is shifted by a vector of 2-octave fBm values. Each
            // component is sampled at a different fixed offset so the three components are not
            // equal.
            if (warp > 0)
                q += warp * new Vector3d(n.Fbm(q, 2),
                                         n.Fbm(q + new Vector3d(5.2, 1.3, 7.1), 2),
                                         n.Fbm(q + new Vector3d(9.7, 3.1, 2.4), 2));
            switch (pattern)
            {
                case 0: return Walls(n, q, w);
                case 1:
                    n.Worley(q, out var f0, out var f1);
                    // The inverse of the walls: 0 on cell borders, rising to 1 inside a cell over
                    // twice the width. The square root lifts the shoulders into flatter, rounder
                    // cells.
                    return Math.Sqrt(Smooth(0, 2 * w, f1 - f0));
                // fBm is centred on 0.5 and stretched by 0.7, then clamped into 0..1.
                case 2: return Math.Max(0, Math.Min(1, 0.5 + 0.7 * n.Fbm(q, octaves)));
                case 3: return n.Ridged(q, octaves);
                // A second layer of walls at 3.1× frequency, slightly wider and scaled to 0.55,
                // adds finer cracks under the main walls. The max keeps whichever layer is higher.
                case 4: return Math.Max(Walls(n, q, w),
                                        0.55 * Walls(n, q * 3.1 + new Vector3d(17, 5, 11), w * 1.4));
                case 5:
                    double sum = 0, amp = 1, norm = 0;
                    // At least one octave is always run, so norm cannot stay 0. Each octave
                    // doubles the frequency and adds a fixed offset, so its cells do not line up
                    // with the previous ones.
                    for (int i = 0; i < Math.Max(1, octaves); i++)
                    {
                        sum += amp * Walls(n, q, w);
                        norm += amp;
                        amp *= 0.5;
                        q = q * 2 + new Vector3d(3.7, 8.1, 1.9);
                    }
                    return sum / norm;
                default:
                    // Cosine ribs along the scaled X axis. The exponent goes from 0.5 when width ≥
                    // 1 (broad ribs) to about 4.5 at the minimum width (thin ridges). Example: w =
                    // 0.5 gives an exponent of 2.5.
                    return Math.Pow(0.5 + 0.5 * Math.Cos(2 * Math.PI * q.X),
                                    0.5 + (1 - Math.Min(w, 1)) * 4);
            }
        }

        // ---------- Base meshes -------------------------------------------

        internal static Mesh Grid(Surface s, double edge, out Vector3d[] normals,
            out Point3d[] uvPts, out double[] border)
        {
            // uvPts and border use the surface's measured size, so parameter space is expressed in
            // approximate model units.
            s.GetSurfaceSize(out var w, out var h);
            // Segment counts are clamped to 2..3000 per direction. Example: width 100 with edge
            // 0.3 gives ceil(333.3) = 334 segments.
            int nu = Math.Max(2, Math.Min(3000, (int)Math.Ceiling(w / edge)));
            int nv = Math.Max(2, Math.Min(3000, (int)Math.Ceiling(h / edge)));
            var du = s.Domain(0); var dv = s.Domain(1);
            int n = (nu + 1) * (nv + 1);
            var m = new Mesh();
            normals = new Vector3d[n]; uvPts = new Point3d[n]; border = new double[n];
            for (int j = 0; j <= nv; j++)
                for (int i = 0; i <= nu; i++)
                {
                    double u = (double)i / nu, v = (double)j / nv;
                    double pu = du.ParameterAt(u), pv = dv.ParameterAt(v);
                    int k = m.Vertices.Add(s.PointAt(pu, pv));
                    normals[k] = s.NormalAt(pu, pv);
                    uvPts[k] = new Point3d(u * w, v * h, 0);
                    // Distance to the nearest edge of the parameter rectangle, in model units.
                    // Build's Fade uses it.
                    border[k] = Math.Min(Math.Min(u, 1 - u) * w, Math.Min(v, 1 - v) * h);
                }
            // Winding check at the first grid cell: if the grid's own normal points away from the
            // surface normal, faces are added in reverse order so that face normals match the
            // surface.
            var e1 = m.Vertices[1] - m.Vertices[0];
            var e2 = m.Vertices[nu + 1] - m.Vertices[0];
            bool flip = Vector3d.CrossProduct(new Vector3d(e1), new Vector3d(e2)) * normals[0] < 0;
            for (int j = 0; j < nv; j++)
                for (int i = 0; i < nu; i++)
                {
                    // a is the lower-left corner of the cell, b the next one along u, c diagonally
                    // above, and d directly above.
                    int a = j * (nu + 1) + i, b = a + 1, c = a + nu + 2, d = a + nu + 1;
                    if (flip) m.Faces.AddFace(a, d, c, b); else m.Faces.AddFace(a, b, c, d);
                }
            return m;
        }

        // Split each triangle into four until the mean edge length is <= edge
        // or the face budget would be exceeded.
        static Mesh Refine(Mesh src, double edge, int maxFaces)
        {
            var m = src.DuplicateMesh();
            m.Faces.ConvertQuadsToTriangles();
            while (true)
            {
                int faces = m.Faces.Count;
                double sum = 0; int cnt = 0;
                foreach (var f in m.Faces)
                {
                    sum += m.Vertices[f.A].DistanceTo(m.Vertices[f.B])
                         + m.Vertices[f.B].DistanceTo(m.Vertices[f.C])
                         + m.Vertices[f.C].DistanceTo(m.Vertices[f.A]);
                    cnt += 3;
                }
                // Stops on an empty mesh, when the mean edge (each shared edge counted once per
                // face) reaches the target, or when one more split would push the face count past
                // maxFaces.
                if (cnt == 0 || sum / cnt <= edge || faces * 4 > maxFaces) return m;
                var nm = new Mesh();
                foreach (var p in m.Vertices) nm.Vertices.Add(p);
                var mids = new Dictionary<long, int>(EdgeKey.Cmp);
                int Mid(int a, int b)
                {
                    // The key stores the smaller index in the high 32 bits, so both faces that
                    // share an edge get the same midpoint vertex and no cracks open.
                    long k = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    if (!mids.TryGetValue(k, out int i))
                    {
                        var p = m.Vertices[a]; var q = m.Vertices[b];
                        i = nm.Vertices.Add((p.X + q.X) / 2, (p.Y + q.Y) / 2, (p.Z + q.Z) / 2);
                        mids[k] = i;
                    }
                    return i;
                }
                foreach (var f in m.Faces)
                {
                    int ab = Mid(f.A, f.B), bc = Mid(f.B, f.C), ca = Mid(f.C, f.A);
                    nm.Faces.AddFace(f.A, ab, ca);
                    nm.Faces.AddFace(ab, f.B, bc);
                    nm.Faces.AddFace(ca, bc, f.C);
                    nm.Faces.AddFace(ab, bc, ca);
                }
                m = nm;
            }
        }

        // ---------- Remap profile ----------------------------------------

        internal static double[] ProfileLut(Curve c)
        {
            // Returning null means no remapping; Remap then passes heights through unchanged.
            if (c == null) return null;
            var bb = c.GetBoundingBox(true);
            double dx = bb.Max.X - bb.Min.X, dy = bb.Max.Y - bb.Min.Y;
            // The curve is split into 1024 segments by length; a straight horizontal or vertical
            // curve gives dx or dy of 0 and is rejected.
            var t = c.DivideByCount(1024, true);
            if (dx <= 0 || dy <= 0 || t == null) return null;
            // Points are normalized into the unit square of the bounding box and sorted by x, so a
            // curve drawn right-to-left works the same as left-to-right.
            var pts = t.Select(p => c.PointAt(p))
                       .Select(p => ((p.X - bb.Min.X) / dx, (p.Y - bb.Min.Y) / dy))
                       .OrderBy(p => p.Item1).ToArray();
            var lut = new double[256];
            int k = 0;
            for (int i = 0; i < 256; i++)
            {
                double x = i / 255.0;
                while (k < pts.Length - 2 && pts[k + 1].Item1 < x) k++;
                var (x0, y0) = pts[k];
                var (x1, y1) = pts[k + 1];
                // A segment of zero x-width, as from a vertical step, takes its left y value
                // instead of dividing by zero.
                lut[i] = x1 > x0 ? y0 + (y1 - y0) * Math.Max(0, Math.Min(1, (x - x0) / (x1 - x0))) : y0;
            }
            return lut;
        }

        internal static double Remap(double[] lut, double h)
        {
            if (lut == null) return h;
            double f = Math.Max(0, Math.Min(1, h)) * 255;
            // The index is capped at 254 so that i + 1 is in range. Example: h = 1 gives f = 255
            // and i = 254, with fraction 1, so the result is lut[255]. h = 0.5 lands halfway
            // between lut[127] and lut[128].
            int i = Math.Min(254, (int)f);
            return lut[i] + (lut[i + 1] - lut[i]) * (f - i);
        }

        static Point3d Lerp(Point3d a, Point3d b, double t) => a + (b - a) * t;

        // ---------- Public entry point -----------------------------------

        internal static double Area(GeometryBase geo)
        {
            // A surface's area is estimated as width × height of its size, not integrated; other
            // geometry types give 0.
            if (geo is Surface s) { s.GetSurfaceSize(out var w, out var h); return w * h; }
            if (geo is Brep b) return b.GetArea();
            if (geo is Mesh m) return AreaMassProperties.Compute(m)?.Area ?? 0;
            return 0;
        }

        internal static double AutoEdge(GeometryBase geo, double feature,
            out string note, double budget = 1.5e6)
        {
            note = null;
            // Three edges per feature. Example: feature 0.3 gives e = 0.1.
            double e = Math.Max(feature, 1e-6) / 3.0;
            double area = Area(geo);
            // k estimates vertices per area / e². It is 1 for grid-meshed single untrimmed
            // surfaces and 2.5 for triangle meshing of other shapes.
            double k = (geo is Surface || (geo is Brep b && b.Faces.Count == 1 && Untrimmed(b.Faces[0]))) ? 1.0 : 2.5;
            // Example: an untrimmed surface of area 40,000 with e = 0.1 estimates 4 M vertices,
            // over the 1.5 M budget, so e is raised to √(40000/1.5e6) ≈ 0.163.
            if (area > 0 && k * area / (e * e) > budget)
            {
                double limited = Math.Sqrt(k * area / budget);
                note = $"Detail auto limité à {limited:0.###} " +
                       $"(budget ~{budget / 1e6:0.#} M sommets) : régler Detail pour plus de finesse";
                e = limited;
            }
            return e;
        }

        static bool Untrimmed(BrepFace f)
        {
            // Untrimmed means one loop whose trims all lie on the four iso-sides, so the face
            // boundary is its whole parameter rectangle and a grid covers it exactly.
            if (f.Loops.Count != 1) return false;
            foreach (var t in f.Loops[0].Trims)
                if (t.IsoStatus != IsoStatus.West && t.IsoStatus != IsoStatus.East
                    && t.IsoStatus != IsoStatus.North && t.IsoStatus != IsoStatus.South)
                    return false;
            return true;
        }

        internal static Mesh BaseMesh(GeometryBase geo, double edge, out Vector3d[] normals,
            out Point3d[] uvPts, out double[] border, out string error)
        {
            normals = null; uvPts = null; border = null; error = null;
            Surface srf = geo as Surface;
            if (srf == null && geo is Brep b1 && b1.Faces.Count == 1 && Untrimmed(b1.Faces[0]))
                srf = b1.Faces[0];
            // Only the grid path fills uvPts and border. The Brep and mesh paths return them as
            // null, so UV sampling and Fade are unavailable there.
            if (srf != null) return Grid(srf, edge, out normals, out uvPts, out border);

            Mesh m;
            if (geo is Brep b)
            {
                var mp = new MeshingParameters { MaximumEdgeLength = edge, MinimumEdgeLength = 0,
                    GridAspectRatio = 1, SimplePlanes = false, JaggedSeams = false };
                m = new Mesh();
                foreach (var part in Mesh.CreateFromBrep(b, mp) ?? new Mesh[0]) m.Append(part);
            }
            else if (geo is Mesh gm) m = Refine(gm, edge, 4_000_000);
            else { error = "Géométrie non supportée (Surface, Brep ou Mesh)"; return null; }

            if (m.Vertices.Count == 0) { error = "Maillage vide"; return null; }
            m.Weld(Math.PI);           // 180° : simple seam restitching
            m.Normals.ComputeNormals();
            // Normals are copied per vertex into plain vectors so that CutAtIso can interpolate
            // them and append new ones.
            normals = m.Normals.Select(v => new Vector3d(v)).ToArray();
            return m;
        }

        internal static Func<Point3d, double> AttractorMask(
            IList<GeometryBase> attractors, double radius, bool invert)
        {
            // Only Point and Curve attractors are used; other geometry types are ignored.
            var pts = attractors.OfType<Point>().Select(p => p.Location).ToArray();
            var crv = attractors.OfType<Curve>().ToArray();
            // With no attractors the mask is uniform: full relief, or none at all when inverted.
            if (pts.Length == 0 && crv.Length == 0) return p => invert ? 0.0 : 1.0;
            return p =>
            {
                double r = double.MaxValue;
                foreach (var a in pts) r = Math.Min(r, a.DistanceTo(p));
                foreach (var c in crv)
                    if (c.ClosestPoint(p, out double t)) r = Math.Min(r, c.PointAt(t).DistanceTo(p));
                // Falls from 1 at an attractor to 0 at the radius and beyond. Example: radius 20
                // and distance 10 give 0.5.
                double m = 1 - Smooth(0, Math.Max(radius, 1e-9), r);
                return invert ? 1 - m : m;
            };
        }

        public static Mesh Build(GeometryBase geo, Field field, ApplyOptions o, out string warning)
        {
            warning = null;
            if (field == null) { warning = "Champ manquant"; return null; }
            // The note from AutoEdge becomes the warning, but the UV message below can replace it.
            double edge = o.Detail > 0 ? o.Detail : AutoEdge(geo, field.Feature, out warning);
            Mesh bm = BaseMesh(geo, edge, out var N, out var uvp, out var border, out string err);
            if (bm == null) { warning = err; return null; }
            int n0 = bm.Vertices.Count;
            const int maxVerts = 6_000_000;
            if (n0 > maxVerts)
            {
                warning = $"Trop de sommets ({n0}) : augmenter Detail";
                return null;
            }

            // S aliases P for world sampling, so appending to P in CutAtIso also extends S. That
            // is why CutAtIso adds to S only when sampling is not in world space.
            bool uv = o.UV && uvp != null && !field.WorldOnly;
            if (o.UV && field.WorldOnly) warning = "UV Map ignoré : ce champ est défini dans l'espace 3D";
            var P = new List<Point3d>(bm.Vertices.ToPoint3dArray());
            var NN = new List<Vector3d>(N);
            var S = uv ? new List<Point3d>(uvp) : P;
            var BD = border != null ? new List<double>(border) : null;

            var value = new double[n0];
            // The field is evaluated once for all vertices, in batch, writing into value.
            field.Eval(S.ToArray(), value);

            var H = new List<double>(value);
            var mask = AttractorMask(o.Attractors, o.Radius, o.Invert);
            var m0 = new double[n0];
            // The mask is always evaluated at world positions, even when the field is sampled in
            // UV space.
            Parallel.For(0, n0, i => m0[i] = mask(P[i]));
            var MK = new List<double>(m0);

            // Pierce holes: G = h - Pierce·mk, kept off exact 0 at the original
            // vertices; faces are then split along the iso-curve g = 0.
            var faces = new List<int[]>(bm.Faces.Count * 2);
            foreach (var f in bm.Faces)
                faces.Add(f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C });

            var G = new List<double>(new double[n0]);
            if (o.Pierce > 0)
            {
                for (int i = 0; i < n0; i++)
                {
                    double v = H[i] - o.Pierce * MK[i];
                    // Nudging near-zero values to 1e-4 ensures no original vertex sits exactly on
                    // the iso-line. Only the cut vertices made in CutAtIso get G = 0.
                    G[i] = Math.Abs(v) < 1e-4 ? 1e-4 : v;
                }
                faces = CutAtIso(faces, P, NN, S, BD, H, MK, G, field, mask,
                                 o.Pierce, !uv);
            }

            var outM = new Mesh();
            Point3d[] back = o.Thickness > 0 ? new Point3d[P.Count] : null;
            bool addRim = o.Pierce > 0 && o.Rim != 0;

            for (int i = 0; i < P.Count; i++)
            {
                // The border fade ramps the relief from 0 at the surface edge to full strength at
                // distance Fade.
                double fade = o.Fade > 0 && BD != null ? Smooth(0, o.Fade, BD[i]) : 1.0;
                double d = o.Depth * H[i] * MK[i] * fade;
                if (addRim)
                    d += o.Rim * (1 - Smooth(0, Math.Max(o.RimWidth, 1e-3), G[i])) * MK[i] * fade;

                outM.Vertices.Add(P[i] + NN[i] * d);
                // The back position is offset from the undisplaced point, so the back face stays
                // smooth.
                if (back != null) back[i] = P[i] - NN[i] * o.Thickness;

                // Preview only: gray shading.
                double level = MK[i] * H[i] + (1 - MK[i]) * 0.6;
                int c = 40 + (int)(215 * Math.Max(0, Math.Min(1, level)));
                outM.VertexColors.Add(Color.FromArgb(c, c, c));
            }
            foreach (var f in faces)
            {
                if (f.Length == 4) outM.Faces.AddFace(f[0], f[1], f[2], f[3]);
                else outM.Faces.AddFace(f[0], f[1], f[2]);
            }

            // Solidify does its own compacting and normal computation.
            if (back != null) return Solidify(outM, back);
            // Compact drops vertices no longer used by any face, such as those inside cut holes.
            outM.Compact();
            outM.Normals.ComputeNormals();
            return outM;
        }

        // Split all faces whose corners straddle g = 0. Exact predicted linear zero,
        // then up to 3 secant corrections for the nonlinear relief surface. Faces
        // without any corner at G > 0 are dropped.
        static List<int[]> CutAtIso(List<int[]> faces, List<Point3d> P, List<Vector3d> N,
            List<Point3d> S, List<double> B, List<double> H, List<double> M, List<double> G,
            Field field, Func<Point3d, double> mask, double pierce, bool worldSample)
        {
            var edgeIdx = new Dictionary<long, int>(EdgeKey.Cmp);
            var ea = new List<int>(); var eb = new List<int>();
            // Each undirected edge gets one index, with endpoints stored smaller first, so faces
            // sharing an edge share its single cut vertex.
            int Edge(int a, int b)
            {
                if (a > b) { int tmp = a; a = b; b = tmp; }
                long k = ((long)a << 32) | (uint)b;
                if (!edgeIdx.TryGetValue(k, out int i)) { i = ea.Count; ea.Add(a); eb.Add(b); edgeIdx[k] = i; }
                return i;
            }

            var outFaces = new List<int[]>(faces.Count);
            // Each entry holds the lone corner (positive or negative), the next two corners in
            // winding order, and whether the lone corner is the positive one.
            var cut = new List<(int, int, int, bool)>(); // opp, q, r, fanFirst

            foreach (var f in faces)
            {
                bool allPos = true, nonePos = true;
                // After this loop allPos is true only when every corner has G > 0 (face kept whole),
                // and nonePos only when no corner has G > 0 (face lies in the hole).
                foreach (int v in f) { if (G[v] > 0) nonePos = false; else allPos = false; }
                if (allPos) { outFaces.Add(f); continue; }
                if (nonePos) continue; // hole

                // normalize to triangles once (quad = fan at f[0])
                var tris = f.Length == 4
                    ? new[] { new[] { f[0], f[1], f[2] }, new[] { f[0], f[2], f[3] } }
                    : new[] { f };
                foreach (var tri in tris)
                {
                    int pos = tri.Count(v => G[v] > 0);
                    if (pos == 3) { outFaces.Add(tri); continue; }
                    if (pos == 0) continue;
                    int opp = 0;
                    // With one positive corner, that corner is picked; with two, the single
                    // negative corner is picked. In both cases the other two corners lie across
                    // the iso-line from it.
                    for (int k = 0; k < 3; k++) if ((G[tri[k]] > 0) == (pos == 1)) { opp = k; break; }
                    int o0 = tri[opp], o1 = tri[(opp + 1) % 3], o2 = tri[(opp + 2) % 3];
                    Edge(o0, o1); Edge(o0, o2);
                    cut.Add((o0, o1, o2, pos == 1));
                }
            }

            int baseV = P.Count;
            int E = ea.Count;
            var t = new double[E]; var lo = new double[E]; var hi = new double[E];
            var glo = new double[E]; var ghi = new double[E];
            for (int e = 0; e < E; e++)
            {
                hi[e] = 1;
                glo[e] = G[ea[e]]; ghi[e] = G[eb[e]];
                // The first guess is the linear zero of G along the edge. Example: G = 0.3 at one
                // end and −0.1 at the other gives t = 0.75.
                t[e] = glo[e] / (glo[e] - ghi[e]);
            }
            var pts = new Point3d[E];
            var smp = worldSample ? pts : new Point3d[E];
            var hv = new double[E]; var mk = new double[E];

            for (int iter = 0; iter < 4; iter++)
            {
                Parallel.For(0, E, e =>
                {
                    pts[e] = Lerp(P[ea[e]], P[eb[e]], t[e]);
                    if (!worldSample) smp[e] = Lerp(S[ea[e]], S[eb[e]], t[e]);
                    mk[e] = mask(pts[e]);
                });
                field.Eval(smp, hv);
                // The fourth pass only evaluates the height and mask at the final positions, so H
                // and M match the vertices; only three corrections are made.
                if (iter == 3) break;
                Parallel.For(0, E, e =>
                {
                    double d = hv[e] - pierce * mk[e];
                    if (Math.Abs(d) < 1e-5) return;
                    // Regula falsi: the endpoint with the same sign as the new value moves to t,
                    // so the zero stays bracketed between lo and hi.
                    if (Math.Sign(d) == Math.Sign(glo[e])) { lo[e] = t[e]; glo[e] = d; }
                    else { hi[e] = t[e]; ghi[e] = d; }
                    t[e] = lo[e] + (hi[e] - lo[e]) * glo[e] / (glo[e] - ghi[e]);
                });
            }

            for (int e = 0; e < E; e++)
            {
                P.Add(pts[e]);
                var nv = N[ea[e]] + (N[eb[e]] - N[ea[e]]) * t[e]; nv.Unitize();
                N.Add(nv);
                if (!worldSample) S.Add(smp[e]);
                // The border distance is interpolated only when the base mesh supplied one.
                B?.Add(B[ea[e]] + (B[eb[e]] - B[ea[e]]) * t[e]);
                H.Add(hv[e]); M.Add(mk[e]); G.Add(0);
            }
            foreach (var (opp, q, r, fanFirst) in cut)
            {
                int eq = baseV + Edge(opp, q);
                int er = baseV + Edge(opp, r);
                // A lone positive corner keeps one triangle up to the two cut points. A lone
                // negative corner leaves a quadrilateral q, r, er, eq, which is added as two
                // triangles. The corner order keeps the source face's winding.
                if (fanFirst) { outFaces.Add(new[] { opp, eq, er }); }
                else { outFaces.Add(new[] { eq, q, r }); outFaces.Add(new[] { eq, r, er }); }
            }
            return outFaces;
        }

        /// <summary>Reaction-diffusion on a mesh graph. Returns the B concentration
        /// normalized to its own max (0..1).</summary>
        public static double[] GrayScott(Mesh m, double feed, double kill, int iterations,
            int seed, out string note)
        {
            note = null;
            int n = m.Vertices.Count;
            var faces = m.Faces.ToArray();
            // unique undirected edges
            var seen = new HashSet<long>(EdgeKey.Cmp);
            var deg = new int[n];
            foreach (var f in faces)
                for (int k = 0, c = f.IsQuad ? 4 : 3; k < c; k++)
                {
                    int a = f[k], b = f[(k + 1) % c];
                    if (a == b) continue;
                    // Each undirected edge is counted once even when shared by two faces;
                    // degenerate edges between equal indices are skipped.
                    long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    if (seen.Add(key)) { deg[a]++; deg[b]++; }
                }
            var start = new int[n + 1];
            // Prefix sums turn the degrees into CSR offsets: vertex i's neighbours are stored in
            // adj[start[i] .. start[i+1]).
            for (int i = 0; i < n; i++) start[i + 1] = start[i] + deg[i];
            var adj = new int[start[n]];
            var fill = new int[n];
            // fill is a per-vertex write cursor that starts at each vertex's offset; both
            // directions of every edge are written.
            Array.Copy(start, fill, n);
            foreach (long key in seen)
            {
                int a = (int)(key >> 32), b = (int)(key & 0xffffffffL);
                adj[fill[a]++] = b;
                adj[fill[b]++] = a;
            }
            return GrayScottGraph(start, adj, feed, kill, iterations, seed, out note);
        }

        /// <summary>Reaction-diffusion on a CSR adjacency graph (0-based vertices).
        /// Seeds B on random vertices together with their two-ring neighbourhood and
        /// returns B normalized to its own max.</summary>
        public static double[] GrayScottGraph(int[] start, int[] adj, double feed, double kill,
            int iterations, int seed, out string note)
        {
            note = null;
            int n = start.Length - 1;
            var A = Enumerable.Repeat(1.0, n).ToArray();
            var B = new double[n];
            var rnd = new Random(seed);
            // About one seed patch per 400 vertices, with at least 3. Example: 60,000 vertices
            // give 150 patches.
            int patches = Math.Max(3, n / 400);
            for (int p = 0; p < patches; p++)
            {
                int seedVert = rnd.Next(n);
                B[seedVert] = 1;
                // Each patch sets B = 1 on the seed vertex, its neighbours and their neighbours,
                // so the pattern starts from a blob instead of one vertex.
                for (int k = start[seedVert]; k < start[seedVert + 1]; k++)
                {
                    int w = adj[k];
                    B[w] = 1;
                    for (int kk = start[w]; kk < start[w + 1]; kk++)
                        B[adj[kk]] = 1;
                }
            }

            var A2 = new double[n]; var B2 = new double[n];
            for (int it = 0; it < iterations; it++)
            {
                // Each vertex reads only A and B and writes only A2 and B2, so the parallel order
                // does not change the result.
                Parallel.For(0, n, v =>
                {
                    int s = start[v], e = start[v + 1];
                    double la = 0, lb = 0;
                    if (e > s)
                    {
                        for (int k = s; k < e; k++) { la += A[adj[k]]; lb += B[adj[k]]; }
                        // A graph Laplacian: the mean of the neighbours minus the vertex value. A
                        // vertex with no neighbours gets 0 and only reacts.
                        la = la / (e - s) - A[v];
                        lb = lb / (e - s) - B[v];
                    }
                    double a = A[v], b = B[v];
                    double ab2 = a * b * b;
                    // The diffusion rates are 0.7 for A and 0.35 for B. The values are clamped to
                    // 0..1 after each step.
                    A2[v] = Math.Max(0, Math.Min(1, a + 0.7 * la - ab2 + feed * (1 - a)));
                    B2[v] = Math.Max(0, Math.Min(1, b + 0.35 * lb + ab2 - (kill + feed) * b));
                });
                // Buffers are swapped instead of copied, so after the loop A and B hold the latest
                // step.
                var t = A2; A2 = A; A = t;
                t = B2; B2 = B; B = t;
            }
            double maxB = B.Max();
            // When the pattern has died out, B is returned unnormalized together with the note.
            if (maxB < 1e-6) { note = "Le motif s'est éteint : changer de type ou de graine"; return B; }
            for (int i = 0; i < n; i++) B[i] /= maxB;
            return B;
        }

        // A vertex whose incident faces form several separate fans ("bowtie") would
        // make the open-surface boundary non-manifold. Each extra fan gets its own
        // copy of the vertex; the returned list holds the source index of every copy.
        static List<int> SplitBowties(Mesh m)
        {
            var splits = new List<int>();
            int n0 = m.Vertices.Count;
            bool hasC = m.VertexColors.Count == n0;
            bool hasN = m.Normals.Count == n0;
            var vf = new List<int>[n0];
            for (int f = 0; f < m.Faces.Count; f++)
            {
                var fc = m.Faces[f];
                // Each vertex gets a list of the faces that use it.
                foreach (int v in fc.IsQuad ? new[] { fc.A, fc.B, fc.C, fc.D } : new[] { fc.A, fc.B, fc.C })
                    (vf[v] ?? (vf[v] = new List<int>())).Add(f);
            }
            for (int v = 0; v < n0; v++)
            {
                var fs = vf[v];
                if (fs == null || fs.Count < 2) continue;
                (int prev, int next)[] nb = fs.Select(f =>
                {
                    var fc = m.Faces[f];
                    int[] vs = fc.IsQuad
                        ? new[] { fc.A, fc.B, fc.C, fc.D }
                        : new[] { fc.A, fc.B, fc.C };
                    int i = Array.IndexOf(vs, v);
                    return (prev: vs[(i + vs.Length - 1) % vs.Length], next: vs[(i + 1) % vs.Length]);
                }).ToArray();
                var label = Enumerable.Repeat(-1, fs.Count).ToArray();
                int nc = 0;
                for (int i = 0; i < fs.Count; i++)
                {
                    if (label[i] >= 0) continue;
                    var stack = new Stack<int>();
                    stack.Push(i);
                    label[i] = nc;
                    while (stack.Count > 0)
                    {
                        var cur = stack.Pop();
                        for (int j = 0; j < fs.Count; j++)
                        {
                            if (label[j] >= 0) continue;
                            // Both same-side and opposite-side matches are tested, so neighbouring
                            // faces join the same fan even when their windings disagree.
                            if (nb[cur].next == nb[j].prev || nb[cur].prev == nb[j].next
                                || nb[cur].next == nb[j].next || nb[cur].prev == nb[j].prev)
                            {
                                label[j] = nc;
                                stack.Push(j);
                            }
                        }
                    }
                    nc++;
                }
                // Fan 0 keeps the original vertex. Each further fan gets a copy at the same
                // position, with color and normal copied when present.
                for (int c = 1; c < nc; c++)
                {
                    int v2 = m.Vertices.Add(m.Vertices[v]);
                    if (hasC) m.VertexColors.Add(m.VertexColors[v]);
                    if (hasN) m.Normals.Add(m.Normals[v]);
                    // Copies are appended in the same order as their source indices are recorded,
                    // so a caller can extend parallel per-vertex arrays by appending in this
                    // order.
                    splits.Add(v);
                    for (int i = 0; i < fs.Count; i++)
                    {
                        if (label[i] != c) continue;
                        var fc = m.Faces[fs[i]];
                        if (fc.A == v) fc.A = v2;
                        if (fc.B == v) fc.B = v2;
                        if (fc.C == v) fc.C = v2;
                        if (fc.D == v) fc.D = v2;
                        m.Faces.SetFace(fs[i], fc);
                    }
                }
            }
            return splits;
        }

        // Welds vertices that round to the same cell of a tol-sized grid; normals &
        // colors of the first vertex are kept. idx[old] = new so callers can move
        // auxiliary per-vertex data (back positions) along.
        internal static Mesh WeldByPosition(Mesh m, double tol, out int[] idx)
        {
            var dst = new Mesh();
            bool hasC = m.VertexColors.Count == m.Vertices.Count;
            bool hasN = m.Normals.Count == m.Vertices.Count;
            var map = new Dictionary<(long, long, long), int>();
            idx = new int[m.Vertices.Count];
            for (int i = 0; i < idx.Length; i++)
            {
                var p = m.Vertices[i];
                // Vertices are merged when their coordinates round to the same multiple of tol.
                var key = ((long)Math.Round(p.X / tol), (long)Math.Round(p.Y / tol), (long)Math.Round(p.Z / tol));
                if (!map.TryGetValue(key, out int j))
                {
                    j = dst.Vertices.Add(p);
                    if (hasC) dst.VertexColors.Add(m.VertexColors[i]);
                    if (hasN) dst.Normals.Add(m.Normals[i]);
                    map[key] = j;
                }
                idx[i] = j;
            }
            var map0 = idx;
            foreach (var f in m.Faces)
            {
                var vs = (f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C })
                    .Select(k => map0[k]).Distinct().ToArray();
                if (vs.Length == 4) dst.Faces.AddFace(vs[0], vs[1], vs[2], vs[3]);
                else if (vs.Length == 3) dst.Faces.AddFace(vs[0], vs[1], vs[2]);
            }
            return dst;
        }

        static Mesh Solidify(Mesh m, Point3d[] back)
        {
            m = WeldByPosition(m, 1e-6 * Math.Max(1, m.GetBoundingBox(false).Diagonal.Length), out int[] map);
            var backV = new Point3d[m.Vertices.Count];
            // When several vertices merge, the back position of the last one written is kept.
            for (int i = 0; i < map.Length; i++) backV[map[i]] = back[i];
            var back2 = new List<Point3d>(backV);

            // Splitting bowties appends copies of vertices. Their back positions are appended in
            // the same order so back2 stays aligned with the front vertices.
            foreach (int src in SplitBowties(m))
                back2.Add(back2[src]);

            var front = m.Vertices.ToPoint3dArray();
            var srcFaces = m.Faces.ToArray();
            int n = front.Length;
            var pts = new Point3d[2 * n];
            // Front vertices take indices 0..n−1 and back vertices n..2n−1, so back index = front
            // index + n.
            for (int i = 0; i < n; i++) { pts[i] = front[i]; pts[i + n] = back2[i]; }
            var faces = new List<MeshFace>(srcFaces.Length * 2 + srcFaces.Length / 4);
            var edges = new Dictionary<long, (int, int, int)>(srcFaces.Length * 2, EdgeKey.Cmp); // (x, y, count)
            foreach (var tf in srcFaces)
            {
                faces.Add(tf); // front
                // Back faces use the reversed corner order so they face opposite to the front.
                faces.Add(tf.IsQuad ? new MeshFace(tf.A + n, tf.D + n, tf.C + n, tf.B + n)
                                    : new MeshFace(tf.A + n, tf.C + n, tf.B + n));
                for (int kk = 0, cc = tf.IsQuad ? 4 : 3; kk < cc; kk++)
                {
                    int x = tf[kk], y = tf[(kk + 1) % cc];
                    long key = x < y ? ((long)x << 32) | (uint)y : ((long)y << 32) | (uint)x;
                    // Edges are counted over all faces, keeping the orientation of the first face
                    // that uses each one.
                    edges[key] = edges.TryGetValue(key, out var t)
                        ? (t.Item1, t.Item2, t.Item3 + 1) : (x, y, 1);
                }
            }
            foreach (var (x, y, c) in edges.Values)
                if (c == 1) faces.Add(new MeshFace(y, x, x + n, y + n)); // rim

            var outM = new Mesh();
            outM.Vertices.AddVertices(pts);
            outM.Faces.AddFaces(faces);
            if (m.VertexColors.Count == n)
            {
                var c0 = m.VertexColors.ToArray();
                // The back vertices reuse the front colors in the same order.
                outM.VertexColors.AppendColors(c0.Concat(c0).ToArray());
            }
            outM.Compact();
            outM.Normals.ComputeNormals();
            return outM;
        }
    }
}
