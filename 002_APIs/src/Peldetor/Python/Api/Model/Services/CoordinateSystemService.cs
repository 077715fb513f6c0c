/*
 * Carries out the coordinate system commands offered to Python. It validates names, builds a new
 * CaeMesh.CoordinateSystem or edits the object DeepClone returns, fills the three defining points
 * from coordinates or from mesh selections, checks the axes, and only then hands the item to the
 * model gateway. Reads go straight to the current mesh's CoordinateSystems dictionary and yield an
 * empty array or null when there is no mesh. Every writing method calls EnsureCommandsAvailable
 * before its gateway call. All argument checks run before that point, so a rejected argument
 * throws before the gateway is reached.
 */
using System;
using CaeGlobals;
using System.Linq;
using Python.Runtime;

namespace APIs.Python.Model
{
    /// <summary>
    /// Mesh access, selection compilation, the 2D flag, the command check and the gateway all come
    /// from RegionService, whose constructor receives the three dependencies.
    /// </summary>
    internal class CoordinateSystemService : RegionService
    {
        public CoordinateSystemService(
            ModelResolver modelResolver,
            SelectionService selectionService,
            IPythonModelGateway modelGateway)
            : base(modelResolver, selectionService, modelGateway)
        {
        }

        /// <summary>
        /// Checks the format first, then rejects a name that is already taken. During replace and
        /// rename, allowedExistingName is the item's current name, so keeping that name, or one
        /// PythonNameComparer finds the same, is not a clash. For add it is null, so any existing
        /// name clashes.
        /// </summary>
        private void ValidateCoordinateSystemName(string name, string allowedExistingName)
        {
            PythonNameComparer.ValidateFormat(name, "name", allowedExistingName);
            if (allowedExistingName != null && PythonNameComparer.AreSame(name, allowedExistingName))
            {
                return;
            }
            // With no mesh GetNames is empty, so no name clashes.
            if (PythonNameComparer.Contains(GetNames(), name))
            {
                throw new PythonAPIException("The coordinate system '" + name + "' already exists.");
            }
        }

        public string[] GetNames()
        {
            CaeMesh.FeMesh mesh = GetMeshOrNull();
            if (mesh == null)
            {
                return new string[0];
            }
            // ToArray copies the keys into a new array, detached from the dictionary.
            return mesh.CoordinateSystems.Keys.ToArray();
        }

        public CaeMesh.CoordinateSystem GetCoordinateSystem(string name)
        {
            CaeMesh.FeMesh mesh = GetMeshOrNull();
            // A null name or a missing mesh gives null without a lookup. An unknown name also
            // gives null, so only ResolveCoordinateSystem turns absence into an error.
            if (mesh == null || name == null)
            {
                return null;
            }
            CaeMesh.CoordinateSystem coordinateSystem;
            return mesh.CoordinateSystems.TryGetValue(name, out coordinateSystem) ? coordinateSystem : null;
        }

        public CaeMesh.CoordinateSystem ResolveCoordinateSystem(string name)
        {
            CaeMesh.CoordinateSystem coordinateSystem = GetCoordinateSystem(name);
            if (coordinateSystem == null)
            {
                throw new PythonAPIException("The coordinate system '" + name + "' does not exist.");
            }
            return coordinateSystem;
        }

        public void Add(string name, string type, object origin, object pointOnX, object pointInXY, object nameVisible)
        {
            // The name check, the build with its conversions, the name_visible value and the axis
            // check all run before the command check and the gateway call. A failure in any of
            // them means the gateway is never called.
            ValidateCoordinateSystemName(name, null);
            CaeMesh.CoordinateSystem coordinateSystem = Build(name, type, origin, pointOnX, pointInXY);
            ApplyNameVisible(coordinateSystem, nameVisible);
            ValidateDefinition(coordinateSystem);
            EnsureCommandsAvailable();
            ModelGateway.AddModelCoordinateSystem(coordinateSystem);
        }

