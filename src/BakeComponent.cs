/*
 * Samples a Relief field on a regular pixel grid to make a heightmap. The covered rectangle comes
 * from Plane, Width and Height, or from a connected surface's size on world XY, and the pixel
 * count comes from Resolution and the aspect ratio. Heightmap.Bake fills the grid, and
 * Heightmap.BallClosing can then rework it for a ball tool. The values are inverted on request
 * before an optional PNG write. The grid is then output as an ImageField with any inversion
 * undone, together with an info line.
 */
using System;
using System.IO;
using System.Linq;
using Rhino.Geometry;
using Grasshopper.Kernel;

namespace ReliefTexture
{
    /// <summary>Écrit le champ sous forme de carte de hauteur PNG : 16 bits pour la CNC et le
    /// déplacement KeyShot, 8 bits pour la gravure laser. Simule aussi la fraise boule pour
    /// renvoyer le champ réellement usinable et l'écrire dans la même texture, pour que le
    /// rendu montre la pièce produite.</summary>
    public class BakeComponent : ReliefBase
    {
        public BakeComponent()
            : base("Bake Heightmap", "Bake", "Exporte un champ en carte de hauteur PNG : 16 bits pour la CNC et le déplacement KeyShot, 8 bits pour la gravure laser. Simule la fraise boule (Tool Radius) et renvoie le champ usinable pour prévisualiser la pièce réelle.", "Fabrication") { }

