/*
 * Exposes the coordinate systems and reference points of the current result's mesh to Python as
 * live handles. ResultCoordinateSystemsAPI holds no items of its own: every read goes through
 * ResolveResult, which refuses once the result named at construction is no longer current, and
 * then reads the mesh's CoordinateSystems dictionary. Each mutating call converts and checks its
 * Python arguments and builds a CoordinateSystem, either new or a deep clone of the existing one.
 * It then applies the type, the three points and name visibility, validates the axes against the
 * mesh, and hands the result to the command gateway. It returns a fresh handle looked up by name.
 * ResultReferencePointAPI keeps only a name and its parent collection, and passes resolution and
 * displacement evaluation to that parent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using CaeResults;

namespace APIs.Python
{
    /*
    The coordinate systems of the mesh of the current result. Names are
    resolved on demand from the current result, so a collection or an item
    obtained before modifications can be used afterwards.
    Items are accessed with collection['name'] or collection.get('name');
    add, replace, rename, hide, show, remove and duplicate members are
    available with command history.
    */
    public class ResultCoordinateSystemsAPI : BaseAPI, IReadOnlyList<ResultCoordinateSystemAPI>
    {
        /// <summary>
        /// Used only by ResolveResult to fetch the named result together with its mesh.
        /// </summary>
        private readonly MeshDataService _meshService;
        /// <summary>
        /// Name of the result this collection was created for; ResolveResult compares it with the
        /// current result on every access, so reads and writes fail once another result becomes
        /// current.
        /// </summary>
        private readonly string _resultName;
        /// <summary>
        /// May be null; only a point given as a mode and a selection needs it, and
        /// CompileResultSelection refuses in that case, so coordinate-only calls still work.
        /// </summary>
        private readonly SelectionService _selectionService;
        /// <summary>
        /// May be null; reads still work, GetIsTwoDimensional then reports false, and every
        /// mutating call is refused by EnsureCommandsAvailable.
        /// </summary>
        private readonly IPythonCommandGateway _commandGateway;
        /// <summary>
        /// Decides whether _resultName still names the current result; consulted first in every
        /// ResolveResult call.
        /// </summary>
        private readonly ResultResolver _resultResolver;

        /// <summary>
        /// Recomputed from the mesh on each access, so it follows additions and removals and throws
        /// if the result is no longer current.
        /// </summary>
        public int Count => GetNames().Length;

        internal ResultCoordinateSystemsAPI(MeshDataService meshService, string resultName,
            SelectionService selectionService, IPythonCommandGateway commandGateway, ResultResolver resultResolver)
        {
            _meshService = meshService;
            _resultName = resultName;
            _selectionService = selectionService;
            _commandGateway = commandGateway;
            _resultResolver = resultResolver;
        }

        /// <summary>
        /// Python's len() maps here; it shares Count's behaviour, including the refusal for a
        /// result that is no longer current.
        /// </summary>
        public int __len__() => Count;

        /// <summary>
        /// Python's collection['name'] maps here; a None key is refused during conversion instead
        /// of reaching the indexer.
        /// </summary>
        public ResultCoordinateSystemAPI __getitem__(object name) => this[PythonValueConverter.ToText(name, "name",
            allowNone: false)];

        /// <summary>
        /// Resolves first so that a missing name throws here, then builds the handle from the
        /// system's own stored Name rather than from the spelling the caller passed in.
        /// </summary>
        public ResultCoordinateSystemAPI this[string name] => new ResultCoordinateSystemAPI(
            ResolveCoordinateSystem(name).Name, this);

        ResultCoordinateSystemAPI IReadOnlyList<ResultCoordinateSystemAPI>.this[int index]
        {
            get
            {
                var names = GetNames();
                // Python-style negative indexing; with three names, -1 maps to 2 and -4 maps to
                // -1, which the range check below rejects.
                var i = index < 0 ? names.Length + index : index;
                if (i < 0 || i >= names.Length)
                {
                    throw new PythonAPIException("The index " + index + " is out of range.");
                }
                // Goes back through the name indexer, so the returned handle is built in the same
                // way as one obtained by name.
                return this[names[i]];
            }
        }

        public IEnumerator<ResultCoordinateSystemAPI> GetEnumerator()
        {
            // The name snapshot is taken when enumeration starts and each handle is resolved as it
            // is yielded, so a system removed mid-iteration makes that step throw.
            foreach (var name in GetNames())
            {
                yield return this[name];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Python's 'in' operator maps here and shares contains' None handling.
        /// </summary>
        public bool __contains__(object name) => contains(name);

        [PythonAPI("Returns the names of the result coordinate systems.", Returns = "StringList")]
        public StringListAPI get_names() => new StringListAPI(GetNames());

        [PythonAPI("Returns true if the result mesh contains the result coordinate system. Names are compared " +
                    "without regard to case.", Arguments = "name: str", Returns = "bool")]
        public bool contains(object name)
        {
            // None is allowed here, unlike in get, so that contains(None) answers false instead of
            // raising.
            var value = PythonValueConverter.ToText(name, "name", allowNone: true);
            // The comparer matches names without regard to case, so 'cs-1' is found when 'CS-1' is
            // stored.
            return value != null && PythonNameComparer.Contains(GetNames(), value);
        }

        [PythonAPI("Returns the result coordinate system with the specified name.", Arguments = "name: str",
            Returns = "CoordinateSystem")]
        public ResultCoordinateSystemAPI get(object name) => this[PythonValueConverter.ToText(name, "name", false)];

        [PythonAPI("Returns the first result coordinate system.", Returns = "CoordinateSystem")]
        public ResultCoordinateSystemAPI first()
        {
            // Names come in the key order of the mesh's coordinate system dictionary, which is
            // also the order used by indexing, iteration, first and last.
            var names = GetNames();
            if (names.Length == 0)
            {
                throw new PythonAPIException("The coordinate systems collection is empty.");
            }
            return this[names[0]];
        }

        [PythonAPI("Returns the last result coordinate system.", Returns = "CoordinateSystem")]
        public ResultCoordinateSystemAPI last()
        {
            var names = GetNames();
            if (names.Length == 0)
            {
                throw new PythonAPIException("The coordinate systems collection is empty.");
            }
            return this[names[names.Length - 1]];
        }

        [PythonAPI("Adds a result coordinate system using command history.",
            Arguments = "name: str, origin: list[float], point_on_x: list[float], point_in_xy: list[float], coordinate_system_type: str = None, name_visible: bool = None",
            Returns = "CoordinateSystem",
            Example = "pmx.results.current.mesh.coordinate_systems.add('CS-1', [0,0,0], [1,0,0], [0,1,0])")]
        public ResultCoordinateSystemAPI add(object name, object origin, object point_on_x, object point_in_xy,
            object coordinate_system_type = null, object name_visible = null)
        {
            // The name is converted and checked for format and uniqueness before anything is
            // built, so a clash fails without side effects.
            var newName = PythonValueConverter.ToText(name, "name", false);
            var coordinateSystemType = PythonValueConverter.ToText(coordinate_system_type, "coordinate_system_type",
                true);
            ValidateName(newName, null);
            // The two-dimensional flag comes from the gateway and falls back to false when no
            // gateway is present.
            var system = new CoordinateSystem(newName, GetIsTwoDimensional());
            ApplyType(system, coordinateSystemType);
            // Required is true for all three points here, and no mode or selection is passed, so
            // each point must be given as coordinates.
            ApplyPointOrCoordinates(system, null, null, origin, 1, true);
            ApplyPointOrCoordinates(system, null, null, point_on_x, 2, true);
            ApplyPointOrCoordinates(system, null, null, point_in_xy, 3, true);
            ApplyNameVisible(system, name_visible);
            // Axes are validated before EnsureCommandsAvailable, so a degenerate definition is
            // reported even in a context that cannot modify results.
            ValidateAxes(system);
            EnsureCommandsAvailable();
            _commandGateway.AddResultCoordinateSystem(system);
            // Looked up again after the command, so the returned handle reflects what the command
            // actually stored and throws if nothing was added.
            return this[newName];
        }

        [PythonAPI("Adds a result coordinate system whose points may be selected on the result mesh, using " +
                    "command history. A point is given either as coordinates or as a mode and a selection, where " +
                    "the mode is OnPoint, BetweenTwoPoints or CircleCenter. A point that is not given keeps the " +
                    "default coordinates.",
            Arguments = "name: str, origin_created_from: str = None, origin_selection: Selection = None, point_on_x_created_from: str = None, point_on_x_selection: Selection = None, point_in_xy_created_from: str = None, point_in_xy_selection: Selection = None, origin: list[float] = None, point_on_x: list[float] = None, point_in_xy: list[float] = None, coordinate_system_type: str = None, name_visible: bool = None",
            Returns = "CoordinateSystem")]
        public ResultCoordinateSystemAPI add_from_selections(object name, object origin_created_from = null,
            object origin_selection = null, object point_on_x_created_from = null, object point_on_x_selection = null,
            object point_in_xy_created_from = null, object point_in_xy_selection = null, object origin = null,
            object point_on_x = null, object point_in_xy = null, object coordinate_system_type = null,
            object name_visible = null)
        {
            // Every mode, selection and type argument may be None; only the name is mandatory.
            var newName = PythonValueConverter.ToText(name, "name", false);
            var originCreatedFrom = PythonValueConverter.ToText(origin_created_from, "origin_created_from", true);
            var originSelectionApi = PythonValueConverter.ToApiObject<SelectionAPI>(origin_selection,
                "origin_selection", true);
            var pointOnXCreatedFrom = PythonValueConverter.ToText(point_on_x_created_from, "point_on_x_created_from",
                true);
            var pointOnXSelectionApi = PythonValueConverter.ToApiObject<SelectionAPI>(point_on_x_selection,
                "point_on_x_selection", true);
            var pointInXYCreatedFrom = PythonValueConverter.ToText(point_in_xy_created_from, "point_in_xy_created_from",
                true);
            var pointInXYSelectionApi = PythonValueConverter.ToApiObject<SelectionAPI>(point_in_xy_selection,
                "point_in_xy_selection", true);
            var coordinateSystemType = PythonValueConverter.ToText(coordinate_system_type, "coordinate_system_type",
                true);
            ValidateName(newName, null);
            var system = new CoordinateSystem(newName, GetIsTwoDimensional());
            ApplyType(system, coordinateSystemType);
            // Required is false, so a point given neither way keeps the coordinates set by the
            // CoordinateSystem constructor.
            ApplyPointOrCoordinates(system, originCreatedFrom, originSelectionApi, origin, 1, false);
            ApplyPointOrCoordinates(system, pointOnXCreatedFrom, pointOnXSelectionApi, point_on_x, 2, false);
            ApplyPointOrCoordinates(system, pointInXYCreatedFrom, pointInXYSelectionApi, point_in_xy, 3, false);
            ApplyNameVisible(system, name_visible);
            ValidateAxes(system);
            EnsureCommandsAvailable();
            _commandGateway.AddResultCoordinateSystem(system);
            return this[newName];
        }

        [PythonAPI("Replaces a result coordinate system using command history. The three points are the whole " +
                    "definition and are always given; the name and the type may be left out.",
            Arguments = "old_name: str, name: str = None, origin: list[float] = None, point_on_x: list[float] = None, point_in_xy: list[float] = None, coordinate_system_type: str = None, name_visible: bool = None",
            Returns = "CoordinateSystem")]
        public ResultCoordinateSystemAPI replace(object old_name, object name = null, object origin = null,
            object point_on_x = null, object point_in_xy = null, object coordinate_system_type = null,
            object name_visible = null)
        {
            // The old name must be given; the new name may be None, in which case CloneForReplace
            // keeps the old one.
            var oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            var newName = PythonValueConverter.ToText(name, "name", true);
            var coordinateSystemType = PythonValueConverter.ToText(coordinate_system_type, "coordinate_system_type",
                true);
            // Checked before the old system is resolved, so missing points fail before any lookup
            // of the existing item.
            if (origin == null || point_on_x == null || point_in_xy == null)
            {
                throw new PythonAPIException("The arguments 'origin', 'point_on_x' and " +
                    "'point_in_xy' must all be given.");
            }
            // Works on a deep clone, so the stored system is untouched until the command runs.
            var system = CloneForReplace(oldName, newName);
            ApplyType(system, coordinateSystemType);
            ApplyPointOrCoordinates(system, null, null, origin, 1, true);
            ApplyPointOrCoordinates(system, null, null, point_on_x, 2, true);
            ApplyPointOrCoordinates(system, null, null, point_in_xy, 3, true);
            ApplyNameVisible(system, name_visible);
            ValidateAxes(system);
            EnsureCommandsAvailable();
            // Passes the stored spelling of the old name, resolved again after validation, rather
            // than the caller's spelling.
            _commandGateway.ReplaceResultCoordinateSystem(ResolveCoordinateSystem(oldName).Name, system);
            // Looked up under the clone's name, which is either the new name or the unchanged old
            // one.
            return this[system.Name];
        }

        [PythonAPI("Replaces a result coordinate system the way add_from_selections builds one. A result " +
                    "replacement re-specifies the whole definition, so every point takes either coordinates or a " +
                    "mode and a selection.",
            Arguments = "old_name: str, name: str = None, origin_created_from: str = None, origin_selection: Selection = None, point_on_x_created_from: str = None, point_on_x_selection: Selection = None, point_in_xy_created_from: str = None, point_in_xy_selection: Selection = None, origin: list[float] = None, point_on_x: list[float] = None, point_in_xy: list[float] = None, coordinate_system_type: str = None, name_visible: bool = None",
            Returns = "CoordinateSystem")]
        public ResultCoordinateSystemAPI replace_from_selections(object old_name, object name = null,
            object origin_created_from = null, object origin_selection = null, object point_on_x_created_from = null,
            object point_on_x_selection = null, object point_in_xy_created_from = null,
            object point_in_xy_selection = null, object origin = null, object point_on_x = null,
            object point_in_xy = null, object coordinate_system_type = null, object name_visible = null)
        {
            var oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            var newName = PythonValueConverter.ToText(name, "name", true);
            var originCreatedFrom = PythonValueConverter.ToText(origin_created_from, "origin_created_from", true);
            var originSelectionApi = PythonValueConverter.ToApiObject<SelectionAPI>(origin_selection,
                "origin_selection", true);
            var pointOnXCreatedFrom = PythonValueConverter.ToText(point_on_x_created_from, "point_on_x_created_from",
                true);
            var pointOnXSelectionApi = PythonValueConverter.ToApiObject<SelectionAPI>(point_on_x_selection,
                "point_on_x_selection", true);
            var pointInXYCreatedFrom = PythonValueConverter.ToText(point_in_xy_created_from, "point_in_xy_created_from",
                true);
            var pointInXYSelectionApi = PythonValueConverter.ToApiObject<SelectionAPI>(point_in_xy_selection,
                "point_in_xy_selection", true);
            var coordinateSystemType = PythonValueConverter.ToText(coordinate_system_type, "coordinate_system_type",
                true);
            // There is no upfront null check here; passing required as true to
            // ApplyPointOrCoordinates makes each point demand either coordinates or a mode and a
            // selection.
            var system = CloneForReplace(oldName, newName);
            ApplyType(system, coordinateSystemType);
            ApplyPointOrCoordinates(system, originCreatedFrom, originSelectionApi, origin, 1, true);
            ApplyPointOrCoordinates(system, pointOnXCreatedFrom, pointOnXSelectionApi, point_on_x, 2, true);
            ApplyPointOrCoordinates(system, pointInXYCreatedFrom, pointInXYSelectionApi, point_in_xy, 3, true);
            ApplyNameVisible(system, name_visible);
            ValidateAxes(system);
            EnsureCommandsAvailable();
            _commandGateway.ReplaceResultCoordinateSystem(ResolveCoordinateSystem(oldName).Name, system);
            return this[system.Name];
        }

        [PythonAPI("Duplicates result coordinate systems using command history.", Arguments = "names: list[str] or str",
            Returns = "None")]
        public void duplicate(object names)
        {
            // Maps each given name to its stored spelling and refuses an empty argument or an
            // unknown name before the gateway is reached.
            var resolvedNames = ResolveNames(names);
            EnsureCommandsAvailable();
            _commandGateway.DuplicateResultCoordinateSystems(resolvedNames);
        }

        [PythonAPI("Renames a result coordinate system using command history.",
            Arguments = "old_name: str, new_name: str", Returns = "None")]
        public void rename(object old_name, object new_name)
        {
            var oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            var newName = PythonValueConverter.ToText(new_name, "new_name", false);
            var system = ResolveCoordinateSystem(oldName);
            // The current name is passed as allowed, so renaming to the same name, or to a variant
            // of it that differs only in case, passes the format check.
            PythonNameComparer.ValidateFormat(newName, "new_name", allowedExistingName: system.Name);
            // An exactly equal name ends the call without issuing any command.
            if (string.Equals(system.Name, newName))
            {
                return;
            }
            // For a case-only change such as 'cs-1' to 'CS-1', AreSame is true and the existence
            // check is skipped; any other new name must not already be present.
            if (!PythonNameComparer.AreSame(newName, system.Name) && PythonNameComparer.Contains(GetNames(), newName))
            {
                throw new PythonAPIException("The result coordinate system '" + newName + "' already exists.");
            }
            EnsureCommandsAvailable();
            // The resolved system object itself is handed over, not its name.
            _commandGateway.RenameResultItem(system, newName);
        }

        [PythonAPI("Removes result coordinate systems using command history.",
            Arguments = "names: list[str] or str", Returns = "None")]
        public void remove(object names)
        {
            // Removal goes through the same name resolution as hide, show and duplicate, so all of
            // them fail as a whole on the first unknown name.
            var resolvedNames = ResolveNames(names);
            EnsureCommandsAvailable();
            _commandGateway.RemoveResultCoordinateSystems(resolvedNames);
        }

        [PythonAPI("Hides result coordinate systems using command history.",
            Arguments = "names: list[str] or str", Returns = "None")]
        public void hide(object names)
        {
            var resolvedNames = ResolveNames(names);
            EnsureCommandsAvailable();
            _commandGateway.HideResultCoordinateSystems(resolvedNames);
        }

        [PythonAPI("Shows result coordinate systems using command history.",
            Arguments = "names: list[str] or str", Returns = "None")]
        public void show(object names)
        {
            var resolvedNames = ResolveNames(names);
            EnsureCommandsAvailable();
            _commandGateway.ShowResultCoordinateSystems(resolvedNames);
        }

        public override string ToString()
        {
            var names = GetNames();
            // For example, two systems give 'CoordinateSystems(count=2, names=' followed by the
            // StringListAPI text of the two names and ')'.
            return "CoordinateSystems(count=" + names.Length + ", names=" + new StringListAPI(names) + ")";
        }

        private FeResults ResolveResult()
        {
            // The staleness check comes before the mesh lookup, so a result that is no longer
            // current is reported as such and not as a missing item.
            if (!_resultResolver.IsCurrentResult(_resultName))
            {
                throw new PythonAPIException("The result '" + _resultName + "' is no longer the current one.");
            }
            return _meshService.ResolveResultWithMesh(_resultName);
        }

        internal CoordinateSystem ResolveCoordinateSystem(string name)
        {
            if (name == null)
            {
                throw new PythonAPIException("The result coordinate system name must not be None.");
            }
            var result = ResolveResult();
            // A result without a mesh reports the name as missing instead of raising a null
            // reference.
            if (result.Mesh == null || !result.Mesh.CoordinateSystems.TryGetValue(name, out var system))
            {
                throw new PythonAPIException("The result coordinate system '" + name + "' does not exist.");
            }
            return system;
        }

        private string[] GetNames()
        {
            var result = ResolveResult();
            // A result without a mesh yields an empty list, so Count is 0 and first or last throw
            // the empty-collection error.
            return result.Mesh != null ? result.Mesh.CoordinateSystems.Keys.ToArray() : new string[0];
        }

        private string[] ResolveNames(object value)
        {
            // Accepts either a single string or a list of strings.
            var names = PythonStringListConverter.ToStringArrayOrSingle(value, "names");
            if (names == null || names.Length == 0)
            {
                throw new PythonAPIException("The argument 'names' must not be empty.");
            }
            var existing = GetNames();
            var resolved = new string[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // Each given name becomes the first stored name that compares the same, so the
                // gateway receives stored spellings.
                resolved[i] = existing.FirstOrDefault(name => PythonNameComparer.AreSame(name, names[i]));
                if (resolved[i] == null)
                {
                    throw new PythonAPIException("The result coordinate system '" + names[i] + "' does not exist.");
                }
            }
            return resolved;
        }

        private void ValidateName(string name, string allowedExistingName)
        {
            // Format is checked first; allowedExistingName lets a replacement keep its own name.
            PythonNameComparer.ValidateFormat(name, "name", allowedExistingName);
            // Keeping the existing name, or a case variant of it, skips the uniqueness check,
            // which would otherwise find the name itself.
            if (allowedExistingName != null && PythonNameComparer.AreSame(name, allowedExistingName))
            {
                return;
            }
            // Uniqueness is checked without regard to case, so 'cs-1' clashes with a stored
            // 'CS-1'.
            if (PythonNameComparer.Contains(GetNames(), name))
            {
                throw new PythonAPIException("The result coordinate system '" + name + "' already exists.");
            }
        }

        private void EnsureCommandsAvailable()
        {
            if (_commandGateway == null)
            {
                throw new PythonAPIException("Result modifications are not available in this Python API " +
                    "context.");
            }
            // Resolved again so that a modification is refused once the result is no longer
            // current, even when earlier steps did not touch the mesh.
            ResolveResult();
        }

        private bool GetIsTwoDimensional() =>
            _commandGateway != null && _commandGateway.GetIsModelTwoDimensional();

        private CoordinateSystem CloneForReplace(string oldName, string name)
        {
            var system = ResolveCoordinateSystem(oldName);
            // A None name keeps the stored name of the system being replaced.
            var newName = name == null ? system.Name : name;
            ValidateName(newName, system.Name);
            // The clone carries every existing setting, so any type or name visibility not given
            // in the call stays as it was.
            var clone = system.DeepClone();
            clone.Name = newName;
            return clone;
        }

        private static void ApplyType(CoordinateSystem system, string coordinateSystemType)
        {
            // None leaves the type as constructed or cloned.
            if (coordinateSystemType == null)
            {
                return;
            }
            // The text is converted to a CoordinateSystemTypeEnum value, and the conversion is
            // reported under the argument name coordinate_system_type.
            system.Type = PythonValueConverter.ToEnum<CoordinateSystemTypeEnum>(coordinateSystemType,
                "coordinate_system_type");
        }

        private static void ApplyNameVisible(CoordinateSystem system, object nameVisible)
        {
            // None leaves the flag as constructed or cloned.
            if (nameVisible == null)
            {
                return;
            }
            system.NameVisible = PythonValueConverter.ToBool(nameVisible, "name_visible");
        }

        /*
        A point takes either coordinates or a mode and a selection. When it is
        built from a selection, the selected points are resolved on result
        nodes and the compiled selection and its ids are kept with the point.
        */
        private void ApplyPointOrCoordinates(CoordinateSystem system, string createdFrom, SelectionAPI selection,
            object coordinates, int point, bool required)
        {
            // The point index selects the target: 1 is origin, 2 is point_on_x and 3 is
            // point_in_xy; the same name is used in messages and in the vocabulary key.
            var argumentName = GetCoordinatesArgumentName(point);
            if (coordinates != null)
            {
                // Coordinates exclude any mode or selection; mixing the two is refused.
                if (createdFrom != null || selection != null)
                {
                    throw new PythonAPIException("The point '" + argumentName +
                        "' must use either coordinates or a selection, not both.");
                }
                ApplyCoordinates(system, coordinates, point);
                return;
            }
            if (createdFrom == null && selection == null)
            {
                // An optional point given neither way keeps whatever the system already holds.
                if (!required)
                {
                    return;
                }
                throw new PythonAPIException("The point '" + argumentName +
                    "' must be given as coordinates or as a mode and a selection.");
            }
            // A mode without a selection, or a selection without a mode, is refused.
            if (createdFrom == null || selection == null)
            {
                throw new PythonAPIException("The mode and the selection of the point '" + argumentName +
                    "' must be given together.");
            }
            // The allowed modes are looked up under add_from_selections on both the add and the
            // replace path, keyed by the point's argument name plus '_created_from'.
            var created = PythonEnumVocabulary.GetNarrowedValues(null, "add_from_selections",
                argumentName + "_created_from");
            var pointCreatedFrom = PythonValueConverter.ToEnum<CsPointCreatedFromEnum>(createdFrom,
                argumentName + "_created_from", created);
            // Coordinates is a valid enum value but contradicts a selection, so it is refused
            // here.
            if (pointCreatedFrom == CsPointCreatedFromEnum.Coordinates)
            {
                throw new PythonAPIException("The mode of the point '" + argumentName + "' must be OnPoint, " +
                    "BetweenTwoPoints or CircleCenter when a selection is given.");
            }
            var compiled = CompileResultSelection(selection);
            // The mode fixes how many nodes the selection must hold: OnPoint needs 1 and
            // BetweenTwoPoints needs 2, while CircleCenter falls to 3; a BetweenTwoPoints
            // selection of 3 nodes fails the check below.
            var pointCount = pointCreatedFrom == CsPointCreatedFromEnum.OnPoint ? 1 :
                pointCreatedFrom == CsPointCreatedFromEnum.BetweenTwoPoints ? 2 : 3;
            if (compiled.Ids.Length != pointCount)
            {
                throw new PythonAPIException("The mode " + pointCreatedFrom + " needs exactly " + pointCount +
                    " selected points, but " + compiled.Ids.Length + " were given.");
            }
            // The mode, the compiled selection and its ids are stored on the matching point, so
            // that point is defined by the selection.
            if (point == 1)
            {
                system.CenterCreatedFrom = pointCreatedFrom;
                system.CenterCreationData = compiled.Selection;
                system.CenterCreationIds = compiled.Ids;
            }
            else if (point == 2)
            {
                system.PointXCreatedFrom = pointCreatedFrom;
                system.PointXCreationData = compiled.Selection;
                system.PointXCreationIds = compiled.Ids;
            }
            else
            {
                system.PointXYCreatedFrom = pointCreatedFrom;
                system.PointXYCreationData = compiled.Selection;
                system.PointXYCreationIds = compiled.Ids;
            }
        }

        private SelectionCompilation CompileResultSelection(SelectionAPI selection)
        {
            // Without a selection service, only points given as coordinates can be applied.
            if (_selectionService == null)
            {
                throw new PythonAPIException("Selections are not available in this Python API context.");
            }
            // The selection is compiled against the nodes of this collection's result.
            return _selectionService.CompileForResult(selection, _resultName, "nodes");
        }

        private static string GetCoordinatesArgumentName(int point)
        {
            // Point 2 maps to point_on_x, point 1 to origin, and any other index to point_in_xy.
            return point == 2 ? "point_on_x" : point == 1 ? "origin" : "point_in_xy";
        }

        private static void ApplyCoordinates(CoordinateSystem system, object value, int point)
        {
            var argumentName = GetCoordinatesArgumentName(point);
            // The value is converted into exactly three entries, one each for x, y and z.
            var equations = PythonValueConverter.ToEquationArray(value, argumentName, 3);
            if (point == 1)
            {
                // The point is marked as coordinate-based before its three values are set, so a
                // point earlier built from a selection is switched to coordinates.
                system.CenterCreatedFrom = CsPointCreatedFromEnum.Coordinates;
                // The system's X1, Y1 and Z1 values are passed together with the converted
                // entries; SetEquations reports problems under the argument name.
                PythonModelArgumentCheck.SetEquations(new[] { system.X1, system.Y1, system.Z1 }, equations,
                    argumentName);
            }
            else if (point == 2)
            {
                system.PointXCreatedFrom = CsPointCreatedFromEnum.Coordinates;
                PythonModelArgumentCheck.SetEquations(new[] { system.X2, system.Y2, system.Z2 }, equations,
                    argumentName);
            }
            else
            {
                system.PointXYCreatedFrom = CsPointCreatedFromEnum.Coordinates;
                PythonModelArgumentCheck.SetEquations(new[] { system.X3, system.Y3, system.Z3 }, equations,
                    argumentName);
            }
        }

        private void ValidateAxes(CoordinateSystem system)
        {
            // Axes are validated against the mesh of the current result, which is re-resolved
            // here.
            CoordinateSystemValidator.ValidateAxes(system, ResolveResult().Mesh);
        }
    }

    /*
    A result reference point of the mesh of the opened results, its
    displacements computed from the displacements of the nodes it is
    connected to.
    */
    public class ResultReferencePointAPI : BaseAPI
    {
        /// <summary>
        /// Maps the returned key 'coordinates' to the component names x, y and z that GetEquations
        /// reads from the point.
        /// </summary>
        private static readonly Dictionary<string, string[]> CoordinateArguments =
            new Dictionary<string, string[]>
            {
                { "coordinates", new[] { "x", "y", "z" } }
            };

        /// <summary>
        /// Only the name is kept; every property and method resolves the point again through the
        /// parent, so a handle to a removed or renamed point throws on use.
        /// </summary>
        private readonly string _referencePointName;
        private readonly ResultReferencePointsAPI _referencePoints;

        [PythonAPI("The result reference point name.", Returns = "str")]
        public string name => Resolve().Name;

        [PythonAPI("How the result reference point was created: Coordinates, OnPoint, BetweenTwoPoints, " +
                    "CircleCenter, CenterOfGravity or BoundingBoxCenter.", Returns = "str")]
        public string created_from => Resolve().CreatedFrom.ToString();

        [PythonAPI("True when the result reference point name is drawn next to its symbol.", Returns = "bool")]
        public bool name_visible => Resolve().NameVisible;

        [PythonAPI("The symbol color as a list [R, G, B, A] of channel values, which the color argument takes " +
                    "back.", Returns = "list[int]")]
        public object color => PythonColorConverter.ToChannels(Resolve().Color);

        [PythonAPI("True when the result reference point is visible.", Returns = "bool")]
        public bool visible => Resolve().Visible;

        internal ResultReferencePointAPI(string referencePointName, ResultReferencePointsAPI referencePoints)
        {
            _referencePointName = referencePointName;
            _referencePoints = referencePoints;
        }

        [PythonAPI("Returns the result reference point coordinates as [x, y, z], as computed on the result mesh.",
            Returns = "list[float]")]
        public object get_coordinates()
        {
            var point = Resolve();
            // Returns the evaluated values of the point's X, Y and Z, not the expressions they
            // were entered with.
            return PythonListConverter.ToPythonList(new[] { point.X.Value, point.Y.Value, point.Z.Value });
        }

        [PythonAPI("Returns one displacement component of the result reference point, as get_nodal_value of " +
                    "the result returns it for a node, computed from the displacements of the nodes the point is " +
                    "connected to: the rigid motion of the region of a rigid body or of the surface of a kinematic " +
                    "coupling, and the weighted mean motion of the surface of a distributing coupling with its " +
                    "rotation times the lever arm of the point. Only the field DISP or DISPR with U1, U2, U3 or " +
                    "ALL is computed. A direction a kinematic coupling does not couple, or that the coupled nodes " +
                    "do not determine, is refused, and a point nothing moves, or of results opened without the " +
                    "model, has no displacement and is refused.",
            Arguments = "step_id: int, increment_id: int, field_name: str, component_name: str", Returns = "float")]
        public float get_nodal_value(object step_id, object increment_id, object field_name, object component_name)
        {
            // Field and component names refuse None; the step and increment are converted inline,
            // and the calculation itself is done by the parent's GetNodalValue.
            var field = PythonValueConverter.ToText(field_name, "field_name", allowNone: false);
            var component = PythonValueConverter.ToText(component_name, "component_name", allowNone: false);
            return _referencePoints.GetNodalValue(_referencePointName, PythonValueConverter.ToInt(step_id, "step_id"),
                PythonValueConverter.ToInt(increment_id, "increment_id"), field, component);
        }

        [PythonAPI("Returns the true-scale deformed coordinates [x, y, z] of the result reference point using " +
                    "the DISP field, as the results view draws the point. A direction get_nodal_value does not " +
                    "compute stays undeformed. A point that has no displacement is refused, as by get_nodal_value.",
            Arguments = "step_id: int, increment_id: int", Returns = "list[float]")]
        public object get_deformed_coordinates(object step_id, object increment_id)
        {
            // Both ids are converted before the parent is called, so a bad id fails before any
            // lookup of the point.
            var stepId = PythonValueConverter.ToInt(step_id, "step_id");
            var increment = PythonValueConverter.ToInt(increment_id, "increment_id");
            return PythonListConverter.ToPythonList(
                _referencePoints.GetDeformedCoordinates(_referencePointName, stepId, increment));
        }

        [PythonAPI("Returns the coordinate expressions the result reference point was entered with, without " +
                    "evaluating them, under the argument coordinates as a list [x, y, z]. The coordinates are " +
                    "returned only when one of them was entered as an expression, with its leading equals sign; the " +
                    "others stay numbers. Coordinates entered as plain numbers, or computed from a selection, are " +
                    "left out, and get_coordinates returns them as numbers.",
            Returns = "dict[str, list]")]
        public Dictionary<string, object> get_equations() =>
            Model.ModelItemValueReader.GetEquations(Resolve(), CoordinateArguments);

        [PythonAPI("Returns how the result reference point is built, under created_from, region_type and " +
                    "region_name. region_type and region_name are None unless created_from is CenterOfGravity or " +
                    "BoundingBoxCenter, the modes add_from_region takes.",
            Returns = "dict[str, str]")]
        public Dictionary<string, string> get_construction()
        {
            var point = Resolve();
            // Only the CenterOfGravity and BoundingBoxCenter modes are region-based, so the region
            // entries below are reported only for them.
            var regionBased = point.CreatedFrom == FeReferencePointCreatedFrom.CenterOfGravity ||
                point.CreatedFrom == FeReferencePointCreatedFrom.BoundingBoxCenter;
            // The dictionary always holds all three keys; for other modes region_type and
            // region_name are present but null, which Python sees as None.
            return new Dictionary<string, string>
            {
                { "created_from", point.CreatedFrom.ToString() },
                { "region_type", regionBased ? point.RegionType.ToString() : null },
                { "region_name", regionBased ? point.RegionName : null }
            };
        }

        public override string ToString()
        {
            var point = Resolve();
            // Shows the evaluated coordinates, for example 'ReferencePoint(name=' followed by the
            // display form of the name, then ', coordinates=[1, 2, 3])'.
            return "ReferencePoint(name=" + StringListAPI.ToDisplayString(point.Name) + ", coordinates=[" +
                point.X.Value + ", " + point.Y.Value + ", " + point.Z.Value + "])";
        }

        /// <summary>
        /// Resolution, including the current-result check, is left to the parent collection.
        /// </summary>
        private FeReferencePoint Resolve() => _referencePoints.ResolveReferencePoint(_referencePointName);
    }
}
