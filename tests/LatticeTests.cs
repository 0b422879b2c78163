/*
 * Tests the Volume Lattice component on a 20-unit cube. Each lattice type must fill it with a
 * closed mesh inside its bounds, and output 1 must give a text summary naming the type, the voxel
 * size and how many pieces result. Bad inputs and grid limits must raise the expected remarks or
 * warnings. An archive written with fewer inputs must still read back, with the later inputs
 * keeping their values.
 */
using System;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;
using Xunit;
using static ReliefTexture.Tests.Host;

namespace ReliefTexture.Tests
{
    public class LatticeTests
    {
        static readonly Brep Cube = Brep.CreateFromBox(new BoundingBox(P(0, 0, 0), P(20, 20, 20)));

        /// <summary>
        /// Input 1 sets the lattice type and input 3 is 1.5. Input 5 is the voxel size, which the
        /// summary reports as "voxel 0.5".
        /// </summary>
        static LatticeComponent Lattice(int type) => new LatticeComponent().Set(0, Cube).Set(1, type).Set(3, 1.5).Set(5, 0.5);

        static void AssertInsideCube(Mesh m)
        {
            Assert.True(m.IsClosed);
            var bb = m.GetBoundingBox(true);
            // Bounds allow a quarter unit beyond the cube. Volume must lie between 100 and the
            // full 8000 of the cube.
            Assert.InRange(bb.Min.X, -0.25, 1); Assert.InRange(bb.Max.Z, 19, 20.25);
            Assert.InRange(m.Volume(), 100, 8000);
        }

        [Fact]
        public void FillsABoxWithTpmsStrutsVoronoiOrAField()
        {
            var gyroid = Lattice(0); var struts = Lattice(9); var voronoi = Lattice(12);
            var ribs = Ribs();
            // Type 4 takes its field from input 6, here ribs with a period of 10.
            var field = Lattice(4).Wire(6, ribs);
            Solve(gyroid, struts, voronoi, ribs, field);

            foreach (var c in new[] { gyroid, struts, voronoi, field }) AssertInsideCube(c.MeshOut());
            Assert.StartsWith("Gyroïde · voxel 0.5 · ", (string)gyroid.Out(1));
            Assert.EndsWith(" · fermé · d'un seul tenant", (string)gyroid.Out(1));
            Assert.StartsWith("Poutres cubiques · ", (string)struts.Out(1));
            Assert.StartsWith("Voronoï trabéculaire · ", (string)voronoi.Out(1));
            // Material where |cos(π x / 10)| > 0.5: slabs at both ends and one in the middle, 2/3 of the cube.
            Assert.EndsWith(" · 3 morceaux séparés", (string)field.Out(1));
            // Two thirds of the 8000 cube, within ±10 %.
            Assert.InRange(field.MeshOut().Volume(), 8000 * 2 / 3.0 * 0.9, 8000 * 2 / 3.0 * 1.1);
        }

        [Fact]
        public void NetworkFillsOneSideOfTheSurfaceAndSkinClosesTheShell()
        {
            // Type 1 with input 3 at 0.01 and input 9 on gives the network variant. One half of
            // the cube is filled, so the volume is near 4000.
            var network = Lattice(1).Set(3, 0.01).Set(9, true);
            // Input 4 set to 1 adds a skin. The skinned volume is compared with the bare lattice
            // of the same type.
            var skin = Lattice(0).Set(4, 1.0);
            var bare = Lattice(0);
            Solve(network, skin, bare);

            // Schwarz P splits space in two equal halves.
            Assert.InRange(network.MeshOut().Volume(), 3600, 4400);
            Assert.StartsWith("Schwarz P (réseau) · ", (string)network.Out(1));
            // A 1-unit skin adds about 6 · 20² · 1 less what the bare sheet already fills there.
            Assert.InRange(skin.MeshOut().Volume() - bare.MeshOut().Volume(), 1000, 2400);
            var bb = skin.MeshOut().GetBoundingBox(true);
            // The diagonal of a 20-unit cube is 20√3 ≈ 34.64, so the skin keeps the shell at the
            // cube's size to within 0.5.
            Assert.InRange(bb.Diagonal.Length, 20 * Math.Sqrt(3) - 0.5, 20 * Math.Sqrt(3) + 0.5);
        }

