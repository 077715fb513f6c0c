/*
 * Wraps each edit of the results view as a serializable command object that is built with its
 * arguments and later run against a Controller. Every constructor hands a fixed description to the
 * Command base and copies its arguments into fields. Execute passes those fields, unchanged and in
 * the same order, to the Controller method of the same name and then returns true.
 * GetCommandString appends the same arguments as text to the base string. No class changes its
 * fields after construction, so one instance can be executed or printed any number of times with
 * the same inputs. None of them checks its arguments, so null or unknown names reach the
 * controller as given.
 */
using System;
using System.Drawing;
using CaeGlobals;
using CaeMesh;
using CaeResults;

namespace PrePoMax.Commands
{
    /// <summary>
    /// Makes a result set current by name. Only the string is kept, not a reference to any result
    /// object, so running the command later passes the same name again, whatever results exist by
    /// then.
    /// </summary>
    [Serializable]
    class CSetCurrentResults : Command
    {
        // Variables                                                                                                                
        private string _resultName;


        // Properties                                                                                                               
        public string ResultName { get { return _resultName; } }


        // Constructors                                                                                                             
        public CSetCurrentResults(string resultName)
            : base("Set current results")
        {
            // Stored as given: null, empty or unknown names are not rejected here.
            _resultName = resultName;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.SetCurrentResults(_resultName);
            // Returns true as soon as SetCurrentResults returns, and never false. A failure inside
            // the controller can reach the caller only as an exception, and the same holds for
            // every Execute below.
            return true;
        }
        public override string GetCommandString()
        {
            // No separator is inserted between the base text and the name, so any spacing must
            // already be in the base string. A null name is concatenated as empty text, which
            // leaves only the base string.
            return base.GetCommandString() + _resultName;
        }
    }
    /// <summary>
    /// Takes no arguments and has no fields, so all instances behave alike, and executing one twice
    /// just calls RemoveCurrentResults twice.
    /// </summary>
    [Serializable]
    class CRemoveCurrentResults : Command
    {
        // Constructors                                                                                                             
        public CRemoveCurrentResults()
            : base("Remove current results")
        {
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.RemoveCurrentResults();
            return true;
        }
        public override string GetCommandString()
        {
            // Appending the empty string yields exactly the base text, since there are no
            // arguments to print.
            return base.GetCommandString() + "";
        }
    }
    /// <summary>
    /// Has the same no-argument shape as the command above but calls ClearResults instead of
    /// RemoveCurrentResults. The whole difference between the two lies in those controller methods.
    /// </summary>
    [Serializable]
    class CClearResults : Command
    {
        // Constructors                                                                                                             
        public CClearResults()
            : base("Clear results")
        {
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.ClearResults();
            return true;
        }
        public override string GetCommandString()
        {
            // As with the removal command above, the printed text equals the base string.
            return base.GetCommandString() + "";
        }
    }
    /// <summary>
    /// Renames a named result item. It holds a reference to the item object itself rather than
    /// looking it up by name, so the controller receives exactly the instance that was passed to
    /// the constructor.
    /// </summary>
    [Serializable]
    class CRenameResultItem : Command
    {
        // Variables                                                                                                                
        private NamedClass _item;
        /// <summary>
        /// The new name is kept as plain text. Duplicates of existing names and empty strings are
        /// not screened here.
        /// </summary>
        private string _newName;


        // Constructors                                                                                                             
        public CRenameResultItem(NamedClass item, string newName)
            : base("Rename")
        {
            // The reference is shared with the caller, not copied, so any change the caller makes
            // to the item before Execute is seen by the controller.
            _item = item;
            _newName = newName;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The item and the name are passed in the order they were captured. The controller
            // alone decides what happens if the name is already taken.
            receiver.RenameResultItem(_item, _newName);
            return true;
        }
        public override string GetCommandString()
        {
            // _item.Name is read each time the string is built, not at construction. If
            // RenameResultItem renames this same object, a string built afterwards shows the new
            // name in both places, for example "B, B" instead of "A, B". A null item throws here,
            // although Execute would pass it on.
            return base.GetCommandString() + _item.Name + ", " + _newName;
        }
    }
    /// <summary>
    /// Hides result parts by name, sending the whole list to the controller in one call rather than
    /// part by part.
    /// </summary>
    [Serializable]
    class CHideResultParts : Command
    {
        // Variables                                                                                                                
        private string[] _partNames;


