using System;
using System.Drawing;

namespace vtkControl
{
    // The nodes of an actor: their coordinates, for oriented symbols a direction per node and, for a result plot, the
    // plotted value per node
    public class vtkMaxNodesData
    {
        public double[][] Coor;
        public double[][] Normals;
        public float[] Values;
    }

    // The geometry of an actor: its nodes and the cells (polygons or lines) over the node indices
    public class vtkMaxActorGeometryData
    {
        public vtkMaxNodesData Nodes;
        public int[][] Cells;

        public vtkMaxActorGeometryData()
        {
            Nodes = new vtkMaxNodesData();
        }
    }

    // What the viewport needs to draw one actor
    public class vtkMaxActorData
    {
        // Properties                                                                                                               
        public string Name { get; set; }
        public Color Color { get; set; }
        public bool UseSecondaryHighlightColor { get; set; }
        public vtkRendererLayer Layer { get; set; }
        public int NodeSize { get; set; }
        public bool Pickable { get; set; }
        public bool KeepOwnColor { get; set; }
        public bool SmoothShaded { get; set; }
        public double Ambient { get; set; }
        public double Diffuse { get; set; }
        public vtkMaxActorGeometryData Geometry { get; set; }
        // The range of the legend the values are colored in, its number of colors and the nodes of the min/max marks
        // (-1 for none)
        public float MinValue { get; set; }
        public float MaxValue { get; set; }
        public int NumberOfColors { get; set; }
        public int MinNodeIndex { get; set; }
        public int MaxNodeIndex { get; set; }


        // Constructors                                                                                                             
        public vtkMaxActorData()
        {
            Name = null;
            Color = Color.Gray;
            Layer = vtkRendererLayer.Base;
            NodeSize = 1;
            Pickable = true;
            Geometry = new vtkMaxActorGeometryData();
            NumberOfColors = 9;
            MinNodeIndex = -1;
            MaxNodeIndex = -1;
        }
    }
}
