using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using GH = Grasshopper.Kernel;

namespace ReliefTexture {

// Treillis de remplissage : champ implicite (TPMS, poutres, Voronoï ou champ libre) intersecté avec la SDF
// du solide, peau optionnelle, puis iso-surface par marching tetrahedra, nettoyage des îlots et lissage.
public static class Lattice {

  public static readonly string[] Types = {
    "Gyroïde", "Schwarz P", "Diamant", "Neovius", "Champ",
    "Lidinoïde", "Split P", "IWP", "Fischer-Koch S",
    "Poutres cubiques", "Poutres BCC", "Octet", "Voronoï trabéculaire"
  };

  /// <summary>
  /// Indices follow Types: 0 to 3 and 5 to 8 are TPMS cells, 4 is the free field, 9 to 11 are
  /// struts and 12 is Voronoi.
  /// </summary>
  static bool IsTpms(int t) => t <= 3 || (t >= 5 && t <= 8);
  static bool IsStrut(int t) => t >= 9 && t <= 11;

  // Fonctions implicites des cellules TPMS : Lidinoïde, Split P, IWP et Fischer-Koch S.
  static double Tpms(int type, double x, double y, double z) {
    double sx = Math.Sin(x), sy = Math.Sin(y), sz = Math.Sin(z);
    double cx = Math.Cos(x), cy = Math.Cos(y), cz = Math.Cos(z);
    double c2x = Math.Cos(2 * x), c2y = Math.Cos(2 * y), c2z = Math.Cos(2 * z);
    double s2x = Math.Sin(2 * x), s2y = Math.Sin(2 * y), s2z = Math.Sin(2 * z);
    switch (type) {
      case 0: return sx * cy + sy * cz + sz * cx;                                     // Gyroïde
      case 1: return cx + cy + cz;                                                    // Schwarz P
      case 2: return sx * sy * sz + sx * cy * cz + cx * sy * cz + cx * cy * sz;       // Diamant
      case 3: return (3 * (cx + cy + cz) + 4 * cx * cy * cz) / 3;                     // Neovius
      case 5: return 0.5 * (s2x * cy * sz + s2y * cz * sx + s2z * cx * sy)            // Lidinoïde
                   - 0.5 * (c2x * c2y + c2y * c2z + c2z * c2x) + 0.15;
      case 6: return 1.1 * (s2x * sz * cy + s2y * sx * cz + s2z * sy * cx)            // Split P
                   - 0.2 * (c2x * c2y + c2y * c2z + c2z * c2x) - 0.4 * (c2x + c2y + c2z);
      case 7: return 2 * (cx * cy + cy * cz + cz * cx) - (c2x + c2y + c2z);           // IWP
      default: return c2x * sy * cz + cx * c2y * sz + sx * cy * c2z;                  // Fischer-Koch S
    }
  }

  static double Seg(Vector3d p, Vector3d a, Vector3d b) {
    Vector3d ab = b - a;
    double t = Math.Max(0, Math.Min(1, (p - a) * ab / (ab * ab)));
    return (p - (a + ab * t)).Length;
  }

  // Union lissée : rend les attaches organiques plutôt que des jonctions cubiques
  static double SMin(double a, double b, double k) {
    // Polynomial smooth minimum. It equals Math.Min once |a - b| ≥ k, and at a = b it dips k/4
    // below, which fills the joint.
    double h = Math.Max(k - Math.Abs(a - b), 0) / k;
    return Math.Min(a, b) - h * h * k * 0.25;
  }

