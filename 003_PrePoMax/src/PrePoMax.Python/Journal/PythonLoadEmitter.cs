/*
 * Writes one journal line that adds or replaces a load in a step's "loads" collection. Emit
 * resolves the region and gathers the common arguments. AddTypeArguments appends the arguments for
 * the load's own type and returns the method-name suffix that follows the verb. The amplitude,
 * coordinate system, phase and color come after, and then the call, the item state and the command
 * count are written in that order. As with other step items, add mode leaves out default values,
 * while replace mode writes more of them explicitly.
 */
using System;
using System.Collections.Generic;

namespace PrePoMax.Python.Journal
{
    public static class PythonLoadEmitter
    {
        /// <summary>
        /// Collection paths handed to KeptReference for the named amplitude and distribution
        /// references.
        /// </summary>
        private const string Amplitudes = "pmx.model.amplitudes";
        private const string Distributions = "pmx.model.distributions";

        public static void Add(PythonJournalWriter writer, string stepName, CaeModel.Load load)
        {
            Emit(writer, stepName, "add", null, load);
        }

        public static void Replace(PythonJournalWriter writer, string stepName,
                                   string oldName, CaeModel.Load load)
        {
            Emit(writer, stepName, "replace", oldName, load);
        }

        // ------------------------------------------------------------------

        private static void Emit(PythonJournalWriter writer, string stepName, string verb,
                                 string oldName, CaeModel.Load load)
        {
            // Loads live under the named step, for example the loads collection of
            // pmx.model.steps["Step-1"].
            string collection = PythonStepItemEmitter.GetCollection(stepName, "loads");

            // Gravity, centrifugal and body flux loads get an extra check on their creation data
            // before anything is written. The label names the load for the message.
            if ((load is CaeModel.GravityLoad) || (load is CaeModel.CentrifLoad) || (load is CaeModel.BodyFlux))
            {
                PythonRegionEmitter.RefuseSelectionOtherThanParts(load.CreationData, "the region of the load '" + load.Name + "'");
            }

            bool replace = oldName != null;

            string region = PythonRegionEmitter.EmitKept(writer, load.RegionName, load.RegionType,
                                                         load.CreationData, replace);

            List<string> arguments = new List<string>();
            // On replace, the old name comes first, followed by the new name.
            if (oldName != null)
            {
                arguments.Add(PythonValueFormatter.Text(oldName));
            }
            arguments.Add(PythonValueFormatter.Text(load.Name));
            PythonJournalWriter.AddPositional(arguments, "region", region);

            // The suffix comes from the load type, so "add" with a CLoad becomes
            // add_concentrated_force.
            string type = verb + "_" + AddTypeArguments(writer, arguments, load, replace);

            PythonStepItemEmitter.AddAmplitude(writer, arguments, load.AmplitudeName, replace);

            // Only concentrated forces and surface tractions accept a coordinate system.
            if ((load is CaeModel.CLoad) || (load is CaeModel.STLoad))
            {
                PythonStepItemEmitter.AddCoordinateSystem(writer, arguments, load.CoordinateSystemName, replace);
            }

            // Pre-tension loads never get a phase, even when the load is marked complex.
            PythonStepItemEmitter.AddPhase(arguments, load.Complex && !(load is CaeModel.PreTensionLoad), load.PhaseDeg);

            // Every load type is compared with the color of a default concentrated force.
            PythonStepItemEmitter.AddColor(arguments, load.Color, DefaultColor(), replace);

            // The state call follows the add or replace call, so it applies to the item just
            // written.
            writer.Statement(writer.Call(collection, type, arguments.ToArray()));
            PythonModelItemEmitter.EmitState(writer, collection, load);
            writer.CountEmittedCommand();
        }

        // ------------------------------------------------------------------

