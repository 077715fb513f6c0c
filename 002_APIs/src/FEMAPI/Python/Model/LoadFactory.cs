/*
 * Copies the arguments of a Python add_* or replace_* call for one load type onto a load, one
 * static method per type. An argument of null means "not given" and leaves its setting unchanged.
 * Each given value is converted to an EquationString and stored through PythonModelArgumentCheck.
 * Values with a range are evaluated against their container and refused before anything is stored.
 * In a model with TwoD set, the out-of-plane components go through
 * GivenEquationValue.RefuseOutOfPlaneValue. The methods read the load's DistributionName, TwoD,
 * Axisymmetric, Type and AutoComputeDirection as they stand when called, so these must be set
 * beforehand. A throw partway through leaves the settings already stored on the load that was
 * passed in.
 */
using System;
using CaeGlobals;
using CaeModel;
using CaeResults;

namespace APIs.Python.Model
{
    /// <summary>
    /// Turns the arguments of a Load.add_* / Load.replace_* method of the Python API into the settings of a load.
    /// An argument that is not given leaves the setting it is made of as it is, which is why a load is cloned from an
    /// existing one for the replace_* methods.
    /// Every given value is converted here: the C# API takes equation strings as-is, so an unchecked value would
    /// become part of the model file.
    /// </summary>
    internal static class LoadFactory
    {
        // Concentrated loads

        public static void ApplyConcentratedForce(CLoad load, object f1, object f2, object f3)
        {
            // f1 and f2 lie in the plane. Only f3 goes through the out-of-plane check when the
            // load is TwoD.
            SetEquation(load.F1, f1, "f1");
            SetEquation(load.F2, f2, "f2");
            SetInPlaneEquation(load, load.F3, f3, "f3");
        }

        public static void ApplyMoment(MomentLoad load, object m1, object m2, object m3)
        {
            // Here the first two components take the out-of-plane check and m3 does not, the
            // reverse of the force components.
            SetInPlaneEquation(load, load.M1, m1, "m1");
            SetInPlaneEquation(load, load.M2, m2, "m2");
            SetEquation(load.M3, m3, "m3");
        }

        // Distributed loads

        public static void ApplyPressure(DLoad load, object magnitude)
        {
            SetEquation(load.Magnitude, magnitude, "magnitude");
        }

        public static void ApplyHydrostaticPressure(HydrostaticPressure load, object firstPoint, object secondPoint,
                                                    object direction, object firstPointPressure, object secondPointPressure,
                                                    object cutoff)
        {
            if (firstPoint != null)
            {
                // The whole vector is converted first, and its third component is checked on its
                // own. Only then are all three components stored together, so an out-of-plane
                // refusal stores none of them.
                EquationString[] values = ToVector(firstPoint, "first_point");
                RefuseOutOfPlaneComponent(load, load.Z1, values[2], "first_point");
                PythonModelArgumentCheck.SetEquations(new EquationContainer[] { load.X1, load.Y1, load.Z1 },
                                                      values, "first_point");
            }
            if (secondPoint != null)
            {
                EquationString[] values = ToVector(secondPoint, "second_point");
                RefuseOutOfPlaneComponent(load, load.Z2, values[2], "second_point");
                PythonModelArgumentCheck.SetEquations(new EquationContainer[] { load.X2, load.Y2, load.Z2 },
                                                      values, "second_point");
            }
            if (direction != null)
            {
                EquationString[] values = ToVector(direction, "direction");
                RefuseOutOfPlaneComponent(load, load.N3, values[2], "direction");
                PythonModelArgumentCheck.SetEquations(new EquationContainer[] { load.N1, load.N2, load.N3 },
                                                      values, "direction");
                // The check runs on the containers after they are stored, so a direction of [0, 0,
                // 0] is refused after it has been written to the load.
                PythonModelArgumentCheck.CheckNonZeroDirection(new EquationContainer[] { load.N1, load.N2, load.N3 },
                                                               "direction");
            }
            SetEquation(load.FirstPointPressure, firstPointPressure, "first_point_pressure");
            SetEquation(load.SecondPointPressure, secondPointPressure, "second_point_pressure");
            // The cutoff must be a string, and is converted by name to the enum.
            if (cutoff != null)
                load.HydrostaticPressureCutoff = PythonValueConverter.ToEnum<HydrostaticPressureCutoffEnum>(
                                                     AsString(cutoff, "cutoff"), "cutoff");
        }

