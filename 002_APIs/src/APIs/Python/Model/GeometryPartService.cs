/*
 * Exposes geometry-part operations to Python scripts: public methods check names, selections and
 * numbers against the model's geometry mesh and its compound parts, throw PythonAPIException with
 * a message naming the Python argument when a check fails, and then call EnsureCommandsAvailable
 * and one mesh gateway method. In the methods that change the model, every check runs before that
 * gateway call, so a rejected argument list reaches the gateway with nothing. The protected
 * overrides at the end fill the template methods of PartService (properties, color, transparency,
 * visibility, removal and transforms) with the geometry variants of the gateway calls.
 * GetMeshOrNull supplies the model's Geometry mesh to the base class.
 */
using CaeGlobals;
using CaeMesh;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace APIs.Python.Model
{
    /// <summary>
    /// This class provides part control and modification functionality for geometry parts in Python scripting, 
    /// including translate, rotate, color, visibility and more.
    /// </summary>
    internal class GeometryPartService : PartService
    {
        protected override string ViewName => "geometry";

        /// <summary>
        /// All collaborators are handed to PartService; this class declares no fields of its own.
        /// </summary>
        public GeometryPartService(ModelResolver modelResolver, SelectionService selectionService,
            IPythonMeshGateway meshGateway, IPythonModelGateway modelGateway)
            : base(modelResolver, selectionService, meshGateway, modelGateway)
        {
        }

        public string GetRecognizedMeshType(string partName)
        {
            // The resolved part is not used; the call is made only for its effect before the
            // gateway is asked with the name exactly as passed in.
            ResolvePart(partName);
            return ModelGateway.GetRecognizedMeshType(partName);
        }

        public void CreateCompound(string[] partNames)
        {
            // Checked before anything is resolved, so a one-name list is rejected even when that
            // name is unknown.
            if (partNames.Length < 2)
            {
                throw new PythonAPIException(
                    "The argument 'part_names' must name at least two parts, which is what a compound part is made from.");
            }
            FeMesh geometry = ResolveMesh();
            var stlTypes = new HashSet<PartType>();
            var cadTypes = new HashSet<PartType>();
            // Only the names GetMeshablePartNames returns are checked, but the gateway below still
            // receives the full partNames array.
            foreach (string name in geometry.GetMeshablePartNames(partNames))
            {
                GeometryPart part = GetPart(name) as GeometryPart;
                if (part == null)
                {
                    throw new PythonAPIException(
                        $"The argument 'part_names' names the part '{name}', which is not a geometry part.");
                }
                // Types are kept in two sets by CAD or STL origin, so one PartType seen in both
                // families counts twice.
                if (part.IsCADPart) { cadTypes.Add(part.PartType); }
                else { stlTypes.Add(part.PartType); }
            }

            // Exactly one distinct (family, type) pair is allowed. Two CAD solids give cadTypes
            // {Solid} and a total of 1, which passes; a CAD solid with a CAD shell gives 2, and a
            // CAD solid with an STL solid gives 1 + 1 = 2, both rejected. A result of 0, from no
            // meshable parts, is rejected too.
            if (stlTypes.Count + cadTypes.Count != 1)
            {
                throw new PythonAPIException(
                    "Compound part can be made from only CAD or only stl based geometry parts of the same type. Give 'part_names' of one kind.");
            }

            EnsureCommandsAvailable();
            MeshGateway.CreateAndImportCompoundPart(partNames);
        }

        public void RegenerateCompound(string[] partNames)
        {
            // The whole list is checked before any compound is regenerated, so one bad name stops
            // all of them.
            foreach (string name in partNames)
            {
                CompoundGeometryPart compound = ResolvePart(name) as CompoundGeometryPart;
                if (compound == null)
                {
                    throw new PythonAPIException(
                        $"The argument 'part_names' names the part '{name}', which is not a compound part.");
                }
                // Source parts are checked only when the compound records more than one; a null or
                // one-entry list skips the check.
                if (compound.CreatedFromPartNames != null && compound.CreatedFromPartNames.Length > 1)
                {
                    foreach (string subName in compound.CreatedFromPartNames)
                    {
                        // A compound whose source part was removed cannot be rebuilt from it, so
                        // the call fails with a hint to leave that compound out.
                        if (GetPart(subName) == null)
                        {
                            throw new PythonAPIException(
                                $"The part '{subName}' that was used to create a compound part '{name}' is missing. Leave the compound out of 'part_names'.");
                        }
                    }
                }
            }
            EnsureCommandsAvailable();
            MeshGateway.RegenerateCompoundParts(partNames);
        }

        public void SwapGeometries(string partName1, string partName2)
        {
            // The gateway receives the names stored on the resolved parts rather than the strings
            // as typed.
            string name1 = ResolvePart(partName1).Name;
            string name2 = ResolvePart(partName2).Name;
            EnsureCommandsAvailable();
            MeshGateway.SwapPartGeometries(name1, name2);
        }

        public void ConvertShellToSolid(string[] partNames)
        {
            foreach (string name in partNames)
            {
                GeometryPart part = ResolvePart(name) as GeometryPart;
                // Only CAD parts of type Shell pass; STL parts, non-geometry parts and CAD solids
                // all end the call before any conversion.
                if (part == null || !part.IsCADPart || part.PartType != PartType.Shell)
                {
                    throw new PythonAPIException(
                        $"The argument 'part_names' names the part '{name}', which is not a CAD shell part. Only a CAD shell part can be converted to a solid part.");
                }
            }
            EnsureCommandsAvailable();
            MeshGateway.ConvertShellToSolid(partNames);
        }

        public void ConvertSolidToShell(string[] partNames)
        {
            // Names of every sub-part of every compound in the geometry mesh; a part in this set
            // is refused below even when it is a CAD solid itself.
            var subPartNames = new HashSet<string>();
            foreach (BasePart basePart in ResolveMesh().Parts.Values)
            {
                CompoundGeometryPart compound = basePart as CompoundGeometryPart;
                if (compound != null) { subPartNames.UnionWith(compound.SubPartNames); }
            }
            foreach (string name in partNames)
            {
                GeometryPart part = ResolvePart(name) as GeometryPart;
                // A compound always counts as solid; any other part must be a CAD part of type
                // Solid or SolidAsShell. A failed cast leaves part null, which gives false here.
                bool solid = part is CompoundGeometryPart
                    || (part != null && part.IsCADPart
                        && (part.PartType == PartType.Solid || part.PartType == PartType.SolidAsShell));
                // The sub-part test compares the name as passed in with the default string
                // comparison of the HashSet.
                if (!solid || subPartNames.Contains(name))
                {
                    throw new PythonAPIException(
                        $"The argument 'part_names' names the part '{name}', which is not a CAD solid part or a compound part. Only those can be converted to a shell part.");
                }
            }
            EnsureCommandsAvailable();
            MeshGateway.ConvertSolidToShell(partNames);
        }

        public void FindEdgesByAngle(string[] partNames, object edgeAngle)
        {
            // The angle is converted by the base ToEdgeAngle before EnsureCommandsAvailable; part
            // names are not checked here and go to the gateway as given.
            double angle = ToEdgeAngle(edgeAngle);
            EnsureCommandsAvailable();
            MeshGateway.FindEdgesByAngleForGeometryParts(partNames, angle);
        }

        /// <summary>
        /// Flips the orientation of the faces of the selected parts.
        /// </summary>
        public Dictionary<string, int> FlipFaceOrientations(SelectionAPI selection)
        {
            // Faces may come from whole geometry parts or from geometry surfaces, as set in
            // BuildFaceSelection.
            GeometrySelection geometrySelection = BuildFaceSelection(selection);
            EnsureCommandsAvailable();
            return MeshGateway.FlipFaceOrientations(geometrySelection);
        }

        /// <summary>
        /// Splits the geometry of the selected parts or surfaces. The tool defines how the cut is made.
        /// </summary>
        public Dictionary<string, int> SplitGeometry(SelectionAPI selection, SplitToolAPI tool,
            object fuzzyTolerance, SplitTypeEnum splitType)
        {
            if (tool == null)
            {
                throw new PythonAPIException("The argument 'tool' must not be None.");
            }
            // A line between two points splits faces only, so that tool is refused for a Solid
            // split before any selection is resolved.
            if (splitType == SplitTypeEnum.Solid && tool.GeometryFeature is SplitByLineTwoPoints)
            {
                throw new PythonAPIException(
                    "A line drawn on the surfaces only splits faces. Use split_face with the surfaces the line is drawn on.");
            }

            // Split type and ids are written onto the object DeepClone returns, not onto
            // tool.GeometryFeature itself.
            GeometryFeature geometryFeature = tool.GeometryFeature.DeepClone();
            geometryFeature.SplitType = splitType;
            GeometrySelection creationSelection = BuildGeometrySelection(selection, "selection",
                splitType == SplitTypeEnum.Solid ? new[] { "parts" } : new[] { "geometry_surfaces" });
            geometryFeature.CreationIds = creationSelection.GeometryIds;
            geometryFeature.CreationData = creationSelection.CreationData;
            if (tool.Splitter != null)
            {
                // An extended-face splitter may also be given as surfaces; every other splitter
                // must be given as geometry.
                string[] splitterTypes = geometryFeature is SplitByExtendedFace
                    ? new[] { "geometry", "geometry_surfaces" }
                    : new[] { "geometry" };
                GeometrySelection splitterSelection = BuildGeometrySelection(tool.Splitter,
                    tool.SplitterArgumentName, splitterTypes);
                geometryFeature.SplitterIds = splitterSelection.GeometryIds;
                geometryFeature.SplitterData = splitterSelection.CreationData;
            }
            // A direction selection is used only when the feature is SplitByExtrudedEdges; with
            // any other feature it is passed over without an error.
            if (tool.DirectionSelection != null)
            {
                SplitByExtrudedEdges extrudedSplit = geometryFeature as SplitByExtrudedEdges;
                if (extrudedSplit != null)
                {
                    GeometrySelection directionSelection = BuildGeometrySelection(tool.DirectionSelection,
                        "direction_selection", new[] { "geometry" });
                    extrudedSplit.DirectionIds = directionSelection.GeometryIds;
                    extrudedSplit.DirectionData = directionSelection.CreationData;
                }
            }

            // A missing tolerance becomes 0.0, which passes the sign check below; only a value
            // below zero is rejected.
            double fuzzyValue = fuzzyTolerance == null
                ? 0.0
                : PythonValueConverter.ToFiniteDouble(fuzzyTolerance, "fuzzy_tolerance");
            if (fuzzyValue < 0.0)
            {
                throw new PythonAPIException("The argument 'fuzzy_tolerance' must not be negative.");
            }
            geometryFeature.FuzzyValue = fuzzyValue;
            EnsureCommandsAvailable();
            return MeshGateway.SplitGeometry(geometryFeature);
        }

        /// <summary>
        /// Lists the parts and cell groups of a compound part that was made by a split.
        /// </summary>
        public string[] GetSplitSubPartNames(string partName)
        {
            CompoundGeometryPart compound = ResolvePart(partName) as CompoundGeometryPart;
            // A part that is not a compound, or a compound without cell sub-parts, gives an empty
            // array instead of an error.
            if (compound == null || !compound.HasCellSubParts) { return new string[0]; }
            return compound.GetSplitSubPartNames();
        }

        /// <summary>
        /// Lists the cell names of a compound part.
        /// </summary>
        public string[] GetCellNames(string partName)
        {
            CompoundGeometryPart compound = ResolvePart(partName) as CompoundGeometryPart;
            if (compound == null) { return new string[0]; }
            // Array.Clone returns a new array, so a caller that changes the returned entries does
            // not change the compound's own SubPartNames array.
            return (string[])compound.SubPartNames.Clone();
        }

        /// <summary>
        /// Returns the id of a mesh group that was made from the cells of a compound part, or None.
        /// </summary>
        public string GetMeshGroupId(string partName)
        {
            CompoundGeometryPart compound = ResolvePart(partName) as CompoundGeometryPart;
            // Guid.Empty is read as no linked group, and null reaches Python as None; otherwise
            // ToString gives the usual hyphenated 32-hex-digit form.
            if (compound == null || compound.LinkedGroupId == Guid.Empty) { return null; }
            return compound.LinkedGroupId.ToString();
        }

        /// <summary>
        /// Renames a sub-part of a compound part made by a split.
        /// </summary>
        public void RenameSplitSubPart(string partName, string oldName, string newName)
        {
            CompoundGeometryPart compound = ResolvePart(partName) as CompoundGeometryPart;
            if (compound == null || !compound.HasCellSubParts)
            {
                throw new PythonAPIException(
                    $"The part '{partName}' is not a compound part made by a split or with grouped sub-parts.");
            }
            // The old name is matched with the Python name comparer, and the spelling stored on
            // the compound is what goes on to the gateway.
            string foundName = FindName(compound.GetSplitSubPartNames(), oldName);
            if (foundName == null)
            {
                throw new PythonAPIException(
                    $"The compound part '{partName}' has no sub-part named '{oldName}'.");
            }
            // The found current name is passed along with the new one to ValidateFormat.
            PythonNameComparer.ValidateFormat(newName, "new_name", foundName);
            HashSet<string> reservedNames = ModelResolver.GetModel().GetReservedPartNames();
            // The reserved-name check is skipped when AreSame treats the new and current names as
            // one, so giving a sub-part its own name again is not refused as taken.
            if (!PythonNameComparer.AreSame(newName, foundName) && reservedNames.Contains(newName))
            {
                throw new PythonAPIException(
                    $"The name '{newName}' is already used by another part.");
            }
            EnsureCommandsAvailable();
            // The compound's stored name is sent, not the partName string the caller typed.
            MeshGateway.RenameSplitSubPart(compound.Name, foundName, newName);
        }

        /// <summary>
        /// Lists the cells of a sub-part of a compound part made by a split.
        /// </summary>
        public string[] GetSplitCellNames(string partName, string subPartName)
        {
            CompoundGeometryPart compound = ResolvePart(partName) as CompoundGeometryPart;
            if (compound == null || !compound.HasCellSubParts)
            {
                throw new PythonAPIException(
                    $"The part '{partName}' is not a compound part made by a split or with grouped sub-parts.");
            }
            // Same lookup as in RenameSplitSubPart: the stored spelling of the sub-part is what
            // GetCellNames receives.
            string foundName = FindName(compound.GetSplitSubPartNames(), subPartName);
            if (foundName == null)
            {
                throw new PythonAPIException(
                    $"The compound part '{partName}' has no sub-part named '{subPartName}'.");
            }
            return compound.GetCellNames(foundName);
        }

        /// <summary>
        /// Gathers the cells of a compound part into a single sub-part or into a new cell group.
        /// </summary>
        public string GroupSplitCells(string partName, object cellNames, string subPartName)
        {
            CompoundGeometryPart compound = ResolvePart(partName) as CompoundGeometryPart;
            if (compound == null)
            {
                throw new PythonAPIException($"The part '{partName}' is not a compound part.");
            }
            // Names that subPartName may already match: the split sub-part names when the compound
            // has cell sub-parts, otherwise its plain SubPartNames.
            string[] namesOfCells = compound.HasCellSubParts
                ? compound.GetSplitSubPartNames()
                : compound.SubPartNames;
            // One string or a list is accepted; null or an empty result is refused next.
            string[] bodyNames = PythonStringListConverter.ToStringArrayOrSingle(cellNames, "cell_names");
            if (bodyNames == null || bodyNames.Length == 0)
            {
                throw new PythonAPIException(
                    "The argument 'cell_names' must name at least one cell.");
            }
            // Cells are looked up only in SubPartNames (no second list is given), and the result
            // keeps the input order and the stored spellings.
            string[] cells = ResolveBodyNames(bodyNames, compound.SubPartNames, null,
                "cell_names", "cell", partName);
            // With no subPartName, null goes to the gateway as the group name.
            string groupName = subPartName;
            if (subPartName != null)
            {
                string existingName = FindName(namesOfCells, subPartName);
                PythonNameComparer.ValidateFormat(subPartName, "sub_part_name", existingName);
                // A name matching an existing sub-part gathers the cells into that sub-part under
                // its stored spelling; a new name must not be reserved by any part.
                if (existingName != null) { groupName = existingName; }
                else if (ModelResolver.GetModel().GetReservedPartNames().Contains(subPartName))
                {
                    throw new PythonAPIException(
                        $"The name '{subPartName}' is already used by another part.");
                }
            }
            EnsureCommandsAvailable();
            return MeshGateway.GroupSplitCells(compound.Name, cells, groupName);
        }

        /// <summary>
        /// Fuses the sub-parts or cells of a compound part into a single sub-part.
        /// </summary>
        public string FuseBodies(string partName, object bodyNames)
        {
            CompoundGeometryPart compound = ResolvePart(partName) as CompoundGeometryPart;
            if (compound == null)
            {
                throw new PythonAPIException($"The part '{partName}' is not a compound part.");
            }
            string[] names = PythonStringListConverter.ToStringArrayOrSingle(bodyNames, "body_names");
            if (names == null || names.Length == 0)
            {
                throw new PythonAPIException(
                    "The argument 'body_names' must name at least one sub-part or cell.");
            }
            // Each name is looked up first among SubPartNames and then among the split sub-part
            // names, so a cell and a sub-part may be fused together.
            string[] bodies = ResolveBodyNames(names, compound.SubPartNames,
                compound.GetSplitSubPartNames(), "body_names", "sub-part or a cell", partName);
            EnsureCommandsAvailable();
            return MeshGateway.FuseBodies(compound.Name, bodies);
        }

        /// <summary>
        /// Removes features from the selected CAD faces.
        /// </summary>
        public Dictionary<string, int> Defeature(SelectionAPI selection)
        {
            GeometrySelection geometrySelection = BuildFaceSelection(selection);
            EnsureCommandsAvailable();
            return MeshGateway.Defeature(geometrySelection);
        }

        /// <summary>
        /// Offsets the selected CAD faces by the given distance.
        /// </summary>
        public string[] OffsetFace(SelectionAPI selection, object offset)
        {
            GeometrySelection geometrySelection = BuildFaceSelection(selection);
            // A missing offset becomes 0.0; unlike fuzzy_tolerance, a negative offset is not
            // refused here.
            double offsetValue = offset == null ? 0.0 : PythonValueConverter.ToFiniteDouble(offset, "offset");
            EnsureCommandsAvailable();
            return MeshGateway.OffsetFace(geometrySelection, offsetValue);
        }

        /// <summary>
        /// Deletes the selected CAD faces from the parts they are on.
        /// </summary>
        public Dictionary<string, int> DeleteCadFaces(SelectionAPI selection)
        {
            GeometrySelection geometrySelection = BuildFaceSelection(selection);
            EnsureCommandsAvailable();
            return MeshGateway.DeleteCadPartFaces(geometrySelection);
        }

        /// <summary>
        /// Fuses the selected CAD faces into a single face.
        /// </summary>
        public Dictionary<string, int> FuseFaces(SelectionAPI selection)
        {
            GeometrySelection geometrySelection = BuildFaceSelection(selection);
            EnsureCommandsAvailable();
            return MeshGateway.FuseFaces(geometrySelection);
        }

        /// <summary>
        /// Repairs the geometry of the given parts with the checked repairs.
        /// </summary>
        public Dictionary<string, int> Repair(string[] partNames, GeometryRepair geometryRepair, object tolerance)
        {
            // CheckRepair may write the tolerance onto geometryRepair, so the object handed to the
            // gateway carries it.
            CheckRepair(geometryRepair, tolerance);
            EnsureCommandsAvailable();
            return MeshGateway.RepairGeometry(partNames, geometryRepair);
        }

        /// <summary>
        /// Splits the periodic faces of the given parts into the given number of faces.
        /// </summary>
        public Dictionary<string, int> SplitPeriodicFaces(string[] partNames, int numOfFaces)
        {
            // Fewer than two faces would not be a split; part names are not checked here and go to
            // the gateway as given.
            if (numOfFaces < 2)
            {
                throw new PythonAPIException(
                    "The argument 'number_of_faces' must be at least 2.");
            }
            EnsureCommandsAvailable();
            return MeshGateway.SplitPeriodicFaces(partNames, numOfFaces);
        }


        /// <summary>
        /// Checks what the repair would do without changing the model.
        /// </summary>
        public Dictionary<string, RepairPreviewAPI> RepairPreview(string[] partNames, GeometryRepair geometryRepair, object tolerance)
        {
            // Same checks as Repair, so a preview refuses exactly the arguments a real repair
            // would.
            CheckRepair(geometryRepair, tolerance);
            EnsureCommandsAvailable();
            var previews = new Dictionary<string, RepairPreviewAPI>();
            // Each gateway preview is copied into a RepairPreviewAPI keyed by part name, carrying
            // its Refused flag, Edges and Points.
            foreach (KeyValuePair<string, GeometryRepairPreview> entry in
                MeshGateway.PreviewRepairGeometry(partNames, geometryRepair))
            {
                previews.Add(entry.Key, new RepairPreviewAPI(entry.Key, entry.Value.Refused,
                    entry.Value.Edges, entry.Value.Points));
            }
            return previews;
        }

        /// <summary>
        /// Resolves the selected CAD faces to a geometry selection.
        /// </summary>
        private GeometrySelection BuildFaceSelection(SelectionAPI selection)
        {
            // Both whole geometry parts and single geometry surfaces are allowed as the source of
            // faces.
            return BuildGeometrySelection(selection, "selection", new[] { "geometry", "geometry_surfaces" });
        }

        /// <summary>
        /// Finds a name among the given names with the Python name comparer.
        /// </summary>
        private static string FindName(IEnumerable<string> names, string name)
        {
            // A null name matches nothing instead of being passed to the comparer.
            if (name == null) { return null; }
            foreach (string n in names)
            {
                // The first match in enumeration order wins, and the stored spelling is returned,
                // not the search string.
                if (PythonNameComparer.AreSame(n, name)) { return n; }
            }
            return null;
        }

        /// <summary>
        /// Finds the sub-parts or the cells named in the arguments of a compound part function.
        /// </summary>
        private static string[] ResolveBodyNames(string[] names, string[] cellNames,
            string[] subPartNames, string argumentName, string bodyDescription, string partName)
        {
            // Results keep the positions of the input names, so resolved[i] is the stored name for
            // names[i].
            string[] resolved = new string[names.Length];
            var foundNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < names.Length; i++)
            {
                // The cellNames list is searched before subPartNames; a name present in both
                // resolves to the cellNames entry.
                string foundName = FindName(cellNames, names[i]);
                if (foundName == null && subPartNames != null)
                {
                    foundName = FindName(subPartNames, names[i]);
                }
                if (foundName == null)
                {
                    throw new PythonAPIException(
                        $"The argument '{argumentName}' names '{names[i]}', which is not a {bodyDescription} of the compound part '{partName}'.");
                }
                // Duplicates are found on the resolved names, trimmed and compared
                // case-insensitively. Input ["A", "a"] where both match the stored "A": the first
                // Add succeeds, the second fails, and the call throws before the gateway sees
                // anything.
                if (!foundNames.Add(foundName.Trim()))
                {
                    throw new PythonAPIException(
                        $"The argument '{argumentName}' names '{names[i]}' more than once.");
                }
                resolved[i] = foundName;
            }
            return resolved;
        }

        /// <summary>
        /// Checks a repair and sets its tolerance when one is given.
        /// </summary>
        private static void CheckRepair(GeometryRepair geometryRepair, object tolerance)
        {
            // With no tolerance the repair keeps the value it already has; a given one must be
            // finite and above zero, so 0 and negative values are refused.
            if (tolerance != null)
            {
                geometryRepair.Tolerance = PythonValueConverter.ToFiniteDouble(tolerance, "tolerance");
                if (geometryRepair.Tolerance <= 0)
                {
                    throw new PythonAPIException(
                        "The argument 'tolerance' must be larger than zero.");
                }
            }
            // A KernelOptions value of 0 is read as no repair switched on.
            if (geometryRepair.KernelOptions == 0)
            {
                throw new PythonAPIException("At least one repair must be switched on.");
            }
        }

        /// <summary>
        /// Flips the normal direction of the faces of the given STL parts.
        /// </summary>
        public void FlipStlNormals(string[] partNames)
        {
            foreach (string name in partNames)
            {
                GeometryPart part = ResolvePart(name) as GeometryPart;
                // Only geometry parts that are not CAD parts pass; the whole list is checked
                // before any normals are flipped.
                if (part == null || part.IsCADPart)
                {
                    throw new PythonAPIException(
                        $"The argument 'part_names' names the part '{name}', which is not an STL part. Only the normals of an STL part can be flipped.");
                }
            }
            EnsureCommandsAvailable();
            MeshGateway.FlipStlPartSurfacesNormal(partNames);
        }

        /// <summary>
        /// Deletes the selected faces of the stl parts.
        /// </summary>
        /// <param name="selection">The selected parts and surfaces.</param>
        /// <returns>A dictionary of deleted faces per part.</returns>
        public Dictionary<string, int> DeleteStlFaces(SelectionAPI selection)
        {
            GeometrySelection geometrySelection = BuildFaceSelection(selection);
            EnsureCommandsAvailable();
            return MeshGateway.DeleteStlPartFaces(geometrySelection);
        }

        // ------------ Template methods of the geometry parts ------------
        protected override PartProperties GetPartProperties(string partName)
        {
            // Template method of PartService: geometry properties are read through the gateway by
            // part name.
            return MeshGateway.GetGeometryPartProperties(partName);
        }

        protected override FeMesh GetMeshOrNull()
        {
            // Geometry parts are found in the model's Geometry mesh; this override makes no null
            // check of its own.
            return ModelResolver.GetModel().Geometry;
        }

        protected override void ReplacePartProperties(string oldPartName, PartProperties properties)
        {
            // The old name is passed so the gateway can find the part even when the new properties
            // carry a different name.
            MeshGateway.ReplaceGeometryPartProperties(oldPartName, properties);
        }

        protected override void SetColorForParts(string[] partNames, Color color)
        {
            // The color, transparency, visibility and removal overrides below route to the
            // geometry-part calls of the gateway.
            MeshGateway.SetColorForGeometryParts(partNames, color);
        }

        protected override void ResetColorForParts(string[] partNames)
        {
            MeshGateway.ResetColorForGeometryParts(partNames);
        }

        protected override void SetTransparencyForParts(string[] partNames, byte alpha)
        {
            MeshGateway.SetTransparencyForGeometryParts(partNames, alpha);
        }

        protected override void HideParts(string[] partNames)
        {
            MeshGateway.HideGeometryParts(partNames);
        }

        protected override void ShowParts(string[] partNames)
        {
            MeshGateway.ShowGeometryParts(partNames);
        }

        protected override void RemoveParts(string[] partNames)
        {
            MeshGateway.RemoveGeometryParts(partNames);
        }

        protected override void EnsureTransformable(string[] partNames, string transformName)
        {
            // Transforms are refused while the exploded view is active; with no gateway this check
            // is skipped and only the sub-part check runs.
            if (MeshGateway != null && MeshGateway.IsExplodedViewActive())
            {
                throw new PythonAPIException(
                    $"The {transformName} transform can only be done when the exploded view is turned off. Turn it off with pmx.view.remove_exploded_view().");
            }
            foreach (string name in partNames)
            {
                // Only CAD geometry parts that are not compounds themselves go on to the sub-part
                // check; STL parts, compounds and non-geometry parts are passed over.
                if (!(ResolvePart(name) is GeometryPart part) || !part.IsCADPart || part is CompoundGeometryPart)
                {
                    continue;
                }
                // A CAD part that belongs to a compound must be moved through its compound.
                // Translating sub-part 'B' of compound 'C' throws and names 'C' in the message.
                CompoundGeometryPart compound = ModelResolver.GetModel().GetCompoundPartOfSubPart(name);
                if (compound != null)
                {
                    throw new PythonAPIException(
                        $"The {transformName} transform cannot be done for the compound sub-part '{name}'. The argument 'part_names' must name its compound '{compound.Name}' instead.");
                }
            }
        }

        protected override void TranslateParts(string[] partNames, double[] translateVector, int numberOfCopies)
        {
            // The number of copies is passed straight through; PartService chooses it.
            MeshGateway.TranslateGeometryParts(partNames, translateVector, numberOfCopies);
        }

        protected override void RotateParts(string[] partNames, double[] rotateCenter, double[] rotateAxis, double rotateAngle, int numberOfCopies)
        {
            MeshGateway.RotateGeometryParts(partNames, rotateCenter, rotateAxis, rotateAngle, numberOfCopies);
        }


        protected override void MirrorParts(string[] partNames, double[] mirrorPoint, double[] mirrorDirection, bool copy)
        {
            // Mirror and scale take a copy flag instead of a count of copies.
            MeshGateway.MirrorGeometryParts(partNames, mirrorPoint, mirrorDirection, copy);
        }

        protected override void ScaleParts(string[] partNames, double[] scaleCenter, double[] scaleFactors, bool copy)
        {
            MeshGateway.ScaleGeometryParts(partNames, scaleCenter, scaleFactors, copy);
        }
    }
}
