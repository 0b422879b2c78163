/*
 * These are Grasshopper components that emboss height fields onto geometry and produce the fields
 * that feed them. ReliefBase holds the shared helpers for reading inputs. They unwrap a Field from
 * generic goo, convert the target to a mesh or brep, and collect attractor points and curves.
 * Another helper turns the warning string returned by Relief.Build into a runtime message of the
 * right level. ReliefComponent builds a PatternField from its own inputs, optionally remaps it
 * through a profile curve, and meshes it in one step. ApplyComponent meshes a field wired in from
 * elsewhere, and the two field components only output fields wrapped in FieldGoo. Inputs are read
 * by position, so SolveInstance, the preset table and the Optional flags all depend on the order
 * in which inputs are registered.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Point = Rhino.Geometry.Point;

namespace ReliefTexture
{
    public class ReliefInfo : GH_AssemblyInfo
    {
        public override string Name => "Relief Texture";
        public override string Description => "Textures génératives (Voronoï, fractale, phyllotaxie, réaction-diffusion, image, texte) embossées en relief sur surfaces et meshes.";
        public override Guid Id => new Guid("260ded0a-c753-4461-9923-ff8e0d445154");
        public override string AuthorName => "TorneLin inc.";
        public override string AuthorContact => "https://tornelin.example";
        public override Bitmap Icon => Icons.Tab;
        public override string Version => typeof(ReliefInfo).Assembly.GetName().Version.ToString(3);
    }

    /// <summary>
    /// Every derived component passes "Relief" as its category and its own sub string as the
    /// subcategory, so they all appear under one tab.
    /// </summary>
    public abstract class ReliefBase : GH_Component
    {
        protected ReliefBase(string name, string nick, string desc, string sub)
            : base(name, nick, desc, "Relief", sub) { }

        /// <summary>
        /// Returns null when the input is missing, holds null, or is neither a FieldGoo nor a
        /// GH_ObjectWrapper whose Value is a Field. Accepting the wrapper lets a field still be
        /// read after it has passed through generic parameters. Callers treat null as an error.
        /// </summary>
        protected static Field GetField(IGH_DataAccess da, int i)
        {
            IGH_Goo goo = null;
            if (!da.GetData(i, ref goo) || goo == null) return null;
            var fg = goo as FieldGoo;
            if (fg != null) return fg.Value;
            var wrap = goo as GH_ObjectWrapper;
            return wrap != null ? wrap.Value as Field : null;
        }
        protected static void FieldInput(GH_InputParamManager p, string name = "Field", string nick = "F")
            => p.AddGenericParameter(name, nick, "Champ de hauteur 0..1 (sortie d'un composant Field ou d'une opération)", GH_ParamAccess.item);
        protected static void FieldOutput(GH_OutputParamManager p)
            => p.AddGenericParameter("Field", "F", "Champ de hauteur 0..1 : à brancher sur Relief Apply ou une opération", GH_ParamAccess.item);

        /// <summary>
        /// The cast throws if the parameter is not an integer parameter. Each name gets its array
        /// index as its value, so the name at position 2 selects integer 2, matching the index the
        /// field constructors receive.
        /// </summary>
        protected static void Named(IGH_Param p, string[] names)
        {
            var param = (Param_Integer)p;
            for (int i = 0; i < names.Length; i++) param.AddNamedValue(names[i], i);
        }
        /// <summary>
        /// Exact mesh conversion is tried first so that mesh input stays a mesh. Otherwise primary
        /// brep conversion takes surfaces and breps. Null means the input is unsupported, which
        /// SolveInstance reports as an error.
        /// </summary>
        protected static GeometryBase ToGeometry(IGH_GeometricGoo goo)
        {
            Mesh m = null; Brep b = null;
            if (GH_Convert.ToMesh(goo, ref m, GH_Conversion.Exact)) return m;
            if (GH_Convert.ToBrep(goo, ref b, GH_Conversion.Primary)) return b;
            return null;
        }
        /// <summary>
        /// Each item is tried as a point first, then as a curve; anything else is dropped without a
        /// message. Points are wrapped in Rhino.Geometry.Point so both kinds fit one GeometryBase
        /// list. An unconnected optional input leaves the list empty.
        /// </summary>
        protected static List<GeometryBase> Attractors(IGH_DataAccess da, int i)
        {
            var list = new List<GeometryBase>();
            var goos = new List<IGH_GeometricGoo>();
            if (da.GetDataList(i, goos)) foreach (var g in goos)
            {
                Point3d p = Point3d.Unset; Curve c = null;
                if (GH_Convert.ToPoint3d(g, ref p, GH_Conversion.Primary)) list.Add(new Point(p));
                else if (GH_Convert.ToCurve(g, ref c, GH_Conversion.Primary)) list.Add(c);
            }
            return list;
        }
        /// <summary>
        /// A null warn adds no message. A warn with a null result is raised as an error. Otherwise
        /// text starting with "Detail auto" becomes a remark and any other text becomes a warning.
        /// </summary>
        protected static void Report(GH_Component c, Mesh result, string warn)
        {
            if (warn == null) return;
            c.AddRuntimeMessage(result == null ? GH_RuntimeMessageLevel.Error
                : (warn.StartsWith("Detail auto") ? GH_RuntimeMessageLevel.Remark : GH_RuntimeMessageLevel.Warning), warn);
        }
    }

    /// <summary>
    /// Builds the pattern field and the relief mesh in a single component. Its first six field
    /// parameters match PatternFieldComponent, and the rest match ApplyComponent.
    /// </summary>
    public class ReliefComponent : ReliefBase
    {
        public ReliefComponent()
            : base("Relief Texture", "Relief", "Embosse une texture générative paramétrique (Voronoï, fractale, organique) sur une surface, un brep ou un mesh. Depth négatif = bas-relief en creux. Clic droit > Presets. Pour combiner des champs : composants Fields / Ops + Relief Apply.", "Texture") { }
        public override Guid ComponentGuid => new Guid("3814d215-695c-4248-8971-18c2efb5312e");
        protected override Bitmap Icon => Icons.Relief;
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGeometryParameter("Geometry", "G", "Surface, Brep ou Mesh à texturer", GH_ParamAccess.item);
            p.AddIntegerParameter("Pattern", "P", "Motif : " + string.Join(", ", Relief.Patterns.Select((s, i) => i + "=" + s)), GH_ParamAccess.item, 0);
            Named(p.Param(1), Relief.Patterns);
            p.AddNumberParameter("Scale", "S", "Taille d'une cellule du motif (unités du modèle)", GH_ParamAccess.item, 10.0);
            p.AddNumberParameter("Depth", "D", "Hauteur du relief le long des normales ; négatif = gravé", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Width", "W", "Épaisseur des parois / netteté (0.05 fin … 1 doux)", GH_ParamAccess.item, 0.25);
            p.AddIntegerParameter("Octaves", "O", "Niveaux de détail fractal", GH_ParamAccess.item, 3);
            p.AddNumberParameter("Warp", "Wp", "Distorsion organique du domaine (0 = géométrique)", GH_ParamAccess.item, 0.3);
            p.AddIntegerParameter("Seed", "Sd", "Graine aléatoire", GH_ParamAccess.item, 0);
            p.AddNumberParameter("Detail", "E", "Longueur d'arête cible du maillage ; 0 = auto (selon le plus petit détail du motif)", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Pierce", "T", "Ajourage 0..1 : perce les zones sous ce seuil, découpe exacte sur l'isoligne (0 = plein)", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Thickness", "Th", "Épaissit en solide fermé, utile pour impression 3D (0 = coque)", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Fade", "F", "Atténue le relief près des bords (surfaces ; unités du modèle)", GH_ParamAccess.item, 0.0);
            p.AddBooleanParameter("UV Map", "UV", "Surfaces : motif qui suit les isocourbes UV au lieu de l'espace 3D", GH_ParamAccess.item, false);
            p.AddNumberParameter("Rim", "Rm", "Rebord autour des trous : hauteur ajoutée (unités du modèle ; négatif = chanfrein)", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Rim Width", "Rw", "Largeur du rebord, en unités du champ (0.02 serré … 0.3 large)", GH_ParamAccess.item, 0.1);
            p.AddGeometryParameter("Attractors", "A", "Points ou courbes : le relief et l'ajourage se concentrent autour (optionnel)", GH_ParamAccess.list);
            p.AddNumberParameter("Radius", "R", "Rayon d'influence des attracteurs (unités du modèle)", GH_ParamAccess.item, 20.0);
            p.AddBooleanParameter("Invert", "I", "Inverse le masque : le motif s'éloigne des attracteurs", GH_ParamAccess.item, false);
            p.AddCurveParameter("Profile", "Pf", "Courbe de remappage de la hauteur (x = entrée, y = sortie, normalisée) : crêtes, plateaux, terrasses (optionnel)", GH_ParamAccess.item);
            // Index 15 is the Attractors list and 18 is the Profile curve. These are the only
            // inputs without a default, so they are marked optional to let the component run when
            // they are unconnected.
            p[15].Optional = true;
            p[18].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p)
            => p.AddMeshParameter("Mesh", "M", "Mesh texturé (couleurs de sommets = hauteur)", GH_ParamAccess.item);

        /// <summary>
        /// Each preset maps an input index to a value: 1 Pattern, 2 Scale, 3 Depth, 4 Width, 5
        /// Octaves, 6 Warp, 9 Pierce, 10 Thickness, 13 Rim, 14 Rim Width. Inputs absent from a
        /// preset keep their current value. Integer inputs receive the value truncated to int.
        /// </summary>
        static readonly (string, Dictionary<int, double>)[] Presets = {
            ("Corail",              new Dictionary<int, double> { {1,3},{2,8},{3,2.5},{4,0.3},{5,4},{6,0.6},{9,0},{10,0},{13,0} }),
            ("Ammonite (nervures)", new Dictionary<int, double> { {1,6},{2,6},{3,1.5},{4,0.35},{5,3},{6,0.15},{9,0},{10,0},{13,0} }),
            ("Lampe biomimétique",  new Dictionary<int, double> { {1,4},{2,14},{3,2},{4,0.22},{5,3},{6,0.45},{9,0.32},{10,1.2},{13,0.8},{14,0.12} }),
            ("Nid d'abeille ajouré",new Dictionary<int, double> { {1,0},{2,6},{3,1.5},{4,0.12},{5,3},{6,0.0},{9,0.5},{10,1.5},{13,0.5},{14,0.08} }),
            ("Écorce",              new Dictionary<int, double> { {1,5},{2,20},{3,3},{4,0.3},{5,4},{6,0.8},{9,0},{10,0},{13,0} }),
            ("Bulles",              new Dictionary<int, double> { {1,1},{2,5},{3,1.5},{4,0.3},{5,3},{6,0.2},{9,0},{10,0},{13,0} }),
            ("Bas-relief gravé",    new Dictionary<int, double> { {1,2},{2,25},{3,-1.5},{4,0.25},{5,5},{6,0.3},{9,0},{10,0},{13,0} }),
        };

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            var preset = Menu_AppendItem(menu, "Presets");
            // The foreach variable is fresh on each iteration, so every menu item's lambda applies
            // its own preset's dictionary.
            foreach (var pr in Presets)
                Menu_AppendItem(preset.DropDown, pr.Item1, (s, e) => ApplyPreset(pr.Item2));
        }
        /// <summary>
        /// The whole preset is one undo step. An input driven by exactly one slider has that slider
        /// moved. An unconnected number or integer input has its stored data replaced by the single
        /// value at path {0}. Inputs wired to anything else are left unchanged. Sliders are expired
        /// without recomputing, and the final ExpireSolution(true) triggers a single solve.
        /// </summary>
        void ApplyPreset(Dictionary<int, double> values)
        {
            RecordUndoEvent("Relief preset");
            foreach (var kv in values)
            {
                var p = Params.Input[kv.Key];
                if (p.SourceCount == 1 && p.Sources[0] is GH_NumberSlider s)
                {
                    // Slider bounds are decimal, and the range is widened before SetSliderValue so
                    // that the preset value lies inside it. For example, Depth -1.5 on a slider
                    // with minimum 0 lowers the minimum to -1.5 first.
                    decimal v = (decimal)kv.Value;
                    if (v < s.Slider.Minimum) s.Slider.Minimum = v;
                    if (v > s.Slider.Maximum) s.Slider.Maximum = v;
                    s.SetSliderValue(v); s.ExpireSolution(false);
                }
                else if (p.SourceCount == 0 && p is Param_Number pn)
                { pn.PersistentData.Clear(); pn.PersistentData.Append(new GH_Number(kv.Value), new GH_Path(0)); }
                else if (p.SourceCount == 0 && p is Param_Integer pi)
                { pi.PersistentData.Clear(); pi.PersistentData.Append(new GH_Integer((int)kv.Value), new GH_Path(0)); }
            }
            ExpireSolution(true);
        }

        /// <summary>
        /// Missing geometry ends the solve silently, while unsupported geometry is reported as an
        /// error. The local defaults equal the registered defaults, so an input that yields no data
        /// keeps the same value.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess da)
        {
            IGH_GeometricGoo geo = null;
            if (!da.GetData(0, ref geo) || geo == null) return;
            var target = ToGeometry(geo);
            if (target == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Géométrie non supportée"); return; }
            int pattern = 0, octaves = 3, seed = 0;
            double scale = 10, width = 0.25, warp = 0.3;
            var opt = new ApplyOptions();
            // Options are read straight into ApplyOptions fields through ref, which only works
            // because they are fields rather than properties. Index 15 is skipped here because the
            // attractor list is read separately by Attractors.
            da.GetData(1, ref pattern); da.GetData(2, ref scale); da.GetData(3, ref opt.Depth);
            da.GetData(4, ref width); da.GetData(5, ref octaves); da.GetData(6, ref warp); da.GetData(7, ref seed);
            da.GetData(8, ref opt.Detail); da.GetData(9, ref opt.Pierce); da.GetData(10, ref opt.Thickness); da.GetData(11, ref opt.Fade);
            da.GetData(12, ref opt.UV); da.GetData(13, ref opt.Rim); da.GetData(14, ref opt.RimWidth);
            da.GetData(16, ref opt.Radius); da.GetData(17, ref opt.Invert);
            opt.Attractors = Attractors(da, 15);
            // Scale is checked only after all inputs are read; zero or a negative value stops the
            // solve before any field is built.
            if (scale <= 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Scale doit être > 0"); return; }
            Field field = new PatternField(pattern, scale, width, octaves, warp, seed);
            Curve profile = null;
            // The profile is applied only when a curve is connected. Relief.ProfileLut turns it
            // into a table, and a RemapField wraps the pattern field so the profile reshapes its
            // heights before meshing.
            if (da.GetData(18, ref profile)) field = new RemapField(field, Relief.ProfileLut(profile), 1.0, 0, false);
            // Build returns a mesh or null, plus an optional message for Report. A null result
            // sets an empty output after the error is raised.
            Mesh result = Relief.Build(target, field, opt, out string warn);
            Report(this, result, warn);
            da.SetData(0, result);
        }
    }

    /// <summary>
    /// Meshes a field produced by other components. Its option inputs follow the same order as
    /// ReliefComponent but start at index 2, so Attractors is 10, Radius 11 and Invert 12.
    /// </summary>
    public class ApplyComponent : ReliefBase
    {
        public ApplyComponent()
            : base("Relief Apply", "Apply", "Applique un champ de hauteur (Fields / Ops) à une surface, un brep ou un mesh : relief, ajourage exact, rebords, épaississement.", "Texture") { }
        public override Guid ComponentGuid => new Guid("1c12c06d-4029-45bd-aeb5-1dd63ff05224");
        protected override Bitmap Icon => Icons.Apply;
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGeometryParameter("Geometry", "G", "Surface, Brep ou Mesh à texturer", GH_ParamAccess.item);
            FieldInput(p);
            p.AddNumberParameter("Depth", "D", "Hauteur du relief le long des normales ; négatif = gravé", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Detail", "E", "Longueur d'arête cible du maillage ; 0 = auto (selon le plus petit détail du champ)", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Pierce", "T", "Ajourage 0..1 : perce les zones sous ce seuil, découpe exacte (0 = plein)", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Thickness", "Th", "Épaissit en solide fermé (0 = coque)", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Fade", "Fd", "Atténue le relief près des bords (surfaces ; unités du modèle)", GH_ParamAccess.item, 0.0);
            p.AddBooleanParameter("UV Map", "UV", "Surfaces : champ échantillonné en coordonnées UV (u·longueur, v·largeur) au lieu de l'espace 3D", GH_ParamAccess.item, false);
            p.AddNumberParameter("Rim", "Rm", "Rebord autour des trous (unités du modèle ; négatif = chanfrein)", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Rim Width", "Rw", "Largeur du rebord, en unités du champ", GH_ParamAccess.item, 0.1);
            p.AddGeometryParameter("Attractors", "A", "Points ou courbes : relief et ajourage concentrés autour (optionnel)", GH_ParamAccess.list);
            p.AddNumberParameter("Radius", "R", "Rayon d'influence des attracteurs", GH_ParamAccess.item, 20.0);
            p.AddBooleanParameter("Invert", "I", "Inverse le masque des attracteurs", GH_ParamAccess.item, false);
            // Attractors, at index 10, is the only input without a default.
            p[10].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p)
            => p.AddMeshParameter("Mesh", "M", "Mesh texturé (couleurs de sommets = hauteur)", GH_ParamAccess.item);

        protected override void SolveInstance(IGH_DataAccess da)
        {
            IGH_GeometricGoo geo = null;
            if (!da.GetData(0, ref geo) || geo == null) return;
            var target = ToGeometry(geo);
            if (target == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Géométrie non supportée"); return; }
            // Null here covers both an unconnected input and a value that is not a field, and both
            // stop the solve with the same error.
            var field = GetField(da, 1);
            if (field == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Entrée F : brancher un champ Relief"); return; }
            var opt = new ApplyOptions();
            da.GetData(2, ref opt.Depth); da.GetData(3, ref opt.Detail); da.GetData(4, ref opt.Pierce);
            da.GetData(5, ref opt.Thickness); da.GetData(6, ref opt.Fade); da.GetData(7, ref opt.UV);
            da.GetData(8, ref opt.Rim); da.GetData(9, ref opt.RimWidth);
            da.GetData(11, ref opt.Radius); da.GetData(12, ref opt.Invert);
            opt.Attractors = Attractors(da, 10);
            Mesh result = Relief.Build(target, field, opt, out string warn);
            Report(this, result, warn);
            da.SetData(0, result);
        }
    }

    /// <summary>
    /// Outputs only the field, wrapped in FieldGoo so that GetField in Relief Apply or an operation
    /// can unwrap it. No geometry is produced, and the pattern is evaluated later when Build
    /// samples the field.
    /// </summary>
    public class PatternFieldComponent : ReliefBase
    {
        public PatternFieldComponent()
            : base("Pattern Field", "Pattern", "Motifs procéduraux 3D : Voronoï (parois, cellules), fractales, organique, Voronoï fractal, nervures.", "Fields") { }
        public override Guid ComponentGuid => new Guid("9b8b9f9e-5d5c-44a3-8c13-7630369ed492");
        protected override Bitmap Icon => Icons.Pattern;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddIntegerParameter("Pattern", "P", "Motif : " + string.Join(", ", Relief.Patterns.Select((s, i) => i + "=" + s)), GH_ParamAccess.item, 0);
            Named(p.Param(0), Relief.Patterns);
            p.AddNumberParameter("Scale", "S", "Taille d'une cellule (unités du modèle)", GH_ParamAccess.item, 10.0);
            p.AddNumberParameter("Width", "W", "Épaisseur des parois / netteté", GH_ParamAccess.item, 0.25);
            p.AddIntegerParameter("Octaves", "O", "Niveaux de détail fractal", GH_ParamAccess.item, 3);
            p.AddNumberParameter("Warp", "Wp", "Distorsion organique du domaine", GH_ParamAccess.item, 0.3);
            p.AddIntegerParameter("Seed", "Sd", "Graine aléatoire", GH_ParamAccess.item, 0);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p) => FieldOutput(p);

        protected override void SolveInstance(IGH_DataAccess da)
        {
            int pattern = 0, octaves = 3, seed = 0;
            double scale = 10, width = 0.25, warp = 0.3;
            da.GetData(0, ref pattern); da.GetData(1, ref scale); da.GetData(2, ref width);
            da.GetData(3, ref octaves); da.GetData(4, ref warp); da.GetData(5, ref seed);
            // The same Scale check as ReliefComponent is applied, so a field with a non-positive
            // cell size is never emitted.
            if (scale <= 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Scale doit être > 0"); return; }
            da.SetData(0, new FieldGoo(new PatternField(pattern, scale, width, octaves, warp, seed)));
        }
    }

    /// <summary>
    /// Outputs a PhyllotaxisField whose seeds are laid out from a plane, count, spacing, growth and
    /// divergence angle. The mode selects how seeds become heights, and Arms and Twist are used by
    /// the log-spiral mode.
    /// </summary>
    public class PhylloFieldComponent : ReliefBase
    {
        public PhylloFieldComponent()
            : base("Phyllotaxis Field", "Phyllo", "Germes en spirale d'or (modèle de Vogel) : tournesol, pomme de pin, écailles, ammonite. Alvéoles, dômes ou nervures en spirale logarithmique.", "Fields") { }
        public override Guid ComponentGuid => new Guid("509095d8-c23b-4915-ae17-5dd5da79e34c");
        protected override Bitmap Icon => Icons.Phyllo;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // The plane's origin is the spiral centre; WorldXY is used when nothing is connected.
            p.AddPlaneParameter("Plane", "Pl", "Plan du motif (origine = centre de la spirale)", GH_ParamAccess.item, Plane.WorldXY);
            p.AddIntegerParameter("Count", "N", "Nombre de germes", GH_ParamAccess.item, 800);
            p.AddNumberParameter("Spacing", "C", "Espacement de base des germes (unités du modèle)", GH_ParamAccess.item, 3.0);
            p.AddNumberParameter("Growth", "G", "Croissance radiale : 0.5 = densité constante (tournesol), > 0.5 = cellules qui grandissent vers l'extérieur (ammonite)", GH_ParamAccess.item, 0.5);
            p.AddNumberParameter("Angle", "Ang", "Angle de divergence en degrés (137.508 = angle d'or)", GH_ParamAccess.item, 137.508);
            p.AddIntegerParameter("Mode", "M", "0 = Alvéoles, 1 = Dômes, 2 = Spirale log", GH_ParamAccess.item, 0);
            // Mode names come from PhylloField.Modes, and each name selects its array index.
            Named(p.Param(5), PhylloField.Modes);
            p.AddNumberParameter("Width", "W", "Épaisseur des parois / netteté", GH_ParamAccess.item, 0.25);
            p.AddIntegerParameter("Arms", "Ar", "Spirale log : nombre de bras (21, 34, 55 = suite de Fibonacci)", GH_ParamAccess.item, 21);
            p.AddNumberParameter("Twist", "Tw", "Spirale log : enroulement (0 = rayons droits)", GH_ParamAccess.item, 8.0);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p) => FieldOutput(p);

        protected override void SolveInstance(IGH_DataAccess da)
        {
            Plane plane = Plane.WorldXY;
            int count = 800, mode = 0, arms = 21;
            double spacing = 3, growth = 0.5, angle = 137.508, width = 0.25, twist = 8;
            da.GetData(0, ref plane); da.GetData(1, ref count); da.GetData(2, ref spacing); da.GetData(3, ref growth);
            da.GetData(4, ref angle); da.GetData(5, ref mode); da.GetData(6, ref width); da.GetData(7, ref arms); da.GetData(8, ref twist);
            // Spacing must be positive and Count at least 2, or no field is output. Growth, Angle,
            // Width, Arms and Twist are passed on without checks here.
            if (spacing <= 0 || count < 2) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Spacing > 0 et Count ≥ 2"); return; }
            // Counts above the cap are clamped rather than rejected. For example, 250000 becomes
            // 200000 with a warning, and the field is still produced.
            if (count > 200000) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Count limité à 200 000"); count = 200000; }
            da.SetData(0, new FieldGoo(new PhylloField(plane, count, spacing, growth, angle, mode, width, arms, twist)));
        }
    }
}