        private static string AddTypeArguments(PythonJournalWriter writer, List<string> arguments,
                                               CaeModel.Load load, bool replace)
        {
            // The type tests run in order and the first match wins, so a type that would also pass
            // a later is-test is handled by its earlier branch.
            if (load is CaeModel.CLoad)
            {
                CaeModel.CLoad clo = (CaeModel.CLoad)load;
                // Components that are null or NaN are skipped, so a force with only F3 set writes
                // just f3.
                AddComponent(arguments, "f1", clo.F1);
                AddComponent(arguments, "f2", clo.F2);
                AddComponent(arguments, "f3", clo.F3);
                return "concentrated_force";
            }

            if (load is CaeModel.MomentLoad)
            {
                CaeModel.MomentLoad mlo = (CaeModel.MomentLoad)load;
                AddComponent(arguments, "m1", mlo.M1);
                AddComponent(arguments, "m2", mlo.M2);
                AddComponent(arguments, "m3", mlo.M3);
                return "moment";
            }

            if (load is CaeModel.ImportedPressure)
            {
                CaeModel.ImportedPressure ipr = (CaeModel.ImportedPressure)load;
                // The file name, time and variable name are positional; the interpolator and the
                // two factors are keyword arguments.
                PythonJournalWriter.AddPositional(arguments, "file_name", PythonValueFormatter.Path(ipr.FileName));
                PythonJournalWriter.AddPositional(arguments, "pressure_time", PythonValueFormatter.Text(ipr.PressureTime));
                PythonJournalWriter.AddPositional(arguments, "pressure_variable_name", PythonValueFormatter.Text(ipr.PressureVariableName));
                arguments.Add("interpolator_type=" + PythonValueFormatter.Text(ipr.InterpolatorType.ToString()));
                arguments.Add("magnitude_factor=" + PythonValueFormatter.Equation(ipr.MagnitudeFactor));
                arguments.Add("geometry_scale_factor=" + PythonValueFormatter.Equation(ipr.GeometryScaleFactor));
                return "imported_pressure";
            }

            if (load is CaeModel.HydrostaticPressure)
            {
                CaeModel.HydrostaticPressure hydr = (CaeModel.HydrostaticPressure)load;
                arguments.Add("first_point=" + Point(hydr.X1, hydr.Y1, hydr.Z1));
                arguments.Add("second_point=" + Point(hydr.X2, hydr.Y2, hydr.Z2));
                arguments.Add("direction=" + Point(hydr.N1, hydr.N2, hydr.N3));
                arguments.Add("first_point_pressure=" + PythonValueFormatter.Equation(hydr.FirstPointPressure));
                arguments.Add("second_point_pressure=" + PythonValueFormatter.Equation(hydr.SecondPointPressure));
                // The cutoff enum is written as its member name in text form.
                arguments.Add("cutoff=" + PythonValueFormatter.Text(hydr.HydrostaticPressureCutoff.ToString()));
                return "hydrostatic_pressure";
            }

            if (load is CaeModel.DLoad)
            {
                CaeModel.DLoad dlo = (CaeModel.DLoad)load;
                // The magnitude is positional. The distribution is written only when KeptReference
                // returns a non-empty name.
                AddMagnitude(arguments, dlo.Magnitude);
                AddName(arguments, "distribution_name",
                        writer.KeptReference(Distributions, dlo.DistributionName, replace));
                return "pressure";
            }

            if (load is CaeModel.STLoad)
            {
                // A constant traction takes the f components, and any other takes the p components
                CaeModel.STLoad stl = (CaeModel.STLoad)load;
                // The name is compared exactly with "Constant", so a null distribution name takes
                // the p branch.
                if (stl.DistributionName == "Constant")
                {
                    AddComponent(arguments, "f1", stl.F1);
                    AddComponent(arguments, "f2", stl.F2);
                    AddComponent(arguments, "f3", stl.F3);
                }
                else
                {
                    AddComponent(arguments, "p1", stl.P1);
                    AddComponent(arguments, "p2", stl.P2);
                    AddComponent(arguments, "p3", stl.P3);
                }
                // Unlike the displacement boundary condition, a "Constant" distribution is written
                // here on add too, whenever KeptReference returns it.
                AddName(arguments, "distribution_name",
                        writer.KeptReference(Distributions, stl.DistributionName, replace));
                return "surface_traction";
            }

            if (load is CaeModel.ShellEdgeLoad)
            {
                CaeModel.ShellEdgeLoad sedl = (CaeModel.ShellEdgeLoad)load;
                // A shell edge load carries only its magnitude.
                AddMagnitude(arguments, sedl.Magnitude);
                return "shell_edge_load";
            }

            if (load is CaeModel.GravityLoad)
            {
                CaeModel.GravityLoad grav = (CaeModel.GravityLoad)load;
                // Gravity uses the same NaN-skipping components as a concentrated force.
                AddComponent(arguments, "f1", grav.F1);
                AddComponent(arguments, "f2", grav.F2);
                AddComponent(arguments, "f3", grav.F3);
                return "gravity";
            }

            if (load is CaeModel.CentrifLoad)
            {
                CaeModel.CentrifLoad cent = (CaeModel.CentrifLoad)load;
                // All three coordinates of the point and the direction are always written, without
                // NaN skipping.
                arguments.Add("axis_point=" + Point(cent.X, cent.Y, cent.Z));
                arguments.Add("axis_direction=" + Point(cent.N1, cent.N2, cent.N3));
                arguments.Add("rotational_speed=" + PythonValueFormatter.Equation(cent.RotationalSpeed));
                return "centrifugal";
            }

            if (load is CaeModel.PreTensionLoad)
            {
                CaeModel.PreTensionLoad plo = (CaeModel.PreTensionLoad)load;
                bool displacement = plo.Type == CaeModel.PreTensionLoadType.Displacement;
                // The pre-tension type picks which magnitude is written as the single magnitude
                // argument.
                AddMagnitude(arguments, displacement ? plo.DisplacementMagnitude : plo.ForceMagnitude);
                // An explicit direction is written whenever automatic direction is off.
                // auto_direction=True appears only on replace, so a new load relies on the API
                // default.
                if (!plo.AutoComputeDirection)
                {
                    arguments.Add("direction=" + Point(plo.X, plo.Y, plo.Z));
                }
                else if (replace)
                {
                    arguments.Add("auto_direction=True");
                }
                // The tension type is written even when it is the default.
                arguments.Add("tension_type=" + PythonValueFormatter.Text(plo.Type.ToString()));
                return "pre_tension";
            }

            if (load is CaeModel.CFlux)
            {
                CaeModel.CFlux cflu = (CaeModel.CFlux)load;
                AddMagnitude(arguments, cflu.Magnitude);
                // add_flux is written when true, and written as false only on replace.
                if (cflu.AddFlux)
                {
                    arguments.Add("add_flux=True");
                }
                else if (replace)
                {
                    arguments.Add("add_flux=False");
                }
                return "concentrated_flux";
            }

            if (load is CaeModel.DFlux)
            {
                CaeModel.DFlux dflu = (CaeModel.DFlux)load;
                AddMagnitude(arguments, dflu.Magnitude);
                return "surface_flux";
            }

            if (load is CaeModel.BodyFlux)
            {
                CaeModel.BodyFlux bflu = (CaeModel.BodyFlux)load;
                AddMagnitude(arguments, bflu.Magnitude);
                return "body_flux";
            }

            if (load is CaeModel.FilmHeatTransfer)
            {
                CaeModel.FilmHeatTransfer film = (CaeModel.FilmHeatTransfer)load;
                PythonJournalWriter.AddPositional(arguments, "sink_temperature",
                                                  PythonValueFormatter.Equation(film.SinkTemperature));
                PythonJournalWriter.AddPositional(arguments, "film_coefficient",
                                                  PythonValueFormatter.Equation(film.FilmCoefficient));
                AddName(arguments, "coefficient_amplitude_name",
                        writer.KeptReference(Amplitudes, film.CoefficientAmplitudeName, replace));
                return "film_heat_transfer";
            }

            if (load is CaeModel.RadiationHeatTransfer)
            {
                CaeModel.RadiationHeatTransfer rad = (CaeModel.RadiationHeatTransfer)load;
                PythonJournalWriter.AddPositional(arguments, "sink_temperature",
                                                  PythonValueFormatter.Equation(rad.SinkTemperature));
                PythonJournalWriter.AddPositional(arguments, "emissivity",
                                                  PythonValueFormatter.Equation(rad.Emissivity));
                // cavity_name is tied to cavity radiation, so a stored cavity name is not written
                // while cavity radiation is off.
                if (rad.CavityRadiation)
                {
                    arguments.Add("cavity_radiation=True");
                    AddName(arguments, "cavity_name", rad.CavityName);
                }
                else if (replace)
                {
                    arguments.Add("cavity_radiation=False");
                }
                // The emissivity amplitude is resolved against the amplitudes collection, not
                // against distributions.
                AddName(arguments, "emissivity_amplitude_name",
                        writer.KeptReference(Amplitudes, rad.EmissivityAmplitudeName, replace));
                return "radiation_heat_transfer";
            }

            if (load is CaeModel.ImportedSTLoad)
            {
                throw new NotSupportedException("an imported surface traction is a load of older versions, kept only " +
                                                "so that their files still open, and the API has no load that reads " +
                                                "a surface traction from a file");
            }

            // Any other load type fails here, before the call is written.
            throw new NotSupportedException("the load type " + load.GetType().Name + " has no API form");
        }

