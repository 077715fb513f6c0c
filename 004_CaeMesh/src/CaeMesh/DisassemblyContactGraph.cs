using System;
using CaeGlobals;
using System.Collections.Generic;
using System.Text;

namespace CaeMesh {
    /// <summary>
    /// Graph of contact clusters. Nodes are clusters, edges are contact interfaces.
    /// The interface direction is resolved from the geometry normals of the face
    /// pairs forming the contact.
    /// </summary>
    public class DisassemblyContactGraph {
        /// <summary>
        /// Multiplier applied to the diagonal of the mesh bounding box to obtain
        /// the contact tolerance.
        /// </summary>
        public static double DefaultToleranceFactor = 1e-3;
        /// <summary>
        /// Minimum normal coherence of a face for its normal to be trusted as the
        /// contact direction.
        /// </summary>
        public static double MinNormalCoherence = 0.7;
        /// <summary>
        /// Maximum angle (deg) between opposing contact face normals. Opposite
        /// normals must be (anti)parallel up to this angle to be considered a
        /// proper contact.
        /// </summary>
        public static double MaxNormalAngleDeg = 30.0;
        /// <summary>
        /// Faces with fewer cells than this are not accelerated with a grid.
        /// </summary>
        public static int MinGridCellCount = 64;
        /// <summary>
        /// Maximum number of face grids kept while scanning cluster contacts.
        /// </summary>
        public static int MaxCachedGrids = 256;

        private double _tolerance;
        private ExplodedViewCluster[] _clusters;
        private ExplodedViewInterface[] _interfaces;
        // interfaces grouped by the ids of the clusters they touch
        private List<ExplodedViewInterface>[] _interfacesByCluster;

        /// <summary>
        /// Clusters, indexed by cluster id.
        /// </summary>
        public ExplodedViewCluster[] Clusters {
            get { return _clusters; }
        }

        /// <summary>
        /// Contact interfaces between clusters.
        /// </summary>
        public ExplodedViewInterface[] Interfaces {
            get { return _interfaces; }
        }

        private DisassemblyContactGraph(double tolerance, ExplodedViewCluster[] clusters,
                                        ExplodedViewInterface[] interfaces) {
            _tolerance = tolerance;
            _clusters = clusters;
            _interfaces = interfaces;
            // Lists are indexed by cluster id, so every FirstClusterId and SecondClusterId must
            // lie in [0, clusters.Length). Each interface goes into both clusters' lists.
            _interfacesByCluster = new List<ExplodedViewInterface>[_clusters.Length];
            for (int i = 0; i < _interfacesByCluster.Length; i++) {
                _interfacesByCluster[i] = new List<ExplodedViewInterface>();
            }
            foreach (ExplodedViewInterface interf in _interfaces) {
                _interfacesByCluster[interf.FirstClusterId].Add(interf);
                _interfacesByCluster[interf.SecondClusterId].Add(interf);
            }
        }

        /// <summary>
        /// Builds the contact graph from a node/face mesh and the clusters of mutually
        /// connected parts.
        /// </summary>
        public static DisassemblyContactGraph Create(FeMesh mesh, List<List<BasePart>> connectedParts,
                                                     double tolerance) {
            // Null input gives a null graph rather than an exception, so callers must check the
            // result.
            if (mesh == null || connectedParts == null) {
                return null;
            }
            ExplodedViewCluster[] clusters = new ExplodedViewCluster[connectedParts.Count];
            for (int i = 0; i < connectedParts.Count; i++) {
                // The cluster id is set to its index here. The per-cluster lookups and the
                // clusters[...Id] indexing elsewhere depend on this.
                clusters[i] = new ExplodedViewCluster(mesh, connectedParts[i], i, tolerance);
            }
            ExplodedViewInterface[] interfaces = GetAllInterfaces(clusters);
            // Resolve fills in the directions of the interfaces found above, so it must run after
            // GetAllInterfaces and before the graph is handed out.
            DisassemblyDirectionResolver.Resolve(mesh, clusters, interfaces);
            return new DisassemblyContactGraph(tolerance, clusters, interfaces);
        }

