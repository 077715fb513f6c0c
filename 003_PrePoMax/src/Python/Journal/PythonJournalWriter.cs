using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CaeGlobals;

namespace PrePoMax.Python.Journal
{
    // Emission state for one journal capture: the text, the scope, the refusals and the
    // bookkeeping of files and removed names.
    public class PythonJournalWriter
    {
        private readonly StringBuilder _builder;
        private readonly PythonJournalScope _scope;
        private readonly List<string> _refusals;
        private readonly List<int> _commandFirstLineIndices;  // the first emitted line of each command
        private int _emittedCommandCount;                     // commands that emitted something, session
                                                              // starts included
        private int _sessionStartCommandCount;                // session start commands
        private int _lineIndex;                               // 0-based index of the next emitted line
        private int _numOfLegacySplitFaces;
        private string _workDirectory;
        private bool _writesToWorkDirectory;
        private string _sessionStartFileName;
        // Full path -> the bare name the file goes by in the work directory
        private readonly Dictionary<string, string> _outputFileNames;
        private readonly HashSet<string> _usedOutputFileNames;
        // Collection name -> the names the journal has removed from that collection
        private readonly Dictionary<string, HashSet<string>> _removedNames;

        public PythonJournalScope Scope { get { return _scope; } }

        public string WorkDirectory
        {
            get { return _workDirectory; }
            set { _workDirectory = value; }
        }
        // True once an output path was emitted
        public bool WritesToWorkDirectory { get { return _writesToWorkDirectory; } }
        public string SessionStartFileName
        {
            get { return _sessionStartFileName; }
            set { _sessionStartFileName = value; }
        }

        // One entry per command that was not emitted, for the summary
        public List<string> Refusals { get { return _refusals; } }
        public int EmittedCommandCount { get { return _emittedCommandCount; } }
        // Nothing but session start commands emitted so far
        public bool IsAtSessionStart { get { return _emittedCommandCount == _sessionStartCommandCount; } }
        public int RefusedCommandCount { get { return _refusals.Count; } }
        public List<int> CommandFirstLineIndices { get { return _commandFirstLineIndices; } }
        public int NumOfLegacySplitFaces
        {
            get { return _numOfLegacySplitFaces; }
            // Clamped to at least 1, so setting 0 or -3 stores 1.
            set { _numOfLegacySplitFaces = Math.Max(value, 1); }
        }

        public PythonJournalWriter()
        {
            _builder = new StringBuilder();
            _scope = new PythonJournalScope();
            _refusals = new List<string>();
            _commandFirstLineIndices = new List<int>();
            _emittedCommandCount = 0;
            _sessionStartCommandCount = 0;
            _lineIndex = 0;
            _numOfLegacySplitFaces = 1;
            _workDirectory = null;
            _writesToWorkDirectory = false;
            // Output paths and bare names are compared ignoring case, so names that differ only by
            // case count as the same file.
            _outputFileNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _usedOutputFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _removedNames = new Dictionary<string, HashSet<string>>();
        }

        public void BeginCommand(int commandIndex)
        {
            // Records the index before the command writes anything, so it points at the command's
            // first line.
            _commandFirstLineIndices.Add(_lineIndex);
        }

        public void Line(string line)
        {
            _builder.AppendLine(line ?? "");
            // _lineIndex must advance once for every AppendLine so that the recorded first-line
            // indices match the text. A null line becomes an empty line.
            _lineIndex++;
        }

        public void Blank()
        {
            _builder.AppendLine();
            _lineIndex++;
        }

        // Comment out any text, line by line.
        public void Comment(string comment)
        {
            // "\r\n" is listed first so that a Windows line break gives one line, not two. Every
            // resulting line, including an empty one, gets "# ".
            string[] lines = comment.Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            foreach (string line in lines) Line("# " + line);
        }

        // Emit an arbitrary multi-line block as raw Python, line by line.
        public void Block(string block)
        {
            if (block == null) return;
            // Only "\n" and "\r\n" break lines here. A lone "\r" stays inside its line.
            string[] lines = block.Replace("\r\n", "\n").Split('\n');
            foreach (string line in lines) Line(line);
        }

        public void Unsupported(PrePoMax.Commands.Command command, string reason)
        {
            // A null command is reported as "Unknown command" with no type name. The refusal is
            // both commented in the script and listed for the summary.
            string name = command == null ? "Unknown command" : command.Name;
            string type = command == null ? "" : " (" + command.GetType().Name + ")";
            Comment("NOT EMITTED - " + name + type + ": " + reason);
            _refusals.Add(name + type + ": " + reason);
        }