        // Constructors                                                                                                             
        public CHideResultParts(string[] partNames)
            : base("Hide result parts")
        {
            // The array is kept by reference, so if the caller edits its elements after
            // construction, both Execute and GetCommandString see the edited names.
            _partNames = partNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // An empty array is forwarded like any other. What an empty or null list does is up to
            // HideResultParts.
            receiver.HideResultParts(_partNames);
            return true;
        }
        public override string GetCommandString()
        {
            // The names are formatted by the inherited GetArrayAsString helper, so every command
            // here that takes a list prints its names in the same way.
            return base.GetCommandString() + GetArrayAsString(_partNames);
        }
    }
    /// <summary>
    /// Mirrors the hide command above: same field and same formatting, differing only in its
    /// description and in the controller method it calls.
    /// </summary>
    [Serializable]
    class CShowResultParts : Command
    {
        // Variables                                                                                                                
        private string[] _partNames;


        // Constructors                                                                                                             
        public CShowResultParts(string[] partNames)
            : base("Show result parts")
        {
            // Stored by reference, like the hide command's array. Reusing one array for a hide and
            // a show command makes both see the same names.
            _partNames = partNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Names that do not exist are not filtered out before the call.
            receiver.ShowResultParts(_partNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_partNames);
        }
    }
    /// <summary>
    /// Applies one color to every named part in a single call, pairing the list of names with a
    /// color value.
    /// </summary>
    [Serializable]
    class CSetColorForResultParts : Command
    {
        // Variables                                                                                                                
        private string[] _partNames;
        /// <summary>
        /// Color is a value type, so the command holds its own copy. Later changes to the caller's
        /// variable do not affect it.
        /// </summary>
        private Color _color;


        // Constructors                                                                                                             
        public CSetColorForResultParts(string[] partNames, Color color)
            : base("Set color for result parts")
        {
            _partNames = partNames;
            _color = color;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The same color goes to every listed part. Giving parts different colors takes
            // separate commands.
            receiver.SetColorForResultParts(_partNames, _color);
            return true;
        }
        public override string GetCommandString()
        {
            // Color.ToString prints the known name when there is one and the ARGB channels
            // otherwise, for example "Color [Red]" or "Color [A=255, R=10, G=20, B=30]". It comes
            // after the list and a comma.
            return base.GetCommandString() + GetArrayAsString(_partNames) + ", " + _color.ToString();
        }
    }
    /// <summary>
    /// Carries only the part names. No target color is stored, so the color each part returns to is
    /// chosen inside ResetColorForResultParts.
    /// </summary>
    [Serializable]
    class CResetColorForResultParts : Command
    {
        // Variables                                                                                                                
        private string[] _partNames;


        // Constructors                                                                                                             
        public CResetColorForResultParts(string[] partNames)
            : base("Reset color for result parts")
        {
            _partNames = partNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.ResetColorForResultParts(_partNames);
            return true;
        }
        public override string GetCommandString()
        {
            // The text shows only the names because the command holds nothing else.
            return base.GetCommandString() + GetArrayAsString(_partNames);
        }
    }
    /// <summary>
    /// Sets one alpha value for all listed parts in one controller call.
    /// </summary>
    [Serializable]
    class CSetTransparencyForResultParts : Command
    {
        // Variables                                                                                                                
        private string[] _partNames;
        /// <summary>
        /// A byte limits alpha to 0 through 255, so no out-of-range value can be stored. How each
        /// end of the range looks is up to the controller.
        /// </summary>
        private byte _alpha;


