using CaeGlobals;
using CaeMesh;
using CaeModel;
using System;

namespace APIs.Python.Model
{
    /// <summary>
    /// Provides internal helper operations for the pmx.create step factories.
    /// </summary>
    internal static class StepFactory
    {
        /// <summary>
        /// Applies common step values that were supplied by a Python wrapper.
        /// </summary>
        /// <param name="step">
        /// The step to update.
        /// </param>
        /// <param name="values">
        /// The values to apply.
        /// </param>
        public static void ApplyCommonValues(
            Step step,
            StepCommonValues values)
        {
            // A null values object means no common argument was given, and the step keeps every
            // stored value.
            if (values == null)
            {
                return;
            }

            if (values.IncrementationType != null)
            {
                // AsString runs before the enum parse, so a value that is not a string is refused
                // as "must be a string" and not as an unknown name.
                IncrementationTypeEnum incrementationType =
                    PythonValueConverter.ToEnum<IncrementationTypeEnum>(
                        AsString(
                            values.IncrementationType,
                            "incrementation_type"),
                        "incrementation_type");
                // A modal dynamics step fixes the incrementation type to
                // Automatic, and a step that is not a static step keeps
                // Default.
                EnsureUsedOrKept(
                    step,
                    incrementationType,
                    step.IncrementationType,
                    GetFixedIncrementationType(step),
                    "incrementation_type");
                // This is assigned only after the check, so a refused value is never stored. The
                // max_increments check below reads this field.
                step.IncrementationType = incrementationType;
            }
            if (values.Nlgeom != null)
            {
                bool nlgeom = PythonValueConverter.ToBool(
                    values.Nlgeom,
                    "nlgeom");
                // A step that does not use it still accepts false.
                EnsureUsedOrKept(
                    step,
                    nlgeom,
                    step.Nlgeom,
                    false,
                    "nlgeom");
                // Both checks are skipped when the stored or fixed value is given. So nlgeom=False
                // is accepted on a heat transfer step, because the fixed value passed is false.
                step.Nlgeom = nlgeom;
            }
            // Incrementation type is applied first, so incrementation_type='Automatic' given
            // together with max_increments is judged against the new type. Unlike the others, this
            // check has no equality exemption: a given max_increments is refused on a step that
            // does not use it, even when it equals the stored value.
            EnsureUsed(step, values.MaxIncrements, "max_increments");
            if (values.MaxIncrements != null)
            {
                // The value must be at least 1, so 0 is refused.
                step.MaxIncrements = ToIntAtLeast(
                    values.MaxIncrements,
                    "max_increments",
                    1);
            }
            if (values.SolverType != null)
            {
                SolverTypeEnum solverType =
                    PythonValueConverter.ToEnum<SolverTypeEnum>(
                        AsString(
                            values.SolverType,
                            "solver_type"),
                        "solver_type");
                // A complex frequency step does not use a solver type.
                EnsureUsedOrKept(
                    step,
                    solverType,
                    step.SolverType,
                    null,
                    "solver_type");
                step.SolverType = solverType;
            }
            if (values.OutputFrequency != null)
            {
                // A NaN gives int.MinValue, which marks the value as unset. Otherwise 0 or more is
                // required.
                int outputFrequency = ToIntAtLeastOrUnset(
                    values.OutputFrequency,
                    "output_frequency",
                    0);
                // The fixed value is null here, so only a value equal to the stored one skips the
                // use check.
                EnsureUsedOrKept(
                    step,
                    outputFrequency,
                    step.OutputFrequency,
                    null,
                    "output_frequency");
                step.OutputFrequency = outputFrequency;
            }
            if (values.RunAnalysis != null)
            {
                bool runAnalysis = PythonValueConverter.ToBool(
                    values.RunAnalysis,
                    "run_analysis");
                EnsureUsedOrKept(
                    step,
                    runAnalysis,
                    step.RunAnalysis,
                    null,
                    "run_analysis");
                step.RunAnalysis = runAnalysis;
            }
            if (values.Perturbation != null)
            {
                bool perturbation = PythonValueConverter.ToBool(
                    values.Perturbation,
                    "perturbation");
                EnsureUsedOrKept(
                    step,
                    perturbation,
                    step.Perturbation,
                    null,
                    "perturbation");
                // The use check alone would let perturbation=True through on any step that uses
                // the argument. This second check refuses it on step types without support. False
                // is never refused here.
                if (perturbation && !step.IsPerturbationSupported())
                {
                    throw new PythonAPIException(
                        "The step type " + step.GetType().Name +
                        " does not support a perturbation step.");
                }
                step.Perturbation = perturbation;
            }
        }

