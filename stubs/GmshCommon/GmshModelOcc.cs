// A stand-in for the GmshCommon wrapper of gmsh: P/Invoke onto the C API of Debian's libgmsh
// (gmshc.h of libgmsh-dev), only the functions PrePoMax and its NetGen stand-in call. The work is gmsh's.
// The CAD operations of the OpenCASCADE kernel (shapes read and written, booleans, transforms, primitives) and
// the mass and the center of mass; Gmsh.Write, Gmsh.Clear and Gmsh.Model.GetBoundary.
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace GmshCommon
{
    public static partial class Gmsh
    {
        #region Native
        [DllImport(_dllName)]
        private static extern void gmshWrite(string fileName, out int ierr);

        [DllImport(_dllName)]
        private static extern void gmshClear(out int ierr);
        #endregion

        #region Methods
        public static void Write(string fileName)
        {
            gmshWrite(fileName, out int ierr);
            Check(ierr);
        }

        public static void Clear()
        {
            gmshClear(out int ierr);
            Check(ierr);
        }
        #endregion

        #region Helpers
        internal static Tuple<int, int>[] TakeDimTags(IntPtr pointer, nint length)
        {
            int[] values = TakeInts(pointer, length);
            return Enumerable.Range(0, values.Length / 2).Select(i => new Tuple<int, int>(values[2 * i], values[2 * i + 1]))
                             .ToArray();
        }
        #endregion

        public static partial class Model
        {
            #region Native
            [DllImport(_dllName)]
            private static extern void gmshModelGetBoundary(int[] dimTags, nint dimTags_n, out IntPtr outDimTags,
                                                            out nint outDimTags_n, int combined, int oriented, int recursive,
                                                            out int ierr);
            #endregion

            #region Methods
            public static void GetBoundary(Tuple<int, int>[] dimTags, out Tuple<int, int>[] outDimTags, bool combined = true,
                                           bool oriented = true, bool recursive = false)
            {
                int[] values = ToDimTags(dimTags);
                gmshModelGetBoundary(values, values.Length, out IntPtr pointer, out nint length, combined ? 1 : 0,
                                     oriented ? 1 : 0, recursive ? 1 : 0, out int ierr);
                Check(ierr);
                outDimTags = TakeDimTags(pointer, length);
            }
            #endregion

            public static partial class OCC
            {
                #region Native
                private delegate void BooleanOperation(int[] objectDimTags, nint objectDimTags_n, int[] toolDimTags,
                                                       nint toolDimTags_n, out IntPtr outDimTags, out nint outDimTags_n,
                                                       out IntPtr outDimTagsMap, out IntPtr outDimTagsMap_n,
                                                       out nint outDimTagsMap_nn, int tag, int removeObject, int removeTool,
                                                       out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelOccFragment(int[] objectDimTags, nint objectDimTags_n, int[] toolDimTags,
                                                                nint toolDimTags_n, out IntPtr outDimTags, out nint outDimTags_n,
                                                                out IntPtr outDimTagsMap, out IntPtr outDimTagsMap_n,
                                                                out nint outDimTagsMap_nn, int tag, int removeObject,
                                                                int removeTool, out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelOccFuse(int[] objectDimTags, nint objectDimTags_n, int[] toolDimTags,
                                                            nint toolDimTags_n, out IntPtr outDimTags, out nint outDimTags_n,
                                                            out IntPtr outDimTagsMap, out IntPtr outDimTagsMap_n,
                                                            out nint outDimTagsMap_nn, int tag, int removeObject, int removeTool,
                                                            out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelOccImportShapes(string fileName, out IntPtr outDimTags, out nint outDimTags_n,
                                                                    int highestDimOnly, string format, out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelOccRemove(int[] dimTags, nint dimTags_n, int recursive, out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelOccCopy(int[] dimTags, nint dimTags_n, out IntPtr outDimTags,
                                                            out nint outDimTags_n, out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelOccAffineTransform(int[] dimTags, nint dimTags_n, double[] a, nint a_n,
                                                                       out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelOccTranslate(int[] dimTags, nint dimTags_n, double dx, double dy, double dz,
                                                                 out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelOccRotate(int[] dimTags, nint dimTags_n, double x, double y, double z,
                                                              double ax, double ay, double az, double angle, out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelOccExtrude(int[] dimTags, nint dimTags_n, double dx, double dy, double dz,
                                                               out IntPtr outDimTags, out nint outDimTags_n, int[] numElements,
                                                               nint numElements_n, double[] heights, nint heights_n,
                                                               int recombine, out int ierr);

                [DllImport(_dllName)]
                private static extern int gmshModelOccAddPoint(double x, double y, double z, double meshSize, int tag, out int ierr);

                [DllImport(_dllName)]
                private static extern int gmshModelOccAddLine(int startTag, int endTag, int tag, out int ierr);

                [DllImport(_dllName)]
                private static extern int gmshModelOccAddCurveLoop(int[] curveTags, nint curveTags_n, int tag, out int ierr);

                [DllImport(_dllName)]
                private static extern int gmshModelOccAddPlaneSurface(int[] wireTags, nint wireTags_n, int tag, out int ierr);

                [DllImport(_dllName)]
                private static extern int gmshModelOccAddSurfaceLoop(int[] surfaceTags, nint surfaceTags_n, int tag, int sewing,
                                                                     out int ierr);

                [DllImport(_dllName)]
                private static extern int gmshModelOccAddVolume(int[] shellTags, nint shellTags_n, int tag, out int ierr);

                [DllImport(_dllName)]
                private static extern int gmshModelOccAddDisk(double xc, double yc, double zc, double rx, double ry, int tag,
                                                              out int ierr);

                [DllImport(_dllName)]
                private static extern int gmshModelOccAddCylinder(double x, double y, double z, double dx, double dy, double dz,
                                                                  double r, int tag, double angle, out int ierr);

                [DllImport(_dllName)]
                private static extern int gmshModelOccAddCone(double x, double y, double z, double dx, double dy, double dz,
                                                              double r1, double r2, int tag, double angle, out int ierr);

                [DllImport(_dllName)]
                private static extern int gmshModelOccAddSphere(double xc, double yc, double zc, double radius, int tag,
                                                                double angle1, double angle2, double angle3, out int ierr);

                [DllImport(_dllName)]
                private static extern int gmshModelOccAddTorus(double x, double y, double z, double r1, double r2, int tag,
                                                               double angle, out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelOccAddThickSolid(int volumeTag, int[] excludeSurfaceTags,
                                                                     nint excludeSurfaceTags_n, double offset,
                                                                     out IntPtr outDimTags, out nint outDimTags_n, int tag,
                                                                     out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelOccGetCenterOfMass(int dim, int tag, out double x, out double y, out double z,
                                                                       out int ierr);

                #endregion

                #region Methods
                public static void Fragment(Tuple<int, int>[] objectDimTags, Tuple<int, int>[] toolDimTags,
                                            out Tuple<int, int>[] outDimTags, out Tuple<int, int>[][] outDimTagsMap,
                                            int tag = -1, bool removeObject = true, bool removeTool = true)
                {
                    Boolean(gmshModelOccFragment, objectDimTags, toolDimTags, out outDimTags, out outDimTagsMap, tag,
                            removeObject, removeTool);
                }

                public static void Fuse(Tuple<int, int>[] objectDimTags, Tuple<int, int>[] toolDimTags,
                                        out Tuple<int, int>[] outDimTags, out Tuple<int, int>[][] outDimTagsMap,
                                        int tag = -1, bool removeObject = true, bool removeTool = true)
                {
                    Boolean(gmshModelOccFuse, objectDimTags, toolDimTags, out outDimTags, out outDimTagsMap, tag,
                            removeObject, removeTool);
                }

                public static void ImportShapes(string fileName, out Tuple<int, int>[] outDimTags, bool highestDimOnly = true,
                                                string format = "")
                {
                    gmshModelOccImportShapes(fileName, out IntPtr pointer, out nint length, highestDimOnly ? 1 : 0, format,
                                             out int ierr);
                    Check(ierr);
                    outDimTags = TakeDimTags(pointer, length);
                }

                public static void Remove(Tuple<int, int>[] dimTags, bool recursive = false)
                {
                    int[] values = ToDimTags(dimTags);
                    gmshModelOccRemove(values, values.Length, recursive ? 1 : 0, out int ierr);
                    Check(ierr);
                }

                public static void Copy(Tuple<int, int>[] dimTags, out Tuple<int, int>[] outDimTags)
                {
                    int[] values = ToDimTags(dimTags);
                    gmshModelOccCopy(values, values.Length, out IntPtr pointer, out nint length, out int ierr);
                    Check(ierr);
                    outDimTags = TakeDimTags(pointer, length);
                }

                // The 12 entries of the 4x4 matrix of the transformation by rows, without its last row
                public static void AffineTransform(Tuple<int, int>[] dimTags, double[] a)
                {
                    int[] values = ToDimTags(dimTags);
                    gmshModelOccAffineTransform(values, values.Length, a, a.Length, out int ierr);
                    Check(ierr);
                }

                public static void Translate(Tuple<int, int>[] dimTags, double dx, double dy, double dz)
                {
                    int[] values = ToDimTags(dimTags);
                    gmshModelOccTranslate(values, values.Length, dx, dy, dz, out int ierr);
                    Check(ierr);
                }

                public static void Rotate(Tuple<int, int>[] dimTags, double x, double y, double z, double ax, double ay, double az,
                                          double angle)
                {
                    int[] values = ToDimTags(dimTags);
                    gmshModelOccRotate(values, values.Length, x, y, z, ax, ay, az, angle, out int ierr);
                    Check(ierr);
                }

                public static void Extrude(Tuple<int, int>[] dimTags, double dx, double dy, double dz,
                                           out Tuple<int, int>[] outDimTags)
                {
                    int[] values = ToDimTags(dimTags);
                    // numElements, heights and recombine are fixed at gmsh's defaults (none, none,
                    // off), so unlike gmsh's extrude, which takes them as arguments, this stub
                    // cannot ask for a layered, structured mesh of the extruded entities.
                    gmshModelOccExtrude(values, values.Length, dx, dy, dz, out IntPtr pointer, out nint length, new int[0], 0,
                                        new double[0], 0, 0, out int ierr);
                    Check(ierr);
                    outDimTags = TakeDimTags(pointer, length);
                }

                public static int AddPoint(double x, double y, double z, double meshSize = 0, int tag = -1)
                {
                    int pointTag = gmshModelOccAddPoint(x, y, z, meshSize, tag, out int ierr);
                    Check(ierr);
                    return pointTag;
                }

                public static int AddLine(int startTag, int endTag, int tag = -1)
                {
                    int lineTag = gmshModelOccAddLine(startTag, endTag, tag, out int ierr);
                    Check(ierr);
                    return lineTag;
                }

                public static int AddCurveLoop(int[] curveTags, int tag = -1)
                {
                    int loopTag = gmshModelOccAddCurveLoop(curveTags, curveTags.Length, tag, out int ierr);
                    Check(ierr);
                    return loopTag;
                }

                public static int AddPlaneSurface(int[] wireTags, int tag = -1)
                {
                    int surfaceTag = gmshModelOccAddPlaneSurface(wireTags, wireTags.Length, tag, out int ierr);
                    Check(ierr);
                    return surfaceTag;
                }

                public static int AddSurfaceLoop(int[] surfaceTags, int tag = -1, bool sewing = false)
                {
                    int loopTag = gmshModelOccAddSurfaceLoop(surfaceTags, surfaceTags.Length, tag, sewing ? 1 : 0, out int ierr);
                    Check(ierr);
                    return loopTag;
                }

                public static int AddVolume(int[] shellTags, int tag = -1)
                {
                    int volumeTag = gmshModelOccAddVolume(shellTags, shellTags.Length, tag, out int ierr);
                    Check(ierr);
                    return volumeTag;
                }

                public static int AddDisk(double xc, double yc, double zc, double rx, double ry, int tag = -1)
                {
                    int diskTag = gmshModelOccAddDisk(xc, yc, zc, rx, ry, tag, out int ierr);
                    Check(ierr);
                    return diskTag;
                }

                public static int AddCylinder(double x, double y, double z, double dx, double dy, double dz, double r,
                                              int tag = -1, double angle = 2 * Math.PI)
                {
                    int cylinderTag = gmshModelOccAddCylinder(x, y, z, dx, dy, dz, r, tag, angle, out int ierr);
                    Check(ierr);
                    return cylinderTag;
                }

                public static int AddCone(double x, double y, double z, double dx, double dy, double dz, double r1, double r2,
                                          int tag = -1, double angle = 2 * Math.PI)
                {
                    int coneTag = gmshModelOccAddCone(x, y, z, dx, dy, dz, r1, r2, tag, angle, out int ierr);
                    Check(ierr);
                    return coneTag;
                }

                public static int AddSphere(double xc, double yc, double zc, double radius, int tag = -1,
                                            double angle1 = -Math.PI / 2, double angle2 = Math.PI / 2, double angle3 = 2 * Math.PI)
                {
                    int sphereTag = gmshModelOccAddSphere(xc, yc, zc, radius, tag, angle1, angle2, angle3, out int ierr);
                    Check(ierr);
                    return sphereTag;
                }

                public static int AddTorus(double x, double y, double z, double r1, double r2, int tag = -1,
                                           double angle = 2 * Math.PI)
                {
                    int torusTag = gmshModelOccAddTorus(x, y, z, r1, r2, tag, angle, out int ierr);
                    Check(ierr);
                    return torusTag;
                }

                public static void AddThickSolid(int volumeTag, int[] excludeSurfaceTags, double offset,
                                                 out Tuple<int, int>[] outDimTags, int tag = -1)
                {
                    gmshModelOccAddThickSolid(volumeTag, excludeSurfaceTags, excludeSurfaceTags.Length, offset, out IntPtr pointer,
                                              out nint length, tag, out int ierr);
                    Check(ierr);
                    outDimTags = TakeDimTags(pointer, length);
                }

                public static void GetCenterOfMass(int dim, int tag, out double x, out double y, out double z)
                {
                    gmshModelOccGetCenterOfMass(dim, tag, out x, out y, out z, out int ierr);
                    Check(ierr);
                }

                private static void Boolean(BooleanOperation operation, Tuple<int, int>[] objectDimTags,
                                            Tuple<int, int>[] toolDimTags, out Tuple<int, int>[] outDimTags,
                                            out Tuple<int, int>[][] outDimTagsMap, int tag, bool removeObject, bool removeTool)
                {
                    int[] objects = ToDimTags(objectDimTags);
                    int[] tools = ToDimTags(toolDimTags);
                    operation(objects, objects.Length, tools, tools.Length, out IntPtr pointer, out nint length,
                              out IntPtr mapPointers, out IntPtr mapLengths, out nint mapCount, tag, removeObject ? 1 : 0,
                              removeTool ? 1 : 0, out int ierr);
                    Check(ierr);
                    outDimTags = TakeDimTags(pointer, length);
                    IntPtr[] maps = TakeSizes(mapPointers, mapCount);
                    IntPtr[] mapSizes = TakeSizes(mapLengths, mapCount);
                    outDimTagsMap = new Tuple<int, int>[mapCount][];
                    for (int i = 0; i < mapCount; i++) outDimTagsMap[i] = TakeDimTags(maps[i], (nint)mapSizes[i]);
                }
                #endregion
            }
        }
    }
}
