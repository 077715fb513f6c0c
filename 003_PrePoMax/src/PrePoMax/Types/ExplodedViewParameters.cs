using System;

namespace PrePoMax
{
    [Serializable]
    public class ExplodedViewParameters
    {
        // Properties                                                                                                               
        public ExplodedViewMethodEnum Method { get; set; }
        public ExplodedViewDirectionEnum Direction { get; set; }
        public double ScaleFactor { get; set; }         // 0 ... 1: how far along the way to the full explosion
        public double Magnification { get; set; }       // the full explosion as a multiple of the assembly size
        public bool Sequential { get; set; }            // Disassembly: parts that touch are pulled apart one after another
        public double Tolerance { get; set; }           // Disassembly: the distance under which parts touch
        public double[] Center { get; set; }            // CenterPoint: the point the parts move away from


        // Constructors                                                                                                             
        public ExplodedViewParameters()
        {
            Method = ExplodedViewMethodEnum.Disassembly;
            Direction = ExplodedViewDirectionEnum.XYZ;
            ScaleFactor = 0.5;
            Magnification = 2;
            Sequential = false;
            Tolerance = 0;
            Center = new double[3];
        }


        // Methods                                                                                                                  
        public ExplodedViewParameters DeepClone()
        {
            ExplodedViewParameters clone = (ExplodedViewParameters)MemberwiseClone();
            clone.Center = Center == null ? null : (double[])Center.Clone();
            return clone;
        }
    }
}
