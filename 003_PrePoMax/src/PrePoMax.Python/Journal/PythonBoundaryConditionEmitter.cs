/*
 * Writes one journal line that adds or replaces a boundary condition in a step's "bcs" collection,
 * for fixed, displacement/rotation, submodel and temperature conditions. Add and Replace both go
 * through Emit, which resolves the region first, then gathers call arguments, then picks the API
 * method from the verb and the condition type, and ends by writing the call, the item state and
 * the command count. In add mode, settings equal to their defaults are left out. In replace mode,
 * most of them are written anyway. Displacement degrees of freedom use NaN to mean free and
 * positive infinity to mean fixed; the helpers at the bottom sort each value into the matching
 * argument.
 */
using System;
using System.Collections.Generic;

namespace PrePoMax.Python.Journal
{
    public static class PythonBoundaryConditionEmitter
    {
        /// <summary>
        /// Collection path handed to KeptReference when a displacement or temperature condition
        /// names a distribution.
        /// </summary>
        private const string Distributions = "pmx.model.distributions";

        /// <summary>
        /// A null old name is what makes Emit run in add mode.
        /// </summary>
        public static void Add(PythonJournalWriter writer, string stepName, CaeModel.BoundaryCondition condition)
        {
            Emit(writer, stepName, "add", null, condition);
        }

        public static void Replace(PythonJournalWriter writer, string stepName,
                                   string oldName, CaeModel.BoundaryCondition condition)
        {
            Emit(writer, stepName, "replace", oldName, condition);
        }

        // ------------------------------------------------------------------

        private static void Emit(PythonJournalWriter writer, string stepName, string verb,
                                 string oldName, CaeModel.BoundaryCondition condition)
        {
            // The collection is nested under the named step, so the same condition name can appear
            // in different steps.
            string collection = PythonStepItemEmitter.GetCollection(stepName, "bcs");

            // Replace mode is inferred from the old name rather than from the verb. The verb is
            // used only to build the method name.
            bool replace = oldName != null;

            // The region is resolved through the writer before any argument is built, because its
            // result becomes the region argument of the call written at the end.
            string region = PythonRegionEmitter.EmitKept(writer, condition.RegionName, condition.RegionType,
                                                         condition.CreationData, replace);

            List<string> arguments = new List<string>();
            // On replace the old name comes first and the new name second, so a rename is a single
            // call.
            if (replace)
            {
                arguments.Add(PythonValueFormatter.Text(oldName));
            }
            arguments.Add(PythonValueFormatter.Text(condition.Name));
            PythonJournalWriter.AddPositional(arguments, "region", region);

            string type;
            // Each branch sets the method name as verb plus a type suffix, for example "replace"
            // with FixedBC gives replace_fixed. It also appends the arguments only that type has.
            if (condition is CaeModel.FixedBC)
            {
                type = verb + "_fixed";
            }
            else if (condition is CaeModel.DisplacementRotation)
            {
                CaeModel.DisplacementRotation dr = (CaeModel.DisplacementRotation)condition;
                type = verb + "_displacement_rotation";

                // Each component falls into one of three cases. For example, U1 = 0, U2 =
                // +infinity and U3 = NaN give u1=0 here, U2 in fixed_dofs, and, on replace only,
                // U3 in free_dofs.
                AddDegreeOfFreedom(arguments, "u1", dr.U1);
                AddDegreeOfFreedom(arguments, "u2", dr.U2);
                AddDegreeOfFreedom(arguments, "u3", dr.U3);
                AddDegreeOfFreedom(arguments, "ur1", dr.UR1);
                AddDegreeOfFreedom(arguments, "ur2", dr.UR2);
                AddDegreeOfFreedom(arguments, "ur3", dr.UR3);

                AddFixedDegreesOfFreedom(arguments, dr);
                // Free degrees of freedom are listed only on replace. A new condition leaves a
                // blank component out entirely.
                if (replace)
                {
                    AddFreeDegreesOfFreedom(arguments, dr);
                }

                string distribution = writer.KeptReference(Distributions, dr.DistributionName, replace);
                // On add, the "Constant" distribution is omitted. On replace, any resolved
                // distribution is written, including "Constant", and a null result is never
                // written.
                if (distribution != null && (replace || distribution != "Constant"))
                {
                    arguments.Add("distribution_name=" + PythonValueFormatter.Text(distribution));
                }

                PythonStepItemEmitter.AddAmplitude(writer, arguments, condition.AmplitudeName, replace);
                PythonStepItemEmitter.AddCoordinateSystem(writer, arguments, condition.CoordinateSystemName, replace);

                // The phase is added only for complex conditions with a phase value; see AddPhase.
                PythonStepItemEmitter.AddPhase(arguments, condition.Complex, condition.PhaseDeg);
            }
            else if (condition is CaeModel.SubmodelBC)
            {
                CaeModel.SubmodelBC smbc = (CaeModel.SubmodelBC)condition;
                type = verb + "_submodel";
                // step_id is always written, even when it holds its default value.
                arguments.Add("step_id=" + PythonValueFormatter.Equation(smbc.StepNumber));
                // A true flag is always written. A false flag is written only on replace.
                AddFlag(arguments, "u1", smbc.U1, replace);
                AddFlag(arguments, "u2", smbc.U2, replace);
                AddFlag(arguments, "u3", smbc.U3, replace);
                AddFlag(arguments, "ur1", smbc.UR1, replace);
                AddFlag(arguments, "ur2", smbc.UR2, replace);
                AddFlag(arguments, "ur3", smbc.UR3, replace);
            }
            else if (condition is CaeModel.TemperatureBC)
            {
                CaeModel.TemperatureBC tbc = (CaeModel.TemperatureBC)condition;
                type = verb + "_temperature";
                arguments.Add("temperature=" + PythonValueFormatter.Equation(tbc.Temperature));
                // Unlike the displacement branch, this writes any non-empty distribution on add,
                // "Constant" included.
                string distribution = writer.KeptReference(Distributions, tbc.DistributionName, replace);
                if (!string.IsNullOrEmpty(distribution))
                {
                    arguments.Add("distribution_name=" + PythonValueFormatter.Text(distribution));
                }
                PythonStepItemEmitter.AddAmplitude(writer, arguments, condition.AmplitudeName, replace);
            }
            else
            {
                // Any other condition type stops the journal line here, before anything is written
                // for it.
                throw new NotSupportedException("the boundary condition type " + condition.GetType().Name + " has no API form");
            }

            // The default color comes from a freshly built FixedBC on every call. It is used for
            // all condition types, so a non-fixed condition that keeps its own default color may
            // still get a color argument.
            PythonStepItemEmitter.AddColor(arguments, condition.Color,
                                           new CaeModel.FixedBC("Default", null, CaeGlobals.RegionTypeEnum.Selection, false).Color,
                                           replace);

            // The call is written first and the item state second, so the state follows the item
            // it applies to. The command counter is advanced last.
            writer.Statement(writer.Call(collection, type, arguments.ToArray()));
            PythonModelItemEmitter.EmitState(writer, collection, condition);
            writer.CountEmittedCommand();
        }