        /// <summary>
        /// Applies Static step values.
        /// </summary>
        /// <param name="step">
        /// The step to update.
        /// </param>
        /// <param name="timePeriod">
        /// The time period wrapper value or null.
        /// </param>
        /// <param name="initialTimeIncrement">
        /// The initial time increment wrapper value or null.
        /// </param>
        /// <param name="minTimeIncrement">
        /// The minimum time increment wrapper value or null.
        /// </param>
        /// <param name="maxTimeIncrement">
        /// The maximum time increment wrapper value or null.
        /// </param>
        /// <param name="replace">
        /// Whether the values fully replace an existing step.
        /// </param>
        public static void ApplyStaticValues(
            StaticStep step,
            object timePeriod,
            object initialTimeIncrement,
            object minTimeIncrement,
            object maxTimeIncrement,
            bool replace)
        {
            // Every use check and range check in this method runs before the first assignment. A
            // refused call therefore leaves the step unchanged.
            EnsureUsed(step, timePeriod, "time_period");
            EnsureUsed(
                step,
                initialTimeIncrement,
                "initial_time_increment");
            EnsureUsed(step, minTimeIncrement, "min_time_increment");
            EnsureUsed(step, maxTimeIncrement, "max_time_increment");
            // An omitted value falls back to the stored one. The cross checks below then compare a
            // given value against what the step already holds.
            double timePeriodValue = (timePeriod == null)
                ? step.TimePeriod
                : ToPositiveDouble(timePeriod, "time_period");
            double initialValue = (initialTimeIncrement == null)
                ? step.InitialTimeIncrement
                : ToPositiveDouble(
                    initialTimeIncrement,
                    "initial_time_increment");
            double minimumValue = (minTimeIncrement == null)
                ? step.MinTimeIncrement
                : ToPositiveDouble(minTimeIncrement, "min_time_increment");
            double maximumValue = (maxTimeIncrement == null)
                ? step.MaxTimeIncrement
                : ToPositiveDouble(maxTimeIncrement, "max_time_increment");
            // Use is worked out again here. This keeps the stored value of an unused field from
            // taking part in a comparison.
            bool timePeriodUsed = GetUnusedValueReason(
                step,
                "time_period") == null;
            bool initialUsed = GetUnusedValueReason(
                step,
                "initial_time_increment") == null;
            bool minimumUsed = GetUnusedValueReason(
                step,
                "min_time_increment") == null;
            // The initial increment is compared only when it is given, or on replace. Example:
            // time_period=0.5 alone with a stored initial increment of 1.0 is refused only when
            // replace is true.
            if (timePeriodUsed && initialUsed &&
                (replace || initialTimeIncrement != null) &&
                initialValue > timePeriodValue)
            {
                throw new PythonAPIException(
                    "The initial time increment " + initialValue.ToString() +
                    " exceeds the time period " + timePeriodValue.ToString() +
                    ". Give a smaller 'initial_time_increment' or a larger " +
                    "'time_period'.");
            }
            // The minimum follows the same rule as the initial increment. The maximum increment is
            // never compared with the time period.
            if (timePeriodUsed && minimumUsed &&
                (replace || minTimeIncrement != null) &&
                minimumValue > timePeriodValue)
            {
                throw new PythonAPIException(
                    "The minimum time increment " + minimumValue.ToString() +
                    " exceeds the time period " + timePeriodValue.ToString() +
                    ". Give a smaller 'min_time_increment' or a larger " +
                    "'time_period'.");
            }

            if (timePeriod != null)
            {
                step.TimePeriod = timePeriodValue;
            }
            // When the time period is not used, it is extended to fit the
            // initial time increment.
            if (!timePeriodUsed && initialUsed &&
                initialValue > step.TimePeriod)
            {
                step.TimePeriod = initialValue;
            }
            if (maxTimeIncrement != null)
            {
                step.MaxTimeIncrement = maximumValue;
            }
            // On replace, the initial increment is always written back, even when it was not
            // given.
            if (replace || initialTimeIncrement != null)
            {
                step.InitialTimeIncrement = initialValue;
            }
            if (minTimeIncrement != null)
            {
                step.MinTimeIncrement = minimumValue;
            }

            // This keeps Direct in step with IncrementationType on every call, including calls
            // that give no incrementation_type.
            step.Direct = step.IncrementationType ==
                IncrementationTypeEnum.Direct;
        }

