// Stand-in for the CAD kernel of the NetGen program (NetGenMesher.exe): the CAD edits PrePoMax hands to it, done with the
// OpenCASCADE kernel of Debian's libgmsh (through stubs/GmshCommon). Each command reads the shape of "in.brep" and writes
// the result to "out.brep"; the bodies of a result (its solids, or for a shape without solids the faces of each input) are
// also written one by one to out_0001.brep, out_0002.brep, ... in the order of the solids of out.brep, and out.brep.bodies
// holds their number. A solid (from 1) is the solid of that number in its brep; a face or edge id is the gmsh tag of the
// face or edge in the brep it is given for (the brep of the body for the faces of a body of a compound).
//   BREP_REMOVE_COMPOUND_FACES "in" "out" m [solid n id1 .. idn] x m   removes faces of the solids of a compound: out
//       keeps the solids left untouched, out.opened lists "solid files" of the opened solids, whose left faces are written
//       to out_0001.brep, ... as shells, and out.removed the solids that lost all their faces
//   BREP_COMPOUND "out" n "in1" .. "inn"    fragments the shapes of the inputs into one compound with shared faces;
//       out.brep.origins gives the input (from 1) of each body
//   BREP_SPLIT "in" "out" fuzzy SOLIDS|FACES n id1 .. idn TOOL   splits the solids id1 .. idn (all for n = 0; the others
//       share their faces with the pieces again) or the faces id1 .. idn by the tool; out.brep.origins gives the solid each
//       body was cut from:
//       PLANE ox oy oz nx ny nz          the plane through the point with the normal
//       LINE x1 y1 z1 x2 y2 z2           the plane through the two points along the normal of the faces (faces only)
//       EXTRUDE "edges" sx sy sz dx dy dz m e1 .. em   the edges of the brep moved by s and extruded by d
//       SURFACE "faces" offset m f1 .. fm   the plane, cylinder, cone, sphere or torus of the faces of the brep, extended
//           past their boundaries and moved by the offset along the normal (a curved one grows its radius)
//   BREP_SHELL_TO_SOLID "in" "out"         the spaces the faces close filled as solids
//   BREP_SOLID_TO_SHELL "in" "out"         the faces of the solids without the solids
//   BREP_FUSE "in" "out" m s1 .. sm        the solids fused into one; the other solids are kept
//   BREP_TRANSFORM "in" "out" a11 .. a34   the shape moved by the affine transformation (3 rows of 4); a translation,
//       rotation, mirror or uniform scale keeps the kinds of its surfaces
//   BREP_SPLIT_PERIODIC "in" "out" n       each closed cylinder, cone, sphere or torus face split into n faces by planes
//       through its axis
//   BREP_OFFSET_FACE "in" "out" offset n id1 .. idn   the faces moved along their normals (outwards when positive) as
//       the walls of a thick solid of their solid (open at one other face); out holds the moved faces only
// Gmsh 4.8 cannot reverse the orientation of a face (BREP_FLIP_FACES), remove features (BREP_DEFEATURE) nor fuse faces
// (BREP_FUSE_FACES), nor extend a spline face, nor offset the faces of a shape without solids: these are refused with a
// plain message and exit code 1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GmshCommon;

namespace NetGenMesher
{
    static partial class Program
    {
        static readonly string[] CadKeywords = new string[] { "BREP_REMOVE_COMPOUND_FACES", "BREP_COMPOUND", "BREP_SPLIT",
                                                              "BREP_SHELL_TO_SOLID", "BREP_SOLID_TO_SHELL", "BREP_FUSE",
                                                              "BREP_TRANSFORM", "BREP_SPLIT_PERIODIC", "BREP_FLIP_FACES",
                                                              "BREP_DEFEATURE", "BREP_OFFSET_FACE", "BREP_FUSE_FACES" };

