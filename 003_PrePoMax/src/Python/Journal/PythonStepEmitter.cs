/*
 * Writes add_ and replace_ calls on pmx.model.steps for each supported step type. Add and Replace
 * both start from the positional name or names. AddTypeArguments then appends the type-specific
 * keywords and returns the method suffix, AddCommonValues appends shared settings, and Write emits
 * the call, the step's state and the command count in that order. Values that the API would refuse
 * raise NotSupportedException while the arguments are built, before anything is written.
 */
using System.Collections.Generic;
using CaeGlobals;
using CaeModel;

namespace PrePoMax.Python.Journal
{
    public static class PythonStepEmitter
    {
        /// <summary>
        /// Only adding takes copy_bcs_and_loads; it is appended last, after the common values.
        /// </summary>
        public static void Add(PythonJournalWriter writer, Step step, bool copyBoundaryConditionsAndLoads)
        {
            var arguments = new List<string>();
            arguments.Add(PythonValueFormatter.Text(step.Name));
            string method = "add_" + AddTypeArguments(arguments, step);
            AddCommonValues(arguments, step);
            arguments.Add("copy_bcs_and_loads=" + PythonValueFormatter.Format(copyBoundaryConditionsAndLoads));
            Write(writer, method, arguments, step);
        }

        /// <summary>
        /// Replacing puts the old name before the new one and otherwise builds the same arguments
        /// as Add, without the copy flag.
        /// </summary>
        public static void Replace(PythonJournalWriter writer, string oldName, Step step)
        {
            var arguments = new List<string>();
            arguments.Add(PythonValueFormatter.Text(oldName));
            arguments.Add(PythonValueFormatter.Text(step.Name));
            string method = "replace_" + AddTypeArguments(arguments, step);
            AddCommonValues(arguments, step);
            Write(writer, method, arguments, step);
        }

        private static void Write(PythonJournalWriter writer, string method, List<string> arguments, Step step)
        {
            writer.Statement(writer.Call("pmx.model.steps", method, arguments.ToArray()));
            PythonModelItemEmitter.EmitState(writer, "pmx.model.steps", step);
            writer.CountEmittedCommand();
        }