        public void CountEmittedCommand()
        {
            _emittedCommandCount++;
        }

        public void CountSessionStartCommand()
        {
            _emittedCommandCount++;
            // Both counters move together so that IsAtSessionStart is unaffected.
            _sessionStartCommandCount++;
        }

        public string Value(object value)
        {
            return PythonValueFormatter.Format(value);
        }

        // A path the model reads: in the work directory by its bare name when the file was registered
        // as an output, its own path otherwise.
        public string Path(string value)
        {
            string key = GetPathKey(value);
            string name;
            // A registered output is read back from the work directory, where the journal wrote
            // it, and not from its original location.
            if (key != null && _outputFileNames.TryGetValue(key, out name))
                return "os.path.join(pmx.work_directory, " + PythonValueFormatter.Path(name) + ")";
            return PythonValueFormatter.Path(value);
        }

        // A file the journal writes: by its bare name in the work directory.
        public string OutputPath(string fileName)
        {
            _writesToWorkDirectory = true;
            // Sets the flag even when fileName is null or empty, in which case no bare name is
            // registered.
            return "_output(" + PythonValueFormatter.Path(GetOutputFileName(fileName)) + ")";
        }

        // The bare name a file is registered under, unique among the registered names. The same name is
        // returned for the same path again.
        private string GetOutputFileName(string fileName)
        {
            string key = GetPathKey(fileName);
            if (key == null) return null;
            string name;
            if (_outputFileNames.TryGetValue(key, out name)) return name;

            // Files from different folders with the same bare name get numbered copies. For
            // example, a\mesh.inp, b\mesh.inp and c\mesh.inp become mesh.inp, mesh_2.inp and
            // mesh_3.inp. A suffixed name already taken is skipped too, and the count starts at 2
            // on every call.
            name = System.IO.Path.GetFileName(key);
            string stem = System.IO.Path.GetFileNameWithoutExtension(name);
            string extension = System.IO.Path.GetExtension(name);
            int copy = 2;
            while (_usedOutputFileNames.Contains(name))
                name = stem + "_" + copy++ + extension;
            _usedOutputFileNames.Add(name);
            _outputFileNames.Add(key, name);
            return name;
        }

        private static string GetPathKey(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return null;

            string path = CaeGlobals.Tools.GetGlobalPath(fileName);
            // Full paths make different spellings of one file share a key. A path that GetFullPath
            // rejects is used as it stands.
            try { return System.IO.Path.GetFullPath(path); }
            catch (Exception) { return path; }
        }
        
        // Whether the journal has removed the named member from the collection.
        public bool IsRemoved(string collection, string name)
        {
            if (collection == null || string.IsNullOrEmpty(name)) return false;
            HashSet<string> removed;
            // Names are stored in their formatted text form, the same form that arguments passed
            // to Call have. The comparison ignores case.
            return _removedNames.TryGetValue(collection, out removed) && removed.Contains(PythonValueFormatter.Text(name));
        }

        // null when replacing and the name was removed from the collection, else the name.
        public string KeptReference(string collection, string name, bool replace)
        {
            return replace && IsRemoved(collection, name) ? null : name;
        }

        // Record the members of the collection that the journal removed.
        public void RemoveNames(string collection, string[] names)
        {
            if (collection == null || names == null) return;
            foreach (string name in names)
                if (name != null) RemoveName(collection, PythonValueFormatter.Text(name));
        }

        // A renamed member: the new name is present again, the old one is removed.
        public void RenameName(string collection, string oldName, string newName)
        {
            if (collection == null || oldName == null || newName == null) return;
            string oldText = PythonValueFormatter.Text(oldName);
            string newText = PythonValueFormatter.Text(newName);
            HashSet<string> removed;
            // The new name is cleared first. The old name is then removed unless the rename only
            // changes case, as in 'Part' -> 'part', where the name stays present.
            if (_removedNames.TryGetValue(collection, out removed))
                removed.Remove(newText);
            if (!string.Equals(oldText, newText, StringComparison.OrdinalIgnoreCase))
                RemoveName(collection, oldText);
        }

        public void ForgetRemovedNames()
        {
            _removedNames.Clear();
        }

        private void RemoveName(string collection, string nameText)
        {
            HashSet<string> removed;
            if (!_removedNames.TryGetValue(collection, out removed))
            {
                removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _removedNames[collection] = removed;
            }
            removed.Add(nameText);
        }

