/*
 * Three Grasshopper components each produce a relief height field. One reads a grayscale image
 * file and places it on a plane, one builds a field from text through ImageField.FromText, and one
 * grows a Gray-Scott reaction-diffusion pattern on the vertices of a mesh made from the input
 * geometry. Each one reads its inputs by the indices they were registered with, checks them, and
 * wraps the result in a FieldGoo on output 0. The reaction-diffusion component chains
 * Relief.BaseMesh, Relief.WeldByPosition and Relief.GrayScott, then wraps the per-vertex values in
 * a MeshField and also outputs the colored mesh.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace ReliefTexture
{
    // ---------------------------------------------------------------------------------- Image
    public class ImageFieldComponent : ReliefBase
    {
        public ImageFieldComponent() : base("Image Field", "Image",
            "Image en niveaux de gris (photo, logo, carte de hauteur) projetée sur un plan : clair = haut.", "Fields") { }
        public override Guid ComponentGuid => new Guid("d86343ec-60b7-4d4e-90e2-f4752e7519b6");
        protected override Bitmap Icon => Icons.Image;
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("Path", "Path", "Fichier image (png, jpg, bmp, tif)", GH_ParamAccess.item);
            p.AddPlaneParameter("Plane", "Pl", "Plan de projection (origine = coin bas gauche de l'image)", GH_ParamAccess.item, Plane.WorldXY);
            p.AddNumberParameter("Width", "X", "Largeur de l'image dans le modèle", GH_ParamAccess.item, 100);
            // A height of 0 or less is replaced in SolveInstance by the width scaled to the
            // image's aspect ratio.
            p.AddNumberParameter("Height", "Y", "Hauteur dans le modèle ; 0 = proportions de l'image", GH_ParamAccess.item, 0);
            p.AddBooleanParameter("Tile", "Ti", "Répète l'image (motif sans fin)", GH_ParamAccess.item, false);
            p.AddNumberParameter("Blur", "Bl", "Adoucissement (unités du modèle)", GH_ParamAccess.item, 0);
            p.AddBooleanParameter("Invert", "I", "Inverse : sombre = haut", GH_ParamAccess.item, false);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p) => FieldOutput(p);
        protected override void SolveInstance(IGH_DataAccess da)
        {
            string path = null; var pl = Plane.WorldXY; double w = 100, h = 0, blur = 0; bool tile = false, inv = false;
            // Path is the only required input; without it the component outputs nothing and shows
            // no message.
            if (!da.GetData(0, ref path)) return;
            da.GetData(1, ref pl); da.GetData(2, ref w); da.GetData(3, ref h); da.GetData(4, ref tile); da.GetData(5, ref blur); da.GetData(6, ref inv);
            if (!File.Exists(path)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Fichier introuvable : " + path); return; }
            // The bitmap is disposed when this block ends, so everything that needs its pixels
            // must run inside it.
            using (Bitmap bmp = new Bitmap(path))
            {
                int iw = bmp.Width, ih = bmp.Height;
                // At least 2×2 pixels are required, which rejects 1-pixel images.
                if (iw < 2 || ih < 2) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Image trop petite"); return; }
                // Example: w = 100 on an 800×600 image gives h = 100·600/800 = 75, keeping the
                // image's proportions.
                if (h <= 0) h = w * ih / iw;
                var v = ImageField.Gray(bmp);
                // Blur is given in model units and converted to pixels with the pixels-per-unit
                // ratio iw / w. Example: blur 2, iw 1000, w 100 gives a 20 px radius. The 1e-9
                // floor keeps a zero or negative width from dividing by zero.
                v = ImageField.Blur(v, iw, ih, (int)Math.Round(blur * iw / Math.Max(w, 1e-9)));
                // Inversion mirrors each sample around 0.5, so dark areas become high.
                if (inv) for (int i = 0; i < v.Length; i++) v[i] = 1 - v[i];
                // Only the file name, not the full path, goes into the field as its label.
                da.SetData(0, new FieldGoo(new ImageField(v, iw, ih, pl, w, h, tile, Path.GetFileName(path))));
            }
        }
    }

    // ---------------------------------------------------------------------------------- Text
    public class TextFieldComponent : ReliefBase
    {
        public TextFieldComponent() : base("Text Field", "Text",
            "Texte en relief (plaque, médaille, signature, packaging) : lettres hautes, bords adoucis par Bevel.", "Fields") { }
        public override Guid ComponentGuid => new Guid("e0f8464b-032d-44db-a9e1-b5312616de41");
        protected override Bitmap Icon => Icons.Text;
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("Text", "Tx", "Texte (plusieurs lignes acceptées)", GH_ParamAccess.item, "TorneLin");
            p.AddTextParameter("Font", "Fo", "Police installée", GH_ParamAccess.item, "Arial");
            p.AddBooleanParameter("Bold", "B", "Gras", GH_ParamAccess.item, true);
            p.AddPlaneParameter("Plane", "Pl", "Plan du texte (origine = coin bas gauche)", GH_ParamAccess.item, Plane.WorldXY);
            p.AddNumberParameter("Size", "Sz", "Hauteur de police (unités du modèle)", GH_ParamAccess.item, 20);
            p.AddNumberParameter("Bevel", "Bv", "Largeur de l'arrondi des bords (unités du modèle)", GH_ParamAccess.item, 0.8);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p) => FieldOutput(p);
        protected override void SolveInstance(IGH_DataAccess da)
        {
            // These defaults repeat the registered defaults and are kept when an input gets no
            // data.
            string txt = "TorneLin", font = "Arial"; bool bold = true; var pl = Plane.WorldXY; double size = 20, bev = 0.8;
            da.GetData(0, ref txt); da.GetData(1, ref font); da.GetData(2, ref bold);
            da.GetData(3, ref pl); da.GetData(4, ref size); da.GetData(5, ref bev);
            // Empty text or a size of 0 or less leaves the output empty, with no message.
            if (string.IsNullOrEmpty(txt) || size <= 0) return;
            // A negative bevel is clamped to 0 before the field is built.
            da.SetData(0, new FieldGoo(ImageField.FromText(txt, font, bold, pl, size, Math.Max(0, bev))));
        }
    }

    // ------------------------------------------------------------------ Reaction-Diffusion
    // Gray-Scott lancé directement sur le maillage de la géométrie : aucune distorsion UV.
    public class ReactionDiffusionComponent : ReliefBase
    {
        /// <summary>
        /// The names are shown on the Type input. They are matched by index to the FK table below,
        /// so both arrays must keep the same order and length.
        /// </summary>
        public static readonly string[] Types = { "Corail", "Labyrinthe", "Taches", "Vers", "Trous", "Mitose" };
        /// <summary>
        /// Feed and kill rates passed to the Gray-Scott update, one pair per entry in Types.
        /// </summary>
        internal static readonly (double F, double K)[] FK =
        {
            (0.0545, 0.0620),  // corail
            (0.0290, 0.0570),  // labyrinthe
            (0.0350, 0.0650),  // taches
            (0.0780, 0.0610),  // vers
            (0.0390, 0.0580),  // trous
            (0.0367, 0.0649),  // mitose
        };

        public ReactionDiffusionComponent() : base("Reaction-Diffusion Field", "R-D",
            "Réaction-diffusion de Gray-Scott calculée directement sur la géométrie : corail, labyrinthe, " +
            "taches, vers… sans distorsion UV. Calcul lourd : ne se relance que si ses entrées changent.", "Fields") { }
        public override Guid ComponentGuid => new Guid("7ce10105-df4c-44ef-ad6f-41e3cbcd0d85");
        protected override Bitmap Icon => Icons.ReactionDiffusion;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGeometryParameter("Geometry", "G", "Surface, Brep ou Mesh sur lequel faire croître le motif", GH_ParamAccess.item);
            p.AddIntegerParameter("Type", "Ty", "0 Corail, 1 Labyrinthe, 2 Taches, 3 Vers, 4 Trous, 5 Mitose", GH_ParamAccess.item, 0);
            Named(p.Param(1), Types);
            p.AddNumberParameter("Cell", "C", "Taille de maille du calcul = échelle du motif (≈ 1/10 d'un motif) ; 0 = auto (~60 000 sommets)", GH_ParamAccess.item, 0.0);
            p.AddIntegerParameter("Iterations", "N", "Pas de simulation (plus = motif plus mûr)", GH_ParamAccess.item, 4000);
            p.AddIntegerParameter("Seed", "Sd", "Graine des germes", GH_ParamAccess.item, 0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            FieldOutput(p);
            p.AddMeshParameter("Mesh", "M", "Mesh de calcul coloré par la concentration (aperçu)", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            IGH_GeometricGoo goo = null;
            if (!da.GetData(0, ref goo) || goo == null) return;
            // Turns the wrapped goo into Rhino geometry. A null result means a type that the mesh
            // builder cannot take.
            GeometryBase support = ToGeometry(goo);
            if (support == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Géométrie non supportée"); return; }

            int type = 0, iter = 4000, seed = 0; double cell = 0;
            da.GetData(1, ref type); da.GetData(2, ref cell); da.GetData(3, ref iter); da.GetData(4, ref seed);
            // An out-of-range Type is clamped into FK, so for example 9 selects the last entry.
            type = Math.Max(0, Math.Min(FK.Length - 1, type));

            // Cell = taille de maille du calcul = echelle du motif. On en deduit le nombre de
            // sommets et on plafonne pour ne pas exploser la memoire par inadvertance.
            double area = Relief.Area(support);
            // The automatic cell size targets about 60,000 vertices, because area / cell² ≈
            // 60,000. Example: an area of 600 gives cell = √(600/60000) = 0.1. A zero area falls
            // back to 1.
            if (cell <= 0) cell = area > 0 ? Math.Sqrt(area / 60000.0) : 1.0;
            // The vertex estimate area / cell² is checked before any meshing. Example: area 10,000
            // with cell 0.05 gives 4,000,000, which is over 1.5 M, so the component stops.
            if (area / (cell * cell) > 1.5e6) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Cell trop petit (> 1,5 M sommets)"); return; }

            // The normals, UV points and border distances are not needed here and are discarded.
            // Only the mesh and a possible error text are used.
            Mesh m = Relief.BaseMesh(support, cell, out _, out _, out _, out string bad);
            if (m == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, bad); return; }
            m = Relief.WeldByPosition(m, 1e-6 * Math.Max(1.0, m.GetBoundingBox(false).Diagonal.Length), out _);   // ferme la diffusion aux coutures
            // The iteration count is forced to at least 1. A non-null warn means the pattern died
            // out, and the values are then left unnormalized.
            double[] u = Relief.GrayScott(m, FK[type].F, FK[type].K, Math.Max(1, iter), seed, out string warn);
            if (warn != null) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, warn);

            // colore le mesh pour la visualisation (clair = concentration haute)
            foreach (var t in u) { int g = (int)(40 + 215 * t); m.VertexColors.Add(Color.FromArgb(g, g, g)); }
            m.Normals.ComputeNormals();

            double range = 3 * cell;   // le motif varie a l'echelle de sa maille de simulation
            // The same mesh object is passed both to the field and to the preview output.
            da.SetData(0, new FieldGoo(new MeshField(m, u, range, "Réaction-diffusion " + Types[type])));
            da.SetData(1, m);
        }
    }
}
