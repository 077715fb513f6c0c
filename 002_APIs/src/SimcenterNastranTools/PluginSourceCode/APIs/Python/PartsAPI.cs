/*
 * Exposes the parts of one named result mesh to Python as a read-only list, plus commands that
 * change them. No part data is cached: every count, lookup, index and display call asks
 * MeshDataService for the current part names of _resultName, so the view follows the mesh. Each
 * changing method first turns its name argument into names the mesh actually holds through
 * ResolvePartNames, then calls EnsureCommandsAvailable, then hands the names to
 * IPythonCommandGateway. Because of that order, bad names are reported before an unavailable
 * gateway. An instance built with a null gateway still supports every read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace APIs.Python
{
    public class PartsAPI : BaseAPI, IReadOnlyList<PartAPI>
    {
        /// <summary>
        /// Key under which every MeshDataService call in this class looks up the parts.
        /// </summary>
        private readonly string _resultName;
        private readonly MeshDataService _meshService;
        /// <summary>
        /// May be null; changing methods that reach EnsureCommandsAvailable then fail there, while
        /// reads keep working.
        /// </summary>
        private readonly IPythonCommandGateway _commandGateway;

        internal PartsAPI(
            string resultName,
            MeshDataService meshService,
            IPythonCommandGateway commandGateway)
        {
            _resultName = resultName;
            _meshService = meshService;
            _commandGateway = commandGateway;
        }

        /// <summary>
        /// Python item access by name. The name is converted to text and passed to the string
        /// indexer, which forwards it to MeshDataService.GetPart without first matching it against
        /// the part names here.
        /// </summary>
        public PartAPI __getitem__(object partName)
        {
            var name = PythonValueConverter.ToText(partName, "name", false);

            return this[name];
        }

        public PartAPI this[string partName]
        {
            get
            {
                return _meshService.GetPart(_resultName, partName);
            }
        }

        /// <summary>
        /// Fetches the part names again on each call, so Count always reflects the mesh at that
        /// moment.
        /// </summary>
        public int __len__()
        {
            return _meshService.GetPartNames(_resultName).Length;
        }

        public int Count
        {
            get { return __len__(); }
        }

        /// <summary>
        /// Python-style index: a negative index counts from the end. With parts [A, B, C], index -1
        /// gives C and -3 gives A, while 3 or -4 throw PythonAPIException rather than
        /// ArgumentOutOfRangeException.
        /// </summary>
        PartAPI IReadOnlyList<PartAPI>.this[int index]
        {
            get
            {
                var names = get_names().ToArray();
                int actualIndex = index < 0 ? names.Length + index : index;
                if (actualIndex < 0 || actualIndex >= names.Length)
                {
                    throw new PythonAPIException(
                        "The index " + index + " is out of range.");
                }

                return this[names[actualIndex]];
            }
        }

        /// <summary>
        /// The name list is taken once when enumeration starts, and each part is then looked up by
        /// name as it is yielded.
        /// </summary>
        public IEnumerator<PartAPI> GetEnumerator()
        {
            foreach (var name in get_names().ToArray())
            {
                yield return this[name];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public bool __contains__(object partName)
        {
            return contains(partName);
        }

        [PythonAPI(
            "Returns result mesh part names.",
            Returns = "StringList")]
        public StringListAPI get_names()
        {
            return new StringListAPI(_meshService.GetPartNames(_resultName));
        }

        [PythonAPI(
            "Returns the first result mesh part.",
            Returns = "Part")]
        public PartAPI first()
        {
            // The names are fetched once, so the emptiness check and the pick see the same list.
            string[] names = _meshService.GetPartNames(_resultName);
            if (names.Length == 0)
            {
                throw new PythonAPIException(
                    "The parts collection is empty.");
            }

            return this[names[0]];
        }

        [PythonAPI(
            "Returns the last result mesh part.",
            Returns = "Part")]
        public PartAPI last()
        {
            string[] names = _meshService.GetPartNames(_resultName);
            if (names.Length == 0)
            {
                throw new PythonAPIException(
                    "The parts collection is empty.");
            }

            return this[names[names.Length - 1]];
        }

        [PythonAPI(
            "Returns true if the result mesh contains the specified part.",
            Arguments = "name: str",
            Returns = "bool")]
        public bool contains(object name)
        {
            // Matching is left to PythonNameComparer.Contains over the current part names rather
            // than a plain string comparison.
            var textName = PythonValueConverter.ToText(name, "name", true);

            return PythonNameComparer.Contains(
                _meshService.GetPartNames(_resultName),
                textName);
        }

        [PythonAPI(
            "Hides result parts using command history.",
            Arguments = "part_names: list[str] or str",
            Returns = "None")]
        public void hide(object part_names)
        {
            var names = ResolvePartNames(part_names, "part_names");

            EnsureCommandsAvailable();
            _commandGateway.HideResultParts(names);
        }

        [PythonAPI(
            "Shows result parts using command history.",
            Arguments = "part_names: list[str] or str",
            Returns = "None")]
        public void show(object part_names)
        {
            var names = ResolvePartNames(part_names, "part_names");

            EnsureCommandsAvailable();
            _commandGateway.ShowResultParts(names);
        }

        [PythonAPI(
            "Sets the color of result parts using command history. The color is [R, G, B] or [R, G, B, A] with channels from 0 to 255, or a .NET color name such as 'Red'. As in the dialog, an alpha below 25 is refused, so a part never becomes invisible.",
            Arguments = "part_names: list[str] or str, color: list[int] or str",
            Returns = "None")]
        public void set_color(object part_names, object color)
        {
            // The color is converted before the gateway check, so an invalid color is reported
            // even where commands are unavailable.
            var names = ResolvePartNames(part_names);
            var partColor = PythonColorConverter.ToPartColor(color, "color");

            EnsureCommandsAvailable();
            _commandGateway.SetResultPartColor(names, partColor);
        }

        [PythonAPI(
            "Restores the default color of result parts using command history.",
            Arguments = "part_names: list[str] or str",
            Returns = "None")]
        public void reset_color(object part_names)
        {
            var names = ResolvePartNames(part_names);

            EnsureCommandsAvailable();
            _commandGateway.ResetResultPartColor(names);
        }

        [PythonAPI(
            "Sets the opacity of result parts using command history: the alpha channel of their color, as an integer from 25, the most transparent value the dialog allows, to 255 for opaque.",
            Arguments = "part_names: list[str] or str, opacity: int",
            Returns = "None")]
        public void set_opacity(object part_names, object opacity)
        {
            var names = ResolvePartNames(part_names);
            var alpha = PythonColorConverter.ToPartAlpha(opacity, "opacity");

            EnsureCommandsAvailable();
            _commandGateway.SetResultPartTransparency(names, alpha);
        }

        [PythonAPI(
            "Turns the result representation of result parts on or off using command history.",
            Arguments = "part_names: list[str] or str, result_representation: bool",
            Returns = "None")]
        public void set_representation(object part_names, object result_representation)
        {
            var names = ResolvePartNames(part_names);
            var representation = PythonValueConverter.ToBool(
                result_representation,
                "result_representation");

            EnsureCommandsAvailable();
            _commandGateway.SetResultPartRepresentation(names, representation);
        }

        [PythonAPI(
            "Merges result parts into one using command history.",
            Arguments = "part_names: list[str] or str",
            Returns = "None")]
        public void merge(object part_names)
        {
            var names = ResolvePartNames(part_names);

            EnsureCommandsAvailable();
            _commandGateway.MergeResultParts(names);
        }

        [PythonAPI(
            "Replaces the properties of a result part using command history. A property that is not given is kept. A color with an alpha below 25 is refused, as in the dialog.",
            Arguments = "old_name: str, name: str = None, color: list[int] or str = None",
            Returns = "None")]
        public void replace_properties(
            object old_name,
            object name = null,
            object color = null)
        {
            // Both names go through a conversion whose result is tested for null below. A None
            // old_name is then rejected explicitly, while a None name means the name is left
            // unchanged.
            var oldName = PythonValueConverter.ToText(
                old_name,
                "old_name",
                true);
            var newName = PythonValueConverter.ToText(
                name,
                "name",
                true);
            if (oldName == null)
            {
                throw new PythonAPIException(
                    "The argument 'old_name' must not be None.");
            }

            // Maps old_name to the spelling the mesh holds; a single name yields one entry, so
            // only the first element is used.
            var resolvedOldName = ResolvePartNames(oldName, "old_name")[0];

            // Here the gateway check comes before the mesh is read, unlike rename, which validates
            // fully first.
            EnsureCommandsAvailable();
            // Parts is indexed with the resolved spelling, not the caller's.
            var properties = _meshService.ResolveResultWithMesh(_resultName)
                .Mesh.Parts[resolvedOldName].GetProperties();

            if (newName != null)
            {
                // Validation runs only when a new name is given, so a color-only change never
                // reaches the duplicate-name check.
                ValidateNewPartName(newName, resolvedOldName);
                properties.Name = newName;
            }

            if (color != null)
            {
                properties.Color = PythonColorConverter.ToPartColor(color, "color");
            }

            // The command is keyed by the resolved old name even when the properties carry a new
            // one.
            _commandGateway.ReplaceResultPartProperties(resolvedOldName, properties);
        }

        [PythonAPI(
            "Renames a result part using command history.",
            Arguments = "old_name: str, new_name: str",
            Returns = "None")]
        public void rename(object old_name, object new_name)
        {
            var oldName = PythonValueConverter.ToText(
                old_name,
                "old_name",
                true);
            var newName = PythonValueConverter.ToText(
                new_name,
                "new_name",
                false);
            if (oldName == null)
            {
                throw new PythonAPIException(
                    "The argument 'old_name' must not be None.");
            }

            var resolvedOldName = ResolvePartNames(oldName, "old_name")[0];
            var part = _meshService.ResolveResultWithMesh(_resultName)
                .Mesh.Parts[resolvedOldName];

            PythonNameComparer.ValidateFormat(newName, "new_name", part.Name);
            // An exact match with the current name is a no-op. It returns before the gateway
            // check, so it succeeds even without commands.
            if (string.Equals(part.Name, newName))
            {
                return;
            }

            // The AreSame guard lets a respelling that PythonNameComparer treats as the same name
            // pass; without it, the part would clash with its own name.
            if (!PythonNameComparer.AreSame(newName, part.Name)
                && PythonNameComparer.Contains(
                    _meshService.GetPartNames(_resultName),
                    newName))
            {
                throw new PythonAPIException(
                    "The result part '" + newName + "' already exists.");
            }

            // Only CaeMesh.ResultPart items are renamed through RenameResultItem; any other part
            // type is refused, and the message uses the caller's spelling of old_name.
            if (!(part is CaeMesh.ResultPart))
            {
                throw new PythonAPIException(
                    "The result part '" + oldName + "' is a " + part.GetType().Name
                    + ", which cannot be renamed. Use replace_properties instead.");
            }

            // The gateway check comes last, after every validation has passed.
            EnsureCommandsAvailable();
            _commandGateway.RenameResultItem(part, newName);
        }

        [PythonAPI(
            "Removes result parts using command history.",
            Arguments = "names: list[str] or str",
            Returns = "None")]
        public void remove(object names)
        {
            // Passing "names" makes error messages use this method's own argument name.
            var resolved = ResolvePartNames(names, "names");

            EnsureCommandsAvailable();
            _commandGateway.RemoveResultParts(resolved);
        }

        private void EnsureCommandsAvailable()
        {
            if (_commandGateway == null)
            {
                throw new PythonAPIException(
                    "Result modifications are not available in this Python API context.");
            }

            // Reached only when a gateway exists. Every changing method calls this before sending
            // its command.
            _meshService.EnsureCurrentResult(_resultName);
        }

        /// <summary>
        /// Used only by replace_properties and mirrors the checks rename does inline: format first,
        /// then a duplicate check that is skipped when the new name is the same as the old one
        /// under PythonNameComparer.
        /// </summary>
        private void ValidateNewPartName(string name, string oldName)
        {
            PythonNameComparer.ValidateFormat(name, "name", oldName);

            if (!PythonNameComparer.AreSame(name, oldName)
                && PythonNameComparer.Contains(
                    _meshService.GetPartNames(_resultName),
                    name))
            {
                throw new PythonAPIException(
                    "The result part '" + name + "' already exists.");
            }
        }

        /// <summary>
        /// Overload for methods whose Python argument is called part_names.
        /// </summary>
        private string[] ResolvePartNames(object value)
        {
            return ResolvePartNames(value, "part_names");
        }

        /// <summary>
        /// Accepts a list of strings or a single string. Each requested name is replaced by the
        /// first available part name that PythonNameComparer.AreSame matches, so commands receive
        /// the mesh's own spellings. The first unmatched name stops the whole call before any
        /// command runs. Duplicates are kept, so ['A', 'A'] resolves to two entries.
        /// </summary>
        private string[] ResolvePartNames(object value, string argumentName)
        {
            string[] names = PythonStringListConverter.ToStringArrayOrSingle(
                value,
                argumentName);
            // A null or empty request is refused rather than sent as a command on no parts.
            if (names == null || names.Length == 0)
            {
                throw new PythonAPIException(
                    "The argument '" + argumentName + "' must not be empty.");
            }

            // The available names are fetched once for the whole loop.
            var available = _meshService.GetPartNames(_resultName);
            var resolved = new string[names.Length];

            for (int i = 0; i < names.Length; i++)
            {
                resolved[i] = available.FirstOrDefault(
                    name => PythonNameComparer.AreSame(name, names[i]));

                if (resolved[i] == null)
                {
                    throw new PythonAPIException(
                        "The result part '" + names[i] + "' does not exist.");
                }
            }

            return resolved;
        }

        /// <summary>
        /// Short display; ToFullString uses the full list display instead.
        /// </summary>
        public override string ToString()
        {
            string[] names = _meshService.GetPartNames(_resultName);
            return "Parts(count=" + names.Length + ", names="
                   + new StringListAPI(names) + ")";
        }

        protected override string ToFullString()
        {
            string[] names = _meshService.GetPartNames(_resultName);
            return "Parts(count=" + names.Length + ", names="
                   + new StringListAPI(names).GetFullDisplayString() + ")";
        }
    }
}
