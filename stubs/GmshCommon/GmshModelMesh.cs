// A stand-in for the GmshCommon wrapper of gmsh: P/Invoke onto the C API of Debian's libgmsh
// (gmshc.h of libgmsh-dev), only the functions PrePoMax calls. The work is gmsh's.
// Gmsh.Model.Mesh: the nodes and elements of the entities. Node and element tags are size_t, held
// in IntPtr (nint).
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace GmshCommon
{
    public static partial class Gmsh
    {
        public static partial class Model
        {
            public static partial class Mesh
            {
                #region Native
                [DllImport(_dllName)]
                private static extern void gmshModelMeshGenerate(int dim, out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelMeshSetTransfiniteAutomatic(int[] dimTags, nint dimTags_n, double cornerAngle,
                                                                                int recombine, out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelMeshSetTransfiniteCurve(int tag, int numNodes, string meshType, double coef,
                                                                            out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelMeshSetTransfiniteSurface(int tag, string arrangement, int[] cornerTags,
                                                                              nint cornerTags_n, out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelMeshSetTransfiniteVolume(int tag, int[] cornerTags, nint cornerTags_n,
                                                                             out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelMeshSetRecombine(int dim, int tag, out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelMeshClear(int[] dimTags, nint dimTags_n, out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelMeshGetNodes(out IntPtr nodeTags, out nint nodeTags_n,
                                                                 out IntPtr coord, out nint coord_n,
                                                                 out IntPtr parametricCoord, out nint parametricCoord_n,
                                                                 int dim, int tag, int includeBoundary,
                                                                 int returnParametricCoord, out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelMeshSetNode(IntPtr nodeTag, double[] coord, nint coord_n,
                                                                double[] parametricCoord, nint parametricCoord_n,
                                                                out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelMeshAddNodes(int dim, int tag, IntPtr[] nodeTags, nint nodeTags_n,
                                                                 double[] coord, nint coord_n,
                                                                 double[] parametricCoord, nint parametricCoord_n,
                                                                 out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelMeshGetElements(out IntPtr elementTypes, out nint elementTypes_n,
                                                                    out IntPtr elementTags, out IntPtr elementTags_n,
                                                                    out nint elementTags_nn,
                                                                    out IntPtr nodeTags, out IntPtr nodeTags_n,
                                                                    out nint nodeTags_nn,
                                                                    int dim, int tag, out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelMeshGetElementProperties(int elementType, out IntPtr elementName,
                                                                             out int dim, out int order, out int numNodes,
                                                                             out IntPtr localNodeCoord,
                                                                             out nint localNodeCoord_n,
                                                                             out int numPrimaryNodes, out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelMeshAddElements(int dim, int tag, int[] elementTypes, nint elementTypes_n,
                                                                    IntPtr[] elementTags, IntPtr[] elementTags_n,
                                                                    nint elementTags_nn,
                                                                    IntPtr[] nodeTags, IntPtr[] nodeTags_n,
                                                                    nint nodeTags_nn, out int ierr);
                #endregion

                #region Methods
                public static void Generate(int dim)
                {
                    gmshModelMeshGenerate(dim, out int ierr);
                    Check(ierr);
                }

                public static void SetTransfiniteAutomatic(Tuple<int, int>[] dimTags = null, double cornerAngle = 2.35,
                                                           bool recombine = true)
                {
                    int[] values = ToDimTags(dimTags ?? new Tuple<int, int>[0]);
                    gmshModelMeshSetTransfiniteAutomatic(values, values.Length, cornerAngle, recombine ? 1 : 0, out int ierr);
                    Check(ierr);
                }

                public static void SetTransfiniteCurve(int tag, int numNodes, string meshType = "Progression", double coef = 1.0)
                {
                    gmshModelMeshSetTransfiniteCurve(tag, numNodes, meshType, coef, out int ierr);
                    Check(ierr);
                }

                public static void SetTransfiniteSurface(int tag, string arrangement = "Left", int[] cornerTags = null)
                {
                    cornerTags = cornerTags ?? new int[0];
                    gmshModelMeshSetTransfiniteSurface(tag, arrangement, cornerTags, cornerTags.Length, out int ierr);
                    Check(ierr);
                }

                public static void SetTransfiniteVolume(int tag, int[] cornerTags = null)
                {
                    cornerTags = cornerTags ?? new int[0];
                    gmshModelMeshSetTransfiniteVolume(tag, cornerTags, cornerTags.Length, out int ierr);
                    Check(ierr);
                }

                public static void SetRecombine(int dim, int tag)
                {
                    gmshModelMeshSetRecombine(dim, tag, out int ierr);
                    Check(ierr);
                }

                public static void Clear(Tuple<int, int>[] dimTags)
                {
                    int[] values = ToDimTags(dimTags);
                    gmshModelMeshClear(values, values.Length, out int ierr);
                    Check(ierr);
                }

                public static void GetNodes(out IntPtr[] nodeTags, out double[] coord, int dim, int tag,
                                            bool includeBoundary = false, bool returnParamCoord = true)
                {
                    // Gmsh returns the nodes' parametric coordinates as well, and they are asked
                    // for by default; this overload drops them, so the caller gets only the tags
                    // and the x, y, z coordinates.
                    GetNodes(out nodeTags, out coord, out _, dim, tag, includeBoundary, returnParamCoord);
                }

                private static void GetNodes(out IntPtr[] nodeTags, out double[] coord, out double[] parametricCoord,
                                             int dim, int tag, bool includeBoundary, bool returnParamCoord)
                {
                    gmshModelMeshGetNodes(out IntPtr tags, out nint tagsLength, out IntPtr coordinates, out nint coordLength,
                                          out IntPtr parameters, out nint parametersLength, dim, tag,
                                          includeBoundary ? 1 : 0, returnParamCoord ? 1 : 0, out int ierr);
                    Check(ierr);
                    nodeTags = TakeSizes(tags, tagsLength);
                    coord = TakeDoubles(coordinates, coordLength);
                    parametricCoord = TakeDoubles(parameters, parametersLength);
                }

                // Libgmsh 4.8 has no maximum tag call: the maximum of all the nodes' tags.
                public static void GetMaxNodeTag(out IntPtr maxTag)
                {
                    GetNodes(out IntPtr[] nodeTags, out _, out _, -1, -1, false, false);
                    maxTag = nodeTags.Length == 0 ? IntPtr.Zero : (IntPtr)nodeTags.Max(nodeTag => (long)nodeTag);
                }

                public static void SetNode(IntPtr nodeTag, double[] coord, double[] parametricCoord)
                {
                    gmshModelMeshSetNode(nodeTag, coord, coord.Length, parametricCoord, parametricCoord.Length, out int ierr);
                    Check(ierr);
                }

                public static void AddNodes(int dim, int tag, IntPtr[] nodeTags, double[] coord, double[] parametricCoord = null)
                {
                    parametricCoord = parametricCoord ?? new double[0];
                    gmshModelMeshAddNodes(dim, tag, nodeTags, nodeTags.Length, coord, coord.Length,
                                          parametricCoord, parametricCoord.Length, out int ierr);
                    Check(ierr);
                }

                public static void GetElements(out int[] elementTypes, out IntPtr[][] elementTags, out IntPtr[][] nodeTags,
                                               int dim, int tag)
                {
                    gmshModelMeshGetElements(out IntPtr types, out nint typesLength,
                                             out IntPtr tags, out IntPtr tagsLengths, out nint tagsCount,
                                             out IntPtr nodes, out IntPtr nodesLengths, out nint nodesCount,
                                             dim, tag, out int ierr);
                    Check(ierr);
                    elementTypes = TakeInts(types, typesLength);
                    elementTags = TakeSizeArrays(tags, tagsLengths, tagsCount);
                    nodeTags = TakeSizeArrays(nodes, nodesLengths, nodesCount);
                }

                // Libgmsh 4.8 has no maximum tag call: the maximum of all the elements' tags.
                public static void GetMaxElementTag(out IntPtr maxTag)
                {
                    GetElements(out _, out IntPtr[][] elementTags, out _, -1, -1);
                    long max = 0;
                    foreach (IntPtr[] tags in elementTags)
                    {
                        foreach (IntPtr elementTag in tags)
                        {
                            max = Math.Max(max, (long)elementTag);
                        }
                    }
                    maxTag = (IntPtr)max;
                }

                public static void GetElementProperties(int elementType, ref int dim, ref int order, ref int numNodes,
                                                        ref double[] localNodeCoord, ref int numPrimaryNodes)
                {
                    gmshModelMeshGetElementProperties(elementType, out IntPtr name, out dim, out order, out numNodes,
                                                      out IntPtr coordinates, out nint coordLength, out numPrimaryNodes,
                                                      out int ierr);
                    Check(ierr);
                    // Gmsh also gives the name of the element type; it is read here and dropped,
                    // so the caller gets no name.
                    TakeString(name);
                    localNodeCoord = TakeDoubles(coordinates, coordLength);
                }

                public static void AddElements(int dim, int tag, int[] elementTypes, IntPtr[][] elementTags, IntPtr[][] nodeTags)
                {
                    // The arrays are pinned and handed on as arrays of pointers.
                    var handles = elementTags.Concat(nodeTags).Select(array => GCHandle.Alloc(array, GCHandleType.Pinned)).ToArray();
                    try
                    {
                        IntPtr[] pointers = handles.Select(handle => handle.AddrOfPinnedObject()).ToArray();
                        IntPtr[] lengths = elementTags.Concat(nodeTags).Select(array => (IntPtr)array.Length).ToArray();
                        int n = elementTags.Length;
                        gmshModelMeshAddElements(dim, tag, elementTypes, elementTypes.Length,
                                                 pointers.Take(n).ToArray(), lengths.Take(n).ToArray(), n,
                                                 pointers.Skip(n).ToArray(), lengths.Skip(n).ToArray(), nodeTags.Length,
                                                 out int ierr);
                        Check(ierr);
                    }
                    finally
                    {
                        foreach (var handle in handles)
                        {
                            handle.Free();
                        }
                    }
                }

                // Libgmsh 4.8 has no call removing the elements of an entity: its mesh is cleared and
                // its nodes are added back, with their tags and parametric coordinates.
                public static void RemoveElements(int dim, int tag)
                {
                    GetNodes(out IntPtr[] nodeTags, out double[] coord, out double[] parametricCoord, dim, tag, false, true);
                    Clear(new[] { new Tuple<int, int>(dim, tag) });
                    AddNodes(dim, tag, nodeTags, coord, parametricCoord);
                }
                #endregion
            }
        }
    }
}
