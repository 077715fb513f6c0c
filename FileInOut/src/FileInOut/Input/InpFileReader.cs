/*
 * Turns the text of an .inp file into a mesh in two passes. First, ReadKeywords splits the lines
 * into keyword blocks, each with its parameters and comma separated data lines. Then ReadMesh
 * walks those blocks in file order, collecting nodes, elements and node and element sets into
 * dictionaries. The FeMesh is built and the sets are added to it only after every block is seen,
 * and surfaces are read last so they can name any set of the file. Unsupported element types and
 * surface lines without a face name are collected as error messages, while malformed numbers throw
 * through the invariant culture parsers.
 */
using CaeGlobals;
using CaeMesh;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FileInOut.Input
{
    /// <summary>
    /// Reads a CalculiX or Abaqus .inp file: the nodes, elements, node and element sets and surfaces into a mesh and,
    /// with ReadModel, the materials, sections and steps into a model.
    /// </summary>
    public static partial class InpFileReader
    {
        #region Keyword blocks

        /// <summary>
        /// A keyword line with its parameters (upper case names; the values as written) and its data lines.
        /// </summary>
        private class InpKeyword
        {
            /// <summary>
            /// Upper case name after the asterisk, e.g. NODE or ELEMENT; ReadMesh switches on it.
            /// </summary>
            public string Name;
            /// <summary>
            /// Case-insensitive, so Get("nset") and Get("NSET") find the same entry; a parameter
            /// written without '=' is stored with an empty value.
            /// </summary>
            public Dictionary<string, string> Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Each entry is one data line split at commas and trimmed; for ELEMENT, lines
            /// continued by a trailing comma are joined into one entry.
            /// </summary>
            public List<string[]> DataLines = new List<string[]>();
            /// <summary>
            /// 1-based number of the last line of the keyword line, after any continuation, used in
            /// error messages.
            /// </summary>
            public int LineNumber;

            /// <summary>
            /// Returns null when the parameter is absent, which callers use to skip naming a set.
            /// </summary>
            public string Get(string parameterName)
            {
                return Parameters.TryGetValue(parameterName, out string value) ? value : null;
            }
            /// <summary>
            /// For flag parameters such as GENERATE, which carry no value.
            /// </summary>
            public bool Has(string parameterName)
            {
                return Parameters.ContainsKey(parameterName);
            }
        }

        #endregion

        #region Element types

        /// <summary>
        /// Node count of each base type, used by ReadMesh to cut surplus node ids from an element
        /// line; a type not listed gives 0, which leaves the ids uncut.
        /// </summary>
        private static readonly Dictionary<string, int> _numOfNodes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "C3D4", 4 }, { "C3D10", 10 }, { "C3D6", 6 }, { "C3D15", 15 }, { "C3D8", 8 }, { "C3D20", 20 },
            { "S3", 3 }, { "S6", 6 }, { "S4", 4 }, { "S8", 8 }, { "B31", 2 }, { "B32", 3 }, { "T3D2", 2 }, { "T3D3", 3 }
        };

        /// <summary>
        /// The element of an .inp element type: C3D8, C3D8R and C3D8I are linear hexahedra, the plane and
        /// axisymmetric elements (CPS, CPE, CAX) and membranes (M3D) are read as shells of the same shape.
        /// </summary>
        private static FeElement CreateElement(string type, int id, int[] nodeIds)
        {
            // Dispatch on the reduced type, so C3D20R and C3D20 both give a parabolic hexahedron;
            // truss types T3D2 and T3D3 become beams, and null for any other type lets the caller
            // report it.
            switch (GetBaseType(type))
            {
                case "C3D4": return new LinearTetraElement(id, nodeIds);
                case "C3D10": return new ParabolicTetraElement(id, nodeIds);
                case "C3D6": return new LinearWedgeElement(id, nodeIds);
                case "C3D15": return new ParabolicWedgeElement(id, nodeIds);
                case "C3D8": return new LinearHexaElement(id, nodeIds);
                case "C3D20": return new ParabolicHexaElement(id, nodeIds);
                case "S3": return new LinearTriangleElement(id, nodeIds);
                case "S6": return new ParabolicTriangleElement(id, nodeIds);
                case "S4": return new LinearQuadrilateralElement(id, nodeIds);
                case "S8": return new ParabolicQuadrilateralElement(id, nodeIds);
                case "B31":
                case "T3D2": return new LinearBeamElement(id, nodeIds);
                case "B32":
                case "T3D3": return new ParabolicBeamElement(id, nodeIds);
                default: return null;
            }
        }
        /// <summary>
        /// Reduces a type to a key of _numOfNodes by dropping trailing letters: C3D8R gives C3D8,
        /// S8R gives S8 and B31H gives B31 (its first three characters); other types such as T3D2
        /// come back only upper-cased.
        /// </summary>
        private static string GetBaseType(string type)
        {
            string t = type.ToUpperInvariant();
            if (t.StartsWith("CPS") || t.StartsWith("CPE") || t.StartsWith("CAX") || t.StartsWith("M3D"))
                t = "S" + new string(t.Skip(3).TakeWhile(char.IsDigit).ToArray());
            if (t.StartsWith("C3D")) t = "C3D" + new string(t.Skip(3).TakeWhile(char.IsDigit).ToArray());
            else if (t.StartsWith("S")) t = "S" + new string(t.Skip(1).TakeWhile(char.IsDigit).ToArray());
            else if (t.StartsWith("B3")) t = t.Substring(0, Math.Min(3, t.Length));
            return t;
        }

        #endregion

        #region Read

        /// <summary>
        /// Reads the mesh of the file: its parts are the connected groups of elements of each dimension.
        /// </summary>
        public static FeMesh Read(string fileName)
        {
            // The error list is discarded here, so unsupported elements and bad surface lines are
            // dropped without a message.
            return ReadMesh(ReadKeywords(fileName), new List<string>());
        }
        private static List<InpKeyword> ReadKeywords(string fileName)
        {
            List<InpKeyword> keywords = new List<InpKeyword>();
            InpKeyword keyword = null;
            string[] lines = File.ReadAllLines(fileName);
            // True while the last ELEMENT data line ended with a comma, so the next data line is
            // appended to it.
            bool continued = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                // Lines starting with ** are comments; since this test comes before the star test,
                // they never become keywords.
                if (line.Length == 0 || line.StartsWith("**")) continue;
                //
                if (line.StartsWith("*"))
                {
                    // A keyword line ending with a comma continues on the next line
                    while (line.EndsWith(",") && i + 1 < lines.Length) line += lines[++i].Trim();
                    // The first part is the keyword name and the rest are NAME=VALUE parameters,
                    // e.g. '*Nset, nset=Fixed, generate' gives NSET with NSET=Fixed and GENERATE
                    // set to an empty value.
                    string[] parts = line.Substring(1).Split(',');
                    keyword = new InpKeyword() { Name = parts[0].Trim().ToUpperInvariant(), LineNumber = i + 1 };
                    for (int j = 1; j < parts.Length; j++)
                    {
                        // Split at the first '=' only, so a value containing '=' is kept whole.
                        string[] nameValue = parts[j].Split(new char[] { '=' }, 2);
                        string name = nameValue[0].Trim().ToUpperInvariant();
                        if (name.Length > 0) keyword.Parameters[name] = nameValue.Length > 1 ? nameValue[1].Trim() : "";
                    }
                    keywords.Add(keyword);
                    // A new keyword ends any element line continuation.
                    continued = false;
                }
                else if (keyword != null)
                {
                    string[] values = line.Split(',').Select(value => value.Trim()).ToArray();
                    bool endsWithComma = line.EndsWith(",");
                    // The trailing comma yields one empty last value, which is dropped before
                    // joining, so the lines '1, 2, 3,' and '4, 5' form the values 1 to 5.
                    if (endsWithComma) values = values.Take(values.Length - 1).ToArray();
                    if (continued) keyword.DataLines[keyword.DataLines.Count - 1] =
                                       keyword.DataLines[keyword.DataLines.Count - 1].Concat(values).ToArray();
                    else keyword.DataLines.Add(values);
                    // Only ELEMENT lines continue; in other blocks a trailing comma only drops the
                    // empty value.
                    continued = endsWithComma && keyword.Name == "ELEMENT";
                }
            }
            return keywords;
        }
        private static FeMesh ReadMesh(List<InpKeyword> keywords, List<string> errors, bool keepElementTypes = false)
        {
            // Keyed by id, so a repeated node or element id replaces the earlier one.
            Dictionary<int, FeNode> nodes = new Dictionary<int, FeNode>();
            Dictionary<int, FeElement> elements = new Dictionary<int, FeElement>();
            // The type as written, upper-cased, e.g. S8R, kept for the keepElementTypes pass
            // because the reduced type would lose it.
            Dictionary<int, string> elementIdType = new Dictionary<int, string>();
            // Case-insensitive and in file order; lists may hold repeated ids until the mesh sets
            // are created.
            OrderedDictionary<string, List<int>> nodeSets = new OrderedDictionary<string, List<int>>("Node sets",
                                                                                                      StringComparer.OrdinalIgnoreCase);
            OrderedDictionary<string, List<int>> elementSets = new OrderedDictionary<string, List<int>>("Element sets",
                                                                                                         StringComparer.OrdinalIgnoreCase);
            // Surfaces are deferred until the mesh and its sets exist, since faces are resolved
            // through mesh.ElementSets and mesh.NodeSets.
            List<InpKeyword> surfaceKeywords = new List<InpKeyword>();
            //
            foreach (InpKeyword keyword in keywords)
            {
                switch (keyword.Name)
                {
                    case "NODE":
                        {
                            List<int> ids = new List<int>();
                            foreach (string[] values in keyword.DataLines)
                            {
                                int id = ParseInt(values[0]);
                                double[] coor = new double[3];
                                // Up to three coordinates after the id; missing ones stay 0, e.g.
                                // '5, 1.0, 2.0' gives node 5 at (1, 2, 0).
                                for (int i = 1; i < values.Length && i < 4; i++) coor[i - 1] = ParseDouble(values[i]);
                                nodes[id] = new FeNode(id, coor);
                                ids.Add(id);
                            }
                            string nodeSetName = keyword.Get("NSET");
                            // The NSET parameter of *NODE adds all nodes of the block to that set.
                            if (nodeSetName != null) AddToSet(nodeSets, nodeSetName, ids);
                            break;
                        }
                    case "ELEMENT":
                        {
                            string type = keyword.Get("TYPE") ?? "";
                            List<int> ids = new List<int>();
                            _numOfNodes.TryGetValue(GetBaseType(type), out int numOfNodes);
                            foreach (string[] values in keyword.DataLines)
                            {
                                int id = ParseInt(values[0]);
                                // Empty values are skipped, so a trailing or doubled comma does
                                // not produce a node id.
                                int[] nodeIds = values.Skip(1).Where(value => value.Length > 0).Select(ParseInt).ToArray();
                                // E.g. a C3D10 line with 12 node ids keeps only the first 10.
                                if (numOfNodes > 0 && nodeIds.Length > numOfNodes) nodeIds = nodeIds.Take(numOfNodes).ToArray();
                                FeElement element = CreateElement(type, id, nodeIds);
                                if (element == null)
                                {
                                    errors.Add("Line " + keyword.LineNumber + ": the element type " + type + " is not supported.");
                                    // This break leaves the data line loop, not the switch: the
                                    // rest of the block is skipped and its ELSET gets only the
                                    // elements read before.
                                    break;
                                }
                                elements[id] = element;
                                elementIdType[id] = type.ToUpperInvariant();
                                ids.Add(id);
                            }
                            string elementSetName = keyword.Get("ELSET");
                            if (elementSetName != null) AddToSet(elementSets, elementSetName, ids);
                            break;
                        }
                    case "NSET":
                        // Named sets from earlier keywords can be referenced; a keyword without
                        // NSET adds nothing, as AddToSet ignores a null name.
                        AddToSet(nodeSets, keyword.Get("NSET"), ReadSetItems(keyword, nodeSets));
                        break;
                    case "ELSET":
                        AddToSet(elementSets, keyword.Get("ELSET"), ReadSetItems(keyword, elementSets));
                        break;
                    case "SURFACE":
                        surfaceKeywords.Add(keyword);
                        break;
                }
            }
            //
            FeMesh mesh = new FeMesh(nodes, elements, MeshRepresentation.Mesh);
            // The parts keep the element types of the file their element kinds have, e.g. S8R
            if (keepElementTypes)
            {
                // Each part starts from its default type for each element kind and takes over the
                // written types of its elements; where a part mixes types of one kind, the last
                // element read wins.
                foreach (BasePart part in mesh.Parts.Values)
                {
                    Enum[] elementTypes = part.GetElementTypeEnums();
                    foreach (int elementId in part.Labels)
                    {
                        int index = ElementKinds.GetKindIndex(elements[elementId].GetType());
                        // The index is negative for a class with no kind; a written type not
                        // defined in that enum keeps the default, so S8R is taken only if the enum
                        // has a member S8R.
                        if (index >= 0 && Enum.IsDefined(elementTypes[index].GetType(), elementIdType[elementId]))
                            elementTypes[index] = (Enum)Enum.Parse(elementTypes[index].GetType(), elementIdType[elementId]);
                    }
                    part.SetElementTypeEnums(elementTypes);
                }
            }
            foreach (var entry in nodeSets)
            {
                // Distinct keeps the order of first occurrence, so an id given twice, directly and
                // through another set, counts once.
                mesh.NodeSets.Add(entry.Key, new FeNodeSet(entry.Key, entry.Value.Distinct().ToArray()));
            }
            foreach (var entry in elementSets)
            {
                mesh.ElementSets.Add(entry.Key, new FeElementSet(entry.Key, entry.Value.Distinct().ToArray(), false));
            }
            // Run after all sets are in the mesh, so a surface can name a set defined later in the
            // file.
            foreach (InpKeyword keyword in surfaceKeywords) ReadSurface(keyword, mesh, errors);
            return mesh;
        }
        private static void AddToSet(OrderedDictionary<string, List<int>> sets, string name, IEnumerable<int> ids)
        {
            if (name == null) return;
            // The case-insensitive lookup merges blocks whose names differ only in case; later
            // blocks append to the same list.
            if (!sets.TryGetValue(name, out List<int> items))
            {
                items = new List<int>();
                sets.Add(name, items);
            }
            items.AddRange(ids);
        }
        /// <summary>
        /// The ids of a set: given one by one and by the names of other sets, or with GENERATE as first, last, increment.
        /// </summary>
        private static List<int> ReadSetItems(InpKeyword keyword, OrderedDictionary<string, List<int>> sets)
        {
            List<int> ids = new List<int>();
            foreach (string[] values in keyword.DataLines)
            {
                // Checked for each data line, and each line gives its own range.
                if (keyword.Has("GENERATE"))
                {
                    int first = ParseInt(values[0]);
                    int last = ParseInt(values[1]);
                    // The increment defaults to 1 when missing or empty; e.g. '1, 9, 4' gives 1, 5
                    // and 9, and '3, 5' gives 3, 4 and 5.
                    int increment = values.Length > 2 && values[2].Length > 0 ? ParseInt(values[2]) : 1;
                    for (int id = first; id <= last; id += increment) ids.Add(id);
                }
                else
                {
                    foreach (string value in values)
                    {
                        if (value.Length == 0) continue;
                        // A value that is not an integer is taken as the name of a set read
                        // earlier and its ids are copied in; an unknown name is ignored.
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)) ids.Add(id);
                        else if (sets.TryGetValue(value, out List<int> setIds)) ids.AddRange(setIds);
                    }
                }
            }
            return ids;
        }
        /// <summary>
        /// An element surface of lines "element set or element id, face" or a node surface of node sets and node ids.
        /// </summary>
        private static void ReadSurface(InpKeyword keyword, FeMesh mesh, List<string> errors)
        {
            string name = keyword.Get("NAME");
            // TYPE defaults to ELEMENT, so element surfaces need no parameter.
            string type = (keyword.Get("TYPE") ?? "ELEMENT").ToUpperInvariant();
            // A surface without NAME is skipped without an error.
            if (name == null) return;
            //
            if (type == "NODE")
            {
                List<int> nodeIds = new List<int>();
                foreach (string[] values in keyword.DataLines)
                {
                    // Only the first value of each line is used, either a node id or a node set
                    // name.
                    if (int.TryParse(values[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)) nodeIds.Add(id);
                    else if (mesh.NodeSets.TryGetValue(values[0], out FeNodeSet nodeSet)) nodeIds.AddRange(nodeSet.Labels);
                }
                // The node ids go into a node set named after the surface with the suffix _nodes,
                // which the surface then refers to.
                string nodeSetName = name + "_nodes";
                mesh.NodeSets.Add(nodeSetName, new FeNodeSet(nodeSetName, nodeIds.Distinct().ToArray()));
                FeSurface nodeSurface = new FeSurface(name, nodeSetName);
                nodeSurface.NodeSetName = nodeSetName;
                mesh.Surfaces.Add(name, nodeSurface);
                return;
            }
            //
            List<int> faceIds = new List<int>();
            foreach (string[] values in keyword.DataLines)
            {
                // The face name is parsed into FeFaceName from its upper-cased text, e.g. 's2'
                // becomes S2; a line without one is reported and skipped.
                if (values.Length < 2 || !Enum.TryParse(values[1].ToUpperInvariant(), out FeFaceName faceName))
                {
                    errors.Add("Line " + keyword.LineNumber + ": the surface " + name + " has a line without a face name.");
                    continue;
                }
                IEnumerable<int> elementIds;
                if (int.TryParse(values[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                    elementIds = new int[] { id };
                else if (mesh.ElementSets.TryGetValue(values[0], out FeElementSet elementSet)) elementIds = elementSet.Labels;
                else continue;
                // Each element and face pair becomes one face id through FeSurface.GetFaceId.
                foreach (int elementId in elementIds) faceIds.Add(FeSurface.GetFaceId(elementId, faceName));
            }
            FeSurface surface = new FeSurface(name);
            surface.CreatedFrom = FeSurfaceCreatedFrom.Faces;
            // Faces given twice, e.g. through overlapping sets, are kept once and sorted.
            surface.FaceIds = faceIds.Distinct().OrderBy(faceId => faceId).ToArray();
            mesh.UpdateSurface(surface);
            mesh.Surfaces.Add(name, surface);
        }

        #endregion

        #region Numbers

        private static int ParseInt(string value)
        {
            // The invariant culture makes parsing independent of the system locale; invalid text
            // throws FormatException and stops the read.
            return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }
        private static double ParseDouble(string value)
        {
            return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
