/*
 * Builds the model tree from three roots, Geometry, FE Model and Results, in that order.
 * ModelTree_AfterSelect casts the index of a node's root to ViewGeometryModelResults, so the
 * position of each root decides its view. Each item type gets a node that AddItemTypeNodes fills
 * from the controller's layout for the view key and item type. AddLayoutNodes then walks that
 * layout recursively, turning groups into nested nodes and items into leaves, and greys the parts
 * hidden in their mesh. Steps get a node each with their own item types. The Results root is
 * filled only when there is a current result. Its history fields carry their HistoryResultField in
 * Tag, which is what the selection handler plots.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CaeGlobals;
using CaeMesh;
using CaeResults;

namespace PrePoMax
{
    // The model tree: the items of each view by kind, in the groups of their layout; the steps hold their own
    // items, and the results their field and history outputs
    public partial class FrmMain
    {
        // Variables                                                                                                                
        // The item types of the tree layouts and the names the tree shows
        private static readonly string[][] GeometryItemTypes = new string[][]
        {
            new string[] { "parts", "Parts" }, new string[] { "mesh_setup_items", "Mesh Setup" }
        };
        /// <summary>
        /// The FE Model node lists these in this order, before Steps and Analyses.
        /// </summary>
        private static readonly string[][] ModelItemTypes = new string[][]
        {
            new string[] { "parts", "Parts" }, new string[] { "node_sets", "Node Sets" },
            new string[] { "element_sets", "Element Sets" }, new string[] { "surfaces", "Surfaces" },
            new string[] { "reference_points", "Reference Points" }, new string[] { "coordinate_systems", "Coordinate Systems" },
            new string[] { "materials", "Materials" }, new string[] { "sections", "Sections" },
            new string[] { "material_orientations", "Material Orientations" }, new string[] { "constraints", "Constraints" },
            new string[] { "surface_interactions", "Surface Interactions" }, new string[] { "contact_pairs", "Contact Pairs" },
            new string[] { "distributions", "Distributions" }, new string[] { "amplitudes", "Amplitudes" },
            new string[] { "initial_conditions", "Initial Conditions" }
        };
        /// <summary>
        /// These are asked for once per step, and the step name goes to GetTreeLayout so that each
        /// step gets its own layouts.
        /// </summary>
        private static readonly string[][] StepItemTypes = new string[][]
        {
            new string[] { "history_outputs", "History Outputs" }, new string[] { "field_outputs", "Field Outputs" },
            new string[] { "boundary_conditions", "BCs" }, new string[] { "loads", "Loads" },
            new string[] { "defined_fields", "Defined Fields" }
        };
        /// <summary>
        /// This is added to FE Model after Steps, so Analyses is its last child.
        /// </summary>
        private static readonly string[][] JobItemTypes = new string[][] { new string[] { "jobs", "Analyses" } };
        /// <summary>
        /// Asked under the "results" view key; of these, only parts are matched against the result
        /// mesh for greying.
        /// </summary>
        private static readonly string[][] ResultItemTypes = new string[][]
        {
            new string[] { "parts", "Parts" }, new string[] { "node_sets", "Node Sets" },
            new string[] { "element_sets", "Element Sets" }, new string[] { "surfaces", "Surfaces" },
            new string[] { "reference_points", "Reference Points" }, new string[] { "coordinate_systems", "Coordinate Systems" }
        };


        #region Model tree  ########################################################################################################

        /// <summary>
        /// The roots must stay in this order: Geometry at index 0, FE Model at 1 and Results at 2
        /// are the values cast to the current view on selection.
        /// </summary>
        private void AddTreeNodes()
        {
            AddItemTypeNodes(_modelTree.Nodes.Add("Geometry"), "geometry", GeometryItemTypes, null);
            //
            TreeNode model = _modelTree.Nodes.Add("FE Model");
            AddItemTypeNodes(model, "femodel", ModelItemTypes, null);
            // Steps holds a node per step name, each filled with that step's item types.
            TreeNode steps = model.Nodes.Add("Steps");
            foreach (string stepName in _controller.Model.StepCollection.GetStepNames())
                AddItemTypeNodes(steps.Nodes.Add(stepName), "femodel", StepItemTypes, stepName);
            AddItemTypeNodes(model, "femodel", JobItemTypes, null);
            //
            TreeNode results = _modelTree.Nodes.Add("Results");
            FeResults currentResult = _controller.CurrentResult;
            // Without a current result the Results root stays empty. Returning here also means
            // AddItemTypeNodes never reads CurrentResult.Mesh for the "results" view while there
            // is no result.
            if (currentResult == null) return;
            AddItemTypeNodes(results, "results", ResultItemTypes, null);
            TreeNode fieldOutputs = results.Nodes.Add("Field Outputs");
            // Field output nodes carry no Tag, so selecting one hides the XY plot rather than
            // plotting.
            foreach (string fieldName in currentResult.GetAllFieldNames()) fieldOutputs.Nodes.Add(fieldName);
            // A history output is a field of a history set
            TreeNode historyOutputs = results.Nodes.Add("History Outputs");
            foreach (HistoryResultSet set in currentResult.GetHistory().Sets.Values)
            {
                TreeNode setNode = historyOutputs.Nodes.Add(set.Name);
                // The Tag holds the field itself, so the selection handler can plot it without
                // looking it up by name.
                foreach (HistoryResultField field in set.Fields.Values) setNode.Nodes.Add(field.Name).Tag = field;
            }
        }
        // A node for each item type with the items and groups of its layout
        private void AddItemTypeNodes(TreeNode parent, string view, string[][] itemTypes, string stepName)
        {
            foreach (string[] itemType in itemTypes)
            {
                TreeNode node = parent.Nodes.Add(itemType[1]);
                // A null layout leaves the item-type node in the tree but without children.
                IOrderedDictionaryItemLayout<string> layout = _controller.GetTreeLayout(view, itemType[0], stepName);
                if (layout == null) continue;
                // A mesh is chosen only for "parts": "geometry" uses Model.Geometry, "femodel"
                // uses Model.Mesh, and any other view uses the current result's mesh. For other
                // item types it is null and nothing is greyed.
                FeMesh mesh = itemType[0] != "parts" ? null : view == "geometry" ? _controller.Model.Geometry :
                              view == "femodel" ? _controller.Model.Mesh : _controller.CurrentResult.Mesh;
                // The nodes come from a snapshot of the layout.
                AddLayoutNodes(node.Nodes, layout.GetItemLayoutSnapshot().Nodes, mesh);
            }
        }
        private void AddLayoutNodes(TreeNodeCollection nodes, IList<OrderedDictionaryItemNode<string>> layoutNodes, FeMesh mesh)
        {
            foreach (OrderedDictionaryItemNode<string> layoutNode in layoutNodes)
            {
                // A group becomes a node named after the group, with its children added beneath it
                // by the same method; group nodes are never greyed.
                if (layoutNode.IsGroup)
                {
                    AddLayoutNodes(nodes.Add(layoutNode.Name).Nodes, layoutNode.Children, mesh);
                    continue;
                }
                // An item's node text is its key.
                TreeNode node = nodes.Add(layoutNode.Key);
                // Only a key that names a part of the mesh whose Visible is false turns grey; keys
                // not found among the parts keep the default colour.
                if (mesh != null && mesh.Parts.TryGetValue(layoutNode.Key, out BasePart part) && !part.Visible)
                    node.ForeColor = Color.Gray;
            }
        }

        #endregion  ################################################################################################################
    }
}
