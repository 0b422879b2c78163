/*
 * Supplies the helpers every test uses. Set and Wire configure a component and return it for
 * chaining. Solve adds the objects to a fresh document and runs one solution, and the Out readers
 * unwrap the first output item into Rhino or plugin types. Shared geometry is provided too: a 40 ×
 * 20 sheet, meshed boxes, and a ribs field whose values have a closed form.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace ReliefTexture.Tests
{
    /// <summary>Wires components in a document and solves it, as a user does in Grasshopper.</summary>
    static class Host
    {
        /// <summary>
        /// A planar surface in world XY spanning 0–40 in X and 0–20 in Y. Relief, lattice,
        /// print-check and reaction-diffusion tests all use it.
        /// </summary>
        public static readonly PlaneSurface Sheet = new PlaneSurface(Plane.WorldXY, new Interval(0, 40), new Interval(0, 20));

        public static T Set<T>(this T c, int input, params object[] values) where T : GH_Component
        {
            // Replaces the input's persistent data. Passing several values gives a list.
            c.Params.Input[input].SetPersistentData(values);
            return c;
        }

        public static T Wire<T>(this T c, int input, GH_DocumentObject from, int output = 0) where T : GH_Component
        {
            // A component source is wired from its output at the given index. Any other object,
            // such as a slider, is wired as a parameter itself.
            c.Params.Input[input].AddSource(from is GH_Component src ? src.Params.Output[output] : (IGH_Param)from);
            return c;
        }

        public static GH_NumberSlider Slider(decimal min, decimal max, decimal value)
        {
            var s = new GH_NumberSlider();
            // The bounds are set before the value so that the value falls inside them.
            s.Slider.Minimum = min; s.Slider.Maximum = max; s.SetSliderValue(value);
            return s;
        }

        /// <summary>Adds the objects to a new document and runs one solution.</summary>
        public static GH_Document Solve(params GH_DocumentObject[] objects)
        {
            var doc = new GH_Document();
            foreach (var o in objects) doc.AddObject(o, false);
            // Outputs can be read once this call returns.
            doc.NewSolution(true);
            return doc;
        }

        public static object Out(this GH_Component c, int output = 0)
            => c.Params.Output[output].VolatileData.FirstOrDefault()?.ScriptVariable();

        public static Mesh MeshOut(this GH_Component c, int output = 0) => (Mesh)c.Out(output);

        public static Field FieldOut(this GH_Component c, int output = 0) => (Field)c.Out(output);

        public static IList<string> Messages(this GH_Component c, GH_RuntimeMessageLevel level) => c.RuntimeMessages(level);

        /// <summary>The field's values at the given points.</summary>
        public static double[] At(this Field f, params Point3d[] p)
        {
            var h = new double[p.Length];
            // Eval fills the buffer in place, one value per point and in the same order.
            f.Eval(p, h);
            return h;
        }

        public static Point3d P(double x, double y, double z = 0) => new Point3d(x, y, z);

        /// <summary>Pattern Field giving ribs along X with no warp: h = |cos(π x / scale)|.</summary>
        public static PatternFieldComponent Ribs(double scale = 10) => new PatternFieldComponent().Set(0, 6).Set(1, scale).Set(2, 1.0).Set(4, 0.0);
        /// <summary>
        /// The closed form of Ribs: 1 at x = 0, 0 at x = scale/2 (since |cos(π/2)| = 0), and a
        /// period equal to scale.
        /// </summary>
        public static double Rib(double x, double scale = 10) => System.Math.Abs(System.Math.Cos(System.Math.PI * x / scale));

        public static Mesh Box(double size, double edge)
        {
            var m = new Mesh();
            var brep = Brep.CreateFromBox(new BoundingBox(P(0, 0, 0), P(size, size, size)));
            foreach (var part in Mesh.CreateFromBrep(brep, new MeshingParameters { MaximumEdgeLength = edge })) m.Append(part);
            // A weld angle of π merges every set of coincident vertices. The separately meshed
            // faces of the box thus become one closed mesh.
            m.Weld(System.Math.PI);
            return m;
        }
    }
}