  // Treillis de poutres : cellule c, poutres de rayon r, coordonnées repliées par symétrie dans la cellule
  static double Struts(int type, Point3d p, double c, double r) {
    // W folds a coordinate into [0, c/2] by mirroring about cell boundaries, so each strut set is
    // modelled in one octant only. Example with c = 10: 13 → 3, 17 → 3, -2 → 2.
    double W(double v) { double m = v - c * Math.Floor(v / c); return Math.Min(m, c - m); };
    double h = c / 2;
    Vector3d q = new Vector3d(W(p.X), W(p.Y), W(p.Z));
    Vector3d O = Vector3d.Zero;
    double k = r;                                           // union lissée avec k = r
    switch (type) {
      // Three half-struts run from the corner along the axes; mirroring turns them into full beams
      // along every cell edge.
      case 9:  return SMin(SMin(Seg(q, O, new Vector3d(h, 0, 0)), Seg(q, O, new Vector3d(0, h, 0)), k),
                           Seg(q, O, new Vector3d(0, 0, h)), k) - r;                     // cubique simple
      // One half-diagonal runs from the corner to the cell centre; mirroring gives all eight body
      // diagonals.
      case 10: return Seg(q, O, new Vector3d(h, h, h)) - r;                              // BCC
      default: {
        // Face-diagonal struts run from the corner to the three face centres, plus the triangle
        // joining those centres.
        Vector3d[] d = { new Vector3d(0,h,h), new Vector3d(h,0,h), new Vector3d(h,h,0) };
        return SMin(SMin(SMin(Seg(q,O,d[0]), Seg(q,O,d[1]), k), Seg(q,O,d[2]), k),
                    SMin(SMin(Seg(q,d[0],d[1]), Seg(q,d[1],d[2]), k), Seg(q,d[2],d[0]), k), k) - r; // octet
      }
    }
  }

  // Parité par lancer de rayons le long de X : tous les sommets x d'une grille sont testés en un balayage,
  // en O(croisements) — indépendant du nombre de voxels. La coordonnée de repérage est décalée d'une
  // petite fraction du pas pour qu'elle ne tombe jamais exactement sur une arête ou un sommet.
  static bool[] InsideByRays(Mesh body, BoundingBox bb, int nx, int ny, int nz, double voxel) {
    // Same layout as the grid points: index = i + nx·(j + ny·k).
    var inside = new bool[(long)nx * ny * nz];
    double tol = 1e-9 * bb.Diagonal.Length;
    Intersection.MeshLine(body, new Line(bb.Min, bb.Max), out _); // prépare l'octree de la mesh en séquentiel
    Parallel.For(0, ny * nz, jk => {
      int j = jk % ny, k = jk / ny;
      double y = bb.Min.Y + j * voxel + 1.37e-4 * voxel;
      double z = bb.Min.Z + k * voxel + 7.1e-5 * voxel;
      // The ray starts one voxel outside the box, so the crossing count is zero outside the solid
      // and parity is well defined.
      var hits = Intersection.MeshLine(body, new Line(new Point3d(bb.Min.X - voxel, y, z),
                                                      new Point3d(bb.Max.X + voxel, y, z)), out _);
      // A row with no hits stays false, that is outside.
      if (hits == null || hits.Length == 0) return;
      var xs = hits.Select(pt => pt.X).OrderBy(x => x).ToList();
      // Walking backwards keeps RemoveAt from shifting entries not yet compared; tol is 1e-9 of
      // the box diagonal.
      for (int i = xs.Count - 1; i > 0; i--)                // doublons tangentiels d'arête
        if (xs[i] - xs[i - 1] < tol) xs.RemoveAt(i);
      int cnt = 0;
      long baseIdx = (long)nx * (j + (long)ny * k);
      for (int i = 0; i < nx; i++) {
        double xv = bb.Min.X + i * voxel;                   // xs est trié : avancée unique
        while (cnt < xs.Count && xs[cnt] < xv) cnt++;
        inside[baseIdx + i] = (cnt & 1) == 1;               // impair = dedans
      }
    });
    return inside;
  }

