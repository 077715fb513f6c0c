using System;
using System.Linq;
using CaeMesh;
using PrePoMax.Commands;

namespace PrePoMax.Python.Journal
{
    // Writes the CAD edits of geometry parts and the copies made while parts are transformed as pmx calls
    public static class PythonCadEmitter
    {
        private const string Parts = "pmx.model.geometry.parts";


        // Methods                                                                                                                  
        // Writes the command when it is one of the CAD edits; false for any other command
        public static bool Emit(PythonJournalWriter writer, Command command)
        {
            string statement;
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
                    string method = faces.OperationName.ToLowerInvariant().Replace(' ', '_');
                    if (method == "flip_face_orientations" || method == "defeature" || method == "fuse_faces")
                        statement = writer.Call(Parts, method, selection);
                    else statement = writer.Call(Parts, "offset_face", selection, PythonValueFormatter.Number(faces.Value));
                    break;
                case CSplitGeometry split:
                    statement = GetSplitStatement(writer, split.GeometryFeature);
                    break;
                case CCopyAndTransformParts copy:
                    statement = GetCopyStatement(writer, copy);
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
            return writer.Call(Parts, feature.SplitType == SplitTypeEnum.Solid ? "split_solid" : "split_face", selection, tool,
                               "fuzzy_tolerance=" + PythonValueFormatter.Number(feature.FuzzyValue));
        }
        private static string Points(double[][] points)
        {
            return "[" + string.Join(", ", points.Select(point => PythonValueFormatter.List(point))) + "]";
        }
        // A copy by a translation is written as the translation with its number of copies
        private static string GetCopyStatement(PythonJournalWriter writer, CCopyAndTransformParts copy)
        {
            double[][] m = copy.Matrix;
            if (Enumerable.Range(0, 3).Any(i => Enumerable.Range(0, 3).Any(j => m[i][j] != (i == j ? 1 : 0))))
                throw new NotSupportedException("a copy by a rotation, mirror or scale matrix has no Python form in the journal");
            return writer.Call(copy.View == ViewGeometryModelResults.Geometry ? Parts : "pmx.model.parts", "translate",
                               PythonValueFormatter.List(copy.PartNames), PythonValueFormatter.List(m.Select(row => row[3])),
                               writer.Value(copy.NumberOfCopies));
        }
    }
}
