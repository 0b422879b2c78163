using System;
using System.Linq;
using System.Threading.Tasks;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace ReliefTexture
{
  /// <summary>
  /// Verdict d'impression d'un solide (ou d'une coque ouverte) : volume, masse, coût matière,
  /// porte-à-faux, épaisseurs minimales et trous, avec carte de couleurs directe sur
  /// les sommets du maillage (vert = bon, orange = limite, rouge = impossible).
  /// </summary>
  public sealed class PrintReport
  {
    public bool Closed;
    public double Volume;          // mm³
    public double Area;            // mm²
    public double Mass;            // g (densité du matériau)
    public double Cost;            // coût matière (unité du prix au kg)
    public double MinWall = double.PositiveInfinity; // mm, 1er centile de l'épaisseur locale
    public double ThinShare;       // fraction des sommets sous l'épaisseur minimale
    public double OverhangShare;   // fraction des faces en porte-à-faux au-delà de la limite
    public int Holes;              // coque ouverte : trous
    public int SmallHoles;         // trous de diamètre équivalent < seuil
    public double MinHole = double.PositiveInfinity; // plus petit diamètre équivalent (mm)
    public string Text;
  }

  public static class PrintCheck
  {
    static readonly System.Drawing.Color Ok = System.Drawing.Color.FromArgb(70, 170, 90);
    static readonly System.Drawing.Color Warn = System.Drawing.Color.FromArgb(240, 160, 40);
    static readonly System.Drawing.Color Bad = System.Drawing.Color.FromArgb(215, 50, 50);

    /// <summary>
    /// épaisseur = médiane, par sommet, des distances de rayon intérieur lancées depuis le centre
    /// des faces voisines (seuls les retours sur une face opposée comptent). overhang = la face
    /// descend au-delà de la limite, en excluant les faces posées sur la base (niveau le plus bas).
    /// </summary>
    public static Mesh Analyze(Mesh src, Vector3d up, double minWall, double maxOverhangDeg,
                               double minHole, double density, double pricePerKg, out PrintReport r)
    {
      r = new PrintReport();
      // The analysis and the vertex colours apply to a copy; src is left unchanged.
      var m = src.DuplicateMesh();
      m.Normals.ComputeNormals(); m.FaceNormals.ComputeFaceNormals();
      // A zero-length up vector cannot be unitized, so Z is used instead.
      if (!up.Unitize()) up = Vector3d.ZAxis;
      int nv = m.Vertices.Count;
      var vpos = m.Vertices.ToPoint3dArray();
      var vnorm = m.Normals.ToFloatArray();
      var faces = m.Faces.ToArray();
      r.Closed = m.IsClosed;

      double[] thick = Enumerable.Repeat(double.PositiveInfinity, nv).ToArray();
      if (r.Closed && faces.Length > 0)
      {
        // eps relatif à la boîte englobante ; un retour n'est retenu que si la face touchée
        // fait face à la face de départ (produit scalaire des normales < −0,85).
        double eps = 1e-5 * m.GetBoundingBox(false).Diagonal.Length;
        var ft = new double[faces.Length];
        var fnorm = new Vector3d[faces.Length];
        for (int f = 0; f < faces.Length; f++) fnorm[f] = m.FaceNormals[f];
        Intersection.MeshRay(m, new Ray3d(vpos[faces[0].A], -fnorm[0]));// amorce le cache BVH
        Parallel.For(0, faces.Length, f =>
        {
          var fc = faces[f];
          Point3d cen = fc.IsQuad
            ? (vpos[fc.A] + vpos[fc.B] + vpos[fc.C] + vpos[fc.D]) / 4.0
            : (vpos[fc.A] + vpos[fc.B] + vpos[fc.C]) / 3.0;
          int[] hit;
          // The ray starts eps inside the surface and points inward so it does not hit its own
          // face. The eps is added back to the distance.
          double d = Intersection.MeshRay(m, new Ray3d(cen - fnorm[f] * eps, -fnorm[f]), out hit);
          // A hit counts only when its normal is within about 32° of the reverse of the start
          // face's normal; cos 32° ≈ 0.85. Any other hit leaves the face unmeasured.
          bool ok = d > eps && hit != null && hit.Length > 0 && fnorm[hit[0]] * fnorm[f] < -0.85;
          ft[f] = ok ? d + eps : double.PositiveInfinity;
        });
        var per = new System.Collections.Generic.List<double>[nv];
        for (int f = 0; f < faces.Length; f++)
        {
          if (double.IsInfinity(ft[f])) continue;
          var fc = faces[f];
          foreach (int v in fc.IsQuad ? new[] { fc.A, fc.B, fc.C, fc.D } : new[] { fc.A, fc.B, fc.C })
            (per[v] ?? (per[v] = new System.Collections.Generic.List<double>())).Add(ft[f]);
        }
        Parallel.For(0, nv, v =>
        {
          if (per[v] == null) return;
          per[v].Sort();
          // For even counts this takes the upper median: with 4 values it takes index 2.
          thick[v] = per[v][per[v].Count / 2];
        });
      }

      double low = vpos.Length > 0 ? vpos.Min(p => (Vector3d)p * up) : 0;
      double tol = 1e-3 * m.GetBoundingBox(false).Diagonal.Length;
      // A face is flagged when its downward normal component exceeds this value. At 30° the value
      // is 0.5, so normals within 60° of straight down are flagged.
      double cosLim = Math.Sin(maxOverhangDeg * Math.PI / 180.0);
      bool[] over = new bool[nv];
      int overN = 0;
      for (int f = 0; f < faces.Length; f++)
      {
        if (-((Vector3d)m.FaceNormals[f] * up) <= cosLim) continue;
        var fc = faces[f];
        // Only A, B and C are averaged, even for quads.
        double cd = ((Vector3d)vpos[fc.A] * up + (Vector3d)vpos[fc.B] * up + (Vector3d)vpos[fc.C] * up) / 3.0;
        // Faces lying within tol of the lowest level rest on the build plate and are not
        // overhangs.
        if (cd - low < tol) continue;
        overN++; over[fc.A] = over[fc.B] = over[fc.C] = true;
        if (fc.IsQuad) over[fc.D] = true;
      }

      int thinN = 0;
      for (int v = 0; v < nv; v++)
      {
        // Unmeasured vertices (infinite thickness) are never thin. An overhang alone is enough to
        // mark a vertex red.
        bool bad = thick[v] < minWall || over[v];
        bool warn = !bad && thick[v] < 1.5 * minWall;
        if (thick[v] < minWall) thinN++;
        m.VertexColors.SetColor(v, bad ? Bad : (warn ? Warn : Ok));
      }
      var fin = thick.Where(t => !double.IsInfinity(t)).OrderBy(t => t).ToArray();
      // This is the first percentile: with 250 values it takes index 2, and with fewer than 100 it
      // takes the minimum.
      if (fin.Length > 0) r.MinWall = fin[fin.Length / 100];
      r.ThinShare = nv > 0 ? (double)thinN / nv : 0;
      r.OverhangShare = faces.Length > 0 ? (double)overN / faces.Length : 0;

      if (!r.Closed)
      {
        // Trous = contours fermés hors le contour extérieur (le plus long, s'il dépasse 10× la médiane).
        // Diamètre équivalent = 4·A/P.
        var loops = (m.GetNakedEdges() ?? new Polyline[0]).Where(pl => pl.IsClosed && pl.Count > 3).ToList();
        var len = loops.Select(pl => pl.Length).ToList();
        double median = len.Count > 0 ? len.OrderBy(x => x).ElementAt(len.Count / 2) : 0;
        for (int i = 0; i < loops.Count; i++)
        {
          // Only the longest loop can be the outer boundary, and only if it exceeds ten times the
          // median. A single loop equals its own median, so it counts as a hole.
          if (len[i] > 10 * median && len[i] == len.Max()) continue; // contour extérieur
          // 4A/P equals the diameter for a circle: for r = 5, A = 78.54 and P = 31.42, giving 10.
          double dEq = 4 * LoopArea(loops[i]) / len[i];
          r.Holes++;
          if (dEq < minHole) r.SmallHoles++;
          r.MinHole = Math.Min(r.MinHole, dEq);
        }
      }

      var amp = AreaMassProperties.Compute(m);
      r.Area = amp?.Area ?? 0;
      if (r.Closed)
      {
        // The sign is dropped so that mass and cost are never negative.
        r.Volume = Math.Abs(m.Volume());
        // mm³ → cm³ (g) ; densité en g/cm³ ; prix au kg
        r.Mass = r.Volume / 1000.0 * density;
        r.Cost = r.Mass / 1000.0 * pricePerKg;
      }
      r.Text = Format(r, minWall, maxOverhangDeg, minHole);
      return m;
    }

    // Aire (positive) d'un contour planaire par la formule du shoelace dans le plan ajusté.
    static double LoopArea(Polyline pl)
    {
      Plane.FitPlaneToPoints(pl, out Plane pln);
      double s = 0;
      // The polyline is closed, so its last point repeats the first and each edge is visited once.
      for (int i = 0; i < pl.Count - 1; i++)
      {
        pln.ClosestParameter(pl[i], out double ax, out double ay);
        pln.ClosestParameter(pl[i + 1], out double bx, out double by);
        s += ax * by - bx * ay;
      }
      return Math.Abs(s) / 2.0;
    }

    static string Format(PrintReport r, double minWall, double maxOver, double minHole)
    {
      var s = new System.Text.StringBuilder();
      s.AppendLine(r.Closed ? "Solide fermé : imprimable en l'état." : "Coque ouverte : épaissir (Thickness) avant d'imprimer.");
      if (r.Closed)
        s.AppendLine($"Volume {r.Volume / 1000.0:0.##} cm³ · masse {r.Mass:0.#} g · coût matière {r.Cost:0.00}");
      if (r.Closed && double.IsInfinity(r.MinWall))
        s.AppendLine("Épaisseur : non mesurée");
      if (r.Closed && !double.IsInfinity(r.MinWall))
        s.AppendLine($"Paroi la plus fine {r.MinWall:0.##} (1er centile ; min {minWall}) · {r.ThinShare:P1} de la surface trop fine");
      // Advice is added only when more than 2 % of the faces overhang.
      s.AppendLine($"Porte-à-faux > {maxOver}° : {r.OverhangShare:P1} des faces" + (r.OverhangShare > 0.02 ? " → supports ou réorienter" : ""));
      if (!r.Closed)
        s.AppendLine(r.Holes == 0 ? "Aucun trou détecté" : $"{r.Holes} trous · plus petit Ø éq. {r.MinHole:0.##} · {r.SmallHoles} sous {minHole}");
      s.Append($"Surface {r.Area:0} (unités du modèle, supposées en mm)");
      return s.ToString();
    }
  }
}