        // A duplicate or merge forgets the collection's removed names; an add or replace makes its
        // arguments present again, and a replace under another text name removes the old one.
        private void TrackRemovedNames(string collection, string method, string[] arguments)
        {
            if (collection == null || method == null || arguments == null) return;
            // Duplicate and merge calls drop the whole record for the collection, so afterwards no
            // name in it counts as removed.
            if (method == "duplicate" || method.StartsWith("merge"))
            {
                _removedNames.Remove(collection);
                return;
            }
            if (!method.StartsWith("add") && !method.StartsWith("replace")) return;

            HashSet<string> removed;
            // Any argument equal to a removed name makes that name present again. This runs before
            // the old name of a replace is removed, so that old name still ends up removed.
            if (_removedNames.TryGetValue(collection, out removed))
                foreach (string argument in arguments)
                    if (argument != null) removed.Remove(argument);
            // Only a replace whose first two arguments are positional text literals that differ,
            // ignoring case, removes the old name. For replace('A', name='B') the second argument
            // is not a literal, so 'A' stays present.
            if (method.StartsWith("replace") &&
                arguments.Length >= 2 && IsText(arguments[0]) && IsText(arguments[1]) &&
                !string.Equals(arguments[0], arguments[1], StringComparison.OrdinalIgnoreCase))
                RemoveName(collection, arguments[0]);
        }

        // A quoted string literal argument
        private static bool IsText(string argument)
        {
            return argument != null && argument.StartsWith("'");
        }

        // A method call as an expression: target. method ( args )
        // With an empty target, the bare call: method ( args )
        public string Call(string target, string method, params string[] arguments)
        {
            // Tracking happens whenever the call expression is built, even if the statement is
            // never emitted. The target text is the collection key, so one collection must always
            // be spelled the same way.
            TrackRemovedNames(target, method, arguments);
            string invocation = Join(method, arguments);
            if (string.IsNullOrEmpty(target)) return invocation;
            return target + "." + invocation;
        }

        // callee ( args )
        public static string Join(string callee, params string[] arguments)
        {
            return callee + "(" + ArgumentList(arguments) + ")";
        }

        // One complete statement, wrapped onto further lines when it is long.
        public void Statement(string statement)
        {
            foreach (string line in PythonCodeFormatter.Wrap(statement))
                Line(line);
        }

        // variableName = expression
        public void Assign(string variableName, string expression)
        {
            Statement(variableName + " = " + expression);
        }

        // Add a positional argument; once an earlier argument was omitted (null), a present value
        // is added with its keyword.
        public static void AddPositional(List<string> arguments, string keyword, string value)
        {
            // Null arguments are dropped by ArgumentList, so any value after an omitted one would
            // shift position. For [a, null], adding c under k gives "a, k=c". The null stays in
            // the list, so every later value also gets its keyword.
            if (value != null && arguments.Contains(null))
                arguments.Add(keyword + "=" + value);
            else
                arguments.Add(value);
        }

        // Comma separated argument list, omitting null arguments.
        public static string ArgumentList(params string[] arguments)
        {
            // A null array gives an empty list, and null entries are skipped, so omitted optional
            // arguments leave no gaps.
            if (arguments == null) return "";
            List<string> present = new List<string>();
            foreach (string argument in arguments)
                if (argument != null) present.Add(argument);
            return string.Join(", ", present);
        }

        public string GetText()
        {
            return _builder.ToString();
        }
    }

    // Emission of a part's properties replaced in place.
    public static class PythonPartPropertiesEmitter
    {
        public const int MinimumPartAlpha = 25;

        public static void Emit(PythonJournalWriter writer, string collection, string oldPartName,
                                CaeMesh.PartProperties properties, bool withElementTypes)
        {
            // Checked before any argument is built, so a refused alpha throws
            // NotSupportedException and emits nothing.
            RefuseAlphaBelowMinimum(properties.Color.A, "the color of the part '" + properties.Name + "'", "replace_properties");

            List<string> arguments = new List<string>();
            arguments.Add(PythonValueFormatter.Text(oldPartName));
            arguments.Add("name=" + PythonValueFormatter.Text(properties.Name));
            arguments.Add("color=" + PythonValueFormatter.Channels(properties.Color));
            if (withElementTypes) arguments.Add("element_types=" + GetElementTypes(properties));
            writer.Statement(writer.Call(collection, "replace_properties", arguments.ToArray()));
            writer.CountEmittedCommand();
        }