        private static void AddMagnitude(List<string> arguments, CaeGlobals.EquationContainer magnitude)
        {
            // The magnitude is always written as a positional argument, with no NaN check.
            PythonJournalWriter.AddPositional(arguments, "magnitude", PythonValueFormatter.Equation(magnitude));
        }

        private static void AddComponent(List<string> arguments, string name, CaeGlobals.EquationContainer value)
        {
            // A null or NaN component is the blank case and produces no argument.
            if (value == null || double.IsNaN(value.Value)) return;
            arguments.Add(name + "=" + PythonValueFormatter.Equation(value));
        }

        private static void AddName(List<string> arguments, string name, string value)
        {
            // Null or empty names are dropped, which is how unresolved references from
            // KeptReference end up absent.
            if (string.IsNullOrEmpty(value)) return;
            arguments.Add(name + "=" + PythonValueFormatter.Text(value));
        }

        private static string Point(CaeGlobals.EquationContainer x, CaeGlobals.EquationContainer y,
                                    CaeGlobals.EquationContainer z)
        {
            // For example, components 0, 0, 1 become a three-element list of the formatted
            // equations: [0, 0, 1].
            return "[" + PythonValueFormatter.Equation(x) + ", " + PythonValueFormatter.Equation(y) +
                   ", " + PythonValueFormatter.Equation(z) + "]";
        }

        private static System.Drawing.Color DefaultColor()
        {
            // A concentrated force with all-zero components is built on every call, only to read
            // the default color that a new load gets.
            return new CaeModel.CLoad("Default", null, CaeGlobals.RegionTypeEnum.Selection,
                                      0, 0, 0, false, false, 0, false).Color;
        }
    }
}