        /// <summary>
        /// Default contact tolerance for a mesh, proportional to its size.
        /// </summary>
        public static double GetDefaultTolerance(IEnumerable<BoundingBox> boundingBoxes) {
            BoundingBox meshBox = new BoundingBox();
            foreach (BoundingBox box in boundingBoxes) {
                meshBox.IncludeBox(box);
            }
            double diagonal = meshBox.GetDiagonal();
            // A combined box with no positive diagonal (all boxes are single points, for example)
            // returns the factor itself as an absolute tolerance.
            if (diagonal <= 0) {
                return DefaultToleranceFactor;
            }
            // For example, a diagonal of 200 gives a tolerance of 200 * 1e-3 = 0.2.
            return diagonal * DefaultToleranceFactor;
        }

        /// <summary>
        /// Finds contact interfaces between all pairs of clusters (O(n&#178;) cluster test).
        /// </summary>
        private static ExplodedViewInterface[] GetAllInterfaces(ExplodedViewCluster[] clusters) {
            // One grid cache serves all cluster pairs, so a face tested against several clusters
            // builds its grid only once.
            Dictionary<ExplodedViewFace, ExplodedViewCellGrid> gridByFace = new Dictionary<ExplodedViewFace, ExplodedViewCellGrid>();
            List<ExplodedViewInterface> interfaces = new List<ExplodedViewInterface>();
            for (int i = 0; i < clusters.Length; i++) {
                // Starting at i + 1 tests each unordered pair once. So there is at most one
                // interface per pair, and FirstClusterId < SecondClusterId.
                for (int j = i + 1; j < clusters.Length; j++) {
                    // Tolerance boxes already include the tolerance, so no extra margin is added
                    // here. The same applies to the face and cell tests below.
                    if (clusters[i].ToleranceBoundingBox.Intersects(clusters[j].ToleranceBoundingBox, 0)) {
                        ExplodedViewInterface interf = GetInterface(clusters[i], clusters[j], gridByFace);
                        if (interf != null) {
                            interfaces.Add(interf);
                        }
                    }
                }
            }
            return interfaces.ToArray();
        }

        /// <summary>
        /// Finds the contact faces shared by two clusters and returns the interface
        /// between them, if any.
        /// </summary>
        private static ExplodedViewInterface GetInterface(ExplodedViewCluster firstCluster,
                                                          ExplodedViewCluster secondCluster,
                                                          Dictionary<ExplodedViewFace, ExplodedViewCellGrid> gridByFace) {
            ExplodedViewInterface interf = null;
            // Opposed normals give a negative dot product. At 30 deg, maxCos is -cos(30) ≈ -0.866,
            // and pairs with a dot above it are rejected.
            double maxCos = -Math.Cos(MaxNormalAngleDeg * Math.PI / 180.0);
            foreach (ExplodedViewFace face1 in firstCluster.Faces) {
                foreach (ExplodedViewFace face2 in secondCluster.Faces) {
                    if (!face1.ToleranceBoundingBox.Intersects(face2.ToleranceBoundingBox, 0)) {
                        continue;
                    }
                    // two faces with reliable normals that are not opposed within the
                    // maximum angle are not a contact
                    if (face1.NormalCoherence >= MinNormalCoherence &&
                        face2.NormalCoherence >= MinNormalCoherence &&
                        Vec3D.DotProduct(face1.Normal, face2.Normal) > maxCos) {
                        continue;
                    }
                    if (AreFacesInContact(face1, face2, gridByFace)) {
                        // The interface is created on the first touching face pair, so cluster
                        // pairs with no touching faces return null.
                        if (interf == null) {
                            interf = new ExplodedViewInterface(firstCluster.Id, secondCluster.Id);
                        }
                        interf.AddFacePair(face1, face2);
                    }
                }
            }
            return interf;
        }