        public static void RefuseAlphaBelowMinimum(int alpha, string what, string member)
        {
            if (alpha < MinimumPartAlpha)
                throw new NotSupportedException(what + " has an alpha of " + alpha + ", and " + member +
                                                " refuses an alpha below " + MinimumPartAlpha);
        }

        // Every element type field the part properties hold that is not the default, keyed by the
        // field name without "Type" in snake case
        private static string GetElementTypes(CaeMesh.PartProperties properties)
        {
            List<string> pairs = new List<string>();
            // Public enum fields ending in "Type" are included, except PartType. The value 0
            // counts as the default and is left out, so a part with only defaults gives "{}".
            foreach (System.Reflection.FieldInfo field in typeof(CaeMesh.PartProperties).GetFields())
            {
                if (!field.FieldType.IsEnum || !field.Name.EndsWith("Type") || field.Name == "PartType") continue;
                object value = field.GetValue(properties);
                if (Convert.ToInt32(value) == 0) continue;
                pairs.Add(PythonValueFormatter.Text(ToPythonName(field.Name)) + ": " + PythonValueFormatter.Text(value.ToString()));
            }
            return "{" + string.Join(", ", pairs) + "}";
        }

        private static string ToPythonName(string fieldName)
        {
            // Every capital letter after the first starts a new word. For example,
            // "LinearTriaType" becomes "linear_tria" and "ABType" becomes "a_b".
            string stem = fieldName.EndsWith("Type") ? fieldName.Substring(0, fieldName.Length - 4) : fieldName;
            System.Text.StringBuilder name = new System.Text.StringBuilder();
            for (int i = 0; i < stem.Length; i++)
            {
                if (i > 0 && char.IsUpper(stem[i])) name.Append('_');
                name.Append(char.ToLowerInvariant(stem[i]));
            }
            return name.ToString();
        }
    }

    // The step-control parameters a step is created with, as one pmx.create.*_control call each.  
    public static class PythonStepControlEmitter
    {
        public static string GetParameters(CaeModel.StepControls controls)
        {
            List<string> makers = new List<string>();
            foreach (CaeModel.StepControlParameter parameter in controls.Parameters)
                makers.Add(GetMaker(parameter));
            return "[" + string.Join(", ", makers) + "]";
        }

        private static string GetMaker(CaeModel.StepControlParameter parameter)
        {
            CaeModel.TimeIncrementationStepControlParameter time = parameter as CaeModel.TimeIncrementationStepControlParameter;
            if (time != null)
            {
                // Each keyword is passed only when it differs from a freshly constructed
                // parameter. A parameter left entirely at its defaults gives
                // "pmx.create.time_incrementation_control()".
                CaeModel.TimeIncrementationStepControlParameter unset = new CaeModel.TimeIncrementationStepControlParameter();
                return PythonJournalWriter.Join("pmx.create.time_incrementation_control",
                    Changed("i0=", time.I0, unset.I0), Changed("ir=", time.IR, unset.IR),
                    Changed("ip=", time.IP, unset.IP), Changed("ic=", time.IC, unset.IC),
                    Changed("il=", time.IL, unset.IL), Changed("ig=", time.IG, unset.IG),
                    Changed("is_value=", time.IS, unset.IS), Changed("ia=", time.IA, unset.IA),
                    Changed("ij=", time.IJ, unset.IJ), Changed("it=", time.IT, unset.IT),
                    Changed("df=", time.Df, unset.Df), Changed("dc=", time.DC, unset.DC),
                    Changed("db=", time.DB, unset.DB), Changed("da=", time.DA, unset.DA),
                    Changed("ds=", time.DS, unset.DS), Changed("dh=", time.DH, unset.DH),
                    Changed("dd=", time.DD, unset.DD), Changed("wg=", time.WG, unset.WG));
            }
            CaeModel.FieldStepControlParameter field = parameter as CaeModel.FieldStepControlParameter;
            if (field != null)
            {
                CaeModel.FieldStepControlParameter unset = new CaeModel.FieldStepControlParameter();
                return PythonJournalWriter.Join("pmx.create.field_control",
                    Changed("rna=", field.Rna, unset.Rna), Changed("cna=", field.Cna, unset.Cna),
                    Changed("q0a=", field.Q0a, unset.Q0a), Changed("qua=", field.Qua, unset.Qua),
                    Changed("rpa=", field.Rpa, unset.Rpa), Changed("ea=", field.Ea, unset.Ea),
                    Changed("cea=", field.Cea, unset.Cea), Changed("rla=", field.Rla, unset.Rla));
            }
            CaeModel.ContactStepControlParameter contact = parameter as CaeModel.ContactStepControlParameter;
            if (contact != null)
            {
                CaeModel.ContactStepControlParameter unset = new CaeModel.ContactStepControlParameter();
                return PythonJournalWriter.Join("pmx.create.contact_control",
                    Changed("delcon=", contact.Delcon, unset.Delcon), Changed("alea=", contact.Alea, unset.Alea),
                    Changed("kscalemax=", contact.Kscalemax, unset.Kscalemax),
                    Changed("itf2f=", contact.Itf2f, unset.Itf2f));
            }
            if (parameter is CaeModel.ResetStepControlParameter)
                return "pmx.create.reset_control()";
            // Any parameter type not matched above stops the emission of the step.
            throw new NotSupportedException("the step control parameter " + parameter.GetType().Name + " has no pmx.create maker");
        }

