// Stand-in for Rhino's RhinoCommon, written from the plug-in's calls: polygon meshes with their
// vertex, face, normal and colour lists, topology queries and brep meshing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.Geometry
{
    public struct MeshFace
    {
        public int A, B, C, D;
        /// <summary>A triangle repeats its third corner as D.</summary>
        public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public bool IsQuad => C != D;
        public int this[int i] => i == 0 ? A : i == 1 ? B : i == 2 ? C : D;
        internal int[] Corners => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };
    }

    public class MeshPoint
    {
        public Point3d Point { get; internal set; }
        public int FaceIndex { get; internal set; }
        /// <summary>Weights of the face's corners A, B, C, D (D is 0 on a triangle).</summary>
        public double[] T { get; internal set; }
    }

    /// <summary>Common part of the mesh's per-vertex and per-face lists.</summary>
    public abstract class MeshList<T> : IEnumerable<T>
    {
        internal readonly List<T> items = new List<T>();
        internal readonly Mesh mesh;
        internal MeshList(Mesh m) { mesh = m; }
        public int Count => items.Count;
        public T this[int index] => items[index];
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        internal int AddItem(T item) { items.Add(item); mesh.Changed(); return items.Count - 1; }
        internal bool SetItem(int i, T item)
        {
            if (i < 0 || i >= items.Count) return false;
            items[i] = item; mesh.Changed(); return true;
        }
    }

    public class MeshVertexList : MeshList<Point3d>
    {
        internal MeshVertexList(Mesh m) : base(m) { }
        public int Add(Point3d p) => AddItem(p);
        public int Add(double x, double y, double z) => AddItem(new Point3d(x, y, z));
        public bool AddVertices(IEnumerable<Point3d> points) { items.AddRange(points); mesh.Changed(); return true; }
        public bool SetVertex(int index, Point3d p) => SetItem(index, p);
        public Point3d[] ToPoint3dArray() => items.ToArray();
    }

    public class MeshFaceList : MeshList<MeshFace>
    {
        internal MeshFaceList(Mesh m) : base(m) { }
        public int AddFace(int a, int b, int c) => AddItem(new MeshFace(a, b, c));
        public int AddFace(int a, int b, int c, int d) => AddItem(new MeshFace(a, b, c, d));
        public void AddFaces(IEnumerable<MeshFace> faces) { items.AddRange(faces); mesh.Changed(); }
        public bool SetFace(int index, MeshFace face) => SetItem(index, face);
        /// <summary>Splits each quad along its A–C diagonal.</summary>
        public bool ConvertQuadsToTriangles()
        {
            var tris = new List<MeshFace>(items.Count * 2);
            foreach (var f in items)
            {
                tris.Add(new MeshFace(f.A, f.B, f.C));
                if (f.IsQuad) tris.Add(new MeshFace(f.A, f.C, f.D));
            }
            items.Clear(); items.AddRange(tris); mesh.Changed();
            return true;
        }
    }

    public class MeshVertexNormalList : MeshList<Vector3d>
    {
        internal MeshVertexNormalList(Mesh m) : base(m) { }
        public int Add(Vector3d n) { items.Add(n); return items.Count - 1; }
        /// <summary>Each vertex gets the unit sum of its faces' area-weighted normals.</summary>
        public bool ComputeNormals()
        {
            var v = mesh.Vertices.items;
            var sum = new Vector3d[v.Count];
            foreach (var f in mesh.Faces)
            {
                var n = Mesh.FaceCross(v, f);
                sum[f.A] += n; sum[f.B] += n; sum[f.C] += n;
                if (f.IsQuad) sum[f.D] += n;
            }
            for (int i = 0; i < sum.Length; i++) sum[i].Unitize();
            items.Clear(); items.AddRange(sum);
            return true;
        }
        public float[] ToFloatArray() => items.SelectMany(n => new[] { (float)n.X, (float)n.Y, (float)n.Z }).ToArray();
    }

    public class MeshFaceNormalList : MeshList<Vector3d>
    {
        internal MeshFaceNormalList(Mesh m) : base(m) { }
        public bool ComputeFaceNormals()
        {
            items.Clear();
            foreach (var f in mesh.Faces) { var n = Mesh.FaceCross(mesh.Vertices.items, f); n.Unitize(); items.Add(n); }
            return true;
        }
    }

    public class MeshVertexColorList : MeshList<Color>
    {
        internal MeshVertexColorList(Mesh m) : base(m) { }
        public int Add(Color c) { items.Add(c); return items.Count - 1; }
        /// <summary>Sets one vertex colour; a mesh without colours gets white ones first.</summary>
        public bool SetColor(int index, Color c)
        {
            if (index < 0 || index >= mesh.Vertices.Count) return false;
            while (items.Count < mesh.Vertices.Count) items.Add(Color.White);
            items[index] = c;
            return true;
        }
        public bool AppendColors(Color[] colors) { items.AddRange(colors); return true; }
    }

    public class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshFaceNormalList FaceNormals { get; }
        public MeshVertexColorList VertexColors { get; }

        public Mesh()
        {
            Vertices = new MeshVertexList(this); Faces = new MeshFaceList(this);
            Normals = new MeshVertexNormalList(this); FaceNormals = new MeshFaceNormalList(this);
            VertexColors = new MeshVertexColorList(this);
        }

        volatile MeshIndex index;
        readonly object indexLock = new object();
        internal void Changed() => index = null;
        /// <summary>The face tree, built on the first query and read-only after that.</summary>
        internal MeshIndex Index
        {
            get
            {
                var ix = index;
                if (ix != null) return ix;
                lock (indexLock) return index ?? (index = new MeshIndex(this));
            }
        }

        internal static Vector3d FaceCross(IList<Point3d> v, MeshFace f)
            => Vector3d.CrossProduct(v[f.C] - v[f.A], v[f.D] - v[f.B]);

        /// <summary>Every face as triangles; a quad gives (A, B, C) and (A, C, D).</summary>
        internal IEnumerable<(Point3d, Point3d, Point3d)> Triangles()
        {
            var v = Vertices.items;
            foreach (var f in Faces)
            {
                yield return (v[f.A], v[f.B], v[f.C]);
                if (f.IsQuad) yield return (v[f.A], v[f.C], v[f.D]);
            }
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Vertices.items);

        public Mesh DuplicateMesh()
        {
            var m = new Mesh();
            m.Append(this);
            m.FaceNormals.items.AddRange(FaceNormals.items);
            return m;
        }

        /// <summary>Adds the other mesh's vertices and faces; normals and colours are kept only
        /// where both meshes have one for every vertex.</summary>
        public void Append(Mesh other)
        {
            int n0 = Vertices.Count;
            bool normals = Normals.Count == n0 && other.Normals.Count == other.Vertices.Count;
            bool colors = VertexColors.Count == n0 && other.VertexColors.Count == other.Vertices.Count;
            Vertices.items.AddRange(other.Vertices.items);
            Faces.items.AddRange(other.Faces.items.Select(f => new MeshFace(f.A + n0, f.B + n0, f.C + n0, f.D + n0)));
            if (normals) Normals.items.AddRange(other.Normals.items); else Normals.items.Clear();
            if (colors) VertexColors.items.AddRange(other.VertexColors.items); else VertexColors.items.Clear();
            FaceNormals.items.Clear();
            Changed();
        }

        /// <summary>Moves each vertex (with its normal and colour) to map[old] (-1 drops it) and
        /// each face corner to faceMap[old].</summary>
        void Remap(int[] map, int count, int[] faceMap)
        {
            void Move<T>(List<T> list)
            {
                if (list.Count != map.Length) { list.Clear(); return; }
                var res = new T[count];
                for (int i = 0; i < map.Length; i++) if (map[i] >= 0) res[map[i]] = list[i];
                list.Clear(); list.AddRange(res);
            }
            Move(Vertices.items); Move(Normals.items); Move(VertexColors.items);
            var faces = Faces.items.Select(f => new MeshFace(faceMap[f.A], faceMap[f.B], faceMap[f.C], faceMap[f.D])).ToArray();
            Faces.items.Clear(); Faces.items.AddRange(faces);
            FaceNormals.items.Clear();
            Changed();
        }

        /// <summary>Drops the vertices that no face uses.</summary>
        public bool Compact()
        {
            var map = Enumerable.Repeat(-1, Vertices.Count).ToArray();
            foreach (var f in Faces) foreach (int i in f.Corners) map[i] = 0;
            int n = 0;
            for (int i = 0; i < map.Length; i++) if (map[i] == 0) map[i] = n++;
            Remap(map, n, map);
            return true;
        }

        /// <summary>Merges vertices that lie at the same position, whatever the angle between
        /// their faces; the first vertex keeps its normal and colour.</summary>
        public void Weld(double angleToleranceRadians)
        {
            var topo = TopologyIds(out int n);
            var keep = Enumerable.Repeat(-1, topo.Length).ToArray();
            var seen = new bool[n];
            for (int i = 0; i < topo.Length; i++) if (!seen[topo[i]]) { seen[topo[i]] = true; keep[i] = topo[i]; }
            Remap(keep, n, topo);
        }

        /// <summary>One id per distinct vertex position, as Rhino's topology vertices.</summary>
        internal int[] TopologyIds(out int count)
        {
            var ids = new Dictionary<(double, double, double), int>();
            var map = new int[Vertices.Count];
            for (int i = 0; i < map.Length; i++)
            {
                var p = Vertices.items[i];
                if (!ids.TryGetValue((p.X, p.Y, p.Z), out int id)) ids[(p.X, p.Y, p.Z)] = id = ids.Count;
                map[i] = id;
            }
            count = ids.Count;
            return map;
        }

        /// <summary>Undirected topology edges, each with the number of faces that use it.</summary>
        Dictionary<(int, int), int> EdgeUse(int[] topo)
        {
            var edges = new Dictionary<(int, int), int>();
            foreach (var f in Faces)
            {
                var c = f.Corners;
                for (int k = 0; k < c.Length; k++)
                {
                    int a = topo[c[k]], b = topo[c[(k + 1) % c.Length]];
                    if (a == b) continue;
                    var key = a < b ? (a, b) : (b, a);
                    edges[key] = edges.TryGetValue(key, out int u) ? u + 1 : 1;
                }
            }
            return edges;
        }

        /// <summary>True when every edge is shared by exactly two faces.</summary>
        public bool IsClosed => Faces.Count > 0 && EdgeUse(TopologyIds(out _)).Values.All(u => u == 2);

        /// <summary>Edges of a single face, chained into polylines; null when there are none.</summary>
        public Polyline[] GetNakedEdges()
        {
            var topo = TopologyIds(out int n);
            var pos = new Point3d[n];
            for (int i = 0; i < topo.Length; i++) pos[topo[i]] = Vertices.items[i];
            var next = new Dictionary<int, List<int>>();
            foreach (var e in EdgeUse(topo).Where(e => e.Value == 1).Select(e => e.Key))
            {
                (next.TryGetValue(e.Item1, out var l1) ? l1 : next[e.Item1] = new List<int>()).Add(e.Item2);
                (next.TryGetValue(e.Item2, out var l2) ? l2 : next[e.Item2] = new List<int>()).Add(e.Item1);
            }
            if (next.Count == 0) return null;
            var res = new List<Polyline>();
            while (next.Count > 0)
            {
                int start = next.Keys.First(), cur = start;
                var pl = new Polyline { pos[start] };
                while (next.TryGetValue(cur, out var outs) && outs.Count > 0)
                {
                    int nx = outs[0];
                    outs.RemoveAt(0);
                    if (outs.Count == 0) next.Remove(cur);
                    next[nx].Remove(cur);
                    if (next[nx].Count == 0) next.Remove(nx);
                    pl.Add(pos[nx]);
                    cur = nx;
                    if (cur == start) break;
                }
                res.Add(pl);
            }
            return res.ToArray();
        }

        /// <summary>The connected parts (faces joined through shared vertices), each a new mesh.</summary>
        public Mesh[] SplitDisjointPieces()
        {
            var parent = Enumerable.Range(0, Vertices.Count).ToArray();
            int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
            foreach (var f in Faces) foreach (int i in f.Corners) parent[Find(i)] = Find(f.A);
            var pieces = new Dictionary<int, Mesh>();
            var local = new int[Vertices.Count];
            bool normals = Normals.Count == Vertices.Count, colors = VertexColors.Count == Vertices.Count;
            for (int i = 0; i < Vertices.Count; i++)
            {
                int r = Find(i);
                if (!pieces.TryGetValue(r, out var m)) pieces[r] = m = new Mesh();
                local[i] = m.Vertices.items.Count;
                m.Vertices.items.Add(Vertices.items[i]);
                if (normals) m.Normals.items.Add(Normals.items[i]);
                if (colors) m.VertexColors.items.Add(VertexColors.items[i]);
            }
            foreach (var f in Faces)
                pieces[Find(f.A)].Faces.items.Add(new MeshFace(local[f.A], local[f.B], local[f.C], local[f.D]));
            return pieces.Values.Where(m => m.Faces.Count > 0).ToArray();
        }

        /// <summary>Enclosed volume by the divergence theorem; positive when faces wind outward.</summary>
        public double Volume()
        {
            double v = 0;
            foreach (var (a, b, c) in Triangles())
                v += (Vector3d)a * Vector3d.CrossProduct((Vector3d)b, (Vector3d)c) / 6;
            return v;
        }

        /// <summary>The nearest point on the mesh; maxDistance 0 or less sets no limit. Null when
        /// the mesh has no faces or nothing lies within maxDistance.</summary>
        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maxDistance)
            => Faces.Count == 0 ? null : Index.Closest(testPoint, maxDistance > 0 ? maxDistance : double.PositiveInfinity);

        /// <summary>The vertex normals blended by the point's weights.</summary>
        public Vector3d NormalAt(MeshPoint mp)
        {
            var f = Faces[mp.FaceIndex];
            Vector3d n;
            if (Normals.Count == Vertices.Count)
                n = Normals[f.A] * mp.T[0] + Normals[f.B] * mp.T[1] + Normals[f.C] * mp.T[2] + (f.IsQuad ? Normals[f.D] * mp.T[3] : Vector3d.Zero);
            else n = FaceCross(Vertices.items, f);
            n.Unitize();
            return n;
        }

        /// <summary>Each face meshed on a grid of quads no longer than the maximum edge length
        /// (by default a twentieth of the brep's diagonal), wound along the surface normal. The
        /// size is set once for the brep, so faces sharing an edge share its points.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters mp)
        {
            double edge = mp != null && mp.MaximumEdgeLength > 0 ? mp.MaximumEdgeLength
                        : brep.GetBoundingBox(true).Diagonal.Length / 20;
            if (!(edge > 0)) return null;
            var res = new List<Mesh>();
            foreach (var face in brep.Faces)
            {
                face.GetSurfaceSize(out var w, out var h);
                int nu = Math.Max(1, (int)Math.Ceiling(w / edge - 1e-9)), nv = Math.Max(1, (int)Math.Ceiling(h / edge - 1e-9));
                Interval du = face.Domain(0), dv = face.Domain(1);
                var m = new Mesh();
                for (int j = 0; j <= nv; j++)
                    for (int i = 0; i <= nu; i++)
                        m.Vertices.items.Add(face.PointAt(du.ParameterAt((double)i / nu), dv.ParameterAt((double)j / nv)));
                var n = face.NormalAt(du.ParameterAt(0.5), dv.ParameterAt(0.5));
                bool flip = Vector3d.CrossProduct(m.Vertices[1] - m.Vertices[0], m.Vertices[nu + 1] - m.Vertices[0]) * n < 0;
                for (int j = 0; j < nv; j++)
                    for (int i = 0; i < nu; i++)
                    {
                        int a = j * (nu + 1) + i, b = a + 1, c = a + nu + 2, d = a + nu + 1;
                        m.Faces.items.Add(flip ? new MeshFace(a, d, c, b) : new MeshFace(a, b, c, d));
                    }
                res.Add(m);
            }
            return res.ToArray();
        }
    }
}