        // Constructors                                                                                                             
        public CSetTransparencyForResultParts(string[] partNames, byte alpha)
            : base("Set transparency for result parts")
        {
            _partNames = partNames;
            _alpha = alpha;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The byte is passed as is, with no scaling or clamping here.
            receiver.SetTransparencyForResultParts(_partNames, _alpha);
            return true;
        }
        public override string GetCommandString()
        {
            // The alpha prints as a plain decimal number, so 128 appears as "128" after the names
            // and a comma.
            return base.GetCommandString() + GetArrayAsString(_partNames) + ", " + _alpha.ToString();
        }
    }
    /// <summary>
    /// Turns a result representation flag on or off for the listed parts. The controller interprets
    /// what the flag changes.
    /// </summary>
    [Serializable]
    class CSetResultRepresentationForResultParts : Command
    {
        // Variables                                                                                                                
        private string[] _partNames;
        private bool _resultRepresentation;


        // Constructors                                                                                                             
        public CSetResultRepresentationForResultParts(string[] partNames, bool resultRepresentation)
            : base("Set result representation for result parts")
        {
            _partNames = partNames;
            _resultRepresentation = resultRepresentation;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The same flag value applies to every name in the list.
            receiver.SetResultRepresentationForResultParts(_partNames, _resultRepresentation);
            return true;
        }
        public override string GetCommandString()
        {
            // Boolean.ToString gives "True" or "False", so a command built with true ends in ",
            // True".
            return base.GetCommandString() + GetArrayAsString(_partNames) + ", " + _resultRepresentation.ToString();
        }
    }
    /// <summary>
    /// Edits an existing result part named by its old name, with a whole PartProperties object as
    /// the replacement.
    /// </summary>
    [Serializable]
    class CReplaceResultPartProperties : Command
    {
        // Variables                                                                                                                
        private string _oldPartName;
        /// <summary>
        /// Held by reference, so changes to the properties object after construction are what
        /// Execute sends.
        /// </summary>
        private PartProperties _properties;


        // Constructors                                                                                                             
        public CReplaceResultPartProperties(string oldPartName, PartProperties properties)
            : base("Edit result part")
        {
            // The old name is kept apart from _properties because the two can differ after a
            // rename, and ReplaceResultPartProperties receives both.
            _oldPartName = oldPartName;
            _properties = properties;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The old name goes first and the new properties second, the same order the
            // constructor took them in.
            receiver.ReplaceResultPartProperties(_oldPartName, _properties);
            return true;
        }
        public override string GetCommandString()
        {
            // Prints the old name, then the new one, so renaming "A" to "B" gives "A, B" and an
            // edit that keeps the name gives "A, A". _properties must not be null when this runs,
            // since its Name is read.
            return base.GetCommandString() + _oldPartName + ", " + _properties.Name;
        }
    }
    /// <summary>
    /// Merges the named parts in one controller call. The order of names in the array is passed
    /// through unchanged.
    /// </summary>
    [Serializable]
    class CMergeResultParts : Command
    {
        // Variables                                                                                                                
        private string[] _partNames;


        // Constructors                                                                                                             
        public CMergeResultParts(string[] partNames)
            : base("Merge result parts")
        {
            _partNames = partNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Any rule on how many parts a merge needs, or on what the merged part is called, lies
            // in MergeResultParts. An array of zero or one name is forwarded as is.
            receiver.MergeResultParts(_partNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_partNames);
        }
    }
    /// <summary>
    /// Removes the named result parts in one call.
    /// </summary>
    [Serializable]
    class CRemoveResultParts : Command
    {
        // Variables                                                                                                                
        private string[] _partNames;


        // Constructors                                                                                                             
        public CRemoveResultParts(string[] partNames)
            : base("Remove result parts")
        {
            _partNames = partNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Names that no longer exist are not checked before the call.
            receiver.RemoveResultParts(_partNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_partNames);
        }
    }
    /// <summary>
    /// Adds a reference point object that the caller has already built. The command only carries it
    /// to the controller.
    /// </summary>
    [Serializable]
    class CAddResultReferencePoint : Command
    {
        // Variables                                                                                                                
        private FeReferencePoint _referencePoint;