        /// <summary>
        /// Gets the reason that a given wrapper value is not used by its step,
        /// or null when the argument is always used.
        /// </summary>
        /// <param name="step">
        /// The step that is given the value.
        /// </param>
        /// <param name="argumentName">
        /// The name of the argument.
        /// </param>
        /// <returns>
        /// The reason a value is not used, or null.
        /// </returns>
        public static string GetUnusedValueReason(
            Step step,
            string argumentName)
        {
            // This is checked first, so every argument, nlgeom included, is reported unused for a
            // boundary displacement step.
            if (step is BoundaryDisplacementStep)
            {
                return
                    "a boundary displacement step is not written to the " +
                    "solver input, which takes only its boundary conditions. " +
                    "Leave it out";
            }
            if (argumentName == "nlgeom")
            {
                // The type comparison is exact, so a type derived from HeatTransferStep still
                // counts as using nlgeom.
                return step.GetType() == typeof(HeatTransferStep)
                    ? "a heat transfer step does not use it, and its dialog " +
                        "does not show it. Leave it out"
                    : null;
            }
            if (argumentName == "solver_type")
            {
                return step is ComplexFrequencyStep
                    ? "a complex frequency step does not use it. Leave it out"
                    : null;
            }

            // For a step that is not a StaticStep, only the arguments named below are refused. Any
            // other name falls through as used.
            if (!(step is StaticStep))
            {
                if (argumentName == "max_increments" ||
                    argumentName == "incrementation_type")
                {
                    // The item type is snake_case, and its underscores become spaces for the
                    // message. For example, heat_transfer reads as heat transfer.
                    string itemType =
                        StepAPI.GetItemType(step).Replace('_', ' ');
                    return
                        "a " + itemType + " step does not use it. Leave it " +
                        "out";
                }
                // A harmonic steady state dynamics step uses no Fourier terms
                // and no time range.
                SteadyStateDynamicsStep steadyStateDynamicsStep =
                    step as SteadyStateDynamicsStep;
                if (steadyStateDynamicsStep != null &&
                    steadyStateDynamicsStep.Harmonic &&
                    (argumentName == "number_of_fourier_terms" ||
                    argumentName == "time_lower" ||
                    argumentName == "time_upper"))
                {
                    return
                        "only a steady state dynamics step of nonharmonic " +
                        "loading uses it. Give harmonic=False with it, or " +
                        "leave it out";
                }
                return null;
            }

            // From here the step is a StaticStep, so ModalDynamicsStep derives from it. It is
            // singled out before the general static rules.
            ModalDynamicsStep modalDynamicsStep = step as ModalDynamicsStep;
            if (modalDynamicsStep != null &&
                argumentName == "incrementation_type")
            {
                return
                    "a modal dynamics step always has the incrementation " +
                    "type Automatic. Leave it out";
            }
            // Max increments is used only when the incrementation type is not
            // Default.
            if (argumentName == "max_increments")
            {
                // Only Automatic is offered in the modal message, because a modal dynamics step
                // refuses any other incrementation type.
                if (step.IncrementationType !=
                    IncrementationTypeEnum.Default)
                {
                    return null;
                }
                return modalDynamicsStep == null
                    ? "the incrementation type of the step is Default. Give " +
                        "incrementation_type='Automatic' or 'Direct' with " +
                        "it, or leave it out"
                    : "the incrementation type of the step is Default. Give " +
                        "incrementation_type='Automatic' with it, or leave " +
                        "it out";
            }

            // Modal dynamics steps are decided here, so their time_period and
            // initial_time_increment do not depend on the incrementation type checks below.
            if (modalDynamicsStep != null)
            {
                // A steady state modal dynamics step takes the relative error
                // instead of the time period.
                if (argumentName == "time_period" &&
                    modalDynamicsStep.SteadyState)
                {
                    return
                        "a steady state modal dynamics step does not use it. " +
                        "Give steady_state=False with it, or leave it out";
                }
                if (argumentName == "relative_error" &&
                    !modalDynamicsStep.SteadyState)
                {
                    return
                        "only a steady state modal dynamics step uses it. " +
                        "Give steady_state=True with it, or leave it out";
                }
                if (argumentName == "min_time_increment" ||
                    argumentName == "max_time_increment")
                {
                    return
                        "a modal dynamics step does not use it. Leave it out";
                }
                return null;
            }

            // A plain static step needs Automatic or Direct incrementation for the time period and
            // the initial increment.
            if (argumentName == "time_period" ||
                argumentName == "initial_time_increment")
            {
                if (step.IncrementationType !=
                    IncrementationTypeEnum.Default)
                {
                    return null;
                }
                return
                    "the incrementation type of the step is Default. Give " +
                    "incrementation_type='Automatic' or 'Direct' with it, or " +
                    "leave it out";
            }
            // Min and max increments need Automatic, so Direct refuses them as well as Default.
            if (argumentName == "min_time_increment" ||
                argumentName == "max_time_increment")
            {
                if (step.IncrementationType ==
                    IncrementationTypeEnum.Automatic)
                {
                    return null;
                }
                return
                    "the incrementation type of the step is " +
                    step.IncrementationType.ToString() +
                    " and only Automatic uses it. Give " +
                    "incrementation_type='Automatic' with it, or leave it " +
                    "out";
            }
            return null;
        }