        /// <summary>
        /// Checks if any cell of one face intersects any cell of the other face
        /// within the contact tolerance, using a spatial grid to reduce the number
        /// of cell pairs tested.
        /// </summary>
        private static bool AreFacesInContact(ExplodedViewFace firstFace, ExplodedViewFace secondFace,
                                              Dictionary<ExplodedViewFace, ExplodedViewCellGrid> gridByFace) {
            ExplodedViewFace indexedFace, queryFace;
            // The larger face is indexed, so the grid covers more cells and the query loop runs
            // over fewer.
            if (firstFace.CellCount >= secondFace.CellCount) {
                indexedFace = firstFace;
                queryFace = secondFace;
            }
            else {
                indexedFace = secondFace;
                queryFace = firstFace;
            }
            BoundingBox[] indexBoxes = indexedFace.CellToleranceBoundingBoxes;
            BoundingBox[] queryBoxes = queryFace.CellToleranceBoundingBoxes;
            // The threshold is checked on the larger face. Below it, both faces have fewer than 64
            // cells, so there are at most 63 * 63 box tests.
            if (indexBoxes.Length < MinGridCellCount) {
                // small faces: brute force without grid
                for (int q = 0; q < queryBoxes.Length; q++) {
                    for (int i = 0; i < indexBoxes.Length; i++) {
                        if (queryBoxes[q].Intersects(indexBoxes[i], 0)) {
                            return true;
                        }
                    }
                }
                return false;
            }
            ExplodedViewCellGrid grid;
            if (!gridByFace.TryGetValue(indexedFace, out grid)) {
                // The whole cache is dropped when full, which caps memory. Any grid needed later
                // is rebuilt on demand.
                if (gridByFace.Count >= MaxCachedGrids) {
                    gridByFace.Clear();
                }
                grid = new ExplodedViewCellGrid(indexBoxes);
                // The key is the face object, so the grid is reused whenever this face is again
                // the larger one of a pair.
                gridByFace.Add(indexedFace, grid);
            }
            for (int i = 0; i < queryBoxes.Length; i++) {
                if (grid.Intersects(queryBoxes[i])) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Interfaces of a cluster, with direction resolved where possible.
        /// </summary>
        public List<ExplodedViewInterface> GetInterfaces(int clusterId) {
            // This is the graph's own list, not a copy. An id outside the cluster range throws.
            return _interfacesByCluster[clusterId];
        }

        /// <summary>
        /// Interface between two clusters, if any.
        /// </summary>
        public ExplodedViewInterface GetInterface(int clusterId, int otherClusterId) {
            // This is a linear scan over the cluster's interfaces. Its length is the cluster's
            // degree.
            foreach (ExplodedViewInterface interf in _interfacesByCluster[clusterId]) {
                if (interf.GetOtherClusterId(clusterId) == otherClusterId) {
                    return interf;
                }
            }
            return null;
        }

        /// <summary>
        /// Number of clusters touched by a cluster, i.e. degree in the graph.
        /// </summary>
        public int GetDegree(int clusterId) {
            // Each cluster pair has at most one interface, so the list length is the number of
            // distinct neighbours.
            return _interfacesByCluster[clusterId].Count;
        }

        private string GetInterfaceKind(ExplodedViewInterface contactInterface) {
            // Axial mount is checked first. A shaft id on a non-axial interface means the
            // direction was inherited from a shared shaft.
            if (contactInterface.IsAxialMount) {
                return "axial through " + _clusters[contactInterface.ShaftClusterId].GetName();
            }
            if (contactInterface.IsAxialDirection) {
                return "axial, no shaft";
            }
            // A shaft id of -1 means no shaft was assigned.
            if (contactInterface.ShaftClusterId >= 0) {
                return "planar, along " + _clusters[contactInterface.ShaftClusterId].GetName();
            }
            return "planar";
        }

        /// <summary>
        /// Textual summary of the graph, for quick inspection.
        /// </summary>
        public string GetSummary() {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Disassembly contact graph");
            // Number formatting follows the current culture.
            sb.AppendLine("Tolerance: " + _tolerance.ToString());
            sb.AppendLine("Clusters: " + _clusters.Length.ToString());
            sb.AppendLine("Interfaces: " + _interfaces.Length.ToString());
            foreach (ExplodedViewCluster cluster in _clusters) {
                sb.AppendLine("  [" + cluster.Id.ToString() + "] " + cluster.GetName()
                              + "  faces: " + cluster.Faces.Length.ToString()
                              + "  degree: " + GetDegree(cluster.Id).ToString()
                              + "  volume: " + cluster.Volume.ToString("G4"));
            }
            foreach (ExplodedViewInterface interf in _interfaces) {
                string directionText;
                if (interf.HasDirection) {
                    directionText = "  direction: (" + string.Join(", ", interf.Direction.CoorRounded(3))
                                    + ")  " + GetInterfaceKind(interf)
                                    + "  confidence: " + interf.DirectionConfidence.ToString("G3");
                }
                else {
                    directionText = "  direction: undetermined";
                }
                sb.AppendLine("  " + _clusters[interf.FirstClusterId].GetName()
                              + " - " + _clusters[interf.SecondClusterId].GetName()
                              + "  faces: " + interf.FirstFaces.Count.ToString()
                              + "/" + interf.SecondFaces.Count.ToString()
                              + "  area: " + interf.Area.ToString("G4")
                              + directionText);
            }
            return sb.ToString();
        }
    }
}