        public static void ApplyImportedPressure(ImportedPressure load, object pressureTime, object pressureVariableName,
                                                 object interpolatorType, object magnitudeFactor, object geometryScaleFactor)
        {
            if (pressureTime != null)
                load.PressureTime = AsString(pressureTime, "pressure_time");
            if (pressureVariableName != null)
                load.PressureVariableName = AsString(pressureVariableName, "pressure_variable_name");
            // The check runs after both possible updates. A replace that gives only pressure_time
            // still passes when the load already has a variable name. Missing either value,
            // whether now or before, throws before the interpolator or factors are touched. The
            // file name is not set here.
            if (load.PressureTime == null || load.PressureVariableName == null)
                throw new PythonAPIException("An imported pressure needs both 'pressure_time' and 'pressure_variable_name'.");
            if (interpolatorType != null)
                load.InterpolatorType = PythonValueConverter.ToEnum<InterpolatorEnum>(
                                            AsString(interpolatorType, "interpolator_type"), "interpolator_type");
            SetEquation(load.MagnitudeFactor, magnitudeFactor, "magnitude_factor");
            SetEquation(load.GeometryScaleFactor, geometryScaleFactor, "geometry_scale_factor");
        }

        public static void ApplySurfaceTraction(STLoad load, object f1, object f2, object f3,
                                                object p1, object p2, object p3)
        {
            // A surface traction takes a force without a distribution and a force per area with one.
            bool usesForce = PythonNameComparer.AreSame(load.DistributionName, "Constant");
            // With a constant distribution the force-per-area arguments are the forbidden ones;
            // otherwise the force arguments are. FirstGiven reports the first forbidden one given,
            // in order of its arguments.
            string forceGiven = usesForce ? FirstGiven(p1, "p1", p2, "p2", p3, "p3")
                                          : FirstGiven(f1, "f1", f2, "f2", f3, "f3");
            // Example: with the distribution "Constant" and p2 given, forceGiven is "p2" and this
            // throws. With a named distribution and f1 given, forceGiven is "f1" and the next
            // check throws instead.
            if (forceGiven != null && usesForce)
                throw new PythonAPIException("The argument '" + forceGiven + "' is a force per area, which a surface traction "
                                           + "takes only with a distribution. Give the force in 'f1', 'f2' and 'f3', or a "
                                           + "'distribution_name'.");
            if (forceGiven != null)
                throw new PythonAPIException("The argument '" + forceGiven + "' is a force, which a surface traction with the "
                                           + "distribution '" + load.DistributionName + "' does not use. Give the force per "
                                           + "area in 'p1', 'p2' and 'p3'.");
            // All six setters run, but the forbidden set is known to be null at this point, so
            // only the allowed set is stored.
            SetEquation(load.F1, f1, "f1");
            SetEquation(load.F2, f2, "f2");
            SetInPlaneEquation(load, load.F3, f3, "f3");
            SetEquation(load.P1, p1, "p1");
            SetEquation(load.P2, p2, "p2");
            SetInPlaneEquation(load, load.P3, p3, "p3");
        }

        public static void ApplyShellEdgeLoad(ShellEdgeLoad load, object magnitude)
        {
            SetEquation(load.Magnitude, magnitude, "magnitude");
        }

        // Body loads

        public static void ApplyGravity(GravityLoad load, object f1, object f2, object f3)
        {
            SetEquation(load.F1, f1, "f1");
            SetEquation(load.F2, f2, "f2");
            SetInPlaneEquation(load, load.F3, f3, "f3");
        }