        public override Guid ComponentGuid { get { return new Guid("f49f0528-8d71-4d7f-a2d6-03b1c61fb536"); } }
        protected override System.Drawing.Bitmap Icon { get { return Icons.Bake; } }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            FieldInput(p, "Field", "F");
            p.AddSurfaceParameter("Surface", "S", "Optionnel : texture UV de cette surface (à rendre avec Apply en UV Map, ou en déplacement KeyShot)", GH_ParamAccess.item);
            p.AddPlaneParameter("Plane", "Pl", "Plan de l'image (origine = coin bas gauche) si pas de surface", GH_ParamAccess.item, Plane.WorldXY);
            p.AddNumberParameter("Width", "X", "Largeur couverte (unités du modèle)", GH_ParamAccess.item, 100.0);
            p.AddNumberParameter("Height", "Y", "Hauteur couverte ; 0 = carré", GH_ParamAccess.item, 0.0);
            p.AddIntegerParameter("Resolution", "N", "Pixels sur la largeur", GH_ParamAccess.item, 1024);
            p.AddNumberParameter("Depth", "D", "Profondeur de relief (unités du modèle) : sert à la simulation de fraise", GH_ParamAccess.item, 2.0);
            p.AddNumberParameter("Tool Radius", "R", "Rayon de la fraise boule (0 = pas de simulation)", GH_ParamAccess.item, 0.0);
            p.AddTextParameter("Path", "P", "Fichier PNG à écrire (vide = aperçu seulement)", GH_ParamAccess.item);
            p.AddBooleanParameter("16 bit", "16", "PNG 16 bits (CNC, KeyShot) ; sinon 8 bits (laser)", GH_ParamAccess.item, true);
            p.AddBooleanParameter("Invert", "I", "Inverse (laser : noir = gravé profond)", GH_ParamAccess.item, false);
            // SolveInstance reads every input by these positions, and only Surface (1) and Path
            // (8) may stay unconnected.
            p[1].Optional = true;
            p[8].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            FieldOutput(p);
            p.AddTextParameter("Info", "I", "Résolution, taille de pixel, fichier écrit", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            Field f = GetField(da, 0);
            // Without a field the component stops with a remark and sets no output.
            if (f == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Brancher un champ"); return; }
            Surface surf = null;
            Plane plane = Plane.WorldXY;
            double width = 100, height = 0, depth = 2, rTool = 0;
            int res = 1024;
            string path = null;
            bool bit16 = true, invert = false;
            da.GetData(1, ref surf);
            da.GetData(2, ref plane);
            da.GetData(3, ref width);
            da.GetData(4, ref height);
            da.GetData(5, ref res);
            da.GetData(6, ref depth);
            da.GetData(7, ref rTool);
            da.GetData(8, ref path);
            da.GetData(9, ref bit16);
            da.GetData(10, ref invert);
            bool uv = surf != null;
            if (uv)
            {
                // A connected surface overrides Plane, Width and Height: its size gives the
                // covered area and the plane is forced back to world XY.
                surf.GetSurfaceSize(out width, out height);
                plane = Plane.WorldXY;
            }
            // A Height of zero or less means a square area, so Width 100 and Height 0 give 100 ×
            // 100.
            if (height <= 0) height = width;
            if (width <= 0 || res < 2) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Width et Resolution doivent être > 0"); return; }
            int w = Math.Min(8192, res);
            // Pixel width is capped at 8192 and pixel height follows the aspect ratio with a
            // minimum of 2, so Resolution 1024 over 100 × 50 gives 1024 × 512.
            int h = Math.Max(2, (int)Math.Round(w * height / width));
            // The product is taken as long so that large sizes cannot overflow, and 8192 × 8192
            // (about 67 Mpx) is refused.
            if ((long)w * h > 40000000L) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Image trop grande (> 40 Mpx)"); return; }
            if (uv && f.WorldOnly)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Champ défini en 3D : la texture UV ne lui correspondra pas");
            // This is model units per pixel, for example 100 / 1024 ≈ 0.098, and it converts the
            // tool radius into pixels.
            double pixel = width / w;
            float[] hgt = Heightmap.Bake(f, plane, width, height, w, h);
            // simulation de la fraise boule : le champ réellement usinable
            if (rTool > 0)
            {
                double toolPx = rTool / pixel;                  // en pixels
                // A radius of 3 at 0.098 per pixel is about 31 px and passes, but larger radii are
                // clamped to 40 px, so the simulated tool is then smaller than requested.
                if (toolPx > 40) { AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Fraise ≫ pixel : simulation limitée à 40 px de rayon (baisser Resolution)"); toolPx = 40; }
                // Depth is floored at 1e-6 so that a zero or negative value never reaches
                // BallClosing.
                hgt = Heightmap.BallClosing(hgt, w, h, Math.Max(depth, 1e-6), toolPx, pixel);
            }
            if (invert) hgt = hgt.Select(v => 1f - v).ToArray();
            string info = $"{w} × {h} px · pixel {pixel:0.###} · fraise {(rTool > 0 ? rTool.ToString("0.##") : "—")}" + (uv ? " · texture UV de la surface" : "");
            if (!string.IsNullOrWhiteSpace(path))
            {
                try
                {
                    // Relative paths resolve against the process working directory and the parent
                    // folder is created, and any failure here or in the write goes to the catch
                    // below.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                    if (bit16) Heightmap.WritePng16(path, hgt, w, h); else Heightmap.WritePng8(path, hgt, w, h);
                    info += $"\nÉcrit : {path} ({(bit16 ? 16 : 8)} bits) · relief {depth:0.##} pour blanc = 1";
                }
                catch (Exception e)
                {
                    // A failed write only warns: both outputs are still set, but the info has no
                    // written-file line.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Écriture impossible : " + e.Message);
                }
            }
            // le champ renvoyé reflète la pièce usinée, sans l'inversion appliquée à l'image
            float[] final = invert ? hgt.Select(v => 1f - v).ToArray() : hgt;
            // The output holds the grid with inversion undone, so it shows machined heights rather
            // than image values. It sits on the same plane and area as the bake and its label
            // names the tool radius when one was used.
            da.SetData(0, new FieldGoo(new ImageField(final, w, h, plane, width, height, false,
                "Carte usinée" + (rTool > 0 ? " (fraise R" + rTool + ")" : ""))));
            da.SetData(1, info);
        }
    }
}
