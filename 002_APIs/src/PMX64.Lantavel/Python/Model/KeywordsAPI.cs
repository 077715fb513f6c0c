/*
 * Exposes the current model's CalculiX keyword editor state to Python scripts. It covers two kinds
 * of edits: user keywords inserted at index paths into the generated keyword tree, and overrides
 * that replace the text of a generated keyword or write it as a comment. Reads fetch the model's
 * collections through the model resolver, and writes build a complete new collection and hand it
 * back through the model gateway. Index paths and keyword pairs are parsed from either Python
 * objects or .NET enumerables. New user keywords are checked against the generated tree with the
 * earlier user keywords already inserted, so insertion order decides which paths are valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeModel;
using FileInOut.Output;
using FileInOut.Output.Calculix;
using Python.Runtime;

namespace APIs.Python.Model
{
    public class KeywordsAPI : BaseAPI
    {
        /// <summary>
        /// Every read and write reaches the model and its gateway through this resolver.
        /// </summary>
        private readonly ModelResolver _modelResolver;

        /// <summary>
        /// Counts the dictionary that GetUserKeywords returns, which is empty when there is no
        /// model or no user keyword collection.
        /// </summary>
        [PythonAPI("The number of user CalculiX keywords.", Returns = "int")]
        public int count
        {
            get { return GetUserKeywords().Count; }
        }

        /// <summary>
        /// Null entries in the model's override list are skipped by GetOverrides, so they are not
        /// counted.
        /// </summary>
        [PythonAPI("The number of generated CalculiX keywords modified by the user.", Returns = "int")]
        public int override_count
        {
            get { return GetOverrides().Count; }
        }

        internal KeywordsAPI(ModelResolver modelResolver)
        {
            _modelResolver = modelResolver;
        }

        /// <summary>
        /// The walk is depth first and parent first: a tree with two top keywords, the first having
        /// two children, yields [0], [0, 0], [0, 1], [1].
        /// </summary>
        [PythonAPI("Returns the generated CalculiX keywords with the index path that addresses each one.", Returns = "list[KeywordEntry]", Example = "for keyword in pmx.model.keywords.get_model_keywords(): print(keyword.indices)")]
        public object get_model_keywords()
        {
            List<KeywordEntryAPI> entries = new List<KeywordEntryAPI>();
            CollectModelKeywords(GetModelKeywords(), new List<int>(), entries);
            return PythonListConverter.ToPythonList(entries.ToArray());
        }

        [PythonAPI("Returns the user CalculiX keywords with the index path each one is inserted at.", Returns = "list[KeywordEntry]")]
        public object get_user_keywords()
        {
            List<KeywordEntryAPI> keywords = new List<KeywordEntryAPI>();
            // The entries come out in the dictionary's own order, which is the order the keywords
            // are applied in.
            foreach (KeyValuePair<int[], CalculixUserKeyword> keyword in GetUserKeywords())
            {
                keywords.Add(new KeywordEntryAPI(keyword.Key, keyword.Value.Data));
            }
            return PythonListConverter.ToPythonList(keywords.ToArray());
        }

        [PythonAPI("Returns the user edits of the generated CalculiX keywords.", Returns = "list[KeywordOverride]")]
        public object get_overrides()
        {
            List<CalculixKeywordOverride> overrides = GetOverrides();
            KeywordOverrideAPI[] values = new KeywordOverrideAPI[overrides.Count];
            // Each override is passed to Python with its indices, text, disabled flag, suppressed
            // state and the signature of the keyword it was recorded for.
            for (int i = 0; i < overrides.Count; i++)
            {
                values[i] = new KeywordOverrideAPI(
                    overrides[i].Indices,
                    overrides[i].Data,
                    overrides[i].Disabled,
                    overrides[i].IsSuppressed,
                    overrides[i].OriginalSignature);
            }
            return PythonListConverter.ToPythonList(values);
        }

        [PythonAPI("Inserts or replaces one user CalculiX keyword at an index path of the keyword tree the editor shows, the generated keywords with the user keywords already inserted. As the editor does, a new keyword inside a deactivated keyword is refused; one the model already holds at that index path may be replaced.", Arguments = "indices: list[int], data: str", Returns = "None", Example = "pmx.model.keywords.set_user_keyword([3, 1], '*NO ANALYSIS')")]
        public void set_user_keyword(object indices, object data)
        {
            // The text is converted before the indices, so a bad 'data' argument is reported
            // first; null from an omitted or None value is refused by the empty check below.
            string keywordData = PythonValueConverter.ToText(data, "data", true);
            int[] path = ToIndices(indices, "indices");
            if (string.IsNullOrEmpty(keywordData)) throw new PythonAPIException("The argument 'data' must not be empty.");
            OrderedDictionary<int[], CalculixUserKeyword> keywords = GetUserKeywords();
            // FindPath compares contents but returns the dictionary's own key array, which lets
            // the loop below compare by reference and the replacement below index by that same
            // key.
            int[] existing = FindPath(keywords, path);
            List<CalculixKeyword> mergedKeywords = GetModelKeywords();
            // The user keywords inserted before the replaced one are applied
            // first, so the path is checked against the tree the editor shows.
            foreach (int[] key in keywords.Keys)
            {
                if (key == existing)
                {
                    break;
                }
                CalculixFileWriter.AddUserKeywordByIndices(
                    mergedKeywords,
                    key,
                    new CalculixUserKeyword(""));
            }
            // Replacing a keyword already stored at this path counts as held by the model, which
            // skips the path check entirely.
            ValidateUserKeywordPath(
                path,
                "indices",
                mergedKeywords,
                existing != null);
            // A replaced keyword keeps its place in the order. A new one is appended and is
            // therefore applied after all the others.
            if (existing != null)
            {
                keywords[existing] = new CalculixUserKeyword(keywordData);
            }
            else
            {
                keywords.Add(path, new CalculixUserKeyword(keywordData));
            }
            SetUserKeywords(keywords);
        }

        [PythonAPI("Removes the user CalculiX keyword at an index path.", Arguments = "indices: list[int]", Returns = "None")]
        public void remove_user_keyword(object indices)
        {
            int[] path = ToIndices(indices, "indices");
            OrderedDictionary<int[], CalculixUserKeyword> keywords = GetUserKeywords();
            // The message lists the path, for example [3, 1].
            if (!RemoveAt(keywords, path)) throw new PythonAPIException("There is no user keyword at the index path [" + string.Join(", ", path) + "].");
            SetUserKeywords(keywords);
        }

        [PythonAPI("Replaces every user CalculiX keyword by the given index path and text pairs. Each index path is a position in the generated keyword tree with the preceding pairs already inserted, and may be given once. As the editor does, an index path inside a deactivated keyword or one that names no insertion position is refused unless it names a user keyword the model already holds there, which the editor keeps and the solver input file leaves out. Such a kept keyword is found by its place among the generated keywords, each pair takes at most one of them, its text must be given unchanged, and two of them may share an index path.", Arguments = "keywords: list[tuple[list[int], str]]", Returns = "None", Example = "pmx.model.keywords.replace_user_keywords([([3, 1], '*NO ANALYSIS')])")]
        public void replace_user_keywords(object keywords)
        {
            // All pairs are parsed and their texts checked for emptiness before the model is read,
            // so a malformed argument changes nothing.
            List<KeyValuePair<int[], string>> keywordPairs = ToKeywordPairs(keywords, "keywords");
            OrderedDictionary<int[], CalculixUserKeyword> heldKeywords = GetUserKeywords();
            // The result is built from scratch, so any stored user keyword that is not named in
            // the pairs is dropped.
            OrderedDictionary<int[], CalculixUserKeyword> keywordValues = new OrderedDictionary<int[], CalculixUserKeyword>("Keywords");
            // This list grows by one placeholder for each accepted pair, so every pair is checked
            // against the tree with the preceding pairs already inserted.
            List<CalculixKeyword> mergedKeywords = GetModelKeywords();
            // Built lazily, only when the first pair whose path is not live is met.
            List<KeyValuePair<int[], CalculixUserKeyword>> heldInactiveKeywords = null;
            foreach (KeyValuePair<int[], string> keyword in keywordPairs)
            {
                // A path that is not live is accepted only where it names a user
                // keyword the model already holds there, with its text unchanged.
                bool heldByModel = false;
                if (CalculixFileWriter.GetUserKeywordStatus(mergedKeywords, keyword.Key) != CalculixFileWriter.UserKeywordStatus.Live)
                {
                    if (heldInactiveKeywords == null)
                    {
                        // A separate GetModelKeywords call is used rather than mergedKeywords,
                        // because that method inserts the insertable held keywords into the list
                        // it is given, and mergedKeywords must hold only the pairs' placeholders.
                        heldInactiveKeywords = GetInactiveKeywordsByGeneratedPath(heldKeywords, GetModelKeywords());
                    }
                    // The pair's path is converted to a position among the generated keywords in
                    // the current merged tree. A matching held keyword with identical text is
                    // consumed, so each held keyword can satisfy at most one pair.
                    heldByModel = TakeHeldInactiveKeyword(
                        heldInactiveKeywords,
                        GetGeneratedPath(mergedKeywords, keyword.Key),
                        keyword);
                }
                // A repeated path is accepted only for held keywords, because two kept keywords
                // may share one path.
                if (FindPath(keywordValues, keyword.Key) != null && !heldByModel)
                {
                    throw new PythonAPIException("The argument 'keywords' names the index path [" + string.Join(", ", keyword.Key) + "] more than once.");
                }
                ValidateUserKeywordPath(
                    keyword.Key,
                    "keywords",
                    mergedKeywords,
                    heldByModel);
                // The placeholder makes the next pairs see this one. For a held path the insertion
                // may fail, and then the merged tree stays as it was.
                CalculixFileWriter.AddUserKeywordByIndices(
                    mergedKeywords,
                    keyword.Key,
                    new CalculixUserKeyword(""));
                keywordValues.Add(keyword.Key, new CalculixUserKeyword(keyword.Value));
            }
            // Only the user keywords are replaced; the overrides are left as they are.
            SetUserKeywords(keywordValues);
        }

        [PythonAPI("Modifies one generated CalculiX keyword. The text replaces the generated one and the disabled flag writes it as a comment. An omitted value is kept.", Arguments = "indices: list[int], data: str = None, disabled: bool = None", Returns = "None", Example = "pmx.model.keywords.set_override([0, 2], disabled=True)")]
        public void set_override(object indices, object data = null, object disabled = null)
        {
            // A None or omitted 'data' becomes null here, which means "keep the current text".
            string keywordData = PythonValueConverter.ToText(data, "data", true);
            int[] path = ToIndices(indices, "indices");
            if (keywordData == null && disabled == null) throw new PythonAPIException("Either the argument 'data' or the argument 'disabled' must be given.");
            if (keywordData != null && keywordData.Length == 0) throw new PythonAPIException("The argument 'data' must not be empty.");
            // disable is used only when 'disabled' was given; otherwise the current flag is kept,
            // as set further down.
            bool disable = disabled != null && PythonValueConverter.ToBool(disabled, "disabled");

            // An omitted value keeps the one already held for the keyword the path addresses.
            string signature = ResolveGeneratedKeywordSignature(path);
            List<CalculixKeywordOverride> overrides = GetOverrides();
            // Kept values come only from an override recorded at this path for the same signature.
            // If [0, 2] once held a keyword with signature A and now holds one with signature B,
            // current is null and omitted values fall back to no text and not disabled.
            CalculixKeywordOverride current = FindOverride(overrides, path, signature);
            CalculixKeywordOverride keywordOverride = new CalculixKeywordOverride(path, signature);
            // Worked example: current has Data "*STEP" and Disabled true; calling with only
            // disabled=False gives Data "*STEP" and Disabled false.
            keywordOverride.Data = keywordData != null ? keywordData : (current != null ? current.Data : null);
            keywordOverride.Disabled = disabled != null ? disable : (current != null && current.Disabled);
            // Every override at this path is removed, whatever its signature, so stale entries for
            // a former keyword do not remain beside the new one.
            overrides.RemoveAll(item => item != null && item.HasSameIndices(path));
            // An override with no text and not disabled changes nothing, so it is dropped rather
            // than stored. For example, disabled=False with no current text removes the entry.
            if (keywordOverride.Data != null || keywordOverride.Disabled) overrides.Add(keywordOverride);
            SetOverrides(overrides);
        }

        [PythonAPI("Removes the user edit of the generated CalculiX keyword at an index path.", Arguments = "indices: list[int]", Returns = "None")]
        public void remove_override(object indices)
        {
            int[] path = ToIndices(indices, "indices");
            List<CalculixKeywordOverride> overrides = GetOverrides();
            // Removal matches on indices only, so overrides recorded for any signature at the path
            // all go.
            if (overrides.RemoveAll(item => item != null && item.HasSameIndices(path)) == 0)
            {
                throw new PythonAPIException("There is no keyword override at the index path [" + string.Join(", ", path) + "].");
            }
            SetOverrides(overrides);
        }

        [PythonAPI("Removes every user edit of the generated CalculiX keywords.", Returns = "None")]
        public void clear_overrides()
        {
            // Clearing an already empty list is reported as an error rather than ignored.
            if (GetOverrides().Count == 0) throw new PythonAPIException("There are no keyword overrides to clear.");
            SetOverrides(new List<CalculixKeywordOverride>());
        }

        public override string ToString()
        {
            // Each property reads the model again, so the two counts come from separate reads.
            return "Keywords(count=" + count + ", override_count=" + override_count + ")";
        }

        private FeModel GetModelOrNull()
        {
            // GetModel may still return null after this, and the callers below treat null as an
            // empty collection.
            _modelResolver.EnsureModelAvailable();
            return _modelResolver.ModelGateway.GetModel();
        }

        /// <summary>
        /// Callers change the returned dictionary and then write it back with SetUserKeywords;
        /// nothing reaches the model before that call.
        /// </summary>
        private OrderedDictionary<int[], CalculixUserKeyword> GetUserKeywords()
        {
            FeModel model = GetModelOrNull();
            if (model == null || model.CalculixUserKeywords == null)
            {
                return new OrderedDictionary<int[], CalculixUserKeyword>("Keywords");
            }
            return model.CalculixUserKeywords.DeepClone();
        }

        private List<CalculixKeywordOverride> GetOverrides()
        {
            FeModel model = GetModelOrNull();
            List<CalculixKeywordOverride> overrides = new List<CalculixKeywordOverride>();
            if (model == null || model.CalculixKeywordOverrides == null)
            {
                return overrides;
            }
            // New override objects are built field by field, so callers can edit the list freely.
            // The suppressed state can only be set through Suppress, which is why it is applied
            // that way.
            foreach (CalculixKeywordOverride source in model.CalculixKeywordOverrides)
            {
                if (source == null) continue;
                CalculixKeywordOverride copy = new CalculixKeywordOverride(source.Indices, source.OriginalSignature);
                copy.Data = source.Data;
                copy.Disabled = source.Disabled;
                if (source.IsSuppressed) copy.Suppress();
                overrides.Add(copy);
            }
            return overrides;
        }

        private List<CalculixKeyword> GetModelKeywords()
        {
            // The returned model is not used; the call is made only for its effect before the
            // gateway is read.
            _modelResolver.GetModel();
            List<CalculixKeyword> keywords = _modelResolver.ModelGateway.GetCalculixModelKeywords();
            // Callers depend on a list, so a missing one stops the operation with an error rather
            // than treating it as empty.
            if (keywords == null) throw new PythonAPIException("The generated CalculiX keywords are not available.");
            return keywords;
        }

        private void SetUserKeywords(OrderedDictionary<int[], CalculixUserKeyword> keywords)
        {
            _modelResolver.GetModel();
            _modelResolver.ModelGateway.SetCalculixUserKeywords(keywords);
        }

        private void SetOverrides(List<CalculixKeywordOverride> overrides)
        {
            _modelResolver.GetModel();
            // The current user keywords are read again and sent together with the overrides,
            // because the gateway takes both at once.
            _modelResolver.ModelGateway.SetCalculixKeywordEditorState(GetUserKeywords(), overrides);
        }

        // Resolves the path through the generated keywords to the keyword it
        // addresses and returns its signature, which an override refers to.
        private string ResolveGeneratedKeywordSignature(int[] path)
        {
            List<CalculixKeyword> keywords = GetModelKeywords();
            CalculixKeyword keyword = null;
            // Path [0, 2] selects the first top-level keyword and then its third child. ToIndices
            // refuses empty and negative paths, so keyword is set by the time the loop ends.
            for (int level = 0; level < path.Length; level++)
            {
                // The path fails both when an index passes the end and when a level has no
                // children to descend into.
                if (keywords == null || path[level] >= keywords.Count)
                {
                    throw new PythonAPIException("There is no generated keyword at the index path [" + string.Join(", ", path) + "].");
                }
                keyword = keywords[path[level]];
                keywords = keyword.Keywords;
            }
            return CalculixFileWriter.GetKeywordSignature(keyword);
        }

        private static void CollectModelKeywords(List<CalculixKeyword> keywords, List<int> parentIndices, List<KeywordEntryAPI> entries)
        {
            // A keyword without children has a null child list, which ends the recursion.
            if (keywords == null)
            {
                return;
            }
            for (int i = 0; i < keywords.Count; i++)
            {
                // Each child gets its own copy of the parent path, so siblings and their
                // descendants never share one list.
                List<int> indices = new List<int>(parentIndices);
                indices.Add(i);
                entries.Add(new KeywordEntryAPI(indices.ToArray(), CalculixFileWriter.GetCompleteKeywordData(keywords[i])));
                CollectModelKeywords(keywords[i].Keywords, indices, entries);
            }
        }

        private static void ValidateUserKeywordPath(int[] path, string argumentName, List<CalculixKeyword> mergedKeywords, bool heldByModel)
        {
            // A user keyword the model already holds sits in an inactive keyword
            // the file leaves out, for which a path inside that or no keyword
            // insertion position passes.
            if (heldByModel)
            {
                return;
            }
            // Live passes silently; Invalid and Inactive each get their own message.
            CalculixFileWriter.UserKeywordStatus status = CalculixFileWriter.GetUserKeywordStatus(mergedKeywords, path);
            if (status == CalculixFileWriter.UserKeywordStatus.Invalid)
            {
                throw new PythonAPIException("The argument '" + argumentName + "' names the index path [" + string.Join(", ", path) + "], which is no keyword insertion position.");
            }
            if (status == CalculixFileWriter.UserKeywordStatus.Inactive)
            {
                // The message names the deactivated ancestor found by GetDeactivatedPath as well
                // as the requested path.
                throw new PythonAPIException("Cannot add user keyword to a deactivated keyword. The keyword at the index path [" + string.Join(", ", GetDeactivatedPath(mergedKeywords, path)) + "] is deactivated, so the index path [" + string.Join(", ", path) + "] in the argument '" + argumentName + "' takes no new user keyword.");
            }
        }

        // Walks the merged keywords along the user keyword's path and returns
        // its position among the generated keywords alone.
        private static int[] GetGeneratedPath(List<CalculixKeyword> mergedKeywords, int[] path)
        {
            int[] indices = new int[path.Length];
            List<CalculixKeyword> keywords = mergedKeywords;
            for (int level = 0; level < path.Length; level++)
            {
                // A negative index has no generated position, so no path is returned.
                if (path[level] < 0)
                {
                    return null;
                }
                if (keywords == null)
                {
                    // No insertion position, so no live user keyword and
                    // therefore no generated keyword at all.
                    indices[level] = path[level];
                }
                else
                {
                    // Each user keyword among this position's first
                    // path[level] keywords steps the generated path back
                    // by one.
                    int consumed = 0;
                    // Worked example: a level holding generated G0, user U, generated G1 and G2
                    // with path[level] = 3 counts one user keyword, giving 2. Math.Min lets an
                    // index past the end count every keyword at that level, so path 5 over those
                    // four gives 4.
                    for (int i = 0; i < Math.Min(path[level], keywords.Count); i++)
                    {
                        if (keywords[i] is CalculixUserKeyword)
                        {
                            consumed++;
                        }
                    }
                    indices[level] = path[level] - consumed;
                    if (level == path.Length - 1)
                    {
                        break;
                    }
                    // Past the end of a level there are no children to descend into, so the deeper
                    // indices are copied unchanged.
                    if (path[level] >= keywords.Count)
                    {
                        keywords = null;
                    }
                    else
                    {
                        // A path that runs through a user keyword has no position among the
                        // generated keywords.
                        if (keywords[path[level]] is CalculixUserKeyword)
                        {
                            return null;
                        }
                        keywords = keywords[path[level]].Keywords;
                    }
                }
            }
            return indices;
        }

        // User keywords that cannot be inserted into the model keywords, keyed
        // by their path among the generated keywords.
        private static List<KeyValuePair<int[], CalculixUserKeyword>> GetInactiveKeywordsByGeneratedPath(OrderedDictionary<int[], CalculixUserKeyword> userKeywords, List<CalculixKeyword> modelKeywords)
        {
            List<KeyValuePair<int[], CalculixUserKeyword>> keywords = new List<KeyValuePair<int[], CalculixUserKeyword>>();
            foreach (KeyValuePair<int[], CalculixUserKeyword> userKeyword in userKeywords)
            {
                // Successful insertions stay in modelKeywords, so each later user keyword is
                // placed with the earlier ones present, in dictionary order.
                if (!CalculixFileWriter.AddUserKeywordByIndices(
                    modelKeywords,
                    userKeyword.Key,
                    new CalculixUserKeyword("")))
                {
                    int[] generatedPath = GetGeneratedPath(modelKeywords, userKeyword.Key);
                    // Keywords whose path cannot be mapped to generated keywords are left out, so
                    // no pair can claim them.
                    if (generatedPath != null)
                    {
                        keywords.Add(new KeyValuePair<int[], CalculixUserKeyword>(generatedPath, userKeyword.Value));
                    }
                }
            }
            return keywords;
        }

        // Takes the held keyword an index path with the text of a given pair
        // addresses, so the pair may replace it without changing its text.
        private static bool TakeHeldInactiveKeyword(List<KeyValuePair<int[], CalculixUserKeyword>> heldInactiveKeywords, int[] generatedPath, KeyValuePair<int[], string> pair)
        {
            if (generatedPath == null)
            {
                return false;
            }
            int alteredIndex = -1;
            // An entry at the same position with identical text is taken at once. A differing text
            // is remembered only in case no identical one follows.
            for (int i = 0; i < heldInactiveKeywords.Count; i++)
            {
                if (SamePath(heldInactiveKeywords[i].Key, generatedPath))
                {
                    if (heldInactiveKeywords[i].Value.Data == pair.Value)
                    {
                        heldInactiveKeywords.RemoveAt(i);
                        return true;
                    }
                    if (alteredIndex < 0)
                    {
                        alteredIndex = i;
                    }
                }
            }
            // The position holds a kept keyword but none with this text, which means the pair
            // tries to change it. With no entry at all, false is returned, and the path check then
            // refuses the non-live path.
            if (alteredIndex >= 0)
            {
                throw new PythonAPIException("The argument 'keywords' changes the text of the user keyword the model keeps at the index path [" + string.Join(", ", pair.Key) + "], inside a deactivated keyword or at no insertion position. Such a keyword is kept unchanged, so give its text as it is or leave it out.");
            }
            return false;
        }

        // Returns the path of the first deactivated keyword along the path,
        // or the whole path when there is none.
        private static int[] GetDeactivatedPath(List<CalculixKeyword> keywords, int[] path)
        {
            // Only the ancestors are examined, never the last index. For [3, 1] with keyword 3
            // deactivated, the result is [3].
            for (int i = 0; i < path.Length - 1; i++)
            {
                if (keywords[path[i]] is CalDeactivated)
                {
                    int[] deactivatedPath = new int[i + 1];
                    Array.Copy(path, deactivatedPath, i + 1);
                    return deactivatedPath;
                }
                keywords = keywords[path[i]].Keywords;
            }
            return path;
        }

        private static int[] FindPath(OrderedDictionary<int[], CalculixUserKeyword> keywords, int[] path)
        {
            foreach (int[] indices in keywords.Keys)
            {
                // Paths are compared by content, and the stored key instance is returned so
                // callers can use it as the dictionary key.
                if (SamePath(indices, path)) return indices;
            }
            return null;
        }

        // A recorded override may address a different keyword now, when the set
        // of generated keywords changed. Matching the signature as well finds it
        // only where the user directed it.
        private static CalculixKeywordOverride FindOverride(List<CalculixKeywordOverride> overrides, int[] path, string signature)
        {
            foreach (CalculixKeywordOverride item in overrides)
            {
                if (item != null && item.HasSameIndices(path) && item.OriginalSignature == signature) return item;
            }
            return null;
        }

        private static bool RemoveAt(OrderedDictionary<int[], CalculixUserKeyword> keywords, int[] path)
        {
            // Only the first matching key is removed, and the method returns straight after the
            // removal, so the loop never goes on over the changed keys.
            foreach (int[] indices in keywords.Keys)
            {
                if (SamePath(indices, path))
                {
                    keywords.Remove(indices);
                    return true;
                }
            }
            return false;
        }

        private static bool SamePath(int[] first, int[] second)
        {
            // Paths of different length never match, so [3] and [3, 0] differ.
            if (first == null || second == null || first.Length != second.Length)
            {
                return false;
            }
            for (int i = 0; i < first.Length; i++)
            {
                if (first[i] != second[i]) return false;
            }
            return true;
        }

        private static int[] ToIndices(object value, string argumentName)
        {
            // A string is refused up front because it is itself iterable: "31" would otherwise
            // read as separate characters.
            if (value == null || value is string) throw InvalidIndices(argumentName);
            List<int> indices = new List<int>();
            PyObject pyValue = value as PyObject;
            if (pyValue != null)
            {
                // The Python interpreter lock is held while the Python items are read and
                // converted.
                using (Py.GIL())
                {
                    foreach (PyObject item in ToPythonList(pyValue, argumentName))
                    {
                        using (item)
                        {
                            // A Python bool is refused even though it converts to an int, so
                            // [True] does not mean [1].
                            if (PyString.IsStringType(item) || IsPythonBool(item))
                            {
                                throw InvalidIndices(argumentName);
                            }
                            try
                            {
                                indices.Add(item.As<int>());
                            }
                            catch (Exception)
                            {
                                throw InvalidIndices(argumentName);
                            }
                        }
                    }
                }
            }
            else
            {
                // Values from .NET callers are accepted from any enumerable, and each item goes
                // through ToInt.
                System.Collections.IEnumerable enumerable = value as System.Collections.IEnumerable;
                if (enumerable == null) throw InvalidIndices(argumentName);
                foreach (object item in enumerable)
                {
                    indices.Add(PythonValueConverter.ToInt(item, argumentName));
                }
            }
            // [3, 1] yields {3, 1}; an empty list or a negative index is refused, which lets the
            // path walkers assume a non-empty path of valid indices.
            if (indices.Count == 0) throw new PythonAPIException("The argument '" + argumentName + "' must contain at least one keyword index.");
            for (int i = 0; i < indices.Count; i++)
            {
                if (indices[i] < 0) throw new PythonAPIException("A keyword index in '" + argumentName + "' must not be negative.");
            }
            return indices.ToArray();
        }

        private static List<KeyValuePair<int[], string>> ToKeywordPairs(object value, string argumentName)
        {
            // As with the indices, a string is refused before iteration.
            if (value == null || value is string) throw InvalidPairs(argumentName);
            List<KeyValuePair<int[], string>> keywords = new List<KeyValuePair<int[], string>>();
            PyObject pyValue = value as PyObject;
            if (pyValue != null)
            {
                using (Py.GIL())
                {
                    foreach (PyObject item in ToPythonList(pyValue, argumentName))
                    {
                        using (item)
                        {
                            List<PyObject> pair = ToPythonList(item, argumentName);
                            // The pair's items are disposed before throwing, because the using
                            // blocks below never get to own them.
                            if (pair.Count != 2) { foreach (PyObject one in pair) one.Dispose(); throw InvalidPairs(argumentName); }
                            using (pair[0])
                            using (pair[1])
                            {
                                // Only a Python str is accepted as the text, and the index path is
                                // parsed with the same rules as a single path.
                                if (!PyString.IsStringType(pair[1])) throw InvalidPairs(argumentName);
                                keywords.Add(new KeyValuePair<int[], string>(ToIndices(pair[0], argumentName), pair[1].As<string>()));
                            }
                        }
                    }
                }
            }
            else
            {
                System.Collections.IEnumerable enumerable = value as System.Collections.IEnumerable;
                if (enumerable == null) throw InvalidPairs(argumentName);
                foreach (object item in enumerable)
                {
                    System.Collections.IEnumerable pairEnumerable = item as System.Collections.IEnumerable;
                    if (pairEnumerable == null) throw InvalidPairs(argumentName);
                    List<object> pair = new List<object>();
                    foreach (object element in pairEnumerable) pair.Add(element);
                    // Each .NET item must enumerate to exactly two elements, the second being a
                    // string.
                    if (pair.Count != 2 || !(pair[1] is string)) throw InvalidPairs(argumentName);
                    keywords.Add(new KeyValuePair<int[], string>(ToIndices(pair[0], argumentName), (string)pair[1]));
                }
            }
            // Texts are checked only after every pair has parsed. An empty outer list passes, so
            // replace_user_keywords with [] removes every user keyword.
            foreach (KeyValuePair<int[], string> keyword in keywords)
            {
                if (string.IsNullOrEmpty(keyword.Value)) throw new PythonAPIException("The text of each item in '" + argumentName + "' must not be empty.");
            }
            return keywords;
        }

        private static List<PyObject> ToPythonList(PyObject value, string argumentName)
        {
            // None and strings are refused before Python's list is asked to copy them.
            if (value.IsNone() || PyString.IsStringType(value)) throw InvalidIndices(argumentName);
            List<PyObject> values = new List<PyObject>();
            using (PyObject builtins = Py.Import("builtins"))
            using (PyObject list = builtins.GetAttr("list"))
            {
                PyObject copied;
                try
                {
                    // Calling Python's builtins.list accepts any iterable, such as a tuple, range
                    // or generator; a non-iterable raises here and is reported with the index list
                    // message.
                    copied = list.Invoke(value);
                }
                catch (Exception)
                {
                    throw InvalidIndices(argumentName);
                }
                using (copied)
                {
                    long length = copied.Length();
                    for (int i = 0; i < length; i++)
                    {
                        // The callers dispose the returned items, and they hold the interpreter
                        // lock while calling this method.
                        values.Add(copied.GetItem(i));
                    }
                }
            }
            return values;
        }

        private static bool IsPythonBool(PyObject value)
        {
            // The type's __name__ is compared with "bool", which is how a bool is told apart from
            // an int here.
            using (PyObject type = value.GetPythonType())
            using (PyObject typeName = type.GetAttr("__name__"))
            {
                return typeName.As<string>() == "bool";
            }
        }

        /// <summary>
        /// The exception is returned rather than thrown, so callers write throw InvalidIndices(...)
        /// and the flow analysis sees the branch end.
        /// </summary>
        private static PythonAPIException InvalidIndices(string argumentName)
        {
            return new PythonAPIException("The argument '" + argumentName + "' must be a list of keyword indices.");
        }

        private static PythonAPIException InvalidPairs(string argumentName)
        {
            return new PythonAPIException("The argument '" + argumentName + "' must contain index path and keyword text pairs.");
        }
    }
}