        public void Replace(string oldName, string name, string type, object origin, object pointOnX, object pointInXY, object nameVisible)
        {
            // Throws when old_name is unknown. A null name keeps the current one, and the item's
            // own name is allowed in the clash check.
            CaeMesh.CoordinateSystem item = ResolveCoordinateSystem(oldName);
            string newName = name ?? item.Name;
            ValidateCoordinateSystemName(newName, item.Name);
            // Edits are made on the object DeepClone returns. Only arguments that are not null
            // overwrite it, so an omitted point keeps the equations already stored.
            CaeMesh.CoordinateSystem replacement = item.DeepClone();
            replacement.Name = newName;
            if (type != null)
            {
                replacement.Type = PythonValueConverter.ToEnum<CaeMesh.CoordinateSystemTypeEnum>(type, "coordinate_system_type");
            }
            if (origin != null)
            {
                // Point 1 is the origin, 2 the point on the X axis and 3 the point in the XY
                // plane. Each point given here is also marked as not made from a selection.
                ApplyCoordinates(replacement, origin, 1);
            }
            if (pointOnX != null)
            {
                ApplyCoordinates(replacement, pointOnX, 2);
            }
            if (pointInXY != null)
            {
                ApplyCoordinates(replacement, pointInXY, 3);
            }
            ApplyNameVisible(replacement, nameVisible);
            ValidateDefinition(replacement);
            EnsureCommandsAvailable();
            // The old name, not the new one, tells the gateway which item to replace.
            ModelGateway.ReplaceModelCoordinateSystem(item.Name, replacement);
        }

        public void AddFromSelections(
            string name,
            string type,
            string originCreatedFrom,
            SelectionAPI originSelection,
            string pointOnXCreatedFrom,
            SelectionAPI pointOnXSelection,
            string pointInXYCreatedFrom,
            SelectionAPI pointInXYSelection,
            object origin,
            object pointOnX,
            object pointInXY,
            object nameVisible)
        {
            ValidateCoordinateSystemName(name, null);
            // A new item carries the constructor's default points and the model's 2D flag. A point
            // given by neither a mode nor coordinates keeps those defaults.
            CaeMesh.CoordinateSystem coordinateSystem = new CaeMesh.CoordinateSystem(name, GetIsTwoDimensional());
            if (type != null)
            {
                coordinateSystem.Type = PythonValueConverter.ToEnum<CaeMesh.CoordinateSystemTypeEnum>(type, "coordinate_system_type");
            }
            // Each point is applied on its own, so one point may come from a selection while
            // another comes from typed coordinates.
            ApplyPointOrCoordinates(coordinateSystem, originCreatedFrom, originSelection, origin, 1);
            ApplyPointOrCoordinates(coordinateSystem, pointOnXCreatedFrom, pointOnXSelection, pointOnX, 2);
            ApplyPointOrCoordinates(coordinateSystem, pointInXYCreatedFrom, pointInXYSelection, pointInXY, 3);
            ApplyNameVisible(coordinateSystem, nameVisible);
            ValidateDefinition(coordinateSystem);
            EnsureCommandsAvailable();
            ModelGateway.AddModelCoordinateSystem(coordinateSystem);
        }

        public void ReplaceFromSelections(
            string oldName,
            string name,
            string type,
            string originCreatedFrom,
            SelectionAPI originSelection,
            string pointOnXCreatedFrom,
            SelectionAPI pointOnXSelection,
            string pointInXYCreatedFrom,
            SelectionAPI pointInXYSelection,
            object origin,
            object pointOnX,
            object pointInXY,
            object nameVisible)
        {
            CaeMesh.CoordinateSystem item = ResolveCoordinateSystem(oldName);
            string newName = name ?? item.Name;
            ValidateCoordinateSystemName(newName, item.Name);
            // As in Replace, the edits go to the clone. A point left out keeps what the clone
            // holds, including its mode, selection data and ids.
            CaeMesh.CoordinateSystem replacement = item.DeepClone();
            replacement.Name = newName;
            if (type != null)
            {
                replacement.Type = PythonValueConverter.ToEnum<CaeMesh.CoordinateSystemTypeEnum>(type, "coordinate_system_type");
            }
            ApplyPointOrCoordinates(replacement, originCreatedFrom, originSelection, origin, 1);
            ApplyPointOrCoordinates(replacement, pointOnXCreatedFrom, pointOnXSelection, pointOnX, 2);
            ApplyPointOrCoordinates(replacement, pointInXYCreatedFrom, pointInXYSelection, pointInXY, 3);
            ApplyNameVisible(replacement, nameVisible);
            ValidateDefinition(replacement);
            EnsureCommandsAvailable();
            ModelGateway.ReplaceModelCoordinateSystem(item.Name, replacement);
        }

        public void Duplicate(string[] names)
        {
            // Duplicate, Remove, Hide and Show make no name checks of their own. After the command
            // check they pass the names straight to the gateway.
            EnsureCommandsAvailable();
            ModelGateway.DuplicateModelCoordinateSystems(names);
        }

        /// <summary>
        /// Applies a name visible value to a coordinate system, when one is given.
        /// </summary>
        /// <param name="coordinateSystem">The coordinate system to modify.</param>
        /// <param name="nameVisible">The new value, or None to keep the current one.</param>
        private static void ApplyNameVisible(CaeMesh.CoordinateSystem coordinateSystem, object nameVisible)
        {
            // Null keeps the current value, which is the default on a new item and the stored
            // value on a clone.
            if (nameVisible != null)
            {
                coordinateSystem.NameVisible = PythonValueConverter.ToBool(nameVisible, "name_visible");
            }
        }

