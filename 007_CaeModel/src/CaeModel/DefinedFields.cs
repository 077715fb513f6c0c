using System;
using System.Drawing;
using CaeGlobals;

namespace CaeModel
{
    /// <summary>
    /// A field defined in a step, such as the temperature a structural step takes. An amplitude named "Default" is
    /// none.
    /// </summary>
    [Serializable]
    public abstract class DefinedField : MultiRegionNamedClass
    {
        // Variables                                                                                                                
        protected string _amplitudeName;
        protected Color _color;


        // Properties                                                                                                               
        public string AmplitudeName { get { return _amplitudeName; } set { _amplitudeName = value; } }
        public Color Color { get { return _color; } set { _color = value; } }


        // Constructors                                                                                                             
        public DefinedField(string name, string regionName, RegionTypeEnum regionType)
            : base(name, regionName, regionType)
        {
            _amplitudeName = "Default";
            _color = Color.Red;
        }
    }

    [Serializable]
    public enum DefinedTemperatureTypeEnum
    {
        Value,
        File
    }

    /// <summary>
    /// A temperature given by value, scaled by the distribution unless it is "Constant", or read from the step of
    /// a results file.
    /// </summary>
    [Serializable]
    public class DefinedTemperature : DefinedField, IDistribution
    {
        // Properties                                                                                                               
        public DefinedTemperatureTypeEnum Type { get; set; }
        public EquationContainer Temperature { get; set; }
        public string DistributionName { get; set; }
        public string FileName { get; set; }
        public int StepNumber { get; set; }


        // Constructors                                                                                                             
        public DefinedTemperature(string name)
            : base(name, null, RegionTypeEnum.Selection)
        {
            Type = DefinedTemperatureTypeEnum.Value;
            Temperature = EquationValues.Create(0);
            DistributionName = "Constant";
            FileName = null;
            StepNumber = 1;
        }
    }
}