  /// <summary>
  /// Returns null with a note when the grid is too fine or the field type has no field. Otherwise
  /// note holds at most one warning.
  /// </summary>
  public static Mesh Build(Mesh body, int type, double cell, double wall, double skin, double voxel,
                           Field field, double threshold, int smooth, bool network, double clean,
                           int seed, out string note, out int islands, out int pieces) {
    note = null; islands = 0; pieces = 0;
    BoundingBox bb = body.GetBoundingBox(true);
    // A margin of two voxels plus the skin keeps the outer grid layer outside the material, so the
    // iso-surface closes inside the grid.
    bb.Inflate(2 * voxel + skin);
    // These are node counts, not cell counts: an extent of 10 with voxel 1 gives 11 nodes.
    int nx = (int)Math.Ceiling((bb.Max.X - bb.Min.X) / voxel) + 1;
    int ny = (int)Math.Ceiling((bb.Max.Y - bb.Min.Y) / voxel) + 1;
    int nz = (int)Math.Ceiling((bb.Max.Z - bb.Min.Z) / voxel) + 1;
    long nVox = (long)nx * ny * nz;
    // At the 12-million cap the point array alone takes about 288 MB (24 bytes per Point3d),
    // before the other arrays.
    if (nVox > 12e6) { note = $"Grille trop fine ({nVox} voxels) : augmenter Voxel"; return null; }

    var pts = new Point3d[nVox];
    // Each k slab is written by one task, so writes never overlap.
    Parallel.For(0, nz, k => { for (int j = 0; j < ny; j++) for (int i = 0; i < nx; i++)
      pts[i + nx * (j + (long)ny * k)] = new Point3d(bb.Min.X + i * voxel, bb.Min.Y + j * voxel, bb.Min.Z + k * voxel); });

    var sdf = new double[nVox];
    // Signe : parité par rayons si la mesh est fermée, sinon côté de la normale au point le plus proche.
    body.Normals.ComputeNormals();
    body.ClosestMeshPoint(pts[0], 0);                       // exécuté en séquentiel pour construire les octrees
    // Closed meshes get their sign from ray parity; open meshes use the normal side, which needs
    // the normals computed above.
    bool[] inside = body.IsClosed ? InsideByRays(body, bb, nx, ny, nz, voxel) : null;
    Parallel.For(0, nVox, i => {
      MeshPoint mp = body.ClosestMeshPoint(pts[i], 0);      // null : mesh vide ou trop petite pour l'octree
      // A huge positive distance marks the node as outside, so the intersection below drops it.
      if (mp == null) { sdf[i] = 1e9; return; }
      double d = mp.Point.DistanceTo(pts[i]);
      bool isIn = inside != null ? inside[i] : (pts[i] - mp.Point) * body.NormalAt(mp) < 0;
      sdf[i] = isIn ? -d : d;
    });

    // Demi-épaisseur max du solide : profondeur maximale de la SDF
    double maxDepth = -sdf.Min();
    // Example: maxDepth 0.9 reports a thickness of about 1.8 and suggests a voxel of 0.3.
    if (maxDepth < 2 * voxel)
      note = $"Solide trop mince pour la grille (≈ {2 * maxDepth:0.#} d'épaisseur, voxel {voxel:0.##}) : " +
             $"réduire Voxel à {Math.Max(maxDepth / 3, 0.001):0.##} ou moins";
    else if (!network && skin <= 0 && type != 4 && cell > 4 * maxDepth)
      note = $"Cell ({cell:0.#}) bien plus grande que l'épaisseur du solide (≈ {2 * maxDepth:0.#}) : " +
             $"la feuille se découpe en rubans détachés. " +
             $"Au choix : Network = vrai (coque percée de trous organiques, d'un seul tenant), une peau (Skin), " +
             $"Cell ≤ {2 * maxDepth:0.#}, ou Clean = 1 (ne garder que le plus gros morceau)";

    var f = new double[nVox];
    // The strut radius is wall/2, so wall is the beam diameter.
    if (IsStrut(type))
      Parallel.For(0, nVox, i => { f[i] = Struts(type, pts[i], cell, wall / 2); });
    else if (type == 12) { // Voronoï trabéculaire : parois sur l'écart entre distances de Worley
      var noise = new Noise(seed);
      Parallel.For(0, nVox, i => { noise.Worley3(new Point3d(pts[i].X / cell, pts[i].Y / cell, pts[i].Z / cell),
                                              out double a, out double b, out double c);
                                   f[i] = (c - a) * cell * 0.5 - wall / 2; });
      f = Blur3(f, nx, ny, nz);                             // jonctions lissées
    }
    else if (type == 4) { // champ libre en iso-surface
      if (field == null) { note = "Type Champ : brancher un champ F"; return null; }
      var fv = new double[nVox];
      field.Eval(pts, fv);
      double scale = Math.Max(field.Feature, voxel);
      // Material is where the field exceeds the threshold; the scale is at least one voxel.
      Parallel.For(0, nVox, i => { f[i] = (threshold - fv[i]) * scale; });
      for (int t = 0; t < 2; t++) f = Blur3(f, nx, ny, nz);
    }
    else {
      // k2 maps one cell to one 2π period; eps is the central-difference step in those scaled
      // coordinates.
      double k2 = 2 * Math.PI / cell; double eps = 1e-3;
      Parallel.For(0, nVox, i => {
        double x = pts[i].X * k2, y = pts[i].Y * k2, z = pts[i].Z * k2;
        double gx = (Tpms(type, x + eps, y, z) - Tpms(type, x - eps, y, z)) / (2 * eps);
        double gy = (Tpms(type, x, y + eps, z) - Tpms(type, x, y - eps, z)) / (2 * eps);
        double gz = (Tpms(type, x, y, z + eps) - Tpms(type, x, y, z - eps)) / (2 * eps);
        // Dividing by the gradient magnitude turns the level-set value into an approximate
        // distance in model units, and the 0.2 floor stops blow-up where the gradient vanishes.
        // Example: cell 10 gives k2 ≈ 0.628, so a value of 0.5 with unit gradient lies about 0.8
        // from the surface.
        double gradLen = k2 * Math.Max(0.2, Math.Sqrt(gx * gx + gy * gy + gz * gz));
        double d = Tpms(type, x, y, z) / gradLen;
        // Network keeps the whole negative side as one solid with holes. Otherwise |d| < wall/2
        // leaves a sheet of thickness wall.
        f[i] = network ? d - wall / 2 : Math.Abs(d) - wall / 2;
      });
    }

    // Intersection avec le solide, peau optionnelle au-dedans
    var g = new double[nVox];
    // Taking the maximum keeps material only where the lattice and the solid are both negative.
    Parallel.For(0, nVox, i => { double v = Math.Max(f[i], sdf[i]);
      // The skin is the band from the surface down to depth skin, joined to the lattice by the
      // minimum.
      if (skin > 0) v = Math.Min(v, Math.Max(sdf[i], -sdf[i] - skin));
      // No node may sit exactly on the iso-level. A zero there would put several edge vertices on
      // one point and give zero-area triangles.
      g[i] = Math.Abs(v) < 0.001 * voxel ? 0.001 * voxel : v; });

    Mesh mesh = MarchingTetrahedra(g, pts, nx, ny, nz);

    // Îlots : les rubans détachés de la découpe marching-tetrahedra, retirés avant lissage.
    // Critère : sommets ≥ frac × plus gros morceau.
    islands = 0;
    // pieces stays 0 when cleaning is off.
    if (clean > 0 && mesh.Vertices.Count > 0) mesh = RemoveIslands(mesh, clean, out islands, out pieces);

    // Smoothing runs after island removal, so discarded pieces are never smoothed.
    if (smooth > 0) Taubin(mesh, smooth);

    if (mesh.Vertices.Count == 0)
      note = "Aucune matière : vérifier que la géométrie est un solide fermé et les épaisseurs";
    else if (note == null && !network && wall < 2 * voxel && type != 4)
      note = "Paroi < 2 voxels : réduire Voxel pour des parois nettes";
    return mesh;
  }