        // Constructors                                                                                                             
        public CAddResultReferencePoint(FeReferencePoint referencePoint)
            : base("Add result reference point")
        {
            // Kept by reference, so the controller receives the very object passed in, not a copy.
            _referencePoint = referencePoint;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.AddResultReferencePoint(_referencePoint);
            return true;
        }
        public override string GetCommandString()
        {
            // Only the point's name is printed. Its other settings do not appear, so two adds of
            // points with the same name print the same text.
            return base.GetCommandString() + _referencePoint.Name;
        }
    }
    /// <summary>
    /// Uses the same old-name-plus-new-object pattern as the part edit above, here for reference
    /// points.
    /// </summary>
    [Serializable]
    class CReplaceResultReferencePoint : Command
    {
        // Variables                                                                                                                
        private string _oldReferencePointName;
        /// <summary>
        /// May carry a different name from _oldReferencePointName when the edit renames the point.
        /// </summary>
        private FeReferencePoint _referencePoint;


        // Constructors                                                                                                             
        public CReplaceResultReferencePoint(string oldReferencePointName, FeReferencePoint referencePoint)
            : base("Edit result reference point")
        {
            _oldReferencePointName = oldReferencePointName;
            _referencePoint = referencePoint;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The old name identifies the target and the object supplies the new state. Both go in
            // one call.
            receiver.ReplaceResultReferencePoint(_oldReferencePointName, _referencePoint);
            return true;
        }
        public override string GetCommandString()
        {
            // For a point renamed from "RP-1" to "RP-2" the text ends "RP-1, RP-2". A null point
            // throws when its name is read.
            return base.GetCommandString() + _oldReferencePointName + ", " + _referencePoint.Name;
        }
    }
    /// <summary>
    /// Hides reference points by name in one call.
    /// </summary>
    [Serializable]
    class CHideResultReferencePoints : Command
    {
        // Variables                                                                                                                
        private string[] _referencePointNames;


        // Constructors                                                                                                             
        public CHideResultReferencePoints(string[] referencePointNames)
            : base("Hide result reference points")
        {
            _referencePointNames = referencePointNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The array is forwarded by reference, with no filtering of duplicates or unknown
            // names.
            receiver.HideResultReferencePoints(_referencePointNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_referencePointNames);
        }
    }
    /// <summary>
    /// Counterpart of the hide command directly above, calling ShowResultReferencePoints with the
    /// same kind of list.
    /// </summary>
    [Serializable]
    class CShowResultReferencePoints : Command
    {
        // Variables                                                                                                                
        private string[] _referencePointNames;


        // Constructors                                                                                                             
        public CShowResultReferencePoints(string[] referencePointNames)
            : base("Show result reference points")
        {
            _referencePointNames = referencePointNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.ShowResultReferencePoints(_referencePointNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_referencePointNames);
        }
    }
    /// <summary>
    /// Duplicates the named reference points. No names for the copies are stored here, so what the
    /// copies are called is settled inside DuplicateResultReferencePoints.
    /// </summary>
    [Serializable]
    class CDuplicateResultReferencePoints : Command
    {
        // Variables                                                                                                                
        private string[] _referencePointNames;


        // Constructors                                                                                                             
        public CDuplicateResultReferencePoints(string[] referencePointNames)
            : base("Duplicate result reference points")
        {
            _referencePointNames = referencePointNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The array goes out in its stored order, and a name listed twice is passed twice.
            receiver.DuplicateResultReferencePoints(_referencePointNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_referencePointNames);
        }
    }
    /// <summary>
    /// Removes reference points by name in one call.
    /// </summary>
    [Serializable]
    class CRemoveResultReferencePoints : Command
    {
        // Variables                                                                                                                
        private string[] _referencePointNames;


