/*
 * Defines amplitudes as named tables of time and amplitude rows, with a time span choice and
 * shifts in time and value. The abstract base sets the defaults; the tabular kind takes its rows
 * at construction.
 */
using System;
using CaeGlobals;

namespace CaeModel
{
    [Serializable]
    public enum AmplitudeTimeSpanEnum
    {
        /// <summary>
        /// StepTime is the default the Amplitude constructor picks.
        /// </summary>
        StepTime,
        TotalTime
    }

    /// <summary>
    /// A time dependency that multiplies a load or boundary condition value: rows of time and amplitude, shifted by
    /// ShiftX in time and ShiftY in amplitude.
    /// </summary>
    [Serializable]
    public abstract class Amplitude : NamedClass
    {
        // Variables                                                                                                                
        protected AmplitudeTimeSpanEnum _timeSpan;
        protected double _shiftX;
        protected double _shiftY;
        /// <summary>
        /// A jagged array of rows. The base constructor starts it empty, so an amplitude with no
        /// rows has a zero-length array rather than null.
        /// </summary>
        protected double[][] _timeAmplitude;


        // Properties                                                                                                               
        public AmplitudeTimeSpanEnum TimeSpan { get { return _timeSpan; } set { _timeSpan = value; } }
        public double ShiftX { get { return _shiftX; } set { _shiftX = value; } }
        public double ShiftY { get { return _shiftY; } set { _shiftY = value; } }
        public double[][] TimeAmplitude { get { return _timeAmplitude; } set { _timeAmplitude = value; } }


        // Constructors                                                                                                             
        public Amplitude(string name)
            : base(name)
        {
            _timeSpan = AmplitudeTimeSpanEnum.StepTime;
            _shiftX = 0;
            _shiftY = 0;
            _timeAmplitude = new double[0][];
        }
    }

    [Serializable]
    public class AmplitudeTabular : Amplitude
    {
        // Constructors                                                                                                             
        public AmplitudeTabular(string name, double[][] timeAmplitude)
            : base(name)
        {
            // Stores the given array reference in place of the empty default. Later changes to the
            // caller's array show up in the amplitude, and a null argument is kept as null.
            _timeAmplitude = timeAmplitude;
        }
    }
}
