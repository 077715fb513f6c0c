using System;
using System.Collections.Generic;

namespace CaeMesh
{
    /// <summary>
    /// The offsets of the exploded view parts, stage by stage: in each stage some parts move by
    /// their stage offset. The stages are applied together or one after another.
    /// </summary>
    public class ExplodedViewStagedOffsets
    {
        // Variables                                                                                                                
        private Dictionary<string, double[]>[] _stageOffsets;


        // Properties                                                                                                               
        public int StepCount { get { return _stageOffsets.Length; } }


        // Constructors                                                                                                             
        /// <summary>
        /// Creates the staged offsets from the offsets of the moving parts in each stage.
        /// </summary>
        public ExplodedViewStagedOffsets(Dictionary<string, double[]>[] stageOffsets)
        {
            _stageOffsets = stageOffsets;
        }


        // Methods                                                                                                                  
        /// <summary>
        /// Offsets of every part for the scale factor. Sequential stages run one after another
        /// as the scale factor goes from 0 to 1; otherwise all stages are scaled together.
        /// </summary>
        public Dictionary<string, double[]> GetPartOffsets(double scaleFactor, bool sequential)
        {
            Dictionary<string, double[]> partOffsets = new Dictionary<string, double[]>();
            for (int i = 0; i < _stageOffsets.Length; i++)
            {
                double factor = scaleFactor;
                if (sequential)
                {
                    factor = Math.Max(0, Math.Min(1, scaleFactor * _stageOffsets.Length - i));
                }
                foreach (KeyValuePair<string, double[]> entry in _stageOffsets[i])
                {
                    if (!partOffsets.TryGetValue(entry.Key, out double[] offset))
                    {
                        offset = new double[3];
                        partOffsets.Add(entry.Key, offset);
                    }
                    for (int j = 0; j < 3; j++) offset[j] += factor * entry.Value[j];
                }
            }
            return partOffsets;
        }
    }
}