        // Constructors                                                                                                             
        public CRemoveResultReferencePoints(string[] referencePointNames)
            : base("Remove result reference points")
        {
            _referencePointNames = referencePointNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Names are not checked for existence before the call.
            receiver.RemoveResultReferencePoints(_referencePointNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_referencePointNames);
        }
    }
    /// <summary>
    /// Adds a coordinate system object the caller has already built, in the same way the reference
    /// point add above works.
    /// </summary>
    [Serializable]
    class CAddResultCoordinateSystem : Command
    {
        // Variables                                                                                                                
        private CoordinateSystem _coordinateSystem;


        // Constructors                                                                                                             
        public CAddResultCoordinateSystem(CoordinateSystem coordinateSystem)
            : base("Add result coordinate system")
        {
            // Kept by reference, not copied.
            _coordinateSystem = coordinateSystem;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.AddResultCoordinateSystem(_coordinateSystem);
            return true;
        }
        public override string GetCommandString()
        {
            // As with the other add commands, only the name is printed.
            return base.GetCommandString() + _coordinateSystem.Name;
        }
    }
    /// <summary>
    /// Edits a coordinate system found under its old name, supplying the whole new object.
    /// </summary>
    [Serializable]
    class CReplaceResultCoordinateSystem : Command
    {
        // Variables                                                                                                                
        private string _oldCoordinateSystemName;
        /// <summary>
        /// Its Name may differ from the old name when the edit is a rename.
        /// </summary>
        private CoordinateSystem _coordinateSystem;


        // Constructors                                                                                                             
        public CReplaceResultCoordinateSystem(string oldCoordinateSystemName, CoordinateSystem coordinateSystem)
            : base("Edit result coordinate system")
        {
            _oldCoordinateSystemName = oldCoordinateSystemName;
            _coordinateSystem = coordinateSystem;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.ReplaceResultCoordinateSystem(_oldCoordinateSystemName, _coordinateSystem);
            return true;
        }
        public override string GetCommandString()
        {
            // Old name, comma, new name: for example "CS-1, CS-2". A null coordinate system throws
            // here.
            return base.GetCommandString() + _oldCoordinateSystemName + ", " + _coordinateSystem.Name;
        }
    }
    /// <summary>
    /// Hides coordinate systems by name in one call.
    /// </summary>
    [Serializable]
    class CHideResultCoordinateSystems : Command
    {
        // Variables                                                                                                                
        private string[] _coordinateSystemNames;


        // Constructors                                                                                                             
        public CHideResultCoordinateSystems(string[] coordinateSystemNames)
            : base("Hide result coordinate systems")
        {
            _coordinateSystemNames = coordinateSystemNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.HideResultCoordinateSystems(_coordinateSystemNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_coordinateSystemNames);
        }
    }
    /// <summary>
    /// Counterpart of the hide command above, with the same list handling.
    /// </summary>
    [Serializable]
    class CShowResultCoordinateSystems : Command
    {
        // Variables                                                                                                                
        private string[] _coordinateSystemNames;


        // Constructors                                                                                                             
        public CShowResultCoordinateSystems(string[] coordinateSystemNames)
            : base("Show result coordinate systems")
        {
            _coordinateSystemNames = coordinateSystemNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.ShowResultCoordinateSystems(_coordinateSystemNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_coordinateSystemNames);
        }
    }
    /// <summary>
    /// Duplicates coordinate systems by name. Names for the copies are not part of the command.
    /// </summary>
    [Serializable]
    class CDuplicateResultCoordinateSystems : Command
    {
        // Variables                                                                                                                
        private string[] _coordinateSystemNames;


