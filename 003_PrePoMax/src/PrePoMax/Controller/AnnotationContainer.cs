/*
 * Keeps arrow annotations separately for each value of ViewGeometryModelResults, each set in an
 * ordered dictionary whose names compare without case. The add methods build the text and anchor
 * point from the controller's displayed mesh, and in the results view from the current field value
 * too. They pick a free name, store the annotation under the controller's current view and ask the
 * window to redraw that view's annotations. The controller's CurrentView picks the dictionary that
 * most calls use, so switching views switches the set of annotations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using CaeResults;

namespace PrePoMax
{
    // An annotation: a text with an arrow pointing at a point of the displayed mesh
    [Serializable]
    public class ArrowAnnotation
    {
        public string Name;
        public string Text;
        /// <summary>
        /// The x, y, z coordinates the arrow points at: the node coordinates, or the mean of an
        /// element's node coordinates.
        /// </summary>
        public double[] AnchorPoint;
        public string PartName;         // the part the annotated node or element belongs to, or null

        public ArrowAnnotation(string name, string text, double[] anchorPoint, string partName)
        {
            Name = name;
            Text = text;
            AnchorPoint = anchorPoint;
            PartName = partName;
        }
    }

    // The annotations of the three views
    public class AnnotationContainer
    {
        // Variables                                                                                                                
        public const string MeasureAnnotationName = "Measure";
        public const string MinAnnotationName = "Min";
        public const string MaxAnnotationName = "Max";
        //
        private readonly Controller _controller;
        /// <summary>
        /// Clear fills this with a dictionary for every enum value, so indexing it by any view
        /// finds an entry.
        /// </summary>
        private Dictionary<ViewGeometryModelResults, OrderedDictionary<string, ArrowAnnotation>> _annotations;


        // Constructors                                                                                                             
        public AnnotationContainer(Controller controller)
        {
            _controller = controller;
            _annotations = new Dictionary<ViewGeometryModelResults, OrderedDictionary<string, ArrowAnnotation>>();
            // Clear creates the per-view dictionaries; without this call the first lookup by view
            // would throw KeyNotFoundException.
            Clear();
        }


        // Methods                                                                                                                  
        public void Clear()
        {
            // Each view gets a new empty dictionary with case-insensitive keys, so "Node_5" and
            // "node_5" count as the same name.
            foreach (ViewGeometryModelResults view in Enum.GetValues(typeof(ViewGeometryModelResults)))
            {
                _annotations[view] = new OrderedDictionary<string, ArrowAnnotation>("Annotations",
                                                                                   StringComparer.OrdinalIgnoreCase);
            }
        }
        /// <summary>
        /// The names of the current view, in the order they were added.
        /// </summary>
        public string[] GetCurrentAnnotationNames()
        {
            return GetCurrentAnnotations().Keys.ToArray();
        }
        /// <summary>
        /// ToArray returns a copy, so the caller can keep iterating it while annotations are
        /// removed.
        /// </summary>
        public ArrowAnnotation[] GetCurrentAnnotations(ViewGeometryModelResults view)
        {
            return _annotations[view].Values.ToArray();
        }
        public void AddTextAnnotation(string name, string text, double[] anchorPoint)
        {
            string error = NamedClass.CheckNameError(name, null);
            if (error != null) throw new CaeException(error);
            // Text annotations keep the caller's name, so a name already present (case ignored) is
            // an error, while node and element annotations get a numbered suffix instead.
            if (GetCurrentAnnotations().ContainsKey(name))
                throw new CaeException("The annotation " + name + " already exists.");
            //
            Add(new ArrowAnnotation(name, text, anchorPoint, null));
        }
        /// <summary>
        /// The part is the first one in Parts order whose node labels hold the node, so a node
        /// shared by two parts names only the first; null when no part holds it.
        /// </summary>
        public string AddNodeAnnotation(int nodeId)
        {
            FeMesh mesh = _controller.DisplayedMesh;
            FeNode node = mesh.Nodes[nodeId];
            string partName = mesh.Parts.Values.Where(part => part.NodeLabels.Contains(nodeId))
                                               .Select(part => part.Name).FirstOrDefault();
            // G6 keeps six significant digits: 12.3456789 becomes "12.3457".
            string text = "Node id: " + nodeId + Environment.NewLine +
                          "x: " + node.X.ToString("G6") + Environment.NewLine +
                          "y: " + node.Y.ToString("G6") + Environment.NewLine +
                          "z: " + node.Z.ToString("G6");
            // In the results the plotted value too
            FieldData fieldData = _controller.CurrentFieldData;
            // The plotted value is added only in the results view, only after a field has been
            // chosen, and only when the field has the chosen component.
            if (_controller.CurrentView == ViewGeometryModelResults.Results && fieldData != null)
            {
                Field field = _controller.CurrentResult.GetField(fieldData);
                if (field != null && field.ContainsComponent(fieldData.Component))
                    text += Environment.NewLine + fieldData.Name + "." + fieldData.Component + ": " +
                            _controller.CurrentResult.GetNodalValue(fieldData, nodeId).ToString("G6");
            }
            // GetNewName gives "Node_12" first, then "Node_12-2", "Node_12-3" for further
            // annotations of the same node.
            ArrowAnnotation annotation = new ArrowAnnotation(GetNewName("Node_" + nodeId), text,
                                                             new double[] { node.X, node.Y, node.Z }, partName);
            Add(annotation);
            return annotation.Name;
        }
        public string AddElementAnnotation(int elementId)
        {
            FeMesh mesh = _controller.DisplayedMesh;
            FeElement element = mesh.Elements[elementId];
            // The anchor is the center of the element nodes
            double[] center = new double[3];
            // Each coordinate is divided by the node count before summing: a 4-node element with x
            // values 0, 0, 2, 2 gives a center x of 1.
            foreach (int nodeId in element.NodeIds)
            {
                FeNode node = mesh.Nodes[nodeId];
                center[0] += node.X / element.NodeIds.Length;
                center[1] += node.Y / element.NodeIds.Length;
                center[2] += node.Z / element.NodeIds.Length;
            }
            string partName = mesh.Parts.Values.Where(part => part.Labels.Contains(elementId))
                                               .Select(part => part.Name).FirstOrDefault();
            // Type is the runtime class name of the element object; Part is empty when no part
            // holds the element.
            string text = "Element id: " + elementId + Environment.NewLine +
                          "Type: " + element.GetType().Name + Environment.NewLine +
                          "Part: " + partName;
            ArrowAnnotation annotation = new ArrowAnnotation(GetNewName("Element_" + elementId), text, center, partName);
            Add(annotation);
            return annotation.Name;
        }
        public void RemoveCurrentArrowAnnotation(string name)
        {
            // Only the current view's annotations are searched.
            GetCurrentAnnotations().Remove(name);
        }
        // Removes the annotations of the view that point at the parts
        public void RemoveCurrentArrowAnnotationsByParts(string[] partNames, ViewGeometryModelResults view)
        {
            // Part names match without case; annotations with a null PartName, such as text
            // annotations, are always kept.
            HashSet<string> names = new HashSet<string>(partNames, StringComparer.OrdinalIgnoreCase);
            OrderedDictionary<string, ArrowAnnotation> annotations = _annotations[view];
            // Iterates a snapshot array so removing from the dictionary does not change the
            // collection being enumerated.
            foreach (ArrowAnnotation annotation in annotations.Values.ToArray())
            {
                if (annotation.PartName != null && names.Contains(annotation.PartName)) annotations.Remove(annotation.Name);
            }
        }
        private OrderedDictionary<string, ArrowAnnotation> GetCurrentAnnotations()
        {
            return _annotations[_controller.CurrentView];
        }
        private void Add(ArrowAnnotation annotation)
        {
            GetCurrentAnnotations().Add(annotation.Name, annotation);
            // Form is null in a session without a window; otherwise every add redraws all
            // annotations of the current view.
            _controller.Form?.DrawAnnotations(GetCurrentAnnotations(_controller.CurrentView));
        }
        private string GetNewName(string name)
        {
            OrderedDictionary<string, ArrowAnnotation> annotations = GetCurrentAnnotations();
            string newName = name;
            // Suffixes start at 2: "Max", then "Max-2", "Max-3" until a free name is found.
            for (int i = 2; annotations.ContainsKey(newName); i++) newName = name + "-" + i;
            return newName;
        }
    }
}