        public void Remove(string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.RemoveModelCoordinateSystems(names);
        }

        public void Hide(string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.HideModelCoordinateSystems(names);
        }

        public void Show(string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.ShowModelCoordinateSystems(names);
        }

        public void Rename(CaeGlobals.NamedClass item, string newName)
        {
            // Because the current name is allowed, renaming an item to its own name passes the
            // clash check.
            ValidateCoordinateSystemName(newName, item.Name);
            EnsureCommandsAvailable();
            ModelGateway.RenameModelItem(item, newName, null);
        }

        private CaeMesh.CoordinateSystem Build(string name, string type, object origin, object pointOnX, object pointInXY)
        {
            // All three points are applied without a null check, unlike in Replace, because add
            // takes all three as required arguments.
            CaeMesh.CoordinateSystem coordinateSystem = new CaeMesh.CoordinateSystem(name, GetIsTwoDimensional());
            if (type != null)
            {
                coordinateSystem.Type = PythonValueConverter.ToEnum<CaeMesh.CoordinateSystemTypeEnum>(type, "coordinate_system_type");
            }
            ApplyCoordinates(coordinateSystem, origin, 1);
            ApplyCoordinates(coordinateSystem, pointOnX, 2);
            ApplyCoordinates(coordinateSystem, pointInXY, 3);
            return coordinateSystem;
        }

        /// <summary>
        /// Applies one selection defined point to a coordinate system, when one is
        /// given. A point that is not given keeps the default coordinates it carries,
        /// and a mode is no use without the selection its reference node is picked
        /// from.
        /// </summary>
        /// <param name="createdFrom">The orienting mode, or null to keep the current one.</param>
        /// <param name="selection">The selected reference node set, or null.</param>
        /// <param name="modeArgument">The argument that got the mode.</param>
        /// <param name="selectionArgument">The argument that got the selection.</param>
        /// <param name="apply">Stores the mode, the selection and the ids on the item.</param>
        private void ApplyPoint(
            string createdFrom,
            SelectionAPI selection,
            string modeArgument,
            string selectionArgument,
            Action<CaeMesh.CsPointCreatedFromEnum, SelectionCompilation> apply)
        {
            // When neither argument is given, the point is left as it is.
            if (createdFrom == null && selection == null)
            {
                return;
            }
            // Giving only one of the pair is an error.
            if (createdFrom == null || selection == null)
            {
                throw new PythonAPIException("The arguments '" + modeArgument + "' and '" + selectionArgument + "' must be given together.");
            }
            // The accepted modes are narrowed through the vocabulary entry for add_from_selections
            // and this argument. The lookup names add_from_selections even when the call comes
            // from ReplaceFromSelections.
            string[] narrowedModes = PythonEnumVocabulary.GetNarrowedValues(null, "add_from_selections", modeArgument);
            CaeMesh.CsPointCreatedFromEnum mode = PythonValueConverter.ToEnum<CaeMesh.CsPointCreatedFromEnum>(
                createdFrom,
                modeArgument,
                narrowedModes);
            // None is rejected here, because a point that has a selection must be computed from
            // it.
            if (mode == CaeMesh.CsPointCreatedFromEnum.None)
            {
                throw new PythonAPIException("The argument '" + modeArgument + "' must be OnPoint, BetweenTwoPoints or CircleCenter when a selection is given.");
            }
            // The selection is compiled as nodes, and its Ids count as the selected points.
            SelectionCompilation compilation = CompileModelSelection(selection, "nodes");
            // The number of selected points each mode needs.
            int required = mode == CaeMesh.CsPointCreatedFromEnum.OnPoint ? 1
                : mode == CaeMesh.CsPointCreatedFromEnum.BetweenTwoPoints ? 2
                : 3;
            // For example, BetweenTwoPoints with three selected nodes gives required = 2 and
            // throws "needs exactly 2 selected points, but 3 were given". Any mode other than
            // OnPoint and BetweenTwoPoints needs three points.
            if (compilation.Ids.Length != required)
            {
                throw new PythonAPIException("The mode " + mode + " needs exactly " + required + " selected points, but "
                    + compilation.Ids.Length + " were given.");
            }
            // Only a fully checked mode and compilation reach the callback that stores them.
            apply(mode, compilation);
        }