        /// <summary>
        /// Throws when a provided value is not used by its step.
        /// </summary>
        /// <param name="step">
        /// The step that is given the value.
        /// </param>
        /// <param name="value">
        /// The wrapper value or null.
        /// </param>
        /// <param name="argumentName">
        /// The name of the argument.
        /// </param>
        public static void EnsureUsed(Step step, object value, string argumentName)
        {
            // Null means the argument was not given, which is never refused.
            if (value == null)
            {
                return;
            }
            string reason = GetUnusedValueReason(step, argumentName);
            if (reason != null)
            {
                throw new PythonAPIException(
                    "The argument '" + argumentName + "' is not used: " +
                    reason + ".");
            }
        }

        /// <summary>
        /// Throws when a provided value is not used by its step, unless it
        /// equals the stored value or the fixed value.
        /// </summary>
        private static void EnsureUsedOrKept(
            Step step,
            object value,
            object storedValue,
            object fixedValue,
            string argumentName)
        {
            // The value must not be null, since Equals is called on it; the callers check this
            // first. A value equal to the stored one changes nothing. A value equal to the fixed
            // value is what the step has anyway. A null fixed value never matches.
            if (value.Equals(storedValue) || value.Equals(fixedValue))
            {
                return;
            }
            EnsureUsed(step, value, argumentName);
        }

        /// <summary>
        /// Gets the fixed incrementation type of a step that has none to
        /// vary.
        /// </summary>
        /// <param name="step">
        /// The step to inspect.
        /// </param>
        /// <returns>
        /// The fixed incrementation type, or null when the step varies it.
        /// </returns>
        private static object GetFixedIncrementationType(Step step)
        {
            // This is tested before StaticStep because a ModalDynamicsStep is also a StaticStep.
            if (step is ModalDynamicsStep)
            {
                return IncrementationTypeEnum.Automatic;
            }
            if (step is StaticStep)
            {
                return null;
            }
            // Non-static steps keep Default, so incrementation_type='Default' is accepted on them.
            return IncrementationTypeEnum.Default;
        }

