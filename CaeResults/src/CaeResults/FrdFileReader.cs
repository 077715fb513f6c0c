/*
 * Parses a CalculiX ASCII .frd file line by line into a mesh and a list of nodal result blocks,
 * then hands both to FeResults. Read scans for block headers and passes the line index to
 * ReadNodes, ReadElements or ReadResultBlock. Each of these reads lines up to its ' -3' terminator
 * and returns that line's index, so the outer loop resumes after it. Step and increment numbers
 * live in locals of Read and are stamped onto each FieldData before its block is read. After the
 * scan, a block whose name is a real block's name plus 'I' is folded into that block as imaginary
 * values and is not added as a field of its own.
 */
using CaeGlobals;
using CaeMesh;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CaeResults
{
    /// <summary>
    /// Reads the results file CalculiX writes (.frd, ASCII): the nodes (block 2C), the elements (block 3C) and the nodal
    /// result blocks (100C) of each increment of each step.
    /// </summary>
    public static class FrdFileReader
    {
        // Variables                                                                                                                
        private static readonly Dictionary<string, string> _componentNames = new Dictionary<string, string>()
        {
            { "D1", "U1" }, { "D2", "U2" }, { "D3", "U3" },
            { "SXX", "S11" }, { "SYY", "S22" }, { "SZZ", "S33" }, { "SXY", "S12" }, { "SYZ", "S23" }, { "SZX", "S13" },
            { "EXX", "E11" }, { "EYY", "E22" }, { "EZZ", "E33" }, { "EXY", "E12" }, { "EYZ", "E23" }, { "EZX", "E13" },
            { "MEXX", "ME11" }, { "MEYY", "ME22" }, { "MEZZ", "ME33" }, { "MEXY", "ME12" }, { "MEYZ", "ME23" },
            { "MEZX", "ME13" }
        };


        // Methods                                                                                                                  
        public static FeResults Read(string fileName)
        {
            // The whole file is held in memory so that each block reader can index ahead and hand
            // back the index where it stopped.
            string[] lines = File.ReadAllLines(fileName);
            Dictionary<int, FeNode> nodes = new Dictionary<int, FeNode>();
            Dictionary<int, FeElement> elements = new Dictionary<int, FeElement>();
            // Each entry is one result block as read: its field data (step, increment, time,
            // name), its field, and the node ids its values belong to, in file order.
            List<Tuple<FieldData, Field, int[]>> blocks = new List<Tuple<FieldData, Field, int[]>>();
            //
            int stepId = 0;
            // Increment numbering restarts at 1 for every step id. stepIncrementCount keeps the
            // last number handed out for each step, so a step id that appears again later
            // continues its count instead of starting over.
            int incrementId = 0;
            // The key is the step id plus the counter text of the 100C header. A new increment
            // starts only when the key differs from the previous result block's key, so all fields
            // of one increment share one number.
            string incrementKey = null;
            Dictionary<int, int> stepIncrementCount = new Dictionary<int, int>();
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // The last token of the header picks the id width (see GetIdWidth). ReadNodes
                // returns the index of the terminating line, which the loop's i++ then skips.
                if (line.StartsWith("    2C")) i = ReadNodes(lines, i + 1, GetIdWidth(line), nodes);
                else if (line.StartsWith("    3C")) i = ReadElements(lines, i + 1, elements);
                else if (line.StartsWith("    1PSTEP")) stepId = ParseInt(line, 48, 12);
                else if (line.StartsWith("  100C"))
                {
                    // The increment changes with the step counter of the block; modes of a frequency step too
                    string key = stepId + "_" + line.Substring(58, Math.Min(5, line.Length - 58));
                    // Consecutive blocks with the same key share an increment. In step 1, two
                    // blocks with one counter text followed by a block with another get increments
                    // 1, 1 and 2.
                    if (key != incrementKey)
                    {
                        incrementKey = key;
                        // TryGetValue leaves incrementId at 0 for a step not seen before, so that
                        // step's first increment becomes 1.
                        stepIncrementCount.TryGetValue(stepId, out incrementId);
                        incrementId++;
                        stepIncrementCount[stepId] = incrementId;
                    }
                    // The field name is not known yet; ReadResultBlock sets it from the block's -4
                    // line.
                    FieldData fieldData = new FieldData(null, null, stepId, incrementId);
                    // The time is the 12 characters from column 12 of the 100C header, narrowed to
                    // float.
                    fieldData.Time = (float)ParseDouble(line, 12, 12);
                    fieldData.StepType = GetStepType(line);
                    // The id width of the value lines is taken from the 100C header itself, by the
                    // same rule as for the node block.
                    i = ReadResultBlock(lines, i + 1, GetIdWidth(line), fieldData, blocks);
                }
            }
            //
            // The imaginary parts of complex results (DISPI, ...) join the components of their real parts (DISP, ...)
            var imaginaryBlocks = blocks.Where(block => block.Item1.Name.EndsWith("I") &&
                                                        blocks.Any(real => IsRealPart(real, block))).ToArray();
            // For each imaginary block, the first real block with the same base name, step and
            // increment receives the imaginary values of every component name the real field also
            // has. Components found only in the imaginary block are dropped.
            foreach (var block in imaginaryBlocks)
            {
                Field real = blocks.First(realBlock => IsRealPart(realBlock, block)).Item2;
                foreach (FieldComponent component in block.Item2.Components.Values)
                {
                    if (real.ContainsComponent(component.Name))
                        real.Components[component.Name].ImaginaryValues = component.Values;
                }
            }
            //
            FeMesh mesh = new FeMesh(nodes, elements, MeshRepresentation.Results);
            FeResults results = new FeResults(fileName, mesh);
            // Except removes the merged imaginary blocks, so only real and ordinary blocks become
            // fields, still in file order.
            foreach (var block in blocks.Except(imaginaryBlocks)) results.AddField(block.Item1, block.Item2, block.Item3);
            return results;
        }
        private static bool IsRealPart(Tuple<FieldData, Field, int[]> real, Tuple<FieldData, Field, int[]> imaginary)
        {
            // DISP of step 1, increment 2 pairs with DISPI of step 1, increment 2 only; the same
            // name in another step or increment does not match.
            return real.Item1.Name + "I" == imaginary.Item1.Name && real.Item1.StepId == imaginary.Item1.StepId &&
                   real.Item1.StepIncrementId == imaginary.Item1.StepIncrementId;
        }
        /// <summary>
        /// The width of the node ids of a block: 5 in the short format (0) the header ends with, 10 in the long one (1).
        /// </summary>
        private static int GetIdWidth(string header)
        {
            // A header ending in the token '0' gives width 5; any other last token, such as '1',
            // gives 10.
            string[] record = header.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return record[record.Length - 1] == "0" ? 5 : 10;
        }
        private static int ReadNodes(string[] lines, int start, int idWidth, Dictionary<int, FeNode> nodes)
        {
            int i;
            // Each node line holds the id after the 3-character record key, followed by three
            // 12-character coordinates. The loop stops at a ' -3' line or at the end of the file.
            for (i = start; i < lines.Length && !lines[i].StartsWith(" -3"); i++)
            {
                string line = lines[i];
                int id = ParseInt(line, 3, idWidth);
                int column = 3 + idWidth;
                // At width 5 the id sits in columns 3 to 7, x starts at 8, y at 20 and z at 32. A
                // repeated id overwrites the earlier node.
                nodes[id] = new FeNode(id, ParseDouble(line, column, 12), ParseDouble(line, column + 12, 12),
                                       ParseDouble(line, column + 24, 12));
            }
            return i;
        }
        private static int ReadElements(string[] lines, int start, Dictionary<int, FeElement> elements)
        {
            int i = start;
            // The width comes from the 3C header, which is the line just before start.
            int idWidth = GetIdWidth(lines[start - 1]);
            while (i < lines.Length && !lines[i].StartsWith(" -3"))
            {
                int id = ParseInt(lines[i], 3, idWidth);
                // The element type follows the id in a 5-character field; the ' -2' lines after
                // the element line hold its node ids.
                int type = ParseInt(lines[i], 3 + idWidth, 5);
                List<int> nodeIds = new List<int>();
                i++;
                while (i < lines.Length && lines[i].StartsWith(" -2"))
                {
                    string nodeLine = lines[i];
                    // The number of ids on a line is its length minus the 3-character key, divided
                    // by the id width. A 53-character line at width 10 gives 5 ids.
                    nodeIds.AddRange(Enumerable.Range(0, (nodeLine.Length - 3) / idWidth)
                                               .Select(j => ParseInt(nodeLine, 3 + idWidth * j, idWidth)));
                    i++;
                }
                FeElement element = CreateElement(id, type, nodeIds.ToArray());
                // Types that CreateElement does not map give null and are left out of the mesh,
                // but their lines are still consumed.
                if (element != null) elements[id] = element;
            }
            return i;
        }
        private static FeElement CreateElement(int id, int frdType, int[] n)
        {
            // Maps the frd element type number to the mesh element class. The node order is passed
            // through unchanged except for the 20-node and 15-node solids.
            switch (frdType)
            {
                case 1: return new LinearHexaElement(id, n);
                case 2: return new LinearWedgeElement(id, n);
                case 3: return new LinearTetraElement(id, n);
                // The frd writes the mid-side nodes of the vertical edges before those of the top face
                case 4:
                    // Of the 20 nodes, 0 to 11 stay in place, then come 16 to 19 and then 12 to
                    // 15, so the two groups of four swap places.
                    return new ParabolicHexaElement(id, n.Take(12).Concat(n.Skip(16).Take(4)).Concat(n.Skip(12).Take(4))
                                                         .ToArray());
                case 5:
                    // Of the 15 nodes, 0 to 8 stay in place, then come 12 to 14 and then 9 to 11.
                    return new ParabolicWedgeElement(id, n.Take(9).Concat(n.Skip(12).Take(3)).Concat(n.Skip(9).Take(3))
                                                          .ToArray());
                case 6: return new ParabolicTetraElement(id, n);
                case 7: return new LinearTriangleElement(id, n);
                case 8: return new ParabolicTriangleElement(id, n);
                case 9: return new LinearQuadrilateralElement(id, n);
                case 10: return new ParabolicQuadrilateralElement(id, n);
                case 11: return new LinearBeamElement(id, n);
                case 12: return new ParabolicBeamElement(id, n);
                default: return null;
            }
        }
        private static int ReadResultBlock(string[] lines, int start, int idWidth, FieldData fieldData,
                                           List<Tuple<FieldData, Field, int[]>> blocks)
        {
            int i = start;
            // -4  NAME  numberOfComponents  location
            string[] header = lines[i].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string fieldName = header[1];
            i++;
            // -5  NAME  menu  type  index1  index2  exists
            List<string> componentNames = new List<string>();
            // The data type starts as scalar. Types 4 or 14 make it a tensor for good, while types
            // 2 or 12 make it a vector only if it is still scalar, so a tensor is never lowered.
            DataTypeEnum dataType = DataTypeEnum.Scalar;
            for (; i < lines.Length && lines[i].StartsWith(" -5"); i++)
            {
                string line = lines[i];
                // The component name takes the 8 characters after the 5-character key. The rest of
                // the line is split on spaces, and its second token is the component type.
                string name = line.Substring(5, 8).Trim();
                string[] record = line.Substring(13).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int type = int.Parse(record[1]);
                if (type == 4 || type == 14) dataType = DataTypeEnum.Tensor;
                else if ((type == 2 || type == 12) && dataType == DataTypeEnum.Scalar) dataType = DataTypeEnum.Vector;
                // Components computed by the reader (ALL) are not written
                if (record.Length > 4 && record[4].StartsWith("1")) continue;
                string componentName;
                // Known frd names are renamed, for example D1 to U1 and SXY to S12; other names
                // are kept as they are. The order of componentNames is the order of the values on
                // each node line.
                if (!_componentNames.TryGetValue(name, out componentName)) componentName = name;
                componentNames.Add(componentName);
            }
            // -1  node  values (6 a line, continued on -2 lines)
            List<int> nodeIds = new List<int>();
            // One value list per kept component, in the same order as componentNames.
            List<float>[] values = componentNames.Select(name => new List<float>()).ToArray();
            for (; i < lines.Length && !lines[i].StartsWith(" -3"); i++)
            {
                string line = lines[i];
                // A ' -1' line starts a new node; the ' -2' continuation lines that follow add
                // further values to the same node.
                if (line.StartsWith(" -1")) nodeIds.Add(ParseInt(line, 3, idWidth));
                int count = (line.Length - 3 - idWidth) / 12;
                // first counts the lists already complete for the current node, which is the index
                // of the next component to fill. With 8 components and 6 values on the -1 line,
                // first is 6 on the following -2 line, so its values go to components 6 and 7.
                int first = values.Count(v => v.Count == nodeIds.Count);
                // Values beyond the number of kept components are not stored.
                for (int j = 0; j < count && first + j < values.Length; j++)
                    values[first + j].Add((float)ParseDouble(line, 3 + idWidth + 12 * j, 12));
            }
            //
            Field field = new Field(fieldName, dataType);
            for (int j = 0; j < componentNames.Count; j++) field.AddComponent(componentNames[j], values[j].ToArray());
            fieldData.Name = fieldName;
            // The node ids are stored beside the field so that each value can be matched to its
            // node.
            blocks.Add(new Tuple<FieldData, Field, int[]>(fieldData, field, nodeIds.ToArray()));
            // Returns the index of the ' -3' line, or the line count if the file ends first.
            return i;
        }
        private static StepTypeEnum GetStepType(string line)
        {
            // The step type is read from the two characters at column 56 of the 100C header. A
            // header shorter than 58 characters counts as type 0, which gives static.
            int type = line.Length >= 58 ? ParseInt(line, 56, 2) : 0;
            // Type 2 is split by the header text: a header containing BUCKL is buckling, and any
            // other is frequency.
            if (type == 2) return line.Contains("BUCKL") ? StepTypeEnum.Buckling : StepTypeEnum.Frequency;
            if (type == 1) return StepTypeEnum.Dynamic;
            return StepTypeEnum.Static;
        }
        private static int ParseInt(string line, int start, int length)
        {
            // The field is clipped at the end of the line, so a shorter last field still parses.
            // The invariant culture makes the parse independent of the machine's settings.
            return int.Parse(line.Substring(start, Math.Min(length, line.Length - start)).Trim(), CultureInfo.InvariantCulture);
        }
        private static double ParseDouble(string line, int start, int length)
        {
            // NumberStyles.Float accepts a sign, a decimal point and an exponent, such as
            // -1.23456E+02. The invariant culture fixes the decimal point to '.'.
            return double.Parse(line.Substring(start, length).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