        /// <summary>
        /// Applies one defining point either by its mode, which computes it from a
        /// selection, or by its coordinates. Only one of the two may be given for a
        /// point, and a point given by neither keeps the default it carries.
        /// </summary>
        /// <param name="item">The coordinate system being built.</param>
        /// <param name="createdFrom">The orienting mode, or None.</param>
        /// <param name="selection">The selected reference node set, or None.</param>
        /// <param name="coordinates">The coordinates, or None when the point is made.</param>
        /// <param name="point">Which point, 1, 2 or 3.</param>
        private void ApplyPointOrCoordinates(
            CaeMesh.CoordinateSystem item,
            string createdFrom,
            SelectionAPI selection,
            object coordinates,
            int point)
        {
            // Coordinates given together with a mode or a selection throw an error. Coordinates
            // given alone are applied, and the selection path is skipped.
            if (coordinates != null)
            {
                if (createdFrom != null || selection != null)
                {
                    throw new PythonAPIException("A point must use either coordinates or a selection, not both.");
                }
                ApplyCoordinates(item, coordinates, point);
                return;
            }
            // With nothing given for this point, the item keeps what it already holds.
            if (createdFrom == null && selection == null)
            {
                return;
            }
            // Builds the argument names used in error messages. For example, point 2 gives
            // point_on_x_created_from and point_on_x_selection.
            string pointName = point == 1 ? "origin" : point == 2 ? "point_on_x" : "point_in_xy";
            ApplyPoint(
                createdFrom,
                selection,
                pointName + "_created_from",
                pointName + "_selection",
                delegate(CaeMesh.CsPointCreatedFromEnum mode, SelectionCompilation compilation)
                {
                    // The callback captures item and point and stores the mode, the compiled
                    // selection and its ids in the fields for that point. The point's X, Y and Z
                    // values are not changed here.
                    if (point == 1)
                    {
                        item.CenterCreatedFrom = mode;
                        item.CenterCreationData = compilation.Selection;
                        item.CenterCreationIds = compilation.Ids;
                    }
                    else if (point == 2)
                    {
                        item.PointXCreatedFrom = mode;
                        item.PointXCreationData = compilation.Selection;
                        item.PointXCreationIds = compilation.Ids;
                    }
                    else
                    {
                        item.PointXYCreatedFrom = mode;
                        item.PointXYCreationData = compilation.Selection;
                        item.PointXYCreationIds = compilation.Ids;
                    }
                });
        }

        private void ValidateDefinition(CaeMesh.CoordinateSystem item)
        {
            // The current mesh, which may be null, goes to the axis check along with the item.
            CoordinateSystemValidator.ValidateAxes(item, GetMeshOrNull());
        }

        private static void ApplyCoordinates(CaeMesh.CoordinateSystem coordinateSystem, object value, int point)
        {
            // Point 1 maps to origin, 2 to point_on_x and any other number to point_in_xy. The
            // name is used in error messages.
            string argumentName = point == 1 ? "origin" : point == 2 ? "point_on_x" : "point_in_xy";
            // Converts the value to exactly three equation strings, x, y and z, so equations[2] is
            // the z entry.
            CaeGlobals.EquationString[] equations = PythonValueConverter.ToEquationArray(value, argumentName, 3);
            // In a 2D model the z entry must evaluate to zero, so [1, 0, 0.5] throws while [1, 0,
            // 0] passes. The check runs before the point's mode or values change.
            if (coordinateSystem.TwoD && PythonModelArgumentCheck.Evaluate(coordinateSystem.Z1, equations[2], argumentName) != 0.0)
            {
                throw new PythonAPIException("The z value of the argument '" + argumentName + "' must be zero in a 2D model, which has no out of plane direction.");
            }
            if (point == 1)
            {
                // A point given by coordinates, and so neither selected nor computed.
                coordinateSystem.CenterCreatedFrom = CaeMesh.CsPointCreatedFromEnum.None;
                // Setting the mode to None records that the point is given by coordinates, which
                // get_construction reports as None. The three equations are then written into this
                // point's X, Y and Z values.
                PythonModelArgumentCheck.SetEquations(new[] { coordinateSystem.X1, coordinateSystem.Y1, coordinateSystem.Z1 }, equations, argumentName);
            }
            else if (point == 2)
            {
                // Does the same for the point on the X axis, and the else branch does it for the
                // point in the XY plane.
                coordinateSystem.PointXCreatedFrom = CaeMesh.CsPointCreatedFromEnum.None;
                PythonModelArgumentCheck.SetEquations(new[] { coordinateSystem.X2, coordinateSystem.Y2, coordinateSystem.Z2 }, equations, argumentName);
            }
            else
            {
                coordinateSystem.PointXYCreatedFrom = CaeMesh.CsPointCreatedFromEnum.None;
                PythonModelArgumentCheck.SetEquations(new[] { coordinateSystem.X3, coordinateSystem.Y3, coordinateSystem.Z3 }, equations, argumentName);
            }
        }
    }
}