        /// <summary>
        /// Applies Frequency step values.
        /// </summary>
        /// <param name="step">
        /// The step to update.
        /// </param>
        /// <param name="numOfFrequencies">
        /// The number of frequencies wrapper value or null.
        /// </param>
        /// <param name="lowerFrequency">
        /// The lower frequency wrapper value or null.
        /// </param>
        /// <param name="upperFrequency">
        /// The upper frequency wrapper value or null.
        /// </param>
        /// <param name="storage">
        /// The storage wrapper value or null.
        /// </param>
        /// <param name="cyclicSymmetryModeMin">
        /// The cyclic symmetry mode minimum wrapper value or null.
        /// </param>
        /// <param name="cyclicSymmetryModeMax">
        /// The cyclic symmetry mode maximum wrapper value or null.
        /// </param>
        public static void ApplyFrequencyValues(
            FrequencyStep step,
            object numOfFrequencies,
            object lowerFrequency,
            object upperFrequency,
            object storage,
            object cyclicSymmetryModeMin,
            object cyclicSymmetryModeMax)
        {
            if (numOfFrequencies != null)
            {
                step.NumOfFrequencies = ToIntAtLeast(
                    numOfFrequencies,
                    "number_of_frequencies",
                    1);
            }
            // NaN is accepted and means no limit.
            double lower = (lowerFrequency == null)
                ? step.LowerFrequency
                : ToFrequencyLimit(lowerFrequency, "lower_frequency");
            // The check below skips NaN limits and an upper limit of 0. So lower 5 with upper 0 is
            // not refused, while lower 5 with upper 5 is.
            double upper = (upperFrequency == null)
                ? step.UpperFrequency
                : ToFrequencyLimit(upperFrequency, "upper_frequency");
            // Only set values are compared, so a replaced step keeps its
            // stored frequency range instead of a dialog default.
            if ((lowerFrequency != null || upperFrequency != null) &&
                !double.IsNaN(lower) && !double.IsNaN(upper) && upper != 0.0 &&
                lower >= upper)
            {
                throw new PythonAPIException(
                    "The lower frequency " + lower.ToString() +
                    " must be smaller than the upper frequency " +
                    upper.ToString() + ". Give a smaller " +
                    "'lower_frequency' or a larger 'upper_frequency'.");
            }
            // The lower limit is cleared first, so that the setters do not
            // refuse the new range.
            if (lowerFrequency != null || upperFrequency != null)
            {
                step.LowerFrequency = double.NaN;
                step.UpperFrequency = upper;
                // The lower limit is set last, against the new upper limit. An omitted limit is
                // rewritten with its stored value.
                step.LowerFrequency = lower;
            }
            if (storage != null)
            {
                step.Storage = PythonValueConverter.ToBool(storage, "storage");
            }
            // NaN becomes int.MinValue, which marks the value as unset. An unset bound is left out
            // of the range check.
            int cyclicModeMin = (cyclicSymmetryModeMin == null)
                ? step.CyclicSymmetryModeMin
                : ToIntAtLeastOrUnset(
                    cyclicSymmetryModeMin,
                    "cyclic_symmetry_mode_min",
                    0);
            int cyclicModeMax = (cyclicSymmetryModeMax == null)
                ? step.CyclicSymmetryModeMax
                : ToIntAtLeastOrUnset(
                    cyclicSymmetryModeMax,
                    "cyclic_symmetry_mode_max",
                    0);
            // Example: min 3 and max 2 are refused, while min 2 with max NaN passes.
            if ((cyclicSymmetryModeMin != null ||
                cyclicSymmetryModeMax != null) &&
                cyclicModeMin != int.MinValue &&
                cyclicModeMax != int.MinValue &&
                cyclicModeMin > cyclicModeMax)
            {
                throw new PythonAPIException(
                    "The cyclic symmetry mode range " +
                    cyclicModeMin.ToString() + " to " +
                    cyclicModeMax.ToString() + " is empty. " +
                    "Give a 'cyclic_symmetry_mode_min' that does not " +
                    "exceed 'cyclic_symmetry_mode_max'.");
            }
            if (cyclicSymmetryModeMin != null)
            {
                step.CyclicSymmetryModeMin = cyclicModeMin;
            }
            if (cyclicSymmetryModeMax != null)
            {
                step.CyclicSymmetryModeMax = cyclicModeMax;
            }
        }

        /// <summary>
        /// Applies Complex Frequency step values.
        /// </summary>
        /// <param name="step">
        /// The step to update.
        /// </param>
        /// <param name="numOfFrequencies">
        /// The number of frequencies wrapper value or null.
        /// </param>
        public static void ApplyComplexFrequencyValues(
            ComplexFrequencyStep step,
            object numOfFrequencies)
        {
            if (numOfFrequencies != null)
            {
                step.NumOfFrequencies = ToIntAtLeast(
                    numOfFrequencies,
                    "number_of_frequencies",
                    1);
            }
        }

        /// <summary>
        /// Applies Buckle step values.
        /// </summary>
        /// <param name="step">
        /// The step to update.
        /// </param>
        /// <param name="numOfBucklingFactors">
        /// The number of buckling factors wrapper value or null.
        /// </param>
        /// <param name="accuracy">
        /// The accuracy wrapper value or null.
        /// </param>
        public static void ApplyBuckleValues(
            BuckleStep step,
            object numOfBucklingFactors,
            object accuracy)
        {
            if (numOfBucklingFactors != null)
            {
                step.NumOfBucklingFactors = ToIntAtLeast(
                    numOfBucklingFactors,
                    "number_of_buckling_factors",
                    1);
            }
            if (accuracy != null)
            {
                double accuracyValue = PythonValueConverter.ToFiniteDouble(
                    accuracy,
                    "accuracy");
                // Zero is refused along with negative values.
                if (accuracyValue <= 0.0)
                {
                    throw new PythonAPIException(
                        "The argument 'accuracy' must be positive.");
                }
                step.Accuracy = accuracyValue;
            }
        }