        // ------------------------------------------------------------------

        private static void AddDegreeOfFreedom(List<string> arguments, string name,
                                               CaeGlobals.EquationContainer value)
        {
            // A blank field is a NaN, and an infinity is written by fixed_dofs
            if (value == null || double.IsNaN(value.Value) || double.IsPositiveInfinity(value.Value)) return;
            arguments.Add(name + "=" + PythonValueFormatter.Equation(value));
        }

        private static void AddFixedDegreesOfFreedom(List<string> arguments, CaeModel.DisplacementRotation condition)
        {
            List<string> fixedDofs = new List<string>();
            AddIfFixed(fixedDofs, "U1", condition.U1);
            AddIfFixed(fixedDofs, "U2", condition.U2);
            AddIfFixed(fixedDofs, "U3", condition.U3);
            AddIfFixed(fixedDofs, "UR1", condition.UR1);
            AddIfFixed(fixedDofs, "UR2", condition.UR2);
            AddIfFixed(fixedDofs, "UR3", condition.UR3);
            // With no fixed component, no fixed_dofs argument is written at all, rather than an
            // empty list.
            if (fixedDofs.Count == 0) return;

            arguments.Add("fixed_dofs=[" +
                          string.Join(", ", fixedDofs.ConvertAll<string>(PythonValueFormatter.Text)) + "]");
        }

        private static void AddIfFixed(List<string> fixedDofs, string name, CaeGlobals.EquationContainer value)
        {
            // Only positive infinity marks a fixed component. Negative infinity is not caught
            // here, and AddDegreeOfFreedom writes it as a value.
            if (value != null && double.IsPositiveInfinity(value.Value)) fixedDofs.Add(name);
        }

        private static void AddFreeDegreesOfFreedom(List<string> arguments, CaeModel.DisplacementRotation condition)
        {
            List<string> free = new List<string>();
            AddIfFree(free, "U1", condition.U1);
            AddIfFree(free, "U2", condition.U2);
            AddIfFree(free, "U3", condition.U3);
            AddIfFree(free, "UR1", condition.UR1);
            AddIfFree(free, "UR2", condition.UR2);
            AddIfFree(free, "UR3", condition.UR3);
            // An empty list writes no free_dofs argument.
            if (free.Count == 0) return;

            arguments.Add("free_dofs=[" +
                          string.Join(", ", free.ConvertAll<string>(PythonValueFormatter.Text)) + "]");
        }

        private static void AddIfFree(List<string> free, string name, CaeGlobals.EquationContainer value)
        {
            // A blank field is a NaN and is left free
            if (value == null || double.IsNaN(value.Value)) free.Add(name);
        }

        /// <summary>
        /// Serves the submodel flags only. It writes a Python literal True or False directly,
        /// without going through the formatter.
        /// </summary>
        private static void AddFlag(List<string> arguments, string name, bool value, bool replace)
        {
            if (value)
            {
                arguments.Add(name + "=True");
            }
            else if (replace)
            {
                arguments.Add(name + "=False");
            }
        }
    }
}