        // Constructors                                                                                                             
        public CDuplicateResultCoordinateSystems(string[] coordinateSystemNames)
            : base("Duplicate result coordinate systems")
        {
            _coordinateSystemNames = coordinateSystemNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The list is forwarded unchanged, including any repeated names.
            receiver.DuplicateResultCoordinateSystems(_coordinateSystemNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_coordinateSystemNames);
        }
    }
    /// <summary>
    /// Removes coordinate systems by name in one call.
    /// </summary>
    [Serializable]
    class CRemoveResultCoordinateSystems : Command
    {
        // Variables                                                                                                                
        private string[] _coordinateSystemNames;


        // Constructors                                                                                                             
        public CRemoveResultCoordinateSystems(string[] coordinateSystemNames)
            : base("Remove result coordinate systems")
        {
            _coordinateSystemNames = coordinateSystemNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // No check for unknown names happens before the controller call.
            receiver.RemoveResultCoordinateSystems(_coordinateSystemNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_coordinateSystemNames);
        }
    }
    /// <summary>
    /// Adds a prebuilt result field output object, carried by reference to the controller.
    /// </summary>
    [Serializable]
    class CAddResultFieldOutput : Command
    {
        // Variables                                                                                                                
        private ResultFieldOutput _resultFieldOutput;


        // Constructors                                                                                                             
        public CAddResultFieldOutput(ResultFieldOutput resultFieldOutput)
            : base("Add result field output")
        {
            _resultFieldOutput = resultFieldOutput;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.AddResultFieldOutput(_resultFieldOutput);
            return true;
        }
        public override string GetCommandString()
        {
            // Only the output's name is printed, not its settings.
            return base.GetCommandString() + _resultFieldOutput.Name;
        }
    }
    /// <summary>
    /// Replaces a field output found under its old name with a whole new object.
    /// </summary>
    [Serializable]
    class CReplaceResultFieldOutput : Command
    {
        // Variables                                                                                                                
        private string _oldResultFieldOutputName;
        private ResultFieldOutput _resultFieldOutput;


        // Constructors                                                                                                             
        public CReplaceResultFieldOutput(string oldResultFieldOutputName, ResultFieldOutput resultFieldOutput)
            : base("Edit result field output")
        {
            _oldResultFieldOutputName = oldResultFieldOutputName;
            _resultFieldOutput = resultFieldOutput;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Arguments follow the old-name-then-object order used by every replace command here.
            receiver.ReplaceResultFieldOutput(_oldResultFieldOutputName, _resultFieldOutput);
            return true;
        }
        public override string GetCommandString()
        {
            // For a rename from "F1" to "F2" the text ends "F1, F2". A null object throws when its
            // name is read.
            return base.GetCommandString() + _oldResultFieldOutputName + ", " + _resultFieldOutput.Name;
        }
    }
    /// <summary>
    /// Duplicates field outputs by name. The copies' names are not stored in the command.
    /// </summary>
    [Serializable]
    class CDuplicateResultFieldOutputs : Command
    {
        // Variables                                                                                                                
        private string[] _resultFieldOutputNames;


        // Constructors                                                                                                             
        public CDuplicateResultFieldOutputs(string[] resultFieldOutputNames)
            : base("Duplicate result field outputs")
        {
            _resultFieldOutputNames = resultFieldOutputNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.DuplicateResultFieldOutputs(_resultFieldOutputNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_resultFieldOutputNames);
        }
    }
    /// <summary>
    /// Exports one field of one named result to a file. It carries the file name, the result name
    /// and the field data together.
    /// </summary>
    [Serializable]
    class CExportResultFieldOutput : Command
    {
        // Variables                                                                                                                
        private string _fileName;
        private string _resultName;
        /// <summary>
        /// Held by reference. Its Name and Component are read only when the command string is
        /// built.
        /// </summary>
        private FieldData _fieldData;