        /// <summary>
        /// Applies Modal Dynamics step values.
        /// </summary>
        /// <param name="step">
        /// The step to update.
        /// </param>
        /// <param name="steadyState">
        /// The steady state wrapper value or null.
        /// </param>
        /// <param name="relativeError">
        /// The relative error wrapper value or null.
        /// </param>
        /// <param name="modalDamping">
        /// The modal damping wrapper value or null.
        /// </param>
        public static void ApplyModalDynamicsValues(
            ModalDynamicsStep step,
            object steadyState,
            object relativeError,
            object modalDamping)
        {
            // steady_state is applied before the relative_error use check. So steady_state=True
            // given together with relative_error passes on a step stored as not steady state.
            if (steadyState != null)
            {
                step.SteadyState = PythonValueConverter.ToBool(
                    steadyState,
                    "steady_state");
            }
            // A given value on a step that does not use it is an error.
            EnsureUsed(step, relativeError, "relative_error");
            if (relativeError != null)
            {
                // Both bounds are inclusive, so 0 and 1 are accepted.
                step.RelativeError = ToDoubleBetween(
                    relativeError,
                    "relative_error",
                    0.0,
                    1.0);
            }
            if (modalDamping != null)
            {
                step.ModalDamping = ToModalDamping(modalDamping);
            }
        }

        /// <summary>
        /// Applies Steady State Dynamics step values.
        /// </summary>
        /// <param name="step">
        /// The step to update.
        /// </param>
        /// <param name="harmonic">
        /// The harmonic wrapper value or null.
        /// </param>
        /// <param name="lowerFrequency">
        /// The lower frequency wrapper value or null.
        /// </param>
        /// <param name="upperFrequency">
        /// The upper frequency wrapper value or null.
        /// </param>
        /// <param name="numDataPoints">
        /// The number of data points wrapper value or null.
        /// </param>
        /// <param name="bias">
        /// The bias wrapper value or null.
        /// </param>
        /// <param name="numFourierTerms">
        /// The number of Fourier terms wrapper value or null.
        /// </param>
        /// <param name="timeLower">
        /// The lower time wrapper value or null.
        /// </param>
        /// <param name="timeUpper">
        /// The upper time wrapper value or null.
        /// </param>
        /// <param name="modalDamping">
        /// The modal damping wrapper value or null.
        /// </param>
        public static void ApplySteadyStateDynamicsValues(
            SteadyStateDynamicsStep step,
            object harmonic,
            object lowerFrequency,
            object upperFrequency,
            object numDataPoints,
            object bias,
            object numFourierTerms,
            object timeLower,
            object timeUpper,
            object modalDamping)
        {
            // harmonic is applied before the Fourier term and time range use checks. So
            // harmonic=False given together with time_lower passes on a step stored as harmonic.
            if (harmonic != null)
            {
                step.Harmonic = PythonValueConverter.ToBool(
                    harmonic,
                    "harmonic");
            }
            EnsureUsed(
                step,
                numFourierTerms,
                "number_of_fourier_terms");
            EnsureUsed(step, timeLower, "time_lower");
            EnsureUsed(step, timeUpper, "time_upper");
            double lower = (lowerFrequency == null)
                ? step.LowerFrequency
                : PythonValueConverter.ToFiniteDouble(
                    lowerFrequency,
                    "lower_frequency");
            double upper = (upperFrequency == null)
                ? step.UpperFrequency
                : PythonValueConverter.ToFiniteDouble(
                    upperFrequency,
                    "upper_frequency");
            // Only set values are compared, so a replaced step keeps its
            // stored frequency range instead of a dialog default.
            if ((lowerFrequency != null || upperFrequency != null) &&
                lower > upper)
            {
                throw new PythonAPIException(
                    "The lower frequency " + lower.ToString() +
                    " exceeds the upper frequency " + upper.ToString() +
                    ". Give a smaller 'lower_frequency' or a larger " +
                    "'upper_frequency'.");
            }
            // The stored upper limit is passed before either setter runs, so the setter order is
            // chosen against the old range.
            SetFrequencyRange(
                lowerFrequency,
                upperFrequency,
                lower,
                upper,
                step.UpperFrequency,
                value => step.LowerFrequency = value,
                value => step.UpperFrequency = value);
            if (numDataPoints != null)
            {
                // At least two data points are required.
                step.NumDataPoints = ToIntAtLeast(
                    numDataPoints,
                    "number_of_data_points",
                    2);
            }
            if (bias != null)
            {
                // The bias must be at least 1, and 1 itself is accepted.
                step.Bias = ToDoubleAtLeast(bias, "bias", 1.0);
            }
            if (numFourierTerms != null)
            {
                step.NumFourierTerms = ToIntAtLeast(
                    numFourierTerms,
                    "number_of_fourier_terms",
                    1);
            }
            double lowerTime = (timeLower == null)
                ? step.TimeLower
                : PythonValueConverter.ToFiniteDouble(timeLower, "time_lower");
            double upperTime = (timeUpper == null)
                ? step.TimeUpper
                : PythonValueConverter.ToFiniteDouble(timeUpper, "time_upper");
            // Only set values are compared, so a replaced step keeps its
            // stored time range instead of a dialog default.
            if ((timeLower != null || timeUpper != null) &&
                lowerTime > upperTime)
            {
                throw new PythonAPIException(
                    "The lower time " + lowerTime.ToString() +
                    " exceeds the upper time " + upperTime.ToString() +
                    ". Give a smaller 'time_lower' or a larger 'time_upper'.");
            }
            if (timeLower != null)
            {
                step.TimeLower = lowerTime;
            }
            if (timeUpper != null)
            {
                step.TimeUpper = upperTime;
            }
            if (modalDamping != null)
            {
                step.ModalDamping = ToModalDamping(modalDamping);
            }
        }

