using System;
using CaeGlobals;

namespace PrePoMax.Commands
{
    // One step of the model history: it is executed on the controller and kept, so that the
    // history can be replayed or written as a Python journal
    [Serializable]
    public abstract class Command
    {
        // Variables                                                                                                                
        private string _name;
        private DateTime _dateCreated;
        private long _sequenceNumber;


        // Properties                                                                                                               
        public string Name { get { return _name; } }
        public DateTime DateCreated { get { return _dateCreated; } }
        // Grows with every command recorded in this process; set when the command is added to the history
        public long SequenceNumber { get { return _sequenceNumber; } set { _sequenceNumber = value; } }


        // Constructors                                                                                                             
        public Command(string name)
        {
            _name = name;
            _dateCreated = DateTime.Now;
            _sequenceNumber = 0;
        }


        // Methods                                                                                                                  
        public abstract bool Execute(Controller receiver);
        public virtual string GetCommandString()
        {
            return _dateCreated.ToString("MM/dd/yy HH:mm:ss") + "   " + _name + ": ";
        }
        protected static string GetArrayAsString(string[] items)
        {
            if (items == null || items.Length == 0) return "";
            return "[" + string.Join(", ", items) + "]";
        }
    }
}