  // Ne garde que les morceaux dont la taille (en sommets) atteint `frac` × le plus gros morceau
  static Mesh RemoveIslands(Mesh m, double frac, out int removed, out int kept) {
    // kept is 1 when the mesh is not split, counting the whole mesh as one piece.
    removed = 0; kept = 1;
    Mesh[] pieces = m.SplitDisjointPieces();
    if (pieces == null || pieces.Length < 2) return m;
    int max = pieces.Max(p => p.Vertices.Count);
    // With frac at most 1 the largest piece always survives. Example: frac 0.1 and a largest piece
    // of 5000 vertices keeps pieces of 500 or more.
    Mesh[] keep = pieces.Where(p => p.Vertices.Count >= frac * max).ToArray();
    removed = pieces.Length - keep.Length; kept = keep.Length;
    if (removed == 0) return m;
    var mesh = new Mesh();
    foreach (Mesh p in keep) mesh.Append(p);
    mesh.Normals.ComputeNormals();
    return mesh;
  }

  // Taubin : lissage taille/gonfle qui ne rétrécit pas
  static void Taubin(Mesh m, int passes) {
    Point3d[] v = m.Vertices.ToPoint3dArray();
    int n = v.Length;
    var adj = new HashSet<int>[n];
    for (int i = 0; i < n; i++) adj[i] = new HashSet<int>();
    foreach (MeshFace f in m.Faces.ToArray()) {
      int c = f.IsQuad ? 4 : 3;
      for (int k = 0; k < c; k++) { int a = f[k], b = f[(k + 1) % c]; adj[a].Add(b); adj[b].Add(a); }
    }
    var nb = adj.Select(h => h.ToArray()).ToArray();
    var tmp = new Point3d[n];
    // Each pass is a shrink step with λ = 0.5, then an inflate step with μ = -0.53; the slightly
    // larger |μ| offsets the shrinkage.
    foreach (double lam in Enumerable.Range(0, 2 * passes).Select(k => k % 2 == 0 ? 0.5 : -0.53)) {
      // Reads come from src and writes go to tmp, so each step uses only the previous positions.
      Point3d[] src = v;
      Parallel.For(0, n, i => {
        int[] a = nb[i];
        if (a.Length == 0) { tmp[i] = src[i]; return; }
        double sx = 0, sy = 0, sz = 0;
        foreach (int j in a) { sx += src[j].X; sy += src[j].Y; sz += src[j].Z; }
        Point3d avg = new Point3d(sx / a.Length, sy / a.Length, sz / a.Length);
        tmp[i] = src[i] + (avg - src[i]) * lam;
      });
      // Buffer swap: after the loop, v holds the latest positions.
      Point3d[] swap = tmp; tmp = v; v = swap;
    }
    for (int i = 0; i < n; i++) m.Vertices.SetVertex(i, v[i]);
    m.Normals.ComputeNormals();
  }

