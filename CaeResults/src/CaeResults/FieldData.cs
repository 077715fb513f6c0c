/*
 * Identifies one component of one field at a given step and increment, together with that
 * increment's time, the step type and a validity flag. The short constructor leaves the component
 * null and both ids at zero. The copy constructor duplicates every field, so the copy can be
 * changed on its own.
 */
using System;

namespace CaeResults
{
    /// <summary>
    /// Names one component of one field at one increment of one step: what is shown or read.
    /// </summary>
    [Serializable]
    public class FieldData
    {
        // Variables                                                                                                                
        private string _name;
        private string _component;
        private int _stepId;
        private int _stepIncrementId;
        private float _time;
        private StepTypeEnum _stepType;
        private bool _valid;


        // Properties                                                                                                               
        public string Name { get { return _name; } set { _name = value; } }
        public string Component { get { return _component; } set { _component = value; } }
        public int StepId { get { return _stepId; } set { _stepId = value; } }
        public int StepIncrementId { get { return _stepIncrementId; } set { _stepIncrementId = value; } }
        public float Time { get { return _time; } set { _time = value; } }
        public StepTypeEnum StepType { get { return _stepType; } set { _stepType = value; } }
        public bool Valid { get { return _valid; } set { _valid = value; } }


        // Constructors                                                                                                             
        public FieldData(string name)
            : this(name, null, 0, 0)
        {
        }
        public FieldData(string name, string component, int stepId, int stepIncrementId)
        {
            _name = name;
            _component = component;
            _stepId = stepId;
            _stepIncrementId = stepIncrementId;
            // Time 0, a Static step and Valid true are the defaults for each instance not made by
            // copying.
            _time = 0;
            _stepType = StepTypeEnum.Static;
            _valid = true;
        }
        /// <summary>
        /// All copied fields are value types or immutable strings, so later changes to the copy
        /// never reach the source.
        /// </summary>
        public FieldData(FieldData fieldData)
        {
            _name = fieldData._name;
            _component = fieldData._component;
            _stepId = fieldData._stepId;
            _stepIncrementId = fieldData._stepIncrementId;
            _time = fieldData._time;
            _stepType = fieldData._stepType;
            _valid = fieldData._valid;
        }


        // Methods                                                                                                                  
        public override string ToString()
        {
            // For name DISP, component U1, step 2 and increment 5 this gives "DISP.U1 (step 2,
            // increment 5)". A null component concatenates as empty, giving "DISP. (step 0,
            // increment 0)" after the short constructor. Time, step type and validity are left
            // out.
            return _name + "." + _component + " (step " + _stepId + ", increment " + _stepIncrementId + ")";
        }
    }
}