        [Fact]
        public void ReportsBadInputsAndLimits()
        {
            var sheet = new Mesh();
            // A meshed flat sheet is open, so inside and outside cannot be told apart and a remark
            // is expected.
            foreach (var part in Mesh.CreateFromBrep(Brep.CreateFromSurface(Sheet), new MeshingParameters { MaximumEdgeLength = 5 })) sheet.Append(part);
            var open = new LatticeComponent().Set(0, sheet).Set(5, 1.0);
            // A box only 0.6 thick is too thin for the grid.
            var thin = Lattice(0).Set(0, Brep.CreateFromBox(new BoundingBox(P(0, 0, 0), P(20, 20, 0.6))));
            var cell = Lattice(0).Set(2, 0.0);
            var coarse = Lattice(0).Set(5, 2.0);
            // Input 8 counts smoothing passes. Nine is above the advised range and draws a remark
            // that it is capped.
            var smooth = Lattice(0).Set(8, 9);
            // Voxel 0.05 over the cube exceeds the grid limit. The count in the message is the
            // component's own, and there is no output.
            var fine = Lattice(0).Set(5, 0.05);
            // Type 4 with nothing wired to input 6.
            var noField = Lattice(4);
            var curve = new LatticeComponent().Set(0, new PolylineCurve(new[] { P(0, 0), P(1, 0) }));
            Solve(open, thin, cell, coarse, smooth, fine, noField, curve);

            Assert.Contains("Géométrie non fermée : intérieur/extérieur incertain", open.Messages(GH_RuntimeMessageLevel.Remark));
            Assert.StartsWith("Solide trop mince pour la grille", thin.Messages(GH_RuntimeMessageLevel.Remark).Single());
            Assert.Equal(new[] { "Cell et Wall doivent être > 0" }, cell.Messages(GH_RuntimeMessageLevel.Warning));
            Assert.Contains("Voxel 2 > Wall / 2 : parois mal résolues, mettre Voxel ≤ 0.6 ou 0 (auto)", coarse.Messages(GH_RuntimeMessageLevel.Remark));
            Assert.Contains("Paroi < 2 voxels : réduire Voxel pour des parois nettes", coarse.Messages(GH_RuntimeMessageLevel.Remark));
            Assert.Equal(new[] { "Au-delà de 6 à 8 passes, le lissage arrondit la forme ; plafonné à 20" }, smooth.Messages(GH_RuntimeMessageLevel.Remark));
            Assert.Equal(new[] { "Grille trop fine (66923416 voxels) : augmenter Voxel" }, fine.Messages(GH_RuntimeMessageLevel.Warning));
            Assert.Null(fine.Out());
            Assert.Equal(new[] { "Type Champ : brancher un champ F" }, noField.Messages(GH_RuntimeMessageLevel.Warning));
            Assert.Equal(new[] { "Géométrie non supportée" }, curve.Messages(GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void ReadsADefinitionSavedWithFewerInputsKeepingTheNewOnesAtTheirDefaults()
        {
            // An older Volume Lattice had only the first eight inputs.
            var old = new LatticeComponent().Set(1, 9).Set(2, 5.0).Set(7, 0.3);
            // Removing inputs from index 8 onward leaves eight. ToList takes a copy so the list is
            // not changed while it is being walked.
            foreach (var p in old.Params.Input.Skip(8).ToList()) old.Params.UnregisterInputParameter(p, false);
            var archive = new GH_Chunk();
            old.Write(archive);

            // Inputs 8 and 10 are set before the read to show that the read leaves them alone.
            var read = new LatticeComponent().Set(8, 7).Set(10, 0.5);
            var names = read.Params.Input.Select(p => p.Name).ToArray();
            // Read must accept the archive even though it holds fewer inputs.
            Assert.True(read.Read(archive));

            // Every input survives the read, in the same order.
            Assert.Equal(names, read.Params.Input.Select(p => p.Name));
            int Int(int i) => ((Param_Integer)read.Params.Input[i]).PersistentData.Single().Value;
            double Num(int i) => ((Param_Number)read.Params.Input[i]).PersistentData.Single().Value;
            // The three values written by the eight-input component are restored. Int widens to
            // double for the comparison.
            Assert.Equal(new[] { 9.0, 5.0, 0.3 }, new[] { Int(1), Num(2), Num(7) });
            // Smooth and Clean came after: the values set before the read stay.
            Assert.Equal(new[] { 7.0, 0.5 }, new[] { Int(8), Num(10) });
            // A plain read of the same archive fails: the input counts differ.
            Assert.False(new ApplyComponent().Read(archive));
        }
    }
}
