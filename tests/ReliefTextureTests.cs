/*
 * Tests the Relief component, which displaces geometry along its normals by a field's height. On
 * the sheet it checks the mesh resolution and the heights, including a profile curve that inverts
 * them. It also checks outward displacement on brep and mesh boxes, the errors for bad scale or
 * geometry, and the Presets menu. A preset edits inputs, moves singly wired sliders, and triggers
 * one solution under one undo record.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;
using static ReliefTexture.Tests.Host;

namespace ReliefTexture.Tests
{
    public class ReliefTextureTests
    {
        [Fact]
        public void EmbossesAPatternAlongTheSurfaceNormal()
        {
            // Input 3 is a depth of 2 and input 8 is 0.5. On the 40 × 20 sheet this gives 40 / 0.5
            // + 1 = 81 by 41 vertices.
            var relief = new ReliefComponent().Set(0, Sheet).Set(3, 2.0).Set(8, 0.5);
            // A falling profile turns the heights upside down.
            var profiled = new ReliefComponent().Set(0, Sheet).Set(3, 2.0).Set(8, 0.5).Set(18, new PolylineCurve(new[] { P(0, 1), P(1, 0) }));
            Solve(relief, profiled);

            var m = relief.MeshOut();
            Assert.Empty(relief.Messages(GH_RuntimeMessageLevel.Error));
            Assert.Equal(81 * 41, m.Vertices.Count);
            Assert.Equal(m.Vertices.Count, m.VertexColors.Count);
            Assert.InRange(m.Vertices.Min(v => v.Z), 0, 0.01);
            Assert.InRange(m.Vertices.Max(v => v.Z), 1.9, 2.0);
            // Pattern 0 is Voronoi Ridges of 10-unit cells: heights follow the field.
            var f = new PatternField(0, 10, 0.25, 3, 0.3, 0);
            // Heights are compared on the flattened vertices so that their Z does not affect the
            // sampling.
            var flat = m.Vertices.Select(v => new Point3d(v.X, v.Y, 0)).ToArray();
            var h = f.At(flat);
            // Every 97th vertex is checked: Z must be 2 · h.
            for (int i = 0; i < flat.Length; i += 97) Assert.Equal(2 * h[i], m.Vertices[i].Z, 6);
            // The profile from (0, 1) to (1, 0) maps h to 1 − h, so Z ≈ 2(1 − h) within 1e-3.
            for (int i = 0; i < flat.Length; i += 97) Assert.InRange(profiled.MeshOut().Vertices[i].Z, 2 * (1 - h[i]) - 1e-3, 2 * (1 - h[i]) + 1e-3);
        }

        [Fact]
        public void BrepAndMeshInputsAreMeshedAndDisplacedOutward()
        {
            var brep = Brep.CreateFromBox(new BoundingBox(P(0, 0, 0), P(10, 10, 10)));
            var onBrep = new ReliefComponent().Set(0, brep).Set(8, 0.5);
            var onMesh = new ReliefComponent().Set(0, Box(10, 5)).Set(8, 0.5);
            Solve(onBrep, onMesh);

            foreach (var m in new[] { onBrep.MeshOut(), onMesh.MeshOut() })
            {
                Assert.True(m.IsClosed);
                var bb = m.GetBoundingBox(true);
                Assert.InRange(bb.Min.X, -1.0, -0.5);
                Assert.InRange(bb.Max.Z, 10.5, 11.0);
                // Every vertex stays at a Chebyshev distance of at least 5 from the cube centre,
                // so nothing moves inward.
                Assert.True(m.Vertices.All(v => Math.Max(Math.Max(Math.Abs(v.X - 5), Math.Abs(v.Y - 5)), Math.Abs(v.Z - 5)) >= 5 - 1e-9));
            }
        }

        [Fact]
        public void NonPositiveScaleOrUnsupportedGeometryIsAnError()
        {
            var scale = new ReliefComponent().Set(0, Sheet).Set(2, 0.0);
            var curve = new ReliefComponent().Set(0, new PolylineCurve(new[] { P(0, 0), P(1, 1) }));
            Solve(scale, curve);

            Assert.Equal(new[] { "Scale doit être > 0" }, scale.Messages(GH_RuntimeMessageLevel.Error));
            Assert.Equal(new[] { "Géométrie non supportée" }, curve.Messages(GH_RuntimeMessageLevel.Error));
            // After an error the output is empty.
            Assert.Null(scale.Out());
        }

        /// <summary>
        /// Builds the context menu, finds the Presets submenu, and clicks the named item as a user
        /// would.
        /// </summary>
        static void ClickPreset(GH_Component c, string name)
        {
            var menu = new ContextMenuStrip();
            c.AppendMenuItems(menu);
            var presets = (ToolStripMenuItem)menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Presets");
            presets.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == name).PerformClick();
        }

        [Fact]
        public void PresetWidensAndMovesAWiredSliderAndSetsUnwiredInputsThenSolvesOnce()
        {
            // A slider from 0 to 10, set at 1, is wired to the depth input 3.
            var depth = Slider(0, 10, 1);
            var relief = new ReliefComponent().Set(0, Sheet).Set(8, 0.5).Wire(3, depth);
            var doc = Solve(depth, relief);
            Assert.True(relief.MeshOut().Vertices.Min(v => v.Z) >= 0);

            ClickPreset(relief, "Bas-relief gravé");

            // The preset's negative depth lies below the slider range, so the minimum is widened
            // to −1.5 before the value is moved there.
            Assert.Equal(-1.5m, depth.Slider.Minimum);
            Assert.Equal(-1.5m, depth.Slider.Value);
            // The unwired inputs 2 and 1 receive new persistent data.
            Assert.Equal(25.0, ((Param_Number)relief.Params.Input[2]).PersistentData.Single().Value);
            Assert.Equal(2, ((Param_Integer)relief.Params.Input[1]).PersistentData.Single().Value);
            Assert.Equal("Relief preset", doc.UndoServer.FirstUndoName);
            // The whole preset is recorded as a single undo step.
            Assert.Equal(1, doc.UndoServer.UndoCount);
            // The recompute engraves: depth is now negative.
            Assert.True(relief.MeshOut().Vertices.Max(v => v.Z) <= 1e-9);
            Assert.True(relief.MeshOut().Vertices.Min(v => v.Z) < -0.5);
        }

        [Fact]
        public void PresetLeavesAnInputWiredToAnythingButOneSlider()
        {
            var scale = Slider(1, 50, 10);
            var depth = Slider(0, 10, 1);
            // Depth is wired to two sliders, so the preset leaves it alone. Scale has one slider,
            // and the preset moves that slider to 8.
            var relief = new ReliefComponent().Set(0, Sheet).Set(8, 0.5).Wire(2, scale).Wire(3, depth).Wire(3, Slider(0, 10, 1));
            Solve(scale, depth, relief);

            ClickPreset(relief, "Corail");

            Assert.Equal(8m, scale.Slider.Value);
            Assert.Equal(1m, depth.Slider.Value);
        }
    }
}
