// A stand-in for the GmshCommon wrapper of gmsh: P/Invoke onto the C API of Debian's libgmsh
// (gmshc.h of libgmsh-dev), only the functions PrePoMax calls. The work is gmsh's.
// Gmsh.Model.AddDiscreteEntity and Gmsh.Model.Mesh.GetElementQualities. Libgmsh 4.8 has no element quality call: the
// measures of gmsh's AnalyseMeshQuality plugin (minSICN: ICNMeasure, minSIGE: IGEMeasure) are taken from the element data
// view the plugin creates for the elements of their dimension; the geometric measures of the triangles and tetrahedra
// (volume, minEdge, maxEdge, innerRadius, outerRadius and gamma = 2 sqrt(6) r / lmax of a tetrahedron, 2 sqrt(3) r / lmax
// of a triangle) are computed from their corner nodes. minIsotropy, angleShape and the geometric measures of other
// elements are refused.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace GmshCommon
{
    public static partial class Gmsh
    {
        public static partial class Model
        {
            #region Native
            [DllImport(_dllName)]
            private static extern int gmshModelAddDiscreteEntity(int dim, int tag, int[] boundary, nint boundary_n, out int ierr);

            [DllImport(_dllName)]
            private static extern void gmshPluginSetNumber(string name, string option, double value, out int ierr);

            [DllImport(_dllName)]
            private static extern void gmshPluginRun(string name, out int ierr);

            [DllImport(_dllName)]
            private static extern void gmshViewGetTags(out IntPtr tags, out nint tags_n, out int ierr);

            [DllImport(_dllName)]
            private static extern void gmshViewRemove(int tag, out int ierr);

            [DllImport(_dllName)]
            private static extern void gmshViewGetModelData(int tag, int step, out IntPtr dataType, out IntPtr tags, out nint tags_n,
                                                            out IntPtr data, out IntPtr data_n, out nint data_nn, out double time,
                                                            out int numComponents, out int ierr);
            #endregion

            #region Methods
            public static int AddDiscreteEntity(int dim, int tag = -1, int[] boundary = null)
            {
                boundary = boundary ?? new int[0];
                int entityTag = gmshModelAddDiscreteEntity(dim, tag, boundary, boundary.Length, out int ierr);
                Check(ierr);
                return entityTag;
            }
            #endregion

            public static partial class Mesh
            {
                #region Methods
                public static void GetElementQualities(IntPtr[] elementTags, out double[] elementsQuality, string qualityName = "minSICN")
                {
                    GetElements(out int[] elementTypes, out IntPtr[][] typeElementTags, out IntPtr[][] typeNodeTags, -1, -1);
                    Dictionary<long, double> tagQuality = new Dictionary<long, double>();
                    if (qualityName == "minSICN" || qualityName == "minSIGE")
                    {
                        foreach (int dim in elementTypes.Select(GetDimension).Distinct())
                            AddPluginQualities(qualityName == "minSICN" ? "ICNMeasure" : "IGEMeasure", dim, tagQuality);
                    }
                    else
                    {
                        GetNodes(out IntPtr[] nodeTags, out double[] coord, -1, -1, false, false);
                        Dictionary<long, double[]> nodeCoor = new Dictionary<long, double[]>();
                        for (int i = 0; i < nodeTags.Length; i++) nodeCoor[(long)nodeTags[i]] = new[] { coord[3 * i], coord[3 * i + 1], coord[3 * i + 2] };
                        for (int t = 0; t < elementTypes.Length; t++)
                        {
                            // Every element of the whole model is read, so any type other than
                            // 3-node triangles (type 2) and 4-node tetrahedra (type 4) makes this
                            // throw, even when elementTags names none of them. gmsh computes only
                            // the elements it is given.
                            int numOfNodes = elementTypes[t] == 2 ? 3 : elementTypes[t] == 4 ? 4 : 0;
                            if (numOfNodes == 0)
                                throw new Exception("The gmsh stand-in computes the " + qualityName + " quality of triangles and tetrahedra only.");
                            for (int e = 0; e < typeElementTags[t].Length; e++)
                            {
                                double[][] corners = Enumerable.Range(0, numOfNodes)
                                                               .Select(i => nodeCoor[(long)typeNodeTags[t][e * numOfNodes + i]]).ToArray();
                                tagQuality[(long)typeElementTags[t][e]] = GetSimplexQuality(corners, qualityName);
                            }
                        }
                    }
                    elementsQuality = elementTags.Select(tag => tagQuality.TryGetValue((long)tag, out double value) ? value : 0).ToArray();
                }
                // The element data view AnalyseMeshQuality creates for the measure of the elements of the dimension
                private static void AddPluginQualities(string measure, int dim, Dictionary<long, double> tagQuality)
                {
                    gmshViewGetTags(out IntPtr tagsBefore, out nint tagsBeforeLength, out int ierr);
                    Check(ierr);
                    HashSet<int> viewsBefore = new HashSet<int>(TakeInts(tagsBefore, tagsBeforeLength));
                    foreach (string option in new[] { "JacobianDeterminant", "IGEMeasure", "ICNMeasure" })
                    {
                        gmshPluginSetNumber("AnalyseMeshQuality", option, option == measure ? 1 : 0, out ierr);
                        Check(ierr);
                    }
                    gmshPluginSetNumber("AnalyseMeshQuality", "CreateView", 1, out ierr);
                    Check(ierr);
                    gmshPluginSetNumber("AnalyseMeshQuality", "Recompute", 1, out ierr);
                    Check(ierr);
                    gmshPluginSetNumber("AnalyseMeshQuality", "DimensionOfElements", dim, out ierr);
                    Check(ierr);
                    gmshPluginRun("AnalyseMeshQuality", out ierr);
                    Check(ierr);
                    gmshViewGetTags(out IntPtr tagsAfter, out nint tagsAfterLength, out ierr);
                    Check(ierr);
                    foreach (int view in TakeInts(tagsAfter, tagsAfterLength).Where(view => !viewsBefore.Contains(view)))
                    {
                        gmshViewGetModelData(view, 0, out IntPtr dataType, out IntPtr tags, out nint tagsLength, out IntPtr data,
                                             out IntPtr dataLengths, out nint dataCount, out _, out _, out ierr);
                        Check(ierr);
                        TakeString(dataType);
                        IntPtr[] elementTags = TakeSizes(tags, tagsLength);
                        IntPtr[] arrays = TakeSizes(data, dataCount);
                        IntPtr[] lengths = TakeSizes(dataLengths, dataCount);
                        for (int i = 0; i < elementTags.Length; i++) tagQuality[(long)elementTags[i]] = TakeDoubles(arrays[i], (nint)lengths[i])[0];
                        gmshViewRemove(view, out ierr);
                        Check(ierr);
                    }
                }
                private static int GetDimension(int elementType)
                {
                    int dim = 0, order = 0, numNodes = 0, numPrimaryNodes = 0;
                    double[] localNodeCoord = null;
                    GetElementProperties(elementType, ref dim, ref order, ref numNodes, ref localNodeCoord, ref numPrimaryNodes);
                    return dim;
                }
                private static double GetSimplexQuality(double[][] corners, string qualityName)
                {
                    List<double> edges = new List<double>();
                    for (int i = 0; i < corners.Length; i++)
                        for (int j = i + 1; j < corners.Length; j++) edges.Add(Length(Subtract(corners[j], corners[i])));
                    double minEdge = edges.Min();
                    double maxEdge = edges.Max();
                    double size;
                    double innerRadius;
                    double outerRadius;
                    if (corners.Length == 3)
                    {
                        size = Length(Cross(Subtract(corners[1], corners[0]), Subtract(corners[2], corners[0]))) / 2;
                        innerRadius = 2 * size / edges.Sum();
                        outerRadius = edges[0] * edges[1] * edges[2] / (4 * size);
                    }
                    else
                    {
                        double[] a = Subtract(corners[1], corners[0]);
                        double[] b = Subtract(corners[2], corners[0]);
                        double[] c = Subtract(corners[3], corners[0]);
                        size = Math.Abs(Dot(a, Cross(b, c))) / 6;
                        int[][] faces = { new[] { 0, 1, 2 }, new[] { 0, 1, 3 }, new[] { 0, 2, 3 }, new[] { 1, 2, 3 } };
                        double area = faces.Sum(f => Length(Cross(Subtract(corners[f[1]], corners[f[0]]), Subtract(corners[f[2]], corners[f[0]]))) / 2);
                        innerRadius = 3 * size / area;
                        // The circumcentre solves 2 [a b c]^T x = [a.a b.b c.c]
                        double det = 2 * Dot(a, Cross(b, c));
                        double[] x = Add(Add(Scale(Cross(b, c), Dot(a, a)), Scale(Cross(c, a), Dot(b, b))), Scale(Cross(a, b), Dot(c, c)));
                        outerRadius = Length(x) / Math.Abs(det);
                    }
                    switch (qualityName)
                    {
                        case "volume": return size;
                        case "minEdge": return minEdge;
                        case "maxEdge": return maxEdge;
                        case "innerRadius": return innerRadius;
                        case "outerRadius": return outerRadius;
                        case "gamma": return (corners.Length == 3 ? 2 * Math.Sqrt(3) : 2 * Math.Sqrt(6)) * innerRadius / maxEdge;
                        default: throw new Exception("The gmsh stand-in does not compute the " + qualityName + " quality: libgmsh 4.8 has no element quality call.");
                    }
                }
                private static double[] Subtract(double[] a, double[] b) { return new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] }; }
                private static double[] Add(double[] a, double[] b) { return new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] }; }
                private static double[] Scale(double[] a, double s) { return new[] { a[0] * s, a[1] * s, a[2] * s }; }
                private static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
                private static double[] Cross(double[] a, double[] b) { return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] }; }
                private static double Length(double[] a) { return Math.Sqrt(Dot(a, a)); }
                #endregion
            }
        }
    }
}
