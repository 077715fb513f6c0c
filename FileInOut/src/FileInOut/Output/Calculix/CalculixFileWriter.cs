/*
 * Turns a finite element model into the text of a CalculiX or Abaqus input deck. GetInpText builds
 * a keyword tree with GetModelKeywords and, for Abaqus, rewrites the output and shell element
 * keywords. It then swaps in the user overrides whose signature still matches, inserts the user
 * keywords at their index paths and writes the tree depth first. Everything below a deactivated or
 * disabled keyword is written commented out. Index paths count positions in this tree, so the
 * order in which GetModelKeywords adds titles and keywords decides what stored overrides and user
 * keywords point at. Two pieces of state pass between the builders: an element id counter that
 * numbers the added elements after the mesh ones, and a set of keyword names that lets each active
 * step restart its boundary conditions and loads with Op=New.
 */
using CaeGlobals;
using CaeMesh;
using CaeModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace FileInOut.Output.Calculix
{
    /// <summary>
    /// Writes a model as a CalculiX input file. The keywords are generated as a tree (titles hold the keywords of
    /// their group, a step its keywords); the user edits of generated keywords (overrides) and the user keywords are
    /// applied to the tree by their index paths before it is written.
    /// </summary>
    public static partial class CalculixFileWriter
    {
        #region Enums

        /// <summary>
        /// The answer of GetUserKeywordStatus; AddUserKeywordByIndices inserts only when the answer
        /// is Live.
        /// </summary>
        public enum UserKeywordStatus
        {
            /// <summary>
            /// The path can be used: each level exists and the last index is a valid insertion
            /// position.
            /// </summary>
            Live,
            /// <summary>
            /// The path runs through a deactivated keyword, so anything inserted there would be
            /// written commented out.
            /// </summary>
            Inactive,
            /// <summary>
            /// The path is null, empty or out of range, or it runs into a user keyword.
            /// </summary>
            Invalid
        }

        #endregion

        #region Write

        /// <summary>
        /// File.WriteAllText creates the file or overwrites an existing one with the whole deck at
        /// once.
        /// </summary>
        public static void Write(string fileName, FeModel model, ModelExportFormatEnum format = ModelExportFormatEnum.Calculix)
        {
            File.WriteAllText(fileName, GetInpText(model, format));
        }
        /// <summary>
        /// The input file text: the generated keywords with the overrides and the user keywords of the model applied.
        /// The Abaqus input asks for the results file output with *Output and names the shell elements Abaqus has.
        /// </summary>
        public static string GetInpText(FeModel model, ModelExportFormatEnum format = ModelExportFormatEnum.Calculix)
        {
            // The tree is built fresh on every call, so overrides and user keywords are applied to
            // a new copy and the model's stored edits are only read, never placed in the model's
            // own tree.
            List<CalculixKeyword> keywords = GetModelKeywords(model);
            // This runs before the overrides, so overrides are matched against the converted
            // keywords: an override recorded on a *Node file keyword meets an *Output line here,
            // its signature differs, and it is passed over.
            if (format == ModelExportFormatEnum.Abaqus) ConvertToAbaqus(keywords);
            // Overrides replace keywords in place without changing the number of keywords at any
            // level, so they run before the insertions, while their index paths still refer to the
            // generated tree.
            ApplyOverrides(keywords, model.CalculixKeywordOverrides);
            if (model.CalculixUserKeywords != null)
            {
                // Entries are inserted one after another, so each path is resolved against the
                // tree with the earlier insertions already in it, and an insertion shifts later
                // siblings at its level. A path that is not Live is dropped, because the returned
                // flag is not checked. Each entry is copied into a new CalculixUserKeyword built
                // from its Data.
                foreach (var entry in model.CalculixUserKeywords)
                    AddUserKeywordByIndices(keywords, entry.Key, new CalculixUserKeyword(entry.Value.Data));
            }
            StringBuilder sb = new StringBuilder();
            // Top level keywords start uncommented; whether a subtree is commented is decided
            // while walking down.
            foreach (CalculixKeyword keyword in keywords) AppendKeyword(sb, keyword, false);
            return sb.ToString();
        }
        /// <summary>
        /// Writes a keyword and then, recursively, its children, so a parent's text always comes
        /// before the text of the keywords nested in it.
        /// </summary>
        private static void AppendKeyword(StringBuilder sb, CalculixKeyword keyword, bool commented)
        {
            string text = GetCompleteKeywordData(keyword);
            // Each keyword's text ends with a line break, so the next keyword starts on its own
            // line; an empty text adds nothing, not even a blank line.
            if (text.Length > 0 && !text.EndsWith("\n")) text += Environment.NewLine;
            if (commented)
            {
                // Splitting on both Environment.NewLine and a bare "\n" handles text written with
                // either ending; the empty pieces, such as the one after the final break, are
                // skipped below, so blank lines disappear from commented output.
                foreach (string line in text.Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.None))
                {
                    // A line already written as a comment is kept as it is and any other line gets
                    // a "** " prefix, so "*Boundary" becomes "** *Boundary" while "** Section S"
                    // stays unchanged.
                    if (line.Length > 0) sb.Append(line.StartsWith("**") ? line : "** " + line).Append(Environment.NewLine);
                }
            }
            else sb.Append(text);
            //
            bool commentChildren = commented || keyword is CalDeactivated ||
                                   (keyword is CalOverridden overridden && overridden.Disabled);
            // The keyword's own text was written as the caller decided, but everything below a
            // deactivated wrapper or a disabled override is commented. Once a level is commented,
            // every deeper level stays commented.
            foreach (CalculixKeyword child in keyword.Keywords) AppendKeyword(sb, child, commentChildren);
        }
        /// <summary>
        /// Walks the whole tree in place and replaces each matching keyword by a new one at the
        /// same index, so the index paths used by overrides and user keywords still address the
        /// same positions.
        /// </summary>
        private static void ConvertToAbaqus(List<CalculixKeyword> keywords)
        {
            for (int i = 0; i < keywords.Count; i++)
            {
                // Titles and deactivated wrappers are never replaced themselves, but the walk
                // below still enters their children, so the keywords of inactive items are
                // converted too.
                if (keywords[i] is CalKeyword keyword && !(keyword is CalTitle) && !(keyword is CalDeactivated))
                {
                    string line = keyword.GetKeywordString();
                    // Only the keyword line is rewritten. An output request becomes two lines and
                    // loses its parameters, so "*Node file, Frequency=2" turns into "*Output,
                    // field" followed by "*Node output". An element line keeps the rest of its
                    // line: "*Element, Type=S8, Elset=P" becomes "*Element, Type=S8R, Elset=P".
                    // The trailing comma in the test keeps an S8R line from matching again.
                    string abaqusLine = line.StartsWith("*Node file") ? "*Output, field" + Environment.NewLine + "*Node output" :
                                        line.StartsWith("*El file") ? "*Output, field" + Environment.NewLine + "*Element output" :
                                        line.StartsWith("*Contact file") ? "*Output, field" + Environment.NewLine + "*Contact output" :
                                        line.StartsWith("*Element, Type=S8,") ? line.Replace("Type=S8,", "Type=S8R,") :
                                        line.StartsWith("*Element, Type=S6,") ? line.Replace("Type=S6,", "Type=STRI65,") : null;
                    if (abaqusLine != null)
                    {
                        // The two-line replacements have no final line break, while the element
                        // replacements keep the one of the original line.
                        if (!abaqusLine.EndsWith(Environment.NewLine)) abaqusLine += Environment.NewLine;
                        // The replacement is always a plain CalKeyword with the original data
                        // text, whatever the type of the keyword it replaces.
                        CalKeyword abaqusKeyword = new CalKeyword(abaqusLine, keyword.GetDataString());
                        // The children are moved over as the same objects, and the recursion below
                        // walks them through the new keyword.
                        abaqusKeyword.Keywords.AddRange(keyword.Keywords);
                        keywords[i] = abaqusKeyword;
                    }
                }
                // The walk recurses after the replacement, so for a replaced keyword it enters the
                // moved children of the new one.
                ConvertToAbaqus(keywords[i].Keywords);
            }
        }

        #endregion

        #region Keyword tree

        /// <summary>
        /// The text of a keyword without the keywords nested in it.
        /// </summary>
        public static string GetCompleteKeywordData(CalculixKeyword keyword)
        {
            // The two parts are joined as they are, so a keyword string is expected to end with
            // its own line break; AppendKeyword adds a break only at the very end of the joined
            // text.
            return keyword.GetKeywordString() + keyword.GetDataString();
        }
        /// <summary>
        /// What identifies a generated keyword: its kind and its first line.
        /// </summary>
        public static string GetKeywordSignature(CalculixKeyword keyword)
        {
            // An overridden keyword reports its stored Signature instead of one taken from its
            // edited text, so the same override still matches the keyword when it is addressed
            // again.
            if (keyword is CalOverridden overridden) return overridden.Signature;
            // A title is identified by its name and any other keyword by its first line.
            // "*Boundary\n1, 1, 3\n" gives "CalKeyword:*Boundary", so keywords with the same first
            // line share a signature. The index path tells them apart; the signature only checks
            // that the keyword at the path is still the same kind and line.
            string text = keyword is CalTitle title ? title.Title : GetCompleteKeywordData(keyword);
            // Leading blank lines are skipped; a text with no line at all gives the signature
            // "TypeName:".
            string firstLine = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            return keyword.GetType().Name + ":" + firstLine.Trim();
        }
        /// <summary>
        /// Whether a user keyword can be inserted at the index path: the path must name an existing keyword at each
        /// level but the last, which is an insertion position; a path inside a deactivated keyword is inactive.
        /// </summary>
        public static UserKeywordStatus GetUserKeywordStatus(List<CalculixKeyword> keywords, int[] indices)
        {
            // An empty path names no insertion position.
            if (indices == null || indices.Length == 0) return UserKeywordStatus.Invalid;
            List<CalculixKeyword> level = keywords;
            // Every index but the last must name an existing keyword, so it must lie in 0 to Count
            // - 1.
            for (int i = 0; i < indices.Length - 1; i++)
            {
                if (indices[i] < 0 || indices[i] >= level.Count) return UserKeywordStatus.Invalid;
                CalculixKeyword keyword = level[indices[i]];
                // Keywords cannot be nested inside a user keyword.
                if (keyword is CalculixUserKeyword) return UserKeywordStatus.Invalid;
                // The answer is Inactive at the first deactivated keyword on the path, even when
                // later indices would be out of range.
                if (keyword is CalDeactivated) return UserKeywordStatus.Inactive;
                level = keyword.Keywords;
            }
            int last = indices[indices.Length - 1];
            // The last index may equal Count and then appends. At a level holding 3 keywords, 3 is
            // Live and 4 is Invalid.
            if (last < 0 || last > level.Count) return UserKeywordStatus.Invalid;
            return UserKeywordStatus.Live;
        }
        public static bool AddUserKeywordByIndices(List<CalculixKeyword> keywords, int[] indices, CalculixUserKeyword userKeyword)
        {
            // Returns false and leaves the tree untouched unless the status is Live, so the walk
            // below needs no range checks of its own.
            if (GetUserKeywordStatus(keywords, indices) != UserKeywordStatus.Live) return false;
            List<CalculixKeyword> level = keywords;
            for (int i = 0; i < indices.Length - 1; i++) level = level[indices[i]].Keywords;
            // List.Insert with an index equal to Count appends at the end of the level.
            level.Insert(indices[indices.Length - 1], userKeyword);
            return true;
        }
        /// <summary>
        /// Replaces each generated keyword an override addresses, if it is still the keyword the override was made on.
        /// </summary>
        private static void ApplyOverrides(List<CalculixKeyword> keywords, List<CalculixKeywordOverride> overrides)
        {
            // Overrides are applied in list order, and each replaces at most one keyword. A later
            // override with the same path meets the CalOverridden made by an earlier one and
            // matches it only by that keyword's stored Signature.
            if (overrides == null) return;
            foreach (CalculixKeywordOverride keywordOverride in overrides)
            {
                // Null, suppressed and empty-path overrides are skipped.
                if (keywordOverride == null || keywordOverride.IsSuppressed || keywordOverride.Indices.Length == 0) continue;
                List<CalculixKeyword> level = keywords;
                int[] indices = keywordOverride.Indices;
                // Unlike an insertion path, every index here, the last one too, must name an
                // existing keyword; the first index out of range sets level to null and ends the
                // walk.
                for (int i = 0; i < indices.Length && level != null; i++)
                {
                    if (indices[i] < 0 || indices[i] >= level.Count) level = null;
                    else if (i < indices.Length - 1) level = level[indices[i]].Keywords;
                }
                if (level == null) continue;
                CalculixKeyword keyword = level[indices[indices.Length - 1]];
                // A different signature means the generated tree has changed at this position
                // since the override was made, so the override stays unused instead of replacing
                // an unrelated keyword.
                if (GetKeywordSignature(keyword) != keywordOverride.OriginalSignature) continue;
                // The replaced keyword is handed to the CalOverridden together with the edited
                // data and the disabled flag; a disabled one has its children written commented.
                level[indices[indices.Length - 1]] = new CalOverridden(keyword, keywordOverride.Data, keywordOverride.Disabled);
            }
        }

        #endregion

        #region Model keywords

        /// <summary>
        /// The generated keywords of the model, without the user edits.
        /// </summary>
        public static List<CalculixKeyword> GetModelKeywords(FeModel model)
        {
            // The order of the titles added below is the top level of every index path: Heading is
            // index 0, Nodes 1, Elements 2 and so on.
            List<CalculixKeyword> keywords = new List<CalculixKeyword>();
            // A model without a mesh is written with an empty mesh, so the node, element, set and
            // surface titles are still added, each without keywords.
            FeMesh mesh = model.Mesh ?? new FeMesh(MeshRepresentation.Mesh);
            //
            CalTitle heading = new CalTitle("Heading");
            // The heading's data line carries the model name.
            heading.Keywords.Add(new CalKeyword("*Heading" + Environment.NewLine, "Model: " + model.Name + Environment.NewLine));
            keywords.Add(heading);
            //
            CalTitle nodes = new CalTitle("Nodes");
            // All nodes go into a single *Node keyword, sorted by id.
            nodes.Keywords.Add(GetNodes(mesh));
            keywords.Add(nodes);
            //
            CalTitle elements = new CalTitle("Elements");
            // A part can add several *Element keywords, one for each element type it holds.
            foreach (BasePart part in mesh.Parts.Values) elements.Keywords.AddRange(GetElements(mesh, part, model));
            keywords.Add(elements);
            //
            CalTitle nodeSets = new CalTitle("Node sets");
            foreach (BasePart part in mesh.Parts.Values)
                nodeSets.Keywords.Add(GetSet("*Nset, Nset=" + part.Name, part.NodeLabels.OrderBy(id => id).Select(ToString)));
            foreach (FeNodeSet nodeSet in mesh.NodeSets.Values)
                AddActive(nodeSets, nodeSet, GetSet("*Nset, Nset=" + nodeSet.Name, nodeSet.Labels.Select(ToString)));
            keywords.Add(nodeSets);
            //
            keywords.Add(GetTitle("Element sets", mesh.ElementSets.Values, elementSet =>
            {
                // For an element set made from parts, the labels are part ids and the set lists
                // part names, which are themselves element sets written by the *Element keywords;
                // other sets list element ids.
                IEnumerable<string> items = elementSet.CreatedFromParts ?
                    elementSet.Labels.Select(partId => mesh.Parts.Values.First(part => part.PartId == partId).Name) :
                    elementSet.Labels.Select(ToString);
                return GetSet("*Elset, Elset=" + elementSet.Name, items);
            }));
            keywords.Add(GetTitle("Surfaces", mesh.Surfaces.Values, surface => GetSurface(surface, mesh)));
            keywords.Add(GetTitle("Materials", model.Materials.Values, GetMaterial));
            keywords.Add(GetTitle("Material orientations", model.MaterialOrientations.Values,
                                  orientation => GetOrientation(orientation, model)));
            // The elements the writer adds are numbered after the mesh elements
            int maxElementId = mesh.Elements.Count == 0 ? 0 : mesh.Elements.Keys.Max();
            // Built once, before any section is written, so every section sees the same
            // orientation of each shell element.
            Dictionary<int, Tuple<string, double[][]>> elementOrientations = GetElementOrientations(model);
            keywords.Add(GetTitle("Sections", model.Sections.Values, section =>
            {
                // The counter is passed by reference, so the point masses take consecutive element
                // ids across all point mass sections. With a largest mesh element id of 1000, a
                // first point mass on 3 nodes gets 1001 to 1003 and the next one starts at 1004.
                if (section is PointMassSection pointMass) return GetPointMass(pointMass, model, ref maxElementId);
                return GetSection(section, elementOrientations, model);
            }));
            //
            AddModelItemKeywords(keywords, model, maxElementId);
            //
            keywords.Add(GetPhysicalConstants(model.Properties));
            //
            HashSet<string> previousKeywordNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            keywords.Add(GetTitle("Steps", model.StepCollection.StepsList.Where(step => !(step is BoundaryDisplacementStep)),
                                  step => GetStep(step, model, step.Active ? previousKeywordNames : new HashSet<string>())));
            return keywords;
        }
        // A title with the keywords of the items, those of an inactive item commented out
        private static CalTitle GetTitle<T>(string title, IEnumerable<T> items, Func<T, CalculixKeyword> getKeyword)
            where T : NamedClass
        {
            // The getKeyword call is made only for valid items, inactive ones included, so the
            // keywords of an inactive item are still built and then written commented.
            CalTitle calTitle = new CalTitle(title);
            foreach (T item in items.Where(item => item.Valid)) AddActive(calTitle, item, getKeyword(item));
            return calTitle;
        }
        // An invalid item is not written
        private static void AddActive(CalculixKeyword parent, NamedClass item, CalculixKeyword keyword)
        {
            // Builders return null for item types they do not write, and such an item adds nothing
            // to the title.
            if (keyword == null || !item.Valid) return;
            if (item.Active) parent.Keywords.Add(keyword);
            else
            {
                // The wrapper is named after the item and holds its keyword, which AppendKeyword
                // then writes commented out.
                CalDeactivated deactivated = new CalDeactivated(item.Name);
                deactivated.Keywords.Add(keyword);
                parent.Keywords.Add(deactivated);
            }
        }

        /// <summary>
        /// The physical constants of the model properties that are defined (not infinite).
        /// </summary>
        private static CalTitle GetPhysicalConstants(ModelProperties properties)
        {
            // The title is always added, so the index paths of the titles after it do not depend
            // on which constants are set.
            CalTitle title = new CalTitle("Physical constants");
            string parameters = "";
            // GetParameter also leaves out NaN, so a constant that is infinite or NaN is not
            // written. An absolute zero of -273.15 alone gives "*Physical constants, Absolute
            // zero=-273.15".
            if (!double.IsInfinity(properties.AbsoluteZero)) parameters += GetParameter("Absolute zero", properties.AbsoluteZero);
            if (!double.IsInfinity(properties.StefanBoltzmann))
                parameters += GetParameter("Stefan Boltzmann", properties.StefanBoltzmann);
            if (!double.IsInfinity(properties.NewtonGravity)) parameters += GetParameter("Newton gravity", properties.NewtonGravity);
            // The keyword is added only when at least one constant is written; its parameters are
            // all on the keyword line, so the data is empty.
            if (parameters.Length > 0) title.Keywords.Add(new CalKeyword("*Physical constants" + parameters + Environment.NewLine, ""));
            return title;
        }

        #endregion

        #region Mesh

        /// <summary>
        /// Each node gives one line "id, x, y, z" with the coordinates in real number form, such as
        /// "5, 1., 0.25, 0.".
        /// </summary>
        private static CalKeyword GetNodes(FeMesh mesh)
        {
            StringBuilder sb = new StringBuilder();
            foreach (FeNode node in mesh.Nodes.Values.OrderBy(node => node.Id))
                sb.Append(node.Id).Append(", ").Append(ToString(node.X)).Append(", ").Append(ToString(node.Y))
                  .Append(", ").Append(ToString(node.Z)).Append(Environment.NewLine);
            return new CalKeyword("*Node" + Environment.NewLine, sb.ToString());
        }
        /// <summary>
        /// The part's elements are grouped by the type each one is written as, and each group gives
        /// one *Element keyword with Elset set to the part name; that is how the part name becomes
        /// an element set.
        /// </summary>
        private static List<CalculixKeyword> GetElements(FeMesh mesh, BasePart part, FeModel model)
        {
            List<CalculixKeyword> keywords = new List<CalculixKeyword>();
            ModelSpaceEnum modelSpace = model.Properties.ModelSpace;
            // The element type names the model space does not offer, by enum type.
            Dictionary<Type, HashSet<string>> unavailable = modelSpace.GetUnavailableElementTypeNames();
            // The element type chosen for the part, if the model space offers it
            Func<FeElement, string> getElementType = element =>
            {
                // The element's kind picks the part's chosen type enum. A kind index below zero, a
                // null enum, an enum of value 0 or a type name the model space does not offer
                // falls back to the type derived from the element class and model space.
                int index = ElementKinds.GetKindIndex(element.GetType());
                Enum elementType = index < 0 ? null : part.GetElementTypeEnums()[index];
                if (elementType == null || Convert.ToInt32(elementType) == 0 ||
                    unavailable[elementType.GetType()].Contains(elementType.ToString())) return GetElementType(element, modelSpace);
                return elementType.ToString();
            };
            // GroupBy keeps the groups in the order their first elements appear in the part
            // labels; within a group the elements are sorted by id.
            foreach (var group in part.Labels.Select(id => mesh.Elements[id]).GroupBy(getElementType))
            {
                StringBuilder sb = new StringBuilder();
                foreach (FeElement element in group.OrderBy(element => element.Id))
                {
                    List<string> items = new List<string>() { element.Id.ToString() };
                    items.AddRange(element.NodeIds.Select(ToString));
                    // The element id is followed by its node ids, at most 16 items per line. A
                    // C3D20R element has 21 items: a first line of 16 ending with a comma and a
                    // second line of 5.
                    AppendLines(sb, items, 16);
                }
                keywords.Add(new CalKeyword("*Element, Type=" + group.Key + ", Elset=" + part.Name + Environment.NewLine,
                                            sb.ToString()));
            }
            return keywords;
        }
        /// <summary>
        /// The CalculiX element type: shells of a two dimensional model are plane stress, plane strain or
        /// axisymmetric elements.
        /// </summary>
        public static string GetElementType(FeElement element, ModelSpaceEnum modelSpace)
        {
            // The prefix only matters for the shell elements. A parabolic quadrilateral is "CPE8"
            // in a plane strain model and "S8" in a three dimensional one.
            string prefix = modelSpace == ModelSpaceEnum.PlaneStress ? "CPS" : modelSpace == ModelSpaceEnum.PlaneStrain ? "CPE" :
                            modelSpace == ModelSpaceEnum.Axisymmetric ? "CAX" : "S";
            // Solid elements get fixed names whatever the model space; a parabolic hexahedron is
            // written as C3D20R, a linear one as C3D8.
            if (element is LinearTetraElement) return "C3D4";
            if (element is ParabolicTetraElement) return "C3D10";
            if (element is LinearWedgeElement) return "C3D6";
            if (element is ParabolicWedgeElement) return "C3D15";
            if (element is LinearHexaElement) return "C3D8";
            if (element is ParabolicHexaElement) return "C3D20R";
            if (element is LinearTriangleElement) return prefix + "3";
            if (element is ParabolicTriangleElement) return prefix + "6";
            if (element is LinearQuadrilateralElement) return prefix + "4";
            if (element is ParabolicQuadrilateralElement) return prefix + "8";
            // Beams also get fixed names whatever the model space.
            if (element is LinearBeamElement) return "B31";
            if (element is ParabolicBeamElement) return "B32";
            // Any other element class ends the whole export with a CaeException.
            throw new CaeException("The element type " + element.GetType().Name + " cannot be written.");
        }
        private static CalKeyword GetSet(string keywordLine, IEnumerable<string> items)
        {
            StringBuilder sb = new StringBuilder();
            // Ten items per line, so 23 labels give lines of 10, 10 and 3. An empty set gives an
            // empty data text.
            AppendLines(sb, items.ToList(), 10);
            return new CalKeyword(keywordLine + Environment.NewLine, sb.ToString());
        }
        /// <summary>
        /// A surface; an element surface without a node set is followed by the node set of its nodes, which the items
        /// given the surface for its nodes take.
        /// </summary>
        private static CalKeyword GetSurface(FeSurface surface, FeMesh mesh)
        {
            StringBuilder sb = new StringBuilder();
            // A node surface is written on a node set: its own node set name or, without one, the
            // node set it was created from.
            if (surface.Type == FeSurfaceType.Node)
            {
                sb.Append(surface.NodeSetName ?? surface.CreatedFromNodeSetName).Append(Environment.NewLine);
                return new CalKeyword("*Surface, Name=" + surface.Name + ", Type=Node" + Environment.NewLine, sb.ToString());
            }
            // Each face gives a line of its element id and face name; a surface without face ids
            // gets no data lines.
            foreach (int faceId in surface.FaceIds ?? new int[0])
            {
                sb.Append(FeSurface.GetElementIdFromFaceId(faceId)).Append(", ")
                  .Append(FeSurface.GetFaceNameFromFaceId(faceId)).Append(Environment.NewLine);
            }
            CalKeyword keyword = new CalKeyword("*Surface, Name=" + surface.Name + ", Type=Element" + Environment.NewLine, sb.ToString());
            // The node set is nested under the surface keyword, so it is written, and commented,
            // together with it. GetNodeRegion gives the same name, which lets node loads and
            // boundary conditions on the surface refer to this set.
            if (surface.NodeSetName == null)
                keyword.Keywords.Add(GetSet("*Nset, Nset=" + GetSurfaceNodeSetName(surface), mesh.GetSurfaceNodeIds(surface).Select(ToString)));
            return keyword;
        }
        private static string GetSurfaceNodeSetName(FeSurface surface)
        {
            // A surface with a node set of its own uses that set and gets no nested one.
            if (surface.NodeSetName != null) return surface.NodeSetName;
            // The internal prefix is added only once: a surface whose name already starts with it
            // is not prefixed again. The name always ends with "_Nodes".
            return (surface.Name.StartsWith(CaeMesh.Globals.InternalName) ? "" : CaeMesh.Globals.InternalName) + surface.Name + "_Nodes";
        }

        #endregion

        #region Materials and sections

        private static CalculixKeyword GetMaterial(Material material)
        {
            // Each material property becomes a keyword nested under *Material, in the order of the
            // property list, so property keywords follow their material in the file.
            CalKeyword keyword = new CalKeyword("*Material, Name=" + material.Name + Environment.NewLine, "");
            // One flag decides for every table of the material whether the temperature column and
            // all rows are written.
            bool temp = material.TemperatureDependent;
            foreach (MaterialProperty property in material.Properties)
            {
                switch (property)
                {
                    case Density density:
                        keyword.Keywords.Add(new CalKeyword("*Density" + Environment.NewLine, GetTable(density.DensityTemp, temp)));
                        break;
                    case Elastic elastic:
                        keyword.Keywords.Add(new CalKeyword("*Elastic" + Environment.NewLine,
                                                            GetTable(elastic.YoungsPoissonsTemp, temp)));
                        break;
                    // This property always writes a single line for each of its two keywords,
                    // whatever the temperature flag.
                    case ElasticWithDensity withDensity:
                        keyword.Keywords.Add(new CalKeyword("*Elastic" + Environment.NewLine,
                                                            GetLine(withDensity.YoungsModulus, withDensity.PoissonsRatio)));
                        keyword.Keywords.Add(new CalKeyword("*Density" + Environment.NewLine, GetLine(withDensity.Density)));
                        break;
                    case ElasticEngineeringConstants engineering:
                        keyword.Keywords.Add(new CalKeyword("*Elastic, Type=Engineering constants" + Environment.NewLine,
                                                            GetTable(engineering.EngineeringConstantsTemp, temp, 8)));
                        break;
                    case ElasticLamina lamina:
                        // The solver takes a lamina as engineering constants: E3 = E2, nu13 = nu12 and nu23 from G23
                        double[][] constants = lamina.LaminaConstantsTemp.Select(row => row.Select(value => value.Value).ToArray())
                            .Select(row => new[] { row[0], row[1], row[1], row[2], row[2], row[1] / (2 * row[5]) - 1, row[3], row[4],
                                                   row[5], row[6] }).ToArray();
                        // Ten values at eight per line give two lines; without temperature
                        // dependency the temperature is dropped and nine values give lines of 8
                        // and 1.
                        keyword.Keywords.Add(new CalKeyword("*Elastic, Type=Engineering constants" + Environment.NewLine,
                                                            GetTable(constants, temp, 8)));
                        break;
                    case Plastic plastic:
                        // allRows keeps every row of the curve even without temperature
                        // dependency; only the temperature column is then left out.
                        keyword.Keywords.Add(new CalKeyword("*Plastic, Hardening=" + plastic.Hardening + Environment.NewLine,
                                                            GetTable(plastic.StressStrainTemp, temp, 8, true)));
                        break;
                    case SpecificHeat specificHeat:
                        keyword.Keywords.Add(new CalKeyword("*Specific heat" + Environment.NewLine,
                                                            GetTable(specificHeat.SpecificHeatTemp, temp)));
                        break;
                    case ThermalConductivity conductivity:
                        keyword.Keywords.Add(new CalKeyword("*Conductivity" + Environment.NewLine,
                                                            GetTable(conductivity.ThermalConductivityTemp, temp)));
                        break;
                    case ThermalExpansion expansion:
                        // The zero temperature goes on the keyword line as a Zero parameter, and
                        // only when it has a value.
                        string zero = expansion.ZeroTemperature == null ? "" : GetParameter("Zero", expansion.ZeroTemperature.Value);
                        keyword.Keywords.Add(new CalKeyword("*Expansion" + zero + Environment.NewLine,
                                                            GetTable(expansion.ThermalExpansionTemp, temp)));
                        break;
                    // SlipWear and CompositeStrength are used by PrePoMax itself, not by the solver
                }
            }
            return keyword;
        }
        /// <summary>
        /// The rows of a table with the temperature in the last column; without a temperature dependency the first
        /// row without its temperature (all rows of a plastic curve).
        /// </summary>
        private static string GetTable(EquationContainer[][] table, bool temperatureDependent, int perLine = 8,
                                       bool allRows = false)
        {
            // Takes the values out of the equation containers and writes them with the double
            // overload.
            return GetTable(table.Select(row => row.Select(value => value.Value).ToArray()).ToArray(), temperatureDependent,
                            perLine, allRows);
        }
        private static string GetTable(double[][] table, bool temperatureDependent, int perLine = 8, bool allRows = false)
        {
            StringBuilder sb = new StringBuilder();
            // Without temperature dependency only the first row is written and its last value, the
            // temperature, is dropped. The table {210000, 0.3, 20}, {200000, 0.3, 100} gives
            // "210000., 0.3"; with the dependency both full rows are written.
            IEnumerable<double[]> rows = temperatureDependent || allRows ? table : table.Take(1);
            foreach (double[] row in rows)
            {
                IEnumerable<double> values = temperatureDependent ? row : row.Take(row.Length - 1);
                AppendLines(sb, values.Select(ToString).ToList(), perLine);
            }
            return sb.ToString();
        }
        private static string GetLine(params EquationContainer[] values)
        {
            // Trailing unset values are dropped here as in the double overload.
            return GetLine(values.Select(value => value.Value).ToArray());
        }
        /// <summary>
        /// The material axes of the shell elements of the orientation's region as rectangular orientations: one for a region
        /// of the same axes (a flat one), else one for each group of its elements of the same axes, on their element set.
        /// </summary>
        private static CalculixKeyword GetOrientation(MaterialOrientation orientation, FeModel model)
        {
            // The orientation is written with its own name when all its shell elements share one
            // set of axes. With several sets of axes, a comment header holds an internal element
            // set and an orientation for each group, named Name_1, Name_2 and so on.
            // GetElementOrientations gives the same names, which the sections refer to. A region
            // without shell elements gives the header alone.
            List<Tuple<List<int>, double[][]>> groups = GetMaterialAxesGroups(model.GetElementIdsOfRegion(orientation),
                                                                             orientation, model);
            if (groups.Count == 1) return GetOrientation(orientation.Name, groups[0].Item2, 0);
            CalKeyword keyword = new CalKeyword("** Material orientation " + orientation.Name + Environment.NewLine, "");
            for (int i = 0; i < groups.Count; i++)
            {
                string name = orientation.Name + "_" + (i + 1);
                keyword.Keywords.Add(GetSet("*Elset, Elset=" + CaeMesh.Globals.InternalName + name,
                                            groups[i].Item1.Select(ToString)));
                keyword.Keywords.Add(GetOrientation(name, groups[i].Item2, 0));
            }
            return keyword;
        }
        /// <summary>
        /// A rectangular orientation by the material axes 1 and 2, turned by the angle about axis 3, the shell normal; the
        /// solver projects axis 1 onto each shell element.
        /// </summary>
        private static CalKeyword GetOrientation(string name, double[][] axes, double angle)
        {
            // The six components of axes 1 and 2 form one line, and a rotation line is added only
            // for a nonzero angle. Axes (1, 0, 0) and (0, 1, 0) turned by 45 give "1., 0., 0., 0.,
            // 1., 0." and "3, 45.".
            return new CalKeyword("*Orientation, Name=" + name + ", System=Rectangular" + Environment.NewLine,
                                  GetLine(axes[0].Concat(axes[1]).ToArray()) +
                                  (angle == 0 ? "" : "3, " + ToString(angle) + Environment.NewLine));
        }
        /// <summary>
        /// The shell elements grouped by their material axes 1 and 2 (the axes of the orientation, the default axes of a
        /// shell without one), the groups in the order of their first elements.
        /// </summary>
        private static List<Tuple<List<int>, double[][]>> GetMaterialAxesGroups(int[] elementIds, MaterialOrientation orientation,
                                                                               FeModel model)
        {
            // Elements are visited in id order, so the groups come in the order of their smallest
            // element ids; each group keeps the unrounded axes of its first element.
            List<Tuple<List<int>, double[][]>> groups = new List<Tuple<List<int>, double[][]>>();
            Dictionary<string, int> axesGroup = new Dictionary<string, int>();
            foreach (int elementId in elementIds.OrderBy(id => id))
            {
                FeElement element = model.Mesh.Elements[elementId];
                // Elements that are not shells are left out of every group.
                if (!MaterialOrientationCalculator.IsShellElement(element)) continue;
                double[][] axes = MaterialOrientationCalculator.GetShellMaterialAxes(model.Mesh, element, orientation);
                // Axes are compared by their components rounded to 6 decimals, so 0.70710678 and
                // 0.7071068 both become 0.707107 and land in one group. Adding 0 turns -0 into 0,
                // so a component of -0.0000001 and one of 0 give the same key.
                string key = string.Join(", ", axes.Take(2).SelectMany(axis => axis)
                                                       .Select(value => ToString(Math.Round(value, 6) + 0)));
                if (!axesGroup.TryGetValue(key, out int index))
                {
                    // The new group's index is both stored under the key and used below for the
                    // first element.
                    axesGroup.Add(key, index = groups.Count);
                    groups.Add(Tuple.Create(new List<int>(), axes));
                }
                groups[index].Item1.Add(elementId);
            }
            return groups;
        }
        /// <summary>
        /// The orientation of each shell element, the last active one whose region holds it: the name it is written with and
        /// the material axes.
        /// </summary>
        private static Dictionary<int, Tuple<string, double[][]>> GetElementOrientations(FeModel model)
        {
            // Only active, valid orientations take part. An element in the regions of several
            // orientations keeps the last one visited, because each later assignment overwrites
            // the earlier one.
            Dictionary<int, Tuple<string, double[][]>> elementOrientations = new Dictionary<int, Tuple<string, double[][]>>();
            foreach (MaterialOrientation orientation in model.MaterialOrientations.Values.Where(item => item.Active && item.Valid))
            {
                List<Tuple<List<int>, double[][]>> groups = GetMaterialAxesGroups(model.GetElementIdsOfRegion(orientation),
                                                                                 orientation, model);
                for (int i = 0; i < groups.Count; i++)
                {
                    // The name follows the same rule as GetOrientation: the plain name for one
                    // group, Name_1, Name_2 and so on for several.
                    string name = orientation.Name + (groups.Count == 1 ? "" : "_" + (i + 1));
                    foreach (int elementId in groups[i].Item1) elementOrientations[elementId] = Tuple.Create(name, groups[i].Item2);
                }
            }
            return elementOrientations;
        }
        /// <summary>
        /// A section; one with oriented elements, or a composite one with plies at an angle, is written on each group of its
        /// shell elements of the same orientation (or of the same default material axes), each ply with an orientation turned
        /// by its angle.
        /// </summary>
        private static CalculixKeyword GetSection(Section section, Dictionary<int, Tuple<string, double[][]>> elementOrientations,
                                                  FeModel model)
        {
            CompositeShellSection composite = section as CompositeShellSection;
            List<CompositeLayer> layers = composite?.GetAllLayers();
            // Ply orientations are needed as soon as any layer has a nonzero angle.
            bool plyAngles = layers != null && layers.Any(layer => layer.Angle.Value != 0);
            // A mass section gets no element ids, so it never forms groups and is written on its
            // region as it is.
            int[] elementIds = section is MassSection ? new int[0] : model.GetElementIdsOfRegion(section).OrderBy(id => id).ToArray();
            // The groups of the orientations, then the elements without one
            List<Tuple<string, List<int>, double[][]>> groups = elementIds.Where(elementOrientations.ContainsKey)
                .GroupBy(id => elementOrientations[id].Item1)
                .Select(group => Tuple.Create(group.Key, group.ToList(), elementOrientations[group.First()].Item2)).ToList();
            int[] otherIds = elementIds.Where(id => !elementOrientations.ContainsKey(id)).ToArray();
            // With ply angles, the elements without an orientation are also split by their default
            // shell axes, because each ply orientation needs axes to turn. These groups have no
            // name, so their section line gets no Orientation parameter.
            if (plyAngles) groups.AddRange(GetMaterialAxesGroups(otherIds, null, model)
                                           .Select(group => Tuple.Create((string)null, group.Item1, group.Item2)));
            else if (groups.Count > 0 && otherIds.Length > 0) groups.Add(Tuple.Create((string)null, otherIds.ToList(), (double[][])null));
            // No oriented element and no ply angle: a plain section on the section's region.
            if (groups.Count == 0) return GetSection(section, section.RegionName, "", null);
            //
            string nl = Environment.NewLine;
            CalKeyword keyword = new CalKeyword("** Section " + section.Name + nl, "");
            for (int i = 0; i < groups.Count; i++)
            {
                // The element sets and ply orientations of a section of more groups are numbered
                string name = section.Name + (groups.Count == 1 ? "" : "_" + (i + 1));
                // A single group keeps the section's own region; several groups each get an
                // internal element set. A section "Shell" with two orientations is written on the
                // internal sets for "Shell_1" and "Shell_2".
                string elset = groups.Count == 1 ? section.RegionName : CaeMesh.Globals.InternalName + name;
                // The element set is written only for several groups, because a single group uses
                // a region that already exists.
                if (groups.Count > 1) keyword.Keywords.Add(GetSet("*Elset, Elset=" + elset, groups[i].Item2.Select(ToString)));
                string[] plyOrientations = null;
                if (plyAngles)
                {
                    // Each group gets one orientation per layer, named like "Shell_1_Ply2" and
                    // built from the group's axes turned by the layer angle. Every group in this
                    // branch has axes, because it comes either from an orientation or from
                    // GetMaterialAxesGroups.
                    plyOrientations = layers.Select((layer, j) => name + "_Ply" + (j + 1)).ToArray();
                    for (int j = 0; j < layers.Count; j++)
                        keyword.Keywords.Add(GetOrientation(plyOrientations[j], groups[i].Item3, layers[j].Angle.Value));
                }
                // The orientation is appended to the element set text by the section builder, so
                // it becomes a parameter right after Elset.
                string orientation = groups[i].Item1 == null ? "" : ", Orientation=" + groups[i].Item1;
                keyword.Keywords.Add(GetSection(section, elset, orientation, plyOrientations));
            }
            return keyword;
        }
        private static CalKeyword GetSection(Section section, string elset, string orientation, string[] plyOrientations)
        {
            // Appending the orientation here places ", Orientation=..." straight after the element
            // set name on every section line.
            elset += orientation;
            switch (section)
            {
                case SolidSection solid:
                    return new CalKeyword("*Solid section, Elset=" + elset + ", Material=" + solid.MaterialName + Environment.NewLine,
                                          solid.TwoD ? GetLine(solid.Thickness) : "");
                // Checked before ShellSection, so a composite section is matched here even if it
                // also counts as a ShellSection. Each layer gives "thickness, , material" with its
                // ply orientation appended when there is one, such as "0.5, , Steel, Shell_Ply2".
                case CompositeShellSection composite:
                    StringBuilder sb = new StringBuilder();
                    List<CompositeLayer> layers = composite.GetAllLayers();
                    for (int i = 0; i < layers.Count; i++)
                    {
                        sb.Append(ToString(layers[i].Thickness.Value)).Append(", , ").Append(layers[i].MaterialName);
                        if (plyOrientations != null) sb.Append(", ").Append(plyOrientations[i]);
                        sb.Append(Environment.NewLine);
                    }
                    return new CalKeyword("*Shell section, Elset=" + elset + ", Composite, Offset=" +
                                          ToString(composite.Offset.Value) + Environment.NewLine, sb.ToString());
                case ShellSection shell:
                    return new CalKeyword("*Shell section, Elset=" + elset + ", Material=" + shell.MaterialName +
                                          ", Offset=" + ToString(shell.Offset.Value) + Environment.NewLine, GetLine(shell.Thickness));
                case MembraneSection membrane:
                    return new CalKeyword("*Membrane section, Elset=" + elset + ", Material=" + membrane.MaterialName +
                                          ", Offset=" + ToString(membrane.Offset.Value) + Environment.NewLine,
                                          GetLine(membrane.Thickness));
                case DistributedMassSection distributedMass:
                    return new CalKeyword("*Mass, Elset=" + elset + Environment.NewLine, GetLine(distributedMass.Mass));
                default:
                    // A point mass or any other section type gives null; an item returned straight
                    // to GetTitle is then left out.
                    return null;
            }
        }

        /// <summary>
        /// A MASS element at each node of the region, numbered after the elements, and the mass of their element set.
        /// </summary>
        private static CalculixKeyword GetPointMass(PointMassSection pointMass, FeModel model, ref int maxElementId)
        {
            string nl = Environment.NewLine;
            // The region's nodes; for a reference point only the first node id known for that
            // point is used.
            int[] nodeIds = GetRegionNodeIds(pointMass, model);
            if (pointMass.RegionType == RegionTypeEnum.ReferencePointName &&
                GetReferencePointNodeIds(model).TryGetValue(pointMass.RegionName, out int[] referencePointNodeIds))
                nodeIds = new[] { referencePointNodeIds[0] };
            StringBuilder sb = new StringBuilder();
            // Each node gets its own mass element, numbered by advancing the shared counter. With
            // the counter at 1000 and nodes 12 and 7, the lines are "1001, 7" and "1002, 12", and
            // the counter is left at 1002.
            foreach (int nodeId in nodeIds.OrderBy(id => id)) sb.Append(++maxElementId).Append(", ").Append(nodeId).Append(nl);
            // GetLoad builds the same element set name for a load on a point mass section.
            string elementSetName = CaeMesh.Globals.InternalName + pointMass.Name;
            CalKeyword keyword = new CalKeyword("*Element, Type=Mass, Elset=" + elementSetName + nl, sb.ToString());
            // The *Mass keyword is nested under the element keyword, so both are written, or
            // commented, together.
            keyword.Keywords.Add(new CalKeyword("*Mass, Elset=" + elementSetName + nl, GetLine(pointMass.Mass)));
            return keyword;
        }

        #endregion

        #region Steps

        /// <summary>
        /// A step keyword with the keywords of the step. The boundary conditions and loads of a step replace the ones of
        /// the previous steps: a keyword written in a previous step starts with Op=New.
        /// </summary>
        private static CalculixKeyword GetStep(Step step, FeModel model, HashSet<string> previousKeywordNames)
        {
            string parameters = "";
            // Parameters are added in a fixed order, for example "*Step, Nlgeom, Inc=100".
            if (step.Nlgeom) parameters += ", Nlgeom";
            if (step.Perturbation) parameters += ", Perturbation";
            // Frequency, buckling and complex frequency steps get no Inc parameter.
            if (!(step is FrequencyStep || step is BuckleStep || step is ComplexFrequencyStep))
                parameters += ", Inc=" + step.MaxIncrements;
            CalKeyword keyword = new CalKeyword("*Step" + parameters + Environment.NewLine, "");
            // The procedure keyword comes first in the step, then the modal damping, then the
            // solver controls.
            keyword.Keywords.Add(GetProcedure(step));
            ModalDamping modalDamping = step is ModalDynamicsStep modal ? modal.ModalDamping :
                                        step is SteadyStateDynamicsStep steady ? steady.ModalDamping : null;
            if (modalDamping != null && modalDamping.DampingType != ModalDampingTypeEnum.Off)
                keyword.Keywords.Add(GetModalDamping(modalDamping));
            // Each control parameter gives one *Controls keyword; an unknown kind gives a reset.
            foreach (StepControlParameter parameter in step.StepControls.Parameters)
                keyword.Keywords.Add(GetStepControlParameter(parameter));
            //
            CalTitle boundaryConditions = GetTitle("Boundary conditions", step.BoundaryConditions.Values,
                                                   boundaryCondition => GetBoundaryCondition(boundaryCondition, model));
            keyword.Keywords.Add(boundaryConditions);
            CalTitle loads = GetTitle("Loads", step.Loads.Values, load => GetLoad(load, model));
            keyword.Keywords.Add(loads);
            //
            foreach (string name in previousKeywordNames.OrderBy(name => name))
            {
                // Any name other than *Boundary is a load keyword.
                CalTitle title = name == "*Boundary" ? boundaryConditions : loads;
                title.Keywords.Insert(0, new CalKeyword(name + ", Op=New" + Environment.NewLine, ""));
            }
            // The Op=New keywords inserted above are read back as well, which only adds names the
            // set already holds.
            foreach (CalculixKeyword item in boundaryConditions.Keywords.Concat(loads.Keywords))
            {
                if (item is CalDeactivated) continue;
                // The name is the text before the first comma or line break, so "*Boundary,
                // Amplitude=A1" records "*Boundary". The set ignores case, and a name once
                // recorded stays for every later step.
                previousKeywordNames.Add(item.GetKeywordString().Split(new[] { ',', '\r', '\n' })[0]);
            }
            //
            keyword.Keywords.Add(GetTitle("Defined fields", step.DefinedFields.Values,
                                          definedField => GetDefinedField(definedField, model)));
            keyword.Keywords.Add(GetTitle("Field outputs", step.FieldOutputs.Values, fieldOutput => GetFieldOutput(fieldOutput, step)));
            keyword.Keywords.Add(GetTitle("History outputs", step.HistoryOutputs.Values,
                                          historyOutput => GetHistoryOutput(historyOutput, model, step)));
            //
            keyword.Keywords.Add(new CalKeyword("*End step" + Environment.NewLine, ""));
            return keyword;
        }
        private static string GetSolver(Step step)
        {
            switch (step.SolverType)
            {
                case SolverTypeEnum.Spooles: return ", Solver=Spooles";
                case SolverTypeEnum.Pardiso: return ", Solver=Pardiso";
                case SolverTypeEnum.PaStiX: return ", Solver=PaStiX";
                case SolverTypeEnum.IterativeScaling: return ", Solver=Iterative scaling";
                case SolverTypeEnum.IterativeCholesky: return ", Solver=Iterative Cholesky";
                // Any other solver type adds no parameter, which leaves the solver choice to
                // CalculiX.
                default: return "";
            }
        }
        private static string GetIncrements(StaticStep step)
        {
            // Default incrementation writes no data line; otherwise one line of the initial
            // increment, period, minimum and maximum, with trailing unset values dropped.
            if (step.IncrementationType == IncrementationTypeEnum.Default) return "";
            return GetLine(step.InitialTimeIncrement, step.TimePeriod, step.MinTimeIncrement, step.MaxTimeIncrement);
        }
        private static string GetDirect(StaticStep step)
        {
            // Direct is written for the direct incrementation type or when the step's flag asks
            // for it.
            return step.IncrementationType == IncrementationTypeEnum.Direct || step.Direct ? ", Direct" : "";
        }
        private static CalKeyword GetProcedure(Step step)
        {
            string solver = GetSolver(step);
            string nl = Environment.NewLine;
            // The coupled, uncoupled, heat transfer and dynamic steps are all accepted by the
            // StaticStep helpers, so they are matched before the StaticStep case.
            switch (step)
            {
                case CoupledTempDispStep coupled:
                    return new CalKeyword("*Coupled temperature-displacement" + solver + GetDirect(coupled) +
                                          (coupled.SteadyState ? ", Steady state" : "") + GetDeltmx(coupled) + nl,
                                          GetIncrements(coupled));
                case UncoupledTempDispStep uncoupled:
                    return new CalKeyword("*Uncoupled temperature-displacement" + solver + GetDirect(uncoupled) +
                                          (uncoupled.SteadyState ? ", Steady state" : "") + GetDeltmx(uncoupled) + nl,
                                          GetIncrements(uncoupled));
                case HeatTransferStep heat:
                    return new CalKeyword("*Heat transfer" + solver + GetDirect(heat) + (heat.SteadyState ? ", Steady state" : "") +
                                          GetDeltmx(heat) + nl, GetIncrements(heat));
                case DynamicStep dynamic:
                    return new CalKeyword("*Dynamic" + solver + GetDirect(dynamic) + ", Alpha=" + ToString(dynamic.Alpha) +
                                          (dynamic.SolutionProcedure == SolutionProcedureEnum.Explicit ? ", Explicit" : "") + nl,
                                          GetIncrements(dynamic));
                case ModalDynamicsStep modal:
                    return new CalKeyword("*Modal dynamic" + solver + (modal.SteadyState ? ", Steady state" : "") + nl,
                                          GetLine(modal.InitialTimeIncrement, modal.TimePeriod));
                case StaticStep staticStep:
                    return new CalKeyword("*Static" + solver + GetDirect(staticStep) + nl, GetIncrements(staticStep));
                case FrequencyStep frequency:
                    // The lower bound is written only when set and the upper bound only after a
                    // lower one. Ten frequencies between 0 and 500 give "10, 0., 500.".
                    string range = double.IsNaN(frequency.LowerFrequency) ? "" : ", " + ToString(frequency.LowerFrequency) +
                                   (double.IsNaN(frequency.UpperFrequency) ? "" : ", " + ToString(frequency.UpperFrequency));
                    return new CalKeyword("*Frequency" + solver + (frequency.Storage ? ", Storage=Yes" : "") + nl,
                                          frequency.NumOfFrequencies + range + nl);
                case ComplexFrequencyStep complexFrequency:
                    // This procedure takes no solver parameter.
                    return new CalKeyword("*Complex frequency, Coriolis" + nl, complexFrequency.NumOfFrequencies + nl);
                case BuckleStep buckle:
                    // The data line is the number of buckling factors and the accuracy, such as
                    // "5, 0.01".
                    return new CalKeyword("*Buckle" + solver + nl, buckle.NumOfBucklingFactors + ", " + ToString(buckle.Accuracy) + nl);
                case SteadyStateDynamicsStep steady:
                    // The harmonic form needs four values; the other form adds the number of
                    // Fourier terms and the time range.
                    if (steady.Harmonic)
                        return new CalKeyword("*Steady state dynamics" + solver + nl,
                                              GetLine(steady.LowerFrequency, steady.UpperFrequency, steady.NumDataPoints, steady.Bias));
                    return new CalKeyword("*Steady state dynamics" + solver + ", Harmonic=No" + nl,
                                          GetLine(steady.LowerFrequency, steady.UpperFrequency, steady.NumDataPoints, steady.Bias,
                                                  steady.NumFourierTerms, steady.TimeLower, steady.TimeUpper));
                default:
                    // Any other step type ends the whole export with a CaeException.
                    throw new CaeException("The step type " + step.GetType().Name + " cannot be written.");
            }
        }
        private static CalKeyword GetModalDamping(ModalDamping damping)
        {
            string nl = Environment.NewLine;
            switch (damping.DampingType)
            {
                case ModalDampingTypeEnum.Viscous:
                    // A viscous ratio is given for modes 1 to 1000000, one line applying it to
                    // every mode.
                    return new CalKeyword("*Modal damping" + nl, "1, 1000000, " + ToString(damping.ViscousDampingRatio) + nl);
                case ModalDampingTypeEnum.Direct:
                    // One line for each range of modes with its ratio.
                    return new CalKeyword("*Modal damping" + nl, string.Concat(damping.DampingRatiosAndRanges.Select(range =>
                        range.LowestMode + ", " + range.HighestMode + ", " + ToString(range.DampingRatio) + nl)));
                default:
                    // The first two fields of the Rayleigh line are left empty, and the line ends
                    // with alpha and beta.
                    return new CalKeyword("*Modal damping, Rayleigh" + nl, ", , " + ToString(damping.Alpha) + ", " +
                                                                           ToString(damping.Beta) + nl);
            }
        }
        /// <summary>
        /// A solver control; an unset value (int.MinValue or NaN) is left empty for the solver default.
        /// </summary>
        private static CalKeyword GetStepControlParameter(StepControlParameter parameter)
        {
            string nl = Environment.NewLine;
            // With I0 unset and IR = 9, the first line starts ", 9", keeping every field at its
            // position.
            Func<double, string> value = number => double.IsNaN(number) ? "" : ToString(number);
            Func<int, string> count = number => number == int.MinValue ? "" : ToString(number);
            switch (parameter)
            {
                case TimeIncrementationStepControlParameter t:
                    // The ten counts go on the first data line and the eight real values on the
                    // second.
                    return new CalKeyword("*Controls, Parameters=Time incrementation" + nl,
                        string.Join(", ", new[] { t.I0, t.IR, t.IP, t.IC, t.IL, t.IG, t.IS, t.IA, t.IJ, t.IT }.Select(count)) + nl +
                        string.Join(", ", new[] { t.Df, t.DC, t.DB, t.DA, t.DS, t.DH, t.DD, t.WG }.Select(value)) + nl);
                case FieldStepControlParameter f:
                    return new CalKeyword("*Controls, Parameters=Field" + nl,
                        string.Join(", ", new[] { f.Rna, f.Cna, f.Q0a, f.Qua, f.Rpa, f.Ea, f.Cea, f.Rla }.Select(value)) + nl);
                case ContactStepControlParameter c:
                    return new CalKeyword("*Controls, Parameters=Contact" + nl,
                        value(c.Delcon) + ", " + value(c.Alea) + ", " + count(c.Kscalemax) + ", " + count(c.Itf2f) + nl);
                default:
                    return new CalKeyword("*Controls, Reset" + nl, "");
            }
        }
        private static string GetDeltmx(HeatTransferStep step)
        {
            // An infinite value means no limit is set, and then the parameter is left out.
            return double.IsInfinity(step.Deltmx) ? "" : ", Deltmx=" + ToString(step.Deltmx);
        }
        /// <summary>
        /// The values separated by commas; an unset value (NaN) is left empty for the solver default, and left out at
        /// the end of the line.
        /// </summary>
        private static string GetLine(params double[] values)
        {
            int count = values.Length;
            while (count > 0 && double.IsNaN(values[count - 1])) count--;
            return string.Join(", ", values.Take(count).Select(value => double.IsNaN(value) ? "" : ToString(value))) +
                   Environment.NewLine;
        }
        /// <summary>
        /// A keyword parameter with its value; an unset value (NaN) is left out.
        /// </summary>
        private static string GetParameter(string name, double value)
        {
            // The leading comma lets the result be appended directly to a keyword line.
            return double.IsNaN(value) ? "" : ", " + name + "=" + ToString(value);
        }

        #endregion

        #region Boundary conditions and loads

        /// <summary>
        /// The node set of a region: a node set, the node set of a surface or of a part, or a node id.
        /// </summary>
        private static string GetNodeRegion(IMultiRegion item, FeModel model)
        {
            // Only when a surface of that name exists is its node set name, the one GetSurface
            // writes or the surface's own, used; every other region name is passed on unchanged.
            if ((item.RegionType == RegionTypeEnum.SurfaceName || item.RegionType == RegionTypeEnum.Selection) &&
                item.RegionName != null && model.Mesh != null &&
                model.Mesh.Surfaces.TryGetValue(item.RegionName, out FeSurface surface))
                return GetSurfaceNodeSetName(surface);
            return item.RegionName;
        }
        private static string GetAmplitude(string amplitudeName)
        {
            // A null or "Default" amplitude adds no parameter, so the load follows the step's own
            // time course.
            return amplitudeName == null || amplitudeName == "Default" ? "" : ", Amplitude=" + amplitudeName;
        }
        private static CalculixKeyword GetBoundaryCondition(BoundaryCondition boundaryCondition, FeModel model)
        {
            string region = GetNodeRegion(boundaryCondition, model);
            string amplitude = GetAmplitude(boundaryCondition.AmplitudeName);
            string nl = Environment.NewLine;
            StringBuilder sb = new StringBuilder();
            switch (boundaryCondition)
            {
                case FixedBC fixedBC:
                    // Solid elements have no rotational degrees of freedom
                    int lastDof = model.Mesh != null && model.Mesh.Elements.Values.All(element => element is FeElement3D) ? 3 : 6;
                    if (fixedBC.TwoD) lastDof = 2;
                    // A reference point is fixed through two sets, its own and its "_rot" set,
                    // with degrees of freedom 1 to 3 in each.
                    if (fixedBC.RegionType == RegionTypeEnum.ReferencePointName)
                        sb.Append(region).Append(", 1, 3").Append(nl).Append(region).Append("_rot, 1, 3").Append(nl);
                    else sb.Append(region).Append(", 1, ").Append(lastDof).Append(nl);
                    return new CalKeyword("*Boundary" + nl, sb.ToString());
                case DisplacementRotation displacement:
                    EquationContainer[] dofs = { displacement.U1, displacement.U2, displacement.U3,
                                                 displacement.UR1, displacement.UR2, displacement.UR3 };
                    // The rotations of a reference point are the displacements of its rotational node
                    bool referencePoint = displacement.RegionType == RegionTypeEnum.ReferencePointName;
                    // Without a distribution there is one entry, the region name with factor 1;
                    // with a distribution there is one entry per node id.
                    foreach (var entry in GetNodeFactors(displacement, model))
                    {
                        foreach (int dof in displacement.GetConstrainedDirections())
                        {
                            double value = dofs[dof - 1].Value;
                            // On a reference point, rotations 4 to 6 become displacements 1 to 3
                            // of its "_rot" node, so UR2 on point RP is written "RP_rot, 2, 2,
                            // value".
                            int nodeDof = referencePoint && dof > 3 ? dof - 3 : dof;
                            sb.Append(referencePoint && dof > 3 ? entry.Key + "_rot" : entry.Key).Append(", ").Append(nodeDof)
                              .Append(", ").Append(nodeDof);
                            // A vector distribution scales the displacements by its components
                            if (!double.IsInfinity(value))
                                sb.Append(", ").Append(ToString(value * entry.Value[Math.Min(dof, entry.Value.Length) - 1]));
                            sb.Append(nl);
                        }
                    }
                    return new CalKeyword("*Boundary" + amplitude + nl, sb.ToString());
                case SubmodelBC submodel:
                    // The submodel lines give only the degrees of freedom, because the values come
                    // from the global model's results.
                    foreach (int dof in submodel.GetConstrainedDirections())
                        sb.Append(region).Append(", ").Append(dof).Append(", ").Append(dof).Append(nl);
                    // The step number is cast to int, which drops any fractional part.
                    return new CalKeyword("*Boundary, Submodel, Step=" + (int)submodel.StepNumber.Value + nl, sb.ToString());
                case TemperatureBC temperature:
                    // Degree of freedom 11 is the temperature, scaled at each node by the first
                    // distribution value.
                    foreach (var entry in GetNodeFactors(temperature, model))
                        sb.Append(entry.Key).Append(", 11, 11, ").Append(ToString(temperature.Temperature.Value * entry.Value[0]))
                          .Append(nl);
                    return new CalKeyword("*Boundary" + amplitude + nl, sb.ToString());
                default:
                    // Other boundary condition types return null and are left out of the title.
                    return null;
            }
        }
        private static CalculixKeyword GetLoad(Load load, FeModel model)
        {
            // A mass section region is the element set of its elements, the mass elements of a point mass
            string region = load.RegionName;
            if (load.RegionType == RegionTypeEnum.MassSection && model.Sections.TryGetValue(region, out Section massSection))
                region = massSection is PointMassSection ? CaeMesh.Globals.InternalName + massSection.Name : massSection.RegionName;
            string amplitude = GetAmplitude(load.AmplitudeName);
            string nl = Environment.NewLine;
            StringBuilder sb = new StringBuilder();
            switch (load)
            {
                case CLoad cLoad:
                    // CalculiX drops a load given by a set on the reference node of a distributing coupling: a reference
                    // point is loaded on its node id
                    string nodeRegion = GetNodeRegion(load, model);
                    if (load.RegionType == RegionTypeEnum.ReferencePointName &&
                        GetReferencePointNodeIds(model).TryGetValue(load.RegionName, out int[] referencePointNodeIds))
                        nodeRegion = referencePointNodeIds[0].ToString();
                    AppendComponents(sb, nodeRegion, 1, cLoad.F1, cLoad.F2, cLoad.F3);
                    return new CalKeyword("*Cload" + amplitude + nl, sb.ToString());
                case MomentLoad moment:
                    // Moments on a reference point act on the translations of its "_rot" node; on
                    // other regions they act on degrees of freedom 4 to 6.
                    if (load.RegionType == RegionTypeEnum.ReferencePointName)
                        AppendComponents(sb, load.RegionName + "_rot", 1, moment.M1, moment.M2, moment.M3);
                    else AppendComponents(sb, GetNodeRegion(load, model), 4, moment.M1, moment.M2, moment.M3);
                    return new CalKeyword("*Cload" + amplitude + nl, sb.ToString());
                case DLoad dLoad:
                    // A constant pressure is one line for the whole surface: its name, "P" and the
                    // magnitude.
                    if (dLoad.DistributionName == "Constant")
                        return GetSurfaceLoad("*Dsload" + amplitude, region, "P", ToString(dLoad.Magnitude.Value));
                    // A distribution scales the pressure at the center of each face
                    int[] faceIds = model.Mesh.Surfaces[region].FaceIds;
                    double[][] faceFactors = GetDistributionValues(dLoad, model, faceIds.Select(faceId => GetCenter(
                        model.Mesh.GetElementFaceNodeIds(FeSurface.GetElementIdFromFaceId(faceId),
                                                         FeSurface.GetFaceNameFromFaceId(faceId)), model)));
                    // Only the first value of the distribution at each face center is used as the
                    // factor.
                    Dictionary<int, double> faceIdFactor = faceIds.Select((faceId, i) => new { faceId, i })
                                                                  .ToDictionary(item => item.faceId, item => faceFactors[item.i][0]);
                    return GetFaceLoad("*Dload" + amplitude, region, model, "P",
                                       faceId => ToString(dLoad.Magnitude.Value * faceIdFactor[faceId]));
                case STLoad stLoad:
                    // A surface traction is written as the forces on the nodes of the surface, each node taking its
                    // share of the face areas; with a distribution, the traction per area scaled by the distribution at the
                    // node times the node's area
                    Dictionary<int, double> nodeIdArea = GetNodeAreas(region, model);
                    // A missing surface or one without faces gives a total area of 0, and then no
                    // load is written.
                    double area = nodeIdArea.Values.Sum();
                    if (area == 0) return null;
                    double[] force = { stLoad.F1.Value, stLoad.F2.Value, stLoad.F3.Value };
                    double[] traction = { stLoad.P1.Value, stLoad.P2.Value, stLoad.P3.Value };
                    int[] nodeIds = nodeIdArea.Keys.OrderBy(id => id).ToArray();
                    double[][] nodeFactors = GetDistributionValues(stLoad, model, nodeIds.Select(id => model.Mesh.Nodes[id].Coor));
                    for (int n = 0; n < nodeIds.Length; n++)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            // Without a distribution the total force is split by area share: 100
                            // on nodes with areas 1, 1 and 2 out of 4 gives 25, 25 and 50. With a
                            // distribution each node gets traction times its factor component
                            // times its area.
                            double value = nodeFactors == null ? force[i] * nodeIdArea[nodeIds[n]] / area :
                                traction[i] * nodeFactors[n][Math.Min(i + 1, nodeFactors[n].Length) - 1] * nodeIdArea[nodeIds[n]];
                            // Zero components are skipped, so a node may get fewer than three
                            // lines or none.
                            if (value != 0)
                                sb.Append(nodeIds[n]).Append(", ").Append(i + 1).Append(", ").Append(ToString(value)).Append(nl);
                        }
                    }
                    return new CalKeyword("*Cload" + amplitude + nl, sb.ToString());
                case ShellEdgeLoad edgeLoad:
                    // An edge load is one line on the named surface with the load type EDNOR.
                    return GetSurfaceLoad("*Dsload" + amplitude, region, "EDNOR", ToString(edgeLoad.Magnitude.Value));
                case HydrostaticPressure hydrostatic:
                    return GetHydrostaticPressure(hydrostatic, model, amplitude);
                case GravityLoad gravity:
                    double g = gravity.Magnitude.Value;
                    // A zero magnitude is left out, because the direction below divides by it.
                    if (g == 0) return null;
                    // The components divided by the magnitude give the direction: magnitude 9.81
                    // with F3 = -9.81 gives "Region, GRAV, 9.81, 0., 0., -1.".
                    sb.Append(region).Append(", GRAV, ").Append(ToString(g)).Append(", ")
                      .Append(ToString(gravity.F1.Value / g)).Append(", ").Append(ToString(gravity.F2.Value / g)).Append(", ")
                      .Append(ToString(gravity.F3.Value / g)).Append(nl);
                    return new CalKeyword("*Dload" + amplitude + nl, sb.ToString());
                case CentrifLoad centrif:
                    // GetLine ends with a line break, so none is added after the point and axis
                    // values.
                    sb.Append(region).Append(", CENTRIF, ").Append(ToString(centrif.RotationalSpeed2)).Append(", ")
                      .Append(GetLine(centrif.X, centrif.Y, centrif.Z, centrif.N1, centrif.N2, centrif.N3));
                    return new CalKeyword("*Dload" + amplitude + nl, sb.ToString());
                case CFlux cFlux:
                    // The flux acts on degree of freedom 11 of the node region; Add is written
                    // only when the flux is to be added.
                    sb.Append(GetNodeRegion(load, model)).Append(", 11, ").Append(ToString(cFlux.Magnitude.Value)).Append(nl);
                    return new CalKeyword("*Cflux" + (cFlux.AddFlux ? ", Add" : "") + amplitude + nl, sb.ToString());
                case DFlux dFlux:
                    // The face loads below get the load type with the face number appended, such
                    // as S3, F3, R3 or CR3.
                    return GetFaceLoad("*Dflux" + amplitude, region, model, "S", ToString(dFlux.Magnitude.Value));
                case BodyFlux bodyFlux:
                    sb.Append(region).Append(", BF, ").Append(ToString(bodyFlux.Magnitude.Value)).Append(nl);
                    return new CalKeyword("*Dflux" + amplitude + nl, sb.ToString());
                case FilmHeatTransfer film:
                    return GetFaceLoad("*Film" + amplitude, region, model, "F",
                                          ToString(film.SinkTemperature.Value) + ", " + ToString(film.FilmCoefficient.Value));
                case RadiationHeatTransfer radiation:
                    return GetFaceLoad("*Radiate" + amplitude, region, model, radiation.CavityRadiation ? "CR" : "R",
                                          ToString(radiation.SinkTemperature.Value) + ", " + ToString(radiation.Emissivity.Value));
                default:
                    return null;
            }
        }
        private static void AppendComponents(StringBuilder sb, string region, int firstDof, params EquationContainer[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                // Zero components write no line. With F2 = 10 and the others 0, only "N, 2, 10."
                // is written.
                if (values[i].Value == 0) continue;
                sb.Append(region).Append(", ").Append(firstDof + i).Append(", ").Append(ToString(values[i].Value))
                  .Append(Environment.NewLine);
            }
        }
        /// <summary>
        /// A load on each face of an element surface: the load type is the type with the face number, e.g. P3.
        /// </summary>
        private static CalKeyword GetSurfaceLoad(string keywordLine, string surfaceName, string loadType, string values)
        {
            // The load type is written as given, with no face number, and the surface name stands
            // for all its faces in one line.
            return new CalKeyword(keywordLine + Environment.NewLine,
                                  surfaceName + ", " + loadType + ", " + values + Environment.NewLine);
        }
        /// <summary>
        /// A load on each element face of a surface, given by the element and the load type with the face number.
        /// </summary>
        private static CalKeyword GetFaceLoad(string keywordLine, string surfaceName, FeModel model, string loadType, string values)
        {
            // The same values are written for every face.
            return GetFaceLoad(keywordLine, surfaceName, model, loadType, faceId => values);
        }
        private static CalKeyword GetFaceLoad(string keywordLine, string surfaceName, FeModel model, string loadType,
                                              Func<int, string> getValues)
        {
            StringBuilder sb = new StringBuilder();
            // A missing surface or one without faces gives a keyword with no data lines.
            if (model.Mesh != null && model.Mesh.Surfaces.TryGetValue(surfaceName, out FeSurface surface) && surface.FaceIds != null)
            {
                foreach (int faceId in surface.FaceIds)
                {
                    // The face number is the face name's enum value plus 1, so face value 2 under
                    // type "P" gives a line like "105, P3, 2.5".
                    sb.Append(FeSurface.GetElementIdFromFaceId(faceId)).Append(", ").Append(loadType)
                      .Append((int)FeSurface.GetFaceNameFromFaceId(faceId) + 1).Append(", ").Append(getValues(faceId))
                      .Append(Environment.NewLine);
                }
            }
            return new CalKeyword(keywordLine + Environment.NewLine, sb.ToString());
        }
        /// <summary>
        /// The pressure at the center of each face of the surface, linear along the direction from the first to the
        /// second point; a cutoff sets the pressures of that sign to zero.
        /// </summary>
        private static CalKeyword GetHydrostaticPressure(HydrostaticPressure load, FeModel model, string amplitude)
        {
            StringBuilder sb = new StringBuilder();
            double[] n = { load.N1.Value, load.N2.Value, load.N3.Value };
            double[] x1 = { load.X1.Value, load.Y1.Value, load.Z1.Value };
            double[] x2 = { load.X2.Value, load.Y2.Value, load.Z2.Value };
            // Length is the distance from the first to the second point measured along n. Distance
            // below is measured along the same n, so the ratio distance / length does not depend
            // on the length of n.
            double length = (x2[0] - x1[0]) * n[0] + (x2[1] - x1[1]) * n[1] + (x2[2] - x1[2]) * n[2];
            // A zero length, a missing surface or a surface without faces writes the keyword with
            // no data lines.
            if (model.Mesh != null && length != 0 && model.Mesh.Surfaces.TryGetValue(load.RegionName, out FeSurface surface) &&
                surface.FaceIds != null)
            {
                foreach (int faceId in surface.FaceIds)
                {
                    int elementId = FeSurface.GetElementIdFromFaceId(faceId);
                    FeFaceName faceName = FeSurface.GetFaceNameFromFaceId(faceId);
                    int[] nodeIds = model.Mesh.GetElementFaceNodeIds(elementId, faceName);
                    double distance = 0;
                    // The face center is the average of the face node coordinates, projected onto
                    // n from the first point.
                    for (int i = 0; i < 3; i++) distance += (nodeIds.Average(id => model.Mesh.Nodes[id].Coor[i]) - x1[i]) * n[i];
                    // Linear between the two pressures: 0 and 100 with a length of 10 and a
                    // distance of 2.5 give 25. Past either point the line continues beyond the two
                    // values.
                    double pressure = load.FirstPointPressure.Value +
                                      (load.SecondPointPressure.Value - load.FirstPointPressure.Value) * distance / length;
                    if ((load.HydrostaticPressureCutoff == HydrostaticPressureCutoffEnum.Positive && pressure > 0) ||
                        (load.HydrostaticPressureCutoff == HydrostaticPressureCutoffEnum.Negative && pressure < 0)) pressure = 0;
                    sb.Append(elementId).Append(", P").Append((int)faceName + 1).Append(", ").Append(ToString(pressure))
                      .Append(Environment.NewLine);
                }
            }
            return new CalKeyword("*Dload" + amplitude + Environment.NewLine, sb.ToString());
        }
        /// <summary>
        /// The node ids of a node set, of the node set of a surface or of a part.
        /// </summary>
        private static int[] GetRegionNodeIds(IMultiRegion item, FeModel model)
        {
            // Without a mesh no node ids are found.
            if (model.Mesh == null) return new int[0];
            if ((item.RegionType == RegionTypeEnum.SurfaceName || item.RegionType == RegionTypeEnum.Selection) &&
                item.RegionName != null && model.Mesh.Surfaces.TryGetValue(item.RegionName, out FeSurface surface))
                return model.Mesh.GetSurfaceNodeIds(surface);
            // The node region name is looked up first as a node set and then as a part; a name
            // that is neither gives no nodes.
            string name = GetNodeRegion(item, model);
            if (model.Mesh.NodeSets.TryGetValue(name, out FeNodeSet nodeSet)) return nodeSet.Labels;
            if (model.Mesh.Parts.TryGetValue(name, out BasePart part)) return part.NodeLabels;
            return new int[0];
        }
        /// <summary>
        /// The share of the face areas of a surface of each of its nodes: a face gives each of its nodes an equal part.
        /// </summary>
        private static Dictionary<int, double> GetNodeAreas(string surfaceName, FeModel model)
        {
            Dictionary<int, double> nodeIdArea = new Dictionary<int, double>();
            if (model.Mesh == null || !model.Mesh.Surfaces.TryGetValue(surfaceName, out FeSurface surface) || surface.FaceIds == null)
                return nodeIdArea;
            foreach (int faceId in surface.FaceIds)
            {
                int[] nodeIds = model.Mesh.GetElementFaceNodeIds(FeSurface.GetElementIdFromFaceId(faceId),
                                                                 FeSurface.GetFaceNameFromFaceId(faceId));
                // The out parameter, the normal, is not needed.
                double area = model.Mesh.GetCellAreaAndNormal(nodeIds, out _);
                foreach (int nodeId in nodeIds)
                {
                    nodeIdArea.TryGetValue(nodeId, out double nodeArea);
                    // A face of area 4 with 4 nodes gives each node 1, and a node shared by two
                    // such faces gets 2.
                    nodeIdArea[nodeId] = nodeArea + area / nodeIds.Length;
                }
            }
            return nodeIdArea;
        }
        /// <summary>
        /// The values of the item's distribution at the points, or null without a distribution ("Constant").
        /// </summary>
        private static double[][] GetDistributionValues(IDistribution item, FeModel model, IEnumerable<double[]> points)
        {
            // A null or "Constant" name means the value is not scaled. Otherwise the named
            // distribution gives one row of values for each point, in the order of the points.
            if (item.DistributionName == null || item.DistributionName == "Constant") return null;
            return model.Distributions[item.DistributionName].GetValues(points.ToArray(), model.Mesh);
        }
        /// <summary>
        /// The node set of the item's region with the factor 1, or, with a distribution, each node of the region with the
        /// values of the distribution at the node: one of a scalar distribution, three of a vector one.
        /// </summary>
        private static List<KeyValuePair<string, double[]>> GetNodeFactors(IMultiRegion item, FeModel model)
        {
            List<KeyValuePair<string, double[]>> nodeFactors = new List<KeyValuePair<string, double[]>>();
            // A constant item needs only the region name with a factor of 1, so the keyword lines
            // refer to the set instead of to each node.
            if (!(item is IDistribution distribution) || distribution.DistributionName == null ||
                distribution.DistributionName == "Constant")
            {
                nodeFactors.Add(new KeyValuePair<string, double[]>(GetNodeRegion(item, model), new double[] { 1 }));
                return nodeFactors;
            }
            // Nodes are sorted by id so the lines are written in a fixed order; each node's key is
            // its id as text.
            int[] nodeIds = GetRegionNodeIds(item, model).OrderBy(id => id).ToArray();
            double[][] values = GetDistributionValues(distribution, model, nodeIds.Select(id => model.Mesh.Nodes[id].Coor));
            for (int i = 0; i < nodeIds.Length; i++) nodeFactors.Add(new KeyValuePair<string, double[]>(ToString(nodeIds[i]), values[i]));
            return nodeFactors;
        }
        /// <summary>
        /// The lines of a value on the node set of the item's region, or on each node scaled by the item's distribution.
        /// </summary>
        private static string GetNodeValues(IMultiRegion item, FeModel model, double value)
        {
            // Only the first distribution value of each node scales the value. A temperature of 20
            // with factor 1.5 at node 8 gives "8, 30.".
            return string.Concat(GetNodeFactors(item, model).Select(entry => entry.Key + ", " + ToString(value * entry.Value[0]) +
                                                                              Environment.NewLine));
        }
        private static CalculixKeyword GetDefinedField(DefinedField definedField, FeModel model)
        {
            // Only a defined temperature is written; other defined fields return null and are left
            // out.
            if (definedField is DefinedTemperature temperature)
                return new CalKeyword("*Temperature" + Environment.NewLine, GetNodeValues(temperature, model, temperature.Temperature.Value));
            return null;
        }

        #endregion

        #region Outputs

        private static string GetVariables(Enum variables)
        {
            // Every named value whose bits are all set is listed, in the order Enum.GetValues
            // returns them, sorted by value. The zero value is skipped because any enum has all of
            // its bits.
            return string.Join(", ", Enum.GetValues(variables.GetType()).Cast<Enum>()
                                         .Where(value => Convert.ToInt64(value) != 0 && variables.HasFlag(value))
                                         .Select(value => value.ToString()));
        }
        private static string GetFrequency(Step step)
        {
            // A frequency of 1 or less adds no parameter, leaving the solver's default.
            return step.OutputFrequency > 1 ? ", Frequency=" + step.OutputFrequency : "";
        }
        private static CalculixKeyword GetFieldOutput(FieldOutput fieldOutput, Step step)
        {
            string parameters = GetFrequency(step);
            // Each parameter is written only when it differs from the solver default.
            if (!fieldOutput.Global) parameters += ", Global=No";
            if (fieldOutput.LastIterations) parameters += ", Last iterations";
            if (fieldOutput.ContactElements) parameters += ", Contact elements";
            string nl = Environment.NewLine;
            switch (fieldOutput)
            {
                case NodalFieldOutput nodal:
                    return new CalKeyword("*Node file" + parameters + nl, GetVariables(nodal.Variables) + nl);
                case ElementFieldOutput element:
                    // Any other output setting adds no parameter.
                    string output = element.Output == ElementFieldOutputOutputEnum.TwoD ? ", Output=2D" :
                                    element.Output == ElementFieldOutputOutputEnum.ThreeD ? ", Output=3D" : "";
                    return new CalKeyword("*El file" + parameters + output + nl, GetVariables(element.Variables) + nl);
                case ContactFieldOutput contact:
                    // A contact file takes only the frequency and the last iterations flag of the
                    // parameters built above.
                    return new CalKeyword("*Contact file" + GetFrequency(step) + (fieldOutput.LastIterations ? ", Last iterations" : "") + nl,
                                          GetVariables(contact.Variables) + nl);
                default:
                    return null;
            }
        }
        private static CalculixKeyword GetHistoryOutput(HistoryOutput historyOutput, FeModel model, Step step)
        {
            string parameters = GetFrequency(step);
            if (historyOutput.TotalsType == TotalsTypeEnum.Yes) parameters += ", Totals=Yes";
            else if (historyOutput.TotalsType == TotalsTypeEnum.Only) parameters += ", Totals=Only";
            if (!historyOutput.Global) parameters += ", Global=No";
            string nl = Environment.NewLine;
            switch (historyOutput)
            {
                case NodalHistoryOutput nodal:
                    // The node set goes through GetNodeRegion, so a surface region prints the
                    // nodes of its node set.
                    return new CalKeyword("*Node print, Nset=" + GetNodeRegion(historyOutput, model) + parameters + nl,
                                          GetVariables(nodal.Variables) + nl);
                case ElementHistoryOutput element:
                    return new CalKeyword("*El print, Elset=" + historyOutput.RegionName + parameters + nl,
                                          GetVariables(element.Variables) + nl);
                case ContactHistoryOutput contact:
                    // The region name is looked up as a contact pair; without one, no Master and
                    // Slave parameters are written.
                    ContactPair contactPair = model.ContactPairs.TryGetValue(historyOutput.RegionName, out ContactPair pair) ? pair : null;
                    string surfaces = contactPair == null ? "" : ", Master=" + contactPair.MasterRegionName + ", Slave=" +
                                                                contactPair.SlaveRegionName;
                    // Contact and section prints take only the frequency, not the totals or global
                    // parameters built above.
                    return new CalKeyword("*Contact print" + surfaces + GetFrequency(step) + nl, GetVariables(contact.Variables) + nl);
                case SectionHistoryOutput section:
                    return new CalKeyword("*Section print, Surface=" + historyOutput.RegionName + ", Name=" + historyOutput.Name +
                                          GetFrequency(step) + nl, GetVariables(section.Variables) + nl);
                default:
                    return null;
            }
        }

        #endregion

        #region Formatting

        private static string ToString(int value)
        {
            // The invariant culture keeps the digits free of group separators; used as a method
            // group to turn id sequences into text.
            return value.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A real number always with a decimal point or an exponent: the solver misreads a long integer as a real.
        /// </summary>
        private static string ToString(double value)
        {
            // "R" gives the shortest text that reads back as the same double, in the invariant
            // culture so the decimal separator is always a point.
            string text = value.ToString("R", CultureInfo.InvariantCulture);
            return text.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0 ? text + "." : text;
        }
        /// <summary>
        /// The items separated by commas, the given number of items in a line; a continued line ends with a comma.
        /// </summary>
        private static void AppendLines(StringBuilder sb, List<string> items, int perLine)
        {
            // An empty list writes nothing, not even a line break. With perLine 10 and 12 items,
            // the first line ends with "," after the tenth item and the second holds the last two.
            for (int i = 0; i < items.Count; i++)
            {
                sb.Append(items[i]);
                // The last item always closes its line, so a line is never left ending with a
                // comma.
                if (i == items.Count - 1) sb.Append(Environment.NewLine);
                else if ((i + 1) % perLine == 0) sb.Append(",").Append(Environment.NewLine);
                else sb.Append(", ");
            }
        }

        #endregion
    }
}
