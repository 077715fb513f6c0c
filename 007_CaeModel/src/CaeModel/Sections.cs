/*
 * Holds the sections that give a region of the model a material together with a thickness, an
 * offset, layers or a mass. Each section is a named class bound to one region by name and type
 * through its base class. Numbers are wrapped in EquationContainer objects made by
 * EquationValues.Create, so each value starts as a plain number and can later take an equation.
 * Section holds the material, thickness and 2D flag. Shell and membrane sections add an offset.
 * The composite shell and the mass sections pass a null material and a zero thickness to the base
 * constructor: the composite shell uses its layers instead, and the mass sections hold a mass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;

namespace CaeModel
{
    /// <summary>
    /// The base of every section here; its constructor hands the region name and type to
    /// MultiRegionNamedClass and wraps the thickness number in a container.
    /// </summary>
    [Serializable]
    public abstract class Section : MultiRegionNamedClass
    {
        // Variables                                                                                                                
        protected string _materialName;
        /// <summary>
        /// A container rather than a double, so the thickness may be an equation; it starts at the
        /// number given to the constructor.
        /// </summary>
        protected EquationContainer _thickness;
        /// <summary>
        /// Set only by the constructor, since the property has no setter, so a section cannot later
        /// switch between 2D and 3D.
        /// </summary>
        protected bool _twoD;


        // Properties                                                                                                               
        public string MaterialName { get { return _materialName; } set { _materialName = value; } }
        /// <summary>
        /// The setter swaps the container object itself, so a container read before the swap is no
        /// longer the one the section holds.
        /// </summary>
        public EquationContainer Thickness { get { return _thickness; } set { _thickness = value; } }
        public bool TwoD { get { return _twoD; } }


        // Constructors                                                                                                             
        public Section(string name, string materialName, string regionName, RegionTypeEnum regionType, double thickness,
                       bool twoD)
            : base(name, regionName, regionType)
        {
            _materialName = materialName;
            // Mass and composite shell sections reach this line with 0, so their thickness
            // container holds zero.
            _thickness = EquationValues.Create(thickness);
            _twoD = twoD;
        }
    }

    /// <summary>
    /// Adds nothing to Section; only its type sets it apart from the other sections.
    /// </summary>
    [Serializable]
    public class SolidSection : Section
    {
        // Constructors                                                                                                             
        public SolidSection(string name, string materialName, string regionName, RegionTypeEnum regionType,
                            double thickness, bool twoD)
            : base(name, materialName, regionName, regionType, thickness, twoD)
        {
        }
    }

    /// <summary>
    /// A Section with an offset; CompositeShellSection derives from it and so inherits the offset.
    /// </summary>
    [Serializable]
    public class ShellSection : Section
    {
        // Variables                                                                                                                
        protected EquationContainer _offset;


        // Properties                                                                                                               
        public EquationContainer Offset { get { return _offset; } set { _offset = value; } }


        // Constructors                                                                                                             
        public ShellSection(string name, string materialName, string regionName, RegionTypeEnum regionType,
                            double thickness, bool twoD)
            : base(name, materialName, regionName, regionType, thickness, twoD)
        {
            // The offset is not a constructor argument; it always starts at 0 and is changed
            // through the property.
            _offset = EquationValues.Create(0);
        }
    }

    /// <summary>
    /// Has the same offset as ShellSection but does not derive from it, so a type test for
    /// ShellSection does not match a membrane.
    /// </summary>
    [Serializable]
    public class MembraneSection : Section
    {
        // Variables                                                                                                                
        protected EquationContainer _offset;


        // Properties                                                                                                               
        public EquationContainer Offset { get { return _offset; } set { _offset = value; } }


        // Constructors                                                                                                             
        public MembraneSection(string name, string materialName, string regionName, RegionTypeEnum regionType,
                               double thickness, bool twoD)
            : base(name, materialName, regionName, regionType, thickness, twoD)
        {
            _offset = EquationValues.Create(0);
        }
    }

    /// <summary>
    /// One layer of a composite shell with its own material, thickness and angle; it is neither
    /// named nor bound to a region.
    /// </summary>
    [Serializable]
    public class CompositeLayer
    {
        // Variables                                                                                                                
        private string _materialName;
        private EquationContainer _thickness;
        private EquationContainer _angle;


        // Properties                                                                                                               
        public string MaterialName { get { return _materialName; } set { _materialName = value; } }
        /// <summary>
        /// Replacing the container, as with Section.Thickness, drops the one held before.
        /// </summary>
        public EquationContainer Thickness { get { return _thickness; } set { _thickness = value; } }
        public EquationContainer Angle { get { return _angle; } set { _angle = value; } }


        // Constructors                                                                                                             
        public CompositeLayer(string materialName, double thickness, double angle)
        {
            _materialName = materialName;
            _thickness = EquationValues.Create(thickness);
            // The angle is wrapped in a container the same way as the thickness, so it can also
            // take an equation.
            _angle = EquationValues.Create(angle);
        }
    }

    /// <summary>
    /// A shell section of layers; each layer names its material, so the section names none.
    /// </summary>
    [Serializable]
    public class CompositeShellSection : ShellSection
    {
        // Variables                                                                                                                
        private List<CompositeLayer> _layers;
        /// <summary>
        /// False after construction; when set, the layers count twice in the total thickness and
        /// are mirrored by GetAllLayers.
        /// </summary>
        private bool _symmetric;


        // Properties                                                                                                               
        public List<CompositeLayer> Layers { get { return _layers; } set { _layers = value; } }
        public bool Symmetric { get { return _symmetric; } set { _symmetric = value; } }


        // Constructors                                                                                                             
        public CompositeShellSection(string name, string regionName, RegionTypeEnum regionType,
                                     List<CompositeLayer> layers, bool twoD)
            : base(name, null, regionName, regionType, 0, twoD)
        {
            // The list passed in is stored as is, not copied, so later changes to the caller's
            // list show up in the section.
            _layers = layers;
            _symmetric = false;
        }


        // Methods                                                                                                                  
        /// <summary>
        /// The sum of the layer thicknesses; a symmetric section holds its layers twice.
        /// </summary>
        public double GetTotalThickness()
        {
            double thickness = 0;
            // Reads each layer's current value, so a thickness given by an equation is evaluated
            // at this call.
            foreach (CompositeLayer layer in _layers) thickness += layer.Thickness.Value;
            // For example, layers of 0.5 and 0.25 give 0.75, and 1.5 when symmetric.
            if (_symmetric) thickness *= 2;
            return thickness;
        }
        /// <summary>
        /// The layers from the first; a symmetric section has them again after, in reverse order.
        /// </summary>
        public List<CompositeLayer> GetAllLayers()
        {
            // ToList copies the list, so appending the mirror below leaves _layers unchanged; the
            // layer objects themselves are shared, not copied.
            List<CompositeLayer> layers = _layers.ToList();
            // AsEnumerable makes Reverse the LINQ one that yields a new sequence, not
            // List.Reverse, which would reverse _layers in place and return nothing. For layers A,
            // B and C the result is A, B, C, C, B, A.
            if (_symmetric) layers.AddRange(_layers.AsEnumerable().Reverse());
            return layers;
        }
    }

    /// <summary>
    /// Base of the mass sections; it passes no material and a zero thickness, so only the mass
    /// carries a value.
    /// </summary>
    [Serializable]
    public abstract class MassSection : Section
    {
        // Variables                                                                                                                
        protected EquationContainer _mass;


        // Properties                                                                                                               
        public EquationContainer Mass { get { return _mass; } set { _mass = value; } }


        // Constructors                                                                                                             
        public MassSection(string name, string regionName, RegionTypeEnum regionType, double mass, bool twoD)
            : base(name, null, regionName, regionType, 0, twoD)
        {
            // The mass is wrapped in a container like the thickness, so it can take an equation.
            _mass = EquationValues.Create(mass);
        }
    }

    /// <summary>
    /// A mass at each node of the region.
    /// </summary>
    [Serializable]
    public class PointMassSection : MassSection
    {
        // Constructors                                                                                                             
        public PointMassSection(string name, string regionName, RegionTypeEnum regionType, double mass, bool twoD)
            : base(name, regionName, regionType, mass, twoD)
        {
        }
    }

    /// <summary>
    /// A mass per unit area of the surface region.
    /// </summary>
    [Serializable]
    public class DistributedMassSection : MassSection
    {
        // Constructors                                                                                                             
        public DistributedMassSection(string name, string regionName, RegionTypeEnum regionType, double mass,
                                      bool twoD)
            : base(name, regionName, regionType, mass, twoD)
        {
        }
    }
}
