/*
 * Writes the journal call that adds or replaces a section in pmx.model.sections. It supports
 * solid, composite shell, shell, membrane, point mass and distributed mass sections. Emit resolves
 * the region and the material reference once, then picks a method named after the verb and the
 * section type. Positional and keyword arguments are added in the order that type needs. The call
 * is followed by the item state and the command count.
 */
using System;
using System.Collections.Generic;

namespace PrePoMax.Python.Journal
{
    public static class PythonSectionEmitter
    {
        public static void Add(PythonJournalWriter writer, CaeModel.Section section)
        {
            Emit(writer, "add", null, section);
        }

        public static void Replace(PythonJournalWriter writer, string oldName, CaeModel.Section section)
        {
            Emit(writer, "replace", oldName, section);
        }

        private static void Emit(PythonJournalWriter writer, string verb, string oldName,
                                 CaeModel.Section section)
        {
            bool replace = oldName != null;

            string region = PythonRegionEmitter.EmitKept(writer, section.RegionName, section.RegionType,
                                                         section.CreationData, replace);

            // The material is resolved for every type, but only solid, shell and membrane sections
            // pass it on. A null result becomes a null expression.
            string materialName = writer.KeptReference("pmx.model.materials", section.MaterialName, replace);
            string materialExpression = materialName == null ? null : PythonValueFormatter.Text(materialName);

            List<string> arguments = new List<string>();
            // On replace, the old name comes first, followed by the new name.
            if (oldName != null)
            {
                arguments.Add(PythonValueFormatter.Text(oldName));
            }
            arguments.Add(PythonValueFormatter.Text(section.Name));

            string type;
            // CompositeShellSection is tested before ShellSection, so a composite section gets the
            // composite form even if it would also pass the shell test.
            if (section is CaeModel.SolidSection)
            {
                CaeModel.SolidSection solid = (CaeModel.SolidSection)section;
                type = verb + "_solid";
                // For solid, shell and membrane sections, the material comes before the region.
                // The other types take only the region.
                PythonJournalWriter.AddPositional(arguments, "material_name", materialExpression);
                PythonJournalWriter.AddPositional(arguments, "region", region);
                // A thickness is written only for 2D solids.
                if (solid.TwoD)
                {
                    arguments.Add("thickness=" + PythonValueFormatter.Equation(solid.Thickness));
                }
            }
            else if (section is CaeModel.CompositeShellSection)
            {
                CaeModel.CompositeShellSection comp = (CaeModel.CompositeShellSection)section;
                type = verb + "_composite_shell";
                PythonJournalWriter.AddPositional(arguments, "region", region);
                // Each layer becomes a list of thickness, material name and angle, for example [2,
                // "Steel", 45]. Layer material names are formatted directly rather than resolved
                // through KeptReference. With no layers, layers=[] is written.
                List<string> layers = new List<string>();
                foreach (CaeModel.CompositeLayer layer in comp.Layers)
                {
                    layers.Add("[" + PythonValueFormatter.Equation(layer.Thickness) + ", " +
                               PythonValueFormatter.Text(layer.MaterialName) + ", " +
                               PythonValueFormatter.Equation(layer.Angle) + "]");
                }
                arguments.Add("layers=[" + string.Join(", ", layers) + "]");
                arguments.Add("offset=" + PythonValueFormatter.Equation(comp.Offset));
                // symmetric is written when true, and on replace also when false.
                if (replace || comp.Symmetric)
                {
                    arguments.Add("symmetric=" + (comp.Symmetric ? "True" : "False"));
                }
            }
            else if (section is CaeModel.ShellSection)
            {
                CaeModel.ShellSection shell = (CaeModel.ShellSection)section;
                type = verb + "_shell";
                PythonJournalWriter.AddPositional(arguments, "material_name", materialExpression);
                PythonJournalWriter.AddPositional(arguments, "region", region);
                arguments.Add("thickness=" + PythonValueFormatter.Equation(shell.Thickness));
                arguments.Add("offset=" + PythonValueFormatter.Equation(shell.Offset));
            }
            else if (section is CaeModel.MembraneSection)
            {
                CaeModel.MembraneSection membrane = (CaeModel.MembraneSection)section;
                type = verb + "_membrane";
                PythonJournalWriter.AddPositional(arguments, "material_name", materialExpression);
                PythonJournalWriter.AddPositional(arguments, "region", region);
                arguments.Add("thickness=" + PythonValueFormatter.Equation(membrane.Thickness));
                arguments.Add("offset=" + PythonValueFormatter.Equation(membrane.Offset));
            }
            else if (section is CaeModel.PointMassSection)
            {
                CaeModel.PointMassSection pms = (CaeModel.PointMassSection)section;
                type = verb + "_point_mass";
                // Mass sections take no material; the mass is always written.
                PythonJournalWriter.AddPositional(arguments, "region", region);
                arguments.Add("mass=" + PythonValueFormatter.Equation(pms.Mass));
            }
            else if (section is CaeModel.DistributedMassSection)
            {
                CaeModel.DistributedMassSection dms = (CaeModel.DistributedMassSection)section;
                type = verb + "_distributed_mass";
                PythonJournalWriter.AddPositional(arguments, "region", region);
                arguments.Add("mass=" + PythonValueFormatter.Equation(dms.Mass));
            }
            else
            {
                throw new NotSupportedException("the section type " + section.GetType().Name + " has no API form");
            }

            // The state call reuses the section collection so that it applies to the section just
            // written.
            writer.Statement(writer.Call("pmx.model.sections", type, arguments.ToArray()));
            PythonModelItemEmitter.EmitState(writer, "pmx.model.sections", section);
            writer.CountEmittedCommand();
        }
    }
}