  // Flou 3×3×3 séparable : lisse un champ avant l'iso-surface pour adoucir les jonctions.
  static double[] Blur3(double[] a, int nx, int ny, int nz) {
    // This is one axis of a 3-tap box filter. coord gives the position along that axis, so end
    // samples average only their existing neighbours and never wrap into the next row. Example: 0,
    // 3, 6 becomes 1.5, 3, 4.5.
    void Pass(double[] src, double[] dst, long step, int len, Func<long, int> coord) {
      Parallel.For(0, src.Length, i => {
        int p = coord(i); double s = src[i]; int cnt = 1;
        if (p > 0) { s += src[i - step]; cnt++; }
        if (p < len - 1) { s += src[i + step]; cnt++; }
        dst[i] = s / cnt;
      });
    }
    var b = new double[a.Length]; var c = new double[a.Length];
    long sy = nx; long sz = (long)nx * ny;
    Pass(a, b, 1, nx, i => (int)(i % nx));
    Pass(b, c, sy, ny, i => (int)((i / nx) % ny));
    // The last pass reuses b; the input array a is never modified.
    Pass(c, b, sz, nz, i => (int)(i / sz));
    return b;
  }

  // Iso-surface f = 0, matière = f < 0
  static Mesh MarchingTetrahedra(double[] f, Point3d[] pts, int nx, int ny, int nz) {
    var verts = new List<Point3d>();
    var tris = new List<MeshFace>();

    // Cube 2³ : 6 tétraèdres partageant la diagonale 0-7 — triangulation conforme entre voxels voisins.
    // Le sommet i porte les bits x<<0 | y<<1 | z<<2 : son offset linéaire est c[i] = x + y·nx + z·nx·ny.
    int[][] tets = {
      new[] {0,1,3,7}, new[] {0,1,5,7}, new[] {0,2,3,7},
      new[] {0,2,6,7}, new[] {0,4,5,7}, new[] {0,4,6,7} };
    var c = new long[8];
    // Example with nx = 10, ny = 5: corner 7 has offset 1 + 10·(1 + 5) = 61.
    for (int i = 0; i < 8; i++) c[i] = (i & 1) + (long)nx * ((i >> 1 & 1) + (long)ny * (i >> 2 & 1));

    // Cache des sommets d'arête partagé entre tétraèdres voisins : les faces se soudent bord à bord.
    // Clé : plus petit des offsets × nombre de deltas + index du delta de l'arête.
    var deltas = new List<long>();
    var cache = new Dictionary<long, int>(EdgeKey.Cmp);

    // Interpolation linéaire sur l'arête, sommet mis en cache
    int Edge(long a, long ea) {
      // Ordering the endpoints maps the same edge, reached from either tetrahedron, to one key.
      if (a > ea) { long t = ea; ea = a; a = t; }
      // The key is unique because the delta index is below deltas.Count. It is valid only once the
      // delta table below is filled, which happens before the voxel loop.
      long key = a * deltas.Count + deltas.IndexOf(ea - a);
      if (cache.TryGetValue(key, out int v)) return v;
      // Edge only joins an inside node to an outside one, and no value is zero, so t2 lies in (0,
      // 1). Example: f[a] = -1, f[ea] = 3 gives 0.25.
      double t2 = f[a] / (f[a] - f[ea]);
      v = verts.Count;
      verts.Add(pts[a] + (pts[ea] - pts[a]) * t2);
      cache[key] = v;
      return v;
    }

    // Écarts d'offset entre sommets d'un même tétraèdre : petite table, identique pour tous les voxels.
    foreach (int[] tet in tets)
      for (int i = 0; i < 4; i++)
        for (int j = i + 1; j < 4; j++) {
          // Only absolute differences are stored, matching the ordered endpoints in Edge.
          long dx = Math.Abs(c[tet[j]] - c[tet[i]]);
          if (!deltas.Contains(dx)) deltas.Add(dx);
        }

    var vi = new long[4];
    var inside = new bool[4];
    // Each axis stops one short because every cell reads its +1 neighbours.
    for (int k = 0; k < nz - 1; k++)
      for (int j = 0; j < ny - 1; j++)
        for (int i = 0; i < nx - 1; i++) {
          long o = i + (long)nx * (j + (long)ny * k);
          foreach (int[] tet in tets) {
            int nIn = 0;
            for (int i2 = 0; i2 < 4; i2++) {
              vi[i2] = o + c[tet[i2]];
              inside[i2] = f[vi[i2]] < 0;
              if (inside[i2]) nIn++;
            }
            if (nIn == 0 || nIn == 4) continue;
            var ins = new List<long>(); var outs = new List<long>();
            for (int i2 = 0; i2 < 4; i2++) (inside[i2] ? ins : outs).Add(vi[i2]);

            // One corner is separated from the other three, so a single triangle crosses its three
            // edges.
            if (nIn == 1 || nIn == 3) {
              long lone = nIn == 1 ? ins[0] : outs[0];
              var others = nIn == 1 ? outs : ins;
              int a = Edge(lone, others[0]), b = Edge(lone, others[1]), cc = Edge(lone, others[2]);
              AddOriented(verts, tris, a, b, cc, pts, ins);
            } else { // 2-2 : quadrilatère
              // Taken in this order, the four crossing edges form a loop, and the quad is split
              // along the a–c diagonal.
              int a = Edge(ins[0], outs[0]), b = Edge(ins[0], outs[1]), cc = Edge(ins[1], outs[1]), d = Edge(ins[1], outs[0]);
              AddOriented(verts, tris, a, b, cc, pts, ins);
              AddOriented(verts, tris, a, cc, d, pts, ins);
            }
          }
        }

    var mesh = new Mesh();
    mesh.Vertices.AddVertices(verts);
    mesh.Faces.AddFaces(tris);
    mesh.Normals.ComputeNormals();
    mesh.Compact();
    return mesh;
  }

  static void AddOriented(List<Point3d> verts, List<MeshFace> tris, int a, int b, int c, Point3d[] pts, List<long> ins) {
    // Triangles with a repeated vertex are dropped.
    if (a == b || b == c || a == c) return;
    // The winding points the normal away from the centroid of the inside corners, that is out of
    // the material.
    Vector3d n = Vector3d.CrossProduct(verts[b] - verts[a], verts[c] - verts[a]);
    Point3d ci = Point3d.Origin;
    foreach (long i in ins) ci += pts[i];
    ci /= ins.Count;
    Point3d p = (verts[a] + verts[b] + verts[c]) / 3;
    tris.Add(n * (p - ci) >= 0 ? new MeshFace(a, b, c) : new MeshFace(a, c, b));
  }
}
}