        public static void ApplyCentrifugal(CentrifLoad load, object axisPoint, object axisDirection, object rotationalSpeed)
        {
            if (axisPoint != null)
            {
                EquationString[] values = ToVector(axisPoint, "axis_point");
                // In an axisymmetric model the axis point must evaluate to exactly [0, 0, 0]. The
                // test compares each component with an exact equality.
                if (load.Axisymmetric)
                    RefuseAxisymmetricAxis(load.X, values, new double[] { 0, 0, 0 }, "axis_point");
                PythonModelArgumentCheck.SetEquations(new EquationContainer[] { load.X, load.Y, load.Z },
                                                      values, "axis_point");
            }
            if (axisDirection != null)
            {
                EquationString[] values = ToVector(axisDirection, "axis_direction");
                if (load.Axisymmetric)
                    RefuseAxisymmetricAxis(load.N1, values, new double[] { 0, 1, 0 }, "axis_direction");
                PythonModelArgumentCheck.SetEquations(new EquationContainer[] { load.N1, load.N2, load.N3 },
                                                      values, "axis_direction");
                PythonModelArgumentCheck.CheckNonZeroDirection(new EquationContainer[] { load.N1, load.N2, load.N3 },
                                                               "axis_direction");
            }
            if (rotationalSpeed != null)
            {
                EquationString value = PythonValueConverter.ToEquationString(rotationalSpeed, "rotational_speed");
                // The speed is evaluated before it is stored, so a negative value leaves the old
                // one in place. Zero is accepted.
                if (GivenEquationValue.Evaluate(load.RotationalSpeed, value, "rotational_speed") < 0)
                    throw new PythonAPIException("The argument 'rotational_speed' must not be negative.");
                PythonModelArgumentCheck.SetEquation(load.RotationalSpeed, value, "rotational_speed");
            }
        }

        // Pre-tension

        public static void ApplyPreTension(PreTensionLoad load, object magnitude, object direction,
                                           object tensionType, object autoDirection)
        {
            if (tensionType != null)
            {
                PreTensionLoadType type = PythonValueConverter.ToEnum<PreTensionLoadType>(AsString(tensionType, "tension_type"),
                                                                                          "tension_type");
                // Force and displacement magnitudes are kept in different containers, so a type
                // change without a magnitude would leave the new container holding an unrelated
                // value. Example: going from Force to Displacement with magnitude left out throws.
                if (type != load.Type && magnitude == null)
                    throw new PythonAPIException("The argument 'magnitude' must be given when 'tension_type' changes the "
                                               + "pre-tension from " + load.Type.ToString() + " to " + type.ToString() + ".");
                // The type is set before the magnitude, so the branch below writes the magnitude
                // into the container of the new type.
                load.Type = type;
            }
            if (magnitude != null)
            {
                if (load.Type == PreTensionLoadType.Displacement)
                    SetEquation(load.DisplacementMagnitude, magnitude, "magnitude");
                else
                    SetEquation(load.ForceMagnitude, magnitude, "magnitude");
            }
            // True only when auto_direction is given and converts to True; a missing argument
            // counts as False here but is told apart below.
            bool autoCompute = autoDirection != null && PythonValueConverter.ToBool(autoDirection, "auto_direction");
            if (autoCompute && direction != null)
                throw new PythonAPIException("The arguments 'direction' and 'auto_direction' cannot be combined.");
            if (direction != null)
            {
                EquationString[] values = ToVector(direction, "direction");
                RefuseOutOfPlaneComponent(load, load.Z, values[2], "direction");
                // Giving a direction switches the surface normal off, so auto_direction=False is
                // not also needed.
                load.AutoComputeDirection = false;
                PythonModelArgumentCheck.SetEquations(new EquationContainer[] { load.X, load.Y, load.Z },
                                                      values, "direction");
                PythonModelArgumentCheck.CheckNonZeroDirection(new EquationContainer[] { load.X, load.Y, load.Z },
                                                               "direction");
            }
            else if (autoDirection != null)
            {
                // auto_direction=False alone is refused while the normal is in use, since there
                // would be no direction to use. It is accepted when the load already has its own
                // direction, and True simply switches the normal on.
                if (!autoCompute && load.AutoComputeDirection)
                    throw new PythonAPIException("The argument 'direction' must be given to stop using the surface normal.");
                load.AutoComputeDirection = autoCompute;
            }
        }

        // Heat transfer

        public static void ApplyConcentratedFlux(CFlux load, object magnitude, object addFlux)
        {
            SetEquation(load.Magnitude, magnitude, "magnitude");
            // add_flux is converted to a bool only when given; otherwise the existing flag stays.
            if (addFlux != null)
                load.AddFlux = PythonValueConverter.ToBool(addFlux, "add_flux");
        }

        public static void ApplySurfaceFlux(DFlux load, object magnitude)
        {
            SetEquation(load.Magnitude, magnitude, "magnitude");
        }

