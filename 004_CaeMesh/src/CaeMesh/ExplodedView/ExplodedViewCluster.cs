/*
 * Builds a cluster from a list of parts. For each part with visualization face data, it creates an
 * ExplodedViewFace for every non-empty face and grows the tolerance box from them. It then walks
 * the part's visualization cells to grow the plain bounding box and sum the enclosed volume. The
 * center is the middle of the plain bounding box, not a volume centroid.
 */
using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeMesh
{
    /// <summary>
    /// A group of mutually connected parts that moves as one in the exploded view: the faces of
    /// its parts, its bounding boxes, center and enclosed volume.
    /// </summary>
    public class ExplodedViewCluster
    {
        // Variables                                                                                                                
        private int _id;
        private BasePart[] _parts;
        private ExplodedViewFace[] _faces;
        private BoundingBox _boundingBox;
        private BoundingBox _toleranceBoundingBox;
        private double[] _center;
        private double _volume;


        // Properties                                                                                                               
        public int Id { get { return _id; } }
        public BasePart[] Parts { get { return _parts; } }
        public ExplodedViewFace[] Faces { get { return _faces; } }
        public BoundingBox BoundingBox { get { return _boundingBox; } }
        public BoundingBox ToleranceBoundingBox { get { return _toleranceBoundingBox; } }
        public double[] Center { get { return _center; } }
        /// <summary>
        /// The volume enclosed by the faces of the cluster parts.
        /// </summary>
        public double Volume { get { return _volume; } }


        // Constructors                                                                                                             
        public ExplodedViewCluster(FeMesh mesh, List<BasePart> parts, int id, double tolerance)
        {
            _id = id;
            _parts = parts.ToArray();
            //
            List<ExplodedViewFace> faces = new List<ExplodedViewFace>();
            _boundingBox = new BoundingBox();
            _toleranceBoundingBox = new BoundingBox();
            _volume = 0;
            foreach (BasePart part in _parts)
            {
                VisualizationData visualization = part.Visualization;
                // A skipped part adds no faces, no bounds and no volume, because the cell loop
                // below is also skipped.
                if (visualization == null || visualization.CellIdsByFace == null) continue;
                //
                for (int i = 0; i < visualization.CellIdsByFace.Length; i++)
                {
                    // Null or empty face lists are skipped, so the index i passed on stays the
                    // face's index in CellIdsByFace.
                    if (visualization.CellIdsByFace[i] == null || visualization.CellIdsByFace[i].Length == 0) continue;
                    ExplodedViewFace face = new ExplodedViewFace(mesh, part, i, tolerance);
                    faces.Add(face);
                    _toleranceBoundingBox.IncludeBox(face.ToleranceBoundingBox);
                }
                // Volume by the divergence theorem over the closed surface of the part
                double partVolume = 0;
                // The plain box comes from cell node coordinates without the tolerance; the
                // tolerance box comes only from the inflated face boxes.
                foreach (int[] cell in visualization.Cells)
                {
                    double[] a = mesh.Nodes[cell[0]].Coor;
                    _boundingBox.IncludeCoor(a);
                    // Fan triangulation from the first node: a cell (a, b, c, d) gives the
                    // triangles (a, b, c) and (a, c, d).
                    for (int j = 1; j < cell.Length - 1; j++)
                    {
                        double[] b = mesh.Nodes[cell[j]].Coor;
                        double[] c = mesh.Nodes[cell[j + 1]].Coor;
                        _boundingBox.IncludeCoor(b);
                        _boundingBox.IncludeCoor(c);
                        // The signed volume of the tetrahedron spanned by the origin and the
                        // triangle, a·(b×c)/6. For a = (1,0,0), b = (0,1,0), c = (0,0,1) this is
                        // 1/6. Over a closed surface, the origin terms cancel.
                        partVolume += (a[0] * (b[1] * c[2] - b[2] * c[1]) -
                                       a[1] * (b[0] * c[2] - b[2] * c[0]) +
                                       a[2] * (b[0] * c[1] - b[1] * c[0])) / 6.0;
                    }
                }
                // The absolute value is taken per part, so cells wound inward still give a
                // positive volume and parts cannot cancel each other.
                _volume += Math.Abs(partVolume);
            }
            _faces = faces.ToArray();
            _center = new double[] { 0.5 * (_boundingBox.MinX + _boundingBox.MaxX),
                                     0.5 * (_boundingBox.MinY + _boundingBox.MaxY),
                                     0.5 * (_boundingBox.MinZ + _boundingBox.MaxZ) };
        }


        // Methods                                                                                                                  
        public string GetName()
        {
            // For example: no parts gives "Cluster 3", one part gives its name, and three parts
            // give "Part-1 (+2)".
            if (_parts.Length == 0) return "Cluster " + _id.ToString();
            if (_parts.Length == 1) return _parts[0].Name;
            return _parts[0].Name + " (+" + (_parts.Length - 1).ToString() + ")";
        }
    }
}
