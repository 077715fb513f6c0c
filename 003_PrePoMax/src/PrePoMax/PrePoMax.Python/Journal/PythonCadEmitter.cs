/*
 * Turns recorded CAD and part-transform commands into pmx calls for the Python journal. Emit
 * matches the command's type, builds one call string through the writer and the value and
 * selection formatters, then writes and counts it. A split's tool is built as a nested pmx.create
 * call inside the split call. A transform arrives as a matrix whose rows hold the translation in
 * their fourth entry. GetTransformStatement classifies the 3x3 part as identity, rotation, mirror
 * or diagonal scale, recovers the call's arguments from it, and throws NotSupportedException for
 * anything else.
 */
using System;
using System.Linq;
using CaeMesh;
using PrePoMax.Commands;

namespace PrePoMax.Python.Journal
{
    // Writes the CAD edits of geometry parts and the transforms of parts, and the copies made by them, as pmx calls
    public static class PythonCadEmitter
    {
        /// <summary>
        /// CAD edits always target geometry parts; transforms switch to pmx.model.parts when the
        /// view is not Geometry.
        /// </summary>
        private const string Parts = "pmx.model.geometry.parts";


        // Methods                                                                                                                  
        // Writes the command when it is one of the CAD edits; false for any other command
        public static bool Emit(PythonJournalWriter writer, Command command)
        {
            string statement;
            // Cases only build the text; writing and counting happen once after the switch, so an
            // unmatched command returns false with nothing written or counted.
            switch (command)
            {
                case CCreateAndImportCompoundPart compound:
                    statement = writer.Call(Parts, "add_compound", PythonValueFormatter.List(compound.PartNames));
                    break;
                case CRegenerateCompoundParts regenerate:
                    statement = writer.Call(Parts, "regenerate_compound", PythonValueFormatter.List(regenerate.CompoundPartNames));
                    break;
                case CSwapPartGeometries swap:
                    statement = writer.Call(Parts, "swap_geometries", PythonValueFormatter.Text(swap.PartName1),
                                            PythonValueFormatter.Text(swap.PartName2));
                    break;
                case CConvertShellSolid convert:
                    statement = writer.Call(Parts, convert.ToSolid ? "convert_shell_to_solid" : "convert_solid_to_shell",
                                            PythonValueFormatter.List(convert.PartNames));
                    break;
                case CRenameSplitSubPart rename:
                    statement = writer.Call(Parts, "rename_split_sub_part", PythonValueFormatter.Text(rename.CompoundPartName),
                                            PythonValueFormatter.Text(rename.OldSubPartName), PythonValueFormatter.Text(rename.NewSubPartName));
                    break;
                case CGroupSplitCells group:
                    statement = writer.Call(Parts, "group_split_cells", PythonValueFormatter.Text(group.CompoundPartName),
                                            PythonValueFormatter.List(group.CellNames), PythonValueFormatter.Text(group.GroupName));
                    break;
                case CFuseBodies fuse:
                    statement = writer.Call(Parts, "fuse_bodies", PythonValueFormatter.Text(fuse.CompoundPartName),
                                            PythonValueFormatter.List(fuse.BodyNames));
                    break;
                case CSplitPeriodicFaces periodic:
                    statement = writer.Call(Parts, "split_periodic_faces", PythonValueFormatter.List(periodic.PartNames),
                                            writer.Value(periodic.NumOfFaces));
                    break;
                case CCadFacesOperation faces:
                    string selection = PythonSelectionEmitter.Emit(writer, faces.GeometrySelection.CreationData);
                    // Lowercasing and replacing spaces gives the method name, e.g. an operation
                    // named Fuse Faces becomes fuse_faces; any name outside the three below is
                    // written as offset_face with the operation's Value.
                    string method = faces.OperationName.ToLowerInvariant().Replace(' ', '_');
                    if (method == "flip_face_orientations" || method == "defeature" || method == "fuse_faces")
                        statement = writer.Call(Parts, method, selection);
                    else statement = writer.Call(Parts, "offset_face", selection, PythonValueFormatter.Number(faces.Value));
                    break;
                case CSplitGeometry split:
                    statement = GetSplitStatement(writer, split.GeometryFeature);
                    break;
                case CTransformParts transform:
                    // A plain transform passes zero copies, which selects the move form of every
                    // transform call.
                    statement = GetTransformStatement(writer, transform.View, transform.PartNames, transform.Matrix, 0);
                    break;
                case CCopyAndTransformParts copy:
                    statement = GetTransformStatement(writer, copy.View, copy.PartNames, copy.Matrix, copy.NumberOfCopies);
                    break;
                default:
                    return false;
            }
            writer.Statement(statement);
            writer.CountEmittedCommand();
            return true;
        }
        private static string GetSplitStatement(PythonJournalWriter writer, GeometryFeature feature)
        {
            string selection = PythonSelectionEmitter.Emit(writer, feature.CreationData);
            string tool;
            // Extruded edges are accepted only with a vector direction, and any other feature type
            // falls through to the exception; the length argument is null unless the length type
            // is Value.
            if (feature is SplitByPlaneThreePoints threePoints)
                tool = writer.Call("pmx.create", "split_tool_plane_by_three_points", Points(threePoints.Points),
                                   "offset=" + PythonValueFormatter.Number(threePoints.Offset));
            else if (feature is SplitByPointAndNormal pointAndNormal)
                tool = writer.Call("pmx.create", "split_tool_plane_by_point_and_normal", PythonValueFormatter.List(pointAndNormal.Point),
                                   PythonValueFormatter.List(pointAndNormal.Normal), "offset=" + PythonValueFormatter.Number(pointAndNormal.Offset));
            else if (feature is SplitByLineTwoPoints line)
                tool = writer.Call("pmx.create", "split_tool_line_by_two_points", Points(line.Points));
            else if (feature is SplitByExtendedFace extendedFace)
                tool = writer.Call("pmx.create", "split_tool_extend_face", PythonSelectionEmitter.Emit(writer, feature.SplitterData),
                                   "offset=" + PythonValueFormatter.Number(extendedFace.Offset));
            else if (feature is SplitByExtrudedEdges extrudedEdges && extrudedEdges.DirectionType == SplitExtrusionDirectionTypeEnum.Vector)
                tool = writer.Call("pmx.create", "split_tool_extrude_edges", PythonSelectionEmitter.Emit(writer, feature.SplitterData),
                                   "direction=" + PythonValueFormatter.List(extrudedEdges.Direction),
                                   extrudedEdges.LengthType == SplitExtrusionLengthTypeEnum.Value ?
                                   "length=" + PythonValueFormatter.Number(extrudedEdges.Length) : null,
                                   "both_directions=" + (extrudedEdges.BothDirections ? "True" : "False"));
            else throw new NotSupportedException("the split tool " + feature.DisplayName + " has no Python form in the journal");
            // The split type alone picks split_solid or split_face, and the tool call is nested as
            // an argument.
            return writer.Call(Parts, feature.SplitType == SplitTypeEnum.Solid ? "split_solid" : "split_face", selection, tool,
                               "fuzzy_tolerance=" + PythonValueFormatter.Number(feature.FuzzyValue));
        }
        private static string Points(double[][] points)
        {
            return "[" + string.Join(", ", points.Select(point => PythonValueFormatter.List(point))) + "]";
        }
        // A transformation, moving the parts or making copies of them, is written as the call that makes it: a translation, a
        // rotation about an axis through its point nearest the origin, a mirror at a plane through its point nearest the origin
        // or a scale
        private static string GetTransformStatement(PythonJournalWriter writer, ViewGeometryModelResults view, string[] partNames,
                                                    double[][] m, int numberOfCopies)
        {
            string parts = view == ViewGeometryModelResults.Geometry ? Parts : "pmx.model.parts";
            string names = PythonValueFormatter.List(partNames);
            // The fourth entry of each row is the translation t; entries 0 to 2 form the linear
            // part R.
            double[] t = m.Select(row => row[3]).ToArray();
            Func<int, int, double> delta = (i, j) => i == j ? 1 : 0;
            Func<Func<int, int, double>, bool> isZero = a => Enumerable.Range(0, 9).All(k => Math.Abs(a(k / 3, k % 3)) < 1e-9);
            bool orthogonal = isZero((i, j) => Enumerable.Range(0, 3).Sum(k => m[k][i] * m[k][j]) - delta(i, j));
            double trace = m[0][0] + m[1][1] + m[2][2];
            if (isZero((i, j) => m[i][j] - delta(i, j)))
                return writer.Call(parts, "translate", names, PythonValueFormatter.List(t), writer.Value(numberOfCopies));
            // An orthogonal R with positive determinant is a rotation.
            if (orthogonal && Controller.Determinant(m) > 0)
            {
                // R - R^T gives 2 sin(angle) k, so the axis length is 2 sin(angle) and atan2 with
                // cos(angle) = (trace - 1) / 2 yields the angle in [0, pi]. E.g. 90 degrees about
                // z, rows (0,-1,0), (1,0,0), (0,0,1): axis (0,0,2), trace 1, angle atan2(1, 0).
                double[] axis = new double[] { m[2][1] - m[1][2], m[0][2] - m[2][0], m[1][0] - m[0][1] };
                double angle = Math.Atan2(Length(axis) / 2, (trace - 1) / 2);
                // A half turn: the axis is the largest column of R + I
                if (Length(axis) < 1e-9) axis = LargestColumn((i, j) => m[i][j] + delta(i, j));
                // E.g. the half turn diag(-1,-1,1) gives R + I = diag(0,0,2), so k = (0,0,1).
                double[] k = axis.Select(value => value / Length(axis)).ToArray();
                // The center c of (I - R) c = t: t / 2 + cot(angle / 2) / 2 k x t
                double h = 0.5 / Math.Tan(angle / 2);
                // With the 90 degree example and t = (2,0,0): h = 0.5, k x t = (0,2,0), center
                // (1,1,0), and (1,1,0) minus R(1,1,0) = (-1,1,0) is indeed t. At a half turn h is
                // near zero, so the center is t / 2.
                double[] center = new double[] { t[0] / 2 + h * (k[1] * t[2] - k[2] * t[1]), t[1] / 2 + h * (k[2] * t[0] - k[0] * t[2]),
                                                 t[2] / 2 + h * (k[0] * t[1] - k[1] * t[0]) };
                return writer.Call(parts, "rotate", names, PythonValueFormatter.List(center), PythonValueFormatter.List(k),
                                   PythonValueFormatter.Number(angle * 180 / Math.PI), writer.Value(numberOfCopies));
            }
            // Mirror and scale take only a copy flag, so counts above one are allowed only for
            // translation and rotation.
            if (numberOfCopies > 1)
                throw new NotSupportedException("more than one mirrored or scaled copy has no Python form in the journal");
            // Zero copies gives the move form, one a copy. A mirror is a symmetric orthogonal R
            // with trace 1, and t / 2 = n (n . p) is the plane's point nearest the origin; e.g.
            // the plane x = 3 has R = diag(-1,1,1), t = (6,0,0), point (3,0,0), normal (1,0,0).
            string copy = writer.Value(numberOfCopies == 1);
            // R = I - 2 n n^T, its normal the largest column of I - R; t = 2 n (n . p)
            if (orthogonal && Math.Abs(trace - 1) < 1e-9 && isZero((i, j) => m[i][j] - m[j][i]))
                return writer.Call(parts, "mirror", names, PythonValueFormatter.List(t.Select(value => value / 2)),
                                   PythonValueFormatter.List(LargestColumn((i, j) => delta(i, j) - m[i][j])), copy);
            // A diagonal R scales by its diagonal about c with c_i = t_i / (1 - s_i), from t = c -
            // S c; an axis with factor 1 gets 0. E.g. factor 2 with t = (-1,-1,-1) gives center
            // (1,1,1).
            if (isZero((i, j) => i == j ? 0 : m[i][j]))
                return writer.Call(parts, "scale", names,
                                   PythonValueFormatter.List(t.Select((value, i) => m[i][i] == 1 ? 0 : value / (1 - m[i][i]))),
                                   PythonValueFormatter.List(m.Select((row, i) => row[i])), copy);
            throw new NotSupportedException("a transformation that is no translation, rotation, mirror or scale has no Python form in " +
                                            "the journal");
        }
        /// <summary>
        /// Returns the longest column of a at unit length, the first one winning a tie since the
        /// ordering is stable; its callers pass matrices whose columns are all multiples of the
        /// wanted direction.
        /// </summary>
        private static double[] LargestColumn(Func<int, int, double> a)
        {
            double[][] columns = Enumerable.Range(0, 3).Select(j => Enumerable.Range(0, 3).Select(i => a(i, j)).ToArray()).ToArray();
            double[] column = columns.OrderByDescending(Length).First();
            return column.Select(value => value / Length(column)).ToArray();
        }
        private static double Length(double[] v)
        {
            // Only the first three components count.
            return Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
        }
    }
}