        // Constructors                                                                                                             
        public CExportResultFieldOutput(string fileName, string resultName, FieldData fieldData)
            : base("Export result field output")
        {
            _fileName = fileName;
            _resultName = resultName;
            _fieldData = fieldData;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Only passes the file name through. Whether the file is created, overwritten or
            // validated is decided by ExportResultFieldOutput.
            receiver.ExportResultFieldOutput(_fileName, _resultName, _fieldData);
            return true;
        }
        public override string GetCommandString()
        {
            // Prints the file, the result and then the field as "Name.Component", so a field named
            // "A" with component "B" appears as "A.B". A null _fieldData throws here.
            return base.GetCommandString() + _fileName + ", " + _resultName + ", " + _fieldData.Name + "." + _fieldData.Component;
        }
    }
    /// <summary>
    /// Removes whole field outputs by name in one call.
    /// </summary>
    [Serializable]
    class CRemoveResultFieldOutputs : Command
    {
        // Variables                                                                                                                
        private string[] _resultFieldOutputNames;


        // Constructors                                                                                                             
        public CRemoveResultFieldOutputs(string[] resultFieldOutputNames)
            : base("Remove result field outputs")
        {
            _resultFieldOutputNames = resultFieldOutputNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.RemoveResultFieldOutputs(_resultFieldOutputNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_resultFieldOutputNames);
        }
    }
    /// <summary>
    /// Removes chosen components from a single field output, addressed by the output's name plus a
    /// list of component names.
    /// </summary>
    [Serializable]
    class CRemoveResultFieldOutputComponents : Command
    {
        // Variables                                                                                                                
        private string _fieldOutputName;
        /// <summary>
        /// Holds the component names by reference. They are only meaningful within
        /// _fieldOutputName.
        /// </summary>
        private string[] _componentNames;


        // Constructors                                                                                                             
        public CRemoveResultFieldOutputComponents(string fieldOutputName, string[] componentNames)
            : base("Remove result field output components")
        {
            _fieldOutputName = fieldOutputName;
            _componentNames = componentNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The output name scopes the component list, so both go in one call in that order.
            receiver.RemoveResultFieldOutputComponents(_fieldOutputName, _componentNames);
            return true;
        }
        public override string GetCommandString()
        {
            // The single output name comes first, then the formatted component list, for example
            // "Out, " followed by the names.
            return base.GetCommandString() + _fieldOutputName + ", " + GetArrayAsString(_componentNames);
        }
    }
    /// <summary>
    /// Adds a prebuilt result history output object, carried by reference.
    /// </summary>
    [Serializable]
    class CAddResultHistoryOutput : Command
    {
        // Variables                                                                                                                
        private ResultHistoryOutput _resultHistoryOutput;


        // Constructors                                                                                                             
        public CAddResultHistoryOutput(ResultHistoryOutput resultHistoryOutput)
            : base("Add result history output")
        {
            _resultHistoryOutput = resultHistoryOutput;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.AddResultHistoryOutput(_resultHistoryOutput);
            return true;
        }
        public override string GetCommandString()
        {
            // Only the name is printed.
            return base.GetCommandString() + _resultHistoryOutput.Name;
        }
    }
    /// <summary>
    /// Replaces a history output found under its old name with a whole new object.
    /// </summary>
    [Serializable]
    class CReplaceResultHistoryOutput : Command
    {
        // Variables                                                                                                                
        private string _oldResultHistoryOutputName;
        private ResultHistoryOutput _resultHistoryOutput;


        // Constructors                                                                                                             
        public CReplaceResultHistoryOutput(string oldResultHistoryOutputName, ResultHistoryOutput resultHistoryOutput)
            : base("Edit result history output")
        {
            _oldResultHistoryOutputName = oldResultHistoryOutputName;
            _resultHistoryOutput = resultHistoryOutput;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.ReplaceResultHistoryOutput(_oldResultHistoryOutputName, _resultHistoryOutput);
            return true;
        }
        public override string GetCommandString()
        {
            // Old name, comma, new name. A null object throws when its name is read.
            return base.GetCommandString() + _oldResultHistoryOutputName + ", " + _resultHistoryOutput.Name;
        }
    }
    /// <summary>
    /// Duplicates history outputs by name. The copies' names are not held in the command.
    /// </summary>
    [Serializable]
    class CDuplicateResultHistoryOutputs : Command
    {
        // Variables                                                                                                                
        private string[] _resultHistoryOutputNames;


