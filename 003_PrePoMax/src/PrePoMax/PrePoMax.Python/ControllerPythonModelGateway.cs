using System;
using CaeGlobals;
using CaeJob;
using CaeMesh;
using CaeModel;

namespace PrePoMax.Python
{
    // The model side of the Python API on the controller.
    public partial class ControllerPythonModelGateway
    {
        // Variables                                                                                                                
        // The model tree's item types, as pmx.model.tree names them, by the model item type they hold.
        private static readonly Tuple<Type, string>[] _treeItemTypeNames = new Tuple<Type, string>[]
        {
            Tuple.Create(typeof(BasePart), "parts"),
            Tuple.Create(typeof(MeshSetupItem), "mesh_setup_items"),
            Tuple.Create(typeof(FeNodeSet), "node_sets"),
            Tuple.Create(typeof(FeElementSet), "element_sets"),
            Tuple.Create(typeof(FeSurface), "surfaces"),
            Tuple.Create(typeof(FeReferencePoint), "reference_points"),
            Tuple.Create(typeof(CoordinateSystem), "coordinate_systems"),
            Tuple.Create(typeof(Material), "materials"),
            Tuple.Create(typeof(Section), "sections"),
            Tuple.Create(typeof(MaterialOrientation), "material_orientations"),
            Tuple.Create(typeof(Constraint), "constraints"),
            Tuple.Create(typeof(SurfaceInteraction), "surface_interactions"),
            Tuple.Create(typeof(ContactPair), "contact_pairs"),
            Tuple.Create(typeof(Distribution), "distributions"),
            Tuple.Create(typeof(Amplitude), "amplitudes"),
            Tuple.Create(typeof(InitialCondition), "initial_conditions"),
            Tuple.Create(typeof(AnalysisJob), "jobs"),
            Tuple.Create(typeof(HistoryOutput), "history_outputs"),
            Tuple.Create(typeof(FieldOutput), "field_outputs"),
            Tuple.Create(typeof(BoundaryCondition), "boundary_conditions"),
            Tuple.Create(typeof(Load), "loads"),
            Tuple.Create(typeof(DefinedField), "defined_fields"),
        };


        // Static methods                                                                                                           
        public static string GetTreeItemTypeName(Type itemType)
        {
            foreach (Tuple<Type, string> entry in _treeItemTypeNames)
            {
                if (entry.Item1.IsAssignableFrom(itemType)) return entry.Item2;
            }
            throw new NotSupportedException("the model tree has no item type for " + itemType.Name);
        }
    }
}
