/*
 * Serves as the base of named items. It keeps a name and the active, visible, valid and internal
 * flags behind virtual properties, and offers a static check of name text. The setters store any
 * value and do not run that check.
 */
using System;
using System.Collections.Generic;

namespace CaeGlobals
{
    [Serializable]
    public abstract class NamedClass
    {
        // Variables                                                                                                                
        protected string _name;
        protected bool _active;
        protected bool _visible;
        protected bool _valid;
        protected bool _internal;


        // Properties                                                                                                               
        public virtual string Name { get { return _name; } set { _name = value; } }
        public virtual bool Active { get { return _active; } set { _active = value; } }
        public virtual bool Visible { get { return _visible; } set { _visible = value; } }
        public virtual bool Valid { get { return _valid; } set { _valid = value; } }
        public virtual bool Internal { get { return _internal; } set { _internal = value; } }


        // Constructors                                                                                                             
        public NamedClass()
            : this("NoName")
        {
        }
        /// <summary>
        /// A new item starts active, visible, valid and not internal; the parameterless constructor
        /// names it "NoName".
        /// </summary>
        public NamedClass(string name)
        {
            _name = name;
            _active = true;
            _visible = true;
            _valid = true;
            _internal = false;
        }


        // Methods                                                                                                                  
        /// <summary>
        /// Returns the reason the name is not valid, or null for a valid name. A valid name is not empty and holds
        /// letters, digits, spaces and the characters _ - . and the given additional characters.
        /// </summary>
        public static string CheckNameError(string name, HashSet<char> additionalCharacters)
        {
            // Null, empty and whitespace-only names fail here, before the characters are checked.
            if (string.IsNullOrWhiteSpace(name)) return "The name must not be empty.";
            //
            foreach (char c in name)
            {
                // char.IsLetterOrDigit accepts letters and digits of any script. For example,
                // "Part-1.a" passes, while "Part/1" fails unless '/' is among the additional
                // characters.
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '-' || c == '.') continue;
                if (additionalCharacters != null && additionalCharacters.Contains(c)) continue;
                // Only the first character that is not allowed is reported.
                return "The name '" + name + "' contains the character '" + c + "', which is not allowed.";
            }
            return null;
        }
        public override string ToString()
        {
            return _name;
        }
    }
}