        // Constructors                                                                                                             
        public CDuplicateResultHistoryOutputs(string[] resultHistoryOutputNames)
            : base("Duplicate result history outputs")
        {
            _resultHistoryOutputNames = resultHistoryOutputNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.DuplicateResultHistoryOutputs(_resultHistoryOutputNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_resultHistoryOutputNames);
        }
    }
    /// <summary>
    /// Exports history results, with all export settings bundled in one properties object.
    /// </summary>
    [Serializable]
    class CExportResultHistoryOutput : Command
    {
        // Variables                                                                                                                
        private ExportHistoryResultSetFileProperties _properties;


        // Constructors                                                                                                             
        public CExportResultHistoryOutput(ExportHistoryResultSetFileProperties properties)
            : base("Export result history output")
        {
            _properties = properties;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The whole properties object is passed as a single argument. The command reads from
            // it only when printing.
            receiver.ExportResultHistoryOutput(_properties);
            return true;
        }
        public override string GetCommandString()
        {
            // Only FileName is printed, so two exports to the same file with different settings
            // produce the same text.
            return base.GetCommandString() + _properties.FileName;
        }
    }
    /// <summary>
    /// Removes whole history outputs by name in one call.
    /// </summary>
    [Serializable]
    class CRemoveResultHistoryOutputs : Command
    {
        // Variables                                                                                                                
        private string[] _resultHistoryOutputNames;


        // Constructors                                                                                                             
        public CRemoveResultHistoryOutputs(string[] resultHistoryOutputNames)
            : base("Remove result history outputs")
        {
            _resultHistoryOutputNames = resultHistoryOutputNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.RemoveResultHistoryOutputs(_resultHistoryOutputNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_resultHistoryOutputNames);
        }
    }
    /// <summary>
    /// Removes whole fields from a single history output. The output name scopes the field names.
    /// </summary>
    [Serializable]
    class CRemoveResultHistoryFields : Command
    {
        // Variables                                                                                                                
        private string _historyOutputName;
        private string[] _fieldNames;


        // Constructors                                                                                                             
        public CRemoveResultHistoryFields(string historyOutputName, string[] fieldNames)
            : base("Remove result history fields")
        {
            _historyOutputName = historyOutputName;
            _fieldNames = fieldNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Output name first, then the field list, matching the nesting of fields inside
            // outputs.
            receiver.RemoveResultHistoryFields(_historyOutputName, _fieldNames);
            return true;
        }
        public override string GetCommandString()
        {
            // For example, output "H" gives "H, " followed by the formatted field names.
            return base.GetCommandString() + _historyOutputName + ", " + GetArrayAsString(_fieldNames);
        }
    }
    /// <summary>
    /// Removes components at the deepest level of a history output, addressed as output, then
    /// field, then the list of components.
    /// </summary>
    [Serializable]
    class CRemoveResultHistoryComponents : Command
    {
        // Variables                                                                                                                
        private string _historyOutputName;
        private string _fieldName;
        private string[] _componentNames;


        // Constructors                                                                                                             
        public CRemoveResultHistoryComponents(string historyOutputName, string fieldName, string[] componentNames)
            : base("Remove result history components")
        {
            _historyOutputName = historyOutputName;
            _fieldName = fieldName;
            // The component names are stored by reference and belong to _fieldName within
            // _historyOutputName.
            _componentNames = componentNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Arguments go in the order output, field, components. Swapping the two strings would
            // still compile, since both are strings, so the order must be kept by hand.
            receiver.RemoveResultHistoryComponents(_historyOutputName, _fieldName, _componentNames);
            return true;
        }
        public override string GetCommandString()
        {
            // Output "H" and field "F" produce "H, F, " followed by the formatted component list.
            return base.GetCommandString() + _historyOutputName + ", " + _fieldName + ", " + GetArrayAsString(_componentNames);
        }
    }
}
