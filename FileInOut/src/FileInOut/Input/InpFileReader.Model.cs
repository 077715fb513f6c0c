/*
 * Builds an FeModel from a keyword input file. The keywords are read once and the mesh is built
 * from them. A single pass over the same list then fills in materials, sections, steps and the
 * boundary conditions, loads and outputs of each step. While a material is open, property keywords
 * are added to it, and the first keyword that is not a property closes it and is then handled
 * normally. Boundary keywords met outside a step are held back and applied to the next step
 * created. Unsupported keywords and load types are reported as messages in errors, and the read
 * carries on.
 */
using CaeGlobals;
using CaeMesh;
using CaeModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FileInOut.Input
{
    public static partial class InpFileReader
    {
        #region Read model

        /// <summary>
        /// Reads the mesh with the materials, sections, steps and their boundary conditions, loads and outputs.
        /// The keywords that are not read are listed in errors.
        /// </summary>
        public static FeModel ReadModel(string fileName, out List<string> errors)
        {
            errors = new List<string>();
            List<InpKeyword> keywords = ReadKeywords(fileName);
            FeModel model = new FeModel(Path.GetFileNameWithoutExtension(fileName));
            model.Properties.ModelSpace = ModelSpaceEnum.ThreeD;
            // The mesh keywords are read here and skipped in the loop below.
            model.Mesh = ReadMesh(keywords, errors, true);
            //
            Material material = null;
            // The step that loads, boundaries and outputs attach to. It is null before the first
            // step, after END STEP, and after a STEP whose procedure could not be read.
            Step step = null;
            int stepCount = 0;
            // BOUNDARY keywords outside a step wait here until the next step is created, and are
            // then cleared so they are applied to that step only.
            List<InpKeyword> modelBoundaries = new List<InpKeyword>();
            HashSet<string> meshKeywords = new HashSet<string>() { "NODE", "ELEMENT", "NSET", "ELSET", "SURFACE", "HEADING" };
            //
            foreach (InpKeyword keyword in keywords)
            {
                if (meshKeywords.Contains(keyword.Name)) continue;
                // Each keyword is first offered to the open material. For example, MATERIAL,
                // ELASTIC, DENSITY, SOLID SECTION adds two properties, then closes the material
                // and reads the section in the same iteration.
                if (material != null && !ReadMaterialProperty(keyword, material)) material = null;
                if (material != null) continue;
                //
                switch (keyword.Name)
                {
                    case "MATERIAL":
                        material = new Material(keyword.Get("NAME"));
                        model.Materials.Add(material.Name, material);
                        break;
                    case "SOLID SECTION":
                    case "SHELL SECTION":
                        ReadSection(keyword, model);
                        break;
                    case "STEP":
                        step = null;
                        stepCount++;
                        // Scans forward from this STEP keyword for the first procedure keyword
                        // that CreateStep accepts, giving up at END STEP. The procedure keywords
                        // themselves are skipped when the loop reaches them.
                        foreach (InpKeyword procedure in keywords.SkipWhile(item => item != keyword).Skip(1))
                        {
                            step = CreateStep(procedure, "Step-" + stepCount);
                            if (step != null || procedure.Name == "END STEP") break;
                        }
                        // Without a step, the loads and outputs that follow are reported as
                        // outside a step, and the boundaries are queued for the next step.
                        if (step == null)
                        {
                            errors.Add("Line " + keyword.LineNumber + ": the step has no supported procedure.");
                            break;
                        }
                        // NLGEOM switches nonlinear geometry on when given bare or with any value
                        // except NO, in any case.
                        step.Nlgeom = keyword.Has("NLGEOM") && !"NO".Equals(keyword.Get("NLGEOM"), StringComparison.OrdinalIgnoreCase);
                        step.Perturbation = keyword.Has("PERTURBATION");
                        if (keyword.Has("INC")) step.MaxIncrements = ParseInt(keyword.Get("INC"));
                        model.StepCollection.AddStep(step);
                        // Boundaries read before this step are applied to it.
                        foreach (InpKeyword boundary in modelBoundaries) ReadBoundary(boundary, step, model);
                        modelBoundaries.Clear();
                        break;
                    // These procedures were already read when their STEP keyword was handled.
                    case "STATIC":
                    case "FREQUENCY":
                    case "BUCKLE":
                    case "HEAT TRANSFER":
                    case "COUPLED TEMPERATURE-DISPLACEMENT":
                    case "UNCOUPLED TEMPERATURE-DISPLACEMENT":
                    case "DYNAMIC":
                        break;
                    case "END STEP":
                        // Resetting the step sends later boundaries to the queue and makes later
                        // loads errors.
                        step = null;
                        break;
                    case "BOUNDARY":
                        if (step == null) modelBoundaries.Add(keyword);
                        else ReadBoundary(keyword, step, model);
                        break;
                    case "CLOAD":
                    case "DLOAD":
                    case "DSLOAD":
                    case "NODE FILE":
                    case "EL FILE":
                    case "NODE PRINT":
                    case "EL PRINT":
                        if (step == null) errors.Add("Line " + keyword.LineNumber + ": *" + keyword.Name + " outside of a step.");
                        else ReadStepItem(keyword, step, model, errors);
                        break;
                    default:
                        errors.Add("Line " + keyword.LineNumber + ": the keyword *" + keyword.Name + " is not supported.");
                        break;
                }
            }
            return model;
        }

        #endregion

        #region Materials and sections

        /// <summary>
        /// Adds the property of a material keyword; returns false for a keyword that is not a material property.
        /// </summary>
        private static bool ReadMaterialProperty(InpKeyword keyword, Material material)
        {
            // Each data line becomes an array of numbers with empty fields dropped, so the
            // trailing comma in "210000, 0.3," adds no value. This runs for every keyword offered
            // while a material is open, before the keyword is known to be a property.
            List<double[]> rows = keyword.DataLines.Select(values => values.Where(value => value.Length > 0)
                                                                           .Select(ParseDouble).ToArray()).ToList();
            switch (keyword.Name)
            {
                case "ELASTIC":
                    // TYPE defaults to isotropic and is compared in upper case.
                    string type = (keyword.Get("TYPE") ?? "ISO").ToUpperInvariant();
                    if (type == "ENGINEERING CONSTANTS")
                    {
                        // Each row is written in two lines: eight constants, then G23 and the temperature
                        List<double[]> joined = new List<double[]>();
                        // Lines are joined in pairs, so four lines give two rows. A last line
                        // without a partner is dropped.
                        for (int i = 0; i + 1 < rows.Count; i += 2) joined.Add(rows[i].Concat(rows[i + 1]).ToArray());
                        // Ten columns: nine constants and the temperature.
                        material.AddProperty(new ElasticEngineeringConstants(GetTable(joined, 10, material)));
                    }
                    else if (type == "LAMINA") material.AddProperty(new ElasticLamina(GetTable(rows, 7, material)));
                    else material.AddProperty(new Elastic(GetTable(rows, 3, material)));
                    return true;
                case "DENSITY":
                    material.AddProperty(new Density(GetTable(rows, 2, material)));
                    return true;
                case "PLASTIC":
                    // HARDENING is matched to the enum ignoring case. An unknown value leaves
                    // hardening at the enum's zero value, because TryParse sets its output to the
                    // default on failure.
                    Enum.TryParse(keyword.Get("HARDENING") ?? "Isotropic", true, out PlasticHardening hardening);
                    // No material is passed, so a plastic curve with many rows does not mark the
                    // material as temperature dependent.
                    material.AddProperty(new Plastic(GetTable(rows, 3, null), hardening));
                    return true;
                case "EXPANSION":
                    ThermalExpansion expansion = new ThermalExpansion(GetTable(rows, 2, material));
                    // ZERO gives the zero temperature of the expansion as a value.
                    if (keyword.Has("ZERO"))
                        expansion.ZeroTemperature = new EquationContainer(typeof(StringDoubleConverter),
                                                                          ParseDouble(keyword.Get("ZERO")), null, false);
                    material.AddProperty(expansion);
                    return true;
                case "CONDUCTIVITY":
                    material.AddProperty(new ThermalConductivity(GetTable(rows, 2, material)));
                    return true;
                case "SPECIFIC HEAT":
                    material.AddProperty(new SpecificHeat(GetTable(rows, 2, material)));
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// The rows with the temperature, 0 if not given, in the last column; more than one row makes the material
        /// temperature dependent.
        /// </summary>
        private static double[][] GetTable(List<double[]> rows, int numOfColumns, Material material)
        {
            // Only a table with more than one row marks the material as temperature dependent.
            if (material != null && rows.Count > 1) material.TemperatureDependent = true;
            return rows.Select(row =>
            {
                double[] values = new double[numOfColumns];
                // Each row is padded with zeros or cut to the column count. For example, {210000,
                // 0.3} with three columns becomes {210000, 0.3, 0}, so a missing temperature reads
                // as 0.
                Array.Copy(row, values, Math.Min(row.Length, numOfColumns));
                return values;
            }).ToArray();
        }
        private static void ReadSection(InpKeyword keyword, FeModel model)
        {
            // Sections are numbered from the current count, so the third section read is named
            // Section-3.
            string name = "Section-" + (model.Sections.Count + 1);
            string elementSetName = keyword.Get("ELSET");
            string materialName = keyword.Get("MATERIAL");
            // The thickness is the first field of the first data line, or 1 when that field is
            // absent or empty.
            double thickness = keyword.DataLines.Count > 0 && keyword.DataLines[0][0].Length > 0 ?
                               ParseDouble(keyword.DataLines[0][0]) : 1;
            Section section;
            if (keyword.Name == "SOLID SECTION")
                section = new SolidSection(name, materialName, elementSetName, RegionTypeEnum.ElementSetName, thickness, false);
            else
            {
                ShellSection shell = new ShellSection(name, materialName, elementSetName, RegionTypeEnum.ElementSetName,
                                                      thickness, false);
                // OFFSET is stored as a value on the shell section.
                if (keyword.Has("OFFSET")) shell.Offset.SetEquationFromValue(ParseDouble(keyword.Get("OFFSET")), false);
                section = shell;
            }
            model.Sections.Add(name, section);
        }

        #endregion

        #region Steps

        private static Step CreateStep(InpKeyword keyword, string name)
        {
            // Without data lines, data is empty and every field falls back to its default.
            string[] data = keyword.DataLines.Count > 0 ? keyword.DataLines[0] : new string[0];
            // Returns the field at the index when it exists and is not empty, else the given
            // default.
            Func<int, double, double> value = (index, defaultValue) =>
                index < data.Length && data[index].Length > 0 ? ParseDouble(data[index]) : defaultValue;
            Step step;
            switch (keyword.Name)
            {
                case "STATIC":
                case "DYNAMIC":
                case "HEAT TRANSFER":
                case "COUPLED TEMPERATURE-DISPLACEMENT":
                case "UNCOUPLED TEMPERATURE-DISPLACEMENT":
                    StaticStep staticStep;
                    if (keyword.Name == "DYNAMIC")
                    {
                        DynamicStep dynamic = new DynamicStep(name);
                        if (keyword.Has("ALPHA")) dynamic.Alpha = ParseDouble(keyword.Get("ALPHA"));
                        if (keyword.Has("EXPLICIT")) dynamic.SolutionProcedure = SolutionProcedureEnum.Explicit;
                        staticStep = dynamic;
                    }
                    else if (keyword.Name == "STATIC") staticStep = new StaticStep(name);
                    else
                    {
                        HeatTransferStep heat = keyword.Name == "HEAT TRANSFER" ? new HeatTransferStep(name) :
                                                keyword.Name.StartsWith("COUPLED") ? new CoupledTempDispStep(name) :
                                                new UncoupledTempDispStep(name);
                        heat.SteadyState = keyword.Has("STEADY STATE");
                        if (keyword.Has("DELTMX")) heat.Deltmx = ParseDouble(keyword.Get("DELTMX"));
                        staticStep = heat;
                    }
                    // Incrementation and times change only when a data line exists. DIRECT selects
                    // direct incrementation, otherwise automatic.
                    if (data.Length > 0)
                    {
                        staticStep.IncrementationType = keyword.Has("DIRECT") ? IncrementationTypeEnum.Direct :
                                                                                IncrementationTypeEnum.Automatic;
                        // The fields in order are initial increment, time period, minimum
                        // increment and maximum increment. For example, "0.1, 1" sets the first
                        // two and keeps the defaults of the others.
                        staticStep.InitialTimeIncrement = value(0, staticStep.InitialTimeIncrement);
                        staticStep.TimePeriod = value(1, staticStep.TimePeriod);
                        staticStep.MinTimeIncrement = value(2, staticStep.MinTimeIncrement);
                        staticStep.MaxTimeIncrement = value(3, staticStep.MaxTimeIncrement);
                    }
                    step = staticStep;
                    break;
                case "FREQUENCY":
                    FrequencyStep frequency = new FrequencyStep(name);
                    // A fractional count is truncated by the cast.
                    frequency.NumOfFrequencies = (int)value(0, frequency.NumOfFrequencies);
                    // A missing frequency bound is stored as NaN.
                    frequency.LowerFrequency = value(1, double.NaN);
                    frequency.UpperFrequency = value(2, double.NaN);
                    // Storage is on only for the value YES, ignoring case.
                    frequency.Storage = "YES".Equals(keyword.Get("STORAGE"), StringComparison.OrdinalIgnoreCase);
                    step = frequency;
                    break;
                case "BUCKLE":
                    BuckleStep buckle = new BuckleStep(name);
                    buckle.NumOfBucklingFactors = (int)value(0, buckle.NumOfBucklingFactors);
                    buckle.Accuracy = value(1, buckle.Accuracy);
                    step = buckle;
                    break;
                default:
                    // Null tells the STEP scan in ReadModel to keep looking for a procedure.
                    return null;
            }
            // Spaces are removed before matching, so a two-word solver name is matched as one word
            // ignoring case. An unknown or missing solver leaves the step's solver type as it was.
            string solver = (keyword.Get("SOLVER") ?? "").Replace(" ", "");
            if (Enum.TryParse(solver, true, out SolverTypeEnum solverType)) step.SolverType = solverType;
            return step;
        }
        /// <summary>
        /// The node set of a region given by a node set name or a node id; a node id gets a node set.
        /// </summary>
        private static string GetNodeSetName(string region, FeModel model)
        {
            // A region that is not an integer is used as a set name as given.
            if (!int.TryParse(region, out int nodeId)) return region;
            string name = "Node-" + nodeId;
            // The set for a node id is created once, so "12" in several keywords reuses Node-12.
            if (!model.Mesh.NodeSets.ContainsKey(name)) model.Mesh.NodeSets.Add(name, new FeNodeSet(name, new int[] { nodeId }));
            return name;
        }
        /// <summary>
        /// Lines "region, first dof, last dof, value": a region with U1 to U3 (and the rotations) fixed to zero is a
        /// fixed boundary condition, else a displacement and rotation.
        /// </summary>
        private static void ReadBoundary(InpKeyword keyword, Step step, FeModel model)
        {
            // Collects the values of degrees of freedom 1 to 11 per region, where null means not
            // given. Several lines for one region merge into the same array.
            OrderedDictionary<string, double?[]> regionDofs = new OrderedDictionary<string, double?[]>("Regions");
            foreach (string[] values in keyword.DataLines)
            {
                string region = GetNodeSetName(values[0], model);
                if (!regionDofs.TryGetValue(region, out double?[] dofs))
                {
                    dofs = new double?[11];
                    regionDofs.Add(region, dofs);
                }
                int first = ParseInt(values[1]);
                // The last degree of freedom defaults to the first and the value to 0. So "NALL,
                // 1, 3" sets degrees 1 to 3 of NALL to zero.
                int last = values.Length > 2 && values[2].Length > 0 ? ParseInt(values[2]) : first;
                double value = values.Length > 3 && values[3].Length > 0 ? ParseDouble(values[3]) : 0;
                // Degrees of freedom above 11 are ignored.
                for (int dof = first; dof <= last && dof <= 11; dof++) dofs[dof - 1] = value;
            }
            foreach (var entry in regionDofs)
            {
                double?[] dofs = entry.Value;
                string name;
                BoundaryCondition boundaryCondition;
                // A value for degree 11 makes the region a temperature condition, and its other
                // degrees are not used.
                if (dofs[10].HasValue)
                {
                    name = GetNewName(step.BoundaryConditions.Keys, "Temperature");
                    boundaryCondition = new TemperatureBC(name, entry.Key, RegionTypeEnum.NodeSetName, dofs[10].Value, false, false);
                }
                else if (dofs.Take(3).All(dof => dof == 0) && dofs.Skip(3).Take(3).All(dof => dof == null || dof == 0))
                {
                    name = GetNewName(step.BoundaryConditions.Keys, "Fixed");
                    boundaryCondition = new FixedBC(name, entry.Key, RegionTypeEnum.NodeSetName, false);
                }
                else
                {
                    name = GetNewName(step.BoundaryConditions.Keys, "Displacement_rotation");
                    DisplacementRotation displacement = new DisplacementRotation(name, entry.Key, RegionTypeEnum.NodeSetName,
                                                                                 false, false, 0);
                    EquationContainer[] containers = { displacement.U1, displacement.U2, displacement.U3,
                                                       displacement.UR1, displacement.UR2, displacement.UR3 };
                    for (int i = 0; i < 6; i++)
                    {
                        // Only the degrees that were given receive a value.
                        if (dofs[i].HasValue) containers[i].SetEquationFromValue(dofs[i].Value, false);
                    }
                    boundaryCondition = displacement;
                }
                // Names take the lowest free number, so a second fixed region in the step gets
                // Fixed-2.
                step.BoundaryConditions.Add(name, boundaryCondition);
            }
        }
        private static void ReadStepItem(InpKeyword keyword, Step step, FeModel model, List<string> errors)
        {
            switch (keyword.Name)
            {
                case "CLOAD":
                    // Forces are summed per region and degree of freedom, so two lines with "N, 2,
                    // 5" give 10 in direction 2.
                    OrderedDictionary<string, double[]> regionForces = new OrderedDictionary<string, double[]>("Regions");
                    foreach (string[] values in keyword.DataLines)
                    {
                        string region = GetNodeSetName(values[0], model);
                        if (!regionForces.TryGetValue(region, out double[] forces))
                        {
                            forces = new double[6];
                            regionForces.Add(region, forces);
                        }
                        int dof = ParseInt(values[1]);
                        // Degrees of freedom outside 1 to 6 are ignored.
                        if (dof >= 1 && dof <= 6) forces[dof - 1] += ParseDouble(values[2]);
                    }
                    foreach (var entry in regionForces)
                    {
                        double[] f = entry.Value;
                        // Forces and moments of one region become separate loads, and a group
                        // whose three values are all zero adds no load.
                        if (f[0] != 0 || f[1] != 0 || f[2] != 0)
                        {
                            string name = GetNewName(step.Loads.Keys, "Concentrated_force");
                            step.Loads.Add(name, new CLoad(name, entry.Key, RegionTypeEnum.NodeSetName, f[0], f[1], f[2],
                                                           false, false, 0, false));
                        }
                        if (f[3] != 0 || f[4] != 0 || f[5] != 0)
                        {
                            string name = GetNewName(step.Loads.Keys, "Moment");
                            step.Loads.Add(name, new MomentLoad(name, entry.Key, RegionTypeEnum.NodeSetName, f[3], f[4], f[5],
                                                                false, false, 0));
                        }
                    }
                    break;
                case "DLOAD":
                case "DSLOAD":
                    foreach (string[] values in keyword.DataLines)
                    {
                        // Fields are region, load type, magnitude and, for GRAV, a direction. P is
                        // read only from DSLOAD. P under DLOAD and any other type are reported.
                        string type = values[1].ToUpperInvariant();
                        if (type == "P" && keyword.Name == "DSLOAD")
                        {
                            string name = GetNewName(step.Loads.Keys, "Pressure");
                            step.Loads.Add(name, new DLoad(name, values[0], RegionTypeEnum.SurfaceName, ParseDouble(values[2]),
                                                           false, false, 0, false));
                        }
                        else if (type == "GRAV")
                        {
                            string name = GetNewName(step.Loads.Keys, "Gravity");
                            GravityLoad gravity = new GravityLoad(name, values[0], RegionTypeEnum.ElementSetName, false, false, 0);
                            double g = ParseDouble(values[2]);
                            // Each component is the magnitude times the direction field. For
                            // example, "EALL, GRAV, 9.81, 0, 0, -1" gives F3 = -9.81.
                            gravity.F1.SetEquationFromValue(g * ParseDouble(values[3]), false);
                            gravity.F2.SetEquationFromValue(g * ParseDouble(values[4]), false);
                            gravity.F3.SetEquationFromValue(g * ParseDouble(values[5]), false);
                            step.Loads.Add(name, gravity);
                        }
                        else errors.Add("Line " + keyword.LineNumber + ": the load type " + type + " is not supported.");
                    }
                    break;
                case "NODE FILE":
                    NodalFieldOutput nodalField = new NodalFieldOutput(GetNewName(step.FieldOutputs.Keys, "NF-Output"),
                                                                       GetVariables<NodalFieldVariable>(keyword));
                    AddFieldOutput(keyword, nodalField, step);
                    break;
                case "EL FILE":
                    ElementFieldOutput elementField = new ElementFieldOutput(GetNewName(step.FieldOutputs.Keys, "EF-Output"),
                                                                             GetVariables<ElementFieldVariable>(keyword));
                    AddFieldOutput(keyword, elementField, step);
                    break;
                case "NODE PRINT":
                    NodalHistoryOutput nodalHistory = new NodalHistoryOutput(GetNewName(step.HistoryOutputs.Keys, "NH-Output"),
                                                                             GetVariables<NodalHistoryVariable>(keyword));
                    // The region of a node history output is the NSET parameter.
                    nodalHistory.RegionName = keyword.Get("NSET");
                    nodalHistory.RegionType = RegionTypeEnum.NodeSetName;
                    AddHistoryOutput(keyword, nodalHistory, step);
                    break;
                case "EL PRINT":
                    ElementHistoryOutput elementHistory = new ElementHistoryOutput(GetNewName(step.HistoryOutputs.Keys, "EH-Output"),
                                                                                   GetVariables<ElementHistoryVariable>(keyword));
                    // The region of an element history output is the ELSET parameter.
                    elementHistory.RegionName = keyword.Get("ELSET");
                    elementHistory.RegionType = RegionTypeEnum.ElementSetName;
                    AddHistoryOutput(keyword, elementHistory, step);
                    break;
            }
        }
        private static T GetVariables<T>(InpKeyword keyword) where T : struct, Enum
        {
            long flags = 0;
            foreach (string value in keyword.DataLines.SelectMany(values => values))
            {
                // Every field that names a member of the flags enum, ignoring case, adds its bits.
                // Unknown names are skipped, so two known names give both flags combined.
                if (Enum.TryParse(value, true, out T variable)) flags |= Convert.ToInt64(variable);
            }
            return (T)Enum.ToObject(typeof(T), flags);
        }
        private static void AddFieldOutput(InpKeyword keyword, FieldOutput fieldOutput, Step step)
        {
            // GLOBAL is on unless it is given as NO.
            fieldOutput.Global = !"NO".Equals(keyword.Get("GLOBAL"), StringComparison.OrdinalIgnoreCase);
            fieldOutput.LastIterations = keyword.Has("LAST ITERATIONS");
            fieldOutput.ContactElements = keyword.Has("CONTACT ELEMENTS");
            // FREQUENCY sets the output frequency of the whole step, so the last output keyword in
            // a step that gives it decides.
            if (keyword.Has("FREQUENCY")) step.OutputFrequency = ParseInt(keyword.Get("FREQUENCY"));
            step.FieldOutputs.Add(fieldOutput.Name, fieldOutput);
        }
        private static void AddHistoryOutput(InpKeyword keyword, HistoryOutput historyOutput, Step step)
        {
            historyOutput.Global = !"NO".Equals(keyword.Get("GLOBAL"), StringComparison.OrdinalIgnoreCase);
            string totals = (keyword.Get("TOTALS") ?? "NO").ToUpperInvariant();
            // TOTALS accepts YES and ONLY in any case; anything else, or none, means no totals.
            historyOutput.TotalsType = totals == "YES" ? TotalsTypeEnum.Yes : totals == "ONLY" ? TotalsTypeEnum.Only : TotalsTypeEnum.No;
            step.HistoryOutputs.Add(historyOutput.Name, historyOutput);
        }
        private static string GetNewName(IEnumerable<string> existingNames, string prefix)
        {
            // Existing names are compared ignoring case, and the lowest free number is used. With
            // Fixed-1 and Fixed-3 present, this gives Fixed-2.
            HashSet<string> names = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
            int count = 1;
            while (names.Contains(prefix + "-" + count)) count++;
            return prefix + "-" + count;
        }

        #endregion
    }
}
