/*
 * Checks load edits made from Python scripts and passes them on to the model gateway. LoadService
 * extends StepItemService<Load>: inherited helpers resolve steps and existing loads, while
 * GetItems tells the base class to use a step's Loads collection. ApplyCommonValues sets the
 * keywords shared by all load types on a load object. Add and Replace run the per-type definition
 * checks before the gateway sees the load. Every method that calls the gateway first calls
 * EnsureCommandsAvailable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using CaeGlobals;
using CaeModel;
using CaeResults;

namespace APIs.Python.Model
{
    internal class LoadService : StepItemService<Load>
    {
        /// <summary>
        /// Passes the fixed item name "load" to the base class, together with the shared resolvers
        /// and gateway.
        /// </summary>
        public LoadService(ModelResolver modelResolver, SelectionService selectionService, StepService stepService, IPythonModelGateway modelGateway,
            PythonFileNameResolver fileNameResolver)
            : base(modelResolver, selectionService, stepService, modelGateway, "load", fileNameResolver)
        {
        }


        public override string GetItemType(Load load)
        {
            // This is the same type name that the error messages in this class use.
            return LoadAPI.GetItemType(load);
        }

        /// <summary>
        /// Sets the keywords shared by every load type, so every
        /// constructor reads them in the same way. Only the given keywords are set, so
        /// an omitted one keeps its value instead of being reset to a default.
        /// </summary>
        public void ApplyCommonValues(Load load, object amplitudeName, object coordinateSystemName, object phaseDeg, object color)
        {
            if (amplitudeName != null)
            {
                // The keyword name is passed along so that a failed lookup can name the Python
                // argument that caused it.
                load.AmplitudeName = ResolveAmplitudeName(amplitudeName, "amplitude_name");
            }

            if (coordinateSystemName != null)
            {
                string newSystemName = ResolveCoordinateSystemName(coordinateSystemName);
                // Only a name other than "Global" is rejected. So passing "Global" explicitly is
                // accepted for any load type, even one that LoadAPI.TakesCoordinateSystem turns
                // down.
                if (newSystemName != "Global" && !LoadAPI.TakesCoordinateSystem(load))
                {
                    throw new PythonAPIException("The argument 'coordinate_system_name' applies only to a concentrated_force or a " +
                        "surface_traction load; the solver input applies a " + LoadAPI.GetItemType(load) + " load in the global " +
                        "coordinate system. Leave it out here.");
                }
                load.CoordinateSystemName = newSystemName;
            }

            if (phaseDeg != null)
            {
                // The complex check runs before the type check. A phase on a non-complex step
                // therefore reports the step problem, even when the load type could not take a
                // phase either.
                if (!load.Complex)
                {
                    throw new PythonAPIException("The argument 'phase_deg' applies only to a load of a steady_state_dynamics step, " +
                        "which is complex. Leave it out here.");
                }

                if (!LoadAPI.TakesPhase(load))
                {
                    throw new PythonAPIException("The argument 'phase_deg' does not apply to a " + LoadAPI.GetItemType(load) +
                        " load, which the solver input carries without a phase. Leave it out here.");
                }

                // The load's current PhaseDeg is handed to ToPhaseDeg together with the new value,
                // and SetEquation writes the result back into that same PhaseDeg object.
                PythonModelArgumentCheck.SetEquation(load.PhaseDeg, ToPhaseDeg(load.PhaseDeg, phaseDeg), "phase_deg");
            }

            if (color != null)
            {
                // The keyword name is again passed so that a bad colour value is reported against
                // 'color'.
                load.Color = PythonColorConverter.ToColor(color, "color");
            }
        }

        /// <summary>A new load is added to the given step, whose type must take it.</summary>
        public void Add(string stepName, Load load)
        {
            Step step = StepService.ResolveStep(stepName);
            // The step type is checked before the model dimension. A pre-tension load in a step
            // that does not support it gets the step error even in a 2D model.
            if (!step.IsLoadSupported(load))
            {
                throw new PythonAPIException("A " + LoadAPI.GetItemType(load) + " load is not supported by the step '" + stepName + "', " +
                    "which is a " + StepAPI.GetItemType(step) + " step.");
            }

            if (load is PreTensionLoad && GetIsTwoDimensional())
            {
                throw new PythonAPIException("A pre-tension load needs a three dimensional model.");
            }

            // The definition is checked before command availability, so a badly defined load
            // reports its own error first.
            EnsureDefined(load);
            EnsureCommandsAvailable();
            ModelGateway.AddLoad(stepName, load);
        }

        /// <summary>
        /// The load takes the place of the existing one in the step.
        /// </summary>
        public void Replace(string stepName, string oldName, Load load)
        {
            // The gateway receives the name stored in the step, not the caller's string. The new
            // name is validated against that stored name.
            string existingName = ResolveItem(stepName, oldName).Name;
            ValidateName(stepName, load.Name, existingName);

            EnsureDefined(load);
            EnsureCommandsAvailable();
            ModelGateway.ReplaceLoad(stepName, existingName, load);
        }

        public void Duplicate(string stepName, string[] names)
        {
            EnsureCommandsAvailable();
            // The names go straight to the gateway without ResolveItem, unlike in Propagate and
            // Replace.
            ModelGateway.DuplicateLoads(stepName, names);
        }

        public void Propagate(string stepName, string name)
        {
            // Resolving the item first means an unknown name fails here, before the gateway is
            // called.
            string existingName = ResolveItem(stepName, name).Name;
            EnsureCommandsAvailable();
            ModelGateway.PropagateLoad(stepName, existingName);
        }

        public void Remove(string stepName, string[] names)
        {
            EnsureCommandsAvailable();
            // As with Duplicate, any check of the names is left to the gateway.
            ModelGateway.RemoveLoads(stepName, names);
        }

        public void Hide(string stepName, string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.HideLoads(stepName, names);
        }

        public void Show(string stepName, string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.ShowLoads(stepName, names);
        }

        protected override OrderedDictionary<string, Load> GetItems(Step step)
        {
            // The base class gets the step's load collection from this override.
            return step.Loads;
        }

        // Loads which the solver rejects once submitted are caught here, so the error is
        // raised where the mistake was made.
        private static void EnsureDefined(Load load)
        {
            // A null result means no problem was found.
            string definitionError = GetDefinitionError(load);
            if (definitionError != null)
            {
                throw new PythonAPIException(definitionError);
            }
        }

        /// <summary>
        /// Returns the first problem found, or null. Each branch matches one load type, and a type
        /// not listed here is always accepted.
        /// </summary>
        private static string GetDefinitionError(Load load)
        {
            if (load is CLoad cLoad && cLoad.Magnitude.Value == 0)
            {
                return "At least one force component must not be equal to 0. Give a nonzero 'f1', 'f2' or 'f3'.";
            }

            if (load is MomentLoad momentLoad && momentLoad.Magnitude.Value == 0)
            {
                return "At least one moment component must not be equal to 0. Give a nonzero 'm1', 'm2' or 'm3'.";
            }

            if (load is DLoad dLoad && dLoad.Magnitude.Value == 0)
            {
                return "The pressure load magnitude must not be equal to 0. Give a nonzero 'magnitude'.";
            }

            if (load is HydrostaticPressure hydrostaticPressure)
            {
                return GetHydrostaticPressureError(hydrostaticPressure);
            }

            if (load is ImportedPressure importedPressure)
            {
                return GetImportedPressureError(importedPressure);
            }

            if (load is STLoad stLoad)
            {
                return GetSurfaceTractionError(stLoad);
            }

            if (load is ShellEdgeLoad shellEdgeLoad && shellEdgeLoad.Magnitude.Value == 0)
            {
                return "The shell edge load magnitude must not be equal to 0. Give a nonzero 'magnitude'.";
            }

            if (load is GravityLoad gravityLoad && gravityLoad.Magnitude.Value == 0)
            {
                return "At least one gravity load component must not be equal to 0. Give a nonzero 'f1', 'f2' or 'f3'.";
            }

            if (load is CentrifLoad centrifLoad)
            {
                // The axis is rejected only when all three components are zero, for example (0, 0,
                // 0). An axis of (0, 0, 1) passes.
                if (centrifLoad.N1.Value == 0 && centrifLoad.N2.Value == 0 && centrifLoad.N3.Value == 0)
                {
                    return "At least one axis direction component must not be equal to 0. Give a nonzero 'axis_direction'.";
                }

                // If this check and the axis check both pass, the method falls through to the
                // later branches and then returns null.
                if (centrifLoad.RotationalSpeed2 == 0)
                {
                    return "Rotational speed must not be equal to 0. Give a nonzero 'rotational_speed'.";
                }
            }

            if (load is PreTensionLoad preTensionLoad)
            {
                // The direction components matter only when the direction is not computed
                // automatically.
                if (!preTensionLoad.AutoComputeDirection && preTensionLoad.X.Value == 0 && preTensionLoad.Y.Value == 0 && preTensionLoad.Z.Value == 0)
                {
                    return "At least one pre-tension direction component must not be equal to 0. Give a nonzero 'direction'.";
                }

                // The magnitude is checked only for the Force type. Other pre-tension types pass
                // with any magnitude.
                if (preTensionLoad.Type == PreTensionLoadType.Force && preTensionLoad.GetMagnitudeValue() == 0)
                {
                    return "Pre-tension magnitude must not be equal to 0. Give a nonzero 'magnitude'.";
                }
            }

            return null;
        }

        private static string GetHydrostaticPressureError(HydrostaticPressure load)
        {
            // IsProperlyDefined supplies the reason. The lines below only append a hint about
            // which keyword to change.
            if (load.IsProperlyDefined(out string reason))
            {
                return null;
            }

            // A zero direction is blamed first. Any other failure is taken to concern the two
            // points.
            if (load.N1.Value == 0 && load.N2.Value == 0 && load.N3.Value == 0)
            {
                return reason + " Give a nonzero 'direction'.";
            }

            return reason + " Give a 'first_point' and a 'second_point' that lie apart along the 'direction'.";
        }

        private static string GetImportedPressureError(ImportedPressure load)
        {
            if (load.IsProperlyDefined(out string reason))
            {
                return null;
            }

            // The file is read only when the load is not properly defined, to build the hint. Each
            // time maps to its scalar field names.
            var scalarVariables = OpenFoamFileReader.GetTimeResultScalarVariableNames(load.FileName);
            // An empty result means no time results were found in the given file.
            if (scalarVariables.Count == 0)
            {
                return reason + " Give in 'file_name' the .foam file of an OpenFOAM case whose time folders hold the results.";
            }

            // If the time is not one of the keys, the message lists all the times the file holds.
            if (!scalarVariables.TryGetValue(load.PressureTime, out var allScalarVariables))
            {
                return reason + " Give in 'pressure_time' one of the times of the case: " + String.Join(", ", scalarVariables.Keys) + ".";
            }

            // The time exists but has no scalar fields, so no field name could help.
            if (allScalarVariables.Length == 0)
            {
                return reason + " The time " + load.PressureTime + " holds no scalar field, so give another 'pressure_time'.";
            }

            // By this point the file and time are usable, so the hint lists the fields that the
            // time holds.
            return reason + " Give in 'pressure_variable_name' one of the scalar fields of time " + load.PressureTime + ": " + String.Join(", ", allScalarVariables) + ".";
        }

        private static string GetSurfaceTractionError(STLoad load)
        {
            // A uniform traction takes the f keyword, any other distribution the p keyword.
            bool isConstant = PythonNameComparer.AreSame(load.DistributionName, "Constant");
            // Example: a "Constant" distribution with f1 = f2 = f3 = 0 gets the f-keyword message.
            // Any other distribution is checked on PMagnitude and names p1 to p3 instead.
            if (isConstant && load.FMagnitude.Value == 0)
            {
                return "At least one surface traction load component must not be equal to 0. Give a nonzero 'f1', 'f2' or 'f3'.";
            }

            if (!isConstant && load.PMagnitude.Value == 0)
            {
                return "At least one surface traction load component must not be equal to 0. Give a nonzero 'p1', 'p2' or 'p3'.";
            }

            // Null means the traction has a nonzero magnitude for its distribution.
            return null;
        }
    }
}