        public static void ApplyBodyFlux(BodyFlux load, object magnitude)
        {
            SetEquation(load.Magnitude, magnitude, "magnitude");
        }

        public static void ApplyFilmHeatTransfer(FilmHeatTransfer load, object sinkTemperature, object filmCoefficient)
        {
            SetEquation(load.SinkTemperature, sinkTemperature, "sink_temperature");
            SetEquation(load.FilmCoefficient, filmCoefficient, "film_coefficient");
        }

        public static void ApplyRadiationHeatTransfer(RadiationHeatTransfer load, object sinkTemperature,
                                                      object emissivity, object cavityRadiation)
        {
            SetEquation(load.SinkTemperature, sinkTemperature, "sink_temperature");
            if (emissivity != null)
            {
                EquationString value = PythonValueConverter.ToEquationString(emissivity, "emissivity");
                double emissivityValue = GivenEquationValue.Evaluate(load.Emissivity, value, "emissivity");
                // Written as negated comparisons so that a NaN result also fails. Example: 1.2
                // throws, while 0 and 1 are accepted.
                if (!(emissivityValue >= 0) || !(emissivityValue <= 1))
                    throw new PythonAPIException("The argument 'emissivity' must be between 0 and 1.");
                PythonModelArgumentCheck.SetEquation(load.Emissivity, value, "emissivity");
            }
            if (cavityRadiation != null)
                load.CavityRadiation = PythonValueConverter.ToBool(cavityRadiation, "cavity_radiation");
        }

        private static void SetEquation(EquationContainer container, object value, string argumentName)
        {
            // A missing argument leaves the container as it is.
            if (value == null)
                return;
            PythonModelArgumentCheck.SetEquation(container, value, argumentName);
        }

        private static void SetInPlaneEquation(Load load, EquationContainer container, object value, string argumentName)
        {
            if (value == null)
                return;
            // The value is converted before the out-of-plane check, so the check sees the same
            // expression that is stored afterwards.
            EquationString expression = PythonValueConverter.ToEquationString(value, argumentName);
            if (load.TwoD)
                GivenEquationValue.RefuseOutOfPlaneValue(container, expression, argumentName, "The argument '" + argumentName + "'");
            PythonModelArgumentCheck.SetEquation(container, expression, argumentName);
        }

        private static void RefuseOutOfPlaneComponent(Load load, EquationContainer container, EquationString equation, string argumentName)
        {
            // In a three-dimensional model every component is allowed.
            if (!load.TwoD)
                return;
            GivenEquationValue.RefuseOutOfPlaneValue(container, equation, argumentName,
                                                     "The third component of '" + argumentName + "'");
        }

        /// <summary>
        /// An axisymmetric model turns about its y axis, so a point or a direction off that axis is refused.
        /// </summary>
        private static void RefuseAxisymmetricAxis(EquationContainer container, EquationString[] values,
                                                   double[] axis, string argumentName)
        {
            for (int i = 0; i < values.Length; i++)
            {
                // Each component is evaluated against the container passed in, the first
                // component's, and compared with the expected axis value using exact equality.
                if (GivenEquationValue.Evaluate(container, values[i], argumentName) != axis[i])
                    throw new PythonAPIException("An axisymmetric model turns about its y axis, so the argument '" + argumentName
                                               + "' must be [" + axis[0].ToString() + ", " + axis[1].ToString() + ", " + axis[2].ToString()
                                               + "] or be left out.");
            }
        }

        /// <summary>
        /// Returns the name of the first argument that is not null, checked in the order given, or
        /// null when none is given.
        /// </summary>
        private static string FirstGiven(object value1, string name1, object value2, string name2, object value3, string name3)
        {
            if (value1 != null)
                return name1;
            if (value2 != null)
                return name2;
            if (value3 != null)
                return name3;
            return null;
        }

        private static EquationString[] ToVector(object value, string argumentName)
        {
            // Asks the converter for exactly three components, so the callers can index values[2].
            return PythonValueConverter.ToEquationArray(value, argumentName, 3);
        }

        private static string AsString(object value, string argumentName)
        {
            string text = value as string;
            // A null value is not a string either, so it throws too; the callers test for null
            // before calling.
            if (!(value is string))
                throw new PythonAPIException("The argument '" + argumentName + "' must be a string.");
            return text;
        }
    }
}
