// A stand-in for the GmshCommon wrapper of gmsh: P/Invoke onto the C API of Debian's libgmsh
// (gmshc.h of libgmsh-dev), only the functions PrePoMax calls. The work is gmsh's.
// Gmsh.Model: the geometric model's entities, their adjacencies and parametrizations; Gmsh.Model.OCC.
using System;
using System.Runtime.InteropServices;

namespace GmshCommon
{
    public static partial class Gmsh
    {
        public static partial class Model
        {
            #region Native
            [DllImport(_dllName)]
            private static extern void gmshModelAdd(string name, out int ierr);

            [DllImport(_dllName)]
            private static extern void gmshModelGetEntities(out IntPtr dimTags, out nint dimTags_n, int dim, out int ierr);

            [DllImport(_dllName)]
            private static extern void gmshModelGetAdjacencies(int dim, int tag, out IntPtr upward, out nint upward_n,
                                                               out IntPtr downward, out nint downward_n, out int ierr);

            [DllImport(_dllName)]
            private static extern void gmshModelGetBoundingBox(int dim, int tag, out double xmin, out double ymin, out double zmin,
                                                               out double xmax, out double ymax, out double zmax, out int ierr);

            [DllImport(_dllName)]
            private static extern void gmshModelGetValue(int dim, int tag, double[] parametricCoord, nint parametricCoord_n,
                                                         out IntPtr coord, out nint coord_n, out int ierr);

            [DllImport(_dllName)]
            private static extern void gmshModelGetNormal(int tag, double[] parametricCoord, nint parametricCoord_n,
                                                          out IntPtr normals, out nint normals_n, out int ierr);

            [DllImport(_dllName)]
            private static extern void gmshModelGetParametrization(int dim, int tag, double[] coord, nint coord_n,
                                                                   out IntPtr parametricCoord, out nint parametricCoord_n,
                                                                   out int ierr);

            [DllImport(_dllName)]
            private static extern void gmshModelGetParametrizationBounds(int dim, int tag, out IntPtr min, out nint min_n,
                                                                         out IntPtr max, out nint max_n, out int ierr);

            [DllImport(_dllName)]
            private static extern int gmshModelIsInside(int dim, int tag, double[] parametricCoord, nint parametricCoord_n,
                                                        out int ierr);

            [DllImport(_dllName)]
            private static extern void gmshModelGetClosestPoint(int dim, int tag, double[] coord, nint coord_n,
                                                                out IntPtr closestCoord, out nint closestCoord_n,
                                                                out IntPtr parametricCoord, out nint parametricCoord_n,
                                                                out int ierr);

            [DllImport(_dllName)]
            private static extern void gmshModelGetType(int dim, int tag, out IntPtr entityType, out int ierr);
            #endregion

            #region Methods
            public static void Add(string name)
            {
                gmshModelAdd(name, out int ierr);
                Check(ierr);
            }

            public static void GetEntities(out Tuple<int, int>[] dimTags, int dim = -1)
            {
                gmshModelGetEntities(out IntPtr pointer, out nint length, dim, out int ierr);
                Check(ierr);
                int[] values = TakeInts(pointer, length);
                dimTags = new Tuple<int, int>[values.Length / 2];
                for (int i = 0; i < dimTags.Length; i++)
                {
                    dimTags[i] = new Tuple<int, int>(values[2 * i], values[2 * i + 1]);
                }
            }

            public static void GetAdjacencies(int dim, int tag, out int[] upward, out int[] downward)
            {
                gmshModelGetAdjacencies(dim, tag, out IntPtr up, out nint upLength, out IntPtr down, out nint downLength,
                                        out int ierr);
                Check(ierr);
                upward = TakeInts(up, upLength);
                downward = TakeInts(down, downLength);
            }

            public static void GetBoundingBox(int dim, int tag, out double xmin, out double ymin, out double zmin,
                                              out double xmax, out double ymax, out double zmax)
            {
                gmshModelGetBoundingBox(dim, tag, out xmin, out ymin, out zmin, out xmax, out ymax, out zmax, out int ierr);
                Check(ierr);
            }

