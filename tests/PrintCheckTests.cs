/*
 * Tests Print Check on three cases: a closed cube and a flattened plate, two boxes with one raised
 * above the other, and an open grid with holes. Output 1 is the text report, compared with "\r"
 * removed. Outputs 2–5 are volume, mass, cost and thinnest wall, and output 0 is a mesh coloured
 * per vertex: green where fine, red where a problem is found.
 */
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;
using static ReliefTexture.Tests.Host;

namespace ReliefTexture.Tests
{
    public class PrintCheckTests
    {
        static PrintCheckComponent Check(Mesh m) => new PrintCheckComponent().Set(0, m);

        static Mesh Moved(Mesh m, Vector3d by)
        {
            // The copy keeps the input mesh unchanged.
            var c = m.DuplicateMesh();
            for (int i = 0; i < c.Vertices.Count; i++) c.Vertices.SetVertex(i, c.Vertices[i] + by);
            return c;
        }

        [Fact]
        public void ClosedSolidGetsVolumeMassCostAndThinnestWall()
        {
            var cube = Check(Box(10, 1));
            var plate = Box(10, 0.25);
            // Scaling Z by 0.05 turns the 10-unit box into a 0.5-thick plate.
            for (int i = 0; i < plate.Vertices.Count; i++) { var v = plate.Vertices[i]; plate.Vertices.SetVertex(i, P(v.X, v.Y, v.Z * 0.05)); }
            var thin = Check(plate);
            Solve(cube, thin);

            Assert.Equal(1000, (double)cube.Out(2), 6);
            // For 1000 mm³, which is 1 cm³, the mass is 1.24 g.
            Assert.Equal(1.24, (double)cube.Out(3), 9);
            // Cost is 1.24 / 1000 × 25 = 0.031, which the report rounds to 0.03.
            Assert.Equal(1.24 / 1000 * 25, (double)cube.Out(4), 9);
            // The thinnest wall of a 10-unit cube is its own width.
            Assert.Equal(10, (double)cube.Out(5), 6);
            Assert.Equal(string.Join("\n",
                "Solide fermé : imprimable en l'état.",
                "Volume 1 cm³ · masse 1.2 g · coût matière 0.03",
                "Paroi la plus fine 10 (1er centile ; min 0.8) · 0.0 % de la surface trop fine",
                "Porte-à-faux > 45° : 0.0 % des faces",
                "Surface 600 (unités du modèle, supposées en mm)"), ((string)cube.Out(1)).Replace("\r", ""));
            Assert.Empty(cube.Messages(GH_RuntimeMessageLevel.Remark));
            // Nothing needs fixing, so every vertex is green.
            Assert.All(cube.MeshOut().VertexColors, c => Assert.Equal(Color.FromArgb(70, 170, 90), c));

            // A 0.5 plate is thinner than 0.8 across its faces: red there, with a remark.
            Assert.Equal(0.5, (double)thin.Out(5), 6);
            Assert.Equal(new[] { "Zones à corriger : voir le rapport et la carte rouge" }, thin.Messages(GH_RuntimeMessageLevel.Remark));
            var hm = thin.MeshOut();
            // Finds the vertex at the centre of the plate's top face.
            int mid = Enumerable.Range(0, hm.Vertices.Count).First(i => hm.Vertices[i].DistanceTo(P(5, 5, 0.5)) < 1e-9);
            Assert.Equal(Color.FromArgb(215, 50, 50), hm.VertexColors[mid]);
        }

        [Fact]
        public void FacesLookingDownAboveTheBasePlateAreOverhangs()
        {
            var two = Box(10, 5);
            // The copy is moved 20 in X and 20 in Z, so it floats above the first box.
            two.Append(Moved(two, new Vector3d(20, 0, 20)));
            var check = Check(two);
            // Input 1 reverses the build direction.
            var flipped = Check(two).Set(1, new Vector3d(0, 0, -1));
            // Input 3 raises the angle to 90°, so no face counts as an overhang.
            var steep = Check(two).Set(3, 90.0);
            Solve(check, flipped, steep);

            // The raised box's underside: 4 of the 48 faces.
            Assert.Contains("Porte-à-faux > 45° : 8.3 % des faces → supports ou réorienter", (string)check.Out(1));
            // Bounding Box(10, 5) gives 2 × 2 quads per side: 24 faces per box and 48 in all. The
            // 4 downward faces are 8.3 % of them.
            Assert.Equal(new[] { "Zones à corriger : voir le rapport et la carte rouge" }, check.Messages(GH_RuntimeMessageLevel.Remark));
            // Printed upside down, the lower box's top overhangs instead.
            Assert.Contains("Porte-à-faux > 45° : 8.3 % des faces", (string)flipped.Out(1));
            Assert.Contains("Porte-à-faux > 90° : 0.0 % des faces", (string)steep.Out(1));
        }

        [Fact]
        public void OpenShellCountsItsHolesAndWarns()
        {
            // A 20 × 20 grid of unit quads with a 1 × 1 and a 2 × 1 hole.
            var m = new Mesh();
            // A 21 × 21 grid of vertices in rows, indexed j·21 + i.
            for (int j = 0; j <= 20; j++) for (int i = 0; i <= 20; i++) m.Vertices.Add(i, j, 0);
            for (int j = 0; j < 20; j++)
                for (int i = 0; i < 20; i++)
                    if (!(i == 5 && j == 5) && !(j == 12 && (i == 12 || i == 13)))
                        m.Faces.AddFace(j * 21 + i, j * 21 + i + 1, (j + 1) * 21 + i + 1, (j + 1) * 21 + i);
            // Input 4 is 1.2. The report counts two holes, of which one is under 1.2.
            var check = Check(m).Set(4, 1.2);
            Solve(check);

            Assert.Equal(new[] { "Coque ouverte : pas de volume ni d'épaisseur mesurables" }, check.Messages(GH_RuntimeMessageLevel.Warning));
            Assert.Equal(string.Join("\n",
                "Coque ouverte : épaissir (Thickness) avant d'imprimer.",
                "Porte-à-faux > 45° : 0.0 % des faces",
                "2 trous · plus petit Ø éq. 1 · 1 sous 1.2",
                "Surface 397 (unités du modèle, supposées en mm)"), ((string)check.Out(1)).Replace("\r", ""));
            // An open shell reports 0 for both volume and thinnest wall.
            Assert.Equal(0.0, (double)check.Out(2));
            Assert.Equal(0.0, (double)check.Out(5));
        }
    }
}
