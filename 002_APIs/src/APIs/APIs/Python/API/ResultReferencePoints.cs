/*
 * Exposes the reference points on the mesh of one named result to Python as a live, read-only list
 * with add, replace, rename, duplicate, remove, hide and show commands. The collection keeps only
 * the result name and its services. Every read goes through ResolveResult, which fails once the
 * result is no longer current, and then reads the names fresh from the result mesh. Items are
 * built on demand as ResultReferencePointAPI wrappers holding a stored name and this collection,
 * which they call back for values. Each modifying method first converts and checks its arguments
 * and builds an FeReferencePoint, either new at the origin or a deep clone of the old point. It
 * fills the point with coordinates, a selection or a region plus optional display values, then
 * calls EnsureCommandsAvailable, hands the point to IPythonCommandGateway, and looks the point up
 * again by name to return it. GetNodalValue and GetDeformedCoordinates read a point's displacement
 * from the result.
 */
using CaeGlobals;
using CaeMesh;
using CaeResults;
using Python.Runtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace APIs.Python
{
    /// <summary>
    /// Implements IReadOnlyList over the live mesh rather than a snapshot, so Count, indexing and
    /// enumeration each re-read the names and can see points that commands have just added or
    /// removed.
    /// </summary>
    public class ResultReferencePointsAPI : BaseAPI, IReadOnlyList<ResultReferencePointAPI>
    {
        /// <summary>
        /// Serves ResolveResult, which fetches the result together with its mesh on every access.
        /// </summary>
        readonly MeshDataService _meshService;
        /// <summary>
        /// The only link to the result; ResolveResult checks it against the current result before
        /// each use, so a stale collection throws instead of reading an old mesh.
        /// </summary>
        readonly string _resultName;
        /// <summary>
        /// May be null in some contexts; CompileResultSelection reports that case as selections
        /// being unavailable.
        /// </summary>
        readonly SelectionService _selectionService;
        /// <summary>
        /// May be null; EnsureCommandsAvailable turns that into an error before any command is
        /// sent.
        /// </summary>
        readonly IPythonCommandGateway _commandGateway;
        readonly ResultResolver _resultResolver;

        /// <summary>
        /// Builds the full name array on each call, so it costs a result lookup and can throw when
        /// the result is no longer current.
        /// </summary>
        public int Count => GetNames().Length;

        internal ResultReferencePointsAPI(MeshDataService meshService, string resultName,
            SelectionService selectionService, IPythonCommandGateway commandGateway,
            ResultResolver resultResolver)
        {
            _meshService = meshService;
            _resultName = resultName;
            _selectionService = selectionService;
            _commandGateway = commandGateway;
            _resultResolver = resultResolver;
        }

        public int __len__() => Count;

        public ResultReferencePointAPI __getitem__(object name)
        {
            // None is rejected here, so a missing key is reported by the converter rather than by
            // the mesh lookup.
            var n = PythonValueConverter.ToText(name, "name", allowNone: false);
            return this[n];
        }

        /// <summary>
        /// ResolveReferencePoint throws right away for an unknown name, and the wrapper keeps the
        /// name as stored in the mesh, not the caller's spelling.
        /// </summary>
        public ResultReferencePointAPI this[string name] =>
            new ResultReferencePointAPI(ResolveReferencePoint(name).Name, this);

        ResultReferencePointAPI IReadOnlyList<ResultReferencePointAPI>.this[int index]
        {
            get
            {
                var names = GetNames();
                // Follows Python's negative indexing: with three names, -1 maps to 2 and -3 to 0,
                // while -4 maps to -1 and fails the range check below.
                var actual = index < 0 ? names.Length + index : index;
                if (actual < 0 || actual >= names.Length)
                    throw new PythonAPIException($"The index {index} is out of range.");
                // Order follows the key order of the mesh's ReferencePoints collection.
                return this[names[actual]];
            }
        }

        public IEnumerator<ResultReferencePointAPI> GetEnumerator()
        {
            // The names are read once when enumeration starts; each item is resolved only when
            // yielded, so a point removed meanwhile throws at that step.
            foreach (var name in GetNames())
                yield return this[name];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Shares contains, so Python's `in` and the scripted call treat None the same way.
        /// </summary>
        public bool __contains__(object name) => contains(name);

        [PythonAPI("Returns the names of the result reference points.", Returns = "StringList")]
        public StringListAPI get_names() => new StringListAPI(GetNames());

        [PythonAPI(
            "Returns true if the result mesh contains the result reference point. Names are compared without regard to case.",
            Arguments = "name: str",
            Returns = "bool")]
        public bool contains(object name)
        {
            // None is allowed here and yields false instead of an error, as a membership test
            // should.
            var value = PythonValueConverter.ToText(name, "name", allowNone: true);
            // Matching is done by PythonNameComparer, the same rule ValidateName and ResolveNames
            // use.
            return value != null && PythonNameComparer.Contains(GetNames(), value);
        }

        [PythonAPI(
            "Returns the result reference point with the specified name.",
            Arguments = "name: str",
            Returns = "ReferencePoint")]
        public ResultReferencePointAPI @get(object name) => __getitem__(name);

        [PythonAPI("Returns the first result reference point.", Returns = "ReferencePoint")]
        public ResultReferencePointAPI first()
        {
            // An empty mesh, or a result without a mesh, gives an empty array and so the error
            // below.
            var names = GetNames();
            if (names.Length == 0)
                throw new PythonAPIException("The reference points collection is empty.");
            return this[names[0]];
        }

        [PythonAPI("Returns the last result reference point.", Returns = "ReferencePoint")]
        public ResultReferencePointAPI last()
        {
            var names = GetNames();
            if (names.Length == 0)
                throw new PythonAPIException("The reference points collection is empty.");
            return this[names[names.Length - 1]];
        }

        [PythonAPI(
            "Adds a result reference point using command history.",
            Arguments = "name: str, coordinates: list[float], " +
                        "name_visible: bool = None, color: list[int] or str = None",
            Returns = "ReferencePoint",
            Example = "pmx.results.current.mesh.reference_points.add('RP-1', [0, 0, 0])")]
        public ResultReferencePointAPI add(object name, object coordinates,
            object name_visible = null, object color = null)
        {
            // The new name must be well formed and must not match any existing point; passing null
            // as the allowed name means there is no exception to this.
            var pointName = PythonValueConverter.ToText(name, "name", allowNone: false);
            ValidateName(pointName, null);
            // Starts at the origin only as a base; ApplyCoordinates overwrites all three values
            // and the creation mode.
            var point = new FeReferencePoint(pointName, 0, 0, 0);
            ApplyCoordinates(point, coordinates);
            ApplyDisplayValues(point, name_visible, color);

            // Runs after all argument checks, so bad arguments are reported first even where
            // commands are unavailable, and the result is re-checked right before the command is
            // sent.
            EnsureCommandsAvailable();
            _commandGateway.AddResultReferencePoint(point);
            // Looks the point up again so the caller receives it as the mesh now holds it; this
            // throws if the command did not create it.
            return this[pointName];
        }

        [PythonAPI(
            "Adds a result reference point from selected result mesh points using command " +
            "history. The mode is OnPoint, BetweenTwoPoints or CircleCenter, and the " +
            "coordinates are computed by the result mesh.",
            Arguments = "name: str, created_from: str, selection: Selection, " +
                        "name_visible: bool = None, color: list[int] or str = None",
            Returns = "ReferencePoint",
            Example = "pmx.results.current.mesh.reference_points.add_from_selection(" +
                      "'RP-1', 'CircleCenter', selection)")]
        public ResultReferencePointAPI add_from_selection(object name, object created_from,
            object selection, object name_visible = null, object color = null)
        {
            var pointName = PythonValueConverter.ToText(name, "name", allowNone: false);
            var mode = PythonValueConverter.ToText(created_from, "created_from", allowNone: false);
            // The final false makes a missing selection an error during conversion.
            var selectionApi = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection", false);
            ValidateName(pointName, null);
            // The coordinates stay at the origin here; ApplySelection stores the creation mode,
            // the compiled selection and the node ids in their place.
            var point = new FeReferencePoint(pointName, 0, 0, 0);
            ApplySelection(point, mode, selectionApi);
            ApplyDisplayValues(point, name_visible, color);

            EnsureCommandsAvailable();
            _commandGateway.AddResultReferencePoint(point);
            return this[pointName];
        }

        [PythonAPI(
            "Adds a result reference point from a named result region using command " +
            "history. The mode is CenterOfGravity or BoundingBoxCenter, and the region " +
            "type is NodeSetName or SurfaceName.",
            Arguments = "name: str, created_from: str, region_type: str, region_name: str, " +
                        "name_visible: bool = None, color: list[int] or str = None",
            Returns = "ReferencePoint")]
        public ResultReferencePointAPI add_from_region(object name, object created_from,
            object region_type, object region_name, object name_visible = null, object color = null)
        {
            var pointName = PythonValueConverter.ToText(name, "name", allowNone: false);
            var mode = PythonValueConverter.ToText(created_from, "created_from", allowNone: false);
            var region = PythonValueConverter.ToText(region_type, "region_type", allowNone: false);
            var regionLabel = PythonValueConverter.ToText(region_name, "region_name", allowNone: false);
            // The region is checked in ApplyRegion, after the name, so a duplicate name is
            // reported before an unknown region.
            ValidateName(pointName, null);
            var point = new FeReferencePoint(pointName, 0, 0, 0);
            ApplyRegion(point, mode, region, regionLabel);
            ApplyDisplayValues(point, name_visible, color);

            EnsureCommandsAvailable();
            _commandGateway.AddResultReferencePoint(point);
            return this[pointName];
        }

        [PythonAPI(
            "Replaces a result reference point using command history. The coordinates are the " +
            "whole definition and are always given; the name and the display values may be " +
            "left out and are kept.",
            Arguments = "old_name: str, name: str = None, coordinates: list[float], " +
                        "name_visible: bool = None, color: list[int] or str = None",
            Returns = "ReferencePoint")]
        public ResultReferencePointAPI replace(object old_name, object name = null, object coordinates = null,
            object name_visible = null, object color = null)
        {
            var oldName = PythonValueConverter.ToText(old_name, "old_name", allowNone: false);
            // Null means keep the old name; CloneForReplace applies that default.
            var newName = PythonValueConverter.ToText(name, "name", allowNone: true);
            // The coordinates are the whole definition of the point: unlike the display
            // values they are not kept when they are left out, but always given.
            if (coordinates == null)
                throw new PythonAPIException("The argument 'coordinates' must be given.");
            // CloneForReplace also validates the new name while allowing the point's own current
            // name, so renaming a point to itself does not count as a duplicate.
            var replacement = CloneForReplace(oldName, newName);
            // Resets the creation mode to Coordinates, so a point first built from a selection or
            // region becomes a coordinate point.
            ApplyCoordinates(replacement, coordinates);
            ApplyDisplayValues(replacement, name_visible, color);

            EnsureCommandsAvailable();
            // The old point is resolved again here to send its stored name, not the caller's
            // spelling, to the gateway.
            _commandGateway.ReplaceResultReferencePoint(ResolveReferencePoint(oldName).Name, replacement);
            return this[replacement.Name];
        }

        [PythonAPI(
            "Replaces a result reference point by result mesh points selected the way " +
            "add_from_selection does. The mode and the selection are the whole definition " +
            "and are always given.",
            Arguments = "old_name: str, name: str = None, created_from: str = None, " +
                        "selection: Selection = None, name_visible: bool = None, " +
                        "color: list[int] or str = None",
            Returns = "ReferencePoint")]
        public ResultReferencePointAPI replace_from_selection(object old_name, object name = null,
            object created_from = null, object selection = null,
            object name_visible = null, object color = null)
        {
            var oldName = PythonValueConverter.ToText(old_name, "old_name", allowNone: false);
            var newName = PythonValueConverter.ToText(name, "name", allowNone: true);
            // Both parts are converted with None allowed, so their absence is reported together by
            // the combined check below instead of one at a time.
            var mode = PythonValueConverter.ToText(created_from, "created_from", allowNone: true);
            var selectionApi = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection", true);
            if (mode == null || selectionApi == null)
                throw new PythonAPIException("The arguments 'created_from' and 'selection' must both be given.");
            // The clone keeps the old display values, which only ApplyDisplayValues changes when
            // they are given.
            var replacement = CloneForReplace(oldName, newName);
            // Replaces the creation mode and data of the clone, and requires the selected node
            // count that the mode needs.
            ApplySelection(replacement, mode, selectionApi);
            ApplyDisplayValues(replacement, name_visible, color);

            EnsureCommandsAvailable();
            _commandGateway.ReplaceResultReferencePoint(ResolveReferencePoint(oldName).Name, replacement);
            return this[replacement.Name];
        }

        [PythonAPI(
            "Replaces a result reference point by a named result region the way " +
            "add_from_region does. The mode and the region are the whole definition and " +
            "are always given.",
            Arguments = "old_name: str, name: str = None, created_from: str = None, " +
                        "region_type: str = None, region_name: str = None, " +
                        "name_visible: bool = None, color: list[int] or str = None",
            Returns = "ReferencePoint")]
        public ResultReferencePointAPI replace_from_region(object old_name, object name = null,
            object created_from = null, object region_type = null, object region_name = null,
            object name_visible = null, object color = null)
        {
            var oldName = PythonValueConverter.ToText(old_name, "old_name", allowNone: false);
            var newName = PythonValueConverter.ToText(name, "name", allowNone: true);
            var mode = PythonValueConverter.ToText(created_from, "created_from", allowNone: true);
            var region = PythonValueConverter.ToText(region_type, "region_type", allowNone: true);
            var regionLabel = PythonValueConverter.ToText(region_name, "region_name", allowNone: true);
            // All three region arguments are required, because the old region is not kept: a
            // partial region would be incomplete.
            if (mode == null || region == null || regionLabel == null)
                throw new PythonAPIException("The arguments 'created_from', 'region_type' " +
                    "and 'region_name' must all be given.");
            var replacement = CloneForReplace(oldName, newName);
            // ApplyRegion sets the mode, region type and stored region name; other fields keep
            // their cloned values.
            ApplyRegion(replacement, mode, region, regionLabel);
            ApplyDisplayValues(replacement, name_visible, color);

            EnsureCommandsAvailable();
            _commandGateway.ReplaceResultReferencePoint(ResolveReferencePoint(oldName).Name, replacement);
            return this[replacement.Name];
        }

        [PythonAPI("Duplicates result reference points using command history.",
            Arguments = "names: list[str] or str",
            Returns = "None")]
        public void duplicate(object names)
        {
            // Each name is mapped to the stored spelling, and the first unknown name throws before
            // anything is duplicated.
            var actualNames = ResolveNames(names);
            EnsureCommandsAvailable();
            _commandGateway.DuplicateResultReferencePoints(actualNames);
        }

        [PythonAPI("Renames a result reference point using command history.",
            Arguments = "old_name: str, new_name: str",
            Returns = "None")]
        public void rename(object old_name, object new_name)
        {
            var oldName = PythonValueConverter.ToText(old_name, "old_name", allowNone: false);
            var newName = PythonValueConverter.ToText(new_name, "new_name", allowNone: false);
            var point = ResolveReferencePoint(oldName);
            // The point's own name is passed as the allowed existing name, the same exception
            // ValidateName makes for replace.
            PythonNameComparer.ValidateFormat(newName, "new_name", point.Name);
            // An exact match changes nothing, so no command is recorded.
            if (string.Equals(point.Name, newName))
                return;
            // When the comparer treats the new name as the same as the current one but the text
            // differs, the duplicate check is skipped; otherwise it would match the point itself
            // and always fail.
            if (!PythonNameComparer.AreSame(newName, point.Name) &&
                PythonNameComparer.Contains(GetNames(), newName))
                throw new PythonAPIException($"The result reference point '{newName}' already exists.");
            EnsureCommandsAvailable();
            // Passes the resolved point, not its name, so the gateway renames the object found in
            // the mesh.
            _commandGateway.RenameResultItem(point, newName);
        }

        [PythonAPI("Removes result reference points using command history.",
            Arguments = "names: list[str] or str",
            Returns = "None")]
        public void remove(object names)
        {
            // An empty list or None is rejected in ResolveNames, so no command is ever sent for
            // zero points.
            var actualNames = ResolveNames(names);
            EnsureCommandsAvailable();
            _commandGateway.RemoveResultReferencePoints(actualNames);
        }

        [PythonAPI("Hides result reference points using command history.",
            Arguments = "names: list[str] or str",
            Returns = "None")]
        public void hide(object names)
        {
            // Names repeated in the argument are kept as given; ResolveNames does not merge them.
            var actualNames = ResolveNames(names);
            EnsureCommandsAvailable();
            _commandGateway.HideResultReferencePoints(actualNames);
        }

        [PythonAPI("Shows result reference points using command history.",
            Arguments = "names: list[str] or str",
            Returns = "None")]
        public void show(object names)
        {
            var actualNames = ResolveNames(names);
            EnsureCommandsAvailable();
            _commandGateway.ShowResultReferencePoints(actualNames);
        }

        public override string ToString()
        {
            var names = GetNames();
            // Reads the names once so the count and the listed names come from the same snapshot.
            return $"ReferencePoints(count={names.Length}, names={new StringListAPI(names)})";
        }

        // The result itself is checked against the current results: a ResultReferencePoints
        // holds only the name of its result, so stored references must notice that it has
        // been replaced or deleted.
        CaeResults.FeResults ResolveResult()
        {
            // Comparing by name lets a collection outlive its result and still fail clearly once
            // another result has become current.
            if (!_resultResolver.IsCurrentResult(_resultName))
                throw new PythonAPIException($"The result '{_resultName}' is no longer the current one.");
            // Throws or fails in the service if the named result cannot be found with its mesh.
            return _meshService.ResolveResultWithMesh(_resultName);
        }

        // The displacement the result reference point carries, from the nodes it is
        // connected to: the point is found by its name at every value of a field read.
        internal float GetNodalValue(string name, int stepId, int incrementId,
            string fieldName, string componentName)
        {
            // The result is resolved before the point so a stale result is reported ahead of a
            // missing point.
            var result = ResolveResult();
            var point = ResolveReferencePoint(name);
            // Validates the step, increment, field and component against the result before
            // reading, so bad arguments get their own message.
            new ResultDataService(_resultResolver).ValidateComponent(_resultName,
                result, stepId, incrementId, fieldName, componentName);
            // noError asks for an invalid FieldData instead of an exception, which the Valid check
            // turns into a message naming the step and increment.
            var fieldData = result.GetFieldData(fieldName, componentName, stepId, incrementId, noError: true);
            if (!fieldData.Valid)
                throw new PythonAPIException(
                    $"The field '{fieldName}' does not exist for step {stepId}, increment {incrementId}.");
            // Only the displacement of a point that moves with its nodes is computed:
            // the translational components of DISP and DISPR.
            var translational = new[] { "DISP", "DISPR" };
            var components = new[] { "U1", "U2", "U3" };
            var field = translational.FirstOrDefault(n =>
                n.Equals(fieldData.Name, StringComparison.OrdinalIgnoreCase));
            // Gives the component's position, 0 to 2, or -1 when the component is not U1, U2 or
            // U3; -1 with component ALL means the magnitude is wanted.
            var index = Array.FindIndex(components, n => n.Equals(fieldData.Component,
                StringComparison.OrdinalIgnoreCase));
            // Rejects any field other than DISP or DISPR and any component other than U1, U2, U3
            // or ALL; the matching ignores case.
            if (field == null || (index < 0 && !"ALL".Equals(fieldData.Component,
                StringComparison.OrdinalIgnoreCase)))
                throw new PythonAPIException(
                    $"Only the displacement of the result reference point '{point.Name}' is computed, " +
                    $"from the nodes it is connected to: the field DISP or DISPR with the component " +
                    $"U1, U2, U3 or ALL, not {fieldData.Name} {fieldData.Component}.");
            // Passes the matched field name in its canonical upper-case spelling from the list
            // above, not the spelling read from the field data.
            var displacement = GetDisplacement(point, result, stepId, incrementId, field,
                out var computed);
            // The magnitude ALL is computed only when every translational component is.
            for (int i = 0; i < 3; ++i)
                if (i == index || index < 0)
                    if (!computed[i])
                        throw new PythonAPIException(GetNotComputedReason(point, components[i]) +
                            (index < 0 ? " The magnitude ALL is therefore not computed either." : ""));
            // For displacement (3, 4, 0) with all parts computed, ALL gives sqrt(9 + 16 + 0) = 5
            // and U2 gives 4, each narrowed to float.
            return index >= 0
                ? (float)displacement[index]
                : (float)Math.Sqrt(displacement[0] * displacement[0] +
                    displacement[1] * displacement[1] + displacement[2] * displacement[2]);
        }

        // Why a translational component of a displacement is not computed: it is not
        // coupled by the kinematic coupling that holds the point, or the nodes the point
        // is connected to do not determine it.
        string GetNotComputedReason(FeReferencePoint point, string componentName)
        {
            // Any name other than U1 or U2 maps to 2; callers pass only entries of the U1, U2, U3
            // list.
            int index = componentName == "U1" ? 0 : componentName == "U2" ? 1 : 2;
            // A direction the coupling does not follow is reported as free; otherwise the fault
            // lies in the nodes the point is connected to.
            if (!point.Motion.IsDirectionFollowed(index))
                return $"The kinematic coupling of the result reference point '{point.Name}' does not " +
                    $"couple the direction of {componentName}, in which the point is free and its " +
                    $"displacement is not computed.";
            return $"The nodes the result reference point '{point.Name}' is connected to do not " +
                $"determine its {componentName}: a rotation about the point moves them in the " +
                $"directions they follow it as its translation does, so the displacement " +
                $"{componentName} is not computed.";
        }

        // Its position in the current shape, its undeformed position plus its displacement;
        // the position is taken from the mesh of the result.
        internal double[] GetDeformedCoordinates(string name, int stepId, int incrementId)
        {
            // Same order as GetNodalValue: result, then point, then validation.
            var result = ResolveResult();
            var point = ResolveReferencePoint(name);
            // Validates DISP U1 only to check that the step and increment exist with
            // displacements; all three components are used below.
            new ResultDataService(_resultResolver).ValidateComponent(_resultName,
                result, stepId, incrementId, "DISP", "U1");
            // Undeformed position from the mesh, to which the displacement is added in place.
            var position = point.Coor();
            var displacement = GetDisplacement(point, result, stepId, incrementId, "DISP",
                out var computed);
            // For position (1, 2, 3) and displacement (0.1, 0, -0.2) this returns (1.1, 2, 2.8).
            for (int i = 0; i < 3; ++i)
                position[i] += displacement[i];
            return position;
        }

        // The displacement of a point in one of its fields, with the components of it that
        // are computed.
        double[] GetDisplacement(FeReferencePoint point, CaeResults.FeResults result,
            int stepId, int incrementId, string fieldName, out bool[] computed)
        {
            // Reports a point that the result cannot move with any nodes as having no displacement
            // at all, rather than returning zeros.
            if (!result.TryGetReferencePointDisplacement(point, fieldName, stepId, incrementId,
                out var displacement, out computed))
                throw new PythonAPIException(
                    $"The result reference point '{point.Name}' has no displacement. A reference point moves " +
                    $"with the nodes of the rigid body, the kinematic coupling or the distributing coupling " +
                    $"of the analysed model that uses it, when the results are opened with the model and hold " +
                    $"those nodes; any other stays undeformed.");
            return displacement;
        }

        internal FeReferencePoint ResolveReferencePoint(string name)
        {
            // Null is rejected before the result is resolved, so this message wins over a stale
            // result.
            if (name == null)
                throw new PythonAPIException("The result reference point name must not be None.");
            var mesh = ResolveResult().Mesh;
            // A result without a mesh is treated the same as an unknown name.
            if (mesh == null || !mesh.ReferencePoints.TryGetValue(name, out var point))
                throw new PythonAPIException($"The result reference point '{name}' does not exist.");
            return point;
        }


        // Names. A result reference point exists once, on the result mesh, so the scripted
        // reference points of the model are not part of this collection.
        string[] GetNames()
        {
            var result = ResolveResult();
            // A result without a mesh yields an empty array, so Count is 0 and first and last
            // throw.
            return result.Mesh == null ? new string[0] : result.Mesh.ReferencePoints.Keys.ToArray();
        }

        string[] ResolveNames(object value)
        {
            // Accepts either a single string or a list of strings, both turned into an array.
            var names = PythonStringListConverter.ToStringArrayOrSingle(value, "names");
            if (names == null || names.Length == 0)
                throw new PythonAPIException("The argument 'names' must not be empty.");
            var existing = GetNames();
            var result = new string[names.Length];
            for (int i = 0; i < names.Length; ++i)
            {
                // Maps each requested name to the stored spelling with the same comparer contains
                // uses, so gateway commands always receive existing names.
                result[i] = existing.FirstOrDefault(name => PythonNameComparer.AreSame(name,
                    names[i]));
                if (result[i] == null)
                    throw new PythonAPIException($"The result reference point '{names[i]}' does not exist.");
            }
            return result;
        }

        void ValidateName(string name, string allowedExistingName)
        {
            // The format is checked first; allowedExistingName is passed on so the format check
            // can take the current name into account as well.
            PythonNameComparer.ValidateFormat(name, "name", allowedExistingName);
            // Lets replace keep a point's own name, or a name the comparer treats as the same,
            // without a duplicate error.
            if (allowedExistingName != null && PythonNameComparer.AreSame(name, allowedExistingName))
                return;
            if (PythonNameComparer.Contains(GetNames(), name))
                throw new PythonAPIException($"The result reference point '{name}' already exists.");
        }

        void EnsureCommandsAvailable()
        {
            if (_commandGateway == null)
                throw new PythonAPIException("Result modifications are not available in this Python API context.");
            // Re-resolves the result so a command is never sent for a result that has stopped
            // being current.
            ResolveResult();
        }

        // Everything changed must be given; the name and the display values may be left
        // out and are kept from the existing point.
        FeReferencePoint CloneForReplace(string oldName, string name)
        {
            // Throws for an unknown old name before the new name is validated.
            var point = ResolveReferencePoint(oldName);
            // Keeps the stored name when no new one is given, so the duplicate check below passes
            // on the allowed name.
            var newName = name ?? point.Name;
            ValidateName(newName, point.Name);
            // Changes are made on the clone that DeepClone returns, and that clone is handed to
            // the gateway as the replacement.
            var replacement = point.DeepClone();
            replacement.Name = newName;
            return replacement;
        }

        static void ApplyDisplayValues(FeReferencePoint point, object nameVisible, object color)
        {
            // A None argument leaves the current value, the point's default for new points or the
            // cloned value on replace.
            if (nameVisible != null)
                point.NameVisible = PythonValueConverter.ToBool(nameVisible, "name_visible");
            if (color != null)
                point.Color = PythonColorConverter.ToColor(color, "color");
        }

        static void ApplyCoordinates(FeReferencePoint point, object coordinates)
        {
            // Requires exactly three entries, one each for X, Y and Z.
            var equations = PythonValueConverter.ToEquationArray(coordinates, "coordinates", 3);
            // Sets the mode to Coordinates so that any earlier selection or region mode no longer
            // applies.
            point.CreatedFrom = FeReferencePointCreatedFrom.Coordinates;
            // Writes the three converted entries into the point's X, Y and Z fields in that order.
            PythonModelArgumentCheck.SetEquations(new[] { point.X, point.Y, point.Z },
                equations, "coordinates");
        }

        void ApplySelection(FeReferencePoint point, string createdFrom, SelectionAPI selection)
        {
            // Narrows the accepted mode names for add_from_selection before conversion; the
            // explicit check below still limits them to the three selection modes.
            var values = PythonEnumVocabulary.GetNarrowedValues(null,
                "add_from_selection", "created_from");
            var mode = PythonValueConverter.ToEnum<FeReferencePointCreatedFrom>(createdFrom,
                "created_from", values);
            if (mode != FeReferencePointCreatedFrom.OnPoint &&
                mode != FeReferencePointCreatedFrom.BetweenTwoPoints &&
                mode != FeReferencePointCreatedFrom.CircleCenter)
                throw new PythonAPIException(
                    $"The argument 'created_from' must be OnPoint, BetweenTwoPoints or CircleCenter " +
                    $"when a selection is given.");
            var compiled = CompileResultSelection(selection);
            // OnPoint needs 1 node, BetweenTwoPoints 2 and CircleCenter 3; for example,
            // CircleCenter with two selected nodes throws.
            var required = mode == FeReferencePointCreatedFrom.BetweenTwoPoints ? 2 :
                mode == FeReferencePointCreatedFrom.OnPoint ? 1 : 3;
            if (compiled.Ids.Length != required)
                throw new PythonAPIException(
                    $"The mode {mode} needs exactly {required} selected points, but {compiled.Ids.Length} were given.");
            // The point is changed only after the count matches, so a failed check leaves it as it
            // was.
            point.CreatedFrom = mode;
            point.CreationData = compiled.Selection;
            point.CreationIds = compiled.Ids;
        }

        void ApplyRegion(FeReferencePoint point, string createdFrom, string regionType, string regionName)
        {
            // Same narrowing as ApplySelection, under add_from_region, for its own modes.
            var values = PythonEnumVocabulary.GetNarrowedValues(null,
                "add_from_region", "created_from");
            var mode = PythonValueConverter.ToEnum<FeReferencePointCreatedFrom>(createdFrom,
                "created_from", values);
            if (mode != FeReferencePointCreatedFrom.CenterOfGravity && mode != FeReferencePointCreatedFrom.BoundingBoxCenter)
                throw new PythonAPIException(
                    $"The argument 'created_from' must be CenterOfGravity or BoundingBoxCenter " +
                    $"when a region is given.");
            var regionValues = PythonEnumVocabulary.GetNarrowedValues(null,
                "add_from_region", "region_type");
            // Only NodeSetName and SurfaceName are handled; any other region type that converts
            // reaches the default branch and throws.
            var region = PythonValueConverter.ToEnum<RegionTypeEnum>(regionType, "region_type", regionValues);
            switch (region)
            {
                case RegionTypeEnum.NodeSetName:
                case RegionTypeEnum.SurfaceName:
                    // Blank or whitespace-only names are rejected before the lookup in the mesh.
                    if (regionName == null || regionName.Trim().Length == 0)
                        throw new PythonAPIException("The argument 'region_name' must not be empty.");
                    // Uses the name as stored in the result mesh, so the point refers to an
                    // existing region.
                    var actualRegionName = ResolveRegionName(region, regionName);
                    point.CreatedFrom = mode;
                    point.RegionType = region;
                    point.RegionName = actualRegionName;
                    return;
                default:
                    throw new PythonAPIException("The argument 'region_type' must be NodeSetName or SurfaceName.");
            }
        }

        SelectionCompilation CompileResultSelection(SelectionAPI selection)
        {
            if (selection == null)
                throw new PythonAPIException("The argument 'selection' must not be None.");
            if (_selectionService == null)
                throw new PythonAPIException("Selections are not available in this Python API context.");
            // Compiles the selection against this result's name and asks for nodes, whose ids then
            // set the count ApplySelection checks.
            return _selectionService.CompileForResult(selection, _resultName, "nodes");
        }

        string ResolveRegionName(RegionTypeEnum region, string regionName)
        {
            // The result is resolved again, so the region lookup sees the current mesh.
            var mesh = ResolveResult().Mesh;
            string name = null;
            if (mesh != null)
            {
                // The region type decides which collection is searched: node sets for NodeSetName,
                // surfaces for SurfaceName.
                if (region == RegionTypeEnum.NodeSetName && mesh.NodeSets.TryGetValue(regionName,
                    out var nodeSet))
                    name = nodeSet.Name;
                else if (region == RegionTypeEnum.SurfaceName && mesh.Surfaces.TryGetValue(regionName,
                    out var surface))
                    name = surface.Name;
            }
            // Covers a missing mesh and a region name absent from the searched collection alike.
            if (name == null)
                throw new PythonAPIException($"The {region} '{regionName}' does not exist in the result.");
            return name;
        }
    }
}