        static void RunCadCommand(string keyword, string[] args)
        {
            if (keyword == "BREP_FLIP_FACES" || keyword == "BREP_DEFEATURE" || keyword == "BREP_FUSE_FACES")
                throw new NotSupportedException("The gmsh stand-in of NetGen cannot do " + keyword + ": gmsh 4.8 has no " +
                                                (keyword == "BREP_FLIP_FACES" ? "reversal of a face" :
                                                 keyword == "BREP_DEFEATURE" ? "defeaturing" : "fusing of faces") + ".");
            Gmsh.Initialize();
            try
            {
                Gmsh.Option.SetNumber("General.Terminal", 0);
                if (keyword == "BREP_REMOVE_COMPOUND_FACES") RemoveCompoundFaces(args[1], args[2], args.Skip(3).Select(int.Parse).ToArray());
                else if (keyword == "BREP_COMPOUND") Compound(args[1], args.Skip(3).Take(int.Parse(args[2])).ToArray());
                else if (keyword == "BREP_SPLIT") Split(args[1], args[2], Parse(args[3]), args.Skip(4).ToArray());
                else if (keyword == "BREP_SHELL_TO_SOLID") ShellToSolid(args[1], args[2]);
                else if (keyword == "BREP_SOLID_TO_SHELL") SolidToShell(args[1], args[2]);
                else if (keyword == "BREP_FUSE") FuseSolids(args[1], args[2], args.Skip(4).Select(int.Parse).ToArray());
                else if (keyword == "BREP_TRANSFORM") Transform(args[1], args[2], args.Skip(3).Take(12).Select(Parse).ToArray());
                else if (keyword == "BREP_SPLIT_PERIODIC") SplitPeriodic(args[1], args[2], int.Parse(args[3]));
                else if (keyword == "BREP_OFFSET_FACE") OffsetFaces(args[1], args[2], Parse(args[3]),
                                                                    args.Skip(5).Take(int.Parse(args[4])).Select(int.Parse).ToArray());
            }
            finally
            {
                Gmsh.Finalize();
            }
        }
        // The shape of the brep alone in the model; the top entities are returned
        static Tuple<int, int>[] Load(string brepFileName)
        {
            Gmsh.Clear();
            Gmsh.Model.OCC.ImportShapes(brepFileName, out Tuple<int, int>[] dimTags, true);
            Gmsh.Model.OCC.Synchronize();
            return dimTags;
        }
        static Tuple<int, int>[] Entities(int dim)
        {
            Gmsh.Model.OCC.Synchronize();
            Gmsh.Model.GetEntities(out Tuple<int, int>[] dimTags, dim);
            return dimTags;
        }
        static Tuple<int, int>[] DimTags(int dim, IEnumerable<int> tags)
        {
            return tags.Select(tag => new Tuple<int, int>(dim, tag)).ToArray();
        }
        // The boundary entities of the entity
        static int[] Boundary(int dim, int tag)
        {
            Gmsh.Model.GetBoundary(DimTags(dim, new int[] { tag }), out Tuple<int, int>[] boundary, false, false, false);
            return boundary.Select(dimTag => Math.Abs(dimTag.Item2)).Distinct().ToArray();
        }
        // Removes the faces that bound no solid and the edges that bound no face (tool pieces left by a boolean)
        static void RemoveFree(int dim)
        {
            Gmsh.Model.OCC.Synchronize();
            foreach (Tuple<int, int> dimTag in Entities(dim))
            {
                Gmsh.Model.GetAdjacencies(dimTag.Item1, dimTag.Item2, out int[] upward, out int[] downward);
                if (upward.Length == 0) Gmsh.Model.OCC.Remove(new Tuple<int, int>[] { dimTag }, true);
            }
            Gmsh.Model.OCC.Synchronize();
        }
        static void Save(string brepFileName)
        {
            Gmsh.Model.OCC.Synchronize();
            Gmsh.Write(brepFileName);
        }
        static string BodyFileName(string brepFileName, int number)
        {
            return Path.Combine(Path.GetDirectoryName(brepFileName), Path.GetFileNameWithoutExtension(brepFileName) + "_" +
                                number.ToString("0000") + Path.GetExtension(brepFileName));
        }
        // Writes the brep and each of its bodies to a brep of its own: a solid with its faces, or for a shape without solids
        // the faces of each group; returns the centers of mass of the bodies
        static List<double[]> SaveWithBodies(string brepFileName, List<int[]> faceGroups = null)
        {
            Save(brepFileName);
            Load(brepFileName);
            int dim = Entities(3).Length > 0 ? 3 : 2;
            List<int[]> bodies = dim == 3 || faceGroups == null ? Entities(dim).Select(dimTag => new int[] { dimTag.Item2 }).ToList()
                                                                : faceGroups;
            List<double[]> centers = bodies.Select(tags => CenterOfMass(dim, tags)).ToList();
            for (int i = 0; i < bodies.Count; i++)
            {
                Load(brepFileName);
                Tuple<int, int>[] others = Entities(dim).Where(dimTag => !bodies[i].Contains(dimTag.Item2)).ToArray();
                if (others.Length > 0) Gmsh.Model.OCC.Remove(others, true);
                Save(BodyFileName(brepFileName, i + 1));
            }
            File.WriteAllText(brepFileName + ".bodies", bodies.Count.ToString());
            return centers;
        }
        static double[] CenterOfMass(int dim, int[] tags)
        {
            double[] center = new double[3];
            double mass = 0;
            foreach (int tag in tags)
            {
                Gmsh.Model.OCC.GetMass(dim, tag, out double m);
                Gmsh.Model.OCC.GetCenterOfMass(dim, tag, out double x, out double y, out double z);
                center[0] += m * x;
                center[1] += m * y;
                center[2] += m * z;
                mass += m;
            }
            return center.Select(value => value / mass).ToArray();
        }
        static double Size()
        {
            Gmsh.Model.GetBoundingBox(-1, -1, out double x0, out double y0, out double z0, out double x1, out double y1, out double z1);
            return Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0) + (z1 - z0) * (z1 - z0));
        }

        #region Compounds
        static void Compound(string outputFileName, string[] inputFileNames)
        {
            Gmsh.Clear();
            List<Tuple<int, int>[]> inputs = new List<Tuple<int, int>[]>();
            foreach (string inputFileName in inputFileNames)
            {
                Gmsh.Model.OCC.ImportShapes(inputFileName, out Tuple<int, int>[] dimTags, true);
                inputs.Add(dimTags);
            }
            Gmsh.Model.OCC.Fragment(inputs.SelectMany(dimTags => dimTags).ToArray(), new Tuple<int, int>[0],
                                    out Tuple<int, int>[] outDimTags, out Tuple<int, int>[][] map);
            Gmsh.Model.OCC.Synchronize();
            // The pieces of each input by their centers of mass
            List<double[][]> inputCenters = new List<double[][]>();
            int index = 0;
            List<int[]> faceGroups = new List<int[]>();
            foreach (Tuple<int, int>[] dimTags in inputs)
            {
                Tuple<int, int>[] pieces = map.Skip(index).Take(dimTags.Length).SelectMany(piece => piece).ToArray();
                index += dimTags.Length;
                inputCenters.Add(pieces.Select(piece => CenterOfMass(piece.Item1, new int[] { piece.Item2 })).ToArray());
            }
            // A shape without solids keeps the faces of each input together; the faces shared by two inputs go to the first
            List<double[]> centers = SaveWithBodies(outputFileName, null);
            if (Entities(3).Length == 0)
            {
                Load(outputFileName);
                HashSet<int> used = new HashSet<int>();
                foreach (double[][] pieceCenters in inputCenters)
                {
                    int[] faces = Entities(2).Select(dimTag => dimTag.Item2).Where(tag => !used.Contains(tag) &&
                        pieceCenters.Any(center => Distance(center, CenterOfMass(2, new int[] { tag })) < 1e-6 * Size())).ToArray();
                    used.UnionWith(faces);
                    if (faces.Length > 0) faceGroups.Add(faces);
                }
                centers = SaveWithBodies(outputFileName, faceGroups);
            }
            WriteOrigins(outputFileName, inputCenters, centers);
        }
        // The input (from 1) whose pieces hold the center of each body; 0 for a body of none
        static void WriteOrigins(string outputFileName, List<double[][]> inputCenters, List<double[]> centers)
        {
            Load(outputFileName);
            double tolerance = 1e-6 * Size();
            File.WriteAllLines(outputFileName + ".origins", centers.Select(center =>
                (inputCenters.FindIndex(pieceCenters => pieceCenters.Any(c => Distance(c, center) < tolerance)) + 1).ToString()));
        }
        // The faces of each solid are numbered as in the brep of the solid alone
        static void RemoveCompoundFaces(string brepFileName, string outputFileName, int[] values)
        {
            string inputFileName = brepFileName + ".compound.brep";
            File.Copy(brepFileName, inputFileName, true);
            Dictionary<int, int[]> solidFaceIds = new Dictionary<int, int[]>();
            for (int i = 1, k = 0; k < values[0]; k++)
            {
                solidFaceIds.Add(values[i], values.Skip(i + 2).Take(values[i + 1]).ToArray());
                i += 2 + values[i + 1];
            }
            // The solids alone
            Load(inputFileName);
            int[] solids = Entities(3).Select(dimTag => dimTag.Item2).ToArray();
            List<string> opened = new List<string>();
            List<string> removed = new List<string>();
            int fileNumber = 1;
            foreach (KeyValuePair<int, int[]> entry in solidFaceIds.OrderBy(entry => entry.Key))
            {
                Load(inputFileName);
                Gmsh.Model.OCC.Remove(DimTags(3, solids.Where((tag, i) => i + 1 != entry.Key)), true);
                string solidFileName = inputFileName + ".solid.brep";
                Save(solidFileName);
                Load(solidFileName);
                int[] faces = Entities(2).Select(dimTag => dimTag.Item2).ToArray();
                if (faces.All(entry.Value.Contains))
                {
                    removed.Add(entry.Key.ToString());
                    continue;
                }
                Gmsh.Model.OCC.Remove(Entities(3), false);
                Gmsh.Model.OCC.Remove(DimTags(2, entry.Value), true);
                Save(BodyFileName(outputFileName, fileNumber++));
                opened.Add(entry.Key + " 1");
            }
            // The untouched solids
            Load(inputFileName);
            Gmsh.Model.OCC.Remove(DimTags(3, solids.Where((tag, i) => solidFaceIds.ContainsKey(i + 1))), true);
            Save(outputFileName);
            File.WriteAllLines(outputFileName + ".opened", opened);
            File.WriteAllLines(outputFileName + ".removed", removed);
        }
        static void FuseSolids(string brepFileName, string outputFileName, int[] solidNumbers)
        {
            Load(brepFileName);
            int[] solids = Entities(3).Select(dimTag => dimTag.Item2).ToArray();
            Tuple<int, int>[] fused = DimTags(3, solidNumbers.Select(number => solids[number - 1]));
            Gmsh.Model.OCC.Fuse(fused.Take(1).ToArray(), fused.Skip(1).ToArray(), out _, out _);
            // The fused solids may share faces with the others again; gmsh fragments no solid alone
            if (Entities(3).Length > 1) Gmsh.Model.OCC.Fragment(Entities(3), new Tuple<int, int>[0], out _, out _);
            SaveWithBodies(outputFileName);
        }
        #endregion

        #region Shells and solids
        // A box around the faces is cut by them: its pieces the faces close are the solids, the rest of the box is left out
        static void ShellToSolid(string brepFileName, string outputFileName)
        {
            Load(brepFileName);
            Tuple<int, int>[] faces = Entities(2);
            double pad = Size();
            Gmsh.Model.GetBoundingBox(-1, -1, out double x0, out double y0, out double z0, out double x1, out double y1, out double z1);
            int box = Gmsh.Model.OCC.AddBox(x0 - pad, y0 - pad, z0 - pad, x1 - x0 + 2 * pad, y1 - y0 + 2 * pad, z1 - z0 + 2 * pad);
            Gmsh.Model.OCC.Fragment(new Tuple<int, int>[] { new Tuple<int, int>(3, box) }, faces, out _, out _);
            foreach (Tuple<int, int> volume in Entities(3))
            {
                Gmsh.Model.GetBoundingBox(3, volume.Item2, out double vx0, out _, out _, out _, out _, out _);
                if (vx0 < x0 - pad / 2) Gmsh.Model.OCC.Remove(new Tuple<int, int>[] { volume }, true);
            }
            if (Entities(3).Length == 0) throw new Exception("The faces do not close a solid.");
            RemoveFree(2);
            RemoveFree(1);
            RemoveFree(0);
            Save(outputFileName);
        }
        static void SolidToShell(string brepFileName, string outputFileName)
        {
            Load(brepFileName);
            Gmsh.Model.OCC.Remove(Entities(3), false);
            Save(outputFileName);
        }
        // The thick solid whose walls are the faces: its faces as far from the faces as the offset are the moved faces
        static void OffsetFaces(string brepFileName, string outputFileName, double offset, int[] faceIds)
        {
            Load(brepFileName);
            double size = Size();
            Tuple<int, int>[] faces = DimTags(2, faceIds);
            Tuple<int, int>[] moved = faces;
            if (offset != 0)
            {
                int volume = Entities(3).Select(dimTag => dimTag.Item2).FirstOrDefault(tag => Boundary(3, tag).Contains(faceIds[0]));
                if (volume == 0) throw new NotSupportedException("The gmsh stand-in of NetGen offsets the faces of solids only.");
                // One other face is left open, so that the walls of the thick solid hold the faces
                Gmsh.Model.OCC.AddThickSolid(volume, Boundary(3, volume).Except(faceIds).Take(1).ToArray(), offset,
                                             out Tuple<int, int>[] thick);
                Gmsh.Model.OCC.Synchronize();
                moved = thick.Where(dimTag => dimTag.Item1 == 3).SelectMany(dimTag => Boundary(3, dimTag.Item2))
                             .Where(face => faceIds.Min(id =>
                             {
                                 Gmsh.Model.GetParametrizationBounds(2, face, out double[] min, out double[] max);
                                 Gmsh.Model.GetValue(2, face, new double[] { (min[0] + max[0]) / 2, (min[1] + max[1]) / 2 },
                                                     out double[] point);
                                 Gmsh.Model.GetClosestPoint(2, id, point, out double[] closest, out _);
                                 return Math.Abs(Distance(point, closest) - Math.Abs(offset));
                             }) < 1e-6 * size).Select(face => new Tuple<int, int>(2, face)).ToArray();
            }
            Gmsh.Model.OCC.Copy(moved, out Tuple<int, int>[] copies);
            Gmsh.Model.OCC.Remove(Entities(3), true);
            Gmsh.Model.OCC.Remove(Entities(2).Where(face => !copies.Contains(face)).ToArray(), true);
            Console.WriteLine("Offset faces: " + copies.Length + " faces.");
            Save(outputFileName);
        }
        // A translation, rotation, mirror or uniform scale keeps the kinds of the surfaces: the scale (negative with a mirror, as
        // a point reflection) is gmsh's scaling of the shapes it imports, then gmsh rotates and translates them; any other
        // transformation is gmsh's affine one, which makes the surfaces B-splines
        static void Transform(string brepFileName, string outputFileName, double[] matrix)
        {
            double[][] a = Enumerable.Range(0, 3).Select(i => matrix.Skip(4 * i).Take(3).ToArray()).ToArray();
            double determinant = Dot(a[0], Cross(a[1], a[2]));
            double scale = Math.Sign(determinant) * Math.Pow(Math.Abs(determinant), 1.0 / 3);
            double[][] rotation = a.Select(row => Scale(row, 1 / scale)).ToArray();
            if (!Enumerable.Range(0, 9).All(k => Math.Abs(Dot(rotation[k / 3], rotation[k % 3]) - (k / 3 == k % 3 ? 1 : 0)) < 1e-9))
            {
                Gmsh.Model.OCC.AffineTransform(Load(brepFileName), matrix);
                Save(outputFileName);
                return;
            }
            //
            if (Math.Abs(scale - 1) > 1e-12) Gmsh.Option.SetNumber("Geometry.OCCScaling", scale);
            Tuple<int, int>[] dimTags = Load(brepFileName);
            Gmsh.Option.SetNumber("Geometry.OCCScaling", 1);
            double angle = RotationAngle(rotation, out double[] axis);
            if (angle != 0) Gmsh.Model.OCC.Rotate(dimTags, 0, 0, 0, axis[0], axis[1], axis[2], angle);
            Gmsh.Model.OCC.Translate(dimTags, matrix[3], matrix[7], matrix[11]);
            Save(outputFileName);
        }
        #endregion

        #region Splits
        static void Split(string brepFileName, string outputFileName, double fuzzy, string[] args)
        {
            string inputFileName = brepFileName + ".split.brep";
            File.Copy(brepFileName, inputFileName, true);
            bool solids = args[0] == "SOLIDS";
            int numOfIds = int.Parse(args[1]);
            int[] ids = args.Skip(2).Take(numOfIds).Select(int.Parse).ToArray();
            int[] faceIds = solids ? new int[0] : ids;
            string[] tool = args.Skip(2 + numOfIds).ToArray();
            // The surfaces of extended faces are read before the shape
            List<Tuple<string, double[]>> surfaces = tool[0] == "SURFACE" ?
                ReadSurfaces(tool[1], tool.Skip(4).Take(int.Parse(tool[3])).Select(int.Parse).ToArray()) : null;
            Load(inputFileName);
            if (fuzzy > 0) Gmsh.Option.SetNumber("Geometry.ToleranceBoolean", fuzzy);
            int dim = Entities(3).Length > 0 ? 3 : 2;
            Tuple<int, int>[] shape = Entities(dim);
            double size = Size();
            Tuple<int, int>[] toolDimTags = CreateTool(brepFileName, tool, faceIds, size, surfaces);
            // The pieces of each solid by their centers of mass
            List<double[][]> solidCenters = shape.Select(solid => new double[][] { CenterOfMass(dim, new int[] { solid.Item2 }) }).ToList();
            if (solids)
            {
                // The solids (the faces of a shell) are cut by the tool, whose pieces outside them are left out
                Tuple<int, int>[] cut = ids.Length == 0 ? shape : ids.Select(number => shape[number - 1]).ToArray();
                Gmsh.Model.OCC.Fragment(cut, toolDimTags, out _, out Tuple<int, int>[][] map);
                if (dim == 3) RemoveFree(2);
                else Gmsh.Model.OCC.Remove(map.Skip(cut.Length).SelectMany(pieces => pieces)
                                              .Where(piece => !map.Take(cut.Length).Any(p => p.Contains(piece))).ToArray(), true);
                RemoveFree(1);
                for (int i = 0; i < cut.Length; i++)
                    solidCenters[Array.IndexOf(shape, cut[i])] = map[i].Select(piece => CenterOfMass(dim, new int[] { piece.Item2 })).ToArray();
                // The other solids share their faces with the pieces again
                if (dim == 3 && cut.Length < shape.Length)
                {
                    Tuple<int, int>[] all = Entities(3);
                    Gmsh.Model.OCC.Fragment(all, new Tuple<int, int>[0], out _, out _);
                }
            }
            else
            {
                // The curves where the tool cuts copies of the faces split the faces themselves
                Gmsh.Model.OCC.Copy(DimTags(2, faceIds), out Tuple<int, int>[] copies);
                Gmsh.Model.OCC.Fragment(copies, toolDimTags, out _, out Tuple<int, int>[][] map);
                Gmsh.Model.OCC.Synchronize();
                Tuple<int, int>[] facePieces = map.Take(copies.Length).SelectMany(pieces => pieces).Distinct().ToArray();
                Tuple<int, int>[] toolPieces = map.Skip(copies.Length).SelectMany(pieces => pieces).Distinct().ToArray();
                int[] sectionCurves = GetSectionCurves(facePieces, toolPieces, size);
                Gmsh.Model.OCC.Remove(facePieces.Concat(toolPieces).ToArray(), false);
                if (sectionCurves.Length == 0) throw new Exception("The tool does not cut the faces.");
                Gmsh.Model.OCC.Fragment(shape, DimTags(1, sectionCurves), out _, out _);
                RemoveFree(2);
                RemoveFree(1);
                RemoveFree(0);
            }
            WriteOrigins(outputFileName, solidCenters, SaveWithBodies(outputFileName));
        }
        // The edges of the face pieces that lie on the tool
        static int[] GetSectionCurves(Tuple<int, int>[] facePieces, Tuple<int, int>[] toolPieces, double size)
        {
            List<int> curves = new List<int>();
            foreach (int curve in facePieces.SelectMany(piece => Boundary(2, piece.Item2)).Distinct())
            {
                Gmsh.Model.GetParametrizationBounds(1, curve, out double[] min, out double[] max);
                Gmsh.Model.GetValue(1, curve, new double[] { (min[0] + max[0]) / 2 }, out double[] middle);
                if (toolPieces.Any(piece =>
                {
                    Gmsh.Model.GetClosestPoint(2, piece.Item2, middle, out double[] closest, out _);
                    return Distance(closest, middle) < 1e-6 * size;
                })) curves.Add(curve);
            }
            return curves.ToArray();
        }
        // The surfaces of the tool, large enough to cut through the shape of the size
        static Tuple<int, int>[] CreateTool(string brepFileName, string[] tool, int[] faceIds, double size,
                                               List<Tuple<string, double[]>> surfaces)
        {
            double[] v = tool.Skip(1).Take(6).Select(value => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture,
                                                                              out double number) ? number : 0).ToArray();
            if (tool[0] == "PLANE") return new Tuple<int, int>[] { AddPlane(v.Take(3).ToArray(), v.Skip(3).ToArray(), size) };
            if (tool[0] == "LINE")
            {
                // The normal of the first face next to the middle of the line
                double[] middle = new double[] { (v[0] + v[3]) / 2, (v[1] + v[4]) / 2, (v[2] + v[5]) / 2 };
                Gmsh.Model.GetClosestPoint(2, faceIds[0], middle, out _, out double[] uv);
                Gmsh.Model.GetNormal(faceIds[0], uv, out double[] faceNormal);
                double[] normal = Cross(new double[] { v[3] - v[0], v[4] - v[1], v[5] - v[2] }, faceNormal);
                return new Tuple<int, int>[] { AddPlane(v.Take(3).ToArray(), normal, size) };
            }
            if (tool[0] == "EXTRUDE")
            {
                // The edges of another brep are numbered after the entities already in the model
                int[] edgeIds = tool.Skip(9).Take(int.Parse(tool[8])).Select(int.Parse).ToArray();
                double[] shift = tool.Skip(2).Take(3).Select(Parse).ToArray();
                double[] direction = tool.Skip(5).Take(3).Select(Parse).ToArray();
                int offset = 0;
                Tuple<int, int>[] added = new Tuple<int, int>[0];
                if (Path.GetFullPath(tool[1]) != Path.GetFullPath(brepFileName))
                {
                    offset = Entities(1).Select(dimTag => dimTag.Item2).DefaultIfEmpty(0).Max();
                    Gmsh.Model.OCC.ImportShapes(tool[1], out added, true);
                }
                Gmsh.Model.OCC.Copy(DimTags(1, edgeIds.Select(id => id + offset)), out Tuple<int, int>[] edges);
                if (added.Length > 0) Gmsh.Model.OCC.Remove(added, true);
                Gmsh.Model.OCC.Translate(edges, shift[0], shift[1], shift[2]);
                Gmsh.Model.OCC.Extrude(edges, direction[0], direction[1], direction[2], out Tuple<int, int>[] extruded);
                Gmsh.Model.OCC.Synchronize();
                return extruded.Where(dimTag => dimTag.Item1 == 2).ToArray();
            }
            if (tool[0] == "SURFACE")
            {
                double offset = Parse(tool[2]);
                return surfaces.Select(surface => AddSurface(surface.Item1, surface.Item2, offset, size)).SelectMany(s => s).ToArray();
            }
            throw new ArgumentException("The split tool " + tool[0] + " is not known to the gmsh stand-in of NetGen.");
        }
        // A disk in the plane through the point with the normal
        static Tuple<int, int> AddPlane(double[] point, double[] normal, double size)
        {
            double[] n = Normalize(normal);
            int disk = Gmsh.Model.OCC.AddDisk(0, 0, 0, 2 * size, 2 * size);
            Tuple<int, int>[] dimTags = new Tuple<int, int>[] { new Tuple<int, int>(2, disk) };
            AlignWithZ(dimTags, n);
            Gmsh.Model.OCC.Translate(dimTags, point[0], point[1], point[2]);
            return dimTags[0];
        }
        // Turns the entities about the origin so that the z axis goes along the direction
        static void AlignWithZ(Tuple<int, int>[] dimTags, double[] direction)
        {
            double[] n = Normalize(direction);
            double[] axis = Cross(new double[] { 0, 0, 1 }, n);
            double sin = Math.Sqrt(Dot(axis, axis));
            if (sin > 1e-12) Gmsh.Model.OCC.Rotate(dimTags, 0, 0, 0, axis[0], axis[1], axis[2], Math.Atan2(sin, n[2]));
            else if (n[2] < 0) Gmsh.Model.OCC.Rotate(dimTags, 0, 0, 0, 1, 0, 0, Math.PI);
        }
        // The type and the parameters of the faces of the brep: Plane (point, normal), Cylinder (point, axis, radius),
        // Cone (apex, axis, semi-angle), Sphere (center, radius); read in a model of their own
        static List<Tuple<string, double[]>> ReadSurfaces(string brepFileName, int[] faceIds)
        {
            Load(brepFileName);
            List<Tuple<string, double[]>> surfaces = new List<Tuple<string, double[]>>();
            foreach (int faceId in faceIds)
            {
                Gmsh.Model.GetType(2, faceId, out string type);
                double[] parameters = GetSurfaceParameters(type, faceId);
                if (parameters == null)
                    throw new NotSupportedException("The gmsh stand-in of NetGen extends plane, cylinder, cone, sphere and torus faces; " +
                                                    "the face " + faceId + " is a " + type + ".");
                surfaces.Add(new Tuple<string, double[]>(type, parameters));
            }
            return surfaces;
        }
        static double[] GetSurfaceParameters(string type, int faceId)
        {
            Gmsh.Model.GetParametrizationBounds(2, faceId, out double[] min, out double[] max);
            double[][] points = new double[4][];
            double[][] normals = new double[4][];
            // Three points around the middle row of the face and one along the first column
            double[][] uvs = new double[][] { new double[] { 0.1, 0.5 }, new double[] { 0.3, 0.5 }, new double[] { 0.55, 0.5 },
                                              new double[] { 0.1, 0.8 } };
            for (int i = 0; i < 4; i++)
            {
                double[] uv = new double[] { min[0] + uvs[i][0] * (max[0] - min[0]), min[1] + uvs[i][1] * (max[1] - min[1]) };
                Gmsh.Model.GetValue(2, faceId, uv, out points[i]);
                Gmsh.Model.GetNormal(faceId, uv, out double[] normal);
                normals[i] = Normalize(normal);
            }
            if (type == "Plane") return points[1].Concat(normals[1]).ToArray();
            if (type == "Sphere" || type == "Cylinder" || type == "Cone" || type == "Torus")
            {
                // The normals of a row meet on the axis
                double[] center = ClosestPointOfLines(points[0], normals[0], points[2], normals[2]);
                if (type == "Sphere") return center.Concat(new double[] { Distance(center, points[0]) }).ToArray();
                double[] axis = Normalize(Cross(Subtract(normals[0], normals[1]), Subtract(normals[0], normals[2])));
                if (type == "Torus")
                {
                    // The normals of a column meet in the center of the tube
                    double[] tube = ClosestPointOfLines(points[0], normals[0], points[3], normals[3]);
                    double[] torusCenter = Add(center, axis, Dot(Subtract(tube, center), axis), null);
                    return torusCenter.Concat(axis).Concat(new double[] { Distance(torusCenter, tube), Distance(tube, points[0]) })
                                      .ToArray();
                }
                if (type == "Cylinder")
                {
                    double[] onAxis = ClosestPointOfLines(center, axis, points[0], normals[0]);
                    return onAxis.Concat(axis).Concat(new double[] { Distance(onAxis, points[0]) }).ToArray();
                }
                // The generator through the first and the fourth point meets the axis at the apex
                double[] generator = Normalize(Subtract(points[3], points[0]));
                double[] apex = ClosestPointOfLines(center, axis, points[0], generator);
                double angle = Math.Acos(Math.Min(1, Math.Abs(Dot(generator, axis))));
                return apex.Concat(axis).Concat(new double[] { angle }).ToArray();
            }
            return null;
        }
        // The surface extended past the shape of the size; the offset moves it along its normal
        static Tuple<int, int>[] AddSurface(string type, double[] p, double offset, double size)
        {
            if (type == "Plane")
            {
                double[] n = p.Skip(3).ToArray();
                return new Tuple<int, int>[] { AddPlane(new double[] { p[0] + offset * n[0], p[1] + offset * n[1], p[2] + offset * n[2] },
                                                        n, size) };
            }
            int volume;
            if (type == "Sphere") volume = Gmsh.Model.OCC.AddSphere(p[0], p[1], p[2], p[3] + offset);
            else if (type == "Torus")
            {
                volume = Gmsh.Model.OCC.AddTorus(0, 0, 0, p[6], p[7] + offset);
                Tuple<int, int>[] torus = new Tuple<int, int>[] { new Tuple<int, int>(3, volume) };
                AlignWithZ(torus, p.Skip(3).Take(3).ToArray());
                Gmsh.Model.OCC.Translate(torus, p[0], p[1], p[2]);
            }
            else if (type == "Cylinder")
                volume = Gmsh.Model.OCC.AddCylinder(p[0] - 2 * size * p[3], p[1] - 2 * size * p[4], p[2] - 2 * size * p[5],
                                                    4 * size * p[3], 4 * size * p[4], 4 * size * p[5], p[6] + offset);
            else
            {
                // The two nappes of the cone from its apex; the offset moves the apex along the axis
                double shift = -offset / Math.Sin(p[6]);
                double[] apex = new double[] { p[0] + shift * p[3], p[1] + shift * p[4], p[2] + shift * p[5] };
                double radius = 2 * size * Math.Tan(p[6]);
                int first = Gmsh.Model.OCC.AddCone(apex[0], apex[1], apex[2], 2 * size * p[3], 2 * size * p[4], 2 * size * p[5], 0, radius);
                int second = Gmsh.Model.OCC.AddCone(apex[0], apex[1], apex[2], -2 * size * p[3], -2 * size * p[4], -2 * size * p[5], 0, radius);
                return LateralFaces(first).Concat(LateralFaces(second)).ToArray();
            }
            // The seam of the surface is turned away from where the faces of a box would lie
            Gmsh.Model.OCC.Rotate(new Tuple<int, int>[] { new Tuple<int, int>(3, volume) }, p[0], p[1], p[2],
                                  type == "Sphere" ? 0 : p[3], type == "Sphere" ? 0 : p[4], type == "Sphere" ? 1 : p[5], 0.7);
            return LateralFaces(volume);
        }
        // The curved faces of a primitive solid without the solid and its planar caps
        static Tuple<int, int>[] LateralFaces(int volume)
        {
            Gmsh.Model.OCC.Synchronize();
            int[] faces = Boundary(3, volume);
            Gmsh.Model.OCC.Remove(DimTags(3, new int[] { volume }), false);
            List<Tuple<int, int>> lateral = new List<Tuple<int, int>>();
            foreach (int face in faces)
            {
                Gmsh.Model.GetType(2, face, out string type);
                if (type == "Plane") Gmsh.Model.OCC.Remove(DimTags(2, new int[] { face }), true);
                else lateral.Add(new Tuple<int, int>(2, face));
            }
            Gmsh.Model.OCC.Synchronize();
            return lateral.ToArray();
        }
        // Each closed cylinder, cone or sphere face is cut by half planes through its axis into equal faces
        static void SplitPeriodic(string brepFileName, string outputFileName, int numOfFaces)
        {
            string inputFileName = brepFileName + ".periodic.brep";
            File.Copy(brepFileName, inputFileName, true);
            Load(inputFileName);
            int dim = Entities(3).Length > 0 ? 3 : 2;
            double size = Size();
            List<Tuple<int, int>> tools = new List<Tuple<int, int>>();
            List<int> faceIds = new List<int>();
            foreach (Tuple<int, int> face in Entities(2))
            {
                Gmsh.Model.GetType(2, face.Item2, out string type);
                if (type != "Cylinder" && type != "Cone" && type != "Sphere" && type != "Torus") continue;
                // A closed face has one seam: its boundary holds one edge twice
                Gmsh.Model.GetBoundary(new Tuple<int, int>[] { face }, out Tuple<int, int>[] edges, false, true, false);
                if (edges.Select(edge => Math.Abs(edge.Item2)).Distinct().Count() == edges.Length) continue;
                double[] p = GetSurfaceParameters(type, face.Item2);
                double[] axis = type == "Sphere" ? new double[] { 0, 0, 1 } : Normalize(p.Skip(3).Take(3).ToArray());
                // The first half plane goes through the seam
                Gmsh.Model.GetParametrizationBounds(2, face.Item2, out double[] min, out double[] max);
                Gmsh.Model.GetValue(2, face.Item2, new double[] { min[0], (min[1] + max[1]) / 2 }, out double[] seamPoint);
                double[] radius = Subtract(seamPoint, p);
                double[] first = Normalize(Subtract(radius, Scale(axis, Dot(radius, axis))));
                double[] second = Cross(axis, first);
                for (int i = 0; i < numOfFaces; i++)
                {
                    double angle = 2 * Math.PI * i / numOfFaces;
                    double[] radial = Enumerable.Range(0, 3).Select(k => Math.Cos(angle) * first[k] + Math.Sin(angle) * second[k]).ToArray();
                    // The half plane from the axis outwards
                    int[] points = new double[][] { Add(p, axis, -2 * size, null), Add(p, axis, 2 * size, null),
                                                    Add(p, axis, 2 * size, Scale(radial, 2 * size)),
                                                    Add(p, axis, -2 * size, Scale(radial, 2 * size)) }
                                   .Select(c => Gmsh.Model.OCC.AddPoint(c[0], c[1], c[2])).ToArray();
                    int[] lines = Enumerable.Range(0, 4).Select(k => Gmsh.Model.OCC.AddLine(points[k], points[(k + 1) % 4])).ToArray();
                    int loop = Gmsh.Model.OCC.AddCurveLoop(lines);
                    tools.Add(new Tuple<int, int>(2, Gmsh.Model.OCC.AddPlaneSurface(new int[] { loop })));
                }
                faceIds.Add(face.Item2);
            }
            if (faceIds.Count > 0)
            {
                // The split of the faces as the split of faces by a tool
                Gmsh.Model.OCC.Synchronize();
                Gmsh.Model.OCC.Copy(DimTags(2, faceIds), out Tuple<int, int>[] copies);
                Gmsh.Model.OCC.Fragment(copies, tools.ToArray(), out _, out Tuple<int, int>[][] map);
                Gmsh.Model.OCC.Synchronize();
                Tuple<int, int>[] facePieces = map.Take(copies.Length).SelectMany(pieces => pieces).Distinct().ToArray();
                Tuple<int, int>[] toolPieces = map.Skip(copies.Length).SelectMany(pieces => pieces).Distinct().ToArray();
                int[] sectionCurves = GetSectionCurves(facePieces, toolPieces, size);
                Gmsh.Model.OCC.Remove(facePieces.Concat(toolPieces).ToArray(), false);
                Gmsh.Model.OCC.Fragment(Entities(dim), DimTags(1, sectionCurves), out _, out _);
                RemoveFree(1);
                RemoveFree(0);
            }
            Console.WriteLine("Split periodic faces: " + faceIds.Count + " faces were split into " + numOfFaces + " faces each.");
            Save(outputFileName);
        }
        #endregion

        #region Vectors
        static double[] Add(double[] point, double[] axis, double t, double[] shift)
        {
            return Enumerable.Range(0, 3).Select(k => point[k] + t * axis[k] + (shift == null ? 0 : shift[k])).ToArray();
        }
        static double[] Scale(double[] v, double factor)
        {
            return v.Select(value => value * factor).ToArray();
        }
        static double[] Subtract(double[] a, double[] b)
        {
            return new double[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        }
        static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }
        static double[] Cross(double[] a, double[] b)
        {
            return new double[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }
        static double[] Normalize(double[] v)
        {
            double length = Math.Sqrt(Dot(v, v));
            return v.Select(value => value / length).ToArray();
        }
        // The angle of the rotation matrix about its axis: R + R^T - (trace - 1) I is 2 (1 - cos) times the axis times itself,
        // and R - R^T holds 2 sin times the axis; 0 for no rotation
        static double RotationAngle(double[][] r, out double[] axis)
        {
            double trace = r[0][0] + r[1][1] + r[2][2];
            axis = Enumerable.Range(0, 3).Select(j => Enumerable.Range(0, 3).Select(i => r[i][j] + r[j][i] - (i == j ? trace - 1 : 0))
                                                                          .ToArray()).OrderByDescending(c => Dot(c, c)).First();
            if (Dot(axis, axis) < 1e-24) return 0;
            axis = Normalize(axis);
            double[] sines = new double[] { r[2][1] - r[1][2], r[0][2] - r[2][0], r[1][0] - r[0][1] };
            return Math.Atan2(Dot(sines, axis) / 2, (trace - 1) / 2);
        }
        // The point of the first line closest to the second line
        static double[] ClosestPointOfLines(double[] p1, double[] d1, double[] p2, double[] d2)
        {
            double[] w = Subtract(p1, p2);
            double a = Dot(d1, d1), b = Dot(d1, d2), c = Dot(d2, d2), d = Dot(d1, w), e = Dot(d2, w);
            double denominator = a * c - b * b;
            double t = Math.Abs(denominator) < 1e-14 ? 0 : (b * e - c * d) / denominator;
            return new double[] { p1[0] + t * d1[0], p1[1] + t * d1[1], p1[2] + t * d1[2] };
        }
        #endregion
    }
}