        /// <summary>
        /// Types are tested from most specific to least specific. Coupled and uncoupled steps are
        /// handled as HeatTransferStep, so they must be matched before it. Every type passed to
        /// AddStaticValues must be matched before StaticStep, or it would be written as a plain
        /// static step.
        /// </summary>
        private static string AddTypeArguments(List<string> arguments, Step step)
        {
            if (step is CoupledTempDispStep coupled)
            {
                AddHeatTransferValues(arguments, coupled);
                AddStaticValues(arguments, coupled);
                return "coupled_temp_disp";
            }
            if (step is UncoupledTempDispStep uncoupled)
            {
                AddHeatTransferValues(arguments, uncoupled);
                AddStaticValues(arguments, uncoupled);
                return "uncoupled_temp_disp";
            }
            if (step is HeatTransferStep heatTransfer)
            {
                AddHeatTransferValues(arguments, heatTransfer);
                AddStaticValues(arguments, heatTransfer);
                return "heat_transfer";
            }
            if (step is DynamicStep dynamicStep)
            {
                arguments.Add("alpha=" + PythonValueFormatter.Number(dynamicStep.Alpha));
                arguments.Add("solution_procedure=" + PythonValueFormatter.Text(dynamicStep.SolutionProcedure.ToString()));
                arguments.Add("relative_to_absolute=" + PythonValueFormatter.Format(dynamicStep.RelativeToAbsolute));
                arguments.Add("damping=" + GetDamping(dynamicStep.Damping));
                AddStaticValues(arguments, dynamicStep);
                return "dynamic";
            }
            if (step is ModalDynamicsStep modalDynamics)
            {
                arguments.Add("steady_state=" + PythonValueFormatter.Format(modalDynamics.SteadyState));
                // With steady_state set, relative_error is written and time_period is not. Without
                // it, the opposite holds.
                if (modalDynamics.SteadyState) arguments.Add("relative_error=" + PythonValueFormatter.Number(modalDynamics.RelativeError));
                arguments.Add("modal_damping=" + GetModalDamping(modalDynamics.ModalDamping));
                if (!modalDynamics.SteadyState) arguments.Add("time_period=" + PythonValueFormatter.Number(modalDynamics.TimePeriod));
                arguments.Add("initial_time_increment=" + PythonValueFormatter.Number(modalDynamics.InitialTimeIncrement));
                return "modal_dynamics";
            }
            if (step is SlipWearStep slipWear)
            {
                AddStaticValues(arguments, slipWear);
                return "slip_wear";
            }
            if (step is StaticStep staticStep)
            {
                AddStaticValues(arguments, staticStep);
                return "static";
            }
            if (step is FrequencyStep frequency)
            {
                // Integers are concatenated with their default string form rather than going
                // through the formatter.
                arguments.Add("number_of_frequencies=" + frequency.NumOfFrequencies);
                arguments.Add("lower_frequency=" + GetFrequencyLimit(frequency.LowerFrequency));
                arguments.Add("upper_frequency=" + GetFrequencyLimit(frequency.UpperFrequency));
                arguments.Add("storage=" + PythonValueFormatter.Format(frequency.Storage));
                arguments.Add("cyclic_symmetry_mode_min=" + GetUnsetCount(frequency.CyclicSymmetryModeMin));
                arguments.Add("cyclic_symmetry_mode_max=" + GetUnsetCount(frequency.CyclicSymmetryModeMax));
                return "frequency";
            }
            if (step is ComplexFrequencyStep complexFrequency)
            {
                arguments.Add("number_of_frequencies=" + complexFrequency.NumOfFrequencies);
                return "complex_frequency";
            }
            if (step is BuckleStep buckleStep)
            {
                // "Not greater than zero" also catches NaN, since every comparison with NaN is
                // false, and the infinity test catches positive infinity. Example: an accuracy of
                // 0 or NaN throws, while 0.001 passes.
                if (!(buckleStep.Accuracy > 0) || double.IsInfinity(buckleStep.Accuracy))
                    throw new System.NotSupportedException($"the accuracy {buckleStep.Accuracy} of the buckle step is not a positive finite number, which the API refuses");
                arguments.Add("number_of_buckling_factors=" + buckleStep.NumOfBucklingFactors);
                arguments.Add("accuracy=" + PythonValueFormatter.Number(buckleStep.Accuracy));
                return "buckle";
            }
            if (step is SteadyStateDynamicsStep steadyState)
            {
                arguments.Add("harmonic=" + PythonValueFormatter.Format(steadyState.Harmonic));
                arguments.Add("lower_frequency=" + PythonValueFormatter.Number(steadyState.LowerFrequency));
                arguments.Add("upper_frequency=" + PythonValueFormatter.Number(steadyState.UpperFrequency));
                arguments.Add("number_of_data_points=" + PythonValueFormatter.Format(steadyState.NumDataPoints));
                arguments.Add("bias=" + PythonValueFormatter.Number(steadyState.Bias));
                // The Fourier and time values apply only to non-harmonic analysis. There, a lower
                // time above the upper one throws, and equal times are allowed.
                if (!steadyState.Harmonic)
                {
                    if (steadyState.TimeLower > steadyState.TimeUpper)
                        throw new System.NotSupportedException($"the lower time {steadyState.TimeLower} of the steady state dynamics step exceeds its upper time {steadyState.TimeUpper}, which the API refuses");
                    arguments.Add("number_of_fourier_terms=" + steadyState.NumFourierTerms);
                    arguments.Add("time_lower=" + PythonValueFormatter.Number(steadyState.TimeLower));
                    arguments.Add("time_upper=" + PythonValueFormatter.Number(steadyState.TimeUpper));
                }
                arguments.Add("modal_damping=" + GetModalDamping(steadyState.ModalDamping));
                return "steady_state_dynamics";
            }
            // A boundary displacement step has no type values, and AddCommonValues also skips it,
            // so its call holds only the name or names and, on add, the copy flag.
            if (step is BoundaryDisplacementStep) return "boundary_displacement";
            throw new System.NotSupportedException($"the step type {step.GetType().Name} has no API form");
        }

        /// <summary>
        /// Default incrementation writes no time values. Any other type writes the period and the
        /// initial increment, and only Automatic adds the minimum and maximum increments.
        /// </summary>
        private static void AddStaticValues(List<string> arguments, StaticStep step)
        {
            if (step.IncrementationType == IncrementationTypeEnum.Default) return;
            arguments.Add("time_period=" + PythonValueFormatter.Number(step.TimePeriod));
            arguments.Add("initial_time_increment=" + PythonValueFormatter.Number(step.InitialTimeIncrement));
            if (step.IncrementationType != IncrementationTypeEnum.Automatic) return;
            arguments.Add("min_time_increment=" + PythonValueFormatter.Number(step.MinTimeIncrement));
            arguments.Add("max_time_increment=" + PythonValueFormatter.Number(step.MaxTimeIncrement));
        }

        private static void AddHeatTransferValues(List<string> arguments, HeatTransferStep step)
        {
            arguments.Add("steady_state=" + PythonValueFormatter.Format(step.SteadyState));
            // Positive infinity is spelled as Python float('inf') because the number formatter is
            // not relied on for it.
            arguments.Add("deltmx=" + (double.IsPositiveInfinity(step.Deltmx) ? "float('inf')" : PythonValueFormatter.Number(step.Deltmx)));
        }

        /// <summary>
        /// NaN marks an unset frequency limit and is written as float('nan').
        /// </summary>
        private static string GetFrequencyLimit(double limit)
        {
            return double.IsNaN(limit) ? "float('nan')" : PythonValueFormatter.Number(limit);
        }

