/*
 * Builds the arguments that step-owned items such as loads and boundary conditions share: the
 * step's collection path, the amplitude and coordinate-system references, the phase and the color.
 * Each Add method appends at most one keyword argument to the list it is given, or returns without
 * adding anything.
 */
using System.Collections.Generic;
using System.Drawing;

namespace PrePoMax.Python.Journal
{
    // Arguments shared by the items that a Step owns, such as loads and boundary conditions
    public static class PythonStepItemEmitter
    {
        public static string GetCollection(string stepName, string collection)
        {
            // For step "Step-1" and collection "loads", this gives
            // pmx.model.steps["Step-1"].loads.
            return "pmx.model.steps[" + PythonValueFormatter.Text(stepName) + "]." + collection;
        }

        public static void AddAmplitude(PythonJournalWriter writer, List<string> arguments,
                                        string amplitudeName, bool replace)
        {
            // The name is resolved through KeptReference. A null or empty result writes nothing,
            // so an item without an amplitude gets no amplitude_name argument.
            amplitudeName = writer.KeptReference("pmx.model.amplitudes", amplitudeName, replace);
            if (string.IsNullOrEmpty(amplitudeName)) return;

            arguments.Add("amplitude_name=" + PythonValueFormatter.Text(amplitudeName));
        }

        public static void AddCoordinateSystem(PythonJournalWriter writer, List<string> arguments,
                                               string coordinateSystemName, bool replace)
        {
            coordinateSystemName = writer.KeptReference("pmx.model.coordinate_systems", coordinateSystemName, replace);
            if (string.IsNullOrEmpty(coordinateSystemName)) return;

            arguments.Add("coordinate_system_name=" + PythonValueFormatter.Text(coordinateSystemName));
        }

        public static void AddPhase(List<string> arguments, bool complex, CaeGlobals.EquationContainer phaseDeg)
        {
            // A phase is written only for complex items that have a phase value.
            if (!complex || phaseDeg == null) return;
            arguments.Add("phase_deg=" + PythonValueFormatter.Equation(phaseDeg));
        }

        public static void AddColor(List<string> arguments, Color color, Color defaultColor, bool replace)
        {
            // Colors are compared by ARGB value, so a named color and an unnamed color with the
            // same channels count as equal. On replace, the color is always written.
            if (!replace && color.ToArgb() == defaultColor.ToArgb()) return;
            arguments.Add("color=" + PythonValueFormatter.Channels(color));
        }
    }
}