            public static void GetValue(int dim, int tag, double[] parametricCoord, out double[] coord)
            {
                gmshModelGetValue(dim, tag, parametricCoord, parametricCoord.Length, out IntPtr pointer, out nint length,
                                  out int ierr);
                Check(ierr);
                coord = TakeDoubles(pointer, length);
            }

            public static void GetNormal(int tag, double[] parametricCoord, out double[] normals)
            {
                gmshModelGetNormal(tag, parametricCoord, parametricCoord.Length, out IntPtr pointer, out nint length, out int ierr);
                Check(ierr);
                normals = TakeDoubles(pointer, length);
            }

            public static void GetParametrization(int dim, int tag, double[] coord, out double[] parametricCoord)
            {
                gmshModelGetParametrization(dim, tag, coord, coord.Length, out IntPtr pointer, out nint length, out int ierr);
                Check(ierr);
                parametricCoord = TakeDoubles(pointer, length);
            }

            public static void GetParametrizationBounds(int dim, int tag, out double[] min, out double[] max)
            {
                gmshModelGetParametrizationBounds(dim, tag, out IntPtr minPointer, out nint minLength,
                                                  out IntPtr maxPointer, out nint maxLength, out int ierr);
                Check(ierr);
                min = TakeDoubles(minPointer, minLength);
                max = TakeDoubles(maxPointer, maxLength);
            }

            // The number of the points inside the entity. Libgmsh 4.8 checks parametric coordinates
            // only: points given by x, y, z are parametrized on the entity first, and points gmsh
            // cannot parametrize on it are not inside it.
            public static int IsInside(int dim, int tag, double[] coord, bool parametric)
            {
                double[] parametricCoord = coord;
                if (!parametric)
                {
                    try
                    {
                        GetParametrization(dim, tag, coord, out parametricCoord);
                    }
                    catch (Exception)
                    {
                        return 0;
                    }
                }
                //
                int numInside = gmshModelIsInside(dim, tag, parametricCoord, parametricCoord.Length, out int ierr);
                Check(ierr);
                return numInside;
            }

            public static void GetClosestPoint(int dim, int tag, double[] coord, out double[] closestCoord,
                                               out double[] parametricCoord)
            {
                gmshModelGetClosestPoint(dim, tag, coord, coord.Length, out IntPtr closest, out nint closestLength,
                                         out IntPtr parametric, out nint parametricLength, out int ierr);
                Check(ierr);
                closestCoord = TakeDoubles(closest, closestLength);
                parametricCoord = TakeDoubles(parametric, parametricLength);
            }

            // The type of the entity, e.g. "Plane" or "Line"
            public static void GetType(int dim, int tag, out string entityType)
            {
                gmshModelGetType(dim, tag, out IntPtr pointer, out int ierr);
                Check(ierr);
                entityType = TakeString(pointer);
            }
            #endregion

            public static partial class OCC
            {
                #region Native
                [DllImport(_dllName)]
                private static extern int gmshModelOccAddBox(double x, double y, double z, double dx, double dy, double dz,
                                                             int tag, out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelOccSynchronize(out int ierr);

                [DllImport(_dllName)]
                private static extern void gmshModelOccGetMass(int dim, int tag, out double mass, out int ierr);
                #endregion

                #region Methods
                public static int AddBox(double x, double y, double z, double dx, double dy, double dz, int tag = -1)
                {
                    int boxTag = gmshModelOccAddBox(x, y, z, dx, dy, dz, tag, out int ierr);
                    Check(ierr);
                    return boxTag;
                }

                public static void Synchronize()
                {
                    gmshModelOccSynchronize(out int ierr);
                    Check(ierr);
                }

                public static void GetMass(int dim, int tag, out double mass)
                {
                    gmshModelOccGetMass(dim, tag, out mass, out int ierr);
                    Check(ierr);
                }
                #endregion
            }
        }
    }
}
