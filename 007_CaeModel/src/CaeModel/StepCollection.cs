/*
 * Keeps the steps of a model in a list in the order they are added and finds them by name
 * regardless of case. AddStep looks the name up with GetStep first, so the steps it adds never
 * share a name, even one differing only in case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeModel
{
    /// <summary>
    /// The steps of a model in their order; names are compared regardless of case.
    /// </summary>
    [Serializable]
    public class StepCollection
    {
        // Variables                                                                                                                
        private List<Step> _steps;


        // Properties                                                                                                               
        public List<Step> StepsList { get { return _steps; } }


        // Constructors                                                                                                             
        public StepCollection()
        {
            // Starts empty, so GetStep returns null and GetStepNames an empty array.
            _steps = new List<Step>();
        }


        // Methods                                                                                                                  
        public void AddStep(Step step)
        {
            // Because the lookup ignores case, "Step-1" is refused when "STEP-1" is held.
            if (GetStep(step.Name) != null) throw new CaeGlobals.CaeException("The step '" + step.Name + "' already exists.");
            _steps.Add(step);
        }
        public Step GetStep(string stepName)
        {
            // Returns the first match in list order, or null when no step has the name.
            return _steps.FirstOrDefault(step => string.Equals(step.Name, stepName, StringComparison.OrdinalIgnoreCase));
        }
        public string[] GetStepNames()
        {
            // The names come in step order, as stored.
            return _steps.Select(step => step.Name).ToArray();
        }
    }
}
