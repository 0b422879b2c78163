/*
 * Drives ApplyComponent through the Host helpers. Each test builds a ribbed pattern source with
 * Ribs, wires it into the component's field input, sets numbered inputs, solves the components in
 * order and then inspects the output mesh or the runtime messages. Expected heights come from Rib,
 * the source's value at a given x, so assertions can check vertex by vertex. The shared Apply
 * helper fixes the geometry, the field wire and input 3 before the test's own settings, and it
 * solves the source before the component. Only the message tests build their components by hand,
 * to add a mask or to leave the field unwired.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;
using static ReliefTexture.Tests.Host;

namespace ReliefTexture.Tests
{
    public class ApplyTests
    {
        /// <summary>
        /// The caller's settings run after the defaults, so they can also replace input 3. geo
        /// replaces Sheet when a test needs the surface moved.
        /// </summary>
        static Mesh Apply(Action<ApplyComponent> inputs, GeometryBase geo = null)
        {
            var ribs = Ribs();
            var apply = new ApplyComponent().Set(0, geo ?? Sheet).Wire(1, ribs).Set(3, 0.5);
            inputs(apply);
            Solve(ribs, apply);
            return apply.MeshOut();
        }

        [Fact]
        public void DisplacesByDepthTimesTheField()
        {
            var m = Apply(a => a.Set(2, 3.0));
            // Depth 3 at input 2 scales the field exactly: a vertex where Rib gives 0.4 must end
            // at z = 1.2, to nine decimals.
            Assert.All(m.Vertices, v => Assert.Equal(3 * Rib(v.X), v.Z, 9));
        }

        [Fact]
        public void PierceCutsFacesExactlyOnTheIsoLine()
        {
            var m = Apply(a => a.Set(2, 0.0).Set(4, 0.5));

            // Holes where h < 0.5, i.e. 10/3 < x < 20/3 in each period; cut vertices lie on x = 10/3.
            Assert.All(m.Vertices, v => Assert.True(Rib(v.X) >= 0.5 - 1e-4, $"vertex in a hole at x={v.X}"));
            Assert.Contains(m.Vertices, v => Math.Abs(v.X - 10.0 / 3) < 1e-4);
            Assert.Contains(m.Vertices, v => Math.Abs(v.X - 20.0 / 3) < 1e-4);
            // Across x from 0 to 40, the four holes, one per period of 10, leave five separate
            // strips: 0 to 10/3, 20/3 to 40/3, 50/3 to 70/3, 80/3 to 100/3, and 110/3 to 40.
            Assert.Equal(5, m.SplitDisjointPieces().Length);
        }

        [Fact]
        public void ThicknessMakesAClosedSolidBelowTheSurface()
        {
            var m = Apply(a => a.Set(2, 1.0).Set(4, 0.5).Set(5, 2.0));
            Assert.True(m.IsClosed);
            // The lowest vertex must lie exactly the thickness at input 5, here 2, below the
            // surface plane at z = 0, and the enclosed volume must come out positive.
            Assert.Equal(-2, m.Vertices.Min(v => v.Z), 9);
            Assert.True(m.Volume() > 0);
        }

        [Fact]
        public void FadeFlattensTheReliefNearTheSurfaceBorder()
        {
            var m = Apply(a => a.Set(2, 1.0).Set(6, 4.0));
            // With a fade of 4 at input 6, vertices on the edges y = 0 and x = 40 keep no relief.
            // The crest at (10, 10), far inside, keeps all of it, while the point one unit in from
            // the edge keeps only part.
            Assert.All(m.Vertices.Where(v => v.Y == 0 || v.X == 40), v => Assert.Equal(0, v.Z, 12));
            Assert.Equal(Rib(10), m.Vertices.First(v => v.X == 10 && v.Y == 10).Z, 9);
            Assert.InRange(m.Vertices.First(v => v.X == 10 && v.Y == 1).Z, 0.05, 0.5);
        }

        [Fact]
        public void UvMapSamplesTheFieldInSurfaceCoordinates()
        {
            // The surface is shifted 2.5 along x and raised to z = 7. A UV-mapped field therefore
            // sees u = x − 2.5, while a world field sees x itself; both heights add to the plane's
            // 7.
            var moved = new PlaneSurface(new Plane(P(2.5, 0, 7), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0)), new Interval(0, 40), new Interval(0, 20));
            var uv = Apply(a => a.Set(2, 1.0).Set(7, true), moved);
            var world = Apply(a => a.Set(2, 1.0), moved);

            Assert.All(uv.Vertices, v => Assert.Equal(7 + Rib(v.X - 2.5), v.Z, 9));
            Assert.All(world.Vertices, v => Assert.Equal(7 + Rib(v.X), v.Z, 9));
        }

        [Fact]
        public void UvMapIsIgnoredWithAWarningForAFieldDefinedIn3d()
        {
            var ribs = Ribs();
            // Masking around a point, with 1000 at input 2, yields a field the component treats as
            // defined in 3D. The UV Map flag at input 7 is then dropped with exactly one warning,
            // and a mesh is still produced.
            var mask = new MaskComponent().Wire(0, ribs).Set(1, new Point(P(0, 0))).Set(2, 1000.0);
            var apply = new ApplyComponent().Set(0, Sheet).Wire(1, mask).Set(3, 0.5).Set(7, true);
            Solve(ribs, mask, apply);
            Assert.Equal(new[] { "UV Map ignoré : ce champ est défini dans l'espace 3D" }, apply.Messages(GH_RuntimeMessageLevel.Warning));
            Assert.NotNull(apply.MeshOut());
        }

        [Fact]
        public void RimRaisesTheBorderOfTheHoles()
        {
            var m = Apply(a => a.Set(2, 1.0).Set(4, 0.5).Set(8, 2.0).Set(9, 0.1));
            // On the cut the rim adds its full height; far from it (h = 1) nothing.
            Assert.Equal(0.5 + 2, m.Vertices.First(v => Math.Abs(v.X - 10.0 / 3) < 1e-4).Z, 3);
            Assert.Equal(1, m.Vertices.First(v => v.X == 0).Z, 9);
        }

        [Fact]
        public void AttractorsConcentrateTheReliefAndInvertMovesItAway()
        {
            // With 5 at input 11, relief survives only within 5 of the point at the origin and of
            // the line along x = 40. Setting input 12 inverts this: relief vanishes at the point
            // and stays full at x = 20.
            var near = Apply(a => a.Set(2, 1.0).Set(10, new Point(P(0, 0)), new PolylineCurve(new[] { P(40, 0), P(40, 20) })).Set(11, 5.0));
            var away = Apply(a => a.Set(2, 1.0).Set(10, new Point(P(0, 0))).Set(11, 5.0).Set(12, true));

            Assert.Equal(1, near.Vertices.First(v => v.X == 0 && v.Y == 0).Z, 9);
            Assert.Equal(Rib(40), near.Vertices.First(v => v.X == 40 && v.Y == 10).Z, 9);
            Assert.All(near.Vertices.Where(v => v.X > 5 && v.X < 35), v => Assert.Equal(0, v.Z, 12));
            Assert.Equal(0, away.Vertices.First(v => v.X == 0 && v.Y == 0).Z, 12);
            Assert.Equal(Rib(20), away.Vertices.First(v => v.X == 20 && v.Y == 10).Z, 9);
        }

        [Fact]
        public void MissingFieldIsAnError()
        {
            var apply = new ApplyComponent().Set(0, Sheet);
            // With only the geometry set, the solve must report exactly this one error, which
            // names input F.
            Solve(apply);
            Assert.Equal(new[] { "Entrée F : brancher un champ Relief" }, apply.Messages(GH_RuntimeMessageLevel.Error));
        }
    }
}
