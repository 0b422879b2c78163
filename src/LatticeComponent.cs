/*
 * Fills a closed solid with a lattice mesh. A brep input is meshed and welded, while a mesh input
 * is taken as is. The type, cell, wall, skin, field and cleanup settings are read, and a voxel
 * size is picked either from the Voxel input or automatically from wall, cell, field feature size,
 * part thickness and skin, under a budget of about 4 million voxels. Lattice.Build receives all of
 * this, and its warning and piece counts become messages and the info line. Read keeps older files
 * loadable when they saved fewer inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;

namespace ReliefTexture
{
    /// <summary>Remplit un solide fermé (brep ou mesh) d'une architecture treillis.</summary>
    public class LatticeComponent : ReliefBase
    {
        public LatticeComponent()
            : base("Volume Lattice", "Lattice", "Remplit un solide fermé d'un treillis volumique : 8 surfaces minimales (gyroïde, Schwarz P, diamant, Neovius, lidinoïde, split P, IWP, Fischer-Koch S) en feuille ou en réseau, poutres (cubique, BCC, octet), Voronoï trabéculaire, ou n'importe quel champ Relief pris en 3D. Peau optionnelle pour une coque pleine.", "Fabrication") { }

        public override Guid ComponentGuid { get { return new Guid("d2322317-30c2-4288-9ee8-8b980b313ee0"); } }
        protected override System.Drawing.Bitmap Icon { get { return Icons.Lattice; } }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGeometryParameter("Geometry", "G", "Solide fermé (brep ou mesh)", GH_ParamAccess.item);
            p.AddIntegerParameter("Type", "Ty", string.Join(", ", Lattice.Types.Select((s, i) => i + "=" + s)), GH_ParamAccess.item, 0);
            Named(p[1], Lattice.Types);
            p.AddNumberParameter("Cell", "C", "Taille de cellule du treillis", GH_ParamAccess.item, 10.0);
            p.AddNumberParameter("Wall", "W", "Épaisseur de feuille (surfaces minimales), diamètre des poutres (poutres, Voronoï)", GH_ParamAccess.item, 1.2);
            p.AddNumberParameter("Skin", "Sk", "Épaisseur de peau extérieure (0 = treillis à nu)", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Voxel", "Vx", "Taille de voxel ; 0 = auto (≤ ~4 M voxels)", GH_ParamAccess.item, 0.0);
            FieldInput(p, "Field", "F");
            p.AddNumberParameter("Threshold", "T", "Type Champ : matière là où le champ dépasse ce seuil", GH_ParamAccess.item, 0.5);
            p.AddIntegerParameter("Smooth", "Sm", "Passes de lissage de Taubin (0 = brut ; 2 à 6 conseillé, au-delà la forme fond)", GH_ParamAccess.item, 4);
            p.AddBooleanParameter("Network", "Net", "Surfaces minimales : matière d'un seul côté (réseau de canaux) au lieu d'une feuille ; Wall décale alors la frontière (0 = moitié pleine)", GH_ParamAccess.item, false);
            p.AddNumberParameter("Clean", "Cl", "Supprime les morceaux détachés plus petits que cette fraction du plus gros : 0 = garder tout, 0.02 = éclats, 1 = ne garder que le plus gros morceau (pièce d'un seul tenant)", GH_ParamAccess.item, 0.02);
            p.AddIntegerParameter("Seed", "Sd", "Graine du Voronoï trabéculaire", GH_ParamAccess.item, 0);
            // Only Field (6) is optional. SolveInstance reads by these positions, and Read only
            // strips trailing inputs, so new inputs have to be appended at the end.
            p[6].Optional = true;
        }

        // Rétrocompatibilité : un fichier plus ancien enregistre moins d'entrées. Les entrées
        // ajoutées depuis sont retirées le temps de la lecture, puis réenregistrées à la fin.
        public override bool Read(GH_IReader reader)
        {
            int legacy = 0;
            while (reader.FindChunk("param_input", legacy) != null) legacy++;
            var suffix = new List<IGH_Param>();
            // Inputs beyond the saved count are unregistered so that base.Read matches the saved
            // ones by position; for example, 11 saved against 12 current removes Seed. When no
            // chunk is found, legacy stays 0 and nothing is removed.
            while (legacy > 0 && Params.Input.Count > legacy) // anciennes entrées d'abord, puis nouvelles
            {
                IGH_Param pr = Params.Input[Params.Input.Count - 1];
                Params.UnregisterInputParameter(pr, false);
                // Inserting at the front keeps the removed inputs in their registration order.
                suffix.Insert(0, pr);
            }
            bool ok = base.Read(reader);
            // Inputs added back after reading keep their registered defaults, because the file
            // held nothing for them.
            foreach (IGH_Param pr in suffix) Params.RegisterInputParam(pr);
            if (suffix.Count > 0) Params.OnParametersChanged();
            return ok;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddMeshParameter("Mesh", "M", "Treillis maillé", GH_ParamAccess.item);
            p.AddTextParameter("Info", "I", "Grille, sommets", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            IGH_GeometricGoo goo = null;
            if (!da.GetData(0, ref goo) || goo == null) return;
            GeometryBase gb = ToGeometry(goo);
            Mesh m = gb as Mesh;
            Brep br = gb as Brep;
            if (br != null)
            {
                m = new Mesh();
                // A null meshing result counts as no parts, which then fails the empty-mesh check
                // below.
                foreach (Mesh part in Mesh.CreateFromBrep(br, MeshingParameters.QualityRenderMesh) ?? new Mesh[0])
                    m.Append(part);
                // The weld tolerance scales with the bounding-box diagonal and is floored at 1e-6,
                // so a 200-unit diagonal gives 2e-4.
                m = Relief.WeldByPosition(m, 1e-6 * Math.Max(1, m.GetBoundingBox(false).Diagonal.Length), out _);
            }
            if (m == null || m.Vertices.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Géométrie non supportée"); return; }
            if (!m.IsClosed) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Géométrie non fermée : intérieur/extérieur incertain");

            int type = 0, smooth = 4, seed = 0;
            double cell = 10, wall = 1.2, skin = 0, voxelIn = 0, thr = 0.5, minFrac = 0.02;
            bool network = false;
            da.GetData(8, ref smooth);
            da.GetData(9, ref network);
            da.GetData(10, ref minFrac);
            da.GetData(11, ref seed);
            da.GetData(1, ref type);
            da.GetData(2, ref cell);
            da.GetData(3, ref wall);
            da.GetData(4, ref skin);
            da.GetData(5, ref voxelIn);
            da.GetData(7, ref thr);
            Field field = GetField(da, 6);

            // This check runs before the voxel choice, so wall is positive below and the wall /
            // 2.5 branch of the target always applies.
            if (cell <= 0 || wall <= 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Cell et Wall doivent être > 0"); return; }
            BoundingBox box = m.GetBoundingBox(true);
            // The bounding box is padded by 4 model units per axis, and the result only serves the
            // voxel budget.
            double envVol = (box.Max.X - box.Min.X + 4) * (box.Max.Y - box.Min.Y + 4) * (box.Max.Z - box.Min.Z + 4);
            double voxel;
            if (voxelIn <= 0)
            {
                // cible : un tiers du motif le plus fin pour un champ, sinon Wall / 2.5 au plus Cell / 12
                double target = type == 4 && field != null ? field.Feature / 3.0
                              : Math.Min(wall > 0 ? wall / 2.5 : cell / 12, cell / 12);
                // plusieurs voxels dans l'épaisseur de la pièce et au moins 2 dans celle de la peau
                double vol = VolumeMassProperties.Compute(m)?.Volume ?? 0;
                double area = AreaMassProperties.Compute(m)?.Area ?? 0;
                // 2·volume/area estimates the part's thickness, so dividing by 5 places about five
                // voxels across it. A 100 × 100 × 10 box gives 2·100000/24000 ≈ 8.3, which yields
                // 1.67.
                if (vol > 0 && area > 0) target = Math.Min(target, 2 * vol / area / 5);
                if (skin > 0) target = Math.Min(target, skin / 2);
                // budget : ~4 M voxels sur la boîte englobante élargie
                voxel = Math.Max(target, Math.Pow(envVol / 4e6, 1.0 / 3));
                if (voxel > target * 1.01) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Voxel auto limité à " + voxel.ToString("0.###") + " (budget ~4 M voxels)");
            }
            else
            {
                voxel = voxelIn;
                // A manual voxel size is used as is and only triggers a remark when it is coarser
                // than Wall / 2.
                if (wall > 0 && voxel > wall / 2) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Voxel {voxel:0.##} > Wall / 2 : parois mal résolues, mettre Voxel ≤ {wall / 2.5:0.##} ou 0 (auto)");
            }
            if (skin > 0 && voxel > skin / 2) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Peau ({skin:0.##}) plus fine que 2 voxels ({voxel:0.##}) : elle se déchire en lanières ; mettre Voxel ≤ {skin / 2:0.##} ou 0 (auto)");
            // A remark appears above 8 passes, and the value actually passed to Build is clamped
            // to 0..20.
            if (smooth > 8) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Au-delà de 6 à 8 passes, le lissage arrondit la forme ; plafonné à 20");
            type = Math.Max(0, Math.Min(Lattice.Types.Length - 1, type));
            // Clean is floored at 0 before the call, and warn, nExcl and nComp come back for
            // reporting.
            Mesh res = Lattice.Build(m, type, cell, wall, skin, voxel, field, thr, Math.Max(0, Math.Min(20, smooth)), network, Math.Max(0, minFrac), seed, out string warn, out int nExcl, out int nComp);
            // The same warning is a Warning when no mesh came back, which ends the solve, and only
            // a Remark when a mesh exists.
            if (warn != null) AddRuntimeMessage(res == null ? GH_RuntimeMessageLevel.Warning : GH_RuntimeMessageLevel.Remark, warn);
            if (res == null) return;
            da.SetData(0, res);
            // The info line gives type, voxel, vertex count and closedness, plus removed fragments
            // and piece count, and a piece count of 0 adds nothing.
            da.SetData(1, $"{Lattice.Types[type]}{(network ? " (réseau)" : "")} · voxel {voxel:0.###} · {res.Vertices.Count} sommets · {(res.IsClosed ? "fermé" : "ouvert")}"
                + (nExcl > 0 ? $" · {nExcl} éclats retirés" : "")
                + (nComp > 1 ? $" · {nComp} morceaux séparés" : nComp == 1 ? " · d'un seul tenant" : ""));
        }
    }
}