        /// <summary>
        /// int.MinValue marks an unset count and is written as float('nan'). Example: an output
        /// frequency of int.MinValue gives output_frequency=float('nan').
        /// </summary>
        private static string GetUnsetCount(int count)
        {
            return count == int.MinValue ? "float('nan')" : PythonValueFormatter.Format(count);
        }

        private static void AddCommonValues(List<string> arguments, Step step)
        {
            if (step is BoundaryDisplacementStep) return;
            // The exact-type test leaves out nlgeom only for a plain HeatTransferStep. Coupled and
            // uncoupled steps still write it.
            if (step.GetType() != typeof(HeatTransferStep)) arguments.Add("nlgeom=" + PythonValueFormatter.Format(step.Nlgeom));
            // max_increments follows the same non-Default incrementation rule as AddStaticValues,
            // and incrementation_type is written for static-based steps other than modal dynamics.
            if (step is StaticStep && step.IncrementationType != IncrementationTypeEnum.Default)
                arguments.Add("max_increments=" + step.MaxIncrements);
            if (step is StaticStep && !(step is ModalDynamicsStep))
                arguments.Add("incrementation_type=" + PythonValueFormatter.Text(step.IncrementationType.ToString()));
            if (!(step is ComplexFrequencyStep))
                arguments.Add("solver_type=" + PythonValueFormatter.Text(step.SolverType.ToString()));
            // output_frequency, perturbation and run_analysis are written for every step type that
            // reaches this point.
            arguments.Add("output_frequency=" + GetUnsetCount(step.OutputFrequency));
            arguments.Add("perturbation=" + PythonValueFormatter.Format(step.Perturbation));
            arguments.Add("run_analysis=" + PythonValueFormatter.Format(step.RunAnalysis));
        }

        /// <summary>
        /// Null gives None. Every type except RayleighMass passes only the type name to
        /// pmx.create.damping, and RayleighMass also passes alpha and beta positionally.
        /// </summary>
        private static string GetDamping(Damping damping)
        {
            if (damping == null) return "None";
            string type = PythonValueFormatter.Text(damping.DampingType.ToString());
            if (damping.DampingType != DampingTypeEnum.RayleighMass) return PythonJournalWriter.Join("pmx.create.damping", type);
            return PythonJournalWriter.Join("pmx.create.damping", type, PythonValueFormatter.Number(damping.Alpha),
                PythonValueFormatter.Number(damping.Beta));
        }

        /// <summary>
        /// The type name always comes first. RayleighMassAndStiffness adds alpha and beta
        /// positionally, Viscous adds a keyword ratio, Direct adds a list, and any other type
        /// passes the type name alone.
        /// </summary>
        private static string GetModalDamping(ModalDamping damping)
        {
            if (damping == null) return "None";
            var arguments = new List<string> { PythonValueFormatter.Text(damping.DampingType.ToString()) };
            if (damping.DampingType == ModalDampingTypeEnum.RayleighMassAndStiffness)
            {
                arguments.Add(PythonValueFormatter.Number(damping.Alpha));
                arguments.Add(PythonValueFormatter.Number(damping.Beta));
            }
            else if (damping.DampingType == ModalDampingTypeEnum.Viscous)
                arguments.Add("viscous_damping_ratio=" + PythonValueFormatter.Number(damping.ViscousDampingRatio));
            else if (damping.DampingType == ModalDampingTypeEnum.Direct)
            {
                // Direct damping needs at least one ratio, and a null or empty collection throws.
                if (damping.DampingRatiosAndRanges == null || damping.DampingRatiosAndRanges.Count == 0)
                    throw new System.NotSupportedException("the Direct modal damping of the step has no damping ratios, without which the solver input cannot be written, and the API refuses it");
                var ratios = new List<string>();
                foreach (CaeJob.DampingRatioAndRange dampingRatio in damping.DampingRatiosAndRanges)
                {
                    // Each range needs a lowest mode of at least 1 and a highest mode no lower
                    // than it. Example: modes 1 to 1 pass, while 3 to 2 or 0 to 5 throw.
                    if (dampingRatio.LowestMode < 1 || dampingRatio.HighestMode < dampingRatio.LowestMode)
                        throw new System.NotSupportedException($"the damping ratio of the modes {dampingRatio.LowestMode} to {dampingRatio.HighestMode} has a lowest mode below 1 or a highest mode below the lowest one, which the API refuses");
                    ratios.Add(PythonJournalWriter.Join("pmx.create.damping_ratio", PythonValueFormatter.Number(dampingRatio.DampingRatio),
                        PythonValueFormatter.Format(dampingRatio.LowestMode), PythonValueFormatter.Format(dampingRatio.HighestMode)));
                }
                arguments.Add("damping_ratios=[" + string.Join(", ", ratios) + "]");
            }
            return PythonJournalWriter.Join("pmx.create.modal_damping", arguments.ToArray());
        }
    }
}
