/*
 * Three Grasshopper operator components that transform relief fields without evaluating them:
 * Blend combines two fields, Remap reshapes a field's heights, and Mask limits a field to the
 * neighbourhood of points or curves. Each reads its field inputs through GetField, stops with a
 * remark when one is missing, and wraps a new BlendField, RemapField or MaskField around the
 * inputs. Evaluation is deferred to whatever consumes the output field.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace ReliefTexture
{
    // -------------------------------------------------------------------------------- Blend
    public class BlendComponent : ReliefBase
    {
        public BlendComponent() : base("Field Blend", "Blend",
            "Combine deux champs : Max, Min, Add, Multiply, Subtract, Smooth Max (fusion organique), Lerp, Difference.", "Ops") { }
        public override Guid ComponentGuid => new Guid("0b5799fd-1242-4244-8b4b-8cb10598ecde");
        protected override System.Drawing.Bitmap Icon => Icons.Blend;
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Field inputs take indices 0 and 1, so the mode and numeric inputs start at 2.
            FieldInput(p, "A", "A"); FieldInput(p, "B", "B");
            // The description is built from BlendField.Modes as "0=Name, 1=Name, …", so it stays
            // in step with the list of modes. The default 5 is the sixth entry of that list.
            p.AddIntegerParameter("Mode", "M", string.Join(", ", BlendField.Modes.Select((s, i) => i + "=" + s)), GH_ParamAccess.item, 5);
            Named(p.Param(2), BlendField.Modes);
            p.AddNumberParameter("Factor", "t", "Poids de B (Add, Subtract) ou mélange (Lerp)", GH_ParamAccess.item, 0.5);
            p.AddNumberParameter("Smooth", "k", "Smooth Max : largeur de la fusion (0.05 net … 0.5 très fondu)", GH_ParamAccess.item, 0.15);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p) => FieldOutput(p);
        protected override void SolveInstance(IGH_DataAccess da)
        {
            // Both fields are required; without either one the component gives a remark instead of
            // an output.
            var a = GetField(da, 0); var b = GetField(da, 1);
            if (a == null || b == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Brancher deux champs A et B"); return; }
            int mode = 5; double t = 0.5, k = 0.15;
            da.GetData(2, ref mode); da.GetData(3, ref t); da.GetData(4, ref k);
            da.SetData(0, new FieldGoo(new BlendField(a, b, mode, t, k)));
        }
    }

    // -------------------------------------------------------------------------------- Remap
    public class RemapComponent : ReliefBase
    {
        public RemapComponent() : base("Field Remap", "Remap",
            "Remodèle la hauteur d'un champ : courbe de profil, gamma, terrasses, inversion.", "Ops") { }
        public override Guid ComponentGuid => new Guid("2b7a050c-1c09-4bcb-9940-158d0e352008");
        protected override System.Drawing.Bitmap Icon => Icons.Remap;
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            FieldInput(p, "Field", "F");
            // The curve is optional. When it is absent or has a zero-width or zero-height bounding
            // box, ProfileLut returns null, which Relief.Remap treats as the identity curve.
            p.AddCurveParameter("Profile", "Pf", "Courbe x → y (normalisée dans sa boîte) : crêtes, plateaux, creux (optionnel)", GH_ParamAccess.item);
            p.AddNumberParameter("Gamma", "Ga", "< 1 : gonfle les hauteurs ; > 1 : creuse", GH_ParamAccess.item, 1.0);
            p.AddIntegerParameter("Steps", "St", "Terrasses : nombre de niveaux (0 = continu)", GH_ParamAccess.item, 0);
            p.AddBooleanParameter("Invert", "I", "Inverse les hauteurs (creux ↔ bosses)", GH_ParamAccess.item, false);
            p.Param(1).Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p) => FieldOutput(p);
        protected override void SolveInstance(IGH_DataAccess da)
        {
            var f = GetField(da, 0);
            if (f == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Brancher un champ"); return; }
            Curve cv = null; double gamma = 1; int steps = 0; bool inv = false;
            da.GetData(1, ref cv); da.GetData(2, ref gamma); da.GetData(3, ref steps); da.GetData(4, ref inv);
            // The profile is sampled once into a 256-entry table here, not again for each
            // evaluated point.
            da.SetData(0, new FieldGoo(new RemapField(f, Relief.ProfileLut(cv), gamma, steps, inv)));
        }
    }

    // ---------------------------------------------------------------------------------- Mask
    public class MaskComponent : ReliefBase
    {
        public MaskComponent() : base("Field Mask", "Mask",
            "Limite un champ à la zone d'influence de points ou de courbes ; ailleurs, valeur fixe.", "Ops") { }
        public override Guid ComponentGuid => new Guid("353992bb-6f1c-4d5b-96df-2905f0091603");
        protected override System.Drawing.Bitmap Icon => Icons.Mask;
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            FieldInput(p, "Field", "F");
            // List access: all attractors come in together, and the Attractors helper gathers them
            // from index 1.
            p.AddGeometryParameter("Attractors", "A", "Points ou courbes", GH_ParamAccess.list);
            p.AddNumberParameter("Radius", "R", "Rayon d'influence (unités du modèle)", GH_ParamAccess.item, 20.0);
            p.AddBooleanParameter("Invert", "I", "Inverse : le champ s'éloigne des attracteurs", GH_ParamAccess.item, false);
            p.AddNumberParameter("Outside", "Out", "Valeur hors influence (0 = creux, 1 = plein)", GH_ParamAccess.item, 0.0);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p) => FieldOutput(p);
        protected override void SolveInstance(IGH_DataAccess da)
        {
            var f = GetField(da, 0);
            if (f == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Brancher un champ"); return; }
            double r = 20, outside = 0; bool inv = false;
            // Attractors are not read here. They are gathered from input 1 inside the MaskField
            // construction below.
            da.GetData(2, ref r); da.GetData(3, ref inv); da.GetData(4, ref outside);
            da.SetData(0, new FieldGoo(new MaskField(f, Attractors(da, 1), r, inv, outside)));
        }
    }
}