        // A keyword argument when the value was changed from its unset value, else null
        private static string Changed(string keyword, int value, int unsetValue)
        {
            return value == unsetValue ? null : keyword + PythonValueFormatter.Format(value);
        }

        private static string Changed(string keyword, double value, double unsetValue)
        {
            // double.Equals treats NaN as equal to NaN, so a NaN left at its default is still
            // omitted.
            return value.Equals(unsetValue) ? null : keyword + PythonValueFormatter.Number(value);
        }
    }

    // Emission of a view's tree layout as a pmx.model.tree.set_layout call.
    public static class PythonTreeLayoutEmitter
    {
        public static void Emit(PythonJournalWriter writer, ViewGeometryModelResults view, Type itemType,
                                string parentName, OrderedDictionaryItemLayout<string> layout,
                                Dictionary<Guid, string> compoundPartGroupNames)
        {
            string viewName = GetViewName(view);
            string itemTypeName = ControllerPythonModelGateway.GetTreeItemTypeName(itemType);

            List<string> arguments = new List<string>();
            arguments.Add(PythonValueFormatter.Text(viewName));
            arguments.Add(PythonValueFormatter.Text(itemTypeName));
            arguments.Add(FormatEntries(layout == null ? null : layout.Nodes, compoundPartGroupNames));
            // A step name is passed only when a parent is given.
            if (!string.IsNullOrEmpty(parentName)) arguments.Add("step_name=" + PythonValueFormatter.Text(parentName));
            writer.Statement(writer.Call("pmx.model.tree", "set_layout", arguments.ToArray()));
        }

        // An item is its name; a group is a dictionary whose id is the compound part's mesh group id
        // when the group belongs to a compound part, otherwise its own id.
        private static string FormatEntries(IEnumerable<OrderedDictionaryItemNode<string>> nodes,
                                            Dictionary<Guid, string> compoundPartGroupNames)
        {
            List<string> entries = new List<string>();
            // A null layout or node list gives "[]". Groups are formatted recursively, children in
            // their stored order.
            if (nodes != null)
                foreach (OrderedDictionaryItemNode<string> node in nodes)
                {
                    if (node.IsItem)
                    {
                        entries.Add(PythonValueFormatter.Text(node.Key));
                        continue;
                    }
                    string compoundPartName;
                    // A group belonging to a compound part gets its id from the part's mesh group
                    // when the script runs, not as a fixed id. Any other group's Guid is written
                    // as text.
                    string groupId = compoundPartGroupNames != null && compoundPartGroupNames.TryGetValue(node.Id, out compoundPartName) ?
                        "pmx.model.geometry.parts.get(" + PythonValueFormatter.Text(compoundPartName) + ").mesh_group_id" :
                        PythonValueFormatter.Text(node.Id.ToString());
                    entries.Add("{'group_name': " + PythonValueFormatter.Text(node.Name) +
                                ", 'group_id': " + groupId +
                                ", 'items': " + FormatEntries(node.Children, compoundPartGroupNames) + "}");
                }
            return "[" + string.Join(", ", entries) + "]";
        }

        private static string GetViewName(ViewGeometryModelResults view)
        {
            switch (view)
            {
                case ViewGeometryModelResults.Geometry: return "geometry";
                // The model view goes by "femodel" in the API.
                case ViewGeometryModelResults.Model: return "femodel";
                case ViewGeometryModelResults.Results: return "results";
                default: throw new NotSupportedException("the tree view " + view + " has no name in the API");
            }
        }
    }
}