        /// <summary>
        /// Applies Dynamic step values.
        /// </summary>
        /// <param name="step">
        /// The step to update.
        /// </param>
        /// <param name="alpha">
        /// The Alpha wrapper value or null.
        /// </param>
        /// <param name="solutionProcedure">
        /// The solution procedure wrapper value or null.
        /// </param>
        /// <param name="relativeToAbsolute">
        /// The relative-to-absolute wrapper value or null.
        /// </param>
        /// <param name="damping">
        /// The damping wrapper value or null.
        /// </param>
        public static void ApplyDynamicValues(
            DynamicStep step,
            object alpha,
            object solutionProcedure,
            object relativeToAbsolute,
            object damping)
        {
            if (alpha != null)
            {
                // Both bounds are inclusive, from -1/3 to 0.
                step.Alpha = ToDoubleBetween(
                    alpha,
                    "alpha",
                    -1.0 / 3.0,
                    0.0);
            }
            if (solutionProcedure != null)
            {
                step.SolutionProcedure =
                    PythonValueConverter.ToEnum<SolutionProcedureEnum>(
                        AsString(solutionProcedure, "solution_procedure"),
                        "solution_procedure");
            }
            if (relativeToAbsolute != null)
            {
                step.RelativeToAbsolute = PythonValueConverter.ToBool(
                    relativeToAbsolute,
                    "relative_to_absolute");
            }
            if (damping != null)
            {
                DampingAPI dampingAPI = damping as DampingAPI;
                if (dampingAPI == null)
                {
                    throw new PythonAPIException(
                        "The argument 'damping' must be a damping part " +
                        "created by pmx.create.damping.");
                }
                step.Damping = dampingAPI.GetDampingCopy();
            }
        }

        /// <summary>
        /// Applies Heat Transfer step values.
        /// </summary>
        /// <param name="step">
        /// The step to update.
        /// </param>
        /// <param name="steadyState">
        /// The steady state wrapper value or null.
        /// </param>
        /// <param name="deltmx">
        /// The deltmx wrapper value or null.
        /// </param>
        public static void ApplyHeatTransferValues(
            HeatTransferStep step,
            object steadyState,
            object deltmx)
        {
            if (steadyState != null)
            {
                step.SteadyState = PythonValueConverter.ToBool(
                    steadyState,
                    "steady_state");
            }
            if (deltmx != null)
            {
                // Infinity is accepted and means no limit. NaN is parsed only so that it can be
                // refused with the message below.
                double deltmxValue = PythonValueConverter.ToDouble(
                    deltmx,
                    "deltmx",
                    allowInfinity: true,
                    allowNaN: true);
                if (double.IsNaN(deltmxValue) || deltmxValue <= 0.0)
                {
                    throw new PythonAPIException(
                        "The argument 'deltmx' must be a positive number, " +
                        "or float('inf') for no limit.");
                }
                step.Deltmx = deltmxValue;
            }
        }

