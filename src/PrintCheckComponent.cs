/*
 * Reads a mesh, a print direction and material settings, and passes them to PrintCheck.Analyze. It
 * returns the colored risk mesh and the figures from the returned report on the six outputs, in
 * the order they are registered. It adds a warning for an open shell, and otherwise a remark when
 * the thin or overhang shares pass their thresholds.
 */
using System;
using Rhino.Geometry;
using GH = Grasshopper.Kernel;

namespace ReliefTexture {
public class PrintCheckComponent : ReliefBase {
  public PrintCheckComponent() : base("Print Check", "Check",
    "Contrôle d'imprimabilité : parois trop fines, porte-à-faux, petits trous, volume, masse et coût. " +
    "Carte de couleurs : vert OK, orange limite, rouge à corriger. " +
    "Up = direction d'impression (ou de démoulage pour vérifier la dépouille).", "Fabrication") { }

  /// <summary>
  /// Grasshopper identifies the component in saved definitions by this GUID, so it must not change.
  /// </summary>
  public override Guid ComponentGuid => new Guid("D2FA573D-2878-45BC-93B1-B750E9222DD6");
  protected override System.Drawing.Bitmap Icon => Icons.PrintCheck;

  protected override void RegisterInputParams(GH.GH_Component.GH_InputParamManager p) {
    p.AddMeshParameter("Mesh", "M", "Mesh à contrôler (sortie de Relief Apply)", GH.GH_ParamAccess.item);
    p.AddVectorParameter("Up", "U", "Direction de construction (impression) ou de démoulage", GH.GH_ParamAccess.item, Vector3d.ZAxis);
    p.AddNumberParameter("Min Wall", "W", "Épaisseur de paroi minimale (≈ 2 × buse en FDM, 0.5 en résine)", GH.GH_ParamAccess.item, 0.8);
    p.AddNumberParameter("Max Overhang", "A", "Porte-à-faux toléré sans support, en degrés depuis la verticale (45 FDM ; 0 = dépouille stricte en moulage)", GH.GH_ParamAccess.item, 45.0);
    p.AddNumberParameter("Min Hole", "H", "Diamètre de trou minimal (coques ouvertes)", GH.GH_ParamAccess.item, 1.0);
    p.AddNumberParameter("Density", "ρ", "Masse volumique g/cm³ (PLA 1.24, PETG 1.27, résine 1.15, céramique 2.4)", GH.GH_ParamAccess.item, 1.24);
    p.AddNumberParameter("Price", "$", "Prix de la matière par kg", GH.GH_ParamAccess.item, 25.0);
  }
  protected override void RegisterOutputParams(GH.GH_Component.GH_OutputParamManager p) {
    p.AddMeshParameter("Mesh", "M", "Carte de risque colorée", GH.GH_ParamAccess.item);
    p.AddTextParameter("Report", "R", "Rapport", GH.GH_ParamAccess.item);
    p.AddNumberParameter("Volume", "V", "Volume (unités³)", GH.GH_ParamAccess.item);
    p.AddNumberParameter("Mass", "Kg", "Masse (g)", GH.GH_ParamAccess.item);
    p.AddNumberParameter("Cost", "C", "Coût matière", GH.GH_ParamAccess.item);
    p.AddNumberParameter("Thinnest", "Tmin", "Paroi la plus fine mesurée", GH.GH_ParamAccess.item);
  }
  protected override void SolveInstance(GH.IGH_DataAccess da) {
    Mesh body = null; var up = Vector3d.ZAxis;
    double wall = 0.8, overhang = 45, hole = 1, density = 1.24, price = 25;
    // Without a mesh the solve stops and sets no outputs. The other inputs are optional and fall
    // back to the same defaults as their registered values.
    if (!da.GetData(0, ref body) || body == null) return;
    da.GetData(1, ref up); da.GetData(2, ref wall); da.GetData(3, ref overhang);
    da.GetData(4, ref hole); da.GetData(5, ref density); da.GetData(6, ref price);

    var heat = PrintCheck.Analyze(body, up, wall, overhang, hole, density, price, out PrintReport r);
    // The thresholds 0.01 for ThinShare and 0.05 for OverhangShare are only checked for a closed
    // shell, since an open one gets the warning instead.
    if (!r.Closed) AddRuntimeMessage(GH.GH_RuntimeMessageLevel.Warning, "Coque ouverte : pas de volume ni d'épaisseur mesurables");
    else if (r.ThinShare > 0.01 || r.OverhangShare > 0.05)
      AddRuntimeMessage(GH.GH_RuntimeMessageLevel.Remark, "Zones à corriger : voir le rapport et la carte rouge");

    // The SetData indices follow RegisterOutputParams, so adding or reordering an output means
    // changing both together.
    da.SetData(0, heat);
    da.SetData(1, r.Text);
    da.SetData(2, r.Volume);
    da.SetData(3, r.Mass);
    da.SetData(4, r.Cost);
    // An infinite MinWall is output as 0, so the Thinnest output always gets a finite number.
    da.SetData(5, double.IsInfinity(r.MinWall) ? 0 : r.MinWall);
  }
}
}