        /// <summary>
        /// Sets the given limits in an order that keeps the lower limit from passing the upper one
        /// in between. Example: with a stored range of 0 to 100 and a new range of 200 to 300,
        /// upper becomes 300 first, then lower becomes 200. For a new range of 0 to 50, lower is
        /// set first. Omitted limits are not touched.
        /// </summary>
        private static void SetFrequencyRange(
            object lowerFrequency,
            object upperFrequency,
            double lower,
            double upper,
            double storedUpper,
            Action<double> setLower,
            Action<double> setUpper)
        {
            // The raise-first order is needed only when both limits are given. A lone lower limit
            // was already checked against the stored upper one.
            bool raiseUpperBeforeLower =
                upperFrequency != null &&
                lowerFrequency != null &&
                lower >= storedUpper;
            if (raiseUpperBeforeLower)
            {
                setUpper(upper);
            }
            if (lowerFrequency != null)
            {
                setLower(lower);
            }
            if (upperFrequency != null && !raiseUpperBeforeLower)
            {
                setUpper(upper);
            }
        }

        private static int ToIntAtLeast(
            object value,
            string argumentName,
            int minimum)
        {
            int result = PythonValueConverter.ToInt(value, argumentName);
            if (result < minimum)
            {
                throw new PythonAPIException(
                    "The argument '" + argumentName + "' must be at least " +
                    minimum.ToString() + ".");
            }
            return result;
        }

        private static int ToIntAtLeastOrUnset(
            object value,
            string argumentName,
            int minimum)
        {
            // Only a double NaN counts as unset. int.MinValue is the marker that callers test for.
            if (value is double && double.IsNaN((double)value))
            {
                return int.MinValue;
            }
            int result = PythonValueConverter.ToInt(value, argumentName);
            if (result < minimum)
            {
                throw new PythonAPIException(
                    "The argument '" + argumentName + "' must be at least " +
                    minimum.ToString() + ", or float('nan') to leave it " +
                    "unset.");
            }
            return result;
        }

        private static double ToDoubleAtLeast(
            object value,
            string argumentName,
            double minimum)
        {
            double result = PythonValueConverter.ToFiniteDouble(
                value,
                argumentName);
            // The test is written negated so that a NaN fails as well.
            if (!(result >= minimum))
            {
                throw new PythonAPIException(
                    "The argument '" + argumentName + "' must be at least " +
                    minimum.ToString() + ".");
            }
            return result;
        }

        private static double ToFrequencyLimit(object value, string argumentName)
        {
            double result = PythonValueConverter.ToDouble(
                value,
                argumentName,
                allowInfinity: true,
                allowNaN: true);
            // NaN passes as no limit, 0 is accepted, and infinity is refused.
            if (!double.IsNaN(result) &&
                (result < 0.0 || double.IsInfinity(result)))
            {
                throw new PythonAPIException(
                    "The argument '" + argumentName + "' must be at least 0, " +
                    "or float('nan') for no limit.");
            }
            return result;
        }

        private static double ToPositiveDouble(object value, string argumentName)
        {
            double result = PythonValueConverter.ToFiniteDouble(
                value,
                argumentName);
            // Zero is refused along with negative values.
            if (result <= 0.0)
            {
                throw new PythonAPIException(
                    "The argument '" + argumentName + "' must be positive.");
            }
            return result;
        }

        private static double ToDoubleBetween(
            object value,
            string argumentName,
            double minimum,
            double maximum)
        {
            double result = PythonValueConverter.ToDouble(value, argumentName);
            // The bounds are inclusive. The negated form refuses NaN as well.
            if (!(result >= minimum) || !(result <= maximum))
            {
                throw new PythonAPIException(
                    "The argument '" + argumentName + "' must be between " +
                    minimum.ToString() + " and " + maximum.ToString() + ".");
            }
            return result;
        }

        private static CaeModel.ModalDamping ToModalDamping(object value)
        {
            ModalDampingAPI dampingAPI = value as ModalDampingAPI;
            if (dampingAPI == null)
            {
                throw new PythonAPIException(
                    "The argument 'modal_damping' must be a modal damping " +
                    "part created by pmx.create.modal_damping.");
            }
            return dampingAPI.GetModalDampingCopy();
        }

        private static string AsString(object value, string argumentName)
        {
            // This is a cast, not a conversion, so a number given for a string argument is
            // refused.
            string result = value as string;
            if (result == null)
            {
                throw new PythonAPIException(
                    "The argument '" + argumentName + "' must be a string.");
            }
            return result;
        }
    }
}
